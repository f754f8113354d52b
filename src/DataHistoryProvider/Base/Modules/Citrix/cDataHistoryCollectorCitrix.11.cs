/*
 * Fetches Citrix session metrics for one session and turns them into a single health card detail
 * table, with one table builder for domain controller latency and one for frame rate. Each method
 * looks up its table configuration, formats a filter with the session id and gets the tenant's
 * Citrix communication object. It sends one list request, groups the returned SessionMetrics
 * entries by the calendar date of CollectedDate and fills one row list per day of age. Debug and
 * performance logging are opened before the work and closed in a finally block. Any missing piece
 * or exception gives null instead of a table.
 */
using LORDALIX.FASD.Base;
using LORDALIX.FASD.Base.Config;
using LORDALIX.FASD.Communication.Citrix;
using LORDALIX.Logging;
using LORDALIX.Matrix42.WebReportingApi;
using LORDALIX.VaultChannel;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Web.Administration;
using Newtonsoft.Json.Linq;
using MaterialIcons;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using static LORDALIX.FASD.Base.cF4SDHealthCardRawData;
using static LORDALIX.FASD.Base.tF4SDIO;
using static System.Net.Mime.MediaTypeNames;
using LORDALIX.F4SD.DisplayFormatting;
using MelneNo.Base.Modules.Citrix.Requests;

namespace LORDALIX.DataHistoryProvider.Base.Modules.Citrix
{
    public partial class cDataHistoryCollectorCitrix : cDataHistoryCollectorModule, SysaRo.DataSources.ISearchResultRelationProvider
    {
        /// <summary>
        /// Buckets are counted back from the local date of the server clock, so for MaxAge 3 the
        /// keys 0, 1 and 2 mean today, yesterday and the day before. A MaxAge of 0 or less gives a
        /// table with no day keys at all.
        /// </summary>
        private async Task<List<cF4SDHealthCardRawData.cHealthCardDetailsTable>> GetSessionMetricsDetailsDcLatencyAsync(Guid      Sessionid,                   // The ID of the citrix session
                                                                                                                       string    TenantId,                    // the id of the tenant selected in Cockpit 
                                                                                                                       cF4sdWebRequestInfo RequestInfo,                 // if set performance meta data are logged
                                                                                                                       int MaxAge,
                                                                                                                       int LogDeep = 0)
        {
            // CM stays null unless debug or performance logging needs the method handle, and the
            // finally block uses that null to decide whether to log the method end.
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            if (cPerformanceLogger.IsActive && RequestInfo != null)
            {
                if (CM == null)
                    CM = MethodBase.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, CM, RequestInfo.id, RequestInfo.created);
            }
            // Taken after the start log, in UTC, and handed to LogPerformanceEnd so it can measure
            // the duration of the call.
            var _startTime = DateTime.UtcNow;

