// The T-SQL that DataHistorySqlHelper makes from the shipped cluster configuration, as the
// server environment check of the start creates the tables (no database needed).
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace LORDALIX.DataHistoryProvider.Tests.Collector
{
    [Collection("integ-start")]
    public class IntegrationSqlTests
    {
        private static string OneLine(string Sql) => Regex.Replace(Sql, @"\s+", " ").Trim();

        [Fact]
        public async Task CreateStatementsOfTheShippedClusterTables()
        {
            var (Collector, Loaded, Messages) = await cIntegrationStart.StartAsync();
            Assert.True(Loaded, string.Join("\n", Messages));

            // an event table: scan and event id, the key and event time not null, the clustered key
            // of key, event time and event id, and the defaults of both ids
            var Events = Collector.ClusterConfig.Tables["main-computer-quickaction-details"];
            Assert.False(Events.IsVirtual);
            Assert.Equal(
                "CREATE TABLE [main-computer-quickaction] ( [ScanId] [uniqueidentifier] NOT NULL, [EventId] [uniqueidentifier] NOT NULL, " +
                "[DeviceId] [uniqueidentifier] NOT NULL, [Start] [datetime] NOT NULL, [Finish] [datetime] NULL, [QActionName] [nvarchar](100) NULL, " +
                "[ResultType] [nvarchar](32) NULL, [ExecutionType] [nvarchar](32) NULL, [Parameters] [nvarchar](max) NULL, [Result] [nvarchar](max) NULL, " +
                "[ErrorCode] [int] NULL, [ErrorDescription] [nvarchar](max) NULL " +
                "CONSTRAINT [PK_main-computer-quickaction] PRIMARY KEY CLUSTERED ( [DeviceId] ASC, [Start], [EventId])); " +
                "ALTER TABLE [main-computer-quickaction] ADD CONSTRAINT [DF_main-computer-quickaction_ScanId] DEFAULT ('00000000-0000-0000-0000-000000000000') FOR [ScanId]; " +
                "ALTER TABLE [main-computer-quickaction] ADD CONSTRAINT [DF_main-computer-quickaction_eventId] DEFAULT (newid()) FOR [EventId];",
                OneLine(DataHistorySqlHelper.GetSqlCreateStatement(Events, cDataHistoryConfigClusters.confUseBinValuesAsPrimaryKey, true)));

            // the main table of the users: the information class columns, the sid with its binary
            // twin, the id last and keyed
            var Users = Collector.ClusterConfig.Tables["main-user"];
            Assert.True(Users.IsBuildInTable);
            string Sql = OneLine(DataHistorySqlHelper.GetSqlCreateStatement(Users, cDataHistoryConfigClusters.confUseBinValuesAsPrimaryKey, true));
            Assert.StartsWith("CREATE TABLE [main-user] ( [ScanId] [uniqueidentifier] NOT NULL, [sid] [nvarchar](200) NULL, [sid_bin] [varbinary](68) NULL, [account] [nvarchar](64) NULL,", Sql);
            Assert.Contains("[is_active] [tinyint] NULL,", Sql);
            Assert.Contains("[tenant] [uniqueidentifier] NULL, [id] [uniqueidentifier] NOT NULL CONSTRAINT [PK_main-user] PRIMARY KEY CLUSTERED ( [id] ASC));", Sql);
            Assert.DoesNotContain("EventId", Sql);

            // a history table keys its rows by scan; a computed column is never stored
            var History = Collector.ClusterConfig.Tables["agnt-computer-event-details-processorUsage"];
            Sql = OneLine(DataHistorySqlHelper.GetSqlCreateStatement(History, cDataHistoryConfigClusters.confUseBinValuesAsPrimaryKey, true));
            Assert.Contains("[Value] [float] NULL CONSTRAINT", Sql);
            Assert.DoesNotContain("[Load]", Sql);
            Sql = OneLine(DataHistorySqlHelper.GetSqlCreateStatement(Collector.ClusterConfig.Tables["agnt-computer-event-numerical"], cDataHistoryConfigClusters.confUseBinValuesAsPrimaryKey, true));
            Assert.Contains("PRIMARY KEY CLUSTERED ( [id] ASC, [ScanId]));", Sql);

            // a table reference becomes a foreign key of the table's own columns to the key of the
            // foreign table, by the table names in the database
            string Shipped = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Config", "F4SD-DataClusters-Configuration.xml"));
            string Cluster = "<DataCluster Name=\"Integ-Link\" Origin=\"F4sdAgent\" InformationClass=\"Computer\">" +
                "<Table Name=\"integ-computer-link\" Type=\"Static\" Key=\"agentId\"><Table-Columns>" +
                "<Table-Column Name=\"agentId\" Type=\"int\" /><Table-Column Name=\"computerId\" Type=\"guid\" />" +
                "</Table-Columns><Table-Reference ForeignTable=\"ad-computer\" Columns=\"computerId\" /></Table></DataCluster>";
            var Clusters = (cDataHistoryConfigClusters)Activator.CreateInstance(typeof(cDataHistoryConfigClusters), true);
            Assert.True(Clusters.LoadFromFile(out _, Shipped.Replace("</F4SD-DataClusters-Configuration>", Cluster + "</F4SD-DataClusters-Configuration>")));
            var Link = Clusters.Tables["integ-computer-link"];
            Assert.Equal("ALTER TABLE [integ-computer-link] WITH CHECK ADD CONSTRAINT [FK_integ-computer-link_main-computer] FOREIGN KEY ( [computerId]) REFERENCES [main-computer] ( [id])",
                OneLine(DataHistorySqlHelper.GetReferencingStatements(Link, Link.References["ad-computer"])));
        }
    }
}
