/*
 * Synchronizes locally stored cases with a server in both directions. SyncNowAsync gathers
 * unsynced cases from the repository, encrypts their title and description into payloads, and
 * posts them in batches of at most 500 operations along with the last saved server cursor. Each
 * response's per-case results update local sync state, and the remote changes it returns are
 * decrypted and upserted locally. A case with no uid is first given a new GUID and pushed alone
 * with a PUT. The static _remoteChangesSkipped flag is reset at each sync and set when remote
 * changes cannot be decrypted, which keeps the cursor from advancing so those changes are fetched
 * again.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using alteNor.Data;
using alteNor.Models;

namespace alteNor.Helpers;

internal static class CasesSyncService
{
    private const string SyncEndpoint = "api/cases/sync";
    private const string CasesBase    = "api/cases";
    private const string LastSyncKey  = "cases_last_sync_server";
    /// <summary>
    /// Caps how many operations go into one sync POST; Truncate also uses it as its cut length.
    /// </summary>
    private const int    MaxBatchOperations = 500;
    /// <summary>
    /// Created on first use by GetEnc and then reused by every later sync.
    /// </summary>
    private static CaseFieldEncryptionService? _enc;
    private static bool _remoteChangesSkipped;
    private static CaseFieldEncryptionService GetEnc() => _enc ??= new CaseFieldEncryptionService(App.EncryptionKeyService);
    /// <summary>
    /// Reads property names case-insensitively and leaves null properties out when writing, unless
    /// a property overrides this with its own JsonIgnore attribute.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.General)
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition      = JsonIgnoreCondition.WhenWritingNull,
    };

    public static async Task SyncNowAsync(CasesRepository repo)
    {
        // Missing repository, token or encryption ability all end the sync silently, with no
        // request sent and the cursor unchanged.
        if (repo == null) return;

        var bearer = SecureSessionStore.GetToken();
        if (string.IsNullOrWhiteSpace(bearer)) return;
        ApiClient.SetBearer(bearer);

        var enc = GetEnc();
        if (!enc.CanEncrypt()) return;

        // The cursor is read once and sent as "since" with every batch of this run.
        var lastSyncServer = LoadLastServerSyncCursor();
        _remoteChangesSkipped = false;
        var unsynced       = await repo.GetUnsyncedAsync().ConfigureAwait(false);
        var casesByUid     = new Dictionary<string, Case>(StringComparer.OrdinalIgnoreCase);
        var operations     = new List<SyncOperation>(unsynced.Count);

        foreach (var cs in unsynced)
        {
            // A case without a uid cannot be matched to a batch result, so it takes the single-PUT
            // path, which assigns it a uid first.
            if (string.IsNullOrWhiteSpace(cs.Uid))
            {
                await PushSingleUpsertAsync(repo, cs, enc).ConfigureAwait(false);
                continue;
            }

            // Only batched cases go into this map, and results are matched back to them by uid
            // without regard to case.
            casesByUid[cs.Uid!] = cs;

            // A soft-deleted case becomes a delete operation with no data payload.
            if (cs.DeletedAt.HasValue)
            {
                operations.Add(new SyncOperation { Op = "delete", Uid = cs.Uid! });
                continue;
            }

            var clientUids = await repo.GetClientUidsForCaseAsync(cs.Id).ConfigureAwait(false);
            operations.Add(new SyncOperation
            {
                Op = "upsert", Uid = cs.Uid!,
                Data = BuildPayload(cs, enc),
                ClientUuids = NormalizeUuidList(clientUids)
            });
        }

        string? responseServerTime = null;

        // A do-while loop always sends at least one request, so remote changes are pulled even
        // when nothing local is pending.
        var offset = 0;
        do
        {
            var batch   = operations.Skip(offset).Take(MaxBatchOperations).ToList();
            var request = new SyncRequest { Since = lastSyncServer, Operations = batch };
            var json    = JsonSerializer.Serialize(request, JsonOpts);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");

            using var resp = await ApiClient.SyncHttp
                .PostAsync(SyncEndpoint, content).ConfigureAwait(false);

            // A 401 propagates to the caller and stops the remaining batches; the cursor is not
            // saved.
            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                throw new UnauthorizedAccessException("Unauthorized (token expired).");

            var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            // On any other failure the body is reported and the sync stops; cases marked by
            // earlier batches stay marked, but the cursor is not saved.
            if (!resp.IsSuccessStatusCode)
            {
                SyncErrorNotifier.Notify("Cases", body);
                return;
            }

            var env = JsonSerializer.Deserialize<SyncEnvelope>(body, JsonOpts);
            if (env == null || !string.Equals(env.Status, "success", StringComparison.OrdinalIgnoreCase) || env.Data == null)
            { SyncErrorNotifier.Notify("Cases", body); return; }

            // Keeps the most recent non-null server time seen across batches.
            responseServerTime = env.Data.ServerTime ?? responseServerTime;
            var hadConflicts   = false;

            if (env.Data.Results?.Count > 0)
            foreach (var result in env.Data.Results)
            {
                // Results whose uid is blank or was not sent in this run are ignored.
                if (string.IsNullOrWhiteSpace(result.Uid) || !casesByUid.TryGetValue(result.Uid, out var cs)) continue;
                switch (result.Status)
                {
                    case "created": case "updated":
                        // Records the server's id from the returned case, which may be null if the
                        // result carries no case.
                        await repo.MarkAsSyncedAsync(cs.Id, result.Case?.Id).ConfigureAwait(false);
                        break;
                    // The server reporting the case as deleted or unknown both remove the local
                    // row permanently.
                    case "deleted":   case "not_found":
                        await repo.HardDeleteAsync(cs.Id).ConfigureAwait(false);
                        break;
                    // A conflicting case is left unsynced, so it is sent again on the next sync.
                    case "conflict":
                        break;
                    // Any other status, including a missing one, sets the flag that reports the
                    // whole response body once all results are handled.
                    default: hadConflicts = true; break;
                }
            }

            if (env.Data.Changes is { Count: > 0 })
            {
                await ApplyRemoteChangesAsync(repo, enc, env.Data.Changes).ConfigureAwait(false);
                // Next hearings are rebuilt after remote changes, since those changes can replace
                // a case's calendar event id.
                await repo.RebuildNextHearingsFromCalendarEventsAsync().ConfigureAwait(false);
            }
            if (hadConflicts) SyncErrorNotifier.Notify("Cases", body);

            // Math.Max guarantees progress: with no operations the empty batch moves offset to 1
            // and the loop ends; with 1200 operations offset goes 500, 1000, 1200.
            offset += Math.Max(batch.Count, 1);
        }
        while (offset < operations.Count);

        // The cursor advances only if the server sent a time and no remote change was skipped, so
        // skipped changes come back under the old "since".
        if (!string.IsNullOrWhiteSpace(responseServerTime) && !_remoteChangesSkipped)
            SaveLastServerSyncCursor(responseServerTime!);
    }
    /// <summary>
    /// Gives a uid-less case a fresh GUID, saves it locally before any network call, then either
    /// drops the case or PUTs it to the server.
    /// </summary>
    private static async Task PushSingleUpsertAsync(CasesRepository repo, Case cs, CaseFieldEncryptionService enc)
    {
        var newUid = Guid.NewGuid().ToString("D");
        await repo.SetUidAsync(cs.Id, newUid).ConfigureAwait(false);
        cs.Uid = newUid;

        try
        {
            // A soft-deleted case that had no uid is removed locally without any request.
            if (cs.DeletedAt.HasValue) { await repo.HardDeleteAsync(cs.Id).ConfigureAwait(false); return; }

            var clientUids = await repo.GetClientUidsForCaseAsync(cs.Id).ConfigureAwait(false);
            var payload    = BuildPayload(cs, enc);
            var body       = new SingleUpsertRequest
            {
                Uid                      = payload.Uid,
                EncryptedCaseTitle       = payload.EncryptedCaseTitle,
                EncryptedCaseDescription = payload.EncryptedCaseDescription,
                CalendarEventUuid        = payload.CalendarEventUuid,
                ClientUuids              = NormalizeUuidList(clientUids)
            };
            var json       = JsonSerializer.Serialize(body, JsonOpts);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");

            // The uid is escaped before being placed in the request path.
            using var putReq = new HttpRequestMessage(HttpMethod.Put, $"{CasesBase}/{Uri.EscapeDataString(cs.Uid!)}") { Content = content };
            putReq.Headers.Accept.Clear();
            putReq.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            // Uses ApiClient.Http rather than the SyncHttp client used for batches.
            using var resp = await ApiClient.Http.SendAsync(putReq).ConfigureAwait(false);

            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                throw new UnauthorizedAccessException("Unauthorized (token expired).");

            var bodyStr = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) { SyncErrorNotifier.Notify("Cases", bodyStr); return; }

            var env = JsonSerializer.Deserialize<UpsertEnvelope>(bodyStr, JsonOpts);
            // Here "success" is compared case-sensitively, unlike the batch path.
            if (env?.Status == "success" && env.Data?.Case is { } serverCase)
                await repo.MarkAsSyncedAsync(cs.Id, serverCase.Id).ConfigureAwait(false);
            else
                SyncErrorNotifier.Notify("Cases", bodyStr);
        }
        catch (UnauthorizedAccessException) { throw; }
        catch (Exception ex) { SyncErrorNotifier.Notify("Cases", $"Single upsert {cs.Uid} error: {ex.Message}"); }
    }

    /// <summary>
    /// Decrypts each remote case and upserts it through the repository together with its client
    /// uids.
    /// </summary>
    private static async Task ApplyRemoteChangesAsync(CasesRepository repo, CaseFieldEncryptionService enc, List<RemoteCaseDto> remote)
    {
        // Without decryption ability the whole list is skipped, and the flag holds the cursor
        // back.
        if (!enc.CanDecrypt())
        {
            _remoteChangesSkipped = true;
            return;
        }
        var applied = 0; var failed = 0;

        foreach (var dto in remote)
        {
            var uid = (dto.Uid ?? "").Trim();
            if (string.IsNullOrWhiteSpace(uid)) continue;

            // A missing or unparseable updated_at falls back to the current time, and created_at
            // in turn falls back to updatedAt.
            var updatedAt  = ParseDate(dto.UpdatedAt) ?? DateTimeOffset.UtcNow;
            var deletedAt  = ParseDate(dto.DeletedAt);
            var failedFields = new List<string>();
            // Collects the name of each field whose decryption fails instead of stopping at the
            // first failure.
            string? Decrypt(string? v, string fieldName)
            {
                var (val, ok) = enc.TryDecrypt(v);
                if (!ok) { failedFields.Add(fieldName); return null; }
                return val;
            }

            var title       = Decrypt(dto.EncryptedCaseTitle,       "EncryptedCaseTitle");
            var description = Decrypt(dto.EncryptedCaseDescription,  "EncryptedCaseDescription");

            // One failed field skips the entire case rather than applying it partly, and holds the
            // cursor back.
            if (failedFields.Count > 0)
            {
                var msg = $"Decryption failed for case {uid} fields: {string.Join(", ", failedFields)}";
                SyncErrorNotifier.Notify("Cases", msg);
                failed++;
                _remoteChangesSkipped = true;
                continue;
            }

            var cs = new Case
            {
                Uid = uid, RemoteId = dto.Id, DeletedAt = deletedAt,
                Title       = title       ?? "",
                Description = description ?? "",
                NextHearingCalendarEventId = dto.CalendarEventUuid ?? "",
                CreatedAt  = ParseDate(dto.CreatedAt) ?? updatedAt,
                UpdatedAt  = updatedAt
            };

            // A missing client list is passed on as an empty list.
            var remoteClientUids = dto.ClientUuids ?? new List<string>();
            await repo.UpsertFromServerAsync(cs, remoteClientUids).ConfigureAwait(false);
            applied++;
        }
    }
    /// <summary>
    /// Returns null for null, empty or unparseable input.
    /// </summary>
    private static DateTimeOffset? ParseDate(string? s)
        => DateTimeOffset.TryParse(s, out var v) ? v : null;
    private static string? LoadLastServerSyncCursor()
    {
        var key = UserDatabase.ScopedKey(LastSyncKey);
        // A stored value that is not a non-blank string counts as no cursor, so the first request
        // sends a null "since".
        if (LocalData.LocalSettings.Values.TryGetValue(key, out var value) && value is string text && !string.IsNullOrWhiteSpace(text))
            return text;
        return null;
    }

    private static void SaveLastServerSyncCursor(string serverTime)
        => LocalData.LocalSettings.Values[UserDatabase.ScopedKey(LastSyncKey)] = serverTime;

    /// <summary>
    /// A blank uid becomes null, so JsonOpts leaves it out of the payload; the calendar event id is
    /// normalized to a GUID or null.
    /// </summary>
    private static CasePayload BuildPayload(Case cs, CaseFieldEncryptionService enc)
        => new CasePayload
        {
            Uid             = string.IsNullOrWhiteSpace(cs.Uid) ? null : cs.Uid,
            EncryptedCaseTitle       = enc.Encrypt(cs.Title),
            EncryptedCaseDescription = enc.Encrypt(cs.Description),
            CalendarEventUuid        = NormalizeUuid(cs.NextHearingCalendarEventId),
        };

    /// <summary>
    /// Accepts any format Guid.TryParse does and returns the lowercase hyphenated form; a braced
    /// GUID comes back without braces, and a non-GUID becomes null.
    /// </summary>
    private static string? NormalizeUuid(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        return !Guid.TryParse(value, out var u) ? null : u.ToString("D");
    }
    /// <summary>
    /// Drops blank and unparseable entries without reporting them; duplicates are kept.
    /// </summary>
    private static List<string> NormalizeUuidList(IEnumerable<string>? uuids)
    {
        var list = new List<string>();
        if (uuids == null) return list;

        foreach (var raw in uuids)
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            if (!Guid.TryParse(raw, out var g)) continue;
            list.Add(g.ToString("D"));
        }

        return list;
    }

    /// <summary>
    /// Cuts to the batch limit: a 600-character string becomes its first 500 characters followed by
    /// "...".
    /// </summary>
    private static string Truncate(string s)
        => s.Length <= MaxBatchOperations ? s : s[..MaxBatchOperations] + "...";

    // ── DTOs ──
    private sealed class CasePayload
    {
        [JsonPropertyName("uuid")] public string? Uid { get; set; }
        [JsonPropertyName("encrypted_case_title")]  public string? EncryptedCaseTitle { get; set; }
        [JsonPropertyName("encrypted_case_description")]  public string? EncryptedCaseDescription { get; set; }
        /// <summary>
        /// Never-ignore overrides the global null omission, so a missing calendar event is sent as
        /// an explicit null.
        /// </summary>
        [JsonPropertyName("calendar_event_uuid"), JsonIgnore(Condition = JsonIgnoreCondition.Never)]
        public string? CalendarEventUuid { get; set; }
    }

    /// <summary>
    /// Dates arrive as strings and are parsed later by ParseDate.
    /// </summary>
    private sealed class RemoteCaseDto
    {
        [JsonPropertyName("id")]                        public int? Id { get; set; }
        [JsonPropertyName("uuid")]                      public string? Uid { get; set; }
        [JsonPropertyName("calendar_event_uuid")]       public string? CalendarEventUuid { get; set; }
        [JsonPropertyName("encrypted_case_title")]       public string? EncryptedCaseTitle { get; set; }
        [JsonPropertyName("encrypted_case_description")]       public string? EncryptedCaseDescription { get; set; }
        [JsonPropertyName("client_uuids")]              public List<string>? ClientUuids { get; set; }
        [JsonPropertyName("created_at")]                public string? CreatedAt { get; set; }
        [JsonPropertyName("updated_at")]                public string? UpdatedAt { get; set; }
        [JsonPropertyName("deleted_at")]                public string? DeletedAt { get; set; }
    }

    private sealed class SyncRequest
    {
        [JsonPropertyName("operations")] public List<SyncOperation> Operations { get; set; } = new();
        /// <summary>
        /// Carries the cursor loaded before batching; the value is null on the first sync.
        /// </summary>
        [JsonPropertyName("since")] public string? Since { get; set; }
    }
    private sealed class SyncOperation
    {
        [JsonPropertyName("op")]    public string Op { get; set; } = "upsert";
        [JsonPropertyName("uuid")]  public string Uid { get; set; } = "";
        [JsonPropertyName("expected_updated_at")] public string? ExpectedUpdatedAt { get; set; }
        /// <summary>
        /// Null for delete operations, so the "data" property is omitted from them.
        /// </summary>
        [JsonPropertyName("data")] public CasePayload? Data { get; set; }
        [JsonPropertyName("client_uuids")] public List<string>? ClientUuids { get; set; }
    }

    private sealed class SyncEnvelope
    {
        [JsonPropertyName("status")] public string? Status { get; set; }
        [JsonPropertyName("data")]   public SyncData? Data { get; set; }
    }

    private sealed class SyncData
    {
        /// <summary>
        /// The latest value received becomes the next sync's "since".
        /// </summary>
        [JsonPropertyName("server_time")] public string? ServerTime { get; set; }
        [JsonPropertyName("results")]     public List<SyncResult>? Results { get; set; }
        [JsonPropertyName("changes")]     public List<RemoteCaseDto>? Changes { get; set; }
    }

    private sealed class SyncResult
    {
        [JsonPropertyName("index")]  public int Index { get; set; }
        [JsonPropertyName("uuid")]   public string? Uid { get; set; }
        [JsonPropertyName("status")] public string? Status { get; set; }
        [JsonPropertyName("code")]   public string? Code { get; set; }
        [JsonPropertyName("case")]   public RemoteCaseDto? Case { get; set; }
    }

    private sealed class SingleUpsertRequest
    {
        [JsonPropertyName("uuid")] public string? Uid { get; set; }
        [JsonPropertyName("encrypted_case_title")] public string? EncryptedCaseTitle { get; set; }
        [JsonPropertyName("encrypted_case_description")] public string? EncryptedCaseDescription { get; set; }
        /// <summary>
        /// As in CasePayload, calendar_event_uuid is always written, even when null.
        /// </summary>
        [JsonPropertyName("calendar_event_uuid"), JsonIgnore(Condition = JsonIgnoreCondition.Never)]
        public string? CalendarEventUuid { get; set; }
        [JsonPropertyName("client_uuids")] public List<string>? ClientUuids { get; set; }
    }

    private sealed class UpsertEnvelope
    {
        [JsonPropertyName("status")] public string? Status { get; set; }
        [JsonPropertyName("data")]   public UpsertData? Data { get; set; }
    }

    private sealed class UpsertData
    {
        [JsonPropertyName("case")] public RemoteCaseDto? Case { get; set; }
    }
}
