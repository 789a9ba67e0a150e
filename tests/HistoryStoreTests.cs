/*
 * Checks HistoryStore on the SQLite file it keeps under history/history.db: paged and filtered
 * queries, CSV exports, flushing, clearing and upgrading an older table. Each test starts from a
 * store emptied by Clear and disposes it afterward. The Execute helper opens its own connection to
 * the same file to change the schema behind the store. Entries added but not yet flushed are
 * pending, and the tests expect queries, counts and Clear to cover them as well as stored rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using InsulationResistanceOnlineMonitor.ViewModels;
using Microsoft.Data.Sqlite;
using Xunit;

namespace InsulationResistanceOnlineMonitor.Tests
{
    /// <summary>HistoryStore on its real SQLite file (history/history.db under the test output).</summary>
    public sealed class HistoryStoreTests : IDisposable
    {
        /// <summary>
        /// A fixed base time keeps the timestamps in the exported CSV predictable.
        /// </summary>
        private static readonly DateTime T0 = new DateTime(2026, 3, 1, 10, 0, 0);
        /// <summary>
        /// This field is not readonly because OlderDatabaseIsUpgradedWithItsRows replaces the store
        /// after rebuilding its file.
        /// </summary>
        private HistoryStore _store = new HistoryStore();

        public HistoryStoreTests()
        {
            // Clearing first means rows left in the shared file by another test or an earlier run
            // do not count toward totals.
            _store.Clear();
        }

        public void Dispose()
        {
            _store.Dispose();
        }

        /// <summary>
        /// The strings are taken in groups of four (key, name, value, unit); eight strings give two
        /// items. A count that is not a multiple of four throws IndexOutOfRangeException.
        /// </summary>
        private static HistoryEntry Entry(DateTime time, byte slave, string type, params string[] keyNameValueUnit)
        {
            var items = new List<RegisterHistoryItem>();
            for (int i = 0; i < keyNameValueUnit.Length; i += 4)
                items.Add(new RegisterHistoryItem { RegisterKey = keyNameValueUnit[i], RegisterName = keyNameValueUnit[i + 1], DisplayValue = keyNameValueUnit[i + 2], Unit = keyNameValueUnit[i + 3] });
            return new HistoryEntry { Timestamp = time, SlaveAddress = slave, DeviceTypeId = type, Items = items };
        }

        /// <summary>
        /// Adds five entries of two items each: slave 1 type A at T0+0, 1 and 2 s with values 100
        /// to 102, and slave 2 type B at T0+0 and 1 s with values 200 and 201.
        /// </summary>
        private void AddReadings()
        {
            for (int s = 0; s < 3; s++)
            {
                _store.Add(Entry(T0.AddSeconds(s), 1, "A", "04:0000", "Resistance", (100 + s).ToString(), "", "04:0007", "Alarm", "Normal", ""));
                if (s < 2)
                    _store.Add(Entry(T0.AddSeconds(s), 2, "B", "04:0000", "Resistance", (200 + s).ToString(), "", "04:0007", "Alarm", "Alarm", ""));
            }
        }

        private static void Execute(string sql)
        {
            using (var conn = new SqliteConnection("Data Source=" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "history", "history.db")))
            {
                conn.Open();
                var cmd = conn.CreateCommand();
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
        }

        [Fact]
        public void PagedQueryGroupsByTimeAndSlave()
        {
            AddReadings();
            long total;

            // The total counts entries (time and slave pairs), giving 5 rather than the 10 flat
            // rows. A page of 2 holds two entries, so four rows ordered by time and then slave: T0
            // slave 1, then T0 slave 2.
            var page1 = _store.GetFlatRowsByFilterPaged(null, null, null, null, 1, 2, out total);
            Assert.Equal(5, total);
            Assert.Equal(new[] { "100", "Normal", "200", "Alarm" }, page1.Select(r => r.DisplayValue));
            // Page 3 holds only the fifth entry, slave 1 at T0+2 s.
            var page3 = _store.GetFlatRowsByFilterPaged(null, null, null, null, 3, 2, out total);
            Assert.Equal(new[] { "102", "Normal" }, page3.Select(r => r.DisplayValue));
            // A page past the end returns the last page rather than nothing.
            var pastEnd = _store.GetFlatRowsByFilterPaged(null, null, null, null, 9, 2, out total);
            Assert.Equal(page3.Select(r => r.DisplayValue), pastEnd.Select(r => r.DisplayValue));

            var slave2 = _store.GetFlatRowsByFilterPaged(null, null, 2, null, 1, 10, out total);
            Assert.Equal(2, total);
            Assert.All(slave2, r => Assert.Equal(2, r.SlaveAddress));
            _store.GetFlatRowsByFilterPaged(null, null, null, "A", 1, 10, out total);
            Assert.Equal(3, total);
            // The range T0+1 s to T0+1.5 s includes its start, so it takes both entries at T0+1 s:
            // total 2 with values 101 and 201.
            var second = _store.GetFlatRowsByFilterPaged(T0.AddSeconds(1), T0.AddSeconds(1.5), null, null, 1, 10, out total);
            Assert.Equal(2, total);
            Assert.Equal(new[] { "101", "Normal", "201", "Alarm" }, second.Select(r => r.DisplayValue));
        }

        [Fact]
        public void GetAllReturnsEachFlushedEntryOnce()
        {
            AddReadings();
            _store.Flush(null);

            // Five entries means no flushed entry is returned twice, once stored and once pending.
            Assert.Equal(5, _store.GetAll().Count);
        }

        [Fact]
        public void FailedFlushKeepsItsEntriesForTheNextFlush()
        {
            _store.Add(Entry(T0, 1, "A", "04:0000", "Resistance", "120", ""));
            // With the table renamed, the flush's insert cannot succeed. Flush must not throw and
            // must keep the entry; after the rename back, the second flush writes it, so exactly
            // one record exists, not zero or two.
            Execute("ALTER TABLE HistoryRecords RENAME TO HistoryRecordsAway;");

            _store.Flush(null);
            Execute("ALTER TABLE HistoryRecordsAway RENAME TO HistoryRecords;");
            _store.Flush(null);

            Assert.Equal(1, _store.GetRecordCount());
        }

        [Fact]
        public void PivotExportMatchesColumnsByKeyThenName()
        {
            // Two items share key 04:0000 as the Resistance and Unit bit fields, and the Voltage
            // item has an empty key.
            _store.Add(Entry(T0, 1, "A",
                "04:0000", "Resistance", "120", "", "04:0000", "Unit", "MΩ", "",
                "04:0007", "Alarm", "Alarm", "",
                "", "Voltage", "5", "V"));
            // The bit-field column joins its named fields with a space, giving "120 MΩ". Alarm
            // matches by key. The Voltage column's key 03:0001 matches no item, so it falls back
            // to the name and joins value and unit directly, giving "5V".
            var columns = new List<PivotColumnInfo>
            {
                new PivotColumnInfo { RegisterKey = "04:0000", ColumnName = "Insulation Resistance", IsBitField = true, BitFieldNames = new List<string> { "Resistance", "Unit" } },
                new PivotColumnInfo { RegisterKey = "04:0007", ColumnName = "Alarm" },
                new PivotColumnInfo { RegisterKey = "03:0001", ColumnName = "Voltage" }
            };
            string file = Path.GetTempFileName();

            _store.ExportCsvPivot(file, null, null, null, null, columns);

            Assert.Equal(new[] { "Time,Slave,Insulation Resistance,Alarm,Voltage", "2026-03-01 10:00:00.000,1,120 MΩ,Alarm,5V" }, File.ReadAllLines(file));
            File.Delete(file);
        }

        [Fact]
        public void FlatExportResolvesTypeNames()
        {
            _store.Add(Entry(T0, 3, "A", "04:0000", "Resistance", "120", "", "04:0007", "Alarm", "Normal", ""));
            string file = Path.GetTempFileName();

            // The resolver turns type id A into a display name. That name holds a comma, so the
            // CSV quotes it, and the empty unit leaves a trailing comma.
            _store.ExportCsv(file, null, null, null, null, id => id == "A" ? "Monitor, built-in" : null);

            Assert.Equal(new[]
            {
                "Time,Slave,Device Type,Register,Value,Unit",
                "2026-03-01 10:00:00.000,3,\"Monitor, built-in\",Resistance,120,",
                "2026-03-01 10:00:00.000,3,\"Monitor, built-in\",Alarm,Normal,"
            }, File.ReadAllLines(file));
            File.Delete(file);
        }

        [Fact]
        public void ClearRemovesMatchingStoredAndPendingRows()
        {
            AddReadings();
            _store.GetRecordCount();
            _store.Flush(null);
            // These two entries stay pending after the flush above, one for each slave.
            _store.Add(Entry(T0.AddSeconds(5), 1, "A", "04:0000", "Resistance", "1", ""));
            _store.Add(Entry(T0.AddSeconds(5), 2, "B", "04:0000", "Resistance", "2", ""));

            // Filtering on slave 1 removes its three stored entries and its pending one. What
            // remains is slave 2's two stored entries (four rows) plus its pending entry (one
            // row), giving 5.
            _store.Clear(null, null, 1, null);

            var rows = _store.GetFlatRowsByFilter(null, null, null, null);
            Assert.Equal(5, rows.Count);
            Assert.All(rows, r => Assert.Equal(2, r.SlaveAddress));
            _store.Clear();
            Assert.Equal(0, _store.GetRecordCount());
        }

        [Fact]
        public void OlderDatabaseIsUpgradedWithItsRows()
        {
            // The store is disposed and the pools cleared so no open connection holds the file.
            // Then the database and its -wal and -shm side files are deleted, so the older table
            // is built from nothing.
            _store.Dispose();
            SqliteConnection.ClearAllPools();
            string db = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "history", "history.db");
            foreach (var f in new[] { db, db + "-wal", db + "-shm" }) File.Delete(f);
            using (var conn = new SqliteConnection("Data Source=" + db))
            {
                conn.Open();
                var cmd = conn.CreateCommand();
                // The older table has no register key column, and its Unit is NULL.
                cmd.CommandText = @"CREATE TABLE HistoryRecords (Id INTEGER PRIMARY KEY AUTOINCREMENT, Timestamp TEXT NOT NULL, SlaveAddress INTEGER NOT NULL,
    DeviceType TEXT NOT NULL, RegisterName TEXT NOT NULL, DisplayValue TEXT NOT NULL, Unit TEXT);
INSERT INTO HistoryRecords (Timestamp, SlaveAddress, DeviceType, RegisterName, DisplayValue, Unit) VALUES ('2025-12-31 23:59:59.000', 4, 'A', 'Resistance', '77', NULL);";
                cmd.ExecuteNonQuery();
            }
            // Clearing the pools again makes the new store open the file afresh.
            SqliteConnection.ClearAllPools();

            // Opening the store must upgrade the table while keeping its row. The missing key and
            // the NULL unit come back as empty strings, and the old DeviceType value still matches
            // the type filter "A".
            _store = new HistoryStore();

            var row = Assert.Single(_store.GetFlatRowsByFilter(null, null, null, "A"));
            Assert.Equal(4, row.SlaveAddress);
            Assert.Equal("", row.RegisterKey);
            Assert.Equal("77", row.DisplayValue);
            Assert.Equal("", row.Unit);
        }
    }
}
