/*
 * Reads quick-action and quick-tip configuration from XML into objects. Most constructors follow
 * one pattern: the base constructor sets IsValid, the derived constructor returns if it is false,
 * resets it to false while reading, and sets it to true only after every step succeeds, so an
 * exception or early return leaves the object invalid. Child lists are read inside matching
 * cXmlParser EnterElement and LeaveElement calls, with SelectElementNext after each child, so the
 * parser's position follows the loop. Adjustable parameters and quick-tip elements are built by
 * factories that pick a subclass from the element name. Revision output text is turned into a
 * cOutput object on first access and cached.
 */
using LORDALIX.XML;
using LORDALIX.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml;

using Newtonsoft.Json;

using LORDALIX.MultiLanguage;

namespace LORDALIX.FASD.Base
{
  /// <summary>
  /// Base for quick actions that show remote measures; adds a script reference and the measures
  /// listed under a QuickActionMeasures child element.
  /// </summary>
  public abstract class cF4sdQuickActionRemote : cFasdQuickAction
  {
    /// <summary>
    /// Keyed by MeasureId; when two measures share an id only the first one read is kept.
    /// </summary>
    public Dictionary<int, cF4sdQuickActionMeasure> QuickActionMeasures { get; set; } = new Dictionary<int, cF4sdQuickActionMeasure>();

    public int AgentScriptId { get; set; }
    public string ScriptName { get; set; }

    protected cF4sdQuickActionRemote() : base() { }
    /// <summary>
    /// Runs only when the base constructor accepted the node. IsValid is cleared while the
    /// attributes are read, so an exception here leaves the action invalid even though the base
    /// part loaded.
    /// </summary>
    public cF4sdQuickActionRemote(XmlElement XNode, cXmlParser Parser) : base(XNode, Parser)
    {
      try
      {
        if (XNode == null || !IsValid) return;
        IsValid = false;

        // A missing ScriptId attribute yields Int32.MinValue rather than 0, which keeps it apart
        // from an explicit 0.
        AgentScriptId = cXmlParser.GetIntegerFromXmlAttribute(XNode, "ScriptId", Int32.MinValue);
        ScriptName = cXmlParser.GetStringFromXmlAttribute(XNode, "ScriptName", null);
        // Replaces the empty dictionary from the initializer; it is never null after this, because
        // LoadQuickActionMeasures always returns a dictionary.
        QuickActionMeasures = LoadQuickActionMeasures(XNode, Parser);

        IsValid = true;
      }
      catch (Exception e)
      {
        cLogManager.LogException(e);
      }
    }

    /// <summary>
    /// Returns an empty dictionary when there is no QuickActionMeasures element, no
    /// QuickActionMeasure child, or an exception. Example: children with MeasureId 3, 5 and 3 give
    /// keys 3 and 5, and the second 3 is reported as a duplicate.
    /// </summary>
    public static Dictionary<int, cF4sdQuickActionMeasure> LoadQuickActionMeasures(XmlElement XNode, cXmlParser Parser)
    {
      Dictionary<int, cF4sdQuickActionMeasure> result = new Dictionary<int, cF4sdQuickActionMeasure>();
      try
      {
        var measures = XNode.SelectSingleNode("QuickActionMeasures");
        if (measures != null)
        {
          // Enter and Leave calls are nested in matching pairs so the parser's element path stays
          // balanced for later reads.
          Parser.EnterElement("QuickActionMeasures");
          XmlNodeList nodes = measures.SelectNodes("QuickActionMeasure");
          if (nodes != null && nodes.Count > 0)
          {
            Parser.EnterElement("QuickActionMeasure");
            foreach (var nodeI in nodes)
            {
              XmlElement node = nodeI as XmlElement;
              if (node == null) continue;
              try
              {
                cF4sdQuickActionMeasure qam = new cF4sdQuickActionMeasure(node, Parser);
                // Invalid measures are skipped without a message; the finally block still advances
                // the parser.
                if (!qam.IsValid) continue;
                if (result.ContainsKey(qam.MeasureId))
                {
                  // Reported at Info level, and the earlier measure with this id stays in the
                  // result.
                  Parser.AddDuplicateName(node, null, LogLevels.Info);
                  continue;
                }
                result[qam.MeasureId] = qam;
              }
              catch (Exception e)
              {
                cLogManager.LogException(e);
              }
              finally
              {
                // Runs after skips and exceptions alike, so the parser moves in step with the node
                // list.
                Parser.SelectElementNext();
              }
            }
            Parser.LeaveElement("QuickActionMeasure");
          }
          Parser.LeaveElement("QuickActionMeasures");
        }
      }
      catch (Exception e)
      {
        cLogManager.LogException(e);
      }
      return result;
    }
  }

