/*
 * Looks up the managed mobile devices of a set of users through Microsoft Graph and turns each
 * device into a search-result relation that links the device to a user. All user ids go into one
 * list request, sent through the Graph client of the first entry that has a tenant. Each returned
 * device becomes an active MobileDevice result whose last-used time is its last sync. Null comes
 * back when no client is available, the list is empty or any step throws.
 */
using System.Data;
using System.DirectoryServices.AccountManagement;
using System.Reflection;

using LORDALIX.FASD.Base;
using LORDALIX.Logging;
using LORDALIX.MsGraph;
using System;
using System.DirectoryServices.Protocols;
using System.Net.Http;

using SysaRo.DataSources;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using System.Linq;
using SysaRo;

namespace LORDALIX.DataHistoryProvider
{
    public partial class cDataHistoryCollectorActiveDirectory : cDataHistoryCollectorModule, ISearchResultRelationProvider
    {
        public async Task<List<cF4sdApiSearchResultRelation>?> GetUserMobileDevicesAsync(List<cF4sdConnectorIds> UserId, CancellationToken Token, cF4sdWebRequestInfo requestInfo)
        {
			// debugging flags
			MethodBase? CM = null;

			// CM is set only when debug logging is on, so the finally block writes the end entry
			// only in that case.
			if (cLogManager.DefaultLogger.IsDebug) {
				CM = MethodBase.GetCurrentMethod();
				cLogManager.LogMethodBegin(CM);
			}
			
			try
			{
				// Null entries are skipped, and the Intune ids are joined with commas, so two
				// users give "a,b" in the request URL.
				var userIds = string.Join(",", UserId.Where(u=>u != null).Select(u=>u.intuneId.ToString()));
				var tenantId = UserId?.FirstOrDefault(u => u?.tenantId != Guid.Empty)?.tenantId;
				var strUrl = string.Format(constMsGraphManagedMobileDeviceList, userIds);

				var MsGraph = await GetGraphForTenantAsync(tenantId ?? Guid.Empty, true);
				if(MsGraph == null) return null;

				cMsGraphResultList Result = await MsGraph.RequestListAsync(strUrl, false, false, false, false);
				if (Result != null && Result.Count > 0)
				{
					var searchResult = new List<cF4sdApiSearchResultRelation>(Result.Count);
					foreach (var Entry in Result)
					{
						DateTime endDate = DateTime.MinValue;
						// A missing or unparsable sync time falls back to the current UTC time.
						if (!DateTime.TryParse(Entry.Result.lastSyncDateTime?.ToString(), out endDate))
							endDate = DateTime.UtcNow;
						cF4sdApiSearchResultRelation searchInfo = new()
						{
							Type = enumF4sdSearchResultClass.MobileDevice,
							Name = Entry.Result.deviceName?.ToString(),
							DisplayName = Entry.Result.deviceName?.ToString(),
							LastUsed = endDate,
							UsingLevel = 0.0,
							id = Entry.Result.id,
							Status = enumF4sdSearchResultStatus.Active,
							Identities = new cF4sdIdentityList()
							{
								{ new cF4sdIdentityEntry()
									{
										Class = enumFasdInformationClass.MobileDevice,
										Id = Entry.Result?.id,
									}
								},
								{ new cF4sdIdentityEntry()
									{
										// When the device carries no user id (null or DBNull), the
										// Id of the first requested user is used instead.
										Class = enumFasdInformationClass.User,
										Id = (Entry.Result.userId == null || Entry.Result?.userId == DBNull.Value) ? UserId[0].Id:Entry.Result.userId,
									}
								},
							}
						};				
						searchResult.Add(searchInfo);
					}

					return searchResult;
				}
			}
			catch (Exception e)
			{
				// The exception is logged but not rethrown, so control falls through to the null
				// return.
				cLogManager.LogException(e, LogLevels.Error);
			}
			finally
			{
				if (CM != null)
					cLogManager.LogMethodEnd(CM);
			}

			return null;
		}    
    }
}
