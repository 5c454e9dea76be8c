// Stand-in for the host program's API (namespace com.sap.nw.nwbc.translation): only what src/ uses.
using System;

namespace com.sap.nw.nwbc.translation
{
    public enum NwbcTextID {}
}
