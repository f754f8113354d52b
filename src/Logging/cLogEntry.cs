/*
 * Holds one log line as plain public fields: level, theme, process and thread ids, time, text, and
 * flags marking block boundaries.
 */
using System;

namespace LORDALIX.Logging
{
    public class cLogEntry
    {
        public bool IsBlockStart = false;
        public bool IsBlockEnd = false;
        public bool IsFirstLine = false;
        public LogLevels Level;
        public string LogTheme = string.Empty;
        public uint ProcessId = 0;
        public uint ThreadId = 0;
        public long ManagedThreadId = 0;
        public DateTime Time;
        public string Line = string.Empty;
    }
}
