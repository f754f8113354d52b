/*
 * Checks the licensing code twice. With no license file, the shared instance falls back to the
 * intrinsic modules. A file signed in the test with a freshly generated key is refused. That file
 * is built in memory, signed, saved under a unique temporary name and loaded into a new
 * cF4SDLicense.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;
using LORDALIX.FASD.Licensing;
using Xunit;

namespace LORDALIX.DataHistoryProvider.Tests.Fasd
{
    public class LicenseTests
    {
        [Fact]
        public void WithoutLicenseFileOnlyTheIntrinsicModulesAreLicensed()
        {
            cF4SDLicense.CheckLicense(null, null);

            Assert.True(cF4SDLicense.Instance.IsIntrinsic);
            // Ordering the keys by their string form, descending, makes the comparison independent
            // of the dictionary's enumeration order.
            Assert.Equal(new[] { new Guid("F8A3284C-E481-4D08-A921-949D2EBD4E0B"), new Guid("B2D48023-56E8-44D5-AB77-BE1DCF4EA4EB") },
                cF4SDLicense.Instance.Modules.Keys.OrderByDescending(K => K.ToString()));
        }

        [Fact]
        public void LicenseFileWithForeignSignatureIsRefused()
        {
            // Whitespace is kept so the text saved to disk is the same text the signature was
            // computed over.
            var Doc = new XmlDocument() { PreserveWhitespace = true };
            Doc.LoadXml("<LordalixLicense><License ProductId=\"776D99A6-D341-4B70-BA4B-2CC55B76A079\" Customer=\"Test\" Type=\"productive\">"
                + "<Metrics Type=\"ManagedUsers\" Count=\"100\"/><Module Id=\"11111111-2222-3333-4444-555555555555\" Name=\"Citrix\"/></License></LordalixLicense>");
            // signed with a throwaway key made here, not with the maker's key
            using (RSA Key = RSA.Create(2048))
            {
                var Signed = new SignedXml(Doc) { SigningKey = Key };
                // The empty URI covers the whole document, and the enveloped transform leaves out
                // the Signature element that is appended to the root below.
                var Ref = new Reference("");
                Ref.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                Signed.AddReference(Ref);
                Signed.ComputeSignature();
                Doc.DocumentElement.AppendChild(Doc.ImportNode(Signed.GetXml(), true));
            }
            string FilePath = Path.Combine(Path.GetTempPath(), "F4SD_License_" + Guid.NewGuid().ToString("N") + ".xml");
            Doc.Save(FilePath);

            var License = new cF4SDLicense();
            Assert.False(License.LoadFromFile(FilePath, false));
            Assert.Null(License.Modules);
            Assert.False(License.IsValid);
            File.Delete(FilePath);
        }
    }
}
