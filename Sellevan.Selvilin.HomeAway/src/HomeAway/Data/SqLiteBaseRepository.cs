/*
 * Makes sure a local SQLite database exists for storing recordings, creating it only when the file
 * is missing. When it is missing, the code creates each folder on the path, then the TimeSlots and
 * Records tables with their indexes, then fills TimeSlots with seven days of slots, in that order.
 * Any exception is caught, and its innermost message is kept in LastInitialisationError.
 * SimpleDbConnection hands every caller a new, unopened connection to the same file.
 */
using System;
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronIO;
using Mono.Data.Sqlite;

namespace Sellevan.Selvilin.HomeAway.Data
{
    /// <summary>
    /// Creates and seeds the recording database the first time the driver runs.
    /// </summary>
    public class SqLiteBaseRepository
    {
        public static string DbFile
        {
            get { return "/user/Data/ThirdParty/SELLEVANDrivers/CHHOMEAWAY/Lighting.db"; }
        }

        /// <summary>Human-readable reason the database could not be created, or null when it could.</summary>
        public static string LastInitialisationError { get; private set; }

        /// <summary>
        /// Creates the database and its schema if they do not already exist.
        ///
        /// Any failure is reported and false is returned rather than letting the exception escape.
        /// </summary>
        public static bool EnsureDatabase()
        {
            try
            {
                // Only the file's existence is checked, so the schema inside an existing file is
                // never inspected.
                if (File.Exists(DbFile))
                {
                    return true;
                }

                CreateFolders();
                CreateDatabase();
                SeedDb();

                CrestronConsole.PrintLine("[HomeAway] Created recording database at " + DbFile);
                LastInitialisationError = null;
                return true;
            }
            catch (Exception ex)
            {
                // GetBaseException unwraps nested exceptions, so the innermost message is the one
                // stored.
                LastInitialisationError = ex.GetBaseException().Message;
                CrestronConsole.PrintLine("[HomeAway] Could not create the recording database at " + DbFile + ": " + LastInitialisationError);
                return false;
            }
        }

        public static SqliteConnection SimpleDbConnection()
        {
            // The caller must open and dispose each returned connection.
            return new SqliteConnection("URI=file:" + DbFile);
        }

        private static void CreateFolders()
        {
            string result = string.Empty;

            // Splitting "/user/Data/…/CHHOMEAWAY" on '/' gives a leading empty entry, which is
            // skipped, so "/user" is built first and then each deeper folder in turn.
            foreach (string folder in DbFile.Substring(0, DbFile.LastIndexOf('/')).Split('/'))
            {
                if (string.IsNullOrEmpty(folder))
                {
                    continue;
                }

                result = result + "/" + folder;
                if (!Directory.Exists(result))
                {
                    Directory.CreateDirectory(result);
                }
            }
        }

        private static void CreateDatabase()
        {
            using (SqliteConnection cnn = SimpleDbConnection())
            {
                cnn.Open();

                // These statements have no IF NOT EXISTS. They run only on the path where the file
                // did not exist beforehand.
                Sql.Execute(cnn, null, @"CREATE TABLE TimeSlots
                        (
                            ID          integer primary key AUTOINCREMENT,
                            Day         varchar(100) not null,
                            Time        varchar(50) not null,
                            CIndex      integer not null
                        )");

                Sql.Execute(cnn, null, @"CREATE TABLE Records
                        (
                            ID          integer primary key AUTOINCREMENT,
                            SceneID     integer not null,
                            RoomID      integer not null,
                            TimeSlotId  integer not null,
                            FOREIGN KEY(TimeSlotId) REFERENCES TimeSlots(ID)
                        )");

                // Indexes Records by slot, and TimeSlots by day then slot position.
                Sql.Execute(cnn, null, "CREATE INDEX IF NOT EXISTS IX_Records_TimeSlotId ON Records(TimeSlotId)");
                Sql.Execute(cnn, null, "CREATE INDEX IF NOT EXISTS IX_TimeSlots_Day_CIndex ON TimeSlots(Day, CIndex)");
            }
        }

        private static void SeedDb()
        {
            using (SqliteConnection cnn = SimpleDbConnection())
            {
                cnn.Open();
                // All seven days are inserted in one transaction. If any insert throws, Commit is
                // never reached.
                using (SqliteTransaction trans = cnn.BeginTransaction())
                {
                    // Days are stored as 0 to 6.
                    for (int i = 0; i <= 6; i++)
                    {
                        // The recursive CTE starts num at 0 and adds 5 while num is below 1435,
                        // giving 288 rows per day with ind running from 1 to 288. TIME keeps only
                        // the clock part, so num 65 with ind 14 is stored as "01:05:00".
                        Sql.Execute(cnn, trans, @"WITH q AS
                            (
                                SELECT  0 AS num, 1 as ind
                                UNION ALL
                                SELECT  num + " + 5 + @", ind + 1
                                FROM    q
                                WHERE num < (24 * 60) - " + 5 + @"
                            )
                            INSERT INTO TimeSlots
                            SELECT
                            NULL as id,
                            " + i + @" AS Day,
                            TIME('now','start of day', 'weekday 1', num || ' minute') as time,
                            ind AS CIndex
                            FROM    q;");
                    }
                    trans.Commit();
                }
            }
        }
    }
}
