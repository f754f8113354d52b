// Types of the NXQL collectors (DataHistoryCollectorNxql.DailyCollector.cs): the column info and the
// aggregation of a sub-table result, and the table / sub-table collectors of the NXQL scan
// (cNxqlDataCollector), which write the rows of all devices of an interval to the history tables.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using LORDALIX.FASD.Base;
using LORDALIX.FileImport;
using LORDALIX.Logging;

namespace LORDALIX.DataHistoryProvider
{
    /// <summary>
    /// A configured column and the index of its value in a CSV result row; ColIndex -1 marks a
    /// static value (StaticValue).
    /// </summary>
    public class cNxqlColumnInfo
    {
        /// <summary>
        /// The configured column. Its Name becomes the field name of the merged row, and its
        /// ValueType and Cardinal drive the SQL conversion in ProcessResult.
        /// </summary>
        public cDataHistoryConfigColumnBase Column;
        /// <summary>
        /// The index into the CSV record (DataRecord[ColIndex]). An entry that keeps -1 makes
        /// ProcessResult read StaticValue instead of the record.
        /// </summary>
        public int ColIndex = -1;
        /// <summary>
        /// Set only for the static "engine" column, where ProcessResult fills in the engine name.
        /// </summary>
        public string StaticValue = null;
    }

    /// <summary>
    /// Aggregates the values of one column over the rows of a result, by the column's aggregation
    /// type. Without an aggregation type the first value is kept.
    /// </summary>
    public class cNxqlAggregationEntry
    {
        /// <summary>
        /// Its AggregationType selects the rule that getValue applies to the collected strings.
        /// </summary>
        public readonly cDataHistoryConfigColumn Column;
        /// <summary>
        /// All raw values in arrival order, including null and empty ones, so that count sees every
        /// row while the other rules skip the empty ones.
        /// </summary>
        private readonly List<string> Values = new List<string>();

        public cNxqlAggregationEntry(cDataHistoryConfigColumn Column)
        {
            this.Column = Column;
        }

        public void addValue(string Value)
        {
            Values.Add(Value);
        }

        /// <summary>
        /// The result is computed from the whole list on each call. For example, the values "3",
        /// "", "5" and "x" give count 4 and valuecount 3 (3, 5, x). They give sum 8 and average 4,
        /// because "x" does not parse as a number.
        /// </summary>
        public object getValue()
        {
            // Valid drops null and empty strings. It is the input of every rule except count.
            var Valid = Values.Where(V => !string.IsNullOrEmpty(V)).ToList();
            switch (Column.AggregationType)
            {
                case eDataHistoryAggregationType.count: return Values.Count;
                // Distinct compares the strings by ordinal equality, so "1" and "1.0" count as two
                // values.
                case eDataHistoryAggregationType.valuecount: return Valid.Distinct().Count();
                // Latest means the last non-empty value in CSV row order. The rows are not sorted
                // by any time first.
                case eDataHistoryAggregationType.latestValue: return Valid.LastOrDefault();
                case eDataHistoryAggregationType.latestTime:
                    // Parsing uses the invariant culture and adjusts the times to UTC. Unparsable
                    // strings are dropped, and when none parse the result is null.
                    var Times = Valid.Select(V => DateTime.TryParse(V, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var T) ? (DateTime?)T : null).Where(T => T != null).ToList();
                    return Times.Count > 0 ? Times.Max() : null;
                case eDataHistoryAggregationType.min:
                case eDataHistoryAggregationType.max:
                case eDataHistoryAggregationType.sum:
                case eDataHistoryAggregationType.average:
                    // NumberStyles.Float with the invariant culture accepts "1.5" and "1e3" but
                    // rejects "1,5", which is then dropped like any text.
                    var Numbers = Valid.Select(V => double.TryParse(V, NumberStyles.Float, CultureInfo.InvariantCulture, out var D) ? (double?)D : null).Where(D => D != null).Select(D => D.Value).ToList();
                    // When no value parses, the result is null rather than 0, so the stored field
                    // stays empty.
                    if (Numbers.Count == 0) return null;
                    if (Column.AggregationType == eDataHistoryAggregationType.min) return Numbers.Min();
                    if (Column.AggregationType == eDataHistoryAggregationType.max) return Numbers.Max();
                    if (Column.AggregationType == eDataHistoryAggregationType.sum) return Numbers.Sum();
                    return Numbers.Average();
                // This covers Unknown and every other type: the first non-empty value in row
                // order.
                default: return Valid.FirstOrDefault();
            }
        }
    }

