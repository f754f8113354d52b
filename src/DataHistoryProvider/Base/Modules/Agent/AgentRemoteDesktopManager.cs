/*
 * Controls remote-desktop sessions through the agent API: it starts a connection for a client,
 * polls the connection's status and ends it, each through a REST path under phoenix-connections.
 * All calls use one AgentApiHandler built from the configuration, so they share its token and
 * logon state.
 */
using LORDALIX.DataHistoryProvider.Base.DataSources;
using LORDALIX.FASD.Base;
using LORDALIX.FASD.Communication.Agent;
using LORDALIX.HTTP;
using Newtonsoft.Json;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace LORDALIX.DataHistoryProvider.Base.Modules.Agent
{
  /// <summary>
  /// Filled from the JSON reply of the start call, so these property names must match that reply.
  /// </summary>
  public class AgentRemoteConnectionInfo : AgentApiResult
  {
    [JsonProperty("connectionId")]
    public Guid ConnectionId { get; set; }

    [JsonProperty("phoenixServiceUrl")]
    public Uri ServiceUrl { get; set; }

    [JsonProperty("secret")]
    public string Secret { get; set; }
  }

  /// <summary>
  /// Passed as the body of the start request under the JSON names below.
  /// </summary>
  public class AgentRemoteClientInfo
  {
    [JsonProperty("orgCode")]
    public int OrganisationCode { get; set; }

    [JsonProperty("deviceCode")]
    public int DeviceCode { get; set; }

    [JsonProperty("accountCode")]
    public int AccountCode { get; set; }
  }

  public class AgentRemoteDesktopManager : IRemoteDesktopManager<
        AgentRemoteConnectionInfo,
        AgentRemoteClientInfo,
        AgentRemoteConnectionStatusDto
    >
  {
    private readonly AgentApiHandler _agentApiHandler;

    public AgentRemoteDesktopManager(
        cAgentApiConfiguration agentConfig
    )
    {
      _agentApiHandler = new AgentApiHandler(agentConfig);
    }

    #region Remote Desktop Connection
    public async Task<AgentRemoteConnectionStatusDto> GetConnectionStatus(
      Guid connectionId
    )
    {
      var connectionStatus = await _agentApiHandler.Request<AgentRemoteConnectionStatusDto>(
        $"api/management/lordalix/phoenix-connections/{connectionId}/status"
      );

      return connectionStatus;
    }

    public async Task<AgentRemoteConnectionInfo> InitiateConnectionOfClient(
      AgentRemoteClientInfo clientInfos,
      bool isElevated,
      CancellationToken token
    )
    {
      string url = "api/management/lordalix/phoenix-connections";
      // An elevated request goes to the /admin sub-path; otherwise the same POST targets the
      // collection path itself.
      if (isElevated)
        url += "/admin";

      var connectionInfo = await _agentApiHandler.Request<AgentRemoteConnectionInfo>(
        url,
        eHttpMethod.post,
        clientInfos,
        token
      );

      return connectionInfo;
    }

    public async Task TerminateConnection(Guid connectionId)
    {
      // Ending a connection is a DELETE on the connection's own path, and no result is read back.
      await _agentApiHandler.Request(
        $"api/management/lordalix/phoenix-connections/{connectionId}",
        eHttpMethod.delete
      );
    }

    /// <summary>
    /// Always reports active without calling the agent.
    /// </summary>
    public Boolean IsActive()
    {
      return true;
    }
    #endregion

    #region IDataSource, IDataConsumer
    public Task<HealthInformation> GetHealthInfo()
    {
      // Reports healthy without contacting the agent, so this says nothing about whether the agent
      // can be reached.
      return Task.FromResult(new HealthInformation(HealthStatus.healthy));
    }
    #endregion
  }
}
