/*
 * Connects to the Citrix tenants listed in the collector's infrastructure configuration and holds
 * the OData and REST URL templates and table names used for Citrix session data.
 * GetCitrixUsersAsync goes through every configured tenant and gets a connection from
 * GetCitrixCommunicationForTenantAsync. That method looks up the tenant by ID, returns a cached
 * connection if there is one, and otherwise logs on through LogonCitrixTenantAsync and caches the
 * connection only if the logon succeeded. The connector then sends the paged user query and
 * reports what it read as UI messages. Each method logs its begin and end only at debug level,
 * catches every exception, logs it and returns null.
 */
using LORDALIX.FASD.Base;
using LORDALIX.FASD.Communication.Citrix;
using LORDALIX.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.DirectoryServices;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace LORDALIX.DataHistoryProvider
{
    public partial class cDataHistoryCollectorCitrix : cDataHistoryCollectorModule, SysaRo.DataSources.ISearchResultRelationProvider
    {
        public const string constConnectorName = "Citrix connector";
        public const string constLicenseId = "F2DA5E05-FD3C-4182-9164-9C722140BF85";

        /// <summary>
        /// The {0} placeholder receives constCitrixUserPaging, so the request ends up as
        /// "$top=100". Only Id, Sid, Upn and Domain are selected, and users whose Domain is empty
        /// are filtered out.
        /// </summary>
        public const string constCitrixUserList = "monitorodata/Users?$top={0}&$select=Id,Sid,Upn,Domain&$filter=Domain ne ''";
        
        public const string constCitrixSessionList = "monitorodata/Sessions?$expand=Machine($select=Id,DnsName,Name)&$select=SessionKey,StartDate,EndDate,ConnectionState";
        /// <summary>
        /// The {0} placeholder sits inside the parentheses of an OData "in" filter, so it takes a
        /// list of user IDs rather than a single value.
        /// </summary>
        public const string constCitrixSessions = "monitorodata/Sessions?$filter=UserId in ({0})&$expand=Machine($select=Id,DnsName,Name)&$select=SessionKey,StartDate,EndDate,ConnectionState";
        /// <summary>
        /// The {0} placeholder is matched with "eq" against SessionKey, so each of these templates
        /// targets exactly one session key.
        /// </summary>
        public const string constCitrixSession = "monitorodata/Sessions?$filter=SessionKey eq {0}";
        public const string constCitrixSessionMetrics = "monitorodata/Sessions?$select=SessionKey&$filter=SessionKey eq {0}&$expand=SessionMetrics";
        /// <summary>
        /// Each per-metric template expands SessionMetrics with just Id, CollectedDate and one
        /// measurement column, so each query returns a single time series for one session.
        /// </summary>
        public const string constCitrixSessionMetricsIcaRTT = "monitorodata/Sessions?$select=SessionKey&$filter=SessionKey eq {0}&$expand=SessionMetrics($select=Id,CollectedDate,IcaRttMs)";
        public const string constCitrixSessionMetricsIcaLatency = "monitorodata/Sessions?$select=SessionKey&$filter=SessionKey eq {0}&$expand=SessionMetrics($select=Id,CollectedDate,IcaLatency)";
        public const string constCitrixSessionMetricsClientL7Latency = "monitorodata/Sessions?$select=SessionKey&$filter=SessionKey eq {0}&$expand=SessionMetrics($select=Id,CollectedDate,ClientL7Latency)";
        public const string constCitrixSessionMetricsServerL7Latency = "monitorodata/Sessions?$select=SessionKey&$filter=SessionKey eq {0}&$expand=SessionMetrics($select=Id,CollectedDate,ServerL7Latency)";
        public const string constCitrixSessionMetricsInputBandwidthUsed = "monitorodata/Sessions?$select=SessionKey&$filter=SessionKey eq {0}&$expand=SessionMetrics($select=Id,CollectedDate,InputBandwidthUsed)";
        public const string constCitrixSessionMetricsOutputBandwidthUsed = "monitorodata/Sessions?$select=SessionKey&$filter=SessionKey eq {0}&$expand=SessionMetrics($select=Id,CollectedDate,OutputBandwidthUsed)";
        public const string constCitrixSessionMetricsOutputBandwidthAvailable = "monitorodata/Sessions?$select=SessionKey&$filter=SessionKey eq {0}&$expand=SessionMetrics($select=Id,CollectedDate,OutputBandwidthAvailable)";
        public const string constCitrixSessionMetricsFps = "monitorodata/Sessions?$select=SessionKey&$filter=SessionKey eq {0}&$expand=SessionMetrics($select=Id,CollectedDate,Fps)";
        public const string constCitrixSessionMetricsInputFps = "monitorodata/Sessions?$select=SessionKey&$filter=SessionKey eq {0}&$expand=SessionMetrics($select=Id,CollectedDate,InputFps)";
        public const string constCitrixSessionMetricsOutputFps = "monitorodata/Sessions?$select=SessionKey&$filter=SessionKey eq {0}&$expand=SessionMetrics($select=Id,CollectedDate,OutputFps)";
        public const string constCitrixSessionMetricsWanLatency = "monitorodata/Sessions?$select=SessionKey&$filter=SessionKey eq {0}&$expand=SessionMetrics($select=Id,CollectedDate,WanLatency)";
        public const string constCitrixSessionMetricsDcLatency = "monitorodata/Sessions?$select=SessionKey&$filter=SessionKey eq {0}&$expand=SessionMetrics($select=Id,CollectedDate,DcLatency)";
        /// <summary>
        /// Expands the session's machine together with its current load index, catalog and desktop
        /// group name in one request.
        /// </summary>
        public const string constCitrixSessionMachine = "monitorodata/Sessions?$select=SessionKey&$filter=SessionKey eq {0}&$expand=Machine($expand=CurrentLoadIndex,Catalog,DesktopGroup($select=Name)),Machine";
        public const string constCitrixSessionCurrentConnection = "monitorodata/Sessions?$select=SessionKey&$filter=SessionKey eq {0}&$expand=CurrentConnection,LogOnMetrics";
        public const string constCitrixSessionConnections = "monitorodata/Sessions?$select=SessionKey&$filter=SessionKey eq {0}&$expand=Connection";
        public const string constCitrixSessionLogInSummaries = "monitorodata/Sessions?$filter=UserId in ({0})&$select=Id,StartDate&$expand=User($select=UserName),LogOnSummaries($select=LogOnDuration,AuthenticationDuration,BrokingDuration,ProfileLoadDuration,GpoProcessingDuration,InteractiveSessionDuration)";
        /// <summary>
        /// Unlike the template above, this one queries LogOnSummaries directly and filters on a
        /// single UserId with "eq" rather than a list.
        /// </summary>
        public const string constCitrixSessionLogInSummaries2 = "monitorodata/LogOnSummaries?$expand=Session($expand=User)&$filter=UserId eq {0}";
        public const string constCitrixUserConnections = "monitorodata/Sessions?$filter=UserId in ({0})&$expand=Connection";
        public const string constCitrixSessionUser = "monitorodata/Sessions?$select=SessionKey&$filter=SessionKey eq {0}&$expand=User";

        //REST API 
        public const string constCitrixSessionLogoff = "cvad/manage/Sessions/{0}/$logoff";
        /// <summary>
        /// The cvad/manage templates put the session ID into the URL path and name the action after
        /// "$", whereas the monitorodata templates select sessions through a $filter.
        /// </summary>
        public const string constCitrixSessionHide = "cvad/manage/Sessions/{0}/$hide"; 
        public const string constCitrixSessionSendMessage = "cvad/manage/Sessions/{0}/$sendMessage";

        /// <summary>
        /// Table names are fixed strings, and each detail metric gets its own table name.
        /// </summary>
        public const string constTableNameSession = "citrix-session";
        public const string constTableNameSessionMachine = "citrix-session-machine";
        public const string constTableNameSessionConnection = "citrix-session-connection";
        public const string constTableNameSessionCurrentConnection = "citrix-session-currentConnection";
        public const string constTableNameSessionMetrics = "citrix-session-metrics";
        public const string constTableNameSessionStateMetrics = "citrix-connectionState-metrics";
        public const string constTableNameSessionUser = "citrix-session-user";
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

        /// <summary>
        /// objectSid is read as an LDAP SID and has no DbName, while userPrincipalName is read as a
        /// string and mapped to the "upn_external" column.
        /// </summary>
        public readonly List<cLdapPropertyInfo> UserMainProperties = new List<cLdapPropertyInfo>()
        {
            new cLdapPropertyInfo() { Name = "objectSid", LdapType = enumLdapPropertyType.ldapSid, DbName = null },
            new cLdapPropertyInfo() { Name = "userPrincipalName", LdapType = enumLdapPropertyType.ldapString, DbName = "upn_external" },
        };

        /// <summary>
        /// The page size substituted into constCitrixUserList's $top.
        /// </summary>
        public const int constCitrixUserPaging = 100;
        private readonly cDataHistoryCollector _collector = null;

        /// <summary>
        /// Keyed by TenantID and filled only with connections whose logon succeeded. Later lookups
        /// for the same tenant reuse the cached connection instead of logging on again.
        /// </summary>
        private Dictionary<string, cCitrixCommunication> tenantCitrixCache = new Dictionary<string, cCitrixCommunication>();

        /// <summary>
        /// Registers the module with the base class under the Citrix origin, the connector name and
        /// the license ID, and keeps the collector for later access.
        /// </summary>
        public cDataHistoryCollectorCitrix(cDataHistoryCollector Collector) : base(Collector, enumDataHistoryOrigin.Citrix, constConnectorName, constLicenseId)
        {
            _collector = Collector;
        }

        /// <summary>
        /// Returns a logged-on connection for the given tenant ID, or null if the ID is null, no
        /// tenants are configured, no tenant matches, the logon fails or an exception occurs.
        /// </summary>
        public async Task<cCitrixCommunication> GetCitrixCommunicationForTenantAsync(string tenant, bool force = false)
        {
            MethodBase CM = null;
            // Method entry and exit tracing is skipped unless debug logging is enabled. CM stays
            // null in that case, and the finally block relies on that.
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }

            try
            {
                if (tenant == null) return null;

                MelneNo.cDataHistoryConfigCitrix.cDataHistoryCitrixTenant _CitrixTenant = null;

                // CitrixTenants may be absent, in which case the null-conditional access yields
                // null and no lookup is attempted.
                var tenants = Collector.InfrastructureConfig.CitrixTenants?.Values;
                if(tenants == null)
                {
                    return null;
                }
                // A linear scan that takes the first tenant whose TenantID equals the argument
                // exactly, using ordinal string comparison.
                foreach (MelneNo.cDataHistoryConfigCitrix.cDataHistoryCitrixTenant Tenant in tenants)
                {
                    if (Tenant.TenantID == tenant)
                    {
                        _CitrixTenant = Tenant;
                        break;
                    }
                }

                if (_CitrixTenant != null)
                {
                    // The cache is checked before the force flag is used, so a cached connection
                    // is returned even when force is true. The flag is only passed on to the logon
                    // call.
                    if (_CitrixTenant != null && tenantCitrixCache.TryGetValue(_CitrixTenant.TenantID, out cCitrixCommunication cachedGraph)) return cachedGraph;

                    var logon = await LogonCitrixTenantAsync(_CitrixTenant, force);
                    // A failed logon is not cached, so the next call for the same tenant tries to
                    // log on again.
                    if (logon != null) tenantCitrixCache[_CitrixTenant.TenantID] = logon;
                    return logon;
                }
            }
            catch (Exception E)
            {
                // Exceptions are logged and swallowed, and control falls through to the final
                // return of null.
                cLogManager.LogException(E, LogLevels.Error);
            }
            finally
            {
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }
            return null;
        }

        /// <summary>
        /// Builds a new connection object on each call and returns it only if the OAuth logon
        /// succeeds. It does not use or update the cache.
        /// </summary>
        public async Task<cCitrixCommunication> LogonCitrixTenantAsync(MelneNo.cDataHistoryConfigCitrix.cDataHistoryCitrixTenant Tenant, bool force = false)
        {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }

            try
            {
                cCitrixCommunication CitrixConn = new cCitrixCommunication();

                if (Tenant == null)
                {
                    return null;
                }

                // The tenant ID, client ID, client secret and instance ID come from the tenant
                // configuration. The secret is the password of the credential's network
                // credential, and it is null if Credential is null.
                LORDALIX.HTTP.cOAuthLogonInfo LI = new LORDALIX.HTTP.cOAuthLogonInfo()
                {
                    Tenant = Tenant?.TenantID.ToString(),
                    ClientID = Tenant.Credential?.User,
                    ClientSecret = Tenant.Credential?.NwCredential.Password,
                    InstanceId = Tenant?.InstanceID.ToString(),
                };
                // A false result from LogonAsync does not return here and falls through to the
                // final null.
                bool RetVal = await CitrixConn.LogonAsync(LI);
                if (RetVal) return CitrixConn;
            }
            catch (Exception E)
            {
                cLogManager.LogException(E, LogLevels.Error);
            }
            finally
            {
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }
            return null;
        }
        
        /// <summary>
        /// Queries the user list for every configured tenant in turn and reports the results as UI
        /// messages instead of storing them.
        /// </summary>
        public async Task<cCitrixCommunication> GetCitrixUsersAsync()
        {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }

            try
            {
                // The URL is built once before the loop, because it is the same for every tenant.
                string strUrl = string.Format(constCitrixUserList, constCitrixUserPaging);

                var tenants = Collector.InfrastructureConfig.CitrixTenants?.Values;
                if (tenants == null)
                {
                    // With no tenant configuration, a warning is shown and nothing is queried.
                    Collector.DoProcessUiMessage(2, " Could not logon to tenant - Tenant is null", LogLevels.Warning);
                    return null;
                }

                foreach (MelneNo.cDataHistoryConfigCitrix.cDataHistoryCitrixTenant Tenant in tenants)
                {
                    // force is passed as true, but because of the cache check a tenant that
                    // already has a cached connection reuses it.
                    cCitrixCommunication CitrixConn = await GetCitrixCommunicationForTenantAsync(Tenant.TenantID, true);

                    if (CitrixConn == null)
                    {
                        // A logon failure is reported and the loop goes on to the next tenant.
                        Collector.DoProcessUiMessage(2, "error: could not logon to tenat " + Tenant.Domain, LogLevels.Error);
                    }
                    else
                    {
                        // A GET request with the paged user URL, sent on the tenant's own
                        // connection.
                        cCitrixCommunication.cCitrixResultBase Result = await CitrixConn.RequestAsync(strUrl, LORDALIX.HTTP.eHttpMethod.get);
                        if (Result != null)
                        {
                            // Only a JObject result is reported. The message contains the whole
                            // JSON object text and its count of top-level properties. Any other
                            // result type, or a null result, produces no message.
                            JObject _props = Result.Result as JObject;
                            if (_props != null)
                            {
                                Collector.DoProcessUiMessage(3, string.Format("  properties of selected '{0}' with {1} properties could be read.", _props, _props.Count), LogLevels.Info);
                            }
                        }
                    }
                }
            }
            catch (Exception E)
            {
                // An exception stops the loop for all remaining tenants, because it is caught
                // outside the foreach.
                cLogManager.LogException(E, LogLevels.Error);
            }
            finally
            {
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }

            return null;
        }
    }
}
