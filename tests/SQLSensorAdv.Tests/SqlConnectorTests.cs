/*
 * Calls the SQL connector directly, with no database. It checks that comments are stripped per
 * server type without touching quoted text. It also checks how ParseValue turns each kind of
 * column value into a single PRTG result, and which values it rejects with an ArgumentException.
 */
using System;
using System.Linq;
using System.Text;
using Lordalix.Xml;
using SQLSensorAdv;
using Xunit;

namespace SQLSensorAdvTests
{
    public class SqlConnectorTests
    {
        [Theory]
        [InlineData(ServerType.PostgreSQL, "select '--x' /* a\nb */ , 1 -- c", "select '--x'  , 1 ")]
        [InlineData(ServerType.PostgreSQL, "select 1 # not a comment", "select 1 # not a comment")]
        [InlineData(ServerType.MySQL, "select '#x', 1 # c\nselect 2 -- d", "select '#x', 1 \nselect 2 ")]
        public void RemovesCommentsButNotQuotedText(ServerType type, string query, string expected)
        {
            // Quoted text survives even when it looks like a comment. "#" starts a comment only
            // for MySQL. Stripping a comment leaves the spaces and newline around it in place.
            Assert.Equal(expected, SqlConnector.RemoveComments(query, type));
        }

        /// <summary>
        /// Feeds one value into a fresh Prtg under a channel named "c" and returns that result as
        /// unformatted XML. Single throws unless exactly one result was added.
        /// </summary>
        private static string Parse(object value, bool allowDbNull = false)
        {
            var prtg = new Prtg();
            new SqlConnector().ParseValue(prtg, value, new Channel { Name = "c" }, allowDbNull);
            return prtg.Results.Single().ToXml().ToString(System.Xml.Linq.SaveOptions.DisableFormatting);
        }

        [Fact]
        public void TurnsEachValueTypeIntoAChannel()
        {
            // Whole numbers of any width get no float element, and decimals get float 1.
            Assert.Equal("<result><channel>c</channel><value>-3</value></result>", Parse((short)-3));
            Assert.Contains("<value>4000000000</value></result>", Parse(4000000000u));
            Assert.Contains("<value>5</value></result>", Parse(5UL));
            Assert.Contains("<value>1.25</value><float>1</float>", Parse(1.25m));
            Assert.Contains("<value>1</value></result>", Parse(true));
            // A TimeSpan becomes seconds as a float: 1.5 minutes gives 90.
            Assert.Contains("<value>90</value><float>1</float>", Parse(TimeSpan.FromMinutes(1.5)));
            // A DateTime becomes seconds from a base one day before this value, so it gives 86400.
            Assert.Contains("<value>86400</value><float>1</float>", Parse(new DateTime(1900, 1, 2)));
            Assert.Contains("<value>12</value></result>", Parse("12"));
            // Strings are parsed as numbers, with thousands separators accepted ("1,234.5" gives
            // 1234.5), or else as a time span ("01:00:00" gives 3600).
            Assert.Contains("<value>1234.5</value><float>1</float>", Parse("1,234.5"));
            Assert.Contains("<value>3600</value><float>1</float>", Parse("01:00:00"));
            // A byte array is read as ASCII text and then parsed like a string.
            Assert.Contains("<value>42</value></result>", Parse(Encoding.ASCII.GetBytes("42")));
            Assert.Contains("<value>0</value></result>", Parse(DBNull.Value, true));
        }

        [Fact]
        public void RejectsWhatItCannotParse()
        {
            // DBNull is rejected unless allowDbNull is set; in that case it gives 0. A string that
            // is neither a number nor a time names its value and type, and an unsupported type
            // such as Guid is rejected by type.
            Assert.Equal("c is [DBNull].", Assert.Throws<ArgumentException>(() => Parse(DBNull.Value)).Message);
            Assert.StartsWith("c: \"abc\" [System.String] value can not be parsed.", Assert.Throws<ArgumentException>(() => Parse("abc")).Message);
            Assert.Equal("c: 00000000-0000-0000-0000-000000000000 [System.Guid] datatype can not be parsed",
                Assert.Throws<ArgumentException>(() => Parse(Guid.Empty)).Message);
        }
    }
}
