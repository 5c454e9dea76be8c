/*
 * Holds a portal navigation tree: its top-level PortalNavigationNode list plus cache lifetime and
 * last-modification values, all stored as given strings without parsing.
 */
using System.Collections.Generic;

namespace com.sap.nw.nwbc.httpruntime.navigation.portal
{
    public class PortalNavigationTree
    {
        /// <summary>
        /// The version is kept privately; nothing reads it.
        /// </summary>
        public PortalNavigationTree(string version)
        {
            Version = version;
        }
        public string CacheLifeTime { get; set; }
        public string LastModification { get; set; }
        private string Version { get; set; }
        public List<PortalNavigationNode> RootNodes { get; set; }
    }
}
