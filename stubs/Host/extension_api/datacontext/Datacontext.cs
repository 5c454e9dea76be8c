// Stand-in for the host program's API (namespace com.sap.nw.nwbc.extension_api.datacontext): only what src/ uses.
using System;

namespace com.sap.nw.nwbc.extension_api.datacontext
{
    public interface IDataContext {}
}
