// Stand-in for the host program's API (namespace com.sap.nw.nwbc.util.trace): only what src/ uses.
using System;
using System.Diagnostics;
using System.Linq;
using com.sap.nw.nwbc.util.trace.ambit;

namespace com.sap.nw.nwbc.util.trace
{
    /// <summary>Trace to standard error: Warn/Error always, every level when HTTPRUNTIME_TRACE=1.</summary>
    public static class Log
    {
        private static readonly object _lock = new object();
        public static bool TraceAll = Environment.GetEnvironmentVariable("HTTPRUNTIME_TRACE") == "1";

        internal static void Write(string level, string category, Exception e, object message, object[] args)
        {
            if (!TraceAll && level != "WARN" && level != "ERROR")
                return;
            string text = message == null ? "" : message.ToString();
            if (args != null && args.Length > 0)
                text += " " + string.Join(" ", args.Select(a => a == null ? "null" : a.ToString()));
            if (e != null)
                text += " | " + e.GetType().Name + ": " + e.Message;
            lock (_lock)
                Console.Error.WriteLine("[" + level + "]" + (category != null ? "[" + category + "] " : " ") + text);
        }

        public static void Debug(object message, params object[] args) { Write("DEBUG", null, null, message, args); }
        public static void Verbose(string message, params object[] args) { Write("VERBOSE", null, null, message, args); }
        public static void Verbose(Exception e, string message, params object[] args) { Write("VERBOSE", null, e, message, args); }
        public static void Warn(string message, params object[] args) { Write("WARN", null, null, message, args); }
        public static void Warn(Exception e, string message, params object[] args) { Write("WARN", null, e, message, args); }
        public static void Error(string message, params object[] args) { Write("ERROR", null, null, message, args); }
        public static void LogException(Exception e, string message, params object[] args) { Write("ERROR", null, e, message, args); }

        /// <summary>Counts a call of the calling member (shown at the verbose level).</summary>
        public static void RecordCallStatistic()
        {
            if (TraceAll)
                Write("VERBOSE", "calls", null, Scope.Current(1), null);
        }
    }

    /// <summary>The same trace, tagged with the ambit (category) T.</summary>
    public static class Log<T> where T : Ambit
    {
        public static void Debug(object message, params object[] args) { Log.Write("DEBUG", typeof(T).Name, null, message, args); }
        public static void Verbose(string message, params object[] args) { Log.Write("VERBOSE", typeof(T).Name, null, message, args); }
        public static void Warn(string message, params object[] args) { Log.Write("WARN", typeof(T).Name, null, message, args); }
        public static void Error(string message, params object[] args) { Log.Write("ERROR", typeof(T).Name, null, message, args); }
        public static void LogException(Exception e, string message, params object[] args) { Log.Write("ERROR", typeof(T).Name, e, message, args); }
    }

    /// <summary>Traces entering and leaving a block (using (new Footprint(...)) { }).</summary>
    public class Footprint : IDisposable
    {
        private readonly string _category;
        private readonly string _scope;
        private object _result;
        private bool _hasResult;

        public Footprint(params object[] args) : this(null, args) { }

        protected Footprint(string category, object[] args)
        {
            _category = category;
            _scope = Scope.Current(category == null ? 2 : 3);
            Log.Write("VERBOSE", _category, null, "> " + _scope, args);
        }

        public void SetResult(object result)
        {
            _result = result;
            _hasResult = true;
        }

        public void Dispose()
        {
            Log.Write("VERBOSE", _category, null, "< " + _scope + (_hasResult ? " result=" + _result : ""), null);
        }
    }

    public class Footprint<T> : Footprint where T : Ambit
    {
        public Footprint(params object[] args) : base(typeof(T).Name, args) { }
    }

    /// <summary>Names the calling method.</summary>
    public static class Scope
    {
        /// <summary>The method <paramref name="skipFrames"/> frames above the caller of Current.</summary>
        public static string Current(int skipFrames)
        {
            var method = new StackFrame(skipFrames + 1, false).GetMethod();
            return method == null ? "?" : method.DeclaringType?.Name + "." + method.Name;
        }
    }

    /// <summary>Log of the calls the pages make into the shell APIs.</summary>
    public class ShellApiLog
    {
        public static readonly ShellApiLog Instance = new ShellApiLog();

        public void LogMethodCall(string scope, string details = null)
        {
            Log.Write("VERBOSE", "ShellApi", null, scope + (details != null ? " " + details : ""), null);
        }
    }

    public static class LogInfrastructure
    {
        /// <summary>The trace level in force: Verbose when HTTPRUNTIME_TRACE=1, else Warning.</summary>
        public static TraceLevel TraceLevel { get { return Log.TraceAll ? TraceLevel.Verbose : TraceLevel.Warning; } }
    }
}
