/*
 * Talks to the remote ticket web API on behalf of the data history collector. A connection check
 * runs under a semaphore: it logs on again when needed, probes an is-alive URL, records the result
 * in IsOnline, and only then refreshes global server settings under a second semaphore. Ticket
 * lookups fetch ticket summaries for several user SIDs at once, merge them by ticket name and turn
 * them into search result relations. Ticket overview counts come per role from a POST call, and
 * per-user role lists and counts are kept in expiring in-memory caches that share one lock.
 * Helpers turn the configured activity queues into URL-encoded filter fragments for both the GET
 * and the POST requests.
 */
using LORDALIX.Matrix42.WebClient;
using LORDALIX.Logging;
using SysaRo.DataSources;
using LORDALIX.FASD.Base;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Reflection;
using System.Text;
using System.Security.Principal;
using Newtonsoft.Json;
using System.Web;
using System.Diagnostics;
using Newtonsoft.Json.Linq;

namespace LORDALIX.DataHistoryProvider
{
    public partial class cDataHistoryCollectorM42Wpm : cDataHistoryCollectorModule, ISearchResultRelationProvider
    {
        /// <summary>
        /// Returns the new IsOnline value, or false when an exception escapes, for example when the
        /// semaphore wait is cancelled. The first WaitAsync sits outside the inner try, so a
        /// cancelled wait throws to the outer catch and never releases a semaphore it did not take.
        /// </summary>
        public async Task<bool> ValidateConnectionAsync(bool forceLogon, CancellationToken Token)
        {
            // CM is only set when debug logging is on, so the begin and end log entries always
            // come in pairs.
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodInfo.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            try
            {

                // only one instance
                await _OnlineCheckCriticalSection.Semaphore.WaitAsync(Token);
                try
                {

                    Boolean CheckResult = true;
                    // A logon is tried when the collector is offline or the caller forces it, and
                    // CheckLogonAsync is then always called with forceLogon true; if it fails, the
                    // is-alive probe is skipped and IsOnline becomes false.
                    if (!IsOnline | forceLogon)
                        CheckResult = await CheckLogonAsync(forceLogon: true, Token);
                    if (CheckResult)
                    {
                        // The probe uses the shared WebClient rather than a per-request client, so
                        // it checks the service's own logon, not a caller's.
                        HttpResponseMessage resWeb = await WebClient.HttpEnh.GetAsync($"{constUrlIsAlive}", Token);
                        // A null response counts as unreachable, the same as a non-success status
                        // code.
                        CheckResult = resWeb != null && resWeb.IsSuccessStatusCode;
                        // UI messages are only sent for forced checks, so repeated background
                        // checks do not flood the UI.
                        if (forceLogon)
                        {
                            if (CheckResult)
                                Collector.DoProcessUiMessage(0, $"...F4SD web api 'is alive' is reachable.", LogLevels.Info);
                            else
                                Collector.DoProcessUiMessage(0, $"Error: F4SD web api 'is alive' is not reachable. Maybe F4SD support is not installed or wrong version.", LogLevels.Error);
                        }
                    }
                    // If an exception was thrown above, this line is skipped and IsOnline keeps
                    // its previous value.
                    IsOnline = CheckResult;

                    // Restarts the timer countdown after every check: the next tick comes 30
                    // seconds from now, then every 60 seconds.
                    if (onlineTimer != null) onlineTimer.Change(30000, 60000);
                }
                catch (Exception E)
                {
                    cLogManager.LogException(E);
                }
                finally
                {
                    // Released in finally so that a failed probe or logon does not block every
                    // later connection check.
                    _OnlineCheckCriticalSection.Semaphore.Release();
                }

                // Refresh global server settings after a successful connection check.
                if (IsOnline)
                {
                    // The settings lock is only taken after the online-check lock has been
                    // released, so the two semaphores are never held at the same time.
                    await _GlobalSettingsQueryCriticalSection.Semaphore.WaitAsync(Token);
                    try
                    {
                        await CheckAndRefreshGlobalServerSettingsAsync(Token);
                    }
                    catch (Exception E)
                    {
                        cLogManager.LogException(E);
                    }
                    finally
                    {
                        _GlobalSettingsQueryCriticalSection.Semaphore.Release();
                    }
                }

                // Reads the property again instead of using the local check result.
                return this.IsOnline;
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }
            finally
            {
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }
            return false;
        }

