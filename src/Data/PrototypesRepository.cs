/*
 * Keeps prototype records (a title and an RTF body) in a local SQLite table and tracks, for each
 * row, whether it still has to be sent to a server. InitializeAsync must run before any other
 * call: it creates the table on a fresh database, or adds missing sync columns to an existing one,
 * and then sets up the indexes. Local inserts, updates and soft deletes stamp UpdatedAt in UTC and
 * set SyncStatus to 1. A syncing caller reads rows through GetUnsyncedAsync or
 * GetChangedSinceAsync, confirms them with MarkAsSyncedAsync, and writes server records back
 * through UpsertFromServerAsync, which matches rows by Uid and stores them with SyncStatus 0. Each
 * public method opens and disposes its own connection, so calls share no state except the database
 * file.
 */
using Microsoft.Data.Sqlite;
using alteNor.Helpers;
using alteNor.Models;
using Microsoft.UI.Dispatching;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace alteNor.Data
{
	public sealed class PrototypesRepository
	{
		/// <summary>
		/// Path of the SQLite file, placed into the connection string of every connection this
		/// class opens.
		/// </summary>
		private readonly string _dbPath;

		public PrototypesRepository(string dbPath)
		{
			_dbPath = dbPath;
		}

		/// <summary>
		/// Returns a new, unopened connection; each caller opens it and disposes it through its
		/// using declaration.
		/// </summary>
		private SqliteConnection Conn() => new SqliteConnection($"Data Source={_dbPath}");

		public async Task InitializeAsync()
		{
			using var c = Conn();
			await c.OpenAsync();

			// With no table, the database is new, so the full current schema is created and no
			// migration is needed.
			if (!await TableExistsAsync(c, "Prototypes"))
			{
				await CreatePrototypesTableV1Async(c);
				await CreateIndexesAsync(c);
				return;
			}

			// The table exists but may have an older layout, so missing columns are added first;
			// the indexes created next refer to Uid and DeletedAt and would fail on a table
			// without them.
			await EnsureSyncColumnsAsync(c);
			await CreateIndexesAsync(c);
		}

		// =========================================================
		// TABLE SCHEMA
		// =========================================================
		private static async Task CreatePrototypesTableV1Async(SqliteConnection c)
		{
			var cmd = c.CreateCommand();
			// Dates are stored as TEXT in the round-trip "O" format, and the queries compare them
			// through SQLite's datetime().
			cmd.CommandText = @"CREATE TABLE IF NOT EXISTS Prototypes (
	Id INTEGER PRIMARY KEY AUTOINCREMENT,

	Uid TEXT NOT NULL,
	RemoteId INTEGER NULL,
	DeletedAt TEXT NULL,

	Title TEXT NOT NULL,
	BodyRtf TEXT NOT NULL,

	CreatedAt TEXT NOT NULL,
	UpdatedAt TEXT NOT NULL,

	-- 0 = synced, 1 = needs sync
	SyncStatus INTEGER NOT NULL DEFAULT 1
);";
			await cmd.ExecuteNonQueryAsync();
		}

		private static async Task CreateIndexesAsync(SqliteConnection c)
		{
			var cmd = c.CreateCommand();
			// The Uid index is dropped and then created again, so whatever index carries that name
			// ends up as this partial unique index; rows with an empty Uid are exempt from
			// uniqueness.
			cmd.CommandText = @"CREATE INDEX IF NOT EXISTS IX_Prototypes_Title ON Prototypes (Title);

-- Uid is minted locally; multiple rows may temporarily share an empty Uid
-- on legacy dbs, so the uniqueness constraint applies only to non-empty Uids.
DROP INDEX IF EXISTS IX_Prototypes_Uid;
CREATE UNIQUE INDEX IF NOT EXISTS IX_Prototypes_Uid
ON Prototypes (Uid) WHERE Uid IS NOT NULL AND Uid <> '';

CREATE INDEX IF NOT EXISTS IX_Prototypes_Sync
ON Prototypes (UpdatedAt, DeletedAt, CreatedAt);";
			await cmd.ExecuteNonQueryAsync();
		}

		// =========================================================
		// MIGRATIONS
		// =========================================================
		private static async Task EnsureSyncColumnsAsync(SqliteConnection c)
		{
			var cols = await GetColumnNamesAsync(c, "Prototypes");

			// SQLite's ALTER TABLE ADD COLUMN needs a non-null default for a NOT NULL column, so
			// existing rows get '' here, which the partial unique index ignores.
			if (!cols.Contains("Uid"))
			{
				var cmd = c.CreateCommand();
				cmd.CommandText = "ALTER TABLE Prototypes ADD COLUMN Uid TEXT NOT NULL DEFAULT '';";
				await cmd.ExecuteNonQueryAsync();
			}
			if (!cols.Contains("RemoteId"))
			{
				var cmd = c.CreateCommand();
				cmd.CommandText = "ALTER TABLE Prototypes ADD COLUMN RemoteId INTEGER NULL;";
				await cmd.ExecuteNonQueryAsync();
			}
			if (!cols.Contains("DeletedAt"))
			{
				var cmd = c.CreateCommand();
				cmd.CommandText = "ALTER TABLE Prototypes ADD COLUMN DeletedAt TEXT NULL;";
				await cmd.ExecuteNonQueryAsync();
			}
			if (!cols.Contains("SyncStatus"))
			{
				var cmd = c.CreateCommand();
				// Because of the default of 1, every row that already exists is treated as needing
				// sync after this migration.
				cmd.CommandText = "ALTER TABLE Prototypes ADD COLUMN SyncStatus INTEGER NOT NULL DEFAULT 1;";
				await cmd.ExecuteNonQueryAsync();
			}
		}

		private static async Task<HashSet<string>> GetColumnNamesAsync(SqliteConnection c, string tableName)
		{
			// The set ignores case, matching SQLite, which treats column names as
			// case-insensitive.
			var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			var cmd = c.CreateCommand();
			cmd.CommandText = "SELECT * FROM pragma_table_info($table);";
			cmd.Parameters.AddWithValue("$table", tableName);

			using var r = await cmd.ExecuteReaderAsync();
			while (await r.ReadAsync())
			{
				var name = r.GetString(1);
				set.Add(name);
			}
			return set;
		}

		private static async Task<bool> TableExistsAsync(SqliteConnection c, string tableName)
		{
			var cmd = c.CreateCommand();
			cmd.CommandText = "SELECT 1 FROM sqlite_master WHERE type='table' AND name=$name LIMIT 1;";
			cmd.Parameters.AddWithValue("$name", tableName);

			var result = await cmd.ExecuteScalarAsync();
			// ExecuteScalarAsync gives null when the query returns no row, so a non-null result
			// means the table exists.
			return result != null;
		}

		// =========================================================
		// BASIC QUERIES
		// =========================================================
		public async Task<List<Prototype>> SearchAsync(string? search)
		{
			using var c = Conn();
			await c.OpenAsync();

			var cmd = c.CreateCommand();
			// Every non-deleted row is read, and the title filter runs in memory afterwards; a
			// null, empty or normalized-to-empty search returns all rows.
			var normalizedSearch = SearchTextNormalizer.Normalize(search);
			var hasSearch = !string.IsNullOrEmpty(normalizedSearch);
			// datetime() converts each stored offset to UTC before comparing, so rows sort by real
			// time, newest first; it drops fractional seconds, so edits within one second tie.
			cmd.CommandText = @"SELECT Id, Uid, RemoteId, DeletedAt, Title, BodyRtf, CreatedAt, UpdatedAt, SyncStatus
FROM Prototypes
WHERE DeletedAt IS NULL
ORDER BY datetime(UpdatedAt) DESC;";

			var list = new List<Prototype>();
			using var r = await cmd.ExecuteReaderAsync();
			while (await r.ReadAsync())
			{
				list.Add(new Prototype
				{
					Id = r.GetInt32(0),
					Uid = r.GetString(1),
					RemoteId = r.IsDBNull(2) ? null : r.GetInt32(2),
					DeletedAt = ParseNullableDtoDate(r.IsDBNull(3) ? null : r.GetString(3)),
					Title = r.GetString(4),
					BodyRtf = r.GetString(5),
					CreatedAt = DateTimeOffset.Parse(r.GetString(6)),
					UpdatedAt = DateTimeOffset.Parse(r.GetString(7)),
					SyncStatus = r.GetInt32(8),
				});
			}

			return hasSearch
				? list.Where(x => SearchTextNormalizer.ContainsNormalized(x.Title, normalizedSearch)).ToList()
				: list;
		}

		public async Task<Prototype?> GetByIdAsync(int id)
		{
			using var c = Conn();
			await c.OpenAsync();

			var cmd = c.CreateCommand();
			cmd.CommandText = @"SELECT Id, Uid, RemoteId, DeletedAt, Title, BodyRtf, CreatedAt, UpdatedAt, SyncStatus
FROM Prototypes
WHERE Id = $id AND DeletedAt IS NULL
LIMIT 1;";
			cmd.Parameters.AddWithValue("$id", id);

			using var r = await cmd.ExecuteReaderAsync();
			// Returns null both when no row has this Id and when the row is soft-deleted.
			if (!await r.ReadAsync()) return null;

			return new Prototype
			{
				Id = r.GetInt32(0),
				Uid = r.GetString(1),
				RemoteId = r.IsDBNull(2) ? null : r.GetInt32(2),
				DeletedAt = ParseNullableDtoDate(r.IsDBNull(3) ? null : r.GetString(3)),
				Title = r.GetString(4),
				BodyRtf = r.GetString(5),
				CreatedAt = DateTimeOffset.Parse(r.GetString(6)),
				UpdatedAt = DateTimeOffset.Parse(r.GetString(7)),
				SyncStatus = r.GetInt32(8),
			};
		}

		public async Task<int> InsertAsync(Prototype p)
		{
			using var c = Conn();
			await c.OpenAsync();

			// Only a blank Uid is replaced by a new GUID. UpdatedAt is always reset, and CreatedAt
			// is kept unless it is unset. The caller's object is changed in place, so it sees
			// these values.
			if (string.IsNullOrWhiteSpace(p.Uid)) p.Uid = Guid.NewGuid().ToString();
			p.UpdatedAt = DateTimeOffset.UtcNow;
			if (p.CreatedAt == default) p.CreatedAt = DateTimeOffset.UtcNow;

			var cmd = c.CreateCommand();
			// New rows always start with SyncStatus 1. The trailing SELECT runs in the same
			// command, so the scalar is the new row's Id, which is returned and not written back
			// to p.
			cmd.CommandText = @"INSERT INTO Prototypes (
	Uid, RemoteId, DeletedAt,
	Title, BodyRtf,
	CreatedAt, UpdatedAt, SyncStatus
)
VALUES (
	$Uid, $RemoteId, $DeletedAt,
	$Title, $BodyRtf,
	$CreatedAt, $UpdatedAt, 1
);
SELECT last_insert_rowid();";

			cmd.Parameters.AddWithValue("$Uid", p.Uid);
			cmd.Parameters.AddWithValue("$RemoteId", (object?)p.RemoteId ?? DBNull.Value);
			cmd.Parameters.AddWithValue("$DeletedAt", DbDate(p.DeletedAt));
			cmd.Parameters.AddWithValue("$Title", p.Title ?? "");
			cmd.Parameters.AddWithValue("$BodyRtf", p.BodyRtf ?? "");
			cmd.Parameters.AddWithValue("$CreatedAt", p.CreatedAt.ToString("O"));
			cmd.Parameters.AddWithValue("$UpdatedAt", p.UpdatedAt.ToString("O"));

			var scalar = await cmd.ExecuteScalarAsync();
			return Convert.ToInt32(scalar);
		}

		public async Task UpdateAsync(Prototype p)
		{
			using var c = Conn();
			await c.OpenAsync();

			// A null Uid becomes '', which NULLIF turns into NULL so that COALESCE keeps the
			// stored value. For example, a stored Uid of "abc" with p.Uid null stays "abc". A null
			// RemoteId likewise keeps the stored one. DeletedAt and CreatedAt are not touched, and
			// an Id that matches no row changes nothing.
			p.Uid ??= "";
			p.UpdatedAt = DateTimeOffset.UtcNow;

			var cmd = c.CreateCommand();
			cmd.CommandText = @"UPDATE Prototypes SET
	Uid = COALESCE(NULLIF($Uid, ''), Uid),
	RemoteId = COALESCE($RemoteId, RemoteId),

	Title = $Title,
	BodyRtf = $BodyRtf,

	UpdatedAt = $UpdatedAt,
	SyncStatus = 1
WHERE Id = $Id;";

			cmd.Parameters.AddWithValue("$Id", p.Id);
			cmd.Parameters.AddWithValue("$Uid", p.Uid);
			cmd.Parameters.AddWithValue("$RemoteId", (object?)p.RemoteId ?? DBNull.Value);

			cmd.Parameters.AddWithValue("$Title", p.Title ?? "");
			cmd.Parameters.AddWithValue("$BodyRtf", p.BodyRtf ?? "");

			cmd.Parameters.AddWithValue("$UpdatedAt", p.UpdatedAt.ToString("O"));

			await cmd.ExecuteNonQueryAsync();
		}

		// =========================================================
		// DELETE
		// =========================================================
		public async Task DeleteAsync(int id)
		{
			using var c = Conn();
			await c.OpenAsync();

			// One timestamp serves both columns, so a soft-deleted row has DeletedAt equal to
			// UpdatedAt.
			var now = DateTimeOffset.UtcNow;

			var cmd = c.CreateCommand();
			// The row is kept and flagged for sync so the deletion itself can be sent. A row that
			// is already deleted still matches, and its timestamps move to now.
			cmd.CommandText = @"UPDATE Prototypes
SET DeletedAt = $DeletedAt,
	UpdatedAt = $UpdatedAt,
	SyncStatus = 1
WHERE Id = $id;";
			cmd.Parameters.AddWithValue("$id", id);
			cmd.Parameters.AddWithValue("$DeletedAt", now.ToString("O"));
			cmd.Parameters.AddWithValue("$UpdatedAt", now.ToString("O"));

			var changes = await cmd.ExecuteNonQueryAsync();
			// Only an Id that matches no row at all is reported, by throwing.
			if (changes == 0)
				throw new InvalidOperationException("Sample not found.");
		}

		public async Task HardDeleteAsync(int id)
		{
			// Removes the row outright, with no tombstone and no error for an unknown Id, so none
			// of the sync queries will report it afterwards.
			using var c = Conn();
			await c.OpenAsync();

			var cmd = c.CreateCommand();
			cmd.CommandText = @"DELETE FROM Prototypes WHERE Id = $id;";
			cmd.Parameters.AddWithValue("$id", id);
			await cmd.ExecuteNonQueryAsync();
		}

		// =========================================================
		// SYNC: QUERY SINCE
		// =========================================================
		public async Task<List<Prototype>> GetChangedSinceAsync(DateTimeOffset sinceUtc)
		{
			using var c = Conn();
			await c.OpenAsync();

			var cmd = c.CreateCommand();
			// Soft-deleted rows are included, with the oldest change first. SyncStatus is not
			// selected, so the returned objects keep the model's default for it. Comparisons use
			// whole seconds, so a change in the same second as sinceUtc is not returned.
			cmd.CommandText = @"SELECT
	Id, Uid, RemoteId, DeletedAt,
	Title, BodyRtf,
	CreatedAt, UpdatedAt
FROM Prototypes
WHERE
	datetime(UpdatedAt) > datetime($since)
	OR datetime(CreatedAt) > datetime($since)
	OR (DeletedAt IS NOT NULL AND datetime(DeletedAt) > datetime($since))
ORDER BY datetime(UpdatedAt) ASC;";
			cmd.Parameters.AddWithValue("$since", sinceUtc.ToString("O"));

			var list = new List<Prototype>();
			using var r = await cmd.ExecuteReaderAsync();
			while (await r.ReadAsync())
			{
				list.Add(new Prototype
				{
					Id = r.GetInt32(0),
					Uid = r.GetString(1),
					RemoteId = r.IsDBNull(2) ? null : r.GetInt32(2),
					DeletedAt = ParseNullableDtoDate(r.IsDBNull(3) ? null : r.GetString(3)),
					Title = r.GetString(4),
					BodyRtf = r.GetString(5),
					CreatedAt = DateTimeOffset.Parse(r.GetString(6)),
					UpdatedAt = DateTimeOffset.Parse(r.GetString(7)),
				});
			}

			return list;
		}

		// =========================================================
		// SYNC: UPSERT INCOMING SERVER RECORD
		// =========================================================
		public async Task UpsertFromServerAsync(Prototype incoming)
		{
			// A record without a Uid cannot be matched to a local row, so it is skipped silently.
			if (string.IsNullOrWhiteSpace(incoming.Uid)) return;

			using var c = Conn();
			await c.OpenAsync();

			int? localId = null;

			var uidCmd = c.CreateCommand();
			// The partial unique index allows at most one row per non-empty Uid, so LIMIT 1 picks
			// the match.
			uidCmd.CommandText = @"SELECT Id FROM Prototypes WHERE Uid = $uid LIMIT 1;";
			uidCmd.Parameters.AddWithValue("$uid", incoming.Uid);
			var scalar = await uidCmd.ExecuteScalarAsync();
			if (scalar != null && scalar != DBNull.Value)
				localId = Convert.ToInt32(scalar);

			if (localId is null)
			{
				var ins = c.CreateCommand();
				// A server record is stored as already synced, with status 0.
				ins.CommandText = @"INSERT INTO Prototypes (
	Uid, RemoteId, DeletedAt,
	Title, BodyRtf,
	CreatedAt, UpdatedAt, SyncStatus
)
VALUES (
	$Uid, $RemoteId, $DeletedAt,
	$Title, $BodyRtf,
	$CreatedAt, $UpdatedAt, 0
);";
				ins.Parameters.AddWithValue("$Uid", incoming.Uid);
				ins.Parameters.AddWithValue("$RemoteId", (object?)incoming.RemoteId ?? DBNull.Value);
				ins.Parameters.AddWithValue("$DeletedAt", DbDate(incoming.DeletedAt));

				ins.Parameters.AddWithValue("$Title", incoming.Title ?? "");
				ins.Parameters.AddWithValue("$BodyRtf", incoming.BodyRtf ?? "");
				ins.Parameters.AddWithValue("$CreatedAt", incoming.CreatedAt.ToString("O"));
				ins.Parameters.AddWithValue("$UpdatedAt", incoming.UpdatedAt.ToString("O"));

				await ins.ExecuteNonQueryAsync();
				return;
			}

			var upd = c.CreateCommand();
			// Every field except Uid is replaced with the server's values, including CreatedAt and
			// DeletedAt, and any local changes still flagged 1 are overwritten and marked synced.
			upd.CommandText = @"UPDATE Prototypes SET
	RemoteId = $RemoteId,
	DeletedAt = $DeletedAt,

	Title = $Title,
	BodyRtf = $BodyRtf,

	CreatedAt = $CreatedAt,
	UpdatedAt = $UpdatedAt,
	SyncStatus = 0
