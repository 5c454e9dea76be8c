/*
 * Checks side panel sessions beside a main session. A helper opens a main session on L_VA01, adds
 * the L_FACTSHEET side panel with the sidepanel command and reads both ids back from the printed
 * output. The tests route events both ways between the two pages through JsProxyEpcm, and detach
 * and reattach the panel's data context. A last test loads a menu tree into the backend simulator
 * to see which node a side panel folder resolves to.
 */
using System;
using System.IO;
using com.sap.nw.nwbc.extension_api.datacontext;
using com.sap.nw.nwbc.httpruntime.simulator;
using com.sap.nw.nwbc.httpruntime.windowexternal.implementation;
using com.sap.nw.nwbc.model.api.datacontext;
using com.sap.nw.nwbc.model.api.runtime;
using Example;
using Xunit;

namespace HttpRuntime.Tests
{
    /// <summary>Issue 8: side panel sessions beside a main session.</summary>
    [Collection("backend")]
    public class Issue8Tests
    {
        private readonly BackendFixture _backend;
        public Issue8Tests(BackendFixture backend) { _backend = backend; }

        /// <summary>Main session on L_VA01 and its side panel L_FACTSHEET (F_SALES's side panel in the backend's menu).</summary>
        private Commands MainAndSidePanel(out StringWriter output, out string main, out string side)
        {
            Commands host = _backend.LoggedOn(out output);
            host.Execute("session L_VA01").GetAwaiter().GetResult();
            // The session command prints "session <id>"; the id is the text after the last
            // "session " (8 characters), trimmed of the line break.
            main = output.ToString().Substring(output.ToString().LastIndexOf("session ") + 8).Trim();
            host.Execute("sidepanel " + main + " L_FACTSHEET").GetAwaiter().GetResult();
            // Same for "sidepanel " (10 characters).
            side = output.ToString().Substring(output.ToString().LastIndexOf("sidepanel ") + 10).Trim();
            return host;
        }

        /// <summary>
        /// Always targets JsProxyEpcm and discards the handler's return value.
        /// </summary>
        private static void Js(Commands host, string id, string method, string json)
        {
            host.Proxy.jsProxyHandler(id, "JsProxyEpcm", method, json);
        }

        [Fact]
        public void EventsGoFromTheSidePanelToTheMainPageAndBack()
        {
            Commands host = MainAndSidePanel(out StringWriter output, out string main, out string side);
            // The side id must belong to a SidePanelSession, not an ordinary session.
            Assert.IsType<SidePanelSession>(host.Sessions[side]);
            Js(host, main, "subscribeEvent", "[\"urn:s\",\"order\",\"onMainOrder\",\"g\",null]");
            Js(host, side, "subscribeEvent", "[\"urn:s\",\"customer\",\"onSideCustomer\",\"sp\",null]");
            // The panel raises the event the main page listens to and the main page the one the
            // panel listens to; each callback gets its own extra argument, g or sp.
            Js(host, side, "raiseEvent", "[\"urn:s\",\"order\",\"4711\",null,null,null]");
            Js(host, main, "raiseEvent", "[\"urn:s\",\"customer\",\"C100\",null,null,null]");
            Assert.Contains("[page] onMainOrder(g, EpcmEvent urn:s::order 4711)", output.ToString());
            Assert.Contains("[page] onSideCustomer(sp, EpcmEvent urn:s::customer C100)", output.ToString());
        }

        [Fact]
        public void DisposingASidePanelWithoutDataContextAndSettingANewOne()
        {
            Commands host = MainAndSidePanel(out StringWriter output, out string main, out string side);
            var panel = (SidePanelSession)host.Sessions[side];
            Js(host, main, "subscribeEvent", "[\"urn:s\",\"order\",\"onMainOrder\",\"g\",null]");
            Js(host, side, "subscribeEvent", "[\"urn:s\",\"order\",\"onSideOrder\",\"sp\",null]");
            panel.SetDataContext(null, null); // the host removes the side panel: its window.external is disposed
            // With a null data context the panel's WindowExternal becomes null.
            Assert.Null(panel.WindowExternal);
            Js(host, main, "raiseEvent", "[\"urn:s\",\"order\",\"4711\",null,null,null]");
            Assert.Contains("[page] onMainOrder(g, EpcmEvent urn:s::order 4711)", output.ToString());
            // The panel's subscription went with its window.external, so only the main page's
            // callback runs.
            Assert.DoesNotContain("onSideOrder", output.ToString());
            var context = new NoFacade(); // the host shows the side panel again
            // The new context is stored and checked by reference as DataContextInternal.
            panel.SetDataContext(context, null);
            Assert.Same(context, panel.DataContextInternal);
        }

        [Fact]
        public void ASidePanelFolderIsSearchedThroughItsHiddenChildren()
        {
            // The GUID makes the temporary file name unique for each run.
            string tree = Path.Combine(Path.GetTempPath(), "sidepanel-tree-" + Guid.NewGuid().ToString("N") + ".xml");
            // Folder F holds side panel folder P, which has one hidden and one visible URL child.
            File.WriteAllText(tree, "<asx:abap xmlns:asx=\"http://www.sap.com/abapxml\"><asx:values><USER_MENU>" +
                "<item><UNIQUE_ID>F</UNIQUE_ID><REPORT_TYPE>FL</REPORT_TYPE></item>" +
                "<item><UNIQUE_ID>P</UNIQUE_ID><PARENT_ID>F</PARENT_ID><REPORT_TYPE>FL</REPORT_TYPE><IS_SIDE_PANEL>X</IS_SIDE_PANEL></item>" +
                "<item><UNIQUE_ID>P_HIDDEN</UNIQUE_ID><PARENT_ID>P</PARENT_ID><REPORT_TYPE>URL</REPORT_TYPE><URL>http://127.0.0.1/h</URL><IS_HIDDEN>X</IS_HIDDEN></item>" +
                "<item><UNIQUE_ID>P_SHOWN</UNIQUE_ID><PARENT_ID>P</PARENT_ID><REPORT_TYPE>URL</REPORT_TYPE><URL>http://127.0.0.1/s</URL></item>" +
                "</USER_MENU></asx:values></asx:abap>");
            Commands host = _backend.Host(out StringWriter output);
            // The finally block switches the simulator off even if a command throws, so it does
            // not stay on for later tests of the collection.
            try
            {
                // Switches to the simulator, feeds it the file as the GetNavigationTrees answer,
                // logs on, then looks up F.
                foreach (string command in new[] { "use ABAP Backend", "simulate GetNavigationTrees " + tree, "logon ALICE welcome1", "find F" })
                    host.Execute(command).GetAwaiter().GetResult();
            }
            finally { BackendSimulator.Instance.UseBackendSimulator = false; }
            // The side panel found for F is the hidden child P_HIDDEN, not the visible P_SHOWN.
            Assert.Contains("sidepanel P_HIDDEN", output.ToString());
            Assert.DoesNotContain("sidepanel P_SHOWN", output.ToString());
        }

        /// <summary>
        /// IDataContextInternal whose facade is null; the test only checks its identity.
        /// </summary>
        private sealed class NoFacade : IDataContextInternal
        {
            public IDataContext GetComFacade(Author author, CallbackExecutor callbackExecutor) { return null; }
        }
    }
}
