/*
 * Exposes the current user's identity, language, localization, menu and display settings from the
 * active primary HTTP connection to COM clients. The constructor captures the connection once, and
 * each getter then reads a single value from it. Most getters look up a system parameter by key
 * through GetSysParamValue, while the user identifier comes from the connection's User property
 * instead. Boolean settings go through GetSysParamValueAsBool. When capturing the connection
 * throws, the exception is logged and the field stays null, so string getters return an empty
 * string and Boolean getters return false.
 */
using System;

using com.sap.nw.nwbc.httpruntime.core;
using com.sap.nw.nwbc.httpruntime.util;
using com.sap.nw.nwbc.model.api;
using com.sap.nw.nwbc.model.api.windowexternal;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.httpruntime.windowexternal.implementation
{
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDual)]
    [System.Runtime.InteropServices.ComVisible(true)]
    public class JsUserInfo : IJsUserInfo
    {
        /// <summary>
        /// Read-only after construction, and null when ActivePrimaryConnection threw or returned
        /// null; every getter checks for this before use.
        /// </summary>
        readonly HttpConnection _connection = null;

        /// <summary>
        /// Catches and logs any exception from reading the active connection so that it does not
        /// escape the constructor; such a failure only shows up later as empty or false results.
        /// </summary>
        public JsUserInfo()
        {
            try
            {
                _connection = HttpRuntimeUtil.ActivePrimaryConnection;
            }
            catch (Exception e)
            {
                Log.LogException(e, "Getting userinfo from current connection fails");
            }
        }

        public String getUser()
        {
            // Unlike the other string getters, this reads the connection's User property rather
            // than a system parameter.
            return _connection != null ? _connection.User : String.Empty;
        }
        public String getName()
        {
            return _connection != null ? _connection.GetSysParamValue(SystemInfoParamT.CU_NAME) : String.Empty;
        }

        public String getSurName()
        {
            return _connection != null ? _connection.GetSysParamValue(SystemInfoParamT.CU_LASTNAME) : String.Empty;
        }

        public String getFullName()
        {
            return _connection != null ? _connection.GetSysParamValue(SystemInfoParamT.CU_FULLNAME) : String.Empty;
        }

        public String getEmail()
        {
            return _connection != null ? _connection.GetSysParamValue(SystemInfoParamT.CU_EMAIL) : String.Empty;
        }

        public String getWelcomeMessage()
        {
            return _connection != null ? _connection.GetSysParamValue(SystemInfoParamT.CU_MESSAGE) : String.Empty;
        }

        public String getLanguage()
        {
            return _connection != null ? _connection.GetSysParamValue(SystemInfoParamT.CU_LANGUAGE) : String.Empty;
        }

        public String getLanguageBcp()
        {
            // Reads LANGUAGE_BCP, a different parameter from the CU_LANGUAGE read by getLanguage,
            // so neither value is derived from the other here.
            return _connection != null ? _connection.GetSysParamValue(SystemInfoParamT.LANGUAGE_BCP) : String.Empty;
        }
        
        /// <summary>
        /// These four localization getters read the same parameters as the properties of
        /// JsLocalizationInfo.
        /// </summary>
        public String getTimeZone()
        {
            return _connection != null ? _connection.GetSysParamValue(SystemInfoParamT.LOCALIZATION_TIMEZONE) : String.Empty;
        }

        public String getDateFormat()
        {
            return _connection != null ? _connection.GetSysParamValue(SystemInfoParamT.LOCALIZATION_DATEFORMAT) : String.Empty;
        }

        public String getTimeFormat()
        {
            return _connection != null ? _connection.GetSysParamValue(SystemInfoParamT.LOCALIZATION_TIMEFORMAT) : String.Empty;
        }
        
        public String getDecimalNotation()
        {
            return _connection != null ? _connection.GetSysParamValue(SystemInfoParamT.LOCALIZATION_DECIMALSEP) : String.Empty;
        }

        public Boolean getIsRtl()
        {
            // Falls back to false rather than an empty string when no connection was captured, as
            // do the other Boolean getters.
            return _connection != null ? _connection.GetSysParamValueAsBool(SystemInfoParamT.SCRIPT_ISRTL) : false;
        }
        public String getCharset()
        {
            return _connection != null ? _connection.GetSysParamValue(SystemInfoParamT.SYSTEM_CHARSET_STR) : String.Empty;
        }

        public String getClient()
        {
            return _connection != null ? _connection.GetSysParamValue(SystemInfoParamT.CU_CLIENT) : String.Empty;
        }

        /// <summary>
        /// Each menu and favorites key has a matching timestamp getter. All of them read separate
        /// parameters, and none is compared with or combined with another here.
        /// </summary>
        public String getRolesKey()
        {
            return _connection != null ? _connection.GetSysParamValue(SystemInfoParamT.CU_ROLESKEY) : String.Empty;
        }

        public String getRolesTimeStamp()
        {
            return _connection != null ? _connection.GetSysParamValue(SystemInfoParamT.CU_ROLESTIMESTAMP) : String.Empty;
        }
        public String getSapMenuKey()
        {
            return _connection != null ? _connection.GetSysParamValue(SystemInfoParamT.CU_SAPMENUKEY) : String.Empty;
        }

        public String getSapMenuName()
        {
            return _connection != null ? _connection.GetSysParamValue(SystemInfoParamT.CU_SAPMENUNAME) : String.Empty;
        }

        public String getSapMenuTimeStamp()
        {
            return _connection != null ? _connection.GetSysParamValue(SystemInfoParamT.CU_SAPMENUTIMESTAMP) : String.Empty;
        }

        public String getFavoritesMenuKey()
        {
            return _connection != null ? _connection.GetSysParamValue(SystemInfoParamT.CU_FAVORITEMENUKEY) : String.Empty;
        }

        public String getFavoritesTimeStamp()
        {
            return _connection != null ? _connection.GetSysParamValue(SystemInfoParamT.CU_FAVORITESTIMESTAMP) : String.Empty;
        }

        public Boolean getIsAccessibilityMode()
        {
            return _connection != null ? _connection.GetSysParamValueAsBool(SystemInfoParamT.ACCESSIBILITY_MODE) : false;
        }

        public Boolean getShowTransactionCodes()
        {
            return _connection != null ? _connection.GetSysParamValueAsBool(SystemInfoParamT.WEBGUI_SHOW_TCODE) : false;
        }

        public String getTheme()
        {
            return _connection != null ? _connection.GetSysParamValue(SystemInfoParamT.SYSTEM_THEME) : String.Empty;
        }
    }
}
