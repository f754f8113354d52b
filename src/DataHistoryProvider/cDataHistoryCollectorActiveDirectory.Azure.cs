/*
 * Connects to Azure tenants through Microsoft Graph and uses those connections for two jobs:
 * linking synchronized users to their on-premises accounts, and checking what the configured
 * access can read. GetGraphForTenantAsync finds a configured tenant, logs on and keeps the client
 * in tenantGraphCache, so later calls for the same tenant reuse it. DoAzureScanAsync pages through
 * each tenant's users and writes each on-premises SID together with the Azure object id and tenant
 * id into the main SQL database. TestAzureAccess lists users, devices and Intune managed devices
 * per tenant and reads one random entry of each.
 */
using LORDALIX.Logging;
using LORDALIX.MsGraph;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace LORDALIX.DataHistoryProvider
{
	public partial class cDataHistoryCollectorActiveDirectory : cDataHistoryCollectorModule, SysaRo.DataSources.ISearchResultRelationProvider
	{
		#region Azure
		#region MsGraph

		public async Task<cMsGraphBase> GetGraphForTenantAsync(Guid tenant, Boolean force = false)
		{
			MethodBase CM = null;
			if (cLogManager.DefaultLogger.IsDebug)
			{
				CM = MethodBase.GetCurrentMethod();
				cLogManager.LogMethodBegin(CM);
			}

			try
			{
				cDataHistoryAzureTenant _AzureTenant = null;

				// With no tenant dictionary configured, the method returns null before any logon
				// attempt.
				var tenants = Collector.InfrastructureConfig.AzureTenants?.Values;
				if (tenants == null)
					return null;


				foreach (var Tenant in tenants)
				{
					if (Tenant.TenantID == tenant)
					{
						_AzureTenant = Tenant;
						break;
					}
				}

				if (_AzureTenant != null)
				{
					// The cache is checked first, so force only affects a fresh logon; a cached
					// client is returned even when force is true.
					if (_AzureTenant != null && tenantGraphCache.TryGetValue(_AzureTenant.TenantID, out cMsGraphBase cachedGraph))
						return cachedGraph;

					cMsGraphBase graph = await LogonAzureTenantAsync(_AzureTenant, force);
					// A failed logon is not cached, so the next call for this tenant tries to log
					// on again.
					if (graph != null)
						tenantGraphCache[_AzureTenant.TenantID] = graph;

					return graph;
				}
			}
			catch (Exception E)
			{
				cLogManager.LogException(E, LogLevels.Error, "GetGraphForTenantAsync");
			}
			finally
			{
				if (CM != null)
					cLogManager.LogMethodEnd(CM);
			}

			// Reached when the tenant id is not configured or when an exception was logged.
			return null;
		}

		public async Task<Boolean> DoAzureScanAsync(cF4sdWebRequestInfo requestInfo, Int32 LogDeep, CancellationToken Token)
		{
			MethodBase CM = null;
			if (cLogManager.DefaultLogger.IsDebug)
			{
				CM = MethodBase.GetCurrentMethod();
				cLogManager.LogMethodBegin(CM);
			}

			if (cPerformanceLogger.IsActive && requestInfo != null)
			{
				if (CM == null)
					CM = MethodBase.GetCurrentMethod();

				cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created);
			}

			DateTime _startTime = DateTime.UtcNow;

			try
			{
				var tenants = Collector.InfrastructureConfig.AzureTenants?.Values;
				if (tenants == null)
				{
					// A missing tenant configuration is reported but still returns true, while a
					// missing SQL statement or an unopened connection returns false.
					Collector.DoProcessUiMessage(2, " could not logon to tenant - Tenant is null ", LogLevels.Error);
					return true;
				}

				if (!DataHistorySqlHelper.GetWellKnownSqlStatement("UpdateMainUserAzureAd", out var QueryInsert))
					return false;

				using (var Conn = new cDbConnection(Collector.mainDbConnection))
				{
					if (!Conn.IsOpen)
					{
						cLogManager.LogEntry("Could not open main sql database '" + Collector.mainDbConnection.Database + "', aborting scan...'", LogLevels.Error);
						return false;
					}

					Collector.DoProcessUiMessage(0, String.Format("doing the Azure cloud scans:"), LogLevels.Info);

					// Each tenant has its own try block, so a logon or request failure in one
					// tenant is logged and the loop moves on to the next.
					foreach (var Tenant in tenants)
					{
						try
						{
							Collector.DoProcessUiMessage(1, "scanning tenat " + Tenant.Domain + " for users ...", LogLevels.Info);

							cMsGraphBase MsGraph = await GetGraphForTenantAsync(Tenant.TenantID, true);
							if (MsGraph == null)
							{
								Collector.DoProcessUiMessage(2, "error: could not logon to tenat " + Tenant.Domain, LogLevels.Error);
								continue;
							}

							// The page size 100 is formatted into the list URL, and the tenant's
							// optional user filter is appended as an extra and-clause.
							String strUrl = String.Format(constMsGraphUserList, 100);
							if (!String.IsNullOrEmpty(Tenant.ScanFilterUser))
								strUrl += " and (" + Tenant.ScanFilterUser + ")";

							cMsGraphResultList Result = await MsGraph.RequestListAsync(strUrl, Tenant.UseBetaUserFilter, true, ConsistencyLevelEventual: Tenant.ConsistencyLevelEventualUserFilter);

							Int32 Count = 0;
							Int32 Updated = 0;

							while (Result != null && Result.Count > 0)
							{
								foreach (var Entry in Result)
								{
									// Users without an on-premises SID are cloud-only for this
									// purpose; they are skipped and not counted.
									if (Entry.Result.onPremisesSecurityIdentifier == null)
									{
										continue;
									}

									Count++;

									try
									{
										String _strId = Entry.ID;

										// The entry is already counted at this point, so an id
										// that is not a GUID raises Count but not Updated.
										if (!Guid.TryParse(_strId, out Guid Id))
										{
											continue;
										}

										var _sid = Entry.Result.onPremisesSecurityIdentifier.ToString();
										// A SID that cannot be converted throws here; the
										// per-entry catch logs it and processing continues with
										// the next user.
										Byte[] arrSid = GetByteArrayFromSid(_sid) ?? throw new ArgumentException("invalid SID " + _sid);

										Dictionary<String, Object> SqlParams = new Dictionary<string, object>(2)
										{
											{ "sid_bin", arrSid },
											{ "id_azure", Id },
											{ "tenant", Tenant.TenantID }
										};

										Int32? _res = await DataHistorySqlHelper.ExecuteAsync(Conn, QueryInsert, SqlParams, requestInfo, Token);
										// A null result from ExecuteAsync compares as false, so
										// that row is not counted as updated.
										if (_res >= 0)
										{
											Updated++;
										}
									}
									catch (Exception exp)
									{
										Exception E = exp;
										cLogManager.LogException(E, LogLevels.Error, "DoAzureScanAsync");
									}
								}

								// Count and Updated are not reset per page, so each message shows
								// running totals for the tenant.
								Collector.DoProcessUiMessage(2, String.Format("{0} accounts processed, {1} updated.", Count, Updated), LogLevels.Info);

								// A short page is taken as the end: with 250 users the pages hold
								// 100, 100 and 50, and the loop stops after the third. With
								// exactly 200, the third request comes back empty and the while
								// condition ends the loop.
								if (Result.Count < 100)
								{
									// last page
									break;
								}

								// The same list object is emptied and then refilled by
								// RequestNextAsync with the next page.
								Result.Clear();

								// get next page
								if (!await MsGraph.RequestNextAsync(Result))
								{
									// error in request
									break;
								}
							}
						}
						catch (Exception exp)
						{
							Exception E = exp;
							cLogManager.LogException(E, LogLevels.Error, "DoAzureScanAsync");
						}

						Collector.DoProcessUiMessage(1, "...scanning tenat " + Tenant.Domain + " finished", LogLevels.Info);
					}

					Collector.DoProcessUiMessage(0, "... Azure cloud scans finished.", LogLevels.Info);
					return true;
				}
			}
			catch (Exception exp)
			{
				Exception E = exp;
				cLogManager.LogException(E, LogLevels.Error, "DoAzureScanAsync");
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

			return false;
		}

		private async Task TestAzureAccessItem(cMsGraphBase MsGraph, Boolean UseBeta, String strUrlList, String strUrlEntry, String MessageList, String MessageEntry, CancellationToken Token, String nameProperty = null)
		{
			// Only the first page, of up to 999 items, is requested; the count shown covers that
			// page only.
			String strUrl = String.Format(strUrlList, 999);
			cMsGraphResultList ResultAdList = await MsGraph.RequestListAsync(strUrl, UseBeta);
			if (ResultAdList != null && ResultAdList.Count > 0)
			{
				Collector.DoProcessUiMessage(1, String.Format("  {0} {1} found.", ResultAdList.Count, MessageList), LogLevels.Info);

				Random _rnd = new Random();
				// Next(Count - 1) yields an index from 0 to Count - 2, and 0 when the list holds a
				// single item.
				Int32 p = _rnd.Next(ResultAdList.Count - 1);
				String _id = ResultAdList[p].ID;

				if (!String.IsNullOrEmpty(_id))
				{
					strUrl = String.Format(strUrlEntry, _id);
					cMsGraphResultBase ResultAdEntry = await MsGraph.RequestAsync(strUrl, UseBeta, nameProperty: nameProperty);

					if (ResultAdEntry != null)
					{
						var _ty = ResultAdEntry.Result.GetType();
						// The property count is reported only when the entry came back as a
						// JObject; other result types produce no message.
						if (ResultAdEntry.Result is JObject _props)
						{
							Collector.DoProcessUiMessage(3, String.Format("  properties of random selected {0} '{1}' with {2} properties could be read.", MessageEntry, ResultAdEntry.DisplayName, _props.Count), LogLevels.Info);
						}
					}
				}
			}
			else
			{
				Collector.DoProcessUiMessage(1, "  warning: no " + MessageList + " could be found.", LogLevels.Warning);
			}
		}

		public async Task TestAzureAccess(CancellationToken Token)
		{
			MethodBase CM = null;
			if (cLogManager.DefaultLogger.IsDebug)
			{
				CM = MethodBase.GetCurrentMethod();
				cLogManager.LogMethodBegin(CM);
			}

			try
			{
				var tenants = Collector.InfrastructureConfig.AzureTenants?.Values;
				if (tenants == null)
				{
					Collector.DoProcessUiMessage(2, " could not logon to tenant - Tenant is null ", LogLevels.Error);
					return;
				}

				foreach (var Tenant in tenants)
				{
					Collector.DoProcessUiMessage(0, "test scanning tenat " + Tenant.Domain + " for users, devices and managed devices ...", LogLevels.Info);

					// Passing force asks for a new logon, but an already cached client for the
					// tenant is still returned.
					cMsGraphBase MsGraph = await GetGraphForTenantAsync(Tenant.TenantID, true);
					if (MsGraph == null)
					{
						Collector.DoProcessUiMessage(2, "error: could not logon to tenat " + Tenant.Domain, LogLevels.Error);
						continue;
					}

					// The three probes run one after another; the managed-device probe uses the
					// beta endpoint and reads its display name from deviceName.
					await TestAzureAccessItem(MsGraph, false, constMsGraphUserList, "users/{0}", "synchronized user accounts", "user", Token);
					await TestAzureAccessItem(MsGraph, false, constMsGraphDeviceList, constMsGraphDeviceEntry, "synchronized device accounts", "device", Token);
					await TestAzureAccessItem(MsGraph, true, constMsGraphManagedDeviceList, constMsGraphManagedDeviceEntry, "Intune managed Windows device accounts", "Windows device", Token, nameProperty: "deviceName");
				}
			}
			catch (Exception E)
			{
				// An exception ends the test for all remaining tenants, unlike the scan, which
				// catches per tenant.
				cLogManager.LogException(E, LogLevels.Error, "TestAzureAccess");
			}
			finally
			{
				if (CM != null)
					cLogManager.LogMethodEnd(CM);
			}
		}
		#endregion
		#endregion
	}
}
