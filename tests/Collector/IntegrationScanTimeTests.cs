// The scan intervals (cScanTimeInfo) with the scan timings of the shipped configuration:
// Active Directory every hour at minute 5, the client agent every half hour, Citrix once a day at
// 00:10 (UTC); and which scan the collector reports to the start's scan loop (the last scan times
// come from the history database: the SQL Server stand-in that .ci/run starts).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace LORDALIX.DataHistoryProvider.Tests.Collector
{
    [Collection("integ-start")]
    public class IntegrationScanTimeTests
    {
        private static DateTime Utc(int Day, int Hour, int Minute) => new DateTime(2024, 5, Day, Hour, Minute, 0, DateTimeKind.Utc);

        [Fact]
        public async Task ScanSlotsFollowIntervalAndOffsetOfTheConfiguration()
        {
            var (Collector, Loaded, Messages) = await cIntegrationStart.StartAsync();
            Assert.True(Loaded, string.Join("\n", Messages));
            var AdTiming = Collector.InfrastructureConfig.ActiveDirectory.ScanTiming;
            var CitrixTiming = Collector.InfrastructureConfig.Citrix.ScanTiming;

            // last scan 07:05, now 10:20: the slot due is 10:05, with the three missed hours to fetch
            var Info = new cScanTimeInfo(Utc(10, 7, 5));
            Assert.Equal(Utc(10, 10, 5), Info.GetScanTime(Utc(10, 10, 20), AdTiming));
            Assert.Equal(new[] { Utc(10, 7, 5), Utc(10, 8, 5), Utc(10, 9, 5) }, Info.Intervals.Keys);
            Assert.Equal(new[] { Utc(10, 8, 5), Utc(10, 9, 5), Utc(10, 10, 5) }, Info.Intervals.Values);

            // before today's offset the slot of the day before is due
            Assert.Equal(Utc(9, 0, 10), new cScanTimeInfo(Utc(8, 0, 10)).GetScanTime(Utc(10, 0, 2), CitrixTiming));

            // the daily base is midnight in the timing's zone, whatever the zone of this machine:
            // 00:10 at UTC+3 is 21:10 UTC the day before
            var Jan10 = new DateTime(2024, 1, 10, 10, 20, 0, DateTimeKind.Utc);
            var Plus = TimeSpan.FromHours(TimeZoneInfo.Local.GetUtcOffset(Jan10) == TimeSpan.FromHours(3) ? 5 : 3);
            var Zoned = new cDataHistoryScanTiming { Interval = CitrixTiming.Interval, Offset = CitrixTiming.Offset, Timezone = TimeZoneInfo.CreateCustomTimeZone("integ", Plus, "integ", "integ") };
            Assert.Equal(Jan10.Date.AddDays(-1).AddHours(24 - Plus.TotalHours).AddMinutes(10), new cScanTimeInfo(Jan10.AddDays(-3)).GetScanTime(Jan10, Zoned));
            Assert.Equal(2, cScanTimeInfo.GetScanIntervalIndex(Jan10, Jan10.Date.AddDays(-2).AddHours(24 - Plus.TotalHours).AddMinutes(10), Jan10.Date.AddDays(-1).AddHours(24 - Plus.TotalHours).AddMinutes(10), Zoned));

            // the first scan takes the last slot only
            var First = new cScanTimeInfo(DateTime.MinValue);
            DateTime Now = DateTime.UtcNow;
            First.GetFirstScanTime(AdTiming);
            Assert.True(First.NextScan <= DateTime.UtcNow && First.NextScan > Now - AdTiming.Interval);
            Assert.Equal(5, First.NextScan.Value.Minute);
            Assert.Equal(First.NextScan, Assert.Single(First.Intervals).Value);

            // the index of a data window counts back from the slot nearest to the time (10:05 for
            // 10:20, 11:05 for 10:50)
            Assert.Equal(1, cScanTimeInfo.GetScanIntervalIndex(Utc(10, 10, 20), Utc(10, 9, 5), Utc(10, 10, 5), AdTiming));
            Assert.Equal(2, cScanTimeInfo.GetScanIntervalIndex(Utc(10, 10, 20), Utc(10, 8, 5), Utc(10, 9, 5), AdTiming));
            Assert.Equal(2, cScanTimeInfo.GetScanIntervalIndex(Utc(10, 10, 50), Utc(10, 9, 5), Utc(10, 10, 5), AdTiming));
        }

        [Fact]
        public async Task TheScanTimeInfoOfTheStartIsThatOfAConnectorWhoseScanIsDue()
        {
            var (Collector, Loaded, Messages) = await cIntegrationStart.StartAsync();
            Assert.True(Loaded, string.Join("\n", Messages));
            cIntegrationStart.RequireHistoryDb(Collector);
            using (var Cancel = new CancellationTokenSource(TimeSpan.FromMinutes(1)))
                Assert.True(await Collector.CheckServerEnvironmentAsync(false, Cancel.Token), string.Join("\n", Messages));
            using (var Conn = new cDbConnection(Collector.mainDbConnection))
                await DataHistorySqlHelper.ExecuteAsync(Conn.Connection, "DELETE FROM [main-scan-history] WHERE [Name] IN (@Ad, @Agent)",
                    new Dictionary<string, object> { { "Ad", "AdScan-all" }, { "Agent", "AgentScan-all" } }, CancellationToken.None);

            // the connector with the later current slot is due, the other one has scanned its slot
            DateTime Now = DateTime.UtcNow;
            DateTime AdSlot = new cScanTimeInfo(Now).GetScanTime(Now, Collector.InfrastructureConfig.ActiveDirectory.ScanTiming);
            DateTime AgentSlot = new cScanTimeInfo(Now).GetScanTime(Now, Collector.InfrastructureConfig.ClientAgent.ScanTiming);
            bool AgentDue = AgentSlot > AdSlot;
            Assert.True(await Collector.SetLastScanTime("AdScan-all", AgentDue ? AdSlot : Now.AddDays(-1), null, 0, CancellationToken.None));
            Assert.True(await Collector.SetLastScanTime("AgentScan-all", AgentDue ? Now.AddDays(-1) : AgentSlot, null, 0, CancellationToken.None));

            var Info = await Collector.GetScanTimeInfoAsync(null, 0, CancellationToken.None);
            Assert.Equal(AgentDue ? AgentSlot : AdSlot, Info.NextScan);
            Assert.True(Info.LastScan < Info.NextScan);
        }
    }
}
