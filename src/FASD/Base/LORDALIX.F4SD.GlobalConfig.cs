/*
 * Turns the children of a configuration XML element into a tree of parameter lists. A child with
 * non-blank Policy and Value attributes and no child elements becomes a simple entry. A child with
 * neither attribute but with child elements is parsed recursively into a nested list.
 * InformationClassSearchPriority and OpenActivitiesExternally get their own parsers that read
 * their child elements into value lists. Every child element is wrapped in
 * EnterElement/LeaveElement on the optional parser, so warnings sent through AddWarning are tied
 * to the current element, and all warnings are also written to the log.
 */
namespace LORDALIX.FASD.Base
{
    using LORDALIX.Configuration;
    using LORDALIX.Logging;
    using LORDALIX.XML;
    using System;
    using System.Collections.Generic;
    using System.Xml;

    public static class cF4sdGlobalConfigParameterParser 
    {
        /// <summary>
        /// A null root gives an empty list, not null, so callers can read Items directly. The
        /// parser is optional; without it, warnings reach only the log.
        /// </summary>
        public static cConfigHelperParameterList Parse(XmlElement rootElement, cXmlParser parser = null)
        {
            if (rootElement == null) return new cConfigHelperParameterList();
            else return ParseInternal(rootElement, parser);
        }

        /// <summary>
        /// Entries are keyed by element name in Items, so a later sibling with the same name
        /// replaces an earlier one. SubItems stays null until the first complex child is found.
        /// </summary>
        private static cConfigHelperParameterList ParseInternal(XmlElement rootElement, cXmlParser parser)
        {
            cConfigHelperParameterList configParameters = new cConfigHelperParameterList();
            foreach (XmlNode childNode in rootElement.ChildNodes)
            {
                XmlElement childElement = childNode as XmlElement;
                // Comment, text and whitespace nodes are skipped and never reach the Enter/Leave
                // calls.
                if (childElement == null) continue;

                // EnterElement comes before the try and LeaveElement sits in finally, so the
                // parser's element path stays balanced through every continue and every exception.
                if (parser != null) parser.EnterElement(childElement.Name);
                try
                {
                    if (string.Equals(childElement.Name, "InformationClassSearchPriority", StringComparison.OrdinalIgnoreCase))
                    {
                        cConfigHelperParameterEntry parameter = ParseInformationClassSearchPriority(childElement, parser);
                        if (parameter != null) configParameters.Items[parameter.Name] = parameter;
                        continue;
                    }
                    // The name is matched ignoring case, but both resulting entries use fixed
                    // names, so the stored keys do not depend on how the element is cased.
                    if (string.Equals(childElement.Name, "OpenActivitiesExternally", StringComparison.OrdinalIgnoreCase))
                    {
                        cConfigHelperParameterEntry parameter = ParseOpenActivitiesExternallyEntry(childElement);
                        if (parameter != null) configParameters.Items[parameter.Name] = parameter;
                        // Both parsers read the same element. The main entry is stored only when
                        // Value is non-blank, and the overrides only when at least one valid
                        // override was found, so either can exist without the other.
                        cConfigHelperParameterEntry overrides = ParseOpenActivitiesExternallyOverrides(childElement, parser);
                        if (overrides != null && overrides.ValueList != null && overrides.ValueList.Count > 0) configParameters.Items[overrides.Name] = overrides;
                        continue;
                    }

                    string policyRaw = cXmlParser.GetStringFromXmlAttribute(childElement, "Policy", null);
                    string valueRaw = cXmlParser.GetStringFromXmlAttribute(childElement, "Value", null);
                    bool hasChildElements = HasChildElements(childElement);

                    // Simple entry
                    if (!string.IsNullOrWhiteSpace(policyRaw) && !string.IsNullOrWhiteSpace(valueRaw) && !hasChildElements)
                    {
                        // For example, <X Policy="Default" Value="5"/> becomes Items["X"] with
                        // those two strings unchanged.
                        configParameters.Items[childElement.Name] = new cConfigHelperParameterEntry()
                        {
                            Name = childElement.Name,
                            Policy = policyRaw,
                            Value = valueRaw
                        };
                        continue;
                    }

                    // Complex enty
                    if (string.IsNullOrWhiteSpace(policyRaw) && string.IsNullOrWhiteSpace(valueRaw) && hasChildElements)
                    {
                        // Reached only when neither attribute is set and children exist. Any mix,
                        // such as Policy with children, only one of the two attributes, or text
                        // content without attributes, falls through to the warning below and is
                        // dropped.
                        if (configParameters.SubItems == null) configParameters.SubItems = new Dictionary<string, cConfigHelperParameterList>();
                        configParameters.SubItems[childElement.Name] = ParseInternal(childElement, parser);
                        continue;
                    }

                    // Every other entries are ignored
                    AddWarning(parser, childElement, "Invalid entry in F4SD-Global-Configuration.xml: " + childElement.Name);
                }
                catch (Exception ex)
                {
                    // An exception for one child is logged and the loop moves on to the next
                    // sibling after finally runs.
                    cLogManager.LogException(ex, LogLevels.Error);
                }
                finally
                {
                    if (parser != null) parser.LeaveElement(childElement.Name);
                }
            }
            return configParameters;
        }


