/*
 * Wraps calls to a remote ticket and object service made with the requesting user's web client. It
 * pauses or forwards tickets, adds journal entries, reads fragment lists and single objects, and
 * deletes expired API tokens. It also resolves extra user info from a cached bearer token,
 * validates tokens, and answers search-result relation queries for tickets. Each request method
 * gets a client from GetUserWebClient, returns null on cancellation, failure or exception, and
 * logs its timing in a finally block. Pause and forward first create or update the ticket, so they
 * always work on a real ticket id.
 */
using LORDALIX.FASD.Base;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;



using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using Newtonsoft.Json;
using LORDALIX.Matrix42.WebClient;
using LORDALIX.Logging;
using System.Runtime.CompilerServices;

namespace LORDALIX.DataHistoryProvider {
	public partial class cDataHistoryCollectorM42Wpm : cDataHistoryCollectorModule, SysaRo.DataSources.ISearchResultRelationProvider {
		private const string constUrlCreateJournalEntry = "m42Services/api/journal/Add";
		/// <summary>
		/// Composite format for the fragment list endpoint. Slot 0 is the data definition name,
		/// slot 1 the where clause, and the rest are columns, page size, page number and sort. Only
		/// slot 1 is URL-escaped by GetFragmentUrlWithParameters.
		/// </summary>
		private const string constUrlFragmentsGetList = @"m42Services/api/data/fragments/{0}?where={1}&columns={2}&pagesize={3}&pagenumber={4}&sort={5}";
		/// <summary>
		/// Slot 2 receives a bool, which string.Format renders as "True" or "False".
		/// </summary>
		private const string constUrlObjectsGetObject = @"m42Services/api/data/objects/{0}/{1}?full={2}";
		private const string constUrlActivityPause = "m42Services/api/activity/Pause";
		private const string constUrlActivityForward = "m42Services/api/activity/Forward";

		/// <summary>
		/// Fixed type id kept as an opaque value for the ticket activity type.
		/// </summary>
		private static readonly Guid constActivityTypeTicketTypeId = new Guid( "13F950A8-F2F8-E611-E182-60E327035D31" );

		/// <summary>
		/// Activity type name sent as Item1 of every ticket entry in a forward request.
		/// </summary>
		private const string constActivityTypeIncident = "SPSActivityTypeIncident";

		/// <summary>
		/// Instance-level client used by CleanupApiTokensAsync. Per-request work uses the client
		/// from GetUserWebClient instead.
		/// </summary>
		private readonly cM42WebClient WebClient;

		/// <summary>
		/// LastRead starts at DateTime.MinValue, which is earlier than any real read time.
		/// </summary>
		private class GlobalServerSettings {
			internal DateTime LastRead = DateTime.MinValue;
			internal bool TicketAndServiceRequestEnabled = true;
		}

		/// <summary>
		/// A static SemaphoreSlim(1, 1) admits one holder at a time across all instances of this
		/// class. The two classes below follow the same pattern for separate critical sections.
		/// </summary>
		private static class _OnlineCheckCriticalSection {
			public static SemaphoreSlim Semaphore = new SemaphoreSlim( 1, 1 );
		}

		private static class _LanguageDicWebClientCriticalSection {
			public static SemaphoreSlim Semaphore = new SemaphoreSlim( 1, 1 );
		}

		private static class _GlobalSettingsQueryCriticalSection {
			public static SemaphoreSlim Semaphore = new SemaphoreSlim( 1, 1 );
		}
		/// <summary>
		/// Pairs a cached client with its last-use time and its validity end.
		/// </summary>
		private class WebClientCacheEntry {
			public cM42WebClient WebClient;
			public DateTime LastUsed;
			public DateTime ValidUntil;
		}

		/// <summary>
		/// Overview counts keyed case-insensitively, so "Open" and "open" share one entry until
		/// ExpiresAtUtc.
		/// </summary>
		private sealed class TicketOverviewCountCacheEntry {
			public DateTime ExpiresAtUtc { get; set; }
			public Dictionary<string, int> Counts { get; set; } = new Dictionary<string, int>( StringComparer.OrdinalIgnoreCase );
		}

		private sealed class TicketOverviewRoleListCacheEntry {
			public DateTime ExpiresAtUtc { get; set; }
			public List<Guid> RoleIds { get; set; } = new List<Guid>();
		}

