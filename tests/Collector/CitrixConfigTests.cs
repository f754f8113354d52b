/*
 * Builds the Citrix section from an in-memory XML document and checks which cloud tenants and
 * on-premises systems survive. As in the infrastructure configuration, the Credentials section is
 * loaded first and passed to the section's constructor, which looks up each entry's Credential
 * attribute there. An entry without a required attribute, or naming an unknown credential, is
 * dropped and reported in the parser's log messages. A document without the section gives an
 * invalid configuration with no systems.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LORDALIX.DataHistoryProvider.Base.Modules.Citrix;
using LORDALIX.FASD.Security;
using LORDALIX.Security;
using LORDALIX.XML;
using Xunit;

namespace LORDALIX.DataHistoryProvider.Tests.Collector
{
    public class CitrixConfigTests
    {
        [Fact]
        public void CitrixSectionLoadsCloudTenantsAndOnPremSystemsAndDropsIncompleteOnes()
        {
            FasdSecurity.Init();
            // Both credentials share one encoded password; only their names and users are checked.
            string Password = cSecurePassword.Instance.Encode("s3cret");
            string Xml = "<Config>\n" +
                "  <Credentials>\n" +
                "    <Credential Name=\"ctx-api\" User=\"api-client\">" + Password + "</Credential>\n" +
                "    <Credential Name=\"ctx-ddc\" Domain=\"LAB\" User=\"admin\">" + Password + "</Credential>\n" +
                "  </Credentials>\n" +
                "  <Citrix>\n" +
                "    <Scan-Timing ScanInterval=\"02:00:00\" />\n" +
                "    <Citrix-Cloud-Tenant Name=\"Cloud\" Domain=\"api.cloud.example\" TenantID=\"acme\" Credential=\"ctx-api\" SiteID=\"6b5a7c2e-1f3d-4e8a-9c0b-2d4e6f8a0b1c\" />\n" +
                "    <Citrix-Cloud-Tenant Name=\"NoCredential\" Domain=\"api.cloud.example\" TenantID=\"acme\" Credential=\"unknown\" />\n" +
                "    <Citrix-Cloud-Tenant Name=\"NoDomain\" TenantID=\"acme\" Credential=\"ctx-api\" />\n" +
                "    <Citrix-OnPrem-System Name=\"DDC1\" Server=\"ddc1.lab.example\" Credential=\"ctx-ddc\" />\n" +
                "    <Citrix-OnPrem Name=\"DDC2\" Server=\"ddc2.lab.example\" Credential=\"ctx-ddc\" />\n" +
                "    <Citrix-OnPrem Name=\"NoServer\" Credential=\"ctx-ddc\" />\n" +
                "    <Citrix-OnPrem Name=\"NoCredential2\" Server=\"ddc3.lab.example\" />\n" +
                "  </Citrix>\n" +
                "</Config>";
            var Root = cXmlParser.OpenXmlDocument(new List<cXmlFileLocation> { new cXmlFileLocation { LocationType = cXmlFileLocation.enumXmlLocationType.StringContent, Location = "infra.xml", StringContent = Xml } }, out cXmlParser Parser, "Config");

            // as the infrastructure configuration joins them: credentials first, then the Citrix section
            var Credentials = cCredentialXml.LoadListFromXml(Root, Parser, "Credentials");
            var Citrix = new cDataHistoryConfigCitrix(Root, Credentials, Parser);

            // IsValid still holds after four entries were dropped, because incomplete entries are
            // skipped and do not invalidate the section.
            Assert.True(Citrix.IsValid);
            // ScanInterval is read as hours:minutes:seconds, so 02:00:00 gives two hours.
            Assert.Equal(TimeSpan.FromHours(2), Citrix.ScanTiming.Interval);
            // Document order is kept, and both element names Citrix-OnPrem-System and
            // Citrix-OnPrem are accepted, since DDC1 and DDC2 both load.
            Assert.Equal(new[] { "Cloud", "DDC1", "DDC2" }, Citrix.Systems.Select(S => S.Name));
            var Cloud = Assert.IsType<cDataHistoryCitrixCloudTenant>(Citrix.Systems[0]);
            Assert.Equal("api.cloud.example", Cloud.Domain);
            Assert.Equal("acme", Cloud.TenantID);
            Assert.Equal("api-client", Cloud.Credential.User);
            // SiteID is parsed from the attribute, and an entry without one gets Guid.Empty.
            Assert.Equal(new Guid("6b5a7c2e-1f3d-4e8a-9c0b-2d4e6f8a0b1c"), Cloud.SiteID);
            Assert.Equal("ddc2.lab.example", Assert.IsType<cDataHistoryCitrixOnPrem>(Citrix.Systems[2]).Server);
            Assert.Equal(Guid.Empty, Citrix.Systems[2].SiteID);

            // each incomplete entry is reported with its attribute
            string Messages = string.Join("\n", Parser.LogMessages.Select(M => cXmlParser.GetMessageString(M)));
            // Exactly two messages name Credential: the tenant with an unknown credential and the
            // on-premises entry with none.
            Assert.Equal(2, Parser.LogMessages.Count(M => cXmlParser.GetMessageString(M).Contains("'Credential'")));
            Assert.Contains("'Domain'", Messages);
            Assert.Contains("'Server'", Messages);
        }

        [Fact]
        public void ConfigurationWithoutCitrixSectionIsNotValid()
        {
            var Root = cXmlParser.OpenXmlDocument(new List<cXmlFileLocation> { new cXmlFileLocation { LocationType = cXmlFileLocation.enumXmlLocationType.StringContent, Location = "infra.xml", StringContent = "<Config><Credentials/></Config>" } }, out cXmlParser Parser, "Config");

            // An empty credential dictionary is enough, since no system entry is ever read.
            var Citrix = new cDataHistoryConfigCitrix(Root, new Dictionary<string, cCredential>(), Parser);

            // Without a Citrix element, Systems stays null rather than becoming an empty list.
            Assert.False(Citrix.IsValid);
            Assert.Null(Citrix.Systems);
        }
    }
}
