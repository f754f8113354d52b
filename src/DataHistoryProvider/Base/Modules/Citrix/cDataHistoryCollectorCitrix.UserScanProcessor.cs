/*
 * Matches each scanned Citrix user node to a database user and records the Citrix user id as that
 * user's foreign id for the site. The collector's scan calls ProcessScannedItemAsync once per
 * node. Each call looks up the stored user by binary SID and lowercased UPN, then runs the update
 * query when a non-empty Guid comes back. Running counters and the Users list build up across
 * calls, and every constCitrixUserPaging nodes a progress message goes out through the collector.
 * SessionMessage is a plain holder for a style, title and text.
 */
using LORDALIX.FASD.Base;
using LORDALIX.FASD.Communication.Citrix;
using LORDALIX.Logging;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace LORDALIX.DataHistoryProvider.Base.Modules.Citrix
{
    public partial class cDataHistoryCollectorCitrix : cDataHistoryCollectorModule, SysaRo.DataSources.ISearchResultRelationProvider
    {
        #region internal user processor
        /// <summary>
        /// Keeps state across calls, so one instance serves one site's scan; the counters and Users
        /// are read after the scan ends.
        /// </summary>
        private class UserScanProcessor : cCitrixCommunicationMonitor.ScanEntryProcessor
        {
            #region public properties
            public int UpdatedCount { get; private set; } = 0;
            public int UnknownCount { get; private set; } = 0;
            public int TotalCount { get; private set; } = 0;
            public readonly List<cCitrixCommunicationMonitor.cCitrixUserInfo> Users = new List<cCitrixCommunicationMonitor.cCitrixUserInfo>();
            #endregion
            #region Parameter
            private cDataHistoryCollector Collector = null;
            private cDbConnection dbConnection = null;
            private cDbQuery GetUserQuery = null;
            private cDbQuery UpdateUserQuer = null;
            private cF4sdWebRequestInfo requestInfo = null;
            private int LogDeep = 0;
            private string SiteId = null;
            private cCitrixSiteInfo Site = null;
            private CancellationToken token;
            #endregion
            #region Constructor
            public UserScanProcessor(cDataHistoryCollector Collector, string SiteId, cDbConnection dbConnection, cDbQuery GetUserQuery, cDbQuery UpdateUserQuery, cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken token)
            {
                this.Collector = Collector;
                this.dbConnection = dbConnection;
                this.GetUserQuery = GetUserQuery;
                this.UpdateUserQuer = UpdateUserQuery;
                this.requestInfo = requestInfo;
                this.LogDeep = LogDeep;
                this.token = token;
                this.SiteId = SiteId;
                // A SiteId that is null or not a Guid, such as "abc", gives a site with Guid.Empty
                // as its id.
                this.Site = new cCitrixSiteInfo() { Id = Guid.TryParse(SiteId, out Guid _siteId) ? _siteId : Guid.Empty };
            }
            #endregion

            #region Methods
            public override async Task<bool> ProcessScannedItemAsync(dynamic _node, CancellationToken token)
            {
                // Returns before the try block, so a node cancelled here is not counted and
                // triggers no progress message.
                if (token.IsCancellationRequested) return false;
                try
                {
                    TotalCount++;
                    int Id = _node?.Id;
                    // The user is added before any lookup, so Users holds every node that got this
                    // far, matched or not.
                    Users.Add(new cCitrixCommunicationMonitor.cCitrixUserInfo() { UserId = Id, SiteInformation = Site });
                    string strSid = _node?.Sid;
                    string Upn = _node?.Upn;
                    string Domain = _node?.Domain;
                    Upn = Upn?.ToLowerInvariant();
                    if (UserTestReplacement != null)
                    {
                        string _search = SiteId + ":" + Upn;
                        if (UserTestReplacement.TryGetValue(_search, out string _newUpn)) Upn = _newUpn;
                    }
                    byte[] arrSid = null;
                    // A SID that cannot be converted is only logged; arrSid stays null and the
                    // lookup still runs with the UPN.
                    if (!string.IsNullOrEmpty(strSid))
                    {
                        try
                        {
                            arrSid = cDataHistoryCollectorActiveDirectory.GetByteArrayFromSid(strSid) ?? throw new ArgumentException("invalid SID " + strSid);
                        }
                        catch (Exception exp)
                        {
                            cLogManager.LogException(exp, LogLevels.Error);
                        }
                    }
                    
                    Dictionary<string, object> SqlParams = new Dictionary<string, object>
                    {
                        {"SID", arrSid },
                        {"UPN", Upn },
                    };
                    // check existing ID
                    Guid? _res = await DataHistorySqlHelper.GetScalarResultAsync<Guid?>(this.dbConnection, this.GetUserQuery, SqlParams, this.requestInfo, token);
                    if (token.IsCancellationRequested) return false;
                    // A null or empty Guid means no matching user, which is counted as unknown.
                    if ((_res!=null) && (_res.Value!=Guid.Empty))
                    {
                        Guid _mainId = (Guid)_res;

                        // update foreign id in AuthClient
                        SqlParams = new Dictionary<string, object>
                        {
                            {"id", _mainId },
                            {"origin", 8 },
                            {"instance", SiteId },
                            {"id_foreign", Id.ToString() },
                        };
                        int? _insRes = await DataHistorySqlHelper.ExecuteAsync(this.dbConnection, this.UpdateUserQuer, SqlParams, this.requestInfo, token);
                        // With an int? result, null compares false against 0, so a null result
                        // also counts as unknown.
                        if (_insRes > 0) UpdatedCount++;
                        else UnknownCount++;
                    }
                    else
                    {
                        UnknownCount++;
                    }
                    // Returns true for unmatched users as well; only cancellation and exceptions
                    // give false.
                    return true;
                }
                catch (Exception exp)
                {
                    // Any failure, such as a node Id that cannot convert to int or a query error,
                    // counts the node as unknown.
                    UnknownCount++;
                    cLogManager.LogException(exp, LogLevels.Error);
                }
                finally
                {
                    // The finally block runs after every path inside the try, including the
                    // cancellation return. With a paging value of 100, messages appear at 100, 200
                    // and so on. The "inserted or updated" figure is UpdatedCount.
                    if ((TotalCount % constCitrixUserPaging) == 0) Collector.DoProcessUiMessage(LogDeep,  $"{TotalCount} users scanned, {UpdatedCount} inserted or updated. ", LogLevels.Info);
                }

                // Reached only after an exception was caught.
                return false;
            }
            #endregion
        }
        #endregion

        /// <summary>
        /// Carries a style, title and text as three independent settable strings.
        /// </summary>
        public class SessionMessage
        {
            public string Style { get; set; }
            public string Title { get; set; }
            public string Text { get; set; }
        }
    }
}
