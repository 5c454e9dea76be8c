// Stand-in for the host program's API (namespace com.sap.nw.nwbc.model.api.windowexternal.chrome): only what src/ uses.
using System;

namespace com.sap.nw.nwbc.model.api.windowexternal.chrome
{
    public interface IJsProxyApi
    {
        object Invoke(string functionName, string parameters);
    }
    public interface IExternalJsProxy {}
}
