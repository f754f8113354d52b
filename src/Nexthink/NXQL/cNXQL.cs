/*
 * Builds NXQL query URLs and runs queries over HTTP, retrying on failure, and converts date values
 * to and from the query's text format. The static constructor changes process-wide
 * ServicePointManager settings once, before any member of the class is first used. Both DoNxql
 * overloads return a failed result with status NotImplemented instead of throwing.
 */
using LORDALIX.HTTP;
using LORDALIX.Logging;
using LORDALIX.Security;
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace LORDALIX.Nexthink.NXQL
{
  public static class cNXQL
  {
    public const string constDefaultPort = "1671";
    public const int constDefaultTimeout = 20000;  // 20s

    static cNXQL()
    {
      // These settings apply to every ServicePointManager connection in the process, not just NXQL
      // calls. The certificate callback is only added when none is set, so an existing callback is
      // kept.
      ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
      ServicePointManager.Expect100Continue = true;
      if (ServicePointManager.ServerCertificateValidationCallback == null)
        ServicePointManager.ServerCertificateValidationCallback += cHttpHelper.CustomCertificateValidation;
    }

    public enum Platform { windows, mac_os, mobile };
    public enum Format { csv, json, xml };

    public static Platform GetPlatformFromString(string strPlatform)
    {
      // Matching ignores case, and blank or unknown text falls back to windows: "MAC_OS" gives
      // mac_os, while "mac os" gives windows.
      Platform Result = Platform.windows;
      if (!string.IsNullOrWhiteSpace(strPlatform))
      {
        foreach (Platform P in Enum.GetValues(typeof(Platform)))
        {
          if (P.ToString().ToLowerInvariant() == strPlatform.ToLowerInvariant())
            Result = P;
        }
      }
      return Result;
    }

    /// <summary>
    /// The result is a query string that starts with "?", e.g. windows, csv and query "select x"
    /// give ?format=csv&amp;platform=windows&amp;query=select%20x.
    /// </summary>
    public static string CreateNxqlParams(Platform platform, string query, Format format, bool humanReadable = false)
    {
      string strParams = "";
      switch (platform)
      {
        case Platform.windows: strParams += "&platform=windows"; break;
        case Platform.mac_os: strParams += "&platform=mac_os"; break;
        case Platform.mobile: strParams += "&platform=mobile"; break;
      }
      if (humanReadable)
        strParams += "&hr=true";

      string fullUrl =
      "?format=" + format.ToString() +
      strParams +
      "&query=" + Uri.EscapeDataString(query);

      return fullUrl;
    }

    public static string CreateNxqlBaseUrl(string server, string port = "1671")
    {
      // The environment variable LORDALIX_NXQL_SCHEME (e.g. http) replaces the https scheme, for an engine on this machine.
      string baseUriString = (Environment.GetEnvironmentVariable("LORDALIX_NXQL_SCHEME") ?? "https") + "://" + server;
      if (port != null)
        baseUriString += ":" + port;
      baseUriString += "/2/query";

      return baseUriString;
    }

    public static string CreateNxqlUrl(string server, string query, string port = "1671", Platform platform = Platform.windows, Format format = Format.csv)
    {
      string baseUriString = CreateNxqlBaseUrl(server, port);
      string fullUrl = CreateNxqlParams(platform, query, format, false);

      // A relative reference that starts with "?" keeps the base path and only replaces the query,
      // so the parameters are attached to /2/query.
      Uri U = new Uri(new Uri(baseUriString), fullUrl);
      return U.AbsoluteUri;
    }

    public static async Task<cHttpResult> DoNxql(cHttpHelper HttpHelper, string query, CancellationToken Token, Platform platform = Platform.windows, Format format = Format.csv, bool humanReadable = false, int Timeout = constDefaultTimeout, int RetryCount = 0)
    {
      try
      {
        string Params = CreateNxqlParams(platform, query, format, humanReadable);
        Uri U = new Uri(new Uri(HttpHelper.BaseAddress), Params);
        cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, "DoNxql.URL: " + U.AbsoluteUri);

        cHttpResult Result = null;
        int Retry = 0;
        // The first attempt always runs, and a repeat only happens after a NotImplemented status.
        // With RetryCount 2, Retry reaches 1, 2 and then 3, so there are at most three attempts,
        // with 300 ms between them.
        do
        {
          if (Result != null)
          {
            await Task.Delay(300);
            cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, string.Format("{0}/{1}. NXQL query retry: {2}", Retry, RetryCount, U.AbsoluteUri));
          }

          Result = await HttpHelper.GetHttpCsv(Params, Timeout, Token);
          Retry++;
        }
        while (Result.Status == HttpStatusCode.NotImplemented && Retry <= RetryCount);

        return Result;
      }
      catch (Exception E)
      {
        // Exceptions become a NotImplemented result carrying the exception type and message, the
        // same status the loop above retries on.
        cHttpResult Res = new cHttpResult()
        {
          Status = HttpStatusCode.NotImplemented,
          ReasonPhrase = E.GetType().ToString() + ": " + E.Message
        };
        return Res;
      }
    }

    public static async Task<cHttpResult> DoNxql(string server, string query, cCredential Cred, CancellationToken Token, string port = "1671", Platform platform = Platform.windows, Format format = Format.csv
      , bool humanReadable = false, int Timeout = constDefaultTimeout, int RetryCount = 0)
    {
      try
      {
        string baseUriString = CreateNxqlBaseUrl(server, port);
        // Each call builds a new helper for the given server and credential, and any failure gives
        // NotImplemented with no reason phrase.
        cHttpHelper HttpHelper = new cHttpHelper(baseUriString, Cred, true, false, false, false);

        cHttpResult Result = await DoNxql(HttpHelper, query, Token, platform, format, humanReadable, Timeout, RetryCount);

        return Result;
      }
      catch
      {
        cHttpResult Res = new cHttpResult()
        {
          Status = HttpStatusCode.NotImplemented,
        };
        return Res;
      }
    }

    public static DateTime? GetDateTimeUTC(string strDate)
    {
      DateTime? Result = null;
      // Accepts a "T" or a space between date and time. Fractional seconds or a zone suffix make
      // the exact parse fail and yield null. strDate must not be null.
      strDate = strDate.Replace('T', ' ');
      if (DateTime.TryParseExact(strDate, "yyyy-MM-dd HH:mm:ss", null, System.Globalization.DateTimeStyles.None, out DateTime DT))
      {
        try
        {
          // SpecifyKind only labels the parsed value as UTC and does not shift it.
          Result = DateTime.SpecifyKind(DT, DateTimeKind.Utc);
        }
        catch { }
      }
      return Result;
    }

    public static string GetDateTimeString(DateTime? d)
    {
      // A missing value maps to the literal "now". Otherwise the output is the "T"-separated form
      // that GetDateTimeUTC parses.
      if (!d.HasValue)
        return "now";
      string strDate = d.Value.ToString("yyyy-MM-dd HH:mm:ss");
      strDate = strDate.Replace(' ', 'T');
      return strDate;
    }
  }
}
