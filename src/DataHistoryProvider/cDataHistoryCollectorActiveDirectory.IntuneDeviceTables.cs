/*
 * Reads Intune device data for one user or device from Microsoft Graph and turns it into health
 * card tables: the first method builds a one-row table of device details, the second counts a
 * user's devices per operating system, and the third gives one row per device. Each method first
 * finds its table definition in Collector.ClusterConfig.Tables under a constant name and returns
 * null if it is absent. It then gets a Graph client for the tenant through GetGraphForTenantAsync
 * and requests a URL made by formatting a constant with the id. All three share the same pattern:
 * optional debug and performance logging inside try/finally, and any exception logged, giving
 * null.
 */
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.Protocols;
using System.Data.SqlClient;
using LORDALIX.FASD.Base;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using LORDALIX.DataHistoryProvider;
using System.Reflection;

// Define aliases to resolve ambiguity
using System.Threading.Channels;

using LORDALIX.MsGraph;
using LORDALIX.Logging;
using System.Security.Cryptography.X509Certificates;

namespace LORDALIX.DataHistoryProvider
{
    public partial class cDataHistoryCollectorActiveDirectory : cDataHistoryCollectorModule, SysaRo.DataSources.ISearchResultRelationProvider
    {
        /// <summary>
        /// Returns a list holding one static Computer table whose columns each carry a single
        /// value, so the table is one row. Null means the table definition is missing, no Graph
        /// client was returned for the tenant, or an exception was thrown. A null Graph response
        /// still yields a table, but one whose columns hold no values.
        /// </summary>
        private async Task<List<cF4SDHealthCardRawData.cHealthCardTable>> GetIntuneDeviceTableAsync(Guid IntuneId, Guid TenantId, cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token)
        {
            // The MethodBase is looked up by reflection only when debug or performance logging is
            // on, and the finally block calls LogMethodEnd only when it is set.
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            if (cPerformanceLogger.IsActive && requestInfo != null)
            {
                if (CM == null)
                    CM = MethodBase.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created);
            }
            // Taken before the try so the time passed to LogPerformanceEnd in the finally covers
            // early returns too.
            DateTime _startTime = DateTime.UtcNow;

            try
            {
                cDataHistoryConfigTable IntuneTableDetails;
                // An unconfigured table gives null rather than an empty table; the finally block
                // still logs the method end.
                if (!Collector.ClusterConfig.Tables.TryGetValue(constTableNameIntuneDeviceDetails, out IntuneTableDetails))
                {
                    return null;
                }
                // The device id is placed into the constant format to give the Graph
                // managed-device request.
                string strUrl = string.Format(constMsGraphManagedDeviceEntry, IntuneId);
                var MsGraph = await GetGraphForTenantAsync(TenantId);
                if (MsGraph == null)
                    return null;

                var retVal = new cF4SDHealthCardRawData.cHealthCardTable()
                {
                    Name = constTableNameIntuneDeviceDetails,
                    InformationClass = enumFasdInformationClass.Computer,
                    Origin = enumDataHistoryOrigin.Intune,
                    IsStatic = true,
                    TableType = eDataHistoryTableType.Static
                };
                var dicVals = new Dictionary<string, object>();

                var res = await MsGraph.RequestAsync(strUrl, true);
                if (res != null)
                {
                    JObject deviceInfos = res.Result;
                    // Only top-level properties are read; the loop below keeps a property only
                    // when its value is a scalar JValue.
                    var vals = deviceInfos.Children();
                    if (cLogManager.DefaultLogger.IsDebug) cLogManager.LogEntry("SpecialDebug GetIntuneMainTableAsync #3", LogLevels.Debug);
                    foreach (JToken token in vals)
                    {
                        try
                        {
                            if (token is JProperty property)
                            {
                                // Nested objects and arrays are not JValue, so the cast gives null
                                // and they are skipped; a JSON null is a JValue and is stored as a
                                // null value.
                                var val = property.Value as JValue;
                                if (val != null)
                                    dicVals[property.Name] = val.Value;
                            }
                        }
                        catch (Exception E)
                        {
                            cLogManager.LogEntry("Error getting intune detail property '" + token.Path + "'", LogLevels.Error);
                            cLogManager.LogException(E);
                        }
                    }
                    // Each configured column is looked up by its SourceName, which is
                    // case-sensitive because dicVals uses the default comparer. The value is
                    // converted to the column's type and stored as a one-element list. A column
                    // whose lookup or conversion throws is left out of retVal.Columns without any
                    // log entry.
                    foreach (cDataHistoryConfigColumnBase colInfo in IntuneTableDetails.Columns.Values)
                    {
                        try
                        {
                            // A property missing from the response is passed on as null, so the
                            // column is still created and holds null after conversion.
                            if (!dicVals.TryGetValue(colInfo.SourceName, out var objVal))
                                objVal = null;
                            objVal = ConvertToF4sdType(objVal, colInfo.ValueType);
                            var _col = new cF4SDHealthCardRawData.cHealthCardTableColumn(retVal)
                            {
                                ColumnName = colInfo.Name,
                                Values = new List<object>() { objVal }
                            };
                            retVal.Columns[colInfo.Name] = _col;
                            objVal = null;
                        }
                        catch
                        {
                        }
                    }
                    return new List<cF4SDHealthCardRawData.cHealthCardTable>
                    {
                        retVal
                    };
                }
                else
                {
                    // An empty response still returns a table whose configured columns each have
                    // an empty value list, so callers see the column names with zero rows.
                    cLogManager.LogEntry(string.Format("Could not get detailed device information from intune with id {0}. Device content is empty.", IntuneId), LogLevels.Warning);
                    foreach (cDataHistoryConfigColumnBase colInfo in IntuneTableDetails.Columns.Values)
                    {
                        try
                        {
                            var _col = new cF4SDHealthCardRawData.cHealthCardTableColumn(retVal)
                            {
                                ColumnName = colInfo.Name,
                                Values = new List<object>() { }
                            };
                            retVal.Columns[colInfo.Name] = _col;
                        }
                        catch
                        {
                        }
                    }
                    return new List<cF4SDHealthCardRawData.cHealthCardTable>
                    {
                        retVal
                    };

                }
            }
            catch (Exception E)
            {
                // Any exception ends here, and control falls through to the final return null
                // after the finally block runs.
                cLogManager.LogException(E);
            }
            finally
            {
                if (cPerformanceLogger.IsActive && requestInfo != null)
                {
                    cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime);
                }
                if (CM != null)
                    cLogManager.LogMethodEnd(CM);
            }


