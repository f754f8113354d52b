/*
 * Scans the configured Citrix systems for users and exposes virtual-session relations for search
 * results. DoScanAsync first checks the scan timing, which GetScanTimeInfoAsync reads under the
 * "CitrixScan" key, unless Always is set. It then calls DoCitrixScanAsync, which runs
 * DoCitrixScanSystemAsync for each cached connection, one after another or in parallel. Each
 * system scan opens its own main-database connection and feeds a UserScanProcessor into the
 * monitor's user scan. The static helpers convert, aggregate and place raw values into health-card
 * tables.
 */
using LORDALIX.FASD.Base;
using LORDALIX.FASD.Communication.Citrix;
using LORDALIX.HTTP;
using LORDALIX.Logging;
using LORDALIX.XML;
using SysaRo.DataSources;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace LORDALIX.DataHistoryProvider.Base.Modules.Citrix
{
    public partial class cDataHistoryCollectorCitrix : cDataHistoryCollectorModule, ISearchResultRelationProvider
    {
        /// <summary>
        /// Debug code to retrieve Citrix User Sessions
        /// </summary>
        public async Task<bool> GetCitrixSessionsAsync()
        {
            // CM is only set when debug logging is on, and the finally block writes the end entry
            // only when CM is set.
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = System.Reflection.MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            try
            {
                // The session-list URL template is filled with the user paging constant before any
                // tenant is contacted, so every tenant gets the same request.
                String strUrl = String.Format(constCitrixSessionList, constCitrixUserPaging);

                List<cDataHistoryCitrixSystem> systems = Collector.InfrastructureConfig.Citrix.Systems;
                // A missing system list is reported as a warning and ends the probe with false.
                if (systems == null)
                {
                    Collector.DoProcessUiMessage(2, " Could not logon to tenant - Tenant is null", LogLevels.Warning);
                    return false;
                }
                foreach (var _system in systems)
                {
                    // Only cloud tenants are probed; other system types in the list are passed
                    // over without a message.
                    if (_system is cDataHistoryCitrixCloudTenant Tenant)
                    {
                        // The second argument asks for the tenant's connection; a null result is
                        // logged and the loop moves on to the next tenant.
                        cCitrixCommunicationSystem CitrixConn = await GetCitrixCommunicationForSystemAsync(Tenant.TenantID, true);
                        if (CitrixConn == null)
                        {
                            Collector.DoProcessUiMessage(2, "error: could not logon to tenat " + Tenant.Domain, LogLevels.Error);
                            continue;
                        }

                         cCitrixApiResultBase Result = await CitrixConn.Monitor.Request.RequestAsync(strUrl, eHttpMethod.get);
                        // The method returns true for the first tenant whose response body is a
                        // JSON object, so later tenants are not queried; a null or non-object
                        // result falls through to the next tenant.
                        if (Result != null && Result.Result is JObject _props)
                        {
                            Collector.DoProcessUiMessage(3, string.Format("  properties of selected '{0}' with {1} properties could be read.", _props, _props.Count), LogLevels.Info);
                            return true;
                        }
                    }
                }
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }
            finally
            {
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }
            return false;
        }

        #region Scanning Logic

        /// <summary>
        /// Returns true only when the scan ran, or was skipped because no systems are configured,
        /// and the last scan time was stored. Every early exit and every exception yields false.
        /// Rescan and EnhancedDebug are not read here.
        /// </summary>
        public override async Task<bool> DoScanAsync(bool Always, bool Rescan, cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token, bool EnhancedDebug = false)
        {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = System.Reflection.MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            // Performance logging needs the method handle as well, so CM is fetched here even when
            // debug logging left it null.
            if (cPerformanceLogger.IsActive && requestInfo != null)
            {
                if (CM == null) CM = System.Reflection.MethodBase.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created);
            }
            // The start time is taken before the try block so the finally block can report the
            // elapsed time on every exit path.
            DateTime _startTime = DateTime.UtcNow;
            try
            {
                // Always skips the timing check completely and forces a scan.
                if (!Always)
                {
                    // get information about scan timings
                    cScanTimeInfo scanInfo = await Collector.CitrixCollector.GetScanTimeInfoAsync(requestInfo, LogDeep + 1, Token);
                    if (scanInfo == null)
                    {
                        Collector.DoProcessUiMessage(0, "could not get valid scan times info for Citrix connector", LogLevels.Info);
                        return false;
                    }

                    if (!scanInfo.NextScan.HasValue)
                    {
                        Collector.DoProcessUiMessage(0, "not valid next scan time info for Citrix connector", LogLevels.Info);
                        return false;
                    }

                    DateTime nextScan = scanInfo.NextScan.Value;
                    DateTime lastScan = scanInfo.LastScan;

                    // A scan is due only while the last scan is older than the next planned one.
                    // For example, lastScan 10:00 and nextScan 09:00 means nothing to do, while
                    // lastScan 08:00 and nextScan 09:00 goes on to scan.
                    if (lastScan >= nextScan)
                    {
                        Collector.DoProcessUiMessage(0, String.Format("currently no scan needed for Citrix connector, lastScan={0} (UTC), nextScan={1} (UTC)", scanInfo.LastScan, scanInfo.NextScan), LogLevels.Info);
                        return false;
                    }
                }
                Collector.DoProcessUiMessage(0, "", LogLevels.Info);
                // With no Citrix systems configured the scan step is skipped but the last scan
                // time is still written, so timing moves forward anyway.
                if (Collector.InfrastructureConfig.Citrix.Systems != null && !await DoCitrixScanAsync(requestInfo, LogDeep + 1, Token)) return false;

                // This key must match the one GetScanTimeInfoAsync reads, or the timing check
                // above never sees the stored scan.
                await Collector.SetLastScanTime("CitrixScan", DateTime.UtcNow, requestInfo, LogDeep + 1, Token);
                return true;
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
        /// Returns true when the monitor's user scan reports a count of zero or more. A missing SQL
        /// statement, a database that will not open, a negative count or any exception gives false.
        /// </summary>
        public async Task<bool> DoCitrixScanSystemAsync(cCitrixCommunicationSystem CitrixSystem, cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken token)
        {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = System.Reflection.MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            try
            {
                try
                {
                    // Both well-known statements are looked up by name before anything is scanned;
                    // if either is missing the system is not scanned at all.
                    if (!DataHistorySqlHelper.GetWellKnownSqlStatement("GetUserBySidOrUpn", out cDbQuery QueryGetUser)) return false;
                    if (!DataHistorySqlHelper.GetWellKnownSqlStatement("UpdateForeignUsernfo", out cDbQuery InsertUpdateUser)) return false;

                    try
                    {
                        Collector.DoProcessUiMessage(LogDeep, "Start scanning Citrix system: " + CitrixSystem.Name, LogLevels.Info);
                        // Each system scan owns its own connection, which lets parallel scans in
                        // DoCitrixScanAsync run without sharing one.
                        using (var Conn = new cDbConnection(Collector.mainDbConnection))
                        {
                            if (!Conn.IsOpen)
                            {
                                cLogManager.LogEntry("Could not open main sql database '" + Collector.mainDbConnection.Database + "', aborting scan...'", LogLevels.Error);
                                return false;
                            }

                            // The processor gets the site id, the open connection and both
                            // queries, so every user entry it receives can be looked up and
                            // inserted or updated during the scan.
                            UserScanProcessor _processor = new UserScanProcessor(Collector, CitrixSystem.CVAD.CitrixInfo.SiteId, Conn, QueryGetUser, InsertUpdateUser, requestInfo, LogDeep + 1, token);
                            int _n = await CitrixSystem.Monitor.ScanUsersAsync(_processor, token);

                            // Only a successful scan replaces the monitor's user list with the
                            // users the processor collected.
                            if (_n >= 0)
                            {
                                CitrixSystem.Monitor.UserList = _processor.Users;
                                // The summary line is left out when the total count equals the
                                // paging constant.
                                if (_processor.TotalCount != constCitrixUserPaging)
                                    Collector.DoProcessUiMessage(LogDeep + 1, $"{_processor.TotalCount} users scanned, {_processor.UpdatedCount} inserted or updated. ", LogLevels.Info);
                                return true;
                            }
                            return false;
                        }
                    }
                    catch (Exception E)
                    {
                        cLogManager.LogException(E);
                    }
                    finally
                    {
                        // This runs on every exit from the inner try, including the early returns
                        // for missing statements being excluded since they return before it, so a
                        // started scan always reports that it finished.
                        Collector.DoProcessUiMessage(LogDeep, "Scanning Citrix system finished: " + CitrixSystem.Name, LogLevels.Info);
                    }
                }
                catch (Exception E)
                {
                    cLogManager.LogException(E);
                }
                return false;
            }
            finally
            {
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }
        }

        /// <summary>
        /// Succeeds only if every system scan returns true. Cancellation after validation, a false
        /// from any system, or an exception from any of them, including one surfaced by
        /// Task.WhenAll, gives false.
        /// </summary>
        public async Task<bool> DoCitrixScanAsync(cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken token)
        {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = System.Reflection.MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }

            try
            {
                // The setting is read once, so all systems in this run use the same mode even if
                // it changes mid-scan.
                bool _doSequential = DoScanSequential;

                // Connections are validated before the loop because the loop only walks the cached
                // connections that remain after validation.
                await ValidateConnectionsAsync(token);
                if(token.IsCancellationRequested) return false;

                bool scanErrors = false;
                List<Task<bool>> lstTasks = new List<Task<bool>>();


                // Do scan with all our connectors
                foreach (cCitrixCommunicationSystem _comm in cachedConnections.Values)
                {
                    // In sequential mode a failing system is recorded and the loop goes on, so
                    // later systems are still scanned.
                    if (_doSequential)
                    {
                        bool _res = await DoCitrixScanSystemAsync(_comm, requestInfo, LogDeep + 1, token);
                        if(!_res) scanErrors = true;
                    }
                    else lstTasks.Add(Task.Run(async () =>
                    {
                        return await DoCitrixScanSystemAsync(_comm,
                            requestInfo, LogDeep + 1, token);
                    }));
                }

                // In parallel mode each system runs on the thread pool, and all results are
                // awaited together here before errors are counted.
                if (!_doSequential)
                {
                    foreach (bool _resEntry in await Task.WhenAll(lstTasks))
                        if (!_resEntry)
                            scanErrors = true;
                }

                return !scanErrors;
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }
            finally
            {
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }
            return false;
        }

        private partial class ScanSessionEntryProcessor : cCitrixCommunicationMonitor.ScanEntryProcessor
        {
            /// <summary>
            /// Holds the monitor and the user and instance identity for one session scan; the
            /// relations found are gathered in sessionResult.
            /// </summary>
            private cCitrixCommunicationMonitor _comm;
            private Guid userId;
            private Guid instanceId;
            private string instanceName;
            private int citrixUserId;

            public readonly List<cF4sdApiSearchResultRelation> sessionResult = new List<cF4sdApiSearchResultRelation>();
            public ScanSessionEntryProcessor(cCitrixCommunicationMonitor _comm, Guid userId, Guid instanceId, string instandName, int citrixUserId)
            {
                this._comm = _comm;
                this.citrixUserId = citrixUserId;

                this.userId = userId;
                this.instanceId = instanceId;
                this.instanceName = instandName;
            }
        }

        /// <summary>
        /// A static lookup from a combined key string to a replacement value; it is shared by every
        /// instance of the class.
        /// </summary>
        public static Dictionary<string, string> UserTestReplacement = new Dictionary<string, string>()
        {
            { $"07ac970e-8bde-454e-b14d-9c7f58cf8a8d:demouser@f4sd.dev", "jane.doe@company.example" }
        };


        #endregion

        #region Base Software Options

        /// <summary>
        /// Uses the Citrix scan-timing settings and the same "CitrixScan" key that DoScanAsync
        /// writes after a scan.
        /// </summary>
        public override async Task<cScanTimeInfo> GetScanTimeInfoAsync(cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token)
        {
            return await GetScanTimeInfoAsync(Collector.InfrastructureConfig.Citrix.ScanTiming, "CitrixScan", requestInfo, LogDeep, Token);
        }

        #endregion

        #region ISearchResultRelationProvider Members

        /// <summary>
        /// Only virtual sessions are offered as relations by this provider.
        /// </summary>
        public HashSet<enumFasdInformationClass> GetSupportedInformationClasses()
        {
            return new HashSet<enumFasdInformationClass>()
            {
                enumFasdInformationClass.VirtualSession
            };
        }

        #endregion

        #region ISearchResultRelationProvider Members

        /// <summary>
        /// The information class is not used to filter anything; the relations come from
        /// GetUserSessionsAsync for the given ids and age. Any exception is logged and null is
        /// returned instead of an empty result.
        /// </summary>
        public async Task<cF4sdStagedSearchResultRelations> GetRelationsAsync(IEnumerable<cF4sdConnectorIds> ids, enumFasdInformationClass informationClass, int age, CancellationToken token = default)
        {
            try
            {
                List<cF4sdApiSearchResultRelation> relations = await GetUserSessionsAsync(ids, age, token, null);


                return new cF4sdStagedSearchResultRelations()
                {
                    Relations = relations
                };
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex);
            }

            return null;
        }





        #endregion

        private object GetAggregationValue(IEnumerable<object> objVal, eDataHistoryAggregationType AggregationType, enumFasdValueType ValueType)
        {
            // Only INT and BIGINT columns are aggregated; every other value type returns null
            // no matter which aggregation is asked for.
            if (ValueType != enumFasdValueType.INT && ValueType != enumFasdValueType.BIGINT)
                return null;

            switch (AggregationType)
            {
                case eDataHistoryAggregationType.average:
                    // Nulls and database nulls are dropped first; DefaultIfEmpty makes an all-null
                    // or empty input yield 0.0 instead of throwing, so {null, null} averages to 0
                    // and {2, null, 4} averages to 3.
                    return objVal.Where(v => v != null && v != DBNull.Value).Select(v => Convert.ToDouble(v)).DefaultIfEmpty().Average();

                // Like average, nulls and database nulls are dropped, so {2, null, 4} sums to 6
                // and an empty input sums to 0.
                case eDataHistoryAggregationType.sum:
                    return objVal.Where(v => v != null && v != DBNull.Value).Select(v => Convert.ToDouble(v)).DefaultIfEmpty().Sum();

                // Unlike average and sum, max and min count a database null as 0. For example, {5,
                // DBNull} gives max 5 and min 0. An input that is empty after dropping nulls gives
                // 0.
                case eDataHistoryAggregationType.max:
                    return objVal.Where(v => v != null).Select(v => v == DBNull.Value ? 0 : Convert.ToDouble(v)).DefaultIfEmpty().Max();

                case eDataHistoryAggregationType.min:
                    return objVal.Where(v => v != null).Select(v => v == DBNull.Value ? 0 : Convert.ToDouble(v)).DefaultIfEmpty().Min();
            }
            return null;
        }

        /// <summary>
        /// Converts a raw value to the type expected for the given value type. A null input, an
        /// unparsable date or any exception during conversion gives null.
        /// </summary>
        private object ConvertToF4sdType(object objVal, enumFasdValueType ValueType)
        {
            try
            {
                if (objVal != null)
                {
                    switch (ValueType)
                    {
                        // BIGINT has no case of its own, so it falls through to the default and is
                        // returned as a string.
                        case enumFasdValueType.INT: return cF4SDHealthCardRawData.GetInteger(objVal);
                        case enumFasdValueType.GUID: return cXmlParser.GetGuidFromString(objVal.ToString());
                        // Booleans accept a bool, an int (any non-zero value is true), or a string
                        // that parses as a boolean or equals "1". Anything else is false.
                        case enumFasdValueType.BOOLEAN:
                            {
                                if (objVal == null)
                                    return false;

                                if (objVal is bool)
                                    return (bool)objVal;
                                if (objVal is int)
                                    return (int)objVal != 0;
                                if (objVal is string)
                                {
                                    if (Boolean.TryParse((string)objVal, out Boolean result))
                                        return result;
                                    else
                                        return ((string)objVal) == "1";
                                }
                                return false;
                            }
                        // Dates are taken as they are or parsed from their string form, and
                        // DateTime.MinValue is turned into null so it is not shown as a real date.
                        case enumFasdValueType.DATETIME:
                            {
                                DateTime? d = null;
                                if (objVal is DateTime)
                                {
                                    d = (DateTime)objVal;
                                }
                                else
                                {
                                    if (DateTime.TryParse(objVal.ToString(), out DateTime result))
                                        d = result;
                                }
                                if (d.HasValue)
                                {
                                    if (d.Value == DateTime.MinValue)
                                        d = null;
                                }
                                return d;
                            }
                        // Every other value type, GUID-free and non-numeric, is returned as its
                        // string form.
                        default: return objVal.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex);
            }
            return null;
        }
        /// <summary>
        /// Adds the value to the end of the named column's list, creating the column with this
        /// single value when it is not there yet.
        /// </summary>
        internal static void AddValueToColumn(cF4SDHealthCardRawData.cHealthCardTable table, string columnName, object value)
        {
            if (table.Columns.TryGetValue(columnName, out cF4SDHealthCardRawData.cHealthCardTableColumn Column))
                Column.Values.Add(value);
            else
                table.Columns.Add(columnName, new cF4SDHealthCardRawData.cHealthCardTableColumn(table)
                {
                    ColumnName = columnName,
                    Values = new List<object>() { value }
                });
        }
        /// <summary>
        /// Puts a value of the column into the details table rows of the given day (Values is keyed
        /// by the days back from today): into the first row of that day without a value for the
        /// column, else into a new row. A new column widens the rows already there.
        /// </summary>
        internal static void AddProperty(cF4SDHealthCardRawData.cHealthCardDetailsTable table, string columnName, object value, DateTime day)
        {
            // Missing column and value collections are created first, so a fresh table can take
            // its first property without setup.
            table.Columns ??= new List<string>();
            table.Values ??= new Dictionary<int, List<object[]>>();
            int col = table.Columns.IndexOf(columnName);
            if (col < 0)
            {
                table.Columns.Add(columnName);
                col = table.Columns.Count - 1;
                // Every existing row in every day is widened to the new column count; without
                // this, the index lookup below would read past the end of older rows.
                foreach (var dayRows in table.Values.Values)
                    for (int i = 0; i < dayRows.Count; i++)
                    {
                        var row = dayRows[i];
                        Array.Resize(ref row, table.Columns.Count);
                        dayRows[i] = row;
                    }
            }
            // The day index is the number of days from today's local date back to the given day,
            // so today is 0 and yesterday is 1.
            int dayIndex = (DateTime.Now.Date - day.Date).Days;
            if (!table.Values.TryGetValue(dayIndex, out var rows)) table.Values[dayIndex] = rows = new List<object[]>();
            // Example: the rows for day 0 are [x, null] and a value v is added for column 1. It
            // fills that row to give [x, v]. A second value w for the same column finds no row
            // with an empty slot and gets a new row [null, w].
            object[] target = rows.FirstOrDefault(r => r[col] == null);
            if (target == null) rows.Add(target = new object[table.Columns.Count]);
            target[col] = value;
        }
        /// <summary>
        /// Behaves exactly like AddValueToColumn: the value is added to the end of an existing
        /// column, or a new column is started with it.
        /// </summary>
        internal static void AppendValueToColumn(cF4SDHealthCardRawData.cHealthCardTable table, string columnName, object value)
        {
            if (table.Columns.TryGetValue(columnName, out cF4SDHealthCardRawData.cHealthCardTableColumn Column))
                Column.Values.Add(value);
            else
                table.Columns.Add(columnName, new cF4SDHealthCardRawData.cHealthCardTableColumn(table)
                {
                    ColumnName = columnName,
                    Values = new List<object>() { value }
                });
        }
    }
}
