using System;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using com.sap.nw.nwbc.browser.ie.util;
using com.sap.nw.nwbc.httpruntime.core;
using com.sap.nw.nwbc.model.api;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.sapgui_com.api;
using com.sap.nw.nwbc.settings;
using com.sap.nw.nwbc.uiutil.implementation;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.config;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.httpruntime.util;
using RuntimeUtil = com.sap.nw.nwbc.model.api.runtime.RuntimeUtil;

public class URLTools
{
    #region Private Members

    private const string EpTimestampParameter = "sap-ep-tstamp";
    private const string WdTimestampParameter = "sap-wd-tstamp";
    // Define all JavaScript indicators that will be looked for in a URL, in order to determine if it's a JavaScript URL that we should prevent
    // In order to determine that the DSM wants to close the window when it is done.
    private static readonly string[] JSCRIPT_DSM_WINDOW_CLOSING_INDICATORS = { "javascript", "document.close()", "settimeout", "window.close()" };

    #endregion

    public const string BcWebdynpro = "/bc/webdynpro/";
    public const string EsSearchPrefix = "/sap/es/search";

    private const string EP_VERSION_PARAMETER = "sap-ep-version";
    private const string EP_VERSION_VALUE = "7";
    private const string EP_ESID_PARAMETER = "sap-ext-sid";
    private const string JAVASCRIPT_URL_PREFIX = "javascript:";

    private static string GetTimestamp()
    {
        // Local time formatted as yyyyMMddHHmmssfff, 17 digits. Example: 2:05:09.007 PM on 3 Jan
        // 2000 gives "20000103140509007".
        var now = DateTime.Now;
        return String.Format(
            "{0}{1}{2}{3}{4}{5}{6}",
            now.Year.ToString("D4"),
            now.Month.ToString("D2"),
            now.Day.ToString("D2"),
            now.Hour.ToString("D2"),
            now.Minute.ToString("D2"),
            now.Second.ToString("D2"),
            now.Millisecond.ToString("D3")
        );
    }

    private static void UpdateURLParameter(ref string url, string param, string value)
    {
        // Plain substring match, so a parameter whose name ends with param (for example
        // "xsap-ep-tstamp") also matches. Absent parameters are left out, never added.
        int ndx = url.IndexOf(param + "=");
        if (ndx < 0)
            return;

        ndx += param.Length + 1;
        int nextAmp = url.IndexOf('&', ndx);

        // Example: "a?p=1&q=2" with p and "9" gives "a?p=9&q=2"; a value at the end is replaced to
        // the end of the string.
        url = url.Substring(0, ndx) + value +
            (nextAmp >= 0 ? url.Substring(nextAmp) : "");
    }

    /// <summary>
    /// Remove the hash in the URL if exists
    /// </summary>
    /// <param name="url">the url where need to remove the hash</param>
    public static void RemoveHashIfNeeded(ref string url)
    {
        if (!url.Contains("#"))
            return;

        // get the hash index
        var hashIndex = url.IndexOf("#", StringComparison.CurrentCultureIgnoreCase);

        // remove the hash 
        url = url.Substring(0, hashIndex);
    }

