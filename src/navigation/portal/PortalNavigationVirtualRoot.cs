/*
 * Connects to an SAP portal over SOAP, builds a navigation tree from its answers and resolves
 * navigation and object-based navigation requests against that tree. TryToLoadSystemInfo loads the
 * portal configuration and the navigation URL prefix and wraps them in a SystemInfo.
 * TryToLoadAndParseNavigationTree then turns the parsed tree into PortalNodes, keeps the roots in
 * order and indexes every node by id. TryToLoadSystemInfo should run first, because NodeUrl reads
 * _urlPrefix and gives nodes a null URL while it is unset. Resolving posts a selected path
 * request, walks the returned path to its target and reuses the indexed node when one matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using com.sap.nw.nwbc.csruntime.implementation.navigation.portal;
using com.sap.nw.nwbc.httpruntime.core;
using com.sap.nw.nwbc.httpruntime.navigation.core;
using com.sap.nw.nwbc.httpruntime.navigation.portal.configuration;
using com.sap.nw.nwbc.httpruntime.navigation.portal.parser;
using com.sap.nw.nwbc.httpruntime.systeminfo;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.httpruntime.navigation.portal
{
    /// <summary>
    /// Root of a portal connection: talks to the portal's SOAP services with the bodies that
    /// RequestHelper builds and turns the parsed answers into PortalNodes.
    /// </summary>
    public class PortalNavigationVirtualRoot : HttpNavigationVirtualRoot
    {
        // SOAP endpoints below the portal host, named after the services' namespaces.
        private const string ConfigurationService = "/ConfigurationWS";
        private const string NavigationService = "/NavigationWS";
        private const string ObnService = "/OBNWebService";

        /// <summary>
        /// Top-level nodes in the order of the tree answer; GetChildren hands out copies, so
        /// callers cannot change this list.
        /// </summary>
        private readonly List<Node> _rootNodes = new List<Node>();
        /// <summary>
        /// Every tree node with a non-null Id, at any depth, for lookups and searches; on a
        /// duplicate id the later node wins. Link nodes are not added here.
        /// </summary>
        private readonly Dictionary<string, PortalNode> _nodesById = new Dictionary<string, PortalNode>();
        /// <summary>
        /// Set by TryToLoadSystemInfo; while it is unset, NodeUrl returns null for every node.
        /// </summary>
        private string _urlPrefix;

        public PortalNavigationVirtualRoot(HttpConnection connection, string id)
            : base(connection, id)
        {
        }

        /// <summary>
        /// The answer of getInitialData (cache stamp, version data, welcome message, language).
        /// </summary>
        public PortalConfigurationWSParser PortalConfiguration { get; private set; }

        public PortalNavigationTree NavigationTree { get; private set; }

        private string PortalHost
        {
            get { return new Uri(HttpConnectionUrl).GetLeftPart(UriPartial.Authority); }
        }

        private string PortalRelease
        {
            get
            {
                string release = null;
                // Stays null when the configuration is not loaded, has no version data or lacks
                // the key, because TryGetValue then leaves release unset.
                PortalConfiguration?.versionData?.TryGetValue("portal.release", out release);
                return release;
            }
        }

        /// <summary>
        /// Callers only check for null: a non-success status, an empty body and any exception all
        /// give null, and each case is logged here.
        /// </summary>
        private async Task<string> PostSoap(string service, string body)
        {
            try
            {
                using (var responseData = await WebUtil.SendHttpRequestAsync(PortalHost + service, HttpConnection, "POST", false, body))
                {
                    if (responseData.IsSuccessful && responseData.ContentString.IsSet())
                        return responseData.ContentString;
                    Log.Warn("HttpRuntime: Portal -> " + service + " answered " + responseData.StatusCode);
                }
            }
            catch (Exception ex)
            {
                Log.LogException(ex, "HttpRuntime: Portal -> request to " + service + " failed");
            }
            return null;
        }

        /// <summary>
        /// getInitialData and getNavigationURLPrefix; their values are given the project's system
        /// information form (CONFIGURATION / USER_INFO).
        /// </summary>
        public override async Task<KeyValuePair<string, SystemInfo>> TryToLoadSystemInfo()
        {
            string body;
            RequestHelper.ConfigWsFillBody(HttpConnectionUrl, false, out body);
            string response = await PostSoap(ConfigurationService, body);
            // An answer that cannot be parsed is treated like no answer: the raw response goes
            // back with a null SystemInfo.
            PortalConfiguration = response != null ? PortalConfigurationWSParser.Parse(response) : null;
            if (PortalConfiguration == null)
                return new KeyValuePair<string, SystemInfo>(response, null);

            string alias = new Uri(HttpConnectionUrl).AbsolutePath;
            // "/irj/portal" becomes "portal"; a bare "/" becomes "", which is then sent as null.
            alias = alias.StartsWith("/irj") ? alias.Substring("/irj".Length).Trim('/') : alias.Trim('/');
            // A non-empty alias gets a trailing slash, so "portal" is sent as "portal/".
            string prefixResponse = await PostSoap(NavigationService, RequestHelper.GetNavigationURLPrefix(alias.Length > 0 ? alias + "/" : null));
            _urlPrefix = prefixResponse != null ? PortalNavigationWSParser.ParseNavigationUrlPrefixResponse(prefixResponse) : null;
            // A missing prefix does not stop loading; it only leaves nodes without URLs.
            if (!_urlPrefix.IsSet())
                Log.Warn("HttpRuntime: Portal -> no navigation URL prefix, nodes get no URL");

            // Builds the XML form that SystemInfo.Parse reads; both base URL entries are the
            // connection URL itself.
            var xml = new XElement("SYSTEM_INFO",
                new XElement("CONFIGURATION",
                    new XElement("BASE_URL", HttpConnectionUrl),
                    new XElement("FULL_QUALIFIED_BASE_URL", HttpConnectionUrl),
                    new XElement("FULL_QUALIFIED_HOST", PortalHost)),
                new XElement("USER_INFO",
                    new XElement("LANGUAGE", PortalConfiguration.language),
                    new XElement("WELCOME_MESSAGE", PortalConfiguration.welcomeMessage)));
            SystemInfo systemInfo = SystemInfo.Parse(xml.ToString());
            // Attached even when null, so the prefix in the SystemInfo always mirrors _urlPrefix.
            systemInfo.URLPrefix = new NavigationURLPrefix { NavigationPrefixMode0 = _urlPrefix };
            return new KeyValuePair<string, SystemInfo>(response, systemInfo);
        }

        public override async Task<KeyValuePair<bool, string>> TryToLoadAndParseNavigationTree(SystemInfo systemInfo)
        {
            string response = await PostSoap(NavigationService, RequestHelper.GetNavigationTree(HttpConnection));
            PortalNavigationTree tree = response != null ? PortalNavigationWSParser.ParseNavigationTree(response) : null;
            // Failure returns false with the raw answer, or a message when there was none; the
            // previously built tree and index stay untouched.
            if (tree == null || tree.RootNodes == null)
                return new KeyValuePair<bool, string>(false, response ?? "HttpRuntime: Portal -> no navigation tree");

            NavigationTree = tree;
            // Both collections are emptied before CreateNode fills them again, so ids from an
            // older tree do not survive a reload.
            _rootNodes.Clear();
            _nodesById.Clear();
            foreach (var node in tree.RootNodes)
                _rootNodes.Add(CreateNode(node, null, _nodesById));
            return new KeyValuePair<bool, string>(true, null);
        }

        /// <summary>
        /// A portal has no SAP menu: its one tree is loaded again.
        /// </summary>
        public override async Task ReloadAndParseSapMenuTree(bool refreshCanvas)
        {
            await TryToLoadAndParseNavigationTree(HttpConnection.SystemInfo);
        }

        private string NodeUrl(string nodeUri)
        {
            return _urlPrefix.IsSet() && nodeUri.IsSet() ? PortalHost + _urlPrefix + Uri.EscapeDataString(nodeUri) : null;
        }

        /// <summary>
        /// Builds the node and its subtree depth-first, registering each node that has an id in the
        /// given dictionary. Links of the node's navigation collections become PortalNodes
        /// reachable only through node.Links: they are neither children nor registered.
        /// </summary>
        private PortalNode CreateNode(PortalNavigationNode portalNode, Node parent, Dictionary<string, PortalNode> nodesById)
        {
            var node = new PortalNode(Connection, portalNode, parent, NodeUrl(portalNode.NodeUri));
            if (portalNode.Id != null)
                nodesById[portalNode.Id] = node;
            if (portalNode.ChildNodes != null)
                foreach (var child in portalNode.ChildNodes)
                    node.Children.Add(CreateNode(child, node, nodesById));
            if (portalNode.NavigationCollections != null)
                foreach (var entry in portalNode.NavigationCollections.Where(e => e.Collection?.Links != null))
                    foreach (var link in entry.Collection.Links)
                    {
                        var linkNode = new PortalNode(Connection, link, node, link.NodeUri.IsSet() && link.NodeUri.Contains("://") && !link.NodeUri.StartsWith("ROLES://") ? link.NodeUri : NodeUrl(link.NodeUri));
                        node.Links.Add(new Link(link.Id, link.Title, linkNode.Url, linkNode.CanvAppType, linkNode, null));
                    }
            return node;
        }

        private IEnumerable<PortalNode> AllNodes
        {
            get { return _nodesById.Values; }
        }

        public override Task<IList<Node>> GetChildren()
        {
            return Task.FromResult<IList<Node>>(new List<Node>(_rootNodes));
        }

        public override Task<Node> GetNodeById(string id)
        {
            return Task.FromResult(GetNodeByUniqueId(id));
        }

        public override Node GetNodeByUniqueId(string id)
        {
            PortalNode node = null;
            if (id != null)
                _nodesById.TryGetValue(id, out node);
            return node;
        }

        public override List<Node> FindMatchingNodes(CanvasAppType canvasAppType, string url)
        {
            // Exact, case-insensitive URL match over indexed nodes only, so link nodes are never
            // found; canvasAppType plays no part in the match, and a null url matches nothing.
            return AllNodes.Where(n => n.Url != null && string.Equals(n.Url, url, StringComparison.OrdinalIgnoreCase)).Cast<Node>().ToList();
        }

        internal override Task<IEnumerable<Node>> GetPersonalizeMenu()
        {
            // The query is deferred: it reads _nodesById when enumerated, not when this method is
            // called.
            return Task.FromResult(AllNodes.Where(n => n.PortalNavigationNode.IsPersonalizationNode).Cast<Node>());
        }

        /// <summary>
        /// The portal's tree answer carries no help items.
        /// </summary>
        internal override Task<IEnumerable<Node>> GetHelpMenu()
        {
            return Task.FromResult(Enumerable.Empty<Node>());
        }

        /// <summary>
        /// The portal's tree answer carries no search categories.
        /// </summary>
        internal override Task<IEnumerable<Node>> GetSearchCategoryMenu()
        {
            return Task.FromResult(Enumerable.Empty<Node>());
        }

        /// <summary>
        /// The menu entries the portal's tree answer carries: its personalization pages.
        /// </summary>
        internal override Task<IEnumerable<Node>> GetMenuEntries()
        {
            return GetPersonalizeMenu();
        }

        /// <summary>
        /// The portal's tree answer carries no favorites.
        /// </summary>
        public override IList<Node> GetFavoritesMenuChildren()
        {
            return new List<Node>();
        }

        /// <summary>
        /// Reads a getSelectedPathTree answer: the target is the last node of the path.
        /// </summary>
        internal override void ParseResolveNavigationResult(string sResponse, out string resolvedUrl, out CanvasAppType nodeType,
            out LsapiNavMode mode, out string nodeId)
        {
            PortalNode node = ParseTarget(sResponse);
            resolvedUrl = node?.Url;
            // Without a target node the result is a null URL and id, URL app type and a new
            // window.
            nodeType = node != null ? node.CanvAppType : CanvasAppType.URL;
            mode = node != null ? node.NavigationMode : LsapiNavMode.NEW_WINDOW;
            nodeId = node?.Id;
        }

        /// <summary>
        /// The path holds one node a level down to the target, which comes with its own children:
        /// the walk stops at the node named targetNodeId, else at the end of the path.
        /// </summary>
        private PortalNode ParseTarget(string response, string targetNodeId = null)
        {
            PortalNavigationTree tree = response != null ? PortalNavigationWSParser.ParseNavigationTree(response) : null;
            PortalNavigationNode target = tree?.RootNodes?.FirstOrDefault();
            // Follows the first child at each level; stops at a node without children or at the
            // node whose id equals targetNodeId once every "pcd:" is removed, so
            // "pcd:portal_content/a" matches "portal_content/a".
            while (target?.ChildNodes != null && target.ChildNodes.Count > 0 &&
                   !(targetNodeId != null && target.Id != null && target.Id.Replace("pcd:", "") == targetNodeId.Replace("pcd:", "")))
                target = target.ChildNodes[0];
            if (target == null)
                return null;
            // A node already in the loaded tree is reused; otherwise a standalone node is built
            // into a throwaway dictionary and is never added to _nodesById.
            return GetNodeByUniqueId(target.Id) as PortalNode ?? CreateNode(target, null, new Dictionary<string, PortalNode>());
        }

        private async Task<PortalNode> ResolveTarget(NavigationResolvingRequest requestData, string targetNodeId)
        {
            string sourceNodeId = requestData.Session?.Node?.Id;
            // sourceNodeId is null when the request has no session node.
            string response = await PostSoap(NavigationService, RequestHelper.GetSelectedPathTreeRequest(requestData, sourceNodeId, targetNodeId, PortalRelease));
            return ParseTarget(response, targetNodeId);
        }

        private NavigationResolvingResult ToResult(PortalNode node, NavigationResolvingRequest requestData)
        {
            // A null result is still passed on to NavigateToTarget by the callers.
            if (node == null)
                return null;
            return new PortalNavigationResolvingResult
            {
                TargetNode = node,
                NavigationMode = node.NavigationMode,
                AppType = AppType.Iview,
                Postbody = requestData.PostBody
            };
        }

        /// <summary>
        /// getDefaultTFO (or getDefaultTarget without a method) names the target node; without an
        /// answer the selected path request addresses the object itself (OBN://...).
        /// </summary>
        internal override async Task<bool> ResolveAndNavigateOBN(OBNResolvingRequest requestData)
        {
            // An empty string rather than null is sent when there is no source node.
            string sourceNodeId = requestData.Session?.Node?.Id ?? string.Empty;
            string tfo = await PostSoap(ObnService, RequestHelper.GetDefaultTfoRequest(requestData.SystemAlias, requestData.ObjectName,
                requestData.UnescapedParameters, requestData.MethodName, sourceNodeId, Connection.Language));
            string targetNodeId = null;
            if (tfo != null)
            {
                try
                {
                    // Takes the text of the last element named "Response" in document order,
                    // whatever its namespace; with malformed XML the target stays null and the
                    // path request falls back to addressing the object.
                    targetNodeId = XDocument.Parse(tfo).Descendants().LastOrDefault(e => e.Name.LocalName == "Response")?.Value;
                }
                catch (System.Xml.XmlException ex)
                {
                    Log.LogException(ex, "HttpRuntime: Portal -> invalid default target answer");
                }
            }
            PortalNode node = await ResolveTarget(requestData, targetNodeId);
            return await NavigateToTarget(requestData, ToResult(node, requestData));
        }

        internal override async Task<bool> ResolveAndNavigateToTarget(NavTargetResolvingRequest navTargetResolvingRequest)
        {
            PortalNode node = await ResolveTarget(navTargetResolvingRequest, navTargetResolvingRequest.TargetWithoutParameters);
            return await NavigateToTarget(navTargetResolvingRequest, ToResult(node, navTargetResolvingRequest));
        }

        internal override async Task<NavigationContext> Resolve(NavigationContext context, NavTargetResolvingRequest requestData)
        {
            PortalNode node = await ResolveTarget(requestData, requestData.TargetWithoutParameters);
            if (node == null)
                return null;
            return new NavigationContext(node)
            {
                Title = node.DisplayName,
                Postbody = context.Postbody,
                NavigationMode = node.NavigationMode
            };
        }

        internal override Task<KeyValuePair<bool, Node>> GetTargetNode(NavigationResolvingResult navigationResolveResult,
            SessionId sessionId, bool keepHighlighting, string title)
        {
            // No lookup happens: the node found during resolution is returned as it is, with
            // keepHighlighting as the flag.
            return Task.FromResult(new KeyValuePair<bool, Node>(keepHighlighting, navigationResolveResult.TargetNode));
        }

        public override void Clear()
        {
            // Base state goes first; _urlPrefix and PortalConfiguration are kept, so a reload of
            // the tree can still build URLs.
            base.Clear();
            _rootNodes.Clear();
            _nodesById.Clear();
            NavigationTree = null;
        }

        private class PortalNavigationResolvingResult : NavigationResolvingResult
        {
            /// <summary>
            /// A settable override, so ToResult can fill Postbody in its object initializer.
            /// </summary>
            public override Postbody Postbody { get; set; }
        }
    }
}
