/*
 * Checks the XML parser's location search and schema check, the loading of credentials from XML,
 * and the password and Base32 helpers. Locations turns file paths into FilePath locations that are
 * tried in order; the credential test passes its XML as StringContent instead. FasdSecurity.Init
 * is called before cSecurePassword.Instance is used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using LORDALIX.FASD.Security;
using LORDALIX.Security;
using LORDALIX.XML;
using Xunit;

namespace LORDALIX.DataHistoryProvider.Tests.Foundation
{
    public class XmlAndSecurityTests
    {
        private const string LanguageXml = "<?xml version=\"1.0\"?>\n<UILanguage>\n  <UIItem Name=\"A\"><Language Lang=\"EN\">a</Language></UIItem>\n</UILanguage>\n";

        private static string WriteTemp(string Text)
        {
            string FileName = Path.Combine(Path.GetTempPath(), "dhp-xml-" + Guid.NewGuid().ToString("N") + ".xml");
            File.WriteAllText(FileName, Text);
            return FileName;
        }

        private static List<cXmlFileLocation> Locations(params string[] Files) =>
            Files.Select(F => new cXmlFileLocation { LocationType = cXmlFileLocation.enumXmlLocationType.FilePath, Location = F }).ToList();

        [Fact]
        public void XmlFileIsFoundAtTheNextLocationAndValidated()
        {
            string FileName = WriteTemp(LanguageXml);
            // The first location does not exist, so the parser is expected to go on to the
            // temporary file and validate it against LanguageDefinitions.xsd.
            var Root = cXmlParser.OpenXmlDocument(Locations("/nonexistent/LanguageDefinitions.xml", FileName), out cXmlParser Parser, "UILanguage", "LanguageDefinitions.xsd");

            Assert.NotNull(Root);
            Assert.True(Parser.IsValid);
            Assert.Equal(FileName, Parser.FilePath);
            Assert.Equal("a", Root.SelectSingleNode("UIItem/Language").InnerText);
        }

        [Fact]
        public void XmlFileAgainstItsSchemaIsRejectedWithThePosition()
        {
            // Dropping the Name attribute of UIItem makes the document fail the schema.
            string FileName = WriteTemp(LanguageXml.Replace("<UIItem Name=\"A\">", "<UIItem>"));
            var Root = cXmlParser.OpenXmlDocument(Locations(FileName), out cXmlParser Parser, "UILanguage", "LanguageDefinitions.xsd");

            Assert.Null(Root);
            Assert.False(Parser.IsValid);
            var Msg = Assert.Single(Parser.LogMessages);
            Assert.Equal(3, Msg.Line);
            Assert.Contains("Name", Msg.Message);
        }

        [Fact]
        public void CredentialsLoadFromXmlWithDecodedPasswordAndPositionedMessage()
        {
            FasdSecurity.Init();
            string Encoded = cSecurePassword.Instance.Encode("s3cret!");
            // The broken entry has no User and is expected to be left out with one message; plain
            // holds text that Encode did not produce.
            string Xml = "<Config>\n  <Credentials>\n    <Credential Name=\"svc\" Domain=\"LAB\" User=\"reader\">" + Encoded + "</Credential>\n    <Credential Name=\"broken\" />\n    <Credential Name=\"plain\" User=\"writer\">clear-text</Credential>\n  </Credentials>\n</Config>";
            var Root = cXmlParser.OpenXmlDocument(new List<cXmlFileLocation> { new cXmlFileLocation { LocationType = cXmlFileLocation.enumXmlLocationType.StringContent, Location = "creds.xml", StringContent = Xml } }, out cXmlParser Parser, "Config");

            var List = cCredentialXml.LoadListFromXml(Root, Parser, "Credentials");

            Assert.Equal(new[] { "svc", "plain" }, List.Keys);
            var Cred = List["svc"];
            Assert.Equal("reader", Cred.User);
            Assert.Equal("s3cret!", new NetworkCredential("", Cred.Password).Password);
            // text that does not decode is the password as written
            Assert.Equal("clear-text", new NetworkCredential("", List["plain"].Password).Password);
            var Msg = Assert.Single(Parser.LogMessages);
            Assert.Equal(4, Msg.Line);
            Assert.Contains("'User'", cXmlParser.GetMessageString(Msg));
        }

        [Fact]
        public void SecurePasswordRoundTripsAndRejectsForeignText()
        {
            FasdSecurity.Init();
            string Encoded = cSecurePassword.Instance.Encode("pässword");

            Assert.NotEqual("pässword", Encoded);
            Assert.Equal("pässword", cSecurePassword.Instance.Decode(Encoded));
            // Encoding the same text twice is expected to give different results, so encodings
            // cannot be compared directly; only Decode shows whether they match.
            Assert.NotEqual(Encoded, cSecurePassword.Instance.Encode("pässword"));
            // Base64 text that Encode did not produce is expected to decode to null rather than
            // throw.
            Assert.Null(cSecurePassword.Instance.Decode(Convert.ToBase64String(new byte[128])));
        }

        [Fact]
        public void Base32EncodesAndDecodes()
        {
            // Hello is 5 bytes, or 40 bits, which make exactly 8 Base32 characters of 5 bits each,
            // so no padding appears.
            Assert.Equal("JBSWY3DP", cBase32.Encode("Hello"));
            Assert.True(cBase32.TryDecode("JBSWY3DP", out string Text));
            Assert.Equal("Hello", Text);
            // Three characters carry 15 bits, a length no whole number of bytes encodes to (1 to 5
            // bytes give 2, 4, 5, 7 or 8 characters), so Decode is expected to return null.
            Assert.Null(cBase32.Decode("JBS"));
        }
    }
}
