/*
 * Caches external tokens in memory by user id and token type, backed by a database table.
 * LoadAsync rebuilds the cache from the database: it asks the collector to check each token that
 * is still valid and writes back those the collector reports with a positive result. SetAsync
 * writes a token to the database and then to the cache, and GetAsync hands out a copy of a cached,
 * unexpired token. DoCleanup, also run by a 15-minute timer, drops expired tokens from memory and
 * the database. Lookups and changes to the dictionary happen while holding one static semaphore
 * shared by all instances. Secrets of long-lifetime token types stay encoded in memory and are
 * decoded only in the copies handed out; other types are held decoded and encoded when written.
 */
using LORDALIX.FASD.Base;
using LORDALIX.Logging;
using LORDALIX.Security;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace LORDALIX.DataHistoryProvider
{
    public class cDataHistoryCollectorTokenCache
    {
        /// <summary>
        /// Field order matches the columns LoadAsync reads: id, type, name, name2, secret,
        /// validUntil, renewUntil, IdRemote.
        /// </summary>
        public class cTokenInfo
        {
            public Guid id;
            public cF4SDTokenRegistration.enumTokenType type;
            public string name;
            public string name2;
            public string secret;
            public DateTime validUntil;
            public DateTime renewUntil;
            public string IdRemote;

            /// <summary>
            /// Requires a non-empty id and at least five minutes of validity left. For example, at
            /// 12:00 a token valid until 12:04 fails, while one valid until 12:06 passes. Only
            /// LoadAsync uses this margin; GetAsync checks plain expiry.
            /// </summary>
            public bool IsValid()
            {
                if (id == Guid.Empty) return false;
                if (validUntil < DateTime.UtcNow + TimeSpan.FromMinutes(5)) return false;
                return true;
            }
            /// <summary>
            /// Callers get a separate object, so changing its fields does not touch the cached
            /// entry; for long-lifetime types the encoded cached secret is decoded here.
            /// </summary>
            public cTokenInfo GetNewInstance()
            {
                string _secDec = secret;
                if (HasTokenTypeLongLifetime(type))
                    _secDec = cSecurePassword.Instance.Decode(secret);
                cTokenInfo _new = new cTokenInfo()
                {
                    id = id,
                    type = type,
                    name = name,
                    name2 = name2,
                    secret = _secDec,
                    validUntil = validUntil,
                    renewUntil = renewUntil,
                    IdRemote = IdRemote,
                };
                return _new;
            }
        }

        /// <summary>
        /// 15 × 60 × 1000 = 900000 ms, used both as the first delay and as the period.
        /// </summary>
        private const int timerCleanupInterval = 15 * 60 * 1000;  // 15 minutes
        private Timer cleanupTimer = null;

        /// <summary>
        /// Only M42Api counts as long-lifetime; this decides whether a secret is held encoded or
        /// decoded in memory.
        /// </summary>
        private static bool HasTokenTypeLongLifetime(cF4SDTokenRegistration.enumTokenType tokenType)
        {
            switch (tokenType)
            {
                case cF4SDTokenRegistration.enumTokenType.M42Api: return true;
                default: return false;
            }
        }
        private cDataHistoryCollector Collector = null;
        public cDataHistoryCollectorTokenCache(cDataHistoryCollector Collector, cF4sdWebRequestInfo requestInfo, int LogDeep)
        {
            this.Collector = Collector;

            // Timer callbacks return void, so this lambda runs as async void; DoCleanup catches
            // its own exceptions. The first tick comes 15 minutes after construction, using the
            // requestInfo captured here.
            cleanupTimer = new Timer(async (x) => 
                await DoCleanup(requestInfo, 0),
                    null,
                    timerCleanupInterval,
                    timerCleanupInterval);
        }

        /// <summary>
        /// Outer key is the user id, inner key the token type. It stays null until LoadAsync runs,
        /// and the other methods treat null as not loaded: privInsert returns false, GetAsync
        /// returns null and DoCleanup returns at once.
        /// </summary>
        private Dictionary<Guid, Dictionary<cF4SDTokenRegistration.enumTokenType, cTokenInfo>>
            dicToken = null;

        /// <summary>
        /// Creates the per-user dictionary on demand. With overwite false an existing entry for the
        /// same type is kept and false is returned; with true it is replaced. Callers hold the
        /// semaphore. For example, two rows with the same id and type during a load: the first is
        /// inserted and the second is refused.
        /// </summary>
        private bool privInsert(cTokenInfo info, bool overwite)
        {
            if (dicToken == null) return false;

            if (!dicToken.
                    TryGetValue(info.id, out Dictionary<cF4SDTokenRegistration.enumTokenType, cTokenInfo> _cache))
            {
                _cache = new Dictionary<cF4SDTokenRegistration.enumTokenType, cTokenInfo>();
                dicToken.Add(info.id, _cache);
            }

            if (!overwite && _cache.ContainsKey(info.type))
            {
                // we ignore this, as existing entries should be newer
                return false;
            }
            _cache[info.type] = info;
            return true;
        }

        public async Task LoadAsync(cDbConnection DbConn, CancellationToken Token, cF4sdWebRequestInfo requestInfo, int LogDeep)
        {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            if (cPerformanceLogger.IsActive && requestInfo != null)
            {
                if (CM == null) CM = MethodBase.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created);
            }
            var _startTime = DateTime.UtcNow;

            try
            {
                // Created lazily on the first load; later loads reuse the same dictionary and
                // clear it below.
                if (dicToken == null)
                    dicToken = new Dictionary<Guid, Dictionary<cF4SDTokenRegistration.enumTokenType, cTokenInfo>>();
                if (DataHistorySqlHelper.GetWellKnownSqlStatement("GetAllExternalTokens", out var Query))
                {
                    var sqlerror = 0;
                    var sqlStartTime = DateTime.UtcNow;
                    // Held across the whole read and write-back, so GetAsync, SetAsync and
                    // DoCleanup wait until the cache has been rebuilt.
                    await TokenCacheCriticalSection.EnterAsync();
                    try
                    {
                        // The cache is rebuilt entirely from the rows read, so entries present
                        // only in memory are dropped.
                        dicToken.Clear();
                        List<cTokenInfo> _toDelete = new List<cTokenInfo>();
                        List<cTokenInfo> _toUpdate = new List<cTokenInfo>();
                        using (var _reader = await DataHistorySqlHelper.GetDataReaderAsync(DbConn, Query, null, Token))
                        {
                            if (_reader != null)
                            {
                                try
                                {
                                    if (_reader.HasRows)
                                    {
                                        while (await _reader.ReadAsync())
                                        {
                                            try
                                            {
                                                cTokenInfo _entry = new cTokenInfo();
                                                _entry.id = _reader.GetGuid(0);
                                                // The stored integer is cast straight to the enum.
                                                // Null text columns become null, and null dates
                                                // become DateTime.MinValue, which fails IsValid.
                                                _entry.type = (cF4SDTokenRegistration.enumTokenType)_reader.GetInt32(1);
                                                _entry.name = _reader.IsDBNull(2) ? null : _reader.GetString(2);
                                                _entry.name2 = _reader.IsDBNull(3) ? null : _reader.GetString(3);
                                                string _secret = _reader.IsDBNull(4) ? null : _reader.GetString(4);
                                                // Long-lifetime secrets are kept in their stored,
                                                // encoded form; all others are decoded for memory.
                                                if (HasTokenTypeLongLifetime(_entry.type))
                                                    _entry.secret = _secret;
                                                else
                                                    _entry.secret = cSecurePassword.Instance.Decode(_secret);
                                                _entry.validUntil = _reader.IsDBNull(5) ? DateTime.MinValue : _reader.GetDateTime(5);
                                                _entry.renewUntil = _reader.IsDBNull(6) ? DateTime.MinValue : _reader.GetDateTime(6);
                                                _entry.IdRemote = _reader.IsDBNull(7) ? null : _reader.GetString(7);
                                                // Defaults to -1, so a token failing IsValid is
                                                // never sent to the collector and counts as
                                                // rejected. The collector's result decides the rest:
                                                // negative drops the entry, zero keeps it, and
                                                // positive keeps it and writes it back below.
                                                int valid = -1;
                                                if (_entry.IsValid())
                                                     valid = await Collector.ValidateTokenInfo(_entry);
                                                if (valid < 0)
                                                    _toDelete.Add(_entry);
                                                else
                                                {
                                                    // A row repeating an earlier id and type is not
                                                    // inserted; only the first one read stays in the
                                                    // cache.
                                                    if (!privInsert(_entry, false))
                                                        _toDelete.Add(_entry);
                                                    if (valid > 0)
                                                        _toUpdate.Add(_entry);
                                                }
                                            }
                                            catch (Exception E)
                                            {
                                                cLogManager.DefaultLogger.LogException(E, LogLevels.Error);
                                            }

                                            // Checked after each row; returning here skips the
                                            // write-back, while the finally blocks still release
                                            // the semaphore and log the timing.
                                            if (Token.IsCancellationRequested)
                                                return;
                                        }
                                    }
                                }
                                catch (Exception E)
                                {
                                    cLogManager.DefaultLogger.LogException(E, LogLevels.Error);
                                }
                            }
                        }
                        // Short-lifetime secrets are held decoded, so they are encoded again
                        // before saving; long-lifetime ones are already encoded.
                        if (_toUpdate.Count > 0)
                        {
                            foreach (var entry in _toUpdate)
                            {
                                string _secEnc = entry.secret;
                                if (!HasTokenTypeLongLifetime(entry.type))
                                    _secEnc = cSecurePassword.Instance.Encode(entry.secret);
                                // SaveToDbAsync opens its own connection and does not enter the
                                // semaphore, so calling it while the semaphore is held cannot
                                // block on itself.
                                await SaveToDbAsync(entry, _secEnc, requestInfo, LogDeep + 1, Token);

                            }
                        }
                    }
                    catch (Exception E)
                    {
                        sqlerror = E.HResult;
                        cLogManager.DefaultLogger.LogException(E, LogLevels.Error);
                    }
                    finally
                    {
                        // Released in finally so that an exception or a cancellation return cannot
                        // leave the cache locked; the SQL timing entry records any exception's
                        // HResult.
                        TokenCacheCriticalSection.Leave();
                        if (DataHistorySqlHelper.LogSql)
                            DataHistorySqlHelper.SaveSqlTimingEntry(Query.Name, sqlStartTime, "", sqlerror, null);
                    }
                }
                else
                    return;
            }
            catch (Exception E)
            {
                cLogManager.LogException(E, LogLevels.Error);
            }
            finally
            {
                if (cPerformanceLogger.IsActive && requestInfo != null)
                {
                    cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime);
                }
                if (CM != null)
                    cLogManager.LogMethodEnd(CM);
            }
        }

        /// <summary>
        /// Upserts one token row using a new connection built from the collector's main connection.
        /// It returns silently when the statement is not known and logs an error when the
        /// connection does not open. secEnc must already be encoded.
        /// </summary>
        async Task SaveToDbAsync(cTokenInfo _tokenInfo, string secEnc,
            cF4sdWebRequestInfo requestInfo, int LogDeep, CancellationToken Token)
        {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            var sqlerror = 0;
            var sqlStartTime = DateTime.UtcNow;
            if (!DataHistorySqlHelper.GetWellKnownSqlStatement("InsertOrUpdateExternalToken", out var Query))
                return;
            try
            {
                Dictionary<string, object> Params = new Dictionary<string, object>()
                {
                    { "Id"        , _tokenInfo.id},
                    { "Type"      , (int)_tokenInfo.type},
                    { "Name"      , _tokenInfo.name},
                    { "Name2"     , _tokenInfo.name2},
                    { "Secret"    , secEnc},
                    { "ValidUntil", _tokenInfo.validUntil},
                    { "RenewUntil", _tokenInfo.renewUntil},
                    { "IdRemote"  , _tokenInfo.IdRemote },
                };
                using (cDbConnection Conn = new cDbConnection(Collector.mainDbConnection, null, false, false, true))
                {
                    if (!Conn.IsOpen)
                    {
                        cLogManager.LogEntry("Could not open main database '" + Collector.mainDbConnection.Database + "', aborting  query'", LogLevels.Error);
                        return;
                    }
                    await DataHistorySqlHelper.ExecuteAsync(Conn, Query, Params, requestInfo, Token);
                }
            }
            catch (Exception E)
            {
                sqlerror = E.HResult;
                cLogManager.LogException(E, LogLevels.Error);
            }
            finally
            {
                if (CM != null)
                    cLogManager.LogMethodEnd(CM);
            }
        }

        /// <summary>
        /// The secret is always encoded for the database. The in-memory copy stays plain for
        /// short-lifetime types and encoded for long-lifetime ones, matching the layout LoadAsync
        /// produces. IdRemote is left null.
        /// </summary>
        public async Task SetAsync(cF4SDTokenRegistration _tokenRegistration, cF4SDTokenValidityPeriod validityPeriod,
            CancellationToken Token, cF4sdWebRequestInfo requestInfo, int LogDeep)
        {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            if (cPerformanceLogger.IsActive && requestInfo != null)
            {
                if (CM == null) CM = MethodBase.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created);
            }
            var _startTime = DateTime.UtcNow;

            try
            {
                string _sec = _tokenRegistration.Secret;
                string _secEnc = cSecurePassword.Instance.Encode(_tokenRegistration.Secret);
                if (HasTokenTypeLongLifetime(_tokenRegistration.TokenType))
                    _sec = _secEnc;
                cTokenInfo _tokenInfo = new cTokenInfo()
                {
                    id = _tokenRegistration.UserId,
                    type = _tokenRegistration.TokenType,
                    name = _tokenRegistration.Name,
                    name2 = _tokenRegistration.Name2,
                    secret = _sec,
                    validUntil = validityPeriod.validUntil,
                    renewUntil = validityPeriod.renewUntil,
                };
                // The database write comes before the cache insert. SaveToDbAsync logs its own
                // failures instead of throwing, so the cache entry is still replaced when the
                // write did not happen. Before the first load, privInsert returns false and the
                // token exists only in the database.
                await TokenCacheCriticalSection.EnterAsync();
                try
                {
                    await SaveToDbAsync(_tokenInfo, _secEnc, requestInfo, LogDeep + 1, Token);
                    // overwrite is true, so a newly registered token replaces any cached one of
                    // the same user and type.
                    privInsert(_tokenInfo, true);
                }
                catch (Exception E)
                {
                    cLogManager.LogException(E, LogLevels.Error);
                }
                finally
                {
                    TokenCacheCriticalSection.Leave();
                }
            }
            catch (Exception E)
            {
                cLogManager.LogException(E, LogLevels.Error);
            }
            finally
            {
                if (cPerformanceLogger.IsActive && requestInfo != null)
                {
                    cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime);
                }
                if (CM != null)
                    cLogManager.LogMethodEnd(CM);
            }
        }

        /// <summary>
        /// Returns null when the cache is not loaded, nothing is cached for the user and type, or
        /// validUntil has passed; otherwise it returns a copy. There is no five-minute margin here,
        /// so a token with two minutes left is still returned.
        /// </summary>
        public async Task<cTokenInfo> GetAsync(Guid UserId, cF4SDTokenRegistration.enumTokenType TokenType, cF4sdWebRequestInfo requestInfo, int LogDeep)
        {
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }

            if (dicToken == null) return null;
            bool doCleanup = false;
            try
            {
                // Entered inside the try so the finally's Leave pairs with it; the returns below
                // also pass through that finally.
                await TokenCacheCriticalSection.EnterAsync();
                if (dicToken.TryGetValue(UserId, 
                    out Dictionary<cF4SDTokenRegistration.enumTokenType, cTokenInfo> _entry))
                {
                    if (_entry.TryGetValue(TokenType, 
                        out cTokenInfo _tokenInfo))
                    {
                        if (_tokenInfo.validUntil < DateTime.UtcNow)
                        {
                            return null;
                        }
                        return _tokenInfo.GetNewInstance();
                    }
                }
            }
            catch (Exception E)
            {
                cLogManager.LogException(E, LogLevels.Error);
            }
            finally
            {
                TokenCacheCriticalSection.Leave();
                if (doCleanup)
                    await DoCleanup(requestInfo, LogDeep + 1);

                if (CM != null)
                    cLogManager.LogMethodEnd(CM);
            }
            return null;
        }

        /// <summary>
        /// Two-step removal: expired types are collected first and removed after the loop, because
        /// changing a Dictionary while enumerating it throws InvalidOperationException. Users left
        /// with no tokens are removed afterwards in the same way.
        /// </summary>
        public async Task DoCleanup(cF4sdWebRequestInfo requestInfo, int LogDeep)
        {
            if (dicToken == null) return;
            MethodBase CM = null;
            if (cLogManager.DefaultLogger.IsDebug)
            {
                CM = MethodBase.GetCurrentMethod();
                cLogManager.LogMethodBegin(CM);
            }
            if (cPerformanceLogger.IsActive && requestInfo != null)
            {
                if (CM == null) CM = MethodBase.GetCurrentMethod();
                cPerformanceLogger.LogPerformanceStart(LogDeep, CM, requestInfo.id, requestInfo.created);
            }
            var _startTime = DateTime.UtcNow;

            try
            {
                DateTime _current = DateTime.UtcNow;
                await TokenCacheCriticalSection.EnterAsync();
                // Stops the timer while cleanup runs, so a tick cannot start a second pass; the
                // finally restarts it with the full interval, so the next tick comes 15 minutes
                // after this run ends.
                cleanupTimer.Change(-1, -1);
                List<Guid> _toRemove1 = new List<Guid>();
                foreach (var _entry in dicToken)
                {
                    List<cF4SDTokenRegistration.enumTokenType> _toRemove2 = new List<cF4SDTokenRegistration.enumTokenType>();
                    foreach (var _tokenInfoPair in _entry.Value)
                    {
                        if (_tokenInfoPair.Value.validUntil < _current)
                            _toRemove2.Add(_tokenInfoPair.Key);
                    }
                    foreach (var token in _toRemove2)
                        _entry.Value.Remove(token);
                    if (_entry.Value.Count == 0)
                        _toRemove1.Add(_entry.Key);
                }
                foreach (var _entry in _toRemove1)
                    dicToken.Remove(_entry);

                if (DataHistorySqlHelper.GetWellKnownSqlStatement("RemoveExpieredExternalTokens", out var Query))
                {
                    // The same cutoff, _current, is used for the memory pass and the database
                    // delete, so both remove the same set of expired tokens.
                    Dictionary<string, object> Params = new Dictionary<string, object>() { { "ValidUntil", _current } };
                    var sqlStartTime = DateTime.UtcNow;
                    try
                    {
                        using (cDbConnection Conn = new cDbConnection(Collector.mainDbConnection, null, false, false, true))
                        {
                            if (!Conn.IsOpen)
                            {
                                cLogManager.LogEntry("Could not open main database '" + Collector.mainDbConnection.Database + "', aborting  query'", LogLevels.Error);
                                // Returning inside the try still runs the outer finally, which
                                // releases the semaphore and restarts the timer.
                                return;
                            }
                            // Runs with CancellationToken.None, so the database cleanup cannot be
                            // cancelled.
                            int? c = await DataHistorySqlHelper.ExecuteAsync(Conn, Query, Params, requestInfo, CancellationToken.None);
                        }
                    }
                    catch (Exception E)
                    {
                        cLogManager.LogException(E, LogLevels.Error);
                    }
                }
            }
            catch (Exception E)
            {
                cLogManager.LogException(E, LogLevels.Error);
            }
            finally
            {
                TokenCacheCriticalSection.Leave();
                cleanupTimer.Change(timerCleanupInterval, timerCleanupInterval);
                if (cPerformanceLogger.IsActive && requestInfo != null)
                {
                    cPerformanceLogger.LogPerformanceEnd(LogDeep, CM, requestInfo.id, requestInfo.created, _startTime);
                }
                if (CM != null)
                    cLogManager.LogMethodEnd(CM);
            }
        }
        /// <summary>
        /// A static SemaphoreSlim with a count of 1 lets one holder at a time through, across all
        /// cache instances. It is not reentrant, so a method must not enter it again while holding
        /// it; GetAsync releases it before calling DoCleanup.
        /// </summary>
        static class TokenCacheCriticalSection
        {
            private static SemaphoreSlim Semaphore = new SemaphoreSlim(1, 1);
            public static async Task EnterAsync()
            {
                await Semaphore.WaitAsync();
            }
            public static void Leave()
            {
                Semaphore.Release();
            }
        }
    }
}