            try
            {
                // The configured table supplies both the JSON property names (SourceName) used
                // while filling rows and the output column names (Name) set at the end. Without it
                // the method returns null, and the finally block still closes the logging.
                if (Collector.ClusterConfig.Tables.TryGetValue(constTableNameSessionDetailsDcLatency, out cDataHistoryConfigTable sessionTable) == false)
                {
                    return null;
                }
                // The session id fills the placeholder of the configured filter format.
                string strCitrixSessionFilter = string.Format(constCitrixSessionMetricsDcLatency, Sessionid);

                cCitrixCommunicationSystem comm = await GetCitrixCommunicationForSystemAsync(TenantId);
                if (comm == null)
                {
                    return null;
                }
                // Only the first result of the returned list is read below.
                cCitrixApiResultList resultList = await comm.Monitor.Request.RequestListAsync(strCitrixSessionFilter);

                if (resultList != null)
                {
                    JObject jObject = resultList[0].Result;

                    List<cF4SDHealthCardRawData.cHealthCardDetailsTable> returnValue = new List<cF4SDHealthCardRawData.cHealthCardDetailsTable>();

                    var rootObject = jObject.Children();
                    // When SessionMetrics is missing or is not an array, the warning in the else
                    // branch is logged and execution falls through to the final return of null.
                    if (jObject["SessionMetrics"] is JArray)
                    {
                        // Columns start as source names so that each row can be looked up by JSON
                        // property name, and they are replaced with display names after all rows
                        // are filled.
                        cF4SDHealthCardRawData.cHealthCardDetailsTable table = new cF4SDHealthCardRawData.cHealthCardDetailsTable
                        {
                            Name = constTableNameSessionDetailsDcLatency,
                            Columns = sessionTable.Columns.Values.Select(v => v.SourceName).ToList(),
                            Values = new Dictionary<int, List<object[]>>()
                        };
                        // The Where clause drops entries whose CollectedDate is absent or not
                        // parseable, so the DateTime.Parse inside GroupBy cannot throw. Two
                        // entries collected at different times on the same day fall into one
                        // group. The query is deferred and is enumerated again for each day looked
                        // up in the loop.
                        var sessionGroupedByDate = (jObject["SessionMetrics"] as JArray)
                            .Where((v) => ((JToken)v)["CollectedDate"] != null && DateTime.TryParse(((JToken)v)["CollectedDate"]?.ToString(), out DateTime _))
                            .GroupBy((v) => DateTime.Parse(((JToken)v)["CollectedDate"].ToString()).Date);
                        for (int i = 0; i < MaxAge; i++)
                        {
                            DateTime referenceDate = DateTime.Now.AddDays(-i).Date;
                            var foundGroup = sessionGroupedByDate.FirstOrDefault((v) => v.Key.Date == referenceDate);
                            if (foundGroup == null)
                            {
                                // An empty list is still stored, so every age from 0 to MaxAge-1
                                // exists as a key even when no metrics were collected that day.
                                table.Values[i] = new List<object[]>();
                                continue;
                            }
                            int sortIndex = 0;
                            foreach (var entry in foundGroup)
                            {
                                try
                                {
                                    // Each property of the metrics entry becomes a name-to-value
                                    // pair, with the JSON value converted to a plain object.
                                    Dictionary<string, object> dicVals = entry.Children<JProperty>().ToDictionary(prop => prop.Name, prop => prop.Value?.ToObject<object>());
                                    // Columns absent from the entry yield null, so every row array
                                    // has the same length and order as table.Columns.
                                    object[] values = table.Columns.Select(column =>
                                    {
                                        dicVals.TryGetValue(column, out object val);

                                        return val;
                                    }).ToArray();
                                    // Days that have a group get no list before their loop, so the
                                    // first entry of the day creates it.
                                    if (!table.Values.ContainsKey(i))
                                    {
                                        table.Values[i] = new List<object[]>();
                                    }
                                    table.Values[i].Add(values);
                                }
                                catch (Exception ex)
                                {
                                    cLogManager.LogEntry($"Error processing session entry '{entry.Path}'", LogLevels.Error);
                                    cLogManager.LogException(ex);
                                }
                                sortIndex++;
                            }
                        }
                        // Name and SourceName come from the same enumeration of the configured
                        // columns, so the display names line up with the values already placed by
                        // source name.
                        table.Columns = sessionTable.Columns.Values.Select(v => v.Name).ToList();
                        returnValue = new List<cF4SDHealthCardRawData.cHealthCardDetailsTable> { table };
                        return returnValue;
                    }
                    else
                    {
                        cLogManager.LogEntry($"Could not get detailed Session information from citrix with id {Sessionid}. Session content is empty.", LogLevels.Warning);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception in the request or the table building is logged, and the method
                // then returns null at its end.
                cLogManager.LogException(ex);
            }
            finally
            {
                // The finally block runs on the early returns as well, so each logged method begin
                // or performance start gets its matching end.
                if (cPerformanceLogger.IsActive && RequestInfo != null)
                {
                    cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, RequestInfo.id, RequestInfo.created, _startTime, null, 0);
                }
                if (CM != null)
                    cLogManager.LogMethodEnd(CM);
            }

            return null;
        }

        /// <summary>
        /// This is the same procedure as the DC latency method, but for the frame-rate table and
        /// filter. Token is not used by the shown code, and the day buckets are counted back from
        /// the date of RefTime.
        /// </summary>
        private async Task<List<cF4SDHealthCardRawData.cHealthCardDetailsTable>> GetSessionMetricsDetailsFpsAsync(Guid Sessionid,                    // The ID of the citrix session
                                                                                                                 string TenantId,                     // the id of the tenant selected in Cockpit 
                                                                                                                 cF4sdWebRequestInfo RequestInfo,                 // if set performance meta data are logged
                                                                                                                 int MaxAge,
                                                                                                                 DateTime RefTime,
                                                                                                                 int LogDeep = 0,
                                                                                                                 CancellationToken Token = default)
        {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            if (cPerformanceLogger.IsActive && RequestInfo != null)
            {
                if (CM == null)
                    CM = MethodBase.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, CM, RequestInfo.id, RequestInfo.created);
            }
            var _startTime = DateTime.UtcNow;

