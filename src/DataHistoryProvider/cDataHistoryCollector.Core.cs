// cDataHistoryCollector.Core.cs: the part of the collector beside LoadConfigurationAsync - its
// construction, UI messages, the history database environment, scan times and history, connector
// ids, the relation providers and the shared static helpers the modules call.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using LORDALIX.FASD.Base;
using LORDALIX.Logging;
using LORDALIX.XML;
using LORDALIX.DataHistoryProvider.Base.Modules.Citrix;
using SysaRo.DataSources;

namespace LORDALIX.DataHistoryProvider
{
    /// <summary>
    /// The topic is written in brackets in front of each log line, for example
    /// "[ConnectorProcessing] ...".
    /// </summary>
    public enum SupportCaseLogEntryTopic
    {
        General,
        ConnectorProcessing
    }

    /// <summary>
    /// Receives the steps of a support case (what a connector did for a request).
    /// </summary>
    public interface ISupportCaseLogWriter
    {
        void SupportCaseLog_AddInfo(SupportCaseLogEntryTopic Topic, string Text);
        void SupportCaseLog_AddError(SupportCaseLogEntryTopic Topic, string Text);
    }

    public partial class cDataHistoryCollector
    {
        /// <summary>
        /// One row of the GetForeignUserIds query. MainID is the main id the query was run for.
        /// </summary>
        public class cForeignUserInfoEntry
        {
            public Guid Id;
            public string InstanceID;
            public string ForeignID;
            public Guid MainID;
        }

        /// <summary>
        /// The ids a user has in the foreign systems, per origin.
        /// </summary>
        public class cForeignUserInfo : Dictionary<enumDataHistoryOrigin, List<cForeignUserInfoEntry>> { }

        public class cUsageData
        {
            public int id;
            public long duration;
            public DateTime lastEvent;
        }

        /// <summary>
        /// Writes the support case steps to the log.
        /// </summary>
        private class cSupportCaseLogWriter : ISupportCaseLogWriter
        {
            /// <summary>
            /// Nothing is stored: the steps exist only as Info or Error log lines with the topic
            /// prefix.
            /// </summary>
            public void SupportCaseLog_AddInfo(SupportCaseLogEntryTopic Topic, string Text)
            {
                cLogManager.DefaultLogger.LogEntry(LogLevels.Info, "[" + Topic + "] " + Text);
            }

            public void SupportCaseLog_AddError(SupportCaseLogEntryTopic Topic, string Text)
            {
                cLogManager.DefaultLogger.LogEntry(LogLevels.Error, "[" + Topic + "] " + Text);
            }
        }

        public const string constScanHistoryTable = "main-scan-history";

        public bool IsValid { get; private set; } = false;
        public readonly bool autoConnectionCheck = false;
        /// <summary>
        /// When set, every UI message goes to this callback instead of the log.
        /// </summary>
        private readonly DataHistoryUiMessageFunc UiMessageFunc = null;

        public cDataHistoryConfigInfrastructure InfrastructureConfig { get; private set; } = null;
        public cDataHistoryConfigClusters ClusterConfig { get; private set; } = null;
        public cDataHistoryConfigGolabalParameters GlobalParameters { get; private set; } = null;
        /// <summary>
        /// The connection used by the scan times, the scan history, the connector ids and the
        /// cached historic tables.
        /// </summary>
        public cDataHistoryConfigSqlConnection mainDbConnection { get; private set; } = null;

        public readonly cDataHistoryCollectorActiveDirectory ActiveDirectory = null;
        public readonly cDataHistoryCollectorClientAgent F4sdAgent = null;
        public readonly cDataHistoryCollectorTokenCache TokenCache = null;
        public cDataHistoryCollectorM42Wpm M42WpmCollector { get; private set; } = null;
        public cDataHistoryCollectorNxql NxqlCollector { get; private set; } = null;
        public cDataHistoryCollectorCitrix CitrixCollector { get; private set; } = null;

        /// <summary>
        /// Maps each origin to its module. Add throws on a duplicate origin, so each origin can be
        /// registered once through Add.
        /// </summary>
        public readonly Dictionary<enumDataHistoryOrigin, cDataHistoryCollectorModule> Connectors = new Dictionary<enumDataHistoryOrigin, cDataHistoryCollectorModule>();

        /// <summary>
        /// Accessed only under a lock on the list itself, because providers can be registered while
        /// others read it.
        /// </summary>
        private readonly List<ISearchResultRelationProvider> SearchRelationProviders = new List<ISearchResultRelationProvider>();

        /// <summary>
        /// The collector is built as a module of origin Main, and it sets itself as its own
        /// Collector. The Active Directory, agent and token cache modules are created with this
        /// collector as their parent.
        /// </summary>
        public cDataHistoryCollector(DataHistoryUiMessageFunc UiMessageFunc = null, bool autoConnectionCheck = false)
            : base(null, enumDataHistoryOrigin.Main, "Main", null)
        {
            Collector = this;
            this.UiMessageFunc = UiMessageFunc;
            this.autoConnectionCheck = autoConnectionCheck;

            ActiveDirectory = new cDataHistoryCollectorActiveDirectory(this);
            F4sdAgent = new cDataHistoryCollectorClientAgent(this);
            TokenCache = new cDataHistoryCollectorTokenCache(this, null, 0);

            // Only these two modules are registered in the constructor. The token cache is kept as
            // a field and is not part of Connectors.
            Connectors.Add(enumDataHistoryOrigin.ActiveDirectory, ActiveDirectory);
            Connectors.Add(enumDataHistoryOrigin.F4sdAgent, F4sdAgent);
        }

