/*
 * Builds one health card definition from an XML element and then uses it at run time to find the
 * tables the card needs and to derive computed tables. The constructor reads the card's
 * attributes, prerequisites, pinned quick actions, header and state category sections, reports
 * problems through the parser, and sets IsValid only when every required section was read.
 * GetRequiredTables collects table names from the prerequisites, the visible states and the
 * customizable section, then replaces "Computation_" names with the tables those computations
 * read. DoComputations fills cF4SDHealthCardRawData.Tables with one "Computation_<key>" table per
 * computation, using the private helpers to find the input columns and, where needed, a "_latest"
 * static table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using static LORDALIX.FASD.Base.cF4SDHealthCardRawData;
using LORDALIX.XML;
using LORDALIX.Logging;
using System.Reflection;

namespace LORDALIX.FASD.Base {
	/// <summary>
	/// Parsed form of one health card element; it is usable only when IsValid is true.
	/// </summary>
	public class cHealthCard : IConfigNodeValidation, IStateNode, IXmlConfigNode {
		public bool IsValid { get; private set; } = false;
		private readonly cF4SDHealthCardConfig parent;
		public string Name { get; set; }
		public IXmlConfigNode ParentNode { get { return parent; } }

		public cHealthCardPrerequisites Prerequisites { get; private set; }
		public List<enumFasdInformationClass> InformationClasses { get; set; }
		public List<string> QuickActionsPinned { get; private set; } = new List<string>();

		public List<string> RequiredRoles { get; set; }

		public List<cHealthCardHeaderValue> HeaderValues { get; set; } = new List<cHealthCardHeaderValue>();

		public int MaxAgeInDays { get; set; }
		public string DefaultCopyTemplate { get; set; }

		public cHealthCardStateCategories CategoriesStatic { get; set; }
		public cHealthCardStateCategories CategoriesStaticSlim { get; set; }
		public cHealthCardStateCategories CategoriesHistory { get; set; }
		public cHealthCardCustomizableSection CustomizableSection { get; set; }

		public cHealthCard(XmlElement XNode, cXmlParser Parser, cF4SDHealthCardConfig parent) {
			MethodBase mMethodBase = null;
			if (cLogManager.DefaultLogger.IsDebug) {
				mMethodBase = System.Reflection.MethodBase.GetCurrentMethod();
				cLogManager.LogMethodBegin(mMethodBase);
			}

			// Prerequisites is created before the null check, so it is never null even when XNode
			// is null or parsing stops early.
			Prerequisites = new cHealthCardPrerequisites(this);
			// IsValid stays false on every early return or caught exception; only the end of the
			// try block sets it to true.
			IsValid = false;
			if (XNode == null)
				return;

			this.parent = parent;

			try {
				Name = XNode.GetStringFromXmlAttribute("Name");
				if (string.IsNullOrEmpty(Name)) {
					Parser.AddInvalidName(XNode, LogLevels.Error);
					return;
				}

				// The prerequisites are read before the other parts of the card, and the
				// referencable states receive this card as their owner.
				Prerequisites.NamedParameters = cF4SDHealthCardConfig.GetNamedParametersOfNode(XNode, Parser, "NamedParameters");
				Prerequisites.Computations = cF4SDHealthCardConfig.GetComputationsOfNode(XNode, Parser, "Computations");
				Prerequisites.Translations = cF4SDHealthCardConfig.GetTranslationsOfNode(XNode, Parser, "Translations");
				Prerequisites.ReferencableStates = cF4SDHealthCardConfig.GetReferencableStatesOfNode(XNode, Parser, "States",this);

				string InformationClass = XNode.GetStringFromXmlAttribute("InformationClass");
				// The attribute holds space-separated information class names, for example "A B"
				// gives two entries that are parsed further below.
				string[] InformationClassArray = InformationClass.Split(' ');
				if (InformationClassArray.Length < 0) {
					Parser.AddInvalidAttribute(XNode, null, "InformationClass", LogLevels.Error);
					return;
				}

				DefaultCopyTemplate = XNode.GetStringFromXmlAttribute("DefaultCopyTemplate");

				// get roles with access to this healthcard
				string sRequiredRoles = XNode.GetStringFromXmlAttribute("RequiredRoles");
				// When the attribute is missing or empty, RequiredRoles stays null rather than
				// becoming an empty list.
				if (!string.IsNullOrEmpty(sRequiredRoles))
					RequiredRoles = sRequiredRoles.Split(' ').ToList();

				InformationClasses = new List<enumFasdInformationClass>();
				// Names that do not parse as enumFasdInformationClass are dropped without a
				// message, so the list may be shorter than the attribute or even empty.
				foreach (string classString in InformationClassArray) {
					enumFasdInformationClass infoclass;
					if (Enum.TryParse(classString, out infoclass))
						InformationClasses.Add(infoclass);
				}

				// int.MinValue is passed as the fallback value for MaxAgeInDays.
				MaxAgeInDays = XNode.GetIntegerFromXmlAttribute("MaxAgeInDays", int.MinValue);

				//quick actions
				XmlNode quickActionsPinned = XNode.SelectSingleNode("QuickActions-Pinned");
				// The pinned quick actions section is optional; without it QuickActionsPinned
				// stays an empty list.
				if (quickActionsPinned != null) {
					// EnterElement and LeaveElement calls are paired around each nested list so
					// the parser's current element matches the XML being read.
					Parser.EnterElement("QuickActions-Pinned");
					XmlNodeList actionList = quickActionsPinned.SelectNodes("QuickAction");
					if (actionList != null && actionList.Count > 0) {
						Parser.EnterElement("QuickAction");
						foreach (var actionChild in actionList) {
							if (!(actionChild is XmlElement activeActionElement))
								continue;

							// Only the Name attribute of each QuickAction is kept; duplicates are
							// added as they appear.
							QuickActionsPinned.Add(activeActionElement.GetStringFromXmlAttribute("Name"));

							Parser.SelectElementNext();
						}

						Parser.LeaveElement("QuickAction");
					}

					Parser.LeaveElement("QuickActions-Pinned");
				}

				XmlNode headerNode = XNode.SelectSingleNode("Header");
				// A missing or non-element Header makes the card invalid, whereas a Header without
				// any HeaderValue only logs an error and parsing goes on.
				if (headerNode != null && (headerNode as XmlElement) != null) {
					XmlElement headerElement = headerNode as XmlElement;
					Parser.EnterElement("Header");
					XmlNodeList values = headerElement.SelectNodes("HeaderValue");
					if (values != null && values.Count > 0) {
						try {
							Parser.EnterElement("HeaderValue");
							foreach (var node in values) {
								if (!(node is XmlElement childElement))
									continue;

								// Each HeaderValue is parsed on its own; invalid ones are left out
								// and do not affect the card's validity.
								cHealthCardHeaderValue headerValue = new cHealthCardHeaderValue(childElement, Parser, this);
								if ((headerValue != null) && (headerValue.IsValid))
									HeaderValues.Add(headerValue);
								Parser.SelectElementNext();
							}
						} catch (Exception Exc) { cLogManager.LogException(Exc); } finally { Parser.LeaveElement("HeaderValue"); }
					} else
						Parser.AddMessage(headerElement, "There was no <HeaderValue> found in <Header>", LogLevels.Error);
					Parser.LeaveElement("Header");
				} else {
					Parser.AddMessage(XNode, $"<{XNode.Name}> contains no valid <Header> element.", LogLevels.Error);
					return;
				}

				// "CategoriesStatic"-Section
				XmlNode categoriesStaticElement = XNode.SelectSingleNode("CategoriesStatic");
				// CategoriesStatic is required: a missing section or one that fails validation
				// ends parsing with the card invalid.
				if ((categoriesStaticElement == null) || !(categoriesStaticElement is XmlElement)) {
					Parser.AddMessage(XNode, string.Format("There was no element <CategoriesStatic> found in {0}", XNode), LogLevels.Error);
					return;
				}

				CategoriesStatic = new cHealthCardStateCategories(categoriesStaticElement as XmlElement, Parser, this);
				if ((CategoriesStatic == null) || !CategoriesStatic.IsValid) {
					Parser.AddMessage(XNode, $"<{XNode.Name}> contains no valid <CategoriesStatic> element.", LogLevels.Error);
					return;
				}

				// "CategoriesStatic-Slim"-Section
				XmlNode categoriesStaticSlimElement = XNode.SelectSingleNode("CategoriesStatic-Slim");
				// CategoriesStatic-Slim is required in the same way as CategoriesStatic.
				if ((categoriesStaticSlimElement == null) || !(categoriesStaticSlimElement is XmlElement)) {
					Parser.AddMessage(XNode, string.Format("There was no element <CategoriesStatic-Slim> found in {0}", XNode), LogLevels.Error);
					return;
				}
				CategoriesStaticSlim = new cHealthCardStateCategories(categoriesStaticSlimElement as XmlElement, Parser, this);
				if ((CategoriesStaticSlim == null) || !CategoriesStaticSlim.IsValid) {
					Parser.AddMessage(XNode, $"<{XNode.Name}> contains no valid <CategoriesStatic-Slim> element", LogLevels.Error);
					return;
				}

				// "CategoriesHistory"-Section
				XmlNode categoriesHistoryElement = XNode.SelectSingleNode("CategoriesHistory");
				// CategoriesHistory is optional; when present but invalid, an error is logged, the
				// object is still kept, and the card can still become valid.
				if ((categoriesHistoryElement != null) && (categoriesHistoryElement is XmlElement)) {
					CategoriesHistory = new cHealthCardStateCategories(categoriesHistoryElement as XmlElement, Parser, this);
					if (!CategoriesHistory.IsValid)
						Parser.AddMessage(categoriesHistoryElement as XmlElement, "CategoriesHistory is not valid.", LogLevels.Error);
				}

				// "CustomizableSection"-Section
				XmlNode customizableSectionElement = XNode.SelectSingleNode("CustomizableSection");

				// The customizable section is optional and its own validity is not checked here.
				if ((customizableSectionElement != null) && (customizableSectionElement as XmlElement != null)) {
					XmlElement customizableSectionElementXml = customizableSectionElement as XmlElement;
					CustomizableSection = new cHealthCardCustomizableSection(customizableSectionElementXml, Parser, this);
				}

				// Reached only after Name, Header, CategoriesStatic and CategoriesStatic-Slim were
				// all read successfully.
				IsValid = true;
			} catch (Exception Exc) { cLogManager.LogException(Exc); } finally { if (mMethodBase != null) { cLogManager.LogMethodEnd(mMethodBase); } }
		}

		/// <summary>
		///   This method returns the names of all tables needed
		///   to render a given healthcard. This includes the computation
		///   tables that are required for some computations.
		///
		///   Note that not all tables have names equal to their table
		///   column value. This method only returns the table names
		///   and leaves it to the caller to construct the queries.
		/// </summary>
		public static HashSet<string> GetRequiredTables(cHealthCard healthCard) {
			MethodBase mMethodBase = null;
			if (cLogManager.DefaultLogger.IsDebug) {
				mMethodBase = MethodBase.GetCurrentMethod();
				cLogManager.LogMethodBegin(mMethodBase);
			}
			HashSet<string> output = new HashSet<string>();

			// A null card yields an empty set.
			if (healthCard == null)
				return output;

			// If anything in the collection throws, the exception is logged and the names gathered
			// up to that point are returned.
			try {
				// fetch required tables from named parameters
				foreach (var namedParameter in cHealthCardPrerequisites.GetNamedParameters(healthCard).Values) {
					// Named parameters without database info or without a value table contribute
					// nothing.
					if (namedParameter.DatabaseInfo?.ValueTable != null)
						output.Add(namedParameter.DatabaseInfo.ValueTable);
				}

				// get tables required for states
				foreach (var state in cHealthCardPrerequisites.GetReferencableStates(healthCard).Values) {
					// Referencable states are included whether or not they are shown in a
					// category.
					state.GetRequiredTables()
						.ForEach(table => output.Add(table));
				}

				// get required tables from healthcard level computations
				foreach (var computation in healthCard.Prerequisites.Computations.Values) {
					if (computation.Values?.Length > 0) {
						foreach (var tableInfo in computation.Values) {
							if (tableInfo.ValueTable != null)
								output.Add(tableInfo.ValueTable);
						}
					}
				}

				// fetch required tables deeply from CategoriesStatic > StateCategory > State
				foreach (var stateCategory in healthCard.CategoriesStatic.StateCategories) {
					// Hidden categories and hidden states are skipped, so their tables are
					// requested only when something else also needs them.
					if (stateCategory.IsHidden) continue;
					foreach (var state in stateCategory.States) {
						if (state.IsHidden) continue;
						state.GetRequiredTables()
							.ForEach(table => output.Add(table));
					}
				}

				// fetch required tables deeply for CategoriesStaticSlim > StateCategory > State
				foreach (var stateCategory in healthCard.CategoriesStaticSlim.StateCategories) {
					if (stateCategory.IsHidden) continue;
					foreach (var state in stateCategory.States) {
						if (state.IsHidden) continue;
						state.GetRequiredTables()
							.ForEach(table => output.Add(table));
					}
				}

				// CategoriesHistory is optional and is therefore null-checked, unlike the two
				// static sections.
				if (healthCard.CategoriesHistory?.StateCategories != null) {
					foreach (var stateCategory in healthCard.CategoriesHistory.StateCategories) {
						if (stateCategory.IsHidden) continue;
						foreach (var state in stateCategory.States) {
							if (state.IsHidden) continue;
							state.GetRequiredTables()
								.ForEach(table => output.Add(table));
						}
					}
				}

				// fetch the required tables from the customizable section, if there is one.
				if (healthCard.CustomizableSection?.ContainerList?.Count > 0) {
					// Each element of every state container adds its own tables.
					foreach (var containerList in healthCard.CustomizableSection.ContainerList) {
						foreach (var stateContainer in containerList.StateContainers) {
							foreach (var stateContainerElement in stateContainer.StateContainerElements) {
								var requiredTables = stateContainerElement.GetRequiredTables();
								requiredTables.ForEach(table => output.Add(table));
							}
						}
					}
				}

				// replace computation tables by the tables their values come from
				string computationPrefix = "Computation_";
				// Loops until no computation names are left, because a computation's inputs can be
				// other computations. Each pass removes one "Computation_" name; a name already
				// resolved is not added again, so a cycle between computations ends.
				HashSet<string> resolvedComputations = new HashSet<string>();
				// Worked example: output {"T1", "Computation_X"}, where X reads T2 and
				// "Computation_Y", and Y reads T3; the first pass adds T2 and "Computation_Y" and
				// removes "Computation_X", the second adds T3 and removes "Computation_Y", leaving
				// {"T1", "T2", "T3"}.
				while (output.Any(tableName => tableName.StartsWith(computationPrefix))) {
					var computationKeyName = output.First(name => name.StartsWith(computationPrefix));
					var computationName = computationKeyName.Substring(computationPrefix.Length);
					// An unknown computation name adds nothing, but its "Computation_" entry is
					// still removed, so the loop always ends.
					var computation = cF4SDHealthCardConfig.GetComputationsWithName(healthCard, computationName);
					if (computation?.Values?.Length > 0) {
						foreach (var tableInfo in computation.Values) {
							if (tableInfo.ValueTable != null && !resolvedComputations.Contains(tableInfo.ValueTable))
								output.Add(tableInfo.ValueTable);
						}
					}
					resolvedComputations.Add(computationKeyName);
					output.Remove(computationKeyName);
				}

			} catch (Exception Exc) { cLogManager.LogException(Exc); } finally { if (mMethodBase != null) { cLogManager.LogMethodEnd(mMethodBase); } }
			return output;
		}

		private (cHealthCardTable, cHealthCardTableColumn)[] GetTablesRequiredForComputation(cF4SDHealthCardRawData healthCardRawData, cHealthCardComputationBase computation) {
			// The result runs parallel to computation.Values: entry i holds the table and column
			// for value i, (null, null) when the table is not found, and (table, null) when the
			// column is missing.
			var output = new (cHealthCardTable, cHealthCardTableColumn)[computation.Values.Length];
			try {
				for (int i = 0; i < computation.Values.Length; i++) {
					var tupleToAdd = (
						healthCardRawData.GetTableByName(computation.Values[i].ValueTable, false),
						null as cHealthCardTableColumn
					);
					if (computation.Values[i] != null && computation.Values[i].ValueColumn != null && tupleToAdd.Item1 != null) {
						tupleToAdd.Item1.Columns.TryGetValue(computation.Values[i].ValueColumn, out tupleToAdd.Item2);
					}
					output[i] = tupleToAdd;
				}
			} catch (Exception Exc) { cLogManager.LogException(Exc); }
			return output;
		}

		private void AddStaticComputationTable(cF4SDHealthCardRawData healthCardRawData, KeyValuePair<string, cHealthCardComputationBase> computation) {
			try {
				var valuesToCompute = new List<object>();
				// Value addresses without a table or column are skipped, and so are tables or
				// columns that cannot be found.
				foreach (var valueAddress in computation.Value.Values) {
					if (valueAddress == null || string.IsNullOrEmpty(valueAddress.ValueTable) || string.IsNullOrEmpty(valueAddress.ValueColumn))
						continue;
					var cachedTable = healthCardRawData.GetTableByName(valueAddress.ValueTable, true);
					if (cachedTable != null) {
						cHealthCardTableColumn valueColumn;
						if (cachedTable.Columns.TryGetValue(valueAddress.ValueColumn, out valueColumn))
							valuesToCompute.Add(valueColumn.Values[0]);
					}
				}
				var computedValue = computation.Value.Compute(valuesToCompute.ToArray());
				// The name matches the AlternateStaticTable that DoComputations gives the history
				// computation table, for example "Computation_Sum_latest" for the key "Sum".
				var newTable = new cHealthCardTable() {
					Name = $"Computation_{computation.Key}_latest",
					IsStatic = true,
					TableType = eDataHistoryTableType.Static,
					StartingIndex = 0
				};
				newTable.Columns = new Dictionary<string, cHealthCardTableColumn>() {
					["default"] = new cHealthCardTableColumn(newTable) {
						ColumnName = "default",
						Values = new List<object>(1)
						{
							computedValue
						}
					}
				};
				// An existing table with the same name is replaced.
				healthCardRawData.Tables[newTable.Name] = newTable;
			} catch (Exception Exc) { cLogManager.LogException(Exc); }
		}

		public void DoComputations(cF4SDHealthCardRawData healthCardRawData) {

			MethodBase mMethodBase = null;
			if (cLogManager.DefaultLogger.IsDebug) {
				mMethodBase = MethodBase.GetCurrentMethod();
				cLogManager.LogMethodBegin(mMethodBase);
			}

			try {
				// Each computation is handled in its own try block, so one failing computation
				// does not stop the others.
				var computations = cHealthCardPrerequisites.GetComputations(this);

				foreach (var computation in computations) {
					try {
						var constant = computation.Value as cHealthCardComputationConstant;
						// A constant needs no input tables: it is computed once with null
						// arguments and stored as a single-value static table.
						if (constant != null) {
							var constantTable = new cHealthCardTable() {
								Name = "Computation_" + computation.Key,
								IsStatic = true,
								TableType = eDataHistoryTableType.Static,
								IsIncomplete = false,
								StartingIndex = 0
							};
							constantTable.Columns = new Dictionary<string, cHealthCardTableColumn>() {
								["default"] = new cHealthCardTableColumn(constantTable) {
									ColumnName = "default",
									IsIncomplete = false,
									Values = new List<object>() {
										constant.Compute(null)
									}
								}
							};
							healthCardRawData.Tables[constantTable.Name] = constantTable;
							continue;
						}

						var tablesRequiredForComputation = GetTablesRequiredForComputation(healthCardRawData, computation.Value);
						// A computation with none of its input tables present gets no table at
						// all.
						if (!tablesRequiredForComputation.Any(pair => pair.Item1 != null))
							continue;
						// Worked example: history table A starting at 0 with 10 values, history
						// table B starting at 2 with 5 values, and static table C; if C starts at
						// 0, startingIndex is 2, endingIndex is min(0+10, 2+5) = 7, and
						// expectedLength is 5.
						int startingIndex = tablesRequiredForComputation.Where(pair => pair.Item1 != null).Max(pair => pair.Item1.StartingIndex);
						var tablesWithNonStartingStaticValue = tablesRequiredForComputation
							.Where(pair => pair.Item1 != null && !pair.Item1.IsStatic && pair.Item2?.Values != null && pair.Item2.Values.Count > 0).ToArray();
						// When only static tables supply values, endingIndex is 1, so with a
						// startingIndex of 0 one row is computed.
						int endingIndex = (tablesWithNonStartingStaticValue.Length != 0) ? (tablesWithNonStartingStaticValue.Min(pair => (pair.Item1.StartingIndex + pair.Item2.Values.Count))) : (1);
						int expectedLength = endingIndex - startingIndex;

						// The result is static only if every table that was found is static, and
						// it counts as incomplete if any of them is incomplete.
						bool areTablesStatic = tablesRequiredForComputation.Where(pair => pair.Item1 != null).All(pair => pair.Item1.IsStatic);
						var tableType = areTablesStatic ? eDataHistoryTableType.Static : eDataHistoryTableType.History;

						bool areTablesIncomplete = tablesRequiredForComputation.Where(pair => pair.Item1 != null).Any(pair => pair.Item1.IsIncomplete);

						bool includesAlternateStaticTable = tablesRequiredForComputation.Where(pair => pair.Item1 != null).Any(pair => !string.IsNullOrEmpty(pair.Item1.AlternateStaticTable));

						//cache the values that are passed to the Computation
						var columnList = new List<List<object>>();
						for (int i = 0; i < tablesRequiredForComputation.Length; i++) {
							try {
								var tablePair = tablesRequiredForComputation[i];
								// Pairs without a table or column add no list, so columnList holds
								// the found columns in the order of computation.Values.
								if (tablePair.Item1 == null || tablePair.Item2 == null)
									continue;
								List<object> columnValues;
								if (tablePair.Item1.IsStatic) {
									// A static column's first value is repeated expectedLength
									// times so it lines up with every history row.
									var value = tablePair.Item2.Values[0];
									columnValues = new List<object>() { value };
									for (int j = 0; j < expectedLength - 1; j++)
										columnValues.Add(value);
								}
								else {
									// The values begin at this table's own StartingIndex, so only
									// those before the shared starting index are skipped.
									columnValues = tablePair.Item2.Values.Skip(startingIndex - tablePair.Item1.StartingIndex).ToList();
								}
								columnList.Add(columnValues);
							} catch (Exception Exc) { cLogManager.LogException(Exc); }
						}

						//call the computation
						var newValues = new List<object>();
						for (int i = 0; i < expectedLength; i++) {
							try {
								// Each row takes the i-th value of every cached column and uses
								// null where a column has fewer values than the row needs.
								var argsRow = columnList.Select(value => (value.Count > i) ? (value[i]) : (null)).ToArray();
								var newValue = computation.Value.Compute(argsRow);
								// A row whose computation throws is logged and left out, so
								// newValues can be shorter than expectedLength.
								newValues.Add(newValue);
							} catch (Exception Exc) { cLogManager.LogException(Exc); }
						}
						//add the table to the catalogue
						var newTable = new cHealthCardTable() {
							Name = "Computation_" + computation.Key,
							IsStatic = areTablesStatic,
							TableType = tableType,
							IsIncomplete = areTablesIncomplete,
							StartingIndex = startingIndex,
							// if a table used by this computation has an alternate static table,
							// the computation gets one as well
							AlternateStaticTable = (includesAlternateStaticTable ? "Computation_" + computation.Key + "_latest" : null)
						};
						newTable.Columns = new Dictionary<string, cHealthCardTableColumn>() {
							["default"] = new cHealthCardTableColumn(newTable) {
								ColumnName = "default",
								Values = newValues
							}
						};
						// An earlier table of the same name in Tables is overwritten.
						healthCardRawData.Tables[newTable.Name] = newTable;
						// The "_latest" table is built after the history table and takes the first
						// value of each input column from the tables fetched in
						// AddStaticComputationTable.
						if (includesAlternateStaticTable)
							AddStaticComputationTable(healthCardRawData, computation);
					} catch (Exception Exc) { cLogManager.LogException(Exc); }
				}
			} catch (Exception Exc) { cLogManager.LogException(Exc); } finally { if (mMethodBase != null) { cLogManager.LogMethodEnd(mMethodBase); } }
		}
	}
}
