using System;
using System.Collections.Generic;
using System.Data;
using Crestron.SimplSharp;
using Mono.Data.Sqlite;

namespace Sellevan.Selvilin.HomeAway.Data
{
    /// <summary>
    /// The small set of ADO.NET operations the repositories need, written out once so the
    /// parameter/reader boilerplate lives in exactly one place.
    /// </summary>
    internal static class Sql
    {
        /// <summary>Runs a command that returns no rows and reports the number of rows it affected.</summary>
        public static int Execute(SqliteConnection cnn, SqliteTransaction transaction, string sql, IDictionary<string, object> parameters = null)
        {
            using (SqliteCommand command = Command(cnn, transaction, sql, parameters))
            {
                // Returns the count of rows that SQLite reports as changed.
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>Runs a command and returns its single scalar value, or the fallback when it returns nothing.</summary>
        public static int ExecuteScalarInt(SqliteConnection cnn, string sql, IDictionary<string, object> parameters = null, int fallback = 0)
        {
            using (SqliteCommand command = Command(cnn, null, sql, parameters))
            {
                object value = command.ExecuteScalar();
                // No row, or a NULL, gives the fallback. A value outside the int range throws
                // OverflowException.
                return value == null || value == DBNull.Value ? fallback : Convert.ToInt32(value);
            }
        }

        /// <summary>
        /// Runs a query and reads every row, leaving the mapping of column to property to the caller.
        /// </summary>
        public static void Query(SqliteConnection cnn, string sql, IDictionary<string, object> parameters, Action<IDataRecord> read)
        {
            using (SqliteCommand command = Command(cnn, null, sql, parameters))
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                // The record passed to read is the live reader, so values must be taken inside the
                // callback.
                while (reader.Read())
                {
                    read(reader);
                }
            }
        }

        /// <summary>Executes several parameter sets of one command inside a caller-owned transaction.</summary>
        public static void ExecuteMany(SqliteConnection cnn, SqliteTransaction transaction, string sql, IEnumerable<IDictionary<string, object>> parameterSets)
        {
            using (SqliteCommand command = new SqliteCommand(sql, cnn, transaction))
            {
                // Records whether the parameters exist yet: the first set creates them, and each
                // later set only overwrites values by name. A name missing from a later set keeps
                // its previous value. An empty sequence runs nothing.
                bool parametersCreated = false;

                foreach (IDictionary<string, object> set in parameterSets)
                {
                    if (!parametersCreated)
                    {
                        foreach (KeyValuePair<string, object> parameter in set)
                        {
                            command.Parameters.AddWithValue(parameter.Key, parameter.Value);
                        }

                        parametersCreated = true;
                    }
                    else
                    {
                        foreach (KeyValuePair<string, object> parameter in set)
                        {
                            // Only names created by the first set can be updated here.
                            command.Parameters[parameter.Key].Value = parameter.Value;
                        }
                    }

                    // Each set runs at once within the caller's transaction; nothing is committed
                    // here.
                    command.ExecuteNonQuery();
                }
            }
        }

        public static int? NullableInt(IDataRecord row, int ordinal)
        {
            // DBNull becomes null. A value outside the int range throws.
            return row.IsDBNull(ordinal) ? (int?)null : Convert.ToInt32(row.GetValue(ordinal));
        }

        public static long? NullableLong(IDataRecord row, int ordinal)
        {
            return row.IsDBNull(ordinal) ? (long?)null : Convert.ToInt64(row.GetValue(ordinal));
        }

        public static string NullableString(IDataRecord row, int ordinal)
        {
            return row.IsDBNull(ordinal) ? null : Convert.ToString(row.GetValue(ordinal));
        }

        /// <summary>Builds a parameter dictionary in one expression: <c>Sql.Args("id", id, "name", name)</c>.</summary>
        public static IDictionary<string, object> Args(params object[] nameThenValue)
        {
            Dictionary<string, object> parameters = new Dictionary<string, object>();

            // Reads name/value pairs. A trailing name without a value is dropped, and a repeated
            // name keeps its last value; for example, Args("a", 1, "b") gives { a = 1 }. Every
            // name must be a string, or the cast throws.
            for (int i = 0; i + 1 < nameThenValue.Length; i += 2)
            {
                parameters[(string)nameThenValue[i]] = nameThenValue[i + 1];
            }

            return parameters;
        }

        private static SqliteCommand Command(SqliteConnection cnn, SqliteTransaction transaction, string sql, IDictionary<string, object> parameters)
        {
            // The caller owns the returned command and disposes it.
            SqliteCommand command = new SqliteCommand(sql, cnn, transaction);

            if (parameters != null)
            {
                foreach (KeyValuePair<string, object> parameter in parameters)
                {
                    command.Parameters.AddWithValue(parameter.Key, parameter.Value);
                }
            }

            return command;
        }
    }
}
