/*
 * Links a user to the M42 portal: marks M42 Windows logon as possible, checks whether the user
 * exists there, and uses the token cache to fetch the portal user and add roles from their group
 * memberships. AddM42UserInfosAsync prefers a cached M42Api token, trades it for a bearer token
 * and caches that bearer. When there is no valid API token, it falls back to a cached M42Bearer
 * token. AcquireM42ApiTokenAsync logs on with the Windows login name, can check the API
 * permission, asks the portal for a new API token and caches it as M42Api, which is the entry
 * AddM42UserInfosAsync looks for first. Both methods log exceptions instead of throwing them.
 */
using LORDALIX.FASD.Base;
using LORDALIX.Logging;
using LORDALIX.Matrix42.WebClient;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.DirectoryServices.AccountManagement;
using SysaRo.DataSources;

namespace LORDALIX.DataHistoryProvider
{
  public partial class cDataHistoryCollectorM42Wpm : cDataHistoryCollectorModule, ISearchResultRelationProvider
  {
    private partial class cApiTokenRequestModelBase
    {
      /// <summary>
      /// Serialized as the JSON body of the CreateApiToken request; the same day count also goes
      /// into the query string.
      /// </summary>
      public int ExpirationDays { get; set; }
    }

    private class cM42IdResult
    {
      public Guid Id { get; set; }
      public string Name { get; set; }
    }

    /// <summary>
    /// Fills userInfo in place and returns nothing; on any exception it logs the error and leaves
    /// userInfo with whatever was already set.
    /// </summary>
    internal async Task AddM42UserInfosAsync(cF4sdUserInfo userInfo, CancellationToken Token, cF4sdWebRequestInfo requestInfo, int LogDeep)
    {
      MethodBase LT_method = null;
      // LT_method is set only when debug or performance logging is on, and the finally block ends
      // the method log only when it was set.
      if(cLogManager.DefaultLogger.IsDebug) { LT_method = MethodBase.GetCurrentMethod(); cLogManager.LogMethodBegin(LT_method); }
      if (cPerformanceLogger.IsActive && requestInfo != null) { if (LT_method == null) LT_method = MethodBase.GetCurrentMethod(); cPerformanceLogger.LogPerformanceStart(LogDeep, LT_method, requestInfo.id, requestInfo.created); }
      DateTime LT_start = DateTime.UtcNow;
      try
      {
        // M42WinLogon is always offered as a possible logon, even when the user is not found; the
        // Contains check keeps it from being added twice.
        if (userInfo.possibleLogons == null) userInfo.possibleLogons = new List<enumAdditionalAuthentication>();
        if (!userInfo.possibleLogons.Contains(enumAdditionalAuthentication.M42WinLogon)) userInfo.possibleLogons.Add(enumAdditionalAuthentication.M42WinLogon);
        M42UserUserInfo M42UserUserInfo = await GetM42UserInfoAsync(userInfo.AdSid, Token);
        if (Token.IsCancellationRequested) return;
        // additionalLogons gets M42WinLogon only when a portal user was found for the AD SID.
        if (M42UserUserInfo?.User != null)
        {
          if (userInfo.additionalLogons == null) userInfo.additionalLogons = new List<enumAdditionalAuthentication>();
          if (!userInfo.additionalLogons.Contains(enumAdditionalAuthentication.M42WinLogon)) userInfo.additionalLogons.Add(enumAdditionalAuthentication.M42WinLogon);
        }

        // Without a token cache the method stops here, so no roles are added.
        if (Collector.TokenCache != null)
        {
          cM42UserInfoResult userInfoResult = null;
          cDataHistoryCollectorTokenCache.cTokenInfo tokenInfo = await Collector.TokenCache.GetAsync(userInfo.Id, cF4SDTokenRegistration.enumTokenType.M42Api, requestInfo, LogDeep + 1);
          // A valid API token is used before any cached bearer token.
          if (tokenInfo?.IsValid() == true)
          {
            cM42WebClient ApiWebClient = new cM42WebClient(Collector.InfrastructureConfig.M42Wpm.Server);
            cM42WebClient.eReason reason = await ApiWebClient.LogonWithApiKeyAsync(tokenInfo.secret, Token);
            if (reason == cM42WebClient.eReason.ok && ApiWebClient.BearerToken != null)
            {
              userInfoResult = await ApiWebClient.GetUserInfoAsync();

              // The new bearer is cached as M42Bearer, which lets the else branch reuse it later
              // without logging on with the API key again.
              cF4SDTokenRegistration tr = new cF4SDTokenRegistration() { TokenType = cF4SDTokenRegistration.enumTokenType.M42Bearer, UserId = userInfo.Id, Secret = ApiWebClient.BearerToken, IdRemote = userInfoResult.User.ObjectID?.ToString("D") };
              await Collector.TokenCache.SetAsync(tr, GetTokenValidityPeriod(ApiWebClient.BearerLifeTime), Token, requestInfo, LogDeep + 1);
              if (Token.IsCancellationRequested) return;
              if (userInfo.ValidLogonsUntil == null) userInfo.ValidLogonsUntil = new Dictionary<enumAdditionalAuthentication, cF4SDTokenValidityPeriod>();
              // The reported logon validity comes from the API token's validUntil and renewUntil,
              // not from the bearer's lifetime.
              userInfo.ValidLogonsUntil[enumAdditionalAuthentication.M42WinLogon] = cF4SDTokenValidityPeriod.Create(tokenInfo.validUntil, tokenInfo.renewUntil);
            }
          }
          else
          {
            tokenInfo = await Collector.TokenCache.GetAsync(userInfo.Id, cF4SDTokenRegistration.enumTokenType.M42Bearer, requestInfo, LogDeep + 1);
            if (tokenInfo?.IsValid() == true)
            {
              cM42WebClient ApiWebClient = new cM42WebClient(Collector.InfrastructureConfig.M42Wpm.Server);
              ApiWebClient.SetBearerToken(tokenInfo.secret);
              // User info is read only when Open with the cached bearer returns ok.
              cM42WebClient.eReason reason = await ApiWebClient.Open();
              if (reason == cM42WebClient.eReason.ok)
              {
                userInfoResult = await ApiWebClient.GetUserInfoAsync();
                if (userInfo.ValidLogonsUntil == null) userInfo.ValidLogonsUntil = new Dictionary<enumAdditionalAuthentication, cF4SDTokenValidityPeriod>();
                userInfo.ValidLogonsUntil[enumAdditionalAuthentication.M42WinLogon] = cF4SDTokenValidityPeriod.Create(tokenInfo.validUntil, tokenInfo.renewUntil);
              }
            }
          }

          // Roles are looked up whichever branch produced userInfoResult, keyed by the remote user
          // Id.
          if (userInfoResult?.User?.Id != null)
          {
            List<cF4SDMembershipGroup> roles = await GetF4SDRoles(userInfoResult.User.Id.Value, Token);
            if (roles?.Count > 0) Collector.AddRolesByMembership(userInfo, roles);
          }
        }
      }
      catch (Exception e)
      {
        cLogManager.LogException(e, LogLevels.Error);
      }
      finally { 
        if (cPerformanceLogger.IsActive && requestInfo!=null) cPerformanceLogger.LogPerformanceEnd(LogDeep, LT_method, requestInfo?.id, requestInfo?.created, LT_start);
        if (LT_method != null) cLogManager.LogMethodEnd(LT_method); 
      };
    }

