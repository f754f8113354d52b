/*
 * Reads the health card configuration XML into objects: per-state detail columns with an optional
 * filter, chart settings, and a family of state types. Each constructor pulls attributes from one
 * XmlElement through the static cXmlParser helpers, reports bad or missing attributes to the
 * Parser instance, and sets IsValid to true only as its last step. Any exception is logged and
 * swallowed, which leaves IsValid false. Derived state constructors run after the base one, return
 * at once if the base left IsValid false, and otherwise reset it to false until their own checks
 * pass. Child element lists are walked between Parser.EnterElement and LeaveElement, with
 * SelectElementNext called per child to keep the parser's position in step with the loop.
 */
using LORDALIX.Logging;
using LORDALIX.MultiLanguage;
using LORDALIX.XML;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Reflection;

namespace LORDALIX.FASD.Base
{
	#region State Details
	/// <summary>
	/// A list of valid detail columns plus an optional filter. The XML constructor sets IsValid to
	/// true only when at least one column survives parsing.
	/// </summary>
	public abstract class cHealthCardDetailsBase : List<cHealthCardDetailsColumn>, IConfigNodeValidation
	{
		public cHealthCardStateBase ParentState { get; private set; }

		public cHealthCardDetailsFilter Filter { get; set; }
		public bool IsValid { get; set; } = false;
		
		/// <summary>
		/// Builds an empty details object in code: ParentState is set, the list is empty, Filter is
		/// null and IsValid stays false.
		/// </summary>
		internal cHealthCardDetailsBase(cHealthCardStateBase parentState)
		{
			ParentState = parentState;
		}
		/// <summary>
		/// A null XNode returns before anything is assigned, so ParentState stays null as well as
		/// IsValid false.
		/// </summary>
		public cHealthCardDetailsBase(XmlElement XNode, cXmlParser Parser, cHealthCardStateBase ParentState)
		{
			IsValid = false;
			if (XNode == null) return;
			MethodBase oCurrentMethod = null;
			// Method begin/end logging runs only in debug; otherwise oCurrentMethod stays null and
			// the finally block skips LogMethodEnd.
			if (cLogManager.DefaultLogger.IsDebug) { oCurrentMethod = MethodInfo.GetCurrentMethod(); cLogManager.LogMethodBegin(oCurrentMethod); }

			try
			{
				this.ParentState = ParentState;

				XmlNode xNFilter = XNode.SelectSingleNode("State-Details-Filter");
				// Filter stays null when there is no State-Details-Filter child. A filter whose
				// own parse failed is still assigned, carrying IsValid false.
				if (xNFilter != null && xNFilter as XmlElement != null) Filter = new cHealthCardDetailsFilter(xNFilter as XmlElement, Parser);
				

				XmlNodeList cols = XNode.SelectNodes("State-Details-Column");
				if (cols != null && cols.Count > 0)
				{
					// The parser is entered once for the whole column list and left in the finally
					// block, so the Enter/Leave pair stays balanced even if a column throws.
					Parser.EnterElement("State-Details-Column");
					try
					{
						foreach (XmlNode xCol in cols)
						{
							if (!(xCol is XmlElement colNotify)) continue;
							cHealthCardDetailsColumn col = new cHealthCardDetailsColumn(colNotify, Parser);
							// Invalid columns are dropped here without a message of their own; the
							// column constructor has already reported its problem to the Parser.
							if (col != null && col.IsValid) this.Add(col);
							Parser.SelectElementNext();
						}
						// Example: three column elements, one lacking ValueColumn, give two
						// entries and IsValid true. With zero valid columns, or an exception
						// before this line, IsValid stays false and derived constructors stop
						// early.
						if (this.Count > 0) IsValid = true;
					}
					catch (Exception oEx) { cLogManager.LogException(oEx); }
					finally { Parser.LeaveElement("State-Details-Column"); }
				}
			}
			catch (Exception oEx) { cLogManager.LogException(oEx); }
			finally
			{
				if (oCurrentMethod != null) cLogManager.LogMethodEnd(oCurrentMethod);
			}
		}
	}
	/// <summary>
	/// Details that also carry an optional table name taken from the ValueTable attribute.
	/// </summary>
	public class cHealthCardDetails : cHealthCardDetailsBase
	{
		public string Table { get; set; } = null;
		public cHealthCardDetails(XmlElement XNode, cXmlParser Parser, cHealthCardStateBase ParentState) : base(XNode, Parser, ParentState)
		{
			MethodBase oCurrentMethod = null;
			if (cLogManager.DefaultLogger.IsDebug) { oCurrentMethod = MethodInfo.GetCurrentMethod(); cLogManager.LogMethodBegin(oCurrentMethod); }
			try
			{
				// When the base found no valid column, Table stays null.
				if (!IsValid) return;
				Table = cXmlParser.GetStringFromXmlAttribute(XNode, "ValueTable", null);
				if (string.IsNullOrEmpty(Table)) IsValid = true;
			}
			catch (Exception oEx) { cLogManager.LogException(oEx); }
			finally
			{
				if (oCurrentMethod != null) cLogManager.LogMethodEnd(oCurrentMethod);
			}
		}
	}
	/// <summary>
	/// Filter definition: one column name plus the inner texts of its Value children. It is valid
	/// whenever parsing does not throw, even with no FilterColumn and no values.
	/// </summary>
	public class cHealthCardDetailsFilter : IConfigNodeValidation
	{
		private const string nodeName = "State-Details-Filter";
		public bool IsValid { get; set; } = false;

