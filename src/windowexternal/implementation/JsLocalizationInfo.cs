/*
 * Exposes the localization settings of the active primary HTTP connection to COM clients as four
 * read-only string properties. The connection is captured once in the constructor. Each property
 * then reads one system parameter from it on every access, and yields an empty string when the
 * capture failed and the field is null.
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
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class JsLocalizationInfo : IJsLocalizationInfo
    {
        readonly HttpConnection _connection = null;

        public JsLocalizationInfo()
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

        /// <summary>
        /// These four properties read the same parameters as the timezone, date format, time format
        /// and decimal getters of JsUserInfo.
        /// </summary>
        public String timeZone { get { return _connection != null ? _connection.GetSysParamValue(SystemInfoParamT.LOCALIZATION_TIMEZONE) : String.Empty; } }
        public String dateFormat { get { return _connection != null ? _connection.GetSysParamValue(SystemInfoParamT.LOCALIZATION_DATEFORMAT) : String.Empty; } }
        public String timeFormat { get { return _connection != null ? _connection.GetSysParamValue(SystemInfoParamT.LOCALIZATION_TIMEFORMAT) : String.Empty; } }
        public String decimalNotation { get { return _connection != null ? _connection.GetSysParamValue(SystemInfoParamT.LOCALIZATION_DECIMALSEP) : String.Empty; } }
    }
}
