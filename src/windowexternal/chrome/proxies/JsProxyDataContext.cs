/*
 * Forwards script calls to the window external's data context by reflection. The JSON-array
 * parameters become the arguments, and the result goes back as JSON text.
 */
using com.sap.nw.nwbc.extension_api.datacontext;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.model.api.windowexternal.chrome;
using System;
using System.Reflection;

namespace com.sap.nw.nwbc.httpruntime.windowexternal.chrome.proxies
{
    internal class JsProxyDataContext : IJsProxyApi
    {
        private readonly IDataContext _dataContext;
        /// <summary>
        /// The data context is read once at construction and kept. If it is null, every Invoke
        /// returns an empty string.
        /// </summary>
        public JsProxyDataContext(Object wndExt)
        {
            var windowExternal = wndExt as IWindowExternal;
            if (windowExternal != null)
            {
                _dataContext = windowExternal.DataContext;
            }
        }

        public Object Invoke(string functionName, string parameters)
        {
            Object result = null;
            Object[] methodParams = JsonConverter.ParseParamsFromJson(parameters);

            if (_dataContext != null)
            {
                var dataContextType = _dataContext.GetType();
                // InvokeMethod | GetProperty lets functionName name either a method or a readable
                // property. With null parameters, a property getter or a parameterless method is
                // called.
                result = dataContextType.InvokeMember(functionName,
                                    BindingFlags.InvokeMethod | BindingFlags.GetProperty,
                                    null,
                                    _dataContext,
                                    methodParams);
            }
            return JsonConverter.ConvertObjectToJson(result);
        }
    }
}
