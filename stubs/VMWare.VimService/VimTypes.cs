// Plain stand-in of the vSphere API's data types, with only the types and members the VMware sensor
// uses. Not VMware's generated client.
using System;

namespace VMWare.VimService
{
    public class ManagedObjectReference
    {
        public string type;
        public string Value;
    }

    public class AboutInfo
    {
        public string name;
    }

    public class ServiceContent
    {
        public AboutInfo about;
        public ManagedObjectReference rootFolder;
        public ManagedObjectReference propertyCollector;
        public ManagedObjectReference sessionManager;
        public ManagedObjectReference perfManager;
    }

    public class UserSession
    {
        public string userName;
    }

    public delegate void LoginCompletedEventHandler(object sender, LoginCompletedEventArgs e);

    /// <summary>
    /// Empty here; in the generated client these arguments carry the UserSession of the finished
    /// LoginAsync call.
    /// </summary>
    public class LoginCompletedEventArgs : EventArgs
    {
    }

    public enum PerfSummaryType { average, maximum, minimum, latest, summation, none }

    public class ElementDescription
    {
        public string key;
    }

    public class PerfCounterInfo
    {
        public int key;
        public ElementDescription nameInfo;
        public ElementDescription groupInfo;
        public ElementDescription unitInfo;
        public PerfSummaryType rollupType;
    }

    public class PerfMetricId
    {
        public int counterId;
        public string instance;
    }

    public class PerfQuerySpec
    {
        public ManagedObjectReference entity;
        public PerfMetricId[] metricId;
        public int maxSample;
        public bool maxSampleSpecified;
        public int intervalId;
        public bool intervalIdSpecified;
    }

    public class PerfEntityMetricBase
    {
        public ManagedObjectReference entity;
    }

    /// <summary>
    /// Lacks the sampleInfo array of sample timestamps that the real PerfEntityMetric carries
    /// beside value.
    /// </summary>
    public class PerfEntityMetric : PerfEntityMetricBase
    {
        public PerfMetricSeries[] value;
    }

    public class PerfMetricSeries
    {
        public PerfMetricId id;
    }

    public class PerfMetricIntSeries : PerfMetricSeries
    {
        public long[] value;
    }

    public enum VirtualMachinePowerState { poweredOff, poweredOn, suspended }

    public enum VirtualMachineConnectionState { connected, disconnected, orphaned, inaccessible, invalid }

    public enum HostSystemConnectionState { connected, notResponding, disconnected }

    public class VirtualMachineSummary
    {
        public VirtualMachineRuntimeInfo runtime;
        public VirtualMachineQuickStats quickStats;
        public VirtualMachineConfigSummary config;
    }

    public class VirtualMachineRuntimeInfo
    {
        public VirtualMachinePowerState powerState;
        public VirtualMachineConnectionState connectionState;
        public int maxCpuUsage;
        public ManagedObjectReference host;
    }

    public class VirtualMachineQuickStats
    {
        public int overallCpuUsage;
    }

    public class VirtualMachineConfigSummary
    {
        public int numCpu;
        public int memorySizeMB;
        public string uuid;
    }

    public class VirtualMachineConfigInfo
    {
        public string uuid;
    }

    public class HostListSummary
    {
        public HostRuntimeInfo runtime;
        public HostHardwareSummary hardware;
        public HostListSummaryQuickStats quickStats;
    }

    public class HostRuntimeInfo
    {
        public bool inMaintenanceMode;
        public HostSystemConnectionState connectionState;
    }

    public class HostHardwareSummary
    {
        public int cpuMhz;
        public short numCpuCores;
    }

    public class HostListSummaryQuickStats
    {
        public int overallCpuUsage;
    }

    public class HostHardwareInfo
    {
        public long memorySize;
    }

    public class SelectionSpec
    {
        public string name;
    }

    public class TraversalSpec : SelectionSpec
    {
        public string type;
        public string path;
        public bool skip;
        public bool skipSpecified;
        public SelectionSpec[] selectSet;
    }

    public class PropertySpec
    {
        public string type;
        public bool all;
        public string[] pathSet;
    }

    public class ObjectSpec
    {
        public ManagedObjectReference obj;
        public bool skip;
        public SelectionSpec[] selectSet;
    }

    public class PropertyFilterSpec
    {
        public PropertySpec[] propSet;
        public ObjectSpec[] objectSet;
    }

    public class ObjectContent
    {
        public ManagedObjectReference obj;
        public DynamicProperty[] propSet;
    }

    public class DynamicProperty
    {
        public string name;
        public object val;
    }
}
