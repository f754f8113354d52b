/*
 * Reads the global settings file into a tree of named parameter entries and, through DoXmlUpdates,
 * adds missing default elements to that file's XML. InstantiateProperties hands the root element
 * to LoadParameters, which walks the children. Plain leaf elements become entries keyed by element
 * name, attribute-less elements with element children recurse into a sub-list, and three element
 * names are routed to dedicated readers that turn their children into value lists. Each reader
 * brackets every child with Parser.EnterElement and LeaveElement and reports bad children as
 * warnings on the parser and in the log instead of failing. DoXmlUpdates takes some ticket
 * defaults from the infrastructure configuration handed to the constructor.
 */
using LORDALIX.Configuration;
using LORDALIX.FASD.Base;
using LORDALIX.Logging;
using LORDALIX.XML;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;

namespace LORDALIX.DataHistoryProvider
{
    /// <summary>
    /// Holds the parsed result in Parameters and keeps the infrastructure configuration only to
    /// supply ticket defaults when missing elements are written.
    /// </summary>
    public class cDataHistoryConfigGolabalParameters : cFasdBaseConfig
    {
        /// <summary>
        /// Also embedded in every "Invalid entry" warning, so those messages name the file being
        /// read.
        /// </summary>
        public const string constFileNameF4sdConfig = "F4SD-Global-Configuration.xml";
        private const string constFileNameF4sdSchema = "F4SD-Global-Configuration.xsd";
        private const string constConfigRootElement = "F4SD-Global-Configuration";

        /// <summary>
        /// Stays null until InstantiateProperties succeeds. Items are keyed by element name, so a
        /// repeated element name keeps only the last one read, while nested groups land in
        /// SubItems.
        /// </summary>
        public cConfigHelperParameterList Parameters { get; private set; } = null;

        /// <summary>
        /// May be null; DoXmlUpdates then falls back to the enum's default CompletitionPolicy and
        /// to false for DisableAutomaticTimeTracking.
        /// </summary>
        private cDataHistoryConfigInfrastructure InfrastructureConfig = null;

        /// <summary>
        /// Passes the fixed file, schema and root element names to the base config; the
        /// infrastructure object is only stored here and read later by DoXmlUpdates.
        /// </summary>
        internal cDataHistoryConfigGolabalParameters(cDataHistoryConfigInfrastructure configInfrastructure) : base(constFileNameF4sdConfig, constFileNameF4sdSchema, constConfigRootElement, true)
        {
            InfrastructureConfig = configInfrastructure;
        }

        public override bool InstantiateProperties(XmlElement RootElement, cXmlParser Parser)
        {
            // Begin/end tracing happens only at debug level; m stays null otherwise, and the
            // finally block checks it so an end entry is written only when a begin entry was.
            MethodBase m = null; if (cLogManager.DefaultLogger.IsDebug) { m = MethodInfo.GetCurrentMethod(); cLogManager.LogMethodBegin(m); }

            try
            {
                // LoadParameters catches its own exceptions and returns whatever it collected, so
                // a partly broken file still yields a list here; an exception thrown in this block
                // goes to the catch below, which returns false without setting IsValid.
                Parameters = LoadParameters(RootElement, Parser);
                string json = JsonConvert.SerializeObject(Parameters, Newtonsoft.Json.Formatting.Indented);
                IsValid = true;
                return true;
            }
            catch (Exception exc)
            {
                cLogManager.LogException(exc);
            }
            finally
            {
                if (m != null) cLogManager.LogMethodEnd(m);
            }
            return false;
        }