		private sealed class TicketOverviewCountsByRolesRequest {
			public string Sid { get; set; }
			public List<Guid> RoleGuids { get; set; } = new List<Guid>();
			public int QueueOption { get; set; }
			public string Queues { get; set; }
			public List<string> Keys { get; set; } = new List<string>();
		}

		/// <summary>
		/// Maps the JSON property "countsByRole" to a per-role dictionary of counts. The default
		/// instance uses a case-insensitive comparer.
		/// </summary>
		private sealed class TicketOverviewCountsByRolesResponse {
			[JsonProperty("countsByRole")]
			public Dictionary<string, Dictionary<string, int>> CountsByRole { get; set; } = new Dictionary<string, Dictionary<string, int>>( StringComparer.OrdinalIgnoreCase );
		}

        #region IDataHistoryCollector implementation for OAuth Middleware handling
        /// <summary>
        /// Returns string.Empty when the pause request succeeds and null otherwise. The Ticket
        /// property of ticketInfo may be filled with a newly created id as a side effect.
        /// </summary>
        public async Task<string> PauseM42TicketAsync(cApiM42Ticket ticketInfo, cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken token) {
			// CM is fetched only when debug or performance logging is active, so the reflection
			// lookup costs nothing otherwise. The finally block ends whichever logging was
			// started.
			System.Reflection.MethodBase CM = null;
			if ( cLogManager.DefaultLogger.IsDebug ) { CM = System.Reflection.MethodInfo.GetCurrentMethod(); cLogManager.LogMethodBegin( CM ); }
			if ( cPerformanceLogger.IsActive && requestInfo != null ) { if ( CM == null ) CM = System.Reflection.MethodInfo.GetCurrentMethod(); cPerformanceLogger.LogPerformanceStart( LogDeep, CM, requestInfo.id, requestInfo.created ); }
			var _startTime = DateTime.UtcNow;

			try {
				var _webClient = await GetUserWebClient( requestInfo, LogDeep + 1, token );
				if ( token.IsCancellationRequested || _webClient == null ) return null;

				Guid ticketId = Guid.Empty;
				// A null or empty Ticket means the ticket does not exist yet. CreateM42TicketAsync
				// returns its id as text, and an unparsable result leaves ticketId as Guid.Empty.
				if ( ticketInfo.Ticket == null || !ticketInfo.Ticket.HasValue || ticketInfo.Ticket.Equals( Guid.Empty ) ) {
					// Ticket needs to be created and added to wpm as new ticket (e.g. when user not confirmed the new ticket dialog on first frontend paused action)
					var res = await CreateM42TicketAsync( ticketInfo, requestInfo, LogDeep + 1, token );
					if ( token.IsCancellationRequested ) return null;
					if ( !string.IsNullOrEmpty( res ) ) {
						Guid.TryParse( res, out ticketId );
					}
				} else {
					await UpdateM42TicketAsync( ticketInfo, requestInfo, LogDeep + 1, token );
					if ( token.IsCancellationRequested ) return null;
					ticketId = ticketInfo.Ticket.Value;
				}

				// Stores the new id on ticketInfo before ResolveIsTicketAsync and
				// TransformM42TicketAsync run, so those calls see the created ticket.
				if ( ( ticketInfo.Ticket == null || !ticketInfo.Ticket.HasValue || ticketInfo.Ticket.Value == Guid.Empty ) && ticketId != Guid.Empty ) {
					ticketInfo.Ticket = ticketId;
				}

				var isTicket = await ResolveIsTicketAsync( ticketInfo, ticketId, requestInfo, LogDeep + 1, token );
				if ( token.IsCancellationRequested ) return null;

				// Call state transform (set state to new/confirmed)
				if ( isTicket ) {
					// The state transform runs only when ResolveIsTicketAsync reports a ticket. It
					// runs before the pause so the pause applies to the transformed state.
					await TransformM42TicketAsync( ticketInfo, requestInfo, LogDeep + 1, token );
				}

				string url = constUrlActivityPause;

				// ReminderDate, DoNotEscalateWhilePaused and Reason are read with .Value. If any
				// of them is null, an InvalidOperationException is raised, logged by the catch,
				// and the method returns null.
				cApiM42TicketPauseInfo ticket = new cApiM42TicketPauseInfo() {
					ObjectIds = new List<Guid> { ticketId },
					Comments = ticketInfo.Comment,
					ReminderDate = ticketInfo.ReminderDate.Value,
					NotEscalateWhilePaused = ticketInfo.DoNotEscalateWhilePaused.Value,
					Reason = ticketInfo.Reason.Value
				};

				// NullValueHandling.Ignore drops null properties such as a missing Comments from
				// the JSON body.
				string _jsonContent = JsonConvert.SerializeObject( ticket, Formatting.None, new JsonSerializerSettings {
					NullValueHandling = NullValueHandling.Ignore
				} );
				var _content = new StringContent( _jsonContent, Encoding.UTF8, "application/json" );
				var response = await _webClient.HttpEnh.PostAsync( url, _content, token );
				if ( token.IsCancellationRequested ) return null;

				if ( response.IsSuccessStatusCode ) {
					// Writes the resolved id back only while Ticket is still null or empty. This
					// lets UpdateM42TicketUnreadAsync work on the correct ticket.
					ticketInfo.Ticket = ticketInfo.Ticket == null || ticketInfo.Ticket.Value == Guid.Empty ? ticketId : ticketInfo.Ticket;
					await UpdateM42TicketUnreadAsync( ticketInfo, requestInfo, LogDeep + 1, token );
					return string.Empty;
				}
			} catch ( Exception e ) {
				cLogManager.LogException( e );
			} finally {
				if ( cPerformanceLogger.IsActive && requestInfo != null ) { cPerformanceLogger.LogPerformanceEnd( LogDeep, CM, requestInfo.id, requestInfo.created, _startTime ); }
				if ( CM != null ) cLogManager.LogMethodEnd( CM );
			}
			return null;
		}
        /// <summary>
        /// Follows the same create-or-update path as PauseM42TicketAsync but skips the ticket check
        /// and state transform. It then posts one forward entry for the ticket to the role and
        /// person named in ticketInfo.
        /// </summary>
        public async Task<string> ForwardM42TicketAsync(cApiM42Ticket ticketInfo, cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken token) {
			System.Reflection.MethodBase CM = null;
			if ( cLogManager.DefaultLogger.IsDebug ) { CM = System.Reflection.MethodInfo.GetCurrentMethod(); cLogManager.LogMethodBegin( CM ); }
			if ( cPerformanceLogger.IsActive && requestInfo != null ) { if ( CM == null ) CM = System.Reflection.MethodInfo.GetCurrentMethod(); cPerformanceLogger.LogPerformanceStart( LogDeep, CM, requestInfo.id, requestInfo.created ); }
			var _startTime = DateTime.UtcNow;

			try {
				var _webClient = await GetUserWebClient( requestInfo, LogDeep + 1, token );
				if ( token.IsCancellationRequested || _webClient == null ) return null;

				Guid ticketId = Guid.Empty;
				if ( ticketInfo.Ticket == null || !ticketInfo.Ticket.HasValue || ticketInfo.Ticket.Equals( Guid.Empty ) ) {
					// Ticket needs to be created and added to wpm as new ticket (e.g. when user not confirmed the new ticket dialog on first frontend forward action)
					var res = await CreateM42TicketAsync( ticketInfo, requestInfo, LogDeep + 1, token );
					if ( token.IsCancellationRequested ) return null;
					if ( !string.IsNullOrEmpty( res ) ) {
						Guid.TryParse( res, out ticketId );
					}
				} else {
					await UpdateM42TicketAsync( ticketInfo, requestInfo, LogDeep + 1, token );
					if ( token.IsCancellationRequested ) return null;
					ticketId = ticketInfo.Ticket.Value;
				}

				string url = constUrlActivityForward;

				// Null ResponsibleRole or ResponsiblePerson values are left out of the JSON
				// because of the Ignore setting below.
				cApiM42TicketForwardInfo ticket = new cApiM42TicketForwardInfo() {
					Tickets = new List<cApiM42TicketForwardInfo.cTicket>{
						new cApiM42TicketForwardInfo.cTicket {
							Item1 = constActivityTypeIncident,
							Item2 = ticketId
						}
					},
					Comments = ticketInfo.Comment,
					RoleId = ticketInfo.ResponsibleRole,
					UserId = ticketInfo.ResponsiblePerson
				};

				string _jsonContent = JsonConvert.SerializeObject( ticket, Formatting.None, new JsonSerializerSettings {
					NullValueHandling = NullValueHandling.Ignore
				} );
				var _content = new StringContent( _jsonContent, Encoding.UTF8, "application/json" );
				var response = await _webClient.HttpEnh.PostAsync( url, _content, token );
				if ( token.IsCancellationRequested ) return null;

				if ( response.IsSuccessStatusCode ) {
					ticketInfo.Ticket = ticketInfo.Ticket == null || ticketInfo.Ticket.Value == Guid.Empty ? ticketId : ticketInfo.Ticket;
					await UpdateM42TicketUnreadAsync( ticketInfo, requestInfo, LogDeep + 1, token );
					return string.Empty;
				}
			} catch ( Exception e ) {
				cLogManager.LogException( e );
			} finally {
				if ( cPerformanceLogger.IsActive && requestInfo != null ) { cPerformanceLogger.LogPerformanceEnd( LogDeep, CM, requestInfo.id, requestInfo.created, _startTime ); }
				if ( CM != null ) cLogManager.LogMethodEnd( CM );
			}
			return null;
		}
		/// <summary>
		/// Posts the entry as JSON and returns the raw response body on success. It returns null on
		/// cancellation, a non-success status or an exception.
		/// </summary>
		public async Task<string> CreateM42JournalAsync( cCreateJournalEntryInfo journalEntryInfo, cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken token ) {
			System.Reflection.MethodBase CM = null;
			if ( cLogManager.DefaultLogger.IsDebug ) { CM = System.Reflection.MethodInfo.GetCurrentMethod(); cLogManager.LogMethodBegin( CM ); }
			if ( cPerformanceLogger.IsActive && requestInfo != null ) { if ( CM == null ) CM = System.Reflection.MethodInfo.GetCurrentMethod(); cPerformanceLogger.LogPerformanceStart( LogDeep, CM, requestInfo.id, requestInfo.created ); }
			var _startTime = DateTime.UtcNow;

			try {
				var _webClient = await GetUserWebClient( requestInfo, LogDeep + 1, token );
				if ( token.IsCancellationRequested || _webClient == null ) return null;

				string _jsonContent = JsonConvert.SerializeObject( journalEntryInfo, Formatting.None, new JsonSerializerSettings {
					NullValueHandling = NullValueHandling.Ignore
				} );
				var _content = new StringContent( _jsonContent, Encoding.UTF8, "application/json" );
				var response = await _webClient.HttpEnh.PostAsync( constUrlCreateJournalEntry, _content, token );
				if ( token.IsCancellationRequested ) return null;

				if ( response.IsSuccessStatusCode ) {
					string json = await response.Content.ReadAsStringAsync();
					if ( token.IsCancellationRequested ) return null;
					return json;
				}
			} catch ( Exception e ) {
				cLogManager.LogException( e );
			} finally {
				if ( cPerformanceLogger.IsActive && requestInfo != null ) { cPerformanceLogger.LogPerformanceEnd( LogDeep, CM, requestInfo.id, requestInfo.created, _startTime ); }
				if ( CM != null ) cLogManager.LogMethodEnd( CM );
			}
			return null;
		}

