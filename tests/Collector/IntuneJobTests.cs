// The Entra ID / Intune part of the AD module's scan as the start runs it (DoScanAsync of the
// cAdScanFixture): Graph of stubs/http (LORDALIX_MSGRAPH_URL, as .ci/run sets it) joined to the
// computers that the LDAP scan wrote.
using System;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace LORDALIX.DataHistoryProvider.Tests.Collector
{
    [Collection("AD scan")]
    public class IntuneJobTests
    {
        private readonly cAdScanFixture F;
        public IntuneJobTests(cAdScanFixture Fixture) { F = Fixture; }

        [Fact(Timeout = 120000)]
        public async Task ScanGivesTheDirectoryComputerItsIntuneIdWithoutASecondRow()
        {
            Assert.True(F.Scanned);

            // the Entra device scan runs before the Intune scan, so Intune finds the AD row by its device id
            var Row = (await F.QueryAsync("SELECT [domainDns], [intuneId] FROM [main-computer] WHERE [name] = 'PC-0001'")).Single();
            Assert.Equal("corp.example.com", Row[0]);
            Assert.Equal(new Guid("f1000000-0000-4000-8000-000000001201"), Row[1]);
        }
    }
}
