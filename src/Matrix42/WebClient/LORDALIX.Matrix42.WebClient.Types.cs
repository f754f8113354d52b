// The helper types of cM42WebClient: the HTTP wrapper HttpEnh, the logon and user info results and the token payload.
using LORDALIX.Logging;
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace LORDALIX.Matrix42.WebClient
{
    /// <summary>
    /// Wraps the HttpClient of a cM42WebClient: resolves "./" URLs against the server and refreshes the bearer token before each request
    /// </summary>
    public class cM42Http
    {
        private readonly cM42WebClient Client;

        public cM42Http(cM42WebClient Client)
        {
            this.Client = Client;
        }

        private async Task<HttpClient> PrepareAsync(CancellationToken? Token)
        {
            await Client.TryRefreshHttp(Token);
            return Client.Http;
        }

        private Uri GetUri(string Url)
        {
            if (Url.StartsWith("./"))
                return new Uri(Client.Http.BaseAddress, Url);
            return new Uri(Url, UriKind.RelativeOrAbsolute);
        }

        public async Task<HttpResponseMessage> GetAsync(string Url, CancellationToken? Token = null)
        {
            var Http = await PrepareAsync(Token);
            return await Http.GetAsync(GetUri(Url), Token ?? CancellationToken.None);
        }

        public async Task<string> GetStringAsync(string Url, CancellationToken? Token = null)
        {
            var Http = await PrepareAsync(Token);
            return await Http.GetStringAsync(GetUri(Url), Token ?? CancellationToken.None);
        }

        public async Task<HttpResponseMessage> PostAsync(string Url, HttpContent Content, CancellationToken? Token = null)
        {
            var Http = await PrepareAsync(Token);
            return await Http.PostAsync(GetUri(Url), Content, Token ?? CancellationToken.None);
        }

        public async Task<HttpResponseMessage> PutAsync(string Url, HttpContent Content, CancellationToken? Token = null)
        {
            var Http = await PrepareAsync(Token);
            return await Http.PutAsync(GetUri(Url), Content, Token ?? CancellationToken.None);
        }
    }

    /// <summary>
    /// The error details of a failed request, as the client logs and reports them
    /// </summary>
    internal static class cM42HttpRequestExceptionExtensions
    {
        public static int GetHttpCode(this HttpRequestException E) => (int)(E.StatusCode ?? 0);

        public static string GetHtmlErrorMessage(this HttpRequestException E) => E.Message;
    }

    /// <summary>
    /// The result of a logon or a user info request
    /// </summary>
    public class cM42UserInfoResult
    {
        public cM42WebClient.eReason Reason = cM42WebClient.eReason.internalerror;
        public string UserInfo;
        public cM42UserUserInfo User;
        public string BearerToken;
        public DateTime BearerValidUntil;
    }

    /// <summary>
    /// The user as the server's userinfo answer describes it
    /// </summary>
    public class cM42UserUserInfo
    {
        public Guid? Id { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public Guid? ObjectID { get; set; }
        public string LoginName { get; set; }
    }

    /// <summary>
    /// The answer of the API token logon
    /// </summary>
    public class cApiAuthResult
    {
        public DateTime LifeTime { get; set; }
        public string RawToken { get; set; }
    }

    /// <summary>
    /// The answer of the windows logon: the redirect URI holds the access token in its fragment
    /// </summary>
    public class cM42WinLogonApiResult
    {
        public string RedirectUri { get; set; }
    }

    /// <summary>
    /// The payload of a Matrix42 access token (JWT)
    /// </summary>
    public class cM42TokenPayload
    {
        public DateTime dtExpiered;

        public static cM42TokenPayload GetAccessPayload(string AccessToken, bool logDetailed)
        {
            try
            {
                var Jwt = new JwtSecurityTokenHandler().ReadJwtToken(AccessToken);
                return new cM42TokenPayload() { dtExpiered = Jwt.ValidTo };
            }
            catch (Exception E)
            {
                if (logDetailed)
                    cLogManager.DefaultLogger.LogException(E);
            }
            return null;
        }
    }
}
