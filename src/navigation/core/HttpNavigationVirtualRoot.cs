/*
 * Provides the shared root of a connection's navigation model. It keeps flat lookup tables for the
 * user, SAP and favorites menus and for transaction nodes, and it leaves loading, parsing and
 * resolving to subclasses through abstract members. ResolveAndNavigate dispatches a request by its
 * type to the abstract OBN or target resolvers, and NavigateToTarget turns a resolved result into
 * a NavigationContext and raises the navigate event. ls-navigation and nwbc-navigation targets are
 * first checked for special nodes and then looked up by unique id on the connection. It also
 * writes content into the per-type cache, keyed by server timestamp, and sends a logoff request on
 * shutdown while session cookies remain.
 */
using com.sap.nw.nwbc.util.trace;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using com.sap.nw.nwbc.httpruntime.core;
using com.sap.nw.nwbc.httpruntime.navigation.abap;
using com.sap.nw.nwbc.httpruntime.util;
using com.sap.nw.nwbc.model.api;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.model.api.runtime.simulator;
using com.sap.nw.nwbc.translation.api;
using com.sap.nw.nwbc.httpruntime.systeminfo;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.cache;

namespace com.sap.nw.nwbc.httpruntime.navigation.core {
   /// <summary>
   /// Common functionality for HttpNavigation and HtmlAppNavigation.
   /// </summary>
   [ClassInterface(ClassInterfaceType.None)]
   public abstract class HttpNavigationVirtualRoot : Node {
      /// <summary>
      /// Flat id-to-node tables for the three menus; they stay null until a subclass fills them,
      /// and Clear sets them back to null.
      /// </summary>
      protected Dictionary<string, ABAPNavigationTreeNode> _flatUserMenusTree;
      protected Dictionary<string, ABAPNavigationTreeNode> _flatSapMenusTree;
      protected Dictionary<string, ABAPNavigationTreeNode> _flatFavoritesMenuTree;
      /// <summary>
      /// Created empty with the object and never reset by Clear, so transaction lookups outlive a
      /// menu reset.
      /// </summary>
      protected Dictionary<string, Node> _transactionNodes = new Dictionary<string, Node>();

      public HttpNavigationVirtualRoot(Connection connection, string id)
         : base(connection, id) {
      }

      /// <summary>
      /// A missing key gives null because TryGetValue leaves the out value at its default; a null
      /// key makes the Dictionary throw ArgumentNullException.
      /// </summary>
      public Node FindTransactionNodeByKey(string key) {
         _transactionNodes.TryGetValue(key, out var node);
         return node;
      }

      public abstract Task<Node> GetNodeById(string id);

      public abstract Node GetNodeByUniqueId(string id);

      public abstract List<Node> FindMatchingNodes(CanvasAppType canvasAppType, string url);

      public abstract Task<KeyValuePair<bool, string>> TryToLoadAndParseNavigationTree(SystemInfo systemInfo);

      public abstract Task ReloadAndParseSapMenuTree(bool refreshCanvas);

      public abstract Task<KeyValuePair<string, SystemInfo>> TryToLoadSystemInfo();

      internal abstract Task<IEnumerable<Node>> GetPersonalizeMenu();

      internal abstract Task<IEnumerable<Node>> GetHelpMenu();

      internal abstract Task<IEnumerable<Node>> GetSearchCategoryMenu();

      internal abstract Task<IEnumerable<Node>> GetMenuEntries();

      internal abstract void ParseResolveNavigationResult(string sResponse, out string resolvedUrl, out CanvasAppType nodeType,
          out LsapiNavMode mode, out string nodeId);

      internal abstract Task<bool> ResolveAndNavigateOBN(OBNResolvingRequest requestData);

      internal abstract Task<bool> ResolveAndNavigateToTarget(NavTargetResolvingRequest navTargetResolvingRequest);

      internal abstract Task<NavigationContext> Resolve(NavigationContext context, NavTargetResolvingRequest requestData);

      public abstract IList<Node> GetFavoritesMenuChildren();

