/*
 * Pushes locally changed AI conversations to the server and pulls server-side changes back in one
 * paged exchange, keeping only the encrypted title and the model on the wire. SyncNowAsync gathers
 * unsynced rows from AiHistoryRepository, turns them into upsert or delete operations, and posts
 * them in batches of at most MaxBatchOperations, each batch also carrying the saved cursor.
 * Per-operation results mark rows synced or purge them, and any returned changes go through
 * ApplyRemoteChangesAsync, which decrypts titles and upserts rows. The server_time cursor in local
 * settings is only advanced after every batch has succeeded, so a failed run repeats the same pull
 * window next time.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using Windows.Storage;
using alteNor.Data;
using alteNor.Models;

namespace alteNor.Helpers
{
    /// <summary>
    /// Sync για τις συνομιλίες ΤΟΥ AI helper.
    ///
    /// Ιδιαιτερότητα: το server είναι "dumb encrypted store" —
    /// κρατά μόνο `encrypted_title` (blob που ο client κρυπτογραφεί με το
    /// κλειδί του χρήστη). Ο τίτλος είναι το μοναδικό πεδίο που
    /// χειριζόμαστε από την πλευρά του client. Τα μηνύματα συζητήσεων ΔΕΝ
    /// συγχρονίζονται — μένουν τοπικά σε κάθε συσκευή.
    /// </summary>
    internal static class AiConversationsSyncService
    {
        private const string SyncEndpoint = "api/ai_conversations/sync";
        private const string Base         = "api/ai_conversations";
        /// <summary>
        /// Settings key for the server_time cursor; it is passed through UserDatabase.ScopedKey on
        /// both load and save so the two always address the same entry.
        /// </summary>
        private const string LastSyncKey  = "ai_conversations_last_sync_server";
        /// <summary>
        /// Upper bound on operations per request; for example 1,200 pending changes go out as three
        /// posts of 500, 500 and 200.
        /// </summary>
        private const int MaxBatchOperations = 500;

        /// <summary>
        /// Created on first use and reused by every later sync call.
        /// </summary>
        private static AiAssistantHistoryEncryptionService? _enc;
        private static AiAssistantHistoryEncryptionService GetEnc()
            => _enc ??= new AiAssistantHistoryEncryptionService(App.EncryptionKeyService);

        // ---- DTOs ----

        private sealed class ConversationPayload
        {
            /// <summary>
            /// Left null when there is no title at all, and because of WhenWritingNull the field is
            /// then omitted from the JSON entirely.
            /// </summary>
            [JsonPropertyName("encrypted_title")] public string? EncryptedTitle { get; set; }
            [JsonPropertyName("model")]            public string? Model          { get; set; }
        }

        private sealed class RemoteDto
        {
            [JsonPropertyName("id")]              public int? Id              { get; set; }
            [JsonPropertyName("uuid")]            public string? Uid           { get; set; }
            [JsonPropertyName("encrypted_title")] public string? EncryptedTitle { get; set; }
            [JsonPropertyName("model")]            public string? Model          { get; set; }
            [JsonPropertyName("created_at")]       public string? CreatedAt      { get; set; }
            [JsonPropertyName("updated_at")]       public string? UpdatedAt      { get; set; }
            [JsonPropertyName("deleted_at")]       public string? DeletedAt      { get; set; }
        }

        private sealed class SyncRequest
        {
            [JsonPropertyName("since")]      public string? Since   { get; set; }
            [JsonPropertyName("operations")] public List<SyncOperation> Operations { get; set; } = new();
        }

        private sealed class SyncOperation
        {
            /// <summary>
            /// Either "upsert" or "delete"; delete operations carry no data object.
            /// </summary>
            [JsonPropertyName("op")]                public string Op { get; set; } = "upsert";
            [JsonPropertyName("uuid")]              public string Uid { get; set; } = "";
            /// <summary>
            /// Nothing in this class sets this, so the field is always omitted from the request.
            /// </summary>
            [JsonPropertyName("expected_updated_at")]
            public string? ExpectedUpdatedAt { get; set; }
            [JsonPropertyName("data")]
            public ConversationPayload? Data { get; set; }
        }

        private sealed class SyncEnvelope
        {
            [JsonPropertyName("status")] public string? Status { get; set; }
            [JsonPropertyName("data")]   public SyncData? Data { get; set; }
        }

        private sealed class SyncData
        {
            [JsonPropertyName("server_time")] public string? ServerTime                  { get; set; }
            [JsonPropertyName("results")]     public List<SyncResult>? Results            { get; set; }
            [JsonPropertyName("changes")]     public List<RemoteDto>? Changes              { get; set; }
        }

        private sealed class SyncResult
        {
            [JsonPropertyName("index")]        public int Index { get; set; }
            [JsonPropertyName("uuid")]          public string? Uid { get; set; }
            [JsonPropertyName("status")]        public string? Status { get; set; }
            [JsonPropertyName("code")]          public string? Code { get; set; }
            [JsonPropertyName("conversation")] public RemoteDto? Conversation { get; set; }
        }

        /// <summary>
        /// Case-insensitive reading tolerates casing differences in server fields; null members are
        /// dropped when writing, which also drops "since" on a first sync with no cursor.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new()
        {
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };

        // ---- Public API ----

        public static async Task SyncNowAsync(AiHistoryRepository repo)
        {
            // All of these guards return silently without touching the cursor, so a missing
            // repository, token or key simply defers the sync.
            if (repo is null) return;

            // Bearer πρέπει να είναι ενεργό όπως όλα τα άλλα sync services.
            var token = SecureSessionStore.GetToken();
            if (string.IsNullOrWhiteSpace(token)) return;
            ApiClient.SetBearer(token);

            var enc = GetEnc();
            if (!enc.CanEncrypt()) return; // χωρίς κλειδί κρυπτογράφησης δεν επιχειρούμε

            // Null when no cursor is stored or it is blank.
            var cursor = LoadCursor();

            var unsynced = await repo.GetUnsyncedConversationsAsync().ConfigureAwait(false);
            // Lets server results, which are keyed by uuid, be matched back to local rows
            // regardless of letter case; if two rows share a uuid both operations are sent but
            // results resolve to the later row.
            var uidMap = new Dictionary<string, AiConversation>(StringComparer.OrdinalIgnoreCase);
            var allOps = new List<SyncOperation>(unsynced.Count);
            foreach (var conv in unsynced)
            {
                // Rows without a uuid cannot be addressed on the server, so they are neither sent
                // nor tracked.
                if (string.IsNullOrWhiteSpace(conv.Uid)) continue;
                uidMap[conv.Uid] = conv;
                if (conv.DeletedAt.HasValue)
                    allOps.Add(new SyncOperation { Op = "delete", Uid = conv.Uid });
                else
                    allOps.Add(new SyncOperation { Op = "upsert", Uid = conv.Uid, Data = BuildPayload(conv, enc) });
            }

            var lastServer = (string?)null;
            var offset = 0;
            // A do-while so at least one request is made even with no local changes; that request
            // still pulls remote changes since the cursor.
            do
            {
                var batch = allOps.Skip(offset).Take(MaxBatchOperations).ToList();
                // Every batch sends the cursor loaded at the start, not the server_time from the
                // previous batch.
                var req = new SyncRequest { Since = cursor, Operations = batch };
                var json = JsonSerializer.Serialize(req, JsonOpts);

                using var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                using var resp = await ApiClient.SyncHttp.PostAsync(SyncEndpoint, content).ConfigureAwait(false);
                // Expired sessions surface as an exception to the caller instead of going through
                // the error notifier.
                if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    throw new UnauthorizedAccessException("Unauthorized (token expired).");

                var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                {
                    SyncErrorNotifier.Notify("AiConversations", body);
                    // Earlier batches in this run have already marked or purged their rows
                    // locally; only the cursor is held back.
                    return; // transport-level failure — don't advance cursor
                }

                var env = JsonSerializer.Deserialize<SyncEnvelope>(body, JsonOpts);
                if (env is null || !string.Equals(env.Status, "success", StringComparison.OrdinalIgnoreCase) || env.Data is null)
                {
                    SyncErrorNotifier.Notify("AiConversations", body);
                    return; // logical failure — don't advance cursor
                }

                // Keeps the latest non-null server_time across batches; it is saved once after the
                // loop.
                lastServer = env.Data.ServerTime ?? lastServer;

                var hadErrors = false;
                foreach (var r in env.Data.Results ?? new())
                {
                    if (string.IsNullOrWhiteSpace(r.Uid)) continue;
                    // Results for uuids not sent in this run are ignored.
                    if (!uidMap.TryGetValue(r.Uid, out var localConv)) continue;
                    switch (r.Status)
                    {
                        case "created":
                        case "updated":
                            // Passes the server's numeric id, which may be null if the response
                            // omitted the conversation.
                            await repo.MarkConversationSyncedAsync(localConv.Id, r.Conversation?.Id).ConfigureAwait(false);
                            break;
                        case "deleted":
                        case "not_found":
                            // Server no longer has this — safe to purge locally.
                            await repo.HardDeleteConversationAsync(localConv.Id).ConfigureAwait(false);
                            break;
                        // A conflict leaves the local row unmarked and does not count as an error.
                        case "conflict":
                            break;
                        // Any other status, including a missing one, triggers a notification with
                        // the raw body after the batch is processed.
                        default:
                            hadErrors = true;
                            break;
                    }
                }

                if (env.Data.Changes is { Count: > 0 })
                    await ApplyRemoteChangesAsync(repo, enc, env.Data.Changes).ConfigureAwait(false);

                if (hadErrors) SyncErrorNotifier.Notify("AiConversations", body);

                // Math.Max guarantees progress: with zero operations the offset becomes 1 and the
                // loop ends after the single pull request.
                offset += Math.Max(batch.Count, 1);
            }
            while (offset < allOps.Count);

            // Only reached when no batch returned early.
            if (!string.IsNullOrWhiteSpace(lastServer))
                SaveCursor(lastServer);
        }

        /// <summary>
        /// Rebuilds a local conversation from each server record and upserts it; rows with a blank
        /// uuid are skipped.
        /// </summary>
        private static async Task ApplyRemoteChangesAsync(AiHistoryRepository repo, AiAssistantHistoryEncryptionService enc, List<RemoteDto> remote)
        {
            var canDecrypt = enc.CanDecrypt();
            var applied = 0;
            var failed = 0;
            foreach (var r in remote)
            {
                var uid = (r.Uid ?? "").Trim();
                if (string.IsNullOrWhiteSpace(uid)) continue;

                // Prefer the server's clock for created/updated/deleted
                // so every device converges to the same logical timeline.
                var createdAt = ParseDate(r.CreatedAt) ?? DateTimeOffset.UtcNow;
                var updatedAt = ParseDate(r.UpdatedAt) ?? DateTimeOffset.UtcNow;
                // Stays null when the server sends no deleted_at or an unparseable one, which
                // leaves the row undeleted.
                var deletedAt = ParseDate(r.DeletedAt);

                // The title stays empty when no encrypted title exists, when no decryption key is
                // available or when decryption fails, but EncryptedTitle is still stored so it can
                // be decrypted later.
                var title = "";
                if (!string.IsNullOrWhiteSpace(r.EncryptedTitle))
                {
                    if (canDecrypt)
                    {
                        var (plain, ok) = enc.TryDecrypt(r.EncryptedTitle);
                        if (ok && plain is not null) { title = plain; }
                        else { failed++; }
                    }
                }

                var conv = new AiConversation
                {
                    Uid = uid,
                    RemoteId = r.Id,
                    Title = title,
                    EncryptedTitle = r.EncryptedTitle,
                    Model = r.Model,
                    CreatedAt = createdAt,
                    UpdatedAt = updatedAt,
                    DeletedAt = deletedAt,
                };

                await repo.UpsertConversationFromServerAsync(conv).ConfigureAwait(false);
                applied++;
            }
        }

        /// <summary>
        /// An existing encrypted blob is sent as-is; otherwise the plain title is encrypted now,
        /// and an empty title with no blob yields null so the field is omitted.
        /// </summary>
        private static ConversationPayload BuildPayload(AiConversation c, AiAssistantHistoryEncryptionService enc)
            => new()
            {
                EncryptedTitle = (string.IsNullOrEmpty(c.Title) && c.EncryptedTitle == null) ? null : (c.EncryptedTitle ?? enc.Encrypt(c.Title)),
                Model = c.Model,
            };

        /// <summary>
        /// Returns null for null, empty or malformed input because TryParse fails on all of them.
        /// </summary>
        private static DateTimeOffset? ParseDate(string? s)
            => DateTimeOffset.TryParse(s, out var v) ? v : null;

        /// <summary>
        /// Ignores non-string or blank stored values, treating them as no cursor.
        /// </summary>
        private static string? LoadCursor()
        {
            var key = UserDatabase.ScopedKey(LastSyncKey);
            if (LocalData.LocalSettings.Values.TryGetValue(key, out var raw) &&
                raw is string str && !string.IsNullOrWhiteSpace(str))
                return str;
            return null;
        }

        private static void SaveCursor(string serverTime)
            => LocalData.LocalSettings.Values[UserDatabase.ScopedKey(LastSyncKey)] = serverTime;

        private static string Truncate(string s) => s.Length <= 500 ? s : s[..500] + "...";
    }
}
