/*
 * Tests that log on to the ABAP backend through the Commands host that BackendFixture.LoggedOn
 * returns. They read the system information, browse the navigation and menu trees, and log off.
 * Some tests switch process-wide state, such as BackendSimulator.Instance or
 * Runtime.UseSapMenuTreeInsteadOfRoleTree, and reset it in finally so that later tests in the
 * "backend" collection meet the real backend. The remaining tests call the HttpRuntimeUtil helpers
 * and ABAPNavigationTreeParser directly with hand-written inputs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Xml;
using com.sap.nw.nwbc.httpruntime.core;
using com.sap.nw.nwbc.httpruntime.navigation.abap;
using com.sap.nw.nwbc.httpruntime.navigation.core;
using com.sap.nw.nwbc.httpruntime.simulator;
using com.sap.nw.nwbc.httpruntime.util;
using com.sap.nw.nwbc.model.api;
using com.sap.nw.nwbc.model.api.runtime;
using com.sap.nw.nwbc.util.cache;
using Example;
using Xunit;
using Runtime = com.sap.nw.nwbc.httpruntime.core.HttpRuntime;

namespace HttpRuntime.Tests
{
    /// <summary>Issue 3: log on to an ABAP backend, read its system information, browse its tree, log off.</summary>
    [Collection("backend")]
    public class Issue3Tests
    {
        private readonly BackendFixture _backend;
        public Issue3Tests(BackendFixture backend) { _backend = backend; }

        /// <summary>
        /// xUnit creates a new class instance for each test, so this writer only ever holds the
        /// output of the current test's LoggedOn call.
        /// </summary>
        private StringWriter _output;

        [Fact]
        public async Task LogonReadsTheSystemInformation()
        {
            var host = _backend.LoggedOn(out _output, "BOB secret2");
            Assert.Equal(ConnectionState.Online, host.Current.Status.State);
            Assert.Equal("NWA", host.Current.GetSysParamValue(SystemInfoParamT.SystemID));
            Assert.Equal("BOB", ((HttpConnection)host.Current).User);
            Assert.Equal("Bob Berger", host.Current.GetSysParamValue(SystemInfoParamT.FullName));
            // System ID NWA, client 100, user BOB and language EN are joined as "NWA/100 | BOB
            // [EN]".
            Assert.Equal("NWA/100 | BOB [EN]", HttpRuntimeUtil.GetSystemInfo(HttpRuntimeUtil.SystemInfoString.SystemClientAndUserLanguage, host.Current));
        }

        [Fact]
        public async Task TheTreeHasFoldersWithTheirLeavesAndTheMenusTheirEntries()
        {
            var host = _backend.LoggedOn(out _output, "ALICE welcome1");
            // The tree and menus commands print to _output, which the Contains assertions at the
            // end of this test check.
            await host.Execute("tree");
            await host.Execute("menus");
            var tree = await host.Current.GetNavigationTree();
            Assert.Equal(new[] { "F_SALES", "F_CUSTOMERS", "F_REPORTS" }, tree.Select(n => n.Id));
            var leaves = await tree.First().GetChildren();
            // the hidden L_SU53 and the side panel L_FACTSHEET are not shown as children
            Assert.Equal(new[] { "L_VA01", "L_VA02", "L_VA03" }, leaves.Select(n => n.Id));
            // Parent refers to the same folder object that the tree returned, not to a copy of it.
            Assert.Same(tree.First(), leaves.First().Parent);
            Assert.Equal(new[] { "L_FACTSHEET" }, (await tree.First().GetSidePanelApplications()).Select(n => n.Id));
            // FindNode still reaches the hidden leaf even though GetChildren leaves it out.
            Assert.True((await host.Current.FindNode("L_SU53")).IsHidden);
            Assert.Contains("  L_VA01 'Create Sales Order'", _output.ToString());
            Assert.Contains("help M_HELP 'Help Center'", _output.ToString());
            Assert.Contains("personalize M_PERSONALIZE 'Personalize'", _output.ToString());
        }

        [Fact]
        public async Task LogoffEndsTheBackendSession()
        {
            var host = _backend.LoggedOn(out _output, "ALICE welcome1");
            // The system-info URL of this session is used after logoff to check whether the
            // backend still accepts the session.
            var url = new Uri(host.Current.Url + "~api/GetSystemInfo");
            // The SAP_SESSIONID_ cookies are taken before logoff so that the probe can send them
            // again afterwards.
            var cookies = host.Current.CookieStore.GetPrefixCookiesForUrl(url, "SAP_SESSIONID_");
            Assert.NotEmpty(cookies);
            await host.Execute("logoff");
            HttpStatusCode status = HttpStatusCode.OK;
            // This loop tries at most 20 times, sleeping 100 ms after each try. It stops at the
            // first status that is not 200 OK.
            for (int i = 0; i < 20 && status == HttpStatusCode.OK; i++, System.Threading.Thread.Sleep(100))
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                // A fresh container means that only the copied session cookies go with the
                // request.
                request.CookieContainer = new CookieContainer();
                cookies.ForEach(c => request.CookieContainer.Add(url, new Cookie(c.Name, c.Value)));
                // GetResponse throws a WebException for error statuses, and the filter takes the
                // status from the attached response. A WebException without a response is not
                // caught and fails the test.
                try { using (var response = (HttpWebResponse)request.GetResponse()) status = response.StatusCode; }
                catch (WebException e) when (e.Response is HttpWebResponse r) { status = r.StatusCode; }
            }
            // A 401 shows that the backend no longer accepts the old session cookies.
            Assert.Equal(HttpStatusCode.Unauthorized, status);
            // the next logon starts afresh: another user's own values and menus
            await host.Execute("logon CAROL empty3");
            Assert.Equal("CAROL", host.Current.GetSysParamValue(SystemInfoParamT.LogonUser));
            Assert.Empty(await host.Current.GetMenuTree());
            await host.Execute("logoff"); // restores the role-tree setting that CAROL's SAP menu overrode
        }

        [Fact]
        public async Task AWrongPasswordFailsTheLogon()
        {
            var host = _backend.LoggedOn(out _output, "ALICE wrong");
            Assert.Contains("error: LogonUnsuccessfulException", _output.ToString());
            Assert.NotEqual(ConnectionState.Online, host.Current.Status.State);
        }

        [Fact]
        public async Task ACcmsEntryThatIsNotOnlineFailsWithTheLogonException()
        {
            string landscape = _backend.Landscape();
            // Replace touches every "</Landscape>", so it adds one CCMS-typed service named Ccms
            // only if the file has a single closing tag.
            File.WriteAllText(landscape, File.ReadAllText(landscape).Replace("</Landscape>",
                "<Service kind=\"nwbc\" name=\"Ccms\" type=\"CCMS\" url=\"" + _backend.Base + "/sap/bc/nwbc/\"/></Landscape>"));
            _output = new StringWriter();
            // A new Commands host is built on the changed file so that the added Ccms entry is
            // read.
            var host = new Commands(landscape, _output);
            await host.Execute("use Ccms");
            await host.Execute("logon ALICE welcome1");
            Assert.Contains("error: LogonUnsuccessfulException", _output.ToString());
        }

        [Fact]
        public async Task ASystemInfoAnswerWithoutUserInfoOrPatchLevelGivesTheDefaults()
        {
            // This canned answer has only a SYSTEM_ID, with no user information and no patch
            // level.
            BackendSimulator.Instance.SetBackendResponseString(SimulationType.GetSystemInfo,
                "<asx:abap xmlns:asx=\"http://www.sap.com/abapxml\"><asx:values><SYSTEM_INFO><CONFIGURATION><SYSTEM_ID>SIM</SYSTEM_ID></CONFIGURATION></SYSTEM_INFO></asx:values></asx:abap>");
            BackendSimulator.Instance.SimulationType = SimulationType.GetSystemInfo;
            // The simulator is process-wide, so the finally block turns it off again for the tests
            // that follow.
            BackendSimulator.Instance.UseBackendSimulator = true;
            try
            {
                var connection = (HttpConnection)_backend.LoggedOn(out _output, "ALICE welcome1").Current;
                Assert.Equal(ConnectionState.Online, connection.Status.State);
                Assert.Equal("SIM", connection.SystemInfo.Configuration.System.id);
                Assert.Null(connection.SystemInfo.UserInfo.User);
                // A missing patch level is read as -1.
                Assert.Equal(-1, connection.SystemInfo.Configuration.PatchLevel);
            }
            finally { BackendSimulator.Instance.UseBackendSimulator = false; }
        }

        [Fact]
        public async Task AnEmptyUserMenuShowsTheSapMenu()
        {
            try
            {
                var host = _backend.LoggedOn(out _output, "CAROL empty3");
                // Logging CAROL on with her empty user menu sets the process-wide switch that the
                // finally block resets.
                Assert.True(((HttpConnection)host.Current).HasOnlySapMenu);
                Assert.Equal(new[] { "S_LOGISTICS", "S_TOOLS" }, (await host.Current.GetNavigationTree()).Select(n => n.Id));
            }
            finally { Runtime.UseSapMenuTreeInsteadOfRoleTree = false; }
        }

        [Fact]
        public async Task BothParserFormsSkipAnEmptySidePanelList()
        {
            var connection = (HttpConnection)_backend.LoggedOn(out _output, "ALICE welcome1").Current;
            // Item A carries an empty SIDE_PANELS element and item B names A as its parent. Both
            // items must come out in this order.
            const string answer = "<asx:abap xmlns:asx=\"http://www.sap.com/abapxml\"><asx:values><USER_MENU>" +
                "<item><UNIQUE_ID>A</UNIQUE_ID><REPORT_TYPE>FL</REPORT_TYPE><SIDE_PANELS/></item>" +
                "<item><UNIQUE_ID>B</UNIQUE_ID><REPORT_TYPE>URL</REPORT_TYPE><PARENT_ID>A</PARENT_ID></item></USER_MENU></asx:values></asx:abap>";
            var fromText = new List<NavigationNode>();
            var fromReader = new List<NavigationNode>();
            // The same answer goes through the XmlTextReader overload here and the XmlReader
            // overload below, and both overloads take their reader by ref.
            var text = new XmlTextReader(new StringReader(answer));
            ABAPNavigationTreeParser.Parse(ref text, fromText, connection, null, false, out NavigationNodeType textType);
            XmlReader reader = XmlReader.Create(new StringReader(answer));
            ABAPNavigationTreeParser.Parse(ref reader, fromReader, connection, null, false, out NavigationNodeType readerType);
            Assert.Equal(new[] { "A", "B" }, fromText.Select(n => n.Id));
            Assert.Equal(new[] { "A", "B" }, fromReader.Select(n => n.Id));
            Assert.Equal(NavigationNodeType.UserMenuTree, textType);
            Assert.Equal(textType, readerType);
        }

        [Fact]
        public void AnUnchangedAuthorizationCacheEntryStaysGlobal()
        {
            var root = ((HttpConnection)_backend.LoggedOn(out _output).Current).Root;
            // A fresh GUID key keeps this entry apart from entries made by other tests or runs.
            string key = "auth-" + Guid.NewGuid().ToString("N");
            var cache = CacheManagerFactory.GetCacheManager(CacheManagerType.Authorization);
            // The same string is stored twice with version 1, and then a one-byte stream is stored
            // with the same version. The entry type must stay GLOBAL after each of these updates.
            root.UpdateCache("token", key, "1", CacheManagerType.Authorization, 1);
            root.UpdateCache("token", key, "1", CacheManagerType.Authorization, 1);
            Assert.Equal(NWBCCacheType.GLOBAL, cache.GetCacheEntry(key).type);
            root.UpdateCache(new MemoryStream(new byte[] { 1 }), key, "1", CacheManagerType.Authorization, 1);
            Assert.Equal(NWBCCacheType.GLOBAL, cache.GetCacheEntry(key).type);
        }

        [Fact]
        public async Task TheExtendedTooltipPutsEachFlagOnItsOwnLine()
        {
            var hidden = await _backend.LoggedOn(out _output).Current.FindNode("L_SU53");
            // TOOLTIP_MORE text separates its flags with Environment.NewLine, so "Hidden" starts
            // its own line right after the HomePage flag.
            Assert.Contains("HomePage = false" + Environment.NewLine + "Hidden = TRUE", await hidden.GetTechnicalInfo(TechnicalInfoMode.TOOLTIP_MORE));
        }

        [Fact]
        public void ANullUserMenuAnswerCountsAsNotEmpty()
        {
            bool invalid = false;
            // The cast to object picks the object overload, and invalid is passed by ref.
            Assert.False(HttpRuntimeUtil.IsUserMenuEmpty((object)null, ref invalid));
        }

        /// <summary>Gives its bytes five at a time, then fails as a dropped connection does.</summary>
        private sealed class BrokenStream : MemoryStream
        {
            /// <summary>
            /// The stream holds twenty zero bytes.
            /// </summary>
            public BrokenStream() : base(new byte[20]) { }
            public override int Read(byte[] buffer, int offset, int count)
            {
                // The first Read starts at 0, returns five bytes and moves Position to 5. The next
                // Read then throws.
                if (Position >= 5) throw new IOException("connection reset");
                return base.Read(buffer, offset, Math.Min(count, 5));
            }
        }

        [Fact]
        public void ReadToEndRestoresThePositionAndPassesOnAReadError()
        {
            // ReadToEnd returns all four bytes from the start, although Position was 3, and then
            // sets Position back to 3.
            var stream = new MemoryStream(new byte[] { 1, 2, 3, 4 }) { Position = 3 };
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, HttpRuntimeUtil.ReadToEnd(stream));
            Assert.Equal(3, stream.Position);
            // The read error comes through as an IOException instead of a partial result.
            Assert.Throws<IOException>(() => HttpRuntimeUtil.ReadToEnd(new BrokenStream()));
        }

        [Fact]
        public void SplitStringKeepsAShortSectionWithItsWholeEndSeparator()
        {
            byte[] buffer = System.Text.Encoding.ASCII.GetBytes("<ROLE>Sales</ROLE>");
            // When the buffer holds a single section, the result is that whole section, including
            // its complete end tag.
            Assert.Equal("<ROLE>Sales</ROLE>", HttpRuntimeUtil.SplitString(buffer, "<ROLE>", "</ROLE>"));
        }
    }
}
