/*
 * Manages one HTTP-based backend connection. It holds the landscape entry, the backend's system
 * information (kept in a Backend object) and a navigation root, and answers URL, client, language,
 * cookie and system-parameter queries from them, falling back to the landscape entry or null while
 * system information is missing. Connect runs the login dialog on the UI thread while the calling
 * thread blocks on an AutoResetEvent. The dialog's OnLoggedIn handler runs the base connect, and
 * only afterwards does InitializeRootAndLoadNavigationTree load system information and menu trees.
 * Other members build whitelist patterns, resolve navigation targets and fetch logon tickets for
 * sapgui URLs, remembering per host which ticket kind worked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security;
using System.IO;
using com.sap.nw.nwbc.config.ServiceLandscape;
using com.sap.nw.nwbc.config;
using com.sap.nw.nwbc.httpruntime.login.api;
using com.sap.nw.nwbc.httpruntime.login.data;
using com.sap.nw.nwbc.httpruntime.login.nwsso;
using com.sap.nw.nwbc.httpruntime.navigation.core;
using com.sap.nw.nwbc.httpruntime.navigation.portal;
using com.sap.nw.nwbc.httpruntime.services;
using com.sap.nw.nwbc.httpruntime.session;
using com.sap.nw.nwbc.httpruntime.ticketissuer;
using com.sap.nw.nwbc.httpruntime.util;
using com.sap.nw.nwbc.model.api;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.httpruntime.systeminfo;
using com.sap.nw.nwbc.model.api.runtime.search;
using com.sap.nw.nwbc.sapgui_com.api;
using com.sap.nw.nwbc.settings;
using com.sap.nw.nwbc.translation.api;
using com.sap.nw.nwbc.uiutil.api;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.cookiestore;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.util.trace.ambit;
using System.Runtime.CompilerServices;
using Task = System.Threading.Tasks.Task;

namespace com.sap.nw.nwbc.httpruntime.core
{
    /// <summary>
    /// ClassInterfaceType.None makes COM interop generate no automatic class interface, so COM
    /// clients reach this object only through the interfaces it implements explicitly, such as
    /// ISapGuiSso2.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public class HttpConnection : PrimaryConnection, ISapGuiSso2
    {
        #region CONSTRUCTORS

        /// <summary>
        /// Overrides the landscape entry's URL once set. Login redirects (ApplyRedirectedUrl) write
        /// it, and so do RequestTagInfo and ResolveNwbcUrl when they append a trailing "/".
        /// ClearAll sets it back to null.
        /// </summary>
        private String _url;
        /// <summary>
        /// Overrides the client from the landscape entry or the backend. ClearAll stores "", which
        /// the Client getter treats like null because it tests with IsNullOrEmpty.
        /// </summary>
        private String _client;
        /// <summary>
        /// Stays null until InitializeRootAndLoadNavigationTree runs, and is set back to null when
        /// system information or the tree fails to load and by ClearAll. Most navigation members
        /// check it for null before use.
        /// </summary>
        private HttpNavigationVirtualRoot _root;
        /// <summary>
        /// Created in the constructor and never replaced, so the SystemInfo property can always
        /// read from and write to it.
        /// </summary>
        private Backend _backend;
        /// <summary>
        /// Starts false, so the first assignment of true to HasOnlySapMenu counts as a change and
        /// shows the "no user menu" dialog.
        /// </summary>
        private bool _hasOnlySapMenu = false;
        private bool _sapMenuIsInvalid = true;
        /// <summary>
        /// Caches the first non-null result of Root.GetMenuEntries for GetMenuTree. ClearAll sets
        /// it back to null.
        /// </summary>
        private IEnumerable<Node> _menuTree;

        /// <summary>
        /// Proxy credentials set through SetProxyCredentials. GetProxyCredentials fills any that
        /// are missing from the landscape entry and keeps them here. ClearAll nulls both.
        /// </summary>
        private string _proxyUser;
        private SecureString _proxyPassword;

        /// <summary>
        /// Links keyed by id. GetOrAddLink keeps the first Link created for each id and returns
        /// that same object on later calls.
        /// </summary>
        private readonly Dictionary<string, Link> _linkCollection = new Dictionary<string, Link>();
        /// <summary>
        /// Remembers, per sapgui host, whether a MYSAPSSO2 cookie or a reentrance ticket worked.
        /// GetSapguiLogonTicket uses it to skip requests that already failed for that host.
        /// </summary>
        private readonly HostDataList _hostDataList = new HostDataList();

        public int ReloadCounter = 0;

        /// <summary>
        ///
        /// Constructor setting up the connection state and the backend.
        ///
        /// </summary>
        public HttpConnection(Runtime runtime, ConnectionState state, ConnectionType type, ILandscapeItem landscapeService)
            : base(landscapeService.Name, runtime, landscapeService)
        {
            // The initial status comes from the caller's state. Connect and
            // InitializeRootAndLoadNavigationTree branch on Status.State later.
            this.Status = ConnectionStatus.Default(state);
            Type = type;
            // A fresh GUID string per instance, exposed as Esid. It stays the same for the
            // object's lifetime, ClearAll included.
            _esid = Guid.NewGuid().ToString();

            // The Backend receives this connection. It is built last, after Status and Type have
            // been set.
            _backend = new Backend(this);
        }

        /// <summary>
        /// Routes through the private SystemInfo setter, so the value ends up in the Backend
        /// object. It is internal virtual so subclasses can override it.
        /// </summary>
        internal virtual void SetSystemInfo(SystemInfo systemInfo)
        {
            this.SystemInfo = systemInfo;
        }

        /// <summary>
        /// Only Nwbc and Fiori landscape entries carry the web dispatcher flag. Any other entry
        /// type, or no entry, yields false. EnhanceUrl appends the saplb parameter only when this
        /// is true.
        /// </summary>
        public override bool UsesWebDispatcher
        {
            get
            {
                LandscapeServiceNwbc service = this.LandscapeService as LandscapeServiceNwbc;
                if (service != null)
                    return service.UsesWebDispatcher;
                LandscapeServiceFiori serviceFiori = this.LandscapeService as LandscapeServiceFiori;
                if (serviceFiori != null)
                    return serviceFiori.UsesWebDispatcher;
                return false;
            }
        }
        #endregion CONSTRUCTORS

        #region PROPERTIES

        /// <summary>
        /// Property to identify if the current connection is a Fiori connection
        /// </summary>
        public bool IsFiori
        {
            get { return Type == ConnectionType.FIORI; }
        }

        /// <summary>
        /// Prefers the user the backend reported after logon. Before system information is loaded,
        /// or when it has no user, falls back to the landscape entry's user, and to null without a
        /// landscape entry.
        /// </summary>
        public virtual String User
        {
            get
            {
                if (SystemInfo != null && SystemInfo.UserInfo != null && SystemInfo.UserInfo.User != null && SystemInfo.UserInfo.User.IsSet())
                    return SystemInfo.UserInfo.User;

                return LandscapeService?.User; // a launchpad entry (LandscapeServiceFiori) has its user too
            }
        }

        public virtual SapLogonSystemDescription SaplogonDescrProperty
        {
            get
            {
                // Only Nwbc entries carry a saplogon description. A description is returned only
                // when its id names a service known to Landscape.Instance, and that service's Name
                // replaces the placeholder name. Otherwise the result is null.
                string saplogonDescr = (LandscapeService is LandscapeServiceNwbc) ? ((LandscapeServiceNwbc)LandscapeService).SaplogonDescr : null;
                if (saplogonDescr.IsSet())
                {
                    SapLogonSystemDescription description = new SapLogonSystemDescription(saplogonDescr, "");
                    var service = Landscape.Instance.GetServiceById(saplogonDescr);
                    if (service != null)
                    {
                        description.Name = service.Name;
                        return description;
                    }
                }
                return null;
            }
        }

        public override String Url
        {
            get
            {
                // A URL set explicitly (for example after a login redirect) wins. Otherwise only
                // Nwbc landscape entries supply one, and every other entry type yields null.
                if (!String.IsNullOrEmpty(_url))
                    return _url;

                return (LandscapeService is LandscapeServiceNwbc) ? ((LandscapeServiceNwbc)LandscapeService).Url : null;
            }
            set
            {
                _url = value;
            }
        }

        /**
         * Retrieve the language of the current user.
         */
        public override String Language
        {
            get
            {
                // Uses the backend user's language only when online and the Language parameter is
                // set; the parameter is "EN" whenever system information is missing. Example: an
                // offline connection returns the Nwbc entry's configured language, and a non-Nwbc
                // entry returns null.
                if (GetSysParamValue(SystemInfoParamT.Language).IsSet() &&
                    Status.State == ConnectionState.Online)
                    return (SystemInfo != null && SystemInfo.UserInfo != null && SystemInfo.UserInfo.Language.IsSet()) ? SystemInfo.UserInfo.Language : null;
                else
                    return (LandscapeService is LandscapeServiceNwbc) ? ((LandscapeServiceNwbc)LandscapeService).Language : null;
            }
        }

        public override String SystemId
        {
            get
            {
                // The SystemID configured in an Nwbc landscape entry wins over the backend's
                // System.id. Without either source the result is null.
                if (LandscapeService is LandscapeServiceNwbc && ((LandscapeServiceNwbc)LandscapeService).SystemID.IsSet())
                    return ((LandscapeServiceNwbc)LandscapeService).SystemID;
                else if (SystemInfo != null && SystemInfo.Configuration != null)
                    return SystemInfo.Configuration.System.id;
                else
                    return null;
            }
        }

        public override String Client
        {
            get
            {
                // Resolution order: explicit override, then the Nwbc entry's client, then the
                // backend user's client. For Nwbc entries the landscape value is returned even
                // when empty; the backend client is consulted only for other entry types.
                if (!String.IsNullOrEmpty(_client))
                    return _client;

                return (LandscapeService is LandscapeServiceNwbc) ? (LandscapeService as LandscapeServiceNwbc).Client :
                                                                    ((SystemInfo != null && SystemInfo.UserInfo != null) ? SystemInfo.UserInfo.Client : null);
            }
            set
            {
                this._client = value;
            }
        }

        public override String Description
        {
            get { return (LandscapeService is LandscapeServiceNwbc) ? ((LandscapeServiceNwbc)LandscapeService).Description : null; }
        }

        /// <summary>
        /// Set by the OnLoginEnded handler from the login control's data after the login dialog
        /// finishes.
        /// </summary>
        internal LoginData LoginData { get; set; }
        #endregion PROPERTIES

        public virtual bool IsBackendInAccessibilityMode
        {
            // Comparing the nullable result with true turns missing system or user information
            // into false.
            get { return SystemInfo?.UserInfo?.IsAccessibilityMode == true; }
        }

        #region CONNECTION FACTORY METHODS
        public override Session CreateSession(Node node)
        {
            return new SapSession(node);
        }

        /// <summary>
        /// Without a cookie store, returns an empty list, so callers can enumerate the result
        /// without a null check. A malformed url throws from the Uri constructor.
        /// </summary>
        public override IEnumerable<Cookie> GetCookies(String url)
        {
            if (CookieStore == null)
                return new List<Cookie>();

            return CookieStore.GetCookiesForUrl(new Uri(url));
        }

        /// <summary>
        /// Same as the overload above, but returns only cookies with the given name. GetSso2Cookie
        /// uses it to look for MYSAPSSO2.
        /// </summary>
        public override IEnumerable<Cookie> GetCookies(String url, String cookieName)
        {
            if (CookieStore == null)
                return new List<Cookie>();

            return CookieStore.GetNamedCookiesForUrl(new Uri(url), cookieName);
        }

        /// <summary>
        /// Returns null when there is no cookie store. InitializeRootAndLoadNavigationTree checks
        /// for this before connecting the push channel.
        /// </summary>
        public override CookieContainer GetCookieContainer(Uri url)
        {
            return CookieStore == null ? null : CookieStore.GetCookiesForUrlAsContainer(url);
        }
        #endregion CONNECTION FACTORY METHODS

        #region NAVIGATION

        /// <summary>
        /// Check if nwbc uses WebLogin Client or old LogonUi.
        /// </summary>
        protected virtual bool UseSecureLoginClient
        {
            get
            {
                LandscapeServiceNwbc service = this.LandscapeService as LandscapeServiceNwbc;
                // Only Nwbc landscape entries can turn this on. For any other entry type Connect
                // skips starting the NwSso process.
                return service != null && service.UseSecureLoginClient == true;
            }
        }

        public virtual HttpNavigationVirtualRoot Root
        {
            get { return _root; }
        }

        /// <summary>
        /// Numeric ids for the three navigation trees a backend can deliver.
        /// </summary>
        public enum NavigationTreeId
        {
            UserMenuTree = 1,
            SapMenuTree = 2,
            FavoritesTree = 3
        }

        /// <summary>
        /// Always replaces the root first. Returns true when loading is skipped, or when system
        /// information (loaded once) and the navigation tree load; subconnections also return true
        /// after a failed tree load. Returns false when offline, or after disconnecting on a
        /// failure.
        /// </summary>
        public async Task<bool> InitializeRootAndLoadNavigationTree(bool skipLoading = false)
        {
            // Create an ABAPNavigationRoot if the connection type is ABAP/FIORI/CCMS
            // else create a PortalNavigationRoot instead
            _root = (Type != ConnectionType.ABAP && Type != ConnectionType.FIORI && Type != ConnectionType.CCMS)
                    ? new PortalNavigationVirtualRoot(this, "__PORTAL_VIRTUAL_ROOT__")
                    : (HttpNavigationVirtualRoot)new ABAPNavigationVirtualRoot(this, "__ABAP_VIRTUAL_ROOT__");

            // Fiori connections, Fiori primary connections and skipLoading callers get a fresh
            // root but no system information or tree. The method still reports success.
            if (Type == ConnectionType.FIORI || HttpRuntimeUtil.IsPrimaryConnectionFiori || skipLoading)
                return true;

            // An offline connection keeps the new, empty root and reports false.
            if (Status.State != ConnectionState.Offline)
            {
                // System information is fetched only when missing. ResetSystemInfo and ClearAll
                // null it to force a reload; ReloadNavigationTree keeps it and reloads only the
                // tree.
                if (SystemInfo == null)
                {
                    // The pair's key is the raw server response, used as disconnect details on
                    // failure; its value is the parsed system information, or null.
                    var responseAndSystemInfoTuple = await _root.TryToLoadSystemInfo();
                    String response = responseAndSystemInfoTuple.Key;
                    SystemInfo = responseAndSystemInfoTuple.Value;

                    if (SystemInfo == null)
                    {
                        // Clearing the root first makes every navigation member see "no root"
                        // before Disconnect reports the server response.
                        _root = null;
                        Disconnect(response);
                        return false;
                    }

                    CookieContainer container = GetCookieContainer(new Uri(Url));
                    // The push channel is connected only when the configuration enables system
                    // messages and a cookie store exists to supply the session cookies.
                    bool showSystemMessages = NwbcConfiguration.Instance.GetSinglePropertyValue<bool>(CfgEnums.ShowSystemMessages);
                    if (showSystemMessages)
                        if (container != null)
                            PushChannel.ConnectToApc(container, this);
                    // The backend's themes are loaded once its system information says it uses them.
                    if (GetSysParamValue(SystemInfoParamT.UseThemes).IsSet())
                        await WebServiceUtil.LoadBackendThemeCss(await ThemesService.GetThemes(this));
                }

                // The tree is loaded on every call, including after a cached system information.
                // Key is success, value is the error text.
                var loadingSuccessAndErrorDetails = await _root.TryToLoadAndParseNavigationTree(SystemInfo);
                bool isOk = loadingSuccessAndErrorDetails.Key; String errorDetails = loadingSuccessAndErrorDetails.Value;
                if (!isOk)
                {
                    // A SubConnection keeps its root and still returns true when the tree fails to
                    // load. Primary connections drop the root and disconnect.
                    if (!(this is SubConnection))
                    {
                        _root = null;
                        Disconnect(errorDetails);
                        return false;
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns null while no root exists, for example before login or after a failed load.
        /// </summary>
        public override async Task<Node> FindNode(String nodeId)
        {
            return _root != null ? await _root.GetNodeById(nodeId) : null;
        }

        /// <summary>
        /// Returns an empty list rather than null when there is no root.
        /// </summary>
        public override List<Node> FindMatchingNodes(CanvasAppType canvasAppType, string url)
        {
            return _root != null ? _root.FindMatchingNodes(canvasAppType, url) : new List<Node>();
        }

        /// <summary>
        /// Looks up by unique id rather than by node id; null without a root.
        /// </summary>
        public Node FindNodeByUniqueId(String nodeId)
        {
            return _root != null ? _root.GetNodeByUniqueId(nodeId) : null;
        }

        public override Link FindLink(string linkId)
        {
            if (!linkId.IsSet())
                return null;

            new HttpRuntimeTodoException();
            return null;
        }
        #endregion NAVIGATION

        #region LOGIN

        /// <summary>
        /// Factory that builds the login dialog for this connection. Connect and
        /// LogonSecondarySystem call it on whatever thread they run on.
        /// </summary>
        public GetLoginUi GetLoginScreen { get; set; }

        /// <summary>
        ///  Authentication check and performance of login relevant parts.
        /// </summary>
        /// <param name="sncssoMode">SNC SSO Logon Mode</param>
        /// <param name="windowId">The window for the shell</param>
        public override Task Connect(SncSsoLogonMode sncssoMode, CanvasWindowId windowId)
        {
            // Stores the logon mode on the connection, then delegates to the window overload,
            // which performs the actual login.
            using (new Footprint("Connect, sncssoMode=", sncssoMode))
            {
                SncSsoMode = sncssoMode;
                return Connect(windowId);
            }
        }

        /// <summary>
        /// Flow: return early if already online, show the login dialog on the UI thread and block
        /// until it is closed, then check Status. After that, start loading system information and
        /// the tree while the shell window opens. Finally await the load and possibly remember the
        /// logon user.
        /// </summary>
        public override async Task Connect(CanvasWindowId windowId)
        {
            using (new Footprint())
            {
                // Remembers the target window for this connection.
                _windowId = windowId;

                // CCMS and CRM_CCA connections always run through the whole sequence, even when
                // already online. Other types return at once.
                if (Status.State == ConnectionState.Online && !Type.Equals(ConnectionType.CCMS) && !Type.Equals(ConnectionType.CRM_CCA))
                {
                    Log.Debug("Already Online!?");
                    return;
                }

                // The dialog is posted to the UI thread while this thread waits on
                // loginScreenClosed. Calling from the UI thread would leave that wait with no
                // thread to run the dialog, hence the exception.
                if (UI.Thread.IsSameThread())
                {
                    throw new ThreadStateException("Connection cannot go online from within UI thread!");
                }

                // Starts the NwSso process only when the landscape entry asks for the secure login
                // client, and never for CCMS or CRM_CCA.
                if (UseSecureLoginClient && !Type.Equals(ConnectionType.CCMS) && !Type.Equals(ConnectionType.CRM_CCA))
                {
                    // Start and wait for NwSso process to be started
                    // This is only needed when NWBC starts a new NwSso process.
                    NwSsoCom.StartAndWaitForNwSsoProcess();
                }

                // Wait for login screen closed
                AutoResetEvent loginScreenClosed = new AutoResetEvent(false);

                // Captured by the UI-thread delegate and read again after the wait. It stays null
                // for CCMS and CRM_CCA, and when no factory is set.
                ILoginUi iLoginScreen = null;

                Log.Verbose("Opening LoginScreen...");

                // CCMS and CRM_CCA skip the dialog entirely. Their Status must already be Online
                // at this point, or the logon fails below.
                if (!Type.Equals(ConnectionType.CCMS) && !Type.Equals(ConnectionType.CRM_CCA))
                {
                    // Start empty and wait for events to come in
                    UI.Thread.BeginRun(delegate(TaskState state, Object[] args)
                    {
                        // The whole dialog setup runs inside BeginRun on the UI thread. Handlers
                        // are wired before CreateBrowser and ShowDialog, so no early event is
                        // missed.
                        if (GetLoginScreen != null)
                        {
                            // Retrieve login screen from backend
                            iLoginScreen = GetLoginScreen(this);
                            // Stores the login data, applies a redirected URL and releases the
                            // waiting thread. It passes the same event that Closed also signals.
                            iLoginScreen.OnLoginEnded += delegate(object sender, LoginEventArgs e)
                            {
                                loginScreen_OnLoginEnded(iLoginScreen, loginScreenClosed);
                            };
                            // Both OnLoginEnded and Closed set the event. The first to fire
                            // releases WaitOne; the event is local, so a second Set reaches no
                            // later waiter.
                            iLoginScreen.Closed += delegate(object sender, EventArgs e)
                            {
                                loginScreen_Closed(loginScreenClosed);
                            };

                            ILoginControl loginControl = iLoginScreen.GetLoginControl();

                            // OnLoggedIn runs the base connect, loads the recent items, and then
                            // closes the dialog.
                            loginControl.OnLoggedIn += delegate(object sender, EventArgs e)
                            {
                                loginScreen_OnLoggedIn(iLoginScreen);
                            };
                            // Starts the logon with LoginData built from this connection as soon
                            // as the control reports it is ready.
                            loginControl.OnLoginReadyToUse += delegate(object sender, EventArgs e)
                            {
                                loginScreen_OnLoginReadyToUse(iLoginScreen);
                            };

                            // The browser must exist before the modal dialog is shown, because the
                            // login control lives in it.
                            iLoginScreen.CreateBrowser();

                            Log.Verbose("Showing LoginScreen...");
                            iLoginScreen.ShowDialog();
                        }
                    });

                    // Blocks this worker thread until the dialog ends. The Status checked next is
                    // whatever the handlers left behind.
                    loginScreenClosed.WaitOne();
                    Log.Verbose("LoginScreen closed.");
                }

                // We'll proceed after the login screen is gone.
                if (Status.State != ConnectionState.Online)
                {
                    // Error text placed in Status by the login handlers, if any. An unknown-reason
                    // text replaces it when empty.
                    String errorDetails = Status.Details;

                    // The state after the dialog decides success: OnLoggedIn runs BaseConnect,
                    // which sets the status to Online.
                    if (!errorDetails.IsSet())
                        errorDetails = Translation.Get(NwbcTextID.SH_LOGON_FAILED_REASON_UNKNOWN);

                    Log.Error("Login not performed: ", errorDetails);

                    // Shuts the connection down before throwing: logoff, subconnection removal,
                    // cookie invalidation and restoring the role-tree flag. The caller then
                    // receives a connection that is already torn down.
                    Shutdown();

                    // iLoginScreen stays null for CCMS and CRM_CCA, which then report a failed logon.
                    throw new LogonUnsuccessfulException(this, iLoginScreen?.LogonState ?? LogonState.Error_Logon, errorDetails);
                }

                // Everything is set for going online
                Log.Verbose("Login performed.");

                Log.Verbose("Getting system info...");
                // Started but not awaited yet, so the shell window below can open while system
                // information and menus are still loading.
                var loadingSystemInfoAndNavtreeTask = InitializeRootAndLoadNavigationTree();

                // Show the shell window while the system info is retrieved
                Log.Verbose("Show ShellWindow.");
                // Hands the running task to the UI callback, which can show progress or react to
                // its result.
                FireUICallBackLogonFinished(windowId, loadingSystemInfoAndNavtreeTask);

                // Check for errors with system info/menu tree
                bool success = await loadingSystemInfoAndNavtreeTask;

                // Encountered errors with retrieval of system info/menus
                if (!success)
                {
                    // Read before Deactivate, which may change Status. ReconnectNeeded marks the
                    // connection for a later retry instead of shutting it down.
                    String errorDetails = Status.Details;
                    ReconnectNeeded = true;

                    Deactivate();
                    // When Status has no details, the fallback text names this connection.
                    errorDetails = errorDetails.IsSet() ? errorDetails : Translation.Get(NwbcTextID.SH_LOGON_FAILED_SYSTEMINFO_SHUTDOWN, Name);
                    Log.Error("Failed to retrieve system info or navigation tree: ", errorDetails);
                    // The login itself worked at this point. Types without a dialog therefore
                    // report LogonState.Success, together with the system-information failure.
                    throw new SystemInfoUnsuccessfulException(this, iLoginScreen?.LogonState ?? LogonState.Success, errorDetails);
                }

                // Successfull login
                Log.Verbose("System info retrieved.");

                // The user the backend reports becomes the candidate to remember.
                // SaveLogonUserInConfig may replace it.
                string logonUser = SystemInfo.UserInfo.User;

                // When the configuration resets user and password, SaveLogonUserInConfig sets
                // logonUser to null and returns true. The stored user is then overwritten with
                // null, which clears it.
                if (SaveLogonUserInConfig(ref logonUser))
                {
                    var nwbcService = LandscapeService as LandscapeServiceNwbc;
                    if (nwbcService != null)
                        nwbcService.User = logonUser;

                    if (LandscapeService != null && LandscapeService.GUID.IsSet())
                    {
                        // Stored under the landscape GUID in the ConnectionUsers group and written
                        // to disk at once.
                        Settings.INSTANCE.Store(LandscapeService.GUID, logonUser, Settings.ConnectionUsers);
                        Settings.INSTANCE.Persist();
                    }
                }
            }
        }

        /// <summary>
        /// Copies the secret into an unmanaged Unicode buffer, builds a managed string from it, and
        /// zeroes and frees the buffer in finally.
        /// </summary>
        private string SecureStringToString(SecureString value)
        {
            IntPtr valuePtr = IntPtr.Zero;
            try
            {
                valuePtr = Marshal.SecureStringToGlobalAllocUnicode(value);
                return Marshal.PtrToStringUni(valuePtr);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(valuePtr);
            }
        }

        /// <summary>
        /// Decides whether Connect should store newLogonUser, and may change it through ref.
        /// Example: the stored user is USER1 and the backend reports USER2 while online, so the
        /// result is true. With USER1 reported again, the result is false.
        /// </summary>
        private bool SaveLogonUserInConfig(ref string newLogonUser)
        {
            string currentLogonUser = null;

            LandscapeServiceNwbc nwbcService = LandscapeService as LandscapeServiceNwbc;
            if (nwbcService != null)
                currentLogonUser = Settings.INSTANCE.Fetch(nwbcService.GUID, "", Settings.ConnectionUsers);

            // Remembering is allowed only when a configuration exists and its
            // reset-user-and-password property is false. Without a configuration instance
            // remembering is disallowed.
            bool allowMemoryUser = NwbcConfiguration.Instance != null ? (bool)NwbcConfiguration.Instance.GetSinglePropertyValue(CfgEnums.ResetUserAndPasswordInAbapConnectionLogin, false) == false : false;

            if (!allowMemoryUser)
            {
                // Disallowed: the user is forced to null and true is returned, so Connect
                // overwrites any stored user with null.
                newLogonUser = null;
                return true;
            }

            // Allowed: store only when online, the user is non-empty, and it differs from the
            // stored one.
            return Status.State == ConnectionState.Online &&
                newLogonUser.IsSet() &&
                !newLogonUser.Equals(currentLogonUser) &&
                allowMemoryUser;
        }

        // Starts the logon once the login control is ready to use
        private void loginScreen_OnLoginReadyToUse(ILoginUi loginScreen)
        {
            // Runs on the UI thread when the login control can accept a logon. Starts it with
            // LoginData built from this connection.
            using (new Footprint("LoginControl.OnLoginReadyToUse"))
            {
                ILoginControl loginControl = loginScreen.GetLoginControl();
                if (loginControl != null)
                    loginControl.Logon(new LoginData(this));
            }
        }

        /// <summary>
        /// An async void handler: Connect does not await it and sees its outcome only through
        /// Status once the dialog has closed. Close runs only after BaseConnect and LoadRecents
        /// finish.
        /// </summary>
        private async void loginScreen_OnLoggedIn(ILoginUi loginScreen)
        {
            using (new Footprint("LoginControl.OnLoggedIn"))
            {
                await BaseConnect();
                HttpRuntime.INSTANCE.GetFoundationEvents().LoadRecents();
                // Closing the dialog raises Closed, which releases the wait in Connect.
                loginScreen.Close();
            }
        }

        /// <summary>
        /// Static because it only needs the event passed in.
        /// </summary>
        private static void loginScreen_Closed(EventWaitHandle loginScreenClosed)
        {
            using (new Footprint("LoginScreen.Closed"))
            {
                loginScreenClosed.Set();
            }
        }

        /// <summary>
        /// Copies the control's LoginData back to this connection before ApplyRedirectedUrl reads
        /// the control's redirect information.
        /// </summary>
        private void loginScreen_OnLoginEnded(ILoginUi loginScreen, EventWaitHandle loginScreenClosed)
        {
            using (new Footprint("LoginScreen.OnLoginEnded"))
            {
                ILoginControl loginControl = loginScreen.GetLoginControl();

                if (loginControl != null)
                    LoginData = (LoginData)loginControl.LoginData;

                ApplyRedirectedUrl(loginScreen);

                // Releases Connect's wait even when the dialog has not raised Closed yet.
                loginScreenClosed.Set();
            }
        }

        /// <summary>
        /// Synchronous second login against another system. ShowDialog blocks until the dialog
        /// closes, and the result is then read from its LogonState. Without a factory the result is
        /// Error_Logon.
        /// </summary>
        private LogonState LogonSecondarySystem(Uri uriBase, string client, string system)
        {
            using (new Footprint())
            {
                LogonState result = LogonState.Error_Logon;

                if (GetLoginScreen != null)
                {
                    ILoginUi loginScreen = GetLoginScreen(this);
                    ILoginControl loginControl = loginScreen.GetLoginControl();
                    // Unlike Connect, a successful second login does not run the base connect. It
                    // only marks the dialog successful.
                    loginControl.OnLoggedIn += delegate(object sender, EventArgs e)
                    {
                        loginScreen2nd_OnLoggedIn(loginScreen);
                    };
                    loginControl.OnLoginReadyToUse += delegate(object sender, EventArgs e)
                    {
                        // The ready handler logs on against the other system's base URI with the
                        // given client and system.
                        loginScreen2nd_OnLoginReadyToUse(loginScreen, uriBase, client, system);
                    };

                    loginScreen.CreateBrowser();
                    loginScreen.ShowDialog();

                    result = loginScreen.LogonState;
                }
                return result;
            }
        }

        private void loginScreen2nd_OnLoginReadyToUse(ILoginUi loginScreen, Uri uriBase, string client, string system)
        {
            using (new Footprint())
            {
                // When no system alias is given, the host of the base URI serves as the system
                // name.
                LoginData loginData = new LoginData(this, uriBase.ToString(), client, system ?? uriBase.Host);
                ILoginControl loginControl = loginScreen.GetLoginControl();
                if (loginControl != null)
                    loginControl.Logon(loginData);
            }
        }

        private static void loginScreen2nd_OnLoggedIn(ILoginUi loginScreen)
        {
            using (new Footprint())
            {
                // LogonSecondarySystem reads LogonState right after ShowDialog returns, so Success
                // must be set before Close.
                loginScreen.LogonState = LogonState.Success;
                loginScreen.Close();
            }
        }

        /// <summary>
        /// Sets new root url in case the login page sent a redirect, e.g. to another trouble_shooting
        /// </summary>
        /// ///
        /// <param name="loginScreen"></param>
        private void ApplyRedirectedUrl(ILoginUi loginScreen)
        {
            // Takes the redirected login URL from the control. When it is a different absolute
            // http(s) URL, the connection URL is replaced by its scheme, authority and path, cut
            // off at the TicketIssuer segment.
            ILoginControl loginControl = loginScreen.GetLoginControl();
            if (loginControl != null)
            {
                var redirectUrl = loginControl.LoginData.RedirectedLoginUrl;
                var loginUrl = loginControl.LoginData.LogonUrl;

                if (loginUrl != redirectUrl && (redirectUrl.StartsWith("http://") || redirectUrl.StartsWith("https://")))
                {
                    try
                    {
                        Log.Verbose("During Login server redirects to redirect url=", redirectUrl);

                        // A URL that cannot be parsed yields null, and the current connection URL
                        // is kept.
                        Uri redirectURI = ConvertUtils.CreateUriAndDotEscape(redirectUrl);
                        if (redirectURI == null) return;

                        // Cut the redirect url off at the ticket issuer segment
                        string url = redirectURI.Scheme + "://";
                        // Authority already contains host and any non-default port. The
                        // DnsSafeHost:Port form is used only when Authority is empty.
                        url += !string.IsNullOrEmpty(redirectURI.Authority) ? redirectURI.Authority : redirectURI.DnsSafeHost + ":" + redirectURI.Port;

                        foreach (string segment in redirectURI.Segments)
                        {
                            if (segment == "TicketIssuer")
                            {
                                break;
                            }

                            url += segment;
                        }
                        Log.Verbose("Setting a new Connection URL to '" + url + "'");
                        // Assigning Url writes the _url override, which later Url reads return in
                        // place of the landscape URL.
                        Url = url;

                    }
                    catch (UriFormatException uriException)
                    {
                        Log.LogException(uriException, "Error with creating HTTPS based redirect URL");
                    }
                }
            }
        }

        /// <summary>
        /// Set by Connect when system information or menus failed after a successful login.
        /// </summary>
        public bool ReconnectNeeded { get; set; }

        /// <summary>
        /// Calls the base class's window overload with a null window. This bypasses this class's
        /// override and its login dialog.
        /// </summary>
        private Task BaseConnect()
        {
            return base.Connect(null);
        }
        #endregion LOGIN

        #region WORKARROUNDS_PORTAL_CONTAINER

        /// <summary>
        /// Retrieve the name of the current user.
        /// </summary>
        public override string CurrentUser
        {
            // Same value as User: the backend's user once known, otherwise the landscape entry's
            // user.
            get { return this.User; }
        }

        /// <summary>in OpenLdap there must be an additional roles_filter_id as URL parameter
        /// If not a navigation error dialog will appear for the user */
        /// </summary>
        public string PortalFilterId
        {
            // Only Nwbc landscape entries carry a portal filter id; other entry types yield null.
            get { return (LandscapeService is LandscapeServiceNwbc) ? ((LandscapeServiceNwbc)LandscapeService).PortalFilterId : null; }
        }
        #endregion

        /// <summary>
        /// Adds response cookies to the shared CookieHandler rather than to CookieStore, with a
        /// null first argument. Responses without cookies are skipped.
        /// </summary>
        public override void UpdateCookieStoreFromResponse(Uri uri, HttpWebResponse response)
        {
            // update our cookieCache
            if (response.Cookies != null && response.Cookies.Count > 0)
                CookieHandler.Instance.Add(null, uri, response.Cookies);
        }

        #region SYSTEM INFO

        /// <summary>
        /// Stored in the Backend object. The setter is private;
        /// InitializeRootAndLoadNavigationTree, SetSystemInfo, ResetSystemInfo and ClearAll change
        /// it.
        /// </summary>
        public virtual SystemInfo SystemInfo
        {
            get
            {
                return _backend.SystemInfo;
            }
            private set
            {
                _backend.SystemInfo = value;
            }
        }

        /// <summary>
        /// True when system information, its Configuration or Configuration.System is missing.
        /// </summary>
        public virtual bool IsSystemInfoEmpty()
        {
            if (this.SystemInfo == null || this.SystemInfo.Configuration == null || this.SystemInfo.Configuration.System == null)
                return true;
            return false;
        }

        #endregion SYSTEM INFO

        public string SsoParameter
        {
            get
            {
                // Returned only for Nwbc entries with a parameter set whose GUID also exists in
                // the global landscape, which CreatedByAdmin uses as its test. Otherwise null.
                return (LandscapeService is LandscapeServiceNwbc && ((LandscapeServiceNwbc)LandscapeService).SsoParameter.IsSet() &&
                        LandscapeGlobal.Instance.GetServiceById(LandscapeService.GUID) != null) ?
                            ((LandscapeServiceNwbc)LandscapeService).SsoParameter : null;
            }
        }

        public String LoginUrl
        {
            get
            {
                if (Url == null)
                    return null;

                switch (Type)
                {
                    case ConnectionType.ABAP:
                    case ConnectionType.PortalSys:
                        return Url;

                    case ConnectionType.KERBEROS:
                        Uri uriKrb = null;
                        try
                        {
                            uriKrb = new Uri(Url);
                        }
                        catch (UriFormatException e)
                        {
                            // A malformed URL is logged and ignored, and the property then returns
                            // null.
                            DebugUtil.IgnoreException(e, "No valid url: " + Url);
                        }
                        return (uriKrb != null) ? uriKrb.Scheme + "://" +
                                                    uriKrb.Authority + "/ticketissuer/" : null;
                }
                return null;
            }
        }

        /// <summary>
        /// Joins the requested flags with "&amp;" only after a first parameter exists, detected by
        /// the "request_" text. Example: user menu and favorites give
        /// "~api/getnavigationtrees?request_user_menu=X&amp;request_favorites=X"; no flags leave a
        /// bare trailing "?".
        /// </summary>
        internal string GetNavigationTreeUrl(bool loadSapMenu, bool loadUserMenu, bool loadFavorites)
        {
            string url = "~api/getnavigationtrees?";
            if (loadUserMenu)
            {
                url += "request_user_menu=X";
            }
            if (loadSapMenu)
            {
                if (url.Contains("request_"))
                {
                    url += "&";
                }
                url += "request_sap_menu=X";

            }
            if (loadFavorites)
            {
                if (url.Contains("request_"))
                {
                    url += "&";
                }
                url += "request_favorites=X";
            }

            return url;
        }

        /// <summary>
        /// Create Runtime dependant ext2int request to convert SAP extension URL to internal URL.
        /// </summary>
        /// <param name="queryString">Info that is passed by begin of URL like "?sap-system=NWL&tr_code=TCODE"</param>
        /// <param name="postData">Data that is posted with the request</param>
        /// <returns>Task of type string of the Ext2Int service response.</returns>
        public async Task<string> RequestExtIntConversion(String queryString, String postData)
        {
            // Without a connection URL no request is sent and null is returned.
            if (String.IsNullOrEmpty(Url))
            {
                Log.Debug("HttpRuntime: FAIL to LOAD RequestTagInfo from server! The connection has invalid URL.");
                return null;
            }

            String baseUrl = GetSysParamValue(SystemInfoParamT.BaseURL);
            String url = (baseUrl.IsSet() && baseUrl.EndsWith("/")) ?
                         baseUrl + "nwbc_ext2int" :
                         baseUrl + "/nwbc_ext2int";

            // Ensures exactly one leading '?': "sap-system=X" becomes "?sap-system=X", while
            // "?sap-system=X" is kept as it is.
            if (!String.IsNullOrEmpty(queryString) && queryString[0] != '?')
                queryString = '?' + queryString;

            url = url + queryString;

            string response;
            // Sends a GET request carrying postData. The body is returned only when the call
            // succeeded and the body is non-empty; otherwise the result is null.
            using (var responseData = await WebUtil.SendHttpRequestAsync(url, this, "GET", true, postData))
            {
                response = (responseData.IsSuccessful && responseData.ContentString.IsSet()) ? responseData.ContentString : null;
            }

            return response;
        }

        /// <summary>
        /// Create Request to retrieve Tag Information
        /// The Request is sent to the Backend Service ~api/get_gui_tags4screen, NOT to a Canvas Container.
        /// This differs VERY intentionally from other APIs.
        /// </summary>
        /// <param name="screenNumber"></param>
        /// <param name="programName"></param>
        public virtual async Task<String> RequestTagInfo(string programName, string screenNumber)
        {
            String xml = null;
            // The tag service is used only on backends with runtime version 3.5.0 or later.
            Version runtime35Required = new Version("3.5.0");
            // Appending "/" writes the _url override, so this call changes Url for every later
            // caller.
            if (!String.IsNullOrEmpty(Url) && !Url.EndsWith("/")) Url = Url + "/";
            String serviceUrl = Url + "~api/get_gui_tags4screen";

            // Requires a URL, a non-KERBEROS connection and system information that reports
            // runtime 3.5.0 or later. screenNumber appears only in the warning, and the service
            // call receives null in its place.
            if (!String.IsNullOrEmpty(Url) && !Type.Equals(ConnectionType.KERBEROS) && SystemInfo != null && SystemInfo.Configuration.RuntimeVersion >= runtime35Required)
            {
                xml = await WebUtil.RequestTagInfo(programName, null, serviceUrl, this);
            }
            else
            {
                Log.Warn("Connection info is not available, requestTagInfo not possible for the Program name =[" +
                        (programName ?? "NULL") + "] and/or Screen Number =[" + (screenNumber ?? "NULL") + "].");
            }

            return xml;
        }

        /// <summary>
        /// Starts true. Only the navigation code in this assembly can change it through the
        /// internal setter.
        /// </summary>
        public bool SapMenuIsInvalid
        {
            get
            {
                return _sapMenuIsInvalid;
            }
            internal set
            {
                _sapMenuIsInvalid = value;
            }
        }

        /// <summary>
        /// Setting true switches the runtime to the sap menu and locks the role-tree option for
        /// this session. Only a false-to-true change shows the dialog. Setting false only records
        /// the value and leaves the locked options as they are.
        /// </summary>
        public bool HasOnlySapMenu
        {
            get
            {
                return _hasOnlySapMenu;
            }
            internal set
            {
                // User has changed from role menu to sap menu or vice versa
                bool userWasChanged = (value == true) && (_hasOnlySapMenu == false);

                // The change is detected before the field is overwritten. Example: old false and
                // new true gives true, while true followed by true again gives false.
                _hasOnlySapMenu = value;
                if (!value)
                    return;

                // USER has SAP Menu ONLY - that means
                // Note 1651314 - Role menu restricted to SAP Menu if no SAP Menu structures assigned to any role via PFCG
                // with value 'R' or 'X' inside of HASMENU.
                // Either user has no assigned SAP menu or 'R' is set. We want to display EVERY node regadless its definition in the role menu.
                NwbcConfiguration.Instance.SetTemporarelyPropertyAttribute(CfgEnums.UseRoleTree, CfgUtil.CustomAttributeID.Available, true);
                // These temporary attributes hold until Shutdown clears
                // TemporarelyPropertyAttributes and restores the role-tree flag from the
                // configuration.
                NwbcConfiguration.Instance.SetTemporarelyPropertyAttribute(CfgEnums.UseRoleTree, CfgUtil.CustomAttributeID.ReadOnly, true);
                // A static runtime-wide switch that GetNavigationTree reads to pick between the
                // sap menu and the role menu tree.
                HttpRuntime.UseSapMenuTreeInsteadOfRoleTree = true;

                // Shown only on the first switch to sap-menu-only, so repeated loads do not show
                // the dialog again.
                if (userWasChanged)
                {
                    String noUserMenuTitle = Translation.Get(NwbcTextID.SH_NO_USER_MENU_HEADER);
                    String noUserMenuText = Translation.Get(NwbcTextID.SH_NO_USER_MENU_TEXT);
                    HttpRuntimeUtil.ShowErrorDialog(noUserMenuTitle, noUserMenuText);
                }
            }
        }

        /// <summary>
        /// For ABAP connections, lazily loads whichever tree the runtime flag selects if it is
        /// missing. Then returns the root's children, or an empty list without a root.
        /// </summary>
        public override async Task<ICollection<Node>> GetNavigationTree()
        {
            List<Node> nodes = new List<Node>();
            if (Type.Equals(ConnectionType.ABAP))
            {
                if (Root != null && HttpRuntime.UseSapMenuTreeInsteadOfRoleTree && Root.SapMenusTree == null)
                    await Root.ReloadAndParseSapMenuTree(false);
                else if (Root != null && !HttpRuntime.UseSapMenuTreeInsteadOfRoleTree && Root.UserMenusTree == null)
                {
                    var loadingSuccessAndErrorDetails = await Root.TryToLoadAndParseNavigationTree(SystemInfo);
                    bool isOk = loadingSuccessAndErrorDetails.Key; String errorDetails = loadingSuccessAndErrorDetails.Value;
                    // A failed load is only logged. The root's current children are still
                    // returned, and may be empty.
                    if (!isOk)
                        Log.Error("Loading of navigation tree failed. Error details: " + errorDetails);
                }
            }
            if (Root == null) return nodes;

            nodes.AddRange(await Root.GetChildren());

            // An empty tree on an online connection puts a failure text into Status.Details for
            // the UI to show.
            if (nodes.Count == 0 && Status.State == ConnectionState.Online)
                Status.Details = Translation.Get(NwbcTextID.TXTID_FND_NAVIGATION_TREE_FAILED_1);
            return nodes;
        }

        /// <summary>
        /// Loaded once and cached in _menuTree. Returns null while no root exists and nothing was
        /// cached yet.
        /// </summary>
        public override async Task<IEnumerable<Node>> GetMenuTree()
        {
            if (_menuTree == null && Root != null)
                _menuTree = await Root.GetMenuEntries();
            return _menuTree;
        }

        /// <summary>
        /// Null without a root, not an empty sequence.
        /// </summary>
        public override async Task<IEnumerable<Node>> GetHelpTree()
        {
            if (Root != null)
                return await Root.GetHelpMenu();
            return null;
        }

        public override async Task<IEnumerable<Node>> GetPersonalizationTree()
        {
            if (Root != null)
                return await Root.GetPersonalizeMenu();
            return null;
        }

        /// <summary>
        /// Builds one SearchProvider per visible, enabled search-category node, keeping the menu
        /// order. Returns an empty list without a root or search menu.
        /// </summary>
        public async Task<List<SearchProvider>> GetSearchProviders()
        {
            List<SearchProvider> result = new List<SearchProvider>();
            if (Root != null)
            {
                IEnumerable<Node> searchNode = await Root.GetSearchCategoryMenu();

                if (searchNode != null)
                {
                    foreach (Node node in searchNode)
                    {
                        if (!node.IsHidden && !node.IsDisabled)
                        {
                            // Only the lowercase encoded form "%7b0%7d" is turned into the "{0}"
                            // placeholder; other spellings stay as they are.
                            string url = node.Url.Replace("%7b0%7d", "{0}");
                            SearchProvider provider = await SearchProvider.Create(node.Connection, url, true, node.CanvAppType);
                            provider.DisplayName = node.DisplayName;
                            result.Add(provider);
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The first call for an id creates and stores the Link. Later calls with the same id
        /// return that Link unchanged, whatever the other arguments are.
        /// </summary>
        public Link GetOrAddLink(String id, String displayName, String url,
                                       CanvasAppType canvAppType, NavigationNode child, String parentId)
        {
            // Return the balue if it's already existing
            if (_linkCollection.ContainsKey(id))
                return _linkCollection[id];

            // If it's not existing, create it, add it to the dictionary and return the new one
            else
            {
                Link link = new Link(id, displayName, url, canvAppType, child, null);
                _linkCollection.Add(id, link);
                return link;
            }
        }

        /// <summary>
        /// Retrieve the whitelist URL pattern from the Configuration
        /// </summary>
        public override IEnumerable<String> Whitelist
        {
            // Order of patterns: configured white-list values, then entries from the backend's
            // system information, then lines from the whitelist ini file.
            get
            {
                List<string> resultList = new List<string>();

                var cfgEntry = NwbcConfiguration.Instance.GetPropertyValues(CfgEnums.WhiteList).Values;
                if (cfgEntry != null)
                {
                    foreach (var entry in cfgEntry)
                    {
                        resultList.Add((string)entry);
                    }
                }

                SystemInfo systemInfo = SystemInfo;
                if (systemInfo != null && systemInfo.WhiteListEntries != null)
                {
                    foreach (WhiteList whitelistEntry in systemInfo.WhiteListEntries)
                    {
                        String whiteListURL = FormatWhiteListPattern(whitelistEntry);
                        if (whiteListURL != null)
                            resultList.Add(whiteListURL);
                    }
                }

                // Parse the whitelist files
                var whiteListFileId = NwbcConfiguration.Instance.GetPropertyValues(CfgEnums.WhiteListFileId);
                // With no WhiteListFileId property, sections [1] and [2] of the file are read.
                // Otherwise one pass runs per configured id, so a pattern can appear several
                // times.
                if (whiteListFileId != null)
                {
                    foreach (var whiteListEntry in whiteListFileId.Values)
                    {
                        resultList.AddRange(GetWhitelistFromFile(whiteListEntry as String));
                    }
                }
                else
                {
                    resultList.AddRange(GetWhitelistFromFile("1"));
                    resultList.AddRange(GetWhitelistFromFile("2"));
                }

                return resultList;
            }
        }

        /// <summary>
        /// Parse whitelist information from the predefined whitelist ini file
        /// </summary>
        /// <param name="whiteListId">A id of a section to retrieve the whitelist from</param>
        /// <returns>A list of whitelist uri string</returns>
        private static List<string> GetWhitelistFromFile(string whiteListId)
        {
            // Reads Whitelist.ini under the common application data folder and returns the
            // trimmed, non-empty, non-comment lines that belong to matching sections. A missing id
            // or missing file gives an empty list.
            List<string> resultList = new List<string>();

            if (String.IsNullOrEmpty(whiteListId))
            {
                Log.Warn("Given whiteListId is not set");
                return resultList;
            }

            string wlIniFilePath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
            wlIniFilePath = Path.Combine(wlIniFilePath, "SAP\\NWBC\\Whitelist");

            string wlIniFileName = wlIniFilePath + ".ini";
            if (File.Exists(wlIniFileName))
            {
                try
                {
                    Log.Verbose("Using whitelist file: ", wlIniFileName);
                    // The whole file is read first. Any exception while reading or scanning is
                    // logged, and the patterns gathered so far are returned.
                    string[] lines = File.ReadAllLines(wlIniFileName);

                    // False until a matching header is seen, so pattern lines above the first
                    // header are ignored.
                    bool matchingSection = false;

                    foreach (var rawLine in lines)
                    {
                        var line = rawLine.Trim();

                        if (line.StartsWith("["))
                        {
                            if (line.EndsWith("]"))
                            {
                                // Removes spaces just inside the brackets. Example: "[ 1 ]"
                                // becomes "[1 ]" and then "[1]".
                                while (line.Length > 1 && line[1] == ' ')
                                    line = "[" + line.Substring(2);
                                while (line.Length > 1 && line[line.Length - 2] == ' ')
                                    line = line.Substring(0, line.Length - 2) + "]";

                                // A "[*]" section applies to every id. Any other header turns
                                // collection on only when it names the requested id exactly.
                                if (line == "[*]" ||
                                    line == "[" + whiteListId + "]")
                                {
                                    Log.Verbose("Relevant block header found: ", line);
                                    matchingSection = true;
                                }
                                else
                                {
                                    Log.Verbose("Non-relevant block header found: ", line);
                                    matchingSection = false;
                                }
                            }
                            else
                            {
                                // A header without a closing bracket also ends the current
                                // section, so its lines are skipped.
                                Log.Warn("Ignoring invalid block header: ", line);
                                matchingSection = false;
                            }
                        }
                        else if (line.StartsWith(";"))
                        {
                            // Lines starting with ";" are comments inside or outside sections and
                            // never become patterns.
                            Log.Verbose("Comment found: ", line);
                        }
                        else
                        {
                            if (line.Length == 0)
                            {
                                Log.Verbose("Ignoring empty line");
                            }
                            else if (matchingSection)
                            {
                                Log.Verbose("Relevant pattern found: ", line);
                                // The pattern is stored as trimmed; no further normalization is
                                // done here.
                                resultList.Add(line);
                            }
                            else
                            {
                                Log.Verbose("Ignoring non-relevant pattern: ", line);
                            }
                        }
                    }

                }
                catch (Exception ex)
                {
                    Log.Warn(ex, "HttpConnection: GetWhitelistFromFile");
                }
            }

            return resultList;
        }

        /// <summary>
        /// When asked, appends the user's default context (if absent) and sap-client (if absent and
        /// a client is known). Independently, adds saplb with the instance name for web-dispatcher
        /// connections, except for the system-info path.
        /// </summary>
        public override void EnhanceUrl(bool addSapClientAndNwbcContext, ref string url)
        {
            if (addSapClientAndNwbcContext)
            {
                // Append nwbc context
                if (!url.Contains("sap-nwbc-context=") && SystemInfo != null && SystemInfo.UserInfo != null)
                {
                    char separator = (url.IndexOf('?') >= 0) ? '&' : '?';
                    url = url + separator + SystemInfo.UserInfo.DefaultContext;
                }
                // Append client
                if (!url.Contains("?sap-client=") &&
                    !url.Contains("&sap-client=") && !String.IsNullOrEmpty(Client))
                    URLTools.AppendParameterStringToUrl("sap-client=" + Client, ref url);
            }

            // Check if the fixed SAP loadbalancing cookie is needed.
            if (url.IsSet() && !url.Contains(HttpRuntimeUtil.SystemInfoPath) && UsesWebDispatcher &&
                GetSysParamValueT<string>(SystemInfoParamT.System_InstanceName).IsSet())
                URLTools.AppendParameterStringToUrl("saplb=" + GetSysParamValueT<string>(SystemInfoParamT.System_InstanceName), ref url);
        }


        /// <summary>
        /// Convert an entry from the SystemInfo service to a valid uri matching pattern
        /// </summary>
        /// <param name="whiteListEntry"></param>
        /// <returns>Uri matching pattern constructed from whitelist configuration</returns>
        internal static string FormatWhiteListPattern(WhiteList whiteListEntry)
        {
            // Normalizes protocol, host, port and path of a backend whitelist entry into a
            // lowercase pattern string. The footprint traces the inputs and the result.
            using (Footprint<Verbose> f = new Footprint<Verbose>(null, "protocol=", whiteListEntry.Protocol,
                                                                       " host=", whiteListEntry.Host,
                                                                       " port=", whiteListEntry.Port,
                                                                       " path=", whiteListEntry.Url))
            {
                string protocol = whiteListEntry.Protocol;

                if (!protocol.IsSet())
                {
                    // According to the documentation, empty protocol means "all protocols"
                    protocol = "*";
                }
                else
                {
                    // strip colon, if present, e.g. "http://" -> "http"
                    int colonIndex = protocol.IndexOf(":");
                    if (colonIndex >= 0)
                    {
                        protocol = protocol.Substring(0, colonIndex);
                    }
                }
                protocol = protocol.ToLowerInvariant();

                // A null host becomes empty, so the code below can call string methods on it.
                string host = whiteListEntry.Host ?? "";
                host = host.ToLowerInvariant();

                // strip trailing colon, if present
                if (host.EndsWith(":")) host = host.Substring(0, host.Length - 1);

                string port = whiteListEntry.Port;
                // An empty port means any port. "*" is kept, "0080" becomes "80" and "0" becomes
                // "*".
                if (!port.IsSet())
                {
                    // By reversed deduction of the condition statements, an empty port means any port
                    port = "*";
                }
                else if (port != "*")
                {
                    UInt16 cleanPort;
                    // UInt16 limits valid ports to 0..65535. Anything else, such as "70000" or
                    // "abc", is logged and becomes "-1" in the pattern.
                    if (UInt16.TryParse(port, out cleanPort))
                    {
                        if (cleanPort == 0)
                            port = "*";
                        else
                            port = cleanPort + "";
                    }
                    else
                    {
                        Log.Error("Ignoring whitelist entry (invalid port specified): ", whiteListEntry);
                        port = "-1";
                    }
                }

                string path = whiteListEntry.Url;
                // An empty path or a lone "/" means any path.
                if (!path.IsSet() || path == "/")
                    path = "*";
                path = path.ToLowerInvariant();

                bool isWwwRelated = (protocol == "http" || protocol == "https" || protocol == "ftp");
                // Leading slashes are stripped so that exactly one "/" separates port and path in
                // the result.
                if (isWwwRelated)
                {
                    // For protocols http, https and ftp, a path in whitelist ini file must be
                    // preceeded by exactly two slashes.
                    // A '/' at the start of the path is optional, other multiple leading '/'s are not allowed.
                    path = StripLeadingSlashes(path);
                }

                string result;
                if (isWwwRelated)
                {
                    result = protocol + "://" + // "http://"
                             host + ":" + port + // "host:80" or "host:*"
                             "/" + path;
                }
                else if (protocol == "mailto")
                {
                    // Example: host "domain" and path "user" give "mailto:user@domain". Without a
                    // host the result is "mailto:user".
                    if (host.IsSet())
                    {
                        result = protocol + ":" + path + "@" + host;
                    }
                    else
                    {
                        result = protocol + ":" + path;
                    }
                }
                else if (protocol == "file")
                {
                    // file protocol is special: "file:///..."
                    result = protocol + ":///" + path;
                    result = CanonicalizeFileUrl(result);
                }
                else if (protocol == "*")
                {
                    // any protocol: if host is specified use the http pattern, else all urls are allowed
                    if (host.IsSet())
                    {
                        // Strip leading slashes for consistency with http/https/ftp
                        path = StripLeadingSlashes(path);

                        result = protocol + "://" +
                                 host + ":" +
                                 port + "/" + path;
                    }
                    else
                    {
                        // A wildcard protocol without a host and with an empty path gives "*:*".
                        result = protocol + ":" + path;
                    }
                }
                else
                {
                    // For all other protocols ("news://xyz/ and "tel.:123") the result is just the concatenated string
                    result = protocol + ":" + path;
                }

                f.SetResult(result);
                return result;
            }
        }

        /// <summary>
        /// remove leading slashes, because a startswith(xyz) condition will be used later, none of this can match the desired entry.
        /// </summary>
        /// <param name="path">The path to strip</param>
        /// <returns>Stripped path</returns>
        private static string StripLeadingSlashes(string path)
        {
            // Removes every leading '/', e.g. "//app" becomes "app". A path of only slashes
            // becomes empty.
            while (path.StartsWith("/"))
                path = path.Substring(1);
            return path;
        }

        /// <summary>
        /// Canonicalize a "file:///..." uri string
        /// </summary>
        /// <param name="uri">The uri string to canonicalize</param>
        /// <returns>Canonicalized file string</returns>
        internal static string CanonicalizeFileUrl(string uri)
        {
            // It is important to preserve the '*' signs in the uri: .Net's uri.CanonicalizeUri() will
            // treat them as invalid and will escape them with % encoding.
            // So we replace them with something that we hope won't be in the uri, e.g. "z", "zz", "zzz"...

            string replacement = "z";
            while (uri.Contains(replacement))
            {
                replacement += "z";
            }

            try
            {
                uri = uri.Replace("*", replacement);
                // The Uri class canonicalizes the string (for example escaping and slash
                // handling). Any failure turns the result into "<invalid:" plus the exception
                // message.
                uri = new Uri(uri).AbsoluteUri;
                uri = uri.Replace(replacement, "*");
            }
            catch (Exception e)
            {
                uri = "<invalid:" + e.Message + ">";
            }

            // The whole result is lowercased, the error form included.
            return uri.ToLowerInvariant();
        }

        public override bool CreatedByAdmin
        {
            get
            {
                // A connection counts as created by an admin when its GUID exists in the global
                // landscape.
                return LandscapeGlobal.Instance.GetServiceById(LandscapeService.GUID) != null;
            }
        }

        /// <summary>
        /// Bundles the parsed RESOLVE_NAVIGATION answer with the node found for its node id.
        /// </summary>
        public struct ResolutionResult
        {
            public String ResolvedUrl;
            public CanvasAppType NodeType;
            public LsapiNavMode Mode;
            public String NodeId;
            public Node FoundNode;

            public ResolutionResult(String resolvedUrl, CanvasAppType nodeType, LsapiNavMode mode, String nodeId, Node foundNode)
            {
                this.ResolvedUrl = resolvedUrl;
                this.NodeType = nodeType;
                this.Mode = mode;
                this.NodeId = nodeId;
                this.FoundNode = foundNode;
            }
        }

        /// <summary>
        /// Create Runtime dependant RESOLVE_NAVIGATION request to resolve SAP legacy URL.
        /// </summary>
        /// <param name="sapNwbcUrl">the source URL as passed to NWBC</param>
        /// <returns>Task with the result of the request to the RESOLVE_NAVIGATION service.</returns>
        public async Task<ResolutionResult> ResolveNwbcUrl(SapNwbcUrl sapNwbcUrl)
        {
            // Sends the complete source URL to the backend's RESOLVE_NAVIGATION service and parses
            // the answer through the root. Throws NwbcException when there is no URL or no usable
            // response.
            using (Footprint f = new Footprint())
            {
                if (!this.Url.IsSet())
                {
                    throw new NwbcException("HttpRuntime: FAIL to ResolveNWBC URL from server! The connection has invalid URL.");
                }

                // Appending "/" writes the _url override, as in RequestTagInfo.
                if (!this.Url.EndsWith("/")) Url = Url + "/";
                String url = this.Url + "~api/RESOLVE_NAVIGATION?append_query_parms_to_url=X";

                if (!string.IsNullOrEmpty(sapNwbcUrl.CompleteUrl))
                {
                    url += "&source=";
                    // The source URL is URL-encoded because it travels as a query parameter.
                    // append_query_parms_to_url=X is always sent.
                    url += ConvertUtils.UrlEncode(sapNwbcUrl.CompleteUrl);
                }

                using (var responseData = await WebUtil.SendHttpRequestAsync(url, this, "GET", true))
                {
                    string sResponse = responseData.ContentString;
                    if (responseData.IsSuccessful && sResponse.IsSet())
                    {
                        String resolvedUrl = null;
                        CanvasAppType nodeType = CanvasAppType.WebUrl;
                        LsapiNavMode mode = LsapiNavMode.NEW_WINDOW; // default from API description
                        String nodeId = null;

                        Root.ParseResolveNavigationResult(sResponse, out resolvedUrl, out nodeType, out mode, out nodeId);

                        // FoundNode is null when the node id is not in the loaded tree or no root
                        // exists.
                        Node foundNode = await FindNode(nodeId);

                        f.SetResult("url=" + resolvedUrl + " nodeType=" + nodeType + " mode=" + mode + " nodeId=" + nodeId);

                        return new ResolutionResult(resolvedUrl, nodeType, mode, nodeId, foundNode);
                    }

                    // Reached on a failed call or an empty body; the message carries both body and
                    // status code.
                    throw new NwbcException("HttpRuntime: FAIL to ResolveNWBC URL from server! The response is [" + sResponse + "] with " + responseData.StatusCode + " status.");
                }
            }
        }

        /// <summary>
        /// Only a NavTargetResolvingRequest with an empty target is rejected here. Every other
        /// request is passed on to the root.
        /// </summary>
        public async Task<bool> ResolveAndNavigate(NavigationResolvingRequest resolvingRequestData)
        {
            NavTargetResolvingRequest request = resolvingRequestData as NavTargetResolvingRequest;
            if (request != null && !request.NavigationTarget.IsSet())
            {
                // If target is equal null, there is nothing to resolve
                Log.Verbose("Resolving for navigation is not possible because target is equal null");
                return false;
            }

            return await Root.ResolveAndNavigate(resolvingRequestData);
        }

        public async Task<NavigationContext> Resolve(NavigationContext context)
        {
            using (new Footprint())
            {
                // Builds a STANDARD-mode request from the node's URL, the context's post body and
                // its title. All other fields stay null.
                var requestData = new NavTargetResolvingRequest(
                                        context.Node.Url, // navigationTarget:
                                        LsapiNavMode.STANDARD, // navigationMode:
                                        context, // navigationContext:
                                        null, // bookmarkUrl:
                                        context.Postbody, // postbody:
                                        null, // backendId:
                                        null, // callingSession:
                                        context.Title, // tabTitle:
                                        null, // navigationTitle:
                                        null, // groupId:
                                        null, // preferedProviderId:
                                        null, // resourceURL:
                                        null // windowId:
                                   );

                // Targets whose prefix does not need resolving return null. Callers then use the
                // context as it is.
                if (!await ResolvingNeeded(requestData, context.Node.CanvAppType))
                    return null;

                return await Root.Resolve(context, requestData);
            }
        }

        /// <summary>
        /// Request logon ticket
        /// </summary>
        /// <param name="sgUrl">sapgui url</param>
        /// <param name="client">client</param>
        /// <param name="system">system alias</param>
        /// <returns>SAPGUI logon ticket</returns>
        public async Task<KeyValuePair<LogonTicketType, SecureString>> GetSapguiLogonTicket(SapguiUrl sgUrl, string client, string system)
        {
            // Returns None at once for a host already known to support neither a MYSAPSSO2 cookie
            // nor a reentrance ticket. Otherwise asks for a ticket, allowing one extra login.
            HostData hostData = _hostDataList.Find(sgUrl);
            if (hostData != null && !hostData.MatchingLogonTicketInCookieStore && !hostData.SupportsReentranceTicket)
            {
                return new KeyValuePair<LogonTicketType, SecureString>(LogonTicketType.None, null);
            }

            var result = await GetSapguiLogonTicketInternal(sgUrl, client, system, true);

            // Host data is recorded only on the first request for a host. A cancelled login dialog
            // records nothing, so the next request tries again.
            if (hostData == null && result.Key != LogonTicketType.LogonUiDialogCancelled)
                RememberHostData(sgUrl, result.Key);

            return result;
        }

        /// <summary>
        /// Remember host data.
        /// This is done to avoid ticket requests that we know are not possible.
        /// </summary>
        /// <param name="sgUrl">sapgui url</param>
        /// <param name="result">result from ticket request to a host</param>
        private void RememberHostData(SapguiUrl sgUrl, LogonTicketType result)
        {
            // Example: a MYSAPSSO2 result sets only the cookie flag, and AbapLogonTicket sets only
            // the reentrance flag. None leaves both false, so later requests for that host return
            // None without a network call.
            Log.Debug("========== New host data ==========");

            HostData newItem = _hostDataList.AddNew(sgUrl);
            newItem.MatchingLogonTicketInCookieStore = (result == LogonTicketType.MYSAPSSO2);
            newItem.SupportsReentranceTicket = (result == LogonTicketType.AbapLogonTicket);

            Log.Debug(newItem);
            Log.Debug("===================================");
        }

        /// <summary>
        /// Outcome of asking the ticket issuer: the backend type does not qualify, a ticket came
        /// back, a login is needed first, or the issuer did not answer.
        /// </summary>
        enum AbapGetAssertionTicketResult
        {
            None,
            TicketReturned,
            LogonNeeded,
            NwbcTicketIssuerNotAvailable
        }

        /// <summary>
        /// Internal implementation to request logon ticket
        /// </summary>
        /// <param name="sgUrl">sapgui url</param>
        /// <param name="client">client</param>
        /// <param name="system">system alias</param>
        /// <param name="withLoginIfNeeded">Should a login should be performed in case we need to get an ABAP reentrance ticket</param>
        /// <returns>SAPGUI logon ticket</returns>
        private async Task<KeyValuePair<LogonTicketType, SecureString>> GetSapguiLogonTicketInternal(SapguiUrl sgUrl, string client, string system, bool withLoginIfNeeded)
        {
            // Tries a MYSAPSSO2 cookie for the sapgui URL first. For ABAP and FIORI connections it
            // then asks the ticket issuer, logging in once if needed. Everything else yields None.
            string url = sgUrl.Url;
            Log.Verbose("URL = " + url);

            // A cookie already in the store is returned without any network call.
            SecureString ticket = GetSso2Cookie(url);

            if (ticket != null)
            {
                Log.Verbose("SSO2 Cookie found. Return LogonTicketType.MYSAPSSO2");
                return new KeyValuePair<LogonTicketType, SecureString>(LogonTicketType.MYSAPSSO2, ticket);
            }

            if (Type == ConnectionType.ABAP || Type == ConnectionType.FIORI)
            {
                Uri uriApp = new Uri(url);
                Uri uriBase = new Uri(uriApp.Scheme + Uri.SchemeDelimiter + uriApp.Host + ":" + uriApp.Port + "/sap/bc/nwbc/");

                try
                {
                    if ((SystemInfo != null && SystemInfo.Configuration != null && SystemInfo.Configuration.FullHost.IsSet()) ||
                         SystemInfo.Configuration.FullBaseUrl.IsSet())
                    {
                        //
                        // When to use the BaseUrl?
                        //
                        // - If sapgui url and system host are identical, then use the systems FullBaseUrl.
                        // - If sapgui url host and system host are different the always use the sapgui host.
                        // 
                        Uri uriSystemInfo = new Uri(SystemInfo.Configuration.FullHost);
                        Log.Verbose("uriApp.Host = " + uriApp.Host + "; System.FullHost = " + uriSystemInfo.Host);

                        // When the sapgui host equals the backend's host (compared
                        // case-insensitively), the backend's FullBaseUrl replaces the default
                        // base. Otherwise the sapgui host is kept.
                        if (string.Equals(uriApp.Host, uriSystemInfo.Host, StringComparison.CurrentCultureIgnoreCase))
                        {
                            Log.Verbose("uriApp.Host is equal to System.FullHost. Use fullbase url to gather reentrance ticket");
                            uriBase = new Uri(SystemInfo.Configuration.FullBaseUrl);
                        }
                        else
                        {
                            Log.Verbose("uriApp.Host are not equal to System.FullHost. Remote scenario - use sapgui url host to gather reentrance ticket ?");
                        }
                    }
                    else
                    {
                        Log.Verbose("System.FullHost and system.FullBaseUrl are not set. Remote or FLP scenario - use sapgui url host to gather reentrance ticket ?");
                    }
                }
                catch (Exception)
                {
                    // Any exception while reading system information or building URIs keeps the
                    // default base built from the sapgui URL.
                    Log.Verbose("SystemInfo is not set. Remote or FLP scenario - use sapgui url host to gather reentrance ticket ?");
                }

                Log.Verbose("Try to get a reentrance ticket from: " + uriBase);
                KeyValuePair<AbapGetAssertionTicketResult, SecureString> result = await AbapGetReentranceTicket(uriBase, client);
                Log.Verbose("AbapGetAssertionTicketResult: " + result.Key);

                // result.Value could be null, maybe result.Key has information ...
                if (withLoginIfNeeded && result.Key == AbapGetAssertionTicketResult.LogonNeeded)
                {
                    Log.Verbose("Show logon screen to get cookies");
                    LogonState state = LogonSecondarySystem(uriBase, client, system);

                    if (state == LogonState.Success)
                    {
                        return await GetSapguiLogonTicketInternal(sgUrl, client, system, false);
                    }
                    else
                    {
                        // A login that does not end in Success reports LogonUiDialogCancelled,
                        // which GetSapguiLogonTicket does not record as host data.
                        return new KeyValuePair<LogonTicketType, SecureString>(LogonTicketType.LogonUiDialogCancelled, null);
                    }
                }

                // A ticket from the issuer is reported as AbapLogonTicket. Every other outcome
                // falls through to None.
                if (result.Value.IsSet())
                    return new KeyValuePair<LogonTicketType, SecureString>(LogonTicketType.AbapLogonTicket, result.Value);
            }

            return new KeyValuePair<LogonTicketType, SecureString>(LogonTicketType.None, null);
        }

        /// <summary>
        /// Look for a SSO2 cookie in the cookie container.
        /// </summary>
        /// <param name="url">base url</param>
        /// <returns>SSO2 cookie, if it is found. null otherwise.</returns>
        public SecureString GetSso2Cookie(string url)
        {
            // Returns the value of the first MYSAPSSO2 cookie for the URL as a SecureString, or
            // null when there is none.
            IEnumerable<Cookie> sso2Cookies = GetCookies(url, "MYSAPSSO2");
            if (sso2Cookies != null)
            {
                foreach (Cookie cookie in sso2Cookies)
                {
                    return cookie.Value.AsSecureString();
                }
            }
            return null;
        }

        /// <summary>
        /// Ask ABAP for a reentrance ticket.
        /// The format is 30 chars which represent the base64 encoding of an array of 20 bytes that contain the ticket.
        /// </summary>
        /// <param name="uriBase">base url</param>
        /// <param name="client">client</param>
        /// <returns>a SSO2 ticket (30 chars)</returns>
        private async Task<KeyValuePair<AbapGetAssertionTicketResult, SecureString>> AbapGetReentranceTicket(Uri uriBase, string client)
        {
            // Only ABAP and FIORI connections query the ticket issuer; every other type gets None
            // with no request.
            if (Type != ConnectionType.ABAP && Type != ConnectionType.FIORI)
            {
                // Backend is PORTAL, ERP etc. Not ABAP
                return new KeyValuePair<AbapGetAssertionTicketResult, SecureString>(AbapGetAssertionTicketResult.None, null);
            }

            // The client is inserted as given, without escaping. The runtime version parameter is
            // fixed.
            String suffix = "TicketIssuer?required_abap_runtime_version=3.1.0&sap-client=" + client;
            // AddNwbcContext modifies suffix through ref, adding this connection's context.
            URLTools.AddNwbcContext(ref suffix, this);
            // Joined with exactly one "/", also when the system's full base URL has no trailing
            // "/": "…/sap/bc/nwbc/TicketIssuer?…".
            Uri uriTicket = new Uri(uriBase.ToString().TrimEnd('/') + "/" + suffix);

            string sResponse;
            // The status code is not checked. Any non-empty body is parsed as a ticket issuer
            // response.
            using (var responseData = await WebUtil.SendHttpRequestAsync(uriTicket.ToString(), this, "GET", false))
            {
                sResponse = responseData.ContentString;
            }

            if (sResponse.IsSet())
            {
                TicketIssuerResponse response = TicketIssuerResponse.Parse(sResponse);
                SecureString ticket = response.ReentranceTicket;

                if (ticket.IsSet())
                {
                    return new KeyValuePair<AbapGetAssertionTicketResult, SecureString>(AbapGetAssertionTicketResult.TicketReturned, ticket);
                }
                // A body without a ticket is taken as "login needed". An empty body means the
                // issuer is not available.
                return new KeyValuePair<AbapGetAssertionTicketResult, SecureString>(AbapGetAssertionTicketResult.LogonNeeded, null);
            }
            return new KeyValuePair<AbapGetAssertionTicketResult, SecureString>(AbapGetAssertionTicketResult.NwbcTicketIssuerNotAvailable, null);
        }
        #region HttpConnection SHUT DOWN

        /// <summary>
        /// Logs off in the backend and clears the root (online only), removes this connection's
        /// subconnections, runs the base shutdown and invalidates cookies. It then undoes the
        /// temporary configuration and saves the landscape if it changed.
        /// </summary>
        public override void Shutdown()
        {
            // logoff in backend
            if (this.Root != null && this.Status.State == ConnectionState.Online)
            {
                // Logoff first, then clearing the tree, while the session cookies still exist;
                // they are invalidated only after the base shutdown.
                this.Root.Shutdown();
                Root.Clear();
            }

            // Runs before base.Shutdown, while LandscapeService is still available for the GUID
            // comparison.
            RemoveDeprecatedSubConnections();

            base.Shutdown();

            BcUtility.InvalidateAllCookies(this);

            // Clears the temporary attributes that HasOnlySapMenu set, unlocking the role-tree
            // option.
            if (NwbcConfiguration.Instance.TemporarelyPropertyAttributes != null)
                NwbcConfiguration.Instance.TemporarelyPropertyAttributes.Clear();

            // Restores the runtime's tree choice from the configuration. It stays unchanged when
            // the property has no value.
            Object value = NwbcConfiguration.Instance.GetSinglePropertyValue(CfgEnums.UseRoleTree, false);
            if (value != null)
                HttpRuntime.UseSapMenuTreeInsteadOfRoleTree = (bool)value;

            // The landscape is written only when something marked it as changed.
            if (Landscape.Instance.HasToBeSaved)
                Landscape.Instance.Save();
        }

        /// <summary>
        /// Removes every subconnection whose parent GUID equals this connection's landscape GUID.
        /// Failures are logged.
        /// </summary>
        internal void RemoveDeprecatedSubConnections()
        {
            try
            {
                // Iterates from the end so that RemoveAt does not shift entries not yet visited.
                // Example: with matches at 1 and 2, index 2 is removed first and then index 1.
                for (int i = Runtime.SubConnections.Count - 1; i > -1; i--)
                {
                    if (Runtime.SubConnections[i].ParentLandscapeServiceGuid.Equals(LandscapeService.GUID))
                        Runtime.SubConnections.RemoveAt(i);
                }
            }
            catch (Exception e)
            {
                Log.Warn("Not possible to remove sub connections from " + Name, e.ToString());
            }
        }

        #endregion


        /// <summary>
        /// If it is true, proceed fetching the valid sap menu in only one instance and in asynchron way.
        /// Put it equal to false, if asynchron execution is not be supported.
        /// </summary>
        private bool _requestValidSapMenuAsynchron = true;
        /// <summary>
        /// Defaults to true. Callers can set false where asynchronous fetching of the valid sap
        /// menu cannot be used.
        /// </summary>
        public bool RequestValidSapMenuAsynchron
        {
            get { return _requestValidSapMenuAsynchron; }
            set { _requestValidSapMenuAsynchron = value; }
        }

        /// <summary>
        /// Set once in the constructor; exposed read-only through Esid.
        /// </summary>
        private string _esid;

        /// <summary>
        /// Do complete reinit of system info and navigation tree.
        /// </summary>
        public void ResetSystemInfo()
        {
            // Clears only the system information. The next InitializeRootAndLoadNavigationTree
            // call fetches it again before loading the tree.
            SystemInfo = null;
        }

        public void ReloadNavigationTree()
        {
            // Fire and forget on the thread pool; the caller is not told when the reload ends or
            // whether it failed.
            Task.Run(async () =>
            {
                // Recalculate the hash value of role keys to cause a new request of 'getnavigationtrees'
                SystemInfo.UserInfo.RolesKey += "$";

                // The old tree is cleared before InitializeRootAndLoadNavigationTree replaces the
                // root with a new one.
                if (_root != null)
                    _root.Clear();

                // System information is kept, so only the navigation tree is requested again.
                await InitializeRootAndLoadNavigationTree();

                // The content-changed event fires after the reload whatever its result, so views
                // refresh even when loading failed.
                Runtime.GetFoundationEvents().EvContentChanged();
            });
        }

        /// <summary>
        /// Explicit credentials win over the landscape entry's in GetProxyCredentials, until
        /// ClearAll resets them.
        /// </summary>
        public override void SetProxyCredentials(string user, SecureString password)
        {
            _proxyUser = user;
            _proxyPassword = password;
        }

        public override void GetProxyCredentials(out string user, out SecureString password)
        {
            // Looks the entry up by GUID in Landscape.Instance. Only an Nwbc entry can supply
            // proxy data.
            var service = Landscape.Instance.GetServiceById(LandscapeService.GUID) as LandscapeServiceNwbc;

            // Each missing value is taken from the landscape entry and cached in the field, so
            // later calls reuse it.
            if (String.IsNullOrEmpty(_proxyUser))
            {
                if (service != null)
                    _proxyUser = service.ProxyUser;
            }
            if (!_proxyPassword.IsSet())
            {
                if (service != null)
                    _proxyPassword = service.ProxyPassword;
            }

            user = _proxyUser;
            password = _proxyPassword;
        }

        public async Task<bool> ResolvingNeeded(NavTargetResolvingRequest requestData, CanvasAppType type)
        {
            // Navigation-specific prefixes always need resolving. http and https need it only for
            // EpFlp transaction-view targets or Iview URLs (QueryWebDynpro nodes excepted). Any
            // other prefix does not.
            String prefix = await HttpRuntimeUtil.GetPrefix(requestData);
            switch (prefix)
            {
                case "ls-navigation":
                case "obn":
                case "pcd":
                case "roles":
                case "ls-obn":
                case "ls-ibn":
                case "ls-tr":
                case "sap-lpd":
                    return true;
                case "https":
                case "http":
                    if (requestData.NavigationTarget.Contains(RuntimeUtil.EpFlpTransactionViewPrefix))
                        return true;
                    if (requestData.NavigationTarget != null)
                        if ((type != CanvasAppType.QueryWebDynpro && HttpRuntimeUtil.GetAppTypeForUrl(requestData.NavigationTarget, this) == AppType.Iview)
                            || requestData.NavigationTarget.Contains(RuntimeUtil.EpFlpTransactionViewPrefix))
                            return true;
                    break;
            }

            return false;
        }

        public string Esid { get { return _esid; } }

        /// <summary>
        /// Helper to get a value from SystemInfo
        /// </summary>
        /// <param name="param">the param you would like to have the value for</param>
        /// <returns>The value of the param you requested. Null if the value can not be found.</returns>
        public override String GetSysParamValue(SystemInfoParamT param)
        {
            // Values that are not strings, such as booleans or numbers, come back as null. Use
            // GetSysParamValueT or GetSysParamValueAsBool for those.
            Object result = GetSysParamValueInternal(param);
            return (result as String);
        }

        public override T GetSysParamValueT<T>(SystemInfoParamT param)
        {
            Object sval = GetSysParamValueInternal(param);
            // A missing value gives default(T), e.g. 0 for int or null for string.
            if (sval == null) return default(T);

            T result;
            try
            {
                // Convert.ChangeType converts, e.g., the Port string "443" into int 443. Failures
                // are logged and give default(T).
                result = (T)Convert.ChangeType(sval, typeof(T));
            }
            catch (Exception e)
            {
                Log.LogException(e, "Converting system param does not work as expected");
                result = default(T);
            }
            return result;
        }

        /// <summary>
        /// The enterprise search provider node, if known; EsProviderPath takes its path from this
        /// node's URL.
        /// </summary>
        internal NavigationNode EsProvider { get; set; }

        internal string EsProviderPath
        {
            get
            {
                string path = "/sap/es/search";

                if (EsProvider == null)
                    return path;

                Uri uriResourceUrl = new Uri(this.EsProvider.Url);
                return uriResourceUrl.AbsolutePath.IsSet() ? uriResourceUrl.AbsolutePath : path;
            }
        }

        /// <summary>
        /// Maps each parameter to its source, mostly SystemInfo through null-conditional reads, so
        /// missing parts give null. Any exception, including an unknown parameter, is logged and
        /// null is returned.
        /// </summary>
        private Object GetSysParamValueInternal(SystemInfoParamT param)
        {
            Object value = null;
            try
            {
                // FullHost is read once and shared by the Host, HostName, Port, Scheme and
                // trouble-shooting cases.
                String host = SystemInfo?.Configuration?.FullHost;

                switch (param)
                {
                    case SystemInfoParamT.SystemID:
                        value = SystemId;
                        break;
                    case SystemInfoParamT.System_Host:
                        value = SystemInfo?.Configuration?.System?.host;
                        break;
                    case SystemInfoParamT.System_Type:
                        value = SystemInfo?.Configuration?.System?.type;
                        break;
                    case SystemInfoParamT.System_Repository:
                        value = SystemInfo?.Configuration?.System?.repository;
                        break;
                    case SystemInfoParamT.System_Instance:
                        value = SystemInfo?.Configuration?.System?.instance;
                        break;
                    case SystemInfoParamT.System_InstanceName:
                        value = SystemInfo?.Configuration?.System?.instance_name;
                        break;
                    case SystemInfoParamT.System_Service:
                        value = SystemInfo?.Configuration?.System?.service;
                        break;
                    case SystemInfoParamT.System_Release:
                        value = SystemInfo?.Configuration?.System?.release;
                        break;
                    case SystemInfoParamT.System_ReleaseBasis:
                        value = SystemInfo?.Configuration?.System?.release_basis;
                        break;
                    case SystemInfoParamT.System_Runtime_Version:
                        Version version = SystemInfo?.Configuration?.RuntimeVersion;
                        value = version != null ? version.ToString() : null;
                        break;
                    case SystemInfoParamT.System_Business_Line:
                        value = SystemInfo?.Configuration?.BusinessLine;
                        break;
                    case SystemInfoParamT.System_Install_Dir:
                        value = SystemInfo?.Configuration?.InstallDir;
                        break;
                    case SystemInfoParamT.System_Branding_Image:
                        value = SystemInfo?.Configuration?.BrandingImage;
                        break;
                    case SystemInfoParamT.System_Branding_URL:
                        value = SystemInfo?.Configuration?.BrandingUrl;
                        break;
                    case SystemInfoParamT.System_Trouble_Shooting_URL:
                        String troubleshootingUrl = SystemInfo?.Configuration?.System?.trouble_shooting_url;
                        // A relative trouble-shooting URL is prefixed with FullHost. URLs starting
                        // with "http" in any case are kept as they are.
                        if (troubleshootingUrl != null && !troubleshootingUrl.ToLowerInvariant().StartsWith("http"))
                        {
                            troubleshootingUrl = host + troubleshootingUrl;
                        }
                        value = troubleshootingUrl;
                        break;
                    case SystemInfoParamT.System_WebGUIPath:
                        value = SystemInfo?.Configuration?.System?.webgui_path;
                        break;
                    case SystemInfoParamT.BaseURL:
                        // For temporary landscape entries the connection Url serves as base URL;
                        // otherwise it is the backend's FullBaseUrl.
                        value = LandscapeService.IsTemporary ? Url : SystemInfo?.Configuration?.FullBaseUrl;
                        break;
                    case SystemInfoParamT.RelativeBaseURLPath:
                        value = SystemInfo?.Configuration?.BaseUrl;
                        break;
                    case SystemInfoParamT.Host:
                        value = host;
                        break;
                    case SystemInfoParamT.HostName:
                        // Without a host the value stays null. A host that cannot be parsed
                        // throws, is logged below, and also gives null.
                        if (!host.IsSet())
                        {
                            break;
                        }
                        var uri = new Uri(host);
                        value = uri.Host;
                        break;
                    case SystemInfoParamT.Theme:
                        value = SystemInfo?.Configuration?.System?.theme_attributes;
                        break;
                    case SystemInfoParamT.CurrentTheme:
                        value = SystemInfo?.UserInfo?.Theme;
                        break;
                    case SystemInfoParamT.UseThemes:
                        value = this.SystemInfo?.Configuration?.UseThemes;
                        break;
                    case SystemInfoParamT.CSSUrl:
                        value = SystemInfo?.Configuration?.CssUrl;
                        break;
                    case SystemInfoParamT.Port:
                        if (!host.IsSet())
                        {
                            break;
                        }

                        var uriForPort = new Uri(host);
                        // Uri fills in the scheme's default port when none is written, e.g. 443
                        // for https. The value is returned as a string.
                        value = uriForPort.Port + "";
                        break;
                    case SystemInfoParamT.Scheme:
                        if (!host.IsSet())
                        {
                            break;
                        }

                        var uriForScheme = new Uri(host);
                        value = uriForScheme.Scheme;
                        break;
                    case SystemInfoParamT.LastModified:
                        value = SystemInfo?.Configuration?.SystemAliasLastModified;
                        break;
                    case SystemInfoParamT.UserInfo_IsAccessibilityMode:
                        value = this.SystemInfo?.UserInfo?.IsAccessibilityMode;
                        break;
                    case SystemInfoParamT.UserInfo_IsRTL:
                        value = this.SystemInfo?.UserInfo?.IsRtl;
                        break;
                    case SystemInfoParamT.Language:
                        // "EN" only when there is no system information at all. With system
                        // information but no user language the value is null.
                        value = SystemInfo != null ? this.SystemInfo?.UserInfo?.Language : "EN";
                        break;
                    case SystemInfoParamT.Client:
                        value = this.SystemInfo?.UserInfo?.Client;
                        break;
                    case SystemInfoParamT.LogonUser:
                        // An empty string when system information is missing, null when only the
                        // user information or user is missing.
                        value = this.SystemInfo != null ? this.SystemInfo?.UserInfo?.User : "";
                        break;
                    case SystemInfoParamT.Surname:
                        value = this.SystemInfo?.UserInfo?.SurName;
                        break;
                    case SystemInfoParamT.FullName:
                        value = this.SystemInfo?.UserInfo?.FullName;
                        break;
                    case SystemInfoParamT.Email:
                        value = this.SystemInfo?.UserInfo?.Email;
                        break;
                    case SystemInfoParamT.AssociatedAppsService:
                        value = this.SystemInfo?.Configuration?.AssociatedAppsService;
                        break;
                    case SystemInfoParamT.GetThemes:
                        value = this.SystemInfo?.Configuration?.GetThemes;
                        break;
                    case SystemInfoParamT.ResolveSystemAlias:
                        value = this.SystemInfo?.Configuration?.ResolveSystemAlias;
                        break;
                    case SystemInfoParamT.LogOffUrl:
                        value = this.SystemInfo?.Configuration?.LogOffUrl;
                        break;
                    case SystemInfoParamT.URLPrefix:
                        value = this.SystemInfo?.URLPrefix;
                        break;
                    case SystemInfoParamT.CockpitTitle:
                        value = this.SystemInfo?.Configuration?.CockpitTitle;
                        break;
                    case SystemInfoParamT.AssosiatedLinksService:
                        value = this.SystemInfo?.Configuration?.AssociatedLinksService;
                        break;
                    case SystemInfoParamT.GetQueriedApplications:
                        value = this.SystemInfo?.Configuration?.GetQueriedApplications;
                        break;
                    case SystemInfoParamT.DefaultContext:
                        value = this.SystemInfo?.UserInfo?.DefaultContext;
                        break;
                    case SystemInfoParamT.DefaultContextOrigin:
                        value = this.SystemInfo?.UserInfo?.DefaultContextOrigin;
                        break;
                    case SystemInfoParamT.WelcomeMessage:
                        value = this.SystemInfo?.UserInfo?.WelcomeMessage;
                        break;
                    case SystemInfoParamT.RolesTimestamp:
                        value = this.SystemInfo?.UserInfo?.RolesTimeStamp;
                        break;
                    case SystemInfoParamT.RolesKey:
                        value = this.SystemInfo?.UserInfo?.RolesKey;
                        break;
                    case SystemInfoParamT.Charset:
                        value = this.SystemInfo?.UserInfo?.Charset;
                        break;
                    case SystemInfoParamT.TimeZone:
                        value = this.SystemInfo?.UserInfo?.TimeZone;
                        break;
                    case SystemInfoParamT.DateFormat:
                        value = this.SystemInfo?.UserInfo?.DateFormat;
                        break;
                    case SystemInfoParamT.TimeFormat:
                        value = this.SystemInfo?.UserInfo?.TimeFormat;
                        break;
                    case SystemInfoParamT.DecimalNotation:
                        value = this.SystemInfo?.UserInfo?.DecimalNotation;
                        break;
                    case SystemInfoParamT.SapMenuKey:
                        value = this.SystemInfo?.UserInfo?.SapMenuKey;
                        break;
                    case SystemInfoParamT.SapMenuId:
                        value = this.SystemInfo?.UserInfo?.SapMenuName;
                        break;
                    case SystemInfoParamT.SapMenuTimeStamp:
                        value = this.SystemInfo?.UserInfo?.SapMenuTimeStamp;
                        break;
                    case SystemInfoParamT.FavoritesMenuKey:
                        value = this.SystemInfo?.UserInfo?.FavoritesMenuKey;
                        break;
                    case SystemInfoParamT.FavoritesTimestamp:
                        value = this.SystemInfo?.UserInfo?.FavoritesTimeStamp;
                        break;
                    case SystemInfoParamT.ShowTransactionCodes:
                        value = this.SystemInfo?.UserInfo?.ShowTransactionCodes;
                        break;
                    case SystemInfoParamT.LanguageBcp:
                        value = this.SystemInfo?.UserInfo?.LanguageBcp;
                        break;
                    case SystemInfoParamT.MaxAltModes:
                        value = this.SystemInfo?.Configuration?.MaxAltModes;
                        break;
                    default:
                        // Caught by the handler below, so an unknown parameter ends as a logged
                        // warning and a null result.
                        throw new ArgumentOutOfRangeException("Unknown SysParamT: " + param);
                }
            }
            catch (Exception e)
            {
                Log.Warn(e, "Not possible to provide value for parameter: " + param);
            }

            return value;
        }

        public override bool GetSysParamValueAsBool(SystemInfoParamT param)
        {
            Object result = GetSysParamValueInternal(param);
            // Only a boxed bool can yield true. Strings such as "true" and missing values give
            // false.
            return (result as bool?).GetValueOrDefault();
        }

        /// <summary>
        /// Drops system information, root, menu cache, proxy credentials and URL override, and sets
        /// the client override to "". For a FioriConnection it also drops its subconnection. Status
        /// and _esid are left as they are.
        /// </summary>
        public override void ClearAll()
        {
            this.SystemInfo = null;
            _root = null;
            _client = "";
            _menuTree = null;
            _proxyPassword = null;
            _proxyUser = null;
            _url = null;
            if (this is FioriConnection)
                ((FioriConnection)this).SubConnection = null;

        }

        public override string[] BaseUrlPrefixes
        {
            get
            {
                // Combines three sources in this order: configured prefixes, the backend's
                // relative BaseUrl, then the base class prefixes. Example: two configured, one
                // backend and one base prefix give an array of four.
                string[] baseUrlPrefixesInSapname = (string[])NwbcConfiguration.Instance.GetSinglePropertyValue(CfgEnums.BaseUrlPrefixes, true);
                string[] extBaseUrlPrefixes = null;

                if (SystemInfo != null && SystemInfo.Configuration != null && SystemInfo.Configuration.BaseUrl.IsSet())
                    extBaseUrlPrefixes = new string[] { SystemInfo.Configuration.BaseUrl };

                string[] basePrefixes = base.BaseUrlPrefixes;

                // Missing sources add zero, so with no prefixes at all an empty array is returned,
                // not null.
                int size = (baseUrlPrefixesInSapname != null ? baseUrlPrefixesInSapname.Length : 0) +
                    (extBaseUrlPrefixes != null ? extBaseUrlPrefixes.Length : 0) +
                    (basePrefixes != null ? basePrefixes.Length : 0);

                string[] combined = new string[size];

                int offset = 0;
                if (baseUrlPrefixesInSapname != null && baseUrlPrefixesInSapname.Length > 0)
                {
                    baseUrlPrefixesInSapname.CopyTo(combined, offset);
                    // Assignment rather than addition is enough because offset is still zero at
                    // this point.
                    offset = baseUrlPrefixesInSapname.Length;
                }

                if (extBaseUrlPrefixes != null && extBaseUrlPrefixes.Length > 0)
                {
                    extBaseUrlPrefixes.CopyTo(combined, offset);
                    offset += extBaseUrlPrefixes.Length;
                }

                if (basePrefixes != null && basePrefixes.Length > 0)
                    basePrefixes.CopyTo(combined, offset);

                return combined;
            }
        }
    }
}
