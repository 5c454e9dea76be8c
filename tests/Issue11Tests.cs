using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using com.sap.nw.nwbc.config.ServiceLandscape;
using com.sap.nw.nwbc.httpruntime.simulator;
using com.sap.nw.nwbc.httpruntime.util;
using Example;
using Xunit;

namespace HttpRuntime.Tests
{
    /// <summary>Issue 11: remote system identification, secure-login start, backend simulator.</summary>
    [Collection("backend")]
    public class Issue11Tests
    {
        private readonly BackendFixture _backend;
        /// <summary>
        /// A new GUID folder per test run keeps these files apart from other runs.
        /// </summary>
        private static readonly string Install = Path.Combine(Path.GetTempPath(), "securelogin-" + Guid.NewGuid().ToString("N"));
        private static readonly string RanLog = Path.Combine(Install, "ran.log");

        static Issue11Tests()
        {
            // The secure-login stand-in installed as its installer would: bin\sbus.exe below the
            // path in the (Mono: file-based, here private) registry; it writes RanLog when run.
            Directory.CreateDirectory(Path.Combine(Install, "bin"));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sbus.exe"), Path.Combine(Install, "bin", "sbus.exe"));
            // MONO_REGISTRY_PATH is only read by Mono; on .NET on Windows the registry writes in
            // LogonWithSecureLoginClient go to the machine's real HKLM.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Install, "registry"));
            Environment.SetEnvironmentVariable("HTTPRUNTIME_SECURELOGIN_LOG", RanLog);
        }

        public Issue11Tests(BackendFixture backend) { _backend = backend; }

        private static void Run(Commands host, params string[] commands)
        {
            // Each command finishes before the next one starts, so the commands act in the given
            // order.
            foreach (string command in commands) host.Execute(command).GetAwaiter().GetResult();
        }

        [Fact]
        public void IdentifyingAUrlGivesTheSystemBehindIt()
        {
            Commands host = _backend.Host(out StringWriter output);
            Run(host, "use ABAP Backend", "logon ALICE welcome1", "identify " + _backend.Base + "/sap/bc/gui/sap/its/webgui?sap-client=1");
            Assert.Contains("identified system=NWA client=100 language=EN user=ALICE", output.ToString());
        }

        [Fact]
        public void ASecondIdentificationIsAnsweredFromTheCacheWithoutARequest()
        {
            string url = _backend.Base + "/sap/bc/webdynpro/sap/app";
            Run(_backend.Host(out StringWriter first), "use ABAP Backend", "logon ALICE welcome1", "identify " + url);
            // No connection chosen: the worker has nothing to send a request through.
            Run(_backend.Host(out StringWriter second), "identify " + url);
            Assert.Contains("identified system=NWA", first.ToString());
            Assert.Contains("identified system=NWA client=100 language=EN user=ALICE", second.ToString());
        }

        [Fact]
        public void AnIdentificationSupersededWhileBusyGivesNoAnswer()
        {
            Commands host = _backend.Host(out StringWriter output);
            Run(host, "use ABAP Backend", "logon ALICE welcome1");
            string url = _backend.Base + "/sap/bc/gui/sap/its/webgui?sap-client=014";
            var answers = new ConcurrentQueue<string>();
            var second = new ManualResetEvent(false);
            // Two requests for the same URL are started back to back; only the second callback may
            // run, and each returns null.
            RemoteSystemInfoWorker.AsyncProvideSystemInfo(data => { answers.Enqueue("first"); return null; }, url, new Uri(url), host.Current);
            RemoteSystemInfoWorker.AsyncProvideSystemInfo(data => { answers.Enqueue("second"); second.Set(); return null; }, url, new Uri(url), host.Current);
            // Waits at most ten seconds for the second answer.
            Assert.True(second.WaitOne(10000));
            Thread.Sleep(200); // a first answer would have come by now
            Assert.Equal(new[] { "second" }, answers);
        }

        private string LogonWithSecureLoginClient(string version)
        {
            using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\SAP\SecureLogin"))
            {
                key.SetValue("InstallPath32", Install);
                key.SetValue("CurrentVersion", version);
            }
            // Removes the log from an earlier call, so only a run during this logon counts.
            File.Delete(RanLog);
            Commands host = _backend.Host(out StringWriter output);
            Run(host, "use ABAP Backend");
            ((LandscapeServiceNwbc)host.Current.LandscapeService).UseSecureLoginClient = true;
            Run(host, "logon ALICE welcome1");
            // The logon must reach Online whether or not the client was started.
            Assert.Contains("state=Online", output.ToString());
            // Gives the log text when the client ran, or "" when it did not.
            return File.Exists(RanLog) ? File.ReadAllText(RanLog) : "";
        }

        [Fact]
        public void TheSecureLoginClientRunsBeforeLogon()
        {
            // "2.0.0.1.0" is the lowest version expected to start the client; the next test uses
            // "2.0.0.0.9", one step below it.
            Assert.Contains("sbus --login", LogonWithSecureLoginClient("2.0.0.1.0"));
        }

        [Fact]
        public void ASecureLoginClientBelowVersion2001IsNotStarted()
        {
            Assert.Equal("", LogonWithSecureLoginClient("2.0.0.0.9"));
        }

        [Fact]
        public void TheSimulatedNavigationTreeComesFromTheFileSet()
        {
            Commands host = _backend.Host(out StringWriter output);
            try
            {
                // The simulate command names the file set of navigation trees and is given before
                // the logon; finally switches the simulator off even when a command throws.
                Run(host, "use ABAP Backend", "simulate GetNavigationTrees " + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "samples", "simulated-trees.xml"), "logon ALICE welcome1");
            }
            finally { BackendSimulator.Instance.UseBackendSimulator = false; }
            // The simulator is already off when tree runs, yet the assertions expect the simulated
            // node and no F_SALES node from the server.
            Run(host, "tree");
            Assert.Contains("L_SIM 'Simulated transaction'", output.ToString());
            Assert.DoesNotContain("F_SALES", output.ToString());
        }

        [Fact]
        public void ASimulatedTypeWithNothingSetIsAnsweredByTheServer()
        {
            Commands host = _backend.Host(out StringWriter output);
            // The simulator is switched on with a simulation type but no file set, and the
            // expected F_SALES node shows that the server still answered.
            BackendSimulator.Instance.UseBackendSimulator = true;
            BackendSimulator.Instance.SimulationType = SimulationType.GetNavigationTree;
            try { Run(host, "use ABAP Backend", "logon ALICE welcome1", "tree"); }
            finally { BackendSimulator.Instance.UseBackendSimulator = false; }
            Assert.Contains("F_SALES 'Sales'", output.ToString());
        }
    }
}
