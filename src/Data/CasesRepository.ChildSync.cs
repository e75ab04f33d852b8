/*
 * Keeps the local SQLite sync bookkeeping for a case's child records: files, notes and deadlines.
 * The GetUnsynced queries collect rows waiting to go out, oldest change first, and skip rows under
 * cases whose SyncStatus is -1. After the server answers, the Set*Uid, Mark* and HardDelete*
 * methods store a Uid, clear SyncStatus to 0 or record a remote id, or drop the row.
 * UpsertNoteFromServerAsync works in the opposite direction, applying a server note to the local
 * table. Every method opens its own connection from Conn(), so the methods share no state beyond
 * the database itself.
 */
using Microsoft.Data.Sqlite;
using alteNor.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace alteNor.Data
{
    /// <summary>
    /// Repozytorium spraw i powiązanych danych (pliki, notatki, terminy).
    /// </summary>
    public sealed partial class CasesRepository
    {
        /// <summary>SyncV2: ustawia Uid sprawy.</summary>
        public async Task SetUidAsync(int id, string uid)
        {
            // A null, empty or whitespace uid returns before any connection is opened, so a stored
            // Uid is never overwritten with a blank value. An id with no matching row simply
            // updates zero rows.
            if (string.IsNullOrWhiteSpace(uid)) return;
            using var c = Conn();
            await c.OpenAsync();
            var cmd = c.CreateCommand();
            cmd.CommandText = "UPDATE Cases SET Uid = $uid WHERE Id = $id;";
            cmd.Parameters.AddWithValue("$uid", uid);
            cmd.Parameters.AddWithValue("$id", id);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>Pliki z sync-queue: metadane do dosłania (SyncStatus=1) ORAZ lokalne pliki bez
        /// zsynchronizowanego ciała (BlobSynced=0). Pomija sprawy czysto lokalne i sprawy bez Uid.</summary>
        public async Task<List<CaseFile>> GetUnsyncedFilesAsync()
        {
            using var c = Conn();
            await c.OpenAsync();
            var cmd = c.CreateCommand();
            // A file qualifies for either of two pending jobs: metadata upload (SyncStatus = 1) or
            // body upload (BlobSynced = 0). A row with SyncStatus 0 but BlobSynced 0 therefore
            // still comes back. Its case must not be local-only (-1) and must carry a non-empty
            // Uid, so every returned row has a non-empty CaseUid. datetime() over
            // COALESCE(UpdatedAt, CreatedAt) sorts the oldest change first and falls back to
            // CreatedAt for rows that were never updated.
            cmd.CommandText = @"SELECT cf.Id, cf.CaseId, cf.Uid, cf.FileName, cf.FilePath, cf.CreatedAt,
       cf.IsEncrypted, cf.EncryptionVersion, cf.EncryptionScheme,
       cf.PublicKeyFingerprint, cf.EnvelopeFormat, cf.OriginalFileNameHidden,
       cf.OriginalFileName, cf.FileSize,
       COALESCE(cf.UpdatedAt, cf.CreatedAt) AS UpdatedAt,
       cf.DeletedAt, cs.Uid AS CaseUid, cf.SortOrder,
       cf.SyncStatus, cf.RemoteId, cf.BlobSynced
FROM CaseFiles cf
INNER JOIN Cases cs ON cs.Id = cf.CaseId
WHERE (cf.SyncStatus = 1 OR cf.BlobSynced = 0)
  AND cs.SyncStatus <> -1
  AND cs.Uid IS NOT NULL AND cs.Uid <> ''
ORDER BY datetime(COALESCE(cf.UpdatedAt, cf.CreatedAt)) ASC;";
            var list = new List<CaseFile>();
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                // CreatedAt is read without a null check. It is parsed once and reused as the
                // fallback for UpdatedAt below.
                var createdAtStr = r.GetString(5);
                var createdAt = System.DateTimeOffset.Parse(createdAtStr);
                // Nullable columns map to neutral defaults: an empty string, 0 or false.
                // SyncStatus alone defaults to 1 when NULL, so such a row reads as pending.
                // DeletedAt treats NULL and whitespace alike as not deleted, and RemoteId stays
                // null rather than becoming 0.
                list.Add(new CaseFile
                {
                    Id = r.GetInt32(0),
                    CaseId = r.GetInt32(1),
                    Uid = r.IsDBNull(2) ? "" : r.GetString(2),
                    FileName = r.GetString(3),
                    FilePath = r.GetString(4),
                    CreatedAt = createdAt,
                    IsEncrypted = !r.IsDBNull(6) && r.GetInt32(6) != 0,
                    EncryptionVersion = r.IsDBNull(7) ? 0 : r.GetInt32(7),
                    EncryptionScheme = r.IsDBNull(8) ? "" : r.GetString(8),
                    PublicKeyFingerprint = r.IsDBNull(9) ? "" : r.GetString(9),
                    EnvelopeFormat = r.IsDBNull(10) ? "" : r.GetString(10),
                    OriginalFileNameHidden = !r.IsDBNull(11) && r.GetInt32(11) != 0,
                    OriginalFileName = r.IsDBNull(12) ? "" : r.GetString(12),
                    FileSize = r.IsDBNull(13) ? 0 : r.GetInt64(13),
                    UpdatedAt = r.IsDBNull(14) ? createdAt : System.DateTimeOffset.Parse(r.GetString(14)),
                    DeletedAt = r.IsDBNull(15) || string.IsNullOrWhiteSpace(r.GetString(15)) ? null : System.DateTimeOffset.Parse(r.GetString(15)),
                    CaseUid = r.IsDBNull(16) ? "" : r.GetString(16),
                    SortOrder = r.IsDBNull(17) ? 0 : r.GetInt32(17),
                    SyncStatus = r.IsDBNull(18) ? 1 : r.GetInt32(18),
                    RemoteId = r.IsDBNull(19) ? (int?)null : r.GetInt32(19),
                    BlobSynced = !r.IsDBNull(20) && r.GetInt32(20) != 0
                });
            }
            return list;
        }

        /// <summary>SyncV2: ustawia Uid pliku.</summary>
        public async Task SetFileUidAsync(int id, string uid)
        {
            // This uses the same blank-uid guard as SetUidAsync, so whitespace input leaves the
            // row unchanged.
            if (string.IsNullOrWhiteSpace(uid)) return;
            using var c = Conn();
            await c.OpenAsync();
            var cmd = c.CreateCommand();
            cmd.CommandText = "UPDATE CaseFiles SET Uid = $uid WHERE Id = $id;";
            cmd.Parameters.AddWithValue("$uid", uid);
            cmd.Parameters.AddWithValue("$id", id);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>Po dosłaniu metadanych: ustawia SyncStatus=0 i zapisuje RemoteId (jeśli podany).</summary>
        public async Task MarkFileMetadataSyncedAsync(int id, int? remoteId = null)
        {
            using var c = Conn();
            await c.OpenAsync();
            var cmd = c.CreateCommand();
            // With a remote id, the statement also stores it. With null, only SyncStatus is
            // cleared, so an earlier RemoteId survives. BlobSynced is not touched, so a file whose
            // body is still pending keeps appearing in GetUnsyncedFilesAsync.
            if (remoteId.HasValue)
            {
                cmd.CommandText = "UPDATE CaseFiles SET SyncStatus = 0, RemoteId = $rid WHERE Id = $id;";
                cmd.Parameters.AddWithValue("$rid", remoteId.Value);
            }
            else
            {
                cmd.CommandText = "UPDATE CaseFiles SET SyncStatus = 0 WHERE Id = $id;";
            }
            cmd.Parameters.AddWithValue("$id", id);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>Oznacza ciało pliku jako zsynchronizowane (BlobSynced=1).</summary>
        public async Task MarkFileBlobSyncedAsync(int id)
        {
            using var c = Conn();
            await c.OpenAsync();
            var cmd = c.CreateCommand();
            // Only the body flag changes. If SyncStatus is still 1, the file stays in the unsynced
            // list because its metadata is still pending.
            cmd.CommandText = "UPDATE CaseFiles SET BlobSynced = 1 WHERE Id = $id;";
            cmd.Parameters.AddWithValue("$id", id);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>Usuwa plik fizycznie z lokalnej bazy.</summary>
        public async Task HardDeleteFileAsync(int id)
        {
            using var c = Conn();
            await c.OpenAsync();
            var cmd = c.CreateCommand();
            // This removes only the CaseFiles row; nothing here deletes anything at FilePath.
            cmd.CommandText = "DELETE FROM CaseFiles WHERE Id = $id;";
            cmd.Parameters.AddWithValue("$id", id);
            await cmd.ExecuteNonQueryAsync();
        }

        // ---------------- NOTATKI ------------------------------------------------

        /// <summary>Wybiera notatki oczekujące (SyncStatus=1) razem z Uid-em sprawy klienta.
        /// Pomija notatki sierót i wszystkie u sprawy oznaczone jako czysto lokalne (SyncStatus=-1).</summary>
        public async Task<List<CaseNote>> GetUnsyncedNotesAsync()
        {
            using var c = Conn();
            await c.OpenAsync();
            var cmd = c.CreateCommand();
            // Unlike the file query, this one does not require a case Uid, so a note under a case
            // with no Uid comes back with CaseUid set to an empty string. The inner join drops
            // notes whose CaseId matches no Cases row.
            cmd.CommandText = @"SELECT n.Id, n.CaseId, n.Uid, n.NoteDate, n.Text, n.CreatedAt,
       COALESCE(n.UpdatedAt, n.CreatedAt) AS UpdatedAt,
       n.DeletedAt, n.RemoteId, c.Uid AS CaseUid
FROM CaseNotes n
INNER JOIN Cases c ON c.Id = n.CaseId
WHERE n.SyncStatus = 1
  AND c.SyncStatus <> -1
ORDER BY datetime(COALESCE(n.UpdatedAt, n.CreatedAt)) ASC;";
            var list = new List<CaseNote>();
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                // NoteDate, Text and CreatedAt are read without null checks. UpdatedAt cannot be
                // NULL when CreatedAt is set, because of the COALESCE in the query. The round-trip
                // "O" strings that UpsertNoteFromServerAsync writes parse back here.
                list.Add(new CaseNote
                {
                    Id = r.GetInt32(0),
                    CaseId = r.GetInt32(1),
                    Uid = r.IsDBNull(2) ? "" : r.GetString(2),
                    NoteDate = System.DateTimeOffset.Parse(r.GetString(3)),
                    Text = r.GetString(4),
                    CreatedAt = System.DateTimeOffset.Parse(r.GetString(5)),
                    UpdatedAt = System.DateTimeOffset.Parse(r.GetString(6)),
                    DeletedAt = r.IsDBNull(7) ? (System.DateTimeOffset?)null : System.DateTimeOffset.Parse(r.GetString(7)),
                    RemoteId = r.IsDBNull(8) ? (int?)null : r.GetInt32(8),
                    CaseUid = r.IsDBNull(9) ? "" : r.GetString(9),
                });
            }
            return list;
        }

        /// <summary>Oznacza notatkę jako zsynchronizowaną i zapisuje RemoteId (jeśli podany).</summary>
        public async Task MarkNoteAsSyncedAsync(int id, int? remoteId = null)
        {
            using var c = Conn();
            await c.OpenAsync();
            var cmd = c.CreateCommand();
            // A null remoteId keeps the note's stored RemoteId. Either way, the note leaves the
            // pending set that GetUnsyncedNotesAsync returns.
            if (remoteId.HasValue)
            {
                cmd.CommandText = "UPDATE CaseNotes SET SyncStatus = 0, RemoteId = $rid WHERE Id = $id;";
                cmd.Parameters.AddWithValue("$rid", remoteId.Value);
            }
            else
            {
                cmd.CommandText = "UPDATE CaseNotes SET SyncStatus = 0 WHERE Id = $id;";
            }
            cmd.Parameters.AddWithValue("$id", id);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>Usuwa notatkę fizycznie z lokalnej bazy (gdy serwer potwierdził hard delete).</summary>
        public async Task HardDeleteNoteAsync(int id)
        {
            using var c = Conn();
            await c.OpenAsync();
            var cmd = c.CreateCommand();
            // Unlike the delete path in UpsertNoteFromServerAsync, this method does not call
            // TouchCaseUpdatedAtAsync.
            cmd.CommandText = "DELETE FROM CaseNotes WHERE Id = $id;";
            cmd.Parameters.AddWithValue("$id", id);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>Sync V2: ustawia Uid na lokalnej notatce.</summary>
        public async Task SetNoteUidAsync(int id, string uid)
        {
            // A blank uid returns early, so the stored value is kept.
            if (string.IsNullOrWhiteSpace(uid)) return;
            using var c = Conn();
            await c.OpenAsync();
            var cmd = c.CreateCommand();
            cmd.CommandText = "UPDATE CaseNotes SET Uid = $uid WHERE Id = $id;";
            cmd.Parameters.AddWithValue("$uid", uid);
            cmd.Parameters.AddWithValue("$id", id);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Upsert notatki pobranej z serwera.
        ///
        /// Logika:
        ///   1) Sprawy brak lokalnie (caseUid nieobecne) → ignorujemy.
        ///   2) Notatka o tym Uid-zie nie istnieje lokalnie:
        ///      - jeśli serwer mówi DeletedAt != null → nic do roboty (nie zmartwychwstajemy);
        ///      - jeśli DeletedAt == null → INSERT nowy wiersz z SyncStatus=0 (czyli "uznana za zsynchronizowaną").
        ///   3) Istnieje lokalnie:
        ///      - jeśli serwer mówi DeletedAt != null → DELETE lokalnie;
        ///      - inaczej UPDATE pól, ustawienie RemoteId, SyncStatus=0.
        ///
        /// Po każdej zmianie notatki dotykamy sprawy-rodzica (TouchCaseUpdatedAtAsync).
        /// </summary>
        public async Task UpsertNoteFromServerAsync(
            string uid, string caseUid, System.DateTimeOffset noteDate, string text,
            System.DateTimeOffset createdAt, System.DateTimeOffset updatedAt,
            System.DateTimeOffset? deletedAt, int? remoteId)
        {
            // Both keys are required; a blank uid or caseUid exits before a connection is opened.
            if (string.IsNullOrWhiteSpace(uid) || string.IsNullOrWhiteSpace(caseUid)) return;
            using var c = Conn();
            await c.OpenAsync();

            // Znajdź sprawę lokalnie po Uid-zie — bez sprawy nie mamy gdzie zapisać notatki.
            var findCaseCmd = c.CreateCommand();
            findCaseCmd.CommandText = "SELECT Id FROM Cases WHERE Uid = $u LIMIT 1;";
            findCaseCmd.Parameters.AddWithValue("$u", caseUid);
            var caseIdObj = await findCaseCmd.ExecuteScalarAsync();
            // An unknown caseUid ends the call with no write, so a note whose case has no local
            // row is dropped here.
            if (caseIdObj is null or System.DBNull) return;
            int caseId = System.Convert.ToInt32(caseIdObj);

            // Znajdź notatkę lokalnie po Uid-zie (jeśli istnieje).
            var findNoteCmd = c.CreateCommand();
            // The note is matched by Uid alone, not by case. A note already stored under another
            // case is found here and, in the update branch, moved to caseId.
            findNoteCmd.CommandText = "SELECT Id FROM CaseNotes WHERE Uid = $uid LIMIT 1;";
            findNoteCmd.Parameters.AddWithValue("$uid", uid);
            var noteIdObj = await findNoteCmd.ExecuteScalarAsync();

            bool isDeleted = deletedAt.HasValue;

            // A server deletion removes the local row outright instead of setting DeletedAt. The
            // case is touched only if a row was actually deleted. For example, deletedAt set with
            // no local note means a return with no writes at all, so a deleted note is never
            // recreated.
            if (isDeleted)
            {
                // Serwer powiedział "to jest skasowane". Jeśli mamy rekord lokalnie — usuń.
                if (noteIdObj is not null and not System.DBNull)
                {
                    int localNoteId = System.Convert.ToInt32(noteIdObj);
                    var delCmd = c.CreateCommand();
                    delCmd.CommandText = "DELETE FROM CaseNotes WHERE Id = $id;";
                    delCmd.Parameters.AddWithValue("$id", localNoteId);
                    await delCmd.ExecuteNonQueryAsync();
                    await TouchCaseUpdatedAtAsync(caseId);
                }
                return;
            }

            // This point is reached only when the server copy is live. With no local row the
            // method inserts; otherwise it updates.
            if (noteIdObj is null or System.DBNull)
            {
                // Nowa notatka z serwera — INSERT z SyncStatus=0.
                var ins = c.CreateCommand();
                // The note is stored as already synced (SyncStatus 0), so GetUnsyncedNotesAsync
                // will not send it back. Dates are written as round-trip "O" strings. A null
                // remoteId is passed as DBNull.Value so that it binds as SQL NULL.
                ins.CommandText = @"INSERT INTO CaseNotes (CaseId, Uid, NoteDate, Text, CreatedAt, UpdatedAt, RemoteId, SyncStatus)
VALUES ($cid, $uid, $nd, $t, $ca, $ua, $rid, 0);";
                ins.Parameters.AddWithValue("$cid", caseId);
                ins.Parameters.AddWithValue("$uid", uid);
                ins.Parameters.AddWithValue("$nd", noteDate.ToString("O"));
                ins.Parameters.AddWithValue("$t", text);
                ins.Parameters.AddWithValue("$ca", createdAt.ToString("O"));
                ins.Parameters.AddWithValue("$ua", updatedAt.ToString("O"));
                ins.Parameters.AddWithValue("$rid", (object?)remoteId ?? System.DBNull.Value);
                await ins.ExecuteNonQueryAsync();
            }
            else
            {
                // Istniejąca notatka — UPDATE pól bazowych, ustaw RemoteId i SyncStatus=0.
                int localNoteId = System.Convert.ToInt32(noteIdObj);
                var up = c.CreateCommand();
                // CreatedAt and Uid keep their stored values, and DeletedAt is cleared. COALESCE
                // keeps the existing RemoteId when $rid is NULL: a stored RemoteId of 7 with
                // remoteId null stays 7, while remoteId 9 replaces it with 9. Setting SyncStatus
                // to 0 also removes any pending local edit of this note from
                // GetUnsyncedNotesAsync, so the server text and dates win.
                up.CommandText = @"UPDATE CaseNotes
SET CaseId = $cid,
    NoteDate = $nd,
    Text = $t,
    UpdatedAt = $ua,
    DeletedAt = NULL,
    RemoteId = COALESCE($rid, RemoteId),
    SyncStatus = 0
WHERE Id = $id;";
                up.Parameters.AddWithValue("$id", localNoteId);
                up.Parameters.AddWithValue("$cid", caseId);
                up.Parameters.AddWithValue("$nd", noteDate.ToString("O"));
                up.Parameters.AddWithValue("$t", text);
                up.Parameters.AddWithValue("$ua", updatedAt.ToString("O"));
                up.Parameters.AddWithValue("$rid", (object?)remoteId ?? System.DBNull.Value);
                await up.ExecuteNonQueryAsync();
            }

            // Dotykamy sprawy-rodzica po zmianie notatki.
            await TouchCaseUpdatedAtAsync(caseId);
        }

        // ---------------- TERMINY ------------------------------------------------

        /// <summary>Wybiera terminy oczekujące (SyncStatus=1) razem z Uid-em sprawy klienta.
        /// Pomija terminy w sprawach oznaczonych jako czysto lokalne (SyncStatus=-1).</summary>
        public async Task<List<CaseDeadline>> GetUnsyncedDeadlinesAsync()
        {
            using var c = Conn();
            await c.OpenAsync();
            var cmd = c.CreateCommand();
            // The selection matches the notes query: pending rows under any case not marked -1,
            // with the case Uid optional and the oldest change first. The inner join drops
            // deadlines whose case row is gone.
            cmd.CommandText = @"SELECT d.Id, d.CaseId, d.Uid, d.DueAt, d.Purpose, d.ReminderAt,
       d.CreatedAt, COALESCE(d.UpdatedAt, d.CreatedAt) AS UpdatedAt,
       d.DeletedAt, d.RemoteId, c.Uid AS CaseUid
FROM CaseDeadlines d
INNER JOIN Cases c ON c.Id = d.CaseId
WHERE d.SyncStatus = 1
  AND c.SyncStatus <> -1
ORDER BY datetime(COALESCE(d.UpdatedAt, d.CreatedAt)) ASC;";
            var list = new List<CaseDeadline>();
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                // DueAt, Purpose and CreatedAt are read as required columns. ReminderAt and
                // DeletedAt map NULL to null. Here an empty or whitespace DeletedAt is not treated
                // as null, unlike in the file reader, so it reaches Parse.
                list.Add(new CaseDeadline
                {
                    Id = r.GetInt32(0),
                    CaseId = r.GetInt32(1),
                    Uid = r.IsDBNull(2) ? "" : r.GetString(2),
                    DueAt = System.DateTimeOffset.Parse(r.GetString(3)),
                    Purpose = r.GetString(4),
                    ReminderAt = r.IsDBNull(5) ? (System.DateTimeOffset?)null : System.DateTimeOffset.Parse(r.GetString(5)),
                    CreatedAt = System.DateTimeOffset.Parse(r.GetString(6)),
                    UpdatedAt = System.DateTimeOffset.Parse(r.GetString(7)),
                    DeletedAt = r.IsDBNull(8) ? (System.DateTimeOffset?)null : System.DateTimeOffset.Parse(r.GetString(8)),
                    RemoteId = r.IsDBNull(9) ? (int?)null : r.GetInt32(9),
                    CaseUid = r.IsDBNull(10) ? "" : r.GetString(10),
                });
            }
            return list;
        }

        /// <summary>Oznacza termin jako zsynchronizowany i zapisuje RemoteId (jeśli podany).</summary>
        public async Task MarkDeadlineAsSyncedAsync(int id, int? remoteId = null)
        {
            using var c = Conn();
            await c.OpenAsync();
            var cmd = c.CreateCommand();
            // As with notes, a null remoteId leaves the stored RemoteId untouched, and SyncStatus
            // 0 removes the deadline from GetUnsyncedDeadlinesAsync.
            if (remoteId.HasValue)
            {
                cmd.CommandText = "UPDATE CaseDeadlines SET SyncStatus = 0, RemoteId = $rid WHERE Id = $id;";
                cmd.Parameters.AddWithValue("$rid", remoteId.Value);
            }
            else
            {
                cmd.CommandText = "UPDATE CaseDeadlines SET SyncStatus = 0 WHERE Id = $id;";
            }
            cmd.Parameters.AddWithValue("$id", id);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>Usuwa termin fizycznie z lokalnej bazy (gdy serwer potwierdził hard delete).</summary>
        public async Task HardDeleteDeadlineAsync(int id)
        {
            using var c = Conn();
            await c.OpenAsync();
            var cmd = c.CreateCommand();
            // Only the deadline row is removed, and no case touch follows.
            cmd.CommandText = "DELETE FROM CaseDeadlines WHERE Id = $id;";
            cmd.Parameters.AddWithValue("$id", id);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>Sync V2: ustawia Uid na lokalnym terminie.</summary>
        public async Task SetDeadlineUidAsync(int id, string uid)
        {
            // A blank uid returns early, so an existing Uid is never replaced with an empty value.
            if (string.IsNullOrWhiteSpace(uid)) return;
            using var c = Conn();
            await c.OpenAsync();
            var cmd = c.CreateCommand();
            cmd.CommandText = "UPDATE CaseDeadlines SET Uid = $uid WHERE Id = $id;";
            cmd.Parameters.AddWithValue("$uid", uid);
            cmd.Parameters.AddWithValue("$id", id);
            await cmd.ExecuteNonQueryAsync();
        }
    }
}