		public string FilterColumn { get; set; }
		public List<string> FilterValues { get; set;  } = new List<string>();

		public cHealthCardDetailsFilter(XmlElement XNode, cXmlParser Parser)
		{
			IsValid = false;
			try
			{
				// Unlike the columns, the filter enters its own element here, and the finally
				// block leaves it.
				Parser.EnterElement(nodeName);
				FilterColumn = cXmlParser.GetStringFromXmlAttribute(XNode, "FilterColumn", null);
				XmlNodeList xValueList = XNode.SelectNodes("Value");
				if (xValueList != null && xValueList.Count > 0)
				{
					Parser.EnterElement("Value");
					foreach (XmlNode xValue in xValueList)
					{
						// Values are appended in document order, and duplicates are kept. Null is
						// passed as the fallback for each inner text, so an entry can be null.
						FilterValues.Add(cXmlParser.GetInnerTextFromXmlElement(xValue, null));
						Parser.SelectElementNext();
					}
					Parser.LeaveElement("Value");
				}
				IsValid = true;
			}
			catch (Exception oEx) { cLogManager.LogException(oEx); }
			finally { Parser.LeaveElement(nodeName); }			
		}
	}

	/// <summary>
	/// Details read from an external source, with its format and separator characters. Url is not
	/// read from the XML here and can only be set through the property.
	/// </summary>
	public class cHealthCardDetailsValued : cHealthCardDetailsBase
	{
		public string Url { get; set; }
		public enum ValuedFormat { csv, json }
		public ValuedFormat Format { get; set; } = ValuedFormat.csv;

		/// <summary>
		/// Only the first character of the attribute is used: RowSeparator=";|" gives ';'. An empty
		/// or missing attribute keeps ','.
		/// </summary>
		public char RowSeparator { get; set; } = ',';

		/// <summary>
		/// Null means the ColSeparator or StringDecorator attribute was missing or empty.
		/// </summary>
		public char? ColSeparator { get; set; } = null;
		public char? StringDecorator { get; set; } = null;

		/// <summary>
		/// Builds the object in code with the defaults csv and ',' and with IsValid false.
		/// </summary>
		internal cHealthCardDetailsValued(cHealthCardStateBase parentState) : base(parentState) { }
		
		public cHealthCardDetailsValued(XmlElement XNode, cXmlParser Parser, cHealthCardStateBase ParentState) : base(XNode, Parser, ParentState)
		{
			MethodBase oCurrentMethod = null;
			if (cLogManager.DefaultLogger.IsDebug) { oCurrentMethod = MethodInfo.GetCurrentMethod(); cLogManager.LogMethodBegin(oCurrentMethod); }
			try
			{
				if (!IsValid) return; //because base call
				// Reset after a valid base so that an exception while reading the attributes below
				// leaves the object invalid.
				IsValid = false;
				Format = cXmlParser.GetEnumFromAttribute<ValuedFormat>(XNode, "Format", ValuedFormat.csv);
				string sSeparatorTmp = cXmlParser.GetStringFromXmlAttribute(XNode, "RowSeparator", null);
				if (!string.IsNullOrEmpty(sSeparatorTmp))
					RowSeparator = sSeparatorTmp[0];

				sSeparatorTmp = cXmlParser.GetStringFromXmlAttribute(XNode, "ColSeparator", null);
				if (!string.IsNullOrEmpty(sSeparatorTmp))
					ColSeparator = sSeparatorTmp[0];

				sSeparatorTmp = cXmlParser.GetStringFromXmlAttribute(XNode, "StringDecorator", null);
				if (!string.IsNullOrEmpty(sSeparatorTmp))
					StringDecorator = sSeparatorTmp[0];
				IsValid = true;
			}
			catch (Exception oEx) { cLogManager.LogException(oEx); }
			finally
			{
				if (oCurrentMethod != null) cLogManager.LogMethodEnd(oCurrentMethod);
			}
		}
	}