    /// <summary>
    /// This method checks if the URL (in EP + WEBDYNPRO format) contains
    /// the supplied paramName then it will remove it including its value from the URL
    /// </summary>
    /// <param name="url">The url which should be examined and and from which the parameter could be removed</param>
    /// <param name="paramName">The name of the URL parameter which should be removed from the given URL</param>
    public static void RemoveURLParamater(ref string url, string paramName)
    {
        if (!url.IsSet() || !paramName.IsSet())
            return;

        // Throws UriFormatException for relative URLs; callers must pass an absolute URL.
        var uri = new Uri(url);
        var querystring = ConvertUtils.ParseQueryString(uri.Query, false);

        string[] values = querystring.GetValues(paramName);

        if (values != null)
        {
            foreach (string value in values)
            {
                var itemToReplace = paramName + "=" + value;

                var indexItemToReplace = url.IndexOf(itemToReplace, StringComparison.CurrentCultureIgnoreCase);

                // A match at index 0 is skipped because the check needs the preceding character.
                if (indexItemToReplace > 0)
                {
                    // In URLs the part after # is URL Fragments and it is client side only and server doesnot have anything to do with it
                    //ref:- http://en.wikipedia.org/wiki/Fragment_identifier

                    var hashIndex = url.IndexOf("#", StringComparison.CurrentCultureIgnoreCase);

                    // Setting the URL length if hash not found, so a parameter at the end counts as last.
                    int urlSubStringIndex = hashIndex > 0 ? hashIndex : url.Length;

                    // Comparing indexItemToReplace length with url length after skipping url part.
                    bool isLastParam = indexItemToReplace + itemToReplace.Length == url.Length - (url.Length - urlSubStringIndex);

                    var preceedingCharBeforeParam = url[indexItemToReplace - 1];

                    // The first parameter after "?" is removed together with its trailing "&" so
                    // "?" stays; otherwise its leading separator ("&" or "?") is removed with it.
                    if (preceedingCharBeforeParam == '?' && !isLastParam)
                        url = Regex.Replace(url, Regex.Escape(itemToReplace + "&"), string.Empty, RegexOptions.IgnoreCase);
                    else
                        url = Regex.Replace(url, Regex.Escape(preceedingCharBeforeParam + itemToReplace), string.Empty, RegexOptions.IgnoreCase);
                }
            }
        }


        // The ESID also appears as ";sap-ext-sid=value" before "?", which the query-string parse
        // above does not see; the whole span up to "?" is cut out.
        if (paramName == EP_ESID_PARAMETER && url.Contains(";" + EP_ESID_PARAMETER + "="))
        {
            int index = url.IndexOf(";" + EP_ESID_PARAMETER + "=", StringComparison.Ordinal);
            int endIndex = url.IndexOf("?", index, StringComparison.Ordinal);

            if (index > 0 && endIndex > 0 && endIndex > index)
            {
                string esid = url.Substring(index, (endIndex - index));
                url = url.Replace(esid, String.Empty);
            }
        }
    }

    private static SapguiUrl CreateNewUrl(string protocol, string httpPort,
        string webGuiPath, string language, string host, string serviceNo, string systemId,
        string client, string transaction, string decodedParams)
    {
        var settings = SapguiEnvironment.CurrentAccSettings();
        var theme = SapguiUrl.ThemeFromString(settings.Theme);

        return new SapguiUrl(protocol, host, httpPort, webGuiPath,
            client, language, "", systemId, serviceNo, 
            transaction, decodedParams, theme);
    }

    public static SapguiUrl CreateNewRemoteUrl(HttpConnection conn, string host, string serviceNo, string systemId,
        string client, string transaction, string decodedParams)
    {
        var protocol = conn.GetSysParamValue(SystemInfoParamT.SIP_SAP_PROTOCOL);
        var httpPort = conn.GetSysParamValue(SystemInfoParamT.SIP_HTTP_PORT);
        var webGuiPath = conn.GetSysParamValue(SystemInfoParamT.SIP_WGUI_PATH);
        var language = conn.Language;

        return CreateNewUrl(protocol, httpPort, webGuiPath, language, host, serviceNo, systemId, client, transaction, decodedParams);
    }

    /// <summary>
    /// This method helps create a new SapguiUrl object which enables us to construct Urls for backend interaction
    /// </summary>
    /// <param name="conn">The connection object</param>
    /// <param name="client">The client value of the backend for the target system for the URL</param>
    /// <param name="transaction">he transaction to run</param>
    /// <param name="decodedParams">Deprecated</param>
    public static SapguiUrl CreateNewUrl(HttpConnection conn, string client, string transaction, string decodedParams)
    {
        var host = conn.GetSysParamValue(SystemInfoParamT.SIP_SAP_HOST);
        var serviceNo = conn.GetSysParamValue(SystemInfoParamT.SIP_INSTANCE_NO);
        var systemId = conn.SystemId;

        var protocol = conn.GetSysParamValue(SystemInfoParamT.SIP_SAP_PROTOCOL);
        var httpPort = conn.GetSysParamValue(SystemInfoParamT.SIP_HTTP_PORT);
        var webGuiPath = conn.GetSysParamValue(SystemInfoParamT.SIP_WGUI_PATH);

        var language = conn.GetSysParamValue(SystemInfoParamT.SIP_CLIENT_LANGUAGE);

        return CreateNewUrl(protocol, httpPort, webGuiPath, language, host, serviceNo , systemId, client, transaction, decodedParams);
    }

