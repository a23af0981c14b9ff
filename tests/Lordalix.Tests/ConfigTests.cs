/*
 * Tests the Config singleton's argument parsing against three items: a required host, a port
 * bounded to 1..65535 with default 443, and a Switch enum. Lookups ignore the case of both name
 * and key, and every bad argument makes parseArguments return false with a message in err.
 */
using Lordalix.Config;
using Xunit;

namespace LordalixTests
{
    public enum Switch { Off = 0, On = 1 }

    public class ConfigTests
    {
        private static Config NewConfig()
        {
            // Config.Instance is shared, so its items are cleared before each test adds them
            // again.
            var cfg = Config.Instance;
            cfg.Items.Clear();
            cfg.Items.Add(new ConfigItem("Host", "host", "The host", true));
            cfg.Items.Add(new ConfigItemInteger("Port", "port", "The port", 443) { Minimum = 1, Maximum = 65535 });
            cfg.Items.Add(new ConfigItemEnum<Switch>("Mode", "mode", "The mode"));
            return cfg;
        }

        [Fact]
        public void ParsesTypedValuesByNameOrKeyInAnyCase()
        {
            var cfg = NewConfig();
            Assert.True(cfg.parseArguments(new[] { "-HOST=filer", "-mode=on" }, out var err));
            Assert.Equal("", err);
            Assert.Equal("filer", cfg["host"]);
            Assert.Equal("filer", cfg["Host"]);
            Assert.Equal(443, (int)cfg["port"]);
            Assert.Equal(Switch.On, (Switch)cfg["Mode"]);
            Assert.Null(cfg["unknown"]);
            Assert.Contains("-port=<value>", cfg.getHelpText());
        }

        [Theory]
        [InlineData("-host=a -other=1", "Unknown argument")]
        [InlineData("-port=1", "Missing required argument -host")]
        [InlineData("-host= -port=1", "Missing required argument -host")]
        [InlineData("-host=a -port=x", "not an integer")]
        [InlineData("-host=a -port=70000", "not between 1 and 65535")]
        [InlineData("-host=a -mode=5", "is none of Off, On")]
        public void RejectsBadArguments(string args, string message)
        {
            var cfg = NewConfig();
            Assert.False(cfg.parseArguments(args.Split(' '), out var err));
            Assert.Contains(message, err);
        }
    }
}
