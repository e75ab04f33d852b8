/*
 * Reconciles the local SQLite Cases table with server data and keeps the sync bookkeeping around
 * it. UpsertFromServerAsync finds a local case by Uid, then by RemoteId. It then inserts the case,
 * overwrites it, or only stamps Uid and RemoteId when the local row has a later UpdatedAt. Unless
 * the local row won, it replaces client links, notes, deadlines and files from the snapshot.
 * SyncStatus is the shared flag: server writes set it to 0, GetUnsyncedAsync returns rows holding
 * 1, and MarkAsSyncedAsync clears it and can store the server RemoteId. Every method opens its own
 * connection through Conn().
 */
using Microsoft.Data.Sqlite;
using alteNor.Models;

namespace alteNor.Data;

public sealed partial class CasesRepository
{
    #region Sync support: server-authoritative upserts + sync state
    /// <summary>
    /// Applies one server case to the local store. For each child list, null leaves the local
    /// children untouched, while an empty list deletes them all. For clientUids, an empty list
    /// removes every link.
    /// </summary>
    public async Task UpsertFromServerAsync(Case incoming, List<string>? clientUids, List<CaseNote>? notes = null, List<CaseDeadline>? deadlines = null, List<CaseFile>? files = null)
    {
        // A blank Uid returns before any connection is opened, so nothing is written.
        if (string.IsNullOrWhiteSpace(incoming.Uid))
            return;
        await using var conn = Conn();
        await conn.OpenAsync();

        int? localId = null;
        string? existingLocalUid = null;
        DateTimeOffset? existingUpdatedAt = null;
        // Set only when the local row is newer. It then blocks every child replacement further
        // down.
        var preserveNewerLocalCase = false;

        #region UID suchen und ID holen
        await using var cmd1 = conn.CreateCommand();
        cmd1.CommandText = "SELECT Id, Uid, UpdatedAt FROM Cases WHERE Uid = $uid LIMIT 1;";
        cmd1.Parameters.AddWithValue("$uid", incoming.Uid);
        await using (var r = await cmd1.ExecuteReaderAsync())
        {
            if (await r.ReadAsync())
            {
                localId = r.GetInt32(0);
                existingLocalUid = r.IsDBNull(1) ? null : r.GetString(1);
                existingUpdatedAt = r.IsDBNull(2) ? null : DateTimeOffset.Parse(r.GetString(2));
            }
        }
        #endregion

        #region nach RemoteId suchen, falls per UID nichts gefunden wurde
        // The RemoteId fallback finds a row whose Uid differs from the server's, and the update
        // below rewrites it. For example, local Uid "a" with RemoteId 7 and incoming Uid "b" with
        // RemoteId 7 ends with the row holding "b".
        if (localId is null && incoming.RemoteId is int)
        {
            await using var cmd2 = conn.CreateCommand();
            cmd2.CommandText = "SELECT Id, Uid, UpdatedAt FROM Cases WHERE RemoteId = $rid LIMIT 1;";
            cmd2.Parameters.AddWithValue("$rid", incoming.RemoteId.Value);
            await using var r = await cmd2.ExecuteReaderAsync();
            if (await r.ReadAsync())
            {
                localId = r.GetInt32(0);
                existingLocalUid = r.IsDBNull(1) ? null : r.GetString(1);
                existingUpdatedAt = r.IsDBNull(2) ? null : DateTimeOffset.Parse(r.GetString(2));
            }
        }
        #endregion

        #region insert or update
        if (localId is null)
        {
            await using var insertCmd = conn.CreateCommand();
            // Rows created from server data start with SyncStatus 0. The trailing SELECT
            // last_insert_rowid() makes ExecuteScalarAsync return the new Id in the same round
            // trip.
            insertCmd.CommandText = @"INSERT INTO Cases (Uid, RemoteId, DeletedAt, Title, Description, CreatedAt, UpdatedAt, NextHearingAt, NextHearingCourt, NextHearingCalendarEventId, SyncStatus)
VALUES ($uid, $rid, $del, $t, $d, $c, $u, $nha, $nhc, $nhce, 0);
SELECT last_insert_rowid();";
            insertCmd.Parameters.AddWithValue("$uid", incoming.Uid);
            // Nullable values become DBNull. Dates are stored in round-trip "O" format, which the
            // DateTimeOffset.Parse calls in this file read back.
            insertCmd.Parameters.AddWithValue("$rid", (object?)incoming.RemoteId ?? DBNull.Value);
            insertCmd.Parameters.AddWithValue("$del", (object?)incoming.DeletedAt?.ToString("O") ?? DBNull.Value);
            // Null text is stored as "", so readers such as GetUnsyncedAsync can call GetString on
            // Title and Description without null checks.
            insertCmd.Parameters.AddWithValue("$t", incoming.Title ?? "");
            insertCmd.Parameters.AddWithValue("$d", incoming.Description ?? "");
            insertCmd.Parameters.AddWithValue("$c", incoming.CreatedAt.ToString("O"));
            insertCmd.Parameters.AddWithValue("$u", incoming.UpdatedAt.ToString("O"));
            insertCmd.Parameters.AddWithValue("$nha", (object?)incoming.NextHearingAt?.ToString("O") ?? DBNull.Value);
            insertCmd.Parameters.AddWithValue("$nhc", incoming.NextHearingCourt ?? "");
            insertCmd.Parameters.AddWithValue("$nhce", incoming.NextHearingCalendarEventId ?? "");


            var idObj = await insertCmd.ExecuteScalarAsync();
            localId = Convert.ToInt32(idObj);
        }
        else
        {
            // Equal timestamps, or a missing local UpdatedAt, fall through to the full overwrite.
            // For example, local 10:05 against incoming 10:00 keeps the local row, while local
            // 10:00 against incoming 10:00 overwrites it.
            if (existingUpdatedAt is not null && existingUpdatedAt > incoming.UpdatedAt)
            {
                preserveNewerLocalCase = true;

                // Only the identity columns change. SyncStatus is left as it is, so a pending
                // local edit still shows up in GetUnsyncedAsync and can be uploaded.
                await using var updateStampCmd = conn.CreateCommand();
                updateStampCmd.CommandText = @"UPDATE Cases
SET Uid = $uid,
    RemoteId = $rid
WHERE Id = $id;";
                updateStampCmd.Parameters.AddWithValue("$uid", incoming.Uid);
                updateStampCmd.Parameters.AddWithValue("$rid", (object?)incoming.RemoteId ?? DBNull.Value);
                updateStampCmd.Parameters.AddWithValue("$id", localId.Value);
                await updateStampCmd.ExecuteNonQueryAsync();
            }
            else
            {
                await using var updCmd = conn.CreateCommand();
                // Overwrites every column, CreatedAt included, and sets SyncStatus to 0. Any
                // pending flag on the local row is dropped.
                updCmd.CommandText = @"UPDATE Cases
SET Uid = $uid,
    RemoteId = $rid,
    DeletedAt = $del,
    Title = $t,
    Description = $d,
    CreatedAt = $c,
    UpdatedAt = $u,
    NextHearingAt = $nha,
    NextHearingCourt = $nhc,
    NextHearingCalendarEventId = $nhce,
    SyncStatus = 0
WHERE Id = $id;";
                updCmd.Parameters.AddWithValue("$uid", incoming.Uid);
                updCmd.Parameters.AddWithValue("$rid", (object?)incoming.RemoteId ?? DBNull.Value);
                updCmd.Parameters.AddWithValue("$del", (object?)incoming.DeletedAt?.ToString("O") ?? DBNull.Value);
                updCmd.Parameters.AddWithValue("$t", incoming.Title ?? "");
                updCmd.Parameters.AddWithValue("$d", incoming.Description ?? "");
                updCmd.Parameters.AddWithValue("$c", incoming.CreatedAt.ToString("O"));
                updCmd.Parameters.AddWithValue("$u", incoming.UpdatedAt.ToString("O"));
                updCmd.Parameters.AddWithValue("$nha", (object?)incoming.NextHearingAt?.ToString("O") ?? DBNull.Value);
                updCmd.Parameters.AddWithValue("$nhc", incoming.NextHearingCourt ?? "");
                updCmd.Parameters.AddWithValue("$nhce", incoming.NextHearingCalendarEventId ?? "");
                updCmd.Parameters.AddWithValue("$id", localId.Value);
                await updCmd.ExecuteNonQueryAsync();
            }
        }
        #endregion

        // replace children from server snapshot, unless the local case is newer
        var caseId = localId.Value;

        if (clientUids is not null && !preserveNewerLocalCase)
        {
            // All client Uids are resolved before anything is deleted, so a partly resolvable list
            // never replaces the existing links.
            var resolvedClientIds = new List<int>();
            var allResolved = true;

            foreach (var clientUid in clientUids)
            {
                await using var cmdGetClientLocalId = conn.CreateCommand();
                cmdGetClientLocalId.CommandText = "SELECT Id FROM Clients WHERE Uid = $uid LIMIT 1;";
                cmdGetClientLocalId.Parameters.AddWithValue("$uid", clientUid);
                var clientLocalIdObj = await cmdGetClientLocalId.ExecuteScalarAsync();

                // ExecuteScalarAsync yields null when no client has this Uid. The first miss stops
                // the loop.
                if (clientLocalIdObj is null || clientLocalIdObj is DBNull)
                {
                    allResolved = false;
                    break;
                }

                resolvedClientIds.Add(Convert.ToInt32(clientLocalIdObj));
            }

            if (allResolved)
            {
                // An empty clientUids list arrives here with allResolved still true, so every link
                // of the case is removed and none are added.
                await using var delJunc = conn.CreateCommand();
                delJunc.CommandText = "DELETE FROM CaseClients WHERE CaseId = $cid;";
                delJunc.Parameters.AddWithValue("$cid", caseId);
                await delJunc.ExecuteNonQueryAsync();

                foreach (var clientLocalId in resolvedClientIds)
                {
                    await using var insJunc = conn.CreateCommand();
                    // OR IGNORE makes SQLite skip a row that breaks a constraint instead of
                    // failing. This covers a client Uid listed twice where the table enforces
                    // unique pairs.
                    insJunc.CommandText = "INSERT OR IGNORE INTO CaseClients (CaseId, ClientId) VALUES ($cid, $clid);";
                    insJunc.Parameters.AddWithValue("$cid", caseId);
                    insJunc.Parameters.AddWithValue("$clid", clientLocalId);
                    await insJunc.ExecuteNonQueryAsync();
                }
            }
            else if (clientUids.Count > 0)
            {
                // Reached when some client Uid has no local row. The links stay as they are and
                // UpdatedAt is set to the server's timestamp.
                await using var touch = conn.CreateCommand();
                touch.CommandText = "UPDATE Cases SET UpdatedAt = $u WHERE Id = $id;";
                touch.Parameters.AddWithValue("$u", incoming.UpdatedAt.ToString("O"));
                touch.Parameters.AddWithValue("$id", caseId);
                await touch.ExecuteNonQueryAsync();
            }
        }

        if (notes is not null && !preserveNewerLocalCase)
        {
            // Notes are replaced wholesale, so their local row ids change on every sync.
            await using var delNotes = conn.CreateCommand();
            delNotes.CommandText = "DELETE FROM CaseNotes WHERE CaseId = $cid;";
            delNotes.Parameters.AddWithValue("$cid", caseId);
            await delNotes.ExecuteNonQueryAsync();

            foreach (var n in notes)
            {
                await using var ins = conn.CreateCommand();
                ins.CommandText = @"INSERT INTO CaseNotes (CaseId, Uid, NoteDate, Text, CreatedAt)
VALUES ($cid, $uid, $nd, $t, $ca);";
                ins.Parameters.AddWithValue("$cid", caseId);
                // A blank server Uid gets a fresh GUID, so the same note receives a different Uid
                // on each sync.
                ins.Parameters.AddWithValue("$uid", string.IsNullOrWhiteSpace(n.Uid) ? Guid.NewGuid().ToString() : n.Uid);
                ins.Parameters.AddWithValue("$nd", n.NoteDate.ToString("O"));
                ins.Parameters.AddWithValue("$t", n.Text ?? "");
                ins.Parameters.AddWithValue("$ca", n.CreatedAt.ToString("O"));
                await ins.ExecuteNonQueryAsync();
            }
        }

        if (deadlines is not null && !preserveNewerLocalCase)
        {
            await using var delDl = conn.CreateCommand();
            delDl.CommandText = "DELETE FROM CaseDeadlines WHERE CaseId = $cid;";
            delDl.Parameters.AddWithValue("$cid", caseId);
            await delDl.ExecuteNonQueryAsync();

            foreach (var dl in deadlines)
            {
                await using var ins = conn.CreateCommand();
                ins.CommandText = @"INSERT INTO CaseDeadlines (CaseId, Uid, DueAt, Purpose, ReminderAt, CreatedAt, UpdatedAt)
VALUES ($cid, $uid, $due, $p, $ra, $ca, $ua);";
                ins.Parameters.AddWithValue("$cid", caseId);
                ins.Parameters.AddWithValue("$uid", string.IsNullOrWhiteSpace(dl.Uid) ? Guid.NewGuid().ToString() : dl.Uid);
                ins.Parameters.AddWithValue("$due", dl.DueAt.ToString("O"));
                ins.Parameters.AddWithValue("$p", dl.Purpose ?? "");
                ins.Parameters.AddWithValue("$ra", (object?)dl.ReminderAt?.ToString("O") ?? DBNull.Value);
                ins.Parameters.AddWithValue("$ca", dl.CreatedAt.ToString("O"));
                ins.Parameters.AddWithValue("$ua", dl.UpdatedAt.ToString("O"));
                await ins.ExecuteNonQueryAsync();
            }
        }

        if (files is not null && !preserveNewerLocalCase)
        {
            // Local file rows are read before the delete so their stored path and original name
            // can be carried over to the reinserted rows.
            var existingFiles = new Dictionary<string, (string filePath, string originalFileName)>();
            await using var existingCmd = conn.CreateCommand();
            existingCmd.CommandText = "SELECT Uid, FilePath, OriginalFileName FROM CaseFiles WHERE CaseId = $cid;";
            existingCmd.Parameters.AddWithValue("$cid", caseId);
            await using (var r = await existingCmd.ExecuteReaderAsync())
            {
                while (await r.ReadAsync())
                {
                    var uid = r.GetString(0);
                    var filePath = r.IsDBNull(1) ? "" : r.GetString(1);
                    var original = r.IsDBNull(2) ? "" : r.GetString(2);
                    // The indexer assignment means that if two rows share a Uid, the last one read
                    // wins.
                    existingFiles[uid] = (filePath, original);
                }
            }

            await using var delF = conn.CreateCommand();
            delF.CommandText = "DELETE FROM CaseFiles WHERE CaseId = $cid;";
            delF.Parameters.AddWithValue("$cid", caseId);
            await delF.ExecuteNonQueryAsync();

            foreach (var f in files)
            {
                // The server's values are the default. They are replaced only by non-blank local
                // ones for a file with the same Uid.
                var preservedFilePath = f.FilePath;
                var preservedOriginalFileName = f.OriginalFileName;
                if (!string.IsNullOrWhiteSpace(f.Uid) && existingFiles.TryGetValue(f.Uid, out var existing))
                {
                    // Any non-blank local path wins, whether or not the file exists on disk.
                    if (!string.IsNullOrWhiteSpace(existing.filePath) && File.Exists(existing.filePath))
                        preservedFilePath = existing.filePath;
                    else if (!string.IsNullOrWhiteSpace(existing.filePath))
                        preservedFilePath = existing.filePath;

                    if (!string.IsNullOrWhiteSpace(existing.originalFileName))
                        preservedOriginalFileName = existing.originalFileName;
                }
                // This writes the chosen values back into the caller's CaseFile objects, so the
                // caller sees the preserved path and name after the call.
                f.FilePath = preservedFilePath;
                f.OriginalFileName = preservedOriginalFileName;

                await using var ins = conn.CreateCommand();
                ins.CommandText =
@"INSERT INTO CaseFiles (CaseId, Uid, FileName, FilePath, CreatedAt, UpdatedAt, DeletedAt,
                       IsEncrypted, EncryptionVersion, EncryptionScheme,
                       PublicKeyFingerprint, EnvelopeFormat, OriginalFileNameHidden, OriginalFileName, FileSize)
VALUES ($cid, $uid, $fn, $fp, $ca, $ua, $del, $enc, $ev, $es, $pkf, $ef, $ofh, $ofn, $fs);";
                ins.Parameters.AddWithValue("$cid", caseId);
                // A file with a blank Uid never matches existingFiles, so it keeps the server's
                // path and gets a new GUID.
                ins.Parameters.AddWithValue("$uid", string.IsNullOrWhiteSpace(f.Uid) ? Guid.NewGuid().ToString() : f.Uid);
                ins.Parameters.AddWithValue("$fn", f.FileName ?? "");
                ins.Parameters.AddWithValue("$fp", preservedFilePath ?? "");
                ins.Parameters.AddWithValue("$ca", f.CreatedAt.ToString("O"));
                ins.Parameters.AddWithValue("$ua", f.UpdatedAt.ToString("O"));
                ins.Parameters.AddWithValue("$del", (object?)f.DeletedAt?.ToString("O") ?? DBNull.Value);

                // envelope/encryption metadata
                ins.Parameters.AddWithValue("$enc", f.IsEncrypted ? 1 : 0);
                // EncryptionVersion and FileSize are passed through unchanged. The two flags are
                // stored as 1 or 0.
                ins.Parameters.AddWithValue("$ev", f.EncryptionVersion);
                ins.Parameters.AddWithValue("$es", f.EncryptionScheme ?? "");
                ins.Parameters.AddWithValue("$pkf", f.PublicKeyFingerprint ?? "");
                ins.Parameters.AddWithValue("$ef", f.EnvelopeFormat ?? "");
                ins.Parameters.AddWithValue("$ofh", f.OriginalFileNameHidden ? 1 : 0);
                ins.Parameters.AddWithValue("$ofn", preservedOriginalFileName ?? "");
                ins.Parameters.AddWithValue("$fs", f.FileSize);
                await ins.ExecuteNonQueryAsync();
            }
        }
    }

    /// <summary>
    /// Diagnostic helper: retrieve case UIDs and RemoteIds to understand sync issues.
    /// </summary>
    public async Task<List<(int localId, string uid, int? remoteId, string title)>> GetCaseDiagnosticsAsync()
    {
        await using var conn = Conn();
        await conn.OpenAsync();

        await using var cmd = conn.CreateCommand();
        // Returns the 20 highest Ids among cases that are not deleted. A NULL or empty-string
        // DeletedAt both count as not deleted.
        cmd.CommandText = @"SELECT Id, Uid, RemoteId, Title 
FROM Cases 
WHERE DeletedAt IS NULL OR DeletedAt = ''
ORDER BY Id DESC 
LIMIT 20;";

        var results = new List<(int, string, int?, string)>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            results.Add((
                r.GetInt32(0),
                r.IsDBNull(1) ? "" : r.GetString(1),
                r.IsDBNull(2) ? (int?)null : r.GetInt32(2),
                r.IsDBNull(3) ? "" : r.GetString(3)
            ));
        }
        return results;
    }

    /// <summary>
    /// Forcefully UPDATE UIDs of local cases whose RemoteId matches a server case with a different UID.
    /// </summary>
    public async Task<int> ForceRepairCaseUidsAsync(List<(int remoteId, string serverUid)> serverCases)
    {
        // An empty list returns 0 without opening a connection.
        if (serverCases.Count == 0) return 0;

        await using var conn = Conn();
        await conn.OpenAsync();

        var repaired = 0;
        foreach (var (remoteId, serverUid) in serverCases)
        {
            // Load current local UID for this RemoteId
            await using var loadCmd = conn.CreateCommand();
            // When several local rows share a RemoteId, only the first one returned is checked and
            // repaired.
            loadCmd.CommandText = "SELECT Id, Uid FROM Cases WHERE RemoteId = $rid LIMIT 1;";
            loadCmd.Parameters.AddWithValue("$rid", remoteId);
            
            int? localId = null;
            string? localUid = null;
            
            await using (var r = await loadCmd.ExecuteReaderAsync())
            {
                if (await r.ReadAsync())
                {
                    localId = r.GetInt32(0);
                    localUid = r.IsDBNull(1) ? null : r.GetString(1);
                }
            }

            // A server case with no local row is skipped and is not counted.
            if (localId is null) continue; // No local case for this RemoteId

            // If local UID doesn't match server UID, repair it
            if (localUid != serverUid)
            {
                await using var updCmd = conn.CreateCommand();
                updCmd.CommandText = "UPDATE Cases SET Uid = $uid WHERE Id = $id;";
                updCmd.Parameters.AddWithValue("$uid", serverUid);
                updCmd.Parameters.AddWithValue("$id", localId.Value);
                await updCmd.ExecuteNonQueryAsync();
                repaired++;
            }
        }

        return repaired;
    }

    public async Task<List<Case>> GetUnsyncedAsync()
    {
        await using var conn = Conn();
        await conn.OpenAsync();

        await using var cmd = conn.CreateCommand();
        // Rows with SyncStatus 1 are returned oldest first by UpdatedAt, so earlier edits are sent
        // before later ones.
        cmd.CommandText = @"SELECT Id, Uid, RemoteId, DeletedAt, Title, Description, CreatedAt, UpdatedAt,
       NextHearingAt, NextHearingCourt, NextHearingCalendarEventId
FROM Cases
WHERE SyncStatus = 1
ORDER BY datetime(UpdatedAt) ASC;";

        var list = new List<Case>();
        await using var r = await cmd.ExecuteReaderAsync();

        while (await r.ReadAsync())
        {
            // Title and Description are read without null checks. This depends on writers storing
            // "" rather than NULL, as UpsertFromServerAsync does.
            list.Add(new Case
            {
                Id = r.GetInt32(0),
                Uid = r.IsDBNull(1) ? "" : r.GetString(1),
                RemoteId = r.IsDBNull(2) ? null : r.GetInt32(2),
                DeletedAt = r.IsDBNull(3) ? null : DateTimeOffset.Parse(r.GetString(3)),
                Title = r.GetString(4),
                Description = r.GetString(5),
                CreatedAt = DateTimeOffset.Parse(r.GetString(6)),
                UpdatedAt = DateTimeOffset.Parse(r.GetString(7)),
                NextHearingAt = r.IsDBNull(8) ? null : DateTimeOffset.Parse(r.GetString(8)),
                NextHearingCourt = r.IsDBNull(9) ? "" : r.GetString(9),
                NextHearingCalendarEventId = r.IsDBNull(10) ? "" : r.GetString(10)
            });
        }

        return list;
    }

    public async Task MarkAsSyncedAsync(int id, int? remoteId = null)
    {
        await using var conn = Conn();
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand();
        // A null remoteId only clears the flag and leaves any stored RemoteId in place. Otherwise
        // the server id is recorded in the same statement.
        if (remoteId is null)
        {
            cmd.CommandText = "UPDATE Cases SET SyncStatus = 0 WHERE Id = $id;";
        }
        else
        {
            cmd.CommandText = "UPDATE Cases SET SyncStatus = 0, RemoteId = $rid WHERE Id = $id;";
            cmd.Parameters.AddWithValue("$rid", remoteId.Value);
        }
        cmd.Parameters.AddWithValue("$id", id);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task HardDeleteAsync(int id)
    {
        await using var conn = Conn();
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand();
        // Removes the row itself, unlike a DeletedAt mark. The case's CaseClients links are
        // deleted next. Notes, deadlines and files are not touched here.
        cmd.CommandText = "DELETE FROM Cases WHERE Id = $id;";
        cmd.Parameters.AddWithValue("$id", id);
        await cmd.ExecuteNonQueryAsync();

        await using var delJ = conn.CreateCommand();
        delJ.CommandText = "DELETE FROM CaseClients WHERE CaseId = $id;";
        delJ.Parameters.AddWithValue("$id", id);
        await delJ.ExecuteNonQueryAsync();
    }
    #endregion
}
