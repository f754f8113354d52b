/*
 * Fetches per-day metric samples for one session from the monitoring endpoint and turns them into
 * one health-card details table, with rows grouped by day. Both methods follow the same path. Each
 * looks up the table definition in the cluster configuration, formats the session id into a
 * request URL and gets the tenant's Monitor request client. It then reads the "SessionMetrics"
 * array from the first response, groups its entries by the calendar date of "CollectedDate" and
 * fills one row list per day offset. The first method counts days back from the local current
 * date, the second from a caller-supplied RefTime. Each returns null when the table is not
 * configured, no client or response is available, the array is absent, or an exception is thrown.
 */
using LORDALIX.F4SD.CommunicationCore;
using LORDALIX.FASD.Cockpit.HealthCard;
using LORDALIX.FASD.Communication.Citrix;
using LORDALIX.FASD.Base;
using LORDALIX.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using static LORDALIX.DataHistoryProvider.Base.cDatahistoryCollectorBase;
using static LORDALIX.FASD.Base.cF4SDHealthCardRawData;
using static LORDALIX.FASD.Cockpit.HealthCard.cHealthCards;

namespace LORDALIX.DataHistoryProvider.Base.Modules.Citrix
{
    public partial class cDataHistoryCollectorCitrix : cDataHistoryCollectorModule, SysaRo.DataSources.ISearchResultRelationProvider
    {