        /// <summary>
        /// Builds one parameter list from the element children of XRoot and calls itself for nested
        /// groups, so the returned tree mirrors the XML nesting. A failure in one child is logged
        /// and only that child is skipped; the list built so far is returned even if the loop
        /// itself throws.
        /// </summary>
        private cConfigHelperParameterList LoadParameters(System.Xml.XmlElement XRoot, cXmlParser Parser)
        {
            MethodBase m = null; if (cLogManager.DefaultLogger.IsDebug) { m = MethodInfo.GetCurrentMethod(); cLogManager.LogMethodBegin(m); }

            var paramsList = new cConfigHelperParameterList();
            try
            {
                var childNodes = XRoot.ChildNodes;
                foreach (var childNode in childNodes)
                {   // examine only elements
                    if (!(childNode is XmlElement)) continue;
                    XmlElement child = childNode as XmlElement;
                    // Every EnterElement is matched by the LeaveElement in the finally block,
                    // including when a case leaves through continue or a child throws, so the
                    // parser's element path stays balanced.
                    Parser.EnterElement(child.Name);
                    try
                    {
                        string policy = child.GetAttribute("Policy");
                        string value = child.GetAttribute("Value");
                        int childElementCount = 0;
                        // Counts only element children, so whitespace, text or comments inside an
                        // element do not turn a leaf into a group.
                        foreach (XmlNode childNod in child.ChildNodes) if (childNod is XmlElement) childElementCount++;

                        // The named cases are checked at every nesting level because
                        // LoadParameters recurses; OpenActivitiesExternally, for instance, sits
                        // inside TicketConfiguration in the defaults written by DoXmlUpdates and
                        // is still routed to its own reader.
                        switch (child.Name)
                        {
                            case "InformationClassSearchPriority":
                                var entry = this.getInformationClassSearchPriority(child, Parser);
                                // A null result means the reader hit an exception, and the element
                                // is then left out of the list.
                                if (entry != null) paramsList.Items[entry.Name] = entry;
                                continue;

                            case "OpenActivitiesExternally":
                                // Produces two separate items: the element's own Value under the
                                // fixed name OpenActivitiesExternally, and its
                                // OpenActivityOverride children as a list under
                                // OpenActivitiesExternallyOverrides.
                                var openActivitiesEntry = getOpenActivitiesExternallyEntry(child);
                                if (openActivitiesEntry != null) paramsList.Items[openActivitiesEntry.Name] = openActivitiesEntry;
                                var openActivitiesOverrides = this.getOpenActivitiesExternallyOverrides(child, Parser);
                                // The overrides item is stored only when at least one override
                                // passed validation, so an element without valid overrides leaves
                                // no empty list behind.
                                if ((openActivitiesOverrides != null) && (openActivitiesOverrides.ValueList != null) && (openActivitiesOverrides.ValueList.Count > 0)) paramsList.Items[openActivitiesOverrides.Name] = openActivitiesOverrides;
                                continue;

                            case "TicketProcessing":
                                var ticketProcessingEntry = getTicketProcessingEntry(child, Parser);
                                if (ticketProcessingEntry != null) paramsList.Items[ticketProcessingEntry.Name] = ticketProcessingEntry;
                                continue;

                            default:
                                // GetAttribute returns an empty string, not null, for an absent
                                // attribute, so this branch takes every element without element
                                // children. Example: SmallViewAlignment with Policy Default and
                                // Value Right becomes Items["SmallViewAlignment"] with Value Right
                                // and Policy Default.
                                if ((policy != null) && (value != null) && (childElementCount == 0))
                                {   // could be a simple parameter
                                    // A missing or unparsable Policy falls back to Default, and
                                    // the stored Policy is the enum's text form, not the raw
                                    // attribute.
                                    var policyEnum = cXmlParser.GetEnumFromAttribute<enumConfigPolicy>(child, "Policy", enumConfigPolicy.Default);
                                    var nameVal = cXmlParser.GetStringFromXmlAttribute(child, "Value", string.Empty);
                                    paramsList.Items[child.Name] = new cConfigHelperParameterEntry() { Name = child.Name, Value = nameVal, Policy = policyEnum.ToString() };
                                }
                                else if ((string.IsNullOrEmpty(policy)) && (string.IsNullOrEmpty(value)) && (childElementCount > 0))
                                {   //  could be sub-list
                                    // SubItems is created only when needed, so it stays null for a
                                    // list without nested groups.
                                    if (paramsList.SubItems == null) paramsList.SubItems = new Dictionary<string, cConfigHelperParameterList>();
                                    // A group such as TicketConfiguration, with no Policy or Value
                                    // and only element children, becomes its own list keyed by the
                                    // group's name.
                                    paramsList.SubItems[child.Name] = LoadParameters(child, Parser);
                                }
                                else
                                {
                                    // Reached by an element that has element children and also
                                    // carries a Policy or Value attribute; it is reported as a
                                    // warning and skipped.
                                    string msg = $"Invalid entry in {constFileNameF4sdConfig}: " + child.Name;
                                    Parser.AddMessage(child, msg, LogLevels.Warning);
                                    cLogManager.LogEntry(msg, LogLevels.Warning);
                                }
                                break;
                        }
                    }
                    catch (Exception exc) { cLogManager.LogException(exc); }
                    finally { Parser.LeaveElement(child.Name); }
                }
            }
            catch (Exception exc) { cLogManager.LogException(exc); }
            finally { if (m != null) cLogManager.LogMethodEnd(m); }
            return paramsList;
        }

