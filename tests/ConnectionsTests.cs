using System.IO;
using System.Linq;
using com.sap.nw.nwbc.httpruntime.core;
using Xunit;

namespace HttpRuntime.Tests
{
    [Collection("backend")]
    public class ConnectionsTests
    {
        private readonly BackendFixture _backend;
        public ConnectionsTests(BackendFixture backend) { _backend = backend; }

        [Fact]
        public void LandscapeEntriesBecomeConnectionsAndTheUnnamedOneIsSkipped()
        {
            _backend.Host(out StringWriter output).PrintConnections();
            var connections = com.sap.nw.nwbc.httpruntime.core.HttpRuntime.INSTANCE.Connections;
            Assert.Equal(new[] { "ABAP Backend", "Portal", "Launchpad" }, connections.Select(c => c.Name));
            Assert.IsType<FioriConnection>(connections.Last());
            Assert.Contains("connection 'ABAP Backend'", output.ToString());
        }
    }
}
