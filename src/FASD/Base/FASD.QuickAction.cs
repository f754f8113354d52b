/*
 * Builds an in-memory catalogue of quick actions from an XML configuration element.
 * cFasdQuickActions finds the QuickActions child and sends each element child to a factory keyed
 * on the element name. The factory builds one of several cFasdQuickAction subclasses. Each
 * constructor chains to its base, reads its own attributes and child elements, and sets IsValid.
 * The cXmlParser passed through every constructor is shared state: each nested element read is
 * wrapped in EnterElement/LeaveElement, and each repeated child ends with SelectElementNext, so
 * those calls must stay paired and in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

using LORDALIX.Logging;
using LORDALIX.XML;

namespace LORDALIX.FASD.Base
{
    /// <summary>
    /// Loads the top-level QuickActions collection and keeps only valid, uniquely named entries, in
    /// the order they appear in the XML.
    /// </summary>
    public class cFasdQuickActions : IConfigNodeValidation
    {
        #region Config Data

        /// <summary>
        /// List of all QuickActions of this element.
        /// </summary>
        public Dictionary<string, cFasdQuickAction> QuickActions
        {
            get;
            set;
        }
        #endregion

        #region XML Loader

        /// <summary>
        /// Maps an element name, compared in lower case so any letter case matches, to the quick
        /// action subclass that parses it. Unknown names return null, and the caller skips those
        /// elements without a message.
        /// </summary>
        private cFasdQuickAction GetQuickActionByName(string quickActionName, XmlElement XNode, cXmlParser Parser)
        {
            switch (quickActionName.ToLowerInvariant())
            {
                case "quickaction-local-script":
                    return new cFasdQuickActionLocalScript(XNode, Parser);

                case "quickaction-local-cmd":
                    return new cFasdQuickActionLocalCmd(XNode, Parser);

                case "quickaction-local-webrequest":
                    return new cF4sdQuickActionLocalWebRequest(XNode, Parser);

                case "quickaction-remote-user":
                    return new cF4sdQuickActionRemoteUser(XNode, Parser);
                
                case "quickaction-remote-computer":
                    return new cF4sdQuickActionRemoteComputer(XNode, Parser);
                
                case "quickaction-chained":
                    return new cF4sdQuickActionChained(XNode, Parser);

                case "quickaction-demo":
                    return new cF4sdQuickActionDemo(XNode, Parser);

                case "quickaction-server":
                    return new cF4sdQuickActionServer(XNode, Parser);

                case "quickaction-native":
                    return new FasdNativeQuickAction(XNode, Parser);

                default:
                    return null;
            }
        }

       /// <summary>
        /// Constructor reads parameters from element node.<br />
        /// </summary>
        /// <param name="XNode"></param>
        /// <param name="Parser"></param>
        public cFasdQuickActions(XmlElement XNode, cXmlParser Parser)
        {
            // The method handle is fetched only when debug logging is on, and the same null check
            // later decides whether the end of the method is logged.
            System.Reflection.MethodBase method = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                method = System.Reflection.MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(method);
            }

            // The do/while(false) block lets any failed check break straight to the end-of-method
            // logging without nested ifs.
            do
            {
                if (XNode == null) break;

                try
                {
                    Parser.EnterElement("QuickActions");
                    XmlNode XQuickActionsNode = XNode.SelectSingleNode("QuickActions");
                    // If the QuickActions element is missing, QuickActions stays null and IsValid
                    // stays false.
                    if (!(XQuickActionsNode is XmlElement XQuickActions))
                    {
                        Parser.AddMessage(XNode, $"The <{XNode.Name}> element contains no 'QuickActions' element.", LogLevels.Error);
                        break;
                    }

                    // The dictionary is created only after the container element is found, so
                    // callers can tell a missing section (null) from an empty one.
                    QuickActions = new Dictionary<string, cFasdQuickAction>();

                    // Sort the config node's quick actions by XML node order.
                    List<XmlNode> XChildNodes = XQuickActions.ChildNodes.Cast<XmlNode>().Where(node => node is XmlElement).ToList();
                    // GroupBy keeps the groups in the order each element name first appears, so
                    // all elements of one kind are parsed inside a single
                    // EnterElement/LeaveElement pair for that name.
                    var groupedXChildNodes = XChildNodes.GroupBy(node => node.Name);
                    // Keyed by each element's position among the element children, so actions
                    // parsed group by group can be put back into document order.
                    var dctSortedQuickActions = new SortedDictionary<int, cFasdQuickAction>();
                    foreach (var grpQuickActionNodes in groupedXChildNodes)
                    {
                        try
                        {
                            XmlNodeList XQuickActions2 = XQuickActionsNode.SelectNodes(grpQuickActionNodes.Key);

                            Parser.EnterElement(grpQuickActionNodes.Key);
                            foreach (XmlElement childNode in grpQuickActionNodes)
                            {
                                try
                                {
                                    // The base constructor of each subclass has already set
                                    // IsValid by the time it returns, so validity can be checked
                                    // right away.
                                    cFasdQuickAction quickAction = GetQuickActionByName(grpQuickActionNodes.Key, childNode, Parser);
                                    // A continue inside the try still runs the finally, so the
                                    // parser advances past skipped or invalid elements as well.
                                    if (quickAction == null || !quickAction.IsValid) continue;
                                    // On a duplicate name, the first action parsed under that name
                                    // is kept and later ones only cause a warning.
                                    if (quickAction.Name == null)
                                        continue;
                                    else if (QuickActions.ContainsKey(quickAction.Name))
                                        Parser.AddDuplicateName(childNode, quickAction.Name, LogLevels.Warning);
                                    else
                                    {
                                        QuickActions.Add(quickAction.Name, quickAction);
                                        // Example: children cmd A, demo B, cmd C give indexes 0,
                                        // 1, 2. The cmd group adds A(0) and C(2) and the demo
                                        // group adds B(1), so the sorted values come out as A, B,
                                        // C.
                                        int sortIndex = XChildNodes.IndexOf(childNode);
                                        dctSortedQuickActions.Add(sortIndex, quickAction);
                                    }
                                }
                                catch (Exception exp)
                                {
                                    cLogManager.LogException(exp, LogLevels.Error);
                                }
                                finally { Parser.SelectElementNext(); }
                            }
                            // Runs after every group, so QuickActions is rebuilt from all entries
                            // accepted so far, inserted in index order. The next group's
                            // ContainsKey check therefore still sees every earlier name.
                            // ToDictionary cannot meet a duplicate key here because duplicates
                            // were rejected above.
                            QuickActions = dctSortedQuickActions.Values.ToDictionary(quickAction => quickAction.Name, quickAction => quickAction);
                        }
                        catch (Exception exp)
                        {
                            // A failure within one group is logged, and the remaining groups are
                            // still parsed.
                            cLogManager.LogException(exp, LogLevels.Error);
                        }
                        finally { Parser.LeaveElement(grpQuickActionNodes.Key); }
                    }

                    // Set even when single entries or whole groups failed inside their own try
                    // blocks. Only a missing container or an exception outside the per-group
                    // handling leaves the collection invalid.
                    IsValid = true;
                }
                catch (Exception exp)
                {
                    cLogManager.LogException(exp, LogLevels.Error);
                }
                finally { Parser.LeaveElement("QuickActions"); }

            } while (false);

            // Pairs with the begin logging above and runs on every path, including break and
            // caught exceptions.
            if (method != null) cLogManager.LogMethodEnd(method);
        }

        /// <summary>
        /// Defaults to false, so a null node or a missing QuickActions element leaves the
        /// collection invalid.
        /// </summary>
        public bool IsValid { get; private set; }  = false;

        #endregion
    }

    /// <summary>
    /// Shared base for every quick action type. It holds the settings common to all types and
    /// parses them after the menu item base has read its own part.
    /// </summary>
    public abstract class cFasdQuickAction : cFasdBaseConfigMenuItem
    {
        /// <summary>
        /// Parameterless constructor for derived types that do not load from XML. It reads nothing
        /// and leaves every setting at its default.
        /// </summary>
        protected cFasdQuickAction() { }
        /// <summary>
        /// Each subclass returns a fixed identifier for its kind, for example "LocalCmd" or
        /// "DemoAction".
        /// </summary>
        public abstract string GetTypeName();

        #region Config Data

        public string Parameters { get; set; }

        public string CheckNamedParameter { get; set; }
        /// <summary>
        /// Stays null unless a CheckNamedParameterValues element exists. When it does, the list
        /// holds the inner text of each CheckNamedParameterValue child in document order.
        /// </summary>
        public List<string> CheckNamedParameterValues { get; set; }

        public string CheckFilePath { get; set; }

        public string CheckRegistryEntry { get; set; }

        public bool RunImmediate { get; set; } = false;

        public enumQuickActionExecutionType ExecutionType { get; set; }
        public enumQuickActionResultType ResultType { get; set; }

        /// <summary>
        /// Keyed by ParameterName, and null when the XML has no AdjustableParameters element.
        /// </summary>
        public Dictionary<string, cAdjustableParameter> AdjustableParameters { get; set; }

        /// <summary>
        /// Keyed by ValueName, and null when the XML has no ColumnOutputFormattings element.
        /// </summary>
        public Dictionary<string, cColumnOutputFormatting> ColumnOutputFormattings { get; set; }

        /// <summary>
        /// Stays false when there is no ColumnOutputFormattings element. Otherwise the constructor
        /// sets it from the attribute or from the action's subtype.
        /// </summary>
        public bool ShowAllOutputContent { get; set; } = false;

        #endregion

        #region XML Loader

        /// <summary>
        /// Constructor reads parameters from element node.<br />
        /// </summary>
        /// <param name="XNode"></param>
        /// <param name="Parser"></param>
        public cFasdQuickAction(XmlElement XNode, cXmlParser Parser) : base(XNode, Parser)
        {
            try
            {
                do
                {
                    // Continue only if the menu item base parsed successfully. Resetting to false
                    // means any break or exception below leaves the action invalid, and only a
                    // full pass reaches the true at the end.
                    if (!IsValid) break;
                    IsValid = false;

                    Id = cXmlParser.GetGuidFromXmlAttribute(XNode, "Id");
                    RunImmediate = cXmlParser.GetBoolFromXmlAttribute(XNode, "RunImmediate");

                    // The XML attribute is named Params, not Parameters.
                    Parameters = cXmlParser.GetStringFromXmlAttribute(XNode, "Params", null);

                    CheckNamedParameter = cXmlParser.GetStringFromXmlAttribute(XNode, "CheckNamedParameter", null);

                    CheckFilePath = cXmlParser.GetStringFromXmlAttribute(XNode, "CheckFilePath", null);
                    CheckRegistryEntry = cXmlParser.GetStringFromXmlAttribute(XNode, "CheckRegistryEntry", null);
                    ExecutionType = cXmlParser.GetEnumFromAttribute<enumQuickActionExecutionType>(XNode, "ExecutionType", enumQuickActionExecutionType.Undefined);
                    ResultType = cXmlParser.GetEnumFromAttribute<enumQuickActionResultType>(XNode, "ResultType", enumQuickActionResultType.Undefined);

                    XmlNode XNameValuesNode = XNode.SelectSingleNode("CheckNamedParameterValues");
                    // The pattern match also rejects a non-element node, so the separate null
                    // check does not change the result.
                    if (XNameValuesNode != null && XNameValuesNode is XmlElement XCheckNamedParameterValuesNode)
                    {
                        Parser.EnterElement("CheckNamedParameterValues");
                        XmlNodeList XCheckNamedParameterValues = XCheckNamedParameterValuesNode.SelectNodes("CheckNamedParameterValue");

                        // The inner Enter/Leave pair for CheckNamedParameterValue runs only when
                        // the node list is non-null. It is nested inside the pair for the
                        // container element, so the Leave calls come in reverse order.
                        if (XCheckNamedParameterValues != null)
                        {
                            CheckNamedParameterValues = new List<string>();
                            Parser.EnterElement("CheckNamedParameterValue");
                            foreach (var node in XCheckNamedParameterValues)
                            {
                                // Non-element nodes are skipped before the try, so
                                // SelectElementNext is called only for element nodes.
                                if (!(node is XmlElement XCheckNamedParameterValueNode)) continue;
                                try
                                {
                                    CheckNamedParameterValues.Add(XCheckNamedParameterValueNode.InnerText);
                                }
                                catch (Exception exp)
                                {
                                    cLogManager.LogException(exp, LogLevels.Error);
                                }
                                finally { Parser.SelectElementNext(); }
                            }
                            Parser.LeaveElement("CheckNamedParameterValue");
                        }
                        Parser.LeaveElement("CheckNamedParameterValues");
                    }

                    XmlNode XAdjustableParametersNode = XNode.SelectSingleNode("AdjustableParameters");
                    if (XAdjustableParametersNode != null && XAdjustableParametersNode is XmlElement XAdjustableParameters)
                    {
                        try
                        {
                            Parser.EnterElement("AdjustableParameters");
                            this.AdjustableParameters = new Dictionary<string, cAdjustableParameter>();
                            // As with the quick actions themselves, children are grouped by
                            // element name, and a factory on cAdjustableParameter picks the
                            // parameter type from that name.
                            List<XmlNode> XChildNodes = XAdjustableParameters.ChildNodes.Cast<XmlNode>().Where(node => node is XmlElement).ToList();
                            var groupedXChildNodes = XChildNodes.GroupBy(node => node.Name);

                            foreach (var grpChildNodesByName in groupedXChildNodes)
                            {
                                string elementName = grpChildNodesByName.Key;

                                Parser.EnterElement(elementName);
                                foreach (XmlElement childNode in grpChildNodesByName)
                                {
                                    try
                                    {
                                        cAdjustableParameter adjustableParameter = cAdjustableParameter.GetAdjustableParameterByName(elementName, childNode, Parser);
                                        if (!adjustableParameter.IsValid) continue;
                                        // Duplicate parameter names are reported at Error level,
                                        // while duplicate quick action names only get a warning.
                                        // In both cases the first entry wins.
                                        if (this.AdjustableParameters.ContainsKey(adjustableParameter.ParameterName))
                                            Parser.AddDuplicateName(childNode, adjustableParameter.ParameterName, LogLevels.Error);
                                        else
                                            this.AdjustableParameters.Add(adjustableParameter.ParameterName, adjustableParameter);
                                    }
                                    catch (Exception exp)
                                    {
                                        cLogManager.LogException(exp, LogLevels.Error);
                                    }
                                    finally { Parser.SelectElementNext(); }
                                }
                                Parser.LeaveElement(elementName);
                            }
                        }
                        catch (Exception exp)
                        {
                            cLogManager.LogException(exp, LogLevels.Error);
                        }
                        finally { Parser.LeaveElement("AdjustableParameters"); }
                    }

                    XmlNode XColumnOutputFormattingsNode = XNode.SelectSingleNode("ColumnOutputFormattings");
                    XmlElement XColumnOutputFormattings = XColumnOutputFormattingsNode as XmlElement;

                    if (XColumnOutputFormattings != null)
                    {
                        // An explicit ShowAllOutputContent attribute wins. Without it, the value
                        // defaults to true for local and remote action types and false for every
                        // other type.
                        if (XColumnOutputFormattings.HasAttribute("ShowAllOutputContent"))
                            ShowAllOutputContent = cXmlParser.GetBoolFromXmlAttribute(XColumnOutputFormattingsNode, "ShowAllOutputContent");
                        else
                            ShowAllOutputContent = this is cFasdQuickActionLocal || this is cF4sdQuickActionRemote;
                    }

                    // This checks the same element as above, so output formattings are parsed only
                    // when the ShowAllOutputContent decision was made as well.
                    if (XColumnOutputFormattingsNode is XmlElement)
                    {
                        Parser.EnterElement("ColumnOutputFormattings");
                        this.ColumnOutputFormattings = new Dictionary<string, cColumnOutputFormatting>();
                        XmlNodeList XColumnOutputFormatting = (XColumnOutputFormattingsNode as XmlElement).SelectNodes("ColumnOutputFormatting");
                        // An empty ColumnOutputFormattings element still leaves an empty, non-null
                        // dictionary.
                        if (XColumnOutputFormatting != null && XColumnOutputFormatting.Count > 0)
                        {
                            Parser.EnterElement("ColumnOutputFormatting");
                            foreach (var node in XColumnOutputFormatting)
                            {
                                try
                                {
                                    XmlElement XNode_Input = node as XmlElement;
                                    if (XNode_Input == null) continue;
                                    cColumnOutputFormatting columnOutputFormatting = new cColumnOutputFormatting(XNode_Input, Parser);
                                    if (!columnOutputFormatting.IsValid) continue;
                                    // Formattings are keyed by ValueName. A second entry with the
                                    // same ValueName is reported and dropped.
                                    if (this.ColumnOutputFormattings.ContainsKey(columnOutputFormatting.ValueName))
                                        Parser.AddDuplicateName(XNode_Input, columnOutputFormatting.ValueName, LogLevels.Error);
                                    else
                                        this.ColumnOutputFormattings.Add(columnOutputFormatting.ValueName, columnOutputFormatting);
                                }
                                catch (Exception exp)
                                {
                                    cLogManager.LogException(exp, LogLevels.Error);
                                }
                                finally { Parser.SelectElementNext(); }
                            }
                            Parser.LeaveElement("ColumnOutputFormatting");
                        }
                        Parser.LeaveElement("ColumnOutputFormattings");
                    }

                    // Reached only when no break or exception happened, so the subclass
                    // constructors that check IsValid continue only after this point.
                    IsValid = true;
                }
                while (false);
            }
            catch (Exception exp)
            {
                // An exception here leaves IsValid false. That was set before parsing started, so
                // derived constructors that check it stop early.
                cLogManager.LogException(exp, LogLevels.Error);
            }
        }
        #endregion

        /// <summary>
        /// Quick actions without their own icon setting use the function-bolt internal icon.
        /// </summary>
        public override cFasdIcon GetDefaultIcon()
        {
            cFasdIcon icon = new cFasdIcon(enumInternIcon.misc_functionBolt);
            return icon;
        }
    }

    /// <summary>
    /// Quick action whose identity comes only from the NativeName attribute, which also becomes its
    /// Name.
    /// </summary>
    public class FasdNativeQuickAction : cFasdQuickAction
    {
        public string NativeName { get; set; }

        public FasdNativeQuickAction(XmlElement xNode, cXmlParser parser) 
            : base(xNode, parser)
        {
            // Name is replaced by NativeName, so this value is the key the collection loader uses
            // for duplicate detection.
            Name = NativeName = cXmlParser.GetStringFromXmlAttribute(xNode, "NativeName", null);
            // Validity here depends only on NativeName being non-empty and replaces whatever the
            // base constructors decided.
            IsValid = !String.IsNullOrEmpty(NativeName);
        }

        public override string GetTypeName() => "Native";
    }

    /// <summary>
    /// Base for action types that run on the local machine. It adds two launch flags and makes
    /// ShowAllOutputContent default to true.
    /// </summary>
    public abstract class cFasdQuickActionLocal : cFasdQuickAction
    {
        public bool StartWithAlternateCredentials { get; set; }
        public bool RequireAdministrator { get; set; }

        #region XML Loader

        /// <summary>
        /// Constructor reads parameters from element node.<br />
        /// </summary>
        /// <param name="XNode"></param>
        /// <param name="Parser"></param>
        public cFasdQuickActionLocal(XmlElement XNode, cXmlParser Parser) : base(XNode, Parser)
        {
            try
            {
                do
                {
                    // Uses the same gate as the base: stop if earlier parsing failed, and stay
                    // invalid until both flags have been read.
                    if (!IsValid) break;
                    IsValid = false;

                    StartWithAlternateCredentials = cXmlParser.GetBoolFromXmlAttribute(XNode, "StartWithAlternateCredentials");
                    RequireAdministrator = cXmlParser.GetBoolFromXmlAttribute(XNode, "RequireAdministrator");
                    IsValid = true;
                }
                while (false);
            }
            catch (Exception exp)
            {
                cLogManager.LogException(exp, LogLevels.Error);
            }
        }
        #endregion
    }

    /// <summary>
    /// Quick action described by the Action, Category and ParameterType attributes, each of which
    /// may be null.
    /// </summary>
    public class cF4sdQuickActionServer : cFasdQuickAction
    {
        public string Action { get; set; }

        public string Category { get; set; }

        public string ParameterType { get; set; }

        public cF4sdQuickActionServer(XmlElement XNode, cXmlParser Parser) : base(XNode, Parser)
        {
            try
            {
                do
                {
                    if (!IsValid) break;
                    IsValid = false;

                    // These null checks come after the base constructors have already used XNode.
                    // They guard only the attribute reads below.
                    if (XNode == null) break;
                    if (Parser == null) break;

                    Action = cXmlParser.GetStringFromXmlAttribute(XNode, "Action", null);
                    Category = cXmlParser.GetStringFromXmlAttribute(XNode, "Category", null);
                    ParameterType = cXmlParser.GetStringFromXmlAttribute(XNode, "ParameterType", null);

                    IsValid = true;
                }
                while (false);
            }
            catch (Exception exp)
            {
                cLogManager.LogException(exp, LogLevels.Error);
            }
        }

        public override string GetTypeName()
        {
            return "ServerAction";
        }
    }

    /// <summary>
    /// Local action whose script body comes from a required Script child element. The body may be
    /// given as base64.
    /// </summary>
    public class cFasdQuickActionLocalScript : cFasdQuickActionLocal
    {
        public bool IsBase64 { get; set; } = false;

        public string Script { get; set; }

        public byte[] ScriptBinary { get; set; }

        #region XML Loader

        /// <summary>
        /// Constructor reads parameters from element node.<br />
        /// </summary>
        /// <param name="XNode"></param>
        /// <param name="Parser"></param>
        public cFasdQuickActionLocalScript(XmlElement XNode, cXmlParser Parser) : base(XNode, Parser)
        {
            try
            {
                do
                {
                    // Stops when the node is null or the base constructors failed.
                    if (XNode == null || !IsValid) break;
                    IsValid = false;

                    XmlNode XActionNode = XNode.SelectSingleNode("Script");
                    XmlElement XSingleAction = XActionNode as XmlElement;

                    // A missing Script element is reported and leaves the action invalid.
                    if (XSingleAction == null)
                    {
                        Parser.AddMessage(XNode, $"The <{XNode.Name}> element contains no 'Script' element.", LogLevels.Error);
                        break;
                    }
                    Parser.EnterElement("Script");

                    // Content is read before IsBase64, so an empty element is rejected whether or
                    // not it is encoded.
                    Script = cXmlParser.GetInnerTextFromXmlElement(XActionNode);
                    if (string.IsNullOrEmpty(Script))
                    {
                        Parser.AddMessage(XSingleAction, $"The <{XSingleAction.Name}> element has no content.", LogLevels.Error);
                        break;
                    }

                    // The IsBase64 flag is an attribute of the Script element, not of the quick
                    // action element.
                    IsBase64 = cXmlParser.GetBoolFromXmlAttribute(XActionNode, "IsBase64");
                    if (IsBase64)
                    {
                        // The decoded bytes are kept in ScriptBinary, and Script is replaced with
                        // their UTF-8 text. Text that is not valid base64 makes FromBase64String
                        // throw, and the catch below leaves the action invalid.
                        ScriptBinary = Convert.FromBase64String(Script);
                        Script = System.Text.Encoding.UTF8.GetString(ScriptBinary);
                    }

                    IsValid = true;
                }
                while (false);
            }
            catch (Exception exp)
            {
                cLogManager.LogException(exp, LogLevels.Error);
            }
            finally { Parser.LeaveElement("Script"); }
        }
        #endregion

        public override string GetTypeName()
        {
            return "LocalScript";
        }
    }

    /// <summary>
    /// Local action defined by a Cmd attribute and a DontUseShell flag. A missing Cmd attribute
    /// leaves Cmd null without making the action invalid.
    /// </summary>
    public class cFasdQuickActionLocalCmd : cFasdQuickActionLocal
    {
        public string Cmd { get; set; }
        public bool DontUseShell { get; set; }

        #region XML Loader

        /// <summary>
        /// Constructor reads parameters from element node.<br />
        /// </summary>
        /// <param name="XNode"></param>
        /// <param name="Parser"></param>
        public cFasdQuickActionLocalCmd(XmlElement XNode, cXmlParser Parser) : base(XNode, Parser)
        {
            try
            {
                do
                {
                    if (XNode == null || !IsValid) break;
                    IsValid = false;

                    Cmd = cXmlParser.GetStringFromXmlAttribute(XNode, "Cmd", null);
                    DontUseShell = cXmlParser.GetBoolFromXmlAttribute(XNode, "DontUseShell");

                    IsValid = true;
                }
                while (false);
            }
            catch (Exception exp)
            {
                cLogManager.LogException(exp, LogLevels.Error);
            }
        }
        #endregion


        public override string GetTypeName()
        {
            return "LocalCmd";
        }
    }

    /// <summary>
    /// Local action that builds a web request from one required QueryString element and any number
    /// of QueryParameter elements.
    /// </summary>
    public class cF4sdQuickActionLocalWebRequest : cFasdQuickActionLocal
    {
        public string BrowserName { get; set; }
        public cQueryObject QueryString { get; set; }        
        /// <summary>
        /// Created at construction, so it is an empty list rather than null when there are no
        /// QueryParameter elements.
        /// </summary>
        public List<cQueryObject> QueryParameters { get; set; } = new List<cQueryObject>();

        #region XML Loader

        /// <summary>
        /// Constructor reads parameters from element node.<br />
        /// </summary>
        /// <param name="XNode"></param>
        /// <param name="Parser"></param>
        public cF4sdQuickActionLocalWebRequest(XmlElement XNode, cXmlParser Parser) : base(XNode, Parser)
        {
            try
            {
                do
                {
                    // This constructor does not check the IsValid value left by the base
                    // constructors before it parses.
                    if (XNode == null || Parser == null) break;
                    {
                        this.BrowserName = cXmlParser.GetStringFromXmlAttribute(XNode, "Browser", null);

                        XmlNode XNode_QueryStringNode = XNode.SelectSingleNode("QueryString");
                        XmlElement XNode_QueryString = XNode_QueryStringNode as XmlElement;

                        if (XNode_QueryString != null)
                        {
                            Parser.EnterElement("QueryString");
                            // The QueryString element is parsed with the same rules as each query
                            // parameter.
                            QueryString = new cQueryObject(XNode_QueryString, Parser);
                            Parser.LeaveElement("QueryString");
                        }

                        // A QueryString element is required; without one, or when it is invalid,
                        // the action is invalid.
                        if (this.QueryString == null || !this.QueryString.IsValid)
                        {
                            Parser.AddMessage(XNode, "There was no valid <QueryString> element found.", LogLevels.Error);
                            IsValid = false;
                            break;
                        }

                        // QueryParameter elements are read as direct children of the action
                        // element, not from a container element.
                        XmlNodeList XNode_QueryParameters = XNode.SelectNodes("QueryParameter");
                        if (XNode_QueryParameters != null && XNode_QueryParameters.Count > 0)
                        {
                            Parser.EnterElement("QueryParameter");
                            foreach (var node in XNode_QueryParameters)
                            {
                                try
                                {
                                    XmlElement XNode_Input = node as XmlElement;
                                    if (XNode_Input == null) continue;
                                    var actionParameter = new cQueryObject(XNode_Input, Parser);
                                    // Invalid query parameters are dropped here without a further
                                    // message; cQueryObject reports its own reason for the
                                    // failure.
                                    if (actionParameter.IsValid)
                                        this.QueryParameters.Add(actionParameter);
                                }
                                catch (Exception exp)
                                {
                                    cLogManager.LogException(exp, LogLevels.Error);
                                }
                                finally { Parser.SelectElementNext(); }
                            }
                            Parser.LeaveElement("QueryParameter");
                        }

                    }
                    // Reached only when a valid QueryString was found, because that check breaks
                    // out and leaves IsValid false.
                    IsValid = true;
                }
                while (false);
            }
            catch (Exception exp)
            {
                cLogManager.LogException(exp, LogLevels.Error);
            }
        }
        #endregion

        public override string GetTypeName()
        {
            return "WebRequest";
        }
    }

    /// <summary>
    /// Action that returns configured results, with optional simulated timing and measure data,
    /// instead of doing real work.
    /// </summary>
    public class cF4sdQuickActionDemo : cFasdQuickAction
    {
        public string DemoResult { get; set; } = null;
        public enumQuickActionSuccess QuickActionSuccess { get; set; } = enumQuickActionSuccess.finished;

        public enumQuickActionExecutionType QuickActionType { get; set; } = enumQuickActionExecutionType.Undefined;

        public int SimulatedClientConnect { get; set; } = 0;
        public int SimulatedRuntime { get; set; } = 0;

        /// <summary>
        /// Filled by the remote action's measure loader, which reads the configured measures.
        /// </summary>
        public Dictionary<int, cF4sdQuickActionMeasure> QuickActionMeasures { get; set; } = new Dictionary<int, cF4sdQuickActionMeasure>();

        /// <summary>
        /// Measures that have performed already before the demo quick action started.
        /// </summary>
        public Dictionary<int, cF4sdQuickActionRevision.cMeasure> QuickActionMeasureResults { get; set; } = new Dictionary<int, cF4sdQuickActionRevision.cMeasure>();

        #region XML Loader

        /// <summary>
        /// Constructor reads parameters from element node.<br />
        /// </summary>
        /// <param name="XNode"></param>
        /// <param name="Parser"></param>
        public cF4sdQuickActionDemo(XmlElement XNode, cXmlParser Parser) : base(XNode, Parser)
        {
            try
            {
                do
                {
                    if (XNode == null || Parser == null) break;
                    this.SimulatedClientConnect = cXmlParser.GetIntegerFromXmlAttribute(XNode, "SimulatedClientConnect", 0);
                    this.SimulatedRuntime = cXmlParser.GetIntegerFromXmlAttribute(XNode, "SimulatedRuntime", 0);

                    // Client-connect time counts only together with a positive runtime. For
                    // example, SimulatedClientConnect="5" with SimulatedRuntime="0" leaves both at
                    // 0.
                    if (SimulatedRuntime <= 0) this.SimulatedClientConnect = 0;

                    // The simulated type comes from a Type attribute, separate from the
                    // ExecutionType attribute read by the base class.
                    this.QuickActionType = cXmlParser.GetEnumFromAttribute<enumQuickActionExecutionType>(XNode, "Type", enumQuickActionExecutionType.Undefined);

                    XmlNode XDemoNode = XNode.SelectSingleNode("DemoResult");
                    XmlElement XDemo = XDemoNode as XmlElement;

                    if (XDemo != null)
                    {
                        Parser.EnterElement("DemoResult");
                        DemoResult = cXmlParser.GetInnerTextFromXmlElement(XDemo);
                        // When there is no DemoResult element, DemoResult stays null and the
                        // outcome stays finished.
                        this.QuickActionSuccess = cXmlParser.GetEnumFromAttribute<enumQuickActionSuccess>(XDemo, "Result", enumQuickActionSuccess.finished);
                        Parser.LeaveElement("DemoResult");
                    }

                    this.QuickActionMeasures = cF4sdQuickActionRemote.LoadQuickActionMeasures(XNode, Parser);
                    // This calls the private loader below, which reads QuickActionMeasureResult
                    // entries, not the measures loaded just above.
                    this.QuickActionMeasureResults = LoadQuickActionMeasures(XNode, Parser);

                    IsValid = true;
                }
                while (false);
            }
            catch (Exception exp)
            {
                cLogManager.LogException(exp, LogLevels.Error);
            }
        }

        /// <summary>
        /// Reads QuickActionMeasureResult children into a dictionary keyed by their integer Id. It
        /// returns an empty dictionary, never null, when the section is missing or an exception
        /// occurs.
        /// </summary>
        private Dictionary<int, cF4sdQuickActionRevision.cMeasure> LoadQuickActionMeasures(XmlElement XNode, cXmlParser Parser)
        {
            var retMeasures = new Dictionary<int, cF4sdQuickActionRevision.cMeasure>();
            try
            {
                XmlNode XMeasuresNode = XNode.SelectSingleNode("QuickActionMeasureResults");
                if (XMeasuresNode != null)
                {
                    Parser.EnterElement("QuickActionMeasureResults");
                    XmlNodeList XMeasures = XMeasuresNode.SelectNodes("QuickActionMeasureResult");
                    if (XMeasures != null && XMeasures.Count > 0)
                    {
                        Parser.EnterElement("QuickActionMeasureResult");
                        foreach (var node in XMeasures)
                        {
                            if (!(node is XmlElement XMeasureNode)) continue;
                            try
                            {
                                var measureResult = new cF4sdQuickActionRevision.cMeasure();
                                // -1 is the fallback, so a missing, unparsable or negative Id
                                // fails the check below and the entry is skipped with a warning.
                                measureResult.Id = cXmlParser.GetIntegerFromXmlAttribute(XMeasureNode, "Id", -1);
                                if (measureResult.Id < 0)
                                {
                                    Parser.AddInvalidAttribute(XMeasureNode, null, "Id", LogLevels.Warning);
                                    continue;
                                }

                                measureResult.Value = cXmlParser.GetStringFromXmlAttribute(XMeasureNode, "Value", null);
                                measureResult.PostValue = cXmlParser.GetStringFromXmlAttribute(XMeasureNode, "PostValue", null);                                

                                // When an Id repeats, the first entry is kept, and the later one
                                // is reported only at Info level.
                                if (retMeasures.ContainsKey(measureResult.Id))
                                {
                                    Parser.AddDuplicateName(XMeasureNode, null, LogLevels.Info);
                                    // The continue still runs the finally, so the parser advances
                                    // once for every element, including skipped ones.
                                    continue;
                                }
                                retMeasures[measureResult.Id] = measureResult;
                               
                            }
                            catch (Exception exp)
                            {
                                cLogManager.LogException(exp, LogLevels.Error);
                            }
                            finally { Parser.SelectElementNext(); }
                        }
                        Parser.LeaveElement("QuickActionMeasureResult");
                    }
                    Parser.LeaveElement("QuickActionMeasureResults");
                }
            }
            catch (Exception exp)
            {
                cLogManager.LogException(exp, LogLevels.Error);
            }
            return retMeasures;
        }
        #endregion

        public override string GetTypeName()
        {
            return "DemoAction";
        }
    }

    /// <summary>
    /// One name/value mapping for a web request. The value comes either from a named parameter or
    /// from the element's constant inner text.
    /// </summary>
    public class cQueryObject : IConfigNodeValidation
    {
        public bool IsValid { get; private set; } = false;

        public string ParameterName { get; set; }
        public string QueryParameterName { get; set; }
        public bool ValueRequired { get; set; } = false;
        public bool UseHtmlValue { get; set; } = false;
        public string ConstValue { get; set; }

        #region XML Loader

        public cQueryObject(XmlElement XNode, cXmlParser Parser)
        {
            try
            {
                do
                {
                    // A null node or parser leaves the object invalid without any message.
                    if (XNode == null || Parser == null) break;

                    this.ValueRequired = cXmlParser.GetBoolFromXmlAttribute(XNode, "ValueRequired");
                    this.UseHtmlValue = cXmlParser.GetBoolFromXmlAttribute(XNode, "UseHtmlValue");

                    // The query-side name comes from the Name attribute and may be null without
                    // making the object invalid.
                    QueryParameterName = cXmlParser.GetStringFromXmlAttribute(XNode, "Name", null);

                    this.ParameterName = cXmlParser.GetStringFromXmlAttribute(XNode, "ParameterName", null);
                    this.ConstValue = cXmlParser.GetInnerTextFromXmlElement(XNode);

                    // This is the only content rule: a required value needs either a ParameterName
                    // or non-empty inner text. Example: a QueryParameter element with Name="q" and
                    // ValueRequired="true", no ParameterName and no text, is invalid. The same
                    // element without ValueRequired is valid.
                    if (ValueRequired && string.IsNullOrEmpty(this.ParameterName) && string.IsNullOrEmpty(this.ConstValue))
                    {
                        Parser.AddMessage(XNode, "There was neither a valid ParameterName attribute nor a constant value for QueryObject.", LogLevels.Error);
                        break;
                    }

                    this.IsValid = true;
                }
                while (false);
            }
            catch (Exception exp)
            {
                cLogManager.LogException(exp, LogLevels.Error);
            }
        }

        #endregion
    }
}
