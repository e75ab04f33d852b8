/*
 * Stores AI chat conversations and their messages in a local SQLite file, and tracks which rows
 * still need to be uploaded to a server. Every method opens its own connection from the stored
 * path, so the only shared state is the database file. InitializeAsync must have run once before
 * any other call can find its tables. Local writes set SyncStatus to 1; a sync pass reads those
 * rows with the GetUnsynced methods and clears the flag with the MarkSynced methods. Rows coming
 * from the server go through the Upsert methods with the flag already at 0, and soft deletes hide
 * rows from normal reads while keeping them pending.
 */
using Microsoft.Data.Sqlite;
using alteNor.Models;

namespace alteNor.Data;

/// <summary>
/// Keeps no connection between calls: each public method creates, opens and disposes its own, so
/// two calls never share a transaction.
/// </summary>
public sealed class AiHistoryRepository
{
    /// <summary>
    /// File path placed verbatim after Data Source= in every connection string. Nothing here checks
    /// that it exists, and the default Microsoft.Data.Sqlite open mode creates a missing file.
    /// </summary>
    private readonly string _dbPath;

    public AiHistoryRepository(string dbPath)
    {
        _dbPath = dbPath;
    }

    /// <summary>
    /// Returns a fresh, unopened connection; each caller opens it and disposes it with await using.
    /// </summary>
    private SqliteConnection Conn() => new($"Data Source={_dbPath}");

    /// <summary>
    /// Creates both tables and their indexes only if they are absent, so it can run at every
    /// start-up. It does not alter an existing table whose columns differ.
    /// </summary>
    public async Task InitializeAsync()
    {
        await using var c = Conn();
        await c.OpenAsync();
        await using var cmd = c.CreateCommand();
        // One command text holds several statements, which Microsoft.Data.Sqlite runs in order.
        // The Uid indexes are unique but partial: they skip empty strings, so several rows with
        // Uid '' never conflict, while any non-empty duplicate raises a constraint error.
        // IX_AiMessages_Conv matches the filter and sort columns of GetMessagesAsync.
        cmd.CommandText = @"CREATE TABLE IF NOT EXISTS AiConversations (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Uid TEXT NOT NULL,
    RemoteId INTEGER NULL,
    DeletedAt TEXT NULL,
    Title TEXT NOT NULL DEFAULT '',
    EncryptedTitle TEXT NULL,
    Model TEXT NULL,
    Mode TEXT NOT NULL DEFAULT 'chat',
    CreatedAt TEXT NOT NULL,
    UpdatedAt TEXT NOT NULL,
    SyncStatus INTEGER NOT NULL DEFAULT 1
);
CREATE UNIQUE INDEX IF NOT EXISTS IX_AiConversations_Uid
    ON AiConversations (Uid) WHERE Uid IS NOT NULL AND Uid <> '';
CREATE INDEX IF NOT EXISTS IX_AiConversations_Updated ON AiConversations (UpdatedAt);

CREATE TABLE IF NOT EXISTS AiMessages (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Uid TEXT NOT NULL,
    RemoteId INTEGER NULL,
    DeletedAt TEXT NULL,
    ConversationUid TEXT NOT NULL,
    Role TEXT NOT NULL,
    Content TEXT NOT NULL DEFAULT '',
    EncryptedContent TEXT NULL,
    TokensInput INTEGER NULL,
    TokensOutput INTEGER NULL,
    Model TEXT NULL,
    CreatedAt TEXT NOT NULL,
    UpdatedAt TEXT NOT NULL,
    SyncStatus INTEGER NOT NULL DEFAULT 1
);
CREATE UNIQUE INDEX IF NOT EXISTS IX_AiMessages_Uid
    ON AiMessages (Uid) WHERE Uid IS NOT NULL AND Uid <> '';
CREATE INDEX IF NOT EXISTS IX_AiMessages_Conv ON AiMessages (ConversationUid, CreatedAt);
CREATE INDEX IF NOT EXISTS IX_AiMessages_Updated ON AiMessages (UpdatedAt);";
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Stores dates as round-trip 'O' text, which keeps the offset and seven fractional-second
    /// digits. A null date becomes SQL NULL rather than empty text.
    /// </summary>
    private static object DbDate(DateTimeOffset? d) => d.HasValue ? d.Value.ToString("O") : DBNull.Value;
    /// <summary>
    /// Returns null for null, empty or unparsable text instead of throwing. The readers below
    /// substitute the current UTC time when CreatedAt or UpdatedAt cannot be parsed.
    /// </summary>
    private static DateTimeOffset? ParseDate(string? s) => DateTimeOffset.TryParse(s, out var d) ? d : null;

