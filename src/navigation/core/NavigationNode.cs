/*
 * Models one node of a navigation tree that the server supplies, and turns its raw settings into
 * the values the client shows: display name, launch URL, canvas type, links, side panels and
 * icons. The tree parser fills each node through the internal setters. Tree lookups go through the
 * connection's root, and only when that root is an ABAPNavigationVirtualRoot; with any other root,
 * parent and child lookups yield null. Children, links, side panels and the two transaction-code
 * display names are computed on first request and then served from cache fields for the rest of
 * the node's life. Later setter calls do not refresh them.
 */
namespace com.sap.nw.nwbc.httpruntime.navigation.core
{
    using com.sap.nw.nwbc.config;
    using com.sap.nw.nwbc.httpruntime.core;
    using com.sap.nw.nwbc.httpruntime.util;
    using com.sap.nw.nwbc.model.api;
    using com.sap.nw.nwbc.model.api.runtime;
    using com.sap.nw.nwbc.sapgui_com.api;
    using com.sap.nw.nwbc.util;
    using com.sap.nw.nwbc.util.config;
    using com.sap.nw.nwbc.util.trace;
    using System.Text;
    using System.Collections.Generic;
    using System.Threading.Tasks;

    /// <summary>
    /// Subclasses supply HomePage. When it is non-null, Url and CanvAppType defer to that home page
    /// instead of to this node's own URL.
    /// </summary>
    public abstract class NavigationNode : Node
    {
        #region FIELDS

        private readonly NavigationNodeType _nodeType;
        private LsapiNavMode _navMode;
        /// <summary>
        /// Cache for GetChildren(). It stays null until the first call and then holds a non-null
        /// list, empty if the lookup failed.
        /// </summary>
        private IList<Node> _cachedChildren;
        /// <summary>
        /// Cache for GetLinks. Once it is set, every later call returns it, whatever link is passed
        /// as parent.
        /// </summary>
        private List<Link> _cachedLinks;
        /// <summary>
        /// Null means side panels have not been computed yet. SetCachedSidepanelApplications can
        /// preset or reset it from outside.
        /// </summary>
        private List<Node> _cachedSidePanels;
        /// <summary>
        /// Unique node IDs named by runtime configuration. They are resolved through the connection
        /// in GetSidePanelApplications.
        /// </summary>
        private List<string> _listOfSidePanelIds;

        private string _description;
        private string _dispayName;
        private const string Transaction = "~transaction=";
        private string _cachedDisplayNameWithoutTCode;
        private string _cachedDisplayNameWithTCode;
        private string _url;
        private string _roleName;
        private string _objectId;
        private string _parentId;
        private string _originId;
        private string _menuLevel;
        private string _sortOrder;
        private string _targetSystem;
        private string _refId;
        private string _serviceMapIconURL;

        private bool _hidden, _disabled, _emphasized, _homePage, _singleTopLevel;
        internal bool _serviceMap;
        private bool _hasChildren;
        private bool _linkCollection;
        private bool _isMenuEntry;
        private bool _rarelyUsed;
        private bool _isSidePanel;
        /// <summary>
        /// Only affects logging: GetChildren() warns when it is set. Children are still looked up
        /// as usual.
        /// </summary>
        private bool _childrenAreNotLoaded;

        #endregion // FIELDS

        /// <summary>
        /// The node type is fixed at construction and passed to the root for parent lookups.
        /// </summary>
        protected NavigationNode(Connection connection, string id, NavigationNodeType type) : base(connection, id)
        {
            this._nodeType = type;
        }

        /// <summary>
        /// Leaves _nodeType at its enum default, which Parent then uses in GetNodeById.
        /// </summary>
        protected NavigationNode(Connection connection, string id) : base(connection, id) { }

        public NavigationNodeType NodeType
        {
            get { return this._nodeType; }
        }

        /// @see com.sap.nw.nwbc.model.api.Node#getNavigationMode()
        public override LsapiNavMode NavigationMode
        {
            get { return this._navMode; }
        }
        /// Sets the navigation mode (for internal use only)
        /// @param mode The navigation mode
        public void SetNavigationMode(LsapiNavMode mode)
        {
            this._navMode = mode;
        }
        #region COMPONENT NAVIGATION

        /// @see com.sap.nw.nwbc.model.api.Node#hasRfcDestination() 
        public override bool HasRfcDestination
        {
            get
            {
                return RfcDestinationSystemName.IsSet();
            }
        }