        /// <summary>
        /// Maps the numeric ticket status to the shared enum: 200 to New, 201 and 202 to
        /// InProgress, 203 to OnHold, 204 to Closed; any other value, such as 205, falls through to
        /// Unknown.
        /// </summary>
        private enumTicketStatus ConvertM42TicketCode(int M42TicketStatus)
        {
            try
            {
                switch (M42TicketStatus)
                {
                    case 200: // Open
                        return enumTicketStatus.New;
                    case 201: //Assigned
                    case 202: // Ticket in Process			
                        return enumTicketStatus.InProgress;
                    case 203: // Waiting
                        return enumTicketStatus.OnHold;
                    case 204: // Completed
                        return enumTicketStatus.Closed;
                }
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }
            return enumTicketStatus.Unknown;
        }


        /// <summary>
        /// Returns null when offline, on a non-success response, on an empty body, or when the list
        /// is empty, so callers must treat null as "no tickets". Each entry that is returned is
        /// stamped with the caller's UserId.Id, so that tickets merged from several accounts can
        /// still be traced back to the user.
        /// </summary>
        public async Task<List<cF4SDTicketSummary>> GetTicketsFromSid(cF4sdConnectorIds UserId, CancellationToken Token, cF4sdWebRequestInfo requestInfo)
        {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodInfo.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            try
            {
                if (!await CheckOnline()) return null;

                // The SID arrives as a byte array and is turned into its string form, which the
                // URL template expects.
                string strSid = cDataHistoryCollectorActiveDirectory.GetSidFromByteArray(UserId.sid, "sid", UserId.name);
                int queueOption = (int)Collector.InfrastructureConfig.M42Wpm.ActivityQueueFilterOption;
                // The URL template takes the SID, the closed-ticket history setting and the queue
                // option, in that order.
                string strUrl = string.Format(constUrlGetTickets, strSid, Collector.InfrastructureConfig.M42Wpm.ClosedTicketHistory, queueOption);
                // The queues parameter is only added when queue filtering is switched on and at
                // least one usable queue is configured.
                if (queueOption != 0)
                {
                    string encodedQueues = GetEncodedActivityQueues();
                    if (!string.IsNullOrWhiteSpace(encodedQueues))
                        strUrl += string.Format(constUrlGetTicketsQueuesParam, encodedQueues);
                }
                cM42WebClient _wc = await GetWebClient(requestInfo, Token);
                HttpResponseMessage res = await _wc.HttpEnh.GetAsync(strUrl);
                if (res.IsSuccessStatusCode)
                {
                    string strJson = await res.Content.ReadAsStringAsync();
                    if (!String.IsNullOrEmpty(strJson))
                    {
                        List<cF4SDTicketSummary> ticketInfoList = JsonConvert.DeserializeObject<List<cF4SDTicketSummary>>(strJson);
                        // The negated null-conditional test catches both a null result and an
                        // empty list.
                        if (!(ticketInfoList?.Count > 0)) return null;

                        foreach (var Entry in ticketInfoList)
                            Entry.UserId = UserId.Id;

                        return ticketInfoList;
                    }
                }
                // Reached only for a non-success status or an empty body; an empty ticket list
                // returns earlier without starting a validation.
                StartOnlineValidation();

            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }
            finally
            {
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }
            return null;
        }

        /// <summary>
        /// Fetches tickets for every given account at once and merges them by ticket name. For
        /// example, if a secondary account lists ticket T1 first and the primary account lists it
        /// later, the primary entry replaces it; if the primary comes first, the secondary copy is
        /// skipped because the key already exists. Returns null when nothing was found or an
        /// exception was caught.
        /// </summary>
        public async Task<List<cF4sdApiSearchResultRelation>> getTicketUsage(
            IEnumerable<cF4sdConnectorIds> lstTicketIds,
            CancellationToken Token,
            cF4sdWebRequestInfo requestInfo,
            int LogDeep)
        {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodInfo.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }

            // Performance tracking
            if (cPerformanceLogger.IsActive && requestInfo != null)
            {
                if (CM == null)
                    CM = MethodInfo.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created);
            }
            // The start time is taken before the settings lookup, so the logged duration includes
            // it.
            var _startTime = DateTime.UtcNow;

            // This flag controls how ConvertActivityToTicketType maps activity types to ticket
            // types for every entry below.
            bool _ticketAndServiceRequestEnabled = await GetSettingTicketAndServiceRequestEnabledAsync(Token);

            try
            {
                var lstTasks = new List<Task<List<cF4SDTicketSummary>>>();

                // All requests start before any is awaited, and each GetTicketsFromSid catches its
                // own exceptions and returns null, so one failing account does not fail the whole
                // batch.
                foreach (cF4sdConnectorIds Entry in lstTicketIds)
                    lstTasks.Add(GetTicketsFromSid(Entry, Token, requestInfo));
                List<cF4SDTicketSummary>[] result = await Task.WhenAll(lstTasks);
                if (null == result) return null;

                Dictionary<string, cF4SDTicketSummary> retVal = new Dictionary<string, cF4SDTicketSummary>();

                foreach (List<cF4SDTicketSummary> Entry in result)
                {
                    // Null lists come from accounts with no tickets or a failed request and are
                    // skipped.
                    if (Entry != null)
                    {
                        foreach (cF4SDTicketSummary Entry2 in Entry)
                        {
                            if (Entry2.IsPrimaryAccount)
                                retVal[Entry2.Name] = Entry2;
                            else if (!retVal.ContainsKey(Entry2.Name))
                                retVal.Add(Entry2.Name, Entry2);
                        }
                    }
                }
                // When no account returned tickets, control falls through to the final return null
                // rather than returning an empty list.
                if (retVal.Count > 0)
                {
                    var ticketResult = new List<cF4sdApiSearchResultRelation>(retVal.Count);
                    foreach (cF4SDTicketSummary Entry in retVal.Values)
                    {
                        // Determine ticket type from ActivityType
                        enumTicketType TicketType = ConvertActivityToTicketType(activityName: Entry.ActivityType, ticketAndServiceRequestEnabled: _ticketAndServiceRequestEnabled);

                        // Build deep link to ticket
                        string DeepLink = BuildTicketDeepLink(Entry.TicketObjectId, Entry.ActivityType);

                        // StatusId holds the enum name from ConvertM42TicketCode, not the raw
                        // number: 202 becomes "InProgress". Status keeps the server's own text.
                        Dictionary<string, string> Infos = new Dictionary<string, string> {
                                        { "Summary", Entry.Summary },
                                        { "TicketType", TicketType.ToString() },
                                        { "ActivityType", Entry.ActivityType },
                                        { "Status", Entry.Status },
                                        { "StatusId", ConvertM42TicketCode(Entry.StatusId).ToString() },
                                        { "Asset", Entry.AssetName },
                                        { "ServiceName", Entry.ServiceName },
                                        { "ServiceId", Entry.ServiceId.ToString() },
                                        { "AssetType", Entry.AssetCIName },
                                        { "TicketLink", DeepLink }
                                    };
                        // Each relation carries two identities, the owning user and the ticket
                        // object, so it can be resolved from either side.
                        var ticketInfo = new cF4sdApiSearchResultRelation()
                        {
                            Type = enumF4sdSearchResultClass.Ticket,
                            Name = Entry.Name,
                            DisplayName = Entry.Name,
                            id = Entry.TicketObjectId,
                            Status = enumF4sdSearchResultStatus.Active,
                            Infos = Infos,
                            Identities = new cF4sdIdentityList
                            {
                                new cF4sdIdentityEntry { Class = enumFasdInformationClass.User, Id = Entry.UserId },
                                new cF4sdIdentityEntry { Class = enumFasdInformationClass.Ticket, Id = Entry.TicketObjectId }
                            }
                        };
                        ticketResult.Add(ticketInfo);
                    }

                    return ticketResult;
                }
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }
            finally
            {
                // Performance end logging is in finally, so it also runs for the null and
                // exception paths.
                if (cPerformanceLogger.IsActive && requestInfo != null)
                {
                    cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime);
                }
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }
            return null;
        }

        #region TicketOverviewCounts

        /// <summary>
        /// Gets cache duration for ticket overview counts based on scope role/personal.
        /// </summary>
        /// <param name="useRoleScope">When true role cache, otherwise personal cache.</param>
        /// <returns>Cache time span (minimum 1 minute).</returns>
        private TimeSpan GetTicketOverviewCacheDuration(bool useRoleScope)
        {
            // A missing configuration or missing value falls back to 5 minutes for role scope and
            // 10 for personal scope; a configured 0 or a negative value becomes 1 minute.
            var ticketConfig = Collector?.GetGlobalConfig()?.TicketConfiguration;
            int configuredMinutes = useRoleScope
                ? ticketConfig?.OverviewPollingRole ?? 5
                : ticketConfig?.OverviewPollingPersonal ?? 10;
            if (configuredMinutes < 1) configuredMinutes = 1;
            return TimeSpan.FromMinutes(configuredMinutes);
        }

        /// <summary>
        /// Tries to get cached personal ticket overview counts by user SID.
        /// </summary>
        /// <param name="sid">User SID key.</param>
        /// <param name="now">Current UTC time.</param>
        /// <param name="counts">Cached counts output.</param>
        /// <returns>True when a valid cache entry exists.</returns>
        private bool TryGetTicketOverviewPersonalCache(string sid, DateTime now, out Dictionary<string, int> counts)
        {
            // Returns a copy of the cached counts, so callers cannot change the cache. An expired
            // entry is removed while it is read, and an entry that expires exactly at now already
            // counts as expired because the comparison is strict.
            counts = null;
            if (string.IsNullOrWhiteSpace(sid)) return false;

            lock (_ticketOverviewCacheLock)
            {
                if (_ticketOverviewPersonalCache.TryGetValue(sid, out var entry))
                {
                    if (entry.ExpiresAtUtc > now)
                    {
                        counts = new Dictionary<string, int>(entry.Counts, StringComparer.OrdinalIgnoreCase);
                        return true;
                    }
                    _ticketOverviewPersonalCache.Remove(sid);
                }
            }
            return false;
        }

        /// <summary>
        /// Tries to get cached role ticket overview counts by role ID.
        /// </summary>
        /// <param name="roleId">Role GUID key.</param>
        /// <param name="now">Current UTC time.</param>
        /// <param name="counts">Cached counts output.</param>
        /// <returns>True when a valid cache entry exists.</returns>
        private bool TryGetTicketOverviewRoleCache(Guid roleId, DateTime now, out Dictionary<string, int> counts)
        {
            counts = null;
            // Guid.Empty is rejected here just as the setter rejects it, so it never finds or
            // stores an entry.
            if (roleId == Guid.Empty) return false;

            lock (_ticketOverviewCacheLock)
            {
                if (_ticketOverviewRoleCache.TryGetValue(roleId, out var entry))
                {
                    if (entry.ExpiresAtUtc > now)
                    {
                        // The copy keeps case-insensitive keys, so lookups for "open" and "Open"
                        // hit the same count.
                        counts = new Dictionary<string, int>(entry.Counts, StringComparer.OrdinalIgnoreCase);
                        return true;
                    }
                    _ticketOverviewRoleCache.Remove(roleId);
                }
            }
            return false;
        }

        /// <summary>
        /// Writes ticket overview counts to personal cache.
        /// </summary>
        /// <param name="sid">User SID key.</param>
        /// <param name="counts">Ticket counts.</param>
        /// <param name="expiresAtUtc">Expiry timestamp in UTC.</param>
        private void SetTicketOverviewPersonalCache(string sid, Dictionary<string, int> counts, DateTime expiresAtUtc)
        {
            // The counts are copied so that later changes to the caller's dictionary do not reach
            // the cache. Null counts are stored as an empty dictionary, so a later cache hit can
            // return an empty result.
            if (string.IsNullOrWhiteSpace(sid)) return;

            lock (_ticketOverviewCacheLock)
            {
                _ticketOverviewPersonalCache[sid] = new TicketOverviewCountCacheEntry
                {
                    Counts = new Dictionary<string, int>(counts ?? new Dictionary<string, int>(), StringComparer.OrdinalIgnoreCase),
                    ExpiresAtUtc = expiresAtUtc
                };
            }
        }

        /// <summary>
        /// Writes ticket overview counts to role cache.
        /// </summary>
        /// <param name="roleId">Role GUID key.</param>
        /// <param name="counts">Ticket counts.</param>
        /// <param name="expiresAtUtc">Expiry timestamp in UTC.</param>
        private void SetTicketOverviewRoleCache(Guid roleId, Dictionary<string, int> counts, DateTime expiresAtUtc)
        {
            if (roleId == Guid.Empty) return;

            lock (_ticketOverviewCacheLock)
            {
                // An existing entry for the role is overwritten together with its expiry time.
                _ticketOverviewRoleCache[roleId] = new TicketOverviewCountCacheEntry
                {
                    Counts = new Dictionary<string, int>(counts ?? new Dictionary<string, int>(), StringComparer.OrdinalIgnoreCase),
                    ExpiresAtUtc = expiresAtUtc
                };
            }
        }

        /// <summary>
        /// Tries to get cached role IDs for a user SID.
        /// </summary>
        /// <param name="sid">User SID key.</param>
        /// <param name="now">Current UTC time.</param>
        /// <param name="roleIds">Cached role IDs output.</param>
        /// <returns>True when a valid cache entry exists.</returns>
        private bool TryGetTicketOverviewRoleIdsFromCache(string sid, DateTime now, out List<Guid> roleIds)
        {
            // Hands out a new list so callers can change it without touching the cached entry.
            roleIds = null;
            if (string.IsNullOrWhiteSpace(sid)) return false;

            lock (_ticketOverviewCacheLock)
            {
                if (_ticketOverviewRoleListCache.TryGetValue(sid, out var entry))
                {
                    if (entry.ExpiresAtUtc > now)
                    {
                        roleIds = new List<Guid>(entry.RoleIds);
                        return true;
                    }
                    _ticketOverviewRoleListCache.Remove(sid);
                }
            }
            return false;
        }

        /// <summary>
        /// Writes role IDs cache for a user SID.
        /// </summary>
        /// <param name="sid">User SID key.</param>
        /// <param name="roleIds">Role IDs to cache.</param>
        /// <param name="expiresAtUtc">Expiry timestamp in UTC.</param>
        private void SetTicketOverviewRoleIdsCache(string sid, IEnumerable<Guid> roleIds, DateTime expiresAtUtc)
        {
            if (string.IsNullOrWhiteSpace(sid)) return;

            // Empty GUIDs and duplicates are removed before storing, so the cached list is already
            // clean.
            var roleList = (roleIds ?? Enumerable.Empty<Guid>())
                .Where(id => id != Guid.Empty)
                .Distinct()
                .ToList();

            lock (_ticketOverviewCacheLock)
            {
                _ticketOverviewRoleListCache[sid] = new TicketOverviewRoleListCacheEntry
                {
                    RoleIds = roleList,
                    ExpiresAtUtc = expiresAtUtc
                };
            }
        }

        /// <summary>
        /// Gets role IDs for a user from cache or by loading account roles from M42.
        /// </summary>
        /// <param name="sid">User SID.</param>
        /// <param name="now">Current UTC time.</param>
        /// <param name="ttl">Cache TTL.</param>
        /// <param name="token">Cancellation token.</param>
        /// <returns>List of role IDs.</returns>
        private async Task<List<Guid>> GetTicketOverviewRoleIdsAsync(string sid, DateTime now, TimeSpan ttl, CancellationToken token)
        {
            // On a cache miss, the user info is loaded and an empty role list is cached too, so a
            // user without roles is not queried again until the TTL ends. The expiry is computed
            // from the caller's now, not from a fresh clock reading.
            if (TryGetTicketOverviewRoleIdsFromCache(sid, now, out var cached))
                return cached;

            var userInfo = await GetM42UserInfoAsync(sid, token);
            // A null user info or a null role list is treated as having no roles.
            var roles = userInfo?.Roles ?? new List<M42UserUserInfo.M42Role>();
            var roleIds = roles
                .Where(r => r != null && r.Id != Guid.Empty)
                .Select(r => r.Id)
                .Distinct()
                .ToList();

            SetTicketOverviewRoleIdsCache(sid, roleIds, now.Add(ttl));
            return roleIds;
        }

        /// <summary>
        /// Calls M42 API to fetch ticket overview counts grouped by role.
        /// </summary>
        /// <param name="roleIds">Role IDs to request.</param>
        /// <param name="requestedKeys">Requested ticket keys.</param>
        /// <param name="requestInfo">Request context.</param>
        /// <param name="logDeep">Performance logging depth.</param>
        /// <param name="token">Cancellation token.</param>
        /// <returns>Dictionary keyed by role ID with count dictionaries.</returns>
        private async Task<Dictionary<Guid, Dictionary<string, int>>> FetchTicketOverviewCountsByRolesAsync(
            IEnumerable<Guid> roleIds,
            IReadOnlyCollection<string> requestedKeys,
            cF4sdWebRequestInfo requestInfo,
            int logDeep,
            CancellationToken token)
        {
            // Never returns null: every failure, cancellation or empty role list gives an empty
            // dictionary, so callers can simply look roles up in it.
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodInfo.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            if (cPerformanceLogger.IsActive && requestInfo != null)
            {
                if (CM == null)
                    CM = MethodInfo.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(logDeep, CM, requestInfo.id, requestInfo.created);
            }
            var startTime = DateTime.UtcNow;
            try
            {
                // Cleans the role list again, since callers may pass duplicates or Guid.Empty;
                // with nothing left, no request is sent.
                var roleList = (roleIds ?? Enumerable.Empty<Guid>()).Where(id => id != Guid.Empty).Distinct().ToList();
                if (roleList.Count == 0) return new Dictionary<Guid, Dictionary<string, int>>();

                int queueOption = GetActivityQueueOption();
                // Queues are only encoded when filtering is switched on; otherwise Queues stays
                // null and drops out of the JSON body.
                string encodedQueues = queueOption != 0 ? GetEncodedActivityQueues() : null;

                var request = new TicketOverviewCountsByRolesRequest
                {
                    Sid = requestInfo?.userInfo?.AdSid,
                    RoleGuids = roleList,
                    Keys = requestedKeys?.Where(k => !string.IsNullOrWhiteSpace(k)).ToList() ?? new List<string>(),
                    QueueOption = queueOption,
                    Queues = encodedQueues
                };

                // NullValueHandling.Ignore leaves null members out of the body, for example Sid
                // when the request has no user info.
                string jsonBody = JsonConvert.SerializeObject(request, Formatting.None, new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore
                });
                var content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
                cM42WebClient wc = await GetWebClient(requestInfo, token);
                HttpResponseMessage res = await wc.HttpEnh.PostAsync(constUrlGetTicketOverviewCountsByRoles, content, token);
                // After cancellation, an empty result is returned without starting an online
                // validation.
                if (token.IsCancellationRequested)
                    return new Dictionary<Guid, Dictionary<string, int>>();

                if (res?.IsSuccessStatusCode == true)
                {
                    string json = await res.Content.ReadAsStringAsync();
                    if (!string.IsNullOrWhiteSpace(json))
                    {
                        var response = JsonConvert.DeserializeObject<TicketOverviewCountsByRolesResponse>(json);
                        if (response?.CountsByRole != null)
                        {
                            var result = new Dictionary<Guid, Dictionary<string, int>>();
                            foreach (var entry in response.CountsByRole)
                            {
                                // Response keys are strings; keys that are not GUIDs, or that are
                                // the empty GUID, are skipped without failing the rest.
                                if (!Guid.TryParse(entry.Key, out var roleId) || roleId == Guid.Empty)
                                    continue;
                                var counts = entry.Value ?? new Dictionary<string, int>();
                                // A null count map for a role becomes an empty one, and every map
                                // is copied with case-insensitive keys.
                                result[roleId] = new Dictionary<string, int>(counts, StringComparer.OrdinalIgnoreCase);
                            }
                            return result;
                        }
                    }
                }
                // Reached on a non-success or null response, an empty body, or a response without
                // CountsByRole.
                StartOnlineValidation();
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }
            finally
            {
                if (cPerformanceLogger.IsActive && requestInfo != null)
                {
                    cPerformanceLogger.LogPerformanceEnd(logDeep, CM, requestInfo.id, requestInfo.created, startTime);
                }
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }
            return new Dictionary<Guid, Dictionary<string, int>>();
        }

        /// <summary>
        /// Sums ticket overview counts across multiple role dictionaries.
        /// </summary>
        /// <param name="sources">Per-role count dictionaries.</param>
        /// <returns>Aggregated count dictionary.</returns>
        private Dictionary<string, int> SumTicketOverviewCounts(IEnumerable<Dictionary<string, int>> sources)
        {
            // Adds the counts key by key, ignoring case. For example, {"Open":2} and {"open":3}
            // give {"Open":5}, because updating an existing key keeps the casing seen first. Null
            // sources and blank keys are skipped.
            var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (sources == null) return result;

            foreach (var source in sources)
            {
                if (source == null) continue;
                foreach (var kvp in source)
                {
                    if (string.IsNullOrWhiteSpace(kvp.Key)) continue;
                    result[kvp.Key] = result.TryGetValue(kvp.Key, out var existing) ? existing + kvp.Value : kvp.Value;
                }
            }
            return result;
        }

        /// <summary>
        /// Filters count result to requested keys and ensures zero entries exist.
        /// </summary>
        /// <param name="counts">Aggregated counts.</param>
        /// <param name="requestedKeys">Requested keys.</param>
        /// <returns>Filtered count dictionary.</returns>
        private Dictionary<string, int> FilterTicketOverviewCounts(Dictionary<string, int> counts, IReadOnlyCollection<string> requestedKeys)
        {
            // Without requested keys, every count is returned as a copy. Otherwise only the
            // requested keys are returned, with 0 for missing ones: counts {"A":4} with keys
            // ["A","B"] give {"A":4,"B":0}. Requested keys that differ only in case end up as one
            // entry.
            if (counts == null) return new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (requestedKeys == null || requestedKeys.Count == 0)
                return new Dictionary<string, int>(counts, StringComparer.OrdinalIgnoreCase);

            var filtered = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var key in requestedKeys)
            {
                if (string.IsNullOrWhiteSpace(key)) continue;
                filtered[key] = counts.TryGetValue(key, out var c) ? c : 0;
            }
            return filtered;
        }

        private int GetActivityQueueOption()
        {
            // The enum is cast to int; callers here treat 0 as "no queue filtering".
            return (int)Collector.InfrastructureConfig.M42Wpm.ActivityQueueFilterOption;
        }

        /// <summary>
        /// A queue with a non-empty ID becomes ":" plus its URL-encoded GUID, and the ID wins over
        /// the name; otherwise the trimmed name is URL-encoded. Blank results and case-insensitive
        /// duplicates are dropped. A queue with an ID and one named "First Level" give
        /// ":&lt;guid&gt;|First+Level". Returns null when nothing is left.
        /// </summary>
        private string GetEncodedActivityQueues()
        {
            var queues = Collector.InfrastructureConfig.M42Wpm.ActivityQueues;
            if (queues == null || queues.Count == 0)
                return null;

            var entries = queues
                .Where(q => q != null)
                .Select(q =>
                {
                    if (q.QueueID != Guid.Empty)
                    {
                        return $":{HttpUtility.UrlEncode(q.QueueID.ToString())}";
                    }
                    return !string.IsNullOrWhiteSpace(q.QueueName) ? HttpUtility.UrlEncode(q.QueueName.Trim()) : null;
                })
                .Where(entry => !string.IsNullOrWhiteSpace(entry))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // The "|" separator is added after encoding, so it is not escaped by UrlEncode.
            return entries.Count > 0 ? string.Join("|", entries) : null;
        }

        /// <summary>
        /// Uses "&amp;" for both parameters, so the builder must already hold a URL with a query
        /// string. The two checks are independent: queues are still added when the option is 0 but
        /// encodedQueues is not empty.
        /// </summary>
        private static void AppendQueueFilterQuery(StringBuilder urlBuilder, int queueOption, string encodedQueues)
        {
            if (queueOption != 0)
                urlBuilder.Append("&queueoption=").Append(queueOption);
            if (!string.IsNullOrWhiteSpace(encodedQueues))
                urlBuilder.Append("&queues=").Append(encodedQueues);
        }
        #endregion
    }
}
