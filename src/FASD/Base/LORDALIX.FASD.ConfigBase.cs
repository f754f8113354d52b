/*
 * Loads an XML configuration file into a typed settings object and keeps a per-user copy of it
 * current. A concrete subclass supplies the file, schema and root-element names, plus
 * InstantiateProperties. GetConfigByType builds an instance through CreateConfigByType and calls
 * LoadFromFile. LoadFromFile picks the candidate locations and may create, copy or migrate the
 * LocalAppData copy. It then refreshes the LocalAppData schema from the program folder, opens the
 * file against the schema and hands the root to InstantiateProperties. The static DoXml helpers
 * edit a loaded tree in place and report whether they changed it, for use by DoXmlUpdates
 * overrides.
 */
namespace LORDALIX.FASD.Base
{
  using System;
  using System.IO;
  using System.Collections.Generic;
  using System.Linq;
  using System.Xml;
  //
  using LORDALIX.Logging;
  using LORDALIX.XML;
  using System.Reflection;
  using System.Reflection.Emit;
  using System.Web;

  /// <summary>
  /// Base for each configuration file type; IsValid and FilePath describe the outcome of the last
  /// LoadFromFile call.
  /// </summary>
  public abstract class cFasdBaseConfig : IConfigNodeValidation
  {
    /// <summary>
    /// Reset to false at the start of every LoadFromFile and set to true only after
    /// InstantiateProperties succeeds.
    /// </summary>
    public bool IsValid { get; set; } = false;
    public readonly string _fileNameConfig;
    private readonly string _fileNameConfigSchema;
    private readonly string _configRootElement;
    /// <summary>
    /// Consulted only on the default LocalAppData path of LoadFromFile, where it permits writing an
    /// empty root document when no file was found anywhere.
    /// </summary>
    private bool _supportAutoCreation = false;
    /// <summary>
    /// Set only on a successful load, so after a failed reload it still holds the path of the
    /// previous successful one.
    /// </summary>
    public string FilePath { get; private set; } = null;

    public delegate void DoProcessUiMessageDelegate(int Indent, string Message, LogLevels logLevel = LogLevels.Info);
    /// <summary>
    /// When no handler is attached, DoProcessUiMessage writes to the default logger instead.
    /// </summary>
    public event DoProcessUiMessageDelegate DoProcessUiMessageEvent = null;

    /// <summary>
    /// Receives the schema-validated root element; returning false makes LoadFromFile return false
    /// with IsValid left false.
    /// </summary>
    public abstract bool InstantiateProperties(XmlElement RootElement, cXmlParser Parser);

    public cFasdBaseConfig(string fileNameConfig, string fileNameConfigSchema, string configRootElement, bool supportAutoCreation = false)
    {
      this._fileNameConfig = fileNameConfig;
      this._fileNameConfigSchema = fileNameConfigSchema;
      this._configRootElement = configRootElement;
      this._supportAutoCreation = supportAutoCreation;
    }

    /// <summary>
    /// Maps each configuration type to a new, unloaded instance of its subclass; any enum value
    /// without a case yields null.
    /// </summary>
    public static cFasdBaseConfig CreateConfigByType(enumFasdConfigurationType configType)
    {
      switch (configType)
      {
        case enumFasdConfigurationType.commonIcons: return new cFasdIconConfiguration();
        case enumFasdConfigurationType.menuSections: return new cFasdMenuSectionConfiguration();
        case enumFasdConfigurationType.quickActions: return new cFasdQuickActionConfig();
        case enumFasdConfigurationType.copyTemplates: return new cFasdCopyTemplateConfiguration();
        case enumFasdConfigurationType.healthCard: return new cF4SDHealthCardConfig();
      }
      return null;
    }

