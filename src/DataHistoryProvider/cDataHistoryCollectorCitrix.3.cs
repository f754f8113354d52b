/*
 * Runs the Citrix part of the collector. It carries out quick actions on one virtual session:
 * logoff, hide, or a fixed warning message. It reads cached Citrix tables for a health card, and
 * it decides whether a scheduled Citrix scan should run. Quick actions and table reads both start
 * from connector ids: the VirtualSession entry supplies the session id, and the User entry
 * supplies the Citrix tenant id. The tenant id selects a connection from
 * GetCitrixCommunicationForTenantAsync, and that connection sends the REST request. Results and
 * progress go to Collector.DoProcessUiMessage, and exceptions go to cLogManager.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LORDALIX.FASD.Base;
using LORDALIX.FASD.Communication.Citrix;
using LORDALIX.Logging;
using LORDALIX.HTTP;
using LORDALIX.Sql;
using MelneNo.Forms_Controls;
using static MelneNo.cDataHistoryCollectorBase;
using Microsoft.Win32.SafeHandles;
using LORDALIX.Shared;

namespace LORDALIX.DataHistoryProvider
{
    public partial class cDataHistoryCollectorCitrix : cDataHistoryCollectorModule, SysaRo.DataSources.ISearchResultRelationProvider
    {
        public async Task<object> QuickActionRun(cF4SDServerQuickActionParameters jsonRequest, cF4sdWebRequestInfo requestInfo, CancellationToken Token)
        {
            object result = null;

            // Each action is matched under two spellings, with and without spaces, so
            // "SessionLogoff" and "Session Logoff" reach the same method. Any other action name
            // matches no case and returns null.
            switch (jsonRequest.Action)
            {
                case "SessionLogoff":
                case "Session Logoff":
                    result = await SessionLogoff(jsonRequest.Identities, requestInfo, CancellationToken.None);
                break;

                case "SessionHidden":
                case "Session Hidden":
                    result = await SessionHidden(jsonRequest.Identities, requestInfo, CancellationToken.None);
                break;

                case "SendMessageToSession":
                case "Send Message to Session":
                    result = await SendMessageToSession(jsonRequest.Identities, requestInfo, CancellationToken.None);
                break;
            }

            return result;
        }

        public async Task<object> SessionLogoff(List<cF4sdIdentityEntry> Identities, cF4sdWebRequestInfo requestInfo, CancellationToken Token)
        {
            // Turns the request identities into connector ids keyed by information class. Both
            // lookups below must succeed: a missing VirtualSession id or a missing User tenant id
            // ends the call with null before any connection is opened.
            Dictionary<enumFasdInformationClass, cF4sdConnectorIds> Ids = await Collector.getConntectorIds(Identities, Token, requestInfo, 1);

            if (!Ids.TryGetValue(enumFasdInformationClass.VirtualSession, out var session) || session?.Id == null)
                return null;

            if (!Ids.TryGetValue(enumFasdInformationClass.User, out var userIds) || userIds?.citrixTenantId == null)
                return null;

            // The session id is placed into the logoff URL template. For example, a template with
            // one placeholder and session id "abc" yields that path with "abc" in place of the
            // placeholder.
            string strUrl = string.Format(constCitrixSessionLogoff, session?.Id);
            // The connection is chosen by the user's tenant, not the session's. A null return,
            // such as a failed logon, ends the action with null.
            cCitrixCommunication CitrixConn = await GetCitrixCommunicationForTenantAsync(userIds?.citrixTenantId, true);

            if (CitrixConn == null)
            { return null; }

            // Sent as a POST with no body. A null result, or a result that is not a JSON object,
            // makes the method return null, so callers cannot tell these cases apart from missing
            // identities.
            cCitrixCommunication.cCitrixResultBase Result = await CitrixConn.RequestAsync(strUrl, eHttpMethod.post, null, false, null, false);

            if (Result == null)
            { return null; }

            if (!(Result?.Result is JObject resultJObject))
            { return null; }

            // The JSON object itself is formatted into the message along with its top-level
            // property count, so the full response text appears in the UI log.
            Collector.DoProcessUiMessage(
                cDataHistoryCollectorBase.enumScanStatus.scanning,
                string.Format("  properties of selected '{0}' with {1} properties could be read.", resultJObject, resultJObject.Count),
                LogLevels.Info);

            return resultJObject;
        }

        public async Task<object> SessionHidden(List<cF4sdIdentityEntry> Identities, cF4sdWebRequestInfo requestInfo, CancellationToken Token)
        {
            // Follows the same identity resolution as SessionLogoff, and returns null when the
            // VirtualSession id or the User tenant id is missing.
            Dictionary<enumFasdInformationClass, cF4sdConnectorIds> Ids = await Collector.getConntectorIds(Identities, Token, requestInfo, 1);

            if (!Ids.TryGetValue(enumFasdInformationClass.VirtualSession, out var session) || session?.Id == null)
                return null;

            if (!Ids.TryGetValue(enumFasdInformationClass.User, out var userIds) || userIds?.citrixTenantId == null)
                return null;

            // Only the URL template differs from SessionLogoff. The session id is inserted into
            // constCitrixSessionHide, and the rest of the flow is identical.
            string strUrl = string.Format(constCitrixSessionHide, session?.Id);
            cCitrixCommunication CitrixConn = await GetCitrixCommunicationForTenantAsync(userIds?.citrixTenantId, true);

            if (CitrixConn == null)
            { return null; }

            // Sent as a POST with no body. Only a JSON object result is passed back, and anything
            // else returns null.
            cCitrixCommunication.cCitrixResultBase Result = await CitrixConn.RequestAsync(strUrl, eHttpMethod.post, null, false, null, false);

            if (Result == null)
            { return null; }

            if (!(Result?.Result is JObject resultJObject))
            { return null; }

            Collector.DoProcessUiMessage(
                cDataHistoryCollectorBase.enumScanStatus.scanning,
                string.Format("  properties of selected '{0}' with {1} properties could be read.", resultJObject, resultJObject.Count),
                LogLevels.Info);

            return resultJObject;
        }

        public async Task<object> SendMessageToSession(List<cF4sdIdentityEntry> Identities, cF4sdWebRequestInfo requestInfo, CancellationToken Token)
        {
            // Resolves the session and tenant the same way as the other two actions, so an
            // identity list without a VirtualSession id returns null.
            Dictionary<enumFasdInformationClass, cF4sdConnectorIds> Ids = await Collector.getConntectorIds(Identities, Token, requestInfo, 1);

            if (!Ids.TryGetValue(enumFasdInformationClass.VirtualSession, out var session) || session?.Id == null)
                return null;

            if (!Ids.TryGetValue(enumFasdInformationClass.User, out var userIds) || userIds?.citrixTenantId == null)
                return null;

            string strUrl = string.Format(constCitrixSessionSendMessage, session?.Id);
            cCitrixCommunication CitrixConn = await GetCitrixCommunicationForTenantAsync(userIds?.citrixTenantId, true);

            if (CitrixConn == null)
            { return null; }

            // The style, title and text are fixed here, and nothing from the request changes them.
            // Every call sends the same critical-style notice.
            SessionMessage message = new SessionMessage()
            {
                Style = "Critical",
                Title = "Abmeldung bevorstehend!",
                Text = "Eine dringende Wartung muss durchgeführt werden. Sie werden in Kürze abgemeldet. Bitte speichern Sie Ihre Daten.",
            };
            // Unlike the logoff and hide calls, this POST carries the message object as its body.
            cCitrixCommunication.cCitrixResultBase Result = await CitrixConn.RequestAsync(strUrl, eHttpMethod.post, message, false, null, false);

            if (Result == null)
            { return null; }

            if (!(Result?.Result is JObject resultJObject))
            { return null; }

            // The whole response object and its property count are written to the UI log at Info
            // level.
            Collector.DoProcessUiMessage(
                cDataHistoryCollectorBase.enumScanStatus.scanning,
                string.Format("  properties of selected '{0}' with {1} properties could be read.", resultJObject, resultJObject.Count),
                LogLevels.Info);

            return resultJObject;
        }

        public override async Task<List<cF4SDHealthCardRawData.cHealthCardTable>> GetTableResultsVirtualAsync(List<cDataHistoryConfigTable> Tables, Dictionary<enumFasdInformationClass, cF4sdConnectorIds> Identities, DateTime RefTime, int MaxAge, bool instantly, Guid? CacheId, CancellationToken Token, cF4sdWebRequestInfo requestInfo, int LogDeep)
        {
            MethodBase CM = null;

            if (cLogManager.DefaultLogger.IsDebug) { CM = MethodBase.GetCurrentMethod(); cLogManager.LogMethodBegin(CM); }
            if (cPerformanceLogger.IsActive && requestInfo != null) { if (CM == null) CM = MethodBase.GetCurrentMethod(); cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created); }
            DateTime _startTime = DateTime.UtcNow;

            try
            {
                // Both a session id and a tenant id are needed before any table is read. Without
                // either, the method returns null, and the finally block still closes the
                // performance and debug logging.
                if (!Identities.TryGetValue(enumFasdInformationClass.VirtualSession, out var session) || session?.Id == null)
                    return null;

                if (!Identities.TryGetValue(enumFasdInformationClass.User, out var userIds) || userIds?.citrixTenantId == null)
                    return null;

                // Only tables whose parent cluster has Citrix origin are considered, and names are
                // compared ordinally, so case must match the constants exactly.
                var citrixTableNames = new HashSet<string>(
                    Tables
                    .Where(t => t?.ParentCluster?.Origin == enumDataHistoryOrigin.Citrix)
                    .Select(t => t.Name), StringComparer.Ordinal);

                bool bExistsCachedUser              = citrixTableNames.Contains(constTableNameSessionUser);
                bool bExistsCachedSession           = citrixTableNames.Contains(constTableNameSession);
                bool bExistsCachedMachine           = citrixTableNames.Contains(constTableNameSessionMachine);
                bool bExistsCachedConnection        = citrixTableNames.Contains(constTableNameSessionConnection);
                bool bExistsCachedCurrentConnection = citrixTableNames.Contains(constTableNameSessionCurrentConnection);
                bool bExistsCachedMetrics           = citrixTableNames.Contains(constTableNameSessionMetrics);

                var RetVal = new List<cF4SDHealthCardRawData.cHealthCardTable>();
                var tasks = new List<Task<List<cF4SDHealthCardRawData.cHealthCardTable>>>(2);

                // Each requested table is loaded in its own task. Selecting metrics starts two
                // loads: the metrics table and "citrix-session-metrics-params".
                if (bExistsCachedSession)           tasks.Add(Task.Run(getCitrix(constTableNameSession)));
                if (bExistsCachedMetrics) { tasks.Add(Task.Run(getCitrix(constTableNameSessionMetrics))); tasks.Add(Task.Run(getCitrix("citrix-session-metrics-params"))); }
                if (bExistsCachedMachine)           tasks.Add(Task.Run(getCitrix(constTableNameSessionMachine)));
                if (bExistsCachedConnection)        tasks.Add(Task.Run(getCitrix(constTableNameSessionConnection)));
                if (bExistsCachedCurrentConnection) tasks.Add(Task.Run(getCitrix(constTableNameSessionCurrentConnection)));
                if (bExistsCachedUser)              tasks.Add(Task.Run(getCitrix(constTableNameSessionUser)));

                // Task.WhenAll returns results in the order the tasks were added. RetVal is
                // therefore ordered session, metrics, metrics-params, machine, connection, current
                // connection, user, skipping any that were not requested or came back null.
                foreach (var Entry in await Task.WhenAll(tasks.ToArray()))
                { if (Entry != null) RetVal.AddRange(Entry); }

                // An empty list is reported as null. This happens when no Citrix table was
                // requested or every load failed.
                if (RetVal.Count == 0)
                    return null;
                else
                    return RetVal;

                // A local function declared after the return. It captures CacheId, RefTime,
                // requestInfo, LogDeep, Token and userIds from the enclosing method.
                Func<Task<List<cF4SDHealthCardRawData.cHealthCardTable>>> getCitrix(string tableName)
                {
                    return async () =>
                    {
                        List<cF4SDHealthCardRawData.cHealthCardTable> result = null;
                        // Any exception in a single load is swallowed and that table yields null,
                        // so one failing table does not cancel the others. This includes a null
                        // CacheId, because .Value throws inside this try. The user's hostUrl is
                        // passed through to the cache read.
                        try { result = await GetCachedDataTableAsync(CacheId.Value, tableName, RefTime, requestInfo, LogDeep, Token, userIds?.hostUrl); } catch { }
                        return result;
                    };
                }
            }
            catch (Exception E)
            {
                // Reached for exceptions outside the per-table loads, such as in the filtering.
                // The method then falls through and returns null.
                cLogManager.LogException(E, LogLevels.Error);
            }
            finally
            {
                if (cPerformanceLogger.IsActive && requestInfo != null)
                { cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime); }

                if (CM != null) { cLogManager.LogMethodEnd(CM); }
            }

            return null;
        }

        public async Task<cCitrixCommunication> GetCitrixSessionsAsync()
        {
            MethodBase CM = null;

            if (cLogManager.DefaultLogger.IsDebug) { CM = MethodBase.GetCurrentMethod(); cLogManager.LogMethodBegin(CM); }

            try
            {
                // The session list URL is built once with the paging constant and reused for every
                // tenant.
                var strUrl = string.Format(constCitrixSessionList, constCitrixUserPaging);
                // A missing tenant collection is reported as a warning, and the method returns
                // null.
                var tenants = Collector.InfrastructureConfig.CitrixTenants?.Values;
                if (tenants == null) {
                    Collector.DoProcessUiMessage(cDataHistoryCollectorBase.enumScanStatus.error, $" Could not logon to tenant - Tenant is null", LogLevels.Warning);
                    return null;
                }

                foreach (var Tenant in tenants)
                {
                    // Tenants are processed one after another. A tenant whose logon fails is
                    // reported and skipped, and the loop continues with the next tenant.
                    cCitrixCommunication CitrixConn = await GetCitrixCommunicationForTenantAsync(Tenant.TenantID, true);
                    if (CitrixConn == null) {
                        Collector.DoProcessUiMessage(cDataHistoryCollectorBase.enumScanStatus.error, "error: could not logon to tenat " + Tenant.Domain, LogLevels.Error);
                    } else {
                        // A GET on the session list. Only a JSON object result is logged, with its
                        // text and property count, and nothing is stored or returned.
                        cCitrixCommunication.cCitrixResultBase Result = await CitrixConn.RequestAsync(strUrl, eHttpMethod.get, null, false, null, false);
                        if (Result != null) {
                            JObject _props = Result.Result as JObject;
                            if (_props != null) {
                                Collector.DoProcessUiMessage(cDataHistoryCollectorBase.enumScanStatus.scanning, string.Format("  properties of selected '{0}' with {1} properties could be read.", _props, _props.Count), LogLevels.Info);
                            }
                        }
                    }
                    
                }
            }
            catch (Exception E)
            {
                // An exception from any tenant stops the whole loop, and the remaining tenants are
                // not visited.
                cLogManager.LogException(E, LogLevels.Error);
            }
            finally
            {
                if (CM != null) { cLogManager.LogMethodEnd(CM); }
            }

            // Every path through this method, including full success, returns null.
            return null;
        }

        public override async Task<bool> DoScanAsync(bool Always, bool Rescan, cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token, bool EnhancedDebug = false)
        {
            MethodBase CM = null;

            if (cLogManager.DefaultLogger.IsDebug) { CM = MethodBase.GetCurrentMethod(); cLogManager.LogMethodBegin(CM); }
            if (cPerformanceLogger.IsActive && requestInfo != null) { if (CM == null) CM = MethodBase.GetCurrentMethod(); cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created); }
            DateTime _startTime = DateTime.UtcNow;

            try
            {
                // When Always is false the stored scan schedule decides whether to scan. When it is
                // true the schedule is not consulted and a scan always starts.
                if (!Always)
                {
                    // The schedule comes from the Citrix collector's stored scan times. With no
                    // info, or no next-scan time, the method reports this and returns false
                    // without scanning.
                    cScanTimeInfo scanInfo = await Collector.CitrixCollector.GetScanTimeInfoAsync(requestInfo, LogDeep + 1, Token);
                    if (scanInfo == null)
                    {
                        Collector.DoProcessUiMessage(enumScanStatus.info, $"could not get valid scan times info for Citrix connector", LogLevels.Info);
                        return false;
                    }

                    if (!scanInfo.NextScan.HasValue)
                    {
                        Collector.DoProcessUiMessage(enumScanStatus.info, $"not valid next scan time info for Citrix connector", LogLevels.Info);
                        return false;
                    }

                    var nextScan = scanInfo.NextScan.Value;
                    // When no last scan is recorded, the earliest possible time is used, so a scan
                    // runs.
                    var lastScan = scanInfo.LastScan ?? DateTime.MinValue;
                    // A scan runs only when the last scan is earlier than the next scheduled one.
                    // For example, last 10:00 and next 11:00 means a scan runs. Last 11:00 and
                    // next 11:00 means no scan, because equal counts as done.
                    if (lastScan >= nextScan)
                    {
                        Collector.DoProcessUiMessage(enumScanStatus.info, $"currently no scan needed for Citrix connector, lastScan={scanInfo.LastScan} (UTC), nextScan={scanInfo.NextScan} (UTC)", LogLevels.Info);
                        return false;
                    }
                }

                Collector.DoProcessUiMessage(enumScanStatus.info, "", LogLevels.Info);
                // The scan itself runs only when tenants are configured. The last scan time under
                // "CitrixScan-all" is still set to now either way, so the next check sees a
                // completed scan.
                if(Collector.InfrastructureConfig.CitrixTenants!=null) await DoCitrixScanAsync(requestInfo, LogDeep + 1, Token);
                // If DoCitrixScanAsync throws, this line is never reached. The last scan time
                // stays unchanged, the method returns false, and the next check will try again.
                await Collector.SetLastScanTime("CitrixScan-all", DateTime.UtcNow, requestInfo, LogDeep + 1, Token);

                return true;
            }
            catch (Exception E)
            {
                // Logged at Error level. The method then falls through and reports false, the same
                // result as a scan that was skipped.
                cLogManager.LogException(E, LogLevels.Error);
            }
            finally
            {
                if (cPerformanceLogger.IsActive && requestInfo != null)
                { cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime); }

                if (CM != null) { cLogManager.LogMethodEnd(CM); }
            }

            return false;
        }
    }
}
