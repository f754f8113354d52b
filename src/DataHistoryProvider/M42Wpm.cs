/*
 * Plain property bags for ticket transform, ticket reopen and ticket create or update requests,
 * plus the journal entry, parameter and extra property shapes they nest. The classes hold no
 * logic. Every list starts empty rather than null, so callers can add to it without a null check.
 * Nullable Guid and bool fields let "not set" differ from an empty Guid or false.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;

namespace LORDALIX.DataHistoryProvider
{
    /// <summary>
    /// Only ObjectIds and the two type names lack defaults beyond null; the nullable options stay
    /// unset unless a caller assigns them.
    /// </summary>
    public class cM42TransformTicketInfo
    {
        public List<Guid> ObjectIds { get; set; } = new List<Guid>();
        public string SourceTypeName { get; set; } = null;

        public Guid? Category { get; set; } = null;
        public Guid? Sla { get; set; } = null;

        // role to receive notification
        public Guid? RecipientRole { get; set; } = null;

        public string TargetTypeName { get; set; } = null;
        public bool? UpdateFavoriteView { get; set; } = null;
        public bool? RaiseCoRuTypeInsertEvent { get; set; } = null;
        
    }

    /// <summary>
    /// One Reason string is shared by every id in ObjectIds.
    /// </summary>
    public class cM42ReopenTicketInfo
    {
        public List<Guid> ObjectIds { get; set; } = new List<Guid>();

        // Reason for reopening
        public string Reason { get; set; } = null;
    }

    /// <summary>
    /// bundles all available settings that can be used for the .m42 Webservice
    /// </summary>
    public class cM42TicketInfo
    {
        public int EntryBy { get; set; } = 0;
        public Guid? Asset { get; set; } = null;
        public string UserReachableAt { get; set; } = null;
        public Guid? AffectedAsset { get; set; } = null;
        public Guid? AffectedService { get; set; } = null;
        public Guid? QueueProfile { get; set; } = null;
        public Guid? Template { get; set; } = null;
        public Guid? Category { get; set; } = null;
        /// <summary>
        /// The int fields here and below default to 0, so an unset value cannot be told apart from
        /// an explicit 0.
        /// </summary>
        public int Classification { get; set; } = 0;

        /// <summary>
        /// Null by default, unlike the lists, so readers must check it before touching its members.
        /// </summary>
        public JournalEntryData EntryData { get; set; } = null;

        public string Subject { get; set; } = null;
        public string Description { get; set; } = null;
        public string DescriptionHTML { get; set; } = null;
        public string Solution { get; set; } = null;
        public string SolutionHTML { get; set; } = null;
        public int ActivityAction { get; set; } = 0;
        public int TaskType { get; set; } = 0;
        public int ErrorType { get; set; } = 0;

        // ITSM
        public int State { get; set; } = 0;
        public int Priority { get; set; } = 0;
        public int Impact { get; set; } = 0;
        public int Urgency { get; set; } = 0;
        public Guid? User { get; set; } = null;
        public Guid? ResponsibleUser { get; set; } = null;
        public Guid? ResponsibleRole { get; set; } = null;
        public Guid? Service { get; set; } = null;
        public Guid? SLA { get; set; } = null;
        public string TicketNumber { get; set; } = null;


        /// <summary>
        /// Defaults to the UTC time at construction, so an instance built without setting Deadline
        /// has a deadline of the moment it was created.
        /// </summary>
        public DateTime Deadline { get; set; } = DateTime.UtcNow;
        public bool NotifyResponsible { get; set; } = false;
        public int NotificationMode { get; set; } = 0;
        public bool CloseOnTasksCompletion { get; set; } = false;
        public Guid? WorkflowId { get; set; } = null;

        /// <summary>
        /// Each relation list holds plain Guids, and duplicates are not filtered out.
        /// </summary>
        public List<Guid> RelatedUsers { get; set; } = new List<Guid>();
        public List<Guid> RelatedServices { get; set; } = new List<Guid>();
        public List<Guid> SimpleServiceForms { get; set; } = new List<Guid>();
        public List<Guid> ConfigurationItems { get; set; } = new List<Guid>();
        public List<Guid> RelatedTasks { get; set; } = new List<Guid>();
        public List<Guid> RelatedAssets { get; set; } = new List<Guid>();
        public List<Guid> RelatedIncidents { get; set; } = new List<Guid>();
        public List<Guid> RelatedProblems { get; set; } = new List<Guid>();

        public bool NewInformationReceived { get; set; } = false;
        public bool SkipSettingOwner { get; set; } = false;
        public bool RecalculateResponsibleRole { get; set; } = false;

        /// <summary>
        /// Value is typed object, so any value can be stored, and nothing here rejects a repeated
        /// Name.
        /// </summary>
        public List<ExtraProperty> ExtraProperties { get; set; } = new List<ExtraProperty>();
    }

    /// <summary>
    /// Its Parameters list uses the outer Parameter class, which has mode flags and no value, not
    /// the name/value Parameter nested in cCreateJournalEntryInfo.
    /// </summary>
    public class JournalEntryData
    {
        public bool Publish { get; set; } = false;
        public string Comments { get; set; } = null;
        public Guid? ObjectId { get; set; } = null;
        public int EntryType { get; set; } = 0;
        public Guid? TypeId { get; set; } = null;
        public Guid? Creator { get; set; } = null;
        public bool VisibleInPortal { get; set; } = false;
        public List<Parameter> Parameters { get; set; } = new List<Parameter>();
        public bool SkipRaiseCoRuEvent { get; set; } = false;
    }
    public class Parameter
    {
        public bool IsPortalMode { get; set; } = false;
        public bool IsExportMode { get; set; } = false;
        public string Name { get; set; } = null;
    }

    public class ExtraProperty
    {
        public string Name { get; set; } = null;
        public object Value { get; set; } = null;
    }
}
