/*
 * Tests launchpad connections. A helper switches the host to the launchpad, logs on with the given
 * command and opens one session on the start URL. The tests check the start URL's query, the
 * loading of the sub-connection's system info, and how doNavigate targets are rewritten before
 * they reach the host's navigation events. Through reflection they also check the script built to
 * resolve an intent.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using com.sap.nw.nwbc.httpruntime.core;
using com.sap.nw.nwbc.httpruntime.windowexternal.implementation;
using com.sap.nw.nwbc.model.api.runtime;
using Example;
using Xunit;

namespace HttpRuntime.Tests
{
    /// <summary>Issue 9: launchpad connections.</summary>
    [Collection("backend")]
    public class Issue9Tests
    {
        private readonly BackendFixture _backend;
        public Issue9Tests(BackendFixture backend) { _backend = backend; }

        /// <summary>Logged on to the launchpad with a session on its start URL; gives the session's id.</summary>
        private Commands Launchpad(out StringWriter output, string logon, out string session)
        {
            // The logon command is passed in, so tests can log on with or without credentials.
            Commands host = _backend.Host(out output);
            foreach (string command in new[] { "use Launchpad", logon, "session" })
                host.Execute(command).GetAwaiter().GetResult();
            // Single throws unless exactly one session is open, so the id is surely that of the
            // start URL session.
            session = host.Sessions.Keys.Single();
            return host;
        }

        [Fact]
        public void LaunchpadStartUrlAndItsSubConnectionReadsTheBackendSystemInfo()
        {
            Commands host = Launchpad(out StringWriter output, "logon ALICE welcome1", out string session);
            var launchpad = (FioriConnection)host.Current;
            // The start URL is the fixture's Base with client 100, language EN and the logged-on
            // user.
            Assert.Equal(_backend.Base + "/sap/bc/ui2/flp?sap-client=100&sap-language=EN&sap-user=ALICE", launchpad.StartupUrl);
            Assert.Equal(launchpad.StartupUrl, launchpad.Url);

            // After the flp command the launchpad is ready and the output reports the
            // sub-connection's system info as loaded.
            host.Execute("flp " + session).GetAwaiter().GetResult();
            Assert.True(launchpad.FlpReadyToUse);
            Assert.Contains("sub-connection system info loaded=True", output.ToString());
            Assert.Contains("[host] EvAddRemoteSearchProviders", output.ToString());
            Assert.Equal("ALICE", launchpad.SubConnection.SystemInfo.UserInfo.User);
            Assert.Equal("100", launchpad.SubConnection.SystemInfo.UserInfo.Client);
        }

        [Fact]
        public void DoNavigateMakesARelativeTargetAbsoluteAndDropsOnlyALongSapUser()
        {
            Commands host = Launchpad(out StringWriter output, "logon", out string session);
            // Three targets: a relative path, an absolute URL with a long sap-user, and one with a
            // short sap-user.
            foreach (string target in new[] { "/sap/bc/ui5_ui5/app", _backend.Base + "/app?sap-user=A_VERY_LONG_USER_NAME", _backend.Base + "/app?sap-user=SHORT" })
                host.Execute("js " + session + " JsProxyEpcm doNavigate [\"" + target + "\",null,null,null,null,null,null,null]").GetAwaiter().GetResult();
            // The relative path gets Base in front, the long sap-user is dropped together with its
            // '?', and the short one is kept.
            Assert.Equal(new[] { _backend.Base + "/sap/bc/ui5_ui5/app", _backend.Base + "/app", _backend.Base + "/app?sap-user=SHORT" },
                host.Events.Navigations.Select(n => n.Node.Url));
        }

        [Fact]
        public void LaunchpadNavigationWithTheCallingSessionMarkerAloneAndThroughTheShellApi()
        {
            Commands host = Launchpad(out StringWriter output, "logon", out string session);
            // The fragment made of sapNwbcCallingSession and the session id is stripped, leaving
            // the plain app URL.
            host.Execute("js " + session + " JsProxyEpcm doNavigate [\"/sap/bc/ui5_ui5/app#sapNwbcCallingSession" + session + "\",null,null,null,null,null,null,null]").GetAwaiter().GetResult();
            Assert.Equal(_backend.Base + "/sap/bc/ui5_ui5/app", host.Events.Navigations.Single().Node.Url);
            // no primary connection is online beside the launchpad: the shell API's navigate still goes on
            Assert.Equal("", host.Proxy.jsProxyHandler(session, "JsProxyShellApi", "navigate", "[\"/sap/bc/ui5_ui5/app\",null]"));
        }

        [Fact]
        public void ResolveIntentScriptTakesFlagsPaddedValuesAndADashOnlyInAValue()
        {
            // FlpApiHelper is not public, so it is looked up by full name in the assembly that
            // holds FioriEpcmApi.
            var helper = typeof(FioriEpcmApi).Assembly.GetType("com.sap.nw.nwbc.httpruntime.windowexternal.implementation.FlpApiHelper");
            // Calls the static GetResolveIntentScript with mode New, the intent, launchpad version
            // 1.71 and session id 1.
            Func<string, string> script = intent => (string)helper.GetMethod("GetResolveIntentScript", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { EpcmNavMode.New, intent, new FlpVersion("1.71"), new SessionId("1") });
            // A flag without a value becomes an empty string, %3D escapes are decoded and the
            // trailing & adds no parameter.
            Assert.Contains("\"params\": {\"flag\":\"\",\"data\":\"YQ==\"}", script("#Obj-act?flag&data=YQ%3D%3D&"));
            // Unescaped = characters at the end of a value stay part of it.
            Assert.Contains("\"params\": {\"data\":\"YQ==\"}", script("#Obj-act?data=YQ=="));
            // The dash in the date value does not count as the object-action separator, so the
            // intent cannot be resolved and the script calls CannotResolveIbn.
            Assert.StartsWith("window.external.getPrivateEpcm().CannotResolveIbn(", script("#Obj?date=2020-01-01"));
        }
    }
}
