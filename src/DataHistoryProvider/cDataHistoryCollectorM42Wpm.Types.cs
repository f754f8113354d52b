// Data types of the Matrix42 Workplace Management connector: the user and role answer of the
// F4SD web api, the body of a data query / relation items request and the journal entry types.
using System;
using System.Collections.Generic;

using LORDALIX.Matrix42.WebClient;

namespace LORDALIX.DataHistoryProvider
{
    /// <summary>
    /// An M42 user, found by the AD SID, with the roles the user is member of.
    /// </summary>
    public class M42UserUserInfo
    {
        public cM42UserUserInfo User { get; set; }
        public List<M42Role> Roles { get; set; } = new List<M42Role>();

        public class M42Role
        {
            public Guid Id { get; set; }
            public string Name { get; set; }
        }
    }

    /// <summary>
    /// Body of a data query items request: the items of a data query or entity (filtered, searched
    /// and paged), or the items related to one object (FragmentId) through a relation.
    /// </summary>
    public class cM42DataQueryRelationInfo
    {
        public string EntityClassName { get; set; }
        public string EntityTypeName { get; set; }
        public string DataQueryName { get; set; }
        public Guid? FragmentId { get; set; }
        public string RelationName { get; set; }
        public string WhereExpression { get; set; }
        public string search { get; set; }
        public string columns { get; set; }
        public int pageSize { get; set; }
        public int page { get; set; }
        public bool totalCounted { get; set; }
    }

    /// <summary>
    /// Journal entry types the connector writes to a ticket.
    /// </summary>
    public enum eJournalType
    {
        JournalentryFromCopyTemplates = 20600,
        JournalEntryPerformedSuccessfully = 20601,
        JournalEntryPerformendSuccessfullyOnAffectedDevice = 20602,
        HtmlDescriptionentFromForm = 20603
    }
}