		/// <summary>
		/// Only Where is passed through Uri.EscapeDataString. For example, "State = 1" becomes
		/// "State%20%3D%201". Columns and Sort are inserted as they are, so the caller must supply
		/// URL-safe values.
		/// </summary>
		public static string GetFragmentUrlWithParameters( cDataFragmentsParams parameters ) {
			return string.Format( constUrlFragmentsGetList, parameters.Ddname, Uri.EscapeDataString( parameters.Where ), parameters.Columns, parameters.Pagesize, parameters.Pagenumber,
				parameters.Sort );
		}

		/// <summary>
		/// Deletes API token objects whose names match the filter pattern and that expired more
		/// than 24 hours ago. Each object is deleted with its own request, and cancellation stops
		/// the loop between deletes.
		/// </summary>
		public async Task CleanupApiTokensAsync( CancellationToken Token ) {
			System.Reflection.MethodBase CM = null;
			if ( cLogManager.DefaultLogger.IsDebug ) { CM = System.Reflection.MethodInfo.GetCurrentMethod(); cLogManager.LogMethodBegin( CM ); }
			if ( WebClient == null ) return;

			try {
				// first find all tokens that are older than the valid timeframe
				string _strFilter = ( DateTime.UtcNow - TimeSpan.FromHours( 24 ) ).ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss");
				_strFilter = $"Name like 'F4SD_%' and ValidUntil < '{_strFilter}'";

				var _strListToken = await WebClient.GetFragmentListAsync( "PLSTSApiTokenBase", Token, _strFilter, "ID,Name" );
				if ( Token.IsCancellationRequested ) return;

				// deserilalize all available Ids
				if ( !string.IsNullOrEmpty( _strListToken ) ) {
					// Parses each returned row into a cM42IdResult, from which the loop reads Id
					// and Name.
					var lstIds = JsonConvert.DeserializeObject<List<cM42IdResult>>( _strListToken );

					// go through Ids and extract GUID to determine if token is ours
					foreach ( var objId in lstIds ) {
						if ( string.IsNullOrEmpty( objId.Name ) ) { continue; }
						// A name qualifies only if its last 37 characters are "_" followed by a
						// 36-character GUID in hyphenated form. For example, "X_" plus a
						// hyphenated GUID passes, while a name ending in a 32-digit GUID without
						// hyphens fails the underscore check.
						if ( objId.Name.Length < 37 ) { continue; }             // at least enough space for underscore plus GUID / _<GUID>
						string _strGuid = objId.Name.Substring( objId.Name.Length - 37, 37 );
						if ( !_strGuid.StartsWith( "_" ) ) { continue; }			// character before the GUID needs to be _
						_strGuid = _strGuid.Remove( 0, 1 );						// remove _
						Guid _guid;
						// The parsed GUID is only a format check. The delete request targets
						// objId.Id.
						if ( !Guid.TryParse( _strGuid, out _guid ) ) { continue; }
						var _delRequest = new Dictionary<Guid, string> { { objId.Id, "PLSTSApiTokenType" } };
						await WebClient.DeleteObjectsAsync( "F4SD Cockpit", _delRequest, Token );
						if ( Token.IsCancellationRequested ) return;
					}
				}
			} catch ( Exception E ) {
				cLogManager.LogException( E );
			} finally {
				if ( CM != null ) cLogManager.LogMethodEnd( CM );
			}
		}

