/*
 * Routes the page's console calls to the trace under one "console: " prefix: log, debug and info
 * all go out at debug level, while warn and error keep their own levels, so only those two stand
 * out.
 */
using System;
using System.Runtime.InteropServices;
using com.sap.nw.nwbc.model.api.windowexternal;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.httpruntime.extension_api.utils
{
    /// <summary>
    /// The page's console (window.external.console): each call writes its arguments to the trace.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class JsConsole : IJsConsole
    {
        public void log(object message) { Log.Debug("console: ", message); }

        public void debug(object message) { Log.Debug("console: ", message); }

        public void info(object message) { Log.Debug("console: ", message); }

        public void warn(object message) { Log.Warn("console: ", message); }

        public void error(object message) { Log.Error("console: ", message); }
    }
}
