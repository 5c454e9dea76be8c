/*
 * Tests for type-ahead search, associated items and backend themes, all driven through the
 * logged-on Commands host. The Found helper clears the shared writer before each command, so every
 * call returns only the hits of that one search. Some tests read or replace static state, namely
 * TransactionWebservice.LastQuery and ThemeManager.CurrentInstance.
 */
using System.IO;
using System.Linq;
using System.Threading;
using com.sap.nw.nwbc.httpruntime.core;
using com.sap.nw.nwbc.httpruntime.search;
using com.sap.nw.nwbc.httpruntime.services;
using com.sap.nw.nwbc.model.api;
using com.sap.nw.nwbc.model.api.runtime.search;
using com.sap.nw.nwbc.uiutil.implementation;
using Example;
using Xunit;

namespace HttpRuntime.Tests
{
    /// <summary>Issue 5: type-ahead search, associated items, backend themes.</summary>
    [Collection("backend")]
    public class Issue5Tests
    {
        private readonly BackendFixture _backend;
        public Issue5Tests(BackendFixture backend) { _backend = backend; }

        private static string[] Found(Commands host, StringWriter output, string command)
        {
            output.GetStringBuilder().Clear();
            host.Execute(command).GetAwaiter().GetResult();
            // Each "found" line yields its second space-separated word, so "found TR:VA03 'Display
            // Sales Order (VA03)'" gives "TR:VA03".
            return output.ToString().Split('\n').Where(l => l.StartsWith("found ")).Select(l => l.Split(' ')[1]).ToArray();
        }

        [Fact]
        public void SearchFindsTransactionsAndApps()
        {
            Commands host = _backend.LoggedOn(out StringWriter output);
            host.Execute("search order").GetAwaiter().GetResult();
            Assert.Contains("found TR:VA03 'Display Sales Order (VA03)'", output.ToString());
            Assert.Contains("found QL:OPEN_SALES_ORDERS 'Open Sales Orders (OPEN_SALES_ORDERS)'", output.ToString());
        }

        [Fact]
        public void SearchCategoryMenuGivesTheVisibleSearchProviders()
        {
            Commands host = _backend.LoggedOn(out StringWriter output, "BOB secret2");
            var providers = ((HttpConnection)host.Current).GetSearchProviders().GetAwaiter().GetResult();
            var provider = (UrlSearchProvider)providers.Single();
            Assert.Equal("Sales Order Search", provider.DisplayName);
            Assert.EndsWith("/sap/es/search?q={0}", provider.UrlTemplate);
        }

        [Fact]
        public void OneCharacterSendsNothingAndAnExtendedQueryIsAnsweredFromTheLastResult()
        {
            Commands host = _backend.LoggedOn(out StringWriter output);
            // A single character sends no request and gives no hits.
            Assert.Empty(Found(host, output, "search v"));
            Assert.Equal(new[] { "TR:VA01", "TR:VA02", "TR:VA03", "TR:VA05" }, Found(host, output, "search va0"));
            // The backend would send VA01 alone; the last result is given again for the host to narrow.
            Assert.Equal(4, Found(host, output, "search va01").Length);
        }

        [Fact]
        public void MoreHitsThanSentAreNotReusedForAnExtendedQuery()
        {
            Commands host = _backend.LoggedOn(out StringWriter output);
            // The search "va" shows five hits while HasMoreItems says the backend holds more. So
            // "va1" is sent to the backend again and returns TR:VA11, which is not among the five.
            Assert.Equal(5, Found(host, output, "search va").Length);
            Assert.True(TransactionWebservice.LastQuery.HasMoreItems);
            Assert.Equal(new[] { "TR:VA11" }, Found(host, output, "search va1"));
        }

        [Fact]
        public void AssociatedItemsComeFromTheServiceWithoutTheHiddenOnes()
        {
            Commands host = _backend.LoggedOn(out StringWriter output);
            host.Execute("associated L_VA01").GetAwaiter().GetResult();
            host.Execute("associated L_VA02").GetAwaiter().GetResult();
            // Only lines that start with "L_" are taken, and from each one the first word, which
            // is the node id.
            string[] lines = output.ToString().Split('\n').Where(l => l.StartsWith("L_")).Select(l => l.Split(' ')[0]).ToArray();
            // L_VA01 gives L_VA03 and L_ORDERS_WDA, and L_VA02 gives L_VA03, with no hidden entry
            // among them.
            Assert.Equal(new[] { "L_VA03", "L_ORDERS_WDA", "L_VA03" }, lines);
        }

        [Fact]
        public void AssociatedItemsAreCachedPerQueryFieldAndConnection()
        {
            Commands host = _backend.LoggedOn(out StringWriter output);
            host.Execute("associated L_VA03").GetAwaiter().GetResult();
            Assert.Contains("L_VA01 'Create Sales Order'", output.ToString());
            // The same value as a role is another query: a role alone matches no menu entry.
            var byRole = new SearchParams { Service = host.Current.GetSysParamValue(SystemInfoParamT.AssociatedAppsService), Role = "L_VA03", Expand = true, Connection = host.Current };
            Assert.Empty(AssociatedWebservice.GetAssociated(byRole, default(CancellationToken)).GetAwaiter().GetResult());
            // The same node on another connection, whose user has no roles.
            output.GetStringBuilder().Clear();
            // A second connection to the same backend is added and CAROL logs on to it. The lookup
            // must not be served from the first connection's cached result.
            foreach (string command in new[] { "add Second CLASSIC " + _backend.Base + "/sap/bc/nwbc/", "use Second", "logon CAROL empty3", "associated L_VA03" })
                host.Execute(command).GetAwaiter().GetResult();
            Assert.DoesNotContain("L_VA01", output.ToString());
        }

        [Fact]
        public void AssociatedItemsOfAFailedRequestAreFetchedAgain()
        {
            Commands host = _backend.LoggedOn(out StringWriter output);
            host.Current.Shutdown(); // the backend session ends, the system information stays
            host.Execute("wait 500").GetAwaiter().GetResult(); // the logoff answer, sent in the background, expires the session cookies: let it land before the next logon
            // The request fails while the session is ended, so nothing is listed.
            host.Execute("associated L_ORDERS_WDA").GetAwaiter().GetResult();
            Assert.DoesNotContain("L_VA03", output.ToString());
            host.Execute("logon").GetAwaiter().GetResult();
            host.Execute("associated L_ORDERS_WDA").GetAwaiter().GetResult();
            // After logging on again the items appear, so the failed result was not kept in the
            // cache.
            Assert.Contains("L_VA03 'Display Sales Order'", output.ToString());
        }

        [Fact]
        public void TheUsersBackendThemeIsLoadedAfterLogon()
        {
            // A fresh ThemeManager keeps themes loaded by earlier tests from counting here.
            ThemeManager.CurrentInstance = new ThemeManager();
            Commands host = _backend.LoggedOn(out StringWriter output, "BOB secret2");
            host.Execute("themes").GetAwaiter().GetResult();
            // BOB's own theme, not the first of the backend's list (Belize)
            Assert.Contains("backend theme available=True css=/* shellDesktop.css, theme zcorp_dark (Corporate Dark) */", output.ToString());
        }
    }
}
