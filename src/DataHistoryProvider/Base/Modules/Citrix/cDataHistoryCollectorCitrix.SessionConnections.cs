/*
 * Builds session detail tables from the Citrix monitor API for one session.
 * GetSessionMachineAsync, GetSessionCurrentConnectionAsync and GetSessionConnectionsAsync follow
 * the same path. Each looks up its table layout in the cluster configuration and fills the session
 * id into a URL template. It then requests the list from the tenant's Citrix monitor connection
 * and flattens one JSON object of the first result into a name/value dictionary. Every configured
 * column is then filled from that dictionary as a single value. The result is a one-row static
 * table, or null when the configuration, the connection or the response is missing or an exception
 * occurs.
 */
using LORDALIX.FASD.Base;
using LORDALIX.FASD.Communication.Citrix;
using LORDALIX.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using static LORDALIX.FASD.Base.cF4SDHealthCardRawData;

namespace LORDALIX.DataHistoryProvider.Base.Modules.Citrix {
    public partial class cDataHistoryCollectorCitrix : cDataHistoryCollectorModule, SysaRo.DataSources.ISearchResultRelationProvider {

        /// <summary>
        /// Returns the machine table for the session, built from the "Machine" object of the first
        /// result. Columns with a SourceJsonField get a second lookup inside a nested JSON value.
        /// Token is passed in but not used by any call here.
        /// </summary>
        private async Task<List<LORDALIX.FASD.Base.cF4SDHealthCardRawData.cHealthCardTable>> GetSessionMachineAsync(Guid Sessionid, string TenantId, cF4sdWebRequestInfo RequestInfo, int LogDeep, CancellationToken Token) {
            // CM is only looked up when debug logging or performance logging needs it; the finally
            // block uses CM != null to decide whether to write the method-end entry.
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug) {
                CM = MethodInfo.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            // Performance logging needs RequestInfo for its id and creation time, so it is skipped
            // when RequestInfo is null; the finally block checks the same condition before writing
            // the end entry.
            if (cPerformanceLogger.IsActive && RequestInfo != null) {
                if (CM == null) CM = MethodInfo.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, CM, RequestInfo.id, RequestInfo.created);
            }
            // The start time is taken before the try so the finally block can report a duration
            // even after an early return or an exception.
            DateTime _startTime = DateTime.UtcNow;
            try {

                cDataHistoryConfigTable MachineTableDetails;
                // Without a configured machine table there is nothing to fill, so no request is
                // sent; the finally block still runs on this return.
                if (!Collector.ClusterConfig.Tables.TryGetValue(constTableNameSessionMachine, out MachineTableDetails)) return null;

                // The session Guid is placed into the URL template through string.Format, which
                // uses the Guid's default hyphenated text form.
                string strUrl = string.Format(constCitrixSessionMachine, Sessionid);
                cCitrixCommunicationSystem citrixCommunication = await GetCitrixCommunicationForSystemAsync(TenantId, true);
                // A tenant with no Citrix communication yields null, the same as a missing
                // configuration.
                if (citrixCommunication == null) return null;
                cCitrixApiResultList res = await citrixCommunication.Monitor.Request.RequestListAsync(strUrl);

                if (res != null) {
                    // Only the first entry of the result list is read.
                    JObject sessionInfos = res[0].Result;

                    // The table is marked static and tagged as virtual-session data from Citrix.
                    cF4SDHealthCardRawData.cHealthCardTable retVal = new cF4SDHealthCardRawData.cHealthCardTable() { Name = constTableNameSessionMachine, InformationClass = LORDALIX.FASD.Base.enumFasdInformationClass.VirtualSession, Origin = LORDALIX.FASD.Base.enumDataHistoryOrigin.Citrix, IsStatic = true, TableType = LORDALIX.FASD.Base.eDataHistoryTableType.Static };
                    Dictionary<string, object> dicVals = new Dictionary<string, object>();

                    var vals = sessionInfos.Children();
                    JObject machineObj = sessionInfos["Machine"] as JObject;
                    if(machineObj != null) {
                        foreach (JProperty prop in machineObj.Properties()) {

                            try {
                                // Scalar properties keep their raw value (string, number, bool,
                                // date or null). Objects and arrays are stored as compact JSON
                                // text, which the SourceJsonField lookup below parses again.
                                if (prop.Value is JValue val) {
                                    dicVals[prop.Name] = val.Value;
                                } else {
                                    dicVals[prop.Name] = prop.Value.ToString(Formatting.None);
                                }
                            } catch (Exception E) {
                                // A property that fails is logged and left out; the remaining
                                // properties are still read.
                                cLogManager.LogEntry("Error getting Machine property from citrix'" + prop.Name + "'", LogLevels.Error);
                                cLogManager.LogException(E, LogLevels.Error);
                            }



                        }
                    }
                    // Every configured column gets an entry, in the order of the configuration's
                    // column collection, whether or not the response contained its source field.
                    foreach (cDataHistoryConfigColumnBase colInfo in MachineTableDetails.Columns.Values) {
                        // An exception while building one column drops only that column without
                        // logging; the other columns are still built.
                        try {
                            object objVal;
                            // A source name not present in the response gives null, which is then
                            // passed to the type conversion like any other value.
                            if (!dicVals.TryGetValue(colInfo.SourceName, out objVal))
                                objVal = null;

                            // For a column with SourceJsonField, the stored value is treated as
                            // JSON text. For example, a stored value {"Name":"HV1"} with
                            // SourceJsonField "Name" yields the string "HV1". A missing property
                            // yields null.
                            if (colInfo is cDataHistoryConfigColumn configColumn && !string.IsNullOrEmpty(configColumn.SourceJsonField)) {
                                JObject _objVal = JObject.Parse(objVal.ToString());
                                JProperty prop = _objVal.Property(configColumn.SourceJsonField);
                                objVal = prop?.Value.ToString();
                            }
                            // The raw or extracted value is converted to the column's configured
                            // ValueType before it is stored.
                            objVal = ConvertToF4sdType(objVal, colInfo.ValueType);
                            // finally store the column
                            cF4SDHealthCardRawData.cHealthCardTableColumn _col = new cF4SDHealthCardRawData.cHealthCardTableColumn(retVal) {
                                ColumnName = colInfo.Name,
                                Values = new List<object>(1) { objVal },
                            };
                            // Each column holds exactly one value, so the table has a single row.
                            // Assigning by name means a later column with the same name replaces
                            // an earlier one.
                            retVal.Columns[colInfo.Name] = _col;
                            objVal = null;
                        } catch (Exception) {
                        }
                    }
                    // The caller receives a list with exactly one table.
                    return new List<cF4SDHealthCardRawData.cHealthCardTable>(1) { retVal };
                } else {
                    // A null response only writes a warning; control falls through to the final
                    // return null.
                    cLogManager.LogEntry($"Could not get detailed machine information from citrix with id {Sessionid}. Session content is empty.", LogLevels.Warning);
                }


            } catch (Exception E) {
                // Any exception, including one from the request, is logged, and the method returns
                // null after the finally block.
                cLogManager.LogException(E, LogLevels.Error);
            } finally {
                if (cPerformanceLogger.IsActive && RequestInfo != null) {
                    cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, RequestInfo.id, RequestInfo.created, _startTime);
                }
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }
            return null;
        }

        /// <summary>
        /// Returns the current-connection table for the session. It combines the
        /// "CurrentConnection" object with the newest entry of the "LogOnMetrics" array into one
        /// value dictionary before the columns are filled.
        /// </summary>
        private async Task<List<LORDALIX.FASD.Base.cF4SDHealthCardRawData.cHealthCardTable>> GetSessionCurrentConnectionAsync(Guid Sessionid, string TenantId, cF4sdWebRequestInfo RequestInfo, int LogDeep, CancellationToken Token) {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug) {
                CM = MethodInfo.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            if (cPerformanceLogger.IsActive && RequestInfo != null) {
                if (CM == null) CM = MethodInfo.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, CM, RequestInfo.id, RequestInfo.created);
            }
            DateTime _startTime = DateTime.UtcNow;
            try {

                cDataHistoryConfigTable ConnectionTableDetails;
                // Without the current-connection table configuration no request is sent and null
                // is returned.
                if (!Collector.ClusterConfig.Tables.TryGetValue(constTableNameSessionCurrentConnection, out ConnectionTableDetails)) return null;

                // The session id is filled into the current-connection URL template; the rest of
                // the request path matches the machine lookup.
                string strUrl = string.Format(constCitrixSessionCurrentConnection, Sessionid);
                cCitrixCommunicationSystem citrixCommunication = await GetCitrixCommunicationForSystemAsync(TenantId, true);
                if (citrixCommunication == null) return null;
                cCitrixApiResultList res = await citrixCommunication.Monitor.Request.RequestListAsync(strUrl);

                if (res != null) {
                    // As with the machine data, only the first result entry is read.
                    JObject sessionInfos = res[0].Result;

                    cF4SDHealthCardRawData.cHealthCardTable retVal = new cF4SDHealthCardRawData.cHealthCardTable() { Name = constTableNameSessionCurrentConnection, InformationClass = LORDALIX.FASD.Base.enumFasdInformationClass.VirtualSession, Origin = LORDALIX.FASD.Base.enumDataHistoryOrigin.Citrix, IsStatic = true, TableType = LORDALIX.FASD.Base.eDataHistoryTableType.Static };
                    Dictionary<string, object> dicVals = new Dictionary<string, object>();

                    var vals = sessionInfos.Children();
                    JObject connectionObj = sessionInfos["CurrentConnection"] as JObject;
                    // LogOnMetrics is read only when it is a JSON array; any other shape gives
                    // null, and the metric step is skipped.
                    JArray logOnMetricsObj = sessionInfos["LogOnMetrics"] as JArray;
                    if (connectionObj != null) {
                        foreach (JProperty prop in connectionObj.Properties()) {

                            try {
                                if (prop.Value is JValue val) {
                                    dicVals[prop.Name] = val.Value;
                                } else {
                                    dicVals[prop.Name] = prop.Value.ToString(Formatting.None);
                                }
                            } catch (Exception E) {
                                cLogManager.LogEntry("Error getting connection property from citrix '" + prop.Name + "'", LogLevels.Error);
                                cLogManager.LogException(E, LogLevels.Error);
                            }



                        }
                    }
                    // The newest metric is the array entry with the largest "Id". For example,
                    // with ids 3, 7 and 5 the entry with Id 7 is chosen; if two entries share the
                    // largest id, the first of them wins.
                    JObject newestMetric = null;
                    if(logOnMetricsObj!=null && logOnMetricsObj.Count > 0) {
                        int maxId = logOnMetricsObj.Max((x) => (int)x["Id"]);
                        newestMetric = logOnMetricsObj.FirstOrDefault((x) => (int)x["Id"] == maxId) as JObject;
                    }
                    
                    // Metric properties are written after the connection properties. A property
                    // name found in both takes the metric's value.
                    if(newestMetric != null) {
                        foreach (JProperty prop in newestMetric.Properties()) {

                            try {
                                if (prop.Value is JValue val) {
                                    dicVals[prop.Name] = val.Value;
                                } else {
                                    dicVals[prop.Name] = prop.Value.ToString(Formatting.None);
                                }
                            } catch (Exception E) {
                                cLogManager.LogEntry("Error getting connection property from citrix '" + prop.Name + "'", LogLevels.Error);
                                cLogManager.LogException(E, LogLevels.Error);
                            }
                        }
                    }
                    // Unlike the machine table, SourceJsonField is not applied here. Nested
                    // objects or arrays reach the conversion as compact JSON text.
                    foreach (cDataHistoryConfigColumnBase colInfo in ConnectionTableDetails.Columns.Values) {
                        try {
                            object objVal;
                            if (!dicVals.TryGetValue(colInfo.SourceName, out objVal))
                                objVal = null;

                            // A missing source field arrives here as null and is converted like
                            // any other value.
                            objVal = ConvertToF4sdType(objVal, colInfo.ValueType);

                            cF4SDHealthCardRawData.cHealthCardTableColumn _col = new cF4SDHealthCardRawData.cHealthCardTableColumn(retVal) {
                                ColumnName = colInfo.Name,
                                Values = new List<object>(1) { objVal },
                            };
                            // One value per column again gives a single-row table.
                            retVal.Columns[colInfo.Name] = _col;
                            objVal = null;
                        } catch (Exception) {
                        }
                    }
                    // The one-table list carries the merged connection and newest-metric values.
                    return new List<cF4SDHealthCardRawData.cHealthCardTable>(1) { retVal };
                } else {
                    // A null response is logged as a warning, and the method ends with the final
                    // return null.
                    cLogManager.LogEntry($"Could not get detailed connection information from citrix with id {Sessionid}. Session content is empty.", LogLevels.Warning);
                }


            } catch (Exception E) {
                cLogManager.LogException(E, LogLevels.Error);
            } finally {
                if (cPerformanceLogger.IsActive && RequestInfo != null) {
                    cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, RequestInfo.id, RequestInfo.created, _startTime);
                }
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }
            return null;
        }

        /// <summary>
        /// Returns the connection table for the session, built from the "Connection" object of the
        /// first result. It uses the same single-row column mapping as the other two methods,
        /// without a SourceJsonField lookup.
        /// </summary>
        private async Task<List<LORDALIX.FASD.Base.cF4SDHealthCardRawData.cHealthCardTable>> GetSessionConnectionsAsync(Guid Sessionid, string TenantId, cF4sdWebRequestInfo RequestInfo, int LogDeep, CancellationToken Token) {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug) {
                CM = MethodInfo.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            if (cPerformanceLogger.IsActive && RequestInfo != null) {
                if (CM == null) CM = MethodInfo.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, CM, RequestInfo.id, RequestInfo.created);
            }
            DateTime _startTime = DateTime.UtcNow;
            try {

                cDataHistoryConfigTable ConnectionTableDetails;
                // The table layout comes from the configuration entry under the session-connection
                // table name; without it null is returned before any request.
                if (!Collector.ClusterConfig.Tables.TryGetValue(constTableNameSessionConnection, out ConnectionTableDetails)) return null;

                // The session id is filled into the connections URL template.
                string strUrl = string.Format(constCitrixSessionConnections, Sessionid);
                cCitrixCommunicationSystem citrixCommunication = await GetCitrixCommunicationForSystemAsync(TenantId, true);
                if(citrixCommunication == null) return null;
                cCitrixApiResultList res = await citrixCommunication.Monitor.Request.RequestListAsync(strUrl);
                
                if (res != null) {
                    JObject sessionInfos = res[0].Result;

                    cF4SDHealthCardRawData.cHealthCardTable retVal = new cF4SDHealthCardRawData.cHealthCardTable() { Name = constTableNameSessionConnection, InformationClass = LORDALIX.FASD.Base.enumFasdInformationClass.VirtualSession, Origin = LORDALIX.FASD.Base.enumDataHistoryOrigin.Citrix, IsStatic = true, TableType = LORDALIX.FASD.Base.eDataHistoryTableType.Static };
                    Dictionary<string, object> dicVals = new Dictionary<string, object>();

                    var vals = sessionInfos.Children();
                    // If the first result has no "Connection" object, the dictionary stays empty.
                    // Every configured column is then still built from a null source value.
                    JObject connectionObj = sessionInfos["Connection"] as JObject;
                    if(connectionObj!=null) {
                        foreach(JProperty prop in connectionObj.Properties()) {

                            try {
                                if (prop.Value is JValue val) {
                                    dicVals[prop.Name] = val.Value;
                                } else {
                                    dicVals[prop.Name] = prop.Value.ToString(Formatting.None);
                                }
                            } catch (Exception E) {
                                cLogManager.LogEntry("Error getting connection property from citrix '"+ prop.Name +"'", LogLevels.Error);
                                cLogManager.LogException(E, LogLevels.Error);
                            }
                        }
                    }
                    // Each configured column is filled from the flattened "Connection" properties
                    // by its SourceName. A column that throws is left out of the table.
                    foreach (cDataHistoryConfigColumnBase colInfo in ConnectionTableDetails.Columns.Values) {
                        try {
                            object objVal;
                            if (!dicVals.TryGetValue(colInfo.SourceName, out objVal))
                                objVal = null;

                            objVal = ConvertToF4sdType(objVal, colInfo.ValueType);

                            cF4SDHealthCardRawData.cHealthCardTableColumn _col = new cF4SDHealthCardRawData.cHealthCardTableColumn(retVal) {
                                ColumnName = colInfo.Name,
                                Values = new List<object>(1) { objVal },
                            };
                            retVal.Columns[colInfo.Name] = _col;
                            objVal = null;
                        } catch (Exception) {
                        }
                    }
                    // One table with one value per column is returned.
                    return new List<cF4SDHealthCardRawData.cHealthCardTable>(1) { retVal };
                }else {
                    // A null response writes a warning and leads to the final return null.
                    cLogManager.LogEntry($"Could not get detailed connection information from citrix with id {Sessionid}. Session content is empty.", LogLevels.Warning);
                }


            } catch (Exception E) {
                // Exceptions are logged and end in a null result; the logging cleanup in the
                // finally block still runs.
                cLogManager.LogException(E, LogLevels.Error);
            } finally {
                if (cPerformanceLogger.IsActive && RequestInfo != null) {
                    cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, RequestInfo.id, RequestInfo.created, _startTime);
                }
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }
            return null;
        }
    }
}
