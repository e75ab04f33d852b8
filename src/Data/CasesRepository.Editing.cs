/*
 * Reads and edits rows of the SQLite Cases table, with each public method opening its own
 * connection from Conn() and disposing it on return. SyncStatus carries the sync state: -1 marks a
 * local draft and 1 marks a row waiting to sync. General edits keep a draft at -1 and set any
 * other row to 1, while hearing edits and deletion always write 1. Drafts are created by
 * InsertDraftAsync and later released by PromoteDraftForSyncAsync, which flips the case and its
 * child rows together. Dates are stored as round-trip "O" strings and parsed back with
 * DateTimeOffset.Parse.
 */
using Microsoft.Data.Sqlite;
using alteNor.Models;

namespace alteNor.Data;

public sealed partial class CasesRepository
{
    /// <summary>
    /// Returns null both when no row has this Id and when the row is soft-deleted, so a case
    /// removed by DeleteAsync cannot be loaded here.
    /// </summary>
    public async Task<Case?> GetByIdAsync(int id)
    {
        using var c = Conn();
        await c.OpenAsync();
        var cmd = c.CreateCommand();
        cmd.CommandText = @"SELECT Id, Uid, RemoteId, DeletedAt, Title, Description, CreatedAt, UpdatedAt,
       NextHearingAt, NextHearingCourt, NextHearingCalendarEventId, SyncStatus
FROM Cases
WHERE Id = $id AND DeletedAt IS NULL
LIMIT 1;";
        cmd.Parameters.AddWithValue("$id", id);
        using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync()) return null;
        // Ordinals follow the SELECT column order, so a new column must be added in both places. A
        // NULL court or event id becomes an empty string, and a NULL SyncStatus is read as 1.
        var cs = new Case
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
            SyncStatus = r.IsDBNull(11) ? 1 : r.GetInt32(11),
        };
        return cs;
    }

    /// <summary>
    /// Stores the case as ready to sync (status 1) and returns the new row Id.
    /// </summary>
    public async Task<int> InsertAsync(Case cs)
    {
        return await InsertCoreAsync(cs, 1);
    }

    /// <summary>
    /// Stores the case with status -1, where it stays until PromoteDraftForSyncAsync runs for its
    /// Id.
    /// </summary>
    public async Task<int> InsertDraftAsync(Case cs)
    {
        return await InsertCoreAsync(cs, -1);
    }

    /// <summary>
    /// Mutates the passed object by filling Uid, CreatedAt, UpdatedAt and SyncStatus. It does not
    /// set cs.Id, so callers must use the returned value.
    /// </summary>
    private async Task<int> InsertCoreAsync(Case cs, int syncStatus)
    {
        using var c = Conn();
        await c.OpenAsync();
        if (string.IsNullOrWhiteSpace(cs.Uid)) cs.Uid = Guid.NewGuid().ToString();
        // A caller-supplied CreatedAt is kept, and only default(DateTimeOffset) is replaced with
        // the current UTC time.
        cs.CreatedAt = cs.CreatedAt == default ? DateTimeOffset.UtcNow : cs.CreatedAt;
        cs.UpdatedAt = DateTimeOffset.UtcNow;

        var cmd = c.CreateCommand();
        // Both statements run as one command, and ExecuteScalarAsync returns the first value
        // produced. That value is last_insert_rowid() on this same connection, so it is the Id of
        // this insert.
        cmd.CommandText = @"INSERT INTO Cases (Uid, RemoteId, DeletedAt, Title, Description, CreatedAt, UpdatedAt, NextHearingAt, NextHearingCourt, NextHearingCalendarEventId, SyncStatus)
VALUES ($uid, $rid, $del, $t, $d, $c, $u, $nha, $nhc, $nhce, $sync);
SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$uid", cs.Uid);
        cmd.Parameters.AddWithValue("$rid", (object?)cs.RemoteId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$del", (object?)cs.DeletedAt?.ToString("O") ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$t", cs.Title);
        cmd.Parameters.AddWithValue("$d", cs.Description ?? "");
        cmd.Parameters.AddWithValue("$c", cs.CreatedAt.ToString("O"));
        cmd.Parameters.AddWithValue("$u", cs.UpdatedAt.ToString("O"));
        cmd.Parameters.AddWithValue("$nha", (object?)cs.NextHearingAt?.ToString("O") ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$nhc", cs.NextHearingCourt ?? "");
        cmd.Parameters.AddWithValue("$nhce", cs.NextHearingCalendarEventId ?? "");
        cmd.Parameters.AddWithValue("$sync", syncStatus);
        var result = await cmd.ExecuteScalarAsync();
        // Set only after the INSERT returns, so an exception leaves the object's previous status
        // unchanged.
        cs.SyncStatus = syncStatus;
        return Convert.ToInt32(result);
    }

    /// <summary>
    /// Every UPDATE here except the BlobSynced reset filters on SyncStatus = -1, so calling this
    /// again for an already promoted case changes no sync status. The transaction makes the case
    /// and its children flip together; disposing it uncommitted after an exception rolls back every
    /// step.
    /// </summary>
    public async Task PromoteDraftForSyncAsync(int id)
    {
        using var c = Conn();
        await c.OpenAsync();
        using var tx = c.BeginTransaction();

        var caseCmd = c.CreateCommand();
        caseCmd.Transaction = tx;
        caseCmd.CommandText = "UPDATE Cases SET SyncStatus = 1, UpdatedAt = $u WHERE Id = $id AND SyncStatus = -1;";
        caseCmd.Parameters.AddWithValue("$u", DateTimeOffset.UtcNow.ToString("O"));
        caseCmd.Parameters.AddWithValue("$id", id);
        await caseCmd.ExecuteNonQueryAsync();

        // Table names cannot be bound as parameters, so they are interpolated from this fixed
        // array only.
        foreach (var table in new[] { "CaseFiles", "CaseNotes", "CaseDeadlines" })
        {
            var childCmd = c.CreateCommand();
            childCmd.Transaction = tx;
            childCmd.CommandText = $"UPDATE {table} SET SyncStatus = 1 WHERE CaseId = $id AND SyncStatus = -1;";
            childCmd.Parameters.AddWithValue("$id", id);
            await childCmd.ExecuteNonQueryAsync();
        }

        // Sets BlobSynced from 1 to 0 for every file of the case, not only files that were drafts.
        var fileMetaCmd = c.CreateCommand();
        fileMetaCmd.Transaction = tx;
        fileMetaCmd.CommandText = "UPDATE CaseFiles SET BlobSynced = 0 WHERE CaseId = $id AND BlobSynced = 1;";
        fileMetaCmd.Parameters.AddWithValue("$id", id);
        await fileMetaCmd.ExecuteNonQueryAsync();

        await tx.CommitAsync();
    }

    /// <summary>
    /// Writes every editable field from cs by Id, leaving CreatedAt and DeletedAt untouched, and
    /// has no DeletedAt filter. cs.UpdatedAt is refreshed in memory, but cs.SyncStatus is not.
    /// </summary>
    public async Task UpdateAsync(Case cs)
    {
        using var c = Conn();
        await c.OpenAsync();
        cs.UpdatedAt = DateTimeOffset.UtcNow;

        var cmd = c.CreateCommand();
        // The CASE keeps a draft at -1 and turns any other stored status, for example 0, into 1.
        cmd.CommandText = @"UPDATE Cases
SET Uid = $uid,
    RemoteId = $rid,
    Title = $t,
    Description = $d,
    UpdatedAt = $u,
    NextHearingAt = $nha,
    NextHearingCourt = $nhc,
    NextHearingCalendarEventId = $nhce,
    SyncStatus = CASE WHEN SyncStatus = -1 THEN -1 ELSE 1 END
WHERE Id = $id;";
        cmd.Parameters.AddWithValue("$uid", cs.Uid);
        cmd.Parameters.AddWithValue("$rid", (object?)cs.RemoteId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("$t", cs.Title);
        cmd.Parameters.AddWithValue("$d", cs.Description ?? "");
        cmd.Parameters.AddWithValue("$u", cs.UpdatedAt.ToString("O"));
        cmd.Parameters.AddWithValue("$nha", cs.NextHearingAt.HasValue ? cs.NextHearingAt.Value.ToString("O") : (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$nhc", cs.NextHearingCourt ?? "");
        cmd.Parameters.AddWithValue("$nhce", cs.NextHearingCalendarEventId ?? "");
        cmd.Parameters.AddWithValue("$id", cs.Id);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Unlike UpdateAsync, this writes SyncStatus = 1 unconditionally, so it also moves a draft
    /// case out of draft state.
    /// </summary>
    public async Task SaveNextHearingAsync(int caseId, DateTimeOffset nextHearingAt, string nextHearingCourt, string nextHearingCalendarEventId)
    {
        using var c = Conn();
        await c.OpenAsync();
        var now = DateTimeOffset.UtcNow;

        var cmd = c.CreateCommand();
        cmd.CommandText = @"UPDATE Cases
SET NextHearingAt = $nha,
    NextHearingCourt = $nhc,
    NextHearingCalendarEventId = $nhce,
    UpdatedAt = $u,
    SyncStatus = 1
WHERE Id = $id;";
        cmd.Parameters.AddWithValue("$nha", nextHearingAt.ToString("O"));
        cmd.Parameters.AddWithValue("$nhc", nextHearingCourt ?? "");
        cmd.Parameters.AddWithValue("$nhce", nextHearingCalendarEventId ?? "");
        cmd.Parameters.AddWithValue("$u", now.ToString("O"));
        cmd.Parameters.AddWithValue("$id", caseId);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Empty strings, not NULL, are written for court and event id, which is how GetByIdAsync also
    /// presents a missing value.
    /// </summary>
    public async Task ClearNextHearingAsync(int caseId)
    {
        using var c = Conn();
        await c.OpenAsync();
        var now = DateTimeOffset.UtcNow;

        var cmd = c.CreateCommand();
        cmd.CommandText = @"UPDATE Cases
SET NextHearingAt = NULL,
    NextHearingCourt = '',
    NextHearingCalendarEventId = '',
    UpdatedAt = $u,
    SyncStatus = 1
WHERE Id = $id;";
        cmd.Parameters.AddWithValue("$u", now.ToString("O"));
        cmd.Parameters.AddWithValue("$id", caseId);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Returns early on a blank id, because the UPDATE would otherwise clear every case whose
    /// stored event id equals that value, such as ''. Every matching case is cleared, including
    /// soft-deleted ones.
    /// </summary>
    public async Task ClearNextHearingByCalendarEventIdAsync(string? calendarEventId)
    {
        if (string.IsNullOrWhiteSpace(calendarEventId))
            return;

        using var c = Conn();
        await c.OpenAsync();
        var now = DateTimeOffset.UtcNow;

        var cmd = c.CreateCommand();
        cmd.CommandText = @"UPDATE Cases
SET NextHearingAt = NULL,
    NextHearingCourt = '',
    NextHearingCalendarEventId = '',
    UpdatedAt = $u,
    SyncStatus = 1
WHERE NextHearingCalendarEventId = $eventId;";
        cmd.Parameters.AddWithValue("$u", now.ToString("O"));
        cmd.Parameters.AddWithValue("$eventId", calendarEventId);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Copies the start time and court from the CalendarEvents row whose RemoteKey matches. The
    /// court is the first non-empty value among HearingCourt, Description, the current court and
    /// ''; for example, HearingCourt '' with Description 'Room 4' gives 'Room 4'. The EXISTS guard
    /// leaves cases untouched when the event is absent; otherwise the first subquery would set
    /// NextHearingAt to NULL. UpdatedAt and SyncStatus are not changed.
    /// </summary>
    public async Task RebuildNextHearingFromCalendarEventAsync(string? calendarEventId)
    {
        if (string.IsNullOrWhiteSpace(calendarEventId))
            return;

        using var c = Conn();
        await c.OpenAsync();

        var cmd = c.CreateCommand();
        cmd.CommandText = @"UPDATE Cases
SET NextHearingAt = (
        SELECT StartUtc
        FROM CalendarEvents
        WHERE RemoteKey = $eventId
        LIMIT 1
    ),
    NextHearingCourt = COALESCE(
        NULLIF((
            SELECT HearingCourt
            FROM CalendarEvents
            WHERE RemoteKey = $eventId
            LIMIT 1
        ), ''),
        NULLIF((
            SELECT Description
            FROM CalendarEvents
            WHERE RemoteKey = $eventId
            LIMIT 1
        ), ''),
        NextHearingCourt,
        ''
    )
WHERE DeletedAt IS NULL
  AND NextHearingCalendarEventId = $eventId
  AND EXISTS (
      SELECT 1
      FROM CalendarEvents
      WHERE RemoteKey = $eventId
  );";
        cmd.Parameters.AddWithValue("$eventId", calendarEventId);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Applies the same rebuild to every live case at once, correlating each subquery on the case's
    /// own event id. The TRIM check skips NULL, empty and whitespace-only ids.
    /// </summary>
    public async Task RebuildNextHearingsFromCalendarEventsAsync()
    {
        using var c = Conn();
        await c.OpenAsync();

        var cmd = c.CreateCommand();
        cmd.CommandText = @"UPDATE Cases
SET NextHearingAt = (
        SELECT e.StartUtc
        FROM CalendarEvents e
        WHERE e.RemoteKey = Cases.NextHearingCalendarEventId
        LIMIT 1
    ),
    NextHearingCourt = COALESCE(
        NULLIF((
            SELECT e.HearingCourt
            FROM CalendarEvents e
            WHERE e.RemoteKey = Cases.NextHearingCalendarEventId
            LIMIT 1
        ), ''),
        NULLIF((
            SELECT e.Description
            FROM CalendarEvents e
            WHERE e.RemoteKey = Cases.NextHearingCalendarEventId
            LIMIT 1
        ), ''),
        Cases.NextHearingCourt,
        ''
    )
WHERE DeletedAt IS NULL
  AND TRIM(COALESCE(NextHearingCalendarEventId, '')) <> ''
  AND EXISTS (
      SELECT 1
      FROM CalendarEvents e
      WHERE e.RemoteKey = Cases.NextHearingCalendarEventId
  );";
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Soft delete: the row stays with DeletedAt set. The two UtcNow reads can differ slightly, so
    /// DeletedAt and UpdatedAt are not guaranteed equal.
    /// </summary>
    public async Task DeleteAsync(int id)
    {
        using var c = Conn();
        await c.OpenAsync();
        var cmd = c.CreateCommand();
        cmd.CommandText = @"UPDATE Cases
SET DeletedAt = $del, UpdatedAt = $u, SyncStatus = 1
WHERE Id = $id;";
        cmd.Parameters.AddWithValue("$del", DateTimeOffset.UtcNow.ToString("O"));
        cmd.Parameters.AddWithValue("$u", DateTimeOffset.UtcNow.ToString("O"));
        cmd.Parameters.AddWithValue("$id", id);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Bumps UpdatedAt and marks the case for sync, keeping drafts at -1 with the same CASE as
    /// UpdateAsync.
    /// </summary>
    private async Task TouchCaseUpdatedAtAsync(int caseId)
    {
        using var c = Conn();
        await c.OpenAsync();
        var cmd = c.CreateCommand();
        cmd.CommandText = "UPDATE Cases SET UpdatedAt = $u, SyncStatus = CASE WHEN SyncStatus = -1 THEN -1 ELSE 1 END WHERE Id = $id;";
        cmd.Parameters.AddWithValue("$u", DateTimeOffset.UtcNow.ToString("O"));
        cmd.Parameters.AddWithValue("$id", caseId);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// No ORDER BY, so the ids come back in whatever order SQLite returns them.
    /// </summary>
    public async Task<List<int>> GetClientIdsAsync(int caseId)
    {
        using var c = Conn();
        await c.OpenAsync();
        var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT ClientId FROM CaseClients WHERE CaseId = $cid;";
        cmd.Parameters.AddWithValue("$cid", caseId);
        var ids = new List<int>();
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            ids.Add(r.GetInt32(0));
        return ids;
    }

    /// <summary>
    /// Only live cases with both a hearing date and a non-blank event id are included. The ordinal
    /// comparer makes ids case-sensitive, and repeated ids collapse into one entry.
    /// </summary>
    public async Task<HashSet<string>> GetNextHearingCalendarEventIdsAsync()
    {
        using var c = Conn();
        await c.OpenAsync();
        var cmd = c.CreateCommand();
        cmd.CommandText = @"SELECT NextHearingCalendarEventId
FROM Cases
WHERE DeletedAt IS NULL
  AND NextHearingAt IS NOT NULL
  AND TRIM(COALESCE(NextHearingCalendarEventId, '')) <> '';";

        var ids = new HashSet<string>(StringComparer.Ordinal);
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            ids.Add(r.GetString(0));
        return ids;
    }

    /// <summary>
    /// Replaces the whole link set by deleting every link for the case and inserting the given ids.
    /// An empty list removes all links and still touches the case.
    /// </summary>
    public async Task SetClientIdsAsync(int caseId, List<int> clientIds)
    {
        using var c = Conn();
        await c.OpenAsync();
        var cmd = c.CreateCommand();
        cmd.CommandText = "DELETE FROM CaseClients WHERE CaseId = $cid;";
        cmd.Parameters.AddWithValue("$cid", caseId);
        await cmd.ExecuteNonQueryAsync();
        foreach (var cid in clientIds)
        {
            var insert = c.CreateCommand();
            insert.CommandText = "INSERT INTO CaseClients (CaseId, ClientId) VALUES ($cid, $clid);";
            insert.Parameters.AddWithValue("$cid", caseId);
            insert.Parameters.AddWithValue("$clid", cid);
            await insert.ExecuteNonQueryAsync();
        }
        // Runs after the links change, so the case's UpdatedAt and SyncStatus reflect the new
        // client set.
        await TouchCaseUpdatedAtAsync(caseId);
    }

    /// <summary>
    /// Works on the caller's open connection. It returns -1 only when the case exists and is a
    /// draft, and 1 otherwise, including for a missing case or a NULL status.
    /// </summary>
    private static async Task<int> GetChildSyncStatusAsync(SqliteConnection c, int caseId)
    {
        var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT SyncStatus FROM Cases WHERE Id = $id LIMIT 1;";
        cmd.Parameters.AddWithValue("$id", caseId);
        var v = await cmd.ExecuteScalarAsync();
        return v is not null && v is not DBNull && Convert.ToInt32(v) == -1
            ? -1
            : 1;
    }
}
