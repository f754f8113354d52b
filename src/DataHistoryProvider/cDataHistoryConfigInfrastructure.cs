/*
 * Loads the infrastructure settings file in a fixed order, because later sections are built from
 * earlier ones: credentials first, then database connections built with them, then the history
 * database built from those connections. These three are required; if one is missing, empty or
 * invalid, or the parser holds any log message at that point, loading stops with false. The
 * remaining sections are optional and each is kept only when it reports itself valid, so a failed
 * optional section leaves its property null without failing the whole load.
 */
using LORDALIX.DataHistoryProvider.Base.Modules.Citrix;
using LORDALIX.Logging;
using LORDALIX.XML;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using LORDALIX.Security;
using LORDALIX.FASD.Base;
using System.Reflection;

namespace LORDALIX.DataHistoryProvider
{
    public class cDataHistoryConfigInfrastructure : cFasdBaseConfig
    {
        private const string constFileNameF4sdConfig = "F4SD-Infrastructure-Configuration.xml";
        private const string constFileNameF4sdSchema = "F4SD-Infrastructure-Configuration.xsd";
        private const string constConfigRootElement = "F4SD-Infrastructure-Configuration";

        /// <summary>
        /// Fixed identifier for this configuration kind, also returned by getId.
        /// </summary>
        public static readonly Guid ConfigId = new Guid("21CECFEE-0944-403F-A13F-11372BEE6905");
        public Guid getId() => ConfigId;

        /// <summary>
        /// Credentials and DbConnections start as empty dictionaries and the other sections as
        /// null, so readers see those defaults until InstantiateProperties assigns them.
        /// </summary>
        public Dictionary<string, cCredential> Credentials { get; private set; } = new Dictionary<string, cCredential>();

        public Dictionary<string, cDataHistoryConfigDbConnection> DbConnections { get; private set; } = new Dictionary<string, cDataHistoryConfigDbConnection>();
        public cDataHistoryConfigDatabase HistoryDB { get; private set; } = null;

        public cF4SDAnalyticsConfigDatabase F4SDAnalyticsDB { get; private set; } = null;

        public cDataHistoryConfigClientAgent ClientAgent { get; private set; } = null;

        public cDataHistoryConfigM42Wpm M42Wpm { get; private set; } = null;
        public cDataHistoryConfigCitrix Citrix { get; private set; } = null;
        public cDataHistoryConfigNexthink Nexthink { get; private set; } = null;

        public cDataHistoryConfigActiveDirectory ActiveDirectory { get; private set; } = null;

        public Dictionary<string, cDataHistoryAzureTenant> AzureTenants { get; private set; } = null;

        public cF4SDAuthorisation Authorisation { get; private set; } = null;


        internal cDataHistoryConfigInfrastructure() : base(constFileNameF4sdConfig, constFileNameF4sdSchema, constConfigRootElement, false)
        {
        }


        public override bool InstantiateProperties(System.Xml.XmlElement XRoot, cXmlParser Parser)
        {
            MethodBase m = null; if (cLogManager.DefaultLogger.IsDebug) { m = MethodInfo.GetCurrentMethod(); cLogManager.LogMethodBegin(m); }

            try
            {
                // Credentials
                var credentialsList = cCredentialXml.LoadListFromXml(XRoot, Parser, "Credentials", false);
                // Parser.LogMessages holds the messages the parser has gathered so far, so any
                // warning raised while reading credentials fails the load. An early return leaves
                // IsValid untouched, but properties assigned before it keep their new values.
                if ((credentialsList == null) || (credentialsList.Count == 0) || (Parser.LogMessages.Count > 0)) return false;
                this.Credentials = credentialsList;

                // Databases
                var databases = cDataHistoryConfigDbConnection.LoadListFromXml(XRoot, Parser, credentialsList);
                if ((databases == null) || (databases.Count == 0) || (Parser.LogMessages.Count > 0)) return false;
                this.DbConnections = databases;

                // History Database (F4SDv2DataHistory)
                var history = new cDataHistoryConfigDatabase(XRoot, databases, Parser);
                if ((history == null) || (!history.IsValid) || (Parser.LogMessages.Count > 0)) return false;
                this.HistoryDB = history;

                // F4SD_Analytics Database (F4SD_Analytics)
                var analytics = new cF4SDAnalyticsConfigDatabase(XRoot, databases, Parser);
                // Each earlier step required an empty message list, so a message here comes from
                // reading the analytics section; the property then just stays null instead of
                // failing the load.
                if ((analytics != null) && (analytics.IsValid) && (Parser.LogMessages.Count == 0)) this.F4SDAnalyticsDB = analytics;

                // Active Directory
                var adConfig = new cDataHistoryConfigActiveDirectory(XRoot, credentialsList, Parser);
                if ((adConfig?.IsValid ?? false) == true) this.ActiveDirectory = adConfig;

                // Azure Tenants
                this.AzureTenants = cDataHistoryAzureTenant.LoadFromXml(XRoot, credentialsList, Parser);

                // Client Agent (Client Hardware Database)
                var clientAgent = new cDataHistoryConfigClientAgent(XRoot, credentialsList, databases, Parser);
                if ((clientAgent?.IsValid ?? false) == true) this.ClientAgent = clientAgent;

                // M42 WPM
                var m42 = new cDataHistoryConfigM42Wpm(XRoot, credentialsList, Parser);
                if ((m42?.IsValid ?? false) == true) this.M42Wpm = m42;

                // Citrix
                var citrix = new cDataHistoryConfigCitrix(XRoot, credentialsList, Parser);
                if ((citrix?.IsValid ?? false) == true) this.Citrix = citrix;

                // Nexthink
                var nexthink = new cDataHistoryConfigNexthink(XRoot, credentialsList, Parser);
                if ((nexthink?.IsValid ?? false) == true) this.Nexthink = nexthink;

                // Authorisation
                var authorisation = new cF4SDAuthorisation(XRoot, Parser, this);
                // Constructed last and given this instance, so the properties assigned above
                // already hold their loaded values when it runs.
                if ((authorisation?.IsValid ?? false) == true) this.Authorisation = authorisation;

                // finally, all good
                IsValid = true;
                // Parser messages raised by the optional sections are not checked, so they do not
                // stop IsValid from being set.
                return true;
            }
            catch (Exception exc)
            {
                cLogManager.LogException(exc);
            }
            finally
            {
                if (m != null) cLogManager.LogMethodEnd(m);
            }
            return false;
        }
    }
}
