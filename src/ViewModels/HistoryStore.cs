/*
 * Stores register readings from monitored slaves in a SQLite file in the application's history
 * folder. Add only puts entries on a queue. Flush drains that queue into one transaction that
 * writes one row per register item, then appends the batch to a capped in-memory cache. Flush runs
 * every three seconds on a timer, when 100 entries are queued, and at the start of most reads and
 * exports. Readers rebuild grouped entries, flat rows, a page of flat rows or CSV files from the
 * same table, using the WHERE clause from BuildWhere. Clear takes the flush lock while it purges
 * cache, queue and table.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace InsulationResistanceOnlineMonitor.ViewModels
{
    /// <summary>
    /// 历史记录存储服务 (SQLite 版)
    /// 定时批量写入数据库，并维护内存缓存
    /// </summary>
    public class HistoryStore : IDisposable
    {
        /// <summary>
        /// Set once in the constructor. Every connection this class opens points at this one file.
        /// </summary>
        private readonly string _dbPath;
        /// <summary>
        /// Add enqueues here without taking a lock. The queue is drained only inside _flushLock, by
        /// Flush or Clear.
        /// </summary>
        private readonly ConcurrentQueue<HistoryEntry> _pending = new ConcurrentQueue<HistoryEntry>();
        /// <summary>
        /// Holds only entries whose rows have already been committed, oldest first, and is trimmed
        /// to MaxCacheEntries after each flush.
        /// </summary>
        private readonly List<HistoryEntry> _cache = new List<HistoryEntry>();
        private readonly object _cacheLock = new object();
        /// <summary>
        /// Serialises Flush against itself and against Clear. A batch is therefore never half-taken
        /// while another thread deletes or writes.
        /// </summary>
        private readonly object _flushLock = new object();
        /// <summary>
        /// Disposed and set to null in Dispose, so no timer callback starts after disposal begins.
        /// </summary>
        private System.Threading.Timer _flushTimer;
        /// <summary>
        /// 内存缓存最大条目数
        /// </summary>
        public int MaxCacheEntries { get; set; } = 20000;

        /// <summary>
        /// 当前内存缓存条目数
        /// </summary>
        public int CacheCount { get { lock (_cacheLock) { return _cache.Count; } } }

        /// <summary>
        /// Creates the folder, prepares the schema, and only then starts the timer. This order
        /// means the first timed flush finds the table already in place.
        /// </summary>
        public HistoryStore()
        {
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "history");
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);
            _dbPath = Path.Combine(dir, "history.db");
            InitDatabase();
            // 每 3 秒定时批量刷入
            _flushTimer = new System.Threading.Timer(Flush, null, 3000, 3000);
        }

        // ---- 数据库初始化 ----
        private void InitDatabase()
        {
            // Each operation in this class opens and disposes its own connection rather than
            // sharing one. OpenConnection returns the connection unopened, so Open must follow.
            using (var conn = OpenConnection())
            {
                conn.Open();
                // 兼容旧版本：DeviceType 列改名为 DeviceTypeId，并补充 RegisterKey 列
                // The rename runs before CREATE INDEX, which needs DeviceTypeId. On a new database
                // there is no table yet, so it does nothing.
                MigrateOldColumn(conn, "HistoryRecords", "DeviceType", "DeviceTypeId");
                using (var cmd = conn.CreateCommand())
                {
                    // Every statement is idempotent, so this batch can run on each start. WAL
                    // journal mode is stored in the database file and lets readers run while a
                    // flush is writing.
                    cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS HistoryRecords (
    Id            INTEGER PRIMARY KEY AUTOINCREMENT,
    Timestamp     TEXT NOT NULL,
    SlaveAddress  INTEGER NOT NULL,
    DeviceTypeId  TEXT NOT NULL,
    RegisterKey   TEXT NOT NULL DEFAULT '',
    RegisterName  TEXT NOT NULL,
    DisplayValue  TEXT NOT NULL,
    Unit          TEXT
);
CREATE INDEX IF NOT EXISTS idx_history_ts ON HistoryRecords(Timestamp);
CREATE INDEX IF NOT EXISTS idx_history_slave ON HistoryRecords(SlaveAddress);
CREATE INDEX IF NOT EXISTS idx_history_dev ON HistoryRecords(DeviceTypeId);
PRAGMA journal_mode=WAL;";
                    cmd.ExecuteNonQuery();
                }
                // On a freshly created table the column already exists, so this is skipped. On an
                // older table, ADD COLUMN with DEFAULT '' gives existing rows an empty key, which
                // satisfies NOT NULL.
                MigrateAddColumn(conn, "HistoryRecords", "RegisterKey", "TEXT NOT NULL DEFAULT ''");
            }
        }

        /// <summary>
        /// 如果旧列名存在，则重命名该列
        /// </summary>
        private static void MigrateOldColumn(SqliteConnection conn, string table, string oldCol, string newCol)
        {
            // The set is case-insensitive because SQLite compares column names without regard to
            // case.
            var cols = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = conn.CreateCommand())
            {
                // table_info returns one row per column with the name at index 1. For a table that
                // does not exist it returns no rows, so nothing is renamed.
                cmd.CommandText = $"PRAGMA table_info({table});";
                using (var reader = cmd.ExecuteReader())
                    while (reader.Read())
                        cols.Add(reader.GetString(1)); // Name 列
            }
            // The rename needs the new name to be absent. This keeps a repeat run, or a table that
            // already has both columns, from failing on a duplicate column name.
            if (cols.Contains(oldCol) && !cols.Contains(newCol))
            {
                using (var cmd = conn.CreateCommand())
                {
                    // Identifiers cannot be bound as parameters, so the names are interpolated.
                    // This class passes only constant names.
                    cmd.CommandText = $"ALTER TABLE {table} RENAME COLUMN {oldCol} TO {newCol};";
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// 如果列不存在则添加
        /// </summary>
        private static void MigrateAddColumn(SqliteConnection conn, string table, string col, string definition)
        {
            var cols = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = $"PRAGMA table_info({table});";
                using (var reader = cmd.ExecuteReader())
                    while (reader.Read())
                        cols.Add(reader.GetString(1));
            }
            // Adds the column only when it is missing, so repeated startups leave the schema
            // unchanged.
            if (!cols.Contains(col))
            {
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = $"ALTER TABLE {table} ADD COLUMN {col} {definition};";
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Shared cache mode lets the many short-lived connections in this process share one page
        /// cache for the same file.
        /// </summary>
        private SqliteConnection OpenConnection()
        {
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = _dbPath,
                Mode = SqliteOpenMode.ReadWriteCreate,
                Cache = SqliteCacheMode.Shared
            };
            return new SqliteConnection(builder.ToString());
        }

        // ---- 查询 ----

        /// <summary>
        /// 获取 SQLite 数据库文件大小（字节）
        /// </summary>
        public long GetDatabaseSizeBytes()
        {
            // Returns 0 when the database file does not exist yet.
            if (!File.Exists(_dbPath)) return 0;
            return new FileInfo(_dbPath).Length;
        }

        /// <summary>
        /// 获取数据库总记录数
        /// </summary>
        public long GetRecordCount()
        {
            // Unlike most reads this does not flush first, so entries still queued are not counted
            // until the next flush.
            return ExecuteScalarLong("SELECT COUNT(*) FROM HistoryRecords;", null);
        }

        /// <summary>
        /// 执行一条 scalar 查询，返回 long
        /// </summary>
        private long ExecuteScalarLong(string sql, Dictionary<string, object> parameters)
        {
            using (var conn = OpenConnection())
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    AddParameters(cmd, parameters);
                    object result = cmd.ExecuteScalar();
                    // A null result becomes 0. Any other scalar is converted, so COUNT(*) results
                    // arrive as long.
                    return result == null ? 0 : Convert.ToInt64(result);
                }
            }
        }

        private static void AddParameters(SqliteCommand cmd, Dictionary<string, object> parameters)
        {
            // A null dictionary means the statement has no parameters, as with the unfiltered
            // count.
            if (parameters == null) return;
            foreach (var kv in parameters)
                cmd.Parameters.AddWithValue(kv.Key, kv.Value);
        }

        // ---- 添加 ----
        public void Add(HistoryEntry entry)
        {
            // Entries with no items are dropped because they would produce no rows.
            if (entry == null || entry.Items == null || entry.Items.Count == 0) return;
            // Once 100 or more entries are queued, the flush runs synchronously on the caller's
            // thread instead of waiting for the timer. Add then blocks for the length of that
            // transaction.
            _pending.Enqueue(entry);

            // 队列积压过多时，主动触发刷新
            if (_pending.Count >= 100)
                Flush(null);
        }

        /// <summary>
        /// 批量刷入 SQLite，并刷新供 UI 查询的内存缓存
        /// </summary>
        public void Flush(object state)
        {
            // This check without the lock keeps idle timer ticks from contending for _flushLock.
            if (_pending.IsEmpty) return;

            lock (_flushLock)
            {
                // Checked again under the lock, because another flush may have drained the queue
                // while this thread waited.
                if (_pending.IsEmpty) return;

                var batch = new List<HistoryEntry>();
                // Takes everything queued at this moment. Entries enqueued while the batch is
                // being written wait for the next flush.
                while (_pending.TryDequeue(out var e))
                    batch.Add(e);

                if (batch.Count == 0)
                    return;

                try
                {
                    using (var conn = OpenConnection())
                    {
                        conn.Open();
                        // The whole batch is one transaction, so all of its rows commit together
                        // or none do. That is what makes re-queuing in the catch block correct.
                        using (var tx = conn.BeginTransaction())
                        {
                            using (var cmd = conn.CreateCommand())
                            {
                                cmd.Transaction = tx;
                                cmd.CommandText = @"INSERT INTO HistoryRecords
    (Timestamp, SlaveAddress, DeviceTypeId, RegisterKey, RegisterName, DisplayValue, Unit)
VALUES (@ts, @slave, @dev, @rkey, @name, @val, @unit)";

                                // Parameters are created once and reused for every row. Only their
                                // values change inside the loops.
                                var pTs = cmd.Parameters.Add("@ts", SqliteType.Text);
                                var pSlave = cmd.Parameters.Add("@slave", SqliteType.Integer);
                                var pDev = cmd.Parameters.Add("@dev", SqliteType.Text);
                                var pRKey = cmd.Parameters.Add("@rkey", SqliteType.Text);
                                var pName = cmd.Parameters.Add("@name", SqliteType.Text);
                                var pVal = cmd.Parameters.Add("@val", SqliteType.Text);
                                var pUnit = cmd.Parameters.Add("@unit", SqliteType.Text);

                                foreach (var entry in batch)
                                {
                                    // The fields are zero-padded and run from year down to
                                    // millisecond, so text comparison follows time order.
                                    // BuildWhere formats filter bounds the same way, so Timestamp
                                    // >= @start compares like with like.
                                    string ts = entry.Timestamp.ToString("yyyy-MM-dd HH:mm:ss.fff");
                                    pSlave.Value = entry.SlaveAddress;
                                    // A null device id is stored as an empty string to satisfy NOT
                                    // NULL. Item fields below follow the same rule.
                                    pDev.Value = entry.DeviceTypeId ?? "";

                                    // Writes one row per register item. All rows of one entry
                                    // share timestamp, slave and device id, which the grouping
                                    // readers rely on to reassemble the entry.
                                    foreach (var item in entry.Items)
                                    {
                                        pTs.Value = ts;
                                        pRKey.Value = item.RegisterKey ?? "";
                                        pName.Value = item.RegisterName ?? "";
                                        pVal.Value = item.DisplayValue ?? "";
                                        pUnit.Value = item.Unit ?? "";
                                        cmd.ExecuteNonQuery();
                                    }
                                }
                                // Without this commit, disposing the transaction rolls the batch
                                // back.
                                tx.Commit();
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // Nothing was committed, so the batch goes back to the queue and the next
                    // flush writes it; the timer thread must not end the process.
                    foreach (var e in batch)
                        _pending.Enqueue(e);
                    return;
                }

                // 刷新内存缓存
                lock (_cacheLock)
                {
                    // The cache is updated only after a successful commit. Example: with the
                    // default cap of 20000, a cache of 19950 plus a batch of 100 holds 20050, so
                    // the first 50 (oldest) are removed.
                    _cache.AddRange(batch);
                    if (_cache.Count > MaxCacheEntries)
                        _cache.RemoveRange(0, _cache.Count - MaxCacheEntries);
                }
            }
        }

        /// <summary>
        /// 获取全部历史记录（SQLite；内存缓存中的条目也都已写入数据库）
        /// </summary>
        public List<HistoryEntry> GetAll()
        {
            // Flushes first so that entries added just before the call are returned too. "1=1"
            // selects every row.
            Flush(null);
            return LoadFromDb("1=1", null);
        }

        public List<HistoryEntry> GetByTimeRange(DateTime start, DateTime end)
        {
            // Null passed for a dimension leaves it unfiltered.
            return GetByFilter(start, end, null, null);
        }

        public List<HistoryEntry> GetBySlave(byte slave)
        {
            return GetByFilter(null, null, slave, null);
        }

        public List<HistoryEntry> GetByDeviceTypeId(string deviceTypeId)
        {
            return GetByFilter(null, null, null, deviceTypeId);
        }

        /// <summary>
        /// The same where text and parameters feed LoadFromDb. Each group of rows with equal
        /// timestamp, slave and device id becomes one HistoryEntry.
        /// </summary>
        public List<HistoryEntry> GetByFilter(DateTime? start, DateTime? end, byte? slave, string deviceTypeId)
        {
            Flush(null);
            var param = BuildWhere(start, end, slave, deviceTypeId, out string where);
            return LoadFromDb(where, param);
        }

        /// <summary>
        /// 按筛选条件扁平化加载历史记录（每行1个寄存器值）
        /// 供 History 扁平化表格 UI 使用
        /// </summary>
        public List<HistoryRecordRow> GetFlatRowsByFilter(DateTime? start, DateTime? end, byte? slave, string deviceTypeId)
        {
            Flush(null);
            var param = BuildWhere(start, end, slave, deviceTypeId, out string where);
            // Returns one row per stored register value, not one per entry.
            return LoadFlatRows(where, param);
        }

        /// <summary>
        /// 按分组分页的扁平化查询
        /// 先 COUNT(*) 拿总分组数 totalGroups，再用 DISTINCT + LIMIT/OFFSET 取当前页分组
        /// 只拿当前页的扁平行，应对千万级历史表不会全装内存
        /// </summary>
        public List<HistoryRecordRow> GetFlatRowsByFilterPaged(
            DateTime? start, DateTime? end, byte? slave, string deviceTypeId,
            int pageIndex, int pageSize, out long totalGroups)
        {
            // A page is a set of distinct (Timestamp, SlaveAddress) groups, not a fixed number of
            // rows. A page can therefore hold many flat rows.
            Flush(null);
            var param = BuildWhere(start, end, slave, deviceTypeId, out string where);
            string table = "HistoryRecords";

            // Indexes and sizes below 1 are raised to 1, so the OFFSET is never negative and LIMIT
            // is never 0.
            if (pageIndex < 1) pageIndex = 1;
            if (pageSize < 1) pageSize = 1;

            using (var conn = OpenConnection())
            {
                conn.Open();

                // 1) COUNT(*) 拿总不同 (Timestamp, SlaveAddress) 分组数
                string countSql = $"SELECT COUNT(*) FROM (SELECT DISTINCT Timestamp, SlaveAddress FROM {table} WHERE {where});";
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = countSql;
                    // Each command has its own parameter collection, so the filter values are
                    // bound again for every statement that uses the where text.
                    AddParameters(cmd, param);
                    object scalar = cmd.ExecuteScalar();
                    totalGroups = scalar == null ? 0 : Convert.ToInt64(scalar);
                }

                // With no matching groups, the method returns an empty list and totalGroups stays
                // 0.
                if (totalGroups == 0)
                    return new List<HistoryRecordRow>();

                // 2) 计算总页数并钳制 pageIndex
                long totalPages = (totalGroups + pageSize - 1) / pageSize;
                // A page beyond the end shows the last page. Example: 45 groups at size 20 gives
                // (45+19)/20 = 3 pages, so pageIndex 5 becomes 3, the offset is 40, and 5 groups
                // are returned.
                if (pageIndex > totalPages) pageIndex = (int)totalPages;

                int offset = (pageIndex - 1) * pageSize;

                // 3) DISTINCT 取当前页分组，写入临时表
                using (var cmd = conn.CreateCommand())
                {
                    // The temp table belongs to this connection, which is new for each call, so no
                    // other caller sees it. DELETE empties it in case it already exists. Ordering
                    // by timestamp and then slave makes LIMIT/OFFSET choose stable pages.
                    cmd.CommandText = @"
CREATE TEMP TABLE IF NOT EXISTS _page_groups (ts TEXT, slave INTEGER);
DELETE FROM _page_groups;
INSERT INTO _page_groups
SELECT DISTINCT Timestamp, SlaveAddress
FROM " + table + @"
WHERE " + where + @"
ORDER BY Timestamp, SlaveAddress
LIMIT @lim OFFSET @off;";
                    AddParameters(cmd, param);
                    cmd.Parameters.AddWithValue("@lim", pageSize);
                    cmd.Parameters.AddWithValue("@off", offset);
                    cmd.ExecuteNonQuery();
                }

                // 4) 再用 JOIN 临时表拿当前页的扁平行
                var result = new List<HistoryRecordRow>();
                using (var cmd = conn.CreateCommand())
                {
                    // The join repeats the filter, so rows in a chosen group that fail it, such as
                    // another device type at the same time and slave, are excluded. ORDER BY h.Id
                    // returns rows in insertion order.
                    cmd.CommandText = @"
SELECT h.Timestamp, h.SlaveAddress, h.DeviceTypeId, h.RegisterKey, h.RegisterName, h.DisplayValue, h.Unit
FROM " + table + @" h
JOIN _page_groups g ON h.Timestamp = g.ts AND h.SlaveAddress = g.slave
WHERE " + where + @"
ORDER BY h.Id;";
                    AddParameters(cmd, param);
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            result.Add(new HistoryRecordRow
                            {
                                Timestamp = DateTime.Parse(reader.GetString(0)),
                                SlaveAddress = (byte)reader.GetInt32(1),
                                DeviceTypeId = reader.GetString(2),
                                RegisterKey = reader.GetString(3),
                                RegisterName = reader.GetString(4),
                                DisplayValue = reader.GetString(5),
                                Unit = reader.IsDBNull(6) ? "" : reader.GetString(6)
                            });
                        }
                    }
                }

                return result;
            }
        }

        public List<string> GetDistinctDeviceTypeIds()
        {
            Flush(null);
            var list = new List<string>();
            using (var conn = OpenConnection())
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    // Sorted text order gives a stable list for a selector.
                    cmd.CommandText = "SELECT DISTINCT DeviceTypeId FROM HistoryRecords ORDER BY DeviceTypeId;";
                    using (var reader = cmd.ExecuteReader())
                        while (reader.Read())
                        {
                            string t = reader.GetString(0);
                            // Empty ids are skipped. Flush stores a null DeviceTypeId as "", so
                            // those rows have no type to offer.
                            if (!string.IsNullOrEmpty(t)) list.Add(t);
                        }
                }
            }
            return list;
        }

        // ---- 清除 ----
        public void Clear()
        {
            // All-null filters take the unfiltered path, which clears cache, queue and table.
            Clear(null, null, null, null);
        }

        /// <summary>
        /// 按筛选条件清除历史记录
        /// 会同步清除内存缓存和数据库记录
        /// </summary>
        public void Clear(DateTime? start, DateTime? end, byte? slave, string deviceTypeId)
        {
            // The flush lock keeps a batch that Flush has taken from being written after the
            // DELETE below, which would bring cleared entries back.
            lock (_flushLock)
            {
                // An empty deviceTypeId counts as no filter, matching BuildWhere and
                // MatchesFilter.
                bool hasFilter = start.HasValue || end.HasValue || slave.HasValue || !string.IsNullOrEmpty(deviceTypeId);

                if (!hasFilter)
                {
                    // 无筛选条件：全部清除
                    lock (_cacheLock) { _cache.Clear(); }
                    // Every pending entry is discarded. BuildWhere then yields "1=1", so the
                    // DELETE removes every row.
                    while (_pending.TryDequeue(out _)) { }
                }
                else
                {
                    // 1. 先清除内存缓存
                    lock (_cacheLock)
                    {
                        // Uses the same rules as the SQL clause, including inclusive time bounds,
                        // so cache and table lose the same entries.
                        _cache.RemoveAll(e => MatchesFilter(e, start, end, slave, deviceTypeId));
                    }

                    // 2. 清除队列中的待写入数据
                    var remaining = new System.Collections.Generic.List<HistoryEntry>();
                    // Drains the queue and re-enqueues only entries that do not match, keeping
                    // their relative order.
                    while (_pending.TryDequeue(out var e))
                    {
                        if (!MatchesFilter(e, start, end, slave, deviceTypeId))
                            remaining.Add(e);
                    }
                    foreach (var e in remaining)
                        _pending.Enqueue(e);
                }

                // 3. 清除 SQLite 数据库中的记录
                var param = BuildWhere(start, end, slave, deviceTypeId, out string where);
                using (var conn = OpenConnection())
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        // The DELETE runs inside the flush lock, after the queue has been pruned.
                        // Matching entries therefore cannot be written afterwards.
                        cmd.CommandText = "DELETE FROM HistoryRecords WHERE " + where + ";";
                        AddParameters(cmd, param);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// 检查单条记录是否匹配筛选条件
        /// </summary>
        private static bool MatchesFilter(HistoryEntry e, DateTime? start, DateTime? end, byte? slave, string deviceTypeId)
        {
            // A null entry never matches, so filtered clears never remove it from the queue or
            // cache.
            if (e == null) return false;
            // Both bounds are inclusive: an entry exactly at start or end matches, as with >= and
            // <= in BuildWhere.
            if (start.HasValue && e.Timestamp < start.Value) return false;
            if (end.HasValue && e.Timestamp > end.Value) return false;
            if (slave.HasValue && e.SlaveAddress != slave.Value) return false;
            if (!string.IsNullOrEmpty(deviceTypeId) && e.DeviceTypeId != deviceTypeId) return false;
            return true;
        }

        // ---- 导出 CSV ----
        /// <summary>
        /// 导出 CSV（全量扁平格式，每行 1 个寄存器值）。
        /// 注意：此方法不接受 column 过滤；完整写出所有寄存器。
        /// </summary>
        public void ExportCsv(string filePath)
        {
            // With null for every filter and no resolver, this exports every row with raw device
            // type ids.
            ExportCsv(filePath, null, null, null, null, null);
        }

        /// <summary>
        /// 导出 CSV（全量扁平格式），附带筛选参数。
        /// deviceTypeResolver: 可选的 DeviceTypeId → 显示名称翻译，避免 SQLite + 业务层循环依赖
        /// </summary>
        public void ExportCsv(string filePath, DateTime? start, DateTime? end, byte? slave, string deviceTypeId, Func<string, string> deviceTypeResolver)
        {
            // Flushes first so queued entries reach the file.
            Flush(null);

            var param = BuildWhere(start, end, slave, deviceTypeId, out string where);
            string table = "HistoryRecords";

            using (var conn = OpenConnection())
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    // Rows come out in insertion order, one register value per CSV line.
                    cmd.CommandText = $"SELECT Timestamp, SlaveAddress, DeviceTypeId, RegisterKey, RegisterName, DisplayValue, Unit FROM {table} WHERE {where} ORDER BY Id;";
                    AddParameters(cmd, param);
                    using (var reader = cmd.ExecuteReader())
                    using (StreamWriter sw = new StreamWriter(filePath, false, new UTF8Encoding(false)))
                    {
                        // The encoder is built without a preamble, so writing U+FEFF here puts
                        // exactly one UTF-8 byte-order mark at the file start. This lets
                        // spreadsheet tools detect the encoding.
                        sw.Write("\uFEFF");
                        sw.WriteLine("Time,Slave,Device Type,Register,Value,Unit");
                        while (reader.Read())
                        {
                            // The resolver's result replaces the stored id only when it is
                            // non-empty. Otherwise the raw id is written.
                            string displayDevType = reader.GetString(2);
                            if (deviceTypeResolver != null)
                            {
                                string resolved = deviceTypeResolver(displayDevType);
                                if (!string.IsNullOrEmpty(resolved))
                                    displayDevType = resolved;
                            }
                            // RegisterKey is selected but not written. The columns follow the
                            // header: time as stored, slave as an integer, then escaped device
                            // type, register name, value and unit, with a null unit written as
                            // empty.
                            var row = $"{reader.GetString(0)},{reader.GetInt32(1)},{CsvEscape(displayDevType)},{CsvEscape(reader.GetString(4))},{CsvEscape(reader.GetString(5))},{CsvEscape(reader.IsDBNull(6) ? "" : reader.GetString(6))}";
                            sw.WriteLine(row);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 按当前列配置导出 CSV（宽表透视格式，一行 = 一条记录的 Time + Slave，位域按配置过滤）。
        /// filePath: 目标路径
        /// start/end/slave/deviceTypeId: 筛选条件（null 表示不过滤该维度）
        /// columns: 当前表格的列配置（ColumnName, RegisterKey, IsBitField, BitFieldNames）
        /// </summary>
        public void ExportCsvPivot(string filePath, DateTime? start, DateTime? end, byte? slave, string deviceTypeId,
            System.Collections.Generic.List<PivotColumnInfo> columns)
        {
            // With no columns, only Time and Slave are written for each group.
            if (columns == null) columns = new System.Collections.Generic.List<PivotColumnInfo>();
            int colCount = columns.Count;

            // 构建 RegisterKey / ColumnName → 列索引（RegisterKey 优先匹配；ColumnName 兼容旧数据）
            var regIndex = new System.Collections.Generic.Dictionary<string, int>(StringComparer.Ordinal);
            var rnIndex = new System.Collections.Generic.Dictionary<string, int>(StringComparer.Ordinal);
            for (int i = 0; i < colCount; i++)
            {
                var col = columns[i];
                // When two columns share a RegisterKey or ColumnName, the first column keeps the
                // mapping.
                if (!string.IsNullOrEmpty(col.RegisterKey) && !regIndex.ContainsKey(col.RegisterKey))
                    regIndex[col.RegisterKey] = i;
                if (!string.IsNullOrEmpty(col.ColumnName) && !rnIndex.ContainsKey(col.ColumnName))
                    rnIndex[col.ColumnName] = i;
            }

            // The column index is built before flushing. Only the query depends on the flushed
            // data.
            Flush(null);

            var param = BuildWhere(start, end, slave, deviceTypeId, out string where);
            string table = "HistoryRecords";

            using (var conn = OpenConnection())
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = $"SELECT Timestamp, SlaveAddress, RegisterKey, RegisterName, DisplayValue, Unit FROM {table} WHERE {where} ORDER BY Id;";
                    AddParameters(cmd, param);
                    using (var reader = cmd.ExecuteReader())
                    using (StreamWriter sw = new StreamWriter(filePath, false, new UTF8Encoding(false)))
                    {
                        sw.Write("\uFEFF");
                        // 写表头：固定两列 + 列配置的名称
                        var sb = new System.Text.StringBuilder();
                        // The header is Time, Slave, then each configured column name escaped, in
                        // list order.
                        sb.Append("Time,Slave");
                        for (int i = 0; i < colCount; i++)
                        {
                            sb.Append(',');
                            sb.Append(CsvEscape(columns[i].ColumnName ?? ""));
                        }
                        sw.WriteLine(sb.ToString());

                        // 按 (Timestamp, SlaveAddress) 分组透视
                        string curKey = null;
                        string curTs = null;
                        string curSlave = null;
                        // curKey, curTs and curSlave identify the group being collected. values
                        // holds one cell per column and is reused across groups.
                        string[] values = new string[colCount];
                        // 位域缓存：col index → (name → displayValue) 字典，重复出现就覆盖
                        var bitBufs = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.Dictionary<string, string>>();
                        // The lambda captures the locals above by reference, so each call writes
                        // whatever group is current. It is called when the key changes and once
                        // after the loop.
                        Action flushGroup = () =>
                        {
                            // Does nothing before the first row has set a key.
                            if (curKey == null) return;
                            // 落位域：过滤后逐一拼接
                            for (int i = 0; i < colCount; i++)
                            {
                                // A bit-field cell is built in the order of BitFieldNames, and
                                // names with no value are skipped. Example: names A, B, C with map
                                // A→"on", C→"off" gives "on off".
                                if (columns[i].IsBitField && bitBufs.TryGetValue(i, out var map))
                                {
                                    var selected = new System.Text.StringBuilder();
                                    foreach (var name in columns[i].BitFieldNames)
                                    {
                                        // A null name is looked up as "", matching how row names
                                        // are stored into the map.
                                        if (map.TryGetValue(name ?? "", out var v) && v != null)
                                        {
                                            if (selected.Length > 0) selected.Append(' ');
                                            selected.Append(v);
                                        }
                                    }
                                    values[i] = selected.ToString();
                                }
                            }
                            var row = new System.Text.StringBuilder();
                            row.Append(CsvEscape(curTs));
                            row.Append(',');
                            // The slave needs no escaping because it was formatted as an
                            // invariant-culture integer.
                            row.Append(curSlave);
                            for (int i = 0; i < colCount; i++)
                            {
                                row.Append(',');
                                row.Append(CsvEscape(values[i] ?? ""));
                            }
                            sw.WriteLine(row.ToString());
                            // Clears cells and bit buffers so the next group starts empty.
                            Array.Clear(values, 0, colCount);
                            bitBufs.Clear();
                        };

                        while (reader.Read())
                        {
                            string ts = reader.GetString(0);
                            int sl = reader.GetInt32(1);
                            string rk = reader.GetString(2);
                            string rn = reader.GetString(3);
                            string dv = reader.GetString(4);
                            string un = reader.IsDBNull(5) ? "" : reader.GetString(5);
                            // Groups are cut whenever the key changes between consecutive rows in
                            // Id order. Example: rows at (t1, 3), (t1, 3), (t1, 4) produce two
                            // lines. Flush writes each entry's items one after another, so an
                            // entry's rows stay adjacent.
                            string key = ts + "|" + sl;
                            if (key != curKey)
                            {
                                flushGroup();
                                curKey = key;
                                curTs = ts;
                                curSlave = sl.ToString(CultureInfo.InvariantCulture);
                            }
                            // 命中列：优先 RegisterKey 索引，回退 ColumnName 索引（兼容旧数据）
                            int targetIdx;
                            // RegisterKey is tried first and the register name is the fallback.
                            // targetIdx comes from whichever lookup succeeded. A row matching
                            // neither is dropped, but its key has already opened a group, so the
                            // group's line is still written.
                            if ((!string.IsNullOrEmpty(rk) && regIndex.TryGetValue(rk, out targetIdx)) ||
                                (!string.IsNullOrEmpty(rn) && rnIndex.TryGetValue(rn, out targetIdx)))
                            {
                                // 复数位域合成寄存器：位拆开放入对应列缓存
                                if (columns[targetIdx].IsBitField)
                                {
                                    if (!bitBufs.TryGetValue(targetIdx, out var map))
                                    {
                                        map = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);
                                        bitBufs[targetIdx] = map;
                                    }
                                    // Bit values are keyed by register name. A later row with the
                                    // same name in the group overwrites the earlier one.
                                    map[rn ?? ""] = dv ?? "";
                                }
                                else
                                {
                                    // Value and unit are joined with no separator, for example
                                    // "12.5" and "V" give "12.5V". A later row for the same column
                                    // overwrites the earlier one.
                                    values[targetIdx] = dv + un;
                                }
                            }
                        }
                        // Writes the last group, which no key change ever triggered.
                        flushGroup();
                    }
                }
            }
        }

        private Dictionary<string, object> BuildWhere(DateTime? start, DateTime? end, byte? slave, string deviceTypeId, out string where)
        {
            var conds = new List<string>();
            var param = new Dictionary<string, object>();
            if (start.HasValue) { conds.Add("Timestamp >= @start"); param["@start"] = start.Value.ToString("yyyy-MM-dd HH:mm:ss.fff"); }
            if (end.HasValue) { conds.Add("Timestamp <= @end"); param["@end"] = end.Value.ToString("yyyy-MM-dd HH:mm:ss.fff"); }
            // The byte is widened to int so it binds as an integer, matching how Flush stored the
            // address.
            if (slave.HasValue) { conds.Add("SlaveAddress = @slave"); param["@slave"] = (int)slave.Value; }
            if (!string.IsNullOrEmpty(deviceTypeId)) { conds.Add("DeviceTypeId = @dev"); param["@dev"] = deviceTypeId; }
            where = conds.Count == 0 ? "1=1" : string.Join(" AND ", conds);
            return param;
        }

        /// <summary>
        /// 扁平化加载历史行（每行 1 个寄存器值）
        /// </summary>
        private List<HistoryRecordRow> LoadFlatRows(string whereClause, Dictionary<string, object> parameters)
        {
            var list = new List<HistoryRecordRow>();
            string table = "HistoryRecords";

            using (var conn = OpenConnection())
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    // Rows come back in insertion order. A null Unit is read as an empty string.
                    cmd.CommandText = $"SELECT Timestamp, SlaveAddress, DeviceTypeId, RegisterKey, RegisterName, DisplayValue, Unit FROM {table} WHERE {whereClause} ORDER BY Id;";
                    AddParameters(cmd, parameters);
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            list.Add(new HistoryRecordRow
                            {
                                Timestamp = DateTime.Parse(reader.GetString(0)),
                                SlaveAddress = (byte)reader.GetInt32(1),
                                DeviceTypeId = reader.GetString(2),
                                RegisterKey = reader.GetString(3),
                                RegisterName = reader.GetString(4),
                                DisplayValue = reader.GetString(5),
                                Unit = reader.IsDBNull(6) ? "" : reader.GetString(6)
                            });
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// 从 SQLite 加载记录（按 Timestamp+Slave+DeviceTypeId 分组）
        /// </summary>
        private List<HistoryEntry> LoadFromDb(string whereClause, Dictionary<string, object> parameters)
        {
            // A Dictionary's enumeration order is not guaranteed, so the order list records each
            // key the first time it appears. Entries are then returned in first-row order.
            var map = new Dictionary<string, HistoryEntry>();
            var order = new List<string>();
            string table = "HistoryRecords";

            using (var conn = OpenConnection())
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = $"SELECT Timestamp, SlaveAddress, DeviceTypeId, RegisterKey, RegisterName, DisplayValue, Unit FROM {table} WHERE {whereClause} ORDER BY Id;";
                    AddParameters(cmd, parameters);
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string ts = reader.GetString(0);
                            byte slave = (byte)reader.GetInt32(1);
                            string devId = reader.GetString(2);
                            string rKey = reader.GetString(3);
                            string rName = reader.GetString(4);
                            string val = reader.GetString(5);
                            string unit = reader.IsDBNull(6) ? "" : reader.GetString(6);

                            // An entry is rebuilt from all rows sharing the timestamp text, slave
                            // and device id, the same three values Flush wrote for each item of
                            // one entry.
                            string key = ts + "|" + slave + "|" + devId;
                            if (!map.TryGetValue(key, out var entry))
                            {
                                entry = new HistoryEntry
                                {
                                    Timestamp = DateTime.Parse(ts),
                                    SlaveAddress = slave,
                                    DeviceTypeId = devId,
                                    Items = new List<RegisterHistoryItem>()
                                };
                                map[key] = entry;
                                order.Add(key);
                            }
                            entry.Items.Add(new RegisterHistoryItem
                            {
                                RegisterKey = rKey,
                                RegisterName = rName,
                                DisplayValue = val,
                                Unit = unit
                            });
                        }
                    }
                }
            }

            // Returns entries in the order their first row was inserted.
            return order.Select(k => map[k]).ToList();
        }

        private static string CsvEscape(string s)
        {
            // Null and empty both produce an empty field.
            if (string.IsNullOrEmpty(s)) return "";
            // A field containing a comma, quote or newline is wrapped in quotes with its quotes
            // doubled. Example: a"b,c becomes "a""b,c".
            if (s.Contains(",") || s.Contains("\"") || s.Contains("\n"))
                return "\"" + s.Replace("\"", "\"\"") + "\"";
            return s;
        }

        // ---- Dispose ----
        public void Dispose()
        {
            // The timer is stopped first so no new tick starts. The final Flush then writes
            // whatever is still queued.
            if (_flushTimer != null) { _flushTimer.Dispose(); _flushTimer = null; }
            Flush(null);
        }
    }
}
