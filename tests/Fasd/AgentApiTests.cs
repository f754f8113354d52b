/*
 * Runs the agent API helper against a local HTTP server whose handler answers like the agent
 * service. A form-encoded token request with the right client id and secret yields a bearer token,
 * and every later request must carry that token. The test is one ordered sequence: the failed and
 * then the successful logon come first because all other calls need the token. Then it covers
 * online status, a direct connection from begin to end, the script list, a script run and the
 * status of the task that run returns.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LORDALIX.DataHistoryProvider.Tests.Foundation;
using LORDALIX.FASD.Base;
using LORDALIX.FASD.Communication.Agent;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LORDALIX.DataHistoryProvider.Tests.Fasd
{
    public class AgentApiTests
    {
        /// <summary>
        /// The begin route returns this id, and the status and end routes match it literally in
        /// their paths, so all three must keep the same value.
        /// </summary>
        private static readonly Guid ConnectionId = new Guid("0f8fad5b-d9cb-469f-a165-70867728950e");

        // answers as the client agent API does: a client-credentials token, then bearer requests
        private static (int, string) AgentApi(System.Net.HttpListenerRequest Request, string Body)
        {
            // Routing uses only the path and the method, so the query string never picks a case;
            // it is checked on its own below.
            string Path = Request.Url.AbsolutePath;
            if (Path == "/connect/token")
                return Body.Contains("client_id=helpdesk") && Body.Contains("client_secret=s3cret")
                    ? (200, "{\"access_token\":\"tok-1\",\"expires_in\":3600,\"token_type\":\"Bearer\"}") : (401, "");
            // Any request other than the token request without the exact bearer header gets 401,
            // so a helper that skips or loses the token fails every call.
            if (Request.Headers["Authorization"] != "Bearer tok-1")
                return (401, "");
            // A request with no orgCode passes, but any orgCode other than 7 gets 404, which is
            // how GetOnlineStatusAsync(8, 42) comes back null.
            if (Request.QueryString["orgCode"] != null && Request.QueryString["orgCode"] != "7")
                return (404, "");
            switch (Request.HttpMethod + " " + Path)
            {
                case "GET /lordalix/endpoints/42/status": return (200, "{\"isOnline\":true,\"lastAction\":\"2024-03-05T14:30:00Z\"}");
                case "GET /lordalix/endpoints/42/accounts/5/status": return (200, "{\"isOnline\":false}");
                case "POST /lordalix/directconnections/begin":
                    var Json = JObject.Parse(Body);
                    // The begin body is checked field by field, so the helper must send orgCode 7
                    // and deviceCode 42 in JSON, or it gets 400.
                    return ((int)Json["orgCode"] == 7 && (int)Json["deviceCode"] == 42) ? (200, "{\"id\":\"" + ConnectionId + "\",\"status\":1}") : (400, "");
                // The case label is a compile-time constant made by concatenation and must spell
                // out the same GUID as ConnectionId.
                case "GET /lordalix/directconnections/" + "0f8fad5b-d9cb-469f-a165-70867728950e/status": return (200, "2");
                case "POST /lordalix/directconnections/" + "0f8fad5b-d9cb-469f-a165-70867728950e/end": return (204, "");
                case "GET /lordalix/scripts": return (200, "[{\"code\":3,\"name\":\"Clear recycle bin\",\"type\":1,\"orgCode\":7},{\"code\":4,\"name\":\"Disk cleanup\",\"type\":2}]");
                case "POST /lordalix/scripts/run":
                    var Run = JArray.Parse(Body)[0];
                    // The response echoes the scriptCode and the first endpoint's deviceCode and
                    // fixes taskCode at 99, which the task status route below expects.
                    return (200, "[{\"scriptCode\":" + Run["scriptCode"] + ",\"revisionCode\":11,\"taskCode\":99,\"deviceCode\":" + Run["endpoints"][0]["deviceCode"] + "}]");
                case "GET /lordalix/tasks/99/status": return (200, "{\"status\":2}");
            }
            // Unknown routes, including the status of any other connection id, end here with 404.
            return (404, "");
        }

        [Fact]
        public async Task AgentApiHelperTalksToTheAgentService()
        {
            using (var Server = new cTestHttpServer(AgentApi))
            {
                var Helper = new cAgentApiHelper();
                // With the wrong secret the token endpoint answers 401, and LogonAsync must report
                // false rather than throw.
                Assert.False(await Helper.LogonAsync(new cAgentApiConfiguration() { LogonUrl = Server.Url + "/", ApiUrl = Server.Url, ClientId = "helpdesk", ClientSecret = "wrong" }));
                Assert.True(await Helper.LogonAsync(new cAgentApiConfiguration() { LogonUrl = Server.Url + "/", ApiUrl = Server.Url, ClientId = "helpdesk", ClientSecret = "s3cret", OrganizationCode = 7 }));

                var Online = await Helper.GetOnlineStatusAsync(7, 42);
                Assert.True(Online.IsOnline);
                Assert.False((await Helper.GetOnlineStatusAsync(7, 42, 5)).IsOnline);
                // Organisation 8 hits the orgCode check and gets 404, which the helper turns into
                // null.
                Assert.Null(await Helper.GetOnlineStatusAsync(8, 42));

                Guid Id = await Helper.ActivateDirectConnection(7, 42);
                Assert.Equal(ConnectionId, Id);
                Assert.Equal(enumDirectConnectionStatus.Connected, await Helper.GetDirectConnectionStatus(Id));
                Assert.True(await Helper.StopDirectConnection(Id));
                // A random id falls through to 404, and the helper maps that to Disconnected
                // rather than failing.
                Assert.Equal(enumDirectConnectionStatus.Disconnected, await Helper.GetDirectConnectionStatus(Guid.NewGuid()));

                List<cAgentGetScriptResult> Scripts = await Helper.GetScripts();
                Assert.Equal(new[] { "Clear recycle bin", "Disk cleanup" }, Scripts.ConvertAll(S => S.Name));
                // The second script carries no orgCode and its type value maps to userContext.
                Assert.Equal(enumScriptType.userContext, Scripts[1].Type);

                // Run.Id is the echoed scriptCode 3 and Run.DeviceId the echoed 42, and its TaskId
                // of 99 is what the task status route answers with Finished.
                var Run = await Helper.RunSingleScript(Scripts[0].Id, 7, 42);
                Assert.Equal(3, Run.Id);
                Assert.Equal(42, Run.DeviceId);
                Assert.Equal(enumAgentTaskStatus.Finished, await Helper.GetTaskStatus(Run.TaskId));
            }
        }
    }
}
