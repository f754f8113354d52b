/*
 * Builds the per-day WAN latency details table for one Citrix session from the monitoring API. It
 * reads the table's column configuration from the cluster config, requests the session's metrics
 * through the tenant's Citrix communication system, and groups the returned samples by the
 * calendar date of CollectedDate. It then fills one row list per day age, from 0 up to MaxAge - 1.
 * Each row follows the configured columns' source names, and the column list is swapped for the
 * configured names before the single-table list is returned. Failure paths outside single-entry
 * processing return null, and debug and performance logging wrap the whole call.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using LORDALIX.FASD.Base;
using LORDALIX.FASD.Communication.Citrix;
using LORDALIX.Logging;
using SysaRo.DataSources;
using System.IO;

namespace LORDALIX.DataHistoryProvider.Base.Modules.Citrix
{
    public partial class cDataHistoryCollectorCitrix : cDataHistoryCollectorModule, ISearchResultRelationProvider
    {
        /// <summary>
        /// Collector function for the session WAN latency details table, using the Citrix monitoring API
        /// </summary>
        /// <param name="Sessionid"></param>
        /// <param name="TenantId"></param>
        /// <param name="RequestInfo"></param>
        /// <param name="MaxAge"></param>
        /// <param name="LogDeep"></param>
        /// <returns></returns>
        private async Task<List<cF4SDHealthCardRawData.cHealthCardDetailsTable>> GetSessionMetricsDetailsWanLatencyAsync(Guid Sessionid, string TenantId, cF4sdWebRequestInfo RequestInfo, int MaxAge, int LogDeep)
        {
            // The method info is fetched only when a logger needs it, and the finally block checks
            // it for null before logging the method end.
            MethodBase lvMethodInfo = null;
            // The start time is taken before the try block so the finally block can report the
            // elapsed time on every exit path.
            DateTime lvProcessStart = DateTime.UtcNow;
            
            try
            {
                if (cLogManager.DefaultLogger.IsDebug)
                {
                    lvMethodInfo = MethodInfo.GetCurrentMethod();
                    cLogManager.LogMethodBegin(lvMethodInfo);
                }
                if (cPerformanceLogger.IsActive && RequestInfo != null) 
                { 
                    if(lvMethodInfo == null) lvMethodInfo = MethodInfo.GetCurrentMethod();
                    cPerformanceLogger.LogPerformanceStart(LogDeep, lvMethodInfo, RequestInfo.id, RequestInfo.created); 
                }

                // Without a configured table there are no columns to map the data to, so nothing
                // is returned.
                if (!Collector.ClusterConfig.Tables.TryGetValue(constTableNameSessionDetailsWanLatency, out cDataHistoryConfigTable lvTableConfig))
                {
                    return null;
                }

                string lvSessionBaseUrlFormatString = string.Format(constCitrixSessionMetricsWanLatency, Sessionid);

                // try communication system
                cCitrixCommunicationSystem lvCommunicationSystem = await this.GetCitrixCommunicationForSystemAsync(TenantId, backgroundActions: true);
                // If no communication system is available for the tenant, null is returned.
                if (lvCommunicationSystem == null) return null;

                cCitrixApiResultList SessionMetricsList = await lvCommunicationSystem.Monitor.Request.RequestListAsync(lvSessionBaseUrlFormatString);
                if (SessionMetricsList != null)
                {
                    // Only the first result in the list is read.
                    JObject SessionMetricsJson = SessionMetricsList[0].Result;

                    var metrics = SessionMetricsJson["SessionMetrics"] as JArray;
                    if(metrics != null)
                    {
                        var table = new cF4SDHealthCardRawData.cHealthCardDetailsTable
                        { 
                            Name = constTableNameSessionDetailsWanLatency,
                            Columns = lvTableConfig.Columns.Values.Select(v => v.SourceName).ToList(),
                            Values = new Dictionary<int, List<object[]>>()
                        };

						// Entries without a parseable CollectedDate are dropped, and grouping on
						// .Date puts all samples from the same day under one key.
						var groups = metrics
						.Where(v => v["CollectedDate"] != null && DateTime.TryParse(v["CollectedDate"]?.ToString(), out _))
						.GroupBy(v => DateTime.Parse(v["CollectedDate"].ToString()).Date);
                        
                        // Age 0 is today and age 1 is yesterday, so a MaxAge of 3 covers today and
                        // the two days before it; a MaxAge of 0 or less leaves Values empty.
                        for (int age = 0; age < MaxAge; age++)
                        {
                            var referenceDate = DateTime.Now.AddDays(-age).Date;
                            var group  = groups.FirstOrDefault(v => v.Key == referenceDate);
                            // A day without samples still gets an empty list, so every age in
                            // range has a key.
                            if (group == null)
                            {
                                table.Values[age] = new List<object[]>();
                                continue;
                            }
                            foreach (var item in group)
                            {
                                try
                                {
                                    var jobj = item.Children<JProperty>().ToDictionary(prop => prop.Name, prop => prop.Value?.ToObject<object>());

                                    // Values are looked up by source name, and a missing or null
                                    // value becomes DBNull; for columns [A, B] and an entry
                                    // holding only A=5, the row is [5, DBNull].
                                    var row = table.Columns.Select(col => jobj.TryGetValue(col, out var val) ? val ?? DBNull.Value : DBNull.Value).ToArray();

                                    // This check is needed because the key does not exist yet when
                                    // the first row of a day is added.
                                    if (!table.Values.ContainsKey(age))
                                    {
                                        table.Values[age] = new List<object[]>();
                                    }
                                    table.Values[age].Add(row);

                                }
                                catch (Exception ex)
                                {
                                    // A failing entry is logged and skipped, and the remaining
                                    // entries are still processed.
                                    cLogManager.LogEntry($"Error processing session entry '{item.Path}'", LogLevels.Error);
                                    cLogManager.LogException(ex, LogLevels.Error);
                                }
                            }
                        }
                        // The rows were built against source names, and the columns now switch to
                        // the configured names; both lists keep the same order because they come
                        // from the same collection.
                        table.Columns = lvTableConfig.Columns.Values.Select((v) => v.Name).ToList();
                        return new List<cF4SDHealthCardRawData.cHealthCardDetailsTable>(1) { table };
                    }
                    else
                    {
						// The metrics array is missing, so a warning is logged and the method
						// falls through to return null.
						cLogManager.LogEntry($"Could not get detailed Session information from citrix with id {Sessionid}. Session content is empty.", LogLevels.Warning);
					}
                }
                
			}
            catch (Exception lvEx)
            {
                // Any other exception is logged and ends in a null result.
                cLogManager.LogException(lvEx);
            }
            finally
            {
                if (cPerformanceLogger.IsActive && RequestInfo != null) 
                { 
                    cPerformanceLogger.LogPerformanceEnd(LogDeep, lvMethodInfo, RequestInfo.id, RequestInfo.created, lvProcessStart);
                }
                if (lvMethodInfo != null) cLogManager.LogMethodEnd(lvMethodInfo);
            }
            return null;
        }
    }
}
