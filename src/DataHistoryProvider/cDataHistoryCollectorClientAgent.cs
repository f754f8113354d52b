/*
 * Connects the data history collector to the client agent's database and API. It scans agent
 * devices and accounts into the main database, and it answers health card queries with static
 * device data, aggregated historic event tables and per-day event details.
 * CheckAndInitializeDbAccess has to run first: it sets OrganizationCode and the two flags that
 * choose between the overall and the daily event tables, and every scan and query branches on
 * those flags. Daily event table names are cached in EventTablesInfo and reloaded at most every
 * five minutes under a static semaphore. Query methods start several SQL reads in parallel with
 * Task.WhenAll and merge the results into shared aggregation or detail objects, logging errors and
 * returning false or null instead of throwing.
 */
using LORDALIX.FASD.Base;
using LORDALIX.FASD.Communication.Agent;
using LORDALIX.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using System.Diagnostics;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.ActiveDirectory;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace LORDALIX.DataHistoryProvider
{
  /// <summary>
  /// Holds per-instance state that the scan and query methods read and the initialization method
  /// writes: the organization code, the table-mode flags and the cached daily table names. The base
  /// class receives the agent origin, the connector name and the license id.
  /// </summary>
  public class cDataHistoryCollectorClientAgent : cDataHistoryCollectorModule
  {
    /// <summary>
    /// Completes the local account assignments after configuration load by copying the lowercased
    /// FQDN of the referenced Active Directory domain into DomainDns. ScanAccountsDailyAsync later
    /// sends DomainDns as the Domain parameter when it matches local accounts against main-database
    /// users.
    /// </summary>
    public override void TablePostConfig(cDataHistoryConfigTable Table)
    {
      MethodBase CM = null;

      // Debug logging records method entry only when the logger is at debug level, and the finally
      // block logs the end only when CM was set, so begin and end entries always come in pairs.
      if (cLogManager.DefaultLogger.IsDebug == true)
      {
        CM = MethodBase.GetCurrentMethod();
        cLogManager.LogMethodBegin(CM);
      }

      try
      {
        // Both lookups use null-conditional access, so a configuration without an Active Directory
        // or client agent section skips the loop instead of throwing.
        var dicDomains = Collector.InfrastructureConfig.ActiveDirectory?.Domains;
        var listLocalAccs = Collector.InfrastructureConfig.ClientAgent?.localAccountAssignments;
        if (dicDomains != null && listLocalAccs != null)
        {
          foreach (var accountAssignment in listLocalAccs)
          {
            // The domain key is looked up as written. An assignment whose domain is not configured
            // keeps whatever DomainDns it already had, and its account lookups then run with that
            // value.
            if (dicDomains.TryGetValue(accountAssignment.Domain, out var domain))
              accountAssignment.DomainDns = domain.FQDN.ToLowerInvariant();
          }
        }
      }
      catch (Exception E)
      {
        // Failures are logged and swallowed, so a bad assignment list never stops configuration
        // from completing.
        cLogManager.LogException(E);
      }
      finally
      {
        if (CM != null)
          cLogManager.LogMethodEnd(CM);
      }
    }

    /// <summary>
    /// The name and the license id both go to the base constructor. Other code may identify the
    /// connector by them, so change them only together with whatever reads them.
    /// </summary>
    public const string constConnectorName = "F4SD client agent connector";
    public const string constLicenseId = "F8A3284C-E481-4D08-A921-949D2EBD4E0B";

    /// <summary>
    /// These four names must equal the Name of the configured tables, because
    /// GetTableResultsVirtualAsync and getHistoricEventData choose their branch with a switch on
    /// Table.Name.
    /// </summary>
    private const string constAgentDeviceTableName = "agnt-computer";
    private const string constAgentUserTableName = "agnt-user";
    /// <summary>
    /// The numeric and string event tables share one code path. getHistoricEventData turns the name
    /// into "Numeric" or "String" to pick the SQL statement and the daily table column.
    /// </summary>
    private const string constAgentEventNumericTableName = "agnt-computer-event-numerical";
    private const string constAgentEventStringTableName = "agnt-computer-event-string";

    /// <summary>
    /// Caps the detail rows kept per day index in getHistoricEventDetailsDaily. Once a day holds
    /// 100 rows, later rows for that day are dropped whichever query delivers them.
    /// </summary>
    private const int constMaxDetailsEventsPerDay = 100;

    /// <summary>
    /// Stays -1 until CheckAndInitializeDbAccess reads the code for the configured organization.
    /// The measure-code, activity-period and daily-table queries send it as ORGCODE, so calling
    /// them before initialization queries with -1.
    /// </summary>
    public int OrganizationCode { get; private set; } = -1;

    /// <summary>
    /// Both flags can be true at once. Scans and queries then read the daily tables and, where
    /// those do not reach far enough back, the overall tables as well.
    /// </summary>
    public bool useDailyEventTables { get; private set; } = false;
    public bool useOverallEventTables { get; private set; } = false;

    public cDataHistoryCollectorClientAgent(cDataHistoryCollector Collector) : base(Collector, enumDataHistoryOrigin.F4sdAgent, constConnectorName, constLicenseId)
    {
    }

    /// <summary>
    /// A single helper instance serves both LogonToAgentApiAsync and GetRemoteScriptsAsync, so
    /// anything the logon stores in the helper is what the script call sees.
    /// </summary>
    private readonly cAgentApiHelper _agentApiHelper = new cAgentApiHelper();
    /// <summary>
    /// Deserialization target for the JSON settings of an event type. Only the "values" array is
    /// read, and it lists the field names in the order they appear in the JSON arrays of the event
    /// data.
    /// </summary>
    private class jsonTypeSettings
    {
      public string[] values { get; set; } = null;
    }
    /// <summary>
    /// Activity periods in milliseconds as read by getActivityEventTiming. A scan subtracts the
    /// scan and send periods from the last scan time, so events the agents report late are still
    /// picked up.
    /// </summary>
    private class cActivityEventTiming
    {
      internal int deviceScan = 0;
      internal int deviceSend = 0;
      internal int userScan = 0;
      internal int userSend = 0;
    }

    /// <summary>
    /// One set of daily event tables valid from From to To. Each field holds the name of a table
    /// that is put into a SQL statement with string.Format.
    /// </summary>
    private struct structEventTableNames
    {
      public DateTime From;
      public DateTime To;
      public string SimpleValues;
      public string JsonData;
      public string DeviceActivity;
      public string UserActivity;
    }

    /// <summary>
    /// Shared by every scan and query of this instance. It is filled only by getDailyEventTables
    /// and is read elsewhere through First() to decide whether the overall tables still need
    /// querying.
    /// </summary>
    private cEventTablesInfo EventTablesInfo = new cEventTablesInfo();

    /// <summary>
    /// Keyed by each set's From date, so First() is the oldest daily table set. LastUpdate records
    /// when the list was last loaded from the database.
    /// </summary>
    private class cEventTablesInfo : SortedList<DateTime, structEventTableNames>
    {
      public DateTime LastUpdate = DateTime.MinValue;
    };

    /// <summary>
    /// The semaphore is static, so one getDailyEventTables call at a time runs across all instances
    /// of this class. Callers must pair each EnterAsync with Leave in a finally block, or every
    /// later caller waits forever.
    /// </summary>
    private static class TableNamesCriticalSection
    {
      public static async Task EnterAsync()
      {
        // ConfigureAwait(false) lets the continuation run on any thread, which matters because the
        // release comes from a different method.
        await Semaphore.WaitAsync().ConfigureAwait(false);
      }

      public static void Leave()
      {
        Semaphore.Release();
      }

      /// <summary>
      /// A count of one with a maximum of one makes this a mutual-exclusion lock. A Leave without a
      /// matching enter would throw SemaphoreFullException.
      /// </summary>
      private static readonly SemaphoreSlim Semaphore = new SemaphoreSlim(1, 1);
    }

    /// <summary>
    /// Validates the agent database and sets the state every other method depends on:
    /// OrganizationCode, useOverallEventTables and useDailyEventTables. It returns true only when
    /// the organization is found and at least one kind of event table is usable. Every failure path
    /// returns false, and exceptions are logged.
    /// </summary>
    public async Task<bool> CheckAndInitializeDbAccess(cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token)
    {
      //
      // logging stuff
      //
      MethodBase CM = null;

      if (cLogManager.DefaultLogger.IsDebug == true)
      {
        CM = MethodBase.GetCurrentMethod();
        cLogManager.LogMethodBegin(CM);
      }

      // Performance logging needs the method handle too, so CM is captured here even when debug
      // logging is off. requestInfo supplies the id and creation time used to correlate the
      // entries.
      if (cPerformanceLogger.IsActive == true && requestInfo != null)
      {
        if (CM == null)
          CM = MethodBase.GetCurrentMethod();

        cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created);
      }

      var _startTime = DateTime.UtcNow;

      try
      {
        Collector.DoProcessUiMessage(0, "", LogLevels.Info);
        Collector.DoProcessUiMessage(0, $"checking access to the agent database", LogLevels.Info);

        // Without this statement nothing can be validated, so the method gives up before opening a
        // connection. The finally block still writes the performance end entry.
        if (!DataHistorySqlHelper.GetWellKnownSqlStatement("GetOrganizationCodeFromAgent", out cDbQuery Query))
          return false;

        var AgentDb = Collector.InfrastructureConfig.ClientAgent.Connection;
        using (var ConnAgent = new cDbConnection(AgentDb))
        {
          if (!ConnAgent.IsOpen)
          {
            cLogManager.LogEntry("Could not open client agent database '" + AgentDb.Database + "', aborting  query'", LogLevels.Fatal);
            return false;
          }

          // ORGA is the configured organization name. The query turns it into a numeric
          // organization code.
          var Params = new Dictionary<string, object>() {
                        { "ORGA", Collector.InfrastructureConfig.ClientAgent.Organization },
                    };

          // A null result means the organization does not exist in the agent database.
          // OrganizationCode keeps its previous value in that case.
          var _ogc = await DataHistorySqlHelper.GetScalarResultAsync<int?>(ConnAgent, Query, Params, requestInfo, Token);
          if (_ogc == null)
          {
            Collector.DoProcessUiMessage(1, $"Could not find the organization code for '{Collector.InfrastructureConfig.ClientAgent.Organization}'", LogLevels.Info);
            return false;
          }
          OrganizationCode = _ogc.Value;

          // The validation query returns a count, and only the value 2 enables the overall tables.
          // A missing statement or any other count leaves the flag false.
          if (DataHistorySqlHelper.GetWellKnownSqlStatement("ValidateOverallAgentEventTables", out Query))
          {
            int? n = await DataHistorySqlHelper.GetScalarResultAsync<int?>(ConnAgent, Query, null, requestInfo, Token);
            if (n == 2)
              useOverallEventTables = true;
          }

          if (DataHistorySqlHelper.GetWellKnownSqlStatement("ValidateDailyAgentEventTables", out Query))
          {
            int? n = await DataHistorySqlHelper.GetScalarResultAsync<int?>(ConnAgent, Query, null, requestInfo, Token);
            // The flag is set before the daily table list is loaded because getDailyEventTables
            // returns an empty list while useDailyEventTables is false. The call primes
            // EventTablesInfo with tables from the last five days.
            if (n == 1)
            {
              useDailyEventTables = true;
              await getDailyEventTables(5, requestInfo, LogDeep, Token).ConfigureAwait(false);
            }
          }

          // At least one event table source is needed; with neither set, every event query would
          // return nothing.
          if (!useDailyEventTables && !useOverallEventTables)
          {
            Collector.DoProcessUiMessage(1, "Could not find a valid combination of event tables.'", LogLevels.Info);
            cLogManager.LogEntry("can neither find the daily tables (lordalix_event_mapping) nor the total tables (lordalix_event, lordalix_event_data) for the events", LogLevels.Fatal);
            return false;
          }

          Collector.DoProcessUiMessage(0, $"the agent database access is valid.", LogLevels.Info);

          return true;
        }
      }
      catch (Exception E)
      {
        // Any exception ends up here and the method falls through to return false, so callers
        // cannot tell a thrown error from a failed check except through the log.
        Collector.DoProcessUiMessage(0, $"undefined error while validating agent database access.", LogLevels.Info);
        cLogManager.LogException(E);
      }
      finally
      {
        if (cPerformanceLogger.IsActive == true && requestInfo != null)
        {
          cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime);
        }

        if (CM != null)
          cLogManager.LogMethodEnd(CM);
      }

      return false;
    }

    /// <summary>
    /// Runs the periodic agent scan: device properties first, then account assignments, both
    /// incremental from the last recorded scan time. When Always is false the run is skipped until
    /// the schedule's next scan time has passed. The scan time is stored only when both parts
    /// succeed, so a failed run is repeated from the same point.
    /// </summary>
    public override async Task<bool> DoScanAsync(bool Always, bool Rescan, cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token, bool EnhancedDebug = false)
    {
      //
      // logging stuff
      //
      MethodBase CM = null;

      if (cLogManager.DefaultLogger.IsDebug == true)
      {
        CM = MethodBase.GetCurrentMethod();
        cLogManager.LogMethodBegin(CM);
      }

      if (cPerformanceLogger.IsActive == true && requestInfo != null)
      {
        if (CM == null)
          CM = MethodBase.GetCurrentMethod();

        cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created);
      }

      var _startTime = DateTime.UtcNow;

      // Set only once a scan really starts, so the finished message in the finally block appears
      // for real scans and not for skipped or early-exit runs.
      bool ShowFinished = false;
      try
      {
        Collector.DoProcessUiMessage(0, "", LogLevels.Info);

        // The schedule is read under the same "AgentScan-all" key that is written at the end of a
        // successful scan.
        var scanInfo = await Collector.F4sdAgent.GetScanTimeInfoAsync(requestInfo, LogDeep + 1, Token).ConfigureAwait(false);
        if (scanInfo == null && Always)
        {
          // no agent scan yet: the first one (started by hand) takes all since the never-scanned time
          scanInfo = new cScanTimeInfo(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc));
          scanInfo.GetFirstScanTime(Collector.InfrastructureConfig.ClientAgent.ScanTiming);
        }
        if (scanInfo == null)
        {
          Collector.DoProcessUiMessage(0, $"could not get valid scan times info for F4SD agent", LogLevels.Info);
          return false;
        }

        // Without a next scan time the schedule cannot be evaluated, so even a manual run stops
        // here.
        if (scanInfo.NextScan == null)
        {
          Collector.DoProcessUiMessage(0, $"not valid next scan time info for F4SD agent", LogLevels.Info);
          return false;
        }

        if (Always == false)
        {
          DateTime nextScan = scanInfo.NextScan.Value;
          DateTime lastScan = scanInfo.LastScan;

          // Example: lastScan 10:00 and nextScan 09:00 means the last scan already covers this
          // period, so the method returns without scanning. With nextScan 10:30 it goes on to
          // scan.
          if (lastScan >= nextScan)
          {
            Collector.DoProcessUiMessage(0, $"currently no scan needed for F4SD agent, lastScan={scanInfo.LastScan} (UTC), nextScan={scanInfo.NextScan} (UTC)", LogLevels.Info);

            //
            // not yet, exit
            //
            return false;
          }
        }

        Collector.DoProcessUiMessage(0, "start doing the agent database scan...", LogLevels.Info);
        Collector.DoProcessUiMessage(0, "", LogLevels.Info);

        ShowFinished = true;

        // Taken before the scans begin and stored as the new last scan time, so rows that change
        // while the scan runs fall inside the next incremental window.
        var _scanStartTime = DateTime.UtcNow;

        var AgentDb = Collector.InfrastructureConfig.ClientAgent.Connection;
        // Two connections are needed: the main database receives the inserts and updates, while
        // the agent database is read. Both are disposed when the using blocks end, including on
        // early returns.
        using (var ConnDb = new cDbConnection(Collector.mainDbConnection))
        using (var ConnAgent = new cDbConnection(AgentDb))
        {
          if (!ConnDb.IsOpen)
          {
            cLogManager.LogEntry("Could not open main sql database '" + Collector.mainDbConnection.Database + "', aborting scan...'", LogLevels.Error);
            return false;
          }

          if (!ConnAgent.IsOpen)
          {
            cLogManager.LogEntry("Could not open client agent database '" + AgentDb.Database + "', aborting scan...'", LogLevels.Error);
            return false;
          }

          bool RetVal = true;
          // The device scan and the account scan both run even when the first one fails. RetVal
          // only records whether either failed.
          if (!await ScanDevicesAsync(ConnDb, ConnAgent, scanInfo.LastScan, requestInfo, LogDeep + 1, Token).ConfigureAwait(false))
          {
            cLogManager.LogEntry("Error while scanning the devices from the client agent database, aborting scan...'", LogLevels.Error);
            RetVal = false;
          }

          if (!await ScanAccountsAsync(ConnDb, ConnAgent, scanInfo.LastScan, requestInfo, LogDeep + 1, Token).ConfigureAwait(false))
          {
            cLogManager.LogEntry("Error while scanning the device accounts from the client agent database, aborting scan...'", LogLevels.Error);
            RetVal = false;
          }

          // A partial failure keeps the old scan time, so the next run covers the whole window
          // again rather than losing the failed part.
          if (RetVal)
            await Collector.SetLastScanTime("AgentScan-all", _scanStartTime, requestInfo, LogDeep + 1, Token).ConfigureAwait(false);

          return RetVal;
        }
      }
      catch (Exception E)
      {
        Collector.DoProcessUiMessage(0, "Error while database scan!", LogLevels.Info);
        cLogManager.LogException(E);
      }
      finally
      {
        Collector.DoProcessUiMessage(0, "", LogLevels.Info);

        if (ShowFinished == true)
          Collector.DoProcessUiMessage(0, "Agent database scan finished.", LogLevels.Info);

        if (cPerformanceLogger.IsActive == true && requestInfo != null)
        {
          cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime);
        }

        if (CM != null)
          cLogManager.LogMethodEnd(CM);
      }

      // Reached only after an exception, because every path through the try block returns.
      return false;
    }

    /// <summary>
    /// Runs the RemoveClientsWithoutID statement on the main database and reports how many device
    /// rows it removed. Failures are logged, and the HResult goes into the SQL timing entry.
    /// </summary>
    private async Task RemoveClientWithoutAgentIDAsync(cDbConnection DBConn, cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token)
    {
      MethodBase CM = null;

      if (cLogManager.DefaultLogger.IsDebug == true)
      {
        CM = MethodBase.GetCurrentMethod();
        cLogManager.LogMethodBegin(CM);
      }

      int apiError = 0;
      if (!DataHistorySqlHelper.GetWellKnownSqlStatement("RemoveClientsWithoutID", out cDbQuery Query))
        return;

      var _startTime = DateTime.UtcNow;

      try
      {
        int? n = await DataHistorySqlHelper.ExecuteAsync(DBConn, Query, null, requestInfo, Token).ConfigureAwait(false);
        // ExecuteAsync can return null; treating that as zero keeps the progress message readable.
        if (n == null) n = 0;
        Collector.DoProcessUiMessage(2, $"{n} devices removed, because identification changed.", LogLevels.Info);
      }
      catch (Exception E)
      {
        apiError = E.HResult;

        cLogManager.LogException(E);
      }
      finally
      {
        if (DataHistorySqlHelper.LogSql == true)
          DataHistorySqlHelper.SaveSqlTimingEntry(Query.Name, _startTime, "", apiError, requestInfo?.requestName);

        if (CM != null)
          cLogManager.LogMethodEnd(CM);
      }
    }

    /// <summary>
    /// Reads the devices active since lastScanTime from one agent table and upserts each into the
    /// main database. A null EventTable selects the overall statement; otherwise the daily
    /// statement gets the table name through string.Format. Returns true when the agent query
    /// produced a reader, whatever the number of rows. It also runs RemoveClientWithoutAgentIDAsync
    /// after each table.
    /// </summary>
    private async Task<bool> ScanDevicesDailyAsync(cDbConnection DBConn, cDbConnection AgentConn, string EventTable, DateTime lastScanTime, cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token)
    {
      MethodBase CM = null;

      if (cLogManager.DefaultLogger.IsDebug == true)
      {
        CM = MethodBase.GetCurrentMethod();
        cLogManager.LogMethodBegin(CM);
      }

      int apiError = 0;

      try
      {
        cDbQuery QueryGet;

        if (EventTable == null)
        {
          if (!DataHistorySqlHelper.GetWellKnownSqlStatement("GetAgentDevicesTotal", out QueryGet))
            return false;
        }
        else
        {
          if (!DataHistorySqlHelper.GetWellKnownSqlStatement("GetAgentDevicesDaily", out QueryGet))
            return false;

          // The daily statement has a {0} placeholder for the table name. Clone keeps the
          // statement's other settings and swaps in the formatted text, so the shared well-known
          // statement is left unchanged.
          string _strQuery = string.Format(QueryGet.Query, EventTable);
          QueryGet = QueryGet.Clone(_strQuery);
        }

        if (!DataHistorySqlHelper.GetWellKnownSqlStatement("InsertAgentDevice", out cDbQuery QueryInsert))
          return false;

        // LASTSCAN is the scan window start that ScanDevicesAsync has already moved back by the
        // agent activity periods and one hour.
        var SqlParams = new Dictionary<string, object> {
                                    { "LASTSCAN", lastScanTime }
                                };
        int Count = 0;
        int Updated = 0;
        int RecCount = 0;

        bool found = false;

        double _duration = 0;
        DateTime _startTime2 = DateTime.UtcNow;
        DateTime _startTime = _startTime2;

        try
        {
          // The reader time is summed into _duration and logged as a separate SQL timing entry
          // next to the "(total)" entry, which also includes the insert work done per row.
          using (var Reader = await DataHistorySqlHelper.GetTableResultAsync(AgentConn, QueryGet, SqlParams, Token).ConfigureAwait(false))
          {
            _duration = (DateTime.UtcNow - _startTime2).TotalMilliseconds;
            _startTime2 = DateTime.UtcNow;

            if (Reader != null)
            {
              while (await Reader.ReadAsync().ConfigureAwait(false))
              {
                _duration += (DateTime.UtcNow - _startTime2).TotalMilliseconds;

                // The try block sits inside the loop, so one bad row is logged and skipped without
                // ending the scan of the remaining devices.
                try
                {
                  RecCount++;

                  int id = Reader.GetInt32(0);

                  string name = Reader.IsDBNull(1) ? null : Reader.GetFieldValue<string>(1);

                  string domainDns = Reader.IsDBNull(2) ? null : Reader.GetFieldValue<string>(2).ToLowerInvariant();

                  // Devices without a usable name are counted in RecCount but neither inserted nor
                  // counted as processed.
                  if (string.IsNullOrWhiteSpace(name) == true)
                  {
                    continue;
                  }

                  DateTime? lastUpdate = Reader.IsDBNull(3) ? (DateTime?)null : Reader.GetDateTime(3);
                  DateTime? lastUpdate2 = Reader.IsDBNull(4) ? (DateTime?)null : Reader.GetDateTime(4);
                  // Uses the later of the two agent timestamps, or the second one when the first
                  // is null. Example: 08:00 and 09:30 give 09:30; null and 07:00 give 07:00; 08:00
                  // and null keep 08:00.
                  if (lastUpdate == null || lastUpdate2 != null && lastUpdate2 > lastUpdate)
                    lastUpdate = lastUpdate2;

                  string tenantId = Reader.IsDBNull(5) ? null : Reader.GetString(5);

                  // Names are stored in upper case while the UPN uses lower case, so case
                  // differences between agents do not create separate device rows.
                  name = name.ToUpperInvariant();

                  string domainNB = null;
                  string upn;
                  // Domain-joined devices get a machine-account style UPN. Example: name "PC01" in
                  // domain "corp.local" becomes "pc01$@corp.local", and the NetBIOS domain name is
                  // resolved through the Active Directory module.
                  if (!string.IsNullOrWhiteSpace(domainDns))
                  {
                    upn = name.ToLowerInvariant() + "$@" + domainDns.ToLowerInvariant();

                    domainNB = await Collector.ActiveDirectory.GetDomainNB(domainDns, requestInfo, LogDeep + 1, Token).ConfigureAwait(false);
                  }
                  else if (!string.IsNullOrEmpty(tenantId))
                  {
                    // A tenant id stored as a JSON string keeps its surrounding quotes, so they
                    // are removed before building the UPN. Example: "\"abc\"" becomes "abc", and a
                    // PC01 device then gets "pc01$@abc".
                    if (tenantId.StartsWith("\"") && tenantId.EndsWith("\""))
                      tenantId = tenantId.Substring(1, tenantId.Length - 2);
                    upn = name.ToLowerInvariant() + "$@" + tenantId;
                  }
                  else
                  {
                    // With neither a domain nor a tenant, the lowercase name alone is the UPN.
                    // domainDns is set to null so that an empty or whitespace domain is stored as
                    // null.
                    upn = name.ToLowerInvariant();
                    domainDns = null;
                  }

                  // last_seen is the time of this scan, while lastAgent carries the agent's own
                  // last update time.
                  DateTime lastSeen = DateTime.UtcNow;

                  var SqlParams2 = new Dictionary<string, object> {
                                                { "id_agent", id },
                                                { "name"    , name },
                                                { "upn_internal", upn },
                                                { "last_seen", lastSeen },
                                                { "lastAgent", lastUpdate },
                                                { "domainDns", domainDns },
                                                { "domainNB" , domainNB }
                                            };

                  // ret >= 0 counts the row as processed and ret > 0 as inserted or updated. A
                  // null result fails both lifted comparisons and counts as neither.
                  int? ret = await DataHistorySqlHelper.ExecuteAsync(DBConn, QueryInsert, SqlParams2, requestInfo, Token).ConfigureAwait(false);

                  if (ret >= 0)
                    Count++;

                  if (ret > 0)
                    Updated++;

                  // Clears the NetBIOS name so a value resolved for one row cannot carry over to
                  // the next.
                  domainNB = null;
                }
                catch (Exception E)
                {
                  cLogManager.LogException(E);
                }
              }

              _duration += (DateTime.UtcNow - _startTime2).TotalMilliseconds;
              // found is set only after the whole reader has been read, so a failure while opening
              // the reader makes the method return false.
              found = true;
            }
          }
        }
        catch (Exception E)
        {
          apiError = E.HResult;

          cLogManager.LogException(E);
        }
        finally
        {
          if (DataHistorySqlHelper.LogSql == true)
            DataHistorySqlHelper.SaveSqlTimingEntry(QueryGet.Name, _startTime, _duration, SqlParams, apiError, requestInfo?.requestName);

          if (DataHistorySqlHelper.LogSql == true)
            DataHistorySqlHelper.SaveSqlTimingEntry(QueryGet.Name + "(total)", _startTime, SqlParams, apiError, requestInfo?.requestName);
        }

        Collector.DoProcessUiMessage(2, $"{RecCount} devices found, {Count} entries processed, {Updated} inserted or updated.", LogLevels.Info);

        // Runs after every table, so with several daily tables the cleanup happens once per table
        // processed.
        await RemoveClientWithoutAgentIDAsync(DBConn, requestInfo, LogDeep + 1, Token).ConfigureAwait(false);

        return found;
      }
      catch (Exception E)
      {
        cLogManager.LogException(E);
      }
      finally
      {
        if (CM != null)
          cLogManager.LogMethodEnd(CM);
      }

      return false;
    }

    /// <summary>
    /// Collects device data for the scan window, first from the overall table if the daily tables
    /// do not reach back far enough, then from every daily table set that overlaps the window. The
    /// result is true only if every table scanned succeeded, because the partial results are
    /// combined with &amp;=.
    /// </summary>
    private async Task<bool> ScanDevicesAsync(cDbConnection DBConn, cDbConnection AgentConn, DateTime lastScanTime, cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token)
    {
      //
      // logging stuff
      //
      MethodBase CM = null;

      if (cLogManager.DefaultLogger.IsDebug == true)
      {
        CM = MethodBase.GetCurrentMethod();
        cLogManager.LogMethodBegin(CM);
      }

      if (cPerformanceLogger.IsActive == true && requestInfo != null)
      {
        if (CM == null)
          CM = MethodBase.GetCurrentMethod();

        cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created);
      }

      var _startTime = DateTime.UtcNow;

      try
      {
        Collector.DoProcessUiMessage(1, "Start scanning the static device properties...", LogLevels.Info);

        var _eventTiming = await getActivityEventTiming(Token, requestInfo, LogDeep + 1).ConfigureAwait(false);

        // Moves the window start back by the device scan and send periods plus one hour. Example:
        // lastScanTime 10:00, deviceScan 3,600,000 ms and deviceSend 1,800,000 ms give 10:00 − 1.5
        // h − 1 h = 07:30. When getActivityEventTiming returns null this line throws, the catch
        // block logs it, and the method returns false.
        DateTime _scanTime = lastScanTime - TimeSpan.FromMilliseconds((_eventTiming.deviceScan + _eventTiming.deviceSend)) - TimeSpan.FromHours(1);

        bool _retVal = true;

        if (useOverallEventTables)
        {
          // Skips the overall table only when the oldest cached daily table set starts at or
          // before the window start, since the daily tables then cover the whole window. Example:
          // oldest From 07:00 and window 07:30 skips it; oldest From 08:00 queries it too.
          if ((EventTablesInfo?.Count >= 1 && EventTablesInfo.First().Value.From <= _scanTime) == false)
            _retVal &= await ScanDevicesDailyAsync(DBConn, AgentConn, null, _scanTime, requestInfo, LogDeep + 1, Token).ConfigureAwait(false);
        }

        if (useDailyEventTables)
        {
          // Daily table sets are looked up by overlap with the window up to the maximum date, so
          // every set that could hold activity after the window start is scanned.
          var _listTables = await getDailyEventTables(_scanTime, DateTime.MaxValue, requestInfo, LogDeep + 1, Token).ConfigureAwait(false);

          // Each daily set is scanned through its DeviceActivity table. Sets come newest first in
          // the order getDailyEventTables returns them.
          foreach (structEventTableNames _tableName in _listTables)
            _retVal &= await ScanDevicesDailyAsync(DBConn, AgentConn, _tableName.DeviceActivity, _scanTime, requestInfo, LogDeep + 1, Token).ConfigureAwait(false);
        }
        return _retVal;
      }
      catch (Exception E)
      {
        Collector.DoProcessUiMessage(1, $"Error while scanning the static device properties!", LogLevels.Info);
        cLogManager.LogException(E);
      }
      finally
      {
        Collector.DoProcessUiMessage(1, "Scanning the static device properties finished.", LogLevels.Info);

        if (cPerformanceLogger.IsActive == true && requestInfo != null)
        {
          cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime);
        }

        if (CM != null)
          cLogManager.LogMethodEnd(CM);
      }

      return false;
    }

    /// <summary>
    /// Reads the user accounts seen on agent devices and links them to main-database users in one
    /// of three ways. Local accounts without a domain are matched to directory users through the
    /// configured assignments. SIDs that convert to an Azure object id update by that id. Every
    /// other account updates by its binary SID. A null EventTable selects the overall statement;
    /// otherwise the table name is formatted into the daily statement.
    /// </summary>
    private async Task<bool> ScanAccountsDailyAsync(cDbConnection DBConn, cDbConnection AgentConn, string EventTable, DateTime lastScanTime, cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token)
    {
      MethodBase CM = null;

      if (cLogManager.DefaultLogger.IsDebug == true)
      {
        CM = MethodBase.GetCurrentMethod();
        cLogManager.LogMethodBegin(CM);
      }

      int apiError = 0;

      try
      {
        cDbQuery QueryGet;

        if (EventTable == null)
        {
          if (!DataHistorySqlHelper.GetWellKnownSqlStatement("GetAgentAccountsTotal", out QueryGet))
            return false;
        }
        else
        {
          if (!DataHistorySqlHelper.GetWellKnownSqlStatement("GetAgentAccountsDaily", out QueryGet))
            return false;

          string _strQuery = string.Format(QueryGet.Query, EventTable);
          QueryGet = QueryGet.Clone(_strQuery);
        }

        // All five statements are required before any row is read, so a missing one makes the
        // method return false without touching the database.
        if (!DataHistorySqlHelper.GetWellKnownSqlStatement("UpdateMainUserAgent", out cDbQuery QueryInsert))
          return false;

        if (!DataHistorySqlHelper.GetWellKnownSqlStatement("UpdateMainUserAgentAzure", out cDbQuery QueryInsertAzure))
          return false;

        if (!DataHistorySqlHelper.GetWellKnownSqlStatement("GetMainUserByAccount", out cDbQuery QueryGetAdAccount))
          return false;

        if (!DataHistorySqlHelper.GetWellKnownSqlStatement("InsertLocalUser", out cDbQuery QueryInsertLocalAccount))
          return false;

        if (!DataHistorySqlHelper.GetWellKnownSqlStatement("UpdateMainUserLastSeen", out cDbQuery QueryUpdateMainUserLastSeen))
          return false;

        var SqlParams = new Dictionary<string, object> {
                                    { "LASTSCAN", lastScanTime }
                                };

        // Null when no local account assignments are configured. In that case accounts without a
        // domain are skipped instead of matched.
        var localAccountAssignments = Collector.InfrastructureConfig.ClientAgent.localAccountAssignments;

        int Count = 0;
        int Updated = 0;
        int RecCount = 0;

        bool found = false;

        double _duration = 0;
        DateTime _startTime2 = DateTime.UtcNow;
        DateTime _startTime = _startTime2;

        try
        {
          using (var Reader = await DataHistorySqlHelper.GetTableResultAsync(AgentConn, QueryGet, SqlParams, Token).ConfigureAwait(false))
          {
            _duration = (DateTime.UtcNow - _startTime2).TotalMilliseconds;
            _startTime2 = DateTime.UtcNow;

            if (Reader != null)
            {
              while (await Reader.ReadAsync().ConfigureAwait(false))
              {
                _duration += (DateTime.UtcNow - _startTime2).TotalMilliseconds;

                try
                {
                  int id = Reader.GetInt32(0);

                  string strSid = Reader.GetString(1);

                  string name = Reader.GetFieldValue<string>(2);

                  string domain = Reader.IsDBNull(3) ? null : Reader.GetFieldValue<string>(3);

                  DateTime? lastAgent = Reader.IsDBNull(4) ? (DateTime?)null : Reader.GetDateTime(4);

                  // Without assignments an account lacking a domain has no way to be matched, so
                  // it is dropped before its SID is parsed.
                  if (localAccountAssignments == null && string.IsNullOrEmpty(domain))
                  {
                    continue;
                  }

                  // Rows whose SID string cannot be parsed into binary form are skipped, since
                  // both the local-account insert and the SID-based update need the binary SID.
                  byte[] objSid = cDataHistoryCollectorActiveDirectory.GetByteArrayFromSid(strSid);

                  if (objSid == null)
                  {
                    continue;
                  }

                  // Local accounts are tried against each assignment in order, and the first
                  // assignment whose derived account name resolves to a main-database user wins.
                  if (string.IsNullOrEmpty(domain) && localAccountAssignments != null)
                  {
                    Guid AdId = Guid.Empty;
                    foreach (var localAccountAssignment in localAccountAssignments)
                    {
                      string searchAccount = name;
                      // The regex keeps only the matched part of the local name, and Regex.Match
                      // gives an empty string when nothing matches. Example: name "svc_user01"
                      // with filter "user\d+" becomes "user01".
                      if (string.IsNullOrEmpty(localAccountAssignment.RegExFilter) == false)
                        searchAccount = Regex.Match(searchAccount, localAccountAssignment.RegExFilter).Value;

                      // Every "*" in the mask is replaced by the current search name. Example:
                      // mask "*.a" turns "user01" into "user01.a"; a mask without "*" is used
                      // unchanged.
                      if (string.IsNullOrEmpty(localAccountAssignment.AccountMask) == false)
                        searchAccount = localAccountAssignment.AccountMask.Replace("*", searchAccount);

                      // Domain is the DNS name that TablePostConfig filled in for this assignment,
                      // so the same account name can resolve differently per domain.
                      var Params = new Dictionary<string, object>()
                        {
                          { "Account", searchAccount },
                          { "Domain", localAccountAssignment.DomainDns },
                        };
                      Guid? AdId2 = await DataHistorySqlHelper.GetScalarResultAsync<Guid?>(DBConn, QueryGetAdAccount, Params, requestInfo, Token);
                      if (AdId2 != null)
                      {
                        AdId = AdId2.Value;
                        break;
                      }
                    }

                    // No assignment resolved to a user, so the local account is not recorded at
                    // all.
                    if (AdId == Guid.Empty)
                    {
                      continue;
                    }

                    var Params2 = new Dictionary<string, object> {
                                                { "id", AdId },
                                                { "id_agent", id },
                                                { "account", name },
                                                { "sid", strSid },
                                                { "sid_bin", objSid },
                                                { "lastseen", lastAgent },
                                            };

                    // Links the local account to the resolved user with both SID forms. Only a
                    // positive result counts as updated, and local accounts are not added to
                    // Count.
                    int? n = await DataHistorySqlHelper.ExecuteAsync(DBConn, QueryInsertLocalAccount, Params2, requestInfo, Token).ConfigureAwait(false);
                    if (n > 0)
                      Updated++;

                    var Params3 = new Dictionary<string, object> {
                                                { "id", AdId },
                                                { "lastAgent", lastAgent },
                                            };

                    // Refreshes the user's last-seen time from the agent. The result is not used,
                    // and the continue stops the local account from also going through the Azure
                    // and SID paths below.
                    n = await DataHistorySqlHelper.ExecuteAsync(DBConn, QueryUpdateMainUserLastSeen, Params3, requestInfo, Token).ConfigureAwait(false);
                    continue;
                  }

                  // A non-empty GUID means the SID converts to an Azure object id, so the user is
                  // updated by that id and the SID-based update is skipped.
                  Guid azureId = cDataHistoryCollectorActiveDirectory.ConvertAzureSidToGuid(strSid);
                  if (azureId != Guid.Empty)
                  {
                    // This inner try keeps a failed Azure update from skipping the loop's
                    // bookkeeping, and the account is still not retried through the SID path.
                    try
                    {
                      var SqlParams3 = new Dictionary<string, object> {
                                                { "id_agent", id },
                                                { "id_azure", azureId},
                                                { "lastAgent", lastAgent }
                                            };

                      int? ret2 = await DataHistorySqlHelper.ExecuteAsync(DBConn, QueryInsertAzure, SqlParams3, requestInfo, Token).ConfigureAwait(false);

                      if (ret2 > 0)
                        Updated++;
                    }
                    catch (Exception E)
                    {
                      cLogManager.LogException(E);
                    }
                    continue;
                  }

                  var SqlParams4 = new Dictionary<string, object> {
                                                { "id_agent", id },
                                                { "sid_bin" , objSid },
                                                { "lastAgent", lastAgent }
                                            };

                  // Domain accounts update the user that owns the binary SID. ret >= 0 counts as
                  // processed and ret > 0 as updated; a null result counts as neither.
                  int? ret = await DataHistorySqlHelper.ExecuteAsync(DBConn, QueryInsert, SqlParams4, requestInfo, Token).ConfigureAwait(false);

                  if (ret >= 0)
                    Count++;

                  if (ret > 0)
                    Updated++;
                }
                catch (Exception E)
                {
                  cLogManager.LogException(E);
                }

                // Resets the stopwatch after each row, so _duration sums only the time spent
                // waiting on ReadAsync and not the per-row updates.
                _startTime2 = DateTime.UtcNow;
              }

              _duration += (DateTime.UtcNow - _startTime2).TotalMilliseconds;

              Collector.DoProcessUiMessage(2, $"{Count} account processed, {Updated} inserted or updated.", LogLevels.Info);
              // A readable result always returns true here, even with no rows. The code after the
              // try block runs only when the reader was null or the read threw.
              return true;
            }
          }
        }
        catch (Exception E)
        {
          apiError = E.HResult;

          cLogManager.LogException(E);
        }
        finally
        {
          if (DataHistorySqlHelper.LogSql == true)
            DataHistorySqlHelper.SaveSqlTimingEntry(QueryGet.Name, _startTime, _duration, SqlParams, apiError, requestInfo?.requestName);

          if (DataHistorySqlHelper.LogSql == true)
            DataHistorySqlHelper.SaveSqlTimingEntry(QueryGet.Name + "(total)", _startTime, SqlParams, apiError, requestInfo?.requestName);
        }

        // Reached only when no reader was returned or the read failed. found is still false at
        // this point, so the method returns false.
        Collector.DoProcessUiMessage(2, $"{RecCount} devices found, {Count} entries processed, {Updated} inserted or updated.", LogLevels.Info);
        return found;
      }
      catch (Exception E)
      {
        cLogManager.LogException(E);
      }
      finally
      {
        if (CM != null)
          cLogManager.LogMethodEnd(CM);
      }

      return false;
    }

    /// <summary>
    /// Account counterpart of ScanDevicesAsync. It uses the same window arithmetic and table
    /// selection, but with the user activity periods and each daily set's UserActivity table. The
    /// results of all scanned tables are combined with &amp;=.
    /// </summary>
    private async Task<bool> ScanAccountsAsync(cDbConnection DBConn, cDbConnection AgentConn, DateTime lastScanTime, cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token)
    {
      //
      // logging stuff
      //
      MethodBase CM = null;

      if (cLogManager.DefaultLogger.IsDebug == true)
      {
        CM = MethodBase.GetCurrentMethod();
        cLogManager.LogMethodBegin(CM);
      }

      if (cPerformanceLogger.IsActive == true && requestInfo != null)
      {
        if (CM == null)
          CM = MethodBase.GetCurrentMethod();

        cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created);
      }

      var _startTime = DateTime.UtcNow;

      try
      {
        Collector.DoProcessUiMessage(1, "Start scanning the user account properties...", LogLevels.Info);

        cActivityEventTiming _eventTiming = await getActivityEventTiming(Token, requestInfo, LogDeep + 1).ConfigureAwait(false);

        // Example: lastScanTime 10:00, userScan 600,000 ms and userSend 300,000 ms give 10:00 − 15
        // min − 1 h = 08:45.
        DateTime _scanTime = lastScanTime - TimeSpan.FromMilliseconds((_eventTiming.userScan + _eventTiming.userSend)) - TimeSpan.FromHours(1);

        bool _retVal = true;

        if (useOverallEventTables)
        {
          // Same coverage rule as for devices: the overall table is read unless the oldest daily
          // set starts at or before the window start.
          if ((EventTablesInfo?.Count >= 1 && EventTablesInfo.First().Value.From <= _scanTime) == false)
            _retVal &= await ScanAccountsDailyAsync(DBConn, AgentConn, null, _scanTime, requestInfo, LogDeep + 1, Token).ConfigureAwait(false);
        }

        if (useDailyEventTables)
        {
          var _listTables = await getDailyEventTables(_scanTime, DateTime.MaxValue, requestInfo, LogDeep + 1, Token).ConfigureAwait(false);

          foreach (structEventTableNames _tableName in _listTables)
            _retVal &= await ScanAccountsDailyAsync(DBConn, AgentConn, _tableName.UserActivity, _scanTime, requestInfo, LogDeep + 1, Token).ConfigureAwait(false);
        }

        return _retVal;
      }
      catch (Exception E)
      {
        Collector.DoProcessUiMessage(1, $"Error while scanning the user account properties!", LogLevels.Info);
        cLogManager.LogException(E);
      }
      finally
      {
        Collector.DoProcessUiMessage(1, "Scanning the user account properties finished.", LogLevels.Info);

        if (cPerformanceLogger.IsActive == true && requestInfo != null)
        {
          cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime);
        }

        if (CM != null)
          cLogManager.LogMethodEnd(CM);
      }

      return false;
    }

    /// <summary>
    /// The agent id is the only identifier this connector needs, whatever information class is
    /// asked for. The awaited completed task only satisfies the async signature.
    /// </summary>
    public override async Task<List<object>> GetIds(cF4sdConnectorIds IdEntry, enumFasdInformationClass InfoClass, cF4sdWebRequestInfo requestInfo, int LogDeep)
    {
      await Task.CompletedTask;
      return new List<object>() { IdEntry.agentId };
    }

    /// <summary>
    /// Builds the health card tables for the computer and user identified in Identities. The user
    /// table is built synchronously, while device info and event tables run as parallel tasks whose
    /// results are merged. It returns null when nothing was produced, when an exception occurs, or
    /// as soon as a requested table lacks its id, and in that last case any tables already
    /// collected are discarded.
    /// </summary>
    public override async Task<List<cF4SDHealthCardRawData.cHealthCardTable>> GetTableResultsVirtualAsync(List<cDataHistoryConfigTable> Tables, Dictionary<enumFasdInformationClass, cF4sdConnectorIds> Identities, DateTime RefTime, int MaxAge, bool instantly, Guid? CacheId, CancellationToken Token, cF4sdWebRequestInfo requestInfo, int LogDeep)
    {
      //
      // logging stuff
      //
      MethodBase CM = null;

      if (cLogManager.DefaultLogger.IsDebug == true)
      {
        CM = MethodBase.GetCurrentMethod();
        cLogManager.LogMethodBegin(CM);
      }

      if (cPerformanceLogger.IsActive == true && requestInfo != null)
      {
        if (CM == null)
          CM = MethodBase.GetCurrentMethod();

        cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created);
      }

      var _startTime = DateTime.UtcNow;

      try
      {
        // -1 stands for "no computer", which the table cases below test for. The user id stays
        // null when no user identity is present.
        int ComputerId = -1;
        int? UserId = null;

        if (Identities.TryGetValue(enumFasdInformationClass.Computer, out var ComputerIdentity))
          ComputerId = ComputerIdentity?.agentId ?? -1;

        if (Identities.TryGetValue(enumFasdInformationClass.User, out var UserIdentity))
          UserId = UserIdentity?.agentId;

        // Measure codes are fetched only when a non-static table is requested, and JSON settings
        // only when some column reads a JSON field, so plain static requests cost no extra
        // queries.
        bool NeedJsons = false;
        bool NeedMeasureCodes = false;

        foreach (var Table in Tables)
        {
          if (Table.Type != eDataHistoryTableType.Static)
            NeedMeasureCodes = true;

          foreach (var Column in Table.Columns.Values)
          {
            if (!(Column is cDataHistoryConfigColumn col))
              continue;

            if (col.SourceJsonField != null)
              NeedJsons = true;
          }
        }

        Dictionary<string, cMeasureCodeInfo> MeasureCodes = null;
        Dictionary<string, string[]> JsonSettings = null;
        if (NeedMeasureCodes == true)
          MeasureCodes = await getMeasureCodes(Token, requestInfo, LogDeep + 1).ConfigureAwait(false);

        if (NeedJsons == true)
          JsonSettings = await getTypeJsonSettingsCodes(Token, requestInfo, LogDeep + 1).ConfigureAwait(false);

        List<cF4SDHealthCardRawData.cHealthCardTable> RetVal = new List<cF4SDHealthCardRawData.cHealthCardTable>();
        List<Task<List<cF4SDHealthCardRawData.cHealthCardTable>>> lstTasks = new List<Task<List<cF4SDHealthCardRawData.cHealthCardTable>>>(Tables.Count);
        foreach (var Table in Tables)
        {
          // A call with a cache id and without instantly is the second, late-delivery pass, so it
          // processes only tables with late-delivery columns. Tables without them were fully
          // delivered by the first pass.
          if (instantly == false && CacheId != null && Table.HasLateDelivery == false)
            continue;

          switch (Table.Name)
          {
            case constAgentUserTableName:
              // Returning null here abandons every table already built in this call, so a request
              // that includes the user table needs a user agent id.
              if (UserId == null || UserId == -1)
                return null;

              RetVal.Add(getUserInfo(UserIdentity));
              break;

            case constAgentDeviceTableName:
              if (ComputerId == -1)
                return null;

              // Started without awaiting so the device query runs in parallel with the event table
              // queries and is collected by Task.WhenAll below.
              lstTasks.Add(getDeviceInfo(ComputerId, Token, requestInfo, LogDeep + 1));
              break;

            case constAgentEventNumericTableName:
              if (ComputerId == -1)
                return null;

              // A non-null cache id marks the second pass, so getHistoricEventData then returns
              // only the late-delivery columns.
              lstTasks.Add(getHistoricEventData(Table, ComputerId, MeasureCodes, JsonSettings, RefTime, MaxAge, instantly, CacheId == null ? false : true, Token, requestInfo, LogDeep + 1));
              break;

            case constAgentEventStringTableName:
              if (ComputerId == -1)
                return null;

              lstTasks.Add(getHistoricEventData(Table, ComputerId, MeasureCodes, JsonSettings, RefTime, MaxAge, instantly, CacheId == null ? false : true, Token, requestInfo, LogDeep + 1));
              break;
          }
        }

        if (lstTasks.Count > 0)
        {
          // Task.WhenAll waits for every task. A task that returns null is skipped, and each
          // non-null list is flattened into the result.
          var Result = await Task.WhenAll(lstTasks).ConfigureAwait(false);
          if (Result != null)
          {
            foreach (var Entry in Result)
              if (Entry != null)
                RetVal.AddRange(Entry);
          }
        }

        if (RetVal.Count > 0)
          return RetVal;
      }
      catch (Exception E)
      {
        cLogManager.LogException(E);
      }
      finally
      {
        if (cPerformanceLogger.IsActive == true && requestInfo != null)
        {
          cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime);
        }

        if (CM != null)
          cLogManager.LogMethodEnd(CM);
      }

      return null;
    }

    /// <summary>
    /// Builds the static user table from data already present in the identity, so no database query
    /// is needed. It returns null when the identity or its agent id is missing.
    /// </summary>
    private cF4SDHealthCardRawData.cHealthCardTable getUserInfo(cF4sdConnectorIds userInfo)
    {
      try
      {
        if (userInfo?.agentId == null)
          return null;

        var retVal = new cF4SDHealthCardRawData.cHealthCardTable()
        {
          Name = constAgentUserTableName,
          InformationClass = enumFasdInformationClass.User,
          Origin = enumDataHistoryOrigin.F4sdAgent,
          IsStatic = true,
          TableType = eDataHistoryTableType.Static
        };

        // The table holds a single row: the agent id and the account type as text.
        retVal.Columns.Add("id", new cF4SDHealthCardRawData.cHealthCardTableColumn(retVal)
        {
          ColumnName = "id",
          Values = new List<object> { userInfo.agentId.Value }
        });

        retVal.Columns.Add("accountType", new cF4SDHealthCardRawData.cHealthCardTableColumn(retVal)
        {
          ColumnName = "accountType",
          Values = new List<object> { userInfo.accountType.ToString() }
        });

        return retVal;

      }
      catch (Exception E)
      {
        cLogManager.LogException(E);
      }

      return null;
    }

    /// <summary>
    /// Reads the static device attributes from the agent as name/JSON-value pairs and turns each
    /// pair whose name matches a configured column's SourceName into a one-value column of the
    /// "agnt-computer" table. It returns null when the id, the statement, the table configuration
    /// or any rows are missing.
    /// </summary>
    private async Task<List<cF4SDHealthCardRawData.cHealthCardTable>> getDeviceInfo(int? agentId, CancellationToken Token, cF4sdWebRequestInfo requestInfo, int LogDeep)
    {
      //
      // logging stuff
      //
      MethodBase CM = null;

      if (cLogManager.DefaultLogger.IsDebug == true)
      {
        CM = MethodBase.GetCurrentMethod();
        cLogManager.LogMethodBegin(CM);
      }

      if (cPerformanceLogger.IsActive == true && requestInfo != null)
      {
        if (CM == null)
          CM = MethodBase.GetCurrentMethod();

        cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created);
      }

      var _startTime = DateTime.UtcNow;

      if (agentId == null)
        return null;

      int id = agentId.Value;

      if (!DataHistorySqlHelper.GetWellKnownSqlStatement("GetComputerAttributesFromAgent", out cDbQuery Query))
        return null;

      var Params = new Dictionary<string, object>() {
                { "id", id },
            };

      try
      {
        try
        {
          // The column layout comes from the cluster configuration. Without a configured device
          // table there is nothing to map the attributes to.
          if (!Collector.ClusterConfig.Tables.TryGetValue(constAgentDeviceTableName, out var Table))
            return null;

          var AgentDb = Collector.InfrastructureConfig.ClientAgent.Connection;
          using (var ConnAgent = new cDbConnection(AgentDb))
          {
            if (!ConnAgent.IsOpen)
            {
              cLogManager.LogEntry("Could not open client agent database '" + AgentDb.Database + "', aborting  query'", LogLevels.Error);
              return null;
            }

            using (var Reader = await DataHistorySqlHelper.GetDataReaderAsync(ConnAgent, Query, Params, Token).ConfigureAwait(false))
            {
              if (Reader != null)
              {
                try
                {
                  if (Reader.HasRows == true)
                  {
                    // Maps source names to configured columns. Columns without a SourceName cannot
                    // receive data and are left out; duplicate source names make ToDictionary
                    // throw, which the surrounding catch turns into a null result.
                    var dicCols = Table.Columns.Values.Where(x => x.SourceName != null).ToDictionary(x => x.SourceName);

                    cF4SDHealthCardRawData.cHealthCardTable RetVal = new cF4SDHealthCardRawData.cHealthCardTable() {
                      InformationClass = enumFasdInformationClass.Computer,
                      Origin = enumDataHistoryOrigin.F4sdAgent
                    };

                    // The id column comes first and is filled from the parameter, not from the
                    // query result.
                    RetVal.Columns.Add("id", new cF4SDHealthCardRawData.cHealthCardTableColumn(RetVal)
                    {
                      ColumnName = "id",
                      Values = new List<object> { id }
                    });

                    while (await Reader.ReadAsync().ConfigureAwait(false))
                    {
                      try
                      {
                        string Name = Reader.GetString(0);
                        string JsonValue = Reader.GetString(1);

                        // Attributes the agent reports but the configuration does not name are
                        // ignored.
                        if (dicCols.TryGetValue(Name, out var Column))
                        {
                          // The stored value is JSON text, converted to the column's configured
                          // value type by the collector's helper.
                          object objValue = cDataHistoryCollector.getJsonValueFromString(JsonValue, Column.ValueType);

                          RetVal.Columns.Add(Column.Name, new cF4SDHealthCardRawData.cHealthCardTableColumn(RetVal) { ColumnName = Column.Name, Values = new List<object> { objValue } });
                        }
                      }
                      catch (Exception E)
                      {
                        cLogManager.LogException(E);
                      }
                    }

                    // Name and information class are set from the configuration only after the
                    // reader has been read, overriding the initial Computer class with the
                    // cluster's class.
                    RetVal.Name = Table.Name;
                    RetVal.InformationClass = Table.ParentCluster.InformationClass;
                    RetVal.IsStatic = true;
                    RetVal.TableType = eDataHistoryTableType.Static;

                    return new List<cF4SDHealthCardRawData.cHealthCardTable> { RetVal };
                  }
                }
                catch (Exception E)
                {
                  cLogManager.LogException(E);
                }
              }
            }
          }
        }
        catch (Exception E)
        {
          cLogManager.LogException(E);
        }
      }
      finally
      {
        if (DataHistorySqlHelper.LogSql == true)
          DataHistorySqlHelper.SaveSqlTimingEntry(Query.Name, _startTime, Params, 0, requestInfo?.requestName);
        if (cPerformanceLogger.IsActive == true && requestInfo != null)
        {
          cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime);
        }

        if (CM != null)
          cLogManager.LogMethodEnd(CM);
      }

      return null;
    }

    /// <summary>
    /// Groups every aggregation entry that one measure code feeds. needsJson makes the readers
    /// decode JSON arrays and objects before passing values on.
    /// </summary>
    private class cMeasureCodeInformation
    {
      internal void AddEntry(cHistoricAggregationEntry entry)
      {
        Entries.Add(entry);
        // A column that reads a JSON element, by index or by field name, switches JSON decoding on
        // for the whole measure code, since all its entries receive the same decoded value.
        if (entry.Column.SourceJsonColumn >= 0 || string.IsNullOrEmpty(entry.Column.SourceJsonField) == false)
          needsJson = true;
      }

      internal List<cHistoricAggregationEntry> Entries = new List<cHistoricAggregationEntry>();
      internal bool needsJson = false;
    }

    private class cMeasureCodeInfo
    {
      internal int MeasureCode;
      internal int TypeCode;
      internal int StatusCode;
    }

    /// <summary>
    /// Loads the agent's measure codes for the organization into a dictionary keyed by name. It
    /// returns null when the statement, the connection or any rows are missing, so callers must
    /// handle a null dictionary.
    /// </summary>
    private async Task<Dictionary<string, cMeasureCodeInfo>> getMeasureCodes(CancellationToken Token, cF4sdWebRequestInfo requestInfo, int LogDeep)
    {
      //
      // logging stuff
      //
      MethodBase CM = null;

      if (cLogManager.DefaultLogger.IsDebug == true)
      {
        CM = MethodBase.GetCurrentMethod();
        cLogManager.LogMethodBegin(CM);
      }

      if (cPerformanceLogger.IsActive == true && requestInfo != null)
      {
        if (CM == null)
          CM = MethodBase.GetCurrentMethod();

        cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created);
      }

      var _startTime = DateTime.UtcNow;

      if (!DataHistorySqlHelper.GetWellKnownSqlStatement("GetMeasureCodesFromAgent", out cDbQuery Query))
        return null;

      var _params = new Dictionary<string, object>() {
        { "ORGCODE", OrganizationCode }
      };

      int sqlerror = 0;
      DateTime sqlStartTime = DateTime.UtcNow;

      try
      {
        try
        {
          var AgentDb = Collector.InfrastructureConfig.ClientAgent.Connection;
          using (var ConnAgent = new cDbConnection(AgentDb))
          {
            if (!ConnAgent.IsOpen)
            {
              cLogManager.LogEntry("Could not open client agent database '" + AgentDb.Database + "', aborting  query'", LogLevels.Error);
              return null;
            }

            using (var Reader = await DataHistorySqlHelper.GetDataReaderAsync(ConnAgent, Query, _params, Token).ConfigureAwait(false))
            {
              if (Reader != null)
              {
                try
                {
                  if (Reader.HasRows == true)
                  {
                    Dictionary<string, cMeasureCodeInfo> RetVal = new Dictionary<string, cMeasureCodeInfo>();
                    while (await Reader.ReadAsync().ConfigureAwait(false))
                    {
                      try
                      {
                        int Id = Reader.GetInt32(0);
                        string Name = Reader.GetString(1);
                        int TypeCode = Reader.GetInt32(2);
                        // A null status is read as 0, which is the lowest value and therefore wins
                        // the duplicate-name rule below.
                        int StatusCode = Reader.IsDBNull(3) ? 0 : Reader.GetInt32(3);

                        var Info = new cMeasureCodeInfo()
                        {
                          MeasureCode = Id,
                          TypeCode = TypeCode,
                          StatusCode = StatusCode
                        };

                        // When a name appears more than once, the entry with the lower status code
                        // is kept. Example: rows with status 2 and then 0 keep the 0 entry; a
                        // later row with status 1 does not replace it.
                        if (RetVal.TryGetValue(Name, out cMeasureCodeInfo _mc))
                        {
                          if (StatusCode < _mc.StatusCode)
                            RetVal[Name] = Info;
                        }
                        else
                          RetVal.Add(Name, Info);
                      }
                      catch (Exception E)
                      {
                        cLogManager.LogException(E);
                      }
                    }

                    return RetVal;
                  }
                }
                catch (Exception E)
                {
                  cLogManager.LogException(E);
                }
              }
            }
          }
        }
        catch (Exception E)
        {
          sqlerror = E.HResult;
          cLogManager.LogException(E);
        }
      }
      finally
      {
        if (DataHistorySqlHelper.LogSql == true)
          DataHistorySqlHelper.SaveSqlTimingEntry(Query.Name, sqlStartTime, _params, sqlerror, requestInfo?.requestName);
        if (cPerformanceLogger.IsActive == true && requestInfo != null)
        {
          cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime);
        }

        if (CM != null)
          cLogManager.LogMethodEnd(CM);
      }

      return null;
    }

    /// <summary>
    /// Loads the JSON field lists per event type name. getHistoricEventDetails uses a list to find
    /// which array position a column's SourceJsonField refers to, and getHistoricEventData passes
    /// the whole map to the aggregation entries.
    /// </summary>
    private async Task<Dictionary<string, string[]>> getTypeJsonSettingsCodes(CancellationToken Token, cF4sdWebRequestInfo requestInfo, int LogDeep)
    {
      //
      // logging stuff
      //
      MethodBase CM = null;

      if (cLogManager.DefaultLogger.IsDebug == true)
      {
        CM = MethodBase.GetCurrentMethod();
        cLogManager.LogMethodBegin(CM);
      }

      if (cPerformanceLogger.IsActive == true && requestInfo != null)
      {
        if (CM == null)
          CM = MethodBase.GetCurrentMethod();

        cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created);
      }

      var _startTime = DateTime.UtcNow;

      try
      {
        if (!DataHistorySqlHelper.GetWellKnownSqlStatement("GetTypeJsonSettingsFromAgent", out cDbQuery Query))
          return null;

        var AgentDb = Collector.InfrastructureConfig.ClientAgent.Connection;

        int sqlerror = 0;
        DateTime sqlStartTime = DateTime.UtcNow;

        try
        {
          using (var ConnAgent = new cDbConnection(AgentDb))
          {
            if (!ConnAgent.IsOpen)
            {
              cLogManager.LogEntry("Could not open client agent database '" + AgentDb.Database + "', aborting  query'", LogLevels.Error);
              return null;
            }

            using (var Reader = await DataHistorySqlHelper.GetDataReaderAsync(ConnAgent, Query, null, Token).ConfigureAwait(false))
            {
              if (Reader != null)
              {
                try
                {
                  if (Reader.HasRows == true)
                  {
                    Dictionary<string, string[]> RetVal = new Dictionary<string, string[]>();
                    while (await Reader.ReadAsync().ConfigureAwait(false))
                    {
                      try
                      {
                        string Name = Reader.GetString(0);
                        string strJson = Reader.GetString(1);

                        // Rows whose JSON fails to parse are logged by the per-row catch and
                        // skipped. Rows without a values array add nothing, and a later row with
                        // the same name overwrites an earlier one.
                        var objJson = JsonConvert.DeserializeObject<jsonTypeSettings>(strJson);
                        if (objJson?.values != null)
                          RetVal[Name] = objJson.values;
                      }
                      catch (Exception E)
                      {
                        cLogManager.LogException(E);
                      }
                    }

                    return RetVal;
                  }
                }
                catch (Exception E)
                {
                  cLogManager.LogException(E);
                }
              }
            }
          }
        }
        catch (Exception E)
        {
          sqlerror = E.HResult;
          cLogManager.LogException(E);
        }
        finally
        {
          if (DataHistorySqlHelper.LogSql == true)
            DataHistorySqlHelper.SaveSqlTimingEntry(Query.Name, sqlStartTime, "", sqlerror, requestInfo?.requestName);
        }
      }
      catch (Exception E)
      {
        cLogManager.LogException(E);
      }
      finally
      {
        if (cPerformanceLogger.IsActive == true && requestInfo != null)
        {
          cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime);
        }

        if (CM != null)
          cLogManager.LogMethodEnd(CM);
      }

      return null;
    }

    /// <summary>
    /// Reads the configured scan and send periods for computer and user activity. It returns a
    /// timing object whose fields stay 0 when nothing matches, or null when the statement or the
    /// connection is missing; callers must handle the null.
    /// </summary>
    private async Task<cActivityEventTiming> getActivityEventTiming(CancellationToken Token, cF4sdWebRequestInfo requestInfo, int LogDeep)
    {
      //
      // logging stuff
      //
      MethodBase CM = null;

      if (cLogManager.DefaultLogger.IsDebug == true)
      {
        CM = MethodBase.GetCurrentMethod();
        cLogManager.LogMethodBegin(CM);
      }

      if (cPerformanceLogger.IsActive == true && requestInfo != null)
      {
        if (CM == null)
          CM = MethodBase.GetCurrentMethod();

        cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created);
      }

      if (!DataHistorySqlHelper.GetWellKnownSqlStatement("GetActivityPeriods", out cDbQuery Query))
        return null;

      var Params = new Dictionary<string, object>() {
        { "ORGCODE", OrganizationCode }
      };

      // Created before the query, so a failed read still returns zeros and the scan window is then
      // moved back by only the fixed hour.
      cActivityEventTiming retVal = new cActivityEventTiming();
      DateTime _startTime = DateTime.UtcNow;


      try
      {
        try
        {
          var AgentDb = Collector.InfrastructureConfig.ClientAgent.Connection;
          using (var ConnAgent = new cDbConnection(AgentDb))
          {
            if (!ConnAgent.IsOpen)
            {
              cLogManager.LogEntry("Could not open client agent database '" + AgentDb.Database + "', aborting  query'", LogLevels.Error);
              return null;
            }

            using (var Reader = await DataHistorySqlHelper.GetDataReaderAsync(ConnAgent, Query, Params, Token).ConfigureAwait(false))
            {
              if (Reader != null)
              {
                try
                {
                  if (Reader.HasRows == true)
                  {
                    while (await Reader.ReadAsync().ConfigureAwait(false))
                    {
                      try
                      {
                        int _mc = Reader.GetInt32(0);
                        int _tc = Reader.GetInt32(1);
                        int? _oc = Reader.IsDBNull(2) ? (int?)null : Reader.GetInt32(2);
                        // The period is stored as text and parsed here. A non-numeric value
                        // throws, and the per-row catch skips that row.
                        int _val = int.Parse(Reader.GetString(3));

                        switch (_mc)
                        {
                          //
                          //  nur diese 4 anschauen
                          //
                          case 40: // computer activity
                            switch (_tc)
                            {
                              case 1:
                                // A row with a non-null third column always overrides the value,
                                // while a row with a null one only fills a value still at 0.
                                // Example: a null-row value 600000 followed by a non-null-row
                                // value 300000 ends as 300000; in the reverse order it also ends
                                // as 300000.
                                if (_oc != null || retVal.deviceSend == 0)
                                  retVal.deviceSend = _val;
                                break;

                              case 2:
                                if (_oc != null || retVal.deviceScan == 0)
                                  retVal.deviceScan = _val;
                                break;
                            }

                            break;

                          case 41: // user activity
                            switch (_tc)
                            {
                              case 1:
                                if (_oc != null || retVal.userSend == 0)
                                  retVal.userSend = _val;
                                break;

                              case 2:
                                if (_oc != null || retVal.userScan == 0)
                                  retVal.userScan = _val;
                                break;
                            }

                            break;
                        }
                      }
                      catch (Exception E)
                      {
                        cLogManager.LogException(E);
                      }
                    }
                  }
                }
                catch (Exception E)
                {
                  cLogManager.LogException(E);
                }
              }
            }
          }
        }
        catch (Exception E)
        {
          cLogManager.LogException(E);
        }
      }
      finally
      {
        if (DataHistorySqlHelper.LogSql == true)
          DataHistorySqlHelper.SaveSqlTimingEntry(Query.Name, _startTime, Params, 0, requestInfo?.requestName);
        if (cPerformanceLogger.IsActive == true && requestInfo != null)
        {
          cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime);
        }

        if (CM != null)
          cLogManager.LogMethodEnd(CM);
      }

      return retVal;
    }

    /// <summary>
    /// Turns a raw agent field into the value the aggregation and detail code expects. DBNull
    /// becomes null, and a string starting with a quote is always decoded as a JSON string. Strings
    /// starting with "[" or "{" are decoded into an object array or a custom measure object only
    /// when needJsonDecode is true. Other strings pass through unchanged.
    /// </summary>
    private static object GetValueFromDbField(object val, bool needJsonDecode)
    {
      try
      {
        if (val == System.DBNull.Value)
          val = null;

        if (val is string strVal)
        {
          // Example: the field "\"abc\"" becomes abc, "[1,\"x\"]" becomes a two-element object
          // array when JSON is needed, and "[1,2]" stays text when it is not.
          if (strVal.StartsWith("\""))
            val = JsonConvert.DeserializeObject<string>(strVal);
          else if (needJsonDecode == true && strVal.StartsWith("["))
            val = JsonConvert.DeserializeObject<object[]>(strVal);
          else if (needJsonDecode == true && strVal.StartsWith("{"))
            val = JsonConvert.DeserializeObject<cDataHistoryCustomJsonMeasure>(strVal);
          else
            val = strVal;
        }
      }
      catch (Exception E)
      {
        // On a parse error the value keeps its last assignment, so the raw string is returned and
        // the problem is logged only as a warning.
        cLogManager.LogException(E, LogLevels.Warning);
      }

      return val;
    }

    /// <summary>
    /// Whether a table gets a second, late-delivery pass depends only on its configuration flag.
    /// </summary>
    public override bool CheckIfLateDelivery(cDataHistoryConfigTable Table)
    {
      return Table.HasLateDelivery;
    }

    /// <summary>
    /// Reads the overall event table for one agent and feeds each row into the aggregation entries
    /// of its measure code. mcFilter limits the query to the wanted codes, and MaxAge goes to the
    /// query as the Age parameter.
    /// </summary>
    private async Task getHistoricEventDataTotal(int AgentId, string TableType, string mcFilter, Dictionary<int, cMeasureCodeInformation> McColumns, int MaxAge, DateTime RefTime, CancellationToken Token, cF4sdWebRequestInfo requestInfo, int LogDeep)
    {
      //
      // logging stuff
      //
      MethodBase CM = null;

      if (cLogManager.DefaultLogger.IsDebug == true)
      {
        CM = MethodBase.GetCurrentMethod();
        cLogManager.LogMethodBegin(CM);
      }

      if (cPerformanceLogger.IsActive == true && requestInfo != null)
      {
        if (CM == null)
          CM = MethodBase.GetCurrentMethod();

        cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created);
      }

      var _startTime = DateTime.UtcNow;

      try
      {
        try
        {
          // Example: TableType "Numeric" selects the statement
          // GetComputerHistoricEventsTotalNumericFromAgent.
          string QueryName = "GetComputerHistoricEventsTotal" + TableType + "FromAgent";

          if (!DataHistorySqlHelper.GetWellKnownSqlStatement(QueryName, out cDbQuery Query))
            return;

          // The filter is a comma-separated list of integer codes built by getHistoricEventData
          // and put into the {0} placeholder of the statement text.
          string strQuery = string.Format(Query.Query, mcFilter);

          var Params = new Dictionary<string, object>() {
            { "ID", AgentId },
            { "Age", MaxAge },
          };

          int sqlerror = 0;
          DateTime sqlStartTime = DateTime.UtcNow;

          try
          {
            var AgentDb = Collector.InfrastructureConfig.ClientAgent.Connection;
            using (var ConnAgent = new cDbConnection(AgentDb))
            {
              if (!ConnAgent.IsOpen)
              {
                cLogManager.LogEntry("Could not open client agent database '" + AgentDb.Database + "', aborting  query'", LogLevels.Error);
                return;
              }

              using (var Reader = await DataHistorySqlHelper.GetDataReaderAsync(ConnAgent.Connection, strQuery, Params, Token).ConfigureAwait(false))
              {
                if (Reader != null)
                {
                  try
                  {
                    if (Reader.HasRows == true)
                    {
                      while (await Reader.ReadAsync().ConfigureAwait(false))
                      {
                        int _MC = Reader.GetInt32(0);
                        DateTime _EventTime = Reader.GetDateTime(1);

                        // A missing duration counts as 1 in the aggregation.
                        int _EventDuration = Reader.IsDBNull(3) ? 1 : Reader.GetInt32(3);

                        // Rows for codes no column asked for are skipped. A code can feed several
                        // columns, and every entry receives the same value.
                        if (McColumns.TryGetValue(_MC, out var aggEntry) == true)
                        {
                          var Value = GetValueFromDbField(Reader.GetValue(2), aggEntry.needsJson);

                          foreach (var aggValEntry in aggEntry.Entries)
                            aggValEntry.addValue(Value, _EventTime, RefTime, _EventDuration);
                        }
                      }
                    }
                  }
                  catch (Exception E)
                  {
                    cLogManager.LogException(E);
                  }
                }
              }
            }
          }
          catch (Exception E)
          {
            sqlerror = E.HResult;
            cLogManager.LogException(E);
          }
          finally
          {
            // Filter is added only after the query has run, so it appears in the timing log
            // without being sent as a SQL parameter.
            Params.Add("Filter", mcFilter);
            if (DataHistorySqlHelper.LogSql == true)
              DataHistorySqlHelper.SaveSqlTimingEntry(Query.Name, sqlStartTime, Params, sqlerror, requestInfo?.requestName);
          }
        }
        catch (Exception E)
        {
          cLogManager.LogException(E);
        }
      }
      finally
      {
        if (cPerformanceLogger.IsActive == true && requestInfo != null)
        {
          cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime);
        }

        if (CM != null)
          cLogManager.LogMethodEnd(CM);
      }
    }

    /// <summary>
    /// Reads one daily table for the wanted measure codes. It is the per-day counterpart of
    /// getHistoricEventDataTotal, but the age limit is applied in code against RefTime instead of
    /// in SQL.
    /// </summary>
    private async Task getHistoricEventDataDaily(int AgentId, string TableName, string mcFilter, Dictionary<int, cMeasureCodeInformation> McColumns, int MaxAge, DateTime RefTime, CancellationToken Token, cF4sdWebRequestInfo requestInfo, int LogDeep)
    {
      //
      // logging stuff
      //
      MethodBase CM = null;

      if (cLogManager.DefaultLogger.IsDebug == true)
      {
        CM = MethodBase.GetCurrentMethod();
        cLogManager.LogMethodBegin(CM);
      }

      if (cPerformanceLogger.IsActive == true && requestInfo != null)
      {
        if (CM == null)
          CM = MethodBase.GetCurrentMethod();

        cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created);
      }

      var _startTime = DateTime.UtcNow;

      try
      {
        try
        {
          if (!DataHistorySqlHelper.GetWellKnownSqlStatement("GetComputerHistoricEventsDailyFromAgent", out cDbQuery Query))
            return;

          // The statement has two placeholders: {0} for the daily table name and {1} for the
          // measure code list.
          string strQuery = string.Format(Query.Query, TableName, mcFilter);

          var Params = new Dictionary<string, object>() {
            { "ID", AgentId },
          };

          int sqlerror = 0;
          DateTime sqlStartTime = DateTime.UtcNow;

          try
          {
            var AgentDb = Collector.InfrastructureConfig.ClientAgent.Connection;
            using (var ConnAgent = new cDbConnection(AgentDb))
            {
              if (!ConnAgent.IsOpen)
              {
                cLogManager.LogEntry("Could not open client agent database '" + AgentDb.Database + "', aborting  query'", LogLevels.Error);
                return;
              }

              using (var Reader = await DataHistorySqlHelper.GetDataReaderAsync(ConnAgent.Connection, strQuery, Params, Token).ConfigureAwait(false))
              {
                if (Reader != null)
                {
                  try
                  {
                    if (Reader.HasRows == true)
                    {
                      while (await Reader.ReadAsync().ConfigureAwait(false))
                      {
                        int _MC = Reader.GetInt32(0);
                        DateTime _EventTime = Reader.GetDateTime(1);

                        // Example: RefTime on day 10 with MaxAge 7 drops events before day 3 at
                        // the same time of day, because older rows in the table are still returned
                        // by the query.
                        if (_EventTime < RefTime - TimeSpan.FromDays(MaxAge))
                          continue;

                        int _EventDuration = Reader.IsDBNull(3) ? 1 : Reader.GetInt32(3);

                        if (McColumns.TryGetValue(_MC, out var aggEntry) == true)
                        {
                          var Value = GetValueFromDbField(Reader.GetValue(2), aggEntry.needsJson);

                          foreach (var aggValEntry in aggEntry.Entries)
                            aggValEntry.addValue(Value, _EventTime, RefTime, _EventDuration);
                        }
                      }
                    }
                  }
                  catch (Exception E)
                  {
                    cLogManager.LogException(E);
                  }
                }
              }
            }
          }
          catch (Exception E)
          {
            sqlerror = E.HResult;
            cLogManager.LogException(E);
          }
          finally
          {
            // Table name and filter are logged as parameters only after execution; neither is sent
            // as a SQL parameter.
            Params.Add("TableName", TableName);
            Params.Add("Filter", mcFilter);

            if (DataHistorySqlHelper.LogSql == true)
              DataHistorySqlHelper.SaveSqlTimingEntry(Query.Name, sqlStartTime, Params, sqlerror, requestInfo?.requestName);
          }
        }
        catch (Exception E)
        {
          cLogManager.LogException(E);
        }
      }
      finally
      {
        if (cPerformanceLogger.IsActive == true && requestInfo != null)
        {
          cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime);
        }

        if (CM != null)
          cLogManager.LogMethodEnd(CM);
      }
    }

    /// <summary>
    ///   computes daily event information for the event table defined
    /// </summary>
    /// <param name="AgentId">
    ///   (int) agent id of the device
    /// </param>
    /// <param name="TableName">
    ///   name of the event table
    /// </param>
    /// <param name="aggEntry">
    ///   measure code information with its aggregation entries
    /// </param>
    /// <param name="MaxAge">
    ///   only entries newer than that in days are used for getting values
    /// </param>
    /// <param name="RefTime">
    ///   Base date for code columns, that need the last event time
    /// </param>
    /// <param name="Token">
    ///   the globals cancel token
    /// </param>
    /// <param name="requestInfo">
    ///   request specific information transferred from web call
    /// </param>
    /// <param name="LogDeep">
    ///   current deep of logging
    /// </param>
    /// <returns>
    ///   the task; the values are added to the aggregation entries
    /// </returns>
    private async Task getHistoricEventDataDailyUsage(int AgentId, string TableName, cMeasureCodeInformation aggEntry, int MaxAge, DateTime RefTime, CancellationToken Token, cF4sdWebRequestInfo requestInfo, int LogDeep)
    {
      // Unlike getHistoricEventDataDaily, this reads an activity table with no measure-code
      // filter, so every row goes into the single aggregation entry the caller passed in.
      MethodBase CM = null;

      if (cLogManager.DefaultLogger.IsDebug == true)
      {
        CM = MethodBase.GetCurrentMethod();
        cLogManager.LogMethodBegin(CM);
      }

      if (cPerformanceLogger.IsActive == true && requestInfo != null)
      {
        if (CM == null)
          CM = MethodBase.GetCurrentMethod();

        cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created);
      }

      var _startTime = DateTime.UtcNow;

      try
      {
        try
        {
          if (!DataHistorySqlHelper.GetWellKnownSqlStatement("GetComputerHistoricEventsDailyUsageFromAgent", out cDbQuery Query))
            return;

          // Only the table name is placed into the statement. The agent id is bound as the ID
          // parameter.
          string strQuery = string.Format(Query.Query, TableName);

          var Params = new Dictionary<string, object>() {
            { "ID", AgentId },
          };

          int sqlerror = 0;
          DateTime sqlStartTime = DateTime.UtcNow;

          try
          {
            var AgentDb = Collector.InfrastructureConfig.ClientAgent.Connection;
            using (var ConnAgent = new cDbConnection(AgentDb))
            {
              if (!ConnAgent.IsOpen)
              {
                cLogManager.LogEntry("Could not open client agent database '" + AgentDb.Database + "', aborting  query'", LogLevels.Error);
                return;
              }

              using (var Reader = await DataHistorySqlHelper.GetDataReaderAsync(ConnAgent.Connection, strQuery, Params, Token).ConfigureAwait(false))
              {
                if (Reader != null)
                {
                  try
                  {
                    if (Reader.HasRows == true)
                    {
                      while (await Reader.ReadAsync().ConfigureAwait(false))
                      {
                        int _MC = Reader.GetInt32(0);

                        DateTime _EventTime = Reader.GetDateTime(1);

                        // Same age cut as the other daily reader. Example: MaxAge 30 keeps events
                        // up to 30 days before RefTime.
                        if (_EventTime < RefTime - TimeSpan.FromDays(MaxAge))
                          continue;

                        int _EventDuration = Reader.IsDBNull(3) ? 1 : Reader.GetInt32(3);

                        // needsJson comes from the one measure code this call serves, usually 40
                        // or 41 as picked by getHistoricEventData.
                        var Value = GetValueFromDbField(Reader.GetValue(2), aggEntry.needsJson);

                        foreach (var aggValEntry in aggEntry.Entries)
                          aggValEntry.addValue(Value, _EventTime, RefTime, _EventDuration);
                      }
                    }
                  }
                  catch (Exception E)
                  {
                    cLogManager.LogException(E);
                  }
                }
              }
            }
          }
          catch (Exception E)
          {
            sqlerror = E.HResult;
            cLogManager.LogException(E);
          }
          finally
          {
            Params.Add("TableName", TableName);

            if (DataHistorySqlHelper.LogSql == true)
              DataHistorySqlHelper.SaveSqlTimingEntry(Query.Name, sqlStartTime, Params, sqlerror, requestInfo?.requestName);
          }
        }
        catch (Exception E)
        {
          cLogManager.LogException(E);
        }
      }
      finally
      {
        if (cPerformanceLogger.IsActive == true && requestInfo != null)
        {
          cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime);
        }

        if (CM != null)
          cLogManager.LogMethodEnd(CM);
      }
    }


    /// <summary>
    ///   computes all information for a single event table
    /// </summary>
    /// <param name="Table">
    ///   configuration of the event table
    /// </param>
    /// <param name="AgentId">
    ///   (int) agent id for the accessed system
    /// </param>
    /// <param name="MeasureCodes">
    ///   List of information about the measure codes
    /// </param>
    /// <param name="MaxAge">
    ///   (int) max history to consider for the event time
    /// </param>
    /// <param name="RefTime">
    ///   reference time for computing the last event info
    /// </param>
    /// <param name="Token">
    ///   cancel token for terminate current functions
    /// </param>
    /// <param name="requestInfo">
    ///   F4SD specific reference information
    /// </param>
    /// <param name="LogDeep">
    ///   current log deep value
    /// </param>
    /// <returns>
    ///   the historic and the latest table, null on error
    /// </returns>
    private async Task<List<cF4SDHealthCardRawData.cHealthCardTable>> getHistoricEventData(cDataHistoryConfigTable Table, int AgentId, Dictionary<string, cMeasureCodeInfo> MeasureCodes, Dictionary<string, string[]> JsonSettings, DateTime RefTime, int MaxAge, bool instantly, bool IsSecondCall, CancellationToken Token, cF4sdWebRequestInfo requestInfo, int LogDeep)
    {
      //
      // logging stuff
      //
      MethodBase CM = null;

      // Logs the late-delivery flags up front because they decide which columns this call
      // includes.
      if (cLogManager.DefaultLogger.IsDebug == true)
      {
        CM = MethodBase.GetCurrentMethod();
        cLogManager.LogMethodBegin(CM);
        cLogManager.LogEntry($"Table: {Table.Name}, HasLateDelivery: {Table.HasLateDelivery}, Instantly: {instantly}, IsSecondCall: {IsSecondCall}", LogLevels.Debug);
      }

      if (cPerformanceLogger.IsActive == true && requestInfo != null)
      {
        if (CM == null)
          CM = MethodBase.GetCurrentMethod();

        cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created);
      }

      var _startTime = DateTime.UtcNow;

      string TableType;
      // Only the two event tables are supported. Any other table name returns null before logging
      // ends, so the finally block below does not run for it.
      switch (Table.Name)
      {
        case constAgentEventNumericTableName:
          TableType = "Numeric";
          break;

        case constAgentEventStringTableName:
          TableType = "String";
          break;

        default:
          return null;
      }

      try
      {
        // Maps each measure code to the aggregation entries of every column that reads it, and it
        // is shared by all parallel readers started below.
        Dictionary<int, cMeasureCodeInformation> McColumns = new Dictionary<int, cMeasureCodeInformation>();

        // find MeasureCode Numbers
        foreach (var _Entry in Table.Columns.Values)
        {
          if (!(_Entry is cDataHistoryConfigColumn col))
            continue;

          // Columns whose source name has no measure code are left out, so they are missing from
          // both returned tables.
          if (!MeasureCodes.TryGetValue(col.SourceName, out var _mc))
          {
            continue;
          }

          // Without instantly, the first call takes only the columns that are not late and the
          // second call (IsSecondCall) only the late ones. With instantly, all columns are taken
          // in one call.
          if (!instantly)
          {
            if (IsSecondCall)
            {
              if (!_Entry.LateDelivery)
                continue;
            }
            else
            {
              if (_Entry.LateDelivery)
                continue;
            }
          }

          if (!McColumns.TryGetValue(_mc.MeasureCode, out var _colList))
          {
            _colList = new cMeasureCodeInformation();
            McColumns[_mc.MeasureCode] = _colList;
          }

          // Each column gets its own aggregation entry sized from MaxAge + 1 and holding the JSON
          // settings for resolving JSON fields.
          cHistoricAggregationEntry AE = new cHistoricAggregationEntry(col, MaxAge + 1, JsonSettings);

          _colList.AddEntry(AE);
        }

        // Example: codes 40, 41 and 57 produce "40,41,57". An empty dictionary produces an empty
        // filter string.
        string mcFilter = "";
        foreach (var _mc in McColumns.Keys)
        {
          if (mcFilter != "")
            mcFilter += ",";

          mcFilter += _mc.ToString();
        }

        List<Task> _listTask = new List<Task>();

        // nur alle TOTAL-values holen, wenn _es_ Werte gibt!
        if (useOverallEventTables)
        {
          // The overall tables are read only when the oldest daily set starts after the start of
          // the MaxAge window. Example: MaxAge 30 with the oldest daily set starting 10 days ago
          // still reads the overall table.
          if ((EventTablesInfo?.Count >= 1 && EventTablesInfo.First().Value.From <= DateTime.UtcNow - TimeSpan.FromDays(MaxAge)) == false)
            _listTask.Add(getHistoricEventDataTotal(AgentId, TableType, mcFilter, McColumns, MaxAge, RefTime, Token, requestInfo, LogDeep + 1));
        }

        if (useDailyEventTables)
        {
          // Daily sets overlapping the last MaxAge days, counted from now and not from RefTime.
          var _tableNames = await getDailyEventTables(MaxAge, requestInfo, LogDeep + 1, Token).ConfigureAwait(false);

          if (_tableNames != null)
          {
            foreach (var tableNameInfo in _tableNames)
            {
              string _tableName = null;

              switch (TableType)
              {
                case "Numeric":
                  // Numeric tables also pull activity durations: code 40 from each set's device
                  // activity table and code 41 from its user activity table, each into the entries
                  // of that code only.
                  if (McColumns.TryGetValue(40, out var aggEntry1))
                    _listTask.Add(getHistoricEventDataDailyUsage(AgentId, tableNameInfo.DeviceActivity, aggEntry1, MaxAge, RefTime, Token, requestInfo, LogDeep + 1));

                  if (McColumns.TryGetValue(41, out var aggEntry2))
                    _listTask.Add(getHistoricEventDataDailyUsage(AgentId, tableNameInfo.UserActivity, aggEntry2, MaxAge, RefTime, Token, requestInfo, LogDeep + 1));
                  // Numeric values come from the simple-values table and string values from the
                  // JSON-data table of the same set.
                  _tableName = tableNameInfo.SimpleValues;
                  break;

                case "String":
                  _tableName = tableNameInfo.JsonData;
                  break;
              }

              if (_tableName != null)
              {
                _listTask.Add(getHistoricEventDataDaily(AgentId, _tableName, mcFilter, McColumns, MaxAge, RefTime, Token, requestInfo, LogDeep + 1));
              }
            }
          }
        }

        // All readers finish before the tables are assembled, since they fill the aggregation
        // entries in McColumns.
        await Task.WhenAll(_listTask).ConfigureAwait(false);

        // The "-latest" table holds one value per column and is named as the historic table's
        // AlternateStaticTable, so a consumer can find it from the historic one.
        cF4SDHealthCardRawData.cHealthCardTable RetValLatest = new cF4SDHealthCardRawData.cHealthCardTable()
        {
          Name = Table.Name + "-latest",
          InformationClass = Table.ParentCluster.InformationClass,
          Origin = Table.ParentCluster.Origin,
          IsStatic = true,
          TableType = eDataHistoryTableType.Static
        };
        cF4SDHealthCardRawData.cHealthCardTable RetValHistoric = new cF4SDHealthCardRawData.cHealthCardTable()
        {
          Name = Table.Name,
          InformationClass = Table.ParentCluster.InformationClass,
          Origin = Table.ParentCluster.Origin,
          IsStatic = false,
          TableType = eDataHistoryTableType.History,
          AlternateStaticTable = RetValLatest.Name
        };

        foreach (var Entry in McColumns)
        {
          foreach (var subEntry in Entry.Value.Entries)
          {
            var col = new cF4SDHealthCardRawData.cHealthCardTableColumn(RetValHistoric)
            {
              ColumnName = subEntry.Column.Name,
              Values = subEntry.getValues()
            };

            RetValHistoric.Columns[subEntry.Column.Name] = col;

            object Value;
            // Columns aggregated by latest time report the time of the last event; all others
            // report the last value.
            if (subEntry.Column.AggregationType == eDataHistoryAggregationType.latestTime)
              Value = subEntry.LastestEvent;
            else
              Value = subEntry.LatestValue;

            var col2 = new cF4SDHealthCardRawData.cHealthCardTableColumn(RetValLatest)
            {
              ColumnName = subEntry.Column.Name,
              Values = new List<object> { Value }
            };

            RetValLatest.Columns[subEntry.Column.Name] = col2;
          }
        }

        // Inserted columns, that are incomplete should be reported at this point
        //
        if (instantly == false && IsSecondCall == false && Table.HasLateDelivery == true)
        {
          // The late columns were left out of McColumns on this first call, so adding them as
          // empty incomplete columns does not collide with a column built above.
          foreach (var _col in Table.Columns.Values)
          {
            if (_col.LateDelivery == true)
            {
              RetValHistoric.Columns.Add(_col.Name, new cF4SDHealthCardRawData.cHealthCardTableColumn(RetValHistoric)
              {
                ColumnName = _col.Name,
                IsIncomplete = true
              });

              RetValLatest.Columns.Add(_col.Name, new cF4SDHealthCardRawData.cHealthCardTableColumn(RetValLatest)
              {
                ColumnName = _col.Name,
                IsIncomplete = true
              });
            }
          }
          // Both tables are flagged so the consumer knows a second pass will deliver the missing
          // columns.
          RetValHistoric.IsIncomplete = true;
          RetValLatest.IsIncomplete = true;
        }

        // The historic table comes first and the latest table second.
        return new List<cF4SDHealthCardRawData.cHealthCardTable> { RetValHistoric, RetValLatest };
      }
      catch (Exception E)
      {
        cLogManager.LogException(E);
      }
      finally
      {
        if (cPerformanceLogger.IsActive == true && requestInfo != null)
        {
          cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime);
        }

        if (CM != null)
          cLogManager.LogMethodEnd(CM);
      }

      return null;
    }

    /// <summary>
    /// Builds one details table per requested table for the computer in Identities, running the
    /// per-table queries in parallel. Tables that come back null are dropped, and an empty result
    /// becomes null.
    /// </summary>
    public override async Task<List<cF4SDHealthCardRawData.cHealthCardDetailsTable>> GetDetailsTableResultsVirtualAsync(List<cDataHistoryConfigTable> Tables, Dictionary<enumFasdInformationClass, cF4sdConnectorIds> Identities, DateTime RefTime, int MaxAge, CancellationToken Token, cF4sdWebRequestInfo requestInfo, int LogDeep)
    {
      //
      // logging stuff
      //
      MethodBase CM = null;

      if (cLogManager.DefaultLogger.IsDebug == true)
      {
        CM = MethodBase.GetCurrentMethod();
        cLogManager.LogMethodBegin(CM);
      }

      if (cPerformanceLogger.IsActive == true && requestInfo != null)
      {
        if (CM == null)
          CM = MethodBase.GetCurrentMethod();

        cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created);
      }

      var _startTime = DateTime.UtcNow;

      try
      {
        // A missing computer identity leaves the id null. It is still passed to the queries as the
        // ID parameter.
        int? ComputerId = null;

        if (Identities.TryGetValue(enumFasdInformationClass.Computer, out var ComputerIdentity))
          ComputerId = ComputerIdentity?.agentId;

        bool NeedJsons = false;
        bool NeedMeasureCodes = false;

        foreach (var Table in Tables)
        {
          if (Table.Type != eDataHistoryTableType.Static)
            NeedMeasureCodes = true;

          foreach (var Column in Table.Columns.Values)
          {
            if (!(Column is cDataHistoryConfigColumn col))
              continue;

            if (col.SourceJsonField != null)
              NeedJsons = true;
          }
        }

        Dictionary<string, cMeasureCodeInfo> MeasureCodes = null;
        Dictionary<string, string[]> JsonSettings = null;
        if (NeedMeasureCodes)
          MeasureCodes = await getMeasureCodes(Token, requestInfo, LogDeep + 1).ConfigureAwait(false);

        if (NeedJsons)
          JsonSettings = await getTypeJsonSettingsCodes(Token, requestInfo, LogDeep + 1).ConfigureAwait(false);

        List<cF4SDHealthCardRawData.cHealthCardDetailsTable> RetVal = new List<cF4SDHealthCardRawData.cHealthCardDetailsTable>();
        List<Task<cF4SDHealthCardRawData.cHealthCardDetailsTable>> lstTasks = new List<Task<cF4SDHealthCardRawData.cHealthCardDetailsTable>>(Tables.Count);

        // Every requested table is queried, and getHistoricEventDetails returns null for tables
        // lacking the event or time column or a known measure code.
        foreach (var Table in Tables)
        {
          lstTasks.Add(getHistoricEventDetails(Table, ComputerId, MeasureCodes, JsonSettings, RefTime, MaxAge, Token, requestInfo, LogDeep + 1));
        }

        if (lstTasks.Count > 0)
        {
          var Result = await Task.WhenAll(lstTasks).ConfigureAwait(false);
          if (Result != null)
          {
            foreach (var Entry in Result)
              if (Entry != null)
                RetVal.Add(Entry);
          }
        }

        if (RetVal.Count > 0)
          return RetVal;
      }
      catch (Exception E)
      {
        cLogManager.LogException(E);
      }
      finally
      {
        if (cPerformanceLogger.IsActive == true && requestInfo != null)
        {
          cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime);
        }

        if (CM != null)
          cLogManager.LogMethodEnd(CM);
      }

      return null;
    }

    /// <summary>
    /// Converts a decoded field value into the type configured for a detail column. A value that
    /// cannot be converted becomes null rather than an error. Value types not listed below fall
    /// through to the default and are returned as text.
    /// </summary>
    private object ConvertDbObjectToF4sdType(object Value, enumFasdValueType valueType)
    {
      try
      {
        if (Value is null || Value is DBNull)
          return null;

        switch (valueType)
        {
          case enumFasdValueType.INT:
          {
            if (Value is int)
              return Value;

            // A long is narrowed only when it fits into an int. Example: 5L becomes 5, while
            // 3,000,000,000L falls through to parsing, which fails, so the result is null.
            if (Value is long && (long)Value >= int.MinValue && (long)Value <= int.MaxValue)
              return Convert.ToInt32(Value);

            if (int.TryParse(Value.ToString(), out int k))
              return k;

            break;
          }

          case enumFasdValueType.BIGINT:
          {
            if (Value is long)
              return Value;

            if (Value is int)
              return (long)((int)Value);

            // Strings and other types are parsed from their text form. Example: "42" becomes 42L,
            // and "4.2" yields null.
            if (long.TryParse(Value.ToString(), out long k))
              return k;

            break;
          }

          case enumFasdValueType.FLOAT:
          {
            // Numeric values are widened directly. Other types, such as decimal or strings, are
            // parsed from text with the current culture.
            if (Value is long || Value is int || Value is float || Value is double)
              return Convert.ToDouble(Value);

            if (double.TryParse(Value.ToString(), out double k))
              return k;

            break;
          }

          case enumFasdValueType.DATETIME:
          {
            if (Value is DateTime)
              return Value;

            // Dates stored as text are parsed with the current culture's formats. Text that does
            // not parse yields null.
            if (DateTime.TryParse(Value.ToString(), out DateTime k))
              return k;

            break;
          }

          default:
          {
            return Value.ToString();
          }
        }
      }
      catch (Exception E)
      {
        cLogManager.LogException(E);
      }

      return null;
    }

    /// <summary>
    /// Runs one detail query and adds its rows, grouped by day, into the shared _info. Several
    /// calls run in parallel for the same _info, so the column mapping and the value store are
    /// changed only under locks. It returns true when the connection opened and the query ran, even
    /// if no row was kept.
    /// </summary>
    private async Task<bool> getHistoricEventDetailsDaily(cHistoricEventDetailsInfo _info, cDbQuery Query, Dictionary<string, object> Params, CancellationToken Token, cF4sdWebRequestInfo requestInfo, int LogDeep)
    {
      DateTime evt;

      int sqlerror = 0;
      DateTime sqlStartTime = DateTime.UtcNow;
      try
      {
        var AgentDb = Collector.InfrastructureConfig.ClientAgent.Connection;
        using (var ConnAgent = new cDbConnection(AgentDb))
        {
          if (!ConnAgent.IsOpen)
          {
            cLogManager.LogEntry("Could not open client agent database '" + AgentDb.Database + "', aborting  query'", LogLevels.Error);
            return false;
          }

          using (var Reader = await DataHistorySqlHelper.GetDataReaderAsync(ConnAgent, Query, Params, Token).ConfigureAwait(false))
          {
            if (Reader != null)
            {
              try
              {
                if (Reader.HasRows == true)
                {
                  // The first reader with rows builds the mapping from result fields to output
                  // columns, and later readers reuse it. All detail statements for one table must
                  // therefore return the same field layout.
                  lock (_info)
                  {
                    if (_info.rows.Count == 0)
                    {
                      for (int i = 0; i < Reader.FieldCount; i++)
                      {
                        cHistoricEventRowInfos _rows = null;

                        string colName = Reader.GetName(i);
                        if (string.IsNullOrWhiteSpace(colName) == false)
                        {
                          // The id and event fields are never mapped to output columns and get no
                          // mapping entry.
                          if (colName == "id" || colName == "event")
                            continue;

                          foreach (var Entry in _info.Table.Columns.Values)
                          {
                            if (!(Entry is cDataHistoryConfigColumn column))
                              continue;

                            // One source field can feed several configured columns. Each gets its
                            // own output position, in the order the columns are found.
                            if (column.SourceName == colName)
                            {
                              if (_rows == null)
                                _rows = new cHistoricEventRowInfos();

                              _info.Result.Columns.Add(column.Name);

                              int JsonIndex = -1;
                              // For JSON array data, the column's field name is looked up in the
                              // type's field list, and its position selects the array element. A
                              // name not in the list keeps -1 and the whole value is used.
                              if (column.SourceJsonField != null && _info._jsonFields != null)
                              {
                                for (int j = 0; j < _info._jsonFields.Length; j++)
                                  if (_info._jsonFields[j] == column.SourceJsonField)
                                  {
                                    JsonIndex = j;
                                    break;
                                  }
                              }

                              _rows.AddEntry(new cEventDetailsColumnInfo()
                              {
                                index = _info.Result.Columns.Count - 1,
                                JsonIndex = JsonIndex,
                                column = column
                              });
                            }
                          }
                        }

                        // A field that maps to no column still adds a null entry here, and the row
                        // loop skips null entries.
                        _info.rows.Add(_rows);
                        _rows = null;
                      }

                      // The output row has room for every mapped column plus each computed column,
                      // whose values ComputeEventDetailColumns fills in later.
                      _info.valueCount = _info.Result.Columns.Count;
                      foreach (var Entry in _info.Table.Columns.Values)
                      {
                        if (!(Entry is cDataHistoryConfigColumnComputation column))
                          continue;

                        // columns, that will be computed can be simply add to the row count
                        _info.valueCount++;
                      }
                    }
                  }

                  while (await Reader.ReadAsync().ConfigureAwait(false))
                  {
                    // GetValues copies every field at once, including DBNull entries, into an
                    // array sized to the field count.
                    object[] arrVals = new object[Reader.FieldCount];

                    // Hint: Auch MIT DBNull ist hier immer die ANzahl der Spalten erwartungsgemäß zurück
                    if (Reader.GetValues(arrVals) == Reader.FieldCount)
                    {
                      // If no field maps to the time column, the row keeps DateTime.MinValue as
                      // its time and is placed by that value.
                      DateTime EventTime = DateTime.MinValue;
                      object[] arrValues = new object[_info.valueCount];

                      for (int i = 0; i < Reader.FieldCount; i++)
                      {
                        var listCols = _info.rows[i];

                        if (listCols == null || listCols.rows.Count <= 0)
                        {
                          continue;
                        }

                        // The field is JSON-decoded once and shared by every column it feeds, when
                        // any of them needs an array element.
                        var val = GetValueFromDbField(arrVals[i], listCols.needJson);

                        object resVal = null;
                        foreach (var Entry in listCols.rows)
                        {
                          // The configured time column supplies the row's event time, which
                          // decides the day the row belongs to.
                          if (Entry.column == _info.colTime && val is DateTime)
                          {
                            evt = (DateTime)val;
                            EventTime = evt;
                          }

                          // For array values each column takes its own element. An index outside
                          // the array leaves the previous resVal in place.
                          if (val is object[] arrObj)
                          {
                            if (Entry.JsonIndex >= 0 && Entry.JsonIndex < arrObj.Length)
                              resVal = arrObj[Entry.JsonIndex];
                          }
                          else
                          {
                            resVal = val;
                          }
                          resVal = ConvertDbObjectToF4sdType(resVal, Entry.column.ValueType);

                          arrValues[Entry.index] = resVal;
                        }
                      }

                      // The day index is stored negated and negated again when the result is
                      // built, so SortedList orders the days in reverse of the index getDayIndex
                      // returns.
                      int indexDay = -cDataHistoryCollector.getDayIndex(EventTime, _info.RefTime, _info.MaxAge + 1);
                      // Several queries add rows at once, so the per-day store is locked. The
                      // first row of a day creates its dictionary, sorted by event time.
                      lock (_info._values)
                      {
                        if (_info._values.TryGetValue(indexDay, out var entryDay) == false)
                        {
                          entryDay = new SortedDictionary<DateTime, object[]>(new DuplicateKeyComparer<DateTime>()) { { EventTime, arrValues } };
                          _info._values.Add(indexDay, entryDay);
                        }
                        else
                        {
                          // Rows beyond constMaxDetailsEventsPerDay for a day are dropped, so
                          // which rows survive depends on the order in which parallel queries
                          // deliver them.
                          if (entryDay.Count < constMaxDetailsEventsPerDay)
                            entryDay.Add(EventTime, arrValues);
                        }
                      }
                    }
                  }
                }
              }
              catch (Exception E)
              {
                cLogManager.LogException(E);
              }
            }
          }
        }
        return true;
      }
      catch (Exception E)
      {
        sqlerror = E.HResult;
        cLogManager.LogException(E);
      }

      finally
      {
        if (DataHistorySqlHelper.LogSql == true)
          DataHistorySqlHelper.SaveSqlTimingEntry(Query.Name, sqlStartTime, Params, sqlerror, requestInfo?.requestName);
      }

      return false;
    }

    /// <summary>
    /// Where one mapped column goes: index is its position in the output row, and JsonIndex is the
    /// element to take from a JSON array, or -1 for the whole value.
    /// </summary>
    internal class cEventDetailsColumnInfo
    {
      internal int index = -1;
      internal int JsonIndex = -1;

      internal cDataHistoryConfigColumn column = null;
    }

    /// <summary>
    /// All output columns fed by one result field. needJson is set as soon as one of them reads an
    /// array element, so the field is decoded once for all.
    /// </summary>
    internal class cHistoricEventRowInfos
    {
      internal void AddEntry(cEventDetailsColumnInfo row)
      {
        rows.Add(row);
        if (row.JsonIndex >= 0)
          needJson = true;
      }
      internal List<cEventDetailsColumnInfo> rows = new List<cEventDetailsColumnInfo>();
      internal bool needJson = false;
    }

    /// <summary>
    /// Shared state for one details table while several queries run: the result table, per-day
    /// values keyed by negated day index, the field mapping, the row width including computed
    /// columns, and the time and window settings.
    /// </summary>
    internal class cHistoricEventDetailsInfo
    {
      internal cDataHistoryConfigTable Table;
      internal cF4SDHealthCardRawData.cHealthCardDetailsTable Result;
      internal SortedList<int, SortedDictionary<DateTime, object[]>> _values;
      internal List<cHistoricEventRowInfos> rows;
      internal int valueCount;
      internal string[] _jsonFields;
      internal cDataHistoryConfigColumnBase colTime;
      internal DateTime RefTime;
      internal int MaxAge;
    }

    /// <summary>
    /// Builds the per-day event details for one table from the overall and daily agent tables. The
    /// table needs an "event" column, whose source name selects the measure code, and a "time"
    /// column that dates each row. Readers run in parallel into a shared info object, and the day
    /// groups are then copied into the result and computed columns are added.
    /// </summary>
    private async Task<cF4SDHealthCardRawData.cHealthCardDetailsTable> getHistoricEventDetails(cDataHistoryConfigTable Table, int? AgentId, Dictionary<string, cMeasureCodeInfo> MeasureCodes, Dictionary<string, string[]> JsonSettings, DateTime RefTime, int MaxAge, CancellationToken Token, cF4sdWebRequestInfo requestInfo, int LogDeep)
    {
      //
      // logging stuff
      //
      MethodBase CM = null;

      if (cLogManager.DefaultLogger.IsDebug == true)
      {
        CM = MethodBase.GetCurrentMethod();
        cLogManager.LogMethodBegin(CM);
      }

      if (cPerformanceLogger.IsActive == true && requestInfo != null)
      {
        if (CM == null)
          CM = MethodBase.GetCurrentMethod();

        cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created);
      }

      var _startTime = DateTime.UtcNow;

      try
      {
        // Both columns are looked up under these exact names. Without them no measure code or row
        // time can be determined, so the table is dropped with a warning.
        if (!Table.Columns.TryGetValue("event", out var colEvent))
        {
          cLogManager.LogEntry($"Could not find the event column in table '{Table.Name}'", LogLevels.Warning);
          return null;
        }

        if (!Table.Columns.TryGetValue("time", out var colTime))
        {
          cLogManager.LogEntry($"Could not find the time column in table '{Table.Name}'", LogLevels.Warning);
          return null;
        }

        if (!MeasureCodes.TryGetValue(colEvent.SourceName, out var _mc))
        {
          cLogManager.LogEntry($"Could not find the measure code for '{colEvent.SourceName}' column in table '{Table.Name}'", LogLevels.Warning);
          return null;
        }

        string[] _jsonFields = null;
        // The JSON field list is chosen by the event column's source name. Without JSON settings,
        // or without an entry for that name, array elements cannot be picked and each column
        // receives the whole value.
        if (JsonSettings != null && JsonSettings.TryGetValue(colEvent.SourceName, out _jsonFields) == false)
          _jsonFields = null;

        cHistoricEventDetailsInfo _info = new cHistoricEventDetailsInfo()
        {
          Table = Table,
          Result = new cF4SDHealthCardRawData.cHealthCardDetailsTable()
          {
            Columns = new List<string>(),
            Name = Table.Name,
            Values = new Dictionary<int, List<object[]>>()
          },
          _values = new SortedList<int, SortedDictionary<DateTime, object[]>>(),
          rows = new List<cHistoricEventRowInfos>(),
          valueCount = 0,
          _jsonFields = _jsonFields,
          colTime = colTime,
          RefTime = RefTime,
          MaxAge = MaxAge
        };

        var _listTask = new List<Task>();
        if (useOverallEventTables)
        {
          // Same coverage rule as in getHistoricEventData: the overall table is read only when the
          // daily sets do not reach MaxAge days back from now.
          if ((EventTablesInfo?.Count >= 1 && EventTablesInfo.First().Value.From <= DateTime.UtcNow - TimeSpan.FromDays(MaxAge)) == false)
          {
            var Params = new Dictionary<string, object>() {
              { "ID", AgentId },
              { "MC", _mc.MeasureCode },
              { "MINDATE", DateTime.UtcNow - TimeSpan.FromDays(MaxAge) },
            };

            // Type code 1 switches to the numeric statement; every other type code uses the
            // general one.
            string strQuery = "GetDetailEventValuesFromAgent";
            if (_mc.TypeCode == 1)
              strQuery = "GetDetailEventValuesNumericFromAgent";

            if (DataHistorySqlHelper.GetWellKnownSqlStatement(strQuery, out var Query))
              _listTask.Add(getHistoricEventDetailsDaily(_info, Query, Params, Token, requestInfo, LogDeep + 1));
          }
        }

        if (useDailyEventTables)
        {
          if (DataHistorySqlHelper.GetWellKnownSqlStatement("GetDetailEventValuesDailyFromAgent", out var Query))
          {
            // Daily sets overlapping the last MaxAge days are queried one by one, each with its
            // own cloned statement.
            var _tableNames = await getDailyEventTables(MaxAge, requestInfo, LogDeep + 1, Token).ConfigureAwait(false);

            if (_tableNames != null)
            {
              foreach (var tableNameInfo in _tableNames)
              {
                string _tableName;
                // Numeric event types read the simple-values table, all others the JSON-data
                // table, matching the statement choice made for the overall table.
                if (_mc.TypeCode == 1)
                  _tableName = tableNameInfo.SimpleValues;
                else
                  _tableName = tableNameInfo.JsonData;

                // Clone leaves the shared statement unchanged, since the same Query object serves
                // every table set in this loop.
                var Query2 = Query.Clone(string.Format(Query.Query, _tableName));

                var Params = new Dictionary<string, object>() {
                { "ID", AgentId },
                { "MC", _mc.MeasureCode },
                { "MINDATE", DateTime.UtcNow - TimeSpan.FromDays(MaxAge) },
                };

                _listTask.Add(getHistoricEventDetailsDaily(_info, Query2, Params, Token, requestInfo, LogDeep + 1));
              }
            }
          }
        }

        // All readers must finish before the per-day values are copied, because they keep writing
        // into _info._values until then.
        await Task.WhenAll(_listTask).ConfigureAwait(false);

        // Undoes the negation from getHistoricEventDetailsDaily so the result keys are the plain
        // day indices again. Within a day, rows keep their event-time order.
        foreach (var _entry in _info._values)
          _info.Result.Values.Add(-_entry.Key, _entry.Value.Values.ToList());

        // pseudo values for computed columns
        cDataHistoryCollector.ComputeEventDetailColumns(Table, _info.Result);

        return _info.Result;
      }
      catch (Exception E)
      {
        cLogManager.LogException(E);
      }
      finally
      {
        if (cPerformanceLogger.IsActive == true && requestInfo != null)
        {
          cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime);
        }

        if (CM != null)
          cLogManager.LogMethodEnd(CM);
      }

      return null;
    }

    /// <summary>
    /// Convenience overload: table sets overlapping the last Days days up to the maximum date.
    /// </summary>
    private async Task<List<structEventTableNames>> getDailyEventTables(int Days, cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token)
    {
      return await getDailyEventTables(DateTime.UtcNow - TimeSpan.FromDays(Days), DateTime.MaxValue, requestInfo, LogDeep, Token);
    }

    /// <summary>
    /// Returns the cached daily table sets that overlap fromDate..toDate, newest first, and reloads
    /// the cache from the agent database when it is at least five minutes old. The whole method
    /// runs inside the static critical section, so parallel callers wait for each other instead of
    /// reloading or clearing the cache together.
    /// </summary>
    private async Task<List<structEventTableNames>> getDailyEventTables(DateTime fromDate, DateTime toDate, cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token)
    {
      List<structEventTableNames> retVal = new List<structEventTableNames>();

      // prepare for legacy types, in that these names have not ben detected before
      if (useDailyEventTables == false)
        return retVal;

      // Entered before the flag check would matter, and the finally block releases it on every
      // path after this point.
      await TableNamesCriticalSection.EnterAsync().ConfigureAwait(false);
      try
      {
        //
        // daily check potential new tables
        //
        DateTime _now = DateTime.UtcNow;
        // Example: a cache loaded at 10:00 is reused until 10:05, and the first call at or after
        // 10:05 reloads it.
        if (_now - EventTablesInfo.LastUpdate >= TimeSpan.FromMinutes(5))
        {
          if (DataHistorySqlHelper.GetWellKnownSqlStatement("GetDailyAgentEventTables", out cDbQuery Query))
          {
            var Params = new Dictionary<string, object>() {
                { "ORGCODE", OrganizationCode }
            };

            MethodBase CM = null;

            if (cLogManager.DefaultLogger.IsDebug == true)
            {
              CM = MethodBase.GetCurrentMethod();
              cLogManager.LogMethodBegin(CM);
            }

            if (cPerformanceLogger.IsActive == true && requestInfo != null)
            {
              if (CM == null)
                CM = MethodBase.GetCurrentMethod();

              cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created);
            }

            var _startTime = DateTime.UtcNow;

            int apiError = 0;
            try
            {
              using (var Conn = new cDbConnection(Collector.InfrastructureConfig.ClientAgent.Connection))
              using (var _reader = await DataHistorySqlHelper.GetDataReaderAsync(Conn, Query, Params, Token).ConfigureAwait(false))
              {
                if (_reader != null)
                {
                  try
                  {
                    if (_reader.HasRows == true)
                    {
                      // The cache is cleared only when the query returns rows, so an empty or
                      // failed result keeps the previous table sets and does not move LastUpdate,
                      // and the next call tries again.
                      EventTablesInfo.Clear();
                      while (await _reader.ReadAsync().ConfigureAwait(false))
                      {
                        try
                        {
                          structEventTableNames _names = new structEventTableNames();

                          _names.From = _reader.GetDateTime(0);
                          _names.To = _reader.GetDateTime(1);
                          _names.SimpleValues = _reader.GetString(2);
                          _names.JsonData = _reader.GetString(3);
                          _names.DeviceActivity = _reader.GetString(4);
                          _names.UserActivity = _reader.GetString(5);

                          // Keyed by From, so a repeated start date keeps only the last row read
                          // for it.
                          EventTablesInfo[_names.From] = _names;
                        }
                        catch (Exception E)
                        {
                          cLogManager.DefaultLogger.LogException(E, LogLevels.Error);
                        }
                      }
                      EventTablesInfo.LastUpdate = _now;
                    }
                  }
                  catch (Exception E)
                  {
                    cLogManager.DefaultLogger.LogException(E, LogLevels.Error);
                  }
                }
              }
            }
            catch (Exception E)
            {
              apiError = E.HResult;

              cLogManager.LogException(E);
            }
            finally
            {
              if (DataHistorySqlHelper.LogSql == true)
                DataHistorySqlHelper.SaveSqlTimingEntry(Query.Name, _startTime, Params, apiError, requestInfo?.requestName);


              if (cPerformanceLogger.IsActive == true && requestInfo != null)
              {
                cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime);
              }

              if (CM != null)
              {
                cLogManager.LogMethodEnd(CM);
              }
            }
          }
        }

        // EventTablesInfo ascends by From, and inserting at the front reverses it. Example: sets
        // starting on days 1, 2 and 3, with fromDate on day 2 at noon and the day-1 set ending
        // before that, return [day 3, day 2].
        foreach (var _entry in EventTablesInfo.Values)
        {
          if (_entry.From <= toDate && _entry.To >= fromDate)
            retVal.Insert(0, _entry);
        }
      }
      catch (Exception E)
      {
        cLogManager.LogException(E);
      }
      finally
      {
        TableNamesCriticalSection.Leave();
      }
      return retVal;
    }

    /// <summary>
    /// Sums agent usage per id over the last Age days from the overall table, when the daily sets
    /// do not reach that far back, and from every overlapping daily set. Results from all sources
    /// are merged by id.
    /// </summary>
    public async Task<List<cDataHistoryCollector.cUsageData>> GetSingleUsedInfoFromAgentData(enumFasdInformationClass infoClass, int AgentId, int Age, CancellationToken Token, cF4sdWebRequestInfo requestInfo, int LogDeep)
    {
      //
      // logging stuff
      //
      MethodBase CM = null;

      if (cLogManager.DefaultLogger.IsDebug == true)
      {
        CM = MethodBase.GetCurrentMethod();
        cLogManager.LogMethodBegin(CM);
      }

      if (cPerformanceLogger.IsActive == true && requestInfo != null)
      {
        if (CM == null)
          CM = MethodBase.GetCurrentMethod();

        cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created);
      }

      var _startTime = DateTime.UtcNow;

      try
      {
        var _listTasks = new List<Task<List<cDataHistoryCollector.cUsageData>>>();

        if (useOverallEventTables)
        {
          // The overall table is read only when the oldest daily set starts after the start of the
          // Age window.
          if ((EventTablesInfo?.Count >= 1 && EventTablesInfo.First().Value.From <= DateTime.UtcNow - TimeSpan.FromDays(Age)) == false)
            _listTasks.Add(GetSingleUsedInfoFromAgentDataTotal(infoClass, AgentId, Age, Token, requestInfo, LogDeep));
        }

        if (useDailyEventTables)
        {
          var _tableNames = await getDailyEventTables(Age, requestInfo, LogDeep + 1, Token).ConfigureAwait(false);

          if (_tableNames != null)
          {
            foreach (var tableNameInfo in _tableNames)
            {
              // Each daily set contributes its UserActivity table, whichever information class is
              // asked for. The information class instead selects the statement inside the daily
              // reader.
              _listTasks.Add(GetSingleUsedInfoFromAgentDataDaily(tableNameInfo.UserActivity, infoClass, AgentId, Token, requestInfo, LogDeep + 1));
            }
          }
        }

        var _taskResult = await Task.WhenAll(_listTasks).ConfigureAwait(false);
        if (_taskResult == null)
        {
          return null;
        }

        Dictionary<int, cDataHistoryCollector.cUsageData> _dicResult = new Dictionary<int, cDataHistoryCollector.cUsageData>();

        foreach (var _resultItem in _taskResult)
        {
          if (_resultItem == null)
          {
            continue;
          }

          foreach (var _itemEntry in _resultItem)
          {
            // Merging adds durations and keeps the latest event. Example: id 7 with 120 and 300
            // from two tables gives 420, with the later of the two last-event times.
            if (_dicResult.TryGetValue(_itemEntry.id, out cDataHistoryCollector.cUsageData _usageInfo))
            {
              _usageInfo.duration += _itemEntry.duration;
              if (_itemEntry.lastEvent > _usageInfo.lastEvent)
                _usageInfo.lastEvent = _itemEntry.lastEvent;
            }
            else
            {
              // The first entry for an id is stored as it is, and later entries for the same id
              // are added into that object.
              _dicResult.Add(_itemEntry.id, _itemEntry);
            }
          }
        }

        return _dicResult.Values.ToList();
      }
      catch (Exception E)
      {
        cLogManager.LogException(E);
      }
      finally
      {
        if (cPerformanceLogger.IsActive == true && requestInfo != null)
        {
          cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime);
        }

        if (CM != null)
          cLogManager.LogMethodEnd(CM);
      }

      return null;
    }

    /// <summary>
    /// Reads usage rows for one daily table. It returns null when there are no rows or on error,
    /// and GetSingleUsedInfoFromAgentData skips those nulls.
    /// </summary>
    private async Task<List<cDataHistoryCollector.cUsageData>> GetSingleUsedInfoFromAgentDataDaily(string TableName, enumFasdInformationClass infoClass, int AgentId, CancellationToken Token, cF4sdWebRequestInfo requestInfo, int LogDeep)
    {
      //
      // logging stuff
      //
      MethodBase CM = null;

      if (cLogManager.DefaultLogger.IsDebug == true)
      {
        CM = MethodBase.GetCurrentMethod();
        cLogManager.LogMethodBegin(CM);
      }

      if (cPerformanceLogger.IsActive == true && requestInfo != null)
      {
        if (CM == null)
          CM = MethodBase.GetCurrentMethod();

        cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created);
      }

      var _startTime = DateTime.UtcNow;

      // The statement name is built from the enum member. Example: Computer selects
      // "GetComputerUsageCountFromAgentDaily".
      if (!DataHistorySqlHelper.GetWellKnownSqlStatement($"Get{infoClass}UsageCountFromAgentDaily", out cDbQuery Query))
        return null;

      // The daily table name goes into the {0} placeholder, and the cloned statement replaces the
      // shared one only in this local variable.
      string _strQuery = string.Format(Query.Query, TableName);
      Query = Query.Clone(_strQuery);

      var Params = new Dictionary<string, object>() {
        { "ID", AgentId },
      };

      int apiError = 0;

      try
      {
        try
        {
          List<cDataHistoryCollector.cUsageData> RetVal = new List<cDataHistoryCollector.cUsageData>();

          var AgentDb = Collector.InfrastructureConfig.ClientAgent.Connection;
          using (var ConnAgent = new cDbConnection(AgentDb))
          using (var Reader = await DataHistorySqlHelper.GetDataReaderAsync(ConnAgent, Query, Params, Token).ConfigureAwait(false))
          {
            if (Reader != null)
            {
              try
              {
                if (Reader.HasRows == true)
                {
                  while (await Reader.ReadAsync().ConfigureAwait(false))
                  {
                    try
                    {
                      cDataHistoryCollector.cUsageData _entry = new cDataHistoryCollector.cUsageData()
                      {
                        id = Reader.GetInt32(0),
                        duration = Reader.GetInt64(1),
                        lastEvent = Reader.GetDateTime(2)
                      };

                      RetVal.Add(_entry);
                    }
                    catch (Exception E)
                    {
                      cLogManager.DefaultLogger.LogException(E, LogLevels.Error);
                    }
                  }

                  // An empty list is turned into null, the same as a failed read.
                  if (RetVal.Count > 0)
                    return RetVal;
                }
              }
              catch (Exception E)
              {
                cLogManager.DefaultLogger.LogException(E, LogLevels.Error);
              }
            }
          }
        }
        catch (Exception E)
        {
          apiError = E.HResult;
          cLogManager.LogException(E);
        }
      }
      finally
      {
        if (DataHistorySqlHelper.LogSql == true)
          DataHistorySqlHelper.SaveSqlTimingEntry(Query.Name, _startTime, Params, apiError, requestInfo?.requestName);

        if (cPerformanceLogger.IsActive == true && requestInfo != null)
        {
          cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime);
        }

        if (CM != null)
          cLogManager.LogMethodEnd(CM);
      }

      return null;
    }

    /// <summary>
    /// Reads usage rows from the overall table. The information class selects the statement, and
    /// Age limits the query to recent events.
    /// </summary>
    private async Task<List<cDataHistoryCollector.cUsageData>> GetSingleUsedInfoFromAgentDataTotal(enumFasdInformationClass infoClass, int AgentId, int Age, CancellationToken Token, cF4sdWebRequestInfo requestInfo, int LogDeep)
    {
      //
      // logging stuff
      //
      MethodBase CM = null;

      if (cLogManager.DefaultLogger.IsDebug == true)
      {
        CM = MethodBase.GetCurrentMethod();
        cLogManager.LogMethodBegin(CM);
      }

      if (cPerformanceLogger.IsActive == true && requestInfo != null)
      {
        if (CM == null)
          CM = MethodBase.GetCurrentMethod();

        cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created);
      }

      var _startTime = DateTime.UtcNow;

      if (!DataHistorySqlHelper.GetWellKnownSqlStatement($"Get{infoClass}UsageCountFromAgent", out cDbQuery Query))
        return null;

      // This statement binds the agent id as lowercase "id", unlike the daily statement's "ID"; it
      // must match the statement's parameter name.
      var Params = new Dictionary<string, object>() {
        { "id", AgentId },
        { "Age", Age },
      };

      int apiError = 0;

      try
      {
        try
        {
          List<cDataHistoryCollector.cUsageData> RetVal = new List<cDataHistoryCollector.cUsageData>();

          var AgentDb = Collector.InfrastructureConfig.ClientAgent.Connection;
          using (var ConnAgent = new cDbConnection(AgentDb))
          using (var Reader = await DataHistorySqlHelper.GetDataReaderAsync(ConnAgent, Query, Params, Token).ConfigureAwait(false))
          {
            if (Reader != null)
            {
              try
              {
                if (Reader.HasRows == true)
                {
                  while (await Reader.ReadAsync().ConfigureAwait(false))
                  {
                    try
                    {
                      cDataHistoryCollector.cUsageData _entry = new cDataHistoryCollector.cUsageData()
                      {
                        id = Reader.GetInt32(0),
                        duration = Reader.GetInt64(1),
                        lastEvent = Reader.GetDateTime(2)
                      };

                      RetVal.Add(_entry);
                    }
                    catch (Exception E)
                    {
                      cLogManager.DefaultLogger.LogException(E, LogLevels.Error);
                    }
                  }

                  if (RetVal.Count > 0)
                    return RetVal;
                }
              }
              catch (Exception E)
              {
                cLogManager.DefaultLogger.LogException(E, LogLevels.Error);
              }
            }
          }
        }
        catch (Exception E)
        {
          apiError = E.HResult;
          cLogManager.LogException(E);
        }
      }
      finally
      {
        if (DataHistorySqlHelper.LogSql == true)
          DataHistorySqlHelper.SaveSqlTimingEntry(Query.Name, _startTime, Params, apiError, requestInfo?.requestName);

        if (cPerformanceLogger.IsActive == true && requestInfo != null)
        {
          cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime);
        }

        if (CM != null)
          cLogManager.LogMethodEnd(CM);
      }

      return null;
    }

    /// <summary>
    /// Uses the "AgentScan-all" key that DoScanAsync writes with SetLastScanTime, so the schedule
    /// and the recorded scans refer to the same entry.
    /// </summary>
    public override async Task<cScanTimeInfo> GetScanTimeInfoAsync(cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token)
    {
      return await GetScanTimeInfoAsync(Collector.InfrastructureConfig.ClientAgent.ScanTiming, "AgentScan-all", requestInfo, LogDeep, Token);
    }

    /// <summary>
    /// Builds the API settings from the client agent configuration. With decoded true, the secret
    /// is the password from the network credential; otherwise it is the stored ApiSecret value. It
    /// returns null without a client agent section.
    /// </summary>
    public cAgentApiConfiguration GetAgentApiConfiguration(bool decoded)
    {
      var _agent = Collector?.InfrastructureConfig?.ClientAgent;
      if (_agent is null)
      {
        return null;
      }

      // ApiUrl resolves ApiPath relative to ServerUri using standard relative-URI rules, so the
      // server path should end with a slash when ApiPath is meant to be appended. OrganizationCode
      // is -1 until initialization has run.
      var result = new cAgentApiConfiguration()
      {
        ClientId = _agent.ApiCredential.User,
        ApiUrl = new Uri(_agent.ServerUri, _agent.ApiPath).AbsoluteUri,
        LogonUrl = _agent.ServerUri.AbsoluteUri,
        OrganizationCode = OrganizationCode
      };

      if (decoded)
        result.ClientSecret = _agent.ApiCredential.NwCredential.Password;
      else
        result.ClientSecret = _agent.ApiSecret;

      return result;
    }

    /// <summary>
    /// Logs on with the decoded credentials through the shared helper. Unlike most methods here,
    /// entry and exit are logged at every log level, and failures are logged and return false.
    /// </summary>
    public async Task<bool> LogonToAgentApiAsync()
    {
      var CM = MethodBase.GetCurrentMethod();
      cLogManager.LogMethodBegin(CM);
      try
      {
        var _conf = GetAgentApiConfiguration(true);
        return await _agentApiHelper.LogonAsync(_conf).ConfigureAwait(false);
      }
      catch (Exception ex)
      {
        cLogManager.LogException(ex);
      }
      finally
      {
        cLogManager.LogMethodEnd(CM);
      }
      return false;
    }

    /// <summary>
    /// Fetches the remote scripts through the same helper instance used for the logon and returns
    /// null when the call throws.
    /// </summary>
    public async Task<List<cAgentGetScriptResult>> GetRemoteScriptsAsync()
    {
      MethodBase CM = null;

      if (cLogManager.DefaultLogger.IsDebug == true)
      {
        CM = MethodBase.GetCurrentMethod();
        cLogManager.LogMethodBegin(CM);
      }

      try
      {
        return await _agentApiHelper.GetScripts().ConfigureAwait(false);
      }
      catch (Exception E)
      {
        cLogManager.LogException(E);
      }
      finally
      {
        if (CM != null)
          cLogManager.LogMethodEnd(CM);
      }
      return null;
    }
  }
}
