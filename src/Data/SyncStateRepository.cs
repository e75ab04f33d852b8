/*
 * Stores one last-sync timestamp per string key in a SQLite table. Each method opens and disposes
 * its own connection, so calls share nothing but the database file. InitializeAsync must run first
 * to create the table. Timestamps are written as round-trip text and parsed back into
 * DateTimeOffset on read.
 */
using Microsoft.Data.Sqlite;

namespace alteNor.Data;

public sealed class SyncStateRepository
{
    private readonly string _dbPath;
    public SyncStateRepository(string dbPath) => _dbPath = dbPath;

    private SqliteConnection Conn() => new SqliteConnection($"Data Source={_dbPath}");

    public async Task InitializeAsync()
    {
        await using var c = Conn();
        await c.OpenAsync();

        var cmd = c.CreateCommand();
        cmd.CommandText = @"CREATE TABLE IF NOT EXISTS SyncState (
    Key TEXT PRIMARY KEY,
    LastSyncUtc TEXT NULL
);";
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Returns null for an unknown key, a NULL column, or blank text. Otherwise it parses the
    /// stored text, which throws if the text is not a valid date.
    /// </summary>
    public async Task<DateTimeOffset?> GetLastSyncAsync(string key)
    {
        await using var c = Conn();
        await c.OpenAsync();

        var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT LastSyncUtc FROM SyncState WHERE Key = $k;";
        cmd.Parameters.AddWithValue("$k", key);

        var raw = await cmd.ExecuteScalarAsync();
        if (raw is null || raw is DBNull) return null;

        var s = raw.ToString();
        if (string.IsNullOrWhiteSpace(s)) return null;

        return DateTimeOffset.Parse(s);
    }

    /// <summary>
    /// Inserts the key or overwrites its timestamp. The "O" format keeps the offset and full
    /// precision, so GetLastSyncAsync gets the same instant back.
    /// </summary>
    public async Task SetLastSyncAsync(string key, DateTimeOffset utc)
    {
        await using var c = Conn();
        await c.OpenAsync();

        var cmd = c.CreateCommand();
        cmd.CommandText = @"INSERT INTO SyncState (Key, LastSyncUtc)
VALUES ($k, $v)
ON CONFLICT(Key) DO UPDATE SET LastSyncUtc = excluded.LastSyncUtc;";
        cmd.Parameters.AddWithValue("$k", key);
        cmd.Parameters.AddWithValue("$v", utc.ToString("O"));

        await cmd.ExecuteNonQueryAsync();
    }
}
