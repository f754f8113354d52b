/*
 * Loads and activates the collector's configuration in a fixed order. It loads the well-known SQL
 * statements and the infrastructure definitions, resolves AD groups, optionally checks the server
 * environment, then loads the cluster definitions and refreshes the global parameters. Connectors
 * are added only for sources that are both configured and licensed, and each table is then handed
 * to the connector of its cluster's origin. IsValid is cleared at the start and set only when
 * every step succeeds. Any exception is logged and the method returns false; debug and performance
 * logging bracket the run in the finally block.
 */
using LORDALIX.Logging;
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

using LORDALIX.FASD.Base;
using LORDALIX.FASD.Licensing;
using LORDALIX.DataHistoryProvider.Base.Modules.Citrix;
using LORDALIX.XML;

namespace LORDALIX.DataHistoryProvider
{
    public partial class cDataHistoryCollector : cDataHistoryCollectorModule, IConfigNodeValidation, SysaRo.DataSources.ISearchResultRelationProvider
    {
        public async Task<bool> LoadConfigurationAsync(bool checkServerEnvironment, bool checkCurrentUser, CancellationToken Token, cF4sdWebRequestInfo requestInfo = null, int LogDeep = 0, System.Reflection.Assembly ExecutingAssembly = null)
        {
            MethodBase oProcedure = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                oProcedure = MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(oProcedure);
            }

            if (cPerformanceLogger.IsActive && requestInfo != null)
            {
                // The method handle is fetched here too, so performance logging works when debug
                // logging is off.
                if (oProcedure == null) oProcedure = MethodBase.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, oProcedure, requestInfo.id, requestInfo.created);
            }

