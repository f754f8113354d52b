/*
 * Fetches per-session Citrix metric series (ICA round-trip time and ICA latency) and turns them
 * into health-card detail tables bucketed by day. Each method looks up its table definition in the
 * cluster configuration, formats a query with the session id, sends it through the tenant's Citrix
 * monitor connection and reads the "SessionMetrics" array from the first result. Entries are
 * grouped by calendar date of "CollectedDate", and one row list is produced per day index counting
 * back from a reference day. Column values are picked by each configured column's SourceName,
 * after which the columns are relabelled with their display Name. Every failure path logs and
 * returns null rather than throwing.
 */
using LORDALIX.FASD.Base.cF4SDHealthCardRawData;
using LORDALIX.FASD.Communication.Citrix;
using LORDALIX.Logging;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using static LORDALIX.FASD.Base.cMachineGroupDataHistory;

namespace LORDALIX.DataHistoryProvider.Base.Modules.Citrix
{
    public partial class cDataHistoryCollectorCitrix : cDataHistoryCollectorModule, SysaRo.DataSources.ISearchResultRelationProvider
    {
        /// <summary>
        /// Returns a single-element list holding the ICA round-trip-time table, or null when the
        /// table is not configured, no Citrix system connection is available, the monitor reply is
        /// not a result list, the session has no "SessionMetrics" array, or any exception escapes.
        /// Values holds the keys 0 to MaxAge - 1, each mapped to a list that may be empty; a MaxAge
        /// of zero or less yields a table with no keys at all.
        /// </summary>
        public async Task<List<cHealthCardDetailsTable>> GetSessionMetricsDetailsIcaRttMSAsync(Guid Sessionid, string TenantId, cF4sdWebRequestInfo RequestInfo, int MaxAge, DateTime RefTime, int LogDeep, CancellationToken Token)
        {
            // Reflection on the current method is only paid for when debug logging is on, or below
            // when performance logging needs it.
            var methodBase = cLogManager.DefaultLogger.IsDebug ? MethodBase.GetCurrentMethod() : null;
            if (methodBase != null) cLogManager.LogMethodBegin(methodBase);
            if (cPerformanceLogger.IsActive && RequestInfo != null)
            {
                if (methodBase == null) methodBase = MethodBase.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, methodBase, RequestInfo.id, RequestInfo.created);
            }

            // Start time handed to LogPerformanceEnd in the finally block so the measured span
            // covers every exit path, including the early returns.
            DateTime performanceCallStart = DateTime.UtcNow;

