/*
 * Writes recorded support-case activity as journal entries on a ticket, with one
 * CreateM42JournalAsync call per qualifying record. The first method takes mixed protocol entries,
 * sorts them by time, and maps quick-action and quick-tip entries; the second takes quick-action
 * results and writes them in list order. Quick actions are journaled only for result codes 0, -1
 * and 1, while quick-tip steps are always journaled. Writes are awaited one after another, and a
 * cancelled token ends the loop after the current write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LORDALIX.DataHistoryProvider;
using LORDALIX.FASD.Base;
using SysaRo;
using SysaRo.DataSources;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LORDALIX.DataHistoryProvider
{
    public partial class cDataHistoryCollectorM42Wpm : cDataHistoryCollectorModule, ISearchResultRelationProvider
    {
        /// <summary>
        /// Protokoll entries for SystemCheck, QuickActions and QuickTips.
        /// </summary>
        private async Task ProtocollSupportCaseProtocollEntries(List<ProtocollEntryBase> supportCaseProtocollEntries
            , Guid ticketId, cF4sdWebRequestInfo requestInfo, int logDeep, CancellationToken token)
        {
            // OrderBy sorts by Time ascending and is stable, so entries with equal times keep
            // their list order; a null list throws before any write.
            foreach (var protocollEntry in supportCaseProtocollEntries.OrderBy(entry => entry.Time))
            {
                cCreateJournalEntryInfo _entry = null;
                // Entries that are neither quick-action nor quick-tip types leave _entry null and
                // are skipped without a journal call.
                var quickActionEntry = protocollEntry as QuickActionProtocollEntry;
                if (quickActionEntry != null)
                {
                    // Only result codes 0, -1 and 1 produce an entry; any other code leaves _entry
                    // null, so that quick action is not journaled at all.
                    switch (quickActionEntry.ResultCode)
                    {
                        case 0: // Success
                        case -1: // No System Check found.
                        case 1:
                            // The entry type is one of two codes, chosen only by whether the
                            // action ran on the affected device.
                            var entryType = quickActionEntry.WasRunningOnAffectedDevice
                                                ? 20602
                                                : 20601;

                            // The result parameter takes the first non-null of HtmlContent,
                            // MeasureValues and ErrorMessage; an empty string still counts as set,
                            // so an empty HtmlContent hides an error message, and if all three are
                            // null the value is null.
                            _entry = new cCreateJournalEntryInfo()
                            {
                                Comments = "",
                                ObjectId = ticketId,
                                EntryType = entryType,
                                Parameters = new List<cCreateJournalEntryInfo.Parameter>()
                                {
                                    new cCreateJournalEntryInfo.Parameter() { Name = "result", Value = quickActionEntry.HtmlContent ?? quickActionEntry.MeasureValues ?? quickActionEntry.ErrorMessage },
                                    new cCreateJournalEntryInfo.Parameter() { Name = "quickActionName", Value = quickActionEntry.Name },
                                    new cCreateJournalEntryInfo.Parameter() { Name = "QuickActionId", Value = quickActionEntry.Id },
                                    new cCreateJournalEntryInfo.Parameter() { Name = "quickActionExecutionType", Value = quickActionEntry.ExecutionTypeId },
                                    new cCreateJournalEntryInfo.Parameter() { Name = "ExecutionTime", Value = quickActionEntry.Time },
                                    new cCreateJournalEntryInfo.Parameter() { Name = "AffectedDeviceName", Value = quickActionEntry.AffectedDeviceName }
                                }
                            };
                            break;
                    }
                }
                else
                {
                    var quickTipEntry = protocollEntry as QuickTipStepProtocollEntry;
                    if (quickTipEntry != null)
                    {
                        // Quick-tip steps are journaled whatever their outcome; success is passed
                        // on as the WasSuccessfull parameter, and the result falls back from
                        // HtmlContent to AsciiContent.
                        _entry = new cCreateJournalEntryInfo()
                        {
                            Comments = "",
                            ObjectId = ticketId,
                            EntryType = 20605,
                            Parameters = new List<cCreateJournalEntryInfo.Parameter>()
                                {
                                    new cCreateJournalEntryInfo.Parameter() { Name = "result", Value = quickTipEntry.HtmlContent ?? quickTipEntry.AsciiContent },
                                    new cCreateJournalEntryInfo.Parameter() { Name = "quickTipName", Value = quickTipEntry.Name },
                                    new cCreateJournalEntryInfo.Parameter() { Name = "QuickTipId", Value = quickTipEntry.Id },
                                    new cCreateJournalEntryInfo.Parameter() { Name = "ExecutionTime", Value = quickTipEntry.Time },
                                    new cCreateJournalEntryInfo.Parameter() { Name = "WasSuccessfull", Value = quickTipEntry.WasSuccessfull }
                                }
                        };
                    }
                }

                if (_entry != null)
                {
                    // Each write is awaited before the next starts, so journal entries are created
                    // in sorted order; the token is passed into the call and logDeep is raised by
                    // one.
                    await CreateM42JournalAsync(_entry, requestInfo, logDeep + 1, token);
                    // Cancellation is checked only after a write, so skipped entries never end the
                    // loop early, and a write that already finished stays in place.
                    if (token.IsCancellationRequested)
                    {
                        break;
                    }
                }
                _entry = null;
            }
        }

        /// <summary>
        /// Protokoll Quick Actions an Journal anhängen.
        /// </summary>
        private async Task ProtocollSupportCaseQuickActionHistory(List<LORDALIX.FASD.Base.cQuickActionResult> quickActionHistory
            , Guid ticketId, cF4sdWebRequestInfo requestInfo, int logDeep, CancellationToken token)
        {
            // This list is not sorted, so entries are written in the order the caller supplies
            // them.
            foreach (var entry in quickActionHistory)
            {
                cCreateJournalEntryInfo _entry = null;
                // Uses the same result-code filter as the protocol quick actions: codes other than
                // 0, -1 and 1 are skipped.
                switch (entry.ResultCode)
                {
                    case 0: // Success
                    case -1: // No System Check found.
                    case 1:
                        var entryType = entry.wasRunningOnAffectedDevice
                            ? 20602
                            : 20601;
                        // Parameter names match those of the protocol quick-action entry, with
                        // values taken from Output, QuickActionName and the other result fields,
                        // so both sources yield journal entries of the same shape.
                        _entry = new cCreateJournalEntryInfo()
                        {
                            Comments = "",
                            ObjectId = ticketId,
                            EntryType = entryType,
                            Parameters = new List<cCreateJournalEntryInfo.Parameter>()
                            {
                                new cCreateJournalEntryInfo.Parameter() { Name = "result", Value = entry.Output ?? entry.MeasureValues ?? entry.ErrorMessage },
                                new cCreateJournalEntryInfo.Parameter() { Name = "quickActionName", Value = entry.QuickActionName },
                                new cCreateJournalEntryInfo.Parameter() { Name = "QuickActionId", Value = entry.QuickActionId },
                                new cCreateJournalEntryInfo.Parameter() { Name = "quickActionExecutionType", Value = entry.QuickActionExecutionType },
                                new cCreateJournalEntryInfo.Parameter() { Name = "ExecutionTime", Value = entry.ExecutionTime },
                                new cCreateJournalEntryInfo.Parameter() { Name = "AffectedDeviceName", Value = entry.AffectedDeviceName }
                            }
                        };
                        break;
                }

                if (_entry != null)
                {
                    // As above, the write is awaited and the token is checked only afterwards.
                    await CreateM42JournalAsync(_entry, requestInfo, logDeep + 1, token);
                    if (token.IsCancellationRequested)
                    {
                        break;
                    }
                }
                _entry = null;
            }
        }

    }
}