    /// <summary>
    /// Returns null for an unmapped type or when an exception escapes. A config whose LoadFromFile
    /// returned false is still returned, so callers must check IsValid. Parser messages are
    /// appended to Messages only when the caller passed a list.
    /// </summary>
    public static cFasdBaseConfig GetConfigByType(enumFasdConfigurationType configType, string xmlContent = null, List<cXmlParserNodeMessage> Messages = null, bool withM42Config = false, bool withIntuneConfig = false, bool withMobileDeviceConfig = false, bool withCitrixConfig = false, bool ReadOnly = false)
    {
      // Method entry and exit are logged only when debug logging was active at entry; the null
      // check in finally keeps the two calls paired.
      MethodBase thisMethod = null;
      if (cLogManager.DefaultLogger.IsDebug)
      {
        thisMethod = MethodInfo.GetCurrentMethod();
        cLogManager.LogMethodBegin(thisMethod);
      }
      try
      {
        var newCfg = CreateConfigByType(configType);
        if (newCfg != null)
        {
          List<cXmlParserNodeMessage> parserMessages;
          newCfg.LoadFromFile(out parserMessages, xmlContent, withM42Config: withM42Config, withIntuneConfig: withIntuneConfig, withMobileDeviceConfig: withMobileDeviceConfig, withCitrixConfig: withCitrixConfig, ReadOnly: ReadOnly);
          if (parserMessages != null && Messages != null) Messages.AddRange(parserMessages);
          return newCfg;
        }
      }
      catch (Exception e)
      {
        cLogManager.LogException(e, LogLevels.Error);
      }
      finally
      {
        if (thisMethod != null) cLogManager.LogMethodEnd(thisMethod);
      }
      return null;
    }

    /// <summary>
    /// Writes tab-indented UTF-8 with an XML declaration, and newlines in text become character
    /// entities so they survive a reload. A failure to create the writer is only logged. A failure
    /// while saving is also reported as a UI message at indent 3. Neither reaches the caller, which
    /// cannot tell whether the save succeeded.
    /// </summary>
    private void SaveXml(XmlDocument xDoc, string SavePath)
    {
      MethodBase thisMethod = null;
      if (cLogManager.DefaultLogger.IsDebug)
      {
        thisMethod = MethodInfo.GetCurrentMethod();
        cLogManager.LogMethodBegin(thisMethod);
      }
      try
      {
        var xSettings = new XmlWriterSettings()
        {
          OmitXmlDeclaration = false,
          Indent = true,
          IndentChars = "\t",
          NewLineHandling = NewLineHandling.Entitize,
          NewLineOnAttributes = false,
          Encoding = System.Text.UTF8Encoding.UTF8,
        };
        using (XmlWriter xw = XmlWriter.Create(SavePath, xSettings))
        {
          try
          {
            xDoc.Save(xw);
          }
          catch (Exception ex)
          {
            DoProcessUiMessage(3, "LoadFromFile: Could not save config file " + SavePath + " after automatic content update.", LogLevels.Error);
            cLogManager.LogException(ex);
          }
        }
      }
      catch (Exception ex)
      {
        cLogManager.LogException(ex);
      }
      finally
      {
        if (thisMethod != null) cLogManager.LogMethodEnd(thisMethod);
      }
    }