            try
            {
                // The configured table supplies both the source property names to read and the
                // display names shown afterwards, so without it there is nothing to map and the
                // method gives up.
                if (!Collector.ClusterConfig.Tables.TryGetValue(constTableNameSessionDetailsIcaRttMS, out var configTable))
                {
                    return null;
                }

                // The session Guid is inserted into the query template through string.Format, so
                // the template's placeholder decides where the id appears.
                var rttMSCommand = string.Format(constCitrixSessionMetricsIcaRTT, Sessionid);
                // The "as" cast turns a communication object of any other type into null, which
                // ends the call with null.
                var rttMetricsCmSys = (await GetCitrixCommunicationForSystemAsync(TenantId, true)) as cCitrixCommunicationSystem;
                if (rttMetricsCmSys == null) return null;
                var rttMetricsResult = (await rttMetricsCmSys.Monitor.Request.RequestListAsync(rttMSCommand)) as cCitrixApiResultList;
                if (rttMetricsResult != null)
                {
                    // Only the first entry of the result list is read; if the list is empty the
                    // index throws, and the outer catch logs it and the method returns null.
                    JObject sessionInfo = rttMetricsResult[0].Result;
                    List<cHealthCardDetailsTable> retList = new List<cHealthCardDetailsTable>();
                    var sessionInfoProps = sessionInfo.Children();

                    // A missing "SessionMetrics" property, or one that is not a JSON array, yields
                    // null here and leads to the warning branch.
                    var metricsArray = sessionInfo["SessionMetrics"] as JArray;

                    if (metricsArray != null)
                    {
                        // Columns first holds the SourceName of each configured column because
                        // those are the JSON property names the row builder looks up; they are
                        // swapped for display names only after all rows are built.
                        cHealthCardDetailsTable data = new cHealthCardDetailsTable()
                        {
                            Name = constTableNameSessionDetailsIcaRttMS,
                            Columns = configTable.Columns.Values.Select(v => v.SourceName).ToList(),
                            Values = new Dictionary<int, List<object[]>>()
                        };

                        // Create categories
                        var categorized = metricsArray
                            .Where(v => v["CollectedDate"] != null && DateTime.TryParse(v["CollectedDate"]?.ToString(), out DateTime _))
                            .GroupBy(v => DateTime.Parse(v["CollectedDate"].ToString()).Date);

                        // Entries without a "CollectedDate" or with a value DateTime.TryParse
                        // rejects were dropped by the grouping above, so they never reach any day
                        // bucket. Each remaining entry falls into the group for the calendar date
                        // of its timestamp, ignoring the time of day.
                        for (int i = 0; i < MaxAge; i++)
                        {
                            // Day index i counts back from the date of RefTime, so
                            // i = 0 is that day and i = 1 the day before. MaxAge = 3 gives the keys 0,
                            // 1 and 2.
                            var referenceDate = RefTime.AddDays(-i).Date;
                            // Matches on date only, so an entry collected at 23:59 and one at
                            // 00:01 on the next day land in neighbouring indices.
                            var entry = categorized.FirstOrDefault(v => v.Key == referenceDate);

                            // Writing an empty list for a day without data keeps every index from
                            // 0 to MaxAge - 1 present, so consumers can tell "no data that day"
                            // from a missing key.
                            if (entry == null)
                            {
                                data.Values[i] = new List<object[]>(); // we need an empty list here!
                                continue;
                            }

                            int n = 0;
                            // Each JSON object in the day's group becomes one row, in the order
                            // the array delivered them.
                            foreach (var entryNode in entry)
                            {
                                try
                                {
                                    // Flattens the entry's top-level properties into name/value
                                    // pairs, with ToObject converting each JSON value to a plain
                                    // .NET object.
                                    var readableProps = entryNode.Children<JProperty>()
                                        .ToDictionary(prop => prop.Name, prop => prop.Value?.ToObject<object>());

                                    // Builds the row in configured column order; a source name
                                    // absent from the entry gives null in that cell. For example,
                                    // with source columns A and B and an entry carrying only A =
                                    // 5, the row is [5, null].
                                    var arr = data.Columns.Select(colName => { readableProps.TryGetValue(colName, out object val); return val; }).ToArray();

                                    // Creates the day's list on the first row that reaches it,
                                    // since days with data skip the empty-list branch above.
                                    if (!data.Values.ContainsKey(i)) data.Values[i] = new List<object[]>();
                                    data.Values[i].Add(arr);
                                }
                                catch (Exception e)
                                {
                                    // A failure here is logged with the JSON path of the offending
                                    // entry and only that row is dropped; the other entries of the
                                    // day are still processed.
                                    cLogManager.LogEntry($"Error processing session entry '{entryNode.Path}'", LogLevels.Error);
                                    cLogManager.LogException(e, LogLevels.Error);
                                }
                                ++n;
                            }
                        }


                        //In this case header is taken from properties mapping, and not from header
                        //(because if 0 values are returned, we may not have any headers)
                        data.Columns = configTable.Columns.Values.Select(v => v.Name).ToList();

                        // The display names were assigned just above, after all rows were built,
                        // so row cells and column headers line up by position in the configured
                        // column order.
                        return new List<cHealthCardDetailsTable>() { data };
                    }
                    else
                    {
                        // Reached when the monitor answered but the first result holds no usable
                        // metrics array; the method then falls through to return null.
                        cLogManager.LogEntry($"Could not get detailed Session information from citrix with id {Sessionid}. Session content is empty.", LogLevels.Warning);
                    }
                }

                return null;
            }
            catch (Exception e)
            {
                // Exceptions are logged and swallowed, and control continues past the finally
                // block to the trailing null return.
                cLogManager.LogException(e, LogLevels.Error);
            }
            finally
            {
                // Runs on every exit, including the early null returns, so each performance start
                // is paired with an end for the same request id.
                if (cPerformanceLogger.IsActive && RequestInfo != null)
                {
                    cPerformanceLogger.LogPerformanceEnd(LogDeep, methodBase, RequestInfo.id, RequestInfo.created, performanceCallStart);
                }
                if (methodBase != null) cLogManager.LogMethodEnd(methodBase);
            }

