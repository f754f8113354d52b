/*
 * Shared enumerations for case and ticket states, health levels, information and search-result
 * classes, icon kinds, value types, quick action outcomes, data origins and various UI options.
 * Several enums pin explicit integer values, so a stored or transmitted number maps to those
 * values and not to member order. The rest number from zero in declaration order, so inserting a
 * member shifts every later one.
 */
namespace LORDALIX.FASD.Base
{
    /// <summary>
    /// Values start at 1, so zero names no status and a default-initialized field of this type
    /// holds no defined member.
    /// </summary>
    public enum CaseStatus : int
    {
        Started = 1,
        OnHold = 2,
        InProgress = 3,
        Canceled = 4,
        Finished = 5
    }

    /// <summary>
    /// healthy is 0 and is therefore the default.
    /// </summary>
    public enum HealthStatus
    {
        healthy,
        unhealthy
    }

    public enum enumFasdConfigurationType
    {
        unknown,
        commonIcons,
        menuSections,
        quickActions,
        copyTemplates,
        healthCard
    }

    /// <summary>
    /// None is 0 and the default; Info is last with value 4, above Error at 3, so numeric order
    /// does not put Error at the top.
    /// </summary>
    public enum enumHealthCardStateLevel
    {
        None,
        Ok,
        Warning,
        Error,
        Info
    }

    /// <summary>
    /// Unknown is -1 and Main is 0, so the default of an unset field is Main, not Unknown.
    /// </summary>
    public enum enumFasdInformationClass
    {
        Unknown = -1,
        Main = 0,
        Computer = 1,
        User = 2,
        Ticket = 3,
        VirtualSession = 4,
        MobileDevice = 5
    }

    public enum eDataHistoryTableType
    {
        Unknown,
        Static,
        History,
        Events,
        HistoryEvents,
        Selection,
        StaticDetails,
        SessionBased
    }

    /// <summary>
    /// Unknown is -1, so Computer gets 0 and the rest count up: User 1, Phone 2, Ticket 3,
    /// VirtualSession 4, MobileDevice 5. These numbers differ from enumFasdInformationClass, where
    /// 1 is Computer and 2 is User, so an integer cast between the two enums changes the meaning.
    /// </summary>
    public enum enumF4sdSearchResultClass
    {
        Unknown = -1,
        Computer,
        User,
        Phone,
        Ticket,
        VirtualSession,
        MobileDevice
    }

    /// <summary>
    /// Unknown is -1, so Inactive is 0 and the default of an unset field, and Active is 1.
    /// </summary>
    public enum enumF4sdSearchResultStatus
    {
        Unknown = -1,
        Inactive,
        Active
    }
    public enum enumIconType
    {
        intern,
        material,
        byImage,
        gif
    }

    /// <summary>
    /// Members number from 0 in order, with none as the default; any insertion renumbers every icon
    /// after it.
    /// </summary>
    public enum enumInternIcon
    {
        none,
        fasd,
        f4sd,
        f4sd_speedo,
        f4sd_product_logo,
        lock_closed,
        lock_closedHover,
        lock_open,
        lock_openHover,
        menuBar_copy,
        menuBar_details,
        menuBar_mail,
        menuBar_more,
        menuBar_nexThink,
        menuBar_refresh,
        menuBar_refresh_request,
        menuBar_remote,
        menuBar_screenShot,
        menuBar_search,
        menuBar_search_noResults,
        menuBar_settings,
        misc_copy_bolt,
        misc_chevron_left,
        misc_chevron_right,
        misc_chevron_mid,
        misc_chevron_down,
        misc_check,
        misc_computer,
        misc_computer_disabled,
        misc_dot,
        misc_directConnection,
        misc_functionMarker,
        misc_functionBolt,
        misc_heart,
        misc_play,
        misc_plus,
        misc_screwdriver,
        misc_ticket,
        misc_time,
        misc_tool,
        misc_user,
        misc_user_disabled,
        status_bad,
        status_danger,
        status_empty,
        status_good,
        status_info,
        style_moon,
        style_moonFilled,
        style_sun,
        style_sunFilled,
        window_close,
        window_fullscreen,
        window_fullscreenExit,
        window_minimize,
        window_toSlim
    }

    public enum enumF4sdHorizontalAlignment
    {
        Default,
        Right,
        Center,
        Left
    }

    public enum enumWebServerStatus
    {
        notConfigured,
        starting,
        active
    }

    public enum enumOrientation
    {
        Horizontal,
        Vertical
    }

