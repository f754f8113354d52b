/*
 * Updates an existing ticket in the remote ticket service and then writes follow-up journal
 * entries for it. It gets a per-request web client, loads the ticket's current object for the
 * activity type, changes quickcall, category, service, affected asset and subject in place, and
 * sends the whole object back as JSON with a PUT. Only after a successful PUT does it add working
 * times, write journal entries in a fixed order (asset-not-found note, HTML description, copy
 * templates, quick-action protocol entries) and finally update the ticket's unread state. It
 * returns an empty string on success and null on a failed PUT, on cancellation or on any caught
 * exception.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using LORDALIX.FASD.Base;
using LORDALIX.Logging;

using LORDALIX.Matrix42.WebClient;

namespace LORDALIX.DataHistoryProvider
{
    /// <summary>
    /// module for accessing Matrix42-Request dataproviders per webinterface
    /// </summary>
    public partial class cDataHistoryCollectorM42Wpm : cDataHistoryCollectorModule, SysaRo.DataSources.ISearchResultRelationProvider
    {
        #region Gilt speziell für WPM
        /// <summary>
        /// ticketInfo.Ticket must hold a value, because .Value is read without a check; if it is
        /// empty the exception is caught below and the method returns null. LogDeep is passed on as
        /// LogDeep + 1 so nested calls log one level deeper.
        /// </summary>
        public async Task<string> UpdateM42TicketAsync(cApiM42Ticket ticketInfo, cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken token)
        {
            // CM is only filled when debug or performance logging needs it, so the reflection call
            // is skipped otherwise; the finally block uses CM != null to decide whether to log the
            // method end.
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            if (cPerformanceLogger.IsActive && requestInfo != null)
            {
                if (CM == null) CM = MethodBase.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created, null);
            }
            // Kept for LogPerformanceEnd in the finally block, which runs on every exit path,
            // including the early null returns.
            var _startTime = DateTime.UtcNow;

            try
            {
                cM42WebClient _webClient = await GetUserWebClient(requestInfo, LogDeep + 1, token);
                // Without a client no request can be sent, so the method returns null before
                // touching the ticket; the finally block still logs the end.
                if (token.IsCancellationRequested || _webClient == null) return null;

                // Defaults to the incident type unless AdditionalValues holds a string under
                // "ActivityType"; a non-string value there is ignored. The same type is used for
                // the update URL and for loading the object, so both address the same kind of
                // ticket.
                string activityType = constActivityTypeIncident;
                if (ticketInfo.AdditionalValues.TryGetValue("ActivityType", out object defined) && defined is string strDefined)
                {
                    activityType = strDefined;
                }

                string url = string.Format(constUrlObjectsUpdateObject, activityType, false);
                Guid ticketID = ticketInfo.Ticket.Value;
                // The full current object is loaded and edited rather than built anew, so every
                // field this method does not set is sent back in the PUT unchanged.
                dynamic ticket = await GetObjectAsync(activityType, ticketID, false, requestInfo, LogDeep + 1, token);

                //Quickcall
                if (ticketInfo.Quickcall.HasValue && ticketInfo.Quickcall.Value != Guid.Empty)
                {
                    // A missing or empty quickcall leaves the stored value alone; category below
                    // follows the same rule.
                    ticket["SPSActivityClassIncident"]["Quickcall"] = ticketInfo.Quickcall.Value;
                }
                //Category
                if (ticketInfo.Category.HasValue && ticketInfo.Category.Value != Guid.Empty)
                {
                    ticket["SPSActivityClassIncident"]["Category"] = ticketInfo.Category.Value;
                }
                //AffectedService
                if (ticketInfo.AffectedService.HasValue && ticketInfo.AffectedService.Value == Guid.Empty)
                {
                    // The service has three cases: no value leaves it unchanged, Guid.Empty clears
                    // it here, and any other Guid replaces it in the branch below.
                    ticket["SPSActivityClassBase"]["Service"] = null;
                }
                else if (ticketInfo.AffectedService.HasValue && ticketInfo.AffectedService.Value != Guid.Empty)
                {
                    ticket["SPSActivityClassBase"]["Service"] = ticketInfo.AffectedService.Value;
                }
                //AffectedDevice
                bool createAssetNotFoundJournalEntry = false;
                // The text "RemoveAffectedAssetEntry", in any letter case, clears the asset. Any
                // other non-empty text is taken as a computer name to look up. Null or empty
                // leaves the asset untouched.
                if (string.Equals(ticketInfo.AffectedAsset, "RemoveAffectedAssetEntry", StringComparison.InvariantCultureIgnoreCase))
                {
                    ticket["SPSActivityClassIncident"]["Asset"] = null;
                }
                else if (!String.IsNullOrEmpty(ticketInfo.AffectedAsset))
                {
                    bool assetNotFound = true;
                    Guid? assetId = null;
                    // Looks for assets whose computer name matches and whose state is 710. Single
                    // quotes are doubled so that a name like O'Brien becomes O''Brien and stays
                    // one string literal in the filter. Up to 10 rows are fetched, but only the
                    // first is used.
                    dynamic assetFragments = await GetFragmentListAsync(new cDataFragmentsParams()
                    {
                        Columns = "ID",
                        Ddname = "SPSAssetClassBase",
                        Pagenumber = 0,
                        Pagesize = 10,
                        Where = $"T(SPSCommonClassbase).State = 710 AND T(SPSComputerClassBase).Name = '{ticketInfo.AffectedAsset.Replace("'", "''")}'"
                    }, requestInfo, LogDeep + 1, token);
                    if (token.IsCancellationRequested) return null;

                    if (!(assetFragments == null) && assetFragments.Count > 0)
                    {
                        // A row with no ID, or with an ID that is not a GUID, counts as not found,
                        // just like an empty result.
                        string idAsString = (string)assetFragments[0]?.ID;
                        if (Guid.TryParse(idAsString, out Guid assetIdTemp))
                        {
                            assetId = assetIdTemp;
                            assetNotFound = false;
                        }
                        else
                        {
                            assetNotFound = true;
                        }
                    }
                    
                    // When no asset is found, the ticket's asset is left as it was. Only a flag is
                    // set, so that a note can be written after the update succeeds.
                    if (assetNotFound)
                    {
                        createAssetNotFoundJournalEntry = true;
                    }
                    if (assetId != null)
                    {
                        ticket["SPSActivityClassBase"]["AffectedAsset"] = assetId.Value;
                    }
                }
                //Summary
                ticket["SPSActivityClassBase"]["Subject"] = ticketInfo.Summary;
                //JSON aus Object
                dynamic _jsonContent = JsonConvert.SerializeObject(ticket, Formatting.None, new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore
                });
                //Update Ticket
                StringContent _content = new StringContent(_jsonContent, Encoding.UTF8, "application/json");
                // Sends the whole edited object. When the token was cancelled during the call, the
                // method returns null without writing any journal entries.
                HttpResponseMessage response = await _webClient.HttpEnh.PutAsync(url, _content, token);
                if (token.IsCancellationRequested) return null;

                // A non-success status skips everything below and reaches the final return null,
                // so no working times or journal entries are written for a rejected update.
                if (response.IsSuccessStatusCode)
                {
                    // Working times are added first; their outcome does not stop the journal
                    // entries that follow.
                    await AddWorkingTimesAsync(ticketID, ticketInfo.workTimes, requestInfo, LogDeep + 1, token);
                    cCreateJournalEntryInfo _entry = null;

                    if (createAssetNotFoundJournalEntry) {
                        string assetNotFoundText = "";
                        // The note text comes from AdditionalValues, and its {0} is replaced with
                        // the asset name. For example, "Asset {0} not found" with "PC-17" gives
                        // "Asset PC-17 not found". A non-string value becomes null through the
                        // as-cast, and then no note is written.
                        if(ticketInfo.AdditionalValues.TryGetValue("Dialog.CloseCase.AssetNotFoundInMatrix42", out object valueObj))
                        {
                            assetNotFoundText = valueObj as string;
                        }
                        if(!String.IsNullOrEmpty(assetNotFoundText))
                        {
                            _entry = new cCreateJournalEntryInfo()
                            {
                                Comments = string.Format(assetNotFoundText, ticketInfo.AffectedAsset),
                                ObjectId = ticketID,
                                EntryType = 0
                            };
                            await CreateM42JournalAsync(_entry, requestInfo, LogDeep + 1, token);
                        }
                    }

                    if (!String.IsNullOrEmpty(ticketInfo.DescriptionHtml))
                    {
                        _entry = new cCreateJournalEntryInfo()
                        {
                            Comments = ticketInfo.DescriptionHtml,
                            ObjectId = ticketID,
                            EntryType = (int)eJournalType.HtmlDescriptionentFromForm
                        };
                        await CreateM42JournalAsync(_entry, requestInfo, LogDeep + 1, token);
                        if (token.IsCancellationRequested) return null;
                    }
                    if (!String.IsNullOrEmpty(ticketInfo.CopyTemplates))
                    {
                        _entry = new cCreateJournalEntryInfo()
                        {
                            Comments = ticketInfo.CopyTemplates,
                            ObjectId = ticketID,
                            EntryType = (int)eJournalType.JournalentryFromCopyTemplates
                        };
                        await CreateM42JournalAsync(_entry, requestInfo, LogDeep + 1, token);
                        if (token.IsCancellationRequested) return null;
                    }
                    if(ticketInfo.SupportCaseProtocollEntries != null)
                    {
                        // Only quick-action entries produce journal entries; other protocol entry
                        // types are passed over.
                        foreach (ProtocollEntryBase protocollEntry in ticketInfo.SupportCaseProtocollEntries)
                        {
                            if(protocollEntry is QuickActionProtocollEntry entry)
                            {
                                // Reset on each pass, so an entry built for an earlier quick
                                // action is never written again for one whose result code falls
                                // outside the handled range.
                                _entry = null;
                                switch (entry.ResultCode)
                                {
                                    // Only result codes from -1 to 1 inclusive are journaled. A
                                    // code of 2 or -5 leaves _entry null, so nothing is written
                                    // for it. The entry type records whether the action ran on the
                                    // affected device.
                                    case int aud when aud >=-1 && aud <=1:
                                        var entryType = entry.WasRunningOnAffectedDevice
                                            ? (int)eJournalType.JournalEntryPerformendSuccessfullyOnAffectedDevice
                                            : (int)eJournalType.JournalEntryPerformedSuccessfully;

                                        // The "result" parameter takes the first non-null of
                                        // HtmlContent, MeasureValues and ErrorMessage.
                                        _entry = new cCreateJournalEntryInfo()
                                        {
                                            Comments = "",
                                            ObjectId = ticketID,
                                            EntryType = entryType,
                                            Parameters = new List<cCreateJournalEntryInfo.Parameter>() {
                                                    new cCreateJournalEntryInfo.Parameter{ Name= "result", Value = entry.HtmlContent ??  entry.MeasureValues ?? entry.ErrorMessage },
                                                    new cCreateJournalEntryInfo.Parameter{ Name= "quickActionName", Value = entry.Name },
                                                    new cCreateJournalEntryInfo.Parameter{ Name= "QuickActionId", Value = entry.Id },
                                                    new cCreateJournalEntryInfo.Parameter{ Name= "quickActionExecutionType", Value = entry.ExecutionTypeId },
                                                    new cCreateJournalEntryInfo.Parameter{Name="ExecutionTime", Value = entry.Time},
                                                    new cCreateJournalEntryInfo.Parameter{ Name= "AffectedDeviceName", Value = entry.AffectedDeviceName },
                                            }
                                        };
                                        break;
                                }

                                if(_entry != null)
                                {
                                    await CreateM42JournalAsync(_entry, requestInfo, LogDeep + 1, token);
                                    if (token.IsCancellationRequested) return null;
                                }
                            }


                        }
                    }
                    // The unread update comes last, and its outcome is not checked; success is
                    // reported once the PUT and the journal steps have run.
                    await UpdateM42TicketUnreadAsync(ticketInfo, requestInfo, LogDeep + 1, token);
                    return string.Empty;
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged and swallowed, so callers only see null.
                cLogManager.LogException(e);
            }
            finally
            {
                if (cPerformanceLogger.IsActive && requestInfo != null)
                {
                    cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime);
                }
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }
            return null;
        }
        #endregion
    } // class cDataHistoryCollectorM42Wpm
} // ns LORDALIX.DataHistoryProvider
