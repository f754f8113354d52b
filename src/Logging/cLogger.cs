/*
 * Routes log messages from per-theme cLogger objects into a cLogManager, whose subclasses send
 * formatted lines to the debugger, to the console, or to a size-limited text file written by a
 * background consumer task. Each message becomes one or more cLogEntry records, which the
 * manager's privLogSingleLine receives in order. The first record carries time, level, theme and
 * process and thread ids and marks the block start, and the last record marks the block end. The
 * static Instance and DefaultLogger start as a debugger-only manager and are replaced when a file
 * manager is created through CreateInstance. The file manager queues records under a monitor on
 * its list, holds that monitor from a block's start to its end, makes producers wait while the
 * queue is full, and renames the file aside once it grows past MaxFileSize. cPerformanceLogger and
 * the HTTP extension build their messages on the same logger calls.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LORDALIX.Logging
{
    public class cLogger
    {
        public const int LogLevelMaxLen = 7;
        public cLogManager Manager { get; private set; }
        public int Theme { get; private set; }
        public string ThemeName { get; private set; }
        public LogLevels LastLevel = LogLevels.Info;

        public cLogger(cLogManager Manager, int Theme)
        {
            this.Manager = Manager;
            this.Theme = Theme;
            // The theme name is read once here, and GetLogger caches each logger, so a later
            // RegisterTheme for the same number does not rename loggers that already exist.
            ThemeName = Manager.GetThemeName(Theme);
        }

        /// <summary>
        /// True when the manager's level is Debug or lower. The static helpers on cLogManager and
        /// cPerformanceLogger check this before they build any message text.
        /// </summary>
        public bool IsDebug => Manager.Level <= LogLevels.Debug;

        /// <summary>
        /// Returns the managed thread id cast to uint, so ThreadId and ManagedThreadId in an entry
        /// carry the same number.
        /// </summary>
        private static uint GetCurrentThreadId() => (uint)Environment.CurrentManagedThreadId;

        private static uint GetCurrentProcessId() => (uint)Environment.ProcessId;

        /// <summary>
        /// Builds the head record of a block, stamped with local time, level, theme and ids. It is
        /// marked as both block start and first line, and a caller that logs a single line sets
        /// IsBlockEnd itself.
        /// </summary>
        private static cLogEntry GetFirstEntry(LogLevels Level, string ThemeName, string Line)
        {
            var ret = new cLogEntry()
            {
                IsBlockStart = true,
                IsFirstLine = true,
                LogTheme = ThemeName,
                Level = Level,
                ProcessId = GetCurrentProcessId(),
                ThreadId = GetCurrentThreadId(),
                ManagedThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId,
                Time = DateTime.Now,
                Line = Line
            };

            return ret;
        }

        /// <summary>
        /// Only the first line gets the header data. Later entries carry only their text, so the
        /// formatters print them indented with no time. A null or empty list sends nothing, so the
        /// file manager never receives a block start without a matching end.
        /// </summary>
        private void privLogMultipleLines(LogLevels Level, string ThemeName, System.Collections.Generic.List<string> Lines)
        {
            if (Lines == null)
                return;
            if (Lines.Count == 0)
                return;
            cLogEntry l;
            int i;

            for (i = 0; i < Lines.Count; i++)
            {
                string s = Lines[i];
                if (i == 0)
                {
                    l = GetFirstEntry(Level, ThemeName, s);
                }
                else
                {
                    l = new cLogEntry()
                    {
                        Line = s
                    };
                }
                // In a one-line list the head entry is also the end. A list of three lines yields
                // a start entry, a plain entry and an end entry.
                if (i == (Lines.Count - 1))
                    l.IsBlockEnd = true;
                // Entries are handed over one at a time and in order. The file manager takes its
                // lock at the start entry and releases it at the end entry, so the pair must
                // arrive complete.
                Manager.privLogSingleLine(l);
            }
        }


        /// <summary>
        /// The long format gives "Module:TypeFullName.Method". For a nested type, the full name of
        /// the enclosing type is used. The short format gives only the method part.
        /// </summary>
        public static string GetMethodInfo(MethodBase Method, bool shortFormat = false)
        {
            string info = "";

            if (!shortFormat)
            {
                info = Method.Module?.Name + ":";
                info += Method.ReflectedType?.DeclaringType?.FullName ?? Method?.ReflectedType?.FullName;
                info += ".";
            }

            string MethodName = Method.Name;

            // When the declaring type is nested, its own name stands in for the method name. A
            // name in angle brackets, such as "<Run>d__5", is reduced further below.
            if (Method.DeclaringType.MemberType == MemberTypes.NestedType)
            {
                MethodName = Method.DeclaringType.Name;
            }


            if (Method.IsPublic)
            {
                // A public constructor reports its type name, so "App.dll:NS.cSvc." followed by
                // ".ctor" becomes "App.dll:NS.cSvc.cSvc".
                if (MethodName == ".ctor")
                    MethodName = Method?.ReflectedType?.Name;
            }
            else
            {
                if (string.IsNullOrEmpty(MethodName))
                    MethodName = Method?.ReflectedType?.Name; // Local Method without a name 

                // Cuts a bracketed name down to its inner text, so "<Run>d__5" becomes "Run". If
                // there is no closing bracket, only the leading "<" is dropped.
                if(MethodName.StartsWith("<"))
                {
                    MethodName = MethodName.Remove(0, 1);
                    int iClose = MethodName.IndexOf(">");

                    if(iClose >= 0)
                        MethodName = MethodName.Substring(0, iClose);

                }
            }
            info += MethodName; 

            // A non-public constructor in long format ends in "..ctor", and those six characters
            // are removed. For example, "App.dll:NS.cSvc..ctor" becomes "App.dll:NS.cSvc".
            if (info.EndsWith("..ctor"))
                info = info.Substring(0, info.Length - 6);

            return info;
        }


        public void LogMethodBegin(MethodBase Method)
        {
            // Writes a Debug entry such as "# App.dll:NS.cSvc.Run begin...". LogMethodEnd writes
            // the same text ending in " end.".
            LogEntry(LogLevels.Debug, "# " + GetMethodInfo(Method, false) + " begin...");
        }

        public void LogMethodEnd(MethodBase Method)
        {
            LogEntry(LogLevels.Debug, "# " + GetMethodInfo(Method, false) + " end.");
        }

        /// <summary>
        /// Entries below the manager's level are dropped before any record is built. Every
        /// exception is swallowed, so a logging failure never reaches the caller.
        /// </summary>
        public void LogEntry(LogLevels Level, string Message)
        {
            try
            {
                if (Level < Manager.Level)
                    return;
                string Line = Message;                
                cLogEntry l = GetFirstEntry(Level, ThemeName, Line);
                l.IsBlockEnd = true;
                Manager.privLogSingleLine(l);
            }
            catch { }
        }

        /// <summary>
        /// Writes the entry whatever level the manager is set to, e.g. for logon failures that
        /// have to be traced without switching on debug logging.
        /// </summary>
        public void LogExplicit(string Message, LogLevels Level = LogLevels.Info)
        {
            try
            {
                // Skips the level check that LogEntry makes. DebugOutput in the manager still
                // writes to the debugger only at Debug level.
                cLogEntry l = GetFirstEntry(Level, ThemeName, Message);
                l.IsBlockEnd = true;
                Manager.privLogSingleLine(l);
            }
            catch { }
        }

        /// <summary>
        /// A null list throws inside the try block and is swallowed. An empty list returns without
        /// logging anything.
        /// </summary>
        public void LogList(LogLevels Level, System.Collections.Generic.List<string> SL)
        {
            try
            {
                if (Level < Manager.Level)
                    return;
                if (SL.Count < 1)
                    return;
                privLogMultipleLines(Level, ThemeName, SL);
            }
            catch { }
        }

        /// <summary>
        /// Passes the caller information on explicitly. Without that, the attributes on the inner
        /// overload would record this method as the caller.
        /// </summary>
        public void LogException(Exception E, LogLevels L = LogLevels.Error, [CallerMemberName] string callerName = null,
                       [CallerFilePath] string callerPath = null,
                       [CallerLineNumber] int callerLine = -1)
        {
            LogException(L, E, callerName, callerPath, callerLine);
        }

        /// <summary>
        /// The first stack frame outside cLogger and cLogManager is the method that called the
        /// logger. When it can be read, its "Type.Method" replaces the caller-member name. The file
        /// name and the line (only if 0 or greater) are appended, giving for example "cSvc.Run in
        /// cSvc.cs at line 42".
        /// </summary>
        public void LogException(LogLevels Level, Exception E, [CallerMemberName] string callerName = null,
                       [CallerFilePath] string callerPath = null,
                       [CallerLineNumber] int callerLine = -1)
        {
            // The compile-time caller name is kept as the fallback if the stack walk below fails.
            string Name = callerName;
            try
            {
                try
                {
                    // Frame 0 is this method, and the loop skips every frame whose type is cLogger
                    // or cLogManager. Any failure while walking leaves Name at callerName.
                    StackTrace stackTrace = new StackTrace();
                    int iFrame = 1;
                    while (stackTrace.GetFrame(iFrame).GetMethod().DeclaringType is Type T && (T == typeof(cLogger) || T == typeof(cLogManager)))
                        iFrame++;
                    MethodBase mb = stackTrace.GetFrame(iFrame).GetMethod();
                    string CallerName = mb.DeclaringType.Name + "." + mb.Name;
                    Name = CallerName;
                }
                catch
                {

                }
                string CallerFile = Path.GetFileName(callerPath);
                Name = Name + " in " + CallerFile;
                // The default of -1 means no line number was supplied, and then no " at line" text
                // is added.
                if (callerLine >= 0)
                    Name = Name + " at line " + callerLine.ToString();
            }
            catch
            {

            }
            // This is reached even when building the name failed, so the exception is still logged
            // under whatever name was formed.
            LogException(Level, Name, E);
        }

        /// <summary>
        /// The header line "An exception occurred in X: message" comes first, followed by the
        /// detail lines. All of them go out as one block, so the file writer keeps them together.
        /// </summary>
        public void LogException(LogLevels Level, string MethodName, Exception E)
        {
            try
            {
                if (Level < Manager.Level)
                    return;
                System.Collections.Generic.List<string> Lines = new System.Collections.Generic.List<string>()
                {
                    string.Format("An exception occurred in {0}: {1}", MethodName, E.Message)
                };
                privLogException(Level, MethodName, E, Lines, 0);
                privLogMultipleLines(Level, ThemeName, Lines);
            }
            catch { }
        }

        /// <summary>
        /// Appends detail lines for one exception, indented by one tab per nesting depth. Source,
        /// TargetSite, HelpLink and a non-zero HResult appear only when present. For example, an
        /// HResult of 5 gives "HResult: 5(0x00000005)".
        /// </summary>
        private static void privLogException(LogLevels Level, string MethodName, Exception E, System.Collections.Generic.List<string> SL, int Depth = 0)
        {
            try
            {
                string Sp = "";
                for (int i = 0; i < Depth; i++)
                    Sp += "\t";
                SL.Add(string.Format("{1}Type: {0}", E.GetType()?.FullName, Sp));
                if (E.Source != null)
                    SL.Add(string.Format("{1}Source: {0}", E.Source, Sp));
                if (E.TargetSite != null)
                    SL.Add(string.Format("{1}TargetSite: {0}", E.TargetSite.Name, Sp));
                if (E.HResult != 0)
                    SL.Add(string.Format("{2}HResult: {0}(0x{1})", E.HResult.ToString(), E.HResult.ToString("X8"), Sp));
                if (E.HelpLink != null)
                    SL.Add(string.Format("{1}HelpLink: {0}", E.HelpLink, Sp));
                if (E.Data != null)
                {
                    // Writes one line per Data entry. A null key or value prints as empty text.
                    foreach (var a in E.Data.Keys)
                    {   
                        string Name = a?.ToString();
                        string Value = E.Data[a]?.ToString();
                        SL.Add(string.Format("{2}Data Name: {0}, Value: {1}", Name, Value, Sp));
                    }
                }

                // Handle the InnerException
                if (E.InnerException != null)
                {
                    // Writes the inner message, then recurses one level deeper. A chain of two
                    // inner exceptions is therefore indented by one tab and then by two.
                    SL.Add(string.Format("{1}Inner Exception: {0}", E.InnerException.Message, Sp));
                    privLogException(LogLevels.Debug, MethodName, E.InnerException, SL, Depth + 1);
                }
            }
            catch { }
        }

        /// <summary>
        /// Uses the entry assembly when none is given. Only non-blank values are listed, and the
        /// "Assembly infos:" header is added only when at least one value was found. Any failure,
        /// for example a missing version, is swallowed.
        /// </summary>
        public void LogAssemblyInfo(Assembly A = null, LogLevels Level = LogLevels.Info)
        {
            try
            {
                if (A == null)
                    A = Assembly.GetEntryAssembly();
                string InfoVersion = A.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
                string GetVersion = A.GetName().Version.ToString();
                string Product = A.GetCustomAttribute<AssemblyProductAttribute>()?.Product;
                string AssemblyName = A.ManifestModule.ToString();
                System.Collections.Generic.List<string> SL = new System.Collections.Generic.List<string>();
                if (!string.IsNullOrWhiteSpace(Product))
                    SL.Add("Product name: " + Product);
                if (!string.IsNullOrWhiteSpace(InfoVersion))
                    SL.Add("Product version: " + InfoVersion);
                if (!string.IsNullOrWhiteSpace(AssemblyName))
                    SL.Add("Assembly name: " + AssemblyName);
                if (!string.IsNullOrWhiteSpace(GetVersion))
                    SL.Add("Assembly version: " + GetVersion);
                if (SL.Count > 0)
                {
                    SL.Insert(0, "Assembly infos:");
                    LogList(Level, SL);
                }
            }
            catch { }
        }

    }


    /// <summary>
    /// Keeps one cached logger per theme, the theme names and the debug flags. Subclasses decide
    /// where each record goes by implementing privLogSingleLine.
    /// </summary>
    public abstract class cLogManager
    {
        public const int THEME_DEFAULT = 0;
        private readonly System.Collections.Generic.Dictionary<int, cLogger> privLogger = new System.Collections.Generic.Dictionary<int, cLogger>();
        private readonly System.Collections.Generic.Dictionary<int, string> privThemeNames = new System.Collections.Generic.Dictionary<int, string>();

        /// <summary>
        /// Filled by cLogManagerFile.Create from marker files. A name that was never added reads as
        /// false.
        /// </summary>
        internal System.Collections.Generic.Dictionary<string, bool> privDebugFlags = new System.Collections.Generic.Dictionary<string, bool>();

        /// <summary>
        /// Records at or above this level pass the check in cLogger. File managers made by Create
        /// copy the level of the current Instance.
        /// </summary>
        public LogLevels Level = LogLevels.Debug;
        public static cLogManager Instance;
        public static cLogger DefaultLogger;
        /// <summary>
        /// Sets the width of the theme column in debugger and console lines. Longer theme names are
        /// not cut off.
        /// </summary>
        public static int ThemesMaxLen = 9;

        public cLogManager()
        {
            RegisterTheme(THEME_DEFAULT, "Default");
        }
        /// <summary>
        /// Until a file manager is set, the static helpers log through a cLogManagerNull. That
        /// manager writes to the debugger only while its level is Debug, which is the starting
        /// value.
        /// </summary>
        static cLogManager()
        {
            cLogManager.Instance = new cLogManagerNull();
            DefaultLogger = cLogManager.Instance.GetLogger();
        }

        /// <summary>
        /// An unregistered theme gets a generated name, so theme 7 becomes "Theme7".
        /// </summary>
        public string GetThemeName(int Theme)
        {
            if (privThemeNames.TryGetValue(Theme, out string r))
                return r;
            return "Theme" + Theme.ToString();
        }

        /// <summary>
        /// Registering the same number again overwrites its name, but loggers that already exist
        /// keep the name they read at construction.
        /// </summary>
        public void RegisterTheme(int Theme, string Name)
        {
            if (privThemeNames.ContainsKey(Theme))
                privThemeNames[Theme] = Name;
            else
                privThemeNames.Add(Theme, Name);
        }

        /// <summary>
        /// Returns a fresh, uncached logger each time. GetLogger below reuses one logger per theme.
        /// </summary>
        public cLogger GetNewLogger(int Theme)
        {
            return new cLogger(this, Theme);
        }

        public cLogger GetLogger(int Theme)
        {
            if (privLogger.TryGetValue(Theme, out cLogger l))
                return l;
            l = GetNewLogger(Theme);
            privLogger.Add(Theme, l);
            return l;
        }
        public cLogger GetLogger()
        {
            return GetLogger(THEME_DEFAULT);
        }

        public abstract void Close();
        internal protected abstract void privLogSingleLine(cLogEntry Entry);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool CheckDebugFlag(string Flag)
        {
            if (privDebugFlags.TryGetValue(Flag, out bool r))
                return r;
            return false;
        }

        /// <summary>
        /// These Windows error codes are compared with the low 16 bits of an IOException's HResult
        /// in GetFileStream.
        /// </summary>
        const long ERROR_SHARING_VIOLATION = 0x20;
        const long ERROR_LOCK_VIOLATION = 0x21;

        public virtual void Flush()
        {

        }

        /// <summary>
        /// When a file is held by someone else, the method tries numbered alternatives: "app.log",
        /// then "app_1.log", then "app_2.log", and so on. The loop ends only when an open succeeds
        /// or a different error occurs, and that error returns null.
        /// </summary>
        public virtual System.IO.Stream GetFileStream(string path, System.IO.FileMode mode, System.IO.FileAccess access, System.IO.FileShare share)
        {
            int i = 0;
            string PathName = path;
            try
            {
                while (true)
                {
                    if (i > 0)
                        PathName = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(path), System.IO.Path.GetFileNameWithoutExtension(path) + "_" + i.ToString() + System.IO.Path.GetExtension(path));
                    try
                    {
                        return System.IO.File.Open(PathName, mode, access, share);
                    }
                    catch (System.IO.IOException e)
                    {
                        // Masks the HResult down to the Windows error code. For example,
                        // 0x80070020 & 0xFFFF gives 0x20, which counts as a sharing violation.
                        long hrDiv16 = e.HResult & 0xFFFF;

                        if (hrDiv16 == ERROR_SHARING_VIOLATION || hrDiv16 == ERROR_LOCK_VIOLATION)
                        {
                            i++;
                        }
                        else
                            return null;
                    }
                }
            }
            catch
            {

            }

            return null;
        }

        /// <summary>
        /// Writes only when the level is exactly Debug. A caller that has already formatted the
        /// line can pass it in to avoid formatting it twice.
        /// </summary>
        internal protected void DebugOutput(cLogEntry Entry, string Line = null)
        {
            if (Level == LogLevels.Debug)
            {
                if (Line == null)
                    Line = privFormatLogEntryAsLine(Entry);
                System.Diagnostics.Debug.WriteLine(Line);
            }
        }

        /// <summary>
        /// A first line reads as time "HH:mm:ss:fffff", a space, the level padded to 8, the theme
        /// padded to ThemesMaxLen + 1 (10 by default), then the text. Continuation lines get 7 +
        /// ThemesMaxLen + 16 spaces, which is 32 by default.
        /// </summary>
        internal protected static string privFormatLogEntryAsLine(cLogEntry Entry)
        {
            if (Entry.IsFirstLine)
                return Entry.Time.ToString("HH:mm:ss:fffff") + " " +
                    Entry.Level.ToString().PadRight(8) + Entry.LogTheme.PadRight(ThemesMaxLen + 1) + Entry.Line;
            else
                return "".PadRight(7 + ThemesMaxLen + 16) + Entry.Line;

        }

        /// <summary>
        /// Replaces every character the platform rejects in file names. On Windows, for example,
        /// "a:b/c" becomes "a_b_c".
        /// </summary>
        public static string BuildFileName(string s, char Replace = '_')
        {
            StringBuilder ret = new StringBuilder(s);
            foreach (var c in System.IO.Path.GetInvalidFileNameChars())
            {
                ret = ret.Replace(c, Replace);
            }
            return ret.ToString();
        }


        /// <summary>
        /// Defaults to the assembly that contains this code. When the attribute is missing, the
        /// selector receives null, so the callers must handle a throwing lambda.
        /// </summary>
        private static string GetAssemblyAttribute<T>(Assembly A, Func<T, string> value) where T : Attribute
        {
            if (A == null)
                A = Assembly.GetExecutingAssembly();
            T attribute = (T)Attribute.GetCustomAttribute(A, typeof(T));
            return value.Invoke(attribute);
        }

        /// <summary>
        /// Keeps the text before the first comma, but only when that comma is past position 0, so
        /// "Name, Suffix" becomes "Name". A missing or empty attribute, or any failure, returns the
        /// built-in default.
        /// </summary>
        public static string GetAssemblyCompanyName(Assembly A = null)
        {
            string Company = "Example Vendor";
            try
            {
                string AssemblyCompany = GetAssemblyAttribute<AssemblyCompanyAttribute>(A, c => c.Company);
                int iCut = AssemblyCompany.IndexOf(',');
                if (iCut > 0)
                    AssemblyCompany = AssemblyCompany.Substring(0, iCut);
                if (!string.IsNullOrEmpty(AssemblyCompany))
                    Company = BuildFileName(AssemblyCompany);
            }
            catch { }
            return Company;
        }

        /// <summary>
        /// Turns the assembly's CodeBase URI into a local path and strips the folder and extension,
        /// so ".../Tool.dll" gives "Tool".
        /// </summary>
        public static string GetAssemblyFileName(Assembly A = null)
        {
            if (A == null)
                A = Assembly.GetExecutingAssembly();
            var codeBase = A.CodeBase;
            var uri = new System.Uri(codeBase);
            var FileName = uri.LocalPath;
            FileName = System.IO.Path.GetFileNameWithoutExtension(FileName);
            return BuildFileName(FileName);
        }

        /// <summary>
        /// Falls back to the assembly file name when the product attribute is missing or empty.
        /// GetAssemblyTitle below does the same with the title attribute.
        /// </summary>
        public static string GetAssemblyProductName(Assembly A = null)
        {
            if (A == null)
                A = Assembly.GetExecutingAssembly();
            string Product = A.GetCustomAttribute<AssemblyProductAttribute>()?.Product;
            if (string.IsNullOrEmpty(Product))
                return GetAssemblyFileName(A);
            else
                return BuildFileName(Product);
        }

        public static string GetAssemblyTitle(Assembly A = null)
        {
            if (A == null)
                A = Assembly.GetExecutingAssembly();
            string Title = A.GetCustomAttribute<AssemblyTitleAttribute>()?.Title;
            if (string.IsNullOrEmpty(Title))
                return GetAssemblyFileName(A);
            else
                return BuildFileName(Title);
        }

        /// <summary>
        /// Returns only the folder of the assembly file, and this result is not passed through
        /// BuildFileName.
        /// </summary>
        public static string GetAssemblyPath(Assembly A = null)
        {
            if (A == null)
                A = Assembly.GetExecutingAssembly();
            var codeBase = A.CodeBase;
            var uri = new System.Uri(codeBase);
            var FilePath = uri.LocalPath;
            FilePath = System.IO.Path.GetDirectoryName(FilePath);
            return FilePath;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void LogMethodBegin(MethodBase mb)
        {
            // Checking IsDebug here means no method text is built when debug logging is off.
            if (DefaultLogger.IsDebug)
                DefaultLogger.LogMethodBegin(mb);
        }

        /// <summary>
        /// The calling method when debug logging is on, otherwise null.
        /// </summary>
        public static MethodBase MethodBaseIfDebug
        {
            // NoInlining keeps this getter as its own frame, so StackFrame(1) is the method that
            // read the property. If the getter were inlined, frame 1 would be one level further
            // up.
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return DefaultLogger.IsDebug ? new System.Diagnostics.StackFrame(1).GetMethod() : null; }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void LogMethodEnd(MethodBase mb)
        {
            if (DefaultLogger.IsDebug)
                DefaultLogger.LogMethodEnd(mb);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void LogException(Exception E, LogLevels L = LogLevels.Error, [CallerMemberName] string callerName = null,
                       [CallerFilePath] string callerPath = null,
                       [CallerLineNumber] int callerLine = -1)
        {
            // The caller attributes are filled at the site that calls this static method and are
            // passed on unchanged, so the reported caller is not this wrapper.
            DefaultLogger.LogException(L, E, callerName, callerPath, callerLine);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void LogEntry(string Message, LogLevels Level = LogLevels.Debug)
        {
            // The default level here is Debug, so a plain call is dropped unless the default
            // manager is at Debug level.
            DefaultLogger.LogEntry(Level, Message);
        }
    }


    /// <summary>
    /// Sends every record to the debugger output and nowhere else, and only while the level is
    /// Debug.
    /// </summary>
    public class cLogManagerNull : cLogManager
    {
        public override void Close()
        {
        }

        protected internal override void privLogSingleLine(cLogEntry Entry)
        {
            DebugOutput(Entry);
        }
    }

    public class cLoggerManagerConsole : cLogManager
    {
        public override void Close()
        {
        }
        /// <summary>
        /// Formats each record once, then reuses the line for the debugger and for the console. The
        /// console gets every record that passed the level check in cLogger.
        /// </summary>
        protected internal override void privLogSingleLine(cLogEntry Entry)
        {
            string Line = privFormatLogEntryAsLine(Entry);
            DebugOutput(Entry, Line);
            System.Console.WriteLine(Line);
        }
    }
    /// <summary>
    /// Writes records to a text file through a bounded queue that one consumer task at a time
    /// empties. Producers hold the queue's monitor for a whole block.
    /// </summary>
    public class cLogManagerFile : cLogManager
    {
        System.IO.Stream privFileStream = null;
        System.IO.TextWriter privFile = null;
        /// <summary>
        /// 1048576 / 4096 gives 256 entries, the same as the starting value of MaxBuffer.
        /// </summary>
        public const int DefMaxBuffer = 1048576 / (4 * 1024);
        public const int DefReleaseBuffer = 32;
        /// <summary>
        /// 16 MiB (16777216 bytes) normally, and 1 GiB (1073741824 bytes) once a debug marker file
        /// is found.
        /// </summary>
        public const long DefMaxFileSize = 1024 * 1024 * 16;
        public const long DefMaxFileSizeDebug = 1024 * 1024 * 16 * 64;

        /// <summary>
        /// When a block starts and the file is already longer than this, the file is rolled over
        /// before the block is written.
        /// </summary>
        public long MaxFileSize = DefMaxFileSize;
        /// <summary>
        /// Producers wait once the queue holds MaxBuffer entries. The consumer releases them when
        /// the queue has drained to ReleaseBuffer entries or fewer.
        /// </summary>
        public int MaxBuffer = 256;
        public int ReleaseBuffer = 32;

        public string LogFolder { get; private set; } = null;

        /// <summary>
        /// Holds the name that was actually opened, which may carry a "_n" suffix from
        /// GetFileStream.
        /// </summary>
        private string privFileName;
                
        /// <summary>
        /// Reset by a producer that finds the queue full, and set by the consumer as the queue
        /// drains. It starts out set, so producers are not blocked at first.
        /// </summary>
        private ManualResetEventSlim MyResetEvent;
        /// <summary>
        /// Serves as both the FIFO of pending records and the lock object that every queue access
        /// uses.
        /// </summary>
        private System.Collections.Generic.List<cLogEntry> myBuffer;
        /// <summary>
        /// Null means no consumer is running. The field is set and cleared only while the monitor
        /// on myBuffer is held.
        /// </summary>
        private Task myConsumer = null;

        ~cLogManagerFile()
        {
            Close();
        }

        public string GetLogFileName()
        {
            return privFileName;
        }

        /// <summary>
        /// Starts a consumer if records are pending, waits for the current consumer to finish, then
        /// flushes the stream. It returns at once when no file is open.
        /// </summary>
        public override void Flush()
        {
            try
            {
                if (privFileStream == null)
                    return;
                Task t = null;
                System.Threading.Monitor.Enter(myBuffer);
                if (myBuffer.Count > 0 && myConsumer == null)
                    myConsumer = Task.Run(() => Consumer());
                // The task is captured under the lock, and the wait happens after the lock is
                // released. The consumer needs that monitor to take records, so waiting inside it
                // would never finish.
                t = myConsumer;
                System.Threading.Monitor.Exit(myBuffer);
                t?.Wait();
                try
                {
                    if (privFileStream.CanWrite)
                        privFileStream.Flush();
                }
                catch
                {

                }
            }
            catch
            {

            }
        }

        public override void Close()
        {
            // Flushes first so queued records are written before the stream is disposed. After
            // Close, privFileStream is null and later Flush calls return immediately.
            Flush();
            try
            {
                if (privFileStream != null)
                {
                    try
                    {
                        privFileStream.Dispose();
                    }
                    catch
                    {

                    }
                }
                privFileStream = null;
            }
            catch
            {

            }
        }

        protected internal override void privLogSingleLine(cLogEntry Entry)
        {
            DebugOutput(Entry);
            // The debugger copy is written at once, while the file copy goes through the queue.
            AddEntry(Entry);
        }

        /// <summary>
        /// Rolls the file over. It deletes earlier archives that match "base-*.ext", closes the
        /// writer, renames the current file to "base-yyyy-MM-dd-HH-mm-ss.ext" in local time, and
        /// then creates a fresh, empty file.
        /// </summary>
        private void privReOpen()
        {
            if (privFile == null)
                return;
            try
            {
                string FolderName = System.IO.Path.GetDirectoryName(privFileName);
                string BaseName = System.IO.Path.GetFileNameWithoutExtension(privFileName);
                string Extension = System.IO.Path.GetExtension(privFileName);
                try
                {

                    string[] Files = System.IO.Directory.GetFiles(FolderName, BaseName + "-*" + Extension);
                    foreach (var s in Files)
                    {
                        string DeleteFile = System.IO.Path.Combine(FolderName, s);
                        System.IO.File.Delete(DeleteFile);
                    }
                }
                catch
                {

                }
                try
                {
                    privFile.Flush();
                    privFile.Close();
                    string newFileName = System.IO.Path.Combine(FolderName, BaseName + "-" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss") + Extension);
                    System.IO.File.Move(privFileName, newFileName);
                }
                catch
                {

                }
                try
                {
                    // If the rename failed, the full file is deleted here, so the new file does
                    // not start at the old size.
                    if (System.IO.File.Exists(privFileName))
                        System.IO.File.Delete(privFileName);
                }
                catch
                {

                }
                privFile = null;
                privFileStream = null;
                // FileMode.Create truncates the file, unlike the Append mode that privOpen uses.
                privFileStream = GetFileStream(privFileName, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.Read);
                if (privFileStream != null)
                    privFile = new System.IO.StreamWriter(privFileStream, Encoding.UTF8);
            }
            catch
            {
                // Leaving both fields null makes the consumer skip writing and makes CheckFileSize
                // return early.
                privFile = null;
                privFileStream = null;
            }
        }

        /// <summary>
        /// Called only at block starts, in privOpen and in the consumer, so a rollover never splits
        /// a block across two files.
        /// </summary>
        private void CheckFileSize()
        {
            if (privFileStream == null)
                return;
            if (privFileStream.Length > MaxFileSize)
                privReOpen();
        }

        /// <summary>
        /// Opens the file in append mode and records the real name. If the existing file is already
        /// over MaxFileSize, it rolls over at once. The queue and event are created only when the
        /// writer exists.
        /// </summary>
        private bool privOpen(string FileName)
        {
            try
            {
                privFile = null;
                privFileStream = null;
                privFileName = FileName;

                privFileStream = GetFileStream(FileName, System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.Read);
                if (privFileStream is System.IO.FileStream fs)
                    privFileName = fs.Name;
                if (privFileStream != null)
                    privFile = new System.IO.StreamWriter(privFileStream, Encoding.UTF8);
                if (privFile != null)
                    CheckFileSize();
                if (privFile != null)
                {
                    MyResetEvent = new ManualResetEventSlim(true);
                    myBuffer = new System.Collections.Generic.List<cLogEntry>(MaxBuffer);
                    myConsumer = null;
                }
            }
            catch
            {

            }
            return privFile != null;
        }

        /// <summary>
        /// Takes one record at a time under the monitor and writes it outside the monitor, so
        /// producers are blocked only briefly. It exits when it finds the queue empty.
        /// </summary>
        private void Consumer()
        {

            try
            {
                cLogEntry l;
                do
                {
                    l = null;
                    System.Threading.Monitor.Enter(myBuffer);
                    // The event is set while the lock is held, so a producer's Reset, which is
                    // also made under the lock, cannot come between this check and the Set.
                    if (myBuffer.Count <= ReleaseBuffer)
                        MyResetEvent.Set();
                    int first = myBuffer.Count;
                    if (first > 0)
                    {
                        l = myBuffer[0];
                        myBuffer[0] = null;
                        myBuffer.RemoveAt(0);
                    }
                    else
                    {
                        // The task clears itself under the same lock, so a producer that adds a
                        // record afterwards sees null and starts a new consumer.
                        myConsumer = null;
                    }
                    System.Threading.Monitor.Exit(myBuffer);

                    if (privFile != null)
                    {
                        if (l != null)
                        {
                            if (l.IsBlockStart)
                                CheckFileSize();
                            string s;
                            if (privFile != null)
                            {
                                if (l.IsFirstLine)
                                {
                                    // A first line reads "yyyy-MM-dd HH:mm:ss:fffff", then
                                    // PID:TID(MTID), theme and level, all separated by tabs. A
                                    // continuation line starts with four tabs, so its text lines
                                    // up with the text column of the first line.
                                    s = l.Time.ToString("yyyy-MM-dd HH:mm:ss:fffff");
                                    string Core = l.ProcessId.ToString() + ":" + l.ThreadId.ToString() + "(" + l.ManagedThreadId.ToString() + ")";
                                    s = s + "\t" + Core; //PID:TID(MTID)";
                                    s = s + "\t" + l.LogTheme;
                                    s = s + "\t" + l.Level.ToString();
                                }
                                else
                                    s = "\t\t\t";
                                s = s + "\t" + l.Line;
                                privFile.WriteLine(s);
                                // Flushing at each block end puts complete blocks on disk without
                                // flushing every single line.
                                if (l.IsBlockEnd)
                                    privFile.Flush();
                            }
                        }
                    }
                }
                while (l != null);
            }
            catch
            {
                // On failure the consumer clears itself and sets the event, so producers waiting
                // in GetProducerLock are released. The next ReleaseProducerLock then starts a new
                // consumer.
                lock (myBuffer)
                {
                    myConsumer = null;
                    MyResetEvent.Set();
                }
            }
        }

        /// <summary>
        /// Adds an allow rule for the built-in Users group. Because of the InheritOnly flag, the
        /// rule applies to files and subfolders created in the folder, not to the folder itself.
        /// Failures are ignored.
        /// </summary>
        public static void SetReadWriteAccessForUsers(string Path)
        {
            try
            {
                SecurityIdentifier SID = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
                FileSystemRights rights =
                    FileSystemRights.ReadData | FileSystemRights.WriteData | FileSystemRights.AppendData
                    | FileSystemRights.ReadExtendedAttributes | FileSystemRights.WriteExtendedAttributes
                    | FileSystemRights.ExecuteFile | FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.ReadAttributes | FileSystemRights.WriteAttributes | FileSystemRights.Delete
                    | FileSystemRights.ReadPermissions;
                InheritanceFlags iFlags =
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
                PropagationFlags pFlags =
                    PropagationFlags.InheritOnly;
                FileSystemAccessRule rule = new FileSystemAccessRule(SID, rights, iFlags, pFlags, AccessControlType.Allow);


                DirectorySecurity dsecurity = new DirectoryInfo(Path).GetAccessControl();
                dsecurity.AddAccessRule(rule);
                new DirectoryInfo(Path).SetAccessControl(dsecurity);
            }
            catch
            {

            }

        }



        /// <summary>
        /// Builds root\Company\Product[\SubFolder]\Name, with the default name being the assembly
        /// file name plus ".log". For example, root "C:\ProgramData", company "X" and product
        /// "Tool" give "C:\ProgramData\X\Tool\Tool.log".
        /// </summary>
        private static string GetLogFileNameFromAssembly(string FilePath, Assembly A = null, string Name = null, string SubFolder = null)
        {
            string Company = GetAssemblyCompanyName(A);
            string File = GetAssemblyProductName(A);
            string fName = Name;
            if (string.IsNullOrEmpty(fName))
                fName = GetAssemblyFileName(A) + ".log";
            string fpName = System.IO.Path.Combine(FilePath, Company, File);
            if (!string.IsNullOrEmpty(SubFolder))
                fpName = System.IO.Path.Combine(fpName, SubFolder);
            fpName = System.IO.Path.Combine(fpName, fName);
            return fpName;
        }


        /// <summary>
        /// SetInstance ignores a null result, so a failed open keeps the previous manager in place.
        /// </summary>
        public static void CreateInstance(string FileName, System.Collections.Generic.List<string> DebugFlags = null)
        {
            var manager = Create(FileName, DebugFlags);
            SetInstance(manager);
        }
        
        /// <summary>
        /// Copies the level of the current Instance. The folder is created, and access is granted
        /// to users, only when the folder did not exist before. A file named "debug" in the folder
        /// switches the level to Debug, and each "debug_&lt;flag&gt;" file turns on that flag. The
        /// method returns null if the file cannot be opened.
        /// </summary>
        public static cLogManagerFile Create(string FileName, System.Collections.Generic.List<string> DebugFlags = null)
        {
            LogLevels Level = Instance.Level;
            cLogManagerFile ret = new cLogManagerFile();
            string Path = System.IO.Path.GetDirectoryName(FileName);
            // A bare file name gives an empty folder, and then the marker files are looked up
            // relative to the current directory.
            if (Path != "")
            {
                if (!System.IO.Directory.Exists(Path))
                {
                    System.IO.Directory.CreateDirectory(Path);
                    SetReadWriteAccessForUsers(Path);
                }
            }
            ret.Level = Level;
            // A file Path/debug sets the level to debug
            string FilePath = System.IO.Path.Combine(Path, "debug");
            if (System.IO.File.Exists(FilePath))
            {
                ret.Level = LogLevels.Debug;
                // With the normal 16 MiB limit, Math.Max raises the limit to the 1 GiB debug size.
                ret.MaxFileSize = Math.Max(ret.MaxFileSize, DefMaxFileSizeDebug);
            }
            if (DebugFlags != null)
            {
                foreach (var F in DebugFlags)
                {
                    string FilePathFag = System.IO.Path.Combine(Path, "debug_" + F);
                    if (System.IO.File.Exists(FilePathFag))
                        ret.privDebugFlags[F] = true;
                }
            }


            if (ret.privOpen(FileName))
            {
                ret.LogFolder = Path;
                return ret;
            }
            else
                return null;
        }

        /// <summary>
        /// Also replaces DefaultLogger, so the static helpers follow the new manager. Loggers
        /// obtained earlier still point to the old manager.
        /// </summary>
        private static void SetInstance(cLogManagerFile LM)
        {
            if (LM == null)
                return;
            Instance = LM;
            DefaultLogger = LM.GetLogger();
        }

        public static cLogManagerFile CreateInstance(bool LocalMachine, Assembly A = null, string Name = null, string SubFolder = null, System.Collections.Generic.List<string> DebugFlags = null)
        {
            var manager = Create(LocalMachine, A, Name, SubFolder, DebugFlags);
            SetInstance(manager);
            return manager;
        }

        /// <summary>
        /// Falls back to the executing assembly, while Create(bool, ...) falls back to the entry
        /// assembly. The two can therefore build different paths when A is omitted.
        /// </summary>
        public static string GetDefaultPath(bool LocalMachine, Assembly A = null, string Name = null, string SubFolder = null)
        {
            Assembly a = A ?? Assembly.GetExecutingAssembly();
            string s;
            if (LocalMachine)
                s = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            else
                s = System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string fname = GetLogFileNameFromAssembly(s, a, Name, SubFolder);

            return fname;
        }

        public static cLogManagerFile Create(bool LocalMachine, Assembly A = null, string Name = null, string SubFolder = null, System.Collections.Generic.List<string> DebugFlags = null)
        {
            Assembly a = A ?? Assembly.GetEntryAssembly();
            string s;
            if (LocalMachine)
                s = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            else
                s = System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string fname = GetLogFileNameFromAssembly(s, a, Name, SubFolder);

            return Create(fname, DebugFlags);
        }

        /// <summary>
        /// Returns while holding the monitor with room in the queue. When the queue is full, it
        /// resets the event under the lock, makes sure a consumer is running, releases the lock,
        /// waits, and then tries again.
        /// </summary>
        private void GetProducerLock()
        {
            bool GotLock = false;
            do
            {
                System.Threading.Monitor.Enter(myBuffer);
                if (myBuffer.Count >= MaxBuffer)
                {
                    MyResetEvent.Reset();
                    if (myConsumer == null)
                        myConsumer = Task.Run(() => Consumer());
                    System.Threading.Monitor.Exit(myBuffer);
                    MyResetEvent.Wait();
                }
                else
                    GotLock = true;
            } while (!GotLock);
        }

        /// <summary>
        /// Starts a consumer if none is running and records are waiting, then releases the monitor.
        /// An exception from Exit is swallowed.
        /// </summary>
        private void ReleaseProducerLock()
        {
            if (myConsumer == null && myBuffer.Count > 0)
                myConsumer = Task.Run(() => Consumer());
            try
            {
                System.Threading.Monitor.Exit(myBuffer);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The lock is taken at a block start and released at the block end, so lines from other
        /// threads never land inside a block and the consumer cannot take part of one. The queue
        /// limit is checked only at block starts, so a long block can push the count past
        /// MaxBuffer.
        /// </summary>
        public void AddEntry(cLogEntry Entry)
        {
            if (Entry.IsBlockStart)
            {
                GetProducerLock();
            }
            myBuffer.Add(Entry);
            if (Entry.IsBlockEnd)
            {
                ReleaseProducerLock();
            }
        }
    }

    public static class cLogManagerExtersions
    {
        /// <summary>
        /// Logs the URI, the status name and number (404 gives "NotFound, (404)") and the reason
        /// phrase. When content is given, it adds the charset line, with a fixed fallback text if
        /// no charset is set, followed by the content. A null RequestMessage throws inside the try,
        /// and nothing is logged.
        /// </summary>
        public static void LogHttpResponseMessage(this cLogger logger, HttpResponseMessage response, string Content = null, LogLevels level = LogLevels.Debug)
        {
            try
            {
                System.Collections.Generic.List<string> SL = new System.Collections.Generic.List<string>()
                            {
                                string.Format("HTTP response message from URI '{0}':", response.RequestMessage.RequestUri),
                                string.Format("HTTP status code: {0}, ({1})", response.StatusCode.ToString(), (int)response.StatusCode),
                                "Reason phrase: " + response.ReasonPhrase
                            };
                if (Content != null)
                {
                    string CharSet = response.Content?.Headers?.ContentType?.CharSet ?? "unbekannt";
                    SL.Add("returned content (charset: " + CharSet + "):");
                    SL.Add(Content);
                }

                logger.LogList(level, SL);

            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// One started performance measurement, as LogPerformanceStart hands it back.
    /// </summary>
    public class cF4sdPerformanceCounter
    {
    }

    /// <summary>
    /// Uses a manager of its own, which starts as a null manager. The debug check, however, reads
    /// cLogManager.DefaultLogger, so an entry is written only when the default logger is at Debug
    /// level and this class's manager also accepts Debug.
    /// </summary>
    public static class cPerformanceLogger
    {
        public static cLogManager Manager;
        public static cLogger Instance;

        static cPerformanceLogger()
        {
            Manager = new cLogManagerNull();
            Instance = Manager.GetLogger();
        }

        public static void SetManager(cLogManager Manager)
        {
            cPerformanceLogger.Manager = Manager;
            Instance = Manager.GetLogger();
        }
        /// <summary>
        /// True only when a file manager has been set through SetManager.
        /// </summary>
        public static bool IsActive => Manager is cLogManagerFile;

        public static void LogPerformanceStart(int Deep, MethodBase mb, string CaseName, DateTime CaseStart)
        {
            string MethodName = cLogger.GetMethodInfo(mb);
            LogPerformanceStart(Deep, MethodName, CaseName, CaseStart);
        }

        public static void LogPerformanceStart(int Deep, string Name, string CaseName, DateTime CaseStart)
        {
            if (!cLogManager.DefaultLogger.IsDebug)
                return;

            // Adds one space per level of Deep. For example, with Deep 2 the text reads "Start
            // 'Case-<time>' for 'Name'". The "yyy" format prints the year with at least three
            // digits.
            string sp = "";
            for (int i = 0; i < Deep; i++)
                sp = sp + " ";
            string LogEntry = string.Format("Start {0}'{1}-{2}' for '{3}'", sp, CaseName, CaseStart.ToString("yyy-MM-dd-HH-mm-ss"), Name);

            Instance.LogEntry(LogLevels.Debug, LogEntry);
        }

        /// <summary>
        /// Form for a request that may be missing (CaseStart null: now) with an optional info text.
        /// </summary>
        public static cF4sdPerformanceCounter LogPerformanceStart(int Deep, MethodBase mb, string CaseName, DateTime? CaseStart, string Info = null)
        {
            // A missing CaseStart becomes the current UTC time. The returned counter object
            // carries no data.
            LogPerformanceStart(Deep, cLogger.GetMethodInfo(mb) + (Info == null ? "" : " " + Info), CaseName, CaseStart ?? DateTime.UtcNow);
            return new cF4sdPerformanceCounter();
        }

        public static void LogPerformanceEnd(int Deep, MethodBase mb, string CaseName, DateTime? CaseStart, DateTime StartTime, string Result = null, int ErrorCode = 0)
        {
            // A missing CaseStart falls back to StartTime.
            LogPerformanceEnd(Deep, mb, CaseName, CaseStart ?? StartTime, StartTime, Result, ErrorCode);
        }

        public static void LogPerformanceEnd(int Deep, MethodBase mb, string CaseName, DateTime CaseStart, DateTime StartTime, string Result = null, int ErrorCode = 0)
        {
            string MethodName = cLogger.GetMethodInfo(mb);
            LogPerformanceEnd(Deep, MethodName, CaseName, CaseStart, StartTime, Result, ErrorCode);
        }

        public static void LogPerformanceEnd(int Deep, string Name, string CaseName, DateTime CaseStart, DateTime StartTime, string Result = null, int ErrorCode = 0)
        {
            if (!cLogManager.DefaultLogger.IsDebug)
                return;

            string sp = "";
            for (int i = 0; i < Deep; i++)
                sp = sp + " ";
            // A StartTime of kind Unspecified is treated as local time by ToUniversalTime. The int
            // cast truncates the milliseconds, so 1234.9 ms is shown as 1234.
            var duration = DateTime.UtcNow - StartTime.ToUniversalTime();
            string LogEntry = string.Format("End   {0}'{1}-{2}' for '{3}': {4} ms", sp, CaseName, CaseStart.ToString("yyy-MM-dd-HH-mm-ss"), Name, (int)duration.TotalMilliseconds);
            // Result is appended only when it is not null, and ErrorCode only when it is not zero.
            if (Result != null)
                LogEntry = LogEntry + ", Result: " + Result;
            if (ErrorCode != 0)
                LogEntry = LogEntry + ", ErrorCode: " + ErrorCode.ToString();

            Instance.LogEntry(LogLevels.Debug, LogEntry);
        }

    }


}
