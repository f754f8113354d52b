/*
 * Sends two NXQL queries to the only engine of the only configured portal, as the connector's jobs
 * do, and checks each answer. The orchestrator collects jobs with their callbacks and runs them
 * all in ProcessAsync. The first job's success callback parses the CSV answer, and the second
 * job's error callback keeps the error text.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LORDALIX.FileImport;
using LORDALIX.Nexthink.NXQL;
using Xunit;

namespace LORDALIX.DataHistoryProvider.Tests.Collector
{
    // Nexthink: an NXQL query to the configured engine, as the Nexthink connector adds its jobs
    // (engine address and port, portal credential), against stubs/http (LORDALIX_NXQL_SCHEME=http)
    [Collection("AD scan")]
    public class HttpNxqlJobsTests
    {
        private readonly cAdScanFixture F;

        public HttpNxqlJobsTests(cAdScanFixture Fixture)
        {
            F = Fixture;
            // The scheme is defaulted only when the environment leaves it empty.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("LORDALIX_NXQL_SCHEME")))
                Environment.SetEnvironmentVariable("LORDALIX_NXQL_SCHEME", "http");
        }

        [Fact(Timeout = 120000)]
        public async Task EngineAnswersAQueryOfOneDeviceAsCsvAndReportsAnUnknownField()
        {
            Assert.True(F.Loaded);
            // Values.Single fails unless exactly one portal and one engine are configured.
            var Portal = F.Collector.InfrastructureConfig.Nexthink.Portals.Values.Single();
            var Engine = Portal.Engines.Values.Single();
            cCsvFile Devices = null;
            string Error = null;

            var Orchestrator = new cNxqlOrchestration("test");
            // The engine port is passed as text in the last argument. ImportFromString must
            // succeed inside the callback.
            Orchestrator.AddJob("device", Engine.Address, "(select (name #\"Compliance\") (from device (where device (eq id (identifier \"1202\")))) (limit 10))", Portal.Credential,
                async (Content, Token) => { Devices = new cCsvFile(); Assert.True(Devices.ImportFromString(Content)); }, null, null, Engine.Port.ToString());
            // For the failing query only the error callback slot is filled, so the error content
            // lands in Error.
            Orchestrator.AddJob("unknown", Engine.Address, "(select (name no_such_field) (from device))", Portal.Credential,
                null, null, async (Content, Token) => Error = Content, Engine.Port.ToString());
            await Orchestrator.ProcessAsync(CancellationToken.None);

            // The header keeps the field order of the query, with the second field named
            // compliance.
            Assert.Equal(new[] { "name", "compliance" }, Devices.Columns);
            Assert.Equal(new[] { "PC-0002", "failed" }, Assert.Single(Devices.Data));
            Assert.Contains("no_such_field", Error);
        }
    }
}
