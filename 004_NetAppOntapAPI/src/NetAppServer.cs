/*
 * Manages one ONTAP connection held in the NaServer field `filer`. Init opens it by trying TLS
 * protocols from strongest to weakest until a version query succeeds. Each getter builds a request
 * through API, sends it through Invoke, and flattens the reply into a string dictionary with
 * API.convertToDictionary. Invoke follows next-tag paging and merges list pages into the first
 * reply. The constructors that take arguments call Init themselves; the parameterless one leaves
 * filer null until Init runs. The chosen protocol is written to the process-wide
 * ServicePointManager.SecurityProtocol, so it also applies to other HTTP connections in the
 * process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lordalix.Config;
using Lordalix.Logging;

namespace NetAppOntapAPI
{
    using NetApp.Manage;

    public class NetAppServer
    {
        /// <summary>
        /// Set only after Connect and a version query both succeed; it ends the retry loop in Init.
        /// </summary>
        private bool connected;
        /// <summary>
        /// Replaced by a new NaServer on every Connect attempt; every request goes through it.
        /// </summary>
        private NaServer filer;
        private bool logging;

        //Connection (TLS) settings
        private readonly List<string> tls = new List<string> {"Tls12", "Tls11", "Tls", "Ssl3"};
        /// <summary>
        /// Position in tls for the next attempt, from 0 (Tls12) to 3 (Ssl3); Init treats a value
        /// above 3 as every protocol having failed.
        /// </summary>
        private int tlsIndex = 0;
        /// <summary>
        /// Default list element whose children Invoke appends from later pages into the first page.
        /// </summary>
        private const string AttributesList = "attributes-list";
        private const string InstancesList = "instances";
        /// <summary>
        /// Does not connect: set the properties and call Init before using any getter, or filer is
        /// still null.
        /// </summary>
        public NetAppServer()
        {
        }

        /// <summary>
        /// Connects right away, so construction fails with whatever Init throws; a null log turns
        /// logging off.
        /// </summary>
        public NetAppServer(string host, int port, string user, string password, bool protocol, int timeout,
            ref Logger log)
        {
            Host = host;
            Port = port;
            User = user;
            Password = password;
            Protocol = protocol;
            Timeout = timeout;
            Log = log;
            Init();
        }

        /// <summary>
        /// Reads the connection settings from the shared Config instance under the keys shown,
        /// including lowercase "port" and "https", then connects like the other constructor.
        /// </summary>
        public NetAppServer(ref Logger log)
        {
            //read all arguments from lordalix string and fill it into params
            var cfg = Config.Instance;
            Host = cfg["Host"] as string;
            User = cfg["User"] as string;
            Password = cfg["Password"] as string;
            Port = (int) cfg["port"];
            Protocol = Convert.ToBoolean(cfg["https"]);
            Timeout = (int) cfg["Timeout"];
            Log = log;
            Init();
        }

        public string Host { get; set; }
        public int Port { get; set; }
        public string User { get; set; }
        public string Password { get; set; }

        public bool Protocol { get; set; }
        public int Timeout { get; set; }
        public Logger Log { get; set; }

        /// <summary>
        /// Each pass builds a client with the current protocol and probes it with getVersion; only
        /// handshake or send failures move on to the next protocol.
        /// </summary>
        public void Init()
        {
            //if TLS Handshake fails set the TLS variable to a less secure one

            logging = Log != null;
            while (tlsIndex <= 3 && !connected)
            {
                try
                {
                    if (logging) Log.Debug($"Connection to filer with {tls[tlsIndex]}");
                    // Connect only configures the client, so a TLS failure first shows up in the
                    // request made by getVersion.
                    Connect(Host, Port, User, Password, Protocol, Timeout);
                    getVersion();
                    if (logging)
                        Log.Debug($"Connection successful with {tls[tlsIndex]}");

                    connected = true;
                }
                catch (NaAuthException e)
                {
                    // A login failure is not a protocol problem, so it is rethrown at once instead
                    // of trying a weaker protocol.
                    tlsIndex = 0;
                    if (logging) Log.Error($"Authentication failed: {e.Message}");
                    throw;
                }
                catch (System.Net.WebException e) when (e.Status == System.Net.WebExceptionStatus.SecureChannelFailure
                                                        || e.Status == System.Net.WebExceptionStatus.SendFailure)
                {
                    // Only SecureChannelFailure and SendFailure reach this block; any other
                    // exception leaves Init after the finally block runs.
                    if (logging)
                        Log.Debug($"Failed to setup connection: {e.Message}");
                    tlsIndex++;
                    if (logging) Log.Debug($"Changing TLS version to {tls[tlsIndex]}");
                }
                finally
                {
                    // Runs after every attempt. After the fourth failed protocol tlsIndex is 4,
                    // and this throws, replacing any exception already in flight.
                    if (tlsIndex > 3) throw new Exception("Failed opening connection to Filer, check TLS settings");
                }
            }

            // A second request, made only after the loop succeeds, reports the ONTAPI version as
            // "major.minor".
            if (logging) Log.Debug($"Ontapi: {GetAPIVersion()}");
        }

        public void Connect(string host, int port, string user, string password, bool protocol, int timeout)
        {
            // Sets the global protocol before the client is created; the protocol only matters
            // when the transport is HTTPS.
            switch (tls[tlsIndex])
            {
                case "Tls12":
                    System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                    break;
                case "Tls11":
                    System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls11;
                    break;
                case "Tls":
                    System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls;
                    break;
                case "Ssl3":
                    System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Ssl3;
                    break;
                default:
                    filer.TransportType = NaServer.TRANSPORT_TYPE.HTTP;
                    break;
            }

            // `protocol` true selects HTTPS and false selects HTTP, with login-style
            // authentication by the admin user set below.
            filer = new NaServer(host, 1, 3)
            {
                ServerType = NaServer.SERVER_TYPE.FILER,
                TransportType = protocol
                    ? NaServer.TRANSPORT_TYPE.HTTPS
                    : NaServer.TRANSPORT_TYPE.HTTP,
                Port = port,
                Style = NaServer.AUTH_STYLE.LOGIN,
                TimeOut = timeout
            };
            filer.SetAdminUser(user, password);
        }

        public string Info()
        {
            // Needs a client from Connect; otherwise filer is null.
            return $"Port: {filer.Port} TransportType: {filer.TransportType}";
        }
        /// <summary>
        /// Every request passes through here, and the full request and response are logged at debug
        /// level. Being virtual, it can be overridden to change how a request is sent.
        /// </summary>
        protected virtual NaElement InvokeElement(NaElement call)
        {
            if (logging) Log.Debug($"Sent request:\n {call.ToPrettyString("")}");
            NaElement result = filer.InvokeElem(call);
            if (logging) Log.Debug($"Received response:\n {result.ToPrettyString("")}");
            return result;
        }

        /// <summary>
        /// The first reply becomes the result. While the latest reply has a next-tag, its value is
        /// copied into the call's tag and the call is sent again. The children of each later page's
        /// listTag are then appended to the result's listTag. For example, pages of 10, 10 and 5
        /// records give one result with 25 list children. Its other fields, such as num-records,
        /// stay as the first page gave them. The call object keeps the tag child it was given.
        /// </summary>
        public virtual NaElement Invoke(NaElement call, string listTag = AttributesList)
        {
            NaElement result = null;
            NaElement response = null;
            while (HasNextTag(response) || result == null)
            {
                SetNextTag(call, response);
                response = InvokeElement(call);
                if (result == null)
                {
                    result = response;
                }
                else
                {
                    var newParent = response.GetChildByName(listTag);
                    if (newParent == null)
                    {
                        // A later page without the list element ends paging, and the result keeps
                        // the records gathered so far.
                        break;
                    }

                    var existingParent = result.GetChildByName(listTag);
                    foreach (var child in newParent.GetChildren())
                    {
                        existingParent.AddChildElement(child);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// With no previous reply, or an empty next-tag, the call is left as it is, which is what
        /// makes the first request in Invoke untagged.
        /// </summary>
        public static void SetNextTag(NaElement call, NaElement previousResult)
        {
            var nextTag = previousResult?.GetChildByName("next-tag");
            if (string.IsNullOrEmpty(nextTag?.GetContent()))
            {
                return;
            }

            // Adds the tag child on the first follow-up page and overwrites its content later, so
            // the call carries exactly one tag.
            if (call.GetChildByName("tag") == null)
            {
                call.AddNewChild("tag", nextTag.GetContent());
            }
            else
            {
                call.GetChildByName("tag").SetContent(nextTag.GetContent());
            }
        }

        /// <summary>
        /// Checks only that next-tag is present, not that it has content.
        /// </summary>
        public static bool HasNextTag(NaElement element)
        {
            return element?.GetChildByName("next-tag") != null;
        }

        /// <summary>
        /// Init also uses this as the connection probe and discards the result.
        /// </summary>
        public Dictionary<string, string> getVersion()
        {
            var prox = API.GetSystemVersion();
            var result = Invoke(prox, AttributesList);
            return API.convertToDictionary(result, API.CounterClass.Version);
        }

        public Dictionary<string, string> getAPIVersion()
        {
            var prox = API.GetOntapiVersion();
            var result = Invoke(prox, AttributesList);
            return API.convertToDictionary(result, API.CounterClass.API);
        }

        /// <summary>
        /// Fetches performance counters for the single instance `uuid` and flattens them as
        /// instance counters; the IO, NIC and LIF getters below work the same way.
        /// </summary>
        public Dictionary<string, string> getDiskCounter(string uuid)
        {
            var proxy = API.GetPerfObj(API.NetAppObjects.Disk, uuid);
            var result = Invoke(proxy, AttributesList);
            return API.convertToDictionary(result, API.CounterClass.Instance);
        }

        public Dictionary<string, string> getIOCounter(string uuid)
        {
            var proxy = API.GetPerfObj(API.NetAppObjects.IO, uuid);
            var result = Invoke(proxy, AttributesList);
            return API.convertToDictionary(result, API.CounterClass.Instance);
        }

        /// <summary>
        /// Makes four requests. The node details, keyed by uuid, supply the "node" name that the
        /// two spare-disk queries need. The spare-low flag, the spare-disk details and the
        /// performance counters are gathered into `counter` and then merged into `env`.
        /// Dictionary.Add throws ArgumentException on a repeated key, so the keys from these
        /// replies must not overlap.
        /// </summary>
        public Dictionary<string, string> getSystemCounter(string uuid)
        {
            var prox_env_detail = API.GetSystemNode(uuid);
            var result_env_detail = Invoke(prox_env_detail, AttributesList);
            var prox_perf = API.GetPerfObj(API.NetAppObjects.System, uuid);
            var result_perf = Invoke(prox_perf, AttributesList);

            Dictionary<string, string> env = API.convertToDictionary(result_env_detail, API.CounterClass.Details, uuid);
            Dictionary<string, string> counter = API.convertToDictionary(result_perf, API.CounterClass.Instance);

            var proxSpareDisks = API.CheckSpareDisks(env["node"]);
            var resultSpareDisks = Invoke(proxSpareDisks, AttributesList);
            counter.Add("spareDisks", resultSpareDisks.GetChildContent("is-spare-low"));

            var prox_details = API.GetSpareDisks(env["node"]);
            var result_details = Invoke(prox_details, AttributesList);
            var detail_dic = API.convertToDictionary(result_details, API.CounterClass.SpareDisks);
            detail_dic.ToList().ForEach(x => counter.Add(x.Key, x.Value));

            counter.ToList().ForEach(x => env.Add(x.Key, x.Value));

            return env;
        }

        /// <summary>
        /// Merges the aggregate's performance counters into its attribute dictionary; a key present
        /// in both makes Add throw.
        /// </summary>
        public Dictionary<string, string> getAggrCounter(string uuid)
        {
            var prox = API.GetPerfObj(API.NetAppObjects.Aggregate, uuid);
            var result = Invoke(prox, AttributesList);
            var prox_details = API.GetAggregate(uuid);
            var result_details = Invoke(prox_details, AttributesList);
            Dictionary<string, string> counter = API.convertToDictionary(result, API.CounterClass.Instance);
            Dictionary<string, string> attr_dic = API.convertToDictionary(result_details, API.CounterClass.Aggregate, uuid);
            counter.ToList().ForEach(x => attr_dic.Add(x.Key, x.Value));
            return attr_dic;
        }

        public Dictionary<string, string> getNicCounter(string uuid)
        {
            var prox = API.GetPerfObj(API.NetAppObjects.Nic, uuid);
            var result = Invoke(prox, AttributesList);
            return API.convertToDictionary(result, API.CounterClass.Instance);
        }

        /// <summary>
        /// Lists the instances of any object type, but always flattens them with CounterClass.Nic.
        /// </summary>
        public Dictionary<string, string> getInstances(API.NetAppObjects obj)
        {
            var prox = API.ListPerfObj(obj);
            var result = Invoke(prox, AttributesList);
            return API.convertToDictionary(result, API.CounterClass.Nic);
        }

        public Dictionary<string, string> getVolumeCounter(string uuid)
        {
            var prox_details = API.GetVolume(uuid);
            var result_details = Invoke(prox_details, AttributesList);
            var num_of_records = result_details.GetChildContent("num-records");
            // A count of "0" means the uuid matched no volume, and this is reported as an API
            // failure instead of an empty dictionary.
            if (num_of_records.Equals("0")) throw new NaApiFailedException("Wrong UUID: To continue monitoring, please create this sensor anew.");
            return API.convertToDictionary(result_details, API.CounterClass.Details);
        }

        public Dictionary<string, string> getVolumes()
        {
            var prox_details = API.GetVolume("*");
            var result_details = Invoke(prox_details, AttributesList);
            return API.convertToDictionary(result_details, API.CounterClass.Volume);
        }

        /// <summary>
        /// The LUN found by uuid supplies the "path" used for the second lookup. When that lookup
        /// returns records, its entries are merged in, minus path, vserver and block-size, so the
        /// first result's entries are kept. Any other key already present would make Add throw.
        /// </summary>
        public Dictionary<string, string> getLunCounter(string uuid)
        {
            var prox_details = API.GetLuns(uuid);
            var result_details = Invoke(prox_details, AttributesList);
            var counter_lun = API.convertToDictionary(result_details, API.CounterClass.Details);
            var prox_details2 = API.GetLunInfo(counter_lun["path"]);
            var result_details2 = Invoke(prox_details2, AttributesList);
            if (!result_details2.GetChildContent("num-records").Equals("0"))
            {
                var counter_lun2 = API.convertToDictionary(result_details2, API.CounterClass.Details);
                counter_lun2.Remove("path");
                counter_lun2.Remove("vserver");
                counter_lun2.Remove("block-size");
                counter_lun2.ToList().ForEach(x => counter_lun.Add(x.Key, x.Value));
            }

            return counter_lun;
        }

        public Dictionary<string, string> getLuns()
        {
            var prox_details = API.GetLuns("*");
            var result_details = Invoke(prox_details, AttributesList);
            // No LUNs gives an empty dictionary rather than an exception.
            if (result_details.GetChildContent("num-records").Equals("0")) return new Dictionary<string, string>();
            return API.convertToDictionary(result_details, API.CounterClass.Lun);
        }

        public Dictionary<string, string> getLifCounter(string uuid)
        {
            var prox = API.GetPerfObj(API.NetAppObjects.Lif, uuid);
            var result = Invoke(prox, AttributesList);
            return API.convertToDictionary(result, API.CounterClass.Instance);
        }

        public Dictionary<string, string> getVolumeSnapshots(string volumeUUID)
        {
            var proxy = API.GetVolumeSnapshots(volumeUUID);
            var result = Invoke(proxy, AttributesList);
            return API.convertToDictionary(result, API.CounterClass.Snapshot);
        }

        public Dictionary <string, string> GetSnapMirrorInfo(string relationshipID)
        {
            var proxy = API.GetSnapMirror(relationshipID);
            var result = Invoke(proxy, AttributesList);
            // These defaults are returned for any field the reply omits; fields the reply does
            // contain overwrite them, and fields not listed here are added.
            var info = new Dictionary<string, string>()
            {
                {"is-healthy", "false"},
                {"lag-time", "-1"},
                {"unhealthy-reason", "Unknown"},
                {"last-transfer-duration", "-1"},
                {"last-transfer-size", "-1"},
                {"last-transfer-error", ""},
                {"last-transfer-type", ""},
                {"relationship-status", "0"},
                {"resync-failed-count", "-1"},
                {"update-failed-count", "-1"},
                {"mirror-state", "Unknown"},
                {"policy-type", "Unknown"}
            };
            var snapmirrorList = result.GetChildByName(AttributesList);
            if (snapmirrorList == null)
            {
                throw new Exception("SnapMirror not found");
            }

            // Only the first snapmirror-info element in the list is read.
            var snapmirrorInfo = snapmirrorList.GetChildByName("snapmirror-info");
            foreach (var detail in snapmirrorInfo.GetChildren())
            {
                info[detail.GetName()] = detail.GetContent();
            }

            return info;
        }

        public Dictionary<string, string> GetSnapMirrors()
        {
            // An empty relationship id is passed to request the whole list of relationships.
            var proxy = API.GetSnapMirror("");
            var result = Invoke(proxy, AttributesList);
            var details = new Dictionary<string, string>();
            var mirrors = result.GetChildByName(AttributesList);
            if (mirrors == null)
            {
                throw new Exception("No SnapMirrors found");
            }

            // Maps each destination location to its relationship id; a repeated destination makes
            // Add throw.
            foreach (var element in mirrors.GetChildren())
            {
                details.Add(element.GetChildByName("destination-location").GetContent(), 
                    element.GetChildByName("relationship-id").GetContent());
            }

            return details;
        }

        /// <summary>
        /// Joins the two version parts, so major "1" and minor "21" give "1.21"; a missing key
        /// throws KeyNotFoundException.
        /// </summary>
        public string GetAPIVersion()
        {
            var version = getAPIVersion();
            var major = version["major-version"];
            var minor = version["minor-version"];
            return $"{major}.{minor}";
        }

    }

}