        /// <summary>
        /// Builds the output-FPS details table, whose Values keys are day offsets from today:
        /// MaxAge 3 yields keys 0, 1 and 2. A MaxAge of zero or less skips the day loop and returns
        /// a table with no rows.
        /// </summary>
        public async Task<List<cHealthCardDetailsTable>> GetSessionMetricsDetailsOutputFpsAsync(Guid Sessionid, string TenantId, cF4sdWebRequestInfo RequestInfo,int MaxAge, int LogDeep)
        {
            // Method metadata is fetched only when debug or performance logging needs it, and the
            // finally block uses whether it is set to decide on logging the method end.
            MethodBase lMethodeBase = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                lMethodeBase = MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(lMethodeBase);
            }
            if (cPerformanceLogger.IsActive && RequestInfo is object)
            {
                if (lMethodeBase is null)
                    lMethodeBase = MethodBase.GetCurrentMethod();
                // The request id and creation time let the performance logger tie this span to the
                // calling request; the same values go to LogPerformanceEnd.
                cPerformanceLogger.LogPerformanceStart(LogDeep, lMethodeBase, RequestInfo.id, RequestInfo.created);
            }
            // UTC start time, handed to LogPerformanceEnd so it can measure the elapsed time.
            var lPerformTime = DateTime.UtcNow;
            try
            {
                // Without a configured table definition there is no column layout, so null is
                // returned before any request is sent; the finally block still runs.
                if (!Collector.ClusterConfig.Tables.TryGetValue(cDataHistoryCollectorCitrix.constTableNameSessionDetailsOutputFps, out cDataHistoryConfigTable lTableDef))
                    return null;

                var lUrl = string.Format(constCitrixSessionMetricsOutputFps, Sessionid);
                // A null result for the tenant's system leaves no client, and the method falls
                // through to return null.
                var lCommunication = (await this.GetCitrixCommunicationForSystemAsync(TenantId, true))?.Monitor.Request;
                if (lCommunication != null)
                {
                    var lResult = await lCommunication.RequestListAsync(lUrl);
                    if (lResult != null)
                    {
                        // Only the first response entry is read. If its Result is not a JSON
                        // object, the cast throws and the outer catch logs it.
                        var lJResult = (JObject)lResult[0].Result;
                        List<cHealthCardDetailsTable> lList = new List<cHealthCardDetailsTable>();
                        var lJObjChildren = ((JToken)lJResult).Children();

                        // A response without a "SessionMetrics" array logs a warning and yields
                        // null rather than an empty table.
                        if (lJResult["SessionMetrics"] is JArray lJSessionsArr)
                        {
                            // Columns starts as the source names so they can be matched against
                            // JSON property names. It is swapped for the display names after the
                            // rows are filled, and the row arrays keep the same column order.
                            cHealthCardDetailsTable lResult2 = new cHealthCardDetailsTable()
                            {
                                Name = constTableNameSessionDetailsOutputFps,
                                Columns = lTableDef.Columns.Values.Select(v => v.SourceName).ToList(),
                                Values = new Dictionary<int, List<object[]>>()
                            };

                            // Entries whose CollectedDate is missing or unparseable are dropped,
                            // and the TryParse filter keeps the later Parse from throwing.
                            // Grouping uses only the date part, so samples at 08:00 and 17:30 on
                            // one day share a bucket. The query is deferred and re-runs for every
                            // day looked up.
                            var lv = lJSessionsArr.Where(v => v["CollectedDate"] != null && DateTime.TryParse(v["CollectedDate"]?.ToString(), out _)).GroupBy(v => DateTime.Parse(v["CollectedDate"].ToString()).Date);

                            for (int i = 0; i < MaxAge; i++)
                            {
                                // Example: if today is the 10th and MaxAge is 3, offsets 0, 1 and
                                // 2 look up the 10th, 9th and 8th, and data from the 7th is never
                                // read.
                                var referenceDate = DateTime.Now.AddDays(-i).Date;
                                var l2d = lv.FirstOrDefault(v => v.Key == referenceDate);
                                if (l2d is null)
                                {
                                    // A day without any group still gets an empty list under its
                                    // offset key.
                                    lResult2.Values[i] = new List<object[]>();
                                    continue;
                                }
                                foreach (var sessionEntry in l2d)
                                {
                                    try
                                    {
                                        // Each JSON property of the entry becomes a name/value
                                        // pair, with the value converted through ToObject<object>.
                                        var dicVals = sessionEntry.Children<JProperty>().ToDictionary(prop => prop.Name, prop => prop.Value?.ToObject<object>());

                                        // Rows follow the column order, and a column with no
                                        // matching property gets null: columns [A, B] over {"B":
                                        // 5} give [null, 5].
                                        var lValues = lResult2.Columns.Select(colName => dicVals.TryGetValue(colName, out var value) ? value : null).ToArray();

                                        // The key is created on the first successful row, so a day
                                        // whose entries all fail conversion ends up with no key at
                                        // all, not an empty list.
                                        if (!lResult2.Values.ContainsKey(i))
                                        {
                                            lResult2.Values[i] = new List<object[]>();
                                        }

                                        lResult2.Values[i].Add(lValues);
                                    }
                                    catch (Exception ex1)
                                    {
                                        // A malformed entry is logged by its JSON path and
                                        // skipped; the other entries of that day are still added.
                                        cLogManager.LogEntry("Error processing session entry '" + sessionEntry.Path + "'", LogLevels.Error);
                                        cLogManager.LogException(ex1, LogLevels.Error);
                                    }
                                }
                            }

                            // Display names replace the source names only after all rows have been
                            // built against the source names.
                            lResult2.Columns = lTableDef.Columns.Values.Select(v => v.Name).ToList();
                            var lResultList = new List<cHealthCardDetailsTable>(1) { lResult2 };
                            return lResultList;
                        }
                        else
                        {
                            cLogManager.LogEntry(String.Format("Could not get detailed Session information from citrix with id {0}. Session content is empty.", Sessionid), LogLevels.Warning);
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including the request itself, is logged and turns into a null
                // result after the finally block.
                cLogManager.LogException(ex);
            }
            finally
            {
                // The end is logged under the same condition as the start, so performance starts
                // and ends stay paired.
                if (cPerformanceLogger.IsActive && RequestInfo is object)
                    cPerformanceLogger.LogPerformanceEnd(LogDeep, lMethodeBase, RequestInfo.id, RequestInfo.created, lPerformTime);
                if (lMethodeBase is object)
                    cLogManager.LogMethodEnd(lMethodeBase);
            }
            return null;
        }



        /// <summary>
        /// Builds the server L7 latency details table the same way as the output-FPS method, but
        /// day offsets count back from RefTime instead of the current date.
        /// </summary>
        public async Task<List<cHealthCardDetailsTable>> GetSessionMetricsDetailsServerL7LatencyAsync(
            Guid Sessionid,
            string TenantId,
            cF4sdWebRequestInfo RequestInfo,
            int MaxAge,
            DateTime RefTime,
            int LogDeep,
            CancellationToken Token)
        {
            MethodBase lMethodeBase = null;

            if (cLogManager.DefaultLogger.IsDebug)
            {
                lMethodeBase = MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(lMethodeBase);
            }

            if (cPerformanceLogger.IsActive && RequestInfo is object)
            {
                if (lMethodeBase is null)
                    lMethodeBase = MethodBase.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, lMethodeBase, RequestInfo.id, RequestInfo.created);
            }

            var lPerformTime = DateTime.UtcNow;

            try
            {
                // With no table definition for server L7 latency, null is returned before any
                // request; logging still closes in finally.
                if (!Collector.ClusterConfig.Tables.TryGetValue(constTableNameSessionDetailsServerL7Latency, out cDataHistoryConfigTable lTableDef))
                    return null;

                var lUrl = string.Format(constCitrixSessionMetricsServerL7Latency, Sessionid);
                var lCommunication = (await this.GetCitrixCommunicationForSystemAsync(TenantId, true))?.Monitor.Request;

                if (lCommunication != null)
                {
                    var lResult = await lCommunication.RequestListAsync(lUrl);

                    if (lResult != null)
                    {
                        // Only the first response entry is read, and a Result that is not a JSON
                        // object makes the cast throw into the outer catch.
                        var lJResult = (JObject)lResult[0].Result;
                        List<cHealthCardDetailsTable> lList = new List<cHealthCardDetailsTable>();
                        var lJObjChildren = ((JToken)lJResult).Children();
                        if (lJResult["SessionMetrics"] is JArray lJSessionsArr)
                        {
                            // Source names serve as match keys against JSON property names until
                            // the rows are filled.
                            cHealthCardDetailsTable lResult2 = new cHealthCardDetailsTable()
                            {
                                Name = constTableNameSessionDetailsServerL7Latency,
                                Columns = lTableDef.Columns.Values.Select(v => v.SourceName).ToList(),
                                Values = new Dictionary<int, List<object[]>>()
                            };
                            var lv = lJSessionsArr
                                .Where(v => v["CollectedDate"] != null && DateTime.TryParse(v["CollectedDate"]?.ToString(), out _))
                                .GroupBy(v => DateTime.Parse(v["CollectedDate"].ToString()).Date);

                            // Key i means "i days before RefTime", so keys run from 0 to MaxAge - 1
                            // and days without data get an empty list.
                            for (int i = 0; i < MaxAge; i++)
                            {
                                // Only RefTime's date is used: a RefTime of the 10th at 23:00 with
                                // MaxAge 2 covers the 10th and the 9th.
                                var referenceDate = RefTime.AddDays(-i).Date;
                                var l2d = lv.FirstOrDefault(v => v.Key == referenceDate);
                                if (l2d is null)
                                {
                                    lResult2.Values[i] = new List<object[]>();
                                    continue;
                                }
                                foreach (var sessionEntry in l2d)
                                {
                                    try
                                    {
                                        var dicVals = sessionEntry.Children<JProperty>().ToDictionary(prop => prop.Name, prop => prop.Value?.ToObject<object>());

                                        var lValues = lResult2.Columns.Select(colName => dicVals.TryGetValue(colName, out var value) ? value : null).ToArray();

                                        // A day whose entries all fail conversion gets no key,
                                        // unlike a day without any group.
                                        if (!lResult2.Values.ContainsKey(i))
                                        {
                                            lResult2.Values[i] = new List<object[]>();
                                        }

                                        lResult2.Values[i].Add(lValues);
                                    }
                                    catch (Exception ex1)
                                    {
                                        // The failing entry is logged by its JSON path and
                                        // skipped, while the loop continues with the remaining
                                        // entries.
                                        cLogManager.LogEntry("Error processing session entry '" + sessionEntry.Path + "'", LogLevels.Error);
                                        cLogManager.LogException(ex1, LogLevels.Error);
                                    }
                                }
                            }
                            // Swaps in the display names once the row arrays are complete; the
                            // order matches the source names used to build them.
                            lResult2.Columns = lTableDef.Columns.Values.Select(v => v.Name).ToList();
                            return new List<cHealthCardDetailsTable>(1) { lResult2 };
                        }
                        else
                        {
                            // The warning is logged and the method returns null when the response
                            // has no "SessionMetrics" array.
                            cLogManager.LogEntry(String.Format("Could not get detailed Session information from citrix with id {0}. Session content is empty.", Sessionid), LogLevels.Warning);
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, the request included, is logged and leads to the null return
                // after the finally block.
                cLogManager.LogException(ex);
            }
            finally
            {
                // Mirrors the start condition so that every logged performance start gets a
                // matching end.
                if (cPerformanceLogger.IsActive && RequestInfo is object)
                    cPerformanceLogger.LogPerformanceEnd(LogDeep, lMethodeBase, RequestInfo.id, RequestInfo.created, lPerformTime);
                if (lMethodeBase is object)
                    cLogManager.LogMethodEnd(lMethodeBase);
            }
            return null;
        }
    }
}
