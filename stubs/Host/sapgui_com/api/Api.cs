// Stand-in for the host program's API (namespace com.sap.nw.nwbc.sapgui_com.api): only what src/ uses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading.Tasks;

namespace com.sap.nw.nwbc.sapgui_com.api
{
    public interface ISapGuiSso2 {}

    /// <summary>
    /// A GUI-client target URL: http(s)://host:port/path?~transaction=TCODE&amp;sap-client=..&amp;sap-language=..
    /// &amp;sap-system=SID&amp;sap-service=..&amp;sap-ms=MSGSERVER&amp;sap-cs=CONNECTSTRING&amp;sap-user=..&amp;sap-theme=..
    /// (also a relative path, and "transaction"/"sap-transaction" for the transaction).
    /// </summary>
    public class SapguiUrl
    {
        public SapguiUrl(string url)
        {
            Url = url;
            if (url == null) return;
            Uri uri;
            if (Uri.TryCreate(url, UriKind.Absolute, out uri) && (uri.Scheme == "http" || uri.Scheme == "https"))
            {
                Protocol = uri.Scheme;
                Host = uri.Host;
                Port = uri.Port.ToString();
            }
            string transaction = Param(url, "~transaction") ?? Param(url, "transaction") ?? Param(url, "sap-transaction");
            if (transaction != null)
                Transaction = transaction.TrimStart('*', ' ').Split(' ', ';')[0];
            Client = Param(url, "sap-client");
            Language = Param(url, "sap-language");
            User = Param(url, "sap-user");
            SystemId = Param(url, "sap-system");
            Service = Param(url, "sap-service");
            MessageServer = Param(url, "sap-ms");
            ConnectString = Param(url, "sap-cs");
        }

        public SapguiUrl(string protocol, string host, string httpPort, string webGuiPath, string client, string language,
            string user, string systemId, string service, string transaction, string parameters, string theme)
        {
            Protocol = protocol; Host = host; Port = httpPort; Client = client; Language = language; User = user;
            SystemId = systemId; Service = service; Transaction = transaction; Theme = theme;
            string url = (protocol ?? "http") + "://" + host + (String.IsNullOrEmpty(httpPort) ? "" : ":" + httpPort)
                + "/" + (webGuiPath ?? "").TrimStart('/') + "?~transaction=" + Uri.EscapeDataString(transaction ?? "");
            foreach (var p in new[] { new[] { "sap-client", client }, new[] { "sap-language", language }, new[] { "sap-user", user },
                                       new[] { "sap-system", systemId }, new[] { "sap-service", service }, new[] { "sap-theme", theme } })
                if (!String.IsNullOrEmpty(p[1])) url += "&" + p[0] + "=" + Uri.EscapeDataString(p[1]);
            if (!String.IsNullOrEmpty(parameters)) url += "&" + parameters.TrimStart('&');
            Url = url;
        }

        public string Url { get; private set; }
        public string Protocol { get; private set; }
        public string Host { get; private set; }
        public string Port { get; private set; }
        public string Service { get; private set; }
        public string SystemId { get; private set; }
        public string MessageServer { get; private set; }
        public string ConnectString { get; private set; }
        public string Transaction { get; private set; }
        public string Client { get; private set; }
        public string Language { get; private set; }
        public string User { get; private set; }
        public string Theme { get; private set; }

        /// <summary>The theme parameter value for a GUI theme name (null/empty: none).</summary>
        public static string ThemeFromString(string theme)
        {
            return String.IsNullOrEmpty(theme) ? null : theme.Trim();
        }

        private static string Param(string url, string name)
        {
            int q = url.IndexOf('?');
            if (q < 0) return null;
            foreach (string part in url.Substring(q + 1).Split('&', '#'))
            {
                string[] pair = part.Split(new[] { '=' }, 2);
                if (pair[0].Equals(name, StringComparison.OrdinalIgnoreCase))
                    return pair.Length > 1 ? Uri.UnescapeDataString(pair[1]) : "";
            }
            return null;
        }

        public override string ToString() { return Url; }
    }

    /// <summary>The GUI client's accessibility settings.</summary>
    public class SapguiAccSettings
    {
        public string Theme { get; set; }
    }

    /// <summary>
    /// The installed GUI client. Its folder is the setting HTTPRUNTIME_SAPGUI_DIR (environment
    /// variable, or SapguiEnvironment.SapguiDir set by the host); the network-check program
    /// (niping) is looked for beside its server executable.
    /// </summary>
    public static class SapguiEnvironment
    {
        private static string _dir;

        public static string SapguiDir
        {
            get { return _dir ?? Environment.GetEnvironmentVariable("HTTPRUNTIME_SAPGUI_DIR") ?? AppDomain.CurrentDomain.BaseDirectory; }
            set { _dir = value; }
        }

        public static string SapguiServerExePath { get { return Path.Combine(SapguiDir, "saplogon.exe"); } }

        public static bool IsRequiredSapguiVersionInstalled { get { return File.Exists(SapguiServerExePath); } }

        public static string Theme { get; set; }

        public static SapguiAccSettings CurrentAccSettings() { return new SapguiAccSettings { Theme = Theme }; }
    }
}
