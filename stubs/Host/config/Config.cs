// Stand-in for the host program's API (namespace com.sap.nw.nwbc.config): only what src/ uses.
using System;
using System.Collections.Generic;
using System.Linq;
using com.sap.nw.nwbc.config.ServiceLandscape;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.util.cache;

namespace com.sap.nw.nwbc.config
{
    /// <summary>Base of everything the configuration holds (landscape services, ...).</summary>
    public class ConfigurationObject {}

    public delegate void ServiceAddedHandler(LandscapeService service);
    public delegate void ServiceRenamedHandler(LandscapeService service, String oldName, String newName);
    public delegate void ServiceDeletedHandler(ConfigurationObject configurationObject);

    /// <summary>
    /// The host's configuration: named properties (key -> CfgProperty) and the landscape edits.
    /// The host (the example, tests) sets properties with SetProperty and edits services with
    /// AddService / RenameService / DeleteService, which raise the three service events.
    /// </summary>
    public class NwbcConfiguration
    {
        private static readonly NwbcConfiguration _instance = new NwbcConfiguration();
        private readonly Dictionary<CfgEnums, CfgProperty> _properties = new Dictionary<CfgEnums, CfgProperty>();

        public static NwbcConfiguration Instance { get { return _instance; } }

        public event ServiceAddedHandler ServiceAdded;
        public event ServiceRenamedHandler ServiceRenamed;
        public event ServiceDeletedHandler ServiceDeleted;

        /// <summary>Attributes set for this session only (key -> attribute -> value).</summary>
        public Dictionary<CfgEnums, Dictionary<CfgUtil.CustomAttributeID, object>> TemporarelyPropertyAttributes { get; private set; }

        private NwbcConfiguration()
        {
            TemporarelyPropertyAttributes = new Dictionary<CfgEnums, Dictionary<CfgUtil.CustomAttributeID, object>>();
            // defaults of the properties src/ reads with a cast
            SetProperty(CfgEnums.ShowSystemMessages, false);
            SetProperty(CfgEnums.ResetUserAndPasswordInAbapConnectionLogin, false);
            SetProperty(CfgEnums.UseRoleTree, false);
            SetProperty(CfgEnums.DEFAULT_SERVICE_MAP, false);
            SetProperty(CfgEnums.NwbcConfiguration_UseFewerScopeDigitsForSettings, false);
            SetProperty(CfgEnums.CONNECTION_HANDLE_HTML_RESPONSE_AS_ERROR, false);
            SetProperty(CfgEnums.KEY_GUI_OVERRIDE_LOCALE_SETTINGS, false);
            SetProperty(CfgEnums.WhiteList);
            SetProperty(CfgEnums.BaseUrlPrefixes);
            SetProperty(CfgEnums.fiori_security_check_parameter_https_only);
        }

        /// <summary>Sets a property: the first value is its Value (and ValueId unless given).</summary>
        public void SetProperty(CfgEnums key, params object[] values)
        {
            _properties[key] = new CfgProperty(key, values);
        }

        public CfgProperty GetSingleProperty(CfgEnums key)
        {
            CfgProperty property;
            return _properties.TryGetValue(key, out property) ? property : null;
        }

        public CfgProperty GetPropertyValues(CfgEnums key)
        {
            return GetSingleProperty(key);
        }

        /// <summary>The property's value; with asArray all its values as string[].</summary>
        public object GetSinglePropertyValue(CfgEnums key, bool asArray)
        {
            CfgProperty property = GetSingleProperty(key);
            if (asArray)
                return property == null ? new string[0] : property.Values.Select(v => v == null ? null : v.ToString()).ToArray();
            return property == null ? null : property.Value;
        }

        public T GetSinglePropertyValue<T>(CfgEnums key)
        {
            object value = GetSinglePropertyValue(key, false);
            return value is T ? (T)value : default(T);
        }

        public object GetSinglePropertyValueByString(string name)
        {
            CfgEnums key;
            return Enum.TryParse(name, true, out key) ? GetSinglePropertyValue(key, false) : null;
        }

        public void SetTemporarelyPropertyAttribute(CfgEnums key, CfgUtil.CustomAttributeID attribute, object value)
        {
            if (!TemporarelyPropertyAttributes.ContainsKey(key))
                TemporarelyPropertyAttributes[key] = new Dictionary<CfgUtil.CustomAttributeID, object>();
            TemporarelyPropertyAttributes[key][attribute] = value;
        }

        /// <summary>The host shows the message and ends; the stand-in writes it to standard error.</summary>
        public void ShowMessageBoxAndCloseClient(string message, string messageType, bool restart)
        {
            Console.Error.WriteLine("[" + messageType + "] " + message);
        }

        /// <summary>Adds a service to the local landscape and raises ServiceAdded.</summary>
        public void AddService(LandscapeService service)
        {
            LandscapeLocal.Instance.AddService(service);
            if (ServiceAdded != null) ServiceAdded(service);
        }

        /// <summary>Raises ServiceRenamed (old name, new name), then names the service.</summary>
        public void RenameService(LandscapeService service, string newName)
        {
            string oldName = service.Name;
            if (ServiceRenamed != null) ServiceRenamed(service, oldName, newName);
            service.Name = newName;
            LandscapeLocal.Instance.HasToBeSaved = true;
        }