    /// <summary>
    /// Groups the sub-table queries of one table on one engine for the NXQL scan. When all of them
    /// have arrived, the rows are merged by the table's key columns and written with the scan id.
    /// </summary>
    public class cNxqlDataCollectorTable
    {
        public readonly cNxqlDataCollector DataCollector;
        public readonly cDataHistoryConfigTable Table;
        public readonly cDataHistoryNxtEngine Engine;
        /// <summary>
        /// Keyed by sub-table name. A second registration under the same name replaces the first,
        /// so the table waits for one collector per name.
        /// </summary>
        private readonly Dictionary<string, cNxqlDataCollectorSubTable> SubTableCollectors = new Dictionary<string, cNxqlDataCollectorSubTable>();

        public cNxqlDataCollectorTable(cNxqlDataCollector DataCollector, cDataHistoryNxtEngine Engine, cDataHistoryConfigTable Table)
        {
            this.DataCollector = DataCollector;
            this.Engine = Engine;
            this.Table = Table;
        }

        /// <summary>
        /// Called from the sub-table collector's constructor. Every sub-table of the table
        /// therefore has to be constructed before any result arrives; otherwise the table could
        /// count as complete too early.
        /// </summary>
        public void RegisterSubTableCollector(cNxqlDataCollectorSubTable Collector)
        {
            SubTableCollectors[Collector.SubTable.Name] = Collector;
        }

