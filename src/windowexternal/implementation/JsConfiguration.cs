/*
 * Exposes system configuration values of the active primary HTTP connection to COM clients as
 * string getters. The constructor captures the connection once into a read-only field, and each
 * getter then reads one system parameter from it through GetSysParamValue. If the capture throws,
 * the exception is logged and the field stays null, so the getters return an empty string instead
 * of failing.
 */
using System;
using System.Runtime.InteropServices;

using com.sap.nw.nwbc.httpruntime.core;
using com.sap.nw.nwbc.httpruntime.util;
using com.sap.nw.nwbc.model.api;
using com.sap.nw.nwbc.model.api.windowexternal;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.httpruntime.windowexternal.implementation
{
    /// <summary>
    /// AutoDual makes COM generate a dual class interface over the public members, so clients can
    /// bind early or through IDispatch. ComVisible(true) makes the type visible to COM even where
    /// the assembly default hides types.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class JsConfiguration : IJsConfiguration
    {
        /// <summary>
        /// Set only in the constructor and never reassigned, so an instance keeps reading the
        /// connection that was active when it was created.
        /// </summary>
        readonly HttpConnection _connection = null;
        public JsConfiguration()
        {
            try
            {
                _connection = HttpRuntimeUtil.ActivePrimaryConnection;
            }
            catch (Exception e)
            {
                Log.LogException(e, "Getting configuration from current connection fails");
            }
        }

        public String getRuntimeVersion()
        {
            return _connection != null ? _connection.GetSysParamValue(SystemInfoParamT.WEBGUI_ABAP_VERSION) : string.Empty;
        }

        public String getBaseUrl()
        {
            return _connection != null ? _connection.GetSysParamValue(SystemInfoParamT.SYSTEM_URL_PATH_PREFIX) : string.Empty;
        }

        public String getFullBaseUrl()
        {
            return _connection != null ? _connection.GetSysParamValue(SystemInfoParamT.SERVER_URL) : string.Empty;
        }

        public String getFullHost()
        {
            return _connection != null ? _connection.GetSysParamValue(SystemInfoParamT.HOST_HTTP) : string.Empty;
        }

        public String getCockpitTitle()
        {
            return _connection != null ? _connection.GetSysParamValue(SystemInfoParamT.SYSTEM_CAPTION) : string.Empty;
        }

        public String getBrandingImage()
        {
            return _connection != null ? _connection.GetSysParamValue(SystemInfoParamT.BRANDING_IMAGE) : string.Empty;
        }

        public String getBrandingUrl()
        {
            return _connection != null ? _connection.GetSysParamValue(SystemInfoParamT.BRANDING_LINK) : string.Empty;
        }

        public String getBusinessLine()
        {
            return _connection != null ? _connection.GetSysParamValue(SystemInfoParamT.SYSTEM_COMPONENT_NAME) : string.Empty;
        }

        public String getInstallDir()
        {
            return _connection != null ? _connection.GetSysParamValue(SystemInfoParamT.SYSTEM_INSTALL_DIR) : string.Empty;
        }

        public String getLogOffUrl()
        {
            return _connection != null ? _connection.GetSysParamValue(SystemInfoParamT.SYSTEM_LOGOFF_URL) : string.Empty;
        }

        /// <summary>
        /// Returns an empty string whether or not a connection was captured, because unlike the
        /// other getters it never reads the connection.
        /// </summary>
        public String getSystem()
        {
            return string.Empty;
        }
    }
}
