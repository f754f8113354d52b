using LORDALIX.Logging;
using LORDALIX.MultiLanguage;
using LORDALIX.XML;
using MaterialIcons;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Xml;

namespace LORDALIX.FASD.Base
{
	/// <summary>
	/// This class contains a definition of all available icons
	/// </summary>
	public class cFasdIconDefinitions : IConfigNodeValidation
	{
		/// <summary>
		/// Definition of icons with an image as the source
		/// </summary>
		public Dictionary<string, cFasdIconDefinitionImage> IconDefinitionsImage
		{
			get;
			set;
		} = null;

		public bool IsValid
		{
			get;
			set;
		} = false;

		/// <summary>
		/// Instantiates an object from data available in an XML node
		/// In the instantiation process, data can be changed at will
		/// You must set IsValid to "true" at the end of the instantiation to inform the caller that the data has successfully been parsed
		/// In case of IsValid=false, the element is skipped.
		/// </summary>
		/// <param name="XNode">XML element that is to be read</param>
		/// <param name="Parser">The current XML Parser instance that called. Allows the instance to call the Parser to report messages.</param>
		public cFasdIconDefinitions(XmlElement XNode, cXmlParser Parser)
		{
			MethodBase currentMethodBase = null;
			if (cLogManager.DefaultLogger.IsDebug)
			{
				currentMethodBase = MethodBase.GetCurrentMethod();
				cLogManager.LogMethodBegin(currentMethodBase);
			}
			// IsValid only becomes true once an IconDefinitions child is found and a node list is
			// returned, so a missing child leaves the whole definition set rejected.
			IsValid = false;

			// bail out if there is a NULL node
			if (XNode == null)
				return;

			// parse the node
			try
			{
				// The dictionary is created before any check, so callers see an empty dictionary
				// rather than null whenever parsing gets past the null-node test.
				IconDefinitionsImage = new Dictionary<string, cFasdIconDefinitionImage>();
				Parser.EnterElement("IconDefinitions");
				XmlNode NodeIconDefinitions = XNode.SelectSingleNode("IconDefinitions");
				// The "as XmlElement" test rejects a match that is not an element, which would
				// otherwise break the element-based loop below.
				if (NodeIconDefinitions == null || NodeIconDefinitions as XmlElement == null)
				{
					Parser.AddMessage(XNode, "The <" + XNode.Name + "> element contains no 'IconDefinitions' element.", LogLevels.Error);
					return;
				}

				XmlNodeList NodesIconDefinitionImage = NodeIconDefinitions.SelectNodes("IconDefinition-Image");	// get all image icon definitions
				if (NodesIconDefinitionImage != null)
				{
					// iconimages were found
					Parser.EnterElement("IconDefinition-Image");
					// The cast in foreach assumes every "IconDefinition-Image" match is an
					// element; a null entry is skipped but the parser cursor still does not
					// advance for it.
					foreach (XmlElement NodeIconDefinitionImage in NodesIconDefinitionImage)
					{
						if (NodeIconDefinitionImage == null)
							continue;
						try
						{
							// scan for icondefinition
							cFasdIconDefinitionImage NewIconDefinitionImage = new cFasdIconDefinitionImage(NodeIconDefinitionImage, Parser);
							// Invalid image definitions are dropped silently here; their own
							// constructor has already reported the reason to the parser.
							if (NewIconDefinitionImage != null && NewIconDefinitionImage.IsValid)
							{
								if (NewIconDefinitionImage.Name != null)
								{
									try
									{
										// The first definition with a given name wins; later
										// duplicates are only reported as a warning and never
										// replace it.
										if (IconDefinitionsImage.ContainsKey(NewIconDefinitionImage.Name))
											Parser.AddDuplicateName(NodeIconDefinitionImage, NewIconDefinitionImage.Name, LogLevels.Warning);
										else
											IconDefinitionsImage.Add(NewIconDefinitionImage.Name, NewIconDefinitionImage);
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
							// SelectElementNext runs in finally so the parser's position stays
							// aligned with the node list even when one entry throws.
							Parser.SelectElementNext();
						}
					}
					Parser.LeaveElement("IconDefinition-Image");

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
				// LeaveElement runs even on the early return, balancing the EnterElement above;
				// the early return path still leaves once although the check happened after
				// entering.
				Parser.LeaveElement("IconDefinitions");
				if (currentMethodBase != null)
					cLogManager.LogMethodEnd(currentMethodBase);
			}
		}
	}

	/// <summary>
	/// This class contains an icon definition
	/// </summary>
	public class cFasdIcon : IConfigNodeValidation
	{
		/// <summary>
		/// Type of the icon (image from file, FASD internal, material icon)
		/// </summary>
		public enumIconType IconType
		{
			get;
			set;
		}

		/// <summary>
		/// Name of the icon.
		/// This is the key that is contained in the full icon definition and will need to be looked up from there.
		/// </summary>
		public string Name
		{
			get;
			set;
		} = null;

		public bool IsValid
		{
			get;
			set;
		} = false;

		/// <summary>
		/// Identifier with attributes IconType and Name
		/// </summary>
		public cFasdIcon()
		{
		}

		/// <summary>
		/// Builds an icon from a built-in enum value; the name is the enum's text, so it passes
		/// IsIconValidValidation for the intern type.
		/// </summary>
		public cFasdIcon(enumInternIcon internIcon)
		{
			this.IconType = enumIconType.intern;
			this.Name = internIcon.ToString();
		}

		public cFasdIcon(MaterialIconType materialIcon)
		{
			this.IconType = enumIconType.material;
			this.Name = materialIcon.ToString();
		}

		public cFasdIcon(XmlElement XNode, cXmlParser Parser, IsValidIcon IconValidation)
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
				Parser.EnterElement("Icon");

				// get attribute "Name"
				this.Name = cXmlParser.GetStringFromXmlAttribute(XNode, "Name");
				// A missing or empty Name makes the icon invalid; callers then fall back to their
				// own default icon.
				if (string.IsNullOrEmpty(this.Name))
				{
					// Log and bail out
					Parser.AddInvalidName(XNode, LogLevels.Error);
					return;
				}

				// get attribute "IconType"
				// This attribute is optional. It defaults to "intern"
				this.IconType = cXmlParser.GetEnumFromAttribute(XNode, "IconType", enumIconType.intern);

				// validate the icon
				if (IconValidation(this.IconType, this.Name))
					IsValid = true;
				else
					Parser.AddMessage(XNode, string.Format("'{0}' is no valid icon for icontype {1}.", this.Name, this.IconType), LogLevels.Warning);
			}
			catch (Exception ex)
			{
				cLogManager.LogException(ex, LogLevels.Error);
			}
			finally
			{
				Parser.LeaveElement("Icon");
				if (currentMethodBase != null)
					cLogManager.LogMethodEnd(currentMethodBase);
			}
		}

		/// <summary>
		/// Function used as a callback over the class instantiation
		/// Recieves two variables: IconType, Name
		/// Signature defines that the validation function returns and incoming complete cFasdIcon to be valid
		/// </summary>
		public delegate bool IsValidIcon(enumIconType IconType, string Name);
		public static bool IsIconValidValidation(enumIconType IconType, string Name)
		{
			bool CanBeValid = false;
			switch (IconType)
			{
				case enumIconType.intern:
					// Enum.TryParse also accepts numeric strings, so a name like "5" passes even
					// if it is not a named member.
					if (Enum.TryParse<enumInternIcon>(Name, out _))
						CanBeValid = true;
					break;
				case enumIconType.material:
					if (Enum.TryParse<MaterialIconType>(Name, out _))
						CanBeValid = true;
					break;
				// Image icons are always accepted here because the name is resolved against the
				// image definitions elsewhere.
				case enumIconType.byImage:
					CanBeValid = true;
					break;
			}
			return CanBeValid;
		}
	}

	/// <summary>
	/// This class contains the definition of an image-based icon definition
	/// </summary>
	public class cFasdIconDefinitionImage : IConfigNodeNamed, IConfigNodeValidation
	{
		public string Name
		{
			get;
			set;
		} = null;

		public string Description
		{
			get;
			set;
		} = null;

		public bool IsValid
		{
			get;
			set;
		} = false;

		public cMultiLanguageDictionary Descriptions
		{
			get;
			set;
		} = new cMultiLanguageDictionary();

		public List<cFasdIconImage> IconImages
		{
			get;
			set;
		} = new List<cFasdIconImage>();

		public cFasdIconDefinitionImage(XmlElement XNode, cXmlParser Parser)
		{
			MethodBase currentMethodBase = null;
			if (cLogManager.DefaultLogger.IsDebug)
			{
				currentMethodBase = MethodBase.GetCurrentMethod();
				cLogManager.LogMethodBegin(currentMethodBase);
			}

			try
			{
				IsValid = false;
				Name = cXmlParser.GetStringFromXmlAttribute(XNode, "Name");	// retrieve the name attribute
																			// Check for the name attribute
				if (string.IsNullOrEmpty(Name))
				{
					// Log and bail out
					Parser.AddInvalidName(XNode, LogLevels.Error);
					return;
				}

				Descriptions.LoadFromXmlAttributeList(XNode, "Description");
				// Description holds only the "EN" entry; it stays null when no English text is
				// given.
				if (Descriptions.ContainsKey("EN"))
					Description = Descriptions["EN"];

				// load iconimage
				XmlNodeList IconImageList = XNode.SelectNodes("IconImage");
				// No IconImage children is not an error: the definition is still valid with an
				// empty image list.
				if (IconImageList?.Count > 0)
				{
					Parser.EnterElement("IconImage");
					foreach (XmlNode IconImageListItem in IconImageList)
					{
						try
						{
							if (!(IconImageListItem is XmlElement IconImageElement))
								continue;
							cFasdIconImage NewIconImage = new cFasdIconImage(IconImageElement, Parser);
							// Images with missing sizes or bad content are left out, so the list
							// may be shorter than the XML.
							if (NewIconImage != null && NewIconImage.IsValid)
								IconImages.Add(NewIconImage);
						}
						catch (Exception ex)
						{
							cLogManager.LogException(ex, LogLevels.Error);
						}
						finally
						{
							Parser.SelectElementNext();
						}
					}
					Parser.LeaveElement("IconImage");
				}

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
	}

	/// <summary>
	/// This class contains the definition of an image
	/// </summary>
	public class cFasdIconImage : IConfigNodeValidation
	{
		public int SizeX
		{
			get;
			set;
		}

		public int SizeY
		{
			get;
			set;
		}

		public byte[] ImageContent
		{
			get;
			set;
		} = null;

		public bool IsValid
		{
			get;
			set;
		} = false;

		public cFasdIconImage(XmlElement XNode, cXmlParser Parser)
		{
			try
			{
				IsValid = false;
				if (XNode == null)
					return;
				// -1 marks a missing or unreadable size; a size given literally as -1 is treated
				// the same way.
				SizeX = cXmlParser.GetIntegerFromXmlAttribute(XNode, "SizeX", -1);
				SizeY = cXmlParser.GetIntegerFromXmlAttribute(XNode, "SizeY", -1);
				if (SizeX == -1 || SizeY == -1)
				{
					Parser.AddInvalidAttribute(XNode, null, "SizeX/SizeY", LogLevels.Error);
					return;
				}

				string ImageContentString = cXmlParser.GetInnerTextFromXmlElement(XNode);
				// FromBase64String throws on malformed text, which lands in the catch and leaves
				// the image invalid.
				this.ImageContent = System.Convert.FromBase64String(ImageContentString);

				IsValid = true;
			}
			catch (Exception ex)
			{
				cLogManager.LogException(ex, LogLevels.Error);
			}
		}
	}
}
