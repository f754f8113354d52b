/*
 * Reads the <Local-Account-Assignment> entries of the client agent configuration, each tying a
 * Domain to an optional regex filter string and an optional account mask. LoadFromXml builds one
 * object per element and keeps those whose constructor ended with IsValid set. When none remain,
 * it returns null instead of an empty list.
 */
using LORDALIX.Logging;
using LORDALIX.XML;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace LORDALIX.DataHistoryProvider
{
    public class cDataHistoryConfigLocalAccountAssignment : IConfigNodeValidation
    {
        public bool IsValid { get; set; } = false;
        public string Domain = null;
        public string DomainDns = null;
        /// <summary>
        /// Kept as raw text; it is not compiled here.
        /// </summary>
        public string RegExFilter = null;
        /// <summary>
        /// When set, it must contain '*'. For example, 'adm-*' is accepted, while 'admin' rejects
        /// the whole assignment.
        /// </summary>
        public string AccountMask = null;

        /// <summary>
        /// Domain is required. A missing AccountMask is allowed, but a given one without '*' is
        /// rejected. Both problems are logged as warnings, not errors, and leave IsValid false so
        /// that LoadFromXml drops the entry.
        /// </summary>
        internal cDataHistoryConfigLocalAccountAssignment(System.Xml.XmlElement XNode, cXmlParser Parser)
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
                if (string.IsNullOrEmpty(Domain))
                {
                    Parser.AddInvalidAttribute(XNode, null, "Domain", LogLevels.Warning);
                    return;
                }

                RegExFilter = cXmlParser.GetStringFromXmlAttribute(XNode, "RegExFilter", null);
                AccountMask = cXmlParser.GetStringFromXmlAttribute(XNode, "AccountMask", null);
                if(!string.IsNullOrEmpty(AccountMask) && !AccountMask.Contains("*"))
                {
                    Parser.AddMessage(XNode, "The <" + XNode.Name + "> element with Domain='" + Domain + "' has no '*' placeholder in the 'AccountMask' attribute.", LogLevels.Warning);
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
        /// Returns the valid assignments in document order, or null when there are no such elements
        /// or none of them is valid.
        /// </summary>
        internal static List<cDataHistoryConfigLocalAccountAssignment> LoadFromXml(System.Xml.XmlElement XNode, cXmlParser Parser)
        {
            MethodBase Me = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                Me = MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(Me);
            }

            try
            {
                System.Xml.XmlNodeList las = XNode.SelectNodes("Local-Account-Assignment");
                if ((las != null) && (las.Count > 0))
                {
                    Parser.EnterElement("Local-Account-Assignment");
                    List<cDataHistoryConfigLocalAccountAssignment> assigments = new List<cDataHistoryConfigLocalAccountAssignment>(las.Count);

                    try
                    {
                        foreach (System.Xml.XmlNode No in las)
                        {
                            System.Xml.XmlElement el = No as System.Xml.XmlElement;
                            if (el == null) continue;

                            cDataHistoryConfigLocalAccountAssignment node = new cDataHistoryConfigLocalAccountAssignment(el, Parser);
                            if (node != null && node.IsValid)
                            {
                                assigments.Add(node);
                            }
                            Parser.SelectElementNext();
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception inside the loop is logged here, so any assignments read
                        // before it are still returned by the check below.
                        cLogManager.LogException(ex, LogLevels.Error);
                    }
                    finally
                    {
                        Parser.LeaveElement("Local-Account-Assignment");
                    }
                    if (assigments.Count > 0)
                        return assigments;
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

            return null;
        }

    }   // cDataHistoryConfigLocalAccountAssignment
}   // namespace
