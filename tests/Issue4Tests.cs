/*
 * Tests that resolve navigation targets through the logged-on Commands host. A success shows up in
 * host.Events.Navigations as the node where the host is sent. A failure shows up in
 * host.Events.Dialogs as an error dialog. Some tests call HttpConnection methods directly, and one
 * switches the process-wide BackendSimulator on with canned answers and off again in finally.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using com.sap.nw.nwbc.httpruntime.core;
using com.sap.nw.nwbc.httpruntime.simulator;
using com.sap.nw.nwbc.model.api.runtime;
using Example;
using Xunit;

namespace HttpRuntime.Tests
{
    /// <summary>Issue 4: resolve targets and navigate.</summary>
    [Collection("backend")]
    public class Issue4Tests
    {
        private readonly BackendFixture _backend;
        public Issue4Tests(BackendFixture backend) { _backend = backend; }

        [Fact]
        public void TargetIsResolvedAtTheBackendAndTheHostToldWhereToGo()
        {
            Commands host = _backend.LoggedOn(out StringWriter output);
            // Execute is asynchronous, and GetAwaiter().GetResult() blocks until it finishes so
            // the test can stay synchronous.
            host.Execute("navigate SalesOrder.display").GetAwaiter().GetResult();
            var navigation = host.Events.Navigations.Single();
            Assert.Equal("L_VA03", navigation.Node.Id);
            // The client parameter sap-client=100 is joined with & after the transaction parameter
            // that the URL already has.
            Assert.Equal("http://127.0.0.1:" + _backend.Port + "/sap/bc/gui/sap/its/webgui?~transaction=VA03&sap-client=100", navigation.Node.Url);
            Assert.Contains("resolved=True", output.ToString());
        }

        [Fact]
        public void TheClientIsTheFirstParameterOfAUrlWithoutQuery()
        {
            Commands host = _backend.Host(out StringWriter output);
            host.Execute("use ABAP Backend").GetAwaiter().GetResult();
            string url = _backend.Base + "/sap/bc/gui/sap/its/webgui";
            // EnhanceUrl rewrites the string by ref, and because the URL has no query the client
            // is appended with ?.
            host.Current.EnhanceUrl(true, ref url);
            Assert.Equal(_backend.Base + "/sap/bc/gui/sap/its/webgui?sap-client=100", url);
        }

        [Fact]
        public void UnresolvableTargetsEndInTheErrorDialog()
        {
            Commands host = _backend.LoggedOn(out StringWriter output);
            host.Execute("navigate NO_SUCH_TARGET").GetAwaiter().GetResult();
            host.Execute("navigate ls-navigation://NO_SUCH_NODE").GetAwaiter().GetResult();
            // Both failures must end as dialogs, with no navigation and no "error:" line printed.
            Assert.Empty(host.Events.Navigations);
            Assert.Equal(2, host.Events.Dialogs.Count);
            // The second dialog comes from the ls-navigation target and names the node that could
            // not be found.
            Assert.Contains("NO_SUCH_NODE", host.Events.Dialogs[1]);
            Assert.DoesNotContain("error:", output.ToString());
        }

        [Fact]
        public void ObnAnswerCarriesItsPostBodyToTheHost()
        {
            Commands host = _backend.LoggedOn(out StringWriter output);
            host.Execute("obn SAP_ERP SalesOrder create").GetAwaiter().GetResult();
            var navigation = host.Events.Navigations.Single();
            Assert.Equal("L_VA01", navigation.Node.Id);
            Assert.Equal("DOC_TYPE=OR", navigation.Postbody.ToString());
        }

        [Fact]
        public void ObnAnswersWithEmptyElementsAreReadAndTruncatedOnesFail()
        {
            Commands host = _backend.LoggedOn(out StringWriter output);
            // Empty POST_BODY and NAVIGATION_ENTRY elements come before TARGET_URL, so the reader
            // has to step over them to reach the URL.
            const string head = "<asx:abap xmlns:asx=\"http://www.sap.com/abapxml\"><asx:values><RESOLVING_RESULT><POST_BODY/><NAVIGATION_ENTRY/>" +
                "<TARGET_URL>http://127.0.0.1/app</TARGET_URL><REPORT_TYPE>URL</REPORT_TYPE>";
            BackendSimulator.Instance.SimulationType = SimulationType.All;
            BackendSimulator.Instance.UseBackendSimulator = true;
            try
            {
                BackendSimulator.Instance.SetBackendResponseString(SimulationType.All, head + "</RESOLVING_RESULT></asx:values></asx:abap>");
                host.Execute("obn SAP_ERP SalesOrder create").GetAwaiter().GetResult();
                // This answer stops inside a second NAVIGATION_ENTRY and never closes its
                // elements.
                BackendSimulator.Instance.SetBackendResponseString(SimulationType.All, head + "<NAVIGATION_ENTRY><TEXT>App");
                host.Execute("obn SAP_ERP SalesOrder create").GetAwaiter().GetResult();
            }
            finally { BackendSimulator.Instance.UseBackendSimulator = false; }
            // the empty elements leave the target URL to be read; the truncated answer ends in the error dialog
            Assert.Equal("http://127.0.0.1/app", host.Events.Navigations.Single().Node.Url);
            // Only the truncated answer produces a dialog.
            Assert.Single(host.Events.Dialogs);
        }

        [Fact]
        public void LsNavigationTargetIsFoundInTheLoadedTreeWithoutARequest()
        {
            Commands host = _backend.LoggedOn(out StringWriter output);
            // The backend resolves menu leaves only: a folder is found in the local tree or not at all.
            host.Execute("navigate ls-navigation://F_SALES").GetAwaiter().GetResult();
            Assert.Equal("F_SALES", host.Events.Navigations.Single().Node.Id);
        }

        [Fact]
        public async Task ANodeWhoseQueryNamesAnLsNavigationTargetIsNoSpecialNode()
        {
            Commands host = _backend.LoggedOn(out StringWriter output);
            // The ls-navigation text appears only inside the query of an ordinary URL, and Resolve
            // returns null for such a node.
            var node = new MutableNode(null, "Orders", "Z_ORDERS", "/sap/x?target=ls-navigation://F_SALES", CanvasAppType.UNKNOWN);
            Assert.Null(await ((HttpConnection)host.Current).Resolve(new NavigationContext(node)));
        }
    }
}
