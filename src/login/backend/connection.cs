/*
 * Keeps one process-wide table that maps each known connection type to one shared specifics
 * object, built when the class is first used. Backend returns null for types not in the table,
 * just as BackendSpecifics.Get does, but it reuses the same objects.
 */
using model = com.sap.nw.nwbc.model.api.runtime;
using System.Collections;
namespace com.sap.nw.nwbc.httpruntime.login.backend {
    public sealed class connection {
        readonly Hashtable _backTypes;

        connection() {
            _backTypes = new Hashtable();
            _backTypes.Add(model::ConnectionType.AbapSys, new AbapBackendSpecifics());
            _backTypes.Add(model::ConnectionType.PortalSys, new PortalSuiteBackendSpecifics());
        }
        private static readonly connection instance = new connection();

        public static connection Instance { get { return instance; } }

        public BackendSpecifics Backend(model::ConnectionType type) {
            if (_backTypes.ContainsKey(type))
                return (BackendSpecifics)_backTypes[type];
            else
                return null;
        }
    }
}
