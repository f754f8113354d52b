/*
 * Builds the configuration of one data history table from an XML element, checks it, and links it
 * to its parent cluster and the config-wide table registry. LoadFromXml walks the Table,
 * JoinedTable and InformationClass children of a cluster node and runs the XML constructor for
 * each. It keeps the valid tables by unique name in both its result and the parent config, maps
 * their alternate names, then derives a history table through CreateHistoricTableFromDetails for
 * each table that asks for one. The constructor fills sub-tables first, then resolves key columns,
 * the event time column, indexes, references and computed columns against the collected Columns.
 * ResolveReferences is a later step that needs the full table dictionary, and IsUniqueColumn
 * answers from keys, event time and unique indexes.
 */
using LORDALIX.FASD.Base;
using LORDALIX.Logging;
using LORDALIX.XML;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;

namespace LORDALIX.DataHistoryProvider
{
    /// <summary>
    /// Holds both the parsed XML attributes and the resolved column objects; IsValid is the only
    /// signal callers get that parsing finished, since the failure paths log a message and leave it
    /// false.
    /// </summary>
    public class cDataHistoryConfigTable : IConfigNodeNamed, IConfigNodeValidation
    {
        #region Feature XML Properties

        /// <summary>
        /// Set to true only as the last step of the XML constructor, or directly for generated
        /// history tables; any early return leaves it false.
        /// </summary>
        public bool IsValid { get; protected set; } = false;
        public string Name { get; protected set; } = null;
        /// <summary>
        /// Computed on every read from Name, so it follows the 'main-' prefix given to built-in
        /// tables.
        /// </summary>
        public int ID => Data.GetTableId(Name);
        /// <summary>
        /// Falls back to Name when the SourceName attribute is empty, so it is not empty on a table
        /// that got past the name check.
        /// </summary>
        public string SourceName { get; protected set; } = null;
        public string Description { get; protected set; } = null;
        /// <summary>
        /// Read from the table's own attribute; HasLateDelivery below is the OR over its sub-tables
        /// and can be true while this is false.
        /// </summary>
        public bool LateDelivery { get; set; } = false;
        public bool HasLateDelivery { get; private set; } = false;
        /// <summary>
        /// When set, LoadFromXml generates an extra history table under this name from the key and
        /// event time columns.
        /// </summary>
        public string AutoCreateHistoryTableName { get; private set; } = null;

        /// <summary>
        /// True only for InformationClass elements in a Main-origin cluster; such tables get a
        /// 'main-' prefixed lower-case name, key 'id' and Static type without reading those
        /// attributes.
        /// </summary>
        public bool IsBuildInTable { get; private set; } = false;
        public eDataHistoryTableCached Cached { get; set; } = eDataHistoryTableCached.Default;
        /// <summary>
        /// Set by the XML constructor for the F4sdAgent, M42Wpm, Intune and Citrix origins; the
        /// public setter lets callers change it afterwards.
        /// </summary>
        public bool IsVirtual { get; set; } = false;
        public string VisualisationType { get; private set; } = null;
        public int MaxRows { get; private set; } = 0;
        /// <summary>
        /// Both this and Origin read through ParentCluster and fall back to Unknown when no cluster
        /// is assigned.
        /// </summary>
        public enumFasdInformationClass InformationClass => ParentCluster?.InformationClass ?? enumFasdInformationClass.Unknown;
        public enumDataHistoryOrigin Origin => ParentCluster?.Origin ?? enumDataHistoryOrigin.Unknown;

        /// <summary>
        /// Excluded from JSON, which keeps the back reference to the cluster out of serialized
        /// output.
        /// </summary>
        [JsonIgnore]
        public cDataHistoryConfigCluster ParentCluster { get; private set; } = null;

        /// <summary>
        /// static, virtual, slowly changing dimension, time based data 
        /// </summary>
        public eDataHistoryTableType Type { get; private set; } = eDataHistoryTableType.Unknown;

        /// <summary>
        /// columns which are used to identify a row
        /// </summary>
        [JsonIgnore]
        public readonly List<cDataHistoryConfigColumnBase>
          KeyColumns = null;

        /// <summary>
        /// Key names in the order given in the Key attribute; KeyColumns holds the resolved columns
        /// in the same order, and only the names are written to JSON.
        /// </summary>
        public readonly List<string>
          KeyColumnNames = null;

        /// <summary>
        /// defines the event time column and the period of time this entry is representing
        /// </summary>
        [JsonIgnore]
        public cDataHistoryConfigColumnBase EventTimeColumn { get; private set; } = null;

