/*
 * Wraps either a parsed portal navigation node or a single navigation-collection link as a
 * browsable Node, with its URL, parent and title fixed at construction. Only the node constructor
 * sets PortalNavigationNode, so every node-based property falls back to null, false or the default
 * when the instance stands for a link. The internal Children and Links lists are mutable and are
 * filled from outside the class. GetChildren and GetLinks hand out copies of those lists, wrapped
 * in already completed tasks.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using com.sap.nw.nwbc.model.api.runtime;

namespace com.sap.nw.nwbc.httpruntime.navigation.portal
{
    /// <summary>
    /// A node of a portal connection's tree as the host browses it: carries the parsed
    /// PortalNavigationNode (or one link of a navigation collection) and its URL, built from the
    /// portal's navigation URL prefix and the node URI.
    /// </summary>
    public class PortalNode : Node
    {
        private readonly Node _parent;
        private readonly string _url;
        private readonly string _title;
        private readonly List<Node> _children = new List<Node>();
        private readonly List<Link> _links = new List<Link>();

        public PortalNode(Connection connection, PortalNavigationNode portalNode, Node parent, string url)
            : base(connection, portalNode.Id)
        {
            PortalNavigationNode = portalNode;
            _parent = parent;
            _url = url;
            _title = portalNode.Title;
        }

        /// <summary>
        /// A link of a navigation collection: a leaf without its own PortalNavigationNode.
        /// </summary>
        public PortalNode(Connection connection, PortalNavigationLink link, Node parent, string url)
            : base(connection, link.Id)
        {
            _parent = parent;
            _url = url;
            _title = link.Title;
            // Only this constructor sets IsExternal, by comparing the link's integer ShowType with
            // the ShowExternal enum value. For full nodes it stays false, and NavigationMode reads
            // MyShowType instead.
            IsExternal = link.ShowType == (int)PortalNavigationNode.ShowType.ShowExternal;
        }

        /// <summary>
        /// Null for the link of a collection.
        /// </summary>
        public PortalNavigationNode PortalNavigationNode { get; private set; }

        public string TargetId
        {
            // Links have no PortalNavigationNode, so they always report a null TargetId.
            get { return PortalNavigationNode != null ? PortalNavigationNode.TargetId : null; }
        }

        public bool IsFolder
        {
            // A folder needs all three conditions: a node is present, it is not a leaf, and
            // ChildNodes is not null. A non-leaf node with null ChildNodes is therefore treated as
            // a URL entry. Links are never folders.
            get { return PortalNavigationNode != null && !PortalNavigationNode.IsLeaf && PortalNavigationNode.ChildNodes != null; }
        }

        private bool IsExternal { get; set; }

        internal List<Node> Children
        {
            get { return _children; }
        }

        internal List<Link> Links
        {
            get { return _links; }
        }

        public override string DisplayName
        {
            // Falls back to the node or link id when the title was null.
            get { return _title ?? Id; }
        }

        public override string Url
        {
            get { return _url; }
        }

        public override Node Parent
        {
            get { return _parent; }
        }

        public override bool IsHidden
        {
            get { return PortalNavigationNode != null && PortalNavigationNode.Hidden; }
        }

        public override CanvasAppType CanvAppType
        {
            get { return IsFolder ? CanvasAppType.Category : CanvasAppType.URL; }
        }

        public override LsapiNavMode NavigationMode
        {
            get
            {
                // Either source of "external" is enough: the link flag set in the constructor, or
                // the wrapped node's own show type.
                return IsExternal || (PortalNavigationNode != null && PortalNavigationNode.MyShowType == PortalNavigationNode.ShowType.ShowExternal)
                    ? LsapiNavMode.EXTERNAL : LsapiNavMode.DEFAULT;
            }
        }

        public override Task<IList<Node>> GetChildren()
        {
            // A fresh copy is returned, so callers cannot change _children through it. Entries
            // added later do not appear in a list already handed out.
            return Task.FromResult<IList<Node>>(new List<Node>(_children));
        }

        public override Task<IList<Link>> GetLinks()
        {
            return Task.FromResult<IList<Link>>(new List<Link>(_links));
        }
    }
}