  //measure
  public class cF4sdQuickActionMeasure : IConfigNodeValidation
  {
    public int MeasureId { get; set; }
    public string Name { get; set; }
    public cMultiLanguageDictionary Names { get; set; } = new cMultiLanguageDictionary();
    public RawValueType Display { get; set; }

    public bool IsValid { get; private set; } = false;
    public cF4sdQuickActionMeasure() { }
    /// <summary>
    /// IsValid becomes true unless the node is null or an attribute read throws; missing attributes
    /// only fall back to defaults. Measures without MeasureId all get 0, so only the first of them
    /// survives in LoadQuickActionMeasures.
    /// </summary>
    public cF4sdQuickActionMeasure(XmlElement XNode, cXmlParser Parser)
    {
      try
      {
        IsValid = false;
        if (XNode == null) return;
        Name = cXmlParser.GetStringFromXmlAttribute(XNode, "Name", null);
        // Fills the language-keyed names from the Name attributes, next to the single Name read
        // above.
        Names.LoadFromXmlAttributeList(XNode, "Name");
        MeasureId = cXmlParser.GetIntegerFromXmlAttribute(XNode, "MeasureId", 0);
        // A missing Display attribute gives RawValueType.NONE.
        Display = cXmlParser.GetEnumFromAttribute<RawValueType>(XNode, "Display", RawValueType.NONE);
        IsValid = true;
      }
      catch (Exception e)
      {
        cLogManager.LogException(e);
      }
      finally { }

    }
  }

  //some quickActions show measures of the user
  public class cF4sdQuickActionRemoteUser : cF4sdQuickActionRemote
  {
    public cF4sdQuickActionRemoteUser(XmlElement XNode, cXmlParser Parser) : base(XNode, Parser) { }
    /// <summary>
    /// Fixed type identifier for this quick-action kind.
    /// </summary>
    public override string GetTypeName() { return "RemoteUser"; }
  }

  //some quickActions show measures of the computer
  public class cF4sdQuickActionRemoteComputer : cF4sdQuickActionRemote
  {
    /// <summary>
    /// Builds an instance without XML through the protected base constructor, leaving all
    /// properties at their defaults.
    /// </summary>
    internal cF4sdQuickActionRemoteComputer() : base()
    {
    }
    public cF4sdQuickActionRemoteComputer(XmlElement XNode, cXmlParser Parser) : base(XNode, Parser) { }
    /// <summary>
    /// Fixed type identifier for this quick-action kind.
    /// </summary>
    public override string GetTypeName() { return "RemoteComputer"; }
  }

  //chained quickActions (pointing to other quickActions)
  public class cF4sdQuickActionChained : cFasdQuickAction
  {
    public List<string> QuickActionNames { get; set; } = new List<string>();

