/*
 * Fetches per-session Citrix metrics (output bandwidth in one method, output frames per second in
 * the other) and turns them into a single day-bucketed health card details table. Each method
 * looks up its table configuration, formats a request URI with the session GUID, obtains the
 * tenant's Citrix communication object and reads the "SessionMetrics" array from the first result.
 * Entries are grouped by the calendar date of their "CollectedDate" and laid into buckets keyed by
 * day offset from today, with one row per entry. Any missing prerequisite or a caught exception
 * yields null, while debug and performance logging bracket the whole call.
 */
using SysaRo;
using SysaRo.Asmenium;
using SysaRo.DataSources;
using LORDALIX.FASD.Base;
using LORDALIX.FASD.Base.cF4SDHealthCardRawData;
using LORDALIX.FASD.Communication.Citrix;
using LORDALIX.FASD.DatabaseSupport;
using LORDALIX.Logging;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using static LORDALIX.FASD.Base.F4SDRESTfulAPI;

namespace LORDALIX.DataHistoryProvider
{
    public partial class cDataHistoryCollectorCitrix : cDataHistoryCollectorModule, ISearchResultRelationProvider
    {
        /// <summary>
        /// Get performance metrics details for a specific session (scope is limited to bandwidth since we can't get access to other counters)
        /// GetSessionMetricsDetailsOutputBandwidthUsedAsync
        /// </summary>
        /// <param name="Sessionid"></param>
        /// <param name="TenantId"></param>
        /// <param name="RequestInfo"></param>
        /// <param name="MaxAge"></param>
        /// <param name="LogDeep"></param>
        /// <returns></returns>
        private async Task<List<cHealthCardDetailsTable>> GetSessionMetricsDetailsOutputBandwidthUsedAsync(Guid Sessionid, string TenantId,
            cF4sdWebRequestInfo RequestInfo, int MaxAge, int LogDeep)
        {
            {
                // The method handle is resolved only when debug or performance logging needs it,
                // so it stays null when both are off.
                MethodBase LM = null;
                if (cLogManager.DefaultLogger.IsDebug)
                {
                    LM = System.Reflection.MethodInfo.GetCurrentMethod();
                    cLogManager.LogMethodBegin(LM);
                }
                // Performance timing is tied to a request, so it is skipped when no RequestInfo is
                // supplied; the finally block checks the same condition.
                if (cPerformanceLogger.IsActive && RequestInfo != null)
                {
                    if (LM == null) LM = System.Reflection.MethodInfo.GetCurrentMethod();
                    cPerformanceLogger.LogPerformanceStart(LogDeep, LM, RequestInfo.id, RequestInfo.created);
                }
                // Captured before the try so that the finally block can report elapsed time on
                // every exit path, including the early returns.
                DateTime methodStartUTC = DateTime.UtcNow;
                try
                {
                    // Table config
                    if (!Collector.ClusterConfig.Tables.TryGetValue(constTableNameSessionDetailsOutputBandwidthUsed, out cDataHistoryConfigTable tableConfig))
                    {
                        // Without a configured table there are no column mappings to build rows
                        // from, so the method gives up and returns null rather than an empty list.
                        return null;
                    }
                    // Get session details from the Citrix API using the provided Session GUID
                    string RequestUri = String.Format(constCitrixSessionMetricsOutputBandwidthUsed, Sessionid);
                    // The `as` cast also turns a communication object of another type into null,
                    // which the next check treats like a missing connection.
                    cCitrixCommunication CitrixCom = await GetCitrixCommunicationForTenantAsync(TenantId, true).ConfigureAwait(false) as cCitrixCommunication;
                    if (CitrixCom == null)
                    {
                        return null;
                    }
                    cCitrixCommunication.cCitrixResultList res = await CitrixCom.RequestListAsync(RequestUri, false, false).ConfigureAwait(false);
                    if (res != null)
                    {
                        // Only the first result entry is read, and all metrics for the session are
                        // expected inside it.
                        JObject JData = res[0].Result;
                        List<cHealthCardDetailsTable> ret = new List<cHealthCardDetailsTable>();

                        // Group by date (grouping by day)
                        // All results relative to sessions metrics bandwidth, the "SessionMetrics" array is the delimiter for sessions data
                        if (JData["SessionMetrics"] is JArray Data)
                        {
                            // We should always be getting a json dataset unless something related to the API query is wrong.
                            cHealthCardDetailsTable table = new cHealthCardDetailsTable()
                            {
                                Name = constTableNameSessionDetailsOutputBandwidthUsed,
                                Columns = tableConfig.Columns.Values.Select(v => v.SourceName).ToList(),
                                Values = new Dictionary<int, List<object[]>>()
                            };

                            // First we lookup for the "CollectedDate" and parse it for grouping by date
                            var groups = Data.Where(v => v["CollectedDate"] != null && DateTime.TryParse(v["CollectedDate"]?.ToString(), out _)).GroupBy(v => DateTime.Parse(v["CollectedDate"].ToString()).Date);

                            // Bucket key i is the day offset from today's local date. For example,
                            // MaxAge 3 produces keys 0 (today), 1 (yesterday) and 2 (two days
                            // ago). Older metrics are dropped, and a MaxAge of zero or less leaves
                            // Values empty.
                            for (int i = 0; i < MaxAge; i++)
                            {
                                var referenceDate = DateTime.Now.AddDays(-i).Date;

                                // The group key is the parsed date of "CollectedDate" with its
                                // time cut off, so this matches only entries whose date equals the
                                // reference day.
                                var valueGroup = groups.FirstOrDefault(v => v.Key.Equals(referenceDate));
                                if (valueGroup == null)
                                {
                                    // Days with no metrics still get an empty list, so callers see
                                    // a key for every offset in range.
                                    table.Values[i] = new List<object[]>();
                                }
                                else
                                {
                                    foreach (JToken value in valueGroup)
                                    {
                                        try
                                        {
                                            // Maps each JSON property name to its value, with
                                            // primitive tokens converted to their plain .NET
                                            // values.
                                            var dicVals = value.Children<JProperty>().ToDictionary(prop => prop.Name, prop => prop.Value?.ToObject<object>());
                                            // Builds the row in the order of table.Columns, which
                                            // at this point holds the configured SourceName
                                            // values. A column with no matching JSON property
                                            // becomes null, so every row has exactly one slot per
                                            // configured column.
                                            var objArr = table.Columns.Select(column =>
                                            {
                                                dicVals.TryGetValue(column, out var val);
                                                return val;
                                            }).ToArray();

                                            // Unlike empty days, a day that has data gets its list
                                            // only when its first row succeeds. If every entry of
                                            // that day throws, key i is never added.
                                            if (!table.Values.ContainsKey(i))
                                            {
                                                table.Values[i] = new List<object[]>();
                                            }
                                            table.Values[i].Add(objArr);
                                        }
                                        catch (Exception e)
                                        {
                                            // A faulty entry is logged with its JSON path and
                                            // skipped, so the remaining entries and days are still
                                            // processed.
                                            cLogManager.LogEntry($"Error processing session entry '{value.Path}'", LogLevels.Error);
                                            cLogManager.LogException(e, LogLevels.Error);
                                        }
                                    }
                                }
                            }

                            // Column headers switch from source names to display names. Both lists
                            // come from enumerating the same configured collection, so row
                            // positions still line up with the headers.
                            table.Columns = tableConfig.Columns.Values.Select(v => v.Name).ToList();
                            ret = new List<cHealthCardDetailsTable> { table };
                            return ret;
                        }
                        else
                        {
                            // A missing or non-array "SessionMetrics" is only logged as a warning,
                            // and the method then falls through to return null.
                            cLogManager.LogEntry($"Could not get detailed Session information from citrix with id {Sessionid}. Session content is empty.", LogLevels.Warning);
                        }
                    }

                    return null;
                }
                catch (Exception e)
                {
                    // Any exception outside the per-entry handler is logged, and control continues
                    // to the null return after the finally block.
                    cLogManager.LogException(e, LogLevels.Error);
                }
                finally
                {
                    // Runs on every exit, so performance end and method end are logged even after
                    // an early return or a caught exception.
                    if (cPerformanceLogger.IsActive && RequestInfo != null)
                    {
                        cPerformanceLogger.LogPerformanceEnd(LogDeep, LM, RequestInfo.id, RequestInfo.created, methodStartUTC);
                    }
                    if (LM != null) cLogManager.LogMethodEnd(LM);
                }
                // Reached only after the outer catch has handled an exception.
                return null;
            }
        }

