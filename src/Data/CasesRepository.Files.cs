/*
 * Merges one case attachment pulled from the server into the local CaseFiles table, matched by
 * Uid. The local row is read first. Its deletion stamp, file path and original file name are then
 * reconciled with the incoming object, and the case Id is resolved from the case Uid when missing.
 * The result is inserted or written over the existing row, and server deletions are kept as a
 * DeletedAt value rather than a DELETE. The incoming CaseFile is mutated in place, so afterwards
 * the caller sees the merged DeletedAt, UpdatedAt, FilePath, OriginalFileName and CaseId, plus the
 * local Id.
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
        /// Akt-csatolat UPSERT a server-PULL oldalról, Uid alapján. A helyi törlés
        /// (DeletedAt) megmarad, ha frissebb a szerver állapotánál.
        /// </summary>
        public async Task UpsertCaseFileFromServerAsync(CaseFile incoming)
        {
            // Without a Uid there is no key to match on, so the record is skipped.
            if (string.IsNullOrWhiteSpace(incoming.Uid)) return;

            await using var conn = Conn();
            await conn.OpenAsync();

            int? localId = null;
            string? localPath = null;
            string? localOriginalFileName = null;
            DateTimeOffset? localDeletedAt = null;
            DateTimeOffset? localUpdatedAt = null;

            // 1) Meglevő sor keresése Uid alapján.
            {
                var c = conn.CreateCommand();
                c.CommandText =
                    "SELECT Id, FilePath, OriginalFileName, DeletedAt, UpdatedAt FROM CaseFiles WHERE Uid = $uid LIMIT 1;";
                c.Parameters.AddWithValue("$uid", incoming.Uid);
                await using var rd = await c.ExecuteReaderAsync();
                if (await rd.ReadAsync())
                {
                    localId = rd.GetInt32(0);
                    // NULL path and name columns become empty strings, so after a match these stay
                    // non-null; at the path merge a null localPath therefore means no local row
                    // was found.
                    localPath = rd.IsDBNull(1) ? "" : rd.GetString(1);
                    localOriginalFileName = rd.IsDBNull(2) ? "" : rd.GetString(2);
                    // Unparsable or blank timestamps are treated as absent, so a corrupt local
                    // DeletedAt cannot win the merge below.
                    if (!rd.IsDBNull(3))
                    {
                        var s = rd.GetString(3);
                        if (!string.IsNullOrWhiteSpace(s))
                            localDeletedAt = DateTimeOffset.TryParse(s, out var dtA) ? dtA : null;
                    }
                    if (!rd.IsDBNull(4))
                    {
                        var s = rd.GetString(4);
                        if (!string.IsNullOrWhiteSpace(s))
                            localUpdatedAt = DateTimeOffset.TryParse(s, out var dtU) ? dtU : null;
                    }
                }
            }

            // 2) Törlési merge: a helyi DeletedAt akkor marad érvényben, ha frissebb
            // a szerver törlési, illetve módosítási időbélyegénél.
            DateTimeOffset incomingStamp = incoming.DeletedAt ?? incoming.UpdatedAt;
            // Both values are captured before incoming is modified, so the comparison and the path
            // rule in step 4 see the server's original state.
            DateTimeOffset? serverDeletedAt = incoming.DeletedAt;
            if (localDeletedAt is not null && localId is { })
            {
                // When both sides are deleted, the later deletion stamp is kept and UpdatedAt is
                // raised to at least that stamp; a local 10:05 against a server 10:00 keeps 10:05.
                if (incoming.DeletedAt is not null)
                {
                    if (localDeletedAt.Value > incoming.DeletedAt.Value)
                    {
                        incoming.DeletedAt = localDeletedAt;
                        if (incoming.UpdatedAt < localDeletedAt.Value)
                            incoming.UpdatedAt = localDeletedAt.Value;
                    }
                }
                else if (localDeletedAt.Value >= incomingStamp)
                {
                    // When the server has the row live, the local deletion wins if it is not older
                    // than the server's UpdatedAt, ties included. A local 10:05 against a server
                    // update at 10:00 stays deleted, while a 10:10 update leaves DeletedAt null
                    // and the UPDATE below revives the row.
                    incoming.DeletedAt = localDeletedAt;
                    if (incoming.UpdatedAt < localDeletedAt.Value)
                        incoming.UpdatedAt = localDeletedAt.Value;
                }
            }

            // 3) CaseId feloldása (Uid → Cases.Id).
            int caseId = incoming.CaseId;
            // The lookup runs only when no positive CaseId arrived; if the case Uid is unknown
            // locally, the row is still written with the incoming CaseId as is.
            if (caseId <= 0 && !string.IsNullOrWhiteSpace(incoming.CaseUid))
            {
                var c = conn.CreateCommand();
                c.CommandText = "SELECT Id FROM Cases WHERE Uid = $uid LIMIT 1;";
                c.Parameters.AddWithValue("$uid", incoming.CaseUid);
                var scalar = await c.ExecuteScalarAsync();
                if (scalar != null && scalar is not DBNull) caseId = Convert.ToInt32(scalar);
            }

            // 4) FilePath helye és OriginalFileName merge-e.
            // Szerveroldali törlésnél a helyi fájlútvonal megmarad; egyébként a helyi
            // útvonal csak akkor marad, ha a fájl ténylegesen létezik.
            string finalPath = incoming.FilePath;
            string finalOriginal = incoming.OriginalFileName;
            // When a local row exists, its stored path is kept here even if empty; with no local
            // row, localPath is null and the server path is used.
            if (serverDeletedAt is not null)
            {
                finalPath = localPath ?? incoming.FilePath;
            }
            else if (!string.IsNullOrWhiteSpace(localPath) && System.IO.File.Exists(localPath))
            {
                // For a live record, the local path wins only while the file actually exists on
                // this machine; otherwise the server path replaces it.
                finalPath = localPath;
            }
            // A non-blank local original name always takes precedence over the server's.
            if (!string.IsNullOrWhiteSpace(localOriginalFileName)) finalOriginal = localOriginalFileName;

            incoming.FilePath = finalPath;
            incoming.OriginalFileName = finalOriginal;
            incoming.CaseId = caseId;

            if (localId is null)
            {
                var c = conn.CreateCommand();
                // The trailing SELECT last_insert_rowid() runs in the same command on this
                // connection, so ExecuteScalarAsync returns the new row's Id; null strings are
                // stored as empty strings.
                c.CommandText =
                    @"INSERT INTO CaseFiles (CaseId, CaseUid, Uid, FileName, FilePath, CreatedAt, UpdatedAt, DeletedAt,
                       IsEncrypted, EncryptionVersion, EncryptionScheme,
                       PublicKeyFingerprint, EnvelopeFormat, OriginalFileNameHidden, OriginalFileName, FileSize, SortOrder)
VALUES ($cid, $cuid, $uid, $fn, $fp, $ca, $ua, $del, $enc, $ev, $es, $pkf, $ef, $ofh, $ofn, $fs, $so);
SELECT last_insert_rowid();";
                c.Parameters.AddWithValue("$cid", caseId);
                c.Parameters.AddWithValue("$cuid", incoming.CaseUid ?? "");
                c.Parameters.AddWithValue("$uid", incoming.Uid);
                c.Parameters.AddWithValue("$fn", incoming.FileName ?? "");
                c.Parameters.AddWithValue("$fp", finalPath ?? "");
                c.Parameters.AddWithValue("$ca", incoming.CreatedAt.ToString("O"));
                c.Parameters.AddWithValue("$ua", incoming.UpdatedAt.ToString("O"));
                c.Parameters.AddWithValue("$del", incoming.DeletedAt is null ? DBNull.Value : incoming.DeletedAt.Value.ToString("O"));
                c.Parameters.AddWithValue("$enc", incoming.IsEncrypted ? 1 : 0);
                c.Parameters.AddWithValue("$ev", incoming.EncryptionVersion);
                c.Parameters.AddWithValue("$es", incoming.EncryptionScheme ?? "");
                c.Parameters.AddWithValue("$pkf", incoming.PublicKeyFingerprint ?? "");
                c.Parameters.AddWithValue("$ef", incoming.EnvelopeFormat ?? "");
                c.Parameters.AddWithValue("$ofh", incoming.OriginalFileNameHidden ? 1 : 0);
                c.Parameters.AddWithValue("$ofn", finalOriginal ?? "");
                c.Parameters.AddWithValue("$fs", incoming.FileSize);
                c.Parameters.AddWithValue("$so", incoming.SortOrder);
                var result = await c.ExecuteScalarAsync();
                incoming.Id = Convert.ToInt32(result);
            }
            else
            {
                var c = conn.CreateCommand();
                // Every column is overwritten, including CreatedAt and DeletedAt, so a null merged
                // DeletedAt clears a previous deletion.
                c.CommandText =
                    @"UPDATE CaseFiles
SET CaseId = $cid,
    CaseUid = $cuid,
    FileName = $fn,
    FilePath = $fp,
    CreatedAt = $ca,
    UpdatedAt = $ua,
    DeletedAt = $del,
    IsEncrypted = $enc,
    EncryptionVersion = $ev,
    EncryptionScheme = $es,
    PublicKeyFingerprint = $pkf,
    EnvelopeFormat = $ef,
    OriginalFileNameHidden = $ofh,
    OriginalFileName = $ofn,
    FileSize = $fs,
    SortOrder = $so
WHERE Id = $id;";
                c.Parameters.AddWithValue("$cid", caseId);
                c.Parameters.AddWithValue("$cuid", incoming.CaseUid ?? "");
                c.Parameters.AddWithValue("$fn", incoming.FileName ?? "");
                c.Parameters.AddWithValue("$fp", finalPath ?? "");
                c.Parameters.AddWithValue("$ca", incoming.CreatedAt.ToString("O"));
                c.Parameters.AddWithValue("$ua", incoming.UpdatedAt.ToString("O"));
                c.Parameters.AddWithValue("$del", incoming.DeletedAt is null ? DBNull.Value : incoming.DeletedAt.Value.ToString("O"));
                c.Parameters.AddWithValue("$enc", incoming.IsEncrypted ? 1 : 0);
                c.Parameters.AddWithValue("$ev", incoming.EncryptionVersion);
                c.Parameters.AddWithValue("$es", incoming.EncryptionScheme ?? "");
                c.Parameters.AddWithValue("$pkf", incoming.PublicKeyFingerprint ?? "");
                c.Parameters.AddWithValue("$ef", incoming.EnvelopeFormat ?? "");
                c.Parameters.AddWithValue("$ofh", incoming.OriginalFileNameHidden ? 1 : 0);
                c.Parameters.AddWithValue("$ofn", finalOriginal ?? "");
                c.Parameters.AddWithValue("$fs", incoming.FileSize);
                c.Parameters.AddWithValue("$so", incoming.SortOrder);
                c.Parameters.AddWithValue("$id", localId.Value);
                await c.ExecuteNonQueryAsync();
                // The local Id is copied back so the caller's object refers to this row.
                incoming.Id = localId.Value;
            }
        }
    }
}