        #region UI messages
        /// <summary>
        /// With a callback, logLevel is not used. Without one, the message is logged with two
        /// spaces per indent level, so indent 2 gives four spaces and a negative indent gives none.
        /// An exception thrown by the callback is logged and not passed on.
        /// </summary>
        public void DoProcessUiMessage(int Indent, string Message, LogLevels logLevel = LogLevels.Info)
        {
            try
            {
                if (UiMessageFunc != null)
                    UiMessageFunc(cDataHistoryUiStatusMessage.Create(Indent, Message));
                else
                    cLogManager.DefaultLogger.LogEntry(logLevel, new string(' ', Math.Max(Indent, 0) * 2) + Message);
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }
        }

        /// <summary>
        /// A null list is ignored, and each parser message is written at its own level.
        /// </summary>
        public void DoProcessUiMessage(int Indent, List<cXmlParserNodeMessage> Messages)
        {
            if (Messages == null) return;
            foreach (var Msg in Messages)
                DoProcessUiMessage(Indent, cXmlParser.GetMessageString(Msg), Msg.Level);
        }
        #endregion

        #region relation providers
        /// <summary>
        /// Null is ignored, and a provider that is already registered (by Equals) is not added
        /// again.
        /// </summary>
        public void RegisterSearchRelationProvider(ISearchResultRelationProvider Provider)
        {
            if (Provider == null) return;
            lock (SearchRelationProviders)
            {
                if (!SearchRelationProviders.Contains(Provider))
                    SearchRelationProviders.Add(Provider);
            }
        }

        /// <summary>
        /// The collector itself is left out, so that its own relation calls cannot recurse into it.
        /// The copy lets callers use the providers outside the lock.
        /// </summary>
        private List<ISearchResultRelationProvider> GetOtherRelationProviders()
        {
            lock (SearchRelationProviders)
                return SearchRelationProviders.Where(P => !ReferenceEquals(P, this)).ToList();
        }

        /// <summary>
        /// The union over all other providers, skipping providers that return null.
        /// </summary>
        public HashSet<enumFasdInformationClass> GetSupportedInformationClasses()
        {
            var RetVal = new HashSet<enumFasdInformationClass>();
            foreach (var Provider in GetOtherRelationProviders())
            {
                var Classes = Provider.GetSupportedInformationClasses();
                if (Classes != null) RetVal.UnionWith(Classes);
            }
            return RetVal;
        }

        /// <summary>
        /// Only providers that support the class are asked. A provider that throws is logged, and
        /// the others still contribute, so the result is never null and may hold no relations.
        /// </summary>
        public async Task<cF4sdStagedSearchResultRelations> GetRelationsAsync(IEnumerable<cF4sdConnectorIds> ids, enumFasdInformationClass informationClass, int ageInDays, CancellationToken token = default(CancellationToken))
        {
            var Relations = new List<cF4sdApiSearchResultRelation>();
            foreach (var Provider in GetOtherRelationProviders())
            {
                try
                {
                    // A null class set counts as unsupported, because the comparison with true
                    // fails.
                    if (Provider.GetSupportedInformationClasses()?.Contains(informationClass) != true) continue;
                    var Result = await Provider.GetRelationsAsync(ids, informationClass, ageInDays, token);
                    if (Result?.Relations != null) Relations.AddRange(Result.Relations);
                }
                catch (Exception E)
                {
                    cLogManager.LogException(E);
                }
            }
            return new cF4sdStagedSearchResultRelations() { Relations = Relations };
        }
        #endregion

        #region scans
        /// <summary>
        /// Null entries and the collector itself are dropped. Distinct makes a module registered
        /// under several origins scan only once.
        /// </summary>
        private List<cDataHistoryCollectorModule> GetConnectorModules()
        {
            return Connectors.Values.Where(M => M != null && !ReferenceEquals(M, this)).Distinct().ToList();
        }

        /// <summary>
        /// The modules are scanned one after another. A failed or throwing module makes the result
        /// false, but the rest are still scanned. Cancellation checked before a module returns
        /// false at once.
        /// </summary>
        public override async Task<bool> DoScanAsync(bool Always, bool Rescan, cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token, bool EnhancedDebug = false)
        {
            bool RetVal = true;
            foreach (var Module in GetConnectorModules())
            {
                if (Token.IsCancellationRequested) return false;
                try
                {
                    DoProcessUiMessage(LogDeep, "starting the scan of connector '" + Module.Name + "'...");
                    if (!await Module.DoScanAsync(Always, Rescan, requestInfo, LogDeep + 1, Token, EnhancedDebug))
                    {
                        DoProcessUiMessage(LogDeep, "the scan of connector '" + Module.Name + "' was not successful.", LogLevels.Warning);
                        RetVal = false;
                    }
                }
                catch (Exception E)
                {
                    cLogManager.LogException(E);
                    RetVal = false;
                }
            }
            return RetVal;
        }

        /// <summary>
        /// The scan time info of a connector whose scan is due (the earliest slot among them), else
        /// that of the connector with the earliest slot.
        /// </summary>
        public override async Task<cScanTimeInfo> GetScanTimeInfoAsync(cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token)
        {
            // Example: A has NextScan 10:00 and LastScan 9:00, so it is due. B has NextScan 8:00
            // and LastScan 8:30, so it is not due. A is chosen although B's slot is earlier.
            // Between two due (or two not-due) modules, the earlier NextScan wins, and a null
            // NextScan counts as the latest.
            cScanTimeInfo RetVal = null;
            foreach (var Module in GetConnectorModules())
            {
                try
                {
                    var Info = await Module.GetScanTimeInfoAsync(requestInfo, LogDeep + 1, Token);
                    if (Info == null) continue;
                    // a connector whose scan is due (last scan before its current slot) comes first
                    bool Due = Info.NextScan > Info.LastScan, RetDue = RetVal?.NextScan > RetVal?.LastScan;
                    if (RetVal == null || (Due && !RetDue) || (Due == RetDue && (Info.NextScan ?? DateTime.MaxValue) < (RetVal.NextScan ?? DateTime.MaxValue)))
                        RetVal = Info;
                }
                catch (Exception E)
                {
                    cLogManager.LogException(E);
                }
            }
            return RetVal;
        }

