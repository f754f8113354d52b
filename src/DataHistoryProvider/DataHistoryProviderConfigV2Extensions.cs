/*
 * Builds configuration objects from XML elements for a data history provider: value computations
 * on a single column, query templates, table indexes and foreign references, and SQL database
 * connections. Most constructors read attributes through the static cXmlParser helpers and report
 * problems to the passed parser. They set IsValid, which stays false on an early return or an
 * exception. A query template is chosen by trying one subclass after another until one is valid.
 * Table references are built in two steps: the constructor collects local columns by name, and
 * Resolve later matches them against the foreign table once all tables are known.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Xml;
using LORDALIX.Logging;
using LORDALIX.Security;

namespace LORDALIX.DataHistoryProvider
{
    /// <summary>
    /// Computation that maps one numeric column value x to m * x + b, configured from the element's
    /// Column, m and b attributes.
    /// </summary>
    public class cDataHistoryConfigComputationLinearTransform : cDataHistoryConfigComputationBase
    {
        /// <summary>
        /// Read from attribute m. This 1.0 default, together with b's 0.0, makes Compute return the
        /// input unchanged when neither attribute is given.
        /// </summary>
        public double m { get; internal set; } = 1.0;

        public double b { get; internal set; } = 0.0;
        /// <summary>
        /// Fails without a Column attribute; m and b are optional. IsValid is cleared first, so any
        /// return before the end, or an exception, leaves the computation invalid.
        /// </summary>
        internal cDataHistoryConfigComputationLinearTransform(XmlElement XNode, XML.cXmlParser Parser) : base(XNode, Parser)
        {
            // Begin and end entries are only logged when the default logger is at debug level. The
            // captured MethodBase also serves as the flag checked in finally.
            MethodBase lLogMethodInfo = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                lLogMethodInfo = MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(lLogMethodInfo);
            }

            IsValid = false;

            try
            {
                string lColumn = XML.cXmlParser.GetStringFromXmlAttribute(XNode, "Column", null);
                if (string.IsNullOrWhiteSpace(lColumn))
                {
                    Parser.AddMessage(XNode, "The <" + XNode.Name + "> element has no valid 'column' attribute", Logging.LogLevels.Warning);
                    return;
                }

                // Only one column is registered, matching Compute, which rejects any input array
                // whose length is not one.
                ColumnNames.Add(lColumn);
                m = XML.cXmlParser.GetDoubleFromXmlAttribute(XNode, "m", 1.0);
                b = XML.cXmlParser.GetDoubleFromXmlAttribute(XNode, "b", 0.0);

                IsValid = true;
            }
            catch (Exception ex)
            {
                IsValid = false;
                cLogManager.LogException(ex);
            }
            finally
            {
                if (lLogMethodInfo != null) cLogManager.LogMethodEnd(lLogMethodInfo);
            }
        }

        /// <summary>
        /// Returns null for anything but exactly one input, or for a value the base GetDouble
        /// helper cannot turn into a double. Otherwise it returns a boxed double; for example, m =
        /// 2, b = 3 and input 5 give 2 * 5 + 3 = 13.
        /// </summary>
        public override object Compute(object[] Values)
        {
            if (Values.Length != 1) return null;
            object lValue = Values[0];
            double? lValueDouble = GetDouble(lValue, null);
            if (!lValueDouble.HasValue) return null;

            double? lYDouble;
            // Lifted nullable arithmetic; lValueDouble has a value here, so the result is never
            // null.
            lYDouble = m * lValueDouble;
            lYDouble = lYDouble + b;

            return lYDouble;
        }
    }

    /// <summary>
    /// Computation that rewrites one column's text with a regular expression, either replacing
    /// matches or keeping only the first match, and optionally trimming the result.
    /// </summary>
    public class cDataHistoryConfigComputationRegEx : cDataHistoryConfigComputationBase
    {
        public string RegExFilter { get; internal set; } = null;

        public string Replacement { get; internal set; } = null;

        public bool AutoTrim { get; internal set; } = false;
        /// <summary>
        /// Needs both Column and a non-blank RegExFilter; Replacement and AutoTrim are optional.
        /// The pattern is not compiled here, so an invalid expression only appears as a logged
        /// exception in Compute.
        /// </summary>
        internal cDataHistoryConfigComputationRegEx(XmlElement XNode, XML.cXmlParser Parser) : base(XNode, Parser)
        {
            MethodBase lLogMethodInfo = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                lLogMethodInfo = MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(lLogMethodInfo);
            }

            IsValid = false;

            try
            {
                string lColumn = XML.cXmlParser.GetStringFromXmlAttribute(XNode, "Column", null);
                if (string.IsNullOrWhiteSpace(lColumn))
                {
                    Parser.AddMessage(XNode, "The <" + XNode.Name + "> element has no valid 'column' attribute", Logging.LogLevels.Warning);
                    return;
                }

                ColumnNames.Add(lColumn);

                RegExFilter = XML.cXmlParser.GetStringFromXmlAttribute(XNode, "RegExFilter", null);
                if (string.IsNullOrWhiteSpace(RegExFilter))
                {
                    Parser.AddInvalidAttribute(XNode, null, "RegExFilter", LogLevels.Error);
                    return;
                }

                Replacement = XML.cXmlParser.GetStringFromXmlAttribute(XNode, "Replacement", null);
                AutoTrim = XML.cXmlParser.GetBoolFromXmlAttribute(XNode, "AutoTrim");

                IsValid = true;
            }
            catch (Exception ex)
            {
                IsValid = false;
                cLogManager.LogException(ex);
            }
            finally
            {
                if (lLogMethodInfo != null) cLogManager.LogMethodEnd(lLogMethodInfo);
            }
        }

        /// <summary>
        /// Non-string inputs are converted with ToString. A null input yields null and an empty
        /// string is returned as is. A failing regex is logged and leaves the text unchanged, so
        /// AutoTrim still applies.
        /// </summary>
        public override object Compute(object[] Values)
        {
            try
            {
                if (Values.Length != 1) return null;
                object lValue = Values[0];
                if (lValue == null) return null;
                string lValueString = lValue.ToString();

                if (string.IsNullOrEmpty(lValueString)) return lValueString;

                if (!string.IsNullOrEmpty(RegExFilter))
                {
                    // An empty Replacement attribute selects the match branch below rather than
                    // deleting matches.
                    if (!string.IsNullOrEmpty(Replacement))
                    {
                        try
                        {
                            // Replaces every match; for example, filter \d+ with replacement #
                            // turns ab12cd34 into ab#cd#.
                            lValueString = Regex.Replace(lValueString, RegExFilter, Replacement, RegexOptions.CultureInvariant);
                        }
                        catch (Exception ex)
                        {
                            cLogManager.DefaultLogger.LogException(ex);
                        }
                    }
                    else
                    {
                        try
                        {
                            // Keeps only the first match; for example, \d+ on ab12cd34 gives 12.
                            // With no match, Match.Value is empty, so the result becomes an empty
                            // string.
                            Match lMatch = Regex.Match(lValueString, RegExFilter, RegexOptions.CultureInvariant);
                            lValueString = lMatch.Value;
                        }
                        catch (Exception ex)
                        {
                            cLogManager.DefaultLogger.LogException(ex);
                        }
                    }
                }

                // Trimming runs after the regex step, so it also removes whitespace captured by
                // the pattern or produced by the replacement.
                if (AutoTrim)
                {
                    lValueString = lValueString.Trim();
                }

                return lValueString;
            }
            catch (Exception ex)
            {
                cLogManager.DefaultLogger.LogException(ex);
                return null;
            }
        }
    }

    /// <summary>
    /// Base for query templates: it holds the element's text content as Query and, when Compress is
    /// set, normalises its whitespace. IsValid becomes true whenever the text could be read, even
    /// if there is none. Subclasses decide validity from their own elements.
    /// </summary>
    public abstract class cDataHistoryConfigQueryTemplate : XML.IConfigNodeValidation
    {
        public bool IsValid { get; protected set; } = false;

        public string Query { get; private set; } = null;

        internal cDataHistoryConfigQueryTemplate(XmlElement XNode, bool Compress, XML.cXmlParser Parser)
        {
            MethodBase lLogMethodInfo = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                lLogMethodInfo = MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(lLogMethodInfo);
            }

            try
            {
                // Only the first text node directly under the element is taken. Without one, Query
                // stays null but the template is still marked valid.
                string lQuery = XNode.SelectSingleNode("text()")?.Value;
                if (!string.IsNullOrEmpty(lQuery))
                {
                    Query = lQuery;
                    // Line breaks and tabs become spaces, runs of spaces are collapsed and the
                    // ends trimmed. For example, 'SELECT\r\n  a\tFROM  t ' becomes 'SELECT a FROM
                    // t'.
                    if (Compress)
                    {
                        Query = Query.Replace("\r\n", " ");
                        Query = Query.Replace("\r", " ");
                        Query = Query.Replace("\n", " ");
                        Query = Query.Replace("\t", " ");

                        // Each pass halves runs of spaces, so looping until nothing changes
                        // collapses any run to one space. Four spaces take two passes, plus a
                        // final pass that finds no change.
                        while (true)
                        {
                            string lShrink = Query.Replace("  ", " ");
                            if (lShrink == Query)
                            {
                                break;
                            }
                            Query = lShrink;
                        }

                        Query = Query.Trim();
                    }
                }

                IsValid = true;
            }
            catch (Exception ex)
            {
                Parser.AddMessage(XNode, "The text content for element <" + XNode.Name + " is invalid.>", Logging.LogLevels.Warning);
                cLogManager.LogException(ex);
            }
            finally
            {
                if (lLogMethodInfo != null) cLogManager.LogMethodEnd(lLogMethodInfo);
            }
        }

        /// <summary>
        /// Tries the three kinds in a fixed order and returns the first valid one, or null. The two
        /// later kinds are built from XNode itself, so their Query is the outer element's text; the
        /// first kind reads the text of its own child element.
        /// </summary>
        internal static cDataHistoryConfigQueryTemplate LoadFromXml(XmlElement XNode, XML.cXmlParser Parser)
        {
            MethodBase lLogMethodInfo = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                lLogMethodInfo = MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(lLogMethodInfo);
            }
            try
            {
                // Returns null when the child element is missing; an invalid result also falls
                // through to the next kind.
                cDataHistoryConfigQueryTemplate lValue = cDataHistoryConfigQueryTemplateNxql.LoadFromXml(XNode, Parser);
                if (lValue?.IsValid ?? false) return lValue;

                // Each attempt runs the base constructor again, re-reading and compressing the
                // outer element's text.
                lValue = new cDataHistoryConfigQueryTemplateM42Pickup(XNode, Parser);
                if (lValue?.IsValid ?? false) return lValue;

                lValue = new cDataHistoryConfigQueryTemplateM42DataQueryItems(XNode, Parser);
                if (lValue?.IsValid ?? false) return lValue;
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex);
            }
            finally
            {
                if (lLogMethodInfo != null) cLogManager.LogMethodEnd(lLogMethodInfo);
            }
            return null;
        }
    }

    /// <summary>
    /// Template whose query text comes from its own child element, with an optional unsigned Limit
    /// attribute.
    /// </summary>
    public class cDataHistoryConfigQueryTemplateNxql : cDataHistoryConfigQueryTemplate
    {
        /// <summary>
        /// uint.MaxValue is used when the Limit attribute is absent.
        /// </summary>
        public readonly uint Limit = uint.MaxValue;
        internal cDataHistoryConfigQueryTemplateNxql(XmlElement XNode, XML.cXmlParser Parser): base(XNode, true, Parser)
        {
            if (!IsValid) return;

            Limit = XML.cXmlParser.GetUnsignedIntegerFromXmlAttribute(XNode, "Limit", Limit);
            IsValid = true;
        }

        /// <summary>
        /// Returns null when XNode has no such child element or construction throws; otherwise it
        /// returns the new object, valid or not.
        /// </summary>
        internal static cDataHistoryConfigQueryTemplateNxql LoadFromXml(XmlElement XNode, XML.cXmlParser Parser)
        {
            try
            {
                XmlElement lNode = XNode.SelectSingleNode("Nexthink-NXQL-Template") as XmlElement;
                if (lNode != null)
                {
                    Parser.EnterElement("Nexthink-NXQL-Template");
                    cDataHistoryConfigQueryTemplateNxql lValue = new cDataHistoryConfigQueryTemplateNxql(lNode, Parser);
                    Parser.LeaveElement("Nexthink-NXQL-Template");
                    return lValue;
                }
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex);
            }
            finally
            {
            }
            return null;
        }
    }

    /// <summary>
    /// Template that is valid only when the element has a pickup child with a non-empty PickupName;
    /// FilteredGroup and Sorting are optional.
    /// </summary>
    public class cDataHistoryConfigQueryTemplateM42Pickup : cDataHistoryConfigQueryTemplate
    {
        public enum enumSorting
        {
            unknown,
            byPosition,
            byName
        }

        public string PickupName { get; private set; } = null;

        /// <summary>
        /// -1 when the FilteredGroup attribute is missing.
        /// </summary>
        public int FilteredGroup { get; private set; } = -1;

        /// <summary>
        /// Defaults to unknown when the Sorting attribute is not given.
        /// </summary>
        public enumSorting Sorting { get; private set; } = enumSorting.unknown;
        internal cDataHistoryConfigQueryTemplateM42Pickup(XmlElement XNode, XML.cXmlParser Parser) : base(XNode, true, Parser)
        {
            // Keeps the base result if reading the text failed. Otherwise validity is reset, so
            // only a complete child element makes this template valid.
            if (!IsValid) return;
            IsValid = false;

            XmlElement lElement = XNode.SelectSingleNode("Matrix42-Pickup-Template") as XmlElement;
            if (lElement != null)
            {
                Parser.EnterElement("Matrix42-Pickup-Template");

                PickupName = XML.cXmlParser.GetStringFromXmlAttribute(lElement, "PickupName", null);
                if (string.IsNullOrEmpty(PickupName)) return;

                FilteredGroup = XML.cXmlParser.GetIntegerFromXmlAttribute(lElement, "FilteredGroup", -1);
                Sorting = XML.cXmlParser.GetEnumFromAttribute<cDataHistoryConfigQueryTemplateM42Pickup.enumSorting>(lElement, "Sorting", enumSorting.unknown);

                Parser.LeaveElement("Matrix42-Pickup-Template");

                IsValid = true;
            }
        }
    }

    /// <summary>
    /// Template that is valid only when its child element names an entity class and at least one
    /// entity type string; OrderBy, WhereExpression and DataQueryName are optional.
    /// </summary>
    public class cDataHistoryConfigQueryTemplateM42DataQueryItems : cDataHistoryConfigQueryTemplate
    {
        public string EntityClassName { get; private set; } = null;

        public List<string> EntityTypeNames { get; private set; } = null;

        public string OrderBy { get; private set; } = null;

        public string WhereExpression { get; private set; } = null;

        public string DataQueryName { get; private set; } = null;

        internal cDataHistoryConfigQueryTemplateM42DataQueryItems(XmlElement XNode, XML.cXmlParser Parser) : base(XNode, true, Parser)
        {
            if (!IsValid) return;
            IsValid = false;

            XmlElement lElement = XNode.SelectSingleNode("Matrix42-DataQueryItems-Template") as XmlElement;
            if (lElement != null)
            {
                Parser.EnterElement("Matrix42-DataQueryItems-Template");

                EntityClassName = XML.cXmlParser.GetStringFromXmlAttribute(lElement, "EntityClassName", null);
                // Every early return first leaves the child element on the parser, so the enter
                // and leave calls stay paired.
                if (string.IsNullOrEmpty(EntityClassName)) { Parser.LeaveElement("Matrix42-DataQueryItems-Template"); return; }

                string lEntityTypeNames = XML.cXmlParser.GetStringFromXmlAttribute(lElement, "EntityTypeNames", null);
                if (string.IsNullOrEmpty(lEntityTypeNames)) { Parser.LeaveElement("Matrix42-DataQueryItems-Template"); return; }

                // Names are separated by single spaces, and empty pieces from repeated spaces are
                // skipped; for example, 'A  B' gives A and B. An attribute made only of spaces
                // yields an empty list while still passing the checks.
                string[] lEntityTypeNamesArray = lEntityTypeNames.Split(' ');
                if (lEntityTypeNamesArray.Length == 0) { Parser.LeaveElement("Matrix42-DataQueryItems-Template"); return; }

                EntityTypeNames = new List<string>(lEntityTypeNamesArray.Length);
                foreach (string lEntityTypeName in lEntityTypeNamesArray)
                {
                    string lEntityTypeNameTrimmed = lEntityTypeName.Trim();
                    if (!string.IsNullOrEmpty(lEntityTypeNameTrimmed)) EntityTypeNames.Add(lEntityTypeNameTrimmed);
                }

                OrderBy = XML.cXmlParser.GetStringFromXmlAttribute(lElement, "OrderBy", null);
                WhereExpression = XML.cXmlParser.GetStringFromXmlAttribute(lElement, "WhereExpression", null);
                DataQueryName = XML.cXmlParser.GetStringFromXmlAttribute(lElement, "DataQueryName", null);

                Parser.LeaveElement("Matrix42-DataQueryItems-Template");

                IsValid = true;
            }
        }
    }

    /// <summary>
    /// Named index of a table: an ordered list of columns, optionally unique. Reference resolution
    /// compares columns against this order.
    /// </summary>
    public class cDataHistoryConfigTableIndex
    {
        public string Name;

        public bool Unique = false;

        public List<cDataHistoryConfigColumnBase> Columns = new List<cDataHistoryConfigColumnBase>();

    }

    /// <summary>
    /// Foreign reference from a table to another table. The constructor collects local columns by
    /// name. Resolve, called with all tables, links them to the foreign table's key columns or a
    /// named index and checks that the types match.
    /// </summary>
    public class cDataHistoryConfigTableReferenceInfo : XML.IConfigNodeValidation
    {
        public bool IsValid { get; private set; } = false;

        public string ForeignTableName { get; private set; } = null;

        public cDataHistoryConfigTable ForeignTable { get; private set; } = null;

        public string ForeignIndexName { get; private set; } = null;

        public cDataHistoryConfigTableIndex ReferencedIndex { get; private set; } = null;

        public List<cDataHistoryConfigColumnBase> Columns { get; private set; } = new List<cDataHistoryConfigColumnBase>();

        public List<cDataHistoryConfigColumnBase> ReferencedColumns { get; private set; } = new List<cDataHistoryConfigColumnBase>();

        /// <summary>
        /// XLine and XCol store the parser position at construction. Resolve receives no element,
        /// so it reports its errors at these coordinates.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        private readonly int XLine = 0;

        [Newtonsoft.Json.JsonIgnore]
        private readonly int XCol = 0;
        internal cDataHistoryConfigTableReferenceInfo(XmlElement XNode, cDataHistoryConfigTable Table, XML.cXmlParser Parser)
        {
            try
            {
                XLine = Parser.currentNode.Line;
                XCol = Parser.currentNode.Column;
                // GetAttribute returns an empty string for a missing attribute, which this check
                // treats like an empty value.
                ForeignTableName = XNode.GetAttribute("ForeignTable");
                if (string.IsNullOrEmpty(ForeignTableName)) {
                    Parser.AddMessage(XNode, "The element <" + XNode.Name + "> has no valid 'Table' attribute.", LogLevels.Warning);
                    return;
                }

                string lForeignColumns = XNode.GetAttribute("Columns");
                if (string.IsNullOrEmpty(lForeignColumns))
                {
                    Parser.AddMessage(XNode, "The element <" + XNode.Name + "> with Name='" + ForeignTableName +  "' has no valid 'Reference' attribute.", LogLevels.Warning);
                    return;
                }

                // Each name must be a column of the owning table and may occur only once. On the
                // first unknown or repeated name, the list is cleared and reading stops.
                string[] lForeignColumnsArray = lForeignColumns.Split(new char[] { ' ' });
                Columns.Clear();
                foreach (string lForeignColumn in lForeignColumnsArray)
                {
                    string lForeignColumnTrimmed = lForeignColumn.Trim();
                    if (string.IsNullOrWhiteSpace(lForeignColumnTrimmed))
                    {
                        continue;
                    }
                    cDataHistoryConfigColumnBase Column;
                    if (!Table.Columns.TryGetValue(lForeignColumnTrimmed, out Column))
                    {
                        Parser.AddMessage(XNode, "The element <" + XNode.Name + "> with Name='" + ForeignTableName + "' contains a non existing element '" + lForeignColumnTrimmed + "' within the 'Reference' attribute.", LogLevels.Warning);
                        Columns.Clear();
                        break;
                    }
                    if (Columns.Contains(Column))
                    {
                        Parser.AddMessage(XNode, "The element <" + XNode.Name + "> with Name='" + ForeignTableName + "' contains a duplicated element '" + lForeignColumnTrimmed + "' within the 'Reference' attribute.", LogLevels.Warning);
                        Columns.Clear();
                        break;
                    }
                    Columns.Add(Column);
                }

                // Optional; when it is empty, Resolve compares against the foreign table's key
                // columns.
                ForeignIndexName = XNode.GetAttribute("ForeignIndex");

                IsValid = true;
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex);
            }
            finally
            {
            }
        }

        /// <summary>
        /// Looks up the foreign table and optional index by name, then compares columns pairwise in
        /// order; for example, local A B against foreign key X Y checks A with X and B with Y.
        /// Returns false on any unknown name, count mismatch or incompatible pair. The Foreign
        /// properties are only set on success, and IsValid is reset first, so a failed run leaves
        /// the reference invalid.
        /// </summary>
        internal bool Resolve(cDataHistoryConfigTable Table, Dictionary<string, cDataHistoryConfigTable> AllTables, XML.cXmlParser Parser)
        {
            IsValid = false;
            try
            {
                if (!AllTables.TryGetValue(ForeignTableName, out cDataHistoryConfigTable lForeignTable)) return false;

                cDataHistoryConfigTableIndex lForeignIndex = null;
                // A named index that does not exist fails without a message, as does an unknown
                // foreign table above.
                if (!string.IsNullOrEmpty(ForeignIndexName)) if (!lForeignTable.Indexes.TryGetValue(ForeignIndexName, out lForeignIndex)) return false;

                List<cDataHistoryConfigColumnBase> lForeignColumns = new List<cDataHistoryConfigColumnBase>();
                if (lForeignIndex == null) lForeignColumns.AddRange(lForeignTable.KeyColumns);
                else lForeignColumns.AddRange(lForeignIndex.Columns);

                // An empty Columns list, as left by a bad name in the constructor, fails here
                // unless the foreign side also has no columns.
                if (lForeignColumns.Count != Columns.Count)
                {
                    Parser.AddMessage(XLine, XCol, string.Format("The number of referenced columns of table '{0}' does not match the number of referenced foreign columns of table '{1}'.", Table.Name, lForeignTable.Name), LogLevels.Error);
                    return false;
                }

                List<cDataHistoryConfigColumnBase>.Enumerator lForeignColumnEnumerator = lForeignColumns.GetEnumerator();
                foreach (cDataHistoryConfigColumnBase lColumn in Columns)
                {
                    if (!lForeignColumnEnumerator.MoveNext()) { return false; }

                    cDataHistoryConfigColumnBase lForeignColumn = lForeignColumnEnumerator.Current;

                    if (!cDataHistoryConfigClusters.CheckColumnCompatibility(lColumn, lForeignColumn))
                    {
                        Parser.AddMessage(XLine, XCol, string.Format("The column type or cardinal of column '{0}' in table '{1}' does not match the referenced foreign column '{2}' of table '{3}'.", lColumn.Name, Table.Name, lForeignColumn.Name, lForeignTable.Name), LogLevels.Error);
                        return false;
                    }
                }

                ForeignTable = lForeignTable;
                ReferencedIndex = lForeignIndex;
                ReferencedColumns = lForeignColumns;
                IsValid = true;
                return true;
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex);
            }
            return false;
        }
    }

    /// <summary>
    /// Table type with no members of its own; it differs from cDataHistoryConfigTable only by type.
    /// </summary>
    public class cDataHistoryConfigMainTable : cDataHistoryConfigTable
    {
    }

    /// <summary>
    /// Base for named database connections; the name and validity come from cConfigNodeNamed.
    /// </summary>
    public abstract class cDataHistoryConfigDbConnection : XML.cConfigNodeNamed
    {
        internal cDataHistoryConfigDbConnection(XmlElement XNode, XML.cXmlParser Parser): base(XNode, Parser)
        {
        }

        /// <summary>
        /// Returns a dictionary keyed by connection name, which is empty when the DB-Connections
        /// child or its SQL-Connection elements are missing. Elements are grouped by tag name, then
        /// each one is built by a type picked from that name. Connections are added whether or not
        /// they are valid.
        /// </summary>
        public static Dictionary<string, cDataHistoryConfigDbConnection> LoadListFromXml(XmlElement XNode, XML.cXmlParser Parser, Dictionary<string, cCredential> Credentials)
        {
            MethodBase lLogMethodInfo = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                lLogMethodInfo = MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(lLogMethodInfo);
            }

            Dictionary<string, cDataHistoryConfigDbConnection> Connections = new Dictionary<string, cDataHistoryConfigDbConnection>();

            try
            {

                XmlNode lRoot = XNode;

                lRoot = XNode.SelectSingleNode("DB-Connections");
                if (lRoot == null)
                {
                    Parser.AddMessage(XNode, "The <" + XNode.Name + "> does not contain a element 'DB-Connections'", LogLevels.Error);
                    return Connections;
                }

                Parser.EnterElement("DB-Connections");


                // Only SQL-Connection children are selected, so the grouping below holds at most
                // one tag name.
                XmlNodeList lDbConnections = lRoot.SelectNodes("SQL-Connection");

                Dictionary<string, List<XmlElement>> lElementsPerName = new Dictionary<string, List<XmlElement>>();
                foreach (XmlNode lConnectionNode in lDbConnections)
                {
                    XmlElement lDbConnectionElement = lConnectionNode as XmlElement;
                    if (lDbConnectionElement == null) continue;

                    if (!lElementsPerName.TryGetValue(lDbConnectionElement.Name, out List<XmlElement> lConnectionsList))
                    {
                        lConnectionsList = new List<XmlElement>() { lDbConnectionElement };
                        lElementsPerName.Add(lDbConnectionElement.Name, lConnectionsList);
                    }
                    else
                        lConnectionsList.Add(lDbConnectionElement);
                }

                if (lElementsPerName.Count == 0)
                {
                    Parser.AddMessage(XNode, "No valid DB connection entries could be found in the infrastructure configuration.", LogLevels.Error);
                    return Connections;
                }

                foreach (KeyValuePair<string, List<XmlElement>> lKvp in lElementsPerName)
                {
                    Parser.EnterElement(lKvp.Key);
                    foreach (XmlElement lXElement in lKvp.Value)
                    {
                        cDataHistoryConfigDbConnection Connection = null;
                        switch (lKvp.Key)
                        {
                            case "SQL-Connection":
                                Connection = new cDataHistoryConfigSqlConnection(lXElement, Credentials, Parser);
                                break;
                            default:
                                Parser.AddMessage(lXElement, "The element '<" + lKvp.Key + ">' is not a valid DB connection element.", LogLevels.Error);
                                break;
                        }
                        // Dictionary.Add throws on a repeated name; the catch below logs it, and
                        // the connections added before that are returned.
                        if (Connection != null) Connections.Add(Connection.Name, Connection);
                        Parser.SelectElementNext();
                    }
                    Parser.LeaveElement(lKvp.Key);
                }

            }
            catch (Exception ex)
            {
                cLogManager.DefaultLogger.LogException(ex);
            }
            finally
            {
                Parser.LeaveElement("DB-Connections");
                if (lLogMethodInfo != null) cLogManager.LogMethodEnd(lLogMethodInfo);
            }
            return Connections;
        }
    }

    /// <summary>
    /// SQL connection settings read from attributes. Server, Database and a resolvable Credential
    /// are required; Instance and Timeout are optional.
    /// </summary>
    public class cDataHistoryConfigSqlConnection : cDataHistoryConfigDbConnection
    {
        public bool NativeAccount { get; private set; }

        public string Server { get; private set; }

        public string Instance { get; private set; }

        public string Database { get; private set; }

        public cCredential Credential { get; private set; } = null;

        public int Timeout { get; private set; } = -1;
        internal cDataHistoryConfigSqlConnection(XmlElement XNode, Dictionary<string, cCredential> Credentials, XML.cXmlParser Parser) : base(XNode, Parser)
        {
            try
            {
                // Nothing is read if the named base already found the element invalid.
                if (!IsValid) return;
                IsValid = false;

                NativeAccount = XML.cXmlParser.GetBoolFromXmlAttribute(XNode, "NativeAccount");
                Server = XML.cXmlParser.GetStringFromXmlAttribute(XNode, "Server", null);
                if (string.IsNullOrWhiteSpace(Server))
                {
                    Parser.AddInvalidAttribute(XNode, Name, "Server", LogLevels.Error);
                    return;
                }

                Instance = XML.cXmlParser.GetStringFromXmlAttribute(XNode, "Instance", null);
                Database = XML.cXmlParser.GetStringFromXmlAttribute(XNode, "Database", null);
                if (string.IsNullOrWhiteSpace(Database))
                {
                    Parser.AddInvalidAttribute(XNode, Name, "Database", LogLevels.Error);
                    return;
                }

                string lCredentialName = XML.cXmlParser.GetStringFromXmlAttribute(XNode, "Credential", null);
                if (string.IsNullOrWhiteSpace(lCredentialName))
                {
                    Parser.AddInvalidAttribute(XNode, Name, "Credential", LogLevels.Error);
                    return;
                }
                // The name is matched against the credentials dictionary passed in by
                // LoadListFromXml; an unknown name leaves the connection invalid.
                if (!Credentials.TryGetValue(lCredentialName, out cCredential lCredential))
                {
                    Parser.AddMessage(XNode, "The credential attribute value '" + lCredentialName + "' of the element <" + XNode.Name + "> coud not be resolved.", LogLevels.Error);
                    return;
                }
                else
                {
                    Credential = lCredential;
                }

                // A missing attribute gives -1, and any value below -1, such as -5, is raised to
                // -1, so the range is -1 and up.
                Timeout = XML.cXmlParser.GetIntegerFromXmlAttribute(XNode, "Timeout", -1);
                if (Timeout < -1) Timeout = -1;

                IsValid = true;
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex);
            }
        }
    }
}