    public static SapguiUrl CreateNewUrl(HttpConnection conn, string transaction, string decodedParams)
    {
        var client = conn.GetSysParamValue(SystemInfoParamT.SIP_BC_TARGET);
        return CreateNewUrl(conn, client, transaction, decodedParams);
    }

    /// <summary>
    /// Adding language as sap parameter, if the uri is EP language added will not happen.
    /// The language will be added for RFC or BSP
    /// </summary>
    /// <param name="url">URL to which language to added</param>
    /// <param name="apptype">CanvasAppType type of BSP,EP,WebDynPro</param>
    /// <param name="connection">connection will having the url information</param>
    /// <param name="rfcDestinationLanguage">Its optional parameter and meant for RFC connections, then the supplied RFC language will
    /// be considered.</param>
    /// <returns>return updated URL with language</returns>
    public static string AddLanguageToUrl(string url, CanvasAppType apptype, com.sap.nw.nwbc.model.api.runtime.Connection connection,
        string rfcDestinationLanguage = null)
    {
        if (apptype == CanvasAppType.CANVAS_APP_TYPE_BSP)
        {
            var connectionLanguage = connection.Language;

            // The debug log is written even when no language was set.
            if (connectionLanguage.IsSet())
                RuntimeUtil.AddOrReplaceUrlParameter(ref url, "sap-language", connectionLanguage);

            Log.Debug("Parameter language added into URL with value: " + connectionLanguage);
        }
        else
        {
            if(rfcDestinationLanguage.IsSet())
                RuntimeUtil.AddOrReplaceUrlParameter(ref url, "sap-language", rfcDestinationLanguage);
        }

        return url;
    }

    /// <summary>
    /// Remove EP and WD sessions from the URI
    /// </summary>
    /// <param name="url">The url value in string format</param>
    public static void RemoveSessionParams(ref string url)
    {
        RemoveURLParamater(ref url, EP_VERSION_PARAMETER);
        RemoveURLParamater(ref url, EP_ESID_PARAMETER);
        RemoveURLParamater(ref url, EpTimestampParameter);
        RemoveURLParamater(ref url, WdTimestampParameter);
    }

