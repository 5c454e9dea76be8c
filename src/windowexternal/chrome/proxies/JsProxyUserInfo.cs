/*
 * Forwards script calls to the shell's "UserInfo" object, taken from the private shell API. The
 * method named by functionName is invoked by reflection with the JSON-array parameters, and its
 * return value goes back as JSON text.
 */
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.model.api.windowexternal;
using com.sap.nw.nwbc.model.api.windowexternal.chrome;
using System;
using System.Reflection;

namespace com.sap.nw.nwbc.httpruntime.windowexternal.chrome.proxies
{
    internal class JsProxyUserInfo : IJsProxyApi
    {
        private readonly IShellApi _shellApi;
        /// <summary>
        /// The shell API is captured once. Without it, every call returns an empty string.
        /// </summary>
        public JsProxyUserInfo(Object wndExt)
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
                // Looked up by id on every call.
                Object userInfoObject = _shellApi.getObjectFromId("UserInfo");
                var userInfoType = userInfoObject.GetType();
                // Only methods are bound here; property names do not resolve.
                result = userInfoType.InvokeMember(functionName,
                                    BindingFlags.InvokeMethod,
                                    null,
                                    userInfoObject,
                                    methodParams);
            }
            return JsonConverter.ConvertObjectToJson(result);
        }
    }
}
