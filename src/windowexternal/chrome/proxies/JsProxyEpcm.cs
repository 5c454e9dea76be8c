/*
 * Forwards script calls to the window external's private EPCM object by reflection. The JSON-array
 * parameters become the arguments, and the result goes back as JSON text.
 */
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.model.api.windowexternal;
using com.sap.nw.nwbc.model.api.windowexternal.chrome;
using System;
using System.Reflection;

namespace com.sap.nw.nwbc.httpruntime.windowexternal.chrome.proxies
{
    internal class JsProxyEpcm : IJsProxyApi
    {
        private readonly IEpcmApi _epcmApi;
        /// <summary>
        /// The EPCM object is fetched once here. Without it, every call returns an empty string.
        /// </summary>
        public JsProxyEpcm(Object wndExt)
        {
            var windowExternal = wndExt as IWindowExternal;
            if (windowExternal != null)
            {
                _epcmApi = windowExternal.getPrivateEpcm();
            }
        }

        public Object Invoke(string functionName, string parameters)
        {
            Object result = null;
            Object[] methodParams = JsonConverter.ParseParamsFromJson(parameters);

            if (_epcmApi != null)
            {
                var epcmType = _epcmApi.GetType();
                // Resolves functionName as a method or a readable property on the runtime type.
                // The default binder chooses among overloads by the count and types of the parsed
                // arguments.
                result = epcmType.InvokeMember(functionName,
                                    BindingFlags.InvokeMethod | BindingFlags.GetProperty,
                                    null,
                                    _epcmApi,
                                    methodParams);
            }
            return JsonConverter.ConvertObjectToJson(result);
        }
    }
}
