/*
 * Creates IJsProxyApi objects by name for ExternalJsProxy. On first use the single instance scans
 * its own assembly for types implementing IJsProxyApi and indexes them by simple type name. A
 * script proxy name such as "JsProxyUserInfo" then selects that class. Each creation passes the
 * window external as the sole constructor argument.
 */
using com.sap.nw.nwbc.model.api.windowexternal.chrome;
using com.sap.nw.nwbc.util.trace;
using Ambits = com.sap.nw.nwbc.httpruntime.util.Ambits;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace com.sap.nw.nwbc.httpruntime.windowexternal.chrome.proxies
{
    public class JsProxyFactory
    {
        private static JsProxyFactory _instance;
        private Dictionary<string, Type> _jsProxies;

        public static JsProxyFactory Instance
        {
            // Created on first access; later calls return the same instance and the same type map.
            get { return _instance ?? (_instance = new JsProxyFactory()); }
        }

        private JsProxyFactory()
        {
            GetTypesFromAssembly();
        }

        public IJsProxyApi CreateJsProxy(string proxyName, Object windowExternal)
        {
            IJsProxyApi jsProxy = null;
            try
            {
                if (_jsProxies.ContainsKey(proxyName) && _jsProxies[proxyName] != null)
                {
                    // Activator looks for a constructor taking one argument compatible with
                    // windowExternal. A type without one throws, which is logged below and
                    // reported as null.
                    jsProxy = Activator.CreateInstance(_jsProxies[proxyName], windowExternal) as IJsProxyApi;
                }
            }
            catch (Exception ex)
            {
                // Unknown names and failed creations both end in a null return; only failures are
                // logged.
                Log<Ambits.WindowExternal>.Warn(ex.Message + "\nCould not create an instance of the JsProxy with the proxyName " + proxyName);
            }
            return jsProxy;
        }

        private void GetTypesFromAssembly()
        {
            _jsProxies = new Dictionary<string, Type>();
            Assembly asm = Assembly.GetExecutingAssembly();
            Type[] typesInAsm = asm.GetTypes();

            foreach (Type type in typesInAsm)
            {
                // GetInterface is given the interface's full name, so types are matched by that
                // name.
                if (type.GetInterface(typeof(IJsProxyApi).ToString()) != null)
                {
                    _jsProxies.Add(type.Name, type);
                }
            }
        }
    }
}