    /// <summary>
    /// Chooses where to read from in this order of precedence: xmlContent, then Folder, then
    /// ReadOnly, otherwise the default set that includes LocalAppData. Returns true only when the
    /// schema-validated open and InstantiateProperties both succeed. ParsingMessages is never left
    /// unassigned and is replaced by the parser's messages once a parser exists, even on early
    /// exit.
    /// </summary>
    public bool LoadFromFile(out List<cXmlParserNodeMessage> ParsingMessages, string xmlContent = null, string Folder = null, bool withM42Config = false, bool withIntuneConfig = false, bool withMobileDeviceConfig = false, bool withCitrixConfig = false, bool ReadOnly = false)
    {
      MethodBase thisMethod = null;
      if (cLogManager.DefaultLogger.IsDebug) {
        thisMethod = MethodInfo.GetCurrentMethod();
        cLogManager.LogMethodBegin(thisMethod);
      }
      IsValid = false;
      ParsingMessages = new List<cXmlParserNodeMessage>();
      try
      {
        cXmlParser Parser;
        List<cXmlFileLocation> xmlFileLocations;
        cXmlFileLocation LocalAppDataLocation = null;
        // Inline content takes precedence over every file location; DoXmlUpdates and the
        // LocalAppData save are not used on this path.
        if (xmlContent != null)
        {
          xmlFileLocations = new List<cXmlFileLocation>()
          {
            new cXmlFileLocation()
            {
              LocationType = cXmlFileLocation.enumXmlLocationType.StringContent,
              StringContent = xmlContent,
            }
          };
        }
        else if (Folder != null)
        {
          // An explicit folder yields exactly one file path: Folder combined with the
          // configuration file name.
          xmlFileLocations = new List<cXmlFileLocation>()
          {
            new cXmlFileLocation()
            {
              LocationType = cXmlFileLocation.enumXmlLocationType.FilePath,
              Location = System.IO.Path.Combine(Folder, _fileNameConfig),
            },
          };
        }
        else if (ReadOnly)
        {
          // Read-only mode looks only in the program folder's Config subfolder and in a Config
          // folder one level up, and never writes to LocalAppData.
          xmlFileLocations = new List<cXmlFileLocation>()
          {
            new cXmlFileLocation()
            {
              LocationType = cXmlFileLocation.enumXmlLocationType.ProgramFolder,
              SubFolder = "Config",
              Location = _fileNameConfig,
              ExecutingAssembly = System.Reflection.Assembly.GetExecutingAssembly(),
            },
            new cXmlFileLocation()
            {
              LocationType = cXmlFileLocation.enumXmlLocationType.ProgramFolder,
              SubFolder = "..\\Config",
              Location = _fileNameConfig,
              ExecutingAssembly = System.Reflection.Assembly.GetExecutingAssembly(),
            },
          };
        }
        else
        {
          // The default path lists the LocalAppData copy first, then the same two program-folder
          // locations as read-only mode. LocalAppDataLocation being non-null is what enables the
          // create, migrate and save steps below.
          LocalAppDataLocation = new cXmlFileLocation()
          {
            LocationType = cXmlFileLocation.enumXmlLocationType.LocalAppData,
            SubFolder = "", // eigentlich "\\Config", aber LocalAppData soll überhaupt keine Config enthalten
            Location = _fileNameConfig,
          };
          xmlFileLocations = new List<cXmlFileLocation>()
          {
            LocalAppDataLocation,
            new cXmlFileLocation()
            {
              LocationType = cXmlFileLocation.enumXmlLocationType.ProgramFolder,
              SubFolder = "Config",
              Location = _fileNameConfig,
              ExecutingAssembly = System.Reflection.Assembly.GetExecutingAssembly(),
            },
            new cXmlFileLocation()
            {
              LocationType = cXmlFileLocation.enumXmlLocationType.ProgramFolder,
              SubFolder = "..\\Config",
              Location = _fileNameConfig,
              ExecutingAssembly = System.Reflection.Assembly.GetExecutingAssembly(),
            },
          };
        }
        if (LocalAppDataLocation != null)
        {
          // This first open passes no schema, so the file can be migrated by DoXmlUpdates before
          // it is validated at the end.
          var xmlNode = cXmlParser.OpenXmlDocument(xmlFileLocations.ToList(), out Parser, _configRootElement);
          // Auto-creation needs all three conditions: no file found at any location, a resolvable
          // LocalAppData path, and the subclass opting in. The created document is an empty root
          // element naming the schema file, and it is reopened so the later steps see it.
          if (xmlNode == null && !String.IsNullOrEmpty(LocalAppDataLocation.FullPath) && _supportAutoCreation)
          {
            XmlDocument xDoc = new XmlDocument();
            xDoc.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?><" + _configRootElement + " xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xsi:noNamespaceSchemaLocation=\"" + _fileNameConfigSchema + "\"></" + _configRootElement + ">");
            SaveXml(xDoc, LocalAppDataLocation.FullPath);
            xmlNode = cXmlParser.OpenXmlDocument(xmlFileLocations.ToList(), out Parser, _configRootElement);
          }
          if (!String.IsNullOrEmpty(LocalAppDataLocation.FullPath) && xmlNode != null)
          {
            // Saving is forced when the file came from somewhere other than LocalAppData, for
            // example the program's Config folder, so a per-user copy gets written; DoXmlUpdates
            // returning true forces it too. Updates are applied to the tree before it is written.
            bool DoSave = (Parser.FilePath != LocalAppDataLocation.FullPath);
            DoSave |= DoXmlUpdates(xmlNode, withM42Config, withIntuneConfig, withMobileDeviceConfig, withCitrixConfig);
            if (DoSave) SaveXml(xmlNode.OwnerDocument, LocalAppDataLocation.FullPath);
          }
        }

        // Locates the shipped schema, trying the Config subfolder first and the parent's Config
        // folder when GetFullPath returns null.
        var cXmlFileLocationSchemaProgram = new cXmlFileLocation()
        {
          LocationType = cXmlFileLocation.enumXmlLocationType.ProgramFolder,
          SubFolder = "Config",
          Location = _fileNameConfigSchema,
          ExecutingAssembly = System.Reflection.Assembly.GetExecutingAssembly(),
        };
        var schemaProgramFull = cXmlFileLocationSchemaProgram.GetFullPath();
        if (schemaProgramFull == null)
        {
          cXmlFileLocationSchemaProgram = new cXmlFileLocation()
          {
            LocationType = cXmlFileLocation.enumXmlLocationType.ProgramFolder,
            SubFolder = "..\\Config",
            Location = _fileNameConfigSchema,
            ExecutingAssembly = System.Reflection.Assembly.GetExecutingAssembly(),
          };
          schemaProgramFull = cXmlFileLocationSchemaProgram.GetFullPath();
        }
        // Outside read-only mode, including the xmlContent and Folder paths, the shipped schema is
        // copied into LocalAppData when it is newer than the copy there. A missing local copy
        // counts as DateTime.MinValue, so any existing shipped schema is newer and gets copied.
        // Example: shipped schema written yesterday, local copy last week, so the shipped one
        // overwrites it.
        if (schemaProgramFull != null && !ReadOnly)
        {
          var schemaProgramDate = new FileInfo(schemaProgramFull).LastWriteTimeUtc;
          var cXmlFileLocationSchemaLocalAd = new cXmlFileLocation()
          {
            LocationType = cXmlFileLocation.enumXmlLocationType.LocalAppData,
            SubFolder = "", // eigentlich "\\Config", aber LocalAppData soll überhaupt keine Config enthalten
            Location = _fileNameConfigSchema,
          };
          var schemaLocalAdFull = cXmlFileLocationSchemaLocalAd.GetFullPath(false);
          DateTime schemaLocalAdDate = DateTime.MinValue;
          if (File.Exists(schemaLocalAdFull)) schemaLocalAdDate = new FileInfo(schemaLocalAdFull).LastWriteTimeUtc;
          if (schemaProgramDate > schemaLocalAdDate)
          {
            try
            {
              File.Copy(schemaProgramFull, schemaLocalAdFull, true);
            }
            catch
            {
              // wenn das Schema aus dem Binärpfad stammt, ist dieses Verhalten gut.
              // aber wenn das Schema aus dem entfernten SharedConfig-Ordner geladen würde, ist es nicht gut.
              // Dann müssen wir aber trotzdem das Schema zur Verfügung stellen.
              // Deswegen ignorieren wir Fehler bei der Kopie.
            }
          }
        }
        // The final open validates against the schema and replaces Parser; only this parser's
        // validity, messages and path are used from here on.
        var xmlContentNode = cXmlParser.OpenXmlDocument(xmlFileLocations, out Parser, _configRootElement, _fileNameConfigSchema);
        try
        {
          // Early returns still pass through both finally blocks, so ParsingMessages is filled and
          // the method end is logged.
          if (Parser == null || !Parser.IsValid || xmlContentNode == null)
          {
            cLogManager.LogEntry("LoadFromFile: premature exit because we could not get a valid parser object for config file '" + _configRootElement + "'.", LogLevels.Debug);
            return false;
          }
          if (!InstantiateProperties(xmlContentNode, Parser))
          {
            cLogManager.LogEntry("LoadFromFile: premature exit because 'InstantiateProperties' returned with errors for config file '" + _configRootElement + "'.", LogLevels.Debug);
            return false;
          }
          FilePath = Parser.FilePath;
          IsValid = true;
          return true;
        }
        catch (Exception e)
        {
          // Exceptions here fall through to the final false return below, after the messages have
          // been copied.
          cLogManager.LogException(e);
        }
        finally
        {
          if (Parser != null) ParsingMessages = Parser.LogMessages;
        }
      }
      catch (Exception e)
      {
        cLogManager.LogException(e);
      }
      finally
      {
        if (thisMethod != null) cLogManager.LogMethodEnd(thisMethod);
      }
      // Reached only when an exception was caught; the two early returns leave before this line.
      cLogManager.LogEntry("LoadFromFile: Incorrect exit because of exceptions for config file '" + _configRootElement + "'.", LogLevels.Debug);
      return false;
    }