        /// <summary>
        /// Turns the InformationClass children into an ordered, duplicate-free list of information
        /// class names in document order. Example: children with Type User, Computer, User give the
        /// list User, Computer. Other child names and unknown Type values are warned about and
        /// skipped, and the entry is returned even when its list ends up empty.
        /// </summary>
        private cConfigHelperParameterEntry getInformationClassSearchPriority(XmlElement XNode, cXmlParser Parser)
        {
            MethodBase m = null; if (cLogManager.DefaultLogger.IsDebug) { m = MethodInfo.GetCurrentMethod(); cLogManager.LogMethodBegin(m); }
            try
            {
                var childNodes = XNode.ChildNodes;
                var policy = cXmlParser.GetEnumFromAttribute<enumConfigPolicy>(XNode, "Policy", enumConfigPolicy.Default);
                List<string> entries = new List<string>();
                foreach (var childNode in childNodes)
                {   // examine only elements
                    if (!(childNode is XmlElement)) continue;
                    XmlElement child = childNode as XmlElement;
                    Parser.EnterElement(child.Name);
                    try
                    {
                        if (child.Name != "InformationClass")
                        {
                            string msg = $"Invalid entry in {constFileNameF4sdConfig}: " + child.Name + ", should be <InformationClass/>";
                            Parser.AddMessage(child, msg, LogLevels.Warning);
                            cLogManager.LogEntry(msg, LogLevels.Warning);
                            continue;
                        }
                        else
                        {
                            // Unknown doubles as the fallback value, so a missing or unparsable
                            // Type is rejected below, and so is a Type written literally as
                            // Unknown.
                            var entry = cXmlParser.GetEnumFromAttribute<enumFasdInformationClass>(child, "Type", enumFasdInformationClass.Unknown);
                            if (entry == enumFasdInformationClass.Unknown)
                            {
                                // The raw string is read again only so the warning can show what
                                // was written.
                                var strVal = cXmlParser.GetStringFromXmlAttribute(child, "Type", string.Empty);
                                string msg = $"Invalid type attribute value ({strVal}) in entry " + child.Name;
                                Parser.AddMessage(child, msg, LogLevels.Warning);
                                cLogManager.LogEntry(msg, LogLevels.Warning);
                                continue;
                            }

                            string val = entry.ToString();
                            // Duplicates are dropped, so the first occurrence fixes a class's
                            // position in the priority list.
                            if (!entries.Contains(val)) entries.Add(val);
                        }
                    }
                    catch (Exception exc) { cLogManager.LogException(exc); }
                    finally { Parser.LeaveElement(child.Name); }
                }

                return new cConfigHelperParameterEntry() { Name = XNode.Name, ValueList = entries, Policy = policy.ToString() };
            }
            catch (Exception exc) { cLogManager.LogException(exc); }
            finally { if (m != null) cLogManager.LogMethodEnd(m); }
            return null;
        }