        /// <summary>
        /// Returns null when the statement is not defined, the database cannot be opened, the
        /// stored value is the default DateTime, or an exception occurs. Otherwise it returns the
        /// time converted to UTC.
        /// </summary>
        public async Task<DateTime?> GetLastScanTime(string ScanName, cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token)
        {
            try
            {
                if (!DataHistorySqlHelper.GetWellKnownSqlStatement("GetLastScanTime", out var Query)) return null;
                using (var Conn = new cDbConnection(mainDbConnection))
                {
                    if (!Conn.IsOpen) return null;
                    var Res = await DataHistorySqlHelper.GetScalarResultAsync<DateTime>(Conn, Query, new Dictionary<string, object>() { { "Name", ScanName } }, requestInfo, Token);
                    // The default DateTime stands for "never scanned" rather than a real time.
                    if (Res == default(DateTime)) return null;
                    return DataHistorySqlHelper.ConvertDBDateTimeToUTC(Res);
                }
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }
            return null;
        }

        /// <summary>
        /// Each call passes a new ScanId, and the result is true only if the statement affected at
        /// least one row.
        /// </summary>
        public async Task<bool> SetLastScanTime(string ScanName, DateTime ScanTime, cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token)
        {
            try
            {
                if (!DataHistorySqlHelper.GetWellKnownSqlStatement("SetLastScanTime", out var Query)) return false;
                using (var Conn = new cDbConnection(mainDbConnection))
                {
                    if (!Conn.IsOpen) return false;
                    var Params = new Dictionary<string, object>() { { "ScanId", Guid.NewGuid() }, { "Name", ScanName }, { "Time", ScanTime } };
                    var Res = await DataHistorySqlHelper.ExecuteAsync(Conn, Query, Params, requestInfo, Token);
                    return Res > 0;
                }
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }
            return false;
        }

        /// <summary>
        /// Adds an unconfirmed entry (State 0) to the scan history and returns its id, or
        /// Guid.Empty on failure.
        /// </summary>
        public async Task<Guid> CreateScanHistoryEntry(string ScanName, DateTime TimeFrom, DateTime TimeTo, cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token)
        {
            try
            {
                if (!DataHistorySqlHelper.GetWellKnownSqlStatement("CreateScanHistoryEntry", out var Query)) return Guid.Empty;
                using (var Conn = new cDbConnection(mainDbConnection))
                {
                    if (!Conn.IsOpen) return Guid.Empty;
                    // The id is generated before the insert, so the caller has it for
                    // ConfirmScanHistoryEntry.
                    var ScanId = Guid.NewGuid();
                    var Params = new Dictionary<string, object>() { { "ScanId", ScanId }, { "Name", ScanName }, { "TimeFrom", TimeFrom }, { "TimeTo", TimeTo } };
                    var Res = await DataHistorySqlHelper.ExecuteAsync(Conn, Query, Params, requestInfo, Token);
                    // An insert that affects no rows falls through to Guid.Empty, the same as a
                    // failure.
                    if (Res > 0) return ScanId;
                }
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }
            return Guid.Empty;
        }

        /// <summary>
        /// True only if a row was updated, so an unknown ScanId gives false.
        /// </summary>
        public async Task<bool> ConfirmScanHistoryEntry(Guid ScanId, cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token)
        {
            try
            {
                if (!DataHistorySqlHelper.GetWellKnownSqlStatement("ConfirmScanHistoryEntry", out var Query)) return false;
                using (var Conn = new cDbConnection(mainDbConnection))
                {
                    if (!Conn.IsOpen) return false;
                    var Res = await DataHistorySqlHelper.ExecuteAsync(Conn, Query, new Dictionary<string, object>() { { "ScanId", ScanId } }, requestInfo, Token);
                    return Res > 0;
                }
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }
            return false;
        }
        #endregion

