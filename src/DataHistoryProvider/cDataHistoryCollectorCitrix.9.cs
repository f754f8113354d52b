/*
 * Fetches time-series metrics for one Citrix session and turns them into health card detail
 * tables. One method reads the output-bandwidth-available table and the other reads the input-FPS
 * table. Each method looks up its table config and formats a query with the session id. It then
 * gets the tenant's Citrix communication, requests the list and groups the returned SessionMetrics
 * rows by the calendar day of their CollectedDate. Rows land in Values under a day offset from
 * RefTime. The methods share only the collector's cluster config and the logging and performance
 * helpers, and every failure path ends in null.
 */
#define KEEP_REQUEST_RESULT

using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Reflection;
using LORDALIX.FASD.Base;
using LORDALIX.FASD.Communication.Citrix;
using LORDALIX.Logging;

using static LORDALIX.FASD.Base.cF4SDHealthCardRawData;
using static LORDALIX.DataHistoryProvider.CitrixDetailed;
using static SysaRo.DataSources.cVSConnectionComparer_Json;
using static SysaRo.Helpers.SchedulerTaskManager;

using SysaRo.DataSources;
using SysaRo.Helpers;
using LORDALIX.DataHistorian_2023;
using PerformanceLogger;
using LORDALIX.FASD.Base.DataSource;
using static LORDALIX.DataHistoryProvider.DataHistoryMetricsReader;
namespace LORDALIX.DataHistoryProvider
{
    public partial class cDataHistoryCollectorCitrix : cDataHistoryCollectorModule, ISearchResultRelationProvider
    {
        /// <summary>
        /// RefTime sets day offset 0 and MaxAge is how many offsets are filled. With MaxAge 2 and
        /// RefTime on day D, key 0 holds rows collected on D and key 1 holds rows from D-1. Rows
        /// from any other day are dropped.
        /// </summary>
        private async Task<List<cF4SDHealthCardRawData.cHealthCardDetailsTable>> GetSessionMetricsDetailsOutputBandwidthAvailableAsync(Guid Sessionid, string TenantId, cF4sdWebRequestInfo RequestInfo, int MaxAge = 2, DateTime RefTime = new DateTime(), int LogDeep = 0, CancellationToken Token = default(CancellationToken))
        {
            // m is resolved only when debug or performance logging needs it, and the finally block
            // reuses the same m.
            MethodBase m = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                m = MethodInfo.GetCurrentMethod();
                cLogManager.LogMethodBegin(m);
            }
            if (cPerformanceLogger.IsActive && RequestInfo != null)
            {
                if (m == null) m = MethodInfo.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, m, RequestInfo.id, RequestInfo.created );
            }
            // PerfStart is taken before the try so the finally block can report the elapsed time
            // on every exit, early null returns included.
            DateTime PerfStart = DateTime.UtcNow;
            try
            {
            // Without a config for this table no Citrix request is made. tabCfg supplies both the
            // JSON source names used for reading and the output column names.
            if (!Collector.ClusterConfig.Tables.TryGetValue(constTableNameSessionDetailsOutputBandwidthAvailable, out cDataHistoryConfigTable tabCfg))
                return null;

            // Request additional information
            string query = string.Format(constCitrixSessionMetricsOutputBandwidthAvailable, Sessionid );

            // Retrieve citrix parser for current tenant and request data
            cCitrixCommunication CitCom = await GetCitrixCommunicationForTenantAsync(TenantId, true);
            // A null communication object for the tenant ends the call with null.
            if (CitCom == null)
                return null;

            cCitrixCommunication.cCitrixResultList result = await CitCom.RequestListAsync(query);
            if (result != null)
            {
                // Only the first result entry is read, and its Result object must carry a
                // SessionMetrics array.
                JObject sessdetails = result[0].Result;
                List<cF4SDHealthCardRawData.cHealthCardDetailsTable> ret = new List<cF4SDHealthCardRawData.cHealthCardDetailsTable>();
                IEnumerable<JToken> sesvalues = ((JToken)sessdetails).Children();
                if (sessdetails["SessionMetrics"] is JArray values)
                {
                    // Columns start as SourceName values so each row can be looked up by the JSON
                    // property names.
                    var tblEntry = new LORDALIX.FASD.Base.cF4SDHealthCardRawData.cHealthCardDetailsTable()
                    {
                        Name = constTableNameSessionDetailsOutputBandwidthAvailable,
                        Columns = (from v in tabCfg.Columns.Values select v.SourceName).ToList(),
                        Values = new Dictionary<int, List<object[]>>()
                    };
                    // Run over last days

                    var splitByDates = values.Where(v => v["CollectedDate"] != null && DateTime.TryParse(v["CollectedDate"]?.ToString(), out DateTime _))
                    .GroupBy(v => DateTime.Parse(v["CollectedDate"].ToString()).Date);

                    // Each offset i is checked against the grouped days, so the output has keys 0
                    // to MaxAge-1 and no others.
                    for (int i = 0; i < MaxAge; i++)
                    {
                        var referenceDate = RefTime.AddDays(-i).Date;

                        // GroupBy is deferred, so this lookup re-runs the filter and grouping over
                        // all values on every pass of the loop.
                        var filteredEntries = splitByDates.FirstOrDefault(v => v.Key == referenceDate);

                        // A day without entries still gets an empty list, so callers see every
                        // offset present.
                        if (filteredEntries == null)
                        {
                            tblEntry.Values[i] = new List<object[]>();
                            continue;
                        }
                        foreach (JToken entry in filteredEntries)
                        {
                            try
                            {
                                // Only the entry's top-level properties are mapped. A column whose
                                // SourceName matches none of them gets the null fallback passed to
                                // Get.
                                Dictionary<string, object> dicVals = entry.Children<JProperty>().ToDictionary(prop => prop.Name, prop => prop.Value?.ToObject<object>());
                                object[] row = (from c in tblEntry.Columns select dicVals.Get(c, null)).ToArray();
                                // Because empty days already continued, the key is missing only
                                // for the first row of a day, which creates the list.
                                if (!tblEntry.Values.ContainsKey(i))
                                {
                                    tblEntry.Values[i] = new List<object[]>();
                                }
                                tblEntry.Values[i].Add(row);
                            }
                            catch (Exception exp)
                            {
                                // A failing entry is logged with its JSON path and skipped, and
                                // the remaining rows of that day are still added.
                                cLogManager.LogEntry($"Error processing session entry '{entry.Path}'", LogLevels.Error);
                                cLogManager.LogException(exp);
                            }
                        }
                    }
                    // Columns must be matched after parsing due to the complex sub keys
                    tblEntry.Columns = (from v in tabCfg.Columns.Values select v.Name).ToList();
                    // The rename keeps row positions aligned, because both column lists are built
                    // from the same tabCfg.Columns.Values sequence.
                    return new List<cF4SDHealthCardRawData.cHealthCardDetailsTable>() { tblEntry };
                }
                // Reached when the result has no SessionMetrics array, and the method then returns
                // null.
                cLogManager.LogEntry($"Could not get detailed Session information from citrix with id {Sessionid}. Session content is empty.", LogLevels.Warning);
            }
            return null;
            }
            catch (Exception exp)
            {
            // Any exception, such as a failed request or a date that DateTime.Parse rejects, is
            // logged and turned into null instead of reaching the caller.
            cLogManager.LogException(exp);
            return null;
            }
            finally
            {
                // The finally block runs on every return path, so each started performance
                // measurement gets an end entry.
                if (cPerformanceLogger.IsActive && RequestInfo != null)
                {
                    cPerformanceLogger.LogPerformanceEnd(LogDeep, m, RequestInfo.id, RequestInfo.created,  PerfStart);
                }
                if (m != null)
                    cLogManager.LogMethodEnd(m);

            }
        }

        /// <summary>
        /// Follows the same flow as the bandwidth method, but for the input-FPS table and its query
        /// constant. It takes no cancellation token.
        /// </summary>
        private async Task<List<cF4SDHealthCardRawData.cHealthCardDetailsTable>> GetSessionMetricsDetailsInputFpsAsync(Guid Sessionid, string TenantId, cF4sdWebRequestInfo RequestInfo, int MaxAge = 2, DateTime RefTime = new DateTime(), int LogDeep = 0)
        {
          // m is created only when a logger needs it and is shared with the finally block.
          MethodBase m = null;
          if (cLogManager.DefaultLogger.IsDebug)
          {
            m = MethodInfo.GetCurrentMethod();
            cLogManager.LogMethodBegin(m);
          }
          if (cPerformanceLogger.IsActive && RequestInfo != null)
          {
            if (m == null) m = MethodInfo.GetCurrentMethod();
            cPerformanceLogger.LogPerformanceStart(LogDeep, m, RequestInfo.id, RequestInfo.created);
          }
          DateTime PerfStart = DateTime.UtcNow;
          try
          {
            // A missing config for the input-FPS table returns null before any request is sent.
            if (!Collector.ClusterConfig.Tables.TryGetValue(constTableNameSessionDetailsInputFps, out cDataHistoryConfigTable tabCfg))
              return null;

            // Request additional information
            string query = string.Format(constCitrixSessionMetricsInputFps, Sessionid );

            // Retrieve citrix parser for current tenant and request data
            cCitrixCommunication CitCom = await GetCitrixCommunicationForTenantAsync(TenantId, true);
            if (CitCom == null)
              return null;

            cCitrixCommunication.cCitrixResultList result = await CitCom.RequestListAsync(query);
            if (result != null)
            {
              // Only the first entry of the result list is read.
              JObject sessdetails = result[0].Result;
              List<cF4SDHealthCardRawData.cHealthCardDetailsTable> ret = new List<cF4SDHealthCardRawData.cHealthCardDetailsTable>();
              IEnumerable<JToken> sesvalues = ((JToken)sessdetails).Children();
              if (sessdetails["SessionMetrics"] is JArray values)
              {
                var tblEntry = new LORDALIX.FASD.Base.cF4SDHealthCardRawData.cHealthCardDetailsTable()
                {
                  Name = constTableNameSessionDetailsInputFps,
                  Columns = (from v in tabCfg.Columns.Values select v.SourceName).ToList(),
                  Values = new Dictionary<int, List<object[]>>()
                };
                // The filter checks that CollectedDate text parses, but the group key comes from
                // Json.NET's DateTime conversion of the token. If that conversion throws, the
                // outer catch returns null.
                var splitByDates = values.Where(v => v["CollectedDate"] != null && DateTime.TryParse(v["CollectedDate"]?.ToString(), out DateTime _))
                .GroupBy(v => v["CollectedDate"].ToObject<DateTime>().Date);

                for (int i = 0; i < MaxAge; i++)
                {
                  // Day offset i maps to the calendar date i days before RefTime; the time of day
                  // is dropped on both sides of the comparison.
                  var referenceDate = RefTime.AddDays(-i).Date; 

                  var filteredEntries = splitByDates.FirstOrDefault(v => v.Key == referenceDate);

                  if (filteredEntries == null)
                  {
                    // An empty list keeps a key for every offset even when Citrix returned nothing
                    // for that day.
                    tblEntry.Values[i] = new List<object[]>();
                    continue;
                  }

                  // Run over last days

                  foreach (JToken entry in filteredEntries)
                  {
                    try
                    {
                      // Property values become plain objects and are looked up by SourceName;
                      // properties that no column uses are ignored.
                      Dictionary<string, object> dicVals = entry.Children<JProperty>().ToDictionary(prop => prop.Name, prop => prop.Value?.ToObject<object>());
                      object[] row = (from c in tblEntry.Columns select dicVals.Get(c, null)).ToArray();
                      if (!tblEntry.Values.ContainsKey(i))
                      {
                        tblEntry.Values[i] = new List<object[]>();
                      }
                      tblEntry.Values[i].Add(row);
                    }
                    catch (Exception exp)
                    {
                      // Bad entries are logged and skipped without aborting the day or the table.
                      cLogManager.LogEntry($"Error processing session entry '{entry.Path}'", LogLevels.Error);
                      cLogManager.LogException(exp);
                    }
                  }
                }

                // Columns must be matched after parsing due to the complex sub keys
                tblEntry.Columns = (from v in tabCfg.Columns.Values select v.Name).ToList();
                // The result is a single-element list holding the one table, in the same shape the
                // bandwidth method returns.
                return new List<cF4SDHealthCardRawData.cHealthCardDetailsTable>() { tblEntry };
              }

              // Logged when the response has no SessionMetrics array; the method then falls
              // through to null.
              cLogManager.LogEntry($"Could not get detailed Session information from citrix with id {Sessionid}. Session content is empty.", LogLevels.Warning);
            }
            return null;
          }
          catch (Exception exp)
          {
            // Errors are swallowed here, so callers must treat null as the only failure signal.
            cLogManager.LogException(exp);
            return null;
          }
          finally
          {
            // The performance end entry is written only under the same condition as its start
            // entry, keeping the pair matched.
            if (cPerformanceLogger.IsActive && RequestInfo != null)
            {
              cPerformanceLogger.LogPerformanceEnd(LogDeep, m, RequestInfo.id, RequestInfo.created, PerfStart);
            }
            if (m != null)
              cLogManager.LogMethodEnd(m);

          }
        }
    }
}