	/// <summary>
	/// One detail column. It needs an English name and a ValueColumn; Display defaults to raw.
	/// </summary>
	public class cHealthCardDetailsColumn : IConfigNodeValidation
	{
		public bool IsValid { get; set; } = false;

		/// <summary>
		/// Keyed by language code. The EN entry is the mandatory one and also fills Name.
		/// </summary>
		public cMultiLanguageDictionary Names { get; set; } = new cMultiLanguageDictionary();
		public cMultiLanguageDictionary Descriptions { get; set; } = new cMultiLanguageDictionary();

		public string Name { get; set; }

		/// <summary>
		/// Method for displaying the value of <see cref="Column"/>
		/// </summary>
		public RawValueType DisplayType { get; set; }

		/// <summary>
		/// The name of the value column
		/// </summary>
		public string Column { get; set; }
		/// <summary>
		/// Code-built column: empty dictionaries and IsValid false.
		/// </summary>
		internal cHealthCardDetailsColumn()
		{
		}

		public cHealthCardDetailsColumn(XmlElement XNode, cXmlParser Parser)
		{
			IsValid = false;
			if (XNode == null) return;

			try
			{
				Names.LoadFromXmlAttributeList(XNode, "Name");
				if (Names.ContainsKey("EN")) Name = Names["EN"];
				// Without an EN name, the element is reported as having an invalid name and
				// parsing stops. Descriptions, Column and DisplayType are then left unread.
				if (Name == null)
				{
					Parser.AddInvalidName(XNode, LogLevels.Error);
					return;
				}
				Descriptions.LoadFromXmlAttributeList(XNode, "Description");

				Column = cXmlParser.GetStringFromXmlAttribute(XNode, "ValueColumn", null);
				// ValueColumn is mandatory; missing or empty is reported at Error level.
				if (string.IsNullOrEmpty(Column))
				{
					Parser.AddInvalidAttribute(XNode, null, "ValueColumn", LogLevels.Error);
					return;
				}
				DisplayType = cXmlParser.GetEnumFromAttribute<RawValueType>(XNode, "Display", RawValueType.raw);
				IsValid = true;
			}
			catch (Exception oEx) { cLogManager.LogException(oEx); }
		}
	}
	#endregion
	#region State charting
	/// <summary>
	/// Chart data source for details. All four attributes are required and checked in order; only
	/// the first missing one is reported. Example: with ValueTable and TimeColumn both absent, only
	/// ValueTable is reported.
	/// </summary>
	public class cHealthCardChartDetails : IConfigNodeValidation
	{
		public string ValueTable { get; set; }

		public string TimeColumn { get; set; }
		/// <summary>
		/// If not null or empty, the graph will display a "rectangular" line instead of a vertical one.
		/// </summary>
		public string DurationColumn { get; set; }
		public string ValueColumn { get; set; }
        public bool IsValid { get; set; } = false;

		public cHealthCardChartDetails(XmlElement XNode, cXmlParser Parser)
		{
			try
			{
				ValueTable = cXmlParser.GetStringFromXmlAttribute(XNode, "ValueTable", null);
				if (string.IsNullOrEmpty(ValueTable))
				{
					Parser.AddInvalidAttribute(XNode, null, "ValueTable", LogLevels.Error);
					return;
				}
				ValueColumn = cXmlParser.GetStringFromXmlAttribute(XNode, "ValueColumn", null);
				if (string.IsNullOrEmpty(ValueColumn))
				{
					Parser.AddInvalidAttribute(XNode, null, "ValueColumn", LogLevels.Error);
					return;
				}
				TimeColumn = cXmlParser.GetStringFromXmlAttribute(XNode, "TimeColumn", null);
				if (string.IsNullOrEmpty(TimeColumn))
				{
					Parser.AddInvalidAttribute(XNode, null, "TimeColumn", LogLevels.Error);
					return;
				}
				DurationColumn = cXmlParser.GetStringFromXmlAttribute(XNode, "DurationColumn", null);
				if (string.IsNullOrEmpty(DurationColumn))
				{
					Parser.AddInvalidAttribute(XNode, null, "DurationColumn", LogLevels.Error);
					return;
				}
				IsValid = true;
			}
			catch (Exception oEx) { cLogManager.LogException(oEx); }
		}
	}
	/// <summary>
	/// Chart settings. ValueTable, ValueColumn and TimeColumn are required, and DurationColumn may
	/// be absent. The scale and range fall back to 25, 25, 100 and 0.
	/// </summary>
	public class cHealthCardChart : IConfigNodeValidation
	{
		public string ValueTable { get; set; }
		
