/*
 * Builds the data-history cluster configuration from XML. The static loader finds every
 * DataCluster child element, constructs one cluster per element, keeps the valid ones keyed by
 * Name, and reports invalid or duplicate entries through the parser. Each cluster reads Name,
 * Origin, InformationClass and an optional Description, then hands its tables to the table loader,
 * passing itself as the parent. The Main subclass fixes its name, origin and class, and reads its
 * tables from an InformationClasses element instead. EnterElement and LeaveElement calls bracket
 * each traversal, and SelectElementNext advances the parser once per cluster.
 */
using LORDALIX.FASD.Base;
using LORDALIX.Logging;
using LORDALIX.XML;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml;

namespace LORDALIX.DataHistoryProvider
{
  public class cDataHistoryConfigCluster : IConfigNodeNamed, IConfigNodeValidation
  {
    /// <summary>
    /// Stays false unless the constructor reaches its final step, and the loader drops any cluster
    /// where it is false.
    /// </summary>
    public bool IsValid { get; protected set; } = false;

    public string Name { get; protected set; } = null;
    public string Description { get; protected set; } = null;

    /// <summary>
    /// Excluded from JSON serialization, so the back-reference to the owning collection is not
    /// written out.
    /// </summary>
    [JsonIgnore]
    public cDataHistoryConfigClusters ParentConfig { get; protected set; } = null;

    public enumDataHistoryOrigin Origin { get; protected set; } = enumDataHistoryOrigin.Unknown;
    public enumFasdInformationClass InformationClass { get; protected set; } = enumFasdInformationClass.Unknown;

    public Dictionary<string, cDataHistoryConfigTable> Tables { get; protected set; } = null;

    /// <summary>
    /// Lets the Main subclass skip the XML constructor and set every property itself.
    /// </summary>
    internal cDataHistoryConfigCluster() { }

    /// <summary>
    /// The checks run in order, and the first failure reports a message and returns. For example, a
    /// missing InformationClass leaves Name and Origin set but Tables null, with IsValid false.
    /// </summary>
    internal cDataHistoryConfigCluster(XmlElement XNode, cDataHistoryConfigClusters Config, cXmlParser Parser)
    {
      try
      {
        if (Config == null)
        {
          var E = new Exception("No valid configuration");
          cLogManager.LogException(E, LogLevels.Fatal);
          return;
        }

        ParentConfig = Config;

        Name = cXmlParser.GetStringFromXmlAttribute(XNode, "Name", null);
        // Name must be non-empty because the loader uses it as the dictionary key.
        if (string.IsNullOrEmpty(Name))
        {
          Parser.AddMessage(XNode, @"The <DataCluster> element has no valid Name attribute.", LogLevels.Warning);
          return;
        }

        Origin = cXmlParser.GetEnumFromAttribute<enumDataHistoryOrigin>(XNode, "Origin", enumDataHistoryOrigin.Unknown);
        if (Origin == enumDataHistoryOrigin.Unknown)
        {
          Parser.AddMessage(XNode, $@"The <DataCluster> element with Name='{Name}' has no valid 'Type' attribute.", LogLevels.Error);
          return;
        }

        InformationClass = cXmlParser.GetEnumFromAttribute<enumFasdInformationClass>(XNode, "InformationClass", enumFasdInformationClass.Unknown);
        if (InformationClass == enumFasdInformationClass.Unknown)
        {
          Parser.AddMessage(XNode, $@"The <DataCluster> element with Name='{Name}' has no valid 'InformationClass' attribute.", LogLevels.Error);
          return;
        }

        Description = cXmlParser.GetStringFromXmlAttribute(XNode, "Description", null);

        // Passing this gives each table a reference to its cluster. A null result means no usable
        // table was found.
        Tables = cDataHistoryConfigTable.LoadFromXml(XNode, this, Parser);
        if (Tables == null)
        {
          Parser.AddMessage(XNode, $@"No valid tables found in <DataCluster> element with Name='{Name}'.", LogLevels.Warning);
          return;
        }

        IsValid = true;
      }
      catch (Exception E)
      {
        cLogManager.LogException(E, LogLevels.Error);
      }
    }
    /// <summary>
    /// Returns null when there are no DataCluster children or none of them is valid, so callers get
    /// either a non-empty dictionary or null.
    /// </summary>
    internal static Dictionary<string, cDataHistoryConfigCluster> LoadFromXml(XmlElement XNode, cDataHistoryConfigClusters Config, cXmlParser Parser)
    {
      MethodBase MethodBase = null;
      // MethodBase is set only in debug mode, and the finally block checks it so that LogMethodEnd
      // runs only when LogMethodBegin did.
      if (cLogManager.DefaultLogger.IsDebug)
      {
        MethodBase = MethodBase.GetCurrentMethod();
        cLogManager.LogMethodBegin(MethodBase);
      }
      try
      {
        var XClusterNodes = XNode.SelectNodes("DataCluster");
        if (XClusterNodes == null || !(XClusterNodes.Count > 0))
        {
          Parser.AddMessage(XNode, @"The <DataCluster> element could not be found in the configuration.", LogLevels.Fatal);
          return null;
        }

        // The matching LeaveElement sits in a finally block, so the parser's element position
        // stays balanced even if a cluster throws.
        Parser.EnterElement("DataCluster");
        Dictionary<string, cDataHistoryConfigCluster> clusters = new Dictionary<string, cDataHistoryConfigCluster>(XClusterNodes.Count);
        try
        {

          foreach (XmlNode Node in XClusterNodes)
          {
            if (!(Node is XmlElement XElement))
              continue;

            var newCluster = new cDataHistoryConfigCluster(XElement, Config, Parser);
            if (newCluster != null && newCluster.IsValid)
            {
              // The first cluster with a given Name wins. For two clusters named "A", the first is
              // kept and the second only produces a warning.
              if (!clusters.ContainsKey(newCluster.Name))
                clusters.Add(newCluster.Name, newCluster);
              else
                Parser.AddMessage(XElement, $@"There's already an <DataCluster> element with Name='{newCluster.Name}'", LogLevels.Warning);
            }
            else
            {
              // Adds the cluster's name to the error message when one is available.
              var SOh = "";
              if (newCluster != null)
                SOh += $@" with Name='{newCluster.Name}'";
              Parser.AddMessage(XElement, $@"The <DataCluster> element{SOh} is not valid.", LogLevels.Error);
            }

            // Runs after every cluster, valid or not, so the parser's current element moves in
            // step with the loop.
            Parser.SelectElementNext();
            continue;
          }
        }
        catch (Exception E)
        {
          cLogManager.LogException(E, LogLevels.Error);
        }
        finally
        {
          Parser.LeaveElement("DataCluster");
        }

        if (clusters.Count > 0)
          return clusters;
      }
      catch (Exception E)
      {
        cLogManager.LogException(E, LogLevels.Error);
      }
      finally
      {
        if (MethodBase != null)
          cLogManager.LogMethodEnd(MethodBase);
      }
      return null;
    }
  }

