/*
 * Parses sections of an infrastructure XML configuration into typed objects: the data history and
 * analytics database settings, weekly cleanup windows, scan timing, and authorization membership
 * groups. Each constructor reads its element through cXmlParser and wraps the work in
 * EnterElement/LeaveElement. Problems are reported through AddMessage or logged exceptions instead
 * of being thrown. IsValid is set true only at the end of a successful parse, and the collection
 * loaders keep only valid children. The database sections resolve a connection name against a
 * dictionary of connections parsed beforehand. Authorization first builds one merged, name-keyed
 * map of membership groups and then loads roles against it.
 */
using LORDALIX.Logging;
using LORDALIX.XML;
using System;
using System.Collections.Generic;
using System.Xml;
using System.Reflection;

namespace LORDALIX.DataHistoryProvider
{
  /// <summary>
  /// Settings of the required DataHistory-DB element. An instance exists after construction even
  /// when parsing failed, so callers must test IsValid; Connection stays null whenever a check
  /// below fails.
  /// </summary>
  public class cDataHistoryConfigDatabase : IConfigNodeValidation
  {
    private const string strXmlAttrConnection = "DB-Connection";
    private const string strXmlAttrPhoneNumbers = "SearchForPhoneNumbers";
    private const string strXmlAttrSearchLike = "SearchWithLike";
    private const string strXmlAttrDaysCache = "DaysToCache";

    public bool IsValid { get; set; } = false;
    public cDataHistoryConfigSqlConnection Connection { get; private set; } = null;
    public bool SearchForPhoneNumbers { get; set; } = false;
    public bool SearchWithLike { get; set; } = false;
    /// <summary>
    /// 60 is both the starting value and the fallback passed when the DaysToCache attribute is
    /// absent.
    /// </summary>
    public int DaysToCache { get; set; } = 60;

    /// <summary>
    /// Stays null only if construction stops before the cleanup list is loaded. After that it holds
    /// the list from LoadFromXml, which may be empty.
    /// </summary>
    public List<cDataHistoryCleanupTimeFrame> CleanupTimeFrames = null;

    internal cDataHistoryConfigDatabase(XmlElement XNode, Dictionary<string, cDataHistoryConfigDbConnection> DbConnections, cXmlParser Parser)
    {
      // The method handle is fetched by reflection only while debug logging is on. The
      // LogMethodEnd in the outer finally pairs with this begin on every exit path.
      var oMe = (cLogManager.DefaultLogger.IsDebug ? MethodBase.GetCurrentMethod() : null);
      if (oMe != null)
        cLogManager.LogMethodBegin(oMe);
      try
      {
        var XDB = XNode.SelectSingleNode("DataHistory-DB") as XmlElement;
        if (XDB == null)
        {
          // Messages are attached to the root XNode, not to the DataHistory-DB element. A missing
          // element is an Error here, while the analytics section below reports its absence only
          // as Info.
          Parser.AddMessage(XNode, "The root element <" + XNode.Name + "> does not have a <" + "DataHistory-DB" + "> element.", LogLevels.Error);
          return;
        }
        // The inner finally runs LeaveElement for every early return below, so the parser's
        // entered-element path stays balanced.
        Parser.EnterElement("DataHistory-DB");
        try
        {
          string strConnection = cXmlParser.GetStringFromXmlAttribute(XDB, strXmlAttrConnection, null);
          if (string.IsNullOrWhiteSpace(strConnection))
          {
            Parser.AddMessage(XNode, "The element <" + XDB.Name + "> does not have a '" + strXmlAttrConnection + "' attribute.", LogLevels.Error);
            return;
          }
          // The attribute value is a key into the connections parsed earlier. The lookup uses
          // whatever comparer that dictionary was created with.
          if (!DbConnections.TryGetValue(strConnection, out var oConnection))
          {
            Parser.AddMessage(XNode, "Could not find a DB connection '" + strConnection + "' in element <" + XDB.Name + ">.", LogLevels.Error);
            return;
          }
          // A connection of any other cDataHistoryConfigDbConnection subtype is rejected.
          // Connection is assigned only after both the lookup and this type check pass.
          var oSqlConnection = oConnection as cDataHistoryConfigSqlConnection;
          if (oSqlConnection == null)
          {
            Parser.AddMessage(XNode, "The DB connection '" + strConnection + "' in element <" + XDB.Name + "> has to be a  SQL connection.", LogLevels.Error);
            return;
          }
          Connection = oSqlConnection;
          SearchForPhoneNumbers = cXmlParser.GetBoolFromXmlAttribute(XDB, strXmlAttrPhoneNumbers);
          SearchWithLike = cXmlParser.GetBoolFromXmlAttribute(XDB, strXmlAttrSearchLike);
          DaysToCache = cXmlParser.GetIntegerFromXmlAttribute(XDB, strXmlAttrDaysCache, DaysToCache);

          // Cleanup windows that fail to parse are dropped inside LoadFromXml and have no effect
          // on IsValid here.
          CleanupTimeFrames = cDataHistoryCleanupTimeFrame.LoadFromXml(XDB, Parser);

          IsValid = true;
        }
        finally
        {
          Parser.LeaveElement("DataHistory-DB");
        }
      }
      catch (Exception Ex)
      {
        // The exception is logged and not rethrown, so a failing parse leaves IsValid false
        // instead of aborting the caller.
        cLogManager.LogException(Ex);
      }
      finally
      {
        if (oMe != null)
          cLogManager.LogMethodEnd(oMe);
      }
    }
  }


