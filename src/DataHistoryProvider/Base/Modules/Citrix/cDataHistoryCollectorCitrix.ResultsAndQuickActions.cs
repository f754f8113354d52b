/*
 * Answers virtual-session queries for the Citrix collector and runs its session quick actions.
 * Both table methods first find the virtual session id and the user's citrixTenantId in the
 * identities and return null if either is missing. They then start one background task per
 * requested table, await them all, merge the non-null lists, and return null when nothing came
 * back. Any exception is logged and also ends in null, while a finally block closes the debug and
 * performance logging on every exit path. The quick actions resolve connector ids through
 * Collector, build a URL from the session id, get the communication object for the user's tenant
 * and send a POST to its CVAD request endpoint.
 */
using LORDALIX.DataHistoryProvider.Base.Modules.Citrix;
using LORDALIX.FASD.Base;
using static LORDALIX.FASD.Base.cF4SDHealthCardRawData;
using LORDALIX.FASD.Communication;
using LORDALIX.FASD.Communication.Citrix;
using LORDALIX.HTTP;
using LORDALIX.Logging;
using LORDALIX.MultiLanguage;
using SysaRo.DataSources;
using MaterialIcons;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using static LORDALIX.Logging.cPerformanceLogger;
using static System.Net.WebRequestMethods;

namespace LORDALIX.DataHistoryProvider.Base.Modules.Citrix
{
    public partial class cDataHistoryCollectorCitrix : cDataHistoryCollectorModule, SysaRo.DataSources.ISearchResultRelationProvider
    {
        /// <summary>
        /// Builds the detail (time-series) tables for one virtual session. One fetch runs for each
        /// known detail table name found in Tables, and names not matched here are ignored. For
        /// example, a request naming only the Fps and WanLatency tables starts two tasks, and their
        /// lists are joined into one result.
        /// </summary>
        public override async Task<List<cHealthCardDetailsTable>> GetDetailsTableResultsVirtualAsync(List<cDataHistoryConfigTable> Tables, Dictionary<enumFasdInformationClass, cF4sdConnectorIds> Identities, DateTime RefTime, int MaxAge, CancellationToken Token, cF4sdWebRequestInfo requestInfo, int LogDeep)
        {
            // CM is only filled when a debug logger or the performance logger needs it, so the
            // reflection lookup is skipped otherwise.
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodInfo.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }


            if (cPerformanceLogger.IsActive && requestInfo != null)
            {
                // Performance logging can be active without debug logging, so the method info may
                // still be missing at this point.
                if (CM == null) { CM = System.Reflection.MethodInfo.GetCurrentMethod(); }
                cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created);
            }
            // Taken after the start log, and passed to LogPerformanceEnd in the finally block to
            // measure the elapsed time.
            DateTime _startTime = DateTime.UtcNow;