  public class cDataHistoryConfigClusterMain : cDataHistoryConfigCluster
  {
    /// <summary>
    /// Keyed by information class, and the constructor below leaves it null.
    /// </summary>
    public readonly Dictionary<enumFasdInformationClass, cDataHistoryConfigMainTable> MainTables = null;

    /// <summary>
    /// The base parameterless constructor runs first, then the fixed identity is applied. A null
    /// Config leaves IsValid false and Name null.
    /// </summary>
    internal cDataHistoryConfigClusterMain(XmlElement XRoot, cDataHistoryConfigClusters Config, cXmlParser Parser)
    {
      try
      {
        if (Config == null)
        {
          var E = new Exception("No valid configuration");
          cLogManager.LogException(E, LogLevels.Fatal);
          return;
        }
        IsValid = false;
        Name = "Main";
        Origin = enumDataHistoryOrigin.Main;
        InformationClass = enumFasdInformationClass.Main;


        ParentConfig = Config;

        XmlElement XElement = XRoot.SelectSingleNode("InformationClasses") as XmlElement;
        if (XElement == null)
        {
          Parser.AddMessage(XElement, @"No valid <InformationClasses> element found.", LogLevels.Error);
          return;
        }

        Parser.EnterElement("InformationClasses");
        try
        {
          // The tables come from the InformationClasses child of XRoot rather than from a
          // DataCluster element.
          Tables = cDataHistoryConfigTable.LoadFromXml(XElement, this, Parser);

          if (Tables == null)
          {
            Parser.AddMessage(XElement, $@"No valid tables found in <DataCluster> element with Name='{Name}'.", LogLevels.Warning);
            return;
          }
        }
        finally { Parser.LeaveElement("InformationClasses"); }

        IsValid = true;
      }
      catch (Exception E)
      {
        cLogManager.LogException(E, LogLevels.Error);
      }
    }
  }
}
