// Stand-in for the business backend server: the ABAP NWBC services (~api/...), answered from
// data/system.xml, users.xml, menu.xml and catalog.xml. All paths are matched without case and
// wherever "~api/NAME" appears in the path (e.g. /sap/bc/nwbc/~api/GetSystemInfo).
//
// Resolving services, query (or form) arguments, names taken from the request classes
// NavTargetResolvingRequest / OBNResolvingRequest / NavigationResolvingRequest:
//   ~api/EPCM_DO_NAVIGATE?target=<NavigationTarget>[&parameters=<UnescapedParameters, escaped>]
//       target: a menu entry's target attribute, its UNIQUE_ID (also as ls-navigation://ID or
//       nwbc-navigation://ID), TR:<tcode> or an absolute http(s) URL (answered as itself); a "?query"
//       on the target is treated as parameters.
//   ~api/EPCM_DO_OBJECT_BASED_NAVIGATE?system_alias=<SystemAlias>&object_type=<ObjectName>
//       &method=<MethodName>[&resolving_mode=<ResolvingMode>][&parameters=...]
//   ~api/RESOLVE_NAVIGATION?append_query_parms_to_url=X&source=<url-encoded sap-nwbc URL>
//       the source's query may name sap-nwbc-node=ID, tr_code=TCODE, target=..., object_type+method
//   <base>/nwbc_ext2int?sap-system=SID&tr_code=TCODE (or node=ID / target=...)
//   All four also take postbody=<a=1&b=2> (added to POST_BODY) and sap-nwbc-context (ignored).
// Answer: <RESOLVING_RESULT> with TARGET_URL (absolute; parameters appended to its query),
// REPORT_TYPE, MODE (EPCM mode name, only when the entry has navmode), ANSWER_CACHEABLE (X when
// no parameters), SM59_RFC_DEST_NAME, POST_BODY/IHTTPNVP(NAME,VALUE), NAVIGATION_ENTRY (the menu
// item fields). Unknown target: HTTP 200 with <RESOLVING_RESULT><UNRESOLVED_PORTAL_URL>X
// </UNRESOLVED_PORTAL_URL><ERROR_TEXT>...</ERROR_TEXT> and no TARGET_URL / NAVIGATION_ENTRY.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace BackendStandIn
{
    /// <summary>A menu folder or leaf with its place in the flattened tree.</summary>
    class Entry
    {
        public XElement Leaf;
        public string Parent, Role;
        public int Level, Sort;
    }

    static partial class Server
    {
        static void Api(Ctx x, string api)
        {
            switch (api)
            {
                case "getsysteminfo": SystemInfo(x); break;
                case "getnavigationtrees": Trees(x, false); break;
                case "getnavigationtree": Trees(x, true); break;
                case "epcm_do_navigate":
                case "epcm_do_object_based_navigate":
                case "resolve_navigation":
                case "nwbc_ext2int": Resolve(x, api); break;
                case "getqueriedapplications": Search(x); break;
                case "getassociated":
                case "getassociatedapps":
                case "getassociatedlinks":
                case "getassociatedsearches": Associated(x, api); break;
                case "getthemes": Themes(x); break;
                case "get_gui_tags4screen": Tags(x); break;
                case "resolvesystemalias": Alias(x); break;
                case "listsystemaliases": Aliases(x); break;
                default: Send(x, 404, "text/plain", "unknown service ~api/" + api); break;
            }
        }

        static XElement E(string name, string value) => string.IsNullOrEmpty(value) ? null : new XElement(name, value);
        static bool Eq(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        static Regex Glob(string p) => new Regex("^" + Regex.Escape(p).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase);
        static IEnumerable<string> List(string s) => s.Split(',').Select(t => t.Trim()).Where(t => t.Length > 0);

        static string Hash(string s)
        {
            uint h = 2166136261;
            foreach (char c in s) h = (h ^ c) * 16777619;
            return h.ToString("X8");
        }

        // ---------- system info ----------

        /// <summary>~api/GetSystemInfo: SYSTEM_INFO with CONFIGURATION (system.xml, filled), USER_INFO
        /// (session user: computed keys, then system.xml defaults, then the user's upper-case
        /// attributes), GENERAL_BUFFER_INFO (file time stamps, tag count) and WHITE_LIST.</summary>
        static void SystemInfo(Ctx x)
        {
            var sys = Data("system.xml");
            var v = Vars(x);
            var ui = new XElement("USER_INFO");
            void Put(string k, string val) { if (!string.IsNullOrEmpty(val)) ui.SetElementValue(k, val); }
            Put("CLIENT", v["CLIENT"]);
            Put("LANGUAGE", v["LANGUAGE"]);
            var u = FindUser(x.S.User);
            var menu = Data("menu.xml");
            Put("USER", x.S.User);
            Put("FIRST_NAME", v["FIRST_NAME"]); Put("LAST_NAME", v["LAST_NAME"]); Put("FULL_NAME", v["FULL_NAME"]);
            Put("EMAIL", v["EMAIL"]); Put("THEME", v["THEME"]);
            Put("ROLES_KEY", "R" + Hash(A(u, "roles")));
            Put("ROLES_TIMESTAMP", Stamp("menu.xml"));
            Put("SAP_MENU_KEY", "SAP_MENU_" + x.S.Language);
            Put("SAP_MENU_NAME", A(menu.Element("sapmenu"), "text"));
            Put("SAP_MENU_TIMESTAMP", Stamp("menu.xml"));
            Put("FAVORITES_KEY", "FAV_" + x.S.User);
            Put("FAVORITES_TIMESTAMP", Stamp("menu.xml"));
            foreach (var t in sys.Element("USER_INFO")?.Elements() ?? Enumerable.Empty<XElement>())
                if (ui.Element(t.Name) == null) Put(t.Name.LocalName, Fill(t.Value, v));
            foreach (var a in u.Attributes().Where(a => a.Name.LocalName == a.Name.LocalName.ToUpperInvariant()))
                Put(a.Name.LocalName, Fill(a.Value, v));
            var tags = Data("catalog.xml").Element("tags")?.Elements("tag").Count() ?? 0;
            var buffer = new XElement("GENERAL_BUFFER_INFO", E("SAP_MENU_TIMESTAMP", Stamp("menu.xml")),
                E("GUI_TAG_TIMESTAMP", Stamp("catalog.xml")), E("GUI_TAGS_COUNT", tags.ToString()),
                E("GUI_TAGS_MAX_REQUEST_SIZE", A(sys, "tagsMaxRequestSize")));
            var wl = sys.Element("WHITE_LIST");
            SendAbap(x, new XElement("SYSTEM_INFO", Filled(sys.Element("CONFIGURATION"), v), ui, buffer, wl == null ? null : Filled(wl, v)));
        }

        // ---------- menus ----------

        static IEnumerable<string> Roles(XElement user) => List(A(user, "roles"));

        static void Flatten(IEnumerable<XElement> nodes, string role, string parent, int level, List<Entry> into)
        {
            int n = 0;
            foreach (var e in nodes.Where(e => e.Name == "folder" || e.Name == "leaf"))
            {
                into.Add(new Entry { Leaf = e, Parent = parent, Role = role, Level = level, Sort = ++n * 10 });
                if (e.Name == "folder") Flatten(e.Elements(), role, A(e, "id"), level + 1, into);
            }
        }

        /// <summary>Flattened USER_MENU (the user's roles), SAP_MENU or FAVORITES (the user's).</summary>
        static List<Entry> Tree(Ctx x, string tree)
        {
            var menu = Data("menu.xml");
            var list = new List<Entry>();
            if (tree == "USER_MENU")
                foreach (var r in Roles(FindUser(x.S.User)))
                    foreach (var role in menu.Elements("role").Where(e => Eq(A(e, "name"), r)))
                        Flatten(role.Elements(), A(role, "name"), null, 1, list);
            if (tree == "SAP_MENU")
                Flatten(menu.Element("sapmenu")?.Elements() ?? Enumerable.Empty<XElement>(), null, null, 1, list);
            if (tree == "FAVORITES")
                foreach (var f in menu.Elements("favorites").Where(e => Eq(A(e, "user"), x.S.User)))
                    Flatten(f.Elements(), null, null, 1, list);
            int top = 0;
            foreach (var e in list.Where(e => e.Parent == null)) e.Sort = ++top * 10;
            return list;
        }

        static List<Entry> MenuEntries(Ctx x) => Tree(x, "USER_MENU").Concat(Tree(x, "FAVORITES")).Concat(Tree(x, "SAP_MENU")).ToList();

        /// <summary>Absolute URL of a leaf: its url attribute, or the system.xml URLS template of its type.</summary>
        public static string LeafUrl(XElement l, Dictionary<string, string> v)
        {
            string t = A(l, "url");
            if (t == "" && !v.TryGetValue("URL:" + A(l, "type"), out t)) return null;
            return Fill(t.Replace("{TCODE}", A(l, "tcode")).Replace("{APP}", A(l, "app")), v);
        }

        static readonly Dictionary<string, string> ItemAttrs = new Dictionary<string, string>
        {
            ["description"] = "DESCRIPTION", ["hidden"] = "IS_HIDDEN", ["sidepanel"] = "IS_SIDE_PANEL",
            ["linkcollection"] = "LINK_COLLECTION", ["mode"] = "WINDOW_MODE", ["rfc"] = "SM59_RFC_DEST_NAME",
            ["icon"] = "ICON", ["home"] = "IS_HOME_PAGE", ["rarely"] = "IS_SELDOMLY_USED", ["system"] = "TARGET_SYSTEM",
            ["disabled"] = "IS_DISABLED",
        };

        /// <summary>A menu entry in the element names ABAPNavigationTreeParser.ParseNode reads.
        /// Upper-case attributes in menu.xml are copied as elements of the same name.</summary>
        static XElement Item(string name, Entry e, Dictionary<string, string> v, bool sidePanels)
        {
            var it = new XElement(name);
            var l = e.Leaf;
            bool folder = l.Name == "folder";
            void Put(string k, string val) { if (!string.IsNullOrEmpty(val)) it.SetElementValue(k, val); }
            Put("UNIQUE_ID", A(l, "id"));
            Put("OBJECT_ID", A(l, "id"));
            Put("PARENT_ID", e.Parent);
            Put("REPORT_TYPE", folder ? "FL" : A(l, "type"));
            Put("TEXT", A(l, "text"));
            if (!folder) Put("URL", LeafUrl(l, v));
            Put("MENU_LEVEL", e.Level.ToString());
            Put("SORT_ORDER", e.Sort.ToString());
            Put("AGR_NAME", e.Role);
            if (folder && l.Elements().Any()) Put("HAS_CHILDREN", "X");
            foreach (var a in l.Attributes())
            {
                string n = a.Name.LocalName;
                if (ItemAttrs.TryGetValue(n, out var k)) Put(k, a.Value);
                else if (n == n.ToUpperInvariant()) Put(n, Fill(a.Value, v));
            }
            if (sidePanels && A(l, "sidepanels") != "")
                it.Add(new XElement("SIDE_PANELS", List(A(l, "sidepanels")).Select(id => new XElement("SIDE_PANEL", new XElement("UNIQUE_ID", id)))));
            return it;
        }

        /// <summary>~api/getnavigationtrees?request_user_menu=X&amp;request_sap_menu=X&amp;request_favorites=X
        /// (none of them = all three). Each tree element starts with its *_INFO element.</summary>
        static void Trees(Ctx x, bool single)
        {
            var v = Vars(x);
            var content = new List<XElement>();
            string stamp = Stamp("menu.xml");
            if (single)
            {
                content.Add(new XElement("NAVIGATION_TREE", Tree(x, "USER_MENU").Select(e => Item("item", e, v, true)), ""));
                SendAbap(x, content.ToArray());
                return;
            }
            bool um = x.Arg("request_user_menu") == "X", sm = x.Arg("request_sap_menu") == "X", fav = x.Arg("request_favorites") == "X";
            if (!um && !sm && !fav) um = sm = fav = true;
            if (um)
            {
                var items = Tree(x, "USER_MENU");
                content.Add(new XElement("USER_MENU", new XElement("USER_MENU_INFO", items.Count == 0 ? E("MENU_EMPTY", "X") : null,
                    E("TIMESTAMP", stamp), E("ROLES", string.Join(",", Roles(FindUser(x.S.User))))), items.Select(e => Item("item", e, v, true))));
            }
            if (sm)
                content.Add(new XElement("SAP_MENU", new XElement("SAP_MENU_INFO", E("ANSWER_CACHABLE", "X"), E("TIMESTAMP", stamp)),
                    Tree(x, "SAP_MENU").Select(e => Item("item", e, v, true))));
            if (fav)
                content.Add(new XElement("FAVORITES", new XElement("FAVORITES_INFO", E("TIMESTAMP", stamp)),
                    Tree(x, "FAVORITES").Select(e => Item("item", e, v, true))));
            SendAbap(x, content.ToArray());
        }

        // ---------- resolving ----------

        static void Resolve(Ctx x, string api)
        {
            var q = new Dictionary<string, string>(x.Args, StringComparer.OrdinalIgnoreCase);
            string source = x.Arg("source");
            if (source != null && source.Contains("?")) AddArgs(q, source.Substring(source.IndexOf('?') + 1));
            string Get(params string[] names) => names.Select(n => q.TryGetValue(n, out var s) && s.Length > 0 ? s : null).FirstOrDefault(s => s != null);

            string parameters = Get("parameters");
            string target = Get("target", "navigation_target");
            string node = Get("sap-nwbc-node", "node", "node_id"), tcode = Get("tr_code", "tcode", "~transaction", "transaction");
            string obj = Get("object_type", "object", "object_name"), method = Get("method", "operation"), alias = Get("system_alias");
            if (target != null)
            {
                int k = target.IndexOf('?');
                if (k >= 0) { parameters = parameters == null ? target.Substring(k + 1) : parameters + "&" + target.Substring(k + 1); target = target.Substring(0, k); }
                foreach (var pre in new[] { "ls-navigation://", "nwbc-navigation://" })
                    if (target.StartsWith(pre, StringComparison.OrdinalIgnoreCase)) target = target.Substring(pre.Length);
                if (target.StartsWith("TR:", StringComparison.OrdinalIgnoreCase)) { tcode = target.Substring(3); target = null; }
            }

            var leaves = MenuEntries(x).Where(e => e.Leaf.Name == "leaf").ToList();
            Entry hit = null;
            if (target != null) hit = leaves.FirstOrDefault(e => Eq(A(e.Leaf, "target"), target)) ?? leaves.FirstOrDefault(e => Eq(A(e.Leaf, "id"), target));
            if (hit == null && obj != null && method != null)
                hit = leaves.FirstOrDefault(e => List(A(e.Leaf, "obn")).Any(o => Eq(o, obj + "." + method))
                    && (alias == null || A(e.Leaf, "alias") == "" || Eq(A(e.Leaf, "alias"), alias)));
            if (hit == null && node != null) hit = leaves.FirstOrDefault(e => Eq(A(e.Leaf, "id"), node));
            if (hit == null && tcode != null)
            {
                hit = leaves.FirstOrDefault(e => Eq(A(e.Leaf, "tcode"), tcode));
                var tr = Data("catalog.xml").Element("transactions")?.Elements("tr").FirstOrDefault(t => Eq(A(t, "code"), tcode));
                if (hit == null && tr != null)
                    hit = new Entry { Leaf = new XElement("leaf", new XAttribute("id", "TR_" + A(tr, "code")), new XAttribute("type", "TR"),
                        new XAttribute("tcode", A(tr, "code")), new XAttribute("text", A(tr, "text"))), Level = 1, Sort = 10 };
            }
            if (hit == null && target != null && Regex.IsMatch(target, "^https?://", RegexOptions.IgnoreCase)) // a URL target is its own answer
                hit = new Entry { Leaf = new XElement("leaf", new XAttribute("id", "URL_" + target.GetHashCode().ToString("X")), new XAttribute("type", "URL"),
                    new XAttribute("url", target), new XAttribute("text", target)), Level = 1, Sort = 10 };
            if (hit == null)
            {
                string what = target ?? (obj != null ? alias + "." + obj + "." + method : null) ?? node ?? tcode ?? source ?? "(nothing)";
                SendAbap(x, new XElement("RESOLVING_RESULT", E("UNRESOLVED_PORTAL_URL", "X"), E("ERROR_TEXT", "No navigation target found for " + what)));
                return;
            }

            var v = Vars(x);
            var l = hit.Leaf;
            string url = LeafUrl(l, v);
            if (url != null && parameters != null) url += (url.Contains("?") ? "&" : "?") + parameters;
            var post = new Dictionary<string, string>();
            foreach (var p in new[] { A(l, "post"), Get("postbody") ?? "" }) AddArgs(post, p);
            SendAbap(x, new XElement("RESOLVING_RESULT",
                E("TARGET_URL", url), E("REPORT_TYPE", A(l, "type")), E("MODE", A(l, "navmode")),
                E("ANSWER_CACHEABLE", parameters == null ? "X" : null), E("SM59_RFC_DEST_NAME", A(l, "rfc")),
                post.Count == 0 ? null : new XElement("POST_BODY", post.Select(p => new XElement("IHTTPNVP", E("NAME", p.Key), E("VALUE", p.Value)))),
                Item("NAVIGATION_ENTRY", hit, v, false)));
        }

        // ---------- search, associated items, themes, tags, aliases, tickets ----------

        /// <summary>~api/GetQueriedApplications?query=*text* : wildcard match (* and ?, no case) on
        /// code/name or text. More than maxHits matches: maxHits+1 are sent plus POSSIBLY_MORE_HITS.</summary>
        static void Search(Ctx x)
        {
            var cat = Data("catalog.xml");
            var v = Vars(x);
            var re = Glob(x.Arg("query") ?? "*");
            int max = int.TryParse(A(cat, "maxHits"), out int m) ? m : 50;
            var groups = new[] { "transactions", "webdynpro", "fpm" }.Select(g => cat.Element(g)).ToArray();
            var hits = groups.SelectMany(g => g?.Elements() ?? Enumerable.Empty<XElement>())
                .Where(e => re.IsMatch(A(e, "code")) || re.IsMatch(A(e, "name")) || re.IsMatch(A(e, "text"))).ToList();
            bool more = hits.Count > max;
            var sent = new HashSet<XElement>(hits.Take(max + 1));
            XElement Group(string name, XElement g, Func<XElement, XElement> app) => new XElement(name, new XElement("URL", Fill(A(g, "url"), v)),
                new XElement("APPLICATIONS", g?.Elements().Where(sent.Contains).Select(app), ""));
            SendAbap(x, new XElement("QUERIED_APPLICATIONS",
                Group("TRANSACTIONS", groups[0], e => new XElement("APPLICATION", E("NAME", A(e, "code")), E("DESCRIPTION", A(e, "text")))),
                Group("WEB_DYNPRO_ABAPS", groups[1], e => new XElement("APPLICATION", E("NAME", A(e, "name")), E("DESCRIPTION", A(e, "text")), E("URL_TOKEN", A(e, "name")))),
                Group("FPM_SAVED_SEARCHES", groups[2], e => new XElement("APPLICATION", E("ID", A(e, "id")), E("NAME", A(e, "name")), E("DESCRIPTION", A(e, "text")), E("URL_TOKEN", A(e, "token")))),
                more ? E("POSSIBLY_MORE_HITS", "X") : null));
        }

        /// <summary>~api/GetAssociated[Apps|Links|Searches]?role=&amp;nodeid=&amp;wda=&amp;tr=&amp;url=&amp;expand=true :
        /// the "related" entries of the matching menu leaves (Apps: not URL, Links: URL, Searches: ES).</summary>
        static void Associated(Ctx x, string api)
        {
            var v = Vars(x);
            var leaves = MenuEntries(x).Where(e => e.Leaf.Name == "leaf").ToList();
            string role = x.Arg("role"), node = x.Arg("nodeid"), wda = x.Arg("wda"), tr = x.Arg("tr"), url = x.Arg("url");
            var from = leaves.Where(e => (role == null || Eq(e.Role, role)) &&
                ((node != null && Eq(A(e.Leaf, "id"), node)) || (wda != null && Eq(A(e.Leaf, "app"), wda)) || (tr != null && Eq(A(e.Leaf, "tcode"), tr)) ||
                 (url != null && (LeafUrl(e.Leaf, v) ?? "").IndexOf(url, StringComparison.OrdinalIgnoreCase) >= 0)));
            Func<string, bool> kind = api == "getassociatedlinks" ? t => t == "URL" : api == "getassociatedsearches" ? t => t == "ES" :
                api == "getassociatedapps" ? (Func<string, bool>)(t => t != "URL") : t => true;
            var related = from.SelectMany(e => List(A(e.Leaf, "related"))).Distinct()
                .Select(id => leaves.FirstOrDefault(e => A(e.Leaf, "id") == id)).Where(e => e != null && kind(A(e.Leaf, "type"))).ToList();
            if (x.Arg("expand") == "true")
                SendAbap(x, new XElement("NODES", related.Select(e => new XElement("NODE", E("REPORT_TYPE", A(e.Leaf, "type")), E("TEXT", A(e.Leaf, "text")),
                    E("DESCRIPTION", A(e.Leaf, "description")), E("OBJECT_ID", A(e.Leaf, "id")), E("IS_HIDDEN", A(e.Leaf, "hidden")), E("URL", LeafUrl(e.Leaf, v)))), ""));
            else
                SendAbap(x, new XElement("NODE_IDS", related.Select(e => new XElement("NODE_ID", A(e.Leaf, "id"))), ""));
        }

        /// <summary>~api/GetThemes: THEMES/THEME(ID, NAME, URL = "id@themeRoot").</summary>
        static void Themes(Ctx x)
        {
            var th = Data("system.xml").Element("THEMES");
            string root = Fill(A(th, "root"), Vars(x));
            SendAbap(x, new XElement("THEMES", th.Elements("theme").Select(t =>
                new XElement("THEME", E("ID", A(t, "id")), E("NAME", A(t, "name")), E("URL", A(t, "id") + "@" + root)))));
        }

        /// <summary>&lt;themeRoot&gt;/NWBC/baseLib/&lt;id&gt;/shellDesktop.css, built from the theme's attributes (public).</summary>
        static void ThemeCss(Ctx x)
        {
            var parts = x.Path.Split('/');
            string id = parts[parts.Length - 2];
            var t = Data("system.xml").Element("THEMES")?.Elements("theme").FirstOrDefault(e => Eq(A(e, "id"), id));
            if (t == null) { Send(x, 404, "text/plain", "unknown theme " + id); return; }
            var vars = t.Attributes().Where(a => a.Name != "id" && a.Name != "name").Select(a => "--" + a.Name.LocalName + ":" + a.Value + ";");
            Send(x, 200, "text/css", "/* shellDesktop.css, theme " + A(t, "id") + " (" + A(t, "name") + ") */\n:root{" + string.Concat(vars) +
                "}\nbody{background:var(--background);color:var(--text);font-family:var(--font)}\n.sapShell{background:var(--shell)}\na{color:var(--brand)}\n");
        }

        /// <summary>~api/get_gui_tags4screen?program_name=PROG[&amp;screen_number=NNNN] (also program=, screen=):
        /// tags whose program pattern (may hold *) matches. No program: all tags.</summary>
        static void Tags(Ctx x)
        {
            string prog = x.Arg("program_name", "program", "prog"), screen = x.Arg("screen_number", "screen", "dynpro");
            var tags = Data("catalog.xml").Element("tags")?.Elements("tag") ?? Enumerable.Empty<XElement>();
            tags = tags.Where(t => (prog == null || Glob(A(t, "program")).IsMatch(prog)) &&
                (screen == null || A(t, "screen") == "" || A(t, "screen").TrimStart('0') == screen.TrimStart('0')));
            SendAbap(x, new XElement("GUI_TAGS", E("GUI_TAG_TIMESTAMP", Stamp("catalog.xml")), tags.Select(t => new XElement("item",
                E("PROGRAM_NAME", A(t, "program")), E("SCREEN_NUMBER", A(t, "screen")), E("TAG_ID", A(t, "id")), E("GUI_SCRIPT_ID", A(t, "script")),
                E("IS_SAP_TAG", A(t, "sap")), E("LIFETIME", A(t, "lifetime")), E("DATA_ELEMENT", A(t, "element")))), ""));
        }

        static IEnumerable<XElement> AliasData() => Data("system.xml").Element("ALIASES")?.Elements("alias") ?? Enumerable.Empty<XElement>();

        /// <summary>~api/ResolveSystemAlias?system_alias=NAME : SYSTEM_DATA(CLIENT, LANGUAGE, RFC_DEST(...));
        /// unknown alias: 404.</summary>
        static void Alias(Ctx x)
        {
            string name = x.Arg("system_alias");
            var al = AliasData().FirstOrDefault(a => Eq(A(a, "name"), name));
            if (al == null) { Send(x, 404, "text/plain", "unknown system alias " + name); return; }
            SendAbap(x, new XElement("SYSTEM_DATA", E("CLIENT", A(al, "client")), E("LANGUAGE", A(al, "language") != "" ? A(al, "language") : x.S.Language),
                new XElement("RFC_DEST", al.Attributes().Where(a => a.Name.LocalName == a.Name.LocalName.ToUpperInvariant()).Select(a => E(a.Name.LocalName, a.Value)))));
        }

        /// <summary>~api/ListSystemAliases : SYSTEM_ALIASES/SYSTEM_ALIAS(NAME, DESCRIPTION).</summary>
        static void Aliases(Ctx x) =>
            SendAbap(x, new XElement("SYSTEM_ALIASES", E("LAST_MODIFIED", Stamp("system.xml")),
                AliasData().Select(a => new XElement("SYSTEM_ALIAS", E("NAME", A(a, "name")), E("DESCRIPTION", A(a, "DESCRIPTION"))))));

        /// <summary>/sap/bc/nwbc/TicketIssuer?required_abap_runtime_version=3.1.0&amp;sap-client=100 :
        /// TICKET_ISSUER(RUNTIME_VERSION, Ticket). Without a session of that client no Ticket (so the
        /// client logs on); a too-old runtime gives ERROR instead. A ticket works once, as sap-mysapred.</summary>
        static void TicketIssuer(Ctx x)
        {
            string ver = Data("system.xml").Element("CONFIGURATION")?.Element("RUNTIME_VERSION")?.Value ?? "0.0.0";
            var r = new XElement("TICKET_ISSUER", E("RUNTIME_VERSION", ver));
            string need = x.Arg("required_abap_runtime_version");
            if (need != null && Version.TryParse(need, out var nv) && new Version(ver) < nv)
                r.Add(E("ERROR", "runtime version " + ver + " is lower than the required " + need));
            else if (x.S != null)
            {
                var bytes = new byte[20];
                using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
                string t = Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
                lock (Lock) Reentrance[t] = new Session { User = x.S.User, Client = x.S.Client, Language = x.S.Language, Portal = x.S.Portal };
                r.Add(E("Ticket", t));
            }
            SendAbap(x, r);
        }
    }
}
