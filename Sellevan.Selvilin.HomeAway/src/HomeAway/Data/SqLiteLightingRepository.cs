/*
 * Stores a lighting schedule in a SQLite file: time slots keyed by day and index, each holding
 * scene and room records. Every public method first checks that the database file exists; if it
 * does not, the method returns null, zero, an empty map or nothing. Otherwise it runs its work
 * through Read or Write, which dispose the connection after each call and print failures to the
 * console instead of throwing. Slot queries share one LEFT JOIN select, and Fold regroups its rows
 * into TimeSlot objects. Record inserts go through InsertRecords inside a transaction that is
 * committed only after the insert call returns.
 */
namespace Sellevan.Selvilin.HomeAway.Data
{
    using Sellevan.Selvilin.HomeAway.Models;
    using Mono.Data.Sqlite;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;

    using File = global::Crestron.SimplSharp.CrestronIO.File;

    /// <summary>
    /// SQLite implementation of <see cref="ILightingRepository"/>.
    /// Uses the Sql utilities so query rows are read as IDataRecords.
    /// </summary>
    public class SqLiteLightingRepository : SqLiteBaseRepository, ILightingRepository
    {
        /// <summary>
        /// Fold reads these columns by position: 0 to 3 are slot fields and 4 to 6 are record
        /// fields, so their order must not change. The trailing space lets callers append a WHERE
        /// clause directly.
        /// </summary>
        private const string SelectSlotsWithRecords = @"SELECT t.ID, t.Day, t.Time, t.CIndex, r.ID, r.SceneID, r.RoomID
              FROM TimeSlots t
              LEFT JOIN Records r ON t.ID = r.TimeSlotId ";

        /// <inheritdoc />
        public IList<TimeSlot> GetTimeSlots(DayOfWeek day)
        {
            if (!File.Exists(DbFile))
            {
                return null;
            }

            // Sorting by CIndex happens in memory after Fold, which returns slots in the order
            // their rows arrived. If the read fails, Read yields null.
            return Read(cnn => Fold(cnn, SelectSlotsWithRecords + "WHERE t.Day = @day",
                Sql.Args("@day", (int)day)).OrderBy(s => s.CIndex).ToList());
        }

        /// <inheritdoc />
        public TimeSlot GetTimeSlot(int index, DayOfWeek day)
        {
            if (!File.Exists(DbFile))
            {
                return null;
            }

            // FirstOrDefault gives null when no slot matches. A missing file or a failed read also
            // gives null.
            return Read(cnn => Fold(cnn,
                SelectSlotsWithRecords + "WHERE t.CIndex = @index AND t.Day = @day",
                Sql.Args("@index", index, "@day", (int)day)).FirstOrDefault());
        }

        /// <inheritdoc />
        public void ReplaceSlotRecords(long timeSlotId, ICollection<Record> records)
        {
            if (!File.Exists(DbFile))
            {
                return;
            }

            Write(cnn =>
            {
                // The delete and the inserts share one transaction. If an insert throws, Write
                // catches it and the transaction is disposed without Commit, which rolls back the
                // delete.
                using (var transaction = cnn.BeginTransaction())
                {
                    Sql.Execute(cnn, transaction,
                        "DELETE FROM Records WHERE TimeSlotId = @timeSlotId",
                        Sql.Args("@timeSlotId", timeSlotId));

                    // A null or empty collection still commits the delete, so the slot ends up
                    // with no records. Every inserted row uses the timeSlotId argument, not each
                    // record's own TimeSlot.
                    if (records != null && records.Count > 0)
                    {
                        InsertRecords(cnn, transaction, records
                            .Where(r => r != null)
                            .Select(r => Tuple.Create(r.SceneId, r.RoomId, timeSlotId)));
                    }

                    transaction.Commit();
                }
            });
        }

        /// <inheritdoc />
        public void SaveRecord(Record record)
        {
            if (record == null)
            {
                return;
            }

            // Wrapping the record in an array sends it through the same file check and transaction
            // as a batch.
            SaveRecords(new[] { record });
        }

