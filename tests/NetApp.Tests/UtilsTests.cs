/*
 * Covers the shared sensor helpers: typed conversion from strings, per-sensor counter files, an
 * appending debug log, Unix-time conversion, loading settings from command-line arguments,
 * building a logger from those settings, and turning exceptions into short status texts. Every
 * test makes its own file or directory name from a fresh GUID, so runs never share files. The
 * configuration test reads values back through Config.Instance, so LoadConfig must run before that
 * read.
 */
using System;
using System.IO;
using Lordalix.Config;
using Lordalix.Logging;
using NetApp.Manage;
using NetAppUtils;
using Xunit;

namespace NetAppTests
{
    public class UtilsTests
    {
        /// <summary>
        /// Returns a unique path under the system temp folder that ends in a separator. Nothing
        /// here creates the directory. Callers either trim the separator to get a unique file name,
        /// or use the path as a directory that does not exist yet.
        /// </summary>
        private static string TempDir()
        {
            // The "N" format gives the GUID as 32 hex digits without hyphens.
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
        }

        [Fact]
        public void ConvertsOrNamesTheField()
        {
            Assert.Equal(42L, Utils.Convert<long>("42"));
            Assert.Equal(1.5f, Utils.Convert<float>("1.5"));
            // A failed conversion reports the raw value, the field name and the target type's
            // short name. With no field name, the field is reported as [undefined], as the next
            // assertion shows.
            Assert.Equal("CONVERSION FAILED - failed to convert value \"x\" of field \"lag\" to \"Int32\".",
                Assert.Throws<Exception>(() => Utils.Convert<int>("x", "lag")).Message);
            Assert.Contains("of field \"[undefined]\" to \"Object\"", Assert.Throws<Exception>(() => Utils.Convert<object>("x")).Message);
        }

        [Fact]
        public void CounterHistoryIsKeptInItsFile()
        {
            var dir = TempDir();
            // Both handles are made for the same directory and sensor id. A counter added through
            // one handle is seen through the other, and a value set through the second is read
            // back through the first.
            var first = Utils.findCounterHistory(dir, "sensor1");
            Assert.False(first.CounterExists("reads"));
            first.AddCounter("reads", "10");
            first.AddCounter("writes", "20");

            var second = Utils.findCounterHistory(dir, "sensor1");
            Assert.True(second.CounterExists("reads"));
            second.SetCounter("reads", "15");
            Assert.Equal(15, first.GetCounter<int>("reads"));
            Assert.Equal(20L, first.GetCounter<long>("writes"));
            // Reading a counter that was never added throws instead of returning a default.
            Assert.Throws<Exception>(() => first.GetCounter<int>("missing"));
            // The message shows that the file for a sensor id is that id plus ".xml" inside the
            // given directory, and that a file never written cannot be read.
            Assert.Equal("Failed loading Counter from File in path " + dir + "other.xml",
                Assert.Throws<Exception>(() => new SensorSetting(dir, "other").CounterExists("reads")).Message);
        }

        [Fact]
        public void WriteDebugCreatesThenAppends()
        {
            // Trimming the separator and adding ".txt" turns the unique directory name into a
            // unique file name directly in the temp folder.
            var path = Path.Combine(TempDir().TrimEnd(Path.DirectorySeparatorChar) + ".txt");
            Utils.WriteDebug(path, "first\n");
            Utils.WriteDebug(path, "second\n");
            var text = File.ReadAllText(path);
            Assert.True(text.IndexOf("first") < text.IndexOf("second"));
            // Two writes leave four separator lines, two for each entry; splitting on the
            // separator gives five pieces, so one less is the count.
            Assert.Equal(4, text.Split(new[] { "===========================================" }, StringSplitOptions.None).Length - 1);
            // The folder from TempDir does not exist, so creating the file fails and the helper
            // throws its own message.
            Assert.Equal("Could not create log-file.", Assert.Throws<Exception>(() => Utils.WriteDebug(TempDir() + "x.txt", "x")).Message);
        }

        [Fact]
        public void UnixTimeBothWays()
        {
            // 86400 seconds is exactly one day after the epoch.
            Assert.Equal(new DateTime(1970, 1, 2, 0, 0, 0, DateTimeKind.Utc), 86400L.FromUnixTime());
            // A noon time gives a whole number of days times 86400 plus 43200: 18738 × 86400 +
            // 43200 = 1619006400.
            Assert.Equal(1619006400L, new DateTime(2021, 4, 21, 12, 0, 0, DateTimeKind.Utc).ToUnixTime());
        }

        [Fact]
        public void LoadConfigAndLoggerFromIt()
        {
            var log = TempDir().TrimEnd(Path.DirectorySeparatorChar) + ".txt";
            Utils.LoadConfig(new[] { "-host=filer", "-user=u", "-password=p", "-sensorid=7", "-debug=" + log });
            var cfg = Config.Instance;
            // No -port argument is given, so the port falls back to 443.
            Assert.Equal(443, (int)cfg["port"]);
            Assert.Equal("7", cfg["SensorID"]);
            // The logger takes its file from the -debug value with ".txt" replaced by ".log".
            Utils.CreateLogger(cfg).Debug("written to the .log file");
            Assert.Contains("written to the .log file", File.ReadAllText(log.Replace(".txt", ".log")));

            // Leaving out a required argument, an out-of-range port such as 0, or an unrecognised
            // name each makes LoadConfig throw.
            Assert.Equal("Invalid arguments: Missing required argument -host",
                Assert.Throws<Exception>(() => Utils.LoadConfig(new[] { "-user=u", "-password=p", "-sensorid=7" })).Message);
            Assert.Contains("Invalid value for -port",
                Assert.Throws<Exception>(() => Utils.LoadConfig(new[] { "-host=h", "-user=u", "-password=p", "-sensorid=7", "-port=0" })).Message);
            Assert.Contains("Unknown argument",
                Assert.Throws<Exception>(() => Utils.LoadConfig(new[] { "-host=h", "-user=u", "-password=p", "-sensorid=7", "-x=1" })).Message);
        }

        [Fact]
        public void HandleExceptionNamesTheKindAndLogsTheDetail()
        {
            var path = TempDir().TrimEnd(Path.DirectorySeparatorChar) + ".log";
            var log = new Logger(path, false);
            // These four exception types map to fixed texts, and a null logger is accepted for
            // them.
            Assert.Equal("Request timed out", Utils.HandleException(new TimeoutException(), null));
            Assert.Equal("Authentication errror", Utils.HandleException(new NaAuthException("401"), null));
            Assert.Equal("API call failed", Utils.HandleException(new NaApiFailedException("no API"), null));
            Assert.Equal("Protocol error", Utils.HandleException(new NaProtocolException("garbled"), null));
            // Any other exception gives "Error: " plus its message. The logger gets that line at
            // error level plus a second line with the inner exception's message.
            Assert.Equal("Error: other", Utils.HandleException(new Exception("other", new Exception("cause")), log));
            var text = File.ReadAllText(path);
            Assert.Contains("[ERROR] - Error: other: other", text);
            Assert.Contains("[ERROR] - Inner exception: cause", text);
        }
    }
}