		public string ValueColumn { get; set; }

		public string TimeColumn { get; set; }
		/// <summary>
		/// If not null or empty, the graph will display a "rectangular" line instead of a vertical one.
		/// </summary>
		public string DurationColumn { get; set; }
		public int StepLengthScale { get; set; }
		public int StepLengthLine { get; set; }
		public int MaxValue { get; set; }
		public int MinValue { get; set; }	
        public bool IsValid { get; set; } = false;

		public cHealthCardChart(XmlElement XNode, cXmlParser Parser)
		{
			try
			{
				ValueTable = cXmlParser.GetStringFromXmlAttribute(XNode, "ValueTable", null);
				if (string.IsNullOrEmpty(ValueTable))
				{
					Parser.AddInvalidAttribute(XNode, null, "ValueTable", LogLevels.Error);
					return;
				}
				ValueColumn = cXmlParser.GetStringFromXmlAttribute(XNode, "ValueColumn", null);
				if (string.IsNullOrEmpty(ValueColumn))
				{
					Parser.AddInvalidAttribute(XNode, null, "ValueColumn", LogLevels.Error);
					return;
				}
				TimeColumn = cXmlParser.GetStringFromXmlAttribute(XNode, "TimeColumn", null);
				if (string.IsNullOrEmpty(TimeColumn))
				{
					Parser.AddInvalidAttribute(XNode, null, "TimeColumn", LogLevels.Error);
					return;
				}
				// A missing DurationColumn leaves null here and raises no message, unlike the
				// three columns above.
				DurationColumn = cXmlParser.GetStringFromXmlAttribute(XNode, "DurationColumn", null);
				StepLengthScale = cXmlParser.GetIntegerFromXmlAttribute(XNode, "StepLengthScale", 25);
				StepLengthLine = cXmlParser.GetIntegerFromXmlAttribute(XNode, "StepLengthLine", 25);
				MaxValue = cXmlParser.GetIntegerFromXmlAttribute(XNode, "MaxValue", 100);
				MinValue = cXmlParser.GetIntegerFromXmlAttribute(XNode, "MinValue", 0);
				IsValid = true;
			}
			catch (Exception oEx) { cLogManager.LogException(oEx); }
		}
	}
	#endregion
	#region Health Card states
	/// <summary>
	/// Threshold state with numeric Warning and Error levels plus a direction flag.
	/// </summary>
	public class cHealthCardStateLevel : cHealthCardStateBase
	{
		public bool IsDirectionUp { get; set; }
		public double Warning { get; set; }
		public double Error { get; set; }

		internal cHealthCardStateLevel() { }
		
		public cHealthCardStateLevel(XmlElement XNode, cXmlParser Parser, IXmlConfigNode parent) : base(XNode, Parser, parent)
		{
			if (!IsValid) return; //should be parent
			IsValid = false;
			try
			{
				string sDirection = cXmlParser.GetStringFromXmlAttribute(XNode, "Direction", null);
				// Case-insensitive, so "UP" or "Up" gives true. "down", any other text or a
				// missing attribute gives false.
				IsDirectionUp = sDirection?.ToLower() == "up";

				// A missing threshold reads as 0.
				Warning = cXmlParser.GetDoubleFromXmlAttribute(XNode, "Warning", 0);
				Error = cXmlParser.GetDoubleFromXmlAttribute(XNode, "Error", 0);
				IsValid = true;
			}
			catch (Exception oEx) { cLogManager.LogException(oEx); }
		}
	}
	