            return null;
        }

        /// <summary>
        /// Same flow as the RTT method but for the ICA latency table and query, with days counted
        /// back from RefTime. Unlike the RTT method, each entry's properties are converted before
        /// the per-row try, so a conversion error here ends the whole call through the outer catch
        /// and returns null instead of skipping one row.
        /// </summary>
        public async Task<List<cHealthCardDetailsTable>> GetSessionMetricsDetailsIcaLatencyAsync(Guid Sessionid, string TenantId, cF4sdWebRequestInfo RequestInfo, int MaxAge, DateTime RefTime, int LogDeep, CancellationToken Token)
        {
            var methodBase = cLogManager.DefaultLogger.IsDebug ? MethodBase.GetCurrentMethod() : null;
            // This method calls LogMethodBegin without first checking whether methodBase is null,
            // unlike its siblings.
            cLogManager.LogMethodBegin(methodBase);
            if (cPerformanceLogger.IsActive && RequestInfo != null)
            {
                if (methodBase == null) methodBase = MethodBase.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, methodBase, RequestInfo.id, RequestInfo.created);
            }

            DateTime performanceCallStart = DateTime.UtcNow;

            try
            {
                if (!Collector.ClusterConfig.Tables.TryGetValue(constTableNameSessionDetailsIcaLatency, out var configTable))
                {
                    return null;
                }

                string latencyMSCommand = string.Format(constCitrixSessionMetricsIcaLatency, Sessionid);
                var latencyMetricsCmSys = (await GetCitrixCommunicationForSystemAsync(TenantId, true)) as cCitrixCommunicationSystem;
                if (latencyMetricsCmSys == null) return null;
                var latencyMetricsResult = (await latencyMetricsCmSys.Monitor.Request.RequestListAsync(latencyMSCommand)) as cCitrixApiResultList;
                if (latencyMetricsResult != null)
                {
                    // The result is cast with "as", so a value that is not a JObject becomes null
                    // before its children are read.
                    JObject sessionInfo = (latencyMetricsResult[0].Result as JObject);
                    List<cHealthCardDetailsTable> retList = new List<cHealthCardDetailsTable>();
                    var sessionInfoProps = sessionInfo.Children();

                    var metricsArray = sessionInfo["SessionMetrics"] as JArray;

                    if (metricsArray != null)
                    {
                        cHealthCardDetailsTable data = new cHealthCardDetailsTable()
                        {
                            Name = constTableNameSessionDetailsIcaLatency,
                            Columns = configTable.Columns.Values.Select(v => v.SourceName).ToList(),
                            Values = new Dictionary<int, List<object[]>>()
                        };

                        // Create categories
                        var categorized = metricsArray
                            .Where(v => v["CollectedDate"] != null && DateTime.TryParse(v["CollectedDate"]?.ToString(), out DateTime _))
                            .GroupBy(v => DateTime.Parse(v["CollectedDate"].ToString()).Date);

                        // Day index i maps to RefTime minus i days, with 0 being RefTime's own
                        // date.
                        for (int i = 0; i < MaxAge; i++)
                        {
#pragma warning disable IDE0039 // Lokale Funktion verwenden
                            // The delegate is created and used within the same iteration, so it
                            // compares each group key against the date for the current i.
                            Func<DateTime, bool> filterFunc = v => v == RefTime.AddDays(-i).Date;
#pragma warning restore IDE0039 // Lokale Funktion verwenden
                            var entry = categorized.FirstOrDefault(v => filterFunc(v.Key));

                            if (entry == null)
                            {
                                data.Values[i] = new List<object[]>(); // we need an empty list here!
                                continue;
                            }

                            int n = 0;
                            foreach (var entryNode in entry)
                            {
                                // Because this conversion sits outside the try below, the inner
                                // catch only covers building and storing the row.
                                var readableProps = entryNode.Children<JProperty>()
                                    .ToDictionary(prop => prop.Name, prop => prop.Value?.ToObject<object>());

                                try
                                {
                                    var arr = data.Columns.Select(colName => { readableProps.TryGetValue(colName, out object val); return val; }).ToArray();

                                    if (!data.Values.ContainsKey(i)) data.Values[i] = new List<object[]>();
                                    data.Values[i].Add(arr);
                                }
                                catch (Exception e)
                                {
                                    cLogManager.LogEntry($"Error processing session entry '{entryNode.Path}'", LogLevels.Error);
                                    cLogManager.LogException(e, LogLevels.Error);
                                }
                                ++n;
                            }
                        }


                        //In this case header is taken from properties mapping, and not from header
                        //(because if 0 values are returned, we may not have any headers)
                        data.Columns = configTable.Columns.Values.Select(v => v.Name).ToList();

                        // Returns the single latency table whose columns now carry display names.
                        return new List<cHealthCardDetailsTable>() { data };
                    }
                    else
                    {
                        cLogManager.LogEntry($"Could not get detailed Session information from citrix with id {Sessionid}. Session content is empty.", LogLevels.Warning);
                    }
                }

                return null;

            }
            catch (Exception e)
            {
                // Any exception, including one from the property conversion above, is logged and
                // the method returns null after the finally block.
                cLogManager.LogException(e, LogLevels.Error);
            }
            finally
            {
                if (cPerformanceLogger.IsActive && RequestInfo != null)
                {
                    cPerformanceLogger.LogPerformanceEnd(LogDeep, methodBase, RequestInfo.id, RequestInfo.created, performanceCallStart);
                }
                if (methodBase != null) cLogManager.LogMethodEnd(methodBase);
            }

