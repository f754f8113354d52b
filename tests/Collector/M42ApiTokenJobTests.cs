using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using LORDALIX.FASD.Base;
using LORDALIX.Matrix42.WebClient;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LORDALIX.DataHistoryProvider.Tests.Collector
{
    // Matrix42 API-token job (validate a user's token, create his API token) on the loaded collector
    // (cAdScanFixture) against stubs/http. These calls always use https: the stand-in speaks TLS on the
    // same port with the certificate it makes at start (LORDALIX_TEST_STUB_CERT, .ci/run sets it), which
    // the test trusts for the user, as a machine trusts its server's certificate, and removes again.
    [Collection("AD scan")]
    public class M42ApiTokenJobTests
    {
        private readonly cAdScanFixture F;
        public M42ApiTokenJobTests(cAdScanFixture Fixture) { F = Fixture; }

        [Fact(Timeout = 120000)]
        public async Task ValidatingAUsersBearerCreatesHisApiTokenThatLogsOn()
        {
            Assert.True(F.Loaded);
            var Collector = F.Collector;
            var Server = Collector.InfrastructureConfig.M42Wpm.Server;
            var Cert = X509Certificate2.CreateFromPem(File.ReadAllText(Environment.GetEnvironmentVariable("LORDALIX_TEST_STUB_CERT") ?? Path.Combine(Path.GetTempPath(), "http-stub-18080", "cert.pem")));
            using var Store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            Store.Open(OpenFlags.ReadWrite);
            bool Added = Store.Certificates.Find(X509FindType.FindByThumbprint, Cert.Thumbprint, false).Count == 0;
            if (Added) Store.Add(Cert);
            var Client = new cM42WebClient(Server, null, false);
            try
            {
                // the helpdesk user's bearer, as his client hands it in
                Assert.Equal(cM42WebClient.eReason.ok, await Client.LogonWithApiKeyAsync(Collector.InfrastructureConfig.M42Wpm.Credential.NwCredential.Password));
                // the token cache loaded as the start loads it
                using (var Conn = new cDbConnection(Collector.mainDbConnection))
                    await Collector.TokenCache.LoadAsync(Conn, CancellationToken.None, null, 0);
                var UserId = Guid.NewGuid();
                var Change = await new cDataHistoryCollectorM42Wpm(Collector).ValidateTokenAsync(new cF4SDTokenRegistration { TokenType = cF4SDTokenRegistration.enumTokenType.M42Api, UserId = UserId, Secret = Client.BearerToken, AutoCreatePermanent = true }, CancellationToken.None);

                Assert.NotNull(Change);
                Assert.True(Change.ValidLogonsUntil[enumAdditionalAuthentication.M42WinLogon].validUntil > DateTime.UtcNow);
                // the API token made for the user is cached for him and logs on at the server
                var Api = await Collector.TokenCache.GetAsync(UserId, cF4SDTokenRegistration.enumTokenType.M42Api, null, 0);
                Assert.Equal(cM42WebClient.eReason.ok, await new cM42WebClient(Server, null, false).LogonWithApiKeyAsync(Api.secret));
            }
            finally
            {
                if (Added) Store.Remove(Cert);
                // the stand-in keeps its tokens: the one made here goes again (the cleanup job keeps unexpired ones)
                foreach (var T in JArray.Parse(await Client.GetFragmentListAsync("PLSTSApiTokenBase", CancellationToken.None, "Name='F4SD_Desk_Help_c4000000-0000-4000-8000-000000000001'") ?? "[]"))
                    await Client.DeleteObjectsAsync("F4SD Cockpit", new Dictionary<Guid, string> { { (Guid)T["ID"], "PLSTSApiTokenType" } }, CancellationToken.None);
            }
        }
    }
}
