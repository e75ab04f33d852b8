/*
 * Maintains the local SQLite store of cases. It creates and migrates the schema, lists cases with
 * their client names for search or for one client, and fills in file sizes while bumping case
 * timestamps. Every method builds a fresh connection from the stored path through Conn(), so no
 * connection is shared between calls and the database file is the only shared state.
 * InitializeAsync has to run before the other methods, because it creates the tables and adds the
 * columns their queries read. Its steps run in a fixed order so each migration finds the columns
 * it uses, and timestamps are kept as ISO 8601 text and parsed back on read.
 */
using Microsoft.Data.Sqlite;
using alteNor.Models;

namespace alteNor.Data
{
    public sealed partial class CasesRepository
    {
        /// <summary>
        /// This value is passed as the SQLite Data Source and is not checked here.
        /// </summary>
        private readonly string _dbPath;

        public CasesRepository(string dbPath)
        {
            _dbPath = dbPath;
        }

        internal string DbPath => _dbPath;

        /// <summary>
        /// Each call returns a new, unopened connection, and the caller opens and disposes it.
        /// </summary>
        private SqliteConnection Conn() => new($"Data Source={_dbPath}");

        /// <summary>
        /// This can run on every start: each CREATE uses IF NOT EXISTS and each column step checks
        /// before altering, so an existing database keeps its rows.
        /// </summary>
        public async Task InitializeAsync()
        {
            using var c = Conn();
            await c.OpenAsync();

            var cmd = c.CreateCommand();
            // These layouts only apply when a table does not yet exist; an older table keeps its
            // columns, which is why the Ensure steps below add columns one at a time.
            cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS Cases (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Uid TEXT NOT NULL,
    RemoteId INTEGER NULL,
    DeletedAt TEXT NULL,
    Title TEXT NOT NULL,
    Description TEXT NOT NULL,
    CreatedAt TEXT NOT NULL,
    UpdatedAt TEXT NOT NULL,
    SyncStatus INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS CaseClients (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    CaseId INTEGER NOT NULL,
    ClientId INTEGER NOT NULL,
    UNIQUE(CaseId, ClientId)
);

CREATE TABLE IF NOT EXISTS CaseFiles (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    CaseId INTEGER NOT NULL,
    Uid TEXT NOT NULL DEFAULT '',
    FileName TEXT NOT NULL,
    FilePath TEXT NOT NULL,
    DeletedAt TEXT NULL,
    CreatedAt TEXT NOT NULL
);

CREATE INDEX IF NOT EXISTS IX_Cases_Title ON Cases (Title);
CREATE INDEX IF NOT EXISTS IX_Cases_UpdatedAt ON Cases (UpdatedAt);
CREATE INDEX IF NOT EXISTS IX_CaseClients_CaseId ON CaseClients (CaseId);
CREATE INDEX IF NOT EXISTS IX_CaseClients_ClientId ON CaseClients (ClientId);
CREATE INDEX IF NOT EXISTS IX_CaseFiles_CaseId ON CaseFiles (CaseId);

CREATE TABLE IF NOT EXISTS CaseNotes (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    CaseId INTEGER NOT NULL,
    Uid TEXT NOT NULL DEFAULT '',
    NoteDate TEXT NOT NULL,
    Text TEXT NOT NULL,
    DeletedAt TEXT NULL,
    CreatedAt TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS CaseDeadlines (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    CaseId INTEGER NOT NULL,
    Uid TEXT NOT NULL DEFAULT '',
    DueAt TEXT NOT NULL,
    Purpose TEXT NOT NULL,
    ReminderAt TEXT NULL,
    DeletedAt TEXT NULL,
    CreatedAt TEXT NOT NULL
);

CREATE INDEX IF NOT EXISTS IX_CaseNotes_CaseId ON CaseNotes (CaseId);
CREATE INDEX IF NOT EXISTS IX_CaseDeadlines_CaseId ON CaseDeadlines (CaseId);";
            await cmd.ExecuteNonQueryAsync();

            // Order matters here. The file-encryption step ends with migrations that read
            // IsEncrypted, FileSize, OriginalFileName and CaseUid, so those columns are added
            // first, and all of it runs after the tables exist.
            await EnsureSyncColumnsAsync(c);
            await EnsureDeadlineColumnsAsync(c);
            await EnsureChildSyncColumnsAsync(c);
            await EnsureNextHearingColumnsAsync(c);
            await EnsureFileEncryptionColumnsAsync(c);
        }

        private static async Task EnsureSyncColumnsAsync(SqliteConnection c)
        {
            var check = c.CreateCommand();
            check.CommandText = "PRAGMA table_info(Cases);";
            var columns = new HashSet<string>();
            using (var reader = await check.ExecuteReaderAsync())
                while (await reader.ReadAsync()) columns.Add(reader.GetString(1));

            if (!columns.Contains("Uid"))
            {
                var alter = c.CreateCommand();
                // SQLite accepts ADD COLUMN with NOT NULL only when a non-null default is given.
                // Existing rows therefore get '' for Uid and 1 for SyncStatus, which makes every
                // older case pending for upload.
                alter.CommandText = "ALTER TABLE Cases ADD COLUMN Uid TEXT NOT NULL DEFAULT '';";
                await alter.ExecuteNonQueryAsync();
            }
            if (!columns.Contains("RemoteId"))
            {
                var alter = c.CreateCommand();
                alter.CommandText = "ALTER TABLE Cases ADD COLUMN RemoteId INTEGER NULL;";
                await alter.ExecuteNonQueryAsync();
            }
            if (!columns.Contains("DeletedAt"))
            {
                var alter = c.CreateCommand();
                alter.CommandText = "ALTER TABLE Cases ADD COLUMN DeletedAt TEXT NULL;";
                await alter.ExecuteNonQueryAsync();
            }
            if (!columns.Contains("SyncStatus"))
            {
                var alter = c.CreateCommand();
                alter.CommandText = "ALTER TABLE Cases ADD COLUMN SyncStatus INTEGER NOT NULL DEFAULT 1;";
                await alter.ExecuteNonQueryAsync();
            }
        }

        private static async Task EnsureDeadlineColumnsAsync(SqliteConnection c)
        {
            var check = c.CreateCommand();
            check.CommandText = "PRAGMA table_info(CaseDeadlines);";
            var columns = new HashSet<string>();
            using (var reader = await check.ExecuteReaderAsync())
                while (await reader.ReadAsync()) columns.Add(reader.GetString(1));

            // An empty column set means the table does not exist, so there is nothing to alter.
            if (columns.Count == 0) return;

            if (!columns.Contains("ReminderAt"))
            {
                var alter = c.CreateCommand();
                alter.CommandText = "ALTER TABLE CaseDeadlines ADD COLUMN ReminderAt TEXT NULL;";
                await alter.ExecuteNonQueryAsync();
            }
        }

        private static async Task EnsureNextHearingColumnsAsync(SqliteConnection c)
        {
            // NextHearingAt stays nullable, while the court and calendar id default to '',
            // matching the "" the server upsert writes in place of null.
            await EnsureColumnAsync(c, "Cases", "NextHearingAt", "TEXT NULL");
            await EnsureColumnAsync(c, "Cases", "NextHearingCourt", "TEXT NOT NULL DEFAULT ''");
            await EnsureColumnAsync(c, "Cases", "NextHearingCalendarEventId", "TEXT NOT NULL DEFAULT ''");
        }

        private static async Task EnsureFileEncryptionColumnsAsync(SqliteConnection c)
        {
            // Flags and counts default to 0 and text to ''. A FileSize of 0 is exactly what the
            // size migrations below select on.
            await EnsureColumnAsync(c, "CaseFiles", "IsEncrypted", "INTEGER NOT NULL DEFAULT 0");
            await EnsureColumnAsync(c, "CaseFiles", "EncryptionVersion", "INTEGER NOT NULL DEFAULT 0");
            await EnsureColumnAsync(c, "CaseFiles", "EncryptionScheme", "TEXT NOT NULL DEFAULT ''");
            await EnsureColumnAsync(c, "CaseFiles", "PublicKeyFingerprint", "TEXT NOT NULL DEFAULT ''");
            await EnsureColumnAsync(c, "CaseFiles", "EnvelopeFormat", "TEXT NOT NULL DEFAULT ''");
            await EnsureColumnAsync(c, "CaseFiles", "OriginalFileNameHidden", "INTEGER NOT NULL DEFAULT 0");
            await EnsureColumnAsync(c, "CaseFiles", "OriginalFileName", "TEXT NOT NULL DEFAULT ''");
            await EnsureColumnAsync(c, "CaseFiles", "FileSize", "INTEGER NOT NULL DEFAULT 0");
            await EnsureColumnAsync(c, "CaseFiles", "CaseUid", "TEXT NOT NULL DEFAULT ''");
            // These three migrations run after all the columns above are in place: encryption
            // metadata first, then sizes, then the CaseUid backfill.
            await MigrateEncryptedFilesMetadataAsync(c);
            await MigrateFileSizesAsync(c);
            await BackfillFileCaseUidAsync(c);
        }

        /// <summary>
        /// Заполняет CaseUid для существующих файлов из таблицы Cases.
        /// </summary>
        private static async Task BackfillFileCaseUidAsync(SqliteConnection c)
        {
            var cmd = c.CreateCommand();
            // Each blank CaseUid is filled from the owning case's Uid through a correlated
            // subquery. Rows that already hold a value are skipped, so later runs touch only rows
            // still blank.
            cmd.CommandText = @"UPDATE CaseFiles 
SET CaseUid = (SELECT Uid FROM Cases WHERE Cases.Id = CaseFiles.CaseId)
WHERE CaseUid IS NULL OR CaseUid = ''";
            await cmd.ExecuteNonQueryAsync();
        }

        private static async Task MigrateEncryptedFilesMetadataAsync(SqliteConnection c)
        {
            var select = c.CreateCommand();
            // A row qualifies if its path ends in ".mloenc" or it is flagged encrypted but has no
            // original name. Rows whose DeletedAt is neither NULL nor '' are left out.
            select.CommandText = @"SELECT Id, FilePath, IsEncrypted, OriginalFileName FROM CaseFiles 
WHERE (DeletedAt IS NULL OR DeletedAt = '')
  AND (
    (FilePath LIKE '%.mloenc') OR 
    (IsEncrypted = 1 AND (OriginalFileName IS NULL OR OriginalFileName = ''))
  )";

            // Matches are buffered into a list and the reader is disposed before any UPDATE runs
            // on the same connection.
            var filesToCheck = new List<(int id, string path, bool isEncrypted, string currentOriginalName)>();
            using (var reader = await select.ExecuteReaderAsync())
            {
                while (await reader.ReadAsync())
                {
                    var id = reader.GetInt32(0);
                    var path = reader.IsDBNull(1) ? "" : reader.GetString(1);
                    var isEncrypted = !reader.IsDBNull(2) && reader.GetInt32(2) != 0;
                    var currentOriginal = reader.IsDBNull(3) ? "" : reader.GetString(3);
                    if (!string.IsNullOrWhiteSpace(path))
                        filesToCheck.Add((id, path, isEncrypted, currentOriginal));
                }
            }

            if (filesToCheck.Count == 0) return;

            foreach (var (id, path, isEncrypted, currentOriginal) in filesToCheck)
            {
                // The name comes from the helper reading the file at the stored path; when it
                // yields a blank name the row is left unchanged.
                var nameFromFile = alteNor.Helpers.FileEncryptionService.TryGetOriginalFileName(path);
                if (!string.IsNullOrWhiteSpace(nameFromFile))
                {
                    // A row already flagged and named is skipped even if its extension selected
                    // it. For example, with path "a.mloenc", IsEncrypted 1 and OriginalFileName
                    // "a.pdf", no update runs. Otherwise the fixed encryption fields are written
                    // together with the recovered name.
                    if (!isEncrypted || string.IsNullOrWhiteSpace(currentOriginal))
                    {
                        var update = c.CreateCommand();
                        update.CommandText = @"UPDATE CaseFiles SET 
    IsEncrypted = 1,
    EncryptionVersion = 1,
    EncryptionScheme = 'RSA-OAEP-SHA256 + AES-256-GCM',
    EnvelopeFormat = 'MLOF-V1',
    OriginalFileNameHidden = 1,
    OriginalFileName = $name
WHERE Id = $id";
                        update.Parameters.AddWithValue("$name", nameFromFile);
                        update.Parameters.AddWithValue("$id", id);
                        await update.ExecuteNonQueryAsync();
                    }
                }
            }
        }

        /// <summary>
        /// Мигрирует размеры файлов для уже существующих файлов в базе данных.
        /// </summary>
        private static async Task MigrateFileSizesAsync(SqliteConnection c)
        {
            var select = c.CreateCommand();
            // FileSize 0 stands for an unknown size here, and rows without a path cannot be
            // measured, so both conditions filter in SQL.
            select.CommandText = @"SELECT Id, FilePath FROM CaseFiles 
WHERE (DeletedAt IS NULL OR DeletedAt = '')
  AND FileSize = 0
  AND FilePath IS NOT NULL 
  AND FilePath != ''";

            var filesToUpdate = new List<(int id, string path)>();
            using (var reader = await select.ExecuteReaderAsync())
            {
                while (await reader.ReadAsync())
                {
                    var id = reader.GetInt32(0);
                    var path = reader.IsDBNull(1) ? "" : reader.GetString(1);
                    if (!string.IsNullOrWhiteSpace(path))
                        filesToUpdate.Add((id, path));
                }
            }

            if (filesToUpdate.Count == 0) return;

            foreach (var (id, path) in filesToUpdate)
            {
                try
                {
                    // A missing file is skipped and keeps FileSize 0, so it is selected again on
                    // the next start. A real zero-byte file also stays at 0 and is measured again
                    // each time.
                    if (!System.IO.File.Exists(path)) continue;
                    var fileInfo = new System.IO.FileInfo(path);
                    var size = fileInfo.Length;
                    
                    var update = c.CreateCommand();
                    update.CommandText = "UPDATE CaseFiles SET FileSize = $size WHERE Id = $id";
                    update.Parameters.AddWithValue("$size", size);
                    update.Parameters.AddWithValue("$id", id);
                    await update.ExecuteNonQueryAsync();
                }
                catch
                {
                    // Игнорируем ошибки доступа к файлам
                }
            }
        }

        /// <summary>
        /// Мигрирует размеры файлов и помечает дела для синхронизации через API.
        /// </summary>
        public async Task<int> MigrateFileSizesAndMarkForSyncAsync()
        {
            using var c = Conn();
            await c.OpenAsync();

            var select = c.CreateCommand();
            // Unlike the start-up migration, this only picks files whose case is not deleted,
            // through the join with Cases.
            select.CommandText = @"SELECT cf.Id, cf.CaseId, cf.FilePath 
FROM CaseFiles cf
INNER JOIN Cases cs ON cf.CaseId = cs.Id
WHERE (cf.DeletedAt IS NULL OR cf.DeletedAt = '')
  AND (cs.DeletedAt IS NULL OR cs.DeletedAt = '')
  AND cf.FileSize = 0
  AND cf.FilePath IS NOT NULL 
  AND cf.FilePath != ''";

            var filesToUpdate = new List<(int id, int caseId, string path)>();
            using (var reader = await select.ExecuteReaderAsync())
            {
                while (await reader.ReadAsync())
                {
                    var id = reader.GetInt32(0);
                    var caseId = reader.GetInt32(1);
                    var path = reader.IsDBNull(2) ? "" : reader.GetString(2);
                    if (!string.IsNullOrWhiteSpace(path))
                        filesToUpdate.Add((id, caseId, path));
                }
            }

            if (filesToUpdate.Count == 0) return 0;

            // The set makes each case get bumped once however many of its files changed.
            // migratedCount counts files, so three files across two cases return 3 and touch two
            // cases.
            var updatedCaseIds = new HashSet<int>();
            var migratedCount = 0;
            
            foreach (var (id, caseId, path) in filesToUpdate)
            {
                try
                {
                    if (!System.IO.File.Exists(path)) continue;
                    var fileInfo = new System.IO.FileInfo(path);
                    var size = fileInfo.Length;
                    
                    var update = c.CreateCommand();
                    update.CommandText = "UPDATE CaseFiles SET FileSize = $size WHERE Id = $id";
                    update.Parameters.AddWithValue("$size", size);
                    update.Parameters.AddWithValue("$id", id);
                    await update.ExecuteNonQueryAsync();

                    updatedCaseIds.Add(caseId);
                    migratedCount++;
                }
                catch
                {
                    // Игнорируем ошибки доступа к файлам
                }
            }

            // Обновляем UpdatedAt у дел, чтобы они попали в синхронизацию
            if (updatedCaseIds.Count > 0)
            {
                // One timestamp is taken for the whole batch, so every touched case gets the same
                // UpdatedAt. Only UpdatedAt changes; SyncStatus is not set by this method.
                var now = DateTimeOffset.UtcNow.ToString("O");
                foreach (var caseId in updatedCaseIds)
                {
                    var updateCase = c.CreateCommand();
                    updateCase.CommandText = "UPDATE Cases SET UpdatedAt = $now WHERE Id = $id";
                    updateCase.Parameters.AddWithValue("$now", now);
                    updateCase.Parameters.AddWithValue("$id", caseId);
                    await updateCase.ExecuteNonQueryAsync();
                }
            }

            return migratedCount;
        }

        /// <summary>
        /// Принудительно помечает все дела с файлами для синхронизации через API.
        /// Обновляет UpdatedAt у дел, у которых есть файлы с размерами, что заставит их синхронизироваться.
        /// </summary>
        public async Task<int> MarkCasesWithFileSizesForSyncAsync()
        {
            using var c = Conn();
            await c.OpenAsync();

            // Находим все дела, у которых есть файлы с размерами
            var selectCases = c.CreateCommand();
            // DISTINCT yields each case once. A case qualifies when at least one of its
            // non-deleted files has a positive size.
            selectCases.CommandText = @"SELECT DISTINCT cf.CaseId
FROM CaseFiles cf
INNER JOIN Cases cs ON cf.CaseId = cs.Id
WHERE (cf.DeletedAt IS NULL OR cf.DeletedAt = '')
  AND (cs.DeletedAt IS NULL OR cs.DeletedAt = '')
  AND cf.FileSize > 0";

            var caseIds = new List<int>();
            using (var reader = await selectCases.ExecuteReaderAsync())
            {
                while (await reader.ReadAsync())
                {
                    caseIds.Add(reader.GetInt32(0));
                }
            }

            if (caseIds.Count == 0) return 0;

            // Обновляем UpdatedAt у всех таких дел
            var now = DateTimeOffset.UtcNow.ToString("O");
            foreach (var caseId in caseIds)
            {
                var update = c.CreateCommand();
                update.CommandText = "UPDATE Cases SET UpdatedAt = $now WHERE Id = $id";
                update.Parameters.AddWithValue("$now", now);
                update.Parameters.AddWithValue("$id", caseId);
                await update.ExecuteNonQueryAsync();
            }

            // The result counts cases, not files.
            return caseIds.Count;
        }

        public async Task<List<Case>> SearchAsync(string? search = null)
        {
            using var c = Conn();
            await c.OpenAsync();

            var cmd = c.CreateCommand();

            // The search text goes through the same normalizer used for matching below. A null,
            // empty or normalized-to-empty input means the full list is returned unfiltered.
            var normalizedSearch = alteNor.Helpers.SearchTextNormalizer.Normalize(search);
            var hasSearch = !string.IsNullOrEmpty(normalizedSearch);

            // Без SQL `LIKE` — Cyrillic-aware вариант не доступен, а стандартный `LIKE` в
            // SQLite регистронезависим только для ASCII. Загружаем весь список и фильтруем
            // в C# через SearchTextNormalizer; в юр.практике N <= несколько тысяч строк.
            if (!hasSearch)
            {
                // GROUP_CONCAT joins "LastName FirstName" for each linked client with ", ". The
                // client DeletedAt test sits in the ON clause, so deleted clients drop out of the
                // names while the case stays in the result. A case with no remaining clients gets
                // NULL, and a client with a NULL name part is left out because || yields NULL.
                cmd.CommandText = @"
SELECT cs.Id, cs.Uid, cs.RemoteId, cs.DeletedAt,
       cs.Title, cs.Description, cs.CreatedAt, cs.UpdatedAt,
       GROUP_CONCAT(cl.LastName || ' ' || cl.FirstName, ', ') AS ClientNames,
       cs.SyncStatus
FROM Cases cs
LEFT JOIN CaseClients cc ON cc.CaseId = cs.Id
LEFT JOIN Clients cl ON cl.Id = cc.ClientId AND cl.DeletedAt IS NULL
WHERE cs.DeletedAt IS NULL
GROUP BY cs.Id
ORDER BY datetime(cs.UpdatedAt) DESC;";
            }
            else
            {
                // This is the same query as the branch above; the text filter is applied in memory
                // after reading.
                cmd.CommandText = @"
SELECT cs.Id, cs.Uid, cs.RemoteId, cs.DeletedAt,
       cs.Title, cs.Description, cs.CreatedAt, cs.UpdatedAt,
       GROUP_CONCAT(cl.LastName || ' ' || cl.FirstName, ', ') AS ClientNames,
       cs.SyncStatus
FROM Cases cs
LEFT JOIN CaseClients cc ON cc.CaseId = cs.Id
LEFT JOIN Clients cl ON cl.Id = cc.ClientId AND cl.DeletedAt IS NULL
WHERE cs.DeletedAt IS NULL
GROUP BY cs.Id
ORDER BY datetime(cs.UpdatedAt) DESC;";
            }

            var list = new List<Case>();
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                // Uid is read without a null check here. A NULL SyncStatus maps to 1, matching the
                // column default.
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
                    ClientNames = r.IsDBNull(8) ? "" : r.GetString(8),
                    SyncStatus = r.IsDBNull(9) ? 1 : r.GetInt32(9)
                });
            }

