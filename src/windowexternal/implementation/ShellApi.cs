using com.sap.nw.nwbc.httpruntime.core;
using com.sap.nw.nwbc.httpruntime.navigation.core;
using com.sap.nw.nwbc.httpruntime.session;
using com.sap.nw.nwbc.httpruntime.util;
using com.sap.nw.nwbc.httpruntime.windowexternal.chrome;
using com.sap.nw.nwbc.model.api;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.model.api.windowexternal;
using com.sap.nw.nwbc.translation.api;
using com.sap.nw.nwbc.uiutil.api;
using com.sap.nw.nwbc.uiutil.implementation;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

using JsObj=System.Object;

using static com.sap.nw.nwbc.httpruntime.windowexternal.JsHelper;


namespace com.sap.nw.nwbc.httpruntime.windowexternal.implementation
{

  /// <summary>
  /// The ShellApi implementation for the HTML5 runtime.
  /// All traces in HTTP/Ajax must contain "windowexternal"
  /// </summary>
  [ClassInterface(ClassInterfaceType.AutoDual)]
  [ComVisible(true)]
  public class ShellApi : IShellApi, IDisposable, ICloneable
  {
    /// <summary>
    /// The LSApi instance in use
    /// </summary>
    [ComVisible(false)]
    private LShapeApi _lsapi;
    /// <summary>
    /// The session
    /// </summary>
    [ComVisible(false)]
    private SapSession _sapSession;

    [ComVisible(false)]
    private static bool _enabled;

    [ComVisible(false)]
    private readonly ScriptHandler _scriptHandler;
    [ComVisible(false)]
    private readonly ScriptExecutor _scriptExecutor;

    [ComVisible(false)]
    private static int _instanceCounter;
    [ComVisible(false)]
    private readonly int _instanceNumber;

    // constants used by getObjectFromId api
    private const string _USERINFO_ = "UserInfo";
    private const string _CONFIGURATION_ = "Configuration";

    /// <summary>
    /// Constructor for the ShellApi implementation
    /// </summary>
    /// <param name="lsapi">the corresponding LSApi instance</param>
    /// <param name="sapSession">the corresponding session</param>
    public ShellApi(LShapeApi lsapi, SapSession sapSession)
    {
      _lsapi = lsapi;
      _sapSession = sapSession;
      // Every constructor sets the shared static flag back to true, so setting Enabled to false
      // lasts only until the next ShellApi is created, and it affects all instances at once.
      _enabled = true;
      _scriptHandler = sapSession.ScriptHandler;
      _scriptExecutor = sapSession.ScriptExecutor;

      // Interlocked keeps instance numbers distinct when instances are created concurrently.
      // ToString uses the number, and Clone copies it unchanged.
      _instanceNumber = Interlocked.Increment(ref _instanceCounter);
    }

    /// <summary>
    /// Callback that needs to be called before removing this ShellApi.
    /// </summary> 
    [SuppressMessage("Microsoft.Usage", "CA2213:DisposableFieldsShouldBeDisposed" )]
    public void Dispose()
    {
      _lsapi = null;
      _sapSession = null;
    }

    /// <summary>
    /// returns the implementation version
    /// </summary>
    /// <returns>the version number</returns>
    #region interface implementation
    [ComVisible(true)]
    public int getVersion()
    {
      ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);
      CheckEnabled();
      return 1;
    }

