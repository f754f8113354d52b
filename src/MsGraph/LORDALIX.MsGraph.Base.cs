/*
 * Builds Microsoft Graph REST calls on top of an HTTP API base class that handles the OAuth token
 * logon. A URL template gets a version segment and a request path, and the environment can point
 * both hosts at another server. Logon first runs the base logon, then reads the application record
 * for the client ID into Me. RequestAsync wraps a single response in a result object, while
 * RequestListAsync gathers paged list responses by repeated calls to RequestNextAsync. Exceptions
 * are logged and become a null or false result rather than being thrown to the caller.
 */
using LORDALIX.HTTP;
using LORDALIX.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;

/// <summary>
/// https://docs.microsoft.com/en-us/graph/api/overview?view=graph-rest-1.0
/// </summary>
namespace LORDALIX.MsGraph
{
    public class cMsGraphBase : cHttpApiBase
    {
        /// <summary>
        /// Placeholders are filled in order by the request methods, for example RequestAsync("me")
        /// yields graph.microsoft.com/v1.0/me, or beta in place of v1.0 when UseBeta is set.
        /// </summary>
        public const string constMsGraphUrl = "https://graph.microsoft.com/{Version}/{Request}";

        /// <summary>
        /// RequestApplicationAsync puts the AppID into this OData filter as it is given.
        /// </summary>
        public const string constMsGraphApplicationGet = "applications?$filter=appId eq '{AppID}'";
        public const string constMsGraphProfileGet = "me";
        #region Properties
        /// <summary>
        /// Application information
        /// </summary>
        public cMsGraphResultApplication Me { get; private set; } = null;
        #endregion

        #region Constructor
        /// <summary>
        /// The token endpoint goes through GetUrl only once, here, while {Tenant} is left
        /// unreplaced in this class.
        /// </summary>
        public cMsGraphBase() : base("Entra ID tenant", GetUrl("https://login.microsoftonline.com/{Tenant}/oauth2/v2.0/token"), "MS Graph")
        {
            // Forbidden responses join the base class's automatic retry list, with two retries and
            // a delay value of 100 between them.
            KnownAutoRetryErrors.Add(HttpStatusCode.Forbidden);
            autoRetryCount = 2;
            autoRetryDelay = 100;
        }
        #endregion

        /// <summary>
        /// The environment variable LORDALIX_MSGRAPH_URL (e.g. http://127.0.0.1:8080) points the logon and Graph hosts at another server.
        /// </summary>
        private static string GetUrl(string Url)
        {
            string BaseUrl = Environment.GetEnvironmentVariable("LORDALIX_MSGRAPH_URL");
            // An unset or empty variable leaves the URL unchanged.
            if (string.IsNullOrEmpty(BaseUrl)) return Url;
            // Both host prefixes map to the same server, so one replacement server must answer
            // both token and Graph requests.
            return Url.Replace("https://login.microsoftonline.com", BaseUrl).Replace("https://graph.microsoft.com", BaseUrl);
        }

        override private protected List<KeyValuePair<string, string>> GetLogonParams(cOAuthLogonInfo LogonInfo)
        {
            List<KeyValuePair<string, string>> RetVal = base.GetLogonParams(LogonInfo);
            // The redirect URI always uses the real login host, even when GetUrl has redirected
            // the token endpoint.
            RetVal.Add(new KeyValuePair<string, string>("redirect_uri", "https://login.microsoftonline.com/" + LogonInfo.Tenant + "/oauth2/nativeclient"));
            return RetVal;
        }

        override private protected async Task<bool> privLogonAsync(cOAuthLogonInfo LogonInfo)
        {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug) { CM = MethodInfo.GetCurrentMethod(); cLogManager.LogMethodBegin(CM); }
            try
            {
                // A false from the base logon returns at once without resetting IsOnline here.
                if (!await base.privLogonAsync(LogonInfo))
                    return false;

                // Me can end up null if this request fails, yet logon still reports success.
                Me = await RequestApplicationAsync(LogonInfo.ClientID, true);

                return true;
            }
            catch (Exception E)
            {   cLogManager.LogException(E); }
            finally { if (CM != null) cLogManager.LogMethodEnd(CM); }
            // Reached only after an exception in the try block.
            IsOnline = false;
            return false;
        }