        /// <summary>
        /// Raw EventTimeCol attribute; EventTimeColumn is filled only when this names a known
        /// DATETIME column.
        /// </summary>
        public string EventTimeColumnName { get; private set; } = null;

        /// <summary>
        /// Keyed by sub-table name; a plain Table yields exactly one entry, a JoinedTable one per
        /// accepted SubTable child.
        /// </summary>
        public readonly Dictionary<string, cDataHistoryConfigSubTable>
          SubTables = null;

        /// <summary>
        /// all know columns
        /// </summary>
        public readonly Dictionary<string, cDataHistoryConfigColumnBase>
          Columns = new Dictionary<string, cDataHistoryConfigColumnBase>();

        /// <summary>
        /// Keyed by index name; filled from Table-Index children, each with at least one existing,
        /// non-repeated column.
        /// </summary>
        public readonly Dictionary<string, cDataHistoryConfigTableIndex>
          Indexes = new Dictionary<string, cDataHistoryConfigTableIndex>();

        /// <summary>
        /// Keyed by foreign table name, so a table holds at most one reference per foreign table;
        /// entries that fail to resolve are removed again by ResolveReferences.
        /// </summary>
        public readonly Dictionary<string, cDataHistoryConfigTableReferenceInfo>
          References = new Dictionary<string, cDataHistoryConfigTableReferenceInfo>();

        public readonly bool
          NoTimeRestriction = false;


        /// <summary>
        /// List of alternative names for this table.
        /// </summary>
        public List<string> AlternateNames = null;
        #endregion

        #region internally used properties
        [JsonIgnore]
        public bool HasScanId = false;
        #endregion

        #region Constructors
        /// <summary>
        /// Used by CreateHistoricTableFromDetails to build a table in code; it only allocates the
        /// collections, which the caller then fills and marks valid.
        /// </summary>
        internal cDataHistoryConfigTable()
        {
            this.KeyColumns = new List<cDataHistoryConfigColumnBase>();
            this.KeyColumnNames = new List<string>();

            this.SubTables = new Dictionary<string, cDataHistoryConfigSubTable>();
            this.Columns = new Dictionary<string, cDataHistoryConfigColumnBase>();
        }

