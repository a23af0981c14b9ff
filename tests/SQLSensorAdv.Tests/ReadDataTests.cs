/*
 * Runs the built sensor against the test servers and compares the PRTG XML it prints for ReadData
 * queries. Each way of picking values is covered: by column number, column name, row number and
 * key. The tests also cover message channels, runtime channels, null handling, query files, named
 * channels with units, and the error text for a selector that matches nothing.
 */
using System.IO;
using Xunit;
using static SQLSensorAdvTests.SensorProcess;

namespace SQLSensorAdvTests
{
    public class ReadDataTests
    {
        [Fact]
        public void PostgreSQLByColumnNumberWithMessageAndRunTimeChannels()
        {
            var log = Path.GetTempFileName();
            // Changing "-dbpass=" to "-DBPASS=" still leaves the password masked as *** in the
            // debug file, so that argument name is matched regardless of case. The trailing "--"
            // comment is stripped before the query runs.
            var xml = Run(PostgreSQL.Replace("-dbpass=", "-DBPASS="), "-querytype=ReadData", "-query=select 1 as a, 2.5 as b, 'fine' as c -- a comment",
                "-selectvalue=ColumnId", "-channelids=1|2", "-selectors=0|1", "-isdif=0|-1",
                "-msgselector=2", "-msgtemplate=state: {0}", "-includeruntime=1", "-writefile=" + log);
            Assert.Contains(" dbpass: ***\n", File.ReadAllText(log));
            Assert.Contains("<result><channel>Query Execution Time</channel>", xml);
            Assert.Contains("<result><channel>Affected Rows</channel><value>1</value></result>", xml);
            // Selector 1 picks 2.5, which is written with float 1. An -isdif value of -1 adds Mode
            // Difference, and -msgselector=2 fills the template with column c.
            Assert.Contains("<result><channel>Id 1</channel><value>1</value></result>"
                + "<result><channel>Id 2</channel><value>2.5</value><float>1</float><Mode>Difference</Mode></result>"
                + "<text>state: fine</text>", xml);
            // With a connection string, the password inside it must not reach the debug file
            // either.
            Run(PostgreSQL, "-server=ADOSQL", "-connectionstring=Data Source=db;User Id=sa;Password=s3cret", "-writefile=" + log);
            Assert.DoesNotContain("s3cret", File.ReadAllText(log));
        }

        [Fact]
        public void MySQLByColumnNameWithDeclareParamAndDbNull()
        {
            // The MySQL query carries a declare line and a "#" comment, and @prtg takes the -param
            // value 7.
            var args = new[] { "-querytype=ReadData", "-query=declare @out Int32; select @prtg as p, null as n # the value",
                "-param=7", "-selectvalue=ColumnName", "-channelids=1|2", "-selectors=p|n", "-isdif=0|0" };
            // By default a null column value is an error that names its channel.
            Assert.Equal("<prtg><error>1</error><text>Id 2 is [DBNull].</text></prtg>", Run(MySQL, args));
            // The same arguments plus -handledbnull=0 turn the null into the value 0.
            var xml = Run(MySQL, args[0], args[1], args[2], args[3], args[4], args[5], args[6], "-handledbnull=0");
            Assert.Equal("<prtg><result><channel>Id 1</channel><value>7</value></result>"
                + "<result><channel>Id 2</channel><value>0</value></result><text>Ok</text></prtg>", xml);
        }

        [Fact]
        public void ByRowNumberAndByKeyFromQueryFile()
        {
            var path = Path.GetTempFileName();
            // The query file holds a block comment and a line comment. With KeyValue, the selector
            // is matched against the first column and the value comes from the second: key b gives
            // 20, and message key a gives 10.
            File.WriteAllText(path, "/* rows\n of keys */ select 'a' as k, 10 as v union all select 'b', 20 -- end");
            Assert.Equal("<prtg><result><channel>Id 1</channel><value>20</value></result><text>10</text></prtg>",
                Run(PostgreSQL, "-querytype=ReadData", "-sqlpath=" + path, "-selectvalue=KeyValue",
                    "-channelids=1", "-selectors=b", "-isdif=0", "-msgselector=a", "-msgtemplate={0}"));
            // With RowNumber, the selector is a zero-based row, and the value comes from that
            // row's first column: row 1 gives 20, and row 0 gives "row 10".
            File.WriteAllText(path, "select 10 as v, 'x' as k union all select 20, 'y'");
            Assert.Equal("<prtg><result><channel>Id 1</channel><value>20</value></result><text>row 10</text></prtg>",
                Run(PostgreSQL, "-querytype=ReadData", "-sqlpath=" + path, "-selectvalue=RowNumber",
                    "-channelids=1", "-selectors=1", "-isdif=0", "-msgselector=0", "-msgtemplate=row {0}"));
        }

        [Fact]
        public void OldChannelDefinitionsWhenNoIdsAreGiven()
        {
            // Without -channelids, the channels take their names from -channelnames. An empty
            // -customunits entry adds no CustomUnit element, and -isdif=-1 again gives Mode
            // Difference.
            Assert.Equal("<prtg><result><channel>Size</channel><value>3</value><unit>BytesDisk</unit></result>"
                + "<result><channel>Speed</channel><value>4</value><unit>Custom</unit><CustomUnit>rpm</CustomUnit><Mode>Difference</Mode></result>"
                + "<text>Ok</text></prtg>",
                Run(PostgreSQL, "-querytype=ReadData", "-query=select 3 as a, 4 as b", "-selectvalue=ColumnId",
                    "-channelnames=Size|Speed", "-selectors=0|1", "-units=BytesDisk|Custom", "-customunits=|rpm", "-isdif=0|-1"));
        }

        [Theory]
        [InlineData("ColumnId", "x", "Column number \"x\" is not a valid Integer")]
        [InlineData("ColumnId", "5", "Column \"5\" could not be found in the (first) returned datatable")]
        [InlineData("ColumnName", "nope", "Column \"nope\" could not be found in the returned 1 datatables")]
        [InlineData("RowNumber", "x", "RowNumber \"x\" is not a valid Integer")]
        [InlineData("KeyValue", "c", "Key \"c\" could not be found in the returned datatable")]
        public void SelectorThatFindsNothingIsAnError(string mode, string selector, string message)
        {
            // Each selection mode rejects a selector that cannot be parsed or matches nothing,
            // with its own message.
            Assert.Equal("<prtg><error>1</error><text>" + message + "</text></prtg>",
                Run(PostgreSQL, "-querytype=ReadData", "-query=select 'a' as k, 1 as v", "-selectvalue=" + mode,
                    "-channelids=1", "-selectors=" + selector, "-isdif=0"));
        }
    }
}