  /// <summary>
  /// Same connection resolution as cDataHistoryConfigDatabase, but for the optional
  /// F4SDAnalytics-DB element, plus user-id and timeout settings.
  /// </summary>
  public class cF4SDAnalyticsConfigDatabase : IConfigNodeValidation
  {
    private const string strXmlAttrConnection = "DB-Connection";
    private const string strXmlAttrEnableUserId = "EnableUserId";
    private const string strXmlAttrSessionTimeout = "SessionTimeout";
    private const string strXmlAttrCaseTimeout = "CaseTimeout";
    private const string strXmlAttrSessionCheckInterval = "SessionCheckInterval";
    private const string strXmlAttrCaseCheckInterval = "CaseCheckInterval";

    public bool IsValid { get; set; } = false;
    public bool AnonymousUser { get; set; } = false;
    public int SessionTimeout { get; set; } = 60;
    public int CaseTimeout { get; set; } = 5;
    public int SessionCheckInterval { get; set; } = 20;
    public int CaseCheckInterval { get; set; } = 1;
    public cDataHistoryConfigSqlConnection Connection { get; private set; } = null;

    internal cF4SDAnalyticsConfigDatabase(XmlElement XNode, Dictionary<string, cDataHistoryConfigDbConnection> DbConnections, cXmlParser Parser)
    {
      var oMe = (cLogManager.DefaultLogger.IsDebug ? MethodBase.GetCurrentMethod() : null);
      if (oMe != null)
        cLogManager.LogMethodBegin(oMe);
      try
      {
        var XDB = XNode.SelectSingleNode("F4SDAnalytics-DB") as XmlElement;
        // When the element is absent the object stays invalid. Only the Info level of the message
        // tells that case apart from a broken section.
        if (XDB == null) // F4SDAnalytics-DB is optional
        {
          Parser.AddMessage(XNode, "The root element <" + XNode.Name + "> does not have a <" + "F4SDAnalytics-DB" + "> element.", LogLevels.Info);
          return;
        }
        Parser.EnterElement("F4SDAnalytics-DB");
        try
        {
          string strConnection = cXmlParser.GetStringFromXmlAttribute(XDB, strXmlAttrConnection, null);
          if (string.IsNullOrWhiteSpace(strConnection))
          {
            Parser.AddMessage(XNode, "The element <" + XDB.Name + "> does not have a '" + strXmlAttrConnection + "' attribute.", LogLevels.Error);
            return;
          }
          if (!DbConnections.TryGetValue(strConnection, out var oConnection))
          {
            Parser.AddMessage(XNode, "Could not find a DB connection '" + strConnection + "' in element <" + XDB.Name + ">.", LogLevels.Error);
            return;
          }
          var oSqlConnection = oConnection as cDataHistoryConfigSqlConnection;
          if (oSqlConnection == null)
          {
            Parser.AddMessage(XNode, "The DB connection '" + strConnection + "' in element <" + XDB.Name + "> has to be a  SQL connection.", LogLevels.Error);
            return;
          }
          Connection = oSqlConnection;
          // AnonymousUser is the inverse of the attribute: EnableUserId="true" gives AnonymousUser
          // false.
          AnonymousUser = !cXmlParser.GetBoolFromXmlAttribute(XDB, strXmlAttrEnableUserId);

          // SessionTimeout, CaseTimeout and SessionCheckInterval each pass their current value
          // (60, 5, 20) as the fallback for an absent attribute.
          SessionTimeout = cXmlParser.GetIntegerFromXmlAttribute(XDB, strXmlAttrSessionTimeout, SessionTimeout);
          CaseTimeout = cXmlParser.GetIntegerFromXmlAttribute(XDB, strXmlAttrCaseTimeout, CaseTimeout);
          SessionCheckInterval = cXmlParser.GetIntegerFromXmlAttribute(XDB, strXmlAttrSessionCheckInterval, SessionCheckInterval);
          CaseCheckInterval = cXmlParser.GetIntegerFromXmlAttribute(XDB, strXmlAttrCaseCheckInterval, 2);

          IsValid = true;
        }
        finally
        {
          Parser.LeaveElement("F4SDAnalytics-DB");
        }
      }
      catch (Exception Ex)
      {
        cLogManager.LogException(Ex);
      }
      finally
      {
        if (oMe != null)
          cLogManager.LogMethodEnd(oMe);
      }
    }
  }

