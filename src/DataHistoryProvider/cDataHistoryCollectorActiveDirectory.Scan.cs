// Members of the LDAP scan of cDataHistoryCollectorActiveDirectory that its other parts call
// (AdScan: NetBIOS lookup, admin account pass, last query/host/port; IntuneScanAndResults: the Intune
// table ids).
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using LORDALIX.FASD.Base;
using LORDALIX.Logging;

namespace LORDALIX.DataHistoryProvider
{
    public partial class cDataHistoryCollectorActiveDirectory
    {
        // the last statement, host and port the LDAP scan used
        private cDbQuery oLastQuery = null;
        private string oLastHostName = null;
        private int oLastPortNumber = 0;

        /// <summary>
        /// The NetBIOS name of a DNS domain from the domain cache (Domains is keyed by DNS name),
        /// null when the domain is unknown.
        /// </summary>
        private string GetNetBIOSNameFromFQDN(string FQDN)
        {
            lock (Domains)
                return Domains.FirstOrDefault(D => string.Equals(D.Key, FQDN, StringComparison.OrdinalIgnoreCase)).Value;
        }

        /// <summary>
        /// Reads the domain of the bound directory server into the node info: the DNS name from the
        /// root DSE's naming context, the NetBIOS name from its crossRef (also into GeneralInfo) and
        /// the invocation id of the server database. Another server database, another fingerprint
        /// or a rescan resets LastUSN to 0 (full scan). Returns the highest committed USN, which
        /// becomes LastUSN once the node is scanned.
        /// </summary>
        private ulong ReadDomainInfo(LdapConnection LC, cDataHistoryAdScan Scan, cDataHistoryAdScanNode Node, cDbAdScanNode NodeInfo, cDbAdGeneralInfo GeneralInfo, bool Rescan)
        {
            var RootDse = ((SearchResponse)LC.SendRequest(new SearchRequest(null, "(objectclass=*)", SearchScope.Base, "dsServiceName", "highestCommittedUSN", "defaultNamingContext", "configurationNamingContext"))).Entries[0].Attributes;
            string NamingContext = RootDse["defaultNamingContext"][0].ToString();
            // "DC=corp,DC=example,DC=com" gives "corp.example.com"
            NodeInfo.domainDNS = string.Join(".", NamingContext.Split(',').Select(P => P.Split('=')).TakeWhile(P => P.Length == 2 && P[1] != "").Select(P => P[1].ToLowerInvariant()));
            if (!ulong.TryParse(RootDse["highestCommittedUSN"][0].ToString(), out ulong HighestCommittedUsn)) HighestCommittedUsn = 0;

            var Settings = ((SearchResponse)LC.SendRequest(new SearchRequest(RootDse["dsServiceName"][0].ToString(), "(objectclass=*)", SearchScope.Base, "invocationId"))).Entries[0].Attributes;
            string InvocationID = Convert.ToHexString((byte[])Settings["invocationId"].GetValues(typeof(byte[]))[0]);

            // the NetBIOS name is optional: without it the domain is not added to GeneralInfo
            try
            {
                var CrossRef = (SearchResponse)LC.SendRequest(new SearchRequest("CN=Partitions," + RootDse["configurationNamingContext"][0], "(&(objectclass=crossRef)(nCName=" + NamingContext + "))", SearchScope.OneLevel, "netbiosname"));
                NodeInfo.domainNB = CrossRef.Entries[0].Attributes["netbiosname"][0].ToString().ToUpperInvariant();
                if (!GeneralInfo.Domains.ContainsKey(NodeInfo.domainDNS)) GeneralInfo.Domains[NodeInfo.domainDNS] = NodeInfo.domainNB;
            }
            catch (Exception E)
            {
                cLogManager.LogException(E, LogLevels.Warning);
            }

            string FingerPrint = GetHash(string.Format("{0}|{1}|{2}|{3}", Scan.Name, Node.AdDomain, Node.Path, Node.AdHost));
            if (NodeInfo.Fingerprint != FingerPrint || NodeInfo.InvocationID != InvocationID || Rescan)
            {
                NodeInfo.Fingerprint = FingerPrint;
                NodeInfo.InvocationID = InvocationID;
                NodeInfo.LastUSN = 0;
            }
            return HighestCommittedUsn;
        }

        /// <summary>
        /// Writes the admin flag (adminCount) of the account with the distinguished name DN found
        /// by the admin pass of the user scan (statement UpdateUserAdminLdap).
        /// </summary>
        private async Task DoUAMFromSidrAsync(cDbAdScanNode NodeInfo, string DN, bool IsAdmin, cDbConnection Conn, cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token)
        {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug) { CM = MethodInfo.GetCurrentMethod(); cLogManager.LogMethodBegin(CM); }
            try
            {
                if (!DataHistorySqlHelper.GetWellKnownSqlStatement("UpdateUserAdminLdap", out cDbQuery Query)) return;
                oLastQuery = Query;
                var Params = new Dictionary<string, object>() { { "distinguished_name", DN }, { "is_admin", IsAdmin }, { "domainDns", (object)NodeInfo?.domainDNS ?? DBNull.Value } };
                await DataHistorySqlHelper.ExecuteAsync(Conn, Query, Params, requestInfo, Token);
            }
            catch (Exception E)
            {
                cLogManager.LogException(E, LogLevels.Error);
            }
            finally
            {
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }
        }
    }

    /// <summary>
    /// Customer-specific statements: a customer statement is one whose name starts with
    /// DataHistorySqlHelper.strWellKnownQueryCustom; it exists only where a customer supplied it.
    /// </summary>
    internal static class CustomerConfigHelper
    {
        internal static bool HasCustomerTable(cDataHistoryCollector Collector, string Name)
        {
            return DataHistorySqlHelper.GetWellKnownSqlStatement(Name, out _);
        }
    }

    /// <summary>
    /// Ids of the virtual Intune tables of the AD module (cDataHistoryConfigTable.ID), by table name.
    /// </summary>
    public static class Data
    {
        public enum enumComputerTables { Computers_intune = 1 }
        public enum enumUserTables { Users_intune = 2, Users_intune_detail = 3 }
        public enum enumMobileDeviceTables { MobileDevices_intune = 4 }

        private static readonly Dictionary<string, int> TableIds = new Dictionary<string, int>()
        {
            { cDataHistoryCollectorActiveDirectory.constTableNameIntuneDeviceDetails, (int)enumComputerTables.Computers_intune },
            { cDataHistoryCollectorActiveDirectory.constTableNameIntuneUserDeviceCount, (int)enumUserTables.Users_intune },
            { cDataHistoryCollectorActiveDirectory.constTableNameIntuneUserDeviceCountDetail, (int)enumUserTables.Users_intune_detail },
            { cDataHistoryCollectorActiveDirectory.constTableNameIntuneMobileDeviceDetails, (int)enumMobileDeviceTables.MobileDevices_intune },
        };

        public static int GetTableId(string TableName)
        {
            return (TableName != null && TableIds.TryGetValue(TableName, out int Id)) ? Id : 0;
        }
    }
}
