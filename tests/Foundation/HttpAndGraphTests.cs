/*
 * Checks cHttpHelper against a local test server, then cMsGraphBase against cGraphService.
 * cGraphService answers token requests, the application lookup, a user who is refused once, and a
 * user list spread over two pages. While it lives, it sets LORDALIX_MSGRAPH_URL to its server and
 * restores the old value on Dispose. Its Tokens and UserRequests counters let the tests tell
 * renewals from retries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LORDALIX.HTTP;
using LORDALIX.MsGraph;
using LORDALIX.Security;
using Xunit;

namespace LORDALIX.DataHistoryProvider.Tests.Foundation
{
    // not in parallel with the jobs that use LORDALIX_MSGRAPH_URL (it points the variable at its own server)
    [Collection("integ-start")]
    public class HttpAndGraphTests
    {
        [Fact]
        public async Task HttpHelperGetsWithBasicAndPostsWithBearer()
        {
            var Seen = new List<string>();
            using var Server = new cTestHttpServer((Req, Body) =>
            {
                // Each line records method, path with query, Authorization header and body; the
                // lock guards the list because requests are handled on the server's own task.
                lock (Seen) Seen.Add(Req.HttpMethod + " " + Req.Url.PathAndQuery + " " + Req.Headers["Authorization"] + " " + Body);
                return (Req.HttpMethod == "GET" ? 200 : 201, "{\"ok\":true}");
            });
            var Cred = new cCredential() { User = "reader@LAB" };
            Cred.SetPassword("pw");

            var Get = await new cHttpHelper(Server.Url + "/api/", Cred, true).GetHttpJson("items?id=1", 5000, CancellationToken.None);
            var Post = await new cHttpHelper(Server.Url + "/api/", null, false) { BearerToken = "tok" }.PostJsonAsync("items", "{\"a\":1}", 5000, CancellationToken.None);

            Assert.True(Get.IsOk);
            Assert.Equal("{\"ok\":true}", Get.Result);
            Assert.Equal(HttpStatusCode.Created, Post.Status);
            // The expected header is Basic plus the Base64 of the Latin-1 bytes of user:password;
            // the trailing space stands for the empty GET body.
            Assert.Equal("GET /api/items?id=1 Basic " + Convert.ToBase64String(Encoding.Latin1.GetBytes("reader@LAB:pw")) + " ", Seen[0]);
            Assert.Equal("POST /api/items Bearer tok {\"a\":1}", Seen[1]);
        }

        /// <summary>A Graph logon endpoint and Graph API as the real service answers them: tokens, the application, a user that is forbidden once, a paged user list.</summary>
        private sealed class cGraphService : IDisposable
        {
            public readonly cTestHttpServer Server;
            public int Tokens = 0;
            public int UserRequests = 0;
            public List<string> Auth = new List<string>();
            private readonly string OldUrl = Environment.GetEnvironmentVariable("LORDALIX_MSGRAPH_URL");

            public cGraphService(int ExpiresIn)
            {
                Server = new cTestHttpServer((Req, Body) =>
                {
                    string Path = Req.Url.AbsolutePath;
                    if (Path == "/tenant1/oauth2/v2.0/token")
                    {
                        // A wrong secret gets 401 without counting a token, so Tokens counts only
                        // successful logons and renewals.
                        if (!Body.Contains("client_secret=secret1")) return (401, "{\"error\":\"invalid_client\"}");
                        int N = Interlocked.Increment(ref Tokens);
                        // expires_in comes from the constructor: 1 second makes each token stale
                        // almost at once, while 3600 keeps it for the whole test. The access token
                        // is tokenN for the Nth issue.
                        return (200, "{\"token_type\":\"Bearer\",\"expires_in\":" + ExpiresIn + ",\"access_token\":\"token" + N + "\"}");
                    }
                    lock (Auth) Auth.Add(Req.Headers["Authorization"]);
                    if (Path == "/v1.0/applications")
                        return (200, "{\"value\":[{\"id\":\"a1\",\"appId\":\"client1\",\"displayName\":\"DHP\"}]}");
                    if (Path == "/v1.0/users/u1")
                        return Interlocked.Increment(ref UserRequests) == 1 ? (403, "{}") : (200, "{\"id\":\"u1\",\"displayName\":\"User One\"}");
                    if (Path == "/v1.0/users")
                    {
                        string Skip = Req.QueryString["$skiptoken"];
                        if (Skip == null)
                            return (200, "{\"value\":[{\"id\":\"1\"},{\"id\":\"2\"}],\"@odata.nextLink\":\"" + Server.Url + "/v1.0/users?$skiptoken=2\"}");
                        return (200, "{\"value\":[{\"id\":\"3\"}]}");
                    }
                    return (404, "{}");
                });
                Environment.SetEnvironmentVariable("LORDALIX_MSGRAPH_URL", Server.Url);
            }

            public void Dispose()
            {
                Environment.SetEnvironmentVariable("LORDALIX_MSGRAPH_URL", OldUrl);
                Server.Dispose();
            }
        }

        private static cMsGraphLogonInfo LogonInfo(string Secret) => new cMsGraphLogonInfo() { Tenant = "tenant1", ClientID = "client1", ClientSecret = Secret };

        [Fact]
        public async Task ApiLogonRenewsItsTokenAndRetriesAForbiddenStatus()
        {
            using var Service = new cGraphService(1);
            var Graph = new cMsGraphBase();

            Assert.False(await Graph.LogonAsync(LogonInfo("wrong")));
            Assert.Equal(HttpStatusCode.Unauthorized, Graph.LastHttpErrorCode);
            Assert.True(await Graph.LogonAsync(LogonInfo("secret1")));
            Assert.Equal("client1", Graph.Me.AppID);
            // With expires_in set to 1, waiting a second lets the logon token expire before the
            // request.
            await Task.Delay(1000);
            var User = await Graph.RequestAsync("users/u1", retryForbidden: true);

            Assert.Equal("User One", User.DisplayName);
            // Two user requests are one 403 and one retry. Two tokens mean a new token was fetched
            // after logon, and the last header shows token2 was the one used.
            Assert.Equal(2, Service.UserRequests);
            Assert.Equal(2, Service.Tokens);
            Assert.Equal("Bearer token2", Service.Auth.Last());
        }

        [Fact]
        public async Task GraphRequestFailsOnForbiddenWithoutRetryAndReadsPagedLists()
        {
            using var Service = new cGraphService(3600);
            var Graph = new cMsGraphBase();
            Assert.True(await Graph.LogonAsync(LogonInfo("secret1")));

            Assert.Null(await Graph.RequestAsync("users/u1"));
            Assert.Equal(HttpStatusCode.Forbidden, Graph.LastHttpErrorCode);
            var All = await Graph.RequestListAsync("users");
            var First = await Graph.RequestListAsync("users", loadPaged: true);

            // Without loadPaged the list follows nextLink to the end, giving ids 1, 2 and 3. With
            // it, only the first page of 2 is read until RequestNextAsync fetches the rest.
            Assert.Equal(new[] { "1", "2", "3" }, All.Select(R => R.ID));
            Assert.Equal(2, First.Count);
            Assert.True(First.hasRemaining);
            Assert.True(await Graph.RequestNextAsync(First));
            Assert.Equal(3, First.Count);
            Assert.False(First.hasRemaining);
            // With a one-hour lifetime the logon token serves every request, so only one token is
            // issued.
            Assert.Equal(1, Service.Tokens);
        }
    }
}
