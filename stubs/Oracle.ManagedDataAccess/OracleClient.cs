// Plain stand-in of the Oracle client (Oracle.ManagedDataAccess.Client), with only the members the
// SQL sensor calls: the connection string is built for real, opening a connection says that no
// Oracle client is available.
using System;
using System.Data;
using System.Data.Common;

namespace Oracle.ManagedDataAccess.Client
{
    public class OracleConnectionStringBuilder : DbConnectionStringBuilder
    {
        public string DataSource { get => Get("Data Source"); set => this["Data Source"] = value; }
        public int ConnectionTimeout { set => this["Connection Timeout"] = value; }
        public bool PersistSecurityInfo { set => this["Persist Security Info"] = value; }
        public string UserID { set => this["User Id"] = value; }
        public string Password { set => this["Password"] = value; }

        private string Get(string key)
        {
            return TryGetValue(key, out var value) ? value.ToString() : null;
        }
    }

    public class OracleConnection : DbConnection
    {
        public OracleConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public override string ConnectionString { get; set; }
        public override string Database => "";
        public override string DataSource => new OracleConnectionStringBuilder { ConnectionString = ConnectionString }.DataSource;
        public override string ServerVersion => "";
        public override ConnectionState State => ConnectionState.Closed;

        /// <summary>
        /// Always throws NotSupportedException in this stub, whereas the real OracleConnection.Open
        /// connects to the server named by the connection string, so any sensor run that reaches
        /// this call fails.
        /// </summary>
        public override void Open()
        {
            throw new NotSupportedException("No Oracle client is available on this system.");
        }

        public override void Close()
        {
        }

        public override void ChangeDatabase(string databaseName)
        {
            throw new NotSupportedException("No Oracle client is available on this system.");
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            throw new NotSupportedException("No Oracle client is available on this system.");
        }

        protected override DbCommand CreateDbCommand()
        {
            throw new NotSupportedException("No Oracle client is available on this system.");
        }
    }

    public class OracleDataAdapter : DbDataAdapter
    {
    }
}
