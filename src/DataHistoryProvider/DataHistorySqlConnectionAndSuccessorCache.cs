/*
 * Keeps, per request Id, an in-memory cache of background jobs that each load a set of health-card
 * tables, and hands out their results piece by piece as they finish. AddTask registers a job under
 * the Id and wraps the loading task so that, when it ends, the job is marked finished with its
 * tables, or with none on error. GetNextResult takes out every finished job, merges their tables,
 * marks the tables of still-running jobs as incomplete, and can wait for one running job first
 * when nothing is ready. A timer drops finished jobs that stay uncollected for a minute, and every
 * access to the cache locks on the dictionary itself. Small helper types hold SQL reference data,
 * clonable query definitions and a connection wrapper that opens itself.
 */
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using LORDALIX.Logging;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Runtime;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.Win32;
using LORDALIX.FASD.Base;
using Newtonsoft.Json.Serialization;

namespace LORDALIX.DataHistoryProvider
{
    /// <summary>
    /// Holds one named reference from Table to ReferencedTable, with the columns on each side; both
    /// column lists start empty, never null.
    /// </summary>
    public class cSqlReferenceInfo
    {
        public string Table;
        public string ReferencedTable;
        public string Name;
        public List<string> Columns = new List<string>();
        public List<string> ReferencedColumns = new List<string>();
    }

    public class cDbQuery
    {
        /// <summary>
        /// Returns a field-by-field copy; passing _query replaces only the query text of the copy,
        /// while null keeps the current text.
        /// </summary>
        public cDbQuery Clone(string  _query=null)
        {
            var Clone = new cDbQuery
            {
                Query = Query,
                Name = Name,
                TimeoutFactor = TimeoutFactor,
                Subsequent = Subsequent,
                Description = Description
            };
            if (_query != null) Clone.Query = _query;
            return Clone;
        }
        public string Query = "";
        public string Name = "";
        public int TimeoutFactor = 1;
        public int Subsequent = 0;
        public string Description = "";
    }

    /// <summary>
    /// Opens its connection in the constructor; failures are logged, not thrown, so callers must
    /// check IsOpen before use, and Connection may stay null.
    /// </summary>
    public class cDbConnection : IDisposable
    {
        public DbConnection Connection { get; private set; }  = null;
        public cDataHistoryConfigSqlConnection Connector { get; private set; } = null;
        public bool IsOpen { get; private set; } = false;

        public cDbConnection(cDataHistoryConfigSqlConnection Connector, int? Timeout = null, bool MARS=false, bool WithoutDatabase=false, bool LogError = true, bool allowTransactions = true)
        {
            // Begin/end logging runs only when the default logger is in debug mode; otherwise CM
            // stays null, which the finally block checks.
            bool Debug = cLogManager.DefaultLogger.IsDebug;
            MethodBase CM = null;
            if (Debug)
            {
                CM = MethodInfo.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            try
            {
                this.Connector = Connector;
                var _Timeout = Connector.Timeout;
                // A given Timeout overrides the connector's value, e.g. 30 wins over a configured
                // 15; null keeps the connector value.
                if (Timeout != null) _Timeout = (int)Timeout;
                Connection = DataHistorySqlHelper.OpenConnection(Connector, _Timeout, MARS, WithoutDatabase, LogError);
                // IsOpen comes from checking the connection after opening, not from the open call
                // merely returning.
                IsOpen = DataHistorySqlHelper.CheckDbConnection(Connection);
            }
            catch (Exception e)
            {
                cLogManager.LogException(e);
            }
            finally
            {
                if (CM!=null) cLogManager.LogMethodEnd(CM);
            }
        }

        /// <summary>
        /// Each step has its own try, so a failed close still attempts disposal; errors are ignored
        /// and a null connection is skipped.
        /// </summary>
        public void Dispose()
        {
            if (Connection != null)
            {
                try
                {
                    if (Connection.State == ConnectionState.Open) Connection.Close();
                } catch { }
                try
                {
                    Connection.Dispose();
                } catch { }
            }
        }
    }

    /// <summary>
    /// One background load for a request: Tables names what it fetches, while data, Finished and
    /// FinishedTime are set together under the cache lock when its task ends.
    /// </summary>
    public class cSuccessorJob
    {
        public DateTime FinishedTime;
        public List<string> Tables = new List<string>();
        public cF4SDHealthCardRawData data = null;
        public Task<bool> task = null;
        public System.Threading.CancellationToken Token = System.Threading.CancellationToken.None;
        public bool Finished = false;
        public List<long> Usage = null;
    }

