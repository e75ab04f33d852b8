/*
 * Pushes pending local case notes to the server and pulls server-side note changes back into the
 * local repository, all within one call to SyncNowAsync. Notes with no uid each get a fresh uid
 * and go out as a single PUT before anything else runs. All other pending notes become upsert or
 * delete operations, sent in fixed-size POST batches; every batch response carries per-operation
 * results and a list of remote changes to decrypt and apply. The server time from the last
 * response becomes the stored cursor for the next run. That only happens when every batch
 * succeeded and no remote change had to be skipped, a state tracked by a static flag shared with
 * ApplyRemoteChangesAsync.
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
    /// <summary>
    /// Bidirectional sync between the local <c>CaseNote</c> table and the
    /// remote <c>/api/notes</c> endpoint. Pending local changes go to the
    /// server in batches, and server changes come back in the same
    /// round-trip. Expired tokens surface as UnauthorizedAccessException
    /// for the caller to handle.
    ///
    /// Encryption: the per-note JSON body (note_date + text) is encrypted
    /// client-side via <see cref="CaseFieldEncryptionService"/> into
    /// <c>encrypted_body</c> before it is sent, and decrypted on receipt.
    /// Remote changes overwrite the local row.
    ///
    /// Notes without a uuid are created with a PUT to <c>api/notes/{uuid}</c>
    /// (JSON body). The id in <c>response.data.note.id</c> is stored as the
    /// local <c>RemoteId</c>.
    /// </summary>
    internal static class NotesSyncService
    {
        private const string SyncEndpoint = "api/notes/sync";
        private const string NotesBase = "api/notes";
        private const string LastSyncKey = "notes_last_sync_server";
        /// <summary>
        /// Caps the operations in one POST; for example 1200 pending operations go out as three
        /// requests of 500, 500 and 200.
        /// </summary>
        private const int MaxBatchOperations = 500;

        /// <summary>
        /// Case-insensitive reading tolerates server key casing, and skipping nulls on write means
        /// a delete operation sends neither case_uuid nor data, and a first run with no cursor
        /// sends no since.
        /// </summary>
        static readonly JsonSerializerOptions JsonOpts = new()
        {
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        /// <summary>
        /// Created on first use and then reused by every later run for the process lifetime.
        /// </summary>
        static CaseFieldEncryptionService? _enc;
        /// <summary>
        /// Reset at the start of each run and set by ApplyRemoteChangesAsync whenever a remote
        /// change is not applied; while set, the cursor is not advanced, so the server is asked for
        /// the same window again next time.
        /// </summary>
        static bool _remoteChangesSkipped;
        static CaseFieldEncryptionService GetEnc() =>
            _enc ??= new CaseFieldEncryptionService(App.EncryptionKeyService);

        // -------------------------------------------------------------
        // DTOs
        // -------------------------------------------------------------

        sealed class NotePayload
        {
            [JsonPropertyName("encrypted_body")] public string? EncryptedBody { get; set; }
        }

        sealed class RemoteNoteDto
        {
            [JsonPropertyName("id")]             public int? Id { get; set; }
            [JsonPropertyName("uuid")]           public string? Uid { get; set; }
            [JsonPropertyName("case_uuid")]      public string? CaseUuid { get; set; }
            [JsonPropertyName("encrypted_body")] public string? EncryptedBody { get; set; }
            [JsonPropertyName("created_at")]     public string? CreatedAt { get; set; }
            [JsonPropertyName("updated_at")]     public string? UpdatedAt { get; set; }
            [JsonPropertyName("deleted_at")]     public string? DeletedAt { get; set; }
        }

        // Inner shape inside the encrypted body.
        sealed class BodyShape
        {
            [JsonPropertyName("note_date")] public string? NoteDate { get; set; }
            [JsonPropertyName("text")]      public string? Text { get; set; }
        }

        // Single note upsert (PUT /api/notes/{uuid})
        sealed class SingleUpsertRequest
        {
            [JsonPropertyName("case_uuid")]      public string? CaseUuid { get; set; }
            [JsonPropertyName("encrypted_body")] public string? EncryptedBody { get; set; }
        }

        sealed class UpsertEnvelope
        {
            [JsonPropertyName("status")] public string? Status { get; set; }
            [JsonPropertyName("data")]   public UpsertData? Data { get; set; }
        }

        sealed class UpsertData
        {
            [JsonPropertyName("note")] public RemoteNoteDto? Note { get; set; }
        }

        // Batch sync (POST /api/notes/sync)
        sealed class SyncOperation
        {
            [JsonPropertyName("op")]                  public string Op { get; set; } = "upsert";
            [JsonPropertyName("uuid")]                public string Uid { get; set; } = "";
            [JsonPropertyName("case_uuid")]           public string? CaseUuid { get; set; }
            [JsonPropertyName("expected_updated_at")] public string? ExpectedUpdatedAt { get; set; }
            [JsonPropertyName("data")]                public NotePayload? Data { get; set; }
        }

        sealed class SyncRequest
        {
            [JsonPropertyName("since")]      public string? Since { get; set; }
            [JsonPropertyName("operations")] public List<SyncOperation> Operations { get; set; } = new();
        }

        sealed class SyncEnvelope
        {
            [JsonPropertyName("status")] public string? Status { get; set; }
            [JsonPropertyName("data")]   public SyncData? Data { get; set; }
        }

        sealed class SyncData
        {
            [JsonPropertyName("server_time")] public string? ServerTime { get; set; }
            [JsonPropertyName("results")]     public List<SyncResult>? Results { get; set; }
            [JsonPropertyName("changes")]     public List<RemoteNoteDto>? Changes { get; set; }
        }

        sealed class SyncResult
        {
            [JsonPropertyName("index")]  public int Index { get; set; }
            [JsonPropertyName("uuid")]   public string? Uid { get; set; }
            [JsonPropertyName("status")] public string? Status { get; set; }
            [JsonPropertyName("code")]   public string? Code { get; set; }
            [JsonPropertyName("note")]   public RemoteNoteDto? Note { get; set; }
        }

        // -------------------------------------------------------------
        // Public entry
        // -------------------------------------------------------------

        public static async Task SyncNowAsync(CasesRepository repo)
        {
            // Re-set the bearer token here so the call is always authenticated.
            if (repo == null) return;
            var token = Helpers.SecureSessionStore.GetToken();
            if (string.IsNullOrWhiteSpace(token)) return;
            ApiClient.SetBearer(token);
            var enc = GetEnc();
            if (!enc.CanEncrypt()) return;

            // The same stored cursor is sent with every batch in this run, not the server time
            // returned by an earlier batch.
            string? since = LoadLastServerSyncCursor();
            _remoteChangesSkipped = false;
            var unsynced = await repo.GetUnsyncedNotesAsync().ConfigureAwait(false);
            // Case-insensitive so a result whose uuid differs only in letter case from the local
            // uid still finds its note.
            var byUid = new Dictionary<string, CaseNote>(StringComparer.OrdinalIgnoreCase);
            var ops = new List<SyncOperation>(unsynced.Count);

            foreach (var n in unsynced)
            {
                // A uid-less note is pushed on its own, in sequence, and never enters byUid, so
                // batch results cannot touch it.
                if (string.IsNullOrWhiteSpace(n.Uid))
                {
                    await PushSingleUpsertAsync(repo, n, enc).ConfigureAwait(false);
                    continue;
                }
                byUid[n.Uid] = n;
                // A note with a uid but no case uid produces no operation here and is left as it
                // is.
                if (!string.IsNullOrWhiteSpace(n.CaseUid))
                {
                    if (n.DeletedAt.HasValue)
                    {
                        ops.Add(new SyncOperation
                        {
                            Op = "delete",
                            Uid = n.Uid
                        });
                    }
                    else
                    {
                        ops.Add(new SyncOperation
                        {
                            Op = "upsert",
                            Uid = n.Uid,
                            CaseUuid = n.CaseUid!.ToLowerInvariant(),
                            Data = BuildPayload(n, enc)
                        });
                    }
                }
            }

            // Because this is a do-while, one POST is always made even with no pending operations:
            // with zero operations the chunk is empty, the request carries only since, skip
            // becomes 1, and the loop ends after pulling remote changes.
            int skip = 0;
            string? latestServerTime = null;

            do
            {
                var chunk = ops.Skip(skip).Take(MaxBatchOperations).ToList();
                var envelope2 = new SyncRequest
                {
                    Since = since,
                    Operations = chunk
                };

                string json = JsonSerializer.Serialize(envelope2, JsonOpts);
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                using var resp = await ApiClient.SyncHttp.PostAsync(SyncEndpoint, content).ConfigureAwait(false);

                // Thrown mid-loop, so results and changes from earlier batches stay applied
                // locally, but the cursor is not saved.
                if (resp.StatusCode == HttpStatusCode.Unauthorized)
                    throw new UnauthorizedAccessException("Unauthorized (token expired).");

                var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                // Returning here leaves the cursor unchanged, so later batches are not sent and
                // the next run repeats the pull from the old cursor.
                if (!resp.IsSuccessStatusCode)
                {
                    SyncErrorNotifier.Notify("Notes", body);
                    return;
                }

                var parsed = JsonSerializer.Deserialize<SyncEnvelope>(body, JsonOpts);
                // The status check ignores letter case here; any other status or a missing data
                // block is treated like an HTTP failure.
                if (parsed is null || !string.Equals(parsed.Status, "success", StringComparison.OrdinalIgnoreCase) || parsed.Data is null)
                {
                    SyncErrorNotifier.Notify("Notes", body);
                    return;
                }

                // Only overwritten when the response includes a server time, so the value kept is
                // from the last batch that reported one.
                if (parsed.Data.ServerTime is not null) latestServerTime = parsed.Data.ServerTime;

                bool hadError = false;
                if (parsed.Data.Results is not null)
                {
                    foreach (var r in parsed.Data.Results)
                    {
                        // Results without a uuid, or for notes not sent in this run, are ignored.
                        if (string.IsNullOrWhiteSpace(r.Uid)) continue;
                        if (!byUid.TryGetValue(r.Uid!, out var local)) continue;

                        switch (r.Status)
                        {
                            case "created":
                            case "updated":
                                // The server's numeric id, which may be null if the result carries
                                // no note, is handed to the repository along with the local id.
                                await repo.MarkNoteAsSyncedAsync(local.Id, r.Note?.Id).ConfigureAwait(false);
                                break;

                            case "deleted":
                            case "not_found":
                                // A not_found answer to either an upsert or a delete removes the
                                // local row outright rather than re-creating it.
                                await repo.HardDeleteNoteAsync(local.Id).ConfigureAwait(false);
                                break;

                            case "conflict":
                                // Server copy is applied via parsed.changes below.
                                // Do NOT mark as synced.
                                break;

                            default:
                                hadError = true;
                                break;
                        }
                    }
                }

                // Runs after the results, so for a conflicting note the server copy in this list
                // overwrites the local row that was left unsynced above.
                if (parsed.Data.Changes is not null && parsed.Data.Changes.Count > 0)
                    await ApplyRemoteChangesAsync(repo, enc, parsed.Data.Changes).ConfigureAwait(false);

                // One notification per batch with the whole response body, however many results
                // had an unrecognised status.
                if (hadError)
                    SyncErrorNotifier.Notify("Notes", body);

                // Advancing by at least 1 guarantees the loop ends even when the chunk is empty.
                skip += Math.Max(chunk.Count, 1);
            }
            while (skip < ops.Count);

            // Only persist cursor when the whole loop completes.
            if (!string.IsNullOrWhiteSpace(latestServerTime) && !_remoteChangesSkipped)
                SaveLastServerSyncCursor(latestServerTime!);
        }

        // -------------------------------------------------------------
        // Single-note new-row push (PUT /api/notes/{uuid})
        // -------------------------------------------------------------

        static async Task PushSingleUpsertAsync(CasesRepository repo, CaseNote n, CaseFieldEncryptionService enc)
        {
            // Returns before a uid is assigned, so an orphan note stays uid-less and is retried by
            // this path on every run.
            if (string.IsNullOrWhiteSpace(n.CaseUid))
            {
                // Note is not linked to a case (orphan). The server
                // requires case_uuid; skip rather than fabricate.
                return;
            }

            // deleted_at set + no Uid — nothing on the server yet, so just drop
            // locally.
            if (n.DeletedAt.HasValue)
            {
                await repo.HardDeleteNoteAsync(n.Id).ConfigureAwait(false);
                return;
            }

            // The uid is stored locally before the PUT, so if the request fails and the note is
            // still returned as unsynced, the next run sends it through the batch path under this
            // same uid instead of minting another.
            string newUid = Guid.NewGuid().ToString("D");
            await repo.SetNoteUidAsync(n.Id, newUid).ConfigureAwait(false);
            n.Uid = newUid;

            try
            {
                var payload = BuildPayload(n, enc);
                var req = new SingleUpsertRequest
                {
                    CaseUuid = n.CaseUid!.ToLowerInvariant(),
                    EncryptedBody = payload.EncryptedBody
                };

                string json = JsonSerializer.Serialize(req, JsonOpts);
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                // The uid is escaped into the path; the body carries only the lowercased case uuid
                // and the encrypted note.
                using var putReq = new HttpRequestMessage(HttpMethod.Put, NotesBase + "/" + Uri.EscapeDataString(n.Uid));
                putReq.Content = content;
                putReq.Headers.Accept.Clear();
                putReq.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                // Unlike the batch POST, this request goes through ApiClient.Http rather than
                // ApiClient.SyncHttp.
                using var resp = await ApiClient.Http.SendAsync(putReq).ConfigureAwait(false);

                if (resp.StatusCode == HttpStatusCode.Unauthorized)
                    throw new UnauthorizedAccessException("Unauthorized (token expired).");

                var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                {
                    SyncErrorNotifier.Notify("Notes", body);
                    return;
                }

                var parsed = JsonSerializer.Deserialize<UpsertEnvelope>(body, JsonOpts);
                // Here the status must match "success" exactly, including case, and the response
                // must contain a note; anything else is reported with the raw body.
                if (parsed?.Status == "success" && parsed.Data?.Note is not null)
                {
                    await repo.MarkNoteAsSyncedAsync(n.Id, parsed.Data.Note.Id).ConfigureAwait(false);
                    return;
                }

                SyncErrorNotifier.Notify("Notes", body);
            }
            catch (UnauthorizedAccessException) { throw; }
            catch (Exception ex)
            {
                // The Unauthorized catch above rethrows, so expiry still reaches the caller; every
                // other failure is only reported, and the batch loop goes on.
                SyncErrorNotifier.Notify("Notes", $"Single upsert {n.Uid} error: {ex.Message}");
            }
        }

        // -------------------------------------------------------------
        // Remote-change application
        // -------------------------------------------------------------

        static async Task ApplyRemoteChangesAsync(CasesRepository repo, CaseFieldEncryptionService enc, List<RemoteNoteDto> remote)
        {
            // Without a decryption key the whole list is dropped and the flag keeps the cursor in
            // place, so these changes are fetched again later.
            if (!enc.CanDecrypt())
            {
                _remoteChangesSkipped = true;
                return;
            }

            int applied = 0, failed = 0;
            foreach (var r in remote)
            {
                string uid = (r.Uid ?? "").Trim();
                string caseUid = (r.CaseUuid ?? "").Trim();
                // Entries without a uuid or case uuid are skipped silently and do not set the
                // flag, so the cursor may still move past them.
                if (string.IsNullOrWhiteSpace(uid) ||
                    string.IsNullOrWhiteSpace(caseUid)) continue;

                var (json, ok) = enc.TryDecrypt(r.EncryptedBody);
                // One undecryptable note is reported and blocks the cursor, but the remaining
                // notes are still applied.
                if (!ok)
                {
                    failed++;
                    _remoteChangesSkipped = true;
                    SyncErrorNotifier.Notify("Notes", $"Decryption failed for note {uid}");
                    continue;
                }

                var (date, text) = UnpackBody(json);
                // A missing or unparseable updated_at becomes the current time, created_at then
                // falls back to that updated value, and a null deleted date leaves the note live.
                var updated = ParseDate(r.UpdatedAt) ?? DateTimeOffset.UtcNow;
                var created = ParseDate(r.CreatedAt) ?? updated;
                var deleted = ParseDate(r.DeletedAt);

                await repo.UpsertNoteFromServerAsync(
                    uid: uid,
                    caseUid: caseUid,
                    noteDate: date,
                    text: text,
                    createdAt: created,
                    updatedAt: updated,
                    deletedAt: deleted,
                    remoteId: r.Id).ConfigureAwait(false);
                applied++;
            }
        }

        // -------------------------------------------------------------
        // Payload helpers
        // -------------------------------------------------------------

        static NotePayload BuildPayload(CaseNote n, CaseFieldEncryptionService enc)
        {
            // The round-trip "O" format keeps the offset so ParseDate on the receiving side
            // recovers the same instant; null text is sent as an empty string.
            var inner = new BodyShape
            {
                NoteDate = n.NoteDate.ToString("O"),
                Text = n.Text ?? ""
            };
            string json = JsonSerializer.Serialize(inner, JsonOpts);
            return new NotePayload { EncryptedBody = enc.Encrypt(json) };
        }

        /// <summary>
        /// Returns a date and text for any input and never throws to its caller.
        /// </summary>
        static (DateTimeOffset date, string text) UnpackBody(string body)
        {
            // An empty decrypted body yields the current time and empty text.
            if (string.IsNullOrWhiteSpace(body)) return (DateTimeOffset.UtcNow, "");
            try
            {
                var s = JsonSerializer.Deserialize<BodyShape>(body, JsonOpts);
                // A body that deserializes to null, such as the literal JSON null, keeps the raw
                // string as the text.
                if (s is null) return (DateTimeOffset.UtcNow, body);
                return ((ParseDate(s.NoteDate) ?? DateTimeOffset.UtcNow), s.Text ?? "");
            }
            catch
            {
                // Non-JSON content, for example the plain string hello, throws in Deserialize and
                // comes back as the current time with text hello.
                return (DateTimeOffset.UtcNow, body);
            }
        }

        /// <summary>
        /// Null, empty or unparseable input gives null, so callers choose their own fallback;
        /// parsing uses the current culture.
        /// </summary>
        static DateTimeOffset? ParseDate(string? s) =>
            DateTimeOffset.TryParse(s, out var d) ? d : null;

        // -------------------------------------------------------------
        // Last-sync timestamp
        // -------------------------------------------------------------

        static string? LoadLastServerSyncCursor()
        {
            // The key is passed through UserDatabase.ScopedKey, so the cursor is read and written
            // under the scoped name rather than the bare constant.
            string key = UserDatabase.ScopedKey(LastSyncKey);
            // A stored value that is not a string, or is blank, counts as no cursor, so since is
            // left out of the request.
            if (LocalData.LocalSettings.Values.TryGetValue(key, out object val) &&
                val is string s && !string.IsNullOrWhiteSpace(s))
                return s;
            return null;
        }

        static void SaveLastServerSyncCursor(string serverTime)
        {
            string key = UserDatabase.ScopedKey(LastSyncKey);
            // Overwrites any earlier cursor; called only after the whole batch loop completes with
            // nothing skipped.
            LocalData.LocalSettings.Values[key] = serverTime;
        }

        static string Truncate(string s) =>
            s.Length <= MaxBatchOperations ? s : s.Substring(0, MaxBatchOperations) + "...";
    }
}
