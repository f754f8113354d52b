/*
 * Runs the Entra ID and Intune jobs of the Active Directory module against the Graph endpoint
 * named by LORDALIX_MSGRAPH_URL. It checks what those jobs write to the collector's database and
 * what they return. Most tests first require the fixture's directory scan, then run the cloud user
 * or device scan so the rows found by that scan gain their cloud ids. Quick actions, LAPS, managed
 * apps, the compliance sync and the TAP then work from those rows. Returned objects are turned
 * into JSON tokens so fields can be read by name. A configuration change made on the shared
 * collector is reloaded before the test ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LORDALIX.FASD.Base;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LORDALIX.DataHistoryProvider.Tests.Collector
{
    // Entra ID / Intune jobs of the AD module on the collector of the AD scan (cAdScanFixture) against
    // Microsoft Graph of stubs/http (LORDALIX_MSGRAPH_URL, as .ci/run sets it)
    [Collection("AD scan")]
    public class HttpGraphJobsTests
    {
        /// <summary>
        /// Tenant id that the user scan writes into [tenant]. The Intune tables also need it as the
        /// user's tenantId.
        /// </summary>
        private static readonly Guid Tenant = new Guid("00000000-0000-4000-8000-000000000001");
        private readonly cAdScanFixture F;

        public HttpGraphJobsTests(cAdScanFixture Fixture)
        {
            F = Fixture;
            // The URL is only filled in when the environment leaves it empty, so an address set
            // outside the test wins. The default is port 18080 on the loopback address.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("LORDALIX_MSGRAPH_URL")))
                Environment.SetEnvironmentVariable("LORDALIX_MSGRAPH_URL", "http://127.0.0.1:18080");
        }

        [Fact(Timeout = 120000)]
        public async Task EntraUserScanGivesTheDirectoryUsersTheirCloudIds()
        {
            Assert.True(F.Scanned);
            // The scan is called with null request info and 0 and must return true. It fills
            // id_azure and tenant of the domain's [main-user] rows.
            Assert.True(await F.Collector.ActiveDirectory.DoAzureScanAsync(null, 0, CancellationToken.None));

            // matched by the on-premises SID that Graph reports for the account
            var Users = (await F.QueryAsync("SELECT [account], [id_azure], [tenant] FROM [main-user] WHERE [domainDns] = 'corp.example.com'")).ToDictionary(R => (string)R[0]);
            Assert.Equal(new Guid("a1000000-0000-4000-8000-000000001110"), Users["anna.berger"][1]);
            Assert.Equal(Tenant, Users["anna.berger"][2]);
            Assert.Equal(new Guid("a1000000-0000-4000-8000-000000001112"), Users["carla.diaz"][1]);
        }

        [Fact(Timeout = 120000)]
        public async Task DeviceScanGivesTheDirectoryComputersTheirEntraDeviceIds()
        {
            Assert.True(F.Scanned);

            // Same flow for computers: the device scan fills id_azure and deviceid_azure of the
            // matching [main-computer] row.
            Assert.True(await F.Collector.ActiveDirectory.DoDeviceScanAzureAsync(null, 0, CancellationToken.None));

            // matched by the on-premises SID of the Entra device
            var Computer = (await F.QueryAsync("SELECT [id_azure], [deviceid_azure] FROM [main-computer] WHERE [name] = 'PC-0002' AND [domainDns] = 'corp.example.com'")).Single();
            Assert.Equal(new Guid("d1000000-0000-4000-8000-000000001202"), Computer[0]);
            Assert.Equal(new Guid("e1000000-0000-4000-8000-000000001202"), Computer[1]);
        }

        [Fact(Timeout = 120000)]
        public async Task QuickActionsOfAComputerReadKeysAppsAndSyncItsComplianceState()
        {
            Assert.True(F.Scanned);
            var Collector = F.Collector;
            // Both the device scan and the Intune scan run first, so the computer's row holds the
            // cloud ids before the quick actions and the sync use it.
            Assert.True(await Collector.ActiveDirectory.DoDeviceScanAzureAsync(null, 0, CancellationToken.None));
            Assert.True(await Collector.ActiveDirectory.DoScanIntuneAsync(null, 0, CancellationToken.None));
            // The computer's database id becomes the only entry of the identity list passed to
            // every call below.
            var Id = (Guid)(await F.QueryAsync("SELECT [id] FROM [main-computer] WHERE [name] = 'PC-0001' AND [domainDns] = 'corp.example.com'")).Single()[0];
            var Computer = new cF4sdIdentityList { new cF4sdIdentityEntry { Class = enumFasdInformationClass.Computer, Id = Id } };

            // a host's quick action, run by its name; an unknown name gives null
            var Keys = JToken.FromObject(await Collector.ActiveDirectory.QuickActionRun(new cF4SDServerQuickActionParameters { Action = "GetBitlockerKey", Identities = Computer }, null, CancellationToken.None));
            // The action must return exactly one entry, and only its key field is compared.
            Assert.Equal("111111-222222-333333-444444-555555-666666-777777-888888", (string)Assert.Single(Keys)["key"]);
            Assert.Null(await Collector.ActiveDirectory.QuickActionRun(new cF4SDServerQuickActionParameters { Action = "NoSuchAction", Identities = Computer }, null, CancellationToken.None));

            // two backups of one account: the newest one, its password decoded
            var Laps = JToken.FromObject(await Collector.ActiveDirectory.GetLAPS(Computer, null, CancellationToken.None));
            // Single fails if both backups come back, so only one may be returned for the account.
            Assert.Equal("New-Pass-2", (string)Assert.Single(Laps)["passwordBase64"]);

            var Apps = JToken.FromObject(await Collector.ActiveDirectory.GetManagedApps(Computer, null, CancellationToken.None));
            // The order of the display names is part of the check.
            Assert.Equal(new[] { "Contoso Office", "Fabrikam VPN" }, Apps.Select(A => (string)A["displayName"]));

            // the sync request answers without content; the device's last sync moves to now
            DateTime Before = DateTime.UtcNow.AddSeconds(-1);
            // Before is taken one second early, so a sync time stamped within that second still
            // passes the >= check below.
            await Collector.ActiveDirectory.UpdateComplianceState(Computer, null, CancellationToken.None);
            // The computer's connector ids are looked up from its identity. The User entry added
            // below carries only the tenant, which the intune-deviceInfo read receives next to the
            // device ids.
            var Ids = await Collector.getConntectorIds(Computer, CancellationToken.None, null);
            var Device = await Collector.ActiveDirectory.GetTableResultsVirtualAsync(new List<cDataHistoryConfigTable> { Collector.ClusterConfig.Tables["intune-deviceInfo"] },
                new Dictionary<enumFasdInformationClass, cF4sdConnectorIds> { { enumFasdInformationClass.Computer, Ids[enumFasdInformationClass.Computer] }, { enumFasdInformationClass.User, new cF4sdConnectorIds { tenantId = Tenant } } },
                DateTime.UtcNow, 14, true, null, CancellationToken.None, null, 0);
            // The column value is converted to UTC before the comparison, because Before is UTC.
            Assert.True(Convert.ToDateTime(Device.Single().Columns["lastSyncDateTime"].Values.Single()).ToUniversalTime() >= Before);
        }

        [Fact(Timeout = 120000)]
        public async Task IntuneHealthCardTablesOfADeviceAndItsUser()
        {
            var Collector = F.Collector;
            // This test builds the connector ids itself and checks neither Scanned nor any scan,
            // so it depends only on what Graph returns for these Intune ids.
            var Tables = new[] { "intune-deviceInfo", "intune-userDeviceCount" }.Select(N => Collector.ClusterConfig.Tables[N]).ToList();
            var Ids = new Dictionary<enumFasdInformationClass, cF4sdConnectorIds>
            {
                { enumFasdInformationClass.Computer, new cF4sdConnectorIds { intuneId = new Guid("f1000000-0000-4000-8000-000000001202") } },
                { enumFasdInformationClass.User, new cF4sdConnectorIds { intuneId = new Guid("a1000000-0000-4000-8000-000000001111"), tenantId = Tenant } },
            };

            // Both tables come back from one call and are keyed by table name. The reference time,
            // 14 and true match the other virtual-table calls in this file.
            var Result = (await Collector.ActiveDirectory.GetTableResultsVirtualAsync(Tables, Ids, DateTime.UtcNow, 14, true, null, CancellationToken.None, null, 0)).ToDictionary(T => T.Name);

            Assert.Equal("noncompliant", Result["intune-deviceInfo"].Columns["complianceState"].Values.Single());
            // Bernd: one Windows computer and one Android phone
            var Count = Result["intune-userDeviceCount"].Columns;
            // Columns are read in the order windows, android, total, so the expected 1, 1, 2 has
            // the total equal to the sum of the two platforms.
            Assert.Equal(new[] { 1, 1, 2 }, new[] { "windows", "android", "total" }.Select(C => Convert.ToInt32(Count[C].Values.Single())));
        }

        /// <summary>
        /// Helper for the user tests. It requires the directory scan, runs the cloud user scan, and
        /// returns a one-entry identity list holding the [main-user] id of the given account in the
        /// domain.
        /// </summary>
        private async Task<List<cF4sdIdentityEntry>> UserAsync(string Account)
        {
            Assert.True(F.Scanned);
            Assert.True(await F.Collector.ActiveDirectory.DoAzureScanAsync(null, 0, CancellationToken.None));
            var Id = (Guid)(await F.QueryAsync($"SELECT [id] FROM [main-user] WHERE [account] = '{Account}' AND [domainDns] = 'corp.example.com'")).Single()[0];
            return new List<cF4sdIdentityEntry> { new cF4sdIdentityEntry { Class = enumFasdInformationClass.User, Id = Id } };
        }

        [Fact(Timeout = 120000)]
        public async Task UserGetsOnlyHisMobileDevicesAsRelations()
        {
            var Ids = await F.Collector.getConntectorIds(await UserAsync("anna.berger"), CancellationToken.None, null);

            // All connector ids of the user are passed, taken as a list from the dictionary's
            // values.
            var Devices = await F.Collector.ActiveDirectory.GetUserMobileDevicesAsync(Ids.Values.ToList(), CancellationToken.None, null);

            // Assert.Single fails if any other device is returned alongside the expected one.
            Assert.Equal("Anna-iPhone", Assert.Single(Devices).Name);
        }

        [Fact(Timeout = 120000)]
        public async Task TemporaryAccessPassIsIssuedForAUser()
        {
            var User = await UserAsync("bernd.koch");
            // The result must be a JObject. This first call runs with the global configuration as
            // loaded.
            var Pass = Assert.IsType<JObject>(await F.Collector.ActiveDirectory.GetTAP(User, null, CancellationToken.None));

            // The default pass is checked only by its length of 8 characters and its usable flag.
            Assert.Equal(8, ((string)Pass["temporaryAccessPass"]).Length);
            Assert.True((bool)Pass["isUsable"]);

            // the lifetime and single use of the global configuration's Intune settings
            Assert.True(F.Collector.GlobalParameters.LoadFromFile(out _, "<F4SD-Global-Configuration><IntuneConfiguration><TAPLifeTimeInMinutes Policy=\"Default\" Value=\"45\" />"
                + "<TAPIsUsableOnce Policy=\"Default\" Value=\"false\" /></IntuneConfiguration></F4SD-Global-Configuration>"));
            // The configuration loaded above changes the shared collector. The finally block
            // reloads the global configuration parameters even when an assertion fails, so later
            // tests of the collection see the original values.
            try
            {
                Pass = Assert.IsType<JObject>(await F.Collector.ActiveDirectory.GetTAP(User, null, CancellationToken.None));
                Assert.Equal(45, (int)Pass["lifetimeInMinutes"]);
                Assert.False((bool)Pass["isUsableOnce"]);
            }
            finally { Assert.True(F.Collector.RefreshGlobalConfigurationParameters()); }
        }
    }
}