    /// <summary>
    /// Prepares the URL for ACC TWAIN
    /// </summary>
    /// <param name="url">URL which need to be modified</param>
    /// <param name="apptype">CanvasAppType BSP/EP/WebDoynPro</param>
    /// <param name="connection">connection object which has the url</param>
    /// <param name="IsIndexOrNewTabPage">weather it is main index or new tab page</param>
    public static string PrepareUrlForAcc(string url, CanvasAppType apptype, com.sap.nw.nwbc.model.api.runtime.Connection connection, bool IsIndexOrNewTabPage = false)
    {
        // Only http(s) and "res:" URLs get theme, RTL and accessibility parameters; all others are
        // returned unchanged.
        if (url.ToLowerInvariant().StartsWith("http") || url.ToLowerInvariant().StartsWith("res:"))
        {
            var theme = connection.GetSysParamValue(SystemInfoParamT.SIP_DEFAULT_THEME);

            //Pimp sap-theme param to enable HTML theme
            var connectionIsWD = (apptype == CanvasAppType.CANVAS_APP_TYPE_WEBDYNPRO)
                || url.IndexOf(BcWebdynpro) >= 0;

            // The last alternative is already covered by the BSP check before it, so for these app
            // types the branch depends on the app type or IsIndexOrNewTabPage.
            if (
                    (
                        connectionIsWD ||
                        apptype == CanvasAppType.CANVAS_APP_TYPE_SEARCH ||
                        apptype == CanvasAppType.CANVAS_APP_TYPE_BSP ||
                        apptype == CanvasAppType.CANVAS_APP_TYPE_SAPGUI
                    ) || IsIndexOrNewTabPage ||
                      (apptype == CanvasAppType.CANVAS_APP_TYPE_BSP && url.ToLowerInvariant().StartsWith("res:") && !url.Contains("sap-theme"))
                )
            {
                if (ThemeManager.CurrentInstance.CurrentTheme.SapThemeUrlParameterValue.IsSet() && ThemeManager.CurrentInstance.CurrentTheme is BackendTheme
                        || ThemeManager.CurrentInstance.CurrentTheme.IsHighContrast())
                {
                    RuntimeUtil.AddOrReplaceUrlParameter(ref url, "sap-theme",
                        ConvertUtils.UrlEncode(ThemeManager.CurrentInstance.CurrentTheme.SapThemeUrlParameterValue));
                }
                else if (ThemeManager.CurrentInstance.CurrentTheme is NwbcBuiltInTheme && theme.IsSet())
                {
                    RuntimeUtil.AddOrReplaceUrlParameter(ref url, "sap-theme",
                        ConvertUtils.UrlEncode(ThemeManager.CurrentInstance.DeafultThemeIdFromSystemInfo));
                }
                // NWBC with Default theme and Index Page and required for Error Page
                else if ((ThemeManager.CurrentInstance.CurrentTheme is NwbcBuiltInTheme && !theme.IsSet()) && IsIndexOrNewTabPage || url.ToLowerInvariant().StartsWith("res:"))
                {
                    RuntimeUtil.AddOrReplaceUrlParameter(ref url, "sap-theme",
                        ConvertUtils.UrlEncode(ThemeManager.CurrentInstance.CurrentTheme.SapThemeUrlParameterValue));
                }
                else if (url.Contains("sap-theme"))
                {
                    // Remove sap-theme parameter as some urls might contains Param, But this scenario should not occur.
                    RemoveURLParamater(ref url, "sap-theme");
                }
            }

            // "sap-theme" is needed for HTMLB applications
            if (apptype == CanvasAppType.CANVAS_APP_TYPE_HTMLB)
                if (ThemeManager.CurrentInstance.CurrentTheme.SapThemeUrlParameterValue.IsSet())
                    RuntimeUtil.AddOrReplaceUrlParameter(ref url, "sap-theme",
                        ConvertUtils.UrlEncode(ThemeManager.CurrentInstance.CurrentTheme.SapThemeUrlParameterValue));

            if (apptype == CanvasAppType.CANVAS_APP_TYPE_DSM_WD || apptype == CanvasAppType.CANVAS_APP_TYPE_UNKNOWN)
                if (ThemeManager.CurrentInstance.CurrentTheme.SapThemeUrlParameterValue.IsSet())
                    RuntimeUtil.AddOrReplaceUrlParameter(ref url, "sap-theme",
                        ConvertUtils.UrlEncode(ThemeManager.CurrentInstance.CurrentTheme.SapThemeUrlParameterValue));

            // SAPGUI counts as Web Dynpro here for RTL and accessibility, unlike the check above.
            connectionIsWD = (apptype == CanvasAppType.CANVAS_APP_TYPE_WEBDYNPRO || url.IndexOf(BcWebdynpro) >= 0 || apptype == CanvasAppType.CANVAS_APP_TYPE_SAPGUI);

            // BIDi (RTL - Right To left) support
            if (Settings.INSTANCE.AccSettings.IsRtl && (connectionIsWD))
            {
                // Web Dynpro and SAPGUI take "X" while HTML apps below take "true"; a URL matching
                // both ends with "true", as that call runs last.
                RuntimeUtil.AddOrReplaceUrlParameter(ref url, "sap-rtl", "X");
            }

            bool isHtmlApp = (apptype == CanvasAppType.CANVAS_APP_TYPE_HTMLB || apptype == CanvasAppType.CANVAS_APP_TYPE_DSM_WD || apptype == CanvasAppType.CANVAS_APP_TYPE_EP);
            if (Settings.INSTANCE.AccSettings.IsRtl && isHtmlApp)
            {
                RuntimeUtil.AddOrReplaceUrlParameter(ref url, "sap-rtl", "true");
            }

            if (Settings.INSTANCE.AccSettings.IsAccMode && (connectionIsWD || isHtmlApp))
            {
                RuntimeUtil.AddOrReplaceUrlParameter(ref url, "sap-accessibility", "X");
            }
            else if (!(Settings.INSTANCE.AccSettings.IsAccMode) && url.Contains("sap-accessibility") && (connectionIsWD || isHtmlApp))
            {
                BrowserHelper.RemoveUrlParameter(ref url, "sap-accessibility");
            }
        }

        return url;
    }

