/*
 * Two async methods fetch Citrix Monitor metrics for one session (output bandwidth used and output
 * bandwidth available) and reshape them into a single health-card details table whose rows are
 * bucketed by day. Each method looks up its table configuration, formats a request string with the
 * session id, gets the tenant's Citrix communication object, and reads the "SessionMetrics" array
 * of the first result. Entries are grouped by the calendar date of CollectedDate and copied into
 * one row list per day, counting back from RefTime for MaxAge days. A missing configuration,
 * connection or array, or any exception, yields null, and debug and performance logging wrap every
 * call.
 */
using LORDALIX.FASD.Base;
using LORDALIX.FASD.Communication.Citrix;
using LORDALIX.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using LORDALIX.FASD.Communication.Citrix.Generated;

namespace LORDALIX.DataHistoryProvider.Base.Modules.Citrix
{
	public partial class cDataHistoryCollectorCitrix : cDataHistoryCollectorModule, SysaRo.DataSources.ISearchResultRelationProvider
	{
        #region session details

        /// <summary>
        /// Returns a one-element list holding the details table, or null; row values are matched
        /// against each configured column's SourceName, and the returned table lists the configured
        /// Names instead.
        /// </summary>
        public async Task<List<LORDALIX.FASD.Base.cF4SDHealthCardRawData.cHealthCardDetailsTable>> GetSessionMetricsDetailsOutputBandwidthUsedAsync(Guid Sessionid, string TenantId, LORDALIX.FASD.Base.cF4sdWebRequestInfo RequestInfo, int MaxAge, DateTime RefTime, int LogDeep, CancellationToken Token)
        {
            // Method info is resolved only when debug or performance logging needs it; the finally
            // block relies on it staying null otherwise.
            MethodBase lMI = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                lMI = MethodInfo.GetCurrentMethod();
                cLogManager.LogMethodBegin(lMI);
            }

            // measure performance      
            if (cPerformanceLogger.IsActive && RequestInfo != null)
            {
                if (lMI == null) lMI = MethodInfo.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, lMI,
                                                                 RequestInfo.id, RequestInfo.created);
            }
            // Captured before the try so the finally block can report elapsed time even after an
            // early return or exception.
            DateTime lStartTime = DateTime.UtcNow;

