/*
 * Checks the collector core without a directory scan. It tests that the shipped configuration
 * loads cleanly, that membership groups map to roles and that the well-known SQL statements load.
 * It also checks the static helpers for day indexes, JSON values, version and MD5 values and
 * computed detail columns. The successor cache gets three finished tasks for one request and is
 * read twice, and relation lookups go through stub providers registered per information class.
 * Three tests load the configuration on their own fresh collector through LoadShippedAsync, while
 * the second class writes a user and its Citrix foreign id into the history database and reads
 * them back as connector ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LORDALIX.FASD.Base;
using LORDALIX.FASD.Security;
using SysaRo.DataSources;
using Xunit;
using static LORDALIX.FASD.Base.cF4SDHealthCardRawData;

namespace LORDALIX.DataHistoryProvider.Tests.Collector
{
    [Collection("integ-start")]
    public class CoreTests
    {
        /// <summary>
        /// Loads the shipped configuration on a fresh collector and collects every message it
        /// reports; the lock keeps the list consistent if the callback is called from several
        /// threads.
        /// </summary>
        private static async Task<(cDataHistoryCollector Collector, bool Loaded, List<string> Messages)> LoadShippedAsync()
        {
            FasdSecurity.Init();
            var Messages = new List<string>();
            var Collector = new cDataHistoryCollector(M => { lock (Messages) Messages.Add(M.Message); });
            bool Loaded = await Collector.LoadConfigurationAsync(false, false, CancellationToken.None);
            return (Collector, Loaded, Messages);
        }

        [Fact]
        public async Task ShippedConfigurationLoadsWithoutMessages()
        {
            var (Collector, Loaded, Messages) = await LoadShippedAsync();

            Assert.True(Loaded);
            Assert.True(Collector.IsValid);
            // A message starting with Warning, Error or "Info:" fails the test, so the shipped
            // configuration must load without any.
            Assert.DoesNotContain(Messages, M => M.StartsWith("Warning") || M.StartsWith("Error") || M.StartsWith("Info:"));
            Assert.Equal("127.0.0.1,14330", Collector.mainDbConnection.Server);
            Assert.Contains("main-user", Collector.ClusterConfig.Tables.Keys);
            Assert.Contains("agnt-computer-event-numerical", Collector.ClusterConfig.Tables.Keys);
            Assert.Equal(enumF4sdHorizontalAlignment.Right, Collector.GetGlobalConfig().SmallViewAlignment);
        }

        [Fact]
        public async Task RolesFollowTheMembershipGroups()
        {
            var (Collector, _, _) = await LoadShippedAsync();
            var Groups = Collector.InfrastructureConfig.Authorisation.MembershipGroups;

            var Roles = new List<string>();
            // Membership in m42-agents gives anna.berger exactly the role Cockpit.User; Roles
            // starts empty, so it holds only what the call added.
            Collector.AddRolesByMembership(Roles, new List<cF4SDMembershipGroup> { Groups["m42-agents"] }, "anna.berger");
            Assert.Equal(new[] { "Cockpit.User" }, Roles);

            var User = new cF4sdUserInfo();
            // With no membership groups at all, the user info ends up with no roles.
            Collector.AddRolesByMembership(User, new List<cF4SDMembershipGroup>());
            Assert.Empty(User.Roles);
        }

        [Fact]
        public void WellKnownSqlStatementsComeFromTheProgram()
        {
            // Loading must succeed without messages before the lookups below can find anything.
            Assert.True(DataHistorySqlHelper.LoadWellKnownSqlStatements(out var Messages));
            Assert.Empty(Messages);
            // UpdateForeignUsernfo is the name as the program spells it; its text takes the
            // parameter @id_foreign.
            Assert.True(DataHistorySqlHelper.GetWellKnownSqlStatement("UpdateForeignUsernfo", out var Query));
            Assert.Contains("@id_foreign", Query.Query);
            Assert.True(DataHistorySqlHelper.GetWellKnownSqlStatement("GetAgentDevicesDaily", out Query));
            // This statement holds a bracketed composite-format placeholder, so its text has to be
            // formatted before it can run.
            Assert.Contains("[{0}]", Query.Query);
            // A name carrying the custom-statement prefix is not found among the well-known
            // statements.
            Assert.False(DataHistorySqlHelper.GetWellKnownSqlStatement(DataHistorySqlHelper.strWellKnownQueryCustom + "UpdateUserstatWithHandler", out _));
        }

        [Fact]
        public void DayIndexAndJsonValueRules()
        {
            // Measured against this reference time over 7 days: an earlier hour of the same day
            // gives 0, late on the previous day gives 1, weeks earlier is held at 6, the highest
            // index, and two days later still gives 0.
            var RefTime = new DateTime(2024, 5, 10, 15, 0, 0, DateTimeKind.Utc);
            Assert.Equal(0, cDataHistoryCollector.getDayIndex(new DateTime(2024, 5, 10, 1, 0, 0, DateTimeKind.Utc), RefTime, 7));
            Assert.Equal(1, cDataHistoryCollector.getDayIndex(new DateTime(2024, 5, 9, 23, 0, 0, DateTimeKind.Utc), RefTime, 7));
            Assert.Equal(6, cDataHistoryCollector.getDayIndex(new DateTime(2024, 4, 1), RefTime, 7));
            Assert.Equal(0, cDataHistoryCollector.getDayIndex(new DateTime(2024, 5, 12), RefTime, 7));

            // The text is parsed as JSON for the requested type: a number gives an int, a quoted
            // ISO time a UTC DateTime, an array asked for as STRING its compact JSON text without
            // the space, and text that is not JSON gives null.
            Assert.Equal(42, cDataHistoryCollector.getJsonValueFromString("42", enumFasdValueType.INT));
            Assert.Equal(new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc), cDataHistoryCollector.getJsonValueFromString("\"2024-01-02T03:04:05Z\"", enumFasdValueType.DATETIME));
            Assert.Equal("[1,2]", cDataHistoryCollector.getJsonValueFromString("[1, 2]", enumFasdValueType.STRING));
            Assert.Null(cDataHistoryCollector.getJsonValueFromString("no json", enumFasdValueType.INT));

            // An empty string counts as empty but the number 0 does not; getStingList joins its
            // items with a comma and a space.
            Assert.False(cDataHistoryCollector.CheckIfNotEmpty(""));
            Assert.True(cDataHistoryCollector.CheckIfNotEmpty(0));
            Assert.Equal("1.0, 2.0", cDataHistoryCollector.getStingList(new List<string> { "1.0", "2.0" }));
        }

        [Fact]
        public void VersionAndMd5ValuesGetTheirTextAndBytes()
        {
            // a version part of 256 and more keeps its high byte, and the bytes read back as the same text
            var Version = DataHistorySqlHelper.GetSqlDataValueFromHistoryType("1.2.300.4", enumFasdValueType.VERSION, 0);
            // Index 1 holds the bytes: the parts 4, 300, 2, 1 in reverse order, each as two
            // little-endian bytes, where 300 = 44 + 1 × 256.
            Assert.Equal(new byte[] { 4, 0, 44, 1, 2, 0, 1, 0 }, Version[1]);
            // Handing those bytes back in yields the same text at index 0.
            Assert.Equal("1.2.300.4", DataHistorySqlHelper.GetSqlDataValueFromHistoryType(Version[1], enumFasdValueType.VERSION, 0)[0]);
            // an MD5 value given as bytes gets its hex text as a string
            var Md5 = Enumerable.Range(0, 16).Select(i => (byte)(i * 17)).ToArray();
            // The bytes run 0x00, 0x11 up to 0xFF from i × 17; the result holds their upper-case
            // hex text first and the same byte array second.
            Assert.Equal(new object[] { "00112233445566778899AABBCCDDEEFF", Md5 }, DataHistorySqlHelper.GetSqlDataValueFromHistoryType(Md5, enumFasdValueType.MD5, 0));
        }

        [Fact]
        public async Task ComputedDetailColumnIsAppended()
        {
            var (Collector, _, _) = await LoadShippedAsync();
            var Table = Collector.ClusterConfig.Tables["agnt-computer-event-details-processorUsage"];
            var Details = new cHealthCardDetailsTable
            {
                Name = Table.Name,
                Columns = new List<string> { "id", "time", "Duration", "Value" },
                Values = new Dictionary<int, List<object[]>> { { 0, new List<object[]> { new object[] { 7, DateTime.UtcNow, 60L, 50.0 } } } }
            };

            // The computed column is appended after the four given ones, so its value sits at
            // index 4 of the row; for Duration 60 and Value 50.0 the test expects 0.5.
            cDataHistoryCollector.ComputeEventDetailColumns(Table, Details);

            Assert.Equal("Load", Details.Columns.Last());
            Assert.Equal(0.5, (double)Details.Values[0][0][4], 6);
        }

        [Fact]
        public async Task LateTablesOfTheModulesAreMergedWhenOneDeliveredNothingAndOneFailed()
        {
            // the late tables of three modules for one request: no tables, one table, a failure
            var Id = Guid.NewGuid();
            // Three tasks for one request id, one late table each: a null list, a single table and
            // a faulted task.
            SuccessorCache.AddTask(Id, new List<string> { "A" }, Task.FromResult<List<cHealthCardTable>>(null), null, CancellationToken.None);
            SuccessorCache.AddTask(Id, new List<string> { "B" }, Task.FromResult(new List<cHealthCardTable> { new cHealthCardTable { Name = "B" } }), null, CancellationToken.None);
            SuccessorCache.AddTask(Id, new List<string> { "C" }, Task.FromException<List<cHealthCardTable>>(new InvalidOperationException("server down")), null, CancellationToken.None);
            // All three tasks are already complete; the pause comes before the first read of the
            // cache.
            await Task.Delay(500);

            var Result = await SuccessorCache.GetNextResult(null, Id, true, null, 0);

            // B is kept, and the failed job is finished: no table waits for it and the request is done
            Assert.Equal(new[] { "B" }, Result.Tables.Keys);
            Assert.Null(await SuccessorCache.GetNextResult(null, Id, true, null, 0));
        }

        /// <summary>
        /// Stub provider that supports exactly one class and answers every request with one
        /// relation carrying its name, whatever ids it is given.
        /// </summary>
        private class cRelationProvider : ISearchResultRelationProvider
        {
            private readonly enumFasdInformationClass InfoClass;
            private readonly string Name;
            public cRelationProvider(enumFasdInformationClass InfoClass, string Name) { this.InfoClass = InfoClass; this.Name = Name; }
            public HashSet<enumFasdInformationClass> GetSupportedInformationClasses() => new HashSet<enumFasdInformationClass> { InfoClass };
            public Task<cF4sdStagedSearchResultRelations> GetRelationsAsync(IEnumerable<cF4sdConnectorIds> ids, enumFasdInformationClass informationClass, int ageInDays, CancellationToken token = default)
                => Task.FromResult(new cF4sdStagedSearchResultRelations { Relations = new List<cF4sdApiSearchResultRelation> { new cF4sdApiSearchResultRelation { DisplayName = Name } } });
        }

        [Fact]
        public async Task RelationsComeFromTheProvidersOfTheClass()
        {
            var Collector = new cDataHistoryCollector();
            Collector.RegisterSearchRelationProvider(new cRelationProvider(enumFasdInformationClass.User, "sessions"));
            Collector.RegisterSearchRelationProvider(new cRelationProvider(enumFasdInformationClass.Computer, "devices"));
            // The collector registers itself as well; the expected class set holds only the two
            // stubs' classes, so the collector adds none of its own.
            Collector.RegisterSearchRelationProvider(Collector);

            Assert.Equal(new[] { enumFasdInformationClass.Computer, enumFasdInformationClass.User }, Collector.GetSupportedInformationClasses().OrderBy(C => C));
            // An empty id list for User still reaches the User stub, which ignores the ids, and
            // the Computer stub's relation must not show up.
            var Result = await Collector.GetRelationsAsync(new List<cF4sdConnectorIds>(), enumFasdInformationClass.User, 7);
            Assert.Equal("sessions", Assert.Single(Result.Relations).DisplayName);
        }
    }
}

namespace LORDALIX.DataHistoryProvider.Tests.Collector
{
    /// <summary>Against the SQL Server stand-in that .ci/run starts (127.0.0.1,14330).</summary>
    [Collection("integ-start")]
    public class CoreConnectorIdTests
    {
        [Fact]
        public async Task ConnectorIdsComeFromTheMainTables()
        {
            FasdSecurity.Init();
            var Collector = new cDataHistoryCollector();
            Assert.True(await Collector.LoadConfigurationAsync(true, false, CancellationToken.None));

            // a user as the directory scan writes it, and the Citrix id of that user
            var Sid = new byte[] { 1, 2, 0, 0, 0, 0, 0, 5, 32, 0, 0, 0, (byte)new Random().Next(256), 2, 0, 0 };
            int AgentId = new Random().Next(1000, 1000000);
            using (var Conn = new cDbConnection(Collector.mainDbConnection))
            {
                var Row = new Dictionary<string, object> { { "sid", "S-1-5-32-" + BitConverter.ToUInt32(Sid, 12) }, { "sid_bin", Sid }, { "account", "core.test.user" }, { "id_agent", AgentId } };
                // sid_bin is given as the key column for the update-or-insert of this user row.
                Assert.True(await DataHistorySqlHelper.DoUpdateOrInsertAsync(Conn, "main-user", Row, new List<string> { "sid_bin" }, null, 0, CancellationToken.None));
                // the same row again within a transaction of the caller
                using (var Transaction = Conn.Connection.BeginTransaction())
                {
                    // The same row again, inside a transaction the caller opened and commits, so
                    // the helper has to run its statements within that transaction.
                    Assert.True(await DataHistorySqlHelper.DoUpdateOrInsertAsync(Conn, "main-user", Row, new List<string> { "sid_bin" }, null, 0, CancellationToken.None, Transaction));
                    Transaction.Commit();
                }
            }
            Guid UserId;
            const string Site = "00000000-0000-4000-8000-000000000002";
            using (var Conn = new cDbConnection(Collector.mainDbConnection))
            {
                DataHistorySqlHelper.GetWellKnownSqlStatement("GetUserBySidOrUpn", out var GetUser);
                // The user is looked up by SID with a DBNull UPN; .Value throws if no id comes
                // back.
                UserId = (await DataHistorySqlHelper.GetScalarResultAsync<Guid?>(Conn, GetUser, new Dictionary<string, object> { { "SID", Sid }, { "UPN", DBNull.Value } }, null, CancellationToken.None)).Value;
                DataHistorySqlHelper.GetWellKnownSqlStatement("UpdateForeignUsernfo", out var SetForeign);
                var Foreign = new Dictionary<string, object> { { "id", UserId }, { "origin", (int)enumDataHistoryOrigin.Citrix }, { "instance", Site }, { "id_foreign", "17" } };
                // Storing the Citrix foreign id 17 for the site must affect exactly one row.
                Assert.Equal(1, await DataHistorySqlHelper.ExecuteAsync(Conn, SetForeign, Foreign, null, CancellationToken.None));
            }

            var Identities = new List<cF4sdIdentityEntry> { new cF4sdIdentityEntry { Class = enumFasdInformationClass.User, Id = UserId } };
            // With no Citrix connector registered, the ids carry SID, name and agent id but no
            // foreign user info.
            var Ids = (await Collector.getConntectorIds(Identities, CancellationToken.None, null))[enumFasdInformationClass.User];
            Assert.Equal(Sid, Ids.sid);
            Assert.Equal("core.test.user", Ids.name);
            Assert.Equal(AgentId, Ids.agentId);
            Assert.Null(Ids.ForeignUserInfo);

            // a connector that works with foreign user ids gets them too
            Collector.Connectors[enumDataHistoryOrigin.Citrix] = new LORDALIX.DataHistoryProvider.Base.Modules.Citrix.cDataHistoryCollectorCitrix(Collector);
            Ids = (await Collector.getConntectorIds(Identities, CancellationToken.None, null))[enumFasdInformationClass.User];
            var Entry = Assert.Single(Ids.ForeignUserInfo[enumDataHistoryOrigin.Citrix]);
            Assert.Equal((Site, "17", UserId), (Entry.InstanceID, Entry.ForeignID, Entry.MainID));
#pragma warning disable CS0612
            // The obsolete Citrix fields come from the same foreign entry: id 17 as a number and
            // the tenant corp for that site.
            Assert.Equal((17, "corp"), (Ids.citrixUserId, Ids.citrixTenantId));
#pragma warning restore CS0612
        }
    }
}
