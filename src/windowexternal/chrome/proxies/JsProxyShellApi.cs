/*
 * Forwards script calls straight to the window external's private shell API by reflection. The
 * JSON-array parameters become the arguments, and the result goes back as JSON text.
 */
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.model.api.windowexternal;
using com.sap.nw.nwbc.model.api.windowexternal.chrome;
using System;
using System.Reflection;

namespace com.sap.nw.nwbc.httpruntime.windowexternal.chrome.proxies
{
    internal class JsProxyShellApi : IJsProxyApi
    {
        private readonly IShellApi _shellApi;
        /// <summary>
        /// The shell API is captured once. A non-IWindowExternal argument or a null shell API makes
        /// every call return an empty string.
        /// </summary>
        public JsProxyShellApi(Object wndExt)
        {
            var windowExternal = wndExt as IWindowExternal;
            if (windowExternal != null)
            {
                _shellApi = windowExternal.getPrivateShellApi();
            }
        }

        public Object Invoke(string functionName, string parameters)
        {
            Object result = null;
            Object[] methodParams = JsonConverter.ParseParamsFromJson(parameters);
            if (_shellApi != null)
            {
                var shellApiType = _shellApi.GetType();
                // functionName may be a method or a readable property of the shell API's runtime
                // type.
                result = shellApiType.InvokeMember(functionName,
                                    BindingFlags.InvokeMethod | BindingFlags.GetProperty,
                                    null,
                                    _shellApi,
                                    methodParams);
            }
            return JsonConverter.ConvertObjectToJson(result);
        }
    }
}
