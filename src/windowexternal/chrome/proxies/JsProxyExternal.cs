/*
 * Lets script call members of the window external object itself by name, through reflection. The
 * arguments come from the JSON-array parameters, and the result goes back as JSON text.
 */
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.model.api.windowexternal.chrome;
using System;
using System.Reflection;

namespace com.sap.nw.nwbc.httpruntime.windowexternal.chrome.proxies
{
    internal class JsProxyExternal : IJsProxyApi
    {
        private readonly IWindowExternal _windowExternal;
        public JsProxyExternal(Object wndExt)
        {
            // A non-IWindowExternal argument leaves the field null, and Invoke then returns an
            // empty string.
            _windowExternal = wndExt as IWindowExternal;
        }

        public Object Invoke(string functionName, string parameters)
        {
            Object result = null;
            Object[] methodParams = JsonConverter.ParseParamsFromJson(parameters);
            if (_windowExternal != null)
            {
                var windowExternalType = _windowExternal.GetType();
                // The runtime type is used, so members of the concrete class are reachable, not
                // only those declared on IWindowExternal.
                result = windowExternalType.InvokeMember(functionName,
                                    BindingFlags.InvokeMethod | BindingFlags.GetProperty,
                                    null,
                                    _windowExternal,
                                    methodParams);
            }
            return JsonConverter.ConvertObjectToJson(result);
        }
    }
}
