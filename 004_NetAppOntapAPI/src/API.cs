/*
 * Builds NaElement requests for ONTAP API calls and flattens their replies into string
 * dictionaries. Most requests for a single object go through Query, which nests a query down a
 * path of elements, while perf and version calls are built directly. convertToDictionary picks the
 * reading by CounterClass. It uses Fields, which flattens every leaf below an element by its name
 * with the first one winning, and Map, which keys records by a name field with their uuid as the
 * value. The CounterClass passed must match the kind of call that produced the reply.
 */
using System.Collections.Generic;
using System.Linq;
using NetApp.Manage;

namespace NetAppOntapAPI
{
    /// <summary>
    /// Builds the ONTAP API calls NetAppServer sends and turns their results into dictionaries.
    /// </summary>
    public static class API
    {
        public enum NetAppObjects { Disk, IO, System, Aggregate, Nic, Lif }

        /// <summary>
        /// How a result is read: Version, API and Instance give field or counter values, Details,
        /// SpareDisks and Aggregate one record's fields, Nic, Volume, Lun and Snapshot a list that maps
        /// a name to its uuid.
        /// </summary>
        public enum CounterClass { Version, API, Instance, Details, SpareDisks, Aggregate, Nic, Volume, Lun, Snapshot }

        private const string AttributesList = "attributes-list";

        // The names of the filer's performance objects
        private static readonly Dictionary<NetAppObjects, string> PerfObjects = new Dictionary<NetAppObjects, string>
        {
            { NetAppObjects.Disk, "disk" },
            { NetAppObjects.IO, "volume" },
            { NetAppObjects.System, "system:node" },
            { NetAppObjects.Aggregate, "aggregate" },
            { NetAppObjects.Nic, "nic_common" },
            { NetAppObjects.Lif, "lif" }
        };

        public static NaElement GetSystemVersion()
        {
            return new NaElement("system-get-version");
        }

        public static NaElement GetOntapiVersion()
        {
            return new NaElement("system-get-ontapi-version");
        }

        public static NaElement GetPerfObj(NetAppObjects obj, string uuid)
        {
            // The request names the perf object and asks for exactly one instance by its uuid.
            var call = new NaElement("perf-object-get-instances");
            call.AddNewChild("objectname", PerfObjects[obj]);
            var uuids = new NaElement("instance-uuids");
            uuids.AddNewChild("instance-uuid", uuid);
            call.AddChildElement(uuids);
            return call;
        }

        public static NaElement ListPerfObj(NetAppObjects obj)
        {
            var call = new NaElement("perf-object-instance-list-info-iter");
            call.AddNewChild("objectname", PerfObjects[obj]);
            return call;
        }

        public static NaElement GetSystemNode(string uuid)
        {
            return Query("system-node-get-iter", uuid, "node-details-info", "node-uuid");
        }

        public static NaElement CheckSpareDisks(string node)
        {
            var call = new NaElement("aggr-check-spare-low");
            call.AddNewChild("node", node);
            return call;
        }

        public static NaElement GetSpareDisks(string node)
        {
            return Query("aggr-spare-get-iter", node, "aggr-spare-disk-info", "original-owner");
        }

        public static NaElement GetAggregate(string uuid)
        {
            return Query("aggr-get-iter", uuid, "aggr-attributes", "aggregate-uuid");
        }

        public static NaElement GetVolume(string uuid)
        {
            // This builds volume-get-iter, then query, volume-attributes and volume-id-attributes,
            // with instance-uuid holding the uuid.
            return Query("volume-get-iter", uuid, "volume-attributes", "volume-id-attributes", "instance-uuid");
        }

        public static NaElement GetLuns(string uuid)
        {
            return Query("lun-get-iter", uuid, "lun-info", "uuid");
        }

        public static NaElement GetLunInfo(string path)
        {
            return Query("lun-stats-get-iter", path, "lun-stats-info", "path");
        }

        public static NaElement GetVolumeSnapshots(string volumeUUID)
        {
            return Query("snapshot-get-iter", volumeUUID, "snapshot-info", "volume-provenance-uuid");
        }

        /// <summary>
        /// An empty id asks for every relationship.
        /// </summary>
        public static NaElement GetSnapMirror(string id)
        {
            // Only the empty string asks for all relationships; a null id still goes through
            // Query.
            return id == "" ? new NaElement("snapmirror-get-iter") : Query("snapmirror-get-iter", id, "snapmirror-info", "relationship-id");
        }

