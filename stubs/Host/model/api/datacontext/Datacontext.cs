// Stand-in for the host program's API (namespace com.sap.nw.nwbc.model.api.datacontext): only what src/ uses.
using System;

namespace com.sap.nw.nwbc.model.api.datacontext
{
    public interface IDataContextInternal {}
}
