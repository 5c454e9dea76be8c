// Stand-in for the host program's API (namespace com.sap.nw.nwbc.util.trace.ambit): only what src/ uses.
using System;

namespace com.sap.nw.nwbc.util.trace.ambit
{
    public abstract class Ambit {}
}