      internal abstract Task<KeyValuePair<bool, Node>> GetTargetNode(NavigationResolvingResult navigationResolveResult,
          SessionId sessionId, bool keepHighlighting, string title);

      public Dictionary<string, ABAPNavigationTreeNode> SapMenusTree {
         get { return _flatSapMenusTree; }
      }

      /// <summary>
      /// Ex that might be null! (NWBC-7223)
      /// </summary>
      internal HttpConnection HttpConnection {
         // The 'as' cast yields null whenever the connection is not an HttpConnection; callers
         // that dereference it depend on that not happening.
         get { return Connection as HttpConnection; }
      }

      /// <summary>
      /// Ex that might be null! (NWBC-7223)
      /// </summary>
      internal string HttpConnectionUrl {
         // Falls back to the base connection's Url when the connection is not an HttpConnection.
         get { return HttpConnection != null ? HttpConnection.Url : Connection.Url; }
      }

      /// <inheritdoc />
      public Dictionary<string, ABAPNavigationTreeNode> UserMenusTree {
         get { return _flatUserMenusTree; }
      }

      /// <inheritdoc />
      public Dictionary<string, ABAPNavigationTreeNode> FavoritesMenuTree {
         get { return _flatFavoritesMenuTree; }
      }

      /// <inheritdoc />
      public override string Description {
         // The root is virtual, so it has no description, URL, parent, links or rarely-used flag
         // of its own; these fixed values mark it as the top of the tree.
         get { return string.Empty; }
      }

      /// <inheritdoc />
      public override string Url {
         get { return null; }
      }

      /// <inheritdoc />
      public override Node Parent {
         get { return null; }
      }

      /// <inheritdoc />
      public override async Task<IList<Link>> GetLinks() {
         return null;
      }

      /// <inheritdoc />
      public override bool IsRarelyUsed {
         get { return false; }
      }

      /// <summary>
      /// Each case casts to the subtype that matches the request type; any other type falls through
      /// to the logged error and a false result.
      /// </summary>
      public virtual async Task<bool> ResolveAndNavigate(NavigationResolvingRequest requestData) {
         switch (requestData.RequestType) {
            case NavigationRequestType.OBJECT_NAVIGATION:
               return await ResolveAndNavigateOBN(requestData as OBNResolvingRequest);
            case NavigationRequestType.NAVIGATION:
               return await ResolveAndNavigateToTarget(requestData as NavTargetResolvingRequest);
         }

         Log.LogException(new Exception(), "Resolving and navigation isn't possible: unknown request data would provided ");
         return false;
      }

      /// <summary>
      /// Navigates to the target node of a resolved navigation request.
      /// </summary>
      internal virtual async Task<bool> NavigateToTarget(NavigationResolvingRequest requestData,
          NavigationResolvingResult resolvedNavData) {
         // A null result means resolution failed.
         if (resolvedNavData == null) {
            // Resolution failed: the user sees an error dialog. When the test simulator's
            // DoNotNavigate is set, the caller gets true instead of false.
            ShowError(requestData);
            if (TestContentSimulator.Instance.DoNotNavigate) return true;
            return false;
         }

         bool keepHighlighting = false;
         // keepHighlighting starts as false and is passed into the subclass lookup; the returned
         // flag replaces it.
         var result = await GetTargetNode(resolvedNavData, requestData.Session?.Id, keepHighlighting, null);
         keepHighlighting = result.Key;
         Node targetNode = result.Value;

         // A null target node skips the navigate event, but the method still returns true.
         if (targetNode != null) {
            var context = new NavigationContext(targetNode) {
               Title = targetNode.DisplayName,
               ProtectedWork = false,
               Postbody = resolvedNavData.Postbody,
               CallingSessionId = requestData.Session?.Id,
               PutToHistory = !(targetNode is ObnNode)
            };

            // An explicit mode on the request wins. Otherwise the node's own mode is used, and
            // DISABLED becomes InNewGUIFrame. For example, request DISABLED with node DISABLED
            // gives InNewGUIFrame, while request DISABLED with node X gives X.
            if (requestData.Mode != LsapiNavMode.DISABLED) {
               context.NavigationMode = requestData.Mode;
            } else {
               context.NavigationMode =
                   targetNode.NavigationMode == LsapiNavMode.DISABLED ?
                   LsapiNavMode.InNewGUIFrame : targetNode.NavigationMode;
            }

            HttpRuntime.INSTANCE.GetFoundationEvents().OnNavigate(context);
         }

         return true;
      }

