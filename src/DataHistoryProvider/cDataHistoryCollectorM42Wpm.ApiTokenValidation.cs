/*
 * Validates a stored M42 API token and, when the registration asks for it, replaces the user's M42
 * API token with a new one. ValidateTokenAsync logs on to the configured M42 server with the token
 * secret as bearer. It may call CreateApiToken, then collects roles from the user's group
 * memberships and returns the logon validity together with those roles. CreateApiToken deletes
 * earlier token objects with the same derived name, requests a new token and stores it in the
 * collector's token cache. ResolveIsTicketAsync decides from a ticket's additional values and only
 * then asks the server by id.
 */
using LORDALIX.FASD.Base;
using LORDALIX.Logging;
using LORDALIX.Matrix42;
using LORDALIX.Matrix42.WebClient;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LORDALIX.DataHistoryProvider
{
	public partial class cDataHistoryCollectorM42Wpm : cDataHistoryCollectorModule, SysaRo.DataSources.ISearchResultRelationProvider
	{
		/// <summary>
		/// Returns the new token's ValidUntil, or DateTime.MinValue when opening the client fails,
		/// the call is cancelled, the POST is not successful, the token is empty or already
		/// expired, or an exception is caught; callers compare the result with UtcNow, so MinValue
		/// reads as failure.
		/// </summary>
		private async Task<DateTime> CreateApiToken(cF4SDTokenRegistration TokenRegistration, cM42UserInfoResult UserInfo, CancellationToken Token, cF4sdWebRequestInfo requestInfo, int LogDeep)
		{
			// CM is only filled when debug or performance logging is active, and the finally block
			// logs the method end only in that case.
			MethodBase CM = null;
			DateTime _startTime;
			if (cLogManager.DefaultLogger.IsDebug)
			{
				CM = System.Reflection.MethodBase.GetCurrentMethod();
				cLogManager.LogMethodBegin(CM);
			}
			if (cPerformanceLogger.IsActive && requestInfo != null)
			{
				if (CM == null) CM = System.Reflection.MethodBase.GetCurrentMethod();
				cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created);
			}
			_startTime = DateTime.UtcNow;
			try
			{
				// Missing names become empty strings, so a user Doe, John gives "F4SD_Doe_John_"
				// followed by the id; the same name is used to find old tokens and to name the new
				// one.
				string nameApiToken = $"F4SD_{UserInfo?.User?.LastName ?? ""}_{UserInfo?.User?.FirstName ?? ""}_{UserInfo?.User?.Id}";

				cM42WebClient client = new cM42WebClient(Collector.InfrastructureConfig.M42Wpm.Server, null, true, null, false);
				client.SetBearerToken(UserInfo.BearerToken);
				var reason = await client.Open();
				if (reason != cM42WebClient.eReason.success)
				{
					return DateTime.MinValue;
				}
				// Single quotes are doubled so a name such as O'Neil stays inside the filter's
				// string literal.
				string result = await client.GetFragmentListAsync("PLSTSApiTokenBase", Token, $"Name='{nameApiToken.Replace("'", "''")}'");
				if (!string.IsNullOrEmpty(result))
				{
					var deserialized = JsonConvert.DeserializeObject<List<cM42IdResult>>(result);
					foreach (var item in deserialized)
					{
						var deleteObj = new Dictionary<Guid, string>(){
							{item.Id, "PLSTSApiTokenType"}
						};
						// Each match is deleted in its own call; on cancellation the loop stops,
						// and tokens deleted up to then stay deleted.
						await client.DeleteObjectsAsync("F4SD Cockpit", deleteObj, Token);
						if (Token.IsCancellationRequested)
							return DateTime.MinValue;

					}
				}

				// ExpirationDays falls back to the 30-day lifetime when the collector, its config
				// or the M42 section is null.
				cApiTokenRequestModelBase data = new cApiTokenRequestModelBase()
				{
					Name = nameApiToken,
					ExpirationDays = (int?)Collector?.InfrastructureConfig?.M42Wpm?.ApiLifetime ?? (int)cDataHistoryConfigM42Wpm.enumApiTokenLifetime.days30
				};
				string json = JsonConvert.SerializeObject(data);
				StringContent dataJson = new StringContent(json, Encoding.UTF8, "application/json");

				var objResult = await client.Http.PostAsync(constUrlGenerateApiTokenForMe, dataJson);
				if (Token.IsCancellationRequested)
					return DateTime.MinValue;

				// Request Token
				var objResultStr = await objResult.Content.ReadAsStringAsync();
				if (Token.IsCancellationRequested)
					return DateTime.MinValue;

				// Get Token
				if (objResult.IsSuccessStatusCode)
				{
					var apiTokenModel = JsonConvert.DeserializeObject<cM42ApiTokenModel>(objResultStr);
					// A token is accepted only if it is non-empty and not yet expired.
					if (!string.IsNullOrEmpty(apiTokenModel?.ApiToken) && apiTokenModel?.ValidUntil >= DateTime.UtcNow)
					{
						var validUntil = apiTokenModel.ValidUntil.Value;
						// The cache entry ends one day before the real expiry, so a token valid
						// until the 10th is cached only until the 9th.
						var cacheValidUntil = validUntil.AddDays(-1);

						// AutoCreatePermanent is false, so validating this new token later does
						// not trigger another token creation.
						cF4SDTokenRegistration apiTokenRegistration = new cF4SDTokenRegistration()
						{
							TokenType = cF4SDTokenRegistration.enumTokenType.M42Api,
							Name = apiTokenModel?.Name,
							Secret = apiTokenModel.ApiToken,
							UserId = TokenRegistration.UserId,
							IdRemote = UserInfo?.User?.Id?.ToString("D"),
							AutoCreatePermanent = false
						};
						await Collector.TokenCache.SetAsync(apiTokenRegistration, cF4SDTokenValidityPeriod.Create(validUntil, cacheValidUntil), Token, requestInfo, LogDeep + 1);
						if (Token.IsCancellationRequested)
							return DateTime.MinValue;

						return validUntil;
					}
				}
			}
			catch (Exception exp)
			{
				cLogManager.LogException(exp, LogLevels.Error);
			}
			finally
			{
				if (cPerformanceLogger.IsActive && requestInfo != null)
				{
					cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime);
				}
				if (CM != null) cLogManager.LogMethodEnd(CM);
			}
			return DateTime.MinValue;
		}
		/// <summary>
		/// Returns null for other token types, a missing server or secret, a failed logon,
		/// cancellation, a failed token creation or an exception.
		/// </summary>
		public async Task<cF4SdUserInfoChange> ValidateTokenAsync(cF4SDTokenRegistration TokenRegistration, CancellationToken Token, cF4sdWebRequestInfo requestInfo = null, int LogDeep = 0)
		{
			MethodBase CM = null;
			DateTime _startTime;
			if (cLogManager.DefaultLogger.IsDebug)
			{
				CM = System.Reflection.MethodBase.GetCurrentMethod();
				cLogManager.LogMethodBegin(CM);
			}
			if (cPerformanceLogger.IsActive && requestInfo != null)
			{
				if (CM == null) CM = System.Reflection.MethodBase.GetCurrentMethod();
				cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created);
			}
			_startTime = DateTime.UtcNow;
			try
			{
				// Only M42Api registrations with both a server and a secret are checked.
				if (TokenRegistration?.TokenType == cF4SDTokenRegistration.enumTokenType.M42Api && !string.IsNullOrEmpty(Collector?.InfrastructureConfig?.M42Wpm.Server) && !string.IsNullOrEmpty(TokenRegistration?.Secret))
				{
					var UserInfo = await cM42WebClient.LogonBearer(Collector.InfrastructureConfig.M42Wpm.Server, TokenRegistration.Secret, Token, null, true, true);
					if (Token.IsCancellationRequested)
						return null;

					// The registration is changed in place: IdRemote takes the user's ObjectID,
					// while the new token's registration in CreateApiToken uses User.Id.
					if (UserInfo != null)
					{
						// Check Token
						if (UserInfo.BearerValidUntil > DateTime.UtcNow && TokenRegistration.AutoCreatePermanent && UserInfo.User?.Id != null)
						{
							// Refresh token
							TokenRegistration.IdRemote = UserInfo.User.ObjectID?.ToString("D");

							// Create API Token

							var validUntil = await CreateApiToken(TokenRegistration, UserInfo, Token, requestInfo, LogDeep + 1);
							if (Token.IsCancellationRequested)
								return null;
							// A DateTime.MinValue result from CreateApiToken fails here, so a
							// failed token creation rejects the whole validation.
							if (validUntil < DateTime.UtcNow)
								return null;

						}

						// The logon validity is derived from the bearer expiry, not from a newly
						// created API token.
						var validUntilToken = GetTokenValidityPeriod(UserInfo.BearerValidUntil);
						var roles = new List<string>();
						if (UserInfo?.User?.Id != null)
						{
							// Assign Roles
							var groupMemberships = await GetF4SDRoles(UserInfo.User.Id.Value, Token);
							// Roles stay empty when the user has no id or no memberships.
							if (groupMemberships?.Count > 0) Collector.AddRolesByMembership(roles, groupMemberships, requestInfo?.userInfo?.Name);
						}

						cF4SdUserInfoChange UserInfoChange = new cF4SdUserInfoChange()
						{
							ValidLogonsUntil = new Dictionary<enumAdditionalAuthentication, cF4SDTokenValidityPeriod>() { { enumAdditionalAuthentication.M42WinLogon, validUntilToken } },
							Roles = roles
						};
						return UserInfoChange;
					}
				}
			}
			catch (Exception exp)
			{
				cLogManager.LogException(exp, LogLevels.Error);
			}
			finally
			{
				if (cPerformanceLogger.IsActive && requestInfo != null)
				{
					cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime);
				}
				if (CM != null) cLogManager.LogMethodEnd(CM);
			}
			return null;
		}

		/// <summary>
		/// Checks IsTicket as a boxed true, then TypeID, then ActivityType; any match returns true
		/// without a server call, and an empty ticket id returns false without one.
		/// </summary>
		private async Task<bool> ResolveIsTicketAsync(cApiM42Ticket ticketInfo, Guid ticketId, cF4sdWebRequestInfo requestInfo, int logDeep, CancellationToken token)
		{
			if (ticketInfo != null && ticketInfo.AdditionalValues != null)
			{
				if (ticketInfo.AdditionalValues.TryGetValue("IsTicket", out var val) && val is bool && (bool)val)
				{
					return true;
				}
				if (ticketInfo.AdditionalValues.TryGetValue("TypeID", out var typeID) && IsTicketActivityTypeValue(typeID))
				{
					return true;
				}
				if (ticketInfo.AdditionalValues.TryGetValue("ActivityType", out var actType) && IsTicketActivityTypeValue(actType))
				{
					return true;
				}
			}
			return ticketId != Guid.Empty && await IsTicketActivityAsync(ticketId, requestInfo, logDeep, token);
		}
	}
}
