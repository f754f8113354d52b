// The AD scan jobs from the program's start: the collector loads Config/ as cDataHistoryProviderStart
// does and scans the LDAP stand-in (stubs/ldap, slapd on 127.0.0.1:3389) into the history database
// (SQL Server stand-in, stubs/sqlserver on 127.0.0.1,14330); .ci/run starts both.
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using LORDALIX.FASD.Base;
using LORDALIX.FASD.Licensing;
using LORDALIX.FASD.Security;
using LORDALIX.Logging;
using LORDALIX.XML;
using Xunit;

namespace LORDALIX.DataHistoryProvider.Tests.Collector
{
    /// <summary>
    /// The collector as the start creates it, after one AD scan. Test classes that scan the
    /// directory or read what it wrote join the collection "AD scan", so no two scans overlap.
    /// </summary>
    public class cAdScanFixture : IAsyncLifetime
    {
        /// <summary>
        /// Shared by every test class of the collection; the Citrix tests put their module into its
        /// Connectors and remove it again, and QueryAsync reads the history database through its
        /// mainDbConnection.
        /// </summary>
        public cDataHistoryCollector Collector;
        /// <summary>
        /// False when the configuration load returns false; the scan is then skipped, so Scanned
        /// stays false as well.
        /// </summary>
        public bool Loaded;
        public bool Scanned;
        /// <summary>What the program logged while the fixture loaded and scanned.</summary>
        public string ScanLog;

        /// <summary>
        /// Runs once for the whole collection before its first test: program-wide setup,
        /// configuration load and directory scan, with the default logger writing to a temporary
        /// file whose text ends up in ScanLog. An exception from the load or scan still fails the
        /// fixture, as the finally block only restores and closes the logger.
        /// </summary>
        public async Task InitializeAsync()
        {
            // The same program assembly is handed to the SQL helper, the XML parser and the
            // configuration load.
            var Assembly = typeof(cDataHistoryProviderStart).Assembly;
            FasdSecurity.Init();
            cF4SDLicense.CheckLicense(null, null);
            DataHistorySqlHelper.Initialize(Assembly);
            cXmlParser.XsdAssembly = Assembly;
            Collector = new cDataHistoryCollector();
            // A fresh GUID in the file name gives each fixture its own log, so ScanLog holds only
            // this load and scan.
            string LogFile = Path.Combine(Path.GetTempPath(), "dhp-adscan-" + Guid.NewGuid().ToString("N") + ".log");
            var Log = cLogManagerFile.Create(LogFile);
            // The previous default logger is kept so the finally block can put it back; meanwhile
            // program code logging through the default logger writes into LogFile.
            var OldLogger = cLogManager.DefaultLogger;
            cLogManager.DefaultLogger = Log.GetLogger();
            try
            {
                // One two-minute token covers load and scan together, so a slow load leaves less
                // time for the scan.
                using (var Cancel = new CancellationTokenSource(TimeSpan.FromMinutes(2)))
                {
                    Loaded = await Collector.LoadConfigurationAsync(true, false, Cancel.Token, null, 0, Assembly);
                    if (Loaded) Scanned = await Collector.ActiveDirectory.DoScanAsync(true, false, null, 0, Cancel.Token);
                }
            }
            finally
            {
                // Restored even when the load throws, so the rest of the test run logs as before;
                // the file is read back only after Close.
                cLogManager.DefaultLogger = OldLogger;
                Log.Close();
            }
            ScanLog = File.ReadAllText(LogFile);
        }

        /// <summary>
        /// Nothing is torn down: the rows the scans wrote stay in the history database.
        /// </summary>
        public Task DisposeAsync() => Task.CompletedTask;

        /// <summary>The rows of one SELECT on the history database, through the program's SQL helper.</summary>
        public async Task<List<object[]>> QueryAsync(string Sql, Dictionary<string, object> Params = null)
        {
            var Rows = new List<object[]>();
            // Each call opens its own connection and disposes it together with the reader; Params
            // may be null for statements without parameters.
            using (var Conn = new cDbConnection(Collector.mainDbConnection))
            using (var Reader = await DataHistorySqlHelper.GetDataReaderAsync(Conn.Connection, Sql, Params, CancellationToken.None))
            {
                while (await Reader.ReadAsync())
                {
                    var Row = new object[Reader.FieldCount];
                    Reader.GetValues(Row);
                    // GetValues fills the row in column order; DBNull becomes null so tests can
                    // compare absent values with null.
                    Rows.Add(Row.Select(V => V is DBNull ? null : V).ToArray());
                }
            }
            // An empty list when nothing matches, which makes Single() in the tests throw.
            return Rows;
        }
    }

