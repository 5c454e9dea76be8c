/*
 * Exercises the JSON bridge that pages use to reach window.external. Each test opens a session
 * through the shared backend fixture and calls host.Proxy.jsProxyHandler with a session id, a
 * proxy name, a method name and a JSON argument array. It then checks either the returned string
 * or the text the host wrote to the captured StringWriter. Callbacks, host events and navigations
 * appear as lines in that output, so assertions search it by substring. Results that may be
 * written after the call returns are polled with WaitFor. The "backend" collection makes xUnit run
 * these tests one after another on the same fixture.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using com.sap.nw.nwbc.httpruntime.session;
using com.sap.nw.nwbc.httpruntime.util;
using com.sap.nw.nwbc.httpruntime.windowexternal.chrome;
using com.sap.nw.nwbc.httpruntime.windowexternal.implementation;
using com.sap.nw.nwbc.model.api.runtime;
using Example;
using Xunit;

namespace HttpRuntime.Tests
{
    /// <summary>Issue 7: the pages' window.external through the JSON proxy (ExternalJsProxy.jsProxyHandler).</summary>
    [Collection("backend")]
    public class Issue7Tests
    {
        /// <summary>
        /// Fixture supplied by xUnit for the "backend" collection; every test gets its host from it
        /// through LoggedOn.
        /// </summary>
        private readonly BackendFixture _backend;
        public Issue7Tests(BackendFixture backend) { _backend = backend; }

        /// <summary>A host logged on as ALICE with session 1 open on L_VA01 (the command's output: "session N").</summary>
        private Commands Session(out StringWriter output, out string id)
        {
            // LoggedOn also hands back the writer the host prints to, which the assertions read.
            Commands host = _backend.LoggedOn(out output);
            host.Execute("session L_VA01").GetAwaiter().GetResult();
            // Relies on the session just opened being enumerated last among the keys of Sessions.
            id = host.Sessions.Keys.Last();
            return host;
        }

        /// <summary>
        /// Casts the handler's result to string; a null result stays null, and any non-string
        /// result throws InvalidCastException.
        /// </summary>
        private static string Js(Commands host, string id, string proxy, string method, string json)
        {
            return (string)host.Proxy.jsProxyHandler(id, proxy, method, json);
        }

        private static void WaitFor(StringWriter output, string text)
        {
            // Polls every 20 ms for at most 5 seconds; the final Assert.Contains turns a timeout
            // into a failure that shows the whole output.
            var clock = Stopwatch.StartNew();
            while (!output.ToString().Contains(text) && clock.ElapsedMilliseconds < 5000) Thread.Sleep(20);
            Assert.Contains(text, output.ToString());
        }

        [Fact]
        public void EpcmEventReachesTheSubscribersCallback()
        {
            Commands host = Session(out StringWriter output, out string id);
            // subscribeEvent answers with the subscription handle as a JSON string, here
            // "urn:a$$evt#0".
            Assert.Equal("\"urn:a$$evt#0\"", Js(host, id, "JsProxyEpcm", "subscribeEvent", "[\"urn:a\",\"evt\",\"onEvt\",\"g1\",null]"));
            Js(host, id, "JsProxyEpcm", "raiseEvent", "[\"urn:a\",\"evt\",\"4711\",null,null,null]");
            // Same namespace but another event name; the negative check below shows that it does
            // not reach onEvt.
            Js(host, id, "JsProxyEpcm", "raiseEvent", "[\"urn:a\",\"other\",\"4712\",null,null,null]");
            // The callback gets the subscriber's extra argument g1 and the event printed as
            // namespace::name followed by its data.
            Assert.Contains("[page] onEvt(g1, EpcmEvent urn:a::evt 4711)", output.ToString());
            Assert.DoesNotContain("4712", output.ToString());
        }

        [Fact]
        public void ChildToParentsEventReachesTheOpenersSubscribers()
        {
            Commands host = Session(out StringWriter output, out string opener);
            host.Execute("session L_VA03 " + opener).GetAwaiter().GetResult(); // opened by the first window
            // The child session is again taken as the last key.
            string child = host.Sessions.Keys.Last();
            Js(host, opener, "JsProxyEpcm", "subscribeEvent", "[\"urn:s\",\"changed\",\"onChanged\",\"g\",null]");
            // The child raises the childToParents event with the real target packed as
            // "namespace&name" in the name argument; it reaches the opener's subscriber for urn:s
            // changed.
            Js(host, child, "JsProxyEpcm", "raiseEvent", "[\"urn:com.sapportals.portal:childToParents\",\"urn:s&changed\",\"4711\",null,null,null]");
            Assert.Contains("[page] onChanged(g, EpcmEvent urn:s::changed 4711)", output.ToString());
        }

        [Fact]
        public void EpcmNavigationEndsInTheHostsOnNavigate()
        {
            Commands host = Session(out StringWriter output, out string id);
            // doNavigate answers "true" at once; SalesOrder.display ends in L_VA03 and the eighth
            // argument becomes the post body seen in the host's navigation line.
            Assert.Equal("true", Js(host, id, "JsProxyEpcm", "doNavigate", "[\"SalesOrder.display\",null,null,null,null,null,null,\"DOC_TYPE=TA\"]"));
            WaitFor(output, "mode=Current postbody=DOC_TYPE=TA node=L_VA03");
            // Object-based navigation names system, object type and operation instead of a target;
            // Customer display ends in L_XD03.
            Assert.Equal("true", Js(host, id, "JsProxyEpcm", "doObjBasedNavigate", "[\"SAP_ERP\",\"Customer\",null,\"display\",null,null]"));
            WaitFor(output, "node=L_XD03");
        }

        [Fact]
        public void AHandlerSubscribingWhileItsEventIsRaisedLetsTheLaterSubscribersHearIt()
        {
            Commands host = _backend.LoggedOn(out StringWriter output);
            // Creates the session directly so its ScriptExecutor can be replaced; its
            // window.external is then registered with the proxy by hand.
            var page = (SapSession)host.Current.CreateSession(host.Current.FindNode("L_VA01").GetAwaiter().GetResult());
            string id = page.Id.ToString(), heard = "";
            // Records each called function name; while onFirst runs, it subscribes onLate to the
            // event being delivered.
            page.ScriptExecutor = (function, guiId, args) =>
            {
                heard += function + " ";
                if ("onFirst".Equals(function)) Js(host, id, "JsProxyEpcm", "subscribeEvent", "[\"urn:a\",\"evt\",\"onLate\",\"g\",null]");
                return null;
            };
            host.Proxy.AddWindowExternal((WindowExternalAbstract)page.WindowExternal);
            Js(host, id, "JsProxyEpcm", "subscribeEvent", "[\"urn:a\",\"evt\",\"onFirst\",\"g\",null]");
            Js(host, id, "JsProxyEpcm", "subscribeEvent", "[\"urn:a\",\"evt\",\"onSecond\",\"g\",null]");
            Js(host, id, "JsProxyEpcm", "raiseEvent", "[\"urn:a\",\"evt\",\"x\",null,null,null]");
            // onSecond, subscribed before delivery, is still called after the list changed, and
            // onLate, added during delivery, does not hear this event.
            Assert.Equal("onFirst onSecond ", heard);
        }

        [Fact]
        public void LShapeApiTitleDirtyAndRelativeNavigation()
        {
            Commands host = Session(out StringWriter output, out string id);
            // setCanvasTitle reaches the host as EvTitleChanged with the session id and the title.
            Js(host, id, "JsProxyLsApi", "setCanvasTitle", "[\"Order 4711\"]");
            Assert.Contains("[host] EvTitleChanged " + id + " Order 4711", output.ToString());
            Js(host, id, "JsProxyLsApi", "setDirty", "[]");
            // isDirty answers with the flag set by setDirty, and the session object reports the
            // same state.
            Assert.Equal("true", Js(host, id, "JsProxyLsApi", "isDirty", "[]"));
            Assert.True(host.Sessions[id].IsDirty());
            // one level up from L_VA01 is F_SALES; its child whose URL contains VA03
            Js(host, id, "JsProxyLsApi", "doRelativeNavigateEPCM", "[\"L_VA01\",1,\"VA03\",null,null,null,null,null,\"Display\",null,null]");
            // Arguments: start node L_VA01, one level up, path VA03 and title Display; the
            // navigation is reported with mode New.
            WaitFor(output, "title=Display mode=New postbody= node=L_VA03");
        }

        [Fact]
        public void RelativeNavigationFollowsThePathNameByNameAndStopsAtTheTop()
        {
            Commands host = Session(out StringWriter output, out string id);
            // below F_SALES: L_VA03, then its child with VA01 in its URL; there is none, so the server resolves it
            Js(host, id, "JsProxyLsApi", "doRelativeNavigateEPCM", "[\"L_VA01\",1,\"VA03/VA01\",null,null,null,null,null,\"Path\",null,null]");
            // Unresolved locally, the request carries the level count and path list as query
            // parameters, with the slash encoded as %2F.
            WaitFor(output, "?RelativeLevelsup=1&RelativePathlist=VA03%2FVA01");
            // more levels up than L_VA01 has: the server resolves it too
            Js(host, id, "JsProxyLsApi", "doRelativeNavigateEPCM", "[\"L_VA01\",9,null,null,null,null,null,null,\"Far\",null,null]");
            // Without a path the query still starts with RelativeLevelsup=9 and more parameters
            // follow.
            WaitFor(output, "?RelativeLevelsup=9&");
        }

        [Fact]
        public void NodeJsonEscapesQuotesAndBackslashesOnce()
        {
            // The display name holds quotes and the URL a backslash, the two characters JSON has
            // to escape.
            var node = new JsNode("N1", "Say \"hi\"", "http://h/a\\b", 0, null, null);
            // ConvertObjectToJson is non-public and static, so it is invoked through reflection
            // with a null target.
            var json = (string)typeof(JsonConverter).GetMethod("ConvertObjectToJson", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { node });
            // Each quote must appear as backslash-quote exactly once; escaping twice would produce
            // a different string.
            Assert.Contains("\"_displayName\":\"Say \\\"hi\\\"\"", json);
            // The single backslash of a\b must appear as two backslashes.
            Assert.Contains("\"_url\":\"http://h/a\\\\b\"", json);
        }

        [Fact]
        public void InternalApiSessionTabKeepsTheWindowModeAndTheMenuTreeHasFolders()
        {
            Commands host = Session(out StringWriter output, out string id);
            // Intapi returns JSON that includes the calling session's id as sessionID.
            Assert.Contains("\"sessionID\":\"" + id + "\"", Js(host, id, "JsProxyExternal", "Intapi", "[]"));
            // The last argument is 0 and the resulting navigation is reported with mode=Current.
            host.Execute("intapi " + id + " openSessionTab [\"Orders\",\"SalesOrder.display\",null,0]").GetAwaiter().GetResult();
            WaitFor(output, "mode=Current postbody= node=L_VA03");
            host.Execute("intapi " + id + " getMenuTree [null,\"onMenus\",null]").GetAwaiter().GetResult();
            // The menu tree comes back as script filling a menus map; its single quotes appear
            // backslash-escaped in the output, and the folder F_SALES has an empty URL.
            WaitFor(output, "menus[\\'F_SALES\\']={OBJECT_ID:\\'F_SALES\\',TEXT:\\'Sales\\',URL:\\'\\'");
        }

        [Fact]
        public void ShellApiTreeWithFoldersAndTransactionWithOptions()
        {
            Commands host = Session(out StringWriter output, out string id);
            // Tree and children results arrive through invokeCallBack with the callback name and a
            // JSON string whose quotes are escaped inside the script.
            Js(host, id, "JsProxyShellApi", "getNavigationTree", "[\"onTree\",null]");
            WaitFor(output, "invokeCallBack('onTree'");
            Assert.Contains("{\\\"_id\\\":\\\"F_SALES\\\"", output.ToString());
            Js(host, id, "JsProxyNode", "getChildren", "[\"F_SALES\",\"onChildren\",null]");
            WaitFor(output, "invokeCallBack('onChildren', '[{\\\"_id\\\":\\\"L_VA01\\\"");
            // startTransaction takes the transaction code with its parameters plus an options
            // object; client 200 becomes sap-client and VBELN=4711 shows up in the navigation
            // line.
            Js(host, id, "JsProxyShellApi", "startTransaction", "[\"VA02 VBELN=4711\",{\"windowMode\":1,\"client\":\"200\"}]");
            WaitFor(output, "~transaction=VA02&sap-client=200");
            Assert.Contains("VBELN=4711 title=", output.ToString());
            // getNodeById returns the node's JSON directly instead of through a callback.
            Assert.Contains("\"_displayName\":\"Create Sales Order\"", Js(host, id, "JsProxyShellApi", "getNodeById", "[\"L_VA01\"]"));
            Js(host, id, "JsProxyShellApi", "getFavorites", "[\"onFavorites\",null]");
            WaitFor(output, "invokeCallBack('onFavorites', '[{\\\"_id\\\":\\\"FAV_VA01\\\"");
        }

        [Fact]
        public void ReliableSubscriptionReplaysTheLastEvent()
        {
            Commands host = Session(out StringWriter output, out string id);
            // Both events are raised before anyone subscribes.
            Js(host, id, "JsProxyEpcm", "raiseEvent", "[\"urn:a\",\"evt\",\"first\",null,null,null]");
            Js(host, id, "JsProxyEpcm", "raiseEvent", "[\"urn:a\",\"evt\",\"last\",null,null,null]");
            // The reliable subscription replays the last event for that namespace and name, so
            // onLate gets "last" and never "first".
            Js(host, id, "JsProxyEpcm", "subscribeEventReliable", "[\"urn:a\",\"evt\",\"onLate\",\"g\",null]");
            // An event that was never raised gives nothing to replay.
            Js(host, id, "JsProxyEpcm", "subscribeEventReliable", "[\"urn:a\",\"never\",\"onNever\",\"g\",null]");
            Assert.Contains("[page] onLate(g, EpcmEvent urn:a::evt last)", output.ToString());
            Assert.DoesNotContain("first", output.ToString());
            Assert.DoesNotContain("onNever", output.ToString());
        }

        [Fact]
        public void UnsubscribingANamespaceRemovesAllItsEventsOnly()
        {
            Commands host = Session(out StringWriter output, out string id);
            Js(host, id, "JsProxyEpcm", "subscribeEvent", "[\"urn:a\",\"one\",\"onOne\",\"g\",null]");
            Js(host, id, "JsProxyEpcm", "subscribeEvent", "[\"urn:a\",\"two\",\"onTwo\",\"g\",null]");
            Js(host, id, "JsProxyEpcm", "subscribeEvent", "[\"urn:b\",\"one\",\"onB\",\"g\",null]");
            // A null event name removes every subscription of urn:a while the one on urn:b stays.
            Js(host, id, "JsProxyEpcm", "unsubscribeEvent", "[\"urn:a\",null,null]");
            foreach (string ev in new[] { "[\"urn:a\",\"one\"", "[\"urn:a\",\"two\"", "[\"urn:b\",\"one\"" })
                Js(host, id, "JsProxyEpcm", "raiseEvent", ev + ",\"x\",null,null,null]");
            Assert.DoesNotContain("onOne", output.ToString());
            Assert.DoesNotContain("onTwo", output.ToString());
            Assert.Contains("[page] onB(g, EpcmEvent urn:b::one x)", output.ToString());
        }

        [Fact]
        public void GetGlobalDirtyReportsADirtyPageAndAParticipantAnsweringTheInquiry()
        {
            Commands host = Session(out StringWriter output, out string id);
            // Answers "false" while the page is clean.
            Assert.Equal("false", Js(host, id, "JsProxyEpcm", "getGlobalDirty", "[]"));
            // setDirty with true marks this session dirty, which the session object also reports.
            Js(host, id, "JsProxyEpcm", "setDirty", "[true]");
            Assert.Equal("true", Js(host, id, "JsProxyEpcm", "getGlobalDirty", "[]"));
            Assert.True(host.Sessions[id].IsDirty());

            // a clean page whose participant (a work-protect inquiry subscriber) answers "dirty"
            var other = (SapSession)host.Current.CreateSession(host.Current.FindNode("L_VA03").GetAwaiter().GetResult());
            // The executor answers true only for onInquiry, the callback subscribed to the
            // workprotect inquiryProtection event below.
            other.ScriptExecutor = (function, guiId, args) => "onInquiry".Equals(function) ? (object)true : null;
            host.Proxy.AddWindowExternal((WindowExternalAbstract)other.WindowExternal);
            string otherId = other.Id.ToString();
            Js(host, otherId, "JsProxyEpcm", "subscribeEvent", "[\"urn:com.sapportals.portal:workprotect\",\"inquiryProtection\",\"onInquiry\",\"g\",null]");
            Assert.Equal("true", Js(host, otherId, "JsProxyEpcm", "getGlobalDirty", "[]"));
        }

        [Fact]
        public void GetShellApiOnceASecondTimeGivesNothing()
        {
            Commands host = Session(out StringWriter output, out string id);
            // The first call returns an empty JSON object and the second an empty string.
            Assert.Equal("{}", Js(host, id, "JsProxyExternal", "getShellApiOnce", "[]"));
            Assert.Equal("", Js(host, id, "JsProxyExternal", "getShellApiOnce", "[]"));
        }

        [Fact]
        public void AnUnknownProxyNameCallsNothing()
        {
            Commands host = Session(out StringWriter output, out string id);
            // An unknown proxy name yields null instead of throwing, and a valid call on the same
            // session still works afterwards.
            Assert.Null(host.Proxy.jsProxyHandler(id, "JsProxyNoSuchThing", "getVersion", "[]"));
            Assert.Equal("1", Js(host, id, "JsProxyShellApi", "getVersion", "[]"));
        }

        [Fact]
        public void AnUnfinishedEpcmMethodNamesThePageInItsErrorMessage()
        {
            Commands host = Session(out StringWriter output, out string id);
            // Reaches the object behind the session's window.external through its epcm field; the
            // casts throw if the session or its members are of other types.
            var epcm = (EpcmApi)((HttpRuntimeWindowExternal)((SapSession)host.Sessions[id]).WindowExternal).epcm;
            // getLevel throws HttpRuntimeTodoException whose message contains the page's
            // transaction part of the URL.
            Assert.Contains("~transaction=VA01", Assert.Throws<HttpRuntimeTodoException>(() => epcm.getLevel()).Message);
        }
    }
}