        /// <summary>
        /// Get performance metrics details for a specific session (scope is limited to FPS since we can't get access to other counters)
        /// GetSessionMetricsDetailsOutputFpsAsync
        /// </summary>
        /// <param name="Sessionid"></param>
        /// <param name="TenantId"></param>
        /// <param name="RequestInfo"></param>
        /// <param name="MaxAge"></param>
        /// <param name="RefTime"></param>
        /// <param name="LogDeep"></param>
        /// <param name="Token"></param>
        /// <returns></returns>
        private async Task<List<cHealthCardDetailsTable>> GetSessionMetricsDetailsOutputFpsAsync(Guid Sessionid, string TenantId,
            cF4sdWebRequestInfo RequestInfo, int MaxAge, DateTime RefTime, int LogDeep, CancellationToken Token)
        {
            {
                // Same logging setup as the bandwidth method: the method handle is looked up only
                // when debug or performance logging is active.
                MethodBase LM = null;
                if (cLogManager.DefaultLogger.IsDebug)
                {
                    LM = System.Reflection.MethodInfo.GetCurrentMethod();
                    cLogManager.LogMethodBegin(LM);
                }
                // Performance start is logged only when RequestInfo exists, matching the check in
                // the finally block.
                if (cPerformanceLogger.IsActive && RequestInfo != null)
                {
                    if (LM == null) LM = System.Reflection.MethodInfo.GetCurrentMethod();
                    cPerformanceLogger.LogPerformanceStart(LogDeep, LM, RequestInfo.id, RequestInfo.created);
                }
                // Taken before the try so that elapsed time covers every return path.
                DateTime methodStartUTC = DateTime.UtcNow;
                try
                {
                    // Table config
                    if (!Collector.ClusterConfig.Tables.TryGetValue(constTableNameSessionDetailsOutputFps, out cDataHistoryConfigTable tableConfig))
                    {
                        // No configured frames-per-second table means no column mapping, so null
                        // is returned.
                        return null;
                    }
                    // Get session details from the Citrix API using the provided Session GUID
                    string RequestUri = String.Format(constCitrixSessionMetricsOutputFps, Sessionid);
                    // A null or differently typed communication object both end in the null return
                    // below.
                    cCitrixCommunication CitrixCom = await GetCitrixCommunicationForTenantAsync(TenantId, true).ConfigureAwait(false) as cCitrixCommunication;
                    if (CitrixCom == null)
                    {
                        return null;
                    }
                    cCitrixCommunication.cCitrixResultList res = await CitrixCom.RequestListAsync(RequestUri, false, false).ConfigureAwait(false);
                    if (res != null)
                    {
                        // Metrics are read only from the first entry of the result list.
                        JObject JData = res[0].Result;
                        List<cHealthCardDetailsTable> ret = new List<cHealthCardDetailsTable>();

                        // Group by date (grouping by day)
                        // All results relative to sessions metrics, the "SessionMetrics" array is the delimiter for sessions data
                        if (JData["SessionMetrics"] is JArray Data)
                        {
                            // We should always be getting a json dataset unless something related to the API query is wrong.
                            cHealthCardDetailsTable table = new cHealthCardDetailsTable()
                            {
                                Name = constTableNameSessionDetailsOutputFps,
                                Columns = tableConfig.Columns.Values.Select(v => v.SourceName).ToList(),
                                Values = new Dictionary<int, List<object[]>>()
                            };

                            // First we lookup for the "CollectedDate" and parse it for grouping by date
                            var groups = Data.Where(v => v["CollectedDate"] != null && DateTime.TryParse(v["CollectedDate"]?.ToString(), out _)).GroupBy(v => DateTime.Parse(v["CollectedDate"].ToString()).Date);

                            // Buckets run from offset 0 (today) to MaxAge - 1 (the oldest day
                            // kept). Entries dated outside this window or in the future are not
                            // placed anywhere.
                            for (int i = 0; i < MaxAge; i++)
                            {
                                // Uses the local clock, so the reference days follow the server's
                                // local date rather than UTC.
                                var referenceDate = DateTime.Now.AddDays(-i).Date;

                                var valueGroup = groups.FirstOrDefault(v => v.Key.Equals(referenceDate));
                                if (valueGroup == null)
                                {
                                    // An empty list marks a day inside the window that has no
                                    // samples.
                                    table.Values[i] = new List<object[]>();
                                }
                                else
                                {
                                    foreach (JToken value in valueGroup)
                                    {
                                        try
                                        {
                                            // The property-name-to-value lookup lets rows be
                                            // assembled by configured source name, whatever order
                                            // the JSON fields arrive in.
                                            var dicVals = value.Children<JProperty>().ToDictionary(prop => prop.Name, prop => prop.Value?.ToObject<object>());
                                            // Produces one value per configured column in
                                            // configuration order, with null for fields the API
                                            // did not return.
                                            var objArr = table.Columns.Select(column =>
                                            {
                                                dicVals.TryGetValue(column, out var val);
                                                return val;
                                            }).ToArray();
                                            // The list for this day is created lazily with its
                                            // first successful row.
                                            if (!table.Values.ContainsKey(i))
                                            {
                                                table.Values[i] = new List<object[]>();
                                            }
                                            table.Values[i].Add(objArr);
                                        }
                                        catch (Exception e)
                                        {
                                            // Errors are contained per entry, so one malformed
                                            // sample does not discard the rest of the table.
                                            cLogManager.LogEntry($"Error processing session entry '{value.Path}'", LogLevels.Error);
                                            cLogManager.LogException(e, LogLevels.Error);
                                        }
                                    }
                                }
                            }

                            // Headers are renamed to display names after all rows are built,
                            // because the row lookup above needs the source names.
                            table.Columns = tableConfig.Columns.Values.Select(v => v.Name).ToList();
                            ret = new List<cHealthCardDetailsTable> { table };
                            // The result always holds exactly one table when the metrics array was
                            // present.
                            return ret;
                        }
                        else
                        {
                            // Logged as a warning, and then the method returns null.
                            cLogManager.LogEntry($"Could not get detailed Session information from citrix with id {Sessionid}. Session content is empty.", LogLevels.Warning);
                        }
                    }

                    // Covers a null result list as well as a missing metrics array.
                    return null;
                }
                catch (Exception e)
                {
                    // The exception is logged, and the method returns null after the finally
                    // block.
                    cLogManager.LogException(e, LogLevels.Error);
                }
                finally
                {
                    if (cPerformanceLogger.IsActive && RequestInfo != null)
                    {
                        // Reports duration from the start time captured before the try.
                        cPerformanceLogger.LogPerformanceEnd(LogDeep, LM, RequestInfo.id, RequestInfo.created, methodStartUTC);
                    }
                    // Method end is logged only if method begin or performance logging set LM.
                    if (LM != null) cLogManager.LogMethodEnd(LM);
                }
                // Reached only after the catch block has handled an exception.
                return null;
            }
        }
    }
}
