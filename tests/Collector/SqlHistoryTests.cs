// Jobs of the history database, run as the start joins them, against the SQL Server stand-in that
// .ci/run starts (stubs/sqlserver on 127.0.0.1,14330, as the shipped infrastructure configuration says).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LORDALIX.FASD.Base;
using LORDALIX.FASD.Security;
using Xunit;

namespace LORDALIX.DataHistoryProvider.Tests.Collector
{
    // One collection with the AD scan tests: the tests that change the one history database run
    // one after the other.
    [Collection("AD scan")]
    public class SqlHistoryTests
    {
        /// <summary>
        /// Starts the collector once, as the service would. Security is initialised first, every
        /// message the collector reports is gathered, and the configuration is loaded. The
        /// collector, the load result and the messages are returned together, so a failed load can
        /// show its messages as the assertion text.
        /// </summary>
        private static async Task<(cDataHistoryCollector Collector, bool Loaded, List<string> Messages)> StartAsync()
        {
            FasdSecurity.Init();
            var Messages = new List<string>();
            // List<T> is not safe for concurrent writes, so the lock keeps messages from parallel
            // callbacks from being lost or corrupting the list.
            var Collector = new cDataHistoryCollector(M => { lock (Messages) Messages.Add(M.Message); });
            bool Loaded = await Collector.LoadConfigurationAsync(true, false, CancellationToken.None);
            return (Collector, Loaded, Messages);
        }

        /// <summary>
        /// Opens a new connection from the collector's main database settings for each query and
        /// disposes it afterwards. It returns the first column of the first row as int, which is
        /// how the COUNT(*) queries here are read.
        /// </summary>
        private static async Task<int> CountAsync(cDataHistoryCollector Collector, string Query, Dictionary<string, object> Params)
        {
            using (var Conn = new cDbConnection(Collector.mainDbConnection))
                return await DataHistorySqlHelper.GetScalarResultAsync<int>(Conn.Connection, Query, Params, CancellationToken.None);
        }

        [Fact]
        public async Task ServerEnvironmentIsCreatedAndValidatedOnTheNextStart()
        {
            // The first start creates whatever part of the database environment is missing; the
            // second start below must find it all in place.
            var (First, Loaded, Messages) = await StartAsync();
            Assert.True(Loaded, string.Join("\n", Messages));

            // The named statement lists the column names of one table; it is bound to the
            // TableName parameter, and the names are read from column 0.
            DataHistorySqlHelper.GetWellKnownSqlStatement("GetTableColumnNames", out var ColumnQuery);
            using (var Conn = new cDbConnection(First.mainDbConnection))
            {
                Assert.True(Conn.IsOpen);
                // Distinct makes sure a table object reachable under several keys is checked only
                // once; virtual tables are left out of the existence check.
                foreach (var Table in First.ClusterConfig.Tables.Values.Distinct().Where(T => !T.IsVirtual))
                {
                    Assert.True(await DataHistorySqlHelper.CheckIfTableExistAsync(Conn.Connection, Table.SourceName, null, 0), Table.SourceName);
                    var Names = new List<string>();
                    using (var Reader = await DataHistorySqlHelper.GetTableResultAsync(Conn, ColumnQuery, new Dictionary<string, object> { { "TableName", Table.SourceName } }, CancellationToken.None))
                        while (await Reader.ReadAsync())
                            Names.Add(Reader.GetString(0));
                    // Only columns of type cDataHistoryConfigColumn are checked, and names are
                    // compared ignoring case.
                    foreach (var Col in Table.Columns.Values.OfType<cDataHistoryConfigColumn>())
                        Assert.Contains(Col.Name, Names, StringComparer.OrdinalIgnoreCase);
                }
                // This counter-check shows the existence helper can answer false, so the true
                // results above really mean something.
                Assert.False(await DataHistorySqlHelper.CheckIfTableExistAsync(Conn.Connection, "no-such-table", null, 0));
            }

            // the second start finds everything in place and creates nothing
            var (_, Loaded2, Messages2) = await StartAsync();
            Assert.True(Loaded2, string.Join("\n", Messages2));
            // The check relies on creation messages starting with lower-case "creating"; if that
            // wording changed, this assertion would pass without checking anything.
            Assert.DoesNotContain(Messages2, M => M.StartsWith("creating"));
        }

