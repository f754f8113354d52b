/*
 * Runs one Active Directory collection pass. Unless forced, it first checks the stored scan times.
 * It then loads the stored scan records and per-node state from the main database, hands every
 * node of each configured user or computer scan to ProcessScanNode, and writes the records back.
 * Afterwards it stores the collected domain info and deletes database scan records that no longer
 * match a configured scan. It then calls the Azure and, when any tenant enables it, Intune scans,
 * and finally records the "AdScan-all" scan time. LogonAzureTenantAsync and
 * GetIntuneScanFunctionsAsync are tenant helpers built on the same configuration.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using Newtonsoft.Json.Linq;
using System.Data.SqlClient;
using System.DirectoryServices;
using System.DirectoryServices.Protocols;
using LORDALIX.Logging;
using LORDALIX.FASD.Base;
using System.Reflection;
using System.Threading.Tasks;
using System.Linq;
using System.Threading;
using System.Net.Http;
using System.Net.Http.Headers;
using System.DirectoryServices.AccountManagement;
using System.Security.Principal;
using LORDALIX.MsGraph;

namespace LORDALIX.DataHistoryProvider
{
  using static Module;

  public partial class cDataHistoryCollectorActiveDirectory : cDataHistoryCollectorModule, SysaRo.DataSources.ISearchResultRelationProvider
  {
    #region IDataHistoryCollector
    /// <summary>
    /// Returns true only when the whole pass reaches the end; early aborts and any exception, which
    /// is logged in the catch, return false. Always skips the timing check, while Rescan is only
    /// passed through to ProcessScanNode.
    /// </summary>
    public override async Task<bool> DoScanAsync( bool Always, bool Rescan, cF4sdWebRequestInfo requestInfo = null, int LogDeep = 0, CancellationToken Token = default( CancellationToken ), bool EnhancedDebug = false )
    {
      MethodBase mb = null;
      if ( cLogManager.DefaultLogger.IsDebug ) { mb = MethodInfo.GetCurrentMethod(); cLogManager.LogMethodBegin( mb ); }
      // Performance timing needs requestInfo for its id and creation time; mb is fetched here too
      // when debug logging did not already set it, so the finally block has a method to report.
      if ( (cPerformanceLogger.IsActive) && (requestInfo != null) ) { if ( mb == null ) mb = MethodInfo.GetCurrentMethod(); cPerformanceLogger.LogPerformanceStart( LogDeep, mb, requestInfo.id, requestInfo.created ); }
      DateTime startedAt = DateTime.UtcNow;
      try
      {
        // Only an existing but empty scan collection stops the pass at this point.
        if ( (Collector?.InfrastructureConfig?.ActiveDirectory?.Scans != null) && (Collector.InfrastructureConfig.ActiveDirectory.Scans.Count == 0) )
        {
          Collector.DoProcessUiMessage( 0, "no AD scans defined, aborting AD scan.", LogLevels.Info );
          Collector.DoProcessUiMessage( 0, "", LogLevels.Info );
          return false;
        }

        if ( !Always )
        {
          // Wir muessen scannen, wenn der letzte Scan + ScanInterval <= Jetzt ist
          cScanTimeInfo ScanTimes = await Collector.ActiveDirectory.GetScanTimeInfoAsync( requestInfo, LogDeep + 1, Token );
          if ( ScanTimes == null )
          {
            Collector.DoProcessUiMessage( 0, "could not get valid scan times info for AD connector", LogLevels.Info );
            return false;
          }

          if ( !ScanTimes.NextScan.HasValue )
          {
            Collector.DoProcessUiMessage( 0, "not valid next scan time info for AD connector", LogLevels.Info );
            return false;
          }

          DateTime nextScan = ScanTimes.NextScan.Value;
          DateTime lastScan = ScanTimes.LastScan;
          // The current time is not compared here; the scan proceeds only when lastScan is
          // strictly earlier than nextScan, e.g. last 10:00 and next 11:00 scans, while both at
          // 11:00 returns false.
          if ( lastScan >= nextScan )
          {
            Collector.DoProcessUiMessage( 0, $"currently no scan needed for AD connector, lastScan={ScanTimes.LastScan} (UTC), nextScan={ScanTimes.NextScan} (UTC)", LogLevels.Info );
            return false;
          }
        }
        Collector.DoProcessUiMessage( 0, "", LogLevels.Info );

        /////////////////////////////////////////////////////////////////
        // get all AD scan entries from db
        // process 
        List<cDataHistoryAdScan> Scans = new List<cDataHistoryAdScan>();
        // Built once per run and shared by every node; it only has keys for User and Computer,
        // which is why the loop skips every other scan type before indexing it.
        Dictionary<enumFasdInformationClass, Dictionary<string, cLdapPropertyInfo>> PropertyNamesMapping = new Dictionary<enumFasdInformationClass, Dictionary<string, cLdapPropertyInfo>>()
        {
          { enumFasdInformationClass.User     , GetPropertyList( enumFasdInformationClass.User      ) },
          { enumFasdInformationClass.Computer , GetPropertyList( enumFasdInformationClass.Computer  ) }
        };

        // The using block disposes the connection before the Azure and Intune steps run, so those
        // steps do not use it.
        using ( cDbConnection Conn = new cDbConnection( Collector.mainDbConnection ) )
        {
          if ( !Conn.IsOpen )
          {
            cLogManager.LogEntry( "Could not open main sql database '" + Collector.mainDbConnection.Database + "', aborting scan...'", LogLevels.Error );
            return false;
          }

          // # INFO: we use hard typed identifier here because our check down below requires type safe identification! (don not change without review & refactoring)
          Dictionary<string, cDbAdScanInfo> ScanNames = await GetLastAdScansAsync( Conn, requestInfo, LogDeep + 1, Token );

          //////////////////////
          // these are processed in ProcessScanNode() 
          Dictionary<enumFasdInformationClass, List<string>> GlobalAdObjectTokens = new Dictionary<enumFasdInformationClass, List<string>>()
          {
            { enumFasdInformationClass.Computer , new List<string>() },
            { enumFasdInformationClass.User     , new List<string>() }
            // no group support for now
          };

          int processedScans = 0;
          // Collects information across all scans and nodes; its Domains are written once by
          // UpdateAdDomains after the loop.
          cDbAdGeneralInfo ScanGeneralInfo = new cDbAdGeneralInfo();

          foreach ( cDataHistoryAdScan ScanInfo in Collector.InfrastructureConfig.ActiveDirectory.Scans.Values )
          {
            if ( (ScanInfo.Type != enumFasdInformationClass.User) && (ScanInfo.Type != enumFasdInformationClass.Computer) )
              continue;

            cDbAdScanInfo DbScanInfo;
            // A matched record is removed from ScanNames, so whatever is left after the loop
            // belongs to no configured scan and is deleted further down.
            if ( !ScanNames.TryGetValue( ScanInfo.Name, out DbScanInfo ) )
              DbScanInfo = null;
            else
            {
              ScanNames.Remove( ScanInfo.Name );
            }

            // The heading message is sent only before the first scan that passes the type filter.
            if ( processedScans == 0 )
              Collector.DoProcessUiMessage( 0, $"doing the AD scans:", LogLevels.Info );
            processedScans++;
            Collector.DoProcessUiMessage( 1, $"starting AD scan '{ScanInfo.Name}'...", LogLevels.Info );

            if ( DbScanInfo == null )
            {
              // A scan with no stored record is inserted first so it gets a real ID, because new
              // node records reference that ID as their ScanID.
              DbScanInfo = new cDbAdScanInfo() { ID = -1, Name = ScanInfo.Name, LastRun = new DateTime( 1970, 01, 01 ) };
              DbScanInfo.ID = await UpdateAdScanEntryAsync( Conn, DbScanInfo, requestInfo, LogDeep + 1, Token );
            }
            // LastRun is set before the nodes run and is saved by the second
            // UpdateAdScanEntryAsync call after the node loop.
            DbScanInfo.LastRun = DateTime.UtcNow;

            // # INFO: we only read the scan info nodes for this scan identified by name
            Dictionary<string, cDbAdScanNode> ScanNodeInfos = await GetLastAdScanNode( DbScanInfo.ID, requestInfo, LogDeep + 1, Token );
            // Treats a missing node map like an empty one, so every node then starts from fresh
            // state.
            if ( ScanNodeInfos == null )
            {
              ScanNodeInfos = new Dictionary<string, cDbAdScanNode>();
            }

            foreach ( cDataHistoryAdScanNode Node in ScanInfo.ScanNodes )
            {
              // Nodes are keyed by scan, domain and path, e.g. scan "S1", domain "D1", path "P1"
              // gives "S1|D1|P1"; this key must match the names stored by earlier runs.
              string ScanNodeName = ScanInfo.Name + "|" + Node.AdDomain.Name + "|" + Node.Path;
              // A node seen for the first time starts with an empty fingerprint, invocation ID "0"
              // and LastUSN 0.
              if ( !ScanNodeInfos.TryGetValue( ScanNodeName, out cDbAdScanNode NodeInfo ) )
                NodeInfo = new cDbAdScanNode() { ScanID = DbScanInfo.ID, Name = ScanNodeName, Fingerprint = "", InvocationID = "0", LastUSN = 0 };

              // The mapping and token lists are indexed by the scan type, which is always User or
              // Computer here; the token list for a type is shared by all scans of that type.
              if ( PropertyNamesMapping != null )
                await ProcessScanNode( Conn, PropertyNamesMapping[ ScanInfo.Type ], ScanInfo, Node, GlobalAdObjectTokens[ ScanInfo.Type ], NodeInfo, ScanGeneralInfo, Rescan, requestInfo, LogDeep + 1, Token );
            }

            DbScanInfo.ID = await UpdateAdScanEntryAsync( Conn, DbScanInfo, requestInfo, LogDeep + 1, Token );
            // A negative ID means the record could not be written; the failure is logged and the
            // loop goes on with the next scan.
            if ( DbScanInfo.ID < 0 )
            {
              cLogManager.DefaultLogger.LogEntry( LogLevels.Error, $"The ad scan db entry with ID='{DbScanInfo.ID}' and Name='{DbScanInfo.Name}' could not be created or updated!" );
              // don't process this object further - sorry
              continue;
            }
          }

          // processedScans counts every user or computer scan that was attempted, not only those
          // that succeeded.
          if ( processedScans == 0 )
            Collector.DoProcessUiMessage( 0, "currently no AD scans needed.", LogLevels.Info );
          else
            Collector.DoProcessUiMessage( 0, "... AD scan finished.", LogLevels.Info );

          await UpdateAdDomains( Conn, ScanGeneralInfo.Domains, requestInfo, LogDeep + 1, Token );

          // remove old ad scan definitions
          foreach ( cDbAdScanInfo scanInfo in ScanNames.Values )
          {
            // Each removal has its own try so a single failing delete does not stop the others or
            // the rest of the pass.
            try
            {
              await RemoveAdScanEntryAsync( Conn, scanInfo.ID, requestInfo, LogDeep + 1, Token );
            }
            catch ( Exception ex )
            {
              cLogManager.DefaultLogger.LogException( ex, LogLevels.Error );
            }
          }

          Collector.DoProcessUiMessage( 0, "", LogLevels.Info );
        }
        ///////////////////
        // Do Azure scan

        if ( Collector.InfrastructureConfig.AzureTenants != null )
        {
          await DoAzureScanAsync( requestInfo, LogDeep + 1, Token );
          // the devices of the tenants that scan Intune get their Entra device id, which the Intune scan joins on
          await DoDeviceScanAzureAsync( requestInfo, LogDeep + 1, Token );
        }


        ///////////////////
        // Do Intune scan
        if ( Collector.InfrastructureConfig.AzureTenants?.Values.Any( t => t.ScanIntuneDevices ) ?? false )
          await DoScanIntuneAsync( requestInfo, LogDeep + 1, Token );

        ///////////////////
        // last scan time
        await Collector.SetLastScanTime( "AdScan-all", DateTime.UtcNow, requestInfo, LogDeep + 1, Token );
        // The "AdScan-all" time is stored only when every step above completed without an
        // exception.
        return true;
      }
      catch ( Exception ex ) { cLogManager.LogException( ex, LogLevels.Error ); }
      finally
      {
        if ( (cPerformanceLogger.IsActive) && (requestInfo != null) ) cPerformanceLogger.LogPerformanceEnd( LogDeep, mb, requestInfo.id, requestInfo.created, startedAt );
        // mb is set when debug logging or performance logging is on, so the method end is logged
        // in either case.
        if ( mb != null ) cLogManager.LogMethodEnd( mb );
      }
      return false;
    }

    #endregion IDataHistoryCollector

    /// <summary>
    /// Returns a logged-on graph client, or null when Tenant is null, logon fails or an exception
    /// is thrown; force is not read.
    /// </summary>
    private async Task<cMsGraphBase> LogonAzureTenantAsync( cDataHistoryAzureTenant Tenant, bool force = false )
    {
      MethodBase mb = null;
      if ( cLogManager.DefaultLogger.IsDebug ) { mb = MethodInfo.GetCurrentMethod(); cLogManager.LogMethodBegin( mb ); }
      try
      {
        var msGraph = new cMsGraphBase();
        if ( Tenant == null )
        {
          // nothing to do
          return null;
        }

        // Uses the tenant credential's user as client ID and its network password as client
        // secret; a missing Credential leaves both null before LogonAsync is called.
        cMsGraphLogonInfo logonInfo = new cMsGraphLogonInfo()
        {
          Tenant = Tenant?.TenantID.ToString(),
          ClientID = Tenant.Credential?.User,
          ClientSecret = Tenant.Credential?.NwCredential.Password
        };

        bool logonOk = await msGraph.LogonAsync( logonInfo );
        if ( logonOk )
        {
          return msGraph;
        }
        else
        {
          // Dropping the references here makes the method fall through to the final return null.
          msGraph = null;
          logonInfo = null;
        }
      }
      catch ( Exception ex ) { cLogManager.LogException( ex, LogLevels.Error ); }
      finally
      {
        if ( mb != null ) cLogManager.LogMethodEnd( mb );
      }
      return null;
    }

    #region helpers
    /// <summary>
    /// The function names are fixed; they are offered only when AzureTenants exists and at least
    /// one tenant has ScanIntuneDevices set.
    /// </summary>
    public async Task<List<string>> GetIntuneScanFunctionsAsync()
    {

      bool hasscan = Collector.InfrastructureConfig.AzureTenants?.Values.Any( t => t.ScanIntuneDevices ) ?? false;

      if ( hasscan )
      {
        List<string> functions = new List<string>() {
          "Update ComplianceState",
          "Change ManagedStatus",
          "Get Managed Apps",
          "Get BitlockerKey",
          "Get LAPS",
          "Get TAP",
          "GetLapsKeyTest"
        };
        // Task.FromResult is already complete, so this await finishes at once and returns a new
        // list on each call.
        return await Task.FromResult( functions );
      }

      // Without any Intune-scanning tenant, callers get an empty list rather than null.
      List<string> noFunctions = new List<string>();
      return noFunctions;
    }
    #endregion helpers
  }
}
