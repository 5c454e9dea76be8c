// The start: plays the host program's part. It points the host stand-in at a landscape file, hands
// the runtime its event sinks and the logon dialog, lists the connections, then runs one command per
// line from standard input the way the host does when its user acts (see README).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using com.sap.nw.nwbc.config.ServiceLandscape;
using com.sap.nw.nwbc.httpruntime.core;
using com.sap.nw.nwbc.httpruntime.navigation.core;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.model.api.windowexternal;
using com.sap.nw.nwbc.standin.login;

namespace Example
{
    /// <summary>The host's event sinks: print what the runtime tells the host.</summary>
    public class HostEvents : IRuntimeEvents, ISessionContextEvents
    {
        private readonly TextWriter _out;
        public HostEvents(TextWriter output) { _out = output; }
        public List<NavigationContext> Navigations { get; } = new List<NavigationContext>();

        private void Say(string what, params object[] args) { _out.WriteLine("[host] " + what + " " + string.Join(" ", args)); }

        public void OnNavigate(NavigationContext context)
        {
            Navigations.Add(context);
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
        public Task<KeyValuePair<bool, Node>> FindClientNode(string uniqueId) { return Task.FromResult(new KeyValuePair<bool, Node>(false, null)); }
        public Task<Node> FindNodeById(string id) { return Task.FromResult<Node>(null); }
        public Node GetIndexPageNode() { return null; }
        public Node GetEasyAccessPageNode() { return null; }
        public string GetClientVersion() { return "7.70 example"; }
        public string GetPatchLevel() { return "Patch Level 1"; }
        public void EvShowModalDialog(int messageType, string title, string message, int buttons, ref int result) { Say("EvShowModalDialog", messageType, title, message); }
        public void EvRefreshSAPBrowserCanvas() { Say("EvRefreshSAPBrowserCanvas"); }
        public Node GetFederatedVirtualRoot() { return null; }
        public IRecent[] GetRecentsLru() { return new IRecent[0]; }
        public IRecent[] GetRecentsMfu() { return new IRecent[0]; }
        public Task<IFavorite[]> GetFavorites() { return Task.FromResult(new IFavorite[0]); }

        public void EvReceiveEvent(string nameSpace, string name, string parameter) { Say("EvReceiveEvent", nameSpace, name, parameter); }
        public void EvUnsubscribedReceiveEvent(string nameSpace, string name, string parameter) { Say("EvUnsubscribedReceiveEvent", nameSpace, name, parameter); }
        public void EvEPCMSetPopupSize(object width, object height) { Say("EvEPCMSetPopupSize", width, height); }
        public void EvGetOpenerWindowExternal(SessionId sessionId, ref IWindowExternal openerExternal) { }
    }

    /// <summary>The host's user actions, one command per line.</summary>
    public class Commands
    {
        private readonly TextWriter _out;
        public HostEvents Events { get; }
        public Connection Current { get; private set; }
        public string User { get; set; }
        public string Password { get; set; }

        public Commands(string landscapeFile, TextWriter output)
        {
            _out = output;
            Events = new HostEvents(output);
            Landscape.FilePath = landscapeFile;
            HttpRuntime.INSTANCE.Init(Events, Events);
        }

        public void PrintConnections()
        {
            foreach (Connection c in HttpRuntime.INSTANCE.Connections)
                _out.WriteLine("connection '" + c.Name + "' type=" + c.Type + " url=" + c.Url + " state=" + c.Status.State);
        }

        public async Task Execute(string line)
        {
            string[] a = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0 || a[0].StartsWith("#")) return;
            try
            {
                await Run(a[0], a.Skip(1).ToArray(), line.Trim());
            }
            catch (Exception e)
            {
                _out.WriteLine("error: " + e.GetType().Name + ": " + e.Message);
            }
        }

        private HttpConnection Http { get { return (HttpConnection)Current; } }

        private async Task Run(string command, string[] args, string line)
        {
            switch (command)
            {
                case "connections": PrintConnections(); break;
                case "use":
                    Current = HttpRuntime.INSTANCE.Connections.First(c => c.Name == line.Substring(4).Trim());
                    _out.WriteLine("using '" + Current.Name + "'");
                    break;
                case "logon":
                    if (args.Length >= 2) { User = args[0]; Password = args[1]; }
                    if (Current is HttpConnection)
                    {
                        Http.User = User;
                        Http.GetLoginScreen = c => new LoginDialog(c, Password);
                    }
                    await Task.Run(() => Current.Connect(new CanvasWindowId()));
                    _out.WriteLine("state=" + Current.Status.State + " url=" + Current.Url);
                    break;
                case "info":
                    foreach (var p in new[] { SystemInfoParamT.SystemID, SystemInfoParamT.Client, SystemInfoParamT.Language, SystemInfoParamT.LogonUser, SystemInfoParamT.FullName })
                        _out.WriteLine(p + "=" + Current.GetSysParamValue(p));
                    break;
                case "tree":
                    foreach (Node n in await Current.GetNavigationTree()) await PrintTree(n, 0);
                    break;
                case "children":
                    foreach (Node n in await (await Find(args[0])).GetChildren()) PrintNode(n, 0);
                    break;
                case "find":
                    PrintNode(await Find(args[0]), 0);
                    break;
                case "menus":
                    foreach (Node n in await Current.GetMenuTree()) _out.WriteLine("menu " + n.Id + " '" + n.DisplayName + "'");
                    foreach (Node n in await Current.GetHelpTree()) _out.WriteLine("help " + n.Id + " '" + n.DisplayName + "'");
                    foreach (Node n in await Current.GetPersonalizationTree()) _out.WriteLine("personalize " + n.Id + " '" + n.DisplayName + "'");
                    break;
                case "logoff":
                    Current.Shutdown();
                    _out.WriteLine("state=" + Current.Status.State);
                    break;
                default:
                    _out.WriteLine("unknown command: " + command);
                    break;
            }
        }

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
            var commands = new Commands(args.Length > 0 ? args[0] : "landscape.xml", Console.Out);
            if (args.Length >= 3) { commands.User = args[1]; commands.Password = args[2]; }
            commands.PrintConnections();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                Console.WriteLine("> " + line);
                commands.Execute(line).GetAwaiter().GetResult();
            }
            return 0;
        }
    }
}