        /// @see com.sap.nw.nwbc.model.api.Node#getParent() 
        public override Node Parent
        {
            get
            {
                // Parent is not stored as a reference. It is resolved on every read from _parentId
                // through the root, so a node whose parent ID is unknown to the root has no
                // parent.
                Node root = ((HttpConnection)this.Connection).Root;
                if (root is ABAPNavigationVirtualRoot)
                {
                    Node node = ((ABAPNavigationVirtualRoot)root).GetNodeById(_parentId, NodeType);
                    // A parent equal to the root is reported as null, so top-level nodes look
                    // parentless to callers such as GetLinks and GetSidePanelApplications.
                    if (node == root || node == null)
                    {
                        return null;
                    }
                    return node;
                }
                else
                    return null;
            }
        }

        #endregion // COMPONENT NAVIGATION

        /// @see Node#areChildrenLoaded() 
        public override bool ChildrenLoaded
        {
            get { return true; }
        }


        /// @see Node#getChildren() 
        public override Task<IList<Node>> GetChildren()
        {
            // The lookup runs once. An empty result is replaced by an empty list, so this method
            // never hands out null and never repeats a failed lookup.
            if (this._cachedChildren == null)
            {
                if (this._childrenAreNotLoaded)
                    Log.Warn("HttpRuntime ABAP: The children for Node {" + this + "} are not loaded from server. The Navigation Tree must be requested again.");
                // The filter is passed through to the root's GetChildrenById. The root decides how
                // the filter's boolean result is applied.
                this._cachedChildren = this.GetChildren(ChildrenFilterDelegate.noLinkCollectionAndHidden);
                if (this._cachedChildren == null)
                    this._cachedChildren = new List<Node>();
            }
            return Task.FromResult(this._cachedChildren);
        }

        /// See GetChildren() OF com.sap.nw.nwbc.model.api.Node
        protected IList<Node> GetChildren(ChildrenFilter filter)
        {
            // The node is identified to the root by both ObjectId and Id. Returns null when the
            // connection's root is not an ABAPNavigationVirtualRoot.
            Node root = ((HttpConnection)this.Connection).Root;
            if (root is ABAPNavigationVirtualRoot)
            {
                return ((ABAPNavigationVirtualRoot)root).GetChildrenById(this.ObjectId, this.Id, filter);
            }
            else
                return null;
        }

        /// @see com.sap.nw.nwbc.model.api.Node#getLinks() 
        public async override Task<IList<Link>> GetLinks()
        {
            return this.GetLinks(null);
        }

        /// <summary>
        /// Builds a link tree for folder (FL) nodes by walking filtered children recursively. Other
        /// node types borrow the links of their parent folder.
        /// </summary>
        private IList<Link> GetLinks(Link parent)
        {
            if (this._cachedLinks != null)
                return this._cachedLinks;

            // For a non-folder node, the cache is set to an empty list before asking the parent.
            // If there is no parent, or the parent is a link collection, the node keeps that empty
            // list.
            if (this.AppType != AppType.FL)
            {
                _cachedLinks = new List<Link>();
                NavigationNode parentNode = (NavigationNode)this.Parent;
                if (parentNode != null && !parentNode.IsLinkCollection)
                    _cachedLinks = (List<Link>)parentNode.GetLinks(null);
                return _cachedLinks;
            }

            // No cache -> continue with calculation
            IList<Node> children;
            // A null parent marks the top call from GetLinks(), which starts from the
            // link-collection filter. Nested calls switch to the filter that skips hidden, home
            // page and side panel nodes.
            if (parent == null)
                children = this.GetChildren(ChildrenFilterDelegate.onlyLinkCollection);
            else
                children = this.GetChildren(ChildrenFilterDelegate.noHiddenAndHomepageAndSidePanel);

            if (children == null || children.Count == 0)
            {
                this._cachedLinks = new List<Link>();
                return this._cachedLinks;
            }

            var links = new List<Link>();
            foreach (NavigationNode child in children)
            {
                // Each child becomes a Link that carries the child node and the enclosing link.
                // Its own children come from calling the child's GetLinks with the new link, so
                // the depth follows the node tree.
                var link = new Link(child.Id, child.DisplayName, child.Url, child.CanvAppType, child, parent);
                link.Children = child.GetLinks(link);
                links.Add(link);
            }

            this._cachedLinks = links;
            return this._cachedLinks;
        }

