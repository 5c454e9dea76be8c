// Stand-in for the host program's API (namespace com.sap.nw.nwbc.translation.api): only what src/ uses.
using System;
using System.Collections.Generic;
using System.Linq;

namespace com.sap.nw.nwbc.translation.api
{
    /// <summary>A text id: one instance per name.</summary>
    public sealed class NwbcTextID
    {
        private static readonly Dictionary<string, NwbcTextID> _byName = new Dictionary<string, NwbcTextID>();

        public static readonly NwbcTextID SH_CUSTOM_THEME_NAME = Get("SH_CUSTOM_THEME_NAME");
        public static readonly NwbcTextID SH_INDEX_PAGE = Get("SH_INDEX_PAGE");
        public static readonly NwbcTextID SH_LOGON_FAILED_REASON_UNKNOWN = Get("SH_LOGON_FAILED_REASON_UNKNOWN");
        public static readonly NwbcTextID SH_LOGON_FAILED_SYSTEMINFO_SHUTDOWN = Get("SH_LOGON_FAILED_SYSTEMINFO_SHUTDOWN");
        public static readonly NwbcTextID SH_MESSAGE_TYPE_ERROR = Get("SH_MESSAGE_TYPE_ERROR");
        public static readonly NwbcTextID SH_NO_CONTENT_TEXT = Get("SH_NO_CONTENT_TEXT");
        public static readonly NwbcTextID SH_NO_USER_MENU_HEADER = Get("SH_NO_USER_MENU_HEADER");
        public static readonly NwbcTextID SH_NO_USER_MENU_TEXT = Get("SH_NO_USER_MENU_TEXT");
        public static readonly NwbcTextID SH_TRANSACTIONS_APPLICATIONS = Get("SH_TRANSACTIONS_APPLICATIONS");
        public static readonly NwbcTextID SH_TRANSACTIONS_APPLICATIONS_IN = Get("SH_TRANSACTIONS_APPLICATIONS_IN");
        public static readonly NwbcTextID TXTID_FND_NAVIGATION_FAILED = Get("TXTID_FND_NAVIGATION_FAILED");
        public static readonly NwbcTextID TXTID_FND_NAVIGATION_FAILED2 = Get("TXTID_FND_NAVIGATION_FAILED2");
        public static readonly NwbcTextID TXTID_FND_NAVIGATION_TREE_FAILED_1 = Get("TXTID_FND_NAVIGATION_TREE_FAILED_1");
        public static readonly NwbcTextID TXTID_FND_NAVIGATION_TREE_FAILED_3 = Get("TXTID_FND_NAVIGATION_TREE_FAILED_3");

        private NwbcTextID(string name) { Name = name; }

        public string Name { get; private set; }

        /// <summary>The text id of the name (one instance per name).</summary>
        public static NwbcTextID Get(string name)
        {
            lock (_byName)
            {
                NwbcTextID id;
                if (!_byName.TryGetValue(name ?? "", out id))
                    _byName[name ?? ""] = id = new NwbcTextID(name ?? "");
                return id;
            }
        }

        public override string ToString() { return Name; }
    }

    public static class Translation
    {
        /// <summary>The stand-in's text: the id's name, then its arguments ("NAME: a, b").</summary>
        public static string Get(NwbcTextID id, params object[] args)
        {
            string text = id == null ? "" : id.Name;
            if (args != null && args.Length > 0)
                text += ": " + string.Join(", ", args.Select(a => a == null ? "" : a.ToString()));
            return text;
        }
    }
}
