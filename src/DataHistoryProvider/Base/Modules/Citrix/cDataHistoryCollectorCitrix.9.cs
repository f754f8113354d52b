/*
 * Fetches Citrix session tables and appends them to a caller-supplied returnTables list through
 * partial extension hooks. The client-machine hook first checks the Sessions table in returnTables
 * for two metric columns. If either is missing, it hands off to the user-data extension. Otherwise
 * it starts seven session fetches at once, blocks until all finish, and merges them into
 * returnTables by table name. Six of those fetches come from Load methods that link ten
 * session-detail tables to their parent on three shared columns. Each session-detail hook runs a
 * single metrics fetch bounded by MaxAge, waits for it, and appends every table it returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

using LORDALIX.FASD.Base;
using SysaRo.DataSources;
using static LORDALIX.DataHistoryProvider.Base.cVariableCollection;
using static LORDALIX.DataHistoryProvider.Base.cDataHistoryConfigColumnBase;
using static LORDALIX.FASD.Base.cFormatterMDI6;
using static LORDALIX.FASD.Base.cF4SDHealthCardRawData;
using System.Threading;

namespace LORDALIX.DataHistoryProvider.Base.Modules.Citrix
{
   public partial class cDataHistoryCollectorCitrix : cDataHistoryCollectorModule, ISearchResultRelationProvider
   {


      /// <summary>
      /// Fetches the session tables for session.Id under the tenant taken from userIds. Any table
      /// whose name is one of the ten session-detail names then gets its parent relations replaced
      /// by three keys: user object id, session object id and UTC timestamp. Tables with other
      /// names keep their ParentRelations unchanged. The returned list holds the same table objects
      /// the fetch produced, in the same order.
      /// </summary>
      private async Task<List<cHealthCardTable>> LoadSessionWanLatecyAsync(cF4sdConnectorIds session, cF4sdConnectorIds userIds, cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token)
      {
         // Session id and tenant come from two separate id objects; the client-machine hook passes
         // one object for both.
         List<cHealthCardTable> fixedTables = await GetSessionAsync(session.Id, userIds.citrixTenantId, requestInfo, LogDeep + 1, Token);

         // Matching is by exact, case-sensitive name, since HashSet<string> uses the default
         // ordinal string comparer.
         HashSet<String> citrixTableNames = new HashSet<string> { constTableNameSessionDetailsInputFps, constTableNameSessionDetailsOutputFps,
            constTableNameSessionDetailsIcaRttMS, constTableNameSessionDetailsIcaLatency,constTableNameSessionDetailsClientL7Latency, constTableNameSessionDetailsServerL7Latency,
             constTableNameSessionDetailsWanLatency, constTableNameSessionDetailsDcLatency,constTableNameSessionDetailsInputBandwidthUsed,constTableNameSessionDetailsOutputBandwidthUsed } ;

         // Each key names the same column on the parent and child side, so the join columns are
         // identical on both ends.
         var relationKeys = new List<cRelationKey> {
            new cRelationKey { ColumnNameParent = cDataHistoryConfigColumn.constColumnUserObjectId, ColumnNameChild = cDataHistoryConfigColumn.constColumnUserObjectId },
            new cRelationKey { ColumnNameParent = cDataHistoryConfigColumn.constColumnSessionObjectId, ColumnNameChild = cDataHistoryConfigColumn.constColumnSessionObjectId },
            new cRelationKey { ColumnNameParent = cDataHistoryConfigColumn.constColumnTimestampUTC, ColumnNameChild = cDataHistoryConfigColumn.constColumnTimestampUTC },
         };
         // Mutates the fetched tables in place; no table is added or removed, so the count equals
         // what GetSessionAsync returned.
         fixedTables.ForEach(t =>
         {
            if (citrixTableNames.Contains(t.TableName))
            {
               // Every matching table receives the same list instance, so changing it through one
               // table changes it for all of this call. Each call builds its own list.
               t.ParentRelations = relationKeys;
            }
         });
         return fixedTables;
      }

      /// <summary>
      /// A pass-through to the metrics fetch. Unlike the other Load methods it forwards MaxAge and
      /// sets no parent relations, so tables keep whatever relations the fetch gave them.
      /// </summary>
      private async Task<List<cHealthCardTable>> LoadSessionMetricsAsync(cF4sdConnectorIds session, cF4sdConnectorIds userIds, cF4sdWebRequestInfo requestInfo, int MaxAge, int LogDeep, CancellationToken Token)
      {
         return await GetSessionMetricsAsync(session.Id, userIds.citrixTenantId, requestInfo, MaxAge, LogDeep + 1, Token);
      }

      /// <summary>
      /// Runs the same steps as the WAN latency loader. The fetch, the ten-name set and the keys
      /// are identical, so the result depends only on the arguments, not on which loader is called.
      /// </summary>
      private async Task<List<cHealthCardTable>> LoadSessionIcaLatencyAsync(cF4sdConnectorIds session, cF4sdConnectorIds userIds, cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token)
      {
         List<cHealthCardTable> fixedTables = await GetSessionAsync(session.Id, userIds.citrixTenantId, requestInfo, LogDeep + 1, Token);


         // The same ten names as the WAN latency loader; keep these sets in step, or tables would
         // link under one loader and not another.
         HashSet<String> citrixTableNames = new HashSet<string> { constTableNameSessionDetailsInputFps, constTableNameSessionDetailsOutputFps,
            constTableNameSessionDetailsIcaRttMS, constTableNameSessionDetailsIcaLatency,constTableNameSessionDetailsClientL7Latency, constTableNameSessionDetailsServerL7Latency,
             constTableNameSessionDetailsWanLatency, constTableNameSessionDetailsDcLatency,constTableNameSessionDetailsInputBandwidthUsed,constTableNameSessionDetailsOutputBandwidthUsed } ;

         var relationKeys = new List<cRelationKey> {
            new cRelationKey { ColumnNameParent = cDataHistoryConfigColumn.constColumnUserObjectId, ColumnNameChild = cDataHistoryConfigColumn.constColumnUserObjectId },
            new cRelationKey { ColumnNameParent = cDataHistoryConfigColumn.constColumnSessionObjectId, ColumnNameChild = cDataHistoryConfigColumn.constColumnSessionObjectId },
            new cRelationKey { ColumnNameParent = cDataHistoryConfigColumn.constColumnTimestampUTC, ColumnNameChild = cDataHistoryConfigColumn.constColumnTimestampUTC },
         };
         fixedTables.ForEach(t =>
         {
            if (citrixTableNames.Contains(t.TableName))
            {
               t.ParentRelations = relationKeys;
            }
         });
         return fixedTables;
      }

      /// <summary>
      /// Identical in effect to the WAN and ICA latency loaders: one session fetch, then parent
      /// relations set on the ten named tables.
      /// </summary>
      private async Task<List<cHealthCardTable>> LoadSessionClientL7LatencyAsync(cF4sdConnectorIds session, cF4sdConnectorIds userIds, cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token)
      {
         List<cHealthCardTable> fixedTables = await GetSessionAsync(session.Id, userIds.citrixTenantId, requestInfo, LogDeep + 1, Token);


         HashSet<String> citrixTableNames = new HashSet<string> { constTableNameSessionDetailsInputFps, constTableNameSessionDetailsOutputFps,
            constTableNameSessionDetailsIcaRttMS, constTableNameSessionDetailsIcaLatency,constTableNameSessionDetailsClientL7Latency, constTableNameSessionDetailsServerL7Latency,
             constTableNameSessionDetailsWanLatency, constTableNameSessionDetailsDcLatency,constTableNameSessionDetailsInputBandwidthUsed,constTableNameSessionDetailsOutputBandwidthUsed } ;

         var relationKeys = new List<cRelationKey> {
            new cRelationKey { ColumnNameParent = cDataHistoryConfigColumn.constColumnUserObjectId, ColumnNameChild = cDataHistoryConfigColumn.constColumnUserObjectId },
            new cRelationKey { ColumnNameParent = cDataHistoryConfigColumn.constColumnSessionObjectId, ColumnNameChild = cDataHistoryConfigColumn.constColumnSessionObjectId },
            new cRelationKey { ColumnNameParent = cDataHistoryConfigColumn.constColumnTimestampUTC, ColumnNameChild = cDataHistoryConfigColumn.constColumnTimestampUTC },
         };
         fixedTables.ForEach(t =>
         {
            if (citrixTableNames.Contains(t.TableName))
            {
               t.ParentRelations = relationKeys;
            }
         });
         return fixedTables;
      }

      /// <summary>
      /// Same fetch and relation step as the loaders above. Its output is interchangeable with
      /// theirs for the same id, tenant and request.
      /// </summary>
      private async Task<List<cHealthCardTable>> LoadSessionServerL7LatencyAsync(cF4sdConnectorIds session, cF4sdConnectorIds userIds, cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token)
      {
         List<cHealthCardTable> fixedTables = await GetSessionAsync(session.Id, userIds.citrixTenantId, requestInfo, LogDeep + 1, Token);


         HashSet<String> citrixTableNames = new HashSet<string> { constTableNameSessionDetailsInputFps, constTableNameSessionDetailsOutputFps,
            constTableNameSessionDetailsIcaRttMS, constTableNameSessionDetailsIcaLatency,constTableNameSessionDetailsClientL7Latency, constTableNameSessionDetailsServerL7Latency,
             constTableNameSessionDetailsWanLatency, constTableNameSessionDetailsDcLatency,constTableNameSessionDetailsInputBandwidthUsed,constTableNameSessionDetailsOutputBandwidthUsed } ;

         var relationKeys = new List<cRelationKey> {
            new cRelationKey { ColumnNameParent = cDataHistoryConfigColumn.constColumnUserObjectId, ColumnNameChild = cDataHistoryConfigColumn.constColumnUserObjectId },
            new cRelationKey { ColumnNameParent = cDataHistoryConfigColumn.constColumnSessionObjectId, ColumnNameChild = cDataHistoryConfigColumn.constColumnSessionObjectId },
            new cRelationKey { ColumnNameParent = cDataHistoryConfigColumn.constColumnTimestampUTC, ColumnNameChild = cDataHistoryConfigColumn.constColumnTimestampUTC },
         };

         // Only tables named in the set are touched; a fetched table named anything else passes
         // through with its original relations.
         fixedTables.ForEach(t =>
         {
            if (citrixTableNames.Contains(t.TableName))
            {
               t.ParentRelations = relationKeys;
            }
         });
         return fixedTables;
      }

      /// <summary>
      /// Same fetch and relation step as the other session loaders, reached here for the input
      /// bandwidth slot of the client-machine merge.
      /// </summary>
      private async Task<List<cHealthCardTable>> LoadSessionInputBandwidthUsedAsync( cF4sdConnectorIds session, cF4sdConnectorIds userIds,cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token)
      {
         
         List<cHealthCardTable> fixedTables = await GetSessionAsync(session.Id, userIds.citrixTenantId, requestInfo, LogDeep + 1, Token);
         

         HashSet<String> citrixTableNames = new HashSet<string> { constTableNameSessionDetailsInputFps, constTableNameSessionDetailsOutputFps,
            constTableNameSessionDetailsIcaRttMS, constTableNameSessionDetailsIcaLatency,constTableNameSessionDetailsClientL7Latency, constTableNameSessionDetailsServerL7Latency,
             constTableNameSessionDetailsWanLatency, constTableNameSessionDetailsDcLatency,constTableNameSessionDetailsInputBandwidthUsed,constTableNameSessionDetailsOutputBandwidthUsed } ;

         var relationKeys = new List<cRelationKey> {
            new cRelationKey { ColumnNameParent = cDataHistoryConfigColumn.constColumnUserObjectId, ColumnNameChild = cDataHistoryConfigColumn.constColumnUserObjectId },
            new cRelationKey { ColumnNameParent = cDataHistoryConfigColumn.constColumnSessionObjectId, ColumnNameChild = cDataHistoryConfigColumn.constColumnSessionObjectId },
            new cRelationKey { ColumnNameParent = cDataHistoryConfigColumn.constColumnTimestampUTC, ColumnNameChild = cDataHistoryConfigColumn.constColumnTimestampUTC },
         };
         fixedTables.ForEach(t =>
         {
            if (citrixTableNames.Contains(t.TableName))
            {
               t.ParentRelations = relationKeys;
            }
         });
         return fixedTables;
      }

      /// <summary>
      /// Same fetch and relation step as the other session loaders; its tables are appended last in
      /// the client-machine merge.
      /// </summary>
      private async Task<List<cHealthCardTable>> LoadSessionOutputBandwidthUsedAsync(cF4sdConnectorIds session, cF4sdConnectorIds userIds, cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token)
      {
         List<cHealthCardTable> fixedTables = await GetSessionAsync(session.Id, userIds.citrixTenantId, requestInfo, LogDeep + 1, Token);

         HashSet<String> citrixTableNames = new HashSet<string> { constTableNameSessionDetailsInputFps, constTableNameSessionDetailsOutputFps,
            constTableNameSessionDetailsIcaRttMS, constTableNameSessionDetailsIcaLatency,constTableNameSessionDetailsClientL7Latency, constTableNameSessionDetailsServerL7Latency,
             constTableNameSessionDetailsWanLatency, constTableNameSessionDetailsDcLatency,constTableNameSessionDetailsInputBandwidthUsed,constTableNameSessionDetailsOutputBandwidthUsed } ;

         var relationKeys = new List<cRelationKey> {
            new cRelationKey { ColumnNameParent = cDataHistoryConfigColumn.constColumnUserObjectId, ColumnNameChild = cDataHistoryConfigColumn.constColumnUserObjectId },
            new cRelationKey { ColumnNameParent = cDataHistoryConfigColumn.constColumnSessionObjectId, ColumnNameChild = cDataHistoryConfigColumn.constColumnSessionObjectId },
            new cRelationKey { ColumnNameParent = cDataHistoryConfigColumn.constColumnTimestampUTC, ColumnNameChild = cDataHistoryConfigColumn.constColumnTimestampUTC },
         };

         // In the client-machine merge this list is added last, so its tables survive only for
         // names no earlier list supplied.
         fixedTables.ForEach(t =>
         {
            if (citrixTableNames.Contains(t.TableName))
            {
               t.ParentRelations = relationKeys;
            }
         });
         return fixedTables;
      }
   }

   #region Tables

   partial class cDataHistoryCollectorCitrix
   {
      #region UserDetails

      // Add table methods extention below
      partial void AddClientMachineTableExtention(cF4sdConnectorIds id, cF4sdWebRequestInfo requestInfo, int MaxAge, int LogDeep, CancellationToken Token, List<cHealthCardTable> returnTables)
      {
         // If returnTables has no Sessions table, the ?. yields null for that side, so the test is
         // true and the early path is taken. SingleOrDefault throws InvalidOperationException if
         // two tables share the Sessions name or two columns match one hash ref. Example: a
         // Sessions table holds the WAN latency column but not the output bandwidth column. The
         // second side is then null, so the method returns early.
         if (returnTables.SingleOrDefault(x => x.TableName == constTableNameSessions)?.FixedColumns.SingleOrDefault(y => y.DefinitionHashRef == cHealthCardTableDefinitionHashRef.Create(eLocalTableDefinitionHashRefs.SessionDetailsWanLatencyColumn)) == null
         || returnTables.SingleOrDefault(x => x.TableName == constTableNameSessions)?.FixedColumns.SingleOrDefault(y => y.DefinitionHashRef == cHealthCardTableDefinitionHashRef.Create(eLocalTableDefinitionHashRefs.SessionDetailsOutputBandwidthUsedColumn)) == null)
         {
            // No metrics --> no need for request
            AddUserDataExtention(id, LogDeep, null, returnTables);
            // Skips every session fetch below, so returnTables gets only what the user-data
            // extension adds.
            return;
         }

         // The tasks are started without awaiting, so all seven fetches run concurrently. The same
         // id object serves as both session and user ids.
         var tskSessionWanLatencyCol = LoadSessionWanLatecyAsync(id, id, requestInfo, LogDeep, Token);

         var tskSessionOutputBandwidthUsed = LoadSessionOutputBandwidthUsedAsync(id, id, requestInfo, LogDeep, Token);

         // A direct fetch whose tables keep the relations GetSessionAsync gave them; none of the
         // ten-name relation keys are applied here.
         var tskSessionAsync = GetSessionAsync(id.Id, id.citrixTenantId, requestInfo, LogDeep, Token);

         var tskSessionIcaLatency = LoadSessionIcaLatencyAsync(id, id, requestInfo, LogDeep, Token);

         var tskSessionClientL7Latency = LoadSessionClientL7LatencyAsync(id, id, requestInfo, LogDeep, Token);

         var tskSessionServerL7Latency = LoadSessionServerL7LatencyAsync(id, id, requestInfo, LogDeep, Token);

         var tskSessionInputBandwidthUsed = LoadSessionInputBandwidthUsedAsync(id, id, requestInfo, LogDeep, Token);

         // Blocks the calling thread until all seven finish. If any task faults or is canceled,
         // WaitAll throws AggregateException. Nothing from any task is then added, since every
         // AddRange comes after this line.
         Task.WaitAll(tskSessionWanLatencyCol, tskSessionAsync, tskSessionIcaLatency, tskSessionClientL7Latency, tskSessionServerL7Latency, tskSessionInputBandwidthUsed, tskSessionOutputBandwidthUsed);

         // The first AddRange call that supplies a table name sets its place in returnTables;
         // later calls skip names already added here. The Result reads cannot block here because
         // WaitAll has already completed every task.
         var addedTableNames = new HashSet<string>();
         // The predicate runs once per table as AddRange enumerates, so a repeated name inside one
         // list is dropped too. The set starts empty, so tables already in returnTables before
         // this call are not checked against it.
         returnTables.AddRange(tskSessionWanLatencyCol.Result.Where(t => addedTableNames.Add(t.TableName)));

         returnTables.AddRange(tskSessionIcaLatency.Result.Where(t => addedTableNames.Add(t.TableName)));

         returnTables.AddRange(tskSessionClientL7Latency.Result.Where(t => addedTableNames.Add(t.TableName)));

         returnTables.AddRange(tskSessionServerL7Latency.Result.Where(t => addedTableNames.Add(t.TableName)));

         // The direct fetch comes after four loader results. For any name those lists already
         // supplied, the kept copy is the one with the relation keys set. Only names absent from
         // them come through from here.
         returnTables.AddRange(tskSessionAsync.Result.Where(t => addedTableNames.Add(t.TableName)));

         returnTables.AddRange(tskSessionInputBandwidthUsed.Result.Where(t => addedTableNames.Add(t.TableName)));

         returnTables.AddRange(tskSessionOutputBandwidthUsed.Result.Where(t => addedTableNames.Add(t.TableName)));
      }
      #endregion

      #region SessionDetails

      // Add table methods extention below
      partial void AddSessionDetailsIcaRttMSTableExtention(cF4sdConnectorIds id, cF4sdWebRequestInfo requestInfo, int MaxAge, int LogDeep, CancellationToken Token, List<cHealthCardTable> returnTables)
      {
         // Each session-detail hook fetches metrics once and appends the whole result with no name
         // check. If two of these hooks fill the same list, the same table names can appear twice.
         var tskSessionInputFps = LoadSessionMetricsAsync(id, id, requestInfo, MaxAge, LogDeep, Token);
         // WaitAll on one task blocks until it ends. A fault surfaces as AggregateException
         // wrapping the original exception rather than the exception itself.
         Task.WaitAll(tskSessionInputFps);

         returnTables.AddRange(tskSessionInputFps.Result);
      }

      /// <summary>
      /// The variable name differs, but the call is the same metrics fetch with the same arguments
      /// as the ICA RTT hook.
      /// </summary>
      partial void AddSessionDetailsIcaLatencyTableExtention(cF4sdConnectorIds id, cF4sdWebRequestInfo requestInfo, int MaxAge, int LogDeep, CancellationToken Token, List<cHealthCardTable> returnTables)
      {
         var tskSessionOutputFps = LoadSessionMetricsAsync(id, id, requestInfo, MaxAge, LogDeep, Token);
         Task.WaitAll(tskSessionOutputFps);
         returnTables.AddRange(tskSessionOutputFps.Result);
      }

      /// <summary>
      /// Same single metrics fetch, wait and append; the table name in the hook does not change
      /// what is requested.
      /// </summary>
      partial void AddSessionDetailsClientL7LatencyTableExtention(cF4sdConnectorIds id, cF4sdWebRequestInfo requestInfo, int MaxAge, int LogDeep, CancellationToken Token, List<cHealthCardTable> returnTables)
      {
         var tskSessionMetrics = LoadSessionMetricsAsync(id, id, requestInfo, MaxAge, LogDeep, Token);
         Task.WaitAll(tskSessionMetrics);
         returnTables.AddRange(tskSessionMetrics.Result);

      }

      /// <summary>
      /// Same metrics fetch as the other session-detail hooks, so its appended tables match theirs
      /// for equal arguments.
      /// </summary>
      partial void AddSessionDetailsServerL7LatencyTableExtention(cF4sdConnectorIds id, cF4sdWebRequestInfo requestInfo, int MaxAge, int LogDeep, CancellationToken Token, List<cHealthCardTable> returnTables)
      {
         var tskSessionMetrics = LoadSessionMetricsAsync(id, id, requestInfo, MaxAge, LogDeep, Token);
         Task.WaitAll(tskSessionMetrics);
         returnTables.AddRange(tskSessionMetrics.Result);

      }

      /// <summary>
      /// Unlike the client-machine path, this hook uses the metrics fetch with MaxAge rather than
      /// the session fetch, and sets no parent relations.
      /// </summary>
      partial void AddSessionDetailsInputBandwidthUsedTableExtention(cF4sdConnectorIds id, cF4sdWebRequestInfo requestInfo, int MaxAge, int LogDeep, CancellationToken Token, List<cHealthCardTable> returnTables)
      {
         var tskSessionMetrics = LoadSessionMetricsAsync(id, id, requestInfo, MaxAge, LogDeep, Token);
         Task.WaitAll(tskSessionMetrics);
         returnTables.AddRange(tskSessionMetrics.Result);

      }

      /// <summary>
      /// Same metrics fetch, wait and unchecked append as the hooks above.
      /// </summary>
      partial void AddSessionDetailsOutputBandwidthUsedTableExtention(cF4sdConnectorIds id, cF4sdWebRequestInfo requestInfo, int MaxAge, int LogDeep, CancellationToken Token, List<cHealthCardTable> returnTables)
      {
         var tskSessionMetrics = LoadSessionMetricsAsync(id, id, requestInfo, MaxAge, LogDeep, Token);
         Task.WaitAll(tskSessionMetrics);
         returnTables.AddRange(tskSessionMetrics.Result);
      }

      /// <summary>
      /// Same metrics fetch; there is no matching Load method or ten-name entry for available
      /// bandwidth, so only this hook covers it.
      /// </summary>
      partial void AddSessionDetailsOutputBandwidthAvailableTableExtention(cF4sdConnectorIds id, cF4sdWebRequestInfo requestInfo, int MaxAge, int LogDeep, CancellationToken Token, List<cHealthCardTable> returnTables)
      {
         var tskSessionMetrics = LoadSessionMetricsAsync(id, id, requestInfo, MaxAge, LogDeep, Token);
         Task.WaitAll(tskSessionMetrics);
         returnTables.AddRange(tskSessionMetrics.Result);

      }

      /// <summary>
      /// Same metrics fetch, wait and append, shared with the input and output FPS hooks below.
      /// </summary>
      partial void AddSessionDetailsFpsTableExtention(cF4sdConnectorIds id, cF4sdWebRequestInfo requestInfo, int MaxAge, int LogDeep, CancellationToken Token, List<cHealthCardTable> returnTables)
      {
         var tskSessionMetrics = LoadSessionMetricsAsync(id, id, requestInfo, MaxAge, LogDeep, Token);
         Task.WaitAll(tskSessionMetrics);
         returnTables.AddRange(tskSessionMetrics.Result);
      }

      /// <summary>
      /// Same single metrics fetch as the FPS hook above; the input and output distinction is not
      /// passed to the call.
      /// </summary>
      partial void AddSessionDetailsInputFpsTableExtention(cF4sdConnectorIds id, cF4sdWebRequestInfo requestInfo, int MaxAge, int LogDeep, CancellationToken Token, List<cHealthCardTable> returnTables)
      {
         var tskSessionMetrics = LoadSessionMetricsAsync(id, id, requestInfo, MaxAge, LogDeep, Token);
         Task.WaitAll(tskSessionMetrics);
         returnTables.AddRange(tskSessionMetrics.Result);
      }

      /// <summary>
      /// Same metrics fetch and unchecked append as the input FPS hook.
      /// </summary>
      partial void AddSessionDetailsOutputFpsTableExtention(cF4sdConnectorIds id, cF4sdWebRequestInfo requestInfo, int MaxAge, int LogDeep, CancellationToken Token, List<cHealthCardTable> returnTables)
      {
         var tskSessionMetrics = LoadSessionMetricsAsync(id, id, requestInfo, MaxAge, LogDeep, Token);
         Task.WaitAll(tskSessionMetrics);
         returnTables.AddRange(tskSessionMetrics.Result);
      }

      /// <summary>
      /// Same metrics fetch; this hook does not use the WAN latency loader, so its tables get no
      /// relation keys from this file.
      /// </summary>
      partial void AddSessionDetailsWanLatencyTableExtention(cF4sdConnectorIds id, cF4sdWebRequestInfo requestInfo, int MaxAge, int LogDeep, CancellationToken Token, List<cHealthCardTable> returnTables)
      {
         var tskSessionMetrics = LoadSessionMetricsAsync(id, id, requestInfo, MaxAge, LogDeep, Token);
         Task.WaitAll(tskSessionMetrics);
         returnTables.AddRange(tskSessionMetrics.Result);

      }
      /// <summary>
      /// Same metrics fetch, wait and append. DC latency is among the ten linked names only on the
      /// client-machine path, not here.
      /// </summary>
      partial void AddSessionDetailsDcLatencyTableExtention(cF4sdConnectorIds id, cF4sdWebRequestInfo requestInfo, int MaxAge, int LogDeep, CancellationToken Token, List<cHealthCardTable> returnTables)
      {
         var tskSessionMetrics = LoadSessionMetricsAsync(id, id, requestInfo, MaxAge, LogDeep, Token);
         Task.WaitAll(tskSessionMetrics);
         returnTables.AddRange(tskSessionMetrics.Result);

      }

      #endregion

   }

   #endregion
}
