/*
 * Declares two empty nested Ambit subclasses, HttpRuntime and WindowExternal.
 */
using com.sap.nw.nwbc.util.trace.ambit;

namespace com.sap.nw.nwbc.httpruntime.util
{
    public class Ambits
    {
        
        public class HttpRuntime : Ambit
        {
        }

        public class WindowExternal : Ambit
        {
        }


    }
}
