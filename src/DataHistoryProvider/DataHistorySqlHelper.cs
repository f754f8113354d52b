/*
 * Static SQL Server helper for the data history store: it loads named SQL statements from an XML
 * file into a shared dictionary, builds CREATE TABLE, primary key, index and foreign key DDL from
 * table configuration, turns typed values into SQL parameter values (binary types as a text and
 * byte pair), and opens connections and runs commands. The static constructor calls Initialize,
 * which records the application title and machine name that CreateConnectionString later puts into
 * the connection strings. Several command helpers come in pairs: the overloads taking
 * cDbConnection and cDbQuery derive the timeout as connector timeout times the query's
 * TimeoutFactor and then call the DbConnection overloads. Those bind a dictionary of parameters,
 * execute, log the query on failure and return null or default instead of throwing. When LogSql is
 * on and SqlLogFileName is set, SaveSqlTimingEntry appends one tab-separated line per timed call
 * under SqlLogSync.
 */
using LORDALIX.FASD.Base;
using LORDALIX.Logging;
using LORDALIX.XML;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

namespace LORDALIX.DataHistoryProvider
{
    /// <summary>
    /// All members are static, so the statement dictionary, the timing-log switches and the
    /// connection identity values are shared by every caller in the process.
    /// </summary>
    public static class DataHistorySqlHelper
    {
        /// <summary>
        /// Name handed to cXmlParser.OpenXmlDocument together with the two DataHistorySql.xml
        /// locations in LoadWellKnownSqlStatements.
        /// </summary>
        public const string constWellDefinedSqlFile = "DataHistorySql";
        /// <summary>
        /// Connect timeout in seconds, used by CreateConnectionString when neither the call nor the
        /// connection configuration gives a value of zero or more.
        /// </summary>
        public const int constDefaultSqlTimeout = 20;
        /// <summary>
        /// Suffix for the binary twin of a column that has SqlTypeBin, so column Ver gets a
        /// companion column Ver_bin; the DDL, primary key and foreign key builders all append it
        /// the same way.
        /// </summary>
        public const string constBinValueNameAdd = "_bin";

        /// <summary>
        /// Captures the assembly title and machine name for connection strings. The static
        /// constructor already runs this with no argument, so once WorkstationID is set, later
        /// calls return at once and a different Ass has no effect.
        /// </summary>
        public static void Initialize(Assembly Ass = null)
        {
            // WorkstationID is assigned last, so it stays null if the title lookup threw, and a
            // later call then tries again.
            if (WorkstationID != null) return;
            MethodBase CM = null;
            // Method begin/end logging happens only at debug level; CM stays null otherwise and
            // the finally block skips LogMethodEnd.
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodInfo.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            try
            {
                // Without an argument the title is taken from the assembly containing this helper.
                if (Ass == null) Ass = Assembly.GetExecutingAssembly();
                ApplicationName = cLogManager.GetAssemblyTitle(Ass);
                WorkstationID = Environment.MachineName;
            }
            catch (Exception E)
            {
                // Failures are logged and swallowed, leaving ApplicationName or WorkstationID
                // null.
                cLogManager.LogException(E);
            }
            finally
            {
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }
        }

        /// <summary>
        /// Set by Initialize and copied into each connection string by CreateConnectionString; a
        /// non-null WorkstationID marks initialization as done.
        /// </summary>
        private static string ApplicationName = null;
        private static string WorkstationID = null;

        /// <summary>
        /// Reset to 0 at the start of each OpenConnection call.
        /// </summary>
        public static int lastSqlConnectionError { get; private set; } = 0;

        /// <summary>
        /// Runs once before the first use of any member, so Initialize has run before
        /// CreateConnectionString reads ApplicationName and WorkstationID. Exceptions are caught
        /// here so that type initialization itself does not fail.
        /// </summary>
        static DataHistorySqlHelper()
        {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodInfo.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            try
            {
                Initialize();

                //this is ugly, but helps ensuring that we had no overlapping SqlServerConfiguration in the exe and any other assemblies
                System.Configuration.ConfigurationManager.GetSection("SqlColumnEncryptionEnclaveProviders");
                System.Configuration.ConfigurationManager.GetSection("SectionNameThatDoesNotExistInAnyConfigurationFile");
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }
            finally
            {
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }
        }

        /// <summary>
        /// SaveSqlTimingEntry writes only when both LogSql and SqlLogFileName are set; the command
        /// wrappers also test LogSql before calling it.
        /// </summary>
        public static bool LogSql = false;
        /// <summary>
        /// Target file for timing lines; GetSqlLogFileName derives a candidate path from the file
        /// log manager.
        /// </summary>
        public static string SqlLogFileName = null;
        /// <summary>
        /// Lock object that serializes the File.AppendAllText calls, so concurrent requests in this
        /// process append whole lines one at a time.
        /// </summary>
        public static object SqlLogSync = new object();
        /// <summary>
        /// Writes one tab-separated line: start time, current UTC time, query name, duration in
        /// milliseconds, error code, parameter text and origin. Null parameter text and origin
        /// become empty fields, and any IO failure is logged rather than thrown.
        /// </summary>
        public static void SaveSqlTimingEntry(string SqlQueryName, DateTime start, double duration, string SqlQueryParams = null, int error = 0, string OriginName = null)
        {
            try
            {
                if (!LogSql || SqlLogFileName == null) return;
                // The F specifiers drop trailing zeros of the fraction, so the field width varies;
                // start is formatted as passed, and the callers here pass DateTime.UtcNow values.
                var s0 = start.ToString("yyyy-MM-dd-HH-mm-ss-FFFFF");
                var s1 = DateTime.UtcNow.ToString("yyyy-MM-dd-HH-mm-ss-FFFFF");
                // Each line ends in CR LF regardless of platform.
                string txt = $"{s0}\t{s1}\t{SqlQueryName}\t{duration}\t{error}\t{SqlQueryParams ?? ""}\t{OriginName ?? ""}\r\n";
                lock (SqlLogSync)
                {
                    File.AppendAllText(SqlLogFileName, txt, Encoding.UTF8);
                }
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }
        }
        /// <summary>
        /// Derives the duration from timeStart to now; a start 250 ms ago yields duration 250.
        /// timeStart must be a UTC value, since it is subtracted from DateTime.UtcNow.
        /// </summary>
        public static void SaveSqlTimingEntry(string SqlQueryName, DateTime timeStart, string SqlQueryParams = null, int error = 0, string OriginName = null)
        {
            try
            {
                if (!LogSql || SqlLogFileName == null) return;
                var now = DateTime.UtcNow;
                var ts = now - timeStart;
                var duration = ts.TotalMilliseconds;
                SaveSqlTimingEntry(SqlQueryName, timeStart, duration, SqlQueryParams, error, OriginName);
            }
            catch(Exception E)
            {
                cLogManager.LogException(E);
            }
        }
        /// <summary>
        /// Flattens the parameter dictionary into key=value pairs joined by '|', e.g. {A:1, B:null}
        /// becomes "A=1|B=", then calls the string overload.
        /// </summary>
        public static void SaveSqlTimingEntry(string SqlQueryName, DateTime start, double duration, Dictionary<string, object> SqlQueryParams, int error = 0, string OriginName = null)
        {
            try
            {
                if (!LogSql || SqlLogFileName == null) return;
                string Params = "";
                if (SqlQueryParams != null)
                {
                    foreach(var item in SqlQueryParams)
                    {
                        if (!String.IsNullOrEmpty(Params)) Params += "|";
                        Params += item.Key + '=' + item.Value?.ToString(); 
                    }
                }
                SaveSqlTimingEntry(SqlQueryName, start, duration, Params, error, OriginName);
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }
        }
        /// <summary>
        /// Dictionary variant of the elapsed-time overload; the command wrappers call this one with
        /// their parameters and request name.
        /// </summary>
        public static void SaveSqlTimingEntry(string SqlQueryName, DateTime timeStart, Dictionary<string, object> SqlQueryParams, int error = 0, string OriginName = null)
        {
            try
            {
                if (!LogSql || SqlLogFileName == null) return;
                var now = DateTime.UtcNow;
                var ts = now - timeStart;
                var duration = ts.TotalMilliseconds;
                SaveSqlTimingEntry(SqlQueryName, timeStart, duration, SqlQueryParams, error, OriginName);
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }
        }

