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
using com.sap.nw.nwbc.util.cookiestore;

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

        public virtual String Name { get { return LandscapeService != null ? LandscapeService.Name : null; } }
        public virtual ConnectionType Type { get; set; }
        public virtual LandscapeService LandscapeService { get; protected set; }
        /// <summary>The runtime that made this connection.</summary>
        public Runtime Runtime { get; protected set; }
        /// <summary>For a sub-connection: the GUID of its parent's landscape entry.</summary>
        public String ParentLandscapeServiceGuid { get; set; }
        public bool IsTemporaryConnection { get; set; }
        public bool IsLoggedIn { get { return Status != null && Status.State == ConnectionState.Online; } }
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
        /// <summary>The path prefixes of the connection's services (callers put them after the host): the path of its URL.</summary>
        public virtual string[] BaseUrlPrefixes { get { return Uri.TryCreate(Url, UriKind.Absolute, out Uri uri) ? new[] { uri.AbsolutePath } : new string[0]; } }
        public virtual Session Session { get { return null; } }

        /// <summary>
        /// In this stub, Connect only sets the status to LoginSucceeded, which is the same value as
        /// Online, and returns a task that is already complete. It does not contact any server,
        /// unlike the host's connection, which logs on to its system before it reports being
        /// online. The SNC overload forwards here and ignores its mode.
        /// </summary>
        public virtual Task Connect(CanvasWindowId windowId)
        {
            Status = ConnectionStatus.Default(ConnectionState.LoginSucceeded);
            return Task.FromResult(true);
        }
        public virtual Task Connect(SncSsoLogonMode sncssoMode, CanvasWindowId windowId) { return Connect(windowId); }
        public virtual void Disconnect() { Status = ConnectionStatus.Default(ConnectionState.Unset); }
        /// <summary>Disconnects and keeps the reason in Status.Details.</summary>
        public virtual void Disconnect(String details) { Status = new ConnectionStatus(ConnectionState.Offline, details); }
        public virtual void Deactivate() { Status = ConnectionStatus.Default(ConnectionState.Unset); }
        public virtual void Shutdown() { Disconnect(); }
        public virtual void ClearAll() { }

        public virtual Session CreateSession(Node node) { return null; }
        /// <summary>
        /// In this stub, each tree method returns a new empty collection, and FindNode returns
        /// null, without asking any system. The host's connection loads these nodes from its
        /// system, so code that runs on the stub finds no nodes.
        /// </summary>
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

        /// <summary>The host's cookie store the connection's requests and answers use.</summary>
        public virtual CookieStore CookieStore { get { return CookieHandler.Instance.GetInternalCookieStore(); } }
        public abstract CookieContainer GetCookieContainer(Uri url);
        public abstract IEnumerable<Cookie> GetCookies(String url);
        public abstract IEnumerable<Cookie> GetCookies(String url, String cookieName);
        public abstract void UpdateCookieStoreFromResponse(Uri uri, HttpWebResponse response);
    }
    /// <summary>A connection of a landscape entry: name, runtime, entry, logon window, SNC mode.</summary>
    public abstract class PrimaryConnection : Connection
    {
        /// <summary>Raised when a connection tells the host that its logon finished (the host shows its window).</summary>
        public static event Action<PrimaryConnection, CanvasWindowId, Task<bool>> LogonFinished;

        protected CanvasWindowId _windowId;
        private readonly String _name;

        protected PrimaryConnection(String name, Runtime runtime, ILandscapeItem landscapeService)
        {
            _name = name;
            Runtime = runtime;
            LandscapeService = landscapeService as LandscapeService;
        }

        public override String Name { get { return LandscapeService != null ? LandscapeService.Name : _name; } }
        protected SncSsoLogonMode SncSsoMode { get; set; }

        protected void SetStatus(ConnectionState state) { Status = ConnectionStatus.Default(state); }

        protected void FireUICallBackLogonFinished(CanvasWindowId windowId, Task<bool> loading)
        {
            var handler = LogonFinished;
            if (handler != null) handler(this, windowId, loading);
        }
    }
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
        protected Icons _iconUris = new Icons();
        public virtual Icons IconUris { get { return _iconUris; } }
        public virtual string ServiceMapIconURL { get { return null; } }
        /// <summary>The RFC destination (SM59) the node's target is reached through.</summary>
        public string RfcDestinationSystemName { get; set; }
        public virtual bool HasRfcDestination { get { return !String.IsNullOrEmpty(RfcDestinationSystemName); } }
        public virtual bool ChildrenLoaded { get { return true; } }
        public virtual bool IsHidden { get { return false; } }
        public virtual bool IsDisabled { get { return false; } }
        public virtual bool IsEmphasized { get { return false; } }
        public virtual bool IsServiceMap { get { return false; } }
        public virtual bool IsSingleTopLevel { get { return false; } }
        public virtual bool IsRarelyUsed { get { return false; } }
        public virtual Task<IList<Node>> GetChildren() { return Task.FromResult<IList<Node>>(new List<Node>()); }
        /// <summary>The children that pass every given filter.</summary>
        public async Task<IList<Node>> FilterChildren(FilterFlags flags)
        {
            var kept = new List<Node>();
            foreach (Node c in await GetChildren())
                if (c != null && ((flags & FilterFlags.URL) == 0 || !String.IsNullOrEmpty(c.Url) || await c.HasChildren())
                    && ((flags & FilterFlags.VISIBLE) == 0 || !c.IsHidden)) kept.Add(c);
            return kept;
        }
        public virtual async Task<bool> HasChildren() { return (await GetChildren()).Count > 0; }
        public virtual Task<IList<Link>> GetLinks() { return Task.FromResult<IList<Link>>(new List<Link>()); }
        public virtual Task<IList<Node>> GetSidePanelApplications() { return Task.FromResult<IList<Node>>(new List<Node>()); }
        public virtual Task<string> GetTechnicalInfo(TechnicalInfoMode renderingMode) { return Task.FromResult(Id); }

        public override string ToString() { return GetType().Name + "(" + Id + ")"; }
    }
    /// <summary>Filters of Node.FilterChildren: URL keeps children with a URL or children of their own (drops dead leaves), VISIBLE the ones not hidden.</summary>
    [Flags]
    public enum FilterFlags
    {
        NONE = 0,
        URL = 1,
        VISIBLE = 2,
    }
    public class MutableNode : Node
    {
        private string _displayName, _url, _description;
        private CanvasAppType _canvasAppType = CanvasAppType.UNKNOWN;
        private LsapiNavMode _navigationMode = LsapiNavMode.DEFAULT;
        private Node _parent;
        private readonly List<Node> _children = new List<Node>();

        public MutableNode(Connection connection, string id) : base(connection, id) { Change = new Changer(this); }

        public MutableNode(Node node) : base(node.Connection, node.Id)
        {
            _displayName = node.DisplayName;
            _url = node.Url;
            _description = node.Description;
            _canvasAppType = node.CanvAppType;
            _navigationMode = node.NavigationMode;
            _parent = node.Parent;
            RfcDestinationSystemName = node.RfcDestinationSystemName;
            Change = new Changer(this);
        }

        public MutableNode(Connection connection, string displayName, string id, string url, CanvasAppType canvasAppType) : base(connection, id)
        {
            _displayName = displayName;
            _url = url;
            _canvasAppType = canvasAppType;
            Change = new Changer(this);
        }

        /// <summary>Writes the node's values: node.Change.Url = ...</summary>
        public Changer Change { get; private set; }

        public class Changer
        {
            private readonly MutableNode _node;
            internal Changer(MutableNode node) { _node = node; }
            public string Url { get { return _node._url; } set { _node._url = value; } }
            public LsapiNavMode NavigationMode { get { return _node._navigationMode; } set { _node._navigationMode = value; } }
            public CanvasAppType CanvAppType { get { return _node._canvasAppType; } set { _node._canvasAppType = value; } }
        }

        public override string DisplayName { get { return _displayName ?? Id; } }
        public override string Url { get { return _url; } }
        public override string Description { get { return _description; } }
        public override CanvasAppType CanvAppType { get { return _canvasAppType; } }
        public override LsapiNavMode NavigationMode { get { return _navigationMode; } }
        public override Node Parent { get { return _parent; } }
        public void SetDisplayName(string displayName) { _displayName = displayName; }
        public void SetUrl(string url) { _url = url; }
        public void SetDescription(string description) { _description = description; }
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
        /// <summary>The sessions the host relates to this one (e.g. the window that opened it); the host sets them.</summary>
        public virtual IEnumerable<SessionId> RelatedSessions { get; set; } = new SessionId[0];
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

        /// <summary>Whether the page may use this object (cleared e.g. once the shell API was handed out).</summary>
        protected bool Enabled { get; set; }
        public bool IsEnabled() { return Enabled; }

        /// <summary>Set by the host when the page objects may no longer be used (e.g. window closing).</summary>
        public static bool Unusable { get; set; }

        public static void IF_UNUSABLE_THROW_EXCEPTION()
        {
            if (Unusable) throw new InvalidOperationException("window.external is no longer usable");
        }
    }

    public static class NavModeExtensions
    {
        public static LsapiNavMode ToLsapiNavMode(this EpcmNavMode mode)
        {
            switch (mode)
            {
                case EpcmNavMode.Inplace: return LsapiNavMode.CURRENT;
                case EpcmNavMode.NEW_WINDOW: return LsapiNavMode.NEW_WINDOW;
                case EpcmNavMode.Replace: return LsapiNavMode.REPLACE;
                default: return LsapiNavMode.DEFAULT;
            }
        }
    }
    public interface IWindowExternal
    {
        ILShapeApi lsapi { get; }
        IDataContext DataContext { get; }
        IEpcmApi getPrivateEpcm();
        IShellApi getPrivateShellApi();
    }
    /// <summary>What the runtime tells the host (and asks it); the host implements it.</summary>
    public interface IRuntimeEvents
    {
        void OnNavigate(NavigationContext context);
        void OnCannotResolveIntent(string intent);
        void LoadRecents();
        void EvContentChanged();
        void EvAddRemoteSearchProviders();
        void EvDynamicSearchProviderAdded(Session session, string url);
        void EvTitleChanged(SessionId sessionId, string title);
        void EvRefreshLShape(SessionId sessionId);
        void EvCloseSession(SessionId sessionId);
        void EvRefreshSession(SessionId sessionId);
        void EvResumeLastSuspendedURL(Connection connection, SessionId sessionId);
        void EvResumeSuspendedURL(Connection connection, SessionId sessionId, string url, bool useSuspendedUrlForResume, Postbody postBody);
        bool SuspendedUrlExists(SessionId sessionId);
        void EvFlpReadyToUse(bool ready, string tabId);
        void EvFlpThemeChanged();
        void EvGetFlpTheme(string theme);
        void EvGetFlpVersion(string version);
        void EvSetFlpLanguage(string language, string tabId);
        void EvResolveStartupIntent(string intent);
        void EvDemandLogOff(string logOffUrl);
        /// <summary>Key: prevent a history entry; Value: the host's own node with this id, or null.</summary>
        Task<KeyValuePair<bool, Node>> FindClientNode(string uniqueId);
        Task<Node> FindNodeById(string id);
        Node GetIndexPageNode();
        Node GetEasyAccessPageNode();
        string GetClientVersion();
        string GetPatchLevel();
        /// <summary>Shows a modal message box (type, title, text, buttons); <paramref name="result"/> gets the button pressed.</summary>
        void EvShowModalDialog(int messageType, string title, string message, int buttons, ref int result);
        void EvRefreshSAPBrowserCanvas();
        /// <summary>The root of the host's tree over all connections.</summary>
        Node GetFederatedVirtualRoot();
        IRecent[] GetRecentsLru();
        IRecent[] GetRecentsMfu();
        Task<IFavorite[]> GetFavorites();
    }

    /// <summary>What the runtime tells the host about its browser sessions; the host implements it.</summary>
    public interface ISessionContextEvents
    {
        void EvReceiveEvent(string nameSpace, string name, string parameter);
        void EvUnsubscribedReceiveEvent(string nameSpace, string name, string parameter);
        void EvEPCMSetPopupSize(object width, object height);
        void EvGetOpenerWindowExternal(SessionId sessionId, ref IWindowExternal openerExternal);
    }
    public interface IBackend {}
    public class ConnectionStatus
    {
        public ConnectionStatus(ConnectionState state, string details)
        {
            State = state;
            Details = details;
        }

        public ConnectionState State { get; private set; }
        /// <summary>Why the connection is in this state (e.g. the logon error), or null.</summary>
        public string Details { get; set; }

        public static ConnectionStatus Default(ConnectionState state) { return new ConnectionStatus(state, null); }

        public override bool Equals(object obj)
        {
            ConnectionStatus other = obj as ConnectionStatus;
            return other != null && other.State == State && other.Details == Details;
        }

        public override int GetHashCode() { return State.GetHashCode(); }
        public override string ToString() { return State + (Details != null ? " (" + Details + ")" : ""); }
    }
    public class CanvasWindowId {}
    /// <summary>The push channel for system messages: the connections that asked for it, with their cookies.</summary>
    public static class PushChannel
    {
        private static readonly Dictionary<Connection, CookieContainer> _connected = new Dictionary<Connection, CookieContainer>();

        /// <summary>
        /// In this stub, ConnectToApc only records the container for each connection, replacing any
        /// earlier one, and opens no channel. No system messages ever reach the host, unlike the
        /// host's push channel, which connects to receive them.
        /// </summary>
        public static void ConnectToApc(CookieContainer container, Connection connection)
        {
            lock (_connected)
                _connected[connection] = container;
        }
    }
    /// <summary>Host helpers for a connection's browser state.</summary>
    public static class BcUtility
    {
        /// <summary>Expires every cookie the connection holds for its URLs.</summary>
        public static void InvalidateAllCookies(Connection connection)
        {
            var urls = new List<string>(connection.BaseUrlPrefixes ?? new string[0]);
            if (connection.Url != null) urls.Add(connection.Url);
            foreach (string url in urls.Where(u => Uri.IsWellFormedUriString(u, UriKind.Absolute)).Distinct())
                foreach (Cookie cookie in connection.GetCookies(url) ?? new Cookie[0])
                    cookie.Expired = true;
        }
    }
    /// <summary>A navigation the runtime asks the host to perform (IRuntimeEvents.OnNavigate).</summary>
    public class NavigationContext
    {
        public NavigationContext(Node node) { Node = node; }

        public Node Node { get; private set; }
        public string Title { get; set; }
        public LsapiNavMode NavigationMode { get; set; }
        public SessionId CallingSessionId { get; set; }
        public WindowOpenAttributes WindowAttributes { get; set; }
        public bool ProtectedWork { get; set; }
        public bool PutToHistory { get; set; }
        public Postbody Postbody { get; set; }
        public bool SuspendCurrentSession { get; set; }
        public string TerminationAttrKey { get; set; }

        public override string ToString()
        {
            return "Navigate " + (Node != null ? Node.Url : null) + " mode=" + NavigationMode + (Title != null ? " title=" + Title : "");
        }
    }

    /// <summary>window.open features ("width=100,height=200,..."), as name/value pairs.</summary>
    public class WindowOpenAttributes : Dictionary<string, string>
    {
        public static WindowOpenAttributes Parse(string features)
        {
            var result = new WindowOpenAttributes();
            foreach (string part in (features ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] pair = part.Split(new[] { '=' }, 2);
                result[pair[0].Trim()] = pair.Length > 1 ? pair[1].Trim() : "";
            }
            return result;
        }
    }

    /// <summary>A URL query string ("a=1&amp;b=2") that parameters are appended to.</summary>
    public class UrlQueryString
    {
        protected string _query;
        public UrlQueryString(string query) { _query = query; }
        public string AsStringQuery { get { return _query; } }
        public void Append(string parameter)
        {
            _query = String.IsNullOrEmpty(_query) ? parameter : _query + "&" + parameter;
        }
        public override string ToString() { return _query; }
    }

    /// <summary>The body posted with a navigation, in query-string form.</summary>
    public class Postbody : UrlQueryString
    {
        public Postbody(string query) : base(query) { }
    }
    public class SessionId
    {
        public SessionId(string id) { Id = id; }
        public string Id { get; private set; }
        public override bool Equals(object obj) { return obj is SessionId && ((SessionId)obj).Id == Id; }
        public override int GetHashCode() { return Id.GetHashCode(); }
        public override string ToString() { return Id; }
    }
    /// <summary>An entry of a node's link collection (a tree of links).</summary>
    public class Link
    {
        public Link(string id, string displayName, string url, CanvasAppType canvasAppType, Node node, Link parent)
        {
            Id = id; DisplayName = displayName; Url = url; CanvAppType = canvasAppType; Node = node; Parent = parent;
        }

        public string Id { get; private set; }
        public string DisplayName { get; private set; }
        public string Url { get; private set; }
        public CanvasAppType CanvAppType { get; private set; }
        public Node Node { get; private set; }
        public Link Parent { get; private set; }
        public IList<Link> Children { get; set; }
    }

    public enum NodeIconType
    {
        UNSPECIFIED = 0,
        SAPEVENTQUEUE = 1,
        SERVER_PROVIDED = 2,
        THEMED_ICON = 3,
        CLIENT = 4,
        USER = 5,
    }

    public class NodeIconUri
    {
        public NodeIconUri(string url, NodeIconType type) { Url = url; Type = type; }
        public string Url { get; private set; }
        public NodeIconType Type { get; private set; }
        public override string ToString() { return Type + ":" + Url; }
    }

    /// <summary>A node's icons by kind; the best is the one of the highest kind (USER first).</summary>
    public class Icons : Dictionary<NodeIconType, NodeIconUri>
    {
        public NodeIconUri BestValidIconUri
        {
            get { return Keys.Count == 0 ? null : this[Keys.Max()]; }
        }

        public string BestValidIconUrl { get { return BestValidIconUri != null ? BestValidIconUri.Url : null; } }

        public void AddOrReplaceIconUri(NodeIconUri uri) { this[uri.Type] = uri; }

        public bool ContainsIconUrisThisUrl(NodeIconType type, string url)
        {
            NodeIconUri uri;
            return TryGetValue(type, out uri) && uri.Url == url;
        }

        public ResIcons ToResIcons() { return new ResIcons(BestValidIconUrl); }
    }

    /// <summary>The icon URLs by size.</summary>
    public class ResIcons
    {
        public ResIcons(string url) { BestValidIconUrl48X48 = url; }
        public string BestValidIconUrl48X48 { get; private set; }
    }

    /// <summary>Helpers of the host for URLs and connections.</summary>
    public static class RuntimeUtil
    {
        /// <summary>Marks a launchpad target that starts a GUI transaction.</summary>
        public const string EpFlpTransactionViewPrefix = "Shell-startGUI";

        private static readonly List<Connection> _subConnections = new List<Connection>();
        public static List<Connection> SubConnections { get { return _subConnections; } }

        /// <summary>Set by the host when it stopped waiting for the launchpad to report ready.</summary>
        public static bool FlpPollingTimeoutRaised { get; set; }

        /// <summary>Whether the desktop GUI client is installed in the version needed (SapguiEnvironment).</summary>
        public static bool IsRequiredSapguiVersionInstalled
        {
            get { return com.sap.nw.nwbc.sapgui_com.api.SapguiEnvironment.IsRequiredSapguiVersionInstalled; }
        }

        public static string GetUrlParameterValue(string url, string name)
        {
            if (url == null) return null;
            int q = url.IndexOf('?');
            if (q < 0) return null;
            string query = url.Substring(q + 1);
            int hash = query.IndexOf('#');
            if (hash >= 0) query = query.Substring(0, hash);
            foreach (string part in query.Split('&'))
            {
                string[] pair = part.Split(new[] { '=' }, 2);
                if (pair[0].Equals(name, StringComparison.OrdinalIgnoreCase))
                    return pair.Length > 1 ? Uri.UnescapeDataString(pair[1]) : "";
            }
            return null;
        }

        /// <summary>Appends "name=value" (escaped), or replaces the value when the parameter is there.</summary>
        public static void AddOrReplaceUrlParameter(ref string url, string name, string value)
        {
            if (url == null) return;
            string fragment = "";
            int hash = url.IndexOf('#');
            if (hash >= 0) { fragment = url.Substring(hash); url = url.Substring(0, hash); }
            string pair = name + "=" + Uri.EscapeDataString(value ?? "");
            int q = url.IndexOf('?');
            if (q < 0)
                url = url + "?" + pair;
            else
            {
                List<string> parts = url.Substring(q + 1).Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                int i = parts.FindIndex(p => p.Split('=')[0].Equals(name, StringComparison.OrdinalIgnoreCase));
                if (i >= 0) parts[i] = pair; else parts.Add(pair);
                url = url.Substring(0, q) + "?" + String.Join("&", parts);
            }
            url += fragment;
        }

        /// <summary>Appends parameters given as "a=1&amp;b=2" as they are.</summary>
        public static void AddUrlParameter(ref string url, string parameters)
        {
            if (url == null || String.IsNullOrEmpty(parameters)) return;
            url += (url.Contains("?") ? "&" : "?") + parameters.TrimStart('&', '?');
        }

        public static Connection FindConnectionByUrl(string url, IEnumerable<Connection> connections, bool ignoreCase)
        {
            if (url == null) return null;
            StringComparison cmp = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            return connections.FirstOrDefault(c => c.Url != null && (url.StartsWith(c.Url, cmp)
                || (Uri.IsWellFormedUriString(url, UriKind.Absolute) && Uri.IsWellFormedUriString(c.Url, UriKind.Absolute)
                    && String.Equals(new Uri(url).GetLeftPart(UriPartial.Authority), new Uri(c.Url).GetLeftPart(UriPartial.Authority), cmp))));
        }

        public static string GetConnectionUrl(Connection connection)
        {
            return connection != null ? connection.Url : null;
        }

        /// <summary>"&amp;sap-nwbc-connection-type=..&amp;sap-nwbc-connection-url=.." of a connection, or "".</summary>
        public static string GetConnectionTypeAndUrl(Connection connection)
        {
            if (connection == null) return "";
            return "&sap-nwbc-connection-type=" + connection.Type + "&sap-nwbc-connection-url=" + Uri.EscapeDataString(connection.Url ?? "");
        }

        /// <summary>The host opens a launchpad GUI target; the stand-in hands it to OnNavigate.</summary>
        public static void ResolvePortalSapGuiTarget(Node node, Connection connection, IRuntimeEvents events, bool newWindow)
        {
            events.OnNavigate(new NavigationContext(node) { NavigationMode = newWindow ? LsapiNavMode.NEW_WINDOW : LsapiNavMode.DEFAULT });
        }
    }
    /// <summary>A screen tag of the GUI client, as the backend's tag service gives it.</summary>
    public class SapGuiTagData
    {
        public enum LifetimeT
        {
            Transient = 0,
            Persistent = 1,
        }
        public string ProgramName { get; set; }
        public string ScreenNumber { get; set; }
        public string TagId { get; set; }
        public string ScriptId { get; set; }
        public bool CustomerTag { get; set; }
        public LifetimeT Lifetime { get; set; }
        public string DataElement { get; set; }
    }
    /// <summary>A sap-nwbc:// start URL handed to the host (its parts, as the host parsed them).</summary>
    public class SapNwbcUrl
    {
        public string CompleteUrl { get; set; }
        public string User { get; set; }
        public string Language { get; set; }
        public string AbapClient { get; set; }
        public string Intent { get; set; }
        public string ReentranceTicket { get; set; }
        public string SsoParameter { get; set; }
    }

    public class LogonUnsuccessfulException : Exception
    {
        public LogonUnsuccessfulException(Connection connection, LogonState state, string message) : base(message)
        {
            Connection = connection;
            LogonState = state;
        }
        public Connection Connection { get; private set; }
        public LogonState LogonState { get; private set; }
    }

    public class SystemInfoUnsuccessfulException : LogonUnsuccessfulException
    {
        public SystemInfoUnsuccessfulException(Connection connection, LogonState state, string message) : base(connection, state, message) { }
    }

    public class NwbcException : Exception
    {
        public NwbcException(string message) : base(message) { }
    }
    public class LoginEventArgs : EventArgs {}
    public delegate void LoginEventHandler(object sender, LoginEventArgs e);
    /// <summary>The host browser's script call: a script function (or an object and a method name, or null and
    /// a script text in <paramref name="args"/>) with its argument(s).</summary>
    public delegate object ScriptExecutor(object function, object arg, object args = null);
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
    /// <summary>Conversions between the runtime enums.</summary>
    public static class Enums
    {
        /// <summary>The canvas type that shows a report type's targets.</summary>
        public static CanvasAppType ToCanvasAppType(this AppType appType)
        {
            switch (appType)
            {
                case AppType.TR: return CanvasAppType.TCODE;
                case AppType.BSP: return CanvasAppType.BSP;
                case AppType.WDA: return CanvasAppType.WDA;
                case AppType.URL: return CanvasAppType.URL;
                case AppType.ES:
                case AppType.SERVICE_FROM_ENTERPRISE_SEARCH: return CanvasAppType.ES;
                case AppType.WUI: return CanvasAppType.WUI;
                case AppType.FLP_APP: return CanvasAppType.FLP_APP;
                case AppType.WebGui: return CanvasAppType.WebGui;
                case AppType.Iview: return CanvasAppType.CANVAS_APP_TYPE_EP;
                default: return CanvasAppType.UNKNOWN;
            }
        }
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
        /// <summary>A launchpad once its start URL is built (it starts Authenticating); the runtime then finds it as an online connection.</summary>
        LOGIN_AND_LOAD_SERVER_DATA = Online,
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
        /// <summary>A landscape entry that is not CLASSIC (HttpRuntime), i.e. a portal: it gets the portal root.</summary>
        WD = 1,
        PortalSys = WD,
        HTTP = WD,
        Remote = WD,
        FIORI = 2,
        SAPUI5_FIORI = FIORI,
        TYPE_UI5 = FIORI,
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
    public enum FlpSapGuiTypeID
    {
        CLASSIC = 0,
        DefaultSapGui = CLASSIC,
        WebGui = 1,
        Transactional = 2,
    }
    /// <summary>The launchpad's version ("1.64.3"), as the page reports it (IRuntimeEvents.EvGetFlpVersion).</summary>
    public class FlpVersion
    {
        public FlpVersion(string version)
        {
            string[] parts = (version ?? "").Split('.');
            int major, minor;
            Major = parts.Length > 0 && Int32.TryParse(parts[0], out major) ? major : 0;
            Minor = parts.Length > 1 && Int32.TryParse(parts[1], out minor) ? minor : 0;
        }
        public int Major { get; private set; }
        public int Minor { get; private set; }
        public override string ToString() { return Major + "." + Minor; }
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
