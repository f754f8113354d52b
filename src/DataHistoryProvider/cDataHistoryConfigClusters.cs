/*
 * Loads and maintains the data-cluster configuration: a cFasdBaseConfig subclass bound to a fixed
 * XML file name, schema file name and root element name. InstantiateProperties builds the main
 * cluster and the other clusters from the parsed root, merges them into Clusters, then asks every
 * table to resolve its references against the shared Tables dictionary. DoXmlUpdates edits an
 * existing XML tree in place, inserting clusters, tables and columns and correcting attributes,
 * with optional blocks chosen by flags. Static helpers map aggregation and value types to result
 * and SQL column types, and compare two columns by SQL type, switching to binary types under the
 * static confUseBinValuesAsPrimaryKey setting.
 */
using LORDALIX.FASD.Base;
using LORDALIX.Logging;
using LORDALIX.XML;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;

namespace LORDALIX.DataHistoryProvider
{
    /// <summary>
    /// Holds the result of loading one configuration document. Clusters and MainCluster stay null
    /// until InstantiateProperties runs; Tables starts empty and the same instance is handed to
    /// every table's ResolveReferences call, so tables of all clusters see one shared dictionary.
    /// </summary>
    public class cDataHistoryConfigClusters : cFasdBaseConfig
    {
        /// <summary>
        /// Keyed by cluster name. It is null before InstantiateProperties and also when
        /// cDataHistoryConfigCluster.LoadFromXml returns null. After a successful load it also
        /// holds MainCluster under the main cluster's own name, so iterating Values covers the main
        /// cluster as well.
        /// </summary>
        public Dictionary<string, cDataHistoryConfigCluster> Clusters { get; private set; } = null;
        /// <summary>
        /// Created from the root element before the other clusters are loaded and added to Clusters
        /// after them. The property is typed as the base cluster class, but the instance created is
        /// a cDataHistoryConfigClusterMain.
        /// </summary>
        public cDataHistoryConfigCluster MainCluster { get; private set; } = null;
        /// <summary>
        /// The readonly field means the dictionary object is never replaced, only filled. Because
        /// InstantiateProperties passes this one instance to ResolveReferences for every table, it
        /// acts as the common lookup across all clusters.
        /// </summary>
        public readonly Dictionary<string, cDataHistoryConfigTable> Tables = new Dictionary<string, cDataHistoryConfigTable>();
        public readonly Dictionary<string, string> AlternateTableNames = new Dictionary<string, string>();

        /// <summary>
        /// Static and writable, so one value applies to every instance and to every call of
        /// CheckColumnCompatibility. When true, two columns that both have a binary SQL type are
        /// compared by that binary type instead of by their ordinary SQL type.
        /// </summary>
        public static bool confUseBinValuesAsPrimaryKey = true;


        /// <summary>
        /// Public file name that the constructor passes to the base class together with the private
        /// schema file name and root element name below. The three values describe one document and
        /// are passed as a set.
        /// </summary>
        public const string constFileNameF4sdConfig = "F4SD-DataClusters-Configuration.xml";
        private const string constFileNameF4sdSchema = "F4SD-DataClusters-Configuration.xsd";
        private const string constConfigRootElement = "F4SD-DataClusters-Configuration";

        /// <summary>
        /// Fixed identifier shared by every instance of this configuration class.
        /// </summary>
        public static readonly Guid ConfigId = new Guid("28C26B80-C3E9-43E1-934E-57B7C2DBC374");
        /// <summary>
        /// Instance accessor for the static ConfigId, so every instance returns the same value.
        /// </summary>
        public Guid getId() { return ConfigId; }

        /// <summary>
        /// Internal, so instances can only be created inside this assembly. The constructor only
        /// forwards the file, schema and root names to cFasdBaseConfig; no cluster or table
        /// property is populated until InstantiateProperties is called.
        /// </summary>
        internal cDataHistoryConfigClusters() :
            base(constFileNameF4sdConfig, constFileNameF4sdSchema, constConfigRootElement, false)
        {
        }

        /// <summary>
        /// Builds the object model from the parsed root. The order matters: the main cluster is
        /// created first, the remaining clusters are loaded, the main cluster is added to that
        /// dictionary, and only then are table references resolved, so main-cluster tables take
        /// part in resolution. It returns true whenever loading completes, even if some references
        /// fail to resolve, because that outcome is stored only in IsValid. It returns false when
        /// the cluster dictionary is null or any exception occurs.
        /// </summary>
        public override bool InstantiateProperties(XmlElement XRoot, cXmlParser Parser)
        {
            // MB stays null unless debug logging is enabled, so the begin/end method log pair is
            // written only in that case, and the finally block uses MB to decide whether to write
            // the end entry.
            MethodBase MB = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                MB = MethodInfo.GetCurrentMethod();
                cLogManager.LogMethodBegin(MB);
            }

            try
            {
                // Passes this instance and the parser so the main cluster is built from the same
                // root element and reports problems through the same parser messages as the other
                // clusters.
                MainCluster = new cDataHistoryConfigClusterMain(XRoot, this, Parser);
                if (MainCluster == null)
                {
                    Parser.AddMessage(XRoot, "No valid main cluster were found in the configuration.", LogLevels.Fatal);
                    return false;
                }

                // Load all available clusters
                Clusters = cDataHistoryConfigCluster.LoadFromXml(XRoot, this, Parser);
                // A null dictionary is fatal: a message is attached to the root element and the
                // method returns false before anything is merged or resolved, leaving MainCluster
                // set but Clusters null.
                if (Clusters == null)
                {
                    Parser.AddMessage(XRoot, "No valid clusters were found in the configuration.", LogLevels.Fatal);
                    return false;
                }

                // Dictionary.Add throws ArgumentException if a loaded cluster already uses the
                // main cluster's name, and ArgumentNullException if that name is null; the catch
                // below logs either and the method returns false without resolving any references.
                Clusters.Add(MainCluster.Name, MainCluster);

                // bRet &= uses the non-short-circuit & operator, so ResolveReferences runs for
                // every table of every cluster even after one has failed; bRet ends true only if
                // all calls returned true. With no tables at all it stays true.
                bool bRet = true;
                foreach (cDataHistoryConfigCluster C in Clusters.Values)
                    foreach (cDataHistoryConfigTable T in C.Tables.Values)
                        bRet &= T.ResolveReferences(Tables, Parser);
                // Validity is kept apart from the return value: a configuration whose references
                // do not all resolve still counts as loaded but is marked invalid.
                IsValid = bRet;

                return true;
            }
            catch (Exception ex)
            {
                // Any exception, including a duplicate cluster name, is logged and not rethrown;
                // control falls through to the final return false after the finally block.
                cLogManager.LogException(ex);
            }
            finally
            {
                // Runs on every exit path, including the early returns, so the method-end log
                // always pairs with the begin log written when MB was set.
                if (MB != null) cLogManager.LogMethodEnd(MB);
            }

            return false;
        }

        /// <summary>
        /// Updates an existing configuration tree in place. Each step calls DoXmlInsertElement or
        /// DoXmlInsertTableRow, or edits attributes directly, and ORs its outcome into bOverallRet,
        /// so the return value is true if any step returned or set true. The unconditional steps
        /// run on every call; the blocks guarded by withIntuneConfig, withMobileDeviceConfig,
        /// withCitrixConfig and withM42Config run only when those flags are set. An exception ends
        /// the remaining steps; it is logged and the result gathered so far is returned.
        /// </summary>
        public override bool DoXmlUpdates(XmlElement XmlRoot, bool withM42Config = false, bool withIntuneConfig = false, bool withMobileDeviceConfig = false, bool withCitrixConfig = false)
        {
            MethodBase MB = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                // Same debug-only begin/end log pairing as in InstantiateProperties.
                MB = MethodInfo.GetCurrentMethod();
                cLogManager.LogMethodBegin(MB);
            }

            // Starts false and can only move to true: every step either uses |= or assigns true,
            // so no later step clears a change reported by an earlier one.
            bool bOverallRet = false;

