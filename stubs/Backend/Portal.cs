// Stand-in for the business backend server: the portal's SOAP services, answered from
// data/portal.xml (tree, texts) and users.xml (portalRoles of the user). Any POST whose body is a
// SOAP envelope is dispatched on the operation element inside soap Body, whatever the path:
//   getInitialData        -> getInitialDataResponse: lastCacheCleaned, userPortalRecord/mimeType,
//                            versionData/entries/EnvEntry(key,value), welcomeMsg, lang
//   getNavigationURLPrefix-> getNavigationURLPrefixResponse/navigationPrefixMode0 (UrlPathList = alias)
//   getNavigationTree     -> getNavigationTreeResponse/Response: version, navigationTree(cacheLifeTime,
//                            lastModification, rootNodes/NavigationNode...)
//   getSelectedPathTree   -> same shape; rootNodes hold only the path from the role to the target,
//                            the target itself complete. targetNodeId = node id or
//                            OBN://BOTechnicalName=OBJ/BOSystemAlias=ALIAS/Operation=OP
//   getDefaultTFO / getDefaultTarget -> ...Response/Response = id of the target node (ObjectName,
//                            SystemAlias[, Operation]); use it as targetNodeId.
// NavigationNode: id, title, nodeURI, targetId (home page only), hasChildren, additionalAttributes/
// KeyValueEntry(name,value), childNodes, navigationCollections/CollectionMapEntry(collectionId,
// collection(title, type, links/NavigationLink(id, showType, title, nodeURI))).
// Request environment entries are read from KeyValueEntry(name,value) or EnvEntry(key,value).
// Unknown operation or target: SOAP Fault with HTTP 500.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace BackendStandIn
{
    static partial class Server
    {
        static readonly XNamespace SoapNs = "http://schemas.xmlsoap.org/soap/envelope/";

        static string Child(XElement e, string local) => e.Descendants().FirstOrDefault(c => c.Name.LocalName == local)?.Value;

        static readonly Dictionary<string, string> PortalAttrs = new Dictionary<string, string>
        {
            ["invisible"] = "com.sap.portal.navigation.Invisible", ["codelink"] = "CodeLink", ["technique"] = "Technique",
            ["showtype"] = "com.sap.portal.navigation.ShowType", ["priority"] = "com.sapportals.portal.navigation.Priority",
        };

        static void PortalSoap(Ctx x)
        {
            XElement op = null;
            try { op = XElement.Parse(x.Body).Descendants(SoapNs + "Body").Elements().FirstOrDefault(); } catch (Exception) { }
            if (op == null) { Fault(x, "no SOAP body"); return; }
            var env = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in op.Descendants().Where(d => d.Name.LocalName == "KeyValueEntry" || d.Name.LocalName == "EnvEntry"))
            {
                string k = Child(e, "name") ?? Child(e, "key");
                if (k != null && !env.ContainsKey(k)) env[k] = Child(e, "value") ?? "";
            }
            var p = Data("portal.xml");
            var v = Vars(x);
            string lang = x.S.Language.ToLowerInvariant();
            var roles = List(A(FindUser(x.S.User), "portalRoles")).SelectMany(r => p.Elements("role").Where(e => Eq(A(e, "name"), r))).ToList();
            bool invisible = !env.TryGetValue("com.sap.portal.navigation.ws.getInvisible", out var gi) || gi == "true";
            Func<XElement, bool> keep = e => invisible || A(e, "invisible") != "true";
            XElement Tree(IEnumerable<XElement> rootNodes) => new XElement("Response", E("version", Child(op, "version") ?? "0"),
                new XElement("navigationTree", E("cacheLifeTime", A(p, "cacheLifeTime")), E("lastModification", Stamp("portal.xml")), new XElement("rootNodes", rootNodes, "")));

            switch (op.Name.LocalName)
            {
                case "getInitialData":
                    v["ALIAS"] = env.TryGetValue("ALIAS", out var al) ? al : "portal";
                    var data = new Dictionary<string, string>();
                    foreach (var e in p.Elements("version")) data[A(e, "key")] = Fill(A(e, "value"), v);
                    data["lang"] = lang;
                    data["alias"] = v["ALIAS"];
                    Reply(x, op, E("lastCacheCleaned", A(p, "lastCacheCleaned")), new XElement("userPortalRecord", E("mimeType", "text/html; charset=UTF-8")),
                        new XElement("versionData", new XElement("entries", data.Select(d => new XElement("EnvEntry", E("key", d.Key), E("value", d.Value))))),
                        E("welcomeMsg", Fill(A(p, "welcome"), v)), E("lang", lang));
                    return;
                case "getNavigationURLPrefix":
                    v["ALIAS"] = (env.TryGetValue("UrlPathList", out var path) && path != "" ? path : "portal/").Trim('/');
                    Reply(x, op, E("navigationPrefixMode0", Fill(A(p, "prefix"), v)));
                    return;
                case "getNavigationTree":
                    Reply(x, op, Tree(roles.Where(keep).Select(r => PortalNode(r, keep, null))));
                    return;
                case "getSelectedPathTree":
                    var target = FindPortalTarget(roles, Child(op, "targetNodeId") ?? "");
                    if (target == null) { Fault(x, "navigation target not found: " + Child(op, "targetNodeId")); return; }
                    var chain = target.AncestorsAndSelf().TakeWhile(e => e.Name != "portal").Reverse().ToList();
                    Reply(x, op, Tree(new[] { PortalNode(chain[0], keep, chain) }));
                    return;
                case "getDefaultTFO":
                case "getDefaultTarget":
                    string obj = Child(op, "ObjectName"), alias = Child(op, "SystemAlias"), oper = Child(op, "Operation");
                    var hit = roles.SelectMany(r => r.Descendants("iview")).FirstOrDefault(i => List(A(i, "obn")).Any(o =>
                        oper != null ? Eq(o, obj + "." + oper) : o.StartsWith(obj + ".", StringComparison.OrdinalIgnoreCase)) &&
                        (string.IsNullOrEmpty(alias) || A(i, "alias") == "" || Eq(A(i, "alias"), alias)));
                    if (hit == null) { Fault(x, "no target for object " + obj + (oper != null ? "." + oper : "")); return; }
                    Reply(x, op, E("Response", A(hit, "id")));
                    return;
                default:
                    Fault(x, "unknown operation " + op.Name.LocalName);
                    return;
            }
        }

        /// <summary>A node id, or OBN://BOTechnicalName=X/BOSystemAlias=Y/Operation=Z.</summary>
        static XElement FindPortalTarget(List<XElement> roles, string id)
        {
            var all = roles.SelectMany(r => r.DescendantsAndSelf().Where(e => e.Name == "role" || e.Name == "folder" || e.Name == "iview"));
            var m = Regex.Match(id, @"^OBN://BOTechnicalName=([^/]*)/BOSystemAlias=([^/]*)/Operation=(.*)$", RegexOptions.IgnoreCase);
            if (!m.Success) return all.FirstOrDefault(e => A(e, "id").Replace("pcd:", "") == id.Replace("pcd:", ""));
            return all.FirstOrDefault(e => List(A(e, "obn")).Any(o => Eq(o, m.Groups[1].Value + "." + m.Groups[3].Value)) &&
                (m.Groups[2].Value == "" || A(e, "alias") == "" || Eq(A(e, "alias"), m.Groups[2].Value)));
        }

        /// <summary>role/folder/iview as NavigationNode; with a path only the next path element is a child.</summary>
        static XElement PortalNode(XElement e, Func<XElement, bool> keep, List<XElement> path)
        {
            bool leaf = e.Name == "iview";
            string id = A(e, "id");
            var attrs = new List<XElement> { KeyValue("com.sap.portal.navigation.IsLeaf", leaf ? "true" : "false") };
            foreach (var a in e.Attributes())
            {
                string n = a.Name.LocalName;
                if (PortalAttrs.TryGetValue(n, out var k)) attrs.Add(KeyValue(k, a.Value));
                else if (n.Contains(".")) attrs.Add(KeyValue(n, a.Value));
            }
            var n2 = new XElement("NavigationNode", E("id", id), E("title", A(e, "title")), E("nodeURI", A(e, "uri") != "" ? A(e, "uri") : "ROLES://" + id.Replace("pcd:", "")),
                A(e, "home") == "X" ? E("targetId", id) : null, new XElement("additionalAttributes", attrs));
            if (!leaf)
            {
                int at = path == null ? -1 : path.IndexOf(e);
                var kids = at >= 0 && at < path.Count - 1 ? new List<XElement> { path[at + 1] }
                    : e.Elements().Where(c => (c.Name == "folder" || c.Name == "iview") && keep(c)).ToList();
                n2.Add(E("hasChildren", kids.Count > 0 ? "true" : "false"), new XElement("childNodes", kids.Select(c => PortalNode(c, keep, path))));
            }
            var colls = e.Elements("collection").ToList();
            if (colls.Count > 0)
                n2.Add(new XElement("navigationCollections", colls.Select(c => new XElement("CollectionMapEntry", E("collectionId", A(c, "id")),
                    new XElement("collection", E("title", A(c, "title")), E("type", A(c, "type")), new XElement("links", c.Elements("link").Select(l =>
                        new XElement("NavigationLink", E("id", A(l, "id")), E("showType", A(l, "showtype") != "" ? A(l, "showtype") : "0"),
                            E("title", A(l, "title")), E("nodeURI", A(l, "uri")))), ""))))));
            return n2;
        }

        static XElement KeyValue(string name, string value) => new XElement("KeyValueEntry", E("name", name), E("value", value));

        static void Reply(Ctx x, XElement op, params object[] content)
        {
            XNamespace ns = op.Name.Namespace == XNamespace.None ? "http://obnwebservice.portal.sap.com" : op.Name.Namespace;
            SendXml(x, 200, new XElement(SoapNs + "Envelope", new XAttribute(XNamespace.Xmlns + "soap-env", SoapNs),
                new XElement(SoapNs + "Body", new XElement(ns + (op.Name.LocalName + "Response"), new XAttribute(XNamespace.Xmlns + "ns1", ns), content))));
        }

        static void Fault(Ctx x, string text) =>
            SendXml(x, 500, new XElement(SoapNs + "Envelope", new XAttribute(XNamespace.Xmlns + "soap-env", SoapNs),
                new XElement(SoapNs + "Body", new XElement(SoapNs + "Fault", new XElement("faultcode", "soap-env:Server"), new XElement("faultstring", text)))));
    }
}
