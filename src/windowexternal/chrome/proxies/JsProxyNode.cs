/*
 * Routes script calls to a single navigation node. The first JSON parameter is the node id, which
 * is resolved through the shell API's getNodeById. The remaining parameters are the arguments for
 * the named method on that node. The result is serialized as JSON, so JsNode values use the node
 * converter.
 */
using com.sap.nw.nwbc.httpruntime.windowexternal.implementation;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.model.api.windowexternal;
using com.sap.nw.nwbc.model.api.windowexternal.chrome;
using com.sap.nw.nwbc.util;
using System;
using System.Reflection;

namespace com.sap.nw.nwbc.httpruntime.windowexternal.chrome.proxies
{
    internal class JsProxyNode : IJsProxyApi
    {
        private readonly IShellApi _shellApi;
        public JsProxyNode(Object wndExt)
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
                // Nothing is invoked unless the first parameter is a string and it resolves to a
                // JsNode; otherwise the reply is an empty string.
                if(methodParams != null && methodParams.Length > 0 && methodParams[0] is string)
                {
                    JsNode node = _shellApi.getNodeById(methodParams[0].ToString()) as JsNode;
                    if(node != null)
                    {
                        var nodeType = node.GetType();
                        // For example, parameters ["n42", true] find node "n42" and call
                        // functionName on it with the single argument true. Only methods are
                        // bound, not properties.
                        result = nodeType.InvokeMember(functionName,
                                            BindingFlags.InvokeMethod,
                                            null,
                                            node,
                                            methodParams.SubArray(1, methodParams.Length - 1));
                    }
                }
            }
            return JsonConverter.ConvertObjectToJson(result);
        }
    }
}
