/*
 * Runs the built VMware sensor under Mono with an inventory file chosen through an environment
 * variable. It compares the exit code and the space-free XML output for listing machines and
 * hosts, VM and host channels, powered-off, suspended and maintenance states under each alarm
 * mode, the check, test and help switches, and error reports.
 */
using System;
using System.Diagnostics;
using Xunit;

namespace VMWareSensorTests
{
    public class SensorTests
    {
        private const string VCenter = "-s=vcenter.lab -u=monitor -p=vmware1!";
        private const string Esx = "-s=esx3.lab -u=root -p=esx1!";

        /// <summary>
        /// Runs the built sensor under Mono on one of the stand-in server's sample inventories.
        /// </summary>
        private static (int code, string xml) Run(string args, string inventory = "vcenter.xml")
        {
            // The argument string is passed on unchanged, so values must not contain spaces.
            var info = new ProcessStartInfo("mono", "VMWareSensor.exe " + args)
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            // This variable names the inventory file to load, vcenter.xml or esx.xml.
            info.EnvironmentVariables["VIMSERVICE_INVENTORY"] = inventory;
            using (var process = Process.Start(info))
            {
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Every space is removed, not just indentation, which is why expected texts such
                // as "TheVirtualMachineispoweredOff" have no spaces.
                return (process.ExitCode, output.Replace("\r", "").Replace("\n", "").Replace(" ", ""));
            }
        }

        private static string Channel(string name, string unit, int isFloat, string value, string volumeSize = "")
        {
            // Removes spaces from the name to match Run's output. The optional VolumeSize element
            // sits between unit and float.
            return $"<result><channel>{name.Replace(" ", "")}</channel><unit>{unit}</unit>{volumeSize}<float>{isFloat}</float><value>{value}</value></result>";
        }

        [Fact]
        public void ListsSortedVmsAndHosts()
        {
            // The list is sorted by name, not by id, so vm-23 (app01) comes first.
            Assert.Equal((0, "<prtg><result><name>app01</name><id>vm-23</id></result><result><name>old01</name><id>vm-22</id></result>"
                + "<result><name>web01</name><id>vm-21</id></result><text>OK</text></prtg>"), Run(VCenter + " -l=vm"));
            Assert.Equal((0, "<prtg><result><name>esx1.lab</name><id>host-10</id></result><result><name>esx2.lab</name><id>host-11</id></result>"
                + "<text>OK</text></prtg>"), Run(VCenter + " -l=host"));
        }

        [Fact]
        public void VmChannelsWithUnitsTranslated()
        {
            var (code, xml) = Run(VCenter + " -m=vm-21");
            Assert.Equal(0, code);
            // no maximum CPU: 1200 MHz used of 2 CPUs at 2400 MHz
            Assert.StartsWith("<prtg>" + Channel("CPU usage", "CPU", 1, "25"), xml);
            Assert.Contains(Channel("Memory consumed (Percent)", "Percent", 1, "50"), xml);
            Assert.Contains(Channel("Memory consumed", "BytesMemory", 0, "2147483648", "<VolumeSize>KiloByte</VolumeSize>"), xml);
            Assert.Contains(Channel("Network usage", "SpeedNet", 0, "51200", "<VolumeSize>KiloBit</VolumeSize>"), xml);
            Assert.Contains(Channel("Disk read", "SpeedDisk", 0, "204800", "<VolumeSize>MegaBit</VolumeSize>"), xml);
            Assert.Contains(Channel("Datastore total WriteLatency", "TimeResponse", 0, "5"), xml);
            Assert.DoesNotContain("Power", xml);
            // Splitting on "<result>" gives one more piece than there are results, so 13 pieces
            // means 12 channels.
            Assert.Equal(13, xml.Split(new[] { "<result>" }, StringSplitOptions.None).Length);
            Assert.EndsWith("<text>OK</text></prtg>", xml);
            // The same VM picked by its UUID with -o gives identical output, and -a=warn changes
            // nothing for a running VM.
            Assert.Equal((code, xml), Run(VCenter + " -o=4211a1b2-0000-0000-0000-000000000021"));
            Assert.Equal((code, xml), Run(VCenter + " -m=vm-21 -a=warn"));
        }

