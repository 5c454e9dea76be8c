// Stand-in for the host program's API (namespace com.sap.nw.nwbc.config.ServiceLandscape): only what src/ uses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Xml.Linq;
using com.sap.nw.nwbc.model.api.runtime;

namespace com.sap.nw.nwbc.config.ServiceLandscape
{
    public interface ILandscapeItem
    {
        string Name { get; }
    }

    /// <summary>One entry of the landscape file (an element &lt;Service kind="..." .../&gt;).</summary>
    public class LandscapeService : ConfigurationObject, ILandscapeItem
    {
        public LandscapeService() { GUID = Guid.NewGuid().ToString(); }

        public string Name { get; set; }
        public string GUID { get; set; }
        public string Url { get; set; }
        public string User { get; set; }
        public string Language { get; set; }
        public string Client { get; set; }
        public string Description { get; set; }
        public bool ToBeSaved { get; set; }
        public bool IsInvisible { get; set; }
        public bool IsTemporary { get; set; }

        public virtual CfgProperty GetPropertyById(CfgEnums id)
        {
            return null;
        }

        public override string ToString() { return GetType().Name + " " + Name + " (" + Url + ")"; }
    }

    /// <summary>A business client (ABAP, Web Dynpro, portal ...) entry; its kind is "nwbc".</summary>
    public class LandscapeServiceNwbc : LandscapeService
    {
        public NwbcConnectionTypeID Type { get; set; }
        public string SystemID { get; set; }
        public string SaplogonDescr { get; set; }
        public string PortalFilterId { get; set; }
        public string SsoParameter { get; set; }
        public bool UsesWebDispatcher { get; set; }
        public bool? UseSecureLoginClient { get; set; }
        public string ProxyUser { get; set; }
        public SecureString ProxyPassword { get; set; }

        public override CfgProperty GetPropertyById(CfgEnums id)
        {
            return id == CfgEnums.CONNECTION_TYPE ? new CfgProperty(id, Type) : base.GetPropertyById(id);
        }
    }

    /// <summary>A launchpad entry; its kind is "fiori".</summary>
    public class LandscapeServiceFiori : LandscapeService
    {
        public bool UsesWebDispatcher { get; set; }
        public string SystemID { get; set; }
        public string AppServer { get; set; }
        public string SaplogonDescr { get; set; }
        public bool? UseSecureLoginClient { get; set; }
        public FlpSapGuiTypeID SapGuiType { get; set; }

        public override CfgProperty GetPropertyById(CfgEnums id)
        {
            return id == CfgEnums.CONNECTION_TYPE ? new CfgProperty(id, NwbcConnectionTypeID.FIORI) : base.GetPropertyById(id);
        }
    }

    /// <summary>A GUI client entry; its kind is "sapgui".</summary>
    public class LandscapeServiceSapGui : LandscapeService {}

    /// <summary>
    /// The landscape: Landscape.Instance shows the global (admin) and the local (user) landscape
    /// together. The host sets the files: Landscape.FilePath (the user's landscape, read and
    /// saved) and LandscapeGlobal.FilePath (optional, read only).
    /// File format: &lt;Landscape&gt;&lt;Service kind="nwbc|fiori|sapgui" name=".." url=".." .../&gt;&lt;/Landscape&gt;;
    /// each attribute sets the service property of the same name (case-insensitive).
    /// </summary>
    public class Landscape
    {
        private static readonly Landscape _instance = new Landscape();
        private static string _filePath;

        public static Landscape Instance { get { return _instance; } }

        /// <summary>The user's landscape file; setting it makes the local landscape read it again.</summary>
        public static string FilePath
        {
            get { return _filePath; }
            set { _filePath = value; LandscapeLocal.Instance.Load(value); }
        }

        protected List<LandscapeService> _services = new List<LandscapeService>();

        protected virtual IEnumerable<LandscapeService> Services
        {
            get { return LandscapeGlobal.Instance.Services.Concat(LandscapeLocal.Instance.Services); }
        }

        public virtual bool HasToBeSaved
        {
            get { return LandscapeLocal.Instance.HasToBeSaved; }
            set { LandscapeLocal.Instance.HasToBeSaved = value; }
        }

        public List<T> GetServices<T>() where T : LandscapeService
        {
            return Services.OfType<T>().ToList();
        }

        public LandscapeService GetServiceById(string guid)
        {
            return Services.FirstOrDefault(s => s.GUID == guid);
        }

        public virtual void Save()
        {
            LandscapeLocal.Instance.Save();
        }

        /// <summary>A message server of the landscape (element &lt;MessageServer name=".." host=".." port=".."/&gt;).</summary>
        public LandscapeMessageServer GetMessageServerByName(string name)
        {
            return LandscapeGlobal.Instance._messageServers.Concat(LandscapeLocal.Instance._messageServers).FirstOrDefault(m => m.Name == name);
        }

