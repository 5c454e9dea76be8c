/*
 * Provides a connection whose URL, language, client and other settings come from its
 * LandscapeServiceFiori landscape entry unless a value has been set on the connection itself.
 * Connect builds the startup URL from the entry's URL plus client, language and user parameters,
 * with command-line values taking precedence. It stores that URL, logs a copy with the password
 * masked, loads the navigation tree and then reports that logon has finished.
 * CreateSubConnectionAsync separately starts a sub connection in the background; once it exists,
 * it supplies SystemInfo. Shutdown clears the per-connection values so that later reads fall back
 * to the landscape entry again.
 */
using com.sap.nw.nwbc.config;
using com.sap.nw.nwbc.config.ServiceLandscape;
using com.sap.nw.nwbc.httpruntime.login.nwsso;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.httpruntime.systeminfo;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace com.sap.nw.nwbc.httpruntime.core
{
    public class FioriConnection : HttpConnection
    {
        /// <summary>
        /// Placeholder created on first read and returned by SystemInfo only while SubConnection is
        /// null.
        /// </summary>
        SystemInfo _systemInfo;

        /// <summary>
        /// Per-connection overrides: a null or empty value here makes the matching property fall
        /// back to the landscape entry.
        /// </summary>
        string _url;

        string _startupUrl;

        string _language;

        string _client;

        public FioriConnection(Runtime runtime,
                                ConnectionState state,
                                ConnectionType type,
                                ILandscapeItem landscapeService)
            : base(runtime, state, type, landscapeService)
        {
            // Status starts as the default status for the given state before any connect attempt.
            Status = ConnectionStatus.Default(state);
            Type = type;
        }

        public SubConnection SubConnection
        {
            get;
            internal set;
        }

        public void CreateSubConnectionAsync()
        {
            // Fire-and-forget: the task is discarded, so callers cannot await or observe the
            // result. SubConnection stays null until the background work assigns it.
            Task.Run(() => { return CreateSubConnection(Runtime, LandscapeService); });
        }

        private async Task<bool> CreateSubConnection(Runtime runtime, ILandscapeItem landscapeService)
        {
            using (Footprint f = new Footprint("FioriConnection. CreateSubConnection started"))
            {
                try
                {
                    // If either cast fails, the member access that follows throws, and the catch
                    // below logs the error and returns false.
                    LandscapeServiceFiori landscapeServiceFiori = landscapeService as LandscapeServiceFiori;
                    SubConnection = (runtime as HttpRuntime).CreateSubConnection(landscapeServiceFiori.Url,
                           landscapeServiceFiori.User,
                           landscapeServiceFiori.Language,
                           landscapeServiceFiori.Client,
                           ConnectionType.SAPUI5_FIORI, null);
                    Log.Verbose("SubConnection created for URL : " + landscapeServiceFiori.Url);

                    // Add search providers after system info is loaded
                    var runtimeEvents = HttpRuntime.INSTANCE.GetFoundationEvents();
                    // Registering search providers is deferred until the sub connection has loaded
                    // its system info. The null-conditional skips it when no sub connection was
                    // returned.
                    SubConnection?.ExecuteAfterSystemInfoIsLoaded(() =>
                    {
                        runtimeEvents.EvAddRemoteSearchProviders();
                    });
                    return true;
                }
                catch (Exception e)
                {
                    // Logs the Url property (override or landscape URL, hash handled), not the raw
                    // landscape URL.
                    Log.Verbose(e, "Not possible to create sub connection for Fiori Connection : " + Url);
                    return false;
                }
            }
        }

        public override SystemInfo SystemInfo
        {
            // Delegates to the sub connection once it exists; before that it returns the lazily
            // created local SystemInfo.
            get { return SubConnection != null ? SubConnection.SystemInfo : _systemInfo ?? (_systemInfo = new SystemInfo()); }
        }

        public override string Url
        {
            get 
            {
                // An explicitly set URL wins over the landscape URL. Either one passes through
                // RemoveHashIfNeeded on every read, so the stored value is not altered.
                string url = !string.IsNullOrEmpty(_url) ? _url :
                             LandscapeService is LandscapeServiceFiori ? ((LandscapeServiceFiori)LandscapeService).Url : null;
                URLTools.RemoveHashIfNeeded(ref url);
                return url;
            }
            set { _url = value; }
        }

        public override string StartupUrl
        {
            get { return _startupUrl; }
            set { _startupUrl = value; }
        }

        public override string Language
        {
            get 
            {
                // Same precedence as Url: the set value first, then the landscape entry, otherwise
                // null.
                return !string.IsNullOrEmpty(_language) ? _language :
                       LandscapeService is LandscapeServiceFiori ? ((LandscapeServiceFiori)LandscapeService).Language : null;
            }

            set { _language = value; }
        }

        public override string SystemId
        {
            get { return LandscapeService is LandscapeServiceFiori ? ((LandscapeServiceFiori)LandscapeService).SystemID : null; }
        }

        public override string Client
        {
            get
            {
                return !string.IsNullOrEmpty(_client) ? _client :
                       LandscapeService is LandscapeServiceFiori ? ((LandscapeServiceFiori)LandscapeService).Client : null;
            }
            set { _client = value; }
        }

        public override string Description
        {
            get { return LandscapeService is LandscapeServiceFiori ? ((LandscapeServiceFiori)LandscapeService).Description : null; }
        }

        public FlpSapGuiTypeID SapGuiType
        {
            // Falls back to CLASSIC when the landscape entry is not a LandscapeServiceFiori.
            get { return LandscapeService is LandscapeServiceFiori ? ((LandscapeServiceFiori)LandscapeService).SapGuiType : FlpSapGuiTypeID.CLASSIC; }
        }

        public FlpVersion FlpVersion { get; set; }

        public bool FlpReadyToUse { get; set; }

        public override string ServerName
        {
            get { return LandscapeService is LandscapeServiceFiori ? ((LandscapeServiceFiori)LandscapeService).AppServer : null; }
        }

        public override SapLogonSystemDescription SaplogonDescrProperty
        {
            get
            {
                // A description is returned only when the entry has a saplogon id and the
                // landscape resolves that id to a service. The name is taken from that service;
                // otherwise the result is null.
                string saplogonId = LandscapeService is LandscapeServiceFiori ? ((LandscapeServiceFiori)LandscapeService).SaplogonDescr : null;

                if (saplogonId.IsSet())
                {
                    SapLogonSystemDescription saplogonDescr = new SapLogonSystemDescription(saplogonId, "");
                    LandscapeService ls = Landscape.Instance.GetServiceById(saplogonId);
                    if (ls != null)
                    {
                        saplogonDescr.Name = ls.Name;
                        return saplogonDescr;
                    }
                }
                return null;
            }
        }

        public override Task Connect(SncSsoLogonMode sncssoMode, CanvasWindowId windowId)
        {
            // The SNC/SSO mode is ignored; both overloads share the same connect path.
            return Connect(windowId);
        }

        protected override bool UseSecureLoginClient
        {
            get
            {
                var landscape = LandscapeService as LandscapeServiceFiori;
                // False when the landscape entry is missing or of another type.
                return landscape?.UseSecureLoginClient ?? false;
            }
        }

        public override async Task Connect(CanvasWindowId windowId)
        {
            using (new Footprint())
            {
                _windowId = windowId;
                SetStatus(ConnectionState.LOGIN_AND_LOAD_SERVER_DATA);
                // The secure login process is started and awaited synchronously before the URL is
                // built, except for GUI and NO_REMOTING connection types.
                if (UseSecureLoginClient && !Type.Equals(ConnectionType.GUI) && !Type.Equals(ConnectionType.NO_REMOTING))
                {
                    NwSsoCom.StartAndWaitForNwSsoProcess(); // Synchronous
                }
                // Starts from the landscape URL itself rather than the Url property, so an earlier
                // set value is not reused here.
                string url = LandscapeService is LandscapeServiceFiori ? ((LandscapeServiceFiori)LandscapeService).Url : null;

                if (url.IsSet())
                {
                    // Client and Language may come from overrides or the landscape entry. For
                    // example, Client "100" and Language "EN" leave the URL carrying
                    // sap-client=100 and sap-language=EN.
                    if (Client.IsSet())
                        RuntimeUtil.AddOrReplaceUrlParameter(ref url, "sap-client", Client);
                    if (Language.IsSet())
                        RuntimeUtil.AddOrReplaceUrlParameter(ref url, "sap-language", Language);
                    if (CurrentUser.IsSet())
                        RuntimeUtil.AddOrReplaceUrlParameter(ref url, "sap-user", CurrentUser);

                    // evaluate command line arguments
                    // let the stuff from the command line win, if there is anything
                    if (CommandLineOptions.SapNwbcUrl != null)
                    {
                        // The command-line user is used only when no current user is known, and it
                        // then replaces the sap-user parameter.
                        string user = CurrentUser;
                        if (!user.IsSet())
                        {
                            user = CommandLineOptions.SapNwbcUrl.User;
                            RuntimeUtil.AddOrReplaceUrlParameter(ref url, "sap-user", user);
                        }

                        // A command-line language overwrites the sap-language value added above.
                        if (CommandLineOptions.SapNwbcUrl.Language.IsSet())
                        {
                            string language = CommandLineOptions.SapNwbcUrl.Language;
                            RuntimeUtil.AddOrReplaceUrlParameter(ref url, "sap-language", language);
                        }

                        // The password is added only when some user, current or from the command
                        // line, is set.
                        if (user.IsSet())
                        {
                            if (CommandLineOptions.Password.IsSet())
                            {
                                RuntimeUtil.AddOrReplaceUrlParameter(ref url, "sap-password", CommandLineOptions.Password.AsString());
                            }
                        }

                        // All other sap-* parameters from the command line
                        if (CommandLineOptions.SapNwbcUrl.SsoParameter.IsSet())
                        {
                            string param = CommandLineOptions.SapNwbcUrl.SsoParameter;
                            // Appends the raw SSO parameter string as given instead of replacing a
                            // named parameter.
                            RuntimeUtil.AddUrlParameter(ref url, param);
                        }
                    }
                }

                // Both fields get the final URL, which is null when the landscape entry has no
                // URL. In that case Url still falls back to the landscape entry.
                _url = url;
                _startupUrl = url;
                // Strings are immutable, so masking the copy leaves url intact. For example,
                // "...sap-password=secret" is logged as "...sap-password=****".
                string loggedUrl = url;
                if (loggedUrl.IsSet() && loggedUrl.Contains("sap-password="))
                    RuntimeUtil.AddOrReplaceUrlParameter(ref loggedUrl, "sap-password", "****");
                Log.Verbose("FioriConnection: Connect to system " + SystemId +
                          " with the following URL: " + loggedUrl);
                // The navigation tree is loaded before the UI is told that logon finished, and
                // that callback always receives a completed true result.
                await InitializeRootAndLoadNavigationTree(false);
                FireUICallBackLogonFinished(windowId, Task.FromResult<bool>(true));
            }
        }

        public override Session CreateSession(Node node)
        {
            return new com.sap.nw.nwbc.httpruntime.session.SapSession(node);
        }

        public override void Shutdown()
        {
            // Marks the connection as not connected, and clearing the overrides makes later reads
            // fall back to the landscape entry. _startupUrl is kept.
            Status = new ConnectionStatus(ConnectionState.NOT_CONNECTED, "Connection shut down");
            // Remove sub connections status
            RemoveDeprecatedSubConnections();
            _language = null;
            _client = null;
            _url = null;

            // Delete cookies that are set for each BSP url in this connection
            BcUtility.InvalidateAllCookies(this);
        }

        public override string[] BaseUrlPrefixes
        {
            get
            {
                // Builds one array with the HTTPS-only configured prefixes first, followed by the
                // base prefixes. For example, 2 configured entries and 3 base entries give 5
                // entries, with the configured ones at indices 0 and 1. If both lists are null,
                // the result is an empty array.
                string[] entryHttpsOnly = (string[])NwbcConfiguration.Instance.GetSinglePropertyValue(CfgEnums.fiori_security_check_parameter_https_only, true);
                string[] entryHttpsAndHttp = base.BaseUrlPrefixes;
                string[] entryAllowedServersList = new string[(entryHttpsOnly ?.Length ?? 0) + (entryHttpsAndHttp?.Length ?? 0)];
                int i = 0;
                if (entryHttpsOnly != null && entryHttpsOnly.Length != 0)
                {
                    entryHttpsOnly.CopyTo(entryAllowedServersList, i);
                    i = entryHttpsOnly.Length;
                }
                if (entryHttpsAndHttp != null && entryHttpsAndHttp.Length != 0)
                {
                    entryHttpsAndHttp.CopyTo(entryAllowedServersList, i);

                }
                return entryAllowedServersList;
            }
        }
    }
}
