/*
 * Reads and maintains case file and note rows in a local SQLite database, and every method opens
 * its own connection from Conn that is disposed on return. The file methods join CaseFiles to the
 * owning Cases row to carry the case Uid. They find files changed after a timestamp, look files up
 * by Uid, reconcile case Uids with server-supplied pairs, and sum FileSize for quota totals. The
 * note methods list, insert, update and remove CaseNotes, and each write finishes by calling
 * TouchCaseUpdatedAtAsync for the note's case. Timestamps are written as round-trip "O" strings,
 * and the file queries treat a NULL or empty DeletedAt as live.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using alteNor.Helpers;
using alteNor.Models;

namespace alteNor.Data;

public sealed partial class CasesRepository
{
    // Get files changed since a given timestamp (by UpdatedAt, CreatedAt or DeletedAt)
    public async Task<List<CaseFile>> GetFilesChangedSinceAsync(DateTimeOffset sinceUtc)
    {
        using var con = Conn();
        await con.OpenAsync();
        // Διαγνωστικό: διαβάζει τα cases με RemoteId και τα τελευταία αρχεία
        var diagCmd = con.CreateCommand();
        diagCmd.CommandText = "SELECT Id, Uid, RemoteId, Title FROM Cases WHERE RemoteId IS NOT NULL ORDER BY Id DESC LIMIT 5;";
        using (var diagR = await diagCmd.ExecuteReaderAsync())
        {
            while (await diagR.ReadAsync())
            {
                var caseId = diagR.GetInt32(0);
                var caseUid = diagR.IsDBNull(1) ? "(null)" : diagR.GetString(1);
                var remoteId = diagR.IsDBNull(2) ? "(null)" : diagR.GetInt32(2).ToString();
                var title = diagR.IsDBNull(3) ? "(null)" : diagR.GetString(3);
            }
        }
        var diagCmd2 = con.CreateCommand();
        diagCmd2.CommandText = "SELECT cf.Id, cf.Uid, cf.CaseId, cf.CreatedAt, cf.UpdatedAt,\r\n       cs.RemoteId AS CaseRemoteId, cs.Uid AS CaseUid\r\nFROM CaseFiles cf\r\nLEFT JOIN Cases cs ON cf.CaseId = cs.Id\r\nWHERE cf.DeletedAt IS NULL OR cf.DeletedAt = ''\r\nORDER BY cf.Id DESC\r\nLIMIT 5;";
        using (var diagR = await diagCmd2.ExecuteReaderAsync())
        {
            while (await diagR.ReadAsync())
            {
                var fileId = diagR.GetInt32(0);
                var fileUid = diagR.IsDBNull(1) ? "(null)" : diagR.GetString(1);
                var caseLocalId = diagR.GetInt32(2);
                var createdAt = diagR.IsDBNull(3) ? "(null)" : diagR.GetString(3);
                var updatedAt = diagR.IsDBNull(4) ? "(null)" : diagR.GetString(4);
                var caseRemoteId = diagR.IsDBNull(5) ? "(null)" : diagR.GetInt32(5).ToString();
                var caseUid = diagR.IsDBNull(6) ? "(null)" : diagR.GetString(6);
            }
        }
        // The round-trip "O" string is compared as text against the stored timestamp columns, so
        // the comparison follows time order only when the stored values share this format and
        // offset.
        var sinceIso = sinceUtc.ToString("O");
        var cmd = con.CreateCommand();
        // Only files whose case has a RemoteId and a non-empty Uid qualify. Deleted files are not
        // filtered out, so their DeletedAt reaches the caller. Rows with a missing UpdatedAt or
        // CreatedAt match on every call whatever the since value. NULL and empty UpdatedAt values
        // sort first under ascending order.
        cmd.CommandText = @"SELECT cf.Id, cf.CaseId, cf.Uid, cf.FileName, cf.FilePath, cf.CreatedAt,
       cf.IsEncrypted, cf.EncryptionVersion, cf.EncryptionScheme, 
       cf.PublicKeyFingerprint, cf.EnvelopeFormat, cf.OriginalFileNameHidden, cf.OriginalFileName, cf.FileSize,
       cf.UpdatedAt, cf.DeletedAt, cs.Uid AS CaseUid, cf.SortOrder
FROM CaseFiles cf
INNER JOIN Cases cs ON cf.CaseId = cs.Id
WHERE cs.RemoteId IS NOT NULL
  AND cs.Uid IS NOT NULL AND cs.Uid <> ''
  AND (
       cf.UpdatedAt > $since
    OR cf.CreatedAt > $since
    OR cf.DeletedAt > $since
    OR cf.UpdatedAt IS NULL OR cf.UpdatedAt = ''
    OR cf.CreatedAt IS NULL OR cf.CreatedAt = ''
  )
ORDER BY cf.UpdatedAt ASC;";
        cmd.Parameters.AddWithValue("$since", sinceIso);
        var list = new List<CaseFile>();
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            // A missing CreatedAt falls back to the current UTC time at read, so the same row
            // yields a different CreatedAt on each call. UpdatedAt in turn falls back to this
            // value.
            var created = (!r.IsDBNull(5) && !string.IsNullOrWhiteSpace(r.GetString(5))) ? DateTimeOffset.Parse(r.GetString(5)) : DateTimeOffset.UtcNow;
            // FileName and FilePath are read without a null check, so those columns are expected
            // to hold text.
            list.Add(new CaseFile
            {
                Id = r.GetInt32(0),
                CaseId = r.GetInt32(1),
                Uid = r.IsDBNull(2) ? "" : r.GetString(2),
                FileName = r.GetString(3),
                FilePath = r.GetString(4),
                CreatedAt = created,
                IsEncrypted = !r.IsDBNull(6) && r.GetInt32(6) != 0,
                EncryptionVersion = r.IsDBNull(7) ? 0 : r.GetInt32(7),
                EncryptionScheme = r.IsDBNull(8) ? "" : r.GetString(8),
                PublicKeyFingerprint = r.IsDBNull(9) ? "" : r.GetString(9),
                EnvelopeFormat = r.IsDBNull(10) ? "" : r.GetString(10),
                OriginalFileNameHidden = !r.IsDBNull(11) && r.GetInt32(11) != 0,
                OriginalFileName = r.IsDBNull(12) ? "" : r.GetString(12),
                FileSize = r.IsDBNull(13) ? 0L : r.GetInt64(13),
                UpdatedAt = (r.IsDBNull(14) || string.IsNullOrWhiteSpace(r.GetString(14))) ? created : DateTimeOffset.Parse(r.GetString(14)),
                DeletedAt = (!r.IsDBNull(15) && !string.IsNullOrWhiteSpace(r.GetString(15))) ? DateTimeOffset.Parse(r.GetString(15)) : null,
                CaseUid = r.IsDBNull(16) ? "" : r.GetString(16),
                SortOrder = r.IsDBNull(17) ? 0 : r.GetInt32(17)
            });
        }
        // Διαγνωστικό: αν δεν βρέθηκαν αρχεία, διάβασε τα τελευταία αρχεία
        if (list.Count == 0)
        {
            var diagCmd3 = con.CreateCommand();
            diagCmd3.CommandText = "SELECT cf.Id, cf.Uid, cf.CaseId, cf.CreatedAt, cf.UpdatedAt, cf.DeletedAt, \r\n       cs.RemoteId AS CaseRemoteId, cs.Uid AS CaseUid\r\nFROM CaseFiles cf\r\nLEFT JOIN Cases cs ON cf.CaseId = cs.Id\r\nORDER BY cf.Id DESC\r\nLIMIT 10;";
            using (var diagR = await diagCmd3.ExecuteReaderAsync())
            {
                while (await diagR.ReadAsync())
                {
                    var fileId = diagR.GetInt32(0);
                    var fileUid = diagR.IsDBNull(1) ? "(null)" : diagR.GetString(1);
                    var caseLocalId = diagR.GetInt32(2);
                    var createdAt = diagR.IsDBNull(3) ? "(null)" : diagR.GetString(3);
                    var updatedAt = diagR.IsDBNull(4) ? "(null)" : diagR.GetString(4);
                    var deletedAt = diagR.IsDBNull(5) ? "(null)" : diagR.GetString(5);
                    var caseRemoteId = diagR.IsDBNull(6) ? "(null)" : diagR.GetInt32(6).ToString();
                    var caseUid = diagR.IsDBNull(7) ? "(null)" : diagR.GetString(7);
                }
            }
        }
        return list;
    }
    // Αυτόματη επιδιόρθωση CaseUid στα τοπικά αρχεία (CaseFiles)
    public async Task RepairMissingCaseUidsAsync()
    {
        using var con = Conn();
        await con.OpenAsync();
        var cmd = con.CreateCommand();
        // This fills the CaseFiles.CaseUid column, which is separate from the cs.Uid that the
        // select queries join in. The EXISTS guard skips files whose case is missing or has a
        // blank Uid, so no NULL is written back. Rows that are already filled are untouched, so
        // repeated runs change nothing.
        cmd.CommandText = @"UPDATE CaseFiles
SET CaseUid = (SELECT Uid FROM Cases WHERE Cases.Id = CaseFiles.CaseId)
WHERE (CaseUid IS NULL OR CaseUid = '')
  AND CaseId > 0
  AND EXISTS (SELECT 1 FROM Cases WHERE Cases.Id = CaseFiles.CaseId AND Cases.Uid IS NOT NULL AND Cases.Uid <> '');";
        await cmd.ExecuteNonQueryAsync();
    }

    // Επιδιόρθωση CaseUid στο Case ώστε να ταιριάζει με το server για τα αρχεία του δοσμένου fileUid
    public async Task RepairCaseUidsFromServerFilesAsync(IEnumerable<(string fileUid, string caseUid)> serverFileData)

    {
            using var con = Conn();
            await con.OpenAsync();
            int repairCount = 0;
            // Pairs are applied in input order, each in its own statement with no enclosing
            // transaction, so later pairs win. For example, take (f1, A) and (f2, B), where both
            // files belong to case 7 and its local Uid is A. The first pair changes nothing, and
            // the second pair sets the Uid of case 7 to B.
            foreach (var (fileUid, serverCaseUid) in serverFileData)
            {
                // Blank pairs are skipped, so a blank server value never overwrites a case Uid.
                if (string.IsNullOrWhiteSpace(fileUid) || string.IsNullOrWhiteSpace(serverCaseUid))
                    continue;
                // Βρες το τοπικό αρχείο
                var fileCmd = con.CreateCommand();
                fileCmd.CommandText = "SELECT CaseId FROM CaseFiles WHERE Uid = $fuid LIMIT 1;";
                fileCmd.Parameters.AddWithValue("$fuid", fileUid);
                // A file Uid with no local row yields null and is skipped. When several rows share
                // the Uid, LIMIT 1 picks an arbitrary one.
                var localCaseIdObj = await fileCmd.ExecuteScalarAsync();
                if (localCaseIdObj == null || localCaseIdObj is DBNull)
                    continue;
                int caseId = Convert.ToInt32(localCaseIdObj);
                // Διάβασε το τρέχον τοπικό CaseUid
                var caseCmd = con.CreateCommand();
                caseCmd.CommandText = "SELECT Uid FROM Cases WHERE Id = $cid LIMIT 1;";
                caseCmd.Parameters.AddWithValue("$cid", caseId);
                // A missing Cases row reads as "". That differs from any non-blank server value,
                // so the UPDATE below runs but matches no row.
                var localCaseUid = (await caseCmd.ExecuteScalarAsync())?.ToString() ?? "";
                if (localCaseUid != serverCaseUid)
                {
                    // Αντικατάσταση CaseUid στο τοπικό Case
                    var updCmd = con.CreateCommand();
                    updCmd.CommandText = "UPDATE Cases SET Uid = $suid WHERE Id = $cid;";
                    updCmd.Parameters.AddWithValue("$suid", serverCaseUid);
                    updCmd.Parameters.AddWithValue("$cid", caseId);
                    await updCmd.ExecuteNonQueryAsync();
                    repairCount++;
                }
            }
        }

        // Check existence of file by Uid (για να αποφύγουμε αντικαταστάσεις)
        public async Task<bool> FileExistsByUidAsync(string fileUid)
        {
            // Blank input returns false without touching the database.
            if (string.IsNullOrWhiteSpace(fileUid)) return false;
            using var con = Conn();
            await con.OpenAsync();
            var cmd = con.CreateCommand();
            // There is no DeletedAt filter, so a soft-deleted file still counts as existing.
            cmd.CommandText = "SELECT 1 FROM CaseFiles WHERE Uid = $uid LIMIT 1;";
            cmd.Parameters.AddWithValue("$uid", fileUid);
            var obj = await cmd.ExecuteScalarAsync();
            return obj != null && obj is not DBNull;
        }

        // Λήψη CaseFile από Uid
        public async Task<CaseFile?> GetFileByUidAsync(string fileUid)
        {
            using var con = Conn();
            await con.OpenAsync();
            var cmd = con.CreateCommand();
            // The INNER JOIN makes a file whose Cases row is missing return null, the same as an
            // unknown Uid. Soft-deleted files are returned with DeletedAt set.
            cmd.CommandText = @"SELECT cf.Id, cf.CaseId, cf.Uid, cf.FileName, cf.FilePath, cf.CreatedAt,
       cf.IsEncrypted, cf.EncryptionVersion, cf.EncryptionScheme, 
       cf.PublicKeyFingerprint, cf.EnvelopeFormat, cf.OriginalFileNameHidden, cf.OriginalFileName, cf.FileSize,
       cf.UpdatedAt, cf.DeletedAt, cs.Uid AS CaseUid, cf.SortOrder
FROM CaseFiles cf
INNER JOIN Cases cs ON cf.CaseId = cs.Id
WHERE cf.Uid = $uid
LIMIT 1;";
            cmd.Parameters.AddWithValue("$uid", fileUid);
            using var r = await cmd.ExecuteReaderAsync();
            if (!await r.ReadAsync()) return null;
            // CreatedAt is parsed without a fallback here, so the row must hold a parseable value.
            // UpdatedAt falls back to it only when that column is NULL.
            var created = DateTimeOffset.Parse(r.GetString(5));
            return new CaseFile
            {
                Id = r.GetInt32(0),
                CaseId = r.GetInt32(1),
                Uid = r.IsDBNull(2) ? "" : r.GetString(2),
                FileName = r.GetString(3),
                FilePath = r.GetString(4),
                CreatedAt = created,
                IsEncrypted = !r.IsDBNull(6) && r.GetInt32(6) != 0,
                EncryptionVersion = r.IsDBNull(7) ? 0 : r.GetInt32(7),
                EncryptionScheme = r.IsDBNull(8) ? "" : r.GetString(8),
                PublicKeyFingerprint = r.IsDBNull(9) ? "" : r.GetString(9),
                EnvelopeFormat = r.IsDBNull(10) ? "" : r.GetString(10),
                OriginalFileNameHidden = !r.IsDBNull(11) && r.GetInt32(11) != 0,
                OriginalFileName = r.IsDBNull(12) ? "" : r.GetString(12),
                FileSize = r.IsDBNull(13) ? 0L : r.GetInt64(13),
                UpdatedAt = r.IsDBNull(14) ? created : DateTimeOffset.Parse(r.GetString(14)),
                DeletedAt = (!r.IsDBNull(15) && !string.IsNullOrWhiteSpace(r.GetString(15))) ? DateTimeOffset.Parse(r.GetString(15)) : null,
                CaseUid = r.IsDBNull(16) ? "" : r.GetString(16),
                SortOrder = r.IsDBNull(17) ? 0 : r.GetInt32(17)
            };
        }

        // Quota: άθροισμα μεγέθους όλων των ενεργών αρχείων
        public async Task<long> GetTotalFileSizeAsync()
        {
            using var con = Conn();
            await con.OpenAsync();
            var cmd = con.CreateCommand();
            // Files that are themselves deleted or belong to a deleted case are excluded. COALESCE
            // turns the NULL SUM of an empty set into 0. For example, live files of 100 and 250
            // plus a deleted one of 50 give 350.
            cmd.CommandText = @"SELECT COALESCE(SUM(cf.FileSize), 0)
FROM CaseFiles cf
INNER JOIN Cases cs ON cf.CaseId = cs.Id
WHERE (cf.DeletedAt IS NULL OR cf.DeletedAt = '')
  AND (cs.DeletedAt IS NULL OR cs.DeletedAt = '')";
            var obj = await cmd.ExecuteScalarAsync();
            // Microsoft.Data.Sqlite returns SQLite integers as long, and the Convert branch covers
            // any other numeric scalar type.
            return (obj is long l) ? l : Convert.ToInt64(obj ?? 0);
        }

        /// <summary>
        /// Επιστρέφει το άθροισμα μεγέθους αρχείων για μία συγκεκριμένη υπόθεση
        /// (ενεργά αρχεία, υπόθεση χωρίς deletion).
        /// </summary>
        public async Task<long> GetCaseFileSizeAsync(int caseId)
        {
            using var con = Conn();
            await con.OpenAsync();
            var cmd = con.CreateCommand();
            // This gives 0 for an unknown case, a deleted case, or a case whose files are all
            // deleted.
            cmd.CommandText = @"SELECT COALESCE(SUM(cf.FileSize), 0)
FROM CaseFiles cf
INNER JOIN Cases cs ON cf.CaseId = cs.Id
WHERE cf.CaseId = $cid
  AND (cf.DeletedAt IS NULL OR cf.DeletedAt = '')
  AND (cs.DeletedAt IS NULL OR cs.DeletedAt = '')";
            cmd.Parameters.AddWithValue("$cid", caseId);
            var obj = await cmd.ExecuteScalarAsync();
            return (obj is long l) ? l : Convert.ToInt64(obj ?? 0);
        }

        // === Notes ===
        public async Task<List<CaseNote>> GetNotesAsync(int caseId)
        {
            using var con = Conn(); await con.OpenAsync();
            var cmd = con.CreateCommand();
            // Only a NULL DeletedAt counts as live here. RemoveNoteAsync writes a timestamp, so
            // soft-deleted notes drop out. Newest NoteDate comes first, which relies on the text
            // order of the stored strings.
            cmd.CommandText = @"SELECT Id, CaseId, Uid, NoteDate, Text, CreatedAt
FROM CaseNotes
WHERE CaseId = $cid AND DeletedAt IS NULL
ORDER BY NoteDate DESC;";
            cmd.Parameters.AddWithValue("$cid", caseId);
            var list = new List<CaseNote>();
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                list.Add(new CaseNote
                {
                    Id = r.GetInt32(0),
                    CaseId = r.GetInt32(1),
                    Uid = r.IsDBNull(2) ? "" : r.GetString(2),
                    NoteDate = DateTimeOffset.Parse(r.GetString(3)),
                    Text = r.GetString(4),
                    CreatedAt = DateTimeOffset.Parse(r.GetString(5))
                });
            }
            return list;
        }
        public async Task<int> AddNoteAsync(CaseNote n)
        {
            using var con = Conn(); await con.OpenAsync();
            // The caller's object is changed in place: CreatedAt is always reset, and Uid is
            // generated only when blank. Id is not set on n, so callers must use the returned
            // value.
            n.CreatedAt = DateTimeOffset.UtcNow;
            if (string.IsNullOrWhiteSpace(n.Uid))
                n.Uid = Guid.NewGuid().ToString("D");
            // The value from GetChildSyncStatusAsync for the owning case is stored unchanged as
            // the new note's SyncStatus.
            var caseSyncStatus = await GetChildSyncStatusAsync(con, n.CaseId);
            var cmd = con.CreateCommand();
            // The trailing SELECT last_insert_rowid() yields the new row Id on the same connection
            // as the insert, and ExecuteScalarAsync returns it.
            cmd.CommandText = @"INSERT INTO CaseNotes (CaseId, Uid, NoteDate, Text, CreatedAt, UpdatedAt, SyncStatus)
VALUES ($cid, $uid, $nd, $t, $ca, $ua, $sync);
SELECT last_insert_rowid();";
            cmd.Parameters.AddWithValue("$cid", n.CaseId);
            cmd.Parameters.AddWithValue("$uid", n.Uid);
            cmd.Parameters.AddWithValue("$nd", n.NoteDate.ToString("O"));
            cmd.Parameters.AddWithValue("$t", n.Text);
            cmd.Parameters.AddWithValue("$ca", n.CreatedAt.ToString("O"));
            cmd.Parameters.AddWithValue("$ua", n.CreatedAt.ToString("O")); // UpdatedAt same as CreatedAt
            cmd.Parameters.AddWithValue("$sync", caseSyncStatus);
            // The case is touched only after the insert, so a failing insert leaves the case
            // UpdatedAt unchanged.
            var idObj = await cmd.ExecuteScalarAsync();
            await TouchCaseUpdatedAtAsync(n.CaseId);
            return Convert.ToInt32(idObj);
        }
        public async Task UpdateNoteAsync(CaseNote n)
        {
            using var con = Conn(); await con.OpenAsync();
            var cmd = con.CreateCommand();
            // SyncStatus stays -1 when the owning case has -1 and otherwise becomes 1. CreatedAt
            // and Uid are left as stored.
            cmd.CommandText = @"UPDATE CaseNotes
SET NoteDate = $nd,
    Text = $t,
    UpdatedAt = $ua,
    SyncStatus = CASE WHEN (SELECT SyncStatus FROM Cases WHERE Id = CaseNotes.CaseId) = -1 THEN -1 ELSE 1 END
WHERE Id = $id;";
            cmd.Parameters.AddWithValue("$id", n.Id);
            cmd.Parameters.AddWithValue("$nd", n.NoteDate.ToString("O"));
            cmd.Parameters.AddWithValue("$t", n.Text);
            cmd.Parameters.AddWithValue("$ua", DateTimeOffset.UtcNow.ToString("O"));
            await cmd.ExecuteNonQueryAsync();
            // The UPDATE filters only on Id, but this touch uses n.CaseId, so the caller's CaseId
            // must match the note's stored case or a different case is touched.
            await TouchCaseUpdatedAtAsync(n.CaseId);
        }
        public async Task RemoveNoteAsync(int noteId)
        {
            using var con = Conn(); await con.OpenAsync();
            var getCaseId = con.CreateCommand();
            // CaseId and Uid are read before any change because a hard delete removes the row they
            // come from.
            getCaseId.CommandText = "SELECT CaseId, Uid FROM CaseNotes WHERE Id = $id;";
            getCaseId.Parameters.AddWithValue("$id", noteId);
            int? caseId = null;
            string? uid = null;
            using (var rr = await getCaseId.ExecuteReaderAsync())
            {
                if (await rr.ReadAsync())
                {
                    caseId = rr.GetInt32(0);
                    uid = rr.IsDBNull(1) ? null : rr.GetString(1);
                }
            }

            // Soft delete σημειώσεων για να γίνει sync tombstone στο server.
            if (string.IsNullOrWhiteSpace(uid))
            {
                // Παλιές εγγραφές χωρίς Uid: διαγράφονται άμεσα.
                var cmd = con.CreateCommand();
                // An unknown noteId also lands here with a null Uid, deleting nothing and leaving
                // caseId null, so no case is touched.
                cmd.CommandText = "DELETE FROM CaseNotes WHERE Id = $id;";
                cmd.Parameters.AddWithValue("$id", noteId);
                await cmd.ExecuteNonQueryAsync();
            }
            else
            {
                var nowIso = DateTimeOffset.UtcNow.ToString("O");
                var cmd = con.CreateCommand();
                // DeletedAt and UpdatedAt get the same instant, so the tombstone is newer than any
                // earlier edit. SyncStatus follows the same case rule as UpdateNoteAsync.
                cmd.CommandText = @"UPDATE CaseNotes
SET DeletedAt = $now,
    UpdatedAt = $now,
    SyncStatus = CASE WHEN (SELECT SyncStatus FROM Cases WHERE Id = CaseNotes.CaseId) = -1 THEN -1 ELSE 1 END
WHERE Id = $id;";
                cmd.Parameters.AddWithValue("$id", noteId);
                cmd.Parameters.AddWithValue("$now", nowIso);
                await cmd.ExecuteNonQueryAsync();
            }

            // The touch happens for both hard and soft deletes, but only when the note row was
            // found.
            if (caseId.HasValue)
            {
                await TouchCaseUpdatedAtAsync(caseId.Value);
            }
        }
}