        /// <inheritdoc />
        public void SaveRecords(ICollection<Record> records)
        {
            if (!File.Exists(DbFile) || records == null || records.Count == 0)
            {
                return;
            }

            Write(cnn =>
            {
                using (var transaction = cnn.BeginTransaction())
                {
                    // Records without a TimeSlot are skipped, because their slot id comes from
                    // r.TimeSlot.Id.
                    InsertRecords(
                        cnn,
                        transaction,
                        records.Where(r => r != null && r.TimeSlot != null).Select(r => Tuple.Create(r.SceneId, r.RoomId, r.TimeSlot.Id)));

                    transaction.Commit();
                }
            });
        }

        /// <inheritdoc />
        public void RemoveRecord(Record record)
        {
            if (!File.Exists(DbFile) || record == null)
            {
                return;
            }

            // Deletes a single row by id, with no transaction.
            Write(cnn => Sql.Execute(cnn, null, "DELETE FROM Records WHERE ID = @id",
                Sql.Args("@id", record.Id)));
        }

        /// <inheritdoc />
        public IDictionary<DayOfWeek, int> CountFilledSlotsPerDay()
        {
            // The map is created before the file check, so a missing file gives an empty map
            // rather than null. A read that fails partway returns whatever rows were added before
            // the failure.
            var counts = new Dictionary<DayOfWeek, int>();
            if (!File.Exists(DbFile))
            {
                return counts;
            }

            // Read is used here only for its connection and error handling. The lambda fills
            // counts as a side effect and returns null.
            Read<object>(cnn =>
            {
                // COUNT(DISTINCT t.ID) counts filled slots, not records. For example, a Monday
                // slot with 3 records and another with 1 give Monday = 2. Days with no filled slot
                // are absent from the map.
                Sql.Query(cnn,
                    @"SELECT t.Day, COUNT(DISTINCT t.ID)
                      FROM TimeSlots t
                      INNER JOIN Records r ON t.ID = r.TimeSlotId
                      GROUP BY t.Day",
                    null,
                    row => counts[(DayOfWeek)Convert.ToInt32(row.GetValue(0))] = Convert.ToInt32(row.GetValue(1)));
                return null;
            });

            return counts;
        }

        /// <inheritdoc />
        public IDictionary<DayOfWeek, IDictionary<int, int>> GetSlotGrid()
        {
            var grid = new Dictionary<DayOfWeek, IDictionary<int, int>>();
            if (!File.Exists(DbFile))
            {
                return grid;
            }

            Read<object>(cnn =>
            {
                // The inner join drops empty slots, and COUNT(r.ID) counts records per slot. For
                // example, a Tuesday slot at CIndex 4 with two records gives grid[Tuesday][4] = 2.
                Sql.Query(cnn,
                    @"SELECT t.Day, t.CIndex, COUNT(r.ID)
                      FROM TimeSlots t
                      INNER JOIN Records r ON t.ID = r.TimeSlotId
                      GROUP BY t.Day, t.CIndex",
                    null,
                    row =>
                    {
                        var day = (DayOfWeek)Convert.ToInt32(row.GetValue(0));
                        IDictionary<int, int> dayMap;
                        // The inner map for a day is created on that day's first row.
                        if (!grid.TryGetValue(day, out dayMap))
                        {
                            dayMap = new Dictionary<int, int>();
                            grid[day] = dayMap;
                        }
                        dayMap[Convert.ToInt32(row.GetValue(1))] = Convert.ToInt32(row.GetValue(2));
                    });
                return null;
            });

            return grid;
        }

        /// <inheritdoc />
        public int CountTimeSlots()
        {
            if (!File.Exists(DbFile))
            {
                return 0;
            }

            // Counts every slot, including empty ones. A failed read returns default(int), which
            // is 0.
            return Read(cnn => Sql.ExecuteScalarInt(cnn, "SELECT COUNT(*) FROM TimeSlots", null));
        }

