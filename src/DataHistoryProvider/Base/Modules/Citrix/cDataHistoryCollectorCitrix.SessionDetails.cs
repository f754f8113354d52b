/*
 * Fetches monitoring data for one virtual session from the Citrix Monitor OData service and turns
 * it into health card tables: a static table of session fields, a static table of the session
 * user's fields, and one time-series detail table per connection metric. Each method looks up its
 * table layout in Collector.ClusterConfig.Tables, gets a communication object for the tenant,
 * sends one request through Monitor.Request.RequestListAsync and maps the JSON onto the configured
 * columns. Every method shares the same debug and performance logging bracket and logs exceptions
 * instead of throwing them. The two static readers signal failure with null, the metric readers
 * with an empty list.
 */
using System;
using System.Collections.Generic;
using LORDALIX.Logging;
using System.Reflection;
using LORDALIX.FASD.Base;
using System.Threading;
using Newtonsoft.Json.Linq;
using LORDALIX.FASD.Communication.Citrix;
using System.Linq;
using System.Threading.Tasks;
using static LORDALIX.FASD.Base.cF4SDHealthCardRawData;
using System.Net.Http;
using System.IO;


namespace LORDALIX.DataHistoryProvider.Base.Modules.Citrix
{
    public partial class cDataHistoryCollectorCitrix : cDataHistoryCollectorModule, SysaRo.DataSources.ISearchResultRelationProvider
    {
        /// <summary>
        /// Reads one session record and returns it as a single-row static table named
        /// constTableNameSession. It returns null when the table is not configured, when no
        /// communication object exists for the tenant, when the request yields no list, or when an
        /// exception is caught. On success it returns a one-element list.
        /// </summary>
        private async Task<List<cHealthCardTable>> GetSessionAsync(Guid Sessionid, string TenantId, cF4sdWebRequestInfo RequestInfo, int LogDeep, CancellationToken Token)
        {
            // CM stays null unless debug logging or performance logging needs the method handle,
            // so the reflection call in GetCurrentMethod only runs when one of them is on.
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodInfo.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            // Performance timing needs RequestInfo for its id and creation time, so a null
            // RequestInfo turns performance logging off for this call even when the performance
            // logger is active.
            if (cPerformanceLogger.IsActive && (RequestInfo != null))
            {
                if (CM == null) CM = MethodInfo.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, CM, RequestInfo.id, RequestInfo.created);
            }
            // Captured before the try so the finally block can report elapsed time on every exit,
            // including the early returns inside the try.
            DateTime _startTime = DateTime.UtcNow; // For Performance Logging

            try
            {
                // Without a configured table layout there is nothing to map values into, so the
                // method returns null before any request is sent. The finally block still closes
                // the logging bracket.
                if (!Collector.ClusterConfig.Tables.TryGetValue(constTableNameSession, out var SessionTableDetails)) return null;
                // constCitrixSession is a composite format string whose {0} placeholder receives
                // the session Guid in its default hyphenated form.
                string strUrl = String.Format(constCitrixSession, Sessionid);
                cCitrixCommunicationSystem citrixCommunication = await GetCitrixCommunicationForSystemAsync(TenantId, true);
                if (citrixCommunication == null) return null;
                cCitrixApiResultList res = await citrixCommunication.Monitor.Request.RequestListAsync(strUrl, false, false /* Beta */);

                if (res != null)
                {
                    // Only the first entry of the result list is read; its Result is the JSON
                    // object whose top-level properties are the session's fields.
                    JObject sessionInfos = res[0].Result;
                    // The table is marked static and gets exactly one value per column, unlike the
                    // metric tables further down, which are session-based series.
                    cHealthCardTable retVal = new cHealthCardTable
                    {
                        Name = constTableNameSession,
                        InformationClass = enumFasdInformationClass.VirtualSession,
                        Origin = enumDataHistoryOrigin.Citrix,
                        IsStatic = true,
                        TableType = eDataHistoryTableType.Static
                    };

                    // Maps each JSON property name to its raw .NET value; the configured columns
                    // look up their SourceName in this dictionary below.
                    Dictionary<string, object> dicVals = new Dictionary<string, object>();
                    // The children of a JObject are its JProperty entries, one per top-level
                    // field.
                    var vals = ((JToken)sessionInfos).Children();

                    foreach (JToken sessionprop in vals)
                    {
                        try
                        {
                            // Only scalar properties are copied; nested objects and arrays are
                            // skipped, so a column whose SourceName names one of them receives
                            // null. For example, {"Id": 5, "Machine": {...}} yields only Id mapped
                            // to 5.
                            if (sessionprop is JProperty jprop)
                            {
                                var jcontent = jprop.Value;
                                // A JSON null is a JValue too, so a field that is present but null
                                // is stored with a null value rather than being left out.
                                if (jcontent is JValue jval) dicVals[jprop.Name] = jval.Value;
                            }
                        }
                        catch (Exception E)
                        {
                            // A property that fails is logged with its JSON path and skipped, so
                            // one bad field does not cost the whole table.
                            cLogManager.LogEntry("Error getting session detail property from citrix '" + sessionprop.Path + "'", LogLevels.Error);
                            cLogManager.LogException(E, LogLevels.Error);
                        }
                    }
                    
                    // Iterates the configured columns, not the JSON fields, so the configuration
                    // decides the table's shape. JSON fields without a column are dropped, and a
                    // column whose SourceName is absent still gets a value. For example, with
                    // columns A (SourceName "x") and B (SourceName "y") and dicVals {x: 1}, A
                    // receives the converted 1 and B receives whatever ConvertToF4sdType returns
                    // for null.
                    foreach(var colInfo in SessionTableDetails.Columns.Values)
                    {
                        // A column whose conversion or construction throws is silently left out of
                        // the table, while the remaining columns are still filled.
                        try
                        {
                            if (!dicVals.TryGetValue(colInfo.SourceName, out var objVal)) objVal = null;
                            // Conversion to the configured ValueType happens per column, so two
                            // columns that read the same SourceName can hold different types.
                            objVal = ConvertToF4sdType(objVal, colInfo.ValueType);
                            // Each column holds a single value, which makes this a one-row table.
                            // The column is created with retVal as its constructor argument and
                            // then stored by name.
                            var _col = new cHealthCardTableColumn(retVal)
                            {
                                ColumnName = colInfo.Name,
                                Values = new List<object>(1) { objVal }
                            };
                            // The indexer overwrites existing entries, so if two configured
                            // columns share a Name, only the one processed last remains.
                            retVal.Columns[colInfo.Name] = _col;
                            objVal = null;
                        }
                        catch { }
                    }

                    // A successful read always returns exactly this one table, even when some or
                    // all of its columns were skipped by the catch above.
                    return new List<cHealthCardTable>(1) { retVal };
                }
                else
                {
                    // Reached when RequestListAsync returns null. The method then falls through to
                    // the final return null.
                    cLogManager.LogEntry(String.Format("Could not get detailed session information from citrix with id {0}. Session content is empty.", Sessionid), LogLevels.Warning);
                }
            }
            catch (Exception E)
            {
                // Exceptions, including those thrown by the request itself, are logged and
                // swallowed, so callers receive null instead of an exception.
                cLogManager.LogException(E, LogLevels.Error);

            }
            finally
            {
                // Uses the same condition as the start call at the top, so LogPerformanceEnd only
                // runs when LogPerformanceStart ran, and it reuses CM and _startTime from there.
                if (cPerformanceLogger.IsActive && (RequestInfo != null))
                {
                    // logs Performance 
                    cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, RequestInfo.id, RequestInfo.created, _startTime);
                }
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }

