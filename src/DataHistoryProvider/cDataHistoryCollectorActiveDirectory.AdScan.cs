/*
 * Reads user or computer objects from an LDAP directory for one configured scan node and writes
 * them to the history database. ProcessScanNode runs DoAdScanAsync on the thread pool.
 * DoAdScanAsync binds to the node's host, lists the base DN and, unless disabled, every
 * organizational unit below it through GetSubOUs, then pages through the direct children of each
 * one with a filter built from the scan type and the node's settings. Each entry goes through
 * ProcessSearchEntry, which applies the node's name filters and the stored USN watermark, turns
 * the binary objectSid into text, collects SQL parameters and calls the user or computer writer,
 * then ProcessAdditionalTables. After the OUs, a user scan makes one more pass over admin
 * accounts; then the node's USN and first-seen values are saved and statistics statements run.
 * NodeInfo and GeneralInfo are mutable state that is shared through the whole run.
 */
using LORDALIX.FASD.Base;
using LORDALIX.Logging;
using SysaRo.DataSources;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.DirectoryServices;
using System.DirectoryServices.Protocols;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace LORDALIX.DataHistoryProvider
{
    public partial class cDataHistoryCollectorActiveDirectory :
        cDataHistoryCollectorModule, ISearchResultRelationProvider
    {

        /// <summary>
        /// Turns the first value of an LDAP attribute into a DateTime. Two forms are accepted: a
        /// generalized-time string ending in Z, or an integer count of 100-nanosecond ticks. It
        /// returns null when the attribute is absent or empty, when its first value is null, when
        /// neither form parses, or when the integer falls outside the SQL range. Any exception is
        /// logged at Debug level and also yields null, so callers only need to test for null.
        /// </summary>
        private static DateTime? GetDateTimeFromLdapAttribute(SearchResultAttributeCollection Attributes, string Name, string ObjectName)
        {
            try
            {
                if (Attributes.Contains(Name))
                {
                    DirectoryAttribute directoryAttribute = Attributes[Name];
                    if ((directoryAttribute != null) && (directoryAttribute.Count > 0))
                    {
                        object objAttr = directoryAttribute[0];
                        if (objAttr == null) return null;

                        string strAttr = objAttr.ToString();

                        // A trailing Z marks generalized time. The Z is stripped before parsing
                        // because the format string below has no zone designator; a Z value that
                        // then fails to parse falls through to the final null.
                        if (strAttr.EndsWith("Z"))
                        {
                            strAttr = strAttr.Remove(strAttr.Length - 1, 1);
                            // The format allows exactly one fractional digit: fourteen date-time
                            // digits, a dot, then one digit. A value with no fraction, or with
                            // more than one fractional digit, does not match and yields null.
                            if (DateTime.TryParseExact(strAttr, "yyyyMMddHHmmss.f", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out DateTime RetVal))
                            {
                                // Parsing without a zone gives an unspecified Kind, so the result
                                // is explicitly marked as UTC to match the Z that was removed.
                                RetVal = DateTime.SpecifyKind(RetVal, DateTimeKind.Utc);
                                return RetVal;
                            }
                        }
                        else if (long.TryParse(strAttr, out long longFt))
                        {
                            // Both bounds are exclusive. A tick count equal to either limit is
                            // treated as no date, which keeps out-of-range values from reaching
                            // SQL datetime columns.
                            if ((longFt <= MinSqlDateTimeTicks) || (longFt >= MaxSqlDateTimeTicks)) return null;

                            // Ticks are 100 ns, so dividing by 10000 gives whole milliseconds and
                            // drops anything smaller. For example, 10,000,000 ticks become 1000
                            // ms, and the result is BaseDateTime plus one second.
                            long longMS = longFt / 10000;
                            TimeSpan ts = TimeSpan.FromMilliseconds(longMS);
                            DateTime dt = BaseDateTime + ts;
                            return dt;
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, $"error getting LDAP property '{Name}' for object '{ObjectName}'");
                cLogManager.DefaultLogger.LogException(Ex, LogLevels.Debug);
            }

            return null;
        }

        /// <summary>
        /// Returns the first raw value of the attribute as the directory library supplies it,
        /// usually a string or a byte array. It returns null if the attribute is missing, empty or
        /// null, and also when an exception is logged.
        /// </summary>
        private static object GetValueFromLdapAttribute(SearchResultAttributeCollection Attributes, string Name, string ObjectName)
        {
            try
            {
                if (Attributes.Contains(Name))
                {
                    DirectoryAttribute directoryAttribute = Attributes[Name];
                    if ((directoryAttribute != null) && (directoryAttribute.Count > 0))
                    {
                        object objAttr = directoryAttribute[0];
                        if (objAttr != null) return objAttr;
                    }
                }
            }
            catch (Exception Ex)
            {
                cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, $"error getting LDAP property '{Name}' for object '{ObjectName}'");
                cLogManager.DefaultLogger.LogException(Ex, LogLevels.Debug);
            }

            return null;
        }

        /// <summary>
        /// Like GetValueFromLdapAttribute, but the first value is returned only if it already
        /// arrived as a byte array. A value that came back as a string yields null, so binary
        /// attributes such as objectSid must have been returned in binary form.
        /// </summary>
        private static byte[] GetByteArrayFromLdapAttribute(SearchResultAttributeCollection Attributes, string Name, string ObjectName)
        {
            try
            {
                if (Attributes.Contains(Name))
                {
                    DirectoryAttribute directoryAttribute = Attributes[Name];
                    if ((directoryAttribute != null) && (directoryAttribute.Count > 0))
                    {
                        object objAttr = directoryAttribute[0];
                        if (objAttr is byte[] byteAttr) return byteAttr;
                    }
                }
            }
            catch (Exception Ex)
            {
                cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, $"error getting LDAP property '{Name}' for object '{ObjectName}'");
                cLogManager.DefaultLogger.LogException(Ex, LogLevels.Debug);
            }

            return null;
        }

        /// <summary>
        /// Builds the textual S-form of a binary SID. Byte 0 is the revision, byte 1 the number of
        /// sub-authorities, bytes 2 to 7 the authority read big-endian, and each sub-authority is
        /// four little-endian bytes starting at offset 8. For example, bytes
        /// 1,1,0,0,0,0,0,5,18,0,0,0 give S-1-5-18. A buffer shorter than byte 1 announces throws
        /// while reading; the exception is logged and null is returned. GetByteArrayFromSid is the
        /// exact inverse.
        /// </summary>
        internal static string GetSidFromByteArray(byte[] B, string Name, string ObjectName)
        {
            try
            {
                // S-<revision>-<authority, 48 bit big endian>-<sub-authorities, 32 bit little endian>
                // (SecurityIdentifier works on Windows only)
                string RetVal = "S-" + B[0] + "-" + Enumerable.Range(2, 6).Aggregate(0UL, (A, i) => (A << 8) | B[i]) + string.Concat(Enumerable.Range(0, B[1]).Select(i => "-" + System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(B.AsSpan(8 + 4 * i))));
                return RetVal;
            }
            catch (Exception Ex)
            {
                cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, $"error converting ldap property '{Name}' for object '{ObjectName}' to SID");
                cLogManager.DefaultLogger.LogException(Ex, LogLevels.Debug);
            }

            return null;
        }


        /// <summary>
        /// Packs an S-form SID string into the binary layout that GetSidFromByteArray reads. For
        /// example, S-1-5-18 splits into S, 1, 5 and 18 and becomes twelve bytes:
        /// 1,1,0,0,0,0,0,5,18,0,0,0. Malformed input, such as a missing S prefix, a non-numeric
        /// part or a number too large for its field, is logged as a warning and returns null.
        /// </summary>
        public static byte[] GetByteArrayFromSid(string Sid)
        {
            try
            {
                // the binary form of "S-1-5-21-..." as in GetSidFromByteArray (SecurityIdentifier works on Windows only)
                string[] Parts = Sid.Split('-');
                // At least S, the revision and the authority are required. Three parts give a SID
                // with zero sub-authorities and an 8-byte result.
                if (Parts.Length < 3 || !Parts[0].Equals("S", StringComparison.OrdinalIgnoreCase)) throw new FormatException("invalid SID");
                ulong Authority = ulong.Parse(Parts[2]);
                // The header is 8 bytes and each sub-authority adds 4, so the number of
                // dash-separated parts after the third sets the length.
                byte[] Binary = new byte[8 + 4 * (Parts.Length - 3)];
                Binary[0] = byte.Parse(Parts[1]);
                // The sub-authority count is cast to a byte. A string with more than 255
                // sub-authorities would wrap this count while the array still holds all of them.
                Binary[1] = (byte)(Parts.Length - 3);
                // Writes the low six bytes of the authority most-significant first. Any bits above
                // 48 are dropped, not rejected.
                for (int i = 0; i < 6; i++) Binary[2 + i] = (byte)(Authority >> (8 * (5 - i)));
                // Part i goes to offset 8 + 4*(i-3), so the first sub-authority lands right after
                // the header.
                for (int i = 3; i < Parts.Length; i++) System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(Binary.AsSpan(8 + 4 * (i - 3)), uint.Parse(Parts[i]));

                byte[] RetVal = Binary;

                return RetVal;
            }
            catch (Exception Ex)
            {
                cLogManager.DefaultLogger.LogEntry(LogLevels.Warning, $"error converting string to SID: {Sid}");
                cLogManager.DefaultLogger.LogException(Ex, LogLevels.Debug);
            }

            return null;
        }



        /// <summary>
        /// Keeps only the ASCII digits 0-9 and drops spaces, brackets, plus signs and dashes. For
        /// example, "(012) 34-5" becomes "012345". Null input stays null, and input without digits
        /// becomes an empty string, which GetSqlParameters then treats as no value.
        /// </summary>
        private static string FormatPlainPhone(string s)
        {
            if (s is null) return null;

            string RetVal = "";

            foreach (char c in s)
            {
                if ((c >= '0') && (c <= '9')) RetVal += c;
            }

            return RetVal;
        }



        /// <summary>
        /// Recursively adds the distinguished name of every organizational unit below DSN to
        /// nodeList, depth-first, so each OU appears before its own children. It only reads
        /// AlreadyScannedNodes and never adds to it. Nodes in that list are skipped together with
        /// their subtrees. Errors at any level are logged, and the OUs collected up to that point
        /// are kept.
        /// </summary>
        private void GetSubOUs(LdapConnection LC, List<string> nodeList, string DSN, List<string> AlreadyScannedNodes)
        {
            List<string> RetVal = new List<string>();

            try
            {
                // check if this one was already scanned in this run
                foreach (string ScannedNode in AlreadyScannedNodes)
                {
                    // The comparison is exact against the upper-cased DN, so entries in
                    // AlreadyScannedNodes must already be upper case for a match.
                    if (ScannedNode == DSN.ToUpperInvariant()) return;
                }

                // Results come in pages of 1000. DomainScope keeps the server from returning
                // referrals into other domains during the paged search.
                PageResultRequestControl PRRC = new PageResultRequestControl(1000);
                SearchOptionsControl SOC = new SearchOptionsControl(SearchOption.DomainScope);

                string[] AttrNames = new string[] { "ou", "DistinguishedName" };

                // OneLevel returns only direct child OUs, and the recursion below walks deeper.
                // Only the DN is needed, but ou is requested as well.
                SearchRequest SR = new SearchRequest(DSN, "(objectclass=organizationalUnit)", System.DirectoryServices.Protocols.SearchScope.OneLevel, AttrNames);
                SR.Controls.Add(PRRC);
                SR.Controls.Add(SOC);

                while (true)
                {
                    SearchResponse SPR = (SearchResponse) LC.SendRequest(SR);
                    // The code expects the paging response control to be the first control on the
                    // response.
                    PageResultResponseControl PRRCRes = (PageResultResponseControl)SPR.Controls[0];

                    foreach (SearchResultEntry SRE in SPR.Entries)
                    {
                        try
                        {
                            // Entries without a DistinguishedName value throw here, and the empty
                            // catch skips them without logging.
                            string NodeDN = SRE.Attributes["DistinguishedName"][0].ToString();
                            RetVal.Add(NodeDN);
                        }
                        catch
                        {
                        }
                    }

                    // An empty cookie means the server has no more pages. Otherwise the cookie is
                    // sent back to get the next page of the same search.
                    if (PRRCRes.Cookie.Length == 0)
                    {
                        break;
                    }

                    PRRC.Cookie = PRRCRes.Cookie;
                }

                foreach (string NewDN in RetVal)
                {
                    bool bFound = false;
                    foreach (string ScannedNode in AlreadyScannedNodes)
                    {
                        // The same upper-case comparison filters the children, so a child already
                        // in the list is neither added nor descended into.
                        if (ScannedNode == NewDN.ToUpperInvariant()) { bFound = true; break; }
                    }
                    if (!bFound)
                    {
                        // The child is added before the recursive call, which produces
                        // parent-before-children order in nodeList.
                        nodeList.Add(NewDN);
                        GetSubOUs(LC, nodeList, NewDN, AlreadyScannedNodes);
                    }
                }
            }
            catch (Exception Ex)
            {
                // A failure in one subtree is logged here. The caller's recursion then continues
                // with the siblings.
                cLogManager.DefaultLogger.LogEntry(LogLevels.Error, $"Error getting sub OUs from '{DSN}' at server {LC.SessionOptions.HostName}");
                cLogManager.DefaultLogger.LogException(Ex, LogLevels.Error);
            }
        }


        /// <summary>
        /// Scans one node and returns null on success or a message describing why the scan stopped:
        /// no domains configured, cancellation or an exception. It writes each matching entry,
        /// updates the counters in GeneralInfo, and on success moves NodeInfo.LastUSN forward so
        /// later scans can skip unchanged entries. The statistics statements for the scan type run
        /// at the end.
        /// </summary>
        private async Task<string> DoAdScanAsync(cDbConnection Conn, cDataHistoryConfigActiveDirectory AdConfig, Dictionary<string, cLdapPropertyInfo> LdapProps, cDataHistoryAdScan Scan, cDataHistoryAdScanNode Node, List<string> AlreadyScannedNodes, cDbAdScanNode NodeInfo, cDbAdGeneralInfo GeneralInfo, bool Rescan, cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token)
        {
            string strRetVal = null;

            try
            {

                string NodeDN;
                // An empty base DN from the node falls back to a DN built from the FQDN labels of
                // the first configured domain, in the dictionary's enumeration order.
                NodeDN = GetBaseDN(Node);
                if (string.IsNullOrWhiteSpace(NodeDN))
                {
                    // A missing or empty domain list is reported through the return value instead
                    // of an exception.
                    if (AdConfig.Domains == null) return $"Could not scan domain 'unknown': No domains defined!";
                    if (AdConfig.Domains.Count == 0) return $"Could not scan domain 'unknown': No domains defined!";
                    NodeDN = "DC=" + string.Join(",DC=", System.Linq.Enumerable.Reverse(AdConfig.Domains.Values.First().FQDN.Split('.')));
                }

                cLogManager.DefaultLogger.LogEntry(LogLevels.Info, $"scanning AD at '{NodeDN}'");

                LdapConnection LC;
                SearchRequest SR;

                LdapDirectoryIdentifier ldapDI = new LdapDirectoryIdentifier(Node.AdHost);

                // The connection uses Negotiate authentication with the node's credentials.
                // Protocol version 3 and disabled referral chasing keep the search on this one
                // server.
                LC = new LdapConnection(ldapDI, Node.DomainNetworkCred, System.DirectoryServices.Protocols.AuthType.Negotiate);

                LC.SessionOptions.HostName = Node.AdHost;
                LC.Credential = Node.DomainNetworkCred;
                LC.SessionOptions.ProtocolVersion = 3;
                LC.SessionOptions.ReferralChasing = ReferralChasingOptions.None;

                // SSL is switched on exactly when the node is set to use the global catalog.
                // Otherwise the connection runs without SSL.
                LC.SessionOptions.SecureSocketLayer = Node.bUseGlobalCatalog;

                // Binding comes first because ReadDomainInfo and all the searches below use this
                // authenticated connection.
                LC.Bind(Node.DomainNetworkCred);
                // The highest committed USN read here, before any entry is fetched, becomes the
                // watermark stored at the end. Changes made while the scan runs therefore get a
                // higher USN and are read again.
                ulong HighestCommittedUsn = ReadDomainInfo(LC, Scan, Node, NodeInfo, GeneralInfo, Rescan);

                List<string> SubNodes = new List<string>();

                // With bNoSubnodes set, only the base DN itself is searched.
                if (!Node.bNoSubnodes) GetSubOUs(LC, SubNodes, NodeDN, AlreadyScannedNodes);
                // Putting the base DN first makes the loop below scan it before any sub-OU. The
                // debugging flags rely on this when they stop after the first node.
                SubNodes.Insert(0, NodeDN);



                string JustNodeDN;
                if (NodeDN.IndexOf(",DC=") < 0)
                {
                    cLogManager.DefaultLogger.LogEntry(LogLevels.Error, $"Invalid node '{NodeDN}' for computer scan");
                    JustNodeDN = "**invalid**";
                }
                else
                    JustNodeDN = (NodeDN.Substring(0, NodeDN.IndexOf(",DC="))).ToUpperInvariant();

                // The support case log is optional. When it is present, it is attached to the
                // request and receives progress and per-entry errors.
                ISupportCaseLogWriter OurSCL = Collector.GetSupportCaseLogWriter();


                if (OurSCL != null)
                {
                    if (requestInfo != null) requestInfo.AssignSupportCaseLogger(OurSCL);
                    // Hosts[0] must exist here and below. An empty host list throws, and the outer
                    // catch returns the exception message.
                    OurSCL.SupportCaseLog_AddInfo(SupportCaseLogEntryTopic.ConnectorProcessing, string.Format("Creating administrative directory scan task for directory service at '{0}:{1}' scanning objects with LDAP distinguished name '{2}'", AdConfig.Hosts[0].HostName, AdConfig.Hosts[0].Port, NodeDN));
                }

                // These fields keep the host and port of the last scan for use outside this
                // method.
                oLastHostName = AdConfig.Hosts[0].HostName;
                oLastPortNumber = AdConfig.Hosts[0].Port;

                foreach (string OneNode in SubNodes)
                {
                    // A cancellation between OUs ends the scan with a message. Because strRetVal
                    // is no longer null, the USN watermark is not advanced.
                    if (Token.IsCancellationRequested)
                    {
                        strRetVal = "Directory Service query terminated.";
                        break;
                    }

                    int PageCount = 0;

                    string InfoText = $"creating administrative directory scan task for detailed analysis of OU '{OneNode}'";

                    if (OurSCL != null) OurSCL.SupportCaseLog_AddInfo(SupportCaseLogEntryTopic.ConnectorProcessing, InfoText);

                    // A new page control is made for each OU so that each search starts on its
                    // first page.
                    PageResultRequestControl PRRC = new PageResultRequestControl(1000);
                    SearchOptionsControl SOC = new SearchOptionsControl(SearchOption.DomainScope);

                    // With the computer clause appended, the filter becomes (&(user-ish)(not
                    // computer or not group)(objectclass=computer)). Computer accounts are users
                    // too, so users get a not-computer clause instead.
                    string Filter = "(&(|(objectclass=user)(objectcategory=user))(|(!(objectclass=computer))(!(objectclass=group)))";
                    // The user clause removes computer accounts. The computer clause requires
                    // objectclass=computer. Any other scan type adds no class clause.
                    switch (Scan.Type)
                    {
                        case LORDALIX.FASD.Base.enumFasdInformationClass.User:
                            Filter += "(!(objectclass=computer))";
                            break;

                        case LORDALIX.FASD.Base.enumFasdInformationClass.Computer:
                            Filter += "(objectclass=computer)";
                            break;
                    }
                    // the node's own LDAP filter (LDAP-Filter) is ANDed in
                    if (!string.IsNullOrEmpty(Node.LdapFilter)) Filter += (Node.LdapFilter.StartsWith("(") && Node.LdapFilter.EndsWith(")")) ? Node.LdapFilter : "(" + Node.LdapFilter + ")";
                    // Example with the node filter "department=IT" on a user scan: the base
                    // clauses, then (!(objectclass=computer)), then (department=IT), and this
                    // closing parenthesis ends the outer AND. A node filter that already starts
                    // with "(" and ends with ")" is used as written.
                    Filter += ")";

                    string[] AttrNames = null;

                    Dictionary<string, cLdapPropertyInfo>.KeyCollection Keys = LdapProps.Keys;
                    List<string> lKeys = new List<string>(Keys.Count);
                    foreach (string key in Keys) lKeys.Add(key);

                    AttrNames = lKeys.ToArray();

                    // Every configured LDAP property name is requested. ProcessSearchEntry reads
                    // its attributes only from this list. The OneLevel scope means each OU yields
                    // only its direct children; deeper objects come from their own OU in SubNodes.
                    SR = new SearchRequest(OneNode, Filter, System.DirectoryServices.Protocols.SearchScope.OneLevel, AttrNames);

                    SR.Controls.Add(PRRC);
                    SR.Controls.Add(SOC);

                    while (true)
                    {
                        // Cancellation during paging leaves only the page loop. The check at the
                        // top of the OU loop then ends the whole scan.
                        if (Token.IsCancellationRequested)
                        {
                            strRetVal = "Directory Service query terminated.";
                            break;
                        }

                        PageCount++;

                        // The request is sent asynchronously through the Begin/End pair. Partial
                        // results are not supported, so each await returns one complete page.
                        SearchResponse SPR = (SearchResponse) await Task.Factory.FromAsync(LC.BeginSendRequest, LC.EndSendRequest, SR, PartialResultProcessing.NoPartialResultSupport, null);
                        PageResultResponseControl PRRCRes = (PageResultResponseControl)SPR.Controls[0];

                        foreach (SearchResultEntry oEntry in SPR.Entries)
                        {
                            // Entries are processed one at a time, in page order. Each result
                            // decides whether the new-entry counter or the rejected counter is
                            // incremented.
                            bool res = await ProcessSearchEntry(Conn, oEntry, LdapProps, Scan, Node, NodeInfo, requestInfo, LogDeep + 1, Token);
                            if (res) GeneralInfo.IncrementNewEntryCount(Scan.Type);
                            else
                            {
                                GeneralInfo.IncrementRejectedEntryCount(Scan.Type);

                                // The caller also counts entries skipped because their USN is
                                // below the watermark, or because they failed the name filters, as
                                // rejected. With a support case log they are also reported there
                                // as "Could not add/update".
                                if (OurSCL != null)
                                {
                                    if (Scan.Type == LORDALIX.FASD.Base.enumFasdInformationClass.User) strRetVal = "Could not add/update user object " + oEntry.DistinguishedName;
                                    else if (Scan.Type == LORDALIX.FASD.Base.enumFasdInformationClass.Computer) strRetVal = "Could not add/update computer object " + oEntry.DistinguishedName;

                                    if (!string.IsNullOrEmpty(strRetVal))
                                    {
                                        OurSCL.SupportCaseLog_AddError(SupportCaseLogEntryTopic.ConnectorProcessing, strRetVal);
                                        // The message is cleared after it is logged, so a rejected
                                        // entry does not become the method's return value and does
                                        // not stop LastUSN from advancing.
                                        strRetVal = null;
                                    }
                                }
                            }
                            // Logs progress whenever GeneralInfo.nCountTotal is a multiple of 100,
                            // tagged with the current page number.
                            if (GeneralInfo.nCountTotal % 100 == 0)
                            {
                                string Errors = GeneralInfo.GetCounts();
                                cLogManager.DefaultLogger.LogEntry(LogLevels.Debug, $"  part {PageCount} ({Errors})");
                            }
                        }

                        if (PRRCRes.Cookie.Length == 0)
                        {
                            break;
                        }

                        PRRC.Cookie = PRRCRes.Cookie;
                    }
                    // Either debugging flag ends the scan after the first node, the base DN,
                    // including all of its pages.
                    if ((Node.bDoSinglePageDebugging) || (Node.bDoBailOutDebugging))
                    {
                        break;
                    }
                }



                // User scans make a second, subtree-wide pass for accounts matching the
                // sAMAccountType value or having adminCount=1. Each one is handed to
                // DoUAMFromSidrAsync.
                if (Scan.Type == LORDALIX.FASD.Base.enumFasdInformationClass.User)
                {
                    // The hexadecimal constant is inserted as a decimal number, because int
                    // formatting is used when the filter string is built.
                    SR = new SearchRequest(NodeDN, "(|(sAMAccountType=" + 0x30000001 + ")(adminCount=1))", System.DirectoryServices.Protocols.SearchScope.Subtree, "distinguishedName", "adminCount");
                    // Paged like the OU pass above, so a node with more of these accounts than
                    // the server's size limit is read in full.
                    PageResultRequestControl AdminPRRC = new PageResultRequestControl(1000);
                    // No DomainScope control is added to this search, unlike the OU searches
                    // above.
                    SR.Controls.Add(AdminPRRC);
                    while (true)
                    {
                        SearchResponse SPR = (SearchResponse) LC.SendRequest(SR);

                        foreach (SearchResultEntry oEntry in SPR.Entries)
                        {
                            try
                            {
                                string DN = oEntry.Attributes["distinguishedName"][0].ToString();

                                // A missing or unreadable adminCount keeps the default text, which
                                // never equals "1", so the flag passed on is false.
                                string AdminCount = "false";
                                try
                                {
                                    AdminCount = oEntry.Attributes["adminCount"][0].ToString();
                                }
                                catch { }

                                // Only the exact string "1" counts as set.
                                bool b = (AdminCount == "1");
                                // A failure for one account is logged by the catch below, and the
                                // remaining accounts are still processed.
                                await DoUAMFromSidrAsync(NodeInfo, DN, b, Conn, requestInfo, LogDeep + 1, Token);
                            }
                            catch (Exception Ex)
                            {
                                cLogManager.DefaultLogger.LogException(Ex, LogLevels.Error);
                            }
                        }

                        // The paging control is read after the entries are processed. An empty
                        // cookie ends the admin pass.
                        PageResultResponseControl AdminPRRCRes = (PageResultResponseControl)SPR.Controls[0];
                        if (AdminPRRCRes.Cookie.Length == 0) break;
                        AdminPRRC.Cookie = AdminPRRCRes.Cookie;
                    }
                }

                // entries changed during the scan have a higher USN and come again with the next scan
                if (strRetVal == null) NodeInfo.LastUSN = HighestCommittedUsn;
                // Saves NodeInfo, including the new LastUSN when the scan finished without a
                // message.
                await UpdateAdScanNodeEntryAsync(NodeInfo, requestInfo, LogDeep + 1, Token);


                // firstSeen is raised to firstSeenMax only after the save above. The change is
                // stored by the second UpdateAdScanNodeEntryAsync call in ProcessScanNode.
                if (NodeInfo.firstSeenMax != null)
                {
                    NodeInfo.firstSeen = NodeInfo.firstSeenMax;
                }

                cDbQuery Query;

                switch (Scan.Type)
                {
                    case LORDALIX.FASD.Base.enumFasdInformationClass.User:
                        // A customer-specific table switches users to the handler variant of the
                        // statistics statement. If the chosen statement is not available, no user
                        // statistics are written.
                        if (CustomerConfigHelper.HasCustomerTable(Collector, DataHistorySqlHelper.strWellKnownQueryCustom + "UpdateUserstatWithHandler"))
                        {
                            if (DataHistorySqlHelper.GetWellKnownSqlStatement("UpdateUserstatWithHandler", out Query))
                            {
                                oLastQuery = Query;

                                // NodeInfo's own values are the parameters for the statistics
                                // statement.
                                await DataHistorySqlHelper.DoInsertTableAsync(Conn, "Users from " + Node.strName, Query, NodeInfo.ToSqlParameters(), requestInfo, LogDeep + 1, Token);
                            }
                        }
                        else
                        {
                            if (DataHistorySqlHelper.GetWellKnownSqlStatement("UpdateUserstat", out Query))
                            {
                                oLastQuery = Query;

                                await DataHistorySqlHelper.DoInsertTableAsync(Conn, "Users from " + Node.strName, Query, NodeInfo.ToSqlParameters(), requestInfo, LogDeep + 1, Token);
                            }
                        }
                        break;

                    case LORDALIX.FASD.Base.enumFasdInformationClass.Computer:

                        // Cleanup of old computer scan data runs only when the node has a domain
                        // with a recorded last scan time and cleanup is enabled.
                        if (Node.AdDomain != null)
                        {
                            if (Node.AdDomain.LastDomainScanDateTime != null)
                            {
                                cDbQuery qrScanData;

                                if (Node.bDeleteOldComputerScanData)
                                {
                                    if (DataHistorySqlHelper.GetWellKnownSqlStatement("CleanupOldComputerScanDataLdap", out qrScanData))
                                    {
                                        Dictionary<string, object> dScanData = new Dictionary<string, object>();
                                        // Domain and FQDN are passed only when they are not blank.
                                        // LastScanDate is always passed.
                                        if (!string.IsNullOrWhiteSpace(Node.AdDomain.Name)) dScanData.Add("Domain", Node.AdDomain.Name);
                                        if (!string.IsNullOrWhiteSpace(Node.AdDomain.FQDN)) dScanData.Add("FQDN", Node.AdDomain.FQDN);
                                        dScanData.Add("LastScanDate", Node.AdDomain.LastDomainScanDateTime);

                                        await DataHistorySqlHelper.ExecuteAsync(Conn, qrScanData, dScanData, requestInfo, Token);
                                        cLogManager.DefaultLogger.LogEntry(LogLevels.Info, "Deleted scan data of old computers");
                                    }
                                    else
                                    {
                                        cLogManager.DefaultLogger.LogEntry(LogLevels.Error, "SQL-statement for finding domains is empty. Old scan data is NOT deleted.");
                                    }
                                }
                                else
                                {
                                    cLogManager.DefaultLogger.LogEntry(LogLevels.Info, "Deleting the scan data of older computer objects is disabled.");
                                }
                            }
                        }

                        // Computer statistics are updated whether or not the cleanup ran. A
                        // missing statement skips them without a log entry.
                        if (DataHistorySqlHelper.GetWellKnownSqlStatement("UpdateComputerstat", out Query))
                        {
                            oLastQuery = Query;

                            await DataHistorySqlHelper.DoInsertTableAsync(Conn, "update computer stat from LDAP scan", Query, NodeInfo.ToSqlParameters(), requestInfo, LogDeep + 1, Token);
                        }
                        break;
                }
            }
            catch (Exception Ex)
            {
                cLogManager.LogException(Ex, LogLevels.Error);
                // Any exception in the scan, including bind and search failures, is logged, and
                // its message becomes the return value.
                strRetVal = Ex.Message;
            }

            return strRetVal;
        }


        /// <summary>
        /// Checks one search result and writes it. Returns true only when the user or computer row
        /// was written. The checks run in this order: name filters, the USN watermark, a SID that
        /// must be present and convertible, and a non-empty sAMAccountName. After a successful
        /// write, ProcessAdditionalTables runs for the entry. Exceptions are logged and give false.
        /// </summary>
        private async Task<bool> ProcessSearchEntry(cDbConnection Conn, SearchResultEntry Entry, Dictionary<string, cLdapPropertyInfo> LdapProps, cDataHistoryAdScan Scan, cDataHistoryAdScanNode Node, cDbAdScanNode NodeInfo, cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token)
        {
            MethodBase CM = null;
            // The method object is looked up only when debug or performance logging needs it. The
            // finally block uses CM to close the matching log entries.
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodInfo.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            if (cPerformanceLogger.IsActive && (requestInfo != null))
            {
                if (CM == null) CM = MethodInfo.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created);
            }

            DateTime _startTime = DateTime.UtcNow;

            try
            {
                Dictionary<string, object> SqlParams = new Dictionary<string, object>();

                // cn and sAMAccountName are read up front because they are the filter candidates,
                // and the account is also needed for the key values below.
                string cName = GetStringFromLdapAttribute(Entry.Attributes, "cn", Entry.DistinguishedName, -1, LdapProps);
                string account = GetStringFromLdapAttribute(Entry.Attributes, "sAMAccountName", Entry.DistinguishedName, -1, LdapProps);
                // The filter property picks the value to test: the DN, the account name, or cn by
                // default.
                if (Node.WildcardFilter != null || Node.RegExFilter != null)
                {
                    string strFilter;
                    switch (Node.FilterProperty)
                    {
                        case cDataHistoryAdScanNode.enumFilterPropery.distinguishedName:
                            strFilter = Entry.DistinguishedName;

                            break;
                        case cDataHistoryAdScanNode.enumFilterPropery.samAccountName:
                            strFilter = account;

                            break;
                        default:
                            strFilter = cName;

                            break;
                    }
                    // The wildcard test rejects when IsMatch XOR !WildcardFilterNot is true. With
                    // Not false, a non-matching entry is rejected. With Not true, a matching entry
                    // is rejected.
                    if (Node.WildcardFilter != null) if (Node.WildcardFilter.IsMatch(strFilter) ^ !Node.WildcardFilterNot) return false;
                    // The regex must match. When both filters are set, an entry must pass both.
                    if (Node.RegExFilter != null) if (!Node.RegExFilter.IsMatch(strFilter)) return false;
                }

                string strSNC = GetStringFromLdapAttribute(Entry.Attributes, "usnchanged", Entry.DistinguishedName, -1, LdapProps);
                // A missing or non-numeric usnchanged becomes 0. Such an entry is skipped once
                // LastUSN is above 0 and kept while LastUSN is 0.
                if (!ulong.TryParse(strSNC, out ulong uSNChanged)) uSNChanged = 0;

                if (cLogManager.DefaultLogger.IsDebug)
                {
                    List<string> EntryAttributes = new List<string>() { "SearchResultEntry attributes for '" + Entry.DistinguishedName + "':" };
                    foreach (var UnknownE in Entry.Attributes.AttributeNames) EntryAttributes.Add(UnknownE?.ToString());
                    cLogManager.DefaultLogger.LogList(LogLevels.Debug, EntryAttributes);
                }

                // Only entries changed before the stored watermark are skipped. An entry whose USN
                // equals LastUSN is processed again.
                if (uSNChanged < NodeInfo.LastUSN)
                {
                    return false;
                }

                byte[] Sid = GetByteArrayFromLdapAttribute(Entry.Attributes, "objectSid", Entry.DistinguishedName);
                // Without a binary objectSid there is no key for the database row, so the entry is
                // rejected.
                if (Sid == null) return false;

                string strSid = GetSidFromByteArray(Sid, "objectSid", Entry.DistinguishedName);
                if (string.IsNullOrEmpty(strSid)) return false;

                SqlParams.Add("sid", strSid);
                SqlParams.Add("sid_bin", Sid);

                // The account is required because it forms upn_internal. The user writer also
                // falls back to it for the full name.
                if (string.IsNullOrEmpty(account)) return false;

                // The account is lower-cased and the domain FQDN is kept as configured. For
                // example, "PC01$" in domain ad.example becomes "pc01$@ad.example".
                string internalUPN = account.ToLowerInvariant() + "@" + Node.AdDomain.FQDN;

                // Only user rows get an account parameter, and only user rows get the domain
                // columns below.
                switch (Scan.Type)
                {
                    case LORDALIX.FASD.Base.enumFasdInformationClass.User:
                        {
                            SqlParams.Add("account", account);
                        }
                        break;
                }
                SqlParams.Add("upn_internal", internalUPN);

                uint Uac = 0;
                int? isActive = null;

                uint? InOut = GetUInt32FromLdapAttribute(Entry.Attributes, "userAccountControl", Entry.DistinguishedName);
                if (InOut != null)
                {
                    Uac = (uint)InOut;
                    {
                        // Bit 2 of userAccountControl decides the state. For example, 512 has the
                        // bit clear and gives is_active 1, while 514 (512+2) gives 0.
                        if ((Uac & 2) == 0) isActive = 1;
                        else isActive = 0;
                    }
                }

                // When the flags could not be read as UInt32, is_active stays null. These branches
                // only log at Debug level why the value was absent or unusable.
                if (isActive == null)
                {
                    if (Entry.Attributes.Contains("userAccountControl"))
                    {
                        DirectoryAttribute arrAttr = Entry.Attributes["userAccountControl"];
                        if ((arrAttr != null) && (arrAttr.Count > 0))
                        {
                            object objAttr = arrAttr[0];
                            if (objAttr == null)
                            {
                                cLogManager.LogEntry("The ldap result for '" + Entry.DistinguishedName + "' contains property 'userAccountControl' with value NULL", LogLevels.Debug);
                            }
                            else
                            {
                                string strAttr = objAttr.ToString();

                                cLogManager.LogEntry("The ldap result for '" + Entry.DistinguishedName + "' contains property 'userAccountControl' with value string " + strAttr, LogLevels.Debug);

                                if (!uint.TryParse(strAttr, out uint RetVal))
                                    cLogManager.LogEntry("The ldap result for '" + Entry.DistinguishedName + "' has a property which is not UINT32", LogLevels.Debug);
                            }
                        }
                        else
                            cLogManager.LogEntry("The ldap result for '" + Entry.DistinguishedName + "' has an empty property 'userAccountControl'", LogLevels.Debug);
                    }
                    else
                    {
                        cLogManager.LogEntry("The ldap result for '" + Entry.DistinguishedName + "' do not contain the property 'userAccountControl'", LogLevels.Debug);
                    }
                }

                SqlParams.Add("is_active", isActive);

                switch (Scan.Type)
                {
                    case LORDALIX.FASD.Base.enumFasdInformationClass.User:
                        SqlParams.Add("domainDns", NodeInfo.domainDNS);
                        SqlParams.Add("domainNB", NodeInfo.domainNB);
                        break;
                }

                // Configured properties are added after the fixed keys. A non-cumulative property
                // with the same DbName as a fixed key overwrites it, and a cumulative one appends
                // to it.
                GetSqlParameters(Entry, LdapProps, ref SqlParams);

                bool res = false;

                switch (Scan.Type)
                {
                    case LORDALIX.FASD.Base.enumFasdInformationClass.User:
                        res = await ProcessSearchEntryUser(Conn, Entry, SqlParams, LdapProps, requestInfo, LogDeep + 1, Token);

                        break;

                    case LORDALIX.FASD.Base.enumFasdInformationClass.Computer:
                        {
                            res = await ProcessSearchEntryComputer(Conn, SqlParams, requestInfo, LogDeep + 1, Token);
                        }
                        break;
                }

                // Extra tables are written only after the main row succeeded.
                if (res) await ProcessAdditionalTables(Conn, Entry, Scan.Type, Node, NodeInfo, requestInfo, LogDeep + 1, Token);

                return res;
            }
            catch (Exception E)
            {
                cLogManager.LogException(E, LogLevels.Error);
            }
            finally
            {
                if (cPerformanceLogger.IsActive && (requestInfo != null))
                {
                    cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime);
                }
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }
            return false;
        }


        /// <summary>
        /// Adds one parameter per configured property with a DbName. Cumulative string and phone
        /// properties are joined with spaces, so several LDAP attributes can fill one column, and
        /// can add a reversed _rev copy. Non-cumulative properties copy only plain strings. A final
        /// pass gives every configured column, and each required _rev column, DBNull when no value
        /// was set, so the SQL statements always find their parameters.
        /// </summary>
        private void GetSqlParameters(SearchResultEntry Entry, Dictionary<string, cLdapPropertyInfo> LdapProps, ref Dictionary<string, object> SqlParams)
        {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodInfo.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }

            try
            {
                foreach (cLdapPropertyInfo pi in LdapProps.Values)
                {
                    // Properties without a database column are only read for filtering or logging
                    // elsewhere and add no parameter.
                    if (string.IsNullOrEmpty(pi.DbName)) continue;

                    object Attr = GetValueFromLdapAttribute(Entry.Attributes, pi.Name, Entry.DistinguishedName);

                    // pi.Cardinal is passed on to GetStringFromLdapAttribute, which decides how
                    // the value is read.
                    if (pi.Cumulative)
                    {
                        string strVal = GetStringFromLdapAttribute(Entry.Attributes, pi.Name, Entry.DistinguishedName, pi.Cardinal, null);

                        switch (pi.LdapType)
                        {
                            case enumLdapPropertyType.ldapString:
                                break;

                            case enumLdapPropertyType.ldapPhone:
                                // Phone values are reduced to digits before they are joined or
                                // reversed.
                                strVal = FormatPlainPhone(strVal);
                                break;

                            // Cumulative properties of any other type are skipped here. The final
                            // pass then gives them DBNull.
                            default:
                                continue;
                        }

                        if (!string.IsNullOrWhiteSpace(strVal))
                        {
                            // Joins with a single space. For example, two properties mapped to
                            // "phones" with "123" and "456" give "123 456".
                            if (SqlParams.ContainsKey(pi.DbName)) SqlParams[pi.DbName] = SqlParams[pi.DbName]?.ToString() + " " + strVal;
                            else SqlParams.Add(pi.DbName, strVal);

                            if (pi.Reverse)
                            {
                                // An "x" is appended before reversing, so "abc" becomes "xcba".
                                // The reversed text is joined into DbName_rev the same way as the
                                // forward value.
                                char[] arr = (strVal + "x").ToArray();

                                Array.Reverse(arr);

                                string strRev = new string(arr);

                                string RevName = pi.DbName + "_rev";

                                if (SqlParams.ContainsKey(RevName)) SqlParams[RevName] = SqlParams[RevName]?.ToString() + " " + strRev;
                                else SqlParams.Add(RevName, strRev);
                            }
                        }

                    }
                    else
                    {
                        // For non-cumulative properties only ldapString is mapped. The value is
                        // assigned directly, so an earlier value under the same DbName is
                        // replaced.
                        switch (pi.LdapType)
                        {
                            case enumLdapPropertyType.ldapString:
                                string strAttr = GetStringFromLdapAttribute(Entry.Attributes, pi.Name, Entry.DistinguishedName, pi.Cardinal, null);
                                SqlParams[pi.DbName] = strAttr;
                                break;

                            default:
                                break;
                        }
                    }

                }

                foreach (cLdapPropertyInfo pi in LdapProps.Values)
                {
                    if (pi.DbName == null) continue;

                    // The padding runs after all values are set, so it never overwrites a real
                    // value.
                    if (!SqlParams.ContainsKey(pi.DbName)) SqlParams.Add(pi.DbName, DBNull.Value);
                    if (pi.Cumulative && pi.Reverse)
                    {
                        string RevName = pi.DbName + "_rev";

                        if (!SqlParams.ContainsKey(RevName)) SqlParams.Add(RevName, DBNull.Value);
                    }
                }
            }
            catch (Exception E)
            {
                cLogManager.LogException(E, LogLevels.Error);
            }
            finally
            {
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }
        }



        /// <summary>
        /// Adds full_name and last_seen, then updates or inserts the "main-user" row, matching
        /// existing rows on sid_bin. It expects the "account" key that ProcessSearchEntry adds for
        /// user scans. It returns false when the helper reports failure or an exception is logged.
        /// </summary>
        private async Task<bool> ProcessSearchEntryUser(cDbConnection Conn, SearchResultEntry Entry, Dictionary<string, object> SqlParams, Dictionary<string, cLdapPropertyInfo> LdapProps, cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token)
        {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodInfo.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            if (cPerformanceLogger.IsActive && (requestInfo != null))
            {
                if (CM == null) CM = MethodInfo.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created);
            }

            DateTime _startTime = DateTime.UtcNow;

            try
            {

                string fullName = GetStringFromLdapAttribute(Entry.Attributes, "displayName", Entry.DistinguishedName, -1, LdapProps);
                // An empty displayName falls back to the account name, so full_name is never empty
                // for a user that passed the account check.
                if (string.IsNullOrEmpty(fullName)) fullName = SqlParams["account"] as string;

                SqlParams.Add("full_name", fullName);

                DateTime lastSeen = DateTime.UtcNow;

                // last_seen is the scan time in UTC, not a directory timestamp.
                SqlParams.Add("last_seen", lastSeen);

                // sid_bin is the matching key, so a renamed account updates its existing row
                // instead of adding a new one.
                bool res = await DataHistorySqlHelper.DoUpdateOrInsertAsync(Conn, "main-user", SqlParams, new List<string> { "sid_bin" }, requestInfo, LogDeep + 1, Token);

                if (res) return true;
            }
            catch (Exception E)
            {
                cLogManager.LogException(E, LogLevels.Error);
            }
            finally
            {
                if (cPerformanceLogger.IsActive && (requestInfo != null))
                {
                    cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime);
                }
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }

            return false;
        }


        /// <summary>
        /// Runs the "UpdateMainComputerLdap" statement with the collected parameters. It succeeds
        /// only when at least one row was affected.
        /// </summary>
        private async Task<bool> ProcessSearchEntryComputer(cDbConnection Conn, Dictionary<string, object> SqlParams, cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token)
        {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodInfo.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            if (cPerformanceLogger.IsActive && (requestInfo != null))
            {
                if (CM == null) CM = MethodInfo.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created);
            }

            DateTime _startTime = DateTime.UtcNow;

            try
            {
                cDbQuery QueryInsert;

                // A missing statement makes every computer entry count as rejected.
                if (!DataHistorySqlHelper.GetWellKnownSqlStatement("UpdateMainComputerLdap", out QueryInsert)) return false;

                int? ret = await DataHistorySqlHelper.ExecuteAsync(Conn, QueryInsert, SqlParams, requestInfo, Token);

                // A null row count is treated as 0 and therefore as failure.
                return (ret ?? 0) > 0;
            }
            catch (Exception E)
            {
                cLogManager.LogException(E, LogLevels.Error);
            }
            finally
            {
                if (cPerformanceLogger.IsActive && (requestInfo != null))
                {
                    cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime);
                }
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }

            return false;
        }



        /// <summary>
        /// For domain controllers this upserts one domain row keyed on name and name_nb, taken from
        /// this entry's RID and domain-controller attributes. Other entries write nothing here.
        /// </summary>
        private async Task ProcessAdditionalTables(cDbConnection Conn, SearchResultEntry Entry, enumFasdInformationClass InformationClass, cDataHistoryAdScanNode Node, cDbAdScanNode NodeInfo, cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token)
        {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodInfo.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            if (cPerformanceLogger.IsActive && (requestInfo != null))
            {
                if (CM == null) CM = MethodInfo.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created);
            }

            DateTime _startTime = DateTime.UtcNow;

            try
            {

                Dictionary<string, object> SqlParams;

                switch (InformationClass)
                {
                    case LORDALIX.FASD.Base.enumFasdInformationClass.User:
                        {
                        }
                        break;

                    case LORDALIX.FASD.Base.enumFasdInformationClass.Computer:
                        {
                            // The NetBIOS name is derived from the upper-cased DNS domain name. If
                            // that gives nothing, the domain NetBIOS name stored on the node is
                            // used.
                            string NetBIOSName = GetNetBIOSNameFromFQDN(NodeInfo.domainDNS.ToUpperInvariant());

                            if (string.IsNullOrWhiteSpace(NetBIOSName)) NetBIOSName = NodeInfo.domainNB;

                            // Both name_internal and name hold the DNS domain name. The fixed 0
                            // for folige is sent with every row.
                            SqlParams = new Dictionary<string, object>
                            {
                                { "name_internal", NodeInfo.domainDNS },
                                { "name", NodeInfo.domainDNS },
                                { "name_nb", NetBIOSName },
                                { "folige", 0 }
                            };

                            {
                                // The RID timestamps are missing on most computers. Missing or
                                // unparsable values become DBNull, so the parameter is always
                                // present.
                                DateTime? Last = GetDateTimeFromLdapAttribute(Entry.Attributes, "msDS-LastKnownRIDAllocation", Entry.DistinguishedName);
                                if (Last != null)
                                {
                                    SqlParams.Add("ridm_last_knwon_allocation", Last.Value);
                                }
                                else
                                    SqlParams.Add("ridm_last_knwon_allocation", DBNull.Value);
                            }
                            {
                                DateTime? Last = GetDateTimeFromLdapAttribute(Entry.Attributes, "msDS-NextRIDSetReservation", Entry.DistinguishedName);
                                if (Last != null)
                                {
                                    SqlParams.Add("ridm_next_rid_set_duration", Last.Value);
                                }
                                else
                                    SqlParams.Add("ridm_next_rid_set_duration", DBNull.Value);
                            }

                            {
                                uint Uac = 0;

                                uint? InOut = GetUInt32FromLdapAttribute(Entry.Attributes, "userAccountControl", Entry.DistinguishedName);
                                if (InOut != null) Uac = (uint)InOut;

                                // Bit 0x2000 of userAccountControl sets the flag. For example,
                                // 532480 (0x82000) gives 1, while 4096 (0x1000) gives 0.
                                if ((Uac & 0x2000) != 0)
                                {
                                    SqlParams.Add("domain_controller", 1);
                                }
                                else
                                    SqlParams.Add("domain_controller", 0);
                            }

                            bool res;
                            // Only a domain controller writes the row, so an ordinary computer
                            // scanned after it does not overwrite its RID data and flag.
                            if ((int)SqlParams["domain_controller"] == 1)
                            {
                                // The row is matched on name and name_nb, so each domain has one
                                // row, which the last domain controller scanned keeps up to date.
                                // The result is not checked.
                                res = await DataHistorySqlHelper.DoUpdateOrInsertAsync(
                                    Conn,
                                    "domain data from LDAP scan",
                                    SqlParams,
                                    new List<string> { "name", "name_nb" },
                                    requestInfo,
                                    LogDeep + 1,
                                    Token);
                            }
                        }
                        break;
                }
            }
            catch (Exception E)
            {
                cLogManager.LogException(E, LogLevels.Error);
            }
            finally
            {
                if (cPerformanceLogger.IsActive && (requestInfo != null))
                {
                    cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime);
                }
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }
        }


        /// <summary>
        /// Runs one node's scan on a thread-pool thread and then saves NodeInfo once more. The
        /// returned message is not used here. The second save also stores the firstSeen value that
        /// DoAdScanAsync sets after its own save, and it runs even when the scan stopped early with
        /// a message.
        /// </summary>
        private async Task ProcessScanNode(cDbConnection Conn, Dictionary<string, cLdapPropertyInfo> LdapProps, cDataHistoryAdScan Scan, cDataHistoryAdScanNode Node, List<string> AlreadyScannedNodes, cDbAdScanNode NodeInfo, cDbAdGeneralInfo GeneralInfo, bool Rescan, cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token)
        {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodInfo.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            if (cPerformanceLogger.IsActive && (requestInfo != null))
            {
                if (CM == null) CM = MethodInfo.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created);
            }

            DateTime _startTime = DateTime.UtcNow;

            try
            {
                try
                {
                    // Task.Run moves the scan, including the blocking synchronous LDAP calls, off
                    // the caller's thread. Awaiting it makes this method finish only after the
                    // scan ends.
                    await Task.Run(async () =>
                    {
                        return await DoAdScanAsync(Conn, Collector.InfrastructureConfig.ActiveDirectory, LdapProps, Scan, Node, AlreadyScannedNodes, NodeInfo, GeneralInfo, Rescan, requestInfo, LogDeep + 1, Token);
                    });
                }
                catch (Exception E)
                {
                    cLogManager.DefaultLogger.LogException(E, LogLevels.Error);
                }

                // This save runs after any scan failure has been logged, so the node's state is
                // written in every case that reaches it.
                await UpdateAdScanNodeEntryAsync(NodeInfo, requestInfo, LogDeep + 1, Token);
            }
            catch (Exception E)
            {
                cLogManager.LogException(E, LogLevels.Error);
            }
            finally
            {
                if (cPerformanceLogger.IsActive && (requestInfo != null))
                {
                    cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime);
                }
                if (CM != null) cLogManager.LogMethodEnd(CM);
            }
        }
    }
}
