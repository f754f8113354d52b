/*
 * Fetches one Citrix session's client L7 latency metrics and turns them into a single health card
 * detail table keyed by day offset from a reference time. The table's configuration decides the
 * columns. Rows are built from JSON entries grouped by their collected date, one bucket per day
 * offset. Any missing configuration, session or metrics data, or any exception, yields null
 * instead of a table.
 */
using LORDALIX.FASD.Base;
using LORDALIX.FASD.Communication.Citrix;
using LORDALIX.Logging;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace LORDALIX.DataHistoryProvider.Base.Modules.Citrix {
	public partial class cDataHistoryCollectorCitrix : cDataHistoryCollectorModule, SysaRo.DataSources.ISearchResultRelationProvider {


		#region test with data history import

		/// <summary>
		/// Returns null when the detail table is not configured, no Citrix communication is
		/// available, or the response has no SessionMetrics array; exceptions are logged and also
		/// end in null.
		/// </summary>
		private async Task<List<cF4SDHealthCardRawData.cHealthCardDetailsTable>> GetSessionMetricsDetailsClientL7LatencyAsync(Guid Sessionid, string TenantId, cF4sdWebRequestInfo RequestInfo, int MaxAge, DateTime RefTime, int LogDeep, CancellationToken Token) {
			MethodBase exitMethode = null;
			if (cLogManager.DefaultLogger.IsDebug) {
				// The method info is only looked up when debug or performance logging needs it,
				// and the finally block reuses it for the matching end entries.
				exitMethode = MethodInfo.GetCurrentMethod();
				cLogManager.LogMethodBegin(exitMethode);
			}

			if (cPerformanceLogger.IsActive && RequestInfo != null) {
				if (exitMethode == null) exitMethode = MethodInfo.GetCurrentMethod(); cPerformanceLogger.LogPerformanceStart(LogDeep, exitMethode, RequestInfo.id, RequestInfo.created);
			}

			DateTime perfStart = System.DateTime.UtcNow;

			try {
				// Without this table's configuration there are no columns to fill, so Citrix is
				// never queried.
				if (!(this.Collector.ClusterConfig.Tables.TryGetValue(constTableNameSessionDetailsClientL7Latency, out var cfg))) {
					return null;
				}

				var metricsName = string.Format(constCitrixSessionMetricsClientL7Latency, Sessionid);
				var session = await GetCitrixCommunicationForSystemAsync(TenantId, true);
				if (session == null)
					return null;

				var findData = await session.Monitor.Request.RequestListAsync(metricsName);
				if (findData != null) {
					var randResult = (Newtonsoft.Json.Linq.JObject)findData[0].Result;

					var healthCardDetailtable = new List<cF4SDHealthCardRawData.cHealthCardDetailsTable>();
					var sessionChildren = ((Newtonsoft.Json.Linq.JToken)randResult).Children();

					if (randResult["SessionMetrics"] is Newtonsoft.Json.Linq.JArray sessions) {
						var healthCardDetailTable = new cF4SDHealthCardRawData.cHealthCardDetailsTable {
							Name = constTableNameSessionDetailsClientL7Latency,
							Columns = cfg.Columns.Values.Select(v => v.SourceName).ToList(),
							Values = (new Dictionary<int, List<object[]>>())
						};

						// Entries without a parsable CollectedDate are dropped, and the rest are
						// grouped by the date part of the parsed value.
						var groupedSessions = sessions.Where(v => v["CollectedDate"] != null && DateTime.TryParse(v["CollectedDate"]?.ToString(), out _)).GroupBy(v => DateTime.Parse(v["CollectedDate"].ToString()).Date);

						// Keys run from 0 to MaxAge - 1; with MaxAge 3 the table gets offsets 0, 1
						// and 2, and entries older than that are ignored.
						for (int i = 0; i < MaxAge; i++) {
							// Days are compared on the local calendar date, so a CollectedDate of
							// 2024-03-09T23:30 groups under the 9th, offset 1 when RefTime is on the
							// 10th.
							var day = RefTime.AddDays(-i).Date;
							var listSessionsAtThatDay = groupedSessions.FirstOrDefault(v => v.Key == day);
							if (listSessionsAtThatDay == null) {
								// Days without entries still get an empty list, so every offset in
								// range is present.
								healthCardDetailTable.Values[i] = new List<object[]>();
								continue;
							}

							int sessionIndex = 0;
							foreach (var session2 in listSessionsAtThatDay) {
								try {

									var dicVals = session2.Children<JProperty>().ToDictionary(prop => prop.Name, prop => prop.Value?.ToObject<object>());

									// Each row follows the configured column order, with null
									// where the entry lacks that property.
									var dataRecord = healthCardDetailTable.Columns.Select(column => dicVals.TryGetValue(column, out var colVal) ? colVal : null).ToArray();
									if (!healthCardDetailTable.Values.ContainsKey(i)) {
										healthCardDetailTable.Values[i] = new List<object[]>();
									}

									healthCardDetailTable.Values[i].Add(dataRecord);
								} catch (Exception exc) {
									// A failing entry is logged and skipped while the remaining
									// entries of that day are still added.
									cLogManager.LogEntry($"Error processing session entry '{session2.Path}'", LogLevels.Error);
									cLogManager.LogException(exc);
								}

								sessionIndex++;
							}
						}

						// Source names are swapped for display names only after the rows are
						// built; both lists come from the same enumeration of the column
						// configuration, so positions stay aligned.
						healthCardDetailTable.Columns = cfg.Columns.Select(v => v.Value.Name).ToList();
						return new List<cF4SDHealthCardRawData.cHealthCardDetailsTable>(1) { healthCardDetailTable };
					} else {
						cLogManager.LogEntry($"Could not get detailed Session information from citrix with id {Sessionid}. Session content is empty.", LogLevels.Warning);
					}

				}

				return null;
			} catch (Exception exc) {
				cLogManager.LogException(exc);
			} finally {
				if (cPerformanceLogger.IsActive && RequestInfo != null) {
					cPerformanceLogger.LogPerformanceEnd(LogDeep, exitMethode, RequestInfo.id, RequestInfo.created, perfStart, null, 0);
				}
				if (exitMethode != null) cLogManager.LogMethodEnd(exitMethode);
			}

			return null;
		}
		#endregion
	}
}
