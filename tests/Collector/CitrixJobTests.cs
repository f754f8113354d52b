// The Citrix connector's jobs on the collector as the start loads it (cAdScanFixture: Config/, the
// AD scan into the SQL Server stand-in); the Citrix Cloud stand-in is stubs/http on 127.0.0.1:18080
// (.ci/run starts it; LORDALIX_CITRIX_SCHEME=http points the module's https URLs at it). The
// licence keeps the connector off, so the tests construct the module themselves.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LORDALIX.DataHistoryProvider.Base.Modules.Citrix;
using LORDALIX.FASD.Base;
using Newtonsoft.Json.Linq;
using Xunit;
using static LORDALIX.FASD.Base.cF4SDHealthCardRawData;

namespace LORDALIX.DataHistoryProvider.Tests.Collector
{
    [Collection("AD scan")]
    public class CitrixJobTests
    {
        private const string SiteId = "00000000-0000-4000-8000-000000000002";
        // the second tenant ("branch"), whose monitor user ids overlap those of the first
        private const string BranchSiteId = "00000000-0000-4000-8000-000000000003";
        private readonly cAdScanFixture F;
        public CitrixJobTests(cAdScanFixture Fixture) { F = Fixture; }

        private cDataHistoryCollectorCitrix NewModule()
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("LORDALIX_CITRIX_SCHEME")))
                Environment.SetEnvironmentVariable("LORDALIX_CITRIX_SCHEME", "http");
            return new cDataHistoryCollectorCitrix(F.Collector);
        }

        [Fact]
        public async Task ScanLogsOnToTheTenantAndStoresTheCitrixIdsOfTheKnownUsers()
        {
            Assert.True(F.Scanned);
            var Citrix = NewModule();

            using (var Cancel = new CancellationTokenSource(TimeSpan.FromMinutes(1)))
                Assert.True(await Citrix.DoScanAsync(true, false, null, 0, Cancel.Token));

            // the monitor's users matched to the directory's main users by their UPN or (carla, known
            // to the branch site by her SID alone) their SID, stored per site
            var Rows = await F.QueryAsync("SELECT u.[account], f.[id_foreign], f.[instance] FROM [main-user-foreign] f JOIN [main-user] u ON u.[id] = f.[id] WHERE f.[origin] = 8 AND u.[domainDns] = 'corp.example.com'");
            Assert.Equal(new[] { "anna.berger=1@" + SiteId, "bernd.koch=2@" + SiteId, "carla.diaz=1@" + BranchSiteId }, Rows.Select(R => R[0] + "=" + R[1] + "@" + R[2]).OrderBy(S => S));

            // the connection of the site stays cached with the scanned users
            var Connection = await Citrix.GetConnection(new Guid(SiteId));
            Assert.Equal(new[] { 1, 2 }, Connection.Monitor.UserList.Select(U => U.UserId).OrderBy(I => I));
            Assert.All(Connection.Monitor.UserList, U => Assert.Equal(new Guid(SiteId), U.SiteInformation.Id));
        }

        // the session of anna.berger (monitor user 1) on the tenant "corp"
        private static readonly Dictionary<enumFasdInformationClass, cF4sdConnectorIds> Identities = new Dictionary<enumFasdInformationClass, cF4sdConnectorIds>
        {
            { enumFasdInformationClass.VirtualSession, new cF4sdConnectorIds { Id = new Guid("5e000000-0000-4000-8000-000000000001") } },
            { enumFasdInformationClass.User, new cF4sdConnectorIds { citrixTenantId = "corp", citrixUserId = 1 } },
        };

        [Fact]
        public async Task SessionTablesComeFromTheMonitorOfTheUsersTenant()
        {
            Assert.True(F.Loaded);
            var Citrix = NewModule();
            var Tables = F.Collector.ClusterConfig.Tables.Values.Where(T => T.ParentCluster?.Origin == enumDataHistoryOrigin.Citrix).Distinct().ToList();

            List<cHealthCardTable> Result;
            using (var Cancel = new CancellationTokenSource(TimeSpan.FromMinutes(1)))
                Result = await Citrix.GetTableResultsVirtualAsync(Tables, Identities, DateTime.UtcNow, 7, false, null, Cancel.Token, null, 0);

            var ByName = Result.ToDictionary(T => T.Name);
            Assert.Equal(5, ByName["citrix-session"].Columns["ConnectionState"].Values.Single());
            Assert.Equal("CORP\\VDA-01", ByName["citrix-session-machine"].Columns["Name"].Values.Single());
            Assert.Equal(18, ByName["citrix-session-machine"].Columns["Cpu"].Values.Single());
            Assert.Equal("anna.berger", ByName["citrix-session-user"].Columns["UserName"].Values.Single());
            Assert.Equal(1200, ByName["citrix-session-connection"].Columns["BrokeringDuration"].Values.Single());
            // the current connection joined with the newest logon metric
            Assert.Equal("ANNA-LAPTOP", ByName["citrix-session-currentConnection"].Columns["ClientName"].Values.Single());
            Assert.Equal(new DateTime(2026, 12, 15, 7, 58, 12, DateTimeKind.Utc), ((DateTime)ByName["citrix-session-currentConnection"].Columns["GpoStartDate"].Values.Single()).ToUniversalTime());
            // one value per day of the last 7 days, today first
            Assert.Equal(7, ByName["citrix-session-metrics"].Columns["IcaLatency"].Values.Count);
        }

        [Fact]
        public async Task DetailsTableHoldsTheLatencySamplesOfTheSession()
        {
            Assert.True(F.Loaded);
            var Citrix = NewModule();
            var Tables = new List<cDataHistoryConfigTable> { F.Collector.ClusterConfig.Tables[cTablenames.c_cHealthCardDetailsTable_ICAClientLatencyValue] };

            List<cHealthCardDetailsTable> Result;
            using (var Cancel = new CancellationTokenSource(TimeSpan.FromMinutes(1)))
                Result = await Citrix.GetDetailsTableResultsVirtualAsync(Tables, Identities, DateTime.UtcNow, 7, Cancel.Token, null, 0);

            var Table = Assert.Single(Result);
            Assert.Equal("citrix-session-details-clientL7Latency", Table.Name);
            Assert.Equal(eDataHistoryTableType.SessionBased, Table.TableType);
            Assert.Equal(new[] { "time", "Value" }, Table.Columns);
            var Row = Assert.Single(Table.Values[0]);
            Assert.Equal(new DateTime(2026, 12, 15, 8, 5, 0, DateTimeKind.Utc), ((DateTime)Row[0]).ToUniversalTime());
            Assert.Equal(35, Row[1]);
        }

        // The sessions of a main user as the program relates them: the module scanned (connections
        // and monitor users cached) and registered as the licensed collector does, the ids through
        // getConntectorIds (its Citrix foreign id), the relations from the module.
        private async Task<cDataHistoryCollectorCitrix> RegisteredModuleAsync()
        {
            var Citrix = NewModule();
            using (var Cancel = new CancellationTokenSource(TimeSpan.FromMinutes(1)))
                Assert.True(await Citrix.DoScanAsync(true, false, null, 0, Cancel.Token));
            F.Collector.Connectors[enumDataHistoryOrigin.Citrix] = Citrix;
            return Citrix;
        }

        private async Task<List<cF4sdApiSearchResultRelation>> SessionsOfAsync(cDataHistoryCollectorCitrix Citrix, string Account)
        {
            var UserId = (Guid)(await F.QueryAsync("SELECT [id] FROM [main-user] WHERE [account] = @a AND [domainDns] = 'corp.example.com'", new Dictionary<string, object> { { "a", Account } })).First()[0];
            var Ids = await F.Collector.getConntectorIds(new List<cF4sdIdentityEntry> { new cF4sdIdentityEntry { Class = enumFasdInformationClass.User, Id = UserId } }, CancellationToken.None, null);
            using (var Cancel = new CancellationTokenSource(TimeSpan.FromMinutes(1)))
                return (await Citrix.GetRelationsAsync(Ids.Values, enumFasdInformationClass.VirtualSession, 30, Cancel.Token)).Relations.ToList();
        }

        [Fact]
        public async Task UserGetsHisOwnSessionsAsRelations()
        {
            Assert.True(F.Scanned);
            var Citrix = await RegisteredModuleAsync();
            try
            {
                var Sessions = await SessionsOfAsync(Citrix, "anna.berger");
                // anna's running session and the one that ended within the age; not bernd's session
                Assert.Equal(new[] { "5e000000-0000-4000-8000-000000000001", "5e000000-0000-4000-8000-000000000002" }, Sessions.Select(S => S.id.ToString()).OrderBy(S => S));
                var Running = Sessions.Single(S => S.Name == "VDA-01");
                Assert.Equal("Active", Running.Infos["Status"]);
                Assert.Equal(new Guid(SiteId), Running.Identities.Single(I => I.Class == enumFasdInformationClass.VirtualSession).Instance);

                // carla is user 1 of the branch site, as anna is of the main site: her own session only
                var Carla = Assert.Single(await SessionsOfAsync(Citrix, "carla.diaz"));
                Assert.Equal(("VDA-11", new Guid(BranchSiteId)), (Carla.Name, Carla.Identities.Single(I => I.Class == enumFasdInformationClass.VirtualSession).Instance));
            }
            finally { F.Collector.Connectors.Remove(enumDataHistoryOrigin.Citrix); }
        }

        [Fact]
        public async Task QuickActionsHideLogOffAndMessageTheSessionsOfTheUsers()
        {
            Assert.True(F.Scanned);
            var Citrix = await RegisteredModuleAsync();
            try
            {
                // the identities of a session relation, handed to the module's quick action dispatch
                async Task<object> RunAsync(string Action, cF4sdApiSearchResultRelation Session) =>
                    await Citrix.QuickActionRun(new cF4SDServerQuickActionParameters { Action = Action, Identities = Session.Identities }, null, CancellationToken.None);

                var Anna = (await SessionsOfAsync(Citrix, "anna.berger")).Single(S => S.Name == "VDA-01");
                var Hidden = Assert.IsType<JObject>(await RunAsync("SessionHidden", Anna));
                Assert.True((bool)Hidden["Hidden"]);

                // bernd's disconnected session is logged off: a following read shows it terminated
                var Bernd = Assert.Single(await SessionsOfAsync(Citrix, "bernd.koch"));
                await RunAsync("SessionLogoff", Bernd);
                Assert.Equal("Terminated", Assert.Single(await SessionsOfAsync(Citrix, "bernd.koch")).Infos["Status"]);

                // a message to the ended session is refused, one to anna's running session accepted
#pragma warning disable CS0612
                var Cvad = (await Citrix.GetCitrixCommunicationForSystemAsync("corp")).CVAD.Request;
#pragma warning restore CS0612
                await RunAsync("SendMessageToSession", Bernd);
                Assert.Contains(Bernd.id + "/$sendMessage", Cvad.LastErrorMessage);
                await RunAsync("SendMessageToSession", Anna);
                Assert.Null(Cvad.LastErrorMessage);
            }
            finally { F.Collector.Connectors.Remove(enumDataHistoryOrigin.Citrix); }
        }
    }
}
