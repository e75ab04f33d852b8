/*
 * Pushes locally changed case deadlines to the server and pulls back deadlines changed remotely,
 * encrypting each deadline's purpose text before it leaves the device. SyncNowAsync first sends
 * deadlines that have no Uid one at a time through PushSingleUpsertAsync. It then sends the rest
 * in batches of up to 500 operations, and each response both settles local rows and carries remote
 * changes for ApplyRemoteChangesAsync. A per-user server-time cursor limits which remote changes
 * are requested. The cursor advances only when a run finishes without an early return and without
 * any remote change being left unapplied, which the static _remoteChangesSkipped flag tracks
 * across those methods.
 */
using alteNor.Data;
using static alteNor.Helpers.LocalData;
using alteNor.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace alteNor.Helpers;

/// <summary>
/// Sync of deadlines against api/deadlines/* endpoints.
/// 1) Single upsert for each unsynced item with an empty Uid.
/// 2) Batch sync with op=upsert/delete using server-time cursor.
/// 3) Apply remote changes returned by the server.
/// </summary>
internal static class DeadlinesSyncService
{
    private const string SyncEndpoint = "api/deadlines/sync";
    private const string DeadlinesBase = "api/deadlines";
    private const string LastSyncKey = "deadlines_last_sync_server";

    private const int MaxBatchOperations = 500;

    private static CaseFieldEncryptionService? _enc;
    private static bool _remoteChangesSkipped;
    private static CaseFieldEncryptionService GetEnc() => _enc ??= new CaseFieldEncryptionService(App.EncryptionKeyService);

    /// <summary>
    /// Returns quietly, with nothing sent, when there is no repository, no session token or no
    /// usable encryption key. A 401 from either endpoint surfaces as UnauthorizedAccessException.
    /// </summary>
    public static async Task SyncNowAsync(CasesRepository? repo)
    {
        if (repo == null) return;
        var token = SecureSessionStore.GetToken();
        if (string.IsNullOrWhiteSpace(token)) return;

        ApiClient.SetBearer(token);

        var enc = GetEnc();
        if (!enc.CanEncrypt()) return;

        // Every batch in this run sends the same cursor; only the final save moves it forward.
        var since = LoadLastServerSyncCursor();
        // Reset per run because ApplyRemoteChangesAsync may set it during any batch of this run.
        _remoteChangesSkipped = false;
        var unsynced = await repo.GetUnsyncedDeadlinesAsync().ConfigureAwait(false);
        // Case-insensitive so result uuids match local Uids whatever casing the server echoes
        // back.
        var byUid = new Dictionary<string, CaseDeadline>(StringComparer.OrdinalIgnoreCase);
        var ops = new List<SyncOperation>(unsynced.Count);

        foreach (var d in unsynced)
        {
            // A deadline without a Uid has no server identity yet, so it goes through the single
            // PUT path, which assigns one.
            if (string.IsNullOrWhiteSpace(d.Uid))
            {
                await PushSingleUpsertAsync(repo, d, enc).ConfigureAwait(false);
                continue;
            }
            // Deadlines not tied to a case are neither sent nor cleared from the unsynced set.
            if (string.IsNullOrWhiteSpace(d.CaseUid)) continue;
            byUid[d.Uid] = d;
            // Delete operations carry only the uuid; null CaseUuid and Data are dropped from the
            // JSON by JsonOpts.
            if (d.DeletedAt.HasValue)
            {
                ops.Add(new SyncOperation { Op = "delete", Uid = d.Uid });
            }
            else
            {
                ops.Add(new SyncOperation
                {
                    Op = "upsert",
                    Uid = d.Uid,
                    CaseUuid = d.CaseUid.ToLowerInvariant(),
                    Data = BuildPayload(d, enc)
                });
            }
        }

        // Keeps the server_time from the last response that supplied one.
        string? maxServerTime = null;
        var skip = 0;
        // A do-while so one request is sent even with no local operations, which still pulls
        // remote changes since the cursor.
        do
        {
            // Example: 1200 operations go out as slices of 500, 500 and 200, at skip 0, 500 and
            // 1000.
            var slice = ops.Skip(skip).Take(MaxBatchOperations).ToList();
            var body = JsonSerializer.Serialize(
                new SyncRequest { Since = since, Operations = slice },
                JsonOpts);
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var resp = await ApiClient.SyncHttp.PostAsync(SyncEndpoint, content).ConfigureAwait(false);
            // Any other failure status notifies and ends the run without saving the cursor.
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
                throw new UnauthorizedAccessException("Unauthorized (token expired).");

            var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                SyncErrorNotifier.Notify("Deadlines", text);
                return;
            }

            var env = JsonSerializer.Deserialize<SyncEnvelope>(text, JsonOpts);
            if (env is null || !string.Equals(env.Status, "success", StringComparison.OrdinalIgnoreCase) || env.Data is null)
            {
                SyncErrorNotifier.Notify("Deadlines", text);
                return;
            }

            // With several batches, the cursor candidate comes from the latest batch that returned
            // a server time.
            if (env.Data.ServerTime != null) maxServerTime = env.Data.ServerTime;

            // Unknown result statuses are collected so the raw response is reported once per
            // batch, not once per item.
            var hadError = false;
            if (env.Data.Results is { Count: > 0 })
            {
                foreach (var res in env.Data.Results)
                {
                    if (string.IsNullOrWhiteSpace(res.Uid)) continue;
                    // Results for uuids this run did not send are ignored.
                    if (!byUid.TryGetValue(res.Uid, out var local)) continue;
                    // created or updated stores the server id and marks the row synced; deleted or
                    // not_found removes the local row entirely.
                    switch (res.Status)
                    {
                        case "created":
                        case "updated":
                            await repo.MarkDeadlineAsSyncedAsync(local.Id, res.Deadline?.Id).ConfigureAwait(false);
                            break;
                        case "deleted":
                        case "not_found":
                            await repo.HardDeleteDeadlineAsync(local.Id).ConfigureAwait(false);
                            break;
                        // A conflict leaves the local row unsynced, so it is sent again on the
                        // next run.
                        case "conflict":
                            break;
                        default:
                            hadError = true;
                            break;
                    }
                }
            }

            if (env.Data.Changes is { Count: > 0 })
                await ApplyRemoteChangesAsync(repo, enc, env.Data.Changes).ConfigureAwait(false);

            if (hadError) SyncErrorNotifier.Notify("Deadlines", text);

            // Max with 1 lets an empty operations list end after its single request (skip goes
            // from 0 to 1).
            skip += Math.Max(slice.Count, 1);
        }
        while (skip < ops.Count);