      public virtual void Clear() {
         // Only the three menu tables are dropped; the logged counts are null-safe because a table
         // may not be loaded yet.
         Log.Verbose("Clear user menu tree: " + _flatUserMenusTree?.Count + " entries");
         _flatUserMenusTree = null;

         Log.Verbose("Clear user menu tree: " + _flatSapMenusTree?.Count + " entries");
         _flatSapMenusTree = null;

         _flatFavoritesMenuTree = null;
      }

      /// <summary>
      /// Caches menu xml or nwbcPropertyCaches.
      /// </summary>
      /// <param name="content"></param>
      /// <param name="cacheKey"></param>
      /// <param name="timeStamp"></param>
      /// <param name="type"></param>
      /// <param name="month"></param>
      /// <returns>File name of the cached file.</returns>
      public string UpdateCache(object content, string cacheKey, string timeStamp, CacheManagerType type, int month) {
         // A stream is rewound before it is handed on, so it is read from its start.
         if (content is Stream)
            HttpRuntimeUtil.SetStreamToBegin(content as Stream);

         var fileName = "";

         // Without system info nothing is cached, and the empty file name is returned.
         if (HttpConnection.IsSystemInfoEmpty())
            return fileName;

         var cacheManager = CacheManagerFactory.GetCacheManager(type, true);

         var cacheEntry = cacheManager.GetCacheEntry(cacheKey);

         // The expiry lies the given number of months after the current local time; it is stored
         // as a 14-digit year-to-second string.
         var expirationDate = DateTime.Now.AddMonths(month);

         // A new entry and file are written when there is no entry, its file is gone, or the
         // server timestamp changed. For example, a stored timestamp "A" and an incoming "B"
         // rewrite the content.
         if (cacheEntry == null ||
             !cacheManager.IsCacheFileExistsForEntry(cacheEntry) ||
             timeStamp != cacheEntry.serverTimeStamp) {
            cacheEntry = new NWBCCacheEntry {
               serverTimeStamp = timeStamp,
               id = cacheKey,
               type = type == CacheManagerType.Authorization || type == CacheManagerType.Global ? NWBCCacheType.GLOBAL : NWBCCacheType.LOCAL
            };
            cacheEntry.expirationDate = expirationDate.ToString("yyyyMMddHHmmss");

            // Streams and other objects use different add calls; both prefix the file with
            // SYSTEM_CLIENT_ from the connection's parameters.
            if (content is Stream)
               fileName = cacheManager.AddContentAsStream(
                   cacheEntry,
                   Connection.GetSysParamValue(SystemInfoParamT.SYSTEM) + "_" + Connection.GetSysParamValue(SystemInfoParamT.CLIENT) + "_",
                   content);
            else {
               fileName = cacheManager.AddContent(
                   cacheEntry,
                   Connection.GetSysParamValue(SystemInfoParamT.SYSTEM) + "_" + Connection.GetSysParamValue(SystemInfoParamT.CLIENT) + "_",
                   content);
            }
         } else {
            // The content is unchanged, so only the type and expiry are refreshed and the file
            // name already on the entry is returned.
            cacheEntry.type = type == CacheManagerType.Authorization || type == CacheManagerType.Global ? NWBCCacheType.GLOBAL : NWBCCacheType.LOCAL;
            cacheEntry.expirationDate = expirationDate.ToString("yyyyMMddHHmmss");
            fileName = cacheEntry.fileName;
         }

         // Both the add and the refresh paths are persisted here; only the early return skips
         // saving.
         cacheManager.SaveAll();
         return fileName;
      }