    // CONVERSAZIONI

    public async Task<List<AiConversation>> GetConversationsAsync()
    {
        // Lists only conversations without DeletedAt, newest activity first. SQLite's datetime()
        // turns each stored 'O' string into UTC text before sorting, so rows written with
        // different offsets still order by real time. It also drops sub-second parts, so rows
        // updated within the same second have no defined order.
        await using var c = Conn();
        await c.OpenAsync();
        await using var cmd = c.CreateCommand();
        cmd.CommandText = @"SELECT Id, Uid, RemoteId, DeletedAt, Title, EncryptedTitle, Model, Mode,
       CreatedAt, UpdatedAt, SyncStatus
FROM AiConversations
WHERE DeletedAt IS NULL
ORDER BY datetime(UpdatedAt) DESC;";
        var list = new List<AiConversation>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(ReadConversation(r));
        return list;
    }

    public async Task<AiConversation?> GetConversationByUidAsync(string uid)
    {
        // A blank uid returns null without touching the database. A soft-deleted conversation is
        // also reported as null.
        if (string.IsNullOrWhiteSpace(uid)) return null;
        await using var c = Conn();
        await c.OpenAsync();
        await using var cmd = c.CreateCommand();
        cmd.CommandText = @"SELECT Id, Uid, RemoteId, DeletedAt, Title, EncryptedTitle, Model, Mode,
       CreatedAt, UpdatedAt, SyncStatus
FROM AiConversations
WHERE Uid = $uid AND DeletedAt IS NULL LIMIT 1;";
        cmd.Parameters.AddWithValue("$uid", uid);
        await using var r = await cmd.ExecuteReaderAsync();
        return await r.ReadAsync() ? ReadConversation(r) : null;
    }

    /// <summary>
    /// Fills a blank Uid with a new GUID and a default CreatedAt with the current UTC time, always
    /// stamps UpdatedAt, then inserts with SyncStatus 1 so the row is queued for upload. The
    /// generated Uid, the timestamps and the new Id are all written back onto conv, so the caller
    /// can reference the row afterwards.
    /// </summary>
    public async Task InsertConversationAsync(AiConversation conv)
    {
        if (string.IsNullOrWhiteSpace(conv.Uid))
            conv.Uid = Guid.NewGuid().ToString("D");
        if (conv.CreatedAt == default) conv.CreatedAt = DateTimeOffset.UtcNow;
        conv.UpdatedAt = DateTimeOffset.UtcNow;
        await using var c = Conn();
        await c.OpenAsync();
        await using var cmd = c.CreateCommand();
        // The trailing SELECT last_insert_rowid() runs on the same connection right after the
        // insert, so ExecuteScalarAsync returns the new row's Id. A Uid already present in the
        // table, deleted or not, fails the unique index and throws before Id is set.
        cmd.CommandText = @"INSERT INTO AiConversations (Uid, RemoteId, DeletedAt, Title, EncryptedTitle,
    Model, Mode, CreatedAt, UpdatedAt, SyncStatus)
VALUES ($Uid, $RemoteId, $DeletedAt, $Title, $EncryptedTitle,
    $Model, $Mode, $CreatedAt, $UpdatedAt, 1);
SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$Uid", conv.Uid);
        cmd.Parameters.AddWithValue("$RemoteId", conv.RemoteId ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$DeletedAt", DbDate(conv.DeletedAt));
        cmd.Parameters.AddWithValue("$Title", conv.Title ?? "");
        cmd.Parameters.AddWithValue("$EncryptedTitle", conv.EncryptedTitle ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$Model", conv.Model ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$Mode", conv.Mode ?? "chat");
        cmd.Parameters.AddWithValue("$CreatedAt", conv.CreatedAt.ToString("O"));
        cmd.Parameters.AddWithValue("$UpdatedAt", conv.UpdatedAt.ToString("O"));
        // The 64-bit rowid is narrowed to int, and Convert.ToInt32 throws OverflowException once
        // Ids pass int.MaxValue.
        conv.Id = Convert.ToInt32(await cmd.ExecuteScalarAsync());
    }

