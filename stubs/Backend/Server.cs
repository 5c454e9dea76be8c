// Stand-in for the business backend server (an ABAP application server with its NWBC services,
// and a portal). A small HttpListener server on 127.0.0.1:PORT (PORT = first argument) that
// computes every answer from the files in data/ next to the exe and from the request.
// This file: start-up, request context, sessions, logon, logoff, routing, simple pages.
//
// Logon (ABAP): POST form (application/x-www-form-urlencoded) with sap-user, sap-password,
// sap-client, sap-language to any page path (e.g. /sap/bc/nwbc/). The same fields are also taken
// from the query string (query logon), and "Authorization: Basic" works too.
// Logon (portal): the same with j_user (or j_username), j_password, j_client, j_language.
// Reentrance ticket logon: sap-mysapred=<ticket from TicketIssuer> (form, query or header).
// Success: 200 + small HTML page (or the asked resource), cookies (Path=/)
//   ABAP:   SAP_SESSIONID_<SID>_<client>=<id> and MYSAPSSO2=<ticket>
//   portal: JSESSIONID=<id> and MYSAPSSO2=<ticket>
// Failure (unknown user, wrong password, wrong client, used ticket): HTTP 401 with the logon form
// page (it contains id="logon-error"); no cookie is set. So a logon client detects failure by the
// status code 401 and success by 200 plus the session cookie.
// Session: a request is logged on when it carries a valid SAP_SESSIONID_*, JSESSIONID or
// MYSAPSSO2 cookie (or a header sap-mysapsso: <MYSAPSSO2 value>); if sap-client is in the query,
// the session's client must equal it (query or form). Anything without a session gets 401 (pages: with the logon
// form), except the public parts: theme CSS, logoff, TicketIssuer (answers without Ticket).
// ~api services answer under any path prefix, e.g. /nwbc/~api/getSystemInfo as well.
// /sap/public/bc/icf/logoff ends the sessions of the cookies sent; their cookies stop working.
// Pages: /sap/bc/ui2/flp = launchpad start page; any other path of a logged-on user = a small
// application page (web GUI, Web Dynpro, portal). GET /__shutdown stops the server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

namespace BackendStandIn
{
    class Session
    {
        public string Id, Sso2, User, Client, Language;
        public bool Portal;
    }

    /// <summary>One request: normalized path, arguments (query + form), cookies, session.</summary>
    class Ctx
    {
        public HttpListenerContext C;
        public string Path, Lp, Body = "", Base;
        public Dictionary<string, string> Args = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public List<KeyValuePair<string, string>> Cookies = new List<KeyValuePair<string, string>>();
        public Session S;
        public bool JustLoggedOn;
        public string Arg(string name) => Args.TryGetValue(name, out var v) && v.Length > 0 ? v : null;
        public string Arg(params string[] names) => names.Select(Arg).FirstOrDefault(v => v != null);
    }

    static partial class Server
    {
        static string DataDir;
        static HttpListener Listener;
        static readonly object Lock = new object();
        static readonly Dictionary<string, Session> Sessions = new Dictionary<string, Session>();
        static readonly Dictionary<string, Session> BySso2 = new Dictionary<string, Session>();
        static readonly Dictionary<string, Session> Reentrance = new Dictionary<string, Session>();

        static int Main(string[] args)
        {
            if (args.Length < 1 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("usage: Backend.exe PORT");
                return 2;
            }
            DataDir = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            Listener = new HttpListener();
            Listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            Listener.Prefixes.Add("http://localhost:" + port + "/"); // a second host name (e.g. a GUI URL on another host)
            Listener.Start();
            Console.WriteLine("listening on " + port);
            Console.Out.Flush();
            while (Listener.IsListening)
            {
                HttpListenerContext c;
                try { c = Listener.GetContext(); }
                catch (Exception) { break; }
                ThreadPool.QueueUserWorkItem(_ => Handle(c));
            }
            return 0;
        }

