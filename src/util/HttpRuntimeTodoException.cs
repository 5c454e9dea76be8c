using System;
using System.Runtime.CompilerServices;
using com.sap.nw.nwbc.util.info;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.httpruntime.util
{
    /// <summary>
    /// Exception used to mark not yet implemented code.
    /// </summary>
    [Serializable]
    public class HttpRuntimeTodoException : Exception
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public HttpRuntimeTodoException()
        {
            // The scope is taken once and reused, so the shell API log entry and the debug error
            // line show the same value.
            string scope = Scope.Current(1);
            const string details = "HttpRuntimeTodoException";
            ShellApiLog.Instance.LogMethodCall(scope, details);

            if (BasicSystemInformation.IsDebugBuild)
            {
                Log.Error("\r\n+++ *** HTTP RUNTIME TODO!! *** +++\r\n" + scope);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public HttpRuntimeTodoException(string details) : base(details)
        {
            string scope = Scope.Current(1);
            // The prefix goes only into the logged text; the exception message passed to base
            // stays the caller's unprefixed details.
            details = "HttpRuntimeTodoException, " + details;
            ShellApiLog.Instance.LogMethodCall(scope, details);

            if (BasicSystemInformation.IsDebugBuild)
            {
                Log.Error("\r\n+++ *** HTTP RUNTIME TODO!! *** +++ - " + details + "\r\n" + scope);
            }
        }
    }
}