        internal void SetSidePanelApplicationIDs(List<string> listOfUniqueNodeIds)
        {
            // A null or empty list is ignored, so it never clears a list stored earlier.
            if (listOfUniqueNodeIds != null && listOfUniqueNodeIds.Count > 0)
                this._listOfSidePanelIds = listOfUniqueNodeIds;
        }

        internal void SetCachedSidepanelApplications(List<Node> nodes)
        {
            this._cachedSidePanels = nodes;
        }

        /// @see Node#getSidePanelApplications()
        /// Build a list of side panel applications, from different places
        /// 1. A list of Ids from the runtime MD definition
        /// 2. A list of children nodes from this particular node instance in the nav-tree
        /// 3. A list of children nodes from the home page
        /// 4. A list of children nodes from the upper level
        public override async Task<IList<Node>> GetSidePanelApplications()
        {
            if (this._cachedSidePanels != null)
                return this._cachedSidePanels;

            // The cache is assigned before any lookup. A repeated call during the same computation
            // therefore returns the list built so far instead of starting again.
            this._cachedSidePanels = new List<Node>();

            //Side Panels Defined via runtime.xml
            if (this._listOfSidePanelIds != null)
            {
                foreach (string uniqueId in this._listOfSidePanelIds)
                {
                    // IDs that do not resolve, or that resolve to a node other than a
                    // NavigationNode, are skipped silently.
                    NavigationNode navigationNode = ((HttpConnection)this.Connection).FindNodeByUniqueId(uniqueId) as NavigationNode;
                    if (navigationNode != null)
                    {
                        // A configured folder contributes its qualifying descendants through the
                        // recursive collector. A configured leaf is taken only if it has a URL and
                        // no reference ID.
                        if (navigationNode.AppType == AppType.FL)
                        {
                            CollectSidePanelAppsRecursive(navigationNode, this._cachedSidePanels);
                        }
                        else if (navigationNode.Url.IsSet() && !(navigationNode.RefId.IsSet()))
                            this._cachedSidePanels.Add(navigationNode);
                    }
                }
            }

            Node root = ((HttpConnection)this.Connection).Root;
            // Side panels the root keeps for this node's ObjectId and Id pair come next. Folders
            // among them are expanded, while other nodes are added without the URL or reference
            // check.
            if (root != null && root is ABAPNavigationVirtualRoot)
            {
                IList<Node> nodes = ((ABAPNavigationVirtualRoot)root).GetNodeSpecificSidePanels(this.ObjectId, this.Id);
                if (nodes != null)
                {
                    foreach (NavigationNode node in nodes)
                    {
                        if (node.AppType == AppType.FL)
                            CollectSidePanelAppsRecursive(node, this._cachedSidePanels);
                        else
                            this._cachedSidePanels.Add(node);
                    }
                }
            }

            // Non-folder nodes inherit every side panel of their resolved parent. Folder nodes
            // instead scan their own side panel children. The parent's list is awaited, so it is
            // computed and cached on the parent first.
            if (this.AppType != AppType.FL)
            {
                if (Parent != null)
                {
                    IList<Node> parentSidePanels = await Parent.GetSidePanelApplications();
                    if (parentSidePanels != null && parentSidePanels.Count > 0)
                    {
                        foreach (NavigationNode node in parentSidePanels)
                        {
                            // Contains skips panels already gathered from this node's own sources.
                            // The collector still applies its URL, reference ID and duplicate
                            // checks to each inherited node.
                            if (!this._cachedSidePanels.Contains(node))
                                CollectSidePanelAppsRecursive(node, this._cachedSidePanels);
                        }
                    }
                }
            }
            else
            {
                IList<Node> children = this.GetChildren(ChildrenFilterDelegate.onlySidePanelApplication);
                if (children != null && children.Count > 0)
                {
                    foreach (NavigationNode node in children)
                    {
                        // Side panel children that refer to another object through RefId are not
                        // collected.
                        if (string.IsNullOrEmpty(node.RefId))
                            CollectSidePanelAppsRecursive(node, this._cachedSidePanels);
                    }
                }
            }
            return this._cachedSidePanels;
        }

        /// <summary>
        /// Only non-FL nodes with a URL and no reference are added, each once (a node may be both
        /// named in SIDE_PANELS and a side panel child). Every node, added or not, is
        /// searched further through its hidden or link collection children.
        /// </summary>
        static void CollectSidePanelAppsRecursive(NavigationNode currentNode, ICollection<Node> sidePanels)
        {
            // Contains on the shared collection keeps each node at most once across the whole
            // walk, including nodes reached from several sources.
            if (currentNode.AppType != AppType.FL && currentNode.Url.IsSet() && !currentNode.RefId.IsSet() && !sidePanels.Contains(currentNode))
                sidePanels.Add(currentNode);

            IList<Node> children = currentNode.GetChildren(ChildrenFilterDelegate.onlySidepanelFolderChildren);
            if (children != null && children.Count > 0)
            {
                foreach (NavigationNode child in children)
                {
                    CollectSidePanelAppsRecursive(child, sidePanels);
                }
            }
        }

