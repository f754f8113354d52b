/*
 * Scans every configured Citrix tenant page by page and, for each user entry, writes the tenant's
 * Citrix user id into the main database. It first matches by binary SID and falls back to a
 * UPN-based update when no row matched. One database connection and one prepared statement serve
 * all tenants and pages, while failures are caught per entry and per tenant so one bad record or
 * tenant does not stop the rest. Alongside the scan are the relation lookup for virtual sessions,
 * numeric aggregation and type conversion helpers, a column-append helper for health card tables,
 * and the scan-timing entry point.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Linq;
using System.Threading.Tasks;
using static MelneNo.DataHistoryCollector;
using static MelneNo.cDataHistoryConfig;
using LORDALIX.FASD.Base;
using LogLevels = LORDALIX.Logging.LogLevels;
using static LORDALIX.FASD.Base.cF4SDHealthCardRawData;
using SysaRo.DataSources;
using System.Reflection;
using LORDALIX.XML;

namespace LORDALIX.DataHistoryProvider
{
      public partial class cDataHistoryCollectorCitrix : cDataHistoryCollectorModule, ISearchResultRelationProvider
    {
        /// <summary>
        /// Scans all Citrix tenants for users and stores their Citrix ids
        /// </summary>
        /// <param name="requestInfo"></param>
        /// <returns>true if the scan is sucessful</returns>
        public async Task<bool> DoCitrixScanAsync(cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token)
        {
            // CM is only filled when debug or performance logging is active; the finally block
            // uses a non-null CM to log the matching method end.
            MethodBase CM = null;
            if (LORDALIX.Logging.cLogManager.DefaultLogger.IsDebug)
            {
                CM = System.Reflection.MethodBase.GetCurrentMethod();
                LORDALIX.Logging.cLogManager.LogMethodBegin(CM);
            }
            if (LORDALIX.Logging.cPerformanceLogger.IsActive && requestInfo != null)
            {
                if (CM == null)
                    CM = System.Reflection.MethodBase.GetCurrentMethod();

                LORDALIX.Logging.cPerformanceLogger.LogPerformanceStart( LogDeep, CM, requestInfo.id, requestInfo.created);
            }
            // The start time is taken before the try so the finally block can report the elapsed
            // time on every exit path.
            DateTime _startTime = System.DateTime.UtcNow;
            try
            {
                // scan all tennats
                var tenants = Collector.InfrastructureConfig.CitrixTenants?.Values;
                // With no tenant collection configured, an error is shown but the method returns
                // true, so callers see the scan as completed.
                if (tenants == null)
                {
                    Collector.DoProcessUiMessage(2, " could not logon to tenant - Tenant is null ", LogLevels.Error);
                    return true;
                }

                // prepare insert statement
                cDbQuery QueryInsert;
                // The statement is fetched once and reused for every entry of every tenant; if it
                // cannot be found, the scan returns false before any connection is opened.
                if (!DataHistoryCollector.DataHistorySqlHelper.GetWellKnownSqlStatement("UpdateUserCitrix", out QueryInsert))
                    return false;

                // A single connection is shared by all tenants and pages and is disposed when the
                // using block ends, including on the early return below.
                using (cDbConnection Conn = new cDbConnection(Collector.mainDbConnection))
                {
                    if (!Conn.IsOpen)
                    {
                        LORDALIX.Logging.cLogManager.LogEntry("Could not open main sql database '"+Collector.mainDbConnection.Database+"', aborting scan...'", LORDALIX.Logging.LogLevels.Error);
                        return false;
                    }

                    Collector.DoProcessUiMessage(0, String.Format("doing the Citrix cloud scans:"), LogLevels.Info);
                    // Each tenant has its own try/catch, so an exception while scanning one tenant
                    // is logged and the loop continues with the next tenant.
                    foreach (var Tenant in tenants)
                    {
                        try
                        {
                            Collector.DoProcessUiMessage(1, "scanning tenat " + Tenant.Domain + " for users ...", LogLevels.Info);

                            // A null communication object means logon failed; the tenant is
                            // skipped and its finish message is still written after the try.
                            var CitrixConn = await GetCitrixCommunicationForTenantAsync(Tenant.TenantID, true);
                            if (CitrixConn == null)
                            {
                                Collector.DoProcessUiMessage(2, "error: could not logon to tenat " + Tenant.Domain, LogLevels.Error);
                                continue;
                            }

                            // loop result pages
                            string strUrl = String.Format(constCitrixUserList, constCitrixUserPaging);
                            var Result = await CitrixConn.RequestListAsync(strUrl);
                            // The counters are per tenant but accumulate over pages, so the
                            // message after each page shows running totals; with a page size of
                            // 100, the message after the second full page reads "200 accounts
                            // processed".
                            int Count = 0, Updated = 0;
                            while ((Result != null) && (Result.Count > 0))
                            {
                                foreach (var Entry in Result)
                                {
                                    // Count is incremented before the per-entry try, so entries
                                    // that throw are still counted as processed but not as
                                    // updated.
                                    Count++;
                                    try
                                    {
                                        // write entries to global table
                                        var _strId = Entry.Result.Id.ToString();
                                        var _sid = Entry.Result.Sid.ToString();
                                        // The SID string is parsed into a SecurityIdentifier; an
                                        // invalid SID throws, is logged by the per-entry catch,
                                        // and only that entry is skipped.
                                        var sid = new System.Security.Principal.SecurityIdentifier( _sid);

                                        // The SID is converted to its binary form so it can be
                                        // passed as the sid_bin parameter of the first update.
                                        byte[] arrSid = new byte[sid.BinaryLength];
                                        sid.GetBinaryForm(arrSid, 0);

                                        var SqlParams = new Dictionary<string, object>(2);
                                        SqlParams.Add("sid_bin", arrSid);
                                        SqlParams.Add("id", _strId);
                                        SqlParams.Add("tenant", Tenant.TenantID);

                                        var _res = await DataHistoryCollector.DataHistorySqlHelper.ExecuteAsync(Conn, QueryInsert, SqlParams, requestInfo, Token);
                                        // A null or zero affected-row count means no row matched
                                        // by SID, which triggers the UPN-based fallback below.
                                        if ((_res != null) && (_res  > 0))
                                        {
                                            Updated++;
                                        }
                                        else
                                        {
                                            // AD re-installed case
                                            // prepare insert statement
                                            cDbQuery QueryInsert2;
                                            // The fallback statement is looked up per entry; if it
                                            // is not available, the entry is neither updated nor
                                            // counted as updated.
                                            if (DataHistoryCollector.DataHistorySqlHelper.GetWellKnownSqlStatement("UpdateUserCitrix2", out QueryInsert2))
                                            {
                                                string upn = Entry.Result.Upn.ToString();

                                                // The fallback parameters omit the SID and identify
                                                // the user by tenant and UPN instead.
                                                SqlParams = new Dictionary<string, object>(2);
                                                SqlParams.Add("id", _strId);

                                                SqlParams.Add("tenant", Tenant.TenantID);
                                                SqlParams.Add("upn_internal", upn);

                                                _res = await DataHistoryCollector.DataHistorySqlHelper.ExecuteAsync(Conn, QueryInsert2, SqlParams, requestInfo, Token);
                                                if ((_res != null) && (_res > 0))
                                                {
                                                    Updated++;
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception E)
                                    {
                                        LORDALIX.Logging.cLogManager.LogException(E);
                                    }
                                }
                                Collector.DoProcessUiMessage(2, String.Format("{0} accounts processed, {1} updated.", Count, Updated), LogLevels.Info);

                                // A page shorter than the page size is the last one, so no further
                                // request is made; for example, with a page size of 100, a page of
                                // 37 entries ends the tenant's loop.
                                if (Result.Count < constCitrixUserPaging)
                                {
                                    // this was the last result page
                                    break;
                                }

                                // get next result page
                                Result.Clear();
                                // A false result from RequestNextAsync means there is no further
                                // page and ends the loop.
                                if (!await CitrixConn.RequestNextAsync(Result))
                                {
                                    // this was the last result page
                                    break;
                                }
                            }
                        }
                        catch (Exception E)
                        {
                            LORDALIX.Logging.cLogManager.LogException(E);
                        }
                        Collector.DoProcessUiMessage(1, "...scanning tenat " + Tenant.Domain + " finished", LogLevels.Info);
                    }
                    Collector.DoProcessUiMessage(0, "... Citrix cloud scans finished.", LogLevels.Info);
                    // True is returned once all tenants were attempted, even if some tenants or
                    // entries failed and were only logged.
                    return true;
                }
            }
            catch (Exception E)
            {
                // An exception outside the per-tenant handling is logged and leads to the false
                // return at the end.
                LORDALIX.Logging.cLogManager.LogException(E);
            }
            finally
            {
                // The finally block also runs on the early returns, so performance and method-end
                // logging always pair with their start calls.
                if (LORDALIX.Logging.cPerformanceLogger.IsActive && requestInfo != null)
                {
                    LORDALIX.Logging.cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime);
                }
                if (CM != null)
                    LORDALIX.Logging.cLogManager.LogMethodEnd(CM);
            }
            return false;
        }

        /// <summary>
        /// Returns a one-element list holding the entry's sid; awaiting the completed task only
        /// keeps the method asynchronous.
        /// </summary>
        public override async Task<List<object>> GetIds(cF4sdConnectorIds IdEntry, enumFasdInformationClass InfoClass, cF4sdWebRequestInfo requestInfo, int LogDeep)
        {
            await Task.CompletedTask;
            return new List<object>() { IdEntry.sid };
        }

        /// <summary>
        /// Keys are lower-cased, so property names differing only in case collapse to one entry and
        /// the first one added is kept.
        /// </summary>
        private static void AddToLdapPropertyList( List<cLdapPropertyInfo> list, ref Dictionary<string, cLdapPropertyInfo> dicLdap)
        {
            foreach (var prop in list)
            {
                // avoid double names
                if (!dicLdap.ContainsKey(prop.Name.ToLowerInvariant()))
                    dicLdap.Add(prop.Name.ToLowerInvariant(), prop);
            }
        }

        /// <summary>
        /// Only the User information class adds properties; any other class returns an empty
        /// dictionary, as does an exception during the mapping.
        /// </summary>
        private Dictionary<string, cLdapPropertyInfo> GetPropertyList(enumFasdInformationClass InformationClass)
        {
            MethodBase CM = null;
            if (LORDALIX.Logging.cLogManager.DefaultLogger.IsDebug)
            {
                CM = System.Reflection.MethodBase.GetCurrentMethod();
                LORDALIX.Logging.cLogManager.LogMethodBegin(CM);
            }
            var MappedLdapPropertyList = new Dictionary<string, cLdapPropertyInfo>();
            try
            {
                switch (InformationClass)
                {
                    case enumFasdInformationClass.User:
                        AddToLdapPropertyList(UserMainProperties, ref MappedLdapPropertyList);
                        break;
                }
            }
            catch (Exception E)
            {
                LORDALIX.Logging.cLogManager.LogException(E);
            }
            finally
            {
                if (CM != null) LORDALIX.Logging.cLogManager.LogMethodEnd(CM);
            }
            return MappedLdapPropertyList;
        }

        /// <summary>
        /// Only the VirtualSession information class is reported as supported by this relation
        /// provider.
        /// </summary>
        public HashSet<enumFasdInformationClass> GetSupportedInformationClasses() => new HashSet<enumFasdInformationClass>() { enumFasdInformationClass.VirtualSession };
        /// <summary>
        /// Identities are first mapped to connector ids by the collector, then resolved to user
        /// sessions; any exception is logged and null is returned instead of an empty result.
        /// </summary>
        public async Task<cF4sdStagedSearchResultRelations> GetRelationsAsync(IEnumerable<cF4sdIdentityEntry> ids, enumFasdInformationClass informationClass, int age, CancellationToken token = default(CancellationToken))
        {
            try
            {
                var sessionsIds = await _collector.getConnectorIdList(ids.ToList(), token);
                var relations = await GetUserSessionsAsync(sessionsIds, token);

                return new cF4sdStagedSearchResultRelations()
                {
                    Relations = relations
                };
            }
            catch (Exception ex)
            {
                LORDALIX.Logging.cLogManager.LogException(ex);
            }
            return null;
        }

        /// <summary>
        /// Maps numeric status codes 0 to 9 to session states; any other code, such as 12, falls
        /// through to Unknown.
        /// </summary>
        private enumCitrixSessionStatus ConvertSessionStatusCode(int sessionStatus)
        {
            try
            {
                switch (sessionStatus)
                {
                    case 0:
                        return enumCitrixSessionStatus.Unknown;
                    case 1:
                        return enumCitrixSessionStatus.Connected;
                    case 2:
                        return enumCitrixSessionStatus.Disconnected;
                    case 3:
                        return enumCitrixSessionStatus.Terminated;
                    case 4:
                        return enumCitrixSessionStatus.PreparingSession;
                    case 5:
                        return enumCitrixSessionStatus.Active;
                    case 6:
                        return enumCitrixSessionStatus.Reconnecting;
                    case 7:
                        return enumCitrixSessionStatus.NonBrokeredSession;
                    case 8:
                        return enumCitrixSessionStatus.Other;
                    case 9:
                        return enumCitrixSessionStatus.Pending;
                }
            }
            catch (Exception E)
            {
                LORDALIX.Logging.cLogManager.LogException(E);
            }
            return enumCitrixSessionStatus.Unknown;
        }

        /// <summary>
        /// Only INT, BIGINT and FLOAT values are aggregated, and the result is always a boxed
        /// double; other value types return null.
        /// </summary>
        private object GetAggregationValue(IEnumerable<object> objVal, eDataHistoryAggregationType AggregationType, enumFasdValueType ValueType)
        {
            switch (ValueType)
            {
                // citrix has no single value pro parameter ...
                case enumFasdValueType.INT:
                case enumFasdValueType.BIGINT:
                case enumFasdValueType.FLOAT:
                    {
                        switch (AggregationType)
                        {
                            case eDataHistoryAggregationType.average:
                                // Average and sum drop null and DBNull values; DefaultIfEmpty
                                // makes an empty or all-null input yield 0.0 instead of throwing,
                                // and {3, DBNull, 5} averages to 4.0.
                                return objVal.Where(v => v != null && v != DBNull.Value).Select(v => System.Convert.ToDouble(v)).DefaultIfEmpty(0.0).Average();
                            case eDataHistoryAggregationType.sum:
                                return objVal.Where(v => v != null && v != DBNull.Value).Select(v => System.Convert.ToDouble(v)).DefaultIfEmpty(0.0).Sum();
                            case eDataHistoryAggregationType.max:
                                // Max and min drop only null and count DBNull as 0.0, so {3,
                                // DBNull, 5} gives a minimum of 0.0 while the average above
                                // ignores it.
                                return objVal.Where(v => v != null).Select(v => v == DBNull.Value ? 0.0 : Convert.ToDouble(v)).DefaultIfEmpty(0.0).Max();
                            case eDataHistoryAggregationType.min:
                                return objVal.Where(v => v != null).Select(v => v == DBNull.Value ? 0.0 : Convert.ToDouble(v)).DefaultIfEmpty(0.0).Min();
                            case eDataHistoryAggregationType.Unknown:
                                return null;
                        }
                    }
                    // Aggregation types not handled above reach this break and return null.
                    break;
            }
            return null;
        }

        /// <summary>
        /// A null input returns null without conversion, and any conversion exception is logged and
        /// also yields null.
        /// </summary>
        private object ConvertToF4sdType(object objVal, enumFasdValueType ValueType)
        {
            try
            {
                if (objVal != null)
                {
                    switch (ValueType)
                    {
                        case enumFasdValueType.INT:
                            return cF4SDHealthCardRawData.GetInteger(objVal);
                        case enumFasdValueType.GUID:
                            return cXmlParser.GetGuidFromString(objVal.ToString());
                        // A bool is returned as is, an int is true when non-zero, and a string is
                        // parsed as true or false or else compared with "1"; "True" gives true,
                        // "1" gives true, "yes" gives false, and any other type gives false.
                        case enumFasdValueType.BOOLEAN:
                            if (objVal == null)
                                return false;
                            else if (objVal is bool)
                                return (bool)objVal;
                            else if (objVal is int)
                                return ((int)objVal) != 0;
                            else if (objVal is string)
                            {
                                bool bVal;
                                if (bool.TryParse((string)objVal, out bVal))
                                    return bVal;
                                else
                                    return ((string)objVal) == "1";
                            }
                            return false;
                        // A DateTime is taken directly; otherwise the text form is parsed, and an
                        // unparseable string yields null.
                        case enumFasdValueType.DATETIME:
                            DateTime? Ret = null;
                            if (objVal is DateTime)
                                Ret = (DateTime)objVal;

                            else if (DateTime.TryParse(objVal.ToString(), out DateTime Ret2))
                                Ret = Ret2;

                            // The default DateTime value (year 1, midnight) is treated as no value
                            // and returned as null.
                            if (Ret.HasValue && (Ret.Value == new DateTime(1, 1, 1, 0, 0, 0)))
                                Ret = null;

                            return Ret;
                        // Any other value type is returned as its string form.
                        default:
                            return objVal.ToString();
                    }
                }
            }
            catch (Exception E)
            {
                LORDALIX.Logging.cLogManager.LogException(E);
            }
            finally
            {
            }
            return null;
        }

        /// <summary>
        /// Appends the value to the column with the given name and creates that column, with this
        /// value as its first entry, when the table does not have it yet.
        /// </summary>
        internal static void xv(cF4SDHealthCardRawData.cHealthCardTable table, string columnName, object value)
        {
            if (table.Columns.TryGetValue(columnName, out cHealthCardTableColumn Column))
            {
                Column.Values.Add(value);
            }
            else
            {
                table.Columns.Add(columnName, new cHealthCardTableColumn(table) { ColumnName = columnName, Values = new List<object>() { value } });
            }
        }

        /// <summary>
        /// Delegates to the general scan-timing overload, passing the Citrix scan timing
        /// configuration and the name "CitrixScan".
        /// </summary>
        public override async Task<cScanTimeInfo> GetScanTimeInfoAsync(cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token)
        {
            return await GetScanTimeInfoAsync(Collector.InfrastructureConfig.Citrix.ScanTiming, "CitrixScan", requestInfo, LogDeep, Token);
        }
    }
}
