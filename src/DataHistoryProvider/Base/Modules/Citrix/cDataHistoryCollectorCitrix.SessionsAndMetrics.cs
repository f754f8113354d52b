/*
 * Fetches Citrix session data for the data history collector: lists of a user's sessions, scanned
 * through a site monitor, and session or connection-state metrics turned into health-card tables.
 * The session-list methods find a cached connection by site id and let a ScanSessionEntryProcessor
 * collect relations into its sessionResult. They then scale UsingLevel so that the largest value
 * becomes 1. The metric methods look up a configured table, get the tenant's communication system
 * with NoCache, request a URL built from a format constant, and turn the JSON into per-day column
 * values, aggregating where the column names an aggregation type. Each method logs and swallows
 * exceptions and then returns null.
 */
using SysaRo.DataSources;
using LORDALIX.Logging;
using LORDALIX.FASD.Base;
using LORDALIX.FASD.Communication.Citrix;
using LORDALIX.HTTP;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using static LORDALIX.FASD.Base.cF4SDHealthCardRawData;

namespace LORDALIX.DataHistoryProvider.Base.Modules.Citrix
{
    public partial class cDataHistoryCollectorCitrix : cDataHistoryCollectorModule, ISearchResultRelationProvider
    {
        /// <summary>
        /// Returns the sessions of one foreign user on the site named by UserInfo.InstanceID, with
        /// UsingLevel scaled to the range up to 1, or null when the ids do not parse, the site has
        /// no cached connection, or the scan throws.
        /// </summary>
        public async Task<List<cF4sdApiSearchResultRelation>> GetUserSessionsForSystemAsync(cDataHistoryCollector.cForeignUserInfoEntry UserInfo, int age, CancellationToken Token, cF4sdWebRequestInfo requestInfo)
        {
            // CM is only set when debug logging is on, so the finally block logs a method end only
            // when a begin was logged.
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            try
            {
                Guid _SiteId;

                // InstanceID must hold the site GUID and ForeignID the numeric Citrix user id; if
                // either fails to parse, null is returned without any log entry.
                if (!Guid.TryParse(UserInfo.InstanceID, out _SiteId)) return null;
                if (!int.TryParse(UserInfo.ForeignID, out int _CitrixId)) return null;

                cCitrixCommunicationSystem _comm;

                // Only sites with a cached connection can be scanned; an unknown site gives null
                // rather than an empty list.
                if (!cachedConnections.TryGetValue(_SiteId, out _comm)) return null;

                ScanSessionEntryProcessor scanProcessor = new ScanSessionEntryProcessor(_comm.Monitor, UserInfo.MainID, _SiteId, _comm.Name, _CitrixId);
                // The scan must complete before sessionResult is read, because the scaling below
                // needs the full list to find the maximum.
                await _comm.Monitor.ScanSessionsAsync(scanProcessor, -age, Token);

                // UsingLevel is scaled against the largest value: levels 30, 60 and 120 become
                // 0.25, 0.5 and 1.0. The maximum starts at 0, so when every level is 0 or less the
                // guard leaves the values as they are and no division by zero happens.
                double _maxDuration = 0;
                foreach (var _entry in scanProcessor.sessionResult) _maxDuration = Math.Max(_maxDuration, _entry.UsingLevel);
                if (_maxDuration > 0)
                {
                    foreach (var _entry in scanProcessor.sessionResult) _entry.UsingLevel = _entry.UsingLevel / _maxDuration;
                }

                // An empty list is returned as is when the scan found no sessions.
                return scanProcessor.sessionResult;
            }
            catch (System.Exception E) { cLogManager.LogException(E); }
            finally
            {
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }
            return null;
        }

        /// <summary>
        /// Searches every cached connection for the first user whose Citrix id and site match a
        /// Citrix foreign id of the ids, and returns the sessions found on that site. Later ids and connections are not searched once a match
        /// has been scanned. Returns null when nothing matches or the scan throws.
        /// </summary>
        public async Task<List<cF4sdApiSearchResultRelation>> GetUserSessionsAsync(IEnumerable<cF4sdConnectorIds> UserIds, int age, CancellationToken Token, cF4sdWebRequestInfo requestInfo)
        {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }

