/*
 * Static helpers for the HTTP runtime, most of which work through the HttpRuntime.INSTANCE
 * singleton and its foundation events. Connection lookups scan the runtime's Connections or
 * SubConnections in order and return the first online HttpConnection that fits.
 * GetRfcDestinationDetails resolves a system alias with one GET request (or the backend
 * simulator), parses the XML answer with nested forward-only reader loops, and caches the result
 * per alias and language in a locked static dictionary. Other members build settings scopes and
 * system labels from connection parameters, test menu XML for flag elements, cut a byte range out
 * between two separators, and post dialogs or canvas refreshes to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Text;
using System.Linq;
using System.Threading.Tasks;
using com.sap.nw.nwbc.config;
using com.sap.nw.nwbc.httpruntime.core;
using com.sap.nw.nwbc.httpruntime.navigation.core;
using com.sap.nw.nwbc.httpruntime.simulator;
using com.sap.nw.nwbc.model.api;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.model.api.runtime.simulator;
using com.sap.nw.nwbc.settings;
using com.sap.nw.nwbc.uiutil.api;
using com.sap.nw.nwbc.uiutil.implementation;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.translation.api;

namespace com.sap.nw.nwbc.httpruntime.util {
  /// <summary>
  /// Class HttpRuntimeUtil
  /// </summary>
  public static class HttpRuntimeUtil {
    /// <summary>
    /// Navigation-target prefixes. GetPrefix returns LpdRef when a special node's URL contains it,
    /// and CheckForSpecialNodes only handles targets that begin with LsNavRef followed by "://".
    /// </summary>
    public const String LpdRef = "sap-lpd";
    public const String LsObnRef = "ls-obn";
    public const String LsIbnRef = "ls-ibn";
    public const String LsTrRef = "ls-tr";
    public const String LsNavRef = "ls-navigation";
    public const String ObnRef = "obn";
    public const String PcdRef = "pcd";
    public const String RolesRef = "roles";

    /// <summary>
    /// Shared by all calls and threads, keyed "alias~language". Every access locks the dictionary
    /// itself. Entries are only ever added here, never removed, so a resolved alias stays cached
    /// for the life of the process.
    /// </summary>
    private static Dictionary<string, RfcDestinationDetails> RfcDestinationDetailsCache = new Dictionary<string, RfcDestinationDetails>();

    /// <summary>
    /// Gets the system information path.
    /// </summary>
    /// <value>
    /// The system information path.
    /// </value>
    public static String SystemInfoPath
    {
      // A fixed relative path; it is not combined with any connection URL here.
      get { return "~api/GetSystemInfo"; }
    }

    /// <summary>
    /// True for null, DBNull and a value whose text is empty (e.g. an empty string from a page).
    /// </summary>
    public static bool IsObjectNullOrEmpty(this object value) {
      // The null test must come first because ToString is called on the value. Whitespace is not
      // empty, so " " gives false. A value whose ToString returns null counts as empty.
      return value == null || value is DBNull || String.IsNullOrEmpty(value.ToString());
    }

    /// <summary>
    /// The URL-decoded value of the URL's sap-nwbc-context parameter, or null when it has none.
    /// </summary>
    public static string DecodedNwbcContextValueFromUrl(string url) {
      const string name = "sap-nwbc-context=";
      // Only the first occurrence is examined. It must stand at the very start of the string or
      // directly after '?' or '&', so "x-sap-nwbc-context=1" gives null even when a proper
      // parameter follows it.
      int index = url != null ? url.IndexOf(name, StringComparison.Ordinal) : -1;
      if (index < 0 || (index > 0 && url[index - 1] != '?' && url[index - 1] != '&'))
        return null;
      string value = url.Substring(index + name.Length);
      // The value runs up to the next '&' or '#', or to the end. Example:
      // "p?a=1&sap-nwbc-context=a%20b+c&z=2" takes "a%20b+c".
      int end = value.IndexOfAny(new[] { '&', '#' });
      // '+' is turned into a space before unescaping, so "a%20b+c" becomes "a b c", while an
      // encoded "%2B" still ends up as a literal '+'.
      return Uri.UnescapeDataString((end >= 0 ? value.Substring(0, end) : value).Replace('+', ' '));
    }

    /// <summary>
    /// Shows the error dialog.
    /// </summary>
    /// <param name="popupTitle">string - popup title</param>
    /// <param name="message">string - message</param>
    /// <param name="messageType">int - message type</param>
    public static void ShowErrorDialog(string popupTitle, string message, int messageType) {
      // The events object is fetched on the calling thread. The dialog itself runs later on the UI
      // thread through BeginRun, so this method returns before the user closes it.
      var runtimeEvents = HttpRuntime.INSTANCE.GetFoundationEvents();
      UI.Thread.BeginRun( new com.sap.nw.nwbc.uiutil.api.Task((state, param) => {
        using(new Footprint("HttpRuntime -> LSApi.ResolveAndNavigate: Show Navigation error!")) {
          var dialogResult = 0;
          // The value written to dialogResult is never read; the call is made only to show the
          // dialog.
          runtimeEvents.EvShowModalDialog(messageType, popupTitle, message, 1, ref dialogResult);
        }
      }));

    }

    /// <summary>
    /// Shows the error dialog.
    /// </summary>
    /// <param name="popupTitle">string - popup title</param>
    /// <param name="message">string - message</param>
    public static void ShowErrorDialog(String popupTitle, String message) {
      // Delegates to the three-argument overload, so this dialog is also shown asynchronously on
      // the UI thread.
      ShowErrorDialog(popupTitle, message, 1);
    }

    /// <summary>
    /// Refreshes the sap browser canvas.
    /// </summary>
    public static void RefreshSapBrowserCanvas() {
      var runtime = HttpRuntime.INSTANCE;
      var runtimeEvents = runtime.GetFoundationEvents();
      // The refresh is queued on the UI thread and has not happened yet when this method returns.
      UI.Thread.BeginRun( new com.sap.nw.nwbc.uiutil.api.Task((state, param) => {
        using(new Footprint("HttpRuntime -> Refresh SAP Browser Canvas")) {
          runtimeEvents.EvRefreshSAPBrowserCanvas();
        }
      }));
    }

    /// <summary>
    /// Gets the rfc destination details.
    /// </summary>
    /// <param name="httpConnection">The HTTP connection.</param>
    /// <param name="rfcDestinationSystemName">Name of the rfc destination system.</param>
    /// <returns>RFCDestinationDetails.</returns>
    public static async Task<RfcDestinationDetails> GetRfcDestinationDetails( HttpConnection httpConnection, string rfcDestinationSystemName ) {
      // Without a resolve path from the server's system info, or without an alias, the method
      // returns null before any cache lookup or request.
      string resolveSystemAliasPath = httpConnection.GetSysParamValue( SystemInfoParamT.SYS_RESOLVE_SYSTEM_ALIAS_URL );

      if( false == resolveSystemAliasPath.IsSet() ) {
        return null;
      }

      if( false == rfcDestinationSystemName.IsSet() ) {
        return null;
      }

      // The language is part of the key, so alias "ABC" with language "EN" is cached as "ABC~EN",
      // separately from "ABC~DE".
      String rfcDestinationKey = rfcDestinationSystemName + "~" + httpConnection.GetSysParamValue( SystemInfoParamT.SYS_LANGUAGE );

      // The lock covers only the lookup, not the request. Two concurrent calls for the same key
      // can therefore both send a request; the second result is then not added, because of the
      // ContainsKey check before Add.
      lock( RfcDestinationDetailsCache ) {
        if( RfcDestinationDetailsCache.ContainsKey( rfcDestinationKey ) ) {
          return RfcDestinationDetailsCache[rfcDestinationKey];
        }
      }

      // The system URL parameter is preferred and the connection URL is the fallback; the resolve
      // path is appended to it as-is, so any separating slash has to come from one of the two
      // values.
      String url = ( httpConnection.GetSysParamValue( SystemInfoParamT.SYS_SYSTEM_URL ) ?? httpConnection.Url ) + resolveSystemAliasPath;

      URLTools.AppendToUrl( "system_alias=", rfcDestinationSystemName, ref url );
      Log.Debug( " Resolving SystemAlias by SERVER: url=[\t" + url + "\t]" );

      String response;
      bool isOk;

      // With the backend simulator on for this request, its answer is taken and nothing is sent.
      isOk = BackendSimulator.Instance.HandleRequest( url, null, out response, false );
      // Only when the simulator did not handle the URL is a real GET request sent.
      if( !isOk )
      using( var responseData = await WebUtil.SendHttpRequestAsync( url, httpConnection, "GET", true, null, false, 3000, true, false, true, true, null, true, false ) ) {
        isOk = responseData.IsSuccessful;
        response = responseData.ContentString;
      }

      Log.Debug( " The ResolveSystemAlias information is loaded from SERVER with state=" + isOk );
      Log.Debug( " ResolveSystemAlias Response:" );
      Log.Debug( response );
      Log.Debug( " Parse response ResolveSystemAlias XML " );

      // Failed or empty responses are neither parsed nor cached, so the next call for the same key
      // tries the server again.
      if( isOk && !String.IsNullOrEmpty( response ) ) {
        var resolvingResult = ParseRfcDestination( response, httpConnection );
        if( resolvingResult != null ) {
          // While the test content simulator is on, results are returned but not cached, so
          // simulated details are not returned by later calls made after it is switched off.
          if( false == TestContentSimulator.UseSimulator ) {
            lock( RfcDestinationDetailsCache ) {
              if( false == RfcDestinationDetailsCache.ContainsKey( rfcDestinationKey ) ) {
                RfcDestinationDetailsCache.Add( rfcDestinationKey, resolvingResult );
              }
            }
          }

          return resolvingResult;
        }
      }

      return null;
    }

    /// <summary>
    /// Raises the foundation event synchronously on the calling thread inside a Footprint scope,
    /// unlike the dialog helpers, which post their work to the UI thread.
    /// </summary>
    internal static void DoResumeLastSuspendedUrl(Connection currentConnection, SessionId sessionId) {
      using(new Footprint("HttpRuntime: Resume Last Suspended Url")) {
        var runtimeEvents = HttpRuntime.INSTANCE.GetFoundationEvents();
        runtimeEvents.EvResumeLastSuspendedURL(currentConnection, sessionId);
      }
    }

    /// <summary>
    /// Same as the two-argument overload, but raises EvResumeSuspendedURL and passes along the URL,
    /// the resume flag and the post body.
    /// </summary>
    internal static void DoResumeLastSuspendedUrl(Connection currentConnection, SessionId sessionId, string url, bool useSuspendedUrlForResume, Postbody postBody) {
      using (new Footprint("HttpRuntime: Resume Last Suspended Url"))
      {
        var runtimeEvents = HttpRuntime.INSTANCE.GetFoundationEvents();
        runtimeEvents.EvResumeSuspendedURL(currentConnection, sessionId, url, useSuspendedUrlForResume, postBody);
      }
    }

    /// <summary>
    /// Answers synchronously from the foundation events for the given session.
    /// </summary>
    internal static bool SuspendedUrlExists(SessionId sessionId) {
      using (new Footprint("HttpRuntime: Does Suspended Url exist=")) {
        var runtimeEvents = HttpRuntime.INSTANCE.GetFoundationEvents();
        return runtimeEvents.SuspendedUrlExists(sessionId);
      }
    }
    /// <summary>
    /// Gets the active primary connection.
    /// </summary>
    /// <value>
    /// The active primary connection.
    /// </value>
    internal static HttpConnection ActivePrimaryConnection
    {
      get { return GetOnlineConnection(); }
    }

    /// <summary>
    /// Returns the first HttpConnection in runtime.Connections order that is ONLINE. By default
    /// TYPE_UI5 connections are skipped. Returns null when nothing qualifies.
    /// </summary>
    private static HttpConnection GetOnlineConnection(bool exceptFioriConnections = true)
    {
      Runtime runtime = HttpRuntime.INSTANCE;

      foreach( Connection connection in runtime.Connections ) {
        var httpConnection = connection as HttpConnection;
        if( httpConnection == null || httpConnection.Status.State != ConnectionState.ONLINE ) {
          continue;
        }

        if( exceptFioriConnections && httpConnection.Type == ConnectionType.TYPE_UI5 ) {
          // Don't care about connection with Type TYPE_UI5
          continue;
        }

        return httpConnection;
      }

      return null;
    }

    /// <summary>
    /// Gets the active primary connection ignore type.
    /// </summary>
    /// <value>
    /// The active primary connection ignore type.
    /// </value>
    internal static HttpConnection ActivePrimaryConnectionIgnoreType
    {
      // Includes TYPE_UI5 connections, so this is simply the first online HttpConnection.
      get { return GetOnlineConnection(false); }
    }

    /// <summary>
    /// Gets the active logon connection.
    /// </summary>
    /// <value>
    /// The active logon connection.
    /// </value>
    internal static HttpConnection ActiveLogonConnection
    {
      get
      {
        // Same scan and result as ActivePrimaryConnectionIgnoreType: the first online
        // HttpConnection of any type.
        Runtime runtime = HttpRuntime.INSTANCE;
        foreach( Connection connection in runtime.Connections ) {
          var httpConnection = connection as HttpConnection;
          if( httpConnection != null && httpConnection.Status.State == ConnectionState.ONLINE )
            return httpConnection;
        }

        return null;
      }
    }

    /// <summary>
    /// Gets a value indicating whether [primary connection is fiori].
    /// </summary>
    /// <value>
    /// <c>true</c> if [it's a primary connection to a fiori-system]; otherwise, <c>false</c>.
    /// </value>
    internal static bool IsPrimaryConnectionFiori
    {
      get
      {
        // Only the first online HttpConnection decides. If it is not TYPE_UI5 the result is false,
        // even when a later online connection is.
        Runtime runtime = HttpRuntime.INSTANCE;
        foreach( Connection connection in runtime.Connections ) {
          var httpConnection = connection as HttpConnection;
          if( httpConnection != null && httpConnection.Status.State == ConnectionState.ONLINE ) {
            return httpConnection.Type.Equals( ConnectionType.TYPE_UI5 );
          }
        }
        return false;
      }
    }

    /// <summary>
    /// Gets the active remote connection.
    /// </summary>
    /// <value>
    /// The active remote connection.
    /// </value>
    public static HttpConnection ActiveRemoteConnection
    {
      get {
        Runtime runtime = HttpRuntime.INSTANCE;

        // Searches SubConnections rather than Connections and returns the first online
        // HttpConnection there, or null.
        foreach( Connection subConnection in runtime.SubConnections ) {
          var httpConnection = subConnection as HttpConnection;
          if( httpConnection != null && httpConnection.Status.State == ConnectionState.ONLINE ) {
            return httpConnection;
          }
        }

        return null;
      }
    }

    /// <summary>
    /// Gets the remote connection by system id.
    /// </summary>
    /// <param name="systemId">The system id.</param>
    /// <returns>HttpConnection.</returns>
    public static HttpConnection GetRemoteConnectionBySystemId( String systemId ) {
      Runtime runtime = HttpRuntime.INSTANCE;

      foreach( Connection connection in runtime.SubConnections ) {
        var httpConnection = connection as HttpConnection;
        // An exact, case-sensitive match against sub-connections whose SystemId is set;
        // sub-connections without a SystemId are never matched.
        if( httpConnection != null && httpConnection.SystemId.IsSet() && httpConnection.SystemId.Equals( systemId ) ) {
          return httpConnection;
        }
      }

      return null;
    }

    internal static async Task<KeyValuePair<bool, Node>> CheckForSpecialNodes(String location) {
      Boolean preventHistory = false;

      // search for specialNodes...
      if( location == null || !location.StartsWith( LsNavRef + "://" ) ) {
        return new KeyValuePair<bool, Node>( preventHistory, null );
      }

      // cut off the 'ls-navigation://'-prefix and also any url-parameters
      Int32 indexQuestionMark = location.IndexOf('?');
      // length of prefix
      Int32 lenPrefix = LsNavRef.Length + "://".Length;
      // wo query parameters
      var uniqueId = location.Substring( lenPrefix );
      // w/ query params
      var uniqueIdWithQstMark = uniqueId;
      // check if there are any querry params...
      if( indexQuestionMark >= 0 ) {
        // wo query parameters
        uniqueId = location.Substring( lenPrefix, indexQuestionMark - lenPrefix );
      }

      // try searching for client first
      var result = await HttpRuntime.INSTANCE.GetFoundationEvents().FindClientNode( uniqueId );

      // preventHistory always comes from the last client lookup made; the node-by-id lookup does
      // not change it.
      preventHistory = result.Key;
      var clientNode = result.Value;

      // if we did not find the client node, but the uniqueId differs from the one with ?, then look if there is a node with the given ?
      if( clientNode == null && ( uniqueId != uniqueIdWithQstMark ) ) {
        result = await HttpRuntime.INSTANCE.GetFoundationEvents().FindClientNode( uniqueIdWithQstMark );
        preventHistory = result.Key;
        clientNode = result.Value;
      }


      // now try node by ID for all nodes...
      if( clientNode == null ) {
        // The id lookup uses the query-less id only.
        var node = await HttpRuntime.INSTANCE.GetFoundationEvents().FindNodeById( uniqueId );
        if( ( node != null ) && ( node.Url != null ) ) {
          if( node.Url.Contains( LpdRef ) ) {
            // sap-lpd navigation...
            clientNode = node;
          }
        }
      }

      return new KeyValuePair<bool, Node>( preventHistory, clientNode );
    }

    /// <summary>
    /// Side effect: when a sap-lpd special node is found, requestData.NavigationTarget is
    /// overwritten with that node's Url before LpdRef is returned.
    /// </summary>
    internal static async Task<string> GetPrefix(NavTargetResolvingRequest requestData) {
      var result = await CheckForSpecialNodes(requestData.NavigationTarget);
      var specialNode = result.Value;

      if( specialNode != null ) {
        if( specialNode.Url.Contains(LpdRef) ) {
          // found specialNode sap-lpd
          requestData.NavigationTarget = specialNode.Url;
          return LpdRef;
        }
      }

      String navigationTarget = requestData.NavigationTarget;
      // Returns "" for a null target, but null for a target that has no colon at all.
      if( navigationTarget == null ) return "";

      int idxColon = navigationTarget.IndexOf( ':' );
      return idxColon >= 0 ? navigationTarget.Substring( 0, idxColon ).ToLowerInvariant().Trim() : null;
    }

    /// <summary>
    /// Gets the settings scope.
    /// </summary>
    /// <returns>String of scope</returns>
    public static string GetSettingsScope() {
      // Stays "" when building the scope throws, because scope is only assigned once the whole
      // expression has been evaluated.
      String scope = "";
      // The configuration flag selects a SHA-256 instead of a SHA-512 digest of the user id; the
      // default is false, which means SHA-512.
      Boolean useSha256 = (Boolean)( NwbcConfiguration.Instance.GetSinglePropertyValue( CfgEnums.NwbcConfiguration_UseFewerScopeDigitsForSettings, false ) );
      try {
        HttpConnection primaryConnection = HttpRuntimeUtil.ActivePrimaryConnection;
        if( primaryConnection != null ) {
          string systemIdHashCode = primaryConnection.GetSysParamValue( SystemInfoParamT.SYS_SYSID ).GetHashCode().ToString();
          string nameHashCode = primaryConnection.Name.GetHashCode().ToString();
          // The shape is SystemId_userDigest_client_<sysid hash><name hash>_SM_ (or _UM_). The two
          // hash codes are joined with no separator between them. The last part depends on whether
          // the menu tree or the role tree is in use.
          scope = primaryConnection.SystemId + "_"
            + ( useSha256 ? primaryConnection.GetSysParamValue( SystemInfoParamT.SYS_USERID ).Sha256() : primaryConnection.GetSysParamValue( SystemInfoParamT.SYS_USERID ).Sha512() ) + "_"
            + primaryConnection.GetSysParamValue( SystemInfoParamT.SYS_CLIENT ) + "_"
            + systemIdHashCode + nameHashCode + "_"
            + ( HttpRuntime.UseSapMenuTreeInsteadOfRoleTree ? "SM" : "UM" ) + "_";
        }
        else {
          // Reached only when no online connection other than TYPE_UI5 exists, so this is the
          // first online connection of any type, and it is used only if it is a FioriConnection.
          primaryConnection = HttpRuntimeUtil.ActiveLogonConnection;
          if( ( primaryConnection != null ) && ( primaryConnection is FioriConnection ) ) {
            string urlHashCode = primaryConnection.Url.GetHashCode().ToString();
            string nameHashCode = primaryConnection.Name.GetHashCode().ToString();
            // The shape is Name_urlHash_nameHash_FLP_.
            scope = primaryConnection.Name + "_" + urlHashCode + "_" + nameHashCode + "_FLP_";
          } else
            scope = "no activeLeadConnection :(";
        }
      } catch( Exception e ) {
        Log.LogException( e, "Getting scope for settings failed" );
      }
      return scope;
    }

    public static bool TryToGetCorrespondingIconKeyLocally(ref string pfcgRelatedIconResourceKey) {
      // get relevant icon name
      string iconName = null;
      if( pfcgRelatedIconResourceKey.IsSet() ) {
        // Example: "x/y/icon16x16.png" keeps the last path segment "icon16x16.png", cuts at the
        // first dot to get "icon16x16", and removes every "16x16" to get "icon".
        string[] iconSplit = pfcgRelatedIconResourceKey.Split(new char[] { '/' });
        if( ( iconSplit != null ) && ( iconSplit.Length != 0 ) ) {
          string iconNameWithExtension = iconSplit[iconSplit.Length - 1];
          iconName = iconNameWithExtension.Contains(".") ? iconNameWithExtension.Substring(0, iconNameWithExtension.IndexOf(".")) : iconNameWithExtension;
          iconName = iconName.Contains("16x16") ? iconName.Replace("16x16", "") : iconName;
        }
      }

      // try to find the resource key
      String resourceKey = String.Empty;
      // When the input is not set, iconName stays null and is still passed to the lookup.
      HttpRuntimeUtil.GetIconResourceKey(iconName, ref resourceKey, "16x16");
      if( resourceKey.IsSet() ) {
        pfcgRelatedIconResourceKey = resourceKey;
        return true;
      }else {
        // On a miss the ref argument is still overwritten with the default key, so callers see
        // "application16x16" together with the false result.
        pfcgRelatedIconResourceKey = "application16x16";
        return false;
      }
    }

    private static void GetIconResourceKey(string iconName, ref string resourceKey, string iconSize) {
      try {
        // Any exception is swallowed, leaving resourceKey as the caller passed it (String.Empty in
        // the only caller here), which leads to the default key.
        resourceKey = ThemeManager.CurrentInstance.GetIconResourceKey( iconName, iconSize );
      } catch( Exception ) {
        // eat exception
      }
    }

    /// <summary>
    /// This method converts a given string-date into a valid long-date-time.
    /// </summary>
    /// <param name="date">String which represents the date</param>
    /// <returns>DateTime object of given or minimal date</returns>
    public static DateTime StringDateToLongDateTime(String date) {
      try {
        // Parses with the current culture's rules. Null, empty or unparsable input throws and
        // falls through to the sentinel value.
        return DateTime.Parse(date);
      } catch( Exception ) {
        // Year 999, January 1, serves as the "no date" marker for callers.
        return new DateTime(999, 1, 1); // minimal DateTime
      }
    }

    /// <summary>
    /// Tries the get icon path from settings.
    /// </summary>
    /// <param name="id">Specifies the id.</param>
    /// <param name="iconPath">The icon path.</param>
    /// <returns>returns true, if the icon path could be read from settings, false otherwise.</returns>
    public static bool TryToGetIconPathFromSettings( out String iconPath, String id ) {
      if( id.IsSet() ) id = id.ToLowerInvariant(); // settings-entry are in lower case
      // The lookup runs under the current settings scope, so the same id can give different paths
      // for different users or systems.
      iconPath = Settings.INSTANCE.Fetch( id, String.Empty, GetSettingsScope() );
      // If a path was stored but no local key matches it, iconPath is left as "application16x16"
      // even though the method returns false.
      if( iconPath.IsSet() && HttpRuntimeUtil.TryToGetCorrespondingIconKeyLocally( ref iconPath ) ) {
        return true;
      } else {
        return false;
      }
    }

    /// <summary>
    /// Gets the client version.
    /// </summary>
    /// <returns>Returns the client version NW7.4</returns>
    public static string GetClientVersion() {
      IRuntimeEvents runtimeEvents = HttpRuntime.INSTANCE.GetFoundationEvents();
      if( null == runtimeEvents ) {
        return null;
      }
      // Example: version "7.50 build" with patch level "Patch Level 3" gives "7.50.3". A version
      // that lacks a dot or a space becomes "7.70", and without a patch level the result has no
      // third part.
      string clientVersion = runtimeEvents.GetClientVersion();
      string patchLevel = runtimeEvents.GetPatchLevel();
      if( clientVersion.IsSet() && clientVersion.Contains( "." ) && clientVersion.Contains( " " ) ) {
        // Keeps the text before the first space, so "7.50 build" becomes "7.50".
        clientVersion = clientVersion.Remove( clientVersion.IndexOf( " ", StringComparison.Ordinal ) );
      } else {
        // 7.70 is the supported default ...
        clientVersion = "7.70";
      }
      if( patchLevel.IsSet() && patchLevel.Contains( "Patch Level" ) ) {
        patchLevel = patchLevel.Replace( "Patch Level ", "" );
      }
      clientVersion = patchLevel.IsSet() ? ( clientVersion + "." + patchLevel ) : clientVersion;
      return clientVersion;
    }

    public static AppType GetAppTypeForUrl(string url, HttpConnection connection) {
      // For connections with IsFiori set, a sub-connection whose URL matches takes over, so its
      // system prefix is used instead.
      if (connection.IsFiori && HttpRuntime.INSTANCE.FindSubConnectionByUrl(url) != null) {
        HttpConnection newConnection = HttpRuntime.INSTANCE.FindSubConnectionByUrl(url) as HttpConnection;
        connection = (connection.IsFiori && (newConnection != null)) ? newConnection : connection;
      }

      string sysPrefix = connection.GetSysParamValue(SystemInfoParamT.SYS_PREFIX);
      // check with also /webgui/ ...
      if( sysPrefix != null && url.Contains(sysPrefix) || (url.Contains("/webgui/") || (url.Contains("/webgui;"))) )
        return AppType.TYPE_RA;
      else
        return AppType.TYPE_WD;
    }

    /// <summary>
    /// Determines whether [is sap menu valid] [the specified string response].
    /// </summary>
    /// <param name="sapMenuAsStream">String with the XML-SapMenu</param>
    /// <returns><c>true</c> if [is sap menu valid] [the specified string response]; otherwise, <c>false</c>.</returns>
    public static bool IsSapMenuValid(Stream sapMenuAsStream) {
      // since we are reading this in, make sure it's set to the start.
      SetStreamToBegin( sapMenuAsStream );

      // Malformed XML throws XmlException to the caller. Unlike the IsUserMenuEmpty overloads, the
      // stream is left at its end after loading.
      XElement doc = XElement.Load(sapMenuAsStream);
      IEnumerable<XElement> sapMenuInfo = doc.Descendants("SAP_MENU_INFO");
      if( sapMenuInfo.Any() ) {
        IEnumerable<XElement> answerCacheable = sapMenuInfo.Elements("ANSWER_CACHABLE");
        // True only when the first ANSWER_CACHABLE child among all SAP_MENU_INFO elements has
        // exactly the value "X"; "x" or " X" gives false.
        if( answerCacheable.Any() && answerCacheable.First().Value.Equals("X") ) {
          return true;
        }
      }

      return false;
    }

    public static bool IsSapMenuValid(Object sapMenuContent) {
      XElement doc = null;

      // Anything other than a Stream is cast to string. For a non-string object that gives null,
      // which is written as an empty stream that then fails to load as XML.
      if( sapMenuContent is Stream ) {
        SetStreamToBegin( sapMenuContent as Stream );
        doc = XElement.Load( sapMenuContent as Stream );
      } else
        doc = XElement.Load( GenerateStreamFromString( sapMenuContent as string ) );

      IEnumerable<XElement> sapMenuInfo = doc.Descendants( "SAP_MENU_INFO" );
      if( sapMenuInfo.Any() ) {
        IEnumerable<XElement> answerCacheable = sapMenuInfo.Elements( "ANSWER_CACHABLE" );
        if( answerCacheable.Any() && answerCacheable.First().Value.Equals( "X" ) ) {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Uses FEP to show a Modal Dialog with a specified ID
    /// Additionally the re-drawing of the frame window may also be enforced
    /// </summary>
    /// <param name="textId">ID of the TranslationText which should be showed in the MessageBox</param>
    /// <param name="titleTextId">ID of the TranslationText which should be showed in the MessageBox Title</param>
    /// <param name="needRefresh">specifies if the canvas needs refreshing</param>
    /// <param name="messageType">type of message (warning, information, error, success)</param>
    public static void ShowMessageAndRefresh(NwbcTextID textId, NwbcTextID titleTextId, bool needRefresh, int messageType ) {
      // Both texts are looked up in the current translation before anything is queued.
      var title = Translation.Get( titleTextId );
      var message = Translation.Get( textId );

      // The dialog and the optional refresh are both posted to the UI thread, in that order; this
      // method does not wait for either.
      ShowErrorDialog( title, message, messageType);
      if( needRefresh )
        RefreshSapBrowserCanvas();
    }

    /// <summary>
    /// Splits the string.
    /// </summary>
    /// <param name="mainBuffer">The main buffer.</param>
    /// <param name="fromSeparator">From separator.</param>
    /// <param name="untilSeparator">The until separator.</param>
    /// <returns></returns>
    public static String SplitString(byte[] mainBuffer, String fromSeparator, String untilSeparator) {
      // Returns the bytes from the first match of fromSeparator through the end of the next match
      // of untilSeparator, one char per byte. Example: "xxAB123CDyy" with "AB" and "CD" gives
      // "AB123CD". Only one start match is used, because beginingFound is never reset.
      byte[] bytes = new byte[1];
      int i = 0;
      int splittedCounter = 0;
      ASCIIEncoding asciiEncoding = new ASCIIEncoding();
      bool beginingFound = false;
      // Starts at 4 KB; AddByteToSplittedBuffer doubles it as bytes are added.
      byte[] firstPartOfSplittedBuffer = new byte[1024 * 4];
      while (i < mainBuffer.Length) {
        bytes[0] = mainBuffer[i];
        // The cheap one-byte test against the separator's first char comes before the full
        // comparison.
        if (asciiEncoding.GetString(bytes).Equals(fromSeparator.Substring(0, 1)) && !beginingFound) {
          int separatorLength = fromSeparator.Length;
          string separator = asciiEncoding.GetString(mainBuffer.SubArray(i, separatorLength)).Replace("\0", "");
          if (separator.Equals(fromSeparator)) {
            beginingFound = true;
            // if you find 'from' by collecting 'from'-bytes together then write them down!
            AddByteToSplittedBuffer(mainBuffer, ref firstPartOfSplittedBuffer, i, splittedCounter);
            splittedCounter++;
          }
        } else if (beginingFound) {
          string untilSeparatorLastChar = untilSeparator.Substring(untilSeparator.Length - 1, 1);
          // The end is tested only at a byte equal to the last char of untilSeparator. The i + 1
          // >= length guard keeps the start index of the backward slice from going negative.
          if (asciiEncoding.GetString(bytes).Equals(untilSeparatorLastChar) && i + 1 >= untilSeparator.Length) {
            int separatorLengthEnd = untilSeparator.Length;
            string endBoundary = asciiEncoding.GetString((mainBuffer.SubArray(i - separatorLengthEnd + 1, separatorLengthEnd))).Replace("\0", "");
            if (endBoundary.Equals(untilSeparator)) {
              // the absolute end of the string, no need to go on with the loop
              AddByteToSplittedBuffer(mainBuffer, ref firstPartOfSplittedBuffer, i, splittedCounter);
              // splittedCounter has not been incremented for the last byte yet, hence the + 1.
              HttpRuntimeUtil.TrimSplittedBufferToSize(ref firstPartOfSplittedBuffer, splittedCounter + 1);
              break;
            }
          }
          AddByteToSplittedBuffer(mainBuffer, ref firstPartOfSplittedBuffer, i, splittedCounter);
          splittedCounter++;
        }
        i++;
      }
      mainBuffer = null;
      Console.Write( "\n Splitted string length is: "+ firstPartOfSplittedBuffer.Length);
      int shownLength = Math.Min(50, firstPartOfSplittedBuffer.Length);
      Console.Write( "\n Splitted string starts with: "
        + asciiEncoding.GetString(firstPartOfSplittedBuffer.SubArray(0, shownLength)));
      Console.Write( "\n Splitted string ends with: "
        + asciiEncoding.GetString(firstPartOfSplittedBuffer.SubArray(firstPartOfSplittedBuffer.Length - shownLength, shownLength)));

      // The ASCII decoding here also applies to bytes above 127 in the cut range.
      return GetStringByChars(firstPartOfSplittedBuffer);
    }

    public static void TrimSplittedBufferToSize(ref byte[] splittedBuffer, int counterOfFilledFieldsInBuffer) {
      // The first counterOfFilledFieldsInBuffer bytes are copied into a new array, which replaces
      // the caller's array through the ref parameter. A count larger than the source length makes
      // BlockCopy throw.
      byte[] smallerSplittedBuffer = new byte[counterOfFilledFieldsInBuffer];

      Buffer.BlockCopy(splittedBuffer, 0, smallerSplittedBuffer, 0, counterOfFilledFieldsInBuffer);
      splittedBuffer = smallerSplittedBuffer;
    }

    /// <summary>
    /// Adds the byte to splitted buffer.
    /// </summary>
    /// <param name="bytes">The bytes.</param>
    /// <param name="splittedFirstPart">The splitted first part.</param>
    /// <param name="sourceIndex">Index of the byte in bytes.</param>
    /// <param name="targetIndex">Index at which the byte is written.</param>
    public static void AddByteToSplittedBuffer(byte[] bytes, ref byte[] splittedFirstPart, int sourceIndex, int targetIndex) {
      ASCIIEncoding asciiEncoding = new ASCIIEncoding();
      // The array grows only by a single doubling when targetIndex reaches its length, which works
      // because callers write consecutive indexes. The ref parameter lets the caller see the
      // replacement array.
      if (splittedFirstPart.Length > targetIndex)
        splittedFirstPart[targetIndex] = bytes[sourceIndex];
      else {
        byte[] tempBufferToResize = new byte[splittedFirstPart.Length * 2];
        Buffer.BlockCopy(splittedFirstPart, 0, tempBufferToResize, 0, splittedFirstPart.Length);
        splittedFirstPart = tempBufferToResize;
        splittedFirstPart[targetIndex] = bytes[sourceIndex];
        Console.Write("\n last 10 chars in splitted buffer are : "
          + asciiEncoding.GetString(splittedFirstPart.SubArray(targetIndex - 11, 10)));
        tempBufferToResize = null;
      }
    }



    /// <summary>
    /// Gets the bytes.
    /// </summary>
    /// <param name="str">The string.</param>
    /// <returns>The string's UTF-16 bytes.</returns>
    public static byte[] GetBytes(string str) {
      // each char takes 2 bytes (UTF-16)
      byte[] bytes = new byte[str.Length * 2];

      // Copies the raw UTF-16 code units in memory order, so "AB" becomes 41 00 42 00 on a
      // little-endian machine. No encoder is involved.
      Buffer.BlockCopy(str.ToCharArray(), 0, bytes, 0, bytes.Length);
      return bytes;
    }

    /// <summary>
    /// Gets the string.
    /// </summary>
    /// <param name="bytes">The bytes.</param>
    /// <returns>The string the UTF-16 bytes make.</returns>
    public static string GetString(byte[] bytes) {
      // The inverse of GetBytes: each pair of bytes in memory order becomes one char.
      char[] chars = new char[bytes.Length / 2];
      Buffer.BlockCopy(bytes, 0, chars, 0, bytes.Length);
      return new string(chars);
    }

    /// <summary>
    /// Gets the string by chars.
    /// </summary>
    /// <param name="bytes">The bytes.</param>
    /// <returns>The string, one char per byte.</returns>
    public static string GetStringByChars(byte[] bytes) {
      // Forces a full garbage collection before the builder is allocated.
      GC.Collect();
      StringBuilder stringbuilder = new StringBuilder();
      stringbuilder.Capacity = bytes.Length;
      ASCIIEncoding asciiEncoding = new ASCIIEncoding();

      byte[] byteArray = new byte[1];
      foreach (byte value in bytes) {
        byteArray[0] = value;
        try {
          // Each byte is decoded on its own. With ASCIIEncoding any byte above 0x7F becomes '?',
          // so the string has exactly one char per byte.
          stringbuilder.Append(asciiEncoding.GetString(byteArray));
        } catch (Exception) {
          Console.Write("String builder length: " + stringbuilder.Length);
          // The original exception is not passed on; callers get a plain Exception with no inner
          // exception.
          throw new Exception();
        }
      }
      return stringbuilder.ToString();
    }
    /// <summary>
    /// Reads to end.
    /// </summary>
    /// <param name="stream">The stream.</param>
    /// <returns></returns>
    public static byte[] ReadToEnd(Stream stream) {
      long originalPosition = 0;
      // A seekable stream is read from position 0 no matter where it currently stands. A
      // non-seekable stream is read from its current position.
      if (stream.CanSeek) {
        originalPosition = stream.Position;
        stream.Position = 0;
      }

      byte[] readBuffer = new byte[4096];

      int totalBytesRead = 0;
      int bytesRead;

      try {
        while ((bytesRead = stream.Read(readBuffer, totalBytesRead, readBuffer.Length - totalBytesRead)) > 0) {
          totalBytesRead += bytesRead;

          // A full buffer is probed with ReadByte. Example: 5000 bytes fill 4096, the probed
          // 4097th byte goes into a new 8192-byte buffer, and the next read brings the total to
          // 5000.
          if (totalBytesRead == readBuffer.Length) {
            int nextByte = stream.ReadByte();
            ASCIIEncoding asciiEncoding = new ASCIIEncoding();

            // With exactly 4096 bytes the probe returns -1. The next Read then asks for 0 bytes,
            // gets 0, and ends the loop with a buffer that needs no trimming.
            if (nextByte != -1) {
              byte[] temp = new byte[readBuffer.Length * 2];
              Buffer.BlockCopy(readBuffer, 0, temp, 0, readBuffer.Length);
              Buffer.SetByte(temp, totalBytesRead, (byte)nextByte);
              readBuffer = temp;
              totalBytesRead++;
            }
          }
        }
      } finally {
        // A read error goes on to the caller; the stream's position is restored either way.
        if (stream.CanSeek)
          stream.Position = originalPosition;
      }

      byte[] buffer = readBuffer;
      // The buffer is trimmed only when it is larger than the data, so the result length always
      // equals the number of bytes read.
      if (readBuffer.Length != totalBytesRead) {
        buffer = new byte[totalBytesRead];
        Buffer.BlockCopy(readBuffer, 0, buffer, 0, totalBytesRead);
      }
      return buffer;
    }
    /// <summary>
    /// String to stream
    /// </summary>
    /// <param name="s">The string.</param>
    /// <returns></returns>
    public static Stream GenerateStreamFromString(string s) {
      // The caller owns the returned MemoryStream. The writer is never disposed, which keeps the
      // stream open. StreamWriter(Stream) writes UTF-8 without a byte-order mark.
      MemoryStream stream = new MemoryStream();
      try {
        StreamWriter writer = new StreamWriter(stream);
        writer.Write(s);
        writer.Flush();
        // Rewinding is needed so that XElement.Load reads from the first byte.
        stream.Position = 0;
      } catch(Exception e) {
        Log.Warn(e, "HttpRuntimeUtil: GenerateStreamFromString");
      }

      return stream;
    }

    /// <summary>
    /// An unset string gives false ("not empty"), not true. Invalid XML sets xmlIsInvalid and gives
    /// false. The flag is only ever set to true here, so the caller must initialise it.
    /// </summary>
    public static bool IsUserMenuEmpty(String userMenuTree, ref bool xmlIsInvalid) {
      try {
        if( !userMenuTree.IsSet() ) {
          return false;
        }
        
        var doc = XElement.Load(GenerateStreamFromString(userMenuTree));
        var userMenus = doc.Descendants("USER_MENU");
        // A document with no USER_MENU element at all counts as empty.
        if (!userMenus.Any()) {
          return true;
        }

        var userMenuInfos = userMenus.Elements("USER_MENU_INFO");
        // USER_MENU without USER_MENU_INFO gives false here; the same document also gives false
        // from the Stream overload.
        if (!userMenuInfos.Any()) {
          return false;
        }
        var menuEmpty = userMenuInfos.Elements("MENU_EMPTY");
        // Either flag alone is enough. Only the first MENU_EMPTY or USER_MENU_EMPTY element is
        // checked, and only an exact "X" counts.
        if (menuEmpty.Any() && menuEmpty.First().Value.Equals("X")) {
          return true;
        }
        var userMenuEmpty = userMenuInfos.Elements("USER_MENU_EMPTY");
        if (userMenuEmpty.Any() && userMenuEmpty.First().Value.Equals("X")) {
          return true;
        }
        return false;
      } catch(XmlException x) {
        xmlIsInvalid = true;
        Log.Warn(x, "IsUserMenuEmpty: Not possible to verify whether menu is empty");
        return false;
      }
    }

    /// <summary>
    /// Applies the same rules as the string overload, but rewinds the stream on every exit,
    /// including after an XmlException, so the caller can read it again. A null stream gives false.
    /// </summary>
    public static bool IsUserMenuEmpty(Stream stream, ref bool xmlIsInvalid) {
      try {
        if (stream == null)
          return false;
        SetStreamToBegin(stream);

        var doc = XElement.Load(stream);
        var userMenus = doc.Descendants("USER_MENU");
        if (!userMenus.Any()) {
          SetStreamToBegin(stream);
          return true;
        }

        var userMenuInfos = userMenus.Elements("USER_MENU_INFO");
        if (userMenuInfos.Any()) {
          var menuEmpty = userMenuInfos.Elements("MENU_EMPTY");
          if (menuEmpty.Any() && menuEmpty.First().Value.Equals("X")) {
            SetStreamToBegin(stream);
            return true;
          }
          var userMenuEmpty = userMenuInfos.Elements("USER_MENU_EMPTY");
          if (userMenuEmpty.Any() && userMenuEmpty.First().Value.Equals("X")) {
            SetStreamToBegin(stream);
            return true;
          }
        }

        SetStreamToBegin(stream);
        return false;
      } catch(XmlException x) {
        xmlIsInvalid = true;
        Log.Warn(x, "IsUserMenuEmpty: Not possible to verify whether menu is empty");
        SetStreamToBegin(stream);
        return false;
      }
    }

    public static void SetStreamToBegin( Stream stream ) {
      // A null stream is ignored. Setting Position on a stream that cannot seek throws, and
      // callers here do not catch that.
      if( stream != null )
        stream.Position = 0;
    }

    /// <summary>
    /// Parses the rfc destination.
    /// </summary>
    /// <param name="xml">The XML.</param>
    /// <param name="connection">The connection.</param>
    /// <returns>The destination details, or null when the XML cannot be parsed.</returns>
    public static RfcDestinationDetails ParseRfcDestination(string xml, Connection connection) {
      Log.Debug( "Parsing of ResolveSystemAlias response is started ...");
      // The single result object is filled in place by the nested parsers through ref parameters.
      RfcDestinationDetails result = new RfcDestinationDetails();

      try {
        // Example input:
        // <R><SYSTEM_DATA><CLIENT>100</CLIENT><RFC_DEST><NAME>D1</NAME></RFC_DEST></SYSTEM_DATA></R>
        // gives Client "100" and RfcDestination "D1".
        using (XmlTextReader reader = new XmlTextReader(new StringReader(xml))) {
          // DTDs are skipped rather than processed while reading the response.
          reader.DtdProcessing = DtdProcessing.Ignore;
          // The document is scanned until SYSTEM_DATA. The result object is returned even when
          // nothing was found, so callers get empty details; a response that fails to parse gives
          // null.
          while (reader.Read()) {
            switch (reader.NodeType) {
            case XmlNodeType.Document:
              break;
            case XmlNodeType.Element:
              string localName = reader.Name;
              if ("SYSTEM_DATA".Equals(localName))
                ParseSystemDataAttributes(reader, ref result);
              break;
            case XmlNodeType.EndElement:
              break;
            case XmlNodeType.Text:
              break;
            }
          }
          // The nested parsers log their parse error and leave the reader in its error state.
          if (reader.ReadState == ReadState.Error)
            return null;
        }
      } catch(XmlException e) {
        Log.LogException(e, "HttpRuntime: Failed to parse ResolveSystemAlias XML");
        return null;
      }

      return result;
    }

    public static void ParseRfcDestAttributes(XmlTextReader reader, ref RfcDestinationDetails result) {
      // Holds the name of the most recent element start or end tag. Each Text node is assigned to
      // the field named by it.
      string localName = null;
      try {
        while (reader.Read()) {
          switch (reader.NodeType) {
          case XmlNodeType.Document:
            break;
          case XmlNodeType.Element:
            localName = reader.Name;
            break;
          case XmlNodeType.Text:
            switch (localName) {
            case "NAME":
              result.RfcDestination = reader.Value;
              break;
            case "USER":
              result.User = reader.Value;
              break;
            case "DESCRIPTION":
              result.RfcDescription = reader.Value;
              break;
            case "SERVER_NAME":
              result.ServerName = reader.Value;
              break;
            case "SYSTEM_ID":
              result.SystemId = reader.Value;
              break;
            case "LOAD_BALANCING":
              // The flags are true only for exactly "X"; any other text or an absent element
              // leaves or sets false.
              result.LoadBalancing = "X".Equals(reader.Value);
              break;
            case "LOAD_BALANCING_GROUP":
              result.LoadBalancingGroup = reader.Value;
              break;
            case "SNC":
              result.IsSnc = "X".Equals(reader.Value);
              break;
            case "UNICODE":
              // An empty element has no Text node, so the field keeps its previous value.
              // Non-numeric text throws FormatException, which none of these parsers catch, so it
              // reaches the caller of GetRfcDestinationDetails.
              result.Unicode = reader.Value.IsSet() ? Convert.ToInt32(reader.Value) : 0;
              break;
            case "KEEP_ALIVE_TIMEOUT":
              result.KeepAliveTimeout = reader.Value;
              break;
            case "SNC_QOP":
              result.SncQop = reader.Value;
              break;
            case "PNAME_APPL":
              result.PnameAppl = reader.Value;
              break;
            case "PNAME_MSG":
              result.PnameMsg = reader.Value;
              break;
            case "QRFC_VERS":
              result.QrfcVers = reader.Value.IsSet() ? Convert.ToInt32(reader.Value) : 0;
              break;
            case "CONVERT":
              result.Convert = reader.Value;
              break;
            case "SAME_USER":
              result.SameUser = "X".Equals(reader.Value);
              break;
            }
            break;
          case XmlNodeType.EndElement:
            localName = reader.Name;
            switch (localName) {
            case "RFC_DEST":
              // Returning at </RFC_DEST> leaves the reader there, so ParseSystemDataAttributes
              // continues with the next sibling.
              return;
            }
            break;
          }
        }
      } catch(XmlException e) {
        // Only XML errors are caught; the reader is left in its error state for
        // ParseRfcDestination to detect.
        Log.LogException(e, "HttpRuntime: Failed to parse ResolveSystemAlias XML");
      }
    }

    public static void ParseSystemDataAttributes(XmlTextReader reader, ref RfcDestinationDetails result) {
      string localName = null;
      try {
        while (reader.Read()) {
          switch (reader.NodeType) {
          case XmlNodeType.Document:
            break;
          case XmlNodeType.Element:
            localName = reader.Name;
            if ("RFC_DEST".Equals(localName))
              ParseRfcDestAttributes(reader, ref result);
            break;
          case XmlNodeType.Text:
            switch (localName) {
            case "CLIENT":
              result.Client = reader.Value;
              break;
            case "LANGUAGE":
              result.Language = reader.Value;
              break;
            }
            break;
          case XmlNodeType.EndElement:
            localName = reader.Name;
            switch (localName) {
            case "SYSTEM_DATA":
              // Stops at </SYSTEM_DATA> so that ParseRfcDestination regains control of the same
              // reader.
              return;
            }
            break;
          }
        }
      } catch(XmlException e) {
        Log.LogException(e, "HttpRuntime: Failed to parse ResolveSystemAlias XML");
      }
    }

    /// <summary>
    /// Chooses which parts GetSystemInfo puts together, and in which order.
    /// </summary>
    public enum SystemInfoString {
      System,
      User,
      Client,
      Language,
      UserLanguage,
      SystemClient,
      UserLanguageAndSystemClient,
      SystemClientAndUserLanguage
    }

    /// <summary>
    /// Uses ActivePrimaryConnection when no connection is given. Returns "" when there is no
    /// connection, or when it is neither logged in nor a SubConnection.
    /// </summary>
    public static string GetSystemInfo(SystemInfoString sysInfoType, Connection connection = null) {
      if (connection == null)
        connection = ActivePrimaryConnection;
      string info = String.Empty;

      if(connection != null) {
        if (connection.IsLoggedIn || connection is SubConnection) {
          string user = connection.GetSysParamValue(SystemInfoParamT.SYS_USERID);
          string system = connection.SystemId;
          string language = connection.GetSysParamValue(SystemInfoParamT.SYS_LANGUAGE_ISO);
          string client = connection.Client;

          // Cross-system connections always take their system id from the URL host, even when
          // SystemId is set.
          if (!system.IsSet() || connection.Type == ConnectionType.TYPE_RA_CROSS) {
            system = GetSystemId( connection );
          }

          switch (sysInfoType) {
          case SystemInfoString.System:
            info = system;
            break;
          case SystemInfoString.Client:
            info = client;
            break;
          case SystemInfoString.User:
            info = user;
            break;
          case SystemInfoString.Language:
            info = language;
            break;
          // With system "ABC" and client "100" the result is "ABC/100"; without a client it is
          // just "ABC".
          case SystemInfoString.SystemClient:
            info = system;
            if (client.IsSet())
              info += "/" + client;
            break;
          case SystemInfoString.UserLanguage:
            info = user;
            if (language.IsSet())
              info += " [" + language + "]";
            break;
          // Example: "ABC/100 | U1 [EN]". The " | U1" part appears only when both user and system
          // are set, and " [EN]" is added even when the user is missing.
          case SystemInfoString.SystemClientAndUserLanguage:
            info = system;
            if (client.IsSet()) {
              info += "/" + client;
            }
            if (user.IsSet() && system.IsSet()) {
              info += " | " + user;
            }
            if (language.IsSet()) {
              info += " [" + language + "]";
            }
            break;
          // Example: "U1 [EN] | ABC [100]". Here the client is shown in brackets, not after a
          // slash.
          case SystemInfoString.UserLanguageAndSystemClient:
            info = user;
            if (language.IsSet()) {
              info += " [" + language + "]";
            }
            if (user.IsSet() && system.IsSet()) {
              info += " | ";
            }
            info += system;
            if (client.IsSet()) {
              info += " [" + client + "]";
            }
            break;
          }
        }
      }

      return info;
    }

    private static string GetSystemId( Connection connection ) {
      // Host could be localhost
      try {
        return connection.Url.IsSet() && new Uri( connection.Url ).Host.Split( '.' ).Length > 1 ? new Uri( connection.Url ).Host.Split( '.' )[0] : connection.Name;
      } catch( Exception ) {
        return connection.Name;
      }
    }

    public static NavigationResolvingRequest CreateNavRequestData (object winName, string target, object postBodyObj, EpcmNavMode epcmNavMode, object context, object history, object targetTitle, object winFeatures, NavigationResolvingRequest navRequestData, Session session) {
      if (target.StartsWith("OBN://")) {
        string[] components;
        string query = null;
        string data = null;

        // Contains things like OBN://BC-WDA-DLG/GETCLIENT?~active=X
        if (target.Contains("?")) {
          // Only the text between the first and second '?' becomes the query.
          string[] split = target.Split('?');
          components = split[0].Split('/');
          query = split[1];
        }
        else {
          components = target.Split('/');
        }

        // Basically app_id/services
        if (components.Length == 5) {
          for (int i = 0; i < components.Length; i++) {
            if (string.IsNullOrEmpty(components[i])) {

            } else {
              int index = components[i].IndexOf('=');
              components[i] = index > 0 ? components[i].Substring(index + 1) : "";
            }
          }
          // The OBN request gets components[3] before components[2], and data is always null. An
          // OBN target that does not split into exactly 5 parts leaves the passed-in
          // navRequestData unchanged.
          navRequestData = new OBNResolvingRequest (components[3], components[2], query, components[4], postBodyObj, data, LsapiNavMode.DEFAULT, session);
        }
      }
      else {
        // The EPCM mode is converted to the LSAPI mode; the other arguments are passed through
        // unchanged.
        navRequestData = new NavTargetResolvingRequest (target, epcmNavMode.ToLsapiNavMode(), context, history, postBodyObj, null, session, targetTitle, winFeatures, winName, null, null, null);
      }

      return navRequestData;
    }

    public static System.Uri GetHostByUrl(Connection connection, out string host) {
      host = null;
      try {
        var uri = new System.Uri(connection.Url);
        host = uri.Scheme + "://" + uri.Host + ":" + uri.Port;
        return uri;
      }
      catch (Exception e) {
        // On failure the exception is logged, host stays null and null is returned.
        Log.LogException(e, "Not possible to get host for connection : " + connection);
      }
      return null;
    }

    internal static Connection GetLastUsedActiveConnection(List<Connection> connectionsFromConfig) {
      // Returns the first online connection in the list's order that is not a SubConnection; null
      // or empty input gives null.
      if (connectionsFromConfig != null && connectionsFromConfig.Count > 0) {
        // Get last used active connection from the start
        foreach (Connection connection in connectionsFromConfig) {
          if (connection != null && !( connection is SubConnection ) && connection.Status.State == ConnectionState.ONLINE) {
            return connection;
          }
        }
      }
      return null;
    }

    /// <summary>
    /// A string is written to a fresh stream before parsing, while a Stream is read in place and
    /// rewound afterwards.
    /// </summary>
    public static bool IsUserMenuEmpty(object responseUserMenuTree, ref bool isXmlInvalid) {
      // Anything that is not a string goes to the Stream overload, and a non-Stream object arrives
      // there as null, which gives false as a null string does.
      if( responseUserMenuTree is string )
        return IsUserMenuEmpty( responseUserMenuTree as string, ref isXmlInvalid );
      else
        return IsUserMenuEmpty( responseUserMenuTree as Stream, ref isXmlInvalid );
    }

  }
}
