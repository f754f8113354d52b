/*
 * Gathers paged OData-style JSON responses from a remote API into one list of result objects. Each
 * response passed to AddResult appends its "value" items and replaces NextResultUrl with that
 * page's next link. hasRemaining therefore tells a caller whether another page has to be fetched
 * and fed in. FromTop then returns the raw JSON of the leading results.
 */
using LORDALIX.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace LORDALIX.FASD.Communication.Citrix
{
    public class cCitrixApiResultList : List<cCitrixApiResultBase>
    {
        public string NextResultUrl { get; private set; } = null;
        /// <summary>
        /// Only stored here, and set once through the constructor.
        /// </summary>
        public bool retryForbidden { get; private set; } = false;
        public cCitrixApiResultList(bool retryForbidden)
        {
            this.retryForbidden = retryForbidden;
        }
        public bool hasRemaining => !String.IsNullOrEmpty(NextResultUrl);
        /// <summary>
        /// The JSON objects of the first Count results (all of them when Count is not positive).
        /// </summary>
        public List<JObject> FromTop(int Count)
        {
            var _res = new List<JObject>();
            foreach (var _entry in this)
            {
                if (Count > 0 && _res.Count >= Count) break;
                // The as cast gives null instead of throwing, so an entry whose result is not a
                // JObject adds a null to the returned list.
                _res.Add(_entry.Result as JObject);
            }
            return _res;
        }
        public void AddResult( dynamic Result)
        {
            try
            {
                // Cleared first so that a page without a next link ends paging, even when an
                // earlier page had one.
                NextResultUrl = null;
                if (Result.TryGetValue("@odata.nextLink", out JToken t))
                {
                    NextResultUrl = Result["@odata.nextLink"];
                }
                if (Result.TryGetValue("value", out JToken t2))
                {
                    // Each item is wrapped in its own try, so an item that fails to convert is
                    // logged and skipped while the rest of the page is still added.
                    foreach (var item in Result.value)
                    {
                        try
                        {
                            cCitrixApiResultBase JobIssue = new cCitrixApiResultBase(item);
                            this.Add(JobIssue);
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
                cLogManager.DefaultLogger.LogException(ex, LogLevels.Error);
            } 
        }

    }


}
