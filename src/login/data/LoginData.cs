namespace com.sap.nw.nwbc.httpruntime.login.data {
    using System;

    using com.sap.nw.nwbc.config;
    using com.sap.nw.nwbc.httpruntime.core;
    using com.sap.nw.nwbc.model.api.runtime;
    using com.sap.nw.nwbc.util;
    using System.Threading;
    using com.sap.nw.nwbc.httpruntime.login.api;
    
    /// <summary>
    /// Holds information for the logon process
    /// </summary>
    [Serializable]	
    public class LoginData : ILoginData {

        /*
         * Connection
         */
        private string _connectionUrl;

        /*
         * Login URL  
         */        
        private string _logonUrl;

        /*
         * Backend Server
         */
		private string _server;

        /*
         * BackendName
         */
        private string _connectionName;

        /*
         *  User Name for login
         */
		private string _loginUser;
        /*
         *  Set to true if the authentification via Basic Authentification was successful
         */
        private bool _isBasicAuthentification;

        /*
         * Client for login
         */        
		private string _client;

        /*
         *  Login language
         */
		private string _loginLanguage;

		/*
		 *  Name of the ABAP Runtime Version
		 */
		private string _abapRuntimeVersion;

        /*
         * URL after the redirect from an AS ABAP to ADS
         */
        private string _redirectedLoginUrl;

        /// <summary>
        /// Set only through IsAccessibilityMode; InitMembers resets it to false.
        /// </summary>
        private bool _isAccessibilityMode;

		/// <summary>
		/// Holds the reentrance ticket; ToString passes it through ConvertUtils.SecureCookieString
		/// instead of printing it as is.
		/// </summary>
		private string _reenTicket;

        /// <summary>
        /// Constructor. Initializes all members with default values.
        /// </summary>
        public LoginData() {
            // Defaults such as "about:blank" URLs, client "000" and language "EN" stay until a
            // caller overwrites them.
            this.InitMembers();
        }

        /// <summary>
        /// Connection based login data. The login URL of the connection is used as connection URL.
        /// </summary>
        internal LoginData(HttpConnection connection)
            : this(connection.LoginUrl, connection.Name, connection.User, connection.Client, connection.Language) {
            // Connection is assigned only after the chained constructor has run, so that
            // constructor cannot read it.
            this.Connection = connection;

            // automation, e.g. to connect to an AS ABAP or WebDynpro
            if (CommandLineOptions.Automation.IsSet()) {
                // With automation set, the command line type replaces the connection's own type;
                // an unknown type string yields ConnectionType.Unknown.
                this.Connection.Type = GetType(CommandLineOptions.Type);
            }
        }


        /// <summary>
        /// Used for opening a URL where the protocol is directly included in the given URL
        /// </summary>
        internal LoginData(HttpConnection connection, string connurl, string client, string systemName)
            : this(connurl, systemName, connection.User, client, connection.Language) {
            // Unlike the connection-based constructor, this one leaves the connection type
            // unchanged even under automation.
            this.Connection = connection;
        }

        /// <summary>
        /// Constructor if data is taken from remote call SapNwbcUrl parameter
        /// </summary>
        private LoginData(string connurl, string connName, string user, string client, string language) {
            // Defaults come first so that any field not assigned below keeps a defined value
            // instead of null.
            this.InitMembers();
            _connectionUrl = connurl;
            _connectionName = connName;
            _loginUser = user;
            _client = client;

            // The GUI language setting overrides the language passed in only when the override
            // flag is set and true.
            NwbcConfiguration config = NwbcConfiguration.Instance;
            var guiOverridesLocaleSettings = config.GetSingleProperty(CfgEnums.KEY_GUI_OVERRIDE_LOCALE_SETTINGS);
            if (guiOverridesLocaleSettings != null) {
                try {
                    // A value that is not a bool throws here; the catch below then keeps the
                    // passed-in language.
                    bool overRide = (bool)guiOverridesLocaleSettings.Value;
                    if (overRide) {
                        var guiLanguage = config.GetSingleProperty(CfgEnums.KEY_GUI_LANGUAGE);
                        if (guiLanguage != null) {
                            try {
                                NwbcClientLanguage langId = (NwbcClientLanguage)guiLanguage.ValueId;

                                // CURRENT means the two-letter ISO code of the current thread
                                // culture, e.g. "de" for German; any other value uses the enum
                                // name.
                                if (langId == NwbcClientLanguage.CURRENT) {
                                    language = Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName;
                                } else {
                                    language = langId.ToString();
                                }
                            } catch (Exception e) {
                                DebugUtil.IgnoreException(e, "Cast to NwbcClientLanguage failed: " + guiLanguage.ValueId);
                            }
                        }
                    }
                } catch (Exception e) {
                    DebugUtil.IgnoreException(e, "Cast to NwbcClientLanguage failed: " + guiOverridesLocaleSettings.ValueId);
                }
            }
            // This language may still be replaced by the automation options or the SapNwbcUrl
            // language below.
            _loginLanguage = language;
			// Empty until a SapNwbcUrl with a reentrance ticket supplies one.
			this._reenTicket = "";
			

            // Automation options override everything set above, including the connection URL, and
            // may set these fields to null if an option is missing.
            if (CommandLineOptions.Automation.IsSet()) {
                // For a portal this is rebuilt to point at the ticket issuer; unknown types give
                // null.
                this._connectionUrl = GetUrl(CommandLineOptions.Url);
                this._loginUser = CommandLineOptions.User;
                this._client = CommandLineOptions.Client;
                this._loginLanguage = CommandLineOptions.Language;
            }

            // Runs after automation, so a SapNwbcUrl language or ticket wins over the command
            // line; the user is taken from it only when still empty.
            if (CommandLineOptions.SapNwbcUrl != null) {
				if (!_loginUser.IsSet()) this._loginUser = CommandLineOptions.SapNwbcUrl.User;
				if (CommandLineOptions.SapNwbcUrl.Language.IsSet()) this._loginLanguage = CommandLineOptions.SapNwbcUrl.Language;
                if (CommandLineOptions.SapNwbcUrl.ReentranceTicket.IsSet()) this._reenTicket = CommandLineOptions.SapNwbcUrl.ReentranceTicket;
            }
        }

        /// <summary>
        /// Builds the login URL according to the connection type
        /// </summary>
        private string GetUrl(string url) {
            // The type comes from the command line, not from the connection, so both must agree
            // for the URL to fit.
            ConnectionType type = GetType(CommandLineOptions.Type);
            switch (type) {
                case (ConnectionType.AbapSys):
                    // ABAP URLs are used unchanged.
                    return url;

                case (ConnectionType.PortalSys):
                    Uri uri = null;
                    try {
                        uri = new Uri(url);
                    } catch (UriFormatException e) {
                        // ignore, eg. if no initial http:// is given, as given in Cloud Control Center
                        DebugUtil.IgnoreException(e, "No valid url: " + url);
                    }
                    return (uri != null) ? uri.Scheme + "://" + uri.Authority + "/ticketissuer/" : null;
            }

            // Reached for ConnectionType.Unknown, so the connection URL becomes null.
            return null;
        }

        /// <summary>
        /// Copies a string into a connectinTypeString (enum)
        /// </summary> 
        private ConnectionType GetType(string type) {
            if (type != null) {
                // Matching ignores case, so "ABAP" and "R3" also map to AbapSys.
                type = type.ToLowerInvariant();
                if (type == "r3" || type == "abap") {
                    return ConnectionType.AbapSys;
                } else if (type == "portal" || type == "portal_suite") {
                    return ConnectionType.PortalSys;
                }
            }
            // Null or any unlisted string gives Unknown rather than an exception.
            return ConnectionType.Unknown;
        }

        /// <summary>
        /// Initialization of all properties to default values.
        /// </summary>
        protected void InitMembers() {
            // The reentrance ticket is not reset here; the private constructor sets it separately.
            this._connectionUrl =  "about:blank";
            this._logonUrl = "about:blank";
            this._server = "";
            this._connectionName = "";
            this._loginUser = "";
            this._isBasicAuthentification = false;
            this._client = "000";
            this._loginLanguage = "EN";
            this._abapRuntimeVersion = "";
            this._redirectedLoginUrl = "about:blank";
            this._isAccessibilityMode = false;
        }

        /// <summary>
        /// Prints out the login Data
        /// </summary>
        string ILoginData.ToString() {
            // Multi-line text for tracing; the ticket is masked, the other fields are printed as
            // stored.
            return "ConnectionName: " + this._connectionName + "\n\nConnection Url: " + this._connectionUrl + "\nLogon Url: " + this._logonUrl + "\nServer: " + this._server +
                            "\nUser: " + this._loginUser + "\nClient: " + this._client + "\nLogin Language: " + this._loginLanguage + "\nisBasicAuthentification: " + this._isBasicAuthentification +
                            "\nABAP Runtime Version: " + this._abapRuntimeVersion + "\nRedirected Login Url: " + this._redirectedLoginUrl + "\nAccissibility Mode: " + this._isAccessibilityMode +
                            "\nReentranceTicket: " + ConvertUtils.SecureCookieString(this._reenTicket);
        }

       #region Public Properties

        /// <summary>
        ///  Connection used for the login.
        /// </summary>
		public Connection Connection {get; set;}

        /// <summary>
        ///  URL after the redirect from an AS ABAP to ADS.
        /// </summary>
        public string RedirectedLoginUrl {
             get { return _redirectedLoginUrl; }
             set { _redirectedLoginUrl = value; }
        }
		public string AbapRuntimeVersion {
			get { return _abapRuntimeVersion; }
			set { _abapRuntimeVersion = value; }
		}

        /// <summary>
        ///  Initial login language to use.
        /// </summary>
        public string LoginLanguage {
            get { return _loginLanguage; }
            set { _loginLanguage = value; }
        }
        /// <summary>
        ///  Client for initial logon.
        /// </summary>
        public string Client {
            get { return _client; }
            set { _client = value; }
        }
        /// <summary>
        ///  [ true | false ]. Set to true if authenticated with basic authentication.
        /// </summary>
        public bool IsBasicAuthentification {
            get { return _isBasicAuthentification; }
            set { _isBasicAuthentification = value; }
        }
        /// <summary>
        ///  User name for initial logon.
        /// </summary>
        public string LoginUser {
            get { return _loginUser; }
            set { _loginUser = value; }
        }
        /// <summary>
        ///  Connection name.
        /// </summary>
        public string ConnectionName {
            get { return _connectionName; }
            set { _connectionName = value; }
        }
        /// <summary>
        ///  Server for initial logon.
        /// </summary>
        public string Server {
            get { return _server; }
            set { _server = value; }
        }
        /// <summary>
        ///  URL connected for initial login.
        /// </summary>
        public string LogonUrl {
            get { return _logonUrl; }
            set { _logonUrl = value; }
        }
        /// <summary>
        ///  Connection URL (maybe with system ID). May contain the system ID if selected in the logon dialog.
        /// </summary>
        public string ConnectionUrl {
            get { return _connectionUrl; }
            set { _connectionUrl = value; }
        }
        /// <summary>
        ///  [ true | false ]. Determines Accessibility Mode is used
        /// </summary>
        public bool IsAccessibilityMode {
            get { return _isAccessibilityMode; }
            set { _isAccessibilityMode = value; }
        }
		public string ReentranceTicket {
			get { return _reenTicket; }
			set { _reenTicket = value; }
		}		

#endregion

	}
}