        internal void SetLinkCollectionIDs(List<string> listOfUniqueNodeIds)
        {
            // The constructor logs the unfinished path; it is not thrown, so tree parsing goes on.
            if (listOfUniqueNodeIds != null && listOfUniqueNodeIds.Count > 0)
                new HttpRuntimeTodoException();

        }

        /// @see Node#getCanvasApplicationType()
        public override CanvasAppType CanvAppType
        {
            get
            {
                // This is the resolved Url property, not the raw _url field. It may already come
                // from the home page or from the service map fallback, so an empty result means
                // nothing can be launched.
                string url = this.Url;
                if (!url.IsSet())
                    return CanvasAppType.BLINDA;

                // Determine icon key from info provided by server (ReportType / Url)
                switch (this.AppType)
                {
                    case AppType.TR:
                        return CanvasAppType.TCODE;
                    case AppType.BSP:
                        return CanvasAppType.BSP;
                    case AppType.FL:
                        // The service map view is chosen when this folder has no URL of its own
                        // and no usable home page URL, or when the node is flagged as a service
                        // map. For example, a folder with _url null and no home page yields
                        // TRTREE.
                        bool useServiceMap = this._url == null && (this.HomePage == null || this.HomePage.Url == null);
                        if (this.IsServiceMap || useServiceMap)
                        {
                            return CanvasAppType.TRTREE;
                        }
                        // A folder with its own URL takes its canvas type from its home page when
                        // there is one. Without a home page it falls back to BLINDA.
                        if (this.HomePage != null)
                        {
                            return this.HomePage.CanvAppType;
                        }
                        return CanvasAppType.BLINDA;
                    case AppType.ES:
                        return CanvasAppType.ES;
                    case AppType.URL:
                        return CanvasAppType.URL;
                    case AppType.WDA:
                        return CanvasAppType.WDA;
                    case AppType.WUI:
                        return CanvasAppType.WUI;
                    case AppType.FLP_APP:
                        return CanvasAppType.FLP_APP;
                    default:
                        return CanvasAppType.BLINDA;
                }
            }
        }

        /// <summary>
        /// Returns an empty string for any mode other than TOOLTIP and TOOLTIP_MORE. TOOLTIP_MORE
        /// gets the basic block followed by flag lines.
        /// </summary>
        public override async Task<string> GetTechnicalInfo(TechnicalInfoMode renderingMode)
        {
            StringBuilder builder = new StringBuilder();

            if (renderingMode == TechnicalInfoMode.TOOLTIP || renderingMode == TechnicalInfoMode.TOOLTIP_MORE)
            {
                builder.Append("DisplayName = ").AppendLine(this.DisplayName ?? "[NULL]");
                builder.Append("ROLE = ").AppendLine(this.RoleName ?? "[NULL]");
                builder.Append("ID = ").AppendLine(this.Id ?? "[NULL]");
                builder.Append("ParentID = ").AppendLine(this.ParentId ?? "[NULL]");
                builder.Append("Type = ").AppendLine(this.CanvAppType.ToString());
                builder.Append("ReportType = ").AppendLine(this.AppType.ToString());
                builder.Append("URL = ").AppendLine(this.Url ?? "[NULL]");
                builder.Append("Description = ").AppendLine(this.Description ?? "[NULL]");
                // Calling GetChildren() here fills the children cache as a side effect. The null
                // branch in the next line cannot be reached, because GetChildren() always
                // substitutes an empty list.
                IList<Node> children = await GetChildren();
                builder.Append("ChildrenCount = ").AppendLine(children == null ? "[NULL]" : "[" + children.Count + "]");
                if (this.HomePage != null)
                {
                    builder.AppendLine("HomePage = true");
                    builder.Append("__HomePageId = ").AppendLine(this.HomePage.Id ?? "[NULL]");
                    builder.Append("__HomePageURL = ").AppendLine(this.HomePage.Url ?? "[NULL]");
                    builder.Append("__HomePageType = ").AppendLine(this.HomePage.CanvAppType.ToString());
                }
                else
                    builder.AppendLine("HomePage = false");
            }

            switch (renderingMode)
            {
                // Only flags that are true are printed. A node with no flags set adds nothing
                // beyond the basic block.
                case TechnicalInfoMode.TOOLTIP_MORE:
                    if (this.IsHidden)
                        builder.AppendLine("Hidden = TRUE");
                    if (this.IsDisabled)
                        builder.AppendLine("Disabled = TRUE");
                    if (this.IsEmphasized)
                        builder.AppendLine("Emphasized = TRUE");
                    if (this.IsHomePage)
                        builder.AppendLine("Home Page = TRUE");
                    if (this.IsSingleTopLevel)
                        builder.AppendLine("Single Top Level = TRUE");
                    if (this.IsServiceMap)
                        builder.AppendLine("Service Map = TRUE");
                    if (this.IsLinkCollection)
                        builder.AppendLine("Link Collection = TRUE");
                    break;
            }
            return builder.ToString();
        }

