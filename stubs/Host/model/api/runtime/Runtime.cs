// Stand-in for the host program's API (namespace com.sap.nw.nwbc.model.api.runtime): only what src/ uses.
using System;
using System.Threading;
using com.sap.nw.nwbc.extension_api.datacontext;
using com.sap.nw.nwbc.model.api.datacontext;
using com.sap.nw.nwbc.model.api.windowexternal;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security;
using System.Threading.Tasks;
using com.sap.nw.nwbc.config.ServiceLandscape;

namespace com.sap.nw.nwbc.model.api.runtime
{
    public abstract class Runtime
    {
        public abstract String Name { get; }
        public abstract Connection ActivePrimaryConnection();
        public abstract List<Connection> Connections { get; }
        public abstract List<Connection> SubConnections { get; }
        public abstract List<Connection> LoadConnections();
        public abstract ISessionContextEvents GetSessionContextEvents();
        public abstract IRuntimeEvents GetFoundationEvents();
    }
    public abstract class Connection
    {
        private ConnectionStatus _status = ConnectionStatus.Default(ConnectionState.Unset);
        private readonly CookieContainer _cookies = new CookieContainer();

        public virtual String Name { get { return LandscapeService != null ? LandscapeService.Name : null; } }
        public virtual ConnectionType Type { get; set; }
        public virtual LandscapeService LandscapeService { get; protected set; }
        public virtual ConnectionStatus Status { get { return _status; } protected internal set { _status = value; } }
        public virtual String Url { get; set; }
        public virtual String StartupUrl { get; set; }
        public virtual String ServerName { get { return Url != null ? new Uri(Url).Host : null; } }
        public virtual String Language { get; set; }
        public virtual String SystemId { get { return null; } }
        public virtual String Client { get; set; }
        public virtual String Description { get { return null; } }
        public virtual String CurrentUser { get { return null; } }
        public virtual bool UsesWebDispatcher { get { return false; } }
        public virtual bool CreatedByAdmin { get { return false; } }
        public virtual IEnumerable<String> Whitelist { get { return new String[0]; } }
        public virtual string[] BaseUrlPrefixes { get { return Url != null ? new[] { Url } : new string[0]; } }
        public virtual Session Session { get { return null; } }

        public virtual Task Connect(CanvasWindowId windowId)
        {
            Status = ConnectionStatus.Default(ConnectionState.LoginSucceeded);
            return Task.FromResult(true);
        }
        public virtual Task Connect(SncSsoLogonMode sncssoMode, CanvasWindowId windowId) { return Connect(windowId); }
        public virtual void Disconnect() { Status = ConnectionStatus.Default(ConnectionState.Unset); }
        public virtual void Deactivate() { Status = ConnectionStatus.Default(ConnectionState.Unset); }
        public virtual void Shutdown() { Disconnect(); }
        public virtual void ClearAll() { }

        public virtual Session CreateSession(Node node) { return null; }
        public virtual Task<ICollection<Node>> GetNavigationTree() { return Task.FromResult<ICollection<Node>>(new List<Node>()); }
        public virtual Task<IEnumerable<Node>> GetMenuTree() { return Task.FromResult<IEnumerable<Node>>(new List<Node>()); }
        public virtual Task<IEnumerable<Node>> GetHelpTree() { return Task.FromResult<IEnumerable<Node>>(new List<Node>()); }
        public virtual Task<IEnumerable<Node>> GetPersonalizationTree() { return Task.FromResult<IEnumerable<Node>>(new List<Node>()); }
        public virtual Task<Node> FindNode(String nodeId) { return Task.FromResult<Node>(null); }
        public virtual List<Node> FindMatchingNodes(CanvasAppType canvasAppType, string url) { return new List<Node>(); }
        public virtual Link FindLink(string linkId) { return null; }

        public virtual String GetSysParamValue(SystemInfoParamT param) { return null; }
        public virtual T GetSysParamValueT<T>(SystemInfoParamT param) { return default(T); }
        public virtual bool GetSysParamValueAsBool(SystemInfoParamT param) { return false; }
        public virtual void EnhanceUrl(bool addSapClientAndNwbcContext, ref string url) { }