        /// <summary>
        /// Named SQL statements keyed by their Name attribute with the default case-sensitive
        /// comparer; cleared and refilled by LoadWellKnownSqlStatements and read through
        /// GetWellKnownSqlStatement.
        /// </summary>
        public static readonly Dictionary<string, cDbQuery> wellDefinedSqlStatements = new Dictionary<string, cDbQuery>();

        /// <summary>
        /// Loads the Query elements of DataHistorySql.xml into wellDefinedSqlStatements. Returns
        /// true only when the parser recorded no messages, so a single skipped entry makes it
        /// return false while the valid entries stay loaded. ParsingMessages receives the parser's
        /// messages whenever a parser was created, also after an exception.
        /// </summary>
        public static bool LoadWellKnownSqlStatements(out List<cXmlParserNodeMessage> ParsingMessages, Assembly ExecutingAssembly = null)
        {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodInfo.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            ParsingMessages = new List<cXmlParserNodeMessage>();
            cXmlParser XMLParser = null;
            try
            {
                // Cleared first, so a failed or partial load leaves only what this run added.
                wellDefinedSqlStatements.Clear();

                // Both candidate locations name the same file, the program folder listed before
                // the embedded resource; ExecutingAssembly is passed through unchanged, null by
                // default.
                var Locations = new List<cXmlFileLocation>
                {
                      new cXmlFileLocation { LocationType = cXmlFileLocation.enumXmlLocationType.ProgramFolder, SubFolder = "", Location = "DataHistorySql.xml", ExecutingAssembly = ExecutingAssembly },
                      new cXmlFileLocation { LocationType = cXmlFileLocation.enumXmlLocationType.EmbeddedResource, SubFolder = "", Location = "DataHistorySql.xml", ExecutingAssembly = ExecutingAssembly }
                };
                XmlElement xml = cXmlParser.OpenXmlDocument(Locations, out XMLParser, constWellDefinedSqlFile);
                // A missing or invalid document returns false with the dictionary already empty;
                // the finally block still hands over the parser messages if a parser exists.
                if (xml == null || XMLParser == null || !XMLParser.IsValid) return false;
                var xQueries = xml.SelectSingleNode("Queries");
                if (xQueries != null)
                {
                    // EnterElement and LeaveElement are kept in matching pairs around the Queries
                    // and Query levels.
                    XMLParser.EnterElement("Queries");
                    var nlQueries = xQueries.SelectNodes("Query");
                    if ((nlQueries != null) && (nlQueries.Count > 0))
                    {
                        XMLParser.EnterElement("Query");
                        foreach (var nlQuery in nlQueries)
                        {
                            if (!(nlQuery is XmlElement xQuery)) continue;
                            // TimeoutFactor defaults to 1 and later multiplies the connector
                            // timeout, e.g. a connector timeout of 30 with TimeoutFactor 4 gives a
                            // 120 second command timeout; Subsequent defaults to 0 and Description
                            // to empty.
                            var Query = new cDbQuery
                            {
                                Name = cXmlParser.GetStringFromXmlAttribute(xQuery, "Name", null),
                                Query = cXmlParser.GetInnerTextFromXmlElement(xQuery),
                                TimeoutFactor = cXmlParser.GetIntegerFromXmlAttribute(xQuery, "TimeoutFactor", 1),
                                Subsequent = cXmlParser.GetIntegerFromXmlAttribute(xQuery, "Subsequent", 0),
                                Description = cXmlParser.GetStringFromXmlAttribute(xQuery, "Description", "")
                            };
                            // Each rejection records a parser message and skips the entry: a blank
                            // name, blank SQL text, or a name already loaded, so the first
                            // definition of a name wins.
                            if (String.IsNullOrWhiteSpace(Query.Name))
                            {
                                XMLParser.AddInvalidName(xQuery);
                                continue;
                            }
                            if (String.IsNullOrWhiteSpace(Query.Query))
                            {
                                XMLParser.AddMessage(xQuery, "No SQL statement in element <query Name=\"" + Query.Name + "\">");
                                continue;
                            }
                            if (wellDefinedSqlStatements.ContainsKey(Query.Name))
                            {
                                XMLParser.AddDuplicateName(xQuery, Query.Name);
                                continue;
                            }
                            wellDefinedSqlStatements.Add(Query.Name, Query);
                            XMLParser.SelectElementNext();
                        }
                        XMLParser.LeaveElement("Query");
                    }
                    XMLParser.LeaveElement("Queries");
                }
                // Reaching this point with any logged message falls through to return false.
                if (XMLParser.LogMessages.Count == 0) return true;
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }
            finally
            {
                if (XMLParser != null) ParsingMessages = XMLParser.LogMessages;
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }
            return false;
        }
        /// <summary>
        /// Returns false with Query set to null when the name is unknown. Name must not be null,
        /// because Dictionary.TryGetValue throws on a null key.
        /// </summary>
        public static bool GetWellKnownSqlStatement(string Name, out cDbQuery Query)
        {
            if (wellDefinedSqlStatements.TryGetValue(Name, out Query)) return true;
            Query = null;
            return false;
        }
        /// <summary>
        /// Compact mode separates items with a single space and no indent; formatted mode uses
        /// newline and tab so the generated DDL reads as a multi-line script.
        /// </summary>
        private static void GetFormatters(bool formatted, out string strCF, out string strTab)
        {
            strCF = " ";
            strTab = "";
            if (formatted)
            {
                strCF = "\n";
                strTab = "\t";
            }
        }
        /// <summary>
        /// Builds the DDL batch for one configured table: CREATE TABLE with its columns and
        /// clustered primary key, a default for ScanId, a default for EventId on Events tables, one
        /// CREATE INDEX per configured index, and with Full the foreign keys as well. The
        /// statements are concatenated into one string; null is returned if building throws.
        /// </summary>
        public static string GetSqlCreateStatement(cDataHistoryConfigTable Table, bool UseBinValuesAsPrimaryKey, bool formatted, bool Full = false)
        {
            GetFormatters(formatted, out string strCF, out string strTab);
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodInfo.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            try
            {
                // Every table starts with ScanId; Events tables also get EventId, which the
                // EventId default below fills with newid().
                string strFields = "[ScanId] [uniqueidentifier] NOT NULL";
                if (Table.Type == eDataHistoryTableType.Events) strFields += ", [EventId] [uniqueidentifier] NOT NULL";

                foreach (var col in Table.Columns.Values)
                {
                    // Computation columns get no physical column.
                    if (col is cDataHistoryConfigColumnComputation) continue;
                    if (strFields != "") strFields += "," + strCF;
                    strFields += strTab;
                    string nullable = "NULL";
                    // Nullability comes from the table, and the _bin twin uses the same NULL or
                    // NOT NULL as its text column.
                    if (!Table.IsNullable(col)) nullable = "NOT " + nullable;
                    strFields += $"[{col.Name}] {col.SqlType} {nullable}";
                    if (col.SqlTypeBin != null)
                    {
                        // Example: a nullable column Ver with SqlType nvarchar(50) and SqlTypeBin
                        // varbinary(8) yields "[Ver] nvarchar(50) NULL, [Ver_bin] varbinary(8)
                        // NULL".
                        strFields += ","+strCF+strTab+$"[{col.Name}{constBinValueNameAdd}] {col.SqlTypeBin} {nullable}";
                    }
                }

                // The primary key constraint is appended as the last item of the column list,
                // before the closing parenthesis.
                string strCmd = $"CREATE TABLE [{Table.SourceName}] (" + strCF + strFields + strCF; ;
                strCmd += GetSqlPrimaryKeyStatement(Table, UseBinValuesAsPrimaryKey, formatted) + ");";

                // The ScanId default applies to every table type; its constraint is named
                // DF_<table>_ScanId.
                strCmd += strCF + strCF + "ALTER TABLE [" + Table.SourceName + "] ADD  CONSTRAINT [DF_" + Table.SourceName + "_ScanId]  DEFAULT ('00000000-0000-0000-0000-000000000000') FOR [ScanId];";
                if (Table.Type == eDataHistoryTableType.Events)
                {
                    strCmd += strCF + strCF + "ALTER TABLE [" + Table.SourceName + "] ADD  CONSTRAINT [DF_" + Table.SourceName + "_eventId]  DEFAULT (newid()) FOR [EventId];";
                }

                foreach (var idx in Table.Indexes.Values)
                {
                    strCmd += strCF + strCF + GetSqlIndexStatement(idx, Table, formatted);
                }

                // With Full, History, Events and HistoryEvents tables reference
                // [main-scan-history] by ScanId with ON DELETE CASCADE, so deleting a scan row
                // there deletes its rows here; other table types get only their configured
                // references.
                if (Full)
                {
                    if ((Table.Type == eDataHistoryTableType.Events) || (Table.Type == eDataHistoryTableType.History) || (Table.Type == eDataHistoryTableType.HistoryEvents))
                        strCmd += strCF + "ALTER TABLE [" + Table.SourceName + "]  WITH CHECK ADD  CONSTRAINT [FK_" + Table.SourceName + "_scan-history] FOREIGN KEY([ScanId]) REFERENCES [main-scan-history] ([ScanId]) ON DELETE CASCADE;";

                    // Each configured reference becomes one ALTER TABLE statement from
                    // GetReferencingStatements; an empty string from it adds nothing but a
                    // separator.
                    foreach (var Ref in Table.References.Values)
                    {
                        strCmd += strCF + GetReferencingStatements(Table, Ref, formatted);
                    }
                }
                return strCmd;
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }
            finally
            {
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }
            return null;
        }
        /// <summary>
        /// Builds the CONSTRAINT ... PRIMARY KEY CLUSTERED clause: the table's key columns in
        /// ascending order, then columns fixed by the table type. Example for a History table with
        /// key DeviceId in compact mode: "CONSTRAINT [PK_T] PRIMARY KEY CLUSTERED ( [DeviceId] ASC,
        /// [ScanId])". Returns an empty string if building throws.
        /// </summary>
        private static string GetSqlPrimaryKeyStatement(cDataHistoryConfigTable Table, bool UseBinValuesAsPrimaryKey, bool formatted)
        {
            GetFormatters(formatted, out string strCF, out string strTab);
            try
            {
                string strFields = "";
                foreach (var col in Table.KeyColumns)
                {
                    if (strFields != "") strFields += "," + strCF;
                    strFields += strTab;
                    string name = col.Name;
                    // With UseBinValuesAsPrimaryKey the key uses the _bin twin where one exists,
                    // e.g. [Ver_bin] instead of [Ver]; columns without SqlTypeBin keep their own
                    // name.
                    if (UseBinValuesAsPrimaryKey && col.SqlTypeBin != null) name += constBinValueNameAdd;
                    strFields += $"[{name}] ASC";
                }

                // History keys add ScanId; Events add the event time column and then EventId;
                // HistoryEvents add ScanId and then the event time column. Events and
                // HistoryEvents need EventTimeColumn set, or the resulting exception yields an
                // empty clause.
                if (Table.Type == eDataHistoryTableType.History)
                    strFields += "," + strCF + "[ScanId]";
                else if (Table.Type == eDataHistoryTableType.Events)
                {
                    strFields += "," + strCF + "[" + Table.EventTimeColumn.Name + "]";
                    strFields += "," + strCF + "[EventId]";
                }
                else if (Table.Type == eDataHistoryTableType.HistoryEvents)
                {
                    strFields += "," + strCF + "[ScanId]";
                    strFields += "," + strCF + "[" + Table.EventTimeColumn.Name + "]";
                }

                strFields = "CONSTRAINT [PK_" + Table.SourceName + "]" + strCF + "PRIMARY KEY CLUSTERED (" + strCF + strFields + ")";
                return strFields;
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }
            return "";
        }
        /// <summary>
        /// Builds one CREATE [UNIQUE] INDEX statement with all index columns ascending, e.g.
        /// "CREATE UNIQUE INDEX [IX_A] ON [T] ( [a] ASC, [b] ASC)" in compact mode; returns an
        /// empty string on failure.
        /// </summary>
        private static string GetSqlIndexStatement(cDataHistoryConfigTableIndex Index, cDataHistoryConfigTable Table, bool formatted = false)
        {
            GetFormatters(formatted, out string strCF, out string strTab);
            try
            {
                string strFields = "";
                foreach (var idx in Index.Columns)
                {
                    if (strFields != "") strFields += "," + strCF;
                    strFields += strTab+"["+idx.Name+ "] ASC";
                }
                string u = "";
                if (Index.Unique) u = " UNIQUE";
                return $"CREATE{u} INDEX [{Index.Name}]" + strCF + "ON [" + Table.SourceName + "] (" + strCF + strFields + ")";
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }
            return "";
        }
        /// <summary>
        /// Constraint name built from the two tables' source names: tables A and B give FK_A_B, the
        /// name the generated ALTER TABLE uses.
        /// </summary>
        public static string GetReferencingName(cDataHistoryConfigTable Table, cDataHistoryConfigTableReferenceInfo RefInfo)
        {
            return $"FK_{Table.SourceName}_{RefInfo.ForeignTable.SourceName}";
        }
        /// <summary>
        /// Builds the ALTER TABLE ... FOREIGN KEY statement for one reference, pairing Ref.Columns
        /// with Ref.ReferencedColumns by position. The result starts with a separator, and an empty
        /// string is returned when there are fewer referenced columns than local ones or when
        /// building throws.
        /// </summary>
        public static string GetReferencingStatements(cDataHistoryConfigTable Table, cDataHistoryConfigTableReferenceInfo Ref, bool formatted = false)
        {
            GetFormatters(formatted, out var strCF, out var strTab);
            try
            {
                string str = "";

                str += strCF;
                var t = Table.SourceName;
                var tForeign = Ref.ForeignTable.SourceName;
                var tFKName = GetReferencingName(Table, Ref);
                string str2 = "", str3 = "";
                var x = Ref.ReferencedColumns.GetEnumerator();
                foreach (var cf in Ref.Columns)
                {
                    // Running out of referenced columns aborts the whole statement; referenced
                    // columns beyond the local ones are ignored.
                    if (!x.MoveNext()) return "";
                    var cr = x.Current;
                    var strBin = "";
                    // The _bin twins are used only when both the local and the referenced column
                    // have SqlTypeBin, so Sid with binary twins on both sides becomes [Sid_bin] in
                    // both lists; otherwise the text columns are linked.
                    if (cf.SqlTypeBin != null && cr.SqlTypeBin != null) strBin = constBinValueNameAdd;

                    if (str2 != "") str2 += ", ";
                    str2 += strCF + strTab + "[" + cf.Name + strBin + "]";

                    if (str3 != "") str3 += ", ";
                    str3 += strCF + strTab + "[" + cr.Name + strBin + "]";
                }

                // Compact example: "ALTER TABLE [A] WITH CHECK ADD CONSTRAINT [FK_A_B] FOREIGN KEY
                // ( [x]) REFERENCES [B] ( [y])".
                var add = $"ALTER TABLE [{t}]{strCF}WITH CHECK ADD CONSTRAINT [{tFKName}]{strCF}FOREIGN KEY ({str2}){strCF}REFERENCES [{tForeign}] ({str3})";
                str += add;
                return str;
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }
            return "";
        }

