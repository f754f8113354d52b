/*
 * Names the origins a data-history value can come from, each pinned to a fixed integer code.
 */
using System.Data.SqlClient;
using Newtonsoft.Json;
using System.DirectoryServices;
using LORDALIX.FASD.Base;


namespace LORDALIX.DataHistoryProvider
{
    public enum eDataHistoryOrigin
    {
        /// <summary>
        /// Zero is also the default for an unset value of this enum.
        /// </summary>
        Unknown         = 0,
        Main            = 1,
        F4sdAgent       = 2,
        NexthinkNxql    = 3,
        ActiveDirectory = 4,
        AzureAD         = 5,
        M42Wpm          = 6,
        Intune          = 7,
        Citrix          = 8,
    };
}
