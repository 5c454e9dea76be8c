/*
 * Loads backend theme stylesheets for the shell. Theme root strings have the form
 * "themeId@baseUrl"; ExtractCssUri and GetThemeRoot turn them into URLs under
 * /NWBC/baseLib/<themeId>/, and GetThemeRootUrl reverses the first. The LoadBackendThemeCss
 * overloads pick a theme, set the custom-theme flags on the UI thread, and call LoadThemeCss. That
 * method returns the path of a cached CSS file and downloads the file over the logon connection
 * when it is not cached.
 */
using com.sap.nw.nwbc.httpruntime.core;
using com.sap.nw.nwbc.model.api;
using com.sap.nw.nwbc.translation.api;
using com.sap.nw.nwbc.uiutil.api;
using com.sap.nw.nwbc.uiutil.implementation;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.cache;
using com.sap.nw.nwbc.util.trace;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using UiTask = com.sap.nw.nwbc.uiutil.api.Task;

namespace com.sap.nw.nwbc.httpruntime.util
{
    public static class WebServiceUtil
    {
        /// <summary>
        /// Splits on ';', drops each entry whose trimmed, lower-cased text starts with
        /// "sap-contextid=", and rejoins the rest with "; ". Kept entries are not trimmed, so "a=1;
        /// sap-contextid=x; b=2" becomes "a=1;  b=2". Null input gives null.
        /// </summary>
        private static string FilterSapContextIdCookie(string cookieString)
        {
            if (cookieString != null)
            {
                string[] cookies = cookieString.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                StringBuilder sb = new StringBuilder();
                foreach (var cookie in cookies)
                {
                    if (!cookie.Trim().ToLowerInvariant().StartsWith("sap-contextid="))
                    {
                        sb.Append(cookie);
                        sb.Append("; ");
                    }
                }
                // We need to remove the last diviser ';'
                if (sb.Length > 1)
                {
                    // Removes the final "; "; an empty result stays "".
                    sb.Length -= 2;
                }
                return sb.ToString();
            }
            return null;
        }


        internal static async Task<string> LoadBackendThemeCss(BackendTheme theme)
        {
            // The flags are handed to the UI thread before the load starts, whether or not the
            // load later succeeds.
            UI.Thread.Run(new UiTask((s, o) => {
                    ThemeManager.CurrentInstance.IsCustomThemeAvailable = true;
                    ThemeManager.CurrentInstance.IsCustomThemeAvailableAtBackend = ThemeManager.CurrentInstance.IsCustomThemeAvailable;
            }));

            // The derived URL is stored back on the theme so later calls reuse it; the theme id
            // from the split is discarded.
            if (string.IsNullOrEmpty(theme.CssUrl))  // This should not happen really!  Since this is only left over code for the themes dialog at the connection profiles dialog, to let old profile keep working.
            {
                string themeId=null;
                theme.CssUrl = ExtractCssUri(theme.ThemeRootUrl, out themeId);
            }

            // Network access is allowed here, since useOnlyCache is false.
            return await LoadThemeCss(theme.CssUrl, false);
        }