WHERE Id = $Id;";

			upd.Parameters.AddWithValue("$Id", localId.Value);
			upd.Parameters.AddWithValue("$RemoteId", (object?)incoming.RemoteId ?? DBNull.Value);
			upd.Parameters.AddWithValue("$DeletedAt", DbDate(incoming.DeletedAt));

			upd.Parameters.AddWithValue("$Title", incoming.Title ?? "");
			upd.Parameters.AddWithValue("$BodyRtf", incoming.BodyRtf ?? "");
			upd.Parameters.AddWithValue("$CreatedAt", incoming.CreatedAt.ToString("O"));
			upd.Parameters.AddWithValue("$UpdatedAt", incoming.UpdatedAt.ToString("O"));

			await upd.ExecuteNonQueryAsync();
		}

		// =========================================================
		// SYNC: QUERY UNSYNCED (SyncStatus = 1)
		// =========================================================
		public async Task<List<Prototype>> GetUnsyncedAsync()
		{
			using var c = Conn();
			await c.OpenAsync();

			var cmd = c.CreateCommand();
			// Returns the rows waiting to be sent, soft-deleted ones included, oldest change
			// first.
			cmd.CommandText = @"SELECT
	Id, Uid, RemoteId, DeletedAt,
	Title, BodyRtf,
	CreatedAt, UpdatedAt, SyncStatus
FROM Prototypes
WHERE SyncStatus = 1
ORDER BY datetime(UpdatedAt) ASC;";

			var list = new List<Prototype>();
			using var r = await cmd.ExecuteReaderAsync();
			while (await r.ReadAsync())
			{
				list.Add(new Prototype
				{
					Id = r.GetInt32(0),
					Uid = r.GetString(1),
					RemoteId = r.IsDBNull(2) ? null : r.GetInt32(2),
					DeletedAt = ParseNullableDtoDate(r.IsDBNull(3) ? null : r.GetString(3)),
					Title = r.GetString(4),
					BodyRtf = r.GetString(5),
					CreatedAt = DateTimeOffset.Parse(r.GetString(6)),
					UpdatedAt = DateTimeOffset.Parse(r.GetString(7)),
					SyncStatus = r.GetInt32(8),
				});
			}

			return list;
		}

		// Uid -> UpdatedAt map for client-side inventory comparison
		public async Task<Dictionary<string, DateTimeOffset>> GetUidUpdatedAtMapAsync()
		{
			using var c = Conn();
			await c.OpenAsync();

			var cmd = c.CreateCommand();
			// Rows whose Uid is empty or only whitespace are excluded, since they cannot be
			// compared by Uid.
			cmd.CommandText = @"SELECT Uid, UpdatedAt FROM Prototypes WHERE Uid IS NOT NULL AND TRIM(Uid) <> '';";

			var map = new Dictionary<string, DateTimeOffset>(StringComparer.Ordinal);
			using var r = await cmd.ExecuteReaderAsync();
			while (await r.ReadAsync())
			{
				var u = r.GetString(0);
				// A missing or unparsable UpdatedAt maps to DateTimeOffset.MinValue instead of
				// throwing, so such rows compare as older than any real date.
				DateTimeOffset dt = r.IsDBNull(1) ? DateTimeOffset.MinValue : (DateTimeOffset.TryParse(r.GetString(1), out var x) ? x : DateTimeOffset.MinValue);
				// Assigning by index means a duplicate Uid keeps the last row read instead of
				// throwing.
				map[u] = dt;
			}
			return map;
		}

		public async Task MarkAsSyncedAsync(int id, int? remoteId = null)
		{
			using var c = Conn();
			await c.OpenAsync();

			var cmd = c.CreateCommand();
			// Without remoteId the stored RemoteId is left as it is. UpdatedAt is never touched
			// here, so marking a row synced does not make it show up again in
			// GetChangedSinceAsync.
			if (remoteId.HasValue)
			{
				cmd.CommandText = @"UPDATE Prototypes SET SyncStatus = 0, RemoteId = $rid WHERE Id = $id;";
				cmd.Parameters.AddWithValue("$rid", remoteId.Value);
			}
			else
			{
				cmd.CommandText = @"UPDATE Prototypes SET SyncStatus = 0 WHERE Id = $id;";
			}
			cmd.Parameters.AddWithValue("$id", id);
			await cmd.ExecuteNonQueryAsync();
		}

		public async Task SetUidAsync(int id, string uid)
		{
			// A blank uid is ignored. A uid already held by another row violates the unique index,
			// and the command then throws.
			if (string.IsNullOrWhiteSpace(uid)) return;

			using var c = Conn();
			await c.OpenAsync();

			var cmd = c.CreateCommand();
			cmd.CommandText = @"UPDATE Prototypes SET Uid = $uid WHERE Id = $id;";
			cmd.Parameters.AddWithValue("$uid", uid);
			cmd.Parameters.AddWithValue("$id", id);
			await cmd.ExecuteNonQueryAsync();
		}

		/// <summary>
		/// Null becomes DBNull, which stores SQL NULL; any other value becomes an "O" string that
		/// keeps its offset and the full tick precision.
		/// </summary>
		private static object DbDate(DateTimeOffset? d) => d.HasValue ? d.Value.ToString("O") : (object)DBNull.Value;

		/// <summary>
		/// A null, blank or unparsable value gives null rather than an exception, unlike the
		/// CreatedAt and UpdatedAt reads, which use DateTimeOffset.Parse and throw on bad text.
		/// </summary>
		private static DateTimeOffset? ParseNullableDtoDate(string? s)
		{
			if (string.IsNullOrWhiteSpace(s)) return null;
			return DateTimeOffset.TryParse(s, out var d) ? d : null;
		}
	}
}
