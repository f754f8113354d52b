using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LORDALIX.FASD.Base;
using Xunit;

namespace LORDALIX.DataHistoryProvider.Tests.Collector
{
    // Nexthink jobs through the Nexthink connector, built with the program's collector
    // (the licence keeps it off, so the test constructs it and prepares its tables as the collector
    // does for a registered connector), against stubs/http (NXQL, LORDALIX_NXQL_SCHEME=http) and the
    // SQL stand-in, with the shipped Nexthink clusters (nxt-computer, nxt-computer-execution, nxt-user).
    [Collection("AD scan")]
    public class NxqlJobTests
    {
        // one daily slot of the shipped scan timing (offset 00:15); stubs/http holds execution
        // 9001 of PC-0001 inside it and 9002/9003 after it
        private static readonly DateTime ScanFrom = new DateTime(2026, 12, 14, 0, 15, 0, DateTimeKind.Utc);
        private static readonly object ScanLock = new object();
        private static Task<(cDataHistoryCollectorNxql Module, string ScanName, bool First, bool Done)> Scan;
        private readonly cAdScanFixture F;

        public NxqlJobTests(cAdScanFixture Fixture)
        {
            F = Fixture;
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("LORDALIX_NXQL_SCHEME")))
                Environment.SetEnvironmentVariable("LORDALIX_NXQL_SCHEME", "http");
        }

        /// <summary>
        /// The connector's first scan (column validation, then the last slot), then the fixed interval
        /// with that validation, once for the class.
        /// </summary>
        private Task<(cDataHistoryCollectorNxql Module, string ScanName, bool First, bool Done)> ScanOnceAsync()
        {
            lock (ScanLock)
                return Scan ??= Task.Run(async () =>
                {
                    var Module = new cDataHistoryCollectorNxql(F.Collector);
                    foreach (var Table in F.Collector.ClusterConfig.Tables.Values.Where(T => T.ParentCluster.Origin == enumDataHistoryOrigin.NexthinkNxql))
                        Module.TablePostConfig(Table);
                    // a first scan of the connector on this database, so that one is due
                    await F.QueryAsync("DELETE FROM [main-scan-history] WHERE [Name] = 'NxqlScan-all'");
                    bool First = await Module.DoScanAsync(true, false, null, 0, CancellationToken.None);
                    string ScanName = "NxqlScan-" + Guid.NewGuid().ToString("N");
                    bool Done = await Module.DoScanIntervalAsync(ScanName, ScanFrom, ScanFrom.AddDays(1), null, 0, CancellationToken.None, false);
                    return (Module, ScanName, First, Done);
                });
        }

        private Task<List<object[]>> ScanRowsAsync(string Select, string Table, string ScanName)
            => F.QueryAsync($"SELECT {Select} FROM [{Table}] t JOIN [main-scan-history] h ON h.[ScanId] = t.[ScanId] WHERE h.[Name] = @Name AND h.[State] = 1 ORDER BY t.[id_int]",
                new Dictionary<string, object> { { "Name", ScanName } });

        [Fact(Timeout = 120000)]
        public async Task ScanWritesTheEngineRowsOfTheIntervalIntoTheHistoryTables()
        {
            Assert.True(F.Loaded);
            var (_, ScanName, First, Done) = await ScanOnceAsync();
            Assert.True(First);
            Assert.True(Done);

            var Devices = await ScanRowsAsync("t.[engine], t.[id_int], t.[name], t.[total_ram]", "nxt-computer", ScanName);
            Assert.Equal(2, Devices.Count);
            Assert.Equal(new object[] { "engine1", 1201L, "PC-0001", 17179869184L }, Devices[0]);
            Assert.Equal("PC-0002", Devices[1][2]);

            // executions of the interval only (9001), counted and summed per device
            var Executions = await ScanRowsAsync("t.[id_int], t.[executions], t.[cpu_time], t.[crashes]", "nxt-computer-execution", ScanName);
            var Row = Assert.Single(Executions);
            Assert.Equal(1201L, Convert.ToInt64(Row[0]));
            Assert.Equal(1, Convert.ToInt32(Row[1]));
            Assert.Equal(120, Convert.ToInt64(Row[2]));
            Assert.Equal(0, Convert.ToInt32(Row[3]));

            var Users = await ScanRowsAsync("t.[id_int], t.[sid], t.[sid_bin]", "nxt-user", ScanName);
            Assert.Equal(2, Users.Count);
            Assert.Equal("S-1-5-21-2847361904-1593472581-3917645328-1110", Users[0][1]);
            Assert.NotNull(Users[0][2]);
        }

        [Fact(Timeout = 120000)]
        public async Task HealthCardGetsTodaysValuesOfTheDeviceLiveFromTheEngine()
        {
            var (Module, ScanName, _, Done) = await ScanOnceAsync();
            Assert.True(Done);
            // stored besides the class's slot: a two-day scan whose one row holds executions 9001 and 9002 of
            // PC-0001; the connector's other scans are left out of the history
            string TwoDays = "NxqlScan-" + Guid.NewGuid().ToString("N");
            Assert.True(await Module.DoScanIntervalAsync(TwoDays, ScanFrom, ScanFrom.AddDays(2), null, 0, CancellationToken.None, false));
            await F.QueryAsync("DELETE FROM [main-scan-history] WHERE [Name] LIKE 'NxqlScan-%' AND [Name] <> @A AND [Name] <> @B",
                new Dictionary<string, object> { { "A", ScanName }, { "B", TwoDays } });
            var Tables = F.Collector.ClusterConfig.Tables.Values.Where(T => T.ParentCluster.Origin == enumDataHistoryOrigin.NexthinkNxql).Distinct().ToList();
            // the engine ids come from the scanned rows by the (upper-cased) computer name and the user's SID
            var Ids = new Dictionary<enumFasdInformationClass, cF4sdConnectorIds> { { enumFasdInformationClass.Computer, new cF4sdConnectorIds { name = "pc-0001" } },
                { enumFasdInformationClass.User, new cF4sdConnectorIds { sid = cDataHistoryCollectorActiveDirectory.GetByteArrayFromSid("S-1-5-21-2847361904-1593472581-3917645328-1110") } } };

            // the history as of the day after the two-day scan: that scan is yesterday, the class's slot the day before
            var Result = await Module.GetTableResultsVirtualAsync(Tables, Ids, ScanFrom.AddDays(2).AddHours(12), 7, true, null, CancellationToken.None, null, 0);

            var Device = Assert.Single(Result, T => T.Name == "nxt-computer");
            Assert.Equal(0, Device.StartingIndex);
            Assert.True(Device.TimeFrames[0, 1] > DateTime.UtcNow.AddMinutes(-5)); // today's slot up to now
            Assert.Equal("PC-0001", Device.Columns["name"].Values[0]);
            Assert.Equal(17179869184L, Device.Columns["total_ram"].Values[0]);
            Assert.Equal("engine1", Device.Columns["engine"].Values[0]);
            // the stored days after today's live values: the stored value of a day, stored counts added up
            Assert.Equal(new object[] { "PC-0001", "PC-0001" }, Device.Columns["name"].Values.Skip(1).Take(2));
            Assert.Equal(new object[] { 2L, 1L }, Assert.Single(Result, T => T.Name == "nxt-computer-execution").Columns["executions"].Values.Skip(1).Take(2));
            Assert.Equal("S-1-5-21-2847361904-1593472581-3917645328-1110", Assert.Single(Result, T => T.Name == "nxt-user").Columns["sid"].Values[1]);
        }

        [Fact(Timeout = 120000)]
        public async Task ColumnValidationReportsAFieldTheEngineDoesNotKnow()
        {
            Assert.True(F.Loaded);
            var Messages = new List<string>();
            var Collector = new cDataHistoryCollector(M => { lock (Messages) Messages.Add(M.Message); });
            Assert.True(await Collector.LoadConfigurationAsync(false, false, CancellationToken.None));
            // a configured column whose source field the engine does not have (this collector's own configuration)
            var Column = Collector.ClusterConfig.Tables["nxt-computer"].Columns["last_logged_on_user"];
            Column.SourceName = "tpm_version";
            try
            {
                var Validator = new cNxqlColumnValidator(Collector);
                await Validator.DoValidationAsync(null, 0, CancellationToken.None);

                var Table = Validator.ValidationResults["portal"].TableResults["nxt-computer"];
                Assert.True(Table.IsValid);
                Assert.True(Table.ColumnResults["total_ram"].IsValid);
                Assert.False(Table.ColumnResults["last_logged_on_user"].IsValid);
                Assert.Contains("tpm_version", Table.ColumnResults["last_logged_on_user"].ErrorMessage);
                Assert.Contains(Messages, M => M.Contains("column validation of 'nxt-computer/last_logged_on_user' on portal 'portal' failed"));

                // the saved result, as the health card reads it before it queries the engine
                var Saved = new cNxqlColumnsValidationResult();
                Assert.True(await Saved.LoadFromSqlAsync(Collector, CancellationToken.None, null, 0));
                var SavedTable = Saved["portal"].TableResults["nxt-computer"];
                Assert.False(SavedTable.ColumnResults["last_logged_on_user"].IsValid);
                Assert.True(SavedTable.ColumnResults["total_ram"].IsValid);
            }
            finally
            {
                // the saved result of the shipped configuration again, for the other tests on this database
                Column.SourceName = "last_logged_on_user";
                await new cNxqlColumnValidator(Collector).DoValidationAsync(null, 0, CancellationToken.None);
            }
        }
    }
}
