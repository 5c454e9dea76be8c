/*
 * Lazily creates one StaThread per SearchService and caches it in a static dictionary, so later
 * calls for the same service get the same thread; a lock on that dictionary serializes lookup and
 * creation.
 */
using System.Collections.Generic;
using com.sap.nw.nwbc.model.api.runtime.search;
using com.sap.nw.nwbc.uiutil.api;

namespace com.sap.nw.nwbc.httpruntime.search
{
    public static class
    SearchExtensionMethods
    {
        /// <summary>
        /// Suffix for thread names, so providers with equal display names still get distinct names;
        /// only changed under the lock.
        /// </summary>
        private static int _nextId;

        /// <summary>
        /// Each search service gets common thread to execute all query requests in order.
        /// </summary>
        /// <returns>The thread</returns>
        /// <param name="service">The SearchService.</param>
        public static StaThread FetchThread
        (this SearchService service)
        {
            // Makes lookup and insert one step, so concurrent first calls for one service cannot
            // create two threads.
            lock (ServiceToThread)
            {
                StaThread thread;
                if (!ServiceToThread.TryGetValue(service, out thread))
                {
                    // For example, display name "Files" with counter 3 gives "Files*3" and leaves
                    // the counter at 4.
                    thread = new StaThread(service.SearchProvider.DisplayName + "*" + _nextId++);
                    ServiceToThread[service] = thread;
                }
                return thread;
            }
        }

        /// <summary>
        /// Keyed by service instance; no entry is removed here.
        /// </summary>
        private static readonly Dictionary<SearchService, StaThread> ServiceToThread = new Dictionary<SearchService, StaThread>();
    }
}
