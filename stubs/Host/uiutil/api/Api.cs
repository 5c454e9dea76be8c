// Stand-in for the host program's API (namespace com.sap.nw.nwbc.uiutil.api): only what src/ uses.
using System;

namespace com.sap.nw.nwbc.uiutil.api
{
    public class StaThread {}
}
namespace com.sap.nw.nwbc.uiutil.api
{
    public class Task {}
}
