/*
 * Builds the copy-template settings from a parsed XML tree. cCopyTemplates reads the CopyTemplates
 * element, creates a cCopyTemplate for each CopyTemplate child keyed by name, and picks a default.
 * Each cCopyTemplate, once its menu-item base accepts the node, collects one cCopyContent per
 * format holding that format's text. All three walk the tree together with the shared cXmlParser,
 * using paired EnterElement and LeaveElement calls and calling SelectElementNext after each child.
 */
namespace LORDALIX.FASD.Base
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Xml;
  //
  using LORDALIX.Logging;
  using LORDALIX.XML;
  using System.Security.Permissions;
  using System.Reflection;
  using System.Reflection.Emit;

  public class cCopyTemplates : IConfigNodeValidation
  {
    public bool IsValid { get; set; } = false;
    public Dictionary<string, cCopyTemplate> CopyTemplates { get; set; }
    public cCopyTemplate DefaultTemplate { get; set; }

    /// <summary>
    /// Sets IsValid once the CopyTemplates element exists, even if it holds no usable templates; a
    /// missing element is reported as an error and leaves CopyTemplates null.
    /// </summary>
    public cCopyTemplates(XmlElement XNode, cXmlParser Parser)
    {
      MethodBase thisMethod = null;
      if (cLogManager.DefaultLogger.IsDebug)
      {
        thisMethod = MethodInfo.GetCurrentMethod();
        cLogManager.LogMethodBegin(thisMethod);
      }
      if (XNode == null) return;
      try
      {
        Parser.EnterElement("CopyTemplates");
        var xElementCopyTemplates = XNode.SelectSingleNode("CopyTemplates") as XmlElement;
        if (xElementCopyTemplates == null)
        {
          var elementName = XNode.Name;
          Parser.AddMessage(XNode, "The <" + elementName + "> element contains no 'CopyTemplates' element.", LogLevels.Error);
          return;
        }
        CopyTemplates = new Dictionary<string, cCopyTemplate>();
        var CopyTemplateNodes = xElementCopyTemplates.SelectNodes("CopyTemplate");
        Parser.EnterElement("CopyTemplate");
        foreach (var n in CopyTemplateNodes)
        {
          if (!(n is XmlElement xElement)) continue;
          try
          {
            var templateItem = new cCopyTemplate(xElement, Parser);
            // Templates that are invalid or unnamed are skipped here without a message of their
            // own; the finally still advances the parser.
            if (templateItem == null || !templateItem.IsValid || templateItem.Name == null)
            {
              continue;
            }
            // On a duplicate name the first template wins and the later one is reported; names
            // compare case-sensitively under the dictionary's default comparer.
            if (CopyTemplates.ContainsKey(templateItem.Name))
              Parser.AddDuplicateName(xElement, templateItem.Name);
            else
              CopyTemplates.Add(templateItem.Name, templateItem);
          }
          catch (Exception e)
          {
            cLogManager.LogException(e, LogLevels.Error);
          }
          finally { Parser.SelectElementNext(); }
        }
        Parser.LeaveElement("CopyTemplate");
        // A missing or unknown Default attribute is reported as a warning. It then falls back to
        // the first template the dictionary enumerates, or to null when there are none.
        var DefaultName = cXmlParser.GetStringFromXmlAttribute(xElementCopyTemplates, "Default");
        if (DefaultName != null && CopyTemplates.ContainsKey(DefaultName))
          DefaultTemplate = CopyTemplates[DefaultName];
        else
        {
          Parser.AddInvalidAttribute(xElementCopyTemplates, null, "Default", LogLevels.Warning);
          DefaultTemplate = CopyTemplates.Values.FirstOrDefault<cCopyTemplate>();
        }
        IsValid = true;
      }
      catch (Exception e)
      {
        cLogManager.LogException(e, LogLevels.Error);
      }
      finally
      {
        // Runs even on the early return for a missing CopyTemplates element, balancing the
        // EnterElement above.
        Parser.LeaveElement("CopyTemplates");
        if (thisMethod != null) cLogManager.LogMethodEnd(thisMethod);
      }
    }
  }

  public class cCopyTemplate : cFasdBaseConfigMenuItem
  {
    public const string DefaultSectionName = "Copy Templates";
    public bool HiddenInTicketDialog { get; set; } = false;
    public Dictionary<enumCopyContentFormat, cCopyContent> CopyContentList { get; set; }

    public cCopyTemplate(XmlElement xNode, cXmlParser parser) : base(xNode, parser)
    {
      MethodBase thisMethod = null;
      if (cLogManager.DefaultLogger.IsDebug)
      {
        thisMethod = MethodInfo.GetCurrentMethod();
        cLogManager.LogMethodBegin(thisMethod);
      }
      // The base constructor decides menu-item validity first; IsValid is then cleared so the
      // template counts as valid only after its own parsing completes.
      if (!IsValid) return;
      IsValid = false;
      try
      {
        HiddenInTicketDialog = cXmlParser.GetBoolFromXmlAttribute(xNode, "HiddenInTicketDialog");
        CopyContentList = new Dictionary<enumCopyContentFormat, cCopyContent>();
        parser.EnterElement("CopyContent");
        var CopyTemplateNodes = xNode.SelectNodes("CopyContent");
        foreach (var n in CopyTemplateNodes)
        {
          if (!(n is XmlElement xElement)) continue;
          var copyItem = new cCopyContent(xElement, parser);
          if (copyItem.IsValid)
          {
            // One content per format is kept: a repeated format is reported and the first one
            // stays. Invalid content is skipped, its message already added by cCopyContent.
            if (CopyContentList.ContainsKey(copyItem.Format))
              parser.AddDuplicateName(xElement, copyItem.Format.ToString());
            else
              CopyContentList.Add(copyItem.Format, copyItem);
          }
          // Advances the parser for every CopyContent node, valid or not.
          parser.SelectElementNext();

        }
        // Every template is listed under the "Copy Templates" section, in addition to whatever the
        // inherited Sections already holds.
        Sections.Add(DefaultSectionName);
        IsValid = true;
      }
      catch (Exception e)
      {
        cLogManager.LogException(e, LogLevels.Error);
      }
      finally
      {
        parser.LeaveElement("CopyContent");
        if (thisMethod != null) cLogManager.LogMethodEnd(thisMethod);
      }
    }

    public override cFasdIcon GetDefaultIcon()
    {
      return new cFasdIcon(enumInternIcon.menuBar_copy);
    }
  }

  public class cCopyContent :IConfigNodeValidation
  {
    public bool IsValid { get; set; } = false;
    public enumCopyContentFormat Format { get; set; }
    public string Content { get; set; }


    public cCopyContent(XmlElement XNode, cXmlParser Parser)
    {
      MethodBase thisMethod = null;
      if (cLogManager.DefaultLogger.IsDebug)
      {
        thisMethod = MethodInfo.GetCurrentMethod();
        cLogManager.LogMethodBegin(thisMethod);
      }
      IsValid = false;
      if (XNode == null) return;

      try
      {
        // A missing or unrecognised Format falls back to Unknown, which is reported as a warning
        // and leaves the content invalid.
        Format = cXmlParser.GetEnumFromAttribute<enumCopyContentFormat>(XNode, "Format", enumCopyContentFormat.Unknown);
        if (Format == enumCopyContentFormat.Unknown)
        {
          Parser.AddMessage(XNode, "The <CopyContent> element has no valid 'Format' attribute.", LogLevels.Warning);
          return;
        }
        // InnerText concatenates all text inside the element, so any child markup is dropped and
        // only its text is kept.
        Content = XNode.InnerText;
        IsValid = true;
      }
      catch (Exception e)
      {
        cLogManager.LogException(e, LogLevels.Error);
      }
      finally
      {
        if (thisMethod != null) cLogManager.LogMethodEnd(thisMethod);
      }
    }
  }
}