        #region server environment
        /// <summary>
        /// Creates what is missing of the history database: the scan history, the tables of the
        /// data clusters (and their missing columns), then lets each connector validate its own
        /// tables, and loads the token cache.
        /// </summary>
        public async Task<bool> CheckServerEnvironmentAsync(bool checkCurrentUser, CancellationToken Token, cF4sdWebRequestInfo requestInfo = null, int LogDeep = 0)
        {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug) { CM = MethodBase.GetCurrentMethod(); cLogManager.LogMethodBegin(CM); }
            try
            {
                DoProcessUiMessage(0, "");
                DoProcessUiMessage(1, "checking the server environment...");
                // The check uses the HistoryDB connection of the infrastructure config, not
                // mainDbConnection.
                var DbConfig = InfrastructureConfig?.HistoryDB?.Connection;
                if (DbConfig == null)
                {
                    DoProcessUiMessage(2, "no history database configured.", LogLevels.Error);
                    return false;
                }

                using (var Conn = new cDbConnection(DbConfig))
                {
                    if (!Conn.IsOpen)
                    {
                        DoProcessUiMessage(2, "could not open the history database '" + DbConfig.Database + "'.", LogLevels.Error);
                        return false;
                    }

                    // The permission query runs only when requested, and any answer other than 1
                    // stops the check.
                    if (checkCurrentUser && DataHistorySqlHelper.GetWellKnownSqlStatement("CheckCreateTablePermission", out var QueryPerm))
                    {
                        var Perm = await DataHistorySqlHelper.GetScalarResultAsync<int>(Conn, QueryPerm, null, requestInfo, Token);
                        if (Perm != 1)
                        {
                            DoProcessUiMessage(2, "the current user may not create tables in the history database.", LogLevels.Error);
                            return false;
                        }
                    }

                    // scan history
                    if (!DataHistorySqlHelper.GetWellKnownSqlStatement("Validate_MainScanTables", out var QueryValidate)) return false;
                    // A count of 0 or less means the scan history table is missing. It is then
                    // created and validated again, and the check fails if it is still missing.
                    if (await DataHistorySqlHelper.GetScalarResultAsync<int>(Conn, QueryValidate, null, requestInfo, Token) <= 0)
                    {
                        DoProcessUiMessage(2, "creating the scan history table...");
                        if (!DataHistorySqlHelper.GetWellKnownSqlStatement("Create_MainScanTables", out var QueryCreate)) return false;
                        await DataHistorySqlHelper.ExecuteAsync(Conn, QueryCreate, null, requestInfo, Token);
                        if (await DataHistorySqlHelper.GetScalarResultAsync<int>(Conn, QueryValidate, null, requestInfo, Token) <= 0)
                        {
                            DoProcessUiMessage(2, "error on creating the scan history table.", LogLevels.Error);
                            return false;
                        }
                    }

                    // tables of the data clusters
                    var Clusters = new cDataHistoryConfigClusters();
                    // The cluster definitions are loaded afresh with the same module flags as the
                    // global parameters (M42Wpm, Intune devices, mobile devices, Citrix). Tables
                    // of modules that are not configured are therefore not created.
                    Clusters.LoadFromFile(out var ClusterMessages, null, null, InfrastructureConfig.M42Wpm != null,
                        InfrastructureConfig.AzureTenants?.Values.Any(t => t.ScanIntuneDevices) == true,
                        InfrastructureConfig.AzureTenants?.Values.Any(t => t.WithMobileDevices) == true,
                        InfrastructureConfig.Citrix != null, false);
                    if (!Clusters.IsValid)
                    {
                        DoProcessUiMessage(2, ClusterMessages);
                        DoProcessUiMessage(2, "the data cluster definitions could not be loaded.", LogLevels.Error);
                        return false;
                    }

                    bool ColumnsAdded = false;
                    var NewTables = new List<cDataHistoryConfigTable>();
                    // Distinct handles a table that the dictionary holds under several keys.
                    // Virtual tables have no SQL table, and after cancellation the remaining
                    // tables are only skipped.
                    foreach (var Table in Clusters.Tables.Values.Distinct())
                    {
                        if (Table.IsVirtual || Token.IsCancellationRequested) continue;
                        // A missing table is created. An existing table only gets the columns it
                        // lacks.
                        if (!await DataHistorySqlHelper.CheckIfTableExistAsync(Conn.Connection, Table.SourceName, requestInfo, LogDeep + 1))
                        {
                            DoProcessUiMessage(2, "creating table '" + Table.SourceName + "'...");
                            // A null result from ExecuteAsync counts as failure, and one table
                            // that cannot be created ends the whole check with false.
                            var Cmd = DataHistorySqlHelper.GetSqlCreateStatement(Table, cDataHistoryConfigClusters.confUseBinValuesAsPrimaryKey, true);
                            // the rows of the main tables get their id from the database
                            if (Cmd != null && Table.IsBuildInTable)
                                Cmd += $" ALTER TABLE [{Table.SourceName}] ADD CONSTRAINT [DF_{Table.SourceName}_id] DEFAULT (newid()) FOR [id];";
                            if (Cmd == null || await DataHistorySqlHelper.ExecuteAsync(Conn.Connection, Cmd, null, Token) == null)
                            {
                                DoProcessUiMessage(2, "error on creating table '" + Table.SourceName + "'.", LogLevels.Error);
                                return false;
                            }
                            // New tables are collected so that their references are created after
                            // every table exists.
                            NewTables.Add(Table);
                        }
                        else
                            ColumnsAdded |= await AddMissingColumnsAsync(Conn, Table, requestInfo, LogDeep + 1, Token);
                    }

                    // the references follow once every table exists
                    foreach (var Table in NewTables)
                        foreach (var Ref in Table.References.Values)
                            await DataHistorySqlHelper.ExecuteAsync(Conn.Connection, DataHistorySqlHelper.GetReferencingStatements(Table, Ref), null, Token);

                    // Each module checks its own tables on the same connection. The
                    // post-processing runs only when this check created a table or added a column.
                    foreach (var Module in GetConnectorModules())
                    {
                        if (!await Module.ValidateMainTablesAsync(Conn, requestInfo, LogDeep + 1, Token))
                        {
                            DoProcessUiMessage(2, "the tables of connector '" + Module.Name + "' are not valid.", LogLevels.Error);
                            return false;
                        }
                        if (ColumnsAdded || NewTables.Count > 0)
                            await Module.ColumnUpatePostProcessingAsync(Conn, requestInfo, LogDeep + 1, Token);
                    }
                }

                // the agent database: organization code and event tables of the agent queries
                if (InfrastructureConfig.ClientAgent != null)
                    await F4sdAgent.CheckAndInitializeDbAccess(requestInfo, LogDeep + 1, Token);

                DoProcessUiMessage(1, "the server environment is valid.");
                return true;
            }
            catch (Exception E)
            {
                // Any exception is logged and the check returns false.
                cLogManager.LogException(E);
            }
            finally
            {
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }
            return false;
        }

        /// <summary>
        /// Adds the configured columns that an existing table lacks; true when one was added.
        /// </summary>
        private async Task<bool> AddMissingColumnsAsync(cDbConnection Conn, cDataHistoryConfigTable Table, cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token)
        {
            // Column names are compared case-insensitively. Computation columns are skipped
            // because they are never stored.
            if (!DataHistorySqlHelper.GetWellKnownSqlStatement("GetTableColumnNames", out var Query)) return false;
            var Existing = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            using (var Reader = await DataHistorySqlHelper.GetTableResultAsync(Conn, Query, new Dictionary<string, object>() { { "TableName", Table.SourceName } }, Token))
            {
                if (Reader == null) return false;
                while (await Reader.ReadAsync(Token))
                    Existing.Add(Reader.GetString(0));
            }

            bool RetVal = false;
            foreach (var Col in Table.Columns.Values)
            {
                if (Col is cDataHistoryConfigColumnComputation || Existing.Contains(Col.Name)) continue;
                var Cmd = $"ALTER TABLE [{Table.SourceName}] ADD [{Col.Name}] {Col.SqlType} NULL;";
                if (Col.SqlTypeBin != null)
                    Cmd += $" ALTER TABLE [{Table.SourceName}] ADD [{Col.Name}{DataHistorySqlHelper.constBinValueNameAdd}] {Col.SqlTypeBin} NULL;";
                DoProcessUiMessage(2, "adding column '" + Col.Name + "' to table '" + Table.SourceName + "'...");
                // Each ALTER runs on its own, and a failed one does not stop the others. The
                // result is true if any of them succeeded.
                if (await DataHistorySqlHelper.ExecuteAsync(Conn.Connection, Cmd, null, Token) != null) RetVal = true;
            }
            return RetVal;
        }
        #endregion

