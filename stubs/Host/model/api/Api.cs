// Stand-in for the host program's API (namespace com.sap.nw.nwbc.model.api): only what src/ uses.
using System;
using System.Collections.Generic;

namespace com.sap.nw.nwbc.model.api
{
    /// <summary>A theme the backend offers: its id, name and theme root ("id@rootUrl"); the CSS URL is filled in later.</summary>
    public class BackendTheme : com.sap.nw.nwbc.uiutil.implementation.Theme
    {
        public BackendTheme(string themeId, string name, string themeRootUrl)
        {
            ThemeId = themeId;
            Name = name;
            ThemeRootUrl = themeRootUrl;
            SapThemeUrlParameterValue = themeRootUrl;
        }

        public string ThemeId { get; private set; }
        public string Name { get; private set; }
        public string ThemeRootUrl { get; private set; }
        public string CssUrl { get; set; }
        public override string ToString() { return ThemeId + " (" + Name + ")"; }
    }

    /// <summary>Which values a performance measurement takes.</summary>
    public class PerformanceKpiBits
    {
        public const int END_TO_END_RESPONSE_TIME = 1;
        public const int CPU_MEMORY_CHANGES = 2;

        public int Bits { get; private set; }
        public void Set(int bit) { Bits |= bit; }
    }

    /// <summary>Measurements by scenario: start time, KPI bits and the lines logged to them.</summary>
    public static class PerformanceMeasurement
    {
        public enum MeasurementScenario { InitialStartTransactionTimeout }

        private class Measurement
        {
            public DateTime Started { get; internal set; }
            public PerformanceKpiBits KpiBits { get; internal set; }
            public List<string> Log { get; } = new List<string>();
        }

        private static readonly Dictionary<MeasurementScenario, Measurement> _measurements = new Dictionary<MeasurementScenario, Measurement>();

        public static void StartMeasurement(MeasurementScenario scenario, PerformanceKpiBits kpiBits)
        {
            lock (_measurements)
                _measurements[scenario] = new Measurement { Started = DateTime.Now, KpiBits = kpiBits };
        }

