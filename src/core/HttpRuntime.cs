/*
 * Turns the landscape's NWBC and Fiori services into connection objects and keeps them in one list
 * shared through the static INSTANCE. That list is filled lazily, and it is rebuilt after a
 * landscape reset. Configuration events registered in Init keep the list in step with services
 * that are added, renamed or deleted. The class also creates temporary connections, which it saves
 * into the local landscape, and sub-connections, which live only in memory. A small name and UUID
 * pair type for SAP Logon systems is declared alongside it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using com.sap.nw.nwbc.config;
using com.sap.nw.nwbc.config.ServiceLandscape;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.httpruntime.util;

namespace com.sap.nw.nwbc.httpruntime.core
{
    /// <summary>
    /// Holds an identifier and a display name; neither value is checked, so either may be null.
    /// </summary>
    public class SapLogonSystemDescription
    {
        public SapLogonSystemDescription(String uuid, String name)
        {
            Uuid = uuid;
            Name = name;
        }

        public String Uuid
        {
            get; set;
        }

        public String Name
        {
            get; set;
        }

        /// <summary>
        /// For Name "QA1" and Uuid "42" this gives "Name: QA1; UUID: 42"; a null part concatenates
        /// as empty text.
        /// </summary>
        public override String ToString()
        {
            return "Name: " + Name + "; UUID: " + Uuid;
        }
    }

    [ClassInterface(ClassInterfaceType.None)]
    public class HttpRuntime : Runtime
    {
        /// <summary>
        /// The constructor is private, so this field is the only instance; Init must run on it
        /// before configuration events are handled.
        /// </summary>
        public static HttpRuntime INSTANCE = new HttpRuntime();

        /// <summary>
        /// Filled only by CreateSubConnection; these connections never enter the landscape-based
        /// list below.
        /// </summary>
        private List<Connection> _subConnections = new List<Connection>();
        /// <summary>
        /// Backing field for CurrentConnection; it is created on first read and kept afterwards.
        /// </summary>
        private Connection _currentConnection;

        private NwbcConfiguration _config;
        private IRuntimeEvents _runtimeEvents;
        /// <summary>
        /// Null until first needed; Connections, ConnectionByService, CreateTemporaryConnection and
        /// the first-naming path of EvServiceRenamed load it through
        /// InitializeConnectionsFromConfig before use.
        /// </summary>
        private List<Connection> _connectionsFromConfig = null;
        // events that stem from the ISessionContext.SapSystemInforamtion
        private ISessionContextEvents _sessionContextEvents;

        private HttpRuntime()
        {
        }

        override public String Name
        {
            get
            {
                return "HttpRuntime: SAP NWBC Managed Runtime for ABAP";
            }
        }

        /// <summary>
        /// Delegates to HttpRuntimeUtil; this class keeps no primary-connection state of its own.
        /// </summary>
        override public Connection ActivePrimaryConnection()
        {
            return HttpRuntimeUtil.ActivePrimaryConnection;
        }

        /// <summary>
        /// Every read can replace the returned list, so a caller holding an earlier reference may
        /// see a stale list after a landscape reset.
        /// </summary>
        override public List<Connection> Connections
        {
            get
            {
                InitializeConnectionsFromConfig();
                return _connectionsFromConfig;
            }
        }

        /// <summary>
        /// Clearing the reset flag before loading makes one reset cause exactly one reload.
        /// LoadConnections still reads the old list at that point, so the state of the last used
        /// connection carries over.
        /// </summary>
        private void InitializeConnectionsFromConfig()
        {
            if (_connectionsFromConfig == null || LandscapeLocal.Instance.ResetWasDone)
            {
                LandscapeLocal.Instance.ResetWasDone = false;
                _connectionsFromConfig = LoadConnections();
            }
        }

        public static Boolean MixRemoteFavoritesIntoNavigationTree
        {
            get; set;
        }

        public static Boolean UseSapMenuTreeInsteadOfRoleTree
        {
            get; set;
        }

        public static Boolean ShowTechnicalNames
        {
            get; set;
        }

        override public List<Connection> SubConnections
        {
            get
            {
                return _subConnections;
            }
        }

        /// <summary>
        /// Builds a new list: NWBC services first, then Fiori services, skipping any service
        /// without a name. The old list is consulted only to find the last used connection.
        /// Example: if that connection's service has GUID G and state Connected, the rebuilt entry
        /// for G starts Connected and every other entry starts Unset.
        /// </summary>
        override public List<Connection> LoadConnections()
        {
            using (new Footprint())
            {
                Connection lastused = HttpRuntimeUtil.GetLastUsedActiveConnection(_connectionsFromConfig);
                String guid = (lastused != null && lastused.LandscapeService != null) ? lastused.LandscapeService.GUID : null;
                // A missing connection or missing status gives state Unset. Every other connection
                // also starts Unset.
                ConnectionState state = (lastused != null && lastused.Status != null) ? lastused.Status.State : ConnectionState.Unset;

                List<Connection> connections = new List<Connection>();

                // The connection type of an NWBC service comes from its own Type through
                // ToConnectionType; every Fiori entry below is FIORI.
                List<LandscapeServiceNwbc> loadedSystems = Landscape.Instance.GetServices<LandscapeServiceNwbc>();

                foreach (LandscapeServiceNwbc loadedSystem in loadedSystems)
                {
                    if (!loadedSystem.Name.IsSet()) continue;

                    // Only the entry whose GUID matches the last used one keeps its state. With no
                    // last used connection the GUID is null, Equals returns false, and all entries
                    // start Unset.
                    ConnectionState initState = loadedSystem.GUID.Equals(guid) ? state : ConnectionState.Unset;
                    HttpConnection c = new HttpConnection(this,
                        initState, loadedSystem.Type.ToConnectionType(), loadedSystem);
                    connections.Add(c);
                }

                List<LandscapeServiceFiori> loadedFioriSystems = Landscape.Instance.GetServices<LandscapeServiceFiori>();
                foreach (LandscapeServiceFiori loadedSystem in loadedFioriSystems)
                {
                    if (!loadedSystem.Name.IsSet()) continue;

                    ConnectionState initState = loadedSystem.GUID.Equals(guid) ? state : ConnectionState.Unset;
                    FioriConnection c = new FioriConnection(this,
                        initState, ConnectionType.FIORI, loadedSystem);
                    connections.Add(c);
                }

                // Logs only the total count; the two kinds are not counted separately.
                Log<global::com.sap.nw.nwbc.util.trace.ambit.Ambits.Runtime>.Verbose("It was loaded: " + connections.Count() + " connections");

                return connections;
            }
        }

        /// <summary>
        /// Stores the configuration singleton and both event sinks, then subscribes to
        /// configuration changes; the getters below return these sinks, which are null before Init.
        /// </summary>
        public void Init(IRuntimeEvents runtimeEvents, ISessionContextEvents sessionContextEvents)
        {
            _config = NwbcConfiguration.Instance;
            _runtimeEvents = runtimeEvents;
            _sessionContextEvents = sessionContextEvents;
            registerEventHandlers(_config);
        }

        override public ISessionContextEvents GetSessionContextEvents()
        {
            return _sessionContextEvents;
        }

        override public IRuntimeEvents GetFoundationEvents()
        {
            return _runtimeEvents;
        }

        private void registerEventHandlers(NwbcConfiguration nwbcConfiguration)
        {
            if (nwbcConfiguration != null)
            {
                // A second Init must not subscribe twice (each edit would be handled twice).
                nwbcConfiguration.ServiceRenamed -= EvServiceRenamed;
                nwbcConfiguration.ServiceAdded -= EvServiceAdded;
                nwbcConfiguration.ServiceDeleted -= EvServiceDeleted;
                nwbcConfiguration.ServiceRenamed += EvServiceRenamed;
                nwbcConfiguration.ServiceAdded += EvServiceAdded;
                nwbcConfiguration.ServiceDeleted += EvServiceDeleted;
            }
        }

        /// <summary>
        /// Objects that are not landscape services are ignored. A connection whose state is
        /// Connected stays in the list even though its service is gone.
        /// </summary>
        private void EvServiceDeleted(ConfigurationObject configurationobject)
        {
            LandscapeService service = configurationobject as LandscapeService;

            if (service == null) return;

            Connection connection = ConnectionByService(service);

            if (connection != null && (connection.Status.State != ConnectionState.Connected))
            {
                if (_connectionsFromConfig.Contains(connection))
                {
                    _connectionsFromConfig.Remove(connection);
                }
            }
        }

        /// <summary>
        /// Services of other kinds are ignored, and a service that already has a connection gets no
        /// second one. For an NWBC service, a CLASSIC connection-type value gives ABAP and any
        /// other value gives WD.
        /// </summary>
        protected virtual void EvServiceAdded(LandscapeService service)
        {
            if (service is LandscapeServiceNwbc || service is LandscapeServiceFiori)
            {
                Connection connection = ConnectionByService(service);

                if (connection == null)
                {
                    if (service is LandscapeServiceFiori)
                    {
                        connection = new FioriConnection(this, ConnectionState.Unset, ConnectionType.FIORI, service);
                    }
                    else
                    {
                        // The property is dereferenced without a check, so the service is expected
                        // to carry a connection-type property.
                        CfgProperty property = service.GetPropertyById(CfgEnums.CONNECTION_TYPE);

                        connection = new HttpConnection(this, ConnectionState.Unset,
                            NwbcConnectionTypeID.CLASSIC.Equals(property.ValueId) ?
                                ConnectionType.ABAP : ConnectionType.WD, service);
                    }

                    _connectionsFromConfig.Add(connection);
                }
            }
        }

        /// <summary>
        /// Call this function, when you need ot inform about the renaming of service entries.
        /// This function will locate all connections that refere the service given and will update all
        /// UI areas accordingly
        /// </summary>
        public virtual void EvServiceRenamed(LandscapeService service, String oldName, String newName)
        {
            if (service is LandscapeServiceNwbc || service is LandscapeServiceFiori)
            {
                // A null old name is treated as the first naming of a service. A new connection is
                // created here without checking for an existing one, unlike EvServiceAdded. The list
                // is loaded first (while the service is still unnamed), so the add has a list.
                if (oldName == null)
                {
                    InitializeConnectionsFromConfig();
                    CfgProperty connTypeProp = service.GetPropertyById(CfgEnums.CONNECTION_TYPE);
                    service.Name = newName;
                    // force a conenction creation, so the empty PH gets filled now
                    NwbcConnectionTypeID typeId = (NwbcConnectionTypeID)connTypeProp.ValueId;
                    ConnectionType type = typeId.ToConnectionType();
                    HttpConnection connection = (type == ConnectionType.FIORI) ?
                        new FioriConnection(this, ConnectionState.Unset, type, service)
                        : new HttpConnection(this, ConnectionState.Unset, type, service);
                    _connectionsFromConfig.Add(connection);
                }
                else // areas that have cached the entry must now update to display the new name
                {
                    // Only the service object's name changes; the connection stays in place in the
                    // list, so holders of the connection see the new name through it.
                    Connection connection = ConnectionByService(service);
                    if (connection != null && connection.LandscapeService != null) connection.LandscapeService.Name = newName;
                }
            }
        }

        /// <summary>
        /// Create a subconnection and registers it at the runtime.
        /// </summary>
        public SubConnection CreateSubConnection(String url, String user, String language, String abapClient, ConnectionType type, String systemId = null)
        {
            // The Uri constructor throws for a relative or malformed URL, so nothing is added to
            // either list in that case.
            Uri uri = new Uri(url);
            // The service is built with ToBeSaved set, but it is not added to LandscapeLocal here,
            // so the sub-connection exists only in memory.
            LandscapeService ls = CreateTempLandscapeService(uri, user, language, abapClient, type, systemId);
            SubConnection newSubConnection = new SubConnection(this, ls);
            _subConnections.Add(newSubConnection);
            Log.Verbose("Subconnection : " + newSubConnection + " successfully created and added to Runtime");

            // The same object is registered in two lists: this runtime's SubConnections and
            // RuntimeUtil.SubConnections.
            RuntimeUtil.SubConnections.Add(newSubConnection);
            return newSubConnection;
        }

        public Connection FindSubConnectionBySessionId(SessionId id)
        {
            // Returns the first match in insertion order; connections without a session are
            // skipped.
            foreach (Connection conn in SubConnections)
            {
                if (conn.Session != null && conn.Session.Id.Equals(id))
                    return conn;
            }

            return null;
        }

        /**
         * Finds a subconnection with a specific system ID within the runtime's subconnection list.
         * @param the system ID which will be used to search for a matching subconnection.
         * @return the subconnection with the specified system ID, or null if none match.
        */
        public Connection FindSubConnectionBySId(String id)
        {
            foreach (Connection conn in SubConnections)
            {
                // A connection matches if either its NWBC service's SystemID or its own SystemId
                // equals the id. The first test uses string ==, and the second applies only when
                // SystemId is set.
                if ((conn.LandscapeService != null && conn.LandscapeService is LandscapeServiceNwbc &&
                            ((LandscapeServiceNwbc)conn.LandscapeService).SystemID == id) ||
                        (conn.SystemId.IsSet() && conn.SystemId.Equals(id)))
                    return conn;
            }

            return null;
        }

        /**
         * Finds a subconnection via the URL
        */
        public Connection FindSubConnectionByUrl(String url)
        {
            // Searches only the sub-connections, never the landscape-based list.
            return RuntimeUtil.FindConnectionByUrl(url, SubConnections, true);
        }

        public Connection CreateTemporaryConnection(Uri uri, SapNwbcUrl sapNwbcUrl, ConnectionType type)
        {
            // Copies user, language and client out of the parsed NWBC URL; the system ID is not
            // passed on.
            return CreateTemporaryConnection(uri, sapNwbcUrl.User, sapNwbcUrl.Language, sapNwbcUrl.AbapClient, type);
        }

        public Connection CreateTemporaryConnection(Uri uri, String user, String language, String abapClient, ConnectionType type)
        {
            // The lazy load and the post-reset reload run first, so _connectionsFromConfig is not
            // null when the add below uses it; they run before the service joins the landscape,
            // else the load would list it a second time.
            InitializeConnectionsFromConfig();
            LandscapeService ls = CreateTempLandscapeService(uri, user, language, abapClient, type);
            LandscapeLocal.Instance.AddService(ls);
            // Service must be saved directly, otherwise it would not be possible to call methods of connection
            LandscapeLocal.Instance.Save();
            Connection ret;
            // ABAP and WD start Connected, while FIORI and every other type start Authenticating.
            // Every type except FIORI gets an HttpConnection, so SAPGUI ends up here as an
            // HttpConnection.
            switch (type)
            {
                case ConnectionType.ABAP:
                case ConnectionType.WD:
                    ret = new HttpConnection(this, ConnectionState.Connected, type, ls);
                    break;
                case ConnectionType.FIORI:
                    ret = new FioriConnection(this, ConnectionState.Authenticating, type, ls);
                    break;
                default:
                    ret = new HttpConnection(this, ConnectionState.Authenticating, type, ls);
                break;
            }
            // Type is assigned again after construction, so the connection's Type property matches
            // the requested type.
            ret.IsTemporaryConnection = true;
            ret.Type = type;
            _connectionsFromConfig.Add(ret);
            return ret;
        }

        /// <summary>
        /// Contains guards against adding the same connection twice. The list is not loaded first,
        /// so it must already exist when this is called.
        /// </summary>
        public void AddConnection(Connection connection)
        {
            if (!_connectionsFromConfig.Contains(connection))
                _connectionsFromConfig.Add(connection);
        }

        private static LandscapeService CreateTempLandscapeService(Uri uri, String user,
                String language, String abapClient, ConnectionType type, String systemId = null)
        {
            // The port appears in Authority only when it is not the scheme's default.
            String host = uri.Authority;
            LandscapeService ls;

            switch (type)
            {
                case ConnectionType.SAPGUI:
                    ls = new LandscapeServiceSapGui()
                    {
                        ToBeSaved = true,
                        Name = host,
                        IsInvisible = true,
                        IsTemporary = true,
                        Url = uri.GetLeftPart(UriPartial.Path),
                        User = user,
                        Language = language,
                        Client = abapClient
                    };
                    break;
                case ConnectionType.FIORI:
                    ls = new LandscapeServiceFiori()
                    {
                        ToBeSaved = true,
                        Name = host,
                        IsInvisible = true,
                        IsTemporary = true,
                        Url = uri.GetLeftPart(UriPartial.Path),
                        User = user,
                        Language = language,
                        Client = abapClient
                    };
                    break;
                default:
                    ls = new LandscapeServiceNwbc()
                    {
                        ToBeSaved = true,
                        Name = host,
                        IsInvisible = true,
                        IsTemporary = true,
                        Url = uri.GetLeftPart(UriPartial.Path),
                        User = user,
                        Language = language,
                        Client = abapClient,
                        SystemID = systemId
                    };
                    break;
            }

            return ls;
        }

        /// <summary>
        /// Loads the list if needed, then returns the first connection whose service matches with
        /// ==, or null when none does.
        /// </summary>
        private Connection ConnectionByService(LandscapeService service)
        {
            InitializeConnectionsFromConfig();
            return _connectionsFromConfig.FirstOrDefault(connection => connection.LandscapeService == service);
        }

        /// <returns>the current connection</returns>
        [Obsolete("Will not work when we having true multi connection support!")]
        public Connection CurrentConnection
        {
            get
            {
                // The placeholder is never added to the connection list, and nothing shown
                // replaces it once created.
                if (_currentConnection == null)
                {
                    LandscapeServiceNwbc ls = new LandscapeServiceNwbc() { Name = "FAKED ABAP RUNTIME" };
                    _currentConnection = new HttpConnection(INSTANCE, ConnectionState.Authenticating, ConnectionType.ABAP, ls);
                }

                return _currentConnection;
            }
        }
    }
}