        private string _proxyUser;
        private SecureString _proxyPassword;
        public virtual void SetProxyCredentials(string user, SecureString password) { _proxyUser = user; _proxyPassword = password; }
        public virtual void GetProxyCredentials(out string user, out SecureString password) { user = _proxyUser; password = _proxyPassword; }

        public virtual CookieContainer GetCookieContainer(Uri url) { return _cookies; }
        public virtual IEnumerable<Cookie> GetCookies(String url) { return _cookies.GetCookies(new Uri(url)).Cast<Cookie>().ToList(); }
        public virtual IEnumerable<Cookie> GetCookies(String url, String cookieName)
        {
            return GetCookies(url).Where(c => c.Name == cookieName).ToList();
        }
        public virtual void UpdateCookieStoreFromResponse(Uri uri, HttpWebResponse response)
        {
            if (response != null && response.Cookies != null)
                foreach (Cookie c in response.Cookies) _cookies.Add(c);
        }
    }
    public abstract class PrimaryConnection : Connection {}
    public abstract class Node
    {
        protected Node(Connection connection, string id)
        {
            Connection = connection;
            Id = id;
        }

        public Connection Connection { get; protected set; }
        public virtual string Id { get; protected set; }
        public virtual string DisplayName { get { return Id; } }
        public virtual string Description { get { return null; } }
        public virtual string Url { get { return null; } }
        public virtual Node Parent { get { return null; } }
        public virtual CanvasAppType CanvAppType { get { return CanvasAppType.UNKNOWN; } }
        public virtual LsapiNavMode NavigationMode { get { return LsapiNavMode.DEFAULT; } }
        public virtual Icons IconUris { get { return null; } }
        public virtual string ServiceMapIconURL { get { return null; } }
        public virtual bool HasRfcDestination { get { return false; } }
        public virtual bool ChildrenLoaded { get { return true; } }
        public virtual bool IsHidden { get { return false; } }
        public virtual bool IsDisabled { get { return false; } }
        public virtual bool IsEmphasized { get { return false; } }
        public virtual bool IsServiceMap { get { return false; } }
        public virtual bool IsSingleTopLevel { get { return false; } }
        public virtual bool IsRarelyUsed { get { return false; } }
        public virtual Task<IList<Node>> GetChildren() { return Task.FromResult<IList<Node>>(new List<Node>()); }
        public virtual async Task<bool> HasChildren() { return (await GetChildren()).Count > 0; }
        public virtual Task<IList<Link>> GetLinks() { return Task.FromResult<IList<Link>>(new List<Link>()); }
        public virtual Task<IList<Node>> GetSidePanelApplications() { return Task.FromResult<IList<Node>>(new List<Node>()); }
        public virtual Task<string> GetTechnicalInfo(TechnicalInfoMode renderingMode) { return Task.FromResult(Id); }

        public override string ToString() { return GetType().Name + "(" + Id + ")"; }
    }
    public abstract class MutableNode : Node
    {
        private string _displayName, _url, _description;
        private CanvasAppType _canvasAppType = CanvasAppType.UNKNOWN;
        private Node _parent;
        private readonly List<Node> _children = new List<Node>();

        protected MutableNode(Connection connection, string id) : base(connection, id) { }

        protected MutableNode(Node node) : base(node.Connection, node.Id)
        {
            _displayName = node.DisplayName;
            _url = node.Url;
            _description = node.Description;
            _canvasAppType = node.CanvAppType;
            _parent = node.Parent;
        }

        protected MutableNode(Connection connection, string displayName, string id, string url, CanvasAppType canvasAppType) : base(connection, id)
        {
            _displayName = displayName;
            _url = url;
            _canvasAppType = canvasAppType;
        }

        public override string DisplayName { get { return _displayName ?? Id; } }
        public override string Url { get { return _url; } }
        public override string Description { get { return _description; } }
        public override CanvasAppType CanvAppType { get { return _canvasAppType; } }
        public override Node Parent { get { return _parent; } }
        public void SetDisplayName(string displayName) { _displayName = displayName; }
        public void SetUrl(string url) { _url = url; }
        public void SetDescription(string description) { _description = description; }
        public void SetCanvasAppType(CanvasAppType type) { _canvasAppType = type; }
        public void SetParent(Node parent) { _parent = parent; }
        public void AddChild(Node child) { _children.Add(child); }
        public override Task<IList<Node>> GetChildren() { return Task.FromResult<IList<Node>>(new List<Node>(_children)); }
    }
    public abstract class Session
    {
        private static int _nextId;