      /// <summary>
      /// Stream-typed arguments bind to this overload at compile time. A null stream skips the
      /// rewind but is still passed to AddContentAsStream.
      /// </summary>
      public string UpdateCache(Stream stream, string cacheKey, string timeStamp, CacheManagerType type, int month) {
         if (stream != null)
            HttpRuntimeUtil.SetStreamToBegin(stream);

         var fileName = "";

         if (HttpConnection.IsSystemInfoEmpty())
            return fileName;

         var cacheManager = CacheManagerFactory.GetCacheManager(type, true);

         var cacheEntry = cacheManager.GetCacheEntry(cacheKey);

         var expirationDate = DateTime.Now.AddMonths(month);

         if (cacheEntry == null ||
             !cacheManager.IsCacheFileExistsForEntry(cacheEntry) ||
             timeStamp != cacheEntry.serverTimeStamp) {
            cacheEntry = new NWBCCacheEntry {
               serverTimeStamp = timeStamp,
               id = cacheKey,
               type = type == CacheManagerType.Authorization || type == CacheManagerType.Global ? NWBCCacheType.GLOBAL : NWBCCacheType.LOCAL
            };
            cacheEntry.expirationDate = expirationDate.ToString("yyyyMMddHHmmss");

            fileName = cacheManager.AddContentAsStream(
                cacheEntry,
                Connection.GetSysParamValue(SystemInfoParamT.SYSTEM) + "_" + Connection.GetSysParamValue(SystemInfoParamT.CLIENT) + "_",
                stream);
         } else {
            cacheEntry.type = type == CacheManagerType.Authorization || type == CacheManagerType.Global ? NWBCCacheType.GLOBAL : NWBCCacheType.LOCAL;
            cacheEntry.expirationDate = expirationDate.ToString("yyyyMMddHHmmss");
            fileName = cacheEntry.fileName;
         }

         cacheManager.SaveAll();
         return fileName;
      }

      /// <summary>
      /// <para>This method decides what type of navigation nodes is behind a user action, and
      /// figures whether the obtained navigation request is special. If was, it tries to find
      /// and pass the corresponding Node further. Otherwise, calls ResolveLsMinusNavigation
      /// method and returns the result of its work to whomever called it.
      /// </para>
      /// </summary>
      /// <param name="requestData"></param>
      /// <param name="getParams"></param>
      /// <returns>The Node derived type.</returns>
      protected async Task<Node> HandleLsNavigation(NavTargetResolvingRequest requestData, UrlQueryString getParams) {
         // The special-node check runs first. Its Key asks to keep the navigation out of history,
         // and its Value is the node to use instead of a lookup.
         var result = await HttpRuntimeUtil.CheckForSpecialNodes(requestData.NavigationTarget);
         bool preventHistory = result.Key;
         Node specialNode = result.Value;
         if (specialNode != null) {
            if (preventHistory) {
               requestData.History = NavTargetResolvingRequest.HistoryMode.DontTrack;
            }
            return specialNode;
         }

         // Only non-special targets reach the id lookup; its null result for unknown ids is passed
         // through to the caller.
         return ResolveLsMinusNavigation(requestData, ref getParams);
      }

