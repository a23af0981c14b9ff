/*
 * Runs the built sensor as a separate process against both database servers. It checks
 * data-changing queries under each transaction mode, the item listing that MetaScan produces, and
 * that failures come back as error XML.
 */
using Xunit;
using static SQLSensorAdvTests.SensorProcess;

namespace SQLSensorAdvTests
{
    public class ChangeDbTests
    {
        /// <summary>
        /// Reads the row count back through an ordinary ReadData run, so the count appears as
        /// channel "Id 1", taken from column 0.
        /// </summary>
        private static string Count(string server, string table)
        {
            return Run(server, "-querytype=ReadData", "-query=select count(*) from " + table, "-selectvalue=ColumnId",
                "-channelids=1", "-selectors=0", "-isdif=0");
        }

        /// <summary>
        /// Runs a ChangeDb query under the given transaction mode. The output carries an Affected
        /// Rows channel with the rows changed across all statements of the query.
        /// </summary>
        private static string Change(string server, string transaction, string query)
        {
            return Run(server, "-querytype=ChangeDb", "-transaction=" + transaction, "-query=" + query,
                "-selectvalue=ColumnId", "-includeruntime=1");
        }

        [Theory]
        [InlineData(PostgreSQL, "changes_pg")]
        [InlineData(MySQL, "changes_my")]
        public void CommitKeepsAndRollbackUndoes(string server, string table)
        {
            // Creates the table when needed and empties it outside a transaction, so every run
            // starts from zero rows whatever earlier runs left behind.
            Change(server, "NoTransaction", $"create table if not exists {table} (k varchar(10)); delete from {table}");
            Assert.Contains("<channel>Affected Rows</channel><value>2</value>",
                Change(server, "Commit", $"insert into {table} values ('a'); insert into {table} values ('b')"));
            // The rolled-back insert still reports one affected row, yet the count that follows is
            // 2. The rollback therefore undoes the change after it has been counted.
            Assert.Contains("<channel>Affected Rows</channel><value>1</value>",
                Change(server, "Rollback", $"insert into {table} values ('c')"));
            Assert.Contains("<channel>Id 1</channel><value>2</value>", Count(server, table));
        }

        [Fact]
        public void MetaScanGivesEveryRowAsItem()
        {
            Assert.Equal("<prtg><item><name>a</name><size>1</size></item><item><name>b</name><size>2</size></item></prtg>",
                Run(MySQL, "-querytype=MetaScan", "-query=select 'a' as name, 1 as size union all select 'b', 2"));
        }

        [Theory]
        [InlineData("-querytype=ReadData", "-query=select 1", "Parameter -selectvalue is missing")]
        [InlineData("-querytype=ReadData", "-query=select * from missing_table", "42P01: relation \"missing_table\" does not exist")]
        [InlineData("-querytype=ReadData", "-dbpass=wrong", "28P01: password authentication failed for user \"sensor\"")]
        [InlineData("-querytype=Scan", "-query=select 1", "\"Scan\" is not a valid QueryType")]
        public void ErrorsAreErrorXml(string queryType, string arg, string message)
        {
            // The extra argument comes last and so overrides the defaults. For example,
            // -dbpass=wrong replaces the password from the server string, and -query=... replaces
            // "-query=select 1".
            Assert.Equal("<prtg><error>1</error><text>" + message + "</text></prtg>",
                Run(PostgreSQL, queryType, "-query=select 1", arg));
        }
    }
}