        public static void LogToMeasurement(MeasurementScenario scenario, params object[] args)
        {
            lock (_measurements)
            {
                Measurement m;
                if (_measurements.TryGetValue(scenario, out m))
                    m.Log.Add(String.Concat(args ?? new object[0]));
            }
        }
    }
    /// <summary>System values a connection gives (HttpConnection.GetSysParamValue). Names that src/ spells
    /// several ways for one value share that value (the first block is the one HttpConnection switches on).</summary>
    public enum SystemInfoParamT
    {
        SystemID = 0,
        System_Host = 1,
        System_Type = 2,
        System_Repository = 3,
        System_Instance = 4,
        System_InstanceName = 5,
        System_Service = 6,
        System_Release = 7,
        System_ReleaseBasis = 8,
        System_Runtime_Version = 9,
        System_Business_Line = 10,
        System_Install_Dir = 11,
        System_Branding_Image = 12,
        System_Branding_URL = 13,
        System_Trouble_Shooting_URL = 14,
        System_WebGUIPath = 15,
        BaseURL = 16,
        RelativeBaseURLPath = 17,
        Host = 18,
        HostName = 19,
        Theme = 20,
        CurrentTheme = 21,
        UseThemes = 22,
        CSSUrl = 23,
        Port = 24,
        Scheme = 25,
        LastModified = 26,
        UserInfo_IsAccessibilityMode = 27,
        UserInfo_IsRTL = 28,
        Language = 29,
        Client = 30,
        LogonUser = 31,
        Surname = 32,
        FullName = 33,
        Email = 34,
        AssociatedAppsService = 35,
        GetThemes = 36,
        ResolveSystemAlias = 37,
        LogOffUrl = 38,
        URLPrefix = 39,
        CockpitTitle = 40,
        AssosiatedLinksService = 41,
        GetQueriedApplications = 42,
        DefaultContext = 43,
        DefaultContextOrigin = 44,
        WelcomeMessage = 45,
        RolesTimestamp = 46,
        RolesKey = 47,
        Charset = 48,
        TimeZone = 49,
        DateFormat = 50,
        TimeFormat = 51,
        DecimalNotation = 52,
        SapMenuKey = 53,
        SapMenuId = 54,
        SapMenuTimeStamp = 55,
        FavoritesMenuKey = 56,
        FavoritesTimestamp = 57,
        ShowTransactionCodes = 58,
        LanguageBcp = 59,
        MaxAltModes = 60,
        // other spellings of the values above
        SYS_SYSID = SystemID,
        SYSTEM = SystemID,
        SIP_SAP_HOST = System_Host,
        SIP_INSTANCE_NO = System_Instance,
        WEBGUI_ABAP_VERSION = System_Runtime_Version,
        SYSTEM_COMPONENT_NAME = System_Business_Line,
        SYSTEM_INSTALL_DIR = System_Install_Dir,
        BRANDING_IMAGE = System_Branding_Image,
        BRANDING_LINK = System_Branding_URL,
        SIP_WGUI_PATH = System_WebGUIPath,
        SERVER_URL = BaseURL,
        SYS_SYSTEM_URL = BaseURL,
        NWBCUrl = BaseURL,
        SYSTEM_URL_PATH_PREFIX = RelativeBaseURLPath,
        HOST_HTTP = Host,
        FULL_HOST_URL = Host,
        URL = Host,
        Url = Host,
        SERVER_CANONICAL_URL = Host,
        SYSTEM_THEME = CurrentTheme,
        SysThemeId = CurrentTheme,
        SIP_HTTP_PORT = Port,
        http_scheme = Scheme,
        SIP_SAP_PROTOCOL = Scheme,
        ACCESSIBILITY_MODE = UserInfo_IsAccessibilityMode,
        SCRIPT_ISRTL = UserInfo_IsRTL,
        LANG = Language,
        CU_LANGUAGE = Language,
        SYS_LANGUAGE = Language,
        SYS_LANGUAGE_ISO = Language,
        SIP_CLIENT_LANGUAGE = Language,
        CLIENT = Client,
        CU_CLIENT = Client,
        SYS_CLIENT = Client,
        MANDT = Client,
        SIP_BC_TARGET = Client,
        CU_NAME = LogonUser,
        SYS_USERID = LogonUser,
        CU_LASTNAME = Surname,
        LAST_NAME = Surname,
        CU_FULLNAME = FullName,
        FULL_NAME = FullName,
        CU_EMAIL = Email,
        EMAIL = Email,
        ABAP_WS_GET_THEMES = GetThemes,
        SYS_RESOLVE_SYSTEM_ALIAS_URL = ResolveSystemAlias,
        SYSTEM_LOGOFF_URL = LogOffUrl,
        SYS_PREFIX = URLPrefix,
        NWBC_SEARCH_SERVICE_PATH = GetQueriedApplications,
        SYSTEM_CAPTION = CockpitTitle,
        DEFAULT_NWBC_CONTEXT = DefaultContext,
        SysDefaultNwbcContext = DefaultContext,
        NWBC_CONTEXT = DefaultContext,
        SIP_NWBC_CONTEXT = DefaultContext,
        CU_MESSAGE = WelcomeMessage,
        CU_ROLESTIMESTAMP = RolesTimestamp,
        CU_ROLESKEY = RolesKey,
        SYSTEM_CHARSET_STR = Charset,
        LOCALIZATION_TIMEZONE = TimeZone,
        LOCALIZATION_DATEFORMAT = DateFormat,
        LOCALIZATION_TIMEFORMAT = TimeFormat,
        LOCALIZATION_DECIMALSEP = DecimalNotation,
        CU_SAPMENUKEY = SapMenuKey,
        CU_SAPMENUNAME = SapMenuId,
        CU_SAPMENUTIMESTAMP = SapMenuTimeStamp,
        CU_FAVORITEMENUKEY = FavoritesMenuKey,
        CU_FAVORITESTIMESTAMP = FavoritesTimestamp,
        WEBGUI_SHOW_TCODE = ShowTransactionCodes,
        LANGUAGE_BCP = LanguageBcp,
        // values no connection gives
        ES_END_POINT = 61,
        PortalNavigationPath = 63,
        PortalUrl = 64,
        SIP_DEFAULT_THEME = 65,
        SAP_CLIENT = 1000,
        WD_SAPEVENTQUEUE_URL = 1001,
    }
    /// <summary>More names of system values (other spellings of SystemInfoParamT members).</summary>
    public static class SystemInfoParams
    {
        public const SystemInfoParamT WD_BASE_URL = SystemInfoParamT.Host;
        public const SystemInfoParamT TCODE_AS_TECH_NAME = SystemInfoParamT.ShowTransactionCodes;
        public const SystemInfoParamT SAP_CLIENT = SystemInfoParamT.SAP_CLIENT;
        public const SystemInfoParamT WD_SAPEVENTQUEUE_URL = SystemInfoParamT.WD_SAPEVENTQUEUE_URL;
    }
}
