/*
 * Two-way sync of locally stored samples with the server, with field values encrypted before
 * upload and decrypted on download. SyncNowAsync collects unsynced local rows. Rows without a uid
 * get a fresh one and go through PushSingleUpsertAsync. The rest are posted in batches to the sync
 * endpoint together with the stored server-time cursor. Each batch reply carries per-operation
 * results, which update or remove local rows, and remote changes, which ApplyRemoteChangesAsync
 * decrypts and writes through the repository. The cursor is advanced only when every batch got a
 * success reply and no remote change was skipped.
 */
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
using alteNor.Data;
using alteNor.Models;

namespace alteNor.Helpers
{
    internal static class SamplesSyncService
    {
        private const string SyncEndpoint = "api/samples/sync";
        private const string SamplesBase = "api/samples";
        private const string LastSyncKey = "samples_last_sync_server";
        /// <summary>
        /// Upper bound on operations per sync request; for example 1200 pending operations go out
        /// as batches of 500, 500 and 200.
        /// </summary>
        private const int MaxBatchOperations = 500;

        /// <summary>
        /// Reading ignores property-name casing. Null properties are left out when writing, so a
        /// first sync sends no "since", a delete operation sends no "data", and a payload without a
        /// uid sends no "uuid".
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new()
        {
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        /// <summary>
        /// Upload body for one sample; BuildPayload fills title and body with encrypted text, not
        /// plain text.
        /// </summary>
        private sealed class SamplePayload
        {
            [JsonPropertyName("uuid")] public string? Uid { get; set; }
            [JsonPropertyName("title")] public string? Title { get; set; }
            [JsonPropertyName("body_rtf")] public string? BodyRtf { get; set; }
        }

        /// <summary>
        /// A sample as the server sends it: dates stay strings until ParseDate reads them, and
        /// title and body arrive encrypted.
        /// </summary>
        private sealed class RemoteSampleDto
        {
            [JsonPropertyName("id")] public int? Id { get; set; }
            [JsonPropertyName("uuid")] public string? Uid { get; set; }
            [JsonPropertyName("title")] public string? Title { get; set; }
            [JsonPropertyName("body_rtf")] public string? BodyRtf { get; set; }
            [JsonPropertyName("created_at")] public string? CreatedAt { get; set; }
            [JsonPropertyName("updated_at")] public string? UpdatedAt { get; set; }
            [JsonPropertyName("deleted_at")] public string? DeletedAt { get; set; }
        }

        private sealed class SyncRequest
        {
            [JsonPropertyName("since")] public string? Since { get; set; }
            [JsonPropertyName("operations")] public List<SyncOperation> Operations { get; set; } = new();
        }

        /// <summary>
        /// One entry in a batch, built in SyncNowAsync as either "upsert" with data or "delete"
        /// with only the uid; ExpectedUpdatedAt is not set anywhere here, so it is omitted when
        /// serialized.
        /// </summary>
        private sealed class SyncOperation
        {
            [JsonPropertyName("op")] public string Op { get; set; } = "upsert";
            [JsonPropertyName("uuid")] public string Uid { get; set; } = "";
            [JsonPropertyName("expected_updated_at")] public string? ExpectedUpdatedAt { get; set; }
            [JsonPropertyName("data")] public SamplePayload? Data { get; set; }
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
            [JsonPropertyName("changes")] public List<RemoteSampleDto>? Changes { get; set; }
        }

        /// <summary>
        /// Per-operation outcome, matched back to local rows by uid rather than by index.
        /// </summary>
        private sealed class SyncResult
        {
            [JsonPropertyName("index")] public int Index { get; set; }
            [JsonPropertyName("uuid")] public string? Uid { get; set; }
            [JsonPropertyName("status")] public string? Status { get; set; }
            [JsonPropertyName("code")] public string? Code { get; set; }
            [JsonPropertyName("sample")] public RemoteSampleDto? Sample { get; set; }
        }

        private sealed class UpsertEnvelope
        {
            [JsonPropertyName("status")] public string? Status { get; set; }
            [JsonPropertyName("data")] public UpsertData? Data { get; set; }
        }

        private sealed class UpsertData
        {
            [JsonPropertyName("sample")] public RemoteSampleDto? Sample { get; set; }
        }

        /// <summary>
        /// Created on first use by GetEnc and reused by every later sync.
        /// </summary>
        private static SampleFieldEncryptionService? _enc;

        /// <summary>
        /// Set by ApplyRemoteChangesAsync when it leaves a remote change unapplied. SyncNowAsync
        /// resets it at the start of each run and will not save the cursor while it is set, so the
        /// same changes are requested again next time.
        /// </summary>
        private static bool _remoteChangesSkipped;

        private static SampleFieldEncryptionService GetEnc() => _enc ??= new SampleFieldEncryptionService(App.EncryptionKeyService);

        /// <summary>
        /// Builds the full upload body with the encryption service.
        /// </summary>
        private static SamplePayload BuildPayload(Prototype p, SampleFieldEncryptionService enc) => new()
        {
            Uid = string.IsNullOrWhiteSpace(p.Uid) ? null : p.Uid,
            Title = enc.Encrypt(p.Title),
            BodyRtf = enc.Encrypt(p.BodyRtf),
        };

        private static string Truncate(string s) =>
            s.Length <= MaxBatchOperations ? s : s[..MaxBatchOperations] + "...";

        /// <summary>
        /// When the field does not decrypt, we do not mix with plain text: we notify and skip.
        /// </summary>
        private static string? TryDecrypt(string? v, string fieldName, SampleFieldEncryptionService enc, List<string> failedFields)
        {
            // enc.TryDecrypt reports success separately from the value; a failed field is recorded
            // by name and yields null, so the caller can reject the whole record.
            var (plain, ok) = enc.TryDecrypt(v);
            if (!ok)
            {
                failedFields.Add(fieldName);
                return null;
            }

            return plain;
        }

        public static async Task SyncNowAsync(PrototypesRepository repo)
        {
            // A missing repository, a missing token or an encryption service that cannot encrypt
            // each ends the run quietly before any request, leaving the cursor as it was.
            if (repo == null)
            {
                return;
            }

            var token = SecureSessionStore.GetToken();
            if (string.IsNullOrWhiteSpace(token))
            {
                return;
            }

            ApiClient.SetBearer(token);

            var enc = GetEnc();
            if (!enc.CanEncrypt())
            {
                return;
            }

            // Null on a first sync, so the request is sent without "since".
            string? cursor = LoadLastServerSyncCursor();

            List<Prototype> unsynced = await repo.GetUnsyncedAsync().ConfigureAwait(false);
            // Keyed case-insensitively by uid so results can be matched back. If two unsynced rows
            // share a uid, both operations are sent, but results map to the later row.
            var opMap = new Dictionary<string, Prototype>(StringComparer.OrdinalIgnoreCase);
            var ops = new List<SyncOperation>(unsynced.Count);
            foreach (Prototype p in unsynced)
            {
                // A row without a uid cannot be named in a batch operation, so it is handled right
                // away, before any batch is sent; a 401 there aborts the whole sync.
                if (string.IsNullOrWhiteSpace(p.Uid))
                {
                    await PushSingleUpsertAsync(repo, p, enc).ConfigureAwait(false);
                    continue;
                }

                opMap[p.Uid] = p;
                // Soft-deleted rows become delete operations carrying only the uid.
                if (p.DeletedAt.HasValue)
                {
                    ops.Add(new SyncOperation { Op = "delete", Uid = p.Uid });
                }
                else
                {
                    ops.Add(new SyncOperation { Op = "upsert", Uid = p.Uid, Data = BuildPayload(p, enc) });
                }
            }

            string? latestServerTime = null;
            // Reset before the batches so a skip from an earlier run does not block this run's
            // cursor.
            _remoteChangesSkipped = false;
            int offset = 0;
            // A do-while loop so at least one request goes out even with no pending operations;
            // that request still pulls remote changes since the cursor.
            do
            {
                var batchOps = ops.Skip(offset).Take(MaxBatchOperations).ToList();
                // Every batch sends the same cursor, the one loaded at the start.
                var body = JsonSerializer.Serialize(new SyncRequest { Since = cursor, Operations = batchOps }, JsonOpts);

                using var content = new StringContent(body, Encoding.UTF8, "application/json");
                using HttpResponseMessage resp = await ApiClient.SyncHttp.PostAsync(SyncEndpoint, content).ConfigureAwait(false);
                // A 401 is thrown rather than reported so callers can react to an expired session.
                // Any other HTTP failure is reported and ends the run without saving the cursor.
                if (resp.StatusCode == HttpStatusCode.Unauthorized)
                {
                    throw new UnauthorizedAccessException("Unauthorized (token expired).");
                }

                string text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                {
                    SyncErrorNotifier.Notify("Samples", text);
                    return;
                }

                SyncEnvelope? env = JsonSerializer.Deserialize<SyncEnvelope>(text, JsonOpts);

                // Requires status "success" in any casing and a data object. Anything else is
                // reported and stops the run: results from earlier batches stay applied, but the
                // cursor is not saved.
                if (env?.Status == null || !string.Equals(env.Status, "success", StringComparison.OrdinalIgnoreCase) || env.Data == null)
                {
                    SyncErrorNotifier.Notify("Samples", text);
                    return;
                }

                // Keeps the latest non-null server_time across batches; a batch without one keeps
                // the previous value.
                latestServerTime = env.Data.ServerTime ?? latestServerTime;
                bool hadFailure = false;
                if (env.Data.Results is { Count: > 0 } results)
                {
                    foreach (SyncResult res in results)
                    {
                        // Results with no uid, or with a uid not sent in this run, are ignored.
                        if (string.IsNullOrWhiteSpace(res.Uid) || !opMap.TryGetValue(res.Uid, out Prototype? local))
                        {
                            continue;
                        }

                        switch (res.Status)
                        {
                            // Created or updated marks the row synced with the remote id from the
                            // returned sample; that id is null when the reply carries no sample.
                            case "created":
                            case "updated":
                                await repo.MarkAsSyncedAsync(local.Id, res.Sample?.Id).ConfigureAwait(false);
                                break;
                            // A confirmed delete and a uid the server does not know both remove
                            // the local row permanently.
                            case "deleted":
                                await repo.HardDeleteAsync(local.Id).ConfigureAwait(false);
                                break;
                            case "not_found":
                                await repo.HardDeleteAsync(local.Id).ConfigureAwait(false);
                                break;
                            // A conflict makes no repository call and does not count as a failure,
                            // so the local row is left as it was.
                            case "conflict":
                                break;
                            // Any other or missing status marks the batch as failed; the whole
                            // response is reported once, after remote changes are applied.
                            default:
                                hadFailure = true;
                                break;
                        }
                    }
                }

                // Remote changes are applied even when some results in this batch failed.
                if (env.Data.Changes is { Count: > 0 })
                {
                    await ApplyRemoteChangesAsync(repo, enc, env.Data.Changes).ConfigureAwait(false);
                }

                if (hadFailure)
                {
                    SyncErrorNotifier.Notify("Samples", text);
                }

                // Math.Max keeps the loop moving when the batch is empty: with no operations,
                // offset becomes 1 and the loop ends after one request.
                offset += Math.Max(batchOps.Count, 1);
            }
            while (offset < ops.Count);

            // The cursor is saved only when a server time was received and no change was skipped,
            // so skipped changes are fetched again on the next run.
            if (!string.IsNullOrWhiteSpace(latestServerTime) && !_remoteChangesSkipped)
            {
                SaveLastServerSyncCursor(latestServerTime!);
            }
        }

        private static async Task PushSingleUpsertAsync(PrototypesRepository repo, Prototype p, SampleFieldEncryptionService enc)
        {
            // The new uid is stored locally before any request, so the row keeps it even if the
            // upload fails.
            string newUid = Guid.NewGuid().ToString("D");
            await repo.SetUidAsync(p.Id, newUid).ConfigureAwait(false);
            p.Uid = newUid;

            try
            {
                // A deleted row that had no uid is removed locally without any request.
                if (p.DeletedAt.HasValue)
                {
                    await repo.HardDeleteAsync(p.Id).ConfigureAwait(false);
                    return;
                }

                var body = JsonSerializer.Serialize(BuildPayload(p, enc), JsonOpts);
                using var putReq = new HttpRequestMessage(HttpMethod.Put, $"{SamplesBase}/{Uri.EscapeDataString(p.Uid)}")
                {
                    Content = new StringContent(body, Encoding.UTF8, "application/json")
                };
                putReq.Headers.Accept.Clear();
                putReq.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                using HttpResponseMessage resp = await ApiClient.Http.SendAsync(putReq).ConfigureAwait(false);
                if (resp.StatusCode == HttpStatusCode.Unauthorized)
                {
                    throw new UnauthorizedAccessException("Unauthorized (token expired).");
                }

                var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                {
                    SyncErrorNotifier.Notify("Samples", text);
                    return;
                }

                UpsertEnvelope? one = JsonSerializer.Deserialize<UpsertEnvelope>(text, JsonOpts);

                // Requires status exactly "success", case-sensitive unlike the batch path, plus a
                // returned sample whose id becomes the row's remote id.
                if (one is { Status: "success", Data.Sample: not null } && one.Data?.Sample is { } created)
                {
                    await repo.MarkAsSyncedAsync(p.Id, created.Id).ConfigureAwait(false);
                    SyncErrorNotifier.NotifySuccessMessage("Samples", text);
                    return;
                }

                SyncErrorNotifier.Notify("Samples", text);
            }
            catch (UnauthorizedAccessException)
            {
                // Rethrown so an expired session stops SyncNowAsync. Every other exception is only
                // reported, letting the remaining rows continue.
                throw;
            }
            catch (Exception ex)
            {
                SyncErrorNotifier.Notify("Samples", $"Single upsert {p.Uid} error: {ex.Message}");
            }
        }

        private static async Task ApplyRemoteChangesAsync(
            PrototypesRepository repo,
            SampleFieldEncryptionService enc,
            List<RemoteSampleDto> remote)
        {
            // Without decryption nothing is applied, and the flag keeps the cursor from advancing.
            if (!enc.CanDecrypt())
            {
                _remoteChangesSkipped = true;
                return;
            }

            int applied = 0;
            int failed = 0;
            foreach (RemoteSampleDto dto in remote)
            {
                // The uid is trimmed; blank ones are skipped without setting the skip flag.
                string uid = (dto.Uid ?? "").Trim();
                if (string.IsNullOrWhiteSpace(uid))
                {
                    continue;
                }

                // A missing or unparseable updated_at falls back to the current UTC time, and
                // created_at falls back to that value in turn.
                DateTimeOffset now = ParseDate(dto.UpdatedAt) ?? DateTimeOffset.UtcNow;
                DateTimeOffset? del = ParseDate(dto.DeletedAt);
                var failedFields = new List<string>();
                string? title = TryDecrypt(dto.Title, "Title", enc, failedFields);
                string? bodyRtf = TryDecrypt(dto.BodyRtf, "BodyRtf", enc, failedFields);
                // Any failed field rejects the whole record instead of storing partly decrypted
                // data; the notice lists the fields, for example "Title, BodyRtf".
                if (failedFields.Count > 0)
                {
                    string sample = dto.Title ?? dto.BodyRtf ?? "";
                    _ = FieldEncryptionServiceBase.IsLikelyEncrypted(sample);
                    string msg = $"Decryption failed for sample {uid} fields: {string.Join(", ", failedFields)}";
                    SyncErrorNotifier.Notify("Samples", msg);
                    failed++;
                    _remoteChangesSkipped = true;
                    continue;
                }

                var p = new Prototype
                {
                    Uid = uid,
                    RemoteId = dto.Id,
                    Title = title ?? "",
                    BodyRtf = bodyRtf ?? "",
                    CreatedAt = ParseDate(dto.CreatedAt) ?? now,
                    UpdatedAt = now,
                    DeletedAt = del
                };
                await repo.UpsertFromServerAsync(p).ConfigureAwait(false);
                applied++;
            }
        }

        /// <summary>
        /// Null, empty or unparseable input yields null instead of throwing.
        /// </summary>
        private static DateTimeOffset? ParseDate(string? s) =>
            DateTimeOffset.TryParse(s, out DateTimeOffset dto) ? dto : null;

        private static string? LoadLastServerSyncCursor()
        {
            // Only a non-blank string under the scoped key counts as a cursor; any other stored
            // value reads as no cursor.
            string key = UserDatabase.ScopedKey(LastSyncKey);
            if (LocalData.LocalSettings.Values.TryGetValue(key, out object? o) && o is string s && !string.IsNullOrWhiteSpace(s))
            {
                return s;
            }

            return null;
        }

        private static void SaveLastServerSyncCursor(string serverTime)
        {
            // Overwrites the stored value; SyncNowAsync calls this only with a non-blank server
            // time.
            LocalData.LocalSettings.Values[UserDatabase.ScopedKey(LastSyncKey)] = serverTime;
        }
    }
}