      /// <summary>
      /// async void: callers cannot await the logoff or see its exceptions, so every failure is
      /// caught and logged inside.
      /// </summary>
      internal virtual async void Shutdown() {
         using (new Footprint("Shutdown")) {
            var cookieStore = HttpConnection.CookieStore;

            // Logoff is only attempted for a logged-in connection that has a cookie store.
            if (HttpConnection.Status.State == ConnectionState.LoggedIn &&
                cookieStore != null) {
               string url = HttpConnection.GetSysParamValue(SystemInfoParamT.URL) + "/sap/public/bc/icf/logoff";
               var logoffUri = new Uri(url);
               // The request is sent only if cookies whose names start with SAP_SESSIONID_ exist
               // for the logoff URL. With none, there is no server session to end.
               var cookies = cookieStore.GetPrefixCookiesForUrl(logoffUri, "SAP_SESSIONID_");

               if (cookies != null && cookies.Count > 0) {
                  // A failed logoff does not stop shutdown: an NwbcException is logged as a
                  // warning, and any other exception is logged in full.
                  try {
                     using (
                         WebUtil.ResponseData responseData =
                             await
                             WebUtil.SendHttpRequestAsync(url, HttpConnection, "GET", false, null, false,
                                 120000, true, false, true, true, null, true, false)) {
                        // The response is used only for its status code and is disposed when the
                        // using block ends.
                        Log.Debug("HttpRuntime: LOGOFF -> response code: " + responseData.StatusCode);
                     }
                  } catch (NwbcException exc) {
                     Log.Warn(exc.Message);
                  } catch (Exception ex) {
                     Log.LogException(ex, "HttpRuntime: Exception during Log OFF");
                  }
               } else {
                  Log.Debug("HttpRuntime: LOGOFF -> Connection '" + Connection.Name + "' does not have cookie leaks...");
               }
            }
         }
      }

      /// <summary>
      /// This navigation mechanism is equal to old one (NWBC 7.20) and allow to get the
      /// OBN-based and LSAPI-based navigation supported (ls--fe:...) as vs as to be the mechanism for
      /// navigation to leaf and folder nodes from off-line menu
      /// </summary>
      /// <returns>The Node or null </returns>
      private NavigationNode ResolveLsMinusNavigation(NavTargetResolvingRequest requestData, ref UrlQueryString getParams) {
         string navTarget = requestData.TargetWithoutParameters;
         // cut ls-navigation: or nwbc-navigation:
         int startIdx = navTarget.StartsWith("nwbc-navigation://")
             ? "nwbc-navigation://".Length
             : "ls-navigation://".Length;
         var navigationId = navTarget.Substring(startIdx);
         var connection = HttpConnection;

         // The id is looked up by unique id on the connection; a missing connection also produces
         // a null node.
         NavigationNode navigationNode = (NavigationNode) connection?.FindNodeByUniqueId(navigationId);

         // An unknown id shows a failure dialog that names the id, and null is returned to the
         // caller.
         if (navigationNode == null) {
            string title = Translation.Get(NwbcTextID.SH_NO_CONTENT_TEXT);
            string message = Translation.Get(NwbcTextID.TXTID_FND_NAVIGATION_FAILED2, navigationId ?? "NULL");
            HttpRuntimeUtil.ShowErrorDialog(title, message);
            return null;
         }

         // add URL parameters if available
         string sParameters;
         // Query parameters that were split off the target are appended to getParams.
         if (requestData.ContainsParameters(out sParameters)) {
            getParams.Append(sParameters);
         }

         // NWBC-7984:   if we navigate to file url from the canvas and also after changing systems
         if (navigationNode.Url != null && navigationNode.Url.StartsWith("file://")) getParams = null;

         return navigationNode;
      }

      /// <summary>
      /// Shows error message if navigation request cannot be processed
      /// </summary>
      protected void ShowError(NavigationResolvingRequest requestData) {
         var title = Translation.Get(NwbcTextID.SH_NO_CONTENT_TEXT);
         var message = Translation.Get(NwbcTextID.TXTID_FND_NAVIGATION_FAILED);
         var obnRequestData = requestData as OBNResolvingRequest;
         // The %0 placeholder becomes alias.object.method for OBN requests, for example "S.O.M".
         // For other requests it becomes the navigation target, which is null if the request is
         // neither type.
         message = message.Replace("%0", obnRequestData != null
             ? obnRequestData.SystemAlias + "." + obnRequestData.ObjectName + "." + obnRequestData.MethodName
             : (requestData as NavTargetResolvingRequest)?.NavigationTarget);
         HttpRuntimeUtil.ShowErrorDialog(title, message);
      }
   }
}