	/// <summary>
	/// Adds no attributes of its own, so it is valid exactly when the base constructor succeeded.
	/// </summary>
	public class cHealthCardStateInfo : cHealthCardStateBase
	{
		internal cHealthCardStateInfo() { }
		
		public cHealthCardStateInfo(XmlElement XNode, cXmlParser Parser, IXmlConfigNode parent) : base(XNode, Parser, parent)
		{
			if (!IsValid) return; //should be parent

			IsValid = false;
			try
			{
				IsValid = true;
			}
			catch (Exception oEx) { cLogManager.LogException(oEx); }
		}
	}
	
	/// <summary>
	/// A state that groups nested states parsed from its own element, with itself as their parent.
	/// </summary>
	public class cHealthCardStateAggregation : cHealthCardStateBase, IXmlConfigNode
	{
		public List<cHealthCardStateBase> States { get; set; } = new List<cHealthCardStateBase>();

		internal cHealthCardStateAggregation() { }		

		public cHealthCardStateAggregation(XmlElement XNode, cXmlParser Parser, IXmlConfigNode parent) : base(XNode, Parser, parent)
        {
            if (!IsValid) return; //should be parent

			IsValid = false;
			try
			{
				States = cHealthCardStateCategory.GetStates(XNode, Parser, this);
				// A null or empty result is reported as an error and leaves the aggregation
				// invalid.
				if(States == null | States.Count <= 0)
				{
					Parser.AddMessage(XNode, "<" + XNode.Name + "> contains no valid State elements.", LogLevels.Error);
					return;
				}
				IsValid = true;
			}
			catch (Exception oEx) { cLogManager.LogException(oEx); }
		}
		
        /// <summary>
        /// Starts from the base list and appends each child's tables, which recurses through nested
        /// aggregations. Duplicates are not removed: for example, a base [A] with children giving
        /// [B] and [A] yields [A, B, A]. An exception keeps whatever was gathered before it.
        /// </summary>
        public override List<string> GetRequiredTables()
        {
			List<string> sRequiredTables = base.GetRequiredTables();

			try
			{
				foreach (cHealthCardStateBase state in States)
				{
					sRequiredTables.AddRange(state.GetRequiredTables());
				}
			}
			catch (Exception oEx) { cLogManager.LogException(oEx); }

			return sRequiredTables;
		}
    }

	/// <summary>
	/// State whose Translation attribute is mandatory; a missing or empty value is reported.
	/// </summary>
	public class cHealthCardStateTranslation : cHealthCardStateBase
	{
		/// <summary>
		/// For example to replace icon names with legible names.
		/// </summary>
		public string Translation { get; set; }
		/// <summary>
		/// Code-built instances; IsValid stays at whatever the base constructors leave.
		/// </summary>
		internal cHealthCardStateTranslation() { }
        internal cHealthCardStateTranslation(IXmlConfigNode parent) : base(parent) { }

        public cHealthCardStateTranslation(XmlElement XNode, cXmlParser Parser, IXmlConfigNode parent) : base(XNode, Parser, parent)
		{
			if (!IsValid) return; //should fail in base handler

			IsValid = false;
			try
			{
				Translation = cXmlParser.GetStringFromXmlAttribute(XNode, "Translation", null);
				if (string.IsNullOrEmpty(Translation))
				{
					Parser.AddInvalidAttribute(XNode, null, "Translation", LogLevels.Error);
					return;
				}
				IsValid = true;
			}
			catch (Exception oEx) { cLogManager.LogException(oEx); }
		}
	}

	/// <summary>
	/// Age-based state with thresholds in hours. Int32.MinValue serves as the "attribute absent"
	/// marker throughout.
	/// </summary>
	public class cHealthCardStateDateTime : cHealthCardStateBase
	{
		public int WarningHours { get; set; }
		public int ErrorHours { get; set; }
		public bool IsDirectionUp { get; set; }
		internal cHealthCardStateDateTime() { }
		