        /// <summary>
        /// Reads only direct TicketTypeProcessing children through SelectNodes; other children are
        /// ignored without a warning. Each becomes a Type=Value string, with Ticket and Both used
        /// when an attribute is missing or unparsable, so a child with no attributes gives
        /// Ticket=Both. Duplicate types are all kept.
        /// </summary>
        private static cConfigHelperParameterEntry getTicketProcessingEntry(XmlElement XNode, cXmlParser Parser)
        {
            MethodBase m = null; if (cLogManager.DefaultLogger.IsDebug) { m = MethodInfo.GetCurrentMethod(); cLogManager.LogMethodBegin(m); }
            try
            {
                var childNodes = XNode.SelectNodes("TicketTypeProcessing");
                var policy = cXmlParser.GetEnumFromAttribute<enumConfigPolicy>(XNode, "Policy", enumConfigPolicy.Default);
                enumTicketProcessing defaultVal = cXmlParser.GetEnumFromAttribute<enumTicketProcessing>(XNode, "Value", enumTicketProcessing.Both);

                List<string> entries = new List<string>();
                foreach (var childNode in childNodes)
                {   // examine only elements
                    if (!(childNode is XmlElement)) continue;
                    XmlElement child = childNode as XmlElement;
                    Parser.EnterElement(child.Name);
                    try
                    {
                        var type = cXmlParser.GetEnumFromAttribute<enumTicketType>(child, "Type", enumTicketType.Ticket);
                        var value = cXmlParser.GetEnumFromAttribute<enumTicketProcessing>(child, "Value", enumTicketProcessing.Both);
                        entries.Add(type.ToString() + "=" + value.ToString());
                    }
                    catch (Exception exc) { cLogManager.LogException(exc); }
                    finally { Parser.LeaveElement(child.Name); }
                }

                cConfigHelperParameterEntry retVal = new cConfigHelperParameterEntry() { Name = XNode.Name, ValueList = entries, Policy = policy.ToString() };
                return retVal;
            }
            catch (Exception exc) { cLogManager.LogException(exc); }
            finally { if (m != null) cLogManager.LogMethodEnd(m); }
            return null;
        }

        /// <summary>
        /// Keeps Value as raw text without parsing it as a boolean; a blank or missing Value yields
        /// null, and LoadParameters then stores no OpenActivitiesExternally item, although the
        /// overrides are still read.
        /// </summary>
        private static cConfigHelperParameterEntry getOpenActivitiesExternallyEntry(XmlElement XNode)
        {
            var policy = cXmlParser.GetEnumFromAttribute<enumConfigPolicy>(XNode, "Policy", enumConfigPolicy.Default);
            string value = cXmlParser.GetStringFromXmlAttribute(XNode, "Value", string.Empty);
            if (string.IsNullOrWhiteSpace(value)) return null;
            return new cConfigHelperParameterEntry() { Name = "OpenActivitiesExternally", Value = value, Policy = policy.ToString() };
        }