            try
            {
                // Without a configured table there are no columns to fill, so the method returns
                // null without contacting Citrix.
                if (!Collector.ClusterConfig.Tables.TryGetValue(constTableNameSessionDetailsOutputBandwidthUsed, out cDataHistoryConfigTable SessionDetailsOutputBandwidthUsedTable)) { return null; }

                var c = string.Format(constCitrixSessionMetricsOutputBandwidthUsed, Sessionid);
                cCitrixCommunicationSystem lCommAnterv = await GetCitrixCommunicationForSystemAsync(TenantId, true);
                if (lCommAnterv == null) { return null; }

				cCitrixApiResultList lRequestList = await lCommAnterv.Monitor.Request.RequestListAsync(c);
                if (lRequestList != null)
                {
                    // Only the first result is read; a result that is not a JObject, or an empty
                    // list, throws here and ends in the catch below with a null return.
                    var lSessionMetricsDetailsOutputBandwidthUsedResult = (JObject)lRequestList[0].Result;
                                  
                    var lHealthCards = new List<LORDALIX.FASD.Base.cF4SDHealthCardRawData.cHealthCardDetailsTable>();

                    var lResultChildren = lSessionMetricsDetailsOutputBandwidthUsedResult.Children();
                    // The "as" cast gives null when the property is missing or is not an array,
                    // which leads to the warning below instead of a table.
                    var lResultArray = lSessionMetricsDetailsOutputBandwidthUsedResult["SessionMetrics"] as JArray;

                    if (lResultArray != null)
                    {
                        // Columns hold SourceName at first so they match the Citrix property names
                        // during row building; they are replaced by Name once all rows exist.
                        var lDetailsTable = new cF4SDHealthCardRawData.cHealthCardDetailsTable
                        {
                            Name = constTableNameSessionDetailsOutputBandwidthUsed,
                            Columns = SessionDetailsOutputBandwidthUsedTable.Columns.Values.Select(v => v.SourceName).ToList(),
                            Values = new Dictionary<int, List<object[]>>()
						};

                        // Entries without a parseable CollectedDate are dropped; grouping keys
                        // keep only the date, so all samples from one day share a bucket. The
                        // query is deferred, so each lookup in the loop below evaluates it again.
                        var lGroupedResults = lResultArray.Where(v => v["CollectedDate"] != null && DateTime.TryParse(v["CollectedDate"]?.ToString(), out _))
                            .GroupBy(v => DateTime.Parse(v["CollectedDate"].ToString()).Date);

                        // Key i is the day i days before RefTime: with MaxAge 3, keys 0, 1 and 2
                        // cover RefTime's date and the two days before it. Every key in that range
                        // gets a list, empty when that day has no samples; a MaxAge of zero or
                        // less leaves the dictionary empty.
                        for (int i = 0; i < MaxAge; i++)
						{
                            var referenceDate = RefTime.AddDays(-i).Date;
                            // Both sides carry a zeroed time of day, so the comparison matches
                            // whole days only.
                            var matchingGroup = lGroupedResults.FirstOrDefault(g => g.Key.Equals(referenceDate));
                            if (matchingGroup == null)
							{
                                lDetailsTable.Values[i] = new List<object[]>();
							}
							else
							{
								int lLogCount = 0;
								foreach (var lCitrixMet in matchingGroup)
								{
									try
									{
										// Maps each JSON property name to its converted value so
										// columns can be looked up by name.
										var dicVals = lCitrixMet.Children<JProperty>().ToDictionary(prop => prop.Name, prop => (object)prop.Value?.ToObject<object>());

										// The row follows the order of Columns; a column absent
										// from the entry is stored as null.
										var columnValues = lDetailsTable.Columns.Select(colname => dicVals.TryGetValue(colname, out var value) ? value : null).ToArray();

										if (!lDetailsTable.Values.ContainsKey(i))
										{
											lDetailsTable.Values[i] = new List<object[]>();
										}
										lDetailsTable.Values[i].Add(columnValues);
									}
                                    catch (Exception eee)
                                    {
										// A failing entry is logged with its JSON path and
										// skipped, and the remaining entries of the day are still
										// processed.
										cLogManager.LogEntry("Error processing session entry '" + lCitrixMet.Path + "'", LogLevels.Error);
										cLogManager.LogException(eee, LogLevels.Error);
									}

									lLogCount++;
								}
							}
                        }
                        // Both column lists come from the same unchanged dictionary enumeration,
                        // so each Name sits at the position its SourceName held and the row values
                        // stay aligned.
                        lDetailsTable.Columns = SessionDetailsOutputBandwidthUsedTable.Columns.Values.Select(v => v.Name).ToList();                        
						lHealthCards.Add(lDetailsTable);

						return lHealthCards;
					}


                        // Reached when the result has no SessionMetrics array; control falls
                        // through to the null return at the end.
                        cLogManager.LogEntry($"Could not get detailed Session information from citrix with id {Sessionid}. Session content is empty.", LogLevels.Warning);
                }


            }
			catch (Exception ex)
			{
				// Exceptions are logged and not rethrown, so callers only ever see null on
				// failure.
				cLogManager.LogException(ex, LogLevels.Error);
			}
			finally
			{
				// measure performance                
				if (cPerformanceLogger.IsActive && RequestInfo != null)
				{
					// Runs on every exit from the try, including the early returns, so start and
					// end entries stay paired.
					cPerformanceLogger.LogPerformanceEnd(LogDeep, lMI,
																 RequestInfo.id, RequestInfo.created, lStartTime);
				}
				if (lMI != null) cLogManager.LogMethodEnd(lMI);
			}

