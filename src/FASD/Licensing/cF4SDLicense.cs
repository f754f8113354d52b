/*
 * Holds the process-wide license. A static constructor installs a built-in intrinsic license with
 * two fixed modules as Instance. CheckLicense, whose signature fits a timer handler, replaces it
 * with a license loaded from an XML file found near the calling assembly. GetProgramFolderLocation
 * resolves that file by trying the assembly's Location folder and then its CodeBase folder.
 * LogLicenseState turns the current Instance into readable status lines, and RegistryHelper reads
 * a registry key's last write time through native calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Text;

using LORDALIX.Logging;

namespace LORDALIX.FASD.Licensing
{
    /// <summary>
    /// License class for the cockpit
    /// </summary>
    public class cF4SDLicense : cLordalixLicenseBase
    {

        /// <summary>
        /// Creates the licensing object 
        /// </summary>
        public cF4SDLicense()
            : base(new Guid("776D99A6-D341-4B70-BA4B-2CC55B76A079"))
        {
            // Only the first constructed object claims Instance. The static constructor builds the
            // intrinsic license before any other instance exists, so later objects do not take
            // over here, and CheckLicense has to assign a loaded license explicitly.
            if (Instance == null)
                Instance = this;
        }

        /// <summary>
        /// Public and writable so CheckLicense can swap in a loaded license; the static constructor
        /// fills it before any outside access.
        /// </summary>
        static public cF4SDLicense Instance = null;

        /// <summary>
        /// Set to true only by the static constructor, which marks the built-in default that was
        /// not loaded from a file.
        /// </summary>
        public bool IsIntrinsic { get; private set; } = false;

        /// <summary>
        /// Set the license to a defined valid state, overriding any license information from a file
        /// </summary>
        public void SetValid()
        {
            // LogLicenseState reports a null end date as having no limit, and a metric count of
            // int.MaxValue removes the managed user ceiling.
            StartDate = null;
            EndDate = null;
            licenseType = LicenseType.productive;
            LicenseMetrics = new cLicenseMetrics
            {
                MetricType = cLicenseMetrics.eLicenseMetricType.ManagedUsers,
                Count = int.MaxValue
            };
        }

        /// <summary>
        /// Creates a new license entry
        /// </summary>
        /// <returns>the created license entry</returns>
        protected override cLordalixLicenseBaseEntry CreateLicenseEntry()
        {
            // Supplies the nested entry type, whose Validate returns true for every entry.
            return new cF4SDLicenseEntry();
        }

        /// <summary>
        /// Sets an intrinsic license as the default instance
        /// </summary>
        static cF4SDLicense()
        {
            // The instance constructor runs before the object initializer. Instance is therefore
            // already this object when IsIntrinsic becomes true.
            Instance = new cF4SDLicense
            {
                IsIntrinsic = true
            };
            // Must come after the initializer, because CreateIntrinsicModules returns early unless
            // IsIntrinsic is already true.
            Instance.CreateIntrinsicModules();
        }

        /// <summary>
        /// Get the executable's folder and check if the given file exists there.
        /// </summary>
        /// <param name="ExecutingAssembly">An assembly to test (typically: Assembly.Get[Entry|ExecutingCalling]Assembly())</param>
        /// <param name="SubFolder">an optional subfolder path appended to the application installation folder.
        /// Intended to be used with application modules not installed with the main installation</param>
        /// <param name="Location">Local filename location within the application installation folder OR a compound file location within the subfolder</param>
        /// <returns>the installation location or null</returns>
        public static string GetProgramFolderLocation(Assembly ExecutingAssembly, string SubFolder, string Location)
        {
            // Any exception, such as from an invalid path or a CodeBase that is not a valid URI,
            // is swallowed, and the method returns null just as for a missing file.
            try
            {
                Assembly executingAssembly = ExecutingAssembly;
                // A null argument falls back to the entry assembly, which can also be null, so the
                // method then gives up with null.
                if (executingAssembly == null)
                    executingAssembly = Assembly.GetEntryAssembly();
                if (executingAssembly == null)
                    return null;
                // Example: for an assembly at C:\App\bin\x.dll, SubFolder ..\License and Location
                // lic.xml, the first candidate is C:\App\bin\..\License\lic.xml, which File.Exists
                // resolves to C:\App\License\lic.xml.
                string localPath = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(executingAssembly.Location))));
                if (!String.IsNullOrEmpty(SubFolder))
                    localPath = Path.Combine(localPath, SubFolder);
                string filepath = Path.Combine(localPath, Location);
                if (File.Exists(filepath))
                    return (filepath);
                // The second attempt uses the CodeBase URI converted to a local path. This can
                // differ from Location, for example when assemblies are shadow-copied.
                string location = executingAssembly.CodeBase;
                Uri uri = new Uri(location);
                string directory = uri.LocalPath;
                directory = Path.GetDirectoryName(directory);
                string otherPath = Path.GetFullPath(directory);
                if (!String.IsNullOrEmpty(SubFolder))
                    otherPath = Path.Combine(otherPath, SubFolder);
                otherPath = Path.Combine(otherPath, Location);
                otherPath = Path.GetFullPath(otherPath);
                if (File.Exists(otherPath))
                {
                    filepath = otherPath;
                    return otherPath;
                }
            }
            catch
            { }
            return null;
        }

        /// <summary>
        /// Create module entries for intrinsic licensing
        /// </summary>
        private void CreateIntrinsicModules()
        {
            if (!IsIntrinsic)
                return;
            // Modules may be null on a fresh object. Dictionary.Add throws on a duplicate Id, so
            // this must run only once per object, which the static constructor ensures for the
            // intrinsic instance.
            if (Modules == null)
                Modules = new Dictionary<Guid, cLordalixLicenseBaseModule>(2);

            // F4SD agent
            cLordalixLicenseBaseModule module = new cLordalixLicenseBaseModule()
            {
                Name = "F4SD client agent connector",
                Id = new Guid("F8A3284C-E481-4D08-A921-949D2EBD4E0B")
            };
            Modules.Add(module.Id, module);

            // Microsoft Active Directory application data connector module
            module = new cLordalixLicenseBaseModule()
            {
                Name = "MS Active Directory, Entra ID & Intune connector",
                Id = new Guid("B2D48023-56E8-44D5-AB77-BE1DCF4EA4EB")
            };
            Modules.Add(module.Id, module);
        }

        /// <summary>
        /// Check for the installer location and obtain the programs license file.
        /// </summary>
        public static void CheckLicense(object sender, System.Timers.ElapsedEventArgs e)
        {
            // First looks for a License folder beside the assembly's parent folder, then for one
            // beside the assembly itself, both resolved against the assembly that called
            // CheckLicense. File.Exists returns false for the null path returned when nothing is
            // found, so loading is simply skipped.
            string LicenseFile = cF4SDLicense.GetProgramFolderLocation(Assembly.GetCallingAssembly(), Path.Combine("..", "License"), "F4SD_License.xml");
            if (!File.Exists(LicenseFile))
                LicenseFile = cF4SDLicense.GetProgramFolderLocation(Assembly.GetCallingAssembly(), @"License", "F4SD_License.xml");
            if (File.Exists(LicenseFile))
            {
                cF4SDLicense license = new cF4SDLicense();
                // The new object becomes Instance only when loading succeeds, so a missing or
                // unreadable file keeps the previous license in place, whether intrinsic or
                // loaded.
                if (license.LoadFromFile(LicenseFile, false))
                    cF4SDLicense.Instance = license;
            }
            // This is logged on every call while no file license has been loaded, so under a timer
            // it repeats at each tick.
            if (cF4SDLicense.Instance.IsIntrinsic)
                cLogManager.DefaultLogger.LogEntry(LogLevels.Info, "Intrinsic license set");
        }

        /// <summary>
        /// Builds human-readable status lines for the current Instance. It returns null rather than
        /// an empty list when Instance is null, so callers have to handle both cases.
        /// </summary>
        public static List<string> LogLicenseState()
        {
            var state = new List<string>();
            var license = Instance;
            if (license == null)
                return null;

            if (license.IsIntrinsic)
                state.Add("The F4SD license is intrinsic.");

            // Three cases: valid and productive, valid for some other license type (the type name
            // is lowercased into the sentence), or invalid.
            if (license.IsValid && license.licenseType == LicenseType.productive)
                state.Add("The F4SD License is valid.");
            else
            if (license.IsValid)
                state.Add("The F4SD License is valid only for " + license.licenseType.ToString().ToLowerInvariant() + " purposes.");
            else
                state.Add("The F4SD License is invalid.");

            // Details are also shown for an expired license, so it still reports its customer, end
            // date and count.
            if (license.IsValid || license.IsExpired)
            {
                state.Add("  Customer:" + license.Customer);
                if (!license.EndDate.HasValue)
                    state.Add("  valid until: everytime");
                else
                    state.Add(string.Format("  valid until: {0}", license.EndDate.Value));
                if (license.LicenseMetrics != null)
                    state.Add(string.Format("  license count {0}", license.LicenseMetrics.Count));
            }

            // The empty string produces a blank separator line before the module list.
            state.Add("");
            state.Add("Licensed modules:");
            if (license.Modules == null || license.Modules.Count == 0)
                state.Add("- none -");
            else
            {
                foreach (cLordalixLicenseBaseModule module in license.Modules.Values)
                    state.Add("  " + module.Name);
            }
            return state;
        }

        /// <summary>
        /// License entry for the cockpit
        /// </summary>
        public class cF4SDLicenseEntry : cLordalixLicenseBaseEntry
        {
            /// <summary>
            /// Accepts every entry without any check.
            /// </summary>
            public override bool Validate()
            {
                return true;
            }
        }

        /// <summary>
        /// Reads a registry key's last write time, which the managed Registry API does not expose,
        /// by calling the native advapi32 functions directly.
        /// </summary>
        public static class RegistryHelper
        {
            /// <summary>
            /// Access flag that makes the 32-bit registry view open; it is ORed into the access
            /// mask when use32Bit is set.
            /// </summary>
            public const int KEY_WOW64_32KEY = 0x0200;

            [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
            private static extern int RegOpenKeyEx(UIntPtr hKey, string subKey,int ulOptions, int samDesired, out UIntPtr hkResult);

            [DllImport("advapi32.dll", EntryPoint = "RegQueryInfoKey", CallingConvention = CallingConvention.Winapi, SetLastError = true)]
            private static extern int RegQueryInfoKey(UIntPtr hkey, out StringBuilder lpClass, ref uint lpcbClass, IntPtr lpReserved, out uint lpcSubKeys, out uint lpcbMaxSubKeyLen, out uint lpcbMaxClassLen, out uint lpcValues, out uint lpcbMaxValueNameLen, out uint lpcbMaxValueLen, out uint lpcbSecurityDescriptor, ref System.Runtime.InteropServices.ComTypes.FILETIME lpftLastWriteTime);

            [DllImport("advapi32.dll", EntryPoint = "RegCloseKey", SetLastError = true)]
            private static extern int RegCloseKey(UIntPtr hKey);

            /// <summary>
            /// Copies the FILETIME's two 32-bit halves through unmanaged memory as one 64-bit
            /// integer. This relies on the low part coming first on little-endian Windows.
            /// DateTime.FromFileTime then converts the value to local time.
            /// </summary>
            private static DateTime ToDateTime(System.Runtime.InteropServices.ComTypes.FILETIME ft)
            {
                IntPtr buf = IntPtr.Zero;
                try
                {
                    long[] longArray = new long[1];
                    int cb = Marshal.SizeOf(ft);
                    buf = Marshal.AllocHGlobal(cb);
                    Marshal.StructureToPtr(ft, buf, false);
                    Marshal.Copy(buf, longArray, 0, 1);
                    DateTime dt = DateTime.FromFileTime(longArray[0]);
                    return dt;
                }
                finally
                {
                    // Freed in finally so the buffer is released even when the conversion throws,
                    // for example for a value outside the DateTime range.
                    if (buf != IntPtr.Zero) Marshal.FreeHGlobal(buf);
                }
            }
            public static DateTime? GetDateModified(RegistryHive registryHive, string path, bool use32Bit)
            {
                System.Runtime.InteropServices.ComTypes.FILETIME lpftLastWriteTime = new System.Runtime.InteropServices.ComTypes.FILETIME();
                uint lpcbClass = 0;
                IntPtr lpReserved = new IntPtr();
                UIntPtr hKey = new UIntPtr();
                try
                {
                    int regopt = 0x20019; // KEY_READ
                    if (use32Bit)
                        regopt = regopt | KEY_WOW64_32KEY;
                    // RegistryHive values equal the native predefined key handles, for example
                    // LocalMachine is 0x80000002. Casting through int to uint gives the handle
                    // that RegOpenKeyEx expects.
                    UIntPtr hkey = new UIntPtr((uint)(int)registryHive);
                    int err = RegOpenKeyEx(hkey, path, 0, regopt, out hKey);
                    // Any nonzero Win32 status, such as a missing key, gives null instead of an
                    // exception.
                    if (err != 0)
                        return null;
                    // Only the last write time is used; every other output is discarded, and the
                    // class buffer length stays 0.
                    err = RegQueryInfoKey(hKey, out _, ref lpcbClass, lpReserved, out _, out _, out _, out _, out _, out _, out _, ref lpftLastWriteTime);
                    if (err != 0)
                        return null;

                    DateTime dateProd = ToDateTime(lpftLastWriteTime);
                    return dateProd;
                }
                catch (Exception ex)
                {
                    cLogManager.LogException(ex, LogLevels.Error);
                    return null;
                }
                finally
                {
                    // Closed only when the open produced a handle, so a failed open leaves nothing
                    // to release.
                    if (hKey != UIntPtr.Zero)
                        RegCloseKey(hKey);
                }
            }
        }
    }
}