        /// <summary>
        /// Collects OpenActivityOverride children as ActivityType=true or ActivityType=false
        /// strings. Both attributes are trimmed and required. Example: ActivityType
        /// SPSActivityTypeServiceRequest with Value Yes gives SPSActivityTypeServiceRequest=true,
        /// while a Value of maybe is warned about and dropped. Repeated ActivityType entries are
        /// all kept.
        /// </summary>
        private cConfigHelperParameterEntry getOpenActivitiesExternallyOverrides(XmlElement XNode, cXmlParser Parser)
        {
            MethodBase m = null; if (cLogManager.DefaultLogger.IsDebug) { m = MethodInfo.GetCurrentMethod(); cLogManager.LogMethodBegin(m); }
            try
            {
                var childNodes = XNode.ChildNodes;
                var policy = cXmlParser.GetEnumFromAttribute<enumConfigPolicy>(XNode, "Policy", enumConfigPolicy.Default);

                List<string> entries = new List<string>();
                foreach (var childNode in childNodes)
                {   // examine only elements
                    if (!(childNode is XmlElement)) continue;
                    XmlElement child = childNode as XmlElement;
                    Parser.EnterElement(child.Name);
                    try
                    {
                        if (child.Name != "OpenActivityOverride")
                        {
                            string msg = $"Invalid entry in {constFileNameF4sdConfig}: " + child.Name + ", should be <OpenActivityOverride/>";
                            Parser.AddMessage(child, msg, LogLevels.Warning);
                            cLogManager.LogEntry(msg, LogLevels.Warning);
                            continue;
                        }
                        else
                        {
                            string activityTypeName = cXmlParser.GetStringFromXmlAttribute(child, "ActivityType", string.Empty)?.Trim();
                            if (string.IsNullOrWhiteSpace(activityTypeName))
                            {
                                string msg = "Missing ActivityType attribute value in entry " + child.Name;
                                Parser.AddMessage(child, msg, LogLevels.Warning);
                                cLogManager.LogEntry(msg, LogLevels.Warning);
                                continue;
                            }

                            string valText = cXmlParser.GetStringFromXmlAttribute(child, "Value", string.Empty)?.Trim();
                            if (string.IsNullOrWhiteSpace(valText))
                            {
                                string msg = "Missing Value attribute value in entry " + child.Name + " (" + activityTypeName + ")";
                                Parser.AddMessage(child, msg, LogLevels.Warning);
                                cLogManager.LogEntry(msg, LogLevels.Warning);
                                continue;
                            }

                            // Lower-casing lets TRUE, Yes or No match the cases below, while the
                            // original valText is kept for the warning text.
                            string valTextClean = valText.ToLowerInvariant();
                            bool? valBool = null;
                            switch (valTextClean)
                            {
                                case "true": case "1": case "yes": valBool = true; break;
                                case "false": case "0": case "no": valBool = false; break;
                            }
                            if (!valBool.HasValue)
                            {
                                string msg = "Invalid Value attribute value (" + valText + ") in entry " + child.Name + " (" + activityTypeName + ")";
                                Parser.AddMessage(child, msg, LogLevels.Warning);
                                cLogManager.LogEntry(msg, LogLevels.Warning);
                                continue;
                            }

                            // Whichever spelling was accepted, the stored value is the literal
                            // true or false.
                            entries.Add(activityTypeName + "=" + (valBool.Value ? "true" : "false"));
                        }
                    }
                    catch (Exception exc) { cLogManager.LogException(exc); }
                    finally { Parser.LeaveElement(child.Name); }
                }

                // The name is fixed and is the key LoadParameters stores this item under,
                // independent of the element's own name.
                return new cConfigHelperParameterEntry() { Name = "OpenActivitiesExternallyOverrides", ValueList = entries, Policy = policy.ToString() };
            }
            catch (Exception exc) { cLogManager.LogException(exc); }
            finally { if (m != null) cLogManager.LogMethodEnd(m); }
            return null;
        }

