/*
 * Fetches one kind of per-session Citrix metric per method and reshapes it into a single
 * health-card details table whose rows are grouped by day. Each method first looks up its table
 * definition in the cluster configuration. It then puts the session id into a request path, gets
 * the tenant's Citrix communication object and reads the "SessionMetrics" array from the first
 * result. Entries are grouped by the calendar date of their "CollectedDate" and filed under a day
 * index counted back from today. Values are picked by source column name, and the headers are then
 * swapped for the configured names. A missing piece or an exception yields null rather than a
 * partial table.
 */
using LORDALIX.Alarming;
using LORDALIX.DataHistoryProvider;
using LORDALIX.F4SD.Environment;
using LORDALIX.FASD.Base;
using LORDALIX.FASD.Base.cF4SDHealthCardRawData;
using LORDALIX.FASD.Cache;
using LORDALIX.FASD.Communication;
using LORDALIX.FASD.Communication.Citrix;
using LORDALIX.FASD.Server;
using LORDALIX.Logging;
using MaterialIcons;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using static F4SD_Cockpit_Server.WebserverDefinition;

namespace LORDALIX.DataHistoryProvider
{
    /// <summary>
    /// The three methods below run one identical pipeline and differ only in their table-name and
    /// path constants, so a change to one usually needs mirroring in the other two.
    /// </summary>
    public class cDataHistoryCollectorCitrix : cDataHistoryCollectorModule, SysaRo.DataSources.ISearchResultRelationProvider
    {
        /// <summary>
        /// Returns a one-element list with the day-bucketed table for
        /// constTableNameSessionDetailsIcaRttMS. It returns null when the table is not configured,
        /// when there is no communication for the tenant, when the response is null or lacks a
        /// SessionMetrics array, or when anything throws; MaxAge sets how many day buckets are
        /// built.
        /// </summary>
        public async Task<List<cF4SDHealthCardRawData.cHealthCardDetailsTable>?> GetSessionMetricsDetailsIcaRttMSAsync(Guid Sessionid, string TenantId, cF4sdWebRequestInfo? RequestInfo, int MaxAge, int LogDeep)
        {
            MethodBase? theMethod = null;
            // The reflected method handle is fetched only when debug or performance logging is on,
            // so the common path skips reflection; the finally block tests theMethod for null
            // before writing the end entry.
            if (cLogManager.DefaultLogger.IsDebug) { theMethod = System.Reflection.MethodBase.GetCurrentMethod(); cLogManager.LogMethodBegin(theMethod); }
            if (cPerformanceLogger.IsActive && RequestInfo != null) { if (theMethod == null) theMethod = System.Reflection.MethodBase.GetCurrentMethod(); cPerformanceLogger.LogPerformanceStart(LogDeep, theMethod, RequestInfo.id, RequestInfo.created); }
            // This UTC timestamp only feeds the duration in LogPerformanceEnd; the day buckets
            // below are based on local DateTime.Now instead.
            var start = DateTime.UtcNow;
            try
            {
                // The configured table supplies both the JSON source names used to pick values and
                // the output column names, so without it the method exits before any network call.
                if(!Collector.ClusterConfig.Tables.TryGetValue(constTableNameSessionDetailsIcaRttMS, out var config))
                    return null; //table not configured

                var path = String.Format(constCitrixSessionMetricsIcaRTT, Sessionid);
                var comm = await GetCitrixCommunicationForTenantAsync(TenantId, true);
                if (comm == null)
                    return null;
                var resultList = await comm.RequestListAsync(path, false, false);

                if (resultList != null)
                {
                    // Only the first result is read; an empty list throws here, and the outer
                    // handler logs it and the method ends in null.
                    JObject result = resultList[0].Result;
                    var data = new List<cF4SDHealthCardRawData.cHealthCardDetailsTable>();
                    var children = result.Children();
                    if (result["SessionMetrics"] is JArray sessionMetrics)
                    {
                        // Columns start out as source names because those are the JSON property
                        // names looked up per entry below; they are replaced by display names just
                        // before returning.
                        var table = new cF4SDHealthCardRawData.cHealthCardDetailsTable() { Name = constTableNameSessionDetailsIcaRttMS, Columns = config.Columns.Values.Select(v => v.SourceName).ToList(), Values = [] };
                        // Entries without a parseable CollectedDate are filtered out before
                        // grouping, so the DateTime.Parse in the key selector does not throw on
                        // them. Each key is the date part only, so all entries of one calendar day
                        // share a group. The query is lazy and is evaluated again by each
                        // FirstOrDefault in the loop.
                        var dates = sessionMetrics.Where(v => v["CollectedDate"] != null && DateTime.TryParse(v["CollectedDate"]?.ToString(), out _)).GroupBy(v => DateTime.Parse(v["CollectedDate"].ToString()).Date);
                        // Index i counts days back from today: with MaxAge 3 and today being the
                        // 10th, i=0 picks the 10th, i=1 the 9th and i=2 the 8th, and older entries
                        // are never read; a MaxAge of zero or less leaves Values empty.
                        for (int i = 0; i < MaxAge; i++)
                        {
                            var referenceDate = DateTime.Now.AddDays(-i).Date;

                            var currentDate = dates.FirstOrDefault(v => v.Key==referenceDate);
                            if(currentDate == null)
                            {
                                // A day without data still gets an empty row list, so consumers
                                // normally find every index from 0 to MaxAge-1.
                                table.Values[i] = [];
                                continue;
                            }

                            int count = 0;
                            foreach (var value in currentDate)
                            {
                                try
                                {
                                    // Every property of the entry is converted to a plain value
                                    // keyed by its JSON name.
                                    Dictionary<string, object?> dicVals = value.Children<JProperty>().ToDictionary(prop => prop.Name, prop => prop.Value?.ToObject<object?>());

                                    // Row values follow the column order; a column whose source
                                    // name the entry lacks gets null, and any extra properties of
                                    // the entry are dropped.
                                    var newValues = table.Columns.Select(v => dicVals.ContainsKey(v) ? dicVals[v] : null).ToArray();

                                    // The list for day i is created on the first entry that
                                    // converts, so a day whose entries all fail ends up with no
                                    // key at all.
                                    if (!table.Values.ContainsKey(i))
                                    {
                                        table.Values[i] = [];
                                    }
                                    table.Values[i].Add(newValues);
                                }
                                catch(Exception e)
                                {
                                    // A failing entry is logged with its JSON path and skipped,
                                    // while the remaining entries of the same day are still added.
                                    cLogManager.LogEntry($"Error processing session entry '{value.Path}'", LogLevels.Error);
                                    cLogManager.LogException(e, LogLevels.Error);
                                }
                                count++;
                            }
                        }
                        // Both column lists come from the same enumeration of
                        // config.Columns.Values, so position n in every row still lines up with
                        // renamed header n.
                        table.Columns = config.Columns.Values.Select(v => v.Name).ToList();
                        return new List<cF4SDHealthCardRawData.cHealthCardDetailsTable>(1) { table };
                    }
                    else
                    {
                        // Reached when the response holds no SessionMetrics array; control then
                        // falls through to the final null, while a null resultList returns null
                        // without this warning.
                        cLogManager.LogEntry(string.Format("Could not get detailed Session information from citrix with id {0}. Session content is empty.", Sessionid), LogLevels.Warning);
                    }
                }
            }
            catch (Exception e)
            {
                // Configuration, network and parsing errors are logged here and turn into a null
                // result instead of propagating to the caller.
                cLogManager.LogException(e, LogLevels.Error);
            }
            finally
            {
                // Runs on every exit, including the early null returns, so each started
                // performance measurement gets its matching end entry.
                if (cPerformanceLogger.IsActive && RequestInfo != null) { cPerformanceLogger.LogPerformanceEnd(LogDeep, theMethod, RequestInfo.id, RequestInfo.created, start, null, 0); }
                if (theMethod != null) cLogManager.LogMethodEnd(theMethod);
            }
            return null;
        }

