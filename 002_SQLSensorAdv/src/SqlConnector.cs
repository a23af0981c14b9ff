/*
 * Runs one or more SQL statements against MSSQL, Oracle, MySQL, PostgreSQL or an OLE DB/ODBC
 * source, and turns what comes back into sensor output. Run parses the enum parameters and calls
 * RunQuery. RunQuery builds a provider connection from the parameter dictionary, can impersonate a
 * Windows account, splits the cleaned query on semicolons, and fills the shared Data list, the row
 * count and the two timers. Run then reads those fields. For ReadData and ChangeDb it maps
 * selected cells to channels through ParseValue and ParseNumber and prints a Prtg result; for
 * MetaScan it prints every row as a PrtgMeta item. RunQuery must finish before Run reads Data and
 * the timers, since nothing else fills them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using MySql.Data.MySqlClient;
using Npgsql;
using Oracle.ManagedDataAccess.Client;
using Lordalix.Logging;
using Lordalix.Xml;

namespace SQLSensorAdv
{
    /// <summary>
    /// Per-run state lives in instance fields: Data and _rowsAffected are only ever added to, never
    /// cleared, so a second Run on the same instance would also see the first run's tables and
    /// counts.
    /// </summary>
    public class SqlConnector
    {
        /// <summary>
        /// Fixed en-US culture used by ParseValue when trying strings as double, TimeSpan and
        /// DateTime, so '1,234.5' reads as 1234.5 whatever the machine's locale.
        /// </summary>
        readonly CultureInfo _culture = new CultureInfo("en-US");

        /// <summary>
        /// Starts as Logger(null, false); DebugFile replaces it, and each method logs to whatever
        /// logger is current when it runs.
        /// </summary>
        public Logger Log { get; private set; } = new Logger(null, false);
        /// <summary>
        /// Set in RunQuery's finally block: the time from just before the connection opens until
        /// after it is closed and impersonation is undone; reported as runtime channel Id 0.
        /// </summary>
        private TimeSpan _executionTime = new TimeSpan(0);
        /// <summary>
        /// The time from just before the first statement until after the last one, or until a
        /// failed fill; opening and closing the connection are excluded; reported as runtime
        /// channel Id 1.
        /// </summary>
        private TimeSpan _queryExecutionTime = new TimeSpan(0);
        /// <summary>
        /// Sum over all statements: rows of each non-empty table for ReadData, ExecuteNonQuery
        /// counts for ChangeDb; reported as runtime channel Id 2.
        /// </summary>
        private long _rowsAffected = 0;

        private string _logPath;

        /// <summary>
        /// Setting a path swaps Log for a new Logger on that path with its second flag true;
        /// messages logged before the swap stay with the old logger.
        /// </summary>
        public string DebugFile
        {
            get => _logPath;
            set
            {
                _logPath = value;
                Log = new Logger(_logPath, true);
            }
        }

        /// <summary>
        /// Value placed into msgtemplate: the raw cell picked by msgselector, or fixed OK/Ok text
        /// when no selector is given.
        /// </summary>
        public object Msg { get; private set; }


        /// <summary>
        /// Entry point: a non-empty writefile value switches on file logging before Run, so Run's
        /// begin marker and parameter dump already go to that file.
        /// </summary>
        public static void RunFromCmdLine(Dictionary<string, string> parameters)
        {
            SqlConnector sql = new SqlConnector();
            if (parameters.ContainsKey("writefile"))
            {
                string sFile = parameters["writefile"];
                if (!string.IsNullOrEmpty(sFile))
                {
                    sql.DebugFile = sFile;
                }
            }
            sql.Run(parameters);
        }


        /// <summary>
        /// Port used when -port is absent or cannot be parsed; ADOSQL has no entry and gets 0,
        /// which leaves the port to its own connection string.
        /// </summary>
        private static readonly Dictionary<ServerType, ushort> DefaultPort = new Dictionary<ServerType, ushort>
        {
            {ServerType.Oracle, 1521},
            {ServerType.MSSQL, 1433},
            {ServerType.PostgreSQL, 5432},
            {ServerType.MySQL, 3306}
        };

        /// <summary>
        /// Handles one sensor call: RunQuery fills Data and the timing fields, then the query type
        /// chooses the output. Exceptions from RunQuery and from building channels are logged and
        /// propagate to the caller, so a failed run prints no result.
        /// </summary>
        public void Run(IReadOnlyDictionary<string, string> pars)
        {
            // GetEntryAssembly names the launching executable, so the begin marker shows that
            // program's name and version.
            AssemblyName currentAssembly = Assembly.GetEntryAssembly().GetName();
            Log.Info("=== Begin === " + currentAssembly.Name + " === " + currentAssembly.Version + " ===");
            LogParameters(pars);

            // check parameters and run query
            var qt = GetParam<QueryType>(pars, "querytype");
            // querytype is parsed before this try, so a missing or invalid value throws without
            // the end marker being logged.
            try
            {
                RunQuery(pars, qt);
            }
            catch (Exception ex)
            {
                Log.Error("Exception during RunQuery:", ex);
                Log.Error("===  End  ========================================");
                // throw; keeps the original stack trace for the caller.
                throw;
            }

            // if the query is executed, it is now necessary to determine, which
            // of the possible return channel definitions we will use
            if (qt == QueryType.ReadData || qt == QueryType.ChangeDb)
            {
                // Starts with status text Ok; Text is overwritten from msgtemplate once Msg is
                // known. allowDbNull below is true only when handledbnull is exactly "0", and then
                // ParseValue reports DBNull cells as 0 instead of throwing.
                var result = new Prtg("Ok");

                // errors && DBNull
                var allowDbNull = pars.ContainsKey("handledbnull") && pars["handledbnull"].Equals("0");

                // final message
                var msgSelector = pars.ContainsKey("msgselector") ? pars["msgselector"] : "";
                // msgtemplate is a string.Format pattern with {0} for Msg, e.g. 'Free: {0} MB'
                // with Msg 512 gives 'Free: 512 MB'; the default prints Msg alone.
                var msgTemplate = pars.ContainsKey("msgtemplate") ? pars["msgtemplate"] : "{0}";
                // should actually be 'value to select', but simpler name for view
                var selectValue = GetParam<SelectValue>(pars, "selectvalue");

                // this list will be filled with channel definitions, used to select data and to create a channel result,
                // source can be either _either_ ids _or_ "old" definitions with names, as they were used up to sensor version 2.0.0.
                List<Channel> channelDefs = new List<Channel>();


                // selectvalue, parsed just above, is required even for ChangeDb because GetParam
                // throws when it is missing. The id-based format is tried first; any exception
                // here, such as a missing parameter, a non-integer id or fewer selectors or isdif
                // entries than ids, falls through to the legacy name-based format below.
                try
                {
                    if (qt == QueryType.ReadData)
                    {
                        CheckParam(pars, "channelids");
                        CheckParam(pars, "selectors");
                        CheckParam(pars, "isdif");

                        // Lists are matched by position after empty slots are dropped, e.g.
                        // channelids '5|6', selectors 'cpu|mem', isdif '0|-1' gives channel 5
                        // reading cpu and channel 6 reading mem with IsDif true.
                        string[] chIds = pars["channelids"].Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                        string[] selector = pars["selectors"].Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                        string[] dif = pars["isdif"].Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);

                        // The count of ids alone drives the loop; surplus selectors or isdif
                        // entries are ignored.
                        for (int i = 0; i < chIds.Length; i++)
                        {
                            channelDefs.Add(new Channel
                            {
                                Id = int.Parse(chIds[i]),
                                Selector = selector[i],
                                IsDif = dif[i].Equals("-1")
                            });
                        }
                    }
                }
                catch (Exception ex)
                {
                    // I can handle that.
                    Log.Error("On creating result for QueryType.ReadData", ex);
                    // The list is cleared first, so channels added before the id-based parse
                    // failed are not kept alongside the legacy ones.
                    try
                    {
                        // can we maybe create the channels from the old definition pars?
                        channelDefs.Clear();
                        CheckParam(pars, "channelnames");
                        CheckParam(pars, "selectors");
                        CheckParam(pars, "units");
                        CheckParam(pars, "customunits");
                        CheckParam(pars, "isdif");

                        // Empty entries are kept here, so 'x||y' counts three channels and an
                        // empty slot still holds its position in every one of the five lists.
                        string[] chName = pars["channelnames"].Split('|');
                        string[] selector = pars["selectors"].Split('|');
                        string[] unit = pars["units"].Split('|');
                        string[] customUnit = pars["customunits"].Split('|');
                        string[] dif = pars["isdif"].Split('|');

                        for (int i = 0; i < chName.Length; i++)
                        {
                            channelDefs.Add(new Channel
                            {
                                Name = chName[i],
                                Selector = selector[i],
                                Unit = unit[i],
                                CustomUnit = customUnit[i],
                                IsDif = dif[i].Equals("-1")
                            });
                        }
                    }
                    catch (Exception ex2)
                    {
                        Log.Error("On handling exception during creating result for QueryType.ReadData", ex2);
                        // The combined message carries both failure reasons; the inner exceptions
                        // appear only in the log.
                        throw new Exception(ex.Message + " or " + ex2.Message);
                    }
                }

                // Parameters for runtime-channels to add (ChannelUpgrade)
                if (pars.ContainsKey("includeruntime") && pars["includeruntime"].Equals("1"))
                {
                    // Runtime channels get fixed ids 0, 1 and 2 and are added before any data
                    // channel, so they come first in Results; both times go in as milliseconds.
                    ParseNumber(result, _executionTime.TotalMilliseconds, new Channel
                    {
                        Name = "Execution Time",
                        Id = 0
                    });
                    ParseNumber(result, _queryExecutionTime.TotalMilliseconds, new Channel
                    {
                        Name = "Query Execution Time",
                        Id = 1
                    });
                    ParseNumber(result, _rowsAffected, new Channel
                    {
                        Name = "Affected Rows",
                        Id = 2
                    });
                }

                // select data from datatables and add as results
                if (qt == QueryType.ReadData)
                {
                    // RunQuery only adds tables with at least one column and one row, so an empty
                    // Data list means no statement produced usable rows.
                    if (channelDefs.Count > 0 && Data.Count == 0)
                    {
                        // if we configured to get some values, but did not receive a datatable.
                        throw new Exception("No valid datatable was returned");
                    }

                    // Index -1 is a pre-pass for the message cell, so the message is selected with
                    // the same selectvalue mode as the channels and before any channel is parsed.
                    try
                    {
                        // -1 gets the msg value.
                        for (int i = -1; i < channelDefs.Count; i++)
                        {
                            string definition;
                            if (i == -1)
                            {
                                // Without a selector, Msg gets fixed text and continue moves
                                // straight on to channel 0.
                                if (string.IsNullOrEmpty(msgSelector))
                                {
                                    // No message selection = "OK"
                                    Msg = "OK";
                                    // DO NOT return... it lets the channel reader crash.
                                    continue;
                                }

                                definition = msgSelector;
                            }
                            else
                            {
                                definition = channelDefs[i].Selector;
                            }

                            object selectedValue;
                            switch (selectValue)
                            {
                                // ColumnId: the selector is a zero-based column index into the
                                // first row of the first table only, e.g. '2' reads the third
                                // column.
                                case SelectValue.ColumnId:
                                    try
                                    {
                                        // A non-number fails int.Parse with FormatException; an
                                        // index outside the columns makes the DataRow indexer
                                        // throw IndexOutOfRangeException. Each case becomes its
                                        // own message below.
                                        selectedValue = Data[0].Rows[0][int.Parse(definition)];
                                    }
                                    catch (FormatException ex)
                                    {
                                        var message = "Column number \"" + definition + "\" is not a valid Integer";
                                        Log.Error(message, ex);
                                        throw new Exception(message);
                                    }
                                    catch (IndexOutOfRangeException ex)
                                    {
                                        var message = "Column \"" + definition +
                                                        "\" could not be found in the (first) returned datatable";
                                        Log.Error(message, ex);
                                        throw new Exception(message);
                                    }

                                    break;
                                // ColumnName: tables are searched in query order and the first one
                                // that has the column wins; only its first row is read.
                                case SelectValue.ColumnName:
                                    selectedValue = null;
                                    // find the datatable with the column
                                    foreach (var dataTable in Data)
                                        if (dataTable.Columns.Contains(definition))
                                        {
                                            selectedValue = dataTable.Rows[0][dataTable.Columns.IndexOf(definition)];
                                            break;
                                        }

                                    // A DBNull cell is not null, so it passes this check and
                                    // reaches ParseValue, where handledbnull decides.
                                    if (selectedValue == null)
                                    {
                                        throw new Exception(
                                            $"Column \"{definition}\" could not be found in the returned {Data.Count} datatables");
                                    }

                                    break;
                                // RowNumber: the selector is a zero-based row index into the first
                                // table, and the value is that row's first column, e.g. '1' reads
                                // column 0 of the second row.
                                case SelectValue.RowNumber:
                                    // throw error if no columns are present
                                    if (Data[0].Columns.Count == 0)
                                    {
                                        throw new Exception(
                                            $"The returned datatable does not contain any columns");
                                    }

                                    try
                                    {
                                        // ToString turns every cell into text, so ParseValue sees
                                        // System.String here; a DBNull cell becomes an empty
                                        // string and does not go through the DBNull case.
                                        selectedValue = Data[0].Rows[int.Parse(definition)][0].ToString();
                                    }
                                    catch (FormatException ex)
                                    {
                                        var message = "RowNumber \"" + definition + "\" is not a valid Integer";
                                        Log.Error(message, ex);
                                        throw new Exception(message);
                                    }
                                    catch (IndexOutOfRangeException ex)
                                    {
                                        var message = "Row \"" + definition +
                                                        "\" could not be found in the returned datatable";
                                        Log.Error(message, ex);
                                        throw new Exception(message);
                                    }

                                    break;
                                // KeyValue: column 0 holds keys and column 1 values; the first row
                                // in any table whose key text equals the selector exactly,
                                // including case, supplies column 1 as text.
                                case SelectValue.KeyValue:
                                    // throw error if there are not enough columns to work with
                                    if (Data.Count == 1 && Data[0].Columns.Count < 2)
                                    {
                                        throw new Exception(
                                            $"The returned datatable has only got {Data[0].Columns.Count} columns. For key/value mode it needs at least 2.");
                                    }

                                    //loop over all rows in the data table to find the key
                                    bool found = false;
                                    selectedValue = null;
                                    // break leaves only the row loop; the found flag in the loop
                                    // condition stops the scan of every later table, so the first
                                    // match in query order wins.
                                    foreach (var dataTable in Data)
                                        for (int row = 0; !found && row < dataTable.Rows.Count; row++)
                                            if (dataTable.Rows[row][0].ToString().Equals(definition))
                                            {
                                                found = true;
                                                selectedValue = dataTable.Rows[row][1].ToString();
                                                break;
                                            }

                                    if (!found)
                                    {
                                        throw new Exception($"Key \"{definition}\" could not be found in the returned datatable");
                                    }

                                    break;
                                default:
                                    throw new Exception(string.Format("Unknown SelectValue {0}", selectValue));
                            }

                            // The message keeps the selected object as it is, while channels go
                            // through ParseValue, which throws on values it cannot turn into a
                            // number.
                            if (i == -1)
                            {
                                Msg = selectedValue;
                            }
                            else
                            {
                                // allowDbNull only matters for ColumnId and ColumnName, the modes
                                // that pass the cell object itself; RowNumber and KeyValue already
                                // hand over strings.
                                ParseValue(result, selectedValue, channelDefs[i], allowDbNull);
                            }
                        }

                        // if no msg selector was given we create a simple "OK"
                        if (string.IsNullOrEmpty(msgSelector))
                        {
                            // After the loop a missing selector leaves Msg as 'Ok', replacing the
                            // 'OK' set in the pre-pass.
                            Msg = "Ok";
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Error during processing of QueryType.ReadData", ex);
                        throw;
                    }
                }

                // string.Format throws FormatException if the template refers to any index above
                // {0}, and that exception is not caught in this method.
                result.Text = string.Format(msgTemplate, Msg); // this is the "Message"

                // The meat of what we found
                result.Print(null);
                Log.Debug("Result:\n" + result);
            }
            else if (qt == QueryType.MetaScan)
            {
                // MetaScan output: every row of every table in Data becomes one item whose
                // properties map each column caption to the cell's text.
                var result = new PrtgMeta();

                foreach (var datatable in Data)
                {
                    foreach (DataRow dataRow in datatable.Rows)
                    {
                        var item = new MetaItem();
                        for (int c = 0; c < datatable.Columns.Count; c++)
                        {
                            var col = datatable.Columns[c];
                            // ToString gives DBNull cells an empty string.
                            item.Properties.Add(col.Caption, dataRow[col].ToString());
                        }
                        result.Items.Add(item);
                    }
                }
                result.Print(null);
                Log.Debug("Metaresult:\n" + result);
            }

            Log.Info("===  End  ========================================");
        }

        /// <summary>
        /// Filled by RunQuery in statement order, only with tables that have at least one column
        /// and one row; Run's selectors index into it, so Data[0] is the first non-empty result.
        /// </summary>
        public List<DataTable> Data { get; } = new List<DataTable>();

        /// <summary>
        /// Builds a provider-specific connection and adapter from pars, can run as another Windows
        /// account, then sends each semicolon-separated statement through one shared command.
        /// Results land in Data, _rowsAffected and the two timers, and after the last statement the
        /// transaction is rolled back or committed as -transaction says.
        /// </summary>
        public void RunQuery(IReadOnlyDictionary<string, string> pars, QueryType qt)
        {
            // check standard arguments availability
            var useTrans = GetParam<UseTransaction>(pars, "transaction");
            // transaction and server must be enum member names, matched ignoring case, or numbers,
            // which Enum.Parse also accepts.
            var srvType = GetParam<ServerType>(pars, "server");

            // ---------SETUP & INPUT CHECK---------

            // get the query from '-sqlpath' file or from -query pars
            string query = GetCleanQuery(pars);

            // is db authentication: <arg name="dbauth" index="9" />
            CheckParam(pars, "dbauth");
            // dbauth '0' selects Windows authentication: the process logs on as dbuser and each
            // provider is told to use integrated security. Any other value sends dbuser and dbpass
            // as database credentials.
            var impersonate = pars["dbauth"].Equals("0");
            // Example: MySQL with no -port gets 3306, '-port abc' is logged and 3306 is kept, and
            // ADOSQL starts at 0.
            var port = DefaultPort.ContainsKey(srvType) ? DefaultPort[srvType] : (ushort)0;
            if (pars.ContainsKey("port"))
                try
                {
                    port = ushort.Parse(pars["port"]);
                }
                catch (Exception ex)
                {
                    Log.Error("Could not parse port", ex);
                }

            // db username
            CheckParam(pars, "dbuser");
            CheckParam(pars, "dbpass");
            // The login is split at the first backslash: 'CORP\alice' gives domain 'CORP' and user
            // 'alice'; without a backslash the domain is empty and the whole value is the user.
            string domain = pars["dbuser"].Contains("\\") ? pars["dbuser"].Substring(0, pars["dbuser"].IndexOf('\\')) : "";
            string user = pars["dbuser"].Contains("\\") ? pars["dbuser"].Substring(pars["dbuser"].IndexOf('\\') + 1) : pars["dbuser"];
            string password = pars["dbpass"];


            // initialize impersonation
            IntPtr token = new IntPtr(-1);
            WindowsImpersonationContext impersonationContext = null;

            if (impersonate)
            {
                Log.Debug("Impersonating '" + (domain + "\\" + user) + "'");
                Log.Debug(" if the impersonatet user is not allowed to write to log folder, logging might end here!");
                // On success the thread runs as that account until Undo in the finally block, so
                // the connection is opened under it; a failed logon throws before any connection
                // object is built.
                if (LogonUser(user, domain, password, 2, 0, out token))
                    impersonationContext = new WindowsIdentity(token).Impersonate();
                else
                    throw new Exception("Can not log in using the specified credentials!");
            }
            // ---------//SETUP & INPUT CHECK---------

            CheckParam(pars, "host");
            string host = pars["host"];

            IDbConnection con;
            IDbDataAdapter adapter;
            DbConnectionStringBuilder conStrBuilder;

            // Every branch sets con, adapter and conStrBuilder; the connection string is assigned
            // to con after the switch, and Oracle also builds its connection from it directly.
            switch (srvType)
            {
                case ServerType.MSSQL:
                    CheckParam(pars, "database");
                    con = new SqlConnection();
                    var msBuilder = new SqlConnectionStringBuilder
                    {
                        DataSource = host + (port > 0 && port != DefaultPort[ServerType.MSSQL] ? "," + port : ""),
                        InitialCatalog = pars["database"]
                    };
                    conStrBuilder = msBuilder;
                    try
                    {
                        // enforceencryption 0 or below leaves the builder's defaults, 1 sets
                        // Encrypt with TrustServerCertificate false, and 2 sets Encrypt and trusts
                        // the server certificate; a missing or non-numeric value is logged and
                        // ignored.
                        CheckParam(pars, "enforceencryption");
                        var enforceEncryption = int.Parse(pars["enforceencryption"]);
                        if (enforceEncryption > 0)
                        {
                            msBuilder.Encrypt = true;
                            msBuilder.TrustServerCertificate = enforceEncryption == 2;
                        }
                    }
                    catch (Exception ex)
                    {
                        // I can handle that.
                        Log.Error("Handled exception:", ex);
                    }
                    try
                    {
                        CheckParam(pars, "timeout");
                        // timeout is the connect timeout in seconds here; the same parameter later
                        // becomes each command's timeout.
                        msBuilder.ConnectTimeout = int.Parse(pars["timeout"]);
                    }
                    catch (Exception ex)
                    {
                        // I can handle that.
                        Log.Error("Handled exception:", ex);
                    }
                    if (impersonate)
                    {
                        // Integrated security uses the impersonated thread identity, so no user
                        // name or password goes into the string.
                        msBuilder.IntegratedSecurity = true;
                    }
                    else
                    {
                        msBuilder.UserID = (domain != string.Empty ? domain + "\\" : "") + user;
                        msBuilder.Password = password;
                    }
                    adapter = new SqlDataAdapter();
                    break;

                case ServerType.Oracle:
                    var orclBuilder = new OracleConnectionStringBuilder();
                    conStrBuilder = orclBuilder;
                    CheckParam(pars, "database");
                    // The database value is placed raw inside CONNECT_DATA's parentheses, so it
                    // has to be a key=value pair: 'SERVICE_NAME=ORCL' gives
                    // (CONNECT_DATA=(SERVICE_NAME=ORCL)). A blank value leaves CONNECT_DATA out.
                    // The port is inserted even when it is 0.
                    orclBuilder.DataSource = string.IsNullOrWhiteSpace(pars["database"])
                        ? $"(DESCRIPTION=(ADDRESS=(PROTOCOL=TCP)(HOST={host})(PORT={port})))"
                        : $"(DESCRIPTION=(ADDRESS=(PROTOCOL=TCP)(HOST={host})(PORT={port}))(CONNECT_DATA=({pars["database"]})))";

                    try
                    {
                        CheckParam(pars, "timeout");
                        orclBuilder.ConnectionTimeout = int.Parse(pars["timeout"]);
                    }
                    catch (Exception ex)
                    {
                        // I can handle that.
                        Log.Error("Handled exception:", ex);
                    }
                    if (impersonate)
                    {
                        orclBuilder.PersistSecurityInfo = true;
                        // "/" logs on with the (impersonated) operating system account
                        orclBuilder.UserID = "/";
                    }
                    else
                    {
                        orclBuilder.UserID = (domain != string.Empty ? domain + "\\" : "") + user;
                        orclBuilder.Password = password;
                    }
                    // Built from the finished string here; the assignment after the switch sets
                    // the same string again.
                    con = new OracleConnection(conStrBuilder.ConnectionString);
                    adapter = new OracleDataAdapter();
                    break;

                case ServerType.MySQL:
                    CheckParam(pars, "database");
                    CheckParam(pars, "sslmode");

                    con = new MySqlConnection();
                    var mySqlBuilder = new MySqlConnectionStringBuilder();
                    conStrBuilder = mySqlBuilder;
                    mySqlBuilder.Server = host;
                    mySqlBuilder.Database = pars["database"];
                    // AllowUserVariables lets the SQL text use @variables without the connector
                    // treating them as missing parameters.
                    mySqlBuilder.AllowUserVariables = true;
                    // sslmode is parsed ignoring case, and an invalid value throws
                    // ArgumentException out of RunQuery, because unlike timeout it is not caught.
                    mySqlBuilder.SslMode = (MySqlSslMode)Enum.Parse(typeof(MySqlSslMode), pars["sslmode"], true);

                    try
                    {
                        CheckParam(pars, "timeout");
                        // One timeout value sets both the connect and the default command timeout;
                        // if parsing fails, nothing after the failing line in this block is
                        // applied.
                        mySqlBuilder.ConnectionTimeout = uint.Parse(pars["timeout"]);
                        mySqlBuilder.DefaultCommandTimeout = uint.Parse(pars["timeout"]);
                        mySqlBuilder.UseDefaultCommandTimeoutForEF = true;
                    }
                    catch (Exception ex)
                    {
                        // I can handle that.
                        Log.Error("Handled exception:", ex);
                    }

                    // Port 0 can only come from an explicit -port 0 here, and then the connector's
                    // own default port is used.
                    if (port > 0)
                        mySqlBuilder.Port = port;
                    if (impersonate)
                        mySqlBuilder.IntegratedSecurity = true;
                    else
                    {
                        mySqlBuilder.UserID = (domain != string.Empty ? domain + "\\" : "") + user;
                        mySqlBuilder.Password = password;
                    }

                    adapter = new MySqlDataAdapter();
                    break;

                case ServerType.PostgreSQL:
                    CheckParam(pars, "database");
                    CheckParam(pars, "sslmode");

                    con = new NpgsqlConnection();
                    var pgSqlBuilder = new NpgsqlConnectionStringBuilder();
                    conStrBuilder = pgSqlBuilder;
                    pgSqlBuilder.Host = host;
                    pgSqlBuilder.Database = pars["database"];
                    // Integrated security follows dbauth directly; credentials are added below
                    // only when it is off.
                    pgSqlBuilder.IntegratedSecurity = impersonate;
                    pgSqlBuilder.Port = port;
                    pgSqlBuilder.SslMode = (SslMode)Enum.Parse(typeof(SslMode), pars["sslmode"], true);
                    // With Require the server certificate is accepted as presented; other modes
                    // keep the builder's default for TrustServerCertificate.
                    if (pgSqlBuilder.SslMode == SslMode.Require)
                        pgSqlBuilder.TrustServerCertificate = true;

                    try
                    {
                        CheckParam(pars, "timeout");
                        pgSqlBuilder.Timeout = int.Parse(pars["timeout"]);
                        pgSqlBuilder.CommandTimeout = int.Parse(pars["timeout"]);
                    }
                    catch (Exception ex)
                    {
                        // I can handle that.
                        Log.Error("Handled exception:", ex);
                    }

                    if (impersonate == false)
                    {
                        pgSqlBuilder.Username = (domain != string.Empty ? domain + "\\" : "") + user;
                        pgSqlBuilder.Add("Password", password);
                    }

                    adapter = new NpgsqlDataAdapter();

                    break;

                case ServerType.ADOSQL:
                    // http://www.connectionstrings.com/
                    con = new System.Data.OleDb.OleDbConnection();

                    // The whole connection string comes from -connectionstring; the host, port,
                    // database and timeout parameters are not put into it.
                    CheckParam(pars, "connectionstring");
                    conStrBuilder = new DbConnectionStringBuilder();
                    conStrBuilder.ConnectionString = pars["connectionstring"];
                    // the credentials stand in the connection string: its password is masked in the log
                    if (conStrBuilder.TryGetValue("password", out var adoPassword) || conStrBuilder.TryGetValue("pwd", out adoPassword))
                        password = adoPassword.ToString();

                    // this adapter is designed for OLE DB
                    adapter = new System.Data.OleDb.OleDbDataAdapter();
                    // therefore if we have an odbc connectionstring, we need different components.
                    try
                    {
                        // OleDbConnection rejects ODBC-style strings with a message naming
                        // System.Data.Odbc, and in that case ODBC connection and adapter objects
                        // are used instead. Other failures are swallowed here, and the assignment
                        // after the switch makes the same attempt again.
                        con.ConnectionString = conStrBuilder.ConnectionString;
                    }
                    catch (Exception ex)
                    {
                        if (ex.Message.Contains("System.Data.Odbc"))
                        {
                            con = new System.Data.Odbc.OdbcConnection();
                            adapter = new System.Data.Odbc.OdbcDataAdapter();
                        }
                    }

                    break;
                default:
                    throw new Exception("Unknown ServerType");
            }

            // apply the built connection string to the connection
            con.ConnectionString = conStrBuilder.ConnectionString;

            // for logging, what connection doesn't contain the password
            var logConnection = string.IsNullOrEmpty(password) ? con.ConnectionString : con.ConnectionString.Replace(password, "******");
            // Every occurrence of the password text is replaced, e.g. 'Password=abc' becomes
            // 'Password=******'; when there is no password the string is logged unchanged.
            Log.Debug("Connections String: " + logConnection);

            // start opens the _executionTime window, which is closed in the finally block below.
            var start = DateTime.Now;

            // The finally block closes the connection, undoes impersonation and records
            // _executionTime, whether the statements succeed or throw.
            try
            {
                Log.Debug(string.Format("Opening Connection to {0} Server '{1}'", host, srvType));
                try
                {
                    con.Open();
                }
                catch (Exception ex)
                {
                    Log.Error("Open connection failed", ex);
                    // An Oracle open error whose message mentions both 32 and 64 is rethrown with
                    // a message naming this process's bitness, and the original error as inner
                    // exception.
                    if (srvType == ServerType.Oracle && ex.Message.Contains("32") &&
                         ex.Message.Contains("64"))
                    {
                        //Hurra! We found the issue!
                        throw new Exception(
                            $"This process is running as {(Environment.Is64BitProcess ? 64 : 32)} bit. Make sure to have the correct Oracle Client installed on your probe system.",
                            ex);
                    }
                    // The password is blanked on the builder first, so the connection string put
                    // into the message carries no password.
                    if (srvType == ServerType.MSSQL)
                    {
                        ((SqlConnectionStringBuilder)conStrBuilder).Password = "";
                        // Adding the connection string to any exception in case of connection refused to support
                        // SQL Native Client Not Installed troubleshooting.
                        throw new Exception($"{ex.Message}(Connectionstring: {conStrBuilder.ConnectionString})", ex);
                    }

                    throw;
                }

                // Stays null for NoTransaction; Rollback and Commit below, and the rollback in the
                // fill handler, only run for the other two values.
                IDbTransaction transaction = null;
                if (useTrans != UseTransaction.NoTransaction)
                {
                    Log.Debug("Transaction - Start");
                    transaction = con.BeginTransaction();
                }

                // One command object serves every statement, so the prtg parameter and every
                // declared parameter stay attached to all later statements.
                var queryExecuteStart = DateTime.Now;
                var dbCmd = con.CreateCommand();

                // Add generic param "prtg"
                if (pars.ContainsKey("param"))
                {
                    // Exposes -param to the SQL as a string parameter named prtg of up to 2048
                    // characters; how SQL text refers to it follows the provider's parameter
                    // syntax.
                    IDbDataParameter prtgParam = dbCmd.CreateParameter();
                    prtgParam.ParameterName = "prtg";
                    prtgParam.DbType = DbType.String;
                    prtgParam.Size = 2048;
                    prtgParam.Value = pars["param"]; // keep in mind that PRTG's replacement might return 254 for "no value"
                    prtgParam.Direction = ParameterDirection.Input;
                    dbCmd.Parameters.Add(prtgParam);
                }

                // find any potentials ";" to split commands into multiple commands
                var regex = new Regex("(?<=^|;)([^';]+('[^']*')*[^';]*)+(?=;|$)");
                // The regex splits on semicolons outside single-quoted literals, e.g. select
                // 'a;b'; select 1 yields select 'a;b' and select 1 as two commands.
                var matches = regex.Matches(query);

                foreach (Match match in matches)
                {
                    var command = match.Value.Trim();
                    // Skips whitespace-only pieces, such as the space after a trailing semicolon.
                    if (string.IsNullOrWhiteSpace(command)) continue;

                    Log.Debug("Running Command '" + command + "'");
                    // Words are split on spaces and tabs only.
                    string[] parts = command.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);

                    // is it a declare sql variable statement?
                    // e.g. declare @output nvarchar(1000) output
                    if (command.ToLower().StartsWith("declare ") && parts.Length == 3)
                    {
                        // A declare of exactly three words is not sent to the server; it becomes
                        // an InputOutput parameter on the shared command. Example: 'declare @out
                        // nvarchar(1000)' gives name @out, type nvarchar and size 1000. -1 means
                        // no size was given.
                        var intsize = -1;

                        if (parts[2].Contains("("))
                        {
                            var size = parts[2].Substring(parts[2].IndexOf("(", StringComparison.Ordinal) + 1);
                            size = size.Substring(0, size.IndexOf(")", StringComparison.Ordinal));
                            parts[2] = parts[2].Substring(0, parts[2].IndexOf("(", StringComparison.Ordinal));
                            // A size such as 'max' fails TryParse and throws.
                            if (!int.TryParse(size, out intsize))
                                throw new Exception("Parameter length \"" + size + "\" is not a valid integer");
                        }

                        try
                        {
                            IDbDataParameter p;
                            // For MSSQL the type word must be a SqlDbType member such as nvarchar
                            // or int; other providers need a DbType member such as String or
                            // Int32. Both are matched ignoring case.
                            if (srvType == ServerType.MSSQL)
                            {
                                var t = (SqlDbType)Enum.Parse(typeof(SqlDbType), parts[2], true);
                                p = new SqlParameter(parts[1], t);
                            }
                            else
                            {
                                p = dbCmd.CreateParameter();
                                p.ParameterName = parts[1];
                                Enum.Parse(typeof(DbType), parts[2], true);
                                try
                                {
                                    p.DbType = (DbType)Enum.Parse(typeof(DbType), parts[2], true);
                                }
                                catch (ArgumentException e)
                                {
                                    var msg = typeof(DbType).FullName + " does not contain an entry for " + parts[2];
                                    Log.Error(msg, e);
                                    throw new Exception(msg, e);
                                }
                            }

                            // The value starts as DBNull, and the InputOutput direction lets the
                            // parameter be sent to the server and read back from it.
                            if (intsize >= 0) p.Size = intsize;
                            p.Value = DBNull.Value;
                            p.Direction = ParameterDirection.InputOutput;
                            dbCmd.Parameters.Add(p);
                        }
                        catch (Exception ex)
                        {
                            // a declared parameter that can't be created fails the query
                            Log.Error("Handled Exception:", ex);
                            throw;
                        }

                        // Nothing is executed for a declare, so no table, row count or timing step
                        // comes from it.
                        continue;
                    }

                    // in any other case, while we are executing a command, we should set the command timeout
                    try
                    {
                        // timeout is read again for each statement; if it is missing or not a
                        // number, the command keeps the timeout it already had.
                        dbCmd.CommandTimeout = int.Parse(pars["timeout"]);
                    }
                    catch (Exception ex)
                    {
                        // Take unlimited in that case
                        Log.Error("Handled Exception:", ex);
                    }
                    // now we continue to handle the command

                    // we should forward the transaction to the command
                    dbCmd.CommandText = command;
                    if (useTrans != UseTransaction.NoTransaction)
                        dbCmd.Transaction = transaction;

                    // A fresh table for each statement; it has no columns yet, so the MetaScan
                    // condition below holds for every statement and MetaScan statements are filled
                    // the same way as ReadData.
                    DataTable tbl = new DataTable();

                    // ReadData - Version
                    // --> The user wants to execute a query, which returns data, which should be saved in a datatable
                    if (qt == QueryType.ReadData || (qt == QueryType.MetaScan && tbl.Columns.Count == 0))
                    {
                        // in the adv version we use an adapter to fill in a DataTable
                        adapter.SelectCommand = dbCmd;
                        try
                        {
                            ((DbDataAdapter)adapter).Fill(tbl);
                            // Only tables with columns and rows enter Data, so a statement
                            // returning no result set or an empty one adds nothing and does not
                            // shift which table is Data[0].
                            if (tbl.Columns.Count > 0 && tbl.Rows.Count > 0)
                            {
                                Log.Debug($"Received Data Table with {tbl.Columns.Count} Columns and {tbl.Rows.Count} Rows");
                                Data.Add(tbl);
                                _rowsAffected += tbl.Rows.Count;

                                tbl = new DataTable(); // re-initialize to use for meta query
                            }
                            else
                                if (tbl.Columns.Count > 0)
                            {
                                Log.Debug($"Received empty Data Table with {tbl.Columns.Count} Columns");
                            }
                            else
                            {
                                Log.Debug("Received no Data");
                            }
                        }
                        catch (Exception ex)
                        {
                            // Query time is also recorded on failure; with a transaction open, it
                            // is rolled back before the exception is rethrown.
                            _queryExecutionTime = DateTime.Now - queryExecuteStart;

                            // I can't handle that.
                            if (useTrans != UseTransaction.NoTransaction)
                            {
                                /* Roll back the transaction. */
                                Log.Error("Transaction - Rollback", ex);
                                transaction.Rollback();
                            }
                            throw;
                        }
                    }
                    // ChangeDb - Version of the query
                    // --> The user wants to execute a query, which does not return any data, but affect a database
                    else if (qt == QueryType.ChangeDb)
                    {
                        // ChangeDb runs without the adapter; a negative count, which providers
                        // return for statements that report no row count, is added as 0.
                        var count = dbCmd.ExecuteNonQuery();
                        if (count < 0) count = 0;
                        Log.Debug($"Command completed with {count} affected Rows");
                        _rowsAffected += count;
                    }
                }

                // this is the execution time without any additional channels
                _queryExecutionTime = DateTime.Now - queryExecuteStart;

                // Rollback discards every change made by the statements after their results and
                // counts have been collected; Commit keeps them.
                if (useTrans == UseTransaction.Rollback)
                {
                    /* Roll back the transaction. */
                    Log.Debug("Transaction - Rollback");
                    transaction.Rollback();
                }
                else if (useTrans == UseTransaction.Commit)
                {
                    /* Commit the transaction. */
                    Log.Debug("Transaction - Commit");
                    transaction.Commit();
                }

                return;
            }
            finally
            {
                Log.Debug(string.Format("Closing Connection to {0} Server '{1}'", host, srvType));
                // Close and Dispose run before Undo, so the connection is also closed under the
                // impersonated account.
                con.Close();
                con.Dispose();

                // undo impersonation
                if (impersonationContext != null)
                {
                    impersonationContext.Undo();
                    impersonationContext.Dispose();

                    // close handle (token is no longer needed)
                    if (token != new IntPtr(-1))
                    {
                        CloseHandle(token);
                    }
                }
                // Covers opening, all statements, closing and undoing impersonation, so it is
                // always at least as long as _queryExecutionTime.
                _executionTime = DateTime.Now - start;
            }
        }

        /// <summary>
        /// -sqlpath wins over -query when both are given; any error reading the file is logged and
        /// rethrown as a 'File not found' message with the path.
        /// </summary>
        private string GetCleanQuery(IReadOnlyDictionary<string, string> pars)
        {
            // server is read again because the comment syntax depends on it: # comments are
            // removed only for MySQL.
            var srvType = GetParam<ServerType>(pars, "server");

            //get the query either from sql file, or from paramater
            string statement;
            if (pars.ContainsKey("sqlpath"))
            {
                string path = pars["sqlpath"];
                try
                {
                    Log.Info("Try to read query from '" + path + "'");
                    statement = File.ReadAllText(path);
                }
                catch (Exception ex)
                {
                    // I can't handle that.
                    Log.Error("Could not read query from '" + path + "'", ex);
                    throw new Exception("File not found: '" + path + "'");
                }
            }
            else
            {
                CheckParam(pars, "query");
                statement = pars["query"];
            }
            Log.Debug("input query to execute:\n " + statement);

            //remove all comments from the query string.
            //since the backslash could be used as divident, comments are now -- and # (only for MySQL)
            var query = RemoveComments(statement, srvType);
            Log.Debug("cleaned query to execute:\n " + query);
            return query;
        }

        /// <summary>
        /// Each regex offers a quoted literal as an alternative to a comment, and ReplaceComment
        /// returns literals unchanged, so comment markers inside quotes survive. Example: select
        /// '--x' -- note becomes select '--x' with one trailing space.
        /// </summary>
        public static string RemoveComments(string rawQuery, ServerType type)
        {
            // A -- comment runs to the end of its line, since . does not match a newline; the
            // MySQL pattern also removes # comments but needs at least one character after the
            // marker.
            var regexPattern = @"'[^']+'|--.*";

            if (type == ServerType.MySQL)
            {
                regexPattern = @"'[^']+'|(--|#).+";
            }
            //regex to search for single line comments
            var singleLineComments = new Regex(regexPattern);

            // regex to search for multi line comments
            var multiLineComments = new Regex(@"'[^']+'|\/\*[\S\s]+?\*\/");

            var query = singleLineComments.Replace(rawQuery, ReplaceComment);
            query = multiLineComments.Replace(query, ReplaceComment);

            return query;
        }

        // Callback delegate for MatchEvaluator. Will be used by regex when searching for comments.
        // It checks whether it got a non empty string. Returns empty string if it was a comment,
        // returns something other if it is user data which needs to be saved.
        private static string ReplaceComment(Match m)
        {
            if (m.Value.StartsWith("'")) return m.Value;
            return "";
        }

        /// <summary>
        /// Values of dbpass, dbuser and connectionstring are logged as ***; a key must match one of
        /// these names exactly to be masked.
        /// </summary>
        private void LogParameters(IReadOnlyDictionary<string, string> pars)
        {
            List<string> masked = new List<string> { "dbpass", "dbuser", "connectionstring" };
            var msg = "Input Parameters:\n";
            foreach (string key in pars.Keys)
            {
                if (masked.Contains(key))
                    msg += " " + key + ": ***\n";
                else
                    msg += " " + key + ": " + pars[key] + "\n";
            }

            Log.Debug(msg);
        }

        /// <summary>
        /// Checks that the key is present; an empty value passes and is left for the caller to
        /// handle.
        /// </summary>
        private static void CheckParam(IReadOnlyDictionary<string, string> parameters, string param)
        {
            if (!parameters.ContainsKey(param))
            {
                throw new Exception("Parameter -" + param + " is missing");
            }
        }

        /// <summary>
        /// Parses the value as a member of TValue, ignoring case. Enum.Parse also accepts numeric
        /// text, even a number that no member has, which is why the callers' switches end in an
        /// unknown-value branch.
        /// </summary>
        private static TValue GetParam<TValue>(IReadOnlyDictionary<string, string> parameters, string param)
        {
            CheckParam(parameters, param);

            var value = parameters[param];
            try
            {
                return (TValue)Enum.Parse(typeof(TValue), value, true);
            }
            catch (ArgumentException e)
            {
                throw new Exception("\"" + value + "\" is not a valid QueryType", e);
            }
        }

        /// <summary>
        /// Parses an object into a channel result
        /// </summary>
        /// <param name="result">prtg result object to add values</param>
        /// <param name="value">Datafeed from sql source</param>
        /// <param name="ch">Channel definition</param>
        /// <param name="allowDbNull">Handle DbNull as 0 as set by the user in advanced channel definition</param>
        public void ParseValue(Prtg result, object value, Channel ch, bool allowDbNull = false)
        {

            // GetType is called on value; cells from a DataTable arrive as DBNull rather than
            // null, and the type's full name chooses the case below.
            var datatype = value.GetType().FullName;
            var chname = string.IsNullOrWhiteSpace(ch.Name) ? "Id " + ch.Id : ch.Name;
            Log.Debug(string.Format("{0}: {1} [{2}]", chname, value, datatype));

            //We can use a simple switch statement to parse the datatype, instead of really long 
            // if/else if/else lists. Note the callee "object" is either a cast from a string, or implicitly
            // casted into real equivalent .NET runtime structure

            switch (datatype)
            {
                case "System.DBNull":
                    // DBNull becomes 0 through the long overload only when allowDbNull is set;
                    // otherwise the channel fails with its name in the message.
                    if (allowDbNull)
                    {
                        ParseNumber(result, 0L, ch);
                        break;
                    }

                    throw new ArgumentException(chname + " is [DBNull].");

                case "System.Int16":
                    ParseNumber(result, (short)value, ch);
                    break;

                case "System.Int32":
                    ParseNumber(result, (int)value, ch);
                    break;

                case "System.UInt32":
                    ParseNumber(result, (uint)value, ch);
                    break;

                case "System.UInt64":
                    ParseNumber(result, (long)(ulong)value, ch);
                    break;

                case "System.Int64":
                    ParseNumber(result, (long)value, ch);
                    break;

                case "System.Byte":
                    ParseNumber(result, (byte)value, ch);
                    break;

                case "System.Float":
                    ParseNumber(result, (double)value, ch);
                    break;

                case "System.Single":
                    ParseNumber(result, (float)value, ch);
                    break;

                case "System.Double":
                    ParseNumber(result, (double)value, ch);
                    break;

                case "System.DateTime":
                    // The number of ticks is too large to be displayed in PRTG, so we are using a self chosen
                    // datetime for our calculations. Since the end result will be seconds, we are setting our
                    // base date to January 1st 1900, midnight.
                    ParseValue(result, (DateTime)value - new DateTime(1900, 01, 01, 0, 0, 0, 0), ch);
                    break;

                case "System.TimeSpan":
                    // Since this number is to large as well, we will save it to double as total seconds.
                    Log.Debug("Convert to total seconds since 01.01.1900 00:00:00.000 as double");
                    // TotalSeconds is a double, so the recursive call lands in the System.Double
                    // case.
                    ParseValue(result, ((TimeSpan)value).TotalSeconds, ch);
                    break;

                case "System.Boolean":
                    // true becomes 1 and false 0 through the Int64 case.
                    ParseValue(result, ((bool)value) ? 1L : 0L, ch);
                    break;

                case "System.Decimal":
                    // decimal is for money mostly, but hey, PRTG make integers from all numbers, LOL!
                    ParseNumber(result, (decimal)value, ch);
                    break;

                case "System.String":
                    // Now we are trying to guess the type of the string since we can not implicitly cast string to ...
                    // So we trying to use Int64, Double, TimeSpan and DateTime (in that order) and take the first
                    // that succeeds the .tryParse methodology.
                    Log.Debug("Trying to parse string as Int64, Double, TimeSpan or DateTime.");

                    // Order matters: '42' is taken as Int64, '3.5' or '1,234.5' as double, since
                    // NumberStyles.Any with en-US allows thousands separators, '01:30:00' as a
                    // TimeSpan of 5400 seconds, and only then date text. Each match recurses into
                    // the case for the parsed type.
                    if (Int64.TryParse(value as string, out long int64))
                    {
                        ParseValue(result, int64, ch);
                    }
                    else if (double.TryParse(value as string, NumberStyles.Any, _culture, out double dbl))
                    {
                        ParseValue(result, dbl, ch);
                    }
                    else if (TimeSpan.TryParse(value as string, _culture, out TimeSpan span))
                    {
                        ParseValue(result, span, ch);
                    }
                    else if (DateTime.TryParse(value as string, _culture, System.Globalization.DateTimeStyles.None, out DateTime date))
                    {
                        ParseValue(result, date, ch);
                    }
                    else if (DateTime.TryParse(value as string, out date)) //try again w/o culture settings, use local time!
                    {
                        ParseValue(result, date, ch);
                    }
                    else
                        throw new ArgumentException($"{chname}: \"{value}\" [{datatype}] value can not be parsed. Please keep in mind that any date or time formats need to use the \"EN-US\" format.");
                    break;

                case "System.Byte[]":
                    // just go for the ascii representation if the string is of chars and not numbers
                    // Allows using convert then in sql to parse bytes, but also uses default behaviour
                    ParseValue(result, Encoding.ASCII.GetString((byte[])value), ch);
                    break;
                case "System.Char[]":
                    // just go for the 'to string' representation of the char array if the array is full of chars and not numbers
                    ParseValue(result, new string((char[])value), ch);
                    break;
                default:
                    // ALL the datatypes there are ^_^
                    // CHAR, VARCHAR, TEXT, NCHAR, NVARCHAR, NTEXT, BINARY, VARBINARY, IMAGE, BIT, TINYINT, SMALLINT,
                    // INT, BIGINT, SMALLDATETIME, DATETIME, REAL, FLOAT, DECIMAL, NUMERIC, SMALLMONEY, MONEY, 
                    // UNIQUEIDENTIFIER, VARIANT, GEOGRAPHY, HIERARCHYID, GEOMETRY, SQLSTRING, SQLBINARY, SQLBOOLEAN,
                    // SQLBYTE, SQLDATETIME, SQLDOUBLE, SQLINT16, SQLINT32, SQLINT64, SQLMONEY, SQLDECIMAL,
                    // SQLSINGLE
                    throw new ArgumentException($"{chname}: {value} [{datatype}] datatype can not be parsed");
            }

        }

        // Those parse functions eventually implicitly cast into the target datatype
        private void ParseNumber(Prtg result, long value, Channel ch)
        {
            // Each overload logs the channel under its name, or 'Id n' when the name is blank,
            // then appends ch.GetResult for the value to result.Results.
            var chname = string.IsNullOrWhiteSpace(ch.Name) ? "Id " + ch.Id : ch.Name;
            Log.Debug(string.Format("{0}: return {1} [{2}]", chname, value, typeof(long).FullName));
            result.Results.Add(ch.GetResult(value));
        }

        private void ParseNumber(Prtg result, double value, Channel ch)
        {
            var chName = string.IsNullOrWhiteSpace(ch.Name) ? "Id " + ch.Id : ch.Name;
            Log.Debug(string.Format("{0}: return {1} [{2}]", chName, value, typeof(double).FullName));
            result.Results.Add(ch.GetResult(value));
        }

        private void ParseNumber(Prtg result, decimal value, Channel ch)
        {
            var chName = string.IsNullOrWhiteSpace(ch.Name) ? "Id " + ch.Id : ch.Name;
            Log.Debug(string.Format("{0}: return {1} [{2}]", chName, value, typeof(decimal).FullName));
            // Converted to double before GetResult.
            result.Results.Add(ch.GetResult((double)value));
        }

        private void ParseNumber(Prtg result, ulong value, Channel ch)
        {
            var chName = string.IsNullOrWhiteSpace(ch.Name) ? "Id " + ch.Id : ch.Name;
            Log.Debug(string.Format("{0}: return {1} [{2}]", chName, value, typeof(ulong).FullName));
            result.Results.Add(ch.GetResult(value));
        }

        #region required Win32 functions and structs

        /// <summary>
        /// LogonUser returns a token handle in phToken; RunQuery releases it with CloseHandle once
        /// the impersonation built on it has been undone.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, out IntPtr phToken);

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool CloseHandle(IntPtr handle);

        #endregion
    }

}