        static void Handle(HttpListenerContext c)
        {
            var x = new Ctx { C = c };
            try
            {
                Parse(x);
                Route(x);
            }
            catch (Exception e)
            {
                try { Send(x, 500, "text/plain", "internal error: " + e.Message); } catch (Exception) { }
            }
        }

        // ---------- request parsing ----------

        static void Parse(Ctx x)
        {
            var req = x.C.Request;
            string raw = req.RawUrl ?? "/";
            int q = raw.IndexOf('?');
            // "/sap(bD1lbiZjPTEwMA==)/bc/..." carries URL-mangled session data: drop "(...)".
            x.Path = Regex.Replace(Unescape(q < 0 ? raw : raw.Substring(0, q)), @"\([^/)]*\)", "");
            x.Lp = x.Path.ToLowerInvariant();
            x.Base = "http://" + (req.Headers["Host"] ?? "127.0.0.1:" + req.LocalEndPoint.Port);
            if (q >= 0) AddArgs(x.Args, raw.Substring(q + 1));
            if (req.HasEntityBody)
                using (var r = new StreamReader(req.InputStream, Encoding.UTF8)) x.Body = r.ReadToEnd();
            if ((req.ContentType ?? "").IndexOf("form-urlencoded", StringComparison.OrdinalIgnoreCase) >= 0)
                AddArgs(x.Args, x.Body);
            foreach (var part in (req.Headers["Cookie"] ?? "").Split(';'))
            {
                int eq = part.IndexOf('=');
                if (eq > 0) x.Cookies.Add(new KeyValuePair<string, string>(part.Substring(0, eq).Trim(), part.Substring(eq + 1).Trim()));
            }
        }

        public static void AddArgs(Dictionary<string, string> into, string query)
        {
            foreach (var part in query.Split('&'))
            {
                if (part.Length == 0) continue;
                int eq = part.IndexOf('=');
                string k = Unescape(eq < 0 ? part : part.Substring(0, eq)), v = eq < 0 ? "" : Unescape(part.Substring(eq + 1));
                if (!into.ContainsKey(k)) into[k] = v;
            }
        }

        static string Unescape(string s)
        {
            try { return Uri.UnescapeDataString(s.Replace('+', ' ')); } catch (Exception) { return s; }
        }

        // ---------- data ----------

        public static XElement Data(string file) => XElement.Load(System.IO.Path.Combine(DataDir, file));
        public static string Stamp(string file) => File.GetLastWriteTimeUtc(System.IO.Path.Combine(DataDir, file)).ToString("yyyyMMddHHmmss");
        public static string A(XElement e, string name) => (string)e?.Attribute(name) ?? "";

        public static XElement FindUser(string name) =>
            Data("users.xml").Elements("user").FirstOrDefault(u => string.Equals(A(u, "name"), name, StringComparison.OrdinalIgnoreCase));

        /// <summary>Placeholder values for templates in the data files: {BASE}, {CLIENT}, ...</summary>
        public static Dictionary<string, string> Vars(Ctx x)
        {
            var sys = Data("system.xml");
            var u = x.S != null ? FindUser(x.S.User) : null;
            string first = A(u, "firstName"), last = A(u, "lastName");
            var v = new Dictionary<string, string>
            {
                ["BASE"] = x.Base, ["PORT"] = x.Base.Substring(x.Base.LastIndexOf(':') + 1),
                ["SID"] = A(sys, "sid"), ["CLIENT"] = x.S?.Client ?? x.Arg("sap-client") ?? A(sys, "client"),
                ["LANGUAGE"] = x.S?.Language ?? A(sys, "language"), ["USER"] = x.S?.User ?? "",
                ["FIRST_NAME"] = first, ["LAST_NAME"] = last, ["FULL_NAME"] = (first + " " + last).Trim(),
                ["EMAIL"] = A(u, "email"), ["THEME"] = u != null && A(u, "theme") != "" ? A(u, "theme") : A(sys, "theme"),
                ["CONTEXT"] = x.S == null ? "" : x.S.Id.Substring(0, 12).ToUpperInvariant(),
            };
            foreach (var a in sys.Element("URLS")?.Attributes() ?? Enumerable.Empty<XAttribute>()) v["URL:" + a.Name.LocalName] = a.Value;
            return v;
        }