            try
            {
                // Each flag tests for an exact, case-sensitive match on a table name, so a
                // requested name with different casing starts no fetch.
                bool bIcaRttMSDetailExists = Tables.Exists(t => t.Name == cTablenames.c_cHealthCardDetailsTable_SessionDurationTimeInMilliseconds);
                bool bIcaLatencyDetailExists = Tables.Exists(t => t.Name == cTablenames.c_cHealthCardDetailsTable_ICALatencyValue);
                bool bClientL7LatencyDetailExists = Tables.Exists(t => t.Name == cTablenames.c_cHealthCardDetailsTable_ICAClientLatencyValue);
                bool bServerL7LatencyDetailExists = Tables.Exists(t => t.Name == cTablenames.c_cHealthCardDetailsTable_ICAServerLatencyValue);

                bool bInputBandwidthUsedDetailExists = Tables.Exists(t => t.Name == cTablenames.c_cHealthCardDetailsTable_InputBandwidthUsedValue);
                bool bOutputBandwidthUsedDetailExists = Tables.Exists(t => t.Name == cTablenames.c_cHealthCardDetailsTable_OutputBandwidthUsedValue);
                bool bOutputBandwidthAvailableDetailExists = Tables.Exists(t => t.Name == cTablenames.c_cHealthCardDetailsTable_OutputBandwidthAvailableValue);
                bool bFpsDetailExists = Tables.Exists(t => t.Name == cTablenames.c_cHealthCardDetailsTable_Fps);
                bool bInputFpsDetailExists = Tables.Exists(t => t.Name == cTablenames.c_cHealthCardDetailsTable_InputFps);
                bool bOutputFpsDetailExists = Tables.Exists(t => t.Name == cTablenames.c_cHealthCardDetailsTable_OutputFps);

                bool bWanLatencyDetailExists = Tables.Exists(t => t.Name == cTablenames.c_cHealthCardDetailsTable_WanLatency);
                bool bDcLatencyDetailExists = Tables.Exists(t => t.Name == cTablenames.c_cHealthCardDetailsTable_DcLatency);

                // The empty branch is the success path: work goes on only when a VirtualSession
                // entry exists and its Id is set; otherwise the method returns null without
                // calling Citrix.
                if (Identities.TryGetValue(enumFasdInformationClass.VirtualSession, out cF4sdConnectorIds session) && session?.Id != null)
                {
                }
                else
                {
                    return null;
                }

                // The tenant id chooses which Citrix connection every fetch below uses, so without
                // it no query can be made.
                if (Identities.TryGetValue(enumFasdInformationClass.User, out cF4sdConnectorIds userIds) && userIds?.citrixTenantId != null)
                {
                }
                else { return null; }

                // The capacity is only a starting size; up to twelve tasks can be added below.
                List<Task<List<cHealthCardDetailsTable>>> listTasks = new List<Task<List<cHealthCardDetailsTable>>>(2);

                // Each fetch gets LogDeep + 1 so its log entries nest under this call. The lambdas
                // capture session and userIds, which were checked for null above.
                if (bIcaRttMSDetailExists)
                    listTasks.Add(Task.Run(async () => { return await GetSessionMetricsDetailsIcaRttMSAsync(session.Id, userIds.citrixTenantId, requestInfo, MaxAge, RefTime, LogDeep + 1, Token); }));
                if (bIcaLatencyDetailExists)
                    listTasks.Add(Task.Run(async () => { return await GetSessionMetricsDetailsIcaLatencyAsync(session.Id, userIds.citrixTenantId, requestInfo, MaxAge, RefTime, LogDeep + 1, Token); }));
                if (bClientL7LatencyDetailExists)
                    listTasks.Add(Task.Run(async () => { return await GetSessionMetricsDetailsClientL7LatencyAsync(session.Id, userIds.citrixTenantId, requestInfo, MaxAge, RefTime, LogDeep + 1, Token); }));
                if (bServerL7LatencyDetailExists)
                    listTasks.Add(Task.Run(async () => { return await GetSessionMetricsDetailsServerL7LatencyAsync(session.Id, userIds.citrixTenantId, requestInfo, MaxAge, RefTime, LogDeep + 1, Token); }));
                if (bInputBandwidthUsedDetailExists)
                    listTasks.Add(Task.Run(async () => { return await GetSessionMetricsDetailsInputBandwidthUsedAsync(session.Id, userIds.citrixTenantId, requestInfo, MaxAge, RefTime, LogDeep + 1, Token); }));
                if (bOutputBandwidthUsedDetailExists)
                    listTasks.Add(Task.Run(async () => { return await GetSessionMetricsDetailsOutputBandwidthUsedAsync(session.Id, userIds.citrixTenantId, requestInfo, MaxAge, RefTime, LogDeep + 1, Token); }));
                if (bOutputBandwidthAvailableDetailExists)
                    listTasks.Add(Task.Run(async () => { return await GetSessionMetricsDetailsOutputBandwidthAvailableAsync(session.Id, userIds.citrixTenantId, requestInfo, MaxAge, RefTime, LogDeep + 1, Token); }));
                if (bFpsDetailExists)
                    listTasks.Add(Task.Run(async () => { return await GetSessionMetricsDetailsFpsAsync(session.Id, userIds.citrixTenantId, requestInfo, MaxAge, RefTime, LogDeep + 1, Token); }));
                if (bInputFpsDetailExists)
                    listTasks.Add(Task.Run(async () => { return await GetSessionMetricsDetailsInputFpsAsync(session.Id, userIds.citrixTenantId, requestInfo, MaxAge, RefTime, LogDeep + 1, Token); }));
                if (bOutputFpsDetailExists)
                    listTasks.Add(Task.Run(async () => { return await GetSessionMetricsDetailsOutputFpsAsync(session.Id, userIds.citrixTenantId, requestInfo, MaxAge, RefTime, LogDeep + 1, Token); }));
                if (bWanLatencyDetailExists)
                    listTasks.Add(Task.Run(async () => { return await GetSessionMetricsDetailsWanLatencyAsync(session.Id, userIds.citrixTenantId, requestInfo, MaxAge, RefTime, LogDeep + 1, Token); }));
                if (bDcLatencyDetailExists)
                    listTasks.Add(Task.Run(async () => { return await GetSessionMetricsDetailsDcLatencyAsync(session.Id, userIds.citrixTenantId, requestInfo, MaxAge, RefTime, LogDeep + 1, Token); }));


                // If any fetch throws, awaiting WhenAll rethrows, and the catch below turns the
                // whole call into null, including data from fetches that succeeded.
                List<cHealthCardDetailsTable>[] arrRes = await Task.WhenAll(listTasks.ToArray());

                List<cHealthCardDetailsTable> retVal = new List<cHealthCardDetailsTable>();

                // A fetch that returns null adds nothing; the other lists are appended in the
                // order their tasks were added.
                foreach (List<cHealthCardDetailsTable> Entry in arrRes)
                    if (Entry != null) retVal.AddRange(Entry);

                // An empty result is reported as null, the same as missing identities, so callers
                // only need to test for null.
                if (retVal.Count == 0) return null;

                return retVal;
            }
            catch (Exception E)
            {
                // The exception is logged and not rethrown; control continues to the final return
                // null.
                cLogManager.LogException(E);
            }
            finally
            {
                // Runs on every exit, including the early null returns, so each logged start has a
                // matching end.
                if (cPerformanceLogger.IsActive && requestInfo != null)
                {
                    cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime);
                }