    /// <summary>
    /// Collects the Name attribute of each QuickAction-Reference child in document order.
    /// Duplicates are kept, and a reference without Name adds a null entry.
    /// </summary>
    public cF4sdQuickActionChained(XmlElement XNode, cXmlParser Parser) : base(XNode, Parser)
    {
      try
      {
        // Nothing is read when the base constructor rejected the node.
        if (!IsValid) return;
        IsValid = false;
        if (XNode == null || Parser==null) return;

        XmlNodeList nodes = XNode.SelectNodes("QuickAction-Reference");
        // With a null list the null-conditional comparison is false, so an action without
        // references is still valid with an empty list.
        if (nodes?.Count > 0)
        {
          Parser.EnterElement("QuickAction-Reference");
          foreach (var nodeI in nodes)
          {
            XmlElement node = nodeI as XmlElement;
            if (node == null) continue;
            QuickActionNames?.Add(cXmlParser.GetStringFromXmlAttribute(node, "Name", null));
          }

          Parser.LeaveElement("QuickAction-Reference");
        }

        IsValid = true;
      }
      catch (Exception e)
      {
        cLogManager.LogException(e);
      }
    }

    /// <summary>
    /// Fixed type identifier for this quick-action kind.
    /// </summary>
    public override string GetTypeName() { return "ActionChained"; }
  }
  
  /// <summary>
  /// Shared part of a user-adjustable quick-action parameter; ParameterName is the only required
  /// attribute.
  /// </summary>
  public abstract class cAdjustableParameter : IConfigNodeNamed, IConfigNodeValidation
  {
    public string ParameterName { get; set; }//name in XML
    public string Name { get; set; }
    public string Description { get; set; }
    public bool IsValid { get; set; } = false;
    
    public cMultiLanguageDictionary Names { get; set; } = new cMultiLanguageDictionary();
    public cMultiLanguageDictionary Descriptions { get; set; } = new cMultiLanguageDictionary();

    public bool IsOptional { get; set; } = false;

    public cAdjustableParameter() { }
    public cAdjustableParameter(XmlElement XNode, cXmlParser Parser)
    {
      try
      {
        // With a null node or parser IsValid stays false, and each subclass constructor then
        // returns at once.
        if (XNode == null || Parser == null) return;
        ParameterName = cXmlParser.GetStringFromXmlAttribute(XNode, "ParameterName", null);
        // A missing or empty ParameterName is reported to the parser and leaves the parameter
        // invalid.
        if (string.IsNullOrEmpty(ParameterName))
        {
          Parser.AddInvalidAttribute(XNode, null, "ParameterName");
          return;
        }

        Names.LoadFromXmlAttributeList(XNode, "Name");
        Descriptions.LoadFromXmlElementList(XNode, "Description");

        // Name and Description come only from the "EN" entries; without them they stay null while
        // the dictionaries still hold the other languages.
        if (Names.ContainsKey("EN")) Name = Names["EN"];
        if (Descriptions.ContainsKey("EN")) Description = Descriptions["EN"];

        IsOptional = cXmlParser.GetBoolFromXmlAttribute(XNode, "IsOptional");

        IsValid = true;
      }
      catch (Exception e)
      {
        cLogManager.LogException(e);
      }
    }

    /// <summary>
    /// Maps the element name to a subclass. An unknown name or an exception in a constructor gives
    /// null. Objects that failed validation are still returned, so callers must check both null and
    /// IsValid.
    /// </summary>
    public static cAdjustableParameter GetAdjustableParameterByName(string name, XmlElement XNode, cXmlParser Parser)
    {
      cAdjustableParameter retVal = null;
      try
      {
        switch (name)
        {
          case "AdjustableParameter-Boolean":
            retVal = new cAdjustableParameterBoolean(XNode, Parser);
            break;
          case "AdjustableParameter-Numerical":
            retVal = new cAdjustableParameterNumerical(XNode, Parser);
            break;
          case "AdjustableParameter-DropDown":
            retVal = new cAdjustableParameterDropDown(XNode, Parser);
            break;
          default:
            break;
        }
      }
      catch (Exception e)
      {
        cLogManager.LogException(e);
      }
      return retVal;
    }

    /// <summary>
    /// Turns a parameter value into the string passed on, in the format each subclass defines.
    /// </summary>
    public abstract string GetValueString(object value);
  }

