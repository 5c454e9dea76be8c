/*
 * Represents one sub-connection whose system info is fetched in the background as soon as it is
 * constructed. TryToGetSystemInfo pings every candidate system info URL in parallel, downloads the
 * best one that answers, parses it into _systemInfo and then starts the unstarted gate task
 * _executeAfterSystemInfoIsLoaded. Actions passed to ExecuteAfterSystemInfoIsLoaded are chained
 * behind that gate, so they run one after another in the order they were registered, and only
 * after a successful load. RetryToGetSystemInfo appends another attempt to _loadSystemInfoTask
 * that runs only if the previous attempt failed. Url, Client, Language and User fall back to the
 * landscape service when no override or loaded system info supplies a value.
 */
using System.Threading.Tasks;
using com.sap.nw.nwbc.config;
using com.sap.nw.nwbc.config.ServiceLandscape;
using com.sap.nw.nwbc.httpruntime.util;
using com.sap.nw.nwbc.model.api;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.model.api.runtime.simulator;
using com.sap.nw.nwbc.httpruntime.systeminfo;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.cookiestore;
using com.sap.nw.nwbc.util.trace;
using System;
using System.Collections.Generic;

namespace com.sap.nw.nwbc.httpruntime.core
{
    public class SubConnection : HttpConnection
    {
		/// <summary>
		/// Do not use the constructor as it will create sub connection and session always in the same time
		/// Use of <see cref="RuntimeUtil.CreateSubConnection"/> instead.
		/// </summary>
		///<seealso cref="HttpConnection.Client"/>
		public SubConnection(Runtime runtime, LandscapeService landscapeService)
			: base(runtime, ConnectionState.LoginSucceeded, ConnectionType.Subconnection, landscapeService)
		{
            // Created but not started, so continuations added by ExecuteAfterSystemInfoIsLoaded
            // stay pending until a successful TryToGetSystemInfo calls Start on it.
            _executeAfterSystemInfoIsLoaded = new Task(() => { });
            _lock = new object();
            _systemInfo = new SystemInfo();

            // Calculate default value of the parent
            HttpConnection parentConnection = HttpRuntimeUtil.ActivePrimaryConnectionIgnoreType;
            // Null when there is no active primary connection or when that connection has no
            // landscape service.
            this.ParentLandscapeServiceGuid = parentConnection?.LandscapeService != null ? parentConnection.LandscapeService.GUID : null;

			// Set landscape service - after ParentConnectionGUID is assigned - in order to raise config change event correctly 
			LandscapeService = landscapeService;

            // Load system info data asynchronously
            _loadSystemInfoTask = Task.Run(() => TryToGetSystemInfo());
		}

		public void ExecuteAfterSystemInfoIsLoaded(Action action)
		{
            lock (_executeAfterSystemInfoIsLoaded)
            {
               // The first action continues directly on the gate, and each later one continues on
               // the previously scheduled action, so actions run one at a time in call order.
               // ContinueWith without options also runs an action when the one before it threw.
               if (_lastScheduledTasksAfterSystemInfoIsLoaded == null)
               {
                        _lastScheduledTasksAfterSystemInfoIsLoaded =
                            _executeAfterSystemInfoIsLoaded.ContinueWith((previousTask) => action());
               }
               else
               {
                        _lastScheduledTasksAfterSystemInfoIsLoaded = _lastScheduledTasksAfterSystemInfoIsLoaded.ContinueWith((previousTask) => action());
               }
            }
        }

		public void RetryToGetSystemInfo()
		{
			lock (_lock)
			{
                // Each call appends one attempt behind the current chain. If the previous attempt
                // returned false, the load runs again and its task is waited on inside the
                // continuation; otherwise true is passed on. After a failure, two calls therefore
                // try at most once each, and a success stops any further loads.
                _loadSystemInfoTask = _loadSystemInfoTask.ContinueWith((previousTask) =>
                    {
                        if (!previousTask.Result)
                        {
                            var task = TryToGetSystemInfo();
                            task.Wait();
                            return task.Result;
                        }
                        return true;
                    });
			}
		}