            if (!hasSearch) return list;

            // A case matches if the normalized text occurs in its title or in its joined client
            // names, so typing a client's name finds all of that client's cases. The UpdatedAt
            // order from SQL is kept.
            return list
                .Where(x => alteNor.Helpers.SearchTextNormalizer.ContainsNormalized(x.Title, normalizedSearch)
                         || alteNor.Helpers.SearchTextNormalizer.ContainsNormalized(x.ClientNames, normalizedSearch))
                .ToList();
        }

        public async Task<List<Case>> GetByClientIdAsync(int clientId)
        {
            using var c = Conn();
            await c.OpenAsync();

            var cmd = c.CreateCommand();
            // ccFilter only restricts which cases appear, while cc gathers every link, so
            // ClientNames lists all clients of the case. For a case linked to clients 5 and 7,
            // asking for 5 still shows both names. UNIQUE(CaseId, ClientId) leaves one ccFilter
            // row per case, so names are not repeated.
            cmd.CommandText = @"
SELECT cs.Id, cs.Uid, cs.RemoteId, cs.DeletedAt,
       cs.Title, cs.Description, cs.CreatedAt, cs.UpdatedAt,
       GROUP_CONCAT(cl.LastName || ' ' || cl.FirstName, ', ') AS ClientNames,
       cs.SyncStatus
FROM Cases cs
JOIN CaseClients ccFilter ON ccFilter.CaseId = cs.Id
LEFT JOIN CaseClients cc ON cc.CaseId = cs.Id
LEFT JOIN Clients cl ON cl.Id = cc.ClientId AND cl.DeletedAt IS NULL
WHERE cs.DeletedAt IS NULL
  AND ccFilter.ClientId = $clientId
GROUP BY cs.Id
ORDER BY datetime(cs.UpdatedAt) DESC;";
            cmd.Parameters.AddWithValue("$clientId", clientId);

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
                    ClientNames = r.IsDBNull(8) ? "" : r.GetString(8),
                    SyncStatus = r.IsDBNull(9) ? 1 : r.GetInt32(9)
                });
            }

            return list;
        }
    }
}