        /// <summary>
        /// https://developer.microsoft.com/en-us/graph/graph-explorer#?request=me&method=GET&version=v1.0
        /// </summary>
        public async Task<cMsGraphResultBase> RequestAsync(string Request, bool UseBeta = false, eHttpMethod httpMethod= eHttpMethod.get, object JsonData=null, bool retryForbidden = false, string nameProperty=null, bool noAutoRelogon = false, bool ConsistencyLevelEventual = false)
        {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug) { CM = MethodInfo.GetCurrentMethod(); cLogManager.LogMethodBegin(CM); }
            try
            {
                string strVersion = "v1.0";
                if (UseBeta)
                    strVersion = "beta";
                // GetUrl runs on every request, so a change to the environment variable affects
                // later calls.
                string strUrl = GetUrl(constMsGraphUrl).Replace("{Version}", strVersion);
                strUrl = strUrl.Replace("{Request}", Request);
                List<KeyValuePair<string, string>> customHeaders = null;

                // Graph expects this header for advanced queries such as $count and $search.
                if (ConsistencyLevelEventual)
                    customHeaders = new List<KeyValuePair<string, string>>() { new KeyValuePair<string, string>("ConsistencyLevel", "eventual") };

                // The dynamic result is null, a bool, or parsed JSON, and each case is handled
                // below.
                dynamic data = await privRequestAsync(strUrl, httpMethod, JsonData, retryForbidden, noAutoRelogon, customHeaders, default);
                if (data == null) return null;
                // True gives an empty result with null data, and false gives null, so callers can
                // tell success from failure when the response has no body.
                if (data is bool)
                {
                    var isValid = (bool)data;
                    if (isValid)
                        return new cMsGraphResultBase(null);
                    else
                        return null;
                }
                cMsGraphResultBase RetVal = new cMsGraphResultBase(data, nameProperty);
                return RetVal;
            }
            catch (Exception E)
            { cLogManager.LogException(E); }
            finally { if (CM != null) cLogManager.LogMethodEnd(CM); }
            return null;
        }

        /// <summary>
        /// https://developer.microsoft.com/en-us/graph/graph-explorer#?request=me&method=GET&version=v1.0
        /// </summary>
        public async Task<cMsGraphResultList> RequestListAsync(string Request, bool UseBeta = false, bool loadPaged = false, bool retryForbidden = false, bool ConsistencyLevelEventual = false)
        {
            try
            {
                string strVersion = "v1.0";
                if (UseBeta)
                    strVersion = "beta";
                string strUrl = GetUrl(constMsGraphUrl).Replace("{Version}", strVersion);
                strUrl = strUrl.Replace("{Request}", Request);

                List<KeyValuePair<string, string>> customHeaders = null;

                if (ConsistencyLevelEventual)
                    customHeaders = new List<KeyValuePair<string, string>>() { new KeyValuePair<string, string>("ConsistencyLevel", "eventual") };

                dynamic res = await privRequestAsync(strUrl, eHttpMethod.get, null, retryForbidden, false, customHeaders, default);
                if (res != null)
                {
                    cMsGraphResultList RetVal = new cMsGraphResultList(retryForbidden);
                    RetVal.AddResult(res);

                    // When loadPaged is true the caller fetches further pages itself with
                    // RequestNextAsync, and otherwise every page is loaded here.
                    if (!loadPaged && RetVal.hasRemaining)
                    {
                        while (RetVal.hasRemaining)
                        {
                            // A failed page stops the loop, and the partly filled list is still
                            // returned.
                            if (!await RequestNextAsync(RetVal))
                                break;
                        }
                    }
                    return RetVal;
                }
            }
            catch (Exception E)
            { cLogManager.DefaultLogger.LogException(E); }
            // Null means either the first request returned nothing or an exception was logged.
            return null;
        }
        
        public async Task<bool> RequestNextAsync(cMsGraphResultList List)
        {
            try
            {
                // NextResultUrl is taken from the last page handed to AddResult, and the list's
                // own retryForbidden flag is reused for each page.
                dynamic res = await privRequestAsync(List.NextResultUrl, eHttpMethod.get, null, List.retryForbidden, false, null, default);
                if (res != null)
                {
                    List.AddResult(res);
                    return true;
                }
            }
            catch (Exception E)
            { cLogManager.DefaultLogger.LogException(E); }
            return false;
        }

        /// <summary>
        /// https://developer.microsoft.com/en-us/graph/graph-explorer#?request=me&method=GET&version=v1.0
        /// </summary>
        public async Task<cMsGraphResultUser> RequestProfileAsync()
        {
            // Clears earlier error state before the request.
            ResetError();
            try
            {
                cMsGraphResultBase Result = await RequestAsync(constMsGraphProfileGet);
                if (Result != null)
                    return new cMsGraphResultUser(Result);
            }
            catch (Exception E)
            { cLogManager.LogException(E); }
            return null;
        }

        public async Task<cMsGraphResultApplication> RequestApplicationAsync(string AppID, bool noAutoRelogon = false)
        {
            ResetError();
            try
            {
                string strRequest = constMsGraphApplicationGet.Replace("{AppID}", AppID);
                // The request is sent with retryForbidden set to true.
                cMsGraphResultBase Result = await RequestAsync(strRequest, false, eHttpMethod.get, null, true, null, noAutoRelogon);
                if (Result != null)
                {
                    // Graph returns filter matches in a value array, and only the first match is
                    // used.
                    var lst = Result.Result.value;
                    if (lst.Count >= 1)
                    {
                        dynamic app = lst[0];
                        var appResult = new cMsGraphResultBase(app);
                        return new cMsGraphResultApplication(appResult);
                    }
                    // With no match, the whole response is wrapped instead. If value is missing,
                    // the Count access throws, and the method logs the exception and returns null.
                    return new cMsGraphResultApplication(Result);
                }
            }
            catch (Exception E)
            { cLogManager.LogException(E); }
            return null;
        }
    }
}