    public static void PimpSapUrl(ref string url, CanvasAppType canvasAppType, com.sap.nw.nwbc.model.api.runtime.Connection connection)
    {
        string theme = ThemeManager.CurrentInstance.CurrentTheme.WUIManglingParameterValue;

        var conn_url = RuntimeUtil.GetConnectionUrl(connection);

        var connType = connection.Type;

        if (!conn_url.IsSet())
            return;

        // Debug parameters are appended before the connection-type check, so they apply to every
        // connection type.
        url = AppendDebugUrlParams(url, conn_url);

        // Mangling and EP versioning apply only to SAP GUI and RFC connections.
        if (connType != ConnectionType.CT_SAP_GUI && connType != ConnectionType.CT_RFC)
            return;

        if (!url.IsSet())
            return;

        var connectionIsWD = (canvasAppType == CanvasAppType.CANVAS_APP_TYPE_WEBDYNPRO ||
            url.IndexOf(BcWebdynpro) >= 0 || canvasAppType == CanvasAppType.CANVAS_APP_TYPE_DSM_WD ||
                              (canvasAppType == CanvasAppType.CANVAS_APP_TYPE_SEARCH && !(url.IndexOf(EsSearchPrefix) < 0)));

        if (connectionIsWD)
        {
            AppendEpVersion(ref url);
        }
        else if (canvasAppType == CanvasAppType.CANVAS_APP_TYPE_EP)
        {
            PimpWUIMangling(ref url, theme);
        }
        else if (canvasAppType == CanvasAppType.CANVAS_APP_TYPE_HTMLB)
        {
            PimpBSPMangling(ref url, theme, connection);
        }
        else if (canvasAppType == CanvasAppType.CANVAS_APP_TYPE_SAPGUI && connType != ConnectionType.CT_RFC)
        {
            RuntimeUtil.AddOrReplaceUrlParameter(ref url, "appState", "headerless");
        }
    }

    private static string AppendDebugUrlParams(string url, string connUrl)
    {
        if (!url.IsSet())
            return url;

        var addURLParms = com.sap.nw.nwbc.util.config.ConfigManager.Instance.ReadValue<string>(ConfigEntry.CONN_URL_PARAM);
        if (addURLParms.IsSet())
        {
            var connUri = new Uri(connUrl);
            var targetUri = new Uri(url);

            // Only append to internal SAP PCUIs
            if (connUri.Host == targetUri.Host)
            {
                // Checked before a leading "?" or "&" is stripped, so the separator reflects the
                // original URL.
                bool hadQArg = url.IndexOf('?') >= 0;

                if (url[0] == '?' || url[0] == '&')
                    url = url.Substring(1);

                url += (hadQArg ? '&' : '?');
                url += addURLParms;
            }
        }

        return url;
    }

    /// <summary>
    /// Add ESID randomization for classic "WUI" URL
    /// </summary>
    private static void PimpWUIMangling(ref string url, string theme)
    {
        // The mangling segment is the first "(...)" pair in the URL; it holds Base64 of
        // "name=value&..." pairs. Without a closing ")" the URL is left as is.
        var start = url.IndexOf('(');

        if (start < 0)
            return;

        var end = url.IndexOf(')', start + 1);
        if (end <= start)
            return;

        var toModify = url.Substring(start + 1, end - start - 1);
        var toModifyDecoded = ConvertUtils.Base64Decode(toModify);

        var esid = GenerateESID();

        toModifyDecoded = UpdateManglingParam(toModifyDecoded, "e", esid);
        // A null theme keeps the existing "t" value; only the ESID is always replaced.
        if (theme != null)
            toModifyDecoded = UpdateManglingParam(toModifyDecoded, "t", theme);

        toModify = ConvertUtils.Base64Encode(toModifyDecoded);
        url = url.Substring(0, start + 1) + toModify + url.Substring(end);
    }

