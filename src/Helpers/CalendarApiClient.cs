/*
 * Pushes locally changed and deleted calendar events to a sync endpoint and applies the server's
 * remote changes to the local repository. SyncNowAsync gathers unsynced events as encrypted
 * "upsert" operations and tombstones as "delete" operations. It posts them in batches of at most
 * MaxBatchOperations, handles each per-item result, and passes returned changes to
 * ApplyRemoteChangesAsync. The server-time cursor is stored in local settings and sent as "since"
 * on the next run. A static flag, reset on every run, keeps that cursor from advancing when remote
 * changes could not be decrypted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using alteNor.Data;
using alteNor.Models;

namespace alteNor.Helpers
{
    internal static class CalendarApiClient
    {
        private const string SyncEndpoint = "api/calendar_events/sync";
        private const string CalendarEventsBase = "api/calendar_events";
        private const string LastSyncKey = "calendar_events_last_sync_server";
        private const int MaxBatchOperations = 500;

        /// <summary>
        /// Reads response property names case-insensitively and omits null properties when writing,
        /// so a null "since", the missing data of delete operations and an unset
        /// expected_updated_at are left out of the request JSON.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new()
        {
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        /// <summary>
        /// Created once on first use by GetEnc and reused for every later sync.
        /// </summary>
        private static CalendarEventFieldEncryptionService? _enc;
        /// <summary>
        /// Set when remote changes are skipped or fail to decrypt; reset at the start of each
        /// SyncNowAsync and checked before the cursor is saved.
        /// </summary>
        private static bool _remoteChangesSkipped;
        private static CalendarEventFieldEncryptionService GetEnc() => _enc ??= new(App.EncryptionKeyService);

        public static async Task SyncNowAsync(CalendarEventsRepository repo, string ownerEmail)
        {
            // Returns silently, with nothing sent, when there is no repository, owner, bearer
            // token or encryption ability.
            if (repo == null || string.IsNullOrWhiteSpace(ownerEmail)) return;

            var token = SecureSessionStore.GetToken();
            if (string.IsNullOrWhiteSpace(token)) return;
            ApiClient.SetBearer(token);

            var enc = GetEnc();
            if (!enc.CanEncrypt()) return;

            // Null on the first sync, or after settings are cleared.
            var since = LoadLastServerSyncCursor();
            _remoteChangesSkipped = false;

            var unsynced = await repo.GetUnsyncedAsync(ownerEmail).ConfigureAwait(false);

            var eventIds = unsynced.Select(e => e.RemoteKey).ToList();
            // Keyed by the RemoteKey values as they were read, before the normalisation below, so
            // the lookup further down uses originalKey.
            var eventClientUuids = await repo.GetClientUidsForEventsAsync(eventIds).ConfigureAwait(false);

            var eventsByUid = new Dictionary<string, CalendarEvent>(StringComparer.OrdinalIgnoreCase);
            var operations = new List<SyncOperation>(unsynced.Count);

            foreach (var e in unsynced)
            {
                var originalKey = e.RemoteKey;
                // A missing or non-GUID key gets a fresh GUID, and the event is saved again before
                // its operation is built, so the local row and the server agree on the key.
                if (string.IsNullOrWhiteSpace(e.RemoteKey) || !Guid.TryParse(e.RemoteKey, out var parsed))
                {
                    e.RemoteKey = Guid.NewGuid().ToString("D");
                    if (e.UpdatedAt == default) e.UpdatedAt = DateTimeOffset.UtcNow;
                    await repo.UpsertAsync(e).ConfigureAwait(false);
                }
                else if (!string.Equals(e.RemoteKey, parsed.ToString("D"), StringComparison.OrdinalIgnoreCase))
                {
                    e.RemoteKey = parsed.ToString("D");
                    if (e.UpdatedAt == default) e.UpdatedAt = DateTimeOffset.UtcNow;
                    await repo.UpsertAsync(e).ConfigureAwait(false);
                }

                eventsByUid[e.RemoteKey] = e;

                operations.Add(new SyncOperation
                {
                    Op = "upsert",
                    Uid = e.RemoteKey,
                    Data = BuildPayload(e, enc),
                    ClientUuids = NormalizeUuidList(eventClientUuids.TryGetValue(originalKey, out var cu) ? cu : null)
                });
            }

            // DateTimeOffset.MinValue makes this return every tombstone for the owner, not only
            // recent ones.
            var tombstones = await repo.GetDeletedSinceAsync(DateTimeOffset.MinValue, ownerEmail).ConfigureAwait(false);

            foreach (var t in tombstones)
            {
                if (string.IsNullOrWhiteSpace(t.RemoteKey)) continue;

                // A tombstone whose key is not a GUID is cleared locally and never sent.
                if (!Guid.TryParse(t.RemoteKey, out _))
                {
                    await repo.ClearTombstoneAsync(t.RemoteKey).ConfigureAwait(false);
                    continue;
                }

                operations.Add(new SyncOperation
                {
                    Op = "delete",
                    Uid = Guid.Parse(t.RemoteKey).ToString("D")
                });
            }

            string? batchServerTime = null;

            // The do/while sends at least one request even when there are no operations, so remote
            // changes since the cursor are still fetched. The offset grows by at least 1, so an
            // empty list ends after one pass. Example: 1,200 operations are sent as chunks of 500,
            // 500 and 200.
            var offset = 0;
            do
            {
                var chunk = operations.Skip(offset).Take(MaxBatchOperations).ToList();

                var req = new SyncRequest { Since = since, Operations = chunk };
                var json = JsonSerializer.Serialize(req, JsonOpts);
                using var content = new StringContent(json, Encoding.UTF8, "application/json");

                // All chunks carry the same "since" value. The cursor is only saved once every
                // chunk has succeeded.
                using var resp = await ApiClient.SyncHttp.PostAsync(SyncEndpoint, content).ConfigureAwait(false);

                // An expired token propagates as an exception instead of a notification. Nothing
                // is saved for this or any later chunk.
                if (resp.StatusCode == HttpStatusCode.Unauthorized)
                    throw new UnauthorizedAccessException("Unauthorized (token expired).");

                var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);

                // An HTTP failure or an unexpected envelope stops the whole sync and leaves the
                // cursor unchanged. Results of earlier chunks stay applied.
                if (!resp.IsSuccessStatusCode)
                {
                    SyncErrorNotifier.Notify("Calendar", body);
                    return;
                }

                var envelope = JsonSerializer.Deserialize<SyncEnvelope>(body, JsonOpts);

                if (envelope == null ||
                    !string.Equals(envelope.Status, "success", StringComparison.OrdinalIgnoreCase) ||
                    envelope.Data == null)
                {
                    SyncErrorNotifier.Notify("Calendar", body);
                    return;
                }

                // Keeps the most recent non-null server_time across chunks.
                batchServerTime = envelope.Data.ServerTime ?? batchServerTime;

                var hadError = false;

                if (envelope.Data.Results is { Count: > 0 })
                {
                    foreach (var r in envelope.Data.Results)
                    {
                        if (string.IsNullOrWhiteSpace(r.Uid)) continue;

                        // Created or updated items are marked synced with the server's numeric id.
                        // Deleted or not-found items drop their tombstone. Conflicts are left
                        // untouched.
                        switch (r.Status)
                        {
                            case "created":
                            case "updated":
                                await repo.MarkAsSyncedAsync(r.Uid, r.CalendarEvent?.Id).ConfigureAwait(false);
                                break;
                            case "deleted":
                            case "not_found":
                                await repo.ClearTombstoneAsync(r.Uid).ConfigureAwait(false);
                                break;
                            case "conflict":
                                break;
                            // Any other status, including null, sets hadError. After the whole
                            // chunk is processed, the full response body is reported once.
                            default:
                                hadError = true;
                                break;
                        }
                    }
                }

                if (envelope.Data.Changes is { Count: > 0 })
                {
                    await ApplyRemoteChangesAsync(repo, enc, ownerEmail, envelope.Data.Changes).ConfigureAwait(false);

                    // Next-hearing data on cases is rebuilt from calendar events after each chunk
                    // that brought changes, using the same database path.
                    var casesRepo = new CasesRepository(repo.DbPath);
                    await casesRepo.InitializeAsync().ConfigureAwait(false);
                    await casesRepo.RebuildNextHearingsFromCalendarEventsAsync().ConfigureAwait(false);
                }

                if (hadError)
                    SyncErrorNotifier.Notify("Calendar", body);

                offset += Math.Max(chunk.Count, 1);
            }
            while (offset < operations.Count);

            // When any remote change was skipped or failed to decrypt, the cursor stays where it
            // was, so the same changes are requested again on the next sync.
            if (!string.IsNullOrWhiteSpace(batchServerTime) && !_remoteChangesSkipped)
                SaveLastServerSyncCursor(batchServerTime!);
        }

        #region Internal

        /// <summary>
        /// Writes each server change into the local repository. It hard-deletes events the server
        /// marks deleted and upserts the rest with decrypted title and description. An event whose
        /// fields fail to decrypt is skipped, not stored with blank text.
        /// </summary>
        private static async Task ApplyRemoteChangesAsync(
            CalendarEventsRepository repo,
            CalendarEventFieldEncryptionService enc,
            string ownerEmail,
            List<RemoteCalendarEventDto> remote)
        {
            // Without decryption ability the whole change list is ignored and flagged, which holds
            // back the cursor.
            if (!enc.CanDecrypt())
            {
                _remoteChangesSkipped = true;
                return;
            }

            var applied = 0;
            var deleted = 0;
            var failed = 0;

            foreach (var dto in remote)
            {
                var uid = (dto.Uid ?? "").Trim();
                if (string.IsNullOrWhiteSpace(uid)) continue;

                // A missing or unparsable updated_at falls back to the current time and is reused
                // as the start/end fallback below.
                var remoteUpdatedAt = ParseDate(dto.UpdatedAt) ?? DateTimeOffset.UtcNow;

                // Any parsable deleted_at counts as a deletion, whatever the other fields hold.
                if (ParseDate(dto.DeletedAt) != null)
                {
                    await repo.HardDeleteAsync(uid).ConfigureAwait(false);
                    await repo.ClearTombstoneAsync(uid).ConfigureAwait(false);
                    deleted++;
                    continue;
                }

                var failedFields = new List<string>();

                // Collects the names of fields that fail to decrypt, so a single notification
                // lists them all.
                string? Dec(string? v, string fieldName)
                {
                    var (text, ok) = enc.TryDecrypt(v);

                    if (!ok)
                    {
                        failedFields.Add(fieldName);
                        return null;
                    }

                    return text;
                }

                var title = Dec(dto.Title, "Title");
                var description = Dec(dto.Description, "Description");

                // One failed field drops the whole event. It is reported, counted, and the cursor
                // is held back.
                if (failedFields.Count > 0)
                {
                    var sample = dto.Title ?? dto.Description ?? "";
                    var sampleLen = sample.Length;

                    if (sampleLen > 0)
                        _ = sample.Substring(0, Math.Min(40, sampleLen));

                    FieldEncryptionServiceBase.IsLikelyEncrypted(sample);

                    var failMsg = $"Decryption failed for calendar event {uid} fields: {string.Join(", ", failedFields)}";

                    SyncErrorNotifier.Notify("Calendar", failMsg);
                    failed++;
                    _remoteChangesSkipped = true;
                    continue;
                }

                // Maps the event's client UUIDs to local client ids. A null list is treated as
                // empty.
                var clientIds = await repo.GetClientIdsByUidsAsync(dto.ClientUuids ?? new List<string>()).ConfigureAwait(false);

                // Missing fields get defaults: empty text, start and end equal to the remote
                // update time, AllDay and IsHearing false, ReminderMinutes -1. SyncStatus 0 is
                // stored with every server copy.
                var e = new CalendarEvent
                {
                    RemoteId = dto.Id,
                    RemoteKey = uid,
                    Title = title ?? "",
                    Description = description ?? "",
                    StartUtc = ParseDate(dto.StartDateTime)?.ToUniversalTime() ?? remoteUpdatedAt,
                    EndUtc = ParseDate(dto.EndDateTime)?.ToUniversalTime() ?? remoteUpdatedAt,
                    AllDay = dto.AllDay ?? false,
                    OwnerEmail = ownerEmail,
                    UpdatedAt = remoteUpdatedAt,
                    ReminderMinutes = dto.ReminderMinutes ?? -1,
                    IsHearing = dto.IsHearing ?? false,
                    SyncStatus = 0
                };

                await repo.UpsertFromServerAsync(e, clientIds).ConfigureAwait(false);
                applied++;
            }
        }

        /// <summary>
        /// Title and description are encrypted. Times are sent as UTC round-trip strings, and the
        /// remaining fields are sent unchanged.
        /// </summary>
        private static CalendarEventPayload BuildPayload(CalendarEvent e, CalendarEventFieldEncryptionService enc)
        {
            return new CalendarEventPayload
            {
                Title = enc.Encrypt(e.Title),
                Description = enc.Encrypt(e.Description),
                StartDateTime = FormatDateTime(e.StartUtc),
                EndDateTime = FormatDateTime(e.EndUtc),
                AllDay = e.AllDay,
                IsHearing = e.IsHearing,
                ReminderMinutes = e.ReminderMinutes
            };
        }

        /// <summary>
        /// Returns null for null, empty or unparsable input, which callers use to mean "absent".
        /// Parsing uses the invariant culture with RoundtripKind, so offsets in ISO-8601 strings
        /// are kept.
        /// </summary>
        private static DateTimeOffset? ParseDate(string? s)
        {
            if (!DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dt))
                return null;

            return dt;
        }

        /// <summary>
        /// Converts to UTC first, so the "O" format always ends in a +00:00 offset whatever the
        /// input offset was.
        /// </summary>
        private static string FormatDateTime(DateTimeOffset dt)
            => dt.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

        /// <summary>
        /// The settings key is passed through UserDatabase.ScopedKey. Only a non-blank string value
        /// counts as a cursor.
        /// </summary>
        private static string? LoadLastServerSyncCursor()
        {
            var key = UserDatabase.ScopedKey(LastSyncKey);

            if (LocalData.LocalSettings.Values.TryGetValue(key, out var v) &&
                v is string s &&
                !string.IsNullOrWhiteSpace(s))
            {
                return s;
            }

            return null;
        }

        private static void SaveLastServerSyncCursor(string serverTime)
        {
            var key = UserDatabase.ScopedKey(LastSyncKey);
            LocalData.LocalSettings.Values[key] = serverTime;
        }

        private static string Truncate(string s)
        {
            if (s.Length <= MaxBatchOperations) return s;
            return s.Substring(0, MaxBatchOperations) + "...";
        }

        /// <summary>
        /// Drops blank and non-GUID entries and rewrites the rest to lower-case hyphenated form.
        /// For example, a braced upper-case GUID becomes its 36-character lower-case form. A null
        /// input gives an empty list.
        /// </summary>
        private static List<string> NormalizeUuidList(IEnumerable<string>? uuids)
        {
            var list = new List<string>();
            if (uuids == null) return list;

            foreach (var u in uuids)
            {
                if (!string.IsNullOrWhiteSpace(u) && Guid.TryParse(u, out var g))
                    list.Add(g.ToString("D"));
            }

            return list;
        }

        #endregion

        #region DTOs

        /// <summary>
        /// Request body: the cursor plus one chunk of operations.
        /// </summary>
        private sealed class SyncRequest
        {
            [JsonPropertyName("since")]
            public string? Since { get; set; }

            [JsonPropertyName("operations")]
            public List<SyncOperation> Operations { get; set; } = new();
        }

        /// <summary>
        /// One "upsert" or "delete" item. Deletes carry only the UUID.
        /// </summary>
        private sealed class SyncOperation
        {
            [JsonPropertyName("op")]
            public string Op { get; set; } = "upsert";

            [JsonPropertyName("uuid")]
            public string Uid { get; set; } = "";

            [JsonPropertyName("expected_updated_at")]
            public string? ExpectedUpdatedAt { get; set; }

            [JsonPropertyName("data")]
            public CalendarEventPayload? Data { get; set; }

            [JsonPropertyName("client_uuids")]
            public List<string>? ClientUuids { get; set; }
        }

        /// <summary>
        /// Encrypted event fields sent with an upsert. Times are UTC strings from FormatDateTime.
        /// </summary>
        private sealed class CalendarEventPayload
        {
            [JsonPropertyName("title")]
            public string? Title { get; set; }

            [JsonPropertyName("description")]
            public string? Description { get; set; }

            [JsonPropertyName("start_datetime")]
            public string? StartDateTime { get; set; }

            [JsonPropertyName("end_datetime")]
            public string? EndDateTime { get; set; }

            [JsonPropertyName("all_day")]
            public bool AllDay { get; set; }

            [JsonPropertyName("is_hearing")]
            public bool IsHearing { get; set; }

            [JsonPropertyName("reminder_minutes")]
            public int ReminderMinutes { get; set; }
        }

        /// <summary>
        /// Top-level response. Only a "success" status with non-null data is processed.
        /// </summary>
        private sealed class SyncEnvelope
        {
            [JsonPropertyName("status")]
            public string? Status { get; set; }

            [JsonPropertyName("data")]
            public SyncData? Data { get; set; }
        }

        /// <summary>
        /// server_time becomes the next cursor. Results answer the sent operations, and changes
        /// carry remote edits.
        /// </summary>
        private sealed class SyncData
        {
            [JsonPropertyName("server_time")]
            public string? ServerTime { get; set; }

            [JsonPropertyName("results")]
            public List<SyncResult>? Results { get; set; }

            [JsonPropertyName("changes")]
            public List<RemoteCalendarEventDto>? Changes { get; set; }
        }

        /// <summary>
        /// Per-operation outcome. Uid and Status drive the handling in SyncNowAsync, and
        /// calendar_event supplies the server id.
        /// </summary>
        private sealed class SyncResult
        {
            [JsonPropertyName("index")]
            public int Index { get; set; }

            [JsonPropertyName("uuid")]
            public string? Uid { get; set; }

            [JsonPropertyName("status")]
            public string? Status { get; set; }

            [JsonPropertyName("code")]
            public string? Code { get; set; }

            [JsonPropertyName("calendar_event")]
            public RemoteCalendarEventDto? CalendarEvent { get; set; }
        }

        /// <summary>
        /// Server copy of an event with encrypted title and description. Nullable fields let absent
        /// values fall back to the defaults chosen in ApplyRemoteChangesAsync.
        /// </summary>
        private sealed class RemoteCalendarEventDto
        {
            [JsonPropertyName("id")]
            public int? Id { get; set; }

            [JsonPropertyName("uuid")]
            public string? Uid { get; set; }

            [JsonPropertyName("title")]
            public string? Title { get; set; }

            [JsonPropertyName("description")]
            public string? Description { get; set; }

            [JsonPropertyName("start_datetime")]
            public string? StartDateTime { get; set; }

            [JsonPropertyName("end_datetime")]
            public string? EndDateTime { get; set; }

            [JsonPropertyName("all_day")]
            public bool? AllDay { get; set; }

            [JsonPropertyName("is_hearing")]
            public bool? IsHearing { get; set; }

            [JsonPropertyName("reminder_minutes")]
            public int? ReminderMinutes { get; set; }

            [JsonPropertyName("client_uuids")]
            public List<string>? ClientUuids { get; set; }

            [JsonPropertyName("created_at")]
            public string? CreatedAt { get; set; }

            [JsonPropertyName("updated_at")]
            public string? UpdatedAt { get; set; }

            [JsonPropertyName("deleted_at")]
            public string? DeletedAt { get; set; }
        }

        #endregion
    }
}
