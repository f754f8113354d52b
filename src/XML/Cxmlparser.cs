using LORDALIX.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Xml;
using System.Reflection;
using System.Xml.Schema;

namespace LORDALIX.XML
{
    /// <summary>
    /// Config file XML parser (based on .Net XmlDocument and XmlSchema).
    /// </summary>
    public class cXmlParser : cXmlParserXPathNode, IConfigNodeValidation
    {
        /// <summary>
        /// This is an extra assembly searched for schema resources when the file's own, entry or
        /// calling assembly lacks them. It may stay null.
        /// </summary>
        public static Assembly XsdAssembly;

        #region XML Loading and parsing
        
        #region internal stuff (file load nad search, search nodes, parsing logic, return parsing value/content/..)

        private readonly string FileName;

        /// <summary>
        /// This is the element that AddMessage attaches line and column to. It starts at the
        /// parser, which acts as the nameless document level.
        /// </summary>
        internal cXmlParserXPathNode currentNode;

        #region value conversion

        public static string GetInnerTextFromXmlElement(XmlNode XNode, string Default = null)
        {
            string Result;
            try
            {
                // Only the first direct text node is returned. An element with no text, or with
                // only child elements, gives null rather than Default. Default is used only when
                // an exception is thrown.
                Result = XNode.SelectSingleNode("text()")?.Value;
            }
            catch (Exception e)
            {
                Result = Default;
                cLogManager.LogException(e, LogLevels.Error);
            }
            return Result;
        }

        public static string GetStringFromXmlAttribute(XmlNode XNode, string AttribName, string Default = null)
        {
            // A missing attribute, or a node without attributes, returns Default. Any exception
            // also falls back to Default.
            string Result = Default;
            try
            {
                if (XNode.Attributes != null)
                {
                    XmlNode Attribute = XNode.Attributes.GetNamedItem(AttribName);
                    if (Attribute != null)
                        Result = Attribute.Value;
                }
            }
            catch { }
            return Result;
        }

        public static List<string> GetStringListFromXmlElements(XmlNode parentNode, string elementName)
        {
            List<string> Result = new List<string>();
            try
            {
                foreach (XmlNode Child in parentNode.ChildNodes)
                {
                    // Only direct children with this exact name are taken. Whitespace-only entries
                    // are skipped and the rest are trimmed, so "<a> x </a>" adds "x".
                    if (Child.Name == elementName && !string.IsNullOrWhiteSpace(Child.InnerText))
                        Result.Add(Child.InnerText.Trim());
                }
            }
            catch { }
            return Result;
        }

        /// <summary>
        /// elementName is an XPath relative to parentNode. A null parent yields an empty list.
        /// </summary>
        public static List<T> GetObjectsFromXml<T>(XmlNode parentNode, string elementName, Func<XmlNode, T> factory) where T : class
        {
            List<T> Result = new List<T>();
            if (parentNode == null)
                return Result;

            XmlNodeList Nodes = parentNode.SelectNodes(elementName);
            if (Nodes == null)
                return Result;

            foreach (XmlNode Node in Nodes)
            {
                // A factory that throws or returns null for a node drops only that node; the
                // others are still collected.
                T Item = default(T);
                try
                {
                    Item = factory(Node);
                }
                catch { }
                if (Item != null)
                    Result.Add(Item);
            }
            return Result;
        }

        public static int GetIntegerFromString(string val, int Default)
        {
            try
            {
                // Empty, whitespace and unparsable text all give Default. int.TryParse uses the
                // current culture and rejects values outside the int range, so "3000000000" gives
                // Default.
                if (string.IsNullOrWhiteSpace(val))
                    return Default;
                int Result;
                if (int.TryParse(val, out Result))
                    return Result;
                return Default;
            }
            catch
            {
                return Default;
            }
        }

        public static int GetIntegerFromXmlAttribute(XmlNode XNode, string AttribName, int Default = 0)
        {
            int Result = Default;
            XmlNode Attribute = XNode.Attributes.GetNamedItem(AttribName);
            if (Attribute != null)
                Result = GetIntegerFromString(Attribute.Value, Default);
            return Result;
        }

