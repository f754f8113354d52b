/*
 * Fetches Citrix session metrics for one session and reshapes the returned "SessionMetrics" array
 * into a single health card details table whose rows are bucketed by day offset from today. Both
 * methods follow the same path. They look up the configured table, build the request URL from the
 * session id and get the tenant's Citrix communication object. They then read the first response,
 * group entries by the calendar date of CollectedDate, and fill one row list per day offset from 0
 * to MaxAge-1. Every failure path logs and returns null. Debug method logging and performance
 * logging wrap the whole call, and their end entries are written in finally.
 */
using LORDALIX.DataHistoryProvider;
using LORDALIX.FASD.Base;
using LORDALIX.F4SD.DisplayFormatting.Complex;
using LORDALIX.FASD.Communication;
using LORDALIX.FASD.Communication.Citrix;
using LORDALIX.Logging;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using static LORDALIX.FASD.Base.cF4SDWebserverCommunication;
using SysaRo.DataSources;

namespace LORDALIX.DataHistoryProvider
{
    public partial class cDataHistoryCollectorCitrix : cDataHistoryCollectorModule, SysaRo.DataSources.ISearchResultRelationProvider
    {

        #region ----------------------------- DataHistory Wan Latency -----------------------------

        /// <summary>
        ///  Gets Session Metrics for Latency
        /// </summary>
        public async Task<List<cF4SDHealthCardRawData.cHealthCardDetailsTable>> GetSessionMetricsDetailsWanLatencyAsync(Guid Sessionid, string TenantId, cF4sdWebRequestInfo RequestInfo, int MaxAge, DateTime RefTime, int LogDeep, CancellationToken Token)
        {
            // mb stays null unless debug or performance logging needs the reflected method, so the
            // reflection lookup happens only when something will be logged.
            MethodBase mb = null;
            // The start time is taken in UTC before any work and handed to LogPerformanceEnd in
            // finally, so the measured span covers the config lookup, the Citrix request and the
            // table building.
            DateTime start = DateTime.UtcNow;

            if (cLogManager.DefaultLogger.IsDebug) // check if loglevel is debug, than let the process begin
            {
                mb = MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(mb);
            }

            // Performance logging needs RequestInfo's id and created time, so it is skipped when
            // RequestInfo is null; mb is fetched here if the debug branch did not already do so.
            if (cPerformanceLogger.IsActive && RequestInfo != null)
            {
                if (mb == null) mb = MethodBase.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, mb, RequestInfo.id, RequestInfo.created);
            }