  public class cAdjustableParameterBoolean : cAdjustableParameter
  {
    public bool Default { get; set; }
    /// <summary>
    /// Reads Default only after the base part is valid; the final IsValid depends on both steps.
    /// </summary>
    public cAdjustableParameterBoolean(XmlElement XNode, cXmlParser Parser) : base(XNode, Parser)
    {
      try
      {
        if (!IsValid) return;
        IsValid = false;

        Default = cXmlParser.GetBoolFromXmlAttribute(XNode, "Default");

        IsValid = true;
      }
      catch (Exception e)
      {
        cLogManager.LogException(e);
      }
    }

    public override string GetValueString(object value)
    {
      // Null becomes an empty string; a bool gives "True" or "False".
      return (value ?? "").ToString();
    }
  }

  public class cAdjustableParameterNumerical : cAdjustableParameter
  {
    public double Default { get; set; }
    public cAdjustableParameterNumerical(XmlElement XNode, cXmlParser Parser) : base(XNode, Parser)
    {
      try
      {
        if (!IsValid) return;
        IsValid = false;

        // A missing Default attribute gives 0.
        Default = cXmlParser.GetDoubleFromXmlAttribute(XNode, "Default", 0);

        IsValid = true;
      }
      catch (Exception e)
      {
        cLogManager.LogException(e);
      }
    }

    public override string GetValueString(object value)
    {
      try
      {
        string res = Convert.ToDouble(value ?? 0).ToString(System.Globalization.CultureInfo.InvariantCulture);
        return res;
      }
      catch
      {
        return "0";
      }
    }
  }

  public class cAdjustableParameterDropDown : cAdjustableParameter
  {
    /// <summary>
    /// One selectable option: the raw Value plus display texts per language.
    /// </summary>
    public class cAdjustableParameterDropDownValue : IConfigNodeValidation
    {
      public string Value { get; set; }
      public bool IsValid { get; set; } = false;
      public cMultiLanguageDictionary DisplayValues { get; set; } = new cMultiLanguageDictionary();
      public cAdjustableParameterDropDownValue() { }
      public cAdjustableParameterDropDownValue(XmlElement XNode, cXmlParser Parser)
      {
        try
        {
          // Starts invalid; only a null node or parser, or an exception, keeps it so, and a
          // missing Value attribute still gives a valid option with a null Value.
          IsValid = false;
          if (XNode == null || Parser == null) return;
          Value = cXmlParser.GetStringFromXmlAttribute(XNode, "Value", null);

          // Display texts come from child elements, not attributes.
          DisplayValues.LoadFromXmlElementList(XNode, "AdjustableParameter-DropDownDisplayValue");

          IsValid = true;
        }
        catch (Exception e)
        {
          cLogManager.LogException(e);
        }
      }
    }

    /// <summary>
    /// Holds one option's value with a single display string; this file does not fill it.
    /// </summary>
    public class cAdjustableParameterTranslatedDropDownValue
    {
      public string Value { get; set; }
      public string DisplayValue { get; set; }
      public cAdjustableParameterTranslatedDropDownValue() { }
    }

    public string Default { get; set; }
    public List<cAdjustableParameterDropDownValue> DropdownValues { get; set; } = new List<cAdjustableParameterDropDownValue>();

    /// <summary>
    /// Valid only when at least one option loads. A Default that matches no option is replaced by
    /// the first option's Value; for example, options "A" and "B" with Default "C" give Default
    /// "A".
    /// </summary>
    public cAdjustableParameterDropDown(XmlElement XNode, cXmlParser Parser) : base(XNode, Parser)
    {
      try
      {
        if (!IsValid) return;
        IsValid = false;

        Default = cXmlParser.GetStringFromXmlAttribute(XNode, "Default", null);

        XmlNodeList nodes = XNode.SelectNodes("AdjustableParameter-DropDownValue");
        // With no options the constructor returns here and the parameter stays invalid.
        if (nodes?.Count <= 0) return;
        Parser.EnterElement("AdjustableParameter-DropDownValue");
        foreach (var nodeIX in nodes)
        {
          try
          {

            XmlElement nodeI = nodeIX as XmlElement;
            if (nodeI == null) return;
            cAdjustableParameterDropDownValue value = new cAdjustableParameterDropDownValue(nodeI, Parser);
            // Options that fail their own validation are dropped.
            if (value.IsValid) DropdownValues.Add(value);
          }
          catch (Exception e)
          {
            cLogManager.LogException(e);
          }
          finally
          {
            Parser.SelectElementNext();
          }
        }
        Parser.LeaveElement("AdjustableParameter-DropDownValue");

        // Without at least one valid option IsValid stays false.
        if (DropdownValues.Count > 0)
        {
          bool contains = false;
          foreach (cAdjustableParameterDropDownValue value in DropdownValues)
            if (value.Value == Default) contains = true;
          if(!contains) Default = DropdownValues.FirstOrDefault().Value;

          IsValid = true;
        }

      }
      catch (Exception e)
      {
        cLogManager.LogException(e);
      }
    }

