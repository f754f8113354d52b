/*
 * Builds the Active Directory and Azure AD parts of the data history configuration from XML:
 * domains with their credential and servers, scan nodes that point into a configured domain, and
 * Azure tenants. Each type reads its attributes in its internal constructor and sets IsValid only
 * as the last step, so an early return or a caught exception leaves the object invalid. Each
 * static LoadFromXml walks the matching child elements, keeps only valid objects and reports
 * problems through the shared cXmlParser. Domains must be loaded before scan nodes, because a scan
 * node resolves its AD-Domain attribute against AdConfig.Domains. Credentials must already be
 * loaded too, so that domains and tenants can resolve theirs. The LDAP scan later reads a scan
 * node's host, credential and filters.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using LORDALIX.Logging;
using LORDALIX.Security;
using LORDALIX.XML;

namespace LORDALIX.DataHistoryProvider
{
    /// <summary>
    /// One AD-Scan-Node entry of a scan: a start path inside a configured domain, optional LDAP,
    /// wildcard and regex filters, and connection details taken from that domain.
    /// </summary>
    public class cDataHistoryAdScanNode : IConfigNodeValidation
    {
        public cDataHistoryAdDomain AdDomain { get; private set; } = null;
        public string Path { get; private set; } = null;
        public string LdapFilter { get; private set; } = null;
        /// <summary>
        /// Built from the Wildcard-Filter attribute in the constructor, and null when that
        /// attribute is missing or empty. The pattern is anchored at both ends and compiled without
        /// RegexOptions.IgnoreCase, so it must match the whole value with exact case.
        /// </summary>
        public Regex WildcardFilter { get; private set; } = null;
        /// <summary>
        /// Compiled exactly as given in RegEx-Filter, with no anchors added, so it can match
        /// anywhere in a value unless the configured pattern anchors itself. Null when not
        /// configured.
        /// </summary>
        public Regex RegExFilter { get; private set; } = null;

        /// <summary>
        /// Set to true only as the last step of the constructor; LoadFromXml keeps only nodes where
        /// it is true.
        /// </summary>
        public bool IsValid { get; private set; } = false;
        public enum enumFilterPropery
        {
            unknown,
            commonName,
            distinguishedName,
            samAccountName,
        }
        /// <summary>
        /// Read from Filter-Property, with unknown as the fallback value.
        /// </summary>
        public enumFilterPropery FilterProperty { get; private set; } = enumFilterPropery.unknown;

        /// <summary>
        /// True when the Wildcard-Filter value started with '!'. The '!' is removed before the
        /// regex is built, so WildcardFilter itself matches the remaining pattern and this flag is
        /// kept separately from it.
        /// </summary>
        public bool WildcardFilterNot { get; private set; } = false;

        public cDataHistoryAdScan parentScan { get; private set; } = null;

        // read by the LDAP scan (cDataHistoryCollectorActiveDirectory.DoAdScanAsync): taken from the domain, its first server and the scan
        public string AdHost => (AdDomain?.Servers?.Count > 0) ? AdDomain.Servers[0].FQDN + (AdDomain.Servers[0].Port > 0 ? ":" + AdDomain.Servers[0].Port : "") : AdDomain?.FQDN;
        /// <summary>
        /// Credential of the owning domain. This is null only when the constructor stopped before
        /// AdDomain was assigned.
        /// </summary>
        public System.Net.NetworkCredential DomainNetworkCred => AdDomain?.Credential?.NwCredential;
        /// <summary>
        /// Joins scan name, domain name and path with '|'. For example, scan 'Daily', domain 'corp'
        /// and path 'OU=PCs' give 'Daily|corp|OU=PCs'; null parts become empty text in the
        /// concatenation.
        /// </summary>
        public string strName => parentScan?.Name + "|" + AdDomain?.Name + "|" + Path;
        /// <summary>
        /// True only when the domain has at least one server and the first server has UseSSL set;
        /// any further servers in the list are not looked at.
        /// </summary>
        public bool bUseGlobalCatalog => (AdDomain?.Servers?.Count > 0) && AdDomain.Servers[0].useSSL;
        public bool bNoSubnodes { get; private set; } = false;
        public bool bDoSinglePageDebugging { get; private set; } = false;
        public bool bDoBailOutDebugging { get; private set; } = false;
        public bool bDeleteOldComputerScanData { get; private set; } = false;
        /// <summary>
        /// Reads one &lt;AD-Scan-Node&gt; element, and AdConfig.Domains must already be filled
        /// because AD-Domain is looked up there. An unknown domain name records an
        /// invalid-attribute error and returns with IsValid false. A malformed RegEx-Filter makes
        /// the Regex constructor throw; the catch logs it, which also leaves the node invalid.
        /// </summary>
        internal cDataHistoryAdScanNode(System.Xml.XmlElement XNode, cDataHistoryConfigActiveDirectory AdConfig, cDataHistoryAdScan Scan, cXmlParser Parser)
        {
            MethodBase Me = null;
            if ( cLogManager.DefaultLogger.IsDebug)
            {
                Me = MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(Me);
            }

            try
            {
                // Assigned before any check, so even an invalid node keeps its reference to the
                // owning scan.
                parentScan = Scan;

                string domainName = cXmlParser.GetStringFromXmlAttribute(XNode, "AD-Domain", null);
                cDataHistoryAdDomain adDomain;
                if (!AdConfig.Domains.TryGetValue(domainName, out adDomain))
                {
                    Parser.AddInvalidAttribute(XNode, null, "AD-Domain", LogLevels.Error);
                    return;
                }
                AdDomain = adDomain;

                // A missing Path becomes an empty string rather than null.
                Path = cXmlParser.GetStringFromXmlAttribute(XNode, "Path", "");

                LdapFilter = cXmlParser.GetStringFromXmlAttribute(XNode, "LDAP-Filter", null);

                FilterProperty = cXmlParser.GetEnumFromAttribute(XNode, "Filter-Property", enumFilterPropery.unknown);

                string wildcardFilterString = cXmlParser.GetStringFromXmlAttribute(XNode, "Wildcard-Filter", null);
                if (!string.IsNullOrEmpty(wildcardFilterString))
                {
                    // A leading '!' marks a negated filter. Only one '!' is stripped, so '!!x'
                    // leaves '!x' as the pattern.
                    if (wildcardFilterString.StartsWith("!"))
                    {
                        WildcardFilterNot = true;
                        wildcardFilterString = wildcardFilterString.Remove(0, 1);
                    }
                    // Turns the wildcard into an anchored regex. Regex.Escape first makes
                    // everything literal; then the escaped '?' and '*' become '.' and '.*'. A '?'
                    // or '*' written with a backslash in front is routed through the '??' or '**'
                    // placeholders and ends up literal. For example, 'PC-??' escapes to 'PC-\?\?'
                    // and becomes '^PC-..$', and 'srv*' becomes '^srv.*$'. The placeholders must
                    // be created before the single-escape replacements and restored after them, so
                    // the order of the calls matters.
                    string pattern = "^" + Regex.Escape(wildcardFilterString).Replace("\\\\\\?", "??").Replace("\\?", ".").Replace("??", "\\?").Replace("\\\\\\*", "**").Replace("\\*", ".*").Replace("**", "\\*") + "$";
                    WildcardFilter = new Regex(pattern, RegexOptions.Compiled);
                }
                string regExFilterString = cXmlParser.GetStringFromXmlAttribute(XNode, "RegEx-Filter", null);
                if (!string.IsNullOrEmpty(regExFilterString))
                    RegExFilter = new System.Text.RegularExpressions.Regex(regExFilterString, RegexOptions.Compiled);

                // Reached only when every step above succeeded. The filter attributes are all
                // optional, so a node with nothing but a known AD-Domain is valid.
                IsValid = true;
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex, LogLevels.Error);
            }
            finally
            {
                if (Me != null) cLogManager.LogMethodEnd(Me);
            }
        }
        /// <summary>
        /// Collects every valid &lt;AD-Scan-Node&gt; child of XNode for one scan, in document
        /// order, after each constructor has reported its own problems. Returns an empty list when
        /// there are no such children. If an exception leaves the loop, it returns the nodes read
        /// up to that point.
        /// </summary>
        internal static List<cDataHistoryAdScanNode> LoadFromXml(System.Xml.XmlElement XNode, cDataHistoryConfigActiveDirectory AdConfig, cDataHistoryAdScan Scan, cXmlParser Parser)
        {
            MethodBase Me = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                Me = MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(Me);
            }

            List<cDataHistoryAdScanNode> NodeList = new List<cDataHistoryAdScanNode>();

            try
            {
                System.Xml.XmlNodeList nodeList = XNode.SelectNodes("AD-Scan-Node");
                if ((nodeList != null) && (nodeList.Count > 0))
                {
                    // EnterElement here, SelectElementNext for each element and LeaveElement in
                    // the finally block keep the parser's element tracking in step with the loop,
                    // even if an exception leaves it.
                    Parser.EnterElement("AD-Scan-Node");

                    try
                    {
                        foreach (var Node in nodeList)
                        {
                            System.Xml.XmlElement el = Node as System.Xml.XmlElement;
                            if (el == null) continue;

                            cDataHistoryAdScanNode node = new cDataHistoryAdScanNode(el, AdConfig, Scan, Parser);
                            if (node.IsValid) NodeList.Add(node);
                            // Called for invalid nodes as well, so the parser advances once per
                            // element.
                            Parser.SelectElementNext();
                        }
                    }
                    finally
                    {
                        Parser.LeaveElement("AD-Scan-Node");
                    }
                }
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex, LogLevels.Error);
            }
            finally
            {
                if (Me != null) cLogManager.LogMethodEnd(Me);
            }

            return NodeList;
        }
    }   // cDataHistoryAdScanNode

    /// <summary>
    /// A configured AD domain, keyed by the Name read by cConfigNodeNamed, with its FQDN, the
    /// credential used to connect and an ordered list of servers. Scan nodes connect through the
    /// first server in that list.
    /// </summary>
    public class cDataHistoryAdDomain : cConfigNodeNamed
    {
        public string FQDN { get; private set; } = null;
        public cCredential Credential { get; private set; } = null;
        /// <summary>
        /// Replaced by the result of cDataHistoryAdServer.LoadFromXml; a domain that ends up valid
        /// holds at least one server.
        /// </summary>
        public List<cDataHistoryAdServer> Servers { get; private set; } = new List<cDataHistoryAdServer>();
        // date of the domain's previous scan (LDAP scan: cleanup of old computer scan data)
        public DateTime? LastDomainScanDateTime { get; set; } = null;

        /// <summary>
        /// The base constructor reads the name and sets IsValid, and if that failed nothing more is
        /// read. Otherwise IsValid is cleared and set again only after FQDN, a resolvable
        /// Credential and at least one valid server are found. The Credentials dictionary must
        /// already be loaded, because the Credential attribute is looked up in it.
        /// </summary>
        internal cDataHistoryAdDomain(System.Xml.XmlElement XNode, Dictionary<string, cCredential> Credentials, cXmlParser Parser) : base(XNode, Parser)
        {
            MethodBase Me = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                Me = MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(Me);
            }

            try
            {
                if (!IsValid) return;
                // Reset so that any early return below leaves the domain invalid, even though its
                // base part was valid.
                IsValid = false;

                FQDN = cXmlParser.GetStringFromXmlAttribute(XNode, "FQDN", null);
                if (string.IsNullOrWhiteSpace(FQDN))
                {
                    Parser.AddInvalidAttribute(XNode, null, "FQDN", LogLevels.Error);
                    return;
                }

                string credentialName = cXmlParser.GetStringFromXmlAttribute(XNode, "Credential", null);
                if (!string.IsNullOrWhiteSpace(credentialName))
                {
                    cCredential credential;
                    if (Credentials.TryGetValue(credentialName, out credential)) Credential = credential;
                }
                // Covers both a missing Credential attribute and a name not found in Credentials;
                // either way the domain is rejected.
                if (Credential == null)
                {
                    Parser.AddInvalidAttribute(XNode, Name, "Credential", LogLevels.Error);
                    return;
                }

                Servers = cDataHistoryAdServer.LoadFromXml(XNode, Parser);
                if( Servers?.Count == 0)
                {
                    Parser.AddInvalidAttribute(XNode, Name, "No valid <AD-Server> element could be found.", LogLevels.Error);
                    return;
                }
                IsValid = true;
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex, LogLevels.Error);
            }
            finally
            {
                if (Me != null) cLogManager.LogMethodEnd(Me);
            }
        }
        /// <summary>
        /// Reads all &lt;AD-Domain&gt; elements under the &lt;AD-Domains&gt; child of XNode into a
        /// dictionary keyed by domain name. When &lt;AD-Domains&gt; is missing, it adds an error
        /// message and returns null. When the element exists but holds no valid domain, it returns
        /// an empty dictionary, so callers have to tell these two cases apart.
        /// </summary>
        internal static Dictionary<string, cDataHistoryAdDomain> LoadFromXml(System.Xml.XmlElement XNode, Dictionary<string, cCredential> Credentials, cXmlParser Parser)
        {
            MethodBase Me = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                Me = MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(Me);
            }

            Dictionary<string, cDataHistoryAdDomain> NodeList = new Dictionary<string, cDataHistoryAdDomain>();

            try
            {
                System.Xml.XmlNode Node = XNode.SelectSingleNode("AD-Domains");
                if (Node == null)
                {
                    Parser.AddMessage(XNode, "No <AD-Domains> element found within element <" + XNode.Name + ">.", LogLevels.Error);
                    return null;
                }

                Parser.EnterElement("AD-Domains");
                try
                {
                    System.Xml.XmlNodeList nodeList = Node.SelectNodes("AD-Domain");
                    if ((nodeList != null) && (nodeList.Count > 0))
                    {
                        Parser.EnterElement("AD-Domain");
                        try
                        {
                            foreach (var nd in nodeList)
                            {
                                System.Xml.XmlElement el = nd as System.Xml.XmlElement;
                                if (el == null) continue;

                                cDataHistoryAdDomain domain = new cDataHistoryAdDomain(el, Credentials, Parser);
                                if (domain.IsValid)
                                {
                                    // On a duplicate name the first valid domain stays in the
                                    // dictionary and each later one only produces a warning.
                                    if (NodeList.ContainsKey(domain.Name))
                                    {
                                        Parser.AddDuplicateName(el, domain.Name, LogLevels.Warning);
                                    }
                                    else NodeList.Add(domain.Name, domain);
                                }
                                Parser.SelectElementNext();
                            }
                        }
                        finally
                        {
                            Parser.LeaveElement("AD-Domain");
                        }
                    }
                }
                finally
                {
                    Parser.LeaveElement("AD-Domains");
                }
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex, LogLevels.Error);
            }
            finally
            {
                if (Me != null) cLogManager.LogMethodEnd(Me);
            }

            return NodeList;
        }
    }   // cDataHistoryAdDomain

    /// <summary>
    /// One &lt;AD-Server&gt; entry of a domain: the host FQDN, an optional port and the UseSSL
    /// flag.
    /// </summary>
    public class cDataHistoryAdServer : IConfigNodeValidation
    {
        public bool IsValid { get; private set; } = false;

        public string FQDN { get; private set; }
        /// <summary>
        /// 0 when the Port attribute is missing, and AdHost then leaves out the ':port' part.
        /// </summary>
        public int Port { get; private set; }
        public bool useSSL { get; private set; }
        /// <summary>
        /// Same value as FQDN under a second name.
        /// </summary>
        public string HostName => FQDN;

        /// <summary>
        /// Only FQDN is required. Port and UseSSL fall back to their defaults, so a server element
        /// with just an FQDN is valid.
        /// </summary>
        internal cDataHistoryAdServer(System.Xml.XmlElement XNode, cXmlParser Parser)
        {
            MethodBase Me = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                Me = MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(Me);
            }

            try
            {
                FQDN = cXmlParser.GetStringFromXmlAttribute(XNode, "FQDN", null);
                if (string.IsNullOrWhiteSpace(FQDN))
                {
                    Parser.AddInvalidAttribute(XNode, null, "FQDN", LogLevels.Error);
                    return;
                }

                Port = cXmlParser.GetIntegerFromXmlAttribute(XNode, "Port", 0);
                useSSL = cXmlParser.GetBoolFromXmlAttribute(XNode, "UseSSL");

                IsValid = true;
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex, LogLevels.Error);
            }
            finally
            {
                if (Me != null) cLogManager.LogMethodEnd(Me);
            }
        }
        /// <summary>
        /// Returns the valid &lt;AD-Server&gt; children of a domain element in document order. The
        /// order matters because scan nodes use only the first entry. The result is never null; it
        /// is empty when no valid server exists.
        /// </summary>
        internal static List<cDataHistoryAdServer> LoadFromXml(System.Xml.XmlElement XNode, cXmlParser Parser)
        {
            MethodBase Me = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                Me = MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(Me);
            }

            List<cDataHistoryAdServer> NodeList = new List<cDataHistoryAdServer>();

            try
            {
                System.Xml.XmlNodeList nodeList = XNode.SelectNodes("AD-Server");
                if ((nodeList != null) && (nodeList.Count > 0))
                {
                    Parser.EnterElement("AD-Server");

                    try
                    {
                        foreach (var Node in nodeList)
                        {
                            System.Xml.XmlElement el = Node as System.Xml.XmlElement;
                            if (el == null) continue;

                            cDataHistoryAdServer server = new cDataHistoryAdServer(el, Parser);
                            if (server.IsValid) NodeList.Add(server);
                            Parser.SelectElementNext();
                        }
                    }
                    finally
                    {
                        Parser.LeaveElement("AD-Server");
                    }
                }
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex, LogLevels.Error);
            }
            finally
            {
                if (Me != null) cLogManager.LogMethodEnd(Me);
            }

            return NodeList;
        }
    }

    /// <summary>
    /// One Azure AD tenant, keyed by its Domain attribute, with a tenant ID, a credential, the
    /// Intune scan switches and an optional user filter.
    /// </summary>
    public class cDataHistoryAzureTenant : IConfigNodeValidation
    {
        public bool IsValid { get; private set; } = false;

        public string Domain { get; private set; } = "";
        public Guid TenantID { get; private set; } = Guid.Empty;
        public cCredential Credential { get; private set; } = null;
        public bool ScanIntuneDevices { get; private set; } = false;
        public bool WithMobileDevices { get; private set; } = false;
        /// <summary>
        /// Text content of the optional &lt;Azure-Filter-User&gt; element. It is empty when that
        /// element is absent, but null when the element exists without text content.
        /// </summary>
        public string ScanFilterUser { get; private set; } = "";
        public bool ConsistencyLevelEventualUserFilter { get; private set; } = false;
        public bool UseBetaUserFilter { get; private set; } = false;

        /// <summary>
        /// Checks, in this order, for a non-blank Domain, a TenantID other than Guid.Empty and a
        /// Credential that resolves in Credentials. The first failure reports the attribute and
        /// returns with IsValid false. The Intune switches and the user filter are optional.
        /// </summary>
        internal cDataHistoryAzureTenant(System.Xml.XmlElement XNode, Dictionary<string, cCredential> Credentials, cXmlParser Parser)
        {
            MethodBase Me = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                Me = MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(Me);
            }
            try
            {
                Domain = cXmlParser.GetStringFromXmlAttribute(XNode, "Domain", null);
                if (string.IsNullOrWhiteSpace(Domain))
                {
                    Parser.AddInvalidAttribute(XNode, null, "Domain", LogLevels.Error);
                    return;
                }

                TenantID = cXmlParser.GetGuidFromXmlAttribute(XNode, "TenantID");
                if (TenantID == Guid.Empty)
                {
                    Parser.AddInvalidAttribute(XNode, Domain, "TenantID", LogLevels.Error);
                    return;
                }

                string credentialName = cXmlParser.GetStringFromXmlAttribute(XNode, "Credential", null);
                if (!string.IsNullOrWhiteSpace(credentialName))
                {
                    cCredential credential;
                    if (Credentials.TryGetValue(credentialName, out credential)) Credential = credential;
                }
                if (Credential == null)
                {
                    Parser.AddInvalidAttribute(XNode, Domain, "Credential", LogLevels.Error);
                    return;
                }

                ScanIntuneDevices = cXmlParser.GetBoolFromXmlAttribute(XNode, "ScanIntuneDevices");
                WithMobileDevices = cXmlParser.GetBoolFromXmlAttribute(XNode, "WithMobileDevices");

                System.Xml.XmlNode n = XNode.SelectSingleNode("Azure-Filter-User");
                if (n is System.Xml.XmlElement user)
                {
                    // Entered only around the filter element and left in the finally block, so the
                    // parser's element tracking is restored even if reading the filter throws.
                    Parser.EnterElement("Azure-Filter-User");
                    try
                    {
                        ScanFilterUser = user.SelectSingleNode("text()")?.Value;
                        ConsistencyLevelEventualUserFilter = cXmlParser.GetBoolFromXmlAttribute(user, "UseConsistencyLevelEventual");
                        UseBetaUserFilter = cXmlParser.GetBoolFromXmlAttribute(user, "UseBetaEnpoint");
                    }
                    finally
                    {
                        Parser.LeaveElement("Azure-Filter-User");
                    }
                }

                IsValid = true;
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex, LogLevels.Error);
            }
            finally
            {
                if (Me != null) cLogManager.LogMethodEnd(Me);
            }
        }
        /// <summary>
        /// Reads the &lt;Azure-Tenant&gt; elements under &lt;Azure-AD&gt; into a dictionary keyed
        /// by tenant Domain; a duplicate keeps the first entry and produces a warning. Unlike the
        /// AD domain loader, a missing &lt;Azure-AD&gt; element returns null without any message,
        /// so callers must accept null as meaning no Azure configuration.
        /// </summary>
        internal static Dictionary<string, cDataHistoryAzureTenant> LoadFromXml(System.Xml.XmlElement XNode, Dictionary<string, cCredential> Credentials, cXmlParser Parser)
        {
            MethodBase Me = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                Me = MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(Me);
            }

            Dictionary<string, cDataHistoryAzureTenant> NodeList = new Dictionary<string, cDataHistoryAzureTenant>();

            try
            {
                System.Xml.XmlNode Node = XNode.SelectSingleNode("Azure-AD");
                if (Node == null)
                {
                    return null;
                }

                Parser.EnterElement("Azure-AD");
                try
                {
                    System.Xml.XmlNodeList nodeList = Node.SelectNodes("Azure-Tenant");
                    if ((nodeList != null) && (nodeList.Count > 0))
                    {
                        Parser.EnterElement("Azure-Tenant");
                        try
                        {
                            foreach (var nd in nodeList)
                            {
                                System.Xml.XmlElement el = nd as System.Xml.XmlElement;
                                if (el == null) continue;

                                cDataHistoryAzureTenant tenant = new cDataHistoryAzureTenant(el, Credentials, Parser);
                                if (tenant.IsValid)
                                {
                                    if (NodeList.ContainsKey(tenant.Domain))
                                    {
                                        Parser.AddDuplicateName(el, tenant.Domain, LogLevels.Warning);
                                    }
                                    else NodeList.Add(tenant.Domain, tenant);
                                }
                                Parser.SelectElementNext();
                            }
                        }
                        finally
                        {
                            Parser.LeaveElement("Azure-Tenant");
                        }
                    }
                }
                finally
                {
                    Parser.LeaveElement("Azure-AD");
                }
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex, LogLevels.Error);
            }
            finally
            {
                if (Me != null) cLogManager.LogMethodEnd(Me);
            }

            return NodeList;
        }
    }
}   // namespace
