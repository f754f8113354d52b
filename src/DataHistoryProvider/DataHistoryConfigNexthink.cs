/*
 * Reads the optional Nexthink part of a data history configuration into a tree of portals, each
 * holding its engines. The top-level object looks for a Nexthink child and reads scan timing from
 * it. It then asks the portal loader to build one portal per Nxt-Portal element; each portal
 * resolves its credential by name and in turn loads its Nxt-Engine elements. Every level brackets
 * its work with EnterElement and LeaveElement on the shared cXmlParser, and each object marks
 * itself valid only after its own checks pass; exceptions are logged, not thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using LORDALIX.Logging;
using LORDALIX.Security;
using LORDALIX.XML;


namespace LORDALIX.DataHistoryProvider
{
    /// <summary>
    /// When the Nexthink element is missing, this stays invalid with an empty Portals dictionary
    /// and a null ScanTiming, so callers have to check IsValid.
    /// </summary>
    public class cDataHistoryConfigNexthink : IConfigNodeValidation
    {
        public bool IsValid { get; set; } = false;

        public cDataHistoryScanTiming ScanTiming { get; private set; } = null;

        /// <summary>
        /// Replaced by the loader's result, so it becomes null when no Nxt-Portal element exists or
        /// loading throws.
        /// </summary>
        public Dictionary<string, cDataHistoryNxtPortal> Portals = new Dictionary<string, cDataHistoryNxtPortal>();

        internal cDataHistoryConfigNexthink(XmlElement XNode, Dictionary<string, cCredential> Credentials, cXmlParser Parser)
        {
            using (new cCodeBlock())
            {
                try
                {
                    XmlNode xNode = XNode.SelectSingleNode("Nexthink");
                    XmlElement xElem = xNode as XmlElement;
                    // A missing section is not an error: the constructor returns with IsValid
                    // still false and reports nothing to the parser.
                    if (xElem == null)
                    {
                        // No nexthink section required
                        return;
                    }

                    Parser.EnterElement("Nexthink");

                    try
                    {
                        ScanTiming = new cDataHistoryScanTiming(xNode as XmlElement, TimeSpan.FromHours(24), TimeSpan.FromMinutes(10), Parser);

                        Portals = cDataHistoryNxtPortal.LoadFromXml(xElem, Credentials, Parser);

                        // Valid only when at least one portal passed its own checks. A null result
                        // (no Nxt-Portal elements) and an empty dictionary (every portal rejected)
                        // both leave it false.
                        if (Portals != null && Portals.Count > 0)
                            IsValid = true;
                    }
                    finally
                    {
                        // Runs even when portal loading throws, so the parser's element path is
                        // balanced before the outer catch logs the exception.
                        Parser.LeaveElement("Nexthink");
                    }
                }
                catch (System.Exception ex)
                {
                    cLogManager.LogException(ex);
                }
            }
        }
    }

    public class cDataHistoryNxtPortal : cConfigNodeNamed
    {
        public string Address { get; set; }
        public cCredential Credential { get; set; }
        public bool IsCloud { get; set; } = false;

        public Dictionary<string, cDataHistoryNxtEngine> Engines = new Dictionary<string, cDataHistoryNxtEngine>();

        /// <summary>
        /// The base constructor decides the first IsValid value, and a node it rejects is returned
        /// unchanged.
        /// </summary>
        internal cDataHistoryNxtPortal(XmlElement XNode, Dictionary<string, cCredential> Credentials, cXmlParser Parser) : base(XNode, Parser)
        {
            using (new cCodeBlock())
            {
                try
                {
                    if(!IsValid)
                        return;

                    // Reset so that every early return below leaves the portal invalid; it becomes
                    // true again only at the end.
                    IsValid = false;

                    Address = cXmlParser.GetStringFromXmlAttribute(XNode, "Address");
                    if (string.IsNullOrWhiteSpace(Address))
                    {
                        Parser.AddInvalidAttribute(XNode, Name, "Address", LogLevels.Error);
                        return;
                    }

                    // check credential
                    string szCredentialsName = cXmlParser.GetStringFromXmlAttribute(XNode, "Credential");
                    if (string.IsNullOrWhiteSpace(szCredentialsName))
                    {
                        Parser.AddInvalidAttribute(XNode, Name, "Credential", LogLevels.Error);
                        return;
                    }

                    // The Credential attribute names an entry of the shared credentials
                    // dictionary; an unknown name is reported as an error and rejects the portal.
                    if (!Credentials.TryGetValue(szCredentialsName, out cCredential cred))
                    {
                        Parser.AddMessage(XNode, $"Could not find the credential '{szCredentialsName}' in element <{XNode.Name}>", LogLevels.Error);
                        return;
                    }

                    Credential = cred;

                    // Must be read before the engines are loaded, because each engine picks its
                    // default port from this flag.
                    IsCloud = cXmlParser.GetBoolFromXmlAttribute(XNode, "IsCloud");

                    // Engines is null when the portal has no Nxt-Engine element, and the portal is
                    // still marked valid in that case.
                    Engines = cDataHistoryNxtEngine.LoadFromXml(XNode, this, Parser);

                    IsValid = true;
                }
                catch (System.Exception ex)
                {
                    cLogManager.LogException(ex);
                }
            }
        }

        /// <summary>
        /// Builds one portal per Nxt-Portal child, keyed by Name, and keeps only the valid ones.
        /// Returns null when there is no such child or when anything throws.
        /// </summary>
        internal static Dictionary<string, cDataHistoryNxtPortal> LoadFromXml(XmlElement XNode, Dictionary<string, cCredential> Credentials, cXmlParser Parser)
        {
            using (new cCodeBlock())
            {
                try
                {
                    XmlNodeList xNodes = XNode.SelectNodes("Nxt-Portal");
                    if (xNodes == null || xNodes.Count == 0)
                    {
                        Parser.AddMessage(XNode, $"Could not find a valid <Nxt-Portal> element.", LogLevels.Error);
                        return null;
                    }

                    Parser.EnterElement("Nxt-Portal");

                    try
                    {
                        Dictionary<string, cDataHistoryNxtPortal> portals = new Dictionary<string, cDataHistoryNxtPortal>(xNodes.Count);

                        foreach (var node in xNodes)
                        {
                            XmlElement aNode = node as XmlElement;
                            if (aNode == null)
                                continue;

                            cDataHistoryNxtPortal aPortal = new cDataHistoryNxtPortal(aNode, Credentials, Parser);
                            // Add throws on a second portal with the same name. The outer catch
                            // then logs it and the method returns null, dropping every portal
                            // loaded so far.
                            if (aPortal != null && aPortal.IsValid)
                                portals.Add(aPortal.Name, aPortal);

                            // Called once per element so the parser's position moves in step with
                            // the loop; nodes that are not elements skip it.
                            Parser.SelectElementNext();
                        }

                        return portals;
                    }
                    finally
                    {
                        Parser.LeaveElement("Nxt-Portal");
                    }
                }
                catch (System.Exception ex)
                {
                    cLogManager.LogException(ex);
                }

                return null;
            }
        }
    }


    /// <summary>
    /// One engine endpoint of a portal; its default port depends on whether the owning portal is a
    /// cloud portal.
    /// </summary>
    public class cDataHistoryNxtEngine : cConfigNodeNamed
    {
        public string Address { get; set; }
        /// <summary>
        /// Stays -1 when the node is rejected before the port step.
        /// </summary>
        public int Port { get; set; } = -1;

        internal cDataHistoryNxtEngine(XmlElement XNode, cDataHistoryNxtPortal Portal, cXmlParser Parser) : base(XNode, Parser)
        {
            using (new cCodeBlock())
            {
                try
                {
                    if (!IsValid)
                        return;

                    IsValid = false;

                    Address = cXmlParser.GetStringFromXmlAttribute(XNode, "Address");
                    if (string.IsNullOrWhiteSpace(Address))
                    {
                        Parser.AddInvalidAttribute(XNode, Name, "Address", LogLevels.Error);
                        return;
                    }

                    // Port is chosen in steps: 1671 first, then 443 for a cloud portal, and an
                    // explicit Port attribute wins over both, since the current value is passed as
                    // the fallback. A cloud portal's engine without Port gets 443, while
                    // Port="8443" gives 8443 either way.
                    Port = 1671;
                    if (Portal.IsCloud)
                        Port = 443;
                    Port = cXmlParser.GetIntegerFromXmlAttribute(XNode, "Port", Port);

                    IsValid = true;
                }
                catch (System.Exception ex)
                {
                    cLogManager.LogException(ex);
                }
            }
        }

        /// <summary>
        /// Same pattern as the portal loader. It returns null when there is no Nxt-Engine child or
        /// on an exception, and a duplicate engine name makes Add throw, which also ends in null.
        /// </summary>
        internal static Dictionary<string, cDataHistoryNxtEngine> LoadFromXml(XmlElement XNode, cDataHistoryNxtPortal Portal, cXmlParser Parser)
        {
            using (new cCodeBlock())
            {
                try
                {
                    XmlNodeList xNodes = XNode.SelectNodes("Nxt-Engine");
                    if (xNodes == null || xNodes.Count == 0)
                    {
                        Parser.AddMessage(XNode, $"Could not find a valid <Nxt-Engine> element.", LogLevels.Error);
                        return null;
                    }

                    Parser.EnterElement("Nxt-Engine");

                    try
                    {
                        Dictionary<string, cDataHistoryNxtEngine> engines = new Dictionary<string, cDataHistoryNxtEngine>(xNodes.Count);

                        foreach (var node in xNodes)
                        {
                            XmlElement aNode = node as XmlElement;
                            if (aNode == null)
                                continue;

                            cDataHistoryNxtEngine aEngine = new cDataHistoryNxtEngine(aNode, Portal, Parser);
                            if (aEngine != null && aEngine.IsValid)
                                engines.Add(aEngine.Name, aEngine);

                            Parser.SelectElementNext();
                        }

                        return engines;
                    }
                    finally
                    {
                        Parser.LeaveElement("Nxt-Engine");
                    }
                }
                catch (System.Exception ex)
                {
                    cLogManager.LogException(ex);
                }

                return null;
            }
        }


    }
}