        /// <summary>
        /// Converts a version to { text, bytes }, where the bytes hold each component as a 16-bit
        /// little-endian value, last component first. Example: Version 1.2 gives { "1.2", {2,0,1,0}
        /// }, and reading those bytes back gives "1.2" again. Null or unusable input gives two
        /// nulls.
        /// </summary>
        internal static object[] _GetSqlValuesVersion(object val)
        {
            try
            {
                if (val == null) return new object[2];

                Version v = null;
                if (val is Version) v = (Version)val;
                else if (val is byte[])
                {
                    var b = (byte[])val;
                    // Only even lengths up to 8 bytes, one to four components, are decoded; other
                    // arrays fall through and yield two nulls. An empty array yields empty text.
                    if ((b.Length <= 8) && ((b.Length & 0x1) == 0))
                    {
                        string n="";
                        // Walks the pairs from the end so the most significant component comes
                        // first: {2,0,1,0} reads 1 from bytes 2 and 3, then 2 from bytes 0 and 1,
                        // giving "1.2".
                        for (int i = b.Length - 2; i >= 0; i -= 2)
                        {
                            if (n != "") n += ".";
                            n += (b[i] + (b[i+1] << 8)).ToString();
                        }
                        return new object[] { n, b };
                    }
                }
                else
                {
                    // Any other value is parsed from its text; Version.TryParse needs two to four
                    // numeric components, so "7" alone does not parse.
                    if (Version.TryParse(val.ToString(), out var xv)) v = xv;
                }
                if (v != null)
                {
                    byte[] b = null;
                    if (v.Major < 0 ) return null;
                    // Undefined trailing components are -1 in System.Version, so the array length
                    // follows the component count: 2, 4, 6 or 8 bytes. Each component keeps only
                    // its low 16 bits, e.g. 70000 is stored as 4464.
                    if (v.Minor < 0)
                    {
                        b = new byte[] { (byte)(v.Major & 0xff), (byte)((v.Major & 0xff00) >> 8) };
                    }
                    else if (v.Build < 0)
                    {
                        b = new byte[] { (byte)(v.Minor & 0xff), (byte)((v.Minor & 0xff00) >> 8), (byte)(v.Major & 0xff), (byte)((v.Major & 0xff00) >> 8) };
                    }
                    else if (v.Revision < 0)
                    {
                        b = new byte[] { (byte)(v.Build & 0xff), (byte)((v.Build & 0xff00) >> 8), (byte)(v.Minor & 0xff), (byte)((v.Minor & 0xff00) >> 8), (byte)(v.Major & 0xff), (byte)((v.Major & 0xff00) >> 8) };
                    }
                    else b = new byte[] { (byte)(v.Revision & 0xff), (byte)((v.Revision & 0xff00) >> 8), (byte)(v.Build & 0xff), (byte)((v.Build & 0xff00) >> 8), (byte)(v.Minor & 0xff), (byte)((v.Minor & 0xff00) >> 8), (byte)(v.Major & 0xff), (byte)((v.Major & 0xff00) >> 8) };
                    // The text is Version.ToString(), which normalizes the input, e.g. "01.2"
                    // becomes "1.2".
                    return new object[] { v.ToString(), b };
                }
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }

