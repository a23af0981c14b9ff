/*
 * Builds the XML answer of a sensor. Result holds one channel's value as invariant-culture text
 * plus optional display settings. Prtg gathers Results and a text into a prtg element, or gives
 * only an error and its text. PrtgMeta builds the same kind of element from meta-scan items whose
 * properties can have any names. Both print through the shared Write, either to standard output or
 * to a given stream.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml.Linq;

namespace Lordalix.Xml
{
    public enum UnitType
    {
        BytesBandwidth, BytesMemory, BytesDisk, Temperature, Percent, TimeResponse, TimeSeconds, TimeHours,
        Custom, Count, CPU, BytesFile, SpeedDisk, SpeedNet
    }

    public enum ModeType { Absolute, Difference }

    public enum DecimalModeType { Auto, All }

    /*
    * Result: one channel of the sensor
    */
    public class Result
    {
        /// <summary>
        /// The value is fixed at construction with the invariant culture, so 1.5 always becomes
        /// "1.5", never "1,5".
        /// </summary>
        private readonly string _value;
        /// <summary>
        /// Only the double constructor sets this, and it makes ToXml add a float element with 1.
        /// </summary>
        private readonly bool _float;

        public Result(string channel, long value)
        {
            Channel = channel;
            _value = value.ToString(CultureInfo.InvariantCulture);
        }

        public Result(string channel, double value)
        {
            Channel = channel;
            _value = value.ToString(CultureInfo.InvariantCulture);
            _float = true;
        }

        public string Channel { get; }
        public UnitType? Unit { get; set; }
        public string CustomUnit { get; set; }
        public ModeType? Mode { get; set; }
        public DecimalModeType? DecimalMode { get; set; }
        public string ValueLookup { get; set; }

        public XElement ToXml()
        {
            // XElement skips null content, so a setting that is not set adds no element. Enum
            // values appear by their names, for example Unit BytesDisk gives a unit element
            // containing "BytesDisk".
            return new XElement("result",
                new XElement("channel", Channel),
                new XElement("value", _value),
                Unit == null ? null : new XElement("unit", Unit),
                CustomUnit == null ? null : new XElement("CustomUnit", CustomUnit),
                _float ? new XElement("float", 1) : null,
                Mode == null ? null : new XElement("Mode", Mode),
                DecimalMode == null ? null : new XElement("DecimalMode", DecimalMode),
                ValueLookup == null ? null : new XElement("ValueLookup", ValueLookup));
        }
    }

    /*
    * Prtg: the sensor's answer, its channels and text, or an error
    */
    public class Prtg
    {
        public Prtg(string text = "", bool error = false)
        {
            Text = text;
            Error = error;
        }

        public List<Result> Results { get; } = new List<Result>();
        public string Text { get; set; }
        public bool Error { get; }

        public XElement ToXml()
        {
            // An error answer leaves out every Result, even when some were added.
            if (Error)
            {
                return new XElement("prtg", new XElement("error", 1), new XElement("text", Text));
            }
            var prtg = new XElement("prtg");
            Results.ForEach(r => prtg.Add(r.ToXml()));
            // The text element always comes after all the results.
            prtg.Add(new XElement("text", Text));
            return prtg;
        }

        public override string ToString()
        {
            return ToXml().ToString();
        }

        /// <summary>
        /// Writes the XML to the stream, or to standard output when it is null.
        /// </summary>
        public void Print(Stream stream = null)
        {
            Write(ToString(), stream);
        }

        internal static void Write(string xml, Stream stream)
        {
            if (stream == null)
            {
                Console.WriteLine(xml);
                return;
            }
            // The writer is flushed but not disposed, because disposing it would also close the
            // caller's stream.
            var writer = new StreamWriter(stream);
            writer.WriteLine(xml);
            writer.Flush();
        }
    }

    /*
    * MetaItem: one found item of a meta scan, its properties by name
    */
    public class MetaItem
    {
        public Dictionary<string, string> Properties { get; } = new Dictionary<string, string>();
    }

    public class PrtgMeta
    {
        public List<MetaItem> Items { get; } = new List<MetaItem>();

        public override string ToString()
        {
            var prtg = new XElement("prtg");
            foreach (var item in Items)
            {
                var element = new XElement("item");
                foreach (var property in item.Properties)
                {
                    // EncodeLocalName escapes characters that XML does not allow in element names,
                    // so a key such as "disk name" becomes the element "disk_x0020_name".
                    element.Add(new XElement(System.Xml.XmlConvert.EncodeLocalName(property.Key), property.Value));
                }
                prtg.Add(element);
            }
            return prtg.ToString();
        }

        public void Print(Stream stream = null)
        {
            Prtg.Write(ToString(), stream);
        }
    }
}