        /// <summary>
        /// Same pipeline as the method above for constTableNameSessionDetailsInputBandwidthUsed;
        /// the result shape and every null case match it, and the day buckets are again counted
        /// from the local current date.
        /// </summary>
        public async Task<List<cF4SDHealthCardRawData.cHealthCardDetailsTable>?> GetSessionMetricsDetailsInputBandwidthUsedAsync(Guid Sessionid, string TenantId, cF4sdWebRequestInfo? RequestInfo, int MaxAge, DateTime RefTime, int LogDeep, CancellationToken Token)
        {
            MethodBase? theMethod = null;
            if (cLogManager.DefaultLogger.IsDebug) { theMethod = System.Reflection.MethodBase.GetCurrentMethod(); cLogManager.LogMethodBegin(theMethod); }
            if (cPerformanceLogger.IsActive && RequestInfo != null) { if (theMethod == null) theMethod = System.Reflection.MethodBase.GetCurrentMethod(); cPerformanceLogger.LogPerformanceStart(LogDeep, theMethod, RequestInfo.id, RequestInfo.created); }
            var start = DateTime.UtcNow;
            try
            {
                // Exits before any Citrix request when this metric table is absent from the
                // cluster configuration.
                if (!Collector.ClusterConfig.Tables.TryGetValue(constTableNameSessionDetailsInputBandwidthUsed, out var config))
                    return null; //table not configured

                var path = String.Format(constCitrixSessionMetricsInputBandwidthUsed, Sessionid);
                var comm = await GetCitrixCommunicationForTenantAsync(TenantId, true);
                if (comm == null)
                    return null;
                var resultList = await comm.RequestListAsync(path, false, false);

                if (resultList != null)
                {
                    // As above, an empty result list throws on this index and ends in a logged
                    // null.
                    JObject result = resultList[0].Result;
                    var data = new List<cF4SDHealthCardRawData.cHealthCardDetailsTable>();
                    var children = result.Children();
                    if (result["SessionMetrics"] is JArray sessionMetrics)
                    {
                        var table = new cF4SDHealthCardRawData.cHealthCardDetailsTable() { Name = constTableNameSessionDetailsInputBandwidthUsed, Columns = config.Columns.Values.Select(v => v.SourceName).ToList(), Values = [] };
                        // Grouping by date part puts all samples of one calendar day into a single
                        // bucket, whatever their time of day.
                        var dates = sessionMetrics.Where(v => v["CollectedDate"] != null && DateTime.TryParse(v["CollectedDate"]?.ToString(), out _)).GroupBy(v => DateTime.Parse(v["CollectedDate"].ToString()).Date);
                        // With MaxAge 7 this yields up to seven buckets, index 0 for today back to
                        // index 6 for six days ago.
                        for (int i = 0; i < MaxAge; i++)
                        {
                            var referenceDate = DateTime.Now.AddDays(-i).Date;

                            var currentDate = dates.FirstOrDefault(v => v.Key == referenceDate);
                            if (currentDate == null)
                            {
                                table.Values[i] = [];
                                continue;
                            }

                            int count = 0;
                            foreach (var value in currentDate)
                            {
                                try
                                {
                                    Dictionary<string, object?> dicVals = value.Children<JProperty>().ToDictionary(prop => prop.Name, prop => prop.Value?.ToObject<object?>());

                                    // Columns missing from the entry become null, so every row has
                                    // exactly as many values as there are configured columns.
                                    var newValues = table.Columns.Select(v => dicVals.ContainsKey(v) ? dicVals[v] : null).ToArray();

                                    if (!table.Values.ContainsKey(i))
                                    {
                                        table.Values[i] = [];
                                    }
                                    table.Values[i].Add(newValues);
                                }
                                catch (Exception e)
                                {
                                    // One unreadable entry is logged and skipped without aborting
                                    // the rest of the day or the table.
                                    cLogManager.LogEntry($"Error processing session entry '{value.Path}'", LogLevels.Error);
                                    cLogManager.LogException(e, LogLevels.Error);
                                }
                                count++;
                            }
                        }
                        // Headers switch from source names to configured names only after all rows
                        // are built, because the lookups above need the source names.
                        table.Columns = config.Columns.Values.Select(v => v.Name).ToList();
                        return new List<cF4SDHealthCardRawData.cHealthCardDetailsTable>(1) { table };
                    }
                    else
                    {
                        cLogManager.LogEntry(string.Format("Could not get detailed Session information from citrix with id {0}. Session content is empty.", Sessionid), LogLevels.Warning);
                    }
                }
            }
            catch (Exception e)
            {
                cLogManager.LogException(e, LogLevels.Error);
            }
            finally
            {
                // Ends the performance measurement on every exit path, early returns included.
                if (cPerformanceLogger.IsActive && RequestInfo != null) { cPerformanceLogger.LogPerformanceEnd(LogDeep, theMethod, RequestInfo.id, RequestInfo.created, start, null, 0); }
                if (theMethod != null) cLogManager.LogMethodEnd(theMethod);
            }
            return null;
        }

