// The start: plays the host program's part. It points the host stand-in at a landscape file, hands
// the runtime its event sinks and the logon dialog, lists the connections, then runs one command per
// line from standard input the way the host does when its user acts (see README).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using com.sap.nw.nwbc.config;
using com.sap.nw.nwbc.config.ServiceLandscape;
using com.sap.nw.nwbc.httpruntime.core;
using com.sap.nw.nwbc.httpruntime.navigation.core;
using com.sap.nw.nwbc.httpruntime.search;
using com.sap.nw.nwbc.httpruntime.services;
using com.sap.nw.nwbc.httpruntime.session;
using com.sap.nw.nwbc.httpruntime.simulator;
using com.sap.nw.nwbc.httpruntime.util;
using com.sap.nw.nwbc.httpruntime.windowexternal.chrome;
using com.sap.nw.nwbc.httpruntime.windowexternal.implementation;
using com.sap.nw.nwbc.model.api;
using com.sap.nw.nwbc.model.api.runtime.search;
using com.sap.nw.nwbc.sapgui_com.api;
using com.sap.nw.nwbc.util.messageserver.dataobjects;
using com.sap.nw.nwbc.util.cache;
using com.sap.nw.nwbc.uiutil.implementation;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.model.api.windowexternal;
using com.sap.nw.nwbc.standin.login;

namespace Example
{
    /// <summary>The host's event sinks: print what the runtime tells the host.</summary>
    public class HostEvents : IRuntimeEvents, ISessionContextEvents
    {
        /// <summary>
        /// Every event line and every command result goes to this writer; Main hands in
        /// Console.Out, so host events and command output interleave in the order they happen.
        /// </summary>
        private readonly TextWriter _out;
        public HostEvents(TextWriter output) { _out = output; }
        /// <summary>
        /// Each OnNavigate context is kept in arrival order: the recents are built from it, and
        /// "obn" counts it to learn when its navigation has arrived.
        /// </summary>
        public List<NavigationContext> Navigations { get; } = new List<NavigationContext>();
        /// <summary>
        /// The messages of EvShowModalDialog are kept so "obn" can stop waiting when the outcome is
        /// a dialog instead of a navigation.
        /// </summary>
        public List<string> Dialogs { get; } = new List<string>();

        /// <summary>
        /// String.Join turns null arguments into empty text, so an event with a null title still
        /// prints its line, e.g. "[host] EvTitleChanged 7 " with nothing after the id.
        /// </summary>
        private void Say(string what, params object[] args) { _out.WriteLine("[host] " + what + " " + string.Join(" ", args)); }

