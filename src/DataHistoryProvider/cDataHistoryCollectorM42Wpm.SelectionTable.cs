/*
 * Fetches one page of a selection table from a remote data query service and reshapes the returned
 * JSON rows into per-column value lists. GetSelectionTableResultAsync reads the first sub-table's
 * template, builds the filter and the column list, and posts them as JSON through the web client.
 * It then maps each returned property to a configured column by its source name and pads the other
 * columns with nulls so that every column stays row-aligned. Any failure is logged and yields
 * null. A small helper derives when a token should be refreshed from its expiry time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LORDALIX.FASD.Base;
using LORDALIX.Logging;
using LORDALIX.Matrix42.WebClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LORDALIX.DataHistoryProvider
{
    public partial class cDataHistoryCollectorM42Wpm : cDataHistoryCollectorModule, SysaRo.DataSources.ISearchResultRelationProvider
    {
        /// <summary>
        /// Returns null when the first sub-table's template is not a data-query template, on a
        /// non-success status, on an empty response body, or on any exception.
        /// </summary>
        public override async Task<cF4SDHealthCardRawData.cHealthCardTable> GetSelectionTableResultAsync(cDataHistoryConfigTable Table, List<cF4sdIdentityEntry> Identities, string search, int PageSize, int Page, cF4sdWebRequestInfo requestInfo, CancellationToken Token, bool resetFilter = false, List<string> filterParams = null)
        {

            System.Reflection.MethodBase CM = null;
            // CM is set only when debug logging is on, so the finally block writes the end entry
            // only when a begin entry was written.
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = System.Reflection.MethodInfo.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            try
            {
                // First() throws when there are no sub-tables; the outer catch logs this, and the
                // method returns null.
                cDataHistoryConfigQueryTemplate Template = Table.SubTables.Values.First().Template;
                cDataHistoryConfigQueryTemplateM42DataQueryItems _Template = Template as cDataHistoryConfigQueryTemplateM42DataQueryItems;
                if (_Template == null)
                    return null;

                if (string.IsNullOrEmpty(search))
                    search = "";

                string strWhereClause = null;
                // When resetFilter is true, the configured filter is dropped entirely and the
                // query runs unfiltered.
                if (!resetFilter && !string.IsNullOrEmpty(_Template.WhereExpression))
                {
                    if (filterParams != null && filterParams.Count > 0)
                    {
                        // Each parameter fills a format placeholder such as {0}, with single
                        // quotes doubled, so it's becomes it''s inside a quoted literal.
                        strWhereClause = string.Format(_Template.WhereExpression, filterParams.Select(p => p?.Replace("'", "''")).ToArray());
                    }
                    else
                        strWhereClause = _Template.WhereExpression;
                }

                // The key column and all configured columns are requested from the server.
                string strColPK = Table.KeyColumns.First().SourceName;

                // Columns lists the key column first, then every configured source name; Distinct
                // removes repeats, so key ID with columns ID and Name gives "ID,Name".
                var _cqri = new cM42DataQueryRelationInfo()
                {
                    EntityClassName = _Template.EntityClassName,
                    EntityTypeName = string.Join(",", _Template.EntityTypeNames),
                    DataQueryName = string.IsNullOrWhiteSpace(_Template.DataQueryName) ? null : _Template.DataQueryName,
                    WhereExpression = strWhereClause,
                    search = search,
                    pageSize = PageSize,
                    page = Page,
                    columns = string.Join(",", new[] { strColPK }.Concat(Table.Columns.Values.Select(c => c.SourceName)).Distinct())
                };

                string _json = JsonConvert.SerializeObject(_cqri);
                StringContent _content = new StringContent(_json, Encoding.UTF8, "application/json");
                var _wpmClient = await GetWebClient(requestInfo, Token);
                System.Net.Http.HttpResponseMessage res = await _wpmClient.HttpEnh.PostAsync(constUrlGetDataQueryRelationItems, _content, Token);
                if (res.IsSuccessStatusCode)
                {
                    string strResult = await res.Content.ReadAsStringAsync();
                    if (string.IsNullOrEmpty(strResult))
                        return null;

                    List<JObject> ticketInfos = JsonConvert.DeserializeObject<List<JObject>>(strResult);

                    int intValueCount = ticketInfos.Count;

                    var retVal = new cF4SDHealthCardRawData.cHealthCardTable
                    {
                        Name = Table.Name,
                        InformationClass = Table.ParentCluster.InformationClass,
                        Origin = Table.ParentCluster.Origin,
                        IsStatic = false,
                        TableType = Table.Type,
                    };

                    // Keyed by the server-side source name so response properties can be matched;
                    // duplicate source names make ToDictionary throw, which the outer catch turns
                    // into a null result.
                    Dictionary<string, cDataHistoryConfigColumnBase> dicColInfo = Table.Columns.ToDictionary(v => v.Value.SourceName, v => v.Value);
                    foreach (var colInfo in Table.Columns.Values)
                    {
                        retVal.Columns[colInfo.Name] = new cF4SDHealthCardRawData.cHealthCardTableColumn(retVal)
                        {
                            ColumnName = colInfo.Name,
                            Values = new List<object>(intValueCount)
                        };
                    }

                    foreach (JObject _entry in ticketInfos)
                    {
                        var _props = _entry.Children();
                        // maxCount tracks the longest column after this row and drives the padding
                        // step below.
                        int maxCount = 0;
                        foreach (JToken _prop in _props)
                        {
                            try
                            {
                                // Only scalar properties are taken; nested objects and arrays are
                                // ignored.
                                if (_prop is JProperty p && !string.IsNullOrEmpty(p.Name) && p.Value is JValue v)
                                {
                                    object _value = v.Value;

                                    // Mapping
                                    if (!dicColInfo.TryGetValue(p.Name, out var _colInfo))
                                    {
                                        continue;
                                    }

                                    if (!retVal.Columns.TryGetValue(_colInfo.Name, out var _colData))
                                    {
                                        continue;
                                    }

                                    _value = ConvertToF4sdType(_value, _colInfo.ValueType);
                                    _colData.Values.Add(_value);

                                    // Example: before a row both columns hold 2 values, and the
                                    // row carries only Name, so Name grows to 3 and maxCount
                                    // becomes 3.
                                    maxCount = Math.Max(maxCount, _colData.Values.Count);
                                }
                            }
                            catch (Exception exc)
                            {
                                // A property that fails conversion is logged and skipped, and the
                                // padding below still fills its slot with null.
                                cLogManager.LogEntry("Error getting M42 ticket detail property '" + _prop?.Path + "'", LogLevels.Error);
                                cLogManager.LogException(exc);
                            }
                        }
                        // Continuing the example, ID is padded with one null to reach 3. A row
                        // with no mapped properties leaves maxCount at 0 and adds nothing to any
                        // column.
                        foreach (var _colData in retVal.Columns.Values)
                        {
                            // Alle Einträge mit dem gleichen Count "auffüllen"
                            while (_colData.Values.Count < maxCount)
                                _colData.Values.Add(null);
                        }

                    }

                    return retVal;
                }
            }
            catch (Exception exc)
            {
                cLogManager.LogException(exc);
            }
            finally
            {
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }

            return null;
        }


        /// <summary>
        /// Example: validUntil is 100 s from now, so 20 s are kept back and the refresh time is 80
        /// s from now. An already expired token gives a negative span, which Math.Max clamps to 0,
        /// so the refresh time equals validUntil.
        /// </summary>
        private cF4SDTokenValidityPeriod GetTokenValidityPeriod(DateTime validUntil)
        {
            // Refresh-Time calculation
            var totalSeconds = (validUntil - DateTime.UtcNow).TotalSeconds;
            var refreshAfterSeconds = Math.Max(0, (totalSeconds * 2) / 10); // 20% validation time

            var refreshAfter = validUntil - TimeSpan.FromSeconds(refreshAfterSeconds);
            return cF4SDTokenValidityPeriod.Create(validUntil, refreshAfter);
        }
    }
}
