/*
 * Tests portal connections, partly end to end against the shared backend through the "Portal"
 * connection and partly by calling the portal parsers and SOAP request builders directly with
 * literal XML. The end-to-end tests log on, look nodes up by their PCD id below roles/sales, and
 * compare names, counts and URLs with what the backend serves. The request tests parse the built
 * SOAP body back with XDocument and check that values containing '&', '=' or '?' arrive unchanged
 * in the right element.
 */
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using com.sap.nw.nwbc.csruntime.implementation.navigation.portal;
using com.sap.nw.nwbc.httpruntime.navigation.core;
using com.sap.nw.nwbc.httpruntime.navigation.portal;
using com.sap.nw.nwbc.httpruntime.navigation.portal.configuration;
using com.sap.nw.nwbc.httpruntime.navigation.portal.parser;
using com.sap.nw.nwbc.httpruntime.util;
using com.sap.nw.nwbc.model.api.runtime;
using Example;
using Xunit;

namespace HttpRuntime.Tests
{
    /// <summary>Issue 10: portal connections.</summary>
    [Collection("backend")]
    public class Issue10Tests
    {
        private readonly BackendFixture _backend;
        public Issue10Tests(BackendFixture backend) { _backend = backend; }

        /// <summary>
        /// Prefixes the id with "pcd:portal_content/roles/sales", so "/orders" looks up
        /// "pcd:portal_content/roles/sales/orders", and blocks on the async lookup.
        /// </summary>
        private static Node Find(Commands host, string id) { return host.Current.FindNode("pcd:portal_content/roles/sales" + id).GetAwaiter().GetResult(); }

        [Fact]
        public void PortalLogonGivesItsTreeWithFolderLeafInvisibleNodeAndLinks()
        {
            Commands host = _backend.LoggedOn(out StringWriter output, "ALICE welcome1", "Portal");
            Assert.Equal(ConnectionState.Online, host.Current.Status.State);
            // The tree has exactly one root node, shown as "Sales".
            Assert.Equal(new[] { "Sales" }, host.Current.GetNavigationTree().GetAwaiter().GetResult().Select(n => n.DisplayName));

            Node folder = Find(host, "/orders"), leaf = Find(host, "/orders/create");
            Assert.Equal(CanvasAppType.Category, folder.CanvAppType);
            // The count is whatever GetChildren returns for the folder; the hidden_admin node is
            // looked up separately by id and checked for IsHidden.
            Assert.Equal(4, folder.GetChildren().GetAwaiter().GetResult().Count);
            Assert.Equal(_backend.Base + "/irj/portal?NavigationTarget=ROLES%3A%2F%2Fportal_content%2Froles%2Fsales%2Forders%2Fcreate", leaf.Url);
            Assert.True(Find(host, "/orders/hidden_admin").IsHidden);
            Assert.False(leaf.IsHidden);

            var links = leaf.GetLinks().GetAwaiter().GetResult();
            Assert.Equal(new[] { "Display Sales Order", "Sales Help" }, links.Select(l => l.DisplayName));
            // A link to another portal node gets the same encoded NavigationTarget form, while the
            // external help link at 632 keeps its URL as given.
            Assert.EndsWith("NavigationTarget=ROLES%3A%2F%2Fportal_content%2Froles%2Fsales%2Forders%2Fdisplay", links[0].Url);
            Assert.Equal("https://help.example.com/sales", links[1].Url);
        }

        [Fact]
        public void UrlPrefixAnswerWithoutItsElementGivesEmptyPrefix()
        {
            // {0} is the content of the response element: an empty string gives a response with no
            // navigationPrefixMode0 element, which must parse to "".
            const string answer = "<soap-env:Envelope xmlns:soap-env=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap-env:Body>" +
                "<ns1:getNavigationURLPrefixResponse xmlns:ns1=\"urn:x\">{0}</ns1:getNavigationURLPrefixResponse></soap-env:Body></soap-env:Envelope>";
            Assert.Equal("", PortalNavigationWSParser.ParseNavigationUrlPrefixResponse(string.Format(answer, "")));
            Assert.Equal("/irj/portal?NavigationTarget=", PortalNavigationWSParser.ParseNavigationUrlPrefixResponse(
                string.Format(answer, "<navigationPrefixMode0>/irj/portal?NavigationTarget=</navigationPrefixMode0>")));
        }

