/*
 * Runs a monitoring query against an MSSQL, Oracle, MySQL, PostgreSQL or OLE DB/ODBC database and
 * prints the selected values as sensor output. Run checks the query type, calls RunQuery, then
 * maps the collected tables to channels or metadata items. RunQuery builds a provider-specific
 * connection, optionally impersonates a Windows account, and runs each semicolon-separated
 * statement of the comment-stripped query. Non-empty result tables go into Data, and the timers
 * and row counter are updated for Run to read. parseValue turns each selected cell into a number,
 * whatever its database type. An optional debug file records each step with a timestamp.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Security.AccessControl;
using System.Text.RegularExpressions;
using System.Data.SqlClient;
using Npgsql;
using System.Security.Principal;
using System.Collections;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Globalization;
using System.Text;
using System.Linq;
using Oracle.ManagedDataAccess;
using Oracle.ManagedDataAccess.Client;
using MySql.Data.MySqlClient;
using Lordalix.Xml;

namespace SQLSensorAdv
{
    public class SQLConnector
    {
        /// <summary>
        /// Default port per server type, filled once by the static constructor. ADOSQL has no
        /// entry, so RunQuery falls back to port 0 for it when no port is given.
        /// </summary>
        static Dictionary<ServerType, ushort> defaultPort;
        /// <summary>
        /// Status text for the sensor: either a cell chosen through the msgselector parameter or a
        /// fixed "OK"/"Ok". Run inserts it into msgtemplate.
        /// </summary>
        public object Msg { get; private set; }
        /// <summary>
        /// Result tables from RunQuery in statement order. Only tables with at least one column and
        /// one row are added, so Run can read Rows[0] of any table here without a bounds check.
        /// </summary>
        public List<System.Data.DataTable> Data { get; private set; }
        /// <summary>
        /// Writer for the optional debug file. It stays null unless Debugfile is set, and every
        /// DebugLog call is then a no-op.
        /// </summary>
        StreamWriter _debuglog;
        /// <summary>
        /// Sum of fetched rows (Scan/MetaScan) or of non-negative ExecuteNonQuery counts (ChangeDB)
        /// over all statements. Reported as the "Affected Rows" channel.
        /// </summary>
        long _rowsAffected = 0;
        /// <summary>
        /// Fixed en-US culture used to parse numbers, TimeSpans and dates from string cells, so
        /// results do not depend on the machine's regional settings.
        /// </summary>
        CultureInfo _culture = new CultureInfo("en-US");
        /// <summary>
        /// Time from opening the connection to closing it, measured in RunQuery's finally block.
        /// </summary>
        TimeSpan _executionTime = new TimeSpan(0);
        /// <summary>
        /// Time from just after the transaction starts to the end of the last statement, or to the
        /// point where a fetch fails.
        /// </summary>
        TimeSpan _queryExecutionTime = new TimeSpan(0);

        /// <summary>
        /// Run calls this before printing so the process has a console while output is written, and
        /// releases it with FreeConsole in a finally block.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern bool AllocConsole();

        [DllImport("kernel32.dll")]
        static extern bool FreeConsole();

        /// <summary>
        /// Win32 logon used by RunQuery when dbauth is "0". It obtains a token for the given domain
        /// user so the database connection runs under that identity.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, out IntPtr phToken);

        static SQLConnector()
        {
            defaultPort = new Dictionary<ServerType, ushort>();
            defaultPort.Add(ServerType.Oracle, 1521);
            defaultPort.Add(ServerType.MSSQL, 1433);
            defaultPort.Add(ServerType.PostgreSQL, 5432);
            defaultPort.Add(ServerType.MySQL, 3306);
        }

        public SQLConnector()
        {
            Data = new List<System.Data.DataTable>();
        }

        /// <summary>
        /// Checks only that the key is present; an empty value passes. The message names the
        /// missing parameter with a leading dash, e.g. "Parameter -host is missing".
        /// </summary>
        private void checkParam(IDictionary<string, string> parameters, string param)
        {
            if (!parameters.ContainsKey(param))
                throw new Exception(String.Format("Parameter -{0} is missing", param));
        }

        /// <summary>
        /// Closes the debug file and clears the field, so later DebugLog calls write nothing.
        /// </summary>
        public void Close()
        {
            if (_debuglog != null)
            {
                _debuglog.Close();
                _debuglog = null;
            }
        }

        public string Debugfile
        {
            get
            {
                if (_debuglog == null)
                    return null;
                // The writer is always created from a path in the setter, so its base stream is a
                // FileStream whose Name is the file path.
                return ((FileStream)_debuglog.BaseStream).Name;
            }
            set
            {
                // Any open log is closed first. The new file is truncated (append false) and
                // auto-flushed, so each line reaches disk even if the process ends abruptly. Open
                // failures are swallowed and logging is left off.
                try
                {
                    if (_debuglog != null)
                        _debuglog.Close();

                    _debuglog = new StreamWriter(value, false);
                    _debuglog.AutoFlush = true;
                }
                catch (System.Exception)
                {
                }
            }
        }

        private void DebugLog(string text)
        {
            // Logging errors are swallowed so that a failing debug file never aborts the query or
            // the sensor output.
            try
            {
                if (_debuglog != null)
                    _debuglog.WriteLine("{0:dd.MM.yy HH:mm:ss}: {1}", DateTime.Now, text);
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Formats with String.Format under the current culture, then hands the text to the
        /// single-string overload, which adds the timestamp.
        /// </summary>
        private void DebugLog(string format, params object[] args)
        {
            DebugLog(String.Format(format, args));
        }

        /// <summary>
        /// Entry point. All settings come from the parameter dictionary, whose keys are parameter
        /// names without the dash. The query runs first, then the output is built from Data,
        /// _rowsAffected and the timers.
        /// </summary>
        public void Run(IDictionary<string, string> pars)
        {
            checkParam(pars, "querytype");
            QueryType qt;
            try
            {
                // Parsing ignores case, so "scan" and "Scan" both select QueryType.Scan. Unknown
                // names are turned into a readable message.
                qt = (QueryType)Enum.Parse(typeof(QueryType), pars["querytype"], true);
            }
            catch (ArgumentException) { throw new Exception(String.Format("\"{0}\" is not a valid QueryType", pars["querytype"])); }
            // DBNull cells are reported as 0 only when handledbnull is exactly "0". Without this
            // setting, a DBNull cell makes parseValue throw.
            bool handledbnull = pars.ContainsKey("handledbnull") && pars["handledbnull"].Equals("0");

            string msgSelector = pars.ContainsKey("msgselector") ? pars["msgselector"] : "";
            // Default template "{0}" outputs Msg unchanged. A custom template such as "Status:
            // {0}" wraps it.
            string msgTemplate = pars.ContainsKey("msgtemplate") ? pars["msgtemplate"] : "{0}";

            // RunQuery fills Data and the timing fields that the rest of this method reads, so it
            // must come before any channel is evaluated.
            RunQuery(pars, qt);
            Prtg result = new Prtg("Ok");
            if (qt == QueryType.Scan || qt == QueryType.ChangeDB)
            {
                checkParam(pars, "selectvalue");
                SelectValue selectvalue;
                try
                {
                    selectvalue = (SelectValue)Enum.Parse(typeof(SelectValue), pars["selectvalue"], true);
                }
                catch (ArgumentException) { throw new Exception(String.Format("\"{0}\" is not a valid SelectValue", pars["selectvalue"])); }

                // Channels come from one of two layouts. The first is by numeric id: channelids,
                // selectors and isdif. The fallback is by name: channelnames, selectors, units,
                // customunits and isdif. The lists are pipe-separated and matched by position.
                List<Channel> channels = new List<Channel>();
                try
                {
                    if (qt == QueryType.Scan)
                    {
                        checkParam(pars, "channelids");
                        checkParam(pars, "selectors");
                        checkParam(pars, "isdif");
                        // Empty entries are dropped in the id layout, so "1||2" yields two ids. A
                        // shorter selectors or isdif list raises IndexOutOfRangeException, which
                        // sends control to the name layout.
                        string[] channelIDs = pars["channelids"].Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                        string[] selectors = pars["selectors"].Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                        string[] isDif = pars["isdif"].Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                        for (int i = 0; i < channelIDs.Length; i++)
                            channels.Add(new Channel { Id = Int32.Parse(channelIDs[i]), Selector = selectors[i], IsDif = isDif[i].Equals("-1") });
                    }
                }
                catch (Exception ex1)
                {
                    // Reached when the id layout is missing or invalid. The name layout keeps
                    // empty entries, so "ms||%" gives three units and the empty middle one stays
                    // aligned with the second channel name.
                    try
                    {
                        checkParam(pars, "channelnames");
                        checkParam(pars, "selectors");
                        checkParam(pars, "units");
                        checkParam(pars, "customunits");
                        checkParam(pars, "isdif");
                        string[] channelNames = pars["channelnames"].Split(new char[] { '|' });
                        string[] selectors = pars["selectors"].Split(new char[] { '|' });
                        string[] units = pars["units"].Split(new char[] { '|' });
                        string[] customunits = pars["customunits"].Split(new char[] { '|' });
                        string[] isDif = pars["isdif"].Split(new char[] { '|' });
                        for (int i = 0; i < channelNames.Length; i++)
                            channels.Add(new Channel { Name = channelNames[i], Selector = selectors[i], Unit = units[i], CustomUnit = customunits[i], IsDif = isDif[i].Equals("-1") });
                    }
                    catch (Exception ex2)
                    {
                        // If neither layout fits, both reasons are joined into one message so the
                        // user sees why each failed.
                        throw new Exception(ex1.Message + " or " + ex2.Message);
                    }
                }

                // With includeruntime "1", three extra channels with fixed ids 0, 1 and 2 report
                // total time and query time in milliseconds and the affected-row count. They are
                // added before the configured channels.
                if (pars.ContainsKey("includeruntime") && pars["includeruntime"].Equals("1"))
                {
                    parseNumber(result, _executionTime.TotalMilliseconds, new Channel() { Name = "Execution Time", Id = 0 });
                    parseNumber(result, _queryExecutionTime.TotalMilliseconds, new Channel() { Name = "Query Execution Time", Id = 1 });
                    parseNumber(result, _rowsAffected, new Channel() { Name = "Affected Rows", Id = 2 });
                }

                if (qt == QueryType.Scan)
                {
                    // Configured channels need at least one non-empty table. With no channels, an
                    // empty Data only leaves Msg to be set.
                    if (channels.Count > 0 && Data.Count == 0)
                        throw new Exception("No valid datatable was returned");
                    try
                    {
                        // Index -1 handles the message selector before the channels, using the
                        // same selection logic, so the status text and the channel values follow
                        // the same rules.
                        for (int i = -1; i < channels.Count(); ++i)
                        {
                            string selector;
                            if (i == -1)
                            {
                                // Without a message selector, Msg is set to a fixed text and no
                                // cell is read for it.
                                if (string.IsNullOrEmpty(msgSelector))
                                {
                                    Msg = "OK";
                                    continue;
                                }
                                selector = msgSelector;
                            }
                            else
                                selector = channels[i].Selector;

                            object value;
                            switch (selectvalue)
                            {
                                // Selector is a zero-based column number in the first row of the
                                // first table. For example "2" reads the third column.
                                case (SelectValue.ColumnID):
                                    try
                                    {
                                        value = Data[0].Rows[0][Int32.Parse(selector)];
                                    }
                                    catch (FormatException) { throw new Exception(String.Format("Column number \"{0}\" is not a valid Integer", selector)); }
                                    catch (IndexOutOfRangeException) { throw new Exception(String.Format("Column \"{0}\" could not be found in the (first) returned datatable", selector)); }
                                    break;
                                // Selector is a column name. The first table that has the column
                                // supplies its first-row value; later tables are not searched.
                                case (SelectValue.ColumnName):
                                    value = null;
                                    foreach (System.Data.DataTable tbl in Data)
                                    {
                                        if (tbl.Columns.Contains(selector))
                                        {
                                            value = tbl.Rows[0][tbl.Columns.IndexOf(selector)];
                                            break;
                                        }
                                    }
                                    if (value == null)
                                        throw new Exception(String.Format("Column \"{0}\" could not be found in the returned {1} datatables", selector, Data.Count));
                                    break;
                                // Selector is a zero-based row number in the first table. The
                                // value is column 0 of that row as a string, which parseValue then
                                // parses back into a number.
                                case (SelectValue.RowNumber):
                                    if (Data[0].Columns.Count == 0)
                                        throw new Exception(String.Format("The returned datatable does not contain any columns", selector));
                                    try
                                    {
                                        value = Data[0].Rows[Int32.Parse(selector)][0].ToString();
                                    }
                                    catch (FormatException) { throw new Exception(String.Format("RowNumber \"{0}\" is not a valid Integer", selector)); }
                                    catch (IndexOutOfRangeException) { throw new Exception(String.Format("Row \"{0}\" could not be found in the returned datatable", selector)); }
                                    break;
                                // Each row is a key in column 0 and a value in column 1, and the
                                // selector is matched against the key as text. The column-count
                                // check covers only the single-table case.
                                case (SelectValue.KeyValue):
                                    if (Data.Count == 1 && Data[0].Columns.Count < 2)
                                        throw new Exception(String.Format("The returned datatable has only got {0} columns. For key/value mode it needs at least 2.", Data[0].Columns.Count));
                                    bool found = false;
                                    value = null;
                                    foreach (System.Data.DataTable tbl in Data)
                                    {
                                        // The break leaves only the row loop, so later tables are
                                        // still scanned. If the key appears in several tables, the
                                        // match in the last of them wins.
                                        for (int j = 0; j < tbl.Rows.Count; j++)
                                            if (tbl.Rows[j][0].ToString().Equals(selector))
                                            {
                                                found = true;
                                                value = tbl.Rows[j][1].ToString();
                                                break;
                                            }
                                    }

                                    if (!found)
                                        throw new Exception(String.Format("Key \"{0}\" could not be found in the returned datatable", selector));
                                    break;
                                default:
                                    throw new Exception(String.Format("Unknown SelectValue {0}", selectvalue));
                            }
                            // The -1 pass sets the status text raw. Channel values go through
                            // parseValue, which converts and records them in result.
                            if (i == -1)
                                Msg = value;
                            else
                                parseValue(result, value, channels[i], handledbnull);
                        }
                        // No message selector: the fixed status is set again after all channels
                        // have succeeded.
                        if (String.IsNullOrEmpty(msgSelector))
                            Msg = "Ok";
                    }
                    catch (Exception ex)
                    {
                        // The error is written to the debug file before it is rethrown, so the log
                        // shows which selector failed.
                        DebugLog(ex.Message);
                        throw;
                    }
                    // The log is closed but the field is not cleared. From here on, DebugLog
                    // writes fail and are swallowed by its own catch.
                    if (_debuglog != null)
                        _debuglog.Close();

                }
                // For ChangeDB, Msg is never assigned, so the default template yields an empty
                // text.
                result.Text = String.Format(msgTemplate, Msg);
                AllocConsole();
                try
                {
                    result.Print((Stream)null);
                }
                finally
                {
                    FreeConsole();
                }
            }
            else if (qt == QueryType.MetaScan)
            {
                // MetaScan outputs one item per row of every collected table. Each item maps
                // column captions to the row's values as strings.
                PrtgMeta result2 = new PrtgMeta();
                foreach (System.Data.DataTable tbl in Data)
                {
                    foreach (System.Data.DataRow r in tbl.Rows)
                    {
                        MetaItem item = new MetaItem();
                        for (int i = 0; i < tbl.Columns.Count; ++i)
                        {
                            System.Data.DataColumn col = tbl.Columns[i];
                            item.Properties.Add(col.Caption, r[col].ToString());
                        }
                        result2.Items.Add(item);
                    }
                }
                AllocConsole();
                try
                {
                    result2.Print((Stream)null);
                }
                finally
                {
                    FreeConsole();
                }
            }
        }

        /// <summary>
        /// Converts one cell to a numeric channel result, dispatching on the runtime type name.
        /// Dates, time spans, booleans, strings and byte or char arrays are reduced step by step
        /// through recursive calls until a number reaches parseNumber. The recursive calls do not
        /// pass allowDBNull on.
        /// </summary>
        public void parseValue(Prtg result, object value, Channel ch, bool allowDBNull = false)
        {
            string type = value.GetType().FullName;
            // Channels without a name are labelled by id in the log, e.g. "Id 5".
            string name = (string.IsNullOrWhiteSpace(ch.Name) ? "Id " + ch.Id.ToString() : ch.Name);
            switch (type)
            {
                case ("System.DBNull"):
                    // With handledbnull set, a NULL cell counts as 0. Otherwise the error names
                    // the channel.
                    if (allowDBNull) { DebugLog("{0}: [{1}] -> [{2}]", name, "DBNull", "0"); parseNumber(result, 0, ch); }
                    else
                        throw new ArgumentException(String.Format("{0} is [{1}].", name, "DBNull"));
                    break;
                case ("System.Int16"):
                    DebugLog("{0}: {1} [{2}]", name, value, "Int16");
                    parseNumber(result, (Int16)value, ch);
                    break;
                case ("System.Int32"):
                    DebugLog("{0}: {1} [{2}]", name, value, "Int32");
                    parseNumber(result, (Int32)value, ch);
                    break;
                case ("System.UInt32"):
                    DebugLog("{0}: [{1}] -> [{2}]", name, "UInt32", "Int64");
                    DebugLog("{0}: {1} [{2}]", name, value, "Int64");
                    // A UInt32 argument resolves to the Int64 overload of parseNumber, since the
                    // signed 64-bit type is the better conversion. The log lines state this.
                    parseNumber(result, (UInt32)value, ch);
                    break;
                case ("System.UInt64"):
                    DebugLog("{0}: [{1}] -> [{2}]", name, "UInt64", "Int64");
                    DebugLog("{0}: {1} [{2}]", name, value, "Int64");
                    // In the default unchecked context, values above Int64.MaxValue wrap to
                    // negative numbers in this cast.
                    parseNumber(result, (Int64)(UInt64)value, ch);
                    break;
                case ("System.Int64"):
                    DebugLog("{0}: {1} [{2}]", name, value, "Int64");
                    parseNumber(result, (Int64)value, ch);
                    break;
                case ("System.Byte"):
                    DebugLog("{0}: {1} [{2}]", name, value, "Byte");
                    parseNumber(result, (Byte)value, ch);
                    break;
                case ("System.Float"):
                    DebugLog("{0}: {1} [{2}]", name, value, "Float");
                    parseNumber(result, (double)value, ch);
                    break;
                case ("System.Single"):
                    DebugLog("{0}: {1} [{2}]", name, value, "Single");
                    // Single widens implicitly to double, so the double overload records it.
                    parseNumber(result, (Single)value, ch);
                    break;
                case ("System.Double"):
                    DebugLog("{0}: {1} [{2}]", name, value, "Double");
                    parseNumber(result, (double)value, ch);
                    break;
                case ("System.DateTime"):
                    DebugLog("{0}: [{1}] -> [{2}]", name, "DateTime", "TimeSpan");
                    // A date becomes its distance from 1900-01-01 and then, through the TimeSpan
                    // case, a number of seconds. For example 1900-01-02 00:00 gives 86400.
                    parseValue(result, (DateTime)value - new DateTime(1900, 1, 1), ch);
                    break;
                case ("System.TimeSpan"):
                    DebugLog("{0}: {1}", name, "Calculate total seconds since 01.01.1900 00:00:00.000 as double");
                    // Any TimeSpan, parsed or computed, is reported as total seconds. For example
                    // "01:30:00" gives 5400.
                    parseValue(result, ((TimeSpan)value).TotalSeconds, ch);
                    break;
                case ("System.Boolean"):
                    DebugLog("{0}: {1} [{2}]", name, value, "Boolean");
                    DebugLog("{0}: [{1}] -> [{2}]", name, "Boolean", "Int64");
                    // True and false become 1 and 0 and are recorded through the Int64 path.
                    parseValue(result, ((bool)value) ? 1L : 0L, ch);
                    break;
                case ("System.Decimal"):
                    DebugLog("{0}: {1} [{2}]", name, value, "Decimal");
                    // Decimal is converted to double in its parseNumber overload, so very precise
                    // values can lose digits.
                    parseNumber(result, (decimal)value, ch);
                    break;
                case ("System.String"):
                    // String cells are tried as Int64, then as a double, then as a TimeSpan, then
                    // as a date. Whole numbers are therefore never read as doubles or times.
                    DebugLog("{0}: String found(\"{1}\"). Trying to parse as Int64, Double, TimeSpan or DateTime. ", name, value);
                    long l;
                    double d;
                    DateTime dt;
                    TimeSpan ts;
                    if (Int64.TryParse(value as string, out l))
                    {
                        DebugLog("{0}: [{1}] -> [{2}]", name, "String", "Int");
                        parseValue(result, l, ch);
                    }
                    else if (double.TryParse(value as string, NumberStyles.Any, _culture, out d))
                    {
                        DebugLog("{0}: [{1}] -> [{2}]", name, "String", "Double");
                        parseValue(result, d, ch);
                    }
                    else if (TimeSpan.TryParse(value as string, _culture, out ts))
                    {
                        DebugLog("{0}: [{1}] -> [{2}]", name, "String", "TimeSpan");
                        parseValue(result, ts, ch);
                    }
                    else if (DateTime.TryParse(value as string, _culture, DateTimeStyles.None, out dt))
                    {
                        DebugLog("{0}: [{1}] -> [{2}]", name, "String", "DateTime");
                        parseValue(result, dt, ch);
                    }
                    else if (DateTime.TryParse(value as string, out dt))
                    {
                        DebugLog("{0}: [{1}] -> [{2}]", name, "String", "DateTime");
                        parseValue(result, dt, ch);
                    }
                    else
                        throw new ArgumentException(String.Format("{0}: \"{1}\" [{2}] value can not be parsed. Please keep in mind that any date or time formats need to use the \"EN-US\" format.", name, value, type));

                    break;
                case ("System.Byte[]"):
                    DebugLog("{0}: [{1}] -> [{2}]", name, "Byte[]", "String");
                    // Binary cells are decoded as ASCII text and then parsed like a string cell.
                    parseValue(result, new System.Text.ASCIIEncoding().GetString((byte[])value), ch);
                    break;
                case ("System.Char[]"):
                    DebugLog("{0}: [{1}] -> [{2}]", name, "Char[]", "String");
                    parseValue(result, new string((char[])value), ch);
                    break;
                default:
                    throw new ArgumentException(String.Format("{0}: {1} [{2}] datatype can not be parsed", name, value, type));
            }
        }

        /// <summary>
        /// Every parseNumber overload logs the final value and adds the channel's result to the
        /// output. Integer types up to Int64 and Boolean arrive here.
        /// </summary>
        private void parseNumber(Prtg result, Int64 value, Channel ch)
        {
            DebugLog("{0}: return {1} [{2}]", string.IsNullOrWhiteSpace(ch.Name) ? "Id " + ch.Id.ToString() : ch.Name, value, "Int64");
            result.Results.Add(ch.GetResult(value));
        }

        private void parseNumber(Prtg result, double value, Channel ch)
        {
            DebugLog("{0}: return {1} [{2}]", string.IsNullOrWhiteSpace(ch.Name) ? "Id " + ch.Id.ToString() : ch.Name, value, "Double");
            result.Results.Add(ch.GetResult(value));
        }
        private void parseNumber(Prtg result, decimal value, Channel ch)
        {
            DebugLog("{0}: return {1} [{2}]", string.IsNullOrWhiteSpace(ch.Name) ? "Id " + ch.Id.ToString() : ch.Name, value, "Decimal");
            // Decimal is passed to the channel as a double.
            result.Results.Add(ch.GetResult((double)value));
        }


        /// <summary>
        /// No parseValue case calls this overload; the UInt64 case casts to Int64 first. The
        /// includeruntime row count is a long and uses the Int64 overload.
        /// </summary>
        private void parseNumber(Prtg result, UInt64 value, Channel ch)
        {
            DebugLog("{0}: return {1} [{2}]", string.IsNullOrWhiteSpace(ch.Name) ? "Id " + ch.Id.ToString() : ch.Name, value, "UInt64");
            result.Results.Add(ch.GetResult(value));
        }

        /// <summary>
        /// Removes SQL comments but keeps quoted literals. At each position the quoted-string
        /// alternative is tried first, and replaceComment puts matched literals back, so a "--"
        /// inside quotes survives. For example "SELECT '--x' -- note" keeps '--x' and drops "--
        /// note".
        /// </summary>
        public static string removeComments(string rawQuery, ServerType type)
        {
            string sCommentPattern;
            // MySQL also treats "#" as a line comment. Its pattern needs at least one character
            // after the marker, unlike the ".*" pattern for other servers.
            if (type == ServerType.MySQL)
                sCommentPattern = @"'[^']+'|(--|#).+";
            else
                sCommentPattern = @"'[^']+'|--.*";
            const string sCommentPattern2 = @"'[^']+'|\/\*[\S\s]+?\*\/";
            Regex objCommentPattern = new Regex(sCommentPattern);
            Regex objCommentPattern2 = new Regex(sCommentPattern2);
            string Query = objCommentPattern.Replace(
                rawQuery,
                new MatchEvaluator(replaceComment));
            Query = objCommentPattern2.Replace(
                Query,
                new MatchEvaluator(replaceComment));
            return Query;
        }

        private static string replaceComment(Match m)
        {
            // If a comment is not encapsulated by a pair of quotes, if (m.Value...) 
            // evaluates to false and an empty string is returned to replace the matched 
            // value (a comment).
            // If the match is true it means the comment is encapsulated by quotes. 
            // therefore we return the matched value itself.
            // This replace comment method will only remove the comments and leave the quoted strings alone.
            if (m.Value.StartsWith("'"))
                return m.Value;
            else
                return "";
        }

        /// <summary>
        /// Builds and opens the connection, runs each statement, and fills Data and the counters.
        /// The finally block always closes the connection, ends impersonation and records the total
        /// time, including when a statement fails.
        /// </summary>
        public void RunQuery(IDictionary<string, string> pars, QueryType qt)
        {
            checkParam(pars, "dbauth");
            // dbauth "0" means Windows authentication: the process impersonates dbuser, and the
            // providers are told to use integrated security.
            bool usewindowsauth = pars["dbauth"].Equals("0");
            checkParam(pars, "transaction");
            ushort port;
            UseTransaction transaction;
            try
            {
                transaction = (UseTransaction)Enum.Parse(typeof(UseTransaction), pars["transaction"], true);
            }
            catch (ArgumentException) { throw new Exception(String.Format("\"{0}\" is not a valid UseTransaction", pars["transaction"])); }
            checkParam(pars, "server");
            ServerType servertype;
            try
            {
                servertype = (ServerType)Enum.Parse(typeof(ServerType), pars["server"], true);
            }
            catch (Exception) { throw new Exception(String.Format("\"{0}\" is not a known Servertype", pars["server"])); }

            try
            {
                // A missing or invalid port falls back to the server type's default. ADOSQL has no
                // default and gets 0, and so does anything outside the table.
                port = UInt16.Parse(pars["port"]);
            }
            catch (Exception)
            {
                if (defaultPort.ContainsKey(servertype))
                    port = defaultPort[servertype];
                else
                    port = 0;
            }

            checkParam(pars, "dbuser");
            checkParam(pars, "dbpass");
            string domain = pars["dbuser"].Contains("\\") ? pars["dbuser"].Substring(0, pars["dbuser"].IndexOf('\\')) : "";
            string dbuser = pars["dbuser"].Contains("\\") ? pars["dbuser"].Substring(pars["dbuser"].IndexOf('\\') + 1) : pars["dbuser"];
            string dbpass = pars["dbpass"];

            IntPtr logonToken;
            WindowsImpersonationContext adminContext = null;
            if (usewindowsauth)
            {
                DebugLog("Impersonating '{0}\\{1}'", domain, dbuser);
                // On success the thread impersonates the new identity until adminContext.Undo in
                // the finally block. The connection opened later therefore authenticates as this
                // user.
                if (LogonUser(dbuser, domain, dbpass, 2, 0, out logonToken))
                {
                    WindowsIdentity newId = new WindowsIdentity(logonToken);
                    adminContext = newId.Impersonate();
                }
                else
                {
                    throw new Exception("Can not log in using the specified credentials!");
                }
            }

            checkParam(pars, "host");
            string host = pars["host"];
            IDbConnection conn = null;
            IDbDataAdapter ada = null;
            System.Data.Common.DbConnectionStringBuilder sb;
            switch (servertype)
            {
                case (ServerType.MSSQL):
                    {
                        checkParam(pars, "database");
                        conn = new SqlConnection();
                        var sb1 = new SqlConnectionStringBuilder();
                        sb = sb1;
                        // The port is appended only when it differs from the MSSQL default. Host
                        // "db" with port 14330 gives "db,14330", and with 1433 just "db".
                        sb1.DataSource = host + (port > 0 && port != defaultPort[ServerType.MSSQL] ? "," + port : "");
                        sb1.InitialCatalog = pars["database"];
                        try
                        {
                            checkParam(pars, "enforceencryption");
                            // enforceencryption 1 turns on encryption with certificate validation.
                            // 2 also trusts the server certificate. A missing or non-numeric value
                            // leaves the defaults.
                            int enc = int.Parse(pars["enforceencryption"]);
                            if (enc > 0)
                            {
                                sb1.Encrypt = true;
                                sb1.TrustServerCertificate = enc == 2;
                            }
                        }
                        catch { }
                        try
                        {
                            checkParam(pars, "timeout");
                            sb1.ConnectTimeout = int.Parse(pars["timeout"]);
                        }
                        catch { }

                        if (usewindowsauth)
                            sb1.IntegratedSecurity = true;
                        else
                        {
                            sb1.UserID = (domain != string.Empty ? domain + "\\" : "") + dbuser;
                            sb1.Password = dbpass;
                        }
                        ada = new SqlDataAdapter();
                        break;
                    }
                case (ServerType.Oracle):
                    {
                        var sb1 = new OracleConnectionStringBuilder();
                        sb = sb1;
                        checkParam(pars, "database");
                        // Without a database value, the descriptor has only the address. With one,
                        // the value is placed unchanged inside the CONNECT_DATA parentheses.
                        if (string.IsNullOrWhiteSpace(pars["database"]))
                            sb1.DataSource = String.Format("(DESCRIPTION=(ADDRESS=(PROTOCOL=TCP)(HOST={0})(PORT={1})))", host, port);
                        else
                            sb1.DataSource = String.Format("(DESCRIPTION=(ADDRESS=(PROTOCOL=TCP)(HOST={0})(PORT={1}))(CONNECT_DATA=({2})))", host, port, pars["database"]);
                        try
                        {
                            checkParam(pars, "timeout");
                            sb1.ConnectionTimeout = int.Parse(pars["timeout"]);
                        }
                        catch { }

                        if (usewindowsauth)
                        {
                            sb1.PersistSecurityInfo = true;
                            // "/" logs on with the (impersonated) operating system account
                            sb1.UserID = "/";
                        }
                        else
                        {
                            sb1.UserID = (domain != string.Empty ? domain + "\\" : "") + dbuser;
                            sb1.Password = dbpass;
                        }
                        // The connection is created from the builder here. The common assignment
                        // after the switch sets the same string again.
                        conn = new OracleConnection(sb1.ConnectionString);
                        ada = new OracleDataAdapter();
                        break;
                    }
                case (ServerType.MySQL):
                    {
                        checkParam(pars, "database");
                        conn = new MySqlConnection();
                        var sb1 = new MySqlConnectionStringBuilder();
                        sb = sb1;
                        sb1.Server = host;
                        sb1.Database = pars["database"];
                        try
                        {
                            checkParam(pars, "timeout");
                            // One timeout value controls both the connection timeout and the
                            // default command timeout.
                            sb1.ConnectionTimeout = uint.Parse(pars["timeout"]);
                            sb1.DefaultCommandTimeout = uint.Parse(pars["timeout"]);
                            sb1.UseDefaultCommandTimeoutForEF = true;
                        }
                        catch { }
                        // Port 0, which can only come from an explicit "0", leaves the provider's
                        // default port in place.
                        if (port > 0)
                            sb1.Port = port;
                        if (usewindowsauth)
                            sb1.IntegratedSecurity = true;
                        else
                        {
                            sb1.UserID = (domain != string.Empty ? domain + "\\" : "") + dbuser;
                            sb1.Password = dbpass;
                        }
                        ada = new MySqlDataAdapter();
                        break;
                    }
                case (ServerType.PostgreSQL):
                    {
                        checkParam(pars, "database");
                        checkParam(pars, "sslmode");
                        conn = new NpgsqlConnection();
                        var sb1 = new NpgsqlConnectionStringBuilder();
                        sb = sb1;
                        sb1.Host = host;
                        sb1.Database = pars["database"];
                        sb1.IntegratedSecurity = usewindowsauth;
                        sb1.Port = port;
                        // sslmode is required and parsed without case sensitivity. An invalid name
                        // fails with the enum's own error, not a wrapped message.
                        sb1.SslMode = (SslMode)Enum.Parse(typeof(SslMode), pars["sslmode"], true);
                        try
                        {
                            checkParam(pars, "timeout");
                            sb1.Timeout = int.Parse(pars["timeout"]);
                            sb1.CommandTimeout = int.Parse(pars["timeout"]);
                        }
                        catch { }
                        if (!usewindowsauth)
                        {
                            sb1.UserName = (domain != string.Empty ? domain + "\\" : "") + dbuser;
                            sb1.Add("Password", dbpass);
                        }
                        ada = new NpgsqlDataAdapter();

                        break;
                    }
                case (ServerType.ADOSQL):
                    {
                        // The user's connection string is copied through a generic builder. OLE DB
                        // is tried first, and if the assignment fails with a message mentioning
                        // System.Data.Odbc, an ODBC connection and adapter are used instead.
                        conn = new System.Data.OleDb.OleDbConnection();
                        checkParam(pars, "connectionstring");
                        sb = new System.Data.Common.DbConnectionStringBuilder();
                        sb.ConnectionString = pars["connectionstring"];
                        ada = new System.Data.OleDb.OleDbDataAdapter();
                        try
                        {
                            conn.ConnectionString = sb.ConnectionString;
                        }
                        catch (Exception ex)
                        {
                            if (ex.Message.Contains("System.Data.Odbc"))
                            {
                                conn = new System.Data.Odbc.OdbcConnection();
                                ada = new System.Data.Odbc.OdbcDataAdapter();
                            }
                        }
                        break;
                    }
                default:
                    {
                        throw new Exception("Unknown ServerType");
                    }
            }
            // This assignment is the one that counts for every server type. For the ODBC fallback
            // it is the first time the string is applied.
            conn.ConnectionString = sb.ConnectionString;
            // The password is masked before logging. An empty password is skipped because
            // String.Replace rejects an empty search string.
            DebugLog("Connections String: {0}", String.IsNullOrEmpty(dbpass) ? conn.ConnectionString : conn.ConnectionString.Replace(dbpass, "******"));

            DateTime overallTimer = DateTime.Now;
            try
            {
                DebugLog("Opening Connection to {1} Server '{0}'", host, servertype);
                try
                {
                    conn.Open();
                }
                catch (Exception e)
                {
                    // Oracle load errors that mention both 32 and 64 are taken as a bitness
                    // mismatch, and the message states this process's bitness.
                    if (servertype == ServerType.Oracle && e.Message.Contains("32") && e.Message.Contains("64"))
                    {
                        throw new Exception(String.Format("This process is running as {0} bit. Make sure to have the correct Oracle Client installed on your probe system.", System.Environment.Is64BitProcess ? 64 : 32), e);
                    }

                    else if (servertype == ServerType.MSSQL)
                    {
                        // MS SQL: Clear password info for exceptions that might be returned with extended info 
                        // e.g. "Login failed for user 'xy'. Reason: Password did not match that for the login provided."
                        (sb as SqlConnectionStringBuilder).Password = "";
                        throw new Exception(string.Format(e.Message + "(Connectionstring: {0})", sb.ConnectionString), e);
                    }
                    throw;
                }
                IDbTransaction trans;
                if (transaction != UseTransaction.None)
                {
                    DebugLog("Transaction - Start");
                    // A transaction is started only for Commit or Rollback mode. Every statement
                    // is then attached to it, and it ends after the loop.
                    trans = conn.BeginTransaction();
                }
                else
                    trans = null;

                DateTime innerTimer = DateTime.Now;

                try
                {
                    checkParam(pars, "sqlpath");
                    // A readable sqlpath file replaces any inline query in the caller's
                    // dictionary. A missing key or a read failure is ignored, and the inline query
                    // is used.
                    pars["query"] = readQueryFromFile(pars["sqlpath"]);
                }   // If there's a sqlpath, that's preferred; else use the provided query.
                catch (System.Exception)
                {
                }

                checkParam(pars, "query");
                // Remove Comment before executing the query.
                string ModifiedQuery = removeComments(pars["query"], servertype);
                IDbCommand com = conn.CreateCommand();
                // The optional param value is bound as a string input parameter named "prtg", up
                // to 2048 characters, for every statement on this command.
                if (pars.ContainsKey("param"))
                {
                    IDbDataParameter para = com.CreateParameter();
                    para.ParameterName = "prtg";
                    para.DbType = System.Data.DbType.String;
                    para.Size = 2048;
                    para.Value = pars["param"];
                    para.Direction = System.Data.ParameterDirection.Input;
                    com.Parameters.Add(para);
                }
                // Splits the script at semicolons outside single-quoted literals. For example
                // "SELECT 1; SELECT 'a;b'" gives two statements, the second still containing
                // 'a;b'.
                foreach (Match m in new Regex(@"(?<=^|;)([^';]+('[^']*')*[^';]*)+(?=;|$)").Matches(ModifiedQuery))
                {
                    string cmd = m.Value.Trim();
                    if (string.IsNullOrWhiteSpace(cmd))
                        continue;
                    DebugLog("Running Command '{0}'", cmd);

                    string[] parts = cmd.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    // Lines of exactly three words, such as "declare @x varchar(50)", are not sent
                    // to the server. They add a parameter to the shared command instead, which
                    // stays bound for all later statements.
                    if (cmd.ToLower().StartsWith("declare ") && parts.Count() == 3)
                    {
                        int length = -1;
                        // A length in parentheses is split off the type name: "varchar(50)"
                        // becomes type "varchar" with size 50.
                        if (parts[2].Contains("("))
                        {
                            string sl = parts[2].Substring(parts[2].IndexOf("(") + 1);
                            sl = sl.Substring(0, sl.IndexOf(")"));
                            parts[2] = parts[2].Substring(0, parts[2].IndexOf("("));
                            if (!int.TryParse(sl, out length))
                                throw new Exception(String.Format("Parameter length \"{0}\" is not a valid integer", sl));
                        }

                        try
                        {
                            IDbDataParameter param;
                            if (servertype == ServerType.MSSQL)
                            {
                                // For MSSQL the type name is parsed as a SqlDbType, so server type
                                // names such as nvarchar can be used.
                                SqlDbType dbtype = (SqlDbType)Enum.Parse(typeof(SqlDbType), parts[2], true);
                                param = new SqlParameter(parts[1], dbtype);
                            }
                            else
                            {
                                // For other servers the type name must be a System.Data.DbType
                                // name, such as String or Int32.
                                param = com.CreateParameter();
                                param.ParameterName = parts[1];
                                Enum.Parse(typeof(DbType), parts[2], true);
                                try
                                {
                                    param.DbType = (DbType)Enum.Parse(typeof(DbType), parts[2], true);
                                }
                                catch (ArgumentException exception)
                                {
                                    throw new Exception(String.Format("{0} does not contain an entry for {0}", typeof(DbType).FullName, parts[2]), exception);
                                }
                            }
                            if (length >= 0)
                                param.Size = length;
                            // Declared parameters start as NULL and are InputOutput, so a
                            // statement can set them and the value is kept on the shared command.
                            // Any failure above is swallowed, and that declaration adds no
                            // parameter.
                            param.Value = DBNull.Value;
                            param.Direction = ParameterDirection.InputOutput;
                            com.Parameters.Add(param);
                        }
                        catch (Exception)
                        {
                        }
                    }
                    else
                    {

                        try
                        {
                            // The timeout is applied again per statement. A missing or invalid
                            // value leaves the provider's command timeout.
                            com.CommandTimeout = int.Parse(pars["timeout"]);
                        }
                        catch (Exception)
                        {
                            //No timeout!
                        }
                        com.CommandText = cmd;
                        if (transaction != UseTransaction.None)
                            com.Transaction = trans;

                        DataTable data = new DataTable();
                        // The table is always new at this point, so both Scan and MetaScan fetch
                        // rows through the data adapter.
                        if (qt == QueryType.Scan || (qt == QueryType.MetaScan && data.Columns.Count == 0))
                        {
                            ada.SelectCommand = com;
                            try
                            {
                                (ada as System.Data.Common.DbDataAdapter).Fill(data);
                                // Only tables with rows are kept and counted, which guarantees the
                                // Rows[0] access in Run. A fresh table replaces the stored one so
                                // the next statement does not write into it.
                                if (data.Columns.Count > 0 && data.Rows.Count > 0)
                                {
                                    DebugLog("Received Data Table with {0} Columns and {1} Rows", data.Columns.Count, data.Rows.Count);
                                    Data.Add(data);
                                    _rowsAffected += data.Rows.Count;
                                    data = new DataTable();
                                }
                                else if (data.Columns.Count > 0)
                                    DebugLog("Received empty Data Table with {0} Columns", data.Columns.Count);
                                else
                                    DebugLog("Received no Data");
                            }
                            catch (Exception ex)
                            {
                                // A failing fetch still records the query time so far and rolls
                                // back an open transaction before the error propagates.
                                _queryExecutionTime = DateTime.Now - innerTimer;
                                if (transaction != UseTransaction.None)
                                {
                                    DebugLog("Transaction - Rollback ({0})", ex.Message);
                                    trans.Rollback();
                                }
                                throw;
                            }
                        }
                        else if (qt == QueryType.ChangeDB)
                        {
                            // ADO.NET returns -1 for statements that affect no rows. It is clamped
                            // to 0 so the affected-row total never goes down.
                            int a = com.ExecuteNonQuery();
                            if (a < 0)
                                a = 0;
                            DebugLog("Command completed with {0} affected Rows", a);
                            _rowsAffected += a;
                        }
                    }
                }
                _queryExecutionTime = DateTime.Now - innerTimer;

                // Rollback mode discards all changes even after success, so statements run without
                // leaving data behind. Commit mode keeps them.
                if (transaction == UseTransaction.Rollback)
                {
                    DebugLog("Transaction - Rollback");
                    trans.Rollback();
                }
                else if (transaction == UseTransaction.Commit)
                {
                    DebugLog("Transaction - Commit");
                    trans.Commit();
                }
            }
            finally
            {
                DebugLog("Closing Connection to {1} Server '{0}'", host, servertype);
                // The connection is closed before impersonation is undone. The timer covers
                // everything from opening to closing.
                conn.Close();
                if (adminContext != null)
                    adminContext.Undo();
                _executionTime = DateTime.Now - overallTimer;
            }
        }

        /// <summary>
        /// Returns the whole file as the query text. Any read error is rethrown with the full
        /// exception text in the message, which the caller above ignores.
        /// </summary>
        private string readQueryFromFile(string path)
        {
            try
            {
                StreamReader st = new StreamReader(path);
                string query = st.ReadToEnd();
                st.Close();
                return query;
            }
            catch (System.Exception e)
            {
                throw new Exception(String.Format("Could not read sql file. Exception: {0}", e));
            }
        }
    }
}
