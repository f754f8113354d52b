/*
 * Builds health card computations and translators from XML configuration elements and evaluates
 * them at run time. Each computation constructor reads its attributes and child elements through
 * cXmlParser, stores value addresses in the inherited Values slots, and sets IsValid only after
 * all parsing succeeds. The matching Compute later receives the resolved values in that slot order
 * and returns text, falling back to a configured default where a lookup fails. Four computations
 * are defined: a case-insensitive switch, an IPv4 subnet lookup, a regular expression filter and a
 * distinguished name part extractor. Two translators collect state-level entries, with
 * multilingual names or icons, each matched by listed values. Exceptions raised in constructors
 * and Compute methods are caught and logged through cLogManager rather than rethrown.
 */
using LORDALIX.XML;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Text.RegularExpressions;
using LORDALIX.Logging;
using LORDALIX.MultiLanguage;

namespace LORDALIX.FASD.Base
{
    #region Health Card computations

    /// <summary>
    /// Computation for switch
    /// </summary>
    public class cHealthCardComputationSwitch : cHealthCardComputationBase
    {
        /// <summary>
        /// Slot 1 holds the default address. Compute reads the resolved default at values[1] and
        /// returns it whenever no case selects another value.
        /// </summary>
        public cValueAddress DefaultValue { get { return Values[1]; } set { Values[1] = value; } }
        /// <summary>
        /// Maps the lowercased inner text of each Computation-Switch-Case element to its ValueId.
        /// Keys are stored lowercased so that Compute can match switch values without regard to
        /// case.
        /// </summary>
        public Dictionary<object, int> SwitchCases { get; set; } = new Dictionary<object, int>();

        /// <summary>
        /// Returns at once if the base constructor already marked the node invalid, then keeps
        /// IsValid false until every part is parsed. Any exception therefore leaves the computation
        /// invalid, for example Dictionary.Add throwing on two cases whose text is equal after
        /// lowercasing. Slot 0 gets the switch source, slot 1 the default, and slot id + 1 each
        /// numbered value source.
        /// </summary>
        public cHealthCardComputationSwitch(XmlElement XNode, cXmlParser Parser) : base(XNode, Parser)
        {
            if (!IsValid) return;
            IsValid = false;
            try
            {
                // Parse Values[O]: SwitchValue or ArrayEntry
                string valTable = cXmlParser.GetStringFromXmlAttribute(XNode, "SwitchTable");
                string valColumn = cXmlParser.GetStringFromXmlAttribute(XNode, "SwitchColumn");
                // Slot 0 holds the value tested against the cases. Nothing here checks that
                // SwitchTable or SwitchColumn are present.
                Values[0] = new cValueAddress() { ValueTable = valTable, ValueColumn = valColumn };

                // Parse Values[1]: Default Value
                string defTable = cXmlParser.GetStringFromXmlAttribute(XNode, "DefaultTable");
                string defColumn = cXmlParser.GetStringFromXmlAttribute(XNode, "DefaultColumn");
                DefaultValue = new cValueAddress() { ValueTable = defTable, ValueColumn = defColumn };

                // Parse additional Values: Value 1 - Value 7
                XmlNodeList valuesXMLList = XNode.SelectNodes("Computation-Switch-Value");
                if (valuesXMLList?.Count > 0)
                {
                    Parser.EnterElement("Computation-Switch-Value");
                    foreach (XmlElement vXNode in valuesXMLList)
                    {
                        if (vXNode == null) continue;
                        string t = cXmlParser.GetStringFromXmlAttribute(vXNode, "ValueTable");
                        string c = cXmlParser.GetStringFromXmlAttribute(vXNode, "ValueColumn");
                        int id = cXmlParser.GetIntegerFromXmlAttribute(vXNode, "id", int.MinValue);
                        // A value element that lacks its table, column or id is skipped without a
                        // message and without advancing the parser.
                        if (t == null || c == null || id == int.MinValue) continue;
                        if (id > 8) Parser.AddMessage(vXNode, "Id of <" + "Computation-Switch-Value" + "> is to large. Please try with id between 1 and 8.", Logging.LogLevels.Warning);
                        else if(id == 0) Parser.AddMessage(vXNode, "Id of <" + "Computation-Switch-Value" + "> can not be 0. Please try with id between 1 and 7.", Logging.LogLevels.Warning);
                        else
                        {
                            // The offset of one puts value id n after the switch and default
                            // slots: id 1 goes to Values[2] and id 3 to Values[4]. Compute mirrors
                            // this, since ValueId n reads values[n + 1].
                            Values[id + 1] = new cValueAddress() { ValueTable = t, ValueColumn = c };
                            // The parser advances only for accepted value elements; rejected ones
                            // just add a warning.
                            Parser.SelectElementNext();
                        }
                    }
                    Parser.LeaveElement("Computation-Switch-Value");
                }

                // Create Dictionary for Switch-Values
                // Example: Entry Value1 => 1; Entry Value2 => 2;
                XmlNodeList switchCasesXMLList = XNode.SelectNodes("Computation-Switch-Case");
                if (switchCasesXMLList?.Count > 0)
                {
                    Parser.EnterElement("Computation-Switch-Case");
                    foreach (XmlElement sXNode in switchCasesXMLList)
                    {
                        if (sXNode == null) continue;
                        string caseStr = cXmlParser.GetInnerTextFromXmlElement(sXNode);
                        int value = cXmlParser.GetIntegerFromXmlAttribute(sXNode, "ValueId", int.MinValue);
                        // If strings are not empty add values to the dictionary
                        if (caseStr == null || value == int.MinValue) continue;
                        // Example: a case element with ValueId 2 and inner text Yes adds the key
                        // "yes" mapped to 2.
                        SwitchCases.Add(caseStr.ToLowerInvariant(), value);
                        Parser.SelectElementNext();
                    }
                    Parser.LeaveElement("Computation-Switch-Case");
                }
                IsValid = true;
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex);
            }
        }

