/*
 * Supplies the ABAP form of backend-specific login names: sap- prefixed form field names, two
 * cookie prefixes and URL query fragments. It hands out itself as its IUrlQueryArguments, so
 * callers of UrlQueryArguments reach the explicit interface methods below. Each of these turns a
 * set value into an "&name=value" piece that can be appended to a query string.
 */
using com.sap.nw.nwbc.util;
using System;

namespace com.sap.nw.nwbc.httpruntime.login.backend {
    public class AbapBackendSpecifics : BackendSpecifics, IUrlQueryArguments {
        const string USER = "sap-user";
        const string CLIENT = "sap-client";
        const string LANGUAGE = "sap-language";
        const string PWD = "sap-password";
        const string BASICAUTH = "sap-system-login-basic_auth";
        /// <summary>
        /// Unlike the field names, these two end in a colon and a space, so they fit as the start
        /// of a "name: value" line.
        /// </summary>
        const string MYSAPSSO = "sap-mysapsso: ";
        const string MYSAPRED = "sap-mysapred: ";

        public override BackendType Type { get { return BackendType.Abap; } }
        public override IUrlQueryArguments UrlQueryArguments { get { return this; } }

        /// <summary>
        /// An unset value is returned unchanged, so null stays null, unlike the portal variant,
        /// which returns string.Empty; for "DE" the Language builder gives "&amp;sap-language=DE".
        /// </summary>
        string IUrlQueryArguments.User(string value) {
            return (value.IsSet()) ? "&" + AbapBackendSpecifics.USER + "=" + value : value;
        }
        string IUrlQueryArguments.Client(string value) {
            return (value.IsSet()) ? "&" + AbapBackendSpecifics.CLIENT + "=" + value : value;
        }
        string IUrlQueryArguments.Language(string value) {
            return (value.IsSet()) ? "&" + AbapBackendSpecifics.LANGUAGE + "=" + value : value;
        }
        string IUrlQueryArguments.Password(string value) {
            return (value.IsSet()) ? "&" + AbapBackendSpecifics.PWD + "=" + value : value;
        }

        public override string UserField { get { return AbapBackendSpecifics.USER; } }
        /// <summary>
        /// On ABAP, user and username share the single sap-user field.
        /// </summary>
        public override string UsernameField { get { return AbapBackendSpecifics.USER; } }
        public override string ClientField { get { return AbapBackendSpecifics.CLIENT; } }
        public override string LanguageField { get { return AbapBackendSpecifics.LANGUAGE; } }
        public override string PasswordField { get { return AbapBackendSpecifics.PWD; } }
        public override string BasicAuthField { get { return AbapBackendSpecifics.BASICAUTH; } }

        public override string MySapSso { get { return AbapBackendSpecifics.MYSAPSSO; } }
        public override string MySapRed { get { return AbapBackendSpecifics.MYSAPRED; } }
    }
}
