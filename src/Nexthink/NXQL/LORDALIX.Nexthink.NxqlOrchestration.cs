using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LORDALIX.HTTP;
using LORDALIX.Logging;
using LORDALIX.Security;

namespace LORDALIX.Nexthink.NXQL
{
    /// <summary>
    /// Automatic process organizer for NXQL queries
    /// Only one first job per Engine
    /// Respects all defined maximum job infos
    /// Works in multi-threaded context (also in async processings - for error proccessing here it switches to multithreading mode!)
    /// </summary>
    public class cNxqlOrchestration
    {
        /// <summary>
        /// Delegate for pre-, post- and error-procession methods
        /// </summary>
        /// <param name="Content"></param>
        /// <param name="Token"></param>
        /// <returns></returns>
        public delegate Task Processing(string Content, CancellationToken Token);

        /// <summary>
        /// Named used in logging output
        /// </summary>
        public string Name;
        /// <summary>
        /// Case-ID used in logging output
        /// </summary>
        public DateTime CaseID;
        /// <summary>
        /// Protocol deep used for logging
        /// </summary>
        public int ProtocolDeep = 6;
        /// <summary>
        /// Diabled only for debugging purposes - Timeouts could be risen
        /// </summary>
        public bool MultiThreading = true;
        /// <summary>
        /// Maximum of NXQL queries processed in parallel - default is 20
        /// </summary>
        public int MaxParallelQueries = 20;
        /// <summary>
        /// Maximum of NXQL queries on the same engine processed in parallel - default is 10
        /// </summary>
        public int MaxParallelQueriesPerEngine = 10;
        /// <summary>
        /// Maximum of pre-defined first jobs processed in parallel - default is 10
        /// </summary>
        public int MaxFirstJobs = 10;
        /// <summary>
        /// Time between two queries on the same engine (if no more pre-defined first job is available, 
        /// or maximum of first jobs or maximum parallel queryies per engine are reached)
        /// When pre-defined first jobs are available, they will be startes without any delay
        /// </summary>
        public int TimeBetweenQueriesPreEngine = 10;
        /// <summary>
        /// Timeout for NXQL queries in ms - default is now 20 sec
        /// </summary>
        public int NxqlTimeout = 20000;
        /// <summary>
        /// Option to create a first job for every engine, when the first job is not defined
        /// Running these first jobs will marshall engine IDs and cache them on the engine
        /// </summary>
        public bool AutoCreateFirstJob = false;

        /// <summary>
        /// Liste von NXQL-Jobs, welche verarbeitet werden müssen (inklusive aller Informationen, welches Post-Processing gemacht werden soll)
        /// </summary>
        readonly cNxqlJobList JobList = new cNxqlJobList();

        /// <summary>
        /// Liste mit parallelen Tasks, welche gerade laufen
        /// </summary>
        readonly List<cNxqlTaskEntry> TaskList = new List<cNxqlTaskEntry>();

        /// <summary>
        /// Start time of procession, used for timing calculations
        /// </summary>
        readonly DateTime Started = DateTime.UtcNow;

        /// <summary>
        /// List of engine already marked as having a first job to reduce redundant searchin in the job list
        /// </summary>
        readonly List<string> Engines = new List<string>();

        public cNxqlOrchestration(string Name)
        {
            this.Name = Name;
            CaseID = DateTime.UtcNow;
        }

