/*
 * Plain data carriers with no logic beyond constructors and initializers that set starting values;
 * each class groups the inputs or results of one ticket, case, session, write or quick-action
 * operation. No member reads another, and no state or call order is shared between the classes.
 * Nullable members start as null, so an unset value can be told apart from zero, false or
 * Guid.Empty. Some collections start empty and others start as null, so each class must be checked
 * before adding to them.
 */
using System;
using System.Collections.Generic;

namespace LORDALIX.FASD.Base
{
    /// <summary>
    /// Pause request: the constructor creates an empty ObjectIds list, while ReminderDate starts at
    /// DateTime.MinValue, Reason at 0, NotEscalateWhilePaused at false and Comments at null.
    /// </summary>
    public class cApiM42TicketPauseInfo
    {
        public List<Guid> ObjectIds { get; set; }
        public DateTime ReminderDate { get; set; }
        public string Comments { get; set; }
        public int Reason { get; set; }
        public bool NotEscalateWhilePaused { get; set; }
        public cApiM42TicketPauseInfo()
        {
            ObjectIds = new List<Guid>();
        }
    }
    /// <summary>
    /// Tickets has no initializer and stays null until assigned, unlike the ObjectIds lists of the
    /// neighbouring request classes; RoleId and UserId are nullable, so either can be left unset.
    /// </summary>
    public class cApiM42TicketForwardInfo
    {
        public List<cTicket> Tickets { get; set; }
        public Guid? RoleId { get; set; }
        public Guid? UserId { get; set; }
        public string Comments { get; set; }
        /// <summary>
        /// Pairs a string (Item1) with a Guid (Item2); nothing here links the two values.
        /// </summary>
        public class cTicket
        {
            public string Item1 { get; set; }
            public Guid Item2 { get; set; }
        }
    }
    /// <summary>
    /// ObjectIds starts as an empty list, so ids can be added at once; every other member is
    /// nullable and starts null, so a Minutes of 0 stays distinct from a Minutes never given.
    /// </summary>
    public class cApiM42TicketAddWorkingTimesInfo
    {
        public List<Guid> ObjectIds { get; set; } = new List<Guid>();
        public Guid? TypeId { get; set; } = null;
        public int? Minutes { get; set; } = null;
        public string Description { get; set; } = null;
        public int? ActivityType { get; set; } = null;
        public DateTime? Begin { get; set; } = null;
        public DateTime? End { get; set; } = null;
    }
    /// <summary>
    /// AffectedAsset and AffectedService are non-nullable Guids, so an unset value reads as
    /// Guid.Empty, while ErrorType is int? and stays null when not given.
    /// </summary>
    public class cApiM42TicketClosureInfo
    {
        public List<Guid> ObjectIds { get; set; }
        public bool CloseRelatedIncidents { get; set; }
        public bool RetireAnnouncement { get; set; }
        public Guid AffectedAsset { get; set; }
        public Guid AffectedService { get; set; }
        public List<Guid> CausedByTickets { get; set; }
        public int Reason { get; set; }
        public string Comments { get; set; }
        public int ServicesAvailability { get; set; }
        public int AssetsAvailability { get; set; }
        public bool SendMailToUsers { get; set; }
        public int? ErrorType { get; set; }
        public bool SendMailToInitiator { get; set; }
        public bool NotifyResponsible { get; set; }
        public int ActivityAction { get; set; }
        public string CategoryId { get; set; }
        public string KBArticle { get; set; }
        public List<Guid> InformFurtherUsers { get; set; }
        public bool SendMailToRelatedResponsibleUsers { get; set; }
        public bool SkipFailIfAlreadyClosed { get; set; }
        public List<Guid> ClosureAttachmentFileIDs { get; set; }
        /// <summary>
        /// Creates all four lists up front, so callers can Add to them without a null check.
        /// </summary>
        public cApiM42TicketClosureInfo()
        {
            ObjectIds = new List<Guid>();
            CausedByTickets = new List<Guid>();
            InformFurtherUsers = new List<Guid>();
            ClosureAttachmentFileIDs = new List<Guid>();
        }
    }

    /// <summary>
    /// Every member starts as null except AdditionalValues, which starts as an empty dictionary so
    /// entries can be added directly; AffectedAsset is a string here, not a Guid as in
    /// cApiM42TicketClosureInfo.
    /// </summary>
    public class cApiM42Ticket
    {
        public enumCloseCaseTicketStatus? Action { get; set; } = null;
        public Guid? AffectedService { get; set; } = null;
        public string AffectedAsset { get; set; } = null;
        public Guid? Category { get; set; } = null;
        public int? ErrorType { get; set; } = null;
        public string SolutionHtml { get; set; } = null;
        public int? Priority { get; set; } = null;
        public Guid? Quickcall { get; set; } = null;
        public Guid? Classification { get; set; } = null;
        public int? SourceOfCreation { get; set; } = null;
        public string Summary { get; set; } = null;
        public string DescriptionHtml { get; set; } = null;
        public Guid? Ticket { get; set; } = null;
        public string TicketNumber { get; set; } = null;
        public List<ProtocollEntryBase> SupportCaseProtocollEntries { get; set; } = null;
        public Guid? ResponsibleRole { get; set; } = null;
        public Guid? ResponsiblePerson { get; set; } = null;
        /// <summary>
        /// Untyped map, so its keys and value types are fixed only by whoever fills it, not by this
        /// class.
        /// </summary>
        public Dictionary<string, object> workTimes { get; set; } = null;
        public string User { get; set; } = null;
        public bool? DoNotEscalate { get; set; } = null;
        public DateTime? ReminderDate { get; set; } = null;
        public bool? DoNotEscalateWhilePaused { get; set; } = null;
        public int? Reason { get; set; } = null;
        public Guid? CaseId { get; set; } = null;
        public List<cQuickActionResult> QuickActionHistory { get; set; } = null;
        public string Notes { get; set; } = null;
        public Dictionary<string, object> AdditionalValues { get; set; } = new Dictionary<string, object>();
        public string CopyTemplates { get; set; } = null;
        public string Comment { get; set; } = null;
        public string StatusIdValue { get; set; } = null;
    }

