/*
 * Stores client records in a local SQLite database and tracks which ones still need to be
 * exchanged with a server. InitializeAsync has to run before the other public methods, because it
 * creates the Clients table or reshapes an older one and then rebuilds the indexes. The CRUD
 * methods (search, get, insert, update, soft and hard delete) set SyncStatus to 1 when they change
 * local data. The sync helpers read pending or recently changed rows, apply server copies keyed by
 * Uid, and clear the flag. Every public method opens its own short-lived connection, so calls
 * share no connection state.
 */
using Microsoft.Data.Sqlite;
using alteNor.Helpers;
using alteNor.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace alteNor.Data
{
    /// <summary>
    /// Holds only the database path, so an instance has no other mutable state. Dates are stored as
    /// round-trip "O" text. Gender, DocumentType and MaritalStatus are stored as integers.
    /// </summary>
    public sealed class ClientsRepository
    {
        /// <summary>
        /// Path placed verbatim into the "Data Source=" connection string by Conn; it is not
        /// checked here.
        /// </summary>
        private readonly string _dbPath;
        public ClientsRepository(string dbPath) => _dbPath = dbPath;

        /// <summary>
        /// Returns a new, unopened connection. Every caller opens it and disposes it through a
        /// using declaration before returning.
        /// </summary>
        private SqliteConnection Conn() => new($"Data Source={_dbPath}");

        /// <summary>
        /// Brings the schema up to date in a fixed order: create or migrate, then add missing sync
        /// columns, then build indexes. On a database that is already current, a rerun only repeats
        /// the IF NOT EXISTS statements and the drop and recreate of the Uid index.
        /// </summary>
        public async Task InitializeAsync()
        {
            using var c = Conn();
            await c.OpenAsync();

            // A brand-new database returns early, because the freshly created table already has
            // every sync column and needs no migration.
            var clientsExists = await TableExistsAsync(c, "Clients");

            if (!clientsExists)
            {
                await CreateClientsTableV3Async(c);
                await CreateIndexesAsync(c);
                return;
            }

            var genderType = await GetColumnTypeAsync(c, "Clients", "Gender");
            var docType = await GetColumnTypeAsync(c, "Clients", "DocumentType");
            var ms = await GetColumnTypeAsync(c, "Clients", "MaritalStatus");

            // A single TEXT-typed column among the three is enough to rebuild the whole table. The
            // comparison ignores case, so "text" also matches.
            if (string.Equals(genderType, "TEXT", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(docType, "TEXT", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(ms, "TEXT", StringComparison.OrdinalIgnoreCase))
            {
                await MigrateTextEnumsToIntsAsync(c);
            }

            // Must come after the migration. The rebuilt table has no SyncStatus column, so this
            // step adds it with default 1 and thereby marks every migrated row as pending.
            await EnsureSyncColumnsAsync(c);
            // Also runs after a migration, because the rebuilt table starts with none of these
            // indexes.
            await CreateIndexesAsync(c);
        }

        /// <summary>
        /// Creates the current schema. SyncStatus defaults to 1, so a row inserted without an
        /// explicit value counts as pending. Uid has no default here, so every INSERT must supply
        /// it.
        /// </summary>
        private static async Task CreateClientsTableV3Async(SqliteConnection c)
        {
            var cmd = (SqliteCommand)c.CreateCommand();
            // IF NOT EXISTS makes the statement harmless even if the table appears between the
            // existence check and this call.
            cmd.CommandText = @"CREATE TABLE IF NOT EXISTS Clients (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,

    Uid TEXT NOT NULL,
    RemoteId INTEGER NULL,
    DeletedAt TEXT NULL,

    FirstName TEXT NOT NULL,
    LastName TEXT NOT NULL,
    Gender INTEGER NOT NULL,
    DateOfBirth TEXT NULL,
    PlaceOfBirth TEXT NOT NULL,
    Nationality TEXT NOT NULL,
    PhoneNumber TEXT NOT NULL,
    Email TEXT NOT NULL,
    CountryOfResidence TEXT NOT NULL,
    City TEXT NOT NULL,
    StreetAddress TEXT NOT NULL,
    PostalCode TEXT NOT NULL,

    VatNumber TEXT NOT NULL,
    TaxOffice TEXT NOT NULL,
    Occupation TEXT NOT NULL,
    Amka TEXT NOT NULL,

    DocumentType INTEGER NOT NULL,
    DocumentNumber TEXT NOT NULL,
    DocumentIssueDate TEXT NULL,
    DocumentExpiryDate TEXT NULL,
    IssuingAuthority TEXT NOT NULL,

    FatherFirstName TEXT NOT NULL,
    FatherLastName TEXT NOT NULL,
    MotherFirstName TEXT NOT NULL,
    MotherLastName TEXT NOT NULL,
    MaritalStatus INTEGER NOT NULL,
    SpouseFirstName TEXT NOT NULL,
    SpouseLastName TEXT NOT NULL,

    CreatedAt TEXT NOT NULL,
    UpdatedAt TEXT NOT NULL,

    -- 0 = synced, 1 = needs sync
    SyncStatus INTEGER NOT NULL DEFAULT 1
);";
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Builds the three indexes used for text search, Uid lookup and the timestamp-based sync
        /// query.
        /// </summary>
        private static async Task CreateIndexesAsync(SqliteConnection c)
        {
            var cmd = (SqliteCommand)c.CreateCommand();
            // Dropping the Uid index first means any older definition under that name is replaced,
            // which IF NOT EXISTS alone would not do. If the table already holds two rows with the
            // same non-empty Uid, the unique index cannot be created and InitializeAsync throws.
            // Afterwards, a write that would duplicate a non-empty Uid fails with a constraint
            // error.
            cmd.CommandText = @"CREATE INDEX IF NOT EXISTS IX_Clients_Search
ON Clients (FirstName, LastName, PhoneNumber, Email, City, VatNumber);

-- Uid is assigned by the server; multiple rows may temporarily share an empty Uid
-- before they are pushed, so the uniqueness constraint applies only to non-empty Uids.
DROP INDEX IF EXISTS IX_Clients_Uid;
CREATE UNIQUE INDEX IF NOT EXISTS IX_Clients_Uid
ON Clients (Uid) WHERE Uid IS NOT NULL AND Uid <> '';

CREATE INDEX IF NOT EXISTS IX_Clients_Sync
ON Clients (UpdatedAt, DeletedAt, CreatedAt);";
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Adds each sync column the table lacks, one ALTER TABLE per column. Presence is checked
        /// against a single snapshot of column names taken before any change.
        /// </summary>
        private static async Task EnsureSyncColumnsAsync(SqliteConnection c)
        {
            var cols = await GetColumnNamesAsync(c, "Clients");

            if (!cols.Contains("Uid"))
            {
                var cmd = (SqliteCommand)c.CreateCommand();
                // SQLite refuses to add a NOT NULL column without a non-null default, hence
                // DEFAULT ''. Existing rows get an empty Uid, which the partial unique index
                // leaves unconstrained.
                cmd.CommandText = "ALTER TABLE Clients ADD COLUMN Uid TEXT NOT NULL DEFAULT '';";
                await cmd.ExecuteNonQueryAsync();
            }

            // RemoteId and DeletedAt are nullable, so existing rows read as having no server id
            // and as not deleted.
            if (!cols.Contains("RemoteId"))
            {
                var cmd = (SqliteCommand)c.CreateCommand();
                cmd.CommandText = "ALTER TABLE Clients ADD COLUMN RemoteId INTEGER NULL;";
                await cmd.ExecuteNonQueryAsync();
            }

            if (!cols.Contains("DeletedAt"))
            {
                var cmd = (SqliteCommand)c.CreateCommand();
                cmd.CommandText = "ALTER TABLE Clients ADD COLUMN DeletedAt TEXT NULL;";
                await cmd.ExecuteNonQueryAsync();
            }

            if (!cols.Contains("SyncStatus"))
            {
                var cmd = (SqliteCommand)c.CreateCommand();
                // Default 1 flags every existing row as needing sync the first time this column is
                // added.
                cmd.CommandText = "ALTER TABLE Clients ADD COLUMN SyncStatus INTEGER NOT NULL DEFAULT 1;";
                await cmd.ExecuteNonQueryAsync();
            }
        }

        private static async Task<HashSet<string>> GetColumnNamesAsync(SqliteConnection c, string tableName)
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            var cmd = c.CreateCommand();
            // The table name is written into the statement text; callers in this class pass only
            // the constant "Clients".
            cmd.CommandText = $"PRAGMA table_info({tableName});";

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                // Column 1 of table_info is the column name. Column 2, read by GetColumnTypeAsync,
                // is the declared type.
                var name = r.GetString(1);
                result.Add(name);
            }

            return result;
        }

        /// <summary>
        /// Rebuilds Clients so Gender, DocumentType and MaritalStatus hold integers, keeping each
        /// row's Id and every other data column. Uid, RemoteId and DeletedAt are written as '',
        /// NULL and NULL whatever the old table held. The old table must contain every other listed
        /// column, or the INSERT fails.
        /// </summary>
        private static async Task MigrateTextEnumsToIntsAsync(SqliteConnection c)
        {
            var cmd = (SqliteCommand)c.CreateCommand();

            // BEGIN and COMMIT wrap the rename, create, copy and drop so they commit as one unit.
            // Text values map by match: Gender 'Female' becomes 2, DocumentType 'Passport' becomes
            // 2, MaritalStatus 'Divorced' becomes 3. Any other text, including NULL, becomes 0.
            // The new table has no SyncStatus column; EnsureSyncColumnsAsync adds it afterwards.
            cmd.CommandText = @"BEGIN;

ALTER TABLE Clients RENAME TO Clients_old;

CREATE TABLE Clients (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,

    Uid TEXT NOT NULL DEFAULT '',
    RemoteId INTEGER NULL,
    DeletedAt TEXT NULL,

    FirstName TEXT NOT NULL,
    LastName TEXT NOT NULL,
    Gender INTEGER NOT NULL,
    DateOfBirth TEXT NULL,
    PlaceOfBirth TEXT NOT NULL,
    Nationality TEXT NOT NULL,
    PhoneNumber TEXT NOT NULL,
    Email TEXT NOT NULL,
    CountryOfResidence TEXT NOT NULL,
    City TEXT NOT NULL,
    StreetAddress TEXT NOT NULL,
    PostalCode TEXT NOT NULL,

    VatNumber TEXT NOT NULL,
    TaxOffice TEXT NOT NULL,
    Occupation TEXT NOT NULL,
    Amka TEXT NOT NULL,

    DocumentType INTEGER NOT NULL,
    DocumentNumber TEXT NOT NULL,
    DocumentIssueDate TEXT NULL,
    DocumentExpiryDate TEXT NULL,
    IssuingAuthority TEXT NOT NULL,

    FatherFirstName TEXT NOT NULL,
    FatherLastName TEXT NOT NULL,
    MotherFirstName TEXT NOT NULL,
    MotherLastName TEXT NOT NULL,
    MaritalStatus INTEGER NOT NULL,
    SpouseFirstName TEXT NOT NULL,
    SpouseLastName TEXT NOT NULL,

    CreatedAt TEXT NOT NULL,
    UpdatedAt TEXT NOT NULL
);

INSERT INTO Clients (
    Id,
    Uid, RemoteId, DeletedAt,
    FirstName, LastName, Gender, DateOfBirth, PlaceOfBirth, Nationality, PhoneNumber, Email,
    CountryOfResidence, City, StreetAddress, PostalCode,
    VatNumber, TaxOffice, Occupation, Amka,
    DocumentType, DocumentNumber, DocumentIssueDate, DocumentExpiryDate, IssuingAuthority,
    FatherFirstName, FatherLastName, MotherFirstName, MotherLastName, MaritalStatus, SpouseFirstName, SpouseLastName,
    CreatedAt, UpdatedAt
)
SELECT
    Id,
    '' AS Uid,
    NULL AS RemoteId,
    NULL AS DeletedAt,
    FirstName,
    LastName,
    CASE Gender
        WHEN 'Male' THEN 1
        WHEN 'Female' THEN 2
        ELSE 0
    END AS Gender,
    DateOfBirth,
    PlaceOfBirth,
    Nationality,
    PhoneNumber,
    Email,
    CountryOfResidence,
    City,
    StreetAddress,
    PostalCode,
    VatNumber,
    TaxOffice,
    Occupation,
    Amka,
    CASE DocumentType
        WHEN 'Identity card' THEN 1
        WHEN 'Passport' THEN 2
        ELSE 0
    END AS DocumentType,
    DocumentNumber,
    DocumentIssueDate,
    DocumentExpiryDate,
    IssuingAuthority,
    FatherFirstName,
    FatherLastName,
    MotherFirstName,
    MotherLastName,
    CASE MaritalStatus
        WHEN 'Married' THEN 1
        WHEN 'Unmarried' THEN 2
        WHEN 'Divorced' THEN 3
        ELSE 0
    END AS MaritalStatus,
    SpouseFirstName,
    SpouseLastName,
    CreatedAt,
    UpdatedAt
FROM Clients_old;

DROP TABLE Clients_old;

COMMIT;";

            // The whole multi-statement script runs through this one call.
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Reports whether sqlite_master lists a table with exactly this name. The name is passed
        /// as a bound parameter.
        /// </summary>
        private static async Task<bool> TableExistsAsync(SqliteConnection c, string tableName)
        {
            var cmd = c.CreateCommand();
            cmd.CommandText =
                "SELECT 1 FROM sqlite_master WHERE type='table' AND name=$name LIMIT 1;";
            cmd.Parameters.AddWithValue("$name", tableName);

            // ExecuteScalar yields null when the query returns no row, so any non-null result
            // means the table exists.
            var o = await cmd.ExecuteScalarAsync();
            return o != null;
        }

        private static async Task<string?> GetColumnTypeAsync(SqliteConnection c, string tableName, string columnName)
        {
            var cmd = c.CreateCommand();
            cmd.CommandText = $"PRAGMA table_info({tableName});";

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                var name = r.GetString(1);
                if (string.Equals(name, columnName, StringComparison.OrdinalIgnoreCase))
                    return r.IsDBNull(2) ? null : r.GetString(2);
            }
            return null;
        }

        // --------------------- DB DATE HELPERS ---------------------

        private static object DbDate(DateTimeOffset? d) =>
            d.HasValue ? (object)d.Value.ToString("O") : DBNull.Value;

        /// <summary>
        /// Parses stored date text and returns the supplied fallback for blank or unparseable input
        /// instead of throwing. DbDate, defined just above, writes dates as "O" text and turns a
        /// missing date into DBNull so the column holds NULL.
        /// </summary>
        private static DateTimeOffset ParseDtoDate(string? s, DateTimeOffset fallbackUtcNow)
        {
            if (string.IsNullOrWhiteSpace(s))
                return fallbackUtcNow;

            if (DateTimeOffset.TryParse(s, out var dto))
                return dto;

            return fallbackUtcNow;
        }

        /// <summary>
        /// Works like ParseDtoDate but yields null for blank or unparseable text, so a bad stored
        /// value reads as no date rather than raising an exception.
        /// </summary>
        private static DateTimeOffset? ParseNullableDtoDate(string? s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return null;

            if (DateTimeOffset.TryParse(s, out var dto))
                return dto;

            return null;
        }

        // --------------------- SEARCH ---------------------

        public async Task<List<Client>> SearchLiteAsync(string? search, int limit = 10)
        {
            // Quick lookup that fills only Id, names, phone and email. Without search text, the
            // database applies the limit. With text, every live row is loaded, filtered in memory
            // over those four fields, and then cut to the limit. In both cases the result keeps
            // the LastName, FirstName order.
            using var c = Conn();
            await c.OpenAsync();

            var cmd = c.CreateCommand();

            // When SearchTextNormalizer yields null or an empty string, the call behaves as an
            // unfiltered listing.
            var normalizedSearch = SearchTextNormalizer.Normalize(search);
            var hasSearch = !string.IsNullOrEmpty(normalizedSearch);
            if (!hasSearch)
            {
                cmd.CommandText = @"SELECT Id, FirstName, LastName, PhoneNumber, Email
FROM Clients
WHERE DeletedAt IS NULL
ORDER BY LastName, FirstName
LIMIT $limit;";
                cmd.Parameters.AddWithValue("$limit", limit);
            }
            else
            {
                // No LIMIT here, because the limit can only apply after in-memory matching. With a
                // limit of 10 and 500 live rows, all 500 are read and the first 10 matches are
                // kept.
                cmd.CommandText = @"SELECT Id, FirstName, LastName, PhoneNumber, Email
FROM Clients
WHERE DeletedAt IS NULL
ORDER BY LastName, FirstName;";
            }

            var list = new List<Client>();
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                // All four text columns read here are declared NOT NULL, so GetString needs no
                // null check.
                list.Add(new Client
                {
                    Id = r.GetInt32(0),
                    FirstName = r.GetString(1),
                    LastName = r.GetString(2),
                    PhoneNumber = r.GetString(3),
                    Email = r.GetString(4)
                });
            }

            if (!hasSearch)
                return list;

            // A row matches when any of the four fields contains the normalized text, as decided
            // by ContainsNormalized.
            return list
                .Where(x =>
                    SearchTextNormalizer.ContainsNormalized(x.FirstName, normalizedSearch) ||
                    SearchTextNormalizer.ContainsNormalized(x.LastName, normalizedSearch) ||
                    SearchTextNormalizer.ContainsNormalized(x.PhoneNumber, normalizedSearch) ||
                    SearchTextNormalizer.ContainsNormalized(x.Email, normalizedSearch))
                .Take(limit)
                .ToList();
        }

        /// <summary>
        /// Returns all live clients with summary and sync fields and no row limit. Search text,
        /// when present, is matched in memory against six fields: first and last name, phone,
        /// email, city and VAT number.
        /// </summary>
        public async Task<List<Client>> SearchAsync(string? search)
        {
            using var c = Conn();
            await c.OpenAsync();

            var cmd = c.CreateCommand();

            var normalizedSearch = SearchTextNormalizer.Normalize(search);
            var hasSearch = !string.IsNullOrEmpty(normalizedSearch);
            if (!hasSearch)
            {
                // Soft-deleted rows (DeletedAt set) are excluded in SQL, before any text
                // filtering.
                cmd.CommandText = @"SELECT
    Id, Uid, RemoteId, DeletedAt,
    FirstName, LastName, PhoneNumber, Email, City, VatNumber,
    CreatedAt, UpdatedAt, SyncStatus
FROM Clients
WHERE DeletedAt IS NULL
ORDER BY LastName, FirstName;";
            }
            else
            {
                cmd.CommandText = @"SELECT
    Id, Uid, RemoteId, DeletedAt,
    FirstName, LastName, PhoneNumber, Email, City, VatNumber,
    CreatedAt, UpdatedAt, SyncStatus
FROM Clients
WHERE DeletedAt IS NULL
ORDER BY LastName, FirstName;";
            }

            var list = new List<Client>();
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                // Ordinals follow the SELECT list above, so adding or reordering a column there
                // means shifting every index here. CreatedAt and UpdatedAt use
                // DateTimeOffset.Parse, which throws on malformed text. DeletedAt goes through the
                // tolerant ParseNullableDtoDate instead.
                list.Add(new Client
                {
                    Id = r.GetInt32(0),
                    Uid = r.GetString(1),
                    RemoteId = r.IsDBNull(2) ? null : r.GetInt32(2),
                    DeletedAt = ParseNullableDtoDate(r.IsDBNull(3) ? null : r.GetString(3)),
                    FirstName = r.GetString(4),
                    LastName = r.GetString(5),
                    PhoneNumber = r.GetString(6),
                    Email = r.GetString(7),
                    City = r.GetString(8),
                    VatNumber = r.GetString(9),
                    CreatedAt = DateTimeOffset.Parse(r.GetString(10)),
                    UpdatedAt = DateTimeOffset.Parse(r.GetString(11)),
                    SyncStatus = r.GetInt32(12)
                });
            }

            if (!hasSearch)
                return list;

            // Filtering preserves the SQL ordering; the list is empty when nothing matches.
            return list
                .Where(x =>
                    SearchTextNormalizer.ContainsNormalized(x.FirstName, normalizedSearch) ||
                    SearchTextNormalizer.ContainsNormalized(x.LastName, normalizedSearch) ||
                    SearchTextNormalizer.ContainsNormalized(x.PhoneNumber, normalizedSearch) ||
                    SearchTextNormalizer.ContainsNormalized(x.Email, normalizedSearch) ||
                    SearchTextNormalizer.ContainsNormalized(x.City, normalizedSearch) ||
                    SearchTextNormalizer.ContainsNormalized(x.VatNumber, normalizedSearch))
                .ToList();
        }

        /// <summary>
        /// Loads one full client by local Id. Returns null both when no row has that Id and when
        /// the row is soft-deleted.
        /// </summary>
        public async Task<Client?> GetByIdAsync(int id)
        {
            using var c = Conn();
            await c.OpenAsync();

            var cmd = c.CreateCommand();
            cmd.CommandText = @"SELECT
    Id,
    Uid, RemoteId, DeletedAt,
    FirstName, LastName, Gender, DateOfBirth, PlaceOfBirth, Nationality, PhoneNumber, Email,
    CountryOfResidence, City, StreetAddress, PostalCode,
    VatNumber, TaxOffice, Occupation, Amka,
    DocumentType, DocumentNumber, DocumentIssueDate, DocumentExpiryDate, IssuingAuthority,
    FatherFirstName, FatherLastName, MotherFirstName, MotherLastName, MaritalStatus, SpouseFirstName, SpouseLastName,
    CreatedAt, UpdatedAt, SyncStatus
FROM Clients
WHERE Id = $id AND DeletedAt IS NULL
LIMIT 1;";
            cmd.Parameters.AddWithValue("$id", id);

            using var r = await cmd.ExecuteReaderAsync();
            // Only the first row is read; Id is the primary key, so at most one row can match.
            if (!await r.ReadAsync()) return null;

            // Ordinals 0 to 34 mirror the 35 selected columns. Nullable date columns map NULL to
            // null and otherwise use DateTimeOffset.Parse, which throws on text it cannot read.
            var c1 = new Client
            {
                Id = r.GetInt32(0),
                Uid = r.GetString(1),
                RemoteId = r.IsDBNull(2) ? null : r.GetInt32(2),
                DeletedAt = r.IsDBNull(3) ? null : DateTimeOffset.Parse(r.GetString(3)),

                FirstName = r.GetString(4),
                LastName = r.GetString(5),
                Gender = r.GetInt32(6),
                DateOfBirth = r.IsDBNull(7) ? null : DateTimeOffset.Parse(r.GetString(7)),
                PlaceOfBirth = r.GetString(8),
                Nationality = r.GetString(9),
                PhoneNumber = r.GetString(10),
                Email = r.GetString(11),

                CountryOfResidence = r.GetString(12),
                City = r.GetString(13),
                StreetAddress = r.GetString(14),
                PostalCode = r.GetString(15),

                VatNumber = r.GetString(16),
                TaxOffice = r.GetString(17),
                Occupation = r.GetString(18),
                Amka = r.GetString(19),

                DocumentType = r.GetInt32(20),
                DocumentNumber = r.GetString(21),
                DocumentIssueDate = r.IsDBNull(22) ? null : DateTimeOffset.Parse(r.GetString(22)),
                DocumentExpiryDate = r.IsDBNull(23) ? null : DateTimeOffset.Parse(r.GetString(23)),
                IssuingAuthority = r.GetString(24),

                FatherFirstName = r.GetString(25),
                FatherLastName = r.GetString(26),
                MotherFirstName = r.GetString(27),
                MotherLastName = r.GetString(28),
                MaritalStatus = r.GetInt32(29),
                SpouseFirstName = r.GetString(30),
                SpouseLastName = r.GetString(31),

                CreatedAt = DateTimeOffset.Parse(r.GetString(32)),
                UpdatedAt = DateTimeOffset.Parse(r.GetString(33)),
                SyncStatus = r.GetInt32(34),
            };

            return c1;
        }

        /// <summary>
        /// Inserts a new client and returns its local Id. The passed object is modified: a blank
        /// Uid receives a new GUID, UpdatedAt is set to the current UTC time, and CreatedAt is
        /// filled only when it still holds its default value.
        /// </summary>
        public async Task<int> InsertAsync(Client c1)
        {
            using var c = Conn();
            await c.OpenAsync();

            if (string.IsNullOrWhiteSpace(c1.Uid))
                c1.Uid = Guid.NewGuid().ToString();

            // For example, a client built with CreatedAt left at its default leaves with both
            // CreatedAt and UpdatedAt set to the current UTC time. The two values come from
            // separate reads of the clock.
            c1.UpdatedAt = DateTimeOffset.UtcNow;

            if (c1.CreatedAt == default)
                c1.CreatedAt = DateTimeOffset.UtcNow;

            var cmd = c.CreateCommand();
            // SyncStatus is the literal 1, so every locally inserted row starts as pending. The
            // trailing SELECT last_insert_rowid() runs on the same connection and returns the Id
            // this INSERT produced.
            cmd.CommandText = @"INSERT INTO Clients (
    Uid, RemoteId, DeletedAt,
    FirstName, LastName, Gender, DateOfBirth, PlaceOfBirth, Nationality, PhoneNumber, Email,
    CountryOfResidence, City, StreetAddress, PostalCode,
    VatNumber, TaxOffice, Occupation, Amka,
    DocumentType, DocumentNumber, DocumentIssueDate, DocumentExpiryDate, IssuingAuthority,
    FatherFirstName, FatherLastName, MotherFirstName, MotherLastName, MaritalStatus, SpouseFirstName, SpouseLastName,
    CreatedAt, UpdatedAt, SyncStatus
)
VALUES (
    $Uid, $RemoteId, $DeletedAt,
    $FirstName, $LastName, $Gender, $DateOfBirth, $PlaceOfBirth, $Nationality, $PhoneNumber, $Email,
    $CountryOfResidence, $City, $StreetAddress, $PostalCode,
    $VatNumber, $TaxOffice, $Occupation, $Amka,
    $DocumentType, $DocumentNumber, $DocumentIssueDate, $DocumentExpiryDate, $IssuingAuthority,
    $FatherFirstName, $FatherLastName, $MotherFirstName, $MotherLastName, $MaritalStatus, $SpouseFirstName, $SpouseLastName,
    $CreatedAt, $UpdatedAt, 1
);
SELECT last_insert_rowid();";

            cmd.Parameters.AddWithValue("$Uid", c1.Uid);
            // DBNull.Value is what stores SQL NULL, so a missing RemoteId is converted to it.
            cmd.Parameters.AddWithValue("$RemoteId", (object?)c1.RemoteId ?? DBNull.Value);
            // DbDate stores the date as "O" text, or DBNull when absent. This is the format that
            // DateTimeOffset.Parse and the parse helpers read back.
            cmd.Parameters.AddWithValue("$DeletedAt", DbDate(c1.DeletedAt));

            // Text fields are bound as given. A null string cannot satisfy the NOT NULL columns,
            // whereas UpsertFromServerAsync substitutes "" for nulls.
            cmd.Parameters.AddWithValue("$FirstName", c1.FirstName);
            cmd.Parameters.AddWithValue("$LastName", c1.LastName);
            cmd.Parameters.AddWithValue("$Gender", c1.Gender);
            cmd.Parameters.AddWithValue("$DateOfBirth", DbDate(c1.DateOfBirth));
            cmd.Parameters.AddWithValue("$PlaceOfBirth", c1.PlaceOfBirth);
            cmd.Parameters.AddWithValue("$Nationality", c1.Nationality);
            cmd.Parameters.AddWithValue("$PhoneNumber", c1.PhoneNumber);
            cmd.Parameters.AddWithValue("$Email", c1.Email);

            cmd.Parameters.AddWithValue("$CountryOfResidence", c1.CountryOfResidence);
            cmd.Parameters.AddWithValue("$City", c1.City);
            cmd.Parameters.AddWithValue("$StreetAddress", c1.StreetAddress);
            cmd.Parameters.AddWithValue("$PostalCode", c1.PostalCode);

            cmd.Parameters.AddWithValue("$VatNumber", c1.VatNumber);
            cmd.Parameters.AddWithValue("$TaxOffice", c1.TaxOffice);
            cmd.Parameters.AddWithValue("$Occupation", c1.Occupation);
            cmd.Parameters.AddWithValue("$Amka", c1.Amka);

            cmd.Parameters.AddWithValue("$DocumentType", c1.DocumentType);
            cmd.Parameters.AddWithValue("$DocumentNumber", c1.DocumentNumber);
            cmd.Parameters.AddWithValue("$DocumentIssueDate", DbDate(c1.DocumentIssueDate));
            cmd.Parameters.AddWithValue("$DocumentExpiryDate", DbDate(c1.DocumentExpiryDate));
            cmd.Parameters.AddWithValue("$IssuingAuthority", c1.IssuingAuthority);

            cmd.Parameters.AddWithValue("$FatherFirstName", c1.FatherFirstName);
            cmd.Parameters.AddWithValue("$FatherLastName", c1.FatherLastName);
            cmd.Parameters.AddWithValue("$MotherFirstName", c1.MotherFirstName);
            cmd.Parameters.AddWithValue("$MotherLastName", c1.MotherLastName);
            cmd.Parameters.AddWithValue("$MaritalStatus", c1.MaritalStatus);
            cmd.Parameters.AddWithValue("$SpouseFirstName", c1.SpouseFirstName);
            cmd.Parameters.AddWithValue("$SpouseLastName", c1.SpouseLastName);

            // Both timestamps use the "O" format, which keeps the offset and fractional seconds.
            cmd.Parameters.AddWithValue("$CreatedAt", c1.CreatedAt.ToString("O"));
            cmd.Parameters.AddWithValue("$UpdatedAt", c1.UpdatedAt.ToString("O"));

            // last_insert_rowid() returns a 64-bit integer, which is narrowed to int here.
            return Convert.ToInt32(await cmd.ExecuteScalarAsync());
        }

        /// <summary>
        /// Overwrites the editable fields of the row with this Id and marks it pending (SyncStatus
        /// = 1). UpdatedAt is set to now on both the row and the passed object. DeletedAt and
        /// CreatedAt are never changed here. An Id with no row changes nothing and raises no error.
        /// </summary>
        public async Task UpdateAsync(Client c1)
        {
            using var c = Conn();
            await c.OpenAsync();

            // A null Uid becomes "", which the SQL below treats as "keep the stored Uid".
            c1.Uid ??= "";
            c1.UpdatedAt = DateTimeOffset.UtcNow;

            var cmd = c.CreateCommand();
            // NULLIF turns an empty $Uid into NULL, and COALESCE then falls back to the current
            // column value. A null RemoteId keeps the stored one in the same way. Example: with
            // stored Uid 'abc', passing "" leaves 'abc', while passing 'xyz' stores 'xyz'.
            cmd.CommandText = @"UPDATE Clients SET
    Uid = COALESCE(NULLIF($Uid, ''), Uid),
    RemoteId = COALESCE($RemoteId, RemoteId),

    FirstName = $FirstName,
    LastName = $LastName,
    Gender = $Gender,
    DateOfBirth = $DateOfBirth,
    PlaceOfBirth = $PlaceOfBirth,
    Nationality = $Nationality,
    PhoneNumber = $PhoneNumber,
    Email = $Email,
    CountryOfResidence = $CountryOfResidence,
    City = $City,
    StreetAddress = $StreetAddress,
    PostalCode = $PostalCode,

    VatNumber = $VatNumber,
    TaxOffice = $TaxOffice,
    Occupation = $Occupation,
    Amka = $Amka,

    DocumentType = $DocumentType,
    DocumentNumber = $DocumentNumber,
    DocumentIssueDate = $DocumentIssueDate,
    DocumentExpiryDate = $DocumentExpiryDate,
    IssuingAuthority = $IssuingAuthority,

    FatherFirstName = $FatherFirstName,
    FatherLastName = $FatherLastName,
    MotherFirstName = $MotherFirstName,
    MotherLastName = $MotherLastName,
    MaritalStatus = $MaritalStatus,
    SpouseFirstName = $SpouseFirstName,
    SpouseLastName = $SpouseLastName,

    UpdatedAt = $UpdatedAt,
    SyncStatus = 1
WHERE Id = $Id;";

            cmd.Parameters.AddWithValue("$Id", c1.Id);
            cmd.Parameters.AddWithValue("$Uid", c1.Uid);
            cmd.Parameters.AddWithValue("$RemoteId", (object?)c1.RemoteId ?? DBNull.Value);

            cmd.Parameters.AddWithValue("$FirstName", c1.FirstName);
            cmd.Parameters.AddWithValue("$LastName", c1.LastName);
            cmd.Parameters.AddWithValue("$Gender", c1.Gender);
            cmd.Parameters.AddWithValue("$DateOfBirth", DbDate(c1.DateOfBirth));
            cmd.Parameters.AddWithValue("$PlaceOfBirth", c1.PlaceOfBirth);
            cmd.Parameters.AddWithValue("$Nationality", c1.Nationality);
            cmd.Parameters.AddWithValue("$PhoneNumber", c1.PhoneNumber);
            cmd.Parameters.AddWithValue("$Email", c1.Email);

            cmd.Parameters.AddWithValue("$CountryOfResidence", c1.CountryOfResidence);
            cmd.Parameters.AddWithValue("$City", c1.City);
            cmd.Parameters.AddWithValue("$StreetAddress", c1.StreetAddress);
            cmd.Parameters.AddWithValue("$PostalCode", c1.PostalCode);

            cmd.Parameters.AddWithValue("$VatNumber", c1.VatNumber);
            cmd.Parameters.AddWithValue("$TaxOffice", c1.TaxOffice);
            cmd.Parameters.AddWithValue("$Occupation", c1.Occupation);
            cmd.Parameters.AddWithValue("$Amka", c1.Amka);

            cmd.Parameters.AddWithValue("$DocumentType", c1.DocumentType);
            cmd.Parameters.AddWithValue("$DocumentNumber", c1.DocumentNumber);
            cmd.Parameters.AddWithValue("$DocumentIssueDate", DbDate(c1.DocumentIssueDate));
            cmd.Parameters.AddWithValue("$DocumentExpiryDate", DbDate(c1.DocumentExpiryDate));
            cmd.Parameters.AddWithValue("$IssuingAuthority", c1.IssuingAuthority);

            cmd.Parameters.AddWithValue("$FatherFirstName", c1.FatherFirstName);
            cmd.Parameters.AddWithValue("$FatherLastName", c1.FatherLastName);
            cmd.Parameters.AddWithValue("$MotherFirstName", c1.MotherFirstName);
            cmd.Parameters.AddWithValue("$MotherLastName", c1.MotherLastName);
            cmd.Parameters.AddWithValue("$MaritalStatus", c1.MaritalStatus);
            cmd.Parameters.AddWithValue("$SpouseFirstName", c1.SpouseFirstName);
            cmd.Parameters.AddWithValue("$SpouseLastName", c1.SpouseLastName);

            // UpdatedAt is the only timestamp bound, because the statement does not set CreatedAt.
            cmd.Parameters.AddWithValue("$UpdatedAt", c1.UpdatedAt.ToString("O"));

            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Soft delete. The row is kept, but DeletedAt and UpdatedAt are stamped with one shared
        /// UTC instant and the row is flagged pending. The deletion then travels like any other
        /// change, while reads that filter on DeletedAt stop returning the row.
        /// </summary>
        public async Task DeleteAsync(int id)
        {
            using var c = Conn();
            await c.OpenAsync();

            var now = DateTimeOffset.UtcNow;
            var cmd = c.CreateCommand();
            cmd.CommandText = @"UPDATE Clients
SET DeletedAt = $DeletedAt,
    UpdatedAt = $UpdatedAt,
    SyncStatus = 1
WHERE Id = $id;";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.Parameters.AddWithValue("$DeletedAt", now.ToString("O"));
            cmd.Parameters.AddWithValue("$UpdatedAt", now.ToString("O"));

            // Zero affected rows means no row has this Id, which is reported as an exception. A
            // row that is already soft-deleted still matches and gets a newer DeletedAt.
            var affected = await cmd.ExecuteNonQueryAsync();
            if (affected == 0)
                throw new InvalidOperationException("Client not found.");
        }

        /// <summary>
        /// Removes the row physically, with no DeletedAt marker or sync flag left behind, so
        /// neither GetUnsyncedAsync nor GetChangedSinceAsync can return it afterwards. A missing Id
        /// is ignored without error.
        /// </summary>
        public async Task HardDeleteAsync(int id)
        {
            using var c = Conn();
            await c.OpenAsync();

            var cmd = c.CreateCommand();
            cmd.CommandText = @"DELETE FROM Clients WHERE Id = $id;";
            cmd.Parameters.AddWithValue("$id", id);

            await cmd.ExecuteNonQueryAsync();
        }

        // -------------------- SYNC HELPERS (CLIENTS) --------------------

        public async Task<List<Client>> GetChangedSinceAsync(DateTimeOffset sinceUtc)
        {
            // Returns every row, soft-deleted ones included, whose UpdatedAt, CreatedAt or
            // DeletedAt lies after sinceUtc, oldest update first. SyncStatus is not selected, so
            // that property is not filled from the row.
            using var c = Conn();
            await c.OpenAsync();

            var cmd = c.CreateCommand();
            // datetime() converts both sides to SQLite date-time values, so text written with
            // different offsets compares as moments rather than as strings. DeleteAsync also sets
            // UpdatedAt, so a soft delete after sinceUtc already satisfies the first condition.
            cmd.CommandText = @"SELECT
    Id,
    Uid, RemoteId, DeletedAt,
    FirstName, LastName, Gender, DateOfBirth, PlaceOfBirth, Nationality, PhoneNumber, Email,
    CountryOfResidence, City, StreetAddress, PostalCode,
    VatNumber, TaxOffice, Occupation, Amka,
    DocumentType, DocumentNumber, DocumentIssueDate, DocumentExpiryDate, IssuingAuthority,
    FatherFirstName, FatherLastName, MotherFirstName, MotherLastName, MaritalStatus, SpouseFirstName, SpouseLastName,
    CreatedAt, UpdatedAt
FROM Clients
WHERE
    datetime(UpdatedAt) > datetime($since)
    OR datetime(CreatedAt) > datetime($since)
    OR (DeletedAt IS NOT NULL AND datetime(DeletedAt) > datetime($since))
ORDER BY datetime(UpdatedAt) ASC;";
            // The boundary is exclusive: a row whose timestamp equals sinceUtc is not returned.
            cmd.Parameters.AddWithValue("$since", sinceUtc.ToString("O"));

            var list = new List<Client>();

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                list.Add(new Client
                {
                    Id = r.GetInt32(0),
                    Uid = r.GetString(1),
                    RemoteId = r.IsDBNull(2) ? null : r.GetInt32(2),
                    DeletedAt = r.IsDBNull(3) ? null : DateTimeOffset.Parse(r.GetString(3)),

                    FirstName = r.GetString(4),
                    LastName = r.GetString(5),
                    Gender = r.GetInt32(6),
                    DateOfBirth = r.IsDBNull(7) ? null : DateTimeOffset.Parse(r.GetString(7)),
                    PlaceOfBirth = r.GetString(8),
                    Nationality = r.GetString(9),
                    PhoneNumber = r.GetString(10),
                    Email = r.GetString(11),

                    CountryOfResidence = r.GetString(12),
                    City = r.GetString(13),
                    StreetAddress = r.GetString(14),
                    PostalCode = r.GetString(15),

                    VatNumber = r.GetString(16),
                    TaxOffice = r.GetString(17),
                    Occupation = r.GetString(18),
                    Amka = r.GetString(19),

                    DocumentType = r.GetInt32(20),
                    DocumentNumber = r.GetString(21),
                    DocumentIssueDate = r.IsDBNull(22) ? null : DateTimeOffset.Parse(r.GetString(22)),
                    DocumentExpiryDate = r.IsDBNull(23) ? null : DateTimeOffset.Parse(r.GetString(23)),
                    IssuingAuthority = r.GetString(24),

                    FatherFirstName = r.GetString(25),
                    FatherLastName = r.GetString(26),
                    MotherFirstName = r.GetString(27),
                    MotherLastName = r.GetString(28),
                    MaritalStatus = r.GetInt32(29),
                    SpouseFirstName = r.GetString(30),
                    SpouseLastName = r.GetString(31),

                    CreatedAt = DateTimeOffset.Parse(r.GetString(32)),
                    UpdatedAt = DateTimeOffset.Parse(r.GetString(33))
                });
            }

            return list;
        }

        /// <summary>
        /// Applies a server copy of a client, matched by Uid. It inserts the copy when no local row
        /// has that Uid and otherwise overwrites the local row. Either way the row ends with
        /// SyncStatus 0. No timestamps are compared, so incoming data replaces any pending local
        /// edits to that row.
        /// </summary>
        public async Task UpsertFromServerAsync(Client incoming)
        {
            // Items without a Uid are skipped without error, and nothing is written for them.
            if (string.IsNullOrWhiteSpace(incoming.Uid))
                return;

            using var c = Conn();
            await c.OpenAsync();

            int? localId = null;

            var q = c.CreateCommand();
            // The lookup also finds soft-deleted rows, so a server copy updates a locally deleted
            // row instead of creating a second one. The Uid must match exactly.
            q.CommandText = "SELECT Id FROM Clients WHERE Uid = $uid LIMIT 1;";
            q.Parameters.AddWithValue("$uid", incoming.Uid);

            // ExecuteScalar gives null when no row exists; DBNull is also checked before
            // conversion.
            var obj = await q.ExecuteScalarAsync();
            if (obj != null && obj != DBNull.Value)
                localId = Convert.ToInt32(obj);

            if (!localId.HasValue)
            {
                var ins = c.CreateCommand();
                // Inserted with SyncStatus 0, so the new row does not count as pending. CreatedAt
                // and UpdatedAt come from the incoming object, not from the local clock.
                ins.CommandText = @"INSERT INTO Clients (
    Uid, RemoteId, DeletedAt,
    FirstName, LastName, Gender, DateOfBirth, PlaceOfBirth, Nationality, PhoneNumber, Email,
    CountryOfResidence, City, StreetAddress, PostalCode,
    VatNumber, TaxOffice, Occupation, Amka,
    DocumentType, DocumentNumber, DocumentIssueDate, DocumentExpiryDate, IssuingAuthority,
    FatherFirstName, FatherLastName, MotherFirstName, MotherLastName, MaritalStatus, SpouseFirstName, SpouseLastName,
    CreatedAt, UpdatedAt, SyncStatus
)
VALUES (
    $Uid, $RemoteId, $DeletedAt,
    $FirstName, $LastName, $Gender, $DateOfBirth, $PlaceOfBirth, $Nationality, $PhoneNumber, $Email,
    $CountryOfResidence, $City, $StreetAddress, $PostalCode,
    $VatNumber, $TaxOffice, $Occupation, $Amka,
    $DocumentType, $DocumentNumber, $DocumentIssueDate, $DocumentExpiryDate, $IssuingAuthority,
    $FatherFirstName, $FatherLastName, $MotherFirstName, $MotherLastName, $MaritalStatus, $SpouseFirstName, $SpouseLastName,
    $CreatedAt, $UpdatedAt, 0
);";

                ins.Parameters.AddWithValue("$Uid", incoming.Uid);
                ins.Parameters.AddWithValue("$RemoteId", (object?)incoming.RemoteId ?? DBNull.Value);
                ins.Parameters.AddWithValue("$DeletedAt", DbDate(incoming.DeletedAt));

                // Null strings become "" so the NOT NULL text columns accept them.
                ins.Parameters.AddWithValue("$FirstName", incoming.FirstName ?? "");
                ins.Parameters.AddWithValue("$LastName", incoming.LastName ?? "");
                ins.Parameters.AddWithValue("$Gender", incoming.Gender);
                ins.Parameters.AddWithValue("$DateOfBirth", DbDate(incoming.DateOfBirth));
                ins.Parameters.AddWithValue("$PlaceOfBirth", incoming.PlaceOfBirth ?? "");
                ins.Parameters.AddWithValue("$Nationality", incoming.Nationality ?? "");
                ins.Parameters.AddWithValue("$PhoneNumber", incoming.PhoneNumber ?? "");
                ins.Parameters.AddWithValue("$Email", incoming.Email ?? "");

                ins.Parameters.AddWithValue("$CountryOfResidence", incoming.CountryOfResidence ?? "");
                ins.Parameters.AddWithValue("$City", incoming.City ?? "");
                ins.Parameters.AddWithValue("$StreetAddress", incoming.StreetAddress ?? "");
                ins.Parameters.AddWithValue("$PostalCode", incoming.PostalCode ?? "");

                ins.Parameters.AddWithValue("$VatNumber", incoming.VatNumber ?? "");
                ins.Parameters.AddWithValue("$TaxOffice", incoming.TaxOffice ?? "");
                ins.Parameters.AddWithValue("$Occupation", incoming.Occupation ?? "");
                ins.Parameters.AddWithValue("$Amka", incoming.Amka ?? "");

                ins.Parameters.AddWithValue("$DocumentType", incoming.DocumentType);
                ins.Parameters.AddWithValue("$DocumentNumber", incoming.DocumentNumber ?? "");
                ins.Parameters.AddWithValue("$DocumentIssueDate", DbDate(incoming.DocumentIssueDate));
                ins.Parameters.AddWithValue("$DocumentExpiryDate", DbDate(incoming.DocumentExpiryDate));
                ins.Parameters.AddWithValue("$IssuingAuthority", incoming.IssuingAuthority ?? "");

                ins.Parameters.AddWithValue("$FatherFirstName", incoming.FatherFirstName ?? "");
                ins.Parameters.AddWithValue("$FatherLastName", incoming.FatherLastName ?? "");
                ins.Parameters.AddWithValue("$MotherFirstName", incoming.MotherFirstName ?? "");
                ins.Parameters.AddWithValue("$MotherLastName", incoming.MotherLastName ?? "");
                ins.Parameters.AddWithValue("$MaritalStatus", incoming.MaritalStatus);
                ins.Parameters.AddWithValue("$SpouseFirstName", incoming.SpouseFirstName ?? "");
                ins.Parameters.AddWithValue("$SpouseLastName", incoming.SpouseLastName ?? "");

                ins.Parameters.AddWithValue("$CreatedAt", incoming.CreatedAt.ToString("O"));
                ins.Parameters.AddWithValue("$UpdatedAt", incoming.UpdatedAt.ToString("O"));

                await ins.ExecuteNonQueryAsync();
                return;
            }

            var upd = c.CreateCommand();
            // Every field except Id and Uid is replaced, including DeletedAt and CreatedAt. Unlike
            // UpdateAsync, a null RemoteId or DeletedAt from the server overwrites the stored
            // value with NULL. A server copy without DeletedAt therefore makes a locally
            // soft-deleted row live again.
            upd.CommandText = @"UPDATE Clients SET
    RemoteId = $RemoteId,
    DeletedAt = $DeletedAt,

    FirstName = $FirstName,
    LastName = $LastName,
    Gender = $Gender,
    DateOfBirth = $DateOfBirth,
    PlaceOfBirth = $PlaceOfBirth,
    Nationality = $Nationality,
    PhoneNumber = $PhoneNumber,
    Email = $Email,
    CountryOfResidence = $CountryOfResidence,
    City = $City,
    StreetAddress = $StreetAddress,
    PostalCode = $PostalCode,

    VatNumber = $VatNumber,
    TaxOffice = $TaxOffice,
    Occupation = $Occupation,
    Amka = $Amka,

    DocumentType = $DocumentType,
    DocumentNumber = $DocumentNumber,
    DocumentIssueDate = $DocumentIssueDate,
    DocumentExpiryDate = $DocumentExpiryDate,
    IssuingAuthority = $IssuingAuthority,

    FatherFirstName = $FatherFirstName,
    FatherLastName = $FatherLastName,
    MotherFirstName = $MotherFirstName,
    MotherLastName = $MotherLastName,
    MaritalStatus = $MaritalStatus,
    SpouseFirstName = $SpouseFirstName,
    SpouseLastName = $SpouseLastName,

    CreatedAt = $CreatedAt,
    UpdatedAt = $UpdatedAt,
    SyncStatus = 0
