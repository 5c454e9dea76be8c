/*
 * Builds JavaScript snippets that run in the launchpad page and report back through
 * window.external.getPrivateEpcm(). The resolve script asks the launchpad's NavTargetResolution
 * service to resolve an intent. On success it passes the resolved URL, the intent and a
 * calling-session marker to doNavigate, and on failure it calls CannotResolveIbn. The version
 * script reports the UI5 version through doSetFlpVersion.
 */
using System.Web;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.util;

namespace com.sap.nw.nwbc.httpruntime.windowexternal.implementation
{
  internal static class FlpApiHelper
  {
    /// <summary>
    /// Uses resolveTarget with a parsed semantic object, action and parameters for version 1.64 and
    /// above or any major version of 2 or higher, and resolveHashFragment with the mode-enriched
    /// intent otherwise; e.g. 1.70 and 2.10 take the first path, 1.52 the second.
    /// </summary>
    internal static string GetResolveIntentScript(EpcmNavMode mode, string intent, FlpVersion flpVersion, SessionId id)
    {
      string modeIntent = EnrichIntent(mode, intent);

      string paramsPart = string.Empty;

      string resolveIntentScript = "";

      // The raw intent is escaped once and reused in both the success and the failure callbacks.
      string jsIntent = HttpUtility.JavaScriptStringEncode(intent);

      if ((flpVersion.Major >= 1 && flpVersion.Minor >= 64) || flpVersion.Major >= 2)
      {
        // An intent without a dash before its query has no semantic object and action pair, so
        // the page is told at once that it cannot be resolved.
        if (!intent.Split('?')[0].Contains("-"))
        {
          return "window.external.getPrivateEpcm().CannotResolveIbn(\"" + jsIntent + "\");";
        }

        int dashIndex = intent.IndexOf("-", System.StringComparison.InvariantCulture);

        // The check above puts the dash before any '?', and the first character is skipped; e.g.
        // "#Sales-show?id=5&x" gives semantic object "Sales", action "show", and params id "5" and
        // x "".
        string semObj = intent.Substring(1, dashIndex - 1);

        int queryIndex = intent.IndexOf("?", System.StringComparison.InvariantCulture);

        string ibnAction = queryIndex >= 0 ? intent.Substring(dashIndex + 1, intent.IndexOf("?", System.StringComparison.InvariantCulture) - dashIndex - 1) : intent.Substring(dashIndex + 1);

        if (queryIndex >= 0)
        {
          string paramSubStr = intent.Substring(intent.IndexOf("?", System.StringComparison.InvariantCulture) + 1);

          string[] paramArray = paramSubStr.Split(new[] { '&' }, System.StringSplitOptions.RemoveEmptyEntries);

          foreach (string param in paramArray)
          {
            string[] keyvalue = param.Split(new[] { '=' }, 2);
            string key = keyvalue[0];
            // A parameter without an '=' is a flag with an empty value.
            string value = keyvalue.Length > 1 ? ConvertUtils.UrlDecode(keyvalue[1]) : "";
            // This key is sent as the sap-system parameter, and its value is parsed as JSON in the
            // page rather than passed as a string.
            if (key.ToLower().Equals("sap-system-data"))
            {
              paramsPart += "\"sap-system\":JSON.parse(\"" + HttpUtility.JavaScriptStringEncode(value) + "\"),";
            }
            else
            {
              paramsPart += "\"" + HttpUtility.JavaScriptStringEncode(key) + "\":\"" + HttpUtility.JavaScriptStringEncode(value) + "\",";
            }
          }
          paramsPart = paramsPart.TrimEnd(',');
          // When the split yields no entries, e.g. for "?&&", no params member is added.
          paramsPart = paramArray.Length > 0 ? ",\"params\": {" + paramsPart + "}" : "";
        }

        // doNavigate later splits the calling-session marker appended to the URL back off to
        // recover the session id.
        resolveIntentScript =
          "sap.ushell.Container.getService(\"NavTargetResolution\")" +
          ".resolveTarget( {\"target\": {\"semanticObject\": \"" + HttpUtility.JavaScriptStringEncode(semObj) + "\",\"action\": \"" + HttpUtility.JavaScriptStringEncode(ibnAction) + "\"}" + paramsPart + "})" +
          ".done(function (oResult){" +
          "window.external.getPrivateEpcm().doNavigate(oResult.url+\"" + jsIntent + "#sapNwbcCallingSession" + id + "\",oResult.externalNavigationMode,null,null,null,oResult.text);" +
          "}).fail(function(){window.external.getPrivateEpcm().CannotResolveIbn(\"" + jsIntent + "\");})";
      }
      else
      {
          resolveIntentScript =
          "sap.ushell.Container.getService(\"NavTargetResolution\")" +
          ".resolveHashFragment(\"" + HttpUtility.JavaScriptStringEncode(modeIntent) + "\")" +
          ".done(function (oResult){window.external.getPrivateEpcm().doNavigate(oResult.url+\"" + jsIntent + "#sapNwbcCallingSession" + id + "\",oResult.externalNavigationMode,null,null,null,oResult.text);}" +
          ").fail(function(){window.external.getPrivateEpcm().CannotResolveIbn(\"" + jsIntent + "\");})";
      }
      // Appended after the promise chain in both branches.
      resolveIntentScript += ";window.focus();window.blur();";
      return resolveIntentScript;
    }

    /// <summary>
    /// Adds sap-ushell-navmode=explace for every mode except Replace, joined with '?' or '&amp;' as
    /// needed, e.g. "#A-b" becomes "#A-b?sap-ushell-navmode=explace". Only the older
    /// resolveHashFragment path uses the result.
    /// </summary>
    private static string EnrichIntent(EpcmNavMode mode, string intent)
    {
      string modeIntent = intent;
      if (mode != EpcmNavMode.Replace)
      {
        if (!intent.Contains("?"))
          modeIntent += "?";
        else
          modeIntent += "&";

        modeIntent += "sap-ushell-navmode=explace";
      }
      return modeIntent;
    }

    /// <summary>
    /// The loaded version reaches doSetFlpVersion, which raises the runtime's FLP version event.
    /// </summary>
    internal static string GetFlpVersionScript()
    {
      string getVersionScript = "sap.ui.require([\"sap/ui/VersionInfo\"], function(VersionInfo) {" +
                                "VersionInfo.load().then(function(oVersionInfo) {" +
                                "  window.external.getPrivateEpcm().doSetFlpVersion(oVersionInfo.version);});});";
      return getVersionScript;
    }
  }
}