            return null;
        }

        /// <summary>
        /// Overload of the latency query without a reference time or cancellation token: days are
        /// counted back from the local current date instead of a caller-supplied RefTime, and
        /// per-row errors are caught inside the loop.
        /// </summary>
        public async Task<List<cHealthCardDetailsTable>> GetSessionMetricsDetailsIcaLatencyAsync(Guid Sessionid, String TenantId, cF4sdWebRequestInfo RequestInfo, int MaxAge, int LogDeep)
        {
            var methodBase = cLogManager.DefaultLogger.IsDebug ? MethodBase.GetCurrentMethod() : null;
            if (methodBase != null) cLogManager.LogMethodBegin(methodBase);
            if (cPerformanceLogger.IsActive && RequestInfo != null)
            {
                if (methodBase == null) methodBase = MethodBase.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, methodBase, RequestInfo.id, RequestInfo.created);
            }

            DateTime performanceCallStart = DateTime.UtcNow;

            try
            {
                if (!Collector.ClusterConfig.Tables.TryGetValue(constTableNameSessionDetailsIcaLatency, out var configTable))
                {
                    return null;
                }

                // Uses the same latency query template and table name as the overload above, so
                // both overloads fill the same configured table.
                string latencyMSCommand = string.Format(constCitrixSessionMetricsIcaLatency, Sessionid);
                var latencyMetricsCmSys = (await GetCitrixCommunicationForSystemAsync(TenantId, true)) as cCitrixCommunicationSystem;
                if (latencyMetricsCmSys == null) return null;
                var latencyMetricsResult = (await latencyMetricsCmSys.Monitor.Request.RequestListAsync(latencyMSCommand)) as cCitrixApiResultList;
                if (latencyMetricsResult != null)
                {
                    JObject sessionInfo = latencyMetricsResult[0].Result;
                    List<cHealthCardDetailsTable> retList = new List<cHealthCardDetailsTable>();
                    var sessionInfoProps = sessionInfo.Children();

                    var metricsArray = sessionInfo["SessionMetrics"] as JArray;

                    if (metricsArray != null)
                    {
                        cHealthCardDetailsTable data = new cHealthCardDetailsTable()
                        {
                            Name = constTableNameSessionDetailsIcaLatency,
                            Columns = configTable.Columns.Values.Select(v => v.SourceName).ToList(),
                            Values = new Dictionary<int, List<object[]>>()
                        };

                        // Create categories
                        var categorized = metricsArray
                            .Where(v => v["CollectedDate"] != null && DateTime.TryParse(v["CollectedDate"]?.ToString(), out DateTime _))
                            .GroupBy(v => DateTime.Parse(v["CollectedDate"].ToString()).Date);

                        // Index i again counts days back, yielding keys 0 to MaxAge - 1.
                        for (int i = 0; i < MaxAge; i++)
                        {
                            // DateTime.Now is local time and is read again on every iteration, so
                            // a call that runs past midnight shifts the later indices by one day.
                            var referenceDate = DateTime.Now.AddDays(-i).Date;
                            var entry = categorized.FirstOrDefault(v => v.Key == referenceDate);

                            if (entry == null)
                            {
                                data.Values[i] = new List<object[]>(); // we need an empty list here!
                                continue;
                            }

                            int n = 0;
                            foreach (var entryNode in entry)
                            {
                                try
                                {
                                    var readableProps = entryNode.Children<JProperty>()
                                        .ToDictionary(prop => prop.Name, prop => prop.Value?.ToObject<object>());

                                    // Cells follow configured SourceName order, with null wherever
                                    // an entry lacks that property.
                                    var arr = data.Columns.Select(colName => { readableProps.TryGetValue(colName, out object val); return val; }).ToArray();

                                    if (!data.Values.ContainsKey(i)) data.Values[i] = new List<object[]>();
                                    data.Values[i].Add(arr);
                                }
                                catch (Exception e)
                                {
                                    cLogManager.LogEntry($"Error processing session entry '{entryNode.Path}'", LogLevels.Error);
                                    cLogManager.LogException(e, LogLevels.Error);
                                }
                                ++n;
                            }
                        }

                        //In this case header is taken from properties mapping, and not from header
                        //(because if 0 values are returned, we may not have any headers)
                        data.Columns = configTable.Columns.Values.Select(v => v.Name).ToList();

                        // The returned table's Values always has an entry for each index below
                        // MaxAge, some possibly empty.
                        return new List<cHealthCardDetailsTable>() { data };
                    }
                    else
                    {
                        cLogManager.LogEntry($"Could not get detailed Session information from citrix with id {Sessionid}. Session content is empty.", LogLevels.Warning);
                    }
                }

                return null;

            }
            catch (Exception e)
            {
                cLogManager.LogException(e, LogLevels.Error);
            }
            finally
            {
                if (cPerformanceLogger.IsActive && RequestInfo != null)
                {
                    cPerformanceLogger.LogPerformanceEnd(LogDeep, methodBase, RequestInfo.id, RequestInfo.created, performanceCallStart);
                }
                // Ends method logging only when a MethodBase was obtained, either for debug
                // logging or for the performance logger.
                if (methodBase != null) cLogManager.LogMethodEnd(methodBase);
            }

            return null;
        }
    }
}
