// Stand-in for the host program's API (namespace com.sap.nw.nwbc.util.info): only what src/ uses.
using System;

namespace com.sap.nw.nwbc.util.info
{
    public static class BasicSystemInformation
    {
        /// <summary>True when the host assembly is a Debug build.</summary>
        public static bool IsDebugBuild
        {
#if DEBUG
            get { return true; }
#else
            get { return false; }
#endif
        }
    }
}