        [Fact]
        public async Task LastScanTimeFollowsTheConfirmedScanHistory()
        {
            var (Collector, Loaded, Messages) = await StartAsync();
            Assert.True(Loaded, string.Join("\n", Messages));
            // A scan name that is new on every run keeps entries from earlier runs in the shared
            // database from making the first read non-null.
            string Scan = "test-scan-" + Guid.NewGuid().ToString("N");
            Assert.Null(await Collector.GetLastScanTime(Scan, null, 0, CancellationToken.None));

            var Time = new DateTime(2024, 3, 1, 10, 0, 0, DateTimeKind.Utc);
            // SetLastScanTime stores the time directly and needs no scan history entry.
            Assert.True(await Collector.SetLastScanTime(Scan, Time, null, 0, CancellationToken.None));
            Assert.Equal(Time, await Collector.GetLastScanTime(Scan, null, 0, CancellationToken.None));

            // an entry counts only once it is confirmed
            var ScanId = await Collector.CreateScanHistoryEntry(Scan, Time, Time.AddHours(1), null, 0, CancellationToken.None);
            Assert.NotEqual(Guid.Empty, ScanId);
            // The entry is not yet confirmed, so its end at 11:00 is ignored and the last scan
            // time is still 10:00.
            Assert.Equal(Time, await Collector.GetLastScanTime(Scan, null, 0, CancellationToken.None));
            Assert.True(await Collector.ConfirmScanHistoryEntry(ScanId, null, 0, CancellationToken.None));
            var Last = await Collector.GetLastScanTime(Scan, null, 0, CancellationToken.None);
            // Once the entry is confirmed, its end time, not its start, becomes the last scan
            // time: 10:00 + 1 h = 11:00 UTC.
            Assert.Equal(Time.AddHours(1), Last);
            // The time read back must carry Kind Utc, or comparisons with UTC times would shift by
            // the local offset.
            Assert.Equal(DateTimeKind.Utc, Last.Value.Kind);
            // Confirming an id that has no entry returns false instead of throwing.
            Assert.False(await Collector.ConfirmScanHistoryEntry(Guid.NewGuid(), null, 0, CancellationToken.None));
        }

