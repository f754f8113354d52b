// Helper classes of the Active Directory scan (scan info, scan node, general info, LDAP property info),
// moved here from DataHistoryCollectorActiveDirectory.cs, which stays out of the build.
using System;
using System.Collections.Generic;
using System.Linq;
using LORDALIX.FASD.Base;

namespace LORDALIX.DataHistoryProvider
{
    public class cDbAdScanInfo
    {
        public int ID;
        public string Name;
        public DateTime LastRun;

        public cDbAdScanInfo()
        {
        }
    }

    public class cDbAdScanNode
    {
        public int ScanID;
        public string Name;
        public string Fingerprint;
        public string InvocationID;
        /// <summary>
        /// ReadDomainInfo sets this to 0, which means a full scan, whenever the fingerprint or
        /// invocation id differ or a rescan is asked for; once a node is scanned it takes the
        /// highest committed USN.
        /// </summary>
        public UInt64 LastUSN;
        public string domainDNS;
        /// <summary>
        /// The NetBIOS name in upper case from the domain's crossRef; it stays null when that
        /// lookup fails.
        /// </summary>
        public string domainNB;
        public DateTime? firstSeen;
        public DateTime? firstSeenMax;

        public cDbAdScanNode()
        {
        }

        // the node's values as parameters of the node statistics statements (UpdateUserstat, UpdateComputerstat ...)
        public Dictionary<string, object> ToSqlParameters()
        {
            // A ulong can go beyond the signed 64-bit range, so LastUSN is handed on as a decimal;
            // null strings become DBNull.Value.
            return new Dictionary<string, object>() { { "ScanID", ScanID }, { "Name", Name }, { "Fingerprint", Fingerprint }, { "InvocationId", InvocationID }, { "LastUsn", Convert.ToDecimal(LastUSN) },
                { "domainDns", (object)domainDNS ?? DBNull.Value }, { "domainNB", (object)domainNB ?? DBNull.Value }, { "firstSeen", (object)firstSeen ?? DBNull.Value } };
        }
    }

    public class cDbAdGeneralInfo
    {
        /// <summary>
        /// Maps DNS domain name to NetBIOS name. ReadDomainInfo only adds a key that is not there
        /// yet, so the first NetBIOS name found for a domain stays.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, string> Domains = new System.Collections.Generic.Dictionary<string, string>();

        // entries of the running scan per information class: new or updated, and rejected
        private readonly Dictionary<enumFasdInformationClass, int> newEntries = new Dictionary<enumFasdInformationClass, int>();
        private readonly Dictionary<enumFasdInformationClass, int> rejectedEntries = new Dictionary<enumFasdInformationClass, int>();
        public int nCountTotal { get; private set; } = 0;

        public cDbAdGeneralInfo()
        {
        }

        /// <summary>
        /// GetValueOrDefault gives 0 for a class not yet counted, so its first call stores 1. Both
        /// counters also raise nCountTotal.
        /// </summary>
        public void IncrementNewEntryCount(enumFasdInformationClass Type) { newEntries[Type] = newEntries.GetValueOrDefault(Type) + 1; nCountTotal++; }

        public void IncrementRejectedEntryCount(enumFasdInformationClass Type) { rejectedEntries[Type] = rejectedEntries.GetValueOrDefault(Type) + 1; nCountTotal++; }

        public string GetCounts()
        {
            // The key union also lists classes that have only rejected entries, e.g. "User: 0
            // new/updated, 2 rejected". With nothing counted it gives an empty string.
            return string.Join(", ", newEntries.Keys.Union(rejectedEntries.Keys).Select(T => $"{T}: {newEntries.GetValueOrDefault(T)} new/updated, {rejectedEntries.GetValueOrDefault(T)} rejected"));
        }
    }

    public class cLdapPropertyInfo
    {
        public string Name { get; set; }
        public enumLdapPropertyType LdapType { get; set; }
        public string DbName { get; set; }
        public bool Cumulative { get; set; } = false;
        public bool Reverse { get; set; } = false;
        public int Cardinal = -1;
    }
}