        public static uint GetUnsignedIntegerFromString(string val, uint Default)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(val))
                    return Default;
                uint Result;
                // Negative numbers and values above uint.MaxValue fail to parse and give Default,
                // so "-1" gives Default.
                if (uint.TryParse(val, out Result))
                    return Result;
                return Default;
            }
            catch
            {
                return Default;
            }
        }

        public static uint GetUnsignedIntegerFromXmlAttribute(XmlNode XNode, string AttribName, uint Default = 0)
        {
            uint Result = Default;
            XmlNode Attribute = XNode.Attributes.GetNamedItem(AttribName);
            if (Attribute != null)
                Result = GetUnsignedIntegerFromString(Attribute.Value, Default);
            return Result;
        }

        public static double GetDoubleFromString(string val, double Default)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(val))
                    return Default;
                double Result;
                // Fixed en-US formatting makes "." the decimal separator on every machine.
                // NumberStyles.Any also accepts group separators and signs, so "1,234.5" gives
                // 1234.5.
                if (double.TryParse(val, NumberStyles.Any, CultureInfo.GetCultureInfo("en-US").NumberFormat, out Result))
                    return Result;
                return Default;
            }
            catch
            {
                return Default;
            }
        }

        public static double GetDoubleFromXmlAttribute(XmlNode XNode, string AttribName, double Default)
        {
            double Result = Default;
            XmlNode Attribute = XNode.Attributes.GetNamedItem(AttribName);
            if (Attribute != null)
                Result = GetDoubleFromString(Attribute.Value, Default);
            return Result;
        }

        public static double? GetDoubleOrNullFromString(string val, double? Default)
        {
            try
            {
                // This behaves like GetDoubleFromString, but the fallback may be null, so callers
                // can tell "not set" from a number.
                if (string.IsNullOrWhiteSpace(val))
                    return Default;
                double Result;
                if (double.TryParse(val, NumberStyles.Any, CultureInfo.GetCultureInfo("en-US").NumberFormat, out Result))
                    return Result;
                return Default;
            }
            catch
            {
                return Default;
            }
        }

        public static bool GetBoolFromString(string s)
        {
            // Case-insensitive: "TRUE", "1" and "Yes" are true, and any other text, including
            // "on", is false. A null string throws.
            switch (s.ToLower())
            {
                case "true":
                case "1":
                case "yes":
                    return true;
                default:
                    return false;
            }
        }

        public static bool GetBoolFromXmlAttribute(XmlNode XNode, string AttribName)
        {
            // A missing attribute means false.
            bool Result = false;
            XmlNode Attribute = XNode.Attributes.GetNamedItem(AttribName);
            if (Attribute != null)
                Result = GetBoolFromString(Attribute.Value);
            return Result;
        }

        public static Guid GetGuidFromString(string s)
        {
            Guid Result;
            if (Guid.TryParse(s, out Result))
                return Result;
            // Unparsable or missing text gives Guid.Empty, so Guid.Empty also stands for "not
            // set".
            return Guid.Empty;
        }

        public static Guid GetGuidFromXmlAttribute(XmlNode XNode, string AttribName)
        {
            Guid Result = Guid.Empty;
            XmlNode Attribute = XNode.Attributes.GetNamedItem(AttribName);
            if (Attribute != null)
                Result = GetGuidFromString(Attribute.Value);
            return Result;
        }

        public static TEnum GetEnumFromString<TEnum>(string s, TEnum Default) where TEnum : Enum
        {
            try
            {
                // Names are compared case-insensitively with the enum member names only; numeric
                // text such as "2" is not matched. Null, empty or unknown text gives Default.
                if (!string.IsNullOrEmpty(s))
                {
                    string UpperValue = s.ToUpperInvariant();
                    foreach (TEnum EnumValue in Enum.GetValues(Default.GetType()).OfType<TEnum>())
                    {
                        if (EnumValue.ToString().ToUpperInvariant() == UpperValue)
                            return EnumValue;
                    }
                }
            }
            catch (Exception e)
            {
                cLogManager.LogException(e, LogLevels.Error);
                // Unlike the attribute variant, exceptions are logged and then rethrown.
                throw;
            }
            return Default;
        }

        public static TEnum GetEnumFromAttribute<TEnum>(XmlNode XNode, string AttribName, TEnum Default) where TEnum : Enum
        {
            // Exceptions, for example from a node without attributes, are logged and turned into
            // Default.
            try
            {
                XmlNode Attribute = XNode.Attributes.GetNamedItem(AttribName);
                return GetEnumFromString(Attribute?.Value, Default);
            }
            catch (Exception e)
            {
                cLogManager.LogException(e, LogLevels.Error);
            }
            return Default;
        }

        public static TimeSpan? GetTimeSpanFromString(string TS, TimeSpan? Default = null)
        {
            try
            {
                // TimeSpan.Parse uses the current culture. "01:30:00" gives 1.5 hours, while a
                // bare "2" gives 2 days. Null or bad text gives Default.
                return TimeSpan.Parse(TS);
            }
            catch
            {
                return Default;
            }
        }

        public static TimeSpan? GetTimeSpanFromAttribute(XmlNode XNode, string AttribName, TimeSpan? Default = null)
        {
            // A missing or blank attribute gives Default without attempting a parse.
            string Value = XNode.Attributes.GetNamedItem(AttribName)?.Value;
            if (string.IsNullOrWhiteSpace(Value))
                return Default;
            return GetTimeSpanFromString(Value, Default);
        }

        public static TimeZoneInfo GetTimeZoneInfoFromIDString(string ID)
        {
            TimeZoneInfo Result = null;
            try
            {
                foreach (TimeZoneInfo TimeZone in TimeZoneInfo.GetSystemTimeZones())
                {
                    // The id must match a system time zone id exactly, including case. No match
                    // gives null.
                    if (TimeZone.Id.CompareTo(ID) == 0)
                    {
                        Result = TimeZone;
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                cLogManager.LogException(e, LogLevels.Error);
            }
            return Result;
        }

        public static TimeZoneInfo GetTimeZoneInfoFromAttribute(XmlNode XNode, string AttribName)
        {
            // A missing or blank attribute gives null, the same as an unknown id.
            string Value = XNode.Attributes.GetNamedItem(AttribName)?.Value;
            if (string.IsNullOrWhiteSpace(Value))
                return null;
            return GetTimeZoneInfoFromIDString(Value);
        }

        #endregion value conversion

        public bool IsValid
        {
            // This reports true once the flag has been set, i.e. the document was read and validated.
            get { return _isValid; }
            set { _isValid = value; }
        }

        public string FilePath = null;
        public DateTime FileTime = DateTime.MinValue;
        private bool _isValid = false;
        public List<cXmlParserNodeMessage> LogMessages = new List<cXmlParserNodeMessage>();

        /// <summary>
        /// Internal only!
        /// Creates the parser for the XML file with the given name.
        /// </summary>
        /// <param name="FileName">name of the message containing this document - can be an arbitrary informative string</param>
        internal cXmlParser(string FileName)
        {
            currentNode = this;

            if (string.IsNullOrEmpty(FileName))
                FileName = string.Empty;
            else
                this.FileName = Path.GetFileName(FileName);
        }

        /// <summary>
        /// Sets the current element to the first child element with the given name of the current element. 
        /// The <see cref="AddMessage"/> methods etc. use this setting for logging errorwarnings.
        /// </summary>
        /// <param name="Name">Name of element to enter</param>
        public void EnterElement(string Name)
        {
            cXmlParserXPathElement xpe = null;
            // This always enters the first element of that name. Later siblings are reached
            // through SelectElementNext.
            if (currentNode.Elements.TryGetValue(Name, out xpe) && (xpe.SubNodes.Count >= 1))
            {
                // ok found - enter this element
                if (string.IsNullOrWhiteSpace(currentNode.Name))
                    cLogManager.LogEntry("Enter root XML element <" + Name + ">", LogLevels.Debug);
                else
                    cLogManager.LogEntry("Enter XML element <" + Name + "> from element <" + currentNode.Name + ">", LogLevels.Debug);
                currentNode = xpe.SubNodes[0];
            }
            else
                cLogManager.LogEntry(string.Format("Could not find XML element <{0}> within element <{1}> at ({2}, {3})",
                    Name, currentNode.Name, currentNode.Line, currentNode.Column), LogLevels.Warning);
        }

        /// <summary>
        /// Sets the current element back to its parent element, if the current element has the given name.
        /// The <see cref="AddMessage"/> methods etc. use this setting for logging errorwarnings.
        /// </summary>
        /// <param name="Name">Name of element to leave</param>
        public void LeaveElement(string Name)
        {
            // This leaves only when the current node carries the given name and is not the top
            // level. Otherwise the position is unchanged and a warning is logged.
            if (currentNode.Name == Name)
                if (currentNode.ParentNode != null)
                {
                    currentNode = currentNode.ParentNode;
                    cLogManager.LogEntry("Leave XML element <" + Name + "> to element <" + currentNode.Name + ">", LogLevels.Debug);
                    return;
                }
            cLogManager.LogEntry(string.Format("Could not leave XML element <{0}>, current element <{1}> at ({2}, {3})",
                Name, currentNode.Name, currentNode.Line, currentNode.Column), LogLevels.Warning);
        }

        /// <summary>
        /// Sets the current element to the next sibling element with the same name as the current element.
        /// If there is no further element, the last one is kept. The <see cref="AddMessage"/> methods etc. use this setting for logging errorwarnings.
        /// </summary>
        public void SelectElementNext()
        {
            cXmlParserXPathNode N = currentNode.ParentNode;

            if (N == null)
            {
                cLogManager.LogEntry(string.Format("Could find parent XML element of <{0}> at ({1}, {2}",
                    currentNode.Name, currentNode.Line, currentNode.Column), LogLevels.Warning);
                return;
            }

            cXmlParserXPathElement xpe = null;
            if (!N.Elements.TryGetValue(currentNode.Name, out xpe))
            {
                cLogManager.LogEntry(string.Format("Could find next XML element <{0}> within element <{1}> at ({2}, {3}",
                    currentNode.Name, N.Name, currentNode.Line, currentNode.Column), LogLevels.Warning);
                return;
            }

            // The node is found by reference in its parent's same-named list, which the load step
            // filled in document order.
            int p = xpe.SubNodes.IndexOf(currentNode);

            if (p < 0)
            {
                cLogManager.LogEntry(string.Format("Could find current XML element <{0}> within element <{1}> at ({2}, {3}",
                    currentNode.Name, N.Name, currentNode.Line, currentNode.Column), LogLevels.Warning);
                return;
            }

            p++;

            // Past the last sibling, the position stays on the last one, so repeated calls never
            // fail but also never signal the end.
            if (p >= xpe.SubNodes.Count) // no more elements, reverse pick
                p = xpe.SubNodes.Count - 1;

            currentNode = xpe.SubNodes[p];

            cLogManager.LogEntry("Next XML element <" + currentNode.Name + "> found.", LogLevels.Debug);
        }

        /// <summary>
        /// Adds a new error message to the list of errormessages of this parser, and immediatelly logs
        /// the resulting message to the logfile if <paramref name="Level"/> is higher than LogLevels.None
        /// </summary>
        /// <param name="XNode">Source XML element</param>
        /// <param name="Message">Message to log/add</param>
        /// <param name="Level">LogLevel of the message</param>
        /// <seealso cref="AddMessage(int, int, string, LogLevels)"/>
        /// <seealso cref="AddInvalidAttribute"/>
        /// <seealso cref="AddDuplicateName"/>
        /// <seealso cref="AddInvalidName"/>
        public void AddMessage(XmlElement XNode, string Message, LogLevels Level = LogLevels.Error)
        {
            try
            {
                // Position is reported only when the given element has the same name as the
                // tracked current node. Otherwise line and column are 0, 0, which still print as a
                // position.
                if (currentNode.Name == XNode?.Name)
                    AddMessage(currentNode.Line, currentNode.Column, Message, Level);
                else
                    AddMessage(0, 0, Message, Level);
            }
            catch (Exception e) { cLogManager.LogException(e, LogLevels.Error); }
        }

        /// <summary>
        /// Adds a new error message that the attribute specified by <paramref name="Attribute"/> is invalid for the 
        /// element <paramref name="Name"/> / <paramref name="XNode"/> to the list of errormessages of this parser, 
        /// and immediatelly logs the resulting message to the logfile if <paramref name="Level"/> is higher than LogLevels.None
        /// </summary>
        /// <param name="XNode">Source XML element</param>
        /// <param name="Name">Name of element</param>
        /// <param name="Attribute">Name of attribute that is invalid</param>
        /// <param name="Level">LogLevel of the message</param>
        /// <seealso cref="AddMessage(int, int, string, LogLevels)"/>
        /// <seealso cref="AddMessage(XmlElement, string, LogLevels)"/>
        /// <seealso cref="AddDuplicateName"/>
        /// <seealso cref="AddInvalidName"/>
        public void AddInvalidAttribute(XmlElement XNode, string Name, string Attribute, LogLevels Level = LogLevels.Error)
        {
            string Message = "";
            if (Name != null)
                Message = " with Name='" + Name + "'";
            AddMessage(XNode, "The <" + XNode.Name + "> element " + Message + " has no valid '" + Attribute + "' attribute", Level);
        }

        /// <summary>
        /// Adds a new error message that the name specified within element <paramref name="XNode"/> is invalid
        /// to the list of errormessages of this parser,
        /// and immediatelly logs the resulting message to the logfile if <paramref name="Level"/> is higher than LogLevels.None
        /// </summary>
        /// <param name="XNode">Source XML element</param>
        /// <param name="Level">LogLevel of the message</param>
        /// <seealso cref="AddMessage(int, int, string, LogLevels)"/>
        /// <seealso cref="AddMessage(XmlElement, string, LogLevels)"/>
        /// <seealso cref="AddInvalidAttribute"/>
        /// <seealso cref="AddDuplicateName"/>
        public void AddInvalidName(XmlElement XNode, LogLevels Level = LogLevels.Error)
        {
            AddMessage(XNode, "The <" + XNode.Name + "> element has no valid 'Name' attribute", Level);
        }

        /// <summary>
        /// Adds a new error message that the name <paramref name="Name"/> specified within element <paramref name="XNode"/> is duplicated
        /// to the list of errormessages of this parser,
        /// and immediatelly logs the resulting message to the logfile if <paramref name="Level"/> is higher than LogLevels.None
        /// </summary>
        /// <param name="XNode">Source XML element</param>
        /// <param name="Name">Name of element</param>
        /// <param name="Level">LogLevel of the message</param>
        /// <seealso cref="AddMessage(int, int, string, LogLevels)"/>
        /// <seealso cref="AddMessage(XmlElement, string, LogLevels)"/>
        /// <seealso cref="AddInvalidAttribute"/>
        /// <seealso cref="AddInvalidName"/>
        public void AddDuplicateName(XmlElement XNode, string Name, LogLevels Level = LogLevels.Error)
        {
            AddMessage(XNode, "There's already an <" + XNode.Name + "> element with Name='" + Name + "'", Level);
        }

        /// <summary>
        /// Adds a new error message to the list of errormessages of this parser,
        /// and immediatelly logs the resulting message to the logfile if <paramref name="Level"/> is higher than LogLevels.None
        /// </summary>
        /// <param name="Line">Position within XML file in LineNo</param>
        /// <param name="Col">Position within XML file in Column</param>
        /// <param name="Message">Message to log/add</param>
        /// <param name="Level">LogLevel of the message</param>
        /// <seealso cref="AddMessage(XmlElement, string, LogLevels)"/>
        /// <seealso cref="AddInvalidAttribute"/>
        /// <seealso cref="AddDuplicateName"/>
        /// <seealso cref="AddInvalidName"/>
        public void AddMessage(int Line, int Col, string Message, LogLevels Level = LogLevels.Error)
        {
            var LogMsg = new cXmlParserNodeMessage()
            {
                FileName = FileName,
                Line = Line,
                Column = Col,
                Message = Message,
                Level = Level
            };

            // Messages at LogLevels.None are passed to the logger but never stored, so they do not
            // affect IsValid.
            if (Level != LogLevels.None)
                LogMessages.Add(LogMsg);
            cLogManager.LogEntry(GetMessageString(LogMsg), Level);
        }

        /// <summary>
        /// Converts a error message into a formatted string like this: "<Level>: file '<FileName>' at line <Line>, column <Column>:<Message>"
        /// </summary>
        /// <param name="Msg">Error message</param>
        /// <returns>Formatted string</returns>
        public static string GetMessageString(cXmlParserNodeMessage Msg)
        {
            try
            {
                string Position = "";
                // Only negative values suppress the position text. A 0, 0 position, as from
                // AddMessage with an untracked element, is printed.
                if ((Msg.Line >= 0) && (Msg.Column >= 0))
                    Position = string.Format(" at line {0}, column {1}", Msg.Line, Msg.Column);

                return string.Format("{0}: file '{1}'{2}: {3}", Msg.Level.ToString(), Msg.FileName, Position, Msg.Message);
            }
            catch (Exception e) { cLogManager.LogException(e, LogLevels.Error); }
            return "";
        }

        /// <summary>
        /// Reads the given XML file <paramref name="XmlContent"/> to memory and parses it
        /// using the XmlReaderSettings valid for this document.
        /// </summary>
        /// <param name="SchemaFileName">name of the XML schema resource used for validation</param>
        /// <param name="XmlContent">content of XML file loaded by sas setting manager</param>
        private static cXmlParser CheckXmlContent(string FileName, Stream XmlContent, string SchemaFileName = null)
        {
            MethodBase callingmethod = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                callingmethod = MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(callingmethod);
            }

            // The parser is created first, so every early return and catch still hands back its
            // messages.
            cXmlParser Parser = new cXmlParser(FileName);

            try
            {
                XmlReaderSettings XMLSettings = new XmlReaderSettings();
                if (!string.IsNullOrEmpty(SchemaFileName))
                {
                    // Schema resources are searched in this assembly first, then the entry,
                    // calling and XsdAssembly ones. The first match wins. Null entries are
                    // skipped: XsdAssembly may be unset, and GetEntryAssembly can return null.
                    List<Assembly> calledby = new List<Assembly>() { Assembly.GetExecutingAssembly(), Assembly.GetEntryAssembly(), Assembly.GetCallingAssembly(), XsdAssembly };
                    Stream stream = null;
                    foreach (Assembly callingassembly in calledby)
                    {
                        if (callingassembly == null)
                            continue;

                        string[] resourcenames = callingassembly.GetManifestResourceNames();
                        // The match is a case-insensitive suffix test, so "config.xsd" finds a
                        // manifest name such as "Some.Namespace.Config.xsd". If several resources
                        // end the same way, the first one listed is taken.
                        string suffix = SchemaFileName.ToLowerInvariant();
                        foreach (string a in resourcenames)
                        {
                            if (a.ToLowerInvariant().EndsWith(suffix))
                            {
                                // Loading the wanted resource assembly stream
                                stream = callingassembly.GetManifestResourceStream(a);
                                if (stream != null)
                                {
                                    break;
                                }
                            }
                        }
                        if (stream != null)
                        {
                            break;
                        }
                    }

                    if (stream == null)
                    {
                        // Line and Column of -1 make GetMessageString leave out the position. A
                        // missing schema returns a parser with IsValid false.
                        Parser.LogMessages.Add(new cXmlParserNodeMessage()
                        {
                            FileName = Path.GetFileName(FileName),
                            Level = LogLevels.Fatal,
                            Line = -1,
                            Column = -1,
                            Message = "Internal error: could not find schema '" + SchemaFileName + "' resource to validate configuration."
                        });
                        return Parser;
                    }

                    XmlSchema schema = XmlSchema.Read(stream, null);

                    XMLSettings.Schemas.Add(schema);
                    XMLSettings.ValidationType = ValidationType.Schema;
                }

                using (XmlReader reader = XmlReader.Create(XmlContent, XMLSettings))
                {
                    // The reader is used only to record element positions and to validate; the DOM
                    // is loaded separately later, because XmlNode carries no line or column.
                    IXmlLineInfo info = (IXmlLineInfo)reader;

                    // LastDepth starts at -1 so the root element, at depth 0, is attached directly
                    // under the parser itself without climbing.
                    int LastDepth = -1;
                    cXmlParserXPathNode Node = Parser;

                    while (reader.Read())
                    {
                        if (reader.NodeType != XmlNodeType.Element)
                            continue;

                        // On a sibling or a shallower element, climb LastDepth - Depth + 1 levels
                        // to reach its parent. For example, LastDepth 2 and a new element at depth
                        // 2 climbs once; LastDepth 3 and a new element at depth 1 climbs three
                        // times. The root's null ParentNode stops the climb.
                        if (reader.Depth <= LastDepth)
                            for (int i = LastDepth - reader.Depth; i >= 0; i--)
                                if (Node.ParentNode != null)
                                    Node = Node.ParentNode;

                        cXmlParserXPathElement xpe;
                        // Same-named children of one parent share a single list in document order.
                        // SelectElementNext and EnterElement depend on that order.
                        if (!Node.Elements.TryGetValue(reader.Name, out xpe))
                        {
                            xpe = new cXmlParserXPathElement();
                            Node.Elements.Add(reader.Name, xpe);
                        }

                        cXmlParserXPathNode N = new cXmlParserXPathNode()
                        {
                            Name = reader.Name,
                            ParentNode = Node,
                            Line = info.LineNumber,
                            Column = info.LinePosition
                        };
                        xpe.SubNodes.Add(N);

                        Node = N;
                        LastDepth = reader.Depth;
                    }

                    reader.Close();

                }

                // This is reached only after every element was read. With a schema set and no
                // ValidationEventHandler, the first validation error throws
                // XmlSchemaValidationException, so IsValid stays false.
                Parser.IsValid = true;
            }
            catch (XmlSchemaValidationException XE)
            {
                Parser.LogMessages.Add(new cXmlParserNodeMessage()
                {
                    FileName = Path.GetFileName(FileName),
                    Level = LogLevels.Fatal,
                    Line = XE.LineNumber,
                    Column = XE.LinePosition,
                    Message = XE.Message
                });
                cLogManager.LogException(XE, LogLevels.Error);
                cLogManager.LogEntry(string.Format("Schema error at position {0},{1}: {2}", XE.LineNumber, XE.LinePosition, XE.Message), LogLevels.Error);
            }
            catch (Exception e)
            {
                // Other exceptions only log. The parser keeps IsValid false and records no message
                // for them.
                cLogManager.LogEntry(string.Format("Internal error parsing config file '{0}.'", FileName), LogLevels.Error);
                cLogManager.LogException(e, LogLevels.Error);
            }
            finally
            {
                if (callingmethod != null)
                    cLogManager.LogMethodEnd(callingmethod);
            }

            return Parser;
        }

        /// <summary>
        /// Reads the given XML file <paramref name="FileName"/> to memory and parses it
        /// using the XmlReaderSettings valid for this document.
        /// </summary>
        /// <param name="Locations">file locations parsed by the function callee (which has access to the file provider)</param>
        /// <param name="Parser">Returns the parser incl. error messages</param>
        /// <param name="RootElement">root element name</param>
        /// <param name="SchemaFile"></param>
        /// <param name="Level">logging level </param>
        /// <returns>returns the root element or null on failure</returns>
        public static XmlElement OpenXmlDocument(List<cXmlFileLocation> Locations, out cXmlParser Parser,
            string RootElement = null, string SchemaFile = null, LORDALIX.Logging.LogLevels Level = LogLevels.Error)
        {
            MethodBase callingmethod = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                callingmethod = MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(callingmethod);
            }

            // The first location's name is used in messages until a location that actually
            // delivers content replaces it.
            var FileName = Locations.First()?.Location;
            string FilePath = null;
            Parser = new cXmlParser(FileName);
            Stream stream = null;

            try
            {
                // Loading from the XML file content in the file
                List<string> SearchLog = new List<string>(Locations.Count + 1) { "Try finding the XML file '" + FileName + "'" };
                while (Locations.Count > 0)
                {
                    cXmlFileLocation L = Locations.First();
                    // Locations is consumed. Entries up to and including the found one are removed
                    // from the caller's list.
                    Locations.RemoveAt(0);
                    stream = L.LoadFileContent();
                    if (stream != null)
                    {
                        FileName = L.Location;
                        FilePath = L.FullPath;
                        SearchLog.Add("  found at: " + L.ToString());
                        break;
                    }
                    SearchLog.Add("  checked at: " + L.ToString());
                }

                cLogManager.DefaultLogger.LogList(LogLevels.Debug, SearchLog);

                // no location selected, abort
                if (stream == null)
                {
                    Parser.AddMessage(null, "Could not find XML file: '" + FileName + "'", Level);
                    return null;
                }

                Parser = CheckXmlContent(FileName, stream, SchemaFile);
                // When validation failed, the caller gets null and reads the reasons from
                // Parser.LogMessages.
                if ((Parser == null) || !Parser.IsValid)
                    return null;

                Parser.FilePath = FilePath;
                // FileTime is set, in UTC, only when the found location has a full path on disk.
                // Otherwise it stays DateTime.MinValue.
                if (!string.IsNullOrEmpty(FilePath))
                    Parser.FileTime = File.GetLastWriteTimeUtc(FilePath);

                // reset stream and reload into XmlDoc
                XmlDocument doc = new XmlDocument();
                // The validating pass above read the stream to its end. XmlReader.Create leaves
                // the stream open by default, so it is rewound and read again. This needs a
                // seekable stream.
                stream.Position = 0;
                doc.Load(stream);

                if (RootElement != null)
                    if (doc.DocumentElement?.Name != RootElement)
                    {
                        var msg = "The root element of the file '" + FileName + "' has to be <" + RootElement + "> not <" + doc.DocumentElement.Name + ">";
                        Parser.AddMessage(doc.DocumentElement, msg, LogLevels.Error);
                        cLogManager.LogEntry(msg, LogLevels.Error);
                        return null;
                    }

                // This positions currentNode on the root, so later AddMessage calls report the
                // root's line and column until EnterElement moves deeper.
                Parser.EnterElement(doc.DocumentElement.Name);

                return doc.DocumentElement;

            }
            catch (Exception e)
            {
                Parser.LogMessages.Add(new cXmlParserNodeMessage()
                {
                    FileName = FileName,
                    Level = LogLevels.Fatal,
                    Line = -1,
                    Column = -1,
                    Message = string.Format("Internal error parsing config file '{0}.'", FileName)
                });
                Parser.LogMessages.Add(new cXmlParserNodeMessage()
                {
                    FileName = FileName,
                    Level = LogLevels.Fatal,
                    Line = -1,
                    Column = -1,
                    Message = e.Message
                });
                cLogManager.LogException(e, LogLevels.Error);
            }
            finally
            {
                // The stream is closed here on every path, including the early returns, after both
                // passes have used it.
                if (stream != null)
                {
                    try
                    {
                        stream.Close();
                        stream.Dispose();
                    }
                    catch { }
                }
                if (callingmethod != null)
                    cLogManager.LogMethodEnd(callingmethod);
            }

            return null;
        }

        #endregion internal stuff (file load nad search, search nodes, parsing logic, return parsing value/content/..)

        #endregion XML Loading and parsing            

    }

    /// <summary>
    /// this is our copy of the XmL-file loaded into memory with those supporting functions of an XPath NAvigator not 
    /// deliverd by XmlNode APIs. Also the Line- and Col-numbers are included in this structure, which are deliverd
    /// by the XPath NAvigator later interface too, but those implementations are currently
    /// not able to correctly identify the line and col of XML elements (it always reports wrong values).
    /// </summary>
    public class cXmlParserXPathNode
    {
        internal string Name = null;
        internal cXmlParserXPathNode ParentNode = null;
        internal int Line = -1;
        internal int Column = -1;
        internal Dictionary<string, cXmlParserXPathElement> Elements = new Dictionary<string, cXmlParserXPathElement>();

        public cXmlParserXPathNode() { }
    }

    /// <summary>
    /// This is the ordered list of same-named child occurrences under one parent.
    /// </summary>
    public class cXmlParserXPathElement
    {
        internal List<cXmlParserXPathNode> SubNodes = new List<cXmlParserXPathNode>();

        public cXmlParserXPathElement() { }
    }

    /// <summary>
    /// A Line or Column of -1 means there is no position, and GetMessageString then prints none.
    /// </summary>
    public class cXmlParserNodeMessage
    {
        public string FileName = "";
        public int Line = -1;
        public int Column = -1;
        public string Message = null;
        public LogLevels Level = LogLevels.Error;

        public cXmlParserNodeMessage() { }
    }
}