        [Fact]
        public async Task TokenCacheWritesTokensReloadsThemAndCleansUpExpiredOnes()
        {
            var (Collector, Loaded, Messages) = await StartAsync();
            Assert.True(Loaded, string.Join("\n", Messages));
            // The cache is loaded from the database before any write, as a start would do.
            using (var Conn = new cDbConnection(Collector.mainDbConnection))
                await Collector.TokenCache.LoadAsync(Conn, CancellationToken.None, null, 0);

            var User = Guid.NewGuid();
            var Now = DateTime.UtcNow;
            // The token is valid for one hour and renewable for one day from now, so the cleanup
            // below keeps it.
            var Valid = new cF4SDTokenValidityPeriod { validUntil = Now.AddHours(1), renewUntil = Now.AddDays(1) };
            await Collector.TokenCache.SetAsync(new cF4SDTokenRegistration { UserId = User, TokenType = cF4SDTokenRegistration.enumTokenType.M42Bearer, Name = "anna", Secret = "bearer-1" }, Valid, CancellationToken.None, null, 0);
            // a second SetAsync replaces the row of the same user and type
            await Collector.TokenCache.SetAsync(new cF4SDTokenRegistration { UserId = User, TokenType = cF4SDTokenRegistration.enumTokenType.M42Bearer, Name = "anna", Secret = "bearer-2" }, Valid, CancellationToken.None, null, 0);
            // The second secret wins, so the second SetAsync replaced the first in memory.
            var Got = await Collector.TokenCache.GetAsync(User, cF4SDTokenRegistration.enumTokenType.M42Bearer, null, 0);
            Assert.Equal("bearer-2", Got?.secret);
            var ById = new Dictionary<string, object> { { "Id", User } };
            // Exactly one row for the user also proves the database row was replaced rather than a
            // second row added; the count filters by id only, so it would include other token
            // types of the same id.
            Assert.Equal(1, await CountAsync(Collector, "SELECT COUNT(*) FROM [main-external-token] WHERE [id] = @Id", ById));

            // the rows as the reload reads them: typed columns, the secret stored encoded
            DataHistorySqlHelper.GetWellKnownSqlStatement("GetAllExternalTokens", out var Query);
            // Reads the rows as the reload does, by column position: 0 id, 1 type as int, 2 name,
            // 3 a column left NULL by this registration, 4 the encoded secret and 5 the expiry.
            using (var Conn = new cDbConnection(Collector.mainDbConnection))
            using (var Reader = await DataHistorySqlHelper.GetDataReaderAsync(Conn, Query, null, CancellationToken.None))
            {
                bool Found = false;
                while (await Reader.ReadAsync())
                {
                    // Rows of other users in the shared table are skipped.
                    if (Reader.GetGuid(0) != User) continue;
                    Found = true;
                    Assert.Equal((int)cF4SDTokenRegistration.enumTokenType.M42Bearer, Reader.GetInt32(1));
                    Assert.Equal("anna", Reader.GetString(2));
                    Assert.True(Reader.IsDBNull(3));
                    Assert.NotEqual("bearer-2", Reader.GetString(4));
                    // The stored secret differs from the plain text and decodes back to it through
                    // cSecurePassword.
                    Assert.Equal("bearer-2", LORDALIX.Security.cSecurePassword.Instance.Decode(Reader.GetString(4)));
                    // A tolerance of one second covers the precision lost when the time is stored
                    // and read back.
                    Assert.True(Math.Abs((Reader.GetDateTime(5) - Valid.validUntil).TotalSeconds) < 1);
                }
                // Found makes sure the loop really checked a row; a query returning no rows would
                // otherwise pass.
                Assert.True(Found);
            }

            // an expired token leaves memory and database at the cleanup
            var Old = Guid.NewGuid();
            // The token expired ten minutes ago and its renewal window closed five minutes ago,
            // yet SetAsync still stores it, as the count below shows.
            await Collector.TokenCache.SetAsync(new cF4SDTokenRegistration { UserId = Old, TokenType = cF4SDTokenRegistration.enumTokenType.M42Api, Secret = "api-1" },
                new cF4SDTokenValidityPeriod { validUntil = Now.AddMinutes(-10), renewUntil = Now.AddMinutes(-5) }, CancellationToken.None, null, 0);
            Assert.Equal(1, await CountAsync(Collector, "SELECT COUNT(*) FROM [main-external-token] WHERE [id] = @Id", new Dictionary<string, object> { { "Id", Old } }));
            // The cleanup must remove the expired token from the database and from memory, and
            // keep the valid one in both.
            await Collector.TokenCache.DoCleanup(null, 0);
            Assert.Equal(0, await CountAsync(Collector, "SELECT COUNT(*) FROM [main-external-token] WHERE [id] = @Id", new Dictionary<string, object> { { "Id", Old } }));
            Assert.Equal(1, await CountAsync(Collector, "SELECT COUNT(*) FROM [main-external-token] WHERE [id] = @Id", ById));
            Assert.NotNull(await Collector.TokenCache.GetAsync(User, cF4SDTokenRegistration.enumTokenType.M42Bearer, null, 0));

            // after a restart the cache is read back from the database; without a Matrix42
            // connector (licence) its tokens are not served
            var (Restarted, Loaded2, _) = await StartAsync();
            Assert.True(Loaded2);
            using (var Conn = new cDbConnection(Restarted.mainDbConnection))
                await Restarted.TokenCache.LoadAsync(Conn, CancellationToken.None, null, 0);
            // The restarted collector has no M42WpmCollector in this setup.
            Assert.Null(Restarted.M42WpmCollector);
            // The row is still in the database, but without an M42WpmCollector GetAsync returns
            // null for it.
            Assert.Null(await Restarted.TokenCache.GetAsync(User, cF4SDTokenRegistration.enumTokenType.M42Bearer, null, 0));
        }