WHERE Id = $Id;";

            // localId comes from the Uid lookup above. The lookup and this write run as separate
            // statements on the same connection.
            upd.Parameters.AddWithValue("$Id", localId.Value);
            upd.Parameters.AddWithValue("$RemoteId", (object?)incoming.RemoteId ?? DBNull.Value);
            upd.Parameters.AddWithValue("$DeletedAt", DbDate(incoming.DeletedAt));

            upd.Parameters.AddWithValue("$FirstName", incoming.FirstName ?? "");
            upd.Parameters.AddWithValue("$LastName", incoming.LastName ?? "");
            upd.Parameters.AddWithValue("$Gender", incoming.Gender);
            upd.Parameters.AddWithValue("$DateOfBirth", DbDate(incoming.DateOfBirth));
            upd.Parameters.AddWithValue("$PlaceOfBirth", incoming.PlaceOfBirth ?? "");
            upd.Parameters.AddWithValue("$Nationality", incoming.Nationality ?? "");
            upd.Parameters.AddWithValue("$PhoneNumber", incoming.PhoneNumber ?? "");
            upd.Parameters.AddWithValue("$Email", incoming.Email ?? "");

            upd.Parameters.AddWithValue("$CountryOfResidence", incoming.CountryOfResidence ?? "");
            upd.Parameters.AddWithValue("$City", incoming.City ?? "");
            upd.Parameters.AddWithValue("$StreetAddress", incoming.StreetAddress ?? "");
            upd.Parameters.AddWithValue("$PostalCode", incoming.PostalCode ?? "");

            upd.Parameters.AddWithValue("$VatNumber", incoming.VatNumber ?? "");
            upd.Parameters.AddWithValue("$TaxOffice", incoming.TaxOffice ?? "");
            upd.Parameters.AddWithValue("$Occupation", incoming.Occupation ?? "");
            upd.Parameters.AddWithValue("$Amka", incoming.Amka ?? "");

            upd.Parameters.AddWithValue("$DocumentType", incoming.DocumentType);
            upd.Parameters.AddWithValue("$DocumentNumber", incoming.DocumentNumber ?? "");
            upd.Parameters.AddWithValue("$DocumentIssueDate", DbDate(incoming.DocumentIssueDate));
            upd.Parameters.AddWithValue("$DocumentExpiryDate", DbDate(incoming.DocumentExpiryDate));
            upd.Parameters.AddWithValue("$IssuingAuthority", incoming.IssuingAuthority ?? "");

            upd.Parameters.AddWithValue("$FatherFirstName", incoming.FatherFirstName ?? "");
            upd.Parameters.AddWithValue("$FatherLastName", incoming.FatherLastName ?? "");
            upd.Parameters.AddWithValue("$MotherFirstName", incoming.MotherFirstName ?? "");
            upd.Parameters.AddWithValue("$MotherLastName", incoming.MotherLastName ?? "");
            upd.Parameters.AddWithValue("$MaritalStatus", incoming.MaritalStatus);
            upd.Parameters.AddWithValue("$SpouseFirstName", incoming.SpouseFirstName ?? "");
            upd.Parameters.AddWithValue("$SpouseLastName", incoming.SpouseLastName ?? "");

            upd.Parameters.AddWithValue("$CreatedAt", incoming.CreatedAt.ToString("O"));
            upd.Parameters.AddWithValue("$UpdatedAt", incoming.UpdatedAt.ToString("O"));

            await upd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Returns every row flagged SyncStatus = 1, soft-deleted ones included, ordered by oldest
        /// UpdatedAt first. All columns are read, so each returned client is complete.
        /// </summary>
        public async Task<List<Client>> GetUnsyncedAsync()
        {
            using var c = Conn();
            await c.OpenAsync();

            var cmd = c.CreateCommand();
            cmd.CommandText = @"SELECT
    Id,
    Uid, RemoteId, DeletedAt,
    FirstName, LastName, Gender, DateOfBirth, PlaceOfBirth, Nationality, PhoneNumber, Email,
    CountryOfResidence, City, StreetAddress, PostalCode,
    VatNumber, TaxOffice, Occupation, Amka,
    DocumentType, DocumentNumber, DocumentIssueDate, DocumentExpiryDate, IssuingAuthority,
    FatherFirstName, FatherLastName, MotherFirstName, MotherLastName, MaritalStatus, SpouseFirstName, SpouseLastName,
    CreatedAt, UpdatedAt, SyncStatus
FROM Clients
WHERE SyncStatus = 1
ORDER BY datetime(UpdatedAt) ASC;";

            var list = new List<Client>();

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                // Uses the same 35-column mapping as GetByIdAsync. One malformed date string makes
                // DateTimeOffset.Parse throw and aborts the whole read.
                list.Add(new Client
                {
                    Id = r.GetInt32(0),
                    Uid = r.GetString(1),
                    RemoteId = r.IsDBNull(2) ? null : r.GetInt32(2),
                    DeletedAt = r.IsDBNull(3) ? null : DateTimeOffset.Parse(r.GetString(3)),

                    FirstName = r.GetString(4),
                    LastName = r.GetString(5),
                    Gender = r.GetInt32(6),
                    DateOfBirth = r.IsDBNull(7) ? null : DateTimeOffset.Parse(r.GetString(7)),
                    PlaceOfBirth = r.GetString(8),
                    Nationality = r.GetString(9),
                    PhoneNumber = r.GetString(10),
                    Email = r.GetString(11),

                    CountryOfResidence = r.GetString(12),
                    City = r.GetString(13),
                    StreetAddress = r.GetString(14),
                    PostalCode = r.GetString(15),

                    VatNumber = r.GetString(16),
                    TaxOffice = r.GetString(17),
                    Occupation = r.GetString(18),
                    Amka = r.GetString(19),

                    DocumentType = r.GetInt32(20),
                    DocumentNumber = r.GetString(21),
                    DocumentIssueDate = r.IsDBNull(22) ? null : DateTimeOffset.Parse(r.GetString(22)),
                    DocumentExpiryDate = r.IsDBNull(23) ? null : DateTimeOffset.Parse(r.GetString(23)),
                    IssuingAuthority = r.GetString(24),

                    FatherFirstName = r.GetString(25),
                    FatherLastName = r.GetString(26),
                    MotherFirstName = r.GetString(27),
                    MotherLastName = r.GetString(28),
                    MaritalStatus = r.GetInt32(29),
                    SpouseFirstName = r.GetString(30),
                    SpouseLastName = r.GetString(31),

                    CreatedAt = DateTimeOffset.Parse(r.GetString(32)),
                    UpdatedAt = DateTimeOffset.Parse(r.GetString(33)),
                    SyncStatus = r.GetInt32(34)
                });
            }

            return list;
        }

        /// <summary>Μαζική ανάγνωση του (Uid, UpdatedAt) όλων των πελατών με μη κενό Uid.</summary>
        public async Task<Dictionary<string, DateTimeOffset>> GetUidUpdatedAtMapAsync()
        {
            // TRIM excludes Uids made only of spaces as well as empty ones. A NULL or unreadable
            // UpdatedAt maps to DateTimeOffset.MinValue, which compares earlier than any real
            // timestamp.
            using var c = Conn();
            await c.OpenAsync();

            var cmd = c.CreateCommand();
            cmd.CommandText = "SELECT Uid, UpdatedAt FROM Clients WHERE Uid IS NOT NULL AND TRIM(Uid) <> '';";
            // Keys compare ordinally, so matching is exact and case-sensitive. Indexer assignment
            // lets a repeated Uid overwrite the earlier entry rather than throw, so the last row
            // read wins.
            var map = new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                var uid = r.GetString(0);
                DateTimeOffset upd = r.IsDBNull(1) ? DateTimeOffset.MinValue : (DateTimeOffset.TryParse(r.GetString(1), out var t) ? t : DateTimeOffset.MinValue);
                map[uid] = upd;
            }
            return map;
        }

        /// <summary>
        /// Clears the pending flag for one row and, when remoteId is given, stores it as the row's
        /// RemoteId; a null remoteId leaves the stored value unchanged. UpdatedAt is left alone, so
        /// this change does not itself show up in GetChangedSinceAsync.
        /// </summary>
        public async Task MarkAsSyncedAsync(int id, int? remoteId = null)
        {
            using var c = Conn();
            await c.OpenAsync();

            var cmd = c.CreateCommand();

            if (remoteId.HasValue)
            {
                cmd.CommandText = "UPDATE Clients SET SyncStatus = 0, RemoteId = $rid WHERE Id = $id;";
                cmd.Parameters.AddWithValue("$rid", remoteId.Value);
            }
            else
            {
                cmd.CommandText = "UPDATE Clients SET SyncStatus = 0 WHERE Id = $id;";
            }

            // $id is bound for both statement variants. A missing Id updates nothing and raises no
            // error.
            cmd.Parameters.AddWithValue("$id", id);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Assigns a Uid to one row without touching SyncStatus or UpdatedAt. Blank input is
        /// ignored. A Uid already held by another row violates IX_Clients_Uid, and the command
        /// throws.
        /// </summary>
        public async Task SetUidAsync(int id, string uid)
        {
            if (string.IsNullOrWhiteSpace(uid)) return;

            using var c = Conn();
            await c.OpenAsync();

            var cmd = c.CreateCommand();
            cmd.CommandText = "UPDATE Clients SET Uid = $uid WHERE Id = $id;";
            cmd.Parameters.AddWithValue("$uid", uid);
            cmd.Parameters.AddWithValue("$id", id);

            await cmd.ExecuteNonQueryAsync();
        }
    }
}