    /// <summary>
    /// Hook for subclasses to migrate a freshly read tree; returning true makes LoadFromFile save
    /// the tree to LocalAppData. Called only on the default LocalAppData path and before schema
    /// validation. The base makes no change.
    /// </summary>
    public virtual bool DoXmlUpdates(XmlElement XmlRoot, bool withM42Config = false, bool withIntuneConfig = false, bool withMobileDeviceConfig = false, bool withCitrixConfig = false)
    {
      return false;
    }

    /// <summary>
    /// Adds one column definition under the Table-Columns element of the named cluster and table,
    /// unless a sibling with the same element name and Name attribute already exists, so repeated
    /// calls insert it only once. The fragment's first node must be an element with a non-empty
    /// Name. InsertAfter names a sibling by its Name attribute; when it is empty or unmatched, the
    /// fragment is appended. Returns true only when something was inserted; malformed XML or XPath
    /// errors are logged and return false.
    /// </summary>
    public static bool DoXmlInsertTableRow(XmlElement XmlRoot, string ClusterName, string TableName, string xmlColumn, string InsertAfter = null)
    {
      var DidChange = false;
      try
      {
        var documentFragment = XmlRoot.OwnerDocument.CreateDocumentFragment();
        documentFragment.InnerXml = xmlColumn;
        XmlElement newXnode;
        if ((documentFragment.ChildNodes.Count > 0) && ((newXnode = documentFragment.ChildNodes[0] as XmlElement) != null))
        {
          // Example: ClusterName "A" and TableName "B" select
          // DataCluster[@Name='A']/Table[@Name='B']/Table-Columns relative to XmlRoot.
          var clusterNode = XmlRoot.SelectSingleNode("DataCluster[@Name='" + ClusterName + "']/Table[@Name='" + TableName + "']/Table-Columns");
          if (clusterNode is XmlElement clusterElem)
          {
            var columnClusterName = newXnode.GetAttribute("Name");
            if (!string.IsNullOrEmpty(columnClusterName))
            {
              if (clusterElem.SelectSingleNode($"{newXnode.Name}[@Name='{columnClusterName}']") == null)
              {
                XmlNode insertedAt = null;
                if (!string.IsNullOrEmpty(InsertAfter))
                  insertedAt = clusterElem.SelectSingleNode("*[@Name='" + InsertAfter + "']");
                if (insertedAt != null)
                  clusterElem.InsertAfter(documentFragment, insertedAt);
                else
                  clusterElem.AppendChild(documentFragment);
                DidChange = true;
              }
            }
          }
        }
      }
      catch (Exception e)
      {
        cLogManager.LogException(e);
      }
      return DidChange;
    }

