/*
 * Forwards script calls to the window external's lsapi object by reflection. The JSON-array
 * parameters become the arguments, and the result goes back as JSON text.
 */
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.model.api.windowexternal;
using com.sap.nw.nwbc.model.api.windowexternal.chrome;
using System;
using System.Reflection;

namespace com.sap.nw.nwbc.httpruntime.windowexternal.chrome.proxies
{
    internal class JsProxyLsApi : IJsProxyApi
    {
        private readonly ILShapeApi _lsApi;
        public JsProxyLsApi(Object wndExt)
        {
            var windowExternal = wndExt as IWindowExternal;
            if (windowExternal != null)
            {
                // Taken from the lsapi property once at construction. If it is null, Invoke
                // returns an empty string.
                _lsApi = windowExternal.lsapi;
            }
        }

        public Object Invoke(string functionName, string parameters)
        {
            Object result = null;
            Object[] methodParams = JsonConverter.ParseParamsFromJson(parameters);
            if (_lsApi != null)
            {
                var lsApiType = _lsApi.GetType();
                // A method or a readable property of the runtime type, chosen by functionName.
                result = lsApiType.InvokeMember(functionName,
                                    BindingFlags.InvokeMethod | BindingFlags.GetProperty,
                                    null,
                                    _lsApi,
                                    methodParams);
            }
            return JsonConverter.ConvertObjectToJson(result);
        }
    }
}
