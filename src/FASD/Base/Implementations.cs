/*
 * Defines the data objects passed between the Web API and the cockpit, together with a few helpers
 * that act on them. Search results are turned into relations that carry an identity list and extra
 * info, and staged relations copy the info of matching search results into themselves. Health card
 * raw data is a set of tables keyed by name, with column values stored as untyped objects. The
 * static Get* methods turn those objects into typed values and fall back to a default when they
 * cannot. Errors inside the helpers are logged through cLogManager and not rethrown.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using LORDALIX.Logging;
using System.Web;
using System.Linq;
using System.DirectoryServices.AccountManagement;

namespace LORDALIX.FASD.Base
{
    /// <summary>
    /// Wraps a single HealthStatus; the parameterless constructor leaves Status at the enum's
    /// default value.
    /// </summary>
    public class HealthInformation
    {
        public HealthStatus Status { get; set; }

        public HealthInformation() { }
        public HealthInformation(HealthStatus status)
        {
            Status = status;
        }
    }

    /// <summary>
    /// Connection metadata. Until it is set, ConfigRevision is 0, authorisation support is off and
    /// the web server status is starting; WebServerStatus is a public field, not a property.
    /// </summary>
    public class cFasdApiConnectionInfo
    {
        public String ServerVersion { get; set; }
        public String MinCockpitVersion { get; set; }
        public UInt64 ConfigRevision { get; set; } = 0;
        public bool SupportAuthorisation { get; set; } = false;
        public enumWebServerStatus WebServerStatus = enumWebServerStatus.starting;

        [Obsolete("This property is no longer used and will be removed in future versions.")]
        public enumShowDocumentCaseDialog showDocumentCaseDialog { get; set; } = enumShowDocumentCaseDialog.ifRequired;
    }
    /// <summary>
    /// Configuration container whose three parts all stay null until they are assigned.
    /// </summary>
    public class cCockpitConfiguration
    {
        /// <summary>
        /// The shared static instance is marked JsonIgnore, so serializing an object of this class
        /// covers only the three configuration parts.
        /// </summary>
        [JsonIgnore] public static cCockpitConfiguration Instance { get; set; }
        
        public cAgentApiConfiguration agentApiConfiguration { get; set; } = null;
        public cM42ServerConfiguration m42ServerConfiguration { get; set; } = null;
        public LORDALIX.Configuration.cConfigHelperParameterList GlobalConfig { get; set; } = null;
    }
    public class cAgentApiConfiguration
    {
        public String LogonUrl { get; set; }
        public String ApiUrl { get; set; }
        public String ClientId { get; set; }
        public String ClientSecret { get; set; }
        /// <summary>
        /// Nullable, so an absent organization code stays null instead of becoming 0.
        /// </summary>
        public int? OrganizationCode { get; set; }
    }
    public class cM42ServerConfiguration
    {
        public String Server { get; set; }
        public string DisplayName { get; set; } = null;
    }

    /// <summary>
    /// Common fields of a search hit, shared by plain entries and relations.
    /// </summary>
    public abstract class cFasdApiSearchResultBase
    {
        public enumF4sdSearchResultClass Type { get; set; }
        public String Name { get; set; }
        public String DisplayName { get; set; }

        /// <summary>
        /// Maps only the User and Computer information classes; every other class, including
        /// Unknown, yields the Unknown search result class.
        /// </summary>
        public static enumF4sdSearchResultClass getSearchClass(enumFasdInformationClass infoClass)
        {
            switch (infoClass)
            {
                case enumFasdInformationClass.User: 
                    return enumF4sdSearchResultClass.User;
                case enumFasdInformationClass.Computer:
                    return enumF4sdSearchResultClass.Computer;
            }
            return enumF4sdSearchResultClass.Unknown; 
        }
        public Guid id { get; set; }
        /// <summary>
        /// Returns DisplayName as it is, so the result is null when no display name was set.
        /// </summary>
        public override string ToString()
        {
            return DisplayName;
        }
        public enumF4sdSearchResultStatus Status { get; set; } = enumF4sdSearchResultStatus.Unknown;
        public Dictionary<string, string> Infos { get; set; } = null;

        /// <summary>
        /// Each instance gets a fresh Guid when it is created, independent of id.
        /// </summary>
        public Guid refId = Guid.NewGuid();
    }

    public sealed class cFasdApiSearchResultEntry : cFasdApiSearchResultBase
    {
    }

    /// <summary>
    /// Lists of search entries keyed by string.
    /// </summary>
    public class cFasdApiSearchResultCollection : Dictionary<string, List<cFasdApiSearchResultEntry>> { }

    public class cF4sdIdentityList : List<cF4sdIdentityEntry>
    {
        /// <summary>
        /// Builds a new list that holds entry.CreateCopy() of each entry in the same order, so
        /// adding or removing entries in the clone leaves this list unchanged.
        /// </summary>
        public cF4sdIdentityList Clone()
        {
            cF4sdIdentityList list = new cF4sdIdentityList();
            foreach (cF4sdIdentityEntry entry in this)
                list.Add(entry.CreateCopy());

            return list;
        }

        /// <summary>
        /// A new Guid per list instance, so a clone gets its own value.
        /// </summary>
        private Guid refId = Guid.NewGuid();
    }
    public class cF4sdApiSearchResultRelation : cFasdApiSearchResultBase
    {
        public cF4sdApiSearchResultRelation() { }
        /// <summary>
        /// Wraps one search entry as a relation whose single identity is built from the entry's
        /// type and id; usage data starts at DateTime.MinValue and 0.0.
        /// </summary>
        public cF4sdApiSearchResultRelation(cFasdApiSearchResultEntry seachResult)
        {
            this.Type = seachResult.Type;
            this.Name = seachResult.Name;
            this.DisplayName = seachResult.DisplayName;
            this.id = seachResult.id;
            this.Status = seachResult.Status;
            // Assigns the same Infos dictionary reference, so later edits to the relation's Infos
            // also show in the source entry.
            this.Infos = seachResult.Infos;
            this.LastUsed = DateTime.MinValue;
            this.UsingLevel = 0.0;
            this.Identities = new cF4sdIdentityList()
            {
                new cF4sdIdentityEntry()
                {
                    Class = cF4sdIdentityEntry.GetFromSearchResult(seachResult.Type),
                    Id = seachResult.id
                }
            };
        }
        public DateTime LastUsed { get; set; }
        public double UsingLevel { get; set; }
        public cF4sdIdentityList Identities { get; set; } = null;

        /// <summary>
        /// Writes the relation, its identities and its infos as one list of lines at the given
        /// level; a null or empty message is replaced by a default header.
        /// </summary>
        public void LogIt(LogLevels LogLevel, String _msg = null)
        {
            if (String.IsNullOrEmpty(_msg))
                _msg = "search result relation found:";
            List<string> msgs = new List<string>() {
                _msg,
                $"type = {Type}",
                $"name = {DisplayName}",
                $"id = {id}",
                $"status = {Status}",
                $"last used = {LastUsed}",
                $"using level = {UsingLevel}",
            };

            if (Identities != null && Identities.Count > 0)
            {
                msgs.Add($"identities:");
                foreach (cF4sdIdentityEntry entry in Identities)
                    msgs.Add($"  id={entry.Id}, class={entry.Class}, agentId={entry.agentId}");
            }
            else msgs.Add("identities: -none-");

            if (Infos != null && Infos.Count > 0)
            {
                msgs.Add($"infos:");
                foreach (var entry in Infos)
                    msgs.Add($"  {entry.Key}={entry.Value}");
            }
            else msgs.Add("infos: -none-");

            // The whole list is passed in a single LogList call.
            cLogManager.DefaultLogger.LogList(LogLevel, msgs);
        }

        /// <summary>
        /// Two relations are equal when id, Type and Name match and their identity lists agree in
        /// Class and Id position by position; DisplayName, Status, Infos and usage data are
        /// ignored.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is cF4sdApiSearchResultRelation relation))
                return false;

            if (id != relation.id ||
                Type != relation.Type ||
                Name != relation.Name)
                return false;

            // Both lists null counts as equal.
            if (Identities == null && relation.Identities == null)
                return true;

            // If only one list is null, the null-conditional Count gives null against a number and
            // the method returns false, so the loop below never sees a null list.
            if (Identities?.Count != relation.Identities?.Count)
                return false;

            // Order matters: lists [A, B] and [B, A] are not equal.
            for (int i = 0; i < Identities.Count; i++)
            {
                cF4sdIdentityEntry i1 = Identities[i];
                cF4sdIdentityEntry i2 = relation.Identities[i];

                if (i1.Class != i2.Class)
                    return false;

                if (i1.Id != i2.Id)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Hashes only id and Type, fields that Equals also compares, so equal relations always get
        /// equal hash codes; unchecked lets the multiply-and-add wrap around instead of throwing.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 17;
                hash = hash * 23 + id.GetHashCode();
                hash = hash * 23 + Type.GetHashCode();
                return hash;
            }
        }
    }

    /// <summary>
    /// Ticket for a staged search; Id stays Guid.Empty until it is assigned.
    /// </summary>
    public class cF4sdStagedSearchResultRelationTaskId
    {
        public Guid Id { get; set; } = Guid.Empty;

        /**
         * Information classes whose search results with the corresponding information type should be
         * fetched from the Web API.
         */
        public HashSet<enumFasdInformationClass> PendingInformationClasses { get; set; } = new HashSet<enumFasdInformationClass>();
    }

    /// <summary>
    /// Relations found so far, plus the information classes whose results are still to be fetched.
    /// </summary>
    public class cF4sdStagedSearchResultRelations
    {
        public IEnumerable<cF4sdApiSearchResultRelation> Relations { get; set; }

        /// <summary>
        /// For each relation, finds the first search result whose id equals the Id of any of the
        /// relation's identities and copies that result's infos into the relation.
        /// </summary>
        public void MergeAsRelationInfosWith(IEnumerable<cFasdApiSearchResultEntry> searchResults)
        {
            // Any exception, such as a null Relations or Identities, is logged and ends the loop,
            // so relations after the failing one are left unchanged.
            try
            {
                foreach (cF4sdApiSearchResultRelation relation in Relations)
                {
                    if (relation.Infos == null) relation.Infos = new Dictionary<string, string>();

                    // Clamps UsingLevel into 0..1, for example 1.7 becomes 1 and -0.2 becomes 0;
                    // this happens even when no matching result is found.
                    relation.UsingLevel = Math.Max(Math.Min(relation.UsingLevel, 1), 0);

                    cFasdApiSearchResultEntry searchResult = searchResults.FirstOrDefault(searchResult =>
                        relation.Identities.Any(identity => identity.Id.Equals(searchResult.id)));

                    // A relation without a match, or whose match has no infos, keeps its Infos as
                    // they are (an empty dictionary if they were null).
                    if (searchResult?.Infos == null)
                        continue;

                    foreach (var info in searchResult.Infos)
                    {
                        // The prefix keeps these keys apart from the relation's own infos; for
                        // example key "os" is stored as "relation_os", and a second merge
                        // overwrites the earlier value.
                        relation.Infos["relation_" + info.Key] = info.Value;
                    }
                }
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex);
            }
        }

        /// <summary>
        /// True when the pending set is null or empty.
        /// </summary>
        public bool IsComplete { get => PendingInformationClasses == null || PendingInformationClasses.Count == 0;  }

        /**
         * Information classes still pending, which corresponding search results need to be fetched 
         * from the Web API.
         */
        public HashSet<enumFasdInformationClass> PendingInformationClasses { get; set; } = new HashSet<enumFasdInformationClass>();
    }

    public class cF4sdHealthCardRawDataRequest
    {
        public List<String> Tables { get; set; }
        public cF4sdIdentityList Identities { get; set; }
        /// <summary>
        /// The two values are sent as they are; this class does not check them.
        /// </summary>
        public int MaxAge { get; set; }
        public DateTime RefTime { get; set; }
    }

    public class cF4sdHealthSelectionDataRequest
    {
        public String Table { get; set; }
        public cF4sdIdentityList Identities { get; set; }

        /**
         * List of filter parameters (strings).
         */
        public List<String> FilterParams { get; set; } = new List<String>();

        /**
         * A search string, if present, only results matching this search string should be returned by
         * the server.
         */
        public String Search { get; set; } = null;

        /**
         * Indiciates whether a new search should be performed or if the next "page" should be retrieved.
         */
        public Boolean ResetFilter { get; set; } = false;

        /**
         * A value defining the page size, which defines the maximum number of results to be returned
         * by a single request.
         */
        public int PageSize { get; set; } = 50;

        /**
         * The page index, defining what search results should be displayed, e.g. if the page-size
         * is fixed at 50, (Page = 1) would lead to the return of search results ranging from
         * index 50 to 99. 
         */
        public int Page { get; set; } = 0;
    }
    
    /// <summary>
    /// Raw health card data: tables keyed by name, each column holding its values as objects.
    /// </summary>
    public class cF4SDHealthCardRawData
    {
        public Guid Id { get; set; }
        public Dictionary<String, cHealthCardTable> Tables { get; set; } = new Dictionary<string, cHealthCardTable>();
        public class cHealthCardTableColumn
        {
            /// <summary>
            /// Back reference to the owning table, excluded from JSON because the table already
            /// contains the column.
            /// </summary>
            [JsonIgnore] public readonly cHealthCardTable Table;
            public String ColumnName { get; set; }
            public List<object> Values { get; set; } = new List<object>();
            public bool IsIncomplete { get; set; } = false;
            public bool IsWritable { get; set; } = false;

            public cHealthCardTableColumn(cHealthCardTable table) { Table = table; }
        }

        public class cHealthCardTable
        {
            public String Name { get; set; }
            public bool IsStatic { get; set; }
            public int StartingIndex { get; set; } = 0;
            public DateTime[,] TimeFrames { get; set; }
            public bool IsIncomplete { get; set; } = false;
            public eDataHistoryTableType TableType { get; set; } = eDataHistoryTableType.Unknown;
            public enumFasdInformationClass InformationClass { get; set; } = enumFasdInformationClass.Unknown;
            public enumDataHistoryOrigin Origin { get; set; } = enumDataHistoryOrigin.Unknown;
            public Dictionary<string, cHealthCardTableColumn> Columns { get; set; } = new Dictionary<String, cHealthCardTableColumn>();
            /// <summary>
            /// When set, GetTableByName with isStatic uses the table of this name in place of this
            /// one.
            /// </summary>
            public String AlternateStaticTable = null;
        }

        public class cHealthCardDetailsTable
        {
            public string Name { get; set; }
            public List<string> Columns { get; set; }
            /// <summary>
            /// Rows grouped by an integer key; each row is an object array with one slot per entry
            /// in Columns.
            /// </summary>
            public Dictionary<int, List<object[]>> Values { get; set; }
            public bool IsStatic { get; set; }
            public eDataHistoryTableType TableType { get; set; } = eDataHistoryTableType.Unknown;
            public enumFasdInformationClass InformationClass { get; set; } = enumFasdInformationClass.Unknown;
            public enumDataHistoryOrigin Origin { get; set; } = enumDataHistoryOrigin.Unknown;
            public string VisualisationType { get; set; } = null;
            public int MaxRows { get; set; } = 0;
            public string SortColumn { get; set; } = null;
            public bool SortDescending { get; set; } = false;
        }

        /// <summary>
        /// A column of a details table that is filled value by value (session based tables): it
        /// enters its name in the table's Columns, and the n-th value added goes into the n-th row
        /// of Values[0] at the column's position.
        /// </summary>
        public class cHealthCardDetailsTableColumn
        {
            [JsonIgnore] public readonly cHealthCardDetailsTable Table;
            public readonly string ColumnName;
            public readonly cValues Values;

            /// <summary>
            /// Registers the column's name in the table at construction time, so the column's
            /// position is its index in Columns.
            /// </summary>
            public cHealthCardDetailsTableColumn(cHealthCardDetailsTable table, string columnName)
            {
                Table = table;
                ColumnName = columnName;
                (table.Columns ??= new List<string>()).Add(columnName);
                // Created after the name is added, so Add can find the column's index.
                Values = new cValues(this);
            }

            public class cValues
            {
                private readonly cHealthCardDetailsTableColumn Column;
                public int Count { get; private set; } = 0;

                internal cValues(cHealthCardDetailsTableColumn column) { Column = column; }

                /// <summary>
                /// Each column counts its own values, so the n-th call on a column fills row n;
                /// columns created after rows exist do not widen those rows.
                /// </summary>
                public void Add(object Value)
                {
                    var table = Column.Table;
                    table.Values ??= new Dictionary<int, List<object[]>>();
                    // Creates the key-0 row list on first use.
                    if (!table.Values.TryGetValue(0, out var rows)) table.Values[0] = rows = new List<object[]>();
                    // A new row is added only when this column is ahead of every other column, and
                    // it is sized to the column count at that moment. For example, with columns A
                    // and B, A.Add(x) creates row 0 and B.Add(y) then fills slot 1 of that row.
                    if (rows.Count <= Count) rows.Add(new object[table.Columns.Count]);
                    // IndexOf returns the first match, so two columns with the same name share one
                    // slot.
                    rows[Count++][table.Columns.IndexOf(Column.ColumnName)] = Value;
                }
            }
        }

        /// <summary>
        /// Merges into this object and returns it rather than a copy; a null argument returns this
        /// unchanged.
        /// </summary>
        public cF4SDHealthCardRawData Combine(cF4SDHealthCardRawData newRawData)
        {
            cF4SDHealthCardRawData result = this;
            try
            {
                if (newRawData == null)
                    return result;

                // The incoming Id always replaces the current one.
                result.Id = newRawData.Id;

                foreach (var table in newRawData.Tables)
                {
                    // Existing tables win: a table whose name is already present is not replaced
                    // or merged, and new tables are added by reference.
                    if (!result.Tables.ContainsKey(table.Key))
                        result.Tables.Add(table.Key, table.Value);
                }
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex);
            }
            return result;
        }

        /// <summary>
        /// A table counts as empty when every value in every column is null; a table with no
        /// columns or only value-less columns is empty too.
        /// </summary>
        private bool IsTableEmpty(KeyValuePair<string, cHealthCardTable> table)
        {
            bool isEmpty = false;
            try
            {
                return table.Value.Columns.All(column => column.Value.Values.All(value => value == null));
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex);
            }
            // Reached only if the check threw; the table is then treated as not empty and is kept.
            return isEmpty;
        }

        public void RemoveEmptyTables()
        {
            try
            {
                if (Tables?.Count <= 0)
                    return;

                // The keys are collected into a list first because removing entries while
                // enumerating the dictionary would throw.
                List<String> emptyTables = Tables.Where(table => IsTableEmpty(table)).Select(table => table.Key).ToList();

                emptyTables.ForEach(key => Tables.Remove(key));
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex);
            }
        }

        /// <summary>
        /// Returns null for an empty name, an unknown name or any exception.
        /// </summary>
        public cHealthCardTable GetTableByName(string tableName, bool isStatic)
        {
            try
            {
                if (String.IsNullOrEmpty(tableName))
                    return null;

                if (Tables.TryGetValue(tableName, out cHealthCardTable table))
                {
                    // If the alternate name is missing, TryGetValue sets table to null, so the
                    // method returns null instead of the original table.
                    if (isStatic && !String.IsNullOrEmpty(table.AlternateStaticTable))
                        Tables.TryGetValue(table.AlternateStaticTable, out table);
                    return table;
                }
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex);
            }
            return null;
        }

        /// <summary>
        /// Converts int, long, double or a parsable string to int; null, unparsable strings and
        /// other types give Default.
        /// </summary>
        public static int? GetInteger(object Value, int? Default = null)
        {
            int? returnValue = Default;
            if (Value == null) return returnValue;

            try
            {
                Type valueType;
                valueType = Value.GetType();
                // The int case does not end the chain; the checks below fail for an int, so its
                // value is kept.
                if (Value is int intValue)
                    returnValue = intValue;
                // Convert.ToInt32 rounds a double to the nearest even integer (2.5 becomes 2, 3.5
                // becomes 4) and throws on overflow.
                if (Value is long lValue)
                    returnValue = Convert.ToInt32(lValue);
                else if (Value is double dValue)
                    returnValue = Convert.ToInt32(dValue);
                else if (Value is string dStr)
                {
                    if (int.TryParse(dStr, out int pValue))
                        returnValue = pValue;
                    else returnValue = Default;
                }

            }
            catch (Exception ex)
            {
                // After an overflow returnValue is still Default, so that is what the method
                // returns.
                cLogManager.LogException(ex);
            }
            return returnValue;
        }

        /// <summary>
        /// Same conversion rules as GetInteger, but to long; out-of-range doubles throw, the
        /// exception is logged and Default is returned.
        /// </summary>
        public static long? GetInteger64(object Value, long? Default = null)
        {
            long? returnValue = Default;
            if (Value == null) return returnValue;

            try
            {
                Type valueType;
                valueType = Value.GetType();
                if (Value is long lValue)
                    returnValue = lValue;
                else if (Value is int iValue)
                    returnValue = (long) iValue;
                else if (Value is double dValue)
                    returnValue = Convert.ToInt64(dValue);
                else if (Value is string dStr)
                {
                    if (long.TryParse(dStr, out long pValue))
                        returnValue = pValue;
                    else returnValue = Default;
                }

            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex);
            }
            return returnValue;
        }

        /// <summary>
        /// Converts only int, double and string; null, long and every other type give Default.
        /// </summary>
        public static string GetString(object Value, string Default = null)
        {
            string returnValue = Default;
            try
            {
                if (Value is int intValue)
                    returnValue = Convert.ToString(intValue);
                else if (Value is double dValue)
                    returnValue = Convert.ToString(dValue);
                else if (Value is string sValue)
                    returnValue = sValue;
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex);
            }
            // Convert.ToString(double) uses the current culture, so 1.5 can come back as "1,5".
            return returnValue?.ToString();
        }

        /// <summary>
        /// A Version object is returned as it is, and a string is parsed; Version.TryParse needs at
        /// least major.minor, so "1" gives Default while "1.2" succeeds.
        /// </summary>
        public static Version GetVersion(object Value, Version Default = null)
        {
            Version returnValue = Default;
            if (Value == null) return returnValue;
            if (Value is Version value) return value;

            try
            {
                if (Value is string stringValue)
                {
                    if (Version.TryParse(stringValue, out Version version))
                        returnValue = version;
                }
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex);
            }
            return returnValue;
        }

        /// <summary>
        /// Returns DateTime values unchanged and parses strings with the current culture;
        /// unparsable strings and other types give Default.
        /// </summary>
        public static DateTime? GetDateTime(object Value, DateTime? Default = null)
        {
            if (Value == null) return Default;
            try
            {
                if (Value is DateTime dtValue)
                    return dtValue;
                
                if(Value is string sValue)
                {
                    if (DateTime.TryParse(sValue, out DateTime parsedDateTime))
                    {
                        // SpecifyKind only relabels the parsed value as UTC and does not shift the
                        // clock time.
                        parsedDateTime = DateTime.SpecifyKind(parsedDateTime, DateTimeKind.Utc);
                        return parsedDateTime;
                    }
                    return Default;
                }
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex);
            }
            return Default;
        }

        /// <summary>
        /// Converts int, long, double or a string to double; null and other types give Default.
        /// </summary>
        public static double? GetDouble(object Value, double? Default = null)
        {
            double? returnValue = Default;
            try
            {
                if (Value is int intValue)
                    returnValue = Convert.ToDouble(intValue);
                else if (Value is long longValue)
                    returnValue = Convert.ToDouble(longValue);
                else if (Value is double doubleValue)
                    returnValue = doubleValue;
                else if (Value is string stringValue)
                {
                    // Parsing uses en-US rules with NumberStyles.Any, so "1,234.5" gives 1234.5
                    // whatever the machine's culture is.
                    if (double.TryParse(stringValue, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.GetCultureInfo("en-US").NumberFormat, out double value))
                        returnValue = value;
                    else returnValue = Default;
                }

            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex);
            }
            return returnValue;

        }

    }
    /// <summary>
    /// A partial update: only the members that are not null are applied by ChangeUserInfo.
    /// </summary>
    public class cF4SdUserInfoChange
    {
        public Dictionary<enumAdditionalAuthentication, cF4SDTokenValidityPeriod> ValidLogonsUntil = null;
        public string Token = null;
        public List<String> Roles = null;

        /// <summary>
        /// Changes the given userInfo in place.
        /// </summary>
        public void ChangeUserInfo(cF4sdUserInfo userInfo)
        {
            // A null Token leaves the current token as it is.
            if (Token != null)
                userInfo.Token = Token;
            if(Roles != null)
            {
                // Roles are only added and never removed, and a role that is already present is
                // skipped.
                foreach (string role in Roles)
                    if (!userInfo.Roles.Contains(role))
                        userInfo.Roles.Add(role);
            }
            if(ValidLogonsUntil != null)
            {
                foreach(var logon in ValidLogonsUntil)
                {
                    // The target dictionary is created only when there is at least one entry to
                    // copy.
                    if (userInfo.ValidLogonsUntil == null)
                        userInfo.ValidLogonsUntil = new Dictionary<enumAdditionalAuthentication, cF4SDTokenValidityPeriod>();

                    // An existing entry for the same authentication kind is overwritten.
                    userInfo.ValidLogonsUntil[logon.Key] = logon.Value;
                }
            }
        }
    }

    /// <summary>
    /// Token registration request; the enums have explicit numeric values, so the numbers stay
    /// fixed if members are reordered.
    /// </summary>
    public class cF4SDTokenRegistration
    {
        public enum enumTokenType
        {
            M42Bearer = 0,
            M42Api = 1
        }

        public enumTokenType TokenType { get; set; }
        public Guid UserId { get; set; }
        public string Name { get; set; }
        public string Name2 { get; set; }
        public string Secret { get; set; }
        public string IdRemote { get; set; }
        public bool AutoCreatePermanent { get; set; } = false;     

        public enum enumSecretType
        {
            Plain = 0,
            Hashed = 1
        }

        /// <summary>
        /// Marks whether Secret holds plain or hashed text; the default is Plain.
        /// </summary>
        public enumSecretType SecretType { get; set; } = enumSecretType.Plain;
    }
}
