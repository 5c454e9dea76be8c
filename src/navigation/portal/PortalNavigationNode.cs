using System.Collections.Generic;

namespace com.sap.nw.nwbc.httpruntime.navigation.portal
{
    public class PortalNavigationNode
    {

        /// <summary>
        /// Only the level is fixed at construction; the three enum properties start as NotSpecified
        /// rather than their zero values.
        /// </summary>
        public PortalNavigationNode(int level)
        {
            Level = level;
            MyShowType = ShowType.NotSpecified;
            IviewType = IviewTypes.NotSpecified;
            TransactionTechnique = TransactionTechniques.NotSpecified;
        }

        /// <summary>
        /// The Node identifier used by the portal
        /// </summary>
        public string Id { get; internal set; }
        /// <summary>
        /// The label to show for this node
        /// </summary>
        public string Title { get; internal set; }
        /// <summary>
        /// the level in the navigation tree
        /// </summary>
        public int Level { get; private set; }
        /// <summary>
        /// a string to identify the iView(s) behind the node
        /// </summary>
        public string NodeUri { get; internal set; }
        /// <summary>
        /// the identifier of the target node. if there are multiple target iviews this id is the home iview
        /// </summary>
        public string TargetId { internal get; set; }
        /// <summary>
        /// defines if the node represents a personalized page in the portal
        /// </summary>
        public bool IsPersonalizationNode { get; internal set; }
        /// <summary>
        /// defines if the node is a leaf or has is a folder with childnodes
        /// </summary>
        public bool IsLeaf { get; internal set; }
        /// <summary>
        /// defines if the node is hidden and should not be displayed
        /// </summary>
        public bool Hidden { get; internal set; }
        /// <summary>
        /// defines if the iview represents the home iview. there can be only on per NWBC
        /// </summary>
        public bool IsHomepage { internal get; set; }
        /// <summary>
        /// deprecated does not work reliable
        /// </summary>
        public bool HasChildren { get; internal set; }

        /// <summary>
        /// contains the child nodes of this node if this node is a folder node
        /// </summary>
        public List<PortalNavigationNode> ChildNodes { get; internal set; }

        /// <summary>
        /// if the node has an alternative representation of the node this mapping structure contains the alternative collection
        /// </summary>
        public List<PortalCollectionMapEntry> NavigationCollections { get; internal set; }
        /// <summary>
        /// defines if the target of the node should be opened in a popup-window or embedded within the portal
        /// </summary>
        public ShowType MyShowType { get; internal set; }
        /// <summary>
        /// defines the type of the target iview. for example there is a specific type for fiori apps
        /// </summary>
        public IviewTypes IviewType { get; internal set; }
        /// <summary>
        /// deprecated the information is not reliable
        /// </summary>
        public TransactionTechniques TransactionTechnique { get; internal set; }

        public enum IviewTypes
        {
            /// <summary>
            /// Zero is a real type, so an unset value must be NotSpecified, which the constructor
            /// assigns.
            /// </summary>
            Transaction = 0, // the normal case. you just get the URL parameter from the iview and it works
            Fiori = 1, // the NodeUri contains the tile id, and semantic object with optional action and variant id plus parameters to be added to the fiori URL after looking up the app in the compat list
            NotSpecified = 2
        }
        public enum ShowType
        {
            /// <summary>
            /// Zero means show in place, so a default value would be read as an explicit choice;
            /// the constructor uses NotSpecified.
            /// </summary>
            ShowInplace = 0,
            ShowExternal = 1,
            // if this property is missing info about the dont show external flag is missing
            NotSpecified = 3
        }

        public enum TransactionTechniques
        {
            /// <summary>
            /// Zero is SSF, so the constructor assigns NotSpecified to tell unset apart.
            /// </summary>
            SSF = 0,
            SSD = 1,
            NotSpecified = 2
        }

    }
}