        [Fact]
        public async Task HistoricTableRowsAreReadBackForTheHealthCard()
        {
            var (Collector, Loaded, Messages) = await StartAsync();
            Assert.True(Loaded, string.Join("\n", Messages));

            // a history table of a connector, as a cluster configuration defines it
            string Shipped = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Config", "F4SD-DataClusters-Configuration.xml"));
            string Cluster = "<DataCluster Name=\"Test-History\" Origin=\"NexthinkNxql\" InformationClass=\"Computer\">" +
                "<Table Name=\"test-computer-history\" SourceName=\"test-computer-history\" Type=\"History\" Key=\"id\"><Table-Columns>" +
                "<Table-Column Name=\"id\" Type=\"int\" />" +
                "<Table-Column Name=\"Cpu\" Type=\"float\" Aggregation=\"average\" />" +
                "<Table-Column Name=\"LastUser\" Type=\"string\" Cardinal=\"64\" Aggregation=\"latestValue\" />" +
                "</Table-Columns></Table></DataCluster>";
            // The true argument lets Activator use a non-public constructor, since the cluster set
            // is created here outside the collector.
            var Clusters = (cDataHistoryConfigClusters)Activator.CreateInstance(typeof(cDataHistoryConfigClusters), true);
            // The test cluster is put just before the root's closing tag, so it loads next to the
            // shipped clusters from the same file.
            Clusters.LoadFromFile(out var ClusterMessages, Shipped.Replace("</F4SD-DataClusters-Configuration>", Cluster + "</F4SD-DataClusters-Configuration>"));
            var Table = Clusters.Tables["test-computer-history"];

            // Noon UTC of today keeps the scans at 10:00, 11:00 and 11:50 on the same day as the
            // reference time.
            var RefTime = DateTime.UtcNow.Date.AddHours(12);
            // A random device id keeps rows written by earlier runs of this test out of the
            // result.
            int Device = new Random().Next(1000, 1000000);
            using (var Conn = new cDbConnection(Collector.mainDbConnection))
            {
                // The table is created only if missing and stays in the database across runs.
                if (!await DataHistorySqlHelper.CheckIfTableExistAsync(Conn.Connection, Table.SourceName, null, 0))
                    Assert.NotNull(await DataHistorySqlHelper.ExecuteAsync(Conn.Connection, DataHistorySqlHelper.GetSqlCreateStatement(Table, false, true), null, CancellationToken.None));

                // two confirmed scans today and one two days ago; an unconfirmed one is not read
                async Task WriteAsync(DateTime To, double Cpu, string LastUser, bool Confirm)
                {
                    // Each row gets its own scan history entry, ending at the given time and
                    // starting 30 minutes earlier, and the row is tied to that entry by its
                    // ScanId.
                    var ScanId = await Collector.CreateScanHistoryEntry("test-history", To.AddMinutes(-30), To, null, 0, CancellationToken.None);
                    var Row = new Dictionary<string, object> { { "ScanId", ScanId }, { "id", Device }, { "Cpu", Cpu }, { "LastUser", LastUser } };
                    Assert.True(await DataHistorySqlHelper.DoInsertAsync(Conn, Table.SourceName, Row, CancellationToken.None, null, 0));
                    if (Confirm) Assert.True(await Collector.ConfirmScanHistoryEntry(ScanId, null, 0, CancellationToken.None));
                }
                await WriteAsync(RefTime.AddHours(-2), 10, "anna", true);
                await WriteAsync(RefTime.AddHours(-1), 30, "bernd", true);
                await WriteAsync(RefTime.AddDays(-2), 50, "carla", true);
                await WriteAsync(RefTime.AddMinutes(-10), 99, "nobody", false);
            }

            // Reads seven days back from the reference time for this device's key.
            var Result = await Collector.GetCachedHistoricTable(Table, new Dictionary<string, object> { { "id", Device } }, RefTime, 7, null, CancellationToken.None, null, 0);
            var HcTable = Assert.Single(Result);
            Assert.Equal("test-computer-history", HcTable.Name);
            var Cpu = HcTable.Columns["Cpu"].Values;
            // Today's slot averages only the two confirmed scans, (10 + 30) / 2 = 20; counting the
            // unconfirmed 99 would give about 46.3.
            Assert.Equal(20.0, Convert.ToDouble(Cpu[0]), 3);
            // Index 2 is the slot two days back, which holds only the value 50.
            Assert.Equal(50.0, Convert.ToDouble(Cpu[2]), 3);
            // The latestValue column takes the value of the later confirmed scan at 11:00, not the
            // unconfirmed one at 11:50.
            Assert.Equal("bernd", HcTable.Columns["LastUser"].Values[0]);
        }
    }
}