		/// <summary>
		/// We need to overwrite this property in order to update status for all subconnections.
		/// Only one subconnection can be in state 'logon/connect ready' - other should be 'logon/connect required'.
		/// </summary>
		public override ConnectionStatus Status
		{
			get { return _status; }
			protected internal set
			{
				// Only one subconnection may be logged in, so setting this one to the default
				// LoginSucceeded status resets every other subconnection to Unset. Those nested
				// assignments pass Unset, so they skip this branch and do not recurse. For
				// example, with subconnections A, B and C, setting B to LoginSucceeded leaves A
				// and C Unset.
				if (value.Equals(ConnectionStatus.Default(ConnectionState.LoginSucceeded)))
				{
					lock (_status)
					{
						foreach (var connection in HttpRuntime.INSTANCE.SubConnections)
						{
							if (connection == this) continue;
							connection.Status = ConnectionStatus.Default(ConnectionState.Unset);
                        }
					}
				}

				// The value is kept locally as well as passed to the base, because the getter
				// reads only _status.
				_status = value;
				base.Status = value;
			}
		}
		public override SystemInfo SystemInfo { get { return _systemInfo; } }

		internal override void SetSystemInfo(SystemInfo systemInfo) { _systemInfo = systemInfo; }

        public override Session CreateSession(Node node)
        {
            // Replaces any earlier session; Session returns the most recently created one, or null
            // before the first call.
            return _session = new com.sap.nw.nwbc.httpruntime.session.SapSession(node);
        }

        public override Session Session
        {
            get { return _session; }
        }

        public override string Url
		{
			get
			{
				// The URL is stored on the landscape service, and only Nwbc and Fiori services
				// carry one. For any other type the getter returns null and the setter does
				// nothing.
				if (LandscapeService is LandscapeServiceNwbc)
					return (LandscapeService as LandscapeServiceNwbc).Url;

				if (LandscapeService is LandscapeServiceFiori)
                {
                    return (LandscapeService as LandscapeServiceFiori).Url;
				}
				return null;
			}
            set
            {
                if (LandscapeService is LandscapeServiceNwbc)
                    (LandscapeService as LandscapeServiceNwbc).Url = value;
                if (LandscapeService is LandscapeServiceFiori)
                {
                    (LandscapeService as LandscapeServiceFiori).Url = value;
                }
            }
        }

		public override string Client
		{
			get
			{
				// A non-empty, explicitly set client takes precedence over the landscape service's
				// client.
				if (!string.IsNullOrEmpty(_client)) return _client;

				return LandscapeService?.Client; // a launchpad's sub-connection has a LandscapeServiceFiori
			}
			set
			{
				_client = value;
			}
		}

		public override string Language
		{
			get
			{
				// The server-reported language is used only while logged in. Before that, or when
				// no user info has been loaded, the landscape service's language applies.
				if (_systemInfo != null && _systemInfo.UserInfo != null && _systemInfo.UserInfo.Language.IsSet() && Status.State == ConnectionState.LoginSucceeded)
				{
					return SystemInfo.UserInfo.Language;
				}
				return LandscapeService?.Language;
			}
		}

		public override string User
		{

			get
			{
				// Unlike Language, the user from loaded system info wins whatever the connection
				// status is.
				if (_systemInfo != null && _systemInfo.UserInfo != null && _systemInfo.UserInfo.User.IsSet())
					return _systemInfo.UserInfo.User;
				return LandscapeService?.User;
			}
		}

