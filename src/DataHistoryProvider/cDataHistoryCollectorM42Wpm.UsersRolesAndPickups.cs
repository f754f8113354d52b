/*
 * Fetches data from a Matrix42 web service for the collector: the values of a pickup list as one
 * static table, the write-back of a ticket solution, a user's info and role names, the membership
 * groups those roles map to, and the row count of a data query. GetF4SDRoles builds on
 * GetUserRoles, which posts a MemberOf relation query for the user. A failed pickup fetch or a
 * failed write calls StartOnlineValidation, which runs ValidateConnectionAsync in the background
 * when the collector enables automatic connection checks. Every method catches and logs its
 * exceptions, then returns null, false or -1 instead of throwing.
 */
using LORDALIX.FASD.Base;
using LORDALIX.Logging;
using LORDALIX.Matrix42.WebClient;
using SysaRo.DataSources;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Mime;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Web;
using System.Xml.XPath;

namespace LORDALIX.DataHistoryProvider
{
    public partial class cDataHistoryCollectorM42Wpm : cDataHistoryCollectorModule, ISearchResultRelationProvider
    {
        #region Request User Pickup Values

        /// <summary>
        /// Builds one static user table from the pickup named in the first sub-table's template,
        /// with one column per configured column, filled from the JSON array the service returns.
        /// Returns null when there is no sub-table, the template is not a pickup template, the
        /// request fails, the body is empty, or an exception is raised.
        /// </summary>
        private async Task<List<cF4SDHealthCardRawData.cHealthCardTable>> GetUserPickupValuesAsync(cDataHistoryConfigTable TableConfig, cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token)
        {
            // The method handle is fetched only when debug logging is on, so the reflection cost
            // is paid only when it will be logged.
            var CM = cLogManager.DefaultLogger.IsDebug ? MethodBase.GetCurrentMethod() : null;
            if (CM != null)
                cLogManager.LogMethodBegin(CM);

            if (cPerformanceLogger.IsActive && requestInfo != null)
            {
                // Performance logging needs the method handle even when debug logging is off.
                if (CM == null) CM = MethodBase.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created);
            }
            var _startTime = DateTime.UtcNow;
            try
            {
                // A null TableConfig makes the lifted comparison false, so it returns null the
                // same way an empty SubTables does.
                if (!(TableConfig?.SubTables.Count > 0))
                    return null;
                cDataHistoryConfigQueryTemplate Template = TableConfig.SubTables.Values.First().Template;
                if (!(Template is cDataHistoryConfigQueryTemplateM42Pickup _template))
                    return null;
                // Build columns
                var colInfo = new List<string>();
                // The service is asked only for the configured columns, named by SourceName, the
                // property names the JSON rows will carry.
                foreach (var _colInfo in TableConfig.Columns.Values)
                {
                    colInfo.Add(_colInfo.SourceName);
                }
                var columns = string.Join(",", colInfo);
                // FilteredGroup -1 means no filter; for example FilteredGroup 2 gives the where
                // clause StateGroup = '2'.
                var where = (_template.FilteredGroup == -1) ? "" : $"StateGroup = '{_template.FilteredGroup}'";
                // The last three format slots are filled with empty strings, and
                // RemoveEmptyQueryParameters is then applied to the URL.
                var _strUrl = string.Format(constUrlFragmentsGetList, _template.PickupName, where, columns, string.Empty, string.Empty, string.Empty);
                _strUrl = RemoveEmptyQueryParameters(_strUrl);
                var _wc = await GetWebClient(requestInfo, Token);

                HttpResponseMessage res = await _wc.HttpEnh.GetAsync(_strUrl);
                if (res?.IsSuccessStatusCode == true)
                {
                    var strJson = await res.Content.ReadAsStringAsync();
                    if (!string.IsNullOrEmpty(strJson))
                    {
                        JArray PickupResult = JsonConvert.DeserializeObject<JArray>(strJson);
                        var retVal = new cF4SDHealthCardRawData.cHealthCardTable
                        {
                            Name = TableConfig.Name,
                            InformationClass = enumFasdInformationClass.User,
                            Origin = enumDataHistoryOrigin.M42Wpm,
                            IsStatic = true,
                            TableType = eDataHistoryTableType.Static
                        };
                        // Init Lookups
                        var _dicColInfo = new Dictionary<string, cDataHistoryConfigColumnBase>(TableConfig.Columns.Count);
                        // Maps each SourceName to its position, so a JSON property lands in the
                        // same array slot as its column in _lstResultCols.
                        var _dicIndex = new Dictionary<string, int>(TableConfig.Columns.Count);
                        var _lstResultCols = new List<cF4SDHealthCardRawData.cHealthCardTableColumn>(TableConfig.Columns.Count);
                        // These record where the Position and DisplayString columns sit, for
                        // sorting. -1 means the column is not configured and that sort is skipped.
                        int _idxPosition = -1,
                            _idxName = -1;
                        // Create Columns
                        int _i = 0;
                        foreach (var _colInfo in TableConfig.Columns.Values)
                        {
                            // The result columns are created in configuration order, so index _i
                            // in _lstResultCols matches index _i in every row array.
                            var _col = new cF4SDHealthCardRawData.cHealthCardTableColumn(retVal)
                            {
                                ColumnName = _colInfo.Name
                            };
                            retVal.Columns[_colInfo.Name] = _col;

                            _dicColInfo[_colInfo.SourceName] = _colInfo;
                            _dicIndex[_colInfo.SourceName] = _i;
                            _lstResultCols.Add(_col);
                            if (_colInfo.SourceName == "Position")
                                _idxPosition = _i;
                            if (_colInfo.SourceName == "DisplayString")
                                _idxName = _i;
                            _i++;
                        }

                        // Create Result Rows
                        var _result = new List<Object[]>();
                        // Each array element is one pickup entry whose properties are read by
                        // name. Properties that are not configured are ignored, and configured
                        // ones that are missing stay null in the row.
                        foreach (JToken _row in PickupResult)
                        {
                            var _s = _row.ToString();
                            try
                            {
                                var IdsValid = true;
                                // The row array always has one slot per configured column, even
                                // when the entry carries fewer properties.
                                Object[] _resultRow = new Object[TableConfig.Columns.Count];
                                _resultRow.Initialize();
                                foreach (JToken _col in _row)
                                {

                                    // Only scalar properties are taken; nested objects or arrays
                                    // are skipped.
                                    if (_col is JProperty prop && prop.Value is JValue val)
                                    {
                                        if (_dicColInfo.TryGetValue(prop.Name, out var _colInfo))
                                        {
                                            if (_dicIndex.TryGetValue(prop.Name, out var _idx))
                                            {
                                                // The raw JSON value is converted to the column's
                                                // configured type before it is stored or checked.
                                                object objVal = ConvertToF4sdType(val.Value, _colInfo.ValueType);
                                                // A key column that converts to null or to an empty
                                                // string makes the row unusable. For example, an
                                                // entry whose key property is "" is dropped.
                                                if (TableConfig.KeyColumns.Contains(_colInfo) &&
                                                    (objVal == null || ((objVal is string _str) && (_str == String.Empty))))
                                                    IdsValid = false;
                                                _resultRow[_idx] = objVal;

                                            }
                                        }
                                    }


                                }
                                if (!IdsValid)
                                {
                                    // Invalid rows are never added, so they do not reach the
                                    // columns or the sort.
                                    continue;
                                }
                                _result.Add(_resultRow);

                            }
                            catch (Exception E)
                            {
                                // A failing entry is logged with its JSON text and skipped, and
                                // the remaining entries are still processed.
                                var _msg = $"Error getting M42 pickup values for tale {TableConfig.Name} at '{_row}'";
                                cLogManager.LogEntry(_msg, LORDALIX.Logging.LogLevels.Error);
                                cLogManager.LogException(E, LogLevels.Error);
                            }
                        }
                        // Implement sorting
                        switch (_template.Sorting)
                        {
                            // Sorts ascending by Position with null positions last. For example,
                            // positions 3, null, 1 end up as 1, 3, null.
                            case cDataHistoryConfigQueryTemplateM42Pickup.enumSorting.byPosition:
                                if (_idxPosition >= 0)
                                {
                                    try
                                    {
                                        // The comparison casts each value to int. If the converted
                                        // values are not boxed ints, the cast throws, the
                                        // exception is ignored, and the rows are written in
                                        // whatever order the list then holds.
                                        _result.Sort((x, y) =>
                                        {
                                            var a = x[_idxPosition];
                                            var b = y[_idxPosition];
                                            if ((a == null) && (b != null))
                                                return 1;
                                            else if ((a != null) && (b == null))
                                                return -1;
                                            else if ((a == null) && (b == null))
                                                return 0;
                                            else
                                                return ((int)a).CompareTo((int)b);
                                        });
                                    }
                                    catch { }
                                }
                                break;
                            // Sorts by DisplayString using string.CompareTo, which compares by the
                            // current culture. A null first value or a non-string value throws,
                            // and that exception is ignored.
                            case cDataHistoryConfigQueryTemplateM42Pickup.enumSorting.byName:
                                if (_idxName >= 0)
                                {
                                    try
                                    {
                                        // Any exception from this comparison is swallowed the same
                                        // way as in the position sort.
                                        _result.Sort((x, y) => ((string)x[_idxName]).CompareTo((string)y[_idxName]));

                                    }
                                    catch
                                    {
                                    }
                                }
                                // Any other sorting value leaves the rows in the order the service
                                // returned.
                                break;
                        }
                        // Sorting successfull, or not wanted -> put values into columns
                        foreach (Object[] _entry in _result)
                        {
                            // Rows are transposed into the columns, so each column's Values gets
                            // one entry per kept row, in the final row order.
                            for (int _idx = 0; _idx < TableConfig.Columns.Count; _idx++)
                            {
                                var _col = _lstResultCols[_idx];
                                _col.Values.Add(_entry[_idx]);
                            }
                        }

                        // The result is always a single table, wrapped in a list to match the
                        // caller's signature.
                        return new List<cF4SDHealthCardRawData.cHealthCardTable> { retVal };

                    }
                }
                // Reached only when the request failed or the body was empty; a background
                // connection check may then start before null is returned.
                StartOnlineValidation();
            }
            catch (Exception E)
            {
                // Exceptions from building the URL, the request or parsing end here, and the
                // method returns null.
                cLogManager.LogException(E, LogLevels.Error);
            }
            finally
            {
                if (cPerformanceLogger.IsActive && requestInfo != null)
                {
                    // Reports the elapsed time since _startTime for the same request id that was
                    // passed at the start.
                    cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime);
                }