        /// <summary>
        /// Collects the Type attributes of &lt;InformationClass&gt; children in document order and
        /// drops exact repeats; List.Contains compares case-sensitively, so "A" and "a" are both
        /// kept. Policy defaults to the name of enumConfigPolicy.Default. An entry is returned even
        /// when no valid child exists, so the caller stores an empty ValueList.
        /// </summary>
        private static cConfigHelperParameterEntry ParseInformationClassSearchPriority(XmlElement node, cXmlParser parser)
        {
            string policy = cXmlParser.GetStringFromXmlAttribute(node, "Policy", enumConfigPolicy.Default.ToString());
            List<string> valueList = new List<string>();

            foreach (XmlNode valueNode in node.ChildNodes)
            {
                XmlElement valueElement = valueNode as XmlElement;
                if (valueElement == null) continue;

                if (parser != null) parser.EnterElement(valueElement.Name);
                try
                {
                    // Only Information Class is allowed
                    if (!string.Equals(valueElement.Name, "InformationClass", StringComparison.OrdinalIgnoreCase))
                    {
                        // Unexpected child names are warned about and skipped; they do not stop
                        // the remaining children from being read.
                        AddWarning(parser, valueElement, "Invalid entry in F4SD-Global-Configuration.xml: " + valueElement.Name + ", should be <InformationClass/>");
                        continue;
                    }

                    // Type attribute is mandatory
                    string valueRaw = cXmlParser.GetStringFromXmlAttribute(valueElement, "Type", null);
                    if (string.IsNullOrWhiteSpace(valueRaw))
                    {
                        AddWarning(parser, valueElement, "Missing Type attribute value in entry " + valueElement.Name);
                        continue;
                    }

                    // Add
                    if (!valueList.Contains(valueRaw)) valueList.Add(valueRaw);
                }
                catch (Exception ex)
                {
                    cLogManager.LogException(ex, LogLevels.Error);
                }
                finally
                {
                    if (parser != null) parser.LeaveElement(valueElement.Name);
                }
            }

            return new cConfigHelperParameterEntry()
            {
                Name = node.Name,
                Policy = policy,
                ValueList = valueList
            };
        }

        /// <summary>
        /// Returns null when Value is blank, so the caller stores no main entry. Unlike the
        /// override values, this Value is kept as written, without trimming or normalizing.
        /// </summary>
        private static cConfigHelperParameterEntry ParseOpenActivitiesExternallyEntry(XmlElement node)
        {
            string policy = cXmlParser.GetStringFromXmlAttribute(node, "Policy", enumConfigPolicy.Default.ToString());
            string value = cXmlParser.GetStringFromXmlAttribute(node, "Value", null);
            if (string.IsNullOrWhiteSpace(value)) return null;
            return new cConfigHelperParameterEntry()
            {
                Name = "OpenActivitiesExternally",
                Policy = policy,
                Value = value
            };
        }

