// Core part of the Matrix42 Workplace Management connector: constructor, names and URLs of the
// F4SD web api on the Matrix42 server, the connector's and the users' web clients, the online
// state, the server settings and the virtual tables the other parts build.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using LORDALIX.FASD.Base;
using LORDALIX.Logging;
using LORDALIX.Matrix42.WebClient;

namespace LORDALIX.DataHistoryProvider
{
    public partial class cDataHistoryCollectorM42Wpm : cDataHistoryCollectorModule, SysaRo.DataSources.ISearchResultRelationProvider
    {
        public const string constConnectorName = "Matrix42 Workplace Management connector";
        public const string constLicenseId = "3B6ADB8C-6646-4BD4-9CCD-6D79CCC6A0D7";

        public const string constTableNameTicketDetails = "M42Wpm-Tickets";
        public const string constTableNameTicketHistory = "M42Wpm-Ticket-History";
        public const string constTableNameUserTicket = "M42Wpm-User-NewTicket";

        private const string constActivityTypeTicket = "SPSActivityTypeTicket";
        private const string constActivityTypeServiceRequest = "SPSActivityTypeServiceRequest";

        // F4SD web api on the Matrix42 server
        private const string constUrlIsAlive = "m42Services/api/f4sd/isalive";
        private const string constUrlGetServerSettings = "m42Services/api/f4sd/settings";
        private const string constUrlGetTickets = "m42Services/api/f4sd/tickets?sid={0}&closedtickethistory={1}&queueoption={2}";
        private const string constUrlGetTicketsQueuesParam = "&queues={0}";
        private const string constUrlGetTicketDetails = "m42Services/api/f4sd/ticket/{0}";
        private const string constUrlGetTicketHistory = "m42Services/api/f4sd/ticket/{0}/history";
        private const string constUrlUpdateSolution = "m42Services/api/f4sd/ticket/{0}/solution";
        private const string constUrlGetCreateTicket = "m42Services/api/f4sd/newticket?sid={0}{1}";
        private const string constUrlGetCreateTicketAssetParam = "&assetname={0}";
        private const string constUrlGetRoleMeberships = "m42Services/api/f4sd/rolememberships?sid={0}";
        private const string constUrlGetTicketOverviewCountsByRoles = "m42Services/api/f4sd/ticketoverview/countsbyroles";
        private const string constUrlGetDataQueryRelationItems = "m42Services/api/f4sd/dataqueryrelationitems";
        private const string constUrlGetDataQueryRelationItemsCount = "m42Services/api/f4sd/dataqueryrelationitems/count";

        // Matrix42 web services
        private const string constUrlGenerateApiTokenForMe = "m42Services/api/apitoken/generateapitokenforme";
        private const string constUrlCreateTicket = "m42Services/api/ticket/create?activitytype={0}";
        private const string constUrlTicketClose = "m42Services/api/ticket/close";
        private const string constUrlTicketTransform = "m42Services/api/ticket/transform";
        private const string constUrlActivityReopen = "m42Services/api/activity/reopen";
        private const string constUrlActivityTrackWorkingTime = "m42Services/api/activity/trackworkingtime";
        private const string constUrlActivityGetQuickCallTemplateInfo = "m42Services/api/activity/quickcalltemplateinfo/{0}";
        private const string constUrlObjectsUpdateObject = "m42Services/api/data/objects/{0}?full={1}";

        private const string constApiPermission = "WEB_API_LOGIN";
        private static readonly TimeSpan constGlobalSettingsRefresh = TimeSpan.FromMinutes(10);
        private static readonly TimeSpan constUserWebClientIdle = TimeSpan.FromMinutes(15);

        public bool IsOnline { get; private set; } = false;

        private readonly System.Threading.Timer onlineTimer;

        private readonly GlobalServerSettings _globalServerSettings = new GlobalServerSettings();

        // web clients by user (Guid.Empty: the connector's account) and language
        private readonly Dictionary<WebClientCacheIndex, WebClientCacheEntry> _webClientCache = new Dictionary<WebClientCacheIndex, WebClientCacheEntry>();

