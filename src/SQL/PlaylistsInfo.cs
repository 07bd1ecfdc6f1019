/*
 * Stores one row per collection in the PlaylistsInfo table of the same database, keyed by Name,
 * with the source type, URL, credentials and out-of-date flag. Every command is built through
 * Command, which first creates the table if needed, so each method works on a fresh database.
 * Deleting a row leaves the collection's track table in place.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace SQL
{
    // Сведения о коллекции; все коллекции записаны в таблице PlaylistsInfo
    public class PlaylistsInfo
    {
        public string Name;
        public int Type; // 0 папка, 1 HTTP, 2 SFTP
        /// <summary>
        /// The empty defaults, and the ?? "" on save, keep these columns non-null, so GetString
        /// never reads NULL from rows written here.
        /// </summary>
        public string Url = "";
        public string Login = "";
        public string Password = "";
        public bool isOutDate;

        const string CreateSql = "CREATE TABLE IF NOT EXISTS PlaylistsInfo (Name TEXT PRIMARY KEY, Type INTEGER, Url TEXT, Login TEXT, Password TEXT, isOutDate INTEGER)";

        /// <summary>
        /// Runs the CREATE statement synchronously on the same command, then swaps in sql; the
        /// caller disposes the returned command.
        /// </summary>
        static SqliteCommand Command(SqliteConnection connection, string sql)
        {
            SqliteCommand command = connection.CreateCommand();
            command.CommandText = CreateSql;
            command.ExecuteNonQuery();
            command.CommandText = sql;
            return command;
        }

        public static async Task SavePlaylistInfo(PlaylistsInfo info)
        {
            using (SqliteConnection connection = PlaylistStatic.OpenConnection())
            using (SqliteCommand command = Command(connection, "INSERT OR REPLACE INTO PlaylistsInfo VALUES ($name, $type, $url, $login, $password, $outDate)"))
            {
                command.Parameters.AddWithValue("$name", info.Name);
                command.Parameters.AddWithValue("$type", info.Type);
                command.Parameters.AddWithValue("$url", info.Url ?? "");
                command.Parameters.AddWithValue("$login", info.Login ?? "");
                command.Parameters.AddWithValue("$password", info.Password ?? "");
                command.Parameters.AddWithValue("$outDate", info.isOutDate);
                await command.ExecuteNonQueryAsync();
            }
        }

        // name = null: все коллекции
        public static async Task<List<PlaylistsInfo>> GetPlaylistsInfo(string name = null)
        {
            List<PlaylistsInfo> infos = new List<PlaylistsInfo>();
            using (SqliteConnection connection = PlaylistStatic.OpenConnection())
            using (SqliteCommand command = Command(connection, "SELECT * FROM PlaylistsInfo WHERE $name IS NULL OR Name = $name ORDER BY rowid"))
            {
                // A null name binds DBNull, which makes $name IS NULL true for every row.
                // Otherwise only the matching Name is returned, which is at most one row because
                // Name is the key.
                command.Parameters.AddWithValue("$name", (object)name ?? System.DBNull.Value);
                using (SqliteDataReader reader = await command.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        // Columns are read by position, matching the order in CreateSql.
                        infos.Add(new PlaylistsInfo
                        {
                            Name = reader.GetString(0),
                            Type = reader.GetInt32(1),
                            Url = reader.GetString(2),
                            Login = reader.GetString(3),
                            Password = reader.GetString(4),
                            isOutDate = reader.GetBoolean(5)
                        });
                    }
                }
            }
            return infos;
        }

        public static async Task DeletePlaylistInfo(string name)
        {
            using (SqliteConnection connection = PlaylistStatic.OpenConnection())
            using (SqliteCommand command = Command(connection, "DELETE FROM PlaylistsInfo WHERE Name = $name"))
            {
                command.Parameters.AddWithValue("$name", name);
                await command.ExecuteNonQueryAsync();
            }
        }
    }
}
