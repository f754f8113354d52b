/*
 * Enumerations for agent communication: HTTP verbs, task and refresh progress, remote and direct
 * connection states, revision outcomes and script contexts.
 */
namespace LORDALIX.FASD.Communication.Agent
{
    public enum enumHttpMethod
    {
        get,
        put,
        post,
        delete
    }

    /// <summary>
    /// Unknown is -1 and the named states start at 1, so a zero default names no member.
    /// </summary>
    public enum enumAgentTaskStatus
    {
        Unknown = -1,
        ConnectingToClient = 1,
        Finished = 2,
        WaitingForUserAcceptance = 3,
        Running = 4,
        Canceling = 5,
        Canceled = 6,
        DownloadingScript = 7
    }

    public enum enumAgentActualizeStatus
    {
        Unknown = -1,
        New = 1,
        InProcess = 2,
        Finishing = 3,
        FinishedByTimeOut = 4,
        Finished = 5
    }

    /// <summary>
    /// New is 0 and the default, while Unknown is -1.
    /// </summary>
    public enum AgentRemoteConnectionStatus
    {
        Unknown = -1,
        New = 0,
        Accepted = 1,
        DisconnectedByHelpdesk = 2,
        DisconnectedByClient = 3,
        Failed = 4,
    }

    public enum enumDirectConnectionStatus
    {
        Unknown = -1,
        Disconnected = 0,
        Connecting = 1,
        Connected = 2,
        ClosingConnection = 3
    }
    /// <summary>
    /// Values run from 1, with Created at 5 after Fatal; zero names no member.
    /// </summary>
    public enum enumRevisionStatus
    {
        Success = 1,
        Warning = 2,
        Error = 3,
        Fatal = 4,
        Created = 5
    }

    public enum enumScriptType
    {
        systemContext = 1,
        userContext = 2
    }
}
