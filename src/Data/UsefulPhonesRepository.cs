/*
 * Keeps a local SQLite copy of phone entries keyed by a unique RemoteKey, with an optional Uuid.
 * InitializeAsync creates the table and indexes and adds the Uuid column if it is missing, so it
 * must run before the other methods. Writes and deletes are batched in one transaction per call.
 * SearchAsync loads every row sorted by Name, then filters in memory through SearchTextNormalizer.
 * Every method opens its own connection and keeps no state beyond the path.
 */
using Microsoft.Data.Sqlite;
using alteNor.Helpers;
using alteNor.Models;

namespace alteNor.Data
{
    public sealed class UsefulPhonesRepository
    {
        private readonly string _dbPath;

        public UsefulPhonesRepository(string dbPath)
        {
            _dbPath = dbPath;
        }

        private SqliteConnection Conn() =>
            new SqliteConnection($"Data Source={_dbPath}");

        /// <summary>
        /// CREATE TABLE IF NOT EXISTS leaves an existing table untouched, so a table without Uuid
        /// gets the column added below. The Uuid index is created only afterwards, because it needs
        /// the column to exist. Running this more than once is harmless.
        /// </summary>
        public async Task InitializeAsync()
        {
            await using var c = Conn();
            await c.OpenAsync();

            var cmd = c.CreateCommand();
            cmd.CommandText = @"CREATE TABLE IF NOT EXISTS UsefulPhones (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    RemoteKey TEXT NOT NULL UNIQUE,
    Uuid TEXT NOT NULL DEFAULT '',
    Name TEXT NOT NULL,
    Phone TEXT NOT NULL,
    Address TEXT NOT NULL,
    UpdatedAt TEXT NOT NULL
);

CREATE INDEX IF NOT EXISTS IX_UsefulPhones_Search
ON UsefulPhones (Name, Phone, Address);";
            await cmd.ExecuteNonQueryAsync();

            if (!await ColumnExistsAsync(c, "UsefulPhones", "Uuid"))
            {
                var alter = c.CreateCommand();
                alter.CommandText = "ALTER TABLE UsefulPhones ADD COLUMN Uuid TEXT NOT NULL DEFAULT '';";
                await alter.ExecuteNonQueryAsync();
            }

            var idx = c.CreateCommand();
            idx.CommandText = "CREATE INDEX IF NOT EXISTS IX_UsefulPhones_Uuid ON UsefulPhones (Uuid);";
            await idx.ExecuteNonQueryAsync();
        }