            return new object[2];
        }
        /// <summary>
        /// Converts an MD5 value to { uppercase hex text, 16 bytes }. A 16-byte array is
        /// hex-encoded and a 32-character string decoded two characters per byte. A byte array of
        /// any other length returns null rather than a pair; other input gives two nulls.
        /// </summary>
        internal static object[] _GetSqlValuesMD5(object val)
        {
            try
            {
                if (val == null) return new object[2];
                byte[] b = val as byte[];
                if (b!=null)
                {
                    if (b.Length == 16)
                    {
                        StringBuilder hex = new StringBuilder(b.Length * 2);
                        // Example: bytes starting 0x0A, 0xFF give text starting "0AFF".
                        for (int i = 0; i < b.Length; i++) hex.Append(b[i].ToString("X2"));
                        return new object[] { hex.ToString(), b };
                    }
                    return null;
                }

                var s = val.ToString();
                var c = new byte[16];
                // The text is kept as given, not case-normalized; a non-hex pair makes
                // Convert.ToByte throw, which is logged and gives two nulls.
                if (s.Length == 32)
                {
                    for (int i = 0; i < 16; i++)
                    {
                        var txt = s.Substring(i * 2, 2);
                        c[i] = Convert.ToByte(txt, 16);
                    }
                    return new object[] { s, c };
                }
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }
            return new object[2];
        }
        /// <summary>
        /// Builds the { SDDL text, binary SID } pair. Text such as "S-1-5-32-544" is converted by
        /// the AD module's SID helpers; malformed input yields two nulls.
        /// </summary>
        internal static object[] _GetSqlValuesSID(object val)
        {
            try
            {
                if (val == null) return new object[2];
                if (val is byte[])
                {
                    // A byte array is checked by converting it to text; a null text means the
                    // array is not accepted.
                    string s = cDataHistoryCollectorActiveDirectory.GetSidFromByteArray((byte[])val, "sid", null);
                    if (s == null) return new object[2];
                    return new object[] { s, (byte[])val};
                }

                var d = cDataHistoryCollectorActiveDirectory.GetByteArrayFromSid(val.ToString());
                if (d == null) return new object[2];
                // Text input is kept as given alongside the bytes GetByteArrayFromSid returns.
                return new object[] { val.ToString(), d };
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }
            return new object[2];
        }
        internal static object[] _GetSqlValuesIP4(object val)
        {
            try
            {
                if (val == null) return new object[2];
                if (val is byte[] && ((byte[])val).Length == 4)
                {
                    var IP = new IPAddress((byte[])val);
                    string s = IP.ToString();
                    return new object[] { s, (byte[])val };
                }

                var sIP = val.ToString();
                if (IPAddress.TryParse(sIP, out IPAddress IP4))
                {
                    if (IP4.AddressFamily == AddressFamily.InterNetwork)
                    {
                        var c = IP4.GetAddressBytes();
                        return new object[] { IP4.ToString(), c };
                    }
                }
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }
            return new object[2];
        }
        /// <summary>
        /// Converts an IPv6 address to { text, 16 bytes }. A byte array is accepted only if
        /// IPAddress reads it as IPv6; a 4-byte array reads as IPv4 and falls to the text path,
        /// where the array's type name does not parse, giving two nulls. Lengths IPAddress rejects
        /// throw and also give two nulls.
        /// </summary>
        internal static object[] _GetSqlValuesIP6(object val)
        {
            try
            {
                if (val == null) return new object[2];
                if (val is byte[])
                {
                    var IP = new IPAddress((byte[])val);
                    if (IP.AddressFamily == AddressFamily.InterNetworkV6)
                    {
                        string s = IP.ToString();
                        return new object[] { s, (byte[])val };
                    }
                }

                var sIP = val.ToString();
                if (IPAddress.TryParse(sIP, out IPAddress IP6))
                {
                    if (IP6.AddressFamily == AddressFamily.InterNetworkV6)
                    {
                        var c = IP6.GetAddressBytes();
                        // Text is re-rendered by IPAddress.ToString, so "0:0:0:0:0:0:0:1" is
                        // stored as "::1".
                        return new object[] { IP6.ToString(), c };
                    }
                }
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }
            return new object[2];
        }
        /// <summary>
        /// Returns a one-element array with the value's text, cut to Cardinal characters when
        /// Cardinal is zero or more: "abcdef" with Cardinal 3 gives "abc"; a negative Cardinal
        /// means no limit. A null val throws inside and yields { null }.
        /// </summary>
        internal static object[] _GetSqlValuesString(object val, int Cardinal)
        {
            string s;
            try
            {
                s = val.ToString();
                if ((Cardinal >= 0) && (s.Length > Cardinal)) s = s.Substring(0, Cardinal);
                return new object[] { s };
            }
            catch(Exception E)
            {
                cLogManager.LogException(E);
            }
            return new object[1];
        }
        internal static object[] _GetSqlValuesGuid(object val)
        {
            try
            {
                // A Guid passes through; other values are parsed from their text, and unparsable
                // text gives { null }.
                if (val is Guid g1) return new object[] { g1 };
                if (Guid.TryParse(val.ToString(), out var gres)) return new object[] { gres };
            }
            catch(Exception E)
            {
                cLogManager.LogException(E);
            }
            return new object[1];
        }
        /// <summary>
        /// Converts through Convert.ToInt32, which rounds fractions to the nearest even integer
        /// (2.5 gives 2, 3.5 gives 4) and throws on overflow or bad text; any failure is logged and
        /// gives { null }.
        /// </summary>
        internal static object[] _GetSqlValuesInt(object val)
        {
            try
            {
                if (val is int i0) return new object[] { i0 };
                int i1 = Convert.ToInt32(val);
                return new object[] { i1 };
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }
            return new object[1];
        }
        /// <summary>
        /// Same pattern with Convert.ToInt64, so the string "5000000000", beyond the int range the
        /// INT path accepts, gives 5000000000.
        /// </summary>
        internal static object[] _GetSqlValuesBigInt(object val)
        {
            try
            {
                if (val is long l0) return new object[] { l0 };
                long l = Convert.ToInt64(val);
                return new object[] { l };
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }
            return new object[1];
        }
        /// <summary>
        /// Same pattern with Convert.ToSingle; a double is narrowed to float precision.
        /// </summary>
        internal static object[] _GetSqlValuesFloat(object val)
        {
            try
            {
                if (val is float f0) return new object[] { f0 };
                float f = Convert.ToSingle(val);
                return new object[] { f };
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }
            return new object[1];
        }
        /// <summary>
        /// Returns { DateTime } with Kind set to Utc. A DateTime input keeps its clock value and
        /// only changes the Kind, so a local 10:00 is stored as 10:00 UTC. Text is parsed with the
        /// invariant culture: text with an offset or Z is shifted to UTC, text without one keeps
        /// its clock value. Unparsable text gives { null }.
        /// </summary>
        internal static object[] _GetSqlValuesDateTime(object val)
        {
            try
            {
                if (val is DateTime dt0)
                {
                    if (dt0.Kind != DateTimeKind.Utc) dt0 = DateTime.SpecifyKind(dt0, DateTimeKind.Utc);
                    return new object[] { dt0 };
                }
                if (DateTime.TryParse(val.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var dt))
                {
                    if (dt.Kind != DateTimeKind.Utc) dt = DateTime.SpecifyKind(dt, DateTimeKind.Utc);
                    return new object[] { dt };
                }
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }
            return new object[1];
        }
        /// <summary>
        /// Maps a value to the parameter values for its column or columns: VERSION, MD5, SID, IPV4
        /// and IPV6 yield { text, binary } for the column and its _bin twin, the others a single
        /// value. Null is returned for an unhandled type, for an empty string given to GUID, INT,
        /// BIGINT, FLOAT or DATETIME, or when a binary converter returns null.
        /// </summary>
        public static object[] GetSqlDataValueFromHistoryType(object val, enumFasdValueType type, int Cardinal)
        {
            try
            {
                object[] res = null;
                switch (type)
                {
                    case enumFasdValueType.VERSION: res = _GetSqlValuesVersion(val); break;
                    case enumFasdValueType.MD5: res = _GetSqlValuesMD5(val); break;
                    case enumFasdValueType.SID: res = _GetSqlValuesSID(val); break;
                    case enumFasdValueType.IPV4: res = _GetSqlValuesIP4(val); break;
                    case enumFasdValueType.IPV6: res = _GetSqlValuesIP6(val); break;
                }
                if (res != null)
                {
                    // A missing binary half becomes SqlBinary.Null so the _bin parameter carries a
                    // typed SQL NULL; the text half stays null.
                    if ((res.Length > 1) && (res[1] == null)) res[1] = SqlBinary.Null;
                    return res;
                }

                // A null value for the single-value types gives { null }.
                if (val == null) return new object[1];
                // An empty string for a non-STRING type returns null rather than { null }.
                if ((type != enumFasdValueType.STRING) && (val is string s) && (s == "")) return null;

                switch (type)
                {
                    case enumFasdValueType.STRING: return _GetSqlValuesString(val, Cardinal);
                    case enumFasdValueType.GUID: return _GetSqlValuesGuid(val);
                    case enumFasdValueType.INT: return _GetSqlValuesInt(val);
                    case enumFasdValueType.BIGINT: return _GetSqlValuesBigInt(val);
                    case enumFasdValueType.FLOAT: return _GetSqlValuesFloat(val);
                    case enumFasdValueType.DATETIME: return _GetSqlValuesDateTime(val);
                }
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }
            return null;
        }