        private readonly object _ticketOverviewCacheLock = new object();
        private readonly Dictionary<string, TicketOverviewCountCacheEntry> _ticketOverviewPersonalCache = new Dictionary<string, TicketOverviewCountCacheEntry>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<Guid, TicketOverviewCountCacheEntry> _ticketOverviewRoleCache = new Dictionary<Guid, TicketOverviewCountCacheEntry>();
        private readonly Dictionary<string, TicketOverviewRoleListCacheEntry> _ticketOverviewRoleListCache = new Dictionary<string, TicketOverviewRoleListCacheEntry>(StringComparer.OrdinalIgnoreCase);

        public cDataHistoryCollectorM42Wpm(cDataHistoryCollector Collector)
            : base(Collector, enumDataHistoryOrigin.M42Wpm, constConnectorName, constLicenseId)
        {
            WebClient = new cM42WebClient(Collector?.InfrastructureConfig?.M42Wpm?.Server);
            // armed by the first connection check (ValidateConnectionAsync)
            onlineTimer = new System.Threading.Timer(onlineTimerCallback, null, Timeout.Infinite, Timeout.Infinite);
        }

        #region Scan

        /// <summary>
        /// The connector keeps no history of its own: a scan checks the connection and removes the
        /// connector's outdated API tokens on the server.
        /// </summary>
        public override async Task<bool> DoScanAsync(bool Always, bool Rescan, cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token, bool EnhancedDebug = false)
        {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug) { CM = MethodBase.GetCurrentMethod(); cLogManager.LogMethodBegin(CM); }
            if (cPerformanceLogger.IsActive && requestInfo != null) { if (CM == null) CM = MethodBase.GetCurrentMethod(); cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created); }
            DateTime _startTime = DateTime.UtcNow;
            try
            {
                if (!await ValidateConnectionAsync(false, Token))
                    return false;
                await CleanupApiTokensAsync(Token);
                return !Token.IsCancellationRequested;
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }
            finally
            {
                if (cPerformanceLogger.IsActive && requestInfo != null) cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime);
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }
            return false;
        }

        /// <summary>
        /// No scan timing is configured for the connector, so there is no scan time info.
        /// </summary>
        public override async Task<cScanTimeInfo> GetScanTimeInfoAsync(cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token)
        {
            await Task.CompletedTask;
            return null;
        }

        #endregion

        #region Virtual tables

        /// <summary>
        /// Ticket details, ticket history, the new-ticket row of a user and the pickup lists, each
        /// read live from the server. Late-delivered tables come as incomplete placeholders on the
        /// first request and are read on the successor request (CacheId set) or an instant one.
        /// </summary>
        public override async Task<List<cF4SDHealthCardRawData.cHealthCardTable>> GetTableResultsVirtualAsync(List<cDataHistoryConfigTable> Tables, Dictionary<enumFasdInformationClass, cF4sdConnectorIds> Identities, DateTime RefTime, int MaxAge, bool instantly, Guid? CacheId, CancellationToken Token, cF4sdWebRequestInfo requestInfo, int LogDeep)
        {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug) { CM = MethodBase.GetCurrentMethod(); cLogManager.LogMethodBegin(CM); }
            if (cPerformanceLogger.IsActive && requestInfo != null) { if (CM == null) CM = MethodBase.GetCurrentMethod(); cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created); }
            DateTime _startTime = DateTime.UtcNow;
            try
            {
                if (Tables == null || Identities == null || !await CheckOnline())
                    return null;

                Identities.TryGetValue(enumFasdInformationClass.Ticket, out var ticketIds);
                Guid ticketId = ticketIds?.Id ?? Guid.Empty;

                var retVal = new List<cF4SDHealthCardRawData.cHealthCardTable>();
                var lstTasks = new List<Task<List<cF4SDHealthCardRawData.cHealthCardTable>>>();
                foreach (var Table in Tables)
                {
                    if (Table?.ParentCluster == null || !Origins.Contains(Table.ParentCluster.Origin))
                        continue;

                    bool isLate = CheckIfLateDelivery(Table);
                    if (!instantly && CacheId != null && !isLate)
                        continue;
                    if (!instantly && CacheId == null && isLate)
                    {
                        retVal.Add(new cF4SDHealthCardRawData.cHealthCardTable()
                        {
                            Name = Table.Name,
                            InformationClass = Table.ParentCluster.InformationClass,
                            Origin = enumDataHistoryOrigin.M42Wpm,
                            IsIncomplete = true
                        });
                        continue;
                    }

                    switch (Table.Name)
                    {
                        case constTableNameTicketDetails:
                            if (ticketId != Guid.Empty)
                                lstTasks.Add(GetTicketMainTableAsync(ticketId, requestInfo, LogDeep + 1, Token));
                            break;
                        case constTableNameTicketHistory:
                            if (ticketId != Guid.Empty)
                                lstTasks.Add(GetTicketHistoryTableAsync(ticketId, requestInfo, LogDeep + 1, Token));
                            break;
                        case constTableNameUserTicket:
                            lstTasks.Add(GetUserTicketAsync(Identities, Token, requestInfo, LogDeep + 1));
                            break;
                        default:
                            if (Table.SubTables?.Values.FirstOrDefault()?.Template is cDataHistoryConfigQueryTemplateM42Pickup)
                                lstTasks.Add(GetUserPickupValuesAsync(Table, requestInfo, LogDeep + 1, Token));
                            break;
                    }
                }

                foreach (var Entry in await Task.WhenAll(lstTasks))
                    if (Entry != null)
                        retVal.AddRange(Entry);

                return retVal.Count > 0 ? retVal : null;
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }
            finally
            {
                if (cPerformanceLogger.IsActive && requestInfo != null) cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime);
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }
            return null;
        }

        #endregion

        #region Web clients

        /// <summary>
        /// The connector's web client, or one of the connector's account that answers in the
        /// request's language (logged on with the same API key and kept until its bearer expires).
        /// </summary>
        private async Task<cM42WebClient> GetWebClient(cF4sdWebRequestInfo requestInfo, CancellationToken Token)
        {
            // Without a culture name, or when the connector's client has no API key to log on
            // with, every request shares the connector's client and no per-language client is
            // made.
            string language = requestInfo?.Culture?.Name;
            if (string.IsNullOrEmpty(language) || string.IsNullOrEmpty(WebClient.ApiKey))
                return WebClient;

            // This entry shares the dictionary with the per-user entries, but Guid.Empty cannot
            // clash with a user, because GetUserWebClient returns null for Guid.Empty before it
            // touches the cache.
            var index = new WebClientCacheIndex() { Id = Guid.Empty, Language = language };
            // The semaphore stays held during the logon below, so a second request for the same
            // language waits and then finds the new entry instead of logging on again; requests
            // for other languages and users wait as well.
            await _LanguageDicWebClientCriticalSection.Semaphore.WaitAsync(Token);
            try
            {
                DateTime now = DateTime.UtcNow;
                // An expired entry is not removed here; it is overwritten below once a new logon
                // succeeds.
                if (_webClientCache.TryGetValue(index, out var entry) && entry.ValidUntil > now)
                {
                    entry.LastUsed = now;
                    return entry.WebClient;
                }

                var wc = new cM42WebClient(WebClient.Server, language);
                // A failed logon caches nothing and falls back to the shared client, so the next
                // request for this language tries to log on again.
                if (await wc.LogonWithApiKeyAsync(WebClient.ApiKey, Token) != cM42WebClient.eReason.ok)
                    return WebClient;

                _webClientCache[index] = new WebClientCacheEntry() { WebClient = wc, LastUsed = now, ValidUntil = wc.BearerLifeTime };
                return wc;
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }
            finally
            {
                _LanguageDicWebClientCriticalSection.Semaphore.Release();
            }
            // Reached only after a logged exception, so callers always get a usable client and
            // never null.
            return WebClient;
        }

        /// <summary>
        /// A web client logged on as the requesting user, with the user's M42 bearer token or,
        /// failing that, the user's M42 API token from the token cache. Null when the user has no
        /// valid M42 logon.
        /// </summary>
        private async Task<cM42WebClient> GetUserWebClient(cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token)
        {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug) { CM = MethodBase.GetCurrentMethod(); cLogManager.LogMethodBegin(CM); }
            try
            {
                // A client already attached to the request is reused, so repeated calls within one
                // request do the cache lookup and logon only once.
                if (requestInfo?.M42WebClient != null)
                    return requestInfo.M42WebClient;

                Guid userId = requestInfo?.userInfo?.Id ?? Guid.Empty;
                // Without a user id or a token cache there is no way to log on as the user, so the
                // caller gets null and must handle it.
                if (userId == Guid.Empty || Collector?.TokenCache == null)
                    return null;

                // Unlike GetWebClient, the culture may be null here, which gives each user one
                // extra entry with a null language.
                var index = new WebClientCacheIndex() { Id = userId, Language = requestInfo.Culture?.Name };
                // Only the lookup is done under the semaphore; token reading and logon run outside
                // it, so two parallel requests of the same user may both log on, and the later
                // one's client replaces the earlier in the cache.
                await _LanguageDicWebClientCriticalSection.Semaphore.WaitAsync(Token);
                try
                {
                    DateTime now = DateTime.UtcNow;
                    if (_webClientCache.TryGetValue(index, out var entry) && entry.ValidUntil > now)
                    {
                        entry.LastUsed = now;
                        requestInfo.M42WebClient = entry.WebClient;
                        return entry.WebClient;
                    }
                }
                finally
                {
                    _LanguageDicWebClientCriticalSection.Semaphore.Release();
                }

                cM42WebClient wc = null;
                DateTime validUntil = DateTime.MinValue;

                // The bearer token is tried first because it needs no new logon; Open only checks
                // that the server accepts it, and the cache entry then expires with the token's
                // own validUntil.
                var tokenInfo = await Collector.TokenCache.GetAsync(userId, cF4SDTokenRegistration.enumTokenType.M42Bearer, requestInfo, LogDeep + 1);
                if (tokenInfo?.IsValid() == true)
                {
                    var _wc = new cM42WebClient(WebClient.Server, index.Language);
                    _wc.SetBearerToken(tokenInfo.secret);
                    if (await _wc.Open() == cM42WebClient.eReason.ok)
                    {
                        wc = _wc;
                        validUntil = tokenInfo.validUntil;
                    }
                }

                // The API token is a fallback for a missing, invalid or refused bearer; its logon
                // yields a new bearer, and the entry's lifetime comes from that bearer.
                if (wc == null && !Token.IsCancellationRequested)
                {
                    tokenInfo = await Collector.TokenCache.GetAsync(userId, cF4SDTokenRegistration.enumTokenType.M42Api, requestInfo, LogDeep + 1);
                    if (tokenInfo?.IsValid() == true)
                    {
                        var _wc = new cM42WebClient(WebClient.Server, index.Language);
                        if (await _wc.LogonWithApiKeyAsync(tokenInfo.secret, Token) == cM42WebClient.eReason.ok)
                        {
                            wc = _wc;
                            validUntil = _wc.BearerLifeTime;
                        }
                    }
                }

                // A cancellation after a successful logon still returns null and caches nothing.
                if (wc == null || Token.IsCancellationRequested)
                    return null;

                await _LanguageDicWebClientCriticalSection.Semaphore.WaitAsync(Token);
                try
                {
                    _webClientCache[index] = new WebClientCacheEntry() { WebClient = wc, LastUsed = DateTime.UtcNow, ValidUntil = validUntil };
                }
                finally
                {
                    _LanguageDicWebClientCriticalSection.Semaphore.Release();
                }
                // The client is attached to the request so that later calls in the same request
                // return at the first check.
                requestInfo.M42WebClient = wc;
                return wc;
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }
            finally
            {
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }
            // Reached only after a logged exception; callers treat this the same as a user without
            // a valid logon.
            return null;
        }

        /// <summary>
        /// Drops the cached web clients whose bearer has expired or that were not used for a while.
        /// </summary>
        private void CleanupUserWebCache()
        {
            // This uses a blocking Wait instead of WaitAsync, so the calling thread blocks until
            // any async holder of the semaphore, such as a running logon in GetWebClient, releases
            // it.
            _LanguageDicWebClientCriticalSection.Semaphore.Wait();
            try
            {
                DateTime now = DateTime.UtcNow;
                // The keys are copied with ToList before removal, because removing from the
                // dictionary while enumerating it would throw. For example, a client last used 20
                // minutes ago is dropped even though its bearer is still valid for an hour, since
                // 20 minutes exceeds the 15-minute idle limit.
                foreach (var index in _webClientCache.Where(e => e.Value.ValidUntil <= now || now - e.Value.LastUsed > constUserWebClientIdle).Select(e => e.Key).ToList())
                    _webClientCache.Remove(index);
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }
            finally
            {
                _LanguageDicWebClientCriticalSection.Semaphore.Release();
            }
        }

        /// <summary>
        /// Logs the connector's web client on with the API key of the configured credential, when
        /// it has no valid bearer yet or a new logon is forced.
        /// </summary>
        private async Task<bool> CheckLogonAsync(bool forceLogon, CancellationToken Token)
        {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug) { CM = MethodBase.GetCurrentMethod(); cLogManager.LogMethodBegin(CM); }
            try
            {
                // The check reuses the current bearer while it is valid; for example, a bearer
                // that expires in 5 minutes is still reused, while forceLogon always logs on
                // again.
                if (!forceLogon && WebClient.Http != null && WebClient.BearerToken != null && WebClient.BearerLifeTime > DateTime.UtcNow)
                    return true;

                // The API key is kept in the password field of the configured credential; any
                // missing link in the chain yields null and leads to the error below.
                string apiKey = Collector?.InfrastructureConfig?.M42Wpm?.Credential?.NwCredential?.Password;
                if (string.IsNullOrEmpty(apiKey))
                {
                    // The failure is logged and reported as false instead of throwing, so a scan
                    // or connection check can end normally.
                    cLogManager.LogEntry($"No API token given in the credential of the Matrix42 server '{WebClient.Server}'.", LogLevels.Error);
                    return false;
                }

                var reason = await WebClient.LogonWithApiKeyAsync(apiKey, Token);
                if (reason != cM42WebClient.eReason.ok)
                {
                    cLogManager.LogEntry($"Logon to the Matrix42 server '{WebClient.Server}' failed: {reason}", LogLevels.Warning);
                    return false;
                }
                return true;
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

        #endregion

        #region Server settings and tickets

        /// <summary>
        /// Reads the server settings again when the last read is older than the refresh interval.
        /// The caller holds _GlobalSettingsQueryCriticalSection.
        /// </summary>
        private async Task CheckAndRefreshGlobalServerSettingsAsync(CancellationToken Token)
        {
            // While the last read lies within the refresh interval, no request is sent; for
            // example, a read 4 minutes ago is kept, while one 11 minutes ago is read again.
            if (DateTime.UtcNow - _globalServerSettings.LastRead < constGlobalSettingsRefresh)
                return;

            HttpResponseMessage res = await WebClient.HttpEnh.GetAsync(constUrlGetServerSettings, Token);
            // A failed or missing response leaves LastRead unchanged, so the next call retries at
            // once instead of waiting the full interval.
            if (res?.IsSuccessStatusCode != true)
                return;

            string strJson = await res.Content.ReadAsStringAsync();
            JObject settings = string.IsNullOrEmpty(strJson) ? null : JsonConvert.DeserializeObject<JObject>(strJson);
            // Only a boolean value is taken. A missing or differently typed value keeps the
            // previous setting, yet LastRead is still updated, so no new read happens for ten
            // minutes.
            if (settings?.GetValue("TicketAndServiceRequestEnabled", StringComparison.OrdinalIgnoreCase) is JValue val && val.Type == JTokenType.Boolean)
                _globalServerSettings.TicketAndServiceRequestEnabled = (bool)val;
            _globalServerSettings.LastRead = DateTime.UtcNow;
        }

        private async Task<bool> GetSettingTicketAndServiceRequestEnabledAsync(CancellationToken Token)
        {
            try
            {
                // The semaphore makes concurrent callers share one refresh. A cancelled wait
                // throws, is logged below and still returns the cached value.
                await _GlobalSettingsQueryCriticalSection.Semaphore.WaitAsync(Token);
                try
                {
                    // Offline, no request is sent and the last known value is returned.
                    if (IsOnline)
                        await CheckAndRefreshGlobalServerSettingsAsync(Token);
                }
                finally
                {
                    _GlobalSettingsQueryCriticalSection.Semaphore.Release();
                }
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }
            // The cached value is returned in every case, also after a failed refresh or an
            // exception.
            return _globalServerSettings.TicketAndServiceRequestEnabled;
        }

        /// <summary>
        /// With tickets and service requests enabled on the server, a ticket is not yet classified
        /// as incident or service request.
        /// </summary>
        private static enumTicketType ConvertActivityToTicketType(string activityName, bool ticketAndServiceRequestEnabled)
        {
            // The checks run in this order. A null or unknown activity name matches none of them,
            // because string.Equals with null is false, and so it falls through to Ticket.
            if (string.Equals(activityName, constActivityTypeIncident, StringComparison.OrdinalIgnoreCase))
                return enumTicketType.Incident;
            if (string.Equals(activityName, constActivityTypeServiceRequest, StringComparison.OrdinalIgnoreCase))
                return enumTicketType.ServiceRequest;
            // The plain ticket activity type becomes UnclassifiedTicket only when the server
            // setting is on; otherwise it stays Ticket.
            if (string.Equals(activityName, constActivityTypeTicket, StringComparison.OrdinalIgnoreCase) && ticketAndServiceRequestEnabled)
                return enumTicketType.UnclassifiedTicket;
            return enumTicketType.Ticket;
        }

        /// <summary>
        /// Link that opens the ticket in the Service Desk of the Matrix42 web frontend.
        /// </summary>
        private string BuildTicketDeepLink(Guid ticketObjectId, string activityType)
        {
            // Without a server or a ticket id no link can be built, and callers get null.
            if (string.IsNullOrEmpty(WebClient?.Server) || ticketObjectId == Guid.Empty)
                return null;
            // An empty activity type falls back to the plain ticket activity type, so the link is
            // always complete.
            string _type = string.IsNullOrEmpty(activityType) ? constActivityTypeTicket : activityType;
            // The scheme follows UseSSL, and the activity type is URL-escaped because it sits in a
            // path segment; the ticket Guid is written in its default hyphenated form.
            return $"{(WebClient.UseSSL ? "https" : "http")}://{WebClient.Server}/wm/app-ServiceDesk/notSet/preview-object/{Uri.EscapeDataString(_type)}/{ticketObjectId}/0/";
        }

        /// <summary>
        /// True when the raw permission answer of the server holds the web api logon permission,
        /// as a value or as a property set to true.
        /// </summary>
        private static bool HasUserApiPermission(string permissions_raw)
        {
            // Blank input is treated as no permission and is not parsed.
            if (string.IsNullOrWhiteSpace(permissions_raw))
                return false;
            try
            {
                JToken root = JToken.Parse(permissions_raw);
                // DescendantsAndSelf walks every nesting level, so the permission counts wherever
                // it appears, and a scalar root is checked as the only token. For example,
                // ["WEB_API_LOGIN"] matches as a string value and {"web_api_login": true} matches
                // as a property, but {"WEB_API_LOGIN": "true"} does not, because the property's
                // value is a string, not a boolean.
                IEnumerable<JToken> all = root is JContainer container ? container.DescendantsAndSelf() : new[] { root };
                foreach (JToken entry in all)
                {
                    if (entry is JValue val && val.Type == JTokenType.String && string.Equals((string)val, constApiPermission, StringComparison.OrdinalIgnoreCase))
                        return true;
                    if (entry is JProperty prop && string.Equals(prop.Name, constApiPermission, StringComparison.OrdinalIgnoreCase) && prop.Value.Type == JTokenType.Boolean && (bool)prop.Value)
                        return true;
                }
            }
            catch (Exception E)
            {
                // Unparsable JSON is logged only as a warning and counts as no permission.
                cLogManager.LogException(E, LogLevels.Warning);
            }
            return false;
        }

        #endregion
    }
}
