/*
 * Stores and reads case deadlines and keeps the sync columns on cases and their child rows (files,
 * notes, deadlines) in a SQLite database. Each public method opens its own connection through
 * Conn() and disposes it when done. Deadline writes set timestamps and a SyncStatus on the row,
 * then refresh the parent case through TouchCaseUpdatedAtAsync. The static helpers add any missing
 * child-table columns and then backfill blank Uids and UpdatedAt values. The remaining methods
 * serve synchronization: they list cases changed after a timestamp, resolve a case by Uid before
 * delegating to the per-id readers, and record remote ids.
 */
using Microsoft.Data.Sqlite;
using alteNor.Models;

namespace alteNor.Data;

public sealed partial class CasesRepository
{
    /// <summary>
    /// Tombstoned rows (DeletedAt set) are skipped, and results are sorted by the stored DueAt
    /// text. Timestamps are stored as text and parsed back with DateTimeOffset.Parse, so DueAt,
    /// Purpose and CreatedAt must be non-NULL.
    /// </summary>
    public async Task<List<CaseDeadline>> GetDeadlinesAsync(int caseId)
    {
        using var c = Conn();
        await c.OpenAsync();

        var cmd = c.CreateCommand();
        cmd.CommandText = @"SELECT Id, CaseId, Uid, DueAt, Purpose, ReminderAt, CreatedAt, UpdatedAt
FROM CaseDeadlines
WHERE CaseId = $cid AND DeletedAt IS NULL
ORDER BY DueAt ASC;";
        cmd.Parameters.AddWithValue("$cid", caseId);

        var list = new List<CaseDeadline>();
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            // CreatedAt is read first because it stands in for UpdatedAt when that column is NULL.
            // A NULL Uid comes back as an empty string.
            var created = DateTimeOffset.Parse(r.GetString(6));

            list.Add(new CaseDeadline
            {
                Id = r.GetInt32(0),
                CaseId = r.GetInt32(1),
                Uid = r.IsDBNull(2) ? "" : r.GetString(2),
                DueAt = DateTimeOffset.Parse(r.GetString(3)),
                Purpose = r.GetString(4),
                ReminderAt = r.IsDBNull(5) ? null : DateTimeOffset.Parse(r.GetString(5)),
                CreatedAt = created,
                UpdatedAt = r.IsDBNull(7) ? created : DateTimeOffset.Parse(r.GetString(7)),
            });
        }

