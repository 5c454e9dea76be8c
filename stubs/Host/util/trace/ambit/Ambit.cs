// Stand-in for the host program's API (namespace com.sap.nw.nwbc.util.trace.ambit): only what src/ uses.
using System;

namespace com.sap.nw.nwbc.util.trace.ambit
{
    /// <summary>A trace category; its class name tags the trace lines.</summary>
    public abstract class Ambit {}

    /// <summary>The host's trace categories.</summary>
    public static class Ambits
    {
        public class Runtime : Ambit {}
        public class Browser : Ambit {}
        public class HttpRuntime : Ambit {}
    }

    /// <summary>Footprints at the verbose level only.</summary>
    public class Verbose : Ambit {}
}
