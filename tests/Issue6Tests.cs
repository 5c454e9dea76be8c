/*
 * Tests for GUI-client support through the logged-on Commands host and HttpConnection. They cover
 * logon tickets for SAP GUI URLs, screen tags, system aliases resolved to RFC destinations, and
 * niping reachability checks. GuiUrl is a VA01 webgui URL on the fixture's backend. One test loads
 * an old system-info sample through the process-wide simulator and turns the simulator off in
 * finally.
 */
using System;
using System.IO;
using System.Linq;
using com.sap.nw.nwbc.httpruntime.core;
using com.sap.nw.nwbc.httpruntime.simulator;
using com.sap.nw.nwbc.httpruntime.tag;
using com.sap.nw.nwbc.httpruntime.util;
using Example;
using Xunit;

namespace HttpRuntime.Tests
{
    /// <summary>Issue 6: GUI client support (logon ticket, screen tags, system alias, network check).</summary>
    [Collection("backend")]
    public class Issue6Tests
    {
        private readonly BackendFixture _backend;
        public Issue6Tests(BackendFixture backend) { _backend = backend; }

        private string GuiUrl { get { return _backend.Base + "/sap/bc/gui/sap/its/webgui?~transaction=VA01"; } }

        [Fact]
        public void WithoutTheCookieAReentranceTicketComesFromTheTicketIssuerAlsoForABaseUrlWithoutSlash()
        {
            Commands host = _backend.LoggedOn(out StringWriter output);
            var http = (HttpConnection)host.Current;
            // Expiring the MYSAPSSO2 cookies forces the ticket to come from the ticket issuer, and
            // the base URL is then set without a trailing slash.
            foreach (var cookie in http.GetCookies(GuiUrl, "MYSAPSSO2")) cookie.Expired = true;
            http.SystemInfo.Configuration.FullBaseUrl = _backend.Base + "/sap/bc/nwbc";
            host.Execute("ticket " + GuiUrl).GetAwaiter().GetResult();
            Assert.Contains("ticket type=AbapLogonTicket length=27", output.ToString());
        }

        [Fact]
        public void ATicketWhenTheCookieIsThereIsTheCookieItself()
        {
            Commands host = _backend.LoggedOn(out StringWriter output);
            var http = (HttpConnection)host.Current;
            var result = http.GetSapguiLogonTicket(new com.sap.nw.nwbc.sapgui_com.api.SapguiUrl(GuiUrl), "100", null).GetAwaiter().GetResult();
            Assert.Equal("MYSAPSSO2", result.Key.ToString());
            // The NetworkCredential constructor that takes a secure string exposes that string as
            // Password, which lets the ticket be compared with the cookie value.
            Assert.Equal(http.GetCookies(GuiUrl, "MYSAPSSO2").Single().Value, new System.Net.NetworkCredential("", result.Value).Password);
        }

        [Fact]
        public void TagsOfAScreenComeFromTheBackend()
        {
            Commands host = _backend.LoggedOn(out StringWriter output);
            host.Execute("tags SAPMV45A 0101").GetAwaiter().GetResult();
            Assert.Contains("<TAG_ID>SO_ORDER_TYPE</TAG_ID>", output.ToString());
            // A trailing * in the pattern matches any rest of the program name.
            Assert.True(TaggingDataMatchingHelper.Match("SAPMV45A", "SAPMV*"));
        }

        [Fact]
        public void ABackendOlderThan350GetsNoTagRequest()
        {
            Commands host = _backend.Host(out StringWriter output);
            try
            {
                host.Execute("use ABAP Backend").GetAwaiter().GetResult();
                // The simulate command answers GetSystemInfo from the sample file during logon,
                // and the finally block switches the simulator off again.
                host.Execute("simulate GetSystemInfo " + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "samples", "old-backend-systeminfo.xml")).GetAwaiter().GetResult();
                host.Execute("logon ALICE welcome1").GetAwaiter().GetResult();
            }
            finally { BackendSimulator.Instance.UseBackendSimulator = false; }
            host.Execute("tags SAPMV45A 0101").GetAwaiter().GetResult();
            Assert.Contains("state=Online", output.ToString());
            // The trimmed output must end with "no tags", so the tags command has to be the last
            // one that wrote.
            Assert.EndsWith("no tags", output.ToString().Trim());
        }

        [Fact]
        public void ASystemAliasResolvesToItsRfcDestination()
        {
            Commands host = _backend.LoggedOn(out StringWriter output);
            host.Execute("alias SAP_ERP").GetAwaiter().GetResult();
            Assert.Contains("destination=ERPCLNT100 server=erp.example.com", output.ToString());
        }

        [Fact]
        public void AnUnknownAliasGivesNoDestination()
        {
            Commands host = _backend.LoggedOn(out StringWriter output);
            host.Execute("alias NOPE").GetAwaiter().GetResult();
            Assert.Contains("no destination", output.ToString());
        }

        [Fact]
        public void ACutOffAliasAnswerGivesNoDestination()
        {
            const string answer = "<SYSTEM_DATA><CLIENT>100</CLIENT><RFC_DEST><NAME>ERPCLNT100</NAME><SERVER_NAME>erp.exa";
            Assert.Null(HttpRuntimeUtil.ParseRfcDestination(answer, null));
            // Substring(0, 8) is "<SYSTEM_", which is cut inside the first tag. Both this and the
            // answer cut inside the server name give null.
            Assert.Null(HttpRuntimeUtil.ParseRfcDestination(answer.Substring(0, 8), null));
        }

        [Fact]
        public void NipingReachesAnOpenPortButNotAClosedOneNorAnotherHostOfACachedPort()
        {
            // Port 0 lets the system pick a free port, and stopping the listener leaves that port
            // with nothing listening on it.
            var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            int closed = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Commands host = _backend.Host(out StringWriter output);
            foreach (string target in new[] { "127.0.0.1 " + closed, "127.0.0.1 " + _backend.Port, "127.0.0.2 " + _backend.Port })
                host.Execute("niping " + target).GetAwaiter().GetResult();
            // Splitting on NewLine with RemoveEmptyEntries means the output must be exactly these
            // three lines, in the order of the targets.
            Assert.Equal(new[] { "reachable=False", "reachable=True", "reachable=False" }, output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries));
        }
    }
}
