// Stand-in for the host program's API (namespace com.sap.nw.nwbc.util.trace): only what src/ uses.
using System;

namespace com.sap.nw.nwbc.util.trace
{
    public static class Log {}
}
