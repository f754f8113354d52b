/*
 * Runs the Citrix communication classes against a local stub that answers like the cloud service.
 * The stub hands out a token only for the right client credentials. Every later request must carry
 * the CwsAuth bearer and the customer header, and CVAD paths also need the site header. Monitor
 * lists are paged by $skip/$top, and one session list is chained by @odata.nextLink. The single
 * test logs on, reads the customer and site, reads CVAD machines and sessions, and pages monitor
 * users and machines two at a time. It ends by asking for a machine list after the server is gone.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LORDALIX.DataHistoryProvider.Tests.Foundation;
using LORDALIX.FASD.Communication.Citrix;
using LORDALIX.HTTP;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LORDALIX.DataHistoryProvider.Tests.Fasd
{
    public class CitrixCommunicationTests
    {
        /// <summary>
        /// A fresh tenant for each run; it is both a path segment of the token URL and the customer
        /// header value the stub requires, so a request built for any other tenant fails.
        /// </summary>
        private static readonly string Tenant = Guid.NewGuid().ToString("N");
        private const string SiteId = "6b5a7c2e-1f3d-4e8a-9c0b-2d4e6f8a0b1c";

        /// <summary>
        /// m2 has no DnsName, and the monitor machine list is expected to hold only the two named
        /// machines; with a page size of two they arrive as pages [m1, m2] and [m3].
        /// </summary>
        private static readonly JObject[] MonitorMachines = {
            JObject.Parse("{\"Id\":\"m1\",\"DnsName\":\"VDA01.acme.local\"}"),
            JObject.Parse("{\"Id\":\"m2\"}"),
            JObject.Parse("{\"Id\":\"m3\",\"DnsName\":\"VDA02.acme.local\"}") };
        /// <summary>
        /// Five users where Id 2 lacks a Sid, so a Sid counter over all pages reaches 4 only if
        /// paging goes on past that entry.
        /// </summary>
        private static readonly JObject[] MonitorUsers = Enumerable.Range(1, 5)
            .Select(i => JObject.Parse(i == 2 ? "{\"Id\":2}" : "{\"Id\":" + i + ",\"Sid\":\"S-1-5-21-" + i + "\"}")).ToArray();

        // the OData feed: $skip/$top paging as the Monitor service does it
        private static string Page(JObject[] Items, System.Net.HttpListenerRequest Request)
        {
            // Missing paging parameters give the whole list from the start; for example
            // $skip=4&$top=2 over the five users returns only Id 5.
            int Skip = int.Parse(Request.QueryString["$skip"] ?? "0"), Top = int.Parse(Request.QueryString["$top"] ?? "1000");
            return new JObject(new JProperty("value", new JArray(Items.Skip(Skip).Take(Top)))).ToString();
        }

        // answers as Citrix Cloud does: trust-service token, then CwsAuth requests per customer and site
        private static (int, string) CitrixCloud(System.Net.HttpListenerRequest Request, string Body)
        {
            string Path = Request.Url.AbsolutePath;
            if (Path == "/cctrustoauth2/" + Tenant + "/tokens/clients")
                return Body.Contains("client_id=api-client") && Body.Contains("client_secret=s3cret")
                    ? (200, "{\"access_token\":\"ctx-tok\",\"expires_in\":3600,\"token_type\":\"bearer\"}") : (401, "");
            if (Request.Headers["Authorization"] != "CwsAuth Bearer=ctx-tok" || Request.Headers["Citrix-CustomerId"] != Tenant)
                return (401, "");
            // Answered before the site check; another customer with no sites comes first, so the
            // expected customer name shows the client picks the entry whose Id is the tenant.
            if (Path == "/cvad/manage/Me")
                return (200, "{\"Customers\":[{\"Id\":\"other\",\"Sites\":[]},{\"Id\":\"" + Tenant + "\",\"Name\":\"Acme\",\"Sites\":[{\"Id\":\"" + SiteId + "\",\"Name\":\"Site 1\"}]}]}");
            if (Path.StartsWith("/cvad/") && Request.Headers["Citrix-InstanceId"] != SiteId)
                return (400, "");
            switch (Path)
            {
                // Names in mixed case, which the test expects back lower-cased.
                case "/cvad/manage/Machines": return (200, "{\"Items\":[{\"DnsName\":\"VDA01.ACME.local\"},{\"DnsName\":\"vda02.acme.local\"},{\"DnsName\":\"vda03.acme.local\"}]}");
                case "/cvad/manage/Sessions": return (200, "{\"Items\":[{\"Id\":\"s1\",\"Uid\":17,\"State\":\"Active\",\"StartTime\":\"2024-03-05T14:30:00Z\"}]}");
                case "/monitorodata/Machines": return (200, Page(MonitorMachines, Request));
                case "/monitorodata/Users": return (200, Page(MonitorUsers, Request));
                case "/monitorodata/Sessions":
                    // The first page links back to this server with $skiptoken=2; the follow-up
                    // request carries it and gets the last entry.
                    return Request.QueryString["$skiptoken"] == null
                        ? (200, "{\"value\":[{\"SessionKey\":\"a\"},{\"SessionKey\":\"b\"}],\"@odata.nextLink\":\"http://127.0.0.1:" + Request.Url.Port + "/monitorodata/Sessions?$skiptoken=2\"}")
                        : (200, "{\"value\":[{\"SessionKey\":\"c\"}]}");
            }
            return (404, "");
        }

        [Fact]
        public async Task CloudLogonSessionsMachinesAndMonitorScans()
        {
            // Declared outside the using block so it can still be called after the server is
            // disposed.
            cCitrixCommunicationSystem System;
            using (var Server = new cTestHttpServer(CitrixCloud))
            {
                var Cloud = new cCitrixCommunicationCloudBase(Server.Url);
                Assert.True(await Cloud.LogonAsync(new cOAuthLogonInfo() { Tenant = Tenant, ClientID = "api-client", ClientSecret = "s3cret" }));
                System = new cCitrixCommunicationSystem(Cloud, "Cloud");
                System.Monitor.MaxPageSize = 2;

                // customer and site from CVAD, rated against the machines the monitor reports
                var Customer = await System.ScanCustomerInfosAsync(CancellationToken.None);
                Assert.Equal("Acme", Customer.Name);
                Assert.Equal(new Guid(SiteId), Customer.PrimarySite.Id);
                Assert.True(Customer.PrimarySite.IsValid);
                // Scanning the customer leaves the site unset, so it is set here before the CVAD
                // calls that need the site header.
                Assert.Null(Cloud.SiteId);

                Cloud.SiteId = SiteId;
                Assert.Equal(new[] { "vda01.acme.local", "vda02.acme.local", "vda03.acme.local" }, await System.CVAD.GetMachineNamesAsync(CancellationToken.None));
                var Session = Assert.Single(await System.CVAD.GetSessionsAsync());
                Assert.Equal("Active", Session.State);
                Assert.Equal(new DateTime(2024, 3, 5, 14, 30, 0, DateTimeKind.Utc), Session.StartTime.Value.ToUniversalTime());

                // paged monitor scans go on past an entry the processor does not take
                Assert.Equal(4, await System.Monitor.ScanUsersAsync(new cCitrixCommunicationMonitor.ScanEntryCountProcessor("Sid"), CancellationToken.None));
                Assert.Equal(new[] { "vda01.acme.local", "vda02.acme.local" }, await System.Monitor.GetMachineNamesAsync(CancellationToken.None));

                // an OData list follows @odata.nextLink
                var Sessions = await System.Monitor.Request.RequestListAsync("Sessions?$select=SessionKey");
                Assert.Equal(new[] { "a", "b", "c" }, Sessions.Select(S => (string)S.Result.SessionKey));
            }
            // with the service gone, the machine list fails rather than coming back empty
            Assert.Null(await System.Monitor.GetMachineNamesAsync(CancellationToken.None));
        }
    }
}