            // Reached only after an exception, because every path inside the try returns.
            return null;
        }
        /// <summary>
        /// Builds a one-row static User table of device counts per operating system for one user,
        /// plus a total. It returns null for the same reasons as the device table, an empty-valued
        /// table when Graph gives no response, and a table with no columns when the response has no
        /// "value" array.
        /// </summary>
        private async Task<List<cF4SDHealthCardRawData.cHealthCardTable>> GetIntuneUserDeviceCountTableAsync(Guid Userid, Guid TenantId, cF4sdWebRequestInfo RequestInfo, Int32 LogDeep, CancellationToken Token)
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
            DateTime _startTime = DateTime.UtcNow;

            try
            {
                cDataHistoryConfigTable IntuneTableDetails;
                if (!Collector.ClusterConfig.Tables.TryGetValue(constTableNameIntuneUserDeviceCount, out IntuneTableDetails))
                {
                    return null;
                }
                string strUrl = string.Format(constMsGraphManagedDeviceCount, Userid);
                if (cLogManager.DefaultLogger.IsDebug) cLogManager.LogEntry("SpecialDebug  GetIntuneUserDeviceCountTableAsync #1", LogLevels.Debug);

                var MsGraph = await GetGraphForTenantAsync(TenantId);
                if (cLogManager.DefaultLogger.IsDebug) cLogManager.LogEntry("SpecialDebug  GetIntuneUserDeviceCountTableAsync #2", LogLevels.Debug);
                if (MsGraph == null)
                    return null;
                if (cLogManager.DefaultLogger.IsDebug) cLogManager.LogEntry("SpecialDebug  GetIntuneUserDeviceCountTableAsync #3", LogLevels.Debug);

                // The response is expected to hold a "value" array of device objects, each of
                // which may carry an operatingSystem property.
                var res = await MsGraph.RequestAsync(strUrl, false);
                if (cLogManager.DefaultLogger.IsDebug) cLogManager.LogEntry("SpecialDebug  GetIntuneUserDeviceCountTableAsync #4", LogLevels.Debug);
                var retVal = new cF4SDHealthCardRawData.cHealthCardTable()
                {
                    Name = constTableNameIntuneUserDeviceCount,
                    InformationClass = enumFasdInformationClass.User,
                    Origin = enumDataHistoryOrigin.Intune,
                    IsStatic = true,
                    TableType = eDataHistoryTableType.Static
                };

                if (res != null)
                {
                    JObject deviceInfos = res.Result;
                    var vals = deviceInfos.Children();
                    // If the response has no "value" key this is null, so devices becomes null
                    // below and no columns are built.
                    var value = deviceInfos["value"];
                    // Devices are grouped by their exact operatingSystem string, so differently
                    // cased spellings such as "Windows" and "windows" form separate groups that
                    // the lowercased switch below sends to the same key. A device without
                    // operatingSystem is grouped under an empty key, which only counts toward the
                    // total.
                    var devices = value?.Select(d => (JObject)d).GroupBy(d => (string)d["operatingSystem"] ?? string.Empty).ToDictionary(g => g.Key, g => (object)g.Count()).ToList();
                    if (cLogManager.DefaultLogger.IsDebug) cLogManager.LogEntry("SpecialDebug GetIntuneUserDeviceCountTableAsync #5", LogLevels.Debug);
                    // Every count starts at zero so each operating system key exists even if the
                    // user has none of those devices. Keys are matched case-sensitively against
                    // column SourceName values, so "iOS" and "macOs" must be spelled exactly this
                    // way in the configuration.
                    var dicVals = new Dictionary<string, object>
                    {
                        { "id", Userid },
                        { "windows", 0 },
                        { "iOS", 0 },
                        { "android", 0 },
                        { "linux", 0 },
                        { "macOs", 0 },
                        { "total", 0 },
                    };


                    if (devices != null)
                    {
                        // The total sums every group, including operating systems that have no key
                        // here and devices without operatingSystem. For example, groups Windows=2,
                        // iOS=1 and ChromeOS=1 give total 4, windows 2, iOS 1, and 0 for the
                        // others.
                        dicVals["total"] = devices.Sum(kvp => (int)kvp.Value);

                        foreach (var valueKV in devices)
                        {

                            // Each matching case assigns that group's count, replacing any count
                            // already stored under the same key. Groups that match no case only
                            // show up in the total.
                            switch (valueKV.Key.ToLower())
                            {
                                case "windows":
                                    dicVals["windows"] = valueKV.Value;
                                    break;
                                case "ios":
                                    dicVals["iOS"] = valueKV.Value;
                                    break;
                                case "android":
                                    dicVals["android"] = valueKV.Value;
                                    break;
                                case "linux":
                                    dicVals["linux"] = valueKV.Value;
                                    break;
                                case "macos":
                                    dicVals["macOs"] = valueKV.Value;
                                    break;
                            }
                        }
                        // Columns are built only inside this branch, so a response without a
                        // "value" array returns a table with no columns at all.
                        foreach (cDataHistoryConfigColumnBase colInfo in IntuneTableDetails.Columns.Values)
                        {
                            try
                            {
                                // A SourceName that is not one of the keys above gives null, which
                                // is then converted to the column's type.
                                if (!dicVals.TryGetValue(colInfo.SourceName, out var objVal))
                                    objVal = null;
                                objVal = ConvertToF4sdType(objVal, colInfo.ValueType);
                                var _col = new cF4SDHealthCardRawData.cHealthCardTableColumn(retVal)
                                {
                                    ColumnName = colInfo.Name,
                                    Values = new List<object>() { objVal }
                                };
                                retVal.Columns[colInfo.Name] = _col;
                                objVal = null;
                            }
                            catch
                            {
                            }
                        }
                    }
                    return new List<cF4SDHealthCardRawData.cHealthCardTable>
                    {
                        retVal
                    };
                }
                else
                {
                    // With no response, each configured column is given an empty value list, as in
                    // the device table.
                    cLogManager.LogEntry(string.Format("Could not get detailed DeviceCount information from intune with id {0}. DeviceCount content is empty.", Userid), LogLevels.Warning);
                    foreach (cDataHistoryConfigColumnBase colInfo in IntuneTableDetails.Columns.Values)
                    {
                        try
                        {
                            var _col = new cF4SDHealthCardRawData.cHealthCardTableColumn(retVal)
                            {
                                ColumnName = colInfo.Name,
                                Values = new List<object>() { }
                            };
                            retVal.Columns[colInfo.Name] = _col;
                        }
                        catch
                        {
                        }
                    }
                    return new List<cF4SDHealthCardRawData.cHealthCardTable>
                    {
                        retVal
                    };

                }
            }
            catch (Exception E)
            {
                // Exceptions thrown while building the table are logged here and give null. This
                // includes the JObject cast on a non-object array element.
                cLogManager.LogException(E);
            }
            finally
            {
                if (cPerformanceLogger.IsActive && RequestInfo != null)
                {
                    cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, RequestInfo.id, RequestInfo.created, _startTime);
                }
                if (CM != null)
                    cLogManager.LogMethodEnd(CM);
            }


            // Reached only after an exception, because every path inside the try returns.
            return null;
        }
        
        /// <summary>
        /// Returns a list holding one details table with one row per device the user has in Intune,
        /// all stored under key 0 of Values. Unlike the other two methods, a null Graph response
        /// gives null instead of an empty table. Row cells are matched by configured column Name
        /// rather than SourceName and are not converted.
        /// </summary>
        private async Task<List<cF4SDHealthCardRawData.cHealthCardDetailsTable>> GetIntuneUserDeviceCountDetailTableAsync(Guid Userid, Guid TenantId, cF4sdWebRequestInfo RequestInfo, Int32 LogDeep, CancellationToken Token)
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
            DateTime _startTime = DateTime.UtcNow;

            try
            {
                cDataHistoryConfigTable IntuneTableDetails;
                if (!Collector.ClusterConfig.Tables.TryGetValue(constTableNameIntuneUserDeviceCountDetail, out IntuneTableDetails))
                {
                    return null;
                }
                string strUrl = string.Format(constMsGraphManagedUserDeviceEntry, Userid);

                var MsGraph = await GetGraphForTenantAsync(TenantId);
                if (MsGraph == null)
                    return null;

                List<cF4SDHealthCardRawData.cHealthCardDetailsTable> retValList = new List<cF4SDHealthCardRawData.cHealthCardDetailsTable>();
                var res = await MsGraph.RequestAsync(strUrl, false);

                // Initialize retVal at the start
                var retVal = new cF4SDHealthCardRawData.cHealthCardDetailsTable()
                {
                    Name = constTableNameIntuneUserDeviceCountDetail,
                    Columns = IntuneTableDetails.Columns.Values.Select(v => v.Name).ToList(),
                    Values = new Dictionary<int, List<object[]>>()
                };

                if (res != null)
                {
                    JObject deviceInfos = res.Result;
                    // A missing "value" key or a value that is not an array gives null here, which
                    // leads to the warning branch and a table with no rows.
                    var valuesArray = deviceInfos["value"] as JArray;
                    if (valuesArray != null)
                    {
                        int index = 0;
                        foreach (var device in valuesArray)
                        {
                            try
                            {
                                // Each property of the device becomes an entry keyed by its JSON
                                // name, with its value converted by ToObject<object>.
                                var dicVals = device.Children<JProperty>()
                                                    .ToDictionary(prop => prop.Name, prop => prop.Value?.ToObject<object>());

                                // For columns ["deviceName","operatingSystem"] and a device
                                // {"deviceName":"PC1"}, the row is ["PC1", null]; properties
                                // without a matching column are dropped.
                                var row = retVal.Columns.Select(colName =>
                                            dicVals.TryGetValue(colName, out var v) ? v : null)
                                        .ToArray();
                                // The key-0 list is created only when the first row is added, so
                                // an empty array leaves Values with no entries at all.
                                if (!retVal.Values.ContainsKey(0))
                                {
                                    retVal.Values[0] = new List<object[]>();
                                }
                                retVal.Values[0].Add(row);
                            }

                            catch (Exception E)
                            {
                                // A device that fails is logged and skipped, and the rest are
                                // still added.
                                cLogManager.LogEntry("Error processing device entry '" + device.Path + "'", LogLevels.Error);
                                cLogManager.LogException(E);
                            }
                            index++;
                        }
                        retValList.Add(retVal);
                        return retValList;
                    }
                    else
                    {
                        // The table is still returned, with its column names and no rows, so
                        // callers get the same shape as for a user with no devices.
                        cLogManager.LogEntry(string.Format("Could not get detailed DeviceCount information from intune with id {0}. DeviceCount content is empty.", Userid), LogLevels.Warning);
                        retValList.Add(retVal);
                        return retValList;
                    }
                }
                else
                {
                    // Callers cannot tell this null apart from a missing table definition or a
                    // null Graph client.
                    return null;
                }
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }
            finally
            {
                // The timing is logged on every path, including the early returns and the
                // exception path.
                if (cPerformanceLogger.IsActive && RequestInfo != null)
                {
                    cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, RequestInfo.id, RequestInfo.created, _startTime);
                }
                if (CM != null)
                    cLogManager.LogMethodEnd(CM);
            }

            // Reached only after an exception has been caught and logged.
            return null;
        }
    }
}