        //@Override
        public override string Description
        {
            get { return this._description; }
        }

        internal void SetDescription(string description)
        {
            this._description = description;
        }

        internal void SetDisplayName(string name)
        {
            this._dispayName = name;
        }

        //@Override
        public override string DisplayName
        {
            get
            {
                if (this.AppType == AppType.TR)
                {
                    // The TCODE_AS_TECH_NAME system parameter is read only when the connection is
                    // an HttpConnection. Otherwise it counts as false.
                    bool showTCodeAsTechnicalName = this.Connection is HttpConnection && ((HttpConnection)this.Connection).GetSysParamValueAsBool(SystemInfoParams.TCODE_AS_TECH_NAME);
                    bool showTechnicalNames = HttpRuntime.ShowTechnicalNames;

                    // When the server setting and the user's technical-name setting agree, the
                    // name arrives from the server already in the wanted form. Only a mismatch
                    // needs the transaction code added or removed.
                    if ((showTechnicalNames && showTCodeAsTechnicalName) || (!showTechnicalNames && !showTCodeAsTechnicalName))
                    {   //tcodes as technical names on, we have to show tcodes as name
                        //tcodes as technical names off, we have to show the description as name
                        return _dispayName;
                    }
                    else if (showTechnicalNames)
                    {
                        // The transaction code is parsed from the raw _url by SapguiUrl. For
                        // example, a name "Create Order" with transaction VA01 becomes "Create
                        // Order (VA01)". The result is computed once and kept for later reads.
                        if (this._cachedDisplayNameWithTCode == null)
                        {
                            SapguiUrl url = new SapguiUrl(this._url);
                            this._cachedDisplayNameWithTCode = _dispayName + " (" + url.Transaction + ")";
                        }
                        return _cachedDisplayNameWithTCode;
                    }
                    else
                    {
                        if (this._cachedDisplayNameWithoutTCode == null)
                        {
                            // Strips everything from the last " (" onward. For example, "Create
                            // Order (VA01)" becomes "Create Order", and a name without " (" is
                            // kept unchanged. The result is cached like the other form.
                            int transactionStart = _dispayName.LastIndexOf(" (");
                            this._cachedDisplayNameWithoutTCode = (transactionStart < 0) ? _dispayName : _dispayName.Substring(0, transactionStart);
                        }
                        return _cachedDisplayNameWithoutTCode;
                    }
                }
                else
                {
                    return _dispayName;
                }
            }
        }

        /// <summary>
        /// Converts the string representation of a report type to the corresponding AppType enumerated value.
        /// </summary>
        /// <param name="name">The text to convert. [FL,TR,BSP,WDA,URL,WUI,ES,OT,LPD_REF,FLP_APP]</param>
        /// <returns>
        /// The matching AppType, or UNKNOWN for any other text.
        /// </returns>
        public static AppType ParseReportType(string name)
        {
            AppType type;
            // Matching is exact and case-sensitive, so "fl" falls to UNKNOWN. A null name also
            // goes to the default branch, because no case matches it.
            switch (name)
            {
                case "FL":
                    type = AppType.FL;
                    break;
                case "TR":
                    type = AppType.TR;
                    break;
                case "BSP":
                    type = AppType.BSP;
                    break;
                case "WDA":
                    type = AppType.WDA;
                    break;
                case "URL":
                    type = AppType.URL;
                    break;
                case "WUI":
                    type = AppType.WUI;
                    break;
                case "ES":
                    type = AppType.ES;
                    break;
                case "OT":
                    type = AppType.OT;
                    break;
                case "LPD_REF":
                    type = AppType.LPD_REF;
                    break;
                case "FLP_APP":
                    type = AppType.FLP_APP;
                    break;
                default:
                    Log.Warn("Unknown REPORT Type: [" + name + "]");
                    type = AppType.UNKNOWN;
                    break;
            }
            return type;
        }

