/*
 * Gathers items from paged Microsoft Graph JSON responses into one list and keeps the continuation
 * link of the latest page. Callers pass each page to AddResult in order and check hasRemaining to
 * decide whether to fetch NextResultUrl. Errors are logged instead of thrown.
 */
using LORDALIX.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;

namespace LORDALIX.MsGraph
{
    public class cMsGraphResultList : List<cMsGraphResultBase>
    {
        public string NextResultUrl { get; private set; } = null;

        public bool retryForbidden { get; private set; } = false;
        public cMsGraphResultList(bool retryForbidden)
        {
            this.retryForbidden = retryForbidden;
        }
        public bool hasRemaining { get
            {
                return !string.IsNullOrEmpty(NextResultUrl);
            } 
        }
        public void AddResult(dynamic Result)
        {
            try
            {
                // Reset first so that a page without a nextLink ends paging, even if an earlier
                // page had one.
                NextResultUrl = null;
                JToken tNextLink;

                if (Result.TryGetValue("@odata.nextLink", out tNextLink))
                {
                    NextResultUrl = Result["@odata.nextLink"];
                }

                JToken tValues;
                if (Result.TryGetValue("value", out tValues))
                {

                    // Each element of "value" becomes one entry; a bad item is logged and skipped
                    // so the rest of the page still loads.
                    foreach (var item in Result.value)
                    {
                        try
                        {
                            cMsGraphResultBase CaseResult = new cMsGraphResultBase(item);
                            this.Add(CaseResult);
                        }
                        catch (Exception ex)
                        {
                            cLogManager.DefaultLogger.LogException(ex, LogLevels.Error);

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Items already added stay in the list when a later step fails.
                cLogManager.DefaultLogger.LogException(ex, LogLevels.Error);

            }
        }
    }
}