        /// <summary>
        /// Adds a job using given data object
        /// </summary>
        /// <param name="JobData">Predefined job data</param>
        public void AddJob(iNxqlJobData JobData)
        {
            try
            {
                lock (JobList)
                {
                    bool FirstJob = false;
                    // Each engine gets one first job, created when its first job is added. The
                    // Engines list records that, so later jobs for the same engine are added as
                    // normal jobs.
                    if (!Engines.Contains(JobData.Engine))
                    {
                        // With AutoCreateFirstJob a separate query that returns no rows is queued
                        // ahead of the caller's job and becomes the first job. Otherwise the
                        // caller's own job for this engine is marked as the first job.
                        if (AutoCreateFirstJob)
                        { 
                            // The clone takes engine, login, format and timeout from the caller's
                            // job but leaves out its query. All handlers are cleared below, so the
                            // warm-up query never runs caller code.
                            cNxqlJobData FirstJobData = cNxqlJobData.Clone(JobData,false);
                            FirstJobData.Name = "AutomaticFirst";
                            FirstJobData.NxqlQuery = "(select id (from device )(limit 0))";
                            FirstJobData.PreProcessing = null;
                            FirstJobData.PostProcessing = null;
                            FirstJobData.ErrorProcessing = null;
                            cNxqlJobEntry FirstJobEntry = new cNxqlJobEntry(FirstJobData);
                            FirstJobEntry.FirstJob = true;
                            JobList.Add(FirstJobEntry);
                        } else FirstJob = true;
                        // The engine is recorded even when AutoCreateFirstJob is off, so only the
                        // first job added for an engine is ever marked FirstJob.
                        Engines.Add(JobData.Engine);
                    }
                    cNxqlJobEntry nxqlJob = new cNxqlJobEntry(JobData);
                    nxqlJob.FirstJob = FirstJob;
                    JobList.Add(nxqlJob);
                }
            }
            catch(Exception E)
            {
                // A failing add is only logged. The caller gets no exception and the job may be
                // missing.
                cLogManager.DefaultLogger.LogException(E);
            }
        }

        /// <summary>
        /// Adds a job using given parameters (can also be used outside Nexthink, therefore there is no direct Nexthink access)
        /// </summary>
        /// <param name="Name">Named used in logging output</param>
        /// <param name="Engine">Engine to use</param>
        /// <param name="NxqlQuery">NXQL query</param>
        /// <param name="Credential">Credential for login at engine</param>
        /// <param name="PostProcessing">Delegate for post procession (optional)</param>
        /// <param name="PreProcessing">Delegate for pre procession (optional)</param>
        /// <param name="ErrorProcessing">Delegate for error procession (optional)</param>
        /// <param name="Port">Port for login</param>
        /// <param name="Platform">Platform for login</param>
        /// <param name="Format">NXQL output format</param>
        /// <param name="Timeout">Timeout (ms) of the query - default is 20 Sec</param>
        public void AddJob(string Name, string Engine, string NxqlQuery, cCredential Credential, 
            Processing PostProcessing,
            Processing PreProcessing = null, Processing ErrorProcessing = null,
            string Port = "1671", cNXQL.Platform Platform = cNXQL.Platform.windows, cNXQL.Format Format = cNXQL.Format.csv, int Timeout = 20000)
        {
            cNxqlJobData nxqlJobData = new cNxqlJobData(Name)
            {
                Engine = Engine,
                Port = Port,
                Credential = Credential,
                NxqlQuery = NxqlQuery,
                HttpHelper = null,
                PostProcessing = PostProcessing,
                PreProcessing = PreProcessing,
                ErrorProcessing = ErrorProcessing,
                Platform = Platform,
                Format = Format,
                Timeout = Timeout
            };
            AddJob(nxqlJobData);
        }

        /// <summary>
        /// Returns an internal time value in ms (changes with external save as DateTime)
        /// </summary>
        /// <returns>Time since "Started"</returns>
        public double GetNowValue()
        {
            // All job timestamps use this scale. -1 on RunningSince or FinishedSince means the
            // event has not happened yet, so real values are always 0 or more.
            return (DateTime.UtcNow - Started).TotalMilliseconds;
        }

