/*
 * Exercises the Matrix42 module on the fixture's collector against stubs/http. It covers a user's
 * tickets and an agent's roles, a ticket's whole lifecycle, the module's virtual tables and
 * selection table, and the cleanup of API tokens. Every test starts from ModuleAsync, which builds
 * the module, checks its connection and logs a separate web client on with the configured API key.
 * That client travels in the request info handed to the writing calls and the table reads. After
 * each change, TicketAsync reads the tickets back through a user's SID, so every step is judged by
 * what the server then reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LORDALIX.FASD.Base;
using LORDALIX.Matrix42.WebClient;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LORDALIX.DataHistoryProvider.Tests.Collector
{
    // Matrix42 jobs on the loaded collector (cAdScanFixture) against stubs/http; the licence keeps the
    // connector off, so the module is built here. The configured server speaks http (UseSSLDefault).
    [Collection("AD scan")]
    public class HttpM42JobsTests
    {
        /// <summary>
        /// SID of the account whose tickets are read. It is converted to bytes for the connector
        /// ids.
        /// </summary>
        private const string AnnaSid = "S-1-5-21-2847361904-1593472581-3917645328-1110";
        private readonly cAdScanFixture F;

        public HttpM42JobsTests(cAdScanFixture Fixture)
        {
            F = Fixture;
            // UseSSLDefault is static, so setting it here affects every client created afterwards
            // in the process, including the one ModuleAsync builds.
            cM42WebClient.UseSSLDefault = false;
        }

        private async Task<(cDataHistoryCollectorM42Wpm, cF4sdWebRequestInfo)> ModuleAsync()
        {
            Assert.True(F.Loaded);
            var Collector = F.Collector;
            var Module = new cDataHistoryCollectorM42Wpm(Collector);
            // connection check: API token logon and the F4SD web api's "is alive"
            Assert.True(await Module.ValidateConnectionAsync(true, CancellationToken.None));
            // the agent's own web client, logged on with the configured API token, as a request hands it on
            var Client = new cM42WebClient(Collector.InfrastructureConfig.M42Wpm.Server);
            // The password of the configured credential serves as the API key, and the logon must
            // report ok.
            Assert.Equal(cM42WebClient.eReason.ok, await Client.LogonWithApiKeyAsync(Collector.InfrastructureConfig.M42Wpm.Credential.NwCredential.Password));
            // Each call gets request info with a fresh random id.
            return (Module, new cF4sdWebRequestInfo("test", Guid.NewGuid().ToString()) { M42WebClient = Client });
        }

        /// <summary>
        /// The connector ids carry a random id plus the SID bytes. Single throws unless exactly one
        /// returned ticket has the wanted object id.
        /// </summary>
        private static async Task<cF4SDTicketSummary> TicketAsync(cDataHistoryCollectorM42Wpm Module, Guid Id) =>
            (await Module.GetTicketsFromSid(new cF4sdConnectorIds { Id = Guid.NewGuid(), sid = cDataHistoryCollectorActiveDirectory.GetByteArrayFromSid(AnnaSid) }, CancellationToken.None, null))
                .Single(T => T.TicketObjectId == Id);

        [Fact(Timeout = 120000)]
        public async Task TicketsAndRolesOfAUserAfterTheConnectionCheck()
        {
            var (Module, _) = await ModuleAsync();

            var Open = await TicketAsync(Module, new Guid("b7000000-0000-4000-8000-000000000001"));
            Assert.Equal("TCK000001", Open.Name);
            Assert.Equal("PC-0001", Open.AssetName);

            // Roles are read for a SID other than the ticket owner's, and exactly one role is
            // expected.
            var Agent = await Module.GetM42UserInfoAsync("S-1-5-21-2847361904-1593472581-3917645328-1301", CancellationToken.None);
            Assert.Equal("CORP\\helpdesk", Agent.User.LoginName);
            Assert.Equal("Service Desk Agent", Assert.Single(Agent.Roles).Name);
        }

        [Fact(Timeout = 120000)]
        public async Task TicketIsCreatedPausedForwardedClosedAndReopened()
        {
            var (Module, Request) = await ModuleAsync();
            var Ticket = new cApiM42Ticket { User = "Anna Berger", Summary = "Printer jam", DescriptionHtml = "<p>tray 2</p>", AffectedAsset = "PC-0001", Quickcall = new Guid("f5000000-0000-4000-8000-000000000001") };

            // The creation call returns the new ticket's id as text, which must parse as a Guid.
            Guid Id = Guid.Parse(await Module.CreateM42TicketAsync(Ticket, Request, 0, CancellationToken.None));
            var Created = await TicketAsync(Module, Id);
            Assert.Equal("Printer jam", Created.Summary);
            Assert.Equal("PC-0001", Created.AssetName);

            // Setting Ticket makes the same object address the created ticket. An empty string is
            // the success result of both update and pause.
            Ticket.Ticket = Id;
            Ticket.Summary = "Printer jams on tray 2";
            Ticket.AffectedAsset = "PC-0002";
            Assert.Equal("", await Module.UpdateM42TicketAsync(Ticket, Request, 0, CancellationToken.None));
            var Updated = await TicketAsync(Module, Id);
            Assert.Equal("Printer jams on tray 2", Updated.Summary);
            Assert.Equal("PC-0002", Updated.AssetName);
            // The value RemoveAffectedAssetEntry clears the asset instead of naming one, so
            // AssetName reads back null.
            Ticket.AffectedAsset = "RemoveAffectedAssetEntry";
            Assert.Equal("", await Module.UpdateM42TicketAsync(Ticket, Request, 0, CancellationToken.None));
            Assert.Null((await TicketAsync(Module, Id)).AssetName);

            Ticket.Comment = "waiting for the part";
            Ticket.ReminderDate = DateTime.UtcNow.AddDays(2);
            Ticket.DoNotEscalateWhilePaused = true;
            Ticket.Reason = 1;
            // After the pause the ticket reports StatusId 202. Forwarding to the role then moves
            // it to 201, and reopening after the close brings it back to 201.
            Assert.Equal("", await Module.PauseM42TicketAsync(Ticket, Request, 0, CancellationToken.None));
            Assert.Equal(202, (await TicketAsync(Module, Id)).StatusId);

            Ticket.ResponsibleRole = new Guid("00000000-0000-4000-8000-000000000003");
            // Forward, close and reopen are only checked for a non-null result. Each state change
            // is read back from the server right after.
            Assert.NotNull(await Module.ForwardM42TicketAsync(Ticket, Request, 0, CancellationToken.None));
            Assert.Equal(201, (await TicketAsync(Module, Id)).StatusId);

            Ticket.SolutionHtml = "<p>part replaced</p>";
            Assert.NotNull(await Module.CloseM42TicketAsync(Ticket, Request, 0, CancellationToken.None));
            Assert.Equal("Closed", (await TicketAsync(Module, Id)).Status);

            // The reopen reason travels in AdditionalValues under this dialog key, not in a
            // property of the ticket.
            Ticket.AdditionalValues["Dialog.CloseCase.ReopenReasonText"] = "jams again";
            Assert.NotNull(await Module.ReopenM42TicketAsync(Ticket, Request, 0, CancellationToken.None));
            Assert.Equal(201, (await TicketAsync(Module, Id)).StatusId);

            // The journal entry and the working time go to the same ticket after reopening. The
            // working time is passed as a double in a dictionary keyed by field name.
            Assert.NotNull(await Module.CreateM42JournalAsync(new cCreateJournalEntryInfo { ObjectId = Id, Comments = "called the user", EntryType = 2 }, Request, 0, CancellationToken.None));
            // working time is booked under the ticket's type (the TypeID of its fragment)
            Assert.True(await Module.AddWorkingTimesAsync(Id, new Dictionary<string, object> { { "NettoWorkingTime", 300.0 } }, Request, 0, CancellationToken.None));
        }

        [Fact(Timeout = 120000)]
        public async Task TicketTablesPickupListAndSelectionTableComeFromTheServer()
        {
            var (Module, Request) = await ModuleAsync();
            var Collector = F.Collector;
            // Four tables are read in one call. Ids supplies one entry per class: the ticket id,
            // the user's SID bytes and the computer's name.
            var Tables = new[] { "M42Wpm-Tickets", "M42Wpm-Ticket-History", "M42Wpm-Pickup-TicketStatus", "M42Wpm-User-NewTicket" }.Select(N => Collector.ClusterConfig.Tables[N]).ToList();
            var Ids = new Dictionary<enumFasdInformationClass, cF4sdConnectorIds> { { enumFasdInformationClass.Ticket, new cF4sdConnectorIds { Id = new Guid("b7000000-0000-4000-8000-000000000001") } },
                { enumFasdInformationClass.User, new cF4sdConnectorIds { sid = cDataHistoryCollectorActiveDirectory.GetByteArrayFromSid(AnnaSid) } },
                { enumFasdInformationClass.Computer, new cF4sdConnectorIds { name = "PC-0001" } } };

            // Results are keyed by table name.
            var Result = (await Module.GetTableResultsVirtualAsync(Tables, Ids, DateTime.UtcNow, 14, true, null, CancellationToken.None, Request, 0)).ToDictionary(T => T.Name);

            Assert.Equal("Outlook crashes at start", Result["M42Wpm-Tickets"].Columns["Summary"].Values.Single());
            // Only the first history entry is checked, and it must read Created.
            Assert.Equal("Created", Result["M42Wpm-Ticket-History"].Columns["Header"].Values.First());
            // the status pick list of state group 7, by position
            Assert.Equal(new object[] { "New", "In Progress", "Paused", "Closed" }, Result["M42Wpm-Pickup-TicketStatus"].Columns["name"].Values);
            // the user's new-ticket row: the user's SID and the link with its parameters
            var NewTicket = Result["M42Wpm-User-NewTicket"].Columns;
            // The new-ticket row's id is the user's SID in text form.
            Assert.Equal(AnnaSid, NewTicket["id"].Values.Single());
            // Only the end of the link is fixed, so any base address passes.
            Assert.EndsWith("/newticket?user=c5000000-0000-4000-8000-000000000002&asset=a5000000-0000-4000-8000-000000001201", (string)NewTicket["Link"].Values.Single());
            Assert.Equal(new object[] { "subject", "description" }, new[] { NewTicket["SubjectParameter"].Values.Single(), NewTicket["DescriptionParameter"].Values.Single() });

            // roles to forward to: shown for forwarding and in no queue
            var Roles = await Module.GetSelectionTableResultAsync(Collector.ClusterConfig.Tables["M42Wpm-Ticket-Roles"], new List<cF4sdIdentityEntry>(), "", 10, 0, Request, CancellationToken.None);
            Assert.Equal(new object[] { "Service Desk Agent", "2nd Level Support" }, Roles.Columns["Name"].Values);
        }

        [Fact(Timeout = 120000)]
        public async Task CleanupDeletesOnlyExpiredAgentApiTokens()
        {
            var (Module, Request) = await ModuleAsync();

            // After the cleanup, the tokens are read through the generic fragment list, filtered
            // by the F4SD name prefix and capped at 100 rows.
            await Module.CleanupApiTokensAsync(CancellationToken.None);

            var Tokens = (JArray)await Module.GetFragmentListAsync(new cDataFragmentsParams { Ddname = "PLSTSApiTokenBase", Columns = "Name", Where = "Name like 'F4SD%'", Pagesize = 100 }, Request, 0, CancellationToken.None);
            // Exactly one matching name may remain.
            Assert.Equal(new[] { "F4SD collector" }, Tokens.Select(T => (string)T["Name"]));
        }
    }
}