    /// <summary>
    /// Jumpfunction for WebGui 
    /// Creates a runtime object and start the runtime
    /// </summary>
    /// <param name="tcode">the optional transaction to start</param>
    /// <param name="windowMode">optional parameter to specify one of the EPCF_WindowMode constants</param>
    /// <param name="systemId">optional system id to be used as target</param>
    /// <param name="serviceNo">optional Gateway Service No of AS ABAP ICM Service to be used as target</param>
    /// <param name="client">Optional client</param>
    /// <param name="server">Optional Gateway system host name</param>
    [ComVisible(true)]
    public void startTransaction(string tcode, JsObj options = null)
    {
      // Measurement starts before logging and the enabled check, so the measured time covers the
      // whole call, including a rejected one.
      StartPerformanceMeasurement(PerformanceMeasurement.MeasurementScenario.InitialStartTransactionTimeout, "start transaction via shellApi => " + tcode);
      ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);
      EpcmNavMode windowMode = EpcmNavMode.NORMALOPEN;
      string client = string.Empty;
      string server = string.Empty;
      string serviceNo = string.Empty;
      string systemId = string.Empty;
      if (options != null)
      {
        string[] names = { "windowMode", "client", "server", "serviceNo", "systemId" };
        Dictionary<String, object> parameters = ParseJsObject(options, names);
        // Convert.ToInt32 turns a missing (null) windowMode into 0, and Convert.ToString turns
        // missing strings into empty strings. That is why the IsNullOrEmpty checks below treat
        // absent and empty values the same.
        windowMode = (EpcmNavMode)Convert.ToInt32(parameters["windowMode"]);
        client = Convert.ToString(parameters["client"]);
        server = Convert.ToString(parameters["server"]);
        serviceNo = Convert.ToString(parameters["serviceNo"]);
        systemId = Convert.ToString(parameters["systemId"]);
      }
      using (new Footprint(null, "tcode=", tcode, "server=", server, "serviceNo=", serviceNo, "systemId=", systemId, "client=", client,
        ", windowMode=", windowMode))
      {
        CheckEnabled();
        HttpConnection connection = _sapSession.Connection as HttpConnection;
        // Splits on the first '?' or space into at most two parts, so the rest stays whole. For
        // example "SE38?p=1 x" gives transaction "SE38" and parameters "p=1 x". An empty tcode gives
        // no parts, and transaction then falls back to tcode itself.
        string[] tokens = tcode.Split(new char[] { '?', ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
        string transaction = tokens.Length > 0 ? tokens[0] : tcode;
        string transactionParameters = tokens.Length > 1 ? tokens[1] : "";
        string url;
        // A server takes precedence over a client. serviceNo and systemId are used only on the
        // remote path, and a client alone builds a local URL for that client.
        if (!string.IsNullOrEmpty(server))
        {
          url = URLTools.CreateNewRemoteUrl(connection, server, serviceNo, systemId, client, transaction, transactionParameters).Url;
        }
        else if (!string.IsNullOrEmpty(client))
          url = URLTools.CreateNewUrl(connection, client, transaction, transactionParameters).Url;
        else
          url = URLTools.CreateNewUrl(connection, transaction, transactionParameters).Url;
        LsapiNavMode navMode = LsapiNavMode.EXTERNAL;
        // The current page is replaced only for a normal open on a session that is not dirty. A
        // dirty session, or any other window mode, always opens externally.
        if (windowMode == EpcmNavMode.NORMALOPEN && !_sapSession.IsDirty())
          navMode = LsapiNavMode.REPLACE;
        if (connection != null)
        {
          NavTargetResolvingRequest request = new NavTargetResolvingRequest(url, navMode, null, null, null, null, _sapSession, null, null, null, null, null, null);
          connection.ResolveAndNavigate(request);
        }
      }
    }

    /// <summary>
    /// Navigate to the target in the parent window.
    /// </summary>
    /// <param name="target">Target URL relative to same protocol, host, port, and context root as the runtime.</param>
    /// <param name="windowMode">Optional parameter to specify one of the EPCF_WindowMode constants.</param>
    /// <param name="windowFeatures">Optional features for the new window 	[UNIMPLEMENTED].</param>
    /// <param name="targetWindow">Optional name of target window 	[UNIMPLEMENTED].</param>
    /// <param name="saveToHistory">Optional flag to indicate whether navigation is saved to the users history [UNIMPLEMENTED].</param>
    /// <param name="windowTitle">Optional parameter to specify the window title that will be used by the desktop window.</param>
    /// <param name="post">
    /// Optional parameter to specify what values should be re-posted for a specific navigation.
    /// Means by default no post variables are submitted.
    /// This must be an object with the following property:
    /// body  content of the post body. The body is an encoded URL query string: 'encUrlString'.
    /// All characters in this string need to be double encoded to allow correct transfer of the
    /// post variables to the server. The parameter is encoded with encodeURIComponent.
    /// *Example*
    /// Apply encodeURIComponent for the post body string myPostvar1:
    /// var encStr=encodeURIComponent(myPostvar1);
    /// </param>
    [ComVisible(true)]
    public void navigate(string target, JsObj options = null)
    {
      ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);
      EpcmNavMode windowMode = EpcmNavMode.NORMALOPEN;
      JsObj windowFeatures = null;
      JsObj targetWindow = null;
      JsObj saveToHistory = null;
      JsObj windowTitle = null;
      JsObj jsPostbodyObject = null;
      if (options != null)
      {
        string[] names = { "windowMode", "windowFeatures", "targetWindow", "saveToHistory", "windowTitle", "postBodyObject" };
        Dictionary<String, object> parameters = ParseJsObject(options, names);
        windowMode = (EpcmNavMode)Convert.ToInt32(parameters["windowMode"]);
        windowFeatures = parameters["windowFeatures"];
        targetWindow = parameters["targetWindow"];
        saveToHistory = parameters["saveToHistory"];
        windowTitle = parameters["windowTitle"];
        jsPostbodyObject = parameters["postBodyObject"];
      }
      using (new Footprint())
      {
        CheckEnabled();
        // An empty or "DefaultExternal" window name gets a unique name by appending the current
        // UTC ticks. For example, ticks 123 gives "WIDDefaultExternal123", so each such navigation
        // gets its own window.
        if (targetWindow != null && ("".Equals(targetWindow) || ("DefaultExternal").Equals(targetWindow)))
        {
          targetWindow = "WID" + targetWindow + DateTime.UtcNow.Ticks;
        }
        HttpConnection primaryConnection = HttpRuntimeUtil.ActivePrimaryConnection;
        // The post body is prepared differently depending on whether the active primary connection
        // is plain HTTP.
        Postbody postBody = GetJsPostBodyForDoNavigate(jsPostbodyObject, primaryConnection?.Type == ConnectionType.HTTP);
        LsapiNavMode navMode = windowMode.ToLsapiNavMode();
        // On the index page session, an external navigation is turned into one in the current
        // window.
        if (_sapSession.Node.Id == "__INDEX_PAGE__" && navMode == LsapiNavMode.EXTERNAL)
          navMode = LsapiNavMode.CURRENT;
        HttpConnection connection = _sapSession.Connection as HttpConnection;
        if (connection != null)
        {
          NavTargetResolvingRequest request = new NavTargetResolvingRequest(target, navMode, null, saveToHistory, postBody.AsStringQuery, "", _sapSession,
            windowTitle, windowFeatures, targetWindow, false, null, null);
          connection.ResolveAndNavigate(request);
        }
      }
    }