    /// <summary>
    /// Replace the first occurrence of the given parameter value in the mangling string with
    /// the new value or add a new parameter to the end.
    /// </summary>
    /// <param name="decodedMangling">The mangling string</param>
    /// <param name="paramName">The name of the parameter which value should be replaced</param>
    /// <param name="newVal">The value which should be set.</param>
    /// <returns>Returns the new mangling string containing the given new value</returns>
    private static string UpdateManglingParam(string decodedMangling, string paramName, string newVal)
    {
        paramName += "=";
        int start = decodedMangling.IndexOf("&" + paramName);
        // Only the first occurrence is updated; a name found nowhere leaves the string unchanged
        // rather than appending it.
        if (start < 0)
        {
            // When the parameter is first, start is hard-coded to 2, which equals the length of
            // "x=" only for one-letter names; all callers pass single letters.
            if (decodedMangling.StartsWith(paramName))
                start = 2; // skip "w="
        }
        else
            start += 3;

        if (start >= 0)
        {
            int end = decodedMangling.IndexOf('&', start);
            // Without a following "&" the value runs to the end of the string, so everything after
            // start is replaced.
            if (end >= start)
                decodedMangling = decodedMangling.Substring(0, start) + newVal + decodedMangling.Substring(end);
            else
                decodedMangling = decodedMangling.Substring(0, start) + newVal;
        }
        return decodedMangling;
    }

    /// <summary>
    /// Add ESID randomization for BSP applications.
    /// </summary>
    /// <param name="url">The URL which should be adapted</param>
    /// <param name="theme">the name of the theme</param>
    /// <param name="connection">connection details</param>
    private static void PimpBSPMangling(ref string url, string theme, com.sap.nw.nwbc.model.api.runtime.Connection connection)
    {
        // Parameter order is t, c, l, e, w; "t" is omitted when the theme is null.
        string toInsert = "";
        // Not in case of theme communciation thru WDM
        if (theme != null)
            AddManglingParam(ref toInsert, "t", theme);

        AddManglingParam(ref toInsert, "c", connection.Client);
        AddManglingParam(ref toInsert, "l", connection.Language);
        var esid = GenerateESID();
        AddManglingParam(ref toInsert, "e", esid);
        AddManglingParam(ref toInsert, "w", "nwbc");

        var base64ToInsert = ConvertUtils.Base64Encode(toInsert);

        var uri = new Uri(url);

        // The mangling segment is inserted before the second "/" of the path. Example: for
        // "/sap/bc/app" it becomes "/sap(XYZ)/bc/app". A path with a single segment gets nothing.
        var appPathStart = url.IndexOf(uri.AbsolutePath);
        if (appPathStart > 0)
        {
            appPathStart = url.IndexOf("/", appPathStart + 1);

            if (appPathStart > 0)
            {
                url = url.Insert(appPathStart, "(" + base64ToInsert + ")");
            }
        }
    }

    /// <summary>
    /// This method helps build the mangling string with given set of parameters.
    /// </summary>
    /// <param name="manglingString">String collecting the appendix.</param>
    /// <param name="paramName">Name of the parameter for the appendix</param>
    /// <param name="value">Value of the parameter</param>
    private static void AddManglingParam(ref string manglingString, string paramName, string value)
    {
        string amp = "&";
        if (string.IsNullOrEmpty(manglingString))
            amp = ""; // no "&" at the beginning !

        manglingString = manglingString + amp + paramName + "=" + value;
    }

