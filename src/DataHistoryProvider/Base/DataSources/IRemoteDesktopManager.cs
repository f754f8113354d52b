/*
 * Declares a generic contract for remote desktop sessions: a connection is started for a client
 * and yields connection info, after which its status is read or it is ended by Guid. The manager
 * also reports whether it is active and returns health information.
 */
using LORDALIX.FASD.Base;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace LORDALIX.DataHistoryProvider.Base.DataSources
{
    public interface IRemoteDesktopManager<TRemoteConnectionInfo, TClientInfo, TRemoteConnectionStatus>
    {
        Task<TRemoteConnectionInfo> InitiateConnectionOfClient(TClientInfo clientInfos, bool isElevated, CancellationToken token = default(CancellationToken));

        Task TerminateConnection(Guid connectionId);

        Task<TRemoteConnectionStatus> GetConnectionStatus(Guid connectionId);

        bool IsActive();

        Task<HealthInformation> GetHealthInfo();
    }
}
