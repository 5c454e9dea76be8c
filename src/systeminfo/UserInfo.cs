/*
 * Keeps the USER_INFO key/value pairs of the system information in a private dictionary and
 * exposes each known key through a read-only property. A key that is absent yields null, or false
 * for the flag properties. Flags count as set when the value is "X" or "true" in any letter case.
 * Only RolesKey can be changed after creation. ToString(StringBuilder) dumps every stored pair,
 * including keys that no property reads.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace com.sap.nw.nwbc.httpruntime.systeminfo
{
    /// <summary>
    /// The logged-on user's data from the USER_INFO section of the system information.
    /// </summary>
    public class UserInfo
    {
        /// <summary>
        /// Built with the default comparer, which is case-sensitive, so "user" is not found by
        /// User. The comparer of the dictionary passed to Initialize is not carried over.
        /// </summary>
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        /// <summary>
        /// Private, so instances come only from Initialize.
        /// </summary>
        private UserInfo() { }

        /// <summary>
        /// Builds the user info from the USER_INFO pairs; a missing key leaves its property null.
        /// </summary>
        public static UserInfo Initialize(Dictionary<string, string> inParams)
        {
            UserInfo result = new UserInfo();
            // Copies the pairs, so later changes to inParams do not reach this instance. A null
            // inParams makes the foreach throw.
            foreach (KeyValuePair<string, string> pair in inParams)
                result._values[pair.Key] = pair.Value;
            return result;
        }

        private string Get(string key)
        {
            string value;
            return _values.TryGetValue(key, out value) ? value : null;
        }

        private bool IsX(string key)
        {
            string value = Get(key);
            // For example, "x" or "TRUE" gives true, while "1", "yes", an empty value or a missing
            // key gives false.
            return "X".Equals(value, StringComparison.OrdinalIgnoreCase) || "true".Equals(value, StringComparison.OrdinalIgnoreCase);
        }

        public string User { get { return Get("USER"); } }
        public string Client { get { return Get("CLIENT"); } }
        public string Language { get { return Get("LANGUAGE"); } }
        public string LanguageBcp { get { return Get("LANGUAGE_BCP47"); } }
        public string Theme { get { return Get("THEME"); } }
        public bool IsAccessibilityMode { get { return IsX("ACCESSIBILITY_MODE"); } }
        public bool IsRtl { get { return IsX("RTL"); } }
        public bool ShowTransactionCodes { get { return IsX("SHOW_TRANSACTION_CODES"); } }
        public string SurName { get { return Get("LAST_NAME"); } }
        public string FullName { get { return Get("FULL_NAME"); } }
        public string Email { get { return Get("EMAIL"); } }
        public string DefaultContext { get { return Get("DEFAULT_CONTEXT"); } }
        public string DefaultContextOrigin { get { return Get("DEFAULT_CONTEXT_ORIGIN"); } }
        public string WelcomeMessage { get { return Get("WELCOME_MESSAGE"); } }
        /// <summary>
        /// The setter stores the value even when it is null. Get then returns null, as it would for
        /// a missing key.
        /// </summary>
        public string RolesKey { get { return Get("ROLES_KEY"); } set { _values["ROLES_KEY"] = value; } }
        public string RolesTimeStamp { get { return Get("ROLES_TIMESTAMP"); } }
        public string SapMenuKey { get { return Get("SAP_MENU_KEY"); } }
        public string SapMenuName { get { return Get("SAP_MENU_NAME"); } }
        public string SapMenuTimeStamp { get { return Get("SAP_MENU_TIMESTAMP"); } }
        public string FavoritesMenuKey { get { return Get("FAVORITES_KEY"); } }
        public string FavoritesTimeStamp { get { return Get("FAVORITES_TIMESTAMP"); } }
        public string Charset { get { return Get("CHARSET"); } }
        public string TimeZone { get { return Get("TIME_ZONE"); } }
        public string DateFormat { get { return Get("DATE_FORMAT"); } }
        public string TimeFormat { get { return Get("TIME_FORMAT"); } }
        public string DecimalNotation { get { return Get("DECIMAL_NOTATION"); } }

        public StringBuilder ToString(StringBuilder output)
        {
            // With no builder given, a new one is created with an initial capacity of 1024.
            // Returning the builder lets callers chain further appends.
            if (output == null)
                output = new StringBuilder(1024);
            // Lines come out in dictionary enumeration order, each formatted as tab, space, key,
            // colon, tab, value. A null value is appended as an empty string.
            foreach (KeyValuePair<string, string> pair in _values)
                output.Append("\t ").Append(pair.Key).Append(":\t").AppendLine(pair.Value);
            return output;
        }
    }
}