            // Reached after a caught exception or after the warning for a null response.
            return null;
        }

        /// <summary>
        /// Follows the same flow as GetSessionAsync but reads the User object nested in the session
        /// record and returns it as a static table named constTableNameSessionUser. Unlike the
        /// session reader, it keeps non-scalar values as compact JSON text instead of dropping
        /// them. It returns null on the same failure paths.
        /// </summary>
        private async Task<List<cHealthCardTable>> GetSessionUserAsync(Guid Sessionid, string TenantId, cF4sdWebRequestInfo RequestInfo, int LogDeep, CancellationToken Token)
        {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodInfo.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            if (cPerformanceLogger.IsActive && (RequestInfo != null))
            {
                if (CM == null) CM = MethodInfo.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, CM, RequestInfo.id, RequestInfo.created);
            }
            DateTime _startTime = DateTime.UtcNow; // For Performance Logging

            try
            {
                // A missing user table configuration returns null before any request is sent.
                if (!Collector.ClusterConfig.Tables.TryGetValue(constTableNameSessionUser, out var UserTableDetails)) return null;
                // constCitrixSessionUser receives the session Guid through its {0} placeholder, in
                // the same way as the session URL above.
                string strUrl = String.Format(constCitrixSessionUser, Sessionid);
                cCitrixCommunicationSystem citrixCommunication = await GetCitrixCommunicationForSystemAsync(TenantId, true);
                if (citrixCommunication == null) return null;
                cCitrixApiResultList res = await citrixCommunication.Monitor.Request.RequestListAsync(strUrl, false, false /* Beta */);

                if (res != null)
                {
                    // As in the session reader, only the first result entry is used; the user's
                    // fields sit under its "User" property.
                    JObject sessionInfos = res[0].Result;
                    cHealthCardTable retVal = new cHealthCardTable
                    {
                        Name = constTableNameSessionUser,
                        InformationClass = enumFasdInformationClass.VirtualSession,
                        Origin = enumDataHistoryOrigin.Citrix,
                        IsStatic = true,
                        TableType = eDataHistoryTableType.Static
                    };

                    Dictionary<string, object> dicVals = new Dictionary<string, object>();
                    var vals = ((JToken)sessionInfos).Children();
                    // If the record has no "User" property, or that property is JSON null or a
                    // scalar, the pattern match fails. dicVals then stays empty, and every
                    // configured column receives the converted null.
                    if (sessionInfos["User"] is JObject userObj)
                    {
                        foreach (JProperty prop in userObj.Properties())
                        {
                            try
                            {
                                var jcontent = prop.Value;
                                // Scalars keep their .NET value, while arrays and nested objects
                                // are serialized without indentation so that a column can still
                                // receive them as text. For example, "Groups": ["a","b"] is stored
                                // as the string ["a","b"].
                                if (jcontent is JValue jval)
                                {
                                    dicVals[prop.Name] = jval.Value;
                                }
                                else
                                {
                                    dicVals[prop.Name] = prop.Value.ToString(Newtonsoft.Json.Formatting.None);
                                }
                            }
                            catch (Exception E)
                            {
                                // The failing property is logged by name and skipped; the other
                                // user fields are still collected.
                                cLogManager.LogEntry("Error getting user property from citrix'" + prop.Name + "'", LogLevels.Error);
                                cLogManager.LogException(E, LogLevels.Error);
                            }
                        }
                    }

                    // Uses the same column mapping as GetSessionAsync: the configuration decides
                    // which columns exist, absent source fields become converted nulls, and a
                    // column that throws is left out by the empty catch.
                    foreach (var colInfo in UserTableDetails.Columns.Values)
                    {
                        try
                        {
                            if (!dicVals.TryGetValue(colInfo.SourceName, out var objVal)) objVal = null;
                            objVal = ConvertToF4sdType(objVal, colInfo.ValueType);
                            var _col = new cHealthCardTableColumn(retVal)
                            {
                                ColumnName = colInfo.Name,
                                Values = new List<object>(1) { objVal }
                            };
                            retVal.Columns[colInfo.Name] = _col;
                            objVal = null;
                        }
                        catch { }
                    }

                    // Returns a one-element list, even if dicVals was empty because the record had
                    // no usable User object.
                    return new List<cHealthCardTable>(1) { retVal };
                }
                else
                {
                    // Logged only when the response list is null; a record without a User object
                    // does not reach this branch.
                    cLogManager.LogEntry(String.Format("Could not get detailed user information from citrix with id {0}. Session content is empty.", Sessionid), LogLevels.Warning);
                }
            }
            catch (Exception E)
            {
                // Logged and swallowed, so callers receive null from the final return.
                cLogManager.LogException(E, LogLevels.Error);

            }
            finally
            {
                if (cPerformanceLogger.IsActive && (RequestInfo != null))
                {
                    // logs Performance 
                    cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, RequestInfo.id, RequestInfo.created, _startTime);
                }
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }

            return null;
        }

        #region SessionMetrics


        /// <summary>
        /// Reads the client-side link latency series for one session and returns it as a
        /// session-based details table with one time column and one value column. On every failure
        /// path it returns an empty list, not null: no communication object, a null response, a
        /// missing table configuration, or a caught exception.
        /// </summary>
        private async Task<List<cHealthCardDetailsTable>> GetSessionMetricsDetailsClientL7LatencyAsync(Guid Sessionid, string TenantId, cF4sdWebRequestInfo RequestInfo, int MaxAge, DateTime RefTime, int LogDeep, CancellationToken Token)
        {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodInfo.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            if (cPerformanceLogger.IsActive && (RequestInfo != null))
            {
                if (CM == null) CM = MethodInfo.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, CM, RequestInfo.id, RequestInfo.created);
            }
            DateTime _startTime = DateTime.UtcNow; // For Performance Logging

            // Created before the try so that every exit returns the same list; it receives at most
            // one table.
            var retVal = new List<cHealthCardDetailsTable>();

            try
            {
                // Only the tenant is passed here, whereas the static readers above pass a second
                // argument of true.
                var citrixCommunication = await GetCitrixCommunicationForSystemAsync(TenantId);

                // With no communication object the method returns the empty list without logging a
                // warning.
                if (citrixCommunication != null)
                {
                    // https://developer-docs.citrix.com/projects/monitor-service-odata-api/en/latest/example-queries/#user-and-session-forensics
                    var strUrl = $"HdxConnectionFailures?$filter=SessionKey eq {Sessionid.ToString()}&$orderby=CreatedDate desc&$select=ClientLinkLatency,Time";
                    // The OData query filters HdxConnectionFailures by SessionKey, sorts by
                    // CreatedDate descending and selects only ClientLinkLatency and Time, so the
                    // rows arrive newest first. For session 3f2504e0-4f89-11d3-9a0c-0305e82c3301,
                    // the filter reads SessionKey eq 3f2504e0-4f89-11d3-9a0c-0305e82c3301.
                    var res = await citrixCommunication.Monitor.Request.RequestListAsync(strUrl);
                    if (res != null)
                    {
                        // The configuration lookup happens after the request, so a missing table
                        // configuration still costs one request and then returns the empty list
                        // without any warning.
                        if (Collector.ClusterConfig.Tables.TryGetValue(constTableNameSessionDetailsClientL7Latency, out var cfg))
                        {
                            // Name, information class, origin and visualisation type are copied
                            // from the configuration, while TableType is set to SessionBased here.
                            var tbl = new cHealthCardDetailsTable()
                            {
                                Name = cfg.Name,
                                InformationClass = cfg.InformationClass,
                                Origin = cfg.Origin,
                                VisualisationType = cfg.VisualisationType,
                                TableType = eDataHistoryTableType.SessionBased
                            };

                            // The configured columns must be keyed "time" and "Value"; a missing
                            // key throws and the whole table is lost to the catch. Clone(tbl)
                            // gives the new table its own column objects, so the values added
                            // below go into the clone and not into the shared configuration. The
                            // table stores them under the cloned ColumnName, which may differ from
                            // the lookup key.
                            var colTime = (cHealthCardDetailsTableColumn)cfg.Columns["time"].Clone(tbl);
                            var colValue = (cHealthCardDetailsTableColumn)cfg.Columns["Value"].Clone(tbl);

                            // cfg.MaxRows is passed to FromTop. Because the query sorts newest
                            // first, the head of the response holds the most recent samples.
                            var lstRes = res.FromTop(cfg.MaxRows);
                            foreach (var item in lstRes)
                            {
                                // Each row must provide a Time that converts to DateTime and a
                                // ClientLinkLatency that converts to int. If either cast throws,
                                // the catch below drops the whole table and the method returns the
                                // empty list.
                                var time = (DateTime)item["Time"];
                                var value = (int)item["ClientLinkLatency"];

                                // Both columns grow in step, so index i in each belongs to the
                                // same row. For example, rows (10:00, 42) and (09:55, 37) give
                                // time values [10:00, 09:55] and latency values [42, 37].
                                colTime.Values.Add(time);
                                colValue.Values.Add(value);
                            }

                            // The row limit and a descending sort on the time column are set only
                            // when lstRes holds more entries than MaxRows; otherwise these table
                            // fields keep their defaults. With MaxRows 5 and 7 entries they are
                            // set, but with 3 entries they are not.
                            if (lstRes.Count > cfg.MaxRows)
                            {
                                tbl.MaxRows = cfg.MaxRows;
                                // The cloned column's ColumnName is used here because that is the
                                // name the table keeps it under, not the "time" lookup key.
                                tbl.SortColumn = colTime.ColumnName;
                                tbl.SortDescending = true;
                            }

                            // The table is added only after every row has been copied, so a
                            // failure partway through leaves retVal empty rather than holding a
                            // partial table.
                            retVal.Add(tbl);
                        }
                    }
                    else
                    {
                        // Logged only when RequestListAsync returns null. All metric readers in
                        // this file use the same text, so the session Guid is what tells the calls
                        // apart in the log.
                        cLogManager.LogEntry("Could not retrieve session metrics for machine group: " + Sessionid.ToString(), LogLevels.Warning);
                    }
                }
            }
            catch (Exception E)
            {
                // Lands here when a configured "time" or "Value" column is missing, when a cast
                // fails, or when the request throws; retVal is returned as it stands.
                cLogManager.LogException(E, LogLevels.Error);
            }
            finally
            {
                if (cPerformanceLogger.IsActive && (RequestInfo != null))
                {
                    // logs Performance 
                    cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, RequestInfo.id, RequestInfo.created, _startTime);
                }
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }

            // The list is empty unless the configured table was built completely.
            return retVal;
        }

        /// <summary>
        /// Same shape as the client latency variant, but it reads ServerLinkLatency.
        /// </summary>
        private async Task<List<cHealthCardDetailsTable>> GetSessionMetricsDetailsServerL7LatencyAsync(Guid Sessionid, string TenantId, cF4sdWebRequestInfo RequestInfo, int MaxAge, DateTime RefTime, int LogDeep, CancellationToken Token)
        {
            // Like every metric reader here, this method sets up logging in the same order as the
            // static readers, so the finally block can close exactly what was opened.
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodInfo.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            if (cPerformanceLogger.IsActive && (RequestInfo != null))
            {
                if (CM == null) CM = MethodInfo.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, CM, RequestInfo.id, RequestInfo.created);
            }
            DateTime _startTime = DateTime.UtcNow; // For Performance Logging

            var retVal = new List<cHealthCardDetailsTable>();

            try
            {
                var citrixCommunication = await GetCitrixCommunicationForSystemAsync(TenantId);

                if (citrixCommunication != null)
                {
                    // https://developer-docs.citrix.com/projects/monitor-service-odata-api/en/latest/example-queries/#user-and-session-forensics
                    var strUrl = $"HdxConnectionFailures?$filter=SessionKey eq {Sessionid.ToString()}&$orderby=CreatedDate desc&$select=ServerLinkLatency,Time";
                    // This request is awaited with ConfigureAwait(false), so the code after it may
                    // continue without the caller's synchronization context; the client latency
                    // reader awaits without it.
                    var res = await citrixCommunication.Monitor.Request.RequestListAsync(strUrl).ConfigureAwait(false);

                    if (res != null)
                    {
                        // The layout comes from constTableNameSessionDetailsServerL7Latency and
                        // needs the same "time" and "Value" column keys as the client variant.
                        if (Collector.ClusterConfig.Tables.TryGetValue(constTableNameSessionDetailsServerL7Latency, out var cfg))
                        {
                            var tbl = new cHealthCardDetailsTable()
                            {
                                Name = cfg.Name,
                                InformationClass = cfg.InformationClass,
                                Origin = cfg.Origin,
                                VisualisationType = cfg.VisualisationType,
                                TableType = eDataHistoryTableType.SessionBased
                            };

                            var colTime = (cHealthCardDetailsTableColumn)cfg.Columns["time"].Clone(tbl);
                            var colValue = (cHealthCardDetailsTableColumn)cfg.Columns["Value"].Clone(tbl);

                            var lstRes = res.FromTop(cfg.MaxRows);
                            foreach (var item in lstRes)
                            {
                                var time = (DateTime)item["Time"];
                                // The key read here must match the field named in $select. If one
                                // is renamed without the other, the value is missing, the cast
                                // fails and the whole table is dropped.
                                var value = (int)item["ServerLinkLatency"];

                                colTime.Values.Add(time);
                                colValue.Values.Add(value);
                            }

                            // Applies the same limit rule as the client variant: MaxRows and the
                            // descending time sort are only written when lstRes outgrows MaxRows.
                            if (lstRes.Count > cfg.MaxRows)
                            {
                                tbl.MaxRows = cfg.MaxRows;
                                tbl.SortColumn = colTime.ColumnName;
                                tbl.SortDescending = true;
                            }

                            retVal.Add(tbl);
                        }
                    }
                    else
                    {
                        // As in the other metric readers, this warning appears only for a null
                        // response, not for a missing configuration or a missing communication
                        // object.
                        cLogManager.LogEntry("Could not retrieve session metrics for machine group: " + Sessionid.ToString(), LogLevels.Warning);
                    }
                }
            }
            catch (Exception E)
            {
                // The exception is logged and the empty list is returned; callers cannot tell this
                // case apart from a session that has no configured table.
                cLogManager.LogException(E, LogLevels.Error);
            }
            finally
            {
                if (cPerformanceLogger.IsActive && (RequestInfo != null))
                {
                    // logs Performance 
                    cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, RequestInfo.id, RequestInfo.created, _startTime);
                }
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }

            return retVal;
        }

        /// <summary>
        /// Reads the bandwidth series of one session from the BandwidthUsed field and fills the
        /// table configured under constTableNameSessionDetailsInputBandwidthUsed, with one time
        /// value and one integer value per returned row.
        /// </summary>
        private async Task<List<cHealthCardDetailsTable>> GetSessionMetricsDetailsInputBandwidthUsedAsync(Guid Sessionid, string TenantId, cF4sdWebRequestInfo RequestInfo, int MaxAge, DateTime RefTime, int LogDeep, CancellationToken Token)
        {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodInfo.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            if (cPerformanceLogger.IsActive && (RequestInfo != null))
            {
                if (CM == null) CM = MethodInfo.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, CM, RequestInfo.id, RequestInfo.created);
            }
            DateTime _startTime = DateTime.UtcNow; // For Performance Logging

            var retVal = new List<cHealthCardDetailsTable>();

            try
            {
                var citrixCommunication = await GetCitrixCommunicationForSystemAsync(TenantId);

                if (citrixCommunication != null)
                {
                    // https://developer-docs.citrix.com/projects/monitor-service-odata-api/en/latest/example-queries/#user-and-session-forensics
                    var strUrl = $"HdxConnectionFailures?$filter=SessionKey eq {Sessionid.ToString()}&$orderby=CreatedDate desc&$select=BandwidthUsed,Time";
                    // Awaited with ConfigureAwait(false), so the code after the request may
                    // continue off the caller's synchronization context.
                    var res = await citrixCommunication.Monitor.Request.RequestListAsync(strUrl).ConfigureAwait(false);

                    if (res != null)
                    {
                        // Without this configuration entry the response is discarded and the empty
                        // list is returned.
                        if (Collector.ClusterConfig.Tables.TryGetValue(constTableNameSessionDetailsInputBandwidthUsed, out var cfg))
                        {
                            var tbl = new cHealthCardDetailsTable()
                            {
                                Name = cfg.Name,
                                InformationClass = cfg.InformationClass,
                                Origin = cfg.Origin,
                                VisualisationType = cfg.VisualisationType,
                                TableType = eDataHistoryTableType.SessionBased
                            };

                            var colTime = (cHealthCardDetailsTableColumn)cfg.Columns["time"].Clone(tbl);
                            var colValue = (cHealthCardDetailsTableColumn)cfg.Columns["Value"].Clone(tbl);

                            var lstRes = res.FromTop(cfg.MaxRows);
                            foreach (var item in lstRes)
                            {
                                var time = (DateTime)item["Time"];
                                // BandwidthUsed must convert to int. A fractional or out-of-range
                                // value, or a missing one, makes the cast throw, and the catch
                                // then drops the whole table.
                                var value = (int)item["BandwidthUsed"];

                                colTime.Values.Add(time);
                                colValue.Values.Add(value);
                            }

                            // With MaxRows 10 and 12 entries in lstRes, the table records MaxRows
                            // 10 and sorts by time descending; with 10 or fewer entries it keeps
                            // its defaults.
                            if (lstRes.Count > cfg.MaxRows)
                            {
                                tbl.MaxRows = cfg.MaxRows;
                                tbl.SortColumn = colTime.ColumnName;
                                tbl.SortDescending = true;
                            }

                            retVal.Add(tbl);
                        }
                    }
                    else
                    {
                        // Logged only when the response list is null.
                        cLogManager.LogEntry("Could not retrieve session metrics for machine group: " + Sessionid.ToString(), LogLevels.Warning);
                    }
                }
            }
            catch (Exception E)
            {
                cLogManager.LogException(E, LogLevels.Error);
            }
            finally
            {
                if (cPerformanceLogger.IsActive && (RequestInfo != null))
                {
                    // logs Performance 
                    cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, RequestInfo.id, RequestInfo.created, _startTime);
                }
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }

            return retVal;
        }

        /// <summary>
        /// Reads the output bandwidth series of one session and fills the table configured under
        /// constTableNameSessionDetailsOutputBandwidthUsed. The field queried and read is
        /// OutputBandwidth, so the column name and the source field differ.
        /// </summary>
        private async Task<List<cHealthCardDetailsTable>> GetSessionMetricsDetailsOutputBandwidthUsedAsync(Guid Sessionid, string TenantId, cF4sdWebRequestInfo RequestInfo, int MaxAge, DateTime RefTime, int LogDeep, CancellationToken Token)
        {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodInfo.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            if (cPerformanceLogger.IsActive && (RequestInfo != null))
            {
                if (CM == null) CM = MethodInfo.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, CM, RequestInfo.id, RequestInfo.created);
            }
            DateTime _startTime = DateTime.UtcNow; // For Performance Logging

            var retVal = new List<cHealthCardDetailsTable>();

            try
            {
                var citrixCommunication = await GetCitrixCommunicationForSystemAsync(TenantId);

                if (citrixCommunication != null)
                {
                    // https://developer-docs.citrix.com/projects/monitor-service-odata-api/en/latest/example-queries/#user-and-session-forensics
                    var strUrl = $"HdxConnectionFailures?$filter=SessionKey eq {Sessionid.ToString()}&$orderby=CreatedDate desc&$select=OutputBandwidth,Time";
                    // Awaited with ConfigureAwait(false), as in most metric readers here.
                    var res = await citrixCommunication.Monitor.Request.RequestListAsync(strUrl).ConfigureAwait(false);

                    if (res != null)
                    {
                        // The configured table must define columns keyed "time" and "Value";
                        // otherwise the indexer throws and the empty list is returned.
                        if (Collector.ClusterConfig.Tables.TryGetValue(constTableNameSessionDetailsOutputBandwidthUsed, out var cfg))
                        {
                            var tbl = new cHealthCardDetailsTable()
                            {
                                Name = cfg.Name,
                                InformationClass = cfg.InformationClass,
                                Origin = cfg.Origin,
                                VisualisationType = cfg.VisualisationType,
                                TableType = eDataHistoryTableType.SessionBased
                            };

                            var colTime = (cHealthCardDetailsTableColumn)cfg.Columns["time"].Clone(tbl);
                            var colValue = (cHealthCardDetailsTableColumn)cfg.Columns["Value"].Clone(tbl);

                            var lstRes = res.FromTop(cfg.MaxRows);
                            foreach (var item in lstRes)
                            {
                                var time = (DateTime)item["Time"];
                                // The key OutputBandwidth matches the $select list of this query.
                                // Each value is cast to int, so a row without it ends the whole
                                // table through the catch.
                                var value = (int)item["OutputBandwidth"];

                                colTime.Values.Add(time);
                                colValue.Values.Add(value);
                            }

                            // The limit and the newest-first sort are recorded only when lstRes
                            // holds more entries than MaxRows.
                            if (lstRes.Count > cfg.MaxRows)
                            {
                                tbl.MaxRows = cfg.MaxRows;
                                tbl.SortColumn = colTime.ColumnName;
                                tbl.SortDescending = true;
                            }

                            retVal.Add(tbl);
                        }
                    }
                    else
                    {
                        // Reached only when the request returns null.
                        cLogManager.LogEntry("Could not retrieve session metrics for machine group: " + Sessionid.ToString(), LogLevels.Warning);
                    }
                }
            }
            catch (Exception E)
            {
                cLogManager.LogException(E, LogLevels.Error);
            }
            finally
            {
                if (cPerformanceLogger.IsActive && (RequestInfo != null))
                {
                    // logs Performance 
                    cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, RequestInfo.id, RequestInfo.created, _startTime);
                }
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }

            return retVal;
        }

        /// <summary>
        /// Reads the available output bandwidth series of one session from OutputBandwidthAvailable
        /// and fills the table configured under
        /// constTableNameSessionDetailsOutputBandwidthAvailable, using the same time and value
        /// column pair as the other metric readers.
        /// </summary>
        private async Task<List<cHealthCardDetailsTable>> GetSessionMetricsDetailsOutputBandwidthAvailableAsync(Guid Sessionid, string TenantId, cF4sdWebRequestInfo RequestInfo, int MaxAge, DateTime RefTime, int LogDeep, CancellationToken Token)
        {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodInfo.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            if (cPerformanceLogger.IsActive && (RequestInfo != null))
            {
                if (CM == null) CM = MethodInfo.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, CM, RequestInfo.id, RequestInfo.created);
            }
            DateTime _startTime = DateTime.UtcNow; // For Performance Logging

            var retVal = new List<cHealthCardDetailsTable>();

            try
            {
                var citrixCommunication = await GetCitrixCommunicationForSystemAsync(TenantId);

                if (citrixCommunication != null)
                {
                    // https://developer-docs.citrix.com/projects/monitor-service-odata-api/en/latest/example-queries/#user-and-session-forensics
                    var strUrl = $"HdxConnectionFailures?$filter=SessionKey eq {Sessionid.ToString()}&$orderby=CreatedDate desc&$select=OutputBandwidthAvailable,Time";
                    // Awaited with ConfigureAwait(false); nothing after it depends on the caller's
                    // context.
                    var res = await citrixCommunication.Monitor.Request.RequestListAsync(strUrl).ConfigureAwait(false);

                    if (res != null)
                    {
                        // A missing configuration entry returns the empty list without a warning,
                        // even though the request has already completed.
                        if (Collector.ClusterConfig.Tables.TryGetValue(constTableNameSessionDetailsOutputBandwidthAvailable, out var cfg))
                        {
                            var tbl = new cHealthCardDetailsTable()
                            {
                                Name = cfg.Name,
                                InformationClass = cfg.InformationClass,
                                Origin = cfg.Origin,
                                VisualisationType = cfg.VisualisationType,
                                TableType = eDataHistoryTableType.SessionBased
                            };

                            var colTime = (cHealthCardDetailsTableColumn)cfg.Columns["time"].Clone(tbl);
                            var colValue = (cHealthCardDetailsTableColumn)cfg.Columns["Value"].Clone(tbl);

                            var lstRes = res.FromTop(cfg.MaxRows);
                            foreach (var item in lstRes)
                            {
                                var time = (DateTime)item["Time"];
                                // OutputBandwidthAvailable must be present and convertible to int
                                // for every row, or the catch drops the whole table.
                                var value = (int)item["OutputBandwidthAvailable"];

                                colTime.Values.Add(time);
                                // The time and value lists stay index-aligned: after three rows
                                // each holds three entries in response order, newest first.
                                colValue.Values.Add(value);
                            }

                            // The row limit and descending time sort are set only when lstRes
                            // exceeds MaxRows.
                            if (lstRes.Count > cfg.MaxRows)
                            {
                                tbl.MaxRows = cfg.MaxRows;
                                tbl.SortColumn = colTime.ColumnName;
                                tbl.SortDescending = true;
                            }

                            retVal.Add(tbl);
                        }
                    }
                    else
                    {
                        // Logged only for a null response.
                        cLogManager.LogEntry("Could not retrieve session metrics for machine group: " + Sessionid.ToString(), LogLevels.Warning);
                    }
                }
            }
            catch (Exception E)
            {
                cLogManager.LogException(E, LogLevels.Error);
            }
            finally
            {
                if (cPerformanceLogger.IsActive && (RequestInfo != null))
                {
                    // logs Performance 
                    cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, RequestInfo.id, RequestInfo.created, _startTime);
                }
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }

            return retVal;
        }

        /// <summary>
        /// Reads the effective frame rate series of one session from EffectiveFps into the table
        /// configured under constTableNameSessionDetailsFps, with one integer value per time stamp.
        /// </summary>
        private async Task<List<cHealthCardDetailsTable>> GetSessionMetricsDetailsFpsAsync(Guid Sessionid, string TenantId, cF4sdWebRequestInfo RequestInfo, int MaxAge, DateTime RefTime, int LogDeep, CancellationToken Token)
        {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodInfo.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            if (cPerformanceLogger.IsActive && (RequestInfo != null))
            {
                if (CM == null) CM = MethodInfo.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, CM, RequestInfo.id, RequestInfo.created);
            }
            DateTime _startTime = DateTime.UtcNow; // For Performance Logging

            var retVal = new List<cHealthCardDetailsTable>();

            try
            {
                var citrixCommunication = await GetCitrixCommunicationForSystemAsync(TenantId);

                if (citrixCommunication != null)
                {
                    // https://developer-docs.citrix.com/projects/monitor-service-odata-api/en/latest/example-queries/#user-and-session-forensics
                    var strUrl = $"HdxConnectionFailures?$filter=SessionKey eq {Sessionid.ToString()}&$orderby=CreatedDate desc&$select=EffectiveFps,Time";
                    // Awaited with ConfigureAwait(false).
                    var res = await citrixCommunication.Monitor.Request.RequestListAsync(strUrl).ConfigureAwait(false);

                    if (res != null)
                    {
                        // The configuration key constTableNameSessionDetailsFps differs in form
                        // from the InputFps and OutputFps keys below; each reader uses its own
                        // constant.
                        if (Collector.ClusterConfig.Tables.TryGetValue(constTableNameSessionDetailsFps, out var cfg))
                        {
                            var tbl = new cHealthCardDetailsTable()
                            {
                                Name = cfg.Name,
                                InformationClass = cfg.InformationClass,
                                Origin = cfg.Origin,
                                VisualisationType = cfg.VisualisationType,
                                TableType = eDataHistoryTableType.SessionBased
                            };

                            var colTime = (cHealthCardDetailsTableColumn)cfg.Columns["time"].Clone(tbl);
                            var colValue = (cHealthCardDetailsTableColumn)cfg.Columns["Value"].Clone(tbl);

                            var lstRes = res.FromTop(cfg.MaxRows);
                            foreach (var item in lstRes)
                            {
                                var time = (DateTime)item["Time"];
                                // EffectiveFps is cast to int, so the value column holds whole
                                // numbers only. A missing or non-convertible value throws, and the
                                // catch then drops the whole table.
                                var value = (int)item["EffectiveFps"];

                                colTime.Values.Add(time);
                                colValue.Values.Add(value);
                            }

                            // With MaxRows 3 and 4 entries, the table records MaxRows 3,
                            // SortColumn set to the time column's name, and a descending sort.
                            if (lstRes.Count > cfg.MaxRows)
                            {
                                tbl.MaxRows = cfg.MaxRows;
                                tbl.SortColumn = colTime.ColumnName;
                                tbl.SortDescending = true;
                            }

                            retVal.Add(tbl);
                        }
                    }
                    else
                    {
                        // Logged only when RequestListAsync returns null.
                        cLogManager.LogEntry("Could not retrieve session metrics for machine group: " + Sessionid.ToString(), LogLevels.Warning);
                    }
                }
            }
            catch (Exception E)
            {
                cLogManager.LogException(E, LogLevels.Error);
            }
            finally
            {
                if (cPerformanceLogger.IsActive && (RequestInfo != null))
                {
                    // logs Performance 
                    cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, RequestInfo.id, RequestInfo.created, _startTime);
                }
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }

            return retVal;
        }

        /// <summary>
        /// Reads the input frame rate series of one session from InputFps into the table configured
        /// under constTableNameSessionDetailsInputFps.
        /// </summary>
        private async Task<List<cHealthCardDetailsTable>> GetSessionMetricsDetailsInputFpsAsync(Guid Sessionid, string TenantId, cF4sdWebRequestInfo RequestInfo, int MaxAge, DateTime RefTime, int LogDeep, CancellationToken Token)
        {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodInfo.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            if (cPerformanceLogger.IsActive && (RequestInfo != null))
            {
                if (CM == null) CM = MethodInfo.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, CM, RequestInfo.id, RequestInfo.created);
            }
            DateTime _startTime = DateTime.UtcNow; // For Performance Logging

            var retVal = new List<cHealthCardDetailsTable>();

            try
            {
                var citrixCommunication = await GetCitrixCommunicationForSystemAsync(TenantId);

                if (citrixCommunication != null)
                {
                    // https://developer-docs.citrix.com/projects/monitor-service-odata-api/en/latest/example-queries/#user-and-session-forensics
                    var strUrl = $"HdxConnectionFailures?$filter=SessionKey eq {Sessionid.ToString()}&$orderby=CreatedDate desc&$select=InputFps,Time";
                    // Awaited with ConfigureAwait(false).
                    var res = await citrixCommunication.Monitor.Request.RequestListAsync(strUrl).ConfigureAwait(false);

                    if (res != null)
                    {
                        // The table is built only when this configuration entry exists; otherwise
                        // the response is discarded.
                        if (Collector.ClusterConfig.Tables.TryGetValue(constTableNameSessionDetailsInputFps, out var cfg))
                        {
                            var tbl = new cHealthCardDetailsTable()
                            {
                                Name = cfg.Name,
                                InformationClass = cfg.InformationClass,
                                Origin = cfg.Origin,
                                VisualisationType = cfg.VisualisationType,
                                TableType = eDataHistoryTableType.SessionBased
                            };

                            var colTime = (cHealthCardDetailsTableColumn)cfg.Columns["time"].Clone(tbl);
                            var colValue = (cHealthCardDetailsTableColumn)cfg.Columns["Value"].Clone(tbl);

                            var lstRes = res.FromTop(cfg.MaxRows);
                            foreach (var item in lstRes)
                            {
                                var time = (DateTime)item["Time"];
                                // InputFps must match the field in $select and must convert to int
                                // for every row, or the whole table is dropped.
                                var value = (int)item["InputFps"];

                                colTime.Values.Add(time);
                                colValue.Values.Add(value);
                            }

                            // The limit fields are written only when lstRes holds more entries
                            // than MaxRows.
                            if (lstRes.Count > cfg.MaxRows)
                            {
                                tbl.MaxRows = cfg.MaxRows;
                                tbl.SortColumn = colTime.ColumnName;
                                tbl.SortDescending = true;
                            }

                            retVal.Add(tbl);
                        }
                    }
                    else
                    {
                        // Logged only for a null response.
                        cLogManager.LogEntry("Could not retrieve session metrics for machine group: " + Sessionid.ToString(), LogLevels.Warning);
                    }
                }
            }
            catch (Exception E)
            {
                cLogManager.LogException(E, LogLevels.Error);
            }
            finally
            {
                if (cPerformanceLogger.IsActive && (RequestInfo != null))
                {
                    // logs Performance 
                    cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, RequestInfo.id, RequestInfo.created, _startTime);
                }
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }

            return retVal;
        }

        /// <summary>
        /// Reads the output frame rate series of one session from OutputFps into the table
        /// configured under constTableNameSessionDetailsOutputFps.
        /// </summary>
        private async Task<List<cHealthCardDetailsTable>> GetSessionMetricsDetailsOutputFpsAsync(Guid Sessionid, string TenantId, cF4sdWebRequestInfo RequestInfo, int MaxAge, DateTime RefTime, int LogDeep, CancellationToken Token)
        {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodInfo.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            if (cPerformanceLogger.IsActive && (RequestInfo != null))
            {
                if (CM == null) CM = MethodInfo.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, CM, RequestInfo.id, RequestInfo.created);
            }
            DateTime _startTime = DateTime.UtcNow; // For Performance Logging

            var retVal = new List<cHealthCardDetailsTable>();

            try
            {
                var citrixCommunication = await GetCitrixCommunicationForSystemAsync(TenantId);

                if (citrixCommunication != null)
                {
                    // https://developer-docs.citrix.com/projects/monitor-service-odata-api/en/latest/example-queries/#user-and-session-forensics
                    var strUrl = $"HdxConnectionFailures?$filter=SessionKey eq {Sessionid.ToString()}&$orderby=CreatedDate desc&$select=OutputFps,Time";
                    // Awaited without ConfigureAwait, like the client latency reader, so the code
                    // after it resumes on the captured context if there is one.
                    var res = await citrixCommunication.Monitor.Request.RequestListAsync(strUrl);

                    if (res != null)
                    {
                        // A missing configuration entry returns the empty list without a warning.
                        if (Collector.ClusterConfig.Tables.TryGetValue(constTableNameSessionDetailsOutputFps, out var cfg))
                        {
                            var tbl = new cHealthCardDetailsTable()
                            {
                                Name = cfg.Name,
                                InformationClass = cfg.InformationClass,
                                Origin = cfg.Origin,
                                VisualisationType = cfg.VisualisationType,
                                TableType = eDataHistoryTableType.SessionBased
                            };

                            var colTime = (cHealthCardDetailsTableColumn)cfg.Columns["time"].Clone(tbl);
                            var colValue = (cHealthCardDetailsTableColumn)cfg.Columns["Value"].Clone(tbl);

                            var lstRes = res.FromTop(cfg.MaxRows);
                            foreach (var item in lstRes)
                            {
                                var time = (DateTime)item["Time"];
                                // OutputFps is cast to int for each row; a failure drops the whole
                                // table through the catch.
                                var value = (int)item["OutputFps"];

                                colTime.Values.Add(time);
                                colValue.Values.Add(value);
                            }

                            // The limit and descending time sort are set only when lstRes exceeds
                            // MaxRows.
                            if (lstRes.Count > cfg.MaxRows)
                            {
                                tbl.MaxRows = cfg.MaxRows;
                                tbl.SortColumn = colTime.ColumnName;
                                tbl.SortDescending = true;
                            }

                            retVal.Add(tbl);
                        }
                    }
                    else
                    {
                        // Logged only when RequestListAsync returns null.
                        cLogManager.LogEntry("Could not retrieve session metrics for machine group: " + Sessionid.ToString(), LogLevels.Warning);
                    }
                }
            }
            catch (Exception E)
            {
                cLogManager.LogException(E, LogLevels.Error);
            }
            finally
            {
                if (cPerformanceLogger.IsActive && (RequestInfo != null))
                {
                    // logs Performance 
                    cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, RequestInfo.id, RequestInfo.created, _startTime);
                }
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }

            return retVal;
        }

        /// <summary>
        /// Reads the WAN latency series of one session from WanLatency into the table configured
        /// under constTableNameSessionDetailsWanLatency.
        /// </summary>
        private async Task<List<cHealthCardDetailsTable>> GetSessionMetricsDetailsWanLatencyAsync(Guid Sessionid, string TenantId, cF4sdWebRequestInfo RequestInfo, int MaxAge, DateTime RefTime, int LogDeep, CancellationToken Token)
        {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodInfo.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            if (cPerformanceLogger.IsActive && (RequestInfo != null))
            {
                if (CM == null) CM = MethodInfo.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, CM, RequestInfo.id, RequestInfo.created);
            }
            DateTime _startTime = DateTime.UtcNow; // For Performance Logging

            var retVal = new List<cHealthCardDetailsTable>();

            try
            {
                var citrixCommunication = await GetCitrixCommunicationForSystemAsync(TenantId);

                if (citrixCommunication != null)
                {
                    // https://developer-docs.citrix.com/projects/monitor-service-odata-api/en/latest/example-queries/#user-and-session-forensics
                    var strUrl = $"HdxConnectionFailures?$filter=SessionKey eq {Sessionid.ToString()}&$orderby=CreatedDate desc&$select=WanLatency,Time";
                    // Awaited with ConfigureAwait(false).
                    var res = await citrixCommunication.Monitor.Request.RequestListAsync(strUrl).ConfigureAwait(false);

                    if (res != null)
                    {
                        // Needs configured columns keyed "time" and "Value", like every metric
                        // table in this file.
                        if (Collector.ClusterConfig.Tables.TryGetValue(constTableNameSessionDetailsWanLatency, out var cfg))
                        {
                            var tbl = new cHealthCardDetailsTable()
                            {
                                Name = cfg.Name,
                                InformationClass = cfg.InformationClass,
                                Origin = cfg.Origin,
                                VisualisationType = cfg.VisualisationType,
                                TableType = eDataHistoryTableType.SessionBased
                            };

                            var colTime = (cHealthCardDetailsTableColumn)cfg.Columns["time"].Clone(tbl);
                            var colValue = (cHealthCardDetailsTableColumn)cfg.Columns["Value"].Clone(tbl);

                            var lstRes = res.FromTop(cfg.MaxRows);
                            foreach (var item in lstRes)
                            {
                                var time = (DateTime)item["Time"];
                                // WanLatency is cast to int per row; a missing value aborts the
                                // loop, and the method returns the empty list.
                                var value = (int)item["WanLatency"];

                                colTime.Values.Add(time);
                                colValue.Values.Add(value);
                            }

                            // For example, with MaxRows 20 and 25 entries the table records
                            // MaxRows 20 and a descending time sort; with 20 entries it keeps its
                            // defaults.
                            if (lstRes.Count > cfg.MaxRows)
                            {
                                tbl.MaxRows = cfg.MaxRows;
                                tbl.SortColumn = colTime.ColumnName;
                                tbl.SortDescending = true;
                            }

                            retVal.Add(tbl);
                        }
                    }
                    else
                    {
                        // Logged only for a null response.
                        cLogManager.LogEntry("Could not retrieve session metrics for machine group: " + Sessionid.ToString(), LogLevels.Warning);
                    }
                }
            }
            catch (Exception E)
            {
                cLogManager.LogException(E, LogLevels.Error);
            }
            finally
            {
                if (cPerformanceLogger.IsActive && (RequestInfo != null))
                {
                    // logs Performance 
                    cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, RequestInfo.id, RequestInfo.created, _startTime);
                }
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }

            return retVal;
        }

        /// <summary>
        /// Reads the data center latency series of one session from DatacenterLatency into the
        /// table configured under constTableNameSessionDetailsDcLatency, following the same
        /// request, clone and fill steps as the other metric readers.
        /// </summary>
        private async Task<List<cHealthCardDetailsTable>> GetSessionMetricsDetailsDcLatencyAsync(Guid Sessionid, string TenantId, cF4sdWebRequestInfo RequestInfo, int MaxAge, DateTime RefTime, int LogDeep, CancellationToken Token)
        {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodInfo.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            if (cPerformanceLogger.IsActive && (RequestInfo != null))
            {
                if (CM == null) CM = MethodInfo.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, CM, RequestInfo.id, RequestInfo.created);
            }
            DateTime _startTime = DateTime.UtcNow; // For Performance Logging

            var retVal = new List<cHealthCardDetailsTable>();

            try
            {
                var citrixCommunication = await GetCitrixCommunicationForSystemAsync(TenantId);

                if (citrixCommunication != null)
                {
                    // https://developer-docs.citrix.com/projects/monitor-service-odata-api/en/latest/example-queries/#user-and-session-forensics
                    var strUrl = $"HdxConnectionFailures?$filter=SessionKey eq {Sessionid.ToString()}&$orderby=CreatedDate desc&$select=DatacenterLatency,Time";
                    // Awaited with ConfigureAwait(false).
                    var res = await citrixCommunication.Monitor.Request.RequestListAsync(strUrl).ConfigureAwait(false);

                    if (res != null)
                    {
                        // Without this configuration entry the response is discarded and the empty
                        // list is returned.
                        if (Collector.ClusterConfig.Tables.TryGetValue(constTableNameSessionDetailsDcLatency, out var cfg))
                        {
                            var tbl = new cHealthCardDetailsTable()
                            {
                                Name = cfg.Name,
                                InformationClass = cfg.InformationClass,
                                Origin = cfg.Origin,
                                VisualisationType = cfg.VisualisationType,
                                TableType = eDataHistoryTableType.SessionBased
                            };

                            var colTime = (cHealthCardDetailsTableColumn)cfg.Columns["time"].Clone(tbl);
                            var colValue = (cHealthCardDetailsTableColumn)cfg.Columns["Value"].Clone(tbl);

                            var lstRes = res.FromTop(cfg.MaxRows);
                            foreach (var item in lstRes)
                            {
                                var time = (DateTime)item["Time"];
                                // DatacenterLatency must match the $select field and convert to
                                // int for every row, or the catch drops the whole table.
                                var value = (int)item["DatacenterLatency"];

                                colTime.Values.Add(time);
                                colValue.Values.Add(value);
                            }

                            // The row limit and newest-first sort are written only when lstRes
                            // holds more entries than MaxRows.
                            if (lstRes.Count > cfg.MaxRows)
                            {
                                tbl.MaxRows = cfg.MaxRows;
                                tbl.SortColumn = colTime.ColumnName;
                                tbl.SortDescending = true;
                            }

                            retVal.Add(tbl);
                        }
                    }
                    else
                    {
                        // Logged only when RequestListAsync returns null.
                        cLogManager.LogEntry("Could not retrieve session metrics for machine group: " + Sessionid.ToString(), LogLevels.Warning);
                    }
                }
            }
            catch (Exception E)
            {
                cLogManager.LogException(E, LogLevels.Error);
            }
            finally
            {
                if (cPerformanceLogger.IsActive && (RequestInfo != null))
                {
                    // logs Performance 
                    cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, RequestInfo.id, RequestInfo.created, _startTime);
                }
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }

            // Returns either the empty list or one complete table.
            return retVal;
        }
        #endregion SessionMetrics

    }
}
