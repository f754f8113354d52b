/*
 * Reads Citrix data for one virtual session and turns it into health card tables. The two
 * connection methods each fetch one session record through a tenant-specific Citrix communication
 * object, flatten chosen JSON sections into a name-to-value dictionary, and map that dictionary
 * onto the columns configured for the target table, giving a one-row static table.
 * GetDetailsTableResultsVirtualAsync checks which metric detail tables were requested, runs one
 * fetcher per requested metric in parallel, and merges their non-null results. The three async
 * data methods share one logging pattern: begin logging before the work, end logging in finally,
 * and return null when anything fails.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using LORDALIX.FASD.Base;
using LORDALIX.FASD.Base.Config;
using LORDALIX.FASD.Base.Extensions;
using LORDALIX.FASD.Base.ServiceHealth;
using LORDALIX.FASD.Base.WebToken;
using LORDALIX.FASD.Communication.AzureActiveDirectory;
using LORDALIX.FASD.Communication.Citrix;
using LORDALIX.FASD.Communication.WindowsManagement;
using LORDALIX.FASD.DataHistoryEntry;
using LORDALIX.FASD.ExternalConnections.Base;
using LORDALIX.FASD.Provider.GraphProvider;
using LORDALIX.FASD.Services.Auth;
using LORDALIX.Logging;
using System.IdentityModel.Tokens.Jwt;
using LORDALIX.Util;
using LORDALIX.Security;
using Newtonsoft.Json.Serialization;
using System.Collections.Concurrent;
using System.DirectoryServices.Protocols;
using LORDALIX.FASD.Communication.AzureActiveDirectory.Graph;
using Newtonsoft.Json.Linq;
using System.Net.Http.Headers;
using System.Net.Http;
using LORDALIX.FASD.Base.Config.Validation;
using LORDALIX.FASD.Hubs;
using System.Security.Cryptography.X509Certificates;
using System.Linq;
using LORDALIX.Objects;
using LORDALIX.Util.DateTimeUtils;
using static LORDALIX.FASD.Base.cF4SDHealthCardRawData;
using LORDALIX.FASD.DataHistoryProvider;
using Newtonsoft.Json;
using LORDALIX.ADFS.Providers;
using LORDALIX.FASD.Providers;
using LORDALIX.FASD.Communication.Adobe;

namespace LORDALIX.DataHistoryProvider
{
    /// <summary>
    /// Summary description for cDataHistoryCollectorCitrix.
    /// </summary>
    public partial class cDataHistoryCollectorCitrix : cDataHistoryCollectorModule, DataSources.ISearchResultRelationProvider
    {
        /// <summary>
        /// Builds the one-row static table for the session's current connection. Returns null when
        /// the table is not configured, when no Citrix communication exists for the tenant, when
        /// the response is null, or when an exception escapes; otherwise a list holding exactly one
        /// table.
        /// </summary>
        private async Task<List<cF4SDHealthCardRawData.cHealthCardTable>> GetSessionCurrentConnectionAsync(Guid Sessionid, string TenantId, cF4sdWebRequestInfo RequestInfo, int LogDeep, CancellationToken Token)
        {
            // CM is resolved only when debug or performance logging needs it and stays null
            // otherwise; the finally block uses that null check to decide whether to log the
            // method end.
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            if (cPerformanceLogger.IsActive && RequestInfo != null)
            {
                // Performance logging can be active while debug logging is off, so the method info
                // is resolved here if the debug branch skipped it.
                if (CM == null) CM = MethodBase.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, CM, RequestInfo.id, RequestInfo.created);
            }
            // The start time is taken before the try, so the finally block can report elapsed time
            // on every exit path, including the early returns.
            DateTime _startTime = DateTime.UtcNow;
            try
            {
                // The configured table definition decides which columns are produced. Without it
                // there is nothing to map, so the method returns before contacting Citrix.
                if (!Collector.ClusterConfig.Tables.TryGetValue(constTableNameSessionCurrentConnection, out var ConnectionTableDetails)) return null;
                string strUrl = string.Format(constCitrixSessionCurrentConnection, Sessionid);
                var citrixCommunication = await GetCitrixCommunicationForTenantAsync(TenantId, true);
                if (citrixCommunication == null) return null;
                var res = await citrixCommunication.RequestListAsync(strUrl, false, false);
                // Only a null response takes the warning branch; otherwise the first element's
                // Result is treated as the session object.
                if (res != null)
                {
                    JObject sessionInfos = res[0].Result;
                    cF4SDHealthCardRawData.cHealthCardTable retVal = new cF4SDHealthCardRawData.cHealthCardTable()
                    {
                        Name = constTableNameSessionCurrentConnection,
                        InformationClass = enumFasdInformationClass.VirtualSession,
                        Origin = enumDataHistoryOrigin.Citrix,
                        IsStatic = true,
                        TableType = eDataHistoryTableType.Static,
                    };

                    Dictionary<string, object> dicVals = new Dictionary<string, object>();
                    JEnumerable<JToken> vals = sessionInfos.Children();
                    // The 'as' casts give null when a section is missing or is not of the expected
                    // JSON kind, so that section simply adds no values.
                    JObject connectionObj = sessionInfos["CurrentConnection"] as JObject;
                    JArray logOnMetricsObj = sessionInfos["LogOnMetrics"] as JArray;

                    if(connectionObj != null)
                    {
                        // Scalar values keep their underlying CLR value, while nested arrays and
                        // objects are stored as compact JSON text. Column conversion therefore
                        // receives either a primitive or a string.
                        foreach (JProperty prop in connectionObj.Properties())
                        {
                            // A property that throws is logged and skipped, so the remaining
                            // properties are still collected.
                            try
                            {
                                if (prop.Value is JValue val)
                                {
                                    dicVals[prop.Name] = val.Value;
                                }
                                else
                                {
                                    dicVals[prop.Name] = prop.Value.ToString(Formatting.None);
                                }
                            }
                            catch (Exception E)
                            {
                                cLogManager.LogEntry("Error getting connection property from citrix '" + prop.Name + "'", LogLevels.Error);
                                cLogManager.LogException(E, LogLevels.Error);
                            }
                        }
                    }

                    // Only one logon metric entry is used: the one with the highest Id. For
                    // example, with Ids 3, 7 and 5, maxId is 7 and only that entry's properties
                    // are merged.
                    JObject newestMetric = null;
                    if (logOnMetricsObj != null && logOnMetricsObj.Count > 0)
                    {
                        // The int cast needs every entry to carry a numeric Id. An exception here
                        // is outside the per-property try, so it reaches the outer catch and the
                        // method returns null.
                        int maxId = logOnMetricsObj.Max(x => (int)x["Id"]);
                        newestMetric = logOnMetricsObj.FirstOrDefault(x => (int)x["Id"] == maxId) as JObject;
                    }

                    // Metric properties go into the same dictionary after the connection
                    // properties, so a name that appears in both keeps the metric's value.
                    if(newestMetric != null)
                    {
                        foreach (JProperty prop in newestMetric.Properties())
                        {
                            try
                            {
                                if (prop.Value is JValue val)
                                {
                                    dicVals[prop.Name] = val.Value;
                                }
                                else
                                {
                                    dicVals[prop.Name] = prop.Value.ToString(Formatting.None);
                                }
                            }
                            catch (Exception E)
                            {
                                cLogManager.LogEntry("Error getting connection property from citrix '" + prop.Name + "'", LogLevels.Error);
                                cLogManager.LogException(E, LogLevels.Error);
                            }
                        }
                    }

                    // Every configured column gets an entry even if Citrix did not supply its
                    // source property; conversion then receives null. Each column's Values list
                    // holds a single element because the table describes one session.
                    foreach (var colInfo in ConnectionTableDetails.Columns.Values)
                    {
                        // If conversion or column construction throws for a column, that column is
                        // left out of the table and the other columns are unaffected.
                        try
                        {
                            // The lookup uses SourceName, the Citrix property name, while the
                            // column is stored under the configured Name. The default dictionary
                            // comparer is ordinal, so the names must match exactly, including
                            // case.
                            if (!dicVals.TryGetValue(colInfo.SourceName, out var objVal)) objVal = null;
                            objVal = ConvertToF4sdType(objVal, colInfo.ValueType);
                            cF4SDHealthCardRawData.cHealthCardTableColumn _col = new cF4SDHealthCardRawData.cHealthCardTableColumn(retVal)
                            {
                                ColumnName = colInfo.Name,
                                Values = new List<object>(){ objVal }
                            };
                            retVal.Columns[colInfo.Name] = _col;
                            objVal = null;
                        }
                        catch { }
                    }

                    // Wrapped in a list to match the return shape shared with other table
                    // producers.
                    return new List<cF4SDHealthCardRawData.cHealthCardTable>() { retVal };
                }
                else
                {
                    // After this warning the method falls through to the final return null.
                    cLogManager.LogEntry(string.Format("Could not get detailed connection information from citrix with id {0}. Session content is empty.", Sessionid), LogLevels.Warning);
                }
            }
            catch (Exception E)
            {
                // Any exception, including one from the Citrix request, is logged and turned into
                // a null result instead of being rethrown.
                cLogManager.LogException(E, LogLevels.Error);
            }
            finally
            {
                if (cPerformanceLogger.IsActive && RequestInfo != null)
                {
                    cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, RequestInfo.id, RequestInfo.created, _startTime);
                }
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }
            return null;
        }
        /// <summary>
        /// Follows the same flow as the current-connection method, but calls the session
        /// connections endpoint, reads only the "Connection" section, and does no logon-metric
        /// merging. The result is one row for the constTableNameSessionConnection table.
        /// </summary>
        private async Task<List<cF4SDHealthCardRawData.cHealthCardTable>> GetSessionConnectionsAsync(Guid Sessionid, string TenantId, cF4sdWebRequestInfo RequestInfo, int LogDeep, CancellationToken Token)
        {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            if (cPerformanceLogger.IsActive && RequestInfo != null)
            {
                if (CM == null) CM = MethodBase.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, CM, RequestInfo.id, RequestInfo.created);
            }
            DateTime _startTime = DateTime.UtcNow;
            try
            {
                if (!Collector.ClusterConfig.Tables.TryGetValue(constTableNameSessionConnection, out var ConnectionTableDetails)) return null;
                string strUrl = string.Format(constCitrixSessionConnections, Sessionid);
                var citrixCommunication = await GetCitrixCommunicationForTenantAsync(TenantId, true);
                if (citrixCommunication == null) return null;
                var res = await citrixCommunication.RequestListAsync(strUrl, false, false);
                if (res != null)
                {
                    // As above, the first element of the response list is taken as the session
                    // object.
                    JObject sessionInfos = res[0].Result;
                    cF4SDHealthCardRawData.cHealthCardTable retVal = new cF4SDHealthCardRawData.cHealthCardTable()
                    {
                        Name = constTableNameSessionConnection,
                        InformationClass = enumFasdInformationClass.VirtualSession,
                        Origin = enumDataHistoryOrigin.Citrix,
                        IsStatic = true,
                        TableType = eDataHistoryTableType.Static,
                    };

                    Dictionary<string, object> dicVals = new Dictionary<string, object>();
                    JEnumerable<JToken> vals = sessionInfos.Children();
                    // A missing or non-object Connection section leaves the dictionary empty, and
                    // every configured column then receives a converted null.
                    JObject connectionObj = sessionInfos["Connection"] as JObject;
                    if (connectionObj != null)
                    {
                        foreach (JProperty prop in connectionObj.Properties())
                        {
                            try
                            {
                                if (prop.Value is JValue val)
                                {
                                    dicVals[prop.Name] = val.Value;
                                }
                                else
                                {
                                    dicVals[prop.Name] = prop.Value.ToString(Formatting.None);
                                }
                            }
                            catch (Exception E)
                            {
                                cLogManager.LogEntry("Error getting connection property from citrix '" + prop.Name + "'", LogLevels.Error);
                                cLogManager.LogException(E, LogLevels.Error);
                            }
                        }
                    }

                    foreach (var colInfo in ConnectionTableDetails.Columns.Values)
                    {
                        try
                        {
                            if (!dicVals.TryGetValue(colInfo.SourceName, out var objVal)) objVal = null;
                            objVal = ConvertToF4sdType(objVal, colInfo.ValueType);
                            cF4SDHealthCardRawData.cHealthCardTableColumn _col = new cF4SDHealthCardRawData.cHealthCardTableColumn(retVal)
                            {
                                ColumnName = colInfo.Name,
                                Values = new List<object>(){ objVal }
                            };
                            retVal.Columns[colInfo.Name] = _col;
                            objVal = null;
                        }
                        catch { }
                    }

                    return new List<cF4SDHealthCardRawData.cHealthCardTable>() { retVal };
                }
                else
                {
                    cLogManager.LogEntry(string.Format("Could not get detailed connection information from citrix with id {0}. Session content is empty.", Sessionid), LogLevels.Warning);
                }
            }
            catch (Exception E)
            {
                cLogManager.LogException(E, LogLevels.Error);
            }
            finally
            {
                if (cPerformanceLogger.IsActive && RequestInfo != null)
                {
                    cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, RequestInfo.id, RequestInfo.created, _startTime);
                }
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }
            return null;
        }

        /// <summary>
        /// Gathers metric detail tables for one session. Identities must hold a VirtualSession
        /// entry with an Id and a User entry with a citrixTenantId, or null is returned. The Tables
        /// list only chooses which of the twelve metric fetchers run; the configs themselves are
        /// not passed to the fetchers.
        /// </summary>
        public override async Task<List<cF4SDHealthCardRawData.cHealthCardDetailsTable>> GetDetailsTableResultsVirtualAsync(List<cDataHistoryConfigTable> Tables, Dictionary<enumFasdInformationClass, cF4sdConnectorIds> Identities, DateTime RefTime, int MaxAge, CancellationToken Token, cF4sdWebRequestInfo requestInfo, int LogDeep)
        {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            if (cPerformanceLogger.IsActive && requestInfo != null)
            {
                if (CM == null) CM = MethodBase.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created);
            }
            DateTime _startTime = DateTime.UtcNow;
            try
            {
                // Each flag is true when the requested list contains a config table with the
                // matching name. Tables with any other name are ignored here.
                bool bIcaRttMSDetailExists = Tables.Exists(t => t.Name == constTableNameSessionMetricsIcaRttMS);
                bool bIcaLatencyDetailExists = Tables.Exists(t => t.Name == constTableNameSessionMetricsIcaLatency);
                bool bClientL7LatencyDetailExists = Tables.Exists(t => t.Name == constTableNameSessionMetricsClientL7Latency);
                bool bServerL7LatencyDetailExists = Tables.Exists(t => t.Name == constTableNameSessionMetricsServerL7Latency);
                bool bInputBandwidthUsedDetailExists = Tables.Exists(t => t.Name == constTableNameSessionMetricsInputBandwidthUsed);
                bool bOutputBandwidthUsedDetailExists = Tables.Exists(t => t.Name == constTableNameSessionMetricsOutputBandwidthUsed);
                bool bOutputBandwidthAvailableDetailExists = Tables.Exists(t => t.Name == constTableNameSessionMetricsOutputBandwidthAvailable);
                bool bFpsDetailExists = Tables.Exists(t => t.Name == constTableNameSessionMetricsFps);
                bool bInputFpsDetailExists = Tables.Exists(t => t.Name == constTableNameSessionMetricsInputFps);
                bool bOutputFpsDetailExists = Tables.Exists(t => t.Name == constTableNameSessionMetricsOutputFps);
                bool bWanLatencyDetailExists = Tables.Exists(t => t.Name == constTableNameSessionMetricsWanLatency);
                bool bDcLatencyDetailExists = Tables.Exists(t => t.Name == constTableNameSessionMetricsDcLatency);

                // The null-conditional check also covers a null entry stored under the
                // VirtualSession key.
                if (!Identities.TryGetValue(enumFasdInformationClass.VirtualSession, out var session) || session?.Id == null) return null;
                if (!Identities.TryGetValue(enumFasdInformationClass.User, out var userIds) || userIds?.citrixTenantId == null) return null;

                // The capacity of 2 is only the starting size; the list grows to hold up to twelve
                // tasks.
                var listTasks = new List<Task<List<cF4SDHealthCardRawData.cHealthCardDetailsTable>>>(2);
                // Each fetcher runs on the thread pool so the requests can overlap. All fetchers
                // receive the same session id, tenant id, MaxAge, RefTime and token, with a log
                // depth one level deeper.
                if (bIcaRttMSDetailExists) listTasks.Add(Task.Run(async () => { return await GetSessionMetricsDetailsIcaRttMSAsync(session.Id, userIds.citrixTenantId, requestInfo, MaxAge, RefTime, LogDeep + 1, Token); }));
                if (bIcaLatencyDetailExists) listTasks.Add(Task.Run(async () => { return await GetSessionMetricsDetailsIcaLatencyAsync(session.Id, userIds.citrixTenantId, requestInfo, MaxAge, RefTime, LogDeep + 1, Token); }));
                if (bClientL7LatencyDetailExists) listTasks.Add(Task.Run(async () => { return await GetSessionMetricsDetailsClientL7LatencyAsync(session.Id, userIds.citrixTenantId, requestInfo, MaxAge, RefTime, LogDeep + 1, Token); }));
                if (bServerL7LatencyDetailExists) listTasks.Add(Task.Run(async () => { return await GetSessionMetricsDetailsServerL7LatencyAsync(session.Id, userIds.citrixTenantId, requestInfo, MaxAge, RefTime, LogDeep + 1, Token); }));
                if (bInputBandwidthUsedDetailExists) listTasks.Add(Task.Run(async () => { return await GetSessionMetricsDetailsInputBandwidthUsedAsync(session.Id, userIds.citrixTenantId, requestInfo, MaxAge, RefTime, LogDeep + 1, Token); }));
                if (bOutputBandwidthUsedDetailExists) listTasks.Add(Task.Run(async () => { return await GetSessionMetricsDetailsOutputBandwidthUsedAsync(session.Id, userIds.citrixTenantId, requestInfo, MaxAge, RefTime, LogDeep + 1, Token); }));
                if (bOutputBandwidthAvailableDetailExists) listTasks.Add(Task.Run(async () => { return await GetSessionMetricsDetailsOutputBandwidthAvailableAsync(session.Id, userIds.citrixTenantId, requestInfo, MaxAge, RefTime, LogDeep + 1, Token); }));
                if (bFpsDetailExists) listTasks.Add(Task.Run(async () => { return await GetSessionMetricsDetailsFpsAsync(session.Id, userIds.citrixTenantId, requestInfo, MaxAge, RefTime, LogDeep + 1, Token); }));
                if (bInputFpsDetailExists) listTasks.Add(Task.Run(async () => { return await GetSessionMetricsDetailsInputFpsAsync(session.Id, userIds.citrixTenantId, requestInfo, MaxAge, RefTime, LogDeep + 1, Token); }));
                if (bOutputFpsDetailExists) listTasks.Add(Task.Run(async () => { return await GetSessionMetricsDetailsOutputFpsAsync(session.Id, userIds.citrixTenantId, requestInfo, MaxAge, RefTime, LogDeep + 1, Token); }));
                if (bWanLatencyDetailExists) listTasks.Add(Task.Run(async () => { return await GetSessionMetricsDetailsWanLatencyAsync(session.Id, userIds.citrixTenantId, requestInfo, MaxAge, RefTime, LogDeep + 1, Token); }));
                if (bDcLatencyDetailExists) listTasks.Add(Task.Run(async () => { return await GetSessionMetricsDetailsDcLatencyAsync(session.Id, userIds.citrixTenantId, requestInfo, MaxAge, RefTime, LogDeep + 1, Token); }));

                // WhenAll waits for every task. If any fetcher throws, the await rethrows, the
                // outer catch logs it, and the whole method returns null, dropping the other
                // results. With no requested metrics, WhenAll completes at once with an empty
                // array.
                List<cF4SDHealthCardRawData.cHealthCardDetailsTable>[] arrRes = await Task.WhenAll(listTasks);
                List<cF4SDHealthCardRawData.cHealthCardDetailsTable> retVal = new List<cF4SDHealthCardRawData.cHealthCardDetailsTable>();
                // Null results from individual fetchers are skipped. Results are appended in the
                // order the tasks were added, which is the fixed flag order above, not completion
                // order.
                foreach (var Entry in arrRes)
                    if (Entry != null) retVal.AddRange(Entry);

                // An empty merge is reported as null rather than an empty list. This happens when
                // no table matched, or when every fetcher returned null or nothing.
                if (retVal.Count == 0) return null;
                return retVal;
            }
            catch (Exception E)
            {
                cLogManager.LogException(E, LogLevels.Error);
            }
            finally
            {
                if (cPerformanceLogger.IsActive && requestInfo != null)
                {
                    cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime);
                }
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }
            return null;
        }

        /// <summary>
        /// Returns three fixed quick action names in a fixed order; the list does not depend on the
        /// session or the configuration.
        /// </summary>
        public override async Task<List<string>> GetQuickActionList()
        {
            List<string> quickactions = new List<string>();

            quickactions.Add("Session Logoff");
            quickactions.Add("Session Hidden");
            quickactions.Add("Send Message to Session");

            // Task.FromResult gives an already completed task, so this async override finishes
            // synchronously.
            return await Task.FromResult(quickactions);
        }
    }
}