        /// <summary>
        /// Internal orchestration using startergy described above
        /// </summary>
        /// <returns>Job to run next</returns>
        public cNxqlJobEntry GetNextJob()
        {
            try
            {
                // The same lock on JobList guards TaskList, RunningSince and FinishedSince in
                // every method, so the scheduling decision sees a consistent snapshot.
                lock (JobList)
                {
                    // First mark engines, that don't need to be checked this time
                    if (TaskList.Count >= MaxParallelQueries) return null;
                    List<string> EngineToSkip = new List<string>();
                    // Count First Jobs
                    int FirstJobCount = 0;

                    // Running tasks are grouped by engine. An engine that has a first job running
                    // is skipped entirely, which keeps other queries off it until its warm-up has
                    // been started.
                    Dictionary<string, List<cNxqlTaskEntry>> EngineTasks = new Dictionary<string, List<cNxqlTaskEntry>>();
                    foreach (cNxqlTaskEntry Task in TaskList)
                    {
                        string E = Task.Job.JobData.Engine;
                        if (!EngineTasks.TryGetValue(E, out var TasksOnEngine))
                        {
                            TasksOnEngine = new List<cNxqlTaskEntry>();
                            EngineTasks.Add(E,TasksOnEngine);
                        }
                        TasksOnEngine.Add(Task);
                        if (Task.Job.FirstJob)
                        {
                            if (!EngineToSkip.Contains(E)) EngineToSkip.Add(E);
                            FirstJobCount++;
                        }
                    }

                    // Skip engines, which are on max paralles tasks
                    foreach(var KeyPair in EngineTasks)
                    {
                        // An engine already at MaxParallelQueriesPerEngine gets no new job in this
                        // call.
                        if (KeyPair.Value.Count >= MaxParallelQueriesPerEngine)
                            if (!EngineToSkip.Contains(KeyPair.Key))
                                EngineToSkip.Add(KeyPair.Key);
                    }

                    // Check for first jobs
                    if (FirstJobCount >= MaxFirstJobs)
                    {
                        foreach (cNxqlJobEntry NextJob in JobList)
                        {
                            if ((NextJob.FirstJob) && (NextJob.FinishedSince < 0))
                                if (!EngineToSkip.Contains(NextJob.JobData.Engine)) 
                                    EngineToSkip.Add(NextJob.JobData.Engine);
                        }
                    }
                    else
                    {
                        // Now search for first jobs
                        foreach (cNxqlJobEntry NextJob in JobList)
                        {
                            // Under the cap, the earliest pending first job is returned with no
                            // delay, ahead of all normal jobs.
                            if (NextJob.FirstJob)
                            {
                                if (NextJob.RunningSince < 0)
                                {
                                    NextJob.StartDelay = 0;
                                    return NextJob;
                                }
                            }
                        }
                    }

                    // Now check, if other jobs can run
                    foreach (cNxqlJobEntry NextJob in JobList)
                    {
                        // A job for an engine with nothing running starts at once. No spacing is
                        // needed because no recent start exists on that engine.
                        if (NextJob.RunningSince < 0)
                            if (!EngineToSkip.Contains(NextJob.JobData.Engine))
                            {
                                if (!EngineTasks.ContainsKey(NextJob.JobData.Engine))
                                {
                                    NextJob.StartDelay = 0;
                                    return NextJob;
                                }
                            }
                    }
                    // Now process others
                    double NowValue = GetNowValue();
                    string MinCountEngine;
                    do
                    {
                        MinCountEngine = null;
                        double MinCount = double.MaxValue;
                        double MinDelay = double.MaxValue;

                        foreach (var KeyPair in EngineTasks)
                        {
                            if (EngineToSkip.Contains(KeyPair.Key)) continue;
                            
                            // Check delay on this engine
                            double LastTaskTime = double.MinValue;
                            foreach (cNxqlTaskEntry TE in KeyPair.Value)
                                LastTaskTime = Math.Max(LastTaskTime, TE.Job.RunningSince);
                            LastTaskTime = LastTaskTime + TimeBetweenQueriesPreEngine - NowValue;
                            LastTaskTime = Math.Max(LastTaskTime, 0);

                            // An engine that is ready (wait 0) wins over any engine that must
                            // wait. Among ready engines the one with fewer running tasks wins.
                            // Among waiting engines the shortest wait wins.
                            if ((MinCountEngine == null)
                                || ((LastTaskTime > 0) && (MinDelay > 0) && (LastTaskTime < MinDelay))
                                || ((LastTaskTime <= 0) && ((MinDelay > 0) || (KeyPair.Value.Count < MinCount))))
                            {
                                MinCountEngine = KeyPair.Key;
                                MinCount = KeyPair.Value.Count;
                                MinDelay = LastTaskTime;
                            }
                        }
                        if (MinCountEngine != null)
                        {
                            foreach (cNxqlJobEntry NextJob in JobList)
                            {
                                if (NextJob.RunningSince < 0)
                                    if (NextJob.JobData.Engine == MinCountEngine)
                                    {
                                        // The wait is rounded up to whole ms, so 5.2 ms becomes 6
                                        // ms and the start is never early.
                                        NextJob.StartDelay = (int)Math.Ceiling(MinDelay);
                                        return NextJob;
                                    }
                            }
                            // Engine no longer valid, no job to start on it
                            EngineToSkip.Add(MinCountEngine);
                        }
                    } while (MinCountEngine != null);
               }
            }
            catch (Exception E)
            {
                cLogManager.DefaultLogger.LogException(E);
            }
            // Null means either that nothing may start now or that the scheduling failed and was
            // logged. The caller cannot tell these apart.
            return null;
        }