    public cAdjustableParameterDropDown() { }

    public override string GetValueString(object value)
    {
      return (value ?? "").ToString();
    }
  }

  /// <summary>
  /// Display settings for one output column, matched by ValueName, which is required.
  /// </summary>
  public class cColumnOutputFormatting : IConfigNodeValidation
  {
    public string ValueName { get; set; }
    public cMultiLanguageDictionary Names { get; set; } = new cMultiLanguageDictionary();
    /// <summary>
    /// Nullable so an absent Display attribute (null) is told apart from an explicit NONE.
    /// </summary>
    public RawValueType? DisplayType { get; set; }
    public string Translation { get; set; }
    public bool Hidden { get; set; } = false;
    public bool IsSecret { get; set; } = false;
    public bool IsValid { get; set; } = false;

    public cColumnOutputFormatting(XmlElement XNode, cXmlParser Parser)
    {
      try
      {
        IsValid = false;
        if (XNode == null || Parser == null) return;
        ValueName = cXmlParser.GetStringFromXmlAttribute(XNode, "ValueName", null);
        if (string.IsNullOrEmpty(ValueName))
        {
          Parser.AddInvalidAttribute(XNode, null, "ValueName");
          return;
        }
        Names.LoadFromXmlAttributeList(XNode, "Name");
        // Checks that the attribute exists first, leaving DisplayType null when it is missing
        // instead of storing the NONE fallback.
        if (XNode.Attributes?["Display"] != null)
          DisplayType = cXmlParser.GetEnumFromAttribute<RawValueType>(XNode, "Display", RawValueType.NONE);
        Translation = cXmlParser.GetStringFromXmlAttribute(XNode, "Translation", null);
        Hidden = cXmlParser.GetBoolFromXmlAttribute(XNode, "Hidden");
        IsSecret = cXmlParser.GetBoolFromXmlAttribute(XNode, "IsSecret");
        IsValid = true;
      }
      catch (Exception e)
      {
        cLogManager.LogException(e);
      }
    }
  }

  /// <summary>
  /// One run of a quick action: raw output text, the result object parsed from it, a status, and
  /// measures.
  /// </summary>
  public class cF4sdQuickActionRevision
  {
    /// <summary>
    /// Shape of the JSON the output text is parsed into.
    /// </summary>
    public class cOutput
    {
      public Nullable<enumQuickActionSuccess> ResultCode { get; set; }
      public Nullable<int> ErrorCode { get; set; }
      public string ErrorDescription { get; set; }

      public object ColumnTypes { get; set; }
      public object Values { get; set; }
    }

    /// <summary>
    /// Cache of the parsed output; cleared whenever OutputText is set.
    /// </summary>
    cOutput _output = null;
    string _outputText = null;