    /// <summary>
    /// All jobs of one request Id; UsageInfo belongs to the whole entry and is passed to
    /// CorrectUsage when results are merged.
    /// </summary>
    public class SuccessorEntry : List<cSuccessorJob>
    {
        public List<long> UsageInfo = null;
    }

    public static class SuccessorCache
    {
        /// <summary>
        /// First tick after 1 second, then every 10 seconds; the static field keeps the timer
        /// referenced.
        /// </summary>
        static System.Threading.Timer _timerCache = new System.Threading.Timer(callbackTimerCache, null, 1000, 10000);

        /// <summary>
        /// Drops finished jobs older than 60 seconds, then any entry left empty; with a 10-second
        /// period, a job finished at time t is gone between t+60 s and about t+70 s. Unfinished
        /// jobs are never removed here.
        /// </summary>
        private static void callbackTimerCache(Object state)
        {
            DateTime now = DateTime.UtcNow;
            lock (Cache)
            {
                // Removals are collected first because a collection can't be changed while it is
                // being enumerated.
                List<Guid> removeKeys = new List<Guid>();
                foreach (KeyValuePair<Guid, SuccessorEntry> actCacheEntry in Cache)
                {
                    List<cSuccessorJob> lst = new List<cSuccessorJob>();
                    foreach (cSuccessorJob job in actCacheEntry.Value)
                    {
                        if (!job.Finished) continue;
                        if (now - job.FinishedTime > TimeSpan.FromSeconds(60))
                            lst.Add(job);
                    }
                    foreach (cSuccessorJob job in lst)
                        actCacheEntry.Value.Remove(job);
                    if (actCacheEntry.Value.Count == 0)
                        removeKeys.Add(actCacheEntry.Key);
                }
                foreach (Guid removeKey in removeKeys)
                    Cache.Remove(removeKey);
            }
        }

        /// <summary>
        /// Maps a request Id to its jobs; this dictionary is also the lock object for all cache
        /// access, including job state updates.
        /// </summary>
        private static Dictionary<Guid, SuccessorEntry> Cache = new Dictionary<Guid, SuccessorEntry>();