    /// <summary>
    /// This method helps generate the url which is will have both
    /// 1. ep version parameter
    /// 2. ext SID parameter appended if its not appended
    /// In this process time stamps are also appended to the url.
    /// </summary>
    /// <param name="url">The url in string format</param>
    internal static void AppendEpVersion(ref string url)
    {
        bool hadTrailingHash = url.EndsWith("#");
        var esid = GenerateESID();
        Log.Debug("Created new ESID: ", esid);

        // An ESID already in the URL is kept so the session stays the same; only its timestamps
        // are refreshed.
        if (url.IndexOf(EP_ESID_PARAMETER + "=") < 0)
        {
            string append = ";" + EP_ESID_PARAMETER + "=" + esid;
            var stamp = GetTimestamp();
            append += "?" + EpTimestampParameter + "=" + stamp + "&" + WdTimestampParameter + "=" + stamp;
            // The ESID is inserted as a matrix parameter before the query, so an existing query is
            // re-joined with "&" after the appended timestamps. Example: "a/b?x=1" becomes
            // "a/b;sap-ext-sid=E?sap-ep-tstamp=T&sap-wd-tstamp=T&x=1".
            var paramStart = url.IndexOf('?');
            if (paramStart >= 0)
                url = url.Substring(0, paramStart) + append + "&" + url.Substring(paramStart + 1);
            else
                url = url + append;
        }
        else
        {
            Log.Debug("Keep ESID which is already in URL ", url);
            UpdateTimestamps(ref url);
        }

        // The version parameter is added only when absent, so an existing value is never
        // overwritten.
        if (url.IndexOf(EP_VERSION_PARAMETER + "=") < 0)
        {
            RuntimeUtil.AddOrReplaceUrlParameter(ref url, EP_VERSION_PARAMETER, EP_VERSION_VALUE);
        }

        // A trailing "#" would otherwise end up before the appended parameters; all "#" characters
        // are removed and a single one is put back at the very end.
        if (hadTrailingHash)
            url = url.Replace("#", "") + "#";
    }

    internal static HttpConnection CurrentConnection
    {
        get
        {
            var rt = HttpRuntime.INSTANCE;
            foreach (var conn in rt.Connections)
            {
                if (conn != null 
                    && (conn is HttpConnection)
                    && conn.Status.State == ConnectionState.Open)
                {
                    return (conn as HttpConnection);
                }
            }
            return null;
        }
    }

    static string GenerateESID()
    {
        // CurrentConnection is evaluated twice here, so each access scans the connection list
        // again; with no open HTTP connection a fresh Guid stands in for the ESID.
        var connESID = (CurrentConnection != null) ? CurrentConnection.Esid : Guid.NewGuid().ToString();

        // The connection ESID must be at least 24 characters, or Substring throws; a Guid string
        // is 36. The seed is 24 + 1 + 36 = 61 characters, cut to 48: the first 24 come from the
        // connection ESID, then a dash, then 23 characters of a fresh Guid, so every call yields a
        // new value sharing the connection prefix.
        var seed = connESID.Substring(0, 24) + "-" + Guid.NewGuid().ToString();
        return seed.Substring(0, 48);
    }

    public static void UpdateTimestamps(ref string url)
    {
        var stamp = GetTimestamp();

        UpdateURLParameter(ref url, EpTimestampParameter, stamp);
        UpdateURLParameter(ref url, WdTimestampParameter, stamp);    
    }

    public static bool IsJavascriptWndClosingUrl(string url)
    {
        if (string.IsNullOrEmpty(url))
            return false;

        url = url.ToLowerInvariant();

        //prevent bad url with the following format- javascript:setTimeout(document.close(),1)
        if (url.StartsWith(JAVASCRIPT_URL_PREFIX, StringComparison.OrdinalIgnoreCase))
        {
            // Check that all closing indicators are contained in the URL, and if so return true...
            for (int i = 0; i < JSCRIPT_DSM_WINDOW_CLOSING_INDICATORS.Length; i++)
            {
                // Every indicator must be present; the URL was lowercased so the mixed-case
                // "setTimeout" matches "settimeout".
                if (!url.Contains(JSCRIPT_DSM_WINDOW_CLOSING_INDICATORS[i]))
                {
                    return false;
                }
            }
            return true;
        }

        return false;
    }

    ///<summary>
    ///Appends the given key-value pair to the given url.
    ///It uses a '&' or '?' sign in front of that new pair.
    ///If the key already exists in url, a it wont overwrite the value.
    ///The resulting url can contain the key twice.
    ///</summary>
    internal static void AppendToUrl(string key, string value, ref string url)
    {
        if (string.IsNullOrEmpty(value))
            return;

        url = url + (url.Contains("?") ? "&" : "?");
        url = url + key;
        // The key is appended as given, so callers must include "=" in it; only the value is
        // URL-encoded.
        url = url + ConvertUtils.UrlEncode(value);
    }