        /// <summary>
        /// Inserts <c>(SceneID, RoomID, TimeSlotId)</c> rows as one parameterised batch.
        /// </summary>
        private static void InsertRecords(
            SqliteConnection cnn,
            SqliteTransaction transaction,
            IEnumerable<Tuple<int, int, long>> rows)
        {
            // Each tuple supplies one parameter set: Item1 is the scene, Item2 the room and Item3
            // the slot id.
            Sql.ExecuteMany(cnn, transaction,
                "INSERT INTO Records (SceneID, RoomID, TimeSlotId) VALUES (@sceneId, @roomId, @timeSlotId)",
                rows.Select(r => Sql.Args(
                    "@sceneId", r.Item1,
                    "@roomId", r.Item2,
                    "@timeSlotId", r.Item3)));
        }

        /// <summary>
        /// Folds joined TimeSlot/Record rows (the LEFT JOIN emits one row per Record, or a
        /// NULL Record id for empty slots) back into one <see cref="TimeSlot"/> per slot.
        /// An empty slot yields its slot with no Records.
        /// </summary>
        private static IEnumerable<TimeSlot> Fold(
            SqliteConnection cnn,
            string sql,
            IDictionary<string, object> parameters)
        {
            // slots removes duplicate slots by id, while order keeps them in first-seen order for
            // the returned sequence.
            var slots = new Dictionary<long, TimeSlot>();
            var order = new List<TimeSlot>();

            Sql.Query(cnn, sql, parameters, row =>
            {
                var slotId = Convert.ToInt64(row.GetValue(0));
                TimeSlot slot;
                // A slot with two records arrives as two rows. The first row creates the slot; the
                // second finds it and only adds its record.
                if (!slots.TryGetValue(slotId, out slot))
                {
                    slot = new TimeSlot
                    {
                        Id = slotId,
                        Day = (DayOfWeek)Convert.ToInt32(row.GetValue(1)),
                        Time = Sql.NullableString(row, 2),
                        CIndex = Convert.ToInt32(row.GetValue(3))
                    };
                    slots.Add(slotId, slot);
                    order.Add(slot);
                }

                // Record columns are NULL when the slot has no Record (LEFT JOIN).
                var recordId = Sql.NullableLong(row, 4);
                // An empty slot is still returned, with no records added.
                if (recordId.HasValue)
                {
                    // Each record points back to its slot, so slot and records reference each
                    // other.
                    slot.Records.Add(new Record
                    {
                        Id = recordId.Value,
                        SceneId = Convert.ToInt32(row.GetValue(5)),
                        RoomId = Convert.ToInt32(row.GetValue(6)),
                        TimeSlot = slot
                    });
                }
            });

            return order;
        }

        /// <summary>
        /// Opens a connection and runs a read query, returning the default value when it fails.
        /// </summary>
        private static T Read<T>(Func<SqliteConnection, T> query)
        {
            using (var cnn = SimpleDbConnection())
            {
                try
                {
                    // Open sits inside the try, so connection failures are logged and turned into
                    // the default value too. GetBaseException reports the innermost error message.
                    cnn.Open();
                    return query(cnn);
                }
                catch (Exception ex)
                {
                    global::Crestron.SimplSharp.CrestronConsole.PrintLine("[HomeAway] Database read failed: " + ex.GetBaseException().Message);
                    // default(T) is null for the list and slot queries, and 0 for CountTimeSlots.
                    return default(T);
                }
            }
        }

        /// <summary>
        /// Runs a write command without expecting a result.
        /// </summary>
        private static void Write(Action<SqliteConnection> command)
        {
            using (var cnn = SimpleDbConnection())
            {
                try
                {
                    cnn.Open();
                    // Exceptions from the command, including a failed Commit, are logged and
                    // swallowed here, so the caller gets no error.
                    command(cnn);
                }
                catch (Exception ex)
                {
                    global::Crestron.SimplSharp.CrestronConsole.PrintLine("[HomeAway] Database write failed: " + ex.GetBaseException().Message);
                }
            }
        }
    }
}
