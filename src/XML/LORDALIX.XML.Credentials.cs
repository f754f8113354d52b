/*
 * Reads credential definitions from configuration XML and reports problems to a cXmlParser instead
 * of only logging them. LoadListFromXml finds the Credential children of a node, or of a child
 * chosen by XPath, loads a cCredentialXml from each and keeps the valid ones keyed by Name. Each
 * entry either names a Windows credential store entry or carries Domain, User and a password in
 * its inner text. That password is decoded through the shared cSecurePassword.Instance, and both
 * methods stop early when that instance is null.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;

using LORDALIX.Logging;
using LORDALIX.Security;
using LORDALIX.XML;

using System.Security;

namespace LORDALIX.XML
{
    /// <summary>
    /// Credential class using a valid XML node
    /// </summary>
    public class cCredentialXml : cCredential, IConfigNodeNamed, IConfigNodeValidation
    {
        /// <summary>
        /// Exposes the base Valid flag, which LoadFromXml sets only after the required attributes
        /// were read or the credential store lookup succeeded.
        /// </summary>
        public bool IsValid { get { return Valid; } }
        public string Description { get; private set; }

        /// <summary>
        /// Clears every field first so a reused instance keeps nothing from an earlier load; Valid
        /// stays false on each early return.
        /// </summary>
        public void LoadFromXml(XmlElement XNode, cXmlParser Parser)
        {
            Valid = false;
            Name = "";
            Domain = "";
            User = "";
            Password = null;
            if (cSecurePassword.Instance == null)
            {
                // error log from cSecurePassword.Instance itself
                cLogManager.DefaultLogger.LogEntry(LogLevels.Fatal, "The static instance of 'cSecurePassword' if not initialized.");
                return;
            }

            try
            {
                Name = cXmlParser.GetStringFromXmlAttribute(XNode, "Name", null);
                if (string.IsNullOrEmpty(Name))
                {
                    Parser.AddInvalidName(XNode);
                    return;
                }
                Description = cXmlParser.GetStringFromXmlAttribute(XNode, "Description", null);
                // first check for CredentialManager and load it from Windows
                string CredManager = cXmlParser.GetStringFromXmlAttribute(XNode, "CredentialManager", null);
                if (string.IsNullOrWhiteSpace(CredManager))
                {
                    // Domain is read before User because the User setter splits a qualified name
                    // and overwrites Domain. For example, Domain="CORP" with User="LAB\bob" ends
                    // as domain LAB and user bob.
                    Domain = cXmlParser.GetStringFromXmlAttribute(XNode, "Domain", null);
                    User = cXmlParser.GetStringFromXmlAttribute(XNode, "User", null);
                    if (string.IsNullOrWhiteSpace(User))
                    {
                        Parser.AddInvalidAttribute(XNode, Name, "User");
                        return;
                    }
                    // The password may be protected or plain. The raw inner text goes to
                    // DecodeSecure, and if that gives null, the text from
                    // GetInnerTextFromXmlElement is stored as entered; whitespace-only text leaves
                    // no password.
                    if (!string.IsNullOrEmpty(XNode.InnerText))
                    {
                        string S = cXmlParser.GetInnerTextFromXmlElement(XNode);
                        if (string.IsNullOrWhiteSpace(S))
                            Password = null;
                        else
                        {
                            Password = cSecurePassword.Instance.DecodeSecure(XNode.InnerText);
                            if (Password == null)
                            {
                                Password = new SecureString();
                                for (int I = 0; I < S.Length; I++)
                                    Password.AppendChar(S[I]);
                            }
                        }
                    }
                    // An entry without inner text is still valid, with Password left null.
                    Valid = true;
                } else
                {
                    // The base method sets Valid from the Windows credential store lookup, so a
                    // failed lookup is reported against this attribute.
                    LoadFromCredentialManager(CredManager);
                    if (!Valid)
                        Parser.AddInvalidAttribute(XNode, Name, "CredentialManager" );

                }
            }
            catch (Exception ex)
            {
                cLogManager.DefaultLogger.LogException(ex);
            }

        }
        /// <summary>
        /// Load a credential list from the given XML node. <br/>
        /// The node name does not matter, only child nodes with the name
        /// "Credential"
        /// </summary>
        /// <param name="XNode"> Base XML node</param>
        /// <param name="Parser"></param> <param name="ListElement">If not null and not empty, the Credentials are placed within this element</param>
        /// <param name="Optional"></param>
        /// <returns></returns>
        public static Dictionary<string, cCredential> LoadListFromXml(XmlElement XNode, cXmlParser Parser, string ListElement = null, bool Optional = false)
        {
            // CurrentMethod is set only in debug mode and also decides whether finally writes the
            // matching end entry.
            MethodBase CurrentMethod = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CurrentMethod = MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(CurrentMethod);
            }
                Dictionary<string, cCredential> List = new Dictionary<string, cCredential>();
            try
            {
                    if (cSecurePassword.Instance == null)
                    {
                        // error log from cSecurePassword.Instance itself
                        cLogManager.DefaultLogger.LogEntry(LogLevels.Fatal, "The static instance of 'cSecurePassword' if not initialized.");
                        return List;
                    }
                    XmlNode N = XNode;
                    if (!string.IsNullOrEmpty(ListElement))
                    {
                        // ListElement is an XPath relative to XNode; if it finds nothing, a
                        // message goes to the parser and the empty list is returned.
                        N = XNode.SelectSingleNode(ListElement);
                        if (N == null)
                        {
                            Parser.AddMessage(XNode, "The <" + XNode.Name + "> does not contain a element with XPath '" + ListElement + "'");
                            return List;
                        }
                        Parser.EnterElement(ListElement);
                    }
                    // Only direct children named Credential are read.
                    XmlNodeList XList = N.SelectNodes("Credential");
                if (XList.Count == 0)
                {
                    if (!Optional)
                            Parser.AddMessage(XNode, "No credential entries could be found in the configuration.");
                        return List;
                }
                    Parser.EnterElement("Credential");
                    foreach (XmlNode X in XList)
                {
                    try
                    {
                            if (!(X is XmlElement))
                            {
                                continue;
                            }
                            cCredentialXml Cred = new cCredentialXml();
                            Cred.LoadFromXml((XmlElement)X, Parser);
                            // Invalid entries are dropped after reporting their own problems to
                            // the parser. A second entry with an existing Name makes Add throw,
                            // which is logged, so the first entry is kept.
                            if ( Cred.IsValid )
                                List.Add(Cred.Name, Cred);
                        }
                        catch (Exception ex)
                        {
                            cLogManager.DefaultLogger.LogException(ex);
                        }
                        // Sits outside the try, so the parser advances even after a failed entry,
                        // but a skipped non-element node does not advance it.
                        Parser.SelectElementNext();
                }
                    Parser.LeaveElement("Credential");
                }
                catch (Exception ex)
                {
                    cLogManager.DefaultLogger.LogException(ex);
                }
                finally
                {
                    if (ListElement != null)
                        Parser.LeaveElement(ListElement);
                    if (CurrentMethod != null)
                        cLogManager.LogMethodEnd(CurrentMethod);
                }
                // Values are cCredentialXml objects typed as cCredential; the dictionary may be
                // empty but is never null.
                return List;
        }
    }
}