  /// <summary>
  /// One weekly window, made of a start and stop day of week and time of day, interpreted in a time
  /// zone. Check reports whether the current moment lies inside it.
  /// </summary>
  public class cDataHistoryCleanupTimeFrame : IConfigNodeValidation
  {
    private const string constXmlTag = "Cleanup-Timeframe";
    public bool IsValid { get; set; } = false;

    /// <summary>
    /// Uses the numbering of DayOfWeek, so in Compare, Sunday (0) is the earliest day of the week.
    /// </summary>
    public int DowFrom = 0; // 0=sun ... 6=sat
    public int DowTo = 0;
    public TimeSpan TimeFrom = new TimeSpan(0, 0, 0);
    public TimeSpan TimeTo = new TimeSpan(23, 59, 59);
    public TimeZoneInfo TimeZone = TimeZoneInfo.Utc;

    internal cDataHistoryCleanupTimeFrame(XmlElement XNode, cXmlParser Parser)
    {
      var oMe = (cLogManager.DefaultLogger.IsDebug ? MethodBase.GetCurrentMethod() : null);
      if (oMe != null)
        cLogManager.LogMethodBegin(oMe);
      try
      {
        // Falls back to UTC whenever the helper yields null.
        TimeZone = cXmlParser.GetTimeZoneInfoFromAttribute(XNode, "Timezone");
        if (TimeZone == null)
          TimeZone = TimeZoneInfo.Utc;

        string strDowFrom = cXmlParser.GetStringFromXmlAttribute(XNode, "StartDay", null);
        var oTimeFrom = cXmlParser.GetTimeSpanFromAttribute(XNode, "StartTime");
        string strDowTo = cXmlParser.GetStringFromXmlAttribute(XNode, "StopDay", null);
        var oTimeTo = cXmlParser.GetTimeSpanFromAttribute(XNode, "StopTime");

        // Both times are required. Without either one, the frame stays invalid and keeps its field
        // defaults.
        if (!oTimeFrom.HasValue || !oTimeTo.HasValue)
          return;

        TimeFrom = oTimeFrom.Value;
        TimeTo = oTimeTo.Value;

        // StartDay is required: a missing or unrecognised value gives -1 and leaves the frame
        // invalid.
        DowFrom = GetDayOfWeek(strDowFrom);
        if (DowFrom < 0)
          return;
        // Without a usable StopDay, the stop day is derived from the times. StartDay="Sat",
        // StartTime="18:55", StopTime="02:55" gives DowTo (6+1)%7 = 0, Sunday. A StopTime of 20:00
        // keeps Saturday, and equal times also roll over to the next day.
        DowTo = GetDayOfWeek(strDowTo);
        if (DowTo < 0)
        {
          // no DayTo attribute given
          if (TimeTo <= TimeFrom)
            DowTo = (DowFrom + 1) % 7; // move to next day if end time is earlier the on the begin day
          else
            DowTo = DowFrom; // same day is fine
        }
        this.IsValid = true;
      }
      catch (Exception Ex)
      {
        cLogManager.LogException(Ex);
      }
      finally
      {
        if (oMe != null)
          cLogManager.LogMethodEnd(oMe);
      }
    }