            var pStartTime = DateTime.UtcNow;
            try
            {
                // A failed or thrown load leaves IsValid false, even if an earlier load had
                // succeeded.
                IsValid = false;
                DoProcessUiMessage(0, "start loading the collector configuration...");

                // well defined sql
                if (!DataHistorySqlHelper.LoadWellKnownSqlStatements(out var loadSqlMessages, ExecutingAssembly))
                {
                    // SQL loading messages reach the UI only on failure; on success they are not
                    // shown.
                    if(loadSqlMessages != null && loadSqlMessages.Count > 0)
                    {
                        DoProcessUiMessage(1, "loading the well defined SQL statements...");
                        DoProcessUiMessage(2, loadSqlMessages);
                        DoProcessUiMessage(1, "error on loading the well defined SQL statement.");
                    }

                    return false;
                }

                DoProcessUiMessage(0, "");
                DoProcessUiMessage(1, "loading the the infrastructure definitions...");
                var tempInfraConfig = new cDataHistoryConfigInfrastructure();
                tempInfraConfig.LoadFromFile(out var InfrastructureMessages);
                // Messages are shown before the validity check, so warnings appear even when
                // loading succeeds.
                if (InfrastructureMessages != null && InfrastructureMessages.Count > 0)
                    DoProcessUiMessage(2, InfrastructureMessages);                    // and return the messages anyway
                if (tempInfraConfig == null || !tempInfraConfig.IsValid)
                {
                    DoProcessUiMessage(1, "error on loading the infrastructure definitions.");
                    return false;
                }

                // The new configuration replaces the current one only after it proves valid, so a
                // failed load keeps the previous InfrastructureConfig.
                InfrastructureConfig = tempInfraConfig;
                DoProcessUiMessage(1, "the infrastructure configuration loaded successful.");
                DoProcessUiMessage(0, "");

                var hasM42Config = InfrastructureConfig.M42Wpm != null;
                // The "?." together with "== true" turns a missing tenant table into false instead
                // of null.
                var hasIntuneConfig = InfrastructureConfig.AzureTenants?.Values.Any(t => t.ScanIntuneDevices) == true;
                var hasMobileDeviceConfig = InfrastructureConfig.AzureTenants?.Values.Any(t => t.WithMobileDevices) == true;
                var hasCitrixConfig = InfrastructureConfig.Citrix != null;

                DoProcessUiMessage(1, "resolving the ad membership groups");
                ActiveDirectory.ResolveWinAuthenticationGroups();

                if (checkServerEnvironment) // check server environment (schema definition and views)
                {
                    // LogDeep + 1 nests the environment check one level deeper in the performance
                    // log.
                    await CheckServerEnvironmentAsync(checkCurrentUser, Token, requestInfo, LogDeep + 1);
                }

                DoProcessUiMessage(0, "");
                DoProcessUiMessage(1, "loading the data cluster definitions...");
                var tempClusterConfig = new cDataHistoryConfigClusters();
                // The four source flags computed from the infrastructure are passed on to the
                // cluster load.
                tempClusterConfig.LoadFromFile(out var ClusterMessages, null, null, hasM42Config, hasIntuneConfig, hasMobileDeviceConfig, hasCitrixConfig, false);
                if (ClusterMessages != null && ClusterMessages.Count > 0)
                    DoProcessUiMessage(2, ClusterMessages);                    // and return the messages anyway
                if (tempClusterConfig == null || !tempClusterConfig.IsValid)
                {
                    DoProcessUiMessage(1, "error on loading the data cluster definitions.");
                    return false;
                }

                // As with the infrastructure, ClusterConfig is replaced only by a valid load.
                ClusterConfig = tempClusterConfig;
                DoProcessUiMessage(1, "the data cluster configuration loaded successful.");
                DoProcessUiMessage(0, "");

                // update data online vs internal
                if (!RefreshGlobalConfigurationParameters())
                {
                    return false;
                }

                // The main history database connection is taken only after the global parameters
                // refresh has succeeded.
                mainDbConnection = InfrastructureConfig.HistoryDB.Connection;

                // >>> append here optional datahistory collectors (modules)

                if (InfrastructureConfig.M42Wpm != null)
                {
                    var m42COllector = new cDataHistoryCollectorM42Wpm(this);
                    // A configured collector is kept only if the licence lists its LicenseId.
                    // Otherwise it is dropped, and that origin has no connector.
                    if (cF4SDLicense.Instance?.Modules != null && cF4SDLicense.Instance.Modules.ContainsKey(m42COllector.LicenseId))
                    {
                        M42WpmCollector = m42COllector;
                        Connectors.Add(enumDataHistoryOrigin.M42Wpm, M42WpmCollector);
                        this.RegisterSearchRelationProvider(m42COllector);
                    }
                    m42COllector = null;
                }

                if (InfrastructureConfig.Nexthink != null)
                {
                    // Unlike the M42 and Citrix collectors, the Nexthink collector is not
                    // registered as a search relation provider.
                    var nxqlCollector = new cDataHistoryCollectorNxql(this);
                    if (cF4SDLicense.Instance?.Modules != null && cF4SDLicense.Instance.Modules.ContainsKey(nxqlCollector.LicenseId))
                    {
                        NxqlCollector = nxqlCollector;
                        Connectors.Add(enumDataHistoryOrigin.NexthinkNxql, NxqlCollector);
                    }
                    nxqlCollector = null;
                }

                if (hasCitrixConfig)
                {
                    var collectorCitrix = new cDataHistoryCollectorCitrix(this);
                    if (cF4SDLicense.Instance?.Modules != null && cF4SDLicense.Instance.Modules.ContainsKey(collectorCitrix.LicenseId))
                    {
                        CitrixCollector = collectorCitrix;
                        Connectors.Add(enumDataHistoryOrigin.Citrix, CitrixCollector);
                        this.RegisterSearchRelationProvider(collectorCitrix);
                    }
                    collectorCitrix = null;
                }

                if (hasIntuneConfig)
                {
                    // The Intune origin is served by the ActiveDirectory object, with no licence
                    // check.
                    Connectors.Add(enumDataHistoryOrigin.Intune, ActiveDirectory);
                }

                DoProcessUiMessage(1, "processing post configuration tasks");
                foreach (var table in ClusterConfig.Tables.Values)
                {
                    // Tables whose cluster origin has no registered connector are skipped without
                    // post-configuration.
                    if (Connectors.TryGetValue(table.ParentCluster.Origin, out var connector))
                        connector?.TablePostConfig(table);
                    connector = null;
                }

                // The collector itself is registered last, after any module providers added above.
                this.RegisterSearchRelationProvider(this);

                DoProcessUiMessage(0, "");
                DoProcessUiMessage(0, "the collector configuration loaded successful.");
                IsValid = true;
                return true;
            }
            catch (Exception eX)
            {
                cLogManager.LogException(eX);
            }
            finally
            {
                // The performance end entry is written on every exit path, with pStartTime giving
                // the duration.
                if (cPerformanceLogger.IsActive && requestInfo != null)
                {
                    cPerformanceLogger.LogPerformanceEnd(LogDeep, oProcedure, requestInfo.id, requestInfo.created, pStartTime);
                }

                if (oProcedure != null) cLogManager.LogMethodEnd(oProcedure);
            }
            // Reached only after an exception; every other failure returns earlier.
            return false;
        }
    }
}