        internal void SetAppType(string reportType)
        {
            // The setter stores UNKNOWN, and logs a warning, for any text not in the list. Every
            // AppType switch then treats the node as unknown.
            this.AppType = ParseReportType(reportType);
        }

        public AppType AppType
        {
            get;
            set;
        }

        internal void SetUrl(string url)
        {
            this._url = url;
        }

        //@Override
        public override string Url
        {
            get
            {
                Log.RecordCallStatistic();

                // A home page overrides the node's own URL. Note that _url is still used for
                // DisplayName, IconUris and CanvAppType's service map test.
                string url = (this.HomePage == null) ? this._url : this.HomePage.Url;

                HttpConnection connection = (HttpConnection)this.Connection;

                if (url != null)
                {
                    // A URL counts as absolute only when a colon appears at position 1 or later
                    // and before any '?'. For example, "/sap/x" has no colon, so it gets the
                    // WD_BASE_URL prefix. "app?a=b:c" has its colon after the '?', so it gets the
                    // WD_SAPEVENTQUEUE_URL prefix.
                    int colonPos = url.IndexOf(":");
                    int questionMarkPos = url.IndexOf("?");
                    if (colonPos <= 0 || (questionMarkPos >= 0 && colonPos > questionMarkPos))
                    {
                        if (url.StartsWith("/"))
                            url = connection.GetSysParamValue(SystemInfoParams.WD_BASE_URL) + url;
                        else
                            url = connection.GetSysParamValue(SystemInfoParams.WD_SAPEVENTQUEUE_URL) + url;
                    }
                }

                // Runs after the prefixing so it also sees the full URL. A null URL passes through
                // unchanged.
                url = AdjustSapNwbcContextIfShiftClicked(url, 'A');
                // With the DEFAULT_SERVICE_MAP configuration switched on, a node with no URL is
                // sent to the service map page for its ObjectId instead of staying empty.
                if ((bool)NwbcConfiguration.Instance.GetSinglePropertyValue(CfgEnums.DEFAULT_SERVICE_MAP, false) && !url.IsSet())
                {
                    url = GetServiceMapUrl(connection);
                }
                return url;
            }

        }

        private string GetServiceMapUrl(HttpConnection connection)
        {
            // Builds the configured service map path plus a sap-nwbc-node query parameter holding
            // _objectId. The SAP_CLIENT system parameter value is then appended after an '&'.
            string serviceMapUrl = ConfigManager.Instance.ReadValue<string>(ConfigParams.FLP_SERVICE_MAP_PATH);
            return serviceMapUrl + "?sap-nwbc-node=" + _objectId +
                    "&" + connection.GetSysParamValue(SystemInfoParams.SAP_CLIENT);
        }

        private static string AdjustSapNwbcContextIfShiftClicked(string url, char windowIdentifier)
        {
            if (url == null)
                return null;

            int sapnwbcLength = "sap-nwbc-context=".Length;
            int sapnwbcIndex = url.IndexOf("sap-nwbc-context=");
            // A match at index 0 is treated like no match, so a URL that begins with the parameter
            // is returned unchanged.
            if (sapnwbcIndex > 0)
            {
                // The character right after the three context characters is replaced. For example,
                // in "x?sap-nwbc-context=abcdE" the index is 2, so pos is 2 + 17 + 3 = 22, and the
                // 'd' at 22 becomes 'A'. If the URL ends at or before pos, nothing changes.
                int pos = sapnwbcIndex + sapnwbcLength + 3; // context parameter contains three characters
                if(url.Length > pos)
                {
                    url = url.Substring(0, pos) + windowIdentifier + url.Substring(pos + 1);
                }
            }
            return url;
        }

        internal void SetAgrName(string name)
        {
            this._roleName = name;
        }

        public string RoleName
        {
            get { return this._roleName; }
        }

        internal void SetObjectId(string objectId)
        {
            this._objectId = objectId;
        }

        public string ObjectId
        {
            get { return this._objectId; }
        }

        internal void SetParentId(string parentId)
        {
            this._parentId = parentId;
        }