        #region global parameters
        /// <summary>
        /// GlobalParameters is replaced only by a valid load, so after a failure the previous
        /// parameters stay in use.
        /// </summary>
        public bool RefreshGlobalConfigurationParameters()
        {
            try
            {
                DoProcessUiMessage(1, "loading the global configuration parameters...");
                var Params = new cDataHistoryConfigGolabalParameters(InfrastructureConfig);
                Params.LoadFromFile(out var Messages, null, null, InfrastructureConfig?.M42Wpm != null,
                    InfrastructureConfig?.AzureTenants?.Values.Any(t => t.ScanIntuneDevices) == true,
                    InfrastructureConfig?.AzureTenants?.Values.Any(t => t.WithMobileDevices) == true,
                    InfrastructureConfig?.Citrix != null, false);
                if (Messages != null && Messages.Count > 0) DoProcessUiMessage(2, Messages);
                if (!Params.IsValid)
                {
                    DoProcessUiMessage(1, "error on loading the global configuration parameters.", LogLevels.Error);
                    return false;
                }
                GlobalParameters = Params;
                DoProcessUiMessage(1, "the global configuration parameters loaded successful.");
                return true;
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }
            return false;
        }

        /// <summary>
        /// Builds a new config on each call from the current GlobalParameters, passing null when
        /// none are loaded yet.
        /// </summary>
        public cF4sdGlobalConfig GetGlobalConfig()
        {
            try
            {
                var Config = new cF4sdGlobalConfig();
                Config.Load(GlobalParameters?.Parameters);
                return Config;
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }
            return null;
        }
        #endregion

        #region connector ids
        /// <summary>
        /// Reads the ids the connectors need (sid, name, tenant, Intune and agent ids, foreign user
        /// ids) for each identity from the main tables.
        /// </summary>
        public async Task<Dictionary<enumFasdInformationClass, cF4sdConnectorIds>> getConntectorIds(List<cF4sdIdentityEntry> Identities, CancellationToken Token, cF4sdWebRequestInfo requestInfo, int LogDeep = 0)
        {
            // One entry per information class, and the first identity of a class wins. The entry
            // is added before any database access, so without an open connection the caller still
            // gets the bare ids.
            var RetVal = new Dictionary<enumFasdInformationClass, cF4sdConnectorIds>();
            if (Identities == null) return RetVal;
            try
            {
                using (var Conn = new cDbConnection(mainDbConnection))
                {
                    foreach (var Identity in Identities)
                    {
                        if (Identity == null || RetVal.ContainsKey(Identity.Class)) continue;
                        var Ids = new cF4sdConnectorIds() { Id = Identity.Id, infoClass = Identity.Class };
                        RetVal.Add(Identity.Class, Ids);
                        if (!Conn.IsOpen) continue;

                        string QueryName = null;
                        if (Identity.Class == enumFasdInformationClass.User) QueryName = "GetConnectorIdsUser";
                        else if (Identity.Class == enumFasdInformationClass.Computer) QueryName = "GetConnectorIdsComputer";
                        // Classes other than User and Computer, or a query that is not defined,
                        // leave the entry with only its Id and class.
                        if (QueryName == null || !DataHistorySqlHelper.GetWellKnownSqlStatement(QueryName, out var Query)) continue;

                        var Params = new Dictionary<string, object>() { { "Id", Identity.Id } };
                        using (var Reader = await DataHistorySqlHelper.GetTableResultAsync(Conn, Query, Params, Token))
                        {
                            if (Reader != null && await Reader.ReadAsync(Token))
                            {
                                // The values are read by column name, so a column the query does
                                // not return gives the type's default (for example Guid.Empty).
                                Ids.sid = GetReaderValue<byte[]>(Reader, "sid");
                                Ids.name = GetReaderValue<string>(Reader, "name");
                                Ids.tenantId = GetReaderValue<Guid>(Reader, "tenantId");
                                Ids.agentId = GetReaderValue<int?>(Reader, "agentId");
                                Ids.lastSeenByAgent = GetReaderValue<DateTime?>(Reader, "lastSeenByAgent");
                                // for users the Entra object id, for computers the Intune device id
                                Ids.intuneId = GetReaderValue<Guid>(Reader, "intuneId");
                                if (Identity.Class == enumFasdInformationClass.User)
                                    Ids.accountType = cXmlParser.GetEnumFromString(GetReaderValue<string>(Reader, "accountType"), enumAccountType.unknow);
                                else
                                {
                                    Ids.agentId2 = GetReaderValue<int?>(Reader, "agentId2");
                                    Ids.azureDeviceId = GetReaderValue<Guid>(Reader, "azureDeviceId");
                                }
                            }
                        }

                        // Foreign ids are read only for users, and only when at least one
                        // connector module uses them.
                        if (Identity.Class == enumFasdInformationClass.User && GetConnectorModules().Any(M => M.UseForeignUserIds()))
                            Ids.ForeignUserInfo = await GetForeignUserInfoAsync(Conn, Identity.Id, requestInfo, Token);

                        // the Citrix module reads the user's Citrix id and tenant from these
                        var CitrixId = Ids.ForeignUserInfo?.GetValueOrDefault(enumDataHistoryOrigin.Citrix)?.FirstOrDefault();
                        // The first Citrix entry is used, and its ForeignID must parse as an int.
                        // The tenant is the configured cloud tenant whose SiteID, as a string,
                        // equals the entry's InstanceID. Without a match the tenant stays null.
                        if (CitrixId != null && int.TryParse(CitrixId.ForeignID, out int CitrixUserId))
                        {
                            Ids.citrixUserId = CitrixUserId;
                            Ids.citrixTenantId = InfrastructureConfig?.Citrix?.Systems?.OfType<cDataHistoryCitrixCloudTenant>().FirstOrDefault(T => T.SiteID.ToString() == CitrixId.InstanceID)?.TenantID;
                        }
                    }
                }
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }
            return RetVal;
        }

