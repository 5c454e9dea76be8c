/*
 * Starts one backend process for the whole test run on a free loopback port, waits until it
 * announces itself, and kills it when the run ends. The assembly attribute turns off parallel
 * tests, so every class in the "backend" collection gets this one fixture through its constructor
 * and uses it in turn. Each test builds its own Commands host on a private copy of landscape.xml
 * with the port rewritten; LoggedOn also runs "use" and "logon" on that host.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HttpRuntime.Tests
{
    /// <summary>Starts the backend stand-in on a free loopback port for the whole test run.</summary>
    public sealed class BackendFixture : IDisposable
    {
        private readonly Process _backend;
        public int Port { get; }
        public string Base { get { return "http://127.0.0.1:" + Port; } }

        public BackendFixture()
        {
            // Binding to port 0 lets the operating system choose a free port; the probe is stopped
            // so that the backend can bind the same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Backend.exe");
            // Mono is detected by its Mono.Runtime type; there the exe is run through "mono" with
            // the quoted exe path ahead of the port, otherwise it is started directly. For
            // example, port 50123 on .NET gives Backend.exe with the single argument "50123".
            var start = new ProcessStartInfo(Type.GetType("Mono.Runtime") != null ? "mono" : exe,
                (Type.GetType("Mono.Runtime") != null ? "\"" + exe + "\" " : "") + Port)
            { UseShellExecute = false, RedirectStandardOutput = true };
            _backend = Process.Start(start);
            // Blocks until the backend's first output line arrives; null means its output closed
            // before any line, and anything other than "listening…" fails the fixture.
            string line = _backend.StandardOutput.ReadLine();
            if (line == null || !line.StartsWith("listening")) throw new InvalidOperationException("backend did not start: " + line);
        }

        /// <summary>Writes a landscape with the example's entries pointing at this backend; returns its path.</summary>
        public string Landscape()
        {
            string template = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "landscape.xml"));
            // A new GUID name per call gives every host its own landscape file.
            string path = Path.Combine(Path.GetTempPath(), "landscape-" + Guid.NewGuid().ToString("N") + ".xml");
            File.WriteAllText(path, template.Replace("127.0.0.1:50000", "127.0.0.1:" + Port));
            return path;
        }

        /// <summary>A fresh host (the example's commands) on a fresh landscape, its output captured.</summary>
        public Commands Host(out StringWriter output)
        {
            output = new StringWriter();
            // The host writes through a synchronized wrapper, so output from several threads does
            // not interleave, while the caller reads the plain StringWriter.
            return new Commands(Landscape(), TextWriter.Synchronized(output));
        }

        /// <summary>A fresh host logged on to the connection with "USER PASSWORD".</summary>
        public Commands LoggedOn(out StringWriter output, string userAndPassword = "ALICE welcome1", string connection = "ABAP Backend")
        {
            Commands host = Host(out output);
            // Each command is awaited synchronously so the logon only starts after "use" has
            // chosen the connection.
            host.Execute("use " + connection).GetAwaiter().GetResult();
            host.Execute("logon " + userAndPassword).GetAwaiter().GetResult();
            return host;
        }

        public void Dispose()
        {
            // Kill throws InvalidOperationException when the backend has already exited; that case
            // is ignored.
            try { _backend.Kill(); } catch (InvalidOperationException) { }
        }
    }

    [CollectionDefinition("backend")]
    public class BackendCollection : ICollectionFixture<BackendFixture> { }
}
