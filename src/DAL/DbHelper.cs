/*
 * Runs parameterized SQL on PostgreSQL with the "ImageCloud" connection string of the config file.
 */
using Npgsql;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;

namespace DAL
{
    public static class DbHelper
    {
        private static NpgsqlCommand command(NpgsqlConnection conn, string sql, object[] values)
        {
            NpgsqlCommand cmd = new NpgsqlCommand(sql, conn);
            for (int i = 0; i < values.Length; i++)
            {
                // Values bind by position to @p0, @p1 and so on; a null value goes in as
                // DBNull.Value, which is SQL NULL.
                cmd.Parameters.AddWithValue("p" + i, values[i] ?? DBNull.Value);
            }
            return cmd;
        }

        private static NpgsqlConnection open()
        {
            // Each call opens its own connection; a missing ImageCloud entry makes the indexer
            // return null, and this line then throws NullReferenceException.
            NpgsqlConnection conn = new NpgsqlConnection(ConfigurationManager.ConnectionStrings["ImageCloud"].ConnectionString);
            conn.Open();
            return conn;
        }

        /// <summary>
        /// Runs sql with values as @p0, @p1, ... and returns the rows changed.
        /// </summary>
        public static int Execute(string sql, params object[] values)
        {
            // Disposing returns the connection to Npgsql's pool once the statement has run.
            using (NpgsqlConnection conn = open())
            using (NpgsqlCommand cmd = command(conn, sql, values))
            {
                return cmd.ExecuteNonQuery();
            }
        }

        public static List<T> Query<T>(string sql, Func<IDataRecord, T> map, params object[] values)
        {
            List<T> list = new List<T>();
            using (NpgsqlConnection conn = open())
            using (NpgsqlCommand cmd = command(conn, sql, values))
            using (NpgsqlDataReader reader = cmd.ExecuteReader())
            {
                // map sees the live reader once per row, so it must copy values out and not keep
                // the record.
                while (reader.Read())
                {
                    list.Add(map(reader));
                }
            }
            return list;
        }
    }
}