                if (CM != null) cLogManager.LogMethodEnd(CM);
            }
            return null;

        }

        /// <summary>
        /// These entries contain spaces; QuickActionRun accepts the same words with or without
        /// spaces.
        /// </summary>
        public override async Task<List<string>> GetQuickActionList()
        {
            List<string> quickactions = new List<string>() {
                "Session Logoff",
                "Session Hidden",
                "Send Message to Session"
                };

            // Wraps the fixed list in a completed task, since nothing here is asynchronous.
            return await Task.FromResult(quickactions);
        }

        /// <summary>
        /// Sends an action name to the matching session operation. The match is an exact,
        /// case-sensitive switch, so "session logoff" matches nothing and the method returns null.
        /// Each action is passed CancellationToken.None instead of Token.
        /// </summary>
        public async Task<object> QuickActionRun(
            cF4SDServerQuickActionParameters jsonRequest,
            cF4sdWebRequestInfo requestInfo,
            CancellationToken Token)
        {
            object result = null;
            // Each action accepts two spellings, with and without spaces, which both lead to the
            // same call.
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

        /// <summary>
        /// Logs off the virtual session named by the identities. Returns the JSON object from the
        /// Citrix reply, or null when ids, the connection or the reply are missing.
        /// </summary>
        public async Task<object> SessionLogoff(List<cF4sdIdentityEntry> Identities,
            cF4sdWebRequestInfo requestInfo,
            CancellationToken Token)
        {
            // The raw identity entries are turned into connector ids by the collector, because the
            // caller sends only the identity list.
            Dictionary<enumFasdInformationClass, cF4sdConnectorIds> Ids = await Collector.getConntectorIds(Identities, Token, requestInfo);

            if (Ids.TryGetValue(enumFasdInformationClass.VirtualSession, out cF4sdConnectorIds session) && session?.Id != null)
            {
            }
            else
            {
                return null;
            }

            if (Ids.TryGetValue(enumFasdInformationClass.User, out cF4sdConnectorIds userIds) && userIds?.citrixTenantId != null)
            {
            }
            else { return null; }

            // The session id is put into the logoff URL template through string.Format.
            string strUrl = string.Format(constCitrixSessionLogoff, session?.Id);

            // Looks up the communication object for the user's tenant; without one no request can
            // be sent.
            cCitrixCommunicationSystem citrixCommunication = await GetCitrixCommunicationForSystemAsync(userIds?.citrixTenantId);
            if (citrixCommunication == null)
            {
                return null;
            }

            // A POST with no body; the session id in the URL is the only input.
            cCitrixApiResultBase Result = await citrixCommunication.CVAD.Request.RequestAsync(strUrl, eHttpMethod.post);

            if (Result != null)
            {
                // A reply that is not a JSON object becomes null here, so the caller gets null
                // even though the request returned.
                JObject ResultJson = Result.Result as JObject;
                if (ResultJson != null)
                {
                    // Level 3 UI message; it includes the whole reply JSON text as well as its
                    // property count.
                    Collector.DoProcessUiMessage(3, $"  properties of selected '{ResultJson}' with {ResultJson.Count} properties could be read.", LogLevels.Info);
                }
                return ResultJson;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Hides the virtual session. Identical to SessionLogoff except for the URL template, so
        /// any change to the shared steps should be made in both methods.
        /// </summary>
        public async Task<object> SessionHidden(List<cF4sdIdentityEntry> Identities,
                cF4sdWebRequestInfo requestInfo,
                CancellationToken Token)
        {
            // Connector ids are looked up again for each action, with no reuse between calls.
            Dictionary<enumFasdInformationClass, cF4sdConnectorIds> Ids = await Collector.getConntectorIds(Identities, Token, requestInfo);

            if (Ids.TryGetValue(enumFasdInformationClass.VirtualSession, out cF4sdConnectorIds session) && session?.Id != null)
            {
            }
            else
            {
                return null;
            }

            if (Ids.TryGetValue(enumFasdInformationClass.User, out cF4sdConnectorIds userIds) && userIds?.citrixTenantId != null)
            {
            }
            else { return null; }

            // Uses the hide template; the rest of the request flow matches the logoff path.
            string strUrl = string.Format(constCitrixSessionHide, session?.Id);

            cCitrixCommunicationSystem citrixCommunication = await GetCitrixCommunicationForSystemAsync(userIds?.citrixTenantId);
            if (citrixCommunication == null)
            {
                return null;
            }

            // A POST with no body, as for logoff.
            cCitrixApiResultBase Result = await citrixCommunication.CVAD.Request.RequestAsync(strUrl, eHttpMethod.post);

            if (Result != null)
            {
                // As in SessionLogoff, a non-object reply gives null.
                JObject ResultJson = Result.Result as JObject;
                if (ResultJson != null)
                {
                    Collector.DoProcessUiMessage(3, $"  properties of selected '{ResultJson}' with {ResultJson.Count} properties could be read.", LogLevels.Info);
                }

                return ResultJson;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Sends a fixed message to the virtual session. Unlike the other two actions, it returns
        /// the reply's Context instead of its JSON object.
        /// </summary>
        public async Task<object> SendMessageToSession(List<cF4sdIdentityEntry> Identities,
                        cF4sdWebRequestInfo requestInfo,
                        CancellationToken Token)
        {
            Dictionary<enumFasdInformationClass, cF4sdConnectorIds> Ids = await Collector.getConntectorIds(Identities, Token, requestInfo);

            if (Ids.TryGetValue(enumFasdInformationClass.VirtualSession, out cF4sdConnectorIds session) && session?.Id != null)
            {
            }
            else
            {
                return null;
            }

            if (Ids.TryGetValue(enumFasdInformationClass.User, out cF4sdConnectorIds userIds) && userIds?.citrixTenantId != null)
            {
            }
            else { return null; }

            // The session id fills the send-message URL template.
            string strUrl = string.Format(constCitrixSessionSendMessage, session?.Id);

            cCitrixCommunicationSystem citrixCommunication = await GetCitrixCommunicationForSystemAsync(userIds?.citrixTenantId);
            if (citrixCommunication == null)
            {
                return null;
            }

            // The message always uses the Critical style, and its title and text come from the
            // logoff language entries, so the text is the same for every call.
            SessionMessage message = new SessionMessage()
            {
                Style = enumMessageSytle.Critical.ToString(),
                Title = cMultiLanguageSupport.GetItem("Quickaction.Title.LogOff"),
                Text = cMultiLanguageSupport.GetItem("Quickaction.Text.LogOff")
            };

            // This is the only action here that sends a request body: the message object above.
            cCitrixApiResultBase Result = await citrixCommunication.CVAD.Request.RequestAsync(strUrl, eHttpMethod.post, message);

            if (Result != null)
            {
                // The pattern test only affects logging; the return value below does not depend on
                // whether Result.Result is a JObject.
                if (Result.Result is JObject ResultJson)
                {
                    Collector.DoProcessUiMessage(3, $"  properties of selected '{ResultJson}' with {ResultJson.Count} properties could be read.", LogLevels.Info);
                }

                return Result.Context;
            }
            else
            {
                return null;
            }
        }


        /// <summary>
        /// Builds the summary tables for one virtual session. Only tables whose parent cluster
        /// comes from Citrix count, and each matching known name starts one fetch. For example, a
        /// request for the session and machine tables runs two tasks in parallel, and their rows
        /// are merged into one list.
        /// </summary>
        public override async Task<List<cHealthCardTable>> GetTableResultsVirtualAsync(List<cDataHistoryConfigTable> Tables,
            Dictionary<enumFasdInformationClass, cF4sdConnectorIds> Identities,
            DateTime RefTime,
            int MaxAge,
            bool instantly,
            Guid? CacheId,
            CancellationToken Token,
            cF4sdWebRequestInfo requestInfo,
            int LogDeep)
        {
            // CM is only filled when a debug logger or the performance logger needs it.
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodInfo.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }


            if (cPerformanceLogger.IsActive && requestInfo != null)
            {
                // Fills the method info when performance logging is on but debug logging is off.
                if (CM == null) { CM = System.Reflection.MethodInfo.GetCurrentMethod(); }
                cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created);
            }
            DateTime _startTime = DateTime.UtcNow;
            try
            {
                // Success path is the empty branch; without a session Id the method returns null
                // before any request.
                if (Identities.TryGetValue(enumFasdInformationClass.VirtualSession, out cF4sdConnectorIds session) && session?.Id != null)
                {
                }
                else
                {
                    return null;
                }

                // The tenant id chooses the Citrix connection, so without it the method returns
                // null.
                if (Identities.TryGetValue(enumFasdInformationClass.User, out cF4sdConnectorIds userIds) && userIds?.citrixTenantId != null)
                {
                }
                else { return null; }

                // Tables that are null, have no ParentCluster, or come from another origin are
                // left out by the null-conditional test. Duplicate names collapse, and matching is
                // ordinal and case-sensitive.
                HashSet<string> citrixTableNames = new HashSet<string>(
                Tables
                    .Where(t => t?.ParentCluster?.Origin == enumDataHistoryOrigin.Citrix)
                    .Select(t => t.Name),
                StringComparer.Ordinal);

                bool _userExists = citrixTableNames.Contains(constTableNameSessionUser);
                bool _sessionExists = citrixTableNames.Contains(constTableNameSession);
                bool _machineExists = citrixTableNames.Contains(constTableNameSessionMachine);
                bool _connectionExists = citrixTableNames.Contains(constTableNameSessionConnection);
                bool _currentConnectionExists = citrixTableNames.Contains(constTableNameSessionCurrentConnection);
                bool _sessionMetricsExists = citrixTableNames.Contains(constTableNameSessionMetrics);

                List<cHealthCardTable> retVal = new List<cHealthCardTable>();

                // The capacity is only a starting size; up to seven tasks may be added.
                List<Task<List<cHealthCardTable>>> listTasks = new List<Task<List<cHealthCardTable>>>(2);
                if (_sessionExists)
                    listTasks.Add(Task.Run(() => GetSessionAsync(session.Id, userIds.citrixTenantId, requestInfo, LogDeep + 1, Token)));
                if (_sessionMetricsExists)
                {
                    // Session metrics is the only session-id fetch that also gets MaxAge, which
                    // limits how far back it reads.
                    listTasks.Add(Task.Run(() => GetSessionMetricsAsync(session.Id, userIds.citrixTenantId, requestInfo, MaxAge, LogDeep + 1, Token)));
                }
                if (_machineExists)
                    listTasks.Add(Task.Run(() => GetSessionMachineAsync(session.Id, userIds.citrixTenantId, requestInfo, LogDeep + 1, Token)));
                if (_connectionExists)
                    listTasks.Add(Task.Run(() => GetSessionConnectionsAsync(session.Id, userIds.citrixTenantId, requestInfo, LogDeep + 1, Token)));
                if (_currentConnectionExists)
                    listTasks.Add(Task.Run(() => GetSessionCurrentConnectionAsync(session.Id, userIds.citrixTenantId, requestInfo, LogDeep + 1, Token)));
                if (_userExists)
                    listTasks.Add(Task.Run(() => GetSessionUserAsync(session.Id, userIds.citrixTenantId, requestInfo, LogDeep + 1, Token)));
                // The state-metrics fetch gets the whole user connector ids instead of the session
                // id, so it relies on the user entry rather than the session.
                if (citrixTableNames.Contains(constTableNameSessionStateMetrics))
                    listTasks.Add(Task.Run(() => GetSessionStateMetricsAsync(userIds, userIds.citrixTenantId, requestInfo, MaxAge, LogDeep + 1, Token)));

                // A failure in any task rethrows here, and the catch below turns the whole result
                // into null.
                List<cHealthCardTable>[] arrRes = await Task.WhenAll(listTasks.ToArray());

                // Null lists from fetches are skipped; the rest are appended in task order.
                foreach (List<cHealthCardTable> Entry in arrRes)
                    if (Entry != null) retVal.AddRange(Entry);

                // An empty merge is reported as null, matching the other failure paths.
                if (retVal.Count == 0) return null;

                return retVal;
            }
            catch (Exception E)
            {
                // Logged and swallowed; execution falls through to the final return null.
                cLogManager.LogException(E);
            }
            finally
            {
                // Runs on every exit path, including the early returns above.
                if (cPerformanceLogger.IsActive && requestInfo != null)
                {
                    cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime);
                }

                if (CM != null) cLogManager.LogMethodEnd(CM);
            }
            return null;

        }
    }
}
