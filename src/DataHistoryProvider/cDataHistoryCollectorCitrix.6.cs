/*
 * Fetches Citrix session metrics for one session and turns them into a health-card details table
 * that groups rows by day, in two variants: DC latency and client L7 latency. Each method looks up
 * its configured table and fills a query template with the session id. It then gets the tenant's
 * Citrix communication object, runs the query and reads the "SessionMetrics" array from the first
 * result. Entries are grouped by the calendar date of CollectedDate and placed under day indices
 * counted back from today. Null is returned when the config, the connection, the result or the
 * array is missing, or when an exception is caught.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static LORDALIX.Logging.cLogManager;
using LORDALIX.FASD.Base;
using LORDALIX.FASD.Communication.Citrix;
using LORDALIX.Logging;
using System.Reflection;
using System.Threading;
using SysaRo.DataSources;

namespace LORDALIX.DataHistoryProvider
{
    public partial class cDataHistoryCollectorCitrix : cDataHistoryCollectorModule, ISearchResultRelationProvider
    {

        #region SessionMetrics
        /// <summary>
        /// Returns a one-table list whose Values maps day index to rows, where index 0 is today.
        /// Row columns follow the order of the configured table columns.
        /// </summary>
        async Task<List<cF4SDHealthCardRawData.cHealthCardDetailsTable>> GetSessionMetricsDetailsDcLatencyAsync(Guid Sessionid, string TenantId, cF4sdWebRequestInfo RequestInfo, int MaxAge, DateTime RefTime, int LogDeep, CancellationToken Token)
        {
            MethodBase mth = null;
            // The method handle is fetched only when debug or performance logging is active. The
            // finally block reuses it, so the end entry matches the begin entry.
            if (cLogManager.DefaultLogger.IsDebug) { mth = MethodInfo.GetCurrentMethod(); cLogManager.LogMethodBegin(mth); }
            if (cPerformanceLogger.IsActive && RequestInfo != null) { if (mth == null) mth = MethodInfo.GetCurrentMethod(); cPerformanceLogger.LogPerformanceStart(LogDeep, mth, RequestInfo.id, RequestInfo.created); }
            // UTC start time, handed to LogPerformanceEnd to measure the call.
            DateTime perfStartLocalTime = DateTime.UtcNow;
            try
            {
                //Prepare SessionMetrics details request configuration
                cDataHistoryConfigTable dicTable;
                // Without the configured table there are no columns to fill, so the method returns
                // early. The finally block still writes the end logging.
                if (!Collector.ClusterConfig.Tables.TryGetValue(constTableNameSessionDetailsDcLatency, out dicTable))
                    return null;
                
                // The session Guid is inserted into the query template through string.Format.
                var sCitrixQuery = string.Format(constCitrixSessionMetricsDcLatency, Sessionid);

                //Execute request
                cCitrixCommunication citrixCall = await GetCitrixCommunicationForTenantAsync(TenantId, true);
                // No communication object for the tenant means nothing can be requested, so the
                // method returns null.
                if (citrixCall == null)
                    return null;
                var requestResult = await citrixCall.RequestListAsync(sCitrixQuery);

                // Only the first result entry is read. If the list is empty, the index throws, the
                // outer catch logs it and null is returned.
                if (requestResult != null)
                {
                    //Get result
                    JObject citrixCallResult = requestResult[0].Result;

                    //Build Data History result
                    List<cF4SDHealthCardRawData.cHealthCardDetailsTable> tables = new List<cF4SDHealthCardRawData.cHealthCardDetailsTable>();

                    JEnumerable<JToken> jsonEvents = citrixCallResult.Children();
                    // The "as" cast yields null when SessionMetrics is absent or is not an array,
                    // which leads to the warning branch.
                    JArray citrixSessionMetricsResults = citrixCallResult["SessionMetrics"] as JArray;

                    if (citrixSessionMetricsResults != null)
                    {
                        // Columns start as the source property names so the converter below can
                        // look values up in the raw JSON. They are replaced by display names
                        // before returning.
                        var table = new cF4SDHealthCardRawData.cHealthCardDetailsTable()
                        {
                            Name = constTableNameSessionDetailsDcLatency,
                            Columns = dicTable.Columns.Values.Select(v => v.SourceName).ToList(),
                            Values = new Dictionary<int, List<object[]>>()
                        };

                        // Entries whose CollectedDate is missing or unparsable are dropped, and
                        // the rest are grouped by date with the time removed. The grouping is
                        // deferred, so it is evaluated again by each FirstOrDefault in the day
                        // loop. For example, entries at 08:00 and 17:30 on the same day land in
                        // one group.
                        var valuesGroupByDate = citrixSessionMetricsResults.Where(v => (v["CollectedDate"] != null && DateTime.TryParse(v["CollectedDate"]?.ToString(), out DateTime n))).GroupBy(v =>
                            (DateTime.Parse(v["CollectedDate"].ToString()).Date)
                        );

                        // Counts back from today: with MaxAge 3, keys 0, 1 and 2 are filled for
                        // today, yesterday and the day before. A MaxAge of zero or less leaves
                        // Values empty, but the table is still returned.
                        for (int iDay = 0; iDay < MaxAge; iDay++)
                        {

                            // dayStart is local midnight of the target day and dayEnd the
                            // following midnight. Because group keys are themselves midnights, at
                            // most one group falls in the range.
                            var dayStart = DateTime.Now.AddDays(-iDay).Date;
                            var dayEnd = DateTime.Now.AddDays(-iDay).Date.Add(new TimeSpan(1, 0, 0, 0));

                            var valuesOfDay = valuesGroupByDate.FirstOrDefault(v => (v.Key >= dayStart && v.Key < dayEnd));

                            if (valuesOfDay == null)
                            {
                                // Days without data still get an empty list, so every index from 0
                                // to MaxAge-1 is present.
                                table.Values[iDay] = new List<object[]>();
                            }
                            else
                            {
                                foreach (var eventItem in valuesOfDay)
                                {
                                    // The try covers a single entry, so one bad entry is logged
                                    // and skipped while the others are kept.
                                    try
                                    {
                                        // Each JSON property becomes a plain object value keyed by
                                        // property name, used by the default case below.
                                        Dictionary<string, object> dicVals = eventItem.Children<JProperty>().ToDictionary(prop => prop.Name, prop => prop.Value?.ToObject<object>());

                                        //Fill values ...
                                        object[] arrValues = table.Columns
                                            .Select(
                                            //...with a converter function 
                                            pi =>
                                            {
                                                var valKey = pi;
                                                switch (valKey)
                                                {
                                                    // CollectedDate is passed as the raw token to
                                                    // GetSessionCollectedDate instead of taking the
                                                    // generic converted value.
                                                    case constApiPropNameCollectedDate:
                                                        return GetSessionCollectedDate(eventItem[valKey]);
                                                    default:
                                                        // Columns the entry lacks become null, which keeps
                                                        // each row the same length as Columns.
                                                        return dicVals.TryGetValue(valKey, out object retval) ? retval : null;
                                                }

                                            }
                                            ).ToArray();

                                        // This guard creates the day's list the first time an
                                        // entry of that day is added.
                                        if (!table.Values.ContainsKey(iDay))
                                        {
                                            table.Values[iDay] = new List<object[]>();
                                        }
                                        table.Values[iDay].Add(arrValues);
                                    }
                                    catch (Exception eIn)
                                    {
                                        // The JSON path identifies the failing element within the
                                        // response for the log.
                                        cLogManager.LogEntry($"Error processing session entry '{eventItem.Path}'", LogLevels.Error);
                                        cLogManager.LogException(eIn);
                                    }
                                }
                            }
                        }

                        // Display names replace source names in place. Both lists come from the
                        // same Values enumeration, so positions still match the row arrays.
                        table.Columns = dicTable.Columns.Values.Select(v => v.Name).ToList();

                        return new List<cF4SDHealthCardRawData.cHealthCardDetailsTable>(1) { table };
                    }
                    else
                    {
                        // Reached when the response has no SessionMetrics array. Null is returned
                        // after the warning.
                        cLogManager.LogEntry($"Could not get detailed Session information from citrix with id {Sessionid}. Session content is empty.", LogLevels.Warning);
                    }
                }

                // Also reached when the request returned null.
                return null;
            }
            catch (Exception e)
            {
                // Exceptions are logged and not rethrown, so control falls through to the null
                // return after the finally block.
                cLogManager.LogException(e);
            }
            finally
            {
                // Runs on every exit, including early returns, and closes the performance and
                // method logging opened at the start.
                if (cPerformanceLogger.IsActive && RequestInfo != null) { cPerformanceLogger.LogPerformanceEnd(LogDeep, mth, RequestInfo.id, RequestInfo.created, perfStartLocalTime); }
                if ((mth != null)) cLogManager.LogMethodEnd(mth);
            }
            return null;
        }

        /// <summary>
        /// Same pipeline as the DC latency variant but with the client L7 latency table and query
        /// template. It takes no reference time or cancellation token.
        /// </summary>
        async Task<List<cF4SDHealthCardRawData.cHealthCardDetailsTable>> GetSessionMetricsDetailsClientL7LatencyAsync(Guid Sessionid, string TenantId, cF4sdWebRequestInfo RequestInfo, int MaxAge, int LogDeep)
        {
            MethodBase mth = null;
            if (cLogManager.DefaultLogger.IsDebug) { mth = MethodInfo.GetCurrentMethod(); cLogManager.LogMethodBegin(mth); }
            // Same logging setup: mth stays null unless debug or performance logging needs it.
            if (cPerformanceLogger.IsActive && RequestInfo != null) { if (mth == null) mth = MethodInfo.GetCurrentMethod(); cPerformanceLogger.LogPerformanceStart(LogDeep, mth, RequestInfo.id, RequestInfo.created); }
            DateTime perfStartLocalTime = DateTime.UtcNow;
            try
            {
                //Prepare SessionMetrics details request configuration
                cDataHistoryConfigTable dicTable;
                // A missing client L7 latency table config ends the call with null.
                if (!Collector.ClusterConfig.Tables.TryGetValue(constTableNameSessionDetailsClientL7Latency, out dicTable))
                    return null;

                // Fills the client L7 latency template with the session id.
                var sCitrixQuery = string.Format(constCitrixSessionMetricsClientL7Latency, Sessionid);

                //Execute request
                cCitrixCommunication citrixCall = await GetCitrixCommunicationForTenantAsync(TenantId, true);
                if (citrixCall == null)
                    return null;
                var requestResult = await citrixCall.RequestListAsync(sCitrixQuery);

                // As above, only requestResult[0] is used, and an empty list ends in the catch
                // with null.
                if (requestResult != null)
                {
                    //Get result
                    JObject citrixCallResult = requestResult[0].Result;

                    //Build Data History result
                    List<cF4SDHealthCardRawData.cHealthCardDetailsTable> tables = new List<cF4SDHealthCardRawData.cHealthCardDetailsTable>();

                    JEnumerable<JToken> jsonEvents = citrixCallResult.Children();
                    // A null here means the response has no usable metrics array.
                    JArray citrixSessionMetricsResults = citrixCallResult["SessionMetrics"] as JArray;

                    if (citrixSessionMetricsResults != null)
                    {
                        // Starts with source names for the lookups, which are swapped for display
                        // names at the end.
                        var table = new cF4SDHealthCardRawData.cHealthCardDetailsTable()
                        {
                            Name = constTableNameSessionDetailsClientL7Latency,
                            Columns = dicTable.Columns.Values.Select(v => v.SourceName).ToList(),
                            Values = new Dictionary<int, List<object[]>>()
                        };

                        // Drops entries without a parsable CollectedDate and groups the rest by
                        // date.
                        var valuesGroupByDate = citrixSessionMetricsResults.Where(v => (v["CollectedDate"] != null && DateTime.TryParse(v["CollectedDate"]?.ToString(), out DateTime n))).GroupBy(v =>
                            (DateTime.Parse(v["CollectedDate"].ToString()).Date)
                        );

                        // Day index 0 is today and higher indices go further back, up to MaxAge-1.
                        for (int iDay = 0; iDay < MaxAge; iDay++)
                        {

                            var dayStart = DateTime.Now.AddDays(-iDay).Date;
                            var dayEnd = DateTime.Now.AddDays(-iDay).Date.Add(new TimeSpan(1, 0, 0, 0));

                            // Picks the single group whose date equals the target day, or null if
                            // there is none.
                            var valuesOfDay = valuesGroupByDate.FirstOrDefault(v => (v.Key >= dayStart && v.Key < dayEnd));

                            if (valuesOfDay == null)
                            {
                                // Keeps the day key present even when it has no rows.
                                table.Values[iDay] = new List<object[]>();
                            }
                            else
                            {
                                foreach (var eventItem in valuesOfDay)
                                {
                                    try
                                    {
                                        // Converts the entry's properties for lookup by column
                                        // name. A failure here skips only this entry.
                                        Dictionary<string, object> dicVals = eventItem.Children<JProperty>().ToDictionary(prop => prop.Name, prop => prop.Value?.ToObject<object>());

                                        //Fill values ...
                                        object[] arrValues = table.Columns
                                            .Select(
                                            //...with a converter function 
                                            pi =>
                                            {
                                                var valKey = pi;
                                                switch (valKey)
                                                {
                                                    // The collected date is taken from the raw token
                                                    // through GetSessionCollectedDate.
                                                    case constApiPropNameCollectedDate:
                                                        return GetSessionCollectedDate(eventItem[valKey]);
                                                    default:
                                                        // Absent properties yield null so the row stays
                                                        // aligned with Columns.
                                                        return dicVals.TryGetValue(valKey, out object retval) ? retval : null;
                                                }

                                            }
                                            ).ToArray();

                                        // Creates the day list on the first row of that day.
                                        if (!table.Values.ContainsKey(iDay))
                                        {
                                            table.Values[iDay] = new List<object[]>();
                                        }
                                        table.Values[iDay].Add(arrValues);
                                    }
                                    catch (Exception eIn)
                                    {
                                        // Logs the failing element's JSON path, and the loop goes
                                        // on with the next entry.
                                        cLogManager.LogEntry($"Error processing session entry '{eventItem.Path}'", LogLevels.Error);
                                        cLogManager.LogException(eIn);
                                    }
                                }
                            }
                        }

                        // The switch to display names happens only after all rows are built,
                        // because the converter depends on the source names.
                        table.Columns = dicTable.Columns.Values.Select(v => v.Name).ToList();

                        return new List<cF4SDHealthCardRawData.cHealthCardDetailsTable>(1) { table };
                    }
                    else
                    {
                        // Logged when the response lacks the SessionMetrics array.
                        cLogManager.LogEntry($"Could not get detailed Session information from citrix with id {Sessionid}. Session content is empty.", LogLevels.Warning);
                    }
                }

                return null;
            }
            catch (Exception e)
            {
                // The logged exception leads to the null return below.
                cLogManager.LogException(e);
            }
            finally
            {
                // Closes performance logging with the UTC start time taken on entry.
                if (cPerformanceLogger.IsActive && RequestInfo != null) { cPerformanceLogger.LogPerformanceEnd(LogDeep, mth, RequestInfo.id, RequestInfo.created, perfStartLocalTime); }
                // Method end logging happens only when begin logging or performance logging
                // fetched the method handle.
                if ((mth != null)) cLogManager.LogMethodEnd(mth);
            }
            return null;
        }


        #endregion SessionMetrics
    }
}
