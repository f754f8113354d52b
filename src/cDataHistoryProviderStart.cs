using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using LORDALIX.FASD.Licensing;
using LORDALIX.FASD.Security;
using LORDALIX.Logging;
using LORDALIX.XML;

namespace LORDALIX.DataHistoryProvider
{
    /// <summary>
    /// The start of the program: sets up logging, the security helpers and the licence, loads the
    /// collector configuration from the Config folder and scans whenever a scan is due, until Ctrl+C.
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

            using (var Cancel = new CancellationTokenSource())
            {
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; Cancel.Cancel(); };
                int Result = RunAsync(Cancel.Token).GetAwaiter().GetResult();
                cLogManager.Instance.Close();
                return Result;
            }
        }

        private static async Task<int> RunAsync(CancellationToken Token)
        {
            var Assembly = typeof(cDataHistoryProviderStart).Assembly;
            DataHistorySqlHelper.Initialize(Assembly);
            cXmlParser.XsdAssembly = Assembly;

            var Collector = new cDataHistoryCollector(Message => Console.WriteLine(new string(' ', 2 * Message.Indent) + Message.Message));
            if (!await Collector.LoadConfigurationAsync(true, false, Token, null, 0, Assembly))
            {
                Console.WriteLine("the collector configuration could not be loaded.");
                return 1;
            }

            using (var Conn = new cDbConnection(Collector.mainDbConnection))
            {
                if (Conn.IsOpen)
                    await Collector.TokenCache.LoadAsync(Conn, Token, null, 0);
            }

            while (!Token.IsCancellationRequested)
            {
                var ScanInfo = await Collector.GetScanTimeInfoAsync(null, 0, Token);
                // A scan is due when the last scan lies before the current scan slot. Without any
                // scan time (a new database) the modules wait for a first scan that is started by hand:
                // the start runs it once with Always.
                bool FirstScan = ScanInfo == null;
                if (FirstScan || (ScanInfo.NextScan != null && ScanInfo.LastScan < ScanInfo.NextScan))
                {
                    Console.WriteLine("scan started at " + DateTime.UtcNow.ToString("u"));
                    bool Ok = await Collector.DoScanAsync(FirstScan, false, null, 0, Token);
                    Console.WriteLine("scan finished " + (Ok ? "successfully" : "with errors") + " at " + DateTime.UtcNow.ToString("u"));
                }
                try { await Task.Delay(TimeSpan.FromMinutes(1), Token); } catch (TaskCanceledException) { }
            }
            Console.WriteLine("stopped.");
            return 0;
        }
    }
}
