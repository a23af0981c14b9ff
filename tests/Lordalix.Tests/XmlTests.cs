/*
 * Checks the exact PRTG XML that Prtg and PrtgMeta write: each Result becomes a result element
 * whose optional tags appear only when set, an error replaces every result, and text is escaped.
 */
using System.IO;
using System.Text;
using Lordalix.Xml;
using Xunit;

namespace LordalixTests
{
    public class XmlTests
    {
        [Fact]
        public void WritesResultsAndText()
        {
            var prtg = new Prtg(text: "fine");
            prtg.Results.Add(new Result("Count", 42));
            // A fractional value adds float 1 to the output, which the integer Count result lacks.
            prtg.Results.Add(new Result("Lag", 1.5) { Unit = UnitType.TimeHours, DecimalMode = DecimalModeType.Auto });
            prtg.Results.Add(new Result("Healthy", 1) { Unit = UnitType.Custom, CustomUnit = "x", ValueLookup = "yesno", Mode = ModeType.Difference });
            var stream = new MemoryStream();
            prtg.Print(stream);
            // Line breaks and two-space indents are stripped so the expected string can be written
            // flat.
            var xml = Encoding.UTF8.GetString(stream.ToArray()).Replace("\r", "").Replace("\n", "").Replace("  ", "");
            Assert.Equal("<prtg><result><channel>Count</channel><value>42</value></result>"
                + "<result><channel>Lag</channel><value>1.5</value><unit>TimeHours</unit><float>1</float><DecimalMode>Auto</DecimalMode></result>"
                + "<result><channel>Healthy</channel><value>1</value><unit>Custom</unit><CustomUnit>x</CustomUnit><Mode>Difference</Mode><ValueLookup>yesno</ValueLookup></result>"
                + "<text>fine</text></prtg>", xml);
            Assert.Contains("<value>1.5</value>", prtg.ToString());
        }

        [Fact]
        public void WritesAnErrorWithoutResults()
        {
            var prtg = new Prtg("went <wrong>", true);
            prtg.Results.Add(new Result("Count", 1));
            // The result added before printing is left out, since error output holds only the
            // error flag and the text, with < and > escaped.
            Assert.Equal("<prtg><error>1</error><text>went &lt;wrong&gt;</text></prtg>", prtg.ToString().Replace("\n", "").Replace("  ", ""));
        }

        [Fact]
        public void WritesMetaItems()
        {
            var meta = new PrtgMeta();
            var item = new MetaItem();
            item.Properties.Add("name", "db1");
            item.Properties.Add("row count", "3");
            meta.Items.Add(item);
            // The space in a property name is encoded as _x0020_ to make a valid element name.
            Assert.Equal("<prtg><item><name>db1</name><row_x0020_count>3</row_x0020_count></item></prtg>", meta.ToString().Replace("\n", "").Replace("  ", ""));
        }
    }
}
