// A logged code block: `using (new cCodeBlock()) { ... }` writes the begin and end entries of the
// calling method to the debug log, as the methods do by hand with LogMethodBegin/LogMethodEnd.
using System;
using System.Diagnostics;
using System.Reflection;

using LORDALIX.Logging;

namespace LORDALIX.DataHistoryProvider
{
    public sealed class cCodeBlock : IDisposable
    {
        private readonly MethodBase Method = null;

        public cCodeBlock()
        {
            try
            {
                if (!cLogManager.DefaultLogger.IsDebug)
                    return;
                Method = new StackFrame(1).GetMethod();
                if (Method != null)
                    cLogManager.LogMethodBegin(Method);
            }
            catch { }
        }

        public void Dispose()
        {
            if (Method != null)
                cLogManager.LogMethodEnd(Method);
        }
    }
}