    /// <summary>
    /// Appends the given key-value pair to the given url.
    /// It uses a '&' or '?' sign in front of that new pair.
    /// If the key already exists in url, a it wont overwrite the value.
    /// The resulting url can contain the key twice.
    /// </summary>
    /// <param name="parameters">need to add it params to url</param>
    /// <param name="url">latest url value</param>
    internal static void AppendParameterStringToUrl(string parameters, ref string url)
    {
        if (!parameters.IsSet())
            return;

        // All leading "&" characters are removed so no empty pair follows the separator.
        if (parameters.StartsWith("&"))
            parameters = parameters.TrimStart(new[] { '&' });

        url = url + (url.Contains("?") ? "&" : "?");
        url = url + parameters;
    }

    /// <summary>
    /// This method checks for the presence for session parameters
    /// </summary>
    /// <param name="url">The URL in string format which is to be inspected</param>
    public static bool ContainsSessionParams(string url)
    {
        // Matches the name anywhere in the URL, not only as a parameter.
        return url.Contains(EP_ESID_PARAMETER);
    }

    /// <summary>
    /// This method returns a string which will have client specific information, like NWBC runtime version
    /// NWBC Support bits
    /// </summary>
    /// <param name="connection">The connection object from which data will be taken on how to get those values</param>
    public static string AppendClientInfoToUrl(HttpConnection connection = null)
    {
        SupportBits fromTable;

        var tableContent = com.sap.nw.nwbc.util.config.ConfigManager.Instance.ReadValue<string>(ConfigEntry.NWBC_SUPPORTBITS);
        if (tableContent.IsSet())
        {
            try
            {
                fromTable = new SupportBits(tableContent);
            }
            catch (SupportBitsException ex)
            {
                DebugUtil.IgnoreException(ex, "Failed to initialize support bits: " + tableContent);
                // Invalid configured support bits fall back to "00" instead of the defaults below.
                fromTable = new SupportBits("00");
            }
        }
        else
        {
            fromTable = new SupportBits();
            
            //Default pattern
            fromTable.Set(SupportBits.NWBC_Navigation);
            fromTable.Set(SupportBits.NWBC_OBN_Navigation);
            fromTable.Set(SupportBits.NWBC_TABBED_Browsing);
            fromTable.Set(SupportBits.NWBC_NATIVE_SAPGUI_NAV);
            fromTable.Set(SupportBits.NWBC_PUSH_CHANNEL_INTEGRATION);
        }

        var runtimeVersion = com.sap.nw.nwbc.util.config.ConfigManager.Instance.ReadValue<string>(ConfigEntry.RUNTIME_VERSION);
        var clientVersion = HttpRuntimeUtil.GetClientVersion();
        // The connection part is appended without a separator, so it must supply its own leading
        // "&".
        var connectionFromParam = RuntimeUtil.GetConnectionTypeAndUrl(connection ?? CurrentConnection);

        return "preferred_abap_runtime_version=" + runtimeVersion + "&nwbc_runtime_version=" + clientVersion + "&" +
            "sap-nwbc-supportbits=" + fromTable + connectionFromParam;
    }

    /// <summary>
    /// Appending 'sap-nwbc-context' to the URL using 'sap-nwbc-context' or 'FLP_SVC_SYS_PARS' system parameters 
    /// </summary>
    /// <param name="url">The url in string format</param>
    public static void AddNwbcContext(ref string url, com.sap.nw.nwbc.model.api.runtime.Connection connection = null)
    {
        if (connection == null)
            connection = CurrentConnection;

        var urlParams = connection?.GetSysParamValue(SystemInfoParamT.SIP_NWBC_CONTEXT);

        // The system parameter is appended raw, so it must already be in "name=value" form;
        // nothing is added when the URL has a context or no connection is open.
        if (!url.Contains("sap-nwbc-context=") && urlParams.IsSet())
        {
            var connector = url.IndexOf('?') >= 0 ? '&' : '?';
            url = url + connector + urlParams;
        }
    }
}
