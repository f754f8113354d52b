/*
 * Collects the Citrix virtual sessions of the collector's users and turns them into search-result
 * relations. GetUserSessionsAsync walks each user's Citrix foreign ids and passes each one to
 * GetUserSessionsForSystemAsync. That method logs on to the Citrix system, lists the sessions for
 * the id and builds one relation per session. Each relation's using level starts as the session's
 * duration in seconds and is then divided by the summed duration of that id's sessions. Failures
 * are logged and give null rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Timers;

using LORDALIX.DataHistoryProvider.Base.Config;

using LORDALIX.FASD.Base;
using LORDALIX.FASD.Communication.Citrix;
using LORDALIX.DataHistoryProvider.Base.Api;
using System.Text.RegularExpressions;
using LORDALIX.Logging;
using LORDALIX.FASD.Base.ApiBase;
using System.Threading;
using LORDALIX.DataHistoryProvider.Base.Database;
using LORDALIX.DataHistoryProvider.Base.DataSources;

namespace LORDALIX.DataHistoryProvider.Base.Modules.Citrix
{
    public partial class cDataHistoryCollectorCitrix : cDataHistoryCollectorModule, ISearchResultRelationProvider
    {
        /// <summary>
        /// Sessions from every user and every Citrix id go into one list. An id whose lookup
        /// returns null adds nothing, while an exception anywhere makes the whole result null.
        /// </summary>
        public async Task<List<cF4sdApiSearchResultRelation>> GetUserSessionsAsync(System.Data.Common.DbCommand SqlCommand, DateTime age, CancellationToken Token, cF4sdDataHistoryRequestParams requestInfo)
        {
            MethodBase CM = null;
            // Method begin and end are traced only when debug logging is on, and CM being non-null
            // is what tells the finally block to log the end.
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }

            try
            {
                var ret = new List<cF4sdApiSearchResultRelation>();
                foreach (var CitrixUserId in UserIds)
                {
                    if (CitrixUserId.ForeignUserInfo != null && CitrixUserId.ForeignUserInfo.TryGetValue(enumDataHistoryOrigin.Citrix, out var CitrixUserIds))
                    {
                        foreach (var id in CitrixUserIds)
                        {
                            // Ids are queried one after another, each awaited before the next
                            // starts.
                            var userSessions = await GetUserSessionsForSystemAsync(id, age, Token, requestInfo);
                            if (userSessions != null)
                                ret.AddRange(userSessions);
                        }
                    }
                }
                return ret;
            }
            catch (Exception e)
            {
                cLogManager.LogException(e);
                return null;
            }
            finally
            {
                if (CM != null)
                    cLogManager.LogMethodEnd(CM);
            }
        }

        /// <summary>
        /// Returns null on a failed logon, an empty or null session list, or any exception.
        /// </summary>
        private async Task<List<cF4sdApiSearchResultRelation>> GetUserSessionsForSystemAsync(cDataHistoryCollector.cForeignUserInfoEntry tenat, DateTime age, CancellationToken Token, cF4sdDataHistoryRequestParams requestInfo)
        {
            try
            {
                // Logs on with the request's connection id. A result that is not a
                // cCitrixCommunicationSystem is reported the same way as a failed logon.
                var citrixSystem = DoLogonSystem(Token, requestInfo.ConnectionId) as cCitrixCommunicationSystem;
                if (citrixSystem == null)
                {
                    Collector.DoProcessUiMessage(
                        enumDataHistoryProviderUiMessageCode.logonFailed,
                        $"error: could not logon to tenat {tenat}", LogLevels.Error);
                    return null;
                }
                var result = await citrixSystem.Monitor.Request.RequestListAsync(tenat.Id, false, false);
                if (result != null && result.Count > 0)
                {
                    var ret = new List<cF4sdApiSearchResultRelation>(result.Count);
                    // Summed seconds over this id's sessions, used afterwards as the divisor for
                    // each using level.
                    double totalTime = 0;
                    foreach (var res in result)
                    {
                        DateTime endDate = DateTime.MinValue;
                        // A missing or unparsable date falls back to the current UTC time, so a
                        // session without an end date is counted as running until now.
                        if (!DateTime.TryParse(res.Result.EndDate?.ToString(), out endDate)) endDate = DateTime.UtcNow;
                        DateTime StartDate = DateTime.MinValue;
                        if (!DateTime.TryParse(res.Result.StartDate?.ToString(), out StartDate)) StartDate = DateTime.UtcNow;
                        var duration = endDate - StartDate;
                        totalTime += duration.TotalSeconds;
                        enumCitrixSessionStatus state = enumCitrixSessionStatus.Unknown;
                        // The raw state is mapped by name onto enumCitrixSessionStatus, and
                        // StatusId below keeps the raw value.
                        Enum.TryParse( res.Result.ConnectionState.ToString(), out state);

                        // Domain keeps the text before the first backslash of the machine name, so
                        // "CORP\PC01" gives "CORP".
                        var infos = new Dictionary<string, string>()
                        {
                            { "Status", state.ToString() },//"ConnectionState" as in "Active"
                            { "StatusId", res.Result.ConnectionState.ToString() },
                            { "Domain", Regex.Replace(res.Result.Machine.Name?.ToString(), @"\\.*$", "") }
                        };

                        // Name and DisplayName keep the text after the last backslash, so
                        // "CORP\PC01" gives "PC01".
                        var userSession = new cF4sdApiSearchResultRelation()
                        {
                            Type = enumF4sdSearchResultClass.VirtualSession,
                            Name = Regex.Replace(res.Result.Machine.Name.ToString(), @"^.*\\", ""), // computer name (used on terminal server)
                            DisplayName = Regex.Replace(res.Result.Machine.Name.ToString(), @"^.*\\", ""),
                            id = res.Result.SessionKey,
                            LastUsed = endDate,
                            Status = enumF4sdSearchResultStatus.Active,
                            Infos = infos, // detailed Information for Filter
                            UsingLevel = (duration.TotalSeconds == 0) ? 1 : duration.TotalSeconds,
                            Identities = new cF4sdIdentityList()
                            {
                                new cF4sdIdentityEntry()
                                {
                                    // Picks the first user whose Citrix ids contain this entry,
                                    // falling back to the first user. With no users, First throws
                                    // and the catch below returns null.
                                    Class = enumFasdInformationClass.User,
                                    Id = (UserIds.FirstOrDefault(u => u.ForeignUserInfo != null && u.ForeignUserInfo.TryGetValue(enumDataHistoryOrigin.Citrix, out var uIds) && uIds.Contains(tenat)) ?? UserIds.First()).Id
                                },
                                new cF4sdIdentityEntry()
                                {
                                    Class = enumFasdInformationClass.VirtualSession,
                                    Id = res.Result.SessionKey
                                }
                            }
                        };
                        ret.Add(userSession);
                    }

                    if (ret != null && ret.Count > 0)
                    {
                        foreach (var userSession in ret)
                        {
                            // For example, sessions of 600 s and 1800 s give totalTime 2400, so
                            // their levels become 0.25 and 0.75.
                            userSession.UsingLevel /= totalTime;
                        }
                    }
                    return ret;
                }

                return null;
            }
            catch (Exception ex)
            {
                // The exception is only logged, so the caller skips this id and goes on with the
                // next.
                cLogManager.LogException(ex);
            }

            return null;
        }
    }
}
