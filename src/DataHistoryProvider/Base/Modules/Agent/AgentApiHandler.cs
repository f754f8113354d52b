/*
 * Gets an OAuth token from the agent's token endpoint using client credentials, then makes agent
 * API calls through the shared HTTP base class. privLogonAsync stores the bearer token, a scaled
 * expiry and the online flag in base-class members, and also puts the logon result in the static
 * cAgentApiLogonInfo.Instance. Request<T> logs on first, resolves the relative path against the
 * logon URL and binds the reply to the result type.
 */
using LORDALIX.HTTP;
using Newtonsoft.Json;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace LORDALIX.DataHistoryProvider.Base.Modules.Agent
{
  class AgentApiHandler : cHttpApiBase
  {
    private readonly Uri _baseUrl;

    private const string _agentLoginPath = "connect/token";
    private readonly FASD.Base.cAgentApiConfiguration _agentConfig;

    public AgentApiHandler(FASD.Base.cAgentApiConfiguration agentConfig)
          : base("Agent ID tenant",
                 $"{agentConfig.ApiUrl}/{agentConfig.LogonUrl}",
                 null,
                 null)
    {
      _agentConfig = agentConfig;
      // Paths are resolved against this URI by standard Uri rules, so the trailing slash matters:
      // a base path of /auth/v1 plus connect/token gives /auth/connect/token, while /auth/v1/
      // gives /auth/v1/connect/token.
      _baseUrl = new Uri(_agentConfig.LogonUrl);

      AlwaysReturnContent = true;
    }

    private protected override async Task<bool> privLogonAsync(cOAuthLogonInfo logonInfo)
    {
      try
      {
        var postData = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>()
        {
          new System.Collections.Generic.KeyValuePair<string, string>("grant_type", "client_credentials"),
          new System.Collections.Generic.KeyValuePair<string, string>("client_id",   logonInfo.ClientID),
          new System.Collections.Generic.KeyValuePair<string, string>("client_secret", logonInfo.ClientSecret)
        };

        var formData = new System.Net.Http.FormUrlEncodedContent(postData);

        var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, new Uri(_baseUrl, _agentLoginPath))
        {
          Content = formData
        };

        using (var httpClient = new System.Net.Http.HttpClient())
        {
          var response = await httpClient.SendAsync(request);

          // Only 200 counts as success; any other status, other 2xx codes included, is logged at
          // Debug level with the response body and the method returns false.
          if (response.StatusCode != System.Net.HttpStatusCode.OK)
          {
            var responseMessage = await response.Content.ReadAsStringAsync();
            Logging.cLogManager.LogEntry($"F4SD Agent Logon failed. StatusCode: {response.StatusCode}", Logging.LogLevels.Debug);
            Logging.cLogManager.LogEntry($"F4SD Agent Logon failed. Response: {responseMessage}", Logging.LogLevels.Debug);

            return false;
          }

          var responseContent = await response.Content.ReadAsStringAsync();
          // A reply without token_type leaves TokenType null and the Equals call throws; the catch
          // below turns that into false like any other failure.
          var logonResult = JsonConvert.DeserializeObject<FASD.Communication.Agent.cAgentApiLogonInfo>(responseContent);
          if (!logonResult.TokenType.Equals("Bearer", StringComparison.OrdinalIgnoreCase))
          {
            Logging.cLogManager.LogEntry("F4SD Agent Access token is not of type 'Bearer'.", Logging.LogLevels.Debug);
            return false;
          }

          FASD.Communication.Agent.cAgentApiLogonInfo.Instance = logonResult;
          AccessToken = logonResult.AccessToken;
          // The expiry lifetime is scaled by RelogonFactor, e.g. 3600 seconds with a factor of 0.8
          // gives a local expiry 2880 seconds from now.
          TokenExpiresIn = DateTime.UtcNow + TimeSpan.FromSeconds(logonResult.SecondsTillTokenExpires * RelogonFactor);
          IsOnline = true;
        }

        return true;
      }
      catch (Exception ex)
      {
        Logging.cLogManager.LogException(ex);
        return false;
      }
    }

    internal async Task<T> Request<T>(
      string url,
      eHttpMethod httpMethod = eHttpMethod.get,
      object bodyData = null,
      CancellationToken token = default(CancellationToken)
    ) where T : FASD.Communication.Agent.AgentApiResult
    {
      // Logon runs before every typed request with the client ID and secret from the
      // configuration; the tenant passed here is fixed text.
      await LogonAsync(new cOAuthLogonInfo()
      {
        ClientID = _agentConfig.ClientId,
        ClientSecret = _agentConfig.ClientSecret,
        Tenant = "F4SD Agent"
      });

      var agentUrl = new Uri(_baseUrl, url);

      var requestResult = await privRequestAsync(
        agentUrl.ToString(),
        httpMethod,
        bodyData,
        token: token
      );

      (requestResult as Newtonsoft.Json.Linq.JToken)?.ToObject<T>();
      // The reply object is written to JSON text and read back, so whatever shape privRequestAsync
      // returned is bound to T through its JsonProperty names.
      var serialized = JsonConvert.SerializeObject(requestResult);
      var deserialized = JsonConvert.DeserializeObject<T>(serialized);
      return deserialized;
    }

    internal async Task Request(
      string url,
      eHttpMethod httpMethod = eHttpMethod.get,
      object bodyData = null
    )
    {
      // Unlike Request<T>, this overload calls no LogonAsync before sending, and it throws away
      // any reply.
      await privRequestAsync(
        new Uri(_baseUrl, url).ToString(),
        httpMethod,
        bodyData
      );
    }
  }
}
