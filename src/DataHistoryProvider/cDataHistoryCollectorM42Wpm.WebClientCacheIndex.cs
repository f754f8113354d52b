/*
 * Private key type pairing a Guid with a language string inside cDataHistoryCollectorM42Wpm.
 */
using LORDALIX.Logging;
using System;
using Newtonsoft.Json;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json.Linq;
using SysaRo;
using SysaRo.DataSources;

namespace LORDALIX.DataHistoryProvider
{
    public partial class cDataHistoryCollectorM42Wpm : cDataHistoryCollectorModule, ISearchResultRelationProvider
    {
        /// <summary>
        /// As a struct it compares by value, so equal Id and Language mean equal keys.
        /// </summary>
        private struct WebClientCacheIndex
        {
            public Guid Id;
            public string Language;
        }
    }
}
