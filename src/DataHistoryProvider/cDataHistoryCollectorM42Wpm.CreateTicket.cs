/*
 * Creates a ticket in the external ticketing service through its web API on behalf of a support
 * case. Lookups for the initiating user, the optional affected asset and the quick call template
 * run in parallel; their results, with the template's values layered over the caller's, are posted
 * as JSON. After a successful create, working times, journal entries, protocol entries and the
 * unread state are written against the new ticket id in that order. Every failure path logs and
 * returns null instead of throwing.
 */
using LORDALIX.Matrix42.WebClient;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LORDALIX.DataHistoryProvider
{
    public partial class cDataHistoryCollectorM42Wpm : cDataHistoryCollectorModule, SysaRo.DataSources.ISearchResultRelationProvider
    {
        public async Task<string> CreateM42TicketAsync(LORDALIX.FASD.Base.cApiM42Ticket ticketInfo, cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken token)
        {
            // CM is resolved only when debug or performance logging needs it; a non-null CM is
            // what triggers the method-end log in the finally block.
            System.Reflection.MethodBase CM = null;
            if (Logging.cLogManager.DefaultLogger.IsDebug)
            {
                CM = System.Reflection.MethodBase.GetCurrentMethod();
                Logging.cLogManager.LogMethodBegin(CM);
            }
            if (Logging.cPerformanceLogger.IsActive && requestInfo != null)
            {
                if (CM == null) CM = System.Reflection.MethodBase.GetCurrentMethod();
                Logging.cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created);
            }
            // Taken before the try so the finally block can report the duration on every exit
            // path.
            DateTime _startTime = DateTime.UtcNow;
            try
            {
                cM42WebClient _webClient = await GetUserWebClient(requestInfo, LogDeep + 1, token);
                // Returning here still runs the finally block, so performance and method-end
                // logging stay balanced.
                if (token.IsCancellationRequested || _webClient == null) return null;

                // Single quotes are doubled so the name cannot end the quoted filter literal; a
                // null User interpolates as an empty string, giving ADCn = ''. Only the first of
                // up to ten rows is used later.
                Task<dynamic> userFragmentListTask = GetFragmentListAsync(new cDataFragmentsParams()
                {
                    Columns = "ID",
                    Ddname = "SPSUserClassBase",
                    Pagenumber = 0,
                    Pagesize = 10,
                    Where = $@"T(SPSCommonClassbase).State = 2023 AND Accounts.T(SPSAccountClassAD).ADCn = '{ticketInfo.User?.Replace("'", "''")}'"
                }, requestInfo, LogDeep + 1, token);

                // Each lookup task is started before anything is awaited, so the queries run
                // concurrently and are awaited together.
                var tasksToAwait = new List<Task> { userFragmentListTask };

                Task<dynamic> assetFragmentListTask = null;
                // The asset lookup is skipped for an empty value or for the marker text, compared
                // case-insensitively, leaving Asset unset.
                if (!string.IsNullOrEmpty(ticketInfo.AffectedAsset)
                    && !ticketInfo.AffectedAsset.Equals("RemoveAffectedAssetEntry", StringComparison.InvariantCultureIgnoreCase))
                {
                    assetFragmentListTask = GetFragmentListAsync(new cDataFragmentsParams()
                    {
                        Columns = "ID",
                        Ddname = "SPSAssetClassBase",
                        Pagenumber = 0,
                        Pagesize = 10,
                        Where = $@"T(SPSCommonClassbase).State = 710 AND T(SPSComputerClassBase).Name = '{ticketInfo.AffectedAsset.Replace("'", "''")}'"
                    }, requestInfo, LogDeep + 1, token);
                    tasksToAwait.Add(assetFragmentListTask);
                }

                Task<dynamic> quickCallFragmentListTask;
                // A ticket is never created without a non-empty quick call template id.
                if (ticketInfo.Quickcall.HasValue && ticketInfo.Quickcall.Value != Guid.Empty)
                {
                    quickCallFragmentListTask = GetQuickCallTemplateInfoAsync(ticketInfo.Quickcall.Value, requestInfo, LogDeep + 1, token);
                    tasksToAwait.Add(quickCallFragmentListTask);
                }
                else
                {
                    Logging.cLogManager.LogEntry("No quick call set to create new ticket.", Logging.LogLevels.Error);
                    return null;
                }

                // If any lookup faults, WhenAll rethrows and the outer catch logs it and returns
                // null.
                await Task.WhenAll(tasksToAwait);

                // Result does not block here because WhenAll has already completed every task in
                // the list.
                dynamic fragments = userFragmentListTask.Result;
                string idAsString = "";
                Guid? assetId = null;

                // Set only when an asset was requested but no usable id came back; it later adds
                // an explanatory journal entry to the ticket.
                bool assetNotFound = false;
                if (assetFragmentListTask != null)
                {
                    dynamic assetFragments = assetFragmentListTask.Result;
                    if (token.IsCancellationRequested) return null;

                    if (assetFragments == null || assetFragments.Count == 0)
                    {
                        assetNotFound = true;
                    }
                    else
                    {
                        // idAsString is reused for the asset id and overwritten with the user id
                        // below.
                        idAsString = (string)assetFragments?[0]?.ID;
                        if (Guid.TryParse(idAsString, out Guid assetIdTemp))
                        {
                            assetId = assetIdTemp;
                        }
                        else assetNotFound = true;
                    }
                }

                // A null fragment list or missing ID yields null, so TryParse fails and creation
                // stops.
                idAsString = (string)fragments?[0]?.ID;
                if (!Guid.TryParse(idAsString, out Guid userID))
                {
                    Logging.cLogManager.LogEntry("No initiating user found with state active (710) and AD Common Name: " + ticketInfo.User, Logging.LogLevels.Error);
                    return null;
                }

                // An empty Guid counts as no category, which lets the template's category fill it
                // later.
                Guid? requestCategoryId = ticketInfo.Category;
                if (requestCategoryId == Guid.Empty)
                {
                    requestCategoryId = null;
                }

                // EntryBy starts at 20500 and is replaced only when the template supplies a
                // parsable integer.
                var ticketInfo2 = new cM42TicketInfo
                {
                    Subject = ticketInfo.Summary,
                    DescriptionHTML = ticketInfo.DescriptionHtml,
                    SolutionHTML = ticketInfo.SolutionHtml,
                    User = userID,
                    Asset = assetId,
                    Service = ticketInfo.AffectedService,
                    Template = ticketInfo.Quickcall,
                    Category = requestCategoryId,
                    EntryBy = 20500
                };

                // Template fields overlay the request: impact, urgency, entry source, error type,
                // priority, responsible role and user, notification flag and classification always
                // take the template's parsed values, while Asset, Service and Category keep the
                // caller's value when set. Example: caller service null and template Service
                // parses, so the template's service is used; caller service set, so it is kept.
                dynamic quickCallFragments = quickCallFragmentListTask?.Result;
                if (quickCallFragments != null)
                {
                    dynamic quickCallData = quickCallFragments;
                    if (int.TryParse((string)quickCallData?.Impact, out int impact)) ticketInfo2.Impact = impact;
                    if (int.TryParse((string)quickCallData?.Urgency, out int urgency)) ticketInfo2.Urgency = urgency;
                    if (int.TryParse((string)quickCallData?.EntryBy, out int entryBy)) ticketInfo2.EntryBy = entryBy;
                    if (int.TryParse((string)quickCallData?.ErrorType, out int errorType)) ticketInfo2.ErrorType = errorType;
                    if (int.TryParse((string)quickCallData?.Priority, out int priority)) ticketInfo2.Priority = priority;
                    if (Guid.TryParse((string)quickCallData?.RecipientRole, out Guid recipientRole)) ticketInfo2.ResponsibleRole = recipientRole;
                    if (Guid.TryParse((string)quickCallData?.RecipientID, out Guid recipient)) ticketInfo2.ResponsibleUser = recipient;
                    if (Guid.TryParse((string)quickCallData?.Asset, out Guid asset)) ticketInfo2.Asset = ticketInfo2.Asset ?? asset;
                    if (Guid.TryParse((string)quickCallData?.Service, out Guid service)) ticketInfo2.Service = ticketInfo2.Service ?? service;
                    if (ticketInfo2.Category == null && Guid.TryParse((string)quickCallData?.Category, out Guid category)) ticketInfo2.Category = category;
                    if (bool.TryParse((string)quickCallData?.NotifyResponsible, out bool notifyResponsible)) ticketInfo2.NotifyResponsible = notifyResponsible;
                    if (int.TryParse((string)quickCallData?.Classification, out int Classification)) ticketInfo2.Classification = Classification;
                }

                // Null properties are omitted from the body, so an unresolved asset or category is
                // not sent at all.
                string _jsonContent = JsonConvert.SerializeObject(ticketInfo2, Formatting.None, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                var _content = new StringContent(_jsonContent, Encoding.UTF8, "application/json");
                // The classification, from the template or its default value, is placed into the
                // create-ticket URL.
                var url = String.Format(constUrlCreateTicket, ticketInfo2.Classification);
                var response = await _webClient.HttpEnh.PostAsync(url, _content, token);

                if (token.IsCancellationRequested) return null;

                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    // The body is expected to be a quoted JSON string; the quotes are trimmed
                    // before parsing, and an unparsable body yields Guid.Empty, which the
                    // follow-up calls below still receive.
                    Guid TicketId = Guid.TryParse(json?.Trim(new char[] { '"' }), out TicketId) ? TicketId : Guid.Empty;

                    // Working times are recorded before any journal entry.
                    await AddWorkingTimesAsync(TicketId, ticketInfo.workTimes, requestInfo, LogDeep + 1, token);

                    {
                        cCreateJournalEntryInfo journalEntry;
                        if (assetNotFound)
                        {
                            string assetNotFoundText = "";
                            // The dialog text acts as a format string with {0} replaced by the
                            // asset name; a missing, non-string or empty value writes no entry.
                            if (ticketInfo.AdditionalValues.TryGetValue("Dialog.CloseCase.AssetNotFoundInMatrix42", out object valueObj))
                            {
                                assetNotFoundText = valueObj as string;
                            }

                            if (!string.IsNullOrEmpty(assetNotFoundText))
                            {
                                journalEntry = new cCreateJournalEntryInfo
                                {
                                    Comments = String.Format(assetNotFoundText, ticketInfo.AffectedAsset),
                                    ObjectId = TicketId,
                                    EntryType = 0
                                };
                                await CreateM42JournalAsync(journalEntry, requestInfo, LogDeep + 1, token);
                            }
                        }

                        // The copy-template entry, type 20600, is written on every successful
                        // create, after the asset-not-found entry if there is one.
                        journalEntry = new cCreateJournalEntryInfo
                        {
                            Comments = ticketInfo.CopyTemplates,
                            ObjectId = TicketId,
                            EntryType = 20600
                        };
                        await CreateM42JournalAsync(journalEntry, requestInfo, LogDeep + 1, token);
                    }

                    if (token.IsCancellationRequested) return null;
                    try
                    {
                        // Support case protocol entries take precedence; quick action history is
                        // logged only when there are no protocol entries.
                        if (ticketInfo.SupportCaseProtocollEntries != null)
                        {
                            await ProtocollSupportCaseProtocollEntries(ticketInfo.SupportCaseProtocollEntries, TicketId, requestInfo, LogDeep, token);
                        }
                        else if (ticketInfo.QuickActionHistory != null)
                        {
                            await ProtocollSupportCaseQuickActionHistory(ticketInfo.QuickActionHistory, TicketId, requestInfo, LogDeep, token);
                        }

                        if (token.IsCancellationRequested) return null;
                    }
                    catch (TaskCanceledException)
                    {
                        /// Canceled Request -> Return Nothing
                        return null;
                    }

                    /// Update Unread after case is closed/solved, so notification is "unread as new"
                    ticketInfo.Ticket = TicketId;
                    // Ticket is set first so the unread update targets the newly created ticket.
                    await UpdateM42TicketUnreadAsync(ticketInfo, requestInfo, LogDeep + 1, token);

                    // The id is returned even when it is Guid.Empty because the response body did
                    // not parse.
                    return TicketId.ToString();
                }
            }
            catch (Exception e)
            {
                // Any exception, including a faulted lookup or failed post, is logged and control
                // falls through to the final return null.
                Logging.cLogManager.LogException(e);
            }
            finally
            {
                // Runs on every exit, including the early null returns inside the try.
                if (Logging.cPerformanceLogger.IsActive && requestInfo != null)
                {
                    Logging.cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime);
                }
                if (CM != null) Logging.cLogManager.LogMethodEnd(CM);
            }
            // Reached after a logged exception or when the create request returned a non-success
            // status.
            return null;
        }
    }
}
