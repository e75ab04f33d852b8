/*
 * Applies one deadline record pulled from the server to the local SQLite CaseDeadlines table,
 * matching the row by its Uid and the owning case by the case Uid. A server deletion removes the
 * local row outright. Otherwise the row is inserted or overwritten and marked SyncStatus 0.
 * Timestamps are stored as round-trip ("O") strings. TouchCaseUpdatedAtAsync runs after every path
 * that changed a row and is skipped when the input is dropped.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using alteNor.Models;

namespace alteNor.Data
{
    public sealed partial class CasesRepository
    {
        /// <summary>
        /// Szerverről érkező határidő alkalmazása a lokális állományra, Uid alapján.
        /// Ha a szerveren DeletedAt van, a helyi sort DELETE-eljük, egyébként
        /// INSERT vagy UPDATE történik.
        /// </summary>
        public async Task UpsertDeadlineFromServerAsync(
            string  uid,
            string  caseUid,
            DateTimeOffset dueAt,
            string  purpose,
            DateTimeOffset? reminderAt,
            DateTimeOffset createdAt,
            DateTimeOffset updatedAt,
            DateTimeOffset? deletedAt,
            int? remoteId)
        {
            // Records lacking either Uid are ignored without error, since neither the row nor its
            // case could be matched.
            if (string.IsNullOrWhiteSpace(uid) || string.IsNullOrWhiteSpace(caseUid)) return;

            await using var conn = Conn();
            await conn.OpenAsync();

            // Akt azonosítása Uid alapján.
            int caseId;
            {
                var c = conn.CreateCommand();
                c.CommandText = "SELECT Id FROM Cases WHERE Uid = $u LIMIT 1;";
                c.Parameters.AddWithValue("$u", caseUid);
                var raw = await c.ExecuteScalarAsync();
                // If the case is not present locally, the deadline is dropped silently: nothing is
                // written and the case is not touched.
                if (raw == null || raw is DBNull) return;
                caseId = Convert.ToInt32(raw);
            }

            int? existingId;
            {
                var c = conn.CreateCommand();
                c.CommandText = "SELECT Id FROM CaseDeadlines WHERE Uid = $uid LIMIT 1;";
                c.Parameters.AddWithValue("$uid", uid);
                var raw = await c.ExecuteScalarAsync();
                existingId = (raw == null || raw is DBNull) ? null : Convert.ToInt32(raw);
            }

            if (deletedAt != null)
            {
                // A deletion for a row never stored locally is a no-op and does not touch the
                // case.
                if (existingId == null) return;
                var cmd = conn.CreateCommand();
                cmd.CommandText = "DELETE FROM CaseDeadlines WHERE Id = $id;";
                cmd.Parameters.AddWithValue("$id", existingId.Value);
                await cmd.ExecuteNonQueryAsync();
                await TouchCaseUpdatedAtAsync(caseId);
                return;
            }

            if (existingId == null)
            {
                var cmd = conn.CreateCommand();
                // New rows take the server's CreatedAt, DeletedAt is left unset, and RemoteId may
                // be NULL.
                cmd.CommandText =
                    @"INSERT INTO CaseDeadlines (CaseId, Uid, DueAt, Purpose, ReminderAt, CreatedAt, UpdatedAt, RemoteId, SyncStatus)
VALUES ($cid, $uid, $due, $p, $ra, $ca, $ua, $rid, 0);";
                cmd.Parameters.AddWithValue("$cid", caseId);
                cmd.Parameters.AddWithValue("$uid", uid);
                cmd.Parameters.AddWithValue("$due", dueAt.ToString("O"));
                cmd.Parameters.AddWithValue("$p",   purpose);
                cmd.Parameters.AddWithValue("$ra",  reminderAt is null ? DBNull.Value : reminderAt.Value.ToString("O"));
                cmd.Parameters.AddWithValue("$ca",  createdAt.ToString("O"));
                cmd.Parameters.AddWithValue("$ua",  updatedAt.ToString("O"));
                cmd.Parameters.AddWithValue("$rid", (object?)remoteId ?? DBNull.Value);
                await cmd.ExecuteNonQueryAsync();
            }
            else
            {
                var id = existingId.Value;
                var cmd = conn.CreateCommand();
                // Overwrites the row with server values, clearing any local DeletedAt and
                // reassigning CaseId if the deadline moved to another case; CreatedAt is kept.
                // COALESCE keeps the stored RemoteId when remoteId is null, so a stored 42 with
                // null input stays 42.
                cmd.CommandText =
                    @"UPDATE CaseDeadlines
SET CaseId = $cid,
    DueAt = $due,
    Purpose = $p,
    ReminderAt = $ra,
    UpdatedAt = $ua,
    DeletedAt = NULL,
    RemoteId = COALESCE($rid, RemoteId),
    SyncStatus = 0
WHERE Id = $id;";
                cmd.Parameters.AddWithValue("$id",  id);
                cmd.Parameters.AddWithValue("$cid", caseId);
                cmd.Parameters.AddWithValue("$due", dueAt.ToString("O"));
                cmd.Parameters.AddWithValue("$p",   purpose);
                cmd.Parameters.AddWithValue("$ra",  reminderAt is null ? DBNull.Value : reminderAt.Value.ToString("O"));
                cmd.Parameters.AddWithValue("$ua",  updatedAt.ToString("O"));
                cmd.Parameters.AddWithValue("$rid", (object?)remoteId ?? DBNull.Value);
                await cmd.ExecuteNonQueryAsync();
            }

            // Reached after both insert and update, so the owning case is touched once per applied
            // change.
            await TouchCaseUpdatedAtAsync(caseId);
        }
    }
}
