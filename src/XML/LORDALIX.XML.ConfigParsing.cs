/*
 * Resolves where an XML configuration comes from and returns its content as a stream. The source
 * can be a file path, a file beside the program's assembly, a file in the folder that
 * cLogManagerFile.GetDefaultPath reports, a string resource, a manifest resource or an in-memory
 * string. cXmlFileLocation holds the source kind and its parameters, and LoadFileContent
 * dispatches on LocationType to one loader. The file loaders read the whole file into a read-only
 * MemoryStream and record the path they resolved in FullPath, which ToString then reports. Most
 * failures give null rather than an exception; some are logged and some are silently swallowed.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.IO;
using System.Resources;
using System.Xml.Schema;

using LORDALIX.Logging;

namespace LORDALIX.XML
{
    /// <summary>
    /// XML File location for the XML parser
    /// </summary>
    public class cXmlFileLocation
    {
        /// <summary>
        /// Selects which loader LoadFileContent uses and how Location is read: as a file path, as a
        /// file name relative to a folder, as a resource name, or not at all for StringContent.
        /// </summary>
        public enum enumXmlLocationType
        {
            FilePath,
            ProgramFolder,
            LocalAppData,
            EmbeddedResource,
            ClassicResource,
            StringContent,
        }

        public enumXmlLocationType LocationType = enumXmlLocationType.FilePath;
        /// <summary>
        /// Its meaning follows LocationType: FilePath uses it as given, the folder types append it
        /// to the resolved folder, and the resource types match it against resource names or keys.
        /// </summary>
        public string Location = null;
        /// <summary>
        /// Optional folder below the base folder. ProgramFolder combines it in directly, while
        /// LocalAppData hands it to cLogManagerFile.GetDefaultPath; null or empty adds nothing.
        /// </summary>
        public string SubFolder = null;
        public string StringContent = null;
        /// <summary>
        /// Assembly whose folder or resources are used. When null, the folder lookups use the entry
        /// assembly and the resource lookups search several assemblies.
        /// </summary>
        public Assembly ExecutingAssembly = null;
        /// <summary>
        /// Set as a side effect by the file loaders and path resolvers, so it stays empty until one
        /// of them has run.
        /// </summary>
        public string FullPath { get; private set; } = "";

        public override string ToString()
        {
            switch (LocationType)
            {
                case enumXmlLocationType.FilePath:
                case enumXmlLocationType.ProgramFolder:
                case enumXmlLocationType.LocalAppData:
                    return FullPath;
                case enumXmlLocationType.ClassicResource:
                    return "classic resource: " + Location;
                case enumXmlLocationType.EmbeddedResource:
                    return "embedded resource: " + Location;
                case enumXmlLocationType.StringContent:
                    return "-string content-";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Load the file content as a simple stream according to the LocationType property
        /// </summary>
        /// <returns></returns>
        public Stream LoadFileContent()
        {
            switch (LocationType)
            {
                case enumXmlLocationType.FilePath:
                    return LoadFromFilePath();
                case enumXmlLocationType.ProgramFolder:
                    return LoadFromProgramFolder();
                case enumXmlLocationType.LocalAppData:
                    return LoadFromLocalAppData();
                case enumXmlLocationType.ClassicResource:
                    return FindClassicResourceStream(Location, ExecutingAssembly, null);
                case enumXmlLocationType.EmbeddedResource:
                    return FindEmbeddedResourceStream(Location, ExecutingAssembly);
                case enumXmlLocationType.StringContent:
                    // This case has no catch, so a null StringContent makes GetBytes throw to the
                    // caller.
                    return new MemoryStream(Encoding.UTF8.GetBytes(StringContent), false);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Resolves a path without reading the file. Only FilePath honours checkExist.
        /// ProgramFolder and LocalAppData resolve with existence checking off and update FullPath,
        /// and the resource and string types return null.
        /// </summary>
        public string GetFullPath(bool checkExist = true)
        {
            try
            {
                switch (LocationType)
                {
                    case enumXmlLocationType.FilePath:
                        string sTmp = Path.GetFullPath(Location);
                        if (checkExist && !File.Exists(sTmp))
                            return null;
                        return Path.GetFullPath(Location);
                    case enumXmlLocationType.ProgramFolder:
                        return GetProgramFolderPath(false);
                    case enumXmlLocationType.LocalAppData:
                        return GetLocalAppDataFolder(false);
                    default:
                        break;
                }
            } catch (Exception e) {
                cLogManager.LogException(e); }
            return null;
        }

        private Stream LoadFromFilePath()
        {
            try
            {
                // FullPath keeps Location as given, not normalised, and is set before the
                // existence check so it is reported even for a missing file; read errors are
                // swallowed without logging.
                FullPath = Location;
                if (File.Exists(Location))
                    return new MemoryStream(File.ReadAllBytes(Location), false);
            }
            catch
            {
            }
            return null;
        }

        private string GetLocalAppDataFolder(bool checkExist = true)
        {
            try
            {
                Assembly A = ExecutingAssembly;


                if (A == null)
                    A = Assembly.GetEntryAssembly();

                // Only the directory of the returned path is kept, because GetDirectoryName
                // discards the file name passed here.
                string FilePath = cLogManagerFile.GetDefaultPath(true, A, "Test.txt", SubFolder);

                if (!string.IsNullOrWhiteSpace(FilePath))
                    FilePath = Path.GetFullPath(System.IO.Path.GetDirectoryName(FilePath));
                // A null FilePath makes Path.Combine throw, which the catch below logs before
                // returning null.
                FullPath = Path.Combine(FilePath, Location);
                if (!checkExist || File.Exists(FullPath))
                    return Path.GetFullPath(FullPath);
            } catch (Exception e) {
                cLogManager.LogException(e); }
            return null;
        }
        private Stream LoadFromLocalAppData()
        {
            try
            {
                // Uses the default checkExist, so a missing file gives null.
                string S = GetLocalAppDataFolder();
                if (S != null)
                    return new MemoryStream(File.ReadAllBytes(S), false);
            }
            catch
            {
            }
            return null;
        }

        private string GetProgramFolderPath(bool checkExist = true)
        {
            try
            {
                Assembly A = ExecutingAssembly;

                if (A == null)
                    A = Assembly.GetEntryAssembly();
                if (A == null)
                    return null;
                // The base folder is the directory holding the assembly file. For example, an
                // assembly at C:\App\app.dll with SubFolder "cfg" and Location "x.xml" resolves to
                // C:\App\cfg\x.xml.
                string FilePath = Path.GetFullPath( Path.Combine(new string[] { Path.GetDirectoryName(Path.GetFullPath(A.Location)) }));
                if (!string.IsNullOrEmpty(SubFolder))
                    FilePath = Path.Combine(FilePath, SubFolder);
                // FullPath is set here even when the file is missing and the second attempt below
                // also fails.
                FullPath = Path.Combine(FilePath, Location);
                if (!checkExist || File.Exists(FullPath))
                    return Path.GetFullPath(FullPath);
                // The second attempt reads the assembly location as a Uri, takes its local path
                // and repeats the SubFolder and Location combination; FullPath changes only if
                // this candidate is accepted.
                FilePath = A.Location;
                Uri uri = new Uri(FilePath);
                string installationFolder = uri.LocalPath;
                installationFolder = Path.GetDirectoryName(installationFolder);

                string newFilePath = Path.GetFullPath(installationFolder);
                if (!string.IsNullOrEmpty(SubFolder))
                    newFilePath = Path.Combine(newFilePath, SubFolder);
                newFilePath = Path.Combine(newFilePath, Location);
                if (!checkExist || System.IO.File.Exists(newFilePath))
                {
                    FullPath = newFilePath;
                    return Path.GetFullPath(FullPath);
                }
            } catch (Exception e) {
                cLogManager.LogException(e); }
            return null;
        }

        private Stream LoadFromProgramFolder()
        {
            try
            {
                // Unlike the other file loaders, errors here are logged.
                string S = GetProgramFolderPath();
                if (S == null)
                    return null;
                return new MemoryStream(File.ReadAllBytes(S), false);
            } catch ( Exception e)
            {
                cLogManager.LogException(e);
                return null;
            }
        }

        /// <summary>
        /// Find a text resource that can be generated with Visual Studio <br/>
        /// Resource description example: <br/>
        /// -attribute-"CONFIGFILE.CONFIG" -> -content-("The text of the resource")
        /// </summary>
        /// <param name="ResourceName">
        /// </param>
        /// <param name="Ass"></param>
        /// <param name="Enc"></param>
        /// <returns></returns>
        public static Stream FindClassicResourceStream(string ResourceName, Assembly Ass = null, Encoding Enc = null)
        {
            try
            {
                if (Enc == null)
                    Enc = Encoding.UTF8;
                // search for a resource with the given name

                List<Assembly> AssList;
                // Without an explicit assembly, the order is this library, then the caller of this
                // method, then the entry assembly; the first non-empty string wins.
                if (Ass == null)
                    AssList = new List<Assembly>() { Assembly.GetExecutingAssembly(), Assembly.GetCallingAssembly(), Assembly.GetEntryAssembly() };
                else
                    AssList = new List<Assembly>() { Ass };

                foreach (Assembly A in AssList)
                {
                    string[] rnames = A.GetManifestResourceNames();
                    foreach (string N in rnames)
                        if (N.EndsWith(".resources"))
                        {
                            // A compiled resource set is named like
                            // MyApp.Properties.Resources.resources; removing the suffix gives the
                            // base name ResourceManager expects, MyApp.Properties.Resources.
                            string RN = N.Substring(0, N.Length - ".resources".Length);
                            ResourceManager RM = new ResourceManager(RN, A);
                            try
                            {
                                // ResourceName is a key inside each resource set, not a manifest
                                // name. A missing key gives null, and the search moves on to the
                                // next set.
                                string ResText = RM.GetString(ResourceName);
                                if (!string.IsNullOrEmpty(ResText))
                                    return new MemoryStream(Enc.GetBytes(ResText), false);
                            }
                            catch (Exception e) { cLogManager.LogException(e); }
                        }
                }
            } catch (Exception e) {
                cLogManager.LogException(e); }
            return null;
        }

        /// <summary>
        /// Find a resouce in the ressource area that generated by VS Studio 2019 ff. All xml files in the project are
        /// build as embedded resources and can be load via this function
        /// </summary>
        /// <param name="ResourceName"></param>
        /// <param name="Ass"></param>
        /// <returns></returns>
        public static Stream FindEmbeddedResourceStream(string ResourceName, Assembly Ass = null)
        {
            try
            {
                List<Assembly> AssList;
                if (Ass == null)
                    AssList = new List<Assembly>() { Assembly.GetExecutingAssembly(), Assembly.GetCallingAssembly(), Assembly.GetEntryAssembly() };
                else
                    AssList = new List<Assembly>() { Ass };

                foreach (Assembly A in AssList)
                {
                    // Null entries are skipped because GetEntryAssembly can return null, for
                    // example when called from unmanaged code.
                    if (A == null)
                        continue;
                    var rnames = A.GetManifestResourceNames();
                    // Matching is by suffix, so "Config.xml" matches both MyApp.Config.xml and
                    // MyApp.OtherConfig.xml; the first match in manifest order is returned.
                    foreach (var N in rnames)
                        if (N.EndsWith(ResourceName))
                        {
                            // Returns the manifest stream itself rather than a MemoryStream copy,
                            // so the caller must dispose it.
                            Stream S = A.GetManifestResourceStream(N);
                            if (S != null)
                                return S;
                        }
                }
            } catch (Exception e) {
                cLogManager.LogException(e); }
            return null;
        }

    }
}