		/// <summary>
		/// Only the M42WinLogon type is handled, and only for a request with a user id. A cached
		/// bearer token for that user opens a new client, and the remote user record becomes the
		/// result.
		/// </summary>
		public override async Task<cF4SDAdditionalUserInfo> GetAdditionalUserInfo(enumAdditionalAuthentication Type, cF4sdWebRequestInfo RequestInfo, int LogDeep, CancellationToken Token ) {
			System.Reflection.MethodBase CM = null;
			if ( cLogManager.DefaultLogger.IsDebug ) { CM = System.Reflection.MethodInfo.GetCurrentMethod(); cLogManager.LogMethodBegin( CM ); }
			try {
				if ( Type != enumAdditionalAuthentication.M42WinLogon ) return null;
				if (RequestInfo?.userInfo?.Id == null) return null;

				var _uc = (await Collector.TokenCache.GetAsync( RequestInfo.userInfo.Id, cF4SDTokenRegistration.enumTokenType.M42Bearer, RequestInfo, LogDeep + 1 ));
				if ( _uc == null ) return null;

				// A new client is built for this call, so the user's bearer token is not set on
				// the shared WebClient.
				cM42WebClient _m42 = new cM42WebClient( Collector.InfrastructureConfig.M42Wpm.Server, null, true, null, false );
				_m42.SetBearerToken( _uc.secret );

				var _m42Reason = await _m42.Open();
				if ( _m42Reason == cM42WebClient.eReason.ok && _m42.BearerToken != null ) {
					var m42UserInfo = await _m42.GetUserInfoAsync();
					if ( m42UserInfo?.User != null ) {
						// Name is formatted as "LastName, FirstName". ValidUntil is taken from the
						// cached token, so this info expires together with that token.
						var _ret = new cF4SDAdditionalUserInfo {
							internalID = m42UserInfo.User.Id.ToString(),
							Name = m42UserInfo.User.LastName + ", " + m42UserInfo.User.FirstName,
							Type = enumAdditionalAuthentication.M42WinLogon,
							ValidUntil = _uc.validUntil
						};
						return _ret;
					}
				}
			} catch ( Exception E ) {
				cLogManager.LogException( E );
			} finally {
				if ( CM != null ) cLogManager.LogMethodEnd( CM );
			}
			return null;
		}