			// Reached after a null request list, a missing array, or a caught exception.
			return null;
		}


		/// <summary>
		/// Follows the same flow as the used-bandwidth method, using the available-bandwidth table
		/// name and request format.
		/// </summary>
		public async Task<List<LORDALIX.FASD.Base.cF4SDHealthCardRawData.cHealthCardDetailsTable>> GetSessionMetricsDetailsOutputBandwidthAvailableAsync(Guid Sessionid, string TenantId, LORDALIX.FASD.Base.cF4sdWebRequestInfo RequestInfo, int MaxAge, DateTime RefTime, int LogDeep, CancellationToken Token)
        {
			MethodBase lMI = null;
			if (cLogManager.DefaultLogger.IsDebug)
			{
				lMI = MethodInfo.GetCurrentMethod();
				cLogManager.LogMethodBegin(lMI);
			}

			// measure performance      
			if (cPerformanceLogger.IsActive && RequestInfo != null)
			{
				if (lMI == null) lMI = MethodInfo.GetCurrentMethod();
				cPerformanceLogger.LogPerformanceStart(LogDeep, lMI,
																 RequestInfo.id, RequestInfo.created);
			}
			DateTime lStartTime = DateTime.UtcNow;


			try
            {
                // No configured available-bandwidth table means null is returned before any Citrix
                // call.
                if (!Collector.ClusterConfig.Tables.TryGetValue(constTableNameSessionDetailsOutputBandwidthAvailable, out cDataHistoryConfigTable SessionDetailsOutputBandwidthAvailableTable)) { return null; }

                var c = string.Format(constCitrixSessionMetricsOutputBandwidthAvailable, Sessionid);
                cCitrixCommunicationSystem lCommAnterv = await GetCitrixCommunicationForSystemAsync(TenantId, true);
                if (lCommAnterv == null) { return null; }

				cCitrixApiResultList lRequestList = await lCommAnterv.Monitor.Request.RequestListAsync(c);
                if (lRequestList != null)
                {
                    var lSessionMetricsDetailsOutputBandwidthAvailableResult = (JObject)lRequestList[0].Result;
                                  
                    var lHealthCards = new List<LORDALIX.FASD.Base.cF4SDHealthCardRawData.cHealthCardDetailsTable>();

                    var lResultChildren = lSessionMetricsDetailsOutputBandwidthAvailableResult.Children();
                    var lResultArray = lSessionMetricsDetailsOutputBandwidthAvailableResult["SessionMetrics"] as JArray;

					if (lResultArray != null)
                    {
                        var lDetailsTable = new cF4SDHealthCardRawData.cHealthCardDetailsTable
                        {
                            Name = constTableNameSessionDetailsOutputBandwidthAvailable,
                            Columns = SessionDetailsOutputBandwidthAvailableTable.Columns.Values.Select(v => v.SourceName).ToList(),
                            Values = new Dictionary<int, List<object[]>>()
						};

						// As above, samples are bucketed by calendar date of CollectedDate, and
						// entries without a parseable date are ignored.
						var lGroupedResults = lResultArray.Where(v => v["CollectedDate"] != null && DateTime.TryParse(v["CollectedDate"]?.ToString(), out _))
                            .GroupBy(v => DateTime.Parse(v["CollectedDate"].ToString()).Date);

						// Fills day offsets 0 to MaxAge-1 back from RefTime, giving days without
						// samples an empty list.
						for (int i = 0; i < MaxAge; i++)
                        {
							var referenceDate = RefTime.AddDays(-i).Date;
							var matchingGroup = lGroupedResults.FirstOrDefault(g => g.Key.Equals(referenceDate));
							if (matchingGroup == null)
							{
								lDetailsTable.Values[i] = new List<object[]>();
							}
							else
							{
								int lLogCount = 0;
								foreach (var lCitrixMet in matchingGroup)
								{
									try
									{
										var dicVals = lCitrixMet.Children<JProperty>().ToDictionary(prop => prop.Name, prop => (object)prop.Value?.ToObject<object>());

										var columnValues = lDetailsTable.Columns.Select(colname => dicVals.TryGetValue(colname, out var value) ? value : null).ToArray();

										if (!lDetailsTable.Values.ContainsKey(i))
										{
											lDetailsTable.Values[i] = new List<object[]>();
										}
										lDetailsTable.Values[i].Add(columnValues);
									}
									catch (Exception eee)
									{
										cLogManager.LogEntry("Error processing session entry '" + lCitrixMet.Path + "'", LogLevels.Error);
										cLogManager.LogException(eee, LogLevels.Error);
									}

									lLogCount++;
								}
							}
						}
						// Switches the column list from SourceName to Name after the rows are
						// built, keeping positions aligned.
						lDetailsTable.Columns = SessionDetailsOutputBandwidthAvailableTable.Columns.Values.Select(v => v.Name).ToList();
						lHealthCards.Add(lDetailsTable);
						return lHealthCards;
					}

					// Logged when the first result has no SessionMetrics array; the method then
					// returns null.
					cLogManager.LogEntry($"Could not get detailed Session information from citrix with id {Sessionid}. Session content is empty.", LogLevels.Warning);
					

                }
            }
            catch (Exception ex)
            {
                cLogManager.LogException(ex, LogLevels.Error);

			}
			finally
			{
				// measure performance                
				if (cPerformanceLogger.IsActive && RequestInfo != null)
				{
					cPerformanceLogger.LogPerformanceEnd(LogDeep, lMI,
																 RequestInfo.id, RequestInfo.created, lStartTime);
				}
				if (lMI != null) cLogManager.LogMethodEnd(lMI);
			}
			// Shared null return for a null request list, a missing array, or a caught exception.
			return null;
        }


		#endregion session details

	}
}