    /// <summary>
    /// Accepts only three-letter English abbreviations in any letter case, so "mon" and "MON" both
    /// give 1. Null becomes "" and, like "Monday", falls through to -1, which the constructor
    /// treats as not given.
    /// </summary>
    private int GetDayOfWeek(string Day)
    {
      try
      {
        switch (Day?.ToUpperInvariant() ?? "")
        {
          case "MON": return 1;
          case "TUE": return 2;
          case "WED": return 3;
          case "THU": return 4;
          case "FRI": return 5;
          case "SAT": return 6;
          case "SUN": return 0;
        }
      }
      catch (Exception Ex)
      {
        cLogManager.DefaultLogger.LogException(LogLevels.Error, Ex);
      }
      return -1;
    }
    /// <summary>
    /// Builds a frame from each Cleanup-Timeframe child of XNode and keeps only the valid ones. The
    /// list is returned, possibly empty, even when an exception is logged partway through.
    /// </summary>
    internal static List<cDataHistoryCleanupTimeFrame> LoadFromXml(XmlElement XNode, cXmlParser Parser)
    {
      var oMe = (cLogManager.DefaultLogger.IsDebug ? MethodBase.GetCurrentMethod() : null);
      if (oMe != null)
        cLogManager.LogMethodBegin(oMe);
      var oList = new List<cDataHistoryCleanupTimeFrame>();
      try
      {
        var XNodes = XNode.SelectNodes(constXmlTag);
        if ((XNodes != null) && (XNodes.Count > 0))
        {
          Parser.EnterElement(constXmlTag);
          try
          {
            // <Cleanup-Timeframe StartDay="Sat" StartTime="18:55" StopTime="02:55" Timezone="US/New_York"/>
            foreach (var XTz in XNodes)
            {
              if (!(XTz is XmlElement XElement))
                continue;
              var CleanupTf = new cDataHistoryCleanupTimeFrame(XElement, Parser);
              if (CleanupTf.IsValid)
                oList.Add(CleanupTf);
              // Runs for each element visited, whether its frame was kept or dropped.
              Parser.SelectElementNext();
            }
          }
          finally
          {
            Parser.LeaveElement(constXmlTag);
          }
        }
      }
      catch (Exception Ex)
      {
        cLogManager.LogException(Ex);
      }
      finally
      {
        if (oMe != null)
          cLogManager.LogMethodEnd(oMe);
      }
      return oList;
    }


    /// <summary>
    /// Returns -1, if the start is after stop
    /// Returns 0 if the time is the same
    /// Returns 1 if the start is before stop
    /// </summary>
    private static int Compare(int DowFrom, TimeSpan TimeFrom, int DowTo, TimeSpan TimeTo)
    {
      // Orders two points of the week by day first (Sunday 0 to Saturday 6) and by time only on
      // the same day. Compare(6, 01:00, 0, 23:00) therefore gives -1, because Sunday precedes
      // Saturday.
      if (DowFrom == DowTo)
      {
        if (TimeTo > TimeFrom)
          return 1;
        else if (TimeTo < TimeFrom)
          return -1;
        else
          return 0;
      }
      else if (DowTo > DowFrom)
        return 1;
      else
        return -1;
    }