    /// <summary>
    /// ResultCode is nullable, so a missing code stays distinct from 0; ExecutionTime is not, so an
    /// unset time reads as DateTime.MinValue.
    /// </summary>
    public class cQuickActionResult
    {
        public Guid QuickActionId { get; set; }
        public string QuickActionName { get; set; }
        public string QuickActionCategory { get; set; }
        public int QuickActionExecutionType { get; set; }
        public bool wasRunningOnAffectedDevice { get; set; }
        public string AffectedDeviceName { get; set; }
        public DateTime ExecutionTime { get; set; }
        public int? ResultCode { get; set; }
        public string ErrorMessage { get; set; }
        public string Output { get; set; }
        public string MeasureValues { get; set; }
    }

    public class cF4SDServerQuickActionParameters
    {
        public string Action { get; set; }
        public string Category { get; set; }
        public string ParameterType { get; set; }
        public string Result { get; set; }
        public int? ErrorCode { get; set; }
        public string ErrorDescription { get; set; }
        public DateTime Start { get; set; }
        public DateTime Finish { get; set; }
        public cF4sdIdentityList Identities { get; set; }
        /// <summary>
        /// Keyed by cAdjustableParameter objects, so lookups depend on how that type defines
        /// equality and hashing.
        /// </summary>
        public Dictionary<cAdjustableParameter, object> AdjustableParameter { get; set; }
    }

    public class cF4SDWriteParameters
    {
        /// <summary>
        /// id is a non-nullable Guid and reads as Guid.Empty when unset; TableName and Values start
        /// null.
        /// </summary>
        public Guid id { get; set; }
        public string TableName { get; set; } = null;
        public Dictionary<string, object> Values { get; set; } = null;
    }

    public class cF4SDUserSessionParameters
    {
        public Guid? UserId { get; set; }
        public Guid? SessionId { get; set; }
        public DateTime SessionDate { get; set; }
    }

    public class cF4SDCaseParameters
    {
        public Guid? CaseId { get; set; }
        public Guid? UserId { get; set; }
        public Guid? SessionId { get; set; }
    }

    /// <summary>
    /// Plain public fields rather than properties, and all four start as false.
    /// </summary>
    public class cCollectorStatusInfo
    {
        public bool HasM42Config;
        public bool HasIntuneConfig;
        public bool HasMobileDeviceConfig;
        public bool HasCitrixConfig;

    }

    public class cF4SDTicketParameters
    {
        public Guid? CaseId { get; set; }
        public Guid? UserId { get; set; }
        public Guid? TicketId { get; set; }
        public string TicketNumber { get; set; }
    }

    /// <summary>
    /// One status with its timestamp; cF4SDCaseTimeParameters carries a list of these.
    /// </summary>
    public class cF4SDCaseTime
    {
        public CaseStatus StatusId { get; set; }
        public DateTime CaseTime { get; set; }
    }

    public class cF4SDCaseStatusParameters
    {
        public Guid? CaseId { get; set; }
        public CaseStatus? StatusId { get; set; }
        public double? ActiveTime { get; set; }
    }

    /// <summary>
    /// Repeats the three members of cF4SDCaseStatusParameters and adds CaseTimes, which has no
    /// initializer and is null until set.
    /// </summary>
    public class cF4SDCaseTimeParameters
    {
        public Guid? CaseId { get; set; }
        public CaseStatus? StatusId { get; set; }
        public double? ActiveTime { get; set; }
        public List<cF4SDCaseTime> CaseTimes { get; set; }
    }

    /// <summary>
    /// CaseId and QuickActionId are non-nullable and read as Guid.Empty when unset, while UserId
    /// and DeviceId can be null; both enums take their zero value unless assigned.
    /// </summary>
    public class cF4SDQuickActionParameters
    {
        public Guid CaseId { get; set; }
        public Guid QuickActionId { get; set; }
        public string QuickActionName { get; set; }
        public Guid? UserId { get; set; }
        public Guid? DeviceId { get; set; }
        public enumQuickActionResultType ResultType { get; set; }
        public enumQuickActionExecutionType ExecutionType { get; set; }
        /// <summary>
        /// Paramaters holds all parameters as a single string; its name is used as it stands.
        /// </summary>
        public string Paramaters { get; set; }
        public string Result { get; set; }
        public int? ErrorCode { get; set; }
        public string ErrorDescription { get; set; }
        public DateTime Start { get; set; }
        public DateTime Finish { get; set; }
    }
}
