/*
 * Pushes ticket changes through a per-user cM42WebClient: clearing a ticket's unread flag, closing
 * a ticket, and booking working time against a ticket. Each method first resolves the web client
 * for the request, then serializes a request object to JSON with null members left out, and sends
 * it with PUT or POST. Closing chains the other steps: it creates or updates the ticket, may
 * transform it, posts the closure, then clears the unread flag, which in turn reports the ticket
 * to Collector. All three methods share one logging pattern, log and swallow exceptions, and
 * signal failure or cancellation by returning null or false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Reflection;

using Newtonsoft.Json;

using LORDALIX.Logging;
using LORDALIX.FASD.Base;
using LORDALIX.Matrix42.WebClient;
using SysaRo.DataSources;
using System.Net.Http;

namespace LORDALIX.DataHistoryProvider
{
    public partial class cDataHistoryCollectorM42Wpm : cDataHistoryCollectorModule, ISearchResultRelationProvider
    {
        /// <summary>
        /// Clears the ticket's NewInformationReceived flag by loading the full object, changing
        /// that one field and PUTting the whole object back. Returns string.Empty only when the PUT
        /// succeeds, and only after the ticket has been reported to Collector. A missing object, a
        /// failed status, cancellation or an exception yields null.
        /// </summary>
        public async Task<string> UpdateM42TicketUnreadAsync(
            cApiM42Ticket ticketInfo,
            cF4sdWebRequestInfo requestInfo,
            int LogDeep,
            CancellationToken token)
        {
            // CM is looked up by reflection only when debug or performance logging is on, and the
            // finally block uses it to close the logging that was opened.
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
            // Taken after the start log so the finally block can report elapsed time on every exit
            // path, including early returns and exceptions.
            DateTime _startTime = DateTime.UtcNow;

            try
            {
                #region Check Parameters
                // Without a web client for this request nothing can be sent, so the method returns
                // null.
                cM42WebClient _webClient = await GetUserWebClient(requestInfo, LogDeep + 1, token);
                if (token.IsCancellationRequested || _webClient == null) return null;
                #endregion
                // The object type defaults to the incident constant. A string ActivityType in
                // AdditionalValues overrides it, while a value of any other type is ignored.
                var activityType = constActivityTypeIncident;
                if (ticketInfo.AdditionalValues.TryGetValue("ActivityType", out object objtype)
                    && objtype is string strTyp)
                {
                    activityType = strTyp;
                }
                // The same activity type picks both the update endpoint here and the object loaded
                // below, so both address one type.
                string url = string.Format(constUrlObjectsUpdateObject, activityType, false);
                // ticketInfo.Ticket must hold a value here. A null Ticket throws, and the
                // exception is logged in the catch block, which ends in null.
                var ticketID = ticketInfo.Ticket.Value;
                // The object is loaded fresh and sent back whole, so fields not touched here keep
                // their server values.
                dynamic ticket = await GetObjectAsync(activityType, ticketID, false, requestInfo, LogDeep + 1, token);
                if (ticket != null)
                {
                    ticket["SPSActivityClassBase"]["NewInformationReceived"] = 0;

                    string _jsonContent =
                        JsonConvert.SerializeObject(
                            ticket,
                            Formatting.None,
                            new JsonSerializerSettings()
                            {
                                NullValueHandling = NullValueHandling.Ignore
                            });
                    var _content = new StringContent(_jsonContent, Encoding.UTF8, "application/json");
                    var response =
                        await _webClient.HttpEnh.PutAsync(
                            url,
                            _content,
                            token
                            );
                    // A cancellation seen after the PUT returns null even if the server accepted
                    // the change.
                    if (token.IsCancellationRequested) return null;
                    if (response.IsSuccessStatusCode)
                    {
                        await Collector.ReportTicketAsync(ticketInfo, requestInfo, LogDeep + 1, token);
                        return string.Empty;
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions, including those from dynamic member access on the loaded object, are
                // logged and lead to the null return below.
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

        /// <summary>
        /// Closes a ticket, creating it first when ticketInfo has no id, and returns string.Empty
        /// on a successful closure or null otherwise. Order matters: the ticket must exist and
        /// carry an id before ResolveIsTicketAsync, TransformM42TicketAsync and the closure POST
        /// use it. The final unread update also reads ticketInfo.Ticket.
        /// </summary>
        public async Task<string> CloseM42TicketAsync(
            cApiM42Ticket ticketInfo,
            cF4sdWebRequestInfo requestInfo,
            int LogDeep,
            CancellationToken token)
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
                #region Check Parameters
                cM42WebClient _webClient = await GetUserWebClient(requestInfo, LogDeep + 1, token);
                if (token.IsCancellationRequested || _webClient == null) return null;
                #endregion

                // Stays Guid.Empty if creation returns null, empty text or anything that does not
                // parse as a Guid.
                Guid ticketId = Guid.Empty;
                if (ticketInfo.Ticket == null
                    || ticketInfo.Ticket == Guid.Empty)
                {
                    var res = await CreateM42TicketAsync(ticketInfo, requestInfo, LogDeep + 1, token);
                    if (token.IsCancellationRequested) return null;
                    if (!string.IsNullOrEmpty(res))
                    {
                        Guid.TryParse(res, out ticketId);
                    }
                }
                else
                {
                    // The update's result is not checked, and the existing id is used whether or
                    // not the update succeeded.
                    var res = await UpdateM42TicketAsync(ticketInfo, requestInfo, LogDeep + 1, token);
                    if (token.IsCancellationRequested) return null;
                    ticketId = ticketInfo.Ticket.Value;
                }
                // Writes a newly created id back so later steps and the caller see the ticket
                // being acted on. An existing non-empty id is never overwritten.
                if ((ticketInfo.Ticket == null
                    || ticketInfo.Ticket == Guid.Empty)
                    && ticketId != Guid.Empty)
                {
                    ticketInfo.Ticket = ticketId;
                }
                // The ticket is transformed before closing only when this resolves to true.
                bool isTicket = await ResolveIsTicketAsync(ticketInfo, ticketId, requestInfo, LogDeep + 1, token);
                if (token.IsCancellationRequested) return null;
                if (isTicket)
                {
                    await TransformM42TicketAsync(ticketInfo, requestInfo, LogDeep + 1, token);
                }

                string url = constUrlTicketClose;
                // An ErrorType of -1 becomes null and, because nulls are ignored below, is left
                // out of the request. Reason is always sent as 408.
                var ticket = new cApiM42TicketClosureInfo
                {
                    ObjectIds = new List<Guid> { ticketId },
                    Comments = ticketInfo.SolutionHtml,
                    ErrorType = ticketInfo.ErrorType != -1 ? ticketInfo.ErrorType : null,
                    Reason = 408
                };
                string _jsonContent =
                    JsonConvert.SerializeObject(
                        ticket,
                        Formatting.None,
                        new JsonSerializerSettings()
                        {
                            NullValueHandling = NullValueHandling.Ignore,
                        });
                var _content = new StringContent(_jsonContent, Encoding.UTF8, "application/json");
                var response =
                    await _webClient.HttpEnh.PostAsync(
                        url,
                        _content,
                        token
                        );
                if (token.IsCancellationRequested) return null;
                if (response.IsSuccessStatusCode)
                {
                    // Ticket keeps any non-empty id and otherwise takes ticketId, so the unread
                    // update below has a value to read.
                    ticketInfo.Ticket = ticketInfo.Ticket == null || ticketInfo.Ticket == Guid.Empty
                        ? ticketId
                        : ticketInfo.Ticket;
                    // The unread update's outcome is ignored. Once the closure POST has succeeded,
                    // the method reports success.
                    await UpdateM42TicketUnreadAsync(ticketInfo, requestInfo, LogDeep + 1, token);
                    return string.Empty;
                }
            }
            catch (Exception e)
            {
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

        /// <summary>
        /// Books working time on the ticket identified by TicketEOID and returns true only on a
        /// successful POST. It returns false without sending anything when Collector is missing or
        /// automatic time tracking is disabled in the global configuration. It also returns false
        /// on a missing web client, cancellation, a failed status or an exception.
        /// </summary>
        public async Task<bool> AddWorkingTimesAsync(
            Guid TicketEOID,
            Dictionary<string, object> workTimes,
            cF4sdWebRequestInfo requestInfo,
            int LogDeep,
            CancellationToken token)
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
                #region Check Parameters
                if (Collector == null) return false;

                cF4sdGlobalConfig globalConfig = Collector.GetGlobalConfig();
                // This configuration check runs before the web client is resolved, so disabled
                // tracking costs no remote call.
                bool timeTrackingDisabled = globalConfig.TicketConfiguration.DisableAutomaticTimeTracking;

                if (timeTrackingDisabled) return false;

                cM42WebClient _webClient = await GetUserWebClient(requestInfo, LogDeep + 1, token);
                if (token.IsCancellationRequested || _webClient == null) return false;
                #endregion


                if (token.IsCancellationRequested) return false;

                // Looks up the ticket's SPSCommonClassBase fragment by object id to learn its
                // TypeID. At most 10 rows are requested.
                dynamic fragments = await this.GetFragmentListAsync(new cDataFragmentsParams
                {
                    Columns = "ID, TypeID",
                    Ddname = "SPSCommonClassBase",
                    Pagenumber = 0,
                    Pagesize = 10,
                    Where = string.Format("[Expression-ObjectId] = '{0}'", TicketEOID)
                }, requestInfo, LogDeep + 1, token);

                if (token.IsCancellationRequested) return false;

                var idAsString = "";
                Guid? typeId = null;
                if (fragments != null)
                {
                    // Only the TypeID of the first fragment row is read; a returned list with no rows
                    // would throw here and be caught below, so no time gets booked.
                    idAsString = (string)fragments?[0]?.TypeID;
                    // A missing or unparsable TypeID leaves typeId null, and the null-ignoring
                    // serializer then drops it from the request.
                    if (Guid.TryParse(idAsString, out var typeIdTemp))
                    {
                        typeId = typeIdTemp;
                    }
                }

                // Each value from workTimes is used only when it is stored under its exact key
                // with the exact expected type. Otherwise description stays null, the times stay
                // at default(DateTime) and the net time stays 0.
                string description = null;
                DateTime startTime = default;
                DateTime endTime = default;
                var nettoWorkingTime = 0;

                if (workTimes.TryGetValue("Description", out var tempDescription) && tempDescription is string)
                {
                    description = (string)tempDescription;
                }
                if (workTimes.TryGetValue("StartTime", out var tempStartTime) && tempStartTime is DateTime)
                {
                    startTime = (DateTime)tempStartTime;
                }
                if (workTimes.TryGetValue("EndTime", out var tempEndTime) && tempEndTime is DateTime)
                {
                    endTime = (DateTime)tempEndTime;
                }
                if (workTimes.TryGetValue("BruttoWorkingTime", out var tempBruttoWorkingTime) && tempBruttoWorkingTime is TimeSpan)
                {
                    var bruttoWorkingTime = (TimeSpan)tempBruttoWorkingTime;
                }
                if (workTimes.TryGetValue("NettoWorkingTime", out var tempNettoWorkingTime) && tempNettoWorkingTime is double)
                {
                    // The net value is divided by 60 and rounded with Math.Round's default
                    // round-half-to-even rule. For example, 150 gives 2.5, which rounds to 2; 90
                    // gives 1.5, which rounds to 2; and 20 gives 0.33, which rounds to 0.
                    nettoWorkingTime = (int)Math.Round((double)tempNettoWorkingTime / 60d);
                }
                if (workTimes.TryGetValue("TotalPausedTime", out var tempTotalPausedTime) && tempTotalPausedTime is TimeSpan)
                {
                    var totalPausedTime = (TimeSpan)tempTotalPausedTime;
                }

                // Minutes never goes below 1, so the 0 from an input of 20, or from a missing net
                // time, is sent as 1 minute.
                var requestBody = new cApiM42TicketAddWorkingTimesInfo
                {
                    ObjectIds = new List<Guid> { TicketEOID },
                    Begin = startTime,
                    End = endTime,
                    TypeId = typeId,
                    ActivityType = 4,
                    Minutes = nettoWorkingTime <= 0 ? 1 : nettoWorkingTime, // Prevent the API from complaining about zero time intervals
                    Description = description,
                };

                string url = constUrlActivityTrackWorkingTime;
                var _jsonContent =
                    JsonConvert.SerializeObject(
                        requestBody,
                        Formatting.None,
                        new JsonSerializerSettings()
                        {
                            NullValueHandling = NullValueHandling.Ignore,
                        });
                var _content = new StringContent(_jsonContent, Encoding.UTF8, "application/json");
                // As in the other methods, a cancellation seen after the POST returns false even
                // if the server booked the time.
                var response = await _webClient.HttpEnh.PostAsync(url, _content, token);
                if (token.IsCancellationRequested) return false;
                if (response.IsSuccessStatusCode)
                {
                    return true;
                }
            }
            catch (Exception e)
            {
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
            return false;
        }
    }
}