            try
            {
                foreach (var userId in UserIds)
                {
                    int _CitrixId;
                    // Ids that have no citrixUserId, or whose value is not an integer, are
                    // skipped.
                    if (!int.TryParse(userId.citrixUserId?.ToString(), out _CitrixId)) continue;

                    // The user lists of every cached connection are searched, because the same
                    // numeric user id can appear on several sites.
                    foreach (var _anyConnection in cachedConnections.Values)
                    {
                        foreach (var _anyUserInfo in _anyConnection.Monitor.UserList)
                        {
                            if (_anyUserInfo.UserId != _CitrixId) continue;
                            // monitor user ids are per site: only the site that the user's Citrix id names
                            if (userId.ForeignUserInfo?.GetValueOrDefault(enumDataHistoryOrigin.Citrix)?.Any(E => E.ForeignID == _CitrixId.ToString() && E.InstanceID == _anyUserInfo.SiteInformation.Id.ToString()) != true) continue;


                            // The scan is tied to the site of the matched monitor user and reports
                            // the connector id userId.Id.
                            ScanSessionEntryProcessor scanProcessor = new ScanSessionEntryProcessor(_anyConnection.Monitor, userId.Id, _anyUserInfo.SiteInformation.Id, _anyConnection.Name, _CitrixId);
                            await _anyConnection.Monitor.ScanSessionsAsync(scanProcessor, -age, Token);

                            // Same scaling as in the single-site method: levels 45 and 90 become
                            // 0.5 and 1.0.
                            double _maxDuration = 0.0;
                            foreach (var _entry in scanProcessor.sessionResult) _maxDuration = Math.Max(_maxDuration, _entry.UsingLevel);
                            if (_maxDuration > 0)
                            {
                                foreach (var _entry in scanProcessor.sessionResult) _entry.UsingLevel = _entry.UsingLevel / _maxDuration;
                            }

                            // Returning from inside the nested loops ends the whole search, even
                            // when sessionResult is empty.
                            return scanProcessor.sessionResult;
                        }

                    }
                }

            }
            catch (Exception E) { cLogManager.LogException(E); }
            finally
            {
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }
            // Reached when no id matched a monitor user on its own site, or after a logged
            // exception.
            return null;
        }