        public void OnNavigate(NavigationContext context)
        {
            Navigations.Add(context);
            // Node may be null, for instance for a URL-only navigation; the null-conditional keeps
            // the line printable and leaves "url=" and "node=" empty.
            Say("OnNavigate", "url=" + context.Node?.Url, "title=" + context.Title, "mode=" + context.NavigationMode,
                "postbody=" + context.Postbody, "node=" + context.Node?.Id);
        }
        public void OnCannotResolveIntent(string intent) { Say("OnCannotResolveIntent", intent); }
        public void LoadRecents() { }
        public void EvContentChanged() { Say("EvContentChanged"); }
        public void EvAddRemoteSearchProviders() { Say("EvAddRemoteSearchProviders"); }
        public void EvDynamicSearchProviderAdded(Session session, string url) { Say("EvDynamicSearchProviderAdded", url); }
        public void EvTitleChanged(SessionId sessionId, string title) { Say("EvTitleChanged", sessionId, title); }
        public void EvRefreshLShape(SessionId sessionId) { Say("EvRefreshLShape", sessionId); }
        public void EvCloseSession(SessionId sessionId) { Say("EvCloseSession", sessionId); }
        public void EvRefreshSession(SessionId sessionId) { Say("EvRefreshSession", sessionId); }
        public void EvResumeLastSuspendedURL(Connection connection, SessionId sessionId) { Say("EvResumeLastSuspendedURL", sessionId); }
        public void EvResumeSuspendedURL(Connection connection, SessionId sessionId, string url, bool useSuspendedUrlForResume, Postbody postBody) { Say("EvResumeSuspendedURL", sessionId, url); }
        public bool SuspendedUrlExists(SessionId sessionId) { return false; }
        public void EvFlpReadyToUse(bool ready, string tabId) { Say("EvFlpReadyToUse", ready, tabId); }
        public void EvFlpThemeChanged() { Say("EvFlpThemeChanged"); }
        public void EvGetFlpTheme(string theme) { Say("EvGetFlpTheme", theme); }
        public void EvGetFlpVersion(string version) { Say("EvGetFlpVersion", version); }
        public void EvSetFlpLanguage(string language, string tabId) { Say("EvSetFlpLanguage", language, tabId); }
        public void EvResolveStartupIntent(string intent) { Say("EvResolveStartupIntent", intent); }
        public void EvDemandLogOff(string logOffUrl) { Say("EvDemandLogOff", logOffUrl); }
        /// <summary>
        /// No node is found by unique id for any connection, so the runtime always gets (false,
        /// null) back.
        /// </summary>
        public Task<KeyValuePair<bool, Node>> FindClientNode(string uniqueId) { return Task.FromResult(new KeyValuePair<bool, Node>(false, null)); }
        /// <summary>
        /// Connections are searched in the runtime's order and only while logged in; the first
        /// connection whose FindNode yields a node wins, and null means no logged-in connection
        /// knows the id.
        /// </summary>
        public async Task<Node> FindNodeById(string id)
        {
            foreach (Connection c in HttpRuntime.INSTANCE.Connections.Where(c => c.IsLoggedIn))
                if (await c.FindNode(id) is Node n) return n;
            return null;
        }
        // The host's own pages and its root over all connections (here: the online connections' trees).
        public Node GetIndexPageNode() { return new MutableNode(null, "Index", "__INDEX_PAGE__", "about:index", CanvasAppType.UNKNOWN); }
        public Node GetEasyAccessPageNode() { return new MutableNode(null, "Easy Access", "__EASY_ACCESS__", "about:easyaccess", CanvasAppType.UNKNOWN); }
        public string GetClientVersion() { return "7.70 example"; }
        public string GetPatchLevel() { return "Patch Level 1"; }
        /// <summary>
        /// The result argument is left as the caller passed it, so whatever default the runtime
        /// puts there stands as the user's answer; only the message is recorded and printed.
        /// </summary>
        public void EvShowModalDialog(int messageType, string title, string message, int buttons, ref int result) { Dialogs.Add(message); Say("EvShowModalDialog", messageType, title, message); }
        public void EvRefreshSAPBrowserCanvas() { Say("EvRefreshSAPBrowserCanvas"); }
        /// <summary>
        /// Each call builds a new root with no connection and no URL and waits synchronously for
        /// every logged-in connection's tree, because this member returns a Node rather than a
        /// Task.
        /// </summary>
        public Node GetFederatedVirtualRoot()
        {
            var root = new MutableNode(null, "Root", "__FEDERATED_ROOT__", null, CanvasAppType.UNKNOWN);
            foreach (Connection c in HttpRuntime.INSTANCE.Connections.Where(c => c.IsLoggedIn))
                foreach (Node n in c.GetNavigationTree().GetAwaiter().GetResult()) root.AddChild(n);
            return root;
        }
        // Recents: the nodes navigated to, last first (LRU) or most often first (MFU); favorites: the backends' favorites menus.
        private IEnumerable<Link> Navigated { get { return Navigations.Where(c => c.Node != null).Select(c => new Link(c.Node)).Reverse(); } }
        /// <summary>
        /// GroupBy keeps groups in the order of their first element, so B, A, A becomes B, A: each
        /// node once, most recent first.
        /// </summary>
        public IRecent[] GetRecentsLru() { return Navigated.GroupBy(l => l.NodeId).Select(g => g.First()).ToArray(); }
        /// <summary>
        /// OrderByDescending is stable, so nodes with equal counts keep their recency order; B, A,
        /// A becomes A (two visits), then B.
        /// </summary>
        public IRecent[] GetRecentsMfu() { return Navigated.GroupBy(l => l.NodeId).OrderByDescending(g => g.Count()).Select(g => g.First()).ToArray(); }
        public Task<IFavorite[]> GetFavorites()
        {
            // Only HTTP connections that are logged in and already have a root contribute; each
            // favorites-menu node is wrapped in a Link.
            return Task.FromResult(HttpRuntime.INSTANCE.Connections.OfType<HttpConnection>().Where(c => c.IsLoggedIn && c.Root != null)
                .SelectMany(c => c.Root.GetFavoritesMenuChildren()).Select(n => (IFavorite)new Link(n)).ToArray());
        }
        /// <summary>
        /// A Link copies the node's id, display name and URL when it is made, so a later change to
        /// the node does not reach recents or favorites already handed out; Name is the display
        /// name.
        /// </summary>
        public class Link : IRecent, IFavorite
        {
            public Link(Node n) { NodeId = n.Id; DisplayName = n.DisplayName; Url = n.Url; }
            public string NodeId { get; } public string DisplayName { get; } public string Url { get; }
            public string Name { get { return DisplayName; } }
        }