    /// <summary>
    /// Returns the new API token's validUntil in UTC. It returns DateTime.MinValue on cancellation,
    /// logon failure, a missing permission, a status other than OK or an exception.
    /// </summary>
    internal async Task<DateTime> AcquireM42ApiTokenAsync(cF4SDTokenRegistration TokenRegistration, cM42UserInfoResult UserInfo, CancellationToken Token, cF4sdWebRequestInfo requestInfo, int LogDeep)
    {
      MethodBase LT_method = null;
      if(cLogManager.DefaultLogger.IsDebug) { LT_method = MethodBase.GetCurrentMethod(); cLogManager.LogMethodBegin(LT_method); }
      cF4sdPerformanceCounter LT_counter = cPerformanceLogger.IsActive ? cPerformanceLogger.LogPerformanceStart(LogDeep, LT_method, requestInfo?.id, requestInfo?.created) : null;
      DateTime LT_start = DateTime.UtcNow;
      try
      {
        cM42WebClient ApiWebClient = new cM42WebClient(Collector.InfrastructureConfig.M42Wpm.Server);
        string UserLogon = UserInfo?.User?.LoginName;
        if (Token.IsCancellationRequested) return DateTime.MinValue;

        // The logon uses the login name of the already known portal user; the bearer client it
        // sets up sends the token request.
        cM42WebClient.eReason reason = await ApiWebClient.LogonWinAsync(UserLogon, Token);

        if (reason != cM42WebClient.eReason.ok)
        {
          cLogManager.DefaultLogger.LogExplicit($"CreateApiTokenWin: Logon Failed {reason}  {ApiWebClient.Server}", LogLevels.Debug);
          return DateTime.MinValue;
        }

        // The permission check runs only when configured. A missing user Id is sent as Guid.Empty.
        if (Collector.InfrastructureConfig.M42Wpm.CheckHasApiPermission)
        {
          string permissions_raw = await ApiWebClient.GetUserPermissions(UserInfo?.User?.Id??Guid.Empty);
          if(!HasUserApiPermission(permissions_raw))
          {
            cLogManager.DefaultLogger.LogExplicit($"CreateApiTokenWin: Logon Failed User {UserLogon} {ApiWebClient.Server}may not WEB_API_LOGIN", LogLevels.Warning);
            return DateTime.MinValue;
          }
          if (Token.IsCancellationRequested) return DateTime.MinValue;
        }

        uint expiryDays = Collector.InfrastructureConfig.M42Wpm.ApiTokenExpiryDays;
        cM42ApiTokenModel apicred;

        // The name is made from the machine name and the user Id in "D" format, for example
        // "HOST-" followed by the 36-character hyphenated Guid.
        string apiName = System.Environment.MachineName + "-" + TokenRegistration.UserId.ToString("D");
        string query = "/api/2/CreateApiToken?name=" + apiName + "&tokenType=Api&expires=" + expiryDays.ToString();

        string getApiKeyBodyJson = JsonConvert.SerializeObject(new cApiTokenRequestModelBase() { ExpirationDays = (int)expiryDays }, Formatting.None);

        using (StringContent httpContent = new StringContent(getApiKeyBodyJson, Encoding.UTF8, "application/json"))
        {
          // Both the response and the request content are disposed when these using blocks end, so
          // the body is read into data first.
          using (HttpResponseMessage response = await ApiWebClient.BearerClient.PostAsync(query, httpContent, Token))
          {
            if (Token.IsCancellationRequested) return DateTime.MinValue;
            string data = await response.Content.ReadAsStringAsync();
            if (Token.IsCancellationRequested) return DateTime.MinValue;

            // Any status other than 200 is logged at Debug level and ends with DateTime.MinValue;
            // nothing is cached.
            if (response.StatusCode != System.Net.HttpStatusCode.OK)
            {
              switch (reason)
              {
                case cM42WebClient.eReason.neverLogon:
                  cLogManager.DefaultLogger.LogExplicit($"CreateApiTokenWin: Logon Failed neverLogon; {ApiWebClient.Server}", LogLevels.Debug);
                  break;
                case cM42WebClient.eReason.lock_out:
                  cLogManager.DefaultLogger.LogExplicit($"CreateApiTokenWin: Logon Failed locked out; {ApiWebClient.Server}", LogLevels.Debug);
                  break;
                case cM42WebClient.eReason.no_bearerToken:
                  cLogManager.DefaultLogger.LogExplicit($"CreateApiTokenWin: Logon Failed no bearerToken; {ApiWebClient.Server}", LogLevels.Debug);
                  break;
                default:
                  cLogManager.DefaultLogger.LogExplicit($"CreateApiTokenWin: Logon Failed {reason}  {ApiWebClient.Server}", LogLevels.Debug);
                  break;
              }

              return DateTime.MinValue;
            }

            // apicred supplies expiresIn in seconds and the accessToken secret.
            apicred = Newtonsoft.Json.JsonConvert.DeserializeObject<cM42ApiTokenModel>(data);
            if (Token.IsCancellationRequested) return DateTime.MinValue;
          }
        }

        DateTime now = DateTime.UtcNow;
        // For example, expiresIn 3600 gives validUntil one hour from now.
        DateTime validUntil = now.AddSeconds(apicred.expiresIn);
        // With expiryDays 30, renewUntil is 32 days from now. uint.MaxValue is handled separately
        // as 3650 days, because expiryDays + 2 would wrap around in uint arithmetic.
        DateTime renewUntil = expiryDays == uint.MaxValue ? now.AddDays(3650) : now.AddDays(expiryDays + 2);

        // The token is stored with secret type Hashed under M42Api, so a later
        // AddM42UserInfosAsync finds it and trades it for a bearer.
        cF4SDTokenRegistration nt = new cF4SDTokenRegistration() { TokenType = cF4SDTokenRegistration.enumTokenType.M42Api, UserId = TokenRegistration.UserId, SecretType = cF4SDTokenRegistration.enumSecretType.Hashed, Secret = apicred.accessToken, IdRemote= UserInfo?.User?.Id?.ToString("D") };
        await Collector.TokenCache.SetAsync(nt, cF4SDTokenValidityPeriod.Create(validUntil, renewUntil), Token, requestInfo, LogDeep + 1);
        return validUntil;
      }
      catch (Exception e)
      {
        // Exceptions are logged and turned into DateTime.MinValue, so callers only see the
        // sentinel.
        cLogManager.LogException(e);
        return DateTime.MinValue;
      }
      finally { 
        if (cPerformanceLogger.IsActive && requestInfo!=null) cPerformanceLogger.LogPerformanceEnd(LogDeep, LT_method, requestInfo?.id, requestInfo?.created, LT_start);
        if (LT_method != null) cLogManager.LogMethodEnd(LT_method); 
      };
    }
  }
}
