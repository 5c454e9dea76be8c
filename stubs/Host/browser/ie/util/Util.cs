// Stand-in for the host program's API (namespace com.sap.nw.nwbc.browser.ie.util): only what src/ uses.
using System;
using System.Linq;

namespace com.sap.nw.nwbc.browser.ie.util
{
    public static class BrowserHelper
    {
        /// <summary>Removes every "name=value" pair of the parameter from the URL's query.</summary>
        public static void RemoveUrlParameter(ref string url, string name)
        {
            if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(name))
                return;
            int q = url.IndexOf('?');
            if (q < 0)
                return;
            int hash = url.IndexOf('#', q);
            string query = hash < 0 ? url.Substring(q + 1) : url.Substring(q + 1, hash - q - 1);
            string fragment = hash < 0 ? "" : url.Substring(hash);
            string kept = string.Join("&", query.Split('&').Where(p => p.Length > 0 && p.Split('=')[0] != name));
            url = url.Substring(0, q) + (kept.Length > 0 ? "?" + kept : "") + fragment;
        }
    }
}
