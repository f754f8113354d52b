/*
 * For one LDAP search result, fills every static table of each Active Directory cluster configured
 * for the given information class, then upserts that table's row into the database. Each column's
 * value comes either from the scan context (the scan name, DNS domain or NetBIOS domain) or from
 * an LDAP attribute converted according to the column's value type. SID columns also store their
 * raw bytes under a companion "_bin" key. Key columns with a binary SQL type are matched through
 * that "_bin" name. An error reading one attribute only drops that column, while any other error
 * ends the whole run after logging.
 */
using LORDALIX.DataHistoryProvider.DataSources;
using LORDALIX.F4SD.DataHistory.DataSources;
using LORDALIX.FASD.BaseSqlite;
using LORDALIX.FASD.Base;
using LORDALIX.FASD.WebServerCore;
using LORDALIX.FASD.WebServerCore.Interfaces;
using LORDALIX.Logging;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using SysaRo.DataSources;
using LORDALIX.Web;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Cryptography.X509Certificates;
using SysaRo;
using System.Net.Sockets;
using System.Reflection;
using System.Security.AccessControl;
using LORDALIX.F4SD.DataHistoryHelpers;
using System.Security.Claims;

namespace LORDALIX.DataHistoryProvider
{
    public partial class cDataHistoryCollectorActiveDirectory : cDataHistoryCollectorModule, ISearchResultRelationProvider
    {
        private async Task ProcessAdditionalTables(cDbConnection Conn, SearchResultEntry Entry, enumFasdInformationClass InformationClass, cDataHistoryAdScanNode Node, cDbAdScanNode NodeInfo, cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token)
        {
            // The method handle is resolved only when debug or performance logging needs it, and
            // the finally block reuses it for both.
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            if (cPerformanceLogger.IsActive && requestInfo != null)
            {
                if (CM == null) CM = MethodBase.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created);
            }

            // Taken before any work so that LogPerformanceEnd can report the elapsed time.
            DateTime ExecutionTime = DateTime.UtcNow;

            try
            {
                foreach (cDataHistoryConfigCluster Cluster in Collector.ClusterConfig.Clusters.Values)
                {
                    if (Cluster.Origin != enumDataHistoryOrigin.ActiveDirectory) continue;
                    if (Cluster.InformationClass != InformationClass) continue;

                    foreach (cDataHistoryConfigTable Table in Cluster.Tables.Values)
                    {
                        // Only static tables are filled from the directory entry, and every other
                        // table type is skipped.
                        if (Table.Type != eDataHistoryTableType.Static) continue;

                        // Maps column names to values and becomes the row passed to the upsert;
                        // null values are kept, so those columns are written as null.
                        var TableData = new System.Collections.Generic.Dictionary<string, object>();

                        foreach (cDataHistoryConfigColumnBase ColumnBase in Table.Columns.Values)
                        {
                            cDataHistoryConfigColumn Column = ColumnBase as cDataHistoryConfigColumn;
                            // Column definitions that are not plain cDataHistoryConfigColumn
                            // instances have no source to read and are skipped.
                            if (Column == null) continue;
                            // The first value stored under a name wins. For example, a configured
                            // column "objectSid_bin" that follows a SID column "objectSid" is not
                            // read again, because the SID step already added that key.
                            if (TableData.ContainsKey(ColumnBase.Name)) continue;

                            try
                            {
                                object Value = null, Value_bin = null;
                                bool Value_bin_used = false;
                                switch (Column.SourceType)
                                {
                                    // A static source name other than these three leaves Value
                                    // null, and the column is still stored as null.
                                    case eDataHistoryQueryType.Static:
                                        switch (Column.SourceName)
                                        {
                                            case "scan":
                                                // If the node has no parent scan, the scan column is
                                                // stored as null.
                                                Value = Node.parentScan?.Name;
                                                break;

                                            case "domainDns":
                                                Value = NodeInfo.domainDNS;
                                                break;

                                            case "domainNB":
                                                Value = NodeInfo.domainNB;
                                                break;
                                        }
                                        break;

                                    case eDataHistoryQueryType.Query:
                                        switch (Column.ValueType)
                                        {
                                            case enumFasdValueType.SID:
                                                Value_bin_used = true;
                                                // The raw bytes are set aside before conversion. If
                                                // the attribute is absent, both the SID and its
                                                // "_bin" companion stay null and the conversion is
                                                // skipped.
                                                Value_bin = GetByteArrayFromLdapAttribute(Entry.Attributes, Column.SourceName, Entry.DistinguishedName);
                                                Value = Value_bin;
                                                if (Value != null) Value = GetSidFromByteArray((byte[])Value_bin, Column.SourceName, Entry.DistinguishedName);
                                                break;

                                            case enumFasdValueType.STRING:
                                                Value = GetStringFromLdapAttribute(Entry.Attributes, Column.SourceName, Entry.DistinguishedName, Column.Cardinal);
                                                break;

                                            case enumFasdValueType.INT:
                                                Value = GetInt32FromLdapAttribute(Entry.Attributes, Column.SourceName, Entry.DistinguishedName);
                                                break;

                                            case enumFasdValueType.BIGINT:
                                                var value64 = GetUInt64FromLdapAttribute(Entry.Attributes, Column.SourceName, Entry.DistinguishedName);
                                                // The unsigned 64-bit reading is stored as a
                                                // nullable long for the BIGINT column, and a missing
                                                // attribute stays null.
                                                Value = value64.HasValue ? (long?)value64 : null;
                                                break;

                                            case enumFasdValueType.DATETIME:
                                                Value = GetDateTimeFromLdapAttribute(Entry.Attributes, Column.SourceName, Entry.DistinguishedName);
                                                break;
                                        }
                                        break;
                                }
                                TableData.Add(Column.Name, Value);
                                // Only SID columns add this second entry, which holds the byte
                                // form the key mapping below may refer to.
                                if (Value_bin_used) TableData.Add(Column.Name + "_bin", Value_bin);
                                Value = null;
                                Value_bin = null;
                            }
                            catch (Exception ex)
                            {
                                // Only this column is lost from the row; the remaining columns and
                                // tables are still processed.
                                cLogManager.LogEntry("error getting ldap property '" + Column.SourceName + "' from object " + Entry.DistinguishedName, LogLevels.Warning);
                                cLogManager.LogException(ex, LogLevels.Warning);
                            }
                        }

                        List<string> PrimaryKeyColumns = new List<string>();
                        // Builds the match columns for the upsert from the table's key
                        // definitions.
                        foreach (cDataHistoryConfigColumnBase Column in Table.KeyColumns)
                        {
                            // A key column with a binary SQL type matches on its raw bytes. For
                            // example, key "objectSid" with SqlTypeBin set becomes
                            // "objectSid_bin".
                            if (Column.SqlTypeBin != null) PrimaryKeyColumns.Add(Column.Name + "_bin"); else PrimaryKeyColumns.Add(Column.Name);
                        }

                        // Writes one row per table into Table.SourceName, one logging level
                        // deeper. An exception thrown here skips all remaining tables and
                        // clusters.
                        bool TableChanged = await DataHistorySqlHelper.DoUpdateOrInsertAsync(Conn, Table.SourceName, TableData, PrimaryKeyColumns, requestInfo, LogDeep + 1, Token, null, false);
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches anything outside the per-column handler, including upsert failures, so
                // the caller never sees an exception.
                cLogManager.LogException(ex);
            }
            finally
            {
                // Runs on both success and failure, so the performance and debug begin entries are
                // always closed.
                if (cPerformanceLogger.IsActive && requestInfo != null) cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, ExecutionTime);
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }
        }
    }
}
