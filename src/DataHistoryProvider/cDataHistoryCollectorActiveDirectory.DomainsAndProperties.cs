/*
 * Resolves Active Directory domain names, builds LDAP property lists, converts raw directory
 * values and fetches BitLocker and LAPS data from Microsoft Graph for the Active Directory
 * collector. Domain DNS-to-NetBIOS pairs are read from the database into the shared Domains and
 * DomainsRev maps, which are guarded by locking Domains. UpdateDomainList refreshes them at most
 * once per ten minutes, and GetDomainDns and GetDomainNB call it before each lookup.
 * GetPropertyList merges fixed property sets with the columns of Active Directory clusters into
 * one lowercased map of LDAP attributes to query.
 */
using LORDALIX.FASD.Base;
using LORDALIX.Logging;
using LORDALIX.XML;
using SysaRo.DataSources;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Design.Serialization;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace LORDALIX.DataHistoryProvider
{

    public partial class cDataHistoryCollectorActiveDirectory : cDataHistoryCollectorModule, ISearchResultRelationProvider
	{
        /// <summary>
        /// Resolves the computer's connector ids, lists its BitLocker recovery keys on Graph, then
        /// requests each key's details one at a time; returns a JArray of the detail objects, or
        /// null when there are no computer ids, no Graph client or no keys.
        /// </summary>
        public async Task<object> GetBitlockerKeyTest(List<cF4sdIdentityEntry> identities, cF4sdWebRequestInfo requestInfo, CancellationToken Token)
        {
            Dictionary<enumFasdInformationClass, cF4sdConnectorIds> Ids = await Collector.getConntectorIds(identities, Token, requestInfo);
            cF4sdConnectorIds _ids;
            // Identities that yield no Computer entry end the call here, before any Graph request
            // is made.
            if (!Ids.TryGetValue(enumFasdInformationClass.Computer, out _ids))
                return null;
            string deviceId_str = "02f2fd68-a1c6-4e73-96a5-48f72792ee08";
            // Overwrites the resolved intune id with the fixed Guid parsed from the string, so the
            // request URL is built from that Guid, not from the looked-up device.
            _ids.intuneId = new Guid(deviceId_str);
            string strUrl = string.Format(constMsGraphDeviceBitlockerRecoveryKey, _ids.intuneId);
            MsGraph.cMsGraphBase MsGraph = await GetGraphForTenantAsync(_ids.tenantId);
            if (MsGraph == null)
                return null;
            MsGraph.cMsGraphResultBase resultRecoveryKeys = await MsGraph.RequestAsync(strUrl, false, HTTP.eHttpMethod.get);
            // RESULT: Array of Objects - one entry for each device-bitlocker-recovery-key
            // pick all entries one-by-one to fetch key for id 
            dynamic recoveryKeyArray = resultRecoveryKeys?.Result["value"];
            // A missing result, a missing "value" entry or an empty array all fall through to the
            // "not found" message and a null return.
            if (recoveryKeyArray is JArray && ((JArray)recoveryKeyArray).Count > 0)
            {
                JArray results = new JArray();
                // Each listed key costs one extra Graph request; with 3 keys listed, 4 requests
                // are made in total.
                foreach (var recoveryKeyId in recoveryKeyArray)
                {
                    string strUrlKey = string.Format(constMsGraphDeviceBitlockerRecoveryKeyDetails, recoveryKeyId["id"]);
                    MsGraph.cMsGraphResultBase resultKey = await MsGraph.RequestAsync(strUrlKey, false, HTTP.eHttpMethod.get);
                    // RESULT: Object (name/value pair) with one entry
                    //		name	key
                    //		value	string (max 48 characters)
                    if (resultKey?.Result != null)
                    {
                        // Detail responses whose Result is null are skipped, so the count reported
                        // below can be lower than the number of listed keys.
                        results.Add(resultKey.Result as JObject);
                    }
                }
                Collector.DoProcessUiMessage(3, String.Format("{0} Bitlocker-Key(s) erfolgreich abgerufen.", results.Count), LogLevels.Info);
                return results;
            }
            Collector.DoProcessUiMessage(3, "Kein Bitlocker-Key gefunden oder Abruf fehlgeschlagen.", LogLevels.Info);
            return null;
        }

        /// <summary>
        /// Looks up the computer's LAPS credentials on Graph and returns the first credential
        /// object with its password already decoded, or null when no ids, Graph client or result
        /// exists.
        /// </summary>
        public async Task<object> GetLapsKeyTest(List<cF4sdIdentityEntry> identities, cF4sdWebRequestInfo requestInfo, CancellationToken Token)
        {
            Dictionary<enumFasdInformationClass, cF4sdConnectorIds> Ids = await Collector.getConntectorIds(identities, Token, requestInfo);
            cF4sdConnectorIds _ids;
            if (!Ids.TryGetValue(enumFasdInformationClass.Computer, out _ids))
                return null;
            string azureId_str = "02f2fd68-a1c6-4e73-96a5-48f72792ee08";
            // As in the BitLocker method, the resolved Azure device id is replaced by the fixed
            // Guid before the URL is formatted.
            _ids.azureDeviceId = new Guid(azureId_str);
            string strUrl = string.Format(constMsGraphDeviceLAPS, _ids.azureDeviceId);
            MsGraph.cMsGraphBase MsGraph = await GetGraphForTenantAsync(_ids.tenantId);
            if (MsGraph == null)
                return null;
            MsGraph.cMsGraphResultBase Result = await MsGraph.RequestAsync(strUrl, false, HTTP.eHttpMethod.get);
            // RESULT: Object (name/value pair) with two entries
            //		name	credentials
            //			value	[array (name/value pairs inside)]
            //						  passwordBase64       string (base64 encoded password is returned)
            //						  accountName          string (username is returned)
            //		name	deviceName
            //			value	string (display-name of the device will be returned)
            if (Result != null)
            {
                JArray ResultJson = Result.Result["credentials"] as JArray;
                if (ResultJson != null)
                {
                    foreach(JObject item in ResultJson)
                    {
                        string _base64Password = (string)item["passwordBase64"];
                        // Each password is Base64 decoded and read as UTF-8, and the plain text is
                        // written back into the same "passwordBase64" field, so callers receive
                        // the decoded value under the original key name.
                        byte[] passwordBytes = System.Convert.FromBase64String(_base64Password);
                        string decodedPassword = System.Text.Encoding.UTF8.GetString(passwordBytes);
                        item["passwordBase64"] = decodedPassword;
                    }
                    Collector.DoProcessUiMessage(3, string.Format("  properties of selected credentials with {0} properties could be read.", ResultJson.Count), LogLevels.Info);
                }
                // Only the first credential is returned; an empty or missing array yields null
                // even though Graph answered.
                JObject singleCredential = (ResultJson != null && ResultJson.Count > 0) ? ResultJson[0] as JObject : null;
                return singleCredential;
            }
            return null;
        }

		/// <summary>
		/// Writes every DNS/NetBIOS pair from Domains to the database with the
		/// "UpdateAdScanDomains" statement, one call per pair, with the parameters domainDns and
		/// domainNB.
		/// </summary>
		private async Task UpdateAdDomains(cDbConnection Conn, Dictionary<string, string> Domains, cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token)
		{
			MethodBase CM = null;
			if (cLogManager.DefaultLogger.IsDebug)
			{
				// The reflected method is fetched only when debug or performance logging needs it,
				// which keeps the normal path free of reflection cost.
				CM = MethodInfo.GetCurrentMethod();
				cLogManager.LogMethodBegin(CM);
			}

			if (cPerformanceLogger.IsActive && requestInfo != null)
			{
				if (CM == null)
					CM = MethodInfo.GetCurrentMethod();
				cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created);
			}

			DateTime _startTime = DateTime.UtcNow;
			try
			{
				cDbQuery DbQuery;
				// If the statement is not known, nothing is written and no error is logged.
				if (DataHistorySqlHelper.GetWellKnownSqlStatement("UpdateAdScanDomains", out DbQuery))
				{
					foreach (KeyValuePair<string, string> Entry in Domains)
					{
						Dictionary<string, object> Params = new Dictionary<string, object>(2)
						{
							{ "domainDns", Entry.Key },
							{ "domainNB", Entry.Value }
						};
						await DataHistorySqlHelper.ExecuteAsync(Conn, DbQuery, Params, requestInfo, Token);
					}
				}
			}
			catch (Exception E)
			{
				// The first failing write stops the loop, so pairs after it are not stored; the
				// exception is logged and not rethrown.
				cLogManager.LogException(E, LogLevels.Error);
			}
			finally
			{
				if (cPerformanceLogger.IsActive && requestInfo != null)
				{
					cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime);
				}

				if (CM != null)
					cLogManager.LogMethodEnd(CM);
			}


		}

		/// <summary>
		/// Maps a NetBIOS domain name to its DNS name via DomainsRev after a possible refresh;
		/// returns null when the name is unknown or an error occurred.
		/// </summary>
		public async Task<string> GetDomainDns(string domain, cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token)
		{
			MethodBase CM = null;
			if (cLogManager.DefaultLogger.IsDebug)
			{
				CM = MethodInfo.GetCurrentMethod();
				cLogManager.LogMethodBegin(CM);
			}

			if (cPerformanceLogger.IsActive && requestInfo != null)
			{
				if (CM == null)
					CM = MethodInfo.GetCurrentMethod();
				cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created);
			}

			DateTime _startTime = DateTime.UtcNow;
			try
			{
				await UpdateDomainList(requestInfo, LogDeep + 1, Token);

				string retVal;
				lock (Domains)
				{
					// DomainsRev is read under the Domains lock because UpdateDomainList rebuilds
					// both maps together under that same lock.
					if (DomainsRev.TryGetValue(domain, out retVal))
						return retVal;
				}

			}
			catch (Exception E)
			{
				cLogManager.LogException(E, LogLevels.Error);
			}
			finally
			{
				if (cPerformanceLogger.IsActive && requestInfo != null)
				{
					cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime);
				}

				if (CM != null)
					cLogManager.LogMethodEnd(CM);
			}

			return null;
		}

		/// <summary>
		/// Maps a DNS domain name to its NetBIOS name via Domains after a possible refresh; returns
		/// null if not found.
		/// </summary>
		public async Task<string> GetDomainNB(string domain, cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token)
		{
			MethodBase CM = null;
			if (cLogManager.DefaultLogger.IsDebug)
			{
				CM = MethodInfo.GetCurrentMethod();
				cLogManager.LogMethodBegin(CM);
			}

			if (cPerformanceLogger.IsActive && requestInfo != null)
			{
				if (CM == null)
					CM = MethodInfo.GetCurrentMethod();
				cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created);
			}

			DateTime _startTime = DateTime.UtcNow;
			try
			{
				await UpdateDomainList(requestInfo, LogDeep + 1, Token);

				string retVal;
				lock (Domains)
				{
					if (Domains.TryGetValue(domain, out retVal))
						return retVal;
				}
			}
			catch (Exception E)
			{
				cLogManager.LogException(E, LogLevels.Error);
			}
			finally
			{
				if (cPerformanceLogger.IsActive && requestInfo != null)
				{
					cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime);
				}

				if (CM != null)
					cLogManager.LogMethodEnd(CM);
			}
			return null;
		}

		/// <summary>
		/// Reloads the domain maps from the "GetAdScanDomains" query when the last refresh is over
		/// ten minutes old and no other refresh is running; other callers return at once and keep
		/// using the current maps.
		/// </summary>
		public async Task UpdateDomainList(cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token)
		{
			MethodBase CM = null;
			if (cLogManager.DefaultLogger.IsDebug)
			{
				CM = MethodInfo.GetCurrentMethod();
				cLogManager.LogMethodBegin(CM);
			}

			if (cPerformanceLogger.IsActive && requestInfo != null)
			{
				if (CM == null)
					CM = MethodInfo.GetCurrentMethod();
				cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created);
			}

			DateTime _startTime = DateTime.UtcNow;

			try
			{
				bool DoUpdate = false;
				Dictionary<string, string> _domains = null;

				try
				{
					DateTime TS = DateTime.UtcNow;
					lock (Domains)
					{
						// Checking the age and claiming DomainsUpdateRunning in one locked step
						// lets exactly one concurrent caller run the query; for example, with a
						// last refresh at 09:00, a call at 09:11 refreshes and a call at 09:05
						// does not.
						if (TS > LastDomainsUpdate.AddMinutes(10) && !DomainsUpdateRunning)
						{
							DoUpdate = true;
							DomainsUpdateRunning = true;
						}
					}

					try
					{
						if (DoUpdate)
						{
							cDbQuery DbQuery;
							if (DataHistorySqlHelper.GetWellKnownSqlStatement("GetAdScanDomains", out DbQuery))
							{
								int apiError = 0;
								try
								{
									using (cDbConnection Conn = new cDbConnection(Collector.mainDbConnection))
									{
										using (DbDataReader _reader = await DataHistorySqlHelper.GetDataReaderAsync(Conn, DbQuery, null, Token, 0))
										{
											if (_reader != null)
											{
												try
												{
													// The query result is collected in a local map
													// first, so readers never see a half-filled Domains.
													_domains = new Dictionary<string, string>();
													if (_reader.HasRows)
													{
														while (await _reader.ReadAsync())
														{
															try
															{
																string domainDns = _reader.GetString(0);
																string domainNB = _reader.GetString(1);
																// Rows with an empty DNS or NetBIOS name are
																// skipped; a repeated DNS name keeps the NetBIOS
																// name of its last row.
																if (!string.IsNullOrEmpty(domainDns) && !string.IsNullOrEmpty(domainNB))
																	_domains[domainDns] = domainNB;
															}
															catch (Exception E)
															{
																cLogManager.DefaultLogger.LogException(E, LogLevels.Error);
															}
														}
													}
												}
												catch (Exception E)
												{
													cLogManager.DefaultLogger.LogException(E, LogLevels.Error);
												}
											}
										}
									}
								}
								catch (Exception E)
								{
									apiError = E.HResult;
									cLogManager.LogException(E, LogLevels.Error);
								}
								finally
								{
									if (DataHistorySqlHelper.LogSql)
										DataHistorySqlHelper.SaveSqlTimingEntry(DbQuery.Name, _startTime, "", apiError, requestInfo?.requestName);
								}
							}
						}
					}
					catch (Exception E)
					{
						cLogManager.LogException(E, LogLevels.Error);
					}
				}
				catch (Exception E)
				{
					cLogManager.LogException(E, LogLevels.Error);
				}

				if (DoUpdate)
				{
					lock (Domains)
					{
						DomainsUpdateRunning = false;
						// The shared maps are replaced only when the query returned at least one
						// pair; an empty or failed read keeps the old maps.
						if (_domains != null && _domains.Count > 0)
						{
							Domains.Clear();
							DomainsRev.Clear();
							foreach (KeyValuePair<string, string> Entry in _domains)
							{
								Domains[Entry.Key] = Entry.Value;
								// The reverse map is keyed by NetBIOS name, so two DNS names with
								// the same NetBIOS name leave only the last one reachable through
								// DomainsRev.
								DomainsRev[Entry.Value] = Entry.Key;
							}
						}
						// The timestamp is set even after a failed read, so the next attempt waits
						// another ten minutes.
						LastDomainsUpdate = DateTime.UtcNow;
					}
				}
				return;
			}
			catch (Exception E)
			{
				cLogManager.LogException(E, LogLevels.Error);
			}
			finally
			{
				if (cPerformanceLogger.IsActive && requestInfo != null)
				{
					cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime);
				}

				if (CM != null)
					cLogManager.LogMethodEnd(CM);
			}
		}

		/// <summary>
		/// Adds each property under its lowercased name unless the key is already present; the
		/// first entry for a name wins.
		/// </summary>
		private static void AddToLdapPropertyList(List<cLdapPropertyInfo> list, ref Dictionary<string, cLdapPropertyInfo> dicLdap)
		{
			foreach (cLdapPropertyInfo propertyInfo in list)
			{
				if (!dicLdap.ContainsKey(propertyInfo.Name))
					dicLdap.Add(propertyInfo.Name.ToLowerInvariant(), propertyInfo);
			}
		}
		/// <summary>
		/// Adds a config column as an LDAP property, or raises the Cardinal of an existing entry to
		/// the larger of both values; Static source columns are ignored.
		/// </summary>
		private static void AddToLdapPropertyList(cDataHistoryConfigColumn column, ref Dictionary<string, cLdapPropertyInfo> dicLdap)
		{
			if (column.SourceType == eDataHistoryQueryType.Static)
				return;

			cLdapPropertyInfo propertyInfo;
			if (dicLdap.TryGetValue(column.SourceName.ToLowerInvariant(), out propertyInfo))
				propertyInfo.Cardinal = Math.Max(propertyInfo.Cardinal, column.Cardinal);
			else
			{
				// Properties that come only from columns are always requested as strings.
				enumLdapPropertyType propertyType = enumLdapPropertyType.ldapString;
				cLdapPropertyInfo prptyInfo = new cLdapPropertyInfo() { Name = column.SourceName, LdapType = propertyType, Cardinal = column.Cardinal };
				dicLdap.Add(prptyInfo.Name.ToLowerInvariant(), prptyInfo);
			}
		}
		/// <summary>
		/// Only columns of type cDataHistoryConfigColumn are added; other column kinds in the table
		/// are skipped.
		/// </summary>
		private static void AddToLdapPropertyList(cDataHistoryConfigTable table, ref Dictionary<string, cLdapPropertyInfo> dicLdap)
		{
			foreach (cDataHistoryConfigColumnBase CFGCB in table.Columns.Values)
			{
				cDataHistoryConfigColumn CFGC = CFGCB as cDataHistoryConfigColumn;
				if (CFGC != null)
					AddToLdapPropertyList(CFGC, ref dicLdap);
			}
		}

		/// <summary>
		/// Builds the LDAP attribute map for User or Computer: the fixed main properties, the phone
		/// properties for users when phone scanning is on, then all columns of Static and History
		/// tables in matching Active Directory clusters.
		/// </summary>
		private Dictionary<string, cLdapPropertyInfo> GetPropertyList(enumFasdInformationClass InformationClass)
		{
			MethodBase CM = null;
			if (cLogManager.DefaultLogger.IsDebug)
			{
				CM = MethodInfo.GetCurrentMethod();
				cLogManager.LogMethodBegin(CM);
			}

			Dictionary<string, cLdapPropertyInfo> dicLdap = new Dictionary<string, cLdapPropertyInfo>();
			try
			{
				switch (InformationClass)
				{
					case enumFasdInformationClass.User:
						AddToLdapPropertyList(UserMainProperties, ref dicLdap);
						if (Collector.InfrastructureConfig.ActiveDirectory.ScanPhoneNumbers)
							AddToLdapPropertyList(UserPhoneProperties, ref dicLdap);
						break;
					case enumFasdInformationClass.Computer:
						AddToLdapPropertyList(ComputerMainProperties, ref dicLdap);
						break;
				}
				foreach (cDataHistoryConfigCluster cluster in Collector.ClusterConfig.Clusters.Values)
				{
					// Clusters from other origins or for another information class add nothing.
					if (cluster.Origin != enumDataHistoryOrigin.ActiveDirectory)
						continue;
					if (cluster.InformationClass != InformationClass)
						continue;

					foreach (cDataHistoryConfigTable table in cluster.Tables.Values)
						if (table.Type == eDataHistoryTableType.Static || table.Type == eDataHistoryTableType.History)
							AddToLdapPropertyList(table, ref dicLdap);
				}
			}
			catch (Exception E)
			{
				// On an exception the properties gathered so far are still returned.
				cLogManager.LogException(E, LogLevels.Error);
			}
			finally
			{
				if (CM != null)
					cLogManager.LogMethodEnd(CM);
			}

			return dicLdap;
		}

		/// <summary>
		/// Tables whose parent cluster comes from Intune are marked for late delivery; a null table
		/// or cluster gives false.
		/// </summary>
		public override bool CheckIfLateDelivery(cDataHistoryConfigTable Table)
        {
			if (Table?.ParentCluster?.Origin == enumDataHistoryOrigin.Intune)
				return true;
			return false;
		}

		/// <summary>
		/// Converts a raw directory value to the type named by ValueType; null input or any
		/// conversion exception returns null.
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
						case enumFasdValueType.BOOLEAN:
							// ActiveDirectory Values are bool, int (0/1) or string ("0"/"1"/"False"/"True")
							if (objVal == null)
								return false;
							else if (objVal is bool)
								return (bool)objVal;
							else if (objVal is int)
								return ((int)objVal) != 0;
							else if (objVal is string)
							{
								bool retVal;
								// Strings parse as "True"/"False" without regard to case;
								// otherwise only "1" counts as true, so "yes" gives false.
								if (bool.TryParse((string)objVal, out retVal))
									return retVal;
								else
									return ((string)objVal) == "1";
							}
							return false;
						case enumFasdValueType.DATETIME:
							DateTime? date = null;
							if (objVal is DateTime)
								date = ((DateTime)objVal);
							else
							{
								DateTime _s;
								// Non-DateTime values are parsed from their string form;
								// unparsable text leaves the date null.
								if (DateTime.TryParse(objVal.ToString(), out _s))
									date = _s;
							}
							if (date.HasValue)
							{
								// DateTime.MinValue (0001-01-01 00:00) is treated as no date and
								// returned as null.
								if (date == new DateTime(1, 1, 1, 0, 0, 0))
									date = null;
							}
							return date;
						default:
							// Every other value type is returned as its string form.
							return objVal.ToString();
					}
				}
			}
			catch (Exception E)
			{
				cLogManager.LogException(E, LogLevels.Error);
			}
			finally
			{

			}
			return null;
		}

		/// <summary>
		/// Returns the MD5 digest of the UTF-8 bytes in Base64; the 16-byte digest always gives a
		/// 24-character string ending in "==".
		/// </summary>
		private static string GetHash(string s)
		{
			byte[] data = System.Text.Encoding.UTF8.GetBytes(s);
			byte[] hash;
			using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
			{
				hash = md5.ComputeHash(data);
			}
			return Convert.ToBase64String(hash);
		}

		/// <summary>
		/// Builds an LDAP base DN from the node path and domain FQDN; for Path "OU=Sales" and FQDN
		/// "corp.local" the result is "OU=Sales,DC=corp,DC=local".
		/// </summary>
		private static string GetBaseDN(cDataHistoryAdScanNode Node)
		{
			try
			{
				string retVal = Node.Path;
				string[] domainParts = Node.AdDomain.FQDN.Split('.');
				foreach (string domainPart in domainParts)
				{
					retVal += ",DC=" + domainPart;
				}
				// With an empty Path the string starts with a comma, so it is stripped: "" and
				// "corp.local" give "DC=corp,DC=local".
				if (retVal.StartsWith(","))
					retVal = retVal.Remove(0, 1);
				return retVal;
			}
			catch (Exception E)
			{
				// A missing domain or FQDN throws here; the exception is logged and null is
				// returned.
				cLogManager.LogException(E, LogLevels.Error);
			}
			return null;
		}
	}
}
