// cTablenames: names of the Citrix session details tables that GetDetailsTableResultsVirtualAsync
// answers; they are the table names of the citrixMetrics cluster (cDataHistoryCollectorCitrix constants).
namespace LORDALIX.DataHistoryProvider.Base.Modules.Citrix
{
    /// <summary>
    /// Each constant takes the value of a cDataHistoryCollectorCitrix constant, so both names
    /// always hold the same table name. Because they are const, the string is compiled into the
    /// code that uses it, and a changed collector constant only reaches that code after a rebuild.
    /// </summary>
    public static class cTablenames
    {
        /// <summary>
        /// The value is the collector's constTableNameSessionDetailsIcaRttMS constant, so a details
        /// request made under this constant is answered from that table.
        /// </summary>
        public const string c_cHealthCardDetailsTable_SessionDurationTimeInMilliseconds = cDataHistoryCollectorCitrix.constTableNameSessionDetailsIcaRttMS;
        public const string c_cHealthCardDetailsTable_ICALatencyValue = cDataHistoryCollectorCitrix.constTableNameSessionDetailsIcaLatency;
        public const string c_cHealthCardDetailsTable_ICAClientLatencyValue = cDataHistoryCollectorCitrix.constTableNameSessionDetailsClientL7Latency;
        public const string c_cHealthCardDetailsTable_ICAServerLatencyValue = cDataHistoryCollectorCitrix.constTableNameSessionDetailsServerL7Latency;
        public const string c_cHealthCardDetailsTable_InputBandwidthUsedValue = cDataHistoryCollectorCitrix.constTableNameSessionDetailsInputBandwidthUsed;
        public const string c_cHealthCardDetailsTable_OutputBandwidthUsedValue = cDataHistoryCollectorCitrix.constTableNameSessionDetailsOutputBandwidthUsed;
        public const string c_cHealthCardDetailsTable_OutputBandwidthAvailableValue = cDataHistoryCollectorCitrix.constTableNameSessionDetailsOutputBandwidthAvailable;
        /// <summary>
        /// Fps, InputFps and OutputFps are three separate tables. Each maps one to one to its own
        /// collector constant, so a request for one never returns rows of the others.
        /// </summary>
        public const string c_cHealthCardDetailsTable_Fps = cDataHistoryCollectorCitrix.constTableNameSessionDetailsFps;
        public const string c_cHealthCardDetailsTable_InputFps = cDataHistoryCollectorCitrix.constTableNameSessionDetailsInputFps;
        public const string c_cHealthCardDetailsTable_OutputFps = cDataHistoryCollectorCitrix.constTableNameSessionDetailsOutputFps;
        public const string c_cHealthCardDetailsTable_WanLatency = cDataHistoryCollectorCitrix.constTableNameSessionDetailsWanLatency;
        public const string c_cHealthCardDetailsTable_DcLatency = cDataHistoryCollectorCitrix.constTableNameSessionDetailsDcLatency;
    }
}