            try
            {
                // As in the latency method, a missing frame-rate table configuration returns null
                // before any Citrix request is made.
                if (Collector.ClusterConfig.Tables.TryGetValue(constTableNameSessionDetailsFps, out cDataHistoryConfigTable sessionTable) == false)
                {
                    return null;
                }
                string strCitrixSessionFilter = string.Format(constCitrixSessionMetricsFps, Sessionid);

                cCitrixCommunicationSystem comm = await GetCitrixCommunicationForSystemAsync(TenantId);
                if (comm == null)
                {
                    return null;
                }
                // Only the first result of the returned list is read below.
                cCitrixApiResultList resultList = await comm.Monitor.Request.RequestListAsync(strCitrixSessionFilter);

                if (resultList != null)
                {
                    JObject jObject = resultList[0].Result;

                    List<cF4SDHealthCardRawData.cHealthCardDetailsTable> returnValue = new List<cF4SDHealthCardRawData.cHealthCardDetailsTable>();

                    var rootObject = jObject.Children();
                    if (jObject["SessionMetrics"] is JArray)
                    {
                        cF4SDHealthCardRawData.cHealthCardDetailsTable table = new cF4SDHealthCardRawData.cHealthCardDetailsTable
                        {
                            Name = constTableNameSessionDetailsFps,
                            Columns = sessionTable.Columns.Values.Select(v => v.SourceName).ToList(),
                            Values = new Dictionary<int, List<object[]>>()
                        };
                        // Entries without a parseable CollectedDate are dropped before grouping,
                        // which keeps the DateTime.Parse inside GroupBy from throwing.
                        var sessionGroupedByDate = (jObject["SessionMetrics"] as JArray)
                            .Where((v) => ((JToken)v)["CollectedDate"] != null && DateTime.TryParse(((JToken)v)["CollectedDate"]?.ToString(), out DateTime _))
                            .GroupBy((v) => DateTime.Parse(((JToken)v)["CollectedDate"].ToString()).Date);
                        // The key i is the age in days, from 0 for RefTime's date up to MaxAge-1. Each day
                        // is present even when it has no rows, so the consumer can rely on
                        // contiguous keys.
                        for (int i = 0; i < MaxAge; i++)
                        {
                            // With a RefTime during the 10th of a month and a MaxAge of 2, the
                            // loop looks for metrics collected on the 10th (key 0) and on the 9th
                            // (key 1), whatever the current date is.
                            DateTime referenceDate = RefTime.AddDays(-i).Date;
                            var foundGroup = sessionGroupedByDate.FirstOrDefault((v) => v.Key.Date == referenceDate);
                            if (foundGroup == null)
                            {
                                table.Values[i] = new List<object[]>();
                                continue;
                            }
                            int sortIndex = 0;
                            foreach (var entry in foundGroup)
                            {
                                try
                                {
                                    // Each row is built from the entry's properties, and a column
                                    // missing in the entry is stored as null, so all rows keep the
                                    // column order.
                                    Dictionary<string, object> dicVals = entry.Children<JProperty>().ToDictionary(prop => prop.Name, prop => prop.Value?.ToObject<object>());
                                    object[] values = table.Columns.Select(column =>
                                    {
                                        dicVals.TryGetValue(column, out object val);

                                        return val;
                                    }).ToArray();
                                    if (!table.Values.ContainsKey(i))
                                    {
                                        table.Values[i] = new List<object[]>();
                                    }
                                    // An entry whose conversion throws never reaches this line, so
                                    // a day's list can hold fewer rows than the day's group has
                                    // entries.
                                    table.Values[i].Add(values);
                                }
                                catch (Exception ex)
                                {
                                    cLogManager.LogEntry($"Error processing session entry '{entry.Path}'", LogLevels.Error);
                                    cLogManager.LogException(ex);
                                }
                                sortIndex++;
                            }
                        }
                        // After filling, the source names are swapped for the configured display
                        // names in the same order.
                        table.Columns = sessionTable.Columns.Values.Select(v => v.Name).ToList();
                        returnValue = new List<cF4SDHealthCardRawData.cHealthCardDetailsTable> { table };
                        return returnValue;
                    }
                    else
                    {
                        // When SessionMetrics is not an array, no table is built and the method
                        // ends with null after this warning.
                        cLogManager.LogEntry($"Could not get detailed Session information from citrix with id {Sessionid}. Session content is empty.", LogLevels.Warning);
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown, so callers get null on failure rather
                // than an exception.
                cLogManager.LogException(ex);
            }
            finally
            {
                if (cPerformanceLogger.IsActive && RequestInfo != null)
                {
                    cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, RequestInfo.id, RequestInfo.created, _startTime, null, 0);
                }
                if (CM != null)
                    cLogManager.LogMethodEnd(CM);
            }

            // Reached after a caught exception, after a null result list, or after the
            // SessionMetrics warning.
            return null;
        }
    }
}
