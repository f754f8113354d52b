/*
 * Validates Nexthink NXQL tables and columns per portal by running probe queries and storing the
 * results in SQL. The validator runs in two phases over one shared orchestrator: table jobs probe
 * each NXQL subtable's key columns, then column jobs probe each NXQL column, but only for
 * subtables that the first phase marked valid. Job callbacks write into a shared result tree
 * (portal, then subtable, then column) under a lock. After both phases the tree is upserted into
 * the main database. Separately, that result class can rebuild a tree from the configuration and
 * overlay the stored validity flags.
 */
using LORDALIX.DataHistoryProvider;
using LORDALIX.FASD.Base;
using LORDALIX.Logging;
using LORDALIX.Nexthink.NXQL;
using LORDALIX.Security;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace LORDALIX.DataHistoryProvider
{
    // class that validates all NXQL tables and columns on portals
    public class cNxqlColumnValidator {
        /// <summary>
        /// Source of the portal and cluster configuration, of UI progress messages and of the main
        /// database connection used when saving.
        /// </summary>
        public readonly cDataHistoryCollector Collector;
        /// <summary>
        /// One orchestrator queues and runs both the table jobs and the column jobs, one phase
        /// after the other.
        /// </summary>
        public readonly cNxqlOrchestration Orchestrator;
        // validation results:
        public readonly cNxqlColumnsValidationResult ValidationResults = new cNxqlColumnsValidationResult();

        #region constructor
        /// <summary>
        /// Only stores the collector. No jobs are queued until DoValidationAsync runs the two
        /// preparation methods.
        /// </summary>
        public cNxqlColumnValidator(cDataHistoryCollector Collector) {
            this.Collector = Collector;
            this.Orchestrator = new cNxqlOrchestration("ColumnValidator");
        }
        #endregion

        #region preparing tables
        // prepare all table validation jobs
        // this is called internaly in the background process
        public int SetNxqlJobsTables() {
            // The method handle is fetched only when debug logging is on. A non-null CM is what
            // later triggers the matching end-of-method log entry.
            System.Reflection.MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug) {
                CM = System.Reflection.MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            try {
                int QueryCount = 0;
                // walk all portals for validation
                foreach (cDataHistoryNxtPortal Portal in Collector.InfrastructureConfig.Nexthink.Portals.Values) {
                    // get all online engines of this portal
                    List<cDataHistoryNxtEngine> Engines = Portal.Engines.Values.ToList();
                    // A portal with no engines gets no jobs and no table results, so the column
                    // phase also skips it.
                    if (Engines.Count == 0) continue;

                    // Round-robin index into this portal's engine list. It restarts at 0 for each
                    // portal. With 2 engines, the queued jobs go to engines 0, 1, 0, 1 and so on.
                    int EngineCount = 0;

                    // walking all cluster NXQL tables
                    foreach (cDataHistoryConfigTable Table in Collector.ClusterConfig.Tables.Values) {
                        // Only tables whose cluster comes from NXQL are probed. Other origins
                        // produce no result entries at all.
                        if (Table.ParentCluster.Origin != enumDataHistoryOrigin.NexthinkNxql) continue;

                        // walk all subtables
                        foreach (cDataHistoryConfigSubTable Subtable in Table.SubTables.Values) {
                            // is this subtable an NXQL subtable?
                            if (!(Subtable.Template is cDataHistoryConfigQueryTemplateNxql QueryTemplate)) continue;

                            // is subtable valid?
                            bool TableKeyIsValid = true;
                            // A key column makes the subtable invalid only when it is not an NXQL
                            // column and is a cDataHistoryConfigColumn with a non-Static source
                            // type. Any other non-NXQL column type passes this check.
                            foreach (cDataHistoryConfigColumnBase Entry in Subtable.ParentTable.KeyColumns) {
                                // key columns have to be NXQL columns or static columns
                                if (!cDataHistoryCollectorNxql.IsNxqlColumn(Entry) &&  // not NXQL column and
                                    Entry is cDataHistoryConfigColumn ConfigEntry && ConfigEntry.SourceType != eDataHistoryQueryType.Static  // not static column
                                ) TableKeyIsValid = false;
                            }
                            // Invalid subtables are recorded at once with an empty NXQL string and
                            // get no job. Because AddResultTable keeps the first entry per name,
                            // this failure cannot later be overwritten.
                            if (!TableKeyIsValid) {
                                AddResultTable(Portal, Subtable, false, "", "the table key columns are not valid.");
                                continue;
                            }

                            // this is a valid subtable
                            // -> validate it
                            cDataHistoryNxtEngine Engine = Engines[EngineCount];
                            // Builds the probe from the subtable's query template, with the
                            // table's key columns as the selected columns. A query that returns
                            // anything is later taken as proof that the subtable works.
                            string NXQL = cDataHistoryCollectorNxql.getNxqlStatement(QueryTemplate.Query, Table.ParentCluster.InformationClass, null, Table.KeyColumns, 0, null, null, Subtable.ParentTable.KeyColumns, Subtable.Name);
                            // An empty statement is recorded as an invalid table. It queues
                            // nothing and does not advance the engine index.
                            if (string.IsNullOrEmpty(NXQL)) AddResultTable(Portal, Subtable, false, "", "could not get a valid NXQL statement for queriing the key columns.");
                            else {
                                // The job object holds the portal, subtable and statement so that
                                // its callbacks can report back into this validator.
                                cNxqlColumnValidatorTableJob Validator = new cNxqlColumnValidatorTableJob(this, Subtable, Portal, NXQL);
                                // The job key is "portal|subtable". The engine address and port,
                                // and the portal credential, decide where the query runs. The
                                // post, pre and error callbacks of the job object are handed over.
                                Orchestrator.AddJob(Portal.Name + "|" + Subtable.Name, Engine.Address, NXQL, Portal.Credential, Validator.PostProcessing, Validator.PreProcessing, Validator.ErrorProcessing, Engine.Port.ToString());
                                EngineCount++;
                                // Wraps the index so the next job starts again at the first
                                // engine.
                                if (EngineCount >= Engines.Count) EngineCount = 0;
                                QueryCount++;
                            }
                        }
                    }
                }
                // The count tells DoValidationAsync whether there is anything to process. Zero
                // means the table phase is skipped.
                return QueryCount;
            } catch(Exception E) {
                cLogManager.LogException(E);
                // An exception ends preparation with 0. Jobs queued before the failure stay in the
                // orchestrator.
                return 0;
            } finally {
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }
        }
        // prepare all column validation jobs
        // this is called internaly in the background process
        public int SetNxqlJobsColumns() {
            System.Reflection.MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug) {
                CM = System.Reflection.MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            try {
                // Counts only the column jobs queued here. Columns that fail statement building
                // are recorded directly and are not counted.
                int QueryCount = 0;
                // walk all portals for validation
                foreach (cNxqlPortalValidationResult PortalResult in ValidationResults.Values) {
                    // Walks the portals recorded by the table phase, not the configuration. A
                    // portal with no table results gets no column jobs.
                    cDataHistoryNxtPortal Portal = PortalResult.Portal;

                    // get all online engines of this portal
                    List<cDataHistoryNxtEngine> Engines = Portal.Engines.Values.ToList();
                    // Engines are read again from the portal. The round-robin index restarts per
                    // portal, as in the table phase.
                    if (Engines.Count == 0) continue;

                    // engine to work on
                    int EngineCount = 0;

                    // walking all tables
                    foreach (cNxqlTableValidationResult TableResult in PortalResult.TableResults.Values) {
                        // check all columns against table
                        if (!TableResult.IsValid) continue;

                        // Only subtables whose table probe succeeded reach this point. Failed ones
                        // keep their invalid table entry and have no column entries.
                        cDataHistoryConfigSubTable SubTable = TableResult.Table;

                        // is this subtable an NXQL subtable?
                        if (!(SubTable.Template is cDataHistoryConfigQueryTemplateNxql QueryTemplate)) continue;

                        // walking table columns
                        cNxqlColumnValidatorColumnTableInfo TableInfo = new cNxqlColumnValidatorColumnTableInfo();
                        // Each remaining column gets its own probe. Non-NXQL columns and
                        // Static-source columns are skipped, as they are not queried through NXQL.
                        foreach (cDataHistoryConfigColumnBase Column in SubTable.Columns.Values) {
                            // only NXQL columns have to be checked
                            if (!cDataHistoryCollectorNxql.IsNxqlColumn(Column)) continue;
                            if (Column is cDataHistoryConfigColumn LocalColumn && LocalColumn.SourceType == eDataHistoryQueryType.Static) continue;

                            // get validation NXQL statement
                            cDataHistoryNxtEngine Engine = Engines[EngineCount];
                            // Same builder call as in the table phase, except the column list
                            // holds only this one column. Each query therefore succeeds or fails
                            // for that column alone.
                            string NXQL = cDataHistoryCollectorNxql.getNxqlStatement(QueryTemplate.Query, SubTable.ParentTable.ParentCluster.InformationClass, null, SubTable.ParentTable.KeyColumns, 0, null, null, new List<cDataHistoryConfigColumnBase> { Column }, SubTable.Name);
                            // int.MaxValue as the expected column count means this direct entry
                            // never triggers the finished message in AddResultColumn.
                            if (string.IsNullOrEmpty(NXQL)) AddResultColumn(Portal, Column, int.MaxValue, false, "", "Could not get valid NXQL query for the table definition.");
                            else {
                                cNxqlColumnValidatorColumnJob Validator = new cNxqlColumnValidatorColumnJob(this, TableInfo, Column, Portal, NXQL);
                                // The job key is "portal|subtable|column". No pre-processing
                                // callback is registered for column jobs.
                                Orchestrator.AddJob(Portal.Name + "|" + SubTable.Name + "|" + Column.Name, Engine.Address, NXQL, Portal.Credential, Validator.PostProcessing, null, Validator.ErrorProcessing, Engine.Port.ToString());
                                EngineCount++;
                                if (EngineCount >= Engines.Count) EngineCount = 0;
                                QueryCount++;
                            }
                        }
                    }
                }
                return QueryCount;
            } catch(Exception E) {
                cLogManager.LogException(E);
               return 0;
            } finally {
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }
        }
        #endregion

        #region executing
        // do the jobs in the background
        // called internaly
        public async Task DoValidationAsync(cF4sdWebRequestInfo requestInfo, int LogDeep, System.Threading.CancellationToken Token) {
            // Returns when the collector, the infrastructure config, the Nexthink section or the
            // portal map is null, or when there are no portals. In those cases the lifted
            // comparison null > 0 is false.
            if (!(Collector?.InfrastructureConfig?.Nexthink?.Portals?.Count > 0)) return;

            // first check the NXQL subtables
            int QueryCount = SetNxqlJobsTables();
            if (QueryCount > 0) await Orchestrator.ProcessAsync(Token);

            // then all the columns of those tables
            QueryCount = SetNxqlJobsColumns();
            // The same orchestrator is reused. A second ProcessAsync call runs the newly added
            // column jobs.
            if (QueryCount > 0) await Orchestrator.ProcessAsync(Token);

            // saving the result
            await ValidationResults.UpdateToSqlAsync(Collector, requestInfo, LogDeep + 1, Token);
        }
        #endregion

        #region based validation results
        /// <summary>
        /// Creates the portal entry on first use, then adds the subtable entry only if none exists
        /// yet. A later call for the same portal and subtable name is silently ignored, so the
        /// first recorded outcome wins.
        /// </summary>
        public void AddResultTable(cDataHistoryNxtPortal Portal, cDataHistoryConfigSubTable Table, bool IsValid, string NXQL, string Message) {
            lock (ValidationResults) {
                if (!ValidationResults.TryGetValue(Portal.Name, out cNxqlPortalValidationResult PortalResult)) {
                    PortalResult = new cNxqlPortalValidationResult { Portal = Portal };
                    ValidationResults.Add(Portal.Name, PortalResult);
                }
                if (!PortalResult.TableResults.TryGetValue(Table.Name, out cNxqlTableValidationResult TableResult)) {
                    TableResult = new cNxqlTableValidationResult {
                        Table = Table,
                        IsValid = IsValid,
                        ErrorMessage = Message,
                        NXQL = NXQL
                    };
                    PortalResult.TableResults.Add(Table.Name, TableResult);
                }
            }
        }
        /// <summary>
        /// Records or replaces one column result. Nothing is stored unless the portal entry and the
        /// subtable entry (looked up by the column's parent table name) already exist from the
        /// table phase.
        /// </summary>
        public void AddResultColumn(cDataHistoryNxtPortal Portal, cDataHistoryConfigColumnBase Column, int columnCount, bool IsValid, string NXQL, string Message) {
            lock (ValidationResults) {
                if (!ValidationResults.TryGetValue(Portal.Name, out cNxqlPortalValidationResult PortalResult)) return;
                if (!PortalResult.TableResults.TryGetValue(Column.ParentTable?.Name, out cNxqlTableValidationResult TableResult)) return;
                TableResult.ColumnResults[Column.Name] = new cNxqlColumnValidationResult {
                    Column = Column,
                    IsValid = IsValid,
                    ErrorMessage = Message,
                    NXQL = NXQL
                };
                // Failures are reported to the UI at Info level, prefixed with "Error".
                if(!IsValid) Collector?.DoProcessUiMessage(0, "Error : column validation of '"+Column.ParentTable.Name+"/"+Column.Name+"' on portal '"+Portal.Name+"' failed.", LogLevels.Info);
                // The finished message fires when the number of stored column results equals the
                // expected count. For example, with 3 column jobs, ColCount is 3, and the third
                // successful PostProcessing that brings the dictionary to 3 entries announces
                // completion. Calls passing int.MaxValue never match.
                if (TableResult.ColumnResults.Count == columnCount) Collector?.DoProcessUiMessage(0, "Column validation of NXQL table '" + Column.ParentTable.Name + "' on portal '" + Portal.Name + "' finished.", LogLevels.Info);
            }
        }
        #endregion
    }
    // class doing common table validtation checks
    // this checks the subtables matches the nxql result
    public class cNxqlColumnValidatorTableJob {
        public readonly cNxqlColumnValidator Validator;
        public readonly cDataHistoryConfigSubTable Table;
        public readonly cDataHistoryNxtPortal Portal;
        public readonly string NXQL;

        #region constructor
        public cNxqlColumnValidatorTableJob(cNxqlColumnValidator Validator, cDataHistoryConfigSubTable Table, cDataHistoryNxtPortal Portal, string NXQL) {
            this.Validator = Validator;
            this.Table = Table;
            this.Portal = Portal;
            this.NXQL = NXQL;
        }
        #endregion

        /// <summary>
        /// No preparation is needed before the table query. The callback exists so that the
        /// orchestrator has a pre-processing delegate to call.
        /// </summary>
        public async Task PreProcessing(string Content, System.Threading.CancellationToken Token) {
            await Task.CompletedTask;
        }
        /// <summary>
        /// Called with the query response. Any non-empty content counts as a valid subtable, and
        /// empty content records the failure text.
        /// </summary>
        public async Task PostProcessing (string Content, System.Threading.CancellationToken Token) {
            // is the sql table valid?
            // -> simple check: we got a result ;-)
            bool Valid = !string.IsNullOrEmpty(Content);
            // Records the statement used along with the outcome. The error message stays null on
            // success.
            Validator.AddResultTable(Portal, Table, Valid, NXQL, Valid ? null : "empty result returned.");
            if (Valid) Validator.Collector?.DoProcessUiMessage(0, "Base validation of NXQL table '" + Table.Name + "' on portal '" + Portal.Name + "' succesfull.", LogLevels.Info);
            else Validator.Collector?.DoProcessUiMessage(0, "Error: Base validation of NXQL table '" + Table.Name + "' on portal '" + Portal.Name + "' failed.", LogLevels.Info);
            await Task.CompletedTask;
        }
        public async Task ErrorProcessing (string Content, System.Threading.CancellationToken Token) {
            // Orchestrator errors deliver their text in Content, which becomes the stored error
            // message of an invalid table entry.
            Validator.AddResultTable(Portal, Table, false, NXQL, Content);
            Validator.Collector?.DoProcessUiMessage(0, "Error: Base validation of NXQL table '" + Table.Name + "' on portal '" + Portal.Name + "' failed.", LogLevels.Info);
            await Task.CompletedTask;
        }
    }
    // for counting the columns in a table validation
    public class cNxqlColumnValidatorColumnTableInfo {
        /// <summary>
        /// Incremented by every cNxqlColumnValidatorColumnJob built with this object. It is read
        /// later as the expected number of column results for the subtable.
        /// </summary>
        public int ColCount = 0;

        #region constructor
        public cNxqlColumnValidatorColumnTableInfo() { }
        #endregion
    }
    // class validating columns
    public class cNxqlColumnValidatorColumnJob {
        /// <summary>
        /// One instance per column probe. It carries what its callbacks need to file the result
        /// under the right portal, subtable and column.
        /// </summary>
        public readonly cNxqlColumnValidator Validator;
        public readonly cDataHistoryConfigColumnBase TableColumn;
        public readonly cDataHistoryNxtPortal Portal;
        public readonly cNxqlColumnValidatorColumnTableInfo TableInfo;
        public readonly string NXQL;

        #region constructor
        public cNxqlColumnValidatorColumnJob(cNxqlColumnValidator Validator, cNxqlColumnValidatorColumnTableInfo TableInfo, cDataHistoryConfigColumnBase TableColumn, cDataHistoryNxtPortal Portal, string NXQL) {
            this.Validator = Validator;
            this.TableInfo = TableInfo;
            // The increment happens at construction, during preparation. Since ProcessAsync runs
            // only after preparation, every callback sees the final count for its subtable.
            TableInfo.ColCount++;
            this.TableColumn = TableColumn;
            this.Portal = Portal;
            this.NXQL = NXQL;
        }
        #endregion

        /// <summary>
        /// Any non-empty response marks the column valid. It passes the shared count so that the
        /// last arriving result can announce the end of validation for its subtable.
        /// </summary>
        public async Task PostProcessing (string Content, System.Threading.CancellationToken Token) {
            bool Valid = !string.IsNullOrEmpty(Content);
            // is the column valid?
            // -> simple check: we got a result ;-)
            Validator.AddResultColumn(Portal, TableColumn, TableInfo.ColCount, Valid, NXQL, Valid ? null : "empty result returned.");
            await Task.CompletedTask;
        }
        public async Task ErrorProcessing(string Content, System.Threading.CancellationToken Token) {
            // Errors are stored as invalid with the error text. int.MaxValue keeps this call from
            // raising the finished message.
            Validator.AddResultColumn(Portal, TableColumn, int.MaxValue, false, NXQL, Content);
            await Task.CompletedTask;
        }
    }

    // class containing the validation result
    public class cNxqlColumnsValidationResult : Dictionary<string/*instance*/, cNxqlPortalValidationResult> {
        /// <summary>
        /// Rebuilds the tree from the current configuration, with every entry invalid, then sets
        /// column flags from stored rows. Returns false if the named query is unknown, the database
        /// cannot be opened or the reader is null, and true otherwise, including when reading
        /// failed and was logged.
        /// </summary>
        public async Task<bool> LoadFromSqlAsync(cDataHistoryCollector Collector, System.Threading.CancellationToken Token, cF4sdWebRequestInfo requestInfo, int LogDeep) {
            System.Reflection.MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug) {
                CM = System.Reflection.MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            if (cPerformanceLogger.IsActive && requestInfo != null) {
                if (CM == null) CM = System.Reflection.MethodBase.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created);
            }
            DateTime _startTime = DateTime.UtcNow;
            try {
                // query to use:
                if (!DataHistorySqlHelper.GetWellKnownSqlStatement("LoadColumnsValidationResult", out cDbQuery Query)) return false;
                // reinitialize the result:
                Clear();
                // analysis all instances and there subtables
                foreach (cDataHistoryNxtPortal Portal in Collector.InfrastructureConfig.Nexthink.Portals.Values) {
                    // add instance to validation result
                    string Instance = Portal.Name;
                    // The tree is rebuilt from configuration rather than from the database, so
                    // stored rows for portals, subtables or columns no longer configured are
                    // ignored.
                    cNxqlPortalValidationResult InstanceResult = new cNxqlPortalValidationResult();
                    // The indexer assigns rather than adds, so a repeated portal name replaces the
                    // earlier entry instead of throwing.
                    this[Instance] = InstanceResult;

                    // walking all cluster NXQL tables
                    foreach (cDataHistoryConfigTable Table in Collector.ClusterConfig.Tables.Values) {
                        if (Table.ParentCluster.Origin != enumDataHistoryOrigin.NexthinkNxql) continue;

                        // walk all subtables
                        foreach (cDataHistoryConfigSubTable SubTable in Table.SubTables.Values) {
                            // add subtable to validation result
                            string SubTableName = SubTable.Name;
                            // Every NXQL subtable gets an entry, regardless of key-column checks.
                            // Its IsValid starts false until the columns are evaluated below.
                            cNxqlTableValidationResult SubTableResult = new cNxqlTableValidationResult { Table = SubTable };
                            InstanceResult.TableResults[SubTableName] = SubTableResult;

                            // walking all columns of the table
                            foreach (cDataHistoryConfigColumnBase Column in SubTable.Columns.Values) {
                                // is this a computation column?
                                // those columns are not validated
                                if (Column is cDataHistoryConfigColumnComputation) continue;

                                // add column to the subtable validation result:
                                cNxqlColumnValidationResult ColumnResult = new cNxqlColumnValidationResult { Column = Column };
                                // Computation columns have no entry, so any stored row for them
                                // finds no match and is dropped.
                                SubTableResult.ColumnResults[Column.Name] = ColumnResult;
                            }
                        }
                    }
                }

                // set up parameters for query
                Dictionary<string, object> Params = new Dictionary<string, object> { { "Connector", "NXQL" } };

                // load validation result from sql
                int sqlerror = 0;
                // Start time for the optional SQL timing log in the finally block. It is separate
                // from the method-wide performance start time.
                DateTime sqlStartTime = DateTime.UtcNow;
                try {
                    // Opened without transactions, since it is only used for reading here.
                    using (cDbConnection Conn = new cDbConnection(Collector.mainDbConnection, allowTransactions:false)) {
                        if (!Conn.IsOpen) {
                            cLogManager.LogEntry("Could not open main sql database '" + Collector.mainDbConnection.Database + "', aborting saving NXQL column validation result", LogLevels.Error);
                            return false;
                        }

                        // get query result
                        using (System.Data.Common.DbDataReader Reader = await DataHistorySqlHelper.GetTableResultAsync(Conn, Query, Params, System.Threading.CancellationToken.None, 0)) {
                            // A null reader ends the load with false. The config skeleton built
                            // above stays in place, with everything invalid.
                            if (Reader == null) return false;

                            // read result
                            try {
                                // Expected row layout: instance name, subtable name and column
                                // name as strings, then a validity byte where only 1 means valid.
                                if (Reader.HasRows) {
                                    while (await Reader.ReadAsync()) {
                                        // A per-row try keeps one unreadable row from stopping the
                                        // rest. The faulty row is logged and skipped.
                                        try {
                                            string Instance = Reader.GetString(0);
                                            string SubTableName = Reader.GetString(1);
                                            string ColumnName = Reader.GetString(2);
                                            byte IsValid = Reader.GetByte(3);

                                            // is this instance present?
                                            if (this.TryGetValue(Instance, out cNxqlPortalValidationResult InstanceResult)) {
                                                // is the subtable present?
                                                if (InstanceResult.TableResults.TryGetValue(SubTableName, out cNxqlTableValidationResult TableResult)) {

                                                    // Only columns already in the skeleton take the
                                                    // stored flag. A byte of 0, or any value other than
                                                    // 1, sets false.
                                                    if (TableResult.ColumnResults.TryGetValue(ColumnName, out cNxqlColumnValidationResult ColumnResult)) ColumnResult.IsValid = (IsValid == 1);
                                                }
                                            }
                                        } catch(Exception E) {
                                            cLogManager.DefaultLogger.LogException(E);
                                        }
                                    }
                                }
                            } catch (Exception E) {
                                cLogManager.DefaultLogger.LogException(E);
                            }
                        }

                    }
                } catch (Exception E) {
                    // The error's HResult goes into the timing log entry, which stays 0 on
                    // success.
                    sqlerror = E.HResult;
                    cLogManager.LogException(E);
                } finally {
                    // The timing entry is written whether or not the query failed, as long as SQL
                    // logging is enabled.
                    if (DataHistorySqlHelper.LogSql) DataHistorySqlHelper.SaveSqlTimingEntry(Query.Name, sqlStartTime, Params, sqlerror, requestInfo?.requestName);
                }

                // correct table entries
                // tables get "valid" if any of their columns is valid
                foreach (cNxqlPortalValidationResult InstanceResult in this.Values) {
                    // Table validity is derived rather than stored. With columns A false and B
                    // true, IsValid becomes false | false | true = true, and a table with no
                    // column entries stays false.
                    foreach (cNxqlTableValidationResult  TableResult in InstanceResult.TableResults.Values) {
                        TableResult.IsValid = false;
                        // Starting from false and OR-ing each column means one valid column is
                        // enough to make the table valid.
                        foreach (cNxqlColumnValidationResult ColumnResult in TableResult.ColumnResults.Values) TableResult.IsValid |= ColumnResult.IsValid;
                        // if not valid ==> drop the column results
                        if (!TableResult.IsValid) TableResult.ColumnResults.Clear();
                    }
                }

                // Returns true even if the SQL part above failed and was only logged. In that case
                // every table ends up invalid, with its column results cleared.
                return true;
            } catch (Exception E) {
                cLogManager.LogException(E);
                // Errors while building the skeleton return false, and the dictionary may be left
                // partly filled.
                return false;
            } finally {
                if (cPerformanceLogger.IsActive && requestInfo != null) {
                    // Performance logging uses the same condition as at the start, so start and
                    // end entries come in pairs.
                    cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime, null);
                }
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }
        }
        // update result entries to sql
        public async Task UpdateToSqlAsync(cDataHistoryCollector Collector, cF4sdWebRequestInfo requestInfo, int LogDeep, System.Threading.CancellationToken Token) {
            System.Reflection.MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug) {
                CM = System.Reflection.MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            try {
                // A single connection is shared by all upserts of this call.
                using (cDbConnection Conn = new cDbConnection(Collector.mainDbConnection, allowTransactions: false)) {
                    if (!Conn.IsOpen) {
                        cLogManager.LogEntry("Could not open main sql database '" + Collector.mainDbConnection.Database + "', aborting saving NXQL column validation result", LogLevels.Error);
                        return;
                    }

                    // save all columns validation informations
                    foreach (cNxqlPortalValidationResult PortalEntry in this.Values) {
                        foreach (cNxqlTableValidationResult SubtableEntry in PortalEntry.TableResults.Values) {
                            // For an invalid subtable every configured column is written as
                            // invalid, including columns that never got a result entry.
                            if (!SubtableEntry.IsValid) {                               
                                // NXQL table not valid -> this the column is invalid
                                foreach (cDataHistoryConfigColumnBase ColumnEntry in SubtableEntry.Table.Columns.Values)
                                    await SaveEntryAsync(Conn, PortalEntry.Portal.Name, ColumnEntry, false, requestInfo, LogDeep + 1, Token);
                            } else {
                                // otherwise save each entry
                                foreach (cNxqlColumnValidationResult ColumnEntry in SubtableEntry.ColumnResults.Values)
                                    await SaveEntryAsync(Conn, PortalEntry.Portal.Name, ColumnEntry.Column, ColumnEntry.IsValid, requestInfo, LogDeep + 1, Token);
                            }

                        }
                    }
                }
            } catch (Exception E) {
                cLogManager.LogException(E);
            } finally {
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }
        }
        /// <summary>
        /// Upserts one validity row. Connector, instance, subtable and column form the key, so
        /// running the validation again updates existing rows instead of duplicating them.
        /// </summary>
        private async Task SaveEntryAsync(cDbConnection Conn, string Portal, cDataHistoryConfigColumnBase Column, bool IsValid, cF4sdWebRequestInfo requestInfo, int LogDeep, System.Threading.CancellationToken Token) {
            try {
                // set params
                Dictionary<string, object> Params = new Dictionary<string, object> {
                    { "Connector", "NXQL" },
                    { "Instance", Portal },
                    { "SubTable", Column.ParentTable.Name },
                    { "Column", Column.Name },
                    { "isValid", IsValid }
                };
                // The target table "main-column-validation" and the key column list define the
                // match used for update-or-insert.
                await DataHistorySqlHelper.DoUpdateOrInsertAsync(Conn, "main-column-validation", Params, new List<string> { "Connector", "Instance", "SubTable", "Column" }, requestInfo, LogDeep + 1, Token);
            } catch (Exception E) {
                // Exceptions are caught per row, so one failed write does not stop the remaining
                // columns.
                cLogManager.LogException(E);
            }
        }
    }
    // class containing portal validation informations
    public class cNxqlPortalValidationResult {
        /// <summary>
        /// Set by AddResultTable when the validator creates the entry. UpdateToSqlAsync reads its
        /// name for each row it writes.
        /// </summary>
        public cDataHistoryNxtPortal Portal;
        /// <summary>
        /// Keyed by subtable name, so two subtables with the same name on one portal share one
        /// entry.
        /// </summary>
        public Dictionary <string/*table*/, cNxqlTableValidationResult> TableResults = new Dictionary<string, cNxqlTableValidationResult>();
    }

    // class containing subtable validation informations
    public class cNxqlTableValidationResult {
        public cDataHistoryConfigSubTable Table;
        /// <summary>
        /// Set by the table probe in the validator. When loaded from SQL, it is derived from the
        /// column flags instead.
        /// </summary>
        public bool IsValid;
        /// <summary>
        /// Holds the first failure text recorded for the subtable, or null when the probe
        /// succeeded.
        /// </summary>
        public string ErrorMessage;
        public string NXQL;     // validation NXQL
        /// <summary>
        /// Filled only by column jobs (or by the SQL loader), and cleared by the loader when the
        /// table turns out invalid.
        /// </summary>
        public Dictionary<string/*column name*/, cNxqlColumnValidationResult> ColumnResults = new Dictionary<string, cNxqlColumnValidationResult>();
    }

    // class containing column validation informations
    public class cNxqlColumnValidationResult {
        public cDataHistoryConfigColumnBase Column;
        /// <summary>
        /// True only when the single-column probe returned content, or when the stored byte was 1.
        /// </summary>
        public bool IsValid;
        /// <summary>
        /// Empty when statement building failed and no query was run.
        /// </summary>
        public string NXQL;     // validation NXQL
        public string ErrorMessage;
    }
}
