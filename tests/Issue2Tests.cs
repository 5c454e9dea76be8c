/*
 * Tests that the runtime singleton turns landscape entries into connections and keeps them in step
 * with the configuration. Each test first starts a host through the shared BackendFixture. It then
 * reads Runtime.INSTANCE.Connections, or changes services through NwbcConfiguration.Instance and
 * checks that the same connection objects follow. Landscape, NwbcConfiguration and the runtime are
 * all process-wide singletons, so the tests belong to the "backend" collection. One test uses
 * reflection to put the runtime back into the state it has before its first read of the list.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using com.sap.nw.nwbc.config;
using com.sap.nw.nwbc.config.ServiceLandscape;
using com.sap.nw.nwbc.httpruntime.core;
using com.sap.nw.nwbc.model.api.runtime;
using Xunit;
using Runtime = com.sap.nw.nwbc.httpruntime.core.HttpRuntime;

namespace HttpRuntime.Tests
{
    /// <summary>Issue 2: the runtime starts and lists its connections.</summary>
    [Collection("backend")]
    public class Issue2Tests
    {
        private readonly BackendFixture _backend;
        public Issue2Tests(BackendFixture backend) { _backend = backend; }

        /// <summary>
        /// Single throws unless exactly one Nwbc landscape service has a null Name, so the
        /// landscape must hold one such entry.
        /// </summary>
        private static LandscapeService Unnamed()
        {
            return Landscape.Instance.GetServices<LandscapeServiceNwbc>().Single(s => s.Name == null);
        }

        [Fact]
        public void LandscapeEntriesBecomeConnectionsAndTheUnnamedOneIsSkipped()
        {
            // PrintConnections writes to the StringWriter that Host hands back, and the last
            // assertion of this test reads that text.
            _backend.Host(out StringWriter output).PrintConnections();
            var connections = Runtime.INSTANCE.Connections;
            // The landscape gives three named entries in this order, and the entry with a null
            // name is absent from the list.
            Assert.Equal(new[] { "ABAP Backend", "Portal", "Launchpad" }, connections.Select(c => c.Name));
            Assert.Equal(new[] { ConnectionType.ABAP, ConnectionType.PortalSys, ConnectionType.FIORI }, connections.Select(c => c.Type).ToArray());
            // The last entry, Launchpad, has the FIORI type and must be built as the
            // FioriConnection subclass.
            Assert.IsType<FioriConnection>(connections.Last());
            Assert.Contains("connection 'ABAP Backend'", output.ToString());
        }

        [Fact]
        public void ServicesAddedRenamedAndDeletedInTheConfigurationReachTheConnections()
        {
            _backend.Host(out _);
            var service = new LandscapeServiceFiori { Name = "Added", Url = _backend.Base + "/sap/bc/ui2/flp" };
            NwbcConfiguration.Instance.AddService(service);
            // The match is by reference, so adding the service must create exactly one connection
            // bound to that same object.
            Connection added = Runtime.INSTANCE.Connections.Single(c => c.LandscapeService == service);
            Assert.IsType<FioriConnection>(added);
            NwbcConfiguration.Instance.RenameService(service, "Renamed");
            // A rename changes the Name of the existing connection object instead of replacing the
            // object.
            Assert.Equal("Renamed", added.Name);
            NwbcConfiguration.Instance.DeleteService(service);
            Assert.DoesNotContain(added, Runtime.INSTANCE.Connections);
        }

        [Fact]
        public void NamingTheUnnamedEntryBeforeTheFirstReadGivesOneConnection()
        {
            _backend.Host(out _);
            // the runtime is a singleton: make it one that has not read its list yet
            typeof(Runtime).GetField("_connectionsFromConfig", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Runtime.INSTANCE, null);
            LandscapeService unnamed = Unnamed();
            // The rename happens before Connections is read, so the list that the first read
            // builds already sees the entry with a name.
            NwbcConfiguration.Instance.RenameService(unnamed, "Named");
            Assert.Single(Runtime.INSTANCE.Connections, c => c.LandscapeService == unnamed);
            Assert.Equal(4, Runtime.INSTANCE.Connections.Count);
        }

        [Fact]
        public void TemporaryConnectionsAreListedOnce()
        {
            _backend.Host(out _);
            var abap = Runtime.INSTANCE.CreateTemporaryConnection(new Uri(_backend.Base + "/sap/bc/nwbc/"), "ALICE", "EN", "100", ConnectionType.ABAP);
            var wd = Runtime.INSTANCE.CreateTemporaryConnection(new Uri("http://127.0.0.2:1/sap/bc/webdynpro/"), "ALICE", "EN", "100", ConnectionType.WD);
            // With the three landscape connections of the first test, a count of five means that
            // each temporary connection is listed once.
            Assert.Equal(5, Runtime.INSTANCE.Connections.Count);
            Assert.Single(Runtime.INSTANCE.Connections, c => c.LandscapeService == abap.LandscapeService);
            Assert.True(abap.IsTemporaryConnection && wd.IsTemporaryConnection);
        }
    }
}
