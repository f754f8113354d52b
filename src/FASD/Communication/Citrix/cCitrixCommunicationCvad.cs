/*
 * Queries a Citrix CVAD management REST API through a cCitrixCommunicationBase, either via a cloud
 * connection or an on-premises one. Each public async method sends one GET through
 * Request.RequestAsync, reads the dynamic JSON result and maps it into plain objects: the customer
 * and sites matching CitrixInfo.CustomerId, lowercased machine DNS names, or session records. A
 * missing result, or an exception for the whole call, yields null. An exception while mapping one
 * item is logged, and only that item is skipped. Method begin and end are logged only when the
 * default logger is in debug mode.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using LORDALIX.Logging;
using Newtonsoft.Json;
using LORDALIX.HTTP;

namespace LORDALIX.FASD.Communication.Citrix
{
    public class cCitrixCommunicationCvad
    {
        public cCitrixCommunicationBase Request { get; private set; }
        public iCitrixCvadInfo CitrixInfo { get; private set; }

        public const string constCitrixCvadUrl = "cvad/";
        public const string constCitrixApiMe = "manage/Me";
        public const string constCitrixApiMachineNames = "manage/Machines?fields=DnsName";
        public const string constCitrixApiSessions = "manage/Sessions?fields=Id,Uid,State,StartTime";

        public cCitrixCommunicationCvad(cCitrixCommunicationCloudBase CitrixCloud)
        {
            // The cloud constructor hands the "cvad/" segment to the request base, while the
            // on-premises constructor passes null for it.
            Request = new cCitrixCommunicationBase(CitrixCloud, constCitrixCvadUrl);
            CitrixInfo = CitrixCloud;
        }

        public cCitrixCommunicationCvad(cCitrixCommunicationOnPremCvad OnPremCvad)
        {
            Request = new cCitrixCommunicationBase(OnPremCvad, null);
            CitrixInfo = OnPremCvad;
        }

        public string GetServer()
        {
            // Returns null if either Request or its baseUri is null.
            return Request?.baseUri?.Host;
        }

        #region "Customer Info"

        public async Task<cCitrixCustomerInfo> GetCustomerInfoAsync(CancellationToken Token)
        {
            Guid _id;

            // Method info is fetched only in debug mode; otherwise CM stays null and the finally
            // block skips the end log.
            var CM = cLogManager.DefaultLogger.IsDebug ? System.Reflection.MethodBase.GetCurrentMethod() : null; if (CM != null) cLogManager.LogMethodBegin(CM);

            try
            {
                // The request itself runs with CancellationToken.None, so Token is not passed to
                // it; a cancelled Token only turns the completed result into null.
                var _resultMe = await Request.RequestAsync(constCitrixApiMe, eHttpMethod.get, null, null, false, false, CancellationToken.None);
                if (Token.IsCancellationRequested) return null;
                if (_resultMe?.Result == null) return null;

                var _customers = _resultMe.Result.Customers as IEnumerable<object>;
                if (_customers == null) return null;

                cCitrixCustomerInfo _retVal = null;

                foreach (dynamic _customer in _customers)
                {
                    var id = _customer.Id;
                    // Customers whose Id differs from the configured CustomerId are skipped. If
                    // several entries match, each overwrites _retVal, so the last match is
                    // returned.
                    if (id != CitrixInfo?.CustomerId) continue;

                    _retVal = new cCitrixCustomerInfo() { Id = _customer.Id, Name = _customer?.Name };

                    var _sites = _customer.Sites as IEnumerable<object>;

                    if (_sites != null)
                    {
                        foreach (dynamic _site in _sites)
                        {
                            try
                            {
                                // A site whose Id does not parse as a Guid is skipped silently. A
                                // site that throws, for example because a member is missing, is
                                // logged and the loop continues with the next site.
                                if (Guid.TryParse(_site.Id.ToString(), out _id))
                                {
                                    var siteInfo = new cCitrixSiteInfo()
                                    {
                                        Id = _id,
                                        Name = _site.Name
                                    };

                                    // The indexer assignment means a repeated site Id replaces the
                                    // earlier entry instead of throwing.
                                    _retVal.Sites[_id] = siteInfo;
                                }
                            }
                            catch (Exception E)
                            {
                                LORDALIX.Logging.cLogManager.DefaultLogger.LogException(E);
                            }
                        }
                    }
                }
                // Null when no customer matched the configured id.
                return _retVal;
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }
            finally
            {
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }
            // Reached only after an exception in the try block was logged.
            return null;
        }
        #endregion

        #region Get object ids


        public async Task<List<string>> GetMachineNamesAsync(CancellationToken token)
        {
            var CM = cLogManager.DefaultLogger.IsDebug ? System.Reflection.MethodBase.GetCurrentMethod() : null; if (CM != null) cLogManager.LogMethodBegin(CM);

            try
            {
                var _result = await Request.RequestAsync(constCitrixApiMachineNames, eHttpMethod.get, null, null, false, false, token);
                if (_result?.Result == null) return null;

                var _items = _result.Result?.Items as IEnumerable<object>;
                if (_items == null) return null;

                List<string> _retVal = new List<string>();
                foreach (dynamic item in _items)
                {
                    try
                    {
                        // Names are lowercased with invariant culture, so "VDA01.Corp.Local"
                        // becomes "vda01.corp.local". Null or empty names are dropped, but
                        // duplicates are kept.
                        var _dnsName = item.DnsName?.ToString()?.ToLowerInvariant();
                        if (!string.IsNullOrEmpty(_dnsName))
                            _retVal.Add(_dnsName);
                    }
                    catch(Exception E)
                    {
                        cLogManager.LogException(E);
                    }
                }

                return _retVal;
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }
            finally
            {
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }
            return null;
        }
        #endregion

        #region "Sessions"


        public async Task<List<SessionInfo>> GetSessionsAsync()
        {
            var CM = cLogManager.DefaultLogger.IsDebug ? System.Reflection.MethodBase.GetCurrentMethod() : null; if (CM != null) cLogManager.LogMethodBegin(CM);

            try
            {
                // This method takes no token, so the request cannot be cancelled by the caller.
                var _result = await Request.RequestAsync(constCitrixApiSessions, eHttpMethod.get, null, null, false, false, CancellationToken.None);
                if (_result?.Result == null) return null;

                var _items = _result.Result?.Items as IEnumerable<object>;
                if (_items == null) return null;

                List<SessionInfo> _retVal = new List<SessionInfo>();
                foreach (dynamic item in _items)
                {
                    try
                    {
                        var _sessionInfo = new SessionInfo()
                        {
                            Id = item.Id?.ToString(),
                            Uid = item.Uid?.ToString(),
                            State = item.State?.ToString(),
                            StartTime = (item.StartTime != null) ? (DateTime?)item.StartTime : null,
                        };

                        _retVal.Add(_sessionInfo);
                    }
                    catch (Exception E)
                    {
                        cLogManager.LogException(E);
                    }
                }

                return _retVal;
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }
            finally
            {
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }
            return null;
        }

        /// <summary>
        /// Holds the session fields as strings, exactly as the API returned them, except StartTime,
        /// which is null when the API sent no value.
        /// </summary>
        public class SessionInfo
        {
            public string Id { get; set; }
            public string Uid { get; set; }
            public string State { get; set; }
            public DateTime? StartTime { get; set; }
        }

        #endregion
    }
}