    /// <summary>
    /// Rewrites only title, encrypted title, model and mode for the row with conv.Id; Uid,
    /// RemoteId, CreatedAt and DeletedAt stay as stored. SyncStatus goes back to 1 so the edit is
    /// uploaded again, even if the row was already synced. An Id that matches no row changes
    /// nothing and raises no error.
    /// </summary>
    public async Task UpdateConversationAsync(AiConversation conv)
    {
        conv.UpdatedAt = DateTimeOffset.UtcNow;
        await using var c = Conn();
        await c.OpenAsync();
        await using var cmd = c.CreateCommand();
        cmd.CommandText = @"UPDATE AiConversations SET
    Title = $Title,
    EncryptedTitle = $EncryptedTitle,
    Model = $Model,
    Mode = $Mode,
    UpdatedAt = $UpdatedAt,
    SyncStatus = 1
WHERE Id = $Id;";
        cmd.Parameters.AddWithValue("$Id", conv.Id);
        cmd.Parameters.AddWithValue("$Title", conv.Title ?? "");
        cmd.Parameters.AddWithValue("$EncryptedTitle", conv.EncryptedTitle ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$Model", conv.Model ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$Mode", conv.Mode ?? "chat");
        cmd.Parameters.AddWithValue("$UpdatedAt", conv.UpdatedAt.ToString("O"));
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task SoftDeleteConversationAsync(string uid)
    {
        // Deletion is recorded as a timestamp rather than by removing rows, so the pending sync
        // pass can still see it.
        if (string.IsNullOrWhiteSpace(uid)) return;
        var now = DateTimeOffset.UtcNow;
        await using var c = Conn();
        await c.OpenAsync();
        await using var cmd = c.CreateCommand();
        // Both statements share one $now, so the conversation and its messages carry identical
        // deletion and update times and are all queued again. The conversation is restamped even
        // if it was already deleted. Messages deleted earlier keep their original DeletedAt
        // because of the IS NULL filter.
        cmd.CommandText = @"UPDATE AiConversations SET DeletedAt = $now, UpdatedAt = $now, SyncStatus = 1
WHERE Uid = $uid;
UPDATE AiMessages SET DeletedAt = $now, UpdatedAt = $now, SyncStatus = 1
WHERE ConversationUid = $uid AND DeletedAt IS NULL;";
        cmd.Parameters.AddWithValue("$uid", uid);
        cmd.Parameters.AddWithValue("$now", now.ToString("O"));
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Removes the row permanently by local Id without leaving a pending flag, so no record of the
    /// removal remains for upload. There is no foreign key, so messages carrying its Uid stay in
    /// AiMessages.
    /// </summary>
    public async Task HardDeleteConversationAsync(int id)
    {
        await using var c = Conn();
        await c.OpenAsync();
        await using var cmd = c.CreateCommand();
        cmd.CommandText = "DELETE FROM AiConversations WHERE Id = $id;";
        cmd.Parameters.AddWithValue("$id", id);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Returns every pending row, oldest change first, including soft-deleted rows so their
    /// deletion can be pushed.
    /// </summary>
    public async Task<List<AiConversation>> GetUnsyncedConversationsAsync()
    {
        await using var c = Conn();
        await c.OpenAsync();
        await using var cmd = c.CreateCommand();
        cmd.CommandText = @"SELECT Id, Uid, RemoteId, DeletedAt, Title, EncryptedTitle, Model, Mode,
       CreatedAt, UpdatedAt, SyncStatus
FROM AiConversations
WHERE SyncStatus = 1
ORDER BY datetime(UpdatedAt) ASC;";
        var list = new List<AiConversation>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(ReadConversation(r));
        return list;
    }

    /// <summary>
    /// Clears the pending flag for one local row. When the server supplied an id, it is stored as
    /// RemoteId. When remoteId is null, the second SQL form keeps the existing RemoteId instead of
    /// overwriting it with NULL.
    /// </summary>
    public async Task MarkConversationSyncedAsync(int id, int? remoteId)
    {
        await using var c = Conn();
        await c.OpenAsync();
        await using var cmd = c.CreateCommand();
        if (remoteId.HasValue)
        {
            cmd.CommandText = "UPDATE AiConversations SET SyncStatus = 0, RemoteId = $rid WHERE Id = $id;";
            cmd.Parameters.AddWithValue("$rid", remoteId.Value);
        }
        else
        {
            cmd.CommandText = "UPDATE AiConversations SET SyncStatus = 0 WHERE Id = $id;";
        }
        cmd.Parameters.AddWithValue("$id", id);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Applies a server copy of a conversation by matching on Uid; an incoming object with a blank
    /// Uid is ignored.
    /// </summary>
    public async Task UpsertConversationFromServerAsync(AiConversation incoming)
    {
        if (string.IsNullOrWhiteSpace(incoming.Uid)) return;
        await using var c = Conn();
        await c.OpenAsync();
        int? localId = null;
        // The lookup ignores DeletedAt, so a locally soft-deleted row is updated in place rather
        // than inserted a second time, which the unique Uid index would reject.
        await using (var find = c.CreateCommand())
        {
            find.CommandText = "SELECT Id FROM AiConversations WHERE Uid = $uid LIMIT 1;";
            find.Parameters.AddWithValue("$uid", incoming.Uid);
            var obj = await find.ExecuteScalarAsync();
            if (obj != null && obj != DBNull.Value) localId = Convert.ToInt32(obj);
        }
        await using var cmd = c.CreateCommand();
        // Both branches write SyncStatus 0, so server data is never queued back for upload. The
        // update branch overwrites every synced field, including DeletedAt and both timestamps
        // taken verbatim from the server. A pending local edit to the same row is therefore
        // replaced and its flag cleared. Mode is written only on insert, so an existing row keeps
        // its local Mode.
        if (localId == null)
        {
            cmd.CommandText = @"INSERT INTO AiConversations (Uid, RemoteId, DeletedAt, Title, EncryptedTitle,
    Model, Mode, CreatedAt, UpdatedAt, SyncStatus)
VALUES ($Uid, $RemoteId, $DeletedAt, $Title, $EncryptedTitle,
    $Model, $Mode, $CreatedAt, $UpdatedAt, 0);";
        }
        else
        {
            cmd.CommandText = @"UPDATE AiConversations SET
    RemoteId = $RemoteId,
    DeletedAt = $DeletedAt,
    Title = $Title,
    EncryptedTitle = $EncryptedTitle,
    Model = $Model,
    CreatedAt = $CreatedAt,
    UpdatedAt = $UpdatedAt,
    SyncStatus = 0
WHERE Id = $Id;";
            cmd.Parameters.AddWithValue("$Id", localId.Value);
        }
        // Bound once for whichever statement was chosen. incoming.CreatedAt is written as given,
        // so a default value is stored as is rather than replaced by the current time.
        cmd.Parameters.AddWithValue("$Uid", incoming.Uid);
        cmd.Parameters.AddWithValue("$RemoteId", incoming.RemoteId ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$DeletedAt", DbDate(incoming.DeletedAt));
        cmd.Parameters.AddWithValue("$Title", incoming.Title ?? "");
        cmd.Parameters.AddWithValue("$EncryptedTitle", incoming.EncryptedTitle ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$Model", incoming.Model ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$Mode", incoming.Mode ?? "chat");
        cmd.Parameters.AddWithValue("$CreatedAt", incoming.CreatedAt.ToString("O"));
        cmd.Parameters.AddWithValue("$UpdatedAt", incoming.UpdatedAt.ToString("O"));
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Reads columns by ordinal, so every SELECT on AiConversations must keep the order Id, Uid,
    /// RemoteId, DeletedAt, Title, EncryptedTitle, Model, Mode, CreatedAt, UpdatedAt, SyncStatus.
    /// Title and both timestamps are read without null checks because the schema declares them NOT
    /// NULL. A timestamp that fails to parse becomes the current UTC time.
    /// </summary>
    private static AiConversation ReadConversation(SqliteDataReader r) => new()
    {
        Id = r.GetInt32(0),
        Uid = r.GetString(1),
        RemoteId = r.IsDBNull(2) ? null : r.GetInt32(2),
        DeletedAt = ParseDate(r.IsDBNull(3) ? null : r.GetString(3)),
        Title = r.GetString(4),
        EncryptedTitle = r.IsDBNull(5) ? null : r.GetString(5),
        Model = r.IsDBNull(6) ? null : r.GetString(6),
        Mode = r.IsDBNull(7) ? "chat" : r.GetString(7),
        CreatedAt = ParseDate(r.GetString(8)) ?? DateTimeOffset.UtcNow,
        UpdatedAt = ParseDate(r.GetString(9)) ?? DateTimeOffset.UtcNow,
        SyncStatus = r.GetInt32(10)
    };

    // MESSAGGI

    public async Task<List<AiMessage>> GetMessagesAsync(string conversationUid)
    {
        // Returns the live messages of one conversation in creation order. Because datetime()
        // keeps only whole seconds, two messages created in the same second fall back to Id order,
        // and AUTOINCREMENT Ids follow insertion order. An unknown or soft-deleted conversation
        // yields an empty list, since soft deletion also stamps its messages.
        await using var c = Conn();
        await c.OpenAsync();
        await using var cmd = c.CreateCommand();
        cmd.CommandText = @"SELECT Id, Uid, RemoteId, DeletedAt, ConversationUid, Role, Content,
       EncryptedContent, TokensInput, TokensOutput, Model,
       CreatedAt, UpdatedAt, SyncStatus
FROM AiMessages
WHERE ConversationUid = $cuid AND DeletedAt IS NULL
ORDER BY datetime(CreatedAt) ASC, Id ASC;";
        cmd.Parameters.AddWithValue("$cuid", conversationUid);
        var list = new List<AiMessage>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(ReadMessage(r));
        return list;
    }

    /// <summary>
    /// Applies the same defaulting and write-back as InsertConversationAsync. A null
    /// ConversationUid is stored as empty text and a null Role as 'user'. Nothing checks that the
    /// conversation exists.
    /// </summary>
    public async Task InsertMessageAsync(AiMessage m)
    {
        if (string.IsNullOrWhiteSpace(m.Uid))
            m.Uid = Guid.NewGuid().ToString("D");
        if (m.CreatedAt == default) m.CreatedAt = DateTimeOffset.UtcNow;
        m.UpdatedAt = DateTimeOffset.UtcNow;
        await using var c = Conn();
        await c.OpenAsync();
        await using var cmd = c.CreateCommand();
        cmd.CommandText = @"INSERT INTO AiMessages (Uid, RemoteId, DeletedAt, ConversationUid, Role, Content,
    EncryptedContent, TokensInput, TokensOutput, Model, CreatedAt, UpdatedAt, SyncStatus)
VALUES ($Uid, $RemoteId, $DeletedAt, $ConversationUid, $Role, $Content,
    $EncryptedContent, $TokensInput, $TokensOutput, $Model, $CreatedAt, $UpdatedAt, 1);
SELECT last_insert_rowid();";
        cmd.Parameters.AddWithValue("$Uid", m.Uid);
        cmd.Parameters.AddWithValue("$RemoteId", m.RemoteId ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$DeletedAt", DbDate(m.DeletedAt));
        cmd.Parameters.AddWithValue("$ConversationUid", m.ConversationUid ?? "");
        cmd.Parameters.AddWithValue("$Role", m.Role ?? "user");
        cmd.Parameters.AddWithValue("$Content", m.Content ?? "");
        cmd.Parameters.AddWithValue("$EncryptedContent", m.EncryptedContent ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$TokensInput", m.TokensInput ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$TokensOutput", m.TokensOutput ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$Model", m.Model ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$CreatedAt", m.CreatedAt.ToString("O"));
        cmd.Parameters.AddWithValue("$UpdatedAt", m.UpdatedAt.ToString("O"));
        m.Id = Convert.ToInt32(await cmd.ExecuteScalarAsync());
    }

    /// <summary>
    /// Pending messages, oldest change first, including soft-deleted ones so their deletion can be
    /// pushed.
    /// </summary>
    public async Task<List<AiMessage>> GetUnsyncedMessagesAsync()
    {
        await using var c = Conn();
        await c.OpenAsync();
        await using var cmd = c.CreateCommand();
        cmd.CommandText = @"SELECT Id, Uid, RemoteId, DeletedAt, ConversationUid, Role, Content,
       EncryptedContent, TokensInput, TokensOutput, Model,
       CreatedAt, UpdatedAt, SyncStatus
FROM AiMessages
WHERE SyncStatus = 1
ORDER BY datetime(UpdatedAt) ASC;";
        var list = new List<AiMessage>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
            list.Add(ReadMessage(r));
        return list;
    }

    /// <summary>
    /// Same logic as MarkConversationSyncedAsync, applied to AiMessages: a null remoteId leaves the
    /// stored RemoteId untouched.
    /// </summary>
    public async Task MarkMessageSyncedAsync(int id, int? remoteId)
    {
        await using var c = Conn();
        await c.OpenAsync();
        await using var cmd = c.CreateCommand();
        if (remoteId.HasValue)
        {
            cmd.CommandText = "UPDATE AiMessages SET SyncStatus = 0, RemoteId = $rid WHERE Id = $id;";
            cmd.Parameters.AddWithValue("$rid", remoteId.Value);
        }
        else
        {
            cmd.CommandText = "UPDATE AiMessages SET SyncStatus = 0 WHERE Id = $id;";
        }
        cmd.Parameters.AddWithValue("$id", id);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Deletes one message row permanently by local Id and leaves no pending flag for the sync
    /// pass.
    /// </summary>
    public async Task HardDeleteMessageAsync(int id)
    {
        await using var c = Conn();
        await c.OpenAsync();
        await using var cmd = c.CreateCommand();
        cmd.CommandText = "DELETE FROM AiMessages WHERE Id = $id;";
        cmd.Parameters.AddWithValue("$id", id);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Applies a server copy of a message by Uid and ignores blank Uids. Unlike the conversation
    /// upsert, the update branch also rewrites ConversationUid and Role, so a server change can
    /// move a message to another conversation. Both branches store SyncStatus 0, replacing any
    /// pending local edit.
    /// </summary>
    public async Task UpsertMessageFromServerAsync(AiMessage incoming)
    {
        if (string.IsNullOrWhiteSpace(incoming.Uid)) return;
        await using var c = Conn();
        await c.OpenAsync();
        int? localId = null;
        await using (var find = c.CreateCommand())
        {
            find.CommandText = "SELECT Id FROM AiMessages WHERE Uid = $uid LIMIT 1;";
            find.Parameters.AddWithValue("$uid", incoming.Uid);
            var obj = await find.ExecuteScalarAsync();
            if (obj != null && obj != DBNull.Value) localId = Convert.ToInt32(obj);
        }
        await using var cmd = c.CreateCommand();
        if (localId == null)
        {
            cmd.CommandText = @"INSERT INTO AiMessages (Uid, RemoteId, DeletedAt, ConversationUid, Role, Content,
    EncryptedContent, TokensInput, TokensOutput, Model, CreatedAt, UpdatedAt, SyncStatus)
VALUES ($Uid, $RemoteId, $DeletedAt, $ConversationUid, $Role, $Content,
    $EncryptedContent, $TokensInput, $TokensOutput, $Model, $CreatedAt, $UpdatedAt, 0);";
        }
        else
        {
            cmd.CommandText = @"UPDATE AiMessages SET
    RemoteId = $RemoteId,
    DeletedAt = $DeletedAt,
    ConversationUid = $ConversationUid,
    Role = $Role,
    Content = $Content,
    EncryptedContent = $EncryptedContent,
    TokensInput = $TokensInput,
    TokensOutput = $TokensOutput,
    Model = $Model,
    CreatedAt = $CreatedAt,
    UpdatedAt = $UpdatedAt,
    SyncStatus = 0
WHERE Id = $Id;";
            cmd.Parameters.AddWithValue("$Id", localId.Value);
        }
        cmd.Parameters.AddWithValue("$Uid", incoming.Uid);
        cmd.Parameters.AddWithValue("$RemoteId", incoming.RemoteId ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$DeletedAt", DbDate(incoming.DeletedAt));
        cmd.Parameters.AddWithValue("$ConversationUid", incoming.ConversationUid ?? "");
        cmd.Parameters.AddWithValue("$Role", incoming.Role ?? "user");
        cmd.Parameters.AddWithValue("$Content", incoming.Content ?? "");
        cmd.Parameters.AddWithValue("$EncryptedContent", incoming.EncryptedContent ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$TokensInput", incoming.TokensInput ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$TokensOutput", incoming.TokensOutput ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$Model", incoming.Model ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$CreatedAt", incoming.CreatedAt.ToString("O"));
        cmd.Parameters.AddWithValue("$UpdatedAt", incoming.UpdatedAt.ToString("O"));
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Ordinal reader for the 14-column SELECTs in GetMessagesAsync and GetUnsyncedMessagesAsync,
    /// which must both keep this column order. Absent token counts stay null rather than becoming
    /// 0. A timestamp that fails to parse becomes the current UTC time.
    /// </summary>
    private static AiMessage ReadMessage(SqliteDataReader r) => new()
    {
        Id = r.GetInt32(0),
        Uid = r.GetString(1),
        RemoteId = r.IsDBNull(2) ? null : r.GetInt32(2),
        DeletedAt = ParseDate(r.IsDBNull(3) ? null : r.GetString(3)),
        ConversationUid = r.GetString(4),
        Role = r.GetString(5),
        Content = r.GetString(6),
        EncryptedContent = r.IsDBNull(7) ? null : r.GetString(7),
        TokensInput = r.IsDBNull(8) ? null : r.GetInt32(8),
        TokensOutput = r.IsDBNull(9) ? null : r.GetInt32(9),
        Model = r.IsDBNull(10) ? null : r.GetString(10),
        CreatedAt = ParseDate(r.GetString(11)) ?? DateTimeOffset.UtcNow,
        UpdatedAt = ParseDate(r.GetString(12)) ?? DateTimeOffset.UtcNow,
        SyncStatus = r.GetInt32(13)
    };
}