        /// <summary>
        /// Builds a SqlClient connection string: Windows integrated security unless NativeAccount,
        /// data source Server\Instance or just Server when Instance is blank, and the database
        /// unless WithoutDatabase. Returns null if building throws.
        /// </summary>
        public static string CreateConnectionString(cDataHistoryConfigSqlConnection Connection, int Timeout = -1, bool MARS = false, bool WithoutDatabase = false)
        {
            SqlConnectionStringBuilder csb;
            try
            {
                csb = new SqlConnectionStringBuilder()
                {
                    ApplicationName = ApplicationName,
                    WorkstationID = WorkstationID,
                    MultipleActiveResultSets = MARS,
                    IntegratedSecurity = !Connection.NativeAccount
                };
                // Timeout precedence: the argument if zero or more, else Connection.Timeout if
                // zero or more, else constDefaultSqlTimeout; -1 and -1 give 20 seconds, while an
                // explicit 0 is passed on as 0, which SqlClient treats as no connect time limit.
                if (Timeout >= 0) csb.ConnectTimeout = Timeout;
                else if (Connection.Timeout >= 0) csb.ConnectTimeout = Connection.Timeout;
                else csb.ConnectTimeout = constDefaultSqlTimeout;
                string ds = Connection.Server;
                // Server db01 with Instance HIST gives data source db01\HIST.
                if (!String.IsNullOrWhiteSpace(Connection.Instance)) ds += "\\" + Connection.Instance;
                csb.DataSource = ds;
                if (!WithoutDatabase) csb.InitialCatalog = Connection.Database;
                string cs = csb.ConnectionString;
                return cs;
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }
            return null;
        }

