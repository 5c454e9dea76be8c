/*
 * Fetches a remote system's identity (client, system id, language, user) off the calling thread
 * and hands it to a callback supplied by the caller. AsyncProvideSystemInfo starts a fresh
 * BackgroundWorker, cancelling one still running, and returns at once. The worker derives a cache
 * key from the document's scheme, host, port and sap-client. It then looks in a static in-memory
 * cache, then in the on-disk cache, and finally asks the server, probing two getSystemInfo paths.
 * A parsed response with a system id is stored in memory, and also on disk when it was freshly
 * downloaded. The completion handler then invokes the callback unless the run was cancelled or
 * failed.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using com.sap.nw.nwbc.config;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.cache;
using com.sap.nw.nwbc.util.messageserver.dataobjects;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.httpruntime.util
{
    public class RemoteSystemInfoWorker
    {
        /// <summary>
        /// Receives the resolved data on completion; its return value is not used.
        /// </summary>
        public delegate object AsyncDelegate(SystemInfoData systemInfoData);

        /// <summary>
        /// Read-only bundle passed to the worker as the DoWork argument.
        /// </summary>
        private class AsyncArguments
        {
            public readonly AsyncDelegate Callback;
            public readonly String Url;
            public readonly Uri CurrentDocumentUri;
            public readonly Connection ActiveConnection;

            public AsyncArguments(AsyncDelegate callback, String url, Uri currentDocumentUri, Connection activeConnection)
            {
                Callback = callback;
                Url = url;
                CurrentDocumentUri = currentDocumentUri;
                ActiveConnection = activeConnection;
            }
        }


        /// <summary>
        /// Carries the callback together with the data, so the completion handler needs no state
        /// from the worker.
        /// </summary>
        private class AsyncResult
        {
            public readonly AsyncDelegate Callback;
            public readonly SystemInfoData SystemInfoData;

            public AsyncResult(AsyncDelegate callback, SystemInfoData systemInfoData)
            {
                Callback = callback;
                SystemInfoData = systemInfoData;
            }
        }

        private class AsyncWorker : BackgroundWorker
        {
            /// <summary>
            /// The most recently started worker; only this one is cancelled when a newer request
            /// arrives.
            /// </summary>
            private static AsyncWorker _instance = null;
            /// <summary>
            /// Static, so all workers share the entries, and nothing in this class removes them.
            /// </summary>
            private static ConcurrentDictionary<String, SystemInfoData> RemoteSystemInfoCache = new ConcurrentDictionary<String, SystemInfoData>();
            /// <summary>
            /// One lock object per cache key, so lookups for different systems run in parallel
            /// while two lookups for the same key do not fetch twice.
            /// </summary>
            private static ConcurrentDictionary<String, Object> CacheKeyLocks = new ConcurrentDictionary<String, Object>();

            public static AsyncWorker NewInstance
            {
                get
                {
                    if (_instance != null && _instance.IsBusy)
                    {
                        // Cancelling only sets CancellationPending. The old run still finishes its
                        // lookup and may fill the cache, but its callback is skipped.
                        _instance.CancelAsync();
                    }
                    
                    _instance = new AsyncWorker();
                    return _instance;
                }
            }

            private AsyncWorker()
            {
                DoWork += OnDoWork;
                RunWorkerCompleted += OnRunWorkerCompleted;
                WorkerSupportsCancellation = true;
            }
            
            private String GetCachedSystemInfo(String cacheKey)
            {
                // try to get system info from cache
                String systemInfoString = null;
                // Reads the raw XML stored earlier under the same cache key, and returns null when
                // no cache file exists for the entry.
                CacheManager cacheManager = CacheManagerFactory.GetCacheManager(CacheManagerType.AUTHENTICATION_TOKEN, true);
                NWBCCacheEntry cacheEntry = cacheManager.GetCacheEntry(cacheKey);
                if (cacheManager.IsCacheFileExistsForEntry(cacheEntry))
                {
                    systemInfoString = (string)cacheManager.GetContent(cacheEntry);
                }
                return systemInfoString;
            }

            private void OnDoWork(Object sender, DoWorkEventArgs e)
            {
                AsyncArguments arguments = (AsyncArguments) e.Argument;
                String url = arguments.Url;
                
                Footprint footprint = new Footprint("RemoteSystemInfoData.AsyncProvideSystemInfo started, current document url = ", url);
                try
                {
                    String sapClient = "000";
                    String lowerCaseUrl = url.IsSet() ? url.ToLower() : url;
                    if (lowerCaseUrl.IsSet() && lowerCaseUrl.Contains("sap-client="))
                    {
                        // The (at most three-digit) client after "sap-client="; without a client,
                        // "000" is used for the key.
                        String clientPart = lowerCaseUrl.Substring(lowerCaseUrl.IndexOf("sap-client=", StringComparison.Ordinal) + "sap-client=".Length).Split('&', '#')[0];
                        if (clientPart.Length > 0) sapClient = clientPart.Substring(0, Math.Min(3, clientPart.Length));
                    }

                    Uri uri = arguments.CurrentDocumentUri;

                    String schemeHostPort = uri.Scheme + "://" + uri.Host + ":" + uri.Port;
                    String cacheKey = schemeHostPort + "&" + sapClient;

                    SystemInfoData systemInfoData = null;
                    // GetOrAdd may allocate a spare object, but every caller gets the instance
                    // stored first, so they all lock the same object.
                    Object cacheKeyLock = CacheKeyLocks.GetOrAdd(cacheKey, new Object());
                    lock(cacheKeyLock)
                    {
                        if (RemoteSystemInfoCache.ContainsKey(cacheKey))
                        {
                            // A memory hit skips both the disk cache and the server.
                            systemInfoData = RemoteSystemInfoCache[cacheKey];
                        }
                        else
                        {
                            String serverResponse = GetCachedSystemInfo(cacheKey);
                            bool cacheUpdate = false;

                            Connection activeConnection = arguments.ActiveConnection;
                            // The server is asked only when the disk cache had nothing and a
                            // connection was supplied.
                            if (!serverResponse.IsSet() && activeConnection != null)
                            {
                                String serverURL = schemeHostPort + "/nwbc/~api/getSystemInfo";
                                
                                Log.Verbose(" Try to locate system info at url: " + serverURL);
                                // The /nwbc path is probed first; the /sap/bc/nwbc path is tried
                                // only if the first is not reported available.
                                bool urlExist = WebUtil.IsWebResourceAvailable(serverURL, activeConnection.Runtime, false, 2000);

                                if (!urlExist)
                                {
                                    serverURL = schemeHostPort + "/sap/bc/nwbc/~api/getSystemInfo";
                                    Log.Verbose(" Try to locate system info at url: " + serverURL);

                                    urlExist = WebUtil.IsWebResourceAvailable(serverURL, activeConnection.Runtime, false, 2000);
                                }

                                if (urlExist)
                                {
                                    Log.Verbose(" Try to get system info with url: " + serverURL);
                                    // An unsuccessful response leaves serverResponse unset, so
                                    // nothing is parsed or cached.
                                    using (WebUtil.ResponseData responseData = WebUtil.SendHttpRequest(serverURL, activeConnection.Runtime, "GET", false, null, false, 3000, true))
                                    {
                                        if (responseData.IsSuccessful)
                                        {
                                            serverResponse = responseData.ContentString;
                                            // Only a freshly downloaded response is written back
                                            // to the disk cache; a response read from disk is not
                                            // rewritten.
                                            cacheUpdate = true;
                                        }
                                    }
                                }
                            }

                            if (serverResponse.IsSet())
                            {
                                com.sap.nw.nwbc.httpruntime.systeminfo.SystemInfo parsedSystemInfo =
                                    com.sap.nw.nwbc.httpruntime.systeminfo.SystemInfo.Parse(serverResponse);
                                // A response counts as parsed only if it yields a system id.
                                // Without one nothing is cached, the callback does not run, and
                                // the next request for the key tries again.
                                com.sap.nw.nwbc.httpruntime.systeminfo.Configuration cfg = parsedSystemInfo.Configuration;

                                //  Parsing correct
                                if (cfg.System.id != null)
                                {
                                    systemInfoData = new SystemInfoData(
                                        parsedSystemInfo.UserInfo.Client, 
                                        cfg.System.id,
                                        parsedSystemInfo.UserInfo.Language,
                                        parsedSystemInfo.UserInfo.User,
                                        null);

                                    // TryAdd cannot hit a duplicate here, because the key was checked
                                    // under the same lock.
                                    RemoteSystemInfoCache.TryAdd(cacheKey, systemInfoData);

                                    if (cacheUpdate)
                                    {
                                        CfgUtil.UpdateCache(serverResponse, cacheKey, null, CacheManagerType.AUTHENTICATION_TOKEN, 1);
                                    }
                                }
                            }
                            else
                            {
                                Log.Verbose("Could not get system info!");
                            }
                        }
                    }

                    if (systemInfoData != null)
                    {
                        // Left unset when no data was found, so the completion handler sees a null
                        // result and skips the callback.
                        e.Result = new AsyncResult(arguments.Callback, systemInfoData);
                    }
                    // A worker superseded by a newer request completes as cancelled.
                    e.Cancel = CancellationPending;
                }
                finally
                {
                    if (footprint != null)
                    {
                        // Disposed in finally so it ends even when the lookup throws.
                        footprint.Dispose();
                    }
                }
            }

            private void OnRunWorkerCompleted(Object sender, RunWorkerCompletedEventArgs e)
            {
                // A faulted run has no result to read: its exception is logged and the callback is
                // skipped.
                if (e.Error != null)
                {
                    Log.LogException(e.Error, "RemoteSystemInfoData.AsyncProvideSystemInfo failed");
                }
                else if (!e.Cancelled)
                {
                    // Result is read only on this path, because BackgroundWorker throws when
                    // Result is accessed after an error or a cancellation.
                    AsyncResult result = (AsyncResult) e.Result;
                    if (result != null && result.Callback != null)
                    {
                        Log.Verbose("RemoteSystemInfoData.AsyncProvideSystemInfo => OnRunWorkerCompleted finished");
                        // Runs through the synchronization context captured by RunWorkerAsync, so
                        // a UI caller gets the callback on its own thread.
                        result.Callback.Invoke(result.SystemInfoData);
                    }
                }
                else
                {
                    Log.Verbose("RemoteSystemInfoData.AsyncProvideSystemInfo => OnRunWorkerCompleted is Cancelled");
                }
            }
        }

        public static MsgSrvData AsyncProvideSystemInfo(AsyncDelegate callback, String url, Uri currentDocumentUri, Connection activeConnection)
        {
            using (Footprint footprint = new Footprint())
            {
                AsyncArguments args = new AsyncArguments(callback, url, currentDocumentUri, activeConnection);
                AsyncWorker.NewInstance.RunWorkerAsync(args);
                // This return value is always null; the data arrives only through the callback.
                return null;
            }
        }
    }
}