        /// <summary>
        /// An iter call whose query holds the value at the path of elements given ("*" matches any).
        /// </summary>
        private static NaElement Query(string api, string value, params string[] path)
        {
            var call = new NaElement(api);
            var parent = new NaElement("query");
            call.AddChildElement(parent);
            // Every name but the last becomes a nested element, and the last one becomes the leaf
            // that holds the value. For example, GetAggregate("u1") gives aggr-get-iter, then
            // query, then aggr-attributes, with aggregate-uuid "u1".
            foreach (var name in path.Take(path.Length - 1))
            {
                var child = new NaElement(name);
                parent.AddChildElement(child);
                parent = child;
            }
            parent.AddNewChild(path.Last(), value);
            return call;
        }

        /// <summary>
        /// With a uuid, Details and Aggregate read the record that holds it, else the first one.
        /// </summary>
        public static Dictionary<string, string> convertToDictionary(NaElement result, CounterClass counterClass, string uuid = null)
        {
            // A reply with no attributes-list gives no records. Then Details and Aggregate return
            // an empty dictionary, SpareDisks reports count "0" and size "0", and the mapped
            // classes return an empty map.
            var records = result.GetChildByName(AttributesList)?.GetChildren() ?? new List<NaElement>();
            switch (counterClass)
            {
                case CounterClass.Version:
                case CounterClass.API:
                    // The whole reply is flattened, so every leaf field of the version reply
                    // becomes an entry.
                    return Fields(result);
                case CounterClass.Instance:
                    var counters = result.GetChildByName("instances")?.GetChildByName("instance-data")?.GetChildByName("counters");
                    // Only the first instance-data is read. ToDictionary throws if two counters
                    // share a name.
                    return (counters?.GetChildren() ?? new List<NaElement>())
                        .ToDictionary(c => c.GetChildContent("name"), c => c.GetChildContent("value"));
                case CounterClass.Details:
                case CounterClass.Aggregate:
                    // The uuid is looked for in every flattened field of a record, not in one
                    // named field. With no uuid, or no record containing it, the first record is
                    // used.
                    var record = records.FirstOrDefault(r => uuid != null && Fields(r).ContainsValue(uuid)) ?? records.FirstOrDefault();
                    return record == null ? new Dictionary<string, string>() : Fields(record);
                case CounterClass.SpareDisks:
                    return new Dictionary<string, string>
                    {
                        { "spare-disk-count", records.Count.ToString() },
                        { "spare-disk-size", records.Sum(r => long.Parse(Fields(r)["usable-size"])).ToString() }
                    };
                case CounterClass.Volume:
                    return Map(records, "name", "instance-uuid");
                case CounterClass.Lun:
                    return Map(records, "path", "uuid");
                case CounterClass.Snapshot:
                    return Map(records, "name", "snapshot-instance-uuid");
                case CounterClass.Nic:
                // Nic and any value not listed above map each name to its uuid.
                default:
                    return Map(records, "name", "uuid");
            }
        }

        /// <summary>
        /// Every field below the element by its name; of fields with the same name the first counts.
        /// </summary>
        private static Dictionary<string, string> Fields(NaElement element)
        {
            var fields = new Dictionary<string, string>();
            foreach (var child in element.GetChildren())
            {
                // A leaf gives its own name and content, and an element with children is flattened
                // recursively, which drops the parent names. Fields are added depth first, so a
                // field inside an earlier child beats a field with the same name that comes later.
                var children = child.GetChildren().Count == 0
                    ? new Dictionary<string, string> { { child.GetName(), child.GetContent() } }
                    : Fields(child);
                foreach (var field in children.Where(f => !fields.ContainsKey(f.Key)))
                {
                    fields.Add(field.Key, field.Value);
                }
            }
            return fields;
        }

        private static Dictionary<string, string> Map(List<NaElement> records, string name, string uuid)
        {
            var map = new Dictionary<string, string>();
            foreach (var fields in records.Select(Fields))
            {
                // A later record with the same name replaces the earlier one. A record lacking
                // either field throws KeyNotFoundException.
                map[fields[name]] = fields[uuid];
            }
            return map;
        }
    }
}