		/// <summary>
		/// Returns the response body as an untyped Json.NET object, such as a JObject or JArray,
		/// whose shape depends on the endpoint. It returns null when no client is available or the
		/// call fails.
		/// </summary>
		public async Task<Object> GetFragmentListAsync( cDataFragmentsParams fragmentsParams, cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken token ) {
			System.Reflection.MethodBase CM = null;
			if ( cLogManager.DefaultLogger.IsDebug ) { CM = System.Reflection.MethodInfo.GetCurrentMethod(); cLogManager.LogMethodBegin( CM ); }
			if ( cPerformanceLogger.IsActive && requestInfo != null ) { if ( CM == null ) CM = System.Reflection.MethodInfo.GetCurrentMethod(); cPerformanceLogger.LogPerformanceStart( LogDeep, CM, requestInfo.id, requestInfo.created ); }
			var _startTime = DateTime.UtcNow;

			try {
				var _webClient = await GetUserWebClient( requestInfo, LogDeep + 1, token );
				if ( token.IsCancellationRequested || _webClient == null ) return null;

				var response = await _webClient.HttpEnh.GetAsync( GetFragmentUrlWithParameters( fragmentsParams ), token );
				if ( token.IsCancellationRequested ) return null;

				if ( response.IsSuccessStatusCode ) {
					string json = await response.Content.ReadAsStringAsync();
					return JsonConvert.DeserializeObject( json );
				}
			} catch ( Exception e ) {
				cLogManager.LogException( e );
			} finally {
				if ( cPerformanceLogger.IsActive && requestInfo != null ) { cPerformanceLogger.LogPerformanceEnd( LogDeep, CM, requestInfo.id, requestInfo.created, _startTime ); }
				if ( CM != null ) cLogManager.LogMethodEnd( CM );
			}
			return null;
		}