        /// Get the unique parent node ID.
        /// @return The parent node ID.
        public string ParentId
        {
            get { return this._parentId; }
        }

        /// Set the unique origin node ID
        /// @param originId the unique origin node ID
        internal void SetOriginId(string originId)
        {
            this._originId = originId;
        }

        /// Get the unique origin node ID.
        /// @return The origin node ID.
        public string OriginId
        {
            get { return this._originId; }
        }

        /// Set the menu level of the node
        /// @param menuLevel
        internal void SetMenuLevel(string menuLevel)
        {
            this._menuLevel = menuLevel;
        }

        /// Get the menu level value.
        /// @return The menu level value.
        public string MenuLevel
        {
            get { return this._menuLevel; }
        }

        /// Set the sort order of the node
        /// @param sortOrder
        internal void SetSortOrder(string sortOrder)
        {
            this._sortOrder = sortOrder;
        }

        /// Get the sort order value.
        /// @return The sort order value.
        public string SortOrder
        {
            get { return this._sortOrder; }
        }

        /// Set the target system of the node
        /// @param targetSystem
        internal void SetTargetSystem(string targetSystem)
        {
            this._targetSystem = targetSystem;
        }

        /// Get the target system value.
        /// @return The target system value.
        public string TargetSystem
        {
            get { return this._targetSystem; }
        }

        /// Set the object id of a node this node is referring to
        /// @param refId
        internal void SetRefId(string refId)
        {
            this._refId = refId;
        }

        /// Get the object id to the referred object.
        /// @return The object id the referred object.
        public string RefId
        {
            get { return this._refId; }
        }

        internal void SetServerDefinedIconURL(string url)
        {
            // The first server-provided icon is kept. Later calls, including those from
            // SetServiceMapIconURL, cannot replace it.
            if (this.IconUris.ContainsKey(NodeIconType.SERVER_PROVIDED))     // Already server defined icons -> do not need to look them up
                return;

            // The original text is kept because the local lookup may rewrite url through its ref
            // parameter into a client library key.
            string privateUrl = url;
            string publicUrl = null;

            // If icon available in client library, use this instead of the given URL
            if (url != null && HttpRuntimeUtil.TryToGetCorrespondingIconKeyLocally(ref url))
            {
                publicUrl = url;
            }
            else if (privateUrl != null && privateUrl.StartsWith("/"))
            {
                // wd base url + relative path (e.g. server defined icon provided as relative URL)
                string baseUrl = this.Connection.GetSysParamValue(SystemInfoParams.WD_BASE_URL);
                // A relative path is used only if WD_BASE_URL is set. Otherwise publicUrl stays
                // null and the warning below is logged.
                if (baseUrl.IsSet())
                    publicUrl = baseUrl + privateUrl;
            }

            if (publicUrl.IsSet())
                this.IconUris.Add(NodeIconType.SERVER_PROVIDED, new NodeIconUri(publicUrl, NodeIconType.SERVER_PROVIDED));
            else
                Log.Warn("Server defined Icon Url: " + privateUrl + " isn't valid and can't be used");
        }

        public override Icons IconUris
        {
            get
            {

                string urlOnly;
                // The check runs on every read, not once. The SAPEVENTQUEUE entry derived from
                // _url through the settings is added only if that URL is not already registered
                // for that icon type.
                if (HttpRuntimeUtil.TryToGetIconPathFromSettings(out urlOnly, this._url))
                    if (!this._iconUris.ContainsIconUrisThisUrl(NodeIconType.SAPEVENTQUEUE, urlOnly))
                        this._iconUris.Add(NodeIconType.SAPEVENTQUEUE, new NodeIconUri(urlOnly/*shortcut icon*/, NodeIconType.SAPEVENTQUEUE));

                return this._iconUris;
            }
        }


        /// Sets the Url to the mobile-enabled relative Url
        /// @param url The provided service map icon Url.
        internal void SetServiceMapIconURL(string url)
        {
            // The value is stored even when SetServerDefinedIconURL rejects it or ignores it
            // because an icon already exists.
            this._serviceMapIconURL = url;
            this.SetServerDefinedIconURL(url);
        }

        /// Gets the Service Map Icon Url.
        /// @return The service map icon Url.
        public override string ServiceMapIconURL
        {
            get { return this._serviceMapIconURL; }
        }

        internal void SetHidden(bool value)
        {
            this._hidden = value;
        }

        //@Override
        public override bool IsHidden
        {
            get { return this._hidden; }
        }

        internal void SetDisabled(bool value)
        {
            this._disabled = value;
        }