        /// <summary>
        /// Makes the job visible under Id before its task is set up, creating the entry if needed,
        /// and returns true once the wrapper task is started, false only if setup throws. A
        /// non-null UsageInfo replaces the entry's earlier value.
        /// </summary>
        public static bool AddTask(Guid Id, List<string> Tables, Task<List<cF4SDHealthCardRawData.cHealthCardTable>> task, List<long> UsageInfo, System.Threading.CancellationToken Token)
        {
            bool Debug = cLogManager.DefaultLogger.IsDebug;
            MethodBase CM = null;
            if (Debug)
            {
                CM = MethodInfo.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            try 
            { 
                cSuccessorJob Job = new cSuccessorJob();
                lock (Cache)
                {
                SuccessorEntry lstObj;
                if (!Cache.TryGetValue(Id, out lstObj))
                {
                    lstObj = new SuccessorEntry { Job };
                    Cache.Add(Id, lstObj);
                }
                else lstObj.Add(Job);
                if (UsageInfo != null) lstObj.UsageInfo = UsageInfo;
                }
                Job.Tables = Tables;
                // The wrapper awaits the caller's task and turns its list into a dictionary keyed
                // by table name. A null list gives data with null Tables. Any exception, including
                // a duplicate name in ToDictionary, is logged and yields null Tables and a false
                // result. Either way the job becomes Finished, so GetNextResult and the timer can
                // remove it.
                Job.task = Task.Run(async () =>
                {
                    try
                    {
                    var res = await task;
                    Dictionary<string, cF4SDHealthCardRawData.cHealthCardTable> tbls = null;
                    if (res != null)
                        tbls = res.ToDictionary(x => x.Name, x => x);
                        lock (Cache)
                        {
                            // All four fields change inside one lock, so a reader holding the lock
                            // never sees Finished without its data.
                            Job.task = null;
                            Job.data = new cF4SDHealthCardRawData { Id = Id, Tables = tbls };
                            Job.Finished = true;
                            Job.FinishedTime = DateTime.UtcNow;
                        }
                        return true;
                    }
                    catch (Exception E)
                    {
                        cLogManager.LogException(E);
                        lock (Cache)
                        {
                            Job.task = null;
                            Job.data = new cF4SDHealthCardRawData { Id = Id, Tables = null };
                            Job.Finished = true;
                            Job.FinishedTime = DateTime.UtcNow;
                        }
                    }
                    return false;
                }, Token);
                return true;
            }
            catch (Exception E) { 
                cLogManager.LogException(E);
            }
            finally { 
                if (CM!=null) cLogManager.LogMethodEnd(CM); 
            }
            return false;
        }

        /// <summary>
        /// Returns the merged tables of all jobs finished since the last call, or null when the Id
        /// is unknown, when nothing is ready and noAwait is set, or on error. Without noAwait it
        /// waits for the first running job and then calls itself once with noAwait, so it waits at
        /// most once.
        /// </summary>
        public static async Task<cF4SDHealthCardRawData> GetNextResult(cDataHistoryCollector Collector, Guid Id, bool noAwait, cF4sdWebRequestInfo requestInfo, int LogDeep)
        {
            bool Debug = cLogManager.DefaultLogger.IsDebug;
            MethodBase CM = null;
            if (Debug)
            {
                CM = MethodInfo.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }

            // Performance logging needs both an active logger and a request; CM is fetched here if
            // debug logging did not already do so.
            var perf = cPerformanceLogger.IsActive && (requestInfo != null);
            if (perf)
            {
                if (CM == null) CM = MethodInfo.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created);
            }

            var _startTime = DateTime.UtcNow;
            try
            {
                SuccessorEntry lstResults = new SuccessorEntry();
                SuccessorEntry lstTasks = new SuccessorEntry();
                List<string> lstWaitingTables = new List<string>();
                lock (Cache)
                {
                    SuccessorEntry lstObj;
                    if (!Cache.TryGetValue(Id, out lstObj))
                        return null;
                    lstTasks.UsageInfo = lstObj.UsageInfo;

                    // Finished jobs are taken out of the entry so each result is returned only
                    // once; running jobs stay, and their table names are remembered.
                    foreach (cSuccessorJob Entry in lstObj)
                    {
                        if (Entry.Finished)
                            lstResults.Add(Entry);
                        else
                        {
                            lstTasks.Add(Entry);
                            lstWaitingTables.AddRange(Entry.Tables);
                        }
                    }
                    foreach (cSuccessorJob Entry in lstResults)
                        lstObj.Remove(Entry);
                }
                lock (Cache)
                {
                    // With no running jobs left the entry is dropped, so a later call for this Id
                    // returns null.
                    if (lstTasks.Count == 0) Cache.Remove(Id);
                }
                // Example: finished A has T1, finished B has T1 and T2, and running C loads T3.
                // The result is A's data with B's T1 replacing A's, plus T2, plus T3 marked
                // IsIncomplete. Later jobs win on duplicate names.
                if (lstResults.Count > 0)
                {
                    cSuccessorJob RetVal = lstResults[0];
                    for (int i = 1; i < lstResults.Count; i++)
                    {
                        var res = lstResults[i];
                        if (res?.data?.Tables != null)
                        {
                            // A first job whose load failed has null Tables; a new dictionary lets
                            // the later jobs' tables still be merged in.
                            if (RetVal?.data != null && RetVal.data.Tables == null) RetVal.data.Tables = new Dictionary<string, cF4SDHealthCardRawData.cHealthCardTable>();
                            foreach (var Entry in res.data.Tables)
                            {
                                if (RetVal?.data?.Tables != null) RetVal.data.Tables[Entry.Key] = Entry.Value;
                            }
                        }
                    }
                    // Tables of running jobs are added as empty placeholders flagged IsIncomplete,
                    // overwriting any finished copy with the same name.
                    foreach (string Table in lstWaitingTables)
                    {
                        var tbl = new cF4SDHealthCardRawData.cHealthCardTable { Name = Table, IsIncomplete = true };
                        if (RetVal?.data?.Tables != null) RetVal.data.Tables[Table] = tbl;
                    }
                    // UsageInfo is read from lstTasks, which holds the value stored in the cache
                    // entry for this Id.
                    if (RetVal.data != null&&lstTasks.UsageInfo!=null)
                        cDataHistoryCollector.CorrectUsage(Collector, RetVal.data, lstTasks.UsageInfo);
                    return RetVal.data;
                }
                if (noAwait) return null;
                // Reached only when no job had finished; the array holds each running job's
                // wrapper task.
                Task<bool>[] arrTask = new Task<bool>[lstTasks.Count];
                for (int i = 0; i < lstTasks.Count; i++) arrTask[i] = lstTasks[i].task;

                // The wrapper tasks catch their own errors, so WhenAny completes when the first
                // job ends either way; the recursive call then collects that job.
                var tskFinished = await Task.WhenAny(arrTask);
                return await GetNextResult(Collector, Id, true, requestInfo, LogDeep + 1);
            }
            catch (Exception E)
            {
                cLogManager.LogException(E);
            }
            finally {
                if (perf) { 
                    cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime);
                }
                if (CM != null) cLogManager.LogMethodEnd(CM); 
            }
            return null;
        }
    }
}
