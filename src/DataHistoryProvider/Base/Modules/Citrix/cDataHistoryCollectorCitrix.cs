/*
 * Connects the collector module to configured virtual-apps systems, which are either cloud tenants
 * or on-premises sites. It logs on to each one, works out its site id and keeps the authenticated
 * connections keyed by that site id. The constant strings are OData query templates and shared
 * table names that other code formats and writes to. The constructor queues every configured
 * system as unauthorized. ValidateConnectionsAsync then logs each one on through
 * LogonToSystemAsync, which dispatches to the cloud or on-prem logon, and both of those resolve
 * the site through GetSiteIdForSystem. Successful systems move into cachedConnections, and
 * GetConnection reads from there. A separate obsolete path caches connections by tenant id.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using LORDALIX.FASD.Base;
using LORDALIX.FASD.Communication.Citrix;
using LORDALIX.HTTP;
using LORDALIX.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SysaRo.DataSources;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;

namespace LORDALIX.DataHistoryProvider.Base.Modules.Citrix
{
   public partial class cDataHistoryCollectorCitrix : cDataHistoryCollectorModule, ISearchResultRelationProvider
   {
      /// <summary>
      /// Passed to the base constructor as the module's display name.
      /// </summary>
      public const string constConnectorName = "Citrix Virtual Apps and Desktops connector";
      /// <summary>
      /// Passed to the base constructor together with the connector name.
      /// </summary>
      public const string constLicenseId = "F2DA5E05-FD3C-4182-9164-9C722140BF85";

      // Include Connector specific modules as constant string, so they can be accessed form e.g. a web site to display user specific values

      public const string constCitrixUserList = "Users?$top={0}&$select=Id,Sid,Upn,Domain&$filter=Domain ne ''";
      /// <summary>
      /// Has no placeholders, so it is used as is. Each session comes back with only the machine's
      /// Id, DnsName and Name expanded.
      /// </summary>
      public const string constCitrixSessionList = "Sessions?$expand=Machine($select=Id,DnsName,Name)&$select=SessionKey,StartDate,EndDate,ConnectionState";
      /// <summary>
      /// {0} takes a comma-separated list of user ids for the OData "in" operator, and {1} takes a
      /// cutoff date. A session matches if it is still open (EndDate null) or ended after the
      /// cutoff.
      /// </summary>
      public const string constCitrixSessions = "Sessions?$filter=(EndDate eq null or EndDate gt {1}) and UserId in ({0})&$expand=Machine($select=Id,DnsName,Name)&$select=SessionKey,StartDate,EndDate,ConnectionState";
      /// <summary>
      /// {0} is a single session key, compared with "eq", so at most one session is expected.
      /// </summary>
      public const string constCitrixSession = "Sessions?$filter=SessionKey eq {0}";

      // Metric urls
      public const string constCitrixSessionMetrics = "Sessions?$select=SessionKey&$filter=SessionKey eq {0}&$expand=SessionMetrics";
      /// <summary>
      /// Each metric template selects only Id, CollectedDate and one metric column, so one request
      /// returns one series. Each has a matching constTableNameSessionDetails* table below.
      /// </summary>
      public const string constCitrixSessionMetricsIcaRTT = "Sessions?$select=SessionKey&$filter=SessionKey eq {0}&$expand=SessionMetrics($select=Id,CollectedDate,IcaRttMs)";
      public const string constCitrixSessionMetricsIcaLatency = "Sessions?$select=SessionKey&$filter=SessionKey eq {0}&$expand=SessionMetrics($select=Id,CollectedDate,IcaLatency)";
      public const string constCitrixSessionMetricsClientL7Latency = "Sessions?$select=SessionKey&$filter=SessionKey eq {0}&$expand=SessionMetrics($select=Id,CollectedDate,ClientL7Latency)";
      public const string constCitrixSessionMetricsServerL7Latency = "Sessions?$select=SessionKey&$filter=SessionKey eq {0}&$expand=SessionMetrics($select=Id,CollectedDate,ServerL7Latency)";
      public const string constCitrixSessionMetricsInputBandwidthUsed = "Sessions?$select=SessionKey&$filter=SessionKey eq {0}&$expand=SessionMetrics($select=Id,CollectedDate,InputBandwidthUsed)";
      public const string constCitrixSessionMetricsOutputBandwidthUsed = "Sessions?$select=SessionKey&$filter=SessionKey eq {0}&$expand=SessionMetrics($select=Id,CollectedDate,OutputBandwidthUsed)";
      public const string constCitrixSessionMetricsOutputBandwidthAvailable = "Sessions?$select=SessionKey&$filter=SessionKey eq {0}&$expand=SessionMetrics($select=Id,CollectedDate,OutputBandwidthAvailable)";
      public const string constCitrixSessionMetricsFps = "Sessions?$select=SessionKey&$filter=SessionKey eq {0}&$expand=SessionMetrics($select=Id,CollectedDate,Fps)";
      public const string constCitrixSessionMetricsInputFps = "Sessions?$select=SessionKey&$filter=SessionKey eq {0}&$expand=SessionMetrics($select=Id,CollectedDate,InputFps)";
      public const string constCitrixSessionMetricsOutputFps = "Sessions?$select=SessionKey&$filter=SessionKey eq {0}&$expand=SessionMetrics($select=Id,CollectedDate,OutputFps)";
      public const string constCitrixSessionMetricsWanLatency = "Sessions?$select=SessionKey&$filter=SessionKey eq {0}&$expand=SessionMetrics($select=Id,CollectedDate,WanLatency)";
      public const string constCitrixSessionMetricsDcLatency = "Sessions?$select=SessionKey&$filter=SessionKey eq {0}&$expand=SessionMetrics($select=Id,CollectedDate,DcLatency)";

      // machine
      public const string constCitrixSessionMachine = "Sessions?$select=SessionKey&$filter=SessionKey eq {0}&$expand=Machine($expand=CurrentLoadIndex,Catalog,DesktopGroup($select=Name)),Machine";
      /// <summary>
      /// Returns both the current connection and the logon metrics of one session in a single
      /// request.
      /// </summary>
      public const string constCitrixSessionCurrentConnection = "Sessions?$select=SessionKey&$filter=SessionKey eq {0}&$expand=CurrentConnection,LogOnMetrics";
      public const string constCitrixSessionConnections = "Sessions?$select=SessionKey&$filter=SessionKey eq {0}&$expand=Connection";

      /// <summary>
      /// {0} is a list of user ids. Each session carries its start date, the user name and the
      /// logon phase durations from LogOnSummaries.
      /// </summary>
      public const string constCitrixSessionLogInSummaries = "Sessions?$filter=UserId in ({0})&$select=Id,StartDate&$expand=User($select=UserName),LogOnSummaries($select=LogOnDuration,AuthenticationDuration,BrokingDuration,ProfileLoadDuration,GpoProcessingDuration,InteractiveSessionDuration)";
      /// <summary>
      /// Queries from the LogOnSummaries side for one user id in {0}, expanding the session and its
      /// user.
      /// </summary>
      public const string constCitrixSessionLogInSummaries2 = "LogOnSummaries?$expand=Session($expand=User)&$filter=UserId eq {0}";

      /// <summary>
      /// {0} is a list of user ids, and every session comes back with its Connection expanded.
      /// </summary>
      public const string constCitrixUserConnections = "Sessions?$filter=UserId in ({0})&$expand=Connection";
      public const string constCitrixSessionUser = "Sessions?$select=SessionKey&$filter=SessionKey eq {0}&$expand=User";

      public const string constCitrixSessionLogoff = "manage/Sessions/{0}/$logoff";   // requires DELETE request
      public const string constCitrixSessionHide = "manage/Sessions/{0}/$hide";   // requires POST request
      public const string constCitrixSessionSendMessage = "manage/Sessions/{0}/$sendMessage";   // requires POST request

      // Define constants for table names so any connector writing with the same name writes into the same table
            
      public const string constTableNameSession = "citrix-session";
      /// <summary>
      /// Every table name carries the "citrix-" prefix. The session sub-tables follow the expand
      /// names used in the queries above.
      /// </summary>
      public const string constTableNameSessionMachine = "citrix-session-machine";
      public const string constTableNameSessionConnection = "citrix-session-connection";
      public const string constTableNameSessionCurrentConnection = "citrix-session-currentConnection";
      public const string constTableNameSessionMetrics = "citrix-session-metrics";

      /// <summary>
      /// Connection-state metrics have a table of their own, separate from the per-session metrics
      /// table.
      /// </summary>
      public const string constTableNameSessionStateMetrics = "citrix-connectionState-metrics";

      public const string constTableNameSessionUser = "citrix-session-user";

      /// <summary>
      /// One detail table per single-metric query template, from IcaRttMs through DcLatency.
      /// </summary>
      public const string constTableNameSessionDetailsIcaRttMS = "citrix-session-details-icaRttMS";
      public const string constTableNameSessionDetailsIcaLatency = "citrix-session-details-icaLatency";
      public const string constTableNameSessionDetailsClientL7Latency = "citrix-session-details-clientL7Latency";
      public const string constTableNameSessionDetailsServerL7Latency = "citrix-session-details-serverL7Latency";
      public const string constTableNameSessionDetailsInputBandwidthUsed = "citrix-session-details-inputBandwidthUsed";
      public const string constTableNameSessionDetailsOutputBandwidthUsed = "citrix-session-details-outputBandwidthUsed";
      public const string constTableNameSessionDetailsOutputBandwidthAvailable = "citrix-session-details-outputBandwidthAvailable";
      public const string constTableNameSessionDetailsFps = "citrix-session-details-fps";
      public const string constTableNameSessionDetailsInputFps = "citrix-session-details-inputFps";
      public const string constTableNameSessionDetailsOutputFps = "citrix-session-details-outputFps";
      public const string constTableNameSessionDetailsWanLatency = "citrix-session-details-wanLatency";
      public const string constTableNameSessionDetailsDcLatency = "citrix-session-details-dcLatency";

      // Settings constants
      public const int constCitrixUserPaging = 100;         // How many users should be request per API call

      public bool DoScanSequential = false;                  // Sometime, to prevent overload the API, data should be requested sequentially instead of paralized

      /// <summary>
      /// Keyed by tenant id string and used only by GetCitrixCommunicationForSystemAsync.
      /// </summary>
      [Obsolete]
      private Dictionary<string, cCitrixCommunicationSystem> tenantCitrixCache = new Dictionary<string, cCitrixCommunicationSystem>();
      /// <summary>
      /// Keyed by the site id parsed from each connection's SiteId. ValidateConnectionsAsync fills
      /// it and GetConnection reads it.
      /// </summary>
      private Dictionary<Guid, cCitrixCommunicationSystem> cachedConnections = new Dictionary<Guid, cCitrixCommunicationSystem>();
      /// <summary>
      /// Holds the systems still waiting for a successful logon. The constructor fills it, and
      /// ValidateConnectionsAsync removes a system once its connection is cached.
      /// </summary>
      private List<cDataHistoryCitrixSystem> unauthorizedSystems = new List<cDataHistoryCitrixSystem>();

      // Constructor is called, when DataHistoryProvider is starting
      //   use this to initialize needed or optional fields
      public cDataHistoryCollectorCitrix(cDataHistoryCollector Collector)
                  : base(Collector, enumDataHistoryOrigin.Citrix, cDataHistoryCollectorCitrix.constConnectorName, constLicenseId)
      {
         // If the collector, config, Citrix section or system list is missing, the list stays
         // empty and ValidateConnectionsAsync has nothing to log on to.
         if (Collector?.InfrastructureConfig?.Citrix?.Systems != null)
         {
            foreach (cDataHistoryCitrixSystem system in Collector.InfrastructureConfig.Citrix.Systems)
               unauthorizedSystems.Add(system);
         }
      }

      /// <summary>
      /// Finds the cloud tenant whose TenantID equals the given string and returns its cached
      /// connection, or logs on and caches a new one. It returns null for an empty tenant, a
      /// missing config, no matching tenant, a failed logon or an exception. On-prem systems are
      /// never considered.
      /// </summary>
      [Obsolete]
      public async Task<cCitrixCommunicationSystem> GetCitrixCommunicationForSystemAsync(string tenant, bool NoCache = false)
      {
         MethodBase CM = null;
         // Method tracing is set up only when debug logging is on. CM stays null otherwise, so the
         // finally block logs the method end only when the begin was logged. Every method here
         // follows this pattern.
         if (cLogManager.DefaultLogger.IsDebug) { CM = MethodBase.GetCurrentMethod(); cLogManager.LogMethodBegin(CM); }
         try
         {
            if (string.IsNullOrEmpty(tenant)) return null;

            if (Collector?.InfrastructureConfig?.Citrix?.Systems == null) return null;

            // Check for tenant system environment
            cDataHistoryCitrixCloudTenant _CitrixTenant = null;

            List<cDataHistoryCitrixSystem> systems = Collector.InfrastructureConfig.Citrix.Systems;
            if (systems == null) return null;
            foreach (cDataHistoryCitrixSystem _system in systems)
            {
               // The pattern match skips every entry that is not a cloud tenant, and the loop
               // stops at the first tenant with an equal id.
               if (!(_system is cDataHistoryCitrixCloudTenant Tenant)) continue;
               if (Tenant.TenantID == tenant) { _CitrixTenant = Tenant; break; }
            }

            if (_CitrixTenant != null)
            {
               // Only successful logons are stored below, so a tenant that failed is tried again
               // on every call.
               if (_CitrixTenant != null && tenantCitrixCache.TryGetValue(_CitrixTenant.TenantID, out cCitrixCommunicationSystem cachedGraph))
                  return cachedGraph;

               // Uses CancellationToken.None, so this logon and its site lookup cannot be
               // cancelled.
               cCitrixCommunicationSystem logon = await LogonToCloudTenantAsync(_CitrixTenant, CancellationToken.None);
               if (logon != null)
                  tenantCitrixCache[_CitrixTenant.TenantID] = logon; // Cache Citrix.
               return logon;
            }
         }
         catch (Exception E) { cLogManager.LogException(E); }
         finally { if (CM != null) cLogManager.LogMethodEnd(CM); }
         return null;
      }

      /// <summary>
      /// Tries to fetch a Site-Id from .../Customers.
      /// It can be configured in <see cref="cDataHistoryCitrixSystem.SiteID"/>.
      /// </summary>
      /// <returns>the site id or null</returns>
      private async Task<Guid?> GetSiteIdForSystem(cCitrixCommunicationSystem System, cDataHistoryCitrixSystem config, CancellationToken token)
      {
         MethodBase CM = null;
         if (cLogManager.DefaultLogger.IsDebug) { CM = MethodBase.GetCurrentMethod(); cLogManager.LogMethodBegin(CM); }
         try
         {
            // site-id is only defined for /Customers requests. 
            cCitrixCustomerInfo _customerInfo = await System.CVAD.GetCustomerInfoAsync(token);
            // Cancellation returns null, which callers treat the same as "no site found" and so
            // discard the connection.
            if (token.IsCancellationRequested) return null;
            // No sites at all usually means the request failed, so the CVAD request's last error
            // is shown.
            if (_customerInfo?.Sites == null || _customerInfo.Sites.Count == 0)
            {
               Collector.DoProcessUiMessage(3, $"Could not get customer info for {config.Name}: {System.CVAD.Request.LastErrorMessage}", LogLevels.Error);
               return null;
            }
            else if (_customerInfo.Sites.Count == 1)
            {
               // With exactly one site, Guid.Empty in the config counts as unset and the only site
               // is accepted. For example, an unset config and site X return X; config Y with site
               // X returns null with an info message.
               Guid _id = _customerInfo.Sites.First().Value.Id;
               if (config.SiteID == Guid.Empty) return _id;
               if (_id == config.SiteID) return _id;
               Collector.DoProcessUiMessage(3, $"The configured site '{config.SiteID}' id does not match the authenticated site id '{_id}'.", LogLevels.Info);
               return null;
            }
            else
            {
               // we have more then 1 site and the id is not defined in the configuration
               if (config.SiteID == Guid.Empty)
               {
                  Collector.DoProcessUiMessage(3,
                     $"There are more than one site defined (Count={_customerInfo.Sites.Count}). You have to specify the Site ID in your configuration for {config.Name}", LogLevels.Info);
                  return null;
               }
               else
               {
                  foreach (cCitrixSiteInfo site in _customerInfo.Sites.Values)
                  {
                     if (site.Id == config.SiteID) return site.Id;
                  }
                  Collector.DoProcessUiMessage(3,
                     $"The specified Site ID in your configuration could not be found in the site list for {config.Name}", LogLevels.Info);
                  return null;
               }
            }
         }
         catch (Exception E) { cLogManager.LogException(E); }
         finally { if (CM != null) cLogManager.LogMethodEnd(CM); }
         return null;
      }

      private async Task<cCitrixCommunicationSystem> LogonToCloudTenantAsync(cDataHistoryCitrixCloudTenant Tenant, CancellationToken token)
      {
         MethodBase CM = null;
         if (cLogManager.DefaultLogger.IsDebug) { CM = MethodBase.GetCurrentMethod(); cLogManager.LogMethodBegin(CM); }
         try
         {
            // The base URL is the tenant Domain with an https prefix.
            cCitrixCommunicationCloudBase _citrixComm = new cCitrixCommunicationCloudBase($"https://{Tenant.Domain}");
            // OAuth client-credentials logon takes the client id from the credential's user and
            // the secret from its NetworkCredential password. A null Credential gives null for
            // both.
            cOAuthLogonInfo _logonInfo = new cOAuthLogonInfo()
            {
               Tenant = Tenant.TenantID.ToString(),
               ClientID = Tenant.Credential?.User,
               ClientSecret = Tenant.Credential?.NwCredential.Password
            };

            bool IsAuthenticated = await _citrixComm.LogonAsync(_logonInfo);
            // A failed authentication is reported with the communication object's last error, and
            // the site lookup is skipped.
            if (!IsAuthenticated) { Collector.DoProcessUiMessage(3, "Could not login to cloud tenant '" + Tenant.Name + "': " + _citrixComm.LastErrorMessage, LogLevels.Error); return null; }

            // A cloud system is built from one communication object. The on-prem path instead
            // passes separate CVAD and monitor objects.
            cCitrixCommunicationSystem CitrixSystem = new cCitrixCommunicationSystem(_citrixComm, Tenant.Name);
            // Runs after authentication because GetSiteIdForSystem queries customer info through
            // the authenticated CVAD interface.
            Guid? siteID = await GetSiteIdForSystem(CitrixSystem, Tenant, token);
            if (token.IsCancellationRequested) return null;
            if (!siteID.HasValue) return null;

            // Stored in "D" format (hyphenated, no braces) so that ValidateConnectionsAsync can
            // Guid.TryParse it back into the cache key.
            CitrixSystem.CVAD.CitrixInfo.SiteId = siteID?.ToString("D");
            return CitrixSystem;
         }
         catch (Exception E) { cLogManager.LogException(E); }
         finally { if (CM != null) cLogManager.LogMethodEnd(CM); }
         return null;
      }

      private async Task<cCitrixCommunicationSystem> LogonToOnPremSystemAsync(cDataHistoryCitrixOnPrem System, CancellationToken token)
      {
         MethodBase CM = null;
         if (cLogManager.DefaultLogger.IsDebug) { CM = MethodBase.GetCurrentMethod(); cLogManager.LogMethodBegin(CM); }
         try
         {
            // --- CVAD
            //      requests are made against 'https' only
            string strUrlCvad = "https://" + System.Server;
            // The same NetworkCredential is used for both the CVAD and the monitor logon.
            NetworkCredential _creds = System.Credential.NwCredential;
            cCitrixCommunicationOnPremCvad _citrixComm = new cCitrixCommunicationOnPremCvad(strUrlCvad);
            bool IsAuthenticated = await _citrixComm.LogonWithCredentialsAsync(_creds);
            if (!IsAuthenticated) { Collector.DoProcessUiMessage(3, "Could not login to OnPrem CVAD API at'" + System.Name + "': " + _citrixComm.LastErrorMessage, LogLevels.Error); return null; }

            // --- MONITOR
            //      Restricted default behaviour
            //      is to request first against 'https' - when this fails, requests are made against 'http'
            string strUrlMonitor = "https://" + System.Server;
            cCitrixCommunicationOnPremMonitor _citrixMonitor = new cCitrixCommunicationOnPremMonitor(strUrlMonitor);
            // The monitor is tried over https first. Only if that logon fails is a new object
            // built for http and tried once more. Cancellation is checked after each attempt.
            bool _monitorResult = await _citrixMonitor.LogonWithCredentialsAsync(_creds);
            if (token.IsCancellationRequested) return null;
            if (!_monitorResult)
            {
               strUrlMonitor = "http://" + System.Server;
               _citrixMonitor = new cCitrixCommunicationOnPremMonitor(strUrlMonitor);
               _monitorResult = await _citrixMonitor.LogonWithCredentialsAsync(_creds);
               if (token.IsCancellationRequested) return null;
               if (!_monitorResult)
               { Collector.DoProcessUiMessage(3, "Could not login to OnPrem monitor API at'" + System.Name + "': " + _citrixComm.LastErrorMessage, LogLevels.Error); return null; }
            }

            // This two-argument form keeps the CVAD and monitor connections separate, and both
            // have authenticated by this point.
            cCitrixCommunicationSystem CitrixSystem = new cCitrixCommunicationSystem(_citrixComm, _citrixMonitor, System.Name);
            // The site lookup goes through the CVAD connection, the same as for cloud tenants.
            Guid? siteID = await GetSiteIdForSystem(CitrixSystem, System, token);
            if (token.IsCancellationRequested) return null;
            if (!siteID.HasValue) return null;

            CitrixSystem.CVAD.CitrixInfo.SiteId = siteID?.ToString("D");
            return CitrixSystem;
         }
         catch (Exception E) { cLogManager.LogException(E); }
         finally { if (CM != null) cLogManager.LogMethodEnd(CM); }
         return null;
      }

      private async Task<cCitrixCommunicationSystem> LogonToSystemAsync(cDataHistoryCitrixSystem System, CancellationToken token)
      {
         MethodBase CM = null;
         if (cLogManager.DefaultLogger.IsDebug) { CM = MethodBase.GetCurrentMethod(); cLogManager.LogMethodBegin(CM); }
         try
         {
            // Dispatches on the runtime type. Any other cDataHistoryCitrixSystem subtype falls
            // through and returns null.
            if (System is cDataHistoryCitrixCloudTenant Tenant)
               return await LogonToCloudTenantAsync(Tenant, token);
            if (System is cDataHistoryCitrixOnPrem OnPrem)
            {
               return await LogonToOnPremSystemAsync(OnPrem, token);
            }
         }
         catch (Exception E) { cLogManager.LogException(E); }
         finally { if (CM != null) cLogManager.LogMethodEnd(CM); }
         return null;
      }

      /// <summary>
      /// Makes one logon attempt per pending system. Each success is cached under its site id and
      /// removed from unauthorizedSystems. Returns true only when at least one system is still
      /// unauthorized after the pass. Returns false when all are connected, on cancellation, or on
      /// an exception. Calling it again retries only the systems that remain.
      /// </summary>
      public async Task<bool> ValidateConnectionsAsync(CancellationToken token)
      {
         MethodBase CM = null;
         if (cLogManager.DefaultLogger.IsDebug) { CM = MethodBase.GetCurrentMethod(); cLogManager.LogMethodBegin(CM); }
         try
         {
            // Removals are collected here and applied after the loop, because changing a List
            // while enumerating it with foreach throws InvalidOperationException.
            List<cDataHistoryCitrixSystem> _toRemove = new List<cDataHistoryCitrixSystem>();

            foreach (cDataHistoryCitrixSystem _system in unauthorizedSystems)
            {
               Collector.DoProcessUiMessage(2, "Try logon to " + _system.Name + "...", LogLevels.Info);
               bool _ok = false;

               cCitrixCommunicationSystem CitrixConn = await LogonToSystemAsync(_system, token);
               // Cancellation returns before the removal loop, so systems that already succeeded
               // in this pass stay queued even though their connections are already cached.
               if (token.IsCancellationRequested) return false;
               if (CitrixConn != null)
               {
                  // If the site id cannot be parsed, the system is skipped with no success or
                  // failure message and stays in the pending list.
                  if (!Guid.TryParse(CitrixConn.CVAD.CitrixInfo.SiteId, out Guid siteId))
                  { continue; }

                  _toRemove.Add(_system);

                  // The indexer overwrites, so two systems that resolve to the same site id leave
                  // only the later connection.
                  cachedConnections[siteId] = CitrixConn;
                  _ok = true;
               }

               if (_ok) Collector.DoProcessUiMessage(2, "Successfull logon to " + _system.Name + ".", LogLevels.Info);
               else Collector.DoProcessUiMessage(2, "Could not logon to " + _system.Name + ".", LogLevels.Error);
            }

            foreach (cDataHistoryCitrixSystem _system in _toRemove)
               unauthorizedSystems.Remove(_system);

            // A true result means some systems are still unauthorized, not that everything
            // succeeded.
            if (unauthorizedSystems.Count > 0)
               return true;
         }
         catch (Exception E) { cLogManager.LogException(E); }
         finally { if (CM != null) cLogManager.LogMethodEnd(CM); }
         return false;
      }

      /// <summary>
      /// Only looks up the cache and never logs on. It returns null for any site that
      /// ValidateConnectionsAsync has not yet cached.
      /// </summary>
      public async Task<cCitrixCommunicationSystem> GetConnection(Guid SiteId)
      {
         MethodBase CM = null;
         if (cLogManager.DefaultLogger.IsDebug) { CM = MethodBase.GetCurrentMethod(); cLogManager.LogMethodBegin(CM); }
         try
         {
            if (cachedConnections.TryGetValue(SiteId, out var cachedConnection)) return cachedConnection;
         }
         catch (Exception E) { cLogManager.LogException(E); }
         finally { if (CM != null) cLogManager.LogMethodEnd(CM); }
         return null;
      }

      /// <summary>
      /// Logs on to a cloud tenant without a site lookup and without caching. Unlike
      /// LogonToCloudTenantAsync, it passes Domain through without an https prefix and returns a
      /// connection whose SiteId is never set.
      /// </summary>
      public async Task<cCitrixCommunicationSystem> LogonCitrixTenantAsync(cDataHistoryCitrixCloudTenant Tenant, bool force = false)
      {
         MethodBase CM = null;
         if (cLogManager.DefaultLogger.IsDebug) { CM = MethodBase.GetCurrentMethod(); cLogManager.LogMethodBegin(CM); }
         try
         {
            string _domain = Tenant.Domain;

            cCitrixCommunicationCloudBase CitrixConn = new cCitrixCommunicationCloudBase(_domain);
            if (Tenant == null)
            {
               return null;
            }

            cOAuthLogonInfo LI = new cOAuthLogonInfo()
            {
               Tenant = Tenant?.TenantID.ToString(),
               ClientID = Tenant.Credential?.User,
               ClientSecret = Tenant.Credential?.NwCredential.Password
            };

            // Only a successful OAuth logon produces a system object; otherwise the method ends
            // with null.
            bool _ok = await CitrixConn.LogonAsync(LI);
            if (_ok)
            {
               return new cCitrixCommunicationSystem(CitrixConn, Tenant.Name);
            }
            
         }
         catch (Exception E) { cLogManager.LogException(E); }
         finally { if (CM != null) cLogManager.LogMethodEnd(CM); }
         return null;
      }

      /// <summary>
      /// This connector answers the base module's query with true unconditionally.
      /// </summary>
      public override bool UseForeignUserIds()
      {
         return true;
      }

      /// <summary>
      /// For each cloud tenant, gets a connection through the tenant-keyed path and requests the
      /// first page of users from its monitor API. It only reports the property count and stores
      /// nothing. A failed logon makes the result false, while a failed user request only produces
      /// a warning.
      /// </summary>
      [Obsolete]
      public async Task<bool> GetCitrixUsersAsync()
      {
         MethodBase CM = null;
         if (cLogManager.DefaultLogger.IsDebug) { CM = MethodBase.GetCurrentMethod(); cLogManager.LogMethodBegin(CM); }
         try
         {
            // With constCitrixUserPaging at 100 this yields
            // "Users?$top=100&$select=Id,Sid,Upn,Domain&$filter=Domain ne ''".
            string strUrl = string.Format(constCitrixUserList, constCitrixUserPaging);

            // Collector, InfrastructureConfig and Citrix are not null-checked here. A missing one
            // throws inside the try, and the catch turns that into a false result.
            List<cDataHistoryCitrixSystem> systems = Collector.InfrastructureConfig.Citrix.Systems;

            if (systems == null)
            {
               Collector.DoProcessUiMessage(2, " Could not logon to tenant - Tenant is null", LogLevels.Warning);
               return false;
            }

            bool _retVal = true;
            foreach (var _system in systems)
            {
               // On-prem systems are skipped, so they never affect the result.
               if (!(_system is cDataHistoryCitrixCloudTenant Tenant))
               {
                  continue;
               }

               var CitrixConn = await GetCitrixCommunicationForSystemAsync(Tenant.TenantID, true);

               if (CitrixConn == null)
               {

                  Collector.DoProcessUiMessage(2, "error: could not logon to tenat " + Tenant.Domain, LogLevels.Error);
                  _retVal = false;
               }
               else
               {
                  cCitrixApiResultBase Result = await CitrixConn.Monitor.Request.RequestAsync(strUrl);
                  if (Result != null)
                  {
                     // Only a JObject result is reported. Any other shape, such as an array,
                     // passes silently.
                     if (Result.Result is JObject _props)
                     {
                        Collector.DoProcessUiMessage(3, $"  properties of selected '{_props}' with {_props.Count} properties could be read.", LogLevels.Info);
                     }
                  }
                  else
                  {
                     Collector.DoProcessUiMessage(2, " Could not get user list from tenant " + Tenant.Domain, LogLevels.Warning);
                  }
               }
            }

            return _retVal;
         }
         catch (Exception E) { cLogManager.LogException(E); }
         finally { if (CM != null) cLogManager.LogMethodEnd(CM); }
         return false;
      }

      /// <summary>
      /// LDAP attributes read for users. objectSid has no DbName, so it is not mapped to a column,
      /// while userPrincipalName is stored under "upn_external".
      /// </summary>
      public readonly List<cLdapPropertyInfo> UserMainProperties = new List<cLdapPropertyInfo>()
      {
         new cLdapPropertyInfo() { Name = "objectSid", LdapType = enumLdapPropertyType.ldapSid, DbName = null },

         new cLdapPropertyInfo() { Name = "userPrincipalName", LdapType = enumLdapPropertyType.ldapString, DbName = "upn_external" },
      };
   }
}