        public void EvReceiveEvent(string nameSpace, string name, string parameter) { Say("EvReceiveEvent", nameSpace, name, parameter); }
        public void EvUnsubscribedReceiveEvent(string nameSpace, string name, string parameter) { Say("EvUnsubscribedReceiveEvent", nameSpace, name, parameter); }
        public void EvEPCMSetPopupSize(object width, object height) { Say("EvEPCMSetPopupSize", width, height); }
        public ExternalJsProxy Windows { get; set; }
        /// <summary>
        /// The opener is looked up in the proxy by the session id's text; when no proxy is set or
        /// it finds nothing, the value the runtime passed in stays.
        /// </summary>
        public void EvGetOpenerWindowExternal(SessionId sessionId, ref IWindowExternal openerExternal) { openerExternal = Windows?.GetWindowExternal(sessionId.ToString()) ?? openerExternal; }
    }

    /// <summary>The host's user actions, one command per line.</summary>
    public class Commands
    {
        private readonly TextWriter _out;
        public HostEvents Events { get; }
        /// <summary>
        /// Set only by "use"; until then, commands that dereference it throw
        /// NullReferenceException, which Execute prints as an error line.
        /// </summary>
        public Connection Current { get; private set; }
        /// <summary>
        /// Every session this class opens registers its window.external here, so "js" calls and the
        /// host's opener lookups reach it.
        /// </summary>
        public ExternalJsProxy Proxy { get; } = new ExternalJsProxy();
        /// <summary>
        /// Keyed by the session id's text, the same text "session" and "sidepanel" print and later
        /// commands take as their first word.
        /// </summary>
        public Dictionary<string, Session> Sessions { get; } = new Dictionary<string, Session>();
        /// <summary>
        /// Credentials come from Main's arguments or from "logon USER PASSWORD" and stay for every
        /// later logon.
        /// </summary>
        public string User { get; set; }
        public string Password { get; set; }

        public Commands(string landscapeFile, TextWriter output)
        {
            _out = output;
            // Windows is wired to this Proxy so EvGetOpenerWindowExternal finds the pages this
            // class registers.
            Events = new HostEvents(output) { Windows = Proxy };
            Landscape.FilePath = landscapeFile;
            ThemeManager.CurrentInstance.UseThemesMode = ThemeManager.UseThemes.Optional;
            ThemeManager.CurrentInstance.Runtime = HttpRuntime.INSTANCE;
            // The host's landscape path and theme settings are set before Init, and the one
            // HostEvents object is handed in as both the runtime's and the session context's sink.
            HttpRuntime.INSTANCE.Init(Events, Events);
        }

        public void PrintConnections()
        {
            foreach (Connection c in HttpRuntime.INSTANCE.Connections)
                _out.WriteLine("connection '" + c.Name + "' type=" + c.Type + " url=" + c.Url + " state=" + c.Status.State);
        }

