using LORDALIX.FASD.Base;
using LORDALIX.Logging;
using LORDALIX.XML;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using System.Xml;

namespace LORDALIX.FASD.Base
{
	/// <summary>
	/// This class adds readout of the SectionConfig to the baseconfig.
	/// In the parsing algo, it will read and write menu section config.
	/// </summary>
	public class cFasdMenuSectionConfiguration : cFasdBaseConfig
	{
		private const string constFileNameFasdConfig = "F4SD-MenuSection-Configuration.xml";
		private const string constFileNameFasdConfigSchema = "F4SD-MenuSection-Configuration.xsd";
		private const string constConfigRootElement = "F4SD-MenuSection-Configuration";

		#region State information

		public cFasdMenuSections Sections
		{
			get;
			set;
		}

		#endregion

		#region Constructor

		public cFasdMenuSectionConfiguration() : base(constFileNameFasdConfig, constFileNameFasdConfigSchema, constConfigRootElement, false)
		{
		}

		#endregion

		public override bool InstantiateProperties(XmlElement RootElement, cXmlParser Parser)
		{
			// A local of the same name shadows the property, so the property is only assigned once
			// the parse succeeded.
			cFasdMenuSections Sections = new cFasdMenuSections(RootElement, Parser);
			if (!Sections.IsValid)
				return false;
			this.Sections = Sections;
			return true;
		}

		/// <summary>
		/// Each enabled integration adds its default section; RetVal is true if any insert reported
		/// a change.
		/// </summary>
		public override bool DoXmlUpdates(XmlElement XmlRoot, bool withM42Config = false, bool withIntuneConfig = false, bool withMobileDeviceConfig = false, bool withCitrixConfig = false)
		{
			MethodBase currentMethodBase = null;
			if (cLogManager.DefaultLogger.IsDebug)
			{
				currentMethodBase = MethodBase.GetCurrentMethod();
				cLogManager.LogMethodBegin(currentMethodBase);
			}
			bool RetVal = false;
			try
			{
				if (withIntuneConfig)
				{
					// The XPath on TechName keeps the insert from duplicating a section the file
					// already contains.
					RetVal |= DoXmlInsertElement(XmlRoot, "Sections", "Section[@TechName='Intune']", "<Section TechName=\"Intune\" Name=\"Intune\"><Name Lang=\"DE\">Intune</Name><Icon IconType=\"material\" Name=\"ic_assessment\"/></Section>");
				}
				if (withMobileDeviceConfig)
				{
					RetVal |= DoXmlInsertElement(XmlRoot, "Sections", "Section[@TechName='MobileDevice']", "<Section TechName=\"MobileDevice\" Name=\"Mobile devices\"><Name Lang=\"DE\">Mobile Geräte</Name><Icon IconType=\"material\" Name=\"ic_assessment\"/></Section>");
				}
				if (withCitrixConfig)
				{
					RetVal |= DoXmlInsertElement(XmlRoot, "Sections", "Section[@TechName='Citrix']", "<Section TechName=\"Citrix\" Name=\"Citrix\"><Name Lang=\"DE\">Citrix</Name><Icon IconType=\"material\" Name=\"ic_assessment\"/></Section>");
				}
			}
			catch (Exception ex)
			{
				cLogManager.LogException(ex, LogLevels.Error);
			}
			finally
			{
				if (currentMethodBase != null)
					cLogManager.LogMethodEnd(currentMethodBase);
			}
			return RetVal;
		}
	}

	/// <summary>
	/// This class contains all available Sections
	/// </summary>
	public class cFasdMenuSections : IConfigNodeValidation
	{
		/// <summary>
		/// Definition of the menu sections, keyed by their technical name
		/// </summary>
		public Dictionary<string, cFasdMenuSection> MenuSections
		{
			get;
			set;
		} = null;

		public bool IsValid
		{
			get;
			private set;
		} = false;