        /// <summary>
        /// Groups the foreign ids by origin. It returns null instead of an empty map when there are
        /// no rows, so callers test for null.
        /// </summary>
        private async Task<cForeignUserInfo> GetForeignUserInfoAsync(cDbConnection Conn, Guid MainId, cF4sdWebRequestInfo requestInfo, CancellationToken Token)
        {
            if (!DataHistorySqlHelper.GetWellKnownSqlStatement("GetForeignUserIds", out var Query)) return null;
            var RetVal = new cForeignUserInfo();
            using (var Reader = await DataHistorySqlHelper.GetTableResultAsync(Conn, Query, new Dictionary<string, object>() { { "MainId", MainId } }, Token))
            {
                if (Reader == null) return null;
                while (await Reader.ReadAsync(Token))
                {
                    // The stored integer is cast to the enum without a range check.
                    var Origin = (enumDataHistoryOrigin)GetReaderValue<int>(Reader, "Origin");
                    if (!RetVal.TryGetValue(Origin, out var Entries))
                        RetVal.Add(Origin, Entries = new List<cForeignUserInfoEntry>());
                    Entries.Add(new cForeignUserInfoEntry()
                    {
                        Id = GetReaderValue<Guid>(Reader, "Id"),
                        InstanceID = GetReaderValue<string>(Reader, "InstanceId"),
                        ForeignID = GetReaderValue<string>(Reader, "ForeignId"),
                        MainID = MainId
                    });
                }
            }
            return RetVal.Count > 0 ? RetVal : null;
        }

        /// <summary>
        /// Searches the columns by case-insensitive name and uses the first match. DBNull and a
        /// missing column both give default(T). A value of the exact type is returned as is;
        /// otherwise it is converted to the underlying type, so a decimal 5 read as int? gives 5. A
        /// failed conversion throws to the caller.
        /// </summary>
        private static T GetReaderValue<T>(DbDataReader Reader, string Column)
        {
            for (int i = 0; i < Reader.FieldCount; i++)
            {
                if (!string.Equals(Reader.GetName(i), Column, StringComparison.InvariantCultureIgnoreCase)) continue;
                if (Reader.IsDBNull(i)) return default(T);
                var Value = Reader.GetValue(i);
                if (Value is T TValue) return TValue;
                var Target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
                // Guid is handled on its own because Convert.ChangeType cannot turn a string into
                // a Guid.
                if (Target == typeof(Guid)) return (T)(object)Guid.Parse(Value.ToString());
                return (T)Convert.ChangeType(Value, Target);
            }
            return default(T);
        }
        #endregion

