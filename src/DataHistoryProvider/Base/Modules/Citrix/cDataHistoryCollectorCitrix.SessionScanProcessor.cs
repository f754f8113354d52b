/*
 * Turns one scanned Citrix session node, read through dynamic members, into a virtual-session
 * search relation for a single user and appends it to sessionResult. The processor depends on
 * fields set outside this method: citrixUserId for filtering, userId and instanceId for the
 * identities, and instanceName for the domain info. Any exception is logged and swallowed, and the
 * method returns false on every path.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using LORDALIX.FASD.Base;
using LORDALIX.Logging;
using LORDALIX.DataHistoryProvider.Base;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.Protocols;





using LORDALIX.FASD.Communication.Citrix;
using LORDALIX.DataHistoryProvider.Base.Modules.Citrix;
using SysaRo.DataSources;

namespace LORDALIX.DataHistoryProvider.Base.Modules.Citrix
{
    public partial class cDataHistoryCollectorCitrix : cDataHistoryCollectorModule, ISearchResultRelationProvider
    {
        
        private partial class ScanSessionEntryProcessor : cCitrixCommunicationMonitor.ScanEntryProcessor {
            #region scan entries

            public async override Task<bool> ProcessScannedItemAsync(dynamic _node, CancellationToken token)
            {
                try
                {
                    // the site's session list holds every user's sessions: only the user's own count
                    if ((_node.UserId)?.ToString() != citrixUserId.ToString()) return false;

                    // If a date is missing or cannot be parsed it falls back to UtcNow. A session
                    // with no end date therefore counts as running until now: started 10:00 and
                    // scanned at 10:30 gives a duration of 1800 seconds.
                    var endDate = DateTime.MinValue;
                    if (!DateTime.TryParse((_node.EndDate)?.ToString(), out endDate)) endDate = DateTime.UtcNow;

                    var startDate = DateTime.MinValue;
                    if (!DateTime.TryParse((_node.StartDate)?.ToString(), out startDate)) startDate = DateTime.UtcNow;

                    // A null SessionKey throws here. The catch below logs it and the node is
                    // dropped.
                    string SessionKey = (_node.SessionKey).ToString();
                    Guid SessionId;
                    // A key that is not a GUID leaves the session id as Guid.Empty.
                    if (!Guid.TryParse(SessionKey, out SessionId)) SessionId = Guid.Empty;
                    var _duration = (endDate - startDate).TotalSeconds;

                        enumCitrixSessionStatus connectionState;
                    // If the state text matches no enum name or number, TryParse leaves
                    // connectionState at the enum's default value.
                    Enum.TryParse(_node?.ConnectionState.ToString(),out connectionState);

                    string machineName = ((_node?.Machine)?.Name)?.ToString();
                    // Everything up to the last backslash is stripped, so "DOM\VDA01" becomes
                    // "VDA01".
                    if (machineName != null) machineName = Regex.Replace(machineName, @"^.*\\", "");

                    var Infos = new Dictionary<string, string>();
                    Infos.Add("Status", connectionState.ToString());
                    // Status holds the parsed enum name, while StatusId keeps the raw value as the
                    // node reported it.
                    Infos.Add("StatusId", (_node?.ConnectionState)?.ToString());
                    Infos.Add("Domain", instanceName);


                    // UsingLevel carries the session duration in seconds. A zero duration becomes
                    // 1, for example when both dates fell back to the same value.
                    cF4sdApiSearchResultRelation sessionInfo = new cF4sdApiSearchResultRelation()
                    {
                        Type = enumF4sdSearchResultClass.VirtualSession,
                        Name = machineName,
                        DisplayName = machineName,
                        LastUsed = endDate,
                        UsingLevel = (_duration == 0) ? 1 : _duration,
                        id = SessionId,
                        Status = enumF4sdSearchResultStatus.Active,
                        Infos = Infos,
                        Identities = new cF4sdIdentityList
                                {
                                    new cF4sdIdentityEntry() {
                                        // The relation is tied to the user's own id and to the
                                        // session id qualified by instanceId.
                                        Class = enumFasdInformationClass.User,
                                        Id = userId
                                    },
                                    new cF4sdIdentityEntry() {
                                        Class = enumFasdInformationClass.VirtualSession,
                                        Id =  SessionId,
                                        Instance = instanceId
                                    }
                                }
                        
                    };
                    // Only sessions that pass the user filter reach this point and are collected.
                    sessionResult.Add(sessionInfo);

                }
                catch (Exception E)
                {
                    // Errors are logged at Error level and only this node is skipped.
                    cLogManager.LogException( E, LogLevels.Error);
                }


            // The return value is false whether or not a relation was added.
            return false;
            }


            #endregion

        }

    }


}