        /// <summary>
        /// Opens a SqlConnection for the configuration, with SQL credentials when NativeAccount is
        /// set and otherwise under impersonation of the credential's access token. Returns the
        /// connection, possibly not open when the impersonated open failed, or null when an
        /// exception reached the outer handler.
        /// </summary>
        public static SqlConnection OpenConnection(cDataHistoryConfigSqlConnection Connection, int Timeout = -1, bool MARS = false, bool WithoutDatabase = false, bool LogError = true)
        {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            try
            {
                lastSqlConnectionError = 0;
                SqlConnection _conn = null;
                string _cs = CreateConnectionString(Connection, Timeout, MARS, WithoutDatabase);
                try
                {
                    if (Connection.NativeAccount)
                    {
                        // SqlCredential requires a read-only SecureString, so the password is made
                        // read-only first; this changes the configuration's own password object.
                        Connection.Credential.Password.MakeReadOnly();
                        _conn = new SqlConnection(_cs, new SqlCredential(Connection.Credential.User, Connection.Credential.Password));
                        _conn.Open();
                    }
                    else
                    {
                        // The connection is created and opened inside RunImpersonated so
                        // integrated security authenticates as the token's account.
                        WindowsIdentity.RunImpersonated(Connection.Credential.SafeAccessToken, () =>
                        {
                            try
                            {
                                _conn = new SqlConnection(_cs);
                                _conn.Open();
                            }
                            catch (Exception E)
                            {
                                // Errors here are logged and not rethrown, so the outer catch
                                // never sees them; the state check after the try covers this case.
                                cLogManager.LogException(E);
                            }
                        });
                    }
                }
                catch
                {
                    // Logs the connection string, then rethrows to the outer catch, which logs the
                    // exception when LogError and returns null.
                    if (LogError) cLogManager.LogEntry($"error opening sql connection: {_cs}", LogLevels.Error);
                    throw;
                }
                // A null or not-open connection only yields a warning and is still returned, so
                // callers need to check it, e.g. with CheckDbConnection.
                if (_conn == null || _conn.State != ConnectionState.Open) cLogManager.LogEntry($"error opening sql connection: {_cs}", LogLevels.Warning);
                return _conn;
            }
            catch (Exception E)
            {
                if (LogError) cLogManager.LogException(E);
            }
            finally
            {
                if (CM!=null) cLogManager.LogMethodEnd(CM);
            }
            return null;
        }
        /// <summary>
        /// Runs a well-known statement with a timeout of connector timeout times TimeoutFactor when
        /// Timeout is 0, e.g. 30 × 2 = 60 seconds, then records a timing entry with error code 0
        /// under the query name and request name.
        /// </summary>
        public static async Task<int?> ExecuteAsync(cDbConnection Connection, cDbQuery Query, Dictionary<string, object> Parameters, cF4sdWebRequestInfo requestInfo, CancellationToken Token, DbTransaction Transaction = null, bool LogNoResult = false, bool LogSilent = false, int Timeout = 0)
        {
            var _startTime = DateTime.UtcNow;
            if (Timeout == 0) Timeout = Connection.Connector.Timeout * Query.TimeoutFactor;
            var res = await ExecuteAsync(Connection.Connection, Query.Query, Parameters, Token, Timeout, Transaction, LogNoResult, LogSilent);
            if (LogSql) SaveSqlTimingEntry(Query.Name, _startTime, Parameters, 0, requestInfo?.requestName);
            return res;
        }
        /// <summary>
        /// Executes a non-query with named parameters and returns the affected row count, or null
        /// when execution throws. Null values are sent as DBNull.Value. Method begin/end logging is
        /// skipped only when LogSilent is set, regardless of the debug level.
        /// </summary>
        public static async Task<int?> ExecuteAsync(DbConnection Connection, string Query, Dictionary<string, object> Parameters, CancellationToken Token, int Timeout = 0, DbTransaction Transaction = null, bool LogNoResult = false, bool LogSilent = false)
        {
            MethodBase CM = null;
            if (!LogSilent)
            {
                CM = MethodInfo.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            int? RetVal = null;
            try
            {
                using (DbCommand DbCmd = Connection.CreateCommand())
                {
                    // A Timeout of 0 or less leaves the provider's default command timeout.
                    if (Timeout > 0) DbCmd.CommandTimeout = Timeout;
                    DbCmd.CommandText = Query;
                    DbCmd.Transaction = Transaction;
                    if (Parameters != null)
                    {
                        foreach (var Entry in Parameters)
                        {
                            DbParameter Param = DbCmd.CreateParameter();
                            Param.ParameterName = Entry.Key;
                            if (Entry.Value == null) Param.Value = System.DBNull.Value;
                            else Param.Value = Entry.Value;
                            DbCmd.Parameters.Add(Param);
                        }
                    }
                    RetVal = await DbCmd.ExecuteNonQueryAsync(Token);
                }
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
                // The failing query and its parameters are logged at warning level after the
                // exception.
                LogSqlInfo("ExecuteAsync", Query, Parameters);
            }
            finally
            {
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }
            return RetVal;
        }

        /// <summary>
        /// Opens a reader for a well-known statement with a timeout of connector timeout times
        /// TimeoutFactor; the caller owns the reader and must dispose it.
        /// </summary>
        public static async Task<DbDataReader> GetDataReaderAsync(cDbConnection Connection, cDbQuery Query, Dictionary<string, object> Parameters, CancellationToken Token, int Timeout = 0, DbTransaction Transaction = null, bool LogNoResult = false)
        {
            return await GetDataReaderAsync(Connection.Connection, Query.Query, Parameters, Token, Connection.Connector.Timeout * Query.TimeoutFactor, Transaction, LogNoResult);
        }
        /// <summary>
        /// Executes a query and returns the open reader, or null when execution throws. Parameter
        /// values are passed as given, without the null-to-DBNull step ExecuteAsync applies. The
        /// command is disposed on return while the reader goes to the caller, who must dispose it.
        /// </summary>
        public static async Task<DbDataReader> GetDataReaderAsync(DbConnection Connection, string Query, Dictionary<string, object> Parameters, CancellationToken Token, int Timeout = 0, DbTransaction Transaction = null, bool LogNoResult = false)
        {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodInfo.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            try
            {
                using (DbCommand DbCmd = Connection.CreateCommand())
                {
                    if (Timeout > 0) DbCmd.CommandTimeout = Timeout;
                    DbCmd.CommandText = Query;
                    DbCmd.Transaction = Transaction;
                    if (Parameters != null)
                    {
                        foreach (var Entry in Parameters)
                        {
                            DbParameter Param = DbCmd.CreateParameter();
                            Param.ParameterName = Entry.Key;
                            Param.Value = Entry.Value;
                            DbCmd.Parameters.Add(Param);
                        }
                    }
                    DbDataReader RetVal = await DbCmd.ExecuteReaderAsync(Token);
                    return RetVal;
                }
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
                LogSqlInfo("ExecuteAsync", Query, Parameters);
            }
            finally
            {
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }
            return null;
        }

        /// <summary>
        /// Scalar variant of the well-known statement path, with the same connector-times-factor
        /// timeout and timing entry as ExecuteAsync.
        /// </summary>
        public static async Task<T> GetScalarResultAsync<T>(cDbConnection Connection, cDbQuery Query, Dictionary<string, object> Parameters, cF4sdWebRequestInfo requestInfo, CancellationToken Token, DbTransaction Transaction = null, bool LogNoResult = false)
        {
            var _startTime = DateTime.UtcNow;
            var res = await GetScalarResultAsync<T>(Connection.Connection, Query.Query, Parameters, Token, Connection.Connector.Timeout * Query.TimeoutFactor, Transaction, LogNoResult);
            if (LogSql) SaveSqlTimingEntry(Query.Name, _startTime, Parameters, 0, requestInfo?.requestName);
            return res;
        }
        /// <summary>
        /// Returns the first column of the first row when it is exactly of type T, otherwise
        /// default(T). The test is a type check, not a conversion: COUNT returns int, so T = long
        /// would give 0. NULL or DBNull also gives default, and is logged as an error when
        /// LogNoResult is set.
        /// </summary>
        public static async Task<T> GetScalarResultAsync<T>(DbConnection Connection, string Query, Dictionary<string, object> Parameters, CancellationToken Token, int Timeout = 0, DbTransaction Transaction = null, bool LogNoResult = false)
        {
            T RetVal = default;
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodInfo.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            try
            {
                using (DbCommand DbCmd = Connection.CreateCommand())
                {
                    if (Timeout > 0) DbCmd.CommandTimeout = Timeout;
                    DbCmd.CommandText = Query;
                    DbCmd.Transaction = Transaction;
                    if (Parameters != null)
                    {
                        foreach (var Entry in Parameters)
                        {
                            DbParameter Param = DbCmd.CreateParameter();
                            Param.ParameterName = Entry.Key;
                            Param.Value = Entry.Value;
                            DbCmd.Parameters.Add(Param);
                        }
                    }
                    var oRetVal = await DbCmd.ExecuteScalarAsync(Token);
                    if (LogNoResult && (oRetVal == null || oRetVal is DBNull))
                    {
                        cLogManager.LogEntry($"No result (NULL) on SQL execute", LogLevels.Error);
                        LogSqlInfo("GetScalarResultAsync", Query, Parameters);
                    }
                    if (oRetVal is T)
                    {
                        RetVal = (T)oRetVal;
                        return RetVal;
                    }
                }
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
                LogSqlInfo("GetScalarResultAsync", Query, Parameters);
            }
            finally
            {
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }
            return default(T);
        }
        /// <summary>
        /// Table-result variant for a well-known statement, with a timeout of connector timeout
        /// times TimeoutFactor and without cancellation support.
        /// </summary>
        public static async Task<DbDataReader> GetTableResultAsync(cDbConnection Connection, cDbQuery Query, Dictionary<string, object> Parameters, CancellationToken Token, int Timeout = 0, DbTransaction Transaction = null)
        {
            return await GetTableResultAsync(Connection.Connection, Query.Query, Parameters, Token, Connection.Connector.Timeout * Query.TimeoutFactor, Transaction);
        }
        /// <summary>
        /// Returns an open reader or null. When execution throws after Token was cancelled and
        /// SupportCancellation is set, the command is cancelled and null returned without logging;
        /// any other failure is logged at error level together with the query.
        /// </summary>
        public static async Task<DbDataReader> GetTableResultAsync(DbConnection Connection, string Query, Dictionary<string, object> Parameters, CancellationToken Token, int Timeout = 0, DbTransaction Transaction = null, bool SupportCancellation = false)
        {
            DbDataReader RetVal = null;
            try
            {
                using (DbCommand DbCmd = Connection.CreateCommand())
                {
                    if (Timeout != 0) DbCmd.CommandTimeout = Timeout;
                    DbCmd.CommandText = Query;
                    DbCmd.Transaction = Transaction;
                    if (Parameters != null)
                    {
                        foreach (var Entry in Parameters)
                        {
                            DbParameter Param = DbCmd.CreateParameter();
                            Param.ParameterName = Entry.Key;
                            Param.Value = Entry.Value;
                            DbCmd.Parameters.Add(Param);
                        }
                    }
                    try
                    {
                        RetVal = await DbCmd.ExecuteReaderAsync(Token);
                    }
                    catch
                    {
                        if (Token.IsCancellationRequested && SupportCancellation)
                        {
                            DbCmd.Cancel();
                            return null;
                        }
                        else throw;
                    }

                    if (RetVal == null)
                    {
                        cLogManager.LogEntry($"No result (NULL) on SQL execute", LogLevels.Error);
                        LogSqlInfo("GetTableResult", Query, Parameters);
                    }
                }
            }
            catch (Exception E)
            {
                cLogManager.DefaultLogger.LogException(E, LogLevels.Error);
                LogSqlInfo("GetTableResult", Query, Parameters);
                RetVal = null;
            }
            return RetVal;
        }
        /// <summary>
        /// Tests whether a user table of that name exists: OBJECT_ID with type N'U' yields the
        /// table's id or NULL, and COUNT of that is 1 or 0, so a count of 1 means true. Errors are
        /// logged and give false.
        /// </summary>
        public static async Task<bool> CheckIfTableExistAsync(DbConnection Connection, string TableName, cF4sdWebRequestInfo requestInfo, int LogDeep)
        {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodInfo.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            // Performance logging needs a MethodBase even when debug logging is off, so CM is
            // fetched here as well; the finally block closes this measurement with the same start
            // time.
            if (cPerformanceLogger.IsActive && requestInfo != null)
            {
                if (CM == null) CM = MethodInfo.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created);
            }
            var _startTime = DateTime.UtcNow;
            try
            {
                string Query = "SELECT COUNT(OBJECT_ID(@TableName, N'U'))";
                var Params = new Dictionary<string, object>
                {
                    { "TableName", TableName }
                };
                // T is int to match the type COUNT returns; any other T would always give 0.
                var Res = await GetScalarResultAsync<int>(Connection, Query, Params, CancellationToken.None, 0, null, true);
                if (Res >= 1) return true;
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }
            finally
            {
                if (cPerformanceLogger.IsActive && requestInfo != null)
                {
                    cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime);
                }
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }
            return false;
        }

