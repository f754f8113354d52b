/*
 * Runs per-user calls against a remote ticketing web API: converting a ticket into an incident,
 * reopening a ticket, reading quick-call template data, and checking whether an object's type id
 * marks it as a ticket activity. Each async method follows the same shape: debug begin logging, a
 * performance start when requestInfo is present, the user's web client, then one HTTP or fragment
 * query, with exceptions logged and swallowed. The finally block closes both logs on every exit
 * path, including early returns. String results use null for failure or cancellation and
 * string.Empty for success.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using LORDALIX.Matrix42.WebClient;
using LORDALIX.Logging;
using LORDALIX.FASD.Base;
using SysaRo.DataSources;

namespace LORDALIX.DataHistoryProvider
{
    public partial class cDataHistoryCollectorM42Wpm : cDataHistoryCollectorModule, ISearchResultRelationProvider
    {
        #region Api methods

        /// <summary>
        /// Returns string.Empty only after a successful POST and a completed
        /// Collector.ReportTicketAsync; any exception thrown by that report is caught and logged,
        /// so the method then returns null even though the transform was accepted.
        /// </summary>
        public async Task<string> TransformM42TicketAsync(cApiM42Ticket ticketInfo, cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken token)
        {
            // CM is filled only when debug logging is on, avoiding reflection otherwise; the
            // performance block fills it on demand, and finally ends the method log only when it
            // is set.
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodInfo.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }

            if (cPerformanceLogger.IsActive && requestInfo != null)
            {
                if (CM == null) CM = MethodInfo.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created);
            }
            // Captured before the try so finally can compute elapsed time even when the body
            // returns early.
            DateTime _startTime = DateTime.UtcNow;

            try
            {
                var _webClient = await GetUserWebClient(requestInfo, LogDeep + 1, token);
                if (token.IsCancellationRequested || _webClient == null) return null;

                var ticketId = Guid.Empty;
                // A missing Ticket or Guid.Empty stops here with null, so no request is sent for
                // an unidentified ticket.
                if (!ticketInfo.Ticket.HasValue || (ticketInfo.Ticket.HasValue && ticketInfo.Ticket.Equals(Guid.Empty))) return null;
                ticketId = ticketInfo.Ticket.Value;

                var url = constUrlTicketTransform;

                // A single object id is converted from the ticket activity type named by
                // constActivityTypeTicket to the fixed incident type name.
                var ticket = new cM42TransformTicketInfo() { ObjectIds = new List<Guid> { ticketId}, SourceTypeName= constActivityTypeTicket, TargetTypeName= "SPSActivityTypeIncident" };
                // Ignoring nulls drops unset properties from the request body instead of sending
                // them as JSON null.
                var _jsonContent = JsonConvert.SerializeObject(ticket, Formatting.None, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                StringContent _content = new StringContent(_jsonContent, Encoding.UTF8, "application/json");

                var response = await _webClient.HttpEnh.PostAsync(url, _content, token);
                if (token.IsCancellationRequested) return null;
                // A non-success status falls through to the final return null without reading the
                // response body.
                if (response.IsSuccessStatusCode)
                {
                    await Collector.ReportTicketAsync(ticketInfo, requestInfo, LogDeep + 1, token);
                    return string.Empty;
                }
            }
            catch (Exception e)
            {
                cLogManager.LogException(e, LogLevels.Error);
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

        /// <summary>
        /// Decides whether ticketId belongs to an object whose TypeID equals
        /// constActivityTypeTicketTypeId; cancellation, no match, an unreadable TypeID and
        /// exceptions all yield false.
        /// </summary>
        private async Task<bool> IsTicketActivityAsync(Guid ticketId, cF4sdWebRequestInfo requestInfo, int logDeep, CancellationToken token)
        {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodInfo.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }

            if (cPerformanceLogger.IsActive && requestInfo != null)
            {
                if (CM == null) CM = MethodInfo.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(logDeep, CM, requestInfo.id, requestInfo.created);
            }
            DateTime _startTime = DateTime.UtcNow;

            try
            {
                if (ticketId == Guid.Empty) return false;

                // Asks for at most one row with only the TypeID column; a Guid formats in its
                // hyphenated form, so the filter becomes [Expression-ObjectId] =
                // 'xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx'.
                dynamic fragments = await GetFragmentListAsync(new cDataFragmentsParams
                {
                    Columns = "TypeID",
                    Ddname = "SPSCommonClassBase",
                    Pagenumber = 0,
                    Pagesize = 1,
                    Where = string.Format("[Expression-ObjectId] = '{0}'", ticketId),
                    Sort = "TypeID"
                }, requestInfo, logDeep + 1, token);

                // fragments is dynamic, so Count and indexing are resolved at runtime against
                // whatever GetFragmentListAsync returned.
                if (token.IsCancellationRequested || fragments == null || fragments.Count == 0)
                    return false;

                var firstFragment = fragments[0];
                var activityTypeRawValue = firstFragment?.TypeID;
                Guid activityTypeId = Guid.Empty;

                // TypeID may arrive as a Guid or as text; text that fails to parse leaves
                // Guid.Empty, which the next check turns into false.
                if (activityTypeRawValue is Guid directGuid)
                {
                    activityTypeId = directGuid;
                }
                else
                {
                    var activityTypeText = Convert.ToString(activityTypeRawValue);
                    Guid.TryParse(activityTypeText, out activityTypeId);
                }

                if (activityTypeId == Guid.Empty)
                    return false;

                return activityTypeId == constActivityTypeTicketTypeId;
            }
            catch (Exception e)
            {
                cLogManager.LogException(e, LogLevels.Error);
            }
            finally
            {
                if (cPerformanceLogger.IsActive && requestInfo != null)
                {
                    cPerformanceLogger.LogPerformanceEnd(logDeep, CM, requestInfo.id, requestInfo.created, _startTime);
                }

                if (CM != null) cLogManager.LogMethodEnd(CM);
            }

            return false;
        }

        /// <summary>
        /// Accepts a Guid, Guid text, or a type name; checks run in that order, so text that parses
        /// as a Guid is never compared by name.
        /// </summary>
        private static bool IsTicketActivityTypeValue(object activityTypeValue)
        {
            if (activityTypeValue == null)
                return false;

            if (activityTypeValue is Guid activityTypeGuid)
                return activityTypeGuid == constActivityTypeTicketTypeId;

            // as string yields null for non-string values such as boxed numbers, so
            // Convert.ToString supplies their text form before parsing.
            var activityTypeText = activityTypeValue as string;
            if (string.IsNullOrWhiteSpace(activityTypeText))
                activityTypeText = Convert.ToString(activityTypeValue);

            if (string.IsNullOrWhiteSpace(activityTypeText))
                return false;

            if (Guid.TryParse(activityTypeText, out Guid parsedGuid))
                return parsedGuid == constActivityTypeTicketTypeId;

            // Text that is not a Guid matches when it equals constActivityTypeTicket ignoring
            // case, so a differently cased name still counts.
            return string.Equals(activityTypeText, constActivityTypeTicket, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the response body deserialized without a target type, which Json.NET gives back
        /// as a JToken tree such as a JObject; null on empty id, missing client, cancellation,
        /// non-success status or exception.
        /// </summary>
        public async Task<object> GetQuickCallTemplateInfoAsync(Guid quickCallId, cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken token)
        {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodInfo.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }

            if (cPerformanceLogger.IsActive && requestInfo != null)
            {
                if (CM == null) CM = MethodInfo.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created);
            }
            DateTime _startTime = DateTime.UtcNow;

            try
            {
                var _webClient = await GetUserWebClient(requestInfo, LogDeep + 1, token);
                if (token.IsCancellationRequested || _webClient == null) return null;

                // The id is checked only after the web client is obtained, so an empty id still
                // costs the client lookup.
                if (quickCallId.Equals(Guid.Empty)) return null;

                // constUrlActivityGetQuickCallTemplateInfo is a format string with the quick-call
                // id inserted as argument zero.
                var url = string.Format(constUrlActivityGetQuickCallTemplateInfo, quickCallId);

                var response = await _webClient.HttpEnh.GetAsync(url, token);
                if (token.IsCancellationRequested) return null;
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    var quickCallInfo = JsonConvert.DeserializeObject(json);
                    return quickCallInfo;
                }
            }
            catch (Exception e)
            {
                cLogManager.LogException(e, LogLevels.Error);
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

        /// <summary>
        /// Uses the same null or string.Empty convention as the transform call but makes no
        /// follow-up report after success.
        /// </summary>
        public async Task<string> ReopenM42TicketAsync(cApiM42Ticket ticketInfo, cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken token)
        {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodInfo.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }

            if (cPerformanceLogger.IsActive && requestInfo != null)
            {
                if (CM == null) CM = MethodInfo.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created);
            }
            DateTime _startTime = DateTime.UtcNow;

            try
            {
                var _webClient = await GetUserWebClient(requestInfo, LogDeep + 1, token);
                if (token.IsCancellationRequested || _webClient == null) return null;

                var ticketId = Guid.Empty;
                if (!ticketInfo.Ticket.HasValue || (ticketInfo.Ticket.HasValue && ticketInfo.Ticket.Equals(Guid.Empty))) return null;
                ticketId = ticketInfo.Ticket.Value;

                var url = constUrlActivityReopen;

                var ReopenReasonText = "";
                // With no reason key the reason stays an empty string and is sent; a present but
                // non-string value becomes null through as, and the null-ignoring serializer then
                // omits Reason from the body.
                if (ticketInfo.AdditionalValues.TryGetValue("Dialog.CloseCase.ReopenReasonText", out var valueObj))
                {
                    ReopenReasonText = valueObj as string;
                }

                // Only the single ticket id is sent, together with the reason text taken from the
                // close-case dialog values.
                var ticket = new cM42ReopenTicketInfo() { ObjectIds = new List<Guid> { ticketId }, Reason = ReopenReasonText };
                var _jsonContent = JsonConvert.SerializeObject(ticket, Formatting.None, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                StringContent _content = new StringContent(_jsonContent, Encoding.UTF8, "application/json");

                var response = await _webClient.HttpEnh.PostAsync(url, _content, token);
                if (token.IsCancellationRequested) return null;
                if (response.IsSuccessStatusCode)
                {
                    // Success is decided by status code alone; the response body is not read.
                    return string.Empty;
                }
            }
            catch (Exception e)
            {
                cLogManager.LogException(e, LogLevels.Error);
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
    }

}