        /// <summary>
        /// Expects the resolved values in slot order: values[0] is the switch value, values[1] the
        /// default, and values[2] onward the numbered value sources. Returns the default text when
        /// there are fewer than three values, when the switch value is empty or has no case, or
        /// when the chosen entry is out of range or null. Exceptions are logged and yield null.
        /// </summary>
        public override Object Compute(Object[] values)
        {
            try
            {
                string ret = "";
                // case: Value == empty; default value is used
                if(values.Length > 1) ret = values[1]?.ToString();
                // With only the switch and default present there are no candidate values, so the
                // default, possibly null, is returned.
                if (values.Length < 3) return ret;

                // first value: switch Value
                object switchValue = values[0];
                // all other values: array
                object[] valueArray = values.Skip(2).ToArray();

                // Use switch-cases with their value index to get the correct value and return it
                if (!string.IsNullOrEmpty(switchValue?.ToString()?.ToLowerInvariant()) 
                        && SwitchCases.TryGetValue(switchValue?.ToString()?.ToLowerInvariant(), out int id))
                {
                    // Substract one from the id, because the config file will start at 1 not 0
                    int idCorrectionFactor = id - 1;
                    // valueArray could have less entries than switch-cases
                    //  and we should *not* crash then. Therefore we have to do a check first!
                    if (idCorrectionFactor < valueArray.Count() && valueArray[idCorrectionFactor] != null)
                        ret = valueArray[idCorrectionFactor].ToString();
                }
                // Trace: cases {"yes" => 2} and values ["YES", "n/a", "a", "b"]. "YES" lowercases
                // to "yes", id 2 becomes index 1 of ["a", "b"], and "b" is returned. A switch
                // value "no" has no case and returns "n/a".
                return ret;
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex);
            }
            return null;
        }
    }

    /// <summary>
    /// Computation for subnet
    /// </summary>
    public class cHealthCardComputationSubnet : cHealthCardComputationBase
    {
        /// <summary>
        /// Returned by Compute when the input is missing or when no subnet entry contains the
        /// address.
        /// </summary>
        public string Default { get; set; }
        /// <summary>
        /// Entries are tested in configuration order and the first one containing the address wins,
        /// so overlapping ranges resolve to the earlier entry.
        /// </summary>
        public List<cHealthCardComputationSubnetEntry> SubnetEntries { get; set; } = new List<cHealthCardComputationSubnetEntry>();

        /// <summary>
        /// Requires ValueTable and ValueColumn; without them an error is reported and the
        /// computation stays invalid. Each Computation-Subnet-Entry is parsed into an entry and
        /// only valid entries are kept. The parser advances for every non-null element, whether
        /// kept or not.
        /// </summary>
        public cHealthCardComputationSubnet(XmlElement XNode, cXmlParser Parser) : base(XNode, Parser)
        {
            if (!IsValid) return;
            if (XNode == null) return;
            IsValid = false;
            try
            {
                // Value Table, Column
                string table = cXmlParser.GetStringFromXmlAttribute(XNode, "ValueTable");
                string column = cXmlParser.GetStringFromXmlAttribute(XNode, "ValueColumn");
                if (string.IsNullOrWhiteSpace(table) || string.IsNullOrWhiteSpace(column))
                {
                    Parser.AddInvalidAttribute(XNode, null, "ValueTable' or 'ValueColumn", LogLevels.Error);
                    return;
                }
                Values[0] = new cValueAddress() { ValueTable = table, ValueColumn = column };

                Default = cXmlParser.GetStringFromXmlAttribute(XNode, "Default");

                // Parse Subnet-Entries
                XmlNodeList XmlSubnetsList = XNode.SelectNodes("Computation-Subnet-Entry");
                if (XmlSubnetsList?.Count > 0)
                {
                    Parser.EnterElement("Computation-Subnet-Entry");
                    foreach (XmlElement sXNode in XmlSubnetsList)
                    {
                        if (sXNode == null) continue;
                        cHealthCardComputationSubnetEntry sEntry = new cHealthCardComputationSubnetEntry(sXNode);
                        if(sEntry.IsValid) SubnetEntries.Add(sEntry);
                        Parser.SelectElementNext();
                    }
                    Parser.LeaveElement("Computation-Subnet-Entry");
                }
                IsValid = true;
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex);
            }
        }

        public static uint GetSubnetBytesFromString(string subnetString)
        {
            uint subnet = 0;
            // If the string contains no '.' return 0
            try {
                string[] sub = subnetString.Split('.');
                if (sub.Length != 4) return subnet;
                foreach (string octet in sub)
                {
                    subnet <<= 8;
                    // only subnet between 0 and 255 are allowed, return 0 if the octet is greater
                    if (!byte.TryParse(octet, out byte result)) return 0;
                    subnet += result;
                }
            } catch(Exception ex)
            {
                cLogManager.LogException(ex);
            }
            return subnet;
        }

        /// <summary>
        /// Expects exactly one value, the address; any other count returns Default. An entry
        /// without configured SubnetBits is matched as an inclusive range from Subnet to
        /// UpperSubnet. Otherwise it is matched as a block of 2^(32 - SubnetBits) addresses
        /// starting at Subnet. The Value of the first matching entry is returned, and exceptions
        /// yield null.
        /// </summary>
        public override object Compute(object[] values)
        {
            try
            {
                // Set default value
                string ret = Default;
                if (values.Length != 1) return ret;
                // If the value is empty, return the default value
                string ipAsString = cF4SDHealthCardRawData.GetString(values[0]);
                // If the raw value gives no string, Default is returned without checking any
                // entry.
                if (ipAsString == null) return ret;
                // Convert the value to uint
                uint ipAsUint = GetSubnetBytesFromString(ipAsString);

                // An address that fails to parse is compared as 0, so it can only fall into ranges
                // that start at 0.0.0.0.
                foreach (cHealthCardComputationSubnetEntry se in SubnetEntries)
                {
                    // If the subnet bits are unset, check just for lowest and highest subnet
                    if (se.SubnetBits == int.MinValue)
                    {
                        // Both bounds are inclusive here, unlike the block case below. UpperSubnet
                        // stays 0 when the entry had no UpperSubnet attribute.
                        if (se.Subnet <= ipAsUint && ipAsUint <= se.UpperSubnet)
                        {
                            ret = se.Value;
                            break;
                        }
                    }
                    else
                    {
                        // Else calculate the new-exclusive subnet ranges
                        // Number of bits, that are usable for the ip = 32 bit - subnet-bits
                        int bits = 32 - se.SubnetBits;
                        double exclusiveUpperSubnet = Math.Pow(2, bits);
                        double exclusiveSubnet = se.Subnet + exclusiveUpperSubnet;
                        if (se.Subnet <= ipAsUint && ipAsUint < exclusiveSubnet)
                        {
                            ret = se.Value;
                            break;
                        }
                    }
                }
                return ret;
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex);
            }
            return null;
        }

        /// <summary>
        /// Represents one range from a Computation-Subnet-Entry element. Its addresses are parsed
        /// with GetSubnetBytesFromString. The entry becomes valid whenever the attributes are read
        /// without an exception, even if an address parses to 0.
        /// </summary>
        public class cHealthCardComputationSubnetEntry : IConfigNodeValidation
        {
            public bool IsValid { get; private set; } = false;
            public uint Subnet { get; set; }
            public uint UpperSubnet { get; set; }
            /// <summary>
            /// Holds int.MinValue when the SubnetBits attribute is absent, which Compute treats as
            /// range mode using UpperSubnet.
            /// </summary>
            public int SubnetBits { get; set; }
            /// <summary>
            /// Text that Compute returns when this entry contains the address.
            /// </summary>
            public string Value { get; set; }
            public cHealthCardComputationSubnetEntry(XmlElement XNode)
            {
                if (XNode == null) return;
                IsValid = false;
                try
                {
                    SubnetBits = cXmlParser.GetIntegerFromXmlAttribute(XNode, "SubnetBits", int.MinValue);
                    Value = cXmlParser.GetStringFromXmlAttribute(XNode, "Value");
                    string sub = cXmlParser.GetStringFromXmlAttribute(XNode, "Subnet");
                    Subnet = cHealthCardComputationSubnet.GetSubnetBytesFromString(sub);
                    // UpperSubnet only needed if SubnetBits is unset
                    string upperSub = cXmlParser.GetStringFromXmlAttribute(XNode, "UpperSubnet");
                    if (upperSub != null)
                        UpperSubnet = cHealthCardComputationSubnet.GetSubnetBytesFromString(upperSub);
                    IsValid = true;
                }
                catch (Exception ex)
                {
                    cLogManager.LogException(ex);
                }
            }
        }
    }
    /// <summary>
    /// Computation for regex filters
    /// </summary>
    public class cHealthCardComputationRegEx : cHealthCardComputationBase
    {
        /// <summary>
        /// Selects the group returned when no Replacement is set. -1, the default for a missing
        /// attribute, returns the whole match, and 0 also gives the whole match.
        /// </summary>
        public int MatchingGroupIndex { get; set; }
        public string RegExFilter { get; internal set; } = null;
        /// <summary>
        /// When non-empty, Compute runs Regex.Replace with it instead of extracting a match.
        /// </summary>
        public string Replacement { get; internal set; } = null;
        /// <summary>
        /// When set, surrounding whitespace is trimmed from the result after the regex step.
        /// </summary>
        public bool AutoTrim { get; internal set; } = false;

        /// <summary>
        /// Requires ValueTable, ValueColumn and a non-blank RegExFilter; a missing one is reported
        /// as an error and leaves IsValid false. The pattern is not compiled here, so a malformed
        /// pattern only shows up as a logged exception in Compute.
        /// </summary>
        public cHealthCardComputationRegEx(XmlElement XNode, cXmlParser Parser)
            : base(XNode, Parser)
        {
            IsValid = false;
            try
            {
                // Value Table, Column
                string table = cXmlParser.GetStringFromXmlAttribute(XNode, "ValueTable");
                string column = cXmlParser.GetStringFromXmlAttribute(XNode, "ValueColumn");
                if (string.IsNullOrWhiteSpace(table) || string.IsNullOrWhiteSpace(column))
                {
                    Parser.AddInvalidAttribute(XNode, null, "ValueTable' or 'ValueColumn", LogLevels.Error);
                    return;
                }
                Values[0] = new cValueAddress() { ValueTable = table, ValueColumn = column };

                RegExFilter = cXmlParser.GetStringFromXmlAttribute(XNode, "RegExFilter");
                if (string.IsNullOrWhiteSpace(RegExFilter))
                {
                    Parser.AddInvalidAttribute(XNode, null, "RegExFilter", LogLevels.Error);
                    return;
                }
                MatchingGroupIndex = cXmlParser.GetIntegerFromXmlAttribute(XNode, "MatchingGroupIndex", -1);
                Replacement = cXmlParser.GetStringFromXmlAttribute(XNode, "Replacement");

                AutoTrim = cXmlParser.GetBoolFromXmlAttribute(XNode, "AutoTrim");

                IsValid = true;
            }
            catch (Exception ex)
            {
                IsValid = false;
                cLogManager.LogException(ex);
            }
        }
        /// <summary>
        /// Takes the single resolved value as text. A wrong count or a null value returns null, and
        /// empty text comes back unchanged. With Replacement set, every match is replaced;
        /// otherwise the first match is kept, narrowed to MatchingGroupIndex when that group
        /// exists. A regex exception is logged and leaves the text as it was before that step.
        /// </summary>
        public override Object Compute(Object[] Values)
        {
            try
            {
                if (Values.Length != 1) return null;
                if (Values[0] == null) return null;

                string value = Values[0].ToString();

                if (string.IsNullOrEmpty(value)) return value;

                if (!string.IsNullOrEmpty(RegExFilter))
                {
                    if (!string.IsNullOrEmpty(Replacement)) { 

                        try
                        {
                            value = Regex.Replace(value, RegExFilter, Replacement, RegexOptions.CultureInvariant);
                        }
                        catch (Exception ex)
                        {
                            cLogManager.LogException(ex);
                        }
                    }
                    else {
                        try
                        {
                            Match m = Regex.Match(value, RegExFilter, RegexOptions.CultureInvariant);
                            // A failed match has an empty Value, so input that does not match the
                            // filter becomes an empty string.
                            value = m.Value;
                            // try to find value in matching group index
                            if (MatchingGroupIndex > -1 && MatchingGroupIndex < m.Groups.Count)
                            {
                                try
                                {
                                    // Example: filter (\d+)-(\d+) on "id 12-34" with
                                    // MatchingGroupIndex 2 gives "34". Index -1 or 0 gives
                                    // "12-34", and index 3 is out of range, so it also leaves
                                    // "12-34".
                                    value = m.Groups[MatchingGroupIndex].Value;
                                }
                                catch {
                                    // matching group probably doesn't exist - DO NOT REPORT THIS!
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            cLogManager.LogException(ex);
                        }
                    }
                }
                if (AutoTrim) value = value.Trim();
                return value;
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex);
                return null;
            }
        }
    }

    /// <summary>
    /// Computation for getting a specific Type from Distinguished Name
    /// </summary>
    public class cHealthCardGetFilterDistinguishedName : cHealthCardComputationBase
    {
        /// <summary>
        /// Attribute type such as CN or OU, compared without regard to case with the two-letter
        /// type read from each part.
        /// </summary>
        public string Type { get; set; }
        /// <summary>
        /// Reverses the matching parts so that IndexOfType counts from the last part of the name
        /// instead of the first.
        /// </summary>
        public bool FromBottom { get; set; }
        /// <summary>
        /// Zero-based position among the parts of Type. -1, the default, or any out-of-range value
        /// makes Compute return the input unchanged.
        /// </summary>
        public int IndexOfType { get; set; }
        /// <summary>
        /// Requires ValueTable, ValueColumn and a non-blank Type; otherwise an error is reported
        /// and the computation stays invalid.
        /// </summary>
        public cHealthCardGetFilterDistinguishedName(XmlElement XNode, cXmlParser Parser) : base(XNode, Parser)
        {
            IsValid = false;
            try
            {
                // Value Table, Column
                string table = cXmlParser.GetStringFromXmlAttribute(XNode, "ValueTable");
                string column = cXmlParser.GetStringFromXmlAttribute(XNode, "ValueColumn");
                if (string.IsNullOrWhiteSpace(table) || string.IsNullOrWhiteSpace(column))
                {
                    Parser.AddInvalidAttribute(XNode, null, "ValueTable' or 'ValueColumn", LogLevels.Error);
                    return;
                }
                Values[0] = new cValueAddress() { ValueTable = table, ValueColumn = column };
                Type = cXmlParser.GetStringFromXmlAttribute(XNode, "Type");
                if (string.IsNullOrWhiteSpace(Type))
                {
                    Parser.AddInvalidAttribute(XNode, null, "Type", LogLevels.Error);
                    return;
                }
                FromBottom = cXmlParser.GetBoolFromXmlAttribute(XNode, "FromBottom");
                IndexOfType = cXmlParser.GetIntegerFromXmlAttribute(XNode, "IndexOfType", -1);
                IsValid = true;
            }
            catch (Exception ex)
            {
                IsValid = false;
                cLogManager.LogException(ex);
            }
        }
        /// <summary>
        /// Cuts the first TYPE=value part off the front of inputString and returns (type, value),
        /// or null when no '=' is found after index 0. The type is the two characters before the
        /// '='. The value runs to the next ',' not preceded by a backslash, or to the end, and has
        /// every backslash removed. Example: "CN=Doe\, John,OU=X" yields ("CN", "Doe, John") and
        /// leaves "OU=X". If parsing hits an invalid index, the exception is logged and null is
        /// returned, which ends the caller's loop.
        /// </summary>
        private (string, string)? GetFirstTrimmedTypeOfString(ref string inputString)
        {
            try
            {
                (string, string)? returnTuple = null;
                // search for '='
                int firstIndexOf = inputString.IndexOf('=');
                if (firstIndexOf > 0)
                {
                    // make sure, that the found character isn't escaped with '\'
                    while (inputString[firstIndexOf - 1] == '\\')
                    {
                        firstIndexOf = inputString.IndexOf('=', firstIndexOf + 1);
                    }
                    // type -> CN, OU, ..., Type has always a max length of two characters (currently)
                    // maby change later but currently the find-method for substr will search
                    // for a perfect match at the index firstIndex-2
                    string type = inputString.Substring(firstIndexOf - 2, 2);
                    // data between = & ,
                    int endOfName = -1;
                    bool escapedEndOfName;
                    do
                    {
                        endOfName = inputString.IndexOf(',', endOfName + 1);
                        // make sure, that the found character isn't escaped with '\'
                        escapedEndOfName = endOfName > 0 && inputString[endOfName - 1] == '\\';
                    } while (escapedEndOfName);
                    // if no ',' is found, set to last index+1
                    if (endOfName < 0) endOfName = inputString.Length;
                    // Example: in "CN=User,OU=Unit" the '=' is at 2 and the ',' at 7, so the
                    // length is 7 - 2 - 1 = 4 and the value is "User". The removal below then
                    // covers type, '=', value and ',' (4 + 4 = 8 characters). For the last part it
                    // is capped at the remaining length: "OU=Unit" has 7 characters left, so all 7
                    // go.
                    int valueLength = endOfName - firstIndexOf - 1;

                    string value = inputString.Substring(firstIndexOf + 1, valueLength);
                    // remove escape characters
                    value = value.Replace("\\", string.Empty);
                    // remove first found type and "
                    // PotentialPerformanceLag
                    inputString = inputString.Remove(firstIndexOf - 2, Math.Min(valueLength + 2 + 2, inputString.Length - firstIndexOf + 2));
                    
                    returnTuple = (type, value);
                }
                return returnTuple;
            } catch(Exception ex)
            {
                cLogManager.LogException(ex);
                return null;
            }

        }
        /// <summary>
        /// Calls GetFirstTrimmedTypeOfString repeatedly on a shrinking copy of the name until it
        /// returns null, collecting the parts in their original order. Example:
        /// "CN=User,OU=Unit,DC=Domain" gives (CN, User), (OU, Unit), (DC, Domain). Parts collected
        /// before an error are still returned.
        /// </summary>
        private List<(string, string)> GetTrimmedTypeCollection(string distinguishedName)
        {
            List<(string, string)> DNParts = new List<(string, string)>();
            try
            {
                (string, string)? types = null;
                // DN = DistinguishedName -> example: CN=User,OU=Unit,OU=Customer,DC=Domain,DC=Word
                do
                {
                    // types.item1 = CN, types.item2 = User
                    types = GetFirstTrimmedTypeOfString(ref distinguishedName);
                    if (types != null)
                        DNParts.Add(((string, string)) types);
                } while (types != null);
            } catch(Exception ex)
            {
                cLogManager.LogException(ex);
            }
            return DNParts;
        }

        /// <summary>
        /// Splits the single input into parts, keeps those whose type equals Type without regard to
        /// case, optionally reverses them, and returns the value at IndexOfType. Example: for
        /// "CN=User,OU=Unit,OU=Customer,DC=Domain" with Type OU, index 0 gives "Unit", or
        /// "Customer" when FromBottom is set. With no matching part the input is returned
        /// unchanged. A wrong count or a null input returns null, and exceptions also yield null.
        /// </summary>
        public override object Compute(object[] Values){
            try
            {
                if (Values.Length != 1) return null;
                if (Values[0] == null) return null;

                string value = Values[0].ToString();

                if (string.IsNullOrEmpty(value)) return value;

                List<(string, string)> distinguishedNameParts = GetTrimmedTypeCollection(value);
                // find name by Type, if more than one return list
                List<(string, string)> subPartsType = distinguishedNameParts.FindAll(x => x.Item1.ToLowerInvariant().Equals(Type.ToLowerInvariant()));

                if (FromBottom) subPartsType.Reverse();

                if (IndexOfType >= 0 && IndexOfType < subPartsType.Count)
                    value = subPartsType[IndexOfType].Item2 ?? value;
                return value;
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex);
                return null;
            }
        }
    }

    #endregion

    /// <summary>
    /// Health Card translator
    /// </summary>
    public class cHealthCardTranslator : ITranslatorObject, IConfigNodeValidation
    {
        /// <summary>
        /// Required; an empty name reports an error and leaves the translator invalid.
        /// </summary>
        public string Name { get; set; }
        public bool IsValid { get; private set; } = false;
        /// <summary>
        /// Optional; stays null when the element has no DefaultTranslation child.
        /// </summary>
        public cEntry DefaultTranslation { get; set; }
        /// <summary>
        /// Every Translation child is added, including entries whose own IsValid is false.
        /// </summary>
        public List<cEntry> Translations { get; set; } = new List<cEntry>();
        /// <summary>
        /// Creates an unnamed translator with IsValid false, without parsing any XML.
        /// </summary>
        internal cHealthCardTranslator() { }

        /// <summary>
        /// Reads Name, the optional DefaultTranslation and each Translation as a cEntry, with the
        /// parser entered into each child element while it is read. Having no translations only
        /// adds an info message; the translator is still marked valid.
        /// </summary>
        public cHealthCardTranslator(XmlElement XNode, cXmlParser Parser)
        {
            IsValid = false;
            try
            {
                Name = cXmlParser.GetStringFromXmlAttribute(XNode, "Name");
                if (string.IsNullOrEmpty(Name)) { Parser.AddInvalidName(XNode, LogLevels.Error); return; }

                if (XNode.SelectSingleNode("DefaultTranslation") is XmlElement deftranslationXNode)
                {
                    Parser.EnterElement("DefaultTranslation");
                    DefaultTranslation = new cEntry(deftranslationXNode, Parser);
                    Parser.LeaveElement("DefaultTranslation");
                }

                XmlNodeList XmlTranslations = XNode.SelectNodes("Translation");
                if ((XmlTranslations != null) && (XmlTranslations.Count > 0))
                {
                    Parser.EnterElement("Translation");
                    foreach (Object oTranslation in XmlTranslations)
                    {
                        if (!(oTranslation is XmlElement translationXNode)) continue;
                        cEntry translation = new cEntry(translationXNode, Parser);
                        Translations.Add(translation);
                        Parser.SelectElementNext();
                    }
                    Parser.LeaveElement("Translation");
                }

                if (Translations?.Count <= 0) Parser.AddMessage(XNode, "<" + XNode.Name + "> contains no valid <Translation> elements.", LogLevels.Info);

                IsValid = true;
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex);
            }
        }

        /// <summary>
        /// One translation case: a state level, a multilingual name read from the Name attributes,
        /// and the list of raw values it applies to.
        /// </summary>
        public class cEntry : IConfigNodeValidation
        {
            /// <summary>
            /// enumHealthCardStateLevel.None is passed as the fallback when StateLevel is read.
            /// </summary>
            public enumHealthCardStateLevel StateLevel { get; set; }
            public cMultiLanguageDictionary Translation { get; set; } = new cMultiLanguageDictionary();
            /// <summary>
            /// Inner texts of the Value children, in document order.
            /// </summary>
            public List<string> Values { get; set; } = new List<string>();
            /// <summary>
            /// True when at least one Value child exists, or when the element is a
            /// DefaultTranslation, which needs no values. Otherwise an error is reported.
            /// </summary>
            public bool IsValid { get; private set; } = false;

            /// <summary>
            /// Creates an empty, invalid entry without parsing any XML.
            /// </summary>
            internal cEntry() { }

            public cEntry(XmlElement XNode, cXmlParser Parser)
            {
                IsValid = false;
                if (XNode == null) return;
                try
                {
                    Translation.LoadFromXmlAttributeList(XNode, "Name");
                    StateLevel = cXmlParser.GetEnumFromAttribute<enumHealthCardStateLevel>(XNode, "StateLevel", enumHealthCardStateLevel.None);

                    XmlNodeList XmlValues = XNode.SelectNodes("Value");
                    if ((XmlValues != null) && (XmlValues.Count > 0))
                    {
                        Parser.EnterElement("Value");
                        foreach (object oValue in XmlValues)
                        {
                            if (!(oValue is XmlElement valueXNode)) continue;
                            Values.Add(cXmlParser.GetInnerTextFromXmlElement(valueXNode));
                            Parser.SelectElementNext();
                        }
                        Parser.LeaveElement("Value");
                        IsValid = true;
                    }
                    else if(XNode.Name == "DefaultTranslation") // Default Translation can only have one Name and not a name list
                        IsValid = true;
                    else
                        Parser.AddMessage(XNode, "<" + XNode.Name + "> contains no valid <Value> elements.", LogLevels.Error);

                }
                catch (Exception ex)
                {
                    cLogManager.LogException(ex);
                }

            }
        }
    }

    /// <summary>
    /// Maps values to icons for a health card. Each entry pairs a state level, an icon and
    /// multilingual descriptions with the values it applies to, and a default entry is required.
    /// </summary>
    public class cHealthCardIconTranslator : ITranslatorObject, IConfigNodeValidation
    {
        public string Name { get; set; }
        /// <summary>
        /// Set true only once Name and DefaultIconTranslation have been read.
        /// </summary>
        public bool IsValid { get; set; } = false;
        /// <summary>
        /// Required; a missing DefaultIconTranslation reports an error and leaves the translator
        /// invalid. The parsed entry is kept even if its own IsValid is false.
        /// </summary>
        public cIconEntry DefaultIconTranslation { get; set; }
        /// <summary>
        /// Only entries that parsed as valid are added. An invalid or throwing IconTranslation is
        /// dropped without invalidating the translator.
        /// </summary>
        public List<cIconEntry> IconTranslations { get; set; } = new List<cIconEntry>();

        public cHealthCardIconTranslator(XmlElement XNode, cXmlParser Parser)
        {
            try
            {
                IsValid = false;
                if (XNode == null) return;

                Name = cXmlParser.GetStringFromXmlAttribute(XNode, "Name");
                if (string.IsNullOrEmpty(Name)) { Parser.AddInvalidAttribute(XNode, null, "Name", LogLevels.Error); return; }

                if (XNode.SelectSingleNode("DefaultIconTranslation") is XmlElement defaulticontranslationXNode)
                {
                    Parser.EnterElement("DefaultIconTranslation");
                    DefaultIconTranslation = new cIconEntry(defaulticontranslationXNode, Parser);
                    Parser.LeaveElement("DefaultIconTranslation");
                }
                else { 
                    Parser.AddMessage(XNode, XNode.Name + " doesn't contain a valid <DefaultIconTranslation> element.", LogLevels.Error);
                    return;
                }
                

                XmlNodeList XmlIconTranslations = XNode.SelectNodes("IconTranslation");
                if ((XmlIconTranslations?.Count > 0))
                {
                    Parser.EnterElement("IconTranslation");
                    foreach (XmlElement iconTranslationXNode in XmlIconTranslations)
                    {
                        try
                        {
                            cIconEntry iconTranslation = new cIconEntry(iconTranslationXNode, Parser);
                            if (iconTranslation.IsValid)
                                IconTranslations.Add(iconTranslation);
                        }
                        catch(Exception ex)
                        {
                            cLogManager.LogException(ex);
                        } finally
                        {
                            // Advancing in finally keeps the parser's position in step with the
                            // element list, even when an entry throws.
                            Parser.SelectElementNext();
                        }
                    }
                    Parser.LeaveElement("IconTranslation");
                }
                IsValid = true;
            }
            catch(Exception ex)
            {
                cLogManager.LogException(ex);
            }
        }

        /// <summary>
        /// One icon case. It needs an Icon child; otherwise an error is reported and IsValid stays
        /// false. Descriptions, StateLevel and the value list are read after the icon.
        /// </summary>
        public class cIconEntry : IConfigNodeValidation
        {

            public enumHealthCardStateLevel StateLevel { get; set; }
            public cFasdIcon Icon { get; set; }
            public bool IsValid { get; set; } = false;
            /// <summary>
            /// Non-empty inner texts of the Value children, stored as strings in document order;
            /// empty ones are skipped.
            /// </summary>
            public List<object> Values { get; set; } = new List<object>();
            public cMultiLanguageDictionary Descriptions { get; set; } = new cMultiLanguageDictionary();

            public cIconEntry(XmlElement XNode, cXmlParser Parser)
            {
                try
                {
                    IsValid = false;
                    if (XNode == null) return;
                    if (XNode.SelectSingleNode("Icon") is XmlElement iconXNode)
                    {
                        Icon = new cFasdIcon(iconXNode, Parser, cFasdIcon.IsIconValidValidation);
                    }
                    else { 
                        Parser.AddMessage(XNode, "The IconTranslation doesn't contain a valid <Icon> element.", LogLevels.Error);
                        return;
                    }

                    Descriptions.LoadFromXmlElementList(XNode, "Description", false, true);

                    StateLevel = cXmlParser.GetEnumFromAttribute<enumHealthCardStateLevel>(XNode, "StateLevel", enumHealthCardStateLevel.None);
                    XmlNodeList XmlValues = XNode.SelectNodes("Value");
                    foreach (XmlElement valueXNode in XmlValues)
                    {
                        if (string.IsNullOrEmpty(valueXNode.InnerText)) continue;
                        Values.Add(valueXNode.InnerText);
                    }

                    IsValid = true;
                }
                catch(Exception ex)
                {
                    cLogManager.LogException(ex);
                }
            }
        }
    }
}
