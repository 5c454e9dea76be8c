using System.Collections.Generic;
using com.sap.nw.nwbc.uiutil.api;

namespace com.sap.nw.nwbc.httpruntime.services
{
    /// <summary> Service related extension methods </summary>
    public static class ServiceExtensionMethods
    {
        // For each ABAP WS service type, we use a different Sta thread.
        private static readonly Dictionary<string, StaThread> ServiceToThread = new Dictionary<string, StaThread>();
        private static int _nextId;

        /// <summary>
        /// Returns one StaThread per service name and creates it on first use. The lock keeps
        /// concurrent callers from creating two threads for the same service.
        /// </summary>
        public static StaThread FetchThread(string service)
        {
            lock (ServiceToThread)
            {
                StaThread thread;

                if (!ServiceToThread.TryGetValue(service, out thread))
                {
                    // The counter makes each thread name unique, for example "svc*0" and then
                    // "other*1".
                    thread = new StaThread(service + "*" + _nextId++);
                    ServiceToThread[service] = thread;
                }

                return thread;
            }
        }
    }
}