        /// <summary>
        /// Parses one table element; each rejection adds a parser message and returns before
        /// IsValid is set, and an unexpected exception is logged and also leaves IsValid false. The
        /// steps depend on each other: sub-tables must exist before key, event time, index and
        /// computed columns are looked up in Columns.
        /// </summary>
        internal cDataHistoryConfigTable(XmlElement XNode, cDataHistoryConfigCluster Cluster, cXmlParser Parser)
        {
            try
            {

                // Without a cluster nothing is assigned, so InformationClass and Origin report
                // Unknown for this table.
                if (Cluster == null)
                {
                    cLogManager.LogException(new Exception("no valid Cluster information delivered."));
                    return;
                }
                this.ParentCluster = Cluster;

                // Built-in detection needs both the Main origin and the InformationClass element
                // name; a Table element in a Main cluster is an ordinary table.
                if (Cluster.Origin == enumDataHistoryOrigin.Main && XNode.Name == "InformationClass")
                    this.IsBuildInTable = true;

                if (Cluster.Origin == enumDataHistoryOrigin.F4sdAgent
                 || Cluster.Origin == enumDataHistoryOrigin.M42Wpm
                 || Cluster.Origin == enumDataHistoryOrigin.Intune
                 || Cluster.Origin == enumDataHistoryOrigin.Citrix)
                    this.IsVirtual = true;

                this.Name = XNode.GetStringFromXmlAttribute("Name");
                if (string.IsNullOrEmpty(this.Name))
                {
                    Parser.AddMessage(XNode, "The element <" + XNode.Name + "> has no valid 'Name' attribute.", LogLevels.Warning);
                    return;
                }

                // Example: <InformationClass Name='Computer'> in a Main cluster becomes
                // 'main-computer'; lower-casing makes names that differ only in case collide in
                // the name-keyed dictionaries.
                if (this.IsBuildInTable)
                    this.Name = "main-" + this.Name.ToLowerInvariant();

                this.SourceName = XNode.GetStringFromXmlAttribute("SourceName");
                if (string.IsNullOrEmpty(this.SourceName))
                    this.SourceName = this.Name;

                this.Cached = XNode.GetEnumFromAttribute<eDataHistoryTableCached>("Cached", eDataHistoryTableCached.Default);

                string attributeKey;
                // Built-in tables key on a single 'id' column; all others need a Key attribute.
                if (this.IsBuildInTable)
                    attributeKey = "id";
                else
                    attributeKey = XNode.GetStringFromXmlAttribute("Key");
                if (string.IsNullOrEmpty(attributeKey))
                {
                    Parser.AddMessage(XNode, "The element <" + XNode.Name + "> with Name='" + this.Name + "' has no valid 'Key' attribute.", LogLevels.Warning);
                    return;
                }

                // Example: Key='id  user ' splits into 'id', '', 'user', ''; trimming and skipping
                // empties leaves ['id', 'user']. Only spaces separate names, so tabs or commas
                // stay part of a name.
                string[] tmp = attributeKey.Split(' ');

                this.KeyColumnNames = new List<string>();
                foreach (string key in tmp)
                {
                    string name = key.Trim();
                    if (!string.IsNullOrEmpty(name))
                        this.KeyColumnNames.Add(name);
                }

                // A Key made only of spaces passes the empty check above but ends here with no
                // names.
                if (this.KeyColumnNames.Count == 0)
                {
                    Parser.AddMessage(XNode, "The element <" + XNode.Name + "> with Name='" + this.Name + "' is not valid because of an empty 'Key' attribute.", LogLevels.Warning);
                    return;
                }

                // Built-in tables are forced to Static; for others Unknown is passed as the
                // fallback, so a missing Type attribute fails the next check.
                if (this.IsBuildInTable)
                    this.Type = eDataHistoryTableType.Static;
                else
                    this.Type = XNode.GetEnumFromAttribute<eDataHistoryTableType>("Type", eDataHistoryTableType.Unknown);

                if (this.Type == eDataHistoryTableType.Unknown)
                {
                    Parser.AddMessage(XNode, "The element <" + XNode.Name + "> with Name='" + this.Name + "' has no valid 'Type' attribute.", LogLevels.Warning);
                    return;
                }

                // Only stored here; it is resolved further down, after the sub-tables have run.
                this.EventTimeColumnName = XNode.GetStringFromXmlAttribute("EventTimeCol");

                this.Description = XNode.GetStringFromXmlAttribute("Description");

                this.LateDelivery = XNode.GetBoolFromXmlAttribute("LateDelivery");
                this.VisualisationType = XNode.GetStringFromXmlAttribute("VisualisationType");
                this.MaxRows = cXmlParser.GetIntegerFromXmlAttribute(XNode, "MaxRows", 0);

                // Only the first AutoCreate-Historic-Table child counts; its Name becomes the name
                // of the generated history table.
                XmlNode xmlAutoHistoryTable = XNode.SelectSingleNode("AutoCreate-Historic-Table");
                if (xmlAutoHistoryTable != null)
                {
                    Parser.EnterElement("AutoCreate-Historic-Table");
                    this.AutoCreateHistoryTableName = xmlAutoHistoryTable.GetStringFromXmlAttribute("Name");
                    Parser.LeaveElement("AutoCreate-Historic-Table");
                }

                // A JoinedTable combines several SubTable children under the shared key; any other
                // element is itself parsed as its only sub-table.
                if (XNode.Name == "JoinedTable")
                {
                    XmlNodeList xmlSubTables = XNode.SelectNodes("SubTable");
                    if (xmlSubTables == null || xmlSubTables.Count == 0)
                    {
                        Parser.AddMessage(XNode, "The element <" + XNode.Name + "> has no valid subtables.", LogLevels.Warning);
                        return;
                    }
                    this.SubTables = new Dictionary<string, cDataHistoryConfigSubTable>(xmlSubTables.Count);
                    Parser.EnterElement("SubTable");
                    try
                    {
                        // An invalid sub-table, or one whose name is already present, is reported
                        // and skipped while the join goes on; an exception ends the loop and is
                        // logged, and the finally still leaves the SubTable element so later
                        // parser calls stay balanced.
                        foreach (XmlNode xNode in xmlSubTables)
                        {
                            if (xNode is XmlElement xmlSubTable)
                            {
                                cDataHistoryConfigSubTable subTable = new cDataHistoryConfigSubTable(xmlSubTable, this, Parser);
                                if (subTable == null || !subTable.IsValid || this.SubTables.ContainsKey(subTable.Name))
                                    Parser.AddMessage(XNode, "The element <" + xmlSubTable.Name + "> is not valid.", LogLevels.Warning);
                                else
                                    this.SubTables.Add(subTable.Name, subTable);
                                // Runs only for element nodes; comments or text in the node list
                                // do not advance the parser.
                                Parser.SelectElementNext();
                            }
                        }
                    }
                    catch (Exception err)
                    {
                        cLogManager.LogException(err);
                    }
                    finally
                    {
                        Parser.LeaveElement("SubTable");
                    }
                }
                else
                {

                    // The table element doubles as the sub-table definition, so its columns are
                    // declared directly under it.
                    cDataHistoryConfigSubTable subTable = new cDataHistoryConfigSubTable(XNode, this, Parser);
                    if (subTable == null || !subTable.IsValid)
                    {
                        Parser.AddMessage(XNode, "The element <" + XNode.Name + "> is not valid.", LogLevels.Warning);
                        return;
                    }

                    this.SubTables = new Dictionary<string, cDataHistoryConfigSubTable>(1)
                {
                    {
                        subTable.Name,
                        subTable
                    }
                };
                }

                // Reached with an empty dictionary when every SubTable child of a join was
                // rejected, or the loop ended by an exception before adding one.
                if (this.SubTables.Count == 0)
                {
                    Parser.AddMessage(XNode, "The table <" + XNode.Name + "> has no valid subtables.", LogLevels.Warning);
                    return;
                }

                // Key names are looked up in this.Columns, which nothing in this constructor fills
                // directly; only the sub-table constructors, which received this table, have run
                // by now. A missing key column is logged as an Error, unlike the Warning level of
                // the other checks.
                this.KeyColumns = new List<cDataHistoryConfigColumnBase>();
                foreach (string subTableKey in this.KeyColumnNames)
                {
                    cDataHistoryConfigColumnBase col;
                    if (!this.Columns.TryGetValue(subTableKey, out col))
                    {
                        Parser.AddMessage(XNode, "The key column name '" + subTableKey + "' within the element <" + XNode.Name + "> could not be found.", LogLevels.Error);
                        return;
                    }

                    this.KeyColumns.Add(col);
                }

                // Each sub-table must carry every key column with the same value type and
                // cardinality as the table's own; the first mismatch stops parsing and leaves the
                // table invalid.
                foreach (cDataHistoryConfigSubTable subTable in this.SubTables.Values)
                {
                    // HasLateDelivery becomes true if any sub-table reports late delivery.
                    this.HasLateDelivery |= subTable.HasLateDelivery;

                    foreach (cDataHistoryConfigColumnBase ownKeyColumn in this.KeyColumns)
                    {
                        cDataHistoryConfigColumnBase col;
                        if (!subTable.Columns.TryGetValue(ownKeyColumn.Name, out col))
                        {
                            Parser.AddMessage(XNode, "The key column '" + ownKeyColumn.Name + "' within the element <" + XNode.Name + "> could not be found in subtable '" + subTable.Name + "'.", LogLevels.Warning);
                            return;
                        }

                        if (col.ValueType != ownKeyColumn.ValueType)
                        {
                            Parser.AddMessage(XNode, "The value type of the key column '" + ownKeyColumn.Name + "' within the element <" + XNode.Name + "> is not compatible to the subtable '" + subTable.Name + "'.", LogLevels.Warning);
                            return;
                        }

                        if (col.Cardinal != ownKeyColumn.Cardinal)
                        {
                            Parser.AddMessage(XNode, "The value cardinal of the key column '" + ownKeyColumn.Name + "' within the element <" + XNode.Name + "> is not compatible to the subtable '" + subTable.Name + "'.", LogLevels.Warning);
                            return;
                        }
                    }
                }

                // An EventTimeCol naming an unknown or non-DATETIME column is dropped silently
                // here; only Events and HistoryEvents tables then fail below, other types simply
                // have no event time column.
                if (!string.IsNullOrEmpty(this.EventTimeColumnName))
                {
                    if (this.Columns.TryGetValue(this.EventTimeColumnName, out var col)
                     && col.ValueType == enumFasdValueType.DATETIME)
                        this.EventTimeColumn = col;
                }

                if (this.Type == eDataHistoryTableType.Events || this.Type == eDataHistoryTableType.HistoryEvents)
                {
                    if (this.EventTimeColumn == null)
                    {
                        Parser.AddMessage(XNode, "The element <" + XNode.Name + "> with Name='" + this.Name + "' has no valid 'EventTimeCol' attribute.", LogLevels.Warning);
                        return;
                    }
                }

                // Blank names are skipped and repeats kept once; the list is created on the first
                // usable name, so it stays null when none is found, and LoadFromXml checks for
                // null before mapping.
                XmlNodeList xmlAlternativeNames = XNode.SelectNodes("AdditionalTableName");
                if (xmlAlternativeNames != null
                 && xmlAlternativeNames.Count > 0)
                {
                    Parser.EnterElement("AdditionalTableName");

                    foreach (XmlNode xmlAlternativeName in xmlAlternativeNames)
                    {
                        if (!(xmlAlternativeName is XmlElement xmlAlternativeNameElement))
                            continue;

                        try
                        {
                            string alternativeName = xmlAlternativeNameElement.GetStringFromXmlAttribute("Name");
                            if (string.IsNullOrWhiteSpace(alternativeName))
                                continue;

                            if (AlternateNames == null)
                                AlternateNames = new List<string>(xmlAlternativeNames.Count);

                            if (!AlternateNames.Contains(alternativeName))
                                AlternateNames.Add(alternativeName);
                        }
                        catch (Exception err)
                        {
                            cLogManager.LogException(err);

                        }
                        finally
                        {
                            // In finally so the parser moves on even when the name is skipped by
                            // continue or an exception is thrown.
                            Parser.SelectElementNext();
                        }
                    }

                    Parser.LeaveElement("AdditionalTableName");
                }

                XmlNodeList xmlIndexes = XNode.SelectNodes("Table-Index");
                if (xmlIndexes != null
                 && xmlIndexes.Count > 0)
                {
                    Parser.EnterElement("Table-Index");

                    foreach (XmlNode xmlIndex in xmlIndexes)
                    {
                        if (!(xmlIndex is XmlElement element))
                            continue;

                        try
                        {
                            // XmlElement.GetAttribute returns an empty string for a missing
                            // attribute, so the empty check covers both a missing and a blank
                            // Name.
                            cDataHistoryConfigTableIndex index = new cDataHistoryConfigTableIndex { Name = element.GetAttribute("Name") };
                            if (string.IsNullOrEmpty(index.Name))
                            {
                                Parser.AddMessage(element, "The element <" + element.Name + "> has no valid 'Name' attribute.", LogLevels.Warning);
                                continue;
                            }

                            index.Unique = element.GetBoolFromXmlAttribute("Unique");

                            string attributeColumns = element.GetAttribute("Columns");
                            if (string.IsNullOrEmpty(attributeColumns))
                            {
                                Parser.AddMessage(element, "The element <" + element.Name + "> with Name='" + index.Name + "' has no valid 'Columns' attribute.", LogLevels.Warning);
                                continue;
                            }

                            // Example: Columns='a b a' adds a and b, then finds the repeat, clears
                            // the list and breaks, which produces both the duplicate message and
                            // the no-valid-entries message below. An unknown name takes the same
                            // clear-and-break path.
                            string[] tmpColumns = attributeColumns.Split(' ');

                            foreach (string column in tmpColumns)
                            {
                                string columnName = column.Trim();
                                if (columnName == "")
                                    continue;

                                if (!this.Columns.TryGetValue(columnName, out var col))
                                {
                                    Parser.AddMessage(element, "The element <" + element.Name + "> with Name='" + index.Name + "' contains a non existing element '" + columnName + "' within the 'Columns' attribute.", LogLevels.Warning);
                                    index.Columns.Clear();
                                    break;
                                }

                                if (index.Columns.Contains(col))
                                {
                                    Parser.AddMessage(element, "The element <" + element.Name + "> with Name='" + index.Name + "' contains a duplicated element '" + columnName + "' within the 'Columns' attribute.", LogLevels.Warning);
                                    index.Columns.Clear();
                                    break;
                                }

                                index.Columns.Add(col);
                            }

                            if (index.Columns.Count == 0)
                            {
                                Parser.AddMessage(element, "The element <" + element.Name + "> with Name='" + index.Name + "' has an illegal or no valid entries in the 'Columns' attribute.", LogLevels.Warning);
                                continue;
                            }

                            // The first index with a given name wins; later ones with the same
                            // name are reported and dropped.
                            if (this.Indexes.ContainsKey(index.Name))
                            {
                                Parser.AddMessage(element, "The element <" + element.Name + "> with Name='" + index.Name + "' is duplicated.", LogLevels.Warning);
                                continue;
                            }

                            this.Indexes.Add(index.Name, index);
                        }
                        catch (Exception err)
                        {
                            cLogManager.LogException(err);

                        }
                        finally
                        {
                            // Runs on every path, including each continue above, so the parser
                            // advances once per index element.
                            Parser.SelectElementNext();
                        }
                    }
                    Parser.LeaveElement("Table-Index");
                }

                XmlNodeList xmlReferences = XNode.SelectNodes("Table-Reference");
                if (xmlReferences != null
                 && xmlReferences.Count > 0)
                {
                    Parser.EnterElement("Table-Reference");

                    foreach (XmlNode xmlReference in xmlReferences)
                    {
                        if (!(xmlReference is XmlElement element))
                            continue;

                        try
                        {
                            // The reference parses itself; its ForeignTableName may be null when
                            // it is invalid, hence the guarded message text.
                            cDataHistoryConfigTableReferenceInfo reference = new cDataHistoryConfigTableReferenceInfo(element, this, Parser);
                            if (!reference.IsValid)
                            {
                                string tableName = "";
                                if (null != reference.ForeignTableName)
                                    tableName = " with Name='" + reference.ForeignTableName + "'";

                                Parser.AddMessage(element, "The <Table-Reference> element" + tableName + " is not valid.", LogLevels.Warning);
                                continue;
                            }

                            // Only one reference per foreign table is kept; the first one in
                            // document order wins.
                            if (this.References.ContainsKey(reference.ForeignTableName))
                            {
                                Parser.AddMessage(element, "The element <" + element.Name + "> with Table='" + reference.ForeignTableName + "' within table '" + this.Name + "' is duplicated.", LogLevels.Warning);
                                continue;
                            }

                            this.References.Add(reference.ForeignTableName, reference);
                        }
                        catch (Exception err)
                        {
                            cLogManager.LogException(err);

                        }
                        finally
                        {
                            Parser.SelectElementNext();
                        }
                    }

                    Parser.LeaveElement("Table-Reference");
                }

                // Computed columns are resolved against the full Columns set; &= evaluates Resolve
                // for every column even after a failure, so all problems are reported in one pass.
                bool valid = true;
                foreach (cDataHistoryConfigColumnBase v in this.Columns.Values)
                {
                    cDataHistoryConfigColumnComputation column = v as cDataHistoryConfigColumnComputation;
                    if (column == null)
                        continue;

                    if (column.Computation != null)
                        valid &= column.Computation.Resolve(this.Columns, Parser);
                }


                // The only place the XML constructor sets IsValid to true; reaching it means every
                // earlier check passed.
                this.IsValid = valid;

            }
            catch (Exception err)
            {
                // Any exception, including one thrown by the parser helpers or sub-table
                // constructors, lands here and marks the table invalid.
                this.IsValid = false;
                cLogManager.LogException(err);
            }
            finally { }
        }

