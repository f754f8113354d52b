/*
 * Holds one virtual session as a search result relation: session and user ids, connection and
 * failure states, start and end dates, and machine.
 */
using System;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using LORDALIX.FASD.Base;

namespace LORDALIX.DataHistoryProvider {
    public class cF4SDVirtualSession : cF4sdApiSearchResultRelation {

        public Guid SessionId { get; set; }

        public string ConnectionState { get; set; }
        public string FailureState { get; set; }

        /// <summary>
        /// Dates are kept as plain strings, so nothing here parses or checks their format.
        /// </summary>
        public string Startdate { get; set; }
        public string Enddate { get; set; }

        public string MachineId { get; set; }
        public string MachineName { get; set; }

        public Guid UserId { get; set; }
    }
}