		/// <summary>
		/// Instantiates an object from data available in an XML node
		/// In the instantiation process, data can be changed at will
		/// You must set IsValid to "true" at the end of the instantiation to inform the caller that the data has successfully been parsed
		/// In case of IsValid=false, the element is skipped.
		/// </summary>
		/// <param name="XNode">XML element that is to be read</param>
		/// <param name="Parser">The current XML Parser instance that called. Allows the instance to call the Parser to report messages.</param>
		public cFasdMenuSections(XmlElement XNode, cXmlParser Parser)
		{
			MethodBase currentMethodBase = null;
			if (cLogManager.DefaultLogger.IsDebug)
			{
				currentMethodBase = MethodBase.GetCurrentMethod();
				cLogManager.LogMethodBegin(currentMethodBase);
			}
			IsValid = false;

			// bail out if there is a NULL node
			if (XNode == null)
				return;

			// parse the node
			try
			{
				// The dictionary is keyed by TechName, not by the display Name.
				MenuSections = new Dictionary<string, cFasdMenuSection>();
				Parser.EnterElement("Sections");
				XmlNode NodeSections = XNode.SelectSingleNode("Sections");
				// Without a Sections element IsValid stays false and the configuration load fails
				// in InstantiateProperties.
				if (NodeSections == null || NodeSections as XmlElement == null)
				{
					Parser.AddMessage(XNode, "The <" + XNode.Name + "> element contains no 'Sections' element.", LogLevels.Error);
					return;
				}

				XmlNodeList NodesMenuSection = NodeSections.SelectNodes("Section");	// get all sections
				if (NodesMenuSection != null)
				{
					Parser.EnterElement("Section");
					foreach (XmlElement NodeSection in NodesMenuSection)
					{
						if (NodeSection == null)
							continue;
						try
						{
							// scan for config
							cFasdMenuSection NewSection = new cFasdMenuSection(NodeSection, Parser);
							if (NewSection != null && NewSection.IsValid)
							{
								// The guard checks Name, but the key is TechName, which the
								// section constructor already requires to be non-empty.
								if (NewSection.Name != null)
								{
									try
									{
										// The first section with a TechName wins; later duplicates
										// only raise a warning.
										if (MenuSections.ContainsKey(NewSection.TechName))
											Parser.AddDuplicateName(NodeSection, NewSection.TechName, LogLevels.Warning);
										else
											MenuSections.Add(NewSection.TechName, NewSection);
									}
									catch (Exception ex)
									{
										cLogManager.LogException(ex, LogLevels.Error);
									}
								}
							}
						}
						catch (Exception ex)
						{
							cLogManager.LogException(ex, LogLevels.Error);
						}
						finally
						{
							// Advancing in finally keeps the parser cursor in step with the node
							// list when a section throws.
							Parser.SelectElementNext();
						}
					}
					Parser.LeaveElement("Section");

					// Flag as successful
					IsValid = true;
				}
			}
			catch (Exception ex)
			{
				cLogManager.LogException(ex, LogLevels.Error);
			}
			finally
			{
				Parser.LeaveElement("Sections");
				if (currentMethodBase != null)
					cLogManager.LogMethodEnd(currentMethodBase);
			}
		}
	}

	public class cFasdMenuSection : cFasdBaseConfigMenuItem
	{
		public string TechName
		{
			get;
			set;
		}

		public cFasdMenuSection()
		{
		}

		/// <summary>
		/// Instantiates an object from data available in an XML node
		/// In the instantiation process, data can be changed at will
		/// You must set IsValid to "true" at the end of the instantiation to inform the caller that the data has successfully been parsed
		/// In case of IsValid=false, the element is skipped.
		/// </summary>
		/// <param name="XNode">XML element that is to be read</param>
		/// <param name="Parser">The current XML Parser instance that called. Allows the instance to call the Parser to report messages.</param>
		public cFasdMenuSection(XmlElement XNode, cXmlParser Parser) : base(XNode, Parser)
		{
			MethodBase currentMethodBase = null;
			if (cLogManager.DefaultLogger.IsDebug)
			{
				currentMethodBase = MethodBase.GetCurrentMethod();
				cLogManager.LogMethodBegin(currentMethodBase);
			}
			// The base constructor must have accepted the node first; IsValid is then reset so
			// this constructor's checks decide the final result.
			if (!IsValid)
				return;
			IsValid = false;

			try
			{
				this.TechName = cXmlParser.GetStringFromXmlAttribute(XNode, "TechName");   // retrieve the techname attribute

				// Check for the techname attribute
				if (string.IsNullOrEmpty(this.TechName))
				{
					// Log and bail out
					Parser.AddInvalidAttribute(XNode, null, "TechName");
					return;
				}

				// A missing or invalid Icon element does not reject the section; it falls back to
				// the function-bolt icon.
				XmlNode NodeIcon = XNode.SelectSingleNode("Icon");
				if (NodeIcon is XmlElement NodeIconAsElement)
				{
					cFasdIcon NewIcon = new cFasdIcon(NodeIconAsElement, Parser, cFasdIcon.IsIconValidValidation);
					if (NewIcon is object && NewIcon.IsValid)
						Icon = NewIcon;
					else
						Icon = new cFasdIcon(enumInternIcon.misc_functionBolt);
				}
				else
					Icon = new cFasdIcon(enumInternIcon.misc_functionBolt);

				// Flag as successful
				IsValid = true;
			}
			catch (Exception ex)
			{
				cLogManager.LogException(ex, LogLevels.Error);
			}
			finally
			{
				if (currentMethodBase != null)
					cLogManager.LogMethodEnd(currentMethodBase);
			}
		}

		/// <summary>
		/// The default icon differs from the fallback set in the constructor, which uses the
		/// function-bolt icon.
		/// </summary>
		public override cFasdIcon GetDefaultIcon()
		{
			return new cFasdIcon(enumInternIcon.misc_dot);
		}
	}
}
