/*
 * Reads Citrix settings from an XML configuration element. The outer class builds scan timing from
 * a Citrix child, and the nested tenant class turns each Citrix-Tenant child into a dictionary
 * entry keyed by its Domain. Both constructors catch and log exceptions instead of throwing, so
 * callers check IsValid rather than relying on exceptions. Each Parser.EnterElement has a matching
 * LeaveElement in a finally block, so the parser's element path stays balanced even when a nested
 * constructor fails. Method begin and end are logged only when the default logger is in debug
 * mode.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using LORDALIX.DataHistoryProvider;
using LORDALIX.Logging;
using LORDALIX.Security;
using LORDALIX.XML;

namespace MelneNo
{
    public class cDataHistoryConfigCitrix : IConfigNodeValidation
    {
        /// <summary>
        /// Set to true only after ScanTiming is built without an exception. It stays false when the
        /// Citrix child is missing or when parsing it fails.
        /// </summary>
        public bool IsValid { get; private set; } = false;
        public string                    Domain { get; private set; } = "";
        public string                  TenantID { get; private set; } = string.Empty;
        public cCredential           Credential { get; private set; } = null;
        public cDataHistoryScanTiming ScanTiming { get; private set; } = null;

        public cDataHistoryConfigCitrix(XmlElement XNode, Dictionary<string, cCredential> Credentials, cXmlParser Parser)
        {
            // Stays null unless debug logging is on, so the finally block logs the method end only
            // when the begin was logged.
            System.Reflection.MethodBase LogMethodBase = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                LogMethodBase = System.Reflection.MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(LogMethodBase);
            }

            try
            {
                XmlNode XTrustee = XNode.SelectSingleNode("Citrix");
                // A missing or non-element Citrix node leaves IsValid false and ScanTiming null
                // without reporting anything. It returns before EnterElement, so there is nothing
                // to leave.
                if (!(XTrustee is XmlElement)) return;

                Parser.EnterElement("Citrix");
                try
                {
                    // Passes 24 hours and 10 minutes to the timing parser. If that constructor
                    // throws, IsValid is never set, and the outer catch logs the exception after
                    // LeaveElement has run.
                    this.ScanTiming = new LORDALIX.DataHistoryProvider.cDataHistoryScanTiming((XmlElement)XTrustee, TimeSpan.FromHours(24), TimeSpan.FromMinutes(10), Parser);
                    this.IsValid    = true;
                }
                finally
                {
                    Parser.LeaveElement("Citrix");
                }
            }
            catch (Exception e)
            {
                cLogManager.LogException(e, LogLevels.Error);
            }
            finally
            {
                if (LogMethodBase != null) cLogManager.LogMethodEnd(LogMethodBase);
            }
        }

        public class cDataHistoryCitrixTenant : IConfigNodeValidation
        {
            public bool IsValid { get; private set; } = false;
            public string Domain { get; private set; } = "";
            public string TenantID { get; private set; } = string.Empty;
            public string InstanceID { get; private set; } = string.Empty;
            public cCredential Credential { get; private set; } = null;

            /// <summary>
            /// Checks Domain, TenantID, InstanceID and Credential in that order and stops at the
            /// first failure, so only that one attribute is reported. After Domain is read, it is
            /// passed as the context name in later reports.
            /// </summary>
            internal cDataHistoryCitrixTenant(XmlElement XNode, Dictionary<string, cCredential> Credentials, cXmlParser Parser)
            {
                System.Reflection.MethodBase LogMethodBase = null;
                if (cLogManager.DefaultLogger.IsDebug)
                {
                    LogMethodBase = System.Reflection.MethodBase.GetCurrentMethod();
                    cLogManager.LogMethodBegin(LogMethodBase);
                }

                try
                {
                    this.Domain = XNode.GetStringFromXmlAttribute("Domain");
                    if (string.IsNullOrWhiteSpace(Domain))
                    {
                        Parser.AddInvalidAttribute(XNode, null, "Domain", LogLevels.Error);
                        return;
                    }

                    this.TenantID = XNode.GetStringFromXmlAttribute("TenantID");
                    // Unlike the Domain check, only the exact empty string is rejected here, so a
                    // TenantID of whitespace alone passes.
                    if (TenantID == string.Empty)
                    {
                        Parser.AddInvalidAttribute(XNode, Domain, "TenantID", LogLevels.Error);
                        return;
                    }

                    this.InstanceID = XNode.GetStringFromXmlAttribute("InstanceID");
                    if (InstanceID == string.Empty)
                    {
                        Parser.AddInvalidAttribute(XNode, Domain, "InstanceID", LogLevels.Error);
                        return;
                    }

                    string        CredentialTag = XNode.GetStringFromXmlAttribute("Credential");
                    // This local shadows the Credential property, which is why the assignment
                    // below writes to this.Credential.
                    cCredential   Credential;

                    if (!string.IsNullOrWhiteSpace(CredentialTag))
                    {
                        if (Credentials.TryGetValue(CredentialTag, out Credential)) this.Credential = Credential;
                    }
                    // Credential is null here both when the tag is blank and when no key in
                    // Credentials matches it. For example, a tag "main" with only "backup" in the
                    // dictionary is reported as invalid.
                    if (this.Credential == null)
                    {
                        Parser.AddInvalidAttribute(XNode, Domain, "Credential", LogLevels.Error);
                        return;
                    }
                    IsValid = true;
                }
                catch (Exception e)
                {
                    cLogManager.LogException(e, LogLevels.Error);
                }
                finally
                {
                    if (LogMethodBase != null) cLogManager.LogMethodEnd(LogMethodBase);
                }
            }

            /// <summary>
            /// Returns null when there is no Citrix child and an empty dictionary when it has no
            /// Citrix-Tenant children. After an exception, it returns the tenants added so far,
            /// because the catch logs the error and falls through to the return.
            /// </summary>
            internal static Dictionary<string, cDataHistoryCitrixTenant> LoadFromXml(XmlElement XNode, Dictionary<string, cCredential> Credentials, cXmlParser Parser)
            {
                System.Reflection.MethodBase LogMethodBase = null;
                if (cLogManager.DefaultLogger.IsDebug)
                {
                    LogMethodBase = System.Reflection.MethodBase.GetCurrentMethod();
                    cLogManager.LogMethodBegin(LogMethodBase);
                }

                Dictionary<string, cDataHistoryCitrixTenant> Tenants = new Dictionary<string, cDataHistoryCitrixTenant>();

                try
                {
                    XmlNode XCitrix = XNode.SelectSingleNode("Citrix");
                    if (XCitrix == null) return null;

                    Parser.EnterElement("Citrix");
                    try
                    {
                        XmlNodeList XTenantNodes = XCitrix.SelectNodes("Citrix-Tenant");
                        if (XTenantNodes != null && XTenantNodes.Count > 0)
                        {
                            Parser.EnterElement("Citrix-Tenant");
                            try
                            {
                                foreach (XmlNode XTenant in XTenantNodes)
                                {
                                    // Non-element nodes are skipped before SelectElementNext runs,
                                    // so the parser advances only for element children.
                                    if (!(XTenant is XmlElement XTenantElement)) continue;

                                    cDataHistoryCitrixTenant CitrixTenant = new cDataHistoryCitrixTenant(XTenantElement, Credentials, Parser);
                                    if (CitrixTenant.IsValid) 
                                    {
                                        // Keys use the dictionary's default case-sensitive string
                                        // comparison. The first tenant with a given Domain is kept
                                        // and later ones only add a warning, so two valid tenants
                                        // with Domain "alpha" leave a single entry.
                                        if (Tenants.ContainsKey(CitrixTenant.Domain))
                                        {
                                            Parser.AddDuplicateName(XTenant, CitrixTenant.Domain, LogLevels.Warning);
                                        }
                                        else Tenants.Add(CitrixTenant.Domain, CitrixTenant);
                                    }
                                    // Runs for invalid tenants too, which keeps the parser's
                                    // position in step with the loop over element children.
                                    Parser.SelectElementNext();
                                }
                            }
                            finally
                            {
                                Parser.LeaveElement("Citrix-Tenant");
                            }
                        }
                    }
                    finally
                    {
                        Parser.LeaveElement("Citrix");
                    }
                }
                catch (Exception e)
                {
                    cLogManager.LogException(e, LogLevels.Error);
                }
                finally
                {
                    if (LogMethodBase != null) cLogManager.LogMethodEnd(LogMethodBase);
                }

                return Tenants;
            }
        }
    }
}
