// Stand-in for the host program's API (namespace com.sap.nw.nwbc.model.api.plugins.activity): only what src/ uses.
using System;

namespace com.sap.nw.nwbc.model.api.plugins.activity
{
    public interface IHelpCenterPlugin {}
}