        /// <summary>
        /// Same pipeline again for constTableNameSessionDetailsInputLogonTime, returning a
        /// one-element list or null under the same conditions as the two methods above.
        /// </summary>
        public async Task<List<cF4SDHealthCardRawData.cHealthCardDetailsTable>?> GetSessionMetricsDetailsInputLogonTimeAsync(Guid Sessionid, string TenantId, cF4sdWebRequestInfo? RequestInfo, int MaxAge, DateTime RefTime, int LogDeep, CancellationToken Token)
        {
            MethodBase? theMethod = null;
            if (cLogManager.DefaultLogger.IsDebug) { theMethod = System.Reflection.MethodBase.GetCurrentMethod(); cLogManager.LogMethodBegin(theMethod); }
            if (cPerformanceLogger.IsActive && RequestInfo != null) { if (theMethod == null) theMethod = System.Reflection.MethodBase.GetCurrentMethod(); cPerformanceLogger.LogPerformanceStart(LogDeep, theMethod, RequestInfo.id, RequestInfo.created); }
            var start = DateTime.UtcNow;
            try
            {
                // Without this table definition there are no source or display column names, so
                // the method returns before contacting Citrix.
                if (!Collector.ClusterConfig.Tables.TryGetValue(constTableNameSessionDetailsInputLogonTime, out var config))
                    return null; //table not configured

                var path = String.Format(constCitrixSessionMetricsInputLogonTime, Sessionid);
                var comm = await GetCitrixCommunicationForTenantAsync(TenantId, true);
                if (comm == null)
                    return null;
                var resultList = await comm.RequestListAsync(path, false, false);

                if (resultList != null)
                {
                    JObject result = resultList[0].Result;
                    var data = new List<cF4SDHealthCardRawData.cHealthCardDetailsTable>();
                    var children = result.Children();
                    if (result["SessionMetrics"] is JArray sessionMetrics)
                    {
                        var table = new cF4SDHealthCardRawData.cHealthCardDetailsTable() { Name = constTableNameSessionDetailsInputLogonTime, Columns = config.Columns.Values.Select(v => v.SourceName).ToList(), Values = [] };
                        // Only entries whose CollectedDate parses take part; the rest are silently
                        // dropped rather than logged.
                        var dates = sessionMetrics.Where(v => v["CollectedDate"] != null && DateTime.TryParse(v["CollectedDate"]?.ToString(), out _)).GroupBy(v => DateTime.Parse(v["CollectedDate"].ToString()).Date);
                        for (int i = 0; i < MaxAge; i++)
                        {
                            var referenceDate = DateTime.Now.AddDays(-i).Date;

                            var currentDate = dates.FirstOrDefault(v => v.Key == referenceDate);
                            if (currentDate == null)
                            {
                                // Keeps the index present for days with no samples, so an empty
                                // list means no data for that day.
                                table.Values[i] = [];
                                continue;
                            }

                            int count = 0;
                            foreach (var value in currentDate)
                            {
                                try
                                {
                                    Dictionary<string, object?> dicVals = value.Children<JProperty>().ToDictionary(prop => prop.Name, prop => prop.Value?.ToObject<object?>());

                                    var newValues = table.Columns.Select(v => dicVals.ContainsKey(v) ? dicVals[v] : null).ToArray();

                                    if (!table.Values.ContainsKey(i))
                                    {
                                        // Created lazily so that only days with at least one
                                        // converted entry get a filled list here.
                                        table.Values[i] = [];
                                    }
                                    table.Values[i].Add(newValues);
                                }
                                catch (Exception e)
                                {
                                    cLogManager.LogEntry($"Error processing session entry '{value.Path}'", LogLevels.Error);
                                    cLogManager.LogException(e, LogLevels.Error);
                                }
                                count++;
                            }
                        }
                        // Renaming is positional, so the configured column order must stay the
                        // same between the lookup and this assignment.
                        table.Columns = config.Columns.Values.Select(v => v.Name).ToList();
                        return new List<cF4SDHealthCardRawData.cHealthCardDetailsTable>(1) { table };
                    }
                    else
                    {
                        cLogManager.LogEntry(string.Format("Could not get detailed Session information from citrix with id {0}. Session content is empty.", Sessionid), LogLevels.Warning);
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure is logged and the method returns null below instead of a partial
                // table.
                cLogManager.LogException(e, LogLevels.Error);
            }
            finally
            {
                if (cPerformanceLogger.IsActive && RequestInfo != null) { cPerformanceLogger.LogPerformanceEnd(LogDeep, theMethod, RequestInfo.id, RequestInfo.created, start, null, 0); }
                if (theMethod != null) cLogManager.LogMethodEnd(theMethod);
            }
            return null;
        }
    }
}
