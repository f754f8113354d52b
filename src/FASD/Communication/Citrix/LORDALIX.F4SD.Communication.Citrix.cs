/*
 * Scans a customer tenant's sites and marks at most one of them as primary. It also wraps dynamic
 * JSON API results and sets up the authenticated HTTP client for the cloud API.
 * ScanCustomerInfosAsync loads the customer and its sites through CVAD, then calls
 * CheckSiteConsitencyAsync for each site in turn. That call briefly points CVAD.CitrixInfo.SiteId
 * at the site and scores how well Monitor's machine names match CVAD's. The scores set each site's
 * IsValid and decide whether one site becomes PrimarySite. Because the site id is swapped on a
 * shared object, the checks are awaited one after another and the earlier id is restored after
 * each.
 */
namespace LORDALIX.FASD.Communication.Citrix
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Http.Headers;
    using System.Net.Http;
    using System.Threading.Tasks;
    using LORDALIX.Logging;
    using Newtonsoft.Json;
    using LORDALIX.HTTP;
    using System.Dynamic;
    using Newtonsoft.Json.Linq;
    using System.Net;
    using System.Threading;
    using System.Diagnostics;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Reflection.Emit;
    using System.Net.WebSockets;


    /// <summary>
    /// Result of a site scan. Sites is keyed by site Guid, so a repeated id makes Add throw, and
    /// the scan then returns null. PrimarySite stays null unless exactly one site qualifies.
    /// </summary>
    public class cCitrixCustomerInfo
    {
        public string Id { get; set; }
        public string Name { get; set; } = string.Empty;

        public Dictionary<Guid, cCitrixSiteInfo> Sites { get; private set; } = new Dictionary<Guid, cCitrixSiteInfo>();

        public cCitrixSiteInfo PrimarySite { get; set; }

        public cCitrixCustomerInfo()
        {


        }


    }

    public class cCitrixSiteInfo
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = string.Empty;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool? privValid = null;
        /// <summary>
        /// Tri-state set by the scan: null when Monitor reported no machines (score 0), true for
        /// scores 1 and 2, and false for scores -1 and -2.
        /// </summary>
        public bool? IsValid { get { return privValid; } set { privValid = value; } }
        public bool IsPrimarySite { get; set; } = false;

        public cCitrixSiteInfo()
        {


        }

    }

    public class cCitrixApiResultBase
    {
        public string ID { get; private set; } = null;
        public string ODataId { get; private set; } = null;

        public string DisplayName { get; private set; } = null;
        public string Context { get; private set; } = null;

        public dynamic Result { get; private set; } = null;

        /// <summary>
        /// An empty result: the request succeeded without returning content.
        /// </summary>
        public cCitrixApiResultBase() { }

        /// <summary>
        /// Each field is read in its own try block, so a missing or differently shaped property
        /// leaves only that field null. Result is expected to behave like a JObject, since
        /// TryGetValue and the string indexer are called on it.
        /// </summary>
        public cCitrixApiResultBase(dynamic Result, string namePropery = null)
        {
            this.Result = Result;
            try { ID = Result.Id; } catch { }
            JToken NameToken;
            try
            {
                namePropery ??= "displayName";
                // The name is taken only when the token under namePropery is a JValue. An object
                // or array under that key leaves DisplayName null and does not fall back to
                // "name", because the fallback runs only when the key is absent.
                if (Result.TryGetValue(namePropery, out NameToken))
                {
                    var tt = NameToken.GetType().ToString();
                    if (NameToken is JValue VT)
                        DisplayName = VT.Value?.ToString();
                }
                else if (Result.TryGetValue("name", out JToken JTN))
                {
                    DisplayName = Result.name;
                }
            }
            catch { }

            try
            {
                Context = Result["@odata.context"];


            }
            catch { }


            ODataId = GetStringFromDynamic(Result, "@odata.id");

            if (string.IsNullOrEmpty(ODataId))
                ODataId = "https://api.cloud.com/" + ID;

        }

        /// <summary>
        /// Copy constructor. A null source leaves every field at its null default.
        /// </summary>
        public cCitrixApiResultBase(cCitrixApiResultBase Result)
        {
            if (Result == null)
                return;
            this.Result = Result.Result;
            this.ID = Result.ID;
            this.ODataId = Result.ODataId;
            this.DisplayName = Result.DisplayName;
            this.Context = Result.Context;
        }


        /// <summary>
        /// Any exception from the indexer or the string cast yields null, so callers only need to
        /// test for null or empty.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static string GetStringFromDynamic(dynamic O, string ProperyName)
        {
            try 
            {
                return (string)(O[ProperyName]);
            }
            catch
            { }

            return null;
        }
    }


    public class cCitrixCommunicationCloudBase : cHttpApiBase, iCitrixCvadInfo
    {
        //https://developer-docs.citrix.com/projects/devops-sdk/en/latest/_static/missions/


        public const int constMaxPageSize = 1000;
        /// <summary>
        /// Sent as the Citrix-InstanceId header on every request and exposed as SiteId. CustomerId
        /// instead comes from the logon tenant and is null until logon info exists.
        /// </summary>
        private string InstanceId = null;

        public string CustomerId { get { return privLogonInfo?.Tenant; } }
        public string SiteId { get { return InstanceId; } set { InstanceId = value; } }




        //https://developer-docs.citrix.com/en-us/citrix-cloud/citrix-cloud-api-overview/get-started-with-citrix-cloud-apis.html
        public cCitrixCommunicationCloudBase(string baseUrlCloud) : base("Citrix customer tenant", GetUrl(baseUrlCloud) + "/cctrustoauth2/{Tenant}/tokens/clients", "Citrix API", GetUrl(baseUrlCloud))
        {
            // Requests go out one at a time, and status 429 (too many requests) is retried up to
            // 50 times with a delay of 200 between tries.
            MaxConcurrentRequests = 1;
            KnownAutoRetryErrors.Add((HttpStatusCode)429);
            autoRetryCount = 50;
            autoRetryDelay = 200;
            autoRetryOnKnownErrors = true;

        }

        /// <summary>
        /// The environment variable LORDALIX_CITRIX_SCHEME (e.g. http) replaces the https scheme of the cloud URL, for a server on this machine.
        /// </summary>
        private static string GetUrl(string Url)
        {
            string Scheme = Environment.GetEnvironmentVariable("LORDALIX_CITRIX_SCHEME");
            return string.IsNullOrEmpty(Scheme) || !Url.StartsWith("https://") ? Url : Scheme + "://" + Url.Substring(8);
        }

        /// <summary>
        /// function must return a list of key value pairs containing the headers
        /// </summary>
        private protected override List<KeyValuePair<string, string>> GetRequestHeaders(cOAuthLogonInfo privLogonInfo)
        {
            // Headers are rebuilt for each request from the current AccessToken, tenant and
            // InstanceId, so changing SiteId affects every request made after the change.
            return new List<KeyValuePair<string, string>> {
                    new KeyValuePair<string, string>("Authorization", "CwsAuth Bearer=" + AccessToken),
                    new KeyValuePair<string, string>("Citrix-CustomerId", privLogonInfo.Tenant),
                    new KeyValuePair<string, string>("Citrix-InstanceId", this.InstanceId)
                };
        }
    }




    public class cCitrixCommunicationSystem
    {
        public cCitrixCommunicationMonitor Monitor { get; private set; }
        public cCitrixCommunicationCvad CVAD { get; private set; }
        public bool IsCloud { get; private set; }
        public string Name { get; private set; } = string.Empty;

        /// <summary>
        /// Monitor and CVAD both wrap the same cloud client instance.
        /// </summary>
        public cCitrixCommunicationSystem(cCitrixCommunicationCloudBase CitrixCloud, string Name)
        {
            IsCloud = true;
            this.Name = Name;

            Monitor = new cCitrixCommunicationMonitor(CitrixCloud);
            CVAD = new cCitrixCommunicationCvad(CitrixCloud);
        }

        public cCitrixCommunicationSystem(cCitrixCommunicationOnPremCvad Cvad, cCitrixCommunicationOnPremMonitor Monitor, string Name)
        {
            IsCloud = false;
            this.Name = Name;

            this.Monitor = new cCitrixCommunicationMonitor(Monitor);
            this.CVAD = new cCitrixCommunicationCvad(Cvad);
        }


        public const string constCitrixCloudMonitorUrl = "monitorodata/";
        public const string constCitrixOnPremMonitorUrl = "Citrix/Monitor/OData/v4/Data/";

        /// <summary>
        /// Returns null on cancellation or on any exception, which is logged. It returns an empty
        /// info with no sites when the customer lookup yields nothing.
        /// </summary>
        public async System.Threading.Tasks.Task<cCitrixCustomerInfo> ScanCustomerInfosAsync(CancellationToken token)
        {
            System.Reflection.MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = System.Reflection.MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            try
            {

                cCitrixCustomerInfo _retVal = new();

                var CustomerInfo = await CVAD.GetCustomerInfoAsync(token);

                if (token.IsCancellationRequested)
                    return null;

                if (CustomerInfo == null)
                    return _retVal;

                _retVal.Id = CustomerInfo.Id;
                _retVal.Name = CustomerInfo.Name;

                cCitrixSiteInfo PrimarySite = null;
                int maxConsitency = 0;

                int countC0 = 0;
                int countC1 = 0;
                int countC2 = 0;


                foreach (var site in CustomerInfo.Sites.Values)
                {

                    var _newSite = new LORDALIX.FASD.Communication.Citrix.cCitrixSiteInfo() { Name = site.Name, Id = site.Id, IsValid = false };

                    var _resultConsitency = await CheckSiteConsitencyAsync(site.Id.ToString("D"), token);

                    if (token.IsCancellationRequested)
                        return null;

                    // Scores -1 and -2 match no case, so IsValid keeps the false set above.
                    switch (_resultConsitency)
                    {
                        case 0:
                            _newSite.IsValid = null;
                            countC0++;
                            break;
                        case 1:
                            _newSite.IsValid = true;
                            countC1++;
                            break;
                        case 2:
                            _newSite.IsValid = true;
                            countC2++;
                            break;
                    }

                    // The comparison is strict, so the first site to reach a new highest score
                    // becomes the candidate. Because maxConsitency starts at 0, sites scoring 0 or
                    // below are never candidates. For example, scores 1, 2, 2 make the second site
                    // the candidate.
                    if (maxConsitency < _resultConsitency)
                        PrimarySite = _newSite;

                    maxConsitency = Math.Max(maxConsitency, _resultConsitency);

                    _retVal.Sites.Add(_newSite.Id, _newSite);
                }

                if (PrimarySite != null)
                {
                    // The candidate is marked primary only if its score is unique. That means
                    // exactly one site scored 2, or none scored 2 and exactly one scored 1. Scores
                    // 1, 2, 2 give countC2 = 2, so no primary. Scores 0, 1, -1 give countC1 = 1
                    // and countC2 = 0, so the second site is primary.
                    if (countC2 == 1)
                        PrimarySite.IsPrimarySite = true;
                    else if (countC1 == 1 && countC2 == 0)
                        PrimarySite.IsPrimarySite = true;
                }

                // A candidate that was not marked leaves PrimarySite null.
                if (PrimarySite?.IsPrimarySite ?? false)
                    _retVal.PrimarySite = PrimarySite;


                return _retVal;
            }
            catch (Exception E)
            {
                cLogManager.LogException(E, LogLevels.Error);
            }
            finally
            {
                if (CM != null)
                    cLogManager.LogMethodEnd(CM);
            }

            return null;
        }

        /// <summary>
        /// Scores how well Monitor's machine list matches CVAD's list for one site. It returns -2
        /// on cancellation or exception and 0 when Monitor lists no machines. It returns 2 when
        /// every Monitor machine is in the CVAD list, 1 when only some are, and -1 when none are.
        /// Machines known only to CVAD do not change the score. For example, Monitor {A,B} against
        /// CVAD {A} gives 1.
        /// </summary>
        public async Task<int> CheckSiteConsitencyAsync(string SiteId, CancellationToken token)
        {

            System.Reflection.MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = System.Reflection.MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }

            // The current site id is saved so it can be restored after this check.
            string _lastSiteId = CVAD.CitrixInfo.SiteId;
            try
            {
                // The temporary site id must be set before both machine queries run.
                CVAD.CitrixInfo.SiteId = SiteId;

                var _machinesCvad = await CVAD.GetMachineNamesAsync(token);

                if (token.IsCancellationRequested)
                    return -2;

                var _machinesMonitor = await Monitor.GetMachineNamesAsync(token);

                if (token.IsCancellationRequested)
                    return -2;

                if (_machinesMonitor == null || _machinesMonitor.Count == 0)
                    return 0;

                // If the CVAD list is null while Monitor lists machines, Contains throws, and the
                // method returns -2 through the catch.
                bool atLeastOne = false;
                bool all = true;

                foreach (var machineName in _machinesMonitor)
                {
                    if (_machinesCvad.Contains(machineName))
                        atLeastOne = true;
                    else
                        all = false;
                }
                if (atLeastOne && all)
                    return 2;

                if (atLeastOne)
                    return 1;

                return -1;
            }
            catch (Exception E)
            {
                cLogManager.LogException(E, LogLevels.Error);
            }
            finally
            {
                // Restoring in finally returns CVAD to its earlier site even after cancellation or
                // an exception.
                CVAD.CitrixInfo.SiteId = _lastSiteId;
                if (CM != null)
                    cLogManager.LogMethodEnd(CM);
            }


            return -2;
        }
    }

}
