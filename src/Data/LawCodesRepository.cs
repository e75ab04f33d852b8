/*
 * Keeps a local SQLite copy of law code articles keyed by a remote key, and searches, upserts and
 * deletes them. InitializeAsync creates the table, adds the Uuid column to databases that lack it
 * and then indexes that column; it must run before the other methods. Each method opens its own
 * connection, and the batch writes each run inside one transaction. SearchAsync loads every row
 * ordered by code name and article number, then filters in memory with SearchTextNormalizer, so
 * the SQL is the same whatever the search text.
 */
using alteNor.Helpers;
using alteNor.Models;
using Microsoft.Data.Sqlite;

namespace alteNor.Data;

public sealed class LawCodesRepository
{
    private readonly string _dbPath;

    public LawCodesRepository(string dbPath) => _dbPath = dbPath;

    /// <summary>
    /// Each call creates a new connection from the stored path, and callers dispose it with await
    /// using.
    /// </summary>
    private SqliteConnection Conn()
        => new($"Data Source={_dbPath}");

    public async Task InitializeAsync()
    {
        await using var c = Conn();
        await c.OpenAsync();

        var cmd = c.CreateCommand();
        // RemoteKey is UNIQUE so that UpsertManyAsync can use it as its conflict target. Id is
        // AUTOINCREMENT, so the Ids of deleted rows are not handed out again.
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS LawCodes (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                RemoteKey TEXT NOT NULL UNIQUE,
                Uuid TEXT NOT NULL DEFAULT '',

                CodeName TEXT NOT NULL,
                ArticleNumber TEXT NOT NULL,
                ArticleTitle TEXT NOT NULL,
                Status INTEGER NOT NULL,
                ArticleText TEXT NOT NULL,

                UpdatedAt TEXT NOT NULL
            );

            CREATE INDEX IF NOT EXISTS IX_LawCodes_Search
            ON LawCodes (CodeName, ArticleNumber, ArticleTitle, Status);
            """;
        await cmd.ExecuteNonQueryAsync();

        // Migration: ensure Uuid column exists (for existing older DBs)
        if (!await ColumnExistsAsync(c, "LawCodes", "Uuid"))
        {
            // CREATE TABLE IF NOT EXISTS leaves an existing table unchanged, so an older table
            // gains Uuid only here. The '' default fills the rows it already holds.
            var alter = c.CreateCommand();
            alter.CommandText = "ALTER TABLE LawCodes ADD COLUMN Uuid TEXT NOT NULL DEFAULT '';";
            await alter.ExecuteNonQueryAsync();
        }

        // Create Uuid index after possible migration
        var idx = c.CreateCommand();
        // Creating this index before the migration would fail on an older table that has no Uuid
        // column yet.
        idx.CommandText = "CREATE INDEX IF NOT EXISTS IX_LawCodes_Uuid ON LawCodes (Uuid);";
        await idx.ExecuteNonQueryAsync();
    }

    private static async Task<bool> ColumnExistsAsync(SqliteConnection c, string table, string column)
    {
        var cmd = c.CreateCommand();
        cmd.CommandText = "PRAGMA table_info(" + table + ");";

        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            // PRAGMA table_info columns: cid, name, type, notnull, dflt_value, pk
            if (string.Equals(r.GetString(1), column, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    public async Task<List<LawCodeArticle>> SearchAsync(string? search)
    {
        await using var c = Conn();
        await c.OpenAsync();

        var cmd = c.CreateCommand();
        // The search text is normalized once. A null or empty result means no filtering, and every
        // row is returned.
        var normalizedSearch = SearchTextNormalizer.Normalize(search);

        var hasSearch = !string.IsNullOrEmpty(normalizedSearch);

        // Keep repository query deterministic and broad.
        // Text matching is handled in memory on normalized values.
        if (!hasSearch)
        {
            // Ordering by CAST(ArticleNumber AS INTEGER) puts "2" before "10", which text order
            // would reverse. The text itself breaks ties, so "5" comes before "5a" when both cast
            // to 5.
            cmd.CommandText = """
                SELECT Id, RemoteKey, Uuid, CodeName, ArticleNumber, ArticleTitle, Status, ArticleText, UpdatedAt
                FROM LawCodes
                ORDER BY CodeName, CAST(ArticleNumber AS INTEGER), ArticleNumber;
                """;
        }
        else
        {
            cmd.CommandText = """
                SELECT Id, RemoteKey, Uuid, CodeName, ArticleNumber, ArticleTitle, Status, ArticleText, UpdatedAt
                FROM LawCodes
                ORDER BY CodeName, CAST(ArticleNumber AS INTEGER), ArticleNumber;
                """;
        }

        var list = new List<LawCodeArticle>();

        await using var r = await cmd.ExecuteReaderAsync();

        while (await r.ReadAsync())
        {
            // UpdatedAt is parsed from the round-trip "O" string that UpsertManyAsync writes.
            list.Add(new LawCodeArticle
            {
                Id = r.GetInt32(0),
                RemoteKey = r.GetString(1),
                Uuid = r.GetString(2),
                CodeName = r.GetString(3),
                ArticleNumber = r.GetString(4),
                ArticleTitle = r.GetString(5),
                Status = r.GetInt32(6),
                ArticleText = r.GetString(7),
                UpdatedAt = DateTimeOffset.Parse(r.GetString(8))
            });
        }

        if (!hasSearch)
            return list;

        // An article matches if any of the five fields contains the normalized search text; Status
        // is checked as its number rendered to text.
        return list
            .Where(x =>
                SearchTextNormalizer.ContainsNormalized(x.CodeName, normalizedSearch) ||
                SearchTextNormalizer.ContainsNormalized(x.ArticleNumber, normalizedSearch) ||
                SearchTextNormalizer.ContainsNormalized(x.ArticleTitle, normalizedSearch) ||
                SearchTextNormalizer.ContainsNormalized(x.Status.ToString(), normalizedSearch) ||
                SearchTextNormalizer.ContainsNormalized(x.ArticleText, normalizedSearch))
            .ToList();
    }

    public async Task UpsertManyAsync(IEnumerable<LawCodeArticle> items)
    {
        await using var c = Conn();
        await c.OpenAsync();

        using var tx = c.BeginTransaction();

        foreach (var x in items)
        {
            var cmd = c.CreateCommand();
            cmd.Transaction = tx;

            // On a repeated RemoteKey every column except Id is overwritten, so the row keeps its
            // Id. If the same key appears twice in items, the later one wins.
            cmd.CommandText = """
                INSERT INTO LawCodes (RemoteKey, Uuid, CodeName, ArticleNumber, ArticleTitle, Status, ArticleText, UpdatedAt)
                VALUES ($rk, $uuid, $cn, $an, $at, $st, $txt, $u)
                ON CONFLICT(RemoteKey) DO UPDATE SET
                    Uuid = excluded.Uuid,
                    CodeName = excluded.CodeName,
                    ArticleNumber = excluded.ArticleNumber,
                    ArticleTitle = excluded.ArticleTitle,
                    Status = excluded.Status,
                    ArticleText = excluded.ArticleText,
                    UpdatedAt = excluded.UpdatedAt;
                """;

            cmd.Parameters.AddWithValue("$rk", x.RemoteKey);
            // A null Uuid is stored as '' to satisfy NOT NULL.
            cmd.Parameters.AddWithValue("$uuid", x.Uuid ?? "");
            cmd.Parameters.AddWithValue("$cn", x.CodeName);
            cmd.Parameters.AddWithValue("$an", x.ArticleNumber);
            cmd.Parameters.AddWithValue("$at", x.ArticleTitle);
            cmd.Parameters.AddWithValue("$st", x.Status);
            cmd.Parameters.AddWithValue("$txt", x.ArticleText);
            // The "O" round-trip format keeps the offset, so SearchAsync can parse it back
            // exactly.
            cmd.Parameters.AddWithValue("$u", x.UpdatedAt.ToString("O"));

            await cmd.ExecuteNonQueryAsync();
        }

        // The commit happens only after every item is written. An exception before it leaves the
        // table unchanged once the transaction is disposed.
        tx.Commit();
    }

    public async Task ClearAsync()
    {
        await using var c = Conn();
        await c.OpenAsync();

        var cmd = c.CreateCommand();
        // Removes every row without a transaction. With AUTOINCREMENT, later inserts still get Ids
        // above the highest one ever used.
        cmd.CommandText = "DELETE FROM LawCodes;";
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task<int> DeleteByRemoteKeysAsync(IEnumerable<string> remoteKeys)
    {
        await using var c = Conn();
        await c.OpenAsync();

        using var tx = c.BeginTransaction();

        var deleted = 0;

        foreach (var remoteKey in remoteKeys)
        {
            var cmd = c.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "DELETE FROM LawCodes WHERE RemoteKey = $rk;";
            cmd.Parameters.AddWithValue("$rk", remoteKey);

            // The count sums the rows actually removed. For keys "a", "a" and "zz", where only "a"
            // exists, the result is 1: the second "a" and the unknown "zz" each add 0.
            deleted += await cmd.ExecuteNonQueryAsync();
        }

        tx.Commit();

        return deleted;
    }

    public async Task<int> DeleteByUuidsAsync(IEnumerable<string> uuids)
    {
        await using var c = Conn();
        await c.OpenAsync();

        using var tx = c.BeginTransaction();

        var deleted = 0;

        foreach (var uuid in uuids)
        {
            // Blank values are skipped because rows written without a Uuid, or filled by the
            // migration default, hold ''. Deleting by '' would remove all of them.
            if (string.IsNullOrWhiteSpace(uuid))
                continue;

            var cmd = c.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "DELETE FROM LawCodes WHERE Uuid = $uuid;";
            cmd.Parameters.AddWithValue("$uuid", uuid);

            deleted += await cmd.ExecuteNonQueryAsync();
        }

        tx.Commit();

        return deleted;
    }
}