    /// <summary>
    /// Parses lazily. Empty or whitespace text gives a new "finished" result with error code 0,
    /// which is not cached. Otherwise the JSON between the start and end markers is parsed, and the
    /// result is cached.
    /// </summary>
    public cOutput Output
    {
      get
      {
        try
        {
          if (_output != null)
            return _output;
          else
          {
            if (string.IsNullOrWhiteSpace(_outputText))
              return new cOutput() { ResultCode = enumQuickActionSuccess.finished, ErrorDescription = string.Empty, ErrorCode = 0 };


            string text = _outputText;
            const string StartTag = "###STARTF4SDDATA###";
            const string EndTag = "###ENDF4SDDATA###";
            // For "log ###STARTF4SDDATA###{...}###ENDF4SDDATA### tail" only "{...}" is parsed.
            // Without a start marker the whole text is parsed.
            int startPos = text.IndexOf(StartTag);
            if (startPos >= 0)
            {
              int endPos = text.IndexOf(EndTag);
              // An end marker that is missing or comes before the start marker leaves the full
              // text to be parsed.
              if (endPos >= 0 && endPos > startPos)
                text = text.Substring(startPos + StartTag.Length, endPos - startPos - StartTag.Length);
            }

            return _output = JsonConvert.DeserializeObject<cOutput>(text);
          }
        }
        catch (Exception)
        {
          // Any parse failure gives an "unknown" result that carries the raw text in Values; it is
          // cached, so the text is not parsed again.
          return _output = new cOutput() { ResultCode = enumQuickActionSuccess.unknown, Values = OutputText };
        }
      }
      set
      {
        // Lets callers supply a result directly; a later OutputText assignment discards it.
        _output = value;
      }
    }

    public string OutputText
    {
      get => _outputText;
      set
      {
        _outputText = value;
        // Clears the cache so the next Output access parses the new text.
        _output = null;
      }
    }

    public enumQuickActionRevisionStatus Status { get; set; }
    /// <summary>
    /// A measure value recorded for the revision, with a value and a post value.
    /// </summary>
    public class cMeasure
    {
      public int Id { get; set; }

      public object Value { get; set; }
      public object PostValue { get; set; }
    }

    public List<cMeasure> Measures { get; set; }
  }

  /// <summary>
  /// Quick tips read from a QuickTips child element, keyed by Name.
  /// </summary>
  public class cFasdQuickTips : IConfigNodeValidation
  {
    public Dictionary<String, cFasdQuickTip> QuickTips { get; set; }

    public bool IsValid { get; private set; } = false;

    public cFasdQuickTips(XmlElement xNode, cXmlParser parser)
    {
      MethodBase method = null;
      // Method begin and end are logged only in debug mode; the finally block logs the end when
      // logging began.
      if (cLogManager.DefaultLogger.IsDebug)
      {
        method = MethodBase.GetCurrentMethod();
        cLogManager.LogMethodBegin(method);
      }

      // With a null node QuickTips stays null and IsValid false.
      if (xNode == null)
        return;

      try
      {
        XmlNode thisConfigNode = xNode.SelectSingleNode("QuickTips");

        // A missing QuickTips element is logged at Debug level only; QuickTips stays null.
        if (!(thisConfigNode is XmlElement quickTipSetting))
        {
          parser.AddMessage(xNode, "The <" + xNode.Name + "> element contains no 'QuickTips' element.", LogLevels.Debug);
          return;
        }


        parser.EnterElement("QuickTips");

        // Created before the children are checked, so a QuickTips element without QuickTip
        // children gives an empty dictionary while IsValid stays false.
        QuickTips = new Dictionary<string, cFasdQuickTip>();
        var availableItems = thisConfigNode.SelectNodes("QuickTip");
        if (availableItems == null || availableItems.Count <= 0)
        {
          return;
        }

        parser.EnterElement("QuickTip");

        foreach (XmlElement item in availableItems)
        {
          try
          {
            var quickTip = new cFasdQuickTip(item, parser);
            if (quickTip == null || !quickTip.IsValid)
            {
              continue;
            }

            // Tips without a Name cannot be keyed and are skipped.
            if (quickTip.Name == null)
            {
              continue;
            }
            // The first tip with a name wins; later ones are reported as duplicates at Warning
            // level.
            if (QuickTips.ContainsKey(quickTip.Name)) parser.AddDuplicateName(item, quickTip.Name, LogLevels.Warning); else QuickTips.Add(quickTip.Name, quickTip);
          }
          catch (Exception e)
          {
            cLogManager.LogException(e);
          }
          finally
          {
            // Advances the parser for every item, including skipped or failed ones.
            parser.SelectElementNext();
          }
        }

        parser.LeaveElement("QuickTip");
        parser.LeaveElement("QuickTips");

        IsValid = true;
      }
      catch (Exception e)
      {
        cLogManager.LogException(e);
      }
      finally
      {
        if (method != null) cLogManager.LogMethodEnd(method);
      }
    }
  }

