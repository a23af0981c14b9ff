using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace SQLSensorAdvTests
{
    /// <summary>
    /// Runs the built sensor under Mono against the local test servers (see .ci/run).
    /// </summary>
    public static class SensorProcess
    {
        public const string PostgreSQL = "-server=PostgreSQL -host=127.0.0.1 -database=sensortest -dbauth=1 -dbuser=sensor -dbpass=sensor -sslmode=Disable -timeout=10 -transaction=NoTransaction";
        public const string MySQL = "-server=MySQL -host=127.0.0.1 -database=sensortest -dbauth=1 -dbuser=sensor -dbpass=sensor -sslmode=Disabled -timeout=10 -transaction=NoTransaction";

        /// <summary>
        /// The server's arguments, then the given ones; a later argument overrides an earlier one.
        /// </summary>
        public static string Run(string server, params string[] args)
        {
            var all = server.Split(' ').Concat(args).Select(a => "\"" + a.Replace("\"", "\\\"") + "\"");
            var info = new ProcessStartInfo("mono", "SQLSensorAdv.exe " + string.Join(" ", all))
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            using (var process = Process.Start(info))
            {
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output.Replace("\r", "").Replace("\n", "").Replace("  ", "");
            }
        }
    }
}
