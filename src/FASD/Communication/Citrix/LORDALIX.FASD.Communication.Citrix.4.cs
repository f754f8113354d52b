/*
 * Sends requests to the Citrix Cloud REST API and wraps the JSON replies. Each public method puts
 * its request path into the api.cloud.com base URL and sends it through the inherited
 * privRequestAsync. RequestAsync wraps one reply in a cCitrixResultBase. RequestListAsync gathers
 * the "value" array of an OData reply into a cCitrixResultList and can follow "@odata.nextLink"
 * pages through RequestNextAsync. The list keeps the next-page URL and the retryForbidden flag, so
 * later page requests reuse both. GetRequestHeaders supplies the token, tenant and instance
 * headers used for these requests.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Win32;
using System.Security;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using Microsoft.SqlServer.Server;
using System.Net;
using System.Threading.Tasks;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Reflection;
using System.DirectoryServices;

using LORDALIX.Logging;
using LORDALIX.FASD.CustomerRestAPI;
using LORDALIX.FASD.Ezscreen;
using LORDALIX.HTTP;


namespace LORDALIX.FASD.Communication.Citrix
{
    public class cCitrixCommunication : LORDALIX.HTTP.cHttpApiBase
    {

        public const int constMaxPageSize = 1000;
        public const string constCitrixBaseUrl = "https://api.cloud.com/{Request}";
        /// <summary>
        /// The caller must replace {top} and {skip} for paging. The filter drops users whose Domain
        /// is an empty string, and only four columns are selected.
        /// </summary>
        public const string constCitrixUserList = "monitorodata/Users?$top={top}&$skip={skip}&$select=Id,Sid,Upn,Domain&$filter=Domain ne ''";
        /// <summary>
        /// The caller must replace {UserId} and {MinStartDate}. This matches sessions that are
        /// still open (EndDate null) or that started on or after the minimum date, and it expands
        /// each session's machine to three fields.
        /// </summary>
        public const string constCitrixUserSessions = "monitorodata/Sessions?$filter=UserId eq {UserId} and (EndDate eq null or StartDate ge {MinStartDate})&$expand=Machine($select=Id,DnsName,Name)&$select=SessionKey,StartDate,EndDate,ConnectionState";

        /// <summary>
        /// The token endpoint URL keeps a {Tenant} placeholder in its text.
        /// </summary>
        public cCitrixCommunication() : base("Citrix ID tenant", "https://api.cloud.com/cctrustoauth2/{Tenant}/tokens/clients", "Citrix Comunication")
        {
            // Forbidden replies are added to the base class's auto-retry list, with two retries
            // and a delay value of 100.
            KnownAutoRetryErrors.Add(System.Net.HttpStatusCode.Forbidden);
            autoRetryCount = 2;
            autoRetryDelay = 100;
        }


        /// <summary>
        /// Citrix uses its own "CwsAuth Bearer=" scheme with the current AccessToken, not a plain
        /// "Bearer" header. The customer and instance IDs come from the logon info.
        /// </summary>
        private protected override List<KeyValuePair<string, string>> GetRequestHeaders(cOAuthLogonInfo privLogonInfo)
        {
            return new List<KeyValuePair<string, string>>()
            {
                new KeyValuePair<string, string>("Authorization", "CwsAuth Bearer=" + AccessToken),
                new KeyValuePair<string, string>("Citrix-CustomerId", privLogonInfo.Tenant),
                new KeyValuePair<string, string>("Citrix-InstanceId", privLogonInfo.InstanceId)
            };
        }

        /// <summary>
        /// Request a Citrix object
        /// </summary>
        /// <param name="Request">e.g. Users?$filter=Name eq 'John'; If null or emtpy (Request.Length = 0) result = UsersController?$top=0.. Next result = Next(result)</param>
        /// <param name="httpMethod"></param>
        /// <param name="JsonData"></param>
        /// <returns>  
        /// Null on failed request/Result has Results of type cCitrixResultBase. by Fetched
        /// cCitrixResultList[0].ID
        /// cCitrixResultList[0].Result.ID
        /// cCitrixResultList[0].ODataId (who knows why)
        /// Citrix-JWT-Claim to access claims
        /// On Error return Null!
        /// </returns>
        public async Task<cCitrixResultBase> RequestAsync(string Request, eHttpMethod httpMethod = eHttpMethod.get, object JsonData = null, bool retryForbidden = false, string nameProperty = null, bool noAutoRelogon = false)
        {
            bool isValid;
            System.Reflection.MethodBase CM = null;
            // CM stays null unless debug logging is on, so the finally block logs the method end
            // only when the begin was logged.
            if (cLogManager.DefaultLogger.IsDebug) { CM = System.Reflection.MethodBase.GetCurrentMethod(); cLogManager.LogMethodBegin(CM); }
            try
            {
                string strUrl = constCitrixBaseUrl;
                strUrl = strUrl.Replace("{Request}", Request);

                dynamic data = await privRequestAsync(strUrl, httpMethod, JsonData, retryForbidden, noAutoRelogon);
                if (data == null) return null;
                // A bool reply means there is no JSON body. True yields a wrapper whose properties
                // are all null: a null literal binds to the copy constructor, which returns at
                // once. False yields null.
                if (data is bool)
                {
                    isValid = (bool)data;
                    if (isValid) return new cCitrixResultBase(null);
                    return null;
                }

                // nameProperty picks which JSON field fills DisplayName. When it is null the
                // constructor uses "displayName".
                cCitrixResultBase RetVal = new cCitrixResultBase(data, nameProperty);

                return RetVal;
            }
            catch (Exception E) { cLogManager.LogException(E, LORDALIX.Logging.LogLevels.Error); }
            finally { if (CM != null) { cLogManager.LogMethodEnd(CM); } }
            // Reached after a logged exception, so the caller gets null both for a failed request
            // and for an error.
            return null;
        }

        /// <summary>
        /// dynamic list
        /// </summary>
        public class cCitrixResultList : List<cCitrixResultBase>
        {
            /// <summary>
            /// Holds the absolute nextLink of the most recently added page. It is not a path
            /// relative to the base URL.
            /// </summary>
            public string NextResultUrl { get; private set; } = null;

            public bool retryForbidden { get; private set; } = false;

            public cCitrixResultList(bool retryForbidden)
            {
                this.retryForbidden = retryForbidden;
            }

            /// <summary>
            /// True while the last page added announced another page.
            /// </summary>
            public bool hasRemaining { get { return !string.IsNullOrEmpty(NextResultUrl); } }

            public void AddResult(dynamic Result)
            {
                try
                {
                    // This is cleared first, so a page without a nextLink ends the paging even if
                    // earlier pages had one.
                    NextResultUrl = null;
                    JToken aJ;
                    // Result must be a JObject for TryGetValue and the indexer to work. Any other
                    // type ends up in the outer catch.
                    if (Result.TryGetValue("@odata.nextLink", out aJ))
                    {
                        JValue aV = (JValue)aJ;
                        NextResultUrl = (string)Result["@odata.nextLink"];
                    }
                    JToken aJV;
                    if (Result.TryGetValue("value", out aJV))
                    {
                        // Each element is wrapped on its own. An element that fails is logged and
                        // skipped, and the rest are still added.
                        foreach (var Result2 in Result.value)
                        {
                            try
                            {
                                cCitrixResultBase d = new cCitrixResultBase(Result2);
                                Add(d);
                            }
                            catch (Exception E) { cLogManager.DefaultLogger.LogException(E, LORDALIX.Logging.LogLevels.Error); }
                        }
                    }
                    else return;

                }
                catch (Exception E) { cLogManager.DefaultLogger.LogException(E, LORDALIX.Logging.LogLevels.Error); }
            }
        }
        /// <summary>
        /// Request a Citrix object
        /// </summary>
        /// <param name="Request">e.g. Users?$filter=Name eq 'John'; If null or emtpy (Request.Length = 0) result = UsersController?$top=0.. Next result = Next(result)</param>
        /// <param name="httpMethod"></param>
        /// <param name="JsonData"></param>
        /// <returns>  
        /// Null on failed request/Result has Results of type cCitrixResultBase. by Fetched
        /// cCitrixResultList[0].ID
        /// cCitrixResultList[0].Result.ID
        /// cCitrixResultList[0].ODataId (who knows why)
        /// Citrix-JWT-Claim to access claims
        /// On Error return Null!
        /// </returns>
        public async Task<cCitrixResultList> RequestListAsync(string Request, bool loadPaged = false, bool retryForbidden = false)
        {
            try
            {
                string strUrl = constCitrixBaseUrl;
                strUrl = strUrl.Replace("{Request}", Request);
                // The retryForbidden flag is kept in the list so that every later page request
                // uses the same setting.
                dynamic res = await privRequestAsync(strUrl, eHttpMethod.get, null, retryForbidden);
                if (res != null)
                {
                    cCitrixResultList RetVal = new cCitrixResultList(retryForbidden);
                    RetVal.AddResult(res);
                    // With loadPaged true, only the first page is returned and the caller pulls
                    // further pages with RequestNextAsync. Otherwise all pages load here. For
                    // example, with three pages the first is added here, then two RequestNextAsync
                    // calls run, and the loop stops when the third page has no nextLink or a
                    // request fails.
                    if (RetVal.hasRemaining == false || loadPaged) return RetVal;
                    while (await RequestNextAsync(RetVal) && RetVal.hasRemaining) ;
                    return RetVal;
                }
            }
            catch (Exception E) { LORDALIX.Logging.cLogManager.DefaultLogger.LogException(E, LORDALIX.Logging.LogLevels.Error); }
            // Null when the first request returns nothing or throws. Pages that fail later still
            // leave a partial list returned.
            return null;
        }



        /// <summary>
        /// Uses NextResultUrl as it stands, without the base URL. It returns false on a null reply
        /// or an exception, and items already in the list stay.
        /// </summary>
        public async Task<bool> RequestNextAsync(cCitrixResultList List)
        {
            try
            {
                dynamic res = await privRequestAsync(List.NextResultUrl, eHttpMethod.get, null, List.retryForbidden);
                if (res != null)
                {
                    List.AddResult(res);
                    return true;
                }
            }
            catch (Exception E) { LORDALIX.Logging.cLogManager.DefaultLogger.LogException(E, LORDALIX.Logging.LogLevels.Error); }
            return false;
        }


        /// <summary>
        /// returns a Dynamic printable object;
        /// </summary>
        public class cCitrixResultBase // Dynamic Class with methods!
        {
            /// <summary>
            /// ResultID
            /// </summary>
            public string ID { get; private set; } = null;

            public string ODataId { get; private set; } = null;
            public string DisplayName { get; private set; } = null;
            public string Context { get; private set; } = null;

            /// <summary>
            /// Keeps the raw dynamic JSON so callers can read fields that are not mapped to
            /// properties.
            /// </summary>
            public dynamic Result { get; private set; } = null;

            public cCitrixResultBase(dynamic Result, string namePropery = null)
            {
                this.Result = Result;
                // A missing or unreadable "Id" leaves ID null instead of failing construction.
                try { ID = Result.Id; } catch { }
                try
                {
                    // If the name key exists but holds an object or array, DisplayName stays null
                    // and "name" is not tried. The fallback runs only when the key is absent.
                    if (namePropery == null) namePropery = "displayName";
                    JToken aJ;
                    if (Result.TryGetValue(namePropery, out aJ))
                    {
                        string sType = aJ.GetType().ToString();
                        JValue aJV = aJ as JValue;
                        if (aJV != null) DisplayName = aJV.Value?.ToString();
                    }
                    else
                    {
                        if (Result.TryGetValue("name", out aJ))
                        {
                            DisplayName = Result.name;
                        }
                    }
                }
                catch { }
                try
                {
                    // Reads the OData context URL. Any failure, for example a non-JObject Result,
                    // is ignored.
                    Context = Result["@odata.context"];
                }
                catch { }
                ODataId = GetStringFromDynamic(Result, "@odata.id");
                if (string.IsNullOrEmpty(ODataId)) ODataId = "https://api.cloud.com/" + ID;
            }
            /// <summary>
            /// Copies the fields and shares the same Result reference. A null argument leaves every
            /// property null.
            /// </summary>
            public cCitrixResultBase(cCitrixResultBase Result)
            {
                if (Result == null) return;
                this.Result = Result.Result;
                this.ID = Result.ID;
                ODataId = Result.ODataId;
                DisplayName = Result.DisplayName;
                Context = Result.Context;

            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
            public static string GetStringFromDynamic(dynamic O, string ProperyName)
            {
                string RetVal;
                // Returns null when the property is missing, is not convertible to a string, or O
                // cannot be indexed.
                try { RetVal = (string)O[ProperyName]; } catch { RetVal = null; }
                return RetVal;
            }
        }
    }
}