        protected Session(Node node)
        {
            Node = node;
            Id = new SessionId(Interlocked.Increment(ref _nextId).ToString());
        }

        public SessionId Id { get; private set; }
        public Node Node { get; private set; }
        public virtual Connection Connection { get { return Node != null ? Node.Connection : null; } }
        /// <summary>The host browser's script call: function name and arguments go to the page.</summary>
        public ScriptExecutor ScriptExecutor { get; set; }
        public ScriptHandler ScriptHandler { get; set; }
        public virtual IEnumerable<SessionId> RelatedSessions { get { return new SessionId[0]; } }
        public virtual IDataContextInternal DataContextInternal { get; protected set; }
        public virtual bool IsDirty() { return false; }
        public virtual void SetDataContext(IDataContextInternal dataContextInternal, CallbackExecutor callbackExecutor) { DataContextInternal = dataContextInternal; }
        public override string ToString() { return "Session " + Id; }
    }
    public abstract class WindowExternalAbstract : IWindowExternal, IDisposable
    {
        public abstract Session Session { get; }
        public abstract IEpcmApi epcm { get; }
        public abstract ILShapeApi lsapi { get; }
        public abstract IInternalApi Intapi { get; }
        public abstract IJsConsole console { get; }
        public abstract IDataContext DataContext { get; }
        public abstract IShellApi getShellApiOnce();
        public abstract IShellApi getPrivateShellApi();
        public abstract IEpcmApi getPrivateEpcm();
        public virtual void Dispose() { }
    }
    public interface IWindowExternal {}
    public interface IRuntimeEvents {}
    public interface ISessionContextEvents {}
    public interface IBackend {}
    public class ConnectionStatus
    {
        public ConnectionStatus(ConnectionState state, string message)
        {
            State = state;
            Message = message;
        }

        public ConnectionState State { get; private set; }
        public string Message { get; private set; }

        public static ConnectionStatus Default(ConnectionState state) { return new ConnectionStatus(state, null); }

        public override bool Equals(object obj)
        {
            ConnectionStatus other = obj as ConnectionStatus;
            return other != null && other.State == State && other.Message == Message;
        }

