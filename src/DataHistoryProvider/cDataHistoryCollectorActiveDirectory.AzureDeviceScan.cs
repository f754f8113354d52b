/*
 * Scans Azure tenants through Microsoft Graph for Intune devices and writes their Azure object id,
 * device id and tenant into the main SQL database, keyed by the binary form of each device's
 * on-premises SID. Device lists are read in pages of 100 over one shared database connection, and
 * progress is reported to the collector UI after each page. SetVitalSignInfo looks up a computer's
 * vital-sign record by Azure device id and either creates an Intune-based record or updates the
 * existing one with the Intune sync time and its hour difference from the agent's last-seen time.
 * Both methods log method entry and exit in debug mode and performance timing when request info is
 * given, and they log exceptions rather than rethrowing them.
 */
using LORDALIX.Logging;
using LORDALIX.MsGraph;
using Ldap = System.DirectoryServices.Protocols;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Security.Cryptography;
using SysaRo.DataSources;

namespace LORDALIX.DataHistoryProvider
{
    public partial class cDataHistoryCollectorActiveDirectory : cDataHistoryCollectorModule, ISearchResultRelationProvider
    {

        /// <summary>
        /// Returns false only when the "UpdateComputerAzure" statement cannot be found or the main
        /// database cannot be opened; it returns true in every other case, including when no
        /// tenants are configured and when exceptions are caught and logged.
        /// </summary>
        public async Task<bool> DoDeviceScanAzureAsync(cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token)
        {
            // CM stays null unless debug or performance logging needs it, so the finally block
            // only ends method logging when it was begun.
            MethodBase
                CM = null;
            if (cLogManager.DefaultLogger.IsDebug) {
                CM = MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            };
            if (cPerformanceLogger.IsActive && requestInfo != null) {
                if (CM == null)
                    CM = MethodBase.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created);
            }
            // Taken before any work so the performance end entry in the finally block covers the
            // whole scan.
            DateTime _startTime = DateTime.UtcNow;
            try {
                // No tenant dictionary means nothing to scan, which counts as success.
                var Tenants = Collector.InfrastructureConfig.AzureTenants?.Values;
                if (Tenants == null) {
                    return true;
                }
                cDbQuery QueryInsert;
                if (!DataHistorySqlHelper.GetWellKnownSqlStatement("UpdateComputerAzure", out QueryInsert))
                    return false;
                // One connection serves every tenant and every device update in the loop below.
                using (var Conn = new cDbConnection(Collector.mainDbConnection)) {
                    if (!Conn.IsOpen) {
                        cLogManager.LogEntry($"Could not open main sql database '{Collector.mainDbConnection.Database}', " +
                            $"aborting scan...'", LogLevels.Error);
                        return false;
                    }
                    foreach (var Tenant in Tenants) {
                        // Each tenant has its own try block, so an error in one tenant is logged
                        // and the next tenant is still scanned.
                        try {
                            if (Tenant.ScanIntuneDevices) {
                                Collector.DoProcessUiMessage(1, $"scanning tenat {Tenant.Domain} for devices ...", LogLevels.Info);
                                // A null Graph client means logon failed; only this tenant is
                                // skipped.
                                var MsGraph = await GetGraphForTenantAsync(Tenant.TenantID);
                                if (MsGraph == null) {
                                    Collector.DoProcessUiMessage(2, $"error: could not logon to tenat {Tenant.Domain}", LogLevels.Error);
                                    continue;
                                }
                                // Requests pages of 100 entries; the same 100 is the short-page
                                // test further down, so the two values must change together.
                                String strUrl = String.Format(constMsGraphDeviceList, 100);
                                cMsGraphResultList Result = await MsGraph.RequestListAsync(strUrl, false);
                                int Count = 0, Updated = 0;
                                while ((Result != null) && (Result.Count > 0)) {
                                    foreach (var Entry in Result) {
                                        // Cloud-only devices without an on-premises SID have no
                                        // row to match, so they are neither counted nor updated.
                                        if (Entry.Result.onPremisesSecurityIdentifier == null)
                                            continue;
                                        // Count includes devices whose ids later fail to parse, so
                                        // it can exceed the number of attempted updates.
                                        ++Count;
                                        try {
                                            var _strId = (string)Entry.ID;
                                            Guid Id;

                                            // Entries whose object id or device id is not a GUID
                                            // are skipped without logging.
                                            if (!Guid.TryParse(_strId, out Id)) {
                                                continue;
                                            }
                                            var _dvcId = (string)Entry.Result.deviceId;
                                            Guid deviceId;
                                            if (!Guid.TryParse(_dvcId, out deviceId)) {
                                                continue;
                                            }
                                            var _sid = Entry.Result.onPremisesSecurityIdentifier.ToString();
                                            // An unconvertible SID throws here; the per-device
                                            // catch logs it and the loop moves to the next entry.
                                            var arrSid = GetByteArrayFromSid(_sid) ?? throw new ArgumentException("invalid SID " + _sid);
                                            var SqlParams = new Dictionary<String, Object>(2) { { "sid_bin", arrSid }, { "id", Id }, { "deviceid", deviceId }, { "tenant", Tenant.TenantID} };
                                            // A null result compares as not greater than zero, so
                                            // failed or no-op executions are not counted as
                                            // updated.
                                            int? _res = await DataHistorySqlHelper.ExecuteAsync(Conn, QueryInsert, SqlParams, requestInfo, Token);
                                            if (_res > 0)
                                                ++Updated;
                                        }
                                        catch (Exception E) {
                                            cLogManager.LogException(E, LogLevels.Error);
                                        }
                                    }
                                    // Count and Updated add up across pages, so each message shows
                                    // running totals for the tenant.
                                    Collector.DoProcessUiMessage(2, $"{Count} devices processed, {Updated} updated.", LogLevels.Info);
                                    // A page shorter than 100 is taken as the last one, which
                                    // saves a request; for 250 devices the pages hold 100, 100 and
                                    // 50, and the loop stops after the third.
                                    if (Result.Count < 100) {
                                        break;
                                    }
                                    // The list is emptied so RequestNextAsync can refill the same
                                    // object with the next page.
                                    Result.Clear();
                                    if (!await MsGraph.RequestNextAsync(Result)) {
                                        break;
                                    }
                                }
                            }
                        }
                        catch (Exception E) {
                            cLogManager.LogException(E, LogLevels.Error);
                        }
                    }
                    Collector.DoProcessUiMessage(0, "... Device cloud scans finished.", LogLevels.Info);
                }
            }
            catch (Exception E) {
                // Errors outside the tenant loop are logged, and the method still returns true.
                cLogManager.LogException(E, LogLevels.Error);
            }
            finally {
                if (cPerformanceLogger.IsActive && requestInfo != null) {
                    cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime);
                }
                if (CM != null)
                    cLogManager.LogMethodEnd(CM);
            }
            return true;
        }

        /// <summary>
        /// Reads the first vital-sign row for AzureDeviceID; if none is found it inserts one from
        /// the Intune data, otherwise it updates that row with LastIntuneSync, UserName and the
        /// hour difference to the agent's last-seen time.
        /// </summary>
        private async Task SetVitalSignInfo(cDbConnection Conn, Guid AzureDeviceID, 
            DateTime LastIntuneSync, Guid Tenant, Guid IntuneID, 
            string Name, String UserName,
            cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token)
        {
            MethodBase
                CM = null;
            if (cLogManager.DefaultLogger.IsDebug) {
                CM = MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            };
            if (cPerformanceLogger.IsActive && requestInfo != null) {
                if (CM == null)
                    CM = MethodBase.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created);
            }
            DateTime _startTime = DateTime.UtcNow;
            cDbQuery QueryGetVitalSignInfo;
            // If any of the three statements is missing the method returns without doing anything
            // or logging.
            if (!DataHistorySqlHelper.GetWellKnownSqlStatement("GetComputerVitalSignInfoForIntune", out QueryGetVitalSignInfo))
                return;
            cDbQuery QueryUpdateVitalSignInfoAll;
            if (!DataHistorySqlHelper.GetWellKnownSqlStatement("UpdateVitalSignMonitoringAll", out QueryUpdateVitalSignInfoAll))
                return;
            cDbQuery QueryUpdateVitalSignInfoIntune;
            if (!DataHistorySqlHelper.GetWellKnownSqlStatement("UpdateVitalSignMonitoringIntune", out QueryUpdateVitalSignInfoIntune))
                return;
            try {
                var SqlParams = new Dictionary<String, Object>(1) { { "AZURE_ID", AzureDeviceID } };
                // Guid.Empty marks that no existing record was read; it stays empty when the
                // reader is null, has no rows or fails while reading.
                var _id = Guid.Empty;
                DateTime? lastSeen = null;
                using (var _reader = await DataHistorySqlHelper.GetDataReaderAsync(Conn, QueryGetVitalSignInfo, SqlParams, Token)) {
                    if (_reader != null) {
                        try {
                            if (_reader.HasRows) {
                                // Only the first row is used, even if the query returns more.
                                if (await _reader.ReadAsync()) {
                                    try {
                                        _id = _reader.GetGuid(0);
                                        // Column 1 may be NULL, which leaves lastSeen null and the
                                        // hour difference unknown.
                                        lastSeen = _reader.IsDBNull(1) ? null : (DateTime?)_reader.GetDateTime(1);
                                    } catch (Exception E) {
                                        cLogManager.DefaultLogger.LogException(E, LogLevels.Error);
                                    }
                                }
                            }
                        } catch(Exception E) {
                            cLogManager.DefaultLogger.LogException(E, LogLevels.Error);
                        }
                    }
                }
                // With no record found, the Intune statement gets the full device identity and the
                // method returns without running the update below.
                if (_id == Guid.Empty) {
                    // create a new one
                    SqlParams = new Dictionary<string, object>(3) {
                            { "@TenantId", Tenant }, 
                            { "@IntuneId", IntuneID }, 
                            { "@name", Name },
                            { "@AzureID", AzureDeviceID },
                            { "@UserName", UserName },
                            { "@TimeStamp", LastIntuneSync }
                        };
                    await DataHistorySqlHelper.ExecuteAsync(Conn, QueryUpdateVitalSignInfoIntune, SqlParams, requestInfo, Token);
                    return;
                }
                // int.MinValue marks "no agent last-seen time" for the update statement.
                int diffToAgent = int.MinValue;
                if (lastSeen != null)
                    diffToAgent = (int)((LastIntuneSync - lastSeen.Value).TotalHours);
                SqlParams = new Dictionary<string, object>(3) {
                        { "@Id", _id }, 
                        { "@TimeStamp", LastIntuneSync }, 
                        { "@DiffToAgent", diffToAgent },
                        { "@UserName", UserName }
                    };
                await DataHistorySqlHelper.ExecuteAsync(Conn, QueryUpdateVitalSignInfoAll, SqlParams, requestInfo, Token);
            }
            catch (Exception E) {
                cLogManager.LogException(E, LogLevels.Error);
            }
            finally {
                // Performance timing ends here on every path through the try block, whether it
                // finished, returned early or caught an error.
                if (cPerformanceLogger.IsActive && requestInfo != null) {
                    cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime);
                }
                if (CM != null)
                    cLogManager.LogMethodEnd(CM);
            }
        }
    }
}
