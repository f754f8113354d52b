/*
 * Loads a product licence from a signed XML file and exposes its terms. LoadFromFile reads the
 * file with whitespace kept, checks that exactly one signature covers the whole document and
 * verifies against the embedded RSA public key. It then walks every License element, letting the
 * subclass's CreateLicenseEntry supply an entry object that parses itself in Read and judges
 * itself in Validate. The first entry for this ProductId that validates has its values copied into
 * the licence. IsValid and IsExpired are recomputed against the current UTC time on each read.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;

using LORDALIX.Logging;

namespace LORDALIX.FASD.Licensing
{
    /// <summary>
    /// Read parses the Type attribute ignoring case; IsValid rejects none, which is also the
    /// default.
    /// </summary>
    public enum LicenseType
    {
        none,
        productive,
        test,
        demo
    }

    /// <summary>
    /// What a licence counts and how many of it.
    /// </summary>
    public class cLicenseMetrics
    {
        public enum eLicenseMetricType
        {
            ManagedUsers,
            ManagedDevices
        }

        /// <summary>
        /// A licence without a Metrics element keeps LicenseMetrics null, and a Count of 0 or less
        /// also makes IsValid false.
        /// </summary>
        public eLicenseMetricType MetricType { get; set; } = eLicenseMetricType.ManagedUsers;
        public int Count { get; set; } = 0;
    }

    /// <summary>
    /// A licensed module of a product.
    /// </summary>
    public class cLordalixLicenseBaseModule
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// One product's licence as read from a licence file (a &lt;License&gt; element); the product's
    /// own entry class adds its checks in Validate.
    /// </summary>
    public abstract class cLordalixLicenseBaseEntry
    {
        public Guid ProductId { get; set; }
        public string Customer { get; set; }
        public LicenseType licenseType { get; set; } = LicenseType.none;
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public cLicenseMetrics LicenseMetrics { get; set; }
        /// <summary>
        /// Keyed by module Id; when a file repeats an Id, the later Module element replaces the
        /// earlier one.
        /// </summary>
        public Dictionary<Guid, cLordalixLicenseBaseModule> Modules { get; set; } = new Dictionary<Guid, cLordalixLicenseBaseModule>();

        /// <summary>
        /// Called by LoadFromFile after Read; an entry that returns false is skipped as if absent.
        /// </summary>
        public abstract bool Validate();

        /// <summary>
        /// A malformed ProductId, Type, metric type or module Id makes Guid.Parse, Enum.Parse or
        /// XmlConvert throw, and LoadFromFile catches this. Dates are read as UTC to match the
        /// UtcNow checks. GetElementsByTagName finds Module elements at any depth below this
        /// License element.
        /// </summary>
        public virtual void Read(XmlElement XNode)
        {
            ProductId = Guid.Parse(XNode.GetAttribute("ProductId"));
            Customer = XNode.GetAttribute("Customer");
            licenseType = (LicenseType)Enum.Parse(typeof(LicenseType), XNode.GetAttribute("Type"), true);
            if (XNode.HasAttribute("StartDate"))
                StartDate = XmlConvert.ToDateTime(XNode.GetAttribute("StartDate"), XmlDateTimeSerializationMode.Utc);
            if (XNode.HasAttribute("EndDate"))
                EndDate = XmlConvert.ToDateTime(XNode.GetAttribute("EndDate"), XmlDateTimeSerializationMode.Utc);
            if (XNode["Metrics"] is XmlElement xMetrics)
                LicenseMetrics = new cLicenseMetrics()
                {
                    MetricType = (cLicenseMetrics.eLicenseMetricType)Enum.Parse(typeof(cLicenseMetrics.eLicenseMetricType), xMetrics.GetAttribute("Type"), true),
                    Count = XmlConvert.ToInt32(xMetrics.GetAttribute("Count"))
                };
            foreach (XmlElement xModule in XNode.GetElementsByTagName("Module"))
            {
                var module = new cLordalixLicenseBaseModule() { Id = Guid.Parse(xModule.GetAttribute("Id")), Name = xModule.GetAttribute("Name") };
                Modules[module.Id] = module;
            }
        }
    }

    /// <summary>
    /// Licence of one product. A licence file is accepted only when its XML signature verifies
    /// against the maker's public key; the licence then holds the file's entry for this product.
    /// </summary>
    public abstract class cLordalixLicenseBase
    {
        // public part of the maker's licence signing key (RSA, SubjectPublicKeyInfo)
        private const string constPublicKey = "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAhRBXSxcyeKLML2ZZgQpPjlnu00eK8WtYgihQFCzElOXdSQ9EfVI2UI0zRVdVFiF4mrq7e/uNX2TTIavLMD2idugAO/dL1vfptR+y6wp9ATt8hgfkrXLoCzybsNyBK25gyGKekQEnMTo+wmudXcoaOMf5ZXMJY+LQ8TMdoINedwiJa2FpmCyUKZfxXhohHM0nr/D0ZwYN/3ZabNdi1nX278IdYhprvMc36H0KCcqRd7RJ1oJFkrK6pKc04Uh196ohr6GNbbe2rL3HnaEB9FREgwbzSW/jpPNXVR7O6raAtdw52+5BdPryoiXmIKKaU60/oMV35z1s1ZK4UUAW6jl9ywIDAQAB";

        /// <summary>
        /// Set only by the constructor, and used to choose which License element of a file applies.
        /// </summary>
        public Guid ProductId { get; private set; }
        public string Customer { get; protected set; }
        public LicenseType licenseType { get; protected set; } = LicenseType.none;
        public DateTime? StartDate { get; protected set; }
        public DateTime? EndDate { get; protected set; }
        public cLicenseMetrics LicenseMetrics { get; protected set; }
        public Dictionary<Guid, cLordalixLicenseBaseModule> Modules { get; protected set; }

        /// <summary>
        /// An absent EndDate never expires. With an EndDate at midnight UTC, the licence counts as
        /// expired from the first tick after it.
        /// </summary>
        public bool IsExpired => EndDate.HasValue && EndDate.Value < DateTime.UtcNow;

        public bool IsValid => licenseType != LicenseType.none && LicenseMetrics != null && LicenseMetrics.Count > 0
            && (!StartDate.HasValue || StartDate.Value <= DateTime.UtcNow) && !IsExpired;

        /// <summary>
        /// Only the product id is set here; every licence value stays at its default until
        /// LoadFromFile succeeds.
        /// </summary>
        protected cLordalixLicenseBase(Guid ProductId)
        {
            this.ProductId = ProductId;
        }

        /// <summary>
        /// Called once per License element, so each element is read into a fresh object.
        /// </summary>
        protected abstract cLordalixLicenseBaseEntry CreateLicenseEntry();

        /// <summary>
        /// Reads a licence file. Returns false (or throws, with ThrowExceptions) when the file can't
        /// be read, its signature does not verify or it holds no valid entry for this product.
        /// </summary>
        public bool LoadFromFile(string FilePath, bool ThrowExceptions)
        {
            try
            {
                // Whitespace is preserved because the signature digest is computed over the exact
                // text. A null XmlResolver keeps the parser from fetching external resources.
                var xDoc = new XmlDocument() { PreserveWhitespace = true, XmlResolver = null };
                xDoc.Load(FilePath);

                if (!IsSignatureValid(xDoc))
                {
                    cLogManager.DefaultLogger.LogEntry(LogLevels.Warning, string.Format("The signature of the license file '{0}' is not valid.", FilePath));
                    return false;
                }

                // The search covers all descendants. The first entry that matches the product and
                // validates wins, and later ones are ignored.
                foreach (XmlElement xLicense in xDoc.DocumentElement.GetElementsByTagName("License"))
                {
                    var entry = CreateLicenseEntry();
                    entry.Read(xLicense);
                    if (entry.ProductId != ProductId || !entry.Validate())
                        continue;

                    Customer = entry.Customer;
                    licenseType = entry.licenseType;
                    StartDate = entry.StartDate;
                    EndDate = entry.EndDate;
                    LicenseMetrics = entry.LicenseMetrics;
                    // The licence takes over the entry's dictionary itself, not a copy.
                    Modules = entry.Modules;
                    return true;
                }
                cLogManager.DefaultLogger.LogEntry(LogLevels.Warning, string.Format("The license file '{0}' holds no license for product {1}.", FilePath, ProductId));
            }
            catch (Exception E)
            {
                cLogManager.LogException(E, LogLevels.Error);
                // A bare throw rethrows with the original stack; without ThrowExceptions, the
                // error is only logged and the method returns false.
                if (ThrowExceptions)
                    throw;
            }
            return false;
        }

        // the whole document must be signed (one reference to "") by the maker's key
        private static bool IsSignatureValid(XmlDocument xDoc)
        {
            var xSignatures = xDoc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
            // Zero signatures, or more than one, are rejected before any verification is
            // attempted.
            if (xSignatures.Count != 1)
                return false;
            var signedXml = new SignedXml(xDoc);
            signedXml.LoadXml((XmlElement)xSignatures[0]);
            // A reference URI of "" covers the whole document that holds the signature, so any
            // change to any License element breaks the digest.
            if (signedXml.SignedInfo.References.Count != 1 || ((Reference)signedXml.SignedInfo.References[0]).Uri != "")
                return false;
            using (RSA rsa = RSA.Create())
            {
                rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(constPublicKey), out _);
                // Returns true only when both the reference digest and the signature value verify
                // with the imported key.
                return signedXml.CheckSignature(rsa);
            }
        }
    }
}
