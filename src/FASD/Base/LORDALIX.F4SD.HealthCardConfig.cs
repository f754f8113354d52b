/*
 * Reads the health-card configuration into memory and migrates stored configuration documents to
 * the current layout. InstantiateProperties fills the shared Prerequisites with the global named
 * parameters, computations, translations and referencable states. It then collects the pinned
 * quick-action names and builds one cHealthCard per HealthCard element, handing this object to
 * each card once the globals are in place. DoXmlUpdates works on the raw XmlElement instead: it
 * inserts missing default elements, rewrites some attributes and chart elements, and reports
 * whether anything changed. The static Get...OfNode readers turn one section of a parent element
 * into a dictionary while keeping the cXmlParser element cursor in step with the children, and the
 * static Get...WithName lookups search a node's own prerequisites before climbing ParentNode until
 * the name is found or the chain ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using LORDALIX.XML;

namespace LORDALIX.FASD.Base
{
    /// <summary>
    /// Top-level configuration node. As IStateNode it exposes Prerequisites, so the global sections
    /// can be found by the name lookups at the bottom of this class. As IXmlConfigNode its
    /// ParentNode starts as null, so a lookup that climbs up to this object and misses ends here.
    /// The file, schema and root-element names are fixed by the constants below and handed to the
    /// base class.
    /// </summary>
    public class cF4SDHealthCardConfig : cFasdBaseConfig, IStateNode, IXmlConfigNode
    {
        /// <summary>
        /// These three names are read only by the constructor, which passes them to
        /// cFasdBaseConfig; nothing else in this class uses them, so renaming one affects only what
        /// the base class is given.
        /// </summary>
        private const string constFileNameFasdConfig = "F4SD-HealthCard-Configuration.xml";
        private const string constFileNameFasdConfigSchema = "F4SD-HealthCard-Configuration.xsd";
        private const string constConfigRootElement = "F4SD-HealthCard-Configuration";

        /// <summary>
        /// Created once in the constructor and never replaced, since the setter is private and only
        /// the constructor assigns it, so references to it held elsewhere stay valid.
        /// InstantiateProperties swaps the four dictionaries inside it rather than the object
        /// itself. GetComputationsWithName and GetTranslationsWithName read those dictionaries
        /// directly whenever this node is on a lookup chain.
        /// </summary>
        public cHealthCardPrerequisites Prerequisites { get; private set; }

        // how old may a SearchResult be
        public int SearchResultAge { get; set; }

        /// <summary>
        /// Null by default, which makes this object the end of the chain walked by the
        /// Get...WithName methods: each of them returns null once it is handed the null parent of
        /// the last node. Setting a value here extends lookups further up. The chain has to end in
        /// null somewhere, or the recursive lookups never stop.
        /// </summary>
        public IXmlConfigNode ParentNode { get; set; } = null;
        
        /// <summary>
        /// Filled by InstantiateProperties in document order from the Name attribute of each
        /// QuickAction element. Entries are neither de-duplicated nor validated, and a QuickAction
        /// without a Name adds a null entry, because null is the default given to the attribute
        /// reader. Nothing in this class clears the list, so a second InstantiateProperties call on
        /// the same object appends after the earlier names.
        /// </summary>
        public List<string> QuickActionsPinned { get; private set; } = new List<string>();

        /// <summary>
        /// Keyed by each card's Name, and only cards whose IsValid is true are added. When two
        /// valid cards share a Name, the earlier one in the document stays and the later one is
        /// reported through Parser.AddDuplicateName. Keys use the default string comparer, which is
        /// ordinal and case-sensitive, so names differing only in case are separate cards.
        /// </summary>
        public Dictionary<string, cHealthCard> HealthCards { get; private set; } = new Dictionary<string, cHealthCard>();
        /// <summary>
        /// Taken from the ProtocollLanguage attribute of the HealthCards element. It is null when
        /// that attribute is missing, when InstantiateProperties has not run, or when it stopped
        /// before reaching the HealthCards element.
        /// </summary>
        public string ProtocollLanguage { get; private set; }

        /// <summary>
        /// Passes the three names and false to cFasdBaseConfig and then creates Prerequisites. The
        /// property initialisers above have already run, so HealthCards and QuickActionsPinned are
        /// empty collections, not null, even if no XML is ever read.
        /// </summary>
        public cF4SDHealthCardConfig() : base(
            constFileNameFasdConfig, constFileNameFasdConfigSchema, constConfigRootElement, false)
        {
            // The prerequisites object receives this config at construction, before any XML is
            // read; InstantiateProperties later assigns its four dictionaries.
            Prerequisites = new cHealthCardPrerequisites(this);
        }

        /// <summary>
        /// Builds the in-memory configuration from the parsed root element. The order matters: the
        /// four global sections come first, then the optional QuickActions-Pinned list, then
        /// HealthCards, so the globals are already set when each card is constructed. Returns true
        /// once the HealthCards element has been processed, even if it holds no valid card. Returns
        /// false when that element is missing, with a Fatal parser message, or when an exception
        /// escapes the per-card handler, after logging it.
        /// </summary>
        public override bool InstantiateProperties(XmlElement RootElement, cXmlParser Parser)
        {
            // Captured only while debug logging is on. The finally block checks it for null, so
            // LogMethodEnd is written exactly when LogMethodBegin was. Every method below that
            // logs its entry and exit uses the same pattern.
            System.Reflection.MethodBase currentMethod = null;
            if (LORDALIX.Logging.cLogManager.DefaultLogger.IsDebug)
            {
                currentMethod = System.Reflection.MethodBase.GetCurrentMethod();
                Logging.cLogManager.LogMethodBegin(currentMethod);

            }

            // Each global reader returns a fresh dictionary even when its section is missing or
            // single entries fail, so after the four assignments the Prerequisites dictionaries
            // are non-null. The referencable-state reader gets this object as CurrentNode and
            // passes it to every state's factory call.
            try
            {
                // NamedParameters that are bound to are added below
                Prerequisites.NamedParameters = GetNamedParametersOfNode(RootElement, Parser, "Global-NamedParameters");
                // Computations that are bound to are added below
                Prerequisites.Computations = GetComputationsOfNode(RootElement, Parser, "Global-Computations");
                // Translations that are bound to are added below
                Prerequisites.Translations = GetTranslationsOfNode(RootElement, Parser, "Global-Translations");
                // ReferencableStates that are bound to are added below
                Prerequisites.ReferencableStates = GetReferencableStatesOfNode(RootElement, Parser, "Global-ReferencableStates", this);

                // The pinned list is optional. Without a QuickActions-Pinned element nothing is
                // added and no parser message is produced, unlike the missing-HealthCards case
                // below.
                XmlNode quickActions = RootElement.SelectSingleNode("QuickActions-Pinned");

                if (quickActions != null)
                {
                    // EnterElement and LeaveElement come in pairs with the same name, and between
                    // them SelectElementNext is called once per QuickAction handled. This keeps
                    // the parser's notion of the current element aligned with the element actually
                    // being read, so its messages name the right place.
                    Parser.EnterElement("QuickActions-Pinned");
                    XmlNodeList quickActionName = quickActions.SelectNodes("QuickAction");
                    // The inner level is entered only when at least one QuickAction child exists,
                    // so an empty QuickActions-Pinned element leaves the parser at the container
                    // level.
                    if (quickActionName != null && quickActionName.Count > 0)
                    {
                        Parser.EnterElement("QuickAction");
                        foreach (var quickAction in quickActionName)
                        {
                            // SelectNodes with a plain element name yields only elements, so this
                            // test acts as a guard; an item that is not an XmlElement adds
                            // nothing.
                            if (!(quickAction is XmlElement xQuickAction))
                            {
                                continue;
                            }
                            // A missing Name attribute gives null, because null is the default
                            // passed to GetStringFromXmlAttribute. The value is added as-is, so
                            // two QuickAction elements with the same Name produce two entries.
                            QuickActionsPinned.Add(cXmlParser.GetStringFromXmlAttribute(xQuickAction, "Name", null));

                            // Moves the parser to the next QuickAction, so a message raised while
                            // reading the following item refers to that item.
                            Parser.SelectElementNext();
                        } //for                        
                        Parser.LeaveElement("QuickAction");
                    }
                    Parser.LeaveElement("QuickActions-Pinned");
                }
                // end of QuickActions
                XmlNode healthCards = RootElement.SelectSingleNode("HealthCards");
                XmlElement healthCardsInformation;
                // The assignment inside the condition tests and casts at once: processing
                // continues only when HealthCards exists and is an XmlElement. Otherwise the else
                // branch records a Fatal message and the method falls through to return false.
                if (healthCards != null && (healthCardsInformation = healthCards as XmlElement) != null)
                {
                    Parser.EnterElement("HealthCards");

                    // Defaults to 14 when the attribute is absent. Before this line runs the
                    // property holds 0, the int default, because nothing earlier in this class
                    // sets it.
                    SearchResultAge = cXmlParser.GetIntegerFromXmlAttribute(healthCardsInformation, "SearchResultAge", 14);

                    // The null default means a missing attribute leaves the property null rather
                    // than giving it a text value.
                    ProtocollLanguage = cXmlParser.GetStringFromXmlAttribute(healthCardsInformation, "ProtocollLanguage", null);

                    // Only direct HealthCard children of HealthCards are read; HealthCard elements
                    // nested deeper are not picked up by this relative XPath.
                    XmlNodeList healthCardsList = healthCardsInformation.SelectNodes("HealthCard");

                    // With no HealthCard child the loop is skipped and the dictionary stays empty,
                    // yet the method still returns true below.
                    if (healthCardsList.Count > 0 && healthCardsList.Count > 0)
                    {
                        // Card-level fallback for MaxAgeInDays, read from the HealthCards element
                        // with 0 when absent. Example: HealthCards MaxAgeInDays="30" and a card
                        // whose own value comes back as Int32.MinValue gives that card 30; with no
                        // attribute on HealthCards the same card gets 0.
                        int maxAge = cXmlParser.GetIntegerFromXmlAttribute(healthCardsInformation, "MaxAgeInDays", 0);

                        // Entered once for the whole run of HealthCard siblings. Each iteration's
                        // finally advances the cursor, whether the card was added, rejected,
                        // skipped as a non-element or threw.
                        Parser.EnterElement("HealthCard");
                        // iterate over all health cards
                        foreach (XmlNode healthCard in healthCardsList)
                        {
                            // Per-card try: an exception while building or registering one card is
                            // logged and the loop continues with the next card, so one broken card
                            // does not keep the others from loading.
                            try
                            {
                                XmlElement xHealthCard = healthCard as XmlElement;
                                // The continue still runs the finally block below, so a skipped
                                // node moves the parser cursor just like a processed one.
                                if (xHealthCard == null) continue;

                                // create a new health card instance
                                cHealthCard fasdHealthCard = new cHealthCard(xHealthCard, Parser, this);
                                // Only a card whose MaxAgeInDays equals Int32.MinValue takes the
                                // HealthCards-level value. Any other value, including 0 or a
                                // negative number, is kept as the card set it.
                                if (fasdHealthCard.MaxAgeInDays == Int32.MinValue) fasdHealthCard.MaxAgeInDays = maxAge;
                                // The fallback above is applied before this validity test, so it
                                // also happens for cards that are then dropped. Invalid cards are
                                // not added and get no message here.
                                if (fasdHealthCard.IsValid)
                                {
                                    // The first valid card with a given Name wins. A later one is
                                    // reported with AddDuplicateName against its own element and
                                    // then discarded.
                                    if (HealthCards.ContainsKey(fasdHealthCard.Name)) Parser.AddDuplicateName(xHealthCard, fasdHealthCard.Name);
                                    else HealthCards.Add(fasdHealthCard.Name, fasdHealthCard);
                                } //if
                            } //try
                            catch (Exception E)
                            {
                                // The failing card is only logged; it is not added, and the loop
                                // goes on.
                                Logging.cLogManager.LogException(E);
                            }//catch
                            finally
                            {
                                // Runs for every HealthCard node, including skipped and failed
                                // ones, so the parser position stays in step with healthCardsList.
                                Parser.SelectElementNext();
                            }//finally
                        }//foreach
                    }
                    // Closes the HealthCard level opened before the loop, once every card has been
                    // read.
                    Parser.LeaveElement("HealthCard");

                    // Success means only that HealthCards was present and processed; the card
                    // dictionary may still be empty if every card was invalid or threw.
                    return true;

                }
                else Parser.AddMessage(RootElement, $"There is no 'HealthCards' element in {RootElement}", Logging.LogLevels.Fatal);

            }
            catch (Exception E)
            {
                // Exceptions raised outside the per-card handler end the method here. They are
                // logged and the method returns false, while any properties set before the failure
                // keep their values.
                Logging.cLogManager.LogException(E);
            }
            finally
            {
                // Writes the exit log only when the entry was logged, which the null check on
                // currentMethod guarantees.
                if (currentMethod != null) Logging.cLogManager.LogMethodEnd(currentMethod);
            }

            // Reached when HealthCards is missing or an exception was caught above.
            return false;
        }

        /// <summary>
        /// Brings a loaded configuration document up to the current layout by editing XmlRoot in
        /// place, and returns true when at least one step changed something. Each step calls a base
        /// helper, DoXmlInsertElement, DoXmlAttributeUpdate or DoXmlRemoveElement, and ORs its
        /// result into hasChanges. The user parameters at the top and the DefaultComputer edits
        /// near the end always run. withM42Config, withIntuneConfig and withCitrixConfig each gate
        /// one block, and the DefaultMobileDevice card needs both withIntuneConfig and
        /// withMobileDeviceConfig.
        /// </summary>
        public override bool DoXmlUpdates(XmlElement XmlRoot, bool withM42Config = false, bool withIntuneConfig = false, bool withMobileDeviceConfig = false, bool withCitrixConfig = false)
        {
            System.Reflection.MethodBase currentMethod = null;
            if (LORDALIX.Logging.cLogManager.DefaultLogger.IsDebug)
            {
                currentMethod = System.Reflection.MethodBase.GetCurrentMethod();
                Logging.cLogManager.LogMethodBegin(currentMethod);

            }
            
            // Accumulated with |=, which is not short-circuiting, so every later call is still
            // made after an earlier one reports a change; a single true result is enough for the
            // method to return true.
            bool hasChanges = false;

            // The Global-NamedParameters container is inserted first because the next three
            // inserts use it as their parent path. Throughout, DoXmlInsertElement gets the parent
            // path below XmlRoot, an XPath relative to that parent that identifies the element,
            // the XML text to insert, and a position selector ("-first-", an XPath naming a
            // sibling, or null); some calls leave the selector out. An exception in any step skips
            // all later steps and is logged below; the flag gathered so far is returned, and edits
            // already made stay in XmlRoot.
            try
            {
                // insert Global-NamedParameters element if missing
                hasChanges |= DoXmlInsertElement(XmlRoot, "",
                    "Global-NamedParameters",
                    @"<Global-NamedParameters/>",
                    "-first-");
                
                // insert user named parameters
                hasChanges |= DoXmlInsertElement(XmlRoot, "Global-NamedParameters",
                    "NamedParameter[@ParameterName='UserFullName']",
                    @"<NamedParameter ParameterName=""UserFullName"" Name=""User name"" Display=""STRING"" ValueTable=""ad-user"" ValueColumn=""name""><Name Lang=""DE"">Anwender</Name><Description Lang=""EN"">The affected user</Description><Description Lang=""DE"">Der betroffene Anwender</Description></NamedParameter>",
                    "-first-");
                // Positioned by the UserFullName parameter, so it depends on the insert just
                // before it. The three calls form a chain that keeps the order UserFullName,
                // UserAccount, UserMail, all read from the ad-user table.
                hasChanges |= DoXmlInsertElement(XmlRoot, "Global-NamedParameters",
                    "NamedParameter[@ParameterName='UserAccount']",
                    @"<NamedParameter ParameterName=""UserAccount"" Name=""Login name"" Display=""STRING"" ValueTable=""ad-user"" ValueColumn=""account""><Name Lang=""DE"">Anmeldename</Name></NamedParameter>",
                    "NamedParameter[@ParameterName='UserFullName']");
                // Anchored on UserAccount, completing the chain started by the previous two calls;
                // its value comes from the mail column.
                hasChanges |= DoXmlInsertElement(XmlRoot, "Global-NamedParameters",
                    "NamedParameter[@ParameterName='UserMail']",
                    @"<NamedParameter ParameterName=""UserMail"" Name=""Mail"" Display=""STRING"" ValueTable=""ad-user"" ValueColumn=""mail""><Name Lang=""DE"">Mail</Name></NamedParameter>",
                    "NamedParameter[@ParameterName='UserAccount']");

                // This block adds global parameters read from tables whose names start with
                // M42Wpm, and a complete DefaultTicket card placed first under HealthCards. That
                // card defines its own TicketName and direct-link parameters and two
                // Computation-Constant entries, Summary and Description, which its layout reads
                // back as Computation_Summary and Computation_Description with ValueColumn
                // default. It also defines a header built from UserFullName and TicketName, user
                // and ticket widgets, and maximizable containers for summary, description and
                // journal.
                if (withM42Config) {
                    // The null position leaves placement to DoXmlInsertElement. The parameter
                    // exposes the Link column of M42Wpm-User-NewTicket.
                    hasChanges |= DoXmlInsertElement(XmlRoot, "Global-NamedParameters",
                        "NamedParameter[@ParameterName='DirectLinkCreate']",
                        @"<NamedParameter ParameterName=""DirectLinkCreate"" Name=""DirectLinkCreate"" Display=""STRING"" ValueTable=""M42Wpm-User-NewTicket"" ValueColumn=""Link""/>",
                        null);
                    // Reads the name column of M42Wpm-Pickup-ActivityErrorType; like its
                    // neighbours it has no anchor sibling.
                    hasChanges |= DoXmlInsertElement(XmlRoot, "Global-NamedParameters",
                        "NamedParameter[@ParameterName='ActivityErrorType']",
                        @"<NamedParameter ParameterName=""ActivityErrorType"" Name=""ActivityErrorType"" Display=""STRING"" ValueTable=""M42Wpm-Pickup-ActivityErrorType"" ValueColumn=""name""/>",
                        null);
                    // Same shape as the previous parameter, reading the object-state-reason table.
                    // The DefaultTicket insert that follows is the largest default in this method
                    // and the only one in this block placed under HealthCards.
                    hasChanges |= DoXmlInsertElement(XmlRoot, "Global-NamedParameters",
                        "NamedParameter[@ParameterName='M42ObjectStateReason']",
                        @"<NamedParameter ParameterName=""M42ObjectStateReason"" Name=""M42 Activity Error Type"" Display=""STRING"" ValueTable=""M42Wpm-Pickup-ObjectStateReason"" ValueColumn=""name""/>",
                        null);

                    // insert default ticket Health Card
                    hasChanges |= DoXmlInsertElement(XmlRoot, "HealthCards",
                        "HealthCard[@Name='DefaultTicket']",
                        @"<HealthCard Name=""DefaultTicket"" InformationClass=""Ticket""><NamedParameters><NamedParameter ParameterName=""TicketName"" Name=""Ticketname"" Display=""STRING"" ValueTable=""M42Wpm-Tickets"" ValueColumn=""name""><Name Lang=""DE"">Ticketname</Name></NamedParameter><NamedParameter ParameterName=""DirectLinkPreview"" Name=""DirectLinkPreview"" Display=""STRING"" ValueTable=""M42Wpm-Tickets"" ValueColumn=""DirectLinkPreview"" /><NamedParameter ParameterName=""DirectLinkEdit"" Name=""DirectLinkEdit"" Display=""STRING"" ValueTable=""M42Wpm-Tickets"" ValueColumn=""DirectLinkEdit"" /><NamedParameter ParameterName=""DirectLinkClose"" Name=""DirectLinkClose"" Display=""STRING"" ValueTable=""M42Wpm-Tickets"" ValueColumn=""DirectLinkClose"" /></NamedParameters><Computations><Computation-Constant Name=""Summary"" Value=""Summary""><Value Lang=""DE"">Zusammenfassung</Value></Computation-Constant><Computation-Constant Name=""Description"" Value=""Description""><Value Lang=""DE"">Beschreibung</Value></Computation-Constant></Computations><Header><HeaderValue InformationClass=""User"" ParameterName=""UserFullName"" /><HeaderValue InformationClass=""Ticket"" ParameterName=""TicketName"" /></Header><CategoriesStatic><StateCategory Name=""userInformationWidget""><State-Info ParameterName=""UserAccount"" Display=""STRING""><QuickActions><QuickAction Name=""Edit AD user object"" /></QuickActions></State-Info><State-Link Reference=""UserCountry"" /><State-Link Reference=""UserLocation"" /><State-Info ParameterName=""UserMail"" /><State-Link Reference=""UserPhone"" /><State-Link Reference=""UserMobile"" /><State-Link Reference=""UserDepartment"" /><State-Link Reference=""UserJobTitle"" /></StateCategory><StateCategory Name=""ticketInformationWidget""><State-Info Name=""Status"" ValueTable=""M42Wpm-Tickets"" ValueColumn=""Status""><Name Lang=""DE"">Status</Name></State-Info><State-Info Name=""Priority"" ValueTable=""M42Wpm-Tickets"" ValueColumn=""Priority""><Name Lang=""DE"">Priorität</Name></State-Info><State-Info Name=""Affected user"" ValueTable=""M42Wpm-Tickets"" ValueColumn=""AffectedUser""><Name Lang=""DE"">Betroffener User</Name></State-Info><State-Info Name=""Affected asset"" ValueTable=""M42Wpm-Tickets"" ValueColumn=""AssetName""><Name Lang=""DE"">Betroffener Asset</Name></State-Info><State-Info Name=""Creation date"" ValueTable=""M42Wpm-Tickets"" ValueColumn=""CreationDate""><Name Lang=""DE"">Erstelldatum</Name></State-Info><State-Info Name=""Closing date"" ValueTable=""M42Wpm-Tickets"" ValueColumn=""ClosingDate""><Name Lang=""DE"">Schließungsdatum</Name></State-Info><State-Info Name=""Category"" ValueTable=""M42Wpm-Tickets"" ValueColumn=""Category""><Name Lang=""DE"">Kategorie</Name></State-Info><State-Info Name=""Creation source"" ValueTable=""M42Wpm-Tickets"" ValueColumn=""CreationSource""><Name Lang=""DE"">Quelle der Erstellung</Name></State-Info></StateCategory></CategoriesStatic><CategoriesStatic-Slim><StateCategory Name=""Left""><State-Link Reference=""UserCountry"" /><State-Link Reference=""UserLocation"" /><State-Link Reference=""UserDepartment"" /><State-Link Reference=""UserJobTitle"" /></StateCategory><StateCategory Name=""Right""><State-Info ParameterName=""UserMail"" /><State-Link Reference=""UserPhone"" /><State-Link Reference=""UserMobile"" /></StateCategory></CategoriesStatic-Slim><CustomizableSection><State-Container-List ColumnSpan=""2""><State-Container Name=""TicketSummaryContainer""><State-Stylable ValueTable=""Computation_Summary"" ValueColumn=""default"" FontSize=""16"" FontWeight=""Medium"" Display=""STRING"" /><State-Container-Content><State-Stylable ValueTable=""M42Wpm-Tickets"" ValueColumn=""Summary"" FontWeight=""Bold"" MaximizedValueTable=""M42Wpm-Tickets"" MaximizedValueColumn=""Summary"" /></State-Container-Content></State-Container><State-Container Name=""TicketDescriptionContainer"" IsMaximizable=""true""><State-Stylable ValueTable=""Computation_Description"" ValueColumn=""default"" FontSize=""16"" FontWeight=""Medium"" Display=""STRING"" /><State-Container-Content><State-Stylable ValueTable=""M42Wpm-Tickets"" ValueColumn=""Description"" FontWeight=""Bold"" MaximizedValueTable=""M42Wpm-Tickets"" MaximizedValueColumn=""DescriptionHtml"" /></State-Container-Content></State-Container></State-Container-List><State-Container-List ColumnSpan=""4""><State-Container Name=""JournalContainer"" IsMaximizable=""true""><State-Stylable ValueTable=""M42Wpm-Ticket-History"" FontSize=""16"" FontWeight=""Medium"" ValueColumn=""Header"" Display=""STRING"" /><State-StackPanel Orientation=""Horizontal""><State-IconTranslation Translation=""IsVisibleForUser"" ValueTable=""M42Wpm-Ticket-History"" ValueColumn=""IsVisibleForUser"" /><State-Stylable FontSize=""14"" FontWeight=""ExtraLight"" ValueTable=""M42Wpm-Ticket-History"" ValueColumn=""time"" Display=""DATETIME""><Description Lang=""EN"">Creation date</Description><Description Lang=""DE"">Erstelldatum</Description></State-Stylable></State-StackPanel><State-Container-Content><State-Stylable ValueTable=""M42Wpm-Ticket-History"" ValueColumn=""Description"" FontWeight=""Bold"" MaximizedValueTable=""M42Wpm-Ticket-History"" MaximizedValueColumn=""DescriptionHtml"" /></State-Container-Content></State-Container></State-Container-List></CustomizableSection></HealthCard>",
                        "-first-");
                }

                // insert Intune-specific config elements if missing
                if (withIntuneConfig) {

                // Every path in this block points into a section of the DefaultComputer card:
                // NamedParameters, Computations, CategoriesStatic or Translations. This method
                // does not create that card or those sections. IntuneDeviceId exposes the id
                // column of intune-deviceInfo.
                hasChanges |= DoXmlInsertElement(XmlRoot, "HealthCards/HealthCard[@Name='DefaultComputer']/NamedParameters",
                    "NamedParameter[@ParameterName='IntuneDeviceId']",
                    @"<NamedParameter ParameterName=""IntuneDeviceId"" Name=""IntuneDeviceId"" Display=""STRING"" ValueTable=""intune-deviceInfo"" ValueColumn=""id""/>",
                    null);
                
                // EmptyConstant holds a single space. Layout rows that serve only as widget titles
                // read it as Computation_EmptyConstant with ValueColumn default. The first row of
                // the Intune widget below does this, and the virtual-session and mobile-device
                // widgets use the same reference.
                hasChanges |= DoXmlInsertElement(XmlRoot, "HealthCards/HealthCard[@Name='DefaultComputer']/Computations",
                    "Computation-Constant[@Name='EmptyConstant']",
                    @"<Computation-Constant Name=""EmptyConstant"" Value="" ""/>",
                    null);
                // IntuneMobileDeviceCount takes its two inputs from the iOS and android columns of
                // intune-userDeviceCount with a="1", b="1" and c="0". The Mobile Devices row reads
                // it as Computation_IntuneMobileDeviceCount, and that row's details filter the
                // device list on Android and iOS, the same two platforms.
                hasChanges |= DoXmlInsertElement(XmlRoot, "HealthCards/HealthCard[@Name='DefaultComputer']/Computations",
                    "Computation-LinearAddition[@Name='IntuneMobileDeviceCount']",
                    @"<Computation-LinearAddition Name=""IntuneMobileDeviceCount"" a=""1"" b=""1"" c=""0"" ValueTable0=""intune-userDeviceCount"" ValueColumn0=""iOS"" ValueTable1=""intune-userDeviceCount"" ValueColumn1=""android"" />",
                    null);
                // Same shape with the macOs and linux columns. It backs the Other Devices row,
                // whose details filter operatingSystem on MacOs and Linux.
                hasChanges |= DoXmlInsertElement(XmlRoot, "HealthCards/HealthCard[@Name='DefaultComputer']/Computations",
                    "Computation-LinearAddition[@Name='IntuneOtherDeviceCount']",
                    @"<Computation-LinearAddition Name=""IntuneOtherDeviceCount"" a=""1"" b=""1"" c=""0"" ValueTable0=""intune-userDeviceCount"" ValueColumn0=""macOs"" ValueTable1=""intune-userDeviceCount"" ValueColumn1=""linux"" />",
                    null);

                // The widget's rows refer to the steps around it: the title row to EmptyConstant,
                // the two State-Translation rows to the complianceState and managementState
                // translators added next, and the device-count rows to the two computations. They
                // are linked by name, so the translators can come after this widget within the
                // same run. The widget is placed relative to contactInformationWidget.
                hasChanges |= DoXmlInsertElement(XmlRoot, "HealthCards/HealthCard[@Name='DefaultComputer']/CategoriesStatic",
                    "StateCategory[@Name='intuneInformationWidget']",
                    @"<StateCategory Name=""intuneInformationWidget""><State-Info Name=""Intune Device Info"" ValueTable=""Computation_EmptyConstant"" ValueColumn=""default""><Name Lang=""DE"">Intune Geräte-Informationen</Name></State-Info><State-Translation Name=""Compliance state"" Translation=""complianceState"" ValueTable=""intune-deviceInfo"" ValueColumn=""complianceState""><Name Lang=""DE"">Konformitätsstatus</Name></State-Translation><State-Translation Name=""Management state""  Translation=""managementState"" ValueTable=""intune-deviceInfo"" ValueColumn=""managementState""><Name Lang=""DE"">Verwaltungsstatus</Name></State-Translation><State-Info Name=""Primary user""  ValueTable=""intune-deviceInfo"" ValueColumn=""userDisplayName""><Name Lang=""DE"">Hauptbenutzer</Name></State-Info><State-Info Name=""Last Sync Date""  ValueTable=""intune-deviceInfo""  ValueColumn=""lastSyncDateTime""  Display=""DATETIME""><Name Lang=""DE"">Letzte Synchronisation</Name></State-Info><State-Info Name=""Windows Devices"" ValueTable=""intune-userDeviceCount"" ValueColumn=""windows""><Name Lang=""DE"">Windows Geräte</Name><State-Details ValueTable=""intune-userDeviceCount-details""><State-Details-Filter FilterColumn=""operatingSystem""><Value>Windows</Value></State-Details-Filter><State-Details-Column Name=""Name"" ValueColumn=""deviceName"" Display=""STRING"" /><State-Details-Column Name=""Model"" ValueColumn=""model"" Display=""STRING"" /><State-Details-Column Name=""Serial number"" ValueColumn=""serialNumber"" Display=""STRING"" /></State-Details></State-Info><State-Info Name=""Mobile Devices"" ValueTable=""Computation_IntuneMobileDeviceCount"" ValueColumn=""default""><Name Lang=""DE"">Mobile Geräte</Name><State-Details ValueTable=""intune-userDeviceCount-details""><State-Details-Filter FilterColumn=""operatingSystem""><Value>Android</Value><Value>iOS</Value></State-Details-Filter><State-Details-Column Name=""Name"" ValueColumn=""deviceName"" Display=""STRING"" /><State-Details-Column Name=""Model"" ValueColumn=""model"" Display=""STRING"" /><State-Details-Column Name=""Serial number"" ValueColumn=""serialNumber"" Display=""STRING"" /></State-Details></State-Info><State-Info Name=""Other Devices"" ValueTable=""Computation_IntuneOtherDeviceCount"" ValueColumn=""default""><Name Lang=""DE"">Sonstige Geräte</Name><State-Details ValueTable=""intune-userDeviceCount-details""><State-Details-Filter FilterColumn=""operatingSystem""><Value>MacOs</Value><Value>Linux</Value></State-Details-Filter><State-Details-Column Name=""Name"" ValueColumn=""deviceName"" Display=""STRING"" /><State-Details-Column Name=""Model"" ValueColumn=""model"" Display=""STRING"" /><State-Details-Column Name=""Serial number"" ValueColumn=""serialNumber"" Display=""STRING"" /></State-Details></State-Info></StateCategory>",
                    "StateCategory[@Name='contactInformationWidget']");

                // insert Intune-specific translation elements if missing
                hasChanges |= DoXmlInsertElement(XmlRoot, "HealthCards/HealthCard[@Name='DefaultComputer']/Translations",
                    "Translator[@Name='complianceState']",
                    @"<Translator Name=""complianceState""><DefaultTranslation Name=""Unknown"" StateLevel=""Error""><Name Lang=""DE"">Unbekannt</Name></DefaultTranslation><Translation Name=""compliant"" StateLevel=""Info""><Name Lang=""DE"">Konform</Name><Value>compliant</Value></Translation><Translation Name=""Not compliant"" StateLevel=""Info""><Name Lang=""DE"">Nicht konform</Name><Value>not compliant</Value></Translation></Translator>" );

                // Gives every listed managementState value a display name with StateLevel Info.
                // The DefaultTranslation element named Unknown, with StateLevel Error, is the
                // entry defined for other values. Like the previous translator call, this one
                // passes no position argument.
                hasChanges |= DoXmlInsertElement(XmlRoot, "HealthCards/HealthCard[@Name='DefaultComputer']/Translations",
                    "Translator[@Name='managementState']",
                    @"<Translator Name=""managementState""><DefaultTranslation Name=""Unknown"" StateLevel=""Error""><Name Lang=""DE"">Unbekannt</Name></DefaultTranslation><Translation Name=""managed"" StateLevel=""Info""><Name Lang=""DE"">Verwaltet</Name><Value>managed</Value></Translation><Translation Name=""retirePending"" StateLevel=""Info""><Name Lang=""DE"">Ruhestand ausgesetzt</Name><Value>retirePending</Value></Translation><Translation Name=""retireFailed"" StateLevel=""Info""><Name Lang=""DE"">Ruhestand fehlgeschlagen</Name><Value>retireFailed</Value></Translation><Translation Name=""wipePending"" StateLevel=""Info""><Name Lang=""DE"">Bereinigung ausgesetzt</Name><Value>wipePending</Value></Translation><Translation Name=""wipeFailed"" StateLevel=""Info""><Name Lang=""DE"">Bereinigung fehlgeschlagen</Name><Value>wipeFailed</Value></Translation><Translation Name=""unhealthy"" StateLevel=""Info""><Name Lang=""DE"">Ungesund</Name><Value>unhealthy</Value></Translation><Translation Name=""deletePending"" StateLevel=""Info""><Name Lang=""DE"">Löschen ausgesetzt</Name><Value>deletePending</Value></Translation><Translation Name=""retireIssued"" StateLevel=""Info""><Name Lang=""DE"">Ruhestand erteilt</Name><Value>retireIssued</Value></Translation><Translation Name=""wipeIssued"" StateLevel=""Info""><Name Lang=""DE"">Bereinigung erteilt</Name><Value>wipeIssued</Value></Translation><Translation Name=""wipeCanceled"" StateLevel=""Info""><Name Lang=""DE"">Bereinigung abgebrochen</Name><Value>wipeCanceled</Value></Translation><Translation Name=""retireCanceled"" StateLevel=""Info""><Name Lang=""DE"">Ruhestand abgebrochen</Name><Value>retireCanceled</Value></Translation><Translation Name=""discovered"" StateLevel=""Info""><Name Lang=""DE"">Entdeckt</Name><Value>discovered</Value></Translation></Translator>" );

                // bitlocker_volume maps the values 0 to 3 to operating-system, fixed, removable
                // and unknown volume names, each with DE and EN text. It is added only when
                // withIntuneConfig is set.
                hasChanges |= DoXmlInsertElement(XmlRoot, "HealthCards/HealthCard[@Name='DefaultComputer']/Translations",
                    "Translator[@Name='bitlocker_volume']",
                    @"<Translator Name=""bitlocker_volume""><DefaultTranslation Name=""Unknown"" StateLevel=""Error""><Name Lang=""DE"">Unbekannt</Name><Name Lang=""EN"">Unknown</Name></DefaultTranslation><Translation Name=""volume_operatingsystem"" StateLevel=""Info""><Name Lang=""DE"">Systemlaufwerk</Name><Name Lang=""EN"">Operating system volume</Name><Value>0</Value></Translation><Translation Name=""volume_fixed"" StateLevel=""Info""><Name Lang=""DE"">Festes Datenlaufwerk</Name><Name Lang=""EN"">Fixed data volume</Name><Value>1</Value></Translation><Translation Name=""volume_removable"" StateLevel=""Info""><Name Lang=""DE"">Wechselbares Laufwerk</Name><Name Lang=""EN"">Removable data volume</Name><Value>2</Value></Translation><Translation Name=""volume_unknown"" StateLevel=""Info""><Name Lang=""DE"">Unbekanntes Laufwerk</Name><Name Lang=""EN"">Unknown volume</Name><Value>3</Value></Translation></Translator>" );

                }

                // insert Citrix-specific config elements if missing
                if (withCitrixConfig)
                {

                    // Creates DefaultVirtualSession as an empty skeleton holding all seven
                    // sections, positioned relative to DefaultComputer. It has to run before the
                    // rest of this block, because each following call uses one of its sections as
                    // the parent path.
                    hasChanges |= DoXmlInsertElement(XmlRoot, "HealthCards",
                    "HealthCard [@Name='DefaultVirtualSession']",
                         @"<HealthCard Name=""DefaultVirtualSession"" InformationClass=""VirtualSession""><NamedParameters></NamedParameters><Computations></Computations><Translations></Translations><Header></Header><CategoriesStatic></CategoriesStatic><CategoriesStatic-Slim></CategoriesStatic-Slim><CategoriesHistory></CategoriesHistory></HealthCard>",
                    "HealthCard [@Name='DefaultComputer']");
                    // VirtualSessionName is not taken from a data table but from
                    // Computation_DomainRegEx, the computation inserted further down in this
                    // block; it is also the card's second header value.
                    hasChanges |= DoXmlInsertElement(XmlRoot, "HealthCards/HealthCard[@Name='DefaultVirtualSession']/NamedParameters",
                        "NamedParameter[@ParameterName='VirtualSessionName']",
                        @"<NamedParameter ParameterName=""VirtualSessionName"" Name=""Session name"" Display=""STRING"" ValueTable=""Computation_DomainRegEx"" ValueColumn=""default""><Name Lang=""DE"">Session</Name></NamedParameter>",
                        null);
                    // DNSName and HostedMachine below come from citrix-session-machine, DomainName
                    // from citrix-session-user, DeviceName from the ClientName column of the
                    // current connection, and VirtualSessionStatus from ConnectionState of
                    // citrix-session.
                    hasChanges |= DoXmlInsertElement(XmlRoot, "HealthCards/HealthCard[@Name='DefaultVirtualSession']/NamedParameters",
                        "NamedParameter[@ParameterName='DNSName']",
                        @"<NamedParameter ParameterName=""DNSName"" Name=""DNS name"" Display=""STRING"" ValueTable=""citrix-session-machine"" ValueColumn=""DnsName"" ><Name Lang=""DE"">DNS Name</Name></NamedParameter>",
                        null);
                    // Domain name of the session user, read from the Domain column of
                    // citrix-session-user; the UserInformationWidget below shows the same column.
                    hasChanges |= DoXmlInsertElement(XmlRoot, "HealthCards/HealthCard[@Name='DefaultVirtualSession']/NamedParameters",
                        "NamedParameter[@ParameterName='DomainName']",
                        @"<NamedParameter ParameterName=""DomainName"" Name=""Domain name"" Display=""STRING"" ValueTable=""citrix-session-user"" ValueColumn=""Domain""><Name Lang=""DE"">Domäne Name</Name></NamedParameter>",
                        null);
                    // The hosting machine name; the MachineInformationWidget's Hostname row reads
                    // the same column directly rather than through this parameter.
                    hasChanges |= DoXmlInsertElement(XmlRoot, "HealthCards/HealthCard[@Name='DefaultVirtualSession']/NamedParameters",
                        "NamedParameter[@ParameterName='HostedMachine']",
                        @"<NamedParameter ParameterName=""HostedMachine"" Name=""HostedMachine"" Display=""STRING"" ValueTable=""citrix-session-machine"" ValueColumn=""HostedMachine""><Name Lang=""DE"">Hosted Machine</Name></NamedParameter>",
                        null);
                    // DeviceName is the local client's name as reported by the current connection,
                    // not the hosting machine.
                    hasChanges |= DoXmlInsertElement(XmlRoot, "HealthCards/HealthCard[@Name='DefaultVirtualSession']/NamedParameters",
                        "NamedParameter[@ParameterName='DeviceName']",
                        @"<NamedParameter ParameterName=""DeviceName"" Name=""Computername"" Display=""STRING"" ValueTable=""citrix-session-currentConnection"" ValueColumn=""ClientName""><Name Lang=""DE"">Gerätname</Name></NamedParameter>",
                        null);
                    // Exposes the raw ConnectionState value; the session widget shows the same
                    // column translated through citrix_connectionState.
                    hasChanges |= DoXmlInsertElement(XmlRoot, "HealthCards/HealthCard[@Name='DefaultVirtualSession']/NamedParameters",
                       "NamedParameter[@ParameterName='VirtualSessionStatus']",
                       @"<NamedParameter ParameterName=""VirtualSessionStatus"" Name=""Session status"" Display=""STRING"" ValueTable=""citrix-session"" ValueColumn=""ConnectionState""><Name Lang=""DE"">Session Status</Name></NamedParameter>",
                       null);
                    // Each Computation-DiffDateTime pairs a start column (ValueColumn0) with an
                    // end column (ValueColumn1) of citrix-session-currentConnection.
                    // SessionDuration feeds the LogOn Duration row, which displays it as
                    // DURATION_MILLI.
                    hasChanges |= DoXmlInsertElement(XmlRoot, "HealthCards/HealthCard[@Name='DefaultVirtualSession']/Computations",
                        "Computation-DiffDateTime[@Name='SessionDuration']",
                        @"<Computation-DiffDateTime Name=""SessionDuration"" ValueTable0=""citrix-session-currentConnection"" ValueColumn0=""LogOnStartDate"" ValueTable1=""citrix-session-currentConnection"" ValueColumn1=""LogOnEndDate"" />",
                        null);
                    // VMSDuration pairs the VMStartStartDate and VMStartEndDate columns of the
                    // current connection.
                    hasChanges |= DoXmlInsertElement(XmlRoot, "HealthCards/HealthCard[@Name='DefaultVirtualSession']/Computations",
                        "Computation-DiffDateTime[@Name='VMSDuration']",
                        @"<Computation-DiffDateTime Name=""VMSDuration"" ValueTable0=""citrix-session-currentConnection"" ValueColumn0=""VMStartStartDate"" ValueTable1=""citrix-session-currentConnection"" ValueColumn1=""VMStartEndDate"" />",
                        null);
                    // HDXDuration feeds the HDX Duration row of SessionConnectionInformationWidget
                    // through Computation_HDXDuration.
                    hasChanges |= DoXmlInsertElement(XmlRoot, "HealthCards/HealthCard[@Name='DefaultVirtualSession']/Computations",
                       "Computation-DiffDateTime[@Name='HDXDuration']",
                       @"<Computation-DiffDateTime Name=""HDXDuration"" ValueTable0=""citrix-session-currentConnection"" ValueColumn0=""HdxStartDate"" ValueTable1=""citrix-session-currentConnection"" ValueColumn1=""HdxEndDate"" />",
                       null);
                    // GpoDuration feeds the GPO Duration row through Computation_GpoDuration.
                    hasChanges |= DoXmlInsertElement(XmlRoot, "HealthCards/HealthCard[@Name='DefaultVirtualSession']/Computations",
                       "Computation-DiffDateTime[@Name='GpoDuration']",
                       @"<Computation-DiffDateTime Name=""GpoDuration"" ValueTable0=""citrix-session-currentConnection"" ValueColumn0=""GpoStartDate"" ValueTable1=""citrix-session-currentConnection"" ValueColumn1=""GpoEndDate"" />",
                       null);
                    // LogOnScriptDuration feeds the LogOnScripts Duration row through
                    // Computation_LogOnScriptDuration.
                    hasChanges |= DoXmlInsertElement(XmlRoot, "HealthCards/HealthCard[@Name='DefaultVirtualSession']/Computations",
                       "Computation-DiffDateTime[@Name='LogOnScriptDuration']",
                       @"<Computation-DiffDateTime Name=""LogOnScriptDuration"" ValueTable0=""citrix-session-currentConnection"" ValueColumn0=""LogOnScriptsStartDate"" ValueTable1=""citrix-session-currentConnection"" ValueColumn1=""LogOnScriptsEndDate"" />",
                       null);
                    // ProfileLoadDuration feeds the Profileload Duration row through
                    // Computation_ProfileLoadDuration.
                    hasChanges |= DoXmlInsertElement(XmlRoot, "HealthCards/HealthCard[@Name='DefaultVirtualSession']/Computations",
                       "Computation-DiffDateTime[@Name='ProfileLoadDuration']",
                       @"<Computation-DiffDateTime Name=""ProfileLoadDuration"" ValueTable0=""citrix-session-currentConnection"" ValueColumn0=""ProfileLoadStartDate"" ValueTable1=""citrix-session-currentConnection"" ValueColumn1=""ProfileLoadEndDate"" />",
                       null);
                    hasChanges |= DoXmlInsertElement(XmlRoot, "HealthCards/HealthCard[@Name='DefaultVirtualSession']/Computations",
                       "Computation-DiffDateTime[@Name='InteractiveDuration']",
                       @"<Computation-DiffDateTime Name=""InteractiveDuration"" ValueTable0=""citrix-session-currentConnection"" ValueColumn0=""InteractiveStartDate"" ValueTable1=""citrix-session-currentConnection"" ValueColumn1=""InteractiveStartDate"" />",
                       null);
                    // Cpu_Used applies a="0.001" to the machine's Cpu column and has no second
                    // input. CPU Utilization reads it through Computation_Cpu_Used with Display
                    // PERCENT100 and thresholds 50 and 80.
                    hasChanges |= DoXmlInsertElement(XmlRoot,"HealthCards/HealthCard[@Name='DefaultVirtualSession']/Computations",
                        "Computation-LinearAddition[@Name='Cpu_Used']",
                        @"<Computation-LinearAddition Name=""Cpu_Used"" ValueTable0=""citrix-session-machine"" ValueColumn0=""Cpu"" a=""0.001"" />",
                        null);
                    // Memory_Used has the same shape on the Memory column and feeds the RAM/Memory
                    // Utilization row.
                    hasChanges |= DoXmlInsertElement(XmlRoot, "HealthCards/HealthCard[@Name='DefaultVirtualSession']/Computations",
                        "Computation-LinearAddition[@Name='Memory_Used']",
                        @"<Computation-LinearAddition Name=""Memory_Used"" ValueTable0=""citrix-session-machine"" ValueColumn0=""Memory"" a=""0.001"" />",
                        null);
                    // Disk_Used has the same shape on the Disk column and feeds the Disk
                    // Utilization row; the mobile card defines its own, different Disk_Used.
                    hasChanges |= DoXmlInsertElement(XmlRoot, "HealthCards/HealthCard[@Name='DefaultVirtualSession']/Computations",
                        "Computation-LinearAddition[@Name='Disk_Used']",
                        @"<Computation-LinearAddition Name=""Disk_Used"" ValueTable0=""citrix-session-machine"" ValueColumn0=""Disk"" a=""0.001"" />",
                        null);
                    // The verbatim string puts [^\\]+$ into the attribute, and as a .NET regex
                    // this matches the run of characters after the last backslash. Example: a
                    // machine Name of CORP\VDI-07 yields VDI-07, which VirtualSessionName then
                    // shows.
                    hasChanges |= DoXmlInsertElement(XmlRoot, "HealthCards/HealthCard[@Name='DefaultVirtualSession']/Computations",
                        "Computation-RegEx[@Name='DomainRegEx']",
                        @"<Computation-RegEx Name=""DomainRegEx"" RegExFilter=""[^\\]+$"" ValueTable=""citrix-session-machine"" ValueColumn=""Name"" />",
                        null);
                    // Divides OutputBandwidthUsed by OutputBandwidthAvailable, both from
                    // citrix-session-metrics. The Output Bandwidth Used row shows it with Display
                    // PERCENT and thresholds written as fractions, 0.30 and 0.50, whereas the
                    // PERCENT100 rows use whole numbers such as 50 and 80.
                    hasChanges |= DoXmlInsertElement(XmlRoot, "HealthCards/HealthCard[@Name='DefaultVirtualSession']/Computations",
                        "Computation-Percent[@Name='UsedOutputBandwidth_relative']",
                        @"<Computation-Percent Name=""UsedOutputBandwidth_relative"" DividendValueTable=""citrix-session-metrics""  DividendValueColumn=""OutputBandwidthUsed""  DivisorValueTable=""citrix-session-metrics"" DivisorValueColumn=""OutputBandwidthAvailable""/>",
                        null);
                    // insert Citrix-specific translation elements if missing
                    hasChanges |= DoXmlInsertElement(XmlRoot, "HealthCards/HealthCard[@Name='DefaultVirtualSession']/Translations",
                        "Translator[@Name='citrix_connectionState']",
                        @"<Translator Name=""citrix_connectionState""><DefaultTranslation Name=""Unknown"" StateLevel=""Error""><Name Lang=""DE"">Unbekannt</Name><Name Lang=""EN"">Unknown</Name></DefaultTranslation><Translation Name=""Connected"" StateLevel=""Ok""><Name Lang=""DE"">Verbunden</Name><Name Lang=""EN"">Connected</Name><Value>1</Value></Translation><Translation Name=""Disconnected"" StateLevel=""Error""><Name Lang=""DE"">Getrennt</Name><Name Lang=""EN"">Disconnected</Name><Value>2</Value></Translation><Translation Name=""Disconnected"" StateLevel=""Error""><Name Lang=""DE"">Beendet</Name><Name Lang=""EN"">Terminated</Name><Value>3</Value></Translation><Translation Name=""PreparingSession"" StateLevel=""Ok""><Name Lang=""DE"">Sitzung wird vorbereitet</Name><Name Lang=""EN"">Preparing Session</Name><Value>4</Value></Translation><Translation Name=""Active"" StateLevel=""Ok""><Name Lang=""DE"">Aktiv</Name><Name Lang=""EN"">Active</Name><Value>5</Value></Translation><Translation Name=""Reconnecting"" StateLevel=""Ok""><Name Lang=""DE"">Wiederverbinden</Name><Name Lang=""EN"">Reconnecting</Name><Value>6</Value></Translation><Translation Name=""NonBrokeredSession"" StateLevel=""Error""><Name Lang=""DE"">Nicht vermittelte Sitzung</Name><Name Lang=""EN"">NonBrokered Session</Name><Value>7</Value></Translation><Translation Name=""Other"" StateLevel=""Error""><Name Lang=""DE"">Andere</Name><Name Lang=""EN"">Other</Name><Value>8</Value></Translation><Translation Name=""Pending"" StateLevel=""Error""><Name Lang=""DE"">Ausstehend</Name><Name Lang=""EN"">Pending</Name><Value>9</Value></Translation></Translator>");
                    // citrix_anonym turns the IsAnonymous value True or False into Yes or No, both
                    // at StateLevel Ok.
                    hasChanges |= DoXmlInsertElement(XmlRoot, "HealthCards/HealthCard[@Name='DefaultVirtualSession']/Translations",
                        "Translator[@Name='citrix_anonym']",
                        @"<Translator Name=""citrix_anonym""><DefaultTranslation Name=""Unknown"" StateLevel=""Error""><Name Lang=""DE"">Unbekannt</Name><Name Lang=""EN"">Unknown</Name></DefaultTranslation><Translation Name=""Yes"" StateLevel=""Ok""><Name Lang=""DE"">Ja</Name><Name Lang=""EN"">Yes</Name><Value>True</Value></Translation><Translation Name=""No"" StateLevel=""Ok""><Name Lang=""DE"">Nein</Name><Name Lang=""EN"">No</Name><Value>False</Value></Translation></Translator>");
                    // For maintenance mode the True value maps to StateLevel Error and False to
                    // Ok, unlike citrix_anonym, where both answers are Ok.
                    hasChanges |= DoXmlInsertElement(XmlRoot, "HealthCards/HealthCard[@Name='DefaultVirtualSession']/Translations",
                        "Translator[@Name='citrix_IsMaintanceModeActive']",
                        @"<Translator Name=""citrix_IsMaintanceModeActive""><DefaultTranslation Name=""Unknown"" StateLevel=""Error""><Name Lang=""DE"">Unbekannt</Name><Name Lang=""EN"">Unknown</Name></DefaultTranslation><Translation Name=""Yes"" StateLevel=""Error""><Name Lang=""DE"">Ja</Name><Name Lang=""EN"">Yes</Name><Value>True</Value></Translation><Translation Name=""No"" StateLevel=""Ok""><Name Lang=""DE"">Nein</Name><Name Lang=""EN"">No</Name><Value>False</Value></Translation></Translator>");
                    // Maps allocation type 1 to Static and 2 to Random; the
                    // MachineInformationWidget uses it for its Allocation Type row.
                    hasChanges |= DoXmlInsertElement(XmlRoot, "HealthCards/HealthCard[@Name='DefaultVirtualSession']/Translations",
                        "Translator[@Name='citrix_allocationType']",
                        @"<Translator Name=""citrix_allocationType""><DefaultTranslation Name=""Unknown"" StateLevel=""Error""><Name Lang=""DE"">Unbekannt</Name><Name Lang=""EN"">Unknown</Name></DefaultTranslation><Translation Name=""Static"" StateLevel=""Ok""><Name Lang=""DE"">Statisch</Name><Name Lang=""EN"">Static</Name><Value>1</Value></Translation><Translation Name=""Random"" StateLevel=""Ok""><Name Lang=""DE"">Zufällig</Name><Name Lang=""EN"">Random</Name><Value>2</Value></Translation></Translator>");
                    // The header shows the user's full name first; UserFullName is the global
                    // parameter inserted at the start of this method.
                    hasChanges |= DoXmlInsertElement(XmlRoot, "HealthCards/HealthCard[@Name='DefaultVirtualSession']/Header",
                        "HeaderValue[@ParameterName='UserFullName']",
                        @"<HeaderValue InformationClass=""User"" ParameterName=""UserFullName"" />",
                        null);
                    // The second header value, tagged with InformationClass VirtualSession, shows
                    // the regex-derived session name.
                    hasChanges |= DoXmlInsertElement(XmlRoot, "HealthCards/HealthCard[@Name='DefaultVirtualSession']/Header",
                        "HeaderValue[@ParameterName='VirtualSessionName']",
                        @"<HeaderValue InformationClass=""VirtualSession"" ParameterName=""VirtualSessionName"" />",
                        null);
                        // UserInformationWidget lists user name, full name and domain from
                        // citrix-session-user, then DNS name and desktop group from
                        // citrix-session-machine, after an EmptyConstant title row.
                        hasChanges |= DoXmlInsertElement(XmlRoot, "HealthCards/HealthCard[@Name='DefaultVirtualSession']/CategoriesStatic",
                        "StateCategory[@Name='UserInformationWidget']",
                        @"<StateCategory Name=""UserInformationWidget""><State-Info Name=""User Info"" ValueTable=""Computation_EmptyConstant"" ValueColumn=""default""><Name Lang=""DE"">Benutzer-Informationen</Name></State-Info><State-Info Name=""User Name"" ValueTable=""citrix-session-user"" ValueColumn=""UserName""><Name Lang=""DE"">Benutzername</Name></State-Info><State-Info Name=""Fullname"" ValueTable=""citrix-session-user"" ValueColumn=""FullName""><Name Lang=""DE"">Vollständiger Name</Name></State-Info><State-Info Name=""Domain"" ValueTable=""citrix-session-user"" ValueColumn=""Domain""><Name Lang=""DE"">Domäne</Name></State-Info><State-Info Name=""Dns"" ValueTable=""citrix-session-machine"" ValueColumn=""DnsName""><Name Lang=""DE"">DNS Name</Name></State-Info><State-Info Name=""Desktop Group"" ValueTable=""citrix-session-machine"" ValueColumn=""DesktopGroupName""><Name Lang=""DE"">Desktopgruppe</Name></State-Info></StateCategory>");
                    // The session widget combines the VirtualSessionName parameter, start and end
                    // dates shown as DATETIME, client name and address, and two translated rows
                    // that use citrix_connectionState and citrix_anonym from above.
                    hasChanges |= DoXmlInsertElement(XmlRoot, "HealthCards/HealthCard[@Name='DefaultVirtualSession']/CategoriesStatic",
                        "StateCategory[@Name='SessionInformationWidget']",
                        @"<StateCategory Name=""SessionInformationWidget""><State-Info Name=""Session Info"" ValueTable=""Computation_EmptyConstant"" ValueColumn=""default""><Name Lang=""DE"">Session-Informationen</Name></State-Info><State-Info Name=""Session name"" ParameterName=""VirtualSessionName""><Name Lang=""DE"">Sessionname</Name></State-Info><State-Info Name=""Start Date"" ValueTable=""citrix-session"" Display=""DATETIME"" ValueColumn=""StartDate""><Name Lang=""DE"">Startdatum</Name></State-Info><State-Info Name=""End Date"" ValueTable=""citrix-session"" Display=""DATETIME"" ValueColumn=""EndDate""><Name Lang=""DE"">Enddatum</Name></State-Info><State-Translation Name=""Connection State"" ValueTable=""citrix-session"" ValueColumn=""ConnectionState"" Translation=""citrix_connectionState"" DefaultState=""Ok""><Name Lang=""DE"">Verbindungsstatus</Name></State-Translation><State-Info Name=""Client Name"" ValueTable=""citrix-session-currentConnection"" ValueColumn=""ClientName""><Name Lang=""DE"">Lokaler Client Name</Name></State-Info><State-Info Name=""Client IP Address"" ValueTable=""citrix-session-currentConnection"" ValueColumn=""ClientAddress""><Name Lang=""DE"">Lokale IP-Adresse</Name></State-Info><State-Translation Name=""Anonymous"" ValueTable=""citrix-session"" ValueColumn=""IsAnonymous"" Translation=""citrix_anonym""><Name Lang=""DE"">Anonym</Name></State-Translation></StateCategory>");
                    // All seven duration levels use Warning 50000 and Error 120000 with Direction
                    // up; with DURATION_MILLI these read as 50 and 120 seconds. Four of them come
                    // from the DiffDateTime computations and two straight from connection columns.
                    // The LogOn Duration row also carries three session quick actions.
                    hasChanges |= DoXmlInsertElement(XmlRoot, "HealthCards/HealthCard[@Name='DefaultVirtualSession']/CategoriesStatic",
                        "StateCategory[@Name='SessionConnectionInformationWidget']",
                        @"<StateCategory Name=""SessionConnectionInformationWidget""><State-Info Name=""Connection Info"" ValueTable=""Computation_EmptyConstant"" ValueColumn=""default""><Name Lang=""DE"">Verbindung-Informationen</Name></State-Info><State-Level Name=""LogOn Duration"" Display=""DURATION_MILLI"" ValueTable=""Computation_SessionDuration"" ValueColumn=""default"" Direction=""up"" Warning=""50000"" Error=""120000"" DefaultState=""Ok""><Name Lang=""DE"">Anmeldedauer</Name><Description Lang=""EN"">Measured Logon Duration in this Citrix session.</Description><Description Lang=""DE"">Gemessene Anmeldedauer für diese Citrix session.</Description><QuickActions><QuickAction Name=""Session Logoff""/><QuickAction Name=""Session Hidden""/><QuickAction Name=""Send message to Session""/></QuickActions></State-Level><State-Level Name=""Brokering Duration"" ValueTable=""citrix-session-currentConnection"" ValueColumn=""BrokeringDuration"" Display=""DURATION_MILLI"" Direction=""up"" Warning=""50000"" Error=""120000"" DefaultState=""Ok""><Name Lang=""DE"">Vermittlungsdauer</Name></State-Level><State-Level Name=""Authentication Duration"" ValueTable=""citrix-session-currentConnection"" ValueColumn=""AuthenticationDuration"" Display=""DURATION_MILLI"" Direction=""up"" Warning=""50000"" Error=""120000"" DefaultState=""Ok""><Name Lang=""DE"">Authentifizierungsdauer</Name></State-Level><State-Level Name=""HDX Duration"" ValueTable=""Computation_HDXDuration"" ValueColumn=""default"" Display=""DURATION_MILLI"" Direction=""up"" Warning=""50000"" Error=""120000"" DefaultState=""Ok""><Name Lang=""DE"">HDX Dauer</Name></State-Level><State-Level Name=""GPO Duration"" ValueTable=""Computation_GpoDuration"" ValueColumn=""default"" Display=""DURATION_MILLI"" Direction=""up"" Warning=""50000"" Error=""120000"" DefaultState=""Ok""><Name Lang=""DE"">GPO Dauer</Name></State-Level><State-Level Name=""LogOnScripts Duration"" ValueTable=""Computation_LogOnScriptDuration"" ValueColumn=""default"" Display=""DURATION_MILLI"" Direction=""up"" Warning=""50000"" Error=""120000"" DefaultState=""Ok""><Name Lang=""DE"">Anmeldeskripte Dauer</Name></State-Level><State-Level Name=""Profileload Duration"" Display=""DURATION_MILLI"" ValueTable=""Computation_ProfileLoadDuration"" ValueColumn=""default"" Direction=""up"" Warning=""50000"" Error=""120000"" DefaultState=""Ok""><Name Lang=""DE"">Profilladezeit</Name></State-Level></StateCategory>");
                    // Machine facts come from citrix-session-machine. The allocation-type and
                    // maintenance-mode rows use the two translators inserted above.
                    hasChanges |= DoXmlInsertElement(XmlRoot, "HealthCards/HealthCard[@Name='DefaultVirtualSession']/CategoriesStatic",
                        "StateCategory[@Name='MachineInformationWidget']",
                        @"<StateCategory Name=""MachineInformationWidget""><State-Info Name=""Host Info"" ValueTable=""Computation_EmptyConstant"" ValueColumn=""default""><Name Lang=""DE"">Host-Informationen</Name></State-Info><State-Info Name=""Hostname"" ValueTable=""citrix-session-machine"" ValueColumn=""HostedMachine""><Name Lang=""DE"">Hostname</Name></State-Info><State-Info Name=""Host Catalog"" ValueTable=""citrix-session-machine"" ValueColumn=""CatalogName""><Name Lang=""DE"">Hostkatalog</Name></State-Info><State-Info Name=""Operating system"" ValueTable=""citrix-session-machine"" ValueColumn=""OSType""><Name Lang=""DE"">Betriebssystem</Name></State-Info><State-Info Name=""Agent Version"" ValueTable=""citrix-session-machine"" ValueColumn=""AgentVersion""><Name Lang=""DE"">VDA Version</Name></State-Info><State-Info Name=""Host IP Adress"" ValueTable=""citrix-session-machine"" ValueColumn=""IPAddress""><Name Lang=""DE"">Host IP-Addresse</Name></State-Info><State-Translation Name=""Allocation Type"" ValueTable=""citrix-session-machine"" ValueColumn=""AllocationType"" Translation=""citrix_allocationType""><Name Lang=""DE"">Zuweisungstyp</Name></State-Translation><State-Translation Name=""Maintenance Mode active"" ValueTable=""citrix-session-machine"" ValueColumn=""IsInMaintenanceMode"" Translation=""citrix_IsMaintanceModeActive"" DefaultState=""Ok""><Name Lang=""DE"">Wartungsmodus aktiv</Name></State-Translation></StateCategory>");
                    // Utilization levels read the three scaled computations with Display
                    // PERCENT100, Warning 50 and Error 80, followed by the machine's current
                    // session count.
                    hasChanges |= DoXmlInsertElement(XmlRoot, "HealthCards/HealthCard[@Name='DefaultVirtualSession']/CategoriesStatic",
                        "StateCategory[@Name='MachineUsageMetricWidget']",
                        @"<StateCategory Name=""MachineUsageMetricWidget""><State-Info Name=""Host Utilization Info"" ValueTable=""Computation_EmptyConstant"" ValueColumn=""default""><Name Lang=""DE"">Host Nutzung-Informationen</Name></State-Info><State-Level Name=""CPU Utilization"" ValueTable=""Computation_Cpu_Used"" ValueColumn=""default"" Display=""PERCENT100"" Direction=""up"" Warning=""50"" Error=""80"" DefaultState=""Ok""><Name Lang=""DE"">CPU Auslastung</Name></State-Level><State-Level Name=""RAM/Memory Utilization"" ValueTable=""Computation_Memory_Used"" ValueColumn=""default"" Display=""PERCENT100"" Direction=""up"" Warning=""50"" Error=""80"" DefaultState=""Ok""><Name Lang=""DE"">RAM/Arbeitsspeicher Auslastung</Name></State-Level><State-Level Name=""Disk Utilization"" ValueTable=""Computation_Disk_Used"" ValueColumn=""default"" Display=""PERCENT100"" Direction=""up"" Warning=""50"" Error=""80"" DefaultState=""Ok""><Name Lang=""DE"">Speicher Auslastung</Name></State-Level><State-Info Name=""Current Session Count"" ValueTable=""citrix-session-machine"" ValueColumn=""CurrentSessionCount""><Name Lang=""DE"">Aktuelle Sitzungsanzahl</Name></State-Info></StateCategory>");
                    // Network history rows. Input Bandwidth Used rises toward Error (Warning
                    // 100000000, Error 200000000). Output Bandwidth Available uses Direction down,
                    // with Warning 75000000 above Error 5000000. The relative Output Bandwidth
                    // Used row reads UsedOutputBandwidth_relative. Each measured row pairs a
                    // details table with a chart on the same citrix-session-details table.
                    hasChanges |= DoXmlInsertElement(XmlRoot, "HealthCards/HealthCard[@Name='DefaultVirtualSession']/CategoriesHistory",
                        "StateCategory[@Name='Network Performance']",
                        @"<StateCategory Name=""Network Performance""><Name Lang=""DE"">Netzwerk Performance</Name><Description Lang=""EN"">Information about network performance</Description><Description Lang=""DE"">Informationen über die Netzwerk Performance</Description><State-Level Name=""Input Bandwidth Used"" Display=""BITS_PERSECOND"" ValueTable=""citrix-session-metrics"" ValueColumn=""InputBandwidthUsed"" Direction=""up"" Warning=""100000000"" Error=""200000000"" UnitFormat=""{0} Mbit/s""><Name Lang=""DE"">Genutzte Input Bandbreite</Name><Description Lang=""EN"">Used Input Bandwidth in this Citrix session.</Description><Description Lang=""DE"">Genutzte Input Bandbreite in dieser Citrix-Sitzung.</Description><State-Details ValueTable=""citrix-session-details-inputBandwidthUsed""><State-Details-Column Name=""From"" Description=""Time of measure"" ValueColumn=""time"" Display=""TIME""><Name Lang=""DE"">Zeitpunkt</Name><Description Lang=""DE"">Zeitpunkt des Messwerts</Description></State-Details-Column><State-Details-Column Name=""Usage"" ValueColumn=""Value"" Display=""BYTES""><Name Lang=""DE"">Nutzung</Name></State-Details-Column></State-Details><State-Chart ValueTable=""citrix-session-details-inputBandwidthUsed"" TimeColumn=""time"" ValueColumn=""Value"" StepLengthScale=""20"" StepLengthLine=""20"" MaxValue=""150"" MinValue=""0""/></State-Level><State-Level Name=""Output Bandwidth Available"" Display=""BITS_PERSECOND"" ValueTable=""citrix-session-metrics"" ValueColumn=""OutputBandwidthAvailable"" Direction=""down"" Warning=""75000000"" Error=""5000000"" DefaultState=""Ok"" UnitFormat=""{0} Mbit/s""><Name Lang=""DE"">Verfügbare Output Bandbreite</Name><Description Lang=""EN"">Output Bandwidth available  in this Citrix session.</Description><Description Lang=""DE"">Verfügbare Output Bandbreite in dieser Citrix-Sitzung.</Description><QuickActions><QuickAction Name=""Session Logoff""/><QuickAction Name=""Session Hidden""/><QuickAction Name=""Send message to Session""/></QuickActions><State-Details ValueTable=""citrix-session-details-outputBandwidthAvailable""><State-Details-Column Name=""From"" Description=""Time of measure"" ValueColumn=""time"" Display=""TIME""><Name Lang=""DE"">Zeitpunkt</Name><Description Lang=""DE"">Zeitpunkt des Messwerts</Description></State-Details-Column><State-Details-Column Name=""Usage"" ValueColumn=""Value"" Display=""BYTES""><Name Lang=""DE"">Nutzung</Name></State-Details-Column></State-Details><State-Chart ValueTable=""citrix-session-details-outputBandwidthAvailable"" TimeColumn=""time"" ValueColumn=""Value"" StepLengthScale=""20"" StepLengthLine=""20"" MaxValue=""150"" MinValue=""0""/></State-Level><State-Level Name=""Output Bandwidth Used"" Display=""PERCENT"" ValueTable=""Computation_UsedOutputBandwidth_relative"" ValueColumn=""default"" Direction=""up"" Warning=""0.30"" Error=""0.50"" DefaultState=""Ok""><Name Lang=""DE"">Genutzte Output Bandbreite</Name><Description Lang=""EN"">Output Bandwidth used  in this Citrix session.</Description><Description Lang=""DE"">Genutzte Output Bandbreite in dieser Citrix-Sitzung.</Description><QuickActions><QuickAction Name=""Session Logoff""/><QuickAction Name=""Session Hidden""/><QuickAction Name=""Send message to Session""/></QuickActions></State-Level></StateCategory>");
                    // The three frame-rate levels use Direction down with Warning 15 and Error 10,
                    // and their charts span 0 to 40 in steps of 10; only the combined FPS row
                    // carries quick actions.
                    hasChanges |= DoXmlInsertElement(XmlRoot, "HealthCards/HealthCard[@Name='DefaultVirtualSession']/CategoriesHistory",
                        "StateCategory[@Name='HDX Performance']",
                        @"<StateCategory Name=""HDX Performance""><Name Lang=""DE"">HDX Performance</Name><Description Lang=""EN"">Information about HDX Performance</Description><Description Lang=""DE"">Informationen über HDX Performance</Description><State-Level Name=""Input FPS"" Display=""INTEGER"" ValueTable=""citrix-session-metrics"" ValueColumn=""InputFps"" Direction=""down"" Warning=""15"" Error=""10"" DefaultState=""Ok"" UnitFormat=""{0} PS""><Name Lang=""DE"">Input FPS</Name><Description Lang=""EN"">Frame rate per second transmitted from the server to the client.</Description><Description Lang=""DE"">Bildrate pro Sekunde, die vom Server an den Client übertragen werden.</Description><State-Details ValueTable=""citrix-session-details-inputFps""><State-Details-Column Name=""From"" Description=""Time of measure"" ValueColumn=""time"" Display=""TIME""><Name Lang=""DE"">Zeitpunkt</Name><Description Lang=""DE"">Zeitpunkt des Messwerts</Description></State-Details-Column><State-Details-Column Name=""Usage"" ValueColumn=""Value"" Display=""INTEGER""><Name Lang=""DE"">Nutzung</Name></State-Details-Column></State-Details><State-Chart ValueTable=""citrix-session-details-inputFps"" TimeColumn=""time"" ValueColumn=""Value"" StepLengthScale=""10"" StepLengthLine=""10"" MaxValue=""40"" MinValue=""0""/></State-Level><State-Level Name=""Output FPS"" Display=""INTEGER"" ValueTable=""citrix-session-metrics"" ValueColumn=""OutputFps"" Direction=""down"" Warning=""15"" Error=""10"" DefaultState=""Ok"" UnitFormat=""{0} PS""><Name Lang=""DE"">Output FPS</Name><Description Lang=""EN"">The frame rate the client displays on the screen after processing.</Description><Description Lang=""DE"">Bildrate pro Sekunde, die der Client nach Verarbeitung wirklich auf dem Bildschirm anzeigt.</Description><State-Details ValueTable=""citrix-session-details-outputFps""><State-Details-Column Name=""From"" Description=""Time of measure"" ValueColumn=""time"" Display=""TIME""><Name Lang=""DE"">Zeitpunkt</Name><Description Lang=""DE"">Zeitpunkt des Messwerts</Description></State-Details-Column><State-Details-Column Name=""Usage"" ValueColumn=""Value"" Display=""INTEGER""><Name Lang=""DE"">Nutzung</Name></State-Details-Column></State-Details><State-Chart ValueTable=""citrix-session-details-outputFps"" TimeColumn=""time"" ValueColumn=""Value"" StepLengthScale=""10"" StepLengthLine=""10"" MaxValue=""40"" MinValue=""0""/></State-Level><State-Level Name=""FPS (Frames per Second)"" Display=""INTEGER"" ValueTable=""citrix-session-metrics"" ValueColumn=""Fps"" Direction=""down"" Warning=""15"" Error=""10"" DefaultState=""Ok"" UnitFormat=""{0} PS""><Name Lang=""DE"">FPS (Bilder pro Sekunde)</Name><Description Lang=""EN"">Measured FPS (Frame per second)  in this Citrix session.</Description><Description Lang=""DE"">Gemessene  FPS (Bilder pro Sekunde) in dieser Citrix-Sitzung.</Description><QuickActions><QuickAction Name=""Session Logoff""/><QuickAction Name=""Session Hidden""/><QuickAction Name=""Send message to Session""/></QuickActions><State-Details ValueTable=""citrix-session-details-fps""><State-Details-Column Name=""From"" Description=""Time of measure"" ValueColumn=""time"" Display=""TIME""><Name Lang=""DE"">Zeitpunkt</Name><Description Lang=""DE"">Zeitpunkt des Messwerts</Description></State-Details-Column><State-Details-Column Name=""Usage"" ValueColumn=""Value"" Display=""INTEGER""><Name Lang=""DE"">Nutzung</Name></State-Details-Column></State-Details><State-Chart ValueTable=""citrix-session-details-fps"" TimeColumn=""time"" ValueColumn=""Value"" StepLengthScale=""10"" StepLengthLine=""10"" MaxValue=""40"" MinValue=""0""/></State-Level></StateCategory>");
                    // The round-trip row uses Warning 200 and Error 300. The server, client, WAN
                    // and delivery-controller latency rows use 100 and 150. Every chart spans 0 to
                    // 300 in steps of 20.
                    hasChanges |= DoXmlInsertElement(XmlRoot, "HealthCards/HealthCard[@Name='DefaultVirtualSession']/CategoriesHistory",
                        "StateCategory[@Name='Session Latency Performance']",
                        @"<StateCategory Name=""Session Latency Performance""><Name Lang=""DE"">Session Latenz Performance</Name><Description Lang=""EN"">Information about session latencies</Description><Description Lang=""DE"">Informationen über die Session Latenz</Description><State-Level Name=""IcaRttMS"" Display=""DURATION_MILLI"" ValueTable=""citrix-session-metrics"" ValueColumn=""IcaRttMS"" Direction=""up"" Warning=""200"" Error=""300"" DefaultState=""Ok"" UnitFormat=""{0} ms""><Name Lang=""DE"">ICA RTT</Name><Description Lang=""EN"">Measured response time (Round Trip Time) in this Citrix session.</Description><Description Lang=""DE"">Gemessene Reaktionszeit (Round Trip Time) in dieser Citrix-Sitzung.</Description><State-Details ValueTable=""citrix-session-details-icaRttMS""><State-Details-Column Name=""From"" Description=""Time of measure"" ValueColumn=""time"" Display=""TIME""><Name Lang=""DE"">Zeitpunkt</Name><Description Lang=""DE"">Zeitpunkt des Messwerts</Description></State-Details-Column><State-Details-Column Name=""Usage"" ValueColumn=""Value"" Display=""DURATION_MILLI""><Name Lang=""DE"">Nutzung</Name></State-Details-Column></State-Details><State-Chart ValueTable=""citrix-session-details-icaRttMS"" TimeColumn=""time"" ValueColumn=""Value"" StepLengthScale=""20"" StepLengthLine=""20"" MaxValue=""300"" MinValue=""0""/></State-Level><State-Level Name=""ICA Latency"" Display=""DURATION_MILLI"" ValueTable=""citrix-session-metrics"" ValueColumn=""IcaLatency"" Direction=""up"" Warning=""100"" Error=""150"" DefaultState=""Ok"" UnitFormat=""{0} ms""><Name Lang=""DE"">ICA Latenz</Name><Description Lang=""EN"">Measured ICA Latency  in this Citrix session.</Description><Description Lang=""DE"">Gemessene ICA Latenz in dieser Citrix-Sitzung.</Description><State-Details ValueTable=""citrix-session-details-icaLatency""><State-Details-Column Name=""From"" Description=""Time of measure"" ValueColumn=""time"" Display=""TIME""><Name Lang=""DE"">Zeitpunkt</Name><Description Lang=""DE"">Zeitpunkt des Messwerts</Description></State-Details-Column><State-Details-Column Name=""Usage"" ValueColumn=""Value"" Display=""DURATION_MILLI""><Name Lang=""DE"">Nutzung</Name></State-Details-Column></State-Details><State-Chart ValueTable=""citrix-session-details-icaLatency"" TimeColumn=""time"" ValueColumn=""Value"" StepLengthScale=""20"" StepLengthLine=""20"" MaxValue=""300"" MinValue=""0""/></State-Level><State-Level Name=""Server Latency"" Display=""DURATION_MILLI"" ValueTable=""citrix-session-metrics"" ValueColumn=""ServerL7Latency"" Direction=""up"" Warning=""100"" Error=""150"" DefaultState=""Ok"" UnitFormat=""{0} ms""><Name Lang=""DE"">Server Latenz</Name><Description Lang=""EN"">Measured Server Latency  in this Citrix session.</Description><Description Lang=""DE"">Gemessene Server Latenz in dieser Citrix-Sitzung.</Description><State-Details ValueTable=""citrix-session-details-serverL7Latency""><State-Details-Column Name=""From"" Description=""Time of measure"" ValueColumn=""time"" Display=""TIME""><Name Lang=""DE"">Zeitpunkt</Name><Description Lang=""DE"">Zeitpunkt des Messwerts</Description></State-Details-Column><State-Details-Column Name=""Usage"" ValueColumn=""Value"" Display=""DURATION_MILLI""><Name Lang=""DE"">Nutzung</Name></State-Details-Column></State-Details><State-Chart ValueTable=""citrix-session-details-serverL7Latency"" TimeColumn=""time"" ValueColumn=""Value"" StepLengthScale=""20"" StepLengthLine=""20"" MaxValue=""300"" MinValue=""0""/></State-Level><State-Level Name=""Client Latency"" Display=""DURATION_MILLI"" ValueTable=""citrix-session-metrics"" ValueColumn=""Client7Latency"" Direction=""up"" Warning=""100"" Error=""150"" DefaultState=""Ok"" UnitFormat=""{0} ms""><Name Lang=""DE"">Client Latenz</Name><Description Lang=""EN"">Measured Client Latency in this Citrix session.</Description><Description Lang=""DE"">Gemessene Client Latenz in dieser Citrix-Sitzung.</Description><State-Details ValueTable=""citrix-session-details-clientL7Latency""><State-Details-Column Name=""From"" Description=""Time of measure"" ValueColumn=""time"" Display=""TIME""><Name Lang=""DE"">Zeitpunkt</Name><Description Lang=""DE"">Zeitpunkt des Messwerts</Description></State-Details-Column><State-Details-Column Name=""Usage"" ValueColumn=""Value"" Display=""DURATION_MILLI""><Name Lang=""DE"">Nutzung</Name></State-Details-Column></State-Details><State-Chart ValueTable=""citrix-session-details-clientL7Latency"" TimeColumn=""time"" ValueColumn=""Value"" StepLengthScale=""20"" StepLengthLine=""20"" MaxValue=""300"" MinValue=""0""/></State-Level><State-Level Name=""WanLatency"" Display=""DURATION_MILLI"" ValueTable=""citrix-session-metrics"" ValueColumn=""WanLatency"" Direction=""up"" Warning=""100"" Error=""150"" DefaultState=""Ok"" UnitFormat=""{0} ms""><Name Lang=""DE"">WAN Latenz</Name><Description Lang=""EN"">Measured WAN Latency  in this Citrix session.</Description><Description Lang=""DE"">Gemessene WAN Latenz in dieser Citrix-Sitzung.</Description><State-Details ValueTable=""citrix-session-details-wanLatency""><State-Details-Column Name=""From"" Description=""Time of measure"" ValueColumn=""time"" Display=""TIME""><Name Lang=""DE"">Zeitpunkt</Name><Description Lang=""DE"">Zeitpunkt des Messwerts</Description></State-Details-Column><State-Details-Column Name=""Usage"" ValueColumn=""Value"" Display=""DURATION_MILLI""><Name Lang=""DE"">Nutzung</Name></State-Details-Column></State-Details><State-Chart ValueTable=""citrix-session-details-wanLatency"" TimeColumn=""time"" ValueColumn=""Value"" StepLengthScale=""20"" StepLengthLine=""20"" MaxValue=""300"" MinValue=""0""/></State-Level><State-Level Name=""DC (Delivery Controller) Latency"" Display=""DURATION_MILLI"" ValueTable=""citrix-session-metrics"" ValueColumn=""DcLatency"" Direction=""up"" Warning=""100"" Error=""150"" DefaultState=""Ok"" UnitFormat=""{0} ms""><Name Lang=""DE"">DC (Delivery Controller) Latenz</Name><Description Lang=""EN"">Measured Delivery Controller Latency  in this Citrix session.</Description><Description Lang=""DE"">Gemessene Delivery Controller Latenz in dieser Citrix-Sitzung.</Description><State-Details ValueTable=""citrix-session-details-dcLatency""><State-Details-Column Name=""From"" Description=""Time of measure"" ValueColumn=""time"" Display=""TIME""><Name Lang=""DE"">Zeitpunkt</Name><Description Lang=""DE"">Zeitpunkt des Messwerts</Description></State-Details-Column><State-Details-Column Name=""Usage"" ValueColumn=""Value"" Display=""DURATION_MILLI""><Name Lang=""DE"">Nutzung</Name></State-Details-Column></State-Details><State-Chart ValueTable=""citrix-session-details-dcLatency"" TimeColumn=""time"" ValueColumn=""Value"" StepLengthScale=""20"" StepLengthLine=""20"" MaxValue=""300"" MinValue=""0""/></State-Level></StateCategory>");
                                }

                // The & operator on two bools evaluates both operands but gives the same result as
                // &&: this block runs only when both flags are true.
                if (withIntuneConfig & withMobileDeviceConfig)
                {
                // Creates the DefaultMobileDevice skeleton after DefaultComputer. Like the
                // virtual-session card, it must exist before the section inserts that follow.
                hasChanges |= DoXmlInsertElement(XmlRoot, "HealthCards",
                    "HealthCard [@Name='DefaultMobileDevice']",
                    @"<HealthCard Name=""DefaultMobileDevice"" InformationClass=""MobileDevice""><NamedParameters></NamedParameters><Computations></Computations><Translations></Translations><Header></Header><CategoriesStatic></CategoriesStatic><CategoriesStatic-Slim></CategoriesStatic-Slim><CategoriesHistory></CategoriesHistory></HealthCard>",
                    "HealthCard [@Name='DefaultComputer']");
                // MobileDeviceName reads deviceName of intune-mobile-deviceInfo and is the card's
                // second header value.
                hasChanges |= DoXmlInsertElement(XmlRoot, "HealthCards/HealthCard[@Name='DefaultMobileDevice']/NamedParameters",
                    "NamedParameter[@ParameterName='MobileDeviceName']",
                    @"<NamedParameter ParameterName=""MobileDeviceName"" Name=""Mobile Device Name"" Display=""STRING"" ValueTable=""intune-mobile-deviceInfo"" ValueColumn=""deviceName""><Name Lang=""DE"">MobileDeviceName</Name></NamedParameter>",
                    null);
                // Disk_Used pairs totalStorageSpaceInBytes (ValueColumn0) with
                // freeStorageSpaceInBytes (ValueColumn1) weighted by b="-1"; Disk_details below
                // presents this result as the used part of the total.
                hasChanges |= DoXmlInsertElement(XmlRoot, "HealthCards/HealthCard[@Name='DefaultMobileDevice']/Computations",
                    "Computation-LinearAddition[@Name='Disk_Used']",
                    @"<Computation-LinearAddition Name=""Disk_Used"" ValueTable0=""intune-mobile-deviceInfo"" ValueColumn0=""totalStorageSpaceInBytes"" ValueTable1=""intune-mobile-deviceInfo"" ValueColumn1=""freeStorageSpaceInBytes"" b=""-1"" />",
                    null);
                // The dividend is Computation_Disk_Used, so this computation refers to the one
                // just inserted; the divisor is the total storage column.
                hasChanges |= DoXmlInsertElement(XmlRoot, "HealthCards/HealthCard[@Name='DefaultMobileDevice']/Computations",
                    "Computation-Percent[@Name='Disk_Used_relative']",
                    @"<Computation-Percent Name=""Disk_Used_relative"" DividendValueTable=""Computation_Disk_Used""  DividendValueColumn=""default""  DivisorValueTable=""intune-mobile-deviceInfo"" DivisorValueColumn=""totalStorageSpaceInBytes""/>",
                    null);
                // Format uses .NET composite placeholders: {0} is used storage and {1} total
                // storage, both shown as BYTES, and {2} is the relative value shown as PERCENT.
                // The result reads as "used / total (percent)".
                hasChanges |= DoXmlInsertElement(XmlRoot, "HealthCards/HealthCard[@Name='DefaultMobileDevice']/Computations",
                    "Computation-Format[@Name='Disk_details']",
                    @"<Computation-Format Name=""Disk_details"" Format=""{0} / {1} ({2})"" ValueTable0=""Computation_Disk_Used"" ValueColumn0=""default"" Display0=""BYTES"" ValueTable1=""intune-mobile-deviceInfo"" ValueColumn1=""totalStorageSpaceInBytes"" Display1=""BYTES"" ValueTable2=""Computation_Disk_Used_relative"" ValueColumn2=""default"" Display2=""PERCENT"" />",
                    null);
                // true_false accepts three spellings per answer (True, true, 1 and False, false,
                // 0), so rows reading boolean columns from the device table map to Yes or No
                // whatever form the source uses.
                hasChanges |= DoXmlInsertElement(XmlRoot, "HealthCards/HealthCard[@Name='DefaultMobileDevice']/Translations",
                    "Translator[@Name='true_false']",
                    @"<Translator Name=""true_false""><DefaultTranslation Name=""Unknown"" StateLevel=""Error""><Name Lang=""DE"">Unbekannt</Name></DefaultTranslation><Translation Name=""Yes"" StateLevel=""Info""><Name Lang=""DE"">Ja</Name><Value>True</Value><Value>true</Value><Value>1</Value></Translation><Translation Name=""No"" StateLevel=""Info""><Name Lang=""DE"">Nein</Name><Value>False</Value><Value>false</Value><Value>0</Value></Translation></Translator>");
                // lostModeState rates disabled as Warning and enabled as Info.
                hasChanges |= DoXmlInsertElement(XmlRoot, "HealthCards/HealthCard[@Name='DefaultMobileDevice']/Translations",
                    "Translator[@Name='lostModeState']",
                    @"<Translator Name=""lostModeState""><DefaultTranslation Name=""Unknown"" StateLevel=""Error""><Name Lang=""DE"">Unbekannt</Name></DefaultTranslation><Translation Name=""Disabled"" StateLevel=""Warning""><Name Lang=""DE"">Deaktiviert</Name><Value>disabled</Value></Translation><Translation Name=""Enabled"" StateLevel=""Info""><Name Lang=""DE"">Aktiviert</Name><Value>enabled</Value></Translation></Translator>");
                // An unregistered device maps to StateLevel Error and a registered one to Ok.
                hasChanges |= DoXmlInsertElement(XmlRoot, "HealthCards/HealthCard[@Name='DefaultMobileDevice']/Translations",
                    "Translator[@Name='registrationState']",
                    @"<Translator Name=""registrationState""><DefaultTranslation Name=""Unknown"" StateLevel=""Error""><Name Lang=""DE"">Unbekannt</Name></DefaultTranslation><Translation Name=""Unregistered"" StateLevel=""Error""><Name Lang=""DE"">Nicht registriert</Name><Value>unregistered</Value></Translation><Translation Name=""Registered"" StateLevel=""Ok""><Name Lang=""DE"">Registriert</Name><Value>registered</Value></Translation></Translator>");
                // This card gets its own complianceState translator, with Ok and Error levels,
                // while the DefaultComputer version rates both values as Info. Each card keeps a
                // translator under the same name in its own Translations section.
                hasChanges |= DoXmlInsertElement(XmlRoot, "HealthCards/HealthCard[@Name='DefaultMobileDevice']/Translations",
                    "Translator[@Name='complianceState']",
                    @"<Translator Name=""complianceState""><DefaultTranslation Name=""Unknown"" StateLevel=""Error""><Name Lang=""DE"">Unbekannt</Name></DefaultTranslation><Translation Name=""Compliant"" StateLevel=""Ok""><Name Lang=""DE"">Konform</Name><Value>compliant</Value></Translation><Translation Name=""Not compliant"" StateLevel=""Error""><Name Lang=""DE"">Nicht konform</Name><Value>not compliant</Value></Translation></Translator>");
                // Same value list as the DefaultComputer translator, but managed rates as Ok; the
                // other values stay at Info.
                hasChanges |= DoXmlInsertElement(XmlRoot, "HealthCards/HealthCard[@Name='DefaultMobileDevice']/Translations",
                    "Translator[@Name='managementState']",
                    @"<Translator Name=""managementState""><DefaultTranslation Name=""Unknown"" StateLevel=""Error""><Name Lang=""DE"">Unbekannt</Name></DefaultTranslation><Translation Name=""Managed"" StateLevel=""Ok""><Name Lang=""DE"">Verwaltet</Name><Value>managed</Value></Translation><Translation Name=""Retire Pending"" StateLevel=""Info""><Name Lang=""DE"">Ruhestand ausgesetzt</Name><Value>retirePending</Value></Translation><Translation Name=""Retire Failed"" StateLevel=""Info""><Name Lang=""DE"">Ruhestand fehlgeschlagen</Name><Value>retireFailed</Value></Translation><Translation Name=""Wipe Pending"" StateLevel=""Info""><Name Lang=""DE"">Bereinigung ausgesetzt</Name><Value>wipePending</Value></Translation><Translation Name=""Wipe Failed"" StateLevel=""Info""><Name Lang=""DE"">Bereinigung fehlgeschlagen</Name><Value>wipeFailed</Value></Translation><Translation Name=""Unhealthy"" StateLevel=""Info""><Name Lang=""DE"">Ungesund</Name><Value>unhealthy</Value></Translation><Translation Name=""Delete Pending"" StateLevel=""Info""><Name Lang=""DE"">Löschen ausgesetzt</Name><Value>deletePending</Value></Translation><Translation Name=""Retire Issued"" StateLevel=""Info""><Name Lang=""DE"">Ruhestand erteilt</Name><Value>retireIssued</Value></Translation><Translation Name=""Wipe Issued"" StateLevel=""Info""><Name Lang=""DE"">Bereinigung erteilt</Name><Value>wipeIssued</Value></Translation><Translation Name=""Wipe Canceled"" StateLevel=""Info""><Name Lang=""DE"">Bereinigung abgebrochen</Name><Value>wipeCanceled</Value></Translation><Translation Name=""Retire Canceled"" StateLevel=""Info""><Name Lang=""DE"">Ruhestand abgebrochen</Name><Value>retireCanceled</Value></Translation><Translation Name=""Discovered"" StateLevel=""Info""><Name Lang=""DE"">Entdeckt</Name><Value>discovered</Value></Translation></Translator>");
                // Same user header as the virtual-session card, read from the global UserFullName
                // parameter.
                hasChanges |= DoXmlInsertElement(XmlRoot, "HealthCards/HealthCard[@Name='DefaultMobileDevice']/Header",
                    "HeaderValue[@ParameterName='UserFullName']",
                    @"<HeaderValue InformationClass=""User"" ParameterName=""UserFullName"" />",
                    null);
                // Second header value, tagged with InformationClass MobileDevice.
                hasChanges |= DoXmlInsertElement(XmlRoot, "HealthCards/HealthCard[@Name='DefaultMobileDevice']/Header",
                    "HeaderValue[@ParameterName='MobileDeviceName']",
                    @"<HeaderValue InformationClass=""MobileDevice"" ParameterName=""MobileDeviceName"" />",
                    null);
                // User facts come from intune-mobile-deviceInfo: display name, UPN, phone number,
                // carrier and last sync time.
                hasChanges |= DoXmlInsertElement(XmlRoot, "HealthCards/HealthCard[@Name='DefaultMobileDevice']/CategoriesStatic",
                    "StateCategory[@Name='UserInformationWidget']",
                    @"<StateCategory Name=""UserInformationWidget""><State-Info Name=""User Info"" ValueTable=""Computation_EmptyConstant"" ValueColumn=""default""><Name Lang=""DE"">Benutzer Informationen</Name></State-Info><State-Info Name=""Primary user"" ValueTable=""intune-mobile-deviceInfo"" ValueColumn=""userDisplayName""><Name Lang=""DE"">Hauptbenutzer</Name></State-Info><State-Info Name=""UPN"" ValueTable=""intune-mobile-deviceInfo"" ValueColumn=""userPrincipalName""><Name Lang=""DE"">Benutzerprinzipalname (UPN)</Name></State-Info><State-Info Name=""Phone number"" ValueTable=""intune-mobile-deviceInfo"" ValueColumn=""phoneNumber""><Name Lang=""DE"">Telefonnummer</Name></State-Info><State-Info Name=""Subscriber carrier"" ValueTable=""intune-mobile-deviceInfo"" ValueColumn=""subscriberCarrier""><Name Lang=""DE"">Mobilfunkanbieter</Name></State-Info><State-Info Name=""Last sync date"" ValueTable=""intune-mobile-deviceInfo"" Display=""DATETIME"" ValueColumn=""lastSyncDateTime""><Name Lang=""DE"">Letzte Synchronisation</Name></State-Info></StateCategory>");
                // Device overview rows read name, type, operating system, version, model,
                // manufacturer and serial number from the same device table.
                hasChanges |= DoXmlInsertElement(XmlRoot, "HealthCards/HealthCard[@Name='DefaultMobileDevice']/CategoriesStatic",
                    "StateCategory[@Name='MobileDeviceOverview']",
                    @"<StateCategory Name=""MobileDeviceOverview""><State-Info Name=""Mobile-Device Info"" ValueTable=""Computation_EmptyConstant"" ValueColumn=""default""><Name Lang=""DE"">Mobiles Gerät Informationen</Name></State-Info><State-Info Name=""Device name"" ValueTable=""intune-mobile-deviceInfo"" ValueColumn=""deviceName""><Name Lang=""DE"">Gerätename</Name></State-Info><State-Info Name=""Device type"" ValueTable=""intune-mobile-deviceInfo"" ValueColumn=""deviceType""><Name Lang=""DE"">Gerätetyp</Name></State-Info><State-Info Name=""Operating system"" ValueTable=""intune-mobile-deviceInfo"" ValueColumn=""operatingSystem""><Name Lang=""DE"">Betriebssystemmm</Name></State-Info><State-Info Name=""OS version"" ValueTable=""intune-mobile-deviceInfo"" ValueColumn=""osVersion""><Name Lang=""DE"">Betriebssystemversion</Name></State-Info><State-Info Name=""Model"" ValueTable=""intune-mobile-deviceInfo"" ValueColumn=""model""><Name Lang=""DE"">Modell</Name></State-Info><State-Info Name=""Manufacturer"" ValueTable=""intune-mobile-deviceInfo"" ValueColumn=""manufacturer""><Name Lang=""DE"">Hersteller</Name></State-Info><State-Info Name=""Serial number"" ValueTable=""intune-mobile-deviceInfo"" ValueColumn=""serialNumber""><Name Lang=""DE"">Seriennummer</Name></State-Info></StateCategory>");
                // Management rows use the managementState and registrationState translators from
                // this card, plus enrollment and certificate dates shown as DATETIME.
                hasChanges |= DoXmlInsertElement(XmlRoot, "HealthCards/HealthCard[@Name='DefaultMobileDevice']/CategoriesStatic",
                    "StateCategory[@Name='MobileDeviceManagement']",
                    @"<StateCategory Name=""MobileDeviceManagement""><State-Info Name=""Management Info"" ValueTable=""Computation_EmptyConstant"" ValueColumn=""default""><Name Lang=""DE"">Verwaltung Informationen</Name></State-Info><State-Info Name=""Owner type"" ValueTable=""intune-mobile-deviceInfo"" ValueColumn=""ownerType""><Name Lang=""DE"">Besitztyp</Name></State-Info><State-Info Name=""Management agent"" ValueTable=""intune-mobile-deviceInfo"" ValueColumn=""managementAgent""><Name Lang=""DE"">Verwaltungs-Agent</Name></State-Info><State-Translation Name=""Management state"" ValueTable=""intune-mobile-deviceInfo"" ValueColumn=""managementState"" Translation=""managementState"" DefaultState=""Ok""><Name Lang=""DE"">Verwaltungsstatus</Name></State-Translation><State-Translation Name=""Device registration state"" ValueTable=""intune-mobile-deviceInfo"" ValueColumn=""deviceRegistrationState"" Translation=""registrationState"" DefaultState=""Ok""><Name Lang=""DE"">Registrierungsstatus</Name></State-Translation><State-Info Name=""Enrollment profile name"" ValueTable=""intune-mobile-deviceInfo"" ValueColumn=""enrollmentProfileName""><Name Lang=""DE"">Registrierungsprofil</Name></State-Info><State-Info Name=""Enrolled at"" ValueTable=""intune-mobile-deviceInfo"" Display=""DATETIME"" ValueColumn=""enrolledDateTime""><Name Lang=""DE"">Registriert am</Name></State-Info><State-Info Name=""Management certificate expiry"" ValueTable=""intune-mobile-deviceInfo"" Display=""DATETIME"" ValueColumn=""managementCertificateExpirationDate""><Name Lang=""DE"">Ablaufdatum Verwaltungszertifikat</Name></State-Info></StateCategory>");
                // Compliance uses this card's complianceState translator, and the encrypted,
                // supervised and jailbroken flags go through true_false.
                hasChanges |= DoXmlInsertElement(XmlRoot, "HealthCards/HealthCard[@Name='DefaultMobileDevice']/CategoriesStatic",
                    "StateCategory[@Name='ComplianceAndSecurity']",
                    @"<StateCategory Name=""ComplianceAndSecurity""><State-Info Name=""Compliance And Security Info"" ValueTable=""Computation_EmptyConstant"" ValueColumn=""default""><Name Lang=""DE"">Konformität und Sicherheit Informationen</Name></State-Info><State-Translation Name=""Compliance state"" Translation=""complianceState"" ValueTable=""intune-mobile-deviceInfo"" ValueColumn=""complianceState"" DefaultState=""Ok""><Name Lang=""DE"">Konformitätsstatus</Name></State-Translation><State-Translation Name=""Encrypted"" Translation=""true_false"" ValueTable=""intune-mobile-deviceInfo"" ValueColumn=""isEncrypted""><Name Lang=""DE"">Verschlüsselt</Name></State-Translation><State-Translation Name=""Supervised"" Translation=""true_false"" ValueTable=""intune-mobile-deviceInfo"" ValueColumn=""isSupervised""><Name Lang=""DE"">Überwacht (Supervised)</Name></State-Translation><State-Translation Name=""Jailbroken"" Translation=""true_false"" ValueTable=""intune-mobile-deviceInfo"" ValueColumn=""jailBroken""><Name Lang=""DE"">Jailbreak erkannt</Name></State-Translation><State-Translation Name=""Lost mode state"" Translation=""lostModeState"" ValueTable=""intune-mobile-deviceInfo"" ValueColumn=""lostModeState""><Name Lang=""DE"">Verloren-Modus</Name></State-Translation></StateCategory>");
                // The System category has a visible free-space level with RefName
                // FreeDiskSpaceLatest. It also has a hidden DiskAggregation that combines a link
                // to FreeDiskSpace with a relative level on Computation_Disk_Used_relative
                // (Warning 0.55, Error 0.95). A State-RefLink shows Computation_Disk_details and
                // points at DiskAggregation by its RefName.
                hasChanges |= DoXmlInsertElement(XmlRoot, "HealthCards/HealthCard[@Name='DefaultMobileDevice']/CategoriesStatic",
                    "StateCategory[@Name='System']",
                    @"<StateCategory Name=""System""><State-Info Name=""Hardware Info"" ValueTable=""Computation_EmptyConstant"" ValueColumn=""default""><Name Lang=""DE"">Hardware Informationen</Name></State-Info><State-Level RefName=""FreeDiskSpaceLatest"" Name=""Free diskspace"" Display=""BYTES"" ValueTable=""intune-mobile-deviceInfo"" ValueColumn=""freeStorageSpaceInBytes"" Direction=""down"" Warning=""59055800320"" Error=""16106127360""><Name Lang=""DE"">Freier Speicher</Name></State-Level><State-Aggregation Name=""DiskAggregation"" RefName=""DiskAggregation"" Hidden=""true""><State-Link Reference=""FreeDiskSpace""/><State-Level Name=""RelativeonDiskSpace"" ValueTable=""Computation_Disk_Used_relative"" ValueColumn=""default"" Warning=""0.55"" Error=""0.95"" Direction=""up""/></State-Aggregation><State-RefLink Name=""Hard disk used total"" Reference=""DiskAggregation"" ValueTable=""Computation_Disk_details"" ValueColumn=""default""><Name Lang=""DE"">Festplatten-Speicher belegt gesamt</Name></State-RefLink><State-Info Name=""WiFi MAC"" ValueTable=""intune-mobile-deviceInfo"" ValueColumn=""wiFiMacAddress""><Name Lang=""DE"">WLAN-MAC-Adresse</Name></State-Info><State-Info Name=""EAS device ID"" ValueTable=""intune-mobile-deviceInfo"" ValueColumn=""easDeviceId""><Name Lang=""DE"">EAS-Geräte-ID</Name></State-Info><State-Info Name=""IMEI"" ValueTable=""intune-mobile-deviceInfo"" ValueColumn=""imei""><Name Lang=""DE"">IMEI</Name></State-Info></StateCategory>");

                }

                // Insert Computations in Computer List and Device Information
                hasChanges |= DoXmlInsertElement(XmlRoot, "HealthCards/HealthCard[@Name='DefaultComputer']/Computations",
                    "Computation-RegEx[@Name='DeviceModel_Virtual_RegEx']",
                    @"<Computation-RegEx Name=""DeviceModel_Virtual_RegEx"" RegExFilter=""(Virtual)|(VMware)"" ValueTable=""agnt-computer"" ValueColumn=""SystemModel""/>",
                    "Computation-FilterDistinguishedName[@Name='ManagerFilter']");
                // The regex before this call is placed after ManagerFilter and looks for Virtual
                // or VMware in SystemModel. This enumeration is anchored on that regex and maps
                // its result VMware or Virtual to 1 and anything else to Default 0, so the regex
                // must be inserted first.
                hasChanges |= DoXmlInsertElement(XmlRoot, "HealthCards/HealthCard[@Name='DefaultComputer']/Computations",
                    "Computation-Enumeration[@Name='isVirtualHardware']",
                    @"<Computation-Enumeration Name=""isVirtualHardware"" Default=""0"" ValueTable=""Computation_DeviceModel_Virtual_RegEx"" ValueColumn=""default""><Computation-Enumeration-Entry Value=""VMware"">1</Computation-Enumeration-Entry><Computation-Enumeration-Entry Value=""Virtual"">1</Computation-Enumeration-Entry></Computation-Enumeration>",
                    "Computation-RegEx[@Name='DeviceModel_Virtual_RegEx']");

                // Adds a details block under the MAC addresses row, recognised on later runs by
                // its RowSeparator="," attribute. It has one column whose ValueColumn is 1. No
                // position is given.
                hasChanges |= DoXmlInsertElement(XmlRoot, "HealthCards/HealthCard[@Name='DefaultComputer']/CategoriesStatic/StateCategory[@Name='deviceInformationWidget']/State-Info[@Name='MAC addresses']",
                    "State-Details-Valued[@RowSeparator=',']",
                    @"<State-Details-Valued RowSeparator="",""><State-Details-Column Name=""MAC"" Description=""MAC address"" ValueColumn=""1"" Display=""STRING""><Description Lang=""DE"">MAC Adressen</Description></State-Details-Column></State-Details-Valued>");

                // Placed after the CPU level. Its XML still carries a State-ChartPercent, which
                // the steps at 465 and 467 replace with a State-Chart later in the same run.
                hasChanges |= DoXmlInsertElement(XmlRoot, "HealthCards/HealthCard[@Name='DefaultComputer']/CategoriesHistory/StateCategory[@Name='Computer Health']",
                    "State-Level[@Name='CPU (Task Manager)']",
                    @"<State-Level Name=""CPU (Task Manager)"" Display=""PERCENT100"" ValueTable=""agnt-computer-event-numerical"" ValueColumn=""ProcessorTaskManager"" Direction=""up"" Warning=""20"" Error=""40"" DefaultState=""Ok""><Name Lang=""DE"">CPU Auslastung (Task Manager)</Name><Description Lang=""EN""/><Description Lang=""DE""/><State-Details ValueTable=""agnt-computer-event-details-processorTaskManager""><State-Details-Column Name=""From"" Description=""Time of measure"" ValueColumn=""time"" Display=""TIME""><Name Lang=""DE"">Von</Name><Description Lang=""DE"">Zeitpunkt des Messwerts</Description></State-Details-Column><State-Details-Column Name=""To"" ValueColumn=""Duration.add"" Display=""TIME""><Name Lang=""DE"">Bis</Name></State-Details-Column><State-Details-Column Name=""Usage"" ValueColumn=""Value"" Display=""PERCENT100""><Name Lang=""DE"">Nutzung</Name></State-Details-Column></State-Details><State-ChartPercent ValueTable=""agnt-computer-event-details-processorTaskManager"" TimeColumn=""time"" DurationColumn=""Duration"" ValueColumn=""Value""/></State-Level>",
                    "State-Level[@Name='CPU']");
                // Anchored on the level inserted just before, so the order CPU, CPU (Task
                // Manager), CPU Speed depends on running these calls in sequence.
                hasChanges |= DoXmlInsertElement(XmlRoot, "HealthCards/HealthCard[@Name='DefaultComputer']/CategoriesHistory/StateCategory[@Name='Computer Health']",
                    "State-Info[@Name='CPU Speed']",
                    @"<State-Info Name=""CPU Speed"" Display=""MEGA_HERTZ"" ValueTable=""agnt-computer-event-numerical"" ValueColumn=""CPUSpeed"" DefaultState=""Info""><Name Lang=""DE"">CPU Geschwindigkeit</Name><State-Details ValueTable=""agnt-computer-event-details-CPUSpeed""><State-Details-Column Name=""From"" Description=""Time of measure"" ValueColumn=""time"" Display=""TIME""><Name Lang=""DE"">Von</Name><Description Lang=""DE"">Zeitpunkt des Messwerts</Description></State-Details-Column><State-Details-Column Name=""To"" ValueColumn=""Duration.add"" Display=""TIME""><Name Lang=""DE"">Bis</Name></State-Details-Column><State-Details-Column Name=""Speed"" ValueColumn=""Value"" Display=""MEGA_HERTZ""><Name Lang=""DE"">Geschwindigkeit</Name></State-Details-Column></State-Details></State-Info>",
                    "State-Level[@Name='CPU (Task Manager)']");
                // Anchored on CPU Speed, extending the same chain; it shows the base speed with
                // Display MEGA_HERTZ.
                hasChanges |= DoXmlInsertElement(XmlRoot, "HealthCards/HealthCard[@Name='DefaultComputer']/CategoriesHistory/StateCategory[@Name='Computer Health']",
                    "State-Info[@Name='CPU Base Speed']",
                    @"<State-Info Name=""CPU Base Speed"" Display=""MEGA_HERTZ"" ValueTable=""agnt-computer-event-numerical"" ValueColumn=""CPUBaseSpeed""><Name Lang=""DE"">CPU Basis-Geschwindigkeit</Name></State-Info>",
                    "State-Info[@Name='CPU Speed']");
                // Sets UnitFormat to {0}% on the CPU level through the base attribute helper.
                hasChanges |= DoXmlAttributeUpdate(XmlRoot, "HealthCards/HealthCard[@Name='DefaultComputer']/CategoriesHistory/StateCategory[@Name='Computer Health']/State-Level[@Name='CPU']",
                    "UnitFormat", "{0}%", true);
                // Removing State-ChartPercent before inserting State-Chart keeps the level from
                // holding both chart kinds.
                hasChanges |= DoXmlRemoveElement(XmlRoot, "HealthCards/HealthCard[@Name='DefaultComputer']/CategoriesHistory/StateCategory[@Name='Computer Health']/State-Level[@Name='CPU']",
                    "State-ChartPercent");
                // The State-Chart is identified by its element name alone, so once any State-Chart
                // exists under the level, later runs leave it as it is. The chart spans 0 to 100
                // in steps of 25.
                hasChanges |= DoXmlInsertElement(XmlRoot, "HealthCards/HealthCard[@Name='DefaultComputer']/CategoriesHistory/StateCategory[@Name='Computer Health']/State-Level[@Name='CPU']",
                    "State-Chart",
                    @"<State-Chart ValueTable=""agnt-computer-event-details-processorUsage"" TimeColumn=""time"" DurationColumn=""Duration"" ValueColumn=""Value"" StepLengthScale=""25"" StepLengthLine=""25"" MaxValue=""100"" MinValue=""0"" />");
                // Same UnitFormat update for the second CPU level, including the copy inserted
                // earlier in this run.
                hasChanges |= DoXmlAttributeUpdate(XmlRoot, "HealthCards/HealthCard[@Name='DefaultComputer']/CategoriesHistory/StateCategory[@Name='Computer Health']/State-Level[@Name='CPU (Task Manager)']",
                    "UnitFormat", "{0}%", true);
                // Removes the State-ChartPercent that the insert above may have just added, so a
                // fresh insert and an existing level end in the same shape.
                hasChanges |= DoXmlRemoveElement(XmlRoot, "HealthCards/HealthCard[@Name='DefaultComputer']/CategoriesHistory/StateCategory[@Name='Computer Health']/State-Level[@Name='CPU (Task Manager)']",
                    "State-ChartPercent");
                // The replacement chart reads the processorTaskManager details table, scaled like
                // the CPU chart.
                hasChanges |= DoXmlInsertElement(XmlRoot, "HealthCards/HealthCard[@Name='DefaultComputer']/CategoriesHistory/StateCategory[@Name='Computer Health']/State-Level[@Name='CPU (Task Manager)']",
                    "State-Chart",
                    @"<State-Chart ValueTable=""agnt-computer-event-details-processorTaskManager"" TimeColumn=""time"" DurationColumn=""Duration"" ValueColumn=""Value"" StepLengthScale=""25"" StepLengthLine=""25"" MaxValue=""100"" MinValue=""0""/>");
                // Login duration is anchored on Boot duration (Warning 15000, Error 60000 with
                // DURATION_MILLI); the next call then anchors on it.
                hasChanges |= DoXmlInsertElement(XmlRoot, "HealthCards/HealthCard[@Name='DefaultComputer']/CategoriesHistory/StateCategory[@Name='Software and OS']",
                    "State-Level[@Name='Login duration']",
                    @"<State-Level Name=""Login duration"" Display=""DURATION_MILLI"" ValueTable=""agnt-computer-event-numerical"" ValueColumn=""LoginDuration"" Direction=""up"" Warning=""15000"" Error=""60000"" DefaultState=""Ok""><Name Lang=""DE"">Anmeldedauer</Name></State-Level>",
                    "State-Level[@Name='Boot duration']");
                // Perceived login duration follows Login duration and uses looser thresholds,
                // 30000 and 90000.
                hasChanges |= DoXmlInsertElement(XmlRoot, "HealthCards/HealthCard[@Name='DefaultComputer']/CategoriesHistory/StateCategory[@Name='Software and OS']",
                    "State-Level[@Name='Perceived login duration']",
                    @"<State-Level Name=""Perceived login duration"" Display=""DURATION_MILLI"" ValueTable=""agnt-computer-event-numerical"" ValueColumn=""ExtendedLoginDuration"" Direction=""up"" Warning=""30000"" Error=""90000"" DefaultState=""Ok""><Name Lang=""DE"">Gefühlte Anmeldedauer</Name></State-Level>",
                    "State-Level[@Name='Login duration']");
                // Counts applied quick actions from main-computer-quickaction-history, with
                // Warning 1 and Error 99; its details list start time, name and error code.
                hasChanges |= DoXmlInsertElement(XmlRoot, "HealthCards/HealthCard[@Name='DefaultComputer']/CategoriesHistory/StateCategory[@Name='Security and Compliance']",
                    "State-Level[@Name='Applied quick actions']",
                    @"<State-Level Name=""Applied quick actions"" Display=""INTEGER"" ValueTable=""main-computer-quickaction-history"" ValueColumn=""Start"" Direction=""up"" Warning=""1"" Error=""99""><Name Lang=""DE"">Angewendete Quick Actions</Name><State-Details ValueTable=""main-computer-quickaction-details""><State-Details-Column Name=""Start"" Description=""Execution start time"" ValueColumn=""Start"" Display=""DATETIME""><Name Lang=""DE"">Start</Name><Description Lang=""DE"">Zeitpunkt des Ausführungs-Starts</Description></State-Details-Column><State-Details-Column Name=""Name"" Description=""Name of the quick action"" ValueColumn=""QActionName"" Display=""STRING""><Name Lang=""DE"">Name</Name><Description Lang=""DE"">Name der Quick Action</Description></State-Details-Column><State-Details-Column Name=""Error code"" Description=""error code of the quick action"" ValueColumn=""ErrorCode"" Display=""INTEGER""><Name Lang=""DE"">Error Code</Name><Description Lang=""DE"">Error Code der Quick Action</Description></State-Details-Column></State-Details></State-Level>");

                // attention - this ist the diff of an inserted node
                XmlNodeList diffElements = XmlRoot.SelectNodes("HealthCards/HealthCard/CategoriesHistory/StateCategory/State-Level/State-Details[@ValueTable='agnt-computer-event-details-processorUsage']");
                // Searches every health card, not only DefaultComputer, for processorUsage details
                // blocks.
                foreach (var diffElement in diffElements)
                {
                    var diffElementXML = diffElement as XmlElement;
                    if (diffElementXML != null)
                    {
                        // Matches only the earlier column layout, where From read Duration and To
                        // read time.
                        var diffColumnFrom = diffElementXML.SelectSingleNode("State-Details-Column[@Name='From' and @ValueColumn='Duration']") as XmlElement;
                        // Both columns are looked up by Name and current ValueColumn; if either is
                        // missing, the block is left unchanged.
                        var diffColumnTo = diffElementXML.SelectSingleNode("State-Details-Column[@Name='To' and @ValueColumn='time']") as XmlElement;
                        if (diffColumnFrom != null && diffColumnTo != null)
                        {
                            // After the swap neither predicate matches any more, so later runs
                            // find nothing to change and leave hasChanges untouched by this loop.
                            diffColumnFrom.SetAttribute("ValueColumn", "time");
                            // Duration.add is the same value used by the To columns in the
                            // inserted CPU details above.
                            diffColumnTo.SetAttribute("ValueColumn", "Duration.add");
                            // Set directly, not through |=, since no helper call reports this
                            // edit.
                            hasChanges = true;
                        }
                    }
                }
            }
            catch (Exception E)
            {
                // Logged only; the remaining steps are skipped and the value gathered so far is
                // returned.
                Logging.cLogManager.LogException(E);
            }
            finally
            {
                if (currentMethod != null) Logging.cLogManager.LogMethodEnd(currentMethod);
            }

            // True if any insert, attribute update, removal or column swap reported a change.
            return hasChanges;

        }
        
        /// <summary>
        /// Reads the NamedParameter children of the section named by namedParameterNodeName into a
        /// dictionary keyed by ParameterName. A null parent or a missing section gives an empty
        /// dictionary; a missing section also adds a Debug message. Entries that are invalid or
        /// have no ParameterName are dropped silently. For duplicate names the earlier entry stays
        /// and the later one is reported against its own element.
        /// </summary>
        public static Dictionary<string, cHealthCardNamedParameter> GetNamedParametersOfNode(XmlElement XParentNode, cXmlParser Parser, string namedParameterNodeName)
        {
            System.Reflection.MethodBase currentMethod = null;
            if (LORDALIX.Logging.cLogManager.DefaultLogger.IsDebug)
            {
                currentMethod = System.Reflection.MethodBase.GetCurrentMethod();
                Logging.cLogManager.LogMethodBegin(currentMethod);

            }

            // what to return
            Dictionary<string, cHealthCardNamedParameter> retval = new Dictionary<string, cHealthCardNamedParameter>();


            // is the given parent node possible?
            if (XParentNode == null) return retval;

            // Any exception outside the per-parameter handler is logged below, and the dictionary
            // is returned with whatever was added so far.
            try
            {
                // first get the node with the named parameters
                XmlNode XNamedParameters = XParentNode.SelectSingleNode(namedParameterNodeName);
                XmlElement XNamedParameterParentElement;
                // As in InstantiateProperties, the assignment inside the condition tests and casts
                // at once; a section that exists but is not an XmlElement is treated as missing.
                if (XNamedParameters != null && (XNamedParameterParentElement = XNamedParameters as XmlElement) != null)
                {
                    Parser.EnterElement(namedParameterNodeName);

                    // now get all single named parameters
                    XmlNodeList XParameters = XNamedParameterParentElement.SelectNodes("NamedParameter");
                    if (XParameters != null && XParameters.Count > 0)
                    {
                        // Entered only when there is at least one NamedParameter, so the
                        // LeaveElement after the loop matches it.
                        Parser.EnterElement("NamedParameter");

                        foreach (var childElement in XParameters)
                        {
                            XmlElement XParameter = childElement as XmlElement;
                            // SelectNodes by name yields elements only, so this is a guard that
                            // also skips the cursor step for such an item.
                            if (XParameter == null) continue;
                            try
                            {
                                // create the named parameter instance
                                cHealthCardNamedParameter aHealthCardNamedParameter = new cHealthCardNamedParameter(XParameter, Parser);
                                // A continue inside the try still runs the finally block, so
                                // rejected parameters advance the parser cursor too.
                                if (aHealthCardNamedParameter==null || !aHealthCardNamedParameter.IsValid || aHealthCardNamedParameter.ParameterName == null)
                                {
                                    continue;
                                }
                                // Duplicates are detected by ParameterName, not by the display
                                // Name attribute.
                                if (retval.ContainsKey(aHealthCardNamedParameter.ParameterName)) Parser.AddDuplicateName(XParameter, aHealthCardNamedParameter.ParameterName);
                                else retval.Add(aHealthCardNamedParameter.ParameterName, aHealthCardNamedParameter);
                            } //try
                            catch (Exception E)
                            {
                                // A failing parameter is logged and skipped; the loop continues.
                                Logging.cLogManager.LogException(E);
                            } //catch
                            finally
                            {
                                // Runs once per NamedParameter, keeping the parser aligned with
                                // XParameters.
                                Parser.SelectElementNext();
                            } //finally
                        } // for
                        Parser.LeaveElement("NamedParameter");

                    } // if
                    // Closes the section level entered above.
                    Parser.LeaveElement(namedParameterNodeName);

                } //if
                else Parser.AddMessage(XParentNode, "The <" + XParentNode.Name + "> element contains no '" + namedParameterNodeName + "' element.", LORDALIX.Logging.LogLevels.Debug);
            }//try

            catch (Exception E)
            {
                Logging.cLogManager.LogException(E);
            } //catch
            finally
            {
                // Exit is logged only when entry was.
                if (currentMethod != null) Logging.cLogManager.LogMethodEnd(currentMethod);
            }

            // Never null; it may be empty.
            return retval;

        }

        /// <summary>
        /// Reads every element child of the named section through
        /// cHealthCardComputationBase.GetComputationByNodeName into a dictionary keyed by Name. The
        /// parser cursor works per element name, so children are handled one name group at a time,
        /// each with its own EnterElement, SelectElementNext per element and LeaveElement. Each
        /// valid result is filed under its position among the section's element children, which
        /// puts duplicate detection back into document order. Example: children A
        /// (Computation-Constant), B (Computation-RegEx), A (Computation-Constant) are read as
        /// Constant 0 and 2, then RegEx 1; walking 0, 1, 2 keeps the first A and reports the
        /// second.
        /// </summary>
        public static Dictionary<string, cHealthCardComputationBase> GetComputationsOfNode(XmlElement XParentNode, cXmlParser Parser, string computationsNodeName)
        {
            System.Reflection.MethodBase currentMethod = null;
            if (LORDALIX.Logging.cLogManager.DefaultLogger.IsDebug)
            {
                currentMethod = System.Reflection.MethodBase.GetCurrentMethod();
                Logging.cLogManager.LogMethodBegin(currentMethod);

            }

            // what to return
            Dictionary<string, cHealthCardComputationBase> retval = new Dictionary<string, cHealthCardComputationBase>();


            // is the given parent node possible?
            if (XParentNode == null) return retval;

            try
            {
                // A null parent returned early above; a missing or non-element section takes the
                // else branch, which adds a Debug message.
                XmlNode XComputations = XParentNode.SelectSingleNode(computationsNodeName);
                XmlElement XComputationsParentElement;
                if (XComputations != null && (XComputationsParentElement = XComputations as XmlElement) != null)
                {
                    Parser.EnterElement(computationsNodeName);

                    // element.Name and its position in list
                    var computationNodes = XComputationsParentElement.ChildNodes.Cast<XmlNode>().Where(node => node is XmlElement).ToList();

                    // match elements by element.Name
                    var computationNodesMatch = computationNodes.GroupBy(element => element.Name);

                    // sorted by position in list
                    SortedDictionary<int, cHealthCardComputationBase> computationsSorted = new SortedDictionary<int, cHealthCardComputationBase>();

                    // GroupBy keeps the order in which each name first appears, and within a group
                    // the document order.
                    foreach (var xComputationsMatch in computationNodesMatch)
                    {
                        try
                        {
                            // SelectNodes with the group's name finds the same children as the
                            // group, in document order, which is the order the parser cursor
                            // expects.
                            XmlNodeList XComputationList = XComputationsParentElement.SelectNodes(xComputationsMatch.Key);

                            // The LeaveElement for this name sits in the finally block, so the
                            // level is closed even when a group fails.
                            Parser.EnterElement(xComputationsMatch.Key);

                            // The explicit XmlElement cast in foreach is acceptable here because a
                            // name query returns only elements.
                            foreach (XmlElement XComputation in XComputationList)
                            {
                                try
                                {
                                    // there exists a computation, create an instance
                                    cHealthCardComputationBase aHealthCardComputationBase = cHealthCardComputationBase.GetComputationByNodeName(XComputation, Parser, XComputation.Name);

                                    // next if not valid
                                    if (aHealthCardComputationBase == null || !aHealthCardComputationBase.IsValid)
                                    {
                                        // Invalid or null computations are skipped without a
                                        // message, but the finally block still advances the
                                        // cursor.
                                        continue;
                                    }

                                    // IndexOf compares node references, so the index is the
                                    // element's own position among the element children. No two
                                    // elements share an index, so Add cannot fail on a duplicate
                                    // key.
                                    int index = computationNodes.IndexOf(XComputation);

                                    // Only valid computations get an index entry; gaps left by
                                    // skipped ones do not matter to the sorted walk.
                                    computationsSorted.Add(index, aHealthCardComputationBase);

                                } //try
                                catch (Exception E)
                                {
                                    // A failing element is logged and the rest of its group is
                                    // still read.
                                    Logging.cLogManager.LogException(E);
                                } //catch
                                finally
                                {
                                    Parser.SelectElementNext();
                                } //finally
                            } // for
                        }
                        catch(Exception E)
                        {
                            // Catches failures at group level, such as the XPath query, so the
                            // other name groups are still processed.
                            Logging.cLogManager.LogException(E);
                        }
                        finally
                        {
                            Parser.LeaveElement(xComputationsMatch.Key);
                        }
                    }
                    // Walks positions in ascending order, so for duplicate Names the one earliest
                    // in the document stays.
                    foreach (var item in computationsSorted)
                    {
                        // Duplicates are reported at Error level against the section element, not
                        // against the duplicate element itself.
                        if (retval.ContainsKey(item.Value.Name)) Parser.AddDuplicateName(XComputationsParentElement, item.Value.Name, Logging.LogLevels.Error);
                        else retval.Add(item.Value.Name, item.Value);
                    }

                    // Closes the section level after all groups and the duplicate pass.
                    Parser.LeaveElement(computationsNodeName);
                } //if
                else Parser.AddMessage(XParentNode, "The <" + XParentNode.Name + "> element contains no '" + computationsNodeName + "' element.", LORDALIX.Logging.LogLevels.Debug);
            }//try

            catch (Exception E)
            {
                Logging.cLogManager.LogException(E);
            } //catch
            finally
            {
                if (currentMethod != null) Logging.cLogManager.LogMethodEnd(currentMethod);
            }

            // Never null; it holds at most one computation per Name.
            return retval;

        }

        /// <summary>
        /// Reads the translations section into a dictionary keyed by Name, using the same
        /// group-then-sort scheme as GetComputationsOfNode. Only Translator and IconTranslator
        /// elements become objects, and any other child element is skipped. A null parent or a
        /// missing section gives an empty dictionary; a missing section also adds a Debug message.
        /// </summary>
        public static Dictionary<string, ITranslatorObject> GetTranslationsOfNode(XmlElement XParentNode, cXmlParser Parser, string translationNodeName)
        {
            System.Reflection.MethodBase currentMethod = null;
            if (LORDALIX.Logging.cLogManager.DefaultLogger.IsDebug)
            {
                currentMethod = System.Reflection.MethodBase.GetCurrentMethod();
                Logging.cLogManager.LogMethodBegin(currentMethod);

            }

            // what to return
            Dictionary<string, ITranslatorObject> retval = new Dictionary<string, ITranslatorObject>();

            // is the given parent node possible?
            if (XParentNode == null) return retval;

            try
            {
                // The as-cast folds the existence and element checks into one null test.
                var pTranslationNode = XParentNode.SelectSingleNode(translationNodeName) as XmlElement;
                if (pTranslationNode != null)
                {
                    Parser.EnterElement(translationNodeName);

                    // element.Name and its position in list
                    var translationNodes = pTranslationNode.ChildNodes.Cast<XmlNode>().Where(node => node is XmlElement).ToList();
                    
                    // match elements by element.Name
                    var translationsMatch = translationNodes.GroupBy(element => element.Name);

                    // sorted by position in xml
                    SortedList<int, ITranslatorObject> translationNodesSorted = new SortedList<int, ITranslatorObject>();
                    
                    // Unlike the computation reader, there is no per-group try here; a failing
                    // group query ends the whole method through the outer catch.
                    foreach (var pTranslationMatch in translationsMatch)
                    {
                        // Finds the children with this group's name, in the document order the
                        // parser cursor expects.
                        var pTranslationNodes = pTranslationNode.SelectNodes(pTranslationMatch.Key);

                        // Entered for every group, including names that are neither Translator nor
                        // IconTranslator, so their elements are still stepped over.
                        Parser.EnterElement(pTranslationMatch.Key);

                        foreach (XmlElement pTranslationNodeEntry in pTranslationNodes)
                        {
                            try
                            {
                                // The index is taken before the switch, so every accepted
                                // translator is placed by its position among all element children.
                                int index = translationNodes.IndexOf(pTranslationNodeEntry);
                                ITranslatorObject aTranslatorObject = null;
                                // The element name selects the concrete type; both types are filed
                                // under the ITranslatorObject interface.
                                switch (pTranslationMatch.Key)
                                {
                                    case "Translator":
                                        aTranslatorObject = new cHealthCardTranslator(pTranslationNodeEntry, Parser);
                                        break;
                                    case "IconTranslator":
                                        aTranslatorObject = new cHealthCardIconTranslator(pTranslationNodeEntry, Parser);
                                        break;
                                    // The continue leaves the switch and goes to the next element
                                    // through the finally block, so unknown elements move the
                                    // cursor and add nothing.
                                    default: continue;
                                }
                                // Invalid translators are dropped without a message. The index is
                                // unique per element, so Add cannot collide.
                                if (aTranslatorObject != null && aTranslatorObject.IsValid) translationNodesSorted.Add(index, aTranslatorObject);
                            } //try
                            catch (Exception E)
                            {
                                // A failing translator is logged and the remaining elements are
                                // still read.
                                Logging.cLogManager.LogException(E);
                            } //catch
                            finally
                            {
                                // One cursor step per element of the group, whatever the outcome.
                                Parser.SelectElementNext();
                            } //finally
                        }
                        // Closes this group's level before the next group is entered.
                        Parser.LeaveElement(pTranslationMatch.Key);
                    }
                    // The earliest translator with a given Name is kept, as for computations.
                    foreach (var item in translationNodesSorted)
                    {
                        if (retval.ContainsKey(item.Value.Name)) Parser.AddDuplicateName(pTranslationNode, item.Value.Name, Logging.LogLevels.Error);
                        else retval.Add(item.Value.Name, item.Value);
                    }
                    // Closes the section level after the duplicate pass.
                    Parser.LeaveElement(translationNodeName);
                } //if
                else Parser.AddMessage(XParentNode, "The <" + XParentNode.Name + "> element contains no '" + translationNodeName + "' element.", LORDALIX.Logging.LogLevels.Debug);
            }//try

            catch (Exception E)
            {
                Logging.cLogManager.LogException(E);
            } //catch
            finally
            {
                if (currentMethod != null) Logging.cLogManager.LogMethodEnd(currentMethod);
            }

            // Never null; at most one translator per Name.
            return retval;

        }

        /// <summary>
        /// Reads the referencable-states section with the same group-then-sort scheme, building
        /// each state through cHealthCardStateBase.GetStateByNodeName and passing CurrentNode on to
        /// it. Results are keyed by RefName, not by Name. States without a RefName are left out
        /// silently, since nothing could refer to them. For duplicates the earliest state in the
        /// document stays and later ones are reported at Error level.
        /// </summary>
        public static Dictionary<string, cHealthCardStateBase> GetReferencableStatesOfNode(XmlElement XParentNode, cXmlParser Parser, string referencableStatesNodeName, IXmlConfigNode CurrentNode)
        {
            System.Reflection.MethodBase currentMethod = null;
            if (LORDALIX.Logging.cLogManager.DefaultLogger.IsDebug)
            {
                currentMethod = System.Reflection.MethodBase.GetCurrentMethod();
                Logging.cLogManager.LogMethodBegin(currentMethod);
            }

            // what to return
            Dictionary<string, cHealthCardStateBase> retval = new Dictionary<string, cHealthCardStateBase>();

            // is the given parent node possible?
            if (XParentNode == null) return retval;

            try
            {
                XmlNode XComputations = XParentNode.SelectSingleNode(referencableStatesNodeName);
                XmlElement XComputationsParentElement;
                // A missing or non-element section adds a Debug message and yields the empty
                // dictionary.
                if (XComputations != null && (XComputationsParentElement = XComputations as XmlElement) != null)
                {
                    Parser.EnterElement(referencableStatesNodeName);

                    // element.Name and its position in list
                    var computationNodes = XComputationsParentElement.ChildNodes.Cast<XmlNode>().Where(node => node is XmlElement).ToList();

                    // match elements by element.Name
                    var computationNodesMatch = computationNodes.GroupBy(element => element.Name);

                    // sorted by position in list
                    SortedDictionary<int, cHealthCardStateBase> computationsSorted = new SortedDictionary<int, cHealthCardStateBase>();

                    foreach (var xComputationsMatch in computationNodesMatch)
                    {
                        try
                        {
                            XmlNodeList XComputationList = XComputationsParentElement.SelectNodes(xComputationsMatch.Key);

                            // As in the computation reader, the LeaveElement for each name is in
                            // the finally block below.
                            Parser.EnterElement(xComputationsMatch.Key);

                            foreach (XmlElement XComputation in XComputationList)
                            {
                                try
                                {
                                    // there exists a state, create an instance
                                    cHealthCardStateBase aHealthCardStateBase = cHealthCardStateBase.GetStateByNodeName(XComputation, Parser, XComputation.Name, CurrentNode);

                                    // next if not valid
                                    if (aHealthCardStateBase == null || !aHealthCardStateBase.IsValid)
                                    {
                                        // Invalid states skip the index entry, but the finally
                                        // block still advances the parser.
                                        continue;
                                    }

                                    // Position among all element children, so states of different
                                    // element names are still merged in document order.
                                    int index = computationNodes.IndexOf(XComputation);

                                    // Each element appears once in the list, so Add never sees a
                                    // duplicate key.
                                    computationsSorted.Add(index, aHealthCardStateBase);

                                } //try
                                catch (Exception E)
                                {
                                    Logging.cLogManager.LogException(E);
                                } //catch
                                finally
                                {
                                    Parser.SelectElementNext();
                                } //finally
                            } // for
                        }
                        catch (Exception E)
                        {
                            // A group-level failure is logged, and the other groups are still
                            // read.
                            Logging.cLogManager.LogException(E);
                        }
                        finally
                        {
                            Parser.LeaveElement(xComputationsMatch.Key);
                        }
                    }
                    foreach (var item in computationsSorted)
                    {
                        // A null RefName is skipped before the duplicate check, so several states
                        // without RefName never count as duplicates.
                        if (item.Value.RefName == null) continue;
                        else if (retval.ContainsKey(item.Value.RefName)) Parser.AddDuplicateName(XComputationsParentElement, item.Value.RefName, Logging.LogLevels.Error);
                        else retval.Add(item.Value.RefName, item.Value);
                    }

                    // Closes the section level after the RefName pass.
                    Parser.LeaveElement(referencableStatesNodeName);
                } //if
                else Parser.AddMessage(XParentNode, "The <" + XParentNode.Name + "> element contains no '" + referencableStatesNodeName + "' element.", LORDALIX.Logging.LogLevels.Debug);
            }//try

            catch (Exception E)
            {
                Logging.cLogManager.LogException(E);
            } //catch
            finally
            {
                if (currentMethod != null) Logging.cLogManager.LogMethodEnd(currentMethod);
            }

            // Never null; at most one state per RefName.
            return retval;
        }

        /// <summary>
        /// Resolves a named parameter by searching upward. If the node implements IStateNode and
        /// cHealthCardPrerequisites.GetNamedParameters finds the name among its parameters, that
        /// parameter is returned. Otherwise the same search runs on ParentNode, then that node's
        /// ParentNode, until a match or a null node. Nodes that are not IStateNode are passed
        /// through rather than ending the search.
        /// </summary>
        public static cHealthCardNamedParameter GetNamedParameterWithName(IXmlConfigNode CurrentStateNode, string NamedParameterName)
        {
            cHealthCardNamedParameter retval = null;
            try
            {
                // A null node ends the recursion with null; this is how a name missing everywhere
                // in the chain resolves.
                if (CurrentStateNode == null) return retval;

                IStateNode currentStateNode = CurrentStateNode as IStateNode;
                // TryGetValue writes null into retval on a miss, so retval holds a value here only
                // on success.
                if (currentStateNode != null && cHealthCardPrerequisites.GetNamedParameters(currentStateNode).TryGetValue(NamedParameterName, out retval))
                {
                    return retval;
                }
                else
                {
                    // The result from the parent is returned as-is, whether it is a match or null
                    // from further up.
                    retval = GetNamedParameterWithName(CurrentStateNode.ParentNode, NamedParameterName);
                }
            }
            catch (Exception E)
            {
                // An exception at any level, such as a null name passed to TryGetValue, is logged
                // here and that level returns whatever retval held, without searching higher.
                Logging.cLogManager.LogException(E);
            }
            return retval;
        }

        /// <summary>
        /// Same upward search for computations, but it reads Prerequisites.Computations of each
        /// IStateNode directly instead of going through a helper.
        /// </summary>
        public static cHealthCardComputationBase GetComputationsWithName(IXmlConfigNode CurrentStateNode, string ComputationName)
        {
            cHealthCardComputationBase retval = null;
            try
            {
                if (CurrentStateNode == null) return retval;

                IStateNode currentStateNode = CurrentStateNode as IStateNode;
                // If Prerequisites or its Computations dictionary is null, or the name is null,
                // the exception is caught below, logged and null returned, and the ancestors are
                // not asked.
                if (currentStateNode != null && currentStateNode.Prerequisites.Computations.TryGetValue(ComputationName, out retval))
                {
                    return retval;
                }
                else
                {
                    // Recursion continues with the parent only after a miss at this level, so the
                    // nearest definition wins over one further up.
                    retval = GetComputationsWithName(CurrentStateNode.ParentNode, ComputationName);
                }
            }
            catch (Exception E)
            {
                Logging.cLogManager.LogException(E);
            }
            return retval;
        }

        /// <summary>
        /// Looks up translations in two places per node before moving up. First comes the node's
        /// Prerequisites.Translations if it is an IStateNode. Then, if it implements
        /// ITranslationConfigNode, its own Translations dictionary is checked, which is tested for
        /// null first. Only then does the search move to ParentNode, so a name found in
        /// Prerequisites wins over one found in the node's own Translations.
        /// </summary>
        public static ITranslatorObject GetTranslationsWithName(IXmlConfigNode CurrentStateNode, string TranslationName)
        {
            ITranslatorObject retval = null;
            try
            {
                if (CurrentStateNode == null) return retval;

                IStateNode currentStateNode = CurrentStateNode as IStateNode;
                // A node that is IStateNode but has null Prerequisites throws here; the catch
                // below logs it and returns null without trying the other sources.
                if (currentStateNode != null)
                    if (currentStateNode.Prerequisites.Translations.TryGetValue(TranslationName, out retval))
                    {
                        return retval;
                    }
                // The second check applies even to nodes that are not IStateNode, so a plain
                // ITranslationConfigNode in the chain can still supply a translator.
                ITranslationConfigNode currentTranslationStateNode = CurrentStateNode as ITranslationConfigNode;
                if (currentTranslationStateNode != null)
                    if (currentTranslationStateNode.Translations!=null && currentTranslationStateNode.Translations.TryGetValue(TranslationName, out retval))
                    {
                        return retval;
                    }

                // Reached only after both local sources missed or did not apply.
                retval = GetTranslationsWithName(CurrentStateNode.ParentNode, TranslationName);
            }
            catch (Exception E)
            {
                // Logged; the method returns retval as it stood when the exception was thrown.
                Logging.cLogManager.LogException(E);
            }
            return retval;
        }

        /// <summary>
        /// Upward search for a referencable state by its RefName key, using
        /// cHealthCardPrerequisites.GetReferencableStates for each IStateNode in the chain.
        /// </summary>
        public static cHealthCardStateBase GetReferencableStateWithName(IXmlConfigNode CurrentStateNode, string ReferencableStateName)
        {
            cHealthCardStateBase retval = null;
            try
            {
                if (CurrentStateNode == null) return retval;

                IStateNode currentStateNode = CurrentStateNode as IStateNode;
                // Unlike the computation and translation lookups, a null Prerequisites is checked
                // here and simply passes the search on to the parent.
                if (currentStateNode != null)
                    if (currentStateNode.Prerequisites != null)
                    {
                        // A miss leaves retval null and falls through to the recursive call.
                        if (cHealthCardPrerequisites.GetReferencableStates(currentStateNode).TryGetValue(ReferencableStateName, out retval))
                        {
                            return retval;
                        }
                    }

                // Continues with the parent after a miss or when the node offers no prerequisites;
                // a null parent ends the search with null.
                retval = GetReferencableStateWithName(CurrentStateNode.ParentNode, ReferencableStateName);
            }
            catch (Exception E)
            {
                // Logged; this level returns the current retval and the search goes no higher.
                Logging.cLogManager.LogException(E);
            }
            return retval;
        }
    }
}