        /// <summary>
        /// Called once per sub-table result, whether it succeeded or failed, and calls with an
        /// unknown sub-table name are ignored. Only the call that finds every registered sub-table
        /// finished goes on to merge the rows and insert them.
        /// </summary>
        public async Task ProcessResult(string SubTable, cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token)
        {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug) { CM = MethodBase.GetCurrentMethod(); cLogManager.LogMethodBegin(CM); }
            try
            {
                // The lock makes the marking and the all-finished check one step. When two
                // sub-tables finish together, only the later one sees all of them finished and
                // goes on.
                lock (SubTableCollectors)
                {
                    if (!SubTableCollectors.TryGetValue(SubTable, out var Collector)) return;
                    Collector.finished = true;
                    if (SubTableCollectors.Values.Any(S => !S.finished)) return;
                }
                // a table that is not cached is only saved to the result files
                if (Table.Cached == eDataHistoryTableCached.No) return;

                // the rows of the sub-tables are matched by the key columns (and the event time of an event table)
                var MatchColumns = Table.KeyColumns.ToList();
                // With the event time in the key, events that share the key columns but differ in
                // time stay separate rows.
                if (Table.EventTimeColumn != null && !MatchColumns.Contains(Table.EventTimeColumn)) MatchColumns.Add(Table.EventTimeColumn);
                // Rows holds one merged row per match key across all sub-tables. A sub-table
                // processed later overwrites the same-named fields of an earlier one.
                var Rows = new Dictionary<string, Dictionary<string, object>>();
                foreach (cNxqlDataCollectorSubTable SubTableResult in SubTableCollectors.Values)
                {
                    // A failed or unparsable sub-table has no Result and adds nothing. The other
                    // sub-tables of the table are still merged and written.
                    if (SubTableResult.Result == null) continue;
                    var ColInfos = new List<cNxqlColumnInfo>();
                    // Each CSV header is lowercased and compared with GetNxqlColumnResultName of
                    // every configured column. One header can feed several columns. Computation
                    // columns are skipped because they are computed, not read, and configured
                    // columns without a header get no entry.
                    for (int i = 0; i < SubTableResult.Result.Columns.Length; i++)
                    {
                        string colNameCsv = SubTableResult.Result.Columns[i].ToLowerInvariant();
                        foreach (cDataHistoryConfigColumnBase Col in SubTableResult.SubTable.Columns.Values)
                            if (!(Col is cDataHistoryConfigColumnComputation) && cDataHistoryCollectorNxql.GetNxqlColumnResultName(Col) == colNameCsv)
                                ColInfos.Add(new cNxqlColumnInfo() { Column = Col, ColIndex = i });
                    }
                    // Static columns whose source is "engine" take the engine name and keep
                    // ColIndex -1, so every row is tagged with the engine it came from.
                    foreach (cDataHistoryConfigColumnBase Col in SubTableResult.SubTable.Columns.Values)
                        if (Col is cDataHistoryConfigColumn _col && _col.SourceType == eDataHistoryQueryType.Static && _col.SourceName?.ToLowerInvariant() == "engine")
                            ColInfos.Add(new cNxqlColumnInfo() { Column = Col, StaticValue = Engine.Name });

                    // For aggregated sub-tables: per match key, one aggregation entry per column
                    // name, filled over all rows that share the key.
                    var Aggs = new Dictionary<string, Dictionary<string, cNxqlAggregationEntry>>();
                    // RowIndex starts at 1. Without match columns it goes into the key, so that
                    // each CSV row becomes its own output row.
                    int RowIndex = 0;
                    foreach (string[] DataRecord in SubTableResult.Result.Data)
                    {
                        RowIndex++;
                        var Values = new Dictionary<string, object>();
                        foreach (cNxqlColumnInfo ColInfo in ColInfos)
                        {
                            string val = ColInfo.ColIndex < 0 ? ColInfo.StaticValue : DataRecord[ColInfo.ColIndex];
                            // The conversion can give two values: the value itself, and a second
                            // one stored under the column name plus "_bin".
                            object[] sqlVals = DataHistorySqlHelper.GetSqlDataValueFromHistoryType(val, ColInfo.Column.ValueType, ColInfo.Column.Cardinal);
                            // When the conversion gives nothing, the field is left unset, so a
                            // value an earlier sub-table wrote for it stays.
                            if (sqlVals == null || sqlVals.Length == 0) continue;
                            Values[ColInfo.Column.Name] = sqlVals[0];
                            if (sqlVals.Length > 1) Values[ColInfo.Column.Name + "_bin"] = sqlVals[1];
                        }
                        // Example: with key columns Name and EventTime and the values "PC1" and a
                        // time, the key is "PC1|" followed by the time. A missing key value gives
                        // an empty segment. Without match columns the key is, for example,
                        // "Sub|3".
                        string Key = MatchColumns.Count == 0 ? SubTableResult.SubTable.Name + "|" + RowIndex : string.Join("|", MatchColumns.Select(K => Values.TryGetValue(K.Name, out var V) ? V?.ToString() : ""));
                        if (!Rows.TryGetValue(Key, out var Row)) Rows[Key] = Row = new Dictionary<string, object>();

                        // Non-aggregated rows copy every converted value into the merged row,
                        // overwriting earlier values with the same name.
                        if (!SubTableResult.SubTable.Aggregation)
                        {
                            foreach (var Entry in Values) Row[Entry.Key] = Entry.Value;
                            continue;
                        }
                        // aggregated sub-tables: the key columns as read, the other columns aggregated per key
                        foreach (var K in MatchColumns) if (Values.TryGetValue(K.Name, out var V)) Row[K.Name] = V;
                        // One dictionary of entries is created per distinct key, the first time a
                        // row with that key appears.
                        if (!Aggs.TryGetValue(Key, out var KeyAggs)) Aggs[Key] = KeyAggs = new Dictionary<string, cNxqlAggregationEntry>();
                        foreach (cNxqlColumnInfo ColInfo in ColInfos)
                        {
                            // Key columns and columns that are not cDataHistoryConfigColumn are
                            // not aggregated. The other columns collect the raw string, which is
                            // converted only after aggregation.
                            if (!(ColInfo.Column is cDataHistoryConfigColumn _col) || MatchColumns.Any(K => K.Name == ColInfo.Column.Name)) continue;
                            if (!KeyAggs.TryGetValue(_col.Name, out var Agg)) KeyAggs[_col.Name] = Agg = new cNxqlAggregationEntry(_col);
                            Agg.addValue(ColInfo.ColIndex < 0 ? ColInfo.StaticValue : DataRecord[ColInfo.ColIndex]);
                        }
                    }
                    // After all rows are read, each key and column is aggregated once. The type
                    // comes from ResultingAggregationType because getValue may return an int, a
                    // double or a DateTime rather than the column's own type.
                    foreach (var KeyAggs in Aggs)
                        foreach (cNxqlAggregationEntry Agg in KeyAggs.Value.Values)
                        {
                            enumFasdValueType dtype = cDataHistoryConfigClusters.ResultingAggregationType(Agg.Column.ValueType, Agg.Column.AggregationType);
                            object[] sqlVals = DataHistorySqlHelper.GetSqlDataValueFromHistoryType(Agg.getValue(), dtype, Agg.Column.Cardinal);
                            // Only the first converted value is written. No "_bin" field is set
                            // here, unlike the non-aggregated path.
                            if (sqlVals != null && sqlVals.Length > 0) Rows[KeyAggs.Key][Agg.Column.Name] = sqlVals[0];
                        }
                }
                // Nothing is written when every result failed or held no rows.
                if (Rows.Count == 0) return;

                // One connection is used for all inserts of this table and engine.
                using (var Conn = new cDbConnection(DataCollector.Collector.mainDbConnection))
                {
                    // When the database cannot be opened, the merged rows are only logged as lost
                    // and the method returns.
                    if (!Conn.IsOpen)
                    {
                        cLogManager.LogEntry("Could not open main sql database, NXQL results of table '" + Table.Name + "' from engine '" + Engine.Name + "' are not saved.", LogLevels.Error);
                        return;
                    }
                    foreach (var Row in Rows.Values)
                    {
                        // Cancellation stops between rows, and the rows already inserted stay in
                        // the table.
                        if (Token.IsCancellationRequested) return;
                        // every history table has the ScanId column (GetSqlCreateStatement); HasScanId is set by nothing
                        Row["ScanId"] = DataCollector.ScanId;
                        // The rows are inserted one at a time, each awaited before the next.
                        await DataHistorySqlHelper.DoInsertAsync(Conn, Table.Name, Row, Token, requestInfo, LogDeep + 1);
                    }
                }
            }
            catch (Exception E)
            {
                // Exceptions are logged and not rethrown, so PostProcessing and ErrorProcessing
                // always complete normally.
                cLogManager.LogException(E, LogLevels.Error);
            }
            finally
            {
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }
        }
    }

    /// <summary>
    /// One NXQL query job of the scan for a sub-table on one engine: keeps the parsed CSV, counts the
    /// valid and failed results of the scan and saves the raw result when a result folder is set.
    /// </summary>
    public class cNxqlDataCollectorSubTable
    {
        public readonly cDataHistoryConfigSubTable SubTable;
        public readonly cNxqlDataCollectorTable TableCollector;
        public readonly cDataHistoryNxtEngine Server;
        public readonly string NXQL;
        private readonly cF4sdWebRequestInfo requestInfo;
        private readonly int LogDeep;
        /// <summary>
        /// Stays null when the query failed or its CSV did not parse, and ProcessResult then skips
        /// this sub-table.
        /// </summary>
        public cCsvFile Result = null;
        /// <summary>
        /// Set only in ProcessResult, under the lock on the table's collector dictionary.
        /// </summary>
        public bool finished = false;

        /// <summary>
        /// Constructing the object registers it with its table collector, and that registration is
        /// what makes the table wait for this sub-table.
        /// </summary>
        public cNxqlDataCollectorSubTable(string NXQL, cDataHistoryConfigSubTable SubTable, cNxqlDataCollectorTable TableCollector, cDataHistoryNxtEngine Server, cF4sdWebRequestInfo requestInfo, int LogDeep)
        {
            this.NXQL = NXQL;
            this.SubTable = SubTable;
            this.TableCollector = TableCollector;
            this.Server = Server;
            this.requestInfo = requestInfo;
            this.LogDeep = LogDeep;
            TableCollector.RegisterSubTableCollector(this);
        }

        /// <summary>
        /// The sequence is: save the raw content (when a folder is set), parse it, count the
        /// result, and then report to the table collector. The table is told even when the parse
        /// fails, so it never waits forever for this sub-table.
        /// </summary>
        public async Task PostProcessing(string Content, CancellationToken Token)
        {
            var DataCollector = TableCollector.DataCollector;
            try
            {
                // The file is named engine name, "_", sub-table name, ".csv", and a later result
                // overwrites it. A write error only logs a warning and does not stop the
                // processing.
                if (DataCollector.FileSavePath != null)
                    File.WriteAllText(Path.Combine(DataCollector.FileSavePath, Server.Name + "_" + SubTable.Name + ".csv"), Content);
            }
            catch (Exception E)
            {
                cLogManager.LogException(E, LogLevels.Warning);
            }

            var csvResult = new cCsvFile();
            // A failed parse counts as an error and leaves Result null, so ProcessResult skips
            // this sub-table.
            if (!csvResult.ImportFromString(Content))
            {
                // The lock on the shared collector keeps the counters correct when results of
                // several engines arrive at the same time.
                lock (DataCollector) DataCollector.errorResultCount++;
                cLogManager.LogEntry("Could not convert result of NXQL query for subtable " + SubTable.Name + " on engine " + Server.Name + "(" + Server.Address + ") to csv.", LogLevels.Error);
                await TableCollector.ProcessResult(SubTable.Name, requestInfo, LogDeep, Token);
                return;
            }
            Result = csvResult;
            lock (DataCollector) DataCollector.validResultCount++;
            DataCollector.Collector?.DoProcessUiMessage(2, $"NXQL query for sub-table {SubTable.Name} on server {Server.Name}({Server.Address}) returned {Result.Data.Count} lines", LogLevels.Debug);
            await TableCollector.ProcessResult(SubTable.Name, requestInfo, LogDeep, Token);
        }

        /// <summary>
        /// The content of the failed request is not used. The error is counted, and the table is
        /// still notified so its other sub-tables can be written.
        /// </summary>
        public async Task ErrorProcessing(string Content, CancellationToken Token)
        {
            lock (TableCollector.DataCollector) TableCollector.DataCollector.errorResultCount++;
            cLogManager.LogEntry("Could not get result of NXQL query for subtable " + SubTable.Name + " on engine " + Server.Name + "(" + Server.Address + ")", LogLevels.Error);
            await TableCollector.ProcessResult(SubTable.Name, requestInfo, LogDeep, Token);
        }
    }
}
