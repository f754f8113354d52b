/*
 * Base class for menu items that are built from an XML configuration element. The constructor
 * reads the id, the visibility settings, the required roles, the localized names and descriptions,
 * the icon, the sections and the information classes from the element and its children. Subclasses
 * must supply a default icon, which is used whenever no valid Icon child is found. IsValid becomes
 * true only when parsing reaches its end without an early return or an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml;
using LORDALIX.Logging;
using LORDALIX.MultiLanguage;
using LORDALIX.XML;
using static LORDALIX.Logging.cLogManager;

namespace LORDALIX.FASD.Base
{
    /// <summary>
    /// Subclasses provide GetDefaultIcon; an item built with the protected constructor keeps the
    /// icon "none".
    /// </summary>
    public abstract class cFasdBaseConfigMenuItem : IConfigNodeNamed
    {
        public Guid Id { get; set; }
        public String Section { get; set; }
        public String Name { get; set; }
        public String Description { get; set; }
        public cMultiLanguageDictionary Names { get; set; } = new cMultiLanguageDictionary();
        public cMultiLanguageDictionary Descriptions { get; set; } = new cMultiLanguageDictionary();
        public cMultiLanguageDictionary AlternativeDescriptions { get; set; } = new cMultiLanguageDictionary();
        public List<String> Sections { get; set; } = new List<String>();
        public List<enumFasdInformationClass> InformationClasses { get; set; } = new List<enumFasdInformationClass>();
        public cFasdIcon Icon { get; set; } = new cFasdIcon() { Name = "none", IconType = enumIconType.intern };
        public bool IsValid { get; set; } = false;
        
        public bool IsHidden { get; set; } = false;

        /// <summary>
        /// Stays null when the attribute is missing.
        /// </summary>
        public String IsVisibleByParameter { get; set; } = null;
        /// <summary>
        /// Null means no roles were configured; it is filled only from a non-empty RequiredRoles
        /// attribute.
        /// </summary>
        public List<String> RequiredRoles { get; set; } = null;

        public abstract cFasdIcon GetDefaultIcon();

        /// <summary>
        /// this is required for modifying item from SecondLevelValidations
        /// </summary>
        public IXmlConfigNode ParentNode { get; set; } = null;
        /// <summary>
        /// Builds an item without XML; IsValid stays false.
        /// </summary>
        protected cFasdBaseConfigMenuItem()
        {

        }

        /// <summary>
        /// Parses the element; when XNode is null or an exception is thrown, IsValid stays false
        /// and the exception is only logged.
        /// </summary>
        public cFasdBaseConfigMenuItem(XmlElement XNode, cXmlParser Parser)
        {
            MethodBase CurrentMethod = null;
            // The method is traced only when debug logging is on; the finally block closes the
            // trace.
            if (cLogManager.DefaultLogger.IsDebug) { CurrentMethod = MethodInfo.GetCurrentMethod(); cLogManager.LogMethodBegin(CurrentMethod); }
            try
            {
                this.IsValid = false;
                if (XNode == null) return;

                this.Id = cXmlParser.GetGuidFromXmlAttribute(XNode, "Id");
                
                this.IsHidden = cXmlParser.GetBoolFromXmlAttribute(XNode, "Hidden");

                this.IsVisibleByParameter = cXmlParser.GetStringFromXmlAttribute(XNode, "IsVisibleByParameter", null);
                String RequiredRolesString = cXmlParser.GetStringFromXmlAttribute(XNode, "RequiredRoles", null);
                // The attribute is split on single spaces, so "Admin Support" gives two roles,
                // while a double space adds an empty entry.
                if (!String.IsNullOrEmpty(RequiredRolesString))
                  this.RequiredRoles = RequiredRolesString.Split(' ').ToList();

                this.Section = cXmlParser.GetStringFromXmlAttribute(XNode, "Section", null);
                this.Name = cXmlParser.GetStringFromXmlAttribute(XNode, "Name", null);
                // Loads the localized variants from the Name attributes; the plain Name is read
                // separately just above.
                this.Names.LoadFromXmlAttributeList(XNode, "Name");
                this.Description = cXmlParser.GetStringFromXmlAttribute(XNode, "Description", null);
                this.Descriptions.LoadFromXmlAttributeList(XNode, "Description");

                // load Alternative Descriptions
                this.AlternativeDescriptions.LoadFromXmlElementList(XNode, "AlternativeDescription", false, true);

                // A missing Icon child, or one that fails cFasdIcon.IsIconValidValidation, falls
                // back to GetDefaultIcon.
                XmlNode iconNode = XNode.SelectSingleNode("Icon");
                if (iconNode is XmlElement iconElement)
                {
                    // GetDefaultIcon is an abstract method called from this constructor, so the
                    // override runs before the derived class's constructor body.
                    cFasdIcon icon = new cFasdIcon(iconElement, Parser, cFasdIcon.IsIconValidValidation);
                    if (icon != null && icon.IsValid)
                        Icon = icon;
                    else Icon = GetDefaultIcon();
                }
                else Icon = GetDefaultIcon();


                // backward comparibility for old configfile format
                if (Section != null)
                    this.Sections.Add(Section);

                // new configfile format
                XmlNodeList nodes = XNode.SelectNodes("Section");
                // The legacy Section attribute was added first, so it comes before the Section
                // child elements.
                if (nodes.Count > 0)
                {
                    // EnterElement and LeaveElement bracket the loop so that the parser's position
                    // follows the Section children.
                    Parser.EnterElement("Section");
                    foreach (XmlNode node in nodes)
                    {
                        try
                        {
                            // Non-element nodes are skipped, and elements with empty inner text
                            // add nothing.
                            if (!(node is XmlElement iconElementItem))
                                continue;
                            string text1 = cXmlParser.GetInnerTextFromXmlElement(iconElementItem, null);
                            if (!String.IsNullOrEmpty(text1))
                                this.Sections.Add(text1);
                        }
                        catch (Exception ex)
                        {
                            LogException(ex);
                            // A failing Section node is logged, the parser moves past it and the
                            // loop goes on with the next node.
                            Parser.SelectElementNext();
                        }
                    }
                    Parser.LeaveElement("Section");
                }

                // Space-separated list of information class names.
                string informationClass = cXmlParser.GetStringFromXmlAttribute(XNode, "InformationClass", null);
                if(!String.IsNullOrWhiteSpace(informationClass))
                {
                    string[] informationClasses = informationClass.Split(' ');
                    if (informationClasses.Length < 0)
                    {
                        Parser.AddInvalidAttribute(XNode, null, "InformationClass", LogLevels.Error);
                        return;
                    }

                    // The list is replaced only when the attribute has text; otherwise it keeps
                    // the empty list it was given at construction.
                    InformationClasses = new List<enumFasdInformationClass>();
                    foreach(string classStr in informationClasses)
                    {
                        // Enum.TryParse is case-sensitive here, so unknown or wrongly cased names
                        // are dropped without an error.
                        if (Enum.TryParse(classStr, out enumFasdInformationClass infoClass))
                            InformationClasses.Add(infoClass);
                    }
                }

                // Reached only after every step above has run.
                this.IsValid = true;
            }
            catch (Exception ex)
            {
                LogException(ex);
            }
            finally { if (CurrentMethod != null) cLogManager.LogMethodEnd(CurrentMethod); }
        }
    }
}
