/*
 * Reads the optional Matrix42-WPM section of the data history configuration. It covers the server,
 * a credential resolved by name from the shared dictionary, ticket history and queue filter
 * settings, a list of activity queues, localized display names and API token rules. Everything is
 * read in the constructor, which walks the parser into the section and, near the end, calls
 * parseMatrix42Ticket for the nested Matrix42-Ticket element. Settings read before a failure keep
 * their values, but IsValid is set only after every step succeeds, and exceptions are logged
 * instead of thrown.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.XPath;
using LORDALIX.FASD.Base;
using LORDALIX.Logging;
using LORDALIX.MultiLanguage;
using LORDALIX.Security;
using LORDALIX.XML;

namespace LORDALIX.DataHistoryProvider
{
    /// <summary>
    /// A missing Matrix42-WPM element leaves every property at its initial value, including
    /// ApiLifetime never, and IsValid false.
    /// </summary>
    public class cDataHistoryConfigM42Wpm : IConfigNodeValidation
    {
        public bool IsValid
        {
            get;
            private set;
        } = false;
        public string Server
        {
            get;
            private set;
        } = null;
        public cCredential Credential
        {
            get;
            private set;
        } = null;
        /// <summary>
        /// Passed as the fallback when the ClosedTicketHistory attribute is read, so 10 stays in
        /// effect without it.
        /// </summary>
        public int ClosedTicketHistory
        {
            get;
            private set;
        } = 10;

        public enumActivityQueueFilterOptions ActivityQueueFilterOption
        {
            get;
            private set;
        } = enumActivityQueueFilterOptions.showAll;

        public List<cApiM42TicketQueueInfo> ActivityQueues { get; private set; } = new List<cApiM42TicketQueueInfo>();

        [Obsolete("This property is no longer used and will be removed in future versions.")]
        public bool DisableAutomaticTimeTracking
        {
            get;
            private set;
        } = false;

        public cMultiLanguageDictionary DisplayNames
        {
            get;
            private set;
        } = new cMultiLanguageDictionary();

        /// <summary>
        /// The initial value never only survives when the section is missing or reading stops
        /// before the lifetime step. Once the section is read, a missing attribute gives days30.
        /// </summary>
        public cDataHistoryConfigM42Wpm.enumApiTokenLifetime ApiLifetime { get; private set; } = cDataHistoryConfigM42Wpm.enumApiTokenLifetime.never;

        /// <summary>
        /// Lifetime in days of the API tokens created for a user; uint.MaxValue stands for a
        /// token that does not expire.
        /// </summary>
        public uint ApiTokenExpiryDays => ApiLifetime == enumApiTokenLifetime.never ? uint.MaxValue : (uint)ApiLifetime;

        /// <summary>
        /// A user's API token is only created when the user holds the web api logon permission.
        /// </summary>
        public bool CheckHasApiPermission { get; private set; } = false;

        [Obsolete("This property is no longer used and will be removed in future versions.")]
        public enumShowDocumentCaseDialog ShowDocumentCaseDialog
        {
            get;
            private set;
        } = enumShowDocumentCaseDialog.ifRequired;

        // constructor
        internal cDataHistoryConfigM42Wpm(XmlElement XNode, Dictionary<string, cCredential> Credentials, cXmlParser Parser)
        {
            using (new cCodeBlock())
            {
                try
                {
                    XmlElement xM42 = XNode.SelectSingleNode("Matrix42-WPM") as XmlElement;
                    if (xM42 == null)
                    {
                        // No matrix42 section required
                        return;
                    }

                    Parser.EnterElement("Matrix42-WPM");

                    try
                    {
                        Server = cXmlParser.GetStringFromXmlAttribute(xM42, "Server", "");

                        // A blank Server rejects the whole section, and nothing after this point
                        // is read.
                        if (string.IsNullOrWhiteSpace(Server))
                        {
                            Parser.AddMessage(XNode, $"The attribute 'Server' in element <{xM42.Name}> is not set.", LogLevels.Error);
                            return;
                        }

                        // check credential
                        string szCredentialsName = cXmlParser.GetStringFromXmlAttribute(xM42, "Credential");
                        if (string.IsNullOrWhiteSpace(szCredentialsName))
                        {
                            Parser.AddInvalidAttribute(XNode, null, "Credential", LogLevels.Error);
                            return;
                        }

                        // An unresolved credential name rejects the section just as a missing one
                        // does.
                        if (!Credentials.TryGetValue(szCredentialsName, out cCredential cred))
                        {
                            Parser.AddMessage(XNode, $"The credential attribute value '{szCredentialsName}' of the element <{XNode.Name}> coud not be resolved.", LogLevels.Error);
                            return;
                        }

                        Credential = cred;

                        ClosedTicketHistory = cXmlParser.GetIntegerFromXmlAttribute(xM42, "ClosedTicketHistory", ClosedTicketHistory);

                        ActivityQueueFilterOption = cXmlParser.GetEnumFromAttribute(xM42, "ActivityQueueFilter", enumActivityQueueFilterOptions.showAll);

                        // Queues is optional; without it ActivityQueues stays an empty list.
                        XmlElement xQueues = xM42.SelectSingleNode("Queues") as XmlElement;
                        if (xQueues != null)
                        {
                            Parser.EnterElement("Queues");

                            try
                            {
                                // Each Queue element is mapped by the lambda below. It returns
                                // null when the element has no attributes, the name is blank, or a
                                // QueueID is given but is not a valid GUID.
                                ActivityQueues = cXmlParser.GetObjectsFromXml(xQueues, "Queue",
                                    node => {
                                        // <Queue QueueName="Knowledge/Standard Operating procedure" QueueID="80feae41-d8c5-4429-8b39-a573f35e5b85"/>
                                        XmlAttributeCollection attributes = node.Attributes;
                                        if (attributes == null)
                                            return null;

                                        string queueName = attributes["QueueName"]?.Value;
                                        string queueID = attributes["QueueID"]?.Value;
                                        // A Queue with a name but no QueueID keeps Guid.Empty as
                                        // its ID.
                                        Guid queueGuid = Guid.Empty;

                                        if (string.IsNullOrWhiteSpace(queueName))
                                            return null;

                                        if (!string.IsNullOrWhiteSpace(queueID))
                                        {
                                            if (!Guid.TryParse(queueID, out queueGuid))
                                                return null;
                                        }
                                        // The name is trimmed, so " Standard " and "Standard" give
                                        // the same QueueName.
                                        return new cApiM42TicketQueueInfo() { QueueName = queueName.Trim(), QueueID = queueGuid };
                                    }
                                    );
                            }
                            catch (Exception e)
                            {
                                // Caught here so a bad Queues block is only logged. The remaining
                                // settings are still read and the section can still become valid.
                                cLogManager.LogException(e);
                            }
                            finally
                            {
                                Parser.LeaveElement("Queues");
                            }
                        }

                        // fill display names
                        DisplayNames.LoadFromXmlAttributeList(xM42, "DisplayName");

                        // The value is lower-cased before matching, so "1 Year" and "1 year" both
                        // select year1. A missing attribute gives null and, like any unknown text
                        // such as "30 days", falls to days30.
                        var attrValue = cXmlParser.GetStringFromXmlAttribute(xM42, "ApiTokenLifetime", null)?.ToLowerInvariant();
                        switch (attrValue)
                        {
                            case "90 days":
                                ApiLifetime = cDataHistoryConfigM42Wpm.enumApiTokenLifetime.days90;
                                break;
                            case "180 days":
                                ApiLifetime = cDataHistoryConfigM42Wpm.enumApiTokenLifetime.days180;
                                break;
                            case "1 year":
                                ApiLifetime = cDataHistoryConfigM42Wpm.enumApiTokenLifetime.year1;
                                break;
                            case "never":
                                ApiLifetime = cDataHistoryConfigM42Wpm.enumApiTokenLifetime.never;
                                break;
                            default:
                                ApiLifetime = cDataHistoryConfigM42Wpm.enumApiTokenLifetime.days30;
                                break;
                        }

                        CheckHasApiPermission = cXmlParser.GetBoolFromXmlAttribute(xM42, "CheckHasApiPermission");

                        // Called while the parser is still inside Matrix42-WPM, so its own
                        // EnterElement nests below it. It catches its own errors, so a bad ticket
                        // element does not stop IsValid from being set.
                        parseMatrix42Ticket(xM42, Parser);

                        IsValid = true;
                    }
                    catch (System.Exception ex)
                    {
                        cLogManager.LogException(ex);
                    }
                    finally
                    {
                        // Runs on every path after EnterElement, including the early returns for
                        // Server and Credential, which keeps the parser's element path balanced.
                        Parser.LeaveElement("Matrix42-WPM");
                    }
                }
                catch (Exception ex)
                {
                    cLogManager.LogException(ex);
                }
            }
        }

        /// <summary>
        /// Reads the optional Matrix42-Ticket child; when it is absent both obsolete properties
        /// keep their defaults, false and ifRequired.
        /// </summary>
        internal void parseMatrix42Ticket(XmlElement XNode, cXmlParser Parser)
        {
            using (new cCodeBlock())
            {
                try
                {
                    XmlElement xTicket = XNode.SelectSingleNode("Matrix42-Ticket") as XmlElement;
                    if (xTicket == null)
                        return;

                    Parser.EnterElement("Matrix42-Ticket");

                    try
                    {
                        DisableAutomaticTimeTracking = cXmlParser.GetBoolFromXmlAttribute(xTicket, "DisableAutomaticTimeTracking");

                        ShowDocumentCaseDialog = cXmlParser.GetEnumFromAttribute(xTicket, "ShowDocumentCaseDialog", enumShowDocumentCaseDialog.ifRequired);
                    }
                    catch (Exception ex)
                    {
                        cLogManager.LogException(ex);
                    }
                    finally
                    {
                        Parser.LeaveElement("Matrix42-Ticket");
                    }
                }
                catch (Exception ex)
                {
                    cLogManager.LogException(ex);
                }
            }
        }

        /// <summary>
        /// Values are lifetimes in days, used directly by ApiTokenExpiryDays: days90 gives 90 and
        /// year1 gives 360. The value never (-1) is turned into uint.MaxValue there.
        /// </summary>
        public enum enumApiTokenLifetime
        {
            days30 = 30,
            days90 = 90,
            days180 = 180,
            year1 = 360,
            never = -1
        }
    }
}