        [Fact]
        public void HostChannelsWithPower()
        {
            var (code, xml) = Run(VCenter + " -m=host-10");
            Assert.Equal(0, code);
            Assert.StartsWith("<prtg>" + Channel("CPU usage", "CPU", 1, "25"), xml);
            Assert.Contains(Channel("Memory consumed (Percent)", "Percent", 1, "25"), xml);
            // Hosts get a Power channel in watts, while the VM output above has none.
            Assert.Contains(Channel("Power", "watt", 0, "180"), xml);

            (code, xml) = Run(Esx + " -h", "esx.xml");
            Assert.Equal(0, code);
            Assert.StartsWith("<prtg>" + Channel("CPU usage", "CPU", 1, "25"), xml);
            Assert.Contains(Channel("Power", "watt", 0, "95"), xml);
            // 1500 MHz used of a maximum of 6000 MHz
            Assert.StartsWith("<prtg>" + Channel("CPU usage", "CPU", 1, "25"), Run(Esx + " -m=4", "esx.xml").xml);
        }

        [Theory]
        [InlineData("vm-22", "ignore", 0, "<text>OK(TheVirtualMachineispoweredOff)</text></prtg>")]
        [InlineData("vm-23", "warn", 1, "<text>TheVirtualMachineissuspended</text></prtg>")]
        [InlineData("vm-22", "error", 2, "<prtg><error>2</error><text>TheVirtualMachineispoweredOff</text></prtg>")]
        [InlineData("host-11", "ignore", 1, "<text>TheHostisinmaintenancemode</text></prtg>")]
        public void PoweredOffSuspendedOrInMaintenance(string moid, string alarm, int expectedCode, string end)
        {
            // The powered-off VM gives code 0 under ignore and 2 under error. The suspended VM
            // gives code 1 under warn. The host in maintenance gives code 1 even under ignore.
            var (code, xml) = Run($"{VCenter} -m={moid} -a={alarm}");
            Assert.Equal(expectedCode, code);
            Assert.EndsWith(end, xml);
            if (code < 2)
            {
                // Below code 2, the CPU channel still appears with value 0, and carries a warning
                // flag only when the code is 1.
                Assert.StartsWith("<prtg><result><channel>CPUusage</channel><unit>CPU</unit><float>1</float><value>0</value>"
                    + (code == 1 ? "<warning>1</warning>" : "") + "</result>", xml);
            }
        }

        [Fact]
        public void CheckTestAndHelp()
        {
            // -c only checks the connection and reports OK.
            Assert.Equal((0, "<prtg><text>OK</text></prtg>"), Run(VCenter + " -c"));
            // -t prints a test text with non-ASCII letters and exits with 1.
            var (code, text) = Run("-t");
            Assert.Equal(1, code);
            Assert.Contains("ssß", text);
            (code, text) = Run("-s=vcenter.lab");
            Assert.Equal(1, code);
            Assert.StartsWith("VMWareSensor1.0.0ReportstheperformancechannelsofaVMwarevirtualmachineorhost", text);
            Assert.Contains("Usage:", text);
        }

        [Theory]
        [InlineData(VCenter + " -p=wrong -l=vm", "Cannotcompletelogindueto")]
        [InlineData(VCenter + " -m=", "MOIDshouldnotbeempty")]
        [InlineData(VCenter + " -m=vm-99", "NomachinefoundwiththegivenMOID:vm-99")]
        [InlineData("-s=vcenter.lab -p=x -l=vm -a=warn", "PleaseentertheVMwareuserandpasswordinthedevice")]
        [InlineData(VCenter + " -h", "ThiscommandlineworksforESXorESXiserver")]
        public void ErrorsAreErrorXml(string args, string message)
        {
            var (code, xml) = Run(args);
            Assert.Equal(2, code);
            // Every failure here gives exit code 2 and an error element of 2: a failed login, an
            // empty or unknown MOID, a missing user name, and -h against vCenter.
            Assert.StartsWith("<prtg><error>2</error><text>" + message, xml);
        }
    }
}