            try
            {
                // DataCluster "Computer Info" with Origin "Main" and Table "main-computer-quickaction-details"
                bOverallRet |= DoXmlInsertElement(XmlRoot, "", "DataCluster[@Name='Main-ComputerInfo']", "<DataCluster Name=\"Main-ComputerInfo\" Origin=\"Main\" InformationClass=\"Computer\"/>", "InformationClasses");
                // Adds the quick-action events table to the Main-ComputerInfo cluster created by
                // the preceding call, so the cluster insert must stay first. The table is keyed on
                // DeviceId with Start as its event time column, is marked Cached and LateDelivery,
                // and carries an AutoCreate-Historic-Table child naming a second table,
                // main-computer-quickaction-history. The second XPath argument matches the Name in
                // the markup, and an empty string is passed as the last argument where most other
                // calls pass null.
                bOverallRet |= DoXmlInsertElement(XmlRoot, "DataCluster[@Name='Main-ComputerInfo']",
                        "Table[@Name='main-computer-quickaction-details']",
                    "<Table Name=\"main-computer-quickaction-details\" SourceName=\"main-computer-quickaction\" Type=\"Events\" Key=\"DeviceId\" EventTimeCol=\"Start\" " +
                        "Cached=\"Yes\" LateDelivery=\"true\"><Table-Columns><Table-Column Name=\"DeviceId\" Type=\"guid\"/><Table-Column Name=\"Start\" Type=\"datetime\"/>" +
                        "<Table-Column Name=\"Finish\" Type=\"datetime\"/><Table-Column Name=\"QActionName\" Type=\"string\" Cardinal=\"100\"/><Table-Column Name=\"ResultType\" Type=\"string\" Cardinal=\"32\"/>" +
                        "<Table-Column Name=\"ExecutionType\" Type=\"string\" Cardinal=\"32\"/><Table-Column Name=\"Parameters\" Type=\"string\"/><Table-Column Name=\"Result\" Type=\"string\"/>" +
                        "<Table-Column Name=\"ErrorCode\" Type=\"int\"/><Table-Column Name=\"ErrorDescription\" Type=\"string\"/></Table-Columns>" +
                        "<AutoCreate-Historic-Table Name=\"main-computer-quickaction-history\"/></Table>", "");

                // DataCluster "AD-UserInfo" add Table-Columns "domainDns" and "domainNB" to Table "ad-user"
                bOverallRet |= DoXmlInsertTableRow(XmlRoot, "AD-UserInfo", "ad-user", "<Table-Column Name=\"domainDns\" SourceType =\"Static\" Type=\"string\" Cardinal=\"128\"/>", "account");
                // Adds domainDns with Cardinal 128 and domainNB with Cardinal 16 as Static string
                // columns, both passing "account" as the last argument; the next two calls apply
                // the same pair of columns to the computer table.
                bOverallRet |= DoXmlInsertTableRow(XmlRoot, "AD-UserInfo", "ad-user", "<Table-Column Name=\"domainNB\" SourceType =\"Static\" Type=\"string\" Cardinal=\"16\"/>", "account");
                // DataCluster "AD-ComputerInfo" add Table-Columns "domainDns" and "domainNB" to Table "ad-computer"
                bOverallRet |= DoXmlInsertTableRow(XmlRoot, "AD-ComputerInfo", "ad-computer", "<Table-Column Name=\"domainDns\" SourceType =\"Static\" Type=\"string\" Cardinal=\"128\"/>", "account");
                // Same two columns as for ad-user, applied to the ad-computer table of the
                // AD-ComputerInfo cluster with the same "account" argument.
                bOverallRet |= DoXmlInsertTableRow(XmlRoot, "AD-ComputerInfo", "ad-computer", "<Table-Column Name=\"domainNB\" SourceType =\"Static\" Type=\"string\" Cardinal=\"16\"/>", "account");

                // Table Additions

                // DataCluster "AgentDeviceInfo" and Table "agnt-computer"
                bOverallRet |= DoXmlInsertTableRow(XmlRoot, "Agent-DeviceInfo", "agnt-computer",
                      "<Table-Column Name=\"IsPhoenixInstalled\" SourceName=\"Phoenix Installed\" Type=\"boolean\" Aggregation=\"latestValue\"/>", null);

                // DataCluster "AgentDeviceInfo" and Table "agnt-computer-event-numerical"
                bOverallRet |= DoXmlInsertTableRow(XmlRoot, "Agent-DeviceInfo", "agnt-computer-event-numerical",
                        "<Table-Column Name=\"DeviceActivity\" SourceName=\"Device Activity\" Type=\"bigint\" Aggregation=\"sum\"/>", null);
                // The numerical event table receives columns whose Aggregation differs by kind:
                // the activity counters are summed, the task-manager score and the two speed
                // columns are averaged, and the login durations take the maximum. Every column
                // insert in this group passes null as the last argument.
                bOverallRet |= DoXmlInsertTableRow(XmlRoot, "Agent-DeviceInfo", "agnt-computer-event-numerical",
                        "<Table-Column Name=\"UserActivity\" SourceName=\"User Activity\" Type=\"bigint\" Aggregation=\"sum\"/>", null);

                // ProcessorTaskManager, CPUSpeed and CPUBaseSpeed carry LateDelivery="true" on the
                // column itself, which the other columns added to this table do not.
                bOverallRet |= DoXmlInsertTableRow(XmlRoot, "Agent-DeviceInfo", "agnt-computer-event-numerical",
                        "<Table-Column Name=\"ProcessorTaskManager\" SourceName=\"Task Manager % Score\" Type=\"float\" Aggregation=\"average\" LateDelivery=\"true\" />", null);

                bOverallRet |= DoXmlInsertTableRow(XmlRoot, "Agent-DeviceInfo", "agnt-computer-event-numerical",
                        "<Table-Column Name=\"CPUSpeed\" SourceName=\"CPU Speed\" Type=\"float\" Aggregation=\"average\" LateDelivery=\"true\" />", null);

                bOverallRet |= DoXmlInsertTableRow(XmlRoot, "Agent-DeviceInfo", "agnt-computer-event-numerical",
                        "<Table-Column Name=\"CPUBaseSpeed\" SourceName=\"CPU Base Speed\" Type=\"float\" Aggregation=\"average\" LateDelivery=\"true\" />", null);

                // A datetime column with Aggregation="count": the count case in
                // ResultingAggregationType below returns INT whatever the column's own type, so
                // the aggregated value is an integer rather than a date.
                bOverallRet |= DoXmlInsertTableRow(XmlRoot, "Agent-DeviceInfo", "agnt-computer-event-numerical",
                        "<Table-Column Name=\"ProzessorHighEvents\" SourceName=\"Prozessor High Events\" Type=\"datetime\" Aggregation=\"count\" />", null);

                // LoginDuration and the following ExtendedLoginDuration are both bigint columns
                // aggregated with max.
                bOverallRet |= DoXmlInsertTableRow(XmlRoot, "Agent-DeviceInfo", "agnt-computer-event-numerical",
                        "<Table-Column Name=\"LoginDuration\" SourceName=\"Login Duration\" Type=\"bigint\" Aggregation=\"max\" />", null);

                bOverallRet |= DoXmlInsertTableRow(XmlRoot, "Agent-DeviceInfo", "agnt-computer-event-numerical",
                        "<Table-Column Name=\"ExtendedLoginDuration\" SourceName=\"Extended Login Duration\" Type=\"bigint\" Aggregation=\"max\" />", null);

                // DataCluster "Agent-UserInfo" and Table "agnt-user" Add Column
                bOverallRet |= DoXmlInsertTableRow(XmlRoot, "Agent-UserInfo", "agnt-user",
                        "<Table-Column Name=\"accountType\" SourceType =\"Static\" Type=\"string\" Cardinal=\"16\"/>", null);

                // Adds an AdditionalTableName child to the numerical event table. Unlike the
                // column inserts, the parent here is a two-level XPath (cluster, then table) and
                // the last argument is "Table-Columns", the name of an existing sibling element
                // inside that table.
                bOverallRet |= DoXmlInsertElement(XmlRoot, "DataCluster[@Name='Agent-DeviceInfo']/Table[@Name='agnt-computer-event-numerical']", "AdditionalTableName[@Name='agnt-computer-event-numerical-latest']",
                        "<AdditionalTableName Name =\"agnt-computer-event-numerical-latest\"/>", "Table-Columns");

                // Same insert for agnt-computer-event-string, giving it the additional name
                // agnt-computer-event-string-latest.
                bOverallRet |= DoXmlInsertElement(XmlRoot, "DataCluster[@Name='Agent-DeviceInfo']/Table[@Name='agnt-computer-event-string']", "AdditionalTableName[@Name='agnt-computer-event-string-latest']",
                        "<AdditionalTableName Name =\"agnt-computer-event-string-latest\"/>", "Table-Columns");

                // The per-metric detail tables of Agent-DeviceInfo share one shape: id from
                // DEVICECODE as the key, an event string, time from EVENTDATE as the event time
                // column, a bigint Duration and a float Value. Each call's last argument names the
                // table inserted before it (processorUsage, then processorTaskManager, then
                // CPUSpeed), which gives these tables a fixed chain.
                bOverallRet |= DoXmlInsertElement(XmlRoot, "DataCluster[@Name='Agent-DeviceInfo']",
                        "Table[@Name='agnt-computer-event-details-processorTaskManager']",
                    "<Table Name=\"agnt-computer-event-details-processorTaskManager\" Type=\"Events\" Key=\"id\" EventTimeCol=\"time\"><Table-Columns>" +
                    "<Table-Column Name=\"id\" SourceName=\"DEVICECODE\" Type=\"int\" /><Table-Column Name=\"event\" SourceName=\"Task Manager % Score\" Type=\"string\" />" +
                    "<Table-Column Name=\"time\" SourceName=\"EVENTDATE\" Type=\"datetime\" /><Table-Column Name=\"Duration\" SourceName=\"DURATION\" Type=\"bigint\" />" +
                    "<Table-Column Name=\"Value\" SourceName=\"VALUE\" Type=\"float\" /></Table-Columns></Table>",
                    "Table[@Name='agnt-computer-event-details-processorUsage']");

                bOverallRet |= DoXmlInsertElement(XmlRoot, "DataCluster[@Name='Agent-DeviceInfo']",
                        "Table[@Name='agnt-computer-event-details-processorTaskManager']",
                    "<Table Name=\"agnt-computer-event-details-processorTaskManager\" Type=\"Events\" Key=\"id\" EventTimeCol=\"time\"><Table-Columns>" +
                    "<Table-Column Name=\"id\" SourceName=\"DEVICECODE\" Type=\"int\" /><Table-Column Name=\"event\" SourceName=\"Task Manager % Score\" Type=\"string\" />" +
                    "<Table-Column Name=\"time\" SourceName=\"EVENTDATE\" Type=\"datetime\" /><Table-Column Name=\"Duration\" SourceName=\"DURATION\" Type=\"bigint\" />" +
                    "<Table-Column Name=\"Value\" SourceName=\"VALUE\" Type=\"float\" /></Table-Columns></Table>",
                    "Table[@Name='agnt-computer-event-details-processorUsage']");

                // Chained after processorTaskManager; its event column uses SourceName "CPU
                // Speed", the same SourceName as the CPUSpeed column added to the numerical table
                // above.
                bOverallRet |= DoXmlInsertElement(XmlRoot, "DataCluster[@Name='Agent-DeviceInfo']",
                        "Table[@Name='agnt-computer-event-details-CPUSpeed']",
                    "<Table Name=\"agnt-computer-event-details-CPUSpeed\" Type=\"Events\" Key=\"id\" EventTimeCol=\"time\"><Table-Columns>" +
                    "<Table-Column Name=\"id\" SourceName=\"DEVICECODE\" Type=\"int\" /><Table-Column Name=\"event\" SourceName=\"CPU Speed\" Type=\"string\" />" +
                    "<Table-Column Name=\"time\" SourceName=\"EVENTDATE\" Type=\"datetime\" /><Table-Column Name=\"Duration\" SourceName=\"DURATION\" Type=\"bigint\" />" +
                    "<Table-Column Name=\"Value\" SourceName=\"VALUE\" Type=\"float\" /></Table-Columns></Table>",
                    "Table[@Name='agnt-computer-event-details-processorTaskManager']");

                // Chained after CPUSpeed; its event SourceName "Prozessor High Events" is the same
                // text as the SourceName of the count-aggregated ProzessorHighEvents column added
                // above.
                bOverallRet |= DoXmlInsertElement(XmlRoot, "DataCluster[@Name='Agent-DeviceInfo']",
                        "Table[@Name='agnt-computer-event-details-ProzessorHighEvents']",
                    "<Table Name=\"agnt-computer-event-details-ProzessorHighEvents\" Type=\"Events\" Key=\"id\" EventTimeCol=\"time\"><Table-Columns>" +
                    "<Table-Column Name=\"id\" SourceName=\"DEVICECODE\" Type=\"int\" /><Table-Column Name=\"event\" SourceName=\"Prozessor High Events\" Type=\"string\" />" +
                    "<Table-Column Name=\"time\" SourceName=\"EVENTDATE\" Type=\"datetime\" /><Table-Column Name=\"Duration\" SourceName=\"DURATION\" Type=\"bigint\" />" +
                    "<Table-Column Name=\"Value\" SourceName=\"VALUE\" Type=\"float\" /></Table-Columns></Table>",
                    "Table[@Name='agnt-computer-event-details-CPUSpeed']");

                // DataClusters Intune
                if (withIntuneConfig)
                {
                    // Creates the IntuneDeviceInfo cluster with Origin Intune and InformationClass
                    // Computer, passing the AD-ComputerInfo cluster as the last argument; the
                    // empty parent path addresses the cluster at root level, as with every
                    // DataCluster insert in this method.
                    bOverallRet |= DoXmlInsertElement(XmlRoot, "", "DataCluster[@Name='IntuneDeviceInfo']", "<DataCluster Name=\"IntuneDeviceInfo\" Origin=\"Intune\" InformationClass=\"Computer\"/>", "DataCluster[@Name='AD-ComputerInfo']");
                    // Static table keyed by a guid id. Here lastSyncDateTime is a string column
                    // with Cardinal 64, while the mobile device table below declares the same
                    // column name as datetime.
                    bOverallRet |= DoXmlInsertElement(XmlRoot, "DataCluster[@Name='IntuneDeviceInfo']",
                            "Table[@Name='intune-deviceInfo']",
                        "<Table Name=\"intune-deviceInfo\" Type=\"Static\" Key=\"id\"><Table-Columns><Table-Column Name=\"id\" Type=\"guid\"/>" +
                        "<Table-Column Name=\"complianceState\" Type=\"string\" Cardinal=\"64\"/><Table-Column Name=\"userPrincipalName\" Type=\"string\" Cardinal=\"64\"/>" +
                        "<Table-Column Name=\"managementState\" Type=\"string\" Cardinal=\"64\"/><Table-Column Name=\"userDisplayName\" Type=\"string\" Cardinal=\"64\"/>" +
                        "<Table-Column Name=\"lastSyncDateTime\" Type=\"string\" Cardinal=\"64\"/></Table-Columns></Table>", null);

                    // Intune user & device counts
                    bOverallRet |= DoXmlInsertElement(XmlRoot, "", "DataCluster[@Name='IntuneUserInfo']", "<DataCluster Name=\"IntuneUserInfo\" Origin=\"Intune\" InformationClass=\"User\"/>", "DataCluster[@Name='IntuneDeviceInfo']");
                    // Goes into the IntuneUserInfo cluster created by the preceding call, which
                    // passes IntuneDeviceInfo as its last argument. Each platform column and the
                    // total column are int with a Default of "0".
                    bOverallRet |= DoXmlInsertElement(XmlRoot, "DataCluster[@Name='IntuneUserInfo']",
                            "Table[@Name='intune-userDeviceCount']",
                        "<Table Name=\"intune-userDeviceCount\" Type=\"Static\" Key=\"id\"><Table-Columns><Table-Column Name=\"id\" Type=\"guid\"/>" +
                        "<Table-Column Name=\"windows\" Type=\"int\" Default=\"0\"/><Table-Column Name=\"iOS\" Type=\"int\" Default=\"0\"/><Table-Column Name=\"android\" Type=\"int\" Default=\"0\"/>" +
                        "<Table-Column Name=\"linux\" Type=\"int\" Default=\"0\"/><Table-Column Name=\"macOs\" Type=\"int\" Default=\"0\"/><Table-Column Name=\"total\" Type=\"int\" Default=\"0\"/></Table-Columns></Table>", null);
                    // StaticDetails table with the same guid id key, holding deviceName, model,
                    // operatingSystem and serialNumber string columns of Cardinal 64.
                    bOverallRet |= DoXmlInsertElement(XmlRoot, "DataCluster[@Name='IntuneUserInfo']",
                            "Table[@Name='intune-userDeviceCount-details']",
                        "<Table Name=\"intune-userDeviceCount-details\" Type=\"StaticDetails\" Key=\"id\"><Table-Columns><Table-Column Name=\"id\" Type=\"guid\"/>" +
                        "<Table-Column Name=\"deviceName\" Type=\"string\" Cardinal=\"64\"/><Table-Column Name=\"model\" Type=\"string\" Cardinal=\"64\"/>" +
                        "<Table-Column Name=\"operatingSystem\" Type=\"string\" Cardinal=\"64\"/><Table-Column Name=\"serialNumber\" Type=\"string\" Cardinal=\"64\"/></Table-Columns></Table>", null);

                }
                // Requires both flags. The & on two bools evaluates both operands but yields the
                // same result as &&. Since withIntuneConfig must be true here, the IntuneUserInfo
                // cluster passed as the last argument below was already handled by the block above
                // in this same call.
                if (withIntuneConfig & withMobileDeviceConfig)
                {
                    // Mobile device cluster with InformationClass MobileDevice, passing
                    // IntuneUserInfo as its last argument.
                    bOverallRet |= DoXmlInsertElement(XmlRoot, "", "DataCluster[@Name='IntuneMobileDeviceInfo']", "<DataCluster Name=\"IntuneMobileDeviceInfo\" Origin=\"Intune\" InformationClass=\"MobileDevice\"/>", "DataCluster[@Name='IntuneUserInfo']");
                    // The mobile device table stores dates as datetime, byte counts as bigint, and
                    // isEncrypted, isSupervised and jailBroken as boolean; its string columns
                    // carry Cardinal limits between 16 and 128.
                    bOverallRet |= DoXmlInsertElement(XmlRoot, "DataCluster[@Name='IntuneMobileDeviceInfo']",
                            "Table[@Name='intune-mobile-deviceInfo']",
                        "<Table Name=\"intune-mobile-deviceInfo\" Type=\"Static\" Key=\"id\"><Table-Columns><Table-Column Name=\"id\" Type=\"guid\"/>" +
                        "<Table-Column Name=\"complianceState\" Type=\"string\" Cardinal=\"64\"/><Table-Column Name=\"userPrincipalName\" Type=\"string\" Cardinal=\"64\"/>" +
                        "<Table-Column Name=\"managementState\" Type=\"string\" Cardinal=\"64\"/><Table-Column Name=\"userDisplayName\" Type=\"string\" Cardinal=\"64\"/>" +
                        "<Table-Column Name=\"lastSyncDateTime\" Type=\"datetime\"/><Table-Column Name=\"deviceName\" Type=\"string\" Cardinal=\"64\"/>" +
                        "<Table-Column Name=\"deviceRegistrationState\" Type=\"string\" Cardinal=\"32\"/><Table-Column Name=\"deviceType\" Type=\"string\" Cardinal=\"32\"/>" +
                        "<Table-Column Name=\"easDeviceId\" Type=\"string\" Cardinal=\"64\"/><Table-Column Name=\"enrolledDateTime\" Type=\"datetime\"/>" +
                        "<Table-Column Name=\"enrollmentProfileName\" Type=\"string\" Cardinal=\"128\"/><Table-Column Name=\"freeStorageSpaceInBytes\" Type=\"bigint\"/>" +
                        "<Table-Column Name=\"imei\" Type=\"string\" Cardinal=\"32\"/><Table-Column Name=\"isEncrypted\" Type=\"boolean\"/>" +
                        "<Table-Column Name=\"isSupervised\" Type=\"boolean\"/><Table-Column Name=\"jailBroken\" Type=\"boolean\"/>" +
                        "<Table-Column Name=\"lostModeState\" Type=\"string\" Cardinal=\"32\"/><Table-Column Name=\"managedDeviceOwnerType\" Type=\"string\" Cardinal=\"32\"/>" +
                        "<Table-Column Name=\"managementAgent\" Type=\"string\" Cardinal=\"16\"/>" +
                        "<Table-Column Name=\"managementCertificateExpirationDate\" Type=\"datetime\"/><Table-Column Name=\"manufacturer\" Type=\"string\" Cardinal=\"128\"/>" +
                        "<Table-Column Name=\"model\" Type=\"string\" Cardinal=\"128\"/><Table-Column Name=\"operatingSystem\" Type=\"string\" Cardinal=\"32\"/>" +
                        "<Table-Column Name=\"osVersion\" Type=\"string\" Cardinal=\"32\"/><Table-Column Name=\"ownerType\" Type=\"string\" Cardinal=\"32\"/>" +
                        "<Table-Column Name=\"phoneNumber\" Type=\"string\" Cardinal=\"32\"/><Table-Column Name=\"physicalMemoryInBytes\" Type=\"bigint\"/>" +
                        "<Table-Column Name=\"serialNumber\" Type=\"string\" Cardinal=\"64\"/><Table-Column Name=\"subscriberCarrier\" Type=\"string\" Cardinal=\"64\"/>" +
                         "<Table-Column Name=\"totalStorageSpaceInBytes\" Type=\"bigint\"/><Table-Column Name=\"wiFiMacAddress\" Type=\"string\" Cardinal=\"32\"/></Table-Columns></Table>", null);
                }
                // Every insert in this block targets the citrixMetrics cluster and passes null as
                // the last argument, so none of these tables is chained to a sibling the way the
                // Agent-DeviceInfo and M42 tables are.
                if (withCitrixConfig)
                {
                    // Origin Citrix and InformationClass VirtualSession; the last argument is
                    // AD-ComputerInfo, the same one used for IntuneDeviceInfo and M42Tickets.
                    bOverallRet |= DoXmlInsertElement(XmlRoot, "", "DataCluster[@Name='citrixMetrics']", "<DataCluster Name=\"citrixMetrics\" Origin=\"Citrix\" InformationClass=\"VirtualSession\"/>", "DataCluster[@Name='AD-ComputerInfo']");

                    // copy purely static references
                    bOverallRet |= DoXmlInsertElement(XmlRoot, "DataCluster[@Name='citrixMetrics']", "Table[@Name='citrix-session']",
                        @"<Table Name=""citrix-session"" Type=""Static"" Key=""Id""><Table-Columns><Table-Column Name=""Id"" SourceName=""SessionKey"" Type=""guid""/><Table-Column Name=""StartDate"" Type=""datetime""/>" +
                        @"<Table-Column Name=""EndDate"" Type=""datetime""/><Table-Column Name=""LogOnDuration"" Type=""int""/><Table-Column Name=""ConnectionState"" Type=""int"" Cardinal=""64""/>" +
                        @"<Table-Column Name=""EndpointName"" Type=""string"" Cardinal=""64""/><Table-Column Name=""IsAnonymous"" Type=""boolean""/></Table-Columns></Table>", null);

                    // copy citrix live metrics
                    bOverallRet |= DoXmlInsertElement(XmlRoot, "DataCluster[@Name='citrixMetrics']", "Table[@Name='citrix-session-metrics']",
                        @"<Table Name=""citrix-session-metrics"" Type=""History"" Key=""Id""><Table-Columns>" +
                        @"<Table-Column Name=""Id"" Type=""int""/>" +
                        @"<Table-Column Name=""CollectedDate"" Type=""datetime""/>" +
                        @"<Table-Column Name=""IcaRttMS"" Type=""int"" Aggregation=""average""/>" +
                        @"<Table-Column Name=""IcaLatency"" Type=""int"" Aggregation=""average""/>" +
                        @"<Table-Column Name=""ClientL7Latency"" Type=""int"" Aggregation=""average""/>" +
                        @"<Table-Column Name=""ServerL7Latency"" Type=""int"" Aggregation=""average""/>" +
                        @"<Table-Column Name=""ConnectionState"" Type=""int"" Aggregation=""average""/>" +
                        @"<Table-Column Name=""InputBandwidthUsed"" Type=""int"" Aggregation=""average""/>" +
                        @"<Table-Column Name=""OutputBandwidthUsed"" Type=""int"" Aggregation=""average""/>" +
                        @"<Table-Column Name=""OutputBandwidthAvailable"" Type=""int"" Aggregation=""average""/>" +
                        @"<Table-Column Name=""Fps"" Type=""int"" Aggregation=""average""/>" +
                        @"<Table-Column Name=""InputFps"" Type=""int"" Aggregation=""average""/>" +
                        @"<Table-Column Name=""OutputFps"" Type=""int"" Aggregation=""average""/>" +
                        @"<Table-Column Name=""WanLatency"" Type=""int"" Aggregation=""average""/>" +
                        @"<Table-Column Name=""DcLatency"" Type=""int"" Aggregation=""average""/>" +
                        @"</Table-Columns></Table>", null);

                    // History table holding ConnectionCount per ConnectionState and StartDate;
                    // unlike citrix-session-metrics, its columns carry no Aggregation attribute.
                    bOverallRet |= DoXmlInsertElement(XmlRoot, "DataCluster[@Name='citrixMetrics']", "Table[@Name='citrix-connectionState-metrics']",
                        @"<Table Name=""citrix-connectionState-metrics"" Type=""History"" Key=""Id""><Table-Columns>" +
                        @"<Table-Column Name=""Id"" Type=""int"" /><Table-Column Name=""StartDate"" Type=""datetime"" /><Table-Column Name=""ConnectionState"" Type=""int"" />" +
                        @"<Table-Column Name=""ConnectionCount"" Type=""int"" /></Table-Columns></Table>", null);

                    // Each details table is an Events table over one metric: Value takes its
                    // SourceName from the matching column of citrix-session-metrics, here
                    // IcaRttMS, and time comes from CollectedDate and is named as the event time
                    // column. The following calls repeat this layout, changing only the table name
                    // and the Value SourceName.
                    bOverallRet |= DoXmlInsertElement(XmlRoot, "DataCluster[@Name='citrixMetrics']", "Table[@Name='citrix-session-details-icaRttMS']",
                        @"<Table Name=""citrix-session-details-icaRttMS"" Type=""Events"" Key=""Id"" EventTimeCol=""time""><Table-Columns>" +
                        @"<Table-Column Name=""Id"" Type=""int""/><Table-Column Name=""Value"" SourceName=""IcaRttMS"" Type=""int""/>" +
                        @"<Table-Column Name=""time"" SourceName=""CollectedDate"" Type=""datetime""/></Table-Columns></Table>", null);

                    bOverallRet |= DoXmlInsertElement(XmlRoot, "DataCluster[@Name='citrixMetrics']", "Table[@Name='citrix-session-details-icaLatency']",
                        @"<Table Name=""citrix-session-details-icaLatency"" Type=""Events"" Key=""Id"" EventTimeCol=""time""><Table-Columns>" +
                        @"<Table-Column Name=""Id"" Type=""int""/><Table-Column Name=""Value"" SourceName=""IcaLatency"" Type=""int""/>" +
                        @"<Table-Column Name=""time"" SourceName=""CollectedDate"" Type=""datetime""/></Table-Columns></Table>", null);

                    bOverallRet |= DoXmlInsertElement(XmlRoot, "DataCluster[@Name='citrixMetrics']", "Table[@Name='citrix-session-details-clientL7Latency']",
                        @"<Table Name=""citrix-session-details-clientL7Latency"" Type=""Events"" Key=""Id"" EventTimeCol=""time""><Table-Columns><Table-Column Name=""Id"" Type=""int""/>" +
                        @"<Table-Column Name=""Value"" SourceName=""ClientL7Latency"" Type=""int""/><Table-Column Name=""time"" SourceName=""CollectedDate"" Type=""datetime""/>" +
                        @"</Table-Columns></Table>", null);

                    bOverallRet |= DoXmlInsertElement(XmlRoot, "DataCluster[@Name='citrixMetrics']", "Table[@Name='citrix-session-details-serverL7Latency']",
                        @"<Table Name=""citrix-session-details-serverL7Latency"" Type=""Events"" Key=""Id"" EventTimeCol=""time""><Table-Columns><Table-Column Name=""Id"" Type=""int""/>" +
                        @"<Table-Column Name=""Value"" SourceName=""ServerL7Latency"" Type=""int""/><Table-Column Name=""time"" SourceName=""CollectedDate"" Type=""datetime""/>" +
                        @"</Table-Columns></Table>", null);

                    // The bandwidth detail tables follow the same Id/Value/time layout, reading
                    // InputBandwidthUsed here and OutputBandwidthUsed and OutputBandwidthAvailable
                    // in the next two calls.
                    bOverallRet |= DoXmlInsertElement(XmlRoot, "DataCluster[@Name='citrixMetrics']", "Table[@Name='citrix-session-details-inputBandwidthUsed']",
                        @"<Table Name=""citrix-session-details-inputBandwidthUsed"" Type=""Events"" Key=""Id"" EventTimeCol=""time""><Table-Columns><Table-Column Name=""Id"" Type=""int""/>" +
                        @"<Table-Column Name=""Value"" SourceName=""InputBandwidthUsed"" Type=""int""/><Table-Column Name=""time"" SourceName=""CollectedDate"" Type=""datetime""/>" +
                        @"</Table-Columns></Table>", null);

                    bOverallRet |= DoXmlInsertElement(XmlRoot, "DataCluster[@Name='citrixMetrics']", "Table[@Name='citrix-session-details-outputBandwidthUsed']",
                        @"<Table Name=""citrix-session-details-outputBandwidthUsed"" Type=""Events"" Key=""Id"" EventTimeCol=""time""><Table-Columns>" +
                        @"<Table-Column Name=""Id"" Type=""int"" /><Table-Column Name=""Value"" SourceName=""OutputBandwidthUsed"" Type=""int"" />" +
                        @"<Table-Column Name=""time"" SourceName=""CollectedDate"" Type=""datetime"" /></Table-Columns></Table>", null);

                    bOverallRet |= DoXmlInsertElement(XmlRoot, "DataCluster[@Name='citrixMetrics']", "Table[@Name='citrix-session-details-outputBandwidthAvailable']",
                        @"<Table Name=""citrix-session-details-outputBandwidthAvailable"" Type=""Events"" Key=""Id"" EventTimeCol=""time""><Table-Columns><Table-Column Name=""Id"" Type=""int""/>" +
                        @"<Table-Column Name=""Value"" SourceName=""OutputBandwidthAvailable"" Type=""int""/><Table-Column Name=""time"" SourceName=""CollectedDate"" Type=""datetime""/>" +
                        @"</Table-Columns></Table>", null);

                    // Frame-rate details for Fps, followed by InputFps and OutputFps, in the same
                    // layout.
                    bOverallRet |= DoXmlInsertElement(XmlRoot, "DataCluster[@Name='citrixMetrics']", "Table[@Name='citrix-session-details-fps']",
                        @"<Table Name=""citrix-session-details-fps"" Type=""Events"" Key=""Id"" EventTimeCol=""time""><Table-Columns><Table-Column Name=""Id"" Type=""int""/>" +
                        @"<Table-Column Name=""Value"" SourceName=""Fps"" Type=""int""/><Table-Column Name=""time"" SourceName=""CollectedDate"" Type=""datetime""/></Table-Columns></Table>", null);

                    bOverallRet |= DoXmlInsertElement(XmlRoot, "DataCluster[@Name='citrixMetrics']", "Table[@Name='citrix-session-details-inputFps']",
                        @"<Table Name=""citrix-session-details-inputFps"" Type=""Events"" Key=""Id"" EventTimeCol=""time""><Table-Columns><Table-Column Name=""Id"" Type=""int""/>" +
                        @"<Table-Column Name=""Value"" SourceName=""InputFps"" Type=""int""/><Table-Column Name=""time"" SourceName=""CollectedDate"" Type=""datetime""/>" +
                        @"</Table-Columns></Table>", null);

                    bOverallRet |= DoXmlInsertElement(XmlRoot, "DataCluster[@Name='citrixMetrics']", "Table[@Name='citrix-session-details-outputFps']",
                        @"<Table Name=""citrix-session-details-outputFps"" Type=""Events"" Key=""Id"" EventTimeCol=""time""><Table-Columns><Table-Column Name=""Id"" Type=""int""/>" +
                        @"<Table-Column Name=""Value"" SourceName=""OutputFps"" Type=""int""/><Table-Column Name=""time"" SourceName=""CollectedDate"" Type=""datetime""/>" +
                        @"</Table-Columns></Table>", null);

                    // WanLatency here and DcLatency next close the set of detail tables; every
                    // averaged column of citrix-session-metrics except ConnectionState has one.
                    bOverallRet |= DoXmlInsertElement(XmlRoot, "DataCluster[@Name='citrixMetrics']", "Table[@Name='citrix-session-details-wanLatency']",
                        @"<Table Name=""citrix-session-details-wanLatency"" Type=""Events"" Key=""Id"" EventTimeCol=""time""><Table-Columns><Table-Column Name=""Id"" Type=""int""/>" +
                        @"<Table-Column Name=""Value"" SourceName=""WanLatency"" Type=""int""/><Table-Column Name=""time"" SourceName=""CollectedDate"" Type=""datetime""/>" +
                        @"</Table-Columns></Table>", null);

                    bOverallRet |= DoXmlInsertElement(XmlRoot, "DataCluster[@Name='citrixMetrics']", "Table[@Name='citrix-session-details-dcLatency']",
                        @"<Table Name=""citrix-session-details-dcLatency"" Type=""Events"" Key=""Id"" EventTimeCol=""time""><Table-Columns><Table-Column Name=""Id"" Type=""int""/>" +
                        @"<Table-Column Name=""Value"" SourceName=""DcLatency"" Type=""int""/><Table-Column Name=""time"" SourceName=""CollectedDate"" Type=""datetime""/>" +
                        @"</Table-Columns></Table>", null);

                    // Machine table where several columns read the same source field: CatalogName
                    // and AllocationType both use Catalog, and Cpu, Memory and Disk all use
                    // CurrentLoadIndex, with SourceJsonField naming which member each column
                    // takes. CatalogName and several int columns carry Default "0".
                    bOverallRet |= DoXmlInsertElement(XmlRoot, "DataCluster[@Name='citrixMetrics']", "Table[@Name='citrix-session-machine']",
                        @"<Table Name=""citrix-session-machine"" Type=""Static"" Key=""Id""><Table-Columns><Table-Column Name=""Id"" Type=""guid"" />" +
                        @"<Table-Column Name=""Name"" Type=""string"" /><Table-Column Name=""CatalogName"" SourceName=""Catalog"" SourceJsonField=""Name"" Type=""string"" Default=""0"" />" +
                        @"<Table-Column Name=""AllocationType"" SourceName=""Catalog"" SourceJsonField=""AllocationType"" Type=""int"" Default=""0"" />" +
                        @"<Table-Column Name=""DesktopGroupName"" SourceName=""DesktopGroup"" SourceJsonField=""Name"" Type=""string"" />" +
                        @"<Table-Column Name=""DnsName"" Type=""string"" />" +
                        @"<Table-Column Name=""HostedMachine"" SourceName=""HostedMachineId"" Type=""string"" />" +
                        @"<Table-Column Name=""IPAddress"" Type=""string"" />" +
                        @"<Table-Column Name=""WindowsConnectionSetting"" Type=""int"" Default=""0"" />" +
                        @"<Table-Column Name=""CurrentRegistrationState"" Type=""int"" Default=""0"" />" +
                        @"<Table-Column Name=""AgentVersion"" Type=""string"" />" +
                        @"<Table-Column Name=""CurrentSessionCount"" Type=""int"" />" +
                        @"<Table-Column Name=""OSType"" Type=""string"" />" +
                        @"<Table-Column Name=""IsInMaintenanceMode"" Type=""boolean"" />" +
                        @"<Table-Column Name=""Cpu"" SourceName=""CurrentLoadIndex"" SourceJsonField=""Cpu"" Type=""int"" Default=""0"" />" +
                        @"<Table-Column Name=""Memory"" SourceName=""CurrentLoadIndex"" SourceJsonField=""Memory"" Type=""int"" Default=""0"" />" +
                        @"<Table-Column Name=""Disk"" SourceName=""CurrentLoadIndex"" SourceJsonField=""Disk"" Type=""int"" Default=""0"" />" +
                        @"</Table-Columns></Table>", null);

                    // User table keyed by a guid Id with UserName, FullName and Domain string
                    // columns, each with Cardinal 64.
                    bOverallRet |= DoXmlInsertElement(XmlRoot, "DataCluster[@Name='citrixMetrics']", "Table[@Name='citrix-session-user']",
                        @"<Table Name=""citrix-session-user"" Type=""Static"" Key=""Id""><Table-Columns><Table-Column Name=""Id"" Type=""guid""/>" +
                        @"<Table-Column Name=""UserName"" Type=""string"" Cardinal=""64""/><Table-Column Name=""FullName"" Type=""string"" Cardinal=""64""/>" +
                        @"<Table-Column Name=""Domain"" Type=""string"" Cardinal=""64""/>" +
                        @"</Table-Columns></Table>", null);

                    // Connection timing table: start/end datetime pairs for each logon phase plus
                    // int BrokeringDuration and AuthenticationDuration columns.
                    bOverallRet |= DoXmlInsertElement(XmlRoot, "DataCluster[@Name='citrixMetrics']", "Table[@Name='citrix-session-connection']",
                        @"<Table Name=""citrix-session-connection"" Type=""Static"" Key=""Id""><Table-Columns><Table-Column Name=""Id"" Type=""guid""/>" +
                        @"<Table-Column Name=""LogOnStartDate"" Type=""datetime""/><Table-Column Name=""LogOnEndDate"" Type=""datetime""/>" +
                        @"<Table-Column Name=""BrokeringDuration"" Type=""int""/><Table-Column Name=""VMStartStartDate"" Type=""datetime""/>" +
                        @"<Table-Column Name=""VMStartEndDate"" Type=""datetime""/><Table-Column Name=""HdxStartDate"" Type=""datetime""/>" +
                        @"<Table-Column Name=""HdxEndDate"" Type=""datetime""/><Table-Column Name=""AuthenticationDuration"" Type=""int""/>" +
                        @"<Table-Column Name=""GpoStartDate"" Type=""datetime""/><Table-Column Name=""GpoEndDate"" Type=""datetime""/>" +
                        @"<Table-Column Name=""LogOnScriptsStartDate"" Type=""datetime""/><Table-Column Name=""LogOnScriptsEndDate"" Type=""datetime""/>" +
                        @"<Table-Column Name=""ProfileLoadStartDate"" Type=""datetime""/><Table-Column Name=""ProfileLoadEndDate"" Type=""datetime""/>" +
                        @"<Table-Column Name=""InteractiveStartDate"" Type=""datetime""/><Table-Column Name=""InteractiveEndDate"" Type=""datetime""/>" +
                        @"</Table-Columns></Table>", null);

                    // Repeats every column of citrix-session-connection and adds six client and
                    // connection string columns plus UserInit, AppxAssociation and AppxLoadPackage
                    // start/end pairs.
                    bOverallRet |= DoXmlInsertElement(XmlRoot, "DataCluster[@Name='citrixMetrics']", "Table[@Name='citrix-session-currentConnection']",
                        @"<Table Name=""citrix-session-currentConnection"" Type=""Static"" Key=""Id""><Table-Columns><Table-Column Name=""Id"" Type=""guid""/>" +
                        @"<Table-Column Name=""ClientName"" Type=""string""/><Table-Column Name=""ClientAddress"" Type=""string""/>" +
                        @"<Table-Column Name=""ClientVersion"" Type=""string""/><Table-Column Name=""ClientPlatform"" Type=""string""/>" +
                        @"<Table-Column Name=""ConnectedViaIPAddress"" Type=""string""/><Table-Column Name=""LaunchedViaHostName"" Type=""string""/>" +
                        @"<Table-Column Name=""LogOnStartDate"" Type=""datetime""/><Table-Column Name=""LogOnEndDate"" Type=""datetime""/>" +
                        @"<Table-Column Name=""BrokeringDuration"" Type=""int""/><Table-Column Name=""VMStartStartDate"" Type=""datetime""/>" +
                        @"<Table-Column Name=""VMStartEndDate"" Type=""datetime""/><Table-Column Name=""HdxStartDate"" Type=""datetime""/>" +
                        @"<Table-Column Name=""HdxEndDate"" Type=""datetime""/><Table-Column Name=""AuthenticationDuration"" Type=""int""/>" +
                        @"<Table-Column Name=""GpoStartDate"" Type=""datetime""/><Table-Column Name=""GpoEndDate"" Type=""datetime""/>" +
                        @"<Table-Column Name=""LogOnScriptsStartDate"" Type=""datetime""/><Table-Column Name=""LogOnScriptsEndDate"" Type=""datetime""/>" +
                        @"<Table-Column Name=""ProfileLoadStartDate"" Type=""datetime""/><Table-Column Name=""ProfileLoadEndDate"" Type=""datetime""/>" +
                        @"<Table-Column Name=""InteractiveStartDate"" Type=""datetime""/><Table-Column Name=""InteractiveEndDate"" Type=""datetime""/>" +
                        @"<Table-Column Name=""UserInitStartDate"" Type=""datetime""/><Table-Column Name=""UserInitEndDate"" Type=""datetime""/>" +
                        @"<Table-Column Name=""AppxAssociationStartDate"" Type=""datetime""/><Table-Column Name=""AppxAssociationEndDate"" Type=""datetime""/>" +
                        @"<Table-Column Name=""AppxLoadPackageStartDate"" Type=""datetime""/><Table-Column Name=""AppxLoadPackageEndDate"" Type=""datetime""/>" +
                        @"</Table-Columns></Table>", null);
                }
                // Creates the M42Tickets and M42UserInfo clusters with their tables. Within each
                // cluster the first table passes "-first-" and each later table passes the
                // previously inserted table as its last argument, giving a fixed chain for
                // tickets: Tickets, History, Services, Assets, QuickCalls, Categories, SLAs,
                // CloseCase-Services, Roles, Persons.
                if (withM42Config)
                {
                    // The description attribute uses &amp; because the text is parsed as XML.
                    bOverallRet |= DoXmlInsertElement(XmlRoot, "", "DataCluster[@Name='M42Tickets']", "<DataCluster Name=\"M42Tickets\" Origin=\"M42Wpm\" InformationClass=\"Ticket\" Description=\"Ticket &amp; incident data from Matrix42 Workplace Management\"/>", "DataCluster[@Name='AD-ComputerInfo']");
                    // Main ticket table keyed by a guid id read from TicketObjectId. SolutionHtml
                    // is the only column in this markup marked IsWritable. Its last four columns,
                    // Urgency, UrgencyId, Impact and ImpactId, are also inserted one at a time
                    // after this block, in the same order.
                    bOverallRet |= DoXmlInsertElement(XmlRoot, "DataCluster[@Name='M42Tickets']",
                            "Table[@Name='M42Wpm-Tickets']",
                        "<Table Name=\"M42Wpm-Tickets\" Type=\"Static\" Key=\"id\"><Table-Columns><Table-Column Name=\"id\" SourceName=\"TicketObjectId\" Type=\"guid\"/>" +
                        "<Table-Column Name=\"name\" SourceName=\"Name\" Type=\"string\" Cardinal =\"10\"/><Table-Column Name=\"Summary\" Type=\"string\" Cardinal =\"1024\"/>" +
                        "<Table-Column Name=\"Status\" Type=\"string\" Cardinal =\"64\"/><Table-Column Name=\"StatusId\" Type=\"int\"/>" +
                        "<Table-Column Name=\"AssetCIName\" Type=\"string\" Cardinal =\"64\"/><Table-Column Name=\"AssetName\" Type=\"string\" Cardinal =\"64\"/>" +
                        "<Table-Column Name=\"AffectedUserId\" Type=\"guid\"/><Table-Column Name=\"AssetId\" Type=\"guid\"/>" +
                        "<Table-Column Name=\"CreationDate\" Type=\"datetime\"/><Table-Column Name=\"ClosingDate\" Type=\"datetime\"/>" +
                        "<Table-Column Name=\"CreationSourceId\" Type=\"int\"/><Table-Column Name=\"CreationSource\" Type=\"string\" Cardinal =\"256\"/>" +
                        "<Table-Column Name=\"Description\" Type=\"string\"/><Table-Column Name=\"DescriptionHtml\" Type=\"string\"/>" +
                        "<Table-Column Name=\"Solution\" Type=\"string\"/><Table-Column Name=\"SolutionHtml\" Type=\"string\" IsWritable=\"true\"/>" +
                        "<Table-Column Name=\"PriorityId\" Type=\"int\"/>" +
                        "<Table-Column Name=\"Priority\" Type=\"string\" Cardinal =\"256\"/><Table-Column Name=\"CategoryId\" Type=\"guid\"/>" +
                        "<Table-Column Name=\"Category\" Type=\"string\" Cardinal =\"256\"/><Table-Column Name=\"CategoryHierarchical\" Type=\"string\" Cardinal =\"1024\"/>" +
                        "<Table-Column Name=\"CIName\" Type=\"string\" Cardinal =\"64\"/><Table-Column Name=\"DirectLinkEdit\" Type=\"string\" Cardinal =\"1024\"/>" +
                        "<Table-Column Name=\"AssetCIId\" Type=\"guid\"/><Table-Column Name=\"AssetSKUAssetGroupId\" Type=\"int\"/>" +
                        "<Table-Column Name=\"AssetSKUAssetGroup\" Type=\"string\" Cardinal =\"256\"/><Table-Column Name=\"AssetSKUTypeId\" Type=\"int\"/>" +
                        "<Table-Column Name=\"AssetSKUType\" Type=\"string\" Cardinal =\"256\"/><Table-Column Name=\"DirectLinkPreview\" Type=\"string\" Cardinal =\"1024\"/>" +
                        "<Table-Column Name=\"DirectLinkClose\" Type=\"string\" Cardinal =\"1024\"/>" +
                        "<Table-Column Name=\"AffectedUser\" Type=\"string\" Cardinal =\"256\"/>" +
                        "<Table-Column Name=\"Urgency\" Type=\"string\" Cardinal=\"64\" />" +
                        "<Table-Column Name=\"UrgencyId\" Type=\"int\" />" +
                        "<Table-Column Name=\"Impact\" Type=\"string\" Cardinal=\"64\" />" +
                        "<Table-Column Name=\"ImpactId\" Type=\"int\" />" +
                        "</Table-Columns></Table>", "-first-");
                    // Created directly with Type HistoryEvents and time from CreationDate; the
                    // last step of this method rewrites an existing history table whose Type is
                    // something else to HistoryEvents.
                    bOverallRet |= DoXmlInsertElement(XmlRoot, "DataCluster[@Name='M42Tickets']",
                            "Table[@Name='M42Wpm-Ticket-History']",
                        "<Table Name=\"M42Wpm-Ticket-History\" Type=\"HistoryEvents\" Key=\"id\" EventTimeCol=\"time\"><Table-Columns>" +
                        "<Table-Column Name=\"id\" SourceName=\"ActivityObjectId\" Type=\"guid\"/><Table-Column Name=\"time\" SourceName=\"CreationDate\" Type=\"datetime\"/>" +
                        "<Table-Column Name=\"CreatedBy\" Type=\"string\" Cardinal=\"64\"/><Table-Column Name=\"Header\" Type=\"string\" Cardinal=\"1024\"/>" +
                        "<Table-Column Name=\"Description\" Type=\"string\"/><Table-Column Name=\"DescriptionHtml\" Type=\"string\"/>" +
                        "<Table-Column Name=\"IsVisibleForUser\" Type=\"boolean\"/></Table-Columns></Table>",
                        "Table[@Name='M42Wpm-Tickets']");
                    // Selection tables carry a query template element before Table-Columns, with
                    // an EntityClassName and a space-separated EntityTypeNames list; OrderBy and
                    // WhereExpression are empty here. Id and Sys-ObjectId are read as guid
                    // columns.
                    bOverallRet |= DoXmlInsertElement(XmlRoot, "DataCluster[@Name='M42Tickets']",
                            "Table[@Name='M42Wpm-Ticket-Services']",
                        "<Table Name=\"M42Wpm-Ticket-Services\" Type=\"Selection\" Key=\"id\"><Matrix42-DataQueryItems-Template EntityClassName=\"SPSArticleClassBase\" " +
                        "EntityTypeNames=\"SPSArticleTypeService SPSArticleTypeGroup SVCServiceTypeBundle SVCServiceTypeConfigGroup\" OrderBy=\"\" WhereExpression=\"\" />" +
                        "<Table-Columns><Table-Column Name=\"id\" SourceName=\"Id\" Type=\"guid\"/>" +
                        "<Table-Column Name=\"SysObjectId\" SourceName=\"Sys-ObjectId\" Type=\"guid\"/>" +
                        "<Table-Column Name=\"SysName\" SourceName=\"Sys-Name\" Type=\"string\" Cardinal=\"50\"/>" +
                        "<Table-Column Name=\"PortalName\" Type=\"string\" Cardinal =\"300\"/><Table-Column Name=\"Name\" Type=\"string\" Cardinal =\"300\"/>" +
                        "<Table-Column Name=\"Status\" Type=\"string\" Cardinal =\"50\"/><Table-Column Name=\"ServiceType\" Type=\"int\"/>" +
                        "<Table-Column Name=\"Contact\" Type=\"string\" Cardinal=\"1024\"/><Table-Column Name=\"TechnicalOwner\" Type=\"string\" Cardinal=\"1024\"/>" +
                        "</Table-Columns></Table>",
                        "Table[@Name='M42Wpm-Ticket-History']");
                    // The Assets selection lists eight entity type names in one attribute; its
                    // string columns use Cardinal 100 or 300, except SysName at 50.
                    bOverallRet |= DoXmlInsertElement(XmlRoot, "DataCluster[@Name='M42Tickets']",
                            "Table[@Name='M42Wpm-Ticket-Assets']",
                        "<Table Name=\"M42Wpm-Ticket-Assets\" Type=\"Selection\" Key=\"id\"><Matrix42-DataQueryItems-Template " +
                        "EntityClassName=\"SPSAssetClassBase\" EntityTypeNames=\"SPSComputerType SPSMonitorType SPSPrinterType SPSAssetTypeMobile SPSAssetTypeSIM SPSAssetTypeGenericPeripheralDevice SPSAssetTypeNetworkDevice SPSAssetType\" OrderBy=\"\" WhereExpression=\"\"/>" +
                        "<Table-Columns><Table-Column Name=\"id\" SourceName=\"Id\" Type=\"guid\"/>" +
                        "<Table-Column Name=\"SysObjectId\" SourceName=\"Sys-ObjectId\" Type=\"guid\"/>" +
                        "<Table-Column Name=\"SysName\" SourceName=\"Sys-Name\" Type=\"string\" Cardinal=\"50\"/>" +
                        "<Table-Column Name=\"Asset\" Type=\"string\" Cardinal=\"300\"/>" +
                        "<Table-Column Name=\"AssetName\" Type=\"string\" Cardinal=\"300\"/>" +
                        "<Table-Column Name=\"Host\" Type=\"string\" Cardinal=\"300\"/>" +
                        "<Table-Column Name=\"InventoryNumber\" Type=\"string\" Cardinal=\"100\"/>" +
                        "<Table-Column Name=\"AssetAssignedUser\" Type=\"string\" Cardinal=\"300\"/>" +
                        "<Table-Column Name=\"AssetSKUManName\" Type=\"string\" Cardinal=\"300\"/>" +
                        "<Table-Column Name=\"AssetSKUModel\" Type=\"string\" Cardinal=\"300\"/>" +
                        "<Table-Column Name=\"SerialNumber\" Type=\"string\" Cardinal=\"100\"/>" +
                        "<Table-Column Name=\"CostCenter\" Type=\"string\" Cardinal=\"300\"/>" +
                        "<Table-Column Name=\"Location\" Type=\"string\" Cardinal=\"300\"/>" +
                        "<Table-Column Name=\"OrganizationalUnit\" Type=\"string\" Cardinal=\"300\"/></Table-Columns></Table>",
                        "Table[@Name='M42Wpm-Ticket-Services']");

                    // QuickCalls sets WhereExpression "Restricted = 0" and a DataQueryName, and
                    // its Category column reads Category_Value as a guid. The checks after this
                    // block enforce the same Category SourceName and Type and the same
                    // DataQueryName on an existing QuickCalls table.
                    bOverallRet |= DoXmlInsertElement(XmlRoot, "DataCluster[@Name='M42Tickets']",
                            "Table[@Name='M42Wpm-Ticket-QuickCalls']",
                        "<Table Name=\"M42Wpm-Ticket-QuickCalls\" Type=\"Selection\" Key=\"id\"><Matrix42-DataQueryItems-Template " +
                        "EntityClassName=\"SPSQuickCallClassBase\" EntityTypeNames=\"SPSQuickCallType\" OrderBy=\"\" WhereExpression=\"Restricted = 0\" DataQueryName=\"LORDALIX - F4SD - Quick Calls\"/>" +
                        "<Table-Columns><Table-Column Name=\"id\" SourceName=\"Id\" Type=\"guid\"/>" +
                        "<Table-Column Name=\"SysObjectId\" SourceName=\"Sys-ObjectId\" Type=\"guid\"/>" +
                        "<Table-Column Name=\"SysName\" SourceName=\"Sys-Name\" Type=\"string\" Cardinal=\"50\"/>" +
                        "<Table-Column Name=\"Name\" Type=\"string\" Cardinal=\"300\"/>" +
                        "<Table-Column Name=\"Subject\" Type=\"string\" Cardinal=\"1024\"/>" +
                        "<Table-Column Name=\"Priority\" Type=\"string\" Cardinal=\"100\"/>" +
                        "<Table-Column Name=\"Responsible\" Type=\"string\" Cardinal=\"300\"/>" +
                        "<Table-Column Name=\"ResponsibleRole\" Type=\"string\" Cardinal=\"300\"/>" +
                        "<Table-Column Name=\"Category\" SourceName=\"Category_Value\" Type=\"guid\"/></Table-Columns></Table>",
                        "Table[@Name='M42Wpm-Ticket-Assets']");

                    // Categories filters with "Hidden = 0" and carries parentValue, a guid from
                    // Parent_Value, and parent, a string from Parent with Cardinal 300; the checks
                    // after this block set an existing Categories table to these same values.
                    bOverallRet |= DoXmlInsertElement(XmlRoot, "DataCluster[@Name='M42Tickets']",
                            "Table[@Name='M42Wpm-Ticket-Categories']",
                        "<Table Name=\"M42Wpm-Ticket-Categories\" Type=\"Selection\" Key=\"id\"><Matrix42-DataQueryItems-Template " +
                        "EntityClassName=\"SPSScCategoryClassBase\" EntityTypeNames=\"SPSScCategoryType\" OrderBy=\"\" WhereExpression=\"Hidden = 0\"/>" +
                        "<Table-Columns><Table-Column Name=\"id\" SourceName=\"Id\" Type=\"guid\"/>" +
                        "<Table-Column Name=\"SysObjectId\" SourceName=\"Sys-ObjectId\" Type=\"guid\"/>" +
                        "<Table-Column Name=\"SysName\" SourceName=\"Sys-Name\" Type=\"string\" Cardinal=\"50\"/>" +
                        "<Table-Column Name=\"Name\" Type=\"string\" Cardinal=\"300\"/>" +
                        "<Table-Column Name=\"parentValue\" SourceName=\"Parent_Value\" Type=\"guid\"/>" +
                        "<Table-Column Name=\"parent\" SourceName=\"Parent\" Type=\"string\" Cardinal=\"300\"/></Table-Columns></Table>",
                        "Table[@Name='M42Wpm-Ticket-QuickCalls']");

                    // SLA selection with an empty EntityTypeNames list; EffectiveDate and
                    // ExpireDate are declared as strings of Cardinal 300, not as datetime.
                    bOverallRet |= DoXmlInsertElement(XmlRoot, "DataCluster[@Name='M42Tickets']",
                            "Table[@Name='M42Wpm-Ticket-SLAs']",
                        "<Table Name=\"M42Wpm-Ticket-SLAs\" Type=\"Selection\" Key=\"id\"><Matrix42-DataQueryItems-Template " +
                        "EntityClassName=\"SVCServiceLevelAgreementClassBase\" EntityTypeNames=\"\" OrderBy=\"\" WhereExpression=\"\"/>" +
                        "<Table-Columns><Table-Column Name=\"id\" SourceName=\"Id\" Type=\"guid\"/>" +
                        "<Table-Column Name=\"SysObjectId\" SourceName=\"Sys-ObjectId\" Type=\"guid\"/>" +
                        "<Table-Column Name=\"SysName\" SourceName=\"Sys-Name\" Type=\"string\" Cardinal=\"50\"/>" +
                        "<Table-Column Name=\"ContractNumber\" Type=\"string\" Cardinal=\"300\"/>" +
                        "<Table-Column Name=\"Summary\" Type=\"string\" Cardinal=\"300\"/>" +
                        "<Table-Column Name=\"Responsible\" Type=\"string\" Cardinal=\"300\"/>" +
                        "<Table-Column Name=\"EffectiveDate\" Type=\"string\" Cardinal=\"300\"/>" +
                        "<Table-Column Name=\"ExpireDate\" Type=\"string\" Cardinal=\"300\"/>" +
                        "<Table-Column Name=\"State\" Type=\"string\" Cardinal=\"300\"/></Table-Columns></Table>",
                        "Table[@Name='M42Wpm-Ticket-Categories']");

                    // The WhereExpression is written with &lt;&gt;, which XML parsing turns into
                    // <> in the attribute value, and it contains a '{0}' placeholder kept as
                    // literal text in this markup.
                    bOverallRet |= DoXmlInsertElement(XmlRoot, "DataCluster[@Name='M42Tickets']",
                            "Table[@Name='M42Wpm-Ticket-CloseCase-Services']",
                        "<Table Name=\"M42Wpm-Ticket-CloseCase-Services\" Type=\"Selection\" Key=\"id\"><Matrix42-DataQueryItems-Template " +
                        "EntityClassName=\"SPSArticleClassBase\" EntityTypeNames=\"SPSArticleTypeService SPSArticleTypeGroup SVCServiceTypeBundle SVCServiceTypeConfigGroup\" " +
                        "OrderBy=\"\" WhereExpression=\"EXISTS(SUBQUERY(SVCServiceBookingClassBase AS B, B.ID, base.ID = B.Service AND B.ProvisioningStatus = 1 AND b.Uninstalled = 0 AND b.OrderType &lt;&gt; 20 AND B.Consumer.Accounts.T(SPSAccountClassAD).ADCn = '{0}'))\"/>" +
                        "<Table-Columns><Table-Column Name=\"id\" SourceName=\"Id\" Type=\"guid\"/>" +
                        "<Table-Column Name=\"SysObjectId\" SourceName=\"Sys-ObjectId\" Type=\"guid\"/>" +
                        "<Table-Column Name=\"DisplayName\" SourceName=\"Sys-DisplayName\" Type=\"string\" Cardinal=\"300\"/>" +
                        "<Table-Column Name=\"Name\" Type=\"string\" Cardinal=\"300\"/>" +
                        "<Table-Column Name=\"ServiceID\" SourceName=\"ArticleID\" Type=\"string\" Cardinal=\"300\"/>" +
                        "<Table-Column Name=\"Description\" Type=\"string\" Cardinal=\"300\"/>" +
                        "</Table-Columns></Table>",
                        "Table[@Name='M42Wpm-Ticket-SLAs']");

                    // Roles are filtered on ShowInForwardAction and an empty Queue; the table has
                    // only id, SysObjectId, Name and Description columns.
                    bOverallRet |= DoXmlInsertElement(XmlRoot, "DataCluster[@Name='M42Tickets']",
                            "Table[@Name='M42Wpm-Ticket-Roles']",
                        "<Table Name=\"M42Wpm-Ticket-Roles\" Type=\"Selection\" Key=\"id\"><Matrix42-DataQueryItems-Template " +
                        "EntityClassName=\"SPSScRoleClassBase\" EntityTypeNames=\"SPSSecurityTypeRole\" OrderBy=\"\" WhereExpression=\"T(SPSSecurityClassRole).ShowInForwardAction = 1 AND T(SPSSecurityClassRole).Queue.ID IS NULL\"/>" +
                        "<Table-Columns><Table-Column Name=\"id\" SourceName=\"Id\" Type=\"guid\"/>" +
                        "<Table-Column Name=\"SysObjectId\" SourceName=\"Sys-ObjectId\" Type=\"guid\"/>" +
                        "<Table-Column Name=\"Name\" Type=\"string\" Cardinal=\"300\"/>" +
                        "<Table-Column Name=\"Description\" Type=\"string\" Cardinal=\"300\"/>" +
                        "</Table-Columns></Table>",
                        "Table[@Name='M42Wpm-Ticket-CloseCase-Services']");

                    // The Persons WhereExpression combines a subquery on a fixed role id with
                    // ShowInForwardAction, Queue and State conditions; it is stored as one
                    // attribute value exactly as written.
                    bOverallRet |= DoXmlInsertElement(XmlRoot, "DataCluster[@Name='M42Tickets']",
                            "Table[@Name='M42Wpm-Ticket-Persons']",
                        "<Table Name=\"M42Wpm-Ticket-Persons\" Type=\"Selection\" Key=\"id\"><Matrix42-DataQueryItems-Template " +
                        "EntityClassName=\"SPSUserClassBase\" EntityTypeNames=\"\" OrderBy=\"\" WhereExpression=\"(EXISTS(SUBQUERY(SPSSecurityClassRole as Role, " +
                        "Role.ID, Role.ID='6167BCDB-9A7D-4736-B215-4218FB64360D' and Role.ShowInForwardAction = 1)) OR MemberOf.ShowInForwardAction = 1) " +
                        "AND MemberOf.Queue.ID IS NULL AND T(SPSCommonClassBase).State = 2023\"/>" +
                        "<Table-Columns><Table-Column Name=\"id\" SourceName=\"Id\" Type=\"guid\"/>" +
                        "<Table-Column Name=\"SysObjectId\" SourceName=\"Sys-ObjectId\" Type=\"guid\"/>" +
                        "<Table-Column Name=\"LastName\" Type=\"string\" Cardinal=\"300\"/>" +
                        "<Table-Column Name=\"FirstName\" Type=\"string\" Cardinal=\"300\"/>" +
                        "<Table-Column Name=\"MailAddress\" Type=\"string\" Cardinal=\"300\"/>" +
                        "<Table-Column Name=\"BusinessPhone\" Type=\"string\" Cardinal=\"300\"/>" +
                        "<Table-Column Name=\"MobilePhone\" Type=\"string\" Cardinal=\"300\"/>" +
                        "<Table-Column Name=\"CostCenter\" Type=\"string\" Cardinal=\"300\"/>" +
                        "<Table-Column Name=\"Organization\" Type=\"string\" Cardinal=\"300\"/>" +
                        "<Table-Column Name=\"Location\" Type=\"string\" Cardinal=\"300\"/>" +
                        "<Table-Column Name=\"Position\" Type=\"string\" Cardinal=\"300\"/>" +
                        "<Table-Column Name=\"Status\" Type=\"string\" Cardinal=\"300\"/>" +
                        "</Table-Columns></Table>",
                        "Table[@Name='M42Wpm-Ticket-Roles']");

                    // DataCluster M42UserInfo
                    bOverallRet |= DoXmlInsertElement(XmlRoot, "", "DataCluster[@Name='M42UserInfo']",
                        "<DataCluster Name=\"M42UserInfo\" Origin=\"M42Wpm\" InformationClass=\"User\" Description=\"User related data from Matrix42 Workplace Management\"/>", "DataCluster[@Name='M42Tickets']");
                    // Goes into the M42UserInfo cluster created by the preceding call, which
                    // passes M42Tickets as its last argument. NewTicket starts this cluster's own
                    // chain with "-first-" and is keyed by a sid-typed id.
                    bOverallRet |= DoXmlInsertElement(XmlRoot, "DataCluster[@Name='M42UserInfo']",
                            "Table[@Name='M42Wpm-User-NewTicket']",
                        "<Table Name=\"M42Wpm-User-NewTicket\" Type=\"Static\" Key=\"id\"><Table-Columns><Table-Column Name=\"id\" Type=\"sid\"/>" +
                         "<Table-Column Name=\"Link\" Type=\"string\" Cardinal =\"1024\"/><Table-Column Name=\"SubjectParameter\" Type=\"string\" Cardinal =\"128\"/>" +
                         "<Table-Column Name=\"DescriptionParameter\" Type=\"string\" Cardinal =\"128\"/></Table-Columns></Table>", "-first-");
                    // Pickup tables share one column layout: id from Value as int, name from
                    // DisplayString with Cardinal 150, hidden from Hidden and position from
                    // Position. The template element sets a PickupName and a Sorting; this one
                    // also sets FilteredGroup, and each following pickup is chained after the one
                    // before it.
                    bOverallRet |= DoXmlInsertElement(XmlRoot, "DataCluster[@Name='M42UserInfo']",
                            "Table[@Name='M42Wpm-Pickup-TicketStatus']",
                        "<Table Name=\"M42Wpm-Pickup-TicketStatus\" Type=\"Static\" Key=\"id\"><Matrix42-Pickup-Template PickupName=\"SPSCommonPickupObjectStatus\" FilteredGroup=\"7\" Sorting=\"byPosition\"/>" +
                         "<Table-Columns><Table-Column Name=\"id\" SourceName=\"Value\" Type=\"int\"/><Table-Column Name=\"name\" SourceName=\"DisplayString\" Type=\"string\" Cardinal =\"150\"/>" +
                         "<Table-Column Name=\"hidden\" SourceName =\"Hidden\" Type=\"boolean\"/><Table-Column Name=\"position\" SourceName =\"Position\" Type=\"int\"/></Table-Columns></Table>",
                         "Table[@Name='M42Wpm-User-NewTicket']");
                    // The only pickup table sorted byName; all the others use byPosition.
                    bOverallRet |= DoXmlInsertElement(XmlRoot, "DataCluster[@Name='M42UserInfo']",
                            "Table[@Name='M42Wpm-Pickup-IncidentNotificationMode']",
                        "<Table Name=\"M42Wpm-Pickup-IncidentNotificationMode\" Type=\"Static\" Key=\"id\"><Matrix42-Pickup-Template PickupName=\"SVMIncidentPickupSendNotifications\" Sorting=\"byName\"/>" +
                        "<Table-Columns><Table-Column Name=\"id\" SourceName=\"Value\" Type=\"int\"/><Table-Column Name=\"name\" SourceName=\"DisplayString\" Type=\"string\" Cardinal =\"150\"/>" +
                        "<Table-Column Name=\"hidden\" SourceName =\"Hidden\" Type=\"boolean\"/><Table-Column Name=\"position\" SourceName =\"Position\" Type=\"int\"/></Table-Columns></Table>",
                         "Table[@Name='M42Wpm-Pickup-TicketStatus']");
                    bOverallRet |= DoXmlInsertElement(XmlRoot, "DataCluster[@Name='M42UserInfo']",
                            "Table[@Name='M42Wpm-Pickup-TicketTypes']",
                        "<Table Name=\"M42Wpm-Pickup-TicketTypes\" Type=\"Static\" Key=\"id\"><Matrix42-Pickup-Template PickupName=\"SPSTicketPickupType\" Sorting=\"byPosition\"/>" +
                        "<Table-Columns><Table-Column Name=\"id\" SourceName=\"Value\" Type=\"int\"/><Table-Column Name=\"name\" SourceName=\"DisplayString\" Type=\"string\" Cardinal =\"150\"/>" +
                        "<Table-Column Name=\"hidden\" SourceName =\"Hidden\" Type=\"boolean\"/><Table-Column Name=\"position\" SourceName =\"Position\" Type=\"int\"/></Table-Columns></Table>",
                         "Table[@Name='M42Wpm-Pickup-IncidentNotificationMode']");
                    bOverallRet |= DoXmlInsertElement(XmlRoot, "DataCluster[@Name='M42UserInfo']",
                            "Table[@Name='M42Wpm-Pickup-ActivityImpact']",
                        "<Table Name=\"M42Wpm-Pickup-ActivityImpact\" Type=\"Static\" Key=\"id\"><Matrix42-Pickup-Template PickupName=\"SVMActivityPickupImpact\" Sorting=\"byPosition\"/>" +
                        "<Table-Columns><Table-Column Name=\"id\" SourceName=\"Value\" Type=\"int\"/><Table-Column Name=\"name\" SourceName=\"DisplayString\" Type=\"string\" Cardinal =\"150\"/>" +
                        "<Table-Column Name=\"hidden\" SourceName =\"Hidden\" Type=\"boolean\"/><Table-Column Name=\"position\" SourceName =\"Position\" Type=\"int\"/></Table-Columns></Table>",
                         "Table[@Name='M42Wpm-Pickup-TicketTypes']");
                    bOverallRet |= DoXmlInsertElement(XmlRoot, "DataCluster[@Name='M42UserInfo']",
                            "Table[@Name='M42Wpm-Pickup-IncidentEntry']",
                        "<Table Name=\"M42Wpm-Pickup-IncidentEntry\" Type=\"Static\" Key=\"id\"><Matrix42-Pickup-Template PickupName=\"SPSActivityIncidentPickupEntry\" Sorting=\"byPosition\"/>" +
                        "<Table-Columns><Table-Column Name=\"id\" SourceName=\"Value\" Type=\"int\"/><Table-Column Name=\"name\" SourceName=\"DisplayString\" Type=\"string\" Cardinal =\"150\"/>" +
                        "<Table-Column Name=\"hidden\" SourceName =\"Hidden\" Type=\"boolean\"/><Table-Column Name=\"position\" SourceName =\"Position\" Type=\"int\"/></Table-Columns></Table>",
                         "Table[@Name='M42Wpm-Pickup-ActivityImpact']");
                    bOverallRet |= DoXmlInsertElement(XmlRoot, "DataCluster[@Name='M42UserInfo']",
                            "Table[@Name='M42Wpm-Pickup-ActivityUrgency']",
                        "<Table Name=\"M42Wpm-Pickup-ActivityUrgency\" Type=\"Static\" Key=\"id\"><Matrix42-Pickup-Template PickupName=\"SVMActivityPickupUrgency\" Sorting=\"byPosition\"/>" +
                        "<Table-Columns><Table-Column Name=\"id\" SourceName=\"Value\" Type=\"int\"/><Table-Column Name=\"name\" SourceName=\"DisplayString\" Type=\"string\" Cardinal =\"150\"/>" +
                        "<Table-Column Name=\"hidden\" SourceName =\"Hidden\" Type=\"boolean\"/><Table-Column Name=\"position\" SourceName =\"Position\" Type=\"int\"/></Table-Columns></Table>",
                         "Table[@Name='M42Wpm-Pickup-IncidentEntry']");
                    bOverallRet |= DoXmlInsertElement(XmlRoot, "DataCluster[@Name='M42UserInfo']",
                            "Table[@Name='M42Wpm-Pickup-ActivityErrorType']",
                        "<Table Name=\"M42Wpm-Pickup-ActivityErrorType\" Type=\"Static\" Key=\"id\"><Matrix42-Pickup-Template PickupName=\"SVMActivityPickupErrorType\" Sorting=\"byPosition\"/>" +
                        "<Table-Columns><Table-Column Name=\"id\" SourceName=\"Value\" Type=\"int\"/><Table-Column Name=\"name\" SourceName=\"DisplayString\" Type=\"string\" Cardinal =\"150\"/>" +
                        "<Table-Column Name=\"hidden\" SourceName =\"Hidden\" Type=\"boolean\"/><Table-Column Name=\"position\" SourceName =\"Position\" Type=\"int\"/></Table-Columns></Table>",
                         "Table[@Name='M42Wpm-Pickup-ActivityUrgency']");
                    // Last pickup in the chain; it extends the shared layout with int state and
                    // stategroup columns read from State and StateGroup.
                    bOverallRet |= DoXmlInsertElement(XmlRoot, "DataCluster[@Name='M42UserInfo']",
                            "Table[@Name='M42Wpm-Pickup-ObjectStateReason']",
                        "<Table Name=\"M42Wpm-Pickup-ObjectStateReason\" Type=\"Static\" Key=\"id\"><Matrix42-Pickup-Template PickupName=\"SPSCommonPickupObjectStateReason\" Sorting=\"byPosition\"/>" +
                        "<Table-Columns><Table-Column Name=\"id\" SourceName=\"Value\" Type=\"int\"/><Table-Column Name=\"name\" SourceName=\"DisplayString\" Type=\"string\" Cardinal =\"150\"/>" +
                        "<Table-Column Name=\"hidden\" SourceName =\"Hidden\" Type=\"boolean\"/><Table-Column Name=\"position\" SourceName =\"Position\" Type=\"int\"/>" +
                        "<Table-Column Name=\"state\" SourceName =\"State\" Type=\"int\"/><Table-Column Name=\"stategroup\" SourceName =\"StateGroup\" Type=\"int\"/></Table-Columns></Table>",
                         "Table[@Name='M42Wpm-Pickup-ActivityErrorType']");
                }

                // These run outside the withM42Config block, on every call. Each inserts one
                // ticket column and passes the column before it as the last argument:
                // AffectedUser, then Urgency, UrgencyId, Impact and ImpactId, the same order as in
                // the full ticket table markup.
                bOverallRet |= DoXmlInsertTableRow(XmlRoot, "M42Tickets", "M42Wpm-Tickets", "<Table-Column Name=\"Urgency\" Type=\"string\" Cardinal=\"64\"/>", "AffectedUser");
                bOverallRet |= DoXmlInsertTableRow(XmlRoot, "M42Tickets", "M42Wpm-Tickets", "<Table-Column Name=\"UrgencyId\" Type=\"int\"/>", "Urgency");
                bOverallRet |= DoXmlInsertTableRow(XmlRoot, "M42Tickets", "M42Wpm-Tickets", "<Table-Column Name=\"Impact\" Type=\"string\" Cardinal=\"64\"/>", "UrgencyId");
                bOverallRet |= DoXmlInsertTableRow(XmlRoot, "M42Tickets", "M42Wpm-Tickets", "<Table-Column Name=\"ImpactId\" Type=\"int\"/>", "Impact");

                // Correct the parametres for the quick calls from M42...
                bOverallRet |= DoXmlInsertTableRow(XmlRoot, "M42Tickets", "M42Wpm-Ticket-QuickCalls",
                        "<Table-Column Name=\"Category\" SourceName=\"Category_Value\" Type=\"guid\" />", "ResponsibleRole");
                // Re-reads the Category column after the insert so its attributes can be enforced
                // even when a column of that name already existed with other values. The path is
                // relative to XmlRoot, and the as-cast yields null for a missing or non-element
                // node, which skips the block.
                var ColCategory = XmlRoot.SelectSingleNode("DataCluster[@Name='M42Tickets']/Table[@Name='M42Wpm-Ticket-QuickCalls']/Table-Columns/Table-Column[@Name='Category']") as XmlElement;
                if (ColCategory != null)
                {
                    // The comparison ignores case, so "category_value" is left unchanged; only a
                    // different value triggers the rewrite and sets the change flag.
                    if (!string.Equals(ColCategory.GetAttribute("SourceName"), "Category_Value", StringComparison.OrdinalIgnoreCase))
                    {
                        ColCategory.SetAttribute("SourceName", "Category_Value");
                        // Set only when a value actually changed, so running the method again on a
                        // tree that already matches does not turn the result true through this
                        // step.
                        bOverallRet = true;
                    }
                    // Same rule for Type: "GUID" is accepted as it is, while "string" is rewritten
                    // to "guid".
                    if (!string.Equals(ColCategory.GetAttribute("Type"), "guid", StringComparison.OrdinalIgnoreCase))
                    {
                        ColCategory.SetAttribute("Type", "guid");
                        bOverallRet = true;
                    }
                }
                // The QuickCalls query template must carry the fixed DataQueryName; any other
                // value, or a missing attribute (GetAttribute then returns an empty string), is
                // replaced.
                var TMQuickCalls = XmlRoot.SelectSingleNode("DataCluster[@Name='M42Tickets']/Table[@Name='M42Wpm-Ticket-QuickCalls']/Matrix42-DataQueryItems-Template") as XmlElement;
                if (TMQuickCalls != null)
                {
                    if (!string.Equals(TMQuickCalls.GetAttribute("DataQueryName"), "LORDALIX - F4SD - Quick Calls", StringComparison.OrdinalIgnoreCase))
                    {
                        TMQuickCalls.SetAttribute("DataQueryName", "LORDALIX - F4SD - Quick Calls");
                        bOverallRet = true;
                    }
                }

                // The two category column inserts and their attribute checks run only when the
                // Categories table already has a Table-Columns element; without it nothing in this
                // block is touched.
                var TCColumns = XmlRoot.SelectSingleNode("DataCluster[@Name='M42Tickets']/Table[@Name='M42Wpm-Ticket-Categories']/Table-Columns") as XmlElement;
                if (TCColumns != null)
                {
                    // parentValue is passed with Name as its last argument and parent with
                    // parentValue, matching the column order in the full Categories markup.
                    bOverallRet |= DoXmlInsertTableRow(XmlRoot, "M42Tickets", "M42Wpm-Ticket-Categories",
                        "<Table-Column Name=\"parentValue\" SourceName=\"Parent_Value\" Type=\"guid\" />", "Name");
                    bOverallRet |= DoXmlInsertTableRow(XmlRoot, "M42Tickets", "M42Wpm-Ticket-Categories",
                        "<Table-Column Name=\"parent\" SourceName=\"Parent\" Type=\"string\" Cardinal=\"300\" />", "parentValue");
                    // Looked up relative to TCColumns after the inserts above. Each attribute is
                    // compared case-insensitively and written only on a mismatch.
                    var TCParentValue = TCColumns.SelectSingleNode("Table-Column[@Name='parentValue']") as XmlElement;
                    if (TCParentValue != null)
                    {
                        if (!string.Equals(TCParentValue.GetAttribute("SourceName"), "Parent_Value", StringComparison.OrdinalIgnoreCase))
                        {
                            TCParentValue.SetAttribute("SourceName", "Parent_Value");
                            bOverallRet = true;
                        }
                        if (!string.Equals(TCParentValue.GetAttribute("Type"), "guid", StringComparison.OrdinalIgnoreCase))
                        {
                            TCParentValue.SetAttribute("Type", "guid");
                            bOverallRet = true;
                        }
                    }
                    // Checks SourceName, Type and Cardinal. Cardinal is compared as a string, so a
                    // value of "0300" is rewritten to "300" even though it is numerically equal.
                    var TCParent = TCColumns.SelectSingleNode("Table-Column[@Name='parent']") as XmlElement;
                    if (TCParent != null)
                    {
                        if (!string.Equals(TCParent.GetAttribute("SourceName"), "Parent", StringComparison.OrdinalIgnoreCase))
                        {
                            TCParent.SetAttribute("SourceName", "Parent");
                            bOverallRet = true;
                        }
                        if (!string.Equals(TCParent.GetAttribute("Type"), "string", StringComparison.OrdinalIgnoreCase))
                        {
                            TCParent.SetAttribute("Type", "string");
                            bOverallRet = true;
                        }
                        if (!string.Equals(TCParent.GetAttribute("Cardinal"), "300", StringComparison.OrdinalIgnoreCase))
                        {
                            TCParent.SetAttribute("Cardinal", "300");
                            bOverallRet = true;
                        }
                    }
                }
                var TMCategories = XmlRoot.SelectSingleNode("DataCluster[@Name='M42Tickets']/Table[@Name='M42Wpm-Ticket-Categories']/Matrix42-DataQueryItems-Template") as XmlElement;
                if (TMCategories != null)
                {
                    // GetAttribute returns an empty string for a missing attribute, so a missing
                    // WhereExpression counts as empty.
                    var WhereClause = TMCategories.GetAttribute("WhereExpression");
                    // All whitespace is removed before comparing: "Hidden  =  FALSE" becomes
                    // "Hidden=FALSE", which matches "Hidden=false" case-insensitively and is
                    // rewritten.
                    var CompactWhere = Regex.Replace(WhereClause ?? string.Empty, @"\s+", string.Empty);
                    // An empty or whitespace-only clause is also rewritten; any other clause, such
                    // as "Hidden = 1", is kept as it is.
                    if (string.IsNullOrWhiteSpace(WhereClause) || string.Equals(CompactWhere, "Hidden=false", StringComparison.OrdinalIgnoreCase))
                    {
                        // The new value keeps spaces around the equals sign, the same form used in
                        // the full Categories markup.
                        TMCategories.SetAttribute("WhereExpression", "Hidden = 0");
                        bOverallRet = true;
                    }
                }

                // In XPath 1.0 a != comparison against a missing attribute is false, so a history
                // table without any Type attribute is not selected; only one with a Type other
                // than HistoryEvents, such as "Events", is rewritten.
                var TicketHistory = XmlRoot.SelectSingleNode("DataCluster[@Name='M42Tickets']/Table[@Name='M42Wpm-Ticket-History' and @Type!='HistoryEvents']") as XmlElement;
                if (TicketHistory != null)
                {
                    // Only the Type attribute changes; the columns and other attributes of the
                    // history table stay as they are.
                    TicketHistory.SetAttribute("Type", "HistoryEvents");
                    bOverallRet = true;
                }
            }
            catch (Exception ex)
            {
                // Logged and not rethrown: the steps after the failing one are skipped, and
                // bOverallRet still reports the changes made before it.
                cLogManager.LogException(ex);
            }
            finally
            {
                // Writes the debug method-end log on every exit, including after a caught
                // exception.
                if (MB != null) cLogManager.LogMethodEnd(MB);
            }