        private static async Task<bool> ColumnExistsAsync(SqliteConnection c, string table, string column)
        {
            var cmd = c.CreateCommand();
            cmd.CommandText = $"PRAGMA table_info({table});";
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                var name = r.GetString(1);
                if (string.Equals(name, column, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// A null or blank search that normalizes to an empty string returns all rows. Otherwise a
        /// row is kept when its Name, Phone or Address contains the normalized text. Where keeps
        /// the Name order from the query.
        /// </summary>
        public async Task<List<UsefulPhone>> SearchAsync(string? search)
        {
            await using var c = Conn();
            await c.OpenAsync();

            var cmd = c.CreateCommand();

            var normalizedSearch = SearchTextNormalizer.Normalize(search);
            var hasSearch = !string.IsNullOrEmpty(normalizedSearch);

            // Fetch all rows and filter in-memory using SearchTextNormalizer
            if (!hasSearch)
            {
                cmd.CommandText = @"SELECT Id, RemoteKey, Uuid, Name, Phone, Address, UpdatedAt
FROM UsefulPhones
ORDER BY Name;";
            }
            else
            {
                cmd.CommandText = @"SELECT Id, RemoteKey, Uuid, Name, Phone, Address, UpdatedAt
FROM UsefulPhones
ORDER BY Name;";
            }

            var list = new List<UsefulPhone>();
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                list.Add(new UsefulPhone
                {
                    Id = r.GetInt32(0),
                    RemoteKey = r.GetString(1),
                    Uuid = r.GetString(2),
                    Name = r.GetString(3),
                    Phone = r.GetString(4),
                    Address = r.GetString(5),
                    UpdatedAt = DateTimeOffset.Parse(r.GetString(6))
                });
            }

            if (!hasSearch) return list;

            return list
                .Where(x => SearchTextNormalizer.ContainsNormalized(x.Name, normalizedSearch) ||
                            SearchTextNormalizer.ContainsNormalized(x.Phone, normalizedSearch) ||
                            SearchTextNormalizer.ContainsNormalized(x.Address, normalizedSearch))
                .ToList();
        }

        /// <summary>
        /// The conflict on the unique RemoteKey turns a repeated key into an update of every other
        /// column. If one item fails, the transaction is disposed without Commit and none of the
        /// batch is kept.
        /// </summary>
        public async Task UpsertManyAsync(IEnumerable<UsefulPhone> items)
        {
            await using var c = Conn();
            await c.OpenAsync();
            using var tx = c.BeginTransaction();

            foreach (var it in items)
            {
                var cmd = c.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = @"INSERT INTO UsefulPhones (RemoteKey, Uuid, Name, Phone, Address, UpdatedAt)
VALUES ($rk, $uuid, $n, $ph, $a, $u)
ON CONFLICT(RemoteKey) DO UPDATE SET
    Uuid = excluded.Uuid,
    Name = excluded.Name,
    Phone = excluded.Phone,
    Address = excluded.Address,
    UpdatedAt = excluded.UpdatedAt;";
                cmd.Parameters.AddWithValue("$rk", it.RemoteKey);
                // A null Uuid is stored as '', the same value as the column default.
                // DeleteByUuidsAsync skips blank values for this reason.
                cmd.Parameters.AddWithValue("$uuid", it.Uuid ?? "");
                cmd.Parameters.AddWithValue("$n", it.Name);
                cmd.Parameters.AddWithValue("$ph", it.Phone);
                cmd.Parameters.AddWithValue("$a", it.Address);
                cmd.Parameters.AddWithValue("$u", it.UpdatedAt.ToString("O"));
                await cmd.ExecuteNonQueryAsync();
            }

            tx.Commit();
        }

        /// <summary>
        /// Removes every row in a single statement, outside any transaction.
        /// </summary>
        public async Task ClearAsync()
        {
            await using var c = Conn();
            await c.OpenAsync();
            var cmd = c.CreateCommand();
            cmd.CommandText = "DELETE FROM UsefulPhones;";
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Runs one delete per key inside a single transaction. Keys with no matching row are
        /// ignored, and no count is returned.
        /// </summary>
        public async Task DeleteByRemoteKeysAsync(IEnumerable<string> remoteKeys)
        {
            await using var c = Conn();
            await c.OpenAsync();
            using var tx = c.BeginTransaction();

            foreach (var rk in remoteKeys)
            {
                var cmd = c.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = "DELETE FROM UsefulPhones WHERE RemoteKey = $rk;";
                cmd.Parameters.AddWithValue("$rk", rk);
                await cmd.ExecuteNonQueryAsync();
            }

            tx.Commit();
        }

        public async Task<int> DeleteByUuidsAsync(IEnumerable<string> uuids)
        {
            await using var c = Conn();
            await c.OpenAsync();
            using var tx = c.BeginTransaction();

            var total = 0;
            foreach (var uuid in uuids)
            {
                // Blank values are skipped because rows without a Uuid hold ''. A blank entry
                // would otherwise delete all of those rows.
                if (string.IsNullOrWhiteSpace(uuid)) continue;

                var cmd = c.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = "DELETE FROM UsefulPhones WHERE Uuid = $uuid;";
                cmd.Parameters.AddWithValue("$uuid", uuid);
                // Adds up the rows each statement removed. For input ["a","a"] where one row has
                // Uuid "a", the first delete returns 1 and the second returns 0, so the total is
                // 1.
                total += await cmd.ExecuteNonQueryAsync();
            }

            tx.Commit();
            return total;
        }
    }
}
