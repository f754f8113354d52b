/*
 * Fetches per-session Citrix metrics for a tenant and reshapes them into one health-card details
 * table whose rows are bucketed by how many days ago they were collected. Both methods follow the
 * same path: look up the table definition in the cluster configuration, format a request with the
 * session id, obtain the tenant's Citrix communication, and read the "SessionMetrics" array from
 * the first result. Entries are grouped by the calendar date of "CollectedDate", turned into rows
 * ordered by the configured source column names, and stored under day indexes 0 to MaxAge-1.
 * Column headers are then switched to the configured display names. Any failure is logged and
 * yields null, and debug and performance logging bracket each call.
 */
using ADHealthChecker.Common;
using LORDALIX.FASD.Base;
using LORDALIX.FASD.Common.SharedContracts;
using LORDALIX.FASD.Communication.Citrix;
using LORDALIX.FASD.RESTAccess;
using LORDALIX.FASD.Tenant;
using LORDALIX.Logging;
using SysaRo;
using SysaRo.DataSources;
using SysaRo.HistoryAccess;
using LORDALIX_musKernel_SharedContracts;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Configuration;
namespace LORDALIX.DataHistoryProvider
{
    public partial class cDataHistoryCollectorCitrix : cDataHistoryCollectorModule, ISearchResultRelationProvider
    {
        /// <summary>
        /// Returns null when the table is not configured, no communication or response is
        /// available, the result has no SessionMetrics array, or an exception occurs.
        /// </summary>
        public async Task<List<cF4SDHealthCardRawData.cHealthCardDetailsTable>> GetSessionMetricsDetailsFpsAsync(Guid Sessionid, string TenantId, cF4sdWebRequestInfo RequestInfo, int MaxAge, int LogDeep)
        {
            //DEBUG
            System.Reflection.MethodBase currentMethod = null;
            // currentMethod stays null unless debug logging is on, and the finally block relies on
            // that to skip LogMethodEnd.
            if (cLogManager.DefaultLogger.IsDebug)
            {
                currentMethod = System.Reflection.MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(currentMethod);
            }
            // The reflection lookup is reused if debug logging already fetched it, so both loggers
            // report the same method.
            if (cPerformanceLogger.IsActive && RequestInfo != null)
            {
                if (currentMethod == null) currentMethod = System.Reflection.MethodBase.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, currentMethod, RequestInfo.id, RequestInfo.created);
            }
            // Taken before the try block so the finally block can pass the start time to
            // LogPerformanceEnd on every exit path.
            DateTime methodStartTimestampUTC = DateTime.UtcNow;
            //DEBUG end
            try
            {
                // The configured table supplies both SourceName, used to match JSON properties,
                // and Name, used for the output headers, so nothing is requested without it.
                if (!Collector.ClusterConfig.Tables.TryGetValue(constTableNameSessionDetailsFps, out var CitrixSessionDetails_table))
                {
                    return null;
                }

                //Get result
                string CitrixRequest = string.Format(constCitrixSessionMetricsFps, Sessionid);
                var citrixCommunication = await GetCitrixCommunicationForTenantAsync(TenantId, true);
                if (citrixCommunication != null)
                {
                    // A null response skips all processing and falls through to the final return
                    // null.
                    var response = await citrixCommunication.RequestListAsync(CitrixRequest, false, false);
                    if (response != null)
                    {
                        // Only the first element of the response list is read, and any further
                        // rows are ignored.
                        JObject resJson = response[0].Result;//Only 1 Result row expected
                        var resTables = new List<cF4SDHealthCardRawData.cHealthCardDetailsTable>();
                        var resJsonChildren = resJson.Children();
                        // The "as" cast gives null when the property is missing or is not an
                        // array, which routes to the warning branch.
                        JArray resJSONSessionMetrics = resJson["SessionMetrics"] as JArray;
                        
                        if (resJSONSessionMetrics != null)
                        {
                            // Columns start as source names so that each JSON entry can be matched
                            // by property name, and they are replaced with display names once all
                            // rows are built.
                            var metrics_table = new cF4SDHealthCardRawData.cHealthCardDetailsTable()
                            {
                                Name = constTableNameSessionDetailsFps,
                                Columns = CitrixSessionDetails_table.Columns.Values.Select(v => v.SourceName).ToList(),
                                Values = new Dictionary<int, List<object[]>>(),
                            };

                            // Entries whose CollectedDate is missing or unparsable are dropped,
                            // and the rest are keyed by the date part only, so all entries from
                            // the same day share one group. The query is deferred and is evaluated
                            // again by each FirstOrDefault in the loop below.
                            var relHistorySiteMetrics = from v in resJSONSessionMetrics
                                                        where v["CollectedDate"] != null &&
                                                              DateTime.TryParse(v["CollectedDate"]?.ToString(), out DateTime testDate)
                                                        group v by DateTime.Parse(v["CollectedDate"].ToString()).Date;


                            // Day 0 is today, day 1 is yesterday, and so on: a MaxAge of 3 gives
                            // keys 0, 1 and 2, while a MaxAge of zero or less leaves Values empty.
                            for (int day = 0; day < MaxAge; day++)
                            {
                                // The local date is compared with the group keys, so an entry only
                                // matches when its parsed date falls on that calendar day.
                                var referenceDate = DateTime.Now.AddDays(-day).Date;
                                var histValue = relHistorySiteMetrics.FirstOrDefault(v => v.Key == referenceDate);
                                // Days without entries still get an empty list, so every index
                                // from 0 to MaxAge-1 is present in Values.
                                if (histValue == null)
                                {
                                    metrics_table.Values[day] = new List<object[]>();
                                    continue;
                                }

                                int entryIndex = 0;
                                foreach (var jItem in histValue)
                                {
                                    try
                                    {
                                        // Each JSON property of the entry becomes a dictionary
                                        // entry, with its value converted through
                                        // ToObject<dynamic> so that the cell holds a plain value.
                                        var dicVals = jItem.Children<JProperty>().ToDictionary(prop => prop.Name, prop => (object)prop.Value?.ToObject<dynamic>());
                                        // The row follows the order of Columns and fills a missing
                                        // property with null: columns A, B, C and an entry with
                                        // only A and C give [a, null, c].
                                        var row = (from c in metrics_table.Columns
                                                   select dicVals.ContainsKey(c) ? dicVals[c] : null).ToArray();
                                        if (!metrics_table.Values.ContainsKey(day))
                                        {
                                            metrics_table.Values[day] = new List<object[]>();
                                        }
                                        metrics_table.Values[day].Add(row);
                                    }
                                    catch(Exception ex)
                                    {
                                        // A failing entry is logged with its JSON path and
                                        // skipped, while the remaining entries of that day are
                                        // still processed.
                                        cLogManager.LogEntry("Error processing session entry '" + jItem.Path + "'", LogLevels.Error);
                                        cLogManager.LogException(ex, LogLevels.Error);
                                    }
                                    entryIndex++;
                                }
                            }
                            metrics_table.Columns = CitrixSessionDetails_table.Columns.Values.Select(v => v.Name).ToList();
                            // The result always holds exactly one table.
                            return new List<cF4SDHealthCardRawData.cHealthCardDetailsTable>(1) { metrics_table };
                        }
                        else
                            cLogManager.LogEntry($"Could not get detailed Session information from citrix with id {Sessionid}. Session content is empty.", LogLevels.Warning);
                        //clear
                        resJson = null;
                        resTables = null;
                        resJsonChildren = default(JEnumerable<JToken>);
                        resJSONSessionMetrics = null;
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the request or the parsing are logged here, and the method then
                // returns null.
                cLogManager.LogException(ex, LogLevels.Error);
            }
            finally
            {
                //DEBUG
                if (cPerformanceLogger.IsActive && RequestInfo != null)
                {
                    cPerformanceLogger.LogPerformanceEnd(LogDeep, currentMethod, RequestInfo.id, RequestInfo.created, methodStartTimestampUTC);
                }
                if (currentMethod != null) cLogManager.LogMethodEnd(currentMethod);
                //DEBUG end
            }
            // Reached on every path that does not return the built table.
            return null;
        }

        /// <summary>
        /// Builds the ICA-latency details table through the same steps as the frame-rate method,
        /// using its own table name and request format.
        /// </summary>
        public async Task<List<cF4SDHealthCardRawData.cHealthCardDetailsTable>> GetSessionMetricsDetailsIcaLatencyAsync(Guid Sessionid, string TenantId, cF4sdWebRequestInfo RequestInfo, int MaxAge, DateTime RefTime, int LogDeep, CancellationToken Token)
        {
            //DEBUG
            System.Reflection.MethodBase currentMethod = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                currentMethod = System.Reflection.MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(currentMethod);
            }
            if (cPerformanceLogger.IsActive && RequestInfo != null)
            {
                if (currentMethod == null) currentMethod = System.Reflection.MethodBase.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, currentMethod, RequestInfo.id, RequestInfo.created);
            }
            DateTime methodStartTimestampUTC = DateTime.UtcNow;
            //DEBUG end
            try
            {
                // Without a configured ICA-latency table, the method returns null before any
                // Citrix request is made.
                if (!Collector.ClusterConfig.Tables.TryGetValue(constTableNameSessionDetailsIcaLatency, out var CitrixSessionDetails_table))
                {
                    return null;
                }

                //Get result
                string CitrixRequest = string.Format(constCitrixSessionMetricsIcaLatency, Sessionid);
                // A null communication for the tenant skips the request and leads to the final
                // return null.
                var citrixCommunication = await GetCitrixCommunicationForTenantAsync(TenantId, true);
                if (citrixCommunication != null)
                {
                    var response = await citrixCommunication.RequestListAsync(CitrixRequest, false, false);
                    if (response != null)
                    {
                        // As in the frame-rate method, only the first result row is used.
                        JObject resJson = response[0].Result;//Only 1 Result row expected
                        var resTables = new List<cF4SDHealthCardRawData.cHealthCardDetailsTable>();
                        var resJsonChildren = resJson.Children();
                        JArray resJSONSessionMetrics = resJson["SessionMetrics"] as JArray;
                        
                        if (resJSONSessionMetrics != null)
                        {
                            var metrics_table = new cF4SDHealthCardRawData.cHealthCardDetailsTable()
                            {
                                Name = constTableNameSessionDetailsIcaLatency,
                                Columns = CitrixSessionDetails_table.Columns.Values.Select(v => v.SourceName).ToList(),
                                Values = new Dictionary<int, List<object[]>>(),
                            };

                            
                            // Grouping by date part puts all entries collected on the same day
                            // into one bucket, and entries without a parsable CollectedDate are
                            // discarded.
                            var relHistorySiteMetrics = from v in resJSONSessionMetrics
                                                         where v["CollectedDate"] != null && 
                                                               DateTime.TryParse(v["CollectedDate"]?.ToString(), out DateTime testDate)
                                                         group v by DateTime.Parse(v["CollectedDate"].ToString()).Date;


                            // The index counts days back from the current local date, so index 0
                            // always means today.
                            for (int day = 0; day < MaxAge; day++)
                            {
                                var referenceDate = DateTime.Now.AddDays(-day).Date;
                                var histValue = relHistorySiteMetrics.FirstOrDefault(v => v.Key == referenceDate);
                                if (histValue == null)
                                {
                                    // Empty lists keep the day indexes contiguous, which means
                                    // callers can index every day below MaxAge.
                                    metrics_table.Values[day] = new List<object[]>();
                                    continue;
                                }

                                int entryIndex = 0;
                                foreach (var jItem in histValue)
                                {
                                    try
                                    {
                                        var dicVals = jItem.Children<JProperty>().ToDictionary(prop => prop.Name, prop => (object)prop.Value?.ToObject<dynamic>());
                                        // Property values are placed by column position, and
                                        // absent properties become null cells.
                                        var row = (from c in metrics_table.Columns
                                                   select dicVals.ContainsKey(c) ? dicVals[c] : null).ToArray();
                                        if (!metrics_table.Values.ContainsKey(day))
                                        {
                                            metrics_table.Values[day] = new List<object[]>();
                                        }
                                        metrics_table.Values[day].Add(row);
                                    }
                                    catch (Exception ex)
                                    {
                                        // A bad entry is logged and skipped without aborting the
                                        // rest of the table.
                                        cLogManager.LogEntry("Error processing session entry '" + jItem.Path + "'", LogLevels.Error);
                                        cLogManager.LogException(ex, LogLevels.Error);
                                    }
                                    entryIndex++;
                                }
                            }
                            // The output headers carry the configured display names, and the row
                            // cells stay in the same column order.
                            metrics_table.Columns = CitrixSessionDetails_table.Columns.Values.Select(v => v.Name).ToList();
                            return new List<cF4SDHealthCardRawData.cHealthCardDetailsTable>(1) { metrics_table };
                        }
                        else
                            cLogManager.LogEntry($"Could not get detailed Session information from citrix with id {Sessionid}. Session content is empty.", LogLevels.Warning);
                        //clear
                        resJson = null;
                        resTables = null;
                        resJsonChildren = default(JEnumerable<JToken>);
                        resJSONSessionMetrics = null;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors end in a logged exception and a null result rather than propagating to
                // the caller.
                cLogManager.LogException(ex, LogLevels.Error);
            }
            finally
            {
                //DEBUG
                if (cPerformanceLogger.IsActive && RequestInfo != null)
                {
                    // Receives the timestamp captured before the try block, so the recorded
                    // duration covers the whole call, including the Citrix request.
                    cPerformanceLogger.LogPerformanceEnd(LogDeep, currentMethod, RequestInfo.id, RequestInfo.created, methodStartTimestampUTC);
                }
                if (currentMethod != null) cLogManager.LogMethodEnd(currentMethod);
                //DEBUG end
            }
            return null;
        }
    }
}