        /// <summary>
        /// Starts processing of NXQL queries
        /// Returns immidiately if MultiThreading is activated
        /// </summary>
        /// <param name="Token"></param>
        /// <returns></returns>
        public async Task ProcessAsync(CancellationToken Token)
        {
            // With MultiThreading the whole run is moved to the thread pool. In both modes errors
            // are logged, not rethrown.
            if (MultiThreading)
                await Task.Run(async () => {
                    try
                    {
                        await privProcessAsync(Token);
                    }
                    catch(Exception E)
                    {
                        cLogManager.DefaultLogger.LogException(E);
                    }
                });
            else
            {
                try
                {
                    await privProcessAsync(Token);
                }
                catch (Exception E)
                {
                    cLogManager.DefaultLogger.LogException(E);
                }
            }
        }
        async Task privProcessAsync(CancellationToken Token)
        {
            Task WaitTask = null;
            bool TasksFinished = false;
            // The outer loop runs until no task is running and no delay is pending. The inner loop
            // starts as many jobs as GetNextJob allows at this moment.
            do
            {
                bool NoMoreJobs = false;
                do
                {
                    // Look for a job to start, that is allowed to start
                    cNxqlJobEntry NextJob = GetNextJob();

                    // If no more jobs to do, stop here
                    if (NextJob == null) NoMoreJobs = true;
                    else 
                    {
                        // Wait for delay 
                        if (NextJob.StartDelay > 0)
                        {
                            // Only one delay is tracked at a time. A second delayed job ends the
                            // inner loop, and it is scheduled again after the next task or delay
                            // completes.
                            if (WaitTask == null)
                            {
                                // The delayed job is not marked as started. After the delay,
                                // GetNextJob works out the choice afresh, so the delay only wakes
                                // up the loop.
                                WaitTask = Task.Delay(NextJob.StartDelay);
                            }
                            else NoMoreJobs = true;
                        }
                        //Otherwise start the job
                        else
                        {
                            // The job is marked running right after its task is created. Otherwise
                            // the next GetNextJob call in this loop would return the same job
                            // again.
                            Task NextTask = ProcessNxqlJob(NextJob, Token);
                            cNxqlTaskEntry NextTaskEntry = new cNxqlTaskEntry()
                            {
                                task = NextTask,
                                Job = NextJob
                            };

                            lock (JobList)
                            {
                                TaskList.Add(NextTaskEntry);
                                NextJob.RunningSince = GetNowValue();
                            }
                        }
                    }
                }
                while (!NoMoreJobs);
                lock (JobList)
                { 
                    // When no task is running and no delay is pending, the run is complete. Jobs
                    // still listed at that point are ones GetNextJob never returned.
                    TasksFinished = (TaskList.Count == 0) && (WaitTask == null); 
                }
                if (!TasksFinished)
                { 
                    int TCount = TaskList.Count;
                    if (WaitTask != null) TCount++;
                    Task[] Tasks = new Task[TCount];
                    int ti = 0;
                    foreach (cNxqlTaskEntry TaskEntry in TaskList)
                        Tasks[ti++] = TaskEntry.task;
                    if (WaitTask != null)
                        Tasks[ti++] = WaitTask;

                    // The loop waits for either a finished query or the end of the delay, then
                    // tries again to start jobs.
                    Task TRes = await Task.WhenAny(Tasks);

                    if (TRes != null)
                    {
                        if (TRes == WaitTask)
                        {
                            // Clearing the delay allows a new one to be created on the next pass.
                            WaitTask = null;
                        }
                        else
                        {
                            int IndexT = -1;
                            for (int i=0;i< TaskList.Count;i++) 
                                if (TaskList[i].task == TRes) 
                                    IndexT = i;
                            if (IndexT>=0)
                            {
                                cNxqlTaskEntry TE = TaskList[IndexT];
                                lock (JobList)
                                { 
                                    // FinishedSince is set here too, once the whole task has
                                    // ended, after post or error processing. The earlier value
                                    // only marks the end of the query.
                                    TE.Job.FinishedSince = GetNowValue();
                                    TaskList.RemoveAt(IndexT);
                                }
                            }
                        }
                    }
                }
            } while (!TasksFinished);
        }
        /// <summary>
        /// The steps always run in the same order: pre-processing, then the query, then post or
        /// error processing. Handler failures never stop the job.
        /// </summary>
        async Task ProcessNxqlJob(cNxqlJobEntry NxqlJob, CancellationToken Token)
        {
            // Pre-processing gets null content. If it throws, the error is logged and the query
            // still runs.
            if (NxqlJob.JobData.PreProcessing!=null)
            {
                // Switch to MultiThreading mode, because this can take time
                if (MultiThreading) 
                    await Task.Run(async () => {
                        try
                        {
                            await NxqlJob.JobData.PreProcessing(null, Token);
                        }
                        catch (Exception E)
                        {
                            cLogManager.DefaultLogger.LogException(E);
                        }
                    });
                else
                {
                    try
                    {
                        await NxqlJob.JobData.PreProcessing(null, Token);
                    }
                    catch (Exception E)
                    {
                        cLogManager.DefaultLogger.LogException(E);
                    }
                }
            }
            lock (JobList)
            {
                // RunningSince is set again after pre-processing, so the spacing between queries
                // on an engine counts from the real query start, not from task creation.
                NxqlJob.RunningSince = GetNowValue();
            }
            cHttpResult Result;
            try
            {
                // Perform query
                DateTime StartTime = DateTime.UtcNow;
                string JN = "process NXQL query " + NxqlJob.JobData.Name + " on " + NxqlJob.JobData.Engine;
                if (cPerformanceLogger.IsActive)
                    cPerformanceLogger.LogPerformanceStart(ProtocolDeep, JN, Name, CaseID);
                // A job with a logged-in HttpHelper uses the orchestration-wide NxqlTimeout.
                // Engine, port and credential are then unused. Other jobs use their own Timeout.
                if (NxqlJob.JobData.HttpHelper != null)
                {
                    Result = await cNXQL.DoNxql(NxqlJob.JobData.HttpHelper, NxqlJob.JobData.NxqlQuery, Token, 
                        NxqlJob.JobData.Platform, NxqlJob.JobData.Format, false, NxqlTimeout);
                }
                else
                {
                    Result = await cNXQL.DoNxql(NxqlJob.JobData.Engine, NxqlJob.JobData.NxqlQuery, NxqlJob.JobData.Credential, Token,
                    NxqlJob.JobData.Port, NxqlJob.JobData.Platform, NxqlJob.JobData.Format, false, NxqlJob.JobData.Timeout);
                }
                if (cPerformanceLogger.IsActive)
                    cPerformanceLogger.LogPerformanceEnd(ProtocolDeep, JN, Name, CaseID, StartTime, 
                        Result.IsOk ? "success" : $"failed ({Result.Status}])");
            }
            catch (Exception E)
            {
                // An exception during the query becomes a failed result, so error processing still
                // runs with the exception message.
                Result = new cHttpResult()
                {
                    IsOk = false,
                    ReasonPhrase = "Exception : " + E.Message
                };
            }
            lock (JobList)
            {
                // Once FinishedSince is set, a finished first job no longer blocks its engine when
                // the first-job cap is reached.
                NxqlJob.FinishedSince = GetNowValue();
            }
            if (Result.IsOk)
            {
                if (NxqlJob.JobData.PostProcessing != null)
                {
                    if (MultiThreading)
                        await Task.Run(async () => 
                        { 
                            try 
                            { 
                                // Post-processing gets the raw result text. Its exceptions are
                                // discarded without logging.
                                await NxqlJob.JobData.PostProcessing(Result.Result, Token); 
                            } 
                            catch { } 
                        });
                    else
                    {
                        try 
                        { 
                            await NxqlJob.JobData.PostProcessing(Result.Result, Token); 
                        } 
                        catch { }
                    }
                }
            } else { 
                if (NxqlJob.JobData.ErrorProcessing != null)
                {
                    string Msg;
                    // The error handler gets the response body when there is one, otherwise the
                    // reason phrase, for example "Exception : ..." from a thrown query.
                    if (string.IsNullOrWhiteSpace(Result.Result))
                        Msg = Result.ReasonPhrase;
                    else Msg = Result.Result;
                    if (MultiThreading)
                        await Task.Run(async () =>
                        { 
                            try 
                            { 
                                // Exceptions from error processing are discarded without logging.
                                await NxqlJob.JobData.ErrorProcessing(Msg,Token); 
                            }
                            catch 
                            { }
                        });
                    else
                    {
                        try
                        {
                            await NxqlJob.JobData.ErrorProcessing(Msg, Token);
                        }
                        catch
                        { }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Given data of a NXQL job to process
    /// </summary>
    public class cNxqlJobData : iNxqlJobData
    {
        /// <summary>
        /// Name for job
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Engine to process the NXQL job
        /// </summary>
        public string Engine { get; set; }
        /// <summary>
        /// Port (default 1671)
        /// </summary>
        public string Port { get; set; } = "1671";
        /// <summary>
        /// Credentails to login in the engine
        /// </summary>
        public cCredential Credential { get; set; } = null;
        /// <summary>
        /// Logged in HTTP-Helper (instead of login information: Engine, Port, Credential)
        /// </summary>
        public cHttpHelper HttpHelper { get; set; } = null;
        /// <summary>
        /// The NXQL query
        /// </summary>
        public string NxqlQuery { get; set; } = null;
        /// <summary>
        /// Platform (windows or unix)
        /// </summary>
        public cNXQL.Platform Platform { get; set; } = cNXQL.Platform.windows;
        /// <summary>
        /// Format of the output (csv or json)
        /// </summary>
        public cNXQL.Format Format { get; set; } = cNXQL.Format.csv;
        /// <summary>
        /// Timeout for response in ms (if expired, sucess is false)- default ist 20 sec
        /// </summary>
        public int Timeout { get; set; } = 20000;
        /// <summary>
        /// Delegate to be started before the query is used
        /// </summary>
        public cNxqlOrchestration.Processing PreProcessing { get; set; } = null;
        /// <summary>
        /// Delegate to be started after a successfull query
        /// </summary>
        public cNxqlOrchestration.Processing PostProcessing { get; set; } = null;
        /// <summary>
        /// Delegate to be started after a failed query
        /// </summary>
        public cNxqlOrchestration.Processing ErrorProcessing { get; set; } = null;

        /// <summary>
        /// Creates a new object, that can be used in cNxqlOrchestration.AddJob
        /// </summary>
        /// <param name="Name"></param>
        public cNxqlJobData(string Name)
        {
            this.Name = Name;
        }
        /// <summary>
        /// Handlers and the HttpHelper are shared with the source job, not duplicated. With
        /// IncludeNxqlQuery false, the query stays null.
        /// </summary>
        public static cNxqlJobData Clone(iNxqlJobData JobData, bool IncludeNxqlQuery = true)
        {
            cNxqlJobData NewData =  new cNxqlJobData(JobData.Name)
            {
                Engine = JobData.Engine,
                Port = JobData.Port,
                Credential = JobData.Credential,
                HttpHelper = JobData.HttpHelper,
                Platform = JobData.Platform,
                Format = JobData.Format,
                Timeout = JobData.Timeout,
                PreProcessing = JobData.PreProcessing,
                PostProcessing = JobData.PostProcessing,
                ErrorProcessing = JobData.ErrorProcessing
            };
            if (IncludeNxqlQuery) NewData.NxqlQuery = JobData.NxqlQuery;
            return NewData;
        }
    }

    /// <summary>
    /// Internal object to process a NXQL query (total time from calling Start(processing) until after pos processing or error processing
    /// </summary>
    public class cNxqlJobEntry
    {
        /// <summary>
        /// Information about the NXQL job
        /// </summary>
        public iNxqlJobData JobData;

        /// <summary>
        /// Flag that is true if a processing with NXQL should be done as the first job in every engine 
        /// to cache engine ids before starting several jobs in parallel on the same engine with file marshalling
        /// (in this context there is only one first job allowed for every engine - 
        /// even if MaxParallelQueriesPerEngine is bigger than 1)
        /// </summary>
        public bool FirstJob;
        /// <summary>
        /// Internal time value when the job is started for inisitializing the start of query
        /// (time assures, that a minimum between two jobs on the same engine will not be underrated)
        /// </summary>
        public double RunningSince = -1;
        /// <summary>
        /// Internal time value, when error-, post- or pre-processing have been completed
        /// May be used to stop or start other jobs waiting or not started
        /// </summary>
        public double FinishedSince = -1;
        /// <summary>
        /// Delay in ms before task will be started (only calculated when used in in cNxqlOrchestraiton 
        /// to optimize waiting time before new jobs can start)
        /// </summary>
        public int StartDelay = 0;

        /// <summary>
        /// Creates a new object
        /// </summary>
        /// <param name="JobData">NXQL and login information to process the NXQL query</param>
        public cNxqlJobEntry(iNxqlJobData JobData)
        {
            this.JobData = JobData;
            CaseID = DateTime.UtcNow;

        }

        /// <summary>
        /// Case-ID for Logging
        /// </summary>
        public DateTime CaseID;
    }

    /// <summary>
    /// The instance also serves as the lock object for all shared scheduling state in the
    /// orchestration.
    /// </summary>
    class cNxqlJobList : List<cNxqlJobEntry>
    {
    }

    /// <summary>
    /// Object containing a NXQL job entry and it's task
    /// </summary>
    public class cNxqlTaskEntry
    {
        /// <summary>
        /// The task to check for completion
        /// </summary>
        public Task task;
        /// <summary>
        /// The pending NXQL job
        /// </summary>
        public cNxqlJobEntry Job;
    }
}
