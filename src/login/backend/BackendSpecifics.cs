/*
 * Defines what each backend type must supply: login field names, cookie prefixes and query
 * builders, plus a factory and a shared form-field parser. Get maps a connection type to a new
 * specifics object. Callers then read field names from that object and use GetFormField to pull
 * values out of split form data.
 */
namespace com.sap.nw.nwbc.httpruntime.login.backend {
    using System;
    using model = com.sap.nw.nwbc.model.api.runtime;

    public abstract class BackendSpecifics {
        public abstract BackendType Type { get; }
        public abstract IUrlQueryArguments UrlQueryArguments { get; }

        public static BackendSpecifics Get(model.ConnectionType type) {
            switch (type) {
                case model.ConnectionType.AbapSys: return new AbapBackendSpecifics();
                case model.ConnectionType.PortalSys: return new PortalSuiteBackendSpecifics();
            }
            // Any other connection type, such as Unknown, yields null, so callers must check the
            // result before use.
            return null;
        }

        /// <summary>
        /// Returns the value of the first name=value entry whose name matches exactly, case
        /// included, and sets rbUserSupplied; {"sap-client=100"} with "sap-client" gives "100".
        /// </summary>
        public virtual string GetFormField(string[] formfields, string fieldname, ref  bool rbUserSupplied) {
            foreach (string field in formfields) {
                string[] nameAndValue = field.Split('=');
                // Entries without exactly one '=' are skipped, so a value that itself contains '='
                // is never matched.
                if (nameAndValue.Length == 2) {
                    if (fieldname == nameAndValue[0]) {
                        rbUserSupplied = true;
                        return nameAndValue[1];
                    }
                }
            }
            // When nothing matches, the flag is reset to false and an empty string, not null, is
            // returned.
            rbUserSupplied = false;
            return "";
        }

        public abstract string UserField { get; }
        public abstract string UsernameField { get; }
        public abstract string ClientField { get; }
        public abstract string LanguageField { get; }
        public abstract string PasswordField { get; }
        public abstract string BasicAuthField { get; }
        public abstract string MySapSso { get; }
        public abstract string MySapRed { get; }
    }
}