    /// <summary>
    /// Inserts xmlContent under the element that XPath selects, or under the root itself when XPath
    /// is empty, unless XTest, evaluated relative to that element, already selects an element.
    /// Unlike DoXmlInsertTableRow, InsertAfter here is an XPath relative to the target, and the
    /// literal "-first-" prepends instead. Returns true only on insertion.
    /// </summary>
    public static bool DoXmlInsertElement(XmlElement XmlRoot, string XPath, string XTest, string xmlContent, string InsertAfter = null)
    {
      var DidChange = false;
      try
      {
        var insertedNode = XmlRoot.OwnerDocument.CreateDocumentFragment();
        insertedNode.InnerXml = xmlContent;
        XmlNode nextXnode = XmlRoot;
        if (!String.IsNullOrEmpty(XPath))
          nextXnode = XmlRoot.SelectSingleNode(XPath);
        if (nextXnode is XmlElement nextXelement)
        {
          if (!(nextXnode.SelectSingleNode(XTest) is XmlElement))
          {
            if (InsertAfter == "-first-")
              nextXelement.PrependChild(insertedNode);
            else
            {
              XmlNode insertedAt = null;
              if (!string.IsNullOrEmpty(InsertAfter))
                insertedAt = nextXelement.SelectSingleNode(InsertAfter);
              if (insertedAt != null)
              {
                nextXelement.InsertAfter(insertedNode, insertedAt);
              }
              else
                nextXelement.AppendChild(insertedNode);
            }
            DidChange = true;
          }
        }
      }
      catch (Exception e)
      {
        cLogManager.LogException(e);
      }
      return DidChange;
    }

