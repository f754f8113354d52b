// The historic aggregation (cHistoricAggregationEntry) as the collector reads a history
// table back per day (GetCachedHistoricTable), against the SQL Server stand-in that .ci/run starts
// (stubs/sqlserver on 127.0.0.1,14330, as the shipped configuration says).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace LORDALIX.DataHistoryProvider.Tests.Collector
{
    /// <summary>
    /// Shares the integ-start collection with the other tests that start the integration collector.
    /// </summary>
    [Collection("integ-start")]
    public class IntegrationAggregationTests
    {
        [Fact]
        public async Task HistoryRowsAreAggregatedPerDayByTheColumnsAggregation()
        {
            // StartAsync returns the collector, whether it loaded, and the messages, which become
            // the failure text of the asserts.
            var (Collector, Loaded, Messages) = await cIntegrationStart.StartAsync();
            Assert.True(Loaded, string.Join("\n", Messages));
            cIntegrationStart.RequireHistoryDb(Collector);
            // The environment check gets one minute before its token cancels.
            using (var Cancel = new CancellationTokenSource(TimeSpan.FromMinutes(1)))
                Assert.True(await Collector.CheckServerEnvironmentAsync(false, Cancel.Token), string.Join("\n", Messages));

            // The shipped cluster configuration is read from the output folder. The test cluster
            // is inserted before its closing tag, so the new history table loads together with the
            // shipped tables.
            string Shipped = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Config", "F4SD-DataClusters-Configuration.xml"));
            string Cluster = "<DataCluster Name=\"Integ-History\" Origin=\"F4sdAgent\" InformationClass=\"Computer\">" +
                "<Table Name=\"integ-computer-history\" Type=\"History\" Key=\"id\"><Table-Columns>" +
                "<Table-Column Name=\"id\" Type=\"int\" />" +
                "<Table-Column Name=\"Cpu\" Type=\"float\" Aggregation=\"average\" />" +
                "<Table-Column Name=\"Boot\" Type=\"bigint\" Aggregation=\"max\" FillEmptyEntries=\"true\" />" +
                "<Table-Column Name=\"Crashes\" Type=\"int\" Aggregation=\"valuecount\" />" +
                "<Table-Column Name=\"Apps\" Type=\"string\" Cardinal=\"64\" Aggregation=\"sum\" />" +
                "</Table-Columns></Table></DataCluster>";
            // Activator with nonPublic true builds the configuration through a constructor that
            // isn't public.
            var Clusters = (cDataHistoryConfigClusters)Activator.CreateInstance(typeof(cDataHistoryConfigClusters), true);
            Assert.True(Clusters.LoadFromFile(out _, Shipped.Replace("</F4SD-DataClusters-Configuration>", Cluster + "</F4SD-DataClusters-Configuration>")));
            var Table = Clusters.Tables["integ-computer-history"];

            // Noon keeps every scan of a day, which reaches back at most three hours, within that
            // UTC day.
            var RefTime = DateTime.UtcNow.Date.AddHours(12);
            // A random device id keeps this run's rows apart from earlier runs, because the table
            // is only created when missing.
            int Device = new Random().Next(1000, 1000000);
            using (var Conn = new cDbConnection(Collector.mainDbConnection))
            {
                Assert.True(Conn.IsOpen);
                if (!await DataHistorySqlHelper.CheckIfTableExistAsync(Conn.Connection, Table.SourceName, null, 0))
                    Assert.NotNull(await DataHistorySqlHelper.ExecuteAsync(Conn.Connection, DataHistorySqlHelper.GetSqlCreateStatement(Table, cDataHistoryConfigClusters.confUseBinValuesAsPrimaryKey, true), null, CancellationToken.None));

                // Each scan creates a scan history entry for its period, inserts one row under
                // that ScanId, and then confirms the entry.
                async Task ScanAsync(DateTime From, DateTime To, double Cpu, long Boot, int? Crashes, string Apps)
                {
                    var ScanId = await Collector.CreateScanHistoryEntry("integ-history", From, To, null, 0, CancellationToken.None);
                    var Row = new Dictionary<string, object> { { "ScanId", ScanId }, { "id", Device }, { "Cpu", Cpu }, { "Boot", Boot }, { "Crashes", Crashes }, { "Apps", Apps } };
                    Assert.True(await DataHistorySqlHelper.DoInsertAsync(Conn, Table.SourceName, Row, CancellationToken.None, null, 0));
                    Assert.True(await Collector.ConfirmScanHistoryEntry(ScanId, null, 0, CancellationToken.None));
                }
                // today: one hour and half an hour; three days ago: two hours
                await ScanAsync(RefTime.AddHours(-3), RefTime.AddHours(-2), 10, 100, 1, "word");
                // Today's scans cover 09:00–10:00 and 10:00–10:30. Three days earlier they cover
                // 09:00–10:00 and 10:00–11:00.
                await ScanAsync(RefTime.AddHours(-2), RefTime.AddHours(-1.5), 40, 300, null, "excel");
                await ScanAsync(RefTime.AddDays(-3).AddHours(-3), RefTime.AddDays(-3).AddHours(-2), 50, 200, 2, "word");
                await ScanAsync(RefTime.AddDays(-3).AddHours(-2), RefTime.AddDays(-3).AddHours(-1), 70, 150, 3, "word");
            }

            // Reads the device's history over 7 days back from RefTime. Index 0 of each column is
            // RefTime's day, and index 3 is three days earlier.
            var Result = await Collector.GetCachedHistoricTable(Table, new Dictionary<string, object> { { "id", Device } }, RefTime, 7, null, CancellationToken.None, null, 0);
            // Cpu today is (10·1h + 40·0.5h) / 1.5h = 20, and three days earlier (50 + 70) / 2 =
            // 60. Boot takes 300 and 200 as daily maxima. Days 1 and 2 take 200 from day 3, while
            // days 4 to 6 stay null because nothing precedes them. Crashes counts 1 today because
            // the second scan's value is null.
            var Columns = Assert.Single(Result).Columns;

            // the average weighs each scan by its duration
            Assert.Equal(new double?[] { 20, null, null, 60, null, null, null }, Columns["Cpu"].Values.Select(V => (double?)V));
            // the maximum of the day; empty days take the value of the day before them
            Assert.Equal(new object[] { 300L, 200L, 200L, 200L, null, null, null }, Columns["Boot"].Values);
            // only the scans with a value are counted
            Assert.Equal(new object[] { 1L, null, null, 2L, null, null, null }, Columns["Crashes"].Values);
            // a text sum lists each value of the day once
            Assert.Equal(new[] { "excel", "word" }, ((string)Columns["Apps"].Values[0]).Split(", ").OrderBy(A => A));
            // Day three held two "word" scans, which the sum lists once.
            Assert.Equal("word", Columns["Apps"].Values[3]);
            // A day without scans gives null for the text sum, since FillEmptyEntries is set only
            // on Boot.
            Assert.Null(Columns["Apps"].Values[1]);
        }
    }
}
