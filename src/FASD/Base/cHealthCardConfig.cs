/*
 * Builds an in-memory tree of health card configuration objects from XML elements. Each node reads
 * its own attributes and children in its constructor and reports through IsValid whether it can be
 * used. A parent creates each child by passing the child element, the shared cXmlParser and
 * itself, and most parents keep only children whose IsValid is true, so an invalid subtree drops
 * out without stopping the load. The parser is shared by the whole tree: constructors bracket
 * their child loops with EnterElement and LeaveElement of the same name and call SelectElementNext
 * for each element they handle, so these calls must stay balanced and in document order. Where
 * child elements of several names are mixed, they are parsed name by name and then put back into
 * document order by their position among the element children.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LORDALIX.Logging;
using LORDALIX.MultiLanguage;
using LORDALIX.XML;

namespace LORDALIX.FASD.Base
{
    /// <summary>
    /// A header value of a health card: an information class plus a named parameter whose
    /// DatabaseInfo comes from the parameter lookup. It is valid only when the class is not
    /// Unknown, the parameter name is non-empty and the lookup finds a parameter. A parameter
    /// without DatabaseInfo only raises a warning and still leaves the header valid, so
    /// DatabaseInfo may be null on a valid header.
    /// </summary>
    public class cHealthCardHeaderValue : IConfigNodeValidation, IXmlConfigNode
    {
        /// <summary>
        /// Assigned only after XNode is known to be non-null, so a header built from a null element
        /// has no ParentNode.
        /// </summary>
        private readonly cHealthCard parent;

        public enumFasdInformationClass InformationClass { get; set; }
        public string ParameterName { get; set; }
        public cValueAddress DatabaseInfo { get; set; }

        public IXmlConfigNode ParentNode => this.parent;
        public bool IsValid { get; private set; } = false;

        public cHealthCardHeaderValue(System.Xml.XmlElement XNode, cXmlParser Parser, cHealthCard parent)
        {
            System.Reflection.MethodBase currentMethod = null;
            // The method-begin entry and its reflection lookup happen only when debug logging is
            // on.
            if (cLogManager.DefaultLogger.IsDebug)
            {
                currentMethod = System.Reflection.MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(currentMethod);
            }

            try
            {
                this.IsValid = false;
                if (XNode == null)
                    return;
                this.parent = parent;

                // Unknown is the fallback for an absent value, and Unknown is rejected whether it
                // was defaulted or written explicitly, ending construction with IsValid still
                // false.
                this.InformationClass = cXmlParser.GetEnumFromAttribute<enumFasdInformationClass>(XNode, "InformationClass", enumFasdInformationClass.Unknown);
                if (this.InformationClass == enumFasdInformationClass.Unknown)
                {
                    Parser.AddInvalidAttribute(XNode, null, "InformationClass", LogLevels.Error);
                    return;
                }

                // An absent attribute defaults to null, which is rejected the same way as an empty
                // string.
                this.ParameterName = cXmlParser.GetStringFromXmlAttribute(XNode, "ParameterName", null);
                if (String.IsNullOrEmpty(this.ParameterName))
                {
                    Parser.AddInvalidAttribute(XNode, null, "ParameterName", LogLevels.Error);
                    return;
                }
                // The lookup receives this node as well as the name; a null result is an error
                // that leaves the header invalid.
                var parameter = cF4SDHealthCardConfig.GetNamedParameterWithName(this, this.ParameterName );
                if (parameter == null)
                {
                    Parser.AddMessage(XNode, $"Could not find NamedParameter '{this.ParameterName }' in {XNode.Name} for Health Card {parent?.Name}", LogLevels.Error);
                    return;
                }
                this.DatabaseInfo = parameter.DatabaseInfo;
                if (DatabaseInfo == null)
                    Parser.AddMessage(XNode, $"Could DatabaseInfo for NamedParameter '{this.ParameterName }' in {XNode.Name} for Health Card {parent?.Name}", LogLevels.Warning);

                this.IsValid = true;
            }
            catch (Exception exc)
            {
                cLogManager.LogException(exc);
            }
        }

    }

    /// <summary>
    /// A collection of state categories read from the StateCategory children of one element.
    /// Categories that are invalid or have no Name are dropped. An element with no categories left
    /// only produces a debug message and is still valid.
    /// </summary>
    public class cHealthCardStateCategories : IConfigNodeValidation, IXmlConfigNode
    {
        private readonly IXmlConfigNode parent;

        public IXmlConfigNode ParentNode => this.parent;
        public bool IsValid { get; private set; } = false;

        public List<cHealthCardStateCategory> StateCategories { get; set; } = new List<cHealthCardStateCategory>();

        public cHealthCardStateCategories(System.Xml.XmlElement XNode, cXmlParser Parser, IStateNode Parent)
        {
            try
            {
                this.IsValid = false;
                if (XNode == null)
                    return;
                this.parent = Parent;

                System.Xml.XmlNodeList nodeStateCategories;
                // The element is entered under its own local name. The finally block leaves it
                // again whenever XNode is non-null, including after an exception, which keeps the
                // parser's Enter/Leave calls balanced.
                Parser.EnterElement(XNode.LocalName);
                // Get all State-Categories
                nodeStateCategories = XNode.SelectNodes("StateCategory");
                if (nodeStateCategories != null && nodeStateCategories.Count > 0)
                {
                    Parser.EnterElement("StateCategory");
                    // Each child has its own try block, so one faulty category is logged and
                    // skipped while the rest are still read.
                    foreach (var nodeStateCategory in nodeStateCategories)
                    {
                        try
                        {
                            var stateCategoryElement = nodeStateCategory as System.Xml.XmlElement;
                            if (stateCategoryElement == null)
                            {
                                continue;
                            }

                            var stateCategory = new cHealthCardStateCategory(stateCategoryElement, Parser, this);
                            // Name is set only from the EN entry of the category's names, so a
                            // category without an English name is dropped here even when it is
                            // otherwise valid.
                            if (stateCategory?.IsValid != true || stateCategory?.Name == null)
                            {
                                continue;
                            }

                            this.StateCategories.Add(stateCategory);
                        }
                        catch (Exception exc)
                        {
                            cLogManager.LogException(exc);
                        }
                        // The parser cursor is moved for every StateCategory element, also for a
                        // dropped one.
                        finally { Parser.SelectElementNext(); }
                    }
                    // This LeaveElement runs only when at least one StateCategory was found,
                    // matching the EnterElement inside the same branch.
                    Parser.LeaveElement("StateCategory");
                }
                if (this.StateCategories == null ||
                    this.StateCategories.Count <= 0)
                {
                    // An empty collection is reported at Debug level only and still counts as
                    // valid.
                    Parser.AddMessage(XNode, $"<{XNode.Name}> contains no valid statecategory elements.", LogLevels.Debug);
                }
                this.IsValid = true;
            }
            catch (Exception exc)
            {
                cLogManager.LogException(exc);
            }
            finally
            {
                if (XNode != null)
                    Parser.LeaveElement(XNode.LocalName);
            }
        }

    }

    /// <summary>
    /// A named category of states with multilingual names and descriptions, optional quick actions,
    /// required roles and visibility settings. It is valid only when at least one valid state is
    /// read from its child elements.
    /// </summary>
    public class cHealthCardStateCategory : IConfigNodeNamed, IConfigNodeValidation, IXmlConfigNode, IUiVisibilityInformation
    {
        private readonly cHealthCardStateCategories parent;
        public string Name { get; set; }
        public string Description { get; set; }
        public bool IsHidden { get; set; }
        public string IsVisibleByParameter { get;  set; }

        public IXmlConfigNode ParentNode => this.parent;
        public List<string> QuickActions { get; set; }
        public bool IsValid { get; private set; } = false;
        public List<string> RequiredRoles { get; set; } = new List<string>();
        public cMultiLanguageDictionary Names { get; set; } = new cMultiLanguageDictionary();
        public cMultiLanguageDictionary Descriptions { get; set; } = new cMultiLanguageDictionary();
        public List<cHealthCardStateBase> States { get; set; } = new List<cHealthCardStateBase>();

        public cHealthCardStateCategory(System.Xml.XmlElement XNode, cXmlParser Parser, cHealthCardStateCategories parent)
        {
            this.IsValid = false;
            if (XNode == null)
                return;

            try
            {
                this.parent = parent;
                // Name and Description take the EN entries of their multilingual sets and stay
                // null when no EN entry is loaded.
                this.Names.LoadFromXmlAttributeList(XNode, "Name");
                if (Names.ContainsKey("EN"))
                    Name = Names["EN"];

                this.Descriptions.LoadFromXmlAttributeList(XNode, "Description");
                if (Descriptions.ContainsKey("EN"))
                    Description = Descriptions["EN"];
                IsHidden = cXmlParser.GetBoolFromXmlAttribute(XNode, "Hidden");
                IsVisibleByParameter = cXmlParser.GetStringFromXmlAttribute(XNode, "IsVisibleByParameter");


                // QuickActions is assigned only when the QuickActions element has at least one
                // QuickAction child. In every other case it stays null rather than empty, so
                // readers must handle null.
                var itemListNode = XNode.SelectSingleNode("QuickActions");
                if (itemListNode is System.Xml.XmlElement itemListElement)
                {
                    Parser.EnterElement("QuickActions");
                    var nodesQuickAction = itemListElement.SelectNodes("QuickAction");
                    if (nodesQuickAction != null && nodesQuickAction.Count>0)
                    {
                        Parser.EnterElement("QuickAction");
                        QuickActions = new List<string>();

                        foreach (var nodeQuickAction in nodesQuickAction)
                        {
                            if (!(nodeQuickAction is System.Xml.XmlElement elementQuickAction))
                                continue;
                            QuickActions.Add(cXmlParser.GetStringFromXmlAttribute(elementQuickAction, "Name"));
                            Parser.SelectElementNext();
                        }
                        Parser.LeaveElement("QuickAction");
                    }
                    Parser.LeaveElement("QuickActions");
                }

                string strRequiredRoles = cXmlParser.GetStringFromXmlAttribute(XNode, "RequiredRoles");
                // Roles are separated by single spaces, so "Admin Support" becomes two roles.
                // Without the attribute, RequiredRoles keeps its initial empty list.
                if (!String.IsNullOrEmpty(strRequiredRoles))
                    RequiredRoles = strRequiredRoles.Split(' ').ToList();

                // GetStates reads every element child of the category, not only ones named State,
                // and gets this category as the current node.
                States = GetStates(XNode, Parser, this);
                if (States == null ||
                    States.Count <= 0)
                {
                    // A category without any valid state is an error and stays invalid, so the
                    // parent collection drops it.
                    Parser.AddMessage(XNode, $"<{XNode.Name}> has no valid <State> Elements", LogLevels.Error);
                    return;
                }

                this.IsValid = true;
            }
            catch (Exception exc)
            {
                cLogManager.LogException(exc);
            }
        }


        /// <summary>
        /// Reads the element children of XNode as states and returns the valid ones in document
        /// order; a null XNode gives an empty list. Children are grouped by element name so the
        /// parser enters each name once and steps through its elements, while GetStateByNodeName
        /// picks the state type from that name. Each state is keyed by its position among the
        /// element children, and the SortedDictionary restores document order. For example,
        /// children A, B, A are visited as positions 0, 2, 1 but returned as 0, 1, 2.
        /// </summary>
        public static List<cHealthCardStateBase> GetStates(System.Xml.XmlElement XNode, cXmlParser Parser, IXmlConfigNode CurrentNode)
        {
            var resultStates = new List<cHealthCardStateBase>();
            if (XNode == null)
                return resultStates;
            try
            {
                var nodes = XNode.
                    ChildNodes.
                    Cast<System.Xml.XmlNode>().
                    Where(node => node is System.Xml.XmlElement).
                    ToList();
                var groupedXmlNodes = nodes.GroupBy(element => element.Name);
                SortedDictionary<int, cHealthCardStateBase> dicStates = new SortedDictionary<int, cHealthCardStateBase>();

                foreach (var group in groupedXmlNodes)
                {
                    try
                    {
                        // Selecting by the group's name returns the children with that name in
                        // document order, which matches the group's elements.
                        System.Xml.XmlNodeList nodeList = XNode.SelectNodes(group.Key);
                        Parser.EnterElement(group.Key);
                        foreach (System.Xml.XmlElement nodeState in nodeList)
                        {
                            try
                            {
                                var state = cHealthCardStateBase.GetStateByNodeName(nodeState, Parser, nodeState.Name, CurrentNode);
                                if (state == null || state.IsValid != true)
                                    continue;

                                // The key is the position among element children only, so comments
                                // and text nodes between elements do not shift the keys.
                                var index = nodes.IndexOf(nodeState);
                                dicStates.Add(index, state);
                            }
                            catch (Exception exc)
                            {
                                cLogManager.LogException(exc);
                            }
                            finally
                            {
                                // This runs in finally, so the parser advances for every element
                                // of the group, including skipped and failing ones.
                                Parser.SelectElementNext();
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        cLogManager.LogException(exc);
                    }
                    finally
                    {
                        Parser.LeaveElement(group.Key);
                    }
                }
                // If an exception escapes before this line, the method returns the empty list it
                // started with, not the states gathered so far.
                resultStates = dicStates.Values.ToList();
            }
            catch (Exception exc)
            {
                cLogManager.LogException(exc);
            }
            return resultStates;
        }
    }

    /// <summary>
    /// A customizable area holding State-Container-List entries. Lists that fail validation are
    /// left out, and the section is valid even when none remain.
    /// </summary>
    public class cHealthCardCustomizableSection : IConfigNodeValidation, IXmlConfigNode
    {
        private readonly IXmlConfigNode parent;

        public IXmlConfigNode ParentNode => this.parent;
        public bool IsValid { get; set; } = false;
        public List<cHealthCardStateContainerList> ContainerList { get; set; } = new List<cHealthCardStateContainerList>();

        public cHealthCardCustomizableSection(System.Xml.XmlElement XNode, cXmlParser Parser, IXmlConfigNode Parent)
        {
            try
            {
                this.IsValid = false;
                if (XNode == null)
                    return;
                this.parent = Parent;

                // The parser is entered under the fixed name CustomizableSection, whatever the
                // element is called, and the finally block leaves that same name.
                Parser.EnterElement("CustomizableSection");
                System.Xml.XmlNodeList containerListNodes = XNode.SelectNodes("State-Container-List");
                if (containerListNodes != null && containerListNodes.Count > 0)
                {
                    Parser.EnterElement("State-Container-List");
                    foreach (System.Xml.XmlElement containerList in containerListNodes)
                    {
                        try
                        {
                            var XStateContainerList = new cHealthCardStateContainerList(containerList, Parser, this);
                            if (XStateContainerList.IsValid)
                                ContainerList.Add(XStateContainerList);
                        }
                        catch (Exception exc)
                        {
                            cLogManager.LogException(exc);
                        }
                        finally
                        {
                            Parser.SelectElementNext();
                        }
                    }
                    Parser.LeaveElement("State-Container-List");
                }
                this.IsValid = true;
            }
            catch (Exception exc)
            {
                cLogManager.LogException(exc);
            }
            finally
            {
                Parser.LeaveElement("CustomizableSection");
            }
        }
    }

    /// <summary>
    /// One list of state containers with a ColumnSpan, read with a default of 1. Unlike the section
    /// above it, a list with no valid State-Container is an error and is itself invalid, so the
    /// section drops it.
    /// </summary>
    public class cHealthCardStateContainerList : IConfigNodeValidation, IXmlConfigNode
    {
        private readonly IXmlConfigNode parent;
        public IXmlConfigNode ParentNode => this.parent;
        public int ColumnSpan { get; set; }
        public bool IsValid { get; set; } = false;

        public List<cHealthCardStateContainer> StateContainers { get; set; } = new List<cHealthCardStateContainer>();

        public cHealthCardStateContainerList(System.Xml.XmlElement XNode, cXmlParser Parser, IXmlConfigNode Parent)
        {
            try
            {
                this.IsValid = false;
                if (XNode == null)
                    return;
                this.parent = Parent;

                this.ColumnSpan = cXmlParser.GetIntegerFromXmlAttribute(XNode, "ColumnSpan", 1);

                System.Xml.XmlNodeList containerNodes = XNode.SelectNodes("State-Container");
                if (containerNodes != null && containerNodes.Count > 0)
                {
                    Parser.EnterElement("State-Container");
                    foreach (System.Xml.XmlElement containerNode in containerNodes)
                    {
                        try
                        {
                            var StateContainer = new cHealthCardStateContainer(containerNode, Parser, this);
                            if (StateContainer.IsValid)
                                this.StateContainers.Add(StateContainer);
                        }
                        catch (Exception exc)
                        {
                            cLogManager.LogException(exc);
                        }
                        finally
                        {
                            Parser.SelectElementNext();
                        }
                    }
                    Parser.LeaveElement("State-Container");
                }

                // StateContainers is initialised and only appended to in this constructor, so in
                // practice this is an empty-list check.
                if (this.StateContainers?.Count <= 0)
                {
                    Parser.AddMessage(XNode, $"{XNode} doesn't contain any valid <State-Container> element", LogLevels.Error);
                    return;
                }
                this.IsValid = true;
            }
            catch (Exception exc)
            {
                cLogManager.LogException(exc);
            }
        }
    }


    /// <summary>
    /// A named container of UI state elements. It has flags for maximizing, adding and deleting, an
    /// optional set of information classes, and its child elements in document order. It is valid
    /// even with no child elements, as long as reading finishes without an exception.
    /// </summary>
    public class cHealthCardStateContainer : IConfigNodeValidation, IXmlConfigNode
    {
        private readonly IXmlConfigNode parent;
        public string Name { get; set; }
        public IXmlConfigNode ParentNode => this.parent;
        public List<enumFasdInformationClass> InformationClasses { get; set; }

        public bool IsMaximizable { get; set; }
        public bool IsAddable { get; set; }
        public bool IsDeletable { get; set; }

        /// <summary>
        /// A factory that picks the element type from the XML element name. An unknown name or a
        /// null element yields null, so callers must check for null as well as IsValid. Containers,
        /// stack panels and container content all use it, so their children share the same set of
        /// allowed element kinds.
        /// </summary>
        public static IStateContainerElement GetContainerElement(System.Xml.XmlElement XNode, cXmlParser Parser, IXmlConfigNode Parent)
        {
            IStateContainerElement output = null;
            try
            {
                if (XNode == null)
                    return output;

                switch (XNode.Name)
                {
                    case "State-Stylable":
                        return new cHealthCardStateStylable(XNode, Parser, Parent);

                    case "State-IconTranslation":
                        return new cHealthCardStateIconTranslation(XNode, Parser, Parent);

                    case "State-StackPanel":
                        return new cHealthCardStateStackPanel(XNode, Parser, Parent);

                    case "State-Container-Content":
                        return new cHealthCardStateContainerContent(XNode, Parser, Parent);

                    case "State-Editable":
                        return new cHealthCardStateEditable(XNode, Parser, Parent);

                    default:
                        break;
                }

            }
            catch (Exception exc)
            {
                cLogManager.LogException(exc);
            }
            return output;
        }

        public bool IsValid { get; set; } = false;
        public List<IStateContainerElement> StateContainerElements { get; set; } = new List<IStateContainerElement>();

        public cHealthCardStateContainer(System.Xml.XmlElement XNode, cXmlParser Parser, IXmlConfigNode Parent)
        {
            try
            {
                this.IsValid = false;
                if (XNode == null)
                    return;
                this.parent = Parent;

                this.Name = cXmlParser.GetStringFromXmlAttribute(XNode, "Name");

                this.IsMaximizable = cXmlParser.GetBoolFromXmlAttribute(XNode, "IsMaximizable");
                this.IsAddable = cXmlParser.GetBoolFromXmlAttribute(XNode, "IsAddable");
                this.IsDeletable = cXmlParser.GetBoolFromXmlAttribute(XNode, "IsDeletable");

                // The attribute holds a space-separated list. Each token goes through
                // Enum.TryParse, which matches names case-sensitively, and tokens that do not
                // parse are skipped. InformationClasses stays null when the attribute is absent or
                // blank.
                string strInformationClasses = cXmlParser.GetStringFromXmlAttribute(XNode, "InformationClass");
                if (!string.IsNullOrWhiteSpace(strInformationClasses))
                {
                    InformationClasses = new List<enumFasdInformationClass>();
                    string[] informationClasses = strInformationClasses.Split(' ');
                    foreach (string ic in informationClasses)
                    {
                        if (Enum.TryParse(ic, out enumFasdInformationClass infoE))
                            InformationClasses.Add(infoE);
                    }
                }

                // This uses the same scheme as GetStates: children are parsed name by name and
                // keyed by their position among element children, so the SortedList restores
                // document order.
                var nodes = XNode.
                    ChildNodes.
                    Cast<System.Xml.XmlNode>().
                    Where(node => node is System.Xml.XmlElement).
                    ToList();
                var groupedXmlNodes = nodes.GroupBy(element => element.Name);
                SortedList<int, IStateContainerElement> sortedStateContainerElements = new SortedList<int, IStateContainerElement>();
                foreach (var group in groupedXmlNodes)
                {
                    System.Xml.XmlNodeList nodeList = XNode.SelectNodes(group.Key);
                    Parser.EnterElement(group.Key);
                    foreach (System.Xml.XmlElement nodeContainer in nodeList)
                    {
                        try
                        {
                            var index = nodes.IndexOf(nodeContainer);
                            // The factory is given this container's Parent, not the container
                            // itself, as the parent node of each element.
                            var containerElement = GetContainerElement(nodeContainer, Parser, Parent);
                            // A null from the factory (unknown element name) and an invalid
                            // element are both left out here.
                            if (containerElement?.IsValid == true)
                                sortedStateContainerElements.Add(index, containerElement);
                        }
                        catch (Exception exc)
                        {
                            cLogManager.LogException(exc);
                        }
                        finally
                        {
                            // The parser advances in finally for every element of the group,
                            // including failing ones.
                            Parser.SelectElementNext();
                        }
                    }
                    Parser.LeaveElement(group.Key);
                }

                this.StateContainerElements = sortedStateContainerElements.Select(item => item.Value).ToList();
                this.IsValid = true;
            }
            catch (Exception exc)
            {
                cLogManager.LogException(exc);
            }
        }
    }

    /// <summary>
    /// Lays out container elements as one group. Every element child is passed through the shared
    /// factory and added in document order. The panel is valid when at least one child was added.
    /// </summary>
    public class cHealthCardStateStackPanel : IConfigNodeValidation, IXmlConfigNode, IStateContainerElement
    {
        private readonly IXmlConfigNode parent;
        public bool IsRequired { get; set; }
        public IXmlConfigNode ParentNode => this.parent;
        public enumOrientation Orientation { get; set; }
        public bool IsValid { get; set; } = false;

        public List<IStateContainerElement> Children { get; set; } = new List<IStateContainerElement>();

        public cHealthCardStateStackPanel(System.Xml.XmlElement XNode, cXmlParser Parser, IXmlConfigNode Parent)
        {
            try
            {
                this.IsValid = false;
                if (XNode == null)
                    return;
                this.parent = Parent;

                this.IsRequired = cXmlParser.GetBoolFromXmlAttribute(XNode, "IsRequired");
                this.Children = new List<IStateContainerElement>();
                // Only element children are read, so a comment or text child under a stack panel
                // is skipped.
                foreach (System.Xml.XmlElement childNode in XNode.ChildNodes.OfType<System.Xml.XmlElement>())
                {
                    var childElement = cHealthCardStateContainer.GetContainerElement(childNode, Parser, this);
                    this.Children.Add(childElement);
                }

                // A panel without element children is reported as an error and stays invalid.
                if (this.Children?.Count <= 0)
                {
                    Parser.AddMessage(XNode, $"{XNode} ({XNode.Name}) contains no valid State Elements", LogLevels.Error);
                    return;
                }
                this.IsValid = true;
            }
            catch (Exception exc)
            {
                cLogManager.LogException(exc);
            }
        }

        /// <summary>
        /// Concatenates the tables of all children in order and keeps duplicates. If a child
        /// throws, the exception is logged and the tables gathered before it are returned.
        /// </summary>
        public List<string> GetRequiredTables()
        {
            List<string> output = new List<string>();
            try
            {
                this.Children.ForEach(child => output.AddRange(child.GetRequiredTables()));
            }
            catch (Exception exc)
            {
                cLogManager.LogException(exc);
            }
            return output;
        }
    }

    /// <summary>
    /// Wraps a single container element taken from the first child node. Only the first child is
    /// examined, and only when it is an element; otherwise Content stays null.
    /// </summary>
    public class cHealthCardStateContainerContent : IConfigNodeValidation, IXmlConfigNode, IStateContainerElement
    {
        private readonly IXmlConfigNode parent;
        public bool IsRequired { get; set; }
        public IXmlConfigNode ParentNode => this.parent;
        public IStateContainerElement Content { get; set; }

        public bool IsValid { get; set; } = false;

        public cHealthCardStateContainerContent(System.Xml.XmlElement XNode, cXmlParser Parser, IXmlConfigNode Parent)
        {
            try
            {
                this.IsValid = false;
                if (XNode == null)
                    return;
                this.parent = Parent;

                this.IsRequired = cXmlParser.GetBoolFromXmlAttribute(XNode, "IsRequired");
                // An element without child nodes returns before IsValid is set, so it stays
                // invalid.
                if (!XNode.HasChildNodes)
                    return;
                if (XNode.FirstChild is System.Xml.XmlElement XElem)
                {
                    // Unlike the container and the stack panel, this wrapper enters and leaves the
                    // child's name itself around the factory call.
                    Parser.EnterElement(XElem.Name);
                    this.Content = cHealthCardStateContainer.GetContainerElement(XElem, Parser, this);
                    Parser.LeaveElement(XElem.Name);
                }

                if (this.Content?.IsValid == false)
                {
                    Parser.AddMessage(XNode, $"{XNode} doesn't contain a valid State element", LogLevels.Error);
                    return;
                }
                this.IsValid = true;
            }
            catch (Exception exc)
            {
                cLogManager.LogException(exc);
            }
        }

        /// <summary>
        /// Forwards to the content's tables. Any exception, such as one from a null Content, is
        /// logged and an empty list is returned.
        /// </summary>
        public List<string> GetRequiredTables()
        {
            List<string> output = new List<string>();
            try
            {
                output.AddRange(this.Content.GetRequiredTables());
            }
            catch (Exception exc)
            {
                cLogManager.LogException(exc);
            }
            return output;
        }
    }

    /// <summary>
    /// The common base for editable state information; it reads an optional ValueTable/ValueColumn
    /// pair into DatabaseInfo. The base constructor enters a parser element named after XNode but
    /// does not leave it. Each derived constructor must therefore call LeaveElement with the same
    /// name after the base has run, as cStateEditableText does.
    /// </summary>
    public abstract class cStateEditableBase : IConfigNodeValidation
    {
        public cValueAddress DatabaseInfo { get; set; }
        public bool IsValid { get; set; } = false;

        public cStateEditableBase(System.Xml.XmlElement XNode, cXmlParser Parser)
        {
            try
            {
                if (XNode == null || Parser == null)
                    return;

                Parser.EnterElement(XNode.Name);
                var strTable = cXmlParser.GetStringFromXmlAttribute(XNode, "ValueTable");
                var strColumn = cXmlParser.GetStringFromXmlAttribute(XNode, "ValueColumn");

                // DatabaseInfo is set only when both attributes are non-empty. If either is
                // missing, it stays null and the node is still valid.
                if (!(string.IsNullOrEmpty(strTable) || string.IsNullOrEmpty(strColumn)))
                    DatabaseInfo = new cValueAddress { ValueTable = strTable, ValueColumn = strColumn };
                this.IsValid = true;
            }
            catch (Exception exc)
            {
                cLogManager.LogException(exc);
            }
        }

        /// <summary>
        /// Picks the editable type from the element name; a null element or any other name gives
        /// null.
        /// </summary>
        public static cStateEditableBase GetStateEditableInformationByNode(System.Xml.XmlElement XNode, cXmlParser Parser)
        {
            try
            {
                switch (XNode?.Name)
                {
                    case "Editable-Text":
                        return new cStateEditableText(XNode, Parser);

                    case "Editable-Selection":
                        return new cStateEditableSelection(XNode, Parser);

                    default:
                        break;
                }
            }
            catch (Exception exc)
            {
                cLogManager.LogException(exc);
            }
            return null;
        }

        /// <summary>
        /// Returns at most one table, the ValueTable of DatabaseInfo, and an empty list when
        /// DatabaseInfo is null. It is virtual, so derived types can override it.
        /// </summary>
        public virtual List<string> GetRequiredTables()
        {
            List<string> output = new List<string>();
            try
            {
                if (this.DatabaseInfo != null)
                    output.Add(this.DatabaseInfo.ValueTable);
            }
            catch (Exception exc)
            {
                cLogManager.LogException(exc);
            }
            return output;
        }
    }

    /// <summary>
    /// Editable plain text. Beyond the base, it only closes the parser element that the base
    /// constructor entered.
    /// </summary>
    public class cStateEditableText : cStateEditableBase
    {
        public cStateEditableText(System.Xml.XmlElement XNode, cXmlParser Parser) : base(XNode, Parser)
        {
            Parser.LeaveElement(XNode.Name);
        }
    }
}
