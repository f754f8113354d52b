/*
 * Collects Active Directory and Intune data for the data history store. It keeps Microsoft Graph
 * request templates, result table names and the LDAP attribute lists read for users, phones and
 * computers. It also keeps AD scan bookkeeping in the main database through named SQL statements:
 * one row per scan with its last run time, and one row per scan node with a fingerprint, an
 * invocation id and the last USN seen. The static helpers read the first value of an LDAP search
 * attribute as a string or a parsed number, and return null rather than throwing. Every database
 * method follows the same pattern: an optional debug begin/end log, performance start/end records
 * when a request is given, and exceptions logged and swallowed.
 */
#define SQL_LogSql

using LORDALIX.FASD.Base;
using LORDALIX.Logging;
using LORDALIX.MsGraph;
using SysaRo.DataSources;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LORDALIX.DataHistoryProvider
{
    public partial class cDataHistoryCollectorActiveDirectory : cDataHistoryCollectorModule, ISearchResultRelationProvider
    {
        /// <summary>
        /// Starts false and has a private setter, so only this class can change it.
        /// </summary>
        public bool WinAuthenticationGropsResolved { get; private set; } = false;
       

        /// <summary>
        /// The name and the license GUID go to the base constructor together with the origin list.
        /// </summary>
        public const string constConnectorName = "MS Active Directory, Entra ID & Intune connector";
        public const string constLicenseId = "B2D48023-56E8-44D5-AB77-BE1DCF4EA4EB";

        /// <summary>
        /// {0} takes the $top page size; the filter keeps only users synced from on-premises, and
        /// the $select limits each page to the id, the name, the sync flag and the on-premises SID.
        /// </summary>
        public const string constMsGraphUserList = "users?$top={0}&$count=true&$select=id,displayName,onPremisesSyncEnabled,onPremisesSecurityIdentifier&$filter=onPremisesSyncEnabled eq true";// $count=true is required as per deprecated "advanced"
        /// <summary>
        /// {0} takes a user identifier; the path has no $select, so Graph returns the user's
        /// default property set.
        /// </summary>
        public const string constMsGraphUserEntry = "users/{0}";
        public const string constMsGraphUserDeviceEntry = "users/{0}";
        /// <summary>
        /// Page size value of the kind the {0} $top slot of the list templates expects.
        /// </summary>
        public const int constMsGraphUserPaging = 100;

        /// <summary>
        /// Same shape as the user list: {0} is the $top page size, and only devices synced from
        /// on-premises come back, with both the object id and the deviceId selected.
        /// </summary>
        public const string constMsGraphDeviceList = "devices/?$top={0}&$select=id,deviceId,displayName,onPremisesSyncEnabled,onPremisesSecurityIdentifier&$filter=onPremisesSyncEnabled eq true";
        public const string constMsGraphDeviceEntry = "devices/{0}";
        public const int constMsGraphDevicePaging = 100;

        /// <summary>
        /// Intune managed devices, restricted to Windows; the azureActiveDirectoryDeviceId field
        /// links each one to its directory device, and {0} is the $top page size.
        /// </summary>
        public const string constMsGraphManagedDeviceList = "deviceManagement/managedDevices?$top={0}&$select=id,azureActiveDirectoryDeviceId,deviceName,userPrincipalName,lastSyncDateTime&$filter=operatingSystem eq 'Windows'";

        /// <summary>
        /// Per-user query with {0} as the user: only Android, iOS and iPadOS managed devices, which
        /// keeps the mobile list apart from the Windows list above.
        /// </summary>
        public const string constMsGraphManagedMobileDeviceList = "users/{0}/managedDevices?$select=id,userId,deviceName,lastSyncDateTime&$filter=operatingSystem eq 'Android' or operatingSystem eq 'iOS' or operatingSystem eq 'iPadOS'";
        /// <summary>
        /// Single managed device by {0} id, with only the compliance, user, management state and
        /// last sync fields selected.
        /// </summary>
        public const string constMsGraphManagedDeviceEntry = "deviceManagement/managedDevices/{0}?$select=id,complianceState,userPrincipalName,userDisplayName,managementState,lastSyncDateTime";

        /// <summary>
        /// Same device path as above but with no $select, so the full managed device object is
        /// returned.
        /// </summary>
        public const string constMsGraphManagedDeviceAllEntry = "deviceManagement/managedDevices/{0}";

        /// <summary>
        /// Action path for a managed device sync; {0} is the managed device id.
        /// </summary>
        public const string constMsGraphManagedDeviceSyncDevice = "deviceManagement/managedDevices/{0}/syncDevice";

        /// <summary>
        /// Applications that Intune detected on the managed device {0}.
        /// </summary>
        public const string constMsGraphManagedDeviceDetectedApps = "deviceManagement/managedDevices/{0}/detectedApps";

        /// <summary>
        /// Fetches only operatingSystem for each of a user's managed devices, which is enough to
        /// count devices per platform.
        /// </summary>
        public const string constMsGraphManagedDeviceCount = "users/{0}/managedDevices?$select=operatingSystem";

        /// <summary>
        /// A user's managed devices with hardware identity fields: model, manufacturer and serial
        /// number.
        /// </summary>
        public const string constMsGraphManagedUserDeviceEntry = "users/{0}/managedDevices?$select=id,deviceName,model,operatingSystem,manufacturer,serialNumber";

        /// <summary>
        /// {0} is the managed device id and {1} is a further path segment appended after it.
        /// </summary>
        public const string constMsGraphManagedDeviceChangeManagedStatus = "deviceManagement/managedDevices/{0}/{1}";

        /// <summary>
        /// Bare managed devices collection path, with no paging or filter parameters.
        /// </summary>
        public const string constMsGraphTest = "deviceManagement/managedDevices";

        /// <summary>
        /// Lists the BitLocker recovery key entries whose deviceId equals {0}; the key text itself
        /// is not part of this list.
        /// </summary>
        public const string constMsGraphDeviceBitlockerRecoveryKey = "informationProtection/bitlocker/recoveryKeys?$filter=deviceId eq '{0}'";

        /// <summary>
        /// Reads one recovery key entry by {0} id and selects the key property.
        /// </summary>
        public const string constMsGraphDeviceBitlockerRecoveryKeyDetails = "informationProtection/bitlocker/recoveryKeys/{0}?$select=key";

        /// <summary>
        /// Device local credentials for the device {0}, limited to the credentials and the device
        /// name.
        /// </summary>
        public const string constMsGraphDeviceLAPS = "directory/deviceLocalCredentials/{0}?$select=credentials,deviceName";

        /// <summary>
        /// Temporary access pass methods of the user {0}.
        /// </summary>
        public const string constMsGraphTAP = "users/{0}/authentication/temporaryAccessPassMethods";

        public const int constMsGraphManagedDevicePaging = 100;

        /// <summary>
        /// Names of the result tables for Intune device details, per-user device counts and their
        /// details, and mobile device details.
        /// </summary>
        public const string constTableNameIntuneDeviceDetails = "intune-deviceInfo";
        public const string constTableNameIntuneUserDeviceCount = "intune-userDeviceCount";
        public const string constTableNameIntuneUserDeviceCountDetail = "intune-userDeviceCount-details";
        public const string constTableNameIntuneMobileDeviceDetails = "intune-mobile-deviceInfo";


        /// <summary>
        /// Kept so the scan node methods can open their own connections from the collector's main
        /// database connection.
        /// </summary>
        private readonly cDataHistoryCollector _collector;

        /// <summary>
        /// Registers the module for both the ActiveDirectory and the Intune origins, so one
        /// instance serves both sources.
        /// </summary>
        public cDataHistoryCollectorActiveDirectory(cDataHistoryCollector Collector) : base(Collector, new List<enumDataHistoryOrigin>() { enumDataHistoryOrigin.ActiveDirectory, enumDataHistoryOrigin.Intune }, constConnectorName, constLicenseId)
        {
            _collector = Collector;
        }
        /// <summary>
        /// Builds a new set on each call that holds only MobileDevice.
        /// </summary>
        public HashSet<enumFasdInformationClass> GetSupportedInformationClasses()
        {
            return new HashSet<enumFasdInformationClass>() { enumFasdInformationClass.MobileDevice };
        }

        /// <summary>
        /// Tick values below are 100-nanosecond units counted from this 1601-01-01 UTC base, the
        /// Windows FILETIME epoch that LDAP timestamps use.
        /// </summary>
        private static readonly DateTime BaseDateTime;
        private static readonly Int64 MinSqlDateTimeTicks = 0;
        private static readonly Int64 MaxSqlDateTimeTicks = 0;
        /// <summary>
        /// Fixes the tick range that can be stored: the lower bound is 1753-01-01, the earliest SQL
        /// Server datetime, and the upper bound is one day below DateTime.MaxValue.
        /// </summary>
        static cDataHistoryCollectorActiveDirectory()
        {
            BaseDateTime = new DateTime(1601, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // The cast binds to TotalMilliseconds, so the span is cut to whole milliseconds before
            // it is scaled to ticks. Example: 1601 to 1753 is 152*365 days plus 37 leap days,
            // which makes 55,517 days or 4,796,668,800,000 ms. Multiplied by 10,000 and plus one,
            // that gives 47,966,688,000,000,001.
            MinSqlDateTimeTicks = (Int64)(new DateTime(1753, 1, 1, 0, 0, 0, DateTimeKind.Utc) - BaseDateTime).TotalMilliseconds * TimeSpan.TicksPerMillisecond + 1;
            // Subtracting one day keeps the bound clear of DateTime.MaxValue before the span from
            // the base is taken.
            DateTime MaxSqlUtc = DateTime.SpecifyKind(DateTime.MaxValue, DateTimeKind.Utc) - new TimeSpan(1, 0, 0, 0);
            // The sub-millisecond part of MaxValue is lost by the cast, and the final minus one
            // keeps the bound strictly inside the range.
            MaxSqlDateTimeTicks = (Int64)(MaxSqlUtc - BaseDateTime).TotalMilliseconds * TimeSpan.TicksPerMillisecond - 1;
        }
        /// <summary>
        /// Nine attributes are read for each user; only userPrincipalName and mail map to database
        /// columns (upn_external and mail), while the others have a null DbName.
        /// </summary>
        public readonly List<cLdapPropertyInfo> UserMainProperties = new List<cLdapPropertyInfo>()
        {
            { new cLdapPropertyInfo(){ Name = "objectSid",             LdapType = enumLdapPropertyType.ldapSid,           DbName = null } },
            { new cLdapPropertyInfo(){ Name = "cn",                    LdapType = enumLdapPropertyType.ldapString,        DbName = null } },
            { new cLdapPropertyInfo(){ Name = "DistinguishedName",     LdapType = enumLdapPropertyType.ldapString,        DbName = null } },
            { new cLdapPropertyInfo(){ Name = "uSNChanged",            LdapType = enumLdapPropertyType.ldapTimeInterval,  DbName = null } },
            { new cLdapPropertyInfo(){ Name = "sAMAccountName",        LdapType = enumLdapPropertyType.ldapString,        DbName = null } },
            { new cLdapPropertyInfo(){ Name = "displayName",           LdapType = enumLdapPropertyType.ldapString,        DbName = null } },
            { new cLdapPropertyInfo(){ Name = "userPrincipalName",     LdapType = enumLdapPropertyType.ldapString,        DbName = "upn_external" } },
            { new cLdapPropertyInfo(){ Name = "userAccountControl",    LdapType = enumLdapPropertyType.ldapString,        DbName = null } },
            { new cLdapPropertyInfo(){ Name = "mail",                  LdapType = enumLdapPropertyType.ldapString,        DbName = "mail" } },
        };
        /// <summary>
        /// All six phone attributes feed the same phone column and are flagged Cumulative and
        /// Reverse.
        /// </summary>
        public readonly List<cLdapPropertyInfo> UserPhoneProperties = new List<cLdapPropertyInfo>()
        {
            { new cLdapPropertyInfo(){ Name = "telephoneNumber",     LdapType = enumLdapPropertyType.ldapPhone,           DbName = "phone", Cumulative=true, Reverse=true } },
            { new cLdapPropertyInfo(){ Name = "mobile",              LdapType = enumLdapPropertyType.ldapPhone,           DbName = "phone", Cumulative=true, Reverse=true } },
            { new cLdapPropertyInfo(){ Name = "ipPhone",             LdapType = enumLdapPropertyType.ldapPhone,           DbName = "phone", Cumulative=true, Reverse=true } },
            { new cLdapPropertyInfo(){ Name = "otherTelephone",      LdapType = enumLdapPropertyType.ldapPhone,           DbName = "phone", Cumulative=true, Reverse=true } },
            { new cLdapPropertyInfo(){ Name = "otherMobile",         LdapType = enumLdapPropertyType.ldapPhone,           DbName = "phone", Cumulative=true, Reverse=true } },
            { new cLdapPropertyInfo(){ Name = "otherIpPhone",        LdapType = enumLdapPropertyType.ldapPhone,           DbName = "phone", Cumulative=true, Reverse=true } },
        };
        /// <summary>
        /// The user list without displayName, userPrincipalName and mail; none of these six
        /// attributes maps to a column.
        /// </summary>
        public readonly List<cLdapPropertyInfo> ComputerMainProperties = new List<cLdapPropertyInfo>()
        {
            { new cLdapPropertyInfo(){ Name = "objectSid",             LdapType = enumLdapPropertyType.ldapSid,           DbName = null } },
            { new cLdapPropertyInfo(){ Name = "cn",                    LdapType = enumLdapPropertyType.ldapString,        DbName = null } },
            { new cLdapPropertyInfo(){ Name = "DistinguishedName",     LdapType = enumLdapPropertyType.ldapString,        DbName = null } },
            { new cLdapPropertyInfo(){ Name = "uSNChanged",            LdapType = enumLdapPropertyType.ldapTimeInterval,  DbName = null } },
            { new cLdapPropertyInfo(){ Name = "sAMAccountName",        LdapType = enumLdapPropertyType.ldapString,        DbName = null } },
            { new cLdapPropertyInfo(){ Name = "userAccountControl",    LdapType = enumLdapPropertyType.ldapString,        DbName = null } },
        };

        private readonly Dictionary<string, string> Domains = new Dictionary<string, string>();
        private readonly Dictionary<string, string> DomainsRev = new Dictionary<string, string>();

        private DateTime LastDomainsUpdate = DateTime.MinValue;
        private bool DomainsUpdateRunning = false;

        /// <summary>
        /// One graph client per tenant Guid, held in a plain Dictionary.
        /// </summary>
        private Dictionary<Guid, LORDALIX.MsGraph.cMsGraphBase> tenantGraphCache = new Dictionary<Guid, LORDALIX.MsGraph.cMsGraphBase>();

        /// <summary>
        /// Reads every scan row of the GetAdScanInfo statement into a dictionary keyed by scan
        /// name. Columns are read by position: 0 is the int ID, 1 the name, 2 the last run
        /// converted to UTC. The caller owns the connection, and it is not disposed here. Null
        /// means the statement is unknown, the call was cancelled, no reader came back or an outer
        /// error occurred. A row that fails to convert is logged and skipped, and the remaining
        /// rows are still returned.
        /// </summary>
        private async Task<Dictionary<string, cDbAdScanInfo>> GetLastAdScansAsync(cDbConnection Conn, cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token)
        {
            // MethodBase is looked up by reflection only when debug logging or performance logging
            // needs it.
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodInfo.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            if (cPerformanceLogger.IsActive && requestInfo != null)
            {
                if (CM == null) CM = MethodInfo.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created);
            }

            DateTime _startTime = DateTime.UtcNow;

            // This return sits before the try, so no SQL timing entry is written when the
            // statement is unknown.
            if (!DataHistorySqlHelper.GetWellKnownSqlStatement("GetAdScanInfo", out cDbQuery Query)) return null;

            Dictionary<string, cDbAdScanInfo> Retval = new Dictionary<string, cDbAdScanInfo>();
            int apiError = 0;
            try
            {
                // A cancelled token still runs the finally block, so the timing entry and the end
                // log are written.
                if (Token.IsCancellationRequested) return null;

                DbDataReader Reader = await DataHistorySqlHelper.GetTableResultAsync(Conn, Query, null, Token);
                if (Token.IsCancellationRequested) return null;
                if (Reader == null) return null;
                try
                {
                    if (Reader.HasRows)
                    {
                        while (await Reader.ReadAsync())
                        {
                            // Cancellation in the middle of the read drops the rows collected so
                            // far; the inner finally still closes the reader.
                            if (Token.IsCancellationRequested) return null;
                            try
                            {
                                cDbAdScanInfo Entry = new cDbAdScanInfo()
                                {
                                    ID = Reader.GetInt32(0),
                                    Name = Reader.GetString(1),
                                    LastRun = DataHistorySqlHelper.ConvertDBDateTimeToUTC(Reader.GetDateTime(2)),
                                };
                                // When two rows share a name, the later row wins.
                                if (Retval.ContainsKey(Entry.Name)) Retval[Entry.Name] = Entry;
                                else Retval.Add(Entry.Name, Entry);
                            }
                            catch (Exception e)
                            {
                                // A row error is recorded for the timing entry, but the dictionary
                                // is still returned.
                                apiError = e.HResult;
                                cLogManager.DefaultLogger.LogException(e, LogLevels.Error);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    apiError = e.HResult;
                    cLogManager.DefaultLogger.LogException(e, LogLevels.Error);
                }
                finally
                {
                    // Reached on every exit from the read loop, including early returns on
                    // cancellation.
                    Reader.Close();
                    Reader.Dispose();
                }
                return Retval;
            }
            catch (Exception e)
            {
                apiError = e.HResult;
                cLogManager.DefaultLogger.LogException(e, LogLevels.Error);
            }
            finally
            {
                // Query is always set here, because a missing statement returns before the try.
                if (DataHistorySqlHelper.LogSql) DataHistorySqlHelper.SaveSqlTimingEntry(Query.Name, _startTime, "", apiError, requestInfo?.requestName);

                if (cPerformanceLogger.IsActive && requestInfo != null)
                {
                    cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime);
                }
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }
            // Only reached when the outer catch has handled an exception.
            return null;
        }
        /// <summary>
        /// Runs RemoveAdScanInfo for a single scan ID on the caller's connection. The affected row
        /// count is ignored, errors are logged and not rethrown, and no SQL timing entry is
        /// written.
        /// </summary>
        private async Task RemoveAdScanEntryAsync(cDbConnection Conn, int ID, cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token)
        {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodInfo.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            if (cPerformanceLogger.IsActive && requestInfo != null)
            {
                if (CM == null) CM = MethodInfo.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created);
            }

            DateTime _startTime = DateTime.UtcNow;
            try
            {
                if (!DataHistorySqlHelper.GetWellKnownSqlStatement("RemoveAdScanInfo", out cDbQuery Query)) return;
                if (Token.IsCancellationRequested) return;
                Dictionary<string, object> Params = new Dictionary<string, object>() { { "ID", ID } };
                int? Cnt = await DataHistorySqlHelper.ExecuteAsync(Conn, Query, Params, requestInfo, Token);
            }
            catch (Exception E)
            {
                cLogManager.DefaultLogger.LogException(E, LogLevels.Error);
            }
            finally
            {
                if (cPerformanceLogger.IsActive && requestInfo != null)
                {
                    cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime);
                }
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }
        }
        /// <summary>
        /// Writes the scan's ID, name and last run through UpdateAdScanInfo and returns the int
        /// scalar the statement yields. Returns -1 when the statement is unknown, the token is
        /// cancelled or the call throws, so callers can tell a failure from a real ID.
        /// </summary>
        private async Task<int> UpdateAdScanEntryAsync(cDbConnection Conn, cDbAdScanInfo Entry, cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token)
        {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodInfo.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            if (cPerformanceLogger.IsActive && requestInfo != null)
            {
                if (CM == null) CM = MethodInfo.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created);
            }

            DateTime _startTime = DateTime.UtcNow;
            try
            {
                if (!DataHistorySqlHelper.GetWellKnownSqlStatement("UpdateAdScanInfo", out cDbQuery Query)) return -1;
                if (Token.IsCancellationRequested) return -1;
                Dictionary<string, object> Params = new Dictionary<string, object>() { { "ID", Entry.ID }, { "Name", Entry.Name }, { "LastRun", Entry.LastRun } };
                int ID = await DataHistorySqlHelper.GetScalarResultAsync<int>(Conn, Query, Params, requestInfo, Token);
                return ID;
            }
            catch (Exception E)
            {
                cLogManager.DefaultLogger.LogException(E, LogLevels.Error);
            }
            finally
            {
                if (cPerformanceLogger.IsActive && requestInfo != null)
                {
                    cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime);
                }
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }
            return -1;
        }
        /// <summary>
        /// Loads the stored nodes of one scan into a dictionary keyed by node name. It opens its
        /// own connection from the collector and disposes it when done. Columns are read by
        /// position: scan ID, name, fingerprint, invocation ID, then the last USN. As with the scan
        /// list, null signals an unknown statement, cancellation, a missing reader or an outer
        /// error, while a bad row is logged and skipped.
        /// </summary>
        private async Task<Dictionary<string, cDbAdScanNode>> GetLastAdScanNode(int ScanID, cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token)
        {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodInfo.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            if (cPerformanceLogger.IsActive && requestInfo != null)
            {
                if (CM == null) CM = MethodInfo.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created);
            }

            DateTime _startTime = DateTime.UtcNow;

            if (!DataHistorySqlHelper.GetWellKnownSqlStatement("GetAdScanNodes", out cDbQuery Query)) return null;

            Dictionary<string, object> Params = new Dictionary<string, object>() { { "ScanID", ScanID } };

            int apiError = 0;
            Dictionary<string, cDbAdScanNode> Retval = new Dictionary<string, cDbAdScanNode>();
            try
            {
                using (cDbConnection Conn = new cDbConnection(_collector.mainDbConnection))
                {
                    if (Token.IsCancellationRequested) return null;

                    DbDataReader Reader = await DataHistorySqlHelper.GetTableResultAsync(Conn, Query, Params, Token);
                    if (Token.IsCancellationRequested) return null;
                    if (Reader == null) return null;
                    try
                    {
                        if (Reader.HasRows)
                        {
                            while (await Reader.ReadAsync())
                            {
                                if (Token.IsCancellationRequested) return null;
                                try
                                {
                                    cDbAdScanNode Entry = new cDbAdScanNode()
                                    {
                                        ScanID = Reader.GetInt32(0),
                                        Name = Reader.GetString(1),
                                        Fingerprint = Reader.GetString(2),
                                        InvocationID = Reader.GetString(3),
                                    };
                                    // The USN is stored as a decimal column; a NULL value becomes
                                    // 0, so a node with no stored USN starts from zero.
                                    object d = Reader[4];
                                    if (d == null || d is DBNull) Entry.LastUSN = 0;
                                    else
                                    {
                                        decimal usn = (decimal)d;
                                        // Convert.ToUInt64 rounds the decimal and throws
                                        // OverflowException for negative values or values above
                                        // ulong.MaxValue; the row-level catch logs such rows and
                                        // skips them.
                                        Entry.LastUSN = Convert.ToUInt64(usn);
                                    }
                                    // A repeated name is overwritten only when its ScanID equals
                                    // the requested one; otherwise Add throws ArgumentException,
                                    // the row catch logs it and the first entry stays.
                                    if (Retval.ContainsKey(Entry.Name) && Entry.ScanID == ScanID) Retval[Entry.Name] = Entry;
                                    else Retval.Add(Entry.Name, Entry);
                                }
                                catch (Exception e)
                                {
                                    cLogManager.DefaultLogger.LogException(e, LogLevels.Error);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        cLogManager.DefaultLogger.LogException(e, LogLevels.Error);
                    }
                    finally
                    {
                        Reader.Close();
                        Reader.Dispose();
                    }
                }
                return Retval;
            }
            catch (Exception E)
            {
                apiError = E.HResult;
                cLogManager.DefaultLogger.LogException(E, LogLevels.Error);
            }
            finally
            {
                // Unlike the scan list, this timing entry also records the ScanID parameter.
                if (DataHistorySqlHelper.LogSql) DataHistorySqlHelper.SaveSqlTimingEntry(Query.Name, _startTime, Params, apiError, requestInfo?.requestName);

                if (cPerformanceLogger.IsActive && requestInfo != null)
                {
                    cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime);
                }
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }
            return null;
        }
        /// <summary>
        /// Upserts one node row through UpdateAdScanNode on a fresh connection from the collector.
        /// Any failure, including cancellation, only produces a log entry or a silent return, so a
        /// lost write shows up as an older LastUSN on the next read.
        /// </summary>
        private async Task UpdateAdScanNodeEntryAsync(cDbAdScanNode Node, cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token)
        {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodInfo.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            if (cPerformanceLogger.IsActive && requestInfo != null)
            {
                if (CM == null) CM = MethodInfo.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created);
            }

            DateTime _startTime = DateTime.UtcNow;
            try
            {
                if (!DataHistorySqlHelper.GetWellKnownSqlStatement("UpdateAdScanNode", out cDbQuery Query)) return;
                using (cDbConnection Conn = new cDbConnection(_collector.mainDbConnection))
                {
                    if (Token.IsCancellationRequested) return;
                    // LastUSN is sent as a decimal, the same type the read side expects in column
                    // 4.
                    Dictionary<string, object> Params = new Dictionary<string, object>() { { "ScanID", Node.ScanID }, { "Name", Node.Name }, { "Fingerprint", Node.Fingerprint }, { "InvocationId", Node.InvocationID }, { "LastUsn", Convert.ToDecimal(Node.LastUSN) } };

                    await DataHistorySqlHelper.ExecuteAsync(Conn, Query, Params, requestInfo, Token);
                }
            }
            catch (Exception E)
            {
                cLogManager.DefaultLogger.LogException(E, LogLevels.Error);
            }
            finally
            {
                if (cPerformanceLogger.IsActive && requestInfo != null)
                {
                    cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime);
                }
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }
        }
        /// <summary>
        /// Returns only the first value of the named attribute as text; further values of a
        /// multi-valued attribute are ignored. MaxLength cuts first, then the Cardinal of a
        /// matching entry in Props cuts again. Example: a 100-character value with MaxLength 64 and
        /// Cardinal 20 comes back as 20 characters. A missing or empty attribute, a null first
        /// value or an exception gives null; exceptions are logged at debug level with the
        /// attribute and object names.
        /// </summary>
        private static string GetStringFromLdapAttribute(SearchResultAttributeCollection Attributes, string Name, string ObjectName, int MaxLength = -1, Dictionary<string, cLdapPropertyInfo> Props = null)
        {
            try
            {
                if (Attributes.Contains(Name))
                {
                    DirectoryAttribute Attribute = Attributes[Name];
                    if ((Attribute != null) && (Attribute.Count > 0))
                    {
                        if (Attribute[0] == null) return null;
                        string retval = Attribute[0].ToString();
                        if ((MaxLength > 0) && (retval.Length > MaxLength)) retval = retval.Substring(0, MaxLength);
                        if (Props != null && Props.TryGetValue(Name, out cLdapPropertyInfo pt))
                        {
                            if ((pt.Cardinal > 0) && (retval.Length > pt.Cardinal)) retval = retval.Substring(0, pt.Cardinal);
                        }
                        return retval;
                    }
                }
            }
            catch (Exception E)
            {
                cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, string.Format("error getting LDAP property '{0}' for object '{1}'", Name, ObjectName));
                cLogManager.DefaultLogger.LogException(E, LogLevels.Debug);
            }
            return null;
        }
        /// <summary>
        /// First attribute value parsed with int.TryParse; text that is not a number or lies
        /// outside the Int32 range returns null. Example: "512" gives 512, while "4294967296" gives
        /// null.
        /// </summary>
        private static int? GetInt32FromLdapAttribute(SearchResultAttributeCollection Attributes, string Name, string ObjectName)
        {
            try
            {
                if (Attributes.Contains(Name))
                {
                    DirectoryAttribute Attribute = Attributes[Name];
                    if ((Attribute != null) && (Attribute.Count > 0))
                    {
                        if (Attribute[0] == null) return null;
                        string str = Attribute[0].ToString();
                        if (int.TryParse(str, out int retval)) return retval;
                    }
                }
            }
            catch (Exception E)
            {
                cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, string.Format("error getting LDAP property '{0}' for object '{1}'", Name, ObjectName));
                cLogManager.DefaultLogger.LogException(E, LogLevels.Debug);
            }
            return null;
        }
        /// <summary>
        /// Unsigned parse: "-1" or any value above 4294967295 returns null instead of throwing.
        /// </summary>
        private static uint? GetUInt32FromLdapAttribute(SearchResultAttributeCollection Attributes, string Name, string ObjectName)
        {
            try
            {
                if (Attributes.Contains(Name))
                {
                    DirectoryAttribute Attribute = Attributes[Name];
                    if ((Attribute != null) && (Attribute.Count > 0))
                    {
                        if (Attribute[0] == null) return null;
                        string str = Attribute[0].ToString();
                        if (uint.TryParse(str, out uint retval)) return retval;
                    }
                }
            }
            catch (Exception E)
            {
                cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, string.Format("error getting LDAP property '{0}' for object '{1}'", Name, ObjectName));
                cLogManager.DefaultLogger.LogException(E, LogLevels.Debug);
            }
            return null;
        }
        /// <summary>
        /// Covers values beyond the 32-bit range: "18446744073709551615" parses, while one more
        /// gives null. As in the other helpers, read errors are logged at debug level and yield
        /// null.
        /// </summary>
        private static ulong? GetUInt64FromLdapAttribute(SearchResultAttributeCollection Attributes, string Name, string ObjectName)
        {
            try
            {
                if (Attributes.Contains(Name))
                {
                    DirectoryAttribute Attribute = Attributes[Name];
                    if ((Attribute != null) && (Attribute.Count > 0))
                    {
                        if (Attribute[0] == null) return null;
                        string str = Attribute[0].ToString();
                        if (ulong.TryParse(str, out ulong retval)) return retval;
                    }
                }
            }
            catch (Exception E)
            {
                cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, string.Format("error getting LDAP property '{0}' for object '{1}'", Name, ObjectName));
                cLogManager.DefaultLogger.LogException(E, LogLevels.Debug);
            }
            return null;
        }
    }
}