        // If a remote change could not be decrypted or applied, the old cursor is kept so the next
        // run asks for the same changes again.
        if (!string.IsNullOrWhiteSpace(maxServerTime) && !_remoteChangesSkipped)
            SaveLastServerSyncCursor(maxServerTime);
    }

    /// <summary>
    /// Gives a deadline its first Uid and creates it on the server with a PUT to that Uid.
    /// </summary>
    private static async Task PushSingleUpsertAsync(CasesRepository repo, CaseDeadline d, CaseFieldEncryptionService enc)
    {
        if (string.IsNullOrWhiteSpace(d.CaseUid))
            return;

        // A deadline deleted before it ever received a Uid is only removed locally.
        if (d.DeletedAt.HasValue)
        {
            await repo.HardDeleteDeadlineAsync(d.Id).ConfigureAwait(false);
            return;
        }

        // The new Uid is stored locally before the request. If the PUT then fails, the row already
        // has a Uid, and any later run that still finds it unsynced sends it through the batch
        // path.
        var newUid = Guid.NewGuid().ToString("D");
        await repo.SetDeadlineUidAsync(d.Id, newUid).ConfigureAwait(false);
        d.Uid = newUid;

        // Errors other than 401 are reported and swallowed so the caller goes on with the
        // remaining deadlines.
        try
        {
            var payload = BuildPayload(d, enc);
            var body = JsonSerializer.Serialize(new SingleUpsertRequest
            {
                CaseUuid = d.CaseUid.ToLowerInvariant(),
                EncryptedBody = payload.EncryptedBody,
                DeadlineAt = payload.DeadlineAt,
                RemindAt = payload.RemindAt
            }, JsonOpts);

            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var putReq = new HttpRequestMessage(HttpMethod.Put, DeadlinesBase + "/" + Uri.EscapeDataString(d.Uid));
            putReq.Headers.Accept.Clear();
            putReq.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            putReq.Content = content;
            using var resp = await ApiClient.Http.SendAsync(putReq).ConfigureAwait(false);

            if (resp.StatusCode == HttpStatusCode.Unauthorized)
                throw new UnauthorizedAccessException("Unauthorized (token expired).");

            var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                SyncErrorNotifier.Notify("Deadlines", text);
                return;
            }

            var parsed = JsonSerializer.Deserialize<UpsertEnvelope>(text, JsonOpts);
            if (parsed?.Status == "success" && parsed.Data?.Deadline != null)
            {
                await repo.MarkDeadlineAsSyncedAsync(d.Id, parsed.Data.Deadline.Id).ConfigureAwait(false);
                return;
            }

            SyncErrorNotifier.Notify("Deadlines", text);
        }
        catch (UnauthorizedAccessException)
        {
            // Rethrown so an expired session aborts the whole sync instead of being reported per
            // item.
            throw;
        }
        catch (Exception ex)
        {
            SyncErrorNotifier.Notify("Deadlines", $"Single upsert {d.Uid} error: {ex.Message}");
        }
    }

    /// <summary>
    /// Writes server-side deadline changes into the local store and updates the shared skip flag
    /// used for the cursor.
    /// </summary>
    private static async Task ApplyRemoteChangesAsync(CasesRepository repo, CaseFieldEncryptionService enc, List<RemoteDeadlineDto> remote)
    {
        // Without a decryption key nothing is applied, and the flag keeps the cursor from moving
        // past these changes.
        if (!enc.CanDecrypt())
        {
            _remoteChangesSkipped = true;
            return;
        }
        var applied = 0;
        var failed = 0;

        foreach (var r in remote)
        {
            // Entries lacking a uuid or case uuid are skipped without setting the flag, so they do
            // not hold the cursor back.
            var remoteUid = (r.Uid ?? "").Trim();
            var remoteCaseUid = (r.CaseUuid ?? "").Trim();
            if (string.IsNullOrWhiteSpace(remoteUid) || string.IsNullOrWhiteSpace(remoteCaseUid)) continue;

            // One undecryptable entry is reported and skipped while the others are still applied.
            var decRes = enc.TryDecrypt(r.EncryptedBody);
            var plain = decRes.value;
            if (!decRes.success)
            {
                failed++;
                _remoteChangesSkipped = true;
                SyncErrorNotifier.Notify("Deadlines", $"Decryption failed for deadline {remoteUid}");
                continue;
            }

            // Missing or unparseable dates fall back: deadline and update time to now, creation
            // time to the update time. Missing reminder and deletion times stay null.
            var deadlineAt = ParseDate(r.DeadlineAt) ?? DateTimeOffset.UtcNow;
            var remindAt = ParseDate(r.RemindAt);
            var updatedAt = ParseDate(r.UpdatedAt) ?? DateTimeOffset.UtcNow;
            var createdAt = ParseDate(r.CreatedAt) ?? updatedAt;
            var deletedAt = ParseDate(r.DeletedAt);

            await repo.UpsertDeadlineFromServerAsync(
                remoteUid,
                remoteCaseUid,
                deadlineAt,
                plain ?? "",
                remindAt,
                createdAt,
                updatedAt,
                deletedAt,
                r.Id).ConfigureAwait(false);
            applied++;
        }
    }

    /// <summary>
    /// Shared by the batch and single paths. Times are sent in UTC round-trip ("O") format, and a
    /// null purpose is encrypted as empty text.
    /// </summary>
    private static DeadlinePayload BuildPayload(CaseDeadline d, CaseFieldEncryptionService enc) => new()
    {
        EncryptedBody = enc.Encrypt(d.Purpose ?? ""),
        DeadlineAt = d.DueAt.ToUniversalTime().ToString("O"),
        RemindAt = d.ReminderAt?.ToUniversalTime().ToString("O")
    };

    /// <summary>
    /// Returns null for null, blank or unparseable input and parses with the current culture.
    /// </summary>
    private static DateTimeOffset? ParseDate(string? s) =>
        DateTimeOffset.TryParse(s, out var dt) ? dt : null;

    /// <summary>
    /// The cursor is stored per user through a scoped key. A missing or blank value yields null, so
    /// no since field is sent.
    /// </summary>
    private static string? LoadLastServerSyncCursor()
    {
        var key = UserDatabase.ScopedKey(LastSyncKey);
        if (LocalSettings.Values.TryGetValue(key, out var v) && v is string s && !string.IsNullOrWhiteSpace(s))
            return s;
        return null;
    }

    private static void SaveLastServerSyncCursor(string serverTime)
    {
        var key = UserDatabase.ScopedKey(LastSyncKey);
        LocalSettings.Values[key] = serverTime;
    }

    private static string Truncate(string s) => s.Length <= MaxBatchOperations ? s : s.Substring(0, MaxBatchOperations) + "...";

    /// <summary>
    /// Reading ignores property-name case, and writing leaves out null properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private sealed class DeadlinePayload
    {
        [JsonPropertyName("encrypted_body")] public string? EncryptedBody { get; set; }
        [JsonPropertyName("deadline_at")] public string? DeadlineAt { get; set; }
        [JsonPropertyName("remind_at")] public string? RemindAt { get; set; }
    }

    /// <summary>
    /// Shape of a server deadline, used both for pulled changes and for the deadline echoed in
    /// results.
    /// </summary>
    private sealed class RemoteDeadlineDto
    {
        [JsonPropertyName("id")] public int? Id { get; set; }
        [JsonPropertyName("uuid")] public string? Uid { get; set; }
        [JsonPropertyName("case_uuid")] public string? CaseUuid { get; set; }
        [JsonPropertyName("encrypted_body")] public string? EncryptedBody { get; set; }
        [JsonPropertyName("deadline_at")] public string? DeadlineAt { get; set; }
        [JsonPropertyName("remind_at")] public string? RemindAt { get; set; }
        [JsonPropertyName("created_at")] public string? CreatedAt { get; set; }
        [JsonPropertyName("updated_at")] public string? UpdatedAt { get; set; }
        [JsonPropertyName("deleted_at")] public string? DeletedAt { get; set; }
    }

    /// <summary>
    /// Batch request body: the cursor plus this slice of operations.
    /// </summary>
    private sealed class SyncRequest
    {
        [JsonPropertyName("since")] public string? Since { get; set; }
        [JsonPropertyName("operations")] public List<SyncOperation> Operations { get; set; } = new();
    }

    /// <summary>
    /// One batch entry, keyed by the deadline's uuid.
    /// </summary>
    private sealed class SyncOperation
    {
        [JsonPropertyName("op")] public string Op { get; set; } = "upsert";
        [JsonPropertyName("uuid")] public string Uid { get; set; } = "";
        [JsonPropertyName("case_uuid")] public string? CaseUuid { get; set; }
        [JsonPropertyName("data")] public DeadlinePayload? Data { get; set; }
        [JsonPropertyName("expected_updated_at")] public string? ExpectedUpdatedAt { get; set; }
    }

    private sealed class SyncEnvelope
    {
        [JsonPropertyName("status")] public string? Status { get; set; }
        [JsonPropertyName("data")] public SyncData? Data { get; set; }
    }

    private sealed class SyncData
    {
        [JsonPropertyName("server_time")] public string? ServerTime { get; set; }
        [JsonPropertyName("results")] public List<SyncResult>? Results { get; set; }
        [JsonPropertyName("changes")] public List<RemoteDeadlineDto>? Changes { get; set; }
    }

    /// <summary>
    /// Per-operation outcome; only Uid, Status and Deadline.Id are read.
    /// </summary>
    private sealed class SyncResult
    {
        [JsonPropertyName("index")] public int Index { get; set; }
        [JsonPropertyName("uuid")] public string? Uid { get; set; }
        [JsonPropertyName("status")] public string? Status { get; set; }
        [JsonPropertyName("code")] public string? Code { get; set; }
        [JsonPropertyName("deadline")] public RemoteDeadlineDto? Deadline { get; set; }
    }

    /// <summary>
    /// Body of the single PUT, which carries the uuid in the URL instead of the body.
    /// </summary>
    private sealed class SingleUpsertRequest
    {
        [JsonPropertyName("case_uuid")] public string? CaseUuid { get; set; }
        [JsonPropertyName("encrypted_body")] public string? EncryptedBody { get; set; }
        [JsonPropertyName("deadline_at")] public string? DeadlineAt { get; set; }
        [JsonPropertyName("remind_at")] public string? RemindAt { get; set; }
    }

    /// <summary>
    /// Response to the single PUT. It counts as a success only with status success and a deadline
    /// present.
    /// </summary>
    private sealed class UpsertEnvelope
    {
        [JsonPropertyName("status")] public string? Status { get; set; }
        [JsonPropertyName("data")] public UpsertData? Data { get; set; }
    }

    private sealed class UpsertData
    {
        [JsonPropertyName("deadline")] public RemoteDeadlineDto? Deadline { get; set; }
    }
}
