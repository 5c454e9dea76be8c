/*
 * Bridges calls from page script to native objects, one set per browser session. Callers register
 * window-external objects keyed by the string form of their session id. Script then calls
 * jsProxyHandler with a session id, a proxy name, a function name and JSON parameters. The handler
 * finds the session's window external, creates and caches a proxy for that proxy name through
 * JsProxyFactory on first use, and forwards the call to it. Removing a session drops its window
 * external and every cached proxy whose key contains that id.
 */
using com.sap.nw.nwbc.httpruntime.windowexternal.chrome.proxies;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.model.api.windowexternal.chrome;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;
using Ambits = com.sap.nw.nwbc.httpruntime.util.Ambits;
using System.Collections.Generic;
using System;
using System.Web.Script.Serialization;
using System.Runtime.InteropServices;
using com.sap.nw.nwbc.uiutil.api;

namespace com.sap.nw.nwbc.httpruntime.windowexternal.chrome
{
    /// <summary>
    /// Exposed to COM with a dual class interface and a fixed GUID, so the lowercase public methods
    /// below can be called by name from script.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("E9E03D6B-77AC-48F5-8348-8E5CFBA8C486")]
    public class ExternalJsProxy : IExternalJsProxy, IDisposable
    {
        /// <summary>
        /// Registered window externals, keyed by Session.Id.ToString().
        /// </summary>
        private readonly Dictionary<string, WindowExternalAbstract> _listOfWindowExternals;
        /// <summary>
        /// Raised by fireDomContentLoaded with the page URL; hidden from COM.
        /// </summary>
        [ComVisible(false)]
        public Action<string> DomContentLoaded;
        /// <summary>
        /// Proxy cache keyed as proxyName + "_" + sessionId, for example "JsProxyShellApi_abc" for
        /// session "abc".
        /// </summary>
        private readonly Dictionary<string, IJsProxyApi> _jsProxies; 
        public ExternalJsProxy()
        {
            _jsProxies = new Dictionary<string, IJsProxyApi>();
            _listOfWindowExternals = new Dictionary<string, WindowExternalAbstract>();
        }

        /// <summary>
        /// Only objects that have a session are registered. A second object whose session id is
        /// already registered is rejected with false, and the first one stays in place.
        /// </summary>
        public bool AddWindowExternal(WindowExternalAbstract windowExternal)
        {
            if(windowExternal?.Session != null && !_listOfWindowExternals.ContainsKey(windowExternal.Session.Id.ToString()))
            {
                _listOfWindowExternals.Add(windowExternal.Session.Id.ToString(), windowExternal);
                return true;
            }

            return false;
        }

        /// <summary>
        /// The object's own session id wins over the sessionId argument; the argument is used only
        /// when the object or its session is null.
        /// </summary>
        public bool RemoveWindowExternal(WindowExternalAbstract windowExternal, string sessionId)
        {
            var wndSessionId = sessionId;
            if (windowExternal?.Session != null)
            {
                wndSessionId = windowExternal.Session.Id.ToString();
            }

            if (!wndSessionId.IsSet())
                return false;

            if (_listOfWindowExternals.ContainsKey(wndSessionId))
            {
                _listOfWindowExternals.Remove(wndSessionId);
                // Keys are collected first because removing from _jsProxies while enumerating its
                // Keys would throw. Matching is by substring, so session "abc" removes
                // "JsProxyNode_abc".
                var jsProxyKeysToRemove = new List<string>();
                foreach (var key in _jsProxies.Keys)
                {
                    if(key.Contains(wndSessionId)) jsProxyKeysToRemove.Add(key);
                }
                foreach (var key in jsProxyKeysToRemove) if (_jsProxies.ContainsKey(key)) _jsProxies.Remove(key);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns null rather than throwing for an unknown session id.
        /// </summary>
        public  WindowExternalAbstract GetWindowExternal(string sessionId)
        {
            if (_listOfWindowExternals.ContainsKey(sessionId))
                return _listOfWindowExternals[sessionId];

            return null;
        }

        public  void Dispose()
        {
        }

        /// <summary>
        /// Entry point called from script. The dispatch runs inside UI.Thread.Run, and this method
        /// returns whatever the delegate stored in result by the time Run returns. Any exception is
        /// logged with its message and leaves the result null.
        /// </summary>
        [ComVisible(true)]
        public  Object jsProxyHandler(string sessionId, string objectName, string methodName, string parameters)
        {
            Object result = null;
            UI.Thread.Run(
                (TaskState state, object[] ns) =>
                {
                    try
                    {
                        result = InternalJsProxyHandler(sessionId, objectName, methodName, parameters);
                    }
                    catch (Exception e)
                    {
                        Log.Error("ExternalJsProxy.jsProxyHandler fails when calling internal method: ",
                            e.Message);
                    }
                });
            return result;
        }

        [ComVisible(false)]
        private Object InternalJsProxyHandler(string sessionId, string proxyName, string functionName, string parameters)
        {
            // Footprint traces the call and its arguments under the WindowExternal ambit for the
            // length of the using block.
            using (new Footprint<Ambits.WindowExternal>(null, "sessionId", sessionId, "proxyName=", proxyName, " functionName=", functionName, " parameters=", parameters))
            {
                var wndExt = GetWindowExternal(sessionId);

                // A proxy is created only on the first call for this proxy name and session, and
                // only while a window external is registered for that session. A null from the
                // factory is logged and nothing is cached, so the next call tries again.
                if (!_jsProxies.ContainsKey(proxyName + "_" + sessionId) && wndExt != null)
                {
                    var jsProxy = JsProxyFactory.Instance.CreateJsProxy(proxyName, wndExt);
                    if (jsProxy != null)
                        _jsProxies[proxyName + "_" + sessionId] = jsProxy;
                    else
                        Log.Warn("No jsProxy object available for " + proxyName + ". Cannot handle function call from window.external => " + functionName);
                }

                if (_jsProxies.ContainsKey(proxyName + "_" + sessionId))
                {
                    var jsProxy = _jsProxies[proxyName + "_" + sessionId];
                    // Proxies return the text produced by JsonConverter.ConvertObjectToJson, so
                    // script receives a JSON string or an empty string.
                    return jsProxy?.Invoke(functionName, parameters);
                }
                return null;
            }
        }

        [ComVisible(true)]
        public  String getTraceLevel()
        {
            // Reports the current trace level as its enum name.
            return LogInfrastructure.TraceLevel.ToString();
        }

        [ComVisible(true)]
        public void fireDomContentLoaded(string url)
        {
            DomContentLoaded?.Invoke(url);
        }
    }
}
