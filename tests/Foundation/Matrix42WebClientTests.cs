/*
 * Runs cM42WebClient against a local stub server that issues unsigned JWTs for API keys and
 * accepts only bearers it issued itself. One test covers a wrong key, a right key, user info, a
 * data query, a fragment list and a journal entry. The other logs on with a key whose lifetime has
 * already passed and checks that the client renews the bearer before its next call. It also checks
 * that a bearer logon reads its validity from the token itself.
 */
using System;
using System.Collections.Concurrent;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LORDALIX.Matrix42.WebClient;
using Xunit;

namespace LORDALIX.DataHistoryProvider.Tests.Foundation
{
    public class Matrix42WebClientTests
    {
        private static readonly Guid UserId = Guid.NewGuid();

        /// <summary>
        /// No signing credentials are given, so the token is unsigned; it is valid from a minute
        /// ago until Expires, and the claim n carries its issue number.
        /// </summary>
        private static string NewJwt(int N, DateTime Expires) =>
            new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken("m42", "dhp", new[] { new System.Security.Claims.Claim("n", N.ToString()) }, DateTime.UtcNow.AddMinutes(-1), Expires));

        /// <summary>A Matrix42 server as the real one answers: API-token logon (key "key1" for an hour, "short" already expired), user info, a data query, a fragment list and the journal, each only with a valid bearer.</summary>
        private sealed class cM42Service : IDisposable
        {
            public readonly cTestHttpServer Server;
            /// <summary>
            /// Every issued token with its issue number; only tokens held here pass the bearer
            /// check.
            /// </summary>
            public readonly ConcurrentDictionary<string, int> Tokens = new ConcurrentDictionary<string, int>();
            public readonly ConcurrentQueue<string> Journal = new ConcurrentQueue<string>();
            /// <summary>
            /// One hour ahead, less the sub-second ticks read from the clock.
            /// </summary>
            public readonly DateTime Expires = DateTime.UtcNow.AddHours(1).AddTicks(-(DateTime.UtcNow.Ticks % TimeSpan.TicksPerSecond));
            private int Count = 0;

            public cM42Service()
            {
                Server = new cTestHttpServer((Req, Body) =>
                {
                    // Lower-cased, so routes match in any case, for example the client's
                    // SPSUserClassBase fragment path.
                    string Path = Req.Url.AbsolutePath.ToLowerInvariant();
                    string Bearer = Req.Headers["Authorization"]?.Replace("Bearer ", "");
                    // The API key is sent as the bearer of this POST; an unknown key gets a 500
                    // with a security exception type, which the client reports as unauthorized.
                    if (Path == "/m42services/api/apitoken/generateaccesstokenfromapitoken" && Req.HttpMethod == "POST")
                    {
                        if (Bearer != "key1" && Bearer != "short") return (500, "{\"ExceptionType\":\"securityexception\"}");
                        // key1 lives until Expires and short ended a minute ago; the JWT itself
                        // runs five minutes past that reported lifetime.
                        DateTime LifeTime = Bearer == "key1" ? Expires : DateTime.UtcNow.AddMinutes(-1);
                        string Jwt = NewJwt(Interlocked.Increment(ref Count), LifeTime.AddMinutes(5));
                        Tokens[Jwt] = Count;
                        return (200, "{\"RawToken\":\"" + Jwt + "\",\"LifeTime\":\"" + LifeTime.ToString("o") + "\"}");
                    }
                    // Every other path needs a bearer issued above, otherwise it gets a 401.
                    if (Bearer == null || !Tokens.ContainsKey(Bearer)) return (401, "");
                    if (Path == "/m42services/api/userinfo")
                        return (200, "{\"Id\":\"" + UserId + "\",\"FirstName\":\"Ada\",\"LastName\":\"Lovelace\",\"ObjectID\":\"" + UserId + "\",\"LoginName\":\"LAB\\\\ada\"}");
                    if (Path == "/m42services/api/dataquery/q1")
                        return (200, "[{\"Name\":\"PC1\"}]");
                    if (Path == "/m42services/api/data/fragments/spsuserclassbase")
                        return (200, "[{\"Name\":\"Ada\"}]");
                    if (Path == "/m42services/api/journal/add" && Req.HttpMethod == "POST")
                    {
                        Journal.Enqueue(Body);
                        return (200, "");
                    }
                    return (404, "");
                });
            }

            public string Host => "127.0.0.1:" + Server.Port;

            public void Dispose() => Server.Dispose();
        }

        [Fact]
        public async Task ApiKeyLogonThenUserInfoDataQueryAndJournal()
        {
            using var Service = new cM42Service();
            using var Client = new cM42WebClient(Service.Host, null, false);

            Assert.Equal(cM42WebClient.eReason.unauthorized, await Client.LogonWithApiKeyAsync("wrong"));
            Assert.Equal(cM42WebClient.eReason.ok, await Client.LogonWithApiKeyAsync("key1"));
            var Info = await Client.GetUserInfoAsync();
            var Data = await Client.GetDataQueryDataStringAsync("q1");
            Assert.True(await Client.SendJournalEntry("{\"Text\":\"checked\"}"));

            // The client holds the first issued token.
            Assert.Equal(1, Service.Tokens[Client.BearerToken]);
            // The client's lifetime lies before the reported one, yet more than half an hour
            // ahead.
            Assert.True(Client.BearerLifeTime < Service.Expires && Client.BearerLifeTime > DateTime.UtcNow.AddMinutes(30));
            Assert.Equal(cM42WebClient.eReason.ok, Info.Reason);
            Assert.Equal(UserId, Info.User.Id);
            Assert.Equal("LAB\\ada", Info.User.LoginName);
            Assert.Equal("[{\"Name\":\"PC1\"}]", Data);
            // a fragment list without options reads the whole list
            Assert.Equal("[{\"Name\":\"Ada\"}]", await Client.GetFragmentListAsync("SPSUserClassBase", CancellationToken.None));
            Assert.Equal("{\"Text\":\"checked\"}", Assert.Single(Service.Journal));
            // An unknown query gets a 404, and the client returns null.
            Assert.Null(await Client.GetDataQueryDataStringAsync("unknown"));
        }

        [Fact]
        public async Task ExpiredBearerIsRenewedAndBearerLogonReadsTheTokenExpiry()
        {
            using var Service = new cM42Service();
            using var Client = new cM42WebClient(Service.Host, null, false);
            // Logon succeeds even though the reported lifetime has already passed.
            Assert.Equal(cM42WebClient.eReason.ok, await Client.LogonWithApiKeyAsync("short"));
            string First = Client.BearerToken;

            // This call finds the bearer's lifetime past and logs on again, as the second token
            // number below shows.
            var Info = await Client.GetUserInfoAsync();
            var Logon = await cM42WebClient.LogonBearer(Service.Host, Client.BearerToken, CancellationToken.None, null, false);

            Assert.Equal(cM42WebClient.eReason.ok, Info.Reason);
            Assert.NotEqual(First, Client.BearerToken);
            Assert.Equal(2, Service.Tokens[Client.BearerToken]);
            Assert.Equal(cM42WebClient.eReason.ok, Logon.Reason);
            // The bearer logon takes the JWT's ValidTo, five minutes past the lifetime the server
            // reported.
            Assert.Equal(new JwtSecurityTokenHandler().ReadJwtToken(Client.BearerToken).ValidTo, Logon.BearerValidUntil);
        }
    }
}