        /// <summary>
        /// True only for a non-null connection whose state is exactly Open; Closed, Connecting,
        /// Broken or any other state value gives false.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool CheckDbConnection(DbConnection Connection)
        {
            return (Connection != null) && (Connection.State == ConnectionState.Open);
        }

        /// <summary>
        /// Logs the function tag and query at warning level, followed by one key=value line per
        /// parameter when Parameters is given; null values print as empty.
        /// </summary>
        public static void LogSqlInfo(string Func, string Query, Dictionary<string, object> Parameters)
        {
            string txt = $"DataHistorySqlHelper.{Func}: Query={Query}";
            if (Parameters != null)
            {
                var txts = new List<string>() { txt, "Parameters:" };
                foreach (var Entry in Parameters) txts.Add(Entry.Key + "="+Entry.Value?.ToString());
                cLogManager.DefaultLogger.LogList(LogLevels.Warning, txts);
            }
            else cLogManager.DefaultLogger.LogEntry(LogLevels.Warning, txt);
        }

        /// <summary>
        /// Brackets an identifier and doubles any closing bracket inside it, e.g. a]b becomes
        /// [a]]b]; a null name gives [].
        /// </summary>
        private static string QuoteSqlName(string Name)
        {
            return "[" + Name?.Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Reads the foreign keys declared on the named table from the SQL Server catalog views and
        /// returns them keyed by constraint name, each with its local and referenced column lists.
        /// Returns null on failure.
        /// </summary>
        public static async Task<Dictionary<string, cSqlReferenceInfo>> GetTableReferences(DbConnection Connection, string TableName, CancellationToken Token)
        {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodInfo.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            try
            {
                // One row per column pair of each foreign key; the match is on the table name
                // only, so same-named tables in different schemas are all included.
                string Query = "SELECT fk.name name, tb.name tableName, cp.name tableColumn, tr.name referencedTable, cr.name referencedColumn  FROM sys.foreign_keys fk";
                Query += " INNER JOIN sys.tables tb ON tb.object_id = fk.parent_object_id";
                Query += " INNER JOIN sys.tables tr ON tr.object_id = fk.referenced_object_id";
                Query += " INNER JOIN sys.foreign_key_columns fkc ON fkc.constraint_object_id = fk.object_id";
                Query += " INNER JOIN sys.columns cp ON fkc.parent_column_id = cp.column_id AND fkc.parent_object_id = cp.object_id";
                Query += " INNER JOIN sys.columns cr ON fkc.referenced_column_id = cr.column_id AND fkc.referenced_object_id = cr.object_id";
                Query += " WHERE tb.name = @TableName";

                var Params = new Dictionary<string, object>
                {
                    { "TableName", TableName }
                };

                var _res = new Dictionary<string, cSqlReferenceInfo>();
                using (var _reader = await GetDataReaderAsync(Connection, Query, Params, Token, 0, null, true))
                {
                    if (_reader.HasRows)
                    {
                        while (await _reader.ReadAsync())
                        {
                            try
                            {
                                var _RefName = _reader.GetString(0);
                                // Rows of a multi-column key share a constraint name, so the first
                                // row creates the entry and each row appends one local and one
                                // referenced column, keeping the two lists aligned by position.
                                if (!_res.TryGetValue(_RefName, out cSqlReferenceInfo _if))
                                {
                                    _if = new cSqlReferenceInfo()
                                    {
                                        Table = _reader.GetString(1),
                                        ReferencedTable = _reader.GetString(3),
                                        Name = _RefName
                                    };
                                    _res.Add(_RefName, _if);
                                }
                                _if.Columns.Add(_reader.GetString(2));
                                _if.ReferencedColumns.Add(_reader.GetString(4));
                            }
                            catch(Exception E)
                            {
                                // A row that cannot be read is logged and skipped; the remaining
                                // rows are still processed.
                                cLogManager.LogException(E);
                            }
                        }
                    }
                }
                return _res;
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }
            finally
            {
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }
            return null;
        }

        /// <summary>
        /// Reads rows of Table joined to [main-scan-history] by ScanId, limited to scans with State
        /// 1 and TimeFrameFrom at or after LastEventTime, newest TimeFrameTo first; each row starts
        /// with TimeFrameFrom and TimeFrameTo, followed by all table columns. Filter needs at least
        /// one entry, because the WHERE clause begins with its conditions.
        /// </summary>
        public static async Task<DbDataReader> getDbReaderHistoricTable(cDbConnection Conn, string Table, Dictionary<string, object> Filter, DateTime LastEventTime, CancellationToken Token)
        {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodInfo.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            try
            {
                var strFilter = "";
                int i = 0;
                var Params = new Dictionary<string, object>();
                foreach (var Entry in Filter)
                {
                    i++;
                    if (strFilter != "") strFilter += " AND ";
                    // Each filter entry becomes t.[key] = @Pn with n counting from 1, e.g. {
                    // DeviceId: x } gives "t.[DeviceId] = @P1"; values travel as parameters, names
                    // through QuoteSqlName.
                    strFilter += "t." + QuoteSqlName(Entry.Key) + " = @P" + i.ToString();
                    Params.Add("P" + i.ToString(), Entry.Value);
                }
                Params.Add("LASTTIME", LastEventTime);
                string Cmd = "SELECT h.[TimeFrameFrom], h.[TimeFrameTo], t.* FROM " + QuoteSqlName(Table) + " t JOIN [main-scan-history] h ON h.[ScanId] = t.[ScanId] WHERE " + strFilter + " AND h.[State] = 1 AND h.[TimeFrameFrom] >= @LASTTIME ORDER BY h.[TimeFrameTo] DESC";
                DbDataReader _reader = await GetDataReaderAsync(Conn.Connection, Cmd, Params, Token, 0, null);
                return _reader;
            }
            catch(Exception E)
            {
                cLogManager.LogException(E);
            }
            finally
            {
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }
            return null;
        }
        /// <summary>
        /// Selects the given columns, each quoted, from Table with equality filters joined by AND;
        /// an empty Filter drops the WHERE clause. Returns the open reader from GetDataReaderAsync,
        /// which the caller must dispose, or null.
        /// </summary>
        public static async Task<DbDataReader> getDbReaderSelectAsync(cDbConnection Conn, string Table, IEnumerable<string> Columns, Dictionary<string, object> Filter, CancellationToken Token, int Timeout = 0, DbTransaction Transaction = null)
        {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodInfo.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            try
            {
                var strFields = "";
                foreach (var strField in Columns)
                {
                    if (strFields != "") strFields += ",";
                    strFields += QuoteSqlName(strField);
                }
                var strFilter = "";
                int i = 0;
                var Params = new Dictionary<string, object>();
                foreach (var Entry in Filter)
                {
                    i++;
                    if (strFilter != "") strFilter += " AND ";
                    strFilter += QuoteSqlName(Entry.Key) + " = @P" + i.ToString();
                    Params.Add("P" + i.ToString(), Entry.Value);
                }
                if (strFilter != "") strFilter = " WHERE " + strFilter;
                string Cmd = "SELECT " + strFields + " FROM " + QuoteSqlName(Table) + strFilter;
                
                DbDataReader Reader = await GetDataReaderAsync(Conn.Connection, Cmd, Params, Token, Timeout, Transaction);
                return Reader;
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }
            finally
            {
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }
            return null;
        }

        /// <summary>
        /// Reads all columns of Table matching the filters whose rowTime column lies within the
        /// last Age days before GETUTCDATE(), newest first; Age 7 keeps rows from the last seven
        /// days. As with the historic read, Filter must have at least one entry.
        /// </summary>
        public static async Task<DbDataReader> getDbReaderDetailTable(cDbConnection Conn, string Table, Dictionary<string, object> Filter, string rowTime, int Age, CancellationToken Token)
        {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodInfo.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            try
            {
                var strFilter = "";
                int i = 0;
                var Params = new Dictionary<string, object>();
                foreach (var Entry in Filter)
                {
                    i++;
                    if (strFilter != "") strFilter += " AND ";
                    strFilter += QuoteSqlName(Entry.Key) + " = @P" + i.ToString();
                    Params.Add("P" + i.ToString(), Entry.Value);
                }
                Params.Add("AGE", Age);
                string Cmd = "SELECT * FROM " + QuoteSqlName(Table) + " WHERE " + strFilter + " AND " + QuoteSqlName(rowTime) + " >= DATEADD(DAY,-@Age, GETUTCDATE()) ORDER BY " + QuoteSqlName(rowTime) + " DESC";
                DbDataReader _reader = await GetDataReaderAsync(Conn.Connection, Cmd, Params, Token, 0, null);
                return _reader;
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }
            finally
            {
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }
            return null;
        }
        /// <summary>
        /// Upserts one row: an UPDATE keyed on the IDs columns, followed in the same batch by an
        /// INSERT of all columns when the UPDATE touched no row. Returns true when the batch
        /// reports affected rows, false otherwise or on failure. Columns needs at least one ID
        /// column and one other column, since neither the SET nor the WHERE list may be empty.
        /// </summary>
        public static async Task<bool> DoUpdateOrInsertAsync(cDbConnection Connection, string Table, Dictionary<string, object> Columns, List<string> IDs, cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token, DbTransaction Transaction = null, bool LogNoResult = false, bool LogSilent = false)
        {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodInfo.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            if (cPerformanceLogger.IsActive && requestInfo != null)
            {
                if (CM == null) CM = MethodInfo.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created);
            }
            var _startTime = DateTime.UtcNow;
            try
            {
                string strSet = "";
                string strWhere = "";
                string strInsertCol = "";
                string strInstertVal = "";
                var SqlParams = new Dictionary<string, object>();
                int PNr = 0;
                foreach (var Entry in Columns)
                {
                    // Parameters are numbered P1, P2 and so on in dictionary order, and each one
                    // serves both the UPDATE and the INSERT; null values become DBNull.Value.
                    string PName = "P" + (++PNr);
                    object V = Entry.Value;
                    if (V == null) V = DBNull.Value;
                    SqlParams.Add(PName, V);
                    if (strInsertCol != "") strInsertCol += ", ";
                    strInsertCol += QuoteSqlName(Entry.Key);
                    if (strInstertVal != "") strInstertVal += ", ";
                    strInstertVal += "@" + PName;
                    // IDs.Contains is an ordinal, case-sensitive match on the column key.
                    if (IDs.Contains(Entry.Key))
                    {
                        if (strWhere != "") strWhere += " AND ";
                        strWhere += QuoteSqlName(Entry.Key) + "=@" + PName;
                    }
                    else
                    {
                        if (strSet != "") strSet += ", ";
                        strSet += QuoteSqlName(Entry.Key) + "=@" + PName;
                    }
                }
                // Example: Columns { Id: 5, Name: x } with IDs [Id] give "UPDATE [T] SET
                // [Name]=@P2 WHERE [Id]=@P1" and then "IF @@ROWCOUNT = 0 INSERT INTO [T] ([Id],
                // [Name]) VALUES (@P1, @P2)".
                string Query = "UPDATE " + QuoteSqlName(Table) + " SET " + strSet + " WHERE " + strWhere + "\n";
                Query += "IF @@ROWCOUNT = 0 INSERT INTO " + QuoteSqlName(Table) + " (" + strInsertCol + ") VALUES (" + strInstertVal + ")";
                // The command timeout is ten times the connector timeout, the same as in
                // DoInsertAsync.
                var Res = await ExecuteAsync(Connection.Connection, Query, SqlParams, Token, Connection.Connector.Timeout * 10, Transaction, LogNoResult, LogSilent);
                if (Res>0) return true;
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }
            finally
            {
                // The timing entry carries the table name in the parameter field and error code 0,
                // whether or not the statement succeeded.
                if (LogSql) SaveSqlTimingEntry("DoUpdateOrInsertAsync", _startTime, Table, 0, requestInfo?.requestName);
                if (cPerformanceLogger.IsActive && requestInfo != null)
                {
                    cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime);
                }
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }
            return false;
        }
        /// <summary>
        /// Inserts one row with every entry of Columns as a parameter in dictionary order, nulls
        /// sent as DBNull.Value; returns true when at least one row is reported affected, false
        /// otherwise or on failure.
        /// </summary>
        public static async Task<bool> DoInsertAsync(cDbConnection Connection, string Table, Dictionary<string, object> Columns, CancellationToken Token, cF4sdWebRequestInfo requestInfo, int LogDeep, DbTransaction Transaction = null, bool LogNoResult = false, bool LogSilent = false)
        {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodInfo.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            if (cPerformanceLogger.IsActive && requestInfo != null)
            {
                if (CM == null) CM = MethodInfo.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created);
            }
            var _startTime = DateTime.UtcNow;
            try
            {
                var strInsertCol = "";
                var strInstertVal = "";
                var SqlParams = new Dictionary<string, object>();
                int PNr = 0;
                foreach (var Entry in Columns)
                {
                    string PName = "P" + (++PNr);
                    object V = Entry.Value;
                    if (V == null) V = DBNull.Value;
                    SqlParams.Add(PName, V);
                    if (strInsertCol != "") strInsertCol += ", ";
                    strInsertCol += QuoteSqlName(Entry.Key);
                    if (strInstertVal != "") strInstertVal += ", ";
                    strInstertVal += "@" + PName;
                }
                string Query = "INSERT INTO " + QuoteSqlName(Table) + " (" + strInsertCol + ") VALUES (" + strInstertVal + ")";
                var Res = await ExecuteAsync(Connection.Connection, Query, SqlParams, Token, Connection.Connector.Timeout * 10, Transaction, LogNoResult, LogSilent);
                if (Res > 0) return true;
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }
            finally
            {
                if (LogSql) SaveSqlTimingEntry("DoInsertAsync", _startTime, Table, 0, requestInfo?.requestName);
                if (cPerformanceLogger.IsActive && requestInfo != null)
                {
                    cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime);
                }
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }
            return false;
        }

        /// <summary>
        /// Relabels Kind as Utc without shifting the clock value, e.g. 10:00 Unspecified becomes
        /// 10:00 Utc.
        /// </summary>
        public static DateTime ConvertDBDateTimeToUTC(DateTime d)
        {
            return DateTime.SpecifyKind(d, DateTimeKind.Utc);
        }

        /// <summary>
        /// Derives the timing log path from the file log manager: the current log file's base name
        /// plus -SqlTiming.log in its LogFolder, so service.log becomes service-SqlTiming.log.
        /// Returns null when logging is not file based, no folder is set, or an error occurs.
        /// </summary>
        public static string GetSqlLogFileName()
        {
            try
            {
                var lmf = cLogManager.Instance as cLogManagerFile;
                if (lmf == null) return null;
                if (String.IsNullOrEmpty(lmf.LogFolder)) return null;
                var f = Path.GetFileNameWithoutExtension(lmf.GetLogFileName());
                return Path.Combine(lmf.LogFolder, f + "-SqlTiming.log");
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }
            return null;
        }

        /// <summary>
        /// Prefix of the statements a customer adds to DataHistorySql.xml for its own tables.
        /// </summary>
        public const string strWellKnownQueryCustom = "Custom-";

        /// <summary>
        /// Runs a statement that writes one set of values (Info names it in the log) and returns
        /// the rows affected, null on failure.
        /// </summary>
        public static async Task<int?> DoInsertTableAsync(cDbConnection Connection, string Info, cDbQuery Query, Dictionary<string, object> Parameters, cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token)
        {
            // Uses the cDbQuery overload, so the timeout is connector timeout times TimeoutFactor
            // and a timing entry is written when LogSql is on.
            var Res = await ExecuteAsync(Connection, Query, Parameters, requestInfo, Token);
            // Logged only at debug level; a null result is printed as the word error.
            if (cLogManager.DefaultLogger.IsDebug) cLogManager.LogEntry($"{Info}: {Res?.ToString() ?? "error"} rows written by '{Query?.Name}'", LogLevels.Debug);
            return Res;
        }
    }
}