            // True means at least one step returned true or changed an attribute during this call.
            return bOverallRet;
        }

        /// <summary>
        /// Resulting aggregation data type when aggregation operator is "at" applied to a data of type "vt"
        /// </summary>
        /// <param name="vt"></param>
        /// <param name="at"></param>
        /// <returns></returns>
        public static enumFasdValueType ResultingAggregationType(enumFasdValueType vt, eDataHistoryAggregationType at)
        {
            // The count-type operators give an integer and latestTime gives a date, whatever vt
            // is; every other operator keeps vt, except sum over VERSION. Examples: sum over FLOAT
            // returns FLOAT, count over DATETIME returns INT, sum over VERSION returns STRING.
            switch (at)
            {
                case eDataHistoryAggregationType.count:
                case eDataHistoryAggregationType.valuecount:
                    return enumFasdValueType.INT;
                case eDataHistoryAggregationType.latestTime:
                    return enumFasdValueType.DATETIME;
                case eDataHistoryAggregationType.sum:
                    if (vt == enumFasdValueType.VERSION) // If we sum versions, we will get strings
                        return enumFasdValueType.STRING;
                    return vt;
                default:
                    return vt;
            }
        }
        /// <summary>
        /// Get the SQL data type definition off a F4SD data type. E.g. "nvarchar(250)" for cFasdValueString with a Cardinal of 250
        /// </summary>
        /// <param name="type">F4SD type to convert</param>
        /// <param name="Cardinal">Maximum number of hars (if string data)</param>
        /// <param name="isBinaryType">Is column used as primary key, type must be transposed to binary equivalent</param>
        /// <returns>String representation of the sql data type</returns>
        public static string GetSqlDataTypeFromHistoryType(enumFasdValueType type, int Cardinal, bool isBinaryType = false)
        {
            try
            {
                // Binary mode handles only VERSION, MD5, SID, IPV4 and IPV6: VERSION gives
                // varbinary(10), SID varbinary(68), MD5 and IPV6 binary(16), IPV4 binary(4). Any
                // other type, including STRING and GUID, returns null, so a null result means the
                // type has no binary form here.
                if (isBinaryType)
                {
                    switch (type)
                    {
                        default:
                            break;
                        case enumFasdValueType.VERSION:
                            return "[varbinary](10)";
                        case enumFasdValueType.MD5:
                            return "[binary](16)";
                        case enumFasdValueType.SID:
                            return "[varbinary](68)";
                        case enumFasdValueType.IPV4:
                            return "[binary](4)";
                        case enumFasdValueType.IPV6:
                            return "[binary](16)";
                    }
                    return null;
                }

                switch (type)
                {
                    default:
                        break;
                    case enumFasdValueType.STRING:
                        // A Cardinal from 1 to 3999 gives a sized column, so 250 gives
                        // "[nvarchar](250)"; 0, negative values and 4000 or more all give
                        // "[nvarchar](max)".
                        return (Cardinal > 0 && Cardinal < 4000) ? string.Format("[nvarchar]({0})", Cardinal) : string.Format("[nvarchar](max)", Cardinal);
                    case enumFasdValueType.GUID:
                        return "[uniqueidentifier]";
                    case enumFasdValueType.INT:
                        return "[int]";
                    case enumFasdValueType.BIGINT:
                        return "[bigint]";
                    case enumFasdValueType.FLOAT:
                        return "[float]";
                    case enumFasdValueType.DATETIME:
                        return "[datetime]";
                    case enumFasdValueType.VERSION:
                        // In text mode VERSION, MD5, IPV4 and IPV6 are stored as nvarchar(50) and
                        // SID as nvarchar(200), the text forms of the types that binary mode maps
                        // to binary columns.
                        return "[nvarchar](50)";
                    case enumFasdValueType.MD5:
                        return "[nvarchar](50)";
                    case enumFasdValueType.SID:
                        return "[nvarchar](200)";
                    case enumFasdValueType.IPV4:
                        return "[nvarchar](50)";
                    case enumFasdValueType.IPV6:
                        return "[nvarchar](50)";
                    case enumFasdValueType.TEXT:
                        return "[ntext]";
                    case enumFasdValueType.BOOLEAN:
                        // Booleans map to tinyint, not to bit.
                        return "[tinyint]";
                }
            }
            catch (Exception e)
            {
                cLogManager.LogException(e);
            }
            // Reached for any type without a case, because default only breaks out of the switch,
            // and after a logged exception; null therefore means no SQL type was found.
            return null;
        }

        /// <summary>
        /// Check if two columns are compatible
        /// </summary>
        /// <param name="C1"></param>
        /// <param name="C2"></param>
        /// <returns></returns>
        public static bool CheckColumnCompatibility(cDataHistoryConfigColumnBase C1, cDataHistoryConfigColumnBase C2)
        {
            try
            {
                // The ordinary SqlType values are compared by default; the binary types replace
                // them only when the static setting is on and both columns have one. Example: two
                // columns with SqlType "[nvarchar](200)" and SqlTypeBin "[varbinary](68)" are
                // compared by "[varbinary](68)" when the setting is true; if only one column has a
                // binary type, the ordinary types are compared instead.
                var A = C1.SqlType; var B = C2.SqlType;
                if (confUseBinValuesAsPrimaryKey && (C1.SqlTypeBin != null) && (C2.SqlTypeBin != null))
                {
                    A = C1.SqlTypeBin; B = C2.SqlTypeBin;
                }
                // String == compares ordinally and case-sensitively, so "[int]" and "[INT]"
                // differ, and two null types count as equal.
                return (A == B);
            }
            catch (Exception e)
            {
                // A null column throws on the property access; the exception is logged and the
                // columns are reported as incompatible.
                cLogManager.LogException(e);
            }
            return false;
        }
    }
}