        [Fact]
        public void SelfClosingRootNodesGiveAnEmptyTreeVersionDataIsReadFromItemsAndBrokenVersionDataGivesNoConfiguration()
        {
            // A self-closing rootNodes element gives an empty list, while the sibling
            // cacheLifeTime is still read, as the string "3600".
            PortalNavigationTree tree = PortalNavigationWSParser.ParseNavigationTree("<Response><navigationTree><rootNodes/><cacheLifeTime>3600</cacheLifeTime></navigationTree></Response>");
            Assert.Empty(tree.RootNodes);
            Assert.Equal("3600", tree.CacheLifeTime);
            // The closing tag </valu> does not match <value>, so the document is not well-formed
            // and Parse is expected to give null instead of a partial configuration.
            Assert.Null(PortalConfigurationWSParser.Parse("<getInitialDataResponse><versionData><entries><EnvEntry><key>a</key><value>b</valu></EnvEntry></entries></versionData><lang>en</lang></getInitialDataResponse>"));
            // Entries written as item elements are read into the versionData dictionary, here key
            // "a" to value "b".
            Assert.Equal("b", PortalConfigurationWSParser.Parse("<getInitialDataResponse><versionData><item><key>a</key><value>b</value></item></versionData><lang>en</lang></getInitialDataResponse>").versionData["a"]);
            // An empty versionData element must not stop the language from being read.
            Assert.Equal("en", PortalConfigurationWSParser.Parse("<getInitialDataResponse><versionData/><lang>en</lang></getInitialDataResponse>").language);
            Assert.EndsWith("type = 1", new PortalNavigationLink { Id = "ext_help", ShowType = 1 }.ToString());
        }

        /// <summary>
        /// Returns the text of the last element, in document order, whose local name matches, so
        /// namespace prefixes of the SOAP body do not matter.
        /// </summary>
        private static string Value(string soap, string name) { return XDocument.Parse(soap).Descendants().Last(e => e.Name.LocalName == name).Value; }

        [Fact]
        public void PortalRequestsCarryValuesWithMarkupParametersWithEqualsAndThePreviousTarget()
        {
            Commands host = _backend.LoggedOn(out StringWriter output, "ALICE welcome1", "Portal");
            host.Execute("session pcd:portal_content/roles/sales/orders/create").GetAwaiter().GetResult();
            // The OBN target holds '&' and '=' in its parts; the session passed in is the last one
            // in host.Sessions after the session command.
            var obn = HttpRuntimeUtil.CreateNavRequestData(null, "OBN://BOTechnicalName=Sales&Order/BOSystemAlias=SAP_ERP/Operation=display", null, EpcmNavMode.Inplace, null, null, null, null, null, host.Sessions.Values.Last());
            string body = RequestHelper.GetSelectedPathTreeRequest(obn, "pcd:portal_content/roles/sales/orders/create", null, "750");
            // Reading the value back through XDocument shows the '&' was escaped in the markup and
            // kept whole.
            Assert.Equal("OBN://BOTechnicalName=Sales&Order/BOSystemAlias=SAP_ERP/Operation=display", Value(body, "targetNodeId"));
            Assert.Equal("pcd:portal_content/roles/sales/orders/create", Value(body, "value")); // the previous navigation target
            // The target carries a parameter after '?', and its value itself contains '='.
            var target = new NavTargetResolvingRequest("pcd:portal_content/roles/sales/a&b?DOC=a=b", LsapiNavMode.DEFAULT, null, null, null, null, null, null, null, null, null, null, null);
            body = RequestHelper.GetSelectedPathTreeRequest(target, null, target.TargetWithoutParameters, "750");
            // Only the part before '?' becomes targetNodeId, '&' included.
            Assert.Equal("pcd:portal_content/roles/sales/a&b", Value(body, "targetNodeId"));
            // The parameter value keeps everything after the first '=' of "DOC=a=b", giving "a=b".
            Assert.Equal("a=b", Value(body, "value"));
            // Both with and without an operation, the object name containing '&' reaches the
            // ObjectName element unchanged.
            Assert.Equal("Sales&Order", Value(RequestHelper.GetDefaultTfoRequest("SAP_ERP", "Sales&Order", null, "display", "", "en"), "ObjectName"));
            Assert.Equal("Sales&Order", Value(RequestHelper.GetDefaultTfoRequest("SAP_ERP", "Sales&Order", null, null, "", "en"), "ObjectName"));
        }

        [Fact]
        public void ObjectBasedNavigationGoesToThePortalTarget()
        {
            Commands host = _backend.LoggedOn(out StringWriter output, "ALICE welcome1", "Portal");
            host.Execute("obn SAP_ERP SalesOrder display").GetAwaiter().GetResult();
            // Polls at most 100 times every 50 ms, about five seconds, until a navigation is
            // recorded; Single then also asserts that exactly one took place.
            for (int i = 0; i < 100 && host.Events.Navigations.Count == 0; i++) Thread.Sleep(50); // the page's call resolves in the background
            NavigationContext navigation = host.Events.Navigations.Single();
            Assert.Equal("pcd:portal_content/roles/sales/orders/display", navigation.Node.Id);
            Assert.EndsWith("NavigationTarget=ROLES%3A%2F%2Fportal_content%2Froles%2Fsales%2Forders%2Fdisplay", navigation.Node.Url);
        }
    }
}