        public static string Fill(string s, Dictionary<string, string> v) =>
            Regex.Replace(s ?? "", @"\{([A-Z_]+)\}", m => v.TryGetValue(m.Groups[1].Value, out var r) ? r : m.Value);

        /// <summary>Deep copy of a data element with all placeholders filled.</summary>
        public static XElement Filled(XElement e, Dictionary<string, string> v)
        {
            var c = new XElement(e);
            foreach (var t in c.DescendantNodesAndSelf().OfType<XText>()) t.Value = Fill(t.Value, v);
            foreach (var a in c.DescendantsAndSelf().SelectMany(d => d.Attributes())) a.Value = Fill(a.Value, v);
            return c;
        }

        // ---------- answers ----------

        public static void Send(Ctx x, int status, string type, string body)
        {
            var r = x.C.Response;
            r.StatusCode = status;
            r.ContentType = type + "; charset=utf-8";
            if (status == 401) r.AddHeader("WWW-Authenticate", "Basic realm=\"SAP NetWeaver stand-in\"");
            var bytes = new UTF8Encoding(false).GetBytes(body);
            r.ContentLength64 = bytes.Length;
            r.OutputStream.Write(bytes, 0, bytes.Length);
            r.OutputStream.Close();
        }

        static readonly XNamespace Asx = "http://www.sap.com/abapxml";

        /// <summary>ABAP XML answer: &lt;asx:abap&gt;&lt;asx:values&gt;content&lt;/asx:values&gt;&lt;/asx:abap&gt;.</summary>
        public static void SendAbap(Ctx x, params object[] content) =>
            SendXml(x, 200, new XElement(Asx + "abap", new XAttribute(XNamespace.Xmlns + "asx", Asx),
                new XAttribute("version", "1.0"), new XElement(Asx + "values", content)));