    /// <summary>
    /// Returns false when the conversion or anything else throws, so a failure counts as outside
    /// the window.
    /// </summary>
    public bool Check()
    {
      try
      {
        // ConvertTimeFromUtc applies the zone's daylight saving rules, so the window follows that
        // zone's wall-clock time.
        var now = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, TimeZone);

        int dow = (int) now.DayOfWeek; // 0=sun ... 6=sat
        var tod = now.TimeOfDay;

        // For Sat 18:55 to Sun 02:55, BeginToEnd = Compare(6, 18:55, 0, 02:55) = -1, so the wrap
        // test applies. At Sun 01:00, EndToNow is -1, so the result is true. At Wed 12:00,
        // BeginToNow is -1 and EndToNow is 1, so the result is false.
        int BeginToEnd = Compare(DowFrom, TimeFrom, DowTo, TimeTo);
        int BeginToNow = Compare(DowFrom, TimeFrom, dow, tod);
        int EndToNow = Compare(DowTo, TimeTo, dow, tod);

        // Both bounds are inclusive. A BeginToEnd of 0 (identical start and end) takes the wrap
        // branch, where every moment is either at or after the start or at or before the end, so
        // the window spans the whole week.
        if (BeginToEnd > 0)
        {
          // normal time range
          return (BeginToNow >= 0) && !(EndToNow > 0);
        }
        else
        {
          // time range wraps around the end of the week
          return (BeginToNow >= 0) || !(EndToNow > 0);
        }
      }
      catch (Exception Ex)
      {
        cLogManager.DefaultLogger.LogException(LogLevels.Error, Ex);
      }
      return false;
    }
  }

  public class cDataHistoryScanTiming : IConfigNodeValidation
  {
    private const string XmlAttrInterval = "ScanInterval";
    private const string XmlAttrOffset = "ScanOffset";

    public bool IsValid { get; set; } = false;

    public TimeSpan Interval { get; set; }

    public TimeSpan Offset { get; set; }

    public TimeZoneInfo Timezone { get; set; }

    /// <summary>
    /// Leaves Interval and Offset at TimeSpan.Zero, Timezone null and IsValid false.
    /// </summary>
    public cDataHistoryScanTiming() { }

    internal cDataHistoryScanTiming(XmlElement XNode, TimeSpan DefaultInterval, TimeSpan DefaultOffset, cXmlParser Parser)
    {
      var oMe = (cLogManager.DefaultLogger.IsDebug ? MethodBase.GetCurrentMethod() : null);
      if (oMe != null)
        cLogManager.LogMethodBegin(oMe);
      try
      {
        // The defaults are set before the lookup, so they hold even when Scan-Timing is missing.
        // IsValid then stays false.
        this.Interval = DefaultInterval;
        this.Offset = DefaultOffset;
        this.Timezone = TimeZoneInfo.Local;

        var XNodeTiming = XNode.SelectSingleNode("Scan-Timing");
        if (XNodeTiming == null)
          return;

        Parser.EnterElement("Scan-Timing");
        try
        {
          // The defaults assigned above are passed as the fallbacks for absent attributes.
          this.Interval = cXmlParser.GetTimeSpanFromAttribute(XNodeTiming, XmlAttrInterval, Interval).Value;
          this.Offset = cXmlParser.GetTimeSpanFromAttribute(XNodeTiming, XmlAttrOffset, Offset).Value;
          this.Timezone = cXmlParser.GetTimeZoneInfoFromAttribute(XNodeTiming, "Timezone");
          if (this.Timezone == null)
            this.Timezone = TimeZoneInfo.Utc;
          this.IsValid = true;
        }
        finally
        {
          Parser.LeaveElement("Scan-Timing");
        }
      }
      catch(Exception Ex)
      {
        cLogManager.LogException(Ex);
      }
      finally
      {
        if (oMe != null)
          cLogManager.LogMethodEnd(oMe);
      }
    }
  }

  /// <summary>
  /// Parses the Authorization element: membership groups first, then roles that receive the merged
  /// group map.
  /// </summary>
  public class cF4SDAuthorisation : IConfigNodeValidation
  {
    private const string XmlTagAuthorization = "Authorization";

    public bool IsValid { get; set; } = false;

    public cF4SDMembershipGroups MembershipGroups = null;
    public Dictionary<string, cF4SDRole> Roles = null;

    public cF4SDAuthorisation(XmlElement XNode, cXmlParser Parser, cDataHistoryConfigInfrastructure InfratructureConfig)
    {
      var oMe = (cLogManager.DefaultLogger.IsDebug ? MethodBase.GetCurrentMethod() : null);
      if (oMe != null)
        cLogManager.LogMethodBegin(oMe);
      try
      {
        var XAuth = XNode.SelectSingleNode(XmlTagAuthorization) as XmlElement;
        if (XAuth == null)
          return;

        Parser.EnterElement(XmlTagAuthorization);
        try
        {
          var oMembershipGroups = new cF4SDMembershipGroups(XAuth, Parser, InfratructureConfig);
          // Without valid membership groups the section is invalid and roles are never loaded.
          if (oMembershipGroups?.IsValid != true)
            return;
          MembershipGroups = oMembershipGroups;
          // Roles are read only after the groups, because the merged MembershipGroups map is
          // passed to the role loader.
          var oRoles = cF4SDRole.LoadFromXml(XAuth, Parser, MembershipGroups);
          // A null or empty role result leaves Roles null while IsValid still becomes true.
          if (oRoles?.Count > 0)
            Roles = oRoles;
          IsValid = true;
        }
        catch (Exception Ex)
        {
          // This inner catch logs failures during group or role loading, and the finally still
          // leaves the element.
          cLogManager.LogException(Ex);
        }
        finally
        {
          Parser.LeaveElement(XmlTagAuthorization);
        }
      }
      catch (Exception Ex)
      {
        cLogManager.LogException(Ex);
      }
      finally
      {
        if (oMe != null)
          cLogManager.LogMethodEnd(oMe);
      }
    }
  }

  /// <summary>
  /// Is itself a name-keyed map that merges the groups from every AD domain set and from the M42
  /// set. GroupsAd and GroupsM42 keep the per-source views.
  /// </summary>
  public class cF4SDMembershipGroups : Dictionary<string, cF4SDMembershipGroup>, IConfigNodeValidation
  {
    private const string XmlTagMembershipGroups = "Membership-Groups";

    public bool IsValid { get; set; } = false;

    public Dictionary<string, cF4SDMembershipGroupsAd> GroupsAd = null;
    public cF4SDMembershipGroupsM42 GroupsM42 = null;

    public cF4SDMembershipGroups(XmlElement XNode, cXmlParser Parser, cDataHistoryConfigInfrastructure InfratructureConfig)
    {
      var oMe = (cLogManager.DefaultLogger.IsDebug ? MethodBase.GetCurrentMethod() : null);
      if (oMe != null)
        cLogManager.LogMethodBegin(oMe);
      try
      {
        var XMembershipGroups = XNode.SelectSingleNode(XmlTagMembershipGroups) as XmlElement;
        if (XMembershipGroups == null)
          return;

        Parser.EnterElement(XmlTagMembershipGroups);
        try
        {
          // When the infrastructure config has no domains, null is passed. Each
          // cF4SDMembershipGroupsAd then throws in TryGetValue, logs the exception and is dropped
          // by LoadFromXml.
          GroupsAd = cF4SDMembershipGroupsAd.LoadFromXml(XMembershipGroups, Parser, InfratructureConfig?.ActiveDirectory?.Domains);

          if (GroupsAd != null)
          {
            // Indexer assignment lets later entries replace earlier ones with the same name, using
            // the default case-sensitive string comparison. A group in a later domain replaces one
            // from an earlier domain, and the M42 groups merged next replace AD groups of the same
            // name.
            foreach(var oADGroups in GroupsAd.Values)
            {
              foreach (var oAdGroup in oADGroups.Values)
                this[oAdGroup.Name] = oAdGroup;
            }
          }

          // The M42 set is invalid only when its element is absent or parsing threw. In that case
          // its groups are simply not merged.
          var oM42Groups = new cF4SDMembershipGroupsM42(XMembershipGroups, Parser);
          if (oM42Groups?.IsValid == true)
          {
            GroupsM42 = oM42Groups;
            foreach (var oKeyValue in GroupsM42)
              this[oKeyValue.Key] = oKeyValue.Value;
          }
          // Set even when no group of either kind was found.
          IsValid = true;
        }
        catch (Exception Ex)
        {
          cLogManager.LogException(Ex);
        }
        Parser.LeaveElement(XmlTagMembershipGroups);
      }
      catch (Exception Ex)
      {
        cLogManager.LogException(Ex);
      }
      finally
      {
        if (oMe != null)
          cLogManager.LogMethodEnd(oMe);
      }
    }
  }

  /// <summary>
  /// Common base for AD and M42 groups. Name and the initial IsValid come from the cConfigNodeNamed
  /// base constructor.
  /// </summary>
  public abstract class cF4SDMembershipGroup : cConfigNodeNamed
  {
    public cF4SDMembershipGroup(XmlElement XNode, cXmlParser Parser) : base(XNode, Parser) { }
  }

  /// <summary>
  /// The groups of one resolved domain, keyed by group name.
  /// </summary>
  public class cF4SDMembershipGroupsAd : Dictionary<string, cF4SDMembershipGroupAd>, IConfigNodeValidation
  {
    public bool IsValid { get; set; } = false;

    public string strDomain { get; private set; } = null;
    public cDataHistoryAdDomain Domain { get; private set; } = null;

    public cF4SDMembershipGroupsAd(XmlElement XNode, cXmlParser Parser, Dictionary<string, cDataHistoryAdDomain> Domains)
    {
      var oMe = (cLogManager.DefaultLogger.IsDebug ? MethodBase.GetCurrentMethod() : null);
      if (oMe != null)
        cLogManager.LogMethodBegin(oMe);
      try
      {
        // A missing Domain attribute, or a name not present in Domains, leaves the set invalid, so
        // LoadFromXml drops it.
        strDomain = cXmlParser.GetStringFromXmlAttribute(XNode, "Domain", null);
        if (!string.IsNullOrEmpty (strDomain))
        {
          if(Domains.TryGetValue (strDomain, out var oDomain))
          {
            Domain = oDomain;
            var XGroups = XNode.SelectNodes("Membership-Group-AD");
            if ((XGroups != null) && (XGroups.Count > 0))
            {
              Parser.EnterElement("Membership-Group-AD");
              foreach (var XGroup in XGroups)
              {
                if (!(XGroup is XmlElement XElement))
                  continue;
                var oGroup = new cF4SDMembershipGroupAd(XElement, Parser);
                if (oGroup?.IsValid == true)
                  this[oGroup.Name] = oGroup;
                Parser.SelectElementNext();
              }
              Parser.LeaveElement("Membership-Group-AD");
            }
            // The set is valid as soon as the domain resolves, even with no Membership-Group-AD
            // children.
            IsValid = true;
          }
        }
      }
      catch (Exception Ex)
      {
        cLogManager.LogException(Ex);
      }
      finally
      {
        if (oMe != null)
          cLogManager.LogMethodEnd(oMe);
      }
    }

    /// <summary>
    /// Keys the result by the resolved Domain.Name rather than by the attribute text. If two
    /// sections name the same domain, only the later one remains.
    /// </summary>
    public static Dictionary<string, cF4SDMembershipGroupsAd> LoadFromXml(XmlElement XNode, cXmlParser Parser, Dictionary<string, cDataHistoryAdDomain> Domains)
    {
      var oMe = (cLogManager.DefaultLogger.IsDebug ? MethodBase.GetCurrentMethod() : null);
      if (oMe != null)
        cLogManager.LogMethodBegin(oMe);
      var oList = new Dictionary<string, cF4SDMembershipGroupsAd>();
      try
      {
        var XNodes = XNode.SelectNodes("Membership-Groups-AD");
        if ((XNodes != null) && (XNodes.Count > 0))
        {
          Parser.EnterElement("Membership-Groups-AD");
          foreach (var XTz in XNodes)
          {
            if (!(XTz is XmlElement XElement))
              continue;
            var oAdGroups = new cF4SDMembershipGroupsAd(XElement, Parser, Domains);
            if (oAdGroups?.IsValid == true)
              oList[oAdGroups.Domain.Name] = oAdGroups;
            Parser.SelectElementNext();
          }
          Parser.LeaveElement("Membership-Groups-AD");
        }
      }
      catch (Exception Ex)
      {
        cLogManager.LogException(Ex);
      }
      finally
      {
        if (oMe != null)
          cLogManager.LogMethodEnd(oMe);
      }
      return oList;
    }
  }

  public class cF4SDMembershipGroupsM42 : Dictionary<string, cF4SDMembershipGroupM42>, IConfigNodeValidation
  {
    public bool IsValid { get; set; } = false;

    public cF4SDMembershipGroupsM42(XmlElement XNode, cXmlParser Parser)
    {
      var oMe = (cLogManager.DefaultLogger.IsDebug ? MethodBase.GetCurrentMethod() : null);
      if (oMe != null)
        cLogManager.LogMethodBegin(oMe);
      try
      {
        var XGroups = XNode.SelectSingleNode("Membership-Groups-Matrix42") as XmlElement;
        if (XGroups == null)
          return;

        Parser.EnterElement("Membership-Groups-Matrix42");
        var XAdGroups = XGroups.SelectNodes("Membership-Group-Matrix42");
        if ((XAdGroups != null) && (XAdGroups.Count > 0))
        {
          Parser.EnterElement("Membership-Group-Matrix42");
          foreach (var XGroup in XAdGroups)
          {
            if (!(XGroup is XmlElement XElement))
              continue;
            var oGroup = new cF4SDMembershipGroupM42(XElement, Parser);
            if (oGroup?.IsValid == true)
              this[oGroup.Name] = oGroup;
            Parser.SelectElementNext();
          }
          Parser.LeaveElement("Membership-Group-Matrix42");
        }
        Parser.LeaveElement("Membership-Groups-Matrix42");

        // Valid whenever the element exists, even if every child group was rejected.
        IsValid = true;
      }
      catch (Exception Ex)
      {
        cLogManager.LogException(Ex);
      }
      finally
      {
        if (oMe != null)
          cLogManager.LogMethodEnd(oMe);
      }
    }
  }

  public class cF4SDMembershipGroupAd : cF4SDMembershipGroup
  {
    public string Account { get; private set; } = null;

    /// <summary>
    /// The constructor never sets SID, so it starts out null.
    /// </summary>
    public string SID { get; set; } = null;

    public cF4SDMembershipGroupAd(XmlElement XNode, cXmlParser Parser) : base(XNode, Parser)
    {
      try
      {
        // Continues only if the base constructor left IsValid true. Resetting IsValid to false
        // makes each early return below leave the group invalid, so a missing or empty Account
        // rejects it.
        if (!IsValid)
          return;
        IsValid = false;
        Account = cXmlParser.GetStringFromXmlAttribute(XNode, "Account", null);
        if (string.IsNullOrEmpty(Account))
          return;
        IsValid = true;
      }
      catch (Exception Ex)
      {
        cLogManager.LogException(Ex);
      }
    }
  }

  public class cF4SDMembershipGroupM42 : cF4SDMembershipGroup
  {
    public string RoleName { get; private set; } = null;
    public Guid RoleId { get; private set; } = Guid.Empty;

    public cF4SDMembershipGroupM42(XmlElement XNode, cXmlParser Parser) : base(XNode, Parser)
    {
      try
      {
        // Requires both RoleName and Name. RoleId is read from the RoleID attribute and is not
        // checked against Guid.Empty before IsValid is set.
        if (!IsValid)
          return;
        IsValid = false;
        RoleName = cXmlParser.GetStringFromXmlAttribute(XNode, "RoleName", null);
        if (string.IsNullOrEmpty(RoleName) || string.IsNullOrEmpty(Name))
          return;
        RoleId = cXmlParser.GetGuidFromXmlAttribute(XNode, "RoleID");
        IsValid = true;
      }
      catch (Exception Ex)
      {
        cLogManager.LogException(Ex);
      }
    }
  }


}
