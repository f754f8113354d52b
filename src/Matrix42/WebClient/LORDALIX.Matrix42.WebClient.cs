/*
 * Wraps an HttpClient for talking to one web server's m42Services REST API. A client is first
 * built with host, TLS choice, credentials and language; then Open, or a logon method that calls
 * Open, creates the HttpClient and probes the host with a plain TCP connect. Authentication lives
 * in shared instance state (Credentials, BearerToken, ApiKey and BearerLifeTime), which CreateHttp
 * reads each time it rebuilds the client, so a logon stores a new token first and reopens
 * afterwards. The static logon helpers build fresh clients, log on and return a user-info result
 * carrying the bearer token and its expiry. Most data methods build relative URLs from the private
 * path constants, send them through HttpEnh, report outcomes to the optional Report callback and
 * turn failures into null, -1, false or an eReason value.
 */
using LORDALIX.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace LORDALIX.Matrix42.WebClient
{
    /// <summary>
    /// A class to access the Matrix42 webserver (Self Service Suite or Workspace) aka "The Server"
    /// </summary>
    public class cM42WebClient : IDisposable
    {
        #region IDisposable Support
        /// <summary>
        /// Public dispose entry: it runs the managed cleanup and tells the GC that the finalizer no
        /// longer needs to run.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Standard dispose pattern. With disposing true it disposes and clears Http; by default an
        /// HttpClient also disposes the handler it was built with. From the finalizer (disposing
        /// false) only the flag is set, because managed objects may already be finalized then.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls do nothing once the flag is set, so Dispose may be called any number
            // of times.
            if (disposed) return;
            if (disposing)
            {
                if (Http != null)
                    Http.Dispose();
                // Clearing Http makes the Http == null guards in the request methods return their
                // failure value instead of touching a disposed client.
                Http = null;
            }
            disposed = true;
        }

        /// <summary>
        /// Finalizer for clients that were never disposed; it only marks the object disposed and
        /// releases nothing managed.
        /// </summary>
        ~cM42WebClient()
        {
            Dispose(false);
        }
        #endregion

        #region public members

        /// <summary>
        /// Shared by all instances. The constructor fills it from cLogManager.DefaultLogger only
        /// while it is still null, so a logger assigned before the first construction is kept.
        /// </summary>
        public static cLogger Logger;

        public static string DefaultUserLanguage;

        /// <summary>
        /// Most request methods send through this object, which the constructor creates with a
        /// reference to this client.
        /// </summary>
        public cM42Http HttpEnh;

        /// <summary>
        /// The server URL part
        /// </summary>
        public String Server { get; private set; }

        /// <summary>
        /// API Key for the server
        /// </summary>
        public String ApiKey { get; private set; } = null;

        /// <summary>
        /// Bearer token for the server
        /// </summary>
        public String BearerToken { get; private set; } = null;

        /// <summary>
        /// Sets a c# embedded bearer token
        /// </summary>
        /// <param name="Token"> A valid bearer token (from Matrix42) value</param>
        public void SetBearerToken(String Token)
        {
            // Only stores the token. The Authorization header is built in CreateHttp, so the token
            // takes effect on the next Open, and only while Credentials is null.
            BearerToken = Token;
        }

        /// <summary>
        /// Bearer token valid until date
        /// </summary>
        public DateTime BearerLifeTime { get; private set; } = DateTime.MaxValue;

        /// <summary>
        /// Should we hande http or https connections
        /// </summary>
        public Boolean UseSSL = true;

        /// <summary>
        /// Limits the connection lease time of the service point, so that DNS changes are picked up
        /// </summary>
        public bool DisableDNSCache = false;

        /// <summary>
        /// Credential, nnull means: use default
        /// </summary>
        public NetworkCredential Credentials = null;

        /// <summary>
        /// Report of server, e.g. escalation
        /// </summary>
        /// <param name="Url"></param>
        /// <param name="Status"></param>
        /// <param name="Reason"></param>
        /// <param name="Tag"></param>
        public delegate void ReportDelegate(string Url, int Status, string Reason, string Tag);

        /// <summary>
        /// Optional callback invoked after requests with the absolute URL, a status, a reason text
        /// and the caller's tag. Besides real HTTP codes, the methods pass 200 for success, 408 for
        /// a timeout and -1 for local errors or unparsable answers.
        /// </summary>
        public ReportDelegate Report = null;

        /// <summary>
        /// Used by the constructor whenever no credentials are passed, so while this is set the
        /// constructor cannot produce a client without credentials.
        /// </summary>
        public static NetworkCredential DefaultCredentials = null;

        /// <summary>
        /// Should we use TLS or unencrypted http
        /// </summary>
        public static Boolean UseSSLDefault = true;

        /// <summary>
        /// Prevent default behavior to raise exception on https errors
        /// </summary>
        public static Boolean IgnoreSSLFaults = false;

        /// <summary>
        /// Server timeout
        /// </summary>
        public static int DefaultTimeout = 120;
        #endregion

        #region public methods
        /// <summary>
        /// Create a new server object.
        /// </summary>
        /// <param name="Server">the server url part (host name)</param>
        /// <param name="userLanguage">the language to return the answers, null=>User language; es-ES: spanish, de-DE: german</param>
        /// <param name="UseSSL">null=>Use default, else use special value</param>
        /// <param name="Credentials">null=>Use default, else use special value</param>
        public cM42WebClient(String Server, string userLanguage = null, Boolean? UseSSL = null, NetworkCredential Credentials = null, bool? DisableDNSCache = false)
        {
            // Logger is static, so this assignment is seen by every instance.
            if (Logger == null)
                Logger = cLogManager.DefaultLogger;

            this.Server = Server;

            // A null argument falls back to the static default, which is read at construction time
            // only; later changes to UseSSLDefault leave existing clients alone.
            if (!UseSSL.HasValue)
                this.UseSSL = UseSSLDefault;
            else
                this.UseSSL = UseSSL.Value;
            if (Credentials == null)
                this.Credentials = DefaultCredentials;
            else
                this.Credentials = Credentials;
            // The parameter is a nullable bool defaulting to false, and a null argument also
            // counts as false.
            this.DisableDNSCache = DisableDNSCache == true;
            this.UserLanguage = userLanguage;

            // The constructor does no network work and leaves Http null. Open or one of the logon
            // methods must run before any request method; until then those methods return their
            // failure value.
            HttpEnh = new cM42Http(this);
        }

        /// <summary>
        /// Builds a fresh HttpClient from the current instance state and replaces the previous one.
        /// It runs on every Open, so changes to Credentials, BearerToken, UserLanguage or Server
        /// take effect only then.
        /// </summary>
        private void CreateHttp()
        {
            var Handler = new HttpClientHandler();
            
            // Pre-authentication sends credentials with the first request instead of waiting for a
            // 401 challenge; it is switched off again below for bearer mode.
            Handler.PreAuthenticate = true;
            // Three modes. Explicit Credentials win. With no Credentials, a set BearerToken means
            // no Windows credentials and an Authorization header instead. With neither, the
            // process's default Windows credentials are used.
            if (Credentials == null)
            {
                if (BearerToken != null)
                {
                    Handler.UseDefaultCredentials = false;
                    Handler.PreAuthenticate = false;
                }
                else
                    Handler.UseDefaultCredentials = true;
            }
            else
            {
                Handler.Credentials = Credentials;
            }

            // Compressed answers are unpacked by the handler, so callers always read plain text.
            Handler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            // A cookie container keeps the cookies the server sets across requests of this
            // HttpClient; a rebuilt client starts with none.
            Handler.UseCookies = true;
            this.Http = new HttpClient(Handler);
            // DefaultTimeout is in seconds and read here, so a change applies only to clients
            // created afterwards. An elapsed timeout surfaces as TaskCanceledException, which the
            // request methods log and report as 408.
            Http.Timeout = TimeSpan.FromSeconds(DefaultTimeout);
            // The bearer header is only added when no explicit Credentials are set, matching the
            // handler setup above.
            if (Credentials == null && BearerToken != null)
                Http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", BearerToken);
            Http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            Http.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);
            // The language is sent twice: as the standard Accept-Language header and as the custom
            // Explicit-Language header.
            if (UserLanguage != null)
            {
                Http.DefaultRequestHeaders.AcceptLanguage.Add(new StringWithQualityHeaderValue(UserLanguage));
                Http.DefaultRequestHeaders.Add("Explicit-Language", UserLanguage);
            }
            String strServeInfo = "http";
            if (UseSSL)
                strServeInfo = "https";

            strServeInfo = strServeInfo + "://" + Server;
            Http.BaseAddress = new Uri(strServeInfo);
            // ServicePoint settings are per host and process-wide, so this affects every client
            // reaching the same base address through the ServicePointManager stack.
            if (DisableDNSCache)
            {
                ServicePoint sp = ServicePointManager.FindServicePoint(Http.BaseAddress);
                // Connections older than one minute (60,000 ms) are closed after their current
                // request, which forces a new connection and with it a fresh DNS lookup.
                sp.ConnectionLeaseTimeout = (int)TimeSpan.FromMinutes(1).TotalMilliseconds;
            }
            // The handler is kept in a public field alongside Http; it belongs to that HttpClient
            // and is disposed with it.
            _httpHandler = Handler;
        }

        // neues Http-Object anlegen, dazu BearerToken bzw ApiKey neu einlesen
        public async Task<enumRefreshResult> RefreshHttp(CancellationToken? token = null)
        {
            // Rebuilds authentication only for clients that logged on with an API key: the stored
            // key is exchanged again, which also recreates Http. Clients using credentials, a
            // fixed bearer token or Windows logon get unchanged, because there is nothing here to
            // renew them with.
            CancellationToken _token = token ?? CancellationToken.None;
            // A failed renewal gives noAuth; by then the Open inside the logon has already rebuilt
            // Http with the API key itself as bearer.
            if (ApiKey != null)
                return await LogonWithApiKeyAsync(ApiKey, _token) == eReason.ok ? enumRefreshResult.validAuth : enumRefreshResult.noAuth;

            return enumRefreshResult.unchanged;
        }

        // ist Bearer nahe einer Erneurung, dann erneuern
        // danach Neue Http-Object anlegen, dazu Bearer token auffrischen
        public async Task<Boolean> TryRefreshHttp(CancellationToken? token = null)
        {
            // Renews only when needed. It returns false without an Http (never opened or
            // disposed), performs a fresh API-key logon once BearerLifeTime lies in the past, and
            // returns true otherwise. Example: a token valid for 3600 s gets a BearerLifeTime 2520
            // s after logon, so from then on this call renews.
            try
            {
                if (Http == null)
                    return false;
                CancellationToken _token = token ?? CancellationToken.None;
                // BearerLifeTime stays DateTime.MaxValue until an API-key logon sets it, so
                // clients that never logged on with a key never renew here.
                if (ApiKey != null && BearerLifeTime < DateTime.UtcNow)
                    return await LogonWithApiKeyAsync(ApiKey, _token) == eReason.ok;
                return true;
            }
            catch (Exception E)
            {
                // Any failure, including a renewal that throws, ends in false after logging.
                cLogManager.LogException(E);
            }
            return false;
        }

        /// <summary>
        /// Open a connection
        /// </summary>
        /// <returns></returns>
        public async Task<eReason> Open()
        {
            // A new HttpClient is always created before the probe, so calling Open again rebuilds
            // the client from the current authentication state.
            CreateHttp();
            if (Http == null)
                return eReason.internalerror;

            // The probe is a raw TCP connect, not an HTTP request. An ok only means the port
            // accepts connections; wrong credentials show up later, on the first real request.
            eReason RetVal = await CheckOnline();
            return RetVal;
        }

        private string GetLastUrl(string Url)
        {
            if (Url.StartsWith("./"))
            {
                return Http.BaseAddress.ToString() + Url.Remove(0, 2);
            }
            return Url;
        }

        /// <summary>
        /// Logon on a Matrix42 server with an API key
        /// </summary>
        /// <param name="ApiKey">an API key, can be instanciated in Matrix42 Frontend</param>
        /// <param name="Cancel">Token for cancelation</param>
        public async Task<eReason> LogonWithApiKeyAsync(String ApiKey, CancellationToken Cancel = new CancellationToken())
        {
            // Exchanges an API key for a bearer token in two rounds. First the key itself is set
            // as BearerToken, so Open builds a client that sends it as the bearer header to the
            // token endpoint. On success, the returned raw token replaces it, BearerLifeTime and
            // ApiKey are stored and the client is rebuilt. Method entry and exit are logged only
            // in debug mode.
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            try
            {
                if(Cancel == default(CancellationToken))
                    Cancel = CancellationToken.None;// Token till cancel if something goes wrong.

                cLogManager.LogEntry("Logging on with API key for language: " + UserLanguage, LogLevels.Debug);
                // Step 1: convert apikey to string
                this.BearerToken = ApiKey;

                // Step 2: start connection
                eReason resOpen = await Open();
                // A failed TCP probe returns its reason as is, and no token request is sent.
                if (resOpen != eReason.ok)
                {
                    if (cLogManager.DefaultLogger.IsDebug) cLogManager.LogEntry("Could not get a valid TCP connection to server " + this.Server + ".", LogLevels.Warning);
                    return resOpen;
                }
                if (cLogManager.DefaultLogger.IsDebug) cLogManager.LogEntry("TCP connection to server " + this.Server + " established sucessfull.", LogLevels.Debug);

                // Step 3: get bearer token
                HttpResponseMessage resHttp = await Http.PostAsync(constLogonApiKeyUrl, null, Cancel);
                
               
                // A cancellation requested after the answer arrived is reported as timeout. One
                // requested during the request throws instead and ends as internalerror through
                // the catch below.
                if (Cancel.IsCancellationRequested)
                    return eReason.timeout;

                // The body is read as text first. If that fails or yields null, the raw bytes are
                // decoded as UTF-8 as a second attempt, so strRes stays null only when both reads
                // fail.
                String strRes = null;
                try { if (resHttp.Content != null) { strRes = await resHttp.Content.ReadAsStringAsync(); } } catch { }
                if (strRes == null)
                {
                    try
                    {
                        Byte[] _srrB = await resHttp.Content.ReadAsByteArrayAsync();
                        strRes = System.Text.Encoding.UTF8.GetString(_srrB);
                    }
                    catch { }
                }

                if (Cancel.IsCancellationRequested)
                    return eReason.timeout;
                if (resHttp.IsSuccessStatusCode)
                {
                    // A success status with the literal JSON body null is taken to mean that no
                    // token was issued for the key.
                    if (strRes == "null")
                    {
                        if (cLogManager.DefaultLogger.IsDebug) cLogManager.LogEntry("Could not get a bearer token from API token, maybe the API token is wrong or doesn't exist.", LogLevels.Warning);
                        return eReason.unauthorized;
                    }

                    // The body is parsed as cApiAuthResult. LifeTime goes through
                    // Convert.ToDateTime and then to UTC; ToUniversalTime treats a value of
                    // unspecified kind as local time.
                    cApiAuthResult objRes = JsonConvert.DeserializeObject<cApiAuthResult>(strRes);
                    DateTime LifeTime = Convert.ToDateTime(objRes.LifeTime);
                    LifeTime = LifeTime.ToUniversalTime();
                    double LiveTimeSeconds = (LifeTime - DateTime.UtcNow).TotalSeconds;
                    // The stored lifetime is brought forward by 30% of the remaining seconds so
                    // renewal happens before expiry. Example: a token expiring 3600 s from now
                    // gives 3600 × 0.30 = 1080 s, so BearerLifeTime is expiry − 1080 s, i.e. 2520
                    // s from now. An already expired LifeTime gives a negative span and moves the
                    // value later, not earlier.
                    this.BearerLifeTime = LifeTime - TimeSpan.FromSeconds(LiveTimeSeconds * 0.30);
                    // Token and ApiKey are set before CreateHttp, so the rebuilt client carries
                    // the new bearer header. ApiKey is only stored after a successful exchange,
                    // and that stored key is what RefreshHttp and TryRefreshHttp test.
                    this.SetBearerToken(objRes.RawToken);
                    this.ApiKey = ApiKey;
                    CreateHttp();

                    cLogManager.LogEntry("Succesfull logged on with API key for language: " + UserLanguage, LogLevels.Debug);
                    return eReason.ok;
                }
                else
                {
                    if (cLogManager.DefaultLogger.IsDebug)
                    {
                        cLogManager.DefaultLogger.LogHttpResponseMessage(resHttp, strRes, LogLevels.Warning);
                    }
                    // A 500 answer whose body contains "securityexception" counts as unauthorized;
                    // every other failure is mapped through GetReason.
                    if (resHttp.StatusCode == HttpStatusCode.InternalServerError && !(strRes is null) && strRes.Contains("securityexception")) return eReason.unauthorized;
                    return GetReason(resHttp.StatusCode);
                }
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
            // Reached only after an exception has been logged in the catch.
            return eReason.internalerror;
        }

        /// <summary>
        /// Maps HTTP failures to eReason: 401, 403 and 407 give unauthorized; 504 and 408 give
        /// timeout; 404, 501, 502 and 503 give offline; any other code, e.g. 400 or 500, gives
        /// servererror. Every caller passes only non-success codes.
        /// </summary>
        private static eReason GetReason(HttpStatusCode Status)
        {
            switch (Status)
            {
                case HttpStatusCode.Unauthorized:
                case HttpStatusCode.Forbidden:
                case HttpStatusCode.ProxyAuthenticationRequired:
                    return eReason.unauthorized;
                case HttpStatusCode.GatewayTimeout:
                case HttpStatusCode.RequestTimeout:
                    return eReason.timeout;
                case HttpStatusCode.NotFound:
                case HttpStatusCode.NotImplemented:
                case HttpStatusCode.BadGateway:
                case HttpStatusCode.ServiceUnavailable:
                    return eReason.offline;
            }
            return eReason.servererror;
        }

        /// <summary>
        /// Get user info from actual logged on user.
        /// </summary>
        /// <returns>Null: error, otherwise user info</returns>
        public async Task<cM42UserInfoResult> GetUserInfoAsync(string ReportTag = null)
        {
            // Convenience overload without cancellation.
            return await GetUserInfoAsync(CancellationToken.None, ReportTag);
        }

        /// <summary>
        /// Asks the server which user the current authentication belongs to. The result is always
        /// non-null: UserInfo holds the raw body, User is filled only when the JSON parses and
        /// carries an Id, and Reason tells how the call went. ReportTag is passed through to
        /// Report.
        /// </summary>
        public async Task<cM42UserInfoResult> GetUserInfoAsync(CancellationToken Token, string ReportTag = null, Boolean logDetailed = false)
        {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            cM42UserInfoResult RetVal = new cM42UserInfoResult();
            try
            {
                // Without an opened client, the fresh result object is returned as is, with
                // whatever Reason it was created with.
                if (Http == null)
                    return RetVal;
                String strUrl2 = GetLastUrl(constUserInfoUrl);
                // The user name only feeds the log messages: it is the Windows account of the
                // process, or the name from explicit Credentials.
                String strUser = Environment.UserName;
                if (Credentials != null)
                    strUser = Credentials.UserName;
                try
                {

                    HttpResponseMessage Result = await HttpEnh.GetAsync(constUserInfoUrl, Token);

                    // Reason becomes ok for any success status, even when the body is empty or not
                    // valid user JSON, so User can still be null alongside ok.
                    if (Result.IsSuccessStatusCode)
                    {
                        String strRes = await Result.Content.ReadAsStringAsync();
                        Report?.Invoke(strUrl2, 200, "", ReportTag);

                        RetVal.UserInfo = strRes;
                        if (strRes != null && strRes.Length > 0)
                        {
                            try
                            {
                                cM42UserUserInfo objUser = JsonConvert.DeserializeObject<cM42UserUserInfo>(strRes);
                                // An answer without an Id is treated as no user. A JSON error is
                                // logged as a warning and leaves User unset.
                                if (objUser != null && objUser.Id.HasValue)
                                    RetVal.User = objUser;
                            }
                            catch (Exception E)
                            {
                                Logger.LogEntry(LogLevels.Warning, $"Error while json deserilisation of M42 user info.");
                                Logger.LogException(LogLevels.Warning, E);
                            }
                        }

                        RetVal.Reason = eReason.ok;
                    }
                    else
                    {
                        // The error body is read and logged only in debug mode.
                        if (Logger.IsDebug)
                        {
                            if (Result.Content != null)
                            {
                                String strContent = await Result.Content.ReadAsStringAsync();
                                Logger.LogHttpResponseMessage(Result, strContent, LogLevels.Debug);
                            }
                            else
                                Logger.LogEntry(LogLevels.Debug, $"HTTP Status: {(int)Result.StatusCode} {Result.ReasonPhrase}");
                        }
                        Report?.Invoke(strUrl2, (int)Result.StatusCode, Result.ReasonPhrase, ReportTag);
                        RetVal.Reason = GetReason(Result.StatusCode);
                    }
                }
                catch (TaskCanceledException E)
                {
                    // HttpClient timeouts arrive as TaskCanceledException and are reported with
                    // status 408.
                    Logger.LogEntry(LogLevels.Error, $"Timeout while getting M42 user info for user {strUser}");
                    Logger.LogException(LogLevels.Error, E);
                    Report?.Invoke(strUrl2, 408, "Timeout", ReportTag);
                    RetVal.Reason = eReason.timeout;
                }
                catch (HttpRequestException E)
                {
                    // For transport errors the inner exception is logged, and a TLS trust failure
                    // sets invalidtrust. Other transport errors leave Reason as initialised and
                    // make no Report call.
                    Exception Ex = E;
                    if (E.InnerException != null)
                    {
                        Ex = E.InnerException;
                        if (E.InnerException is WebException WE)
                        {
                            if (WE.Status == WebExceptionStatus.TrustFailure)
                            {
                                RetVal.Reason = eReason.invalidtrust;
                            }
                            Ex = WE;
                        }
                    }

                    Logger.LogEntry(LogLevels.Error, $"Error getting M42 user info for user {strUser}");
                    Logger.LogException(LogLevels.Error, Ex);
                }
                catch (Exception E)
                {
                    Logger.LogEntry(LogLevels.Error, $"Error getting M42 user info for user {strUser}");
                    Logger.LogException(LogLevels.Error, E);
                    Report?.Invoke(strUrl2, -1, E.Message, ReportTag);
                    RetVal.Reason = eReason.internalerror;
                }
                strUrl2 = null;
                strUser = null;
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
            return RetVal;
        }

        /// <summary>
        /// Static Windows logon using two clients. The first connects with the given or default
        /// credentials and asks login/win for a redirect URL whose fragment carries an access
        /// token. The token's payload supplies the expiry, a second client holding that bearer is
        /// opened, and user info is then read through the first client. Returns null when an
        /// exception occurs, otherwise a result whose Reason names the failing step.
        /// </summary>
        public static async Task<cM42UserInfoResult> LogonWin(string m42Server, string userLanguage = null, Boolean? UseSSL = null, NetworkCredential Credentials = null)
        {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            try
            {
                cM42UserInfoResult _retVal = new cM42UserInfoResult();

                // Step 1: Connect server
                cM42WebClient _m42 = new cM42WebClient(m42Server, null, UseSSL, Credentials, false);
                eReason _resOpen = await _m42.Open();

                if (_resOpen != eReason.ok)
                {
                    _retVal.Reason = _resOpen;
                    return _retVal;
                }

                // Step 2: Get Access_Token
                HttpResponseMessage _result = await _m42.HttpEnh.GetAsync(constLogonWinAccount);

                // A null response is treated as internalerror.
                if (_result == null)
                {
                    _retVal.Reason = eReason.internalerror;
                    return _retVal;
                }
                if (!_result.IsSuccessStatusCode)
                {
                    _retVal.Reason = GetReason(_result.StatusCode);
                    return _retVal;
                }

                string _strResult = await _result.Content.ReadAsStringAsync();
                if (String.IsNullOrEmpty(_strResult))
                {
                    _retVal.Reason = eReason.servererror;
                    return _retVal;
                }

                // Step 3.1: Get redirect URL
                cM42WinLogonApiResult _objRes = JsonConvert.DeserializeObject<cM42WinLogonApiResult>(_strResult);
                // Missing JSON or an empty RedirectUri counts as servererror, as does a redirect
                // URL without a fragment below.
                if (_objRes == null || String.IsNullOrEmpty(_objRes.RedirectUri))
                {
                    _retVal.Reason = eReason.servererror;
                    return _retVal;
                }

                // Step 3.2: Get Bearer token from redirect URL
                Uri _uri = new Uri(_objRes.RedirectUri);
                if (String.IsNullOrEmpty(_uri?.Fragment))
                {
                    _retVal.Reason = eReason.servererror;
                    return _retVal;
                }

                String Fragment = _uri.Fragment;

                // The fragment keeps its leading '#', so the key compared is "#access_token" and
                // the token is only found when it is the first fragment parameter. Example:
                // "#access_token=abc&token_type=Bearer" splits into "#access_token=abc" and
                // "token_type=Bearer", giving "abc". A parameter whose value contains '=' splits
                // into more than two parts and is skipped.
                string[] _arrParameters = Fragment.Split(new char[] { '&' });
                string _AccessToken = null;

                foreach (string _arrParam in _arrParameters)
                {
                    string[] _items = _arrParam.Split(new char[] { '=' });
                    if (_items.Length == 2 && _items[0] == "#access_token")
                        _AccessToken = _items[1];
                }

                if (String.IsNullOrEmpty(_AccessToken))
                {
                    _retVal.Reason = eReason.unauthorized;
                    return _retVal;
                }

                cM42TokenPayload _pl = cM42TokenPayload.GetAccessPayload(_AccessToken, false);
                // A null payload counts as servererror; otherwise its dtExpiered value becomes
                // BearerValidUntil below.
                if (_pl == null)
                {
                    _retVal.Reason = eReason.servererror;
                    return _retVal;
                }

                // Step 4: Connect server
                cM42WebClient _m42Alt = new cM42WebClient(m42Server, null, null, null, false);
                _m42Alt.SetBearerToken(_AccessToken);
                eReason _resOpen2 = await _m42Alt.Open();

                if (_resOpen2 != eReason.ok)
                {
                    _retVal.Reason = _resOpen2;
                    return _retVal;
                }

                // Step 5: Get UserInfo
                cM42UserInfoResult _infoUser2 = await _m42.GetUserInfoAsync(null);

                if (_infoUser2 == null || _infoUser2.Reason != eReason.ok)
                {
                    _retVal.Reason = _infoUser2.Reason;
                    return _retVal;
                }

                // On success the user-info result itself is returned, extended by the token and
                // the expiry taken from its payload.
                _infoUser2.BearerToken = _AccessToken;
                _infoUser2.BearerValidUntil = _pl.dtExpiered;

                return _infoUser2;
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



        /// <summary>
        /// Logon on Matrix42 with an Token
        /// </summary>
        /// <param name="m42Server">Servers url part following user:password@https://</param>
        /// <param name="Token">A Valid token from Matrix42</param>
        /// <param name="userLanguage">User language, de-DE, es-ES, etc. currently unused</param>
        /// <param name="UseSSL">False:=No encryption</param>
        public static async Task<cM42UserInfoResult> LogonToken(string m42Server, String Token, string userLanguage = null, Boolean? UseSSL = null)
        {
            // Overload without cancellation. The token is used as an API key, not as a bearer.
            return await LogonToken(m42Server, Token, CancellationToken.None, userLanguage, UseSSL);
        }

        /// <summary>
        /// Static API-key logon: a fresh client exchanges Token through LogonWithApiKeyAsync and
        /// then reads user info. On success the result carries the generated bearer token and the
        /// shortened BearerLifeTime, not the server's raw expiry. Returns null only if an exception
        /// escapes.
        /// </summary>
        public static async Task<cM42UserInfoResult> LogonToken(string m42Server, String Token, CancellationToken Cancel, string userLanguage = null, Boolean? UseSSL = null)
        {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            try
            {
                cM42UserInfoResult RetVal = new cM42UserInfoResult();

                cM42WebClient m42 = new cM42WebClient(m42Server, null, UseSSL, null, false);
                eReason resOpen = await m42.LogonWithApiKeyAsync(Token);
                if (resOpen != eReason.ok)
                {
                    RetVal.Reason = resOpen;
                    return RetVal;
                }

                RetVal = await m42.GetUserInfoAsync();
                // On failure the user-info result is returned without the token fields.
                if (RetVal.Reason == eReason.ok)
                {
                    RetVal.BearerToken = m42.BearerToken;
                    RetVal.BearerValidUntil = m42.BearerLifeTime;
                }
                return RetVal;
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

        /// <summary>
        /// Static logon with an existing bearer token. The token is set before Open so the header
        /// is built in, then the user-info call validates it on the server. BearerValidUntil comes
        /// from the token's own payload and stays unset if that cannot be decoded.
        /// </summary>
        public static async Task<cM42UserInfoResult> LogonBearer(string m42Server, String AccessToken, System.Threading.CancellationToken Token, string userLanguage = null, bool? UseSSL = null, bool LogDetailed = false)
        {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            try
            {
                cM42UserInfoResult RetVal = new cM42UserInfoResult();

                cM42WebClient m42 = new cM42WebClient(m42Server, null, UseSSL, null, false);

                m42.SetBearerToken(AccessToken);
                eReason resOpen = await m42.Open();

                // A failed TCP probe is logged at debug level and returned as the result's Reason.
                if (resOpen != eReason.ok)
                {
                    cLogManager.LogEntry("Could not open connection to M42 server " + m42Server + ", reason: " + resOpen.ToString(), LogLevels.Debug);
                    RetVal.Reason = resOpen;
                    return RetVal;
                }

                RetVal = await m42.GetUserInfoAsync(Token, null, LogDetailed);

                if (RetVal.Reason == eReason.ok)
                {
                    RetVal.BearerToken = m42.BearerToken;
                    cM42TokenPayload _pl = cM42TokenPayload.GetAccessPayload(AccessToken, LogDetailed);

                    if (_pl != null)
                    {
                        RetVal.BearerValidUntil = _pl.dtExpiered;
                    }
                }

                return RetVal;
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

        /// <summary>
        /// Returns the result of a HTTP request encoded as string
        /// </summary>
        /// <param name="Id">Sevice URL part: (service/)search/WIDGET_DEFINITIONS(:bWidgetDefinitionCustomDisplayerCode.ID) </param>
        /// <param name="pageSize">Find only the last or so entries</param>
        /// <param name="page">Find only the last or so entries</param>
        /// <param name="search">Search text</param>
        /// <returns>null or the string</returns>
        public async Task<string> GetWidgetContentStringAsync(string Id, Int32? pageSize = null, Int32? page = null, String search = null, string ReportTag = null)
        {
            // Fetches widget list data as text with a GET and optional query options. Example:
            // pageSize 10, page 2 and search "a b" give "?PageSize=10&Page=2&Search=a+b", appended
            // after the widget path and Id. Any failure is logged, reported and returns null.
            if (Http == null)
                return null;

            String param = "";
            if (pageSize != null)
                param = param + "&PageSize=" + pageSize.ToString();
            if (page != null)
                param = param + "&Page=" + page.ToString();
            if (search != null)
                param = param + "&Search=" + HttpUtility.UrlEncode(search);

            // Each option is appended with a leading '&', and the first one is swapped for '?' so
            // the query is well formed; with no options nothing is appended.
            if (param.StartsWith("&"))
                param = "?" + param.Remove(0, 1);
            String strUrl = constWidgetUrl + Id + param;
            String strUrl2 = GetLastUrl(strUrl);

            try
            {
                String HttpResult = await HttpEnh.GetStringAsync(strUrl);

                Report?.Invoke(strUrl2, 200, "", ReportTag);
                return HttpResult;
            }
            catch (TaskCanceledException E)
            {
                Logger.LogEntry(LogLevels.Error, $"Timeout while getting M42 widget list content with id={Id}");
                Logger.LogException(LogLevels.Error, E);

                Report?.Invoke(strUrl2, 408, "Timeout", ReportTag);
            }
            catch (HttpRequestException E)
            {
                // The status and message taken from the exception go to the log and to Report.
                Int32 ec = E.GetHttpCode();
                String em = E.GetHtmlErrorMessage();

                Logger.LogEntry(LogLevels.Error, $"HTTP error getting M42 widget list content with id={Id} and HTTP error code={ec}");
                Logger.LogEntry(LogLevels.Error, "Error message: " + em);

                Report?.Invoke(strUrl2, ec, em, ReportTag);
            }
            catch (Exception E)
            {
                Logger.LogEntry(LogLevels.Error, $"Error getting M42 widget list content with id={Id}");
                Logger.LogException(LogLevels.Error, E);

                Report?.Invoke(strUrl2, -1, E.Message, ReportTag);
            }
            return null;
        }

        /// <summary>
        /// Gets the row count of a widget list by asking for one row (PageSize=1, Page=0) and
        /// reading the TotalCount response header. -1 means failure or no usable header.
        /// </summary>
        public async Task<int> GetWidgetContentCount(string Id, String search = null, string ReportTag = null)
        {
            if (Http == null)
                return 1;

            String param = "";

            param = param + "&PageSize=1";
            param = param + "&Page=0"; 
            if (search != null)
                param = param + "&Search=" + HttpUtility.UrlEncode(search);

            if (param.StartsWith("&"))
                param = "?" + param.Remove(0, 1);
            String strUrl = constWidgetUrl + Id + param;
            String strUrl2 = GetLastUrl(strUrl);

            try
            {
                HttpResponseMessage HttpResult = await HttpEnh.GetAsync(strUrl);

                Report?.Invoke(strUrl2, 200, "", ReportTag);
                if (!HttpResult.IsSuccessStatusCode)
                    return -1;
                if (!HttpResult.Headers.Contains("TotalCount"))
                    return -1;
                IEnumerable<string> arrCount;
                if (!HttpResult.Headers.TryGetValues("TotalCount", out arrCount))
                    return -1;
                // The first header value that parses as an integer wins, e.g. "42" returns 42; if
                // none parses, the loop ends and -1 is returned.
                foreach (String Entry in arrCount)
                {
                    int Count = 0;
                    if (Int32.TryParse(Entry, out Count))
                        return Count;
                }
            }
            catch (TaskCanceledException E)
            {
                Logger.LogEntry(LogLevels.Error, $"Timeout while getting M42 widget list content with id={Id}");
                Logger.LogException(LogLevels.Error, E);
                Report?.Invoke(strUrl2, 408, "Timeout", ReportTag);
            }
            catch (HttpRequestException E)
            {
                Int32 ec = E.GetHttpCode();
                String em = E.GetHtmlErrorMessage();

                Logger.LogEntry(LogLevels.Error, $"HTTP error getting M42 widget list content with id={Id} and HTTP error code={ec}");
                Logger.LogEntry(LogLevels.Error, "Error message: " + em);

                Report?.Invoke(strUrl2, ec, em, ReportTag);
            }
            catch (Exception E)
            {
                Logger.LogEntry(LogLevels.Error, $"Error getting M42 widget list content with id={Id}");
                Logger.LogException(LogLevels.Error, E);

                Report?.Invoke(strUrl2, -1, E.Message, ReportTag);
            }
            return -1;

        }

        /// <summary>
        /// GETs the column description of a data query. Id is appended as given to the "?id="
        /// query, so it must already be URL-safe. Returns null on any failure, after logging and
        /// reporting.
        /// </summary>
        public async Task<string> GetDataQueryStringAsync(string Id, string ReportTag = null)
        {
            if (Http == null)
                return null;

            String strUrl = constDataQueryUrl + Id;
            String strUrl2 = GetLastUrl(strUrl);

            try
            {
                String HttpResult = await HttpEnh.GetStringAsync(strUrl);
                Report?.Invoke(strUrl2, 200, "", ReportTag);
                return HttpResult;
            }
            catch (TaskCanceledException E)
            {
                Logger.LogEntry(LogLevels.Error, $"Timeout while getting M42 data query content with id={Id}");
                Logger.LogException(LogLevels.Error, E);

                Report?.Invoke(strUrl2, 408, "Timeout", ReportTag);
            }
            catch (HttpRequestException E)
            {
                Int32 ec = E.GetHttpCode();
                String em = E.GetHtmlErrorMessage();

                Logger.LogEntry(LogLevels.Error, $"HTTP error while getting M42 data query content with with id={Id} and HTTP error code={ec}");
                Logger.LogEntry(LogLevels.Error, "Error message: " + em);

                Report?.Invoke(strUrl2, ec, em, ReportTag);
            }
            catch (Exception E)
            {
                Logger.LogEntry(LogLevels.Error, $"Error getting M42 data query content with id={Id}");
                Logger.LogException(LogLevels.Error, E);

                Report?.Invoke(strUrl2, -1, E.Message, ReportTag);
            }
            return null;
        }

        /// <summary>
        /// Same flow as GetDataQueryStringAsync, but against the data path with Id as a path
        /// segment, returning the query data as text.
        /// </summary>
        public async Task<string> GetDataQueryDataStringAsync(string Id, string ReportTag = null)
        {
            if (Http == null)
                return null;

            String strUrl = constDataQueryGetData + Id;
            String strUrl2 = GetLastUrl(strUrl);

            try
            {
                String HttpResult = await HttpEnh.GetStringAsync(strUrl);
                Report?.Invoke(strUrl2, 200, "", ReportTag);
                return HttpResult;
            }
            catch (TaskCanceledException E)
            {
                Logger.LogEntry(LogLevels.Error, $"Timeout while getting M42 data query content with id={Id}");
                Logger.LogException(LogLevels.Error, E);

                Report?.Invoke(strUrl2, 408, "Timeout", ReportTag);
            }
            catch (HttpRequestException E)
            {
                Int32 ec = E.GetHttpCode();
                String em = E.GetHtmlErrorMessage();

                Logger.LogEntry(LogLevels.Error, $"HTTP error while getting M42 data query content with id={Id} and HTTP error code={ec}");
                Logger.LogEntry(LogLevels.Error, "Error message: " + em);

                Report?.Invoke(strUrl2, ec, em, ReportTag);
            }
            catch (Exception E)
            {
                Logger.LogEntry(LogLevels.Error, $"Error getting M42 data query content with id={Id}");
                Logger.LogException(LogLevels.Error, E);

                Report?.Invoke(strUrl2, -1, E.Message, ReportTag);
            }
            return null;
        }

        /// <summary>
        /// Reads the count from the widget's /Count endpoint, whose body must be a plain integer. A
        /// non-numeric body is reported with -1 and the text; like every other failure, it makes
        /// the method return -1.
        /// </summary>
        public async Task<Int32> GetWidgetContentCountAsync(string Id, string ReportTag = null)
        {
            if (Http == null)
                return -1;

            String strUrl = constWidgetUrl + Id + "/Count";
            String strUrl2 = GetLastUrl(strUrl);

            try
            {
                String HttpResult = await HttpEnh.GetStringAsync(strUrl);

                Int32 Result = 0;
                if (Int32.TryParse(HttpResult, out Result))
                {
                    Report?.Invoke(strUrl2, 200, "", ReportTag);
                    return Result;
                }
                Report?.Invoke(strUrl2, -1, "not a number: " + HttpResult, ReportTag);
            }
            catch (TaskCanceledException E)
            {
                Logger.LogEntry(LogLevels.Error, $"Timeout while getting M42 widget list content with id={Id}");
                Logger.LogException(LogLevels.Error, E);
                Report?.Invoke(strUrl2, 408, "Timeout", ReportTag);
            }
            catch (HttpRequestException E)
            {
                Int32 ec = E.GetHttpCode();
                String em = E.GetHtmlErrorMessage();

                Logger.LogEntry(LogLevels.Error, $"HTTP error getting M42 widget list content with id={Id} and HTTP error code={ec}");
                Logger.LogEntry(LogLevels.Error, "Error message: " + em);

                Report?.Invoke(strUrl2, ec, em, ReportTag);
            }
            catch (Exception E)
            {
                Logger.LogEntry(LogLevels.Error, $"Error getting M42 widget list content with id={Id}");
                Logger.LogException(LogLevels.Error, E);

                Report?.Invoke(strUrl2, -1, E.Message, ReportTag);
            }
            return -1;
        }

        /// <summary>
        /// Returns the result of a HTTP request encoded as Stream
        /// </summary>
        /// <param name="Id">Sevice URL part: (service/)search/WIDGET_DEFINITIONS(:bWidgetDefinitionCustomDisplayerCode.ID) </param>
        /// <param name="ReportTag">Tag passed to the report callback</param>
        /// <returns>null or the stream</returns>
        public async Task<Stream> GetWidgetContentStreamAsync(string Id, string ReportTag = null)
        {
            // POSTs an empty body to the widget path and hands back the response content stream,
            // which the caller owns and must dispose. A non-success status, a timeout or any
            // exception gives null; HTTP request errors land in the general catch here.
            if (Http == null)
                return null;

            String strUrl = constWidgetUrl + Id;
            String strUrl2 = GetLastUrl(strUrl);

            try
            {
                HttpResponseMessage HttpResult = await HttpEnh.PostAsync(strUrl, null);

                if (HttpResult.IsSuccessStatusCode)
                {
                    Report?.Invoke(strUrl2, ((int)(HttpResult.StatusCode)), "", ReportTag);
                    return await HttpResult.Content.ReadAsStreamAsync();
                }
                Logger.LogEntry(LogLevels.Error, $"HTTP error while getting M42 widget list content with id={Id}: {HttpResult.ReasonPhrase} (StatusCode = {HttpResult.StatusCode})");
                Report?.Invoke(strUrl2, ((int)(HttpResult.StatusCode)), HttpResult.ReasonPhrase, ReportTag);
            }
            catch (TaskCanceledException E)
            {
                Logger.LogEntry(LogLevels.Error, $"Timeout while getting M42 widget list content with id={Id}");
                Logger.LogException(LogLevels.Error, E);
                Report?.Invoke(strUrl2, 408, "Timeout", ReportTag);
            }

            catch (Exception E)
            {
                Logger.LogEntry(LogLevels.Error, $"Error getting M42 widget list content with id={Id}");
                Logger.LogException(LogLevels.Error, E);
                Report?.Invoke(strUrl2, -1, E.Message, ReportTag);
            }
            return null;
        }

        /// <summary>
        /// Sends AdvancedSearch as the POST body to the widget path and returns the response text,
        /// or null on any failure.
        /// </summary>
        public async Task<String> GetWidgetContentStringAdvancedAsync(String Id, string AdvancedSearch, string ReportTag = null)
        {
            return await privSendReceive(constWidgetUrl + Id, AdvancedSearch, ReportTag);
        }

        /// <summary>
        /// Shared POST helper: wraps Content as UTF-8 StringContent, which defaults to text/plain.
        /// It returns the response only for success codes and null otherwise; failures are logged
        /// and all outcomes reported. A null Content throws inside StringContent and is reported
        /// with -1. The response is returned undisposed so privSendReceive can read it.
        /// </summary>
        private async Task<HttpResponseMessage> privSendString(string Url, String Content, string ReportTag)
        {
            String strUrl2 = GetLastUrl(Url);
            try
            {

                StringContent httpContent = new StringContent(Content, Encoding.UTF8);

                HttpResponseMessage Result = await HttpEnh.PostAsync(Url, httpContent);

                if (!Result.IsSuccessStatusCode)
                {
                    Logger.LogEntry(LogLevels.Error, $"Error while sending content to {Url}: {Result.ReasonPhrase} (StatusCode = {Result.StatusCode})");
                    Report?.Invoke(strUrl2, (int)Result.StatusCode, Result.ReasonPhrase, ReportTag);
                    return null;
                }

                Report?.Invoke(strUrl2, (int)Result.StatusCode, "", ReportTag);
                return Result;
            }
            catch (TaskCanceledException E)
            {
                Logger.LogEntry(LogLevels.Error, $"Timeout while sending to {strUrl2}");
                Logger.LogException(LogLevels.Error, E);
                Report?.Invoke(strUrl2, 408, "Timeout", ReportTag);
            }
            catch (Exception E)
            {
                Logger.LogEntry(LogLevels.Error, $"Error while sending content to {strUrl2}");
                Logger.LogException(LogLevels.Error, E);

                Report?.Invoke(strUrl2, -1, E.Message, ReportTag);
            }

            return null;
        }

        /// <summary>
        /// Reduces privSendString to success or failure; the response body is not read.
        /// </summary>
        private async Task<Boolean> privSend(string Url, String Content, string ReportTag)
        {
            HttpResponseMessage Result = await privSendString(Url, Content, ReportTag);
            if (Result == null)
                return false;
            return true;
        }

        /// <summary>
        /// Returns the body of a successful POST, or null for a failed send or missing content.
        /// Errors while reading the body are only logged here, since the send was already reported
        /// as a success.
        /// </summary>
        private async Task<String> privSendReceive(string Url, String Content, string ReportTag)
        {
            try
            {
                HttpResponseMessage Result = await privSendString(Url, Content, ReportTag);
                if (Result == null)
                    return null;

                if (Result.Content == null)
                    return null;

                String RetVal = await Result.Content.ReadAsStringAsync();
                return RetVal;
            }
            catch (Exception E)
            {
                Logger.LogEntry(LogLevels.Error, $"Error while getting response content from {Url}");
                Logger.LogException(LogLevels.Error, E);
            }

            return null;
        }

        /// <summary>
        /// Adds an entry to the Matrix42
        /// </summary>
        /// <param name="jsonEntry">The json encoded new journal entry</param>
        /// <returns>true if the entry was sent successfully</returns>
        public async Task<Boolean> SendJournalEntry(string jsonEntry, string ReportTag = null)
        {
            // POSTs the JSON journal entry as is; the result is true only for a success status.
            return await privSend(constAddJounal, jsonEntry, ReportTag);
        }

        /// <summary>
        /// The entry is sent wrapped in single quotes, e.g. {"a":1} becomes '{"a":1}' and null
        /// becomes ''. Returns the response text of the new-data call, or null on failure.
        /// </summary>
        public async Task<String> SendDialogNew(string Id, string jsonEntry = null, string ReportTag = null)
        {
            String Content = jsonEntry;
            if (Content == null)
                Content = "";
            Content = "'" + Content + "'";
            return await privSendReceive(constDialogNew + Id, Content, ReportTag);
        }

        /// <summary>
        /// Posts to the same update path as SendDialogUpdate, but returns the response text instead
        /// of a flag.
        /// </summary>
        public async Task<String> SendDialogNewUpdate(string Id, string jsonEntry, string ReportTag = null)
        {
            return await privSendReceive(constDialogUpdate + Id, jsonEntry, ReportTag);
        }

        /// <summary>
        /// The same update call as SendDialogNewUpdate, reduced to true for a success status.
        /// </summary>
        public async Task<bool> SendDialogUpdate(string Id, string jsonEntry, string ReportTag = null)
        {
            return await privSend(constDialogUpdate + Id, jsonEntry, ReportTag);
        }

        /// <summary>
        /// Changes process-wide ServicePointManager state: each call adds the validation callback
        /// once more, and the enabled protocols are set to TLS 1.0, 1.1 and 1.2. Both affect every
        /// connection in the process that goes through this stack.
        /// </summary>
        public static void IgnoreHttpsCertificateErrors()
        {
            ServicePointManager.ServerCertificateValidationCallback += CustomCertificateValidation;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// The signature matches RemoteCertificateValidationCallback so the method can be
        /// registered above.
        /// </summary>
        public static bool CustomCertificateValidation(object sender, System.Security.Cryptography.X509Certificates.X509Certificate cert, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors error)
        {
            return error == System.Net.Security.SslPolicyErrors.None; // the certificate is accepted only when the platform reported no policy error
        }

        /// <summary>
        /// Reachability probe without HTTP. It resolves the host only for the log line, then opens
        /// a dual-mode IPv6 TCP socket to host and port. The port comes from the Uri: 443 with TLS,
        /// 80 without, unless Server names one such as "host:8443". A connect gives ok; network,
        /// host and DNS socket errors give offline; anything else, e.g. a refused connection, gives
        /// internalerror.
        /// </summary>
        public async Task<eReason> CheckOnline()
        {
            Uri ServerUri = new Uri((UseSSL ? "https://" : "http://") + Server);
            Int32 Port = ServerUri.Port;
            try
            {
                IPAddress[] ipAddresses = Dns.GetHostAddresses(ServerUri.Host);
                // The log shows the first resolved address, or a fixed placeholder text when none
                // came back.
                var ipAddress = ipAddresses.FirstOrDefault()?.ToString() ?? "unbekannt";
                cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, $"Trying to connect to {Server} ({ipAddress}) on port {Port}.");
                using (TcpClient Tcp = new TcpClient(AddressFamily.InterNetworkV6))
                {
                    // Dual mode lets the IPv6 socket also reach IPv4 hosts through mapped
                    // addresses, so one client covers both address families.
                    Tcp.Client.DualMode = true;
                    await Tcp.ConnectAsync(ServerUri.Host, Port);
                    if (Tcp.Connected)
                    {
                        // The connection is only a probe and is closed at once; nothing is sent.
                        Tcp.Close();
                        return eReason.ok;
                    }
                    return eReason.offline;
                }
            }
            catch (SocketException E)
            {
                cLogManager.DefaultLogger.LogException(E, LogLevels.Debug);
                SocketError SE = E.SocketErrorCode;
                switch (SE)
                {
                    case SocketError.NetworkDown:
                    case SocketError.NetworkUnreachable:
                    case SocketError.NetworkReset:
                    case SocketError.TimedOut:
                    case SocketError.HostDown:
                    case SocketError.HostUnreachable:
                    case SocketError.HostNotFound:
                        return eReason.offline;
                }

            }
            catch (Exception E)
            {
                cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, $"Exception for tcp socket connect on {Server}:{Port}");
                cLogManager.DefaultLogger.LogException(E, LogLevels.Debug);
            }
            return eReason.internalerror;
        }

        /// <summary>
        /// Universal function for GetTemplateInfo/GetComplianceRuleInfo/...
        /// </summary>
        /// <param name="url"></param>
        /// <param name="strError"></param>
        /// <param name="ReportTag"></param>
        /// <param name="Token"></param>
        /// <returns></returns>
        public async Task<dynamic> GetApiInfo(string url, string strError, string ReportTag = null, CancellationToken? Token = null)
        {
            // Fetches JSON through GetApiJson and parses it with Json.NET into a dynamic value (a
            // JToken such as a JObject), so callers can read members like Res.State.Value. Returns
            // null without a client, on cancellation, on an empty body or on any error.
            try
            {
                CancellationToken _token = (Token == null) ? CancellationToken.None : Token.Value;

                if (Http == null)
                    return null;

                string _jsonResult = await GetApiJson(url, strError, _token, ReportTag);
                if (_token.IsCancellationRequested)
                    return null;

                if (!String.IsNullOrEmpty(_jsonResult))
                {
                    dynamic _res = JsonConvert.DeserializeObject<dynamic>(_jsonResult);
                    return _res;
                }
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }

            return null;
        }

        /// <summary>
        /// GET helper that returns the body text. strError is appended to the log messages to say
        /// what was being fetched. An empty body gives null, the same as a failure, but is still
        /// reported as 200.
        /// </summary>
        public async Task<string> GetApiJson(string url, string strError, CancellationToken Token, string ReportTag = null)
        {
            if (Http == null)
                return null;

            String strUrl2 = GetLastUrl(url);

            try
            {
                String HttpResult = await HttpEnh.GetStringAsync(url, Token);
                if (Token.IsCancellationRequested)
                    return null;

                Report?.Invoke(strUrl2, 200, "", ReportTag);

                if (string.IsNullOrEmpty(HttpResult))
                    return null;

                return HttpResult;
            }
            catch (TaskCanceledException E)
            {
                Logger.LogEntry(LogLevels.Error, "Timeout while " + strError);
                Logger.LogException(LogLevels.Error, E);

                Report?.Invoke(strUrl2, 408, "Timeout", ReportTag);
            }
            catch (HttpRequestException E)
            {
                Int32 ec = E.GetHttpCode();
                String em = E.GetHtmlErrorMessage();

                Logger.LogEntry(LogLevels.Error, "HTTP error " + strError);
                Logger.LogEntry(LogLevels.Error, "Error message: " + em);

                Report?.Invoke(strUrl2, ec, em, ReportTag);
            }
            catch (Exception E)
            {
                Logger.LogEntry(LogLevels.Error, "Error " + strError);
                Logger.LogException(LogLevels.Error, E);

                Report?.Invoke(strUrl2, -1, E.Message, ReportTag);
            }
            return null;
        }

        /// <summary>
        /// Formats the workflow path with wfID, e.g. "w1" gives
        /// "./m42Services/api/workflow/w1/latest/", and returns the parsed JSON from GetApiInfo.
        /// </summary>
        public async Task<dynamic> GetWorkflowInfo(string wfID, string ReportTag = null, CancellationToken? Token = null)
        {
            try
            {
                if (Token == null)
                    Token = CancellationToken.None;

                string url = string.Format(constWorkflowGetLatest, wfID);
                string strError = $"getting M42 workflow info for workflow {wfID} and user {Environment.UserName}";

                dynamic Res = await GetApiInfo(url, strError, ReportTag, Token);
                return Res;
            }
            catch (Exception E)
            {
                cLogManager.DefaultLogger.LogException(E);
            }

            return null;
        }

        /// <summary>
        /// Builds the JSON body that names one object by id and type. Example: ID "abc" and
        /// TypeName "T" give {"Objects":[{"ObjectIds":["abc"],"TypeName":"T"}]}; the doubled braces
        /// in the format string produce literal braces. Both values are inserted unescaped, so they
        /// must not contain quotes.
        /// </summary>
        private StringContent GetObjectDataContent(string ID, string TypeName)
        {
            string CO = (String.Format(constObjectList, ID, TypeName));
            StringContent RetVal = new StringContent(CO, Encoding.UTF8, "application/json");
            return RetVal;
        }
        /// <summary>
        /// Publishes a workflow. You must know a valid WorkflowId
        /// </summary>
        /// <param name="WorkflowId">The Id of a workflow</param>
        public async Task PublishWorkflow(string WorkflowId)
        {
            // PUTs the object list with the id lower-cased. The response is not checked and there
            // is no try block, so a failing request surfaces to the caller as an exception.
            StringContent CO = GetObjectDataContent(WorkflowId.ToLowerInvariant(), "PLSLXamlComponentType");
            HttpResponseMessage HttpRetVal = await HttpEnh.PutAsync(constWorkflowPublish, CO);
        }



        /// <summary>
        /// Enables or disables a compliance rule
        /// </summary>
        /// <param name="CoRuId">Compliance rule Id</param>
        /// <param name="Enabled">Enables a compliance rule if true</param>
        public async Task SetComplianceRuleState(string CoRuId, Boolean Enabled)
        {
            // Picks the enable or disable path and POSTs the lower-cased id. As with
            // PublishWorkflow, the response is ignored and exceptions propagate.
            StringContent CO = GetObjectDataContent(CoRuId.ToLowerInvariant(), "SPSComplianceRuleType");
            string Url = constCoRuDisable;
            if (Enabled)
                Url = constCoRuEnable;

            HttpResponseMessage HttpRetVal = await HttpEnh.PostAsync(Url, CO);
        }

        /// <summary>
        /// Gets the state of a compliance rule: 1 enabled, 0 disabled, -1 unknown
        /// </summary>
        /// <param name="CoRuCommonClassId">Compliance Rule Common Class Id</param>
        public async Task<int> GetComplianceRuleState(string CoRuCommonClassId, CancellationToken? Token)
        {
            // Reads the common class fragment and maps its State: 2035, 2038 and 2040 give 1, any
            // other integer gives 0, and a missing, non-numeric or failed answer gives -1.
            // Example: State 2038 returns 1, State 100 returns 0.
            int iRes = 0;

            try
            {
                if (Token == null)
                    Token = CancellationToken.None;

                string url = string.Format(constFragmentInfo, "SPSCommonClassBase", CoRuCommonClassId);
                string strError = $"getting M42 compliance rule common class info for ID {CoRuCommonClassId} and user {Environment.UserName}";

                dynamic Res = await GetApiInfo(url, strError);
                // The null-conditional chain turns a missing State or Value into null, which
                // TryParse rejects.
                string strRes = Res?.State?.Value?.ToString();
                if (Int32.TryParse(strRes, out iRes))
                {
                    switch (iRes)
                    {
                        case 2035:
                        case 2038:
                        case 2040:
                            return 1; // Enabled aka ok
                        default:
                            return 0; // disabled 
                    }
                }
            }
            catch (Exception E)
            {
                cLogManager.DefaultLogger.LogException(E);
            }

            return -1; // Unknown
        }

        /// <summary>
        /// Lists fragments of the data definition ddName with optional query options and returns
        /// the raw JSON, or null. Example: Where "State=1" and PageSize 50 give
        /// "?where=State%3d1&amp;pagesize=50" after the name. Page size and number are only sent
        /// when above zero, and the text options are URL-encoded.
        /// </summary>
        public async Task<String> GetFragmentListAsync(String ddName, CancellationToken Token,
                                                       String Where = null, String Columns = null, int PageSize = 0, int PageNumber = 0, String Sort = null, String ReportTag = null)
        {
            try
            {
                if (Http == null)
                    return null;

                String strOptions = "";
                if (!String.IsNullOrEmpty(Where)) strOptions += "&where=" + HttpUtility.UrlEncode(Where);
                if (!String.IsNullOrEmpty(Columns)) strOptions += "&columns=" + HttpUtility.UrlEncode(Columns);
                if (PageSize > 0) strOptions += "&pagesize=" + PageSize.ToString();
                if (PageNumber > 0) strOptions += "&pagenumber=" + PageNumber.ToString();
                if (!String.IsNullOrEmpty(Sort)) strOptions += "&sort=" + HttpUtility.UrlEncode(Sort);

                if (!String.IsNullOrEmpty(strOptions))
                {
                    strOptions = "?" + strOptions.Remove(0, 1);
                }

                string strError = $"getting M42 fragment list  for '{ddName}' with options {strOptions}";
                string url = string.Format(constFragmentList, ddName, strOptions);

                string _jsonResult = await GetApiJson(url, strError, Token, ReportTag);
                return _jsonResult;
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }

            return null;
        }

        /// <summary>
        /// Request body for the delete call. Json.NET writes the property names as they are and
        /// writes the Guid-keyed dictionary as a JSON object with the GUIDs as string keys.
        /// </summary>
        private class cM42DeleteEntitiyObjectsRequest
        {
            public string Application { get; set; }
            public Dictionary<Guid, string> ObjectReferences { get; set; }
            public int OperationHash { get; set; }
            public string ExtraParams { get; set; }            
        }

        /// <summary>
        /// POSTs the serialized delete request and returns true for a success status. Only failures
        /// call Report. A cancellation requested by the time the answer arrives turns a success
        /// into false, although the server has already answered.
        /// </summary>
        public async Task<Boolean> DeleteObjectsAsync(String Application, Dictionary<Guid, string> ObjectReferences, CancellationToken Token,
                                                      string ExtraParameters = null, int OperationHash = 0, string ReportTag = null)
        {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            try
            {
                String strUrl2 = GetLastUrl(constDataObjectDelete);
                
                cM42DeleteEntitiyObjectsRequest _request = new cM42DeleteEntitiyObjectsRequest
                {
                    Application = Application,
                    ObjectReferences = ObjectReferences,
                    OperationHash = OperationHash,
                    ExtraParams = ExtraParameters
                };

                string _strRequest = JsonConvert.SerializeObject(_request);

                StringContent httpContent = new StringContent(_strRequest, Encoding.UTF8);

                HttpResponseMessage Result = await HttpEnh.PostAsync(constDataObjectDelete, httpContent);
                string _contentResult = await Result.Content.ReadAsStringAsync();

                if (!Result.IsSuccessStatusCode)
                {
                    Logger.LogEntry(LogLevels.Error, $"Error while sending content to {constDataObjectDelete}: {Result.ReasonPhrase} (StatusCode = {Result.StatusCode})");
                    Report?.Invoke(strUrl2, (int)Result.StatusCode, Result.ReasonPhrase, ReportTag);
                    return false;
                }

                if (Token.IsCancellationRequested)
                    return false;
                return true;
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
        /// The HttpClient that carries the bearer token of the last logon (LogonWinAsync, LogonWithApiKeyAsync or Open with a bearer token)
        /// </summary>
        public HttpClient BearerClient => Http;

        /// <summary>
        /// Windows logon for the M42 account with the login name UserLogon: the server's Windows logon hands a bearer token
        /// back in its redirect URL, which this client then uses (BearerToken, BearerLifeTime, BearerClient).
        /// </summary>
        /// <returns>ok, neverLogon (no login name, or the server knows the account under another one), lock_out (server answers 423),
        /// no_bearerToken (no access token in the answer), or the reason of the failed connection/request</returns>
        public async Task<eReason> LogonWinAsync(string UserLogon, CancellationToken Token = default)
        {
            // The first Open builds the client from the current state, so Windows default
            // credentials are sent only when neither Credentials nor a bearer token is set yet.
            try
            {
                if (string.IsNullOrEmpty(UserLogon))
                    return eReason.neverLogon;

                eReason resOpen = await Open();
                if (resOpen != eReason.ok)
                    return resOpen;

                HttpResponseMessage res = await HttpEnh.GetAsync(constLogonWinAccount, Token);
                if (Token.IsCancellationRequested)
                    return eReason.timeout;
                if (res == null)
                    return eReason.internalerror;
                // 423 is checked before the generic mapping, which would otherwise turn it into
                // servererror.
                if ((int)res.StatusCode == 423)
                    return eReason.lock_out;
                if (!res.IsSuccessStatusCode)
                    return GetReason(res.StatusCode);

                string strRes = await res.Content.ReadAsStringAsync();
                cM42WinLogonApiResult objRes = string.IsNullOrEmpty(strRes) ? null : JsonConvert.DeserializeObject<cM42WinLogonApiResult>(strRes);
                if (string.IsNullOrEmpty(objRes?.RedirectUri))
                    return eReason.no_bearerToken;

                string AccessToken = null;
                // The leading '#' is trimmed, so access_token is found at any position in the
                // fragment. Example: "#token_type=Bearer&access_token=abc" yields "abc".
                foreach (string Param in new Uri(objRes.RedirectUri).Fragment.TrimStart('#').Split('&'))
                {
                    string[] Items = Param.Split('=');
                    if (Items.Length == 2 && Items[0] == "access_token")
                        AccessToken = Items[1];
                }
                if (string.IsNullOrEmpty(AccessToken))
                    return eReason.no_bearerToken;

                // The token is stored before the second Open so the rebuilt client carries it as
                // bearer header, as long as Credentials is null. BearerLifeTime keeps its old
                // value when the payload cannot be decoded.
                SetBearerToken(AccessToken);
                cM42TokenPayload Payload = cM42TokenPayload.GetAccessPayload(AccessToken, false);
                if (Payload != null)
                    BearerLifeTime = Payload.dtExpiered;
                resOpen = await Open();
                if (resOpen != eReason.ok)
                    return resOpen;

                cM42UserInfoResult UserInfo = await GetUserInfoAsync(Token);
                // A null result and a non-ok Reason both end here; null maps to internalerror.
                if (UserInfo?.Reason != eReason.ok)
                    return UserInfo?.Reason ?? eReason.internalerror;
                // The account behind the token must match UserLogon, ignoring case. A different or
                // missing login name gives neverLogon, even though the client now holds the token.
                if (!string.Equals(UserInfo.User?.LoginName, UserLogon, StringComparison.OrdinalIgnoreCase))
                    return eReason.neverLogon;

                return eReason.ok;
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }
            return eReason.internalerror;
        }

        /// <summary>
        /// Gets the permissions of an M42 user as the raw JSON answer of the server, null on failure
        /// </summary>
        public async Task<string> GetUserPermissions(Guid UserId, CancellationToken Token = default)
        {
            // UserId is inserted in Guid's default format (32 hex digits with hyphens) into the
            // permissions path. A non-success status or any exception gives null.
            try
            {
                if (Http == null)
                    return null;
                HttpResponseMessage res = await HttpEnh.GetAsync(string.Format(constUserPermissionsUrl, UserId), Token);
                if (res?.IsSuccessStatusCode == true)
                    return await res.Content.ReadAsStringAsync();
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }
            return null;
        }
        #endregion

        #region privates
        private const string UserAgent = "Mozilla/5.0 (Windows NT 6.3; Trident/7.0; rv:11.0) like Gecko ";

        /// <summary>
        /// Set once by Dispose(bool) and checked only there.
        /// </summary>
        private bool disposed = false;
        /// <summary>
        /// Read by CreateHttp, so a change after Open has no effect until the next Open.
        /// </summary>
        public String UserLanguage = null;
        /// <summary>
        /// Replaced on every Open. The request methods test it for null to detect a client that was
        /// never opened or has been disposed.
        /// </summary>
        public HttpClient Http = null;
        public HttpClientHandler _httpHandler = null;
        /// <summary>
        /// Static and updated only by the network-change event, so it stays false until the first
        /// change after the type is loaded, whatever the actual network state.
        /// </summary>
        public static bool NetworkAvailable { get; private set; } = false;

        /// <summary>
        /// The paths start with ./ so they resolve relative to the BaseAddress built in CreateHttp,
        /// and GetLastUrl can turn them into absolute URLs for reporting.
        /// </summary>
        private const string constLogonApiKeyUrl = @"./M42Services/api/ApiToken/GenerateAccessTokenFromApiToken";
        private const string constWidgetUrl = @"./m42Services/api/WidgetList/GetData/";
        private const string constDataQueryUrl = @"./m42Services/api/DataQuery/columns/?id=";

        private const string constUserInfoUrl = @"./m42Services/api/userinfo";
        private const string constAddJounal = @"./m42Services/api/Journal/Add";

        private const string constDialogNew = @"./m42Services/api/WidgetDialog/GetNewData/";
        private const string constDialogUpdate = @"./m42Services/api/WidgetDialog/UpdateData/";

        private const string constDataQueryGetData = @"./m42Services/api/DataQuery/";

        private const string constWorkflowGetLatest = @"./m42Services/api/workflow/{0}/latest/";
        private const string constWorkflowPublish = @"./m42Services/api/workflow/publish/";

        private const string constCoRuEnable = @"./m42Services/api/compliancerule/enable/";
        private const string constCoRuDisable = @"./m42Services/api/compliancerule/disable/";
        /// <summary>
        /// Format string for GetObjectDataContent: {0} is the object id and {1} the type name.
        /// </summary>
        private const string constObjectList = "{{\"Objects\":[{{\"ObjectIds\":[\"{0}\"],\"TypeName\":\"{1}\"}}]}}";

        /// <summary>
        /// {0} is the data definition name and {1} the id of the fragment.
        /// </summary>
        private const string constFragmentInfo = @"./m42Services/api/data/fragments/{0}/{1}/";
        /// <summary>
        /// {1} is either empty or a query string starting with '?', appended directly after the
        /// name.
        /// </summary>
        private const string constFragmentList = @"./m42Services/api/data/fragments/{0}{1}";

        private const string constLogonWinAccount = @"./M42Services/api/login/win";
        
        private const string constDataObjectDelete = @"./M42Services/api/dataobject/delete";

        private const string constUserPermissionsUrl = @"./m42Services/api/userinfo/permissions/{0}";


        /// <summary>
        /// Outcome of connection and logon steps. success is an alias with the same value as ok, so
        /// the two compare equal.
        /// </summary>
        public enum eReason
        {
            ok = 0,
            timeout,
            offline,
            unauthorized,
            servererror,
            internalerror,
            invalidtrust,
            lock_out,
            neverLogon,
            no_bearerToken,
            success = ok
        };

        /// <summary>
        /// Result of RefreshHttp: unchanged when there is no API key to renew with, otherwise
        /// whether the renewal worked.
        /// </summary>
        public enum enumRefreshResult
        {
            unchanged = 0,
            noAuth,
            validAuth
        }


        /// <summary>
        /// Runs once per application domain, before the type is first used, and subscribes for the
        /// rest of the process lifetime; the subscription is never removed.
        /// </summary>
        static cM42WebClient()
        {
            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += new System.Net.NetworkInformation.NetworkAvailabilityChangedEventHandler(AvailabilityChanged);
        }

        /// <summary>
        /// Raised by the platform on a background thread; it only records the latest availability
        /// flag.
        /// </summary>
        private static void AvailabilityChanged(object sender, System.Net.NetworkInformation.NetworkAvailabilityEventArgs e)
        {
            NetworkAvailable = e.IsAvailable;
        }
        #endregion
    }
}
