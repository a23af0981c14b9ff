/*
 * Checks that Logger settings outlive instances: the parameterless constructor writes to the file
 * the last path constructor named, false sets that file to the error level, and the one-argument
 * form keeps debug lines; two lines in the debug log show constructing writes nothing.
 */
using System.IO;
using Lordalix.Logging;
using Xunit;

namespace LordalixTests
{
    public class LoggerTests
    {
        [Fact]
        public void ErrorLevelKeepsOnlyErrorsAndDebugLevelKeepsAll()
        {
            var errorLog = Path.GetTempFileName();
            new Logger(errorLog, false).Debug("first debug");
            new Logger().Error("first error");
            var debugLog = Path.GetTempFileName();
            new Logger(debugLog);
            new Logger(debugLog).Debug("second debug");
            new Logger().Error("second error");

            var errors = File.ReadAllText(errorLog);
            Assert.Contains("[ERROR] - first error", errors);
            Assert.DoesNotContain("second", errors);
            Assert.Contains("[DEBUG] - second debug", File.ReadAllText(debugLog));
            Assert.Equal(2, File.ReadAllLines(debugLog).Length);
        }
    }
}