  public class cFasdQuickTip : cFasdBaseConfigMenuItem
  {
    public List<cQuickTipElement> QuickTipElements { get; set; }
    public bool FixedSequence { get; set; } = false;
    /// <summary>
    /// Compares names case-insensitively; an unknown element name gives null, which the caller
    /// skips.
    /// </summary>
    public cQuickTipElement GetQuickTipElementByName(string quickTipElementName, XmlElement xNode, cXmlParser parser)
    {
      switch (quickTipElementName.ToLowerInvariant())
      {
        case "textelement":
          return new cTextElement(xNode, parser);
        case "manualstep":
          return new cManualStep(xNode, parser);
        case "automatedstep":
          return new cAutomatedStep(xNode, parser);
        default:
          return null;
      }
    }

    /// <summary>
    /// Reads the elements under QuickTipElements, keeping their document order.
    /// </summary>
    public cFasdQuickTip(XmlElement xNode, cXmlParser parser)
      : base(xNode, parser)
    {
      try
      {
        if (!IsValid) return;
        IsValid = false;
        FixedSequence = cXmlParser.GetBoolFromXmlAttribute(xNode, "FixedSequence");

        // Entered before the element is checked; the outer finally always leaves it, so the parser
        // stays balanced on every early return.
        parser.EnterElement("QuickTipElements");
        XmlNode thisConfigNode = xNode.SelectSingleNode("QuickTipElements");

        if (!(thisConfigNode is XmlElement quickTipSetting))
        {
          // Logged at Error level: a tip without QuickTipElements is invalid and QuickTipElements
          // stays null.
          parser.AddMessage(xNode, "The <" + xNode.Name + "> element contains no 'QuickTipElements' element.", LogLevels.Error);
          return;
        }

        QuickTipElements = new List<cQuickTipElement>();

        var childNodes = quickTipSetting.ChildNodes.OfType<XmlElement>().ToList();
        // Grouping by element name lets the parser enter each element name once, while the
        // SortedDictionary keyed by position puts them back in order. Example: TextElement(0),
        // ManualStep(1), TextElement(2) form the groups [0,2] and [1], and the sorted keys 0, 1, 2
        // give back the document order.
        var groupedNodes = childNodes.GroupBy(node => node.Name);
        var parsedElements = new SortedDictionary<int, cQuickTipElement>();
        foreach (var nodeGroup in groupedNodes)
        {
          try
          {
            // Selects the direct children with this name, which are the same elements as the
            // group.
            var availableItems = thisConfigNode.SelectNodes(nodeGroup.Key);
            parser.EnterElement(nodeGroup.Key);
            foreach (XmlElement item in availableItems)
            {
              try
              {
                var quickTipElement = GetQuickTipElementByName(nodeGroup.Key, item, parser);
                // Covers unknown element names (null), elements without a Name, and elements that
                // failed validation.
                if (quickTipElement?.Name == null || !quickTipElement.IsValid)
                {
                  continue;
                }

                // Names must be unique across all element kinds in one tip, not just within a
                // kind.
                if (parsedElements.Any(parsed => parsed.Value.Name == quickTipElement.Name))
                {
                  parser.AddDuplicateName(item, quickTipElement.Name, LogLevels.Warning);
                  continue;
                }

                // The key is the element's position among the element children; it is unique, so
                // Add cannot collide.
                parsedElements.Add(childNodes.IndexOf(item), quickTipElement);
              }
              catch (Exception e)
              {
                cLogManager.LogException(e);
              }
              finally
              {
                parser.SelectElementNext();
              }
            }
          }
          catch (Exception e)
          {
            cLogManager.LogException(e);
          }
          finally
          {
            parser.LeaveElement(nodeGroup.Key);
          }
        }

        QuickTipElements = parsedElements.Values.ToList();

        IsValid = true;
      }
      catch (Exception e)
      {
        cLogManager.LogException(e);
      }
      finally
      {
        parser.LeaveElement("QuickTipElements");
      }
    }

