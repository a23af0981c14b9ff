using System.IO;
using Xunit;

namespace NetAppTests
{
    public class SnapMirrorSensorTests : IClassFixture<FilerFixture>
    {
        private readonly FilerFixture _filer;

        public SnapMirrorSensorTests(FilerFixture filer)
        {
            _filer = filer;
        }

        private string Run(string args)
        {
            // Arguments a test adds come after these, and a repeated one wins: -password=wrong
            // makes login fail although the right password precedes it, and -port with a free port
            // makes the connection fail.
            return FilerFixture.Run("NetAppSnapMirrorSensor.exe",
                $"-host=127.0.0.1 -port={_filer.Port} -https=0 -user={FilerFixture.User} -password={FilerFixture.Password} -sensorid=1 {args}");
        }

        [Fact]
        public void HealthyRelationshipGivesEveryChannel()
        {
            // The sensor is given a .txt name but writes its debug log under the same name ending
            // in .log.
            var log = Path.Combine(Path.GetTempPath(), "snapmirror-debug.txt");
            Assert.Equal("<prtg>"
                + "<result><channel>Healthy</channel><value>1</value><unit>Custom</unit><ValueLookup>prtg.standardlookups.yesno.stateyesok</ValueLookup></result>"
                + "<result><channel>Relationship Type</channel><value>1</value><unit>Custom</unit><ValueLookup>prtg.standardlookups.netapp.relationshipstate</ValueLookup></result>"
                + "<result><channel>Mirror State</channel><value>1</value><unit>Custom</unit><ValueLookup>prtg.standardlookups.netapp.mirrorstate</ValueLookup></result>"
                + "<result><channel>Transfer Status</channel><value>1</value><unit>Custom</unit><ValueLookup>prtg.standardlookups.netapp.relationshipstatus</ValueLookup></result>"
                + "<result><channel>Lag</channel><value>1.5</value><unit>TimeHours</unit><float>1</float><DecimalMode>Auto</DecimalMode></result>"
                + "<result><channel>Last Transfer Duration</channel><value>42</value><unit>TimeSeconds</unit></result>"
                + "<result><channel>Last Transfer Size</channel><value>1048576</value><unit>BytesDisk</unit></result>"
                + "<result><channel>Resync Fails</channel><value>0</value><Mode>Difference</Mode></result>"
                + "<result><channel>Update Fails</channel><value>2</value><Mode>Difference</Mode></result>"
                + "<text>OK</text></prtg>", Run("-id=sm-healthy -debug=" + log));
            // TLS 1.2 is reported even though -https=0 asks for plain HTTP.
            Assert.Contains("Connection successful with Tls12", File.ReadAllText(log.Replace(".txt", ".log")));
        }

        [Fact]
        public void UnhealthyRelationshipsShowTheirReasonOrTransferError()
        {
            var broken = Run("-id=sm-broken");
            Assert.Contains("<channel>Healthy</channel><value>2</value>", broken);
            Assert.Contains("<channel>Relationship Type</channel><value>2</value>", broken);
            Assert.Contains("<channel>Mirror State</channel><value>3</value>", broken);
            Assert.Contains("<channel>Transfer Status</channel><value>5</value>", broken);
            Assert.Contains("<channel>Lag</channel><value>25</value>", broken);
            // A failed transfer drops both Last Transfer channels and puts the transfer error in
            // the text.
            Assert.DoesNotContain("Last Transfer", broken);
            Assert.EndsWith("<text>Transfer failed.</text></prtg>", broken);

            var uninitialized = Run("-id=sm-new");
            Assert.Contains("<channel>Relationship Type</channel><value>3</value>", uninitialized);
            Assert.Contains("<channel>Mirror State</channel><value>2</value>", uninitialized);
            // GetSnapMirrorInfo gives lag-time -1 for this relationship, and the sensor then
            // writes no Lag channel; the fail counters are left out too.
            Assert.DoesNotContain("Lag", uninitialized);
            Assert.DoesNotContain("Fails", uninitialized);
            Assert.EndsWith("<text>Destination volume is offline (initialize)</text></prtg>", uninitialized);
        }

        [Theory]
        [InlineData("-id=nothere", "Error: SnapMirror not found")]
        [InlineData("-id=sm-healthy -password=wrong", "Authentication errror")]
        [InlineData("-sensorid=1", "Error: Invalid arguments: Missing required argument -id")]
        public void ErrorsAreErrorXml(string args, string message)
        {
            Assert.Equal($"<prtg><error>1</error><text>{message}</text></prtg>", Run(args));
        }

        [Fact]
        public void ClosedPortIsAnError()
        {
            // The whole nested text, including the ConnectFailure status name and the system's
            // message, must match exactly.
            Assert.Equal("<prtg><error>1</error><text>Error: Error: ConnectFailure (Connection refused)</text></prtg>",
                Run($"-id=sm-healthy -port={FilerFixture.FreePort()}"));
        }
    }
}
