/*
 * Runs Intune and Entra lookups and actions against Microsoft Graph for a computer or user, and
 * builds a one-row detail table for an Intune device. Each public action resolves the given
 * identities through Collector.getConntectorIds and picks the Computer or User entry. It fills a
 * Graph URL constant with that entry's id, gets a tenant-specific client from
 * GetGraphForTenantAsync, and sends the request. The Graph JSON comes back boxed as object, or
 * null when the id, the client or a usable response is missing. DataHistoryQuickAction maps an
 * action name to its method, and QuickActionRun forwards to it unchanged.
 */
using LORDALIX.FASD.Base;
using LORDALIX.Logging;
using LORDALIX.MsGraph;
using SysaRo.DataSources;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LORDALIX.DataHistoryProvider
{
    public partial class cDataHistoryCollectorActiveDirectory : cDataHistoryCollectorModule, ISearchResultRelationProvider
    {
        /// <summary>
        /// Builds a single static table for one Intune device. Each column configured for the
        /// details table takes its value from the top-level property named by its SourceName,
        /// converted to the column's ValueType. Returns null when the table config is absent, no
        /// Graph client is available, the response is null or an exception is thrown.
        /// </summary>
        private async Task<List<cF4SDHealthCardRawData.cHealthCardTable>> GetIntuneMobileDeviceTableAsync(Guid IntuneId, Guid TenantId, cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token)
        {
            // CM is resolved only when debug or performance logging needs it; otherwise it stays
            // null and the finally block skips LogMethodEnd.
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            if (cPerformanceLogger.IsActive && requestInfo != null)
            {
                // Performance logging can be active while debug logging is off, so the method is
                // resolved here if the debug branch did not do it.
                if (CM == null)
                    CM = MethodBase.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created);
            }
            // Taken before the try so the finally block can report elapsed time on early returns
            // and exceptions too.
            DateTime _startTime = DateTime.UtcNow;
            try
            {
                //Get the details, the same device from other resource
                if (!Collector.ClusterConfig.Tables.TryGetValue(constTableNameIntuneMobileDeviceDetails, out cDataHistoryConfigTable IntuneTableDetails))
                    return null;
                // IntuneId fills the first placeholder of the URL constant.
                string strUrl = string.Format(constMsGraphManagedDeviceAllEntry, IntuneId);
                cMsGraphBase MsGraph = await GetGraphForTenantAsync(TenantId, true);
                if (MsGraph == null)
                    return null;
                cMsGraphResultBase res = await MsGraph.RequestAsync(strUrl, true, HTTP.eHttpMethod.get);
                if (res != null)
                {
                    JObject deviceInfos = res.Result;
                    cF4SDHealthCardRawData.cHealthCardTable retVal = new cF4SDHealthCardRawData.cHealthCardTable()
                    {
                        Name = constTableNameIntuneMobileDeviceDetails,
                        InformationClass = enumFasdInformationClass.MobileDevice,
                        Origin = enumDataHistoryOrigin.Intune,
                        IsStatic = true,
                        TableType = eDataHistoryTableType.Static,
                    };
                    // Collects only top-level properties whose value is a JValue; nested objects
                    // and arrays are skipped, so a column mapped to one of them ends up with a
                    // converted null.
                    Dictionary<string, object> dicVals = new Dictionary<string, object>();
                    var vals = deviceInfos.Children();
                    if (cLogManager.DefaultLogger.IsDebug)
                        cLogManager.LogEntry("SpecialDebug GetIntuneMainTableAsync #3", LogLevels.Debug);
                    foreach (var token in vals)
                        try
                        {
                            // A failure on one property is logged and the loop continues, so one
                            // bad token does not drop the whole table.
                            if (token is JProperty prop)
                                if (prop.Value is JValue jval)
                                    dicVals[prop.Name] = jval.Value;
                        }
                        catch (Exception E2)
                        {
                            cLogManager.LogEntry("Error getting intune detail property '" + token.Path + "'", LogLevels.Error);
                            cLogManager.LogException(E2);
                        }

                    foreach (cDataHistoryConfigColumnBase colInfo in IntuneTableDetails.Columns.Values)
                    {
                        try
                        {
                            // A column absent from the response still gets a row with a converted
                            // null, so every configured column is present unless its conversion
                            // throws.
                            if (!dicVals.TryGetValue(colInfo.SourceName, out object objVal))
                                objVal = null;
                            objVal = ConvertToF4sdType(objVal, colInfo.ValueType);
                            cF4SDHealthCardRawData.cHealthCardTableColumn _col = new cF4SDHealthCardRawData.cHealthCardTableColumn(retVal)
                            {
                                ColumnName = colInfo.Name,
                                Values = new List<object>(1) { objVal }
                            };
                            // Indexer assignment means two configured columns with the same Name
                            // leave only the later one.
                            retVal.Columns[colInfo.Name] = _col;
                            objVal = null;
                        }
                        catch { } // We cannot just assume to add any column name.
                    }
                    // Always exactly one table, and each of its columns holds exactly one value.
                    return new List<cF4SDHealthCardRawData.cHealthCardTable>(1) { retVal };
                }
                else
                {
                    cLogManager.LogEntry($"Could not get detailed device information from intune with id {IntuneId}. Device content is empty.", LogLevels.Warning);
                }
            }
            catch (Exception E)
            {
                cLogManager.LogException(E, LogLevels.Error);
            }
            finally
            {
                if (cPerformanceLogger.IsActive && requestInfo != null)
                {
                    //log the performance of this collector here
                    cPerformanceLogger.LogPerformanceEnd(LogDeep, CM,
                        requestInfo.id, requestInfo.created, _startTime, null, 0);
                }
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }

            // Reached after the empty-response warning or a logged exception; callers see the same
            // null as for a missing table config.
            return null;
        }

        // starts initiating an immediate check-in for an Intune-managed device
        public async Task<object> UpdateComplianceState(List<cF4sdIdentityEntry> Identities, cF4sdWebRequestInfo requestInfo, CancellationToken Token)
        {
            // Only the Computer entry is used; identities that resolve to no computer give null
            // before any Graph call.
            Dictionary<enumFasdInformationClass, cF4sdConnectorIds> Ids = await Collector.getConntectorIds(Identities, Token, requestInfo, 1);
            if (!Ids.TryGetValue(enumFasdInformationClass.Computer, out cF4sdConnectorIds _ids))
                return null;
            // The computer's Intune id fills the placeholder of the sync URL.
            string strUrl = string.Format(constMsGraphManagedDeviceSyncDevice, _ids.intuneId);
            cMsGraphBase MsGraph = await GetGraphForTenantAsync(_ids.tenantId, true);
            if (MsGraph == null)
            {
                return null;
            }
            // Sent as a POST without a body.
            cMsGraphResultBase Result = await MsGraph.RequestAsync(strUrl, false, HTTP.eHttpMethod.post);
            if (Result != null)
            {
                // A non-object result is returned as null even though the request itself produced
                // a response.
                JObject ResultJson = Result.Result as JObject;
                if (ResultJson != null)
                {
                    Collector.DoProcessUiMessage(3, $@"  properties of selected '{ResultJson}' with {ResultJson.Count} properties could be read.", LogLevels.Info);
                }
                return ResultJson;
            }
            return null;
        }

        /// <summary>
        /// Two-step lookup: first the list of recovery-key entries for the computer's Azure device
        /// id, then one detail request per entry id. Details that come back empty are dropped, so
        /// three listed keys with one failed detail request return an array of two, and the UI
        /// message reports two.
        /// </summary>
        public async Task<object> GetBitlockerKey(List<cF4sdIdentityEntry> identities, cF4sdWebRequestInfo requestInfo, CancellationToken Token)
        {
            var Ids = await Collector.getConntectorIds(identities, Token, requestInfo, LogDeep: 1);
            if (!Ids.TryGetValue(enumFasdInformationClass.Computer, out var _ids))
                return null;

            string strUrl = string.Format(constMsGraphDeviceBitlockerRecoveryKey, _ids.azureDeviceId);

            cMsGraphBase MsGraph = await GetGraphForTenantAsync(_ids.tenantId, true);
            if (MsGraph == null)
                return null;

            // Get recovery key id
            cMsGraphResultBase resultRecoveryKeys = await MsGraph.RequestAsync(strUrl, false, HTTP.eHttpMethod.get);

            // If the first request returns null, the null-conditional yields null and the method
            // falls through to the not-found message.
            JArray recoveryKeyArray = resultRecoveryKeys?.Result["value"] as JArray;
            if (recoveryKeyArray != null && recoveryKeyArray.Count > 0) // Check if "recoveryKeys" exist
            {
                JArray results = new JArray();

                foreach (var item in recoveryKeyArray)
                {
                    var recoveryKeyId = item["id"].ToString();
                    // Now use the id to get the recovery key details
                    string strUrl2 = string.Format(constMsGraphDeviceBitlockerRecoveryKeyDetails, recoveryKeyId);
                    cMsGraphResultBase resultKey = await MsGraph.RequestAsync(strUrl2, false, HTTP.eHttpMethod.get);
                    if (resultKey?.Result != null)
                    {
                        results.Add(resultKey.Result as JObject);
                    }
                }

                Collector.DoProcessUiMessage(3, $@"{results.Count} Bitlocker-Key(s) erfolgreich abgerufen.", LogLevels.Info);
                return results;
            }

            // An empty key list and a failed first request produce the same message and the same
            // null.
            Collector.DoProcessUiMessage(3, $@"Kein Bitlocker-Key gefunden oder Abruf fehlgeschlagen.", LogLevels.Info);
            return null;
        }

        /// <summary>
        /// Reads the LAPS credentials for the computer's Azure device id, keeps the newest
        /// credential per account and returns those entries with their password decoded to plain
        /// text.
        /// </summary>
        public async Task<object> GetLAPS(List<cF4sdIdentityEntry> identities, cF4sdWebRequestInfo requestInfo, CancellationToken Token)
        {
            Dictionary<enumFasdInformationClass, cF4sdConnectorIds> Ids = await Collector.getConntectorIds(identities, Token, requestInfo, 1);
            if (!Ids.TryGetValue(enumFasdInformationClass.Computer, out cF4sdConnectorIds _ids))
                return null;
            string strUrl = string.Format(constMsGraphDeviceLAPS, _ids.azureDeviceId);

            cMsGraphBase MsGraph = await GetGraphForTenantAsync(_ids.tenantId, true);
            if (MsGraph == null)
                return null;

            cMsGraphResultBase Result = await MsGraph.RequestAsync(strUrl, false, HTTP.eHttpMethod.get);
            if (Result != null)
            {
                // Only a credentials property that is a JArray is processed; anything else returns
                // null.
                if (Result.Result["credentials"] is JArray _resultJson)
                {
                    try
                    {
                        // Groups by accountName and keeps, per account, the entry with the latest
                        // backupDateTime parsed with the invariant culture. For example, two
                        // entries for one account with an earlier and a later backup time reduce
                        // to the later one.
                        var ResultJson = _resultJson.ToObject<List<JObject>>().GroupBy(obj => (string)obj["accountName"]).Select(group => group.OrderByDescending(obj => DateTimeOffset.Parse((string)obj["backupDateTime"], CultureInfo.InvariantCulture)).First()).ToList();

                        // Each kept entry is changed in place: the passwordBase64 field is
                        // overwritten with the UTF-8 text decoded from it, so the returned field
                        // keeps its name but no longer holds Base64.
                        foreach (var item in ResultJson)
                        {
                            string _base64Password = (string)item["passwordBase64"];

                            // Decode the Base64 string to bytes
                            byte[] passwordBytes = Convert.FromBase64String(_base64Password);

                            // Convert the bytes to a UTF-8 encoded string
                            string decodedPassword = Encoding.UTF8.GetString(passwordBytes);

                            // Update the JSON object with the decoded password
                            item["passwordBase64"] = decodedPassword;
                        }

                        Collector.DoProcessUiMessage(3, $@"  properties of selected '{ResultJson}' with {ResultJson.Count} properties could be read.", LogLevels.Info);
                        return ResultJson;
                    }
                    catch (Exception E)
                    {
                        // A missing or unparsable backupDateTime, a non-object array item or
                        // invalid Base64 ends up here; the exception is logged and the method
                        // returns null.
                        LORDALIX.Logging.cLogManager.DefaultLogger.LogException(E);
                    }
                }
            }

            return null;
        }

        public async Task<object> GetTAP(List<cF4sdIdentityEntry> identities, cF4sdWebRequestInfo requestInfo, CancellationToken Token)
        {
            Dictionary<enumFasdInformationClass, cF4sdConnectorIds> Ids = await Collector.getConntectorIds(identities, Token, requestInfo, 1);
            // Unlike the device actions, this uses the User entry of the connector-id map.
            if (!Ids.TryGetValue(enumFasdInformationClass.User, out var _ids))
                return null;

            string strUrl = string.Format(constMsGraphTAP, _ids.intuneId);

            cMsGraphBase MsGraph = await GetGraphForTenantAsync(_ids.tenantId, true);
            if (MsGraph == null)
                return null;

            // Any null along the chain, including a null Collector, falls back to the defaults
            // below: usable once and a lifetime of 60 minutes.
            cF4sdIntuneConfig IntuneConfig = Collector?.GetGlobalConfig()?.IntuneConfiguration;

            var body = new Dictionary<string, object>() {
                { "isUsableOnce", IntuneConfig?.TAPIsUsableOnce ?? true },
                { "lifetimeInMinutes", IntuneConfig?.TAPLifeTimeInMinutes ?? 60 },
            };

            // The dictionary is sent as the JSON body of the POST.
            cMsGraphResultBase Result = await MsGraph.RequestAsync(strUrl, false, HTTP.eHttpMethod.post, JsonData: body);

            if (Result != null)
            {
                // Only a JObject result is returned; any other result shape gives null.
                if (Result.Result is JObject _resultJson)
                {
                    return _resultJson;
                }
            }

            return null;
        }

        public async Task<object> GetManagedApps(List<cF4sdIdentityEntry> identities, cF4sdWebRequestInfo requestInfo, CancellationToken Token)
        {
            Dictionary<enumFasdInformationClass, cF4sdConnectorIds> Ids = await Collector.getConntectorIds(identities, Token, requestInfo, 1);
            if (!Ids.TryGetValue(enumFasdInformationClass.Computer, out cF4sdConnectorIds _ids))
                return null;
            string strUrl = string.Format(constMsGraphManagedDeviceDetectedApps, _ids.intuneId);

            cMsGraphBase MsGraph = await GetGraphForTenantAsync(_ids.tenantId, true);
            if (MsGraph == null)
                return null;

            cMsGraphResultBase Result = await MsGraph.RequestAsync(strUrl, true, HTTP.eHttpMethod.get);
            if (Result != null)
            {
                // A missing or non-array value property returns null, but a null Graph result
                // still returns null through the outer branch.
                JArray ResultJson = Result.Result["value"] as JArray;
                if (ResultJson != null)
                {
                    // The count in the message is the number of array entries.
                    Collector.DoProcessUiMessage(3, $@"  properties of selected '{ResultJson}' with {ResultJson.Count} properties could be read.", LogLevels.Info);
                }
                return ResultJson;
            }

            return null;
        }

        public async Task<object> ChangeManagedStatus(List<cF4sdIdentityEntry> identities, cF4sdWebRequestInfo requestInfo, string status, CancellationToken Token)
        {
            // A null or whitespace status returns null before any id lookup or Graph call.
            if (!string.IsNullOrWhiteSpace(status))
            {
                Dictionary<enumFasdInformationClass, cF4sdConnectorIds> Ids = await Collector.getConntectorIds(identities, Token, requestInfo, 1);
                if (!Ids.TryGetValue(enumFasdInformationClass.Computer, out cF4sdConnectorIds _ids))
                    return null;
                // The URL constant takes two placeholders: the computer's Intune id first and the
                // status second.
                string strUrl = string.Format(constMsGraphManagedDeviceChangeManagedStatus, _ids.intuneId, status);

                cMsGraphBase MsGraph = await GetGraphForTenantAsync(_ids.tenantId, true);
                if (MsGraph == null)
                    return null;

                // Sent as a GET.
                cMsGraphResultBase Result = await MsGraph.RequestAsync(strUrl, false, HTTP.eHttpMethod.get);
                if (Result != null)
                {
                    JObject ResultJson = Result.Result as JObject;
                    if (ResultJson != null)
                    {
                        Collector.DoProcessUiMessage(3, $@"  properties of selected '{ResultJson}' with {ResultJson.Count} properties could be read.", LogLevels.Info);
                    }
                    return ResultJson;
                }
            }

            return null;
        }

        /// <summary>
        /// Entry point that forwards the request unchanged to DataHistoryQuickAction.
        /// </summary>
        public async Task<object> QuickActionRun(cF4SDServerQuickActionParameters jsonRequest, cF4sdWebRequestInfo requestInfo, CancellationToken Token)
        {
            return await DataHistoryQuickAction(jsonRequest, requestInfo, Token);
        }

        public async Task<object> DataHistoryQuickAction(cF4SDServerQuickActionParameters jsonRequest, cF4sdWebRequestInfo requestInfo, CancellationToken Token)
        {
            object Result = null;
            // Action names are matched case-sensitively, and an unmatched name leaves Result null.
            switch (jsonRequest.Action)
            {
                case "ChangeManagedStatus":
                    // The status is the first value of AdjustableParameter. A null parameter,
                    // value collection or first value becomes an empty string, and
                    // ChangeManagedStatus then returns null without contacting Graph.
                    Result = await ChangeManagedStatus(jsonRequest.Identities, requestInfo, jsonRequest.AdjustableParameter?.Values?.FirstOrDefault()?.ToString() ?? string.Empty, Token);
                    break;

                case "GetManagedApps":
                    Result = await GetManagedApps(jsonRequest.Identities, requestInfo, Token);
                    break;

                case "GetBitlockerKey":
                    Result = await GetBitlockerKey(jsonRequest.Identities, requestInfo, Token);
                    break;

                case "GetLAPS":
                    Result = await GetLAPS(jsonRequest.Identities, requestInfo, Token);
                    break;

                case "GetTAP":
                    Result = await GetTAP(jsonRequest.Identities, requestInfo, Token);
                    break;

                case "GetBitlockerKeyTest":
                    Result = await GetBitlockerKeyTest(jsonRequest.Identities, requestInfo, Token);
                    break;

                case "GetLapsKeyTest":
                    Result = await GetLapsKeyTest(jsonRequest.Identities, requestInfo, Token);
                    break;

                case "UpdateComplianceState":
                    Result = await UpdateComplianceState(jsonRequest.Identities, requestInfo, Token);
                    break;

            }
            return Result;
        }

        /// <summary>
        /// Lists four action names on every call; GetManagedApps, GetLAPS and the two test actions
        /// are handled by DataHistoryQuickAction but do not appear in this list.
        /// </summary>
        public override async Task<List<string>> GetQuickActionList()
        {
            // Task.Run only wraps building a fresh constant list, so callers can change the
            // returned list without affecting later calls.
            return await Task.Run(() => new List<string>(new[] { "UpdateComplianceState", "GetTAP", "ChangeManagedStatus", "GetBitlockerKey" }));
        }
    }
}
