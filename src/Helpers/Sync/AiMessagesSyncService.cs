/*
 * Uploads unsynced local AI messages in batches, then applies the server's per-message results and
 * remote changes to the repository. SyncNowAsync builds one operation per message: a delete for
 * soft-deleted rows, otherwise an upsert whose payload from BuildPayload carries only ciphertext.
 * It posts the operations in chunks of MaxBatchOperations with the stored cursor and maps each
 * result back through a Uid lookup. Returned changes go to ApplyRemoteChangesAsync. The cursor is
 * saved from the server time only after the loop finishes; an early return or exception leaves it
 * unchanged, though results already applied stay applied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using alteNor.Data;
using alteNor.Models;

namespace alteNor.Helpers;

/// <summary>
/// Uploads local AI Assistant messages to api/ai_messages/sync and applies the changes the server
/// returns. Message content is only ever sent as ciphertext.
/// </summary>
internal static class AiMessagesSyncService
{
    private const string SyncEndpoint = "api/ai_messages/sync";
    private const string LastSyncKey = "ai_messages_last_sync_server";
    /// <summary>
    /// Upper bound on operations per request; for example, 1,200 pending messages go out as batches
    /// of 500, 500 and 200.
    /// </summary>
    private const int MaxBatchOperations = 500;

    private static AiAssistantHistoryEncryptionService? _enc;
    /// <summary>
    /// Created on first use and reused for every later sync.
    /// </summary>
    private static AiAssistantHistoryEncryptionService GetEnc()
        => _enc ??= new AiAssistantHistoryEncryptionService(App.EncryptionKeyService);

    public static async Task SyncNowAsync(AiHistoryRepository? repo)
    {
        if (repo is null) return;
        var token = SecureSessionStore.GetToken();
        if (string.IsNullOrWhiteSpace(token)) return;

        ApiClient.SetBearer(token);

        var enc = GetEnc();
        // Returning here also skips the download side, since remote changes only arrive in a sync
        // response.
        if (!enc.CanEncrypt()) return; // wrong/missing key, hold upload

        // Null on the first sync; the same cursor is sent with every batch of this run.
        var cursor = LoadCursor();
        var items = await repo.GetUnsyncedMessagesAsync().ConfigureAwait(false);

        // Case-insensitive, so a result uid that differs only in letter case still finds its local
        // message; a repeated Uid keeps the last message, while both operations are still sent.
        var byUid = new Dictionary<string, AiMessage>(StringComparer.OrdinalIgnoreCase);
        var allOps = new List<SyncOperation>(items.Count);
        foreach (var m in items)
        {
            // Messages without a Uid or conversation are never sent and stay unsynced.
            if (string.IsNullOrWhiteSpace(m.Uid) || string.IsNullOrWhiteSpace(m.ConversationUid)) continue;
            byUid[m.Uid] = m;
            if (m.DeletedAt.HasValue)
            {
                // Delete operations carry no conversation or data; JsonOpts drops those nulls from
                // the JSON.
                allOps.Add(new SyncOperation { Op = "delete", Uid = m.Uid });
            }
            else
            {
                // The conversation id is lowercased before sending.
                allOps.Add(new SyncOperation
                {
                    Op = "upsert",
                    Uid = m.Uid,
                    ConversationUuid = m.ConversationUid.ToLowerInvariant(),
                    Data = BuildPayload(m, enc),
                });
            }
        }

        string? serverTime = null;
        var start = 0;
        // A do-while sends one request even with no pending operations, so the empty batch still
        // fetches remote changes since the cursor; start then goes from 0 to 1, which ends the
        // loop.
        do
        {
            var batch = allOps.Skip(start).Take(MaxBatchOperations).ToList();
            var bodyObj = new SyncRequest
            {
                Since = cursor,
                Operations = batch,
            };
            var json = JsonSerializer.Serialize(bodyObj, JsonOpts);
            var content = new StringContent(json, Encoding.UTF8, "application/json");

            try
            {
                using var resp = await ApiClient.SyncHttp.PostAsync(SyncEndpoint, content).ConfigureAwait(false);
                // A 401 throws out of the method; the finally block still disposes the content,
                // and the cursor is not saved.
                if (resp.StatusCode == HttpStatusCode.Unauthorized)
                    throw new UnauthorizedAccessException("Unauthorized (token expired).");

                var raw = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                // Any other failure status reports the raw body and stops; earlier batches stay
                // applied but the cursor does not advance.
                if (!resp.IsSuccessStatusCode)
                {
                    SyncErrorNotifier.Notify("AiMessages", raw);
                    return;
                }
                var envelope = JsonSerializer.Deserialize<SyncEnvelope>(raw, JsonOpts);
                if (envelope == null || !string.Equals(envelope.Status, "success", StringComparison.OrdinalIgnoreCase)
                    || envelope.Data == null)
                {
                    SyncErrorNotifier.Notify("AiMessages", raw);
                    return;
                }
                // Keeps the last non-null server time seen across batches.
                serverTime = envelope.Data.ServerTime ?? serverTime;

                var hadConflict = false;
                if (envelope.Data.Results != null && envelope.Data.Results.Count > 0)
                {
                    foreach (var r in envelope.Data.Results)
                    {
                        if (string.IsNullOrWhiteSpace(r.Uid)) continue;
                        // Results for uids not in this upload are ignored.
                        if (!byUid.TryGetValue(r.Uid, out var localMsg)) continue;

                        switch (r.Status)
                        {
                            case "created":
                            case "updated":
                                // Passes the server-side message id, or null when the result
                                // carries no message.
                                await repo.MarkMessageSyncedAsync(localMsg.Id, r.Message?.Id).ConfigureAwait(false);
                                break;
                            case "deleted":
                            case "not_found":
                                // Both deleted and not_found remove the local row outright.
                                await repo.HardDeleteMessageAsync(localMsg.Id).ConfigureAwait(false);
                                break;
                            case "conflict":
                                break;
                            // Any other status, including null, flags the response for one error
                            // report after the batch is processed.
                            default:
                                hadConflict = true;
                                break;
                        }
                    }
                }

                if (envelope.Data.Changes != null && envelope.Data.Changes.Count > 0)
                {
                    await ApplyRemoteChangesAsync(repo, enc, envelope.Data.Changes).ConfigureAwait(false);
                }

                if (hadConflict)
                    SyncErrorNotifier.Notify("AiMessages", raw);

                // Math.Max keeps the loop advancing when the batch is empty.
                start += Math.Max(batch.Count, 1);
            }
            finally
            {
                content.Dispose();
            }
        }
        while (start < allOps.Count);

        if (!string.IsNullOrWhiteSpace(serverTime))
            SaveCursor(serverTime!);
    }

    private static async Task ApplyRemoteChangesAsync(
        AiHistoryRepository repo,
        AiAssistantHistoryEncryptionService enc,
        List<RemoteDto> remote)
    {
        // Checked once per call; when false, every message is stored with empty Content and its
        // ciphertext kept.
        var canDecrypt = enc.CanDecrypt();
        var applied = 0;
        var failed = 0;

        foreach (var dto in remote)
        {
            var uid = (dto.Uid ?? "").Trim();
            var convUid = (dto.ConversationUuid ?? "").Trim();
            if (string.IsNullOrWhiteSpace(uid) || string.IsNullOrWhiteSpace(convUid)) continue;

            // Stays empty when there is no ciphertext or decryption fails, so Content is never
            // null.
            string decrypted = "";
            if (!string.IsNullOrWhiteSpace(dto.EncryptedContent) && canDecrypt)
            {
                var (plain, ok) = enc.TryDecrypt(dto.EncryptedContent);
                if (ok && plain != null) decrypted = plain;
                else failed++;
            }

            // A missing role defaults to user, and missing or unparseable created and updated
            // dates default to the current time; an unparseable DeletedAt stays null.
            var model = new AiMessage
            {
                Uid = uid,
                RemoteId = dto.Id,
                ConversationUid = convUid,
                Role = dto.Role ?? "user",
                Content = decrypted,
                EncryptedContent = dto.EncryptedContent,
                TokensInput = dto.TokensInput,
                TokensOutput = dto.TokensOutput,
                Model = dto.Model,
                CreatedAt = ParseDate(dto.CreatedAt) ?? DateTimeOffset.UtcNow,
                UpdatedAt = ParseDate(dto.UpdatedAt) ?? DateTimeOffset.UtcNow,
                DeletedAt = ParseDate(dto.DeletedAt),
            };
            await repo.UpsertMessageFromServerAsync(model).ConfigureAwait(false);
            applied++;
        }
    }

    private static MessagePayload BuildPayload(AiMessage m, AiAssistantHistoryEncryptionService enc)
    {
        // Reuses stored ciphertext when present; otherwise encrypts Content, treating null as an
        // empty string.
        return new MessagePayload
        {
            Role = m.Role,
            EncryptedContent = m.EncryptedContent ?? enc.Encrypt(m.Content ?? ""),
            TokensInput = m.TokensInput,
            TokensOutput = m.TokensOutput,
            Model = m.Model,
        };
    }

    private static DateTimeOffset? ParseDate(string? s)
    {
        // Uses DateTimeOffset.TryParse with the current culture; null, empty or unparseable input
        // gives null.
        return DateTimeOffset.TryParse(s, out var dt) ? dt : null;
    }

    private static string? LoadCursor()
    {
        // Load and save both pass the key through UserDatabase.ScopedKey, so they read and write
        // the same derived key.
        var scoped = UserDatabase.ScopedKey(LastSyncKey);
        // A missing, non-string or blank value yields null, which JsonOpts then omits from the
        // request.
        if (LocalData.LocalSettings.Values.TryGetValue(scoped, out var o)
            && o is string s && !string.IsNullOrWhiteSpace(s))
            return s;
        return null;
    }

    private static void SaveCursor(string serverTime)
    {
        var scoped = UserDatabase.ScopedKey(LastSyncKey);
        LocalData.LocalSettings.Values[scoped] = serverTime;
    }

    /// <summary>
    /// Reading ignores property-name case; null properties are left out when writing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private static string Truncate(string s) => s.Length <= 500 ? s : s[..500] + "...";

    // ---------------- sync payload types ----------------
    private sealed class MessagePayload
    {
        [JsonPropertyName("role")] public string? Role { get; set; }
        [JsonPropertyName("encrypted_content")] public string? EncryptedContent { get; set; }
        [JsonPropertyName("tokens_input")] public int? TokensInput { get; set; }
        [JsonPropertyName("tokens_output")] public int? TokensOutput { get; set; }
        [JsonPropertyName("model")] public string? Model { get; set; }
    }

    /// <summary>
    /// One message as the server returns it, either in changes or inside a result; dates arrive as
    /// strings and go through ParseDate.
    /// </summary>
    private sealed class RemoteDto
    {
        [JsonPropertyName("id")] public int? Id { get; set; }
        [JsonPropertyName("uuid")] public string? Uid { get; set; }
        [JsonPropertyName("conversation_uuid")] public string? ConversationUuid { get; set; }
        [JsonPropertyName("role")] public string? Role { get; set; }
        [JsonPropertyName("encrypted_content")] public string? EncryptedContent { get; set; }
        [JsonPropertyName("tokens_input")] public int? TokensInput { get; set; }
        [JsonPropertyName("tokens_output")] public int? TokensOutput { get; set; }
        [JsonPropertyName("model")] public string? Model { get; set; }
        [JsonPropertyName("created_at")] public string? CreatedAt { get; set; }
        [JsonPropertyName("updated_at")] public string? UpdatedAt { get; set; }
        [JsonPropertyName("deleted_at")] public string? DeletedAt { get; set; }
    }

    private sealed class SyncRequest
    {
        [JsonPropertyName("since")] public string? Since { get; set; }
        [JsonPropertyName("operations")] public List<SyncOperation> Operations { get; set; } = new();
    }

    private sealed class SyncOperation
    {
        [JsonPropertyName("op")] public string Op { get; set; } = "upsert";
        [JsonPropertyName("uuid")] public string Uid { get; set; } = "";
        [JsonPropertyName("conversation_uuid")] public string? ConversationUuid { get; set; }
        [JsonPropertyName("data")] public MessagePayload? Data { get; set; }
        [JsonPropertyName("expected_updated_at")] public string? ExpectedUpdatedAt { get; set; }
    }

    private sealed class SyncEnvelope
    {
        [JsonPropertyName("status")] public string? Status { get; set; }
        [JsonPropertyName("data")] public SyncData? Data { get; set; }
    }

    /// <summary>
    /// ServerTime becomes the next cursor once all batches finish.
    /// </summary>
    private sealed class SyncData
    {
        [JsonPropertyName("server_time")] public string? ServerTime { get; set; }
        [JsonPropertyName("results")] public List<SyncResult>? Results { get; set; }
        [JsonPropertyName("changes")] public List<RemoteDto>? Changes { get; set; }
    }

    private sealed class SyncResult
    {
        [JsonPropertyName("index")] public int Index { get; set; }
        [JsonPropertyName("uuid")] public string? Uid { get; set; }
        [JsonPropertyName("status")] public string? Status { get; set; }
        [JsonPropertyName("code")] public string? Code { get; set; }
        [JsonPropertyName("message")] public RemoteDto? Message { get; set; }
    }
}
