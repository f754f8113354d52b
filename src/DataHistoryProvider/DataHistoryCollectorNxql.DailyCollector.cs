/*
 * Builds NXQL queries for Nexthink engines, queues them on an orchestrator and turns their CSV
 * replies into column values for each table. cNxqlDailyCollector.CreateJobs works on one engine
 * and one Nxt_Id. It creates a cNxqlDailyCollectorTable for each matching table and a
 * cNxqlDailyCollectorSubTable for each queryable sub-table, and each sub-table registers itself
 * with its table before its job is added. A sub-table's success and failure callbacks both end in
 * ProcessResult, which marks that sub-table finished. Once every registered sub-table is finished,
 * ProcessResult merges their values into one cTableResult and stores it in the shared Results
 * dictionary under a lock. cNxqlDataCollector queues the same kind of query without an id filter
 * for every portal, engine and table, and can first prepare a directory for saving results.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using LORDALIX.FASD.Base;
using LORDALIX.Logging;
using LORDALIX.Nexthink.NXQL;
using LORDALIX.FileImport;
using System.Threading.Tasks;
using System.Reflection;
using System.IO;
using System.Linq;

namespace LORDALIX.DataHistoryProvider
{
    /// <summary>
    /// Owns one orchestrator of queued NXQL jobs and the merged results for one Nxt_Id lookup;
    /// CreateJobs fills the orchestrator, and the table collectors it creates write into Results.
    /// </summary>
    public class cNxqlDailyCollector
    {
        public readonly cDataHistoryCollector Collector;
        public readonly cNxqlOrchestration Orchestrator;
        public readonly cNxqlColumnsValidationResult ColumnsValidationResults;
        /// <summary>
        /// Maps table name to merged column values. cNxqlDailyCollectorTable.ProcessResult writes
        /// it under a lock on this dictionary, so a reader running while jobs are still active
        /// should take the same lock.
        /// </summary>
        public Dictionary<string, cTableResult> Results = new Dictionary<string, cTableResult>();

        /// <summary>
        /// Maps column name to converted SQL value for one table; a column whose conversion yields
        /// a second value also gets a '&lt;name&gt;_bin' entry. InformationClass defaults to
        /// Unknown.
        /// </summary>
        public class cTableResult : Dictionary<string, object>
        {
            public enumFasdInformationClass InformationClass = enumFasdInformationClass.Unknown;
        }

        public cNxqlDailyCollector(cDataHistoryCollector Collector, cNxqlColumnsValidationResult ColumnsValidationResults)
        {
            this.Collector = Collector;
            this.ColumnsValidationResults = ColumnsValidationResults;

            Orchestrator = new cNxqlOrchestration("DailyCollector");
        }

        /// <summary>
        /// Queues one job per sub-table for NexthinkNxql tables of class InfoClass, each limited to
        /// Nxt_Id through the sub-table's 'id_int' column and to the From–To range. If the method
        /// returns early, jobs already queued stay in place.
        /// </summary>
        public void CreateJobs(List<cDataHistoryConfigTable> Tables, DateTime From, DateTime To, string strEngine, long Nxt_Id, enumFasdInformationClass InfoClass)
        {
            // CM stays null unless debug logging is on, and the finally block tests it so that
            // LogMethodEnd is paired with LogMethodBegin.
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = System.Reflection.MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            try
            {
                cDataHistoryNxtEngine Engine = null;
                cDataHistoryNxtPortal Portal = null;
                cNxqlPortalValidationResult PortalResult = null;

                // Scans every engine of every portal. When several engines share strEngine the
                // last match wins, and a match whose portal has no column validation result ends
                // the method at once.
                foreach (cDataHistoryNxtPortal Nx in Collector.InfrastructureConfig.Nexthink.Portals.Values)
                {
                    foreach (cDataHistoryNxtEngine Srv in Nx.Engines.Values)
                    {
                        if (Srv.Name == strEngine)
                        {
                            Engine = Srv;
                            Portal = Nx;
                            if (!ColumnsValidationResults.TryGetValue(Portal.Name, out PortalResult))
                            {
                                cLogManager.LogEntry("no valid colum validation result for portal '" + Portal.Name + "' available.", LogLevels.Error);
                                return;
                            }
                        }
                    }
                }
                if (Engine == null)
                {
                    cLogManager.LogEntry("no valid engine configuration entry found for engine name '" + strEngine + "' available.", LogLevels.Error);
                    return;
                }
                // A failed lookup has already returned above, so PortalResult can be null here
                // only if the validation results hold a null entry for the portal.
                if (PortalResult == null)
                {
                    cLogManager.LogEntry("no valid colum validation result for portal '" + Portal.Name + "' available.", LogLevels.Error);
                    return;
                }

                foreach (cDataHistoryConfigTable Table in Tables)
                {
                    if (Table.ParentCluster.Origin != enumDataHistoryOrigin.NexthinkNxql) continue;
                    if (Table.ParentCluster.InformationClass != InfoClass) continue;
                    // The table collector is created before any sub-table is checked, so a table
                    // with no queued sub-table still gets one, and ProcessResult is never called
                    // on it.
                    cNxqlDailyCollectorTable TableCollector = new cNxqlDailyCollectorTable(this, Engine, Table);


                    foreach (cDataHistoryConfigSubTable SubTable in Table.SubTables.Values)
                    {

                        // Sub-tables with no validation result for this portal, or with no NXQL
                        // template, are never registered, so ProcessResult does not wait for them.
                        if (!PortalResult.TableResults.TryGetValue(SubTable.Name, out var TableResult))
                            continue;

                        if (!(SubTable.Template is cDataHistoryConfigQueryTemplateNxql))
                            continue;

                        cDataHistoryConfigQueryTemplateNxql Template = (cDataHistoryConfigQueryTemplateNxql)SubTable.Template;

                        // Only columns that passed validation go into the query, so invalid
                        // columns are dropped from the NXQL instead of failing the whole
                        // sub-table.
                        List<cDataHistoryConfigColumnBase> Cols = new List<cDataHistoryConfigColumnBase>();
                        foreach (cNxqlColumnValidationResult ColRes in TableResult.ColumnResults.Values)
                            if (ColRes.IsValid) Cols.Add(ColRes.Column);


                        // If 'id_int' is missing, the whole method returns. Later sub-tables and
                        // tables get no jobs, while sub-tables of the current table that are
                        // already queued still run and complete the table on their own.
                        if (!SubTable.Columns.TryGetValue("id_int", out var IdCol))
                        {
                            cLogManager.LogEntry("no valid column 'id_int' found in subtable configuration '" + SubTable.Name + "'", LogLevels.Warning);
                            return;
                        }

                        // The key values and key columns are parallel one-element lists that pair
                        // Nxt_Id with the id_int column.
                        string NXQL = cDataHistoryCollectorNxql.getNxqlStatement(
                            NxqlQuery: Template.Query,
                            Class: Table.ParentCluster.InformationClass,
                            KeyValues: new List<object>(1) { Nxt_Id },
                            KeyColumns: new List<cDataHistoryConfigColumnBase>(1) { IdCol },
                            Limit: Template.Limit,
                            From: From,
                            To: To,
                            Columns: Cols,
                            TableName: SubTable.Name
                            );

                        // The constructor registers this sub-table with TableCollector, so
                        // registration happens before AddJob queues the query.
                        cNxqlDailyCollectorSubTable Collector = new cNxqlDailyCollectorSubTable(NXQL, SubTable, TableCollector, Engine);
                        // The job key is '<engine>|<sub-table>', for example 'srv1|devices'.
                        // PostProcessing is passed as the success callback and ErrorProcessing as
                        // the failure callback, and both end in ProcessResult for this sub-table.
                        Orchestrator.AddJob(Engine.Name + "|" + SubTable.Name, Engine.Address,
                            NXQL,
                            Portal.Credential,
                            Collector.PostProcessing, null, Collector.ErrorProcessing,
                            Engine.Port.ToString(),
                            cNXQL.Platform.windows, cNXQL.Format.csv,
                            20000
                            );

                    }
                }
            }
            catch (Exception E)
            {
                // Exceptions are logged and not rethrown, so the void return gives the caller no
                // sign of failure.
                cLogManager.LogException(E, LogLevels.Error);
            }
            finally
            {
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }
        }
    }



    /// <summary>
    /// Groups the sub-table collectors of one table on one engine and merges their CSV results into
    /// one cTableResult once every registered sub-table has reported.
    /// </summary>
    public class cNxqlDailyCollectorTable
    {
        public readonly cNxqlDailyCollector DataCollector;
        public readonly cDataHistoryConfigTable Table;
        public readonly cDataHistoryNxtEngine Engine;
        /// <summary>
        /// Keyed by sub-table name, so registering a second collector under the same name replaces
        /// the first. The dictionary also serves as the lock for the finished flags.
        /// </summary>
        private readonly Dictionary<string, cNxqlDailyCollectorSubTable> SubTableCollectors = new Dictionary<string, cNxqlDailyCollectorSubTable>();

        public cNxqlDailyCollectorTable(cNxqlDailyCollector DataCollector, cDataHistoryNxtEngine Engine, cDataHistoryConfigTable Table)
        {
            this.DataCollector = DataCollector;
            this.Engine = Engine;
            this.Table = Table;
        }
        public void RegisterSubTableCollector(cNxqlDailyCollectorSubTable Collector)
        {
            SubTableCollectors[Collector.SubTable.Name] = Collector;
        }

        /// <summary>
        /// Called from a sub-table's PostProcessing or ErrorProcessing. The only await is in the
        /// catch block and waits on a task that is already complete, so the body runs synchronously
        /// on the caller's thread.
        /// </summary>
        public async Task ProcessResult(string SubTable, CancellationToken Token)
        {
            MethodBase CM = null; ;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = System.Reflection.MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            try
            {
                // A sub-table name that was never registered does nothing.
                if (SubTableCollectors.TryGetValue(SubTable, out var Collector))
                {
                    // This sub-table's flag is set and all flags are read inside one lock, so only
                    // the call that sets the last missing flag sees true. Example: with sub-tables
                    // A and B, A's call sees B unfinished and stops; B's call sees both set and
                    // builds the result. Completion counts only sub-tables registered so far.
                    bool isFinished = true;
                    lock (SubTableCollectors)
                    {
                        Collector.finished = true;
                        foreach (cNxqlDailyCollectorSubTable SubCollector in SubTableCollectors.Values)
                            isFinished &= SubCollector.finished;
                    }
                    if (isFinished)
                    {

                        // One result collects the columns of every sub-table, so a column name
                        // produced by two sub-tables keeps the value of the one enumerated last.
                        cNxqlDailyCollector.cTableResult Cols = new cNxqlDailyCollector.cTableResult();

                        foreach (cNxqlDailyCollectorSubTable SubTableResult in SubTableCollectors.Values)
                        {
                            // A sub-table whose query failed, or whose reply would not parse, has
                            // a null Result and adds no columns.
                            if (SubTableResult.Result == null) continue;

                            // Maps configuration column name to a CSV column index or, with
                            // ColIndex -1, to a static value.
                            Dictionary<string, cNxqlColumnInfo> ColInfos = new Dictionary<string, cNxqlColumnInfo>();

                            // gather column infos
                            for (int i = 0; i < SubTableResult.Result.Columns.Length; i++)
                            {
                                // The CSV header is lowercased but the configured result name is
                                // compared as returned, so a match needs GetNxqlColumnResultName
                                // to give lowercase text. Every matching configuration column is
                                // mapped, not only the first, and computation columns are never
                                // mapped from the CSV.
                                string colNameCsv = SubTableResult.Result.Columns[i].ToLowerInvariant();
                                bool found = false;
                                foreach (cDataHistoryConfigColumnBase SubTableColumnEntry in SubTableResult.SubTable.Columns.Values)
                                {
                                    if (SubTableColumnEntry is cDataHistoryConfigColumnComputation) continue;

                                    string colNameST = cDataHistoryCollectorNxql.GetNxqlColumnResultName(SubTableColumnEntry);

                                    if (colNameST == colNameCsv)
                                    {
                                        cNxqlColumnInfo colInfo = new cNxqlColumnInfo() { Column = SubTableColumnEntry, ColIndex = i };
                                        ColInfos[SubTableColumnEntry.Name] = colInfo;
                                        found = true;
                                    }
                                }
                                // A CSV column with no matching configuration column is only
                                // logged and is otherwise ignored.
                                if (!found)
                                    cLogManager.LogEntry("No matching column could be found for NXQL column '" + colNameCsv + "' in sub-table '" + SubTableResult.SubTable.Name + "'", LogLevels.Warning);

                                // Static columns whose source is 'engine' (in any case) take the
                                // engine name. This loop sits inside the per-CSV-column loop, so
                                // it repeats once per CSV column with the same outcome and adds
                                // nothing when the CSV has no columns.
                                foreach (cDataHistoryConfigColumnBase SubTableColumnEntry in SubTableResult.SubTable.Columns.Values)
                                {
                                    if (SubTableColumnEntry is cDataHistoryConfigColumn col)
                                    {
                                        if (col.SourceType == eDataHistoryQueryType.Static && col.SourceName.ToLowerInvariant() == "engine")
                                        {
                                            cNxqlColumnInfo colInfo = new cNxqlColumnInfo() { Column = SubTableColumnEntry, ColIndex = -1, StaticValue = Engine.Name };
                                            ColInfos[SubTableColumnEntry.Name] = colInfo;
                                        }
                                    }
                                }
                            }

                            // An aggregated sub-table folds every data row into one value per
                            // column; any other sub-table uses only its first row.
                            if (SubTableResult.SubTable.Aggregation)
                            {
                                // There is one aggregation entry per mapped plain configuration
                                // column. ColInfos keys are unique, so Add never meets a
                                // duplicate.
                                Dictionary<string, cNxqlAggregationEntry> Aggs = new Dictionary<string, cNxqlAggregationEntry>(ColInfos.Count);

                                foreach (cNxqlColumnInfo _colInfo in ColInfos.Values)
                                {
                                    if (_colInfo.Column is cDataHistoryConfigColumn _col)
                                        Aggs.Add(_colInfo.Column.Name, new cNxqlAggregationEntry(_col));
                                }

                                // A static column feeds the engine name once per row. A row
                                // shorter than the header throws at the index, and the catch below
                                // logs it, so no result is stored for the table.
                                foreach (string[] DataRecord in SubTableResult.Result.Data)
                                {
                                    foreach (cNxqlColumnInfo _colInfo in ColInfos.Values)
                                    {

                                        if (!Aggs.TryGetValue(_colInfo.Column.Name, out var agg)) continue;
                                        if (_colInfo.ColIndex < 0) agg.addValue(_colInfo.StaticValue);
                                        else agg.addValue(DataRecord[_colInfo.ColIndex]);
                                    }
                                }

                                foreach (cNxqlColumnInfo _colInfo in ColInfos.Values)
                                {
                                    if (!Aggs.TryGetValue(_colInfo.Column.Name, out var agg)) continue;
                                    if (!(_colInfo.Column is cDataHistoryConfigColumn _col)) continue;

                                    object _aggVal = agg.getValue();
                                    // The value is converted to the type given by the column's
                                    // value type together with its aggregation type, not to the
                                    // raw value type. Only the first converted value is kept, so
                                    // no '_bin' entry is written on this path.
                                    enumFasdValueType dtype = cDataHistoryConfigClusters.ResultingAggregationType(_col.ValueType, _col.AggregationType);
                                    object[] sqlVals = DataHistorySqlHelper.GetSqlDataValueFromHistoryType(_aggVal, dtype, _col.Cardinal);
                                    if (sqlVals != null)
                                        if (sqlVals.Length > 0)
                                        {
                                            Cols[_colInfo.Column.Name] = sqlVals[0];
                                        }
                                }
                            }
                            else
                            {
                                // Empty data leaves this sub-table's columns out of the result,
                                // and rows after the first are ignored.
                                if (SubTableResult.Result.Data.Count > 0)
                                {
                                    string[] DataRecord = SubTableResult.Result.Data[0];
                                    foreach (cNxqlColumnInfo _colInfo in ColInfos.Values)
                                    {
                                        string val;
                                        if (_colInfo.ColIndex < 0) val = _colInfo.StaticValue;
                                        else val = DataRecord[_colInfo.ColIndex];

                                        // Each value is converted with its column's own value type
                                        // and cardinality. A second converted value goes under
                                        // '<column>_bin', so a column 'os' yields both 'os' and
                                        // 'os_bin'.
                                        object[] sqlVals = DataHistorySqlHelper.GetSqlDataValueFromHistoryType(val, _colInfo.Column.ValueType, _colInfo.Column.Cardinal);
                                        if (sqlVals != null)
                                            if (sqlVals.Length > 0)
                                            {
                                                Cols[_colInfo.Column.Name] = sqlVals[0];
                                                if (sqlVals.Length > 1) Cols[_colInfo.Column.Name + "_bin"] = sqlVals[1];
                                            }
                                    }
                                }
                            }
                        }
                        // Results is shared by all tables of the collector, whose callbacks can
                        // finish on different threads, hence the lock. An existing entry for this
                        // table is replaced.
                        lock (DataCollector.Results)
                        {
                            DataCollector.Results[Table.Name] = Cols;
                        }

                    }
                }
            }
            catch (Exception E)
            {
                await Task.CompletedTask;
                cLogManager.LogException(E, LogLevels.Error);
            }
            finally
            {
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }

        }

    }

    /// <summary>
    /// Holds one queued query and its parsed CSV, and passes both its success and its failure
    /// callback on to its table collector.
    /// </summary>
    public class cNxqlDailyCollectorSubTable
    {
        public readonly cDataHistoryConfigSubTable SubTable;
        public readonly cNxqlDailyCollectorTable TableCollector;
        public readonly cDataHistoryNxtEngine Server;
        public readonly string NXQL;
        /// <summary>
        /// Result stays null until a reply parses as CSV, and finished is set only by the table
        /// collector while it holds its lock.
        /// </summary>
        public cCsvFile Result = null;
        public bool finished = false;
        /// <summary>
        /// Registering in the constructor makes the table wait for this sub-table from the moment
        /// the object exists.
        /// </summary>
        public cNxqlDailyCollectorSubTable(string NXQL, cDataHistoryConfigSubTable SubTable, cNxqlDailyCollectorTable TableCollector, cDataHistoryNxtEngine Server)
        {
            this.NXQL = NXQL;
            this.SubTable = SubTable;
            this.TableCollector = TableCollector;
            this.Server = Server;
            TableCollector.RegisterSubTableCollector(this);
        }

        /// <summary>
        /// Logs the query, the line count and the first three lines, each cut to 255 characters.
        /// Lines are split on '\n' only, so a trailing newline counts as one more line ('h\nr1\n'
        /// gives 3) and '\r' stays in the text. A line that is missing is logged as an empty label.
        /// </summary>
        private void LogContent(string Content)
        {
            string[] Lines = Content.Split('\n');
            List<string> logs = new List<string>(5);
            logs.Add("NXQL query for sub-table '" + SubTable.Name + "': " + NXQL);
            logs.Add("Resulting lines: " + Lines.Length.ToString());
            string line = "Line1: ";
            if (Lines.Length >= 1) line += Lines[0].Substring(0, Math.Min(255, Lines[0].Length));
            logs.Add(line);
            line = "Line2: ";
            if (Lines.Length >= 2) line += Lines[1].Substring(0, Math.Min(255, Lines[1].Length));
            logs.Add(line);
            line = "Line3: ";
            if (Lines.Length >= 3) line += Lines[2].Substring(0, Math.Min(255, Lines[2].Length));
            logs.Add(line);
            cLogManager.DefaultLogger.LogList(LogLevels.Debug, logs);
        }

        public async Task PostProcessing(string Content, CancellationToken Token)
        {

            cCsvFile csvResult = new LORDALIX.FileImport.cCsvFile();
            // Content is logged before parsing, so replies that fail to parse are also visible in
            // debug mode.
            if (cLogManager.DefaultLogger.IsDebug) LogContent(Content);
            // A parse failure logs and still marks the sub-table finished with a null Result, so
            // its table result is built from the other sub-tables.
            if (csvResult.ImportFromString(Content))
            {
                Result = csvResult;
                // The count of rows in Data is used only for the UI message.
                int lines = Result.Data.Count;
                TableCollector?.DataCollector?.Collector?.DoProcessUiMessage(0, $"NXQL query for sub-table {SubTable.Name} on server {Server.Name}({Server.Address}) returned {lines} lines", LogLevels.Debug);
                await TableCollector.ProcessResult(SubTable.Name, Token);
            }
            else
            {
                cLogManager.LogEntry("Could not convert result of NXQL query for subtable " + SubTable.Name + " on engine " + Server.Name + "(" + Server.Address + ") to csv.", LogLevels.Error);
                await TableCollector.ProcessResult(SubTable.Name, Token);
            }
        }

        /// <summary>
        /// Errors log and mark the sub-table finished with a null Result, so the table result is
        /// built from the other sub-tables.
        /// </summary>
        public async Task ErrorProcessing(string Content, CancellationToken Token)
        {
            // The Content argument is not written to the log.
            cLogManager.LogEntry("Could not get result of NXQL query for subtable " + SubTable.Name + " on engine " + Server.Name + "(" + Server.Address + ")", LogLevels.Error);
            await TableCollector.ProcessResult(SubTable.Name, Token);
        }
    }

    /// <summary>
    /// Queues NXQL queries with no id filter over a time range for every portal, engine and NXQL
    /// table. It holds a ScanId, and it can prepare a directory for saving query results.
    /// </summary>
    public class cNxqlDataCollector
    {
        public readonly cDataHistoryCollector Collector;
        public readonly cNxqlOrchestration Orchestrator;
        public readonly Guid ScanId;
        public readonly cNxqlColumnsValidationResult ColumnsValidationResults;
        /// <summary>
        /// Null unless saving was requested, the log manager writes to a file and the directory
        /// exists after setup. A null value makes CreateJobs skip tables that are not cached.
        /// </summary>
        public readonly string FileSavePath = null;
        public int validResultCount { get; internal set; } = 0;
        public int errorResultCount { get; internal set; } = 0;
        public cNxqlDataCollector(cDataHistoryCollector Collector, cNxqlColumnsValidationResult ColumnsValidationResults, Guid ScanId, bool SaveResultsToFile)
        {
            this.Collector = Collector;
            this.ColumnsValidationResults = ColumnsValidationResults;
            this.ScanId = ScanId;

            if (SaveResultsToFile)
            {
                // Only a file-based log manager supplies a location; any other manager leaves
                // FileSavePath null without a log entry.
                cLogManagerFile manager = cLogManager.Instance as cLogManagerFile;
                if (manager != null)
                {
                    try
                    {
                        string path = manager.GetLogFileName();
                        // The folder sits next to the log file: with a log file C:\Logs\app.log,
                        // Combine gives C:\Logs\app.log\..\NxqlQueryResults, which GetFullPath
                        // reduces to C:\Logs\NxqlQueryResults.
                        path = Path.GetFullPath(Path.Combine(path, "..", "NxqlQueryResults"));
                        // Existing files and subfolders are deleted each time an instance is built
                        // with saving on, so every instance starts with an empty folder.
                        if (Directory.Exists(path))
                        {
                            var di = new DirectoryInfo(path);
                            foreach (var file in di.EnumerateFiles()) file.Delete();
                            foreach (var directory in di.EnumerateDirectories()) directory.Delete(true);
                        }
                        Directory.CreateDirectory(path);
                        if (Directory.Exists(path)) FileSavePath = path;
                    }
                    catch (Exception E)
                    {
                        // An exception during cleanup or creation is logged and leaves
                        // FileSavePath null, which the caller can see only through that property.
                        cLogManager.LogException(E, LogLevels.Error);
                    }
                }
            }

            Orchestrator = new cNxqlOrchestration("DataCollector");
        }

        /// <summary>
        /// Unlike the daily collector, this applies no id filter and no information-class filter:
        /// every NXQL table is queried on every engine of every portal that has a validation
        /// result, over From–To. LogDeep goes one level deeper for each sub-table collector.
        /// </summary>
        public void CreateJobs(DateTime From, DateTime To, cF4sdWebRequestInfo requestInfo, int LogDeep)
        {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = System.Reflection.MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }

            // Performance logging needs requestInfo for its id and creation time, and it runs
            // independently of debug logging.
            if (cPerformanceLogger.IsActive && requestInfo != null)
            {
                if (CM == null) CM = System.Reflection.MethodBase.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created);
            }

            // The start time is taken before the try, so the end entry measures the whole job
            // setup, including a setup that fails.
            DateTime PerfStartTime = DateTime.UtcNow;

            try
            {
                // Missing infrastructure, Nexthink or portal configuration yields an empty loop
                // instead of an exception. A portal without a validation result is skipped rather
                // than ending the method.
                foreach (cDataHistoryNxtPortal Nx in Collector.InfrastructureConfig?.Nexthink?.Portals?.Values ?? Enumerable.Empty<cDataHistoryNxtPortal>())
                {
                    if (!ColumnsValidationResults.TryGetValue(Nx.Name, out var PortalResult)) continue;
                    foreach (cDataHistoryNxtEngine Srv in Nx.Engines.Values)
                    {
                        foreach (cDataHistoryConfigTable Table in Collector.ClusterConfig.Tables.Values)
                        {
                            if (Table.ParentCluster.Origin != enumDataHistoryOrigin.NexthinkNxql) continue;
                            if (Table.Cached == eDataHistoryTableCached.No && FileSavePath == null)
                                continue; // if the table should not be cached and we have not set a directory to save results to skip all other processing.
                            // A separate table collector is created for each engine and table, so
                            // results from different engines are gathered apart.
                            cNxqlDataCollectorTable TableCollector = new cNxqlDataCollectorTable(this, Srv, Table);

                            foreach (cDataHistoryConfigSubTable SubTable in Table.SubTables.Values)
                            {
                                if (!PortalResult.TableResults.TryGetValue(SubTable.Name, out var TableResult))
                                    continue;

                                if (!(SubTable.Template is cDataHistoryConfigQueryTemplateNxql))
                                    continue;

                                cDataHistoryConfigQueryTemplateNxql Template = (cDataHistoryConfigQueryTemplateNxql)SubTable.Template;

                                List<cDataHistoryConfigColumnBase> Cols = new List<cDataHistoryConfigColumnBase>();
                                foreach (cNxqlColumnValidationResult ColRes in TableResult.ColumnResults.Values)
                                    if (ColRes.IsValid) Cols.Add(ColRes.Column);

                                // Null key values and key columns give a query with no id filter,
                                // limited only by the template, the columns and the time range.
                                string NXQL = cDataHistoryCollectorNxql.getNxqlStatement(
                                    NxqlQuery: Template.Query,
                                    Class: Table.ParentCluster.InformationClass,
                                    KeyValues: null,
                                    KeyColumns: null,
                                    Limit: Template.Limit,
                                    From: From,
                                    To: To,
                                    Columns: Cols,
                                    TableName: SubTable.Name
                                );
                                cNxqlDataCollectorSubTable Collector = new cNxqlDataCollectorSubTable(NXQL, SubTable, TableCollector, Srv, requestInfo, LogDeep + 1);
                                Orchestrator.AddJob(Srv.Name + "|" + SubTable.Name, Srv.Address,
                                    NXQL,
                                    Nx.Credential,
                                    Collector.PostProcessing, null, Collector.ErrorProcessing,
                                    Srv.Port.ToString(),
                                    cNXQL.Platform.windows, cNXQL.Format.csv,
                                    20000
                                );

                            }
                        }
                    }
                }
            }
            catch (Exception E)
            {
                // An exception stops job creation at that point, and jobs already added stay
                // queued.
                cLogManager.LogException(E, LogLevels.Error);
            }
            finally
            {
                if (cPerformanceLogger.IsActive && requestInfo != null)
                {
                    cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, PerfStartTime);
                }

                if (CM != null) cLogManager.LogMethodEnd(CM);

            }
        }

    }

}