        /// <summary>
        /// Adds default elements missing from the XML and reports whether any call signalled a
        /// change. Because |= on booleans always evaluates its right side, every insertion runs
        /// even after an earlier one returned true. Parents come before the elements that name them
        /// as parent, e.g. TicketConfiguration before NotesMandatory and OpenActivitiesExternally
        /// before its overrides.
        /// </summary>
        public override bool DoXmlUpdates(XmlElement XmlRoot, bool withM42Config = false, bool withIntuneConfig = false, bool withMobileDeviceConfig = false, bool withCitrixConfig = false)
        {
            MethodBase m = null; if (cLogManager.DefaultLogger.IsDebug) { m = MethodInfo.GetCurrentMethod(); cLogManager.LogMethodBegin(m); }
            bool isChanged = false;
            try
            {
                // An empty parent path targets the root element; the InformationClass calls below
                // use an attribute predicate so that each of the four types is checked separately
                // under the same parent.
                isChanged |= DoXmlInsertElement(XmlRoot, "", "ShouldSkipSlimView", "<ShouldSkipSlimView Policy=\"Default\" Value=\"false\" />");
                isChanged |= DoXmlInsertElement(XmlRoot, "", "SmallViewAlignment", "<SmallViewAlignment Policy=\"Default\" Value=\"Right\" />");
                isChanged |= DoXmlInsertElement(XmlRoot, "", "FavouriteBarAlignment", "<FavouriteBarAlignment Policy=\"Default\" Value=\"Right\" />");
                isChanged |= DoXmlInsertElement(XmlRoot, "", "InformationClassSearchPriority", "<InformationClassSearchPriority Policy=\"Default\" />");
                isChanged |= DoXmlInsertElement(XmlRoot, "InformationClassSearchPriority", "InformationClass[@Type='User']", "<InformationClass Type=\"User\" />");
                isChanged |= DoXmlInsertElement(XmlRoot, "InformationClassSearchPriority", "InformationClass[@Type='Computer']", "<InformationClass Type=\"Computer\" />");
                isChanged |= DoXmlInsertElement(XmlRoot, "InformationClassSearchPriority", "InformationClass[@Type='VirtualSession']", "<InformationClass Type=\"VirtualSession\" />");
                isChanged |= DoXmlInsertElement(XmlRoot, "InformationClassSearchPriority", "InformationClass[@Type='Ticket']", "<InformationClass Type=\"Ticket\" />");

                isChanged |= DoXmlInsertElement(XmlRoot, "", "TicketConfiguration", "<TicketConfiguration />");
                isChanged |= DoXmlInsertElement(XmlRoot, "TicketConfiguration", "NotesMandatory", "<NotesMandatory Policy=\"Hidden\" Value=\"false\" />");
                isChanged |= DoXmlInsertElement(XmlRoot, "TicketConfiguration", "ShowOverview", "<ShowOverview Policy=\"Hidden\" Value=\"true\" />");
                isChanged |= DoXmlInsertElement(XmlRoot, "TicketConfiguration", "OpenActivitiesExternally", "<OpenActivitiesExternally Policy=\"Hidden\" Value=\"false\" />");
                isChanged |= DoXmlInsertElement(XmlRoot, "TicketConfiguration/OpenActivitiesExternally", "OpenActivityOverride[@ActivityType='SPSActivityTypeTicket']", "<OpenActivityOverride ActivityType=\"SPSActivityTypeTicket\" Value=\"false\" />");
                isChanged |= DoXmlInsertElement(XmlRoot, "TicketConfiguration/OpenActivitiesExternally", "OpenActivityOverride[@ActivityType='SPSActivityTypeServiceRequest']", "<OpenActivityOverride ActivityType=\"SPSActivityTypeServiceRequest\" Value=\"true\" />");
                // The interpolated constants render as plain numbers, giving Value 10 here and 5
                // for the role polling below.
                isChanged |= DoXmlInsertElement(XmlRoot, "TicketConfiguration", "OverviewPollingPersonal", $"<OverviewPollingPersonal Policy=\"Hidden\" Value=\"{10}\" />");
                isChanged |= DoXmlInsertElement(XmlRoot, "TicketConfiguration", "OverviewPollingRole", $"<OverviewPollingRole Policy=\"Hidden\" Value=\"{5}\" />");

                // Both values fall back when the infrastructure configuration or its M42Wpm
                // section is absent (M42Wpm is only set when that section loaded as valid): to the
                // enum's default value and to false.
                enumShowDocumentCaseDialog val1 = InfrastructureConfig?.M42Wpm?.ShowDocumentCaseDialog ?? default(enumShowDocumentCaseDialog);
                bool val2 = InfrastructureConfig?.M42Wpm?.DisableAutomaticTimeTracking ?? false;
                isChanged |= DoXmlInsertElement(XmlRoot, "TicketConfiguration", "CompletitionPolicy", "<CompletitionPolicy Policy=\"Hidden\" Value=\"" + val1.ToString() + "\" />");
                // Lower-cased so the boolean is written as true or false rather than .NET's True
                // or False.
                isChanged |= DoXmlInsertElement(XmlRoot, "TicketConfiguration", "DisableAutomaticTimeTracking", "<DisableAutomaticTimeTracking Policy=\"Mandatory\" Value=\"" + val2.ToString().ToLowerInvariant() + "\" />");

                if (withIntuneConfig)
                {
                    isChanged |= DoXmlInsertElement(XmlRoot, "", "IntuneConfiguration", "<IntuneConfiguration />");
                    isChanged |= DoXmlInsertElement(XmlRoot, "IntuneConfiguration", "TAPLifeTimeInMinutes", $"<TAPLifeTimeInMinutes Policy=\"Default\" Value=\"{60}\" />");
                    // Interpolating true produces bool.ToString's capitalised True, unlike the
                    // lower-cased value written above.
                    isChanged |= DoXmlInsertElement(XmlRoot, "IntuneConfiguration", "TAPIsUsableOnce", $"<TAPIsUsableOnce Policy=\"Default\" Value=\"{true}\" />");
                }
            }
            catch (Exception exc) { cLogManager.LogException(exc); }
            finally { if (m != null) cLogManager.LogMethodEnd(m); }
            // After an exception, insertions made before it are still reported through isChanged.
            return isChanged;
        }
    }
}