		/// <summary>
		/// Fetches one object by its ci name and id. For example, ci "X" with full true requests
		/// "m42Services/api/data/objects/X/&lt;id in hyphenated form&gt;?full=True".
		/// </summary>
		public async Task<object> GetObjectAsync( string ci, Guid id, bool full, cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken token ) {
			System.Reflection.MethodBase CM = null;
			if ( cLogManager.DefaultLogger.IsDebug ) { CM = System.Reflection.MethodInfo.GetCurrentMethod(); cLogManager.LogMethodBegin( CM ); }
			if ( cPerformanceLogger.IsActive && requestInfo != null ) { if ( CM == null ) CM = System.Reflection.MethodInfo.GetCurrentMethod(); cPerformanceLogger.LogPerformanceStart( LogDeep, CM, requestInfo.id, requestInfo.created ); }
			var _startTime = DateTime.UtcNow;

			try {
				var _webClient = await GetUserWebClient( requestInfo, LogDeep + 1, token );
				if ( token.IsCancellationRequested || _webClient == null ) return null;

				var url = string.Format( constUrlObjectsGetObject, ci, id, full );
				var response = await _webClient.HttpEnh.GetAsync( url, token );
				if ( token.IsCancellationRequested ) return null;

				if ( response.IsSuccessStatusCode ) {
					string json = await response.Content.ReadAsStringAsync();
					if ( token.IsCancellationRequested ) return null;
					return JsonConvert.DeserializeObject( json );
				}
			} catch ( Exception e ) {
				cLogManager.LogException( e );
			} finally {
				if ( cPerformanceLogger.IsActive && requestInfo != null ) { cPerformanceLogger.LogPerformanceEnd( LogDeep, CM, requestInfo.id, requestInfo.created, _startTime ); }
				if ( CM != null ) cLogManager.LogMethodEnd( CM );
			}
			return null;
		}
		#endregion


