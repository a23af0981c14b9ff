/*
 * Runs the NetAppFiler program under mono for a test class and kills it on Dispose; Run starts a
 * sensor the same way and returns its whole output flattened. Parallel tests are turned off for
 * the assembly, so tests run one at a time against shared process-wide settings.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NetAppTests
{
    /// <summary>
    /// Starts the stand-in filer with its shipped data file on a free port of 127.0.0.1.
    /// </summary>
    public class FilerFixture : IDisposable
    {
        public const string User = "admin";
        public const string Password = "netapp1!";
        private readonly Process _filer;

        public FilerFixture()
        {
            Port = FreePort();
            _filer = Process.Start(new ProcessStartInfo("mono", $"NetAppFiler.exe {Port} filer.xml")
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Blocks until the filer prints its first line, taken as the sign it listens, so no
            // test connects too early.
            _filer.StandardOutput.ReadLine();
        }

        public int Port { get; }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free port; the listener stops at once, so the port is
            // only probably free when reused, and tests also use it as a closed port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static string Run(string program, string args)
        {
            var info = new ProcessStartInfo("mono", program + " " + args)
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (var process = Process.Start(info))
            {
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output.Replace("\r", "").Replace("\n", "").Replace("  ", "");
            }
        }

        public void Dispose()
        {
            _filer.Kill();
        }
    }
}
