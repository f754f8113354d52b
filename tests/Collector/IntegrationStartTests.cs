// Jobs through the collector as cDataHistoryProviderStart creates it: the licence gate of
// the connectors and the relation providers the program registers. The shipped Config/ is loaded
// without the server environment check, so no stand-in has to run.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LORDALIX.DataHistoryProvider.Base.Modules.Citrix;
using LORDALIX.FASD.Base;
using LORDALIX.FASD.Licensing;
using LORDALIX.FASD.Security;
using LORDALIX.XML;
using Xunit;

namespace LORDALIX.DataHistoryProvider.Tests.Collector
{
    /// <summary>
    /// The tests that load the configuration as the start does run one after the other and after
    /// the parallel ones: the loader shares static state (the well-known SQL statements) and one of
    /// them puts a file where the loader looks first.
    /// </summary>
    [CollectionDefinition("integ-start", DisableParallelization = true)]
    public class IntegrationStartCollection { }

    public static class cIntegrationStart
    {
        /// <summary>The steps of cDataHistoryProviderStart up to the loaded configuration.</summary>
        public static async Task<(cDataHistoryCollector Collector, bool Loaded, List<string> Messages)> StartAsync()
        {
            var Assembly = typeof(cDataHistoryProviderStart).Assembly;
            FasdSecurity.Init();
            cF4SDLicense.CheckLicense(null, null);
            DataHistorySqlHelper.Initialize(Assembly);
            cXmlParser.XsdAssembly = Assembly;
            var Messages = new List<string>();
            var Collector = new cDataHistoryCollector(M => { lock (Messages) Messages.Add(M.Message); });
            using (var Cancel = new CancellationTokenSource(TimeSpan.FromSeconds(30)))
            {
                bool Loaded = await Collector.LoadConfigurationAsync(false, false, Cancel.Token, null, 0, Assembly);
                return (Collector, Loaded, Messages);
            }
        }

        /// <summary>Fails at once when the configured history database server ("host,port") does not answer.</summary>
        public static void RequireHistoryDb(cDataHistoryCollector Collector)
        {
            string Server = Collector.InfrastructureConfig.HistoryDB.Connection.Server;
            bool Up;
            using (var Client = new System.Net.Sockets.TcpClient())
            {
                try { Up = Client.ConnectAsync(Server.Split(',')[0], int.Parse(Server.Split(',')[1])).Wait(TimeSpan.FromSeconds(2)); }
                catch (AggregateException) { Up = false; }
            }
            Assert.True(Up, "the SQL Server stand-in (stubs/sqlserver, started by .ci/run) does not answer on " + Server);
        }
    }

    [Collection("integ-start")]
    public class IntegrationStartTests
    {
        [Fact]
        public async Task WithoutLicenceMatrix42NexthinkAndCitrixStayOffWhileAdAndAgentRun()
        {
            var (Collector, Loaded, Messages) = await cIntegrationStart.StartAsync();
            Assert.True(Loaded, string.Join("\n", Messages));

            // the shipped configuration asks for all three connectors ...
            Assert.NotNull(Collector.InfrastructureConfig.M42Wpm);
            Assert.NotNull(Collector.InfrastructureConfig.Nexthink);
            Assert.NotNull(Collector.InfrastructureConfig.Citrix);
            // ... the intrinsic licence holds none of them
            Assert.Null(Collector.M42WpmCollector);
            Assert.Null(Collector.NxqlCollector);
            Assert.Null(Collector.CitrixCollector);
            Assert.DoesNotContain(enumDataHistoryOrigin.M42Wpm, Collector.Connectors.Keys);
            Assert.DoesNotContain(enumDataHistoryOrigin.NexthinkNxql, Collector.Connectors.Keys);
            Assert.DoesNotContain(enumDataHistoryOrigin.Citrix, Collector.Connectors.Keys);
            // the connectors that run are the AD one (also for Intune) and the client agent
            Assert.Same(Collector.ActiveDirectory, Collector.Connectors[enumDataHistoryOrigin.ActiveDirectory]);
            Assert.Same(Collector.F4sdAgent, Collector.Connectors[enumDataHistoryOrigin.F4sdAgent]);
            Assert.All(Collector.Connectors.Values, M => Assert.True(M == Collector.ActiveDirectory || M == Collector.F4sdAgent, M.Name));
            Assert.True(cF4SDLicense.Instance.Modules.ContainsKey(Collector.ActiveDirectory.LicenseId));
            Assert.True(cF4SDLicense.Instance.Modules.ContainsKey(Collector.F4sdAgent.LicenseId));
            Assert.False(cF4SDLicense.Instance.Modules.ContainsKey(new Guid(cDataHistoryCollectorCitrix.constLicenseId)));
        }

        [Fact]
        public async Task RelationsComeOnlyFromTheRegisteredConnectorsOfTheClass()
        {
            var (Collector, Loaded, Messages) = await cIntegrationStart.StartAsync();
            Assert.True(Loaded, string.Join("\n", Messages));
            var Ids = new List<cF4sdConnectorIds> { new cF4sdConnectorIds { Id = Guid.NewGuid(), infoClass = enumFasdInformationClass.User } };

            // the load registered the collector itself, but no unlicensed connector: no class has
            // a provider, and asking does not turn back on the collector
            Assert.Empty(Collector.GetSupportedInformationClasses());
            Assert.Empty((await Collector.GetRelationsAsync(Ids, enumFasdInformationClass.User, 7)).Relations);

            // a Citrix connector built behind the licence check and registered (twice) serves its class
            var Citrix = new cDataHistoryCollectorCitrix(Collector);
            Collector.RegisterSearchRelationProvider(Citrix);
            Collector.RegisterSearchRelationProvider(Citrix);
            Assert.Equal(new[] { enumFasdInformationClass.VirtualSession }, Collector.GetSupportedInformationClasses());
            // it has no session of this user (no Citrix id, no connection): no relation, no error
            Assert.Empty((await Collector.GetRelationsAsync(Ids, enumFasdInformationClass.VirtualSession, 7)).Relations);
        }
    }
}