        public override int GetHashCode() { return State.GetHashCode(); }
        public override string ToString() { return State + (Message != null ? " (" + Message + ")" : ""); }
    }
    public class CanvasWindowId {}
    public class NavigationContext {}
    public class Postbody {}
    public class UrlQueryString : Postbody {}
    public class SessionId
    {
        public SessionId(string id) { Id = id; }
        public string Id { get; private set; }
        public override bool Equals(object obj) { return obj is SessionId && ((SessionId)obj).Id == Id; }
        public override int GetHashCode() { return Id.GetHashCode(); }
        public override string ToString() { return Id; }
    }
    public class Link {}
    public class Icons {}
    public static class RuntimeUtil {}
    public class SapGuiTagData {}
    public class SapNwbcUrl {}
    public delegate void LoginEventHandler(object sender, EventArgs e);
    public delegate object ScriptExecutor(object a, object b, string script);
    public delegate object ScriptHandler();
    public delegate void CallbackExecutor(Action action);
    public enum AppType
    {
        DEFAULT = 0,
        BSP = 1,
        Bsp = BSP,
        TYPE_RA = 2,
        Iview = TYPE_RA,
        TYPE_WD = 3,
        WDA = TYPE_WD,
        ES = 4,
        FL = 5,
        FLP_APP = 6,
        LPD_REF = 7,
        OT = 8,
        SERVICE_FROM_ENTERPRISE_SEARCH = 9,
        TR = 10,
        UNKNOWN = 11,
        URL = 12,
        WUI = 13,
        WebGui = 14,
    }
    public enum CanvasAppType
    {
        UNKNOWN = 0,
        CANVAS_APP_TYPE_UNKNOWN = UNKNOWN,
        BSP = 1,
        CANVAS_APP_TYPE_BSP = BSP,
        WEB_DYNPRO = 2,
        WDA = WEB_DYNPRO,
        CANVAS_APP_TYPE_WEBDYNPRO = WEB_DYNPRO,
        TCODE = 3,
        CANVAS_APP_TYPE_SAPGUI = TCODE,
        URL = 4,
        WebUrl = URL,
        ES = 5,
        ES_SERVICE = ES,
        CANVAS_APP_TYPE_EP = 6,
        CANVAS_APP_TYPE_SEARCH = 7,
        ABAP = 8,
        BLINDA = 9,
        CANVAS_APP_TYPE_DSM_WD = 10,
        CANVAS_APP_TYPE_HTMLB = 11,
        Category = 12,
        FLP_APP = 13,
        FLP_SapGui = 14,
        QueryWebDynpro = 15,
        TRTREE = 16,
        WUI = 17,
        WebGui = 18,
    }
    public enum ConnectionState
    {
        Unset = 0,
        Offline = 1,
        NOT_CONNECTED = Offline,
        Authenticating = 2,
        LOGIN_AND_LOAD_SERVER_DATA = Authenticating,
        Online = 3,
        ONLINE = Online,
        Connected = Online,
        CONNECTED = Online,
        LoggedIn = Online,
        LoginSucceeded = Online,
        Open = Online,
    }
    public enum ConnectionType
    {
        ABAP = 0,
        ABAP_GUI = ABAP,
        AbapSys = ABAP,
        WD = 1,
        FIORI = 2,
        SAPUI5_FIORI = FIORI,
        TYPE_UI5 = FIORI,
        PortalSys = 3,
        HTTP = PortalSys,
        Remote = PortalSys,
        GUI = 4,
        SAPGUI = GUI,
        CT_SAP_GUI = GUI,
        CT_RFC = 5,
        CCMS = 6,
        CRM_CCA = 7,
        KERBEROS = 8,
        NO_REMOTING = 9,
        SMP_BACKEND = 10,
        SOLMAN = 11,
        Subconnection = 12,
        TYPE_RA_CROSS = 13,
        Unknown = 14,
    }
    public enum EpcmNavMode
    {
        Inplace = 0,
        Current = Inplace,
        SAME_WINDOW = Inplace,
        NEW_WINDOW = 1,
        New = NEW_WINDOW,
        Hidden = 2,
        MENU = 3,
        NORMALOPEN = 4,
        Replace = 5,
        SAME_WINDOW_OPEN_ON_ROOT = 6,
        SIDEPANEL_OPEN_ON_ROOT = 7,
    }
    public enum LsapiNavMode
    {
        DEFAULT = 0,
        STANDARD = DEFAULT,
        CURRENT = 1,
        Current = CURRENT,
        NEW_WINDOW = 2,
        New = NEW_WINDOW,
        WINDOW_MODE_NEW_APP_WINDOW = NEW_WINDOW,
        EXTERNAL = 3,
        WINDOW_MODE_NEW_EXTERNAL_WINDOW = EXTERNAL,
        BACK = 4,
        DISABLED = 5,
        InNewGUIFrame = 6,
        NewHeaderless = 7,
        NewSession = 8,
        REPLACE = 9,
    }
    public enum SystemInfoParamT
    {
        ABAP_WS_GET_THEMES,
        ACCESSIBILITY_MODE,
        AssociatedAppsService,
        AssosiatedLinksService,
        BRANDING_IMAGE,
        BRANDING_LINK,
        BaseURL,
        CLIENT,
        CSSUrl,
        CU_CLIENT,
        CU_EMAIL,
        CU_FAVORITEMENUKEY,
        CU_FAVORITESTIMESTAMP,
        CU_FULLNAME,
        CU_LANGUAGE,
        CU_LASTNAME,
        CU_MESSAGE,
        CU_NAME,
        CU_ROLESKEY,
        CU_ROLESTIMESTAMP,
        CU_SAPMENUKEY,
        CU_SAPMENUNAME,
        CU_SAPMENUTIMESTAMP,
        Charset,
        Client,
        CockpitTitle,
        CurrentTheme,
        DEFAULT_NWBC_CONTEXT,
        DateFormat,
        DecimalNotation,
        DefaultContext,
        DefaultContextOrigin,
        EMAIL,
        ES_END_POINT,
        Email,
        FULL_HOST_URL,
        FULL_NAME,
        FavoritesMenuKey,
        FavoritesTimestamp,
        FullName,
        GetQueriedApplications,
        GetThemes,
        HOST_HTTP,
        Host,
        HostName,
        LANG,
        LANGUAGE_BCP,
        LAST_NAME,
        LOCALIZATION_DATEFORMAT,
        LOCALIZATION_DECIMALSEP,
        LOCALIZATION_TIMEFORMAT,
        LOCALIZATION_TIMEZONE,
        Language,
        LanguageBcp,
        LastModified,
        LogOffUrl,
        LogonUser,
        MANDT,
        MaxAltModes,
        NWBCUrl,
        NWBC_CONTEXT,
        NWBC_SEARCH_SERVICE_PATH,
        Port,
        PortalNavigationPath,
        PortalUrl,
        RelativeBaseURLPath,
        ResolveSystemAlias,
        RolesKey,
        RolesTimestamp,
        SCRIPT_ISRTL,
        SERVER_CANONICAL_URL,
        SERVER_URL,
        SIP_BC_TARGET,
        SIP_CLIENT_LANGUAGE,
        SIP_DEFAULT_THEME,
        SIP_HTTP_PORT,
        SIP_INSTANCE_NO,
        SIP_NWBC_CONTEXT,
        SIP_SAP_HOST,
        SIP_SAP_PROTOCOL,
        SIP_WGUI_PATH,
        SYSTEM,
        SYSTEM_CAPTION,
        SYSTEM_CHARSET_STR,
        SYSTEM_COMPONENT_NAME,
        SYSTEM_INSTALL_DIR,
        SYSTEM_LOGOFF_URL,
        SYSTEM_THEME,
        SYSTEM_URL_PATH_PREFIX,
        SYS_CLIENT,
        SYS_LANGUAGE,
        SYS_LANGUAGE_ISO,
        SYS_PREFIX,
        SYS_RESOLVE_SYSTEM_ALIAS_URL,
        SYS_SYSID,
        SYS_SYSTEM_URL,
        SYS_USERID,
        SapMenuId,
        SapMenuKey,
        SapMenuTimeStamp,
        Scheme,
        ShowTransactionCodes,
        Surname,
        SysDefaultNwbcContext,
        SysThemeId,
        SystemID,
        System_Branding_Image,
        System_Branding_URL,
        System_Business_Line,
        System_Host,
        System_Install_Dir,
        System_Instance,
        System_InstanceName,
        System_Release,
        System_ReleaseBasis,
        System_Repository,
        System_Runtime_Version,
        System_Service,
        System_Trouble_Shooting_URL,
        System_Type,
        System_WebGUIPath,
        Theme,
        TimeFormat,
        TimeZone,
        URL,
        URLPrefix,
        Url,
        UseThemes,
        UserInfo_IsAccessibilityMode,
        UserInfo_IsRTL,
        WEBGUI_ABAP_VERSION,
        WEBGUI_SHOW_TCODE,
        WelcomeMessage,
        http_scheme,
    }
    public enum FlpSapGuiTypeID
    {
        CLASSIC = 0,
        DefaultSapGui = CLASSIC,
        WebGui = 1,
        Transactional = 2,
    }
    public enum FlpVersion
    {
        Unknown = 0,
    }
    public enum LogonState
    {
        Error_Logon = 0,
        Success = 1,
    }
    public enum LogonTicketType
    {
        None = 0,
        AbapLogonTicket = 1,
        LogonUiDialogCancelled = 2,
        MYSAPSSO2 = 3,
    }
    public enum SncSsoLogonMode
    {
        None = 0,
    }
    public enum TechnicalInfoMode
    {
        TOOLTIP = 0,
        TOOLTIP_MORE = 1,
    }
}
