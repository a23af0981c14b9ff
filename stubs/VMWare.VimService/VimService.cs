// Plain stand-in of a vCenter/ESXi server together with its client proxy VimService, in process:
// it answers from an inventory file (XML) that the environment variable VIMSERVICE_INVENTORY names,
// with only the calls the VMware sensor makes. Not VMware's generated client.
using System;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace VMWare.VimService
{
    public class VimService
    {
        public const string InventoryVariable = "VIMSERVICE_INVENTORY";
        private readonly XElement _inventory;
        private bool _loggedIn;

        /// <summary>
        /// Unlike the generated proxy, whose constructor only prepares the client, this one reads
        /// the inventory XML at once, and an unset VIMSERVICE_INVENTORY throws
        /// InvalidOperationException.
        /// </summary>
        public VimService()
        {
            var path = Environment.GetEnvironmentVariable(InventoryVariable)
                ?? throw new InvalidOperationException($"Set {InventoryVariable} to the stand-in server's inventory file");
            _inventory = XElement.Load(path);
        }

        public string Url { get; set; }
        public CookieContainer CookieContainer { get; set; }

        public event LoginCompletedEventHandler LoginCompleted;

        public ServiceContent RetrieveServiceContent(ManagedObjectReference serviceInstance)
        {
            // No request leaves the process: only the host part of Url is compared with the
            // inventory's address attribute, and a mismatch imitates a DNS failure with
            // WebExceptionStatus.NameResolutionFailure, where the real proxy would contact the
            // server.
            var host = new Uri(Url).Host;
            if (host != (string)_inventory.Attribute("address"))
            {
                throw new WebException($"The remote name could not be resolved: '{host}'", WebExceptionStatus.NameResolutionFailure);
            }
            return new ServiceContent
            {
                about = new AboutInfo { name = (string)_inventory.Attribute("name") },
                rootFolder = Reference(_inventory),
                propertyCollector = new ManagedObjectReference { type = "PropertyCollector", Value = "propertyCollector" },
                sessionManager = new ManagedObjectReference { type = "SessionManager", Value = "SessionManager" },
                perfManager = new ManagedObjectReference { type = "PerformanceManager", Value = "PerfMgr" }
            };
        }

        public UserSession Login(ManagedObjectReference sessionManager, string userName, string password, string locale)
        {
            if (userName != (string)_inventory.Attribute("user") || password != (string)_inventory.Attribute("password"))
            {
                throw new Exception("Cannot complete login due to an incorrect user name or password.");
            }
            _loggedIn = true;
            return new UserSession { userName = userName };
        }

        public void Logout(ManagedObjectReference sessionManager)
        {
            _loggedIn = false;
        }

        public DateTime CurrentTime(ManagedObjectReference serviceInstance)
        {
            // Gives the local clock of this process, where the real call returns the server's
            // time.
            return DateTime.Now;
        }

        /// <summary>
        /// The metrics an entity has values for; none for a powered off VM or a host in maintenance.
        /// </summary>
        public PerfMetricId[] QueryAvailablePerfMetric(ManagedObjectReference perfManager, ManagedObjectReference entity,
            DateTime beginTime, bool beginTimeSpecified, DateTime endTime, bool endTimeSpecified, int intervalId, bool intervalIdSpecified)
        {
            return Find(entity).Elements("metric").Select(MetricId).ToArray();
        }

        public PerfEntityMetricBase[] QueryPerf(ManagedObjectReference perfManager, PerfQuerySpec[] querySpec)
        {
            // Ignores maxSample and intervalId, which the real QueryPerf honours: each matching
            // metric gets one sample from its value attribute, and entities with no matching
            // metric are dropped from the result.
            return querySpec.Select(spec => new PerfEntityMetric
            {
                entity = spec.entity,
                value = Find(spec.entity).Elements("metric")
                    .Where(m => spec.metricId.Any(id => id.counterId == MetricId(m).counterId && id.instance == MetricId(m).instance))
                    .Select(m => new PerfMetricIntSeries { id = MetricId(m), value = new[] { (long)m.Attribute("value") } })
                    .ToArray<PerfMetricSeries>()
            }).Where(metric => metric.value.Length > 0).ToArray<PerfEntityMetricBase>();
        }

        /// <summary>
        /// With a traversal, every object below the root of the types asked for; else the one object.
        /// </summary>
        public ObjectContent[] RetrieveProperties(ManagedObjectReference propertyCollector, PropertyFilterSpec[] specSet)
        {
            // Only the first filter spec and its first object spec are read, whereas the real
            // collector serves all of them; a non-null selectSet is not followed either, it just
            // selects every element with an id below the root.
            var spec = specSet[0];
            var root = Find(spec.objectSet[0].obj);
            var objects = spec.objectSet[0].selectSet == null ? new[] { root } : root.Descendants().Where(e => e.Attribute("id") != null).ToArray();
            return (from e in objects
                    from propertySpec in spec.propSet
                    where spec.objectSet[0].selectSet == null || propertySpec.type == Type(e)
                    select new ObjectContent
                    {
                        obj = spec.objectSet[0].selectSet == null ? spec.objectSet[0].obj : Reference(e),
                        propSet = propertySpec.pathSet.Select(path => new DynamicProperty { name = path, val = Property(e, path) }).ToArray()
                    }).ToArray();
        }

        private XElement Find(ManagedObjectReference reference)
        {
            if (!_loggedIn)
            {
                throw new Exception("The session is not authenticated.");
            }
            if (reference.Value == "PerfMgr")
            {
                return _inventory;
            }
            return _inventory.DescendantsAndSelf().FirstOrDefault(e => (string)e.Attribute("id") == reference.Value)
                ?? throw new Exception($"The object '{reference.Value}' has already been deleted or has not been completely created");
        }

        private static string Type(XElement element)
        {
            switch (element.Name.LocalName)
            {
                case "vm": return "VirtualMachine";
                case "host": return "HostSystem";
                case "datacenter": return "Datacenter";
                default: return "Folder";
            }
        }

        private static ManagedObjectReference Reference(XElement element)
        {
            return new ManagedObjectReference { type = Type(element), Value = (string)element.Attribute("id") };
        }

        private static PerfMetricId MetricId(XElement metric)
        {
            return new PerfMetricId { counterId = (int)metric.Attribute("counter"), instance = (string)metric.Attribute("instance") ?? "" };
        }

        /// <summary>
        /// A property path such as "summary.hardware.cpuMhz": the object's property, then its members.
        /// </summary>
        private object Property(XElement e, string path)
        {
            var names = path.Split('.');
            var value = TopProperty(e, names[0]);
            foreach (var name in names.Skip(1))
            {
                value = value?.GetType().GetField(name)?.GetValue(value);
            }
            return value;
        }

        private object TopProperty(XElement e, string name)
        {
            int Int(string attribute) => (int?)e.Attribute(attribute) ?? 0;
            var vm = e.Name.LocalName == "vm";
            switch (name)
            {
                case "name":
                    return (string)e.Attribute("name");
                case "perfCounter":
                    return _inventory.Elements("counter").Select(c => new PerfCounterInfo
                    {
                        key = (int)c.Attribute("key"),
                        groupInfo = new ElementDescription { key = (string)c.Attribute("group") },
                        nameInfo = new ElementDescription { key = (string)c.Attribute("name") },
                        unitInfo = new ElementDescription { key = (string)c.Attribute("unit") },
                        rollupType = (PerfSummaryType)Enum.Parse(typeof(PerfSummaryType), (string)c.Attribute("rollup"))
                    }).ToArray();
                case "config":
                    return vm ? new VirtualMachineConfigInfo { uuid = (string)e.Attribute("uuid") } : null;
                case "hardware":
                    return vm ? null : new HostHardwareInfo { memorySize = (long)e.Attribute("memorySize") };
                case "summary" when vm:
                    return new VirtualMachineSummary
                    {
                        runtime = new VirtualMachineRuntimeInfo
                        {
                            powerState = (VirtualMachinePowerState)Enum.Parse(typeof(VirtualMachinePowerState), (string)e.Attribute("power")),
                            connectionState = (VirtualMachineConnectionState)Enum.Parse(typeof(VirtualMachineConnectionState), (string)e.Attribute("connection")),
                            maxCpuUsage = Int("maxCpuUsage"),
                            host = Reference(e.Parent)
                        },
                        quickStats = new VirtualMachineQuickStats { overallCpuUsage = Int("cpuUsage") },
                        config = new VirtualMachineConfigSummary { numCpu = Int("numCpu"), memorySizeMB = Int("memoryMB"), uuid = (string)e.Attribute("uuid") }
                    };
                case "summary":
                    return new HostListSummary
                    {
                        runtime = new HostRuntimeInfo
                        {
                            inMaintenanceMode = (bool)e.Attribute("maintenance"),
                            connectionState = (HostSystemConnectionState)Enum.Parse(typeof(HostSystemConnectionState), (string)e.Attribute("connection"))
                        },
                        hardware = new HostHardwareSummary { cpuMhz = Int("cpuMhz"), numCpuCores = (short)Int("cores") },
                        quickStats = new HostListSummaryQuickStats { overallCpuUsage = Int("cpuUsage") }
                    };
                default:
                    return null;
            }
        }
    }
}