    /// <summary>
    /// xUnit creates one cAdScanFixture for all classes with this collection name and runs them one
    /// after another, so the scan runs once and no two tests touch directory or database at the
    /// same time.
    /// </summary>
    [CollectionDefinition("AD scan")]
    public class AdScanCollection : ICollectionFixture<cAdScanFixture> { }

    [Collection("AD scan")]
    public class AdScanJobTests
    {
        private const string Staff = "OU=Staff,DC=corp,DC=example,DC=com";
        private readonly cAdScanFixture F;
        public AdScanJobTests(cAdScanFixture Fixture) { F = Fixture; }

        [Fact]
        public async Task AdScanWritesTheDirectoryUsersAndComputersButNotTheEntryWithoutSid()
        {
            // Load and scan are asserted first, so a failed fixture shows as that and not as
            // missing rows below.
            Assert.True(F.Loaded);
            Assert.True(F.Scanned);

            // ToDictionary throws if an account appears twice for the domain, so a duplicate row
            // fails the test here.
            var Users = (await F.QueryAsync("SELECT [account], [full_name], [is_active], [is_admin], [upn_external], [domainNB] FROM [main-user] WHERE [domainDns] = 'corp.example.com'"))
                .ToDictionary(R => (string)R[0]);
            // All three accounts must be present; further users of the domain are allowed.
            Assert.Subset(Users.Keys.ToHashSet(), new HashSet<string> { "anna.berger", "bernd.koch", "carla.diaz" });
            Assert.DoesNotContain("import.pending", Users.Keys);
            // a computer account in the users' OU is no user
            Assert.DoesNotContain(Users.Keys, K => K.EndsWith("$"));
            // Indexes follow the SELECT list: 1 full_name, 4 upn_external, 5 domainNB, and below 2
            // is_active, 3 is_admin.
            Assert.Equal("Anna Berger", Users["anna.berger"][1]);
            Assert.Equal("anna.berger@corp.example.com", Users["anna.berger"][4]);
            Assert.Equal("CORP", Users["anna.berger"][5]);
            // userAccountControl 514 is a disabled account; adminCount=1 comes from the admin pass,
            // which pages past the directory's size limit
            Assert.False(Convert.ToBoolean(Users["bernd.koch"][2]));
            Assert.True(Convert.ToBoolean(Users["anna.berger"][2]));
            Assert.True(Convert.ToBoolean(Users["carla.diaz"][3]));
            Assert.False(Convert.ToBoolean(Users["anna.berger"][3]));

            var Computers = (await F.QueryAsync("SELECT [name], [is_active], [upn_internal] FROM [main-computer] WHERE [domainDns] = 'corp.example.com' AND [sid_bin] IS NOT NULL"))
                .ToDictionary(R => (string)R[0]);
            Assert.Subset(Computers.Keys.ToHashSet(), new HashSet<string> { "DC01", "PC-0001", "PC-0002" });
            // The expected UPN is the lower-cased computer account with its trailing $, then @ and
            // the DNS domain.
            Assert.Equal("pc-0001$@corp.example.com", Computers["PC-0001"][2]);
            Assert.False(Convert.ToBoolean(Computers["PC-0002"][1]));

            // the domain controller writes its domain's row; the workstations after it leave it
            var Domain = (await F.QueryAsync("SELECT [name], [name_nb], [domain_controller] FROM [domain data from LDAP scan]")).Single();
            // Single requires exactly one domain row; a long is cast to int so the value compares
            // equal to 1 whether the column comes back as int or bigint.
            Assert.Equal(new object[] { "corp.example.com", "CORP", 1 }, Domain.Select(V => V is long L ? (int)L : V));
            // "Invalid object name" is SQL Server's error text for a table or view that does not
            // exist.
            Assert.DoesNotContain("Invalid object name", F.ScanLog);
        }

