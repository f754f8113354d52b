/*
 * Provides the NXQL collector module. It turns column configuration into NXQL query text by
 * filling placeholders in a template. It looks up a computer's or user's engine and id pair in the
 * main SQL database. It runs scheduled scans interval by interval: columns are validated once per
 * instance, then each interval is collected under its own scan history record. For virtual tables
 * it runs cached historic SQL results and a live collection of today's window in parallel, then
 * merges today's values in front of the cached ones. DoScanAsync sets LastValidationResults and
 * DoScanIntervalAsync reads it. The [engine, id] list from GetIds becomes the filter for both the
 * cache lookup and the daily collection.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

using LORDALIX.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using LORDALIX.FASD.Base;
using System.Reflection;

namespace LORDALIX.DataHistoryProvider
{
	/// <summary>
	/// Connector module for the NXQL origin. The name and license constants below are handed to the
	/// base constructor together with that origin.
	/// </summary>
	public class cDataHistoryCollectorNxql : cDataHistoryCollectorModule
	{
		public const string constConnectorName = "Nexthink NXQL conntector";
		public const string constLicenseId = "51EA7764-3AD3-4F90-89DB-DEB0C60D655C";

		/// <summary>
		/// Null until the first DoScanAsync runs the column validator. This class never resets it,
		/// so later scans reuse it. DoScanIntervalAsync passes whatever value it holds to the data
		/// collector.
		/// </summary>
		public cNxqlColumnsValidationResult LastValidationResults = null;

		public cDataHistoryCollectorNxql(cDataHistoryCollector Collector)
			: base(Collector, enumDataHistoryOrigin.NexthinkNxql, constConnectorName, constLicenseId)
		{
		}

		/// <summary>
		/// Does the given configuration entry represent an NXQL result column ?
		/// </summary>
		/// <param name="Entry"></param>
		/// <returns></returns>
		public static bool IsNxqlColumn(cDataHistoryConfigColumnBase Entry)
		{
			// Any entry that matches none of these types, including a null entry, returns false,
			// because the is-test fails on null.
			if (Entry is cDataHistoryConfigColumnNxtAction) return true;
			if (Entry is cDataHistoryConfigColumnNxtCampaign) return true;
			if (Entry is cDataHistoryConfigColumnNxtCategory) return true;
			if (Entry is cDataHistoryConfigColumnNxtScore) return true;
			if (Entry is cDataHistoryConfigColumnNxtCompute) return true;
			if (Entry is cDataHistoryConfigColumn) return true;

			return false;
		}

		/// <summary>
		/// Get a nxql timing value, 'now' if no time is given
		/// </summary>
		/// <param name="time"></param>
		/// <param name="isLeft"></param>
		/// <returns></returns>
		private static string GetTimeFilter(DateTime? time, bool isLeft)
		{
			// A missing bound is rendered as the NXQL keyword now, so a null From or To leaves
			// that end of the between clause open at the current time.
			if (time == null) return "now";

			DateTime _time = time.Value;

			// truncate time to full seconds at first
			_time = _time.AddTicks(-(_time.Ticks % TimeSpan.TicksPerSecond));

			if (isLeft)
				_time.AddSeconds(-1);

			// The space between date and time becomes '@'. Each bound is then a single
			// yyyy-MM-dd@HH:mm:ss token, so the between clause sees exactly two arguments.
			string _dtStr = string.Format("{0:yyyy-MM-dd HH:mm:ss}", _time);
			_dtStr = _dtStr.Replace(' ', '@');

			return _dtStr;
		}

		/// <summary>
		/// Combines both bounds, for example "(between &lt;from&gt; now)" when To is null.
		/// </summary>
		private static string GetTimeFilter(DateTime? From, DateTime? To)
		{
			string fromDisplay = GetTimeFilter(From, true);

			string toDisplay = GetTimeFilter(To, false);

			return string.Format("(between {0} {1})", fromDisplay, toDisplay);
		}

		/// <summary>
		/// Custom names are quoted: embedded double quotes are doubled and the whole name is
		/// wrapped as #"…". For example, my"col becomes #"my""col". Non-custom names are returned
		/// unchanged.
		/// </summary>
		private static string GetNxqlColumnName(string Column, bool isCustom)
		{
			string _name = Column;

			if (isCustom)
			{
				_name = Column.Replace("\"", "\"\"");
				_name = "#\"" + _name + "\"";
			}

			return _name;
		}

		/// <summary>
		/// Gets the NXQL column name to be used as the result column name on behalf of temporary result column names
		/// </summary>
		/// <param name="Entry"></param>
		/// <returns></returns>
		public static string GetNxqlColumnName(cDataHistoryConfigColumnBase Entry)
		{
			// Query-side name: custom kinds are quoted, then the name is wrapped with its source
			// table when one is set. For example, an action A/V on table device becomes (device
			// #"action:A/V").
			string _name = GetNxqlColumnName2(Entry, true);

			if (!string.IsNullOrEmpty(Entry.SourceTable))
				_name = "(" + Entry.SourceTable + " " + _name + ")";

			return _name;
		}

		/// <summary>
		/// Gets the name of the result column after the NXQL engine processed the query
		/// </summary>
		/// <param name="Entry"></param>
		/// <returns></returns>
		public static string GetNxqlColumnResultName(cDataHistoryConfigColumnBase Entry)
		{
			// Result-side name as it appears after the engine ran the query. It is unquoted,
			// lower-cased, has any leading '*' stripped and is prefixed by the table. For example,
			// category source *Category on table Device becomes device/category.
			string _name = GetNxqlColumnName2(Entry, false).ToLowerInvariant();

			// remove leading '*' that indicates temporary result value
			if (_name.StartsWith("*"))
				_name = _name.Remove(0, 1);

			// add source table prefix
			if (!string.IsNullOrEmpty(Entry.SourceTable))
				_name = Entry.SourceTable.ToLowerInvariant() + "/" + _name;

			return _name;
		}

		/// <summary>
		/// NXQL result column naming convention changed after NXQL engine has processed the query
		/// 
		///  column name := ['(' table_name ' ' ] name_column ')']
		/// </summary>
		/// <param name="Entry"></param>
		/// <param name="withCustom"></param>
		/// <returns></returns>
		private static string GetNxqlColumnName2(cDataHistoryConfigColumnBase Entry, bool withCustom)
		{
			// Picks the naming pattern from the entry's runtime type, and an unknown type yields
			// null. The specific column types are tested before cDataHistoryConfigColumn; if they
			// derive from it, moving that test up would send them to the plain-name branch.
			if (Entry is cDataHistoryConfigColumnNxtAction _action)
			{
				return GetNxqlColumnName("action:" + _action.ActionName + "/" + _action.ValueName, withCustom);
			}

			if (Entry is cDataHistoryConfigColumnNxtScore _score)
			{
				// Example: score S, value V with IsPayload set gives score:S/V/payload.
				return GetNxqlColumnName("score:" + _score.ScoreName + "/" + _score.ValueName + (_score.IsPayload ? "/payload" : ""), withCustom);
			}

			if (Entry is cDataHistoryConfigColumnNxtCategory _category)
			{
				// source name should be the temporary name (i.e. *Category or *#Name), so we should not add hardcoded category mapping
				return GetNxqlColumnName(_category.SourceName, withCustom);
			}

			// Campaign value can be a number: user/1, or can be a text criterion: user/#Name
			if (Entry is cDataHistoryConfigColumnNxtCampaign _campaign)
			{
				// Text mode appends " (text)". For example, campaign C value user gives
				// campaign:C/user (text), which is then quoted as a custom name.
				string _campaignMode = ""; if (_campaign.AsText) _campaignMode = " (text)";
				return GetNxqlColumnName("campaign:" + _campaign.CampaignName + "/" + _campaign.ValueName + _campaignMode, withCustom);
			}

			// Computed columns always pass false for quoting, so they keep the raw SourceName in
			// both query and result naming.
			if (Entry is cDataHistoryConfigColumnNxtCompute _compute)
			{
				// only use _compute.SourceName, because engine computes the results in place and stores the result to the column that is tagged by the SourceName (cannot use *ComputedColumn)
				return GetNxqlColumnName(_compute.SourceName, false);
			}

			if (Entry is cDataHistoryConfigColumn _col)
			{
				return GetNxqlColumnName(_col.SourceName, false);
			}

			return null;
		}

		/// <param name="NxqlQuery"></param>
		/// <param name="Class"></param>
		/// <param name="KeyValues"></param>
		/// <param name="KeyColumns"></param>
		/// <param name="Limit"></param>
		/// <param name="From">null value will result in 'now'</param>
		/// <param name="To"></param>
		/// <param name="Columns"></param>
		/// <param name="TableName"></param>
		/// <returns>A NXQL query</returns>
		public static string getNxqlStatement(string NxqlQuery, enumFasdInformationClass Class, List<object> KeyValues, List<cDataHistoryConfigColumnBase> KeyColumns, uint Limit, DateTime? From, DateTime? To, List<cDataHistoryConfigColumnBase> Columns, string TableName)
		{
			// Fills the template placeholders #Columns#, #KeyFilter#, #Limit#, #TimeFilter# and
			// #Compute#. Any exception is logged and the method returns null, and so does a query
			// with neither a usable column nor a usable key column.
			try
			{
				string _sLimit = "";
				// Produces "(limit N)", for example Limit 50 gives (limit 50). Limit 0 gives
				// (limit 0).
				if (Limit >= 0)
					_sLimit = string.Format("(limit {0})", Limit);


				string _sTimeFilter = GetTimeFilter(From, To);

				string _sKeyFilter = "";
				// Only the first key value is used, converted to long. With key 42 in a user
				// cluster this yields (where user (eq id (identifier "42"))). A non-numeric value,
				// or an empty KeyColumns list with values present, throws and ends in the catch
				// below.
				if (KeyColumns != null && KeyValues != null && KeyValues.Count > 0)
				{
					var KeyValue = Convert.ToInt64(KeyValues[0]);
					string _devId = "device";

					// Any missing link in the parent chain makes the comparison false, so the
					// filter falls back to device.
					if (KeyColumns[0]?.ParentTable?.ParentTable?.ParentCluster?.InformationClass == enumFasdInformationClass.User)
						_devId = "user";

					_sKeyFilter = string.Format("(where {0} (eq id (identifier \"{1}\")))", _devId, KeyValue);
				}

				string _sColumns = "";
				string _sComputedColumns = "";
				// Deduplicates by the final query text, table prefix included. The first entry
				// with a given name decides whether it lands in the normal or the computed group.
				var _lstCols = new HashSet<string>();
				foreach (cDataHistoryConfigColumnBase Entry in Columns)
				{
					// cannot dynamically get static values
					if (Entry is cDataHistoryConfigColumn _ce && _ce.SourceType == eDataHistoryQueryType.Static) continue;

					var _col = GetNxqlColumnName(Entry);

					if (_col == null)
						continue;

					// must not select doupled columns
					if (_lstCols.Contains(_col))
						continue;

					_lstCols.Add(_col);

					// separate normal columns and columns that should be computed by the engine
					if (Entry is cDataHistoryConfigColumnNxtCompute)
					{
						if (_sComputedColumns != "") _sComputedColumns += " ";
						_sComputedColumns += _col;
					}
					else
					{
						if (_sColumns != "") _sColumns += " ";
						_sColumns += _col;
					}
				}

				// When no normal column survives (all static, unresolved or compute-only), the
				// first non-static key column is selected so the column list is never empty. If
				// there is none, the method logs a warning and returns null.
				if (_sColumns == "")
				{
					cDataHistoryConfigColumnBase _keyCol = null;
					if (KeyColumns != null)
					{
						foreach (cDataHistoryConfigColumnBase Entry in KeyColumns)
						{
							// cannot dynamically get static values
							if (Entry is cDataHistoryConfigColumn _ce2 && _ce2.SourceType == eDataHistoryQueryType.Static) continue;
							_keyCol = Entry;
							break;
						}
					}

					if (_keyCol == null)
					{
						cLogManager.LogEntry("The NXQL query with table name " + TableName + " has no valid columns nor a valid key column", LogLevels.Warning);
						return null;
					}

					_sColumns = GetNxqlColumnName(_keyCol);
				}

				// The joined names become one parenthesised list, for example "(a b)".
				_sColumns = "(" + _sColumns + ")";

				if (!string.IsNullOrEmpty(_sComputedColumns)) _sComputedColumns = "(compute " + _sComputedColumns + ")";

				// Every placeholder is replaced even when its value is empty, so an unused key
				// filter or compute clause simply disappears. A template that lacks a placeholder
				// just ignores that value.
				string _qry = NxqlQuery.Replace("#Columns#", _sColumns);
				_qry = _qry.Replace("#KeyFilter#", _sKeyFilter);
				_qry = _qry.Replace("#Limit#", _sLimit);
				_qry = _qry.Replace("#TimeFilter#", _sTimeFilter);
				_qry = _qry.Replace("#Compute#", _sComputedColumns);

				return _qry;
			}
			catch (Exception tr)
			{
				cLogManager.LogException(tr);
			}
			finally
			{ }

			return null;
		}

		public override async Task<List<object>> GetIds(cF4sdConnectorIds IdEntry, enumFasdInformationClass InfoClass, cF4sdWebRequestInfo requestInfo, int LogDeep)
		{
			// Method tracing happens only at debug level, and performance timing only when that
			// logger is active and a request is given. The same MethodBase is reused for the end
			// entries in finally.
			MethodBase CM = null; if (cLogManager.DefaultLogger.IsDebug) { CM = MethodBase.GetCurrentMethod(); cLogManager.LogMethodBegin(CM); }
			if (cPerformanceLogger.IsActive && requestInfo != null) { if (CM == null) CM = MethodBase.GetCurrentMethod(); cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created); }
			DateTime _startTime = DateTime.UtcNow;

			// An empty list means no identity. Callers treat anything with fewer than two entries
			// (engine, id) as unusable.
			var _retVal = new List<object>();

			try
			{
				// get the connector object, giving an identification of a device
				Dictionary<string, object> Params; string QuerName;
				// Computers are looked up by upper-cased name and users by SID. Any other class
				// returns the empty list without touching the database.
				switch (InfoClass)
				{
					case enumFasdInformationClass.Computer:
						Params = new Dictionary<string, object>() { { "NAME", IdEntry.name.ToUpperInvariant() } };
						QuerName = "FindNxtIdsComputer";
						break;

					case enumFasdInformationClass.User:
						Params = new Dictionary<string, object>() { { "SID", IdEntry.sid } };
						QuerName = "FindNxtIdsUser";
						break;

					default:
						return _retVal;
				}

				// The statement is resolved by name. An unknown name returns the empty list.
				if (!DataHistorySqlHelper.GetWellKnownSqlStatement(QuerName, out var Query))
					return _retVal;

				// Carries the exception HResult into the timing entry; it stays 0 when no
				// exception escapes the block.
				int sqlerror = 0;
				var sqlStartTime = DateTime.UtcNow;
				try
				{
					// If the connection cannot be opened, the error is logged and the empty list
					// returned.
					using (var Conn = new cDbConnection(Collector.mainDbConnection))
					{
						if (!Conn.IsOpen)
						{
							cLogManager.LogEntry("Could not open main sql database '" + Collector.mainDbConnection.Database + "', aborting saving NXQL column validation result", LogLevels.Error);
							return _retVal;
						}

						// Only the first row is read: column 0 as the engine string and column 1
						// as the int64 id, returned as [engine, id]. A null reader, no rows or a
						// type mismatch fall through without a result.
						using (var Reader = await DataHistorySqlHelper.GetTableResultAsync(Conn, Query, Params, CancellationToken.None))
						{
							if (Reader == null) return _retVal;

							try
							{
								if (Reader.HasRows)
								{
									if (await Reader.ReadAsync())
									{
										try
										{
											string Engine = Reader.GetString(0);
											long NxtId = Reader.GetInt64(1);
											return new List<object>() { Engine, NxtId };
										}
										catch (Exception E)
										{
											cLogManager.DefaultLogger.LogException(E);
										}
									}
								}
							}
							catch (Exception E)
							{
								cLogManager.DefaultLogger.LogException(E);
							}
						}
					}
				}
				catch (Exception E)
				{
					sqlerror = E.HResult;
					cLogManager.LogException(E);
				}
				finally
				{
					// Runs in finally, so the timing entry is written even when a row was returned
					// from inside the block.
					if (DataHistorySqlHelper.LogSql)
						DataHistorySqlHelper.SaveSqlTimingEntry(Query.Name, sqlStartTime, Params, sqlerror, requestInfo?.requestName);
				}

				// Reached only when the block above produced no row. It runs the same statement
				// with the same parameters on a fresh connection and writes no timing entry.
				using (var Conn = new cDbConnection(Collector.mainDbConnection))
				{
					if (!Conn.IsOpen)
					{
						cLogManager.LogEntry("Could not open main sql database '" + Collector.mainDbConnection.Database + "', aborting saving NXQL column validation result", LogLevels.Error);
						return _retVal;
					}

					using (var Reader = await DataHistorySqlHelper.GetTableResultAsync(Conn, Query, Params, CancellationToken.None))
					{
						if (Reader == null) return _retVal;

						try
						{
							if (Reader.HasRows)
							{
								if (await Reader.ReadAsync())
								{
									try
									{
										string Engine = Reader.GetString(0);
										long NxtId = Reader.GetInt64(1);
										return new List<object>() { Engine, NxtId };
									}
									catch (Exception E)
									{
										cLogManager.DefaultLogger.LogException(E);
									}
								}
							}
						}
						catch (Exception E)
						{
							cLogManager.DefaultLogger.LogException(E);
						}
					}
				}

				return _retVal;
			}
			catch (Exception E)
			{
				// Any failure is logged, and the method falls through to return the empty list.
				cLogManager.LogException(E);
			}
			finally
			{
				if (cPerformanceLogger.IsActive && requestInfo != null) { cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime); }
				if (CM != null) cLogManager.LogMethodEnd(CM);
			}

			return _retVal;
		}

		// this method can be overridden to check if the collectors will do every time the very same action, e.g. because of a static information, or the time frames provided to him are not processed
		public override async Task<cScanTimeInfo> GetScanTimeInfoAsync(cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token)
		{
			// Uses the configured scan timing and the scan name NxqlScan-all, the same name
			// DoScanAsync passes to DoScanIntervalAsync for its history records.
			return await GetScanTimeInfoAsync(Collector.InfrastructureConfig.Nexthink.ScanTiming, "NxqlScan-all", requestInfo, LogDeep, Token);
		}

		// decides if the table should be cached and marks it as virtual table
		public override void TablePostConfig(cDataHistoryConfigTable Table)
		{
			MethodBase CM = null; if (cLogManager.DefaultLogger.IsDebug) { CM = MethodBase.GetCurrentMethod(); cLogManager.LogMethodBegin(CM); }
			try
			{
				// Only a Default cache setting is resolved: non-static tables become cached and
				// static ones are not. An explicit setting is kept. Every table is marked virtual,
				// which routes its reads through GetTableResultsVirtualAsync.
				if (Table.Cached == eDataHistoryTableCached.Default)
				{
					if (Table.Type != eDataHistoryTableType.Static)
						Table.Cached = eDataHistoryTableCached.Yes;
					else
						Table.Cached = eDataHistoryTableCached.No;
				}

				Table.IsVirtual = true;
			}
			catch (Exception E)
			{
				cLogManager.LogException(E);
			}
			finally
			{
				if (CM != null) cLogManager.LogMethodEnd(CM);
			}
		}

		/// <summary>
		/// True when a scan ran and each of its intervals was confirmed; false when no scan was due or it failed.
		/// </summary>
		public override async Task<bool> DoScanAsync(bool Always, bool Rescan, cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token, bool EnhancedDebug = false)
		{
			MethodBase CM = null; if (cLogManager.DefaultLogger.IsDebug) { CM = MethodBase.GetCurrentMethod(); cLogManager.LogMethodBegin(CM); }
			if (cPerformanceLogger.IsActive && requestInfo != null) { if (CM == null) CM = MethodBase.GetCurrentMethod(); cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created); }
			DateTime _startTime = DateTime.UtcNow;

			bool ShowFinished = false;
			try
			{
				// The whole scan runs through Task.Run and its boolean result is passed back to
				// the caller.
				return await Task.Run(async () =>
				{
					try
					{
						Collector.DoProcessUiMessage(0, "", LogLevels.Info);

						// With scan history present, a missing NextScan or a lastScan not earlier
						// than nextScan returns false. In that case Always does not force a scan.
						cScanTimeInfo scanInfo = await GetScanTimeInfoAsync(requestInfo, LogDeep + 1, Token);
						if (scanInfo != null)
						{
							if (!scanInfo.NextScan.HasValue)
							{
								Collector.DoProcessUiMessage(0, "not valid next scan time info for NXQL connector", LogLevels.Info);
								return false;
							}

							var nextScan = scanInfo.NextScan.Value;
							var lastScan = scanInfo.LastScan;

							if (lastScan >= nextScan)
							{
								// nothing to do
								Collector.DoProcessUiMessage(0, $"currently no scan needed for NXQL connector, lastScan={scanInfo.LastScan} (UTC), nextScan={scanInfo.NextScan} (UTC)", LogLevels.Info);
								return false;
							}
						}
						else
						{
							// no valid scan result available
							if (!Always)
							{
								Collector.DoProcessUiMessage(0, "no valid NXQL scan done yet, please start a scan manually.", LogLevels.Info);
								return false;
							}

							// should look for start of today
							scanInfo = new cScanTimeInfo(DateTime.MinValue);
							scanInfo.GetFirstScanTime(Collector.InfrastructureConfig.Nexthink.ScanTiming);
						}

						// Set only once a scan is actually starting, so finally reports "finished"
						// only for real scans.
						ShowFinished = true;

						Collector.DoProcessUiMessage(0, "Starting NXQL scan...", LogLevels.Info);
						Collector.DoProcessUiMessage(0, "", LogLevels.Info);

						// Validation runs at most once per instance while it yields a non-null
						// result. Later scans reuse the stored result.
						if (LastValidationResults == null)
						{
							Collector.DoProcessUiMessage(0, "Starting NXQL column validation...", LogLevels.Info);
							Collector.DoProcessUiMessage(0, "", LogLevels.Info);

							var ColumnsValidator = new cNxqlColumnValidator(Collector);
							await ColumnsValidator.DoValidationAsync(requestInfo, LogDeep + 1, Token).ConfigureAwait(false);

							LastValidationResults = ColumnsValidator.ValidationResults;

							Collector.DoProcessUiMessage(0, "NXQL column validation finished", LogLevels.Info);
							Collector.DoProcessUiMessage(0, "", LogLevels.Info);
						}


						if (LastValidationResults == null)
							return false;

						bool Ok = true;
						// Intervals run one after another. The &= always evaluates its right side,
						// so a failed interval turns the result false but later intervals still
						// run. Cancellation between intervals returns false at once.
						foreach (KeyValuePair<DateTime, DateTime> ScanInterval in scanInfo.Intervals)
						{
							if (Token.IsCancellationRequested)
								return false;

							Ok &= await DoScanIntervalAsync("NxqlScan-all", ScanInterval.Key, ScanInterval.Value, requestInfo, LogDeep + 1, Token, EnhancedDebug);
						}
						return Ok;
					}
					catch (Exception E)
					{
						cLogManager.LogException(E);
					}
					return false;
				});
			}
			catch (Exception E)
			{
				cLogManager.LogException(E);
			}
			finally
			{
				// Runs after the awaited Task.Run has finished, so the messages follow the scan's
				// own output.
				Collector.DoProcessUiMessage(0, "", LogLevels.Info);
				if (ShowFinished) Collector.DoProcessUiMessage(0, "NXQL scan finished.", LogLevels.Info);

				if (cPerformanceLogger.IsActive && requestInfo != null) { cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime); }
				if (CM != null) cLogManager.LogMethodEnd(CM);
			}

			return false;
		}

		public async Task<bool> DoScanIntervalAsync(string ScanName, DateTime FromTime, DateTime ToTime, cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token, bool EnhancedDebug)
		{
			MethodBase CM = null; if (cLogManager.DefaultLogger.IsDebug) { CM = MethodBase.GetCurrentMethod(); cLogManager.LogMethodBegin(CM); }
			if (cPerformanceLogger.IsActive && requestInfo != null) { if (CM == null) CM = MethodBase.GetCurrentMethod(); cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created); }
			DateTime _startTime = DateTime.UtcNow;

			try
			{
				// create a scan record entry in the database, if any previous worker is scheduling in the mean time we (unfortunatelyy) get a different scanid
				Guid ScanId = await Collector.CreateScanHistoryEntry(ScanName, FromTime, ToTime, requestInfo, LogDeep + 1, Token);
				if (Token.IsCancellationRequested)
					return false;

				// multithreaded collecting and storing data
				var Validator = new cNxqlDataCollector(Collector, LastValidationResults, ScanId, EnhancedDebug);

				Validator.CreateJobs(FromTime, ToTime, requestInfo, LogDeep + 1);

				// Jobs are processed with CancellationToken.None, so they run to completion. The
				// caller's token is only checked afterwards, and then the interval is left
				// unconfirmed.
				await Validator.Orchestrator.ProcessAsync(CancellationToken.None).ConfigureAwait(false);

				if (Token.IsCancellationRequested)
					return false;

				// The error share is computed in integer per-mille. With 85 valid and 15 errors,
				// 15000/100 = 150 > 100, so the interval fails. With exactly 90 and 10 the value
				// is 100, which passes. With no results at all, the check is skipped and the
				// interval is confirmed.
				int _sum = Validator.validResultCount + Validator.errorResultCount;
				if (_sum > 0 && ((Validator.errorResultCount * 1000) / _sum) > 100) // follow up process requires some valid entries in query, true errors are expected to be less than 10% -> 100/1000
				{
					cLogManager.LogEntry($"To many invalid NXQL scan to complete scan (valid: {Validator.validResultCount}, errors: {Validator.errorResultCount}.", LogLevels.Error);
					return false;
				}

				// confirm scan history: set complete timestamp in databse
				await Collector.ConfirmScanHistoryEntry(ScanId, requestInfo, LogDeep + 1, Token);

				return true;
			}
			catch (Exception E)
			{
				cLogManager.LogException(E);
			}
			finally
			{
				if (cPerformanceLogger.IsActive && requestInfo != null) { cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime); }
				if (CM != null) cLogManager.LogMethodEnd(CM);
			}

			return false;
		}

		/// <summary>
		/// Return true if the given requested from-to timespan must be / can be handled as late delivery.
		/// if it is possible to handle records from and to a specific time, true is to be returned.
		/// If it is not possbile to handly from, to (or both at all, e.g. due to historic cached values), FALSE is to be returned
		/// </summary>
		/// <param name="Table"></param>
		/// <returns></returns>
		public override bool CheckIfLateDelivery(cDataHistoryConfigTable Table)
		{
			// cached historic values vs. direct connection
			if (Table.Cached == eDataHistoryTableCached.Yes)
				return true;
			// Only an explicit Yes counts as late delivery; No, and a Default not yet resolved by
			// TablePostConfig, return false.
			return false;
		}

		private async Task GetTableValuesSqlAsync(List<Task<List<cF4SDHealthCardRawData.cHealthCardTable>>> lstTasks, Dictionary<string, cF4SDHealthCardRawData.cHealthCardTable> RetVal, cF4sdWebRequestInfo requestInfo, int LogDeep)
		{
			MethodBase CM = null; if (cLogManager.DefaultLogger.IsDebug) { CM = MethodBase.GetCurrentMethod(); cLogManager.LogMethodBegin(CM); }
			if (cPerformanceLogger.IsActive && requestInfo != null) { if (CM == null) CM = MethodBase.GetCurrentMethod(); cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created); }
			DateTime _startTime = DateTime.UtcNow;

			try
			{
				// Waits for every cached-table task. If any task faults, WhenAll throws and RetVal
				// receives none of the results. Tables are keyed by name, so a later table with
				// the same name overwrites an earlier one.
				var Result = await Task.WhenAll(lstTasks).ConfigureAwait(false);
				if (Result != null)
				{
					cLogManager.LogEntry($"SQL task result for NXQL tables: {Result.Length}", LogLevels.Debug);
					foreach (var Entry in Result)
					{
						if (Entry != null)
						{
							if (Entry.Count == 0)
								cLogManager.LogEntry($"No table result for SQL task result for NXQL tables.", LogLevels.Debug);

							foreach (var Entry2 in Entry)
								RetVal[Entry2.Name] = Entry2;
						}
						else
							cLogManager.LogEntry($"Empty result in SQL task result for NXQL tables.", LogLevels.Warning);
					}
				}
				else
					cLogManager.LogEntry($"Could not get a valid SQL result for the NXQL tables", LogLevels.Warning);

			}
			catch (Exception E)
			{
				cLogManager.LogException(E);
			}
			finally
			{
				if (cPerformanceLogger.IsActive && requestInfo != null) { cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime); }
				if (CM != null) cLogManager.LogMethodEnd(CM);
			}
		}

		private async Task<Dictionary<string, cNxqlDailyCollector.cTableResult>> GetTableValuesNxqlAsync(List<object> ComputerIds, List<object> UserIds, List<cDataHistoryConfigTable> lstTables, DateTime TodayFrom, DateTime TodayTo, CancellationToken Token, cF4sdWebRequestInfo requestInfo, int LogDeep)
		{
			MethodBase CM = null; if (cLogManager.DefaultLogger.IsDebug) { CM = MethodBase.GetCurrentMethod(); cLogManager.LogMethodBegin(CM); }
			if (cPerformanceLogger.IsActive && requestInfo != null) { if (CM == null) CM = MethodBase.GetCurrentMethod(); cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created); }
			DateTime _startTime = DateTime.UtcNow;

			try
			{
				// Needs a full [engine, id] pair for at least one class; otherwise the method
				// returns null and no daily values are added.
				if ((ComputerIds != null && ComputerIds.Count >= 2) ||
					(UserIds != null && UserIds.Count >= 2))
				{
					var ColVaidation = new cNxqlColumnsValidationResult();
					// Validation is loaded from SQL here rather than taken from
					// LastValidationResults. An empty result only logs a warning and collection
					// continues.
					await ColVaidation.LoadFromSqlAsync(Collector, Token, requestInfo, LogDeep + 1);
					if (ColVaidation == null || ColVaidation.Count == 0)
						cLogManager.LogEntry("No valid column validation entries found.", LogLevels.Warning);

					var NxqlCollector = new cNxqlDailyCollector(Collector, ColVaidation);

					// One job set per class with a usable pair: the engine as text and the id as
					// long, both in GetIds order.
					if (ComputerIds != null && ComputerIds.Count >= 2)
						NxqlCollector.CreateJobs(lstTables, TodayFrom, TodayTo, ComputerIds[0].ToString(), Convert.ToInt64(ComputerIds[1]), enumFasdInformationClass.Computer);

					if (UserIds != null && UserIds.Count >= 2)
						NxqlCollector.CreateJobs(lstTables, TodayFrom, TodayTo, UserIds[0].ToString(), Convert.ToInt64(UserIds[1]), enumFasdInformationClass.User);

					// Unlike the scan path, the caller's token is passed through here. The results
					// are keyed by table name.
					await NxqlCollector.Orchestrator.ProcessAsync(Token);

					return NxqlCollector.Results;
				}
			}
			catch (Exception E)
			{
				cLogManager.LogException(E);
			}
			finally
			{
				if (cPerformanceLogger.IsActive && requestInfo != null) { cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime); }
				if (CM != null) cLogManager.LogMethodEnd(CM);
			}

			return null;
		}

		public override async Task<List<cF4SDHealthCardRawData.cHealthCardTable>> GetTableResultsVirtualAsync(List<cDataHistoryConfigTable> Tables, Dictionary<enumFasdInformationClass, cF4sdConnectorIds> Identities, DateTime RefTime, int MaxAge, bool instantly, Guid? CacheId, CancellationToken Token, cF4sdWebRequestInfo requestInfo, int LogDeep)
		{
			MethodBase CM = null; if (cLogManager.DefaultLogger.IsDebug) { CM = MethodBase.GetCurrentMethod(); cLogManager.LogMethodBegin(CM); }
			if (cPerformanceLogger.IsActive && requestInfo != null) { if (CM == null) CM = MethodBase.GetCurrentMethod(); cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created); }
			DateTime _startTime = DateTime.UtcNow;

			try
			{
				var lstNxqlTables = new List<cDataHistoryConfigTable>();
				foreach (var Table in Tables)
				{
					// Keeps only tables whose cluster origin belongs to this module.
					if (!Origins.Contains(Table.ParentCluster.Origin))
						continue;

					lstNxqlTables.Add(Table);
				}

				// no nxql scan requested here
				if (lstNxqlTables.Count == 0)
					return null;

				// Without instantly and without a cache id, no data is fetched. Each table comes
				// back empty and marked IsIncomplete, so only column titles can be shown.
				if (!instantly && !CacheId.HasValue)
				{
					// NOTE: check .IsIncomplete in returned cF4SDHealthCardRawData.cHealthCardTable result
					var RetValCached = new List<cF4SDHealthCardRawData.cHealthCardTable>();
					foreach (var Table in lstNxqlTables)
					{
						// return empty entry to show column titles
						RetValCached.Add(new cF4SDHealthCardRawData.cHealthCardTable() { Name = Table.Name, InformationClass = Table.ParentCluster.InformationClass, Origin = Table.ParentCluster.Origin, IsIncomplete = true });
					}
					return RetValCached;
				}

				List<object> ComputerIds = null;
				List<object> UserIds = null;

				var lstTasks = new List<Task<List<cF4SDHealthCardRawData.cHealthCardTable>>>(Tables.Count);

				// separation needed: rest of table collecting functions is passed the individual table only
				List<cDataHistoryConfigTable> lstTables = new List<cDataHistoryConfigTable>();

				// Today's window runs from the scan start that the configured timing gives for
				// now, up to now in UTC. The daily NXQL pass covers this window, while the SQL
				// cache supplies the older values.
				var TodayTo = DateTime.UtcNow;
				var _sci = new cScanTimeInfo(TodayTo);
				var TodayFrom = _sci.GetScanTime(TodayTo, Collector.InfrastructureConfig.Nexthink.ScanTiming);

				cLogManager.LogEntry($"Todays timeframe: {TodayFrom} - {TodayTo}", LogLevels.Debug);

				foreach (var Table in lstNxqlTables)
				{
					List<object> lstFilter;
					switch (Table.ParentCluster.InformationClass)
					{
						case enumFasdInformationClass.Computer:
							{
								// GetIds runs once per class per call. An empty answer leaves a
								// non-null list, so it is not retried for the next table of the
								// same class.
								if (ComputerIds == null)
								{
									cF4sdConnectorIds idsComputer;
									if (Identities.TryGetValue(enumFasdInformationClass.Computer, out idsComputer))
									{
										var ids = await GetIds(idsComputer, enumFasdInformationClass.Computer, requestInfo, LogDeep + 1);
										ComputerIds = ids;
									}
								}

								lstFilter = ComputerIds;

								// The per-class table list feeds the daily collector and holds
								// each table once.
								if (!lstTables.Contains(Table))
									lstTables.Add(Table);
							}
							break;

						case enumFasdInformationClass.User:
							{
								if (UserIds == null)
								{
									cF4sdConnectorIds idsUser;
									if (Identities.TryGetValue(enumFasdInformationClass.User, out idsUser))
									{
										var ids = await GetIds(idsUser, enumFasdInformationClass.User, requestInfo, LogDeep + 1);
										UserIds = ids;
									}
								}

								lstFilter = UserIds;

								if (!lstTables.Contains(Table))
									lstTables.Add(Table);
							}
							break;

						default:
							continue;
					}

					// Tables without a full [engine, id] pair get no cache task and are skipped.
					if (lstFilter == null || lstFilter.Count < 2)
					{
						cLogManager.LogEntry("No valid filter properties for NXQL table '" + Table?.Name + "'", LogLevels.Warning);
						continue;
					}

					// The filter keys map GetIds output: entry 0 is the engine and entry 1 the
					// numeric id.
					var Filter = new Dictionary<string, object>(2) { { "engine", lstFilter[0] }, { "id_int", lstFilter[1] } };

					// result columns are modified during the SQL query (additional columns are synthesized and stored for caching)
					// for selecting from cache, an update step is called before a new query is produced -> update (=synthesize from raw entries)
					// the historic value parsing uses cached raw entries to synthesize custom value entries in the database
					lstTasks.Add( Collector.GetCachedHistoricTable(Table, Filter, RefTime, MaxAge, Collector.InfrastructureConfig.Nexthink.ScanTiming, Token, requestInfo, LogDeep + 1) );
				}

				object ComputerId1 = null;
				object ComputerId2 = null;
				if (ComputerIds != null)
				{
					ComputerId1 = ComputerIds.Count >= 1 ? ComputerIds[0] : null;
					ComputerId2 = ComputerIds.Count >= 1 ? ComputerIds[1] : null;
				}
				cLogManager.LogEntry($"Computer IDs: {ComputerId1}, {ComputerId2}", LogLevels.Debug);

				object UserId1 = null;
				object UserId2 = null;
				if (UserIds != null)
				{
					UserId1 = UserIds.Count >= 1 ? UserIds[0] : null;
					UserId2 = UserIds.Count >= 1 ? UserIds[1] : null;
				}
				cLogManager.LogEntry($"User IDs: {UserId1}, {UserId2}", LogLevels.Debug);

				var RetVal = new Dictionary<string, cF4SDHealthCardRawData.cHealthCardTable>();

				Dictionary<string, cNxqlDailyCollector.cTableResult> DailyResult = null;

				// Cache reading and the daily collection run in parallel. Only the first task
				// writes RetVal and only the second writes DailyResult, and both are read after
				// WhenAll.
				var tsk1 = Task.Run(async () => { await GetTableValuesSqlAsync(lstTasks, RetVal, requestInfo, LogDeep + 1); });

				var tsk2 = Task.Run(async () => { DailyResult = await GetTableValuesNxqlAsync(ComputerIds, UserIds, lstTables, TodayFrom, TodayTo, Token, requestInfo, LogDeep + 1); });

				await Task.WhenAll(tsk1, tsk2);

				if (!tsk1.IsCompleted)
					cLogManager.LogEntry($"The SQL task results for NXQL tables did not complete.", LogLevels.Warning);

				if (!tsk2.IsCompleted)
					cLogManager.LogEntry($"The todays NXQL task results for NXQL tables did not complete.", LogLevels.Warning);

				// When the daily pass yields null, the method returns null even if cached SQL
				// tables were collected.
				if (DailyResult == null)
					return null;

				foreach (var DailyResultEntry in DailyResult)
				{
					try
					{
						var TableName = DailyResultEntry.Key;
						var DailyValues = DailyResultEntry.Value;

						if (cLogManager.DefaultLogger.IsDebug)
							cLogManager.LogEntry($"Including daily values in NXQL result for table '" + TableName + "'.", LogLevels.Debug);

						// search for SQL results                     
						cF4SDHealthCardRawData.cHealthCardTable SqlValues;
						if (RetVal.TryGetValue(TableName, out SqlValues))
						{
							if (cLogManager.DefaultLogger.IsDebug)
								cLogManager.LogEntry($"Including daily values in existing SQL result for '" + TableName + "'.", LogLevels.Debug);

							// An index of int.MaxValue is reset to 1 before merging.
							if (SqlValues.StartingIndex == int.MaxValue)
								SqlValues.StartingIndex = 1;

							//1.) fill daily columns from SQL results
							foreach (var DailyValueEntry in DailyValues)
							{
								cF4SDHealthCardRawData.cHealthCardTableColumn SqlValueEntry;
								if (SqlValues.Columns.TryGetValue(DailyValueEntry.Key, out SqlValueEntry))
								{
									// add then value inplace of the empty value
									if (SqlValues.StartingIndex > 0)
									{
										for (int i = 0; i < SqlValues.StartingIndex - 1; i++)
											SqlValueEntry.Values.Insert(0, null);

										SqlValueEntry.Values.Insert(0, DailyValueEntry.Value);
									}
								}
								else
								{
									// add new / else would be a bug
									SqlValueEntry = new cF4SDHealthCardRawData.cHealthCardTableColumn(SqlValues) { ColumnName = DailyValueEntry.Key, Values = new List<object>(1) { DailyValueEntry.Value } };
									SqlValues.Columns.Add(DailyValueEntry.Key, SqlValueEntry);
								}
							}

							//2.) fill missing daily columns from SQL results by dummy entries
							foreach (var SqlValueEntry in SqlValues.Columns.Values)
							{
								if (DailyValues.ContainsKey(SqlValueEntry.ColumnName))
								{
									// already handled above
									continue;
								}
								else
								{
									// daily column not available -> add dummy entry (null)
									if (SqlValues.StartingIndex > 0)
									{
										for (int i = 0; i < SqlValues.StartingIndex - 1; i++)
											SqlValueEntry.Values.Insert(0, null);

										SqlValueEntry.Values.Insert(0, null);
									}
								}
							}

							if (cLogManager.DefaultLogger.IsDebug)
								cLogManager.LogEntry($"Including timeframe in existing SQL result for '" + TableName + "'.", LogLevels.Debug);

							// update timeframe entry
							if (SqlValues.StartingIndex > 0 && SqlValues.TimeFrames != null)
							{
								try
								{
									var lstTimeframes = new List<KeyValuePair<DateTime, DateTime>>() { new KeyValuePair<DateTime, DateTime>(TodayFrom, TodayTo) };
									for (int i = 0; i < SqlValues.StartingIndex - 1; i++)
										lstTimeframes.Add(new KeyValuePair<DateTime, DateTime>(DateTime.MinValue, DateTime.MinValue));

									for (int i = 0; i < SqlValues.TimeFrames.Length / 2; i++)
										lstTimeframes.Add(new KeyValuePair<DateTime, DateTime>(SqlValues.TimeFrames[i, 0], SqlValues.TimeFrames[i, 1]));

									// rewrite timeframe entry
									SqlValues.TimeFrames = new DateTime[lstTimeframes.Count, 2];
									for (int i = 0; i < lstTimeframes.Count; i++)
									{
										SqlValues.TimeFrames[i, 0] = lstTimeframes[i].Key;
										SqlValues.TimeFrames[i, 1] = lstTimeframes[i].Value;
									}
								}
								catch (Exception E)
								{
									cLogManager.LogException(E);
								}
							}

							// A positive index becomes 0, matching the daily values now at
							// position 0. A negative index is kept.
							SqlValues.StartingIndex = Math.Min(SqlValues.StartingIndex, 0);
						}
						else
						{
							if (cLogManager.DefaultLogger.IsDebug)
								cLogManager.LogEntry($"No valid SQL data found for NXQL results for table '" + TableName + "', creating a new table result with todays values only", LogLevels.Debug);

							// combine only NXQL table results
							var TableResult = new cF4SDHealthCardRawData.cHealthCardTable()
							{
								Name = TableName,
								InformationClass = DailyValues.InformationClass,
								Origin = enumDataHistoryOrigin.NexthinkNxql,
								IsIncomplete = true,
								IsStatic = false,
								TableType = eDataHistoryTableType.History,
								StartingIndex = 0,
								TimeFrames = new DateTime[1, 2] { { TodayFrom, TodayTo } },
								Columns = new Dictionary<string, cF4SDHealthCardRawData.cHealthCardTableColumn>()
							};

							foreach (var ColEntry in DailyValues)
							{
								var _col = new cF4SDHealthCardRawData.cHealthCardTableColumn(TableResult) { ColumnName = ColEntry.Key, Values = new List<object>(1) { ColEntry.Value } };
								TableResult.Columns[_col.ColumnName] = _col;
							}

							RetVal[TableName] = TableResult;
						}
					}
					catch (Exception E)
					{
						cLogManager.LogException(E);
					}
				}

				// Returns null when no table, cached or daily, ended up in the result.
				if (RetVal.Count > 0)
					return RetVal.Values.ToList();
			}
			catch (Exception E)
			{
				cLogManager.LogException(E);
			}
			finally
			{
				if (cPerformanceLogger.IsActive && requestInfo != null) { cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime); }
				if (CM != null) cLogManager.LogMethodEnd(CM);
			}

			return null;
		}
	}
}
