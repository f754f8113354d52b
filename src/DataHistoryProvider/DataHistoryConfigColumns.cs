/*
 * Builds the column part of the data history configuration from XML. A subtable element hands its
 * node to the static column loader, which picks a column class for each child element name. Each
 * column class checks its own attributes through a chain of constructors, and accepted columns are
 * filed both in the subtable's dictionary and in the owning table's shared Columns dictionary.
 * Every config object carries an IsValid flag that starts false, is set true only after its last
 * check passes, and is cleared again by derived constructors that fail. Problems are reported to
 * the cXmlParser with the node position rather than thrown. Computation columns hold one
 * computation object whose column names are resolved later against a finished column dictionary.
 */
namespace LORDALIX.DataHistoryProvider
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Reflection;
	using System.Xml;

	using Newtonsoft.Json;

	using LORDALIX.FASD.Base;
	using LORDALIX.Logging;
	using LORDALIX.XML;


	/// <summary>
	/// A named group of columns inside a table; its XML constructor decides validity and derives
	/// the Aggregation and HasLateDelivery summary flags from the loaded columns.
	/// </summary>
	public class cDataHistoryConfigSubTable : IConfigNodeNamed, IConfigNodeValidation
	{
		public bool          IsValid         { get; internal set; } = false;

		public string        Name            { get; set; } = null;
		public string        Description     { get; internal set; } = null;

		public bool          Aggregation     { get; private set; } = false;
		public bool          HasLateDelivery { get; private set; } = false;

		/// <summary>
		/// Kept out of JSON output because columns of this subtable are also stored in the table's
		/// Columns dictionary, so following this link would lead back here.
		/// </summary>
		[JsonIgnore]
		public readonly cDataHistoryConfigTable     ParentTable = null;

		public readonly cDataHistoryConfigQueryTemplate Template = null;

		/// <summary>
		/// Keyed by column name; in the XML constructor it stays null when the table argument or
		/// the name check fails before loading, so readers should test IsValid first.
		/// </summary>
		public readonly Dictionary<string, cDataHistoryConfigColumnBase>    Columns = null;

		/// <summary>
		/// Creates an empty, unnamed subtable attached to Table; IsValid stays false here.
		/// </summary>
		internal cDataHistoryConfigSubTable(cDataHistoryConfigTable Table)
		{
			ParentTable = Table;
			Columns = new Dictionary<string, cDataHistoryConfigColumnBase>();
		}

		internal cDataHistoryConfigSubTable(XmlElement XNode, cDataHistoryConfigTable Table, cXmlParser Parser)
		{
			try
			{
				// Without a table no column can be registered or checked against the table's key
				// columns, so the whole element is dropped.
				if (Table == null)
				{
					cLogManager.LogException(new Exception("No valid Tabel parameter used."), LogLevels.Fatal);
					return;
				}
				ParentTable = Table;
				Name = cXmlParser.GetStringFromXmlAttribute(XNode, "Name", null);
				if (string.IsNullOrEmpty(Name))
				{
					Parser.AddMessage(XNode, $"The element <{XNode.Name}> has no valid 'Name' attribute", LogLevels.Warning);
					return;
				}
				Description = cXmlParser.GetStringFromXmlAttribute(XNode, "Description", null);
				// Template loading does not affect validity here; whatever LoadFromXml returns is
				// kept.
				Template = cDataHistoryConfigQueryTemplate.LoadFromXml(XNode, Parser);

				// Returns null rather than an empty dictionary when no column was accepted, which
				// the next check treats the same as zero columns.
				Columns = cDataHistoryConfigColumnBase.LoadFromXml(XNode, this, Parser);
				if (Columns == null || Columns.Count == 0)
				{
					Parser.AddMessage(XNode, $"The element <{XNode.Name}> with Name='{Name}' has no valid columns", LogLevels.Warning);
					return;
				}
				// One late-delivery column is enough to flag the subtable, and one aggregating
				// plain column is enough to mark it as aggregated; column kinds that are not
				// cDataHistoryConfigColumn never set Aggregation.
				foreach(cDataHistoryConfigColumnBase col in Columns.Values)
				{
					HasLateDelivery |= col.LateDelivery;
					if (col is cDataHistoryConfigColumn dataCol && dataCol.AggregationType != eDataHistoryAggregationType.Unknown)
						Aggregation = true;
				}

				// Built-in tables get a GUID "id" column when the XML defines none; the same
				// object is shared with the table unless the table already has an "id" entry, in
				// which case the table keeps its earlier one.
				if (Table.IsBuildInTable && !Columns.ContainsKey("id"))
				{
					cDataHistoryConfigColumn id = new cDataHistoryConfigColumn("id", this, enumFasdValueType.GUID);
					Columns.Add("id", id);
					if (!Table.Columns.ContainsKey("id")) Table.Columns.Add("id", id);
				}


				// Reached only after all checks; an exception above leaves the subtable invalid
				// after logging.
				IsValid = true;
			}
			catch (Exception ex)
			{
				cLogManager.LogException(ex);
			}

		}

	}

	/// <summary>
	/// Shared parsing for all column kinds: type, cardinal, late delivery, writability, tag name,
	/// and the derived SQL types and names.
	/// </summary>
	public abstract class cDataHistoryConfigColumnBase : cConfigNodeNamed
	{
		public readonly enumFasdValueType ValueType   = enumFasdValueType.Unknown;
		public readonly int               Cardinal    = -1;


		/// <summary>
		/// SQL types come from cDataHistoryConfigClusters; SqlTypeBin is the second, binary-flagged
		/// lookup and, when non-empty, goes with the NameBin column name.
		/// </summary>
		public          string            SqlType     = null;
		public          string            SqlTypeBin  = null;
		/// <summary>
		/// Equal to Name unless a non-empty binary SQL type exists, in which case "_bin" is
		/// appended, so "Duration" becomes "Duration_bin".
		/// </summary>
		public			string			  NameBin	  = null;

		public string        SourceName  = null;
		public readonly bool LateDelivery = false;
		public string        SourceTable = null;
		public string        TagName     = null;
		public bool          IsWritable  { get; private set; } = false;
		[JsonIgnore]
		public readonly cDataHistoryConfigSubTable  ParentTable = null;

		/// <summary>
		/// Builds a column in code without XML, as for the generated "id" column; SourceName starts
		/// equal to Name, and both SQL types are looked up from Type and the Cardinal argument.
		/// </summary>
		internal cDataHistoryConfigColumnBase(string Name, cDataHistoryConfigSubTable SubTable, enumFasdValueType Type, int Cardinal = -1)
			: base(Name)
		{
			 ParentTable = SubTable;
			SourceName = Name;
			ValueType = Type;
			SqlType = cDataHistoryConfigClusters.GetSqlDataTypeFromHistoryType(ValueType, Cardinal);
			SqlTypeBin = cDataHistoryConfigClusters.GetSqlDataTypeFromHistoryType(ValueType, Cardinal, true);
		}

		internal cDataHistoryConfigColumnBase(XmlElement XNode, cDataHistoryConfigSubTable ParentTable, cXmlParser Parser)
			: base(XNode, Parser)
		{
			MethodBase MB = null;
			if (cLogManager.DefaultLogger.IsDebug)
			{
				MB = MethodBase.GetCurrentMethod();
				cLogManager.LogMethodBegin(MB);
			}
			try
			{
				// The base class constructor sets IsValid; from here it is forced false and only
				// set true again at the very end, so every early return leaves the column invalid.
				if (!IsValid) return; // base class detected an error

				IsValid = false;
				if (ParentTable == null)
				{
					cLogManager.LogException(new Exception("No valid ParentTable delivered."), LogLevels.Error);
					return;
				}
				this.ParentTable = ParentTable;
				NameBin = Name;
				// "Type" is mandatory & valid
				ValueType = cXmlParser.GetEnumFromAttribute<enumFasdValueType>(XNode, "Type", enumFasdValueType.Unknown);
				if (ValueType == enumFasdValueType.Unknown)
				{
					Parser.AddInvalidAttribute(XNode, Name, "Type");
					return;
				}

				// "Cardinal" is optional
				Cardinal = cXmlParser.GetIntegerFromXmlAttribute(XNode, "Cardinal", -1);

				LateDelivery = cXmlParser.GetBoolFromXmlAttribute(XNode, "LateDelivery");
				IsWritable = cXmlParser.GetBoolFromXmlAttribute(XNode, "IsWritable");
				TagName = cXmlParser.GetStringFromXmlAttribute(XNode, "TagName", null);
				// A type with no SQL mapping is fatal for this column because it could not be
				// stored.
				SqlType = cDataHistoryConfigClusters.GetSqlDataTypeFromHistoryType(ValueType, Cardinal);
				if (SqlType == null)
				{
					Parser.AddMessage(XNode, $"The type '{ValueType}' at element <{XNode.Name}> with Name='{Name}' has no valid corresponding sql type.", LogLevels.Fatal);
					return;
				}
				SqlTypeBin = cDataHistoryConfigClusters.GetSqlDataTypeFromHistoryType(ValueType, Cardinal, true);
				if(!string.IsNullOrEmpty(SqlTypeBin))
					NameBin = Name + "_bin";
				IsValid = true;
			}
			catch (Exception ex)
			{
				cLogManager.LogException(ex);
			}
			finally
			{
				if (MB != null) cLogManager.LogMethodEnd(MB);
			}
		}

		/// <summary>
		/// A column of the details table Table, named as this column.
		/// </summary>
		public cF4SDHealthCardRawData.cHealthCardDetailsTableColumn Clone(cF4SDHealthCardRawData.cHealthCardDetailsTable Table)
		{
			return new cF4SDHealthCardRawData.cHealthCardDetailsTableColumn(Table, Name);
		}

		/// <summary>
		/// Reads all column elements of a subtable node and returns them by name, or null when none
		/// was accepted. For normal tables the columns sit in a "Table-Columns" child; built-in
		/// tables list them directly under the subtable element. Acceptance also updates the owning
		/// table's Columns, so calling this for several subtables of one table makes them share
		/// that dictionary.
		/// </summary>
		internal static Dictionary<string, cDataHistoryConfigColumnBase> LoadFromXml(XmlElement XNode, cDataHistoryConfigSubTable ParentTable, cXmlParser Parser)
		{
			MethodBase MB = null;
			if (cLogManager.DefaultLogger.IsDebug)
			{
				MB = MethodBase.GetCurrentMethod();
				cLogManager.LogMethodBegin(MB);
			}
			try
			{
				XmlElement ColumnsList = XNode;
				// SelectSingleNode takes only the first "Table-Columns" child. A missing one ends
				// here before the parser has entered any element, which is why the matching
				// LeaveElement sits only in the inner finally.
				if (!ParentTable.ParentTable.IsBuildInTable)
				{
					XmlNode xColList = XNode.SelectSingleNode("Table-Columns");
					if (!(xColList is XmlElement columnsNode))
					{
						Parser.AddMessage(XNode, $"Illegal XML node 'Table-Columns' within element <{XNode.Name}> in table '{ParentTable.Name}' found.", LogLevels.Warning);
						return null;
					}
					else
					{
						ColumnsList = columnsNode;
						Parser.EnterElement("Table-Columns");
					}
				}
				Dictionary<string, cDataHistoryConfigColumnBase> TableColumns = new Dictionary<string, cDataHistoryConfigColumnBase>();
				try
				{
					XmlNodeList nodes = ColumnsList.ChildNodes;
					// Only element children count later, so a node holding just text or comments
					// passes this check and then yields no columns.
					if (nodes == null || nodes.Count == 0)
					{
						Parser.AddMessage(ColumnsList, $"No valid elements found within element <{ColumnsList.Name}> in table '{ParentTable.Name}'.", LogLevels.Warning);
						return null;
					}
					// Grouping by element name changes the processing order. Children Table-Column
					// A, Table-Column-NxtScore B and Table-Column C are handled as A, C, B, so the
					// dictionary order and the parser's Enter/Leave position follow the groups
					// rather than document order.
					IEnumerable<IGrouping<string, XmlNode>> ColumnNodeGroups =
						nodes.Cast<XmlNode>()
								.Where(node => node is XmlElement)
								.GroupBy(node => node.Name);

					foreach (IGrouping<string, XmlNode> ColumnNodeGroup in ColumnNodeGroups)
					{
						// Entered once per group so that messages for the group's elements refer
						// to that element name; SelectElementNext then advances within the group.
						Parser.EnterElement(ColumnNodeGroup.Key);
						foreach (XmlElement node in ColumnNodeGroup)
						{
							cDataHistoryConfigColumnBase Column = null;
							switch (ColumnNodeGroup.Key)
							{
								case "Table-Column":
								case "InformationClass-Column":
									{
										Column = new cDataHistoryConfigColumn(node, ParentTable, Parser);
										break;
									}
								case "Table-Column-NxtCompute":
									{
										Column = new cDataHistoryConfigColumnNxtCompute(node, ParentTable, Parser);
										break;
									}
								case "Table-Column-NxtCategory":
									{
										Column = new cDataHistoryConfigColumnNxtCategory(node, ParentTable, Parser);
										break;
									}
								case "Table-Column-NxtScore":
									{
										Column = new cDataHistoryConfigColumnNxtScore(node, ParentTable, Parser);
										break;
									}
								case "Table-Column-NxtAction":
									{
										Column = new cDataHistoryConfigColumnNxtAction(node, ParentTable, Parser);
										break;
									}
								case "Table-Column-NxtCampaign":
									{
										Column = new cDataHistoryConfigColumnNxtCampaign(node, ParentTable, Parser);
										break;
									}
								case "Table-Column-Computation":
									{
										Column = new cDataHistoryConfigColumnComputation(node, ParentTable, Parser);
										break;
									}
								// Unknown element names are skipped entirely: this continue moves
								// to the next node of the group without calling SelectElementNext
								// or reporting anything.
								default:
									{
										continue;
									}
							}

							cDataHistoryConfigTable CfgTable = ParentTable.ParentTable;
							// Invalid columns are reported and dropped; the message names the
							// column only when the constructor got far enough to return an object.
							if (Column == null || !Column.IsValid)
							{
								string ExtraText = string.Empty;
								if (Column != null)
									ExtraText = $" with Name='{Column.Name}'";
								Parser.AddMessage(node, $"The <{node.Name}> element{ExtraText} is not valid.", LogLevels.Error);
							}
							else if (TableColumns.ContainsKey(Column.Name))
							{
								Parser.AddMessage(node, $"There's already an <{node.Name}> element with Name='{Column.Name}'", LogLevels.Warning);
							}
							else if (CfgTable.KeyColumnNames.Contains(Column.Name) || !CfgTable.Columns.ContainsKey(Column.Name))
							{
								TableColumns.Add(Column.Name, Column);
								if(!CfgTable.Columns.ContainsKey(Column.Name))
									CfgTable.Columns.Add(Column.Name, Column);
							}
							else
							{
								Parser.AddMessage(node, $"There's already an <{node.Name}> element with Name='{Column.Name}'", LogLevels.Warning);
							}
							Parser.SelectElementNext();
						}
						Parser.LeaveElement(ColumnNodeGroup.Key);
					}
				}
				catch (Exception ex)
				{
					cLogManager.LogException(ex);
				}
				finally
				{
					// Matches the EnterElement above and runs even after an exception, so the
					// parser position stays balanced.
					if (!ParentTable.ParentTable.IsBuildInTable)
						Parser.LeaveElement("Table-Columns");
				}
				// An empty dictionary is turned into null, which callers treat as having no valid
				// columns.
				if (TableColumns.Count > 0)
					return TableColumns;
			}
			catch (Exception ex)
			{
				cLogManager.LogException(ex);
			}
			finally
			{
				if (MB != null) cLogManager.LogMethodEnd(MB);
			}
			return null;
		}
	}


	/// <summary>
	/// A plain data column with source mapping, optional JSON extraction and optional aggregation.
	/// </summary>
	public class cDataHistoryConfigColumn : cDataHistoryConfigColumnBase
	{
		public eDataHistoryQueryType      SourceType = eDataHistoryQueryType.Query;
		public string                     SourceJsonField = null;
		public int                        SourceJsonColumn = -1;
		public eDataHistoryAggregationType AggregationType = eDataHistoryAggregationType.Unknown;

		public readonly bool                       FillEmptyEntries = false;

		/// <summary>
		/// Code-built column, as for the generated "id" column; source and aggregation settings
		/// keep their defaults.
		/// </summary>
		internal cDataHistoryConfigColumn(string Name, cDataHistoryConfigSubTable SubTable, enumFasdValueType Type, int Cardinal = -1)
			: base(Name, SubTable, Type, Cardinal)
		{

		}

		internal cDataHistoryConfigColumn(XmlElement XNode, cDataHistoryConfigSubTable ParentTable, cXmlParser Parser)
			: base (XNode, ParentTable, Parser)
		{
			MethodBase MB = null;
			if (cLogManager.DefaultLogger.IsDebug)
			{
				MB = MethodBase.GetCurrentMethod();
				cLogManager.LogMethodBegin(MB);
			}

			try
			{
				// The base class already set IsValid to true on success. An exception or a failed
				// aggregated SQL type below clears it again.
				if (!IsValid) return; // base class detected an error
				// SourceName falls back to the column name, so a column reads a same-named source
				// field unless the attribute says otherwise.
				SourceName = cXmlParser.GetStringFromXmlAttribute(XNode, "SourceName", Name);
				SourceTable = cXmlParser.GetStringFromXmlAttribute(XNode, "SourceTable", null);
				SourceType = cXmlParser.GetEnumFromAttribute<eDataHistoryQueryType>(XNode, "SourceType", eDataHistoryQueryType.Query);

				SourceJsonField = cXmlParser.GetStringFromXmlAttribute(XNode, "SourceJsonField", null);
				// Yields -1 when the attribute is missing.
				SourceJsonColumn = cXmlParser.GetIntegerFromXmlAttribute(XNode, "SourceJsonColumn", -1);

				// "Aggregation" is optional & we cannot throw an error, if its missing or invalid
				AggregationType = cXmlParser.GetEnumFromAttribute<eDataHistoryAggregationType>(XNode, "Aggregation", eDataHistoryAggregationType.Unknown);

				FillEmptyEntries = cXmlParser.GetBoolFromXmlAttribute(XNode, "FillEmptyEntries");

				// With an aggregation, the SQL types are looked up again from the type returned by
				// ResultingAggregationType and replace the ones the base constructor derived from
				// ValueType.
				if (AggregationType != eDataHistoryAggregationType.Unknown)
				{
					enumFasdValueType AggrType = cDataHistoryConfigClusters.ResultingAggregationType(ValueType, AggregationType);
					SqlType = cDataHistoryConfigClusters.GetSqlDataTypeFromHistoryType(AggrType, Cardinal);
					if (SqlType == null)
					{
						Parser.AddMessage(XNode, $"The type '{ValueType}' at element <{XNode.Name}> with Name='{Name}' has no valid corresponding sql type.", LogLevels.Fatal);
						IsValid = false;
						return;
					}
					SqlTypeBin = cDataHistoryConfigClusters.GetSqlDataTypeFromHistoryType(AggrType, Cardinal, true);
					if (!string.IsNullOrEmpty(SqlTypeBin))
						NameBin = Name + "_bin";
				}

			}
			catch (Exception ex)
			{
				IsValid = false;
				cLogManager.LogException(ex);
			}
			finally
			{
				if (MB != null) cLogManager.LogMethodEnd(MB);
			}
		}
	}

	/// <summary>
	/// Adds no members of its own; the separate class only marks that the column came from a
	/// "Table-Column-NxtCompute" element.
	/// </summary>
	public class cDataHistoryConfigColumnNxtCompute : cDataHistoryConfigColumn
	{
		internal cDataHistoryConfigColumnNxtCompute(XmlElement XNode, cDataHistoryConfigSubTable ParentTable, cXmlParser Parser)
			: base(XNode, ParentTable, Parser)
		{
		}
	}

	/// <summary>
	/// Adds no members of its own; the separate class only marks that the column came from a
	/// "Table-Column-NxtCategory" element.
	/// </summary>
	public class cDataHistoryConfigColumnNxtCategory : cDataHistoryConfigColumn
	{
		internal cDataHistoryConfigColumnNxtCategory(XmlElement XNode, cDataHistoryConfigSubTable ParentTable, cXmlParser Parser)
			: base(XNode, ParentTable, Parser)
		{
		}
	}

	/// <summary>
	/// Column bound to a score: ScoreName and ValueName are required, while the two IDs and the
	/// Payload flag are optional.
	/// </summary>
	public class cDataHistoryConfigColumnNxtScore : cDataHistoryConfigColumnBase
	{
		public readonly string ScoreName    = null;
		public readonly string ValueName    = null;
		public readonly Guid   ScoreID      = Guid.Empty;
		public readonly Guid   ValueID      = Guid.Empty;
		public readonly bool   IsPayload    = false;

		internal cDataHistoryConfigColumnNxtScore(XmlElement XNode, cDataHistoryConfigSubTable ParentTable, cXmlParser Parser)
			: base(XNode, ParentTable, Parser)
		{
			MethodBase MB = null;
			if (cLogManager.DefaultLogger.IsDebug)
			{
				MB = MethodBase.GetCurrentMethod();
				cLogManager.LogMethodBegin(MB);
			}
			try
			{
				// Returns with IsValid already false when the base checks failed; otherwise
				// IsValid is reset, so each missing name below leaves the column invalid.
				if (!IsValid) return;
				IsValid = false;
				ScoreName = cXmlParser.GetStringFromXmlAttribute(XNode, "ScoreName", null);
				if (string.IsNullOrEmpty(ScoreName))
				{
					Parser.AddInvalidAttribute(XNode, Name, "ScoreName");
					return;
				}
				ValueName = cXmlParser.GetStringFromXmlAttribute(XNode, "ValueName", null);
				if (string.IsNullOrEmpty(ValueName))
				{
					Parser.AddInvalidAttribute(XNode, Name, "ValueName");
					return;
				}
				// Read only after both names have passed, so a column rejected for a missing name
				// keeps these at their initial values.
				ScoreID = cXmlParser.GetGuidFromXmlAttribute(XNode, "ScoreID");
				ValueID = cXmlParser.GetGuidFromXmlAttribute(XNode, "ValueID");
				IsPayload = cXmlParser.GetBoolFromXmlAttribute(XNode, "Payload");
				IsValid = true;
			}
			catch (Exception ex)
			{
				IsValid = false;
				cLogManager.LogException(ex);
			}
			finally
			{
				if (MB != null) cLogManager.LogMethodEnd(MB);
			}
		}
	}

	/// <summary>
	/// Column bound to an action value, requiring ActionName and ValueName; the IDs are read only
	/// after both names pass.
	/// </summary>
	public class cDataHistoryConfigColumnNxtAction : cDataHistoryConfigColumnBase
	{
		public readonly string ActionName   = null;
		public readonly string ValueName    = null;
		public readonly Guid   ActionID     = Guid.Empty;
		public readonly Guid   ValueID      = Guid.Empty;

		internal cDataHistoryConfigColumnNxtAction(XmlElement XNode, cDataHistoryConfigSubTable ParentTable, cXmlParser Parser)
			: base(XNode, ParentTable, Parser)
		{
			MethodBase MB = null;
			if (cLogManager.DefaultLogger.IsDebug)
			{
				MB = MethodBase.GetCurrentMethod();
				cLogManager.LogMethodBegin(MB);
			}
			try
			{
				if (!IsValid)
					return;
				IsValid = false;
				ActionName = cXmlParser.GetStringFromXmlAttribute(XNode, "ActionName", null);
				if (string.IsNullOrEmpty(ActionName))
				{
					Parser.AddInvalidAttribute(XNode, Name, "ActionName");
					return;
				}
				ValueName = cXmlParser.GetStringFromXmlAttribute(XNode, "ValueName", null);
				if (string.IsNullOrEmpty(ValueName))
				{
					Parser.AddInvalidAttribute(XNode, Name, "ValueName");
					return;
				}
				ActionID = cXmlParser.GetGuidFromXmlAttribute(XNode, "ActionID");
				ValueID = cXmlParser.GetGuidFromXmlAttribute(XNode, "ValueID");
				IsValid = true;
			}
			catch (Exception ex)
			{
				IsValid = false;
				cLogManager.LogException(ex);
			}
			finally
			{
				if (MB != null) cLogManager.LogMethodEnd(MB);
			}

		}
	}

	/// <summary>
	/// Column bound to a campaign value; unlike the score and action columns, its ValueID is an
	/// integer.
	/// </summary>
	public class cDataHistoryConfigColumnNxtCampaign : cDataHistoryConfigColumnBase
	{
		public readonly string CampaignName  = null;
		public readonly string ValueName     = null;
		public readonly Guid   CampaignID    = Guid.Empty;
		public readonly int    ValueID       = -1;
		public readonly bool   AsText        = false;

		internal cDataHistoryConfigColumnNxtCampaign(XmlElement XNode, cDataHistoryConfigSubTable ParentTable, cXmlParser Parser)
			: base(XNode, ParentTable, Parser)
		{
			MethodBase MB = null;
			if (cLogManager.DefaultLogger.IsDebug)
			{
				MB = MethodBase.GetCurrentMethod();
				cLogManager.LogMethodBegin(MB);
			}
			try
			{
				if (!IsValid)
					return;
				IsValid = false;
				CampaignName = cXmlParser.GetStringFromXmlAttribute(XNode, "CampaignName", null);
				if (string.IsNullOrEmpty(CampaignName))
				{
					Parser.AddInvalidAttribute(XNode, Name, "CampaignName");
					return;
				}
				ValueName = cXmlParser.GetStringFromXmlAttribute(XNode, "ValueName", null);
				if (string.IsNullOrEmpty(ValueName))
				{
					Parser.AddInvalidAttribute(XNode, Name, "ValueName");
					return;
				}
				CampaignID = cXmlParser.GetGuidFromXmlAttribute(XNode, "CampaignID");
				// A missing attribute yields 0 here, not the -1 the field is initialised with,
				// because this read replaces the initial value whenever both names are present.
				ValueID = cXmlParser.GetIntegerFromXmlAttribute(XNode, "ValueID", 0);
				AsText = cXmlParser.GetBoolFromXmlAttribute(XNode, "AsText");
				IsValid = true;
			}
			catch (Exception ex)
			{
				IsValid = false;
				cLogManager.LogException(ex);
			}
			finally
			{
				if (MB != null) cLogManager.LogMethodEnd(MB);
			}
		}
	}

	/// <summary>
	/// Column whose value comes from exactly one computation child element rather than from a
	/// source field.
	/// </summary>
	public class cDataHistoryConfigColumnComputation : cDataHistoryConfigColumnBase
	{
		public cDataHistoryConfigComputationBase    Computation { get; set; } = null;

		internal cDataHistoryConfigColumnComputation(XmlElement XNode, cDataHistoryConfigSubTable ParentTable, cXmlParser Parser)
			: base(XNode, ParentTable, Parser)
		{
			MethodBase MB = null;
			if (cLogManager.DefaultLogger.IsDebug)
			{
				MB = MethodBase.GetCurrentMethod();
				cLogManager.LogMethodBegin(MB);
			}
			try
			{
				if (!IsValid)
					return;
				IsValid = false;
				// "*" selects child elements only. Names other than the two computation kinds are
				// ignored, as are computations that fail their own checks.
				XmlNodeList nodes = XNode.SelectNodes("*");
				foreach(XmlNode node in nodes)
				{
					if (!(node is XmlElement element))
						continue;
					cDataHistoryConfigComputationBase Comp = null;

					switch(node.Name)
					{
						case "Computation-LinearTransform":
							{
								// Entering the element first matters because the computation
								// constructor stores the parser's current line and column for
								// later messages in Resolve.
								Parser.EnterElement("Computation-LinearTransform");
								Comp = new cDataHistoryConfigComputationLinearTransform(element, Parser);
								Parser.LeaveElement("Computation-LinearTransform");
								break;
							}
						case "Computation-RegEx":
							{
								Parser.EnterElement("Computation-RegEx");
								Comp = new cDataHistoryConfigComputationRegEx(element, Parser);
								Parser.LeaveElement("Computation-RegEx");
								break;
							}
					}
					if (Comp == null || !Comp.IsValid)
						continue;
					// A second valid computation makes the column invalid; the first one stays
					// assigned to Computation.
					if(Computation != null)
					{
						Parser.AddMessage(XNode, $"The <{XNode.Name}> element with Name='{Name}' has more than one valid computation sub-node.", LogLevels.Error);
						return;
					}
					Computation = Comp;
				}
				// Covers both the case of no computation child and the case of only invalid ones.
				if(Computation == null)
				{
					Parser.AddMessage(XNode, $"The <{XNode.Name}> element with Name='{Name}' has no valid computation sub-node.", LogLevels.Error);
					return;
				}

				IsValid = true;
			}
			catch (Exception ex)
			{
				IsValid = false;
				cLogManager.LogException(ex);
			}
			finally
			{
				if (MB != null) cLogManager.LogMethodEnd(MB);
			}
		}
	}

	/// <summary>
	/// Common part of all computations: the names of the columns they read and, after Resolve, the
	/// column objects for those names.
	/// </summary>
	public abstract class cDataHistoryConfigComputationBase : IConfigNodeValidation
	{
		[JsonIgnore]
		private readonly string         NodeName;
		public bool                     IsValid         { get; internal set; } = false;
		public List<string>             ColumnNames     { get; internal set; } = new List<string>();

		[JsonIgnore]
		public List<cDataHistoryConfigColumnBase>    Columns = new List<cDataHistoryConfigColumnBase>();

		/// <summary>
		/// Position of the element, taken at construction, so Resolve can report errors after the
		/// parser has moved on.
		/// </summary>
		[JsonIgnore]
		private readonly int XLine = 0;
		[JsonIgnore]
		private readonly int XCol  = 0;

		internal cDataHistoryConfigComputationBase(XmlElement XNode, cXmlParser Parser)
		{
			XLine = Parser.currentNode.Line;
			XCol = Parser.currentNode.Column;
			NodeName = XNode.Name;
		}

		/// <summary>
		/// Looks up each entry of ColumnNames in TableColumns and appends each found column to
		/// Columns in the same order. Every unresolved name is reported, not just the first, and
		/// the result is false if any name failed or an exception occurred. Columns is not cleared,
		/// so a second call appends the columns again.
		/// </summary>
		internal bool Resolve(Dictionary<string, cDataHistoryConfigColumnBase> TableColumns, cXmlParser Parser)
		{
			try
			{
				bool Result = true;
				foreach(string ColName in ColumnNames)
				{
					if(!TableColumns.TryGetValue(ColName, out cDataHistoryConfigColumnBase Column))
					{
						Parser.AddMessage(XLine, XCol, $"The column name '{ColName}' of the element '<{NodeName}>' could not be resolved.", LogLevels.Error);
						Result = false;
						continue;
					}
					Columns.Add(Column);
				}
				return Result;
			}
			catch(Exception ex)
			{
				cLogManager.LogException(ex);
			}
			return false;
		}

		/// <summary>
		/// Each computation kind turns the values of its resolved columns into one result.
		/// </summary>
		public abstract object Compute(object[] Values);

		/// <summary>
		/// Converts an int, a double or a numeric string to double; any other type, including null,
		/// long, float or decimal, returns Default. Strings are parsed with en-US rules and
		/// NumberStyles.Any, so "1,234.5" gives 1234.5, and text that fails to parse gives Default.
		/// </summary>
		public static double? GetDouble(object o, double? Default)
		{
			double? Result = Default;
			try
			{
				if (o is int i)
					Result = Convert.ToDouble(i);
				else if (o is double d)
					Result = d;
				else if(o is string s)
				{
					if (Double.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.GetCultureInfo("en-US").NumberFormat, out double outD))
						Result = outD;
					else
						Result = Default;
				}

			}
			catch 
			{ }
			return Result;
		}
	}
}