        protected List<LandscapeMessageServer> _messageServers = new List<LandscapeMessageServer>();

        protected void Load(string path)
        {
            lock (_services)
            {
                _services.Clear();
                _messageServers.Clear();
                if (path == null || !File.Exists(path)) return;
                XElement root = XDocument.Load(path).Root;
                foreach (XElement element in root.Elements("Service"))
                    _services.Add(Read(element));
                foreach (XElement element in root.Elements("MessageServer"))
                    _messageServers.Add(new LandscapeMessageServer { Name = (string)element.Attribute("name"), Host = (string)element.Attribute("host"), Port = (string)element.Attribute("port") });
            }
        }

        private static LandscapeService Read(XElement element)
        {
            string kind = ((string)element.Attribute("kind") ?? "nwbc").ToLowerInvariant();
            LandscapeService service = kind == "fiori" ? new LandscapeServiceFiori()
                : kind == "sapgui" ? (LandscapeService)new LandscapeServiceSapGui() : new LandscapeServiceNwbc();
            foreach (XAttribute attribute in element.Attributes())
            {
                PropertyInfo property = service.GetType().GetProperty(attribute.Name.LocalName,
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (property == null || !property.CanWrite) continue;
                Type type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                object value;
                if (type == typeof(string)) value = attribute.Value;
                else if (type == typeof(bool)) value = attribute.Value == "X" || attribute.Value.ToLowerInvariant() == "true";
                else if (type.IsEnum) value = Enum.Parse(type, attribute.Value, true);
                else if (type == typeof(SecureString)) { SecureString s = new SecureString(); foreach (char c in attribute.Value) s.AppendChar(c); value = s; }
                else continue;
                property.SetValue(service, value);
            }
            return service;
        }

        protected void Write(string path)
        {
            XElement root = new XElement("Landscape");
            foreach (LandscapeService service in _services.Where(s => !s.IsTemporary))
            {
                string kind = service is LandscapeServiceFiori ? "fiori" : service is LandscapeServiceSapGui ? "sapgui" : "nwbc";
                XElement element = new XElement("Service", new XAttribute("kind", kind));
                foreach (PropertyInfo property in service.GetType().GetProperties())
                {
                    object value = property.GetValue(service);
                    if (value == null || !property.CanWrite || value is SecureString || property.Name == "ToBeSaved") continue;
                    if (value is bool && !(bool)value) continue;
                    element.Add(new XAttribute(property.Name, value is bool ? "true" : value.ToString()));
                }
                root.Add(element);
            }
            new XDocument(root).Save(path);
        }
    }

    public class LandscapeMessageServer
    {
        public string Name { get; set; }
        public string Host { get; set; }
        public string Port { get; set; }
    }

    /// <summary>The user's own landscape (file Landscape.FilePath).</summary>
    public class LandscapeLocal : Landscape
    {
        private static readonly LandscapeLocal _local = new LandscapeLocal();
        public static new LandscapeLocal Instance { get { return _local; } }

        /// <summary>Set when the landscape was read again; whoever caches services clears it.</summary>
        public bool ResetWasDone { get; set; }
        private bool _hasToBeSaved;
        public override bool HasToBeSaved { get { return _hasToBeSaved; } set { _hasToBeSaved = value; } }

        protected override IEnumerable<LandscapeService> Services { get { lock (_services) return _services.ToList(); } }

        internal new void Load(string path)
        {
            base.Load(path);
            _hasToBeSaved = false;
            ResetWasDone = true;
        }

        public void AddService(LandscapeService service)
        {
            lock (_services) _services.Add(service);
            _hasToBeSaved = true;
        }

        internal void RemoveService(LandscapeService service)
        {
            lock (_services) _services.Remove(service);
            _hasToBeSaved = true;
        }

        public override void Save()
        {
            if (FilePath != null) lock (_services) Write(FilePath);
            _hasToBeSaved = false;
        }
    }

    /// <summary>The administrator's landscape (file LandscapeGlobal.FilePath, read only).</summary>
    public class LandscapeGlobal : Landscape
    {
        private static readonly LandscapeGlobal _global = new LandscapeGlobal();
        private static string _globalPath;
        public static new LandscapeGlobal Instance { get { return _global; } }

        public static new string FilePath
        {
            get { return _globalPath; }
            set { _globalPath = value; _global.Load(value); LandscapeLocal.Instance.ResetWasDone = true; }
        }

        protected override IEnumerable<LandscapeService> Services { get { lock (_services) return _services.ToList(); } }
    }
}
