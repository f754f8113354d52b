/*
 * Checks two parts of the directory scan that need no server. The first is how one in-memory XML
 * document becomes scan nodes: its Credentials section is loaded first and passed to the
 * Active-Directory section, which resolves each domain's credential by name, drops domains without
 * a server and the nodes pointing at them. The second is how SID text is turned into bytes or into
 * an object id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LORDALIX.FASD.Base;
using LORDALIX.FASD.Security;
using LORDALIX.Security;
using LORDALIX.XML;
using Xunit;

namespace LORDALIX.DataHistoryProvider.Tests.Collector
{
    public class AdScanRulesTests
    {
        [Fact]
        public void AdSectionGivesEachScanNodeItsDirectoryServerAndCredential()
        {
            FasdSecurity.Init();
            // The credential's password is stored encoded in the XML, and the test expects the
            // node to hold it decoded again.
            string Password = cSecurePassword.Instance.Encode("Scan-Pass-1");
            string Xml = "<Config>\n" +
                "  <Credentials><Credential Name=\"ad-scan\" User=\"CN=svc-scan,CN=Users,DC=corp,DC=example,DC=com\">" + Password + "</Credential></Credentials>\n" +
                "  <Active-Directory>\n" +
                "    <AD-Domains>\n" +
                "      <AD-Domain Name=\"CORP\" FQDN=\"corp.example.com\" Credential=\"ad-scan\"><AD-Server FQDN=\"127.0.0.1\" Port=\"3389\"/><AD-Server FQDN=\"dc2.corp.example.com\"/></AD-Domain>\n" +
                "      <AD-Domain Name=\"NoServer\" FQDN=\"other.example.com\" Credential=\"ad-scan\"/>\n" +
                "    </AD-Domains>\n" +
                "    <AD-Scans>\n" +
                "      <AD-Scan Name=\"Users\" Type=\"User\"><AD-Scan-Node AD-Domain=\"CORP\" Path=\"OU=Staff\"/><AD-Scan-Node AD-Domain=\"NoServer\" Path=\"OU=Lost\"/></AD-Scan>\n" +
                "    </AD-Scans>\n" +
                "  </Active-Directory>\n" +
                "</Config>";
            // The document is read from the string instead of a file, and the root element must be
            // Config.
            var Root = cXmlParser.OpenXmlDocument(new List<cXmlFileLocation> { new cXmlFileLocation { LocationType = cXmlFileLocation.enumXmlLocationType.StringContent, Location = "infra.xml", StringContent = Xml } }, out cXmlParser Parser, "Config");

            var Credentials = cCredentialXml.LoadListFromXml(Root, Parser, "Credentials");
            var Ad = new cDataHistoryConfigActiveDirectory(Root, Credentials, Parser);

            // the domain without a server is dropped, and with it the node that points at it
            Assert.True(Ad.IsValid);
            Assert.Equal(new[] { "CORP" }, Ad.Domains.Keys);
            // Only one node remains, because the second node pointed at the dropped domain.
            var Node = Assert.Single(Ad.Scans["Users"].ScanNodes);
            Assert.Equal(enumFasdInformationClass.User, Node.parentScan.Type);
            // The node uses the first server of its domain, with the port appended after a colon.
            Assert.Equal("127.0.0.1:3389", Node.AdHost);
            Assert.False(Node.bUseGlobalCatalog);
            Assert.Equal("CN=svc-scan,CN=Users,DC=corp,DC=example,DC=com", Node.DomainNetworkCred.UserName);
            Assert.Equal("Scan-Pass-1", Node.DomainNetworkCred.Password);
            // The node's name joins scan name, domain name and path with '|'.
            Assert.Equal("Users|CORP|OU=Staff", Node.strName);
            // Hosts holds both servers of the kept domain, in document order.
            Assert.Equal(new[] { "127.0.0.1", "dc2.corp.example.com" }, Ad.Hosts.Select(H => H.HostName));
        }

        [Fact]
        public void SidTextBecomesItsBinaryFormAndEntraSidsGiveTheObjectId()
        {
            // binary SID: revision, sub-authority count, 48 bit authority big endian, sub-authorities little endian
            Assert.Equal("010500000000000515000000C7F7FED77C7755C8945ACE01F5030000",
                Convert.ToHexString(cDataHistoryCollectorActiveDirectory.GetByteArrayFromSid("S-1-5-21-3623811015-3361044348-30300820-1013")));
            // Text that does not parse as a SID gives null instead of an exception.
            Assert.Null(cDataHistoryCollectorActiveDirectory.GetByteArrayFromSid("not-a-sid"));

            // an Entra ID account's SID carries its object id in the four sub-authorities after S-1-12-1
            var ObjectId = new Guid("6b5a7c2e-1f3d-4e8a-9c0b-2d4e6f8a0b1c");
            byte[] B = ObjectId.ToByteArray();
            // Builds the expected SID from the Guid's 16 bytes, read as four unsigned 32-bit
            // numbers with BitConverter, which is the form the converter must reverse.
            string EntraSid = "S-1-12-1-" + string.Join("-", Enumerable.Range(0, 4).Select(i => BitConverter.ToUInt32(B, 4 * i)));
            Assert.Equal(ObjectId, cDataHistoryCollectorActiveDirectory.ConvertAzureSidToGuid(EntraSid));
            // A SID that is not of the S-1-12-1 form gives Guid.Empty.
            Assert.Equal(Guid.Empty, cDataHistoryCollectorActiveDirectory.ConvertAzureSidToGuid("S-1-5-21-3623811015-3361044348-30300820-1013"));
        }
    }
}