    /// <summary>
    /// Lightbulb icon used when a tip sets no icon of its own.
    /// </summary>
    public override cFasdIcon GetDefaultIcon() => new cFasdIcon(MaterialIcons.MaterialIconType.baseline_lightbulb);
  }

  /// <summary>
  /// Shared part of quick-tip elements: a name, localized names and text blocks, and a required
  /// flag.
  /// </summary>
  public abstract class cQuickTipElement : IConfigNodeNamed, IConfigNodeValidation
  {
    public string Name { get; set; }
    public string Description { get; set; }
    public bool IsValid { get; set; }

    public cMultiLanguageDictionary Names { get; set; } = new cMultiLanguageDictionary();
    public cMultiLanguageDictionary TextBlocks { get; set; } = new cMultiLanguageDictionary();
    public bool IsRequired { get; set; } = false;

    public cQuickTipElement(XmlElement xNode, cXmlParser parser)
    {
      try
      {
        // Valid unless the node is null or a read throws; a missing Name is rejected later by
        // cFasdQuickTip, not here.
        IsValid = false;
        if (xNode == null) return;
        Name = cXmlParser.GetStringFromXmlAttribute(xNode, "Name", null);
        Names.LoadFromXmlAttributeList(xNode, "Name");

        // Text blocks come from child elements, keyed by language.
        TextBlocks.LoadFromXmlElementList(xNode, "TextBlock");

        IsRequired = cXmlParser.GetBoolFromXmlAttribute(xNode, "IsRequired");

        IsValid = true;
      }
      catch (Exception e)
      {
        cLogManager.LogException(e);
      }
    }
  }

  /// <summary>
  /// Adds nothing to the shared element data.
  /// </summary>
  public class cTextElement : cQuickTipElement
  {
    public cTextElement(XmlElement xNode, cXmlParser parser)
      : base(xNode, parser) { }
  }

  public class cManualStep : cQuickTipElement
  {
    public cMultiLanguageDictionary Summaries { get; set; } = new cMultiLanguageDictionary();

    /// <summary>
    /// Placeholder icon kept when the step has no Icon element.
    /// </summary>
    public cFasdIcon Icon { get; set; } = new cFasdIcon() { Name = "none", IconType = enumIconType.intern };

    public cManualStep(XmlElement xNode, cXmlParser parser)
      : base(xNode, parser)
    {
      try
      {
        Summaries.LoadFromXmlElementList(xNode, "Summary");

        var iconConfig = xNode.SelectSingleNode("Icon");
        // Without an Icon element the placeholder icon above remains.
        if (iconConfig == null || !(iconConfig is XmlElement iconConfigElement)) return;

        var icon = new cFasdIcon(iconConfigElement, parser, cFasdIcon.IsIconValidValidation);
        // An icon that fails validation is replaced by the screwdriver icon, not the placeholder.
        Icon = icon?.IsValid == true ? icon : new cFasdIcon(enumInternIcon.misc_screwdriver);

      }
      catch (Exception e)
      {
        cLogManager.LogException(e);
      }
    }
  }

  public class cAutomatedStep : cQuickTipElement
  {
    public string QuickAction { get; set; }

    /// <summary>
    /// Adds the name of a quick action to run; validity comes only from the base constructor.
    /// </summary>
    public cAutomatedStep(XmlElement xNode, cXmlParser parser)
      : base(xNode, parser)
    {
      // A missing QuickAction attribute gives null.
      QuickAction = cXmlParser.GetStringFromXmlAttribute(xNode, "QuickAction", null);
    }
  }
}
