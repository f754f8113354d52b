/*
 * Wraps HttpClient for GET, form POST, JSON POST and DELETE against a base address, turning each
 * outcome into a cHttpResult instead of throwing. Every call builds a fresh client through
 * GetClient, which applies the instance's cookies, default Windows credentials and either Basic or
 * Bearer authorization. Failures are reported as Status NotImplemented or as a timeout
 * ReasonPhrase. The CookieContainer and AuthenticationToken carry session state between calls on
 * the same instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using LORDALIX.Security;
using LORDALIX.Logging;

namespace LORDALIX.HTTP
  {
  public class cHttpHelper
    {
    /// <summary>
    /// Runs once per process before the class is first used and changes process-wide
    /// ServicePointManager settings.
    /// </summary>
    static cHttpHelper()
      {
      ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
      ServicePointManager.Expect100Continue = true;
      // Adds a handler that accepts a server certificate only when no SSL policy errors are
      // reported.
      ServicePointManager.ServerCertificateValidationCallback += new RemoteCertificateValidationCallback(CustomCertificateValidation);
      }
    /// <summary>
    /// Null unless UseCookies was set; otherwise one container is shared by every client this
    /// instance creates, so cookies persist across calls.
    /// </summary>
    public CookieContainer Cookies = null;

    /// <summary>
    /// Sent and refreshed only by PostHttpParameterList, and only when RememberAuthentication was
    /// set.
    /// </summary>
    public string AuthenticationToken = null;
    public bool UseUPN;
    public bool UseDefaultCredentials;

    public string BearerToken = null;
    public cHttpHelper(string BaseAddress, cCredential Credential, bool UseUPN, bool UseCookies = false, bool RememberAuthentication = false, bool UseDefaultCredentials = false)
      {
      this.BaseAddress = BaseAddress;
      this.Credential = Credential;
      this.UseUPN = UseUPN;
      this.UseDefaultCredentials = UseDefaultCredentials;
      if (UseCookies)
        {
        Cookies = new CookieContainer();
        }
      privRememberAuthentication = RememberAuthentication;
      }
    private readonly cCredential Credential = null;
    public string BaseAddress;
    protected bool privRememberAuthentication;
    /// <summary>
    /// Timeout is in milliseconds; the caller owns the returned client and disposes it.
    /// </summary>
    public HttpClient GetClient(int Timeout, string MediaType = null, string CharacterSet = null)
      {
      var Handler = new HttpClientHandler();
      if (Cookies != null)
        {
        Handler.CookieContainer = Cookies;
        Handler.UseCookies = true;
        }
      if (UseDefaultCredentials)
        {
        Handler.UseDefaultCredentials = true;
        Handler.PreAuthenticate = true;
        }
      // BaseAddress must be an absolute URI, or the Uri constructor throws.
      var RetVal = new HttpClient(Handler) { Timeout = TimeSpan.FromMilliseconds(Timeout), BaseAddress = new Uri(BaseAddress) };
      // CharacterSet goes into the Accept-Encoding header.
      if (CharacterSet != null) RetVal.DefaultRequestHeaders.AcceptEncoding.Add(new StringWithQualityHeaderValue(CharacterSet));
      if (MediaType != null) RetVal.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(MediaType));
      // A Basic credential takes precedence; BearerToken is used only when there is no Credential.
      if (Credential != null)
        {
        AuthenticationHeaderValue auth = new AuthenticationHeaderValue("Basic", Credential.GetHttpBasicAuthenticationString(UseUPN));
        RetVal.DefaultRequestHeaders.Authorization = auth;
        }
      else if (BearerToken != null)
        {
        RetVal.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", BearerToken);
        }
      return RetVal;
      }

    public async Task<cHttpResult> GetHttpCsv(string RelativeUri, int Timeout, CancellationToken Token)
      {
      return await GetHttp(RelativeUri, Timeout, Token, "text/csv").ConfigureAwait(false);
      }

    public async Task<cHttpResult> GetHttpJson(string RelativeUri, int Timeout, CancellationToken Token, bool SupportCancellation = false)
      {
      return await GetHttp(RelativeUri, Timeout, Token, "application/json", SupportCancellation).ConfigureAwait(false);
      }

    public async Task<cHttpResult> GetHttp(string RelativeUri, int Timeout, CancellationToken Token, string MediaType, bool SupportCancellation = false)
      {
      var RetVal = new cHttpResult();
      var StartTime = DateTime.Now;
      try
        {
        using (var HttpClnt = GetClient(Timeout, MediaType))
          {
          // UriKind.Relative makes an absolute string throw; the handler below then leaves Status
          // as NotImplemented.
          var uriValue = new Uri(RelativeUri, System.UriKind.Relative);
          using (HttpResponseMessage hRes = await HttpClnt.GetAsync(uriValue, Token))
            {
            RetVal.Status = hRes.StatusCode;
            RetVal.IsOk = hRes.IsSuccessStatusCode;
            RetVal.ReasonPhrase = hRes.ReasonPhrase;

            // A failure reading the body is ignored; the status fields are already filled and
            // Result stays null.
            try
              {
              String sRes = await hRes.Content.ReadAsStringAsync().ConfigureAwait(false);
              RetVal.Result = sRes;
              } catch { }
            }
          }
        }
      catch (Exception E)
        {
        // TaskCanceledException covers both token cancellation and the client timeout. With
        // SupportCancellation the result keeps its defaults: Status NotImplemented and IsOk false.
        if (E is TaskCanceledException && SupportCancellation)
          {
          // no special error handling
          }
        else
          {
          if (cLogManager.DefaultLogger.IsDebug) cLogManager.DefaultLogger.LogException(LogLevels.Debug, E, "GetHttp");
          TimeSpan Diff = DateTime.Now - StartTime;

          // Status keeps whatever was set, which is the default NotImplemented if no response
          // arrived; 5000.7 ms elapsed gives "Timeout after 5000 milliseconds" because the cast
          // truncates.
          if (E is TaskCanceledException)
            {
            RetVal.ReasonPhrase = "Timeout after " + ((int)(Diff.TotalMilliseconds)).ToString() + " milliseconds";
            }
          else RetVal.Status = HttpStatusCode.NotImplemented;
          }
        }
      return RetVal;
      }

    public async Task<cHttpResult> PostHttpParameterList(int Timeout, CancellationToken Token, IEnumerable<KeyValuePair<string, string>> Parameters)
      {
      var RetVal = new cHttpResult();
      try
        {

        using (var HttpClnt = GetClient(Timeout))
          {
          // Sends the remembered token on every post; before the first successful post it still
          // holds its initial value.
          if (privRememberAuthentication)
            {
            HttpClnt.DefaultRequestHeaders.Add("x-auth-token", AuthenticationToken);
            }
          FormUrlEncodedContent content = new FormUrlEncodedContent(Parameters);
          content.Headers.ContentType.CharSet = "UTF-8";
          HttpClnt.DefaultRequestHeaders.Connection.Add("keep-alive");
          HttpClnt.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue();
          Uri U = new Uri(BaseAddress, UriKind.RelativeOrAbsolute);
          // Posts the form-encoded Parameters to BaseAddress itself rather than to a relative
          // path.
          using (HttpResponseMessage hRes = await HttpClnt.PostAsync(BaseAddress, content, Token))
            {
            RetVal.Status = hRes.StatusCode;
            RetVal.IsOk = hRes.IsSuccessStatusCode;
            if (hRes.IsSuccessStatusCode)
              {
              // Only a successful response refreshes the token; if the header has several values,
              // the last one is kept.
              if (privRememberAuthentication)
                if (hRes.Headers.Contains("x-auth-token"))
                  {
                  IEnumerable<string> TKL = hRes.Headers.GetValues("x-auth-token");
                  if (TKL != null)
                    {
                    foreach (string Auth in TKL) AuthenticationToken = Auth;
                    }
                  }
              // The body is read only on success, so other statuses leave Result null.
              String sRes = await hRes.Content.ReadAsStringAsync().ConfigureAwait(false);
              RetVal.Result = sRes;
              }
            }
          }
        }
      catch
        {
        // Any failure, cancellation included, is reported as NotImplemented without logging or a
        // timeout message.
        RetVal.Status = HttpStatusCode.NotImplemented;
        }
      return RetVal;
      }

    public async Task<cHttpResult> PostJsonAsync(string RelativeUri, string JsonPayload, int Timeout, CancellationToken Token)
      {
      var output = new cHttpResult();
      var StartTime = DateTime.Now;
      try
        {
        using (var client = this.GetClient(Timeout, MediaType: "application/json"))
          {
          StringContent content = null;
          // A null payload sends the POST with no body.
          if (JsonPayload != null) content = new StringContent(JsonPayload, Encoding.UTF8, "application/json");

          HttpResponseMessage response = await client.PostAsync(RelativeUri, content, Token);
          output.Status = response.StatusCode;
          output.IsOk = response.IsSuccessStatusCode;
          output.ReasonPhrase = response.ReasonPhrase;
          try
            {
            var result = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            output.Result = result;
            } catch { }
          }
        }
      catch (Exception E)
        {
        // Logs at Error level on every failure, whereas GetHttp logs only when debug logging is
        // on.
        cLogManager.LogException(E, LogLevels.Error, "PostJsonAsync");

        TimeSpan Diff = DateTime.Now - StartTime;

        if (E is TaskCanceledException)
          {
          output.ReasonPhrase = "Timeout after " + ((int)(Diff.TotalMilliseconds)).ToString() + " milliseconds";
          }
        else output.Status = HttpStatusCode.NotImplemented;
        }
      return output;
      }

    internal async Task<cHttpResult> DeleteAsync(string relativeUri, int timeout, CancellationToken token, bool isCancellationSupported = false)
      {
      var result = new cHttpResult();
      // Measures the elapsed time reported in the timeout message.
      var stopWatch = Stopwatch.StartNew();
      try
        {
        using (var client = this.GetClient(timeout, MediaType: "application/json"))
          {
          HttpResponseMessage response = await client.DeleteAsync(relativeUri, token);

          result.Status = response.StatusCode;
          result.IsOk = response.IsSuccessStatusCode;
          result.ReasonPhrase = response.ReasonPhrase;
          // The body is read inside the outer try, so a read failure reaches the general handler
          // and sets Status to NotImplemented.
          result.Result = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
          }
        }
      catch (TaskCanceledException e)
        {
        stopWatch.Stop();

        cLogManager.LogException(e, LogLevels.Error, "DeleteAsync");
        result.ReasonPhrase = $"Timeout after {stopWatch.ElapsedMilliseconds} milliseconds";
        }
      catch (Exception e)
        {
        cLogManager.LogException(e, LogLevels.Error, "DeleteAsync");

        result.Status = HttpStatusCode.NotImplemented;
        }
      return result;
      }

    /// <summary>
    /// Returns true only for SslPolicyErrors.None; a name mismatch, chain error or missing
    /// certificate rejects the connection.
    /// </summary>
    public static bool CustomCertificateValidation(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors error)
      {
      return error == SslPolicyErrors.None;
      }
    }
  public class cHttpResult
    {
    /// <summary>
    /// These defaults make a result that was never filled read as NotImplemented and not OK.
    /// </summary>
    public HttpStatusCode? Status = HttpStatusCode.NotImplemented;
    public bool IsOk = false;
    public string Result = null;
    public string ReasonPhrase = "";
    }
  }