        //@Override
        public override bool IsDisabled
        {
            get { return this._disabled; }
        }

        internal void SetEmphasized(bool value)
        {
            this._emphasized = value;
        }

        //@Override
        public override bool IsEmphasized
        {
            get { return this._emphasized; }
        }

        internal void SetHomePage(bool value)
        {
            this._homePage = value;
        }

        internal virtual bool IsHomePage
        {
            get { return this._homePage; }
        }

        internal void SetServiceMap(bool value)
        {
            this._serviceMap = value;
        }

        //@Override
        public override bool IsServiceMap
        {
            get { return this._serviceMap; }
        }

        internal void SetSingleTopLevel(bool value)
        {
            this._singleTopLevel = value;
        }

        //@Override
        public override bool IsSingleTopLevel
        {
            get { return this._singleTopLevel; }
        }

        internal void SetHasChildren(bool value)
        {
            this._hasChildren = value;
        }

        //@Override
        public override Task<bool> HasChildren()
        {
            // A true flag from the server answers directly. A false flag is not trusted and defers
            // to the base implementation.
            if (this._hasChildren)
                return Task.FromResult(this._hasChildren);

            return base.HasChildren();
        }

        internal void SetLinkCollection(bool value)
        {
            this._linkCollection = value;
        }

        internal bool IsLinkCollection
        {
            get { return this._linkCollection; }
        }

        internal void SetMenuEntry(bool value)
        {
            this._isMenuEntry = value;
        }

        internal bool IsMenuEntry
        {
            get { return this._isMenuEntry; }
        }

        protected internal void SetRarelyUsed(bool value)
        {
            this._rarelyUsed = value;
        }

        /// @see com.sap.nw.nwbc.model.api.Node#isRarelyUsed()
        public override bool IsRarelyUsed
        {
            get { return this._rarelyUsed; }
        }

        internal void SetSidePanel(bool value)
        {
            this._isSidePanel = value;
        }

        public bool IsSidePanel
        {
            get { return this._isSidePanel; }
        }

        /// <summary>
        /// Read only by GetChildren(), which logs a warning but still performs the lookup.
        /// </summary>
        internal void SetChildrenIsNotLoaded(bool value)
        {
            this._childrenAreNotLoaded = value;
        }

        /// <summary>
        /// When this is non-null, its Url and CanvAppType stand in for this node's own values in
        /// Url and CanvAppType.
        /// </summary>
        protected abstract NavigationNode HomePage { get; }

        /// <summary>
        /// Filters receive each candidate child. GetChildrenById decides what a true or false
        /// result does to that child.
        /// </summary>
        public delegate bool ChildrenFilter(NavigationNode node);
        /// <summary>
        /// Each filter is a pure test of the node's hidden, link collection, home page and side
        /// panel flags. The names describe the intended selection, while the expressions below are
        /// what actually gets evaluated.
        /// </summary>
        protected static class ChildrenFilterDelegate
        {
            public static bool noLinkCollectionAndHidden(NavigationNode node)
            {
                // True when the node is hidden, a link collection or a side panel. False only for
                // a visible plain node that is neither a link collection nor a side panel.
                return !(!node.IsHidden && !node.IsLinkCollection) || node.IsSidePanel;
            }
            public static bool onlyLinkCollection(NavigationNode node)
            {
                // False only for a visible link collection that is not a home page. Every home
                // page returns true.
                return !(node.IsLinkCollection && !node.IsHidden) || node.IsHomePage;
            }
            public static bool onlySidePanelApplication(NavigationNode node)
            {
                // True exactly for nodes not flagged as side panels. When IsSidePanel is true,
                // both parts of the expression are false.
                return !node.IsSidePanel || (!node.IsSidePanel && !node.IsHidden && !node.IsHomePage);
            }

            public static bool onlySidepanelFolderChildren(NavigationNode node)
            {
                // True when the node is neither hidden nor a link collection. Used when walking
                // down from a side panel folder.
                return !(node.IsHidden || node.IsLinkCollection);
            }

            public static bool noHiddenAndHomepageAndSidePanel(NavigationNode node)
            {
                // True when the node is hidden, a home page or a side panel. False for a visible
                // node that is neither a home page nor a side panel.
                return !(!node.IsHidden && !node.IsHomePage) || node.IsSidePanel;
            }


            public static bool onlyHomePage(NavigationNode node)
            {
                // True for every node that is not a home page.
                return !node.IsHomePage;
            }
        }

    }
}