		public override async Task<string> RequestTagInfo(string programName, string screenNumber)
        {
			string response = null;

            // For the Standalone NWBC connection the Connection info is NULL!
            if (SystemInfo != null && SystemInfo.Configuration != null && GetSysParamValue(SystemInfoParamT.NWBCUrl).IsSet())
			{
                // The service URL is the server's full base URL with exactly one slash added
                // before the ~api/get_gui_tags4screen path, followed by the user's client as
                // sap-client. The NWBC context is then added before the request is sent.
                string remoteBaseUrl = SystemInfo.Configuration.FullBaseUrl;
                if (!remoteBaseUrl.EndsWith("/")) remoteBaseUrl += "/";
                string servicePath = "~api/get_gui_tags4screen?sap-client=" + SystemInfo.UserInfo.Client;
				string serviceUrl = remoteBaseUrl + servicePath;
                URLTools.AddNwbcContext(ref serviceUrl, null);
                response = await WebUtil.RequestTagInfo(programName, null, serviceUrl, this);
			}
			else
			{
				Log.Warn("Connection info is not available, requestTagInfo not possible for the Program name =["
					+ (programName ?? "NULL") + "] and/or Screen Number =[" + (screenNumber ?? "NULL") + "].");
			}

			// Null when the request was skipped for lack of system info.
			return response;
		}

