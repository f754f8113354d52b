/*
 * Builds health card parameter and computation definitions from XML configuration elements and
 * evaluates computations over arrays of raw values. Each constructor reads attributes through
 * cXmlParser, reports a missing required attribute to the parser, logs any exception, and leaves
 * IsValid false unless every required attribute was found. Every computation subclass first runs
 * the base constructor, which reads the name and ten table/column address pairs, and most
 * subclasses then recheck validity with their own attributes. GetComputationByNodeName picks the
 * subclass from the element tag, and Compute turns the values passed to it into a result, or null
 * when inputs are missing or unusable.
 */
using LORDALIX.Logging;
using LORDALIX.MultiLanguage;
using LORDALIX.XML;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;

namespace LORDALIX.FASD.Base
{
    /// <summary>
    /// Describes one named parameter whose value lives in a table column. The constructor is the
    /// only place that sets IsValid, so a definition that fails any check stays unusable.
    /// </summary>
    public class cHealthCardNamedParameter : IConfigNodeNamed, IConfigNodeValidation
    {
        /// <summary>
        /// Becomes true only after ParameterName, ValueTable and ValueColumn have all been found;
        /// any early return or caught exception leaves it false.
        /// </summary>
        public bool IsValid { get; private set; } = false;

        /// <summary>
        /// Holds the localized names read from the Name attribute list; the plain Name property is
        /// filled from its "EN" entry.
        /// </summary>
        public cMultiLanguageDictionary Names { get; set; } = new cMultiLanguageDictionary();
        public cMultiLanguageDictionary Descriptions { get; set; } = new cMultiLanguageDictionary();

        /// <summary>
        /// Required identifier of the parameter; when it is empty the constructor reports an error
        /// and stops before Display, UnitFormat or DatabaseInfo are read.
        /// </summary>
        public string ParameterName { get; set; }

        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Defaults to RawValueType.String when the Display attribute is absent.
        /// </summary>
        public RawValueType Display { get; set; }

        public string UnitFormat { get; set; }

