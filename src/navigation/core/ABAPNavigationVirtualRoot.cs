using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Xml;
using com.sap.nw.nwbc.httpruntime.core;
using com.sap.nw.nwbc.httpruntime.navigation.abap;
using com.sap.nw.nwbc.httpruntime.simulator;
using com.sap.nw.nwbc.httpruntime.systeminfo;
using com.sap.nw.nwbc.httpruntime.util;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.cache;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.httpruntime.navigation.core {
   /// <summary>
   /// Root of an ABAP backend's navigation: loads the system information and the menu trees
   /// (user menu, SAP menu, favorites) from the backend's ~api services, keeps them as flat
   /// tables keyed by node id, and resolves navigation targets at the backend.
   /// </summary>
   [ClassInterface(ClassInterfaceType.None)]
   public class ABAPNavigationVirtualRoot : HttpNavigationVirtualRoot {
      private const string kEPCM_DO_NAVIGATE = "~api/EPCM_DO_NAVIGATE";
      private const string kEPCM_DO_OBJECT_BASED_NAVIGATE = "~api/EPCM_DO_OBJECT_BASED_NAVIGATE";
      private const string kTRANSACTION = "~transaction";
      private const int kMENU_CACHE_MONTHS = 3;

      public ABAPNavigationVirtualRoot(HttpConnection connection, string id)
         : base(connection, id) {
      }

      #region requests

      /// <summary>
      /// Service path relative to the connection URL, which is not changed here.
      /// </summary>
      private string ServiceUrl(string path) {
         string url = HttpConnectionUrl ?? "";
         return (url.EndsWith("/") ? url : url + "/") + path;
      }

      /// <summary>
      /// GET through the host's request helper; null when the answer is not a success or empty.
      /// With the backend simulator on for the request, its answer is given and nothing is sent.
      /// </summary>
      private async Task<string> Get(string url, bool setContext) {
         if (BackendSimulator.Instance.HandleRequest(url, null, out string simulated, false))
            return simulated;
         using (var responseData = await WebUtil.SendHttpRequestAsync(url, HttpConnection, "GET", setContext)) {
            string response = responseData.ContentString;
            if (responseData.IsSuccessful && !string.IsNullOrEmpty(response))
               return response;
            Log.Warn("HttpRuntime ABAP: " + url + " answered " + responseData.StatusCode);
            return null;
         }
      }

      public override async Task<KeyValuePair<string, SystemInfo>> TryToLoadSystemInfo() {
         string url = ServiceUrl(HttpRuntimeUtil.SystemInfoPath);
         try {
            string response = await Get(url, false);
            if (response == null)
               return new KeyValuePair<string, SystemInfo>("HttpRuntime: no system information from " + url, null);

            // A section the answer lacks stays empty (SystemInfo's constructor): the logon goes on.
            return new KeyValuePair<string, SystemInfo>(response, SystemInfo.Parse(response));
         } catch (Exception e) {
            Log.LogException(e, "HttpRuntime ABAP: loading the system information failed");
            return new KeyValuePair<string, SystemInfo>(e.Message, null);
         }
      }

      public override async Task<KeyValuePair<bool, string>> TryToLoadAndParseNavigationTree(SystemInfo systemInfo) {
         if (systemInfo == null)
            return new KeyValuePair<bool, string>(false, "HttpRuntime: no system information");

         bool loadSapMenu = HttpRuntime.UseSapMenuTreeInsteadOfRoleTree;
         string url = ServiceUrl(HttpConnection.GetNavigationTreeUrl(loadSapMenu, true, true));
         try {
            string response = await Get(url, true);
            if (response == null)
               return new KeyValuePair<bool, string>(false, "HttpRuntime: no navigation tree from " + url);

            var trees = ParseTrees(response);
            _flatUserMenusTree = BuildFlatTree(trees, NavigationNodeType.UserMenuTree);
            _flatFavoritesMenuTree = BuildFlatTree(trees, NavigationNodeType.FavoritesTree);
            if (loadSapMenu) {
               _flatSapMenusTree = BuildFlatTree(trees, NavigationNodeType.SapMenuTree);
               CacheSapMenu(response);
            }
            // MENU_EMPTY in the user menu switches the connection to the SAP menu.
            if (HttpConnection.HasOnlySapMenu && _flatSapMenusTree == null)
               await ReloadAndParseSapMenuTree(false);
            return new KeyValuePair<bool, string>(true, null);
         } catch (Exception e) {
            Log.LogException(e, "HttpRuntime ABAP: loading the navigation tree failed");
            return new KeyValuePair<bool, string>(false, e.Message);
         }
      }

      public override async Task ReloadAndParseSapMenuTree(bool refreshCanvas) {
         string url = ServiceUrl(HttpConnection.GetNavigationTreeUrl(true, false, false));
         try {
            string response = await Get(url, true);
            if (response == null)
               return;
            _flatSapMenusTree = BuildFlatTree(ParseTrees(response), NavigationNodeType.SapMenuTree);
            CacheSapMenu(response);
            Log.Debug("HttpRuntime ABAP: SAP menu reloaded (" + _flatSapMenusTree.Count + " entries, refreshCanvas=" + refreshCanvas + ")");
         } catch (Exception e) {
            Log.LogException(e, "HttpRuntime ABAP: loading the SAP menu failed");
         }
      }

      /// <summary>
      /// SAP_MENU_INFO/ANSWER_CACHABLE marks the answer as cachable (SapMenuIsInvalid false).
      /// </summary>
      private void CacheSapMenu(string response) {
         UserInfo userInfo = HttpConnection.SystemInfo?.UserInfo;
         if (HttpConnection.SapMenuIsInvalid || userInfo == null || string.IsNullOrEmpty(userInfo.SapMenuKey))
            return;
         UpdateCache(response, userInfo.SapMenuKey, userInfo.SapMenuTimeStamp, CacheManagerType.Global, kMENU_CACHE_MONTHS);
      }

      /// <summary>
      /// One answer may carry several trees; the parser returns at the end of each.
      /// </summary>
      private Dictionary<NavigationNodeType, List<NavigationNode>> ParseTrees(string response) {
         var trees = new Dictionary<NavigationNodeType, List<NavigationNode>>();
         XmlReader reader = XmlReader.Create(new StringReader(response),
             new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null });
         try {
            while (!reader.EOF) {
               var nodes = new List<NavigationNode>();
               NavigationNodeType type;
               ABAPNavigationTreeParser.Parse(ref reader, nodes, Connection, null, false, out type);
               if (type == NavigationNodeType.Unknown)
                  break;
               trees[type] = nodes;
            }
         } finally {
            reader.Close();
         }
         return trees;
      }

      /// <summary>
      /// Links each node to its parent (PARENT_ID names the parent's id or object id). Side
      /// panels below a leaf become that leaf's node specific side panels. A tree missing from
      /// the answer gives an empty table.
      /// </summary>
      private Dictionary<string, ABAPNavigationTreeNode> BuildFlatTree(Dictionary<NavigationNodeType, List<NavigationNode>> trees, NavigationNodeType type) {
         var flat = new Dictionary<string, ABAPNavigationTreeNode>();
         List<NavigationNode> nodes;
         if (!trees.TryGetValue(type, out nodes))
            return flat;

         foreach (NavigationNode node in nodes) {
            if (flat.ContainsKey(node.Id)) {
               Log.Warn("HttpRuntime ABAP: node id " + node.Id + " is not unique in " + type);
               continue;
            }
            flat.Add(node.Id, new ABAPNavigationTreeNode(node));
            if (node.AppType == AppType.TR)
               AddTransactionNode(node);
         }
         foreach (ABAPNavigationTreeNode treeNode in flat.Values) {
            ABAPNavigationTreeNode parent = ParentOf(flat, treeNode);
            if (parent == null)
               continue;
            parent.AddChildrenNode(treeNode.Item);
            if (treeNode.Item.IsSidePanel && parent.Item.AppType != AppType.FL)
               parent.AddNodeSpecificSidePanel(treeNode.Item);
         }
         return flat;
      }

      /// <summary>
      /// Keyed by the transaction code of the node's URL, else by the node id; the first wins.
      /// </summary>
      private void AddTransactionNode(NavigationNode node) {
         string key = RuntimeUtil.GetUrlParameterValue(node.Url, kTRANSACTION) ?? node.Id;
         lock (_transactionNodes) {
            if (!_transactionNodes.ContainsKey(key))
               _transactionNodes.Add(key, node);
         }
      }

      #endregion

      #region tree access

      private static ABAPNavigationTreeNode Find(Dictionary<string, ABAPNavigationTreeNode> flat, string objectId, string id) {
         if (flat == null)
            return null;
         ABAPNavigationTreeNode treeNode;
         if (id != null && flat.TryGetValue(id, out treeNode))
            return treeNode;
         if (objectId == null)
            return null;
         return flat.Values.FirstOrDefault(t => objectId.Equals(t.Item.ObjectId));
      }

      /// <summary>
      /// The node's parent in its table (PARENT_ID names the parent's id or object id); null for
      /// a top-level node or one naming itself.
      /// </summary>
      private static ABAPNavigationTreeNode ParentOf(Dictionary<string, ABAPNavigationTreeNode> flat, ABAPNavigationTreeNode treeNode) {
         ABAPNavigationTreeNode parent = Find(flat, treeNode.Item.ParentId, treeNode.Item.ParentId);
         return parent == treeNode ? null : parent;
      }

      private IEnumerable<Dictionary<string, ABAPNavigationTreeNode>> Trees(NavigationNodeType type) {
         switch (type) {
            case NavigationNodeType.UserMenuTree:
               return new[] { _flatUserMenusTree };
            case NavigationNodeType.SapMenuTree:
               return new[] { _flatSapMenusTree };
            case NavigationNodeType.FavoritesTree:
               return new[] { _flatFavoritesMenuTree };
            default:
               return new[] { _flatUserMenusTree, _flatSapMenusTree, _flatFavoritesMenuTree };
         }
      }

      private ABAPNavigationTreeNode FindInTrees(string objectId, string id, NavigationNodeType type) {
         foreach (var flat in Trees(type)) {
            ABAPNavigationTreeNode treeNode = Find(flat, objectId, id);
            if (treeNode != null)
               return treeNode;
         }
         return null;
      }

      private static int SortKey(NavigationNode node) {
         int sortOrder;
         return int.TryParse(node.SortOrder, out sortOrder) ? sortOrder : int.MaxValue;
      }

      /// <summary>
      /// Nodes without a parent in their table, in sort order.
      /// </summary>
      private static List<NavigationNode> TopLevel(Dictionary<string, ABAPNavigationTreeNode> flat) {
         if (flat == null)
            return new List<NavigationNode>();
         return flat.Values
             .Where(t => ParentOf(flat, t) == null)
             .Select(t => t.Item)
             .OrderBy(SortKey)
             .ToList();
      }

      private IEnumerable<NavigationNode> AllNodes() {
         return Trees(NavigationNodeType.Unknown).Where(flat => flat != null).SelectMany(flat => flat.Values).Select(t => t.Item);
      }

      /// <summary>
      /// The tree shown: the SAP menu or the user menu, without hidden nodes, link collections,
      /// side panels and menu entries.
      /// </summary>
      public override Task<IList<Node>> GetChildren() {
         var flat = HttpRuntime.UseSapMenuTreeInsteadOfRoleTree ? _flatSapMenusTree : _flatUserMenusTree;
         IList<Node> children = TopLevel(flat)
             .Where(n => !n.IsHidden && !n.IsLinkCollection && !n.IsSidePanel && !n.IsMenuEntry)
             .Cast<Node>().ToList();
         return Task.FromResult(children);
      }

      public Node GetNodeById(string id, NavigationNodeType type) {
         if (string.IsNullOrEmpty(id))
            return null;
         return FindInTrees(id, id, type)?.Item;
      }

      /// <summary>
      /// Children of the node in sort order, leaving out those the filter returns true for.
      /// </summary>
      public IList<Node> GetChildrenById(string objectId, string id, NavigationNode.ChildrenFilter filter) {
         ABAPNavigationTreeNode treeNode = FindInTrees(objectId, id, NavigationNodeType.Unknown);
         HashSet<NavigationNode> children = treeNode?.GetChildren();
         if (children == null)
            return null;
         return children.Where(n => filter == null || !filter(n)).OrderBy(SortKey).Cast<Node>().ToList();
      }

      public IList<Node> GetNodeSpecificSidePanels(string objectId, string id) {
         return FindInTrees(objectId, id, NavigationNodeType.Unknown)?.NodeSpecificSidePanels();
      }

      public override Task<Node> GetNodeById(string id) {
         return Task.FromResult(GetNodeByUniqueId(id));
      }

      public override Node GetNodeByUniqueId(string id) {
         return GetNodeById(id, NavigationNodeType.Unknown);
      }

      public override List<Node> FindMatchingNodes(CanvasAppType canvasAppType, string url) {
         return AllNodes()
             .Where(n => n.CanvAppType == canvasAppType && url != null && url.Equals(n.Url, StringComparison.OrdinalIgnoreCase))
             .Cast<Node>().ToList();
      }

      public override IList<Node> GetFavoritesMenuChildren() {
         return TopLevel(_flatFavoritesMenuTree).Where(n => !n.IsHidden).Cast<Node>().ToList();
      }

      #endregion

      #region menus

      /// <summary>
      /// Visible user menu entries flagged MENU_ENTRY whose parent is not itself a menu entry.
      /// </summary>
      private IEnumerable<NavigationNode> MenuEntries() {
         if (_flatUserMenusTree == null)
            return Enumerable.Empty<NavigationNode>();
         return _flatUserMenusTree.Values
             .Where(t => t.Item.IsMenuEntry && !t.Item.IsHidden)
             .Where(t => { var parent = Find(_flatUserMenusTree, t.Item.ParentId, t.Item.ParentId); return parent == null || !parent.Item.IsMenuEntry; })
             .Select(t => t.Item)
             .OrderBy(SortKey);
      }

      internal override Task<IEnumerable<Node>> GetMenuEntries() {
         return Task.FromResult<IEnumerable<Node>>(MenuEntries().Select(n => new NavigationMenu(n)).Cast<Node>().ToList());
      }

      /// <summary>
      /// Menu entries that open a URL (documentation and help pages).
      /// </summary>
      internal override Task<IEnumerable<Node>> GetHelpMenu() {
         return Task.FromResult<IEnumerable<Node>>(MenuEntries().Where(n => n.AppType == AppType.URL)
             .Select(n => new NavigationMenu(n)).Cast<Node>().ToList());
      }

      /// <summary>
      /// Menu entries that start an application (settings and personalization).
      /// </summary>
      internal override Task<IEnumerable<Node>> GetPersonalizeMenu() {
         return Task.FromResult<IEnumerable<Node>>(MenuEntries().Where(n => n.AppType != AppType.URL && n.AppType != AppType.FL)
             .Select(n => new NavigationMenu(n)).Cast<Node>().ToList());
      }

      /// <summary>
      /// Search providers of the user menu: ES entries and those the parser identified as
      /// enterprise search services.
      /// </summary>
      internal override Task<IEnumerable<Node>> GetSearchCategoryMenu() {
         IEnumerable<Node> result = _flatUserMenusTree == null ? new List<Node>() :
             _flatUserMenusTree.Values.Select(t => t.Item)
                 .Where(n => n.AppType == AppType.ES || n.AppType == AppType.SERVICE_FROM_ENTERPRISE_SEARCH)
                 .OrderBy(SortKey).Cast<Node>().ToList();
         return Task.FromResult(result);
      }

      #endregion

      #region resolving

      private static bool IsLocalTarget(string target) {
         return target != null && (target.StartsWith("ls-navigation://") || target.StartsWith("nwbc-navigation://"));
      }

      /// <summary>
      /// Sends a resolving request; null when the backend gave no answer or could not resolve.
      /// Without a post body of its own the result takes the request's.
      /// </summary>
      private async Task<NavigationResolvingResult> SendResolvingRequest(string url, NavigationResolvingRequest requestData) {
         try {
            string response = await Get(url, true);
            if (response == null)
               return null;
            NavigationResolvingResult result = AbapNavigationResolvingResult.Parse(response, Connection);
            if (result.Unresolved || result.ErrorText != null) {
               Log.Warn("HttpRuntime ABAP: target not resolved: " + url);
               return null;
            }
            if (result.Postbody == null)
               result.Postbody = requestData.PostBody;
            return result;
         } catch (Exception e) {
            Log.LogException(e, "HttpRuntime ABAP: resolving failed: " + url);
            return null;
         }
      }

      private string NavTargetUrl(NavTargetResolvingRequest requestData) {
         string url = ServiceUrl(kEPCM_DO_NAVIGATE) + "?target=" + Uri.EscapeDataString(requestData.TargetWithoutParameters ?? "");
         string parameters;
         if (requestData.ContainsParameters(out parameters, true))
            url += "&parameters=" + parameters;
         return url;
      }

      private string ObnUrl(OBNResolvingRequest requestData) {
         string url = ServiceUrl(kEPCM_DO_OBJECT_BASED_NAVIGATE) +
             "?system_alias=" + Uri.EscapeDataString(requestData.SystemAlias ?? "") +
             "&object_type=" + Uri.EscapeDataString(requestData.ObjectName ?? "") +
             "&method=" + Uri.EscapeDataString(requestData.MethodName ?? "");
         if (!string.IsNullOrEmpty(requestData.ResolvingMode))
            url += "&resolving_mode=" + Uri.EscapeDataString(requestData.ResolvingMode);
         string parameters;
         if (requestData.ContainsParameters(out parameters, true))
            url += "&parameters=" + parameters;
         return url;
      }

      /// <summary>
      /// ls-navigation:// and nwbc-navigation:// targets are nodes of the loaded tree and are
      /// found without a request; their parameters are added to the node's URL.
      /// </summary>
      private async Task<NavigationResolvingResult> ResolveLocally(NavTargetResolvingRequest requestData) {
         Node node = await HandleLsNavigation(requestData, new Postbody(string.Empty));
         if (node == null)
            return null;
         var result = new AbapNavigationResolvingResult { Postbody = requestData.PostBody };
         string parameters;
         if (node.Url != null && !node.Url.StartsWith("file://") && requestData.ContainsParameters(out parameters)) {
            var target = new ObnNode(node);
            target.Change.Url = node.Url + (node.Url.Contains("?") ? "&" : "?") + parameters;
            node = target;
         }
         result.TargetNode = node;
         return result;
      }

      private async Task<NavigationResolvingResult> ResolveTarget(NavTargetResolvingRequest requestData) {
         return IsLocalTarget(requestData.NavigationTarget)
             ? await ResolveLocally(requestData)
             : await SendResolvingRequest(NavTargetUrl(requestData), requestData);
      }

      internal override async Task<bool> ResolveAndNavigateToTarget(NavTargetResolvingRequest navTargetResolvingRequest) {
         if (navTargetResolvingRequest == null)
            return false;
         NavigationResolvingResult result = await ResolveTarget(navTargetResolvingRequest);
         // A local target that is not in the tree was already reported by HandleLsNavigation.
         if (result == null && IsLocalTarget(navTargetResolvingRequest.NavigationTarget))
            return false;
         return await NavigateToTarget(navTargetResolvingRequest, result);
      }

      internal override async Task<bool> ResolveAndNavigateOBN(OBNResolvingRequest requestData) {
         if (requestData == null)
            return false;
         NavigationResolvingResult result = await SendResolvingRequest(ObnUrl(requestData), requestData);
         return await NavigateToTarget(requestData, result);
      }

      internal override async Task<NavigationContext> Resolve(NavigationContext context, NavTargetResolvingRequest requestData) {
         NavigationResolvingResult result = await ResolveTarget(requestData);
         if (result == null)
            return null;
         var target = await GetTargetNode(result, requestData.Session?.Id, false, context.Title);
         if (target.Value == null)
            return null;
         return new NavigationContext(target.Value) {
            Title = context.Title ?? target.Value.DisplayName,
            ProtectedWork = context.ProtectedWork,
            Postbody = result.Postbody ?? context.Postbody,
            CallingSessionId = context.CallingSessionId,
            PutToHistory = context.PutToHistory,
            NavigationMode = result.NavigationMode != LsapiNavMode.BACK ? result.NavigationMode : context.NavigationMode
         };
      }

      /// <summary>
      /// The resolved node; a target that is an entry of the loaded tree keeps the tree's
      /// highlighting on that entry.
      /// </summary>
      internal override Task<KeyValuePair<bool, Node>> GetTargetNode(NavigationResolvingResult navigationResolveResult,
          SessionId sessionId, bool keepHighlighting, string title) {
         Node target = navigationResolveResult?.TargetNode;
         if (target != null && GetNodeByUniqueId(target.Id) != null)
            keepHighlighting = true;
         Log.Debug("HttpRuntime ABAP: target node " + target + " for session " + sessionId + " (" + (title ?? "") + ")");
         return Task.FromResult(new KeyValuePair<bool, Node>(keepHighlighting, target));
      }

      /// <summary>
      /// Reads a RESOLVE_NAVIGATION answer. Without MODE the mode is NEW_WINDOW; the node id is
      /// the NAVIGATION_ENTRY's id (null when the answer has none).
      /// </summary>
      internal override void ParseResolveNavigationResult(string sResponse, out string resolvedUrl, out CanvasAppType nodeType,
          out LsapiNavMode mode, out string nodeId) {
         NavigationResolvingResult result = AbapNavigationResolvingResult.Parse(sResponse, Connection);
         Node target = result.Unresolved ? null : result.TargetNode;
         resolvedUrl = target?.Url;
         nodeType = target != null ? target.CanvAppType : CanvasAppType.WebUrl;
         mode = result.NavigationMode != LsapiNavMode.BACK ? result.NavigationMode : LsapiNavMode.NEW_WINDOW;
         nodeId = target != null && GetNodeByUniqueId(target.Id) != null ? target.Id : null;
      }

      #endregion
   }
}