        /// <summary> From the available list of themes (availabelThemes from /nwbc/system should call the Root and load the theme) </summary>
        internal static async Task<KeyValuePair<BackendTheme,string>> LoadBackendThemeCss(List<BackendTheme> allThemes)
        {
            var connection = HttpRuntimeUtil.ActivePrimaryConnection;
            string defaultThemeRootUrlOrSapTheme = connection.GetSysParamValue(SystemInfoParamT.SysThemeId);
            string defaultThemeId = ThemeManager.CurrentInstance.DeafultThemeIdFromSystemInfo;

            BackendTheme loadedDefaultTheme=null;

            // With no theme parameter set, the method returns a pair with a null theme and null
            // CSS.
            if (defaultThemeRootUrlOrSapTheme.IsSet())  //if nothing defined, no theme exist at all -nothing to load
            {
                BackendTheme defaultTheme=null;
                if (allThemes != null && allThemes.Count > 0)
                {
                    foreach(var theme in allThemes)
                    {
                        string tId=null;
                        // Every listed theme gets its CssUrl recomputed; only the list's id is
                        // upper-cased before an exact comparison, and if several themes match, the
                        // last one wins.
                        theme.CssUrl = ExtractCssUri(theme.ThemeRootUrl, out tId);
                        if(theme.ThemeId.ToUpperInvariant().Equals(defaultThemeId))  // By the way use this iteration to find the default theme directly, since we have the theme id here in general likely better match
                        {
                            defaultTheme = theme;
                            loadedDefaultTheme = defaultTheme;
                        }
                        tId = null;
                    } 
                }
                else // Sytems which runs on Itelligend theming or at least do not support the availabelThrmes, so just create it
                {
                    // Without a list, a single theme is built from the system parameter, named
                    // with the translated custom-theme text and registered with ThemeManager.
                    string themeId = null;
                    string cssUrl = ExtractCssUri(defaultThemeRootUrlOrSapTheme, out themeId);
                    defaultTheme = new BackendTheme(themeId, Translation.Get(NwbcTextID.SH_CUSTOM_THEME_NAME), defaultThemeRootUrlOrSapTheme);
                    defaultTheme.CssUrl = cssUrl;
                    ThemeManager.CurrentInstance.AddCustomTheme(defaultTheme); //make it visible at the icf settings dalog, in all other cases (availbleThemes list) this was already done before 
                    loadedDefaultTheme = defaultTheme;
                }

                // This is reached only from the list branch, because the other branch always sets
                // defaultTheme, so the list is non-empty here.
                if (ThemeManager.CurrentInstance.UseThemesMode == ThemeManager.UseThemes.Optional && defaultTheme == null) // Means it the default theme was not found in the list, than just load the first one in tis case
                {
                    defaultTheme = allThemes.First();
                    loadedDefaultTheme = defaultTheme;
                }
                
                // In the other modes, when no theme matches, no CSS is loaded and the pair holds
                // null and null.
                if (defaultTheme != null) // double check that something was found, load css
                {
                    UI.Thread.Run(new UiTask((s, o) => {
                        ThemeManager.CurrentInstance.IsCustomThemeAvailable = true;
                        ThemeManager.CurrentInstance.IsCustomThemeAvailableAtBackend = ThemeManager.CurrentInstance.IsCustomThemeAvailable;
                    }));
                    return new KeyValuePair<BackendTheme, string>(loadedDefaultTheme, await LoadThemeCss(defaultTheme.CssUrl, false));
                }
            }

            return new KeyValuePair<BackendTheme, string>(loadedDefaultTheme, null);
        }

        internal static async Task<string> LoadThemeCss(string themeUrl, bool useOnlyCache)
        {
            if (themeUrl.IsSet())
            {
                // The trimmed URL is the cache key, and it is fixed before any query string is
                // added.
                themeUrl = themeUrl.Trim();
                var cacheKey = themeUrl;
                CacheManager cacheManager = CacheManagerFactory.GetCacheManager(CacheManagerType.Theme);                
                // The theme cache is loaded on every call before the lookup, and a hit returns the
                // cached file's name.
                cacheManager.LoadCache();
                NWBCCacheEntry cacheEntry = cacheManager.GetCacheEntry(cacheKey);
                if (cacheManager.IsCacheFileExistsForEntry(cacheEntry))
                {
                    Log.Debug(" The Theme CSS file is loaded from Cache: \n" + cacheEntry + "\n");
                    return cacheManager.GetFileName(cacheEntry);
                }

                // With useOnlyCache set, a cache miss yields null.
                if (!useOnlyCache)
                {
                    try
                    {
                        HttpConnection connection = HttpRuntimeUtil.ActiveLogonConnection;
                        string defaultNwbcContext = connection.GetSysParamValue(SystemInfoParamT.SysDefaultNwbcContext);

                        // A URL ".../shellDesktop.css" with context "x" is requested as
                        // ".../shellDesktop.css?x" but cached under the URL without the query.
                        themeUrl += defaultNwbcContext.IsSet() ? "?" + defaultNwbcContext : "";
                        Log.Verbose("Trying to load theme file from :" + themeUrl);
                        bool setContext = defaultNwbcContext.IsSet();

                        string response;
                        bool isOk;
                        // Sends a GET with a 120000 ms (two-minute) timeout; setContext is true
                        // exactly when a context was appended to the URL.
                        using (var responseData = await WebUtil.SendHttpRequestAsync(themeUrl, connection, "GET", setContext, null, false, 120000, setLogonUiContextToUseOnSilentWindow: true, secureSend: false, loadFullyFromServer: true))
                        {
                            isOk = responseData.IsSuccessful;
                            response = responseData.ContentString;
                        }

                        // A failed status or an empty body falls through to null; otherwise the
                        // body goes to UpdateCache under the original key and its return value is
                        // passed back.
                        if (isOk && response.IsSet())
                        {
                            return connection.Root.UpdateCache(response, cacheKey, "", CacheManagerType.Theme, 1);
                        }
                    }
                    catch (Exception e)
                    {
                        // Any exception is logged and gives null.
                        Log.Error("Not possible to read css theme document: " + e);
                        return null;
                    }
                }                
            }
            return null;
        }