        private async Task<bool> TryToGetSystemInfo()
		{
            using(new Footprint("SubConnection.TryToGetSystemInfo started, current document url = ", this.Url))
			{
				try
				{
					using System.Net.Http.HttpClient httpClient = new System.Net.Http.HttpClient();

					// A null or relative Url makes this throw; the catch below logs the exception
					// and the method returns false.
					Uri currentDocumentUri = new Uri(this.Url);
					string host = currentDocumentUri.Scheme.IsSet() ? currentDocumentUri.Scheme + "://" + currentDocumentUri.Host
						: currentDocumentUri.Host;
					// Uri reports the scheme's default port when none is written, so host normally
					// carries an explicit port, such as ":443" for https. For file URIs the
					// absolute path replaces host entirely.
					host = currentDocumentUri.Port > 0 ? host + ":" + currentDocumentUri.Port : host;
					if (currentDocumentUri.IsFile) host = currentDocumentUri.AbsolutePath;

					List<Task<WebUtil.PingResult>> pings = new List<Task<WebUtil.PingResult>>();

                    // Priority follows the order of BaseUrlPrefixes: the first prefix gets 1, the
                    // next gets 2, and so on, and a lower number is preferred.
                    int prio = 1;
                    foreach (string baseUrl in BaseUrlPrefixes)
                    {
                        // A single trailing slash is ensured before the system info path is
                        // appended. Client and language are added as sap-client and sap-language
                        // only when they are set.
                        var baseUrlLocal = baseUrl.EndsWith("/") ? baseUrl : baseUrl + "/";
                        string urlSystemInfo = host + baseUrlLocal + HttpRuntimeUtil.SystemInfoPath;
                        if (Client.IsSet()) RuntimeUtil.AddOrReplaceUrlParameter(ref urlSystemInfo, "sap-client", Client);
                        if (Language.IsSet()) RuntimeUtil.AddOrReplaceUrlParameter(ref urlSystemInfo, "sap-language", Language);
                        Log.Verbose(" Try to locate system info at url: " + urlSystemInfo);

                        if (TestContentSimulator.UseSimulator == true) TestContentSimulator.Instance.HttpRequestUrls.Add(urlSystemInfo);

                        var result = WebUtil.Ping(httpClient, host, urlSystemInfo, prio);
                        pings.Add(result);
                        prio++;
                    }

                    WebUtil.PingResult fastestSuccessfulPing = null;
                    int fastestSuccessfulPingPrio = int.MaxValue;

                    DateTime startTime = DateTime.Now;

                    // The loop waits for pings until one with priority 1 has succeeded or none are
                    // left, or, once one has succeeded, until a second has passed.
                    while(!(fastestSuccessfulPingPrio <= 1 || pings.Count <= 0) && !(fastestSuccessfulPing!= null && DateTime.Now.Subtract(startTime).TotalMilliseconds > 1000))
                    {
                        // WhenAny returns an already completed ping, so reading Result does not
                        // block, though a faulted ping makes it throw into the catch. The
                        // one-second limit is checked only after a ping completes. Example with
                        // priorities 1, 2 and 3: if 2 succeeds at 200 ms and 3 fails at 1200 ms,
                        // the loop stops then without waiting for 1, because a success exists and
                        // more than a second has passed.
                        var ping = await Task.WhenAny(pings);
                        if (ping.Result.Ok && ping.Result.Prio < fastestSuccessfulPingPrio)
                        {
                            fastestSuccessfulPing = ping.Result;
                            fastestSuccessfulPingPrio = ping.Result.Prio;
                        }
                        // remove the ping from the list
                        pings.Remove(ping);
                    }

                    if (fastestSuccessfulPing != null)
                    {
                        // The active logon connection's type and URL are appended as parameters to
                        // the chosen URL before it is requested.
                        string connectionData = RuntimeUtil.GetConnectionTypeAndUrl(HttpRuntimeUtil.ActiveLogonConnection);
                        if (connectionData.IsSet())
                        {
                            URLTools.AppendParameterStringToUrl(connectionData, ref fastestSuccessfulPing.Url);
                        }

                        bool handleHtmlResponses = (bool)NwbcConfiguration.Instance.GetSingleProperty(CfgEnums.CONNECTION_HANDLE_HTML_RESPONSE_AS_ERROR).Value;
                        WebUtil.ResponseData response = await WebUtil.SendHttpRequestAsync(fastestSuccessfulPing.Url, this, "GET", false, null, acceptXml: true, handleHtmlResponses: handleHtmlResponses);
                        if (response.StatusCode.Equals(System.Net.HttpStatusCode.OK) && WebUtil.IsValidXml(response))
                        {
                            string systemInfoString = response.ContentString;

                            if (systemInfoString.IsSet())
                            {
                                // The parse result replaces the previous system info even when it
                                // is null, and in that case the method reports failure.
                                _systemInfo = SystemInfo.Parse(systemInfoString);
                                if (_systemInfo != null)
                                {
                                    // Aligns Url, and through its setter the landscape service
                                    // URL, with the base URL the server reports.
                                    if (!this.Url.Equals(_systemInfo.Configuration.FullBaseUrl))
                                    {
                                        Url = _systemInfo.Configuration.FullBaseUrl;
                                    }

                                    // Workaround for NCS server - pat through not recognized cookies
                                    if (response.Cookies != null)
                                    {
                                        foreach (CookieData cookieData in response.Cookies)
                                        {
                                            // Response cookies are copied into the internal cookie
                                            // store.
                                            CookieHandler.Instance.GetInternalCookieStore().Add(cookieData.Uri, cookieData.Cookie, cookieData.CookieHeader, true);
                                        }
                                    }

                                    // Starting the gate releases the chain of queued actions. It
                                    // takes the same lock as ExecuteAfterSystemInfoIsLoaded, so no
                                    // action can be chained while the gate is starting.
                                    lock (_executeAfterSystemInfoIsLoaded)
                                    {
                                        _executeAfterSystemInfoIsLoaded.Start();
                                    }
                                    return true;
                                }
                            }
                        }
                    }
                    // Reached when no ping succeeded, the response was not OK with valid XML, the
                    // content was empty, or parsing returned null. In each case the gate stays
                    // unstarted.
                    Log.Verbose("Could not get system info!");
				}
				catch (Exception e)
                {
                    Log.LogException(e, ("SubConnection.TryToGetSystemInfo(), current document url = " + Url));
				}
			}
			return false;
		}
        /// <summary>
        /// Tail of the system info load chain, reassigned only under _lock.
        /// </summary>
        private Task<bool> _loadSystemInfoTask;
        /// <summary>
        /// Gate for queued actions, which also serves as the lock object for the action chain.
        /// </summary>
        private Task _executeAfterSystemInfoIsLoaded;
        /// <summary>
        /// Tail of the queued action chain; null until the first action is queued.
        /// </summary>
        private Task _lastScheduledTasksAfterSystemInfoIsLoaded;

		private object _lock;
		private ConnectionStatus _status = ConnectionStatus.Default(ConnectionState.Unset); // set before the base constructor sets Status
		private SystemInfo _systemInfo;
		private com.sap.nw.nwbc.httpruntime.session.SapSession _session;
		/// <summary>
		/// Explicit client override; when it is null or empty, Client reads from the landscape
		/// service.
		/// </summary>
		string _client;
	}
}
