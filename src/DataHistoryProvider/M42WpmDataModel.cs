/*
 * Two request shapes: paging, filter, column and sort values for a datafragments query, and the
 * fields for creating a journal entry with its own nested name/value Parameter type.
 */
using LORDALIX.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;

namespace LORDALIX.DataHistoryProvider
{
    /// <summary>
    /// Helper class for SERVICES/datafragments request
    /// </summary>
    public class cDataFragmentsParams
    {
        public string Ddname { get; set; } = null;
        public string Where { get; set; } = null;
        public string Columns { get; set; } = null;
        /// <summary>
        /// Pagesize and Pagenumber default to 0 and Sort to null.
        /// </summary>
        public int Pagesize { get; set; }
        public int Pagenumber { get; set; }
        public string Sort { get; set; }

        public cDataFragmentsParams() { }
    }

    public class cCreateJournalEntryInfo
    {
        /// <summary>
        /// Unlike JournalEntryData, these Guids are non-nullable, so unset ones are Guid.Empty, and
        /// Parameters and FileIds start null rather than empty.
        /// </summary>
        public Guid ObjectId { get; set; }
        public Guid TypeId { get; set; }
        public Guid Creator { get; set; }
        public bool Publish { get; set; }
        public string Comments { get; set; }
        public int EntryType { get; set; }
        public bool VisibleInPortal { get; set; }
        public List<Parameter> Parameters { get; set; }
        public List<Guid> FileIds { get; set; }       

        public class Parameter
        {
            public string Name { get; set; }
            public object Value { get; set; }
            public string Format { get; set; }
            public bool IsCurrency { get; set; }
        }
    }
}
