/*
 * Holds the data types the history collector passes around: status flags, list entries, UI status
 * messages, per-source identifiers of one entity, scan records, scan-time schedules and
 * per-request context. The main logic is in cScanTimeInfo, which turns a scan timing (time zone,
 * daily offset, interval) into a fixed grid of UTC points. It then lists the gaps since the last
 * scan as start/end pairs and maps a data range to an interval index on that grid.
 * cF4sdWebRequestInfo bundles what one web request carries: a composite id, the user, a culture
 * taken from the user's language, SQL timings and an optional support case logger.
 */
using LORDALIX.Logging;
using System;
using System.Collections.Generic;
using M42WebClient = LORDALIX.Matrix42.WebClient;
using LORDALIX.FASD.Base;
using System.Globalization;

namespace LORDALIX.DataHistoryProvider
{
    /// <summary>
    /// All four flags start false, so a new instance reports no configured source until a flag is
    /// set.
    /// </summary>
    public class cCollectorStatusInfo
    {
        public bool HasM42Config = false;
        public bool HasIntuneConfig = false;
        public bool HasMobileDeviceConfig = false;
        public bool HasCitrixConfig = false;
    }

    public class cDataHistoryInfoClassListEntry
    {
        public string Name { get; set; }
        public Guid id { get; set; }
        /// <summary>
        /// Returning Name means a string conversion, such as a list display, shows the entry's name
        /// instead of the type name.
        /// </summary>
        public override string ToString() { return Name; }
    }

    public class cDataHistoryUiStatusMessage
    {
        /// <summary>
        /// Factory that sets both fields in one call; Indent keeps its default of 0 only if the
        /// constructor is used directly.
        /// </summary>
        public static cDataHistoryUiStatusMessage Create(int Indent, string Message)
        {
            var obj = new cDataHistoryUiStatusMessage();
            obj.Indent = Indent;
            obj.Message = Message;
            return obj;
        }

        public int Indent = 0;
        public string Message;
    }

    internal class cDataHistoryUsageIdInfo
    {
        internal Guid Id;
        internal enumAccountType AccountType = enumAccountType.unknow;
        internal string account = null;
        internal string domain = null;
    }

    /// <summary>
    /// Holds the identifiers one entity has in the different sources. infoClass starts as Unknown
    /// and accountType as unknow, and the nullable and reference members stay null until a caller
    /// fills them.
    /// </summary>
    public class cF4sdConnectorIds
    {
        public Guid Id { get; set; }
        public enumFasdInformationClass infoClass { get; set; } = enumFasdInformationClass.Unknown;

        // M42WPM Stuff
        private int? privAgentId = null;
        private int? privAgentId2 = null;
        public int? agentId { get => privAgentId; set => privAgentId = value; }
        public int? agentId2 { get => privAgentId2; set => privAgentId2 = value; }
        public DateTime? lastSeenByAgent { get; set; } = null;
        public class localIdEntry
        {
            public int agentId;
            public DateTime lastSeenByAgent;
            public string account;
        }
        public List<localIdEntry> localAgentIds { get; set; } = null;

        public byte[] sid { get; set; } = null;
        public string name { get; set; } = null;
        public enumAccountType accountType { get; set; } = enumAccountType.unknow;

        // Microsoft Stuff
        public Guid tenantId { get; set; }
        public Guid intuneId { get; set; }
        public Guid azureDeviceId { get; set; }

        // Citrix
        [Obsolete]
        public string citrixTenantId { get; set; }
        [Obsolete]
        public int? citrixUserId { get; set; }

        public cDataHistoryCollector.cForeignUserInfo ForeignUserInfo = null;
    }

    public class cDataHistorySHistoryScanInfo
    {
        public Guid ID;
        public string Scan;
        public DateTime TimeFrom;
        public DateTime TimeTo;
    }

    /// <summary>
    /// LastScan is fixed at construction; NextScan and Intervals are filled by GetFirstScanTime and
    /// GetScanTime.
    /// </summary>
    public class cScanTimeInfo
    {
        public readonly DateTime LastScan;
        public DateTime? NextScan = null;
        /// <summary>
        /// Keyed by interval start with the interval end as value, so the pending gaps come out in
        /// time order.
        /// </summary>
        public SortedList<DateTime, DateTime> Intervals = new SortedList<DateTime, DateTime>();

        public cScanTimeInfo(DateTime LastScan)
        {
            this.LastScan = LastScan;
        }