		#region Helper
		/// <summary>
		/// Drops query parameters with empty values. For example, "a/b?x=1&amp;y=&amp;z=2" becomes
		/// "a/b?x=1&amp;z=2". A placeholder base URI lets Uri split path and query. Values come
		/// back decoded by ParseQueryString and are appended without re-encoding.
		/// </summary>
		private static string RemoveEmptyQueryParameters( string url ) {
			var uri = new Uri( "http://dummy.com/" + url );
			var query = HttpUtility.ParseQueryString( uri.Query );
			var parameters = "";
			foreach ( var key in query.AllKeys ) {
				if ( string.IsNullOrEmpty( query[key] ) ) continue;
				parameters += string.IsNullOrEmpty( parameters ) ? "?" : "&";
				parameters += key + "=" + query[key];
			}
			// Substring(1) removes the leading slash that AbsolutePath always has, so the result
			// stays a relative path.
			string _retUrl = uri.AbsolutePath.Substring( 1 ) + parameters;
			return _retUrl;
		}
        #endregion

        #region ISearchResultRelationProvider
        /// <summary>
        /// Ticket is the only information class this provider answers.
        /// </summary>
        public HashSet<enumFasdInformationClass> GetSupportedInformationClasses() {
            return new HashSet<enumFasdInformationClass>() { enumFasdInformationClass.Ticket };
        }
        /// <summary>
        /// Relations come from getTicketUsage. Any exception is logged and yields null instead of
        /// an empty result.
        /// </summary>
        public async Task<cF4sdStagedSearchResultRelations> GetRelationsAsync(IEnumerable<cF4sdConnectorIds> ids, enumFasdInformationClass informationClass, int age, CancellationToken token = default) {
            try {
                List<cF4sdApiSearchResultRelation> relations = await getTicketUsage(ids, token, null, 0);

                return new cF4sdStagedSearchResultRelations() {
                    Relations = relations
                };
            } catch (Exception ex) {
                cLogManager.LogException(ex);
            }

            return null;
        }
        #endregion

        /// <summary>
        /// Returns 0 when IdRemote already holds a hyphenated GUID, and 1 after filling IdRemote
        /// from the remote user record. It returns -1 when neither the bearer path nor the API-key
        /// path yields a user.
        /// </summary>
        public override async Task<int> ValidateTokenInfo( cDataHistoryCollectorTokenCache.cTokenInfo tokenInfo )
        {
            Guid _remoteId;
            // "D" accepts only the 36-character hyphenated form, so an id in another GUID format
            // goes through a fresh lookup.
            if (Guid.TryParseExact(tokenInfo?.IdRemote, "D", out _remoteId))
                return 0;

            if (tokenInfo.type == cF4SDTokenRegistration.enumTokenType.M42Bearer) {
                // The bearer token is set directly and checked by opening a throwaway client.
                // "using" disposes that client on every exit path.
                using var client = new cM42WebClient(Collector.InfrastructureConfig.M42Wpm.Server, null, null, null, false);
                client.SetBearerToken(tokenInfo.secret);
                var _reason = await client.Open();
                if (_reason == cM42WebClient.eReason.ok) {
                    var userInfo = await client.GetUserInfoAsync();
                    if (userInfo?.User != null) {           // local connector user
                        tokenInfo.IdRemote = userInfo.User.Id.ToString();
                        return 1;
                    }
                }
            }

            if (tokenInfo.type == cF4SDTokenRegistration.enumTokenType.M42Api) {
                // The API-key logon uses the secret of a new instance obtained from GetNewInstance
                // rather than tokenInfo.secret. It runs with an uncancellable token.
                var _ti = tokenInfo.GetNewInstance();
                using var client = new cM42WebClient(Collector.InfrastructureConfig.M42Wpm.Server, null, null, null, false);
                var _reason = await client.LogonWithApiKeyAsync(_ti.secret, new CancellationToken());
                if (_reason == cM42WebClient.eReason.ok) {
                    var userInfo = await client.GetUserInfoAsync();
                    if (userInfo?.User != null) {           // local connector user
                        tokenInfo.IdRemote = userInfo.User.Id.ToString();
                        return 1;
                    }
                }
            }

            return -1;
        }

        /// <summary>
        /// Token payload fields. The lower-case accessToken and expiresIn names map directly to
        /// JSON properties of the same spelling under default Json.NET settings.
        /// </summary>
        public class cM42ApiTokenModel {
			public string ApiToken { get; set; }
			public string Name { get; set; }
			public bool? Enabled { get; set; }
			public DateTime? ValidUntil { get; set; }
			public string UserId { get; set; }
			public string accessToken { get; set; }
			public int expiresIn { get; set; }
		}
		private partial class cApiTokenRequestModelBase {
			public string Name { get; set; }
		}

    }
}
