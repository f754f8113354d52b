// The client agent jobs that read the agent database (F4SDClientAgent, a second database of the SQL
// Server stand-in): the device/account scan into the history database and the agent event table of
// a health card. The agent database is the agent product's; the test writes its few rows itself.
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

        private static readonly DateTime Yesterday = DateTime.UtcNow.Date.AddDays(-1);

        /// <summary>The agent database of the shipped configuration with one device, one account and its events; then the load's check of it.</summary>
        private async Task SeedAgentDbAsync()
        {
            string Sql = string.Concat(new[] { "ORGANIZATION", "DEVICE", "ACCOUNT", "MEASURE", "EVENTVALUE", "EVENTJSON" }.Select(T => $"IF OBJECT_ID('{T}') IS NOT NULL DROP TABLE [{T}];\n")) + @"
CREATE TABLE [ORGANIZATION] ([ORGCODE] int, [NAME] nvarchar(64));
CREATE TABLE [DEVICE] ([DEVICECODE] int, [NAME] nvarchar(64), [DOMAIN] nvarchar(64), [LASTUPDATE] datetime, [LASTSEND] datetime, [TENANTID] nvarchar(64));
CREATE TABLE [ACCOUNT] ([ACCOUNTCODE] int, [SID] nvarchar(128), [NAME] nvarchar(64), [DOMAIN] nvarchar(64), [LASTUPDATE] datetime);
CREATE TABLE [MEASURE] ([MEASURECODE] int, [NAME] nvarchar(64), [TYPECODE] int, [STATUSCODE] int, [ORGCODE] int, [JSONSETTINGS] nvarchar(max));
CREATE TABLE [EVENTVALUE] ([DEVICECODE] int, [MEASURECODE] int, [EVENTDATE] datetime, [VALUE] float, [DURATION] int);
CREATE TABLE [EVENTJSON] ([DEVICECODE] int, [MEASURECODE] int, [EVENTDATE] datetime, [VALUE] nvarchar(max), [DURATION] int);
INSERT INTO [ORGANIZATION] VALUES (1, 'CORP');
INSERT INTO [DEVICE] VALUES (301, 'PC-0001', 'corp.example.com', @now, NULL, NULL);
INSERT INTO [ACCOUNT] VALUES (401, 'S-1-5-21-2847361904-1593472581-3917645328-1110', 'anna.berger', 'CORP', @now);
INSERT INTO [MEASURE] VALUES (1, 'Processor Usage', 1, 0, 1, NULL);
INSERT INTO [EVENTVALUE] VALUES (301, 1, @t1, 10, 60), (301, 1, @t2, 40, 30), (302, 1, @t2, 99, 60);";
            var Params = new Dictionary<string, object> { { "now", DateTime.UtcNow }, { "t1", Yesterday.AddHours(10) }, { "t2", Yesterday.AddHours(11) } };
            using (var Conn = new cDbConnection(F.Collector.InfrastructureConfig.ClientAgent.Connection))
                await DataHistorySqlHelper.ExecuteAsync(Conn.Connection, Sql, Params, CancellationToken.None);
            Assert.True(await F.Collector.F4sdAgent.CheckAndInitializeDbAccess(null, 0, CancellationToken.None));
        }

        [Fact(Timeout = 120000)]
        public async Task AgentScanGivesTheDirectoryComputerAndUserTheirAgentIds()
        {
            Assert.True(F.Scanned);
            await SeedAgentDbAsync();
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
            await SeedAgentDbAsync();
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