                if (CM != null)
                    cLogManager.LogMethodEnd(CM);
            }
            return null;
        }

        #endregion

        #region Late Delivery

        /// <summary>
        /// Reports as late delivery the ticket-history table and any table whose first sub-table
        /// uses a pickup template, such as those GetUserPickupValuesAsync fills.
        /// </summary>
        public override bool CheckIfLateDelivery(cDataHistoryConfigTable Table)
        {
            // Matching is by table name, so a table with that name counts as late delivery
            // whatever its template is.
            if (Table.Name == constTableNameTicketHistory)
                return true;
            else if (Table.SubTables?.FirstOrDefault().Value?.Template is cDataHistoryConfigQueryTemplateM42Pickup)
                return true;
            else
                return false;
        }

        #endregion
        #region Change Value Request

        /// <summary>
        /// Writes exactly one writable column of the ticket-details table back to the service by
        /// posting it as a solution for the ticket id. Returns true only when the service reports
        /// success.
        /// </summary>
        public override async Task<bool> WritePropertyAsync(cF4SDWriteParameters PropertiesToWrite, cF4sdWebRequestInfo requestInfo, CancellationToken Token)
        {
            var CM = cLogManager.DefaultLogger.IsDebug ? MethodBase.GetCurrentMethod() : null;
            if (CM != null)
                cLogManager.LogMethodBegin(CM);
            try
            {
                // Any other table, or a request carrying zero values or more than one value, is
                // refused without contacting the service.
                if (PropertiesToWrite.TableName != constTableNameTicketDetails)
                    return false;
                if (PropertiesToWrite.Values.Count != 1)
                    return false;
                // The column must exist in the cluster's ticket-details configuration and be
                // marked writable, otherwise nothing is sent.
                if (!Collector.ClusterConfig.Tables.TryGetValue(constTableNameTicketDetails, out var tableConfig))
                    return false;
                if (!tableConfig.Columns.TryGetValue(PropertiesToWrite.Values.First().Key, out var colInfo))
                    return false;
                if (!colInfo.IsWritable)    // This column is not allowed to be writable!
                    return false;

                // The value is turned into a string and then serialized as a JSON string literal,
                // so the text abc is sent as "abc" with quotes and escapes.
                var strSolution = JsonConvert.SerializeObject(PropertiesToWrite.Values.First().Value.ToString());
                StringContent _content = new StringContent(strSolution);
                // The ticket id is URL-encoded before it is inserted into the update URL.
                var _url = string.Format(constUrlUpdateSolution, HttpUtility.UrlEncode(PropertiesToWrite.id.ToString()));
                var _wc = await GetWebClient(requestInfo, Token);

                HttpResponseMessage res = await _wc.HttpEnh.PostAsync(_url, _content, Token);
                if (res?.IsSuccessStatusCode == true)
                    return true;
                else
                {
                    // A non-success or null response triggers a background connection check and
                    // then returns false.
                    StartOnlineValidation();
                }
            }
            catch (Exception E)
            {
                // Exceptions such as network failures are logged and also lead to false.
                cLogManager.LogException(E, LogLevels.Error);
            }
            finally
            {
                if (CM != null)
                    cLogManager.LogMethodEnd(CM);
            }
            return false;
        }

        #endregion

        #region Check Connection and Authentication

        /// <summary>
        /// Shaped as a timer callback. Each run clears the per-user web cache and then revalidates
        /// the connection. As an async void method, its own try/catch is the only place its
        /// exceptions are handled.
        /// </summary>
        private async void onlineTimerCallback(object state)
        {
            var CM = cLogManager.DefaultLogger.IsDebug ? MethodBase.GetCurrentMethod() : null;
            if (CM != null)
                cLogManager.LogMethodBegin(CM);
            try
            {
                CleanupUserWebCache();
                // No cancellation token is passed, so a check that has started runs to completion.
                await ValidateConnectionAsync(false, CancellationToken.None);
            }
            catch (Exception E)
            {
                cLogManager.LogException(E, LogLevels.Error);
            }
            finally
            {
                if (CM != null)
                    cLogManager.LogMethodEnd(CM);
            }
        }

        /// <summary>
        /// Starts a connection check on the thread pool without awaiting it, so the caller is not
        /// delayed. Nothing runs when Collector is null or autoConnectionCheck is not true.
        /// </summary>
        private void StartOnlineValidation()
        {
            if (Collector?.autoConnectionCheck == true)
                Task.Run(() => ValidateConnectionAsync(false, System.Threading.CancellationToken.None));
        }

        #region Online Status

        /// <summary>
        /// Reads IsOnline while holding _OnlineCheckCriticalSection, so the read waits for any
        /// other holder of that semaphore to release it first.
        /// </summary>
        public async Task<bool> CheckOnline()
        {
            await _OnlineCheckCriticalSection.Semaphore.WaitAsync();
            try
            {
                return IsOnline;
            }
            catch (Exception E)
            {
                cLogManager.LogException(E, LogLevels.Error);
            }
            finally
            {
                // The semaphore is released on every path, including after the return inside try.
                _OnlineCheckCriticalSection.Semaphore.Release();
            }
            return false;
        }
        #endregion
        #endregion
        #region Get M42 User Informations

        /// <summary>
        /// Looks up a user's info by SID through the shared WebClient, not a per-request client.
        /// Returns null on cancellation, failure, an empty body, or a missing or empty user id.
        /// </summary>
        public async Task<M42UserUserInfo> GetM42UserInfoAsync(string userSid, CancellationToken Token)
        {
            var CM = cLogManager.DefaultLogger.IsDebug ? MethodBase.GetCurrentMethod() : null;
            if (CM != null)
                cLogManager.LogMethodBegin(CM);
            try
            {
                // Get M42 Userinfo for 'userSid'
                var strUrl = string.Format(constUrlGetRoleMeberships, userSid);

                HttpResponseMessage res = await WebClient.HttpEnh.GetAsync(strUrl, Token);
                // Cancellation is checked after the request completes, so a response that arrives
                // after the token was cancelled is discarded.
                if (Token.IsCancellationRequested)
                    return null;
                if (res?.IsSuccessStatusCode == true)
                {
                    var strJson = await res.Content.ReadAsStringAsync();
                    if (!string.IsNullOrEmpty(strJson))
                    {
                        M42UserUserInfo _userInfo = JsonConvert.DeserializeObject<M42UserUserInfo>(strJson);
                        // An object whose user id is Guid.Empty is treated as no user.
                        if ((_userInfo?.User?.Id != null) && (_userInfo.User.Id != Guid.Empty))
                            return _userInfo;
                    }
                }
            }
            catch (Exception E)
            {
                cLogManager.LogException(E, LogLevels.Error);
            }
            finally
            {
                if (CM != null)
                    cLogManager.LogMethodEnd(CM);
            }
            return null;
        }
        /// <summary>
        /// Posts a MemberOf relation query from the user object to role objects, asking only for
        /// the Name column, and collects each non-null Name as a string. Returns null when the
        /// request fails, the body is empty, no names are found, or an exception is raised, so
        /// callers never get an empty list.
        /// </summary>
        private async Task<List<string>> GetUserRoles(Guid UserId, CancellationToken Token, string ReportTag = null, bool logDetailed = false)
        {
            var CM = cLogManager.DefaultLogger.IsDebug ? MethodBase.GetCurrentMethod() : null;
            if (CM != null)
                cLogManager.LogMethodBegin(CM);
            try
            {
                // FragmentId is the user's id, which the relation query starts from; pageSize 0 is
                // sent along with the query.
                cM42DataQueryRelationInfo _QueryRelationInfo = new cM42DataQueryRelationInfo()
                {
                    EntityClassName = "SPSUserClassBase",
                    EntityTypeName = "SPSSecurityTypeRole",
                    FragmentId = UserId,
                    columns = "Name",
                    pageSize = 0,
                    RelationName = "MemberOf"
                };
                var _json = JsonConvert.SerializeObject(_QueryRelationInfo);
                var _content = new StringContent(_json, Encoding.UTF8, "application/json");
                HttpResponseMessage _res = await WebClient.HttpEnh.PostAsync(constUrlGetDataQueryRelationItems, _content, Token);
                if (_res.IsSuccessStatusCode)
                {
                    var _strResult = await _res.Content.ReadAsStringAsync();
                    if (string.IsNullOrEmpty(_strResult))
                        return null;
                    var _roles = JsonConvert.DeserializeObject<List<JObject>>(_strResult);
                    var _retVal = new List<string>();
                    foreach (var _roleEntry in _roles)
                    {
                        var _vals = _roleEntry.Children();
                        // Each role entry is scanned for a property named exactly Name; other
                        // properties are ignored.
                        foreach (var _val in _vals)
                        {
                            try
                            {
                                if (_val is JProperty prop)
                                    if (prop.Name == "Name")
                                    {
                                        var _propGroupName = prop.Value;
                                        if (prop.Value is JValue _jVal && _jVal.Value != null)
                                        {
                                            var _groupName = _jVal.Value.ToString();
                                            _retVal.Add(_groupName);
                                        }
                                    }
                            }
                            catch (Exception E)
                            {
                                // A bad property is logged and skipped, and the remaining
                                // properties and entries are still read.
                                cLogManager.LogException(E, LogLevels.Error);
                            }
                        }
                    }
                    if (_retVal.Count > 0)
                        return _retVal;
                }
            }
            catch (Exception E)
            {
                cLogManager.LogException(E, LogLevels.Error);
            }
            finally
            {
                if (CM != null)
                    cLogManager.LogMethodEnd(CM);
            }

            return null;
        }
        /// <summary>
        /// Maps the user's role names to the configured membership groups whose RoleName matches,
        /// ignoring case. For example, the role "HelpDesk" matches a group with RoleName
        /// "helpdesk".
        /// </summary>
        private async Task<List<cF4SDMembershipGroup>> GetF4SDRoles(Guid UserId, CancellationToken Token)
        {
            var CM = cLogManager.DefaultLogger.IsDebug ? MethodBase.GetCurrentMethod() : null;
            if (CM != null)
                cLogManager.LogMethodBegin(CM);
            try
            {
                // A null result from GetUserRoles, which also stands for no roles, makes this
                // method return null.
                var _M42UserInfoRoles = await GetUserRoles(UserId, Token);
                if ((_M42UserInfoRoles != null) && (_M42UserInfoRoles.Count > 0))
                {
                    var _M42Memberships = Collector?.InfrastructureConfig?.Authorisation?.MembershipGroups?.GroupsM42;
                    var _resMembershipGroups = new List<cF4SDMembershipGroup>();
                    // When no groups are configured but the user has roles, the result is an empty
                    // list, not null.
                    if (_M42Memberships != null)
                    {
                        foreach (cF4SDMembershipGroupM42 _membership in Collector.InfrastructureConfig.Authorisation.MembershipGroups.GroupsM42.Values)
                        {
                            foreach (var _M42Role in _M42UserInfoRoles)
                            {
                                if (_M42Role.ToLowerInvariant() == _membership.RoleName.ToLowerInvariant())
                                    if (!_resMembershipGroups.Contains(_membership))
                                        _resMembershipGroups.Add(_membership);
                            }
                        }
                    }
                    return _resMembershipGroups;
                }
            }
            catch (Exception E)
            {
                cLogManager.LogException(E, LogLevels.Error);
            }
            finally
            {
                if (CM != null)
                    cLogManager.LogMethodEnd(CM);
            }
            return null;
        }

        #endregion

        #region ISearchResultRelationProvider

        /// <summary>
        /// Returns how many rows a data query would yield for the given search and filter, by
        /// posting a count request built from the first sub-table's template. Returns -1 when the
        /// template is not a data-query template, the request fails, the body is not a whole
        /// number, or an exception is raised.
        /// </summary>
        public override async Task<long> GetSelectionTableResultCountAsync(cDataHistoryConfigTable Table, List<LORDALIX.FASD.Base.cF4sdIdentityEntry> Identities, string search, cF4sdWebRequestInfo requestInfo, CancellationToken Token,
                bool resetFilter = false, List<string> filterParams = null)
        {
            var CM = cLogManager.DefaultLogger.IsDebug ? MethodBase.GetCurrentMethod() : null;
            if (CM != null)
                cLogManager.LogMethodBegin(CM);
            try
            {
                cDataHistoryConfigQueryTemplate Template = Table.SubTables.Values.First().Template;
                if (!(Template is cDataHistoryConfigQueryTemplateM42DataQueryItems _template))
                    return -1;
                // A null search is sent as an empty string.
                if (string.IsNullOrEmpty(search))
                    search = "";
                string _whereExpr = null;
                // resetFilter drops the template's where expression entirely.
                if (!resetFilter && !string.IsNullOrEmpty(_template.WhereExpression))
                {
                    // Filter values fill the {0}, {1} placeholders of the expression with single
                    // quotes doubled, so O'Brien becomes O''Brien inside a quoted literal. A null
                    // filter value stays null.
                    if (filterParams != null && filterParams.Count > 0)
                        _whereExpr = String.Format(_template.WhereExpression, filterParams.Select(p => p?.Replace("'", "''")).ToArray());
                    else
                        _whereExpr = _template.WhereExpression;
                }

                // Only the first key column is requested, since just the count is read from the
                // response.
                string _cols = Table.KeyColumns.First().SourceName;
                // Several entity type names are sent as one comma-separated string, and a blank
                // DataQueryName is sent as null.
                cM42DataQueryRelationInfo _QueryRelationInfo = new cM42DataQueryRelationInfo()
                {
                    EntityClassName = _template.EntityClassName,
                    EntityTypeName = string.Join(",", _template.EntityTypeNames),
                    DataQueryName = string.IsNullOrWhiteSpace(_template.DataQueryName) ? null : _template.DataQueryName,
                    search = search,
                    WhereExpression = _whereExpr,
                    pageSize = 0,
                    page = 0,
                    totalCounted = true,
                    columns = _cols
                };
                var _json = JsonConvert.SerializeObject(_QueryRelationInfo);
                var _content = new StringContent(_json, Encoding.UTF8, "application/json");
                var _wc = await GetWebClient(requestInfo, Token);
                // This request is posted without the cancellation token, unlike the web client
                // lookup before it.
                HttpResponseMessage res = await _wc.HttpEnh.PostAsync(constUrlGetDataQueryRelationItemsCount, _content);
                if (res.IsSuccessStatusCode)
                {
                    var _strResult = await res.Content.ReadAsStringAsync();
                    // The body must be a plain integer, such as 42; anything else falls through to
                    // -1.
                    if (long.TryParse(_strResult, out long count))
                    {
                        return count;
                    }
                }
            }
            catch (Exception E)
            {
                cLogManager.LogException(E, LogLevels.Error);
            }
            finally
            {
                if (CM != null)
                    cLogManager.LogMethodEnd(CM);
            }
            return -1;
        }

        #endregion
    }
}
