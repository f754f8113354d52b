/*
 * Runs the collector's agent API jobs against stubs/http, using the collector loaded by the shared
 * AD-scan fixture. One test logs on and reads the remote script list. The other takes a
 * remote-desktop connection from creation to termination, then asks for a connection to a second
 * device. The "AD scan" collection makes these tests share the fixture's collector with the other
 * tests of that collection.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LORDALIX.DataHistoryProvider.Base.Modules.Agent;
using LORDALIX.FASD.Communication.Agent;
using Xunit;

namespace LORDALIX.DataHistoryProvider.Tests.Collector
{
    // client agent API jobs (stubs/http) with the agent module's own API configuration (cAdScanFixture's collector)
    [Collection("AD scan")]
    public class HttpAgentJobsTests
    {
        private readonly cAdScanFixture F;
        public HttpAgentJobsTests(cAdScanFixture Fixture) { F = Fixture; }

        /// <summary>
        /// The 120000 ms timeout gives each test two minutes. The logon must return true before the
        /// script list is requested.
        /// </summary>
        [Fact(Timeout = 120000)]
        public async Task AgentApiLogonThenTheRemoteScripts()
        {
            Assert.True(F.Loaded);
            var Collector = F.Collector;

            Assert.True(await Collector.F4sdAgent.LogonToAgentApiAsync());

            // the shared script is offered to every organisation
            var Scripts = await Collector.F4sdAgent.GetRemoteScriptsAsync();
            Assert.Contains("Restart service", Scripts.Select(S => S.Name));
        }

        [Fact(Timeout = 120000)]
        public async Task RemoteDesktopManagerOpensAndEndsAConnection()
        {
            Assert.True(F.Loaded);
            var Collector = F.Collector;
            // The manager is built from the agent API configuration that the collector holds, with
            // the flag true.
            var Manager = new AgentRemoteDesktopManager(Collector.F4sdAgent.GetAgentApiConfiguration(true));

            var Connection = await Manager.InitiateConnectionOfClient(new AgentRemoteClientInfo { OrganisationCode = 1, DeviceCode = 301, AccountCode = 401 }, true, CancellationToken.None);
            Assert.Null(Connection.Errors);
            // A freshly initiated connection reports New. After TerminateConnection, the same
            // connection id reports DisconnectedByHelpdesk.
            Assert.Equal(AgentRemoteConnectionStatus.New, (await Manager.GetConnectionStatus(Connection.ConnectionId)).Status);

            await Manager.TerminateConnection(Connection.ConnectionId);
            Assert.Equal(AgentRemoteConnectionStatus.DisconnectedByHelpdesk, (await Manager.GetConnectionStatus(Connection.ConnectionId)).Status);

            // an offline device gets no connection, the API says why
            var Offline = await Manager.InitiateConnectionOfClient(new AgentRemoteClientInfo { OrganisationCode = 1, DeviceCode = 302, AccountCode = 402 }, false, CancellationToken.None);
            // Assert.Single fails unless exactly one error comes back, so the offline device must
            // yield that one code and nothing else.
            Assert.Equal("deviceOffline", Assert.Single(Offline.Errors).Code);
        }
    }
}