        /// <summary>Removes a service from the local landscape and raises ServiceDeleted.</summary>
        public void DeleteService(LandscapeService service)
        {
            LandscapeLocal.Instance.RemoveService(service);
            if (ServiceDeleted != null) ServiceDeleted(service);
        }
    }

    public class CfgProperty
    {
        public CfgProperty(CfgEnums id, params object[] values)
        {
            Id = id;
            Values = new List<object>(values ?? new object[0]);
        }

        public CfgEnums Id { get; private set; }
        public List<object> Values { get; private set; }
        public object Value { get { return Values.Count > 0 ? Values[0] : null; } }
        /// <summary>The value's id: for enum-valued properties the enum member itself.</summary>
        public object ValueId { get { return Value; } }
    }

    public enum CfgEnums
    {
        BaseUrlPrefixes,
        CONNECTION_HANDLE_HTML_RESPONSE_AS_ERROR,
        CONNECTION_TYPE,
        DEFAULT_SERVICE_MAP,
        KEY_GUI_LANGUAGE,
        KEY_GUI_OVERRIDE_LOCALE_SETTINGS,
        NwbcConfiguration_UseFewerScopeDigitsForSettings,
        ResetUserAndPasswordInAbapConnectionLogin,
        ShowSystemMessages,
        UseRoleTree,
        WhiteList,
        WhiteListFileId,
        fiori_security_check_parameter_https_only,
    }

    public static class CfgUtil
    {
        public enum CustomAttributeID { Available, ReadOnly }
        /// <summary>Marks a launchpad target that starts a GUI transaction (as RuntimeUtil's).</summary>
        public const string EpFlpTransactionViewPrefix = RuntimeUtil.EpFlpTransactionViewPrefix;

        /// <summary>Puts the content into the cache of the type under the key, expiring in <paramref name="month"/> months;
        /// an entry with the same server time stamp and its file is kept. The cache file's name.</summary>
        public static string UpdateCache(object content, string cacheKey, string timeStamp, CacheManagerType type, int month)
        {
            var cacheManager = CacheManagerFactory.GetCacheManager(type, true);
            var cacheEntry = cacheManager.GetCacheEntry(cacheKey);
            string expirationDate = DateTime.Now.AddMonths(month).ToString("yyyyMMddHHmmss");
            string fileName;
            if (cacheEntry == null || !cacheManager.IsCacheFileExistsForEntry(cacheEntry) || timeStamp != cacheEntry.serverTimeStamp)
            {
                cacheEntry = new NWBCCacheEntry
                {
                    id = cacheKey,
                    serverTimeStamp = timeStamp,
                    expirationDate = expirationDate,
                    type = type == CacheManagerType.Authorization || type == CacheManagerType.Global ? NWBCCacheType.GLOBAL : NWBCCacheType.LOCAL
                };
                fileName = cacheManager.AddContent(cacheEntry, "", content);
            }
            else
            {
                cacheEntry.expirationDate = expirationDate;
                fileName = cacheEntry.fileName;
            }
            cacheManager.SaveAll();
            return fileName;
        }
    }

    /// <summary>Connection type of a landscape entry.</summary>
    public enum NwbcConnectionTypeID
    {
        CLASSIC,
        WEBDYNPRO,
        FIORI,
        PORTAL,
        KERBEROS,
        CCMS,
        CRM_CCA,
    }

    public static class NwbcConnectionTypeIDExtensions
    {
        public static ConnectionType ToConnectionType(this NwbcConnectionTypeID id)
        {
            switch (id)
            {
                case NwbcConnectionTypeID.CLASSIC: return ConnectionType.ABAP;
                case NwbcConnectionTypeID.WEBDYNPRO: return ConnectionType.WD;
                case NwbcConnectionTypeID.FIORI: return ConnectionType.FIORI;
                case NwbcConnectionTypeID.KERBEROS: return ConnectionType.KERBEROS;
                case NwbcConnectionTypeID.CCMS: return ConnectionType.CCMS;
                case NwbcConnectionTypeID.CRM_CCA: return ConnectionType.CRM_CCA;
                default: return ConnectionType.PortalSys;
            }
        }
    }

    public enum NwbcClientLanguage
    {
        CURRENT,
        EN,
        DE,
    }
}

namespace com.sap.nw.nwbc.config
{
    using System.Security;

    /// <summary>The host's command line (set by the host at start; all empty by default).</summary>
    public static class CommandLineOptions
    {
        public static string Automation { get; set; }
        public static string Type { get; set; }
        public static string Url { get; set; }
        public static string User { get; set; }
        public static string Client { get; set; }
        public static string Language { get; set; }
        public static SecureString Password { get; set; }
        public static SapNwbcUrl SapNwbcUrl { get; set; }
    }

    /// <summary>Feature bits reported to launchpad pages: a set of bit numbers, shown as hex.</summary>
    public class FeatureBits
    {
        public const int NWBC_NATIVE_SAPGUI_NAV = 0;
        public const int NWBC_FLP_LOGOUT = 1;
        public const int NWBC_NAVMODES = 2;
        public const int NWBC_FLP_READY = 3;
        public const int NWBC_FLP_READY_CALLBACK = 4;

        private ulong _bits;

        public void Set(int bit) { _bits |= 1UL << bit; }
        public override string ToString() { return _bits.ToString("X"); }
    }
}