        #region cached historic tables
        /// <summary>
        /// Aggregates the rows of a history table that confirmed scans stored, one value per day
        /// for MaxAge days back from RefTime.
        /// </summary>
        public async Task<List<cF4SDHealthCardRawData.cHealthCardTable>> GetCachedHistoricTable(cDataHistoryConfigTable Table, Dictionary<string, object> Filter, DateTime RefTime, int MaxAge, cDataHistoryScanTiming ScanTiming, CancellationToken Token, cF4sdWebRequestInfo requestInfo, int LogDeep)
        {
            try
            {
                // One aggregation entry per configured column, keyed by column name.
                var Aggregations = new Dictionary<string, cHistoricAggregationEntry>();
                foreach (var Col in Table.Columns.Values.OfType<cDataHistoryConfigColumn>())
                {
                    // a stored row holds its slot's aggregate: stored counts add up, and a column
                    // without aggregation gives the stored value of the day
                    var Stored = Col.AggregationType == eDataHistoryAggregationType.count ? eDataHistoryAggregationType.sum
                        : Col.AggregationType == eDataHistoryAggregationType.Unknown ? eDataHistoryAggregationType.latestValue : Col.AggregationType;
                    // A substitute column is built only when the aggregation type changes. For
                    // example, stored counts of 3 and 4 on one day are summed to 7.
                    Aggregations[Col.Name] = new cHistoricAggregationEntry(Stored == Col.AggregationType ? Col
                        : new cDataHistoryConfigColumn(Col.Name, Col.ParentTable, Col.ValueType, Col.Cardinal) { AggregationType = Stored }, MaxAge, null);
                }

                using (var Conn = new cDbConnection(mainDbConnection))
                {
                    if (!Conn.IsOpen) return null;
                    // Only rows newer than MaxAge days before RefTime are read.
                    var LastTime = RefTime.AddDays(-MaxAge);
                    using (var Reader = await DataHistorySqlHelper.getDbReaderHistoricTable(Conn, Table.SourceName, Filter, LastTime, Token))
                    {
                        if (Reader == null) return null;
                        while (await Reader.ReadAsync(Token))
                        {
                            // The reader's first two columns are the start and end of the time a
                            // row covers.
                            var TimeFrom = DataHistorySqlHelper.ConvertDBDateTimeToUTC(Reader.GetDateTime(0));
                            var TimeTo = DataHistorySqlHelper.ConvertDBDateTimeToUTC(Reader.GetDateTime(1));
                            // Negative durations become 0. Example: a row from 22:00 to 02:00 has
                            // 14400 seconds and is dated by its middle, 00:00.
                            int Duration = (int)Math.Max(0, (TimeTo - TimeFrom).TotalSeconds);
                            foreach (var Entry in Aggregations)
                            {
                                int Idx;
                                // GetOrdinal throws for a column the table lacks, and such a
                                // column simply gets no values.
                                try { Idx = Reader.GetOrdinal(Entry.Key); } catch { continue; }
                                var Value = Reader.IsDBNull(Idx) ? null : Reader.GetValue(Idx);
                                // dated by the middle of the time the row covers (a slot ending
                                // shortly after midnight covers the day before)
                                Entry.Value.addValue(Value, TimeFrom.AddSeconds(Duration / 2), RefTime, Duration);
                            }
                        }
                    }
                }

                // the values start with the newest day that holds any (StartingIndex), int.MaxValue
                // when there is none
                var DayValues = Aggregations.ToDictionary(E => E.Key, E => E.Value.getValues() ?? new List<object>());
                // First is the newest day index with any value, or -1 when there is none. Example:
                // with MaxAge 7 and the first value at index 2, First is 2 and Rows is 5.
                int First = Enumerable.Range(0, MaxAge).FirstOrDefault(i => DayValues.Values.Any(V => i < V.Count && V[i] != null), -1);
                var Result = new cF4SDHealthCardRawData.cHealthCardTable()
                {
                    Name = Table.Name,
                    TableType = Table.Type,
                    InformationClass = Table.ParentCluster.InformationClass,
                    Origin = Table.ParentCluster.Origin,
                    StartingIndex = First < 0 ? int.MaxValue : First
                };
                // The rows cover the days from First up to MaxAge - 1.
                int Rows = First < 0 ? 0 : MaxAge - First;
                Result.TimeFrames = new DateTime[Rows, 2];
                for (int r = 0; r < Rows; r++)
                {
                    // Row r covers a whole day, First + r days back from RefTime's date. With
                    // First 2, r 0 and RefTime on the 10th, that is from the 8th 00:00 to the 9th
                    // 00:00.
                    Result.TimeFrames[r, 0] = RefTime.Date.AddDays(-(First + r));
                    Result.TimeFrames[r, 1] = RefTime.Date.AddDays(1 - (First + r));
                }
                // Each column is cut to the same window, so value i belongs to TimeFrames row i.
                foreach (var Entry in DayValues)
                    Result.Columns[Entry.Key] = new cF4SDHealthCardRawData.cHealthCardTableColumn(Result) { ColumnName = Entry.Key, Values = Entry.Value.Skip(Math.Max(First, 0)).Take(Rows).ToList() };
                return new List<cF4SDHealthCardRawData.cHealthCardTable>() { Result };
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }
            // Null means a failure or a database that could not be opened. A table without values
            // is returned with no rows instead.
            return null;
        }
        #endregion

        #region roles, tickets, support case, tokens
        /// <summary>
        /// Adds the name of every configured role whose membership groups meet the given ones.
        /// </summary>
        public void AddRolesByMembership(List<string> Roles, List<cF4SDMembershipGroup> Memberships, string UserName)
        {
            if (Roles == null || Memberships == null) return;
            var ConfRoles = InfrastructureConfig?.Authorisation?.Roles;
            if (ConfRoles == null) return;
            foreach (var Role in ConfRoles.Values)
            {
                // Roles already in the list are skipped, so no role is added twice.
                if (Role?.MembershipGroups == null || Roles.Contains(Role.Name)) continue;
                // One matching group is enough. The match uses the equality of
                // cF4SDMembershipGroup.
                if (Role.MembershipGroups.Any(G => Memberships.Contains(G)))
                {
                    Roles.Add(Role.Name);
                    if (cLogManager.DefaultLogger.IsDebug) cLogManager.LogEntry($"role '{Role.Name}' assigned to user '{UserName}'", LogLevels.Debug);
                }
            }
        }

        public void AddRolesByMembership(cF4sdUserInfo UserInfo, List<cF4SDMembershipGroup> Memberships)
        {
            if (UserInfo == null) return;
            // A missing role list is created so that the roles found are kept on the user.
            if (UserInfo.Roles == null) UserInfo.Roles = new List<string>();
            AddRolesByMembership(UserInfo.Roles, Memberships, UserInfo.Name);
        }

        public async Task ReportTicketAsync(cApiM42Ticket TicketInfo, cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token)
        {
            // Only logs the change: nothing is sent or stored, and the await just gives an async
            // method body.
            await Task.CompletedTask;
            if (TicketInfo == null) return;
            // When TicketNumber is null, the ticket's own value is shown instead.
            cLogManager.DefaultLogger.LogEntry(LogLevels.Info, $"ticket '{TicketInfo.TicketNumber ?? TicketInfo.Ticket?.ToString()}' changed by user '{requestInfo?.userInfo?.Name}' (action: {TicketInfo.Action})");
        }

        public ISupportCaseLogWriter GetSupportCaseLogWriter()
        {
            // A new, stateless writer is returned on each call.
            return new cSupportCaseLogWriter();
        }

        /// <summary>
        /// Tokens of the Matrix42 kinds are checked by the Matrix42 connector; without it they are
        /// of no use and go (-1). Other tokens are kept (0).
        /// </summary>
        public override async Task<int> ValidateTokenInfo(cDataHistoryCollectorTokenCache.cTokenInfo tokenInfo)
        {
            // A null token switches on null and ends up kept (0).
            switch (tokenInfo?.type)
            {
                case cF4SDTokenRegistration.enumTokenType.M42Bearer:
                case cF4SDTokenRegistration.enumTokenType.M42Api:
                    if (M42WpmCollector == null) return -1;
                    return await M42WpmCollector.ValidateTokenInfo(tokenInfo);
            }
            return 0;
        }
        #endregion

        #region static helpers
        /// <summary>
        /// Null, DBNull and the empty string are empty. Whitespace, 0 and false count as values.
        /// </summary>
        public static bool CheckIfNotEmpty(object Value)
        {
            if (Value == null || Value is DBNull) return false;
            if (Value is string s) return !string.IsNullOrEmpty(s);
            return true;
        }