    /// <summary>
    /// Codes are explicit and run 1 through 13, with AUTOID set apart at 255 so it still fits in
    /// one byte; Unknown is 0 and the default.
    /// </summary>
    public enum enumFasdValueType
    {
        Unknown = 0,
        STRING = 1,
        GUID = 2,
        INT = 3,
        BIGINT = 4,
        FLOAT = 5,
        DATETIME = 6,
        VERSION = 7,
        MD5 = 8,
        SID = 9,
        IPV4 = 10,
        IPV6 = 11,
        TEXT = 12,
        BOOLEAN = 13,
        AUTOID = 255
    }

    public enum enumFasdCharCaseType
    {
        none,
        lower,
        upper
    }

    public enum enumShowDocumentCaseDialog
    {
        ifRequired,
        always,
        never
    }

    public enum enumMessageSytle
    {
        Unknown,
        Information,
        Exclamation,
        Question,
        Critical
    }

    public enum enumQuickActionExecutionType
    {
        Undefined,
        LocalScript,
        RemoteScript,
        ExternalApplication
    }

    public enum enumQuickActionResultType
    {
        Undefined,
        Information,
        Repair,
        ExternalApplication
    }

    /// <summary>
    /// unknown is -1, so the zero default of an unset field is finished rather than unknown; error
    /// is 2.
    /// </summary>
    public enum enumQuickActionSuccess
    {
        unknown = -1,
        finished = 0,
        successfull = 1,
        error = 2
    }

    public enum enumTicketType
    {
        Ticket,
        UnclassifiedTicket,
        Incident,
        ServiceRequest
    }

    /// <summary>
    /// Unknown is 0 and the default. OnHold is 3 and InProgress is 2 here, swapped relative to
    /// CaseStatus, so the two enums cannot be cast into each other by number.
    /// </summary>
    public enum enumTicketStatus : int 
    { 
        Unknown = 0, 
        New = 1,
        InProgress = 2,
        OnHold = 3,
        Closed = 4
    }

    /// <summary>
    /// Close is 0, so an unset value means Close.
    /// </summary>
    public enum enumCloseCaseTicketStatus : int
    {
        Close = 0,
        Save = 1,
        OnHold = 2,
        Forward = 3
    }

    public enum enumTicketOverviewCategoryColumn : int 
    { 
        New,
        Active,
        Critical,
        Updated
    }

    public enum enumTicketOverviewCategoryRow : int
    {
        Ticket,
        Incident,
        ServiceRequest,
        Unassigned
    }

    public enum enumTicketProcessing : int
    {
        Both, 
        Extern, 
        Intern
    }

    public enum enumActivityQueueFilterOptions
    {
        showAll,
        ticketsAndListedQueues,
        onlyListedQueues,
        onlyTickets
    }

    public enum enumActualizeStatus
    {
        unknown,
        successfull,
        failed
    }
    
    /// <summary>
    /// Alias names such as ExtraLight and UltraLight are separate members with distinct values,
    /// since none shares an assigned number.
    /// </summary>
    public enum enumFontWeights
    {
        Thin,
        ExtraLight,
        UltraLight,
        Light,
        Normal,
        Regular,
        Medium,
        DemiBold,
        SemiBold,
        Bold,
        ExtraBold,
        UltraBold,
        Black,
        Heavy,
        ExtraBlack,
        UltraBlack,
    }

    /// <summary>
    /// Unknown is pinned at 0 and later members count on from it: Main 1, F4sdAgent 2, up to
    /// Empirum 9.
    /// </summary>
    public enum enumDataHistoryOrigin : int
    {
        Unknown = 0,
        Main,
        F4sdAgent,
        NexthinkNxql,
        ActiveDirectory,
        AzureAD,
        M42Wpm,
        Intune,
        Citrix,
        Empirum
    }

    public enum enumQuickActionRevisionStatus
    {
        unknown,
        inProgress,
        finishedSuccessfull,
        finishedWithError,
        canceled
    }

    public enum enumCopyContentFormat 
    { 
        Unknown,
        UNICODE, 
        HTML 
    }

    public enum enumAccountType
    {
        unknow,
        AD,
        Azure,
        Local
    }

    public enum enumCitrixSessionStatus
    {
        Unknown,
        Connected,
        Disconnected,
        Terminated,
        PreparingSession,
        Active,
        Reconnecting,
        NonBrokeredSession,
        Other,
        Pending
    }

    public enum enumAdditionalAuthentication
    {
        unknown,
        M42WinLogon
    }
}