		public cHealthCardStateDateTime(XmlElement XNode, cXmlParser Parser, IXmlConfigNode parent) : base(XNode, Parser, parent)
		{
			if (!IsValid) return; //should fail in base handler

			IsValid = false;
			try
			{
				WarningHours = cXmlParser.GetIntegerFromXmlAttribute(XNode, "WarningHours", Int32.MinValue);
				ErrorHours = cXmlParser.GetIntegerFromXmlAttribute(XNode, "ErrorHours", Int32.MinValue);

				// The hours attribute wins when present. Otherwise days are converted:
				// WarningDays="2" gives 48. With neither attribute set, the marker survives and is
				// caught below.
				if (WarningHours == Int32.MinValue) //probably, warning in days
				{
					int iDays = cXmlParser.GetIntegerFromXmlAttribute(XNode, "WarningDays", Int32.MinValue);
					// Under the default unchecked arithmetic, a day count above 89478485 wraps
					// when multiplied by 24.
					WarningHours = iDays == Int32.MinValue ? iDays : iDays * 24;
				}
				if (ErrorHours == Int32.MinValue) //probably, Error in days
				{
					int iDays = cXmlParser.GetIntegerFromXmlAttribute(XNode, "ErrorDays", Int32.MinValue);
					ErrorHours = iDays == Int32.MinValue ? iDays : iDays * 24;
				}

				// When both the hours and days forms are missing, the message names the hours
				// attribute.
				if (WarningHours == Int32.MinValue)
				{
					Parser.AddInvalidAttribute(XNode, null, "WarningHours", LogLevels.Error);
					return;
				}
				if (ErrorHours == Int32.MinValue)
				{
					Parser.AddInvalidAttribute(XNode, null, "ErrorHours", LogLevels.Error);
					return;
				}
				string sDirection = cXmlParser.GetStringFromXmlAttribute(XNode, "Direction", null);
				IsDirectionUp = sDirection?.ToLower() == "up";

				IsValid = true;
			}
			catch (Exception oEx) { cLogManager.LogException(oEx); }
		}
    }

	public class cHealthCardStateVersion : cHealthCardStateBase
	{		
		public Version Warning { get; set; }
		public Version Error { get; set; }
		public bool IsDirectionUp { get; set; }
		internal cHealthCardStateVersion() { }
		
		public cHealthCardStateVersion(XmlElement XNode, cXmlParser Parser, IXmlConfigNode parent) : base(XNode, Parser, parent)
		{
			if (!IsValid) return; //should fail in base handler
			IsValid = false;

			try
			{
				// Version.TryParse needs at least major.minor. Text such as "5" or "abc" fails,
				// vWarning is null, and Warning stays null while IsValid still becomes true.
				Version.TryParse(cXmlParser.GetStringFromXmlAttribute(XNode, "Warning", "0.0.0.0"), out var vWarning);
				Version.TryParse(cXmlParser.GetStringFromXmlAttribute(XNode, "Error", "0.0.0.0"), out var vError);
				if (vWarning != null) Warning = vWarning;
				if (vError != null) Error = vError;
				IsDirectionUp = cXmlParser.GetStringFromXmlAttribute(XNode, "Direction", null)?.ToLower() == "up";
				IsValid = true;
			}
			catch (Exception oEx) { cLogManager.LogException(oEx); }
		}
	}
    #region RefLink
    /// <summary>
    /// State pointing at another state by name; Reference is mandatory.
    /// </summary>
    public class cHealthCardStateRefLink : cHealthCardStateBase
	{
		public string Reference { get; set; }
        internal cHealthCardStateRefLink()
        {
        }
        internal cHealthCardStateRefLink(IXmlConfigNode parent) : base(parent)
        {
        }

        public cHealthCardStateRefLink(XmlElement XNode, cXmlParser Parser, IXmlConfigNode parent) : base(XNode, Parser, parent)
		{
			try
			{
				// The base check sits inside the try here, which gives the same result as checking
				// before it.
				if (!IsValid) return; //should fail in base handler
				IsValid = false;
				Reference = cXmlParser.GetStringFromXmlAttribute(XNode, "Reference", null);
				if (string.IsNullOrEmpty(Reference))
				{
					Parser.AddInvalidAttribute(XNode, null, "Reference", LogLevels.Error);
					return;
				}
				IsValid = true;
			}
			catch (Exception oEx) { cLogManager.LogException(oEx); }
		}
	}
	#endregion

	/// <summary>
	/// State with display styling, an optional source for the maximized value, and a required flag.
	/// </summary>
	public class cHealthCardStateStylable : cHealthCardStateBase, IStateContainerElement, IConfigNodeValidation
	{
		public enumFontWeights FontWeight { get; set; }
		public double FontSize { get; set; }
		public cValueAddress MaximizedDatabaseInfo { get; set; } = null;
		public bool IsRequired { get; set; }

		internal cHealthCardStateStylable() { }