       /// <summary>
		/// Extract cssUrl from the theme id and rootUrl
		/// </summary>
		/// <param name="themeRootUrl"></param>
		/// <param name="themeId"></param>
		/// <returns></returns>
		public static string ExtractCssUri(string themeRootUrl, out string themeId)
        {
            themeId = null;
            // themeId stays null on this early return, which happens for null, empty or '@'-free
            // input.
            if (string.IsNullOrEmpty(themeRootUrl) || !themeRootUrl.Contains("@")) return null;

            int index = themeRootUrl.IndexOf('@');
            themeId = themeRootUrl.Substring(0, index);
            var trustedHost = themeRootUrl.Substring(index+1);
            string cssUrl = trustedHost + "/NWBC/baseLib/" + themeId + "/shellDesktop.css";
            // A URL that is not absolute and well formed is logged and gives null, but themeId
            // keeps its value.
            if (!System.Uri.IsWellFormedUriString(cssUrl, UriKind.Absolute))
            {
                Log.Warn("System Configuration: the theme URL is not well formed: " + themeRootUrl);
                return null;
            }
            return cssUrl;
        }

        /// <summary>
		/// Get the theme root
		/// </summary>
		/// <param name="themeCssUrl"></param>
		/// <param name="themeId"></param>
		/// <returns></returns>
		public static string GetThemeRootUrl(string themeCssUrl, string themeId)
        {
            themeCssUrl = themeCssUrl.Replace("/NWBC/baseLib/" + themeId + "/shellDesktop.css", "");
            themeCssUrl = themeId + "@" + themeCssUrl;
            return themeCssUrl;
        }

        /// <summary>
        /// Get the theme root
        /// </summary>
        /// <param name="themeRootUrl"></param>
        /// <returns></returns>
        public static string GetThemeRoot(string themeRootUrl)
        {
            if (string.IsNullOrEmpty(themeRootUrl) || !themeRootUrl.Contains("@")) return null;

            int index = themeRootUrl.IndexOf('@');
            var themeId = themeRootUrl.Substring(0, index);
            var url = themeRootUrl.Substring(index + 1);
            string root = url + "/NWBC/baseLib/" + themeId + "/";            
            if (!System.Uri.IsWellFormedUriString(root, UriKind.Absolute))
            {
                Log.Warn("System Configuration: the theme URL is not well formed: " + themeRootUrl);
                return null;
            }
            return root ;
        }

        public static string GetThemeRoot()
        {
            HttpConnection connection = HttpRuntimeUtil.ActivePrimaryConnection;
            // No primary connection gives an empty string, while a missing or malformed parameter
            // gives null.
            if (connection == null) return string.Empty;

            string themeRootUrl = connection.GetSysParamValue(SystemInfoParamT.SysThemeId);
          return   GetThemeRoot(themeRootUrl);
        }
    }
}
