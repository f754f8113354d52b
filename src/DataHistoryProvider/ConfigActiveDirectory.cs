/*
 * Reads the <Active-Directory> configuration element into one settings object. The constructor
 * checks that the element exists, reads the phone-number flag and the scan timing, and then loads
 * the domains. Only after that does it load the scans, passing itself, with its domains already
 * filled, down to the scan and scan-node loaders. A missing or empty part records a parser message
 * and leaves IsValid false. The parser's element path is entered and left around each nested
 * element, so messages are reported against the element being read.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Reflection;
using System.Xml;
using LORDALIX.FASD.Base;
using LORDALIX.Logging;
using LORDALIX.Security;
using LORDALIX.XML;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LORDALIX.DataHistoryProvider
{
    /// <summary>
    /// IsValid turns true only when the element exists and at least one domain and one scan were
    /// loaded; every other property keeps whatever was assigned before the failure.
    /// </summary>
    public class cDataHistoryConfigActiveDirectory : IConfigNodeValidation
    {
        public bool IsValid { get; private set; } = false;
        public bool ScanPhoneNumbers { get; private set; } = false;
        public cDataHistoryScanTiming ScanTiming { get; private set; } = null;
        public Dictionary<string, cDataHistoryAdDomain> Domains { get; private set; } = new Dictionary<string, cDataHistoryAdDomain>();
        public Dictionary<string, cDataHistoryAdScan> Scans { get; private set; } = new Dictionary<string, cDataHistoryAdScan>();
        // the directory servers of all domains
        public List<cDataHistoryAdServer> Hosts { get { var L = new List<cDataHistoryAdServer>(); foreach (var D in Domains.Values) L.AddRange(D.Servers); return L; } }
        /// <summary>
        /// Exceptions are logged here and not rethrown, so a failing configuration produces an
        /// object with IsValid false rather than an error for the caller.
        /// </summary>
        public cDataHistoryConfigActiveDirectory(XmlElement XNode, Dictionary<string, cCredential> Credentials, cXmlParser Parser)
        {
            // CM is only set when debug logging is on; the finally block uses it to pair the begin
            // and end log entries.
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            try
            {
                XmlNode _XNode_ActiveDirectory = XNode.SelectSingleNode("Active-Directory");
                XmlElement _XNodeEl_ActiveDirectory = _XNode_ActiveDirectory as XmlElement;
                if (_XNodeEl_ActiveDirectory == null)
                {
                    Parser.AddMessage(XNode, "Could not find a valid <Active-Directory> element.", LogLevels.Error);
                    return;
                }
                // Entered only after the element was found; the inner finally calls LeaveElement
                // even on the early returns below, keeping the parser's path balanced.
                Parser.EnterElement("Active-Directory");
                try
                {
                    ScanPhoneNumbers = cXmlParser.GetBoolFromXmlAttribute(_XNode_ActiveDirectory, "ScanPhoneNumbers");
                    ScanTiming = new cDataHistoryScanTiming(_XNodeEl_ActiveDirectory,
                        TimeSpan.FromHours(24), TimeSpan.FromMinutes(10), Parser);
                    // Domains must be loaded before scans, because the scan loader receives this
                    // object and passes it on to the scan-node loader.
                    Domains = cDataHistoryAdDomain.LoadFromXml(_XNodeEl_ActiveDirectory, Credentials, Parser);
                    if (Domains == null || Domains.Count == 0)
                    {
                        Parser.AddMessage(XNode, "The element <Active-Directory> has no valid <AD-Domain> entries.", LogLevels.Error);
                        return;
                    }
                    // A null result (no <AD-Scans> element) and an empty one (no valid scans) are
                    // both rejected below.
                    Scans = cDataHistoryAdScan.LoadFromXml(_XNodeEl_ActiveDirectory,
                        this, Parser);
                    if (Scans == null || Scans.Count == 0)
                    {
                        Parser.AddMessage(XNode, "The element <Active-Directory> has no valid <AD-Scan> entries.", LogLevels.Error);
                        return;
                    }
                    // Reached only when at least one domain and at least one scan are present.
                    IsValid = true;
                }
                finally
                {
                    Parser.LeaveElement("Active-Directory");
                }
            }
            catch (Exception E)
            {
                cLogManager.LogException(E, LogLevels.Error);
            }
            finally
            {
                if (CM != null)
                    cLogManager.LogMethodEnd(CM);
            }
        }
    }
    /// <summary>
    /// A named &lt;AD-Scan&gt; entry; the base constructor reads the name and sets IsValid before
    /// this constructor body runs.
    /// </summary>
    public class cDataHistoryAdScan : cConfigNodeNamed
    {
        public enumFasdInformationClass Type { get; private set; }
        public List<cDataHistoryAdScanNode> ScanNodes { get; private set; } = new List<cDataHistoryAdScanNode>();
        internal cDataHistoryAdScan(XmlElement XNode, 
            cDataHistoryConfigActiveDirectory AdConfig,
            cXmlParser Parser) : base(XNode, Parser)
        {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            try
            {
                // If the base class already rejected the element, stop; otherwise reset to false,
                // so every early return below leaves the scan invalid.
                if (!IsValid) return;
                IsValid = false;

                // A missing or unrecognised Type attribute yields Unknown, which the next check
                // rejects, since only User and Computer are accepted.
                Type = cXmlParser.GetEnumFromAttribute<enumFasdInformationClass>(XNode,
                    "Type", enumFasdInformationClass.Unknown);
                if (Type != enumFasdInformationClass.User && Type != enumFasdInformationClass.Computer)
                {
                    Parser.AddInvalidAttribute(XNode, Name, "AD-Type", LogLevels.Error);
                    return;
                }
                // The configuration object is passed on so the scan-node loader can see the
                // domains loaded earlier.
                ScanNodes = cDataHistoryAdScanNode.LoadFromXml(XNode, AdConfig, this, Parser);
                if (ScanNodes == null || ScanNodes.Count == 0)
                {
                    Parser.AddMessage(XNode, "The <AD-Scan> element has no valid <AD-Scan-Node> entries.", LogLevels.Error);
                    return;
                }
                IsValid = true;
            }
            catch (Exception E)
            {
                cLogManager.LogException(E, LogLevels.Error);
            }
            finally
            {
                if (CM != null)
                    cLogManager.LogMethodEnd(CM);
            }
        }

        /// <summary>
        /// Returns null when there is no &lt;AD-Scans&gt; child, and an empty dictionary when it
        /// has no &lt;AD-Scan&gt; children or none of them is valid. Otherwise valid scans are
        /// keyed by name. After an exception, the entries collected so far are returned.
        /// </summary>
        internal static Dictionary<string, cDataHistoryAdScan> LoadFromXml(XmlElement XNode, 
            cDataHistoryConfigActiveDirectory AdConfig, cXmlParser Parser)
        {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            Dictionary<string, cDataHistoryAdScan> Res = new Dictionary<string, cDataHistoryAdScan>();
            try
            {
                XmlNode _XNodeScans = XNode.SelectSingleNode("AD-Scans");
                if (_XNodeScans == null)
                {
                    Parser.AddMessage(XNode, "No <AD-Scans> element found within element <" + XNode.Name + ">.", LogLevels.Error);
                    return null;
                }
                Parser.EnterElement("AD-Scans");
                try
                {
                    XmlNodeList _XNodeScan = _XNodeScans.SelectNodes("AD-Scan");
                    if (_XNodeScan != null && _XNodeScan.Count > 0)
                    {
                        // Entered once for the whole list; SelectElementNext inside the loop moves
                        // the parser's position from one sibling to the next.
                        Parser.EnterElement("AD-Scan");
                        try
                        {
                            foreach (var _XNode in _XNodeScan)
                            {
                                XmlElement XElement = _XNode as XmlElement;
                                // Comments and other non-element nodes are skipped before
                                // SelectElementNext, so the parser only advances for element
                                // children.
                                if (XElement == null)
                                    continue;
                                cDataHistoryAdScan _scan = new cDataHistoryAdScan(XElement, AdConfig, Parser);
                                if (_scan.IsValid)
                                {
                                    // On a repeated name the first scan wins and later ones only
                                    // produce a warning.
                                    if (Res.ContainsKey(_scan.Name))
                                    {
                                        Parser.AddDuplicateName(XElement, _scan.Name, LogLevels.Warning);
                                    }
                                    else
                                        Res.Add(_scan.Name, _scan);
                                }
                                // Runs for invalid and duplicate scans too, keeping the parser
                                // position in step with the element list.
                                Parser.SelectElementNext();
                            }
                        }
                        finally
                        {
                            Parser.LeaveElement("AD-Scan");
                        }
                    }
                }
                finally
                {
                    Parser.LeaveElement("AD-Scans");
                }
            }
            catch (Exception E)
            {
                cLogManager.LogException(E, LogLevels.Error);
            }
            finally
            {
                if (CM != null)
                    cLogManager.LogMethodEnd(CM);
            }
            return Res;
        }
    }
}
