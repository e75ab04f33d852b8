/*
 * Reads and writes CaseFiles rows for the case repository, and each method opens its own
 * connection through Conn() and disposes it when done. Files are never physically removed:
 * RemoveFileAsync stamps DeletedAt, GetFilesAsync hides such rows, and GetAllFilesForSyncAsync
 * returns them as well. Timestamps are stored as round-trip "O" strings and parsed back with
 * DateTimeOffset.Parse. AddFileAsync derives the new row's sync flags from its case's SyncStatus.
 * Both AddFileAsync and RemoveFileAsync call TouchCaseUpdatedAtAsync after writing, while the
 * by-Uid updates never touch the case.
 */
using Microsoft.Data.Sqlite;
using alteNor.Models;

namespace alteNor.Data;

public sealed partial class CasesRepository
{
    /// <summary>
    /// Returns the live files of one case. The INNER JOIN drops file rows whose case row is missing
    /// and takes CaseUid from Cases rather than from the CaseFiles column. A DeletedAt of NULL or
    /// of an empty string both count as not deleted. When SortOrder values tie, the newest
    /// CreatedAt comes first.
    /// </summary>
    public async Task<List<CaseFile>> GetFilesAsync(int caseId)
    {
        using var c = Conn();
        await c.OpenAsync();

        var cmd = c.CreateCommand();
        cmd.CommandText = """
SELECT cf.Id, cf.CaseId, cf.Uid, cf.FileName, cf.FilePath, cf.CreatedAt,
       cf.IsEncrypted, cf.EncryptionVersion, cf.EncryptionScheme, 
       cf.PublicKeyFingerprint, cf.EnvelopeFormat, cf.OriginalFileNameHidden, cf.OriginalFileName, cf.FileSize,
       cf.UpdatedAt, cf.DeletedAt, cs.Uid AS CaseUid, cf.SortOrder,
       cf.SyncStatus, cf.RemoteId, cf.BlobSynced
FROM CaseFiles cf
INNER JOIN Cases cs ON cf.CaseId = cs.Id
WHERE cf.CaseId = $cid AND (cf.DeletedAt IS NULL OR cf.DeletedAt = '')
ORDER BY cf.SortOrder ASC, cf.CreatedAt DESC;
""";
        cmd.Parameters.AddWithValue("$cid", caseId);

        var list = new List<CaseFile>();
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            // CreatedAt, FileName and FilePath are read without null checks, so every row is
            // expected to hold them. CreatedAt is read first because it is also the fallback for a
            // NULL UpdatedAt below.
            var createdAt = DateTimeOffset.Parse(r.GetString(5));
            // Nullable columns map to neutral defaults (empty string, 0 or false), except that
            // SyncStatus defaults to 1 and RemoteId to null. A blank or whitespace DeletedAt
            // becomes null instead of being passed to Parse.
            list.Add(new CaseFile
            {
                Id       = r.GetInt32(0),
                CaseId   = r.GetInt32(1),
                Uid      = r.IsDBNull(2) ? "" : r.GetString(2),
                FileName = r.GetString(3),
                FilePath = r.GetString(4),
                CreatedAt = createdAt,
                IsEncrypted          = !r.IsDBNull(6) && r.GetInt32(6) != 0,
                EncryptionVersion    = r.IsDBNull(7)  ? 0  : r.GetInt32(7),
                EncryptionScheme     = r.IsDBNull(8)  ? "" : r.GetString(8),
                PublicKeyFingerprint = r.IsDBNull(9)  ? "" : r.GetString(9),
                EnvelopeFormat       = r.IsDBNull(10) ? "" : r.GetString(10),
                OriginalFileNameHidden = !r.IsDBNull(11) && r.GetInt32(11) != 0,
                OriginalFileName     = r.IsDBNull(12) ? "" : r.GetString(12),
                FileSize             = r.IsDBNull(13) ? 0  : r.GetInt64(13),
                UpdatedAt            = r.IsDBNull(14) ? createdAt : DateTimeOffset.Parse(r.GetString(14)),
                DeletedAt            = r.IsDBNull(15) || string.IsNullOrWhiteSpace(r.GetString(15)) ? null : DateTimeOffset.Parse(r.GetString(15)),
                CaseUid              = r.IsDBNull(16) ? "" : r.GetString(16),
                SortOrder            = r.IsDBNull(17) ? 0  : r.GetInt32(17),
                SyncStatus           = r.IsDBNull(18) ? 1 : r.GetInt32(18),
                RemoteId             = r.IsDBNull(19) ? null : r.GetInt32(19),
                BlobSynced           = !r.IsDBNull(20) && r.GetInt32(20) != 0
            });
        }
        return list;
    }

    /// <summary>
    /// Inserts a file row and returns its new Id. The passed object is changed in place: CreatedAt
    /// and UpdatedAt get the same current UTC time, a blank Uid gets a new GUID, and a blank
    /// CaseUid is filled from the case row.
    /// </summary>
    public async Task<int> AddFileAsync(CaseFile f)
    {
        using var c = Conn();
        await c.OpenAsync();
        f.CreatedAt = DateTimeOffset.UtcNow;
        f.UpdatedAt = f.CreatedAt;
        if (string.IsNullOrWhiteSpace(f.Uid))
        {
            f.Uid = Guid.NewGuid().ToString();
        }

        // This stays 1 when CaseId is not positive or no case row matches, so such files get
        // SyncStatus 1 and BlobSynced 0.
        var caseSyncStatus = 1;
        // When CaseUid is missing, one query fetches both Uid and SyncStatus. The reader is scoped
        // to this block, so it is disposed before the insert runs on the same connection.
        if (string.IsNullOrWhiteSpace(f.CaseUid) && f.CaseId > 0)
        {
            var caseUidCmd = c.CreateCommand();
            caseUidCmd.CommandText = "SELECT Uid, SyncStatus FROM Cases WHERE Id = $id LIMIT 1;";
            caseUidCmd.Parameters.AddWithValue("$id", f.CaseId);
            using var caseReader = await caseUidCmd.ExecuteReaderAsync();
            if (await caseReader.ReadAsync())
            {
                f.CaseUid = caseReader.IsDBNull(0) ? "" : caseReader.GetString(0);
                caseSyncStatus = caseReader.IsDBNull(1) ? 1 : caseReader.GetInt32(1);
            }
        }
        else if (f.CaseId > 0)
        {
            // With CaseUid already set, only the case's SyncStatus is needed. A NULL or absent
            // value keeps the default of 1.
            var statusCmd = c.CreateCommand();
            statusCmd.CommandText = "SELECT SyncStatus FROM Cases WHERE Id = $id LIMIT 1;";
            statusCmd.Parameters.AddWithValue("$id", f.CaseId);
            var statusObj = await statusCmd.ExecuteScalarAsync();
            if (statusObj != null && statusObj is not DBNull)
            {
                caseSyncStatus = Convert.ToInt32(statusObj);
            }
        }

        // Only a case SyncStatus of -1 is carried over. A case at -1 yields a file with SyncStatus
        // -1 and BlobSynced 1, while a case at 0, 1, 2 or any other value yields SyncStatus 1 and
        // BlobSynced 0.
        var syncStatus = caseSyncStatus == -1 ? -1 : 1;
        var blobSynced = caseSyncStatus == -1 ? 1 : 0;

        var cmd = c.CreateCommand();
        // The INSERT and last_insert_rowid() run as one batch on the same connection, so
        // ExecuteScalarAsync returns the Id of the row just inserted.
        cmd.CommandText = """
INSERT INTO CaseFiles (CaseId, CaseUid, Uid, FileName, FilePath, CreatedAt, UpdatedAt,
                       IsEncrypted, EncryptionVersion, EncryptionScheme,
                       PublicKeyFingerprint, EnvelopeFormat, OriginalFileNameHidden, OriginalFileName, FileSize, SortOrder, SyncStatus, BlobSynced)
VALUES ($cid, $cuid, $uid, $fn, $fp, $ca, $ua, $enc, $ev, $es, $pkf, $ef, $ofh, $ofn, $fs, $so, $sync, $blob);
SELECT last_insert_rowid();
""";
        cmd.Parameters.AddWithValue("$cid",    f.CaseId);
        cmd.Parameters.AddWithValue("$cuid",   f.CaseUid ?? "");
        cmd.Parameters.AddWithValue("$uid",    f.Uid);
        cmd.Parameters.AddWithValue("$fn",     f.FileName);
        cmd.Parameters.AddWithValue("$fp",     f.FilePath);
        // The "O" format keeps the offset and full precision, so the readers in this class can
        // parse the value back to the same instant.
        cmd.Parameters.AddWithValue("$ca",     f.CreatedAt.ToString("O"));
        cmd.Parameters.AddWithValue("$ua",     f.UpdatedAt.ToString("O"));
        cmd.Parameters.AddWithValue("$enc",    f.IsEncrypted ? 1 : 0);
        cmd.Parameters.AddWithValue("$ev",     f.EncryptionVersion);
        cmd.Parameters.AddWithValue("$es",     f.EncryptionScheme);
        cmd.Parameters.AddWithValue("$pkf",    f.PublicKeyFingerprint);
        cmd.Parameters.AddWithValue("$ef",     f.EnvelopeFormat);
        cmd.Parameters.AddWithValue("$ofh",    f.OriginalFileNameHidden ? 1 : 0);
        cmd.Parameters.AddWithValue("$ofn",    f.OriginalFileName);
        cmd.Parameters.AddWithValue("$fs",     f.FileSize);
        cmd.Parameters.AddWithValue("$so",     f.SortOrder);
        cmd.Parameters.AddWithValue("$sync",   syncStatus);
        cmd.Parameters.AddWithValue("$blob",   blobSynced);
        var idObj = await cmd.ExecuteScalarAsync();
        // The case is touched by CaseId whatever its value. The returned Id is converted only
        // after that call completes.
        await TouchCaseUpdatedAtAsync(f.CaseId);
        return Convert.ToInt32(idObj);
    }

    /// <summary>
    /// Sets OriginalFileName on every row with this Uid and stores an empty string for null.
    /// UpdatedAt, SyncStatus and the case are left unchanged; a caller that also needs the
    /// timestamp moved can follow with TouchFileUpdatedAtByUidAsync.
    /// </summary>
    public async Task UpdateFileOriginalNameByUidAsync(string fileUid, string originalFileName)
    {
        using var c = Conn();
        await c.OpenAsync();

        var cmd = c.CreateCommand();
        cmd.CommandText = """
            UPDATE CaseFiles
            SET OriginalFileName = $ofn
            WHERE Uid = $uid;
            """;
        cmd.Parameters.AddWithValue("$ofn", originalFileName ?? "");
        cmd.Parameters.AddWithValue("$uid", fileUid);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Works the same way for FilePath: null becomes "", no timestamp or sync field changes, and an
    /// unknown Uid updates nothing without raising an error.
    /// </summary>
    public async Task UpdateFilePathByUidAsync(string fileUid, string filePath)
    {
        using var c = Conn();
        await c.OpenAsync();

        var cmd = c.CreateCommand();
        cmd.CommandText = """
            UPDATE CaseFiles
            SET FilePath = $fp
            WHERE Uid = $uid;
            """;
        cmd.Parameters.AddWithValue("$fp", filePath ?? "");
        cmd.Parameters.AddWithValue("$uid", fileUid);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Sets UpdatedAt to now on rows with this Uid. A null or blank Uid returns before any
    /// connection is opened.
    /// </summary>
    public async Task TouchFileUpdatedAtByUidAsync(string fileUid)
    {
        if (string.IsNullOrWhiteSpace(fileUid))
        {
            return;
        }

        using var c = Conn();
        await c.OpenAsync();

        var ua = DateTimeOffset.UtcNow.ToString("O");
        var cmd = c.CreateCommand();
        cmd.CommandText = """
            UPDATE CaseFiles
            SET UpdatedAt = $ua
            WHERE Uid = $uid;
            """;
        cmd.Parameters.AddWithValue("$ua", ua);
        cmd.Parameters.AddWithValue("$uid", fileUid);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Soft-deletes a file. DeletedAt and UpdatedAt get the same timestamp and SyncStatus is reset
    /// to 1, so GetFilesAsync stops returning the row while GetAllFilesForSyncAsync still does.
    /// </summary>
    public async Task RemoveFileAsync(int fileId)
    {
        using var c = Conn();
        await c.OpenAsync();

        // Find case id first to update case's UpdatedAt
        var findCmd = c.CreateCommand();
        findCmd.CommandText = "SELECT CaseId, Uid FROM CaseFiles WHERE Id = $id;";
        findCmd.Parameters.AddWithValue("$id", fileId);
        object? caseIdObj = null;
        // The reader is closed at the end of this using block, before the UPDATE runs on the same
        // connection.
        using (var r = await findCmd.ExecuteReaderAsync())
        {
            if (await r.ReadAsync())
            {
                caseIdObj = r.IsDBNull(0) ? null : r.GetInt32(0);
                if (!r.IsDBNull(1)) r.GetString(1); // Uid read but unused
            }
        }

        var ua = DateTimeOffset.UtcNow.ToString("O");
        var cmd = c.CreateCommand();
        cmd.CommandText = "UPDATE CaseFiles SET DeletedAt = $del, UpdatedAt = $ua, SyncStatus = 1 WHERE Id = $id;";
        cmd.Parameters.AddWithValue("$del", ua);
        cmd.Parameters.AddWithValue("$ua", ua);
        cmd.Parameters.AddWithValue("$id", fileId);
        await cmd.ExecuteNonQueryAsync();

        // caseIdObj stays null when no row had this Id or its CaseId was NULL. In that case no
        // case timestamp changes, and for an unknown Id the UPDATE above matched nothing.
        if (caseIdObj != null && caseIdObj is not DBNull)
        {
            await TouchCaseUpdatedAtAsync(Convert.ToInt32(caseIdObj));
        }
    }

    /// <summary>
    /// Returns files INCLUDING soft deleted ones, for sync use.
    /// </summary>
    public async Task<List<CaseFile>> GetAllFilesForSyncAsync(int caseId)
    {
        // Unlike GetFilesAsync, there is no join with Cases and no DeletedAt filter. CaseUid
        // therefore comes from the CaseFiles column, and rows whose case row is gone are still
        // returned.
        using var c = Conn();
        await c.OpenAsync();

        var cmd = c.CreateCommand();
        cmd.CommandText = """
SELECT Id, CaseId, Uid, FileName, FilePath, CreatedAt,
       IsEncrypted, EncryptionVersion, EncryptionScheme, 
       PublicKeyFingerprint, EnvelopeFormat, OriginalFileNameHidden, OriginalFileName, FileSize,
       UpdatedAt, DeletedAt, CaseUid, SortOrder
FROM CaseFiles
WHERE CaseId = $cid
ORDER BY SortOrder ASC, CreatedAt DESC;
""";
        cmd.Parameters.AddWithValue("$cid", caseId);

        var list = new List<CaseFile>();
        using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            var createdAt = DateTimeOffset.Parse(r.GetString(5));
            // SyncStatus, RemoteId and BlobSynced are not selected, so those properties keep
            // whatever values a new CaseFile starts with. The other columns use the same null
            // fallbacks as GetFilesAsync.
            list.Add(new CaseFile
            {
                Id       = r.GetInt32(0),
                CaseId   = r.GetInt32(1),
                Uid      = r.IsDBNull(2) ? "" : r.GetString(2),
                FileName = r.GetString(3),
                FilePath = r.GetString(4),
                CreatedAt = createdAt,
                IsEncrypted          = !r.IsDBNull(6) && r.GetInt32(6) != 0,
                EncryptionVersion    = r.IsDBNull(7)  ? 0  : r.GetInt32(7),
                EncryptionScheme     = r.IsDBNull(8)  ? "" : r.GetString(8),
                PublicKeyFingerprint = r.IsDBNull(9)  ? "" : r.GetString(9),
                EnvelopeFormat       = r.IsDBNull(10) ? "" : r.GetString(10),
                OriginalFileNameHidden = !r.IsDBNull(11) && r.GetInt32(11) != 0,
                OriginalFileName     = r.IsDBNull(12) ? "" : r.GetString(12),
                FileSize             = r.IsDBNull(13) ? 0  : r.GetInt64(13),
                UpdatedAt            = r.IsDBNull(14) ? createdAt : DateTimeOffset.Parse(r.GetString(14)),
                DeletedAt            = r.IsDBNull(15) || string.IsNullOrWhiteSpace(r.GetString(15)) ? null : DateTimeOffset.Parse(r.GetString(15)),
                CaseUid              = r.IsDBNull(16) ? "" : r.GetString(16),
                SortOrder            = r.IsDBNull(17) ? 0  : r.GetInt32(17)
            });
        }
        return list;
    }
}
