/*
 * Holds the wildcard matcher and the client agent configuration read from the <ClientAgent>
 * element. cWildcardPattern compiles a wildcard string into an anchored regex once and then
 * answers IsMatch calls with it. cDataHistoryConfigClientAgent resolves the DB-Connection and
 * Api-Credential names against dictionaries loaded earlier. It also checks the server URL, the API
 * path and the device age, then reads scan timing and local account assignments from the same
 * element.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;

using LORDALIX.Logging;
using LORDALIX.Security;
using LORDALIX.XML;

namespace LORDALIX.DataHistoryProvider
{
    /// <summary>
    /// Wildcard matcher that uses the same translation as the scan node's Wildcard-Filter: '?'
    /// matches one character, '*' matches any run, and a backslash before either makes it literal.
    /// </summary>
    public class cWildcardPattern
    {
        private readonly string _expression;
        private readonly Regex _regex;

        /// <summary>
        /// Throws ArgumentNullException for both null and empty input, so an empty pattern is never
        /// built. For example, 'WS*' becomes '^WS.*$', which matches 'WS01' but not 'ws01' because
        /// no IgnoreCase option is set.
        /// </summary>
        public cWildcardPattern(string pattern)
        {
            if (string.IsNullOrEmpty(pattern))
                throw new ArgumentNullException("pattern");

            _expression = "^" + Regex.Escape(pattern)
                .Replace("\\\\\\?", "??")
                .Replace("\\?", ".")
                .Replace("??", "\\?")
                .Replace("\\\\\\*", "**")
                .Replace("\\*", ".*")
                .Replace("**", "\\*") + "$";
            _regex = new Regex(_expression, RegexOptions.Compiled);
        }

        /// <summary>
        /// Because of the '^' and '$' anchors, the whole value must match; a partial match is not
        /// enough.
        /// </summary>
        public bool IsMatch(string value)
        {
            return _regex.IsMatch(value);
        }
    }


    /// <summary>
    /// Client agent settings from the &lt;ClientAgent&gt; child of the configuration root. IsValid
    /// is set only at the end of a successful constructor. Properties assigned before an early
    /// return keep their values, so callers should check IsValid before using any of them.
    /// </summary>
    public class cDataHistoryConfigClientAgent : IConfigNodeValidation
    {
        public bool IsValid { get; set; } = false;

        public cDataHistoryConfigSqlConnection Connection { get; private set; } = null;

        public Uri ServerUri { get; private set; } = null;

        /// <summary>
        /// Age limit in days; defaults to 30 and must be positive.
        /// </summary>
        public int MaxDeviceAge { get; private set; } = 30;

        public Uri ApiPath { get; private set; } = null;

        public cCredential ApiCredential { get; private set; } = null;

        public string ApiSecret { get; private set; } = null;

        public string Organization { get; private set; } = null;

        public cDataHistoryScanTiming ScanTiming { get; private set; } = null;

        /// <summary>
        /// Null when the element has no valid &lt;Local-Account-Assignment&gt; children, because
        /// that loader returns null instead of an empty list.
        /// </summary>
        public List<cDataHistoryConfigLocalAccountAssignment> localAccountAssignments = null;

        /// <summary>
        /// DB connections and credentials must be loaded before this runs. The DB-Connection name
        /// has to exist in DbConnections, and that entry must be a cDataHistoryConfigSqlConnection;
        /// otherwise an error is added and the agent stays invalid.
        /// </summary>
        internal cDataHistoryConfigClientAgent(System.Xml.XmlElement XNode, Dictionary<string, cCredential> Credentials, Dictionary<string, cDataHistoryConfigDbConnection> DbConnections, cXmlParser Parser)
        {
            MethodBase Me = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                Me = MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(Me);
            }

            try
            {
                System.Xml.XmlElement el = XNode.SelectSingleNode("ClientAgent") as System.Xml.XmlElement;
                if (el == null)
                {
                    Parser.AddMessage(XNode, "The root element <" + XNode.Name + "> does not have a <ClientAgent> element.", LogLevels.Error);
                    return;
                }

                Parser.EnterElement("ClientAgent");
                try
                {
                    string dbConnectionName = cXmlParser.GetStringFromXmlAttribute(el, "DB-Connection", null);
                    if (string.IsNullOrWhiteSpace(dbConnectionName))
                    {
                        Parser.AddMessage(XNode, "The element <" + el.Name + "> does not have a 'DB-Connection' attribute.", LogLevels.Error);
                        return;
                    }
                    cDataHistoryConfigDbConnection dbCon;
                    if (!DbConnections.TryGetValue(dbConnectionName, out dbCon))
                    {
                        Parser.AddMessage(XNode, "Could not find a DB connection '" + dbConnectionName + "' in element <" + el.Name + ">.", LogLevels.Error);
                        return;
                    }
                    cDataHistoryConfigSqlConnection con = dbCon as cDataHistoryConfigSqlConnection;
                    if (con == null)
                    {
                        Parser.AddMessage(XNode, "The DB connection '" + dbConnectionName + "' in element <" + el.Name + "> has to be a  SQL connection.", LogLevels.Error);
                        return;
                    }

                    string serverUrlString = cXmlParser.GetStringFromXmlAttribute(el, "Server-Url", "");
                    Uri serverUri;
                    if (!Uri.TryCreate(serverUrlString, UriKind.Absolute, out serverUri))
                    {
                        Parser.AddMessage(XNode, "The attribute 'Server-Url' in element <" + el.Name + "> is not a valid URL.", LogLevels.Error);
                        return;
                    }
                    ServerUri = serverUri;
                    // Api-Path must be relative and defaults to 'api/management'. serverUri is
                    // reused as the out variable because ServerUri has already been stored.
                    string apiPathString = cXmlParser.GetStringFromXmlAttribute(el, "Api-Path", "api/management");
                    if (!Uri.TryCreate(apiPathString, UriKind.Relative, out serverUri))
                    {
                        Parser.AddMessage(XNode, "The attribute 'Api-Path' in element <" + el.Name + "> is not a valid URL path.", LogLevels.Error);
                        return;
                    }
                    ApiPath = serverUri;
                    Organization = cXmlParser.GetStringFromXmlAttribute(el, "Organization", null);
                    MaxDeviceAge = cXmlParser.GetIntegerFromXmlAttribute(el, "MaxDeviceAge", 30);
                    // Zero and negative values are rejected; for example, MaxDeviceAge='0' stops
                    // the agent here.
                    if ((MaxDeviceAge <= 0))
                    {
                        Parser.AddMessage(XNode, "The attribute 'MaxDeviceAge' in element <" + el.Name + "> is not a valid positive number of days.", LogLevels.Error);
                        return;
                    }
                    Connection = con;

                    string apiCredentialName = cXmlParser.GetStringFromXmlAttribute(el, "Api-Credential", null);
                    if (string.IsNullOrWhiteSpace(apiCredentialName))
                    {
                        Parser.AddInvalidAttribute(XNode, null, "Api-Credential", LogLevels.Error);
                        return;
                    }
                    cCredential apiCredential;
                    if (!Credentials.TryGetValue(apiCredentialName, out apiCredential))
                    {
                        Parser.AddMessage(XNode, "The credential attribute value '" + apiCredentialName + "' of the element <" + XNode.Name + "> coud not be resolved.", LogLevels.Error);
                        return;
                    }
                    ApiCredential = apiCredential;

                    // The password of the resolved credential is passed through
                    // cSecurePassword.Instance.Encode and kept as ApiSecret alongside the
                    // credential itself.
                    ApiSecret = cSecurePassword.Instance.Encode(apiCredential.NwCredential.Password);

                    // Scan timing is read from the same element, with one hour and ten minutes
                    // passed to cDataHistoryScanTiming as its defaults.
                    ScanTiming = new cDataHistoryScanTiming(el, TimeSpan.FromHours(1), TimeSpan.FromMinutes(10), Parser);

                    localAccountAssignments = cDataHistoryConfigLocalAccountAssignment.LoadFromXml(el, Parser);

                    IsValid = true;
                }
                finally
                {
                    Parser.LeaveElement("ClientAgent");
                }
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex, LogLevels.Error);
            }
            finally
            {
                if (Me != null) cLogManager.LogMethodEnd(Me);
            }
        }
    }   // cDataHistoryConfigClientAgent
}   // namespace
