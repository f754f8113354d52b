/*
 * Defines the abstract base for modules that a data history collector uses to scan sources and
 * answer table, selection, write and token requests for one or more origins. Each instance keeps a
 * back-reference to its collector, its origin list, a name and a license id parsed from text.
 * Subclasses must implement scan timing and scanning, and most other members are virtual defaults
 * that return null, false, -1, 0, an empty list or their input. A shared helper derives the next
 * scan time from the collector's stored last scan. AddTableResultVirtualSuccessorTasks picks the
 * tables this module handles and reports as late, starts their virtual result query without
 * awaiting it, and registers that task in SuccessorCache under the cache id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using LORDALIX.FASD.Base;
using System.Reflection;
using LORDALIX.Logging;

namespace LORDALIX.DataHistoryProvider
{
	public abstract class cDataHistoryCollectorModule
	{
		public cDataHistoryCollector Collector { get; protected set; }

		/// <summary>
		/// The single-origin constructor wraps its origin in a new list, while the list constructor
		/// stores the caller's list reference itself. AddTableResultVirtualSuccessorTasks matches
		/// table origins against this list.
		/// </summary>
		public readonly List<enumDataHistoryOrigin> Origins;

		public readonly string Name = "";
		public readonly Guid LicenseId = Guid.Empty;

		public cDataHistoryCollectorModule(cDataHistoryCollector Collector, enumDataHistoryOrigin Origin, string Name, string LicenseId)
		{
			this.Name = Name;

			// The TryParse result is ignored, so a null or malformed string leaves LicenseId as
			// Guid.Empty instead of throwing.
			Guid.TryParse(LicenseId, out this.LicenseId);

			this.Collector = Collector;
			this.Origins = new List<enumDataHistoryOrigin>() { Origin };
		}

		public cDataHistoryCollectorModule(cDataHistoryCollector Collector, List<enumDataHistoryOrigin> Origin, string Name, string LicenseId)
		{
			this.Name = Name;

			Guid.TryParse(LicenseId, out this.LicenseId);

			this.Collector = Collector;
			this.Origins = Origin;
		}

		public override string ToString()
		{
			return Name;
		}

		public abstract Task<cScanTimeInfo> GetScanTimeInfoAsync(cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token);

		/// <summary>
		/// Shared helper for subclasses: it looks up the last scan under ScanName through the
		/// collector and computes the next scan from it using ScanTiming.
		/// </summary>
		public async Task<cScanTimeInfo> GetScanTimeInfoAsync(cDataHistoryScanTiming ScanTiming, string ScanName, cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token)
		{
			MethodBase CM = null;

			// The method reference is captured only when debug or performance logging is active,
			// and the finally block reuses it to close the same log entries.
			if (cLogManager.DefaultLogger.IsDebug)
			{
				CM = MethodInfo.GetCurrentMethod();
				cLogManager.LogMethodBegin(CM);
			}

			if (cPerformanceLogger.IsActive && (requestInfo != null))
			{
				if (null == CM) CM = MethodInfo.GetCurrentMethod();
				cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created);
			}

			DateTime _startTime = DateTime.UtcNow;

			DateTime? LastScan = await Collector.GetLastScanTime(ScanName, requestInfo, LogDeep + 1, Token);

			// A stored value of 1970-01-01 00:00 UTC is handled like a missing value, so both
			// cases return null rather than a cScanTimeInfo.
			if (!LastScan.HasValue || (LastScan == new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc))) return null;

			cScanTimeInfo retVal = new cScanTimeInfo(LastScan.Value);

			try
			{
				// If GetScanTime throws, the exception is only logged and retVal is still returned
				// with NextScan left as the constructor set it.
				retVal.NextScan = retVal.GetScanTime(DateTime.UtcNow, ScanTiming);
			}
			catch (Exception E)
			{
				cLogManager.LogException(E);
			}
			finally
			{
				if (cPerformanceLogger.IsActive && (requestInfo != null))
				{
					cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime);
				}

				if (null != CM) cLogManager.LogMethodEnd(CM);
			}

			return retVal;
		}

		public abstract Task<bool> DoScanAsync(bool Always, bool Rescan, cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token, bool EnhancedDebug = false);

		/// <summary>
		/// Default: returns null when IdEntry.sid is null, otherwise a one-element list holding
		/// IdEntry.Id. The await only satisfies the async signature.
		/// </summary>
		public virtual async Task<List<object>> GetIds(cF4sdConnectorIds IdEntry, enumFasdInformationClass InfoClass, cF4sdWebRequestInfo requestInfo, int LogDeep)
		{
			await Task.CompletedTask;

			if (null == IdEntry.sid) return null;

			return new List<object>() { IdEntry.Id };
		}

		public virtual bool UseForeignUserIds() { return false; }

		/// <summary>
		/// Default returns the same IDs list instance, unfiltered.
		/// </summary>
		public virtual List<object> GetFilterValues(List<object> IDs, enumFasdInformationClass InfoClass) { return IDs; }

		public virtual async Task<List<string>> GetQuickActionList()
		{
			await Task.CompletedTask;

			List<string> result = new List<string>();
			return result;
		}

		/// <summary>
		///     Provides the information whether the table provided could be late/... 
		/// </summary>
		public virtual bool CheckIfLateDelivery(cDataHistoryConfigTable Table)
		{
			// Because this default is false, AddTableResultVirtualSuccessorTasks selects no tables
			// unless a subclass overrides it.
			return false;
		}

		public void AddTableResultVirtualSuccessorTasks(List<cDataHistoryConfigTable> Tables, Dictionary<enumFasdInformationClass, cF4sdConnectorIds> Identities, DateTime RefTime, int MaxAge, List<long> UsageInfo, Guid CacheId, cF4sdWebRequestInfo requestInfo, int LogDeep)
		{
			MethodBase CM = null;

			if (cLogManager.DefaultLogger.IsDebug)
			{
				CM = MethodInfo.GetCurrentMethod();
				cLogManager.LogMethodBegin(CM);
			}

			if (cPerformanceLogger.IsActive && (requestInfo != null))
			{
				if (null == CM) CM = MethodInfo.GetCurrentMethod();
				cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created);
			}

			DateTime _startTime = DateTime.UtcNow;
			try
			{
				List<string> TableNames = new List<string>();
				List<cDataHistoryConfigTable> ReqTables = new List<cDataHistoryConfigTable>();

				foreach (cDataHistoryConfigTable CfT in Tables)
				{
					// A table is taken only if its parent cluster's origin belongs to this module
					// and the module reports it as a late delivery.
					if (!Origins.Contains(CfT.ParentCluster.Origin)) continue;
					if (!CheckIfLateDelivery(CfT)) continue;

					ReqTables.Add(CfT);
					TableNames.Add(CfT.Name);
				}

				if (TableNames.Count > 0)
				{
					// The CancellationTokenSource is not stored, so nothing in this method can
					// cancel the token it hands out.
					CancellationToken Token = (new CancellationTokenSource()).Token;

					// The task is started but not awaited, with instantly set to false. Its result
					// is collected later through SuccessorCache.
					var ResultTask = GetTableResultsVirtualAsync(ReqTables, Identities, RefTime, MaxAge, false, CacheId, Token, requestInfo, LogDeep + 1);

					// The cache entry ties the running task to CacheId and the selected table
					// names, together with the caller's UsageInfo.
					SuccessorCache.AddTask(CacheId, TableNames, ResultTask, UsageInfo, Token);
				}
			}
			catch (Exception E)
			{
				// Failures while selecting or registering are logged and not rethrown, so the
				// caller gets no signal that no task was added.
				cLogManager.LogException(E);
			}
			finally
			{ 
				if (cPerformanceLogger.IsActive && (requestInfo != null))
				{
					cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime);
				}

				if (null != CM) cLogManager.LogMethodEnd(CM);
			}
		}

		public virtual async Task<List<cF4SDHealthCardRawData.cHealthCardTable>> GetTableResultsVirtualAsync(List<cDataHistoryConfigTable> Tables, Dictionary<enumFasdInformationClass, cF4sdConnectorIds> Identities, DateTime RefTime, int MaxAge, bool instantly, Guid? CacheId, CancellationToken Token, cF4sdWebRequestInfo requestInfo, int LogDeep)
		{
			await Task.CompletedTask;

			// The default has no virtual tables and returns null. Subclasses that report late
			// delivery need to override this.
			return null;
		}

		public virtual async Task<List<cF4SDHealthCardRawData.cHealthCardDetailsTable>> GetDetailsTableResultsVirtualAsync(List<cDataHistoryConfigTable> Tables, Dictionary<enumFasdInformationClass, cF4sdConnectorIds> Identities, DateTime RefTime, int MaxAge, CancellationToken Token, cF4sdWebRequestInfo requestInfo, int LogDeep)
		{
			await Task.CompletedTask;

			return null;
		}

		public virtual async Task<long> GetSelectionTableResultCountAsync(cDataHistoryConfigTable Table, List<cF4sdIdentityEntry> Identities, string search, cF4sdWebRequestInfo requestInfo, CancellationToken Token, bool resetFilter = false, List<string> filterParams = null)
		{
			await Task.CompletedTask;

			// -1 is the default count when a module does not override selection counting.
			return -1;
		}

		public virtual async Task<cF4SDHealthCardRawData.cHealthCardTable> GetSelectionTableResultAsync(cDataHistoryConfigTable Table, List<cF4sdIdentityEntry> Identities, string search, int PageSize, int Page, cF4sdWebRequestInfo requestInfo, CancellationToken Token, bool resetFilter = false, List<string> filterParams = null)
		{
			await Task.CompletedTask;

			return null;
		}

		public virtual async Task<bool> ValidateMainTablesAsync(cDbConnection DbConn, cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token) 
		{
			await Task.CompletedTask;
			// Default treats the main tables as valid.
			return true; 
		}
		public virtual async Task<bool> ColumnUpatePostProcessingAsync(cDbConnection DbConn, cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token) 
		{ 
			await Task.CompletedTask;
			// Default reports false from post-processing.
			return false;
		}

		public virtual void TablePostConfig(cDataHistoryConfigTable Table) { }

		public virtual async Task<bool> WritePropertyAsync(cF4SDWriteParameters PropertiesToWrite, cF4sdWebRequestInfo requestInfo, CancellationToken Token) 
		{
			await Task.CompletedTask;
			return false; 
		}

		public virtual async Task<cF4SdUserInfoChange> ValidateTokenAsync(cF4SDTokenRegistration TokenRegistration, cF4sdWebRequestInfo RequestInfo, int LogDeep, CancellationToken Token)
		{
			await Task.CompletedTask;
			return null;
		}

		public virtual async Task<cF4SDAdditionalUserInfo> GetAdditionalUserInfo(enumAdditionalAuthentication Type, cF4sdWebRequestInfo RequestInfo, int LogDeep, CancellationToken Token)
		{
			await Task.CompletedTask;
			return null;
		}

		public virtual async Task<int> ValidateTokenInfo(cDataHistoryCollectorTokenCache.cTokenInfo tokenInfo)
		{
			await Task.CompletedTask;
			// Default returns 0 for any token info.
			return 0;
		}

	}
}
