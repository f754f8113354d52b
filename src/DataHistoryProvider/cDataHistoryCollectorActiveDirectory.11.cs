/*
 * Runs one LDAP scan of an Active Directory node and hands every matching user or computer entry
 * to ProcessSearchEntry. It tries the domain's servers in order and keeps the first one whose
 * naming context matches the domain and that returns an invocationId; its connection is used for
 * the rest of the scan. The fingerprint, invocation id and last USN stored in NodeInfo decide
 * between a full scan and an incremental one that asks only for objects changed since then. The
 * base DN and its sub-OUs are searched page by page, and the new USN is saved only if nothing
 * failed. It returns the FQDN of the server used, or null on any abort.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.Protocols;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using LORDALIX.DataHistoryProvider.LdapFilterParser;
using LORDALIX.FASD.Base;
using LORDALIX.Logging;
using Exception = System.Exception;
using Expression = LORDALIX.DataHistoryProvider.LdapFilterParser.Expression;
using static LORDALIX.ConfigurationProvider.cConfiguration;
using System.Net;
using LORDALIX.Cryptography;
using SysaRo.DataSources;
using SysaRo.Collectors;

namespace LORDALIX.DataHistoryProvider
{
    //------------------------------------------------------------------------------------------------------------------

    public partial class cDataHistoryCollectorActiveDirectory : cDataHistoryCollectorModule, ISearchResultRelationProvider
    {
        //--------------------------------------------------------------------------------------------------------------

        private async Task<string> DoAdScanAsync(cDbConnection Conn , Dictionary<string, cLdapPropertyInfo> LdapProps , cDataHistoryAdScan Scan , cDataHistoryAdScanNode Node , List<string> AlreadyScannedNodes , cDbAdScanNode NodeInfo , cDbAdGeneralInfo GeneralInfo , bool Rescan , cF4sdWebRequestInfo requestInfo , int LogDeep , CancellationToken Token)
        {
            #region log performance
            // Method info is fetched only when debug or performance logging needs it, so m may
            // stay null and the finally block checks for that.
            MethodBase m = null;
            if (cLogManager.DefaultLogger.IsDebug) {
                m = MethodInfo.GetCurrentMethod();
                cLogManager.LogMethodBegin(m);
            }
            if (cPerformanceLogger.IsActive && requestInfo != null) {
                if (m == null) m = MethodInfo.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, m, requestInfo.id, requestInfo.created);
            }
            var start = DateTime.UtcNow;
            #endregion
            try {
                #region do AD scan
                #region find matching DC
                cDataHistoryAdDomain Domain = Node.AdDomain;
                cDataHistoryAdServer ScanDC = null;
                string InvocationID = null;
                ulong HighestCommittedUsn = 0;
                LdapConnection LdapConn = null;
                // A single credential object is built from the domain settings and reused for
                // every server attempt.
                NetworkCredential NwCred = new NetworkCredential(Domain.Credential.User , Domain.Credential.NwCredential.Password , Domain.Credential.Domain);
                
                foreach (var Server in Domain.Servers) {
                    // Reset for each server so that a USN read from a rejected server is not
                    // carried over.
                    HighestCommittedUsn = 0;
                    var Identifier = new LdapDirectoryIdentifier(Server.FQDN , Server.Port);
                    LdapConn = new LdapConnection(Identifier);
                    LdapConn.SessionOptions.ProtocolVersion = 3;
                    LdapConn.Credential = NwCred;

                    try {
                        var entryAttrs = new string[] { "dsServiceName", "highestCommittedUSN", "defaultNamingContext", "configurationNamingContext" };
                        // A null base DN with Base scope reads the rootDSE of the server.
                        var search = new SearchRequest(null , "(objectclass=*)" , System.DirectoryServices.Protocols.SearchScope.Base , entryAttrs);
                        var response = (SearchResponse)LdapConn.SendRequest(search);
                        var NamingContext = response.Entries[0].Attributes["defaultNamingContext"][0].ToString();
                        var ConfigurationContext = response.Entries[0].Attributes["configurationNamingContext"][0].ToString();

                        // Builds the DNS name from the naming context: "DC=Corp,DC=Local" becomes
                        // "corp.local"; the loop stops at the first part that does not split into
                        // exactly two parts with a non-empty value.
                        NodeInfo.domainDNS = "";
                        var DnArray = NamingContext.Split(',');
                        if (DnArray != null) {
                            for (int i = 0; i < DnArray.Length; i++) {
                                var DnParts = DnArray[i].Split('=');
                                if (DnParts != null && DnParts.Length == 2 && !string.IsNullOrEmpty(DnParts[1])) {
                                    if (NodeInfo.domainDNS != "") NodeInfo.domainDNS += ".";
                                    NodeInfo.domainDNS += DnParts[1].ToLowerInvariant();
                                } else {
                                    break;
                                }
                            }
                        }
                        // A server from another domain is skipped, and the next server in the list
                        // is tried.
                        if (NodeInfo.domainDNS != Domain.FQDN.ToLowerInvariant()) {
                            cLogManager.LogEntry($"The DC server '{Server.FQDN}' is not member of the domain '{Domain.FQDN}'.", LogLevels.Warning);
                            Collector.DoProcessUiMessage(2 , $"Warning: The DC server '{Server.FQDN}' is not member of the domain '{Domain.FQDN}', it is member of '{NodeInfo.domainDNS}'." , LogLevels.Info);
                            continue;
                        }

                        var entryAttrsString = response.Entries[0].Attributes["dsServiceName"][0].ToString();
                        var highestCommittedUSN = response.Entries[0].Attributes["highestcommittedusn"][0].ToString();
                        // A USN that cannot be parsed is treated as 0.
                        if (!ulong.TryParse(highestCommittedUSN , out HighestCommittedUsn)) HighestCommittedUsn = 0;

                        entryAttrs = new string[] { "invocationId" };
                        // dsServiceName holds the DN of the server's NTDS settings object, which
                        // is read here for its invocationId.
                        search = new SearchRequest(entryAttrsString , "(objectclass=*)" , System.DirectoryServices.Protocols.SearchScope.Base , entryAttrs);
                        response = (SearchResponse)LdapConn.SendRequest(search);
                        byte[] idBytes = (byte[])response.Entries[0].Attributes["invocationId"][0];
                        string iidString = "";
                        // Bytes become two upper-case hex digits each, so 0x0A,0xFF gives "0AFF".
                        foreach (byte b in idBytes) {
                            iidString += b.ToString("X2");
                        }
                        InvocationID = iidString;

                        // A failed NetBIOS lookup is only logged as a warning, and the server is
                        // still accepted.
                        NodeInfo.domainNB = null;
                        try {
                            var entryAttrs2 = new string[] { "netbiosname" };
                            // Looks for the crossRef object in the Partitions container whose
                            // nCName equals this domain's naming context.
                            String filter = "(&(objectclass=crossRef)(nCName=" + NamingContext + "))";
                            var Search2 = new SearchRequest("CN=Partitions," + ConfigurationContext , filter , System.DirectoryServices.Protocols.SearchScope.OneLevel , entryAttrs2);
                            var response2 = (SearchResponse)LdapConn.SendRequest(Search2);
                            NodeInfo.domainNB = response2.Entries[0].Attributes["netbiosname"][0].ToString().ToUpperInvariant();
                        } catch (Exception exp2) {
                            cLogManager.LogEntry("" , LogLevels.Warning);
                            cLogManager.LogException(exp2 , LogLevels.Warning);
                        }

                        if (!string.IsNullOrEmpty(NodeInfo.domainNB)) {
                            // Only the first NetBIOS name seen for a DNS name is stored, and an
                            // existing entry is never overwritten.
                            if (!GeneralInfo.Domains.ContainsKey(NodeInfo.domainDNS)) GeneralInfo.Domains[NodeInfo.domainDNS] = NodeInfo.domainNB;
                        }
                    } catch (Exception exp) {
                        // Any failure while reading the server rejects it, because InvocationID is
                        // cleared and the loop goes on to the next server.
                        cLogManager.DefaultLogger.LogEntry(LogLevels.Debug , $"Could not get AD invocation id from server {Server}");
                        cLogManager.DefaultLogger.LogException(exp, LogLevels.Debug);
                        InvocationID = null;
                    }
                    if (!string.IsNullOrEmpty(InvocationID)) {
                        ScanDC = Server;
                        break;
                    }
                }
                // All servers were rejected, or the list was empty.
                if (ScanDC == null) {
                    Collector.DoProcessUiMessage(2 , $"Error: Could not get a valid AD server with invocation id for domain '{Domain.FQDN}', aborting scan..." , LogLevels.Info);
                    cLogManager.LogEntry("Could not get a valid AD server with invocation id, aborting AD scan." , LogLevels.Error);
                    return null;
                }
                #endregion
                // A change of scan name, domain, node path or chosen server gives a new hash and
                // so forces a full scan.
                string FingerPrint = string.Format("{0}|{1}|{2}|{3}" , Scan.Name , Node.AdDomain , Node.Path , ScanDC.FQDN);
                FingerPrint = GetHash(FingerPrint);

                bool FullScan = true;
                // An incremental scan needs the same fingerprint and the same invocation id as
                // last time, a stored USN above 0, and no rescan request. Otherwise the stored
                // values are replaced and LastUSN is reset to 0.
                if (NodeInfo.Fingerprint == FingerPrint && NodeInfo.InvocationID == InvocationID && NodeInfo.LastUSN > 0 && !Rescan) FullScan = false;
                else {
                    NodeInfo.Fingerprint = FingerPrint;
                    NodeInfo.InvocationID = InvocationID;
                    NodeInfo.LastUSN = 0;
                }

                string basicFilter;
                if (Scan.Type == enumFasdInformationClass.User) {
                    basicFilter = "(objectClass=user)(objectCategory=person)";
                } else if (Scan.Type == enumFasdInformationClass.Computer) {
                    basicFilter = "(objectClass=computer)(objectCategory=computer)";
                } else {
                    cLogManager.LogEntry($"Illegal scan tpye '{Scan.Type}' used, aborting AD scan." , LogLevels.Error);
                    return null;
                }

                // The attributes requested are exactly the keys of LdapProps.
                string[] Attribute = LdapProps.Keys.ToArray();

                // With LastUSN 12345 this appends "(!(uSNChanged<=12345))", which selects only
                // objects changed after that USN.
                if (!FullScan) basicFilter += string.Format("(!(uSNChanged<={0}))" , NodeInfo.LastUSN.ToString());
                if (!string.IsNullOrEmpty(Node.LdapFilter)) {
                    var Filter = Node.LdapFilter;
                    // A node filter without outer parentheses is wrapped, so "department=IT"
                    // becomes "(department=IT)".
                    if (!Filter.StartsWith("(") || !Filter.EndsWith(")")) Filter = "(" + Filter + ")";
                    basicFilter += Filter;
                }
                // All parts are ANDed, for example
                // "(&(objectClass=user)(objectCategory=person)(!(uSNChanged<=12345))(department=IT))".
                basicFilter = "(&" + basicFilter + ")";

                List<string> SubNodes = new List<string>();
                // The base DN is listed first, and GetSubOUs adds the OUs below it, getting the
                // already scanned nodes as well.
                string CurrBaseDN = GetBaseDN(Node);
                SubNodes.Add(CurrBaseDN);
                GetSubOUs(LdapConn , SubNodes , CurrBaseDN , AlreadyScannedNodes);
                // Stored upper-case so that later scans of other nodes can compare against it.
                AlreadyScannedNodes.Add(CurrBaseDN.ToUpperInvariant());

                Collector.DoProcessUiMessage(2 , $"Scanning {SubNodes.Count} OUs on server {ScanDC.FQDN}..." , LogLevels.Info);
                int UpdateCount = 0;
                bool ScanFailed = false;
                foreach (var ou in SubNodes) {
                    try {
                        Collector.DoProcessUiMessage(4 , "scan node '" + ou + "'" , LogLevels.Info);

                        // Results are requested in pages of 1000 entries, and the cookie loop
                        // below fetches the following pages.
                        var pageRequestControl = new PageResultRequestControl(1000);
                        var optionsControl = new SearchOptionsControl(System.DirectoryServices.Protocols.SearchOption.DomainScope);
                        // OneLevel scope is enough because every sub-OU is searched separately.
                        var search = new SearchRequest(ou , basicFilter , System.DirectoryServices.Protocols.SearchScope.OneLevel , Attribute);
                        List<string> PropsSorted = Attribute.ToList();
                        PropsSorted.Insert(0 , "Search request with attribute list:");
                        cLogManager.DefaultLogger.LogList(LogLevels.Debug , PropsSorted);
                        search.Controls.Add(pageRequestControl);
                        search.Controls.Add(optionsControl);

                        while (true) {
                            var response = (SearchResponse)LdapConn.SendRequest(search);
                            // The first response control is taken to be the paging response and
                            // carries the cookie for the next page.
                            var pageResponse = (PageResultResponseControl)response.Controls[0];

                            if (response != null && response.Entries?.Count > 0) {
                                cLogManager.LogEntry(string.Format(" processing {0} entries for scan node '{1}'" , response.Entries.Count , ou) , LogLevels.Debug);
                                foreach (SearchResultEntry entry in response.Entries) {
                                    try {
                                        // UpdateCount counts only the entries for which
                                        // ProcessSearchEntry returns true.
                                        if (await ProcessSearchEntry(Conn , entry , LdapProps , Scan , Node , NodeInfo , requestInfo , LogDeep + 1 , Token)) UpdateCount++;
                                    } catch (OperationCanceledException) {
                                        throw;
                                    } catch (Exception exp) {
                                        // A failing entry is logged and marks the scan as failed,
                                        // but the remaining entries and OUs are still processed.
                                        cLogManager.DefaultLogger.LogException(exp, LogLevels.Error);
                                        ScanFailed = true;
                                    }
                                }
                            }

                            //  check if still paging results left for the page request
                            if (pageResponse.Cookie.Length == 0) break;

                            // move on to the next page of result
                            pageRequestControl.Cookie = pageResponse.Cookie;
                        }
                        cLogManager.LogEntry(" finished scan node '" + ou + "'" , LogLevels.Debug);
                    } catch (OperationCanceledException) {
                        throw;
                    } catch (Exception exp) {
                        // A failing OU search is logged and marks the scan as failed, and scanning
                        // continues with the next OU.
                        cLogManager.DefaultLogger.LogException(exp, LogLevels.Error);
                        ScanFailed = true;
                    }
                }
                Collector.DoProcessUiMessage(2 , $"... finished, {UpdateCount} updates processed" , LogLevels.Info);

                #endregion
                // The USN is read before scanning and is stored only after a scan without errors.
                // Objects that failed, or that changed during the scan, therefore still match the
                // uSNChanged filter on the next run.
                if (!ScanFailed) NodeInfo.LastUSN = HighestCommittedUsn;
                return ScanDC.FQDN;
            } catch (Exception exp) {
                // Any other error, including cancellation, is logged and leads to the null return
                // below.
                cLogManager.DefaultLogger.LogException(exp, LogLevels.Error);
            } finally {
                #region log performance
                // Runs on every exit path, including the early null returns, so each performance
                // start and method begin gets its end entry.
                if (cPerformanceLogger.IsActive && requestInfo != null) {
                    cPerformanceLogger.LogPerformanceEnd(LogDeep , m , requestInfo.id , requestInfo.created , start);
                }
                if (m != null) cLogManager.LogMethodEnd(m);
                #endregion
            }
            return null;
        }
    }

    //------------------------------------------------------------------------------------------------------------------

}
