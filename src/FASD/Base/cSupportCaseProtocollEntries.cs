using System;

namespace LORDALIX.FASD.Base
{
    /// <summary>
    /// One entry of a support case's protocol, handed on with a ticket (cApiM42Ticket) and
    /// written to the ticket's journal.
    /// </summary>
    public class ProtocollEntryBase
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public DateTime Time { get; set; }
        public string HtmlContent { get; set; }
    }

    /// <summary>
    /// A quick action run, with its result.
    /// </summary>
    public class QuickActionProtocollEntry : ProtocollEntryBase
    {
        public int ExecutionTypeId { get; set; }
        public bool WasRunningOnAffectedDevice { get; set; }
        public string AffectedDeviceName { get; set; }
        public int? ResultCode { get; set; }
        public string ErrorMessage { get; set; }
        public string MeasureValues { get; set; }
    }

    /// <summary>
    /// A step of a quick tip that was worked through.
    /// </summary>
    public class QuickTipStepProtocollEntry : ProtocollEntryBase
    {
        public string AsciiContent { get; set; }
        public bool WasSuccessfull { get; set; }
    }
}
