/*
 * Loads cockpit configurations through cFasdBaseConfig.GetConfigByType, either from the shipped
 * files (ReadOnly) or from inline XML with a message list. The tests check what survives a
 * mistake: bad entries are dropped or replaced, warnings carry their XML line, and valid siblings
 * still load. Inline XML is split with \n so those line numbers can be asserted. Further tests run
 * health card computations over hand-built raw tables and format values for display under the
 * invariant culture. The last test applies the XML upgrade that adds the session and mobile device
 * cards.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using LORDALIX.FASD.Base;
using LORDALIX.XML;
using Xunit;
using static LORDALIX.FASD.Base.cF4SDHealthCardRawData;

namespace LORDALIX.DataHistoryProvider.Tests.Fasd
{
    public class CockpitConfigTests
    {
        /// <summary>
        /// Checks that the shipped files load as valid and keep their key order, for example the
        /// health card User before Computer.
        /// </summary>
        [Fact]
        public void ShippedCockpitConfigurationsLoad()
        {
            var Icons = (cFasdIconConfiguration)cFasdBaseConfig.GetConfigByType(enumFasdConfigurationType.commonIcons, ReadOnly: true);
            Assert.True(Icons.IsValid);
            Assert.Equal(new[] { "company_logo", "support_team" }, Icons.IconDefinitions.IconDefinitionsImage.Keys);
            Assert.Equal(1, Icons.IconDefinitions.IconDefinitionsImage["company_logo"].IconImages[0].SizeX);

            var Sections = (cFasdMenuSectionConfiguration)cFasdBaseConfig.GetConfigByType(enumFasdConfigurationType.menuSections, ReadOnly: true);
            Assert.True(Sections.IsValid);
            Assert.Equal(enumIconType.material, Sections.Sections.MenuSections["ActiveDirectory"].Icon.IconType);
            Assert.Equal("misc_ticket", Sections.Sections.MenuSections["Ticket"].Icon.Name);

            var QuickActions = (cFasdQuickActionConfig)cFasdBaseConfig.GetConfigByType(enumFasdConfigurationType.quickActions, ReadOnly: true);
            Assert.True(QuickActions.IsValid);
            // Each quick action entry is stored as its own subclass; the server action keeps its
            // Action name.
            var Server = Assert.IsType<cF4sdQuickActionServer>(QuickActions.F4SDQuickActions.QuickActions["Update ComplianceState"]);
            Assert.Equal("UpdateComplianceState", Server.Action);
            Assert.IsType<cF4sdQuickActionLocalWebRequest>(QuickActions.F4SDQuickActions.QuickActions["Open ticket"]);

            var Templates = (cFasdCopyTemplateConfiguration)cFasdBaseConfig.GetConfigByType(enumFasdConfigurationType.copyTemplates, ReadOnly: true);
            Assert.True(Templates.IsValid);
            Assert.Equal("User summary", Templates.CopyTemplates.DefaultTemplate.Name);
            Assert.Equal(2, Templates.CopyTemplates.CopyTemplates["User summary"].CopyContentList.Count);

            var HealthCards = (cF4SDHealthCardConfig)cFasdBaseConfig.GetConfigByType(enumFasdConfigurationType.healthCard, ReadOnly: true);
            Assert.True(HealthCards.IsValid);
            Assert.Equal(new[] { "User", "Computer" }, HealthCards.HealthCards.Keys);
            Assert.Equal(14, HealthCards.HealthCards["User"].MaxAgeInDays);
        }

        [Fact]
        public void HarmlessMistakeGivesAMessageAndTheRestLoads()
        {
            string Xml = "<F4SD-MenuSection-Configuration><Sections>\n"
                + "<Section TechName=\"A\" Name=\"A\"><Icon IconType=\"material\" Name=\"ic_no_such_icon\"/></Section>\n"
                + "<Section TechName=\"B\" Name=\"B\"/></Sections></F4SD-MenuSection-Configuration>";
            var Messages = new List<cXmlParserNodeMessage>();
            var Config = (cFasdMenuSectionConfiguration)cFasdBaseConfig.GetConfigByType(enumFasdConfigurationType.menuSections, Xml, Messages);

            Assert.True(Config.IsValid);
            Assert.Equal(2, Config.Sections.MenuSections.Count);
            // The unknown icon is replaced by this default instead of section A being dropped.
            Assert.Equal("misc_functionBolt", Config.Sections.MenuSections["A"].Icon.Name);
            // Every message is only a warning, matching IsValid above.
            Assert.All(Messages, M => Assert.Equal(LORDALIX.Logging.LogLevels.Warning, M.Level));
            Assert.Contains(Messages, M => M.Message.Contains("'ic_no_such_icon' is no valid icon") && M.Line == 2);

            // a root element the schema does not know is refused
            Config = (cFasdMenuSectionConfiguration)cFasdBaseConfig.GetConfigByType(enumFasdConfigurationType.menuSections, "<Menu/>", Messages);
            // The root <Menu/> fails the schema, so the whole configuration is invalid.
            Assert.False(Config.IsValid);

            // an unnamed template is dropped; the next duplicate and the unknown Default keep their lines
            Messages.Clear();
            var Templates = (cFasdCopyTemplateConfiguration)cFasdBaseConfig.GetConfigByType(enumFasdConfigurationType.copyTemplates,
                "<F4SD-CopyTemplate-Configuration><CopyTemplates Default=\"none\">\n<CopyTemplate><CopyContent Format=\"UNICODE\">x</CopyContent></CopyTemplate>\n"
                + "<CopyTemplate Name=\"A\"><CopyContent Format=\"UNICODE\">a</CopyContent></CopyTemplate>\n"
                + "<CopyTemplate Name=\"A\"><CopyContent Format=\"UNICODE\">b</CopyContent></CopyTemplate>\n</CopyTemplates></F4SD-CopyTemplate-Configuration>", Messages);
            // With the default name unknown, the default template is A with content "a", not the
            // duplicate's "b".
            Assert.Equal("a", Templates.CopyTemplates.DefaultTemplate.CopyContentList[enumCopyContentFormat.UNICODE].Content);
            Assert.Contains(Messages, M => M.Message.Contains("Name='A'") && M.Line == 4);
            Assert.Contains(Messages, M => M.Message.Contains("'Default'") && M.Line == 1);

            // a category without states is dropped; the next one's message names its line
            Messages.Clear();
            cFasdBaseConfig.GetConfigByType(enumFasdConfigurationType.healthCard, "<F4SD-HealthCard-Configuration><Global-NamedParameters>"
                + "<NamedParameter ParameterName=\"N\" Name=\"N\" ValueTable=\"ad-user\" ValueColumn=\"name\" Display=\"String\" /></Global-NamedParameters><HealthCards>\n"
                + "<HealthCard Name=\"User\" InformationClass=\"User\"><Header><HeaderValue InformationClass=\"User\" ParameterName=\"N\" /></Header><CategoriesStatic>\n"
                + "<StateCategory Name=\"A\" />\n<StateCategory Name=\"B\" />\n</CategoriesStatic></HealthCard></HealthCards></F4SD-HealthCard-Configuration>", Messages);
            Assert.Equal(new[] { 3, 4 }, Messages.Where(M => M.Message.Contains("no valid <State>")).Select(M => M.Line));

            // two translators of one name: the second is reported, the first and the rest of the card stay
            Messages.Clear();
            // string.Format fills {0} in the Value, so the two translators named t differ only by
            // the values "1" and "2".
            const string Translator = "<Translator Name=\"t\"><DefaultTranslation Name=\"Unknown\" StateLevel=\"Error\" /><Translation Name=\"Yes\" StateLevel=\"Info\"><Value>{0}</Value></Translation></Translator>";
            var Cards = (cF4SDHealthCardConfig)cFasdBaseConfig.GetConfigByType(enumFasdConfigurationType.healthCard, "<F4SD-HealthCard-Configuration><HealthCards>\n"
                + "<HealthCard Name=\"C\" InformationClass=\"Computer\"><Translations>\n" + string.Format(Translator, "1") + "\n" + string.Format(Translator, "2") + "\n</Translations>"
                + CardRest.Replace("<CategoriesStatic>", "<CategoriesStatic>\n<StateCategory Name=\"A\" />\n") + "</HealthCards></F4SD-HealthCard-Configuration>", Messages);
            var Kept = Assert.IsType<cHealthCardTranslator>(Assert.Single(Cards.HealthCards["C"].Prerequisites.Translations).Value);
            // The first translator stays, recognisable by its value "1".
            Assert.Equal("1", Kept.Translations.Single().Values.Single());
            Assert.Contains(Messages, M => M.Message.Contains("Name='t'"));
            Assert.Contains(Messages, M => M.Message.Contains("no valid <State>") && M.Line == 6);

            // two adjustable parameters of one name: the second is reported, the first stays
            Messages.Clear();
            var QuickActions = (cFasdQuickActionConfig)cFasdBaseConfig.GetConfigByType(enumFasdConfigurationType.quickActions, "<F4SD-QuickAction-Configuration><QuickActions>\n"
                + "<QuickAction-Server Action=\"A\" Name=\"A\" Id=\"bc98eabc-353f-4866-bab0-681aafe48d7b\"><AdjustableParameters>\n"
                + "<AdjustableParameter-Boolean ParameterName=\"p\" Default=\"true\" />\n<AdjustableParameter-Boolean ParameterName=\"p\" />\n"
                + "</AdjustableParameters></QuickAction-Server></QuickActions></F4SD-QuickAction-Configuration>", Messages);
            var Parameter = Assert.Single(QuickActions.F4SDQuickActions.QuickActions["A"].AdjustableParameters);
            // The kept parameter is the first, as its true default shows.
            Assert.True(((cAdjustableParameterBoolean)Parameter.Value).Default);
            Assert.Contains(Messages, M => M.Message.Contains("Name='p'") && M.Line == 4);
        }

        // the rest of a computer card "C": a header and one state in each static section
        private const string CardRest = "<Header><HeaderValue InformationClass=\"Computer\" ParameterName=\"N\" /></Header>"
            + "<CategoriesStatic><StateCategory Name=\"S\"><State-Info Name=\"A\" ValueTable=\"ad-computer\" ValueColumn=\"default\" /></StateCategory></CategoriesStatic>"
            + "<CategoriesStatic-Slim><StateCategory Name=\"S\"><State-Info Name=\"A\" ValueTable=\"ad-computer\" ValueColumn=\"default\" /></StateCategory></CategoriesStatic-Slim></HealthCard>";

        /// <summary>
        /// Builds a raw table with a single named column holding the given values; IsStatic is
        /// passed through unchanged.
        /// </summary>
        private static cHealthCardTable Table(string Name, bool IsStatic, string Column, params object[] Values)
        {
            var T = new cHealthCardTable() { Name = Name, IsStatic = IsStatic };
            T.Columns[Column] = new cHealthCardTableColumn(T) { ColumnName = Column, Values = Values.ToList() };
            return T;
        }

        [Fact]
        public async Task HealthCardComputesAndFormatsValues()
        {
            var Config = (cF4SDHealthCardConfig)cFasdBaseConfig.GetConfigByType(enumFasdConfigurationType.healthCard, ReadOnly: true);
            var Card = Config.HealthCards["Computer"];

            // Computation_ tables are resolved to the tables they read, so only source tables are
            // listed.
            var Tables = cHealthCard.GetRequiredTables(Card);
            Assert.Superset(new HashSet<string> { "ad-computer", "agnt-computer-disk", "agnt-computer", "agnt-computer-perf" }, Tables);
            Assert.DoesNotContain(Tables, T => T.StartsWith("Computation_"));
            // two computations that read each other end with the tables they read
            var Cycle = (cF4SDHealthCardConfig)cFasdBaseConfig.GetConfigByType(enumFasdConfigurationType.healthCard, "<F4SD-HealthCard-Configuration><HealthCards>"
                + "<HealthCard Name=\"C\" InformationClass=\"Computer\"><Computations>"
                + "<Computation-LinearAddition Name=\"A\" ValueTable0=\"Computation_B\" ValueColumn0=\"default\" ValueTable1=\"agnt-computer\" ValueColumn1=\"memTotal\" />"
                + "<Computation-LinearAddition Name=\"B\" ValueTable0=\"Computation_A\" ValueColumn0=\"default\" /></Computations>"
                + CardRest.Replace("ad-computer", "Computation_A") + "</HealthCards></F4SD-HealthCard-Configuration>", new List<cXmlParserNodeMessage>());
            // Runs on its own task so that a cycle that never ends fails the 10-second wait below
            // instead of hanging the test.
            var CycleTables = Task.Run(() => cHealthCard.GetRequiredTables(Cycle.HealthCards["C"]));
            Assert.Same(CycleTables, await Task.WhenAny(CycleTables, Task.Delay(10000)));
            // Computation_A and Computation_B read each other, and only the source table
            // agnt-computer remains.
            Assert.Equal(new[] { "agnt-computer" }, await CycleTables);

            var Disk = Table("agnt-computer-disk", true, "used", 50.0);
            Disk.Columns["size"] = new cHealthCardTableColumn(Disk) { ColumnName = "size", Values = new List<object> { 200.0 } };
            var Raw = new cF4SDHealthCardRawData();
            Raw.Tables[Disk.Name] = Disk;
            Raw.Tables["agnt-computer"] = Table("agnt-computer", true, "memTotal", 8192.0);
            Raw.Tables["agnt-computer-perf"] = Table("agnt-computer-perf", false, "memUsed", 2048.0, 3072.0, 1024.0);
            Card.DoComputations(Raw);

            // Disk usage is used over size: 50 / 200 = 0.25.
            Assert.Equal(new object[] { 0.25 }, Raw.Tables["Computation_DiskUsage"].Columns["default"].Values);
            // Memory free subtracts each memUsed row from memTotal: 8192 - 2048, 8192 - 3072 and
            // 8192 - 1024 give 6144, 5120 and 7168, and with a series as input the result is not
            // static either.
            var Free = Raw.Tables["Computation_MemoryFree"];
            Assert.False(Free.IsStatic);
            Assert.Equal(new object[] { 6144.0, 5120.0, 7168.0 }, Free.Columns["default"].Values);
            // a series that starts one row later lines up by its own StartingIndex
            Raw.Tables["agnt-computer"] = Table("agnt-computer", false, "memTotal", 9e11, 8e11, 7e11, 6e11);
            // memTotal is now a series of four from row 0, and memUsed starts at row 1. So 4e11
            // pairs with 8e11, 3e11 with 7e11 and 2e11 with 6e11, each leaving 4e11, and row 0 has
            // no pair.
            Raw.Tables["agnt-computer-perf"].StartingIndex = 1;
            Raw.Tables["agnt-computer-perf"].Columns["memUsed"].Values = new List<object> { 4e11, 3e11, 2e11 };
            Card.DoComputations(Raw);
            Assert.Equal(new object[] { 4e11, 4e11, 4e11 }, Raw.Tables["Computation_MemoryFree"].Columns["default"].Values);

            // The invariant culture fixes the decimal point so the expected strings hold on any
            // machine; it is not reset afterwards.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            // Percent scales a fraction by 100, while RoundedPercent below takes 7.25 as the
            // percentage and rounds it to 7.3.
            Assert.Equal("25 %", cHealthCardStateBase.GetDisplayValue(0.25, RawValueType.Percent));
            Assert.Equal("7.3 %", cHealthCardStateBase.GetDisplayValue(7.25, RawValueType.RoundedPercent));
            // Bytes go up in steps of 1024: 6144 / 1024 = 6.0 kB and 3221225472 / 1024^3 = 3.0 GB.
            Assert.Equal("6.0 kB", cHealthCardStateBase.GetDisplayValue(6144.0, RawValueType.Bytes));
            Assert.Equal("3.0 GB", cHealthCardStateBase.GetDisplayValue(3221225472.0, RawValueType.Bytes));
            // 1500 microseconds are 1.5 ms; hours are shown as days, 48 as 2d and 30 as 1d 6h.
            Assert.Equal("1.5 ms", cHealthCardStateBase.GetDisplayValue(1500, RawValueType.Microseconds));
            Assert.Equal("2d", cHealthCardStateBase.GetDisplayValue(48, RawValueType.Hour));
            Assert.Equal("1d 6h", cHealthCardStateBase.GetDisplayValue(30, RawValueType.Hour));
            // Null shows as an empty string, and hideNull still formats a real value.
            Assert.Equal("", cHealthCardStateBase.GetDisplayValue(null, RawValueType.Integer));
            Assert.Equal("42", cHealthCardStateBase.GetDisplayValue(42, RawValueType.Integer, hideNull: true));
        }

        [Fact]
        public void UpgradeAddsTheSessionAndMobileDeviceCards()
        {
            var Xml = new System.Xml.XmlDocument();
            Xml.LoadXml("<F4SD-HealthCard-Configuration><HealthCards><HealthCard Name=\"DefaultComputer\" /></HealthCards></F4SD-HealthCard-Configuration>");
            // A minimal document with only a DefaultComputer card; with all three options set the
            // upgrade returns true.
            Assert.True(new cF4SDHealthCardConfig().DoXmlUpdates(Xml.DocumentElement, withIntuneConfig: true, withMobileDeviceConfig: true, withCitrixConfig: true));

            // the session card's host load widgets read the machine's memory and disk columns
            const string Session = "HealthCards/HealthCard[@Name='DefaultVirtualSession']/Computations/Computation-LinearAddition[@Name='{0}']/@ValueColumn0";
            // The XPath is relative to the root; the added session card's Memory_Used and
            // Disk_Used computations read the columns Memory and Disk.
            Assert.Equal("Memory", Xml.DocumentElement.SelectSingleNode(string.Format(Session, "Memory_Used")).Value);
            Assert.Equal("Disk", Xml.DocumentElement.SelectSingleNode(string.Format(Session, "Disk_Used")).Value);
            // the mobile device card gets its management widget beside the overview
            var Widgets = Xml.DocumentElement.SelectNodes("HealthCards/HealthCard[@Name='DefaultMobileDevice']/CategoriesStatic/StateCategory/State-Info[1]/@Name");
            // At least one first State-Info of the mobile device card's static categories is named
            // Management Info.
            Assert.Contains("Management Info", Widgets.Cast<System.Xml.XmlNode>().Select(N => N.Value));
        }
    }
}