        return list;
    }

    /// <summary>
    /// Mutates the passed object: CreatedAt and UpdatedAt get the same UTC instant, and a blank Uid
    /// is replaced with a new GUID in "D" format. The new row id is returned, not written to d.Id.
    /// </summary>
    public async Task<int> AddDeadlineAsync(CaseDeadline d)
    {
        using var c = Conn();
        await c.OpenAsync();

        d.CreatedAt = DateTimeOffset.UtcNow;
        d.UpdatedAt = d.CreatedAt;
        if (string.IsNullOrWhiteSpace(d.Uid))
            d.Uid = Guid.NewGuid().ToString("D");

        // SyncStatus for the new row comes from GetChildSyncStatusAsync on this same open
        // connection.
        int sync = await GetChildSyncStatusAsync(c, d.CaseId);

        var cmd = c.CreateCommand();
        // ExecuteScalarAsync yields the SELECT's value, because the INSERT produces no result set.
        // last_insert_rowid() is per connection, so it returns this insert's rowid.
        cmd.CommandText =
@"INSERT INTO CaseDeadlines (CaseId, Uid, DueAt, Purpose, ReminderAt, CreatedAt, UpdatedAt, SyncStatus)
VALUES ($cid, $uid, $due, $p, $ra, $ca, $ua, $sync);
SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$cid", d.CaseId);
        cmd.Parameters.AddWithValue("$uid", d.Uid);
        // The round-trip "O" format keeps the offset and fractional seconds, so Parse restores the
        // same instant.
        cmd.Parameters.AddWithValue("$due", d.DueAt.ToString("O"));
        cmd.Parameters.AddWithValue("$p", d.Purpose);
        // A missing reminder is stored as SQL NULL, which GetDeadlinesAsync maps back to null.
        cmd.Parameters.AddWithValue("$ra", d.ReminderAt.HasValue ? d.ReminderAt.Value.ToString("O") : DBNull.Value);
        cmd.Parameters.AddWithValue("$ca", d.CreatedAt.ToString("O"));
        cmd.Parameters.AddWithValue("$ua", d.UpdatedAt.ToString("O"));
        cmd.Parameters.AddWithValue("$sync", sync);

        var idObj = await cmd.ExecuteScalarAsync();

        await TouchCaseUpdatedAtAsync(d.CaseId);
        return Convert.ToInt32(idObj);
    }

    /// <summary>
    /// Only DueAt, Purpose, ReminderAt, UpdatedAt and SyncStatus change; CaseId and Uid stay as
    /// stored. An unknown Id updates nothing, but d.CaseId is still touched.
    /// </summary>
    public async Task UpdateDeadlineAsync(CaseDeadline d)
    {
        using var c = Conn();
        await c.OpenAsync();

        d.UpdatedAt = DateTimeOffset.UtcNow;

        var cmd = c.CreateCommand();
        // SyncStatus becomes -1 if the parent case's status is -1, otherwise 1. For example,
        // parent 0 gives the child 1, and parent -1 gives -1. If the case row is missing, the
        // subquery is NULL and the ELSE branch gives 1.
        cmd.CommandText =
@"UPDATE CaseDeadlines
SET DueAt = $due,
    Purpose = $p,
    ReminderAt = $ra,
    UpdatedAt = $ua,
    SyncStatus = CASE WHEN (SELECT SyncStatus FROM Cases WHERE Id = CaseDeadlines.CaseId) = -1 THEN -1 ELSE 1 END
WHERE Id = $id;";
        cmd.Parameters.AddWithValue("$id", d.Id);
        cmd.Parameters.AddWithValue("$due", d.DueAt.ToString("O"));
        cmd.Parameters.AddWithValue("$p", d.Purpose);
        cmd.Parameters.AddWithValue("$ra", d.ReminderAt.HasValue ? d.ReminderAt.Value.ToString("O") : DBNull.Value);
        cmd.Parameters.AddWithValue("$ua", d.UpdatedAt.ToString("O"));

        await cmd.ExecuteNonQueryAsync();
        await TouchCaseUpdatedAtAsync(d.CaseId);
    }

    /// <summary>
    /// Rows with a blank Uid are deleted outright; rows with a Uid are kept as tombstones, with
    /// DeletedAt and UpdatedAt set to the same instant. For an unknown id, uid stays null, so the
    /// DELETE runs and matches nothing, and no case is touched.
    /// </summary>
    public async Task RemoveDeadlineAsync(int deadlineId)
    {
        using var c = Conn();
        await c.OpenAsync();

        var chk = c.CreateCommand();
        chk.CommandText = @"SELECT CaseId, Uid FROM CaseDeadlines WHERE Id = $id;";
        chk.Parameters.AddWithValue("$id", deadlineId);

        int? caseId = null;
        string? uid = null;

        // The reader is disposed in its own block before the next command runs on the same
        // connection.
        using (var rr = await chk.ExecuteReaderAsync())
        {
            if (await rr.ReadAsync())
            {
                caseId = rr.GetInt32(0);
                uid = rr.IsDBNull(1) ? null : rr.GetString(1);
            }
        }

        if (string.IsNullOrWhiteSpace(uid))
        {
            var del = c.CreateCommand();
            del.CommandText = "DELETE FROM CaseDeadlines WHERE Id = $id;";
            del.Parameters.AddWithValue("$id", deadlineId);
            await del.ExecuteNonQueryAsync();
        }
        else
        {
            var now = DateTimeOffset.UtcNow.ToString("O");
            var tomb = c.CreateCommand();
            tomb.CommandText =
@"UPDATE CaseDeadlines
SET DeletedAt = $now,
    UpdatedAt = $now,
    SyncStatus = CASE WHEN (SELECT SyncStatus FROM Cases WHERE Id = CaseDeadlines.CaseId) = -1 THEN -1 ELSE 1 END
WHERE Id = $id;";
            tomb.Parameters.AddWithValue("$id", deadlineId);
            tomb.Parameters.AddWithValue("$now", now);
            await tomb.ExecuteNonQueryAsync();
        }

        if (caseId.HasValue)
            await TouchCaseUpdatedAtAsync(caseId.Value);
    }

    /// <summary>
    /// Safe to rerun: each column is added only if absent. Columns must exist before the backfills
    /// query them. SQLite requires a default for an added NOT NULL column, so existing rows get Uid
    /// '' and BackfillUidsAsync then replaces it.
    /// </summary>
    private static async Task EnsureChildSyncColumnsAsync(SqliteConnection c)
    {
        await EnsureColumnAsync(c, "CaseFiles", "Uid", "TEXT NOT NULL DEFAULT ''");
        await EnsureColumnAsync(c, "CaseFiles", "DeletedAt", "TEXT NULL");
        await EnsureColumnAsync(c, "CaseFiles", "UpdatedAt", "TEXT NULL");
        await EnsureColumnAsync(c, "CaseFiles", "SortOrder", "INTEGER NOT NULL DEFAULT 0");
        await EnsureColumnAsync(c, "CaseFiles", "SyncStatus", "INTEGER NOT NULL DEFAULT 1");
        await EnsureColumnAsync(c, "CaseFiles", "RemoteId", "INTEGER NULL");
        await EnsureColumnAsync(c, "CaseFiles", "BlobSynced", "INTEGER NOT NULL DEFAULT 0");
        await EnsureColumnAsync(c, "CaseFiles", "CaseUid", "TEXT NOT NULL DEFAULT ''");

        await EnsureColumnAsync(c, "CaseNotes", "Uid", "TEXT NOT NULL DEFAULT ''");
        await EnsureColumnAsync(c, "CaseNotes", "DeletedAt", "TEXT NULL");
        await EnsureColumnAsync(c, "CaseNotes", "UpdatedAt", "TEXT NULL");
        await EnsureColumnAsync(c, "CaseNotes", "SyncStatus", "INTEGER NOT NULL DEFAULT 1");
        await EnsureColumnAsync(c, "CaseNotes", "RemoteId", "INTEGER NULL");

        await EnsureColumnAsync(c, "CaseDeadlines", "Uid", "TEXT NOT NULL DEFAULT ''");
        await EnsureColumnAsync(c, "CaseDeadlines", "DeletedAt", "TEXT NULL");
        await EnsureColumnAsync(c, "CaseDeadlines", "UpdatedAt", "TEXT NULL");
        await EnsureColumnAsync(c, "CaseDeadlines", "SyncStatus", "INTEGER NOT NULL DEFAULT 1");
        await EnsureColumnAsync(c, "CaseDeadlines", "RemoteId", "INTEGER NULL");

        await BackfillUidsAsync(c, "CaseFiles");
        await BackfillUidsAsync(c, "CaseNotes");
        await BackfillUidsAsync(c, "CaseDeadlines");

        await BackfillDeadlineUpdatedAtAsync(c);
        await BackfillNoteUpdatedAtAsync(c);
        await BackfillFileUpdatedAtAsync(c);
    }

    /// <summary>
    /// Rows whose UpdatedAt is NULL or empty take their CreatedAt value; the note and file variants
    /// below apply the same rule to their tables.
    /// </summary>
    private static async Task BackfillDeadlineUpdatedAtAsync(SqliteConnection c)
    {
        var cmd = c.CreateCommand();
        cmd.CommandText = "UPDATE CaseDeadlines SET UpdatedAt = CreatedAt WHERE UpdatedAt IS NULL OR UpdatedAt = '';";
        await cmd.ExecuteNonQueryAsync();
    }

    private static async Task BackfillNoteUpdatedAtAsync(SqliteConnection c)
    {
        var cmd = c.CreateCommand();
        cmd.CommandText = "UPDATE CaseNotes SET UpdatedAt = CreatedAt WHERE UpdatedAt IS NULL OR UpdatedAt = '';";
        await cmd.ExecuteNonQueryAsync();
    }

    private static async Task BackfillFileUpdatedAtAsync(SqliteConnection c)
    {
        var cmd = c.CreateCommand();
        cmd.CommandText = "UPDATE CaseFiles SET UpdatedAt = CreatedAt WHERE UpdatedAt IS NULL OR UpdatedAt = '';";
        await cmd.ExecuteNonQueryAsync();
    }

    private static async Task EnsureColumnAsync(SqliteConnection c, string table, string column, string type)
    {
        var cmd = c.CreateCommand();
        cmd.CommandText = $"PRAGMA table_info({table});";

        var columns = new HashSet<string>();
        using (var r = await cmd.ExecuteReaderAsync())
        {
            while (await r.ReadAsync())
                columns.Add(r.GetString(1));
        }

        if (!columns.Contains(column))
        {
            var add = c.CreateCommand();
            add.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {type};";
            await add.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// Ids are collected and the reader closed before any update runs. Then each row gets its own
    /// UPDATE with a fresh GUID. TRIM means whitespace-only Uids count as blank too.
    /// </summary>
    private static async Task BackfillUidsAsync(SqliteConnection c, string table)
    {
        var idsToFix = new List<int>();

        var sel = c.CreateCommand();
        sel.CommandText = $"SELECT Id FROM {table} WHERE Uid IS NULL OR TRIM(Uid) = '';";

        using (var r = await sel.ExecuteReaderAsync())
        {
            while (await r.ReadAsync())
                idsToFix.Add(r.GetInt32(0));
        }

        foreach (var id in idsToFix)
        {
            var upd = c.CreateCommand();
            upd.CommandText = $"UPDATE {table} SET Uid = $uid WHERE Id = $id;";
            upd.Parameters.AddWithValue("$uid", Guid.NewGuid().ToString());
            upd.Parameters.AddWithValue("$id", id);
            await upd.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// Tombstoned cases are included, so deletions are reported too. datetime() turns both the
    /// stored text and the "O" parameter into UTC seconds, so differing offsets compare by instant.
    /// It drops fractional seconds, though: with since 10:00:00.5, an update at 10:00:00.9 compares
    /// equal and is not returned.
    /// </summary>
    public async Task<List<Case>> GetChangedSinceAsync(DateTimeOffset sinceUtc)
    {
        using var c = Conn();
        await c.OpenAsync();

        var cmd = c.CreateCommand();
        cmd.CommandText =
@"SELECT Id, Uid, RemoteId, DeletedAt, Title, Description, CreatedAt, UpdatedAt,
       NextHearingAt, NextHearingCourt, NextHearingCalendarEventId
FROM Cases
WHERE datetime(UpdatedAt) > datetime($since)
   OR datetime(CreatedAt) > datetime($since)
   OR (DeletedAt IS NOT NULL AND datetime(DeletedAt) > datetime($since))
ORDER BY datetime(UpdatedAt) ASC;";
        // Title, Description, CreatedAt and UpdatedAt are read without null checks, so those
        // columns must be non-NULL.
        cmd.Parameters.AddWithValue("$since", sinceUtc.ToString("O"));

        var list = new List<Case>();
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            list.Add(new Case
            {
                Id = r.GetInt32(0),
                Uid = r.GetString(1),
                RemoteId = r.IsDBNull(2) ? null : r.GetInt32(2),
                DeletedAt = r.IsDBNull(3) ? null : DateTimeOffset.Parse(r.GetString(3)),
                Title = r.GetString(4),
                Description = r.GetString(5),
                CreatedAt = DateTimeOffset.Parse(r.GetString(6)),
                UpdatedAt = DateTimeOffset.Parse(r.GetString(7)),
                NextHearingAt = r.IsDBNull(8) ? null : DateTimeOffset.Parse(r.GetString(8)),
                NextHearingCourt = r.IsDBNull(9) ? "" : r.GetString(9),
                NextHearingCalendarEventId = r.IsDBNull(10) ? "" : r.GetString(10),
            });
        }

        return list;
    }

    /// <summary>
    /// Returns an empty list when no case has this Uid. GetByUidAsync does not filter on DeletedAt,
    /// so a tombstoned case still resolves.
    /// </summary>
    public async Task<List<CaseNote>> GetAllNotesForCaseUidAsync(string caseUid)
    {
        var row = await GetByUidAsync(caseUid);
        if (row == null) return new List<CaseNote>();
        return await GetNotesAsync(row.Id);
    }

    public async Task<List<CaseDeadline>> GetAllDeadlinesForCaseUidAsync(string caseUid)
    {
        var row = await GetByUidAsync(caseUid);
        if (row == null) return new List<CaseDeadline>();
        return await GetDeadlinesAsync(row.Id);
    }

    public async Task<List<CaseFile>> GetAllFilesForCaseUidAsync(string caseUid)
    {
        var row = await GetByUidAsync(caseUid);
        if (row == null) return new List<CaseFile>();
        return await GetFilesAsync(row.Id);
    }

    /// <summary>
    /// Returns the Uid of each client linked through CaseClients, or an empty list if there are
    /// none. Without an ORDER BY, the order is whatever SQLite returns.
    /// </summary>
    public async Task<List<string>> GetClientUidsForCaseAsync(int caseId)
    {
        using var c = Conn();
        await c.OpenAsync();

        var cmd = c.CreateCommand();
        cmd.CommandText =
@"SELECT cl.Uid
FROM CaseClients cc
JOIN Clients cl ON cl.Id = cc.ClientId
WHERE cc.CaseId = $cid;";
        cmd.Parameters.AddWithValue("$cid", caseId);

        var uids = new List<string>();
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            uids.Add(r.GetString(0));

        return uids;
    }

    /// <summary>
    /// Returns null if no row matches; deleted cases are returned as well. The column mapping
    /// matches GetChangedSinceAsync.
    /// </summary>
    public async Task<Case?> GetByUidAsync(string uid)
    {
        using var c = Conn();
        await c.OpenAsync();

        var cmd = c.CreateCommand();
        cmd.CommandText =
@"SELECT Id, Uid, RemoteId, DeletedAt, Title, Description, CreatedAt, UpdatedAt,
       NextHearingAt, NextHearingCourt, NextHearingCalendarEventId
FROM Cases
WHERE Uid = $uid
LIMIT 1;";
        cmd.Parameters.AddWithValue("$uid", uid);

        using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync()) return null;

        return new Case
        {
            Id = r.GetInt32(0),
            Uid = r.GetString(1),
            RemoteId = r.IsDBNull(2) ? null : r.GetInt32(2),
            DeletedAt = r.IsDBNull(3) ? null : DateTimeOffset.Parse(r.GetString(3)),
            Title = r.GetString(4),
            Description = r.GetString(5),
            CreatedAt = DateTimeOffset.Parse(r.GetString(6)),
            UpdatedAt = DateTimeOffset.Parse(r.GetString(7)),
            NextHearingAt = r.IsDBNull(8) ? null : DateTimeOffset.Parse(r.GetString(8)),
            NextHearingCourt = r.IsDBNull(9) ? "" : r.GetString(9),
            NextHearingCalendarEventId = r.IsDBNull(10) ? "" : r.GetString(10),
        };
    }

    /// <summary>
    /// Does nothing for a blank uid or a null remoteId. The WHERE clause skips rows that already
    /// hold this RemoteId. UpdatedAt is not changed, so setting it does not make the case show up
    /// in GetChangedSinceAsync.
    /// </summary>
    public async Task SetRemoteIdByUidAsync(string uid, int? remoteId)
    {
        if (string.IsNullOrWhiteSpace(uid) || remoteId == null) return;

        using var c = Conn();
        await c.OpenAsync();

        var cmd = c.CreateCommand();
        cmd.CommandText = "UPDATE Cases SET RemoteId = $rid WHERE Uid = $uid AND (RemoteId IS NULL OR RemoteId <> $rid);";
        cmd.Parameters.AddWithValue("$rid", remoteId.Value);
        cmd.Parameters.AddWithValue("$uid", uid);

        await cmd.ExecuteNonQueryAsync();
    }
}
