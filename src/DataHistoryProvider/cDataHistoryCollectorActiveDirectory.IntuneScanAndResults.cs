/*
 * Syncs Intune managed devices from each configured Azure tenant into the main SQL database, and
 * supplies Intune-based health card tables for computers, mobile devices and users.
 * DoScanIntuneAsync pages through the managed device list of every tenant with ScanIntuneDevices
 * set. It links each device to a stored computer by its Intune ID and Azure AD device ID, and
 * records the device's last sync time. GetTableResultsVirtualAsync and
 * GetDetailsTableResultsVirtualAsync use the requested tables and the known identities to decide
 * which Intune lookups to run, start them in parallel and merge their tables. All of them catch
 * and log exceptions, after which the lookups return null and the scan returns true.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.ActiveDirectory;
using System.DirectoryServices;
using System.Linq;
using System.Threading.Tasks;
using System.Reflection;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Threading;
using System.Data.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using LORDALIX.Logging;
using LORDALIX.MsGraph;
using SysaRo;
using LORDALIX.FASD.Base;

namespace LORDALIX.DataHistoryProvider
{
    public partial class cDataHistoryCollectorActiveDirectory : cDataHistoryCollectorModule, SysaRo.DataSources.ISearchResultRelationProvider
    {
        /// <summary>
        /// Returns false only when the UpdateComputerIntune statement is unknown or the main
        /// database cannot be opened. Failures of single tenants or devices are logged and skipped,
        /// and an exception anywhere else is logged and still yields true.
        /// </summary>
        public async Task<bool> DoScanIntuneAsync(cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token)
        {
            // CM is filled only when debug or performance logging is active, and the finally block
            // uses it to close the same log scopes.
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug) { CM = MethodInfo.GetCurrentMethod(); cLogManager.LogMethodBegin(CM); }
            if (cPerformanceLogger.IsActive && requestInfo != null) { if (CM == null) CM = MethodInfo.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created); }
            // Taken before the try so the finally block can report the elapsed time to the
            // performance logger.
            var _startTime = DateTime.UtcNow;
            try
            {
                // run through Azure tenants
                var tenants = Collector.InfrastructureConfig.AzureTenants?.Values;
                // No tenant configuration means there is nothing to scan, which counts as success
                // and skips opening the database.
                if (tenants == null) { return true; }

                cDbQuery QueryInsert;
                // The main update statement is looked up once and reused for every device of every
                // tenant.
                if (!DataHistorySqlHelper.GetWellKnownSqlStatement("UpdateComputerIntune", out QueryInsert)) return false;
                // One connection is shared by all tenants, pages and devices, and is disposed when
                // the scan ends.
                using (var Conn = new cDbConnection(Collector.mainDbConnection))
                {
                    if (!Conn.IsOpen)
                    {
                        cLogManager.LogEntry("Could not open main sql database '" + Collector.mainDbConnection.Database + "', aborting scan...'", LogLevels.Error);
                        return false;
                    }

                    bool HasTenantToScan = false;
                    // Each tenant has its own try block, so a failure in one tenant does not stop
                    // the others.
                    foreach (var Tenant in tenants)
                    {
                        try
                        {
                            if (Tenant.ScanIntuneDevices)
                            {
                                HasTenantToScan = true;
                                Collector.DoProcessUiMessage(1, "scanning tenat " + Tenant.Domain + " for devices in Intune ...", LogLevels.Info);
                                // A null Graph client means logon failed; the tenant is reported
                                // and skipped.
                                var MsGraph = await GetGraphForTenantAsync(Tenant.TenantID, true);
                                if (MsGraph == null)
                                {
                                    Collector.DoProcessUiMessage(2, "error: could not logon to tenat " + Tenant.Domain, LogLevels.Error);
                                    continue;
                                }

                                // The same 100 is compared with the page size further down to tell
                                // whether more pages can follow.
                                var strUrl = string.Format(cDataHistoryCollectorActiveDirectory.constMsGraphManagedDeviceList, 100);
                                var Result = await MsGraph.RequestListAsync(strUrl, true, true, false);
                                int Count = 0;
                                int Updated = 0;
                                // Each iteration handles the current page, then refills Result
                                // with the next page.
                                while (Result != null && Result.Count > 0)
                                {
                                    foreach (var Entry in Result)
                                    {
                                        // Count includes entries that are skipped for invalid IDs,
                                        // so it is the number of devices seen, not stored.
                                        Count++;
                                        try
                                        {
                                            string _strId = Entry.ID;
                                            // Entries whose Intune ID or Azure AD device ID is not
                                            // a GUID are skipped, with no update and no vital sign
                                            // entry.
                                            if (!Guid.TryParse(_strId, out Guid Id))
                                            {
                                                continue;
                                            }
                                            string _dvcId = Entry.Result.azureActiveDirectoryDeviceId;
                                            if (!Guid.TryParse(_dvcId, out Guid deviceId))
                                            {
                                                continue;
                                            }

                                            var SqlParams = new Dictionary<string, object>(2) {
                                                { "id", Id },
                                                { "deviceid", deviceId }
                                            };
                                            // A positive result counts as an update. Otherwise the
                                            // device is taken as unmatched and the second
                                            // statement is tried with the tenant and a generated
                                            // name.
                                            var _res = await DataHistorySqlHelper.ExecuteAsync(Conn, QueryInsert, SqlParams, requestInfo, Token);
                                            if (_res > 0)
                                            {
                                                Updated++;
                                            }
                                            else
                                            {
                                                cDbQuery QueryInsert2;
                                                // If UpdateComputerIntune2 cannot be found, the
                                                // device stays unmatched and is not counted.
                                                if (DataHistorySqlHelper.GetWellKnownSqlStatement("UpdateComputerIntune2", out QueryInsert2))
                                                {
                                                    string _dvcName = Entry.Result.deviceName;

                                                    SqlParams = new Dictionary<string, object>(2) {
                                                    { "id", Id },
                                                    { "deviceid", deviceId },
                                                    { "tenant", Tenant.TenantID },
                                                    { "upn_internal", (_dvcName + "$@" + Tenant.TenantID.ToString()).ToLowerInvariant() }
                                                    };
                                                    var _res2 = await DataHistorySqlHelper.ExecuteAsync(Conn, QueryInsert2, SqlParams, requestInfo, Token);
                                                    if (_res2 > 0)
                                                    {
                                                        Updated++;
                                                    }
                                                }
                                            }

                                            // Vital sign data is written whether or not either
                                            // update matched a row, as long as lastSyncDateTime is
                                            // a JSON value.
                                            string Name = Entry.Result.deviceName;
                                            string UserName = Entry.Result.userPrincipalName;
                                            // The as cast yields null when the property is not a
                                            // JValue, and that skips the vital sign step.
                                            var proplastSyncTime = Entry.Result.lastSyncDateTime as JValue;
                                            if (proplastSyncTime != null)
                                            {
                                                var lastSyncTime = proplastSyncTime.ToObject<DateTime>();
                                                // LogDeep is raised by one so the nested call logs
                                                // one level deeper.
                                                await SetVitalSignInfo(Conn, deviceId, lastSyncTime, Tenant.TenantID, Id, Name, UserName, requestInfo, LogDeep + 1, Token);
                                            }
                                        }
                                        catch (Exception E)
                                        {
                                            // An exception for one device is logged, and the loop
                                            // moves on to the next entry.
                                            cLogManager.LogException(E, LogLevels.Error, "DoScanIntuneAsync");
                                        }
                                    }
                                    // Count and Updated live outside the page loop, so each
                                    // message shows running totals for the current tenant.
                                    Collector.DoProcessUiMessage(2, string.Format("{0} devices processed, {1} updated.", Count, Updated), LogLevels.Info);

                                    // A page with fewer than 100 entries is taken as the last one,
                                    // which saves a request. For example, 250 devices arrive as
                                    // 100, 100 and 50, and the loop ends after the third page.
                                    if (Result.Count < 100)
                                    {
                                        break;
                                    }

                                    // RequestNextAsync fills the emptied list with the following
                                    // page; a false return ends paging for this tenant.
                                    Result.Clear();
                                    if (!await MsGraph.RequestNextAsync(Result))
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                        catch (Exception E)
                        {
                            cLogManager.LogException(E, LogLevels.Error, "DoScanIntuneAsync");
                        }
                    }

                    // The closing message is sent whenever at least one tenant had
                    // ScanIntuneDevices set, even if its logon failed.
                    if (HasTenantToScan) Collector.DoProcessUiMessage(0, "... Intune cloud scans finished.", LogLevels.Info);
                }
                return true;
            }
            catch (Exception E)
            {
                cLogManager.LogException(E, LogLevels.Error, "DoScanIntuneAsync");
            }
            finally
            {
                if (cPerformanceLogger.IsActive && requestInfo != null) { 
                cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime); }
                if (CM != null) cLogManager.LogMethodEnd(CM); }
            // Reached only after an exception in the outer try, so the scan still reports true.
            return true;
        }
        
        /// <summary>
        /// The try block is empty, so the method always returns a completed task whose result is
        /// null, whatever ids are passed.
        /// </summary>
        public Task<cF4sdStagedSearchResultRelations> GetRelationsAsync(IEnumerable<cF4sdConnectorIds> ids, enumFasdInformationClass informationClass, int age, CancellationToken token = default)
        {
            try
            {
            }
            catch (Exception E)
            {
                cLogManager.LogException(E, LogLevels.Error, "GetRelationsAsync");
            }

            return Task.FromResult<cF4sdStagedSearchResultRelations>(null);
        }


        /// <summary>
        /// Returns null when none of the Intune tables is requested, when the needed identities are
        /// missing, when no tables result, or on an exception.
        /// </summary>
        public override async Task<List<cF4SDHealthCardRawData.cHealthCardTable>> GetTableResultsVirtualAsync(List<cDataHistoryConfigTable> Tables, Dictionary<enumFasdInformationClass, cF4sdConnectorIds> Identities,
                            DateTime RefTime, int MaxAge, bool instantly, Guid? CacheId, CancellationToken Token, cF4sdWebRequestInfo requestInfo, int LogDeep)
        {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug) { CM = MethodInfo.GetCurrentMethod(); cLogManager.LogMethodBegin(CM); }
            if (cPerformanceLogger.IsActive && requestInfo != null) { if (CM == null) CM = MethodInfo.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created); }
            DateTime _startTime = DateTime.UtcNow;
            try
            {
                // is there anything to return
                bool bDeviceExists = Tables.Exists((T) => { return T.ID == (int)Data.enumComputerTables.Computers_intune; });
                bool bUserDeviceExists = Tables.Exists((T) => { return T.ID == (int)Data.enumUserTables.Users_intune; });
                bool bMobileDeviceExists = Tables.Exists((T) => { return T.ID == (int)Data.enumMobileDeviceTables.MobileDevices_intune; });

                cF4sdConnectorIds computer, user, mobile;
                // The user's tenantId is required for all three tables, because every lookup below
                // passes user.tenantId as the tenant.
                if (!Identities.TryGetValue(enumFasdInformationClass.User, out user) || (user?.intuneId ?? Guid.Empty) == Guid.Empty || (user?.tenantId ?? Guid.Empty) == Guid.Empty)
                    bUserDeviceExists = false;
                // The device table is dropped when the computer has no intuneId, and also when the
                // user identity is missing or has no tenant.
                if (!Identities.TryGetValue(enumFasdInformationClass.Computer, out computer) || (computer?.intuneId ?? Guid.Empty) == Guid.Empty || (user?.tenantId ?? Guid.Empty) == Guid.Empty)
                    bDeviceExists = false;
                if (!Identities.TryGetValue(enumFasdInformationClass.MobileDevice, out mobile) || (mobile?.Id ?? Guid.Empty) == Guid.Empty || (user?.tenantId ?? Guid.Empty) == Guid.Empty)
                    bMobileDeviceExists = false;

                if (!bDeviceExists && !bMobileDeviceExists && !bUserDeviceExists)
                    return null;

                // collect data
                var retVal = new List<cF4SDHealthCardRawData.cHealthCardTable>();
                // run collection threads
                var listTasks = new List<Task<List<cF4SDHealthCardRawData.cHealthCardTable>>>(2);

                // Without a cache ID and without the instantly flag, no Graph call is made; an
                // empty table marked IsIncomplete is added instead. For example, a request for
                // Computers_intune with a valid computer intuneId and user tenant, CacheId null
                // and instantly false yields only that placeholder.
                if (bDeviceExists)
                    if (CacheId == null && !instantly)
                    {
                        retVal.Add(new cF4SDHealthCardRawData.cHealthCardTable()
                        {
                            Name = cDataHistoryCollectorActiveDirectory.constTableNameIntuneDeviceDetails,
                            InformationClass = enumFasdInformationClass.Computer,
                            Origin = enumDataHistoryOrigin.Intune,
                            IsIncomplete = true
                        });
                    }
                    else
                        listTasks.Add(Task.Run(async () => { return await GetIntuneDeviceTableAsync(computer.intuneId, user.tenantId, requestInfo, LogDeep + 1, Token); }));

                // Same placeholder-or-lookup choice as for computers, keyed by the mobile device's
                // Id.
                if (bMobileDeviceExists)
                    if (CacheId == null && !instantly)
                    {
                        retVal.Add(new cF4SDHealthCardRawData.cHealthCardTable()
                        {
                            Name = cDataHistoryCollectorActiveDirectory.constTableNameIntuneMobileDeviceDetails,
                            InformationClass = enumFasdInformationClass.MobileDevice,
                            Origin = enumDataHistoryOrigin.Intune,
                            IsIncomplete = true
                        });
                    }
                    else
                        listTasks.Add(Task.Run(async () => { return await GetIntuneMobileDeviceTableAsync(mobile.Id, user.tenantId, requestInfo, LogDeep + 1, Token); }));

                // Same choice again for the user's device count, using the user's intuneId.
                if (bUserDeviceExists)
                    if (CacheId == null && !instantly)
                    {
                        retVal.Add(new cF4SDHealthCardRawData.cHealthCardTable()
                        {
                            Name = cDataHistoryCollectorActiveDirectory.constTableNameIntuneUserDeviceCount,
                            InformationClass = enumFasdInformationClass.User,
                            Origin = enumDataHistoryOrigin.Intune,
                            IsIncomplete = true
                        });
                    }
                    else
                        listTasks.Add(Task.Run(async () => { return await GetIntuneUserDeviceCountTableAsync(user.intuneId, user.tenantId, requestInfo, LogDeep + 1, Token); }));

                // All started lookups run in parallel. WhenAll over an empty array completes at
                // once, which happens when only placeholders were added.
                var arrRes = await Task.WhenAll(listTasks.ToArray());
                // A lookup that returns null adds nothing. One that throws makes WhenAll throw,
                // and the whole method then returns null.
                foreach (var Entry in arrRes)
                    if (Entry != null)
                        retVal.AddRange(Entry);

                // An empty merged list is reported as null rather than as an empty list.
                if (retVal.Count == 0)
                    return null;
                return retVal;
            }
            catch (Exception E)
            {
                cLogManager.LogException(E, LogLevels.Error, "GetTableResultsVirtualAsync");
            }
            finally
            {
                if (cPerformanceLogger.IsActive && requestInfo != null) { 
                cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime); }
                if (CM != null) cLogManager.LogMethodEnd(CM); }

            return null;
        }


        /// <summary>
        /// Only the user device detail table is served here; any other requested table is ignored.
        /// </summary>
        public override async Task<List<cF4SDHealthCardRawData.cHealthCardDetailsTable>> GetDetailsTableResultsVirtualAsync(List<cDataHistoryConfigTable> Tables, Dictionary<enumFasdInformationClass, cF4sdConnectorIds> Identities,
                            DateTime RefTime, int MaxAge, CancellationToken Token, cF4sdWebRequestInfo requestInfo, int LogDeep)
        {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug) { CM = MethodInfo.GetCurrentMethod(); cLogManager.LogMethodBegin(CM); }
            if (cPerformanceLogger.IsActive && requestInfo != null) { if (CM == null) CM = MethodInfo.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created); }
            DateTime _startTime = DateTime.UtcNow;
            try
            {
                // is there anything to return
                bool bUserDeviceDetailExists = Tables.Exists((T) => { return T.ID == (int)Data.enumUserTables.Users_intune_detail; });

                // is there anything to return
                cF4sdConnectorIds userIds;
                // Only the presence of a User entry is checked; its intuneId and tenantId are
                // passed on as they are.
                if (!Identities.TryGetValue(enumFasdInformationClass.User, out userIds))
                {
                    bUserDeviceDetailExists = false;
                }

                if (!bUserDeviceDetailExists)
                    return null;

                // run collection threads
                var listTasks = new List<Task<List<cF4SDHealthCardRawData.cHealthCardDetailsTable>>>(2);

                if (bUserDeviceDetailExists)
                    listTasks.Add(Task.Run(async () => { return await GetIntuneUserDeviceCountDetailTableAsync(userIds.intuneId, userIds.tenantId, requestInfo, LogDeep + 1, Token); }));

                var arrRes = await Task.WhenAll(listTasks.ToArray());

                var retVal = new List<cF4SDHealthCardRawData.cHealthCardDetailsTable>();
                foreach (var Entry in arrRes)
                    if (Entry != null)
                        retVal.AddRange(Entry);

                // As in the table variant, no rows means null.
                if (retVal.Count == 0)
                    return null;
                return retVal;
            }
            catch (Exception E)
            {
                cLogManager.LogException(E, LogLevels.Error, "GetDetailsTableResultsVirtualAsync");
            }
            finally
            {
                if (cPerformanceLogger.IsActive && requestInfo != null) { 
                cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime); }
                if (CM != null) cLogManager.LogMethodEnd(CM); }

            // Reached only after a caught exception.
            return null;
        }
    }
}
