// Members of the LDAP scan of cDataHistoryCollectorActiveDirectory that its other parts call
// (.2: NetBIOS lookup, admin account pass, last query/host/port; .5: the Intune table ids).
using System;
using System.Collections.Generic;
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