        public static void SendXml(Ctx x, int status, XElement e) =>
            Send(x, status, "text/xml", "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + e.ToString(SaveOptions.DisableFormatting));

        static string Html(string title, string body) =>
            "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>" + WebUtility.HtmlEncode(title) + "</title></head><body>" + body + "</body></html>";

        // ---------- sessions ----------

        static void SetCookie(Ctx x, string name, string value, bool expire = false) =>
            x.C.Response.AppendHeader("Set-Cookie", name + "=" + value + "; Path=/" + (expire ? "; Expires=Thu, 01 Jan 1970 00:00:00 GMT" : "") + "; HttpOnly");

        static string SessionCookie(Session s) => s.Portal ? "JSESSIONID" : "SAP_SESSIONID_" + A(Data("system.xml"), "sid") + "_" + s.Client;

        /// <summary>The session of the request's cookies (or sap-mysapsso header), null if none is valid.</summary>
        static Session Auth(Ctx x)
        {
            var found = new List<Session>();
            lock (Lock)
            {
                foreach (var c in x.Cookies)
                {
                    if ((c.Key.StartsWith("SAP_SESSIONID_", StringComparison.OrdinalIgnoreCase) || c.Key == "JSESSIONID") && Sessions.TryGetValue(c.Value, out var s)) found.Add(s);
                    if (c.Key == "MYSAPSSO2" && BySso2.TryGetValue(c.Value, out var t)) found.Add(t);
                }
                var h = x.C.Request.Headers["sap-mysapsso"];
                if (h != null && BySso2.TryGetValue(h.Trim(), out var u)) found.Add(u);
            }
            string client = x.Arg("sap-client");
            return found.FirstOrDefault(s => client == null || s.Client == client);
        }

        /// <summary>Logon with the request's credentials, if it has any. Returns null when the request
        /// carries none, otherwise whether the logon succeeded (x.S is then the new session).</summary>
        static bool? CredentialLogon(Ctx x)
        {
            string ticket = x.Arg("sap-mysapred") ?? x.C.Request.Headers["sap-mysapred"];
            if (ticket != null)
            {
                Session from;
                lock (Lock) { if (Reentrance.TryGetValue(ticket.Trim(), out from)) Reentrance.Remove(ticket.Trim()); }
                return from != null && StartSession(x, from.User, from.Client, from.Language, from.Portal);
            }
            bool portal = x.Arg("j_user", "j_username") != null;
            string user = x.Arg("sap-user", "j_user", "j_username"), pwd = x.Arg(portal ? "j_password" : "sap-password");
            string client = x.Arg(portal ? "j_client" : "sap-client", "sap-client"), lang = x.Arg(portal ? "j_language" : "sap-language", "sap-language");
            var basic = x.C.Request.Headers["Authorization"];
            if (user == null && basic != null && basic.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                var up = Encoding.UTF8.GetString(Convert.FromBase64String(basic.Substring(6).Trim()));
                int colon = up.IndexOf(':');
                user = up.Substring(0, Math.Max(colon, 0)); pwd = up.Substring(colon + 1);
                portal = x.Lp.StartsWith("/irj");
            }
            if (user == null) return null;
            var u = FindUser(user);
            if (u == null || A(u, "password") != pwd || (client != null && client != A(u, "client"))) return false;
            return StartSession(x, A(u, "name").ToUpperInvariant(), A(u, "client"), (lang ?? A(u, "language")).ToUpperInvariant(), portal);
        }

        static bool StartSession(Ctx x, string user, string client, string lang, bool portal)
        {
            var s = new Session { Id = Guid.NewGuid().ToString("N"), Sso2 = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N"), User = user, Client = client, Language = lang, Portal = portal };
            lock (Lock) { Sessions[s.Id] = s; BySso2[s.Sso2] = s; }
            SetCookie(x, SessionCookie(s), s.Id);
            SetCookie(x, "MYSAPSSO2", s.Sso2);
            x.S = s;
            x.JustLoggedOn = true;
            return true;
        }

        static void Logoff(Ctx x)
        {
            var ended = new List<string>();
            lock (Lock)
            {
                foreach (var c in x.Cookies)
                {
                    Session s = null;
                    if (c.Key.StartsWith("SAP_SESSIONID_", StringComparison.OrdinalIgnoreCase) || c.Key == "JSESSIONID") Sessions.TryGetValue(c.Value, out s);
                    else if (c.Key == "MYSAPSSO2") BySso2.TryGetValue(c.Value, out s);
                    if (s == null) continue;
                    Sessions.Remove(s.Id); BySso2.Remove(s.Sso2);
                    ended.Add(s.User);
                }
            }
            foreach (var c in x.Cookies.Where(c => c.Key.StartsWith("SAP_SESSIONID_") || c.Key == "JSESSIONID" || c.Key == "MYSAPSSO2"))
                SetCookie(x, c.Key, "", true);
            Send(x, 200, "text/html", Html("Logged off", "<p id=\"logoff\">" + (ended.Count > 0 ? "Logged off: " + string.Join(", ", ended.Distinct()) : "No session") + "</p>"));
        }

        /// <summary>HTML logon form with the ABAP or the portal field names.</summary>
        static void LogonPage(Ctx x, string error)
        {
            bool portal = x.Lp.StartsWith("/irj") || x.Lp.StartsWith("/ticketissuer");
            var sys = Data("system.xml");
            string[] f = portal ? new[] { "j_user", "j_password", "j_client", "j_language" } : new[] { "sap-user", "sap-password", "sap-client", "sap-language" };
            var sb = new StringBuilder("<form id=\"logon\" method=\"post\" action=\"" + WebUtility.HtmlEncode(x.Path) + "\">");
            if (error != null) sb.Append("<p class=\"error\" id=\"logon-error\">" + WebUtility.HtmlEncode(error) + "</p>");
            sb.Append("<input name=\"" + f[0] + "\"><input type=\"password\" name=\"" + f[1] + "\">");
            sb.Append("<input name=\"" + f[2] + "\" value=\"" + A(sys, "client") + "\"><input name=\"" + f[3] + "\" value=\"" + A(sys, "language") + "\">");
            sb.Append("<button type=\"submit\">Log On</button></form>");
            Send(x, 401, "text/html", Html("Logon " + A(sys, "sid"), sb.ToString()));
        }

        // ---------- routing ----------

        static void Route(Ctx x)
        {
            string lp = x.Lp;
            if (lp == "/__shutdown")
            {
                Send(x, 200, "text/plain", "bye");
                new Thread(() => { Thread.Sleep(200); Listener.Stop(); Environment.Exit(0); }).Start();
                return;
            }
            if (lp.StartsWith("/sap/public/bc/icf/logoff")) { Logoff(x); return; }
            if (lp.Contains("/nwbc/baselib/") && lp.EndsWith("/shelldesktop.css")) { ThemeCss(x); return; }

            var logon = CredentialLogon(x);
            if (logon == false) { LogonPage(x, "Logon failed: name or password is incorrect, or the client is wrong"); return; }
            if (x.S == null) x.S = Auth(x);

            string api = null;
            int i = lp.IndexOf("/~api/");
            if (i >= 0) api = lp.Substring(i + 6).Split('/')[0];
            else if (lp.EndsWith("/nwbc_ext2int")) api = "nwbc_ext2int";
            else if (lp.EndsWith("/ticketissuer")) api = "ticketissuer";
            bool soap = x.C.Request.HttpMethod == "POST" && x.Body.Contains("http://schemas.xmlsoap.org/soap/envelope/");

            if (api == "ticketissuer") { TicketIssuer(x); return; }
            if (x.S == null)
            {
                if (api != null || soap) Send(x, 401, "text/plain", "no session: log on first");
                else LogonPage(x, null);
                return;
            }
            if (soap) { PortalSoap(x); return; }
            if (api != null) { Api(x, api); return; }
            if (lp.StartsWith("/sap/bc/ui2/flp")) { Launchpad(x); return; }
            var sysName = A(Data("system.xml"), "sid");
            if (x.JustLoggedOn)
            {
                Send(x, 200, "text/html", Html("Logged on", "<p id=\"logon-ok\">User " + x.S.User + " logged on to " + sysName + ", client " + x.S.Client + ", language " + x.S.Language + "</p>"));
                return;
            }
            // Any other page of a logged-on user (web GUI, Web Dynpro apps, portal pages, ...).
            string what = x.Arg("~transaction") ?? x.Path.TrimEnd('/').Split('/').Last();
            Send(x, 200, "text/html", Html(what, "<h1>" + WebUtility.HtmlEncode(what) + "</h1><p id=\"app\">" + WebUtility.HtmlEncode(x.Path) +
                "</p><p>User " + x.S.User + ", client " + x.S.Client + ", system " + sysName + "</p>"));
        }

        /// <summary>Minimal launchpad start page: one tile per visible leaf of the user's menu.</summary>
        static void Launchpad(Ctx x)
        {
            var v = Vars(x);
            var tiles = Tree(x, "USER_MENU").Concat(Tree(x, "FAVORITES")).Where(e => e.Leaf.Name == "leaf" && A(e.Leaf, "hidden") != "X")
                .Select(e => "<li><a href=\"" + WebUtility.HtmlEncode(LeafUrl(e.Leaf, v)) + "\">" + WebUtility.HtmlEncode(A(e.Leaf, "text")) + "</a></li>");
            Send(x, 200, "text/html", Html("Launchpad " + v["SID"], "<h1 id=\"flp\">Welcome " + WebUtility.HtmlEncode(v["FULL_NAME"]) + "</h1><ul>" + string.Concat(tiles) + "</ul>"));
        }
    }
}