        [Fact]
        public async Task SecondScanTakesOnlyTheEntryWhoseUsnChanged()
        {
            Assert.True(F.Scanned);
            const string Seen = "SELECT [last_seen], [phone] FROM [main-user] WHERE [account] = @account AND [domainDns] = 'corp.example.com'";
            // Bernd's row is read before the rescan, so an unchanged last_seen afterwards shows
            // his row was not written again.
            var BerndBefore = (await F.QueryAsync(Seen, new Dictionary<string, object> { { "account", "bernd.koch" } })).Single();

            // change one entry as a domain controller would: new value, uSNChanged above highestCommittedUSN (5400)
            var Cred = new NetworkCredential("CN=Administrator,CN=Users,DC=corp,DC=example,DC=com", "Admin-Pass-1");
            using (var Ldap = new LdapConnection(new LdapDirectoryIdentifier("127.0.0.1:3389"), Cred, AuthType.Basic))
            {
                // LDAP version 3 with a ten-second limit per request; Bind must succeed before any
                // modify is sent.
                Ldap.SessionOptions.ProtocolVersion = 3;
                Ldap.Timeout = TimeSpan.FromSeconds(10);
                Ldap.Bind();
                Ldap.SendRequest(new ModifyRequest("CN=Anna Berger," + Staff, DirectoryAttributeOperation.Replace, "telephoneNumber", "+49 30 1234-777"));
                // Sent after the phone change, raising uSNChanged to 5500 so the entry counts as
                // changed since the first scan.
                Ldap.SendRequest(new ModifyRequest("CN=Anna Berger," + Staff, DirectoryAttributeOperation.Replace, "uSNChanged", "5500"));
            }

            // The rescan runs on the fixture's collector with a fresh two-minute token.
            using (var Cancel = new CancellationTokenSource(TimeSpan.FromMinutes(2)))
                Assert.True(await F.Collector.ActiveDirectory.DoScanAsync(true, false, null, 0, Cancel.Token));

            var Anna = (await F.QueryAsync(Seen, new Dictionary<string, object> { { "account", "anna.berger" } })).Single();
            var BerndAfter = (await F.QueryAsync(Seen, new Dictionary<string, object> { { "account", "bernd.koch" } })).Single();
            // "+49 30 1234-777" holds the digits 49301234777, so the stored phone must have lost
            // its spaces and hyphen, while a leading plus may remain.
            Assert.Contains("49301234777", (string)Anna[1]);
            Assert.Equal(BerndBefore[0], BerndAfter[0]);
        }

        [Fact]
        public async Task DomainListUpdateMapsTheScannedDomainToItsNetBiosName()
        {
            Assert.True(F.Scanned);
            var Ad = F.Collector.ActiveDirectory;
            // Both directions of the domain mapping, and null for a domain the scan never saw.
            Assert.Equal("CORP", await Ad.GetDomainNB("corp.example.com", null, 0, CancellationToken.None));
            Assert.Equal("corp.example.com", await Ad.GetDomainDns("CORP", null, 0, CancellationToken.None));
            Assert.Null(await Ad.GetDomainNB("other.example.com", null, 0, CancellationToken.None));
        }

        [Fact]
        public async Task ConnectorIdsGiveNameAndSidOfAUserFoundByNameAndAComputerFoundBySid()
        {
            Assert.True(F.Scanned);
            // Text SIDs are converted to their binary form to compare with the byte arrays the
            // connector ids hold.
            byte[] AnnaSid = cDataHistoryCollectorActiveDirectory.GetByteArrayFromSid("S-1-5-21-2847361904-1593472581-3917645328-1110");
            byte[] PcSid = cDataHistoryCollectorActiveDirectory.GetByteArrayFromSid("S-1-5-21-2847361904-1593472581-3917645328-1201");
            // Anna is found by account name and the computer by binary SID; Single fails if either
            // lookup finds zero or several rows.
            var UserId = (Guid)(await F.QueryAsync("SELECT [id] FROM [main-user] WHERE [account] = @name AND [domainDns] = 'corp.example.com'", new Dictionary<string, object> { { "name", "anna.berger" } })).Single()[0];
            var ComputerId = (Guid)(await F.QueryAsync("SELECT [id] FROM [main-computer] WHERE [sid_bin] = @sid", new Dictionary<string, object> { { "sid", PcSid } })).Single()[0];

            // One identity per class; the result is keyed by information class, each entry holding
            // that object's name and binary SID.
            var Ids = await F.Collector.getConntectorIds(new List<cF4sdIdentityEntry>
            {
                new cF4sdIdentityEntry { Class = enumFasdInformationClass.User, Id = UserId },
                new cF4sdIdentityEntry { Class = enumFasdInformationClass.Computer, Id = ComputerId },
            }, CancellationToken.None, null);

            Assert.Equal("anna.berger", Ids[enumFasdInformationClass.User].name);
            Assert.Equal(AnnaSid, Ids[enumFasdInformationClass.User].sid);
            Assert.Equal("PC-0001", Ids[enumFasdInformationClass.Computer].name);
            Assert.Equal(PcSid, Ids[enumFasdInformationClass.Computer].sid);
        }
    }
}
