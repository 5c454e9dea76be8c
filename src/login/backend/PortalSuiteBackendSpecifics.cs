/*
 * Supplies the portal form of backend-specific login names, with j_ prefixed form fields and query
 * fragments. Like the ABAP variant, it serves as its own IUrlQueryArguments. Here, though, each
 * builder returns string.Empty for an unset value, and the user builder emits three parameters. It
 * has no cookie prefixes, so reading MySapSso or MySapRed throws.
 */
using com.sap.nw.nwbc.util;
using System;

namespace com.sap.nw.nwbc.httpruntime.login.backend {
    public class PortalSuiteBackendSpecifics : BackendSpecifics, IUrlQueryArguments {
        const string USER = "j_user";
        const string USERNAME = "j_username";
        const string CLIENT = "j_client";
        const string LANGUAGE = "j_language";
        const string PWD = "j_password";
        const string BASICAUTH = "j_system_login_basic_auth";

        public override BackendType Type { get { return BackendType.PortalSuite; } }
        public override IUrlQueryArguments UrlQueryArguments { get { return this; } }

        string IUrlQueryArguments.User(string value) {
            // One user value fills three parameters: for "u1" the result is
            // "&j_user=u1&j_username=u1&sap-user=u1", and the sap-user name is shared with the
            // ABAP side.
            return (value.IsSet()) ? "&" + PortalSuiteBackendSpecifics.USER + "=" + value + "&" + PortalSuiteBackendSpecifics.USERNAME + "=" + value + "&sap-user=" + value : string.Empty;
        }
        string IUrlQueryArguments.Client(string value) {
            return (value.IsSet()) ? "&" + PortalSuiteBackendSpecifics.CLIENT + "=" + value : string.Empty;
        }
        string IUrlQueryArguments.Language(string value) {
            return (value.IsSet()) ? "&" + PortalSuiteBackendSpecifics.LANGUAGE + "=" + value : string.Empty;
        }
        string IUrlQueryArguments.Password(string value) {
            return (value.IsSet()) ? "&" + PortalSuiteBackendSpecifics.PWD + "=" + value : string.Empty;
        }

        public override string UserField { get { return PortalSuiteBackendSpecifics.USER; } }
        /// <summary>
        /// Unlike on ABAP, the username field here is distinct from the user field.
        /// </summary>
        public override string UsernameField { get { return PortalSuiteBackendSpecifics.USERNAME; } }
        public override string ClientField { get { return PortalSuiteBackendSpecifics.CLIENT; } }
        public override string LanguageField { get { return PortalSuiteBackendSpecifics.LANGUAGE; } }
        public override string PasswordField { get { return PortalSuiteBackendSpecifics.PWD; } }
        public override string BasicAuthField { get { return PortalSuiteBackendSpecifics.BASICAUTH; } }

        /// <summary>
        /// Callers must check Type before reading these two, because a portal backend throws
        /// NotSupportedException.
        /// </summary>
        public override string MySapSso { get { throw new NotSupportedException(); } }
        public override string MySapRed { get { throw new NotSupportedException(); } }
    }
}