        /// <summary>
        /// Stays null unless both ValueTable and ValueColumn are non-empty, so a half-specified
        /// address never produces an object.
        /// </summary>
        public cValueAddress DatabaseInfo { get; set; }
        public cHealthCardNamedParameter(XmlElement XNode, cXmlParser Parser)
        {
            IsValid = false;
            if (XNode == null) return;
            try
            {
                Names.LoadFromXmlAttributeList(XNode, "Name");
                // Name and Description stay null when no "EN" entry exists, and the error report
                // for a missing ParameterName then passes that null name.
                if (Names.ContainsKey("EN")) Name = Names["EN"];

                Descriptions.LoadFromXmlAttributeList(XNode, "Description");
                if (Descriptions.ContainsKey("EN")) Description = Descriptions["EN"];

                ParameterName = cXmlParser.GetStringFromXmlAttribute(XNode, "ParameterName", null);
                if (string.IsNullOrEmpty(ParameterName))
                {
                    Parser.AddInvalidAttribute(XNode, Name, "ParameterName", LogLevels.Error);
                    return;
                }

                Display = cXmlParser.GetEnumFromAttribute<RawValueType>(XNode, "Display", RawValueType.String);
                UnitFormat = cXmlParser.GetStringFromXmlAttribute(XNode, "UnitFormat", null);

                string valueTable = cXmlParser.GetStringFromXmlAttribute(XNode, "ValueTable", null);
                string valueColumn = cXmlParser.GetStringFromXmlAttribute(XNode, "ValueColumn", null);
                // DatabaseInfo is built before the separate checks below, so the error for a
                // missing table or column is reported only after the address has been left null.
                if (!string.IsNullOrEmpty( valueTable) && !string.IsNullOrEmpty(valueColumn)) DatabaseInfo = new cValueAddress() { ValueTable = valueTable, ValueColumn = valueColumn };

                // A missing table is reported first; if both table and column are missing, only
                // the table error is recorded because of the early return.
                if (string.IsNullOrEmpty(valueTable))
                {
                    Parser.AddInvalidAttribute(XNode, ParameterName, "ValueTable", LogLevels.Error);
                    return;
                }
                if (string.IsNullOrEmpty(valueColumn))
                {
                    Parser.AddInvalidAttribute(XNode, ParameterName, "ValueColumn", LogLevels.Error);
                    return; 
                }

                IsValid = true;
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex, LogLevels.Error);
            }
        }
    }

    /// <summary>
    /// Common base of all computations: it holds the name, description and ten value addresses, and
    /// subclasses supply Compute and any extra validation.
    /// </summary>
    public abstract class cHealthCardComputationBase : IConfigNodeValidation
    {
        /// <summary>
        /// Receives the raw values for one evaluation and returns the result, or null when it
        /// cannot be computed.
        /// </summary>
        public abstract object Compute(object[] values);

        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Always has ten slots once the constructor gets past the name check; slots whose
        /// attributes are absent hold addresses with null table and column.
        /// </summary>
        public cValueAddress[] Values { get; set; }
        public bool IsValid { get; set; } = false;

        public cHealthCardComputationBase(XmlElement XNode, cXmlParser Parser)
        {
            MethodBase method = null;
            // The method is captured only when debug logging is on, so the finally block logs the
            // method end only when a begin entry was written.
            if (cLogManager.DefaultLogger.IsDebug) { method = MethodInfo.GetCurrentMethod(); cLogManager.LogMethodBegin(method); }
            IsValid = false;
            if (XNode == null) return;
            try
            {
                Name = cXmlParser.GetStringFromXmlAttribute(XNode, "Name");
                // An empty or missing Name marks the node invalid and stops before Values is
                // created, leaving Values null for such instances.
                if (string.IsNullOrEmpty(Name))
                {
                    Parser.AddInvalidName(XNode, LogLevels.Error);
                    return;
                }

                // Attributes ValueTable0/ValueColumn0 through ValueTable9/ValueColumn9 fill slots
                // 0 to 9 in order; a subclass may later overwrite individual slots, as Percent
                // does with slots 0 and 1.
                Values = new cValueAddress[10];
                Values[0] = new cValueAddress() { ValueTable = cXmlParser.GetStringFromXmlAttribute(XNode, "ValueTable0", null), ValueColumn = cXmlParser.GetStringFromXmlAttribute(XNode, "ValueColumn0", null) };
                Values[1] = new cValueAddress() { ValueTable = cXmlParser.GetStringFromXmlAttribute(XNode, "ValueTable1", null), ValueColumn = cXmlParser.GetStringFromXmlAttribute(XNode, "ValueColumn1", null) };
                Values[2] = new cValueAddress() { ValueTable = cXmlParser.GetStringFromXmlAttribute(XNode, "ValueTable2", null), ValueColumn = cXmlParser.GetStringFromXmlAttribute(XNode, "ValueColumn2", null) };
                Values[3] = new cValueAddress() { ValueTable = cXmlParser.GetStringFromXmlAttribute(XNode, "ValueTable3", null), ValueColumn = cXmlParser.GetStringFromXmlAttribute(XNode, "ValueColumn3", null) };
                Values[4] = new cValueAddress() { ValueTable = cXmlParser.GetStringFromXmlAttribute(XNode, "ValueTable4", null), ValueColumn = cXmlParser.GetStringFromXmlAttribute(XNode, "ValueColumn4", null) };
                Values[5] = new cValueAddress() { ValueTable = cXmlParser.GetStringFromXmlAttribute(XNode, "ValueTable5", null), ValueColumn = cXmlParser.GetStringFromXmlAttribute(XNode, "ValueColumn5", null) };
                Values[6] = new cValueAddress() { ValueTable = cXmlParser.GetStringFromXmlAttribute(XNode, "ValueTable6", null), ValueColumn = cXmlParser.GetStringFromXmlAttribute(XNode, "ValueColumn6", null) };
                Values[7] = new cValueAddress() { ValueTable = cXmlParser.GetStringFromXmlAttribute(XNode, "ValueTable7", null), ValueColumn = cXmlParser.GetStringFromXmlAttribute(XNode, "ValueColumn7", null) };
                Values[8] = new cValueAddress() { ValueTable = cXmlParser.GetStringFromXmlAttribute(XNode, "ValueTable8", null), ValueColumn = cXmlParser.GetStringFromXmlAttribute(XNode, "ValueColumn8", null) };
                Values[9] = new cValueAddress() { ValueTable = cXmlParser.GetStringFromXmlAttribute(XNode, "ValueTable9", null), ValueColumn = cXmlParser.GetStringFromXmlAttribute(XNode, "ValueColumn9", null) };
                // The base sets IsValid true without requiring any address, so subclasses that
                // need addresses must check for them themselves.
                IsValid = true;
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex, LogLevels.Error);
            }
            finally
            {
                if (method != null) cLogManager.LogMethodEnd(method);
            }
        }
        /// <summary>
        ///  An extensied cHealthCardComputationBase object for the computation with the respecting node-name
        /// </summary>
        /// <param name="XNode"> Comsuper configuration XML node</param>
        /// <param name="Parser"> Comsuper configuration XML parser</param>
        /// <param name="NodeName"> The XMl-tag of the node</param>
        /// <returns></returns>
        internal static cHealthCardComputationBase GetComputationByNodeName(XmlElement XNode, cXmlParser Parser, string NodeName)
        {
            cHealthCardComputationBase returnValue = null;
            try
            {
                switch (NodeName)
                {
                    case "Computation-Constant": returnValue = new cHealthCardComputationConstant(XNode, Parser); break;
                    case "Computation-Format": returnValue = new cHealthCardComputationFormat(XNode, Parser); break;
                    case "Computation-Percent": returnValue = new cHealthCardComputationPercent(XNode, Parser); break;
                    case "Computation-LinearAddition": returnValue = new cHealthCardComputationLinearAddition(XNode, Parser); break;
                    case "Computation-VersionFormat": returnValue = new cHealthCardComputationVersionFormat(XNode, Parser); break;
                    case "Computation-Switch": returnValue = new cHealthCardComputationSwitch(XNode, Parser); break;
                    case "Computation-Enumeration": returnValue = new cHealthCardComputationEnumeration(XNode, Parser); break;
                    case "Computation-Subnet": returnValue = new cHealthCardComputationSubnet(XNode, Parser); break;
                    case "Computation-FilterDistinguishedName": returnValue = new cHealthCardGetFilterDistinguishedName(XNode, Parser); break;
                    case "Computation-RegEx": returnValue = new cHealthCardComputationRegEx(XNode, Parser); break;
                    case "Computation-DiffDateTime": returnValue = new cHealthCardComputationDiffDateTime(XNode, Parser); break;
                }
            }
            catch (Exception ex) { cLogManager.LogException(ex, LogLevels.Error); }
            return returnValue;
        }
    }

    /// <summary>
    /// Returns a fixed, possibly localized text that does not depend on the input values.
    /// </summary>
    public class cHealthCardComputationConstant : cHealthCardComputationBase
    {
        public string Constant { get; set; }

        public cMultiLanguageDictionary Constants { get; set; } = new cMultiLanguageDictionary();
        public cHealthCardComputationConstant(XmlElement XNode, cXmlParser Parser) : base(XNode, Parser)
        {
            // Skips its own checks when the base already failed, then resets IsValid so that only
            // a fully successful read below sets it again.
            if (!IsValid) return;
            IsValid = false;
            try
            {
                Constants.LoadFromXmlAttributeList(XNode, "Value");
                // The single Value attribute must be non-empty for the node to be valid, even
                // though Compute reads from the Constants dictionary.
                Constant = cXmlParser.GetStringFromXmlAttribute(XNode, "Value", null);
                if (string.IsNullOrEmpty(Constant))
                {
                    Parser.AddInvalidAttribute(XNode, null, "Value", LogLevels.Error);
                    return;
                }

                IsValid = true;
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex, LogLevels.Error);
            }
        }
        /// <summary>
        /// Ignores the values argument entirely and returns whatever Constants.GetValue yields for
        /// a null key with an empty fallback.
        /// </summary>
        public override object Compute(object[] values)
        {
            return Constants.GetValue(null, "");
        }
    }
    /// <summary>
    /// Formats up to ten values into a composite format string, each first converted according to
    /// its own display type.
    /// </summary>
    public class cHealthCardComputationFormat : cHealthCardComputationBase
    {
        public string Format { get; set; }
        public bool RemoveDuplicateWords { get; set; }
        public bool HideIfThereIsNullValue { get; set; }
        /// <summary>
        /// DisplayTypes[i] applies to values[i]; each slot defaults to RawValueType.String when its
        /// DisplayN attribute is absent.
        /// </summary>
        public RawValueType[] DisplayTypes { get; set; }

        public cHealthCardComputationFormat(XmlElement XNode, cXmlParser Parser) : base(XNode, Parser)
        {
            MethodBase method = null;
            // Unlike the other subclasses, this constructor logs its own method begin and end in
            // addition to the base constructor's.
            if (cLogManager.DefaultLogger.IsDebug) { method = MethodInfo.GetCurrentMethod(); cLogManager.LogMethodBegin(method); }
            if (!IsValid) return;
            IsValid = false;
            try
            {
                Format = cXmlParser.GetStringFromXmlAttribute(XNode, "Format", null);
                if (string.IsNullOrEmpty(Format))
                {
                    Parser.AddInvalidAttribute(XNode, null, "Format", LogLevels.Error);
                    return;
                }
                RemoveDuplicateWords = cXmlParser.GetBoolFromXmlAttribute(XNode, "RemoveDuplicateWords");
                HideIfThereIsNullValue = cXmlParser.GetBoolFromXmlAttribute(XNode, "HideIfThereIsNullValue");
                DisplayTypes = new RawValueType[10];
                DisplayTypes[0] = cXmlParser.GetEnumFromAttribute<RawValueType>(XNode, "Display0", RawValueType.String);
                DisplayTypes[1] = cXmlParser.GetEnumFromAttribute<RawValueType>(XNode, "Display1", RawValueType.String);
                DisplayTypes[2] = cXmlParser.GetEnumFromAttribute<RawValueType>(XNode, "Display2", RawValueType.String);
                DisplayTypes[3] = cXmlParser.GetEnumFromAttribute<RawValueType>(XNode, "Display3", RawValueType.String);
                DisplayTypes[4] = cXmlParser.GetEnumFromAttribute<RawValueType>(XNode, "Display4", RawValueType.String);
                DisplayTypes[5] = cXmlParser.GetEnumFromAttribute<RawValueType>(XNode, "Display5", RawValueType.String);
                DisplayTypes[6] = cXmlParser.GetEnumFromAttribute<RawValueType>(XNode, "Display6", RawValueType.String);
                DisplayTypes[7] = cXmlParser.GetEnumFromAttribute<RawValueType>(XNode, "Display7", RawValueType.String);
                DisplayTypes[8] = cXmlParser.GetEnumFromAttribute<RawValueType>(XNode, "Display8", RawValueType.String);
                DisplayTypes[9] = cXmlParser.GetEnumFromAttribute<RawValueType>(XNode, "Display9", RawValueType.String);
                IsValid = true;
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex, LogLevels.Error);
            }
            finally
            {
                if (method != null) cLogManager.LogMethodEnd(method);
            }
        }

        /// <summary>
        /// Writes the converted display values back into the caller's array, so the array passed in
        /// is changed by this call.
        /// </summary>
        public override object Compute(object[] values)
        {
            string returnValue = "";
            try
            {
                // More than ten values make DisplayTypes[i] throw; the outer catch logs it and the
                // empty string is returned.
                for (int i = 0; i < values.Length; i++)
                {
                    if (values[i] != null)
                        values[i] = cHealthCardStateBase.GetDisplayValue(values[i], DisplayTypes[i]);
                }
                try
                {
                    // With HideIfThereIsNullValue set, a single null among the values makes the
                    // whole result null instead of formatting a gap; otherwise string.Format
                    // renders a null as empty text.
                    if (values.Any(value => value == null) && HideIfThereIsNullValue)
                        return null;
                    // A format that refers to an index beyond the supplied values throws a
                    // FormatException, which the inner catch swallows, so the result stays the
                    // empty string.
                    returnValue = string.Format(Format, values);
                    if (RemoveDuplicateWords)
                    {
                        // Splitting on single spaces keeps the first occurrence of each word,
                        // compared case-insensitively; for example "Windows 10 windows Pro"
                        // becomes "Windows 10 Pro " with a trailing space, because every kept word
                        // is followed by one.
                        var wordArr = returnValue.Split(' ');
                        returnValue = "";
                        List<string> wordList = new List<string>();
                        foreach (var word in wordArr)
                        {
                            if (wordList.Any(wordContent => string.Equals(wordContent, word, StringComparison.InvariantCultureIgnoreCase)))
                                continue;
                            wordList.Add(word);
                            returnValue += word + " ";
                        }
                    }
                }
                catch { }
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex, LogLevels.Error);
            }
            return returnValue;
        }
    }
    /// <summary>
    /// Divides one value by another; the result is the plain ratio and is not multiplied by 100.
    /// </summary>
    public class cHealthCardComputationPercent : cHealthCardComputationBase
    {
        /// <summary>
        /// Dividend and Divisor are views on slots 0 and 1 of Values, which the constructor
        /// overwrites from the dedicated attributes.
        /// </summary>
        public cValueAddress Dividend { get { return this.Values[0]; } }
        public cValueAddress Divisor { get { return this.Values[1]; } }

        public cHealthCardComputationPercent(XmlElement XNode, cXmlParser Parser) : base(XNode, Parser)
        {
            if (!IsValid) return;
            IsValid = false;
            try
            {
                string dividendTable = cXmlParser.GetStringFromXmlAttribute(XNode, "DividendValueTable", null);
                string dividendColumn = cXmlParser.GetStringFromXmlAttribute(XNode, "DividendValueColumn", null);
                // Both the dividend table and column must be present; otherwise a message naming
                // the element is recorded and the node stays invalid.
                if (string.IsNullOrEmpty(dividendTable) || string.IsNullOrEmpty(dividendColumn))
                {
                    Parser.AddMessage(XNode, $"<{XNode.Name}> has no valid dividend attributes.", LogLevels.Error);
                    return;
                }

                this.Values[0] = new cValueAddress() { ValueTable = dividendTable, ValueColumn = dividendColumn };

                string divisorTable = cXmlParser.GetStringFromXmlAttribute(XNode, "DivisorValueTable", null);
                string divisorColumn = cXmlParser.GetStringFromXmlAttribute(XNode, "DivisorValueColumn", null);
                if (string.IsNullOrEmpty(divisorTable) || string.IsNullOrEmpty(divisorColumn))
                {
                    Parser.AddMessage(XNode, $"<{XNode.Name}> has no valid divisor attributes.", LogLevels.Error);
                    return;
                }

                this.Values[1] = new cValueAddress() { ValueTable = divisorTable, ValueColumn = divisorColumn };

                this.IsValid = true;

            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex, LogLevels.Error);
            }
        }

        /// <summary>
        /// Needs exactly two values, dividend first; for example 25 and 200 give 0.125, while any
        /// other count, an unreadable number or a zero divisor gives null.
        /// </summary>
        public override object Compute(object[] values)
        {
            try
            {
                if (values.Length != 2)
                    return null;

                var dividend = cF4SDHealthCardRawData.GetDouble(values[0]);
                var divisor = cF4SDHealthCardRawData.GetDouble(values[1]);

                // The zero check on the divisor means a zero divisor returns null rather than
                // infinity or NaN.
                if (dividend != null && divisor != null && divisor != 0)
                    return (dividend / divisor);
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex, LogLevels.Error);
            }

            return null;
        }
    }

    /// <summary>
    /// Computation for linear equation of the form y = a * x + b * n + c
    /// </summary>
    public class cHealthCardComputationLinearAddition : cHealthCardComputationBase
    {
        public double a;
        public double b;
        public double c;

        /// <summary>
        /// When set, both x and n must be present; when clear, a missing term is simply dropped
        /// from the sum.
        /// </summary>
        public bool valuesRequired = false;

        /// <summary>
        /// Does not touch IsValid, so validity is whatever the base constructor decided from the
        /// Name attribute.
        /// </summary>
        public cHealthCardComputationLinearAddition(XmlElement XNode, cXmlParser Parser) : base(XNode, Parser)
        {
            try
            {
                this.a = cXmlParser.GetDoubleFromXmlAttribute(XNode, "a", 1);
                this.b = cXmlParser.GetDoubleFromXmlAttribute(XNode, "b", 1);
                this.c = cXmlParser.GetDoubleFromXmlAttribute(XNode, "c", 0);
                this.valuesRequired = cXmlParser.GetBoolFromXmlAttribute(XNode, "ValuesRequired");
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex, LogLevels.Error);
            }
        }

        /// <summary>
        /// x comes from values[0] and n from values[1]; for example with a=2, b=3, c=1, x=4 and n
        /// missing, the result is 2*4+1 = 9 when ValuesRequired is false and null when it is true.
        /// </summary>
        public override object Compute(object[] values)
        {
            var x = values.Length > 0 ? cF4SDHealthCardRawData.GetDouble(values[0]) : null;
            var n = values.Length > 1 ? cF4SDHealthCardRawData.GetDouble(values[1]) : null;

            // With neither value readable the result is null even if c is non-zero.
            if (x == null && n == null)
                return null;

            if (valuesRequired && (x == null || n == null))
                return null;

            if (x == null && !valuesRequired)
                return (b * n) + c;
            else if (n == null && !valuesRequired)
                return (a * x) + c;
            else
                return (a * x) + (b * n) + c;
        }
    }

    /// <summary>
    /// Computation for diff DateTime 
    /// </summary>
    public class cHealthCardComputationDiffDateTime : cHealthCardComputationBase
    {
        public DateTime? start;
        public DateTime end;
        public double? result;

        public cHealthCardComputationDiffDateTime(XmlElement XNode, cXmlParser Parser) : base(XNode, Parser)
        {
        }

        /// <summary>
        /// Returns the whole milliseconds from the first value to the second; for example 10:00:00
        /// to 10:01:30.5 gives 90500, and an end before the start gives a negative number.
        /// </summary>
        public override object Compute(object[] values)
        {
            if (values == null || values.Length < 0)
                return null;
            // The start must be present and parse as a date and time with DateTime.TryParse, which
            // uses the current culture; otherwise the result is null.
            if (values.Length == 0 || values[0] == null || !DateTime.TryParse(values[0].ToString(), out DateTime start))
                return null;
            // A missing or unparsable end value falls back to the current local time, so the
            // result then grows with each call.
            var end = (values.Length > 1 && values[1] != null && DateTime.TryParse(values[1].ToString(), out DateTime temp)) ? temp : DateTime.Now;
            // The cast to long drops any fractional millisecond.
            return (long)(end - start).TotalMilliseconds;
        }
    }

    /// <summary>
    /// Renders a version value through a format string whose placeholders 0 to 3 receive Major,
    /// Minor, Build and Revision.
    /// </summary>
    public class cHealthCardComputationVersionFormat : cHealthCardComputationBase
    {
        public string Format { get; set; }

        public cHealthCardComputationVersionFormat(XmlElement XNode, cXmlParser Parser) : base(XNode, Parser)
        {
            // Format is not checked here, and IsValid is left as the base set it; a missing Format
            // makes string.Format throw in Compute, which is logged and yields null.
            this.Format = cXmlParser.GetStringFromXmlAttribute(XNode, "Format", null);
        }

        /// <summary>
        /// Needs exactly one value; for example Format "{0}.{1}" and version 10.0.19045.1 give
        /// "10.0", while System.Version reports -1 for an undefined build or revision.
        /// </summary>
        public override object Compute(object[] values)
        {
            try
            {
                if (values.Length != 1)
                    return null;
                Version version = cF4SDHealthCardRawData.GetVersion(values[0]);
                if (version == null) return null;
                return string.Format(this.Format, version.Major, version.Minor, version.Build, version.Revision);
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex, LogLevels.Error);
            }
            return null;
        }
    }

    /// <summary>
    /// Database value formatting according to text/string enumeration entries
    /// </summary>
    public class cHealthCardComputationEnumeration : cHealthCardComputationBase
    {
        public string Default { get; set; }
        public bool IsCaseSensetive { get; set; }
        public Dictionary<string, string> EnumerationEntries { get; set; } = new Dictionary<string, string>();

        public cHealthCardComputationEnumeration(XmlElement XNode, cXmlParser Parser) : base(XNode, Parser)
        {
            try
            {
                if (!this.IsValid)
                    return;
                this.IsValid = false;
                string valueTable = cXmlParser.GetStringFromXmlAttribute(XNode, "ValueTable", null);
                string valueColumn = cXmlParser.GetStringFromXmlAttribute(XNode, "ValueColumn", null);
                // Unlike the base slots, this table/column pair is required and is stored in slot
                // 0, replacing whatever ValueTable0/ValueColumn0 supplied.
                if (String.IsNullOrWhiteSpace(valueTable)  || String.IsNullOrWhiteSpace(valueColumn))
                {
                    Parser.AddInvalidAttribute(XNode, null, "ValueTable' or 'ValueColumn", LogLevels.Error);
                    return;
                }
                this.Values[0] = new cValueAddress() { ValueTable = valueTable, ValueColumn = valueColumn };

                Default = cXmlParser.GetStringFromXmlAttribute(XNode, "Default", null);
                IsCaseSensetive = cXmlParser.GetBoolFromXmlAttribute(XNode, "IsCaseSensetive");
                // Each child entry pairs its Value attribute, used as the key, with its inner
                // text, used as the output; having no entries is still valid, and then every
                // lookup returns Default.
                XmlNodeList entryNodes = XNode.SelectNodes("Computation-Enumeration-Entry");
                if (entryNodes?.Count > 0)
                {
                    // The parser's element position is entered, moved on once for each element
                    // entry and then left again, so messages recorded while reading entries point
                    // at the right child.
                    Parser.EnterElement("Computation-Enumeration-Entry");

                    foreach (var node in entryNodes)
                    {
                        if (!(node is XmlElement f))
                            continue;

                        try
                        {
                            var value = cXmlParser.GetInnerTextFromXmlElement(f, "");
                            var key = cXmlParser.GetStringFromXmlAttribute(f, "Value", "");
                            // Keys are lower-cased when matching is case-insensitive so they match
                            // the lower-cased lookup key in Compute; a later entry with the same
                            // key replaces an earlier one.
                            if (!IsCaseSensetive)
                                key = key.ToLowerInvariant();
                            this.EnumerationEntries[key] = value;
                        }
                        catch (Exception ex)
                        {
                            cLogManager.LogException(ex, LogLevels.Error);
                        }

                        Parser.SelectElementNext();
                    }
                    Parser.LeaveElement("Computation-Enumeration-Entry");
                }

                this.IsValid = true;
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex, LogLevels.Error);
            }
            finally
            {
            }
        }

        /// <summary>
        /// For example, with case-insensitive matching and an entry "on" mapped to "Enabled", the
        /// input "ON" returns "Enabled", while an unknown key, a null value or a count other than
        /// one returns Default.
        /// </summary>
        public override object Compute(object[] values)
        {
            try
            {
                var @default = this.Default;
                if (values.Length != 1)
                    return @default;

                string key = cF4SDHealthCardRawData.GetString(values[0]);
                if (key == null)
                    return @default;

                if (!IsCaseSensetive)
                    key = key.ToLowerInvariant();

                // TryGetValue sets its out variable to null on a miss, so Default is reassigned to
                // keep the fallback.
                if (!this.EnumerationEntries.TryGetValue(key, out @default))
                    @default = this.Default;
                return @default;
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex, LogLevels.Error);
            }
            return null;
        }
    }
}