        /// <summary>
        /// Builds a static session-metrics table for one session. Each configured column gets
        /// values per day, covering today and the MaxAge-1 days before it. Returns null when the
        /// table is not configured, no connection or response is found, or an exception escapes.
        /// </summary>
        private async Task<List<cHealthCardTable>> GetSessionMetricsAsync(Guid Sessionid, string TenantId, cF4sdWebRequestInfo RequestInfo, int MaxAge, int LogDeep, CancellationToken Token)
        {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            // Performance logging needs a MethodBase even when debug logging is off, so CM is
            // filled here as well.
            if (cPerformanceLogger.IsActive && RequestInfo != null)
            {
                if (CM == null) CM = MethodBase.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, CM, RequestInfo.id, RequestInfo.created);
            }
            // _startTime is taken in UTC before any work and is passed to LogPerformanceEnd in the
            // finally block.
            DateTime _startTime = DateTime.UtcNow;
            try
            {
                // Without a configured table named constTableNameSessionMetrics, nothing is
                // requested. The columns of that table decide which values are produced.
                if (!Collector.ClusterConfig.Tables.TryGetValue(constTableNameSessionMetrics, out cDataHistoryConfigTable SessionTableDetails)) return null;

                string strUrl = string.Format(constCitrixSessionMetrics, Sessionid);
                cCitrixCommunicationSystem _citrixCommunication = await GetCitrixCommunicationForSystemAsync(TenantId, NoCache: true);

                if (_citrixCommunication == null) return null;
                var res = await _citrixCommunication.Monitor.Request.RequestListAsync(strUrl);

                // Only the first response in the list is read; a null or empty list logs a warning
                // and returns null.
                if (res?.Count > 0)
                {
                    JObject sessionInfos = res[0].Result;
                    cHealthCardTable retVal = new cHealthCardTable()
                    {
                        Name = constTableNameSessionMetrics,
                        InformationClass = enumFasdInformationClass.VirtualSession,
                        Origin = enumDataHistoryOrigin.Citrix,
                        IsStatic = true,
                        TableType = eDataHistoryTableType.Static
                    };

                    // Normalize SessionMetrics into a list of dictionaries (CollectedDate, MetricName, Value)
                    var dicVals = new List<Dictionary<string, object>>();

                    // Each metric object becomes a dictionary of its properties. JValue tokens are
                    // unwrapped to their .NET value so that CollectedDate can be tested as a
                    // DateTime below; nested objects and arrays stay as JTokens.
                    if (sessionInfos["SessionMetrics"] is JArray metricsObj)
                    {
                        foreach (var prop in metricsObj.OfType<JObject>())
                        {
                            try

                            {
                                var metricDict = new Dictionary<string, object>();

                                foreach (var p in prop.Properties())
                                {
                                    var s = p.Value;
                                    if (s is JValue v)
                                        metricDict[p.Name] = v.Value ?? null;
                                    else
                                        metricDict[p.Name] = p.Value;
                                }

                                // A metric whose conversion throws is logged and left out, and the
                                // remaining metrics are still processed.
                                dicVals.Add(metricDict);
                            }
                            catch (Exception E)
                            {
                                cLogManager.LogEntry($"Error getting session property from citrix", LogLevels.Error);
                                cLogManager.LogException(E);
                            }
                        }
                    }

                    // Precompute lookup by "date (Date part)" <=> metric values for that day
                    var groupedValues = dicVals
                        .Where(v =>
                            v.TryGetValue("CollectedDate", out var cd) && cd is DateTime
                        )
                        .ToLookup(
                            v => ((DateTime)v["CollectedDate"]).Date,
                            v => v
                        );

                    // Day i is i days before the local date, so MaxAge 3 covers today, yesterday
                    // and the day before. With MaxAge 0 or less the table is returned without
                    // values. Metrics whose CollectedDate is missing or not a DateTime never reach
                    // any day.
                    for (int i = 0; i < MaxAge; i++)
                    {
                        var referenceDate = DateTime.Now.AddDays(-i).Date;
                        // valuesOfDay stays null when no metric was collected on referenceDate.
                        var valuesOfDay = groupedValues.FirstOrDefault(v => v.Key == referenceDate);

                        foreach (var colInfo in SessionTableDetails.Columns.Values)
                        {
                            try
                            {
                                // No data for this date -> NoData
                                if (valuesOfDay == null)
                                {
                                    // A day without data still appends a converted null, so the
                                    // column receives an entry for that day.
                                    AddValueToColumn(retVal, colInfo.SourceName, ConvertToF4sdType(null, colInfo.ValueType));
                                    continue;
                                }

                                // Metrics that lack the column's SourceName key, or hold null for
                                // it, are dropped. For example, three metrics of one day with 12,
                                // null and 20 for a column leave 12 and 20 to aggregate.
                                var valuesOfColumn = valuesOfDay
                                    .Select(v => v.TryGetValue(colInfo.SourceName, out var val) ? val : null)
                                    .Where(v => v != null);

                                if (!valuesOfColumn.Any())
                                {
                                    AddValueToColumn(retVal, colInfo.SourceName, ConvertToF4sdType(null, colInfo.ValueType));
                                    continue;
                                }

                                // Apply aggregation if configured on cDataHistoryConfigColumn
                                if (colInfo is cDataHistoryConfigColumn configColumn &&
                                    configColumn.AggregationType != eDataHistoryAggregationType.Unknown)
                                {
                                    // GetAggregationValue reduces the day's values according to
                                    // the column's aggregation type. ConvertToF4sdType then brings
                                    // the result to the column's value type before it is appended.
                                    object aggregatedValue = GetAggregationValue(valuesOfColumn, configColumn.AggregationType, colInfo.ValueType);
                                    AddValueToColumn(retVal, colInfo.SourceName, ConvertToF4sdType(aggregatedValue, colInfo.ValueType));
                                }
                            }
                            catch (Exception E)
                            {
                                // A failing column is logged, and the remaining columns and days
                                // still run.
                                cLogManager.LogException(E);
                            }
                        }
                    }

                    // The list always holds exactly this one table.
                    return new List<cHealthCardTable>(1) { retVal };
                }
                else
                {
                    cLogManager.LogEntry($"Could not get detailed sessionmetrics information from citrix with id {Sessionid}. Sessionmetrics content is empty.", LogLevels.Warning);
                }
            }
            catch (Exception E) { cLogManager.LogException(E); }
            finally
            {
                // [Performance] Logging End
                if (cPerformanceLogger.IsActive && RequestInfo != null)
                {
                    cPerformanceLogger.LogPerformanceEnd(LogDeep, CM,
                        RequestInfo.id, RequestInfo.created, _startTime);
                }
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }
            return null;
        }

        /// <summary>
        /// Builds a static table of a user's session connection states per day from the Citrix
        /// sessions query. Returns null when the table is not configured, no connection or response
        /// is found, the response has no "value" array, or an exception escapes.
        /// </summary>
        private async Task<List<cHealthCardTable>> GetSessionStateMetricsAsync(cF4sdConnectorIds UserIds, string TenantId, cF4sdWebRequestInfo RequestInfo, int MaxAge, int LogDeep, CancellationToken Token)
        {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            if (cPerformanceLogger.IsActive && RequestInfo != null)
            {
                if (CM == null) CM = MethodBase.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, CM, RequestInfo.id, RequestInfo.created);
            }
            DateTime _startTime = DateTime.UtcNow;
            try
            {
                // The lower bound is MaxAge days before the current UTC time, written in invariant
                // culture with a literal Z so that it reads as UTC whatever the server culture is.
                string strUrl = string.Format(constCitrixSessions, UserIds.citrixUserId.ToString(), DateTime.UtcNow.AddDays(-MaxAge).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));

                if (!Collector.ClusterConfig.Tables.TryGetValue(constTableNameSessionStateMetrics, out cDataHistoryConfigTable SessionTableDetails)) return null;

                cCitrixCommunicationSystem _citrixCommunication = await GetCitrixCommunicationForSystemAsync(TenantId, NoCache: true);

                if (_citrixCommunication == null) return null;
                // A single response is requested here. A null response skips straight to the final
                // return null without a warning.
                var res = await _citrixCommunication.Monitor.Request.RequestAsync(strUrl);

                if (res != null)
                {
                    JObject sessionInfos = res.Result;
                    cHealthCardTable retVal = new cHealthCardTable()
                    {
                        Name = constTableNameSessionStateMetrics,
                        InformationClass = enumFasdInformationClass.VirtualSession,
                        IsStatic = true,
                        TableType = eDataHistoryTableType.Static
                    };

                    var dicVals = new List<Dictionary<string, object>>();

                    // Only a "value" array is processed; any other shape logs a warning and
                    // returns null.
                    if (sessionInfos["value"] is JArray metricsObj)
                    {
                        // Sessions need a StartDate that parses and a ConnectionState, and they
                        // are counted per calendar day of StartDate and per state. For example,
                        // three sessions on one day with states 5, 5 and 1 give two dictionaries,
                        // with counts 2 and 1. A ConnectionState that cannot be cast to int throws
                        // out of the query, and the outer catch returns null.
                        dicVals = metricsObj.OfType<JObject>()
                                .Where(o =>
                                    o["StartDate"] != null &&
                                    o["ConnectionState"] != null &&
                                    DateTime.TryParse(o["StartDate"].ToString(), out var dt))
                                .GroupBy(o => new { Date = DateTime.Parse(o["StartDate"].ToString()).Date, ConnectionState = (int)o["ConnectionState"] })
                                .OrderBy(g => g.Key.Date)
                                .Select(g => new Dictionary<string, object>
                                {
                                    { "StartDate", g.Key.Date },
                                    { "ConnectionState", g.Key.ConnectionState },
                                    { "ConnectionCount", g.Count() }
                                })
                                .ToList();


                        // Precompute lookup by "date (Date part)" <=> metric values for that day
                        var groupedValues = dicVals
                            .Where(v =>
                                v.TryGetValue("StartDate", out var cd) && cd is DateTime &&
                                v.TryGetValue("ConnectionState", out var connectionState)
                            )
                            .GroupBy(v => new { StartDate = ((DateTime)v["StartDate"]).Date, ConnectionStatus = (object)v["ConnectionState"] })
                            .Select(g => new Dictionary<string, object>
                            {
                                { "StartDate", g.Key.StartDate },
                                { "ConnectionState", g.Key.ConnectionStatus },
                                { "ConnectionCount", g.Count()}
                            })
                            .ToLookup(
                                d => new { StartDate = (DateTime)d["StartDate"], ConnectionState = d["ConnectionState"], ConnectionCount = d["ConnectionCount"] }
                            );

                        // Same day window as the session metrics: from the local date back through
                        // MaxAge-1 days.
                        for (int i = 0; i < MaxAge; i++)
                        {
                            var referenceDate = DateTime.Now.AddDays(-i).Date;
                            // All dictionaries of the reference day are gathered into one list,
                            // across every connection state.
                            var valuesOfDay = groupedValues.Where(g => g.Key.StartDate == referenceDate).SelectMany(g => g).ToList();
                            foreach (var colInfo in SessionTableDetails.Columns.Values)
                            {
                                try
                                {
                                    // No data for this date -> NoData
                                    if (valuesOfDay == null)
                                    {
                                        AddValueToColumn(retVal, colInfo.SourceName, ConvertToF4sdType(null, colInfo.ValueType));
                                        continue;
                                    }

                                    // The dictionaries only hold the keys StartDate,
                                    // ConnectionState and ConnectionCount, so a column whose
                                    // SourceName is any other key gets a converted null.
                                    var valuesOfColumn = valuesOfDay
                                        .Select(v => v.TryGetValue(colInfo.SourceName, out var val) ? val : null)
                                        .Where(v => v != null);

                                    if (!valuesOfColumn.Any())
                                    {
                                        AddValueToColumn(retVal, colInfo.SourceName, ConvertToF4sdType(null, colInfo.ValueType));
                                        continue;
                                    }

                                    // Apply aggregation if configured on cDataHistoryConfigColumn
                                    if (colInfo is cDataHistoryConfigColumn configColumn &&
                                        configColumn.AggregationType != eDataHistoryAggregationType.Unknown)
                                    {
                                        // The aggregation runs over the values of all connection
                                        // states of that day together.
                                        object aggregatedValue = GetAggregationValue(valuesOfColumn, configColumn.AggregationType, colInfo.ValueType);
                                        AddValueToColumn(retVal, colInfo.SourceName, ConvertToF4sdType(aggregatedValue, colInfo.ValueType));
                                    }
                                    // no aggregation -> value of first entry
                                    else
                                    {
                                        // Without aggregation, the first dictionary of the day
                                        // supplies the value, so a day with several states shows
                                        // only one of them.
                                        var value = valuesOfColumn.FirstOrDefault();
                                        AddValueToColumn(retVal, colInfo.SourceName, ConvertToF4sdType(value, colInfo.ValueType));
                                    }
                                }
                                catch (Exception E)
                                {
                                    // A failing column is logged, and the remaining columns and
                                    // days still run.
                                    cLogManager.LogException(E);
                                }
                            }
                        }

                        // The list always holds exactly this one table.
                        return new List<cHealthCardTable>(1) { retVal };
                    }
                    else
                    {
                        cLogManager.LogEntry($"Could not get detailed sessionmetrics information from citrix with id {UserIds}. Sessionmetrics content is empty.", LogLevels.Warning);
                    }
                }
            }
            catch (Exception E) { cLogManager.LogException(E); }
            finally
            {
                // [Performance] Logging End
                if (cPerformanceLogger.IsActive && RequestInfo != null)
                {
                    cPerformanceLogger.LogPerformanceEnd(LogDeep, CM,
                        RequestInfo.id, RequestInfo.created, _startTime);
                }
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }
            return null;
        }

        /// <summary>
        /// Builds a non-static details table for one session. Values are grouped by calendar day
        /// and read from the top-level arrays of the session-metrics response, each named by a
        /// column's TagName. Every value found is kept, including tokens that hold null.
        /// </summary>
        private async Task<List<cHealthCardDetailsTable>> GetSessionMetricsDetailsIcaRttMSAsync(Guid Sessionid, string TenantId, cF4sdWebRequestInfo RequestInfo, int MaxAge, DateTime RefTime, int LogDeep, CancellationToken Token)
        {
            // CM is only non-null in debug mode unless performance logging fills it below.
            var CM = cLogManager.MethodBaseIfDebug;
            if (cPerformanceLogger.IsActive && RequestInfo != null)
            {
                if (CM == null) CM = MethodBase.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, CM, RequestInfo.id, RequestInfo.created);
            }
            DateTime _startTime = DateTime.UtcNow;

            try
            {
                // The configured session-metrics table provides the columns; without it, null is
                // returned before any request.
                if (!Collector.ClusterConfig.Tables.TryGetValue(constTableNameSessionMetrics, out cDataHistoryConfigTable SessionTableDetails)) return null;

                string strUrl = string.Format(constCitrixSessionMetrics, Sessionid);
                cCitrixCommunicationSystem _citrixCommunication = await GetCitrixCommunicationForSystemAsync(TenantId, NoCache: true);

                if (_citrixCommunication == null) return null;
                var res = await _citrixCommunication.Monitor.Request.RequestListAsync(strUrl);


                // Only the first response is used; a null or empty list logs a warning and returns
                // null.
                if (res?.Count() > 0)
                {
                    JObject sessionInfos = res[0].Result;
                    cHealthCardDetailsTable retVal = new cHealthCardDetailsTable()
                    {
                        Name = constTableNameSessionMetrics,
                        InformationClass = enumFasdInformationClass.VirtualSession,
                        Origin = enumDataHistoryOrigin.Citrix,
                        IsStatic = false,
                        TableType = eDataHistoryTableType.Static
                    };
            // Maps each calendar day that has data on or after RefTime to the metric objects filed
            // under it. The second pass only uses the day keys and reads the values again from the
            // session object.
            var dicVals = new Dictionary<DateTime, List<JObject>>();
                    // vals holds the top-level tokens of the session object; they are cast to
                    // JProperty when matched by TagName.
                    var vals = sessionInfos.Children();
                    if (sessionInfos["SessionMetrics"] is JArray metricsObj)
                    {
                        foreach (var prop in metricsObj.OfType<JObject>())
                        {
                            try
                            {
                                // For each metric object and each column, TagName picks a
                                // top-level array, which is searched for an entry named by
                                // SourceName. When that entry's second value parses as a date not
                                // earlier than RefTime, the current metric object is filed under
                                // that date's day. A metric can be filed once for each matching
                                // column.
                                foreach (var className in SessionTableDetails.Columns.Values)
                                {
                                    JProperty prop2 = (JProperty)vals.Where(s => ((JProperty)s).Name == className.TagName).FirstOrDefault();


                                    if (prop2 != null && prop2.Value.HasValues) if (prop2.Value.HasValues)
                                    {
                                        JProperty prop3 = ((JArray)prop2.Value).Children().Cast<JProperty>().Where(s => s.Name == className.SourceName).FirstOrDefault();
                                        if (prop3 != null && prop3.HasValues && DateTime.TryParse((String)((JValue)prop3.Values().ElementAt(1)), out DateTime EntryDate) && EntryDate >= RefTime)
                                        {
                                            if (!dicVals.TryGetValue(EntryDate.Date, out List<JObject> DayValues)) dicVals.Add(EntryDate.Date, DayValues = new List<JObject>());
                                            DayValues.Add(prop);
                                        }
                                    }

                                }

                            }

                            catch (Exception E)
                            {
                                // Any cast or parse failure is logged for the current metric, and
                                // the next metric is tried.
                                cLogManager.LogEntry($"Error getting session property from citrix", LogLevels.Error);
                                cLogManager.LogException(E);
                            }
                        }
                    }

                    // For each filed day, every column reads its TagName array again and keeps the
                    // elements whose CollectedDate falls on that day.
                    foreach (var dayData in dicVals)
                    {
                        foreach (cDataHistoryConfigColumnBase colInfo in SessionTableDetails.Columns.Values)
                        {
                            try
                            {

                                JProperty prop2 = (JProperty)vals.Where(s => ((JProperty)s).Name == colInfo.TagName).FirstOrDefault();

                                List<object> values = new List<object>();

                                // Each element must be a JObject whose CollectedDate JValue holds
                                // a DateTime. Otherwise the cast throws, and that column is
                                // skipped for the day through the catch below.
                                if (prop2 != null && prop2.Value.HasValues) 
                                    foreach(var _value in (new JArray(((JArray)prop2.Value).Where(J => ((DateTime)((JValue)((JObject)J).GetValue("CollectedDate")).Value).Date == dayData.Key))).Values())
                                    {
                
                                    values.Add(_value);
                                    }

                            
                                // A column with nothing on that day adds no property, so days are
                                // not padded with empty values here.
                                if (values.Count == 0) continue;

                                if (colInfo is cDataHistoryConfigColumn && ((cDataHistoryConfigColumn)colInfo).AggregationType != eDataHistoryAggregationType.Unknown)
                                {
                                    object aggregatedValue = GetAggregationValue(values, ((cDataHistoryConfigColumn)colInfo).AggregationType, colInfo.ValueType);
                                    // AddProperty tags the value with the day, so an aggregated
                                    // column adds one property per day.
                                    AddProperty(retVal, colInfo.SourceName, ConvertToF4sdType(aggregatedValue, colInfo.ValueType), dayData.Key);
                                }
                                else
                                {
                                    // Without aggregation, each value becomes its own property for
                                    // the day; for example, four values on one day add four
                                    // properties.
                                    foreach (var value in values)
                                    {
                                        AddProperty(retVal, colInfo.SourceName, ConvertToF4sdType(value, colInfo.ValueType), dayData.Key);
                                    }
                                }
                            }
                            catch (Exception E)
                            {
                                cLogManager.LogException(E);
                            }

                        }
                    }
                    // The table is returned even when no day had data, in which case it holds no
                    // properties.
                    return new List<cHealthCardDetailsTable>(1) { retVal };
                }
                else
                {
                    cLogManager.LogEntry($"Could not get detailed sessionmetrics information from citrix with id {Sessionid}. Sessionmetrics content is empty.", LogLevels.Warning);
                }

            }
            catch (Exception E) { cLogManager.LogException(E); }
            finally
            {
                // [Performance] Logging End
                if (cPerformanceLogger.IsActive && RequestInfo != null)
                {
                    cPerformanceLogger.LogPerformanceEnd(LogDeep, CM,
                        RequestInfo.id, RequestInfo.created, _startTime);
                }
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }

            return null;

        }

        /// <summary>
        /// Same path as the RTT details method: days are filed from the metrics on or after
        /// RefTime, then each column's values are collected per day and aggregated or added one by
        /// one. The difference is that only tokens that are JValues with a non-null value are kept
        /// here.
        /// </summary>
        private async Task<List<cHealthCardDetailsTable>> GetSessionMetricsDetailsIcaLatencyAsync(Guid Sessionid, string TenantId, cF4sdWebRequestInfo RequestInfo, int MaxAge, DateTime RefTime, int LogDeep, CancellationToken Token)
        {
            // CM is only non-null in debug mode unless performance logging fills it below.
            var CM = cLogManager.MethodBaseIfDebug;
            if (cPerformanceLogger.IsActive && RequestInfo != null)
            {
                if (CM == null) CM = MethodBase.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, CM, RequestInfo.id, RequestInfo.created);
            }
            DateTime _startTime = DateTime.UtcNow;

            try
            {
                // Without the configured session-metrics table, null is returned before any
                // request is made.
                if (!Collector.ClusterConfig.Tables.TryGetValue(constTableNameSessionMetrics, out cDataHistoryConfigTable SessionTableDetails)) return null;

                string strUrl = string.Format(constCitrixSessionMetrics, Sessionid);

                cCitrixCommunicationSystem _citrixCommunication = await GetCitrixCommunicationForSystemAsync(TenantId, NoCache: true);

                if (_citrixCommunication == null) return null;
                var res = await _citrixCommunication.Monitor.Request.RequestListAsync(strUrl);



                // Only the first response is used; a null or empty list logs a warning and returns
                // null.
                if (res?.Count() > 0)
                {
                    JObject sessionInfos = res[0].Result;
                    cHealthCardDetailsTable retVal = new cHealthCardDetailsTable()
                    {
                        Name = constTableNameSessionMetrics,
                        InformationClass = enumFasdInformationClass.VirtualSession,
                        Origin = enumDataHistoryOrigin.Citrix,
                        IsStatic = false,
                        TableType = eDataHistoryTableType.Static
                    };

                    // Only the day keys are used later; the values for each day are read again
                    // from the session object in the second pass.
                    var dicVals = new Dictionary<DateTime, List<JObject>>();
                    var vals = sessionInfos.Children();
                    if (sessionInfos["SessionMetrics"] is JArray metricsObj)
                    {
                        foreach (var prop in metricsObj.OfType<JObject>())
                        {
                            try
                            {
                                foreach (var className in SessionTableDetails.Columns.Values)
                                {
                                    JProperty prop2 = (JProperty)vals.Where(s => ((JProperty)s).Name == className.TagName).FirstOrDefault();


                                    if (prop2 != null && prop2.Value.HasValues) if (prop2.Value.HasValues)
                                    {
                                        JProperty prop3 = ((JArray)prop2.Value).Children().Cast<JProperty>().Where(s => s.Name == className.SourceName).FirstOrDefault();

                                        // The second value of the SourceName entry must parse as a
                                        // date not earlier than RefTime for the metric to be filed
                                        // under that day.
                                        if (prop3 != null && prop3.HasValues && DateTime.TryParse((String)((JValue)prop3.Values().ElementAt(1)), out DateTime EntryDate) && EntryDate >= RefTime)
                                        {
                                            if (!dicVals.TryGetValue(EntryDate.Date, out List<JObject> DayValues)) dicVals.Add(EntryDate.Date, DayValues = new List<JObject>());
                                            DayValues.Add(prop);
                                        }
                                    }

                                }

                            }
                          

                            catch (Exception E)
                            {
                                // A cast or parse failure skips only the current metric object;
                                // the others are still filed.
                                cLogManager.LogEntry($"Error getting session property from citrix", LogLevels.Error);
                                cLogManager.LogException(E);
                            }
                        }
                    }



                    // For each filed day, every column reads its TagName array again and keeps the
                    // elements whose CollectedDate falls on that day.
                    foreach (var dayData in dicVals)
                    {
                        foreach (cDataHistoryConfigColumnBase colInfo in SessionTableDetails.Columns.Values)
                        {
                            try
                            {

                                JProperty prop2 = (JProperty)vals.Where(s => ((JProperty)s).Name == colInfo.TagName).FirstOrDefault();

                                List<object> values = new List<object>();
                                if (prop2 != null && prop2.Value.HasValues)

                                    foreach (var _value in(new JArray(((JArray)prop2.Value).Where(J => ((DateTime)((JValue)((JObject)J).GetValue("CollectedDate")).Value).Date == dayData.Key))).Values())
                                    {
                                      
                                            // Null JSON values and tokens that are not JValues are
                                            // dropped. For example, a day with 40, null and 60
                                            // keeps 40 and 60.
                                            if ((_value as JValue)?.Value != null) values.Add(_value);
                                    }
           
                                // A column whose values on that day were all null adds no
                                // property.
                                if (values.Count == 0) continue;

                                if (colInfo is cDataHistoryConfigColumn && ((cDataHistoryConfigColumn)colInfo).AggregationType != eDataHistoryAggregationType.Unknown)
                                {
                                    object aggregatedValue = GetAggregationValue(values, ((cDataHistoryConfigColumn)colInfo).AggregationType, colInfo.ValueType);
                                    AddProperty(retVal, colInfo.SourceName, ConvertToF4sdType(aggregatedValue, colInfo.ValueType), dayData.Key);
                                }
                                else
                                {
                                    // Without aggregation, each non-null value becomes its own
                                    // property tagged with the day.
                                    foreach (var value in values)
                                    {
                                        AddProperty(retVal, colInfo.SourceName, ConvertToF4sdType(value, colInfo.ValueType), dayData.Key);
                                    }
                                }
                            }
                            catch (Exception E)
                            {
                                cLogManager.LogException(E);
                            }

                        }
                    }
                    // The table is returned even when no day had data, in which case it holds no
                    // properties.
                    return new List<cHealthCardDetailsTable>(1) { retVal };
                }
                else
                {
                    cLogManager.LogEntry($"Could not get detailed sessionmetrics information from citrix with id {Sessionid}. Sessionmetrics content is empty.", LogLevels.Warning);
                }

            }
            catch (Exception E) { cLogManager.LogException(E); }
            finally
            {
                // [Performance] Logging End
                if (cPerformanceLogger.IsActive && RequestInfo != null)
                {
                    cPerformanceLogger.LogPerformanceEnd(LogDeep, CM,
                        RequestInfo.id, RequestInfo.created, _startTime);
                }
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }

            return null;

        }
    }
}