		public cHealthCardStateStylable(XmlElement XNode, cXmlParser Parser, IXmlConfigNode parent) : base(XNode, Parser, parent)
		{
			try
			{
				if (!IsValid) return; //should fail in base handler
				IsValid = false;

				// FontWeight
				string sWeight = cXmlParser.GetStringFromXmlAttribute(XNode, "FontWeight", null);
				// A missing attribute gives Normal. The sWeight string read just above is not used
				// afterwards.
				FontWeight = cXmlParser.GetEnumFromAttribute<enumFontWeights>(XNode, "FontWeight", enumFontWeights.Normal);
				// FontSize
				FontSize = cXmlParser.GetDoubleFromXmlAttribute(XNode, "FontSize", 16);
				// MaximizedValueSQL
				string sMaximizedValueTable = cXmlParser.GetStringFromXmlAttribute(XNode, "MaximizedValueTable", null);
				string sMaximizedValueColumn = cXmlParser.GetStringFromXmlAttribute(XNode, "MaximizedValueColumn", null);
				// Both table and column must be non-empty. If only one is given,
				// MaximizedDatabaseInfo stays null and no message is raised.
				if (!string.IsNullOrEmpty(sMaximizedValueTable) && !string.IsNullOrEmpty(sMaximizedValueColumn)) MaximizedDatabaseInfo = new cValueAddress { ValueTable = sMaximizedValueTable, ValueColumn = sMaximizedValueColumn };
				IsRequired = cXmlParser.GetBoolFromXmlAttribute(XNode, "IsRequired");
				IsValid = true;
			}
			catch (Exception oEx)
			{
				cLogManager.LogException(oEx);
			}
		}

        /// <summary>
        /// Adds the maximized value table, when one is configured, to the tables the base reports.
        /// </summary>
        public override List<string> GetRequiredTables()
        {
			List<string> sRequiredTables = base.GetRequiredTables();
			try
			{
				if (this.MaximizedDatabaseInfo?.ValueTable != null) sRequiredTables.Add(this.MaximizedDatabaseInfo?.ValueTable);
			}
			catch (Exception oEx) { cLogManager.LogException(oEx); }

			return sRequiredTables;
		}
	}

	/// <summary>
	/// Translation state that also carries IsRequired.
	/// </summary>
	public class cHealthCardStateIconTranslation : cHealthCardStateBase, IStateContainerElement, IConfigNodeValidation
	{
		/// <summary>
		/// For example to replace icon names with legible names.
		/// </summary>
		public string Translation { get; set; }
		public bool IsRequired { get; set; }

		internal cHealthCardStateIconTranslation() 
		{ }

		public cHealthCardStateIconTranslation(XmlElement XNode, cXmlParser Parser, IXmlConfigNode parent) : base(XNode, Parser, parent)
		{
			if (!IsValid) return;
			IsValid = false;

			try
			{
				// Translation
				this.Translation = cXmlParser.GetStringFromXmlAttribute(XNode, "Translation", null);
				//IsRequired
				this.IsRequired = cXmlParser.GetBoolFromXmlAttribute(XNode, "IsRequired");
				// Whitespace-only text is rejected here, while cHealthCardStateTranslation accepts
				// it because it checks only for empty.
				if (string.IsNullOrWhiteSpace(this.Translation))
				{
					Parser.AddInvalidAttribute(XNode, null, "Translation", LogLevels.Error);
					return;
				}
				IsValid = true;
			}
			catch (Exception oEx) { cLogManager.LogException(oEx); }
		}
	}
	
	/// <summary>
	/// Editable state. Its validity depends only on EditInfo being set after the base constructor;
	/// the base IsValid result is not consulted.
	/// </summary>
	public class cHealthCardStateEditable : cHealthCardStateBase, IStateContainerElement, IConfigNodeValidation
	{
		public bool IsRequired { get; set; }
		internal cHealthCardStateEditable() 
		{ }

		public cHealthCardStateEditable(XmlElement XNode, cXmlParser Parser, IXmlConfigNode parent) : base(XNode, Parser, parent)
		{
			try
			{
				// EditInfo
				IsValid = false;
				this.IsRequired = cXmlParser.GetBoolFromXmlAttribute(XNode, "IsRequired");
				// A null EditInfo leaves IsValid false, although IsRequired has already been read.
				if (this.EditInfo == null) return;
				IsValid = true;
			}
			catch (Exception oEx)
			{
				cLogManager.LogException(oEx);
			}
		}
	}
	#endregion
}