        /// <summary>
        /// Returns the latest grid point at or before 'time' and adds to Intervals every interval
        /// that ends after LastScan. LastScan here is the parameter, not the field. On any
        /// exception it logs and returns DateTime.MaxValue.
        /// </summary>
        private DateTime privGetScanTimeIntervals(DateTime time, DateTime LastScan, cDataHistoryScanTiming Timing)
        {
            try
            {
                // This finds the most recent daily base at or before 'time'. The base is the local
                // midnight in Timing.Timezone plus Timing.Offset, turned back to UTC with the
                // offset of Timing.Timezone.
                DateTime todayBase = TimeZoneInfo.ConvertTimeFromUtc(time, Timing.Timezone);
                todayBase = todayBase.Date + Timing.Offset;
                todayBase = DateTime.SpecifyKind(todayBase - Timing.Timezone.GetUtcOffset(todayBase), DateTimeKind.Utc);
                while (todayBase > time) todayBase -= TimeSpan.FromDays(1);

                // how many intervals since the daily base
                double db = (time - todayBase).TotalMilliseconds / Timing.Interval.TotalMilliseconds;
                // Flooring keeps the point at or before 'time': with a 1 h interval and a 00:00
                // base, 10:30 gives 10.5, floored to 10, so the point is 10:00.
                db = Math.Floor(db);
                // last point in time
                var lastDataPointScanSchedule = todayBase + TimeSpan.FromMilliseconds(db * Timing.Interval.TotalMilliseconds);

                DateTime toDateTime = lastDataPointScanSchedule;
                DateTime fromDateTime = toDateTime - Timing.Interval;
                // Walks back one interval at a time. With point 10:00, a 1 h interval and LastScan
                // 07:15, it adds 09:00–10:00, 08:00–09:00 and 07:00–08:00. It stops at 07:00, so
                // the interval holding LastScan is included.
                while (LastScan < toDateTime)
                {
                    // SortedList.Add throws on a key already present, so calling this again on the
                    // same instance with overlapping ranges ends in the catch below.
                    Intervals.Add(fromDateTime, toDateTime);
                    toDateTime -= Timing.Interval;
                    fromDateTime = toDateTime - Timing.Interval;
                }

                return lastDataPointScanSchedule;
            }
            catch (Exception eX)
            {
                cLogManager.LogException(eX);
            }
            finally
            {
            }

            return DateTime.MaxValue;
        }

        public DateTime GetScanTime(DateTime time, cDataHistoryScanTiming Timing)
        {
            return privGetScanTimeIntervals(time, LastScan, Timing);
        }

        /// <summary>
        /// Passing now minus one interval as the last scan makes the loop add exactly one interval,
        /// the one ending at the latest grid point. NextScan is set to that point.
        /// </summary>
        public void GetFirstScanTime(cDataHistoryScanTiming Timing)
        {
            DateTime now = DateTime.UtcNow;
            NextScan = privGetScanTimeIntervals(now, now - Timing.Interval, Timing);
        }

        /// <summary>
        /// Returns how many intervals lie between the grid point nearest 'time' and the midpoint of
        /// the data range timeFrom–timeTo, rounded up. It returns -1 after logging an exception.
        /// </summary>
        public static int GetScanIntervalIndex(DateTime time, DateTime timeFrom, DateTime timeTo, cDataHistoryScanTiming Timing)
        {
            try
            {
                DateTime scanTimeUtc = TimeZoneInfo.ConvertTimeFromUtc(time, Timing.Timezone);
                scanTimeUtc = scanTimeUtc.Date + Timing.Offset;
                scanTimeUtc = DateTime.SpecifyKind(scanTimeUtc - Timing.Timezone.GetUtcOffset(scanTimeUtc), DateTimeKind.Utc);
                double db = (time - scanTimeUtc).TotalMilliseconds / Timing.Interval.TotalMilliseconds;
                // Rounding, unlike the flooring above, picks the nearest grid point, so 10:10 with
                // a 1 h interval maps to 10:00. There is no day step-back here.
                db = Math.Round(db);
                int l = Convert.ToInt32(db);
                scanTimeUtc = scanTimeUtc.AddMilliseconds(l * Timing.Interval.TotalMilliseconds);

                var scanDataTime = timeFrom.AddTicks((timeTo - timeFrom).Ticks / 2);
                db = (scanTimeUtc - scanDataTime).TotalMilliseconds / Timing.Interval.TotalMilliseconds;
                // With scan point 10:00 and a 1 h interval, a range of 08:00–09:00 (midpoint
                // 08:30) gives 1.5, rounded up to 2. A range of 09:00–10:00 gives 0.5, rounded up
                // to 1.
                db = Math.Ceiling(db);
                int k = Convert.ToInt32(db);
                return k;
            }
            catch (Exception eX)
            {
                cLogManager.LogException(eX);
            }

            return -1;
        }
    }

    public class cF4sdWebRequestInfo
    {
        public readonly String requestName;
        public readonly string id = null;
        public readonly DateTime created = DateTime.UtcNow;
        public readonly cF4sdUserInfo userInfo = null;
        public readonly CultureInfo Culture = null;

        public M42WebClient.cM42WebClient M42WebClient = null;

        public int SqlDuration = 0;
        public List<(string sql, int duration)> SqlDurations
        {
            get
            {
                // The list is created on first read, so a request that never logs SQL allocates
                // none.
                if (privSqlDurations == null) privSqlDurations = new List<(string sql, int duration)>();
                return privSqlDurations;
            }
        }
        private List<(string sql, int duration)> privSqlDurations {get; set; } = null;

        /// <summary>
        /// The support case log the connectors write the steps of this request to.
        /// </summary>
        public ISupportCaseLogWriter SupportCaseLogger { get; private set; } = null;

        public void AssignSupportCaseLogger(ISupportCaseLogWriter Logger)
        {
            SupportCaseLogger = Logger;
        }
    

        public cF4sdWebRequestInfo(String requestName, String id, cF4sdUserInfo userInfo = null)
        {
            try
            {
                this.requestName = requestName;
                // The stored id always starts with the request name, for example "search-42" for
                // request "search" and id "42".
                this.id = requestName + "-" + id;
                this.userInfo = userInfo;
                if (!string.IsNullOrEmpty(userInfo?.Language))
                {
                    // An unrecognised language tag is swallowed, and Culture stays null.
                    try { Culture = CultureInfo.GetCultureInfoByIetfLanguageTag(userInfo.Language); } catch { }
                }

                if (cLogManager.DefaultLogger.IsDebug) cLogManager.LogEntry("authentication user language: " + userInfo?.Language + ", user culture: " + Culture?.Name, LogLevels.Debug);
            }
            catch (Exception eX)
            {
                cLogManager.LogException(eX);
            }
        }
    }
}
