/*
 * Loads the quick-action configuration and updates older copies of its XML in place.
 * InstantiateProperties reads translations, quick actions and quick tips from the root element,
 * and rejects the document only when the actions are invalid. DoXmlUpdates rewrites an already
 * loaded document in a fixed order. It removes the ticket web-request entries, inserts standard
 * entries for each enabled flag, and stamps known actions with fixed Ids and types. It then
 * renames older attribute spellings and gives any remaining quick action a generated Id. Every
 * update step reports through a boolean whether it changed the document, and the results are
 * OR-combined into one return value.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using LORDALIX.Logging;
using LORDALIX.XML;
using System.Reflection;

namespace LORDALIX.FASD.Base
{
    /// <summary>
    /// Configuration node for the quick-action file. The base class receives the file, schema and
    /// root-element names; Translations and ParentNode are the members that the two implemented
    /// interfaces expose.
    /// </summary>
    public class cFasdQuickActionConfig : cFasdBaseConfig, ITranslationConfigNode, IXmlConfigNode
    {
        /// <summary>
        /// Passed to the base constructor together with the schema name and root element name
        /// below; the three values describe one document.
        /// </summary>
        private const string constFileNameFasdConfig = "F4SD-QuickAction-Configuration.xml";
        private const string constFileNameFasdSchema = "F4SD-QuickAction-Configuration.xsd";
        private const string constConfigRootElement = "F4SD-QuickAction-Configuration";

        /// <summary>
        /// Assigned only after a successful validity check in InstantiateProperties, so it never
        /// receives an invalid collection; it stays null until the first successful load.
        /// </summary>
        public cFasdQuickActions F4SDQuickActions { get; set; }
        /// <summary>
        /// Quick tips are optional: this stays null, or keeps its earlier value, whenever the
        /// parsed tips are not valid.
        /// </summary>
        public cFasdQuickTips F4SDQuickTips { get; set; }
        /// <summary>
        /// Filled from the root element's "Translations" child on every InstantiateProperties call,
        /// even when that call later fails.
        /// </summary>
        public Dictionary<string, ITranslatorObject> Translations { get; set; }
        /// <summary>
        /// Not assigned anywhere in this class.
        /// </summary>
        public IXmlConfigNode ParentNode { get; set; }

        /// <summary>
        /// The fourth base argument is passed as false; its meaning is defined by cFasdBaseConfig.
        /// </summary>
        public cFasdQuickActionConfig() : base(constFileNameFasdConfig, constFileNameFasdSchema, constConfigRootElement, false)
        {}

        /// <summary>
        /// Builds the typed configuration from a parsed root element. It returns false only when
        /// the quick actions are invalid; invalid tips are tolerated and leave F4SDQuickTips
        /// untouched.
        /// </summary>
        public override bool InstantiateProperties(XmlElement RootElement, cXmlParser Parser)
        {
            // Translations are read with the shared helper of cF4SDHealthCardConfig and stored
            // before the action check, so a failing load still replaces the previous translations.
            Dictionary<string, ITranslatorObject> tmpTranslation = cF4SDHealthCardConfig.GetTranslationsOfNode(RootElement, Parser, "Translations");
            this.Translations = tmpTranslation;

            var tmpActions = new cFasdQuickActions(RootElement, Parser);
            // Returning here leaves F4SDQuickActions and F4SDQuickTips at their previous values,
            // so a failed reload does not clear an earlier good configuration.
            if (!tmpActions.IsValid)
                return false;
            F4SDQuickActions = tmpActions;

            var tmpTips = new cFasdQuickTips(RootElement, Parser);
            // Tips are parsed from the same root element, but their result never affects the
            // return value.
            if (tmpTips.IsValid)
                F4SDQuickTips = tmpTips;

            return true;
        }

        /// <summary>
        /// Fills in the Id, ExecutionType and ResultType attributes of one known quick action, but
        /// only where the attribute is missing or empty; values already present are never
        /// overwritten. It returns true when at least one attribute was written.
        /// </summary>
        private bool UpdateDeliveryStateQuickAction(XmlElement RootElement, string Name, Guid Id, enumQuickActionExecutionType ExecutionType, enumQuickActionResultType ResultType)
        {
            bool retVal = false;

            try
            {
                var tmpQuickAction = RootElement.SelectSingleNode(string.Format("QuickActions/*[@Id='{0}']", Id)) ??
                    RootElement.SelectSingleNode("QuickActions/*[@Name='" + Name + "']");

                // No match, or a non-element match, means nothing to update, and the method
                // returns false.
                if (!(tmpQuickAction is XmlElement tmpQuickActionElement))
                    return retVal;

                // If the element was found by Name and already has a different Id, that Id is
                // kept, because only empty values are replaced.
                if (string.IsNullOrEmpty(tmpQuickActionElement.GetAttribute("Id")))
                {
                    tmpQuickActionElement.SetAttribute("Id", Id.ToString());
                    retVal = true;
                }

                // The enum member name, for example "RemoteScript", becomes the attribute text.
                if (string.IsNullOrEmpty(tmpQuickActionElement.GetAttribute("ExecutionType")))
                {
                    tmpQuickActionElement.SetAttribute("ExecutionType", ExecutionType.ToString());
                    retVal = true;
                }

                if (string.IsNullOrEmpty(tmpQuickActionElement.GetAttribute("ResultType")))
                {
                    tmpQuickActionElement.SetAttribute("ResultType", ResultType.ToString());
                    retVal = true;
                }
            }
            catch (Exception e)
            {
                // An exception is logged rather than thrown. Attributes written before the failure
                // remain in the document and are still reflected in retVal.
                cLogManager.LogException(e, LogLevels.Error);
            }

            return retVal;
        }

        /// <summary>
        /// Applies UpdateDeliveryStateQuickAction to a fixed list of known quick actions, each with
        /// its name, fixed Id and default execution and result types. The result is true if any of
        /// them changed.
        /// </summary>
        private bool UpdateDeliveryStateQuickActions(XmlElement RootElement)
        {
            bool retVal = false;

            try
            {
                // The non-short-circuit |= runs every call even after one returns true. For
                // example, false | true | false gives true, and all three elements are still
                // processed.
                retVal |= UpdateDeliveryStateQuickAction(RootElement, "Edit AD computer object",    Guid.Parse("62734411-7cf9-4de2-b467-929858b0f993"), enumQuickActionExecutionType.ExternalApplication, enumQuickActionResultType.ExternalApplication);
                retVal |= UpdateDeliveryStateQuickAction(RootElement, "Edit AD user object",        Guid.Parse("6ed3e4b6-49ff-4dbd-bbb4-68537972a901"), enumQuickActionExecutionType.ExternalApplication, enumQuickActionResultType.ExternalApplication);
                retVal |= UpdateDeliveryStateQuickAction(RootElement, "Open MS Teams chat (web)",   Guid.Parse("8e8a5fc3-bbb0-4f8d-a31b-2b0c20148242"), enumQuickActionExecutionType.ExternalApplication, enumQuickActionResultType.ExternalApplication);
                retVal |= UpdateDeliveryStateQuickAction(RootElement, "Open MS Teams chat",         Guid.Parse("2be9bdef-8034-453e-848a-8da6d4377282"), enumQuickActionExecutionType.ExternalApplication, enumQuickActionResultType.ExternalApplication);
                retVal |= UpdateDeliveryStateQuickAction(RootElement, "Get User AD Groups",         Guid.Parse("7e0909e7-7e5d-4cc8-911f-a036724a51c2"), enumQuickActionExecutionType.LocalScript          , enumQuickActionResultType.Information);
                retVal |= UpdateDeliveryStateQuickAction(RootElement, "Open Support Website",       Guid.Parse("98efa040-4a91-46dc-9cc3-a9f063fd789a"), enumQuickActionExecutionType.ExternalApplication,  enumQuickActionResultType.ExternalApplication);
                retVal |= UpdateDeliveryStateQuickAction(RootElement, "Start TeamViewer session",   Guid.Parse("0624072b-ca07-43d4-92b7-7de197fd5858"), enumQuickActionExecutionType.ExternalApplication,  enumQuickActionResultType.ExternalApplication);
                retVal |= UpdateDeliveryStateQuickAction(RootElement, "Start remote control",       Guid.Parse("2a50e033-062f-4ccb-87cf-5dce27102265"), enumQuickActionExecutionType.ExternalApplication,  enumQuickActionResultType.ExternalApplication);
                retVal |= UpdateDeliveryStateQuickAction(RootElement, "Clear recycle bin",          Guid.Parse("e548d125-9d4a-451c-89e7-5503ed143c67"), enumQuickActionExecutionType.RemoteScript,  enumQuickActionResultType.Repair);
                retVal |= UpdateDeliveryStateQuickAction(RootElement, "Show connected printers",    Guid.Parse("f7009cfc-d9eb-4c73-a35c-02a6a1ad5d18"), enumQuickActionExecutionType.RemoteScript,  enumQuickActionResultType.Information);
                retVal |= UpdateDeliveryStateQuickAction(RootElement, "Disk cleanup",               Guid.Parse("f26e1172-410d-4c8f-a970-7aafbb42a06d"), enumQuickActionExecutionType.RemoteScript,  enumQuickActionResultType.Repair);
                retVal |= UpdateDeliveryStateQuickAction(RootElement, "Start Empirum polling",      Guid.Parse("c259747c-3307-4400-85dd-ecb6ea0e46c7"), enumQuickActionExecutionType.RemoteScript,  enumQuickActionResultType.ExternalApplication);
                retVal |= UpdateDeliveryStateQuickAction(RootElement, "Update group policy",        Guid.Parse("29bf4f83-16b5-42a1-b933-18ba8ff246a4"), enumQuickActionExecutionType.RemoteScript,  enumQuickActionResultType.Repair);
                retVal |= UpdateDeliveryStateQuickAction(RootElement, "Return PowerSchemes",        Guid.Parse("9bf38517-1e8e-4eeb-bde1-7803577de260"), enumQuickActionExecutionType.RemoteScript,  enumQuickActionResultType.Information);
                retVal |= UpdateDeliveryStateQuickAction(RootElement, "Clear DNS Cache",            Guid.Parse("8f21d849-3395-43e7-b937-f8b57c764ec5"), enumQuickActionExecutionType.RemoteScript,  enumQuickActionResultType.Repair);
                retVal |= UpdateDeliveryStateQuickAction(RootElement, "Clear Teams Cache",          Guid.Parse("0f795cd5-e61a-4c5a-b13a-a7e1ba04fbaa"), enumQuickActionExecutionType.RemoteScript,  enumQuickActionResultType.Repair);
                retVal |= UpdateDeliveryStateQuickAction(RootElement, "Clear Browser Cache",        Guid.Parse("c9c524df-5504-41eb-9b72-b9f202a842e0"), enumQuickActionExecutionType.RemoteScript,  enumQuickActionResultType.Repair);
                retVal |= UpdateDeliveryStateQuickAction(RootElement, "Repair MS Teams",            Guid.Parse("70585f80-e5b3-43d2-acd9-64b4567c41de"), enumQuickActionExecutionType.RemoteScript,  enumQuickActionResultType.Repair);
                retVal |= UpdateDeliveryStateQuickAction(RootElement, "Repair Outlook OST",         Guid.Parse("70585f80-e5b3-43c2-acd9-64b4567b41de"), enumQuickActionExecutionType.RemoteScript,  enumQuickActionResultType.Repair);
                retVal |= UpdateDeliveryStateQuickAction(RootElement, "Reboot device",              Guid.Parse("711a5e97-78b5-47da-990f-7eb06303c3f9"), enumQuickActionExecutionType.RemoteScript,  enumQuickActionResultType.Undefined);
                retVal |= UpdateDeliveryStateQuickAction(RootElement, "Get Status of fast boot",    Guid.Parse("b2fefb92-f41f-4286-8e38-8c13172fa891"), enumQuickActionExecutionType.RemoteScript,  enumQuickActionResultType.Information);
                retVal |= UpdateDeliveryStateQuickAction(RootElement, "Activate fast boot",         Guid.Parse("79e6d65e-b50e-4cb1-b114-46438bed27de"), enumQuickActionExecutionType.RemoteScript,  enumQuickActionResultType.Repair);
                retVal |= UpdateDeliveryStateQuickAction(RootElement, "Deactivate fast boot",       Guid.Parse("71c76581-5d9a-4a37-9388-1680aa8f0da5"), enumQuickActionExecutionType.RemoteScript,  enumQuickActionResultType.Repair);
                retVal |= UpdateDeliveryStateQuickAction(RootElement, "Get Reboot Pending Info",    Guid.Parse("24d0b12f-e9ea-401b-8f1b-ced313355e81"), enumQuickActionExecutionType.RemoteScript,  enumQuickActionResultType.Information);
                retVal |= UpdateDeliveryStateQuickAction(RootElement, "Calculate Performance Index", Guid.Parse("ca9d6363-fa6d-443b-8ea7-a48097cdc2fa"), enumQuickActionExecutionType.RemoteScript,  enumQuickActionResultType.Information);
                retVal |= UpdateDeliveryStateQuickAction(RootElement, "Read out Performance Index", Guid.Parse("87166846-1955-4a4e-a1a5-212a752a36a6"), enumQuickActionExecutionType.RemoteScript,  enumQuickActionResultType.Information);

                // The four ticket entries are stamped like the rest. DoXmlUpdates first deletes
                // the QuickAction-Local-WebRequest entries with these names and Ids, so only
                // elements of other types receive these defaults.
                retVal |= UpdateDeliveryStateQuickAction(RootElement, "Create ticket",   Guid.Parse("5f12bd1f-23b0-4d6a-a145-a6b828f3e06f"), enumQuickActionExecutionType.ExternalApplication, enumQuickActionResultType.ExternalApplication);
                retVal |= UpdateDeliveryStateQuickAction(RootElement, "Ticket preview",  Guid.Parse("bd820174-ccbb-4353-9daf-3445101eed3b"), enumQuickActionExecutionType.ExternalApplication, enumQuickActionResultType.ExternalApplication);
                retVal |= UpdateDeliveryStateQuickAction(RootElement, "Edit ticket",     Guid.Parse("3b4b53ca-1955-443e-b1c1-370cd41af10f"), enumQuickActionExecutionType.ExternalApplication, enumQuickActionResultType.ExternalApplication);
                retVal |= UpdateDeliveryStateQuickAction(RootElement, "Close ticket",    Guid.Parse("f5d40a0f-95cf-4054-b781-61a9a21b1e58"), enumQuickActionExecutionType.ExternalApplication, enumQuickActionResultType.ExternalApplication);
            }
            catch (Exception e)
            {
                // Guid.Parse throws on a malformed literal. That would end the list at that point:
                // later actions stay unstamped, while earlier changes keep retVal true.
                cLogManager.LogException(e, LogLevels.Error);
            }

            return retVal;
        }

        /// <summary>
        /// Migrates a loaded quick-action document in place and returns true if any step changed
        /// it. The flags choose which standard entry groups are inserted; with all flags false,
        /// only the removals, stamping, renames and Id generation run.
        /// </summary>
        public override bool DoXmlUpdates(XmlElement XmlRoot, bool withM42Config = false, bool withIntuneConfig = false, bool withMobileDeviceConfig = false, bool withCitrixConfig = false)
        {
            MethodBase method = null;
            // The reflection lookup and begin/end logging happen only at debug level; otherwise
            // method stays null and the finally block skips LogMethodEnd.
            if (cLogManager.DefaultLogger.IsDebug)
            {
                method = System.Reflection.MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(method);
            }

            // Every step below OR-combines into this flag, so one change anywhere is enough to
            // return true.
            bool retVal = false;

            try
            {
                /// Remove old QuickActions to (re-)add in new format
                retVal |= DoXmlRemoveElement(XmlRoot, @"QuickActions", @"QuickAction-Local-WebRequest[@Name='Create ticket']");
                // Each old entry is removed both by Name and by Id, so it is caught whether it was
                // renamed or its Id differs. These removals must run before
                // UpdateDeliveryStateQuickActions, or the stamping step would write defaults onto
                // the web-request elements that are about to be deleted.
                retVal |= DoXmlRemoveElement(XmlRoot, @"QuickActions", @"QuickAction-Local-WebRequest[@Id='5f12bd1f-23b0-4d6a-a145-a6b828f3e06f']");
                retVal |= DoXmlRemoveElement(XmlRoot, @"QuickActions", @"QuickAction-Local-WebRequest[@Name='Ticket preview']");
                retVal |= DoXmlRemoveElement(XmlRoot, @"QuickActions", @"QuickAction-Local-WebRequest[@Id='bd820174-ccbb-4353-9daf-3445101eed3b']");
                retVal |= DoXmlRemoveElement(XmlRoot, @"QuickActions", @"QuickAction-Local-WebRequest[@Name='Edit ticket']");
                retVal |= DoXmlRemoveElement(XmlRoot, @"QuickActions", @"QuickAction-Local-WebRequest[@Id='3b4b53ca-1955-443e-b1c1-370cd41af10f']");
                retVal |= DoXmlRemoveElement(XmlRoot, @"QuickActions", @"QuickAction-Local-WebRequest[@Name='Close ticket']");
                retVal |= DoXmlRemoveElement(XmlRoot, @"QuickActions", @"QuickAction-Local-WebRequest[@Id='f5d40a0f-95cf-4054-b781-61a9a21b1e58']");

                /// Restore standard elements
                if (withM42Config)
                {
                    // Each insert call passes the parent path, an XPath selecting the entry by
                    // type and Name, and the XML fragment for that entry with its fixed Id.
                    retVal |= DoXmlInsertElement(XmlRoot, @"QuickActions", @"QuickAction-Local-WebRequest[@Name='Open Ticket preview in Matrix42 ESM']",
                        @"<QuickAction-Local-WebRequest InformationClass=""Ticket"" Name=""Open Ticket preview in Matrix42 ESM"" Section=""Ticket"" RunImmediate=""true"" Id=""60119e5f-e940-4ba0-99a9-209229eaeb09""><Name Lang=""DE"">Ticket Vorschau in Matrix42 ESM öffnen</Name><AlternativeDescription Lang=""EN"">This Quick Action requires a selected ticket.</AlternativeDescription><AlternativeDescription Lang=""DE"">Diese Quick Action benötigt ein ausgewähltes Ticket.</AlternativeDescription><Icon IconType=""intern"" Name=""status_info""/><QueryString ParameterName=""DirectLinkPreview""/></QuickAction-Local-WebRequest>");
                    retVal |= DoXmlInsertElement(XmlRoot, @"QuickActions", @"QuickAction-Local-WebRequest[@Name='Edit ticket in Matrix42 ESM']",
                        @"<QuickAction-Local-WebRequest InformationClass=""Ticket"" Name=""Edit ticket in Matrix42 ESM"" Section=""Ticket"" RunImmediate=""true"" Id=""48168e1a-6389-4c08-bf25-722c10ad74da""><Name Lang=""DE"">Ticket in Matrix42 ESM bearbeiten</Name><AlternativeDescription Lang=""EN"">This Quick Action requires a selected ticket, which is not closed.</AlternativeDescription><AlternativeDescription Lang=""DE"">Diese Quick Action benötigt ein ausgewähltes Ticket, welches nicht geschlossen ist.</AlternativeDescription><Icon IconType=""material"" Name=""ic_edit""/><QueryString ParameterName=""DirectLinkEdit""/></QuickAction-Local-WebRequest>");
                }
                /// Restore standard elements for Intune
                if (withIntuneConfig)
                {
                    // Four entries enabled by withIntuneConfig, all tied to the Computer
                    // information class and its section.
                    retVal |= DoXmlInsertElement(XmlRoot, @"QuickActions", "QuickAction-Server[@Name='Update ComplianceState']",
                        @"<QuickAction-Server Category=""Intune"" Action=""UpdateComplianceState"" Name=""Update ComplianceState"" ParameterType=""deviceId"" InformationClass=""Computer"" Section=""Intune"" Id=""bc98eabc-353f-4866-bab0-681aafe48d7b""><Name Lang=""DE"">Intune Komformitätsstatus erzwingen</Name><Name Lang=""EN"">Enforce Intune compliance state</Name><Description Lang=""DE"">Komformitätsstatus aktualisieren</Description><Description Lang=""EN"">Update compliance state</Description><Icon IconType=""material"" Name=""ic_verified_user"" /></QuickAction-Server>");
                    retVal |= DoXmlInsertElement(XmlRoot, @"QuickActions", "QuickAction-Server[@Name='Get BitlockerKey']",
                        @"<QuickAction-Server Category=""Intune"" Action=""GetBitlockerKey"" Name=""Get BitlockerKey"" ParameterType=""deviceId""  InformationClass=""Computer"" Section=""Intune"" Id=""5123e4f8-e183-428f-bff1-b3e2afdfc745""><Name Lang=""DE"">Bitlocker Wiederherstellungsschlüssel anzeigen</Name><Name Lang=""EN"">Show Bitlocker recoverykey</Name><Description Lang=""DE"">BitLocker-Schlüssel</Description><Description Lang=""EN"">Bitlocker recoverykey</Description><Icon IconType=""material"" Name=""ic_vpn_key"" /><ColumnOutputFormattings><ColumnOutputFormatting ValueName=""key"" Name=""BitlockerKey"" Display=""STRING"" IsSecret=""true""><Name Lang=""DE"">BitLocker-Schlüssel</Name></ColumnOutputFormatting><ColumnOutputFormatting ValueName=""volumeType"" Name=""Volume Type"" Translation=""bitlocker_volume"" Display=""STRING""><Name Lang=""DE"">Laufwerkstyp</Name></ColumnOutputFormatting><ColumnOutputFormatting ValueName=""createdDateTime"" Name=""Created date"" Display=""STRING""><Name Lang=""DE"">Erstellungsdatum </Name></ColumnOutputFormatting></ColumnOutputFormattings></QuickAction-Server>");
                    retVal |= DoXmlInsertElement(XmlRoot, @"QuickActions", "QuickAction-Server[@Name='Get Managed Apps']",
                        @"<QuickAction-Server Category=""Intune"" Action=""GetManagedApps""  Name=""Get Managed Apps"" ParameterType =""deviceId"" InformationClass=""Computer"" Section =""Intune"" Id=""e798637e-a315-4d88-aec8-e6f22f9f70c7"" ><Name Lang=""DE"">Verwaltete Anwendungen anzeigen</Name><Name Lang=""EN"">Show managed applications</Name><Description Lang=""DE"">Verwaltete Anwendungen anzeigen</Description><Description Lang=""EN"">Show managed apps</Description><Icon IconType=""material"" Name=""ic_widgets""/><ColumnOutputFormattings><ColumnOutputFormatting ValueName=""displayName"" Name=""AppName"" Display=""STRING""><Name Lang=""DE"">App Name</Name></ColumnOutputFormatting><ColumnOutputFormatting ValueName=""platform"" Name=""Platform"" Display=""STRING""><Name Lang=""DE"">Platform</Name></ColumnOutputFormatting><ColumnOutputFormatting ValueName=""version"" Name=""Version"" Display=""STRING""><Name Lang=""DE"">Version</Name></ColumnOutputFormatting></ColumnOutputFormattings></QuickAction-Server>");
                    retVal |= DoXmlInsertElement(XmlRoot, @"QuickActions", "QuickAction-Local-WebRequest[@Name='Open Intune (web)']",
                        @"<QuickAction-Local-WebRequest InformationClass=""Computer"" Name=""Open Intune (web)"" RunImmediate=""true"" CheckNamedParameter=""IntuneDeviceId"" Section=""Intune"" Id=""fc162f02-286d-48ce-a9ec-94118e62b735""><Name Lang=""DE"">Intune Webseite öffnen</Name><AlternativeDescription Lang=""EN"">This Quick Action requires information about the ""Device"".</AlternativeDescription><AlternativeDescription Lang=""DE"">Um diese Quick Action verwenden zu können werden Informationen über das ""Gerät"" benötigt.</AlternativeDescription><Icon IconType=""material"" Name=""ic_open_in_browser"" /><QueryString>https://intune.microsoft.com/#view/Microsoft_Intune_Devices/DeviceSettingsMenuBlade/~/overview/mdmDeviceId/PARAM_DeviceId</QueryString><QueryParameter Name=""PARAM_DeviceId"" ParameterName=""IntuneDeviceId"" /></QuickAction-Local-WebRequest>");
                }
                if (withMobileDeviceConfig)
                {
                    // These entries use the same Name selectors and Ids as the withIntuneConfig
                    // block and differ only in InformationClass and Section. When both flags are
                    // set, the result depends on how DoXmlInsertElement treats an existing match.
                    retVal |= DoXmlInsertElement(XmlRoot, @"QuickActions", "QuickAction-Server[@Name='Update ComplianceState']",
                        @"<QuickAction-Server Category=""Intune"" Action=""UpdateComplianceState"" Name=""Update ComplianceState"" ParameterType=""deviceId"" InformationClass=""MobileDevice"" Section=""MobileDevice"" Id=""bc98eabc-353f-4866-bab0-681aafe48d7b""><Name Lang=""DE"">Intune Komformitätsstatus erzwingen</Name><Name Lang=""EN"">Enforce Intune compliance state</Name><Description Lang=""DE"">Komformitätsstatus aktualisieren</Description><Description Lang=""EN"">Update compliance state</Description><Icon IconType=""material"" Name=""ic_verified_user"" /></QuickAction-Server>");
                    retVal |= DoXmlInsertElement(XmlRoot, @"QuickActions", "QuickAction-Server[@Name='Get BitlockerKey']",
                        @"<QuickAction-Server Category=""Intune"" Action=""GetBitlockerKey"" Name=""Get BitlockerKey"" ParameterType=""deviceId""  InformationClass=""MobileDevice"" Section=""MobileDevice"" Id=""5123e4f8-e183-428f-bff1-b3e2afdfc745""><Name Lang=""DE"">Bitlocker Wiederherstellungsschlüssel anzeigen</Name><Name Lang=""EN"">Show Bitlocker recoverykey</Name><Description Lang=""DE"">BitLocker-Schlüssel</Description><Description Lang=""EN"">Bitlocker recoverykey</Description><Icon IconType=""material"" Name=""ic_vpn_key"" /><ColumnOutputFormattings><ColumnOutputFormatting ValueName=""key"" Name=""BitlockerKey"" Display=""STRING"" IsSecret=""true""><Name Lang=""DE"">BitLocker-Schlüssel</Name></ColumnOutputFormatting><ColumnOutputFormatting ValueName=""volumeType"" Name=""Volume Type"" Translation=""bitlocker_volume"" Display=""STRING""><Name Lang=""DE"">Laufwerkstyp</Name></ColumnOutputFormatting><ColumnOutputFormatting ValueName=""createdDateTime"" Name=""Created date"" Display=""STRING""><Name Lang=""DE"">Erstellungsdatum </Name></ColumnOutputFormatting></ColumnOutputFormattings></QuickAction-Server>");
                    retVal |= DoXmlInsertElement(XmlRoot, @"QuickActions", "QuickAction-Server[@Name='Get Managed Apps']",
                        @"<QuickAction-Server Category=""Intune"" Action=""GetManagedApps""  Name=""Get Managed Apps"" ParameterType =""deviceId"" InformationClass=""MobileDevice"" Section =""MobileDevice"" Id=""e798637e-a315-4d88-aec8-e6f22f9f70c7"" ><Name Lang=""DE"">Verwaltete Anwendungen anzeigen</Name><Name Lang=""EN"">Show managed applications</Name><Description Lang=""DE"">Verwaltete Anwendungen anzeigen</Description><Description Lang=""EN"">Show managed apps</Description><Icon IconType=""material"" Name=""ic_widgets""/><ColumnOutputFormattings><ColumnOutputFormatting ValueName=""displayName"" Name=""AppName"" Display=""STRING""><Name Lang=""DE"">App Name</Name></ColumnOutputFormatting><ColumnOutputFormatting ValueName=""platform"" Name=""Platform"" Display=""STRING""><Name Lang=""DE"">Platform</Name></ColumnOutputFormatting><ColumnOutputFormatting ValueName=""version"" Name=""Version"" Display=""STRING""><Name Lang=""DE"">Version</Name></ColumnOutputFormatting></ColumnOutputFormattings></QuickAction-Server>");
                    retVal |= DoXmlInsertElement(XmlRoot, @"QuickActions", "QuickAction-Local-WebRequest[@Name='Open Intune (web)']",
                        @"<QuickAction-Local-WebRequest InformationClass=""MobileDevice"" Name=""Open Intune (web)"" RunImmediate=""true"" CheckNamedParameter=""IntuneDeviceId"" Section=""MobileDevice"" Id=""fc162f02-286d-48ce-a9ec-94118e62b735""><Name Lang=""DE"">Intune Webseite öffnen</Name><AlternativeDescription Lang=""EN"">This Quick Action requires information about the ""Device"".</AlternativeDescription><AlternativeDescription Lang=""DE"">Um diese Quick Action verwenden zu können werden Informationen über das ""Gerät"" benötigt.</AlternativeDescription><Icon IconType=""material"" Name=""ic_open_in_browser"" /><QueryString>https://intune.microsoft.com/#view/Microsoft_Intune_Devices/DeviceSettingsMenuBlade/~/overview/mdmDeviceId/PARAM_DeviceId</QueryString><QueryParameter Name=""PARAM_DeviceId"" ParameterName=""IntuneDeviceId"" /></QuickAction-Local-WebRequest>");
                }
                if (withCitrixConfig)
                {
                    // Three server actions for the VirtualSession information class, each with the
                    // same CheckNamedParameter and its CheckNamedParameterValues list.
                    retVal |= DoXmlInsertElement(XmlRoot, @"QuickActions", "QuickAction-Server[@Name='Session Logoff']",
                        @"<QuickAction-Server Category=""Citrix"" Action=""SessionLogoff"" ParameterType =""sessionId"" CheckNamedParameter=""VirtualSessionStatus"" Name=""Session Logoff"" InformationClass=""VirtualSession"" Section =""Citrix"" Id=""da4662c3-1988-413a-a834-aec81508a8d1""><Name Lang=""DE"">Session abmelden</Name>  <Name Lang=""EN"">Session logoff</Name><Description Lang=""DE"">Session Abmelden</Description><Description Lang=""EN"">Session Logoff</Description>  <Icon IconType=""material"" Name=""ic_vpn_key"" /><CheckNamedParameterValues><CheckNamedParameterValue>5</CheckNamedParameterValue></CheckNamedParameterValues></QuickAction-Server>");
                    retVal |= DoXmlInsertElement(XmlRoot, @"QuickActions", "QuickAction-Server[@Name='Session Hidden']",
                        @"<QuickAction-Server Category=""Citrix"" Action=""SessionHidden"" ParameterType =""sessionId"" CheckNamedParameter=""VirtualSessionStatus"" Name=""Session Hidden"" InformationClass=""VirtualSession"" Section =""Citrix"" Id=""be8bbe9d-a9a2-4c72-9fbb-4b7feb502388""><Name Lang=""DE"">Session verstecken</Name><Name Lang=""EN"">Session hidden</Name><Description Lang=""DE"">Session verstecken</Description><Description Lang=""EN"">Session hidden</Description><Icon IconType=""material"" Name=""ic_vpn_key"" /><CheckNamedParameterValues><CheckNamedParameterValue>5</CheckNamedParameterValue></CheckNamedParameterValues></QuickAction-Server>");
                    retVal |= DoXmlInsertElement(XmlRoot, @"QuickActions", "QuickAction-Server[@Name='Send Message to Session']",
                        @"<QuickAction-Server Category=""Citrix"" Action=""SendMessageToSession"" ParameterType =""sessionId"" CheckNamedParameter=""VirtualSessionStatus"" Name=""Send Message to Session"" InformationClass=""VirtualSession"" Section =""Citrix"" Id=""b7d197ef-f690-4a25-9dea-d2cf68df98b6""><Name Lang=""DE"">Nachricht senden zu Session</Name><Name Lang=""EN"">Send Message to Session</Name><Description Lang=""DE"">Nachricht senden zu Session</Description><Description Lang=""EN"">Send Message to Session</Description><Icon IconType=""material"" Name=""ic_vpn_key"" /><CheckNamedParameterValues><CheckNamedParameterValue>5</CheckNamedParameterValue></CheckNamedParameterValues></QuickAction-Server>");
                }

                // Runs after the removals and inserts, so it sees the final set of entries, and
                // before the Id pass below, so known actions get their fixed Ids rather than
                // random ones.
                retVal |= UpdateDeliveryStateQuickActions(XmlRoot);

                // Replaces the older InformationClass value with the spelling used by the
                // fragments inserted above.
                retVal |= DoXmlAttributeValueUpdate(XmlRoot, "InformationClass", "VirtuelSession", "VirtualSession");
                // Renames the older attribute name to "ParameterType", the name the inserted
                // fragments use.
                retVal |= DoXmlAttributeNameUpdate(XmlRoot, "ParamaterType", "ParameterType");

                // ensure all QuickActions have id-attribute set
                var tmpNodes = XmlRoot.SelectNodes("QuickActions/*");
                // This is the last step, so only quick actions left without an Id after all the
                // steps above are affected.
                foreach (var O in tmpNodes)
                {

                    // The selection can hold only elements, but the pattern match also gives a
                    // typed variable for the attribute calls.
                    if (!(O is XmlElement E))
                        continue;

                    // Only children whose names start with "QuickAction-" are considered, so other
                    // elements under QuickActions are left alone. An empty Id counts as missing.
                    if (E.Name.StartsWith("QuickAction-") && string.IsNullOrEmpty(E.GetAttribute("Id")))
                    {
                        // A new random Guid is generated only where none exists, so an entry keeps
                        // the same Id on later runs once this value is stored.
                        E.SetAttribute("Id", Guid.NewGuid().ToString());
                        retVal = true;
                    }
                }

            }
            catch (Exception ex)
            {
                // A failure stops the remaining steps. Changes already made stay in XmlRoot, and
                // retVal reports them.
                cLogManager.LogException(ex, LogLevels.Error);
            }
            finally
            {
                // Runs on success and on failure, pairing the begin log entry when debug logging
                // was active.
                if (method != (MethodBase)null) cLogManager.LogMethodEnd(method);
            }

                // True means the document differs from what was passed in; false means no step
                // reported a change.
                return retVal;
        }
    }
}
