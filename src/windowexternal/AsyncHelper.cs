/*
 * Runs work off the calling thread and routes results and errors back to script callbacks.
 * AsyncExecute starts a delegate through BeginInvoke, and AsyncCallBack completes it with
 * EndInvoke. InvokeCallback calls a callback either by name, through a generated script
 * expression, or directly through the ScriptExecutor. ErrorHandler first builds a script error
 * object on the UI thread and passes it to InvokeCallback only after that task finishes.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Messaging;
using System.Text;
using com.sap.nw.nwbc.uiutil.api;
using com.sap.nw.nwbc.model.api.runtime;

namespace com.sap.nw.nwbc.httpruntime.windowexternal
{
    /// <summary>
    /// Helper class to execute methods asynchronously
    /// </summary>
    [ComVisible(false)]
    static class AsyncHelper
    {
        internal delegate object AsyncDelegate(object[] args);
        
        internal static void AsyncExecute(object[] args, AsyncDelegate asyncDelegate)
        {
            // The delegate runs on a thread-pool thread. The state argument is null because
            // AsyncCallBack recovers the delegate from the AsyncResult instead.
            asyncDelegate.BeginInvoke(args, new AsyncCallback(AsyncCallBack), null);
        }

        private static void AsyncCallBack(IAsyncResult ar)
        {
            // Retrieve the delegate. 
            AsyncResult result = (AsyncResult)ar;
            AsyncDelegate asyncDelegate = (AsyncDelegate)result.AsyncDelegate;

            // EndInvoke finishes the asynchronous call and rethrows on this callback thread any
            // exception the delegate threw. The return value is discarded.
            asyncDelegate.EndInvoke(ar);
        }
                
        /// <summary>
        /// A string callback is treated as a callback name: only args[0] is passed, converted to
        /// text, so args needs at least one element. Example: callback done with args[0] ok gives
        /// window.external.invokeCallBack('done', 'ok'), and its result is returned. Any other
        /// callback gets the whole args array and the method returns null; a null callback does
        /// nothing.
        /// </summary>
        internal static object InvokeCallback(object callback, object[] args, ScriptHandler scriptHandler, ScriptExecutor executor)
        {
            if (callback != null)
            {
                if (callback is String)
                {
                    //invoke js file callback function
                    String jsCallback = "'" + EscapeJsString(Convert.ToString(args[0])) + "'";
                    String exp = "window.external.invokeCallBack('" + EscapeJsString((String)callback) + "', " + jsCallback + ")";
                    return executor.Invoke(null, null, exp);
                }
                else
                {
                    executor.Invoke(callback, null, args);
                }
            }
            return null;
        }

        private static String EscapeJsString(String value)
        {
            if (value == null)
                return String.Empty;
            StringBuilder sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '\'': sb.Append("\\'"); break;
                    case '"': sb.Append("\\\""); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    default:
                        if (c < 0x20 || c == '\u2028' || c == '\u2029' || c == '<' || c == '>')
                            sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else
                            sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        internal static void ErrorHandler(System.Exception exception, object errorCallback, ScriptHandler scriptHandler, ScriptExecutor executor)
        {
            if (errorCallback != null)
            {    
                object jsError = null;

                // jsError is assigned inside the task and read in the Finished handler. The
                // callback therefore receives the error object only because the handler runs after
                // the task completes.
                TaskState task = UI.Thread.BeginRun(new Task( (TaskState ts, object[] taskargs) =>
                {
                    //create Js error object with exception info
                    jsError = JsHelper.CreateJsErrorObject(exception, scriptHandler);
                })
                );
                task.Finished += delegate(object taskmgr, EventArgs taskevent)
                {
                    AsyncHelper.InvokeCallback(errorCallback, new object[] { jsError }, scriptHandler, executor);                    
                };
            }
        }
    }
}