        /// <summary>
        /// Returns the valid tables of one cluster element keyed by Name, or null when the element
        /// has no table children, none survive, or an exception occurs. Each accepted table is also
        /// registered in Cluster.ParentConfig.Tables, so a name must be unique across that whole
        /// config, not just this cluster.
        /// </summary>
        internal static Dictionary<string, cDataHistoryConfigTable> LoadFromXml(
            XmlElement XNode,
            cDataHistoryConfigCluster Cluster,
            cXmlParser Parser
        )
        {
            MethodBase mb = null;
            // Method start and end are logged only in debug mode; mb doubles as the flag the
            // finally block checks.
            if (cLogManager.DefaultLogger.IsDebug)
            {
                mb = System.Reflection.MethodInfo.GetCurrentMethod();
                cLogManager.LogMethodBegin(mb);
            }
            try
            {
                // Groups are processed in a fixed order, Table, JoinedTable, then
                // InformationClass, so on a name clash the table from the earlier group keeps the
                // name.
                List<XmlNodeList> checkTableNames = new List<XmlNodeList>(3);
                XmlNodeList xmlTables = XNode.SelectNodes("Table");
                if (xmlTables != null && xmlTables.Count > 0) checkTableNames.Add(xmlTables);

                xmlTables = XNode.SelectNodes("JoinedTable");
                if (xmlTables != null && xmlTables.Count > 0) checkTableNames.Add(xmlTables);

                xmlTables = XNode.SelectNodes("InformationClass");
                if (xmlTables != null && xmlTables.Count > 0) checkTableNames.Add(xmlTables);

                if (checkTableNames.Count == 0)
                    return null;

                Dictionary<string, cDataHistoryConfigTable> tables = new Dictionary<string, cDataHistoryConfigTable>();

                foreach (XmlNodeList checkTables in checkTableNames)
                {
                    // The first node's name is the element name shared by the whole group and
                    // brackets the group in the parser.
                    Parser.EnterElement(checkTables[0].Name);
                    foreach (XmlNode xNode in checkTables)
                    {
                        if (!(xNode is XmlElement xmlTable))
                            continue;

                        cDataHistoryConfigTable table = new cDataHistoryConfigTable(xmlTable, Cluster, Parser);
                        // A valid table whose name is already used in this result or anywhere in
                        // the parent config is reported and not added.
                        if (table != null && table.IsValid)
                        {
                            if (!tables.ContainsKey(table.Name))
                            {
                                if (!Cluster.ParentConfig.Tables.ContainsKey(table.Name))
                                {
                                    tables.Add(table.Name, table);

                                    if (!Cluster.ParentConfig.Tables.ContainsKey(table.Name))
                                        Cluster.ParentConfig.Tables.Add(table.Name, table);
                                }
                                else
                                {
                                    Parser.AddMessage(xmlTable, "There's already an <" + xmlTable.Name + "> element with Name='" + table.Name + "'", LogLevels.Warning);
                                }
                            }
                            else
                            {
                                Parser.AddMessage(xmlTable, "There's already an <" + xmlTable.Name + "> element with Name='" + table.Name + "'", LogLevels.Warning);
                            }

                            // Alternate names are mapped for every valid table, using the indexer,
                            // so a later table overwrites an earlier mapping of the same alternate
                            // name.
                            if (table.AlternateNames != null)
                            {
                                foreach (string alternateName in table.AlternateNames)
                                    Cluster.ParentConfig.AlternateTableNames[alternateName] = table.Name;
                            }
                        }
                        else
                        {
                            string tableName = "";
                            if (null != table)
                                tableName = " with Name='" + table.Name + "'";

                            Parser.AddMessage(xmlTable, "The <" + xmlTable.Name + "> element" + tableName + " is not valid.", LogLevels.Error);
                        }

                        // Not reached for non-element nodes because of the continue above.
                        Parser.SelectElementNext();
                    }
                    Parser.LeaveElement(checkTables[0].Name);
                }

                // History tables are generated only after all tables are parsed, and the sources
                // are collected first so that tables is not modified while it is being enumerated.
                if (tables.Count > 0)
                {
                    // prepare auto create history tables
                    List<cDataHistoryConfigTable> hist = new List<cDataHistoryConfigTable>();
                    foreach (cDataHistoryConfigTable tab in tables.Values)
                    {
                        if (!string.IsNullOrEmpty(tab.AutoCreateHistoryTableName))
                            hist.Add(tab);
                    }
                    foreach (cDataHistoryConfigTable tab in hist)
                    {
                        cDataHistoryConfigTable history = cDataHistoryConfigTable.CreateHistoricTableFromDetails(tab);
                        if (history != null)
                        {
                            // A generated history table whose name is already taken in this result
                            // is dropped without a message; one taken only in the parent config is
                            // still returned here but not registered there.
                            if (!tables.ContainsKey(history.Name))
                            {
                                tables.Add(history.Name, history);

                                if (!Cluster.ParentConfig.Tables.ContainsKey(history.Name))
                                    Cluster.ParentConfig.Tables.Add(history.Name, history);
                            }
                        }
                    }

                    return tables;
                }

            }
            catch (Exception err)
            {
                cLogManager.LogException(err);
            }
            finally
            {
                if (mb != null) cLogManager.LogMethodEnd(mb);
            }
            return null;
        }

