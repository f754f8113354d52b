/*
 * Checks the NXQL client against StartEngine, a local server that answers /2/query and records
 * every request in a bag. It returns tab-separated rows for the device and user tables and 400
 * otherwise. One test sends a single query. The other runs three jobs through cNxqlOrchestration
 * and collects what each job's pre-, post- and error-processing callbacks receive.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using LORDALIX.HTTP;
using LORDALIX.Nexthink.NXQL;
using LORDALIX.Security;
using Xunit;

namespace LORDALIX.DataHistoryProvider.Tests.Foundation
{
    public class NxqlTests
    {
        /// <summary>An NXQL engine as the real one answers: /2/query with format, platform and query, CSV rows per queried table, 400 on a bad query.</summary>
        private static cTestHttpServer StartEngine(ConcurrentBag<string> Seen) => new cTestHttpServer((Req, Body) =>
        {
            string Query = Req.QueryString["query"];
            // Each entry joins path, format, platform, query and Authorization header with spaces,
            // the form the first test's StartsWith check relies on.
            Seen.Add(Req.Url.AbsolutePath + " " + Req.QueryString["format"] + " " + Req.QueryString["platform"] + " " + Query + " " + Req.Headers["Authorization"]);
            // Anything but a query starting with (select on /2/query gets 400 with a text body.
            if (Req.Url.AbsolutePath != "/2/query" || Query == null || !Query.StartsWith("(select"))
                return (400, "error: invalid query");
            if (Query.Contains("(from device"))
                return (200, "name\tos\nPC1\tWindows 11\nPC2\tWindows 10\n");
            if (Query.Contains("(from user"))
                return (200, "name\nalice\n");
            return (400, "error: unknown table");
        });

        [Fact]
        public async Task NxqlQueryReturnsTheEngineCsv()
        {
            var Seen = new ConcurrentBag<string>();
            using var Engine = StartEngine(Seen);
            var Cred = new cCredential() { User = "nx" };
            Cred.SetPassword("pw");
            var Http = new cHttpHelper(Engine.Url + "/2/query", Cred, true);

            var Result = await cNXQL.DoNxql(Http, "(select (name os) (from device))", CancellationToken.None);

            Assert.True(Result.IsOk);
            Assert.Equal("name\tos\nPC1\tWindows 11\nPC2\tWindows 10\n", Result.Result);
            // The client is expected to add format=csv and platform=windows to the query string
            // and to send Basic credentials.
            Assert.StartsWith("/2/query csv windows (select (name os) (from device)) Basic ", Assert.Single(Seen));
        }

        [Fact]
        public async Task OrchestrationRunsAllJobsAndHandsOnResultsAndErrors()
        {
            var Seen = new ConcurrentBag<string>();
            using var Engine = StartEngine(Seen);
            var Results = new ConcurrentDictionary<string, string>();
            var Orchestration = new cNxqlOrchestration("test");
            // The foreach variables are fresh for each pass, so every job's callbacks write under
            // their own Name.
            foreach (var (Name, EngineName, Query) in new[] { ("devices", "e1", "(select (name os) (from device))"), ("users", "e1", "(select (name) (from user))"), ("broken", "e2", "(select (name) (from nothing))") })
                Orchestration.AddJob(new cNxqlJobData(Name)
                {
                    Engine = EngineName,
                    NxqlQuery = Query,
                    HttpHelper = new cHttpHelper(Engine.Url + "/2/query", null, false),
                    PreProcessing = (C, T) => { Results[Name + ".pre"] = "x"; return Task.CompletedTask; },
                    PostProcessing = (C, T) => { Results[Name] = C; return Task.CompletedTask; },
                    ErrorProcessing = (C, T) => { Results[Name + ".error"] = C; return Task.CompletedTask; }
                });

            var Run = Orchestration.ProcessAsync(CancellationToken.None);
            // Racing the run against a 20-second delay turns a hang into a failed assertion
            // instead of a stuck test.
            Assert.Same(Run, await Task.WhenAny(Run, Task.Delay(20000)));

            Assert.Equal(3, Seen.Count);
            Assert.Equal("name\nalice\n", Results["users"]);
            Assert.StartsWith("name\tos\nPC1", Results["devices"]);
            // The 400 body reaches ErrorProcessing as its first argument, and PostProcessing is
            // expected not to run for that job.
            Assert.Equal("error: unknown table", Results["broken.error"]);
            Assert.False(Results.ContainsKey("broken"));
            Assert.True(Results.ContainsKey("devices.pre"));
        }
    }
}
