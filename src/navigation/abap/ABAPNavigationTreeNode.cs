/*
 * Holds one navigation node together with the child nodes and node-specific side panels gathered
 * for it, and creates each collection on its first add.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using com.sap.nw.nwbc.httpruntime.navigation.core;
using com.sap.nw.nwbc.model.api.runtime;

namespace com.sap.nw.nwbc.httpruntime.navigation.abap
{
    [ClassInterfaceAttribute(ClassInterfaceType.None)]

    public class ABAPNavigationTreeNode
    {

        /// <summary>
        /// Created by the first AddChildrenNode call, so GetChildren returns null until then; nodes
        /// that the set treats as equal are stored once.
        /// </summary>
        private HashSet<NavigationNode> _children;
        /// <summary>
        /// Created by the first AddNodeSpecificSidePanel call and keeps insertion order and
        /// duplicates; NodeSpecificSidePanels returns null before that call.
        /// </summary>
        private IList<Node> _nodeSpecificSidePanels;

        /// <summary>
        /// Constructor
        /// </summary>

        public ABAPNavigationTreeNode(NavigationNode node)
        {
            Item = node;
        }

        public NavigationNode Item { get; set; }

        public void AddChildrenNode(NavigationNode item)
        {
            if (_children == null)
                _children = new HashSet<NavigationNode>();
            _children.Add(item);
        }


        public HashSet<NavigationNode> GetChildren()
        {
            // Returns the live set, so a caller that changes it changes this node's children.
            return _children;
        }

        public void AddNodeSpecificSidePanel(Node item)
        {
            if (_nodeSpecificSidePanels == null)
            {
                _nodeSpecificSidePanels = new List<Node>();
            }
            _nodeSpecificSidePanels.Add(item);
        }

        public IList<Node> NodeSpecificSidePanels()
        {
            // Returns the live list rather than a snapshot, so changes made by callers show up
            // here.
            return _nodeSpecificSidePanels;
        }

        /// <summary>
        /// Returns null when no item is set.
        /// </summary>
        public String GetItemId()
        {
            return Item != null ? Item.Id : null;
        }
    }
}
