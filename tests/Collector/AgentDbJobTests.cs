// The client agent jobs that read the agent database (F4SDClientAgent, a second database of the SQL
// Server stand-in): the device/account scan into the history database and the agent event table of
// a health card. The agent database is the agent product's: its rows are those the stand-in loads
// (stubs/sqlserver/F4SDClientAgent.sql).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LORDALIX.FASD.Base;
using Xunit;

namespace LORDALIX.DataHistoryProvider.Tests.Collector
{
    [Collection("AD scan")]
    public class AgentDbJobTests
    {
        private readonly cAdScanFixture F;
        public AgentDbJobTests(cAdScanFixture Fixture) { F = Fixture; }

        [Fact(Timeout = 120000)]
        public async Task AgentScanGivesTheDirectoryComputerAndUserTheirAgentIds()
        {
            Assert.True(F.Scanned);
            // a history database on which the agent never scanned: the scan started by hand is the first one
            await F.QueryAsync("DELETE FROM [main-scan-history] WHERE [Name] = 'AgentScan-all'");

            using (var Cancel = new CancellationTokenSource(TimeSpan.FromMinutes(1)))
                Assert.True(await F.Collector.F4sdAgent.DoScanAsync(true, false, null, 0, Cancel.Token));

            var Computer = (await F.QueryAsync("SELECT [id_agent], [lastAgent] FROM [main-computer] WHERE [upn_internal] = 'pc-0001$@corp.example.com'")).Single();
            Assert.Equal(301, Convert.ToInt32(Computer[0]));
            Assert.NotNull(Computer[1]);
            var User = (await F.QueryAsync("SELECT [id_agent], [accountType] FROM [main-user] WHERE [account] = 'anna.berger' AND [domainDns] = 'corp.example.com'")).Single();
            Assert.Equal(401, Convert.ToInt32(User[0]));
            Assert.Equal("AD", User[1]);
            Assert.NotNull(await F.Collector.F4sdAgent.GetScanTimeInfoAsync(null, 0, CancellationToken.None));
        }

        [Fact(Timeout = 120000)]
        public async Task AgentEventTableOfAHealthCardAggregatesTheDevicesEvents()
        {
            Assert.True(F.Loaded);
            var Table = F.Collector.ClusterConfig.Tables["agnt-computer-event-numerical"];
            var Ids = new Dictionary<enumFasdInformationClass, cF4sdConnectorIds> { { enumFasdInformationClass.Computer, new cF4sdConnectorIds { infoClass = enumFasdInformationClass.Computer, agentId = 301 } } };

            var Result = (await F.Collector.F4sdAgent.GetTableResultsVirtualAsync(new List<cDataHistoryConfigTable> { Table }, Ids, DateTime.UtcNow, 14, true, null, CancellationToken.None, null, 0)).ToDictionary(T => T.Name);

            // yesterday (day index 1): 10 for 60 s and 40 for 30 s, weighted by duration; the other device's 99 stays out
            var Usage = Result["agnt-computer-event-numerical"].Columns["ProcessorUsage"].Values;
            Assert.Equal(15, Usage.Count);
            Assert.Equal(20.0, Convert.ToDouble(Usage[1]), 6);
            Assert.Null(Usage[0]);
            Assert.Equal(40.0, Convert.ToDouble(Assert.Single(Result["agnt-computer-event-numerical-latest"].Columns["ProcessorUsage"].Values)));
        }
    }
}
