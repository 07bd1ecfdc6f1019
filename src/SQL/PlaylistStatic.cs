/*
 * Keeps each collection's tracks in its own table of collections.db under persistentDataPath,
 * named after the collection and holding name and path columns. Every public method opens and
 * disposes its own connection. Where a method reads or writes, it creates the table first, so an
 * unknown collection reads as empty and leaves an empty table behind. Rows come back in rowid
 * order, which is the order UpdateTable inserted them.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using UnityEngine;

namespace SQL
{
    // Таблицы коллекций в SQLite: одна таблица на коллекцию (name, path)
    public static class PlaylistStatic
    {
        /// <summary>
        /// The caller owns the open connection and must dispose it; Microsoft.Data.Sqlite creates
        /// the database file when it does not exist.
        /// </summary>
        public static SqliteConnection OpenConnection()
        {
            SqliteConnection connection = new SqliteConnection("Data Source=" + Path.Combine(Application.persistentDataPath, "collections.db"));
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Table names cannot be parameters, so the name is wrapped in double quotes with inner
        /// quotes doubled: My "Hits" becomes "My ""Hits""".
        /// </summary>
        public static string Quote(string tableName)
        {
            return "\"" + tableName.Replace("\"", "\"\"") + "\"";
        }

        static async Task ExecuteAsync(SqliteConnection connection, string sql)
        {
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = sql;
                await command.ExecuteNonQueryAsync();
            }
        }

        static Task CreateTable(SqliteConnection connection, string tableName)
        {
            return ExecuteAsync(connection, $"CREATE TABLE IF NOT EXISTS {Quote(tableName)} (name TEXT, path TEXT)");
        }

        public static async Task ClearTable(string tableName)
        {
            using (SqliteConnection connection = OpenConnection())
            {
                // Creating the table first lets clearing an unknown collection succeed instead of
                // failing on a missing table.
                await CreateTable(connection, tableName);
                await ExecuteAsync(connection, $"DELETE FROM {Quote(tableName)}");
            }
        }

        /// <summary>
        /// IF EXISTS makes deleting an unknown collection a no-op.
        /// </summary>
        public static async Task DeleteTable(string tableName)
        {
            using (SqliteConnection connection = OpenConnection())
            {
                await ExecuteAsync(connection, $"DROP TABLE IF EXISTS {Quote(tableName)}");
            }
        }

        // append = false: таблица заменяется списком целиком
        public static async Task UpdateTable(string tableName, List<(string name, string path)> list, bool append)
        {
            // A null list leaves the table as it was, without even creating it.
            if (list == null) return;

            using (SqliteConnection connection = OpenConnection())
            {
                await CreateTable(connection, tableName);
                // The delete and the inserts commit together; if any insert throws, disposing the
                // uncommitted transaction rolls back and the old rows stay.
                using (SqliteTransaction transaction = connection.BeginTransaction())
                {
                    if (!append)
                    {
                        await ExecuteAsync(connection, $"DELETE FROM {Quote(tableName)}");
                    }
                    foreach ((string name, string path) track in list)
                    {
                        using (SqliteCommand command = connection.CreateCommand())
                        {
                            command.CommandText = $"INSERT INTO {Quote(tableName)} (name, path) VALUES ($name, $path)";
                            command.Parameters.AddWithValue("$name", track.name);
                            command.Parameters.AddWithValue("$path", track.path);
                            await command.ExecuteNonQueryAsync();
                        }
                    }
                    transaction.Commit();
                }
            }
        }

        public static async Task<List<(string name, string path)>> GetTracksAsync(string tableName)
        {
            List<(string name, string path)> tracks = new List<(string name, string path)>();
            using (SqliteConnection connection = OpenConnection())
            {
                await CreateTable(connection, tableName);
                using (SqliteCommand command = connection.CreateCommand())
                {
                    // rowid follows insertion, so the list order given to UpdateTable comes back
                    // unchanged.
                    command.CommandText = $"SELECT name, path FROM {Quote(tableName)} ORDER BY rowid";
                    using (SqliteDataReader reader = await command.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            tracks.Add((reader.GetString(0), reader.GetString(1)));
                        }
                    }
                }
            }
            return tracks;
        }
    }
}
