/*
 * Reads ticket data for a single ticket (its details and its history) or for a user from a remote
 * ticket service, and turns each JSON reply into health-card tables shaped by the cluster's table
 * configuration. Each of the three async readers works the same way: it looks up its table config,
 * builds a URL from a constant template, sends a GET through the client from GetWebClient, and
 * keeps the reply's top-level scalar properties in a dictionary keyed by property name. It then
 * fills each configured column by matching its SourceName against that dictionary and converting
 * the value with ConvertToF4sdType. Each reader returns a one-table list, or null on any failure.
 * A failed or empty reply also calls StartOnlineValidation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.DirectoryServices.AccountManagement;
using System.Threading.Tasks;
using System.Threading;

using LORDALIX.Logging;
using System.Security.Principal;
using System.Security.Cryptography;
using LORDALIX.Matrix42.WebClient;
using System.Net.Http;
using LORDALIX.FASD.Base;
using LORDALIX.XML;
using LORDALIX.DataHistoryProvider;
using System.Reflection;
using static LORDALIX.DataHistoryProvider.cDataHistoryCollectorM42Wpm;
using System.Security.Policy;
using SysaRo.DataSources;
using System.Diagnostics.Contracts;

namespace LORDALIX.DataHistoryProvider
{
    public partial class cDataHistoryCollectorM42Wpm : cDataHistoryCollectorModule, ISearchResultRelationProvider
    {
        private async Task<List<cF4SDHealthCardRawData.cHealthCardTable>> GetTicketMainTableAsync(Guid TicketId, cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token)
        {
            #region Logging

            // CM stays null unless debug or performance logging is on, and the finally block
            // checks the same conditions, so method begin and end entries always come in pairs.
            MethodBase CM = null;

            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodInfo.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }

            if (cPerformanceLogger.IsActive == true && requestInfo != null)
            {
                if (CM == null) CM = MethodInfo.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created);
            }

            // The start time is taken after the begin-logging calls, so the elapsed time passed to
            // LogPerformanceEnd leaves out their cost.
            DateTime _startTime = DateTime.UtcNow;

            #endregion

            try
            {
				cDataHistoryConfigTable M42TableDetails;
				// A missing table config returns null at once without calling
				// StartOnlineValidation, but the finally block still closes the logging.
				if (!Collector.ClusterConfig.Tables.TryGetValue(constTableNameTicketDetails, out M42TableDetails))
					return null;

				// The Guid fills the template's first placeholder in its default hyphenated form.
				string strUrl = string.Format(constUrlGetTicketDetails, TicketId);

                cM42WebClient _wc = await GetWebClient(requestInfo, Token);

                HttpResponseMessage res = await _wc.HttpEnh.GetAsync(strUrl);
                if(cLogManager.DefaultLogger.IsDebug)
                    cLogManager.LogEntry("SpecialDebug GetTicketMainTableAsync #1", LogLevels.Debug);

                // A null response and a non-success status both take the warning branch below.
                if (res?.IsSuccessStatusCode ?? false)
                {
                    string strJson = await res.Content.ReadAsStringAsync();

					if (!string.IsNullOrEmpty(strJson))
					{
                        if (cLogManager.DefaultLogger.IsDebug)
                            cLogManager.LogEntry("SpecialDebug GetTicketMainTableAsync #2", LogLevels.Debug);
                        // A reply that is valid JSON but not an object, such as an array, makes
                        // this call throw, so the outer catch logs it and the method returns null.
                        JObject ticketInfos = JsonConvert.DeserializeObject<JObject>(strJson);

						cF4SDHealthCardRawData.cHealthCardTable retVal = new cF4SDHealthCardRawData.cHealthCardTable
						{
							Name = constTableNameTicketDetails,
							InformationClass = enumFasdInformationClass.Ticket,
							Origin = enumDataHistoryOrigin.M42Wpm,
							IsStatic = true,
							TableType = eDataHistoryTableType.Static,
						};
						Dictionary<string, object> dicVals = new Dictionary<string, object>();
						// Only direct properties of the root object are read; the loop below drops
						// nested objects and arrays.
						var vals = ticketInfos.Children();
                        if (cLogManager.DefaultLogger.IsDebug)
                            cLogManager.LogEntry("SpecialDebug GetTicketMainTableAsync #3", LogLevels.Debug);
                        foreach (JToken token in vals)
						{
							try
							{
								if (token is JProperty prop)
								{
									// JValue.Value holds the parsed scalar: JSON integers arrive
									// as long, strings as string, ISO date strings usually as
									// DateTime, and JSON null as null.
									if (prop.Value is JValue val)
										dicVals[prop.Name] = val.Value;
								}
							}
							catch (Exception E)
							{
								cLogManager.LogEntry("Error getting M42 ticket detail property '"+token.Path+"'", LogLevels.Error);
								cLogManager.LogException(E, LogLevels.Error);
							}
						}
                        if (cLogManager.DefaultLogger.IsDebug)
                            cLogManager.LogEntry("SpecialDebug GetTicketMainTableAsync #4", LogLevels.Debug);
                        // Every configured column gets exactly one value, so the result is a
                        // single-row table; a property the reply lacks becomes a null value rather
                        // than a missing column.
                        foreach (cDataHistoryConfigColumnBase colInfo in M42TableDetails.Columns.Values)
						{
							try
							{
								if (!dicVals.TryGetValue(colInfo.SourceName, out var objVal))
									objVal = null;
								objVal = ConvertToF4sdType(objVal, colInfo.ValueType);

								var _col = new cF4SDHealthCardRawData.cHealthCardTableColumn(retVal)
								{
									ColumnName = colInfo.Name,
									Values = new List<object>() { objVal },
								};
								// Only a writable column read from "SolutionHtml" is flagged
								// writable here; writable columns with any other source stay
								// read-only in this table.
								if(colInfo.IsWritable && colInfo.SourceName == "SolutionHtml")
								{
									_col.IsWritable = true;
								}

								// If building a column throws, the empty catch skips that column
								// only, so the table can come back with fewer columns than the
								// config lists.
								retVal.Columns[colInfo.Name] = _col;
							}
							catch
							{
							}
						}

                        if (cLogManager.DefaultLogger.IsDebug)
                            cLogManager.LogEntry("SpecialDebug GetTicketMainTableAsync #5", LogLevels.Debug);
                        return new List<cF4SDHealthCardRawData.cHealthCardTable>() { retVal };
					}
					else
					{
						cLogManager.LogEntry($"Could not get detailed ticket information for ticket wit id {TicketId}. Ticket content is empty.", LogLevels.Warning);
					}
				}
				else
				{
					cLogManager.DefaultLogger.LogHttpResponseMessage(res, $"Could not get detailed ticket information for ticket wit id {TicketId}.", LogLevels.Warning);
				}
                if (cLogManager.DefaultLogger.IsDebug)
                    cLogManager.LogEntry("SpecialDebug GetTicketMainTableAsync #6", LogLevels.Debug);
                // Reached only when the reply failed or had an empty body; the early config check
                // and exceptions do not get here.
                StartOnlineValidation();
                if (cLogManager.DefaultLogger.IsDebug)
                    cLogManager.LogEntry("SpecialDebug GetTicketMainTableAsync #7", LogLevels.Debug);
            }
            catch (Exception E)
            {
                cLogManager.LogException(E, LogLevels.Error);
            }
            finally
            {
                #region Logging

                if (cPerformanceLogger.IsActive == true && requestInfo != null)
                {
                    cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime);
                }

                if (CM != null) cLogManager.LogMethodEnd(CM);

                #endregion
            }

            // Every path that does not return a table ends here with null.
            return null;
        }

		/// <summary>
		/// Maps a raw JSON scalar to the value type a column is configured for; null input, and any
		/// exception (which is logged), give null for every type.
		/// </summary>
		object ConvertToF4sdType(object objVal, enumFasdValueType ValueType)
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
							// The value goes through its string form, so a Guid and a string
							// holding a Guid both pass through the same parser.
							return cXmlParser.GetGuidFromString(objVal.ToString());

						case enumFasdValueType.BOOLEAN:
							if (objVal == null)
								return false;
							// For example, the string "true" gives true, "1" gives true, and "yes"
							// or any other unmatched input gives false.
							if (objVal is bool b)
								return b;
							if (objVal is int i)
								return i != 0;
							if (objVal is string s)
							{
								if (bool.TryParse(s, out var val)) return val;
								return s == "1";
							}
							return false;

						case enumFasdValueType.DATETIME:
							// The value is used directly if it is already a DateTime, otherwise
							// its text is parsed with DateTime.TryParse under the current culture;
							// text that won't parse gives null.
							DateTime? newD = null;
							if (objVal is DateTime d)
								newD = d;
							else if (DateTime.TryParse(objVal.ToString(), out d))
								newD = d;
							if (newD.HasValue)
							{
								// The year-1 midnight value, which is DateTime's default, is
								// treated as "no date" and returned as null.
								if (newD == new DateTime(1, 1, 1, 0, 0, 0))
									newD = null;
							}
							return newD;

						case enumFasdValueType.SID:
							// a binary SID goes on in its text form ("S-1-5-21-..."), as the other modules hand it on
							return objVal is byte[] Sid ? cDataHistoryCollectorActiveDirectory.GetSidFromByteArray(Sid, "sid", null) : objVal.ToString();

						default:
							// Any other type is passed on as text, so a long 42 becomes "42".
							return objVal.ToString();
					}
				}
			}
			catch(Exception E)
			{
				cLogManager.LogException(E, LogLevels.Error);
			}
			finally
			{ }
			return null;
		}
		private async Task<List<cF4SDHealthCardRawData.cHealthCardTable>> GetTicketHistoryTableAsync(Guid TicketId, cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token)
        {
            #region Logging

            MethodBase CM = null;

            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodInfo.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }

            if (cPerformanceLogger.IsActive == true && requestInfo != null)
            {
                if (CM == null) CM = MethodInfo.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created);
            }

            DateTime _startTime = DateTime.UtcNow;

            #endregion

            try
            {
				cDataHistoryConfigTable M42TableDetails;
				if (!Collector.ClusterConfig.Tables.TryGetValue(constTableNameTicketHistory, out M42TableDetails))
					return null;

				string strUrl = string.Format(constUrlGetTicketHistory, TicketId);

                cM42WebClient _wc = await GetWebClient(requestInfo, Token);

                HttpResponseMessage res = await _wc.HttpEnh.GetAsync(strUrl);

                if (res?.IsSuccessStatusCode ?? false)
                {
                    string strJson = await res.Content.ReadAsStringAsync();

					if (!string.IsNullOrEmpty(strJson))
                    {
						// JContainer accepts a top-level array, where each element is one history
						// event; its Count sets the initial capacity of each column list.
						var ticketInfos = JsonConvert.DeserializeObject<JContainer>(strJson);
						int hLength = ticketInfos.Count;

						cF4SDHealthCardRawData.cHealthCardTable retVal = new cF4SDHealthCardRawData.cHealthCardTable
						{
							Name = constTableNameTicketHistory,
							InformationClass = enumFasdInformationClass.Ticket,
							Origin = enumDataHistoryOrigin.M42Wpm,
							IsStatic = false,
							TableType = eDataHistoryTableType.HistoryEvents,
						};
						// All configured columns are created before any entry is read, so an empty
						// array still yields a table with every column and no values.
						retVal.Columns = new Dictionary<string, cF4SDHealthCardRawData.cHealthCardTableColumn>(M42TableDetails.Columns.Count);
						foreach(cDataHistoryConfigColumnBase colInfo in M42TableDetails.Columns.Values)
						{
							retVal.Columns[colInfo.Name] = new cF4SDHealthCardRawData.cHealthCardTableColumn(retVal)
							{
								ColumnName = colInfo.Name,
								Values = new List<object>(hLength),
							};
						}

						// Each entry adds exactly one value to every column, null when the entry
						// lacks the source property, so position i in every column belongs to the
						// same event; three entries give three values per column.
						foreach (JToken Entry in ticketInfos)
						{
							Dictionary<string, object> dicVals = new Dictionary<string, object>();
							var vals = Entry.Children();
							foreach (JToken token in vals)
							{
								try
								{
									if (token is JProperty prop)
									{
										if (prop.Value is JValue val)
											dicVals[prop.Name] = val.Value;
									}
								}
								catch (Exception E)
								{
								    cLogManager.LogEntry("Error getting M42 ticket detail property '"+token.Path+"'", LogLevels.Error);
								    cLogManager.LogException(E, LogLevels.Error);
								}
							}

							foreach (cDataHistoryConfigColumnBase col in M42TableDetails.Columns.Values)
							{
								if (!retVal.Columns.TryGetValue(col.Name, out var dataCol))
									continue;

								if (dicVals.TryGetValue(col.SourceName, out var _val))
								{
									// No per-column try is needed because ConvertToF4sdType
									// catches its own exceptions; unlike the details table, no
									// column is flagged writable here.
									_val = ConvertToF4sdType(_val, col.ValueType);
									dataCol.Values.Add(_val);
								}
								else
									dataCol.Values.Add(null);
							}
						}

						return new List<cF4SDHealthCardRawData.cHealthCardTable>() { retVal };
					}
                }

                // A failed status or empty body reaches here without a warning entry, unlike
                // GetTicketMainTableAsync.
                StartOnlineValidation();
            }
            catch (Exception E)
            {
                cLogManager.LogException(E, LogLevels.Error);
            }
            finally
            {
                #region Logging

                if (cPerformanceLogger.IsActive == true && requestInfo != null)
                {
                    cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime);
                }

                if (CM != null) cLogManager.LogMethodEnd(CM);

                #endregion
            }

            return null;
        }

        private async Task<List<cF4SDHealthCardRawData.cHealthCardTable>> GetUserTicketAsync(Dictionary<enumFasdInformationClass, cF4sdConnectorIds> Identities, CancellationToken Token, cF4sdWebRequestInfo requestInfo, int LogDeep)
        {
            #region Logging

            MethodBase CM = null;

            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodInfo.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }

            if (cPerformanceLogger.IsActive == true && requestInfo != null)
            {
                if (CM == null) CM = MethodInfo.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created);
            }

            DateTime _startTime = DateTime.UtcNow;

            #endregion

            try
            {
				cDataHistoryConfigTable tableConfig;
				// Without the table config or a User identity nothing can be queried, so null is
				// returned and online validation is not started.
				if (!Collector.ClusterConfig.Tables.TryGetValue(constTableNameUserTicket, out tableConfig))
					return null;
					
				if (!Identities.TryGetValue(enumFasdInformationClass.User, out cF4sdConnectorIds idUser))
					return null;
				// The user's binary SID is turned into its string form, such as "S-1-5-21-...",
				// for the query; a malformed value gives null and an empty sid parameter.
				string strSid = cDataHistoryCollectorActiveDirectory.GetSidFromByteArray(idUser.sid, "sid", idUser.name);

				// The computer identity is optional; with no computer or no name, strOpt stays
				// empty and the URL is sent without the asset parameter.
				Identities.TryGetValue(enumFasdInformationClass.Computer, out cF4sdConnectorIds idComuter);
				string strOpt = "";
				if (idComuter != null  &&  !string.IsNullOrEmpty(idComuter.name))
					strOpt = string.Format(constUrlGetCreateTicketAssetParam, System.Web.HttpUtility.UrlEncode(idComuter.name));

				// The template's first placeholder takes the URL-encoded SID and the second takes
				// the optional asset fragment.
				string strUrl = string.Format(constUrlGetCreateTicket, System.Web.HttpUtility.UrlEncode(strSid), strOpt);
				
                cM42WebClient _wc = await GetWebClient(requestInfo, Token);

                HttpResponseMessage res = await _wc.HttpEnh.GetAsync(strUrl);

				if (res?.IsSuccessStatusCode ?? false)
				{
					string strJson = await res.Content.ReadAsStringAsync();
					if (!string.IsNullOrEmpty(strJson))
					{
						JObject ticketInfos = JsonConvert.DeserializeObject<JObject>(strJson);

						// The row is filed under the User information class, not Ticket, so it
						// attaches to the user's health card.
						cF4SDHealthCardRawData.cHealthCardTable retVal = new cF4SDHealthCardRawData.cHealthCardTable
						{
							Name = constTableNameUserTicket,
							InformationClass = enumFasdInformationClass.User,
							Origin = enumDataHistoryOrigin.M42Wpm,
							IsStatic = true,
							TableType = eDataHistoryTableType.Static,
						};
						Dictionary<string, object> dicVals = new Dictionary<string, object>();
						var vals = ticketInfos.Children();
						foreach (JToken token in vals)
						{
							try
							{
								if (token is JProperty prop)
								{
									if (prop.Value is JValue val)
										dicVals[prop.Name] = val.Value;
								}
							}
							catch (Exception E)
							{
								cLogManager.LogEntry("Error getting M42 ticket detail property '" + token.Path + "'", LogLevels.Error);
								cLogManager.LogException(E, LogLevels.Error);
							}
						}
						foreach (cDataHistoryConfigColumnBase colInfo in tableConfig.Columns.Values)
						{
							try
							{
								object objVal = null;
								// The "id" column always holds the caller's SID, whatever
								// the reply contains, so the row can be matched to the user.
								if (colInfo.Name == "id")
									objVal = idUser.sid;
								else if (!dicVals.TryGetValue(colInfo.SourceName, out objVal))
									objVal = null;
								objVal = ConvertToF4sdType(objVal, colInfo.ValueType);

								retVal.Columns[colInfo.Name] = new cF4SDHealthCardRawData.cHealthCardTableColumn(retVal)
								{
									ColumnName = colInfo.Name,
									Values = new List<object>() { objVal },
								};
							}
							catch
							{
							}
						}

						return new List<cF4SDHealthCardRawData.cHealthCardTable>() { retVal };
					}
                }

                // Reached only when the reply failed or had an empty body.
                StartOnlineValidation();
            }
            catch (Exception E)
            {
                cLogManager.LogException(E, LogLevels.Error);
            }
            finally
            {
                #region Logging

                if (cPerformanceLogger.IsActive == true && requestInfo != null)
                {
                    cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime);
                }

                if (CM != null) cLogManager.LogMethodEnd(CM);

                #endregion
            }

            return null;
        }
    }
}
