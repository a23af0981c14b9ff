/*
 * Runs as a one-shot command-line sensor: it parses switches, logs into a vSphere SDK endpoint
 * over HTTPS and writes one XML document to standard output before exiting with a status code.
 * Depending on the mode switch, it either lists virtual machines or hosts, or reads a fixed set of
 * averaged performance counters for one entity and turns each into a result channel. That entity
 * is chosen by MOID, by UUID, or as the single host of an ESX server. Output text, summary, error
 * message and exit code build up in static fields that static and instance methods share. Most
 * paths end in PrintOutput, which logs out, prints and terminates the process, so code after such
 * a call does not run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using VMWare.VimService;
using PRTG.Sensors.VMWareSensorCertPolicy;
using System.Globalization;
using System.Net;
using System.Diagnostics;
using System.Reflection;
using System.IO;
namespace VMWareSensor
{
    /// <summary>
    /// Holds the whole sensor. Nearly all state is static, so the instance created in Main mainly
    /// gives access to _sic and the traversal helpers. Static helpers such as getProperties and
    /// PrintOutput reach the same session through _service, so connect must run before any of them
    /// can query the server.
    /// </summary>
    class Sensor
    {
        #region Private Members
        /// <summary>
        /// Captured once when the class is first used; LogMessageToFile builds its file name from
        /// this hour, minute and second, so the entries of one run share that time stamp.
        /// </summary>
        static DateTime startTime = DateTime.Now;
        /// <summary>
        /// Gate for LogMessageToFile; while false, none of the progress messages are written
        /// anywhere.
        /// </summary>
        static bool debug=false;
        /// <summary>
        /// Web service proxy created by connect and static so PrintOutput and getProperties can use
        /// the logged-in session without an instance. It stays null until connect runs, so a
        /// PrintOutput call made earlier throws inside its own try and falls into its error branch.
        /// </summary>
        private static VimService _service  = null;
        /// <summary>
        /// Service content read during connect; it supplies perfManager, propertyCollector,
        /// rootFolder, sessionManager and the about.name that getHostMOID checks.
        /// </summary>
        protected ServiceContent _sic = null;
        /// <summary>
        /// Reference to the fixed ServiceInstance object, the entry point for
        /// RetrieveServiceContent and for CurrentTime in printEntityCounters.
        /// </summary>
        protected ManagedObjectReference _svcRef = new ManagedObjectReference();
        private UserSession _session = null;
        private static string _user = string.Empty;
        private static string _password = string.Empty;
        private static string _url = string.Empty;
        /// <summary>
        /// Mode switch as typed ("-l=", "-h", "-m=" or "-o="). The last one on the command line
        /// wins, and Main turns "-o=" into "-m=" once the UUID is resolved.
        /// </summary>
        private static string _option = string.Empty;
        /// <summary>
        /// Target MOID from -m=, or a UUID from -o= until Main resolves it. printEntityCounters
        /// filters entities against it, and it also appears in the debug log file name.
        /// </summary>
        private static string _moid = string.Empty;
        /// <summary>
        /// Powered-off handling from -a=. CheckCommandLineArguments starts it at "ignore", and
        /// handlePowerOffState may overwrite it with "error" for disconnected or unexplained
        /// states.
        /// </summary>
        private static string _alarm = string.Empty;
        /// <summary>
        /// Set by -c; Main then prints an OK result right after connecting, and the mode switch
        /// becomes optional in the argument check.
        /// </summary>
        private static bool _check = false;
        /// <summary>
        /// Seconds of history requested from the server, also passed as the performance interval
        /// id; -i= overrides the default of 20.
        /// </summary>
        private static int _interval = 20;
        private static string casetype = string.Empty;
        /// <summary>
        /// XML body accumulated across the run. It starts with the opening prtg element, and
        /// PrintOutput appends the text element and closing tag on success.
        /// </summary>
        private static string sXmlInput = "<prtg>" + Environment.NewLine;
        /// <summary>
        /// Text placed in the text element of a successful output; handlePowerOffState replaces it
        /// with a power-state message.
        /// </summary>
        private static string sXmlSummary = "OK";
        /// <summary>
        /// Exit code in progress: 0 OK, 1 warning, 2 error, 3 for an unexpected exception in Main.
        /// translateUnits reads it to decide whether channels get a warning tag.
        /// </summary>
        private static int iExitCode = 0;
        /// <summary>
        /// Scratch MOID of the entity being examined, compared against _moid before any data is
        /// printed.
        /// </summary>
        private static string moid = string.Empty;
        /// <summary>
        /// Argument of -l=; only "vm" and "host" are accepted, and anything else prints help.
        /// </summary>
        private static string _VMorHost = string.Empty;
        /// <summary>
        /// Message for the error block. PrintOutput's outer catch keeps a message already set here,
        /// while a failed logout inside it replaces the message.
        /// </summary>
        private static string sErrorMessage = string.Empty;
        /// <summary>
        /// Counter groups paired index by index with types: stats[i] plus types[i] names one
        /// counter, so index 1 gives datastore.totalReadLatency. Both arrays must keep the same
        /// length and order, because printEntityCounters loops to stats.Length and indexes types
        /// with the same i.
        /// </summary>
        private static string[] stats = new string[] { "cpu", "datastore", "datastore", "disk", "disk", "disk", "mem", "mem", "power", 
            "net","net","net"};
        /// <summary>
        /// Counter names for the groups in stats; every group.name pair formed here has a display
        /// name in getPerformenceCounter.
        /// </summary>
        private static string[] types = new string[] { "usage","totalReadLatency", "totalWriteLatency", "write","read","usage", "active", "consumed", "power", 
            "usage","received","transmitted"};

        #endregion
        #region Supporting Functions
        /// <summary>
        /// Reports an entity whose performance data came back empty. It acts only when mor's value
        /// equals _moid; otherwise it returns and the caller's loop moves on. For a VM it works out
        /// a power-state message, maps _alarm to an exit code and prints zero-valued channels. For
        /// a host it reports maintenance mode as a warning and other cases as errors. Each branch
        /// that acts ends in PrintOutput.
        /// </summary>
        public static void handlePowerOffState(ManagedObjectReference mor, PerfMetricId[] Ids,
           int intervalID,string entityType, string powerState)
        {
            // The spec is filled like a query, but here it only carries the entity reference into
            // getProperties.
            PerfQuerySpec pkgColdPerfSpec = new PerfQuerySpec();
            pkgColdPerfSpec.entity = mor;
            pkgColdPerfSpec.metricId = Ids;
            pkgColdPerfSpec.maxSample = 1;
            pkgColdPerfSpec.maxSampleSpecified = true;
            pkgColdPerfSpec.intervalId = intervalID;
            pkgColdPerfSpec.intervalIdSpecified = true;
            if (mor != null)
            {
                bool vm=false;
                // entityType is compared exactly, so only "VirtualMachine" takes the VM branch;
                // any other value, including "HostSystem", is handled as a host.
                if (entityType.Equals("VirtualMachine")) {
                    vm = true;
                }
                moid = mor.Value;
                if (moid.Equals(_moid))
                {
                    string warning ="";
                    string vmPowerOffState ="";
                    VirtualMachineSummary vms;
                    HostListSummary hs;
                
                    if (vm)
                    {
                        vmPowerOffState ="";
                        // The caller passes the state it already read from the summary. An empty
                        // string, as when no metric ids were available, falls through to a fresh
                        // summary lookup below.
                        switch(powerState) {
                            case "poweredOff":
                                vmPowerOffState = "The Virtual Machine is powered Off";
                                break;
                            case "suspended":
                                vmPowerOffState = "The Virtual Machine is suspended";
                                break;
                        }
                        if (vmPowerOffState.Length == 0)
                        {
                            vms = (VirtualMachineSummary)getProperties(pkgColdPerfSpec.entity, new string[] { "summary" })[0];
                            // The same two states are checked on the live summary. A VM that is
                            // running but disconnected, or in any other state, forces _alarm to
                            // "error", so the switch below reports it as an error whatever -a=
                            // said.
                            if (System.Convert.ToString(vms.runtime.powerState).Equals("poweredOff"))
                            {
                                vmPowerOffState = "The Virtual Machine is powered Off";
                            }
                            else if (System.Convert.ToString(vms.runtime.powerState).Equals("suspended"))
                            {
                                vmPowerOffState = "The Virtual Machine is suspended";
                            }
                            else if (System.Convert.ToString(vms.runtime.connectionState).Equals("disconnected"))
                            {
                                _alarm = "error";
                                sErrorMessage = "The Virtual Machine is disconnected";                          
                            }
                            else
                            {
                                _alarm = "error";
                                sErrorMessage = "An unknown error occured while retrieving data";                           
                            }
                        }
                        try {
                            // Maps -a= to the outcome. With "ignore" the run succeeds with a
                            // summary such as "OK (The Virtual Machine is powered Off)"; "warn"
                            // gives exit 1 and "error" gives exit 2. Any other _alarm value
                            // matches no case, so iExitCode and the "OK" summary stay as they
                            // were.
                            switch(_alarm) {
                                case "ignore":
                                    iExitCode = 0;
                                    sXmlSummary = "OK (" + vmPowerOffState + ")";
                                    break;
                                case "warn":
                                    iExitCode = 1;
                                    // Only the CPU usage channel of the zero-valued block receives
                                    // this tag, inside dummyXmlForPoweredOffState.
                                    warning = "\t\t\t<warning>1</warning>" + Environment.NewLine;
                                    sXmlSummary = vmPowerOffState;
                                    break;
                                case "error":
                                    // A power-state message takes precedence over the disconnect
                                    // or unknown-error text set above; when the state is empty,
                                    // that earlier text stays.
                                    if (vmPowerOffState.Length > 0)
                                    {
                                        sErrorMessage = vmPowerOffState;
                                    }
                                    iExitCode = 2;
                                    break;
                            }                    
                        }
                        catch (ArgumentOutOfRangeException aore) {
                            Environment.Exit(2);
                        }
                        // Channels are appended even for exit code 2, but PrintOutput then prints
                        // only the error block.
                        sXmlInput = sXmlInput +  dummyXmlForPoweredOffState(entityType, warning) ;
                        PrintOutput(iExitCode);
                    }
                    else
                    {
                        // The host path starts as an error and is lowered to a warning only for
                        // maintenance mode.
                        iExitCode = 2;
                        hs = (HostListSummary)getProperties(pkgColdPerfSpec.entity, new string[] { "summary" })[0];
                        // Maintenance mode is the only host case that appends the zero-valued
                        // channels.
                        if (Convert.ToBoolean(hs.runtime.inMaintenanceMode))
                        {
                            warning = "\t\t\t<warning>1</warning>" + Environment.NewLine;
                            sXmlInput = sXmlInput + dummyXmlForPoweredOffState(entityType, warning);
                            sXmlSummary = "The Host is in maintenance mode";
                            iExitCode = 1;
                        }
                        else if (System.Convert.ToString(hs.runtime.connectionState).Equals("notResponding")) {
                            // A non-responding host and every remaining case are both errors; only
                            // the message differs.
                            sErrorMessage = "The Host is not responding";
                        }
                        else
                        {
                            sErrorMessage = "The Host is powered Off";
                        }
                        PrintOutput(iExitCode);
                    }
                }
            }
        }

        /// <summary>
        /// Builds eight zero-valued result elements whose channel names match the ones
        /// getPerformenceCounter gives the live path, so the same channels receive zeros while the
        /// entity is down. warntag is inserted only into the CPU usage result, and an empty string
        /// adds nothing. Disk channels are not part of this block.
        /// </summary>
        private static string dummyXmlForPoweredOffState(string entityType, string warntag)
        {
            string refreshtag = Environment.NewLine;
            string dummyxml = "\t<result>" + refreshtag +
                    "<channel>CPU usage</channel>" + refreshtag +
                    "<unit>CPU</unit>" + refreshtag +
                    "<float>1</float>" + refreshtag +
                    "<value>0</value>" + refreshtag + warntag +
                    "</result>" + refreshtag +
                    "\t<result>" + refreshtag +
                    "<channel>Datastore total WriteLatency</channel>" + refreshtag +
                    "<unit>TimeResponse</unit>" + refreshtag +
                    "<float>0</float>" + refreshtag +
                    "<value>0</value>" + refreshtag + 
                    "</result>" + refreshtag +
                    "\t<result>" + refreshtag +
                    "<channel>Memory active</channel>" + refreshtag +
                    "<unit>BytesMemory</unit>" + refreshtag +
                    "<VolumeSize>KiloByte</VolumeSize>" + refreshtag +
                    "<float>0</float>" + refreshtag +
                    "<value>0</value>" + refreshtag +
                    "</result>" + refreshtag +
                    "\t<result>" + refreshtag +
                    "<channel>Memory consumed</channel>" + refreshtag +
                    "<unit>BytesMemory</unit>" + refreshtag +
                    "<VolumeSize>KiloByte</VolumeSize>" + refreshtag +
                    "<float>0</float>" + refreshtag +
                    "<value>0</value>" + refreshtag +
                    "</result>" + refreshtag +
                    "\t<result>" + refreshtag +
                    "<channel>Network transmitted</channel>" + refreshtag +
                    "<unit>SpeedNet</unit>" + refreshtag +
                    "<VolumeSize>KiloByte</VolumeSize>" + refreshtag +
                    "<float>0</float>" + refreshtag +
                    "<value>0</value>" + refreshtag +
                    "</result>" + refreshtag +
                    "\t<result>" + refreshtag +
                    "<channel>Network received</channel>" + refreshtag +
                    "<unit>SpeedNet</unit>" + refreshtag +
                    "<VolumeSize>KiloByte</VolumeSize>" + refreshtag +
                    "<float>0</float>" + refreshtag +
                    "<value>0</value>" + refreshtag +
                    "</result>" + refreshtag +
                    "\t<result>" + refreshtag +
                    "<channel>Datastore total ReadLatency</channel>" + refreshtag +
                    "<unit>TimeResponse</unit>" + refreshtag +
                    "<float>0</float>" + refreshtag +
                    "<value>0</value>" + refreshtag +
                    "</result>" + refreshtag +
                    "\t<result>" + refreshtag +
                    "<channel>Network usage</channel>" + refreshtag +
                    "<unit>SpeedNet</unit>" + refreshtag +
                    "<VolumeSize>KiloByte</VolumeSize>" + refreshtag +
                    "<float>0</float>" + refreshtag +
                    "<value>0</value>" + refreshtag +
                    "</result>" + refreshtag;
            // Power is read only for hosts, since printEntityCounters drops it for VMs, so only
            // hosts get a zero Power channel.
            if (entityType.Equals("HostSystem"))
            {
                dummyxml += "\t<result>" + refreshtag +
                     "<channel>Power</channel>" + refreshtag +
                     "<unit>Custom</unit>" + refreshtag +
                     "<CustomUnit>watt</CustomUnit>" + refreshtag +
                     "<float>0</float>" + refreshtag +
                     "<value>0</value>" + refreshtag +
                     "</result>" + refreshtag;
            }
           return dummyxml;
        }
 #endregion
        
        #region main
        /// <summary>
        /// Parses arguments, connects, then dispatches on _option. Every branch ends in a call that
        /// exits the process, so only one of the later branches produces output. An exception
        /// anywhere inside the try is reported with exit code 3.
        /// </summary>
        static void Main(string[] args)
        {            
            // Runs outside the try. Help, test output and missing-argument errors exit from inside
            // it before any connection is made.
            CheckCommandLineArguments(args);

            try
            {
                Sensor sensorObj = new Sensor();
                sensorObj.LogMessageToFile("instantiated");
                sensorObj.connect(_url, _user, _password);
                sensorObj.LogMessageToFile("Connected");
                // PrintOutput exits, so a -c run stops here with an OK result after a successful
                // login and logout.
                if (_check)
                {
                    PrintOutput(0); 
                }

                // A UUID is swapped for its MOID and the run continues as -m=. With no match the
                // MOID becomes "notFound", which later yields the "No machine found with the given
                // MOID" error.
                if (_option.Equals("-o="))
                {
                    _moid = sensorObj.getMoIDfromUUID(_moid);
                    _option = "-m=";
                }
                if (_option.Equals("-l="))
                {
                    if (_VMorHost.Equals("vm"))
                    {
                        sensorObj.printListofVMOrHostNames("VirtualMachine");
                    }
                    else if (_VMorHost.Equals("host"))
                    {
                        sensorObj.printListofVMOrHostNames("HostSystem");
                    }
                    else
                    {
                        // An -l= value other than vm or host prints usage and exits with code 1.
                        ShowHelp();
                    }
                }
                else if (_option.Equals("-h"))
                {
                    // Valid only against a standalone ESX host. getHostMOID picks the first
                    // HostSystem and stores it in _moid so the counter filter matches that host.
                    _moid = sensorObj.getHostMOID();
                    sensorObj.printEntityCounters("HostSystem");
                }
                else if (_option.Equals("-m="))
                {
                    if (string.IsNullOrEmpty(_moid))
                    {
                        iExitCode = 2;
                        sErrorMessage = "MOID should not be empty";
                        PrintOutput(iExitCode);
                    }
                    else
                    {   
                        // MOIDs such as host-12 are read as hosts. printEntityCounters ends by
                        // printing and exiting, or by throwing into the catch below, so the
                        // VirtualMachine call runs only when this test fails.
                        if (_moid.StartsWith("host") || _moid.EndsWith("host"))
                        {
                            sensorObj.printEntityCounters("HostSystem");
                        }
                        sensorObj.printEntityCounters("VirtualMachine");
                    }
                }
            }
            catch (Exception excep)
            {
                // Unexpected failures get exit code 3. PrintOutput still tries to log out first
                // and turns the code into 2 if that fails.
                iExitCode = 3;
                sErrorMessage = excep.Message;
                PrintOutput(iExitCode);
            }
        }
        #endregion

        //FUNCTIONS       
        private static void ShowHelp()
        {
            // Prints a version banner from the executable's file version resource, followed by the
            // usage text, then exits with code 1. Callers that follow it with their own
            // Environment.Exit never reach that call.
            FileVersionInfo fio = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            string helptext = "Usage:" +
                Environment.NewLine + Environment.NewLine +
                fio.FileDescription + " -s=<Name/IP address of vCenter/ESX(i) Server>" +
                "   -h|-l=<vm/host>|-m=<MOID of vm/Host> [-i=<int>] " +
                "-u=<username>   " +
                "-p=<password>" + Environment.NewLine + Environment.NewLine +
                "-s=	Name or IP of the computer running vCenter/ESX(i) server." + Environment.NewLine +
                Environment.NewLine +
                "-h	  To get the host(VMware ESX(i) server) statistics" + Environment.NewLine + Environment.NewLine +
                "-l=	 'vm' to get the list of virtual machines running on VCenter/ESX(i) server" + Environment.NewLine +
                "     	  or 'host' to get the list of hosts running on VCenter/ESX(i) server" + Environment.NewLine + Environment.NewLine +
                "-m=	MOID of the virtual machine/Host to get the statistics running on vCenter/ESX(i) server " + Environment.NewLine +
                "-o=	UUID of the virtual machine/Host to get the statistics running on vCenter/ESX(i) 4.x server," + Environment.NewLine +
                "		!!!this can take much longer to run than using the MoID, just for backward-compatibility with old sensors!!!" + Environment.NewLine +
                "-u=	Username of the user account that has access to the computer running vCenter/ESX(i) server" + Environment.NewLine +
                "-p=	Password of the user account that has access to the computer running vCenter/ESX(i) server" + Environment.NewLine + Environment.NewLine +
                "optional parameters:" + Environment.NewLine +
                "-a=	Alarmhandling if a virtual machine is powered off, defaults to 'ignore' valid values are 'ignore', 'warn' or 'error'" + Environment.NewLine +
                "-i=	Interval for retrieving performancedata, defaults to 20 sec" + Environment.NewLine + Environment.NewLine +
                "Returns:" + Environment.NewLine +
                "Various channels of Virtual machine/Host running on vCenter/ESX(i) server";
            // Tabs become six spaces so the column layout does not depend on how the console
            // expands tabs.
            helptext = helptext.Replace("\t", "      ");
            string rv = string.Format("{0} {1}.{2}.{3}" + Environment.NewLine
                        + "{4}" + Environment.NewLine + "{5}",
                         fio.FileDescription,
                         fio.ProductMajorPart,
                         fio.ProductMinorPart,
                         fio.ProductBuildPart,
                         fio.Comments,
                         fio.LegalCopyright);
            
            System.Console.WriteLine(rv);
            System.Console.WriteLine(helptext);
            Environment.Exit(1);
        }
        private static void PrintTest()
        {
            // Writes a fixed list of character pairs, each on its own line once the ", "
            // separators become line breaks, and exits with code 1. The caller's Exit(0) after it
            // is not reached.
            string testtext = "Ae	Ä, ae	ä, Oe	Ö, oe	ö, Ue	Ü, ue	ü, ss	ß, at	@, eur	€ ";
            testtext = testtext.Replace("\t", "      ").Replace(", ", Environment.NewLine);
            System.Console.WriteLine(testtext);
            Environment.Exit(1);
        }
        /// <summary>
        /// Returns the MOID of the first HostSystem found under the root folder, but only when the
        /// server's about.name begins with "VMware ESX"; otherwise it prints an error and the
        /// process exits. If the server reports no hosts, t[0] throws and Main reports it with exit
        /// code 3.
        /// </summary>
        private string getHostMOID()
        {
            string id = "";

            if (_sic.about.name.StartsWith("VMware ESX"))
            {
                ArrayList t = GetDecendentMoRefs(null, "HostSystem");
                ManagedObjectReference hmor = (ManagedObjectReference)((object[])t[0])[0];
                id = hmor.Value;
            }
            else
            {
                sErrorMessage = "This command line works for ESX or ESXi server, you're expected to provide a ESX/ESXi 4.x or 5.x server ip address/name.";
                iExitCode = 2;
                PrintOutput(iExitCode);
            }

            return id;
        }
        /// <summary>
        /// Reads one sample of each selected counter for the entity matching _moid and prints them
        /// as channels. It first maps counter keys to group.name strings and units, then walks all
        /// entities of entityType and skips those whose MOID differs. For the match it asks which
        /// metrics exist in the last _interval seconds, queries them, converts each selected
        /// counter and prints. Empty results go to handlePowerOffState or an error, and reaching
        /// the end of the loop means no entity matched.
        /// </summary>
        private void printEntityCounters(string entityType)
        {
            int counter;int key;
            string powerState = "";        
        
            ManagedObjectReference perfManager = _sic.perfManager;      
            // The server's full counter catalogue; each entry's key is the id that appears as
            // counterId in the metric series below.
            PerfCounterInfo[] pcis = (PerfCounterInfo[])getObjectProperty(perfManager, "perfCounter");
            Hashtable htPerfCounters = new Hashtable();
            Hashtable htCounterUnits = new Hashtable();
            LogMessageToFile("PrintEntityCounters_initialisedPerfCounters");
            
            // Picks counters whose group and name match a stats/types pair and whose rollup is
            // average, such as cpu.usage averaged. Every pair is distinct and a counter can match
            // only one pair, so each key is added at most once and Hashtable.Add meets no
            // duplicate.
            for (int i=0; i < stats.Length;i++)
            {
                for (int j=0; j < pcis.Length; j++)
                {                                       
                   if ((stats[i] == pcis[j].groupInfo.key && types[i] == pcis[j].nameInfo.key) && 
                        pcis[j].rollupType.ToString() == "average")                                              
                    {  
                        // Power counters are left out for virtual machines, so VMs get no live
                        // Power channel.
                        if (!(entityType.Equals("VirtualMachine")&& stats[i]== "power"))
                        { 
                           PerfCounterInfo pci = pcis[j];
                           key = pci.key;                       
                           // Maps the key to "group.name", such as "mem.consumed"; the second
                           // table keeps the unit key that translateUnits converts.
                           htPerfCounters.Add(key, pci.groupInfo.key + "." + pci.nameInfo.key);
                           htCounterUnits.Add(key, pci.unitInfo.key);
                         }
                    }
                }
            }
        
            LogMessageToFile("PrintEntityCounters_collectedPerfByIDAndUnits");
            ManagedObjectReference vmor = null;

            //Get reference to the VM/Host
            ArrayList t = GetDecendentMoRefs(null, entityType);
            // Each list item is an object pair of reference and name from GetDecendentMoRefs; an
            // empty list leads to the final else branch.
            if (t != null && t.Count > 0)
            {
                for (int j = 0; j < t.Count; j++)
                {
                    vmor = (ManagedObjectReference)((object[])t[j])[0];
                    // With a non-empty _moid, every other entity is skipped before any server
                    // query for it.
                    if (_moid != null && _moid.Length > 0 && _moid != vmor.Value) continue;

                    // Server time, not local time, anchors the window, so the query matches the
                    // server's clock.
                    DateTime time = _service.CurrentTime(_svcRef);
                    // Query validity
                    DateTime beginTime = time.Subtract(new TimeSpan(0, 0, _interval));
                    LogMessageToFile("PrintEntityCounters_retrievedServerTime");

                    // The same value serves as the look-back length in seconds and as the interval
                    // id of both queries.
                    int intervalID = _interval;
                    // Lists the metric ids (counter plus instance) the entity has for that window.
                    // A null or empty array is handled by the power-state branch at the end of
                    // this block.
                    PerfMetricId[] Ids = _service.QueryAvailablePerfMetric(perfManager, vmor, beginTime, false, time, false, intervalID, true);
                    LogMessageToFile("PrintEntityCounters_retrievedAvailablePerfMetrics");
                                    
                    if (Ids != null && Ids.Length > 0)
                    {
                       // maxSample 1 asks only for the latest sample of each metric, so the sample
                       // loops below normally see one value per series.
                       PerfQuerySpec pkgColdPerfSpec = new PerfQuerySpec();
                       pkgColdPerfSpec.metricId = Ids;
                       pkgColdPerfSpec.maxSample = 1;
                       pkgColdPerfSpec.maxSampleSpecified = true;                        
                       pkgColdPerfSpec.intervalId = intervalID;
                       pkgColdPerfSpec.intervalIdSpecified = true;
                       PerfQuerySpec[] querySpec = { pkgColdPerfSpec };
                       // Does the vm reference exist?
                       if (vmor != null)
                        {
                            // For hosts, moid is the entity's own value; for VMs it is set to
                            // _moid, so the check below passes for any VM that got past the
                            // earlier filter.
                            if (entityType.Equals("HostSystem"))
                            {                               
                                pkgColdPerfSpec.entity = vmor;
                                moid = vmor.Value;
                            }
                            else
                            {
                                pkgColdPerfSpec.entity = vmor;
                                moid = _moid;
                            }
                            if (moid == _moid && pkgColdPerfSpec.entity != null) {
                                // Fetches values for every available metric, not just the selected
                                // counters; the loops below pick out the selected ones.
                                PerfEntityMetricBase[] pValues = _service.QueryPerf(perfManager, querySpec);
                                if (pValues != null && pValues.Length > 0)
                                {
                                    for (int e = 0; e < pValues.Length; ++e)
                                    {
                                        PerfEntityMetric metric = (PerfEntityMetric)pValues[e];
                                        PerfMetricSeries[] pmsv = metric.value;
                                        if (pmsv != null)
                                        {
                                            // One dictionary per returned entity, keyed by channel
                                            // name. translateUnits and the memory branch add to
                                            // it, and ConstructXMLTree appends it to the output.
                                            Dictionary<string, string> channels = new Dictionary<string, string>();                                            
                                            // For each selected counter, the first series carrying
                                            // it supplies its sample, and isMetric ends the search
                                            // once one has been used.
                                            foreach (DictionaryEntry de in htPerfCounters)
                                            {
                                                bool isMetric = false;
                                                for (int pms = 0; pms < pmsv.Length; pms++)
                                                {
                                                    PerfMetricIntSeries series = (PerfMetricIntSeries)pmsv[pms];
                                                    Int64[] samples = series.value;
                                                    for (int sample = 0; sample < samples.Length; sample++)
                                                    {
                                                        string instanceName = series.id.instance;
                                                        string sValue = samples[sample].ToString();
                                                        counter = series.id.counterId;
                                                        //Match counter with the selected performance counter
                                                        if (Convert.ToInt32(de.Key) == counter)
                                                        {
                                                            // Network counters arrive per NIC and as an
                                                            // aggregate with an empty instance name, and only
                                                            // the aggregate is used. Other counters take the
                                                            // first matching series whatever its instance, such
                                                            // as the first disk or datastore reported.
                                                            if (!de.Value.ToString().StartsWith("net.") || instanceName.Length <= 0)
                                                            {
                                                                isMetric = true;
                                                                // Looked up by the numeric counter id. If
                                                                // getPerformenceCounter has no case, the display
                                                                // name falls back to the raw group.name string.
                                                                string counterName = getPerformenceCounter(htPerfCounters[counter].ToString());
                                                                LogMessageToFile("PrintEntityCounters_retrievedDedicatedPerformanceCounter");
                                                                if (counterName == null)
                                                                {
                                                                    counterName = htPerfCounters[counter].ToString();
                                                                }
                                                                int isFloat;
                                                                                                                                
                                                                //Calaculate cpu usage
                                                                if (de.Value.ToString() == "cpu.usage") {
                                                                    // CPU usage is recomputed from the summary instead
                                                                    // of the sample: used MHz divided by one percent of
                                                                    // the available MHz. The perf sample is not used for
                                                                    // VMs or hosts.
                                                                    double rVal = 0;
                                                                    double cpuValue = 0; 
                                                                    if (entityType.Equals("VirtualMachine"))
                                                                    {
                                                                        VirtualMachineSummary vms = (VirtualMachineSummary)getProperties(pkgColdPerfSpec.entity, new string[] { "summary" })[0];
                                                                        cpuValue = Convert.ToInt32(vms.quickStats.overallCpuUsage);
                                                                        rVal = Convert.ToInt32(vms.runtime.maxCpuUsage);
                                                                        // When maxCpuUsage is not set, the capacity is the
                                                                        // vCPU count times the host's per-core MHz; 2 vCPUs
                                                                        // on a 2400 MHz host give 4800.
                                                                        if (rVal == 0)
                                                                        {
                                                                            double numCpu = Convert.ToInt32(vms.config.numCpu);
                                                                            ManagedObjectReference vmhostmor = vms.runtime.host;
                                                                            object[] hostCpuMhz = getProperties(vmhostmor, new string[] { "summary.hardware.cpuMhz" });                                                                            
                                                                            double hardware = Convert.ToInt32(hostCpuMhz[0]);
                                                                            rVal = numCpu * hardware;

                                                                        }
                                                                        LogMessageToFile("PrintEntityCounters_calculatedCpuUsage");
                                                                    }
                                                                    else if (entityType.Equals("HostSystem"))
                                                                    {
                                                                        HostListSummary hs = (HostListSummary)getProperties(pkgColdPerfSpec.entity, new string[] { "summary" })[0];
                                                                        int cpuhardware = Convert.ToInt32(hs.hardware.cpuMhz);
                                                                        int totalcpu = Convert.ToInt32(hs.hardware.numCpuCores);
                                                                        // Host capacity is per-core MHz times core count;
                                                                        // 2000 MHz and 8 cores give 16000.
                                                                        rVal = cpuhardware * totalcpu;                                                                        
                                                                        cpuValue = Convert.ToInt32(hs.quickStats.overallCpuUsage);
                                                                    }
                                                                    else
                                                                    {
                                                                        rVal = samples[sample];
                                                                    }
                                                                    // With 1200 MHz used of 4800, the result is 1200 /
                                                                    // 48 = 25. A capacity of 0 gives NaN or infinity
                                                                    // here, since this is double division, not an
                                                                    // exception.
                                                                    double dat = cpuValue / (rVal / 100.0);
                                                                    dat = Math.Round(dat, 2);                                                                    
                                                                    // en-US formatting keeps a dot as the decimal
                                                                    // separator whatever the machine's culture.
                                                                    sValue =  dat.ToString(new CultureInfo("en-US"));
                                                                    isFloat = 1;
                                                                }
                                                                else if (de.Value.ToString() == "mem.consumed") {
                                                                    if (entityType.Equals("VirtualMachine"))
                                                                    {
                                                                        // Adds a separate percentage channel beside the
                                                                        // plain Memory consumed channel. memorySizeMB ×
                                                                        // 10.24 is one percent of configured memory in KB,
                                                                        // so 1048576 KB consumed of 2048 MB gives 1048576 /
                                                                        // 20971.52 = 50.
                                                                        VirtualMachineConfigSummary vmcfgsumm = (VirtualMachineConfigSummary)getProperties(pkgColdPerfSpec.entity, new string[] { "summary.config" })[0];
                                                                        long memorySizeMB = vmcfgsumm.memorySizeMB;
                                                                        double dat = samples[sample] / ((float)memorySizeMB * 10.24);
                                                                        dat = Math.Round(dat, 2);
                                                                        string mem = "\t<result>" + Environment.NewLine +
                                                                                   "		<channel>Memory consumed (Percent)</channel>" + Environment.NewLine +
                                                                                    "		<unit>Percent</unit>" + Environment.NewLine +
                                                                                    "		<float>1</float>" + Environment.NewLine +
                                                                                    "		<value>" + dat.ToString(new CultureInfo("en-US")) + "</value>" + Environment.NewLine +
                                                                                    "	</result>" + Environment.NewLine;
                                                                        channels.Add("Memory consumed (Percent)", mem);
                                                                    }
                                                                     else if (entityType.Equals("HostSystem"))
                                                                    {
                                                                        HostHardwareInfo hhi = (HostHardwareInfo)getProperties(pkgColdPerfSpec.entity, new string[] { "hardware" })[0];
                                                                        long Memsize = hhi.memorySize;
                                                                        // memorySize is in bytes and the sample in KB;
                                                                        // 4194304 KB on an 8589934592-byte host gives
                                                                        // 4194304 / 85899345.92 × 1024 = 50.
                                                                        double memval = samples[sample] / (Memsize / 100f) * 1024f;
                                                                        memval = Math.Round(memval, 2);
                                                                        string mem = "\t<result>" + Environment.NewLine +
                                                                                    "		<channel>Memory consumed (Percent)</channel>" + Environment.NewLine +
                                                                                     "		<unit>Percent</unit>" + Environment.NewLine +
                                                                                     "		<float>1</float>" + Environment.NewLine +
                                                                                     "		<value>" + memval.ToString(new CultureInfo("en-US")) + "</value>" + Environment.NewLine +
                                                                                     "	</result>" + Environment.NewLine;
                                                                        channels.Add("Memory consumed (Percent)", mem);
                                                                    }

                                                                    // The raw KB sample still goes through
                                                                    // translateUnits as the Memory consumed channel.
                                                                    sValue = samples[sample].ToString();
                                                                    isFloat = 0;
                                                                }
                                                                else
                                                                {

                                                                    sValue = samples[sample].ToString();
                                                                    isFloat = 0;
                                                                }                                                                    
                                                                
                                                                // Adds the channel under its display name;
                                                                // Dictionary.Add throws if that name is already
                                                                // present.
                                                                channels = translateUnits(channels, counterName, (string)htCounterUnits[counter], sValue, isFloat);
                                                                LogMessageToFile("PrintEntityCounters_translatedUnits");  
                                                                
                                                                // Stops after the first sample of the matching
                                                                // series.
                                                                break;
                                                            }
                                                        }
                                                    }

                                                    // Leaves the series loop once this counter has
                                                    // produced a channel; a counter with no series
                                                    // produces nothing.
                                                    if (isMetric)
                                                    {
                                                        break;
                                                    }
                                                }
                                            }                                          
                                            // CPU usage must be among the channels, or the run
                                            // ends with the statistics-not-available error.
                                            ConstructXMLTree(channels);                                                                             
                                            LogMessageToFile("PrintEntityCounters_constructedXmlTree");
                                        }
                                    }
                                    // Disconnect from VC server
                                    iExitCode = 0;
                                    // Success: every entity's channels are in sXmlInput, and the
                                    // run ends with code 0.
                                    PrintOutput(iExitCode);
                                }
                                else
                                {
                                    //If VM is powered Off, send dummy data of zero values to PRTG
                                    bool vmPoweredOff = false;
                                    bool vmsuspended = false;
                                    // An empty result while metric ids exist is explained by power
                                    // state: poweredOff or suspended for VMs, a notResponding
                                    // connection for hosts.
                                    if (entityType.Equals("VirtualMachine"))
                                    {
                                        VirtualMachineSummary summary = (VirtualMachineSummary)getProperties(pkgColdPerfSpec.entity, new string[] { "summary" })[0];
                                        powerState = System.Convert.ToString(summary.runtime.powerState);
                                        vmPoweredOff = powerState.Equals("poweredOff");
                                        vmsuspended = powerState.Equals("suspended");
                                    }
                                    else if (entityType.Equals("HostSystem"))
                                    {
                                        HostListSummary hlsummary = (HostListSummary)getProperties(pkgColdPerfSpec.entity, new string[] { "summary" })[0];
                                        powerState = System.Convert.ToString(hlsummary.runtime.connectionState);
                                        if (powerState.Equals("notResponding"))
                                        {
                                            vmPoweredOff = true;
                                        }
                                    }
                                    // Only those cases get the powered-off handling; an entity
                                    // that is running but returns no values is an error.
                                    if( vmPoweredOff || vmsuspended ){
                                        handlePowerOffState(vmor, Ids, intervalID, entityType, powerState);
                                    }
                                    else {
                                        sErrorMessage = "Performance statistics not available for this entity!";
                                        iExitCode = 2;
                                        PrintOutput(iExitCode);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // With no metric ids at all, the power state is passed empty, so
                        // handlePowerOffState reads it from the summary itself.
                        handlePowerOffState(vmor,Ids, intervalID, entityType, powerState);
                    }
                }
                // Reached only when no entity matched _moid, because every matching path above
                // ends the process.
                iExitCode = 2;
                sErrorMessage = "No machine found with the given MOID: " + _moid;
                PrintOutput(iExitCode);
            }
            else          
            {
                // An empty entity list lands here.
                iExitCode = 2;
                sErrorMessage = "No machines found that are administrated from that host!";
                PrintOutput(iExitCode);
            }                               
        }

        #region Helper Functions
        /// <summary>
        /// Turns one counter value into a result element and adds it to channels under the channel
        /// name, returning the same dictionary. The server's unit key picks the output unit and a
        /// volume-size element. For kilobyte units it also scales data by 1024, so data must then
        /// be integer text.
        /// </summary>
        private static Dictionary<string, string> translateUnits(Dictionary<string, string> channels, string channel, string unit, string data, int isFloat)
        {
            string myunit;
            string units = string.Empty;
            string warntag = string.Empty;
            string printunit = string.Empty;
            bool custom = false;
            switch (unit)
            {
                case "kiloBytesPerSecond":
                    if (channel.StartsWith("Network"))
                    {
                        myunit = "SpeedNet";
                        units = "\t\t<VolumeSize>KiloBit</VolumeSize>" + Environment.NewLine;
                        // 5 KBps on a Network channel becomes 5120, labelled with volume size
                        // KiloBit.
                        data = ((Convert.ToInt64(data) * 1024)).ToString();
                    }
                    else if(channel.StartsWith("Disk"))
                    {
                       myunit = "SpeedDisk";
                       // Disk throughput is scaled the same way but labelled MegaBit.
                       units = "\t\t<VolumeSize>MegaBit</VolumeSize>" + Environment.NewLine;
                       data = ((Convert.ToInt64(data) * 1024)).ToString();
                    }
                    else
                    {
                        // Any other channel with this unit is printed as a custom unit named after
                        // the raw unit key.
                        myunit = unit;
                        custom = true;
                    }
                    break;
                case "millisecond":
                    myunit = "TimeResponse";
                    break;
                case "kiloBytes":
                    units = "\t\t<VolumeSize>KiloByte</VolumeSize>" + Environment.NewLine;
                    myunit = "BytesMemory";
                    // 1024 KB becomes 1048576, sent with KiloByte volume size.
                    data = ((Convert.ToInt64(data) * 1024)).ToString();
                    break;
                case "percent":
                    myunit = "CPU";
                    break;
                // Watt leaves custom false, so it is printed as a plain unit named watt rather
                // than as a custom unit.
                case "watt":
                    myunit = unit;
                    break;
                default:
                    myunit = unit;
                    custom = true;
                    break;
            }

            // -a=warn is for a powered-off or suspended machine: channels carry the warning tag only
            // while the sensor's state is a warning, not for a running machine.
            if (_alarm == "warn" && iExitCode == 1)
            {
                warntag = "\t\t\t<warning>1</warning>";
            }
            printunit = "\t<result>" + Environment.NewLine;
            // Custom units carry the unit key in a CustomUnit element and get no volume size.
            if (custom)
            {
                printunit += "\t\t<channel>" + channel + "</channel>" + Environment.NewLine +
            "\t\t<unit>Custom</unit>" + Environment.NewLine+
            "			<CustomUnit>" + myunit + "</CustomUnit>" + Environment.NewLine +
            "\t\t<float>" + isFloat + "</float>" + Environment.NewLine +
            "\t\t<value>" + data + "</value>" + Environment.NewLine;
            }
            else
            {
                printunit += "\t\t<channel>" + channel + "</channel>" + Environment.NewLine +
                    "\t\t<unit>" + myunit + "</unit>" + Environment.NewLine + units +
                    "\t\t<float>" + isFloat + "</float>" + Environment.NewLine +
                    "\t\t<value>" + data + "</value>" + Environment.NewLine;
            }
            // When set, the warning tag sits just before the closing result element.
            printunit = printunit + warntag + "\t</result>" + Environment.NewLine;
            channels.Add(channel, printunit);

            return channels;
        }

        /// <summary>
        /// Appends the channels to sXmlInput with CPU usage first and the rest in dictionary order.
        /// A missing CPU usage entry ends the run with an error before any other channel is
        /// appended.
        /// </summary>
        private static void ConstructXMLTree(Dictionary<string, string> channels)
        {
            try
            {
                sXmlInput += channels["CPU usage"];
                channels.Remove("CPU usage");
            }
            catch (KeyNotFoundException ex)
            {
                sErrorMessage = "Performance statistics not available for this entity!";
                iExitCode = 2;
                PrintOutput(iExitCode);
            }
            foreach (KeyValuePair<string, string> de in channels)
            {
                sXmlInput += de.Value;
            }
        }

        /// <summary>
        /// Ends the run. It logs out of the session, then writes either the collected channels with
        /// the summary text (code below 2) or an error block with code and message, and exits with
        /// that code. Assignments inside change the parameter, which shadows the static field, so
        /// the printed and exit code can differ from the field.
        /// </summary>
        private static void PrintOutput(int iExitCode)
        {
            ManagedObjectReference svcRef = new ManagedObjectReference();
            ServiceContent svcContent = new ServiceContent();
            svcRef.type = "ServiceInstance";
            svcRef.Value = "ServiceInstance";
            try
            {
                // Service content is fetched again to reach the session manager for logout; a
                // logout failure turns the run into an error carrying the exception text.
                svcContent = _service.RetrieveServiceContent(svcRef);
                try
                {
                    _service.Logout(svcContent.sessionManager);
                }
                catch (Exception excep)
                {
                    iExitCode = 2;
                    sErrorMessage = excep.Message;
                }
            }
            catch (Exception excep)
            {
                // Also reached before connect has run, when _service is null; an earlier message
                // such as a missing-argument text is kept.
                iExitCode = 2;
                if (string.IsNullOrEmpty(sErrorMessage))
                {
                    sErrorMessage = excep.Message;
                }
            }

            if (iExitCode < 2)
            {
                sXmlInput = sXmlInput +
                "\t<text>" + Environment.NewLine +
                "		" + sXmlSummary + Environment.NewLine +
                "	</text>" + Environment.NewLine +
                "</prtg>";
                // Tabs become two spaces in the printed XML.
                System.Console.WriteLine(sXmlInput.Replace("\t", "  "));
                Environment.Exit(iExitCode);
            }
            else
            {
                // return error code and message
                sErrorMessage = "<prtg>" + Environment.NewLine +
                    "\t<error>" + Environment.NewLine +
                    "\t\t" + iExitCode + Environment.NewLine +
                    "\t</error>" + Environment.NewLine +
                    "\t<text>" + sErrorMessage + "</text>" + Environment.NewLine +
                    "</prtg>";
                // The error block carries only the code and text, with no channels.
                System.Console.WriteLine(sErrorMessage.Replace("\t", "  "));
                Environment.Exit(iExitCode);
            }
        }

        #endregion

        #region Connect Logout
        /// <summary>
        /// Points _service at the sdk path of the given server over HTTPS, reads the service
        /// content and logs in with the given credentials. Any failure prints an error and exits
        /// with code 2, so callers continue only with a logged-in session.
        /// </summary>
        private void connect(string url, string usid,
                             string pwd)
        {

            // Installs the certificate policy process-wide before the first HTTPS request; it
            // decides which server certificates the connection accepts.
            ServicePointManager.CertificatePolicy = new CertPolicy();
            _svcRef.type = "ServiceInstance";
            _svcRef.Value = "ServiceInstance";
            try
            {
                string vcURL = string.Format("https://{0}/sdk", url);
                _service = new VimService();
                _service.Url = vcURL;
                // The login session is carried as a cookie; without a container, later calls on
                // _service would not send it.
                _service.CookieContainer = new CookieContainer();
                // Service content is readable before login and provides the session manager that
                // Login needs.
                _sic = _service.RetrieveServiceContent(_svcRef);
                _service.LoginCompleted += new LoginCompletedEventHandler(_service_LoginCompleted);
                _session = _service.Login(_sic.sessionManager, usid, pwd, null);
            }
            catch (Exception excep)
            {
                iExitCode = 2;
                sErrorMessage = excep.Message;
                PrintOutput(iExitCode);
            }
        }
        private void _service_LoginCompleted(object sender, LoginCompletedEventArgs e)
        { 
        }
        #endregion

        /// <summary>
        /// Fills the static settings from switches of the form -x=value or the bare -h and -c, then
        /// checks that user, password, server and a mode are present. Errors print and exit. Fewer
        /// than four arguments print help, except when the first argument is -t, which prints the
        /// test text.
        /// </summary>
        private static void CheckCommandLineArguments(string[] str)
        {
            // The body runs only when there is at least one argument; with none, the loop is
            // skipped and the missing-credential error below applies.
            foreach (string argtest in str) {
                if (str.Length < 4) {
                    if (str[0] == "-t") {
                        PrintTest();
                        Environment.Exit(0);
                    }
                    else {
                        ShowHelp();
                        Environment.Exit(1);
                    }
                }
            }
            // Default applied before parsing so that a later -a= can override it.
            _alarm = "ignore";
            foreach (string arg in str)
            {
                try {
                    // The switch key is the first three characters. Shorter arguments fall back to
                    // two, as with "-h" or "-c", and one-character arguments are skipped.
                    casetype = arg.Substring(0, 3);
                } catch (ArgumentOutOfRangeException e) {
                    if (arg.Length > 1) {
                        casetype = arg.Substring(0, 2);
                    }
                    else {
                       continue;
                    }
                }
                try{
                switch (casetype)
                {
                    case "-u=":
                        _user = arg.Substring(3);
                        break;
                    case "-p=":                        
                        _password = arg.Substring(3);
                        break;                        
                    case "-s=":
                        _url = arg.Substring(3);
                        break;                                            
                    case "-a=":                        
                        _alarm = arg.Substring(3);                        
                        break;                                            
                    case "-i=":
                        // Convert.ToInt32 raises FormatException for non-numeric text, which the
                        // catch below does not cover.
                        _interval = Convert.ToInt32(arg.Substring(3));
                        break;
                    case "-l=":
                        _VMorHost = arg.Substring(3);
                        // Each mode switch overwrites _option, so the last one given decides the
                        // mode.
                        _option = casetype;
                        break;
                    case "-h":
                        _option = casetype;
                        break;
                    case "-m=":                                               
                        _option = casetype;
                        _moid = arg.Substring(3);
                        break;
                     case "-o=":                                               
                        _option = casetype;
                        _moid = arg.Substring(3);
                        break;
                    case "-c":
                        _check = true;
                        break;
                    // Unknown switches print help. ShowHelp exits with 1 itself, so the code 2 set
                    // here is not what the process returns.
                    default:
                        iExitCode = 2;
                        ShowHelp();
                        Environment.Exit(iExitCode);
                        break;
                }
                }catch (ArgumentOutOfRangeException exe) {
                    ShowHelp();
                    Environment.Exit(1);
                }
                
            }
            // Checked in this order, so missing credentials are reported before a missing server.
            // PrintOutput runs here before any connection, fails on the null _service and reports
            // the message with code 2.
            if (String.IsNullOrEmpty(_user) || String.IsNullOrEmpty(_password))
            {
                iExitCode = 2;
                sErrorMessage = "Please enter the VMware user and password in the device";
                PrintOutput(iExitCode);
            }
            else if (String.IsNullOrEmpty(_url))
            {
                iExitCode = 2;
                sErrorMessage = "missing necessary parameter URL";
                PrintOutput(iExitCode);
            }
            else if (!_check && (String.IsNullOrEmpty(_option)))
            {
                iExitCode = 2;
                sErrorMessage = "missing necessary parameter";
                PrintOutput(iExitCode);
            }
        }

        /// <summary>
        /// Searches virtual machines first, then hosts, reading config.uuid or hardware.uuid from
        /// each and returning the MOID of the first exact match; with none it returns "notFound".
        /// Each entity costs its own property request.
        /// </summary>
        private string getMoIDfromUUID(string uuid)
        {
            ManagedObjectReference vmMor = null;
            string [] types = new string[] {"VirtualMachine", "HostSystem"};
            string uuidFound= string.Empty;
            string uuidGetter= string.Empty;
            foreach (string t in types) {
                if (t.Equals("VirtualMachine")) {
                    uuidGetter = "config";
                }
                else if (t.Equals("HostSystem")){
                    uuidGetter = "hardware";
                }
                ArrayList vmmors = GetDecendentMoRefs(null, t);
                if (vmmors != null && vmmors.Count > 0)
                {
                    for (int j = 0; j < vmmors.Count; j++)
                    {
                        vmMor = (ManagedObjectReference)((object[])vmmors[j])[0];
                        uuidFound = (string)getProperties(vmMor, new string[] { uuidGetter + ".uuid" })[0];
                        if (uuidFound != null && uuidFound.Equals(uuid))
                        {
                            return vmMor.Value;
                        }
                    }
                }
            }

            return "notFound";
        }

        #region PRTG Helper Functions
        /// <summary>
        /// Convenience for a single property; returns null when the server sends nothing for that
        /// path.
        /// </summary>
        public static object getObjectProperty(
            ManagedObjectReference moRef,
            string propertyName)
        {

            return
                getProperties(moRef, new string[] { propertyName })[0];
        }

        /// <summary>
        /// Reads the given property paths of one managed object in a single RetrieveProperties call
        /// and returns their values in the order of properties; a request for {"summary"} yields
        /// the summary at index 0. Paths the server does not return stay null, and exceptions reach
        /// the caller unchanged.
        /// </summary>
        public static object[] getProperties(
            ManagedObjectReference moRef,
            string[] properties)
        {
            object[] vals = null;
            try
            {
                PropertySpec pSpec = new PropertySpec();
                pSpec.type = moRef.type;
                pSpec.pathSet = properties;
                ObjectSpec oSpec = new ObjectSpec();
                oSpec.obj = moRef;
                PropertyFilterSpec pfSpec = new PropertyFilterSpec();
                pfSpec.propSet = new PropertySpec[] { pSpec };
                pfSpec.objectSet = new ObjectSpec[] { oSpec };

                ManagedObjectReference svcRef = new ManagedObjectReference();
                svcRef.type = "ServiceInstance";
                svcRef.Value = "ServiceInstance";
                // Service content is fetched on every call to reach the property collector, since
                // this static method has no access to _sic.
                ServiceContent svcContent = _service.RetrieveServiceContent(svcRef);

                ObjectContent[] ocs = _service.RetrieveProperties(svcContent.propertyCollector, new PropertyFilterSpec[] { pfSpec });
                vals = new object[properties.Length];
                if (ocs != null)
                {
                    for (int oc = 0; oc < ocs.Length; oc++)
                    {
                        ObjectContent oCont = ocs[oc];
                        DynamicProperty[] dps = oCont.propSet;
                        if (dps != null)
                        {
                            for (int dp = 0; dp < dps.Length; dp++)
                            {
                                DynamicProperty dProp = dps[dp];
                                // Matches by exact path name, so each value lands at the index of
                                // the path that requested it.
                                for (int p = 0; p < vals.Length; p++)
                                {
                                    if (properties[p].Equals(dProp.name))
                                    {

                                        vals[p] = dProp.val;
                                    }
                                }
                            }
                        }
                    }
                }
            } catch (Exception exc) {
                throw;
            }
            return vals;
        }

        /// <summary>
        /// Lists every object of the given type reachable from root, or from the root folder when
        /// root is null, through the full traversal. Each item is an object[] pair of reference and
        /// name, and an empty result gives an empty list, not null.
        /// </summary>
        public ArrayList GetDecendentMoRefs(ManagedObjectReference root, string type)
        {
            string[][] typeinfo = new string[][]
            {
                new string[] {type, "name"}
            };

            ObjectContent[] ocs = GetContentsRecursively(null, root, typeinfo, true);
            ArrayList moRefs = new ArrayList();

            if (ocs == null || ocs.Length == 0)
            {
                return moRefs;
            }

            ObjectContent oc = null;
            ManagedObjectReference mor = null;
            DynamicProperty[] dps = null;
            string mName = null;
            for (int oci = 0; oci < ocs.Length; oci++)
            {
                oc = ocs[oci];
                mor = oc.obj;
                dps = oc.propSet;
                // Keeps only objects whose type equals the requested one.
                if ((type == null) || (type != null && mor.type.Equals(type)))
                {
                    if (dps.Length > 0)
                    {
                        mName = (string)dps[0].val;

                    }
                    moRefs.Add(new object[] { mor, mName });
                    // Reset so that an object without a returned name gets null, not the previous
                    // object's name.
                    mName = null;
                }

            }
            return moRefs;
        }

        /// <summary>
        /// Groups typeinfo rows by their first element, the type, and treats the rest of each row
        /// as property paths, dropping duplicates. A type with no paths is read with all set to
        /// true. {{"HostSystem","name"}} gives one spec for HostSystem with the path name, and the
        /// order of specs follows Hashtable enumeration.
        /// </summary>
        public PropertySpec[] BuildPropertySpecArray(string[][] typeinfo)
        {
            Hashtable dataToRead = new Hashtable();
            for (int ti = 0; ti < typeinfo.Length; ti++)
            {
                Hashtable tInfo = (Hashtable)dataToRead[typeinfo[ti][0]];
                if (tInfo == null)
                {
                    tInfo = new Hashtable();
                    dataToRead[typeinfo[ti][0]] = tInfo;
                }
                // The flag only serves to skip index 0, the type, in the loop below.
                bool first2ElementsOK = false;

                for (int pi = 0; pi < typeinfo[ti].Length; pi++)
                {
                    string prop = typeinfo[ti][pi];
                    if (first2ElementsOK)
                    {
                        if (!tInfo.Contains(prop))
                        {
                            tInfo[prop] = string.Empty;
                        }
                    }
                    else
                    {
                        first2ElementsOK = true;
                    }
                }
            }

            ArrayList pSpecs = new ArrayList();
            foreach (string key in dataToRead.Keys)
            {
                PropertySpec pSpec = new PropertySpec();
                Hashtable filtTInfo = (Hashtable)dataToRead[key];
                pSpec.type = key;
                pSpec.all = filtTInfo.Count == 0;
                pSpec.pathSet = new string[filtTInfo.Count];
                int index = 0;
                foreach (string key2 in filtTInfo.Keys)
                {
                    pSpec.pathSet[index++] = key2;
                }
                pSpecs.Add(pSpec);
            }
            return (PropertySpec[])pSpecs.ToArray(typeof(PropertySpec));
        }

        /// <summary>
        /// Maps group.name keys to channel display names and returns null for anything else.
        /// </summary>
        public string getPerformenceCounter(string counterId)
        {
            switch (counterId)
            {
                case "net.transmitted":
                    return "Network transmitted";
                case "datastore.totalWriteLatency":
                    return "Datastore total WriteLatency";
                case "datastore.totalReadLatency":
                    return "Datastore total ReadLatency";
                case "net.received":
                    return "Network received";
                case "mem.consumed":
                    return "Memory consumed";
                case "power.power":
                    return "Power";
                case "mem.active":
                    return "Memory active";
                case "disk.write":
                    return "Disk write";
                case "disk.read":
                    return "Disk read";
                case "net.usage":
                    return "Network usage";
                case "disk.usage":
                    return "Disk usage";
                case "cpu.usage":
                    return "CPU usage";
                default:
                    return null;
            }
        }
        /// <summary>
        /// Describes how the property collector walks the inventory from a folder. Folders lead
        /// into child entities and datacenters into their host and VM folders. Compute resources
        /// lead into hosts and resource pools, pools into child pools and VMs, and hosts into VMs.
        /// Specs refer to each other by name through selectSet entries, so those names must match
        /// exactly.
        /// </summary>
        public SelectionSpec[] buildFullTraversal()
        {
            TraversalSpec rpToVm = new TraversalSpec();
            rpToVm.name = "rpToVm";
            rpToVm.type = "ResourcePool"; rpToVm.path = "vm";
            rpToVm.skip = false;
            rpToVm.skipSpecified = true;
            TraversalSpec rpToRp = new TraversalSpec();// To child resource pool
            rpToRp.name = "rpToRp";
            rpToRp.type = "ResourcePool";
            rpToRp.path = "resourcePool";
            rpToRp.skip = false;
            rpToRp.skipSpecified = true;
            // Recursion: a pool revisits rpToRp for nested pools and rpToVm for their VMs.
            rpToRp.selectSet = new SelectionSpec[]
                  {
                        new SelectionSpec(),
                        new SelectionSpec()
                  };
            rpToRp.selectSet[0].name = "rpToRp";
            rpToRp.selectSet[1].name = "rpToVm";
            TraversalSpec crToRp = new TraversalSpec();
            crToRp.name = "crToRp";
            crToRp.type = "ComputeResource";
            crToRp.path = "resourcePool";
            crToRp.skip = false;
            crToRp.skipSpecified = true;
            crToRp.selectSet = new SelectionSpec[]
                  {
                        new SelectionSpec(),
                        new SelectionSpec()
                  };
            crToRp.selectSet[0].name = "rpToRp";
            crToRp.selectSet[1].name = "rpToVm";
            TraversalSpec crToH = new TraversalSpec();// Between compute resource and host
            crToH.name = "crToH";
            crToH.type = "ComputeResource";
            crToH.path = "host";
            crToH.skip = false;
            crToH.skipSpecified = true;
            TraversalSpec dcToHf = new TraversalSpec();// Between data center and host folder
            dcToHf.name = "dcToHf";
            dcToHf.type = "Datacenter";
            dcToHf.path = "hostFolder";
            dcToHf.skip = false;
            dcToHf.skipSpecified = true;
            dcToHf.selectSet = new SelectionSpec[]
                  {
                        new SelectionSpec()
                  };
            dcToHf.selectSet[0].name = "visitFolders";
            TraversalSpec dcToVmf = new TraversalSpec();// Between data center and vm folder
            dcToVmf.name = "dcToVmf";
            dcToVmf.type = "Datacenter";
            dcToVmf.path = "vmFolder";
            dcToVmf.skip = false;
            dcToVmf.skipSpecified = true;
            dcToVmf.selectSet = new SelectionSpec[]
                  {
                        new SelectionSpec()
                  };
            dcToVmf.selectSet[0].name = "visitFolders";
            TraversalSpec HToVm = new TraversalSpec();// Between host and VM
            HToVm.name = "HToVm";
            HToVm.type = "HostSystem";
            HToVm.path = "vm";
            HToVm.skip = false;
            HToVm.selectSet = new SelectionSpec[]
                  {
                        new SelectionSpec()
                  };
            HToVm.selectSet[0].name = "visitFolders";
            // The entry spec. The root is a folder, so traversal starts here and fans out to all
            // the other specs.
            TraversalSpec visitFoldersSpec = new TraversalSpec();// For going down the tree
            visitFoldersSpec.name = "visitFolders";
            visitFoldersSpec.type = "Folder";
            visitFoldersSpec.path = "childEntity";
            visitFoldersSpec.skip = false;
            visitFoldersSpec.skipSpecified = true;
            visitFoldersSpec.selectSet = new SelectionSpec[]
                  {
                        new SelectionSpec(),
                        new SelectionSpec(),
                        new SelectionSpec(),
                        new SelectionSpec(),
                        new SelectionSpec(),
                        new SelectionSpec(),
                        new SelectionSpec()
                  };
            visitFoldersSpec.selectSet[0].name = "visitFolders";
            visitFoldersSpec.selectSet[1].name = "dcToHf";
            visitFoldersSpec.selectSet[2].name = "dcToVmf";
            visitFoldersSpec.selectSet[3].name = "crToH";
            visitFoldersSpec.selectSet[4].name = "crToRp";
            visitFoldersSpec.selectSet[5].name = "HToVm";
            visitFoldersSpec.selectSet[6].name = "rpToVm";

            // All named specs are returned together so the collector can resolve the name
            // references between them.
            return new SelectionSpec[]{ visitFoldersSpec,
               dcToVmf, dcToHf, crToH, crToRp, rpToRp, HToVm, rpToVm};
        }

        /// <summary>
        /// Runs one RetrieveProperties over the whole inventory below root. Null collector and root
        /// default to the session's property collector and root folder, and null or empty typeinfo
        /// returns null without a call.
        /// </summary>
        public ObjectContent[] GetContentsRecursively(
            ManagedObjectReference collector, ManagedObjectReference root, string[][] typeinfo,
            bool recurse)
        {
            if (typeinfo == null || typeinfo.Length == 0)
            {
                return null;
            }

            if (collector == null)
            {
                collector = _sic.propertyCollector;
            }
            if (root == null)
            {
                root = _sic.rootFolder;
            }

            SelectionSpec[] selectionSpecs = null;
            // Without recursion no selectSet is sent, so only the root object itself is examined.
            if (recurse)
            {
                selectionSpecs = buildFullTraversal();
            }

            PropertySpec[] propspecary = BuildPropertySpecArray(typeinfo);

            PropertyFilterSpec pfs = new PropertyFilterSpec();
            pfs.propSet = propspecary;
            pfs.objectSet = new ObjectSpec[] { new ObjectSpec() };
            pfs.objectSet[0].obj = root;
            pfs.objectSet[0].skip = false;
            pfs.objectSet[0].selectSet = selectionSpecs;

            return _service.RetrieveProperties(collector, new PropertyFilterSpec[] { pfs });
        }

        /// <summary>
        /// Prints every object of entityType as a result with its name and MOID, sorted, and exits
        /// with code 0. With no objects the run still succeeds, with only the summary.
        /// </summary>
        private void printListofVMOrHostNames(string entityType)
        {
            ManagedObjectReference vmor = null;
            ArrayList vmmors = GetDecendentMoRefs(null, entityType);
            if (vmmors != null && vmmors.Count > 0)
            {
                List<string> vmsnames = new List<string>();
                for (int j = 0; j < vmmors.Count; j++)
                {
                    vmor = (ManagedObjectReference)((object[])vmmors[j])[0];
                    string vmname = (string)((object[])vmmors[j])[1];
                    if (vmor != null)
                    {
                        // Names pass through SecurityElement.Escape so characters such as
                        // ampersands and angle brackets do not break the XML; the MOID is inserted
                        // unchanged.
                        vmsnames.Add("<result>" + Environment.NewLine +
                            "<name>" + System.Security.SecurityElement.Escape(vmname) + "</name>" + Environment.NewLine +
                            "<id>" + vmor.Value + "</id>" + Environment.NewLine +
                            "</result>" + Environment.NewLine);
                    }
                }
                // Every entry starts with the same prefix before the escaped name, so sorting the
                // strings orders them by name.
                vmsnames.Sort();
                foreach (string hostname in vmsnames) {
                    sXmlInput = sXmlInput + hostname;
                }
            }
            iExitCode = 0;
            PrintOutput(iExitCode);
        }
        #endregion

        #region HelperApplication
        /// <summary>
        /// Appends a time-stamped line to a log file beside the entry assembly when debug is true.
        /// The file name combines _moid at the time of the call with the start time, as in
        /// Logfile_vm-42_9_5_3.log. A run whose _moid changes, as with -o=, therefore writes to
        /// more than one file.
        /// </summary>
        public void LogMessageToFile(string msg)
        {
            if (debug)
            {
                //get the directory of the entry assembly
                System.Reflection.Assembly a = System.Reflection.Assembly.GetEntryAssembly();
                string path = System.IO.Path.GetDirectoryName(a.Location);

                // cLogfile is already a full path, so the later Path.Combine returns it with the
                // time and extension appended.
                string cLogfile = System.IO.Path.Combine(path, "Logfile_" + _moid + "_");

                //log file name
                string logfile = string.Format("{0}_{1}_{2}", startTime.Hour, startTime.Minute, startTime.Second);

                //create a new file stream or append to the existing file
                StreamWriter sw = System.IO.File.AppendText(System.IO.Path.Combine(path, cLogfile + logfile + ".log"));

                try
                {
                    //create a log entry and write it to the file
                    string logEntry = string.Format("{0:G}: {1}.", System.DateTime.Now, msg);
                    sw.WriteLine(logEntry);
                }
                finally
                {
                    //close the file stream
                    sw.Close();
                }
            }
        }
        #endregion
    }
}
