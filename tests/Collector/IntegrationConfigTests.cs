// The configuration load of the start with a mistake in a file. The loader reads a user
// copy of each configuration file before the program's Config/ folder; the tests put a changed copy
// of a shipped file there and restore the folder afterwards.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LORDALIX.XML;
using Xunit;

namespace LORDALIX.DataHistoryProvider.Tests.Collector
{
    [Collection("integ-start")]
    public class IntegrationConfigTests
    {
        /// <summary>
        /// Runs Body while the user copy of the shipped file FileName holds Change(shipped text);
        /// hands Body the path of the copy.
        /// </summary>
        private static async Task WithUserCopyAsync(string FileName, Func<string, string> Change, Func<string, Task> Body)
        {
            // the user copy location, as the loader computes it
            string UserCopy = new cXmlFileLocation { LocationType = cXmlFileLocation.enumXmlLocationType.LocalAppData, SubFolder = "", Location = FileName }.GetFullPath(false);
            string Folder = Path.GetDirectoryName(UserCopy);
            bool FolderExisted = Directory.Exists(Folder);
            var Made = new List<string>();
            for (var Dir = Folder; !Directory.Exists(Dir); Dir = Path.GetDirectoryName(Dir)) Made.Add(Dir);
            var Before = FolderExisted ? Directory.GetFiles(Folder).ToDictionary(F => F, File.ReadAllBytes) : new Dictionary<string, byte[]>();
            try
            {
                Directory.CreateDirectory(Folder);
                File.WriteAllText(UserCopy, Change(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Config", FileName))));
                await Body(UserCopy);
            }
            finally
            {
                // the folder as it was: no user copy may outlive the test
                if (!FolderExisted)
                {
                    // the folder and the parents made for it (those as far as empty then)
                    if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
                    foreach (var Dir in Made.Skip(1))
                        if (Directory.Exists(Dir) && !Directory.EnumerateFileSystemEntries(Dir).Any()) Directory.Delete(Dir);
                }
                else
                {
                    foreach (var F in Directory.GetFiles(Folder))
                        if (!Before.ContainsKey(F)) File.Delete(F);
                    foreach (var F in Before) File.WriteAllBytes(F.Key, F.Value);
                }
            }
        }

        private static int LineOf(string FilePath, string Text) => Array.FindIndex(File.ReadAllLines(FilePath), L => L.Contains(Text)) + 1;

        [Fact]
        public async Task HarmlessMistakeIsReportedWithItsPositionAndTheConfigurationLoads()
        {
            const string GlobalFile = "F4SD-Global-Configuration.xml", ClustersFile = "F4SD-DataClusters-Configuration.xml";
            await WithUserCopyAsync(GlobalFile, Shipped => Shipped.Replace("<InformationClass Type=\"User\" />", "<InformationClass Type=\"Printer\" />\n    <InformationClass Type=\"User\" />"), async UserCopy =>
            // a table named twice, late in the clusters file (after the Matrix42 templates without type names)
            await WithUserCopyAsync(ClustersFile, Shipped => Shipped.Replace("<Table Name=\"agnt-computer-event-numerical\"",
                "<Table Key=\"id\" Name=\"agnt-computer\" Type=\"Static\"><Table-Columns><Table-Column Name=\"id\" Type=\"int\" /></Table-Columns></Table>\n    <Table Name=\"agnt-computer-event-numerical\""), async ClustersCopy =>
            {
                var (Collector, Loaded, Messages) = await cIntegrationStart.StartAsync();

                Assert.True(Loaded, string.Join("\n", Messages));
                Assert.True(Collector.IsValid);
                // the unknown class is left out, the valid ones keep their order
                var Priority = Collector.GlobalParameters.Parameters.Items["InformationClassSearchPriority"];
                Assert.Equal(new[] { "User", "Computer", "VirtualSession", "Ticket" }, Priority.ValueList);
                // the message names the file and the line of the wrong element as it was read
                Assert.Contains(Messages, M => M.StartsWith("Warning: file '" + GlobalFile + "' at line " + LineOf(UserCopy, "Printer") + ", column ") && M.EndsWith("Invalid type attribute value (Printer) in entry InformationClass"));
                Assert.Contains(Messages, M => M.StartsWith("Warning: file '" + ClustersFile + "' at line " + LineOf(ClustersCopy, "<Table Key=") + ", column ") && M.EndsWith("element with Name='agnt-computer'"));
                Assert.DoesNotContain(Messages, M => M.StartsWith("Error") || M.StartsWith("Fatal"));
            }));
        }

        [Fact]
        public async Task HistoryDatabaseOnAnUnknownConnectionStopsTheLoadWithItsReason()
        {
            const string InfraFile = "F4SD-Infrastructure-Configuration.xml";
            await WithUserCopyAsync(InfraFile, Shipped => Shipped.Replace("<DataHistory-DB DB-Connection=\"history\"", "<DataHistory-DB DB-Connection=\"nowhere\""), async UserCopy =>
            {
                var (Collector, Loaded, Messages) = await cIntegrationStart.StartAsync();

                Assert.False(Loaded);
                Assert.False(Collector.IsValid);
                Assert.Null(Collector.InfrastructureConfig);
                // the reason reaches the UI before the load gives up
                Assert.Contains(Messages, M => M.StartsWith("Error: file '" + InfraFile + "'") && M.EndsWith("Could not find a DB connection 'nowhere' in element <DataHistory-DB>."));
                Assert.Equal("error on loading the infrastructure definitions.", Messages.Last());
            });
        }
    }
}