        public override string ToString()
        {
            return this.Name;
        }
        #endregion Constructors

        /// <summary>
        /// A column counts as unique if it is a key column, the event time column, or part of any
        /// unique index, including a multi-column index where its values alone may repeat.
        /// </summary>
        public bool IsUniqueColumn(cDataHistoryConfigColumnBase Column)
        {
            if (this.KeyColumns.Contains(Column))
                return true;

            if (this.EventTimeColumn == Column)
                return true;

            foreach (cDataHistoryConfigTableIndex index in this.Indexes.Values)
            {
                if (!index.Unique)
                    continue;

                if (index.Columns.Contains(Column))
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Every column that IsUniqueColumn accepts is treated as non-nullable; all others are
        /// nullable.
        /// </summary>
        public bool IsNullable(cDataHistoryConfigColumnBase Column)
        {
            return !IsUniqueColumn(Column);
        }

        /// <summary>
        /// Run after all tables are loaded, since a reference can only be resolved against the
        /// complete Tables dictionary. Returns false if any reference failed or an exception was
        /// thrown.
        /// </summary>
        internal bool ResolveReferences(
          Dictionary<string, cDataHistoryConfigTable> Tables,
          cXmlParser Parser
        )
        {
            MethodBase mb = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                mb = System.Reflection.MethodInfo.GetCurrentMethod();
                cLogManager.LogMethodBegin(mb);
            }
            try
            {
                bool valid = true;

                List<cDataHistoryConfigTableReferenceInfo> removeRefs = new List<cDataHistoryConfigTableReferenceInfo>();

                foreach (cDataHistoryConfigTableReferenceInfo reference in this.References.Values)
                {
                    // &= still calls Resolve for every reference after one fails, so each one is
                    // checked and reported.
                    valid &= reference.Resolve(this, Tables, Parser);

                    if (!reference.IsValid)
                        removeRefs.Add(reference);
                }

                // Removal happens after the loop because changing a Dictionary while enumerating
                // its Values throws InvalidOperationException.
                foreach (cDataHistoryConfigTableReferenceInfo reference in removeRefs)
                    this.References.Remove(reference.ForeignTableName);

                return valid;
            }
            catch (Exception err)
            {
                cLogManager.LogException(err);
            }
            finally
            {
                if (mb != null) cLogManager.LogMethodEnd(mb);
            }
            return false;
        }


        /// <summary>
        /// Builds a History-type table with one sub-table named after AutoCreateHistoryTableName,
        /// holding a copy of each key column aggregated with 'first' and of the event time column
        /// aggregated with 'count'. Returns null on failure, and LoadFromXml skips a null result.
        /// </summary>
        internal static cDataHistoryConfigTable CreateHistoricTableFromDetails(cDataHistoryConfigTable SourceTable)
        {
            MethodBase mb = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                mb = System.Reflection.MethodInfo.GetCurrentMethod();
                cLogManager.LogMethodBegin(mb);
            }
            try
            {
                cDataHistoryConfigTable result = new cDataHistoryConfigTable();
                // Marked valid directly, since none of the XML checks run for a generated table.
                result.IsValid = true;
                result.Name = SourceTable.AutoCreateHistoryTableName;
                result.SourceName = SourceTable.SourceName;
                result.Description = SourceTable.Description;
                result.LateDelivery = SourceTable.LateDelivery;
                result.IsBuildInTable = SourceTable.IsBuildInTable;
                result.Cached = SourceTable.Cached;
                result.IsVirtual = SourceTable.IsVirtual;
                result.ParentCluster = SourceTable.ParentCluster;
                result.Type = eDataHistoryTableType.History;

                cDataHistoryConfigSubTable SubTable = new cDataHistoryConfigSubTable(result);
                SubTable.IsValid = true;
                SubTable.Name = SourceTable.AutoCreateHistoryTableName;
                SubTable.Description = SourceTable.Description;
                result.SubTables.Add(SubTable.Name, SubTable);

                // Each copied column goes into the sub-table, into Columns and into both key
                // lists, keeping KeyColumns and KeyColumnNames in the same order as the source
                // keys.
                foreach (cDataHistoryConfigColumnBase SourceColumn in SourceTable.KeyColumns)
                {
                    cDataHistoryConfigColumn SubColumn = new cDataHistoryConfigColumn(
                        SourceColumn.Name,
                        SubTable,
                        SourceColumn.ValueType,
                        SourceColumn.Cardinal
                    )
                    {
                        SourceName = SourceColumn.SourceName,

                        AggregationType = eDataHistoryAggregationType.first
                    };

                    SubTable.Columns.Add(SubColumn.Name, SubColumn);

                    result.Columns.Add(SubColumn.Name, SubColumn);

                    result.KeyColumns.Add(SubColumn);
                    result.KeyColumnNames.Add(SubColumn.Name);
                }


                // Now add the EventTimeColumn
                cDataHistoryConfigColumn eventTimeSubColumn = new cDataHistoryConfigColumn(
                    SourceTable.EventTimeColumn.Name,
                    SubTable,
                    SourceTable.EventTimeColumn.ValueType,
                    SourceTable.EventTimeColumn.Cardinal
                )
                {
                    SourceName = SourceTable.EventTimeColumn.SourceName,
                    AggregationType = eDataHistoryAggregationType.count
                };
                // Reached only when the source has an event time column; otherwise building the
                // column above throws, the catch logs it and null is returned, so no history table
                // is produced.
                SubTable.Columns.Add(eventTimeSubColumn.Name, eventTimeSubColumn);

                result.Columns.Add(eventTimeSubColumn.Name, eventTimeSubColumn);
                // Set together with the name so IsUniqueColumn treats the copied event time column
                // as unique.
                result.EventTimeColumn = eventTimeSubColumn;
                result.EventTimeColumnName = eventTimeSubColumn.Name;

                return result;
            }
            catch (Exception err)
            {
                cLogManager.LogException(err);
            }
            finally
            {
                if (mb != null) cLogManager.LogMethodEnd(mb);
            }
            return null;
        }
    }
}