    /// <summary>
    /// Removes the first element that XElement selects relative to the XPath target, or relative to
    /// the root when XPath is empty. RemoveChild requires that element to be a direct child of the
    /// target; otherwise it throws, which is logged and returns false.
    /// </summary>
    public static bool DoXmlRemoveElement(XmlElement XmlRoot, string XPath, string XElement)
    {
      var DidChange = false;
      try
      {
        XmlNode nextXnode = XmlRoot;
        if (!String.IsNullOrEmpty(XPath))
          nextXnode = XmlRoot.SelectSingleNode(XPath);
        if (nextXnode is XmlElement nextXelement)
        {
          if (nextXnode.SelectSingleNode(XElement) is XmlElement oldNode)
          {
            nextXelement.RemoveChild(oldNode);
            DidChange = true;
          }
        }
      }
      catch (Exception e)
      {
        cLogManager.LogException(e);
      }
      return DidChange;
    }

    /// <summary>
    /// Sets attribute Name on the first node that XElement selects relative to XmlRoot. An existing
    /// attribute is overwritten only when insertOnly is false and its value differs; a missing
    /// attribute is added in either mode. Example: with Value "1" and an existing "0", insertOnly
    /// false overwrites and returns true, while insertOnly true leaves it and returns false.
    /// </summary>
    public static bool DoXmlAttributeUpdate(XmlElement XmlRoot, string XElement, string Name, string Value, bool insertOnly)
    {
      try
      {
        var nextXnode = XmlRoot.SelectSingleNode(XElement);
        if (nextXnode is XmlElement nextXelement)
        {
          if (nextXnode.Attributes[Name] is XmlAttribute attribute)
          {
            if (!insertOnly && attribute.Value != Value)
            {
              attribute.Value = Value;
              return true;
            }
          }
          else
          {
            var newAttr = XmlRoot.OwnerDocument.CreateAttribute(Name);
            newAttr.Value = Value;
            nextXnode.Attributes.Append(newAttr);
            return true;
          }
        }
      }
      catch (Exception e)
      {
        cLogManager.LogException(e);
      }
      return false;
    }

    public static bool DoXmlAttributeValueUpdate(XmlElement xmlRoot, string attributeName, string attributeValue, string desiredValue)
    {
      try
      {
        var list = xmlRoot.SelectNodes(".//*[@" + attributeName + "='" + attributeValue + "']");
        foreach (XmlElement item in list)
        {
          item.SetAttribute(attributeName, desiredValue);
        }
        return true;
      }
      catch (Exception e)
      {
        cLogManager.LogException(e);
        return false;
      }
    }

    /// <summary>
    /// Renames attributeName to desiredAttributeName on every descendant of xmlRoot that carries
    /// it, keeping the value; an existing desiredAttributeName on the same element is overwritten.
    /// Returns true whenever no exception occurs.
    /// </summary>
    public static bool DoXmlAttributeNameUpdate(XmlElement xmlRoot, string attributeName, string desiredAttributeName)
    {
      try
      {
        var list = xmlRoot.SelectNodes(".//*[@" + attributeName + "]");
        foreach (XmlElement item in list)
        {
          string value = item.GetAttribute(attributeName);
          item.RemoveAttribute(attributeName);
          item.SetAttribute(desiredAttributeName, value);
        }
        return true;
      }
      catch (Exception e)
      {
        cLogManager.LogException(e);
        return false;
      }
    }
    /// <summary>
    /// Sends a message to DoProcessUiMessageEvent subscribers, or else logs it indented by two
    /// spaces per level; for example, Indent 3 gives six spaces.
    /// </summary>
    private void DoProcessUiMessage(int Indent, string Message, LogLevels logLevel = LogLevels.Info)
    {
      if (DoProcessUiMessageEvent != null)
      {
        DoProcessUiMessageEvent(Indent, Message, logLevel);
      }
      else
      {
        string Intend = new string(' ', Indent * 2);
        cLogManager.DefaultLogger.LogEntry(logLevel, Intend + Message);
      }
    }
  }
}
