using System;
using System.IO;
using LORDALIX.FASD.Licensing;
using LORDALIX.FASD.Security;
using LORDALIX.Logging;

namespace LORDALIX.DataHistoryProvider
{
    /// <summary>
    /// The start of the program: sets up logging and the security helpers, then runs the parts that are built.
    /// </summary>
    public static class cDataHistoryProviderStart
    {
        public static int Main(string[] args)
        {
            string LogFile = Path.Combine(AppContext.BaseDirectory, "Logs", "LORDALIX.DataHistoryProvider.log");
            if (Array.Exists(args, a => a == "--console"))
            {
                cLogManager.Instance = new cLoggerManagerConsole();
                cLogManager.DefaultLogger = cLogManager.Instance.GetLogger();
            }
            else
                cLogManagerFile.CreateInstance(LogFile);
            cPerformanceLogger.SetManager(cLogManager.Instance);

            cLogManager.DefaultLogger.LogAssemblyInfo();
            FasdSecurity.Init();
            cF4SDLicense.CheckLicense(null, null);
            foreach (var Line in cF4SDLicense.LogLicenseState())
                Console.WriteLine(Line);
            Console.WriteLine("LORDALIX DataHistoryProvider started, log: " + LogFile);

            cLogManager.Instance.Close();
            return 0;
        }
    }
}
