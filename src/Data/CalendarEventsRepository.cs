/*
 * Keeps calendar events in a local SQLite file, along with a table linking events to clients and a
 * table of tombstones that record deletions for sync. Every method opens and disposes its own
 * connection from the stored path, so calls share no connection state. InitializeAsync must run
 * before the other methods: it creates the tables and adds any columns missing from an older
 * database. SyncStatus separates server-applied rows (0, set by UpsertFromServerAsync and
 * MarkAsSyncedAsync) from local changes still to push (1, set by UpsertAsync and
 * SetEventClientsAndTouchAsync). RemoteKey identifies an event everywhere, including in links and
 * tombstones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using alteNor.Models;

namespace alteNor.Data
{
    /// <summary>
    /// Holds only the database path; every timestamp is written as a round-trip "O" string and read
    /// back with DateTimeOffset.Parse.
    /// </summary>
    public sealed class CalendarEventsRepository
    {
        /// <summary>
        /// File path that Conn turns into a "Data Source=" connection string for every call.
        /// </summary>
        private readonly string _dbPath;
        public CalendarEventsRepository(string dbPath) { _dbPath = dbPath; }
        internal string DbPath => _dbPath;

        /// <summary>
        /// Returns a new, unopened connection each time; each caller opens it and disposes it
        /// through a using declaration.
        /// </summary>
        private SqliteConnection Conn() => new SqliteConnection($"Data Source={_dbPath}");

        /// <summary>
        /// Can run on every start: the CREATE statements use IF NOT EXISTS and EnsureColumnAsync
        /// skips columns that already exist.
        /// </summary>
        public async Task InitializeAsync()
        {
            using var c = Conn();
            await c.OpenAsync();

            var cmd = c.CreateCommand();
            // RemoteKey is UNIQUE because both upserts use it as their ON CONFLICT target. New
            // rows default to SyncStatus 1 (pending) and ReminderMinutes -1. The link table stores
            // the event's RemoteKey rather than Id and declares no foreign keys, so the delete
            // methods remove links themselves. The tombstone table allows one row per RemoteKey.
            cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS CalendarEvents (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    RemoteId INTEGER NULL,
    RemoteKey TEXT NOT NULL UNIQUE,
    Title TEXT NOT NULL,
    Description TEXT NOT NULL,
    StartUtc TEXT NOT NULL,
    EndUtc TEXT NOT NULL,
    AllDay INTEGER NOT NULL,
    OwnerEmail TEXT NOT NULL,
    UpdatedAt TEXT NOT NULL,
    ReminderMinutes INTEGER NOT NULL DEFAULT -1,
    IsHearing INTEGER NOT NULL DEFAULT 0,
    HearingCaseUid TEXT NOT NULL DEFAULT '',
    HearingCourt TEXT NOT NULL DEFAULT '',
    SyncStatus INTEGER NOT NULL DEFAULT 1
);

CREATE INDEX IF NOT EXISTS IX_CalendarEvents_StartUtc ON CalendarEvents (StartUtc);
CREATE INDEX IF NOT EXISTS IX_CalendarEvents_OwnerEmail ON CalendarEvents (OwnerEmail);
CREATE INDEX IF NOT EXISTS IX_CalendarEvents_UpdatedAt ON CalendarEvents (UpdatedAt);

-- Many-to-many: events <-> clients
CREATE TABLE IF NOT EXISTS CalendarEventClients (
    EventRemoteKey TEXT NOT NULL,
    ClientId INTEGER NOT NULL,
    PRIMARY KEY (EventRemoteKey, ClientId)
);

CREATE INDEX IF NOT EXISTS IX_CalendarEventClients_EventRemoteKey ON CalendarEventClients (EventRemoteKey);
CREATE INDEX IF NOT EXISTS IX_CalendarEventClients_ClientId ON CalendarEventClients (ClientId);

-- Tombstones for delete sync
CREATE TABLE IF NOT EXISTS CalendarEventTombstones (
    RemoteKey TEXT NOT NULL PRIMARY KEY,
    OwnerEmail TEXT NOT NULL,
    DeletedAt TEXT NOT NULL,
    UpdatedAt TEXT NOT NULL
);

CREATE INDEX IF NOT EXISTS IX_CalendarEventTombstones_OwnerEmail ON CalendarEventTombstones (OwnerEmail);
CREATE INDEX IF NOT EXISTS IX_CalendarEventTombstones_UpdatedAt ON CalendarEventTombstones (UpdatedAt);";
            // The whole script runs as one batch through a single ExecuteNonQueryAsync call.
            await cmd.ExecuteNonQueryAsync();

// MIGRATIONS
await EnsureColumnAsync(c, "CalendarEvents", "RemoteId", "RemoteId INTEGER NULL");
// CREATE TABLE IF NOT EXISTS leaves an existing older table unchanged, so each newer column is
// added here when it is absent. SQLite only accepts a NOT NULL column in ADD COLUMN if it has a
// default, which is why every NOT NULL definition here carries one.
await EnsureColumnAsync(c, "CalendarEvents", "ReminderMinutes", "ReminderMinutes INTEGER NOT NULL DEFAULT -1");
await EnsureColumnAsync(c, "CalendarEvents", "UpdatedAt", "UpdatedAt TEXT NOT NULL DEFAULT ''");
// Rows that received the empty UpdatedAt default are given DateTimeOffset.MinValue in "O" form
// ("0001-01-01T00:00:00.0000000+00:00"). The readers' DateTimeOffset.Parse then succeeds, and
// these rows count as the oldest.
var fillUpdatedCmd = c.CreateCommand();
fillUpdatedCmd.CommandText = "UPDATE CalendarEvents SET UpdatedAt = $min WHERE UpdatedAt = '';";
fillUpdatedCmd.Parameters.AddWithValue("$min", DateTimeOffset.MinValue.ToString("O"));
await fillUpdatedCmd.ExecuteNonQueryAsync();
// The hearing columns must exist before BackfillOldHearingEventsAsync runs, because its UPDATE
// names them.
await EnsureColumnAsync(c, "CalendarEvents", "IsHearing", "IsHearing INTEGER NOT NULL DEFAULT 0");
await EnsureColumnAsync(c, "CalendarEvents", "HearingCaseUid", "HearingCaseUid TEXT NOT NULL DEFAULT ''");
await EnsureColumnAsync(c, "CalendarEvents", "HearingCourt", "HearingCourt TEXT NOT NULL DEFAULT ''");
await EnsureColumnAsync(c, "CalendarEvents", "SyncStatus", "SyncStatus INTEGER NOT NULL DEFAULT 1");

// Runs last, after every column it writes to has been ensured.
await BackfillOldHearingEventsAsync(c);
        }

        /// <summary>
        /// The Cases table is not created here. The method checks sqlite_master first and returns
        /// when that table is absent, so the UPDATE never refers to a missing table.
        /// </summary>
        private async Task BackfillOldHearingEventsAsync(SqliteConnection c)
        {
            // Backfill old hearing events that weren't tagged
            var checkCasesCmd = c.CreateCommand();
            checkCasesCmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name='Cases';";
            if (await checkCasesCmd.ExecuteScalarAsync() is null) return;

            var backfillCmd = c.CreateCommand();
            // Each event not yet flagged whose RemoteKey matches some case's
            // NextHearingCalendarEventId is flagged as a hearing and takes Uid and court from one
            // matching case (LIMIT 1 picks one when several match). UpdatedAt is set to now so
            // GetChangedSinceAsync reports the row. SyncStatus is left as it is. Flagged rows no
            // longer match IsHearing = 0, so a later run skips them.
            backfillCmd.CommandText = @"UPDATE CalendarEvents
SET IsHearing = 1,
    HearingCaseUid = (SELECT Uid FROM Cases WHERE Cases.NextHearingCalendarEventId = CalendarEvents.RemoteKey LIMIT 1),
    HearingCourt = (SELECT COALESCE(NextHearingCourt, '') FROM Cases WHERE Cases.NextHearingCalendarEventId = CalendarEvents.RemoteKey LIMIT 1),
    UpdatedAt = $now
WHERE IsHearing = 0
  AND RemoteKey IN (SELECT NextHearingCalendarEventId FROM Cases WHERE NextHearingCalendarEventId IS NOT NULL AND NextHearingCalendarEventId != '');";
            backfillCmd.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
            await backfillCmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Applies the server's copy. A blank RemoteKey returns without any change. The event row
        /// is inserted or fully overwritten and marked synced (0). When clientIds is null, existing
        /// links stay as they are; an empty sequence removes every link. The event and its links
        /// are committed together.
        /// </summary>
        public async Task UpsertFromServerAsync(CalendarEvent e, IEnumerable<int>? clientIds = null)
        {
            if (string.IsNullOrWhiteSpace(e.RemoteKey)) return;

            using var c = Conn();
            await c.OpenAsync();

            // If any step throws, the transaction is disposed without a commit, so neither the
            // event nor its links change.
            using var tx = c.BeginTransaction();

            var cmd = c.CreateCommand();
            // A command must be tied to the open transaction explicitly; otherwise
            // Microsoft.Data.Sqlite refuses to run it while the transaction is pending.
            cmd.Transaction = tx;
            // Unlike UpsertAsync, this replaces RemoteId even when the incoming value is NULL,
            // because the server copy is taken as authoritative for every column.
            cmd.CommandText = @"INSERT INTO CalendarEvents (RemoteId, RemoteKey, Title, Description, StartUtc, EndUtc, AllDay, OwnerEmail, UpdatedAt, ReminderMinutes, IsHearing, HearingCaseUid, HearingCourt, SyncStatus)
VALUES ($rid, $rk, $t, $d, $s, $e, $a, $o, $u, $rm, $ih, $hc, $hcourt, 0)
ON CONFLICT(RemoteKey) DO UPDATE SET
    RemoteId = excluded.RemoteId,
    Title = excluded.Title,
    Description = excluded.Description,
    StartUtc = excluded.StartUtc,
    EndUtc = excluded.EndUtc,
    AllDay = excluded.AllDay,
    OwnerEmail = excluded.OwnerEmail,
    UpdatedAt = excluded.UpdatedAt,
    ReminderMinutes = excluded.ReminderMinutes,
    IsHearing = excluded.IsHearing,
    HearingCaseUid = excluded.HearingCaseUid,
    HearingCourt = excluded.HearingCourt,
    SyncStatus = 0;";
            // A C# null is passed as DBNull.Value so the column receives SQL NULL.
            cmd.Parameters.AddWithValue("$rid", (object?)e.RemoteId ?? System.DBNull.Value);
            cmd.Parameters.AddWithValue("$rk", e.RemoteKey);
            cmd.Parameters.AddWithValue("$t", e.Title);
            cmd.Parameters.AddWithValue("$d", e.Description);
            // Converting to UTC first means every stored timestamp has a +00:00 offset, so the
            // same instant always yields the same text, and text order matches time order in
            // GetRangeAsync.
            cmd.Parameters.AddWithValue("$s", e.StartUtc.ToUniversalTime().ToString("O"));
            cmd.Parameters.AddWithValue("$e", e.EndUtc.ToUniversalTime().ToString("O"));
            cmd.Parameters.AddWithValue("$a", e.AllDay ? 1 : 0);
            cmd.Parameters.AddWithValue("$o", e.OwnerEmail);
            cmd.Parameters.AddWithValue("$u", e.UpdatedAt.ToUniversalTime().ToString("O"));
            cmd.Parameters.AddWithValue("$rm", e.ReminderMinutes);
            cmd.Parameters.AddWithValue("$ih", e.IsHearing ? 1 : 0);
            // NOT NULL text columns get an empty string in place of null.
            cmd.Parameters.AddWithValue("$hc", e.HearingCaseUid ?? "");
            cmd.Parameters.AddWithValue("$hcourt", e.HearingCourt ?? "");

            await cmd.ExecuteNonQueryAsync();

            // Only a non-null clientIds replaces the links. The existing links are deleted first,
            // so the result is exactly the given set.
            if (clientIds != null)
            {
                var delCmd = c.CreateCommand();
                delCmd.Transaction = tx;
                delCmd.CommandText = "DELETE FROM CalendarEventClients WHERE EventRemoteKey = $rk;";
                delCmd.Parameters.AddWithValue("$rk", e.RemoteKey);
                await delCmd.ExecuteNonQueryAsync();

                // Duplicate ids are removed here, and INSERT OR IGNORE also skips any pair already
                // in the composite primary key.
                var ids = clientIds.Distinct().ToList();
                if (ids.Count > 0)
                {
                    var ins = c.CreateCommand();
                    ins.Transaction = tx;
                    ins.CommandText = "INSERT OR IGNORE INTO CalendarEventClients (EventRemoteKey, ClientId) VALUES ($rk, $cid);";
                    ins.Parameters.AddWithValue("$rk", e.RemoteKey);
                    // One prepared command is reused, with only $cid changed on each pass of the
                    // loop.
                    var pCid = ins.CreateParameter(); pCid.ParameterName = "$cid"; ins.Parameters.Add(pCid);

                    foreach (var id in ids)
                    {
                        pCid.Value = id;
                        await ins.ExecuteNonQueryAsync();
                    }
                }
            }

            await tx.CommitAsync();
        }

        /// <summary>
        /// Clears the pending flag after a push, and records the server-assigned RemoteId when one
        /// is given. An unknown RemoteKey updates no rows and raises no error.
        /// </summary>
        public async Task MarkAsSyncedAsync(string remoteKey, int? remoteId = null)
        {
            using var c = Conn();
            await c.OpenAsync();
            var cmd = c.CreateCommand();
            if (remoteId.HasValue)
            {
                cmd.CommandText = "UPDATE CalendarEvents SET SyncStatus = 0, RemoteId = $rid WHERE RemoteKey = $rk;";
                cmd.Parameters.AddWithValue("$rid", remoteId.Value);
            }
            else
            {
                cmd.CommandText = "UPDATE CalendarEvents SET SyncStatus = 0 WHERE RemoteKey = $rk;";
            }
            cmd.Parameters.AddWithValue("$rk", remoteKey);
            await cmd.ExecuteNonQueryAsync();
        }

        private static async Task EnsureColumnAsync(SqliteConnection c, string table, string column, string ddl)
        {
            var info = c.CreateCommand();
            info.CommandText = $"PRAGMA table_info({table});";
            using (var r = await info.ExecuteReaderAsync())
            {
                while (await r.ReadAsync())
                {
                    if (string.Equals(r.GetString(1), column, StringComparison.OrdinalIgnoreCase))
                        return;
                }
            }

            var alter = c.CreateCommand();
            alter.CommandText = $"ALTER TABLE {table} ADD COLUMN {ddl};";
            await alter.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Returns the owner's events that overlap the half-open range: start before toUtc and end
        /// after fromUtc. For a range of 10:00–11:00, an event from 09:00 to 10:00 is excluded, and
        /// one from 10:30 to 12:00 is included. Both comparisons are on "O" text, which orders by
        /// time when both sides carry the same offset.
        /// </summary>
        public async Task<List<CalendarEvent>> GetRangeAsync(DateTimeOffset fromUtc, DateTimeOffset toUtc, string ownerEmail)
        {
            using var c = Conn();
            await c.OpenAsync();

            var cmd = c.CreateCommand();
            cmd.CommandText = @"SELECT RemoteKey, Title, Description, StartUtc, EndUtc, AllDay, OwnerEmail, UpdatedAt, ReminderMinutes, IsHearing, HearingCaseUid, HearingCourt, RemoteId, SyncStatus
FROM CalendarEvents
WHERE StartUtc < $to AND EndUtc > $from AND OwnerEmail = $email
ORDER BY StartUtc;";

            // The "O" form puts the larger units first and pads every field to a fixed width, so
            // text comparison follows time order for values with equal offsets.
            cmd.Parameters.AddWithValue("$from", fromUtc.ToString("O"));
            cmd.Parameters.AddWithValue("$to", toUtc.ToString("O"));
            cmd.Parameters.AddWithValue("$email", ownerEmail);

            var list = new List<CalendarEvent>();
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                // Column ordinals follow the SELECT list. RemoteId is the only column that may be
                // NULL, so it alone is checked with IsDBNull.
                list.Add(new CalendarEvent
                {
                    RemoteKey = r.GetString(0),
                    Title = r.GetString(1),
                    Description = r.GetString(2),
                    StartUtc = DateTimeOffset.Parse(r.GetString(3)),
                    EndUtc = DateTimeOffset.Parse(r.GetString(4)),
                    AllDay = r.GetInt32(5) == 1,
                    OwnerEmail = r.GetString(6),
                    UpdatedAt = DateTimeOffset.Parse(r.GetString(7)),
                    ReminderMinutes = r.GetInt32(8),
                    IsHearing = r.GetInt32(9) == 1,
                    HearingCaseUid = r.GetString(10),
                    HearingCourt = r.GetString(11),
                    RemoteId = r.IsDBNull(12) ? null : r.GetInt32(12),
                    SyncStatus = r.GetInt32(13)
                });
            }

            return list;
        }

        /// <summary>
        /// Returns the owner's rows still flagged pending (1), sorted by datetime(UpdatedAt) so the
        /// oldest local change comes first.
        /// </summary>
        public async Task<List<CalendarEvent>> GetUnsyncedAsync(string ownerEmail)
        {
            using var c = Conn();
            await c.OpenAsync();

            var cmd = c.CreateCommand();
            cmd.CommandText = @"SELECT RemoteKey, Title, Description, StartUtc, EndUtc, AllDay, OwnerEmail, UpdatedAt, ReminderMinutes, IsHearing, HearingCaseUid, HearingCourt, RemoteId, SyncStatus
FROM CalendarEvents
WHERE OwnerEmail = $email AND SyncStatus = 1
ORDER BY datetime(UpdatedAt);";
            cmd.Parameters.AddWithValue("$email", ownerEmail);

            var list = new List<CalendarEvent>();
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                list.Add(new CalendarEvent
                {
                    RemoteKey = r.GetString(0),
                    Title = r.GetString(1),
                    Description = r.GetString(2),
                    StartUtc = DateTimeOffset.Parse(r.GetString(3)),
                    EndUtc = DateTimeOffset.Parse(r.GetString(4)),
                    AllDay = r.GetInt32(5) == 1,
                    OwnerEmail = r.GetString(6),
                    UpdatedAt = DateTimeOffset.Parse(r.GetString(7)),
                    ReminderMinutes = r.GetInt32(8),
                    IsHearing = r.GetInt32(9) == 1,
                    HearingCaseUid = r.GetString(10),
                    HearingCourt = r.GetString(11),
                    RemoteId = r.IsDBNull(12) ? null : r.GetInt32(12),
                    SyncStatus = r.GetInt32(13)
                });
            }

            return list;
        }

        /// <summary>
        /// Returns the owner's events that are linked to the client through CalendarEventClients,
        /// with the latest start first. An event without links never appears.
        /// </summary>
        public async Task<List<CalendarEvent>> GetByClientIdAsync(int clientId, string ownerEmail)
        {
            using var c = Conn();
            await c.OpenAsync();

            var cmd = c.CreateCommand();
            cmd.CommandText = @"SELECT e.RemoteKey, e.Title, e.Description, e.StartUtc, e.EndUtc, e.AllDay, e.OwnerEmail, e.UpdatedAt, e.ReminderMinutes, e.IsHearing, e.HearingCaseUid, e.HearingCourt, e.RemoteId, e.SyncStatus
FROM CalendarEvents e
JOIN CalendarEventClients ec ON ec.EventRemoteKey = e.RemoteKey
WHERE ec.ClientId = $clientId
  AND e.OwnerEmail = $email
ORDER BY datetime(e.StartUtc) DESC;";
            cmd.Parameters.AddWithValue("$clientId", clientId);
            cmd.Parameters.AddWithValue("$email", ownerEmail);

            var list = new List<CalendarEvent>();
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                list.Add(new CalendarEvent
                {
                    RemoteKey = r.GetString(0),
                    Title = r.GetString(1),
                    Description = r.GetString(2),
                    StartUtc = DateTimeOffset.Parse(r.GetString(3)),
                    EndUtc = DateTimeOffset.Parse(r.GetString(4)),
                    AllDay = r.GetInt32(5) == 1,
                    OwnerEmail = r.GetString(6),
                    UpdatedAt = DateTimeOffset.Parse(r.GetString(7)),
                    ReminderMinutes = r.GetInt32(8),
                    IsHearing = r.GetInt32(9) == 1,
                    HearingCaseUid = r.GetString(10),
                    HearingCourt = r.GetString(11),
                    RemoteId = r.IsDBNull(12) ? null : r.GetInt32(12),
                    SyncStatus = r.GetInt32(13)
                });
            }

            return list;
        }

        /// <summary>
        /// The comparison is strict, so a row whose UpdatedAt equals sinceUtc is not returned. Rows
        /// stamped with MinValue by the migration never appear here, since no sinceUtc is earlier
        /// than MinValue.
        /// </summary>
        public async Task<List<CalendarEvent>> GetChangedSinceAsync(DateTimeOffset sinceUtc, string ownerEmail)
        {
            using var c = Conn();
            await c.OpenAsync();

            var cmd = c.CreateCommand();
            cmd.CommandText = @"SELECT RemoteKey, Title, Description, StartUtc, EndUtc, AllDay, OwnerEmail, UpdatedAt, ReminderMinutes, IsHearing, HearingCaseUid, HearingCourt, RemoteId, SyncStatus
FROM CalendarEvents
WHERE OwnerEmail = $email AND datetime(UpdatedAt) > datetime($since)
ORDER BY datetime(UpdatedAt);";
            cmd.Parameters.AddWithValue("$email", ownerEmail);
            cmd.Parameters.AddWithValue("$since", sinceUtc.ToString("O"));

            var list = new List<CalendarEvent>();
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                list.Add(new CalendarEvent
                {
                    RemoteKey = r.GetString(0),
                    Title = r.GetString(1),
                    Description = r.GetString(2),
                    StartUtc = DateTimeOffset.Parse(r.GetString(3)),
                    EndUtc = DateTimeOffset.Parse(r.GetString(4)),
                    AllDay = r.GetInt32(5) == 1,
                    OwnerEmail = r.GetString(6),
                    UpdatedAt = DateTimeOffset.Parse(r.GetString(7)),
                    ReminderMinutes = r.GetInt32(8),
                    IsHearing = r.GetInt32(9) == 1,
                    HearingCaseUid = r.GetString(10),
                    HearingCourt = r.GetString(11),
                    RemoteId = r.IsDBNull(12) ? null : r.GetInt32(12),
                    SyncStatus = r.GetInt32(13)
                });
            }

            return list;
        }

        /// <summary>
        /// Uses the same strictly-after UpdatedAt window as GetChangedSinceAsync, applied to the
        /// owner's tombstones.
        /// </summary>
        public async Task<List<CalendarEventTombstone>> GetDeletedSinceAsync(DateTimeOffset sinceUtc, string ownerEmail)
        {
            using var c = Conn();
            await c.OpenAsync();

            var cmd = c.CreateCommand();
            cmd.CommandText = @"SELECT RemoteKey, OwnerEmail, DeletedAt, UpdatedAt
FROM CalendarEventTombstones
WHERE OwnerEmail = $email AND datetime(UpdatedAt) > datetime($since)
ORDER BY datetime(UpdatedAt);";
            cmd.Parameters.AddWithValue("$email", ownerEmail);
            cmd.Parameters.AddWithValue("$since", sinceUtc.ToString("O"));

            var list = new List<CalendarEventTombstone>();
            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                list.Add(new CalendarEventTombstone
                {
                    RemoteKey = r.GetString(0),
                    OwnerEmail = r.GetString(1),
                    DeletedAt = DateTimeOffset.Parse(r.GetString(2)),
                    UpdatedAt = DateTimeOffset.Parse(r.GetString(3))
                });
            }
            return list;
        }

        /// <summary>Local delete with tombstone so other computers can remove the event.</summary>
        public async Task DeleteAsync(string remoteKey)
        {
            // The lookup, the tombstone and both deletes share one transaction, so a failure
            // leaves the event and its links in place and writes no tombstone.
            using var c = Conn();
            await c.OpenAsync();

            using var tx = c.BeginTransaction();

            // The owner must be read before the event row is deleted, because the tombstone stores
            // it and the row is gone afterwards.
            string ownerEmail = "";
            var q = c.CreateCommand();
            q.Transaction = tx;
            q.CommandText = "SELECT OwnerEmail FROM CalendarEvents WHERE RemoteKey = $rk LIMIT 1;";
            q.Parameters.AddWithValue("$rk", remoteKey);
            var ow = await q.ExecuteScalarAsync();
            ownerEmail = ow?.ToString() ?? "";

            var now = DateTimeOffset.UtcNow;

            // When no event matches the key, no owner is found and no tombstone is written. The
            // deletes below still run, which removes any links left for that key.
            if (!string.IsNullOrWhiteSpace(ownerEmail))
            {
                var tomb = c.CreateCommand();
                tomb.Transaction = tx;
                // OR REPLACE lets a repeated delete of the same key overwrite the tombstone with
                // new DeletedAt and UpdatedAt values.
                tomb.CommandText =
    @"INSERT OR REPLACE INTO CalendarEventTombstones (RemoteKey, OwnerEmail, DeletedAt, UpdatedAt)
VALUES ($rk, $email, $d, $u);";
                tomb.Parameters.AddWithValue("$rk", remoteKey);
                tomb.Parameters.AddWithValue("$email", ownerEmail);
                tomb.Parameters.AddWithValue("$d", now.ToString("O"));
                tomb.Parameters.AddWithValue("$u", now.ToString("O"));
                await tomb.ExecuteNonQueryAsync();
            }

            var delEvent = c.CreateCommand();
            delEvent.Transaction = tx;
            // Both DELETE statements run as one batch in a single command, links first and then
            // the event.
            delEvent.CommandText =
    @"DELETE FROM CalendarEventClients WHERE EventRemoteKey = $rk;
DELETE FROM CalendarEvents WHERE RemoteKey = $rk;";
            delEvent.Parameters.AddWithValue("$rk", remoteKey);
            await delEvent.ExecuteNonQueryAsync();

            await tx.CommitAsync();
        }

        /// <summary>
        /// Removes the event and its links without writing a tombstone, so GetDeletedSinceAsync
        /// never reports this removal. The two deletes run in one batch with no explicit
        /// transaction.
        /// </summary>
        public async Task HardDeleteAsync(string remoteKey)
        {
            using var c = Conn();
            await c.OpenAsync();

            var cmd = c.CreateCommand();
            cmd.CommandText =
@"DELETE FROM CalendarEventClients WHERE EventRemoteKey = $rk;
DELETE FROM CalendarEvents WHERE RemoteKey = $rk;";
            cmd.Parameters.AddWithValue("$rk", remoteKey);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Once the tombstone row is removed, GetDeletedSinceAsync no longer returns it. A key with
        /// no tombstone changes nothing.
        /// </summary>
        public async Task ClearTombstoneAsync(string remoteKey)
        {
            using var c = Conn();
            await c.OpenAsync();

            var cmd = c.CreateCommand();
            cmd.CommandText = "DELETE FROM CalendarEventTombstones WHERE RemoteKey = $rk;";
            cmd.Parameters.AddWithValue("$rk", remoteKey);
            await cmd.ExecuteNonQueryAsync();
        }

        // Links
        public async Task SetEventClientsAsync(string eventRemoteKey, IEnumerable<int> clientIds)
        {
            // Replaces the event's links in one transaction but leaves the event row untouched, so
            // UpdatedAt and SyncStatus do not mark the change as pending.
            // SetEventClientsAndTouchAsync does the same replacement and also flags the row.
            using var c = Conn();
            await c.OpenAsync();

            using var tx = c.BeginTransaction();

            var del = c.CreateCommand();
            del.Transaction = tx;
            del.CommandText = "DELETE FROM CalendarEventClients WHERE EventRemoteKey = $rk;";
            del.Parameters.AddWithValue("$rk", eventRemoteKey);
            await del.ExecuteNonQueryAsync();

            // A null clientIds is treated as empty, so the call then removes every link for the
            // event.
            var ids = (clientIds ?? Array.Empty<int>()).Distinct().ToList();
            if (ids.Count > 0)
            {
                var ins = c.CreateCommand();
                ins.Transaction = tx;
                ins.CommandText = "INSERT OR IGNORE INTO CalendarEventClients (EventRemoteKey, ClientId) VALUES ($rk, $cid);";
                ins.Parameters.AddWithValue("$rk", eventRemoteKey);
                var pCid = ins.CreateParameter(); pCid.ParameterName = "$cid"; ins.Parameters.Add(pCid);

                foreach (var id in ids)
                {
                    pCid.Value = id;
                    await ins.ExecuteNonQueryAsync();
                }
            }

            await tx.CommitAsync();
        }

        /// <summary>
        /// Manual local change: update links + bump UpdatedAt so sync will push.
        /// </summary>
        public async Task SetEventClientsAndTouchAsync(string eventRemoteKey, IEnumerable<int> clientIds)
        {
            // A blank key returns without opening a connection.
            if (string.IsNullOrWhiteSpace(eventRemoteKey))
                return;

            using var c = Conn();
            await c.OpenAsync();

            using var tx = c.BeginTransaction();

            // Replace links
            var del = c.CreateCommand();
            del.Transaction = tx;
            del.CommandText = "DELETE FROM CalendarEventClients WHERE EventRemoteKey = $rk;";
            del.Parameters.AddWithValue("$rk", eventRemoteKey);
            await del.ExecuteNonQueryAsync();

            // Same replacement as in SetEventClientsAsync: null becomes empty, and duplicates are
            // dropped before inserting.
            var ids = (clientIds ?? Array.Empty<int>()).Distinct().ToList();
            if (ids.Count > 0)
            {
                var ins = c.CreateCommand();
                ins.Transaction = tx;
                ins.CommandText = "INSERT OR IGNORE INTO CalendarEventClients (EventRemoteKey, ClientId) VALUES ($rk, $cid);";
                ins.Parameters.AddWithValue("$rk", eventRemoteKey);
                var pCid = ins.CreateParameter(); pCid.ParameterName = "$cid"; ins.Parameters.Add(pCid);

                foreach (var id in ids)
                {
                    pCid.Value = id;
                    await ins.ExecuteNonQueryAsync();
                }
            }

            // Bump UpdatedAt so local change becomes newer than server snapshot
            var now = DateTimeOffset.UtcNow;
            // Setting SyncStatus to 1 puts the row in GetUnsyncedAsync, and the new UpdatedAt puts
            // it in GetChangedSinceAsync. If no event has this key, the UPDATE matches no rows,
            // but the new links are still committed.
            var touch = c.CreateCommand();
            touch.Transaction = tx;
            touch.CommandText = "UPDATE CalendarEvents SET UpdatedAt = $now, SyncStatus = 1 WHERE RemoteKey = $rk;";
            touch.Parameters.AddWithValue("$now", now.ToString("O"));
            touch.Parameters.AddWithValue("$rk", eventRemoteKey);
            await touch.ExecuteNonQueryAsync();

            await tx.CommitAsync();
        }

        /// <summary>
        /// Loads the clients of many events with one query. Blank and duplicate keys are dropped,
        /// and an empty key list returns an empty dictionary without opening a connection. An event
        /// with no linked clients gets no entry, so callers should use TryGetValue rather than the
        /// indexer.
        /// </summary>
        public async Task<Dictionary<string, List<Client>>> GetClientsForEventsAsync(IEnumerable<string> eventRemoteKeys)
        {
            var keys = eventRemoteKeys.Where(k => !string.IsNullOrWhiteSpace(k)).Distinct().ToList();
            var dict = new Dictionary<string, List<Client>>();
            if (keys.Count == 0) return dict;

            using var c = Conn();
            await c.OpenAsync();

            // IN ($rk0,$rk1,...)
            var cmd = c.CreateCommand();
            // Each key gets its own parameter, so three keys give "IN ($rk0, $rk1, $rk2)" and key
            // text never enters the SQL string.
            var ps = new List<string>();
            for (int i = 0; i < keys.Count; i++)
            {
                var p = $"$rk{i}";
                ps.Add(p);
                cmd.Parameters.AddWithValue(p, keys[i]);
            }

            cmd.CommandText = @"SELECT ec.EventRemoteKey,
       cl.Id, cl.FirstName, cl.LastName, cl.PhoneNumber, cl.Email
FROM CalendarEventClients ec
JOIN Clients cl ON cl.Id = ec.ClientId
WHERE ec.EventRemoteKey IN (" + string.Join(", ", ps) + @")
ORDER BY ec.EventRemoteKey, cl.LastName, cl.FirstName;";

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                // The first row for a key creates its list. The ORDER BY sorts each event's
                // clients by last name, then first name.
                var key = r.GetString(0);
                if (!dict.TryGetValue(key, out var list))
                {
                    list = new List<Client>();
                    dict[key] = list;
                }

                // The Clients columns are read with GetString, so NULL values in them are not
                // handled here.
                list.Add(new Client
                {
                    Id = r.GetInt32(1),
                    FirstName = r.GetString(2),
                    LastName = r.GetString(3),
                    PhoneNumber = r.GetString(4),
                    Email = r.GetString(5)
                });
            }

            return dict;
        }

        /// <summary>
        /// Same batching as GetClientsForEventsAsync, but returns client Uids, skipping null or
        /// blank ones. The result dictionary looks up event keys ignoring case.
        /// </summary>
        public async Task<Dictionary<string, List<string>>> GetClientUidsForEventsAsync(IEnumerable<string> eventRemoteKeys)
        {
            var keys = eventRemoteKeys.Where(k => !string.IsNullOrWhiteSpace(k)).Distinct().ToList();
            var dict = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            if (keys.Count == 0) return dict;

            using var c = Conn();
            await c.OpenAsync();

            var cmd = c.CreateCommand();
            var ps = new List<string>();
            for (int i = 0; i < keys.Count; i++)
            {
                var p = $"$rk{i}";
                ps.Add(p);
                cmd.Parameters.AddWithValue(p, keys[i]);
            }

            cmd.CommandText = @"SELECT ec.EventRemoteKey, cl.Uid
FROM CalendarEventClients ec
JOIN Clients cl ON cl.Id = ec.ClientId
WHERE ec.EventRemoteKey IN (" + string.Join(", ", ps) + @")
  AND cl.Uid IS NOT NULL
  AND TRIM(cl.Uid) <> ''
ORDER BY ec.EventRemoteKey, cl.Uid;";

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                var key = r.GetString(0);
                if (!dict.TryGetValue(key, out var list))
                {
                    list = new List<string>();
                    dict[key] = list;
                }
                list.Add(r.GetString(1));
            }

            return dict;
        }

        /// <summary>
        /// Resolves client Uids to Clients.Id values in one query. The input is first stripped of
        /// blanks and of duplicates that differ only in case. Uids that match no client are dropped
        /// without error, and the result order follows the database, not the input.
        /// </summary>
        public async Task<List<int>> GetClientIdsByUidsAsync(IEnumerable<string> clientUids)
        {
            var uids = clientUids
                .Where(k => !string.IsNullOrWhiteSpace(k))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            var ids = new List<int>();
            if (uids.Count == 0) return ids;

            using var c = Conn();
            await c.OpenAsync();

            var cmd = c.CreateCommand();
            var ps = new List<string>();
            for (int i = 0; i < uids.Count; i++)
            {
                var p = $"$uid{i}";
                ps.Add(p);
                cmd.Parameters.AddWithValue(p, uids[i]);
            }

            cmd.CommandText = "SELECT Id FROM Clients WHERE Uid IN (" + string.Join(", ", ps) + ");";

            using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                ids.Add(r.GetInt32(0));
            }

            return ids;
        }

        /// <summary>
        /// Returns null for a blank key or when no row matches. Otherwise it maps the row the same
        /// way as the list queries.
        /// </summary>
        public async Task<CalendarEvent?> GetByRemoteKeyAsync(string remoteKey)
        {
            if (string.IsNullOrWhiteSpace(remoteKey))
                return null;

            using var c = Conn();
            await c.OpenAsync();

            var cmd = c.CreateCommand();
            cmd.CommandText = @"SELECT RemoteKey, Title, Description, StartUtc, EndUtc, AllDay, OwnerEmail, UpdatedAt, ReminderMinutes, IsHearing, HearingCaseUid, HearingCourt, RemoteId, SyncStatus
FROM CalendarEvents
WHERE RemoteKey = $rk
LIMIT 1;";
            cmd.Parameters.AddWithValue("$rk", remoteKey);

            using var r = await cmd.ExecuteReaderAsync();
            if (!await r.ReadAsync())
                return null;

            return new CalendarEvent
            {
                RemoteKey = r.GetString(0),
                Title = r.GetString(1),
                Description = r.GetString(2),
                StartUtc = DateTimeOffset.Parse(r.GetString(3)),
                EndUtc = DateTimeOffset.Parse(r.GetString(4)),
                AllDay = r.GetInt32(5) == 1,
                OwnerEmail = r.GetString(6),
                UpdatedAt = DateTimeOffset.Parse(r.GetString(7)),
                ReminderMinutes = r.GetInt32(8),
                IsHearing = r.GetInt32(9) == 1,
                HearingCaseUid = r.GetString(10),
                HearingCourt = r.GetString(11),
                RemoteId = r.IsDBNull(12) ? null : r.GetInt32(12),
                SyncStatus = r.GetInt32(13)
            };
        }

        /// <summary>
        /// Writes a local change. Inserts or overwrites the row by RemoteKey and flags it pending
        /// (1). COALESCE keeps the stored RemoteId when the caller's value is null, so a local edit
        /// does not erase an id recorded by MarkAsSyncedAsync. Links are not changed.
        /// </summary>
        public async Task UpsertAsync(CalendarEvent e)
        {
            using var c = Conn();
            await c.OpenAsync();

            var cmd = c.CreateCommand();
            cmd.CommandText =
@"INSERT INTO CalendarEvents (RemoteId, RemoteKey, Title, Description, StartUtc, EndUtc, AllDay, OwnerEmail, UpdatedAt, ReminderMinutes, IsHearing, HearingCaseUid, HearingCourt, SyncStatus)
VALUES ($rid, $rk, $t, $d, $s, $e, $a, $o, $u, $rm, $ih, $hc, $hcourt, 1)
ON CONFLICT(RemoteKey) DO UPDATE SET
    RemoteId = COALESCE(excluded.RemoteId, RemoteId),
    Title = excluded.Title,
    Description = excluded.Description,
    StartUtc = excluded.StartUtc,
    EndUtc = excluded.EndUtc,
    AllDay = excluded.AllDay,
    OwnerEmail = excluded.OwnerEmail,
    UpdatedAt = excluded.UpdatedAt,
    ReminderMinutes = excluded.ReminderMinutes,
    IsHearing = excluded.IsHearing,
    HearingCaseUid = excluded.HearingCaseUid,
    HearingCourt = excluded.HearingCourt,
    SyncStatus = 1;";

            cmd.Parameters.AddWithValue("$rid", (object?)e.RemoteId ?? System.DBNull.Value);
            cmd.Parameters.AddWithValue("$rk", e.RemoteKey);
            cmd.Parameters.AddWithValue("$t", e.Title);
            cmd.Parameters.AddWithValue("$d", e.Description);
            cmd.Parameters.AddWithValue("$s", e.StartUtc.ToUniversalTime().ToString("O"));
            cmd.Parameters.AddWithValue("$e", e.EndUtc.ToUniversalTime().ToString("O"));
            cmd.Parameters.AddWithValue("$a", e.AllDay ? 1 : 0);
            cmd.Parameters.AddWithValue("$o", e.OwnerEmail);
            // UpdatedAt comes from the caller and is not set to now here; it must be newer than
            // the last sync point for GetChangedSinceAsync to return the row.
            cmd.Parameters.AddWithValue("$u", e.UpdatedAt.ToUniversalTime().ToString("O"));
            cmd.Parameters.AddWithValue("$rm", e.ReminderMinutes);
            cmd.Parameters.AddWithValue("$ih", e.IsHearing ? 1 : 0);
            cmd.Parameters.AddWithValue("$hc", e.HearingCaseUid ?? "");
            cmd.Parameters.AddWithValue("$hcourt", e.HearingCourt ?? "");

            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Holds one row of CalendarEventTombstones, as returned by GetDeletedSinceAsync. DeletedAt
        /// and UpdatedAt both get the same UTC moment when DeleteAsync writes the row.
        /// </summary>
        public sealed class CalendarEventTombstone
        {
            public string RemoteKey { get; set; } = "";
            public string OwnerEmail { get; set; } = "";
            public DateTimeOffset DeletedAt { get; set; }
            public DateTimeOffset UpdatedAt { get; set; }
        }
    }
}