        /// <summary>
        /// The day slot of EventTime: 0 for the day of RefTime, 1 for the day before, and so on,
        /// kept within 0..HistorySize-1.
        /// </summary>
        public static int getDayIndex(DateTime EventTime, DateTime RefTime, int HistorySize)
        {
            // Counts back from the end of RefTime's day. Example with RefTime on the 10th at
            // 15:00: an event on the 10th at 08:00 gives 0.67 days, floored to 0. The 9th at 23:00
            // gives 1.04, so 1. The 11th at 12:00 gives -0.5, floored to -1 and then raised to 0.
            int Idx = (int)Math.Floor((RefTime.Date.AddDays(1) - EventTime).TotalDays);
            if (Idx < 0) Idx = 0;
            // A HistorySize of 0 or less sets no upper limit, and later days go into the last slot
            // otherwise.
            if (HistorySize > 0 && Idx >= HistorySize) Idx = HistorySize - 1;
            return Idx;
        }

        public static string getStingList(List<string> List)
        {
            // Example: ["a", "b"] gives "a, b". Both null and an empty list give null.
            if (List == null || List.Count == 0) return null;
            return string.Join(", ", List);
        }

        /// <summary>
        /// Turns a JSON encoded value into the CLR type of the column type; arrays and objects
        /// stay JSON text.
        /// </summary>
        public static object getJsonValueFromString(string JsonValue, enumFasdValueType ValueType)
        {
            if (JsonValue == null) return null;
            JToken Token;
            // Text that is not valid JSON is returned as is for STRING and TEXT, for example an
            // unquoted abc, and gives null for every other type.
            try { Token = JToken.Parse(JsonValue); }
            catch { return (ValueType == enumFasdValueType.STRING || ValueType == enumFasdValueType.TEXT) ? JsonValue : null; }
            try
            {
                // Arrays and objects come back as compact JSON text.
                if (!(Token is JValue jv)) return Token.ToString(Formatting.None);
                if (jv.Value == null) return null;
                switch (ValueType)
                {
                    case enumFasdValueType.INT: return jv.ToObject<int>();
                    case enumFasdValueType.BIGINT: return jv.ToObject<long>();
                    case enumFasdValueType.FLOAT: return jv.ToObject<double>();
                    case enumFasdValueType.BOOLEAN: return jv.ToObject<bool>();
                    case enumFasdValueType.GUID: return jv.ToObject<Guid>();
                    // JSON dates are returned in UTC.
                    case enumFasdValueType.DATETIME: return jv.ToObject<DateTime>().ToUniversalTime();
                    // Other types return a string value unquoted, or the JSON text of the token
                    // with its quotes trimmed.
                    default: return jv.Value is string str ? str : jv.ToString(Formatting.None).Trim('"');
                }
            }
            catch (Exception E)
            {
                // A failed conversion, such as "abc" for INT, is logged and gives null.
                cLogManager.LogException(E);
            }
            return null;
        }

        /// <summary>
        /// Appends the computation columns of the table to the detail rows, computed from the
        /// columns they name.
        /// </summary>
        public static void ComputeEventDetailColumns(cDataHistoryConfigTable Table, cF4SDHealthCardRawData.cHealthCardDetailsTable Result)
        {
            // A computation column is added only when every column it names is present and the
            // result does not hold its name yet. Example: with columns [A, B] and a computation
            // over B, the new column gets index 2, and the row [1, 2] becomes [1, 2, f(2)].
            if (Table == null || Result?.Columns == null || Result.Values == null) return;
            try
            {
                foreach (var Comp in Table.Columns.Values.OfType<cDataHistoryConfigColumnComputation>())
                {
                    if (Comp.Computation == null || Result.Columns.Contains(Comp.Name)) continue;
                    var Idx = Comp.Computation.Columns.Select(C => Result.Columns.IndexOf(C.Name)).ToArray();
                    if (Idx.Any(i => i < 0)) continue;
                    Result.Columns.Add(Comp.Name);
                    int n = Result.Columns.Count;
                    foreach (var Rows in Result.Values.Values)
                    {
                        for (int r = 0; r < Rows.Count; r++)
                        {
                            var Row = Rows[r];
                            var NewRow = new object[n];
                            // Each row is replaced by a longer copy. A source index beyond a short
                            // row is passed to the computation as null.
                            Array.Copy(Row, NewRow, Math.Min(Row.Length, n));
                            NewRow[n - 1] = Comp.Computation.Compute(Idx.Select(i => i < Row.Length ? Row[i] : null).ToArray());
                            Rows[r] = NewRow;
                        }
                    }
                }
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }
        }

        /// <summary>
        /// Clears the day values of the history tables for the days the usage info holds no usage
        /// (UsageInfo[i] is the usage of day i).
        /// </summary>
        public static void CorrectUsage(cDataHistoryCollector Collector, cF4SDHealthCardRawData Data, List<long> UsageInfo)
        {
            // Day = i + StartingIndex lines value i up with the usage of that day. Example: with
            // StartingIndex 2, value 0 belongs to day 2 and is cleared when UsageInfo[2] is 0 or
            // less. Days beyond UsageInfo keep their values.
            if (Data?.Tables == null || UsageInfo == null) return;
            foreach (var Table in Data.Tables.Values)
            {
                // Static tables hold no day values and are left as they are.
                if (Table == null || Table.IsStatic || Table.TableType == eDataHistoryTableType.Static) continue;
                foreach (var Column in Table.Columns.Values)
                {
                    if (Column?.Values == null) continue;
                    for (int i = 0; i < Column.Values.Count; i++)
                    {
                        int Day = i + Table.StartingIndex;
                        if (Day >= 0 && Day < UsageInfo.Count && UsageInfo[Day] <= 0)
                            Column.Values[i] = null;
                    }
                }
            }
        }
        #endregion
    }
}
