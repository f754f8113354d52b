/*
 * Enumerations for data history table caching, LDAP property kinds, query types and aggregation
 * modes, plus a delegate type for pushing UI status messages.
 */
using LORDALIX.Configuration;
using LORDALIX.Logging;
using LORDALIX.XML;
using LORDALIX.FASD.Base;

namespace LORDALIX.DataHistoryProvider
{
    public enum eDataHistoryTableCached
    {
        Default,
        Yes,
        No
    }

    public enum enumLdapPropertyType
    {
        ldapString,
        ldapTimeInterval,
        ldapSid,
        ldapPhone
    }

    public enum eDataHistoryQueryType
    {
        Query,
        Static
    }

    /// <summary>
    /// Callback signature that takes one status message and returns nothing.
    /// </summary>
    public delegate void DataHistoryUiMessageFunc(cDataHistoryUiStatusMessage Message);

    public enum eDataHistoryAggregationType
    {
        /// <summary>
        /// Unknown is the first member, so it is the zero default of an unset aggregation type.
        /// </summary>
        Unknown,
        first,
        min,
        max,
        sum,
        average,
        count,
        valuecount,
        latestValue,
        latestTime
    }
}