            try
            {
                // The configured table supplies both the JSON property names (SourceName) and the
                // output column names (Name); with no entry for this table name the method returns
                // null before contacting Citrix, and the finally block still runs.
                if (!Collector.ClusterConfig.Tables.TryGetValue(constTableNameSessionDetailsWanLatency, out cDataHistoryConfigTable table))
                    return null;

                var sessionMetricsUrl = string.Format(constCitrixSessionMetricsWanLatency, Sessionid);

                // A null communication object for the tenant makes the method fall through to the
                // final return null.
                var citrixCommuication = await GetCitrixCommunicationForTenantAsync(TenantId, true);

                if (citrixCommuication != null)
                {
                    // Only the first element of the returned list is read; its Result is expected
                    // to be a JObject holding a SessionMetrics array.
                    var result = await citrixCommuication.RequestListAsync(sessionMetricsUrl, false, false);

                    if (result != null)
                    {
                        JObject jObj = result[0].Result;

                        var retValue = new List<cF4SDHealthCardRawData.cHealthCardDetailsTable>();

                        var children = jObj.Children();

                        // If SessionMetrics is missing or is not an array, the warning below is
                        // logged and the method returns null.
                        if (jObj["SessionMetrics"] is JArray sessionMetrics)
                        {

                            // Columns start as SourceName values so each row can be filled by
                            // matching JSON property names; they are replaced by Name values after
                            // all rows are built.
                            cF4SDHealthCardRawData.cHealthCardDetailsTable dht = new cF4SDHealthCardRawData.cHealthCardDetailsTable()
                            {
                                Name = constTableNameSessionDetailsWanLatency,
                                Columns = table.Columns.Values.Select(v => v.SourceName).ToList(),
                                Values = new Dictionary<int, List<object[]>>()
                            };

                            // Entries without a parsable CollectedDate are dropped, and the rest
                            // are grouped by date alone, so entries collected at 08:00 and 17:30
                            // on the same day fall into one group.
                            var logsByDay = sessionMetrics
                               .Where(v => v["CollectedDate"] != null && DateTime.TryParse(v["CollectedDate"]?.ToString(), out DateTime dt))
                               .GroupBy(v => DateTime.Parse(v["CollectedDate"].ToString()).Date);

                            // The key is the number of days back from the local current date, so
                            // MaxAge 3 gives key 0 for today, 1 for yesterday and 2 for the day
                            // before; entries from earlier or later dates are left out, and MaxAge
                            // 0 or less leaves Values empty.
                            for (int sDays = 0; sDays < MaxAge; sDays++)
                            {
                                var referenceDate = DateTime.Now.AddDays(-sDays).Date;

                                var groupForDay = logsByDay.FirstOrDefault(v => v.Key == referenceDate);

                                // A day without data still gets an empty list, so every key from 0
                                // to MaxAge-1 is present in Values.
                                if (groupForDay == null)
                                {
                                    dht.Values[sDays] = new List<object[]>();
                                    continue;
                                }

                                int index = 0;

                                foreach (JToken entry in groupForDay)
                                {
                                    try
                                    {
                                        // Each entry's properties become a name-to-value map, with
                                        // every value converted to a plain .NET object.
                                        var dicVals = entry.Children<JProperty>().ToDictionary(
                                            prop => prop.Name,
                                            prop => prop.Value?.ToObject<object>()
                                        );

                                        // The row follows column order, and a column with no
                                        // matching property gets null; with columns [A, B, C] and
                                        // an entry holding only A and C, the row is [a, null, c].
                                        var vals = dht.Columns.Select(v => dicVals.TryGetValue(v, out var value) ? value : null).ToArray();

                                        if (!dht.Values.ContainsKey(sDays))
                                        {
                                            dht.Values[sDays] = new List<object[]>();
                                        }

                                        dht.Values[sDays].Add(vals);
                                    }
                                    catch (Exception exEntry)
                                    {
                                        // A failing entry is logged with its JSON path and
                                        // skipped, while the day's other entries are still added.
                                        cLogManager.LogEntry($"Error processing session entry '{entry.Path}'", LogLevels.Error);
                                        cLogManager.LogException(exEntry, LogLevels.Error);
                                    }
                                    index++;
                                }
                            }

                            // Both projections enumerate the same Columns dictionary, so the Name
                            // at position i belongs to the SourceName that filled position i of
                            // every row.
                            dht.Columns = table.Columns.Values.Select(v => v.Name).ToList();

                            return new List<cF4SDHealthCardRawData.cHealthCardDetailsTable>(1) { dht };
                        }
                        else
                            cLogManager.LogEntry($"Could not get detailed Session information from citrix with id {Sessionid}. Session content is empty.", LogLevels.Warning);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from the Citrix request or from reading the first
                // response, is logged here, and the method then returns null.
                cLogManager.LogException(ex, LogLevels.Error);
            }
            finally
            {
                // finally runs on every exit, including the early return for a missing table, so
                // the performance end entry is written under the same condition as the start
                // entry.
                if (cPerformanceLogger.IsActive && RequestInfo != null)
                {
                    cPerformanceLogger.LogPerformanceEnd(LogDeep, mb, RequestInfo.id, RequestInfo.created, start);
                }

                if (mb != null) cLogManager.LogMethodEnd(mb);
            }

            return null;



        }
        #endregion

        #region ----------------------------- DataHistory ServerL7 Latency  -----------------------------

        /// <summary>
        /// Gets Session Metrics for ServerL7Latency
        /// </summary>
        public async Task<List<cF4SDHealthCardRawData.cHealthCardDetailsTable>> GetSessionMetricsDetailsServerL7LatencyAsync(Guid Sessionid, string TenantId, cF4sdWebRequestInfo RequestInfo, int MaxAge, DateTime RefTime, int LogDeep, CancellationToken Token)
        {
            // Mirrors the WAN latency method step for step, with only the table name constant and
            // URL template differing, so a change to the row building has to be made in both to
            // keep the two tables consistent.
            MethodBase mb = null;
            DateTime start = DateTime.UtcNow;

            if (cLogManager.DefaultLogger.IsDebug) // check if loglevel is debug, than let the process begin
            {
                mb = MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(mb);
            }

            if (cPerformanceLogger.IsActive && RequestInfo != null)
            {
                if (mb == null) mb = MethodBase.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, mb, RequestInfo.id, RequestInfo.created);
            }
            try
            {
                // Without a configuration for the ServerL7 latency table, null is returned before
                // any Citrix request.
                if (!Collector.ClusterConfig.Tables.TryGetValue(constTableNameSessionDetailsServerL7Latency, out cDataHistoryConfigTable table))
                    return null;

                var sessionMetricsUrl = string.Format(constCitrixSessionMetricsServerL7Latency, Sessionid);

                var citrixCommuication = await GetCitrixCommunicationForTenantAsync(TenantId, true);

                if (citrixCommuication != null)
                {
                    var result = await citrixCommuication.RequestListAsync(sessionMetricsUrl, false, false);

                    if (result != null)
                    {
                        // Only the first response element is used; an empty list throws here and
                        // ends in the outer catch.
                        JObject jObj = result[0].Result;

                        var retValue = new List<cF4SDHealthCardRawData.cHealthCardDetailsTable>();

                        var children = jObj.Children();

                        if (jObj["SessionMetrics"] is JArray sessionMetrics)
                        {

                            cF4SDHealthCardRawData.cHealthCardDetailsTable dht = new cF4SDHealthCardRawData.cHealthCardDetailsTable()
                            {
                                Name = constTableNameSessionDetailsServerL7Latency,
                                Columns = table.Columns.Values.Select(v => v.SourceName).ToList(),
                                Values = new Dictionary<int, List<object[]>>()
                            };

                            // Undated or unparsable entries are dropped; grouping ignores the time
                            // of day, so all readings from one date share a bucket.
                            var logsByDay = sessionMetrics
                               .Where(v => v["CollectedDate"] != null && DateTime.TryParse(v["CollectedDate"]?.ToString(), out DateTime dt))
                               .GroupBy(v => DateTime.Parse(v["CollectedDate"].ToString()).Date);

                            // Day offset 0 is today's local date, and offsets run up to MaxAge-1;
                            // dates outside that window are not returned.
                            for (int sDays = 0; sDays < MaxAge; sDays++)
                            {
                                var referenceDate = DateTime.Now.AddDays(-sDays).Date;

                                var groupForDay = logsByDay.FirstOrDefault(v => v.Key == referenceDate);

                                // Missing days get an empty list rather than no key, so consumers
                                // can index every offset below MaxAge.
                                if (groupForDay == null)
                                {
                                    dht.Values[sDays] = new List<object[]>();
                                    continue;
                                }

                                int index = 0;

                                foreach (JToken entry in groupForDay)
                                {
                                    try
                                    {
                                        var dicVals = entry.Children<JProperty>().ToDictionary(
                                            prop => prop.Name,
                                            prop => prop.Value?.ToObject<object>()
                                        );

                                        // Values are placed by SourceName column position, with
                                        // null for any property the entry lacks.
                                        var vals = dht.Columns.Select(v => dicVals.TryGetValue(v, out var value) ? value : null).ToArray();

                                        if (!dht.Values.ContainsKey(sDays))
                                        {
                                            dht.Values[sDays] = new List<object[]>();
                                        }

                                        dht.Values[sDays].Add(vals);
                                    }
                                    catch (Exception exEntry)
                                    {
                                        // A bad entry is logged with its path and skipped without
                                        // dropping the rest of the day.
                                        cLogManager.LogEntry($"Error processing session entry '{entry.Path}'", LogLevels.Error);
                                        cLogManager.LogException(exEntry, LogLevels.Error);
                                    }
                                    index++;
                                }
                            }

                            // The column list is swapped from source names to display names after
                            // filling, relying on the unchanged dictionary enumerating in the same
                            // order.
                            dht.Columns = table.Columns.Values.Select(v => v.Name).ToList();

                            return new List<cF4SDHealthCardRawData.cHealthCardDetailsTable>(1) { dht };
                        }
                        else
                            cLogManager.LogEntry($"Could not get detailed Session information from citrix with id {Sessionid}. Session content is empty.", LogLevels.Warning);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged rather than rethrown, so callers see null for both failures
                // and missing data.
                cLogManager.LogException(ex, LogLevels.Error);
            }
            finally
            {
                if (cPerformanceLogger.IsActive && RequestInfo != null)
                {
                    cPerformanceLogger.LogPerformanceEnd(LogDeep, mb, RequestInfo.id, RequestInfo.created, start);
                }

                if (mb != null) cLogManager.LogMethodEnd(mb);
            }

            return null;
        }

        #endregion
    }
}
