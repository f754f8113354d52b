/*
 * Fetches two kinds of per-session Citrix metrics, input bandwidth used and input frames per
 * second, through a tenant's monitor request channel. Each method turns the response's
 * "SessionMetrics" array into one health-card details table. Entries are grouped by the calendar
 * day of "CollectedDate" and stored in Values under a day offset from 0 to MaxAge-1. Row arrays
 * follow the configured source column names, and the column list is then swapped to the configured
 * target names. Missing config, missing data or any exception yields null, and debug and
 * performance logging bracket every call.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LORDALIX.FASD.Base;
using LORDALIX.FASD.Communication.Citrix;
using Newtonsoft.Json.Linq;
using SysaRo.DataSources;
using LORDALIX.Logging;
using System.Reflection;

namespace LORDALIX.DataHistoryProvider.Base.Modules.Citrix
{
	public partial class cDataHistoryCollectorCitrix : cDataHistoryCollectorModule, ISearchResultRelationProvider
	{
		/// <summary>
		/// Day offsets here count back from the local current date (DateTime.Now), not from a
		/// caller-supplied reference time.
		/// </summary>
		public async Task<List<cF4SDHealthCardRawData.cHealthCardDetailsTable>> GetSessionMetricsDetailsInputBandwidthUsedAsync(Guid Sessionid, string TenantId, cF4sdWebRequestInfo RequestInfo, int MaxAge, int LogDeep)
		{
			// The method descriptor is looked up only when debug or performance logging needs it.
			// The finally block closes the method log whenever it is non-null, so it is also
			// closed when only performance logging set it.
			MethodBase LogInfo = null;
			if (cLogManager.DefaultLogger.IsDebug)
			{
				LogInfo = System.Reflection.MethodBase.GetCurrentMethod();
				cLogManager.LogMethodBegin(LogInfo);
			}
			if (cPerformanceLogger.IsActive && RequestInfo != null)
			{
				if (LogInfo == null)
					LogInfo = System.Reflection.MethodBase.GetCurrentMethod();
				cPerformanceLogger.LogPerformanceStart(LogDeep, LogInfo, RequestInfo.id, RequestInfo.created);
			}
			DateTime PerfStart = DateTime.UtcNow;
			try
			{
				// Without a table config for this name, no request is sent. The finally block
				// still runs before null is returned.
				if (!Collector.ClusterConfig.Tables.TryGetValue(constTableNameSessionDetailsInputBandwidthUsed, out var config))
					return null;
				var requestUrl = string.Format(constCitrixSessionMetricsInputBandwidthUsed, Sessionid);

				// If no communication object is found for the tenant, the method skips to the
				// final null return.
				var communication = (await GetCitrixCommunicationForSystemAsync(TenantId, true))?.Monitor.Request;
				if (communication != null)
				{
					var citrixRequests = await communication.RequestListAsync(requestUrl, false);

					if (citrixRequests != null)
					{
						// Only the result of the first entry in the returned request list is read.
						JObject response = citrixRequests[0].Result;

						// get the relevant arrays in the passed json sub tree
						JArray performanceDataArray = response["SessionMetrics"] as JArray;
						// Entries without a parsable "CollectedDate" are dropped by the filter
						// below. The grouping is deferred LINQ, so each FirstOrDefault inside the
						// loop enumerates the array again.
						if (performanceDataArray != null)
						{
							// define the target table
							cF4SDHealthCardRawData.cHealthCardDetailsTable table =
								new cF4SDHealthCardRawData.cHealthCardDetailsTable()
								{
									Name = constTableNameSessionDetailsInputBandwidthUsed,
									Columns = config.Columns.Values.Select(v => v.SourceName).ToList(),
									Values = new Dictionary<int, List<object[]>>()
								};

							// find all relevant days in the data
							var relevantData = performanceDataArray
								  .Where(v => v["CollectedDate"] != null && DateTime.TryParse(v["CollectedDate"]?.ToString(), out _))
								  .GroupBy(v => DateTime.Parse(v["CollectedDate"].ToString()).Date);

							// collect relevant values for all downloaded days
							for (int i = 0; i < MaxAge; i++)
							{
								// Offset i maps to midnight i days ago. With MaxAge 3, keys 0, 1
								// and 2 are today, yesterday and the day before, and anything
								// older is ignored.
								DateTime referenceDate = DateTime.Now.AddDays(-i).Date;
								var relevantGroup = relevantData
									.FirstOrDefault(v => v.Key == referenceDate);

								// no values: initialize list for this day, but keep it empty
								if (relevantGroup == null)
								{
									// Every offset gets a key, even with no data, so consumers see
									// an explicit empty day rather than a missing one.
									table.Values[i] = new List<object[]>();
									continue;
								}

								// add all values per value line (including extended attributes)
								foreach (JToken item in relevantGroup)
								{
									// A failing entry is logged with its JSON path and skipped,
									// and the remaining entries of the day are still processed.
									try
									{
										// get all property values of the json dictionary
										Dictionary<string, object> dicVals = item.Children<JProperty>().ToDictionary(prop => prop.Name, prop => prop.Value?.ToObject<object>());

										// generate a value matrix table row member from the passed table row's values
										object[] vals = table.Columns
											   .Select(col =>
											   {
												   // A configured column the entry lacks becomes null,
												   // and JSON properties that are not configured are
												   // dropped. Array order follows config.Columns order.
												   return dicVals.TryGetValue(col, out var value) ? value : null;
											   })
											   .ToArray();
										// The key is created on the first row of a day that has
										// data, because the empty-day branch did not run for this
										// offset.
										if (!table.Values.ContainsKey(i))
										{
											table.Values[i] = new List<object[]>();
										}
										table.Values[i].Add(vals);
									}
									catch (Exception ex)
									{
										cLogManager.LogEntry("Error processing session entry '" + item.Path + "'", LogLevels.Error);
										cLogManager.LogException(ex, LogLevels.Error);
									}
								}
							}

							// convert column names of only this table, any incompatible types could break the whole datamodel otherwise
							table.Columns = config.Columns.Values.Select(v => v.Name).ToList();
							// The swap to Name is positional. Both name lists come from the same
							// Columns.Values enumeration, so each value stays under its column.
							return new List<cF4SDHealthCardRawData.cHealthCardDetailsTable>(1) { table };
						}
						else
						{
							// A response without a "SessionMetrics" array is logged as a warning
							// and falls through to the null return.
							cLogManager.LogEntry($"Could not get detailed Session information from citrix with id {Sessionid}. Session content is empty.", LogLevels.Warning);
						}
					}

				}
			}
			catch (Exception ex)
			{
				// Exceptions are logged and swallowed, so callers only ever see null on failure,
				// never an exception.
				cLogManager.LogException(ex, LogLevels.Error);
			}
			finally
			{
				// Performance end is logged on every path, including early returns, and uses the
				// start time taken before the try block.
				if (cPerformanceLogger.IsActive && RequestInfo != null)
				{
					cPerformanceLogger.LogPerformanceEnd(LogDeep, LogInfo, RequestInfo.id, RequestInfo.created, PerfStart);
				}
				if (LogInfo != null)
					cLogManager.LogMethodEnd(LogInfo);
			}
			// Reached for every unsuccessful path: no communication, a null request list, an empty
			// payload or a caught exception.
			return null;
		}

		/// <summary>
		/// This variant works like the bandwidth method, but day offsets count back from RefTime
		/// and dates are converted with ToObject&lt;DateTime&gt; instead of DateTime.Parse.
		/// </summary>
		public async Task<List<cF4SDHealthCardRawData.cHealthCardDetailsTable>> GetSessionMetricsDetailsInputFpsAsync(Guid Sessionid, string TenantId, cF4sdWebRequestInfo RequestInfo, int MaxAge, DateTime RefTime, int LogDeep, CancellationToken Token)
		{
			MethodBase LogInfo = null;
			if (cLogManager.DefaultLogger.IsDebug)
			{
				LogInfo = System.Reflection.MethodBase.GetCurrentMethod();
				cLogManager.LogMethodBegin(LogInfo);
			}
			if (cPerformanceLogger.IsActive && RequestInfo != null)
			{
				if (LogInfo == null)
					LogInfo = System.Reflection.MethodBase.GetCurrentMethod();
				cPerformanceLogger.LogPerformanceStart(LogDeep, LogInfo, RequestInfo.id, RequestInfo.created);
			}
			DateTime PerfStart = DateTime.UtcNow;
			try
			{
				// No table config for the frames-per-second table name means null without a
				// request.
				if (!Collector.ClusterConfig.Tables.TryGetValue(constTableNameSessionDetailsInputFps, out var config))
					return null;
				var requestUrl = string.Format(constCitrixSessionMetricsInputFps, Sessionid);

				var communication = (await GetCitrixCommunicationForSystemAsync(TenantId, true))?.Monitor.Request;
				if (communication != null)
				{
					var citrixRequests = await communication.RequestListAsync(requestUrl, false);

					if (citrixRequests != null)
					{
						// As in the bandwidth method, only the first request result is read.
						JObject response = citrixRequests[0].Result;

						// get the relevant arrays in the passed json sub tree
						JArray performanceDataArray = response["SessionMetrics"] as JArray;
						if (performanceDataArray != null)
						{
							// define the target table
							cF4SDHealthCardRawData.cHealthCardDetailsTable table =
								new cF4SDHealthCardRawData.cHealthCardDetailsTable()
								{
									Name = constTableNameSessionDetailsInputFps,
									Columns = config.Columns.Values.Select(v => v.SourceName).ToList(),
									Values = new Dictionary<int, List<object[]>>()
								};

							// find all relevant days in the data
							var relevantData = performanceDataArray
								  .Where(v => v["CollectedDate"] != null && DateTime.TryParse(v["CollectedDate"]?.ToString(), out _))
								  .GroupBy(v => v["CollectedDate"].ToObject<DateTime>().Date);

							// collect relevant values for all downloaded days
							for (int i = 0; i < MaxAge; i++)
							{
								// Offsets use RefTime's date part. For example, with RefTime at
								// 15:30, i = 2 selects midnight two days before RefTime's day.
								DateTime referenceDate = RefTime.AddDays(-i).Date;
								var relevantGroup = relevantData
									.FirstOrDefault(v => v.Key == referenceDate);
								
								// no values: initialize list for this day, but keep it empty
								if (relevantGroup == null)
								{
									// Days without matching entries still get an empty row list
									// under their offset.
									table.Values[i] = new List<object[]>();
									continue;
								}

								// add all values per value line (including extended attributes)
								foreach (JToken item in relevantGroup)
								{
									try
									{
										// get all property values of the json dictionary
										Dictionary<string, object> dicVals = item.Children<JProperty>().ToDictionary(prop => prop.Name, prop => prop.Value?.ToObject<object>());

										// generate a value matrix table row member from the passed table row's values
										object[] vals = table.Columns
											   .Select(col =>
											   {
												   // Columns missing from the entry become null, and
												   // the row keeps config column order.
												   return dicVals.TryGetValue(col, out var value) ? value : null;
											   })
											   .ToArray();
										if (!table.Values.ContainsKey(i))
										{
											table.Values[i] = new List<object[]>();
										}
										table.Values[i].Add(vals);
									}
									catch (Exception ex)
									{
										cLogManager.LogEntry("Error processing session entry '" + item.Path + "'", LogLevels.Error);
										cLogManager.LogException(ex, LogLevels.Error);
									}
								}
							}

							// convert column names of only this table, any incompatible types could break the whole datamodel otherwise
							table.Columns = config.Columns.Values.Select(v => v.Name).ToList();
							return new List<cF4SDHealthCardRawData.cHealthCardDetailsTable>(1) { table };
						}
						else
						{
							cLogManager.LogEntry($"Could not get detailed Session information from citrix with id {Sessionid}. Session content is empty.", LogLevels.Warning);
						}
					}

				}
			}
			catch (Exception ex)
			{
				// Errors are logged and null is returned from the end of the method.
				cLogManager.LogException(ex, LogLevels.Error);
			}
			finally
			{
				if (cPerformanceLogger.IsActive && RequestInfo != null)
				{
					cPerformanceLogger.LogPerformanceEnd(LogDeep, LogInfo, RequestInfo.id, RequestInfo.created, PerfStart);
				}
				if (LogInfo != null)
					cLogManager.LogMethodEnd(LogInfo);
			}
			return null;
		}
	}
}
