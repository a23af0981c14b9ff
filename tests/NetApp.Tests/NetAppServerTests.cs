using System;
using System.Net;
using Lordalix.Logging;
using NetApp.Manage;
using NetAppOntapAPI;
using Xunit;

namespace NetAppTests
{
    public class NetAppServerTests : IClassFixture<FilerFixture>
    {
        private readonly FilerFixture _filer;
        /// <summary>
        /// Passed by ref because the NetAppServer constructor takes its logger by reference.
        /// </summary>
        private Logger _log = new Logger();

        public NetAppServerTests(FilerFixture filer)
        {
            _filer = filer;
        }

        private NetAppServer Connect(string password = FilerFixture.Password, bool https = false)
        {
            return new NetAppServer("127.0.0.1", _filer.Port, FilerFixture.User, password, https, 10, ref _log);
        }

        [Fact]
        public void ConnectsAndReadsVersions()
        {
            // A null logger is accepted; the connection still succeeds.
            Logger none = null;
            var server = new NetAppServer("127.0.0.1", _filer.Port, FilerFixture.User, FilerFixture.Password, false, 10, ref none);
            Assert.StartsWith("NetApp Release 9.8P4", server.getVersion()["version"]);
            Assert.Equal("1.180", server.GetAPIVersion());
        }

        [Fact]
        public void ReadsPerformanceCounters()
        {
            var server = Connect();
            Assert.Equal("12", server.getDiskCounter("disk-00")["disk_busy"]);
            Assert.Equal("1500", server.getIOCounter("vol-uuid-1")["read_ops"]);
            Assert.Equal("654321", server.getNicCounter("cluster1-01:kernel:e0a")["tx_bytes"]);
            Assert.Equal("2000", server.getLifCounter("lif-uuid-1")["sent_data"]);
            // An unknown disk gives an empty dictionary, not an exception.
            Assert.Empty(server.getDiskCounter("no-such-disk"));
        }

        [Fact]
        public void SystemAndAggregateCountersJoinDetailsAndCounters()
        {
            var server = Connect();
            // The system counter for one node merges node details, environment counts, performance
            // counters and spare-disk figures into one dictionary of strings.
            var system = server.getSystemCounter("node-uuid-02");
            Assert.Equal("cluster1-02", system["node"]);
            Assert.Equal("1", system["env-failed-fan-count"]);
            Assert.Equal("87", system["cpu_busy"]);
            Assert.Equal("true", system["spareDisks"]);
            Assert.Equal("1", system["spare-disk-count"]);
            Assert.Equal("1000000000", system["spare-disk-size"]);
            system = server.getSystemCounter("node-uuid-01");
            Assert.Equal("false", system["spareDisks"]);
            Assert.Equal("3000000000", system["spare-disk-size"]);

            var aggregate = server.getAggrCounter("aggr-uuid-2");
            Assert.Equal("aggr2", aggregate["aggregate-name"]);
            Assert.Equal("95", aggregate["percent-used-capacity"]);
            Assert.Equal("40", aggregate["user_reads"]);
        }

        [Fact]
        public void ListsMapNamesToUuidsAcrossPages()
        {
            var server = Connect();
            var disks = server.getInstances(API.NetAppObjects.Disk);
            // Listings are keyed by name with the uuid as value; these listings are expected to
            // span pages, so the 22 disks count only if every page is read.
            Assert.Equal(22, disks.Count);
            Assert.Equal("disk-21", disks["1.0.21"]);
            Assert.Equal("vol-uuid-3", server.getVolumes()["vol_data_dr"]);
            Assert.Equal(2, server.getLuns().Count);
            var snapshots = server.getVolumeSnapshots("vol-uuid-1");
            Assert.Equal(2, snapshots.Count);
            Assert.Equal("snap-uuid-2", snapshots["daily.2021-04-21_0010"]);
            var mirrors = server.GetSnapMirrors();
            Assert.Equal(3, mirrors.Count);
            Assert.Equal("sm-broken", mirrors["svm2:vol_data_vault"]);
        }

        [Fact]
        public void VolumeAndLunDetails()
        {
            var server = Connect();
            Assert.Equal("90", server.getVolumeCounter("vol-uuid-2")["percentage-size-used"]);
            // An unknown volume uuid throws NaApiFailedException with this user-facing text,
            // unlike the empty result for an unknown disk.
            Assert.Equal("Wrong UUID: To continue monitoring, please create this sensor anew.",
                Assert.Throws<NaApiFailedException>(() => server.getVolumeCounter("no-such-volume")).Message);

            var lun = server.getLunCounter("lun-uuid-0");
            Assert.Equal("/vol/vol_data/lun0", lun["path"]);
            Assert.Equal("512", lun["block-size"]);
            Assert.Equal("1200", lun["read-ops"]);
            var lunWithoutStats = server.getLunCounter("lun-uuid-1");
            Assert.Equal("4096", lunWithoutStats["block-size"]);
            // A LUN without statistics still has its details, but its counter keys are absent
            // rather than zero.
            Assert.False(lunWithoutStats.ContainsKey("read-ops"));
        }

        [Fact]
        public void SnapMirrorInfoWithDefaultsForMissingFields()
        {
            var server = Connect();
            var info = server.GetSnapMirrorInfo("sm-new");
            Assert.Equal("uninitialized", info["mirror-state"]);
            // Fields missing for an uninitialized relationship get defaults, such as -1 for
            // lag-time; an unknown id throws a plain Exception.
            Assert.Equal("-1", info["lag-time"]);
            Assert.Equal("SnapMirror not found", Assert.Throws<Exception>(() => server.GetSnapMirrorInfo("nothere")).Message);
        }

        [Fact]
        public void ConnectionErrors()
        {
            Assert.Throws<NaAuthException>(() => Connect("wrong"));
            // A free port that nothing listens on gives a WebException with ConnectFailure status.
            Assert.Equal(WebExceptionStatus.ConnectFailure, Assert.Throws<WebException>(() =>
                new NetAppServer("127.0.0.1", FilerFixture.FreePort(), FilerFixture.User, FilerFixture.Password, false, 10, ref _log)).Status);
            // Connecting sets the process-wide ServicePointManager.SecurityProtocol to Tls12, a
            // setting shared by every test in the process.
            Assert.Equal(SecurityProtocolType.Tls12, ServicePointManager.SecurityProtocol);
            // Asking for HTTPS against the filer, which the other tests reach over plain HTTP,
            // fails with this message.
            Assert.Equal("Failed opening connection to Filer, check TLS settings",
                Assert.Throws<Exception>(() => Connect(https: true)).Message);
        }
    }
}
