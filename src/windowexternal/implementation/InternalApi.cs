/*
 * Implements the internal script API. Its reading calls return menu and user data, and its
 * navigation calls open or close session tabs and start transactions, either through the shared
 * shape API or through the session's HTTP connection. Before acting, each script call logs itself
 * with the caller's scope and the active primary connection URL, then runs a feature check.
 * version only logs, and canvasTitle only checks. Menu and user data come back as JavaScript
 * source text that declares a variable, built by concatenation with every text value passed
 * through EncodeJs except the client. getMenuTree alone runs asynchronously and answers through
 * callbacks.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using com.sap.nw.nwbc.httpruntime.core;
using com.sap.nw.nwbc.httpruntime.navigation.core;
using com.sap.nw.nwbc.httpruntime.session;
using com.sap.nw.nwbc.httpruntime.util;
using com.sap.nw.nwbc.model.api;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.model.api.windowexternal;
using com.sap.nw.nwbc.uiutil.api;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.httpruntime.windowexternal.implementation
{
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class InternalApi : IInternalApi, IDisposable
    {
        private LShapeApi _lsapi;

        private SapSession _sapSession;

        [ComVisible(false)]
        private static int _instanceCounter;

        [ComVisible(false)]
        private readonly int _instanceNumber;

        /// <summary>
        /// Bit flags tested with &amp; in the Check methods. All sets the low 28 bits, so it covers
        /// the three named flags.
        /// </summary>
        [Flags]
        private enum Features
        {
            None = 0,
            Reading = 1 << 0,
            Navigation = 1 << 1,
            Others = 1 << 2,
            All = 0x0FFFFFFF
        }

        /// <summary>
        /// Set once to All in the constructor, so both feature checks pass for every instance and
        /// only the unusable check can throw.
        /// </summary>
        [ComVisible(false)]
        private readonly Features _features;

        public InternalApi(LShapeApi lsapi, SapSession sapSession)
        {
            _instanceNumber = System.Threading.Interlocked.Increment(ref _instanceCounter);
            _lsapi = lsapi;
            _sapSession = sapSession;

            // default
            _features = Features.All;
        }

        /// <summary>
        /// Only drops references; the shape API is disposed by its owning window-external object.
        /// </summary>
        [ComVisible(false)]
        public void Dispose()
        {
            _lsapi = null;
            _sapSession = null;
        }

        [ComVisible(false)]
        private String CurrentUrl
        {
            get
            {
                // Reads the process-wide active primary connection rather than this instance's
                // session, and gives null when there is none.
                HttpConnection httpConnection = HttpRuntimeUtil.ActivePrimaryConnection;
                if (httpConnection != null)
                    return httpConnection.Url;
                return null;
            }
        }

        /// <summary>
        /// Kept out of inlining so the frame depth passed to Scope.Current stays the same relative
        /// to the public method that called it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [ComVisible(false)]
        private String GetScope()
        {
            return Scope.Current(1);
        }

        public override String ToString()
        {
            return "InternalApi#" + _instanceNumber;
        }

        [ComVisible(false)]
        private void CheckReadingAllowed()
        {
            // The unusable check runs before the feature test, so its exception wins when both
            // would fail.
            WindowExternalAbstract.IF_UNUSABLE_THROW_EXCEPTION();
            if ((_features & Features.Reading) == Features.None)
                throw new UnauthorizedAccessException("Eventing is not supported by this instance");
        }

        [ComVisible(false)]
        private void CheckNavigationAllowed()
        {
            WindowExternalAbstract.IF_UNUSABLE_THROW_EXCEPTION();
            if ((_features & Features.Navigation) == Features.None)
                throw new UnauthorizedAccessException("Navigation is not supported by this instance");
        }

        public void openSessionTab(String title, String url, string sessionId = null, int windowMode = (int)EpcmNavMode.New)
        {
            using var footprint = new Footprint(null, "title=", title, ", url=", url, ", windowMode=", windowMode, ", sessionId=", sessionId);

            ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);
            CheckNavigationAllowed();
                          
            // The int is cast straight to EpcmNavMode with no range check, so any value reaches
            // doNavigateEPCM unchanged.
            var nwbcNavMode = (EpcmNavMode)windowMode;

            _lsapi.doNavigateEPCM(url, nwbcNavMode, null, null, null, title, null, null, null);
        }

        public void closeCurrentSessionTab()
        {
            using var footprint = new Footprint(null);

            ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);
            CheckNavigationAllowed();
            _lsapi.closeSession();
        }

        //-----------------------------------------------------------------
        #region Methods
        public String getMenuTree(string parentalObjectId = null, object success = null, object error = null)
        {
            using var footprint = new Footprint(null, "parentalObjectId=", parentalObjectId); 

            ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);
            CheckReadingAllowed();
            // Without a success callback nothing is queued and the error callback is never used.
            if (success == null)
            {
                Log.Verbose("InternalApi.getMenuTree returns null, because success callback is not defined");
                return null;
            }

            // The work runs later on the UI thread and this method returns null at once; the menu
            // text reaches the page only through the success callback.
            UI.Thread.BeginRun(async delegate(TaskState state, object[] args)
            {
                try
                {
                    String result = "var menus={};\n";
                    // The connection is read inside the queued work, at the time it runs, not when
                    // getMenuTree was called.
                    var root = HttpRuntimeUtil.ActivePrimaryConnection.Root;

                    // if no ID, return whole tree
                    if (!parentalObjectId.IsSet())
                    {
                        // With no ID, the result holds the root's own entry plus its whole
                        // subtree. With an ID, it holds only the direct children of that node,
                        // without the parent's own entry. If the lookup gives null, the result is
                        // just the variable declaration.
                        result += await GetNodeJSON(root, true);
                    }
                    else
                    {
                        var parent = HttpRuntimeUtil.ActivePrimaryConnection.FindNodeByUniqueId(parentalObjectId);
                        result += await GetChildJSON(parent, false);
                    }

                    // The callback receives a one-element array holding the full script text.
                    AsyncHelper.InvokeCallback(success, new string[] { result }, _sapSession.ScriptHandler, _sapSession.ScriptExecutor);
                }
                catch (Exception e)
                {
                    // Every exception, including one from a missing connection, is sent to the
                    // error callback instead of escaping the UI task.
                    Log.Error("InternalApi.getMenuTree fails when callíng internal api method: ", e.Message);
                    AsyncHelper.ErrorHandler(e, error, _sapSession.ScriptHandler, _sapSession.ScriptExecutor);
                }
            });

            return null;
        }

        /// <summary>
        /// Escapes the characters that could end the single-quoted literals in generated script; a
        /// null input (a node without URL, description or icon) gives "". Example: a&lt;b becomes a&amp;lt;b.
        /// </summary>
        private static String EncodeJs(String s)
        {
            int length = s == null ? 0 : s.Length;
            System.Text.StringBuilder builder = new System.Text.StringBuilder(length);
            for (int n = 0; n < length; n++)
            {
                switch (s[n])
                {
                    case '"':
                        builder.Append("&quot;");
                        break;
                    case '<':
                        builder.Append("&lt;");
                        break;
                    case '>':
                        builder.Append("&gt;");
                        break;
                    case '\'':
                        builder.Append("&#145;");
                        break;
                    case '&':
                        builder.Append("&amp;");
                        break;
                    default:
                        builder.Append(s[n]);
                        break;
                }
            }
            return builder.ToString();
        }

        // returns recursive JSON string for the passed node (with its descendants)
        private async Task<String> GetNodeJSON(Node node, bool bRecursive)
        {
            if (node == null)
                return "";

            // Each value opens a single quote, and the next field's prefix closes it. Example: a
            // root with Id A and name B starts menus['A']={OBJECT_ID:'A',TEXT:'B',URL:', and the
            // closing text on the last line closes the final quote. PARENT_ID is left out for a
            // node without a parent.
            String strScript = "menus['" + EncodeJs(node.Id) + "']={";
            strScript += "OBJECT_ID:'" + EncodeJs(node.Id);
            strScript += "',TEXT:'" + EncodeJs(node.DisplayName);

            if (node.Parent != null)
                strScript += "',PARENT_ID:'" + EncodeJs(node.Parent.Id);

            new HttpRuntimeTodoException();
            strScript += "',URL:'" + EncodeJs(node.Url);
            // Only true gives X; any other value gives an empty string.
            strScript += "',IS_HIDDEN:'" + (node.IsHidden == true ? "X" : "");
            strScript += "',DESCRIPTION:'" + EncodeJs(node.Description);
            strScript += "',ICON:'" + EncodeJs(node.IconUris.BestValidIconUrl);
            strScript += "',SERVICE_MAP_ICON:'" + EncodeJs(node.ServiceMapIconURL);
            strScript += "'};\n";

            // Entries come out depth-first, each node before its children.
            if (bRecursive)
                strScript += await GetChildJSON(node, true);

            return strScript;
        }

        // returns recursive JSON string for the passed node's descendants
        private async Task<String> GetChildJSON(Node node, bool bRecursive)
        {
            if (node == null)
                return "";

            String strScript = "";
            // Children are awaited one at a time and concatenated in the order GetChildren returns
            // them.
            foreach (var child in await node.GetChildren())
            {
                strScript += await GetNodeJSON(child, bRecursive);
            }

            return strScript;
        }


        /// <summary>
        /// Unlike getMenuTree, this runs synchronously and returns the script text directly, shaped
        /// as var userInfo={...};.
        /// </summary>
        public String getUserInfo()
        {
            using var footprint = new Footprint(null);

            ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);
            CheckReadingAllowed();

            HttpConnection httpConnection = HttpRuntimeUtil.ActivePrimaryConnection;

            String strScript = "var userInfo={\n";
            strScript += "name:'" + EncodeJs(httpConnection.Name);
            strScript += "' ,user:'" + EncodeJs(httpConnection.CurrentUser);
            strScript += "' ,surname:'" + EncodeJs(httpConnection.GetSysParamValue(SystemInfoParamT.LAST_NAME));
            strScript += "' ,fullName:'" + EncodeJs(httpConnection.GetSysParamValue(SystemInfoParamT.FULL_NAME));
            strScript += "' ,email:'" + EncodeJs(httpConnection.GetSysParamValue(SystemInfoParamT.EMAIL));
            strScript += "' ,protocol:'" + EncodeJs(httpConnection.GetSysParamValue(SystemInfoParamT.http_scheme));
            
            String host = httpConnection.GetSysParamValue(SystemInfoParamT.Host);
            // An absolute URI in the host value is reduced to its host name, dropping scheme and
            // port. The test is case-sensitive, so other values are kept as given.
            if (host.Contains("http") && Uri.IsWellFormedUriString(host, UriKind.Absolute))
            {
                // RFC connections might provide the URI as host, not the host and port
                host = new Uri(host).Host;
            }
            
            strScript += "' ,host:'" + EncodeJs(host);
            strScript += "' ,port:'" + EncodeJs(httpConnection.GetSysParamValue(SystemInfoParamT.Port));
            strScript += "' ,client:'" + httpConnection.GetSysParamValue(SystemInfoParamT.MANDT);
            strScript += "' ,language:'" + EncodeJs(httpConnection.GetSysParamValue(SystemInfoParamT.LANG));
            strScript += "'};\n";

            return strScript;
        }

        public void startTransaction(string tcode, EpcmNavMode mode, string client = null, string server = null, string serviceNo = null, string systemId = null)
        { 
            using var footprint = new Footprint(null, "tcode=", tcode, "server=",server,"serviceNo=",serviceNo,"systemId=",systemId, "client=",client, ", mode=", mode);

            ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);
            CheckNavigationAllowed();

            HttpConnection connection = _sapSession.Connection as HttpConnection;

            // The code is split at the first ? or space into at most two parts, with empty parts
            // removed. Example: T1?P=1 gives transaction T1 and parameters P=1. An empty code
            // gives no tokens, so the code itself is used with empty parameters.
            var tokens = tcode.Split(new char[] { '?', ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);

            String url;
            var transaction = tokens.Length > 0 ? tokens[0] : tcode;
            var transactionParameters = tokens.Length > 1 ? tokens[1] : "";

            // A server takes precedence over a client, and the client is used only when no server
            // is given. Otherwise the plain URL is built from the session's connection.
            if (!string.IsNullOrEmpty(server))
            {
                url = URLTools.CreateNewRemoteUrl(connection, server, serviceNo,  systemId,client, transaction, transactionParameters).Url;
            }
            else if (!string.IsNullOrEmpty(client))
            {
                url = URLTools.CreateNewUrl(connection, client, transaction, transactionParameters).Url;
            }
            else
            {
                url = URLTools.CreateNewUrl(connection, transaction, transactionParameters).Url;
            }

            // Current mode is honoured only when the session is not dirty. A dirty session, or any
            // other mode, navigates in a new session.
            LsapiNavMode targetNavMode = LsapiNavMode.NewSession;
            if (mode == EpcmNavMode.Current && !_sapSession.IsDirty())
                targetNavMode = LsapiNavMode.Current;

            CheckNavigationAllowed();

            NavTargetResolvingRequest request = new NavTargetResolvingRequest(url, targetNavMode, null, null, null, null, _sapSession, null, null, null, null, null, null);
            // Navigation goes through the session's connection, not through the shape API used by
            // the tab-opening methods.
            connection.ResolveAndNavigate(request);
        }

        public String getServiceMap(string sessionId)
        {
            ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);
            CheckReadingAllowed();

            throw new NotImplementedException();
        }

        public void openSessionTabByTCode(string title, string tcode, int windowMode = (int)EpcmNavMode.New)
        {
            using var footprint = new Footprint(null, "title=", title, ", tcode=", tcode, ", windowMode=", windowMode);

            ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);
            CheckNavigationAllowed();

            HttpConnection connection = _sapSession.Connection as HttpConnection;
            // Same split as in startTransaction. The URL is always built without client or server,
            // and it opens through the shape API in the given window mode.
            var tokens = tcode.Split(new char[] { '?', ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            String url = URLTools.CreateNewUrl(connection, tokens.Length > 0 ? tokens[0] : tcode, tokens.Length > 1 ? tokens[1] : "").Url;

            var nwbcNavMode = (EpcmNavMode)windowMode;

            _lsapi.doNavigateEPCM(url, nwbcNavMode, null, null, null, title, null, null, null);
        }

        public String canvasTitle
        {
            get
            {
                CheckReadingAllowed();
                // Returns the fixed text [NULL], not a null reference, and is not logged.
                return "[NULL]";
            }
        }

        public String sessionID
        {
            get
            {
                ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);
                CheckReadingAllowed();

                // Gives null once Dispose has cleared the session.
                return _sapSession != null ? _sapSession.Id.ToString() : null;
            }
        }

        public String version
        {
            get
            {
                ShellApiLog.Instance.LogMethodCall(GetScope(), CurrentUrl);
                // Constant reply with no feature check, so it works even when reading is not
                // allowed.
                return "1.0";
            }
        }
        #endregion
    }
}
