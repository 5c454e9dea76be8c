/*
 * Holds the runtime connection given at construction together with a freely settable SystemInfo,
 * as the IBackend implementation for one backend.
 */
namespace com.sap.nw.nwbc.httpruntime.core {
    using com.sap.nw.nwbc.model.api.runtime;
    using systeminfo = com.sap.nw.nwbc.httpruntime.systeminfo;

    public class Backend : IBackend {
        com.sap.nw.nwbc.model.api.runtime.Connection _connection;

        public Backend(com.sap.nw.nwbc.model.api.runtime.Connection conn) {
            _connection = conn;
        }

        public systeminfo.SystemInfo SystemInfo {
            get;
            set;
        }
    }
}