    /// <summary>
    /// Returns the complete tree (root and all child nodes) in the NWBC 5
    /// format. 
    /// </summary>
    /// <param name="success">
    /// An optional function that is called on success. As first parameter an object is
    /// returned.
    /// </param>
    /// <param name="error">
    /// An optional function that is called when an error occurred.
    /// </param>
    /// <returns>
    /// Returns null. When a function (success) is given then it must return an object
    /// in the success function.
    /// </returns> 

    [ComVisible(true)]
    public JsObj getNavigationTree(JsObj success, JsObj error = null)
    {
      ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);
      if (success == null)
      {
        Log.Verbose("ShellApi.getNavigationTree returns null, because success callback is not defined");
        return null;
      }
      InternalGetNavigationTree(success, error);
      return null;
    }

    /// <summary>
    /// Gets the navigation tree
    /// </summary>
    /// <param name="success">js object: success callback</param> 
    /// <param name="error">js object: error callback</param>
    /// <returns>navigation tree node</returns> 
    [ComVisible(false)]
    internal JsObj InternalGetNavigationTree(JsObj success, JsObj error)
    {
      JsNode root = null; // result
      // A string passed as success means the caller wants JSON text instead of a script object.
      var toJson = success is string;
      using (new Footprint<Ambits.WindowExternal>())
      {
        // The work is queued on the UI thread, so this method usually returns before the callback
        // has run. The result reaches script only through the success or error callback.
        UI.Thread.BeginRun(async (state, args) =>
        {
          try
          {
            Node virtualRoot = HttpRuntime.INSTANCE.GetFoundationEvents().GetFederatedVirtualRoot();
            // The node is converted first and its children are filled in afterwards.
            // PopulateChildren needs the converted root.
            root = await JsNode.ConvertToJsNode(virtualRoot, 0, null, null,_scriptHandler,_scriptExecutor);
            await JsNode.PopulateChildren(root, virtualRoot, 0,_scriptHandler, _scriptExecutor);
            JsObj retVal = root;
            if (toJson)
            {
              retVal = JsonConverter.ConvertObjectToJson(root);
            }
            AsyncHelper.InvokeCallback(success, new JsObj[] { retVal },_scriptHandler,_scriptExecutor); // give to js
          }
          catch (Exception e)
          {
            Log.Error("ShellApi.getNavigationTree fails when callíng internal api method: ", e.Message);
            AsyncHelper.ErrorHandler(e, error,_scriptHandler, _scriptExecutor);
          }
        });
      }
      // root is set only inside the queued work, so the value returned here is normally null.
      return root;
    }


    /// <summary>
    /// Returns an array of recent items. <br/>
    /// Each item of the array will have the following properties: <br/>
    /// displayName: The localized name <br/>
    /// url: The transaction or URL to navigate to. See NavigationTree.getNode(id).getURL()
    /// </summary>
    /// <param name="success">An optional function that is called on success. As first parameter an object is returned.</param>
    /// <param name="error">An optional function that is called when an error occurred.</param>
    /// <returns>Returns undefined. When a function (success) is given then, it must return an object in the success function.</returns>    
    [ComVisible(true)]
    public JsObj getRecentsLRU(JsObj success, JsObj error = null)
    {
      ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);
      if (success == null)
      {
        Log.Verbose("ShellApi.getRecentsLRU returns null, because success callback is not defined");
        return null;
      }
      InternalGetRecentsLru(success, error);
      return null;
    }

    /// <summary>
    /// gets Recent items for LRU
    /// </summary>
    /// <param name="success">js object. success callback</param>
    /// <param name="error">js object. error callback</param>
    /// <returns>recent items</returns>
    [ComVisible(false)]
    internal JsObj InternalGetRecentsLru(JsObj success, JsObj error) {
      JsObj jsArray = null; // result
      // JSON is chosen by the type of the success argument, the same way as for the navigation
      // tree.
      var toJson = success is string;
      using (new Footprint()) {
        UI.Thread.BeginRun((state, args) =>
        {
          try {
            IRecent[] recents = HttpRuntime.INSTANCE.GetFoundationEvents().GetRecentsLru();
            // The array is built on the UI thread, before the success callback is invoked.
            jsArray = createBaseLinkJsArray(recents, toJson);
            AsyncHelper.InvokeCallback(success, new JsObj[] { jsArray },_scriptHandler, _scriptExecutor);
          }
          catch (Exception e) {
            Log.Error("ShellApi.getRecentsLRU fails when callíng internal api method: ", e.Message);
            AsyncHelper.ErrorHandler(e, error,_scriptHandler, _scriptExecutor);
          }
        });
      }
      return jsArray;
    }

    /// <summary>
    /// Returns an array of most frequently used items.<br/>
    /// Each item of the array will have the following properties:<br/>
    /// displayName: The localized name<br/>
    /// url: The transaction or URL to navigate to. See NavigationTree.getNode(id).getURL()<br/>
    /// </summary>
    /// <param name="success">An optional function that is called on success. As first parameter an object is returned.</param>
    /// <param name="error">An optional function that is called when an error occurred.</param>
    /// <returns>Returns undefined. When a function (success) is given then, it must return an object in the success function.</returns> 
    [ComVisible(true)]
    public JsObj getRecentsMFU(JsObj success, JsObj error = null)
    {
      ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);
      if (success == null)
      {
        Log.Verbose("ShellApi.getRecentsMFU returns null, because success callback is not defined");
        return null;
      }
      InternalGetRecentsMfu(success, error);
      return null;
    }
    /// <summary>
    /// gets Recent items for MFU
    /// </summary>
    /// <param name="success">js object. success callback</param>
    /// <param name="error">js object. error callback</param>
    /// <returns>recent items</returns>
    [ComVisible(false)]
    internal JsObj InternalGetRecentsMfu(JsObj success, JsObj error)
    {
      JsObj jsArray = null; // result
      var toJson = success is string;
      using (new Footprint())
      {
        UI.Thread.BeginRun((state, args) =>
        {
          try
          {
            IRecent[] recents = HttpRuntime.INSTANCE.GetFoundationEvents().GetRecentsMfu();
            jsArray = createBaseLinkJsArray(recents, toJson);
            AsyncHelper.InvokeCallback(success, new JsObj[] { jsArray },_scriptHandler, _scriptExecutor);
          }
          catch (Exception e)
          {
            Log.Error("ShellApi.getRecentsMFU fails when callíng internal api method: ", e.Message);
            AsyncHelper.ErrorHandler(e, error,_scriptHandler, _scriptExecutor);
          }
        });
      }

      return jsArray;
    }

    /// <summary>
    /// Register a Web URL as an available search provider to an end user.
    /// </summary>
    /// 
    /// <param name="url"> the url that is send</param>
    [ComVisible(true)]
    public void addSapSearchProvider(string url)
    {
      using (new Footprint(null, "url=", url))
      {
        HttpRuntime.INSTANCE.GetFoundationEvents().EvDynamicSearchProviderAdded(_sapSession, url);
      }
    }

    /// <summary>
    /// Returns an array of favorites.<br/>
    /// Each item of the array will have the following properties:<br/>
    /// displayName: The localized name<br/>
    /// url: The transaction or URL to navigate to. See NavigationTree.getNode(id).getURL()<br/>
    /// </summary>
    /// <param name="success">An optional function that is called on success. As first parameter an array is returned.</param>
    /// <param name="error">An optional function that is called when an error occurred.</param>
    /// <returns>Returns undefined. When a function (success) is given then, it must return an array in the success function.</returns>
    [ComVisible(true)]
    public JsObj getFavorites(JsObj success, JsObj error = null)
    {
      ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);
      if (success == null)
      {
        Log.Verbose("ShellApi.getFavorites returns null, because success callback is not defined");
        return null;
      }
      InternalGetFavorites(success, error);
      return null;
    } 
    /// <summary>
    /// gets favorites
    /// </summary>
    /// <param name="success">js object: success callback</param>
    /// <param name="error">js object: error callback</param>
    /// <returns>favorites</returns>
    [ComVisible(false)]
    internal JsObj InternalGetFavorites(JsObj success, JsObj error)
    {
      JsObj jsArray = null; // result
      // As for the recents, a string success callback gets JSON text.
      var toJson = success is string;
      using (new Footprint())
      {
        UI.Thread.BeginRun(async (state, args) =>
        {
          try
          {
            // Favorites are awaited, so the callback runs only after they have been loaded.
            IFavorite[] favorites = await HttpRuntime.INSTANCE.GetFoundationEvents().GetFavorites();
            jsArray = createFavoritesJsArray(favorites, toJson);
            AsyncHelper.InvokeCallback(success, new JsObj[] { jsArray },_scriptHandler,_scriptExecutor);
          }
          catch (Exception e)
          {
            Log.Error("ShellApi.getFavorites fails when callíng internal api method: ", e.Message);
            AsyncHelper.ErrorHandler(e, error,_scriptHandler, _scriptExecutor);
          }
        });
      }

      return jsArray;
    }

    /// <summary>
    /// Returns a JsNode of the index page node. <br/>
    /// Each item of the array will have the following properties: <br/>
    /// id: The node id <br/>
    /// type: No use anymore.  Kept for backward compatibility. <br/>
    /// displayName: The display name of the node <br/>
    /// url: The transaction or URL to navigate to. See NavigationTree.getNode(id).getURL() <br/>
    /// </summary>
    /// <returns> JsNode of Index Page node.</returns> 
    public JsObj getIndexNode()
    {
      var node =  HttpRuntime.INSTANCE.GetFoundationEvents().GetIndexPageNode();
      var jsNode = new JsNode(node.Id, node.DisplayName, node.Url, 0,_scriptHandler, _scriptExecutor);
      // The index node uses the "index48x48" theme icon unless the settings map its URL to a
      // themed icon.
      SetIconUrl(jsNode, "index48x48");
      return jsNode;
    }

    public JsObj getEasyAccessNode()
    {
      JsNode jsNode = null;
      var node = HttpRuntime.INSTANCE.GetFoundationEvents().GetEasyAccessPageNode();
      // The easy access node can be absent, and then null is returned to script.
      if (node != null)
        jsNode = new JsNode(node.Id, node.DisplayName, node.Url, 0,_scriptHandler, _scriptExecutor);
      return jsNode;
    }

    /// <summary>
    /// Check there whether a themed icon is matching with the node
    /// If yes then set the themed icon url
    /// </summary>
    /// <param name="node"></param>
    private static void SetIconUrl(JsNode node, string defaultIconKey)
    {
      string iconPath;
      var nodeUrl = node.getUrl();
      // A themed icon configured for the node URL wins over the default key. Nodes without a URL
      // always use the default.
      if (nodeUrl.IsSet() && HttpRuntimeUtil.TryToGetIconPathFromSettings(out iconPath, nodeUrl))
      {
        var icons = new Icons();
        icons.AddOrReplaceIconUri(new NodeIconUri(iconPath, NodeIconType.THEMED_ICON));
        node.IconUrl = icons.ToResIcons().BestValidIconUrl48X48;
        // The chosen 48x48 icon is replaced by a base64 data URI. The result is null when the
        // current theme does not contain that icon key.
        node.IconUrl = GetBase64Icon(node.IconUrl, false);
      }
      else 
      {
        if (defaultIconKey.IsSet())
        {
          node.IconUrl = GetBase64Icon(defaultIconKey, false);
        }
      }
    }

    private static string GetBase64Icon(string iconKey, bool rtl)
    {
      if (ThemeManager.CurrentInstance.ContainsIcon(iconKey))
      {
        // The icon size is read from the key name itself, with "48x48" checked first. A known key
        // whose name has neither size gives null.
        if (iconKey.Contains("48x48"))
          return "data:image/png;base64," + ThemeManager.GetBase64StringForIcon(iconKey, 48, 48, rtl);
        else if (iconKey.Contains("16x16"))
        {
          return "data:image/png;base64," + ThemeManager.GetBase64StringForIcon(iconKey, 16, 16, rtl);
        }
        else 
          return null;
      }
      else
        return null;
    }

    /// <summary>
    /// Returns the node corresponding to the id
    /// </summary>
    /// <param name="id">the id of the node to retrieve</param>
    /// <returns>a JsNode representing the node, or null of it could not be found</returns>
    public JsObj getNodeById(string id)
    {
      // The lookup runs on a pool thread and the caller blocks on Wait. Failures inside it surface
      // here as an AggregateException.
      Task<JsNode> result = System.Threading.Tasks.Task.Run(async () =>
      {
        Node node = await HttpRuntime.INSTANCE.GetFoundationEvents().FindNodeById(id);
        if (node == null)
          return null;

        // The node display name is passed through so the converted node keeps it.
        return await JsNode.ConvertToJsNode(node, 0, null, node.DisplayName,_scriptHandler, _scriptExecutor);
      } );
      result.Wait();
      return result.Result;
    }

    public JsObj getNodeById(string id, JsObj success, JsObj error = null)
    {
      using (new Footprint<Ambits.WindowExternal>())
      {
        ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);
        if (success == null)
        {
          Log.Verbose("ShellApi.getNodeById returns null, because success callback is not defined");
          return null;
        }
        // As with the other getters, a string success argument selects JSON output.
        var toJson = success is string;
        UI.Thread.BeginRun(async (state, args) =>
        {
          try
          {
            var jsNode = default(JsNode);
            var node = await HttpRuntime.INSTANCE.GetFoundationEvents().FindNodeById(id);
            if (node != null)
            {
              jsNode = await JsNode.ConvertToJsNode(node, 0, null, node.DisplayName,_scriptHandler, _scriptExecutor);
            }
            JsObj retVal = jsNode;
            if (toJson)
            {
              // A node that is not found is passed to the callback as null, even when JSON was
              // requested.
              if (jsNode!=null)
              {
                retVal = JsonConverter.ConvertObjectToJson(jsNode);
              }
            }
            AsyncHelper.InvokeCallback(success, new JsObj[] { retVal },_scriptHandler, _scriptExecutor);
          }
          catch (Exception e)
          {
            Log.Error("ShellApi.getNodeById fails when callíng internal api method: ", e.Message);
            AsyncHelper.ErrorHandler(e, error,_scriptHandler, _scriptExecutor);
          }
        });
      }

      // The result is delivered through the callback, so the return value is always null.
      return null;
    }

    [ComVisible(true)]
    public JsObj getLocalizationInfo()
    {
      return new JsLocalizationInfo();
    }

    [ComVisible(true)]
    public JsObj getAdminSettingValueByName(string name)
    {
      // An unset name returns null without querying the configuration.
      if (!name.IsSet())
        return null;
      else
        return config.NwbcConfiguration.Instance.GetSinglePropertyValueByString(name);
    }

    [ComVisible(true)]
    public JsObj getObjectFromId(string id)
    {
      // Only the two known ids are answered. Any other id, including null, gives null.
      if (id == _USERINFO_)
      {
        return new JsSystemInfo().getUserInfo();
      }
      else if (id == _CONFIGURATION_)
      {
        return new JsSystemInfo().getConfiguration();
      }
      else
        return null;
    }

    [ComVisible(true)]
    public string getTranslatedText(string id)
    {
      // The id string is mapped to a text id first, and the translation is looked up from that.
      return global::com.sap.nw.nwbc.translation.api.Translation.Get(NwbcTextID.Get(id));
    }

    [ComVisible(true)]
    public string getThemedIconUrl(string id, bool rtl)
    {
      // This returns a base64 data URI for a known theme icon whose name contains a size, and null
      // otherwise.
      return GetBase64Icon(id, rtl);
    }

    [ComVisible(true)]
    public JsObj getSystemInfo()
    {
      return new JsSystemInfo();
    }

    #endregion

    public override string ToString()
    {
      return "ShellApi#" + _instanceNumber;
    }

    public JsObj Clone()
    {
      // A shallow copy: the clone shares the session, LShapeApi, script handler and executor, and
      // has the same instance number.
      return MemberwiseClone();
    }

    [ComVisible(false)]
    public static bool Enabled
    {
      get
      {
        // This flag is static, so it gates every ShellApi instance together.
        return _enabled;
      }
      set
      {
        _enabled = value;
      }
    }

    /// <summary>
    /// For SSD IPC: if TRUE, function calls and IPC events are traced.
    /// </summary>
    /// <param name="message">The message.</param>
    public void trace(string message)
    {
      Log.Debug("{ShellApi} " + message);
    }

    /// <summary>
    /// Checks whether the ShellApi is enabled. If it is not enabled, then an UnauthorizedAccessException
    /// is thrown.
    /// </summary>
    [ComVisible(false)]
    private static void CheckEnabled()
    {
      // Public methods call this before doing work, so script sees an UnauthorizedAccessException
      // when access is turned off.
      if (_enabled)
      {
        return;
      }
      else
      {
        throw new System.UnauthorizedAccessException("Access to ShellApi is denied.");
      }
    }

    /// <summary>
    /// Returns the name of a method one stack entry downwards.
    /// </summary>
    /// <returns></returns>
    [MethodImpl(MethodImplOptions.NoInlining)]
    [ComVisible(false)]
    private static string GetScope()
    {
      // Depth 1 skips this frame so that the caller's name is logged. NoInlining keeps this frame
      // on the stack so the depth stays correct.
      return Scope.Current(1);
    }

    [ComVisible(false)]
    private static string CurrentUrl
    {
      get
      {
        // No active primary connection means there is no URL, and null is logged instead.
        HttpConnection connection = HttpRuntimeUtil.ActivePrimaryConnection;
        if (connection != null)
          return connection.Url;
        else
          return null;
      }
    }

    /// <summary>
    /// converts IBaseLink URL array into a Js Array
    /// </summary>
    /// <param name="recents">IBaseLink URL</param>
    /// <param name="toJson">if true, return string as JSON, javascript object otherwise</param>
    /// <returns>javascript array</returns>
    [ComVisible(false)]
    private JsObj createBaseLinkJsArray(IEnumerable<IBaseLink> recents, bool toJson)
    {
      List<JsNode> list = new List<JsNode>();
      foreach (IBaseLink link in recents)
      {
        // Every recent entry is exposed as a top-level node (level 0), whatever node it refers to.
        list.Add(new JsNode(link.NodeId, link.DisplayName, link.Url, 0, _scriptHandler, _scriptExecutor));
      }
      // For JSON the list is serialized directly, so no script array is created.
      if (toJson)
      {
        return JsonConverter.ConvertObjectToJson(list);
      }
      else
      {
        using (new Footprint(null, "[", list.Count, "]"))
        {
          // The script array is built from a plain object array copied from the node list.
          JsObj[] items = new JsObj[list.Count];
          for (int i = 0; i < list.Count; i++)
          {
            items[i] = list[i];
          }
          return JsHelper.CreateJsArray(items,_scriptHandler);
        }
      }
    }

    [ComVisible(false)]
    private JsObj createFavoritesJsArray(IEnumerable<IFavorite> favorites, bool toJson)
    {
      List<JsNode> list = new List<JsNode>();
      foreach (IFavorite fav in favorites)
      {
        list.Add(new JsNode(fav.NodeId, fav.Name, fav.Url, 0, _scriptHandler, _scriptExecutor));
      }
      if (toJson)
        return JsonConverter.ConvertObjectToJson(list);
      using (new Footprint(null, "[", list.Count, "]")) {
        JsObj[] items = new JsObj[list.Count];
        for (int i = 0; i < list.Count; i++) {
          items[i] = list[i];
        }
        return JsHelper.CreateJsArray(items,_scriptHandler);
      }
    }

    #region performance measurement

    private void StartPerformanceMeasurement(PerformanceMeasurement.MeasurementScenario scenario, params object[] args)
    {
      var kpiBits = new PerformanceKpiBits();
      // The KPI bits select end-to-end response time and CPU/memory changes before the measurement
      // starts.
      kpiBits.Set(PerformanceKpiBits.END_TO_END_RESPONSE_TIME);
      kpiBits.Set(PerformanceKpiBits.CPU_MEMORY_CHANGES);
      PerformanceMeasurement.StartMeasurement(scenario, kpiBits);
      PerformanceMeasurement.LogToMeasurement(scenario, args);
    }
    #endregion
  }

 
  
}