        /// <summary>
        /// Builds "ActivityType=true" or "ActivityType=false" strings; the Policy is read from the
        /// parent element, as for the main entry. Repeated activity types are not merged and stay
        /// in document order.
        /// </summary>
        private static cConfigHelperParameterEntry ParseOpenActivitiesExternallyOverrides(XmlElement node, cXmlParser parser)
        {
            string policy = cXmlParser.GetStringFromXmlAttribute(node, "Policy", enumConfigPolicy.Default.ToString());
            List<string> valueList = new List<string>();

            foreach (XmlNode overrideNode in node.ChildNodes)
            {
                XmlElement overrideElement = overrideNode as XmlElement;
                if (overrideElement == null) continue;

                if (parser != null) parser.EnterElement(overrideElement.Name);
                try
                {
                    if (!string.Equals(overrideElement.Name, "OpenActivityOverride", StringComparison.OrdinalIgnoreCase))
                    {
                        AddWarning(parser, overrideElement, "Invalid entry in F4SD-Global-Configuration.xml: " + overrideElement.Name + ", should be <OpenActivityOverride/>");
                        continue;
                    }

                    string activityType = cXmlParser.GetStringFromXmlAttribute(overrideElement, "ActivityType", null);
                    string overrideValueRaw = cXmlParser.GetStringFromXmlAttribute(overrideElement, "Value", null);
                    if (string.IsNullOrWhiteSpace(activityType) || string.IsNullOrWhiteSpace(overrideValueRaw))
                    {
                        AddWarning(parser, overrideElement, "Missing ActivityType or Value attribute value in entry " + overrideElement.Name);
                        continue;
                    }

                    // Accepted spellings are true, false, 1, 0, yes and no, in any case and with
                    // surrounding whitespace. For example, ActivityType=" Call " with Value=" Yes
                    // " becomes "yes", then "true", and is stored as "Call=true"; a value such as
                    // "on" is warned about and skipped.
                    string normalizedValue = overrideValueRaw.Trim().ToLowerInvariant();
                    if (normalizedValue == "1" || normalizedValue == "yes") normalizedValue = "true";
                    else if (normalizedValue == "0" || normalizedValue == "no") normalizedValue = "false";
                    if (normalizedValue != "true" && normalizedValue != "false")
                    {
                        AddWarning(parser, overrideElement, "Invalid Value attribute value (" + overrideValueRaw + ") in entry " + overrideElement.Name + " (" + activityType + ")");
                        continue;
                    }

                    valueList.Add(activityType.Trim() + "=" + normalizedValue);
                }
                catch (Exception ex)
                {
                    cLogManager.LogException(ex, LogLevels.Error);
                }
                finally
                {
                    if (parser != null) parser.LeaveElement(overrideElement.Name);
                }
            }

            return new cConfigHelperParameterEntry()
            {
                Name = "OpenActivitiesExternallyOverrides",
                Policy = policy,
                ValueList = valueList
            };
        }

        /// <summary>
        /// Returns true at the first child element. Text or comment content does not count, so
        /// &lt;X&gt;text&lt;/X&gt; without attributes is treated as an invalid entry.
        /// </summary>
        private static bool HasChildElements(XmlElement element)
        {
            foreach (XmlNode node in element.ChildNodes)
            {
                if (node as XmlElement != null) return true;
            }
            return false;
        }

        /// <summary>
        /// Sends the warning with the node's position to the parser when one is given, and always
        /// writes it to the log.
        /// </summary>
        private static void AddWarning(cXmlParser parser, XmlElement node, string message)
        {
            if (parser != null) parser.AddMessage(node, message, Logging.LogLevels.Warning);
            cLogManager.LogEntry(message, LogLevels.Warning);
        }
   }
}
