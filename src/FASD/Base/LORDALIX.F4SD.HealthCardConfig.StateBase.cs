/*
 * Defines the common base for health card states that are read from XML configuration and turned
 * into display text. The XML constructor fills in the value source, display type, names and
 * visibility. It takes these either from a referenced named parameter or from the element's own
 * attributes. It then reads optional editing info, quick actions, details and chart sub-elements,
 * and sets IsValid only if it gets to the end. GetStateByNodeName maps an element name to the
 * matching state subclass, GetDisplayValue formats a raw value according to a RawValueType, and
 * GetRequiredTables gathers the tables the state and its sub-elements read from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.Xml;

using LORDALIX.Logging;
using System.Reflection;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using LORDALIX.MultiLanguage;
using LORDALIX.XML;


namespace LORDALIX.FASD.Base
{
    /// <summary>
    /// Anzuzeigenden Zustand über eine einfache textuelle Anzeige (ggf. mit unterschiedlicher Farbe, wenn Wert in Threshold)
    /// </summary>
    public abstract class cHealthCardStateBase : LORDALIX.XML.IConfigNodeNamed, LORDALIX.XML.IConfigNodeValidation, IXmlConfigNode, IUiVisibilityInformation
    {
        #region Member variables
        /// <summary>
        /// Only the constructors that take a parent set this; the parameterless constructor leaves
        /// it null, so ParentNode then returns null.
        /// </summary>
        private readonly IXmlConfigNode parent;
        #endregion
        #region Members
        // Properties
        public string Name { get; set; }
        public string Description { get; set; }
        #region defined in IUiVisibilityInformation interface
        public bool IsHidden { get; set; }
        public bool IsTitleOptional { get; set; }
        #endregion defined in IUiVisibilityInformation interface
        // RefName ist zu halten, ansonsten kommt es aufgrund von Referenzen zu mehreren Einträgen und in weiterer Folge zu Fehlfunktionen.
        // Ohne RefName ist die HealthCard jedoch auch nicht mehr Konfigurierbar, da die Checkboxen der StateLevel immer gleich bleiben und ein/ausblenden der jeweilig anderen nach sich ziehen
        public string RefName { get; set; }
        // Attribute
        public RawValueType DisplayType { get; set; }
        public string UnitFormat { get; set; }
        /// <summary>
        /// When present, the XML constructor copies names, descriptions, DatabaseInfo, DisplayType
        /// and UnitFormat from the named parameter of this name and ignores the element's own Name,
        /// Description, ValueTable, ValueColumn, Display and UnitFormat attributes.
        /// </summary>
        public string ParameterName { get; set; }
        /// <summary>
        /// Stays null unless a named parameter supplies it or both ValueTable and ValueColumn are
        /// non-empty; the XML constructor then rejects the element unless it is State-Aggregation
        /// or State-Editable.
        /// </summary>
        public cValueAddress DatabaseInfo { get; set; } = null;
        /// <summary>
        /// True when the DefaultState attribute holds any level other than None; the level itself
        /// is not stored here.
        /// </summary>
        public bool IsNotTransparent { get; set; }
        public string IsVisibleByParameter { get; set; }
        /// <summary>
        /// Empty unless the RequiredRoles attribute is given; for example "Admin Support" becomes
        /// the two entries Admin and Support.
        /// </summary>
        public List<string> RequiredRoles { get; set; } = new List<string>();
        /// <summary>
        /// Taken from the first child element that cStateEditableBase recognises; later
        /// recognisable children are ignored.
        /// </summary>
        public cStateEditableBase EditInfo { get; set; }
        /// <summary>
        /// Remains null, not empty, when there is no QuickActions element or it has no QuickAction
        /// children, so readers must check for null.
        /// </summary>
        public List<string> QuickActions { get; set; }

        // Ifs
        public IXmlConfigNode ParentNode
        {
            get { return parent; }
        }
        /// <summary>
        /// Starts false, and the XML constructor sets it true only after every step has passed; any
        /// early return or caught exception leaves it false.
        /// </summary>
        public bool IsValid { get; set; } = false;
        #region Subelements
        /// <summary>
        /// With ParameterName these are replaced by the named parameter's dictionaries; otherwise
        /// they are filled from the element's Name and Description attributes.
        /// </summary>
        public cMultiLanguageDictionary Names { get; set; } = new cMultiLanguageDictionary();
        public cMultiLanguageDictionary Descriptions { get; set; } = new cMultiLanguageDictionary();
        /// <summary>
        /// Holds either a cHealthCardDetails or a cHealthCardDetailsValued; only the first kind
        /// adds a table in GetRequiredTables.
        /// </summary>
        public cHealthCardDetailsBase Details { get; set; } = null;
        public cHealthCardChartDetails DetailedChartDetails { get; set; } = null;
        public cHealthCardChart ChartDetails { get; set; } = null;
        /// <summary>
        /// None of the constructors in this class assign it, so it stays null unless set from
        /// outside.
        /// </summary>
        public cStateProcessingRequirements StateProcessingRequirements { get; set; } = null;
        #endregion

        #endregion

        #region Ctors
        /// <summary>
        /// Leaves every property at its initializer value, so IsValid is false and the parent is
        /// null.
        /// </summary>
        protected internal cHealthCardStateBase()
        {

        }
        /// <summary>
        /// Only records the parent; no XML is read and IsValid stays false.
        /// </summary>
        protected internal cHealthCardStateBase(IXmlConfigNode parent)
        {
            this.parent = parent;
        }

        /// <summary>
        /// Parsing runs in a fixed order: value source and names, validation of DatabaseInfo, then
        /// visibility and roles, editing info, quick actions, details and charts. A missing value
        /// source or an unknown named parameter adds a parser error and returns early with IsValid
        /// false. Failures inside a sub-element are logged but do not make the state invalid.
        /// </summary>
        public cHealthCardStateBase(XmlElement XNode, cXmlParser Parser, IXmlConfigNode parent)
        {
            // The method info is only fetched when debug logging is on, so the begin-log call
            // costs nothing otherwise.
            MethodBase M = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                M = MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(M);
            }

            try
            {
                // Set explicitly so that every early return below leaves the state marked invalid.
                IsValid = false;
                // A null node returns before the parent is stored, so such an instance also has a
                // null ParentNode.
                if (XNode == null)
                    return;
                this.parent = parent;

                ParameterName = cXmlParser.GetStringFromXmlAttribute(XNode, "ParameterName");
                if (ParameterName != null)
                {
                    // The lookup starts from the parent argument rather than the field, so it
                    // works even before this instance is attached anywhere.
                    cHealthCardNamedParameter mynamedparam = cF4SDHealthCardConfig.GetNamedParameterWithName(parent, ParameterName);
                    if (mynamedparam != null)
                    {
                        Names = mynamedparam.Names;
                        Name = mynamedparam.Name;
                        Descriptions = mynamedparam.Descriptions;
                        Description = mynamedparam.Description;
                        DatabaseInfo = mynamedparam.DatabaseInfo;
                        DisplayType = mynamedparam.Display;
                        UnitFormat = mynamedparam.UnitFormat;
                    }
                    else
                    {
                        Parser.AddMessage(XNode, "Could not find NamedParameter '" + ParameterName + "' in state " + Name + " ", LogLevels.Error);
                        // Returning here skips the DatabaseInfo check and all sub-elements,
                        // leaving IsValid false.
                        return;
                    }
                }
                else
                {
                    // Name is only filled when the attribute list yields an EN entry; with other
                    // languages only, Name stays null.
                    Names.LoadFromXmlAttributeList(XNode, "Name");
                    if (Names != null && Names.ContainsKey("EN"))
                        Name = Names["EN"];

                    Descriptions.LoadFromXmlAttributeList(XNode, "Description");
                    if (Descriptions.ContainsKey("EN"))
                        Description = Descriptions["EN"];

                    // Both attributes must be non-empty; ValueTable alone or ValueColumn alone
                    // gives no DatabaseInfo and usually leads to the error below.
                    string valueTable = cXmlParser.GetStringFromXmlAttribute(XNode, "ValueTable");
                    string valueColumn = cXmlParser.GetStringFromXmlAttribute(XNode, "ValueColumn");
                    if (!string.IsNullOrEmpty(valueTable) && !string.IsNullOrEmpty(valueColumn))
                        DatabaseInfo = new cValueAddress { ValueTable = valueTable, ValueColumn = valueColumn };

                    // DisplayType: Wie ist der Wert darzustellen? 
                    // Memo bei Erweiterungen: GetDisplayValue beachten
                    DisplayType = cXmlParser.GetEnumFromAttribute(XNode, "Display", RawValueType.Default);
                    UnitFormat = cXmlParser.GetStringFromXmlAttribute(XNode, "UnitFormat");
                }

                // we could have a DatabaseInfo from the implicit ParameterName or from explicit ValueColumn/ValueTable
                if (DatabaseInfo == null && XNode.Name != "State-Aggregation" && XNode.Name != "State-Editable")
                {
                    // Any other element name without a value source is reported as an error and
                    // left invalid.
                    Parser.AddMessage(XNode, "<" + XNode.Name + "> contains neither a valid ParameterName nor ValueTable/ValueColumn attributes.", LogLevels.Error);
                    return;
                }

                RefName = cXmlParser.GetStringFromXmlAttribute(XNode, "RefName");

                // The two UI-Visibility Attributes are taken from the IUiVisibilityInformation interface.
                IsHidden = cXmlParser.GetBoolFromXmlAttribute(XNode, "Hidden");
                IsTitleOptional = cXmlParser.GetBoolFromXmlAttribute(XNode, "IsTitleOptional");

                // If the DefaultState is specified (other than None) and the parent is a chart, this 
                // state will be the only visible one.
                var DefaultState = cXmlParser.GetEnumFromAttribute<enumHealthCardStateLevel>(XNode, "DefaultState", enumHealthCardStateLevel.None);
                // For example DefaultState="None" or no attribute gives false, while any other
                // level gives true.
                IsNotTransparent = DefaultState != enumHealthCardStateLevel.None;


                IsVisibleByParameter = cXmlParser.GetStringFromXmlAttribute(XNode, "IsVisibleByParameter");

                var requiredRoles = cXmlParser.GetStringFromXmlAttribute(XNode, "RequiredRoles");
                // Without the attribute the list keeps its initial empty instance, so it is never
                // null after this constructor.
                if (!string.IsNullOrEmpty(requiredRoles))
                    RequiredRoles = requiredRoles.Split(' ').ToList();

                #region State-Editable
                // Each child element is offered to cStateEditableBase in document order, and the
                // loop stops at the first one it accepts.
                foreach (var X1 in XNode.ChildNodes)
                {
                    if (!(X1 is XmlElement XEditNode))
                        continue;

                    var editInfo = cStateEditableBase.GetStateEditableInformationByNode(XEditNode, Parser);
                    if (editInfo == null)
                        continue;

                    EditInfo = editInfo;
                    break;
                }
                #endregion State-Editable

                #region QuickActions
                // Each EnterElement is matched by a LeaveElement, and SelectElementNext is called
                // once per QuickAction element, which keeps the parser's element position in step
                // with the loop.
                if ((XNode.SelectSingleNode("QuickActions")) is XmlElement xQuickActions)
                {
                    Parser.EnterElement("QuickActions");
                    var xQuickAction = xQuickActions.SelectNodes("QuickAction");
                    if (xQuickAction != null && xQuickAction.Count > 0)
                    {
                        Parser.EnterElement("QuickAction");
                        // The list is only created when at least one QuickAction node exists,
                        // which is why QuickActions can be null.
                        QuickActions = new List<string>();
                        foreach (var X1 in xQuickAction)
                        {
                            if (!(X1 is XmlElement xQuickAction_))
                                continue;
                            QuickActions.Add(cXmlParser.GetStringFromXmlAttribute(xQuickAction_, "Name"));
                            Parser.SelectElementNext();
                        }
                        Parser.LeaveElement("QuickAction");
                    }
                    Parser.LeaveElement("QuickActions");
                }
                #endregion QuickActions

                #region data field details
                if ((XNode.SelectSingleNode("State-Details")) is XmlElement XDetails)
                {
                    // The finally block makes sure the parser leaves the element even if the
                    // details constructor throws; the exception is only logged.
                    try
                    {
                        Parser.EnterElement("State-Details");

                        // A details object that reports IsValid false is discarded, and Details
                        // stays null.
                        cHealthCardDetails newDetails = new cHealthCardDetails(XDetails, Parser, this);
                        if (newDetails != null && newDetails.IsValid)
                            Details = newDetails;
                    }
                    catch (Exception E)
                    {
                        cLogManager.LogException(E, LogLevels.Error);
                    }
                    finally
                    {
                        Parser.LeaveElement("State-Details");
                    }
                }

                // State-Details takes precedence: State-Details-Valued is only read when no
                // State-Details element exists at all, even if the State-Details element failed to
                // load.
                if (XNode.SelectSingleNode("State-Details") == null)
                {
                    if (XNode.SelectSingleNode("State-Details-Valued") is XmlElement XDetailsValued)
                    {
                        try
                        {
                            Parser.EnterElement("State-Details-Valued");

                            cHealthCardDetailsValued newDetails = new cHealthCardDetailsValued(XDetailsValued, Parser, this);
                            if (newDetails != null && newDetails.IsValid)
                                Details = newDetails;
                        }
                        catch (Exception E)
                        {
                            cLogManager.LogException(E, LogLevels.Error);
                        }
                        finally
                        {
                            Parser.LeaveElement("State-Details-Valued");
                        }
                    }
                }
                #endregion

                #region detailed chart details (bar below state)
                if ((XNode.SelectSingleNode("State-ChartPercent")) is XmlElement XChartPercent)
                {
                    try
                    {
                        Parser.EnterElement("State-ChartPercent");

                        // Unlike the details classes, the chart classes receive only the node and
                        // parser, not this state as parent.
                        cHealthCardChartDetails newDetails = new cHealthCardChartDetails(XChartPercent, Parser);
                        if (newDetails != null && newDetails.IsValid)
                            DetailedChartDetails = newDetails;
                    }
                    catch (Exception E)
                    {
                        cLogManager.LogException(E, LogLevels.Error);
                    }
                    finally
                    {
                        Parser.LeaveElement("State-ChartPercent");
                    }
                }
                #endregion

                #region chart details (below detailed percent bar, for i.e. memory stats)
                if ((XNode.SelectSingleNode("State-Chart")) is XmlElement XChart)
                {
                    try
                    {
                        Parser.EnterElement("State-Chart");

                        cHealthCardChart newDetails = new cHealthCardChart(XChart, Parser);
                        if (newDetails != null && newDetails.IsValid)
                            ChartDetails = newDetails;
                    }
                    catch (Exception E)
                    {
                        cLogManager.LogException(E, LogLevels.Error);
                    }
                    finally
                    {
                        Parser.LeaveElement("State-Chart");
                    }
                }
                #endregion

                // Reached only when no early return or uncaught exception happened, so this marks
                // complete parsing.
                IsValid = true;
            }
            catch (Exception E)
            {
                // Exceptions are logged instead of thrown, so callers must check IsValid rather
                // than rely on an exception.
                cLogManager.LogException(E, LogLevels.Error);
            }
        }
        #endregion

        #region Public helpers
        /// <summary>
        /// Maps a configuration element name to the state subclass that parses it and passes on the
        /// same node, parser and current node. Unknown names give null, so callers must handle a
        /// null result.
        /// </summary>
        public static cHealthCardStateBase GetStateByNodeName(XmlElement XNode, cXmlParser Parser, string NodeName, IXmlConfigNode CurrentNode)
        {
            switch (NodeName)
            {
                // Normale States; mit Referenzierung anhand des Status-Namens
                case "State-Level":
                    return new cHealthCardStateLevel(XNode, Parser, CurrentNode);
                case "State-Info":
                    return new cHealthCardStateInfo(XNode, Parser, CurrentNode);
                case "State-Aggregation":
                    return new cHealthCardStateAggregation(XNode, Parser, CurrentNode);
                case "State-Translation":
                    return new cHealthCardStateTranslation(XNode, Parser, CurrentNode);
                case "State-DateTime":
                    return new cHealthCardStateDateTime(XNode, Parser, CurrentNode);
                case "State-Version":
                    return new cHealthCardStateVersion(XNode, Parser, CurrentNode);

                case "State-Link":
                    // State-Link creates no new object; it returns the existing referencable state
                    // found by the Reference attribute, so the same instance can appear in several
                    // places.
                    return cF4SDHealthCardConfig.GetReferencableStateWithName(CurrentNode, cXmlParser.GetStringFromXmlAttribute(XNode, "Reference"));
                case "State-RefLink":
                    return new cHealthCardStateRefLink(XNode, Parser, CurrentNode);

                case "State-Stylable":
                    return new cHealthCardStateStylable(XNode, Parser, CurrentNode);
                case "State-IconTranslation":
                    return new cHealthCardStateIconTranslation(XNode, Parser, CurrentNode);

                case "State-Editable":
                    return new cHealthCardStateEditable(XNode, Parser, CurrentNode);

                default:
                    return null;
            }
        }

        /// <summary>
        /// Turns a millisecond count into a short text whose unit depends on its size. Any
        /// exception gives an empty string.
        /// </summary>
        private static string ConvertMillis(long millis)
        {
            string sReturnValue = "";
            try
            {
                // The absolute value chooses the range, so negative durations use the same
                // thresholds as positive ones.
                long time = Math.Abs(millis);

                // Examples: 850 gives "850 ms", 1500 gives "1.5 s", 90000 gives "1:30 min",
                // 5400000 gives "1h 30min", and 90000000 gives "1d 1h".
                if (time < 1000)
                    sReturnValue = millis.ToString() + " ms";
                else
                if (time < 60000)
                    sReturnValue = ((double)millis / 1000.0).ToString("0.0") + " s";
                else
                if (time < 3600000)
                    sReturnValue = TimeSpan.FromMilliseconds((int)millis).ToString(@"%m\:ss", null) + " min";
                else
                if (time < 86400000)
                    sReturnValue = ((long)millis / 3600000).ToString() + "h " + ((time % 3600000) / 60000).ToString() + "min";
                else
                    sReturnValue = ((long)millis / 86400000).ToString() + "d " + ((time % 86400000) / 3600000).ToString() + "h";
            }
            catch { }
            return sReturnValue;
        }

        // Memo bei Erweiterungen: DisplayFormatter.GetDisplayValue beachten
        // hideNull: Do not display "(null)"
        public static string GetDisplayValue(object underlyingValue, RawValueType displayType, bool hideNull = false, int referencDays = 0)
        {
            // A null value gives an empty string, so "(null)" is never shown.
            if (underlyingValue == null)
                return "";

            string display = null;
            try
            {
                // Each case either returns early with a fixed text for missing input or sets
                // display and falls through to the common return.
                switch (displayType)
                {
                    case RawValueType.Integer:
                        {
                            // A value that cannot be read as an integer shows as "0" rather than
                            // an empty string.
                            int? value = cF4SDHealthCardRawData.GetInteger(underlyingValue);
                            if (!value.HasValue)
                                return "0";
                            display = value.ToString();
                        }
                        break;
                    // The raw value is a fraction and is multiplied by 100; for example 0.0534
                    // gives "5.3 %", 0.5 gives "50 %", and 0 gives "0 %" because zero skips the
                    // decimal branch.
                    case RawValueType.Percent:
                        {
                            double? value = (cF4SDHealthCardRawData.GetDouble(underlyingValue) ?? 0) * 100;
                            var absValue = Math.Abs(value.Value);
                            if (absValue < 10 && value != 0)
                                display = ((double)value.Value).ToString("0.0") + " %";
                            else
                                display = ((double)value.Value).ToString("0") + " %";
                        }
                        break;
                    // The raw value is already in percent; for example 5.34 gives "5.3 %" and 42
                    // gives "42 %".
                    case RawValueType.RoundedPercent:
                        {
                            double? value = cF4SDHealthCardRawData.GetDouble(underlyingValue) ?? 0;
                            var absValue = Math.Abs(value.Value);
                            if (absValue < 10 && value != 0)
                                display = ((double)value.Value).ToString("0.0") + " %";
                            else
                                display = ((double)value.Value).ToString("0") + " %";
                        }
                        break;
                    // Divides the raw number by 100 and then applies the same
                    // one-decimal-below-ten rule as the other percent cases.
                    case RawValueType.PercentFrom0To1:
                        {
                            double? value = (cF4SDHealthCardRawData.GetDouble(underlyingValue) ?? 0) / 100;
                            var absValue = Math.Abs(value.Value);
                            if (absValue < 10 && value != 0)
                                display = ((double)value.Value).ToString("0.0") + " %";
                            else
                                display = ((double)value.Value).ToString("0") + " %";
                        }
                        break;
                    case RawValueType.Time:
                        DateTime? dt;
                        // A DateTime is used directly; any other value is read as a string and
                        // parsed, and an empty or unparseable value gives "".
                        if (underlyingValue is DateTime)
                        {
                            dt = (DateTime)underlyingValue;
                        }
                        else
                        {
                            var s = cF4SDHealthCardRawData.GetString(underlyingValue);

                            if (string.IsNullOrEmpty(s))
                                return "";
                            dt = cF4SDHealthCardRawData.GetDateTime(s);
                        }
                        if (!dt.HasValue)
                            return "";

                        DateTime dt1 = dt.Value;
                        // ToLocalTime treats a value whose Kind is Unspecified as UTC and leaves a
                        // value of Kind Local unchanged.
                        dt1 = dt1.ToLocalTime();
                        // The suffix comes from the language resources, so the time text depends
                        // on the current UI language.
                        string s2 = dt1.ToShortTimeString() + cMultiLanguageSupport.GetItem("Global.Time.Suffix");
                        display = s2;
                        break;
                    case RawValueType.Date:
                        DateTime? dt_;
                        if (underlyingValue is DateTime)
                        {
                            dt_ = (DateTime)underlyingValue;
                        }
                        else
                        {
                            var s = cF4SDHealthCardRawData.GetString(underlyingValue);

                            if (string.IsNullOrEmpty(s))
                                return "";
                            dt_ = cF4SDHealthCardRawData.GetDateTime(s);
                        }

                        if (!dt_.HasValue)
                            return "";

                        var tmp1 = dt_.Value;
                        tmp1 = tmp1.ToLocalTime();
                        var tmp2 = tmp1.ToShortDateString();
                        display = tmp2;
                        break;
                    case RawValueType.DateSinceDays:
                        // The integer is a number of days back from now; for example 3 gives the
                        // local date three days ago.
                        int? days = cF4SDHealthCardRawData.GetInteger(underlyingValue);
                        if (!days.HasValue)
                            return GetDisplayValue(DateTime.UtcNow, RawValueType.Date, false);

                        var now = DateTime.Now;
                        // DateTime.Now has Kind Local, so the recursive Date call leaves it
                        // unchanged when it converts to local time.
                        var dateSince = now.AddDays(-days.Value);
                        display = GetDisplayValue(dateSince, RawValueType.Date, false);
                        break;
                    case RawValueType.DateTime:
                        DateTime? dt2;
                        if (underlyingValue is DateTime)
                            dt2 = (DateTime)underlyingValue;
                        else
                        {
                            var s = cF4SDHealthCardRawData.GetString(underlyingValue);

                            if (string.IsNullOrEmpty(s))
                                return "";
                            dt2 = cF4SDHealthCardRawData.GetDateTime(s);
                        }

                        if (!dt2.HasValue)
                            return "";
                        var tmp3 = dt2.Value;
                        // Converted to local time like the Time and Date cases, then shown as
                        // short date and short time joined by a space.
                        tmp3 = tmp3.ToLocalTime();
                        var tut = tmp3.ToShortDateString();
                        var tyt = tmp3.ToShortTimeString();
                        var tet = tut + " " + tyt;
                        display = tet;
                        break;
                    case RawValueType.MiliSeconds:
                        // An unreadable value counts as zero and shows as "0 ms".
                        display = ConvertMillis(cF4SDHealthCardRawData.GetInteger64(underlyingValue) ?? 0);
                        break;
                    case RawValueType.Seconds:
                        // Scaled to milliseconds first; for example 90 seconds becomes 90000 and
                        // shows as "1:30 min".
                        display = ConvertMillis((cF4SDHealthCardRawData.GetInteger64(underlyingValue) ?? 0) * 1000);
                        break;
                    case RawValueType.Minutes:
                        // For example 150 minutes becomes 9000000 milliseconds and shows as "2h
                        // 30min".
                        display = ConvertMillis((cF4SDHealthCardRawData.GetInteger64(underlyingValue) ?? 0) * 60 * 1000);
                        break;
                    case RawValueType.Microseconds:
                        {
                            // Shown in milliseconds with one decimal below 100000 microseconds,
                            // for example 12345 gives "12.3 ms", and without decimals from there
                            // on, for example 250000 gives "250 ms".
                            long micros = (cF4SDHealthCardRawData.GetInteger64(underlyingValue) ?? 0);
                            var absValue = Math.Abs(micros);
                            if (absValue < 100000)
                                display = ((double)micros / 1000.0).ToString("0.0") + " ms";
                            else
                                display = ((double)micros / 1000.0).ToString("0") + " ms";
                        }
                        break;
                    case RawValueType.BytesPerSecond:
                        {
                            double bytes = cF4SDHealthCardRawData.GetDouble(underlyingValue) ?? 0;
                            var absValue = Math.Abs(bytes);
                            // Each unit switch happens at 1024 of the smaller unit; for example
                            // 1536 gives "1.5 kBps".
                            if (absValue < 2 * 512)
                                display = ((double)bytes).ToString("0") + " Bps";
                            else if (absValue < 2 * 512 * 1024)
                                display = ((double)bytes / 1024.0).ToString("0.0") + " kBps";
                            else if (absValue < 2 * 512 * 1024 * 1024)
                                display = ((double)bytes / 1024.0 / 1024.0).ToString("0.0") + " MBps";
                            else
                                display = ((double)bytes / 1024.0 / 1024.0 / 1024.0).ToString("0.0") + " GBps";
                        }
                        break;
                    case RawValueType.Bytes:
                        {
                            double bytes = cF4SDHealthCardRawData.GetDouble(underlyingValue) ?? 0;
                            var absValue = Math.Abs(bytes);
                            // Same thresholds as the bytes per second case: 1000 gives "1000 B",
                            // 1536 gives "1.5 kB", and 3221225472 gives "3.0 GB".
                            if (absValue < 2 * 512)
                                display = ((double)bytes).ToString("0") + " B";
                            else if (absValue < 2 * 512 * 1024)
                                display = ((double)bytes / 1024.0).ToString("0.0") + " kB";
                            else if (absValue < 2 * 512 * 1024 * 1024)
                                display = ((double)bytes / 1024.0 / 1024.0).ToString("0.0") + " MB";
                            else
                                display = ((double)bytes / 1024.0 / 1024.0 / 1024.0).ToString("0.0") + " GB";
                        }
                        break;

                    case RawValueType.RemainingDays:
                        DateTime? dateInput;
                        if (underlyingValue is DateTime)
                        {
                            dateInput = (DateTime)underlyingValue;
                        }
                        else
                        {
                            var s = cF4SDHealthCardRawData.GetString(underlyingValue);

                            if (string.IsNullOrEmpty(s))
                                return "";
                            dateInput = cF4SDHealthCardRawData.GetDateTime(s);
                        }

                        if (!dateInput.HasValue)
                            return "";
                        DateTime ddd = dateInput.Value;

                        // Counts whole days from the input to today's UTC midnight, moved back by
                        // referencDays; for example an input at noon three days before today's
                        // midnight gives 2.5 days, rounded up to "3".
                        var currentDate = DateTime.UtcNow.Date;
                        var timeDiff = currentDate.AddDays(-referencDays) - ddd;
                        // Ceiling rounds partial days up, and an input in the future gives a
                        // negative count.
                        var dayDiff = Math.Ceiling(timeDiff.TotalDays);
                        display = dayDiff.ToString();
                        break;
                    case RawValueType.MegaHertz:
                        {
                            // The value is in megahertz and is scaled to hertz before it is
                            // formatted.
                            display = GetDisplayMegaHertz(underlyingValue);
                        }
                        break;
                    case RawValueType.Hertz:
                        {
                            display = GetDisplayHertz(underlyingValue);
                        }
                        break;

                    case RawValueType.Hour:
                        {
                            // An unreadable value counts as zero hours.
                            var hours = cF4SDHealthCardRawData.GetDouble(underlyingValue);
                            if (hours == null)
                                hours = 0;

                            // Below 24 hours the fraction is cut off, for example 5.5 gives "5h";
                            // from 24 on, whole days and the rest are shown, for example 48 gives
                            // "2d" and 50 gives "2d 2h".
                            if (hours < 24)
                            {
                                display = ((int)hours).ToString() + "h";
                            }
                            else
                            {
                                var dayCount = (int)(hours / 24);
                                var remHours = hours % 24;
                                if (remHours == 0)
                                {
                                    display = dayCount + "d";
                                }
                                else
                                {
                                    display = String.Format("{0}d {1}h", dayCount, remHours);
                                }
                            }
                        }
                        break;
                    case RawValueType.Default:
                    default:
                        // Unknown or default types use the value's own ToString output.
                        display = underlyingValue.ToString();
                        break;
                }
            }
            catch (Exception E)
            {
                cLogManager.LogException(E, LogLevels.Error);
            }

            return display;
        }

        /// <summary>
        /// Picks an SI prefix by comparing the value in hertz against powers of ten. From 1000
        /// upward it shows two decimals, for example 1500 gives "1.50 kHz" and 2400000000 gives
        /// "2.40 GHz", while 850 gives "850 Hz".
        /// </summary>
        private static string GetDisplayHertz(object UnderlyingValue)
        {
            try
            {
                double? Value = cF4SDHealthCardRawData.GetDouble(UnderlyingValue, 0);
                if (!Value.HasValue)
                    return string.Empty;

                if (Value.Value < 1e-9)
                    return Value.Value.ToString("0") + " nHz";
                if (Value.Value < 1e-6)
                    return Value.Value.ToString("0") + " µHz";
                if (Value.Value < 1e-3)
                    return Value.Value.ToString("0") + " mHz";

                if (Value.Value < 1000)
                    return Value.Value.ToString("0") + " Hz";

                if (Value.Value < 1e6)
                    return (Value.Value / 1000).ToString("0.00") + " kHz";
                if (Value.Value < 1e9)
                    return (Value.Value / 1e6).ToString("0.00") + " MHz";
                if (Value.Value < 1e12)
                    return (Value.Value / 1e9).ToString("0.00") + " GHz";

                return (Value.Value / 1e12).ToString("0.00") + " THz";
            }
            catch (Exception E)
            {
                cLogManager.LogException(E, LogLevels.Error);
            }

            // Reached only after a logged exception, so a failure shows as an empty string.
            return string.Empty;

        }

        /// <summary>
        /// Converts a value in megahertz to hertz and reuses GetDisplayHertz; for example 2400
        /// becomes 2.4e9 Hz and shows as "2.40 GHz".
        /// </summary>
        private static string GetDisplayMegaHertz(object UnderlyingValue)
        {
            try
            {
                double? Value = cF4SDHealthCardRawData.GetDouble(UnderlyingValue, 0);
                if (!Value.HasValue)
                    return string.Empty;

                return GetDisplayHertz(Value.Value * 1e6);
            }
            catch (Exception E)
            {
                cLogManager.LogException(E, LogLevels.Error);
            }

            return string.Empty;
        }
        #endregion

        #region cHealthCardStateBase-Interface

        /// <summary>
        /// Gathers the table names this state reads from: its own value source, the editing info,
        /// plain details and both chart kinds. Subclasses can override it to add more. Duplicates
        /// are not removed. If an exception occurs it is logged and the tables collected so far are
        /// returned.
        /// </summary>
        public virtual List<string> GetRequiredTables()
        {
            var result = new List<string>();

            try
            {
                if (DatabaseInfo != null)
                    result.Add(DatabaseInfo.ValueTable);

                if (EditInfo != null)
                    result.AddRange(EditInfo.GetRequiredTables());

                // Only cHealthCardDetails exposes a Table here; a cHealthCardDetailsValued in
                // Details adds nothing.
                if ((Details as cHealthCardDetails) is cHealthCardDetails cardDetails && cardDetails.Table != null)
                    result.Add(cardDetails.Table);

                if(DetailedChartDetails?.ValueTable != null)
                    result.Add(DetailedChartDetails.ValueTable);

                if (ChartDetails?.ValueTable != null)
                    result.Add(ChartDetails.ValueTable);
            }
            catch (Exception E)
            {
                cLogManager.LogException(E, LogLevels.Error);
            }

            return result;
        }

        #endregion

        #region Subclasses
        /// <summary>
        /// Groups a state and a translator as the value type of StateProcessingRequirements; both
        /// fields are public and start out null.
        /// </summary>
        public class cStateProcessingRequirements
        {
            public cHealthCardStateBase tresholdState;
            public cHealthCardTranslator translation;
        }
        #endregion
    }

}