        public async Task Execute(string line)
        {
            // Words are split on single spaces with empty entries dropped, so "  tree   x" gives
            // ["tree", "x"]; a blank line or one starting with "#" is skipped.
            string[] a = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0 || a[0].StartsWith("#")) return;
            try
            {
                await Run(a[0], a.Skip(1).ToArray(), line.Trim());
                com.sap.nw.nwbc.uiutil.api.UI.Thread.Run((state, args) => { }); // what the command queued for the UI (e.g. an error dialog) shows first
            }
            catch (Exception e)
            {
                // Any exception from a command, including bad or missing arguments, ends only that
                // command; the loop in Main goes on with the next line.
                _out.WriteLine("error: " + e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// The cast throws InvalidCastException when the current connection is not an HTTP one,
        /// which ends the command with an error line.
        /// </summary>
        private HttpConnection Http { get { return (HttpConnection)Current; } }

        /// <summary>
        /// Args are the words after the command; the trimmed line is kept for commands that need
        /// text with spaces (use, js, console, intapi). Too few args throw
        /// IndexOutOfRangeException.
        /// </summary>
        private async Task Run(string command, string[] args, string line)
        {
            switch (command)
            {
                case "connections": PrintConnections(); break;
                case "add": // the host's connection editor: TYPE is fiori or an nwbc type (CLASSIC, PORTAL, ...)
                    NwbcConfiguration.Instance.AddService(args[1].ToLowerInvariant() == "fiori" ? new LandscapeServiceFiori { Name = args[0], Url = args[2] }
                        : (LandscapeService)new LandscapeServiceNwbc { Name = args[0], Url = args[2], Type = (NwbcConnectionTypeID)Enum.Parse(typeof(NwbcConnectionTypeID), args[1], true) });
                    break;
                case "rename":
                    // Named throws InvalidOperationException when no connection has that name.
                    NwbcConfiguration.Instance.RenameService(Named(args[0]).LandscapeService, args[1]);
                    break;
                case "delete":
                    NwbcConfiguration.Instance.DeleteService(Named(args[0]).LandscapeService);
                    break;
                case "use":
                    // The name is everything after "use " on the trimmed line, so it may hold
                    // spaces: "use my system" selects the connection named "my system".
                    Current = Named(line.Substring(4).Trim());
                    _out.WriteLine("using '" + Current.Name + "'");
                    break;
                case "logon":
                    // With fewer than two arguments the credentials given before are kept.
                    if (args.Length >= 2) { User = args[0]; Password = args[1]; }
                    if (Current is HttpConnection)
                        Http.GetLoginScreen = c => new LoginDialog(c, User, Password);
                    // Connect runs on a pool thread with a fresh window id and is awaited before
                    // the state is printed.
                    await Task.Run(() => Current.Connect(new CanvasWindowId()));
                    if (Current is FioriConnection && User != null) // the host's browser opens the start URL; the person logs on in the page
                        new LoginDialog(Current, User, Password).Logon(new com.sap.nw.nwbc.httpruntime.login.data.LoginData { ConnectionUrl = Current.StartupUrl, Client = Current.Client, LoginLanguage = Current.Language });
                    _out.WriteLine("state=" + Current.Status.State + " url=" + Current.Url);
                    break;
                case "info":
                    foreach (var p in new[] { SystemInfoParamT.SystemID, SystemInfoParamT.Client, SystemInfoParamT.Language, SystemInfoParamT.LogonUser, SystemInfoParamT.FullName })
                        _out.WriteLine(p + "=" + Current.GetSysParamValue(p));
                    break;
                case "tree":
                    // PrintTree descends depth first, indenting two spaces per level, and awaits
                    // each node's children in turn.
                    foreach (Node n in await Current.GetNavigationTree()) await PrintTree(n, 0);
                    break;
                case "children":
                    // Find throws ArgumentException when the id is unknown to the current
                    // connection.
                    foreach (Node n in await (await Find(args[0])).GetChildren()) PrintNode(n, 0);
                    break;
                case "find":
                    Node found = await Find(args[0]);
                    PrintNode(found, 0);
                    foreach (Node n in await found.GetSidePanelApplications()) _out.WriteLine("  sidepanel " + n.Id + " '" + n.DisplayName + "'");
                    // A link without children prints "0 below".
                    foreach (Link l in await found.GetLinks()) _out.WriteLine("  link " + l.Id + " '" + l.DisplayName + "' " + (l.Children?.Count ?? 0) + " below");
                    break;
                case "menus":
                    foreach (Node n in await Current.GetMenuTree()) _out.WriteLine("menu " + n.Id + " '" + n.DisplayName + "'");
                    foreach (Node n in await Current.GetHelpTree()) _out.WriteLine("help " + n.Id + " '" + n.DisplayName + "'");
                    foreach (Node n in await Current.GetPersonalizationTree()) _out.WriteLine("personalize " + n.Id + " '" + n.DisplayName + "'");
                    break;
                case "sapmenu": // the host's setting: the SAP menu instead of the role menus
                    // Only the exact lowercase word "on" switches the SAP menu on; any other word
                    // switches it off.
                    HttpRuntime.UseSapMenuTreeInsteadOfRoleTree = args[0] == "on";
                    break;
                case "reload": // the host's refresh: the tree is loaded again in the background (the host prints EvContentChanged)
                    Http.ReloadNavigationTree();
                    break;
                case "logoff":
                    Current.Shutdown();
                    Current.ClearAll(); // the host drops the session's data, so the next logon starts afresh
                    await Task.Delay(500); // the backend's logoff answer, sent in the background, expires the session cookies: let it land before a next logon
                    _out.WriteLine("state=" + Current.Status.State);
                    break;
                case "navigate":
                    // The mode word is optional and matched case-insensitively against
                    // LsapiNavMode; without it DEFAULT is used.
                    LsapiNavMode mode = args.Length > 1 ? (LsapiNavMode)Enum.Parse(typeof(LsapiNavMode), args[1], true) : LsapiNavMode.DEFAULT;
                    // Only the target and the mode are given; all the other request fields are
                    // null.
                    _out.WriteLine("resolved=" + await Http.ResolveAndNavigate(new NavTargetResolvingRequest(args[0], mode, null, null, null, null, null, null, null, null, null, null, null)));
                    break;
                case "obn":
                    // The sum before the call lets the wait below end on the first new navigation
                    // or dialog, whichever comes.
                    int told = Events.Navigations.Count + Events.Dialogs.Count;
                    // A new session on the first top-level node (or the startup URL) provides the
                    // page's EPCM; the three words go to doObjBasedNavigate with null as its third
                    // argument.
                    _out.WriteLine("resolved=" + ((EpcmApi)External(await NewSession(null)).epcm).doObjBasedNavigate(args[0], args[1], null, args[2]));
                    // SpinUntil gives up after 10000 ms and its false result is ignored, so a call
                    // that leads nowhere ends the command silently.
                    System.Threading.SpinWait.SpinUntil(() => Events.Navigations.Count + Events.Dialogs.Count > told, 10000); // the page's call returns before the navigation
                    break;
                case "resolve":
                    var resolution = await Http.ResolveNwbcUrl(new SapNwbcUrl { CompleteUrl = args[0] });
                    _out.WriteLine("url=" + resolution.ResolvedUrl + " type=" + resolution.NodeType + " mode=" + resolution.Mode + " node=" + resolution.NodeId);
                    break;
                case "ext2int":
                    _out.WriteLine(await Http.RequestExtIntConversion(args[0], null));
                    break;
                case "search":
                    var provider = new TransactionSearchProvider(Current);
                    var service = (TypeAheadSearchService)provider.Services[0];
                    // A missing query word searches with empty text; the token is never cancelled,
                    // and each item must be a SearchItemWithNode or the cast throws.
                    foreach (SearchItem item in await service.GetSearchItems(provider, args.Length > 0 ? args[0] : "", new SortedMatches(), default(System.Threading.CancellationToken)))
                        _out.WriteLine("found " + ((SearchItemWithNode)item).Node.Id + " '" + ((SearchItemWithNode)item).Node.DisplayName + "'");
                    break;
                case "providers":
                    foreach (UrlSearchProvider p in await Http.GetSearchProviders()) _out.WriteLine("provider '" + p.DisplayName + "' " + p.UrlTemplate);
                    break;
                case "associated":
                    // The service name comes from the connection's AssociatedAppsService
                    // parameter; Expand is set for every query.
                    var query = new SearchParams { Service = Current.GetSysParamValue(SystemInfoParamT.AssociatedAppsService), NodeId = args[0], Expand = true, Connection = Current };
                    foreach (Node n in await AssociatedWebservice.GetAssociated(query, default(System.Threading.CancellationToken))) PrintNode(n, 0);
                    break;
                case "themes":
                    var themes = CacheManagerFactory.GetCacheManager(CacheManagerType.Theme, true); // the host's theme cache: the CSS of the user's theme, under its URL
                    // The entry is found under the CSSUrl parameter and only the first CSS line is
                    // printed, with the trailing "\r" trimmed: "a{}\r\nb{}" prints "a{}"; no
                    // content prints nothing after "css=".
                    string themeCss = (string)themes.GetContent(themes.GetCacheEntry(Current.GetSysParamValue(SystemInfoParamT.CSSUrl)));
                    _out.WriteLine("backend theme available=" + ThemeManager.CurrentInstance.IsCustomThemeAvailableAtBackend + " css=" + (themeCss == null ? "" : themeCss.Split('\n')[0].TrimEnd()));
                    break;
                case "ticket":
                    var sapgui = new SapguiUrl(args[0]);
                    // The system id is taken from the parsed URL and the client from the current
                    // connection; only the ticket's type and length are printed, length 0 when
                    // there is no value.
                    var ticket = await Http.GetSapguiLogonTicket(sapgui, Current.Client, sapgui.SystemId);
                    _out.WriteLine("ticket type=" + ticket.Key + " length=" + (ticket.Value != null ? ticket.Value.Length : 0));
                    break;
                case "tags":
                    var tagged = (Current as FioriConnection)?.SubConnection ?? Http; // the GUI client runs against the backend behind a launchpad
                    // The second word is optional; a null answer prints "no tags".
                    _out.WriteLine(await tagged.RequestTagInfo(args[0], args.Length > 1 ? args[1] : null) ?? "no tags");
                    break;
                case "alias":
                    // A null answer means no destination is known for the alias.
                    var rfc = await HttpRuntimeUtil.GetRfcDestinationDetails(Http, args[0]);
                    _out.WriteLine(rfc == null ? "no destination" : "destination=" + rfc.RfcDestination + " server=" + rfc.ServerName + " system=" + rfc.SystemId + " client=" + rfc.Client);
                    break;
                case "niping":
                    _out.WriteLine("reachable=" + NiPing.TryToConnect(args[0], args[1]));
                    break;
                case "session":
                    // Without a node id the session opens on the first top-level node, or on the
                    // startup URL when the tree is empty.
                    var session = await NewSession(args.Length > 0 ? args[0] : null);
                    // An opener id this class does not know throws KeyNotFoundException after the
                    // session is already open and registered.
                    if (args.Length > 1) session.RelatedSessions = new[] { Sessions[args[1]].Id }; // opened by that session's window
                    _out.WriteLine("session " + session.Id);
                    break;
                case "js":
                    // The three words after "js" are passed as they stand and the rest of the line
                    // is the JSON argument text, "[]" when nothing follows.
                    _out.WriteLine("result " + Proxy.jsProxyHandler(args[0], args[1], args[2], JsonArguments(line, 4)));
                    break;
                case "close": // the host closes the page's browser: its window.external is disposed
                    // The steps go in order: the window.external leaves the proxy, the session's
                    // data context is cleared, and the entry is dropped; an unknown id fails at
                    // the second step.
                    Proxy.RemoveWindowExternal(null, args[0]);
                    Sessions[args[0]].SetDataContext(null, null);
                    Sessions.Remove(args[0]);
                    break;
                case "console": // window.external.console, reached as the page's script does; the text goes to the trace
                    object console = External(Sessions[args[0]]).console;
                    // The method is looked up by its exact, case-sensitive name and called with
                    // the rest of the line (null when there is none); a name that is not found
                    // gives null and the call throws.
                    console.GetType().GetMethod(args[1]).Invoke(console, new object[] { RestOfLine(line, 3) });
                    break;
                case "wait": // let the page callbacks and navigations still under way arrive
                    // The argument is milliseconds; non-numeric text throws FormatException.
                    await Task.Delay(int.Parse(args[0]));
                    break;
                case "intapi": // no JSON proxy reaches Intapi's methods: called as the COM path of the other browser does
                    object intapi = External(Sessions[args[0]]).Intapi;
                    // The first public method with that name is taken; parameter types are not
                    // compared.
                    var call = intapi.GetType().GetMethods().First(m => m.Name == args[1]);
                    // The JSON must be an array: DeserializeObject gives object[] for it, while an
                    // object gives a dictionary and the cast throws.
                    var given = (object[])new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(JsonArguments(line, 3));
                    // Given values fill the parameters in order, numbers are turned into enum
                    // values where an enum is expected, and missing ones take their defaults, so
                    // each parameter without a default must be given.
                    _out.WriteLine("result " + call.Invoke(intapi, call.GetParameters().Select((p, i) => i >= given.Length ? p.DefaultValue : p.ParameterType.IsEnum ? Enum.ToObject(p.ParameterType, given[i]) : given[i]).ToArray()));
                    break;
                case "sidepanel":
                    // The main session must be a SapSession; its private EPCM becomes the main
                    // EPCM of a new side-panel EPCM whose script calls go to Print.
                    var main = (SapSession)Sessions[args[0]];
                    var mainEpcm = (MainEpcmApi)External(main).getPrivateEpcm();
                    var sideEpcm = new SidepanelEpcmApi(EpcmApi.Features.All, Print);
                    sideEpcm.SetMainEpcm(mainEpcm);
                    // Only side panels listed for the main session's node can be opened; any other
                    // id throws ArgumentException naming both ids.
                    var app = (await main.Node.GetSidePanelApplications()).FirstOrDefault(n => n.Id == args[1]) ?? throw new ArgumentException("no side panel " + args[1] + " beside " + main.Node.Id);
                    var side = new SidePanelSession(app, sideEpcm, new SidepanelLShapeApi());
                    side.ScriptExecutor = Print;
                    // The side session is registered like NewSession's sessions, so its id works
                    // with js, console, intapi and close.
                    Proxy.AddWindowExternal((WindowExternalAbstract)side.WindowExternal);
                    Sessions[side.Id.ToString()] = side;
                    _out.WriteLine("sidepanel " + side.Id);
                    break;
                case "flp":
                    var flp = (FioriEpcmApi)External(Sessions[args[0]]).getPrivateEpcm();
                    // The command-line URL is set only around doEventFlpReady and cleared right
                    // after, so later launchpad events do not see it.
                    if (args.Length > 1) // as if the host had been started with this launchpad intent on its command line
                        com.sap.nw.nwbc.config.CommandLineOptions.SapNwbcUrl = new SapNwbcUrl { CompleteUrl = Current.StartupUrl + args[1], Intent = args[1] };
                    flp.doEventFlpReady();
                    com.sap.nw.nwbc.config.CommandLineOptions.SapNwbcUrl = null;
                    _out.WriteLine("flp ready=" + ((FioriConnection)Current).FlpReadyToUse);
                    var loaded = new System.Threading.ManualResetEvent(false); // the sub-connection is made and loads in the background
                    // The sub-connection is polled for up to 100 × 50 ms, five seconds in all.
                    for (int i = 0; i < 100 && ((FioriConnection)Current).SubConnection == null; i++) await Task.Delay(50);
                    ((FioriConnection)Current).SubConnection?.ExecuteAfterSystemInfoIsLoaded(() => loaded.Set());
                    _out.WriteLine("sub-connection system info loaded=" + loaded.WaitOne(5000));
                    break;
                case "identify":
                    var done = new System.Threading.ManualResetEvent(false);
                    // The URL text is passed both as a string and as a Uri, so a relative or
                    // malformed URL throws UriFormatException before anything is sent.
                    RemoteSystemInfoWorker.AsyncProvideSystemInfo(data =>
                    {
                        _out.WriteLine(data == null ? "identified nothing" : "identified system=" + data.SystemId + " client=" + data.Client + " language=" + data.Language + " user=" + data.User);
                        done.Set();
                        return null;
                    }, args[0], new Uri(args[0]), Current);
                    // After ten seconds without an answer the command ends without printing
                    // anything.
                    done.WaitOne(10000);
                    break;
                case "simulate":
                    // The simulator stays on for the rest of the run; the response path is made
                    // absolute against the current directory.
                    BackendSimulator.Instance.UseBackendSimulator = true;
                    BackendSimulator.Instance.SimulationType = (SimulationType)Enum.Parse(typeof(SimulationType), args[0], true);
                    BackendSimulator.Instance.SetBackendResponsePath(BackendSimulator.Instance.SimulationType, Path.GetFullPath(args[1]));
                    _out.WriteLine("simulating " + BackendSimulator.Instance.SimulationType);
                    break;
                default:
                    _out.WriteLine("unknown command: " + command);
                    break;
            }
        }

        /// <summary>The JSON arguments: the rest of the line after the first <paramref name="words"/> words ("[]" when none).</summary>
        private static string JsonArguments(string line, int words)
        {
            // "js 3 epcm getX [1, 2]" with four words gives "[1, 2]"; a line with no text after
            // the fourth word gives "[]".
            return RestOfLine(line, words) ?? "[]";
        }

        /// <summary>The rest of the line after the first <paramref name="words"/> words (null when none).</summary>
        private static string RestOfLine(string line, int words)
        {
            // At most words + 1 pieces are made, so the last piece keeps its inner spaces:
            // "console 3 log hello world" with three words gives "hello world", and with nothing
            // after the third word the result is null.
            return line.Split(new[] { ' ' }, words + 1, StringSplitOptions.RemoveEmptyEntries).Skip(words).FirstOrDefault();
        }

        /// <summary>The host's browser: prints what the page would be called with.</summary>
        private object Print(object function, object arg, object args = null)
        {
            // An array of arguments is described element by element and joined by ", "; Print("f",
            // 1, new object[] { "a", "b" }) prints "[page] f(1, a, b)", and a null third argument
            // prints "[page] f(1)".
            string text = args is object[] list ? string.Join(", ", list.Select(Describe)) : Describe(args);
            _out.WriteLine("[page] " + Describe(function) + "(" + Describe(arg) + (text.Length > 0 ? ", " + text : "") + ")");
            return null;
        }

        private static string Describe(object o)
        {
            // An EPCM event is shown by namespace, name and data object; any other value by
            // ToString, with null as empty text.
            if (o is EpcmEvent e) return "EpcmEvent " + e.eventNameSpace + "::" + e.eventName + " " + e.dataObject;
            return o == null ? "" : o.ToString();
        }

        /// <summary>
        /// Both casts throw InvalidCastException for sessions of other kinds.
        /// </summary>
        private static HttpRuntimeWindowExternal External(Session session) { return (HttpRuntimeWindowExternal)((SapSession)session).WindowExternal; }

        private async Task<Session> NewSession(string nodeId)
        {
            // The ?? applies only to the branch without a node id: an id that is not found throws
            // from Find, while an empty tree falls back to a URL node on the startup URL.
            Node node = nodeId != null ? await Find(nodeId) : (await Current.GetNavigationTree()).FirstOrDefault()
                ?? new MutableNode(Current, Current.Name, "startup", Current.StartupUrl, CanvasAppType.URL); // a launchpad's root is empty
            // The page's script calls go to Print, and the session is registered with the proxy
            // and under its id before it is returned.
            var session = (SapSession)Current.CreateSession(node);
            session.ScriptExecutor = Print;
            Proxy.AddWindowExternal((WindowExternalAbstract)session.WindowExternal);
            Sessions[session.Id.ToString()] = session;
            return session;
        }

        /// <summary>
        /// The name must match exactly, case-sensitively; the first connection with it is taken and
        /// none throws InvalidOperationException.
        /// </summary>
        private static Connection Named(string name) { return HttpRuntime.INSTANCE.Connections.First(c => c.Name == name); }

        private async Task<Node> Find(string id)
        {
            Node n = await Current.FindNode(id);
            if (n == null) throw new ArgumentException("no node " + id);
            return n;
        }

        private void PrintNode(Node n, int level)
        {
            _out.WriteLine(new string(' ', 2 * level) + n.Id + " '" + n.DisplayName + "' " + n.CanvAppType + (n.IsHidden ? " hidden" : "") + " " + n.Url);
        }

        private async Task PrintTree(Node n, int level)
        {
            PrintNode(n, level);
            foreach (Node c in await n.GetChildren()) await PrintTree(c, level + 1);
        }
    }

    public static class Program
    {
        /// <summary>Example.exe LANDSCAPE.XML [USER PASSWORD]; commands on standard input.</summary>
        public static int Main(string[] args)
        {
            // Without arguments the landscape is "landscape.xml" in the current directory.
            var commands = new Commands(args.Length > 0 ? args[0] : "landscape.xml", Console.Out);
            // Credentials are taken only when both user and password are given; a lone user is
            // ignored.
            if (args.Length >= 3) { commands.User = args[1]; commands.Password = args[2]; }
            commands.PrintConnections();
            string line;
            // Input is read to its end; each line is echoed with "> " before its output, and every
            // command finishes before the next is read.
            while ((line = Console.ReadLine()) != null)
            {
                Console.WriteLine("> " + line);
                commands.Execute(line).GetAwaiter().GetResult();
            }
            // The exit code is 0 whatever the commands did.
            return 0;
        }
    }
}
