/*
 * Synchronizes the local client table with the server in one pass: unsynced local rows are
 * encrypted and pushed, and the changes the server reports are decrypted and written back. Rows
 * that never received a uid are pushed one by one with a PUT, after a fresh uid is stored locally.
 * Every other unsynced row becomes an upsert or delete operation, sent to the batch sync endpoint
 * in chunks. Each batch response carries per-operation results, which mark rows synced or
 * hard-delete them, and a list of remote changes, which ApplyRemoteChangesAsync decodes field by
 * field. The returned server_time is saved as the next cursor only if no remote change was
 * skipped; the static _remoteChangesSkipped flag tracks this, and SyncNowAsync resets it while
 * ApplyRemoteChangesAsync sets it.
 */
using static alteNor.Helpers.LocalData;
using alteNor.Data;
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

namespace alteNor.Helpers
{
    /// <summary>
    /// Push/pull offline άλλαγες πελατών με τον server.
    /// Server wire format: <c>api/clients/sync</c>. Cursor = <c>server_time</c> string (ISO8601).
    /// </summary>
    internal static class ClientsSyncService
    {
        /// <summary>
        /// Relative path of the batch endpoint, posted through ApiClient.SyncHttp. Each POST
        /// carries the since cursor and one chunk of operations.
        /// </summary>
        private const string SyncEndpoint = "api/clients/sync";
        /// <summary>
        /// Base path for the single-client PUT in PushSingleUpsertAsync, which appends the escaped
        /// uid.
        /// </summary>
        private const string ClientsBase = "api/clients";
        /// <summary>
        /// Settings key for the last server_time. It goes through UserDatabase.ScopedKey on both
        /// read and write, so load and save always address the same entry.
        /// </summary>
        private const string LastSyncKey = "clients_last_sync_server"; // ISO string
        /// <summary>
        /// Chunk size used by the batch loop in SyncNowAsync.
        /// </summary>
        private const int MaxBatchOperations = 500; // server enforces max 500 ops

        /// <summary>
        /// Shared serializer options for requests and responses. WhenWritingNull drops null
        /// properties, so a missing cursor omits "since", delete operations omit "data", and null
        /// encrypted fields are left out of payloads.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new()
        {
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };

        /// <summary>
        /// Encryption service created on the first GetEnc call and reused for the rest of the
        /// process.
        /// </summary>
        private static ClientFieldEncryptionService? _enc;
        /// <summary>
        /// Set when a remote change could not be decrypted, or decryption was unavailable, during
        /// the current SyncNowAsync run. It is checked before saving the cursor, so the skipped
        /// changes are requested again from the same since value next time.
        /// </summary>
        private static bool _remoteChangesSkipped;

        /// <summary>
        /// Builds the service from App.EncryptionKeyService on first use and returns the same
        /// instance afterwards.
        /// </summary>
        private static ClientFieldEncryptionService GetEnc()
            => _enc ??= new ClientFieldEncryptionService(App.EncryptionKeyService);

        /// <summary>
        /// Runs the push, the batch sync and the cursor update in that order. It returns quietly
        /// when there is no repository, token or usable key, and also when a batch fails or returns
        /// a non-success envelope. It throws UnauthorizedAccessException on a 401 from either the
        /// PUT or the batch POST, so the caller sees an expired session.
        /// </summary>
        public static async Task SyncNowAsync(ClientsRepository repo)
        {
            if (repo is null) return;

            var token = SecureSessionStore.GetToken();
            if (string.IsNullOrWhiteSpace(token)) return;
            // The bearer token is set on ApiClient once here, before both the single PUTs and the
            // batch POSTs run.
            ApiClient.SetBearer(token);
            var enc = GetEnc();
            // Checked before any work, so without a cached key no change is pulled either, not
            // only pushes.
            if (!enc.CanEncrypt()) return; // need cached key to push PII

            // Server είναι source of truth για cursor / since.
            var serverSince = LoadLastServerSyncCursor();
            // Cleared per run, so a skip in an earlier call cannot block saving this run's cursor.
            _remoteChangesSkipped = false;

            // ── PHASE 1: PUSH ─────────────────────────────────────────────────
            var unsynced = await repo.GetUnsyncedAsync().ConfigureAwait(false);

            // Map uid → client for fast conflict resolution. Cap at batch size by
            // sending in chunks; ο server επίσης επιβάλλει max 500 ops ανά call.
            var opsByUid = new Dictionary<string, Client>(StringComparer.OrdinalIgnoreCase);
            // Operations keep the order of the unsynced list. Rows pushed by PushSingleUpsertAsync
            // never enter this list or opsByUid, so no batch result can refer to them.
            var operations = new List<SyncOperation>(unsynced.Count);

            foreach (var c in unsynced)
            {
                // Offline-created row → first push needs Uid assigned locally & persisted BEFORE
                // sending so subsequent retry uses stable Uid (idempotency key on server).
                if (string.IsNullOrWhiteSpace(c.Uid))
                {
                    // The single push sets the Uid and may hard-delete the row or mark it synced
                    // itself. It swallows errors other than 401, so the loop continues with the
                    // next row.
                    await PushSingleUpsertAsync(repo, c, enc).ConfigureAwait(false);
                    continue;
                }

                // The case-insensitive map lets a result uid that differs only in letter case
                // still find its local row.
                opsByUid[c.Uid] = c;
                // A soft-deleted row is sent as a delete carrying only its uid; any other row is
                // sent with a full encrypted payload.
                if (c.DeletedAt.HasValue)
                    operations.Add(new SyncOperation { Op = "delete", Uid = c.Uid });
                else
                    operations.Add(new SyncOperation
                    {
                        Op = "upsert",
                        Uid = c.Uid,
                        Data = BuildPayload(c, enc),
                    });
            }

            // ── PHASE 2: SINGLE BATCH SYNC (max 500 ops per call) ─────────────
            string? latestServerTime = null;
            // Offset into operations where the next chunk starts.
            var i = 0;
            // A do-while sends at least one POST even with no operations, which then acts as a
            // pure pull of changes since the cursor. Example: 1203 operations give chunks of 500,
            // 500 and 203, with i going 500, 1000, 1203. With 0 operations, one empty chunk is
            // sent, i becomes 1 and the loop ends.
            do
            {
                // The chunk is materialized with ToList so its Count can drive the offset below.
                var batch = operations.Skip(i).Take(MaxBatchOperations).ToList();
                var request = new SyncRequest
                {
                    Since = serverSince,
                    Operations = batch,
                };

                // Every chunk repeats the same since value; only the operations differ between
                // requests.
                var json = JsonSerializer.Serialize(request, JsonOpts);
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                // Content and response are disposed at the end of each loop iteration, because the
                // loop body is their using scope.
                using var resp = await ApiClient.SyncHttp.PostAsync(SyncEndpoint, content).ConfigureAwait(false);

                // A 401 is checked before the body is read and thrown rather than returned, so it
                // ends the whole run, including any later chunks.
                if (resp.StatusCode == HttpStatusCode.Unauthorized)
                    throw new UnauthorizedAccessException("Unauthorized (token expired).");

                var respJson = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                // Any other failure status returns at once. Results and changes applied from
                // earlier chunks stay written, but the cursor is not saved, so the next run asks
                // again from the old since value.
                if (!resp.IsSuccessStatusCode)
                    return; // preserve local state, retry next call

                // A body that is not valid JSON throws JsonException out of SyncNowAsync, since
                // nothing here catches it.
                var env = System.Text.Json.JsonSerializer.Deserialize<SyncEnvelope>(respJson, JsonOpts);
                // The status is compared case-insensitively. A missing data object ends the run
                // the same way as a failure status, without saving the cursor.
                if (env is null || !string.Equals(env.Status, "success", StringComparison.OrdinalIgnoreCase) || env.Data == null) return;

                // Keeps the last non-null server_time across chunks; a chunk without one leaves
                // the earlier value in place.
                latestServerTime = env.Data.ServerTime ?? latestServerTime;

                // Per-op handling — each op may "conflict", "created", "updated", "not_found", "deleted".
                if (env.Data.Results is { Count: > 0 })
                {
                    foreach (var r in env.Data.Results)
                    {
                        // Results are matched by uid, not by index. Results with no uid, or with a
                        // uid not sent in this run, are ignored.
                        if (string.IsNullOrWhiteSpace(r.Uid) || !opsByUid.TryGetValue(r.Uid, out var local))
                            continue;

                        // Statuses are matched exactly and case-sensitively. An unlisted status
                        // leaves the row untouched and still unsynced.
                        switch (r.Status)
                        {
                            case "created":
                            case "updated":
                                // Marks the local row synced and records the server id from the
                                // returned client, passing null when the result carries no client.
                                await repo.MarkAsSyncedAsync(local.Id, r.Client?.Id).ConfigureAwait(false);
                                break;
                            case "deleted":
                                // The server confirmed the delete, so the local row is removed
                                // entirely instead of keeping its soft-delete marker.
                                await repo.HardDeleteAsync(local.Id).ConfigureAwait(false);
                                break;
                            case "not_found":
                                // A uid the server does not know is also removed locally, whether
                                // it was sent as an upsert or a delete.
                                await repo.HardDeleteAsync(local.Id).ConfigureAwait(false);
                                break;
                            // Because the row is not marked synced here, it stays unsynced for the
                            // next run, subject to what UpsertFromServerAsync does with any server
                            // copy in Changes.
                            case "conflict":
                                // left as is; server changes are applied below.
                                break;
                        }
                    }
                }

                // Apply remote changes.
                if (env.Data.Changes is { Count: > 0 })
                    await ApplyRemoteChangesAsync(repo, enc, env.Data.Changes).ConfigureAwait(false);

                // Advances by the chunk size. Math.Max keeps the offset moving when the chunk is
                // empty, so the loop cannot repeat on zero operations.
                i += Math.Max(batch.Count, 1);
            }
            while (i < operations.Count);

            // ── PHASE 3: Update Server Cursor ─────────────────────────────────
            // server_time είναι canonical cursor. Αποθήκευσε το για επόμενο push/pull call.
            if (!string.IsNullOrWhiteSpace(latestServerTime) && !_remoteChangesSkipped)
                SaveLastServerSyncCursor(latestServerTime);
        }

        /// <summary>
        /// First push μιας offline-created εγγραφής: δημιουργεί UUID + PUT /clients/{uuid}.
        /// Ο server κάνει upsert με το ίδιο uuid.
        /// </summary>
        private static async Task PushSingleUpsertAsync(ClientsRepository repo, Client c, ClientFieldEncryptionService enc)
        {
            // Generate + persist uid BEFORE network call so retries (if any) reuse the same key.
            var newUid = Guid.NewGuid().ToString("D");
            // The uid is written to the database before the PUT. A retry after a failed or
            // interrupted request therefore sends the same uid instead of a new one.
            await repo.SetUidAsync(c.Id, newUid).ConfigureAwait(false);
            // Keeps the in-memory row in step with the stored uid, because BuildPayload reads
            // c.Uid.
            c.Uid = newUid;

            // Only a 401 escapes this block. Anything else, including network or JSON exceptions,
            // leaves the row unsynced for the next run.
            try
            {
                // A row deleted before it ever reached the server is removed locally without any
                // request; the uid just stored goes with it.
                if (c.DeletedAt.HasValue)
                {
                    // Soft-deleted locally before first sync — nothing to push; hard delete locally.
                    await repo.HardDeleteAsync(c.Id).ConfigureAwait(false);
                    return;
                }

                var payload = BuildPayload(c, enc);
                var json = JsonSerializer.Serialize(payload, JsonOpts);
                using var content = new StringContent(json, Encoding.UTF8, "application/json");

                // The URL ends in the escaped uid, and the body repeats the same uid in its uuid
                // field, because BuildPayload copies the non-blank Uid.
                using var putReq = new HttpRequestMessage(HttpMethod.Put, $"{ClientsBase}/{Uri.EscapeDataString(newUid)}")
                {
                    Content = content
                };
                // Replaces any default Accept values on this request with application/json alone.
                putReq.Headers.Accept.Clear();
                putReq.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                // This call goes through ApiClient.Http, not the SyncHttp client used for the
                // batch POSTs.
                using var resp = await ApiClient.Http.SendAsync(putReq).ConfigureAwait(false);
                if (resp.StatusCode == HttpStatusCode.Unauthorized)
                    throw new UnauthorizedAccessException("Unauthorized (token expired).");

                var respJson = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                // On failure the uid stays stored, so the next run sees a row with a Uid and sends
                // it through the batch path instead.
                if (!resp.IsSuccessStatusCode)
                    return; // leave unsynced=1, will retry next pass

                var env = JsonSerializer.Deserialize<UpsertEnvelope>(respJson, JsonOpts);
                // The status is compared with exact case here, unlike the batch path. Without a
                // returned client the row stays unsynced, even on a success status.
                if (env?.Status == "success" && env.Data?.Client is { } srv)
                    await repo.MarkAsSyncedAsync(c.Id, srv.Id).ConfigureAwait(false);
            }
            catch (UnauthorizedAccessException) { throw; }
            catch { /* swallow network/format errors → row stays unsynced for retry */ }
        }

        // ── PULL HELPERS (canonical envelope) ────────────────────────────
        private static async Task ApplyRemoteChangesAsync(
            ClientsRepository repo, ClientFieldEncryptionService enc, List<RemoteClientDto> remote)
        {
            // Without a decryption key no change is written. The skip flag stops the cursor from
            // advancing, so these changes are requested again.
            if (!enc.CanDecrypt())
            {
                _remoteChangesSkipped = true;
                return;
            }

            var applied = 0;
            var failed = 0;

            foreach (var c in remote)
            {
                // A change without a uid cannot be matched locally and is dropped without notice.
                var uid = (c.Uid ?? "").Trim();
                if (string.IsNullOrWhiteSpace(uid)) continue;

                // A missing or unparseable updated_at falls back to the current time, and that
                // time also becomes CreatedAt when created_at is missing.
                var updatedAt = ParseDate(c.UpdatedAt) ?? DateTimeOffset.UtcNow;
                var deletedAt  = ParseDate(c.DeletedAt);

                var failedFields = new List<string>();
                // Records the field name when TryDecrypt reports failure and returns null for that
                // field. Every field is still tried, so the notice lists all the failures at once.
                string? Dec(string? v, string fieldName)
                {
                    var (text, ok) = enc.TryDecrypt(v);
                    if (!ok) { failedFields.Add(fieldName); return null; }
                    return text;
                }

                // Per-field decryption — track which fields fail
                var firstName   = Dec(c.EncryptedFirstName,      nameof(c.EncryptedFirstName));
                var lastName    = Dec(c.EncryptedLastName,       nameof(c.EncryptedLastName));
                var placeOfBirth= Dec(c.EncryptedPlaceOfBirth,   nameof(c.EncryptedPlaceOfBirth));
                var nationality = Dec(c.EncryptedNationality,    nameof(c.EncryptedNationality));
                var phone       = Dec(c.EncryptedPhoneNumber,    nameof(c.EncryptedPhoneNumber));
                var country     = Dec(c.EncryptedCountryOfResidence, nameof(c.EncryptedCountryOfResidence));
                var email       = Dec(c.EncryptedEmail,          nameof(c.EncryptedEmail));
                var city        = Dec(c.EncryptedCity,           nameof(c.EncryptedCity));
                var street      = Dec(c.EncryptedStreetAddress,  nameof(c.EncryptedStreetAddress));
                var postalCode  = Dec(c.EncryptedPostalCode,     nameof(c.EncryptedPostalCode));
                var vat         = Dec(c.EncryptedVatNumber,      nameof(c.EncryptedVatNumber));
                var taxOffice   = Dec(c.EncryptedTaxOffice,      nameof(c.EncryptedTaxOffice));
                var occupation  = Dec(c.EncryptedOccupation,     nameof(c.EncryptedOccupation));
                var ssn         = Dec(c.EncryptedSsn,            nameof(c.EncryptedSsn));
                var docNumber   = Dec(c.EncryptedDocumentNumber, nameof(c.EncryptedDocumentNumber));
                var issuingAuth = Dec(c.EncryptedIssuingAuthority,nameof(c.EncryptedIssuingAuthority));
                var fatherFirst = Dec(c.EncryptedFatherFirstName,nameof(c.EncryptedFatherFirstName));
                var fatherLast  = Dec(c.EncryptedFatherLastName, nameof(c.EncryptedFatherLastName));
                var motherFirst = Dec(c.EncryptedMotherFirstName,nameof(c.EncryptedMotherFirstName));
                var motherLast  = Dec(c.EncryptedMotherLastName, nameof(c.EncryptedMotherLastName));
                var spouseFirst = Dec(c.EncryptedSpouseFirstName,nameof(c.EncryptedSpouseFirstName));
                var spouseLast  = Dec(c.EncryptedSpouseLastName, nameof(c.EncryptedSpouseLastName));

                // A client with any failed field is skipped whole, so no stored record mixes
                // decrypted values with blanks from the same server row.
                if (failedFields.Count > 0)
                {
                    // Rollback: DO NOT write — notify user, skip this client
                    var sample = (c.EncryptedFirstName ?? c.EncryptedLastName ?? c.EncryptedEmail ?? "");
                    _ = FieldEncryptionServiceBase.IsLikelyEncrypted(sample);
                    // The message lists property names and the uid only; no field contents are
                    // included.
                    var msg = $"Decryption failed for client {uid} fields: {string.Join(", ", failedFields)}";
                    SyncErrorNotifier.Notify("Clients", msg);
                    failed++;
                    // A single skipped client holds back the cursor for the whole run.
                    _remoteChangesSkipped = true;
                    continue;
                }

                // Null decrypted text becomes an empty string and a null number becomes 0, so this
                // mapping writes no null text fields. Dates stay nullable.
                var client = new Client
                {
                    Uid                   = uid,
                    RemoteId              = c.Id,
                    FirstName             = firstName ?? "",
                    LastName              = lastName ?? "",
                    Gender                = c.Gender ?? 0,
                    DateOfBirth           = ParseDate(c.DateOfBirth),
                    PlaceOfBirth          = placeOfBirth ?? "",
                    Nationality           = nationality ?? "",
                    PhoneNumber           = phone ?? "",
                    CountryOfResidence    = country ?? "",
                    Email                 = email ?? "",
                    City                  = city ?? "",
                    StreetAddress         = street ?? "",
                    PostalCode            = postalCode ?? "",
                    VatNumber             = vat ?? "",
                    TaxOffice             = taxOffice ?? "",
                    Occupation            = occupation ?? "",
                    Amka                  = ssn ?? "",
                    DocumentType          = c.DocumentType ?? 0,
                    DocumentNumber        = docNumber ?? "",
                    DocumentIssueDate     = ParseDate(c.DocumentIssueDate),
                    DocumentExpiryDate    = ParseDate(c.DocumentExpiryDate),
                    IssuingAuthority      = issuingAuth ?? "",
                    FatherFirstName       = fatherFirst ?? "",
                    FatherLastName        = fatherLast ?? "",
                    MotherFirstName       = motherFirst ?? "",
                    MotherLastName        = motherLast ?? "",
                    MaritalStatus         = c.MaritalStatus ?? 0,
                    SpouseFirstName       = spouseFirst ?? "",
                    SpouseLastName        = spouseLast ?? "",
                    CreatedAt             = ParseDate(c.CreatedAt) ?? updatedAt,
                    UpdatedAt             = updatedAt,
                    DeletedAt             = deletedAt,
                };

                // Clients are written one at a time. A throw here stops the remaining changes and
                // propagates out of SyncNowAsync.
                await repo.UpsertFromServerAsync(client).ConfigureAwait(false);
                applied++;
            }
        }

        /// <summary>
        /// Uses DateTimeOffset.TryParse with the current culture. Null, blank or unparseable text
        /// gives null instead of an exception.
        /// </summary>
        private static DateTimeOffset? ParseDate(string? s)
            => DateTimeOffset.TryParse(s, out var dto) ? dto : (DateTimeOffset?)null;

        /// <summary>
        /// Returns null when the key is absent, holds a non-string or is blank. JsonOpts then omits
        /// the null cursor from the request.
        /// </summary>
        private static string? LoadLastServerSyncCursor()
        {
            var key = UserDatabase.ScopedKey(LastSyncKey);
            if (!LocalSettings.Values.TryGetValue(key, out var val)) return null;
            return val is string s && !string.IsNullOrWhiteSpace(s) ? s : null;
        }

        /// <summary>
        /// Overwrites the previous cursor; only the end of SyncNowAsync calls it.
        /// </summary>
        private static void SaveLastServerSyncCursor(string serverTime)
        {
            LocalSettings.Values[UserDatabase.ScopedKey(LastSyncKey)] = serverTime;
        }

        /// <summary>
        /// Every text field goes through enc.Encrypt, while gender, document type, marital status
        /// and dates are sent in plain form. A blank Uid becomes null, and JsonOpts drops it.
        /// </summary>
        private static ClientPayload BuildPayload(Client c, ClientFieldEncryptionService enc) => new()
        {
            Uid                        = string.IsNullOrWhiteSpace(c.Uid) ? null : c.Uid,
            EncryptedFirstName         = enc.Encrypt(c.FirstName),
            EncryptedLastName          = enc.Encrypt(c.LastName),
            Gender                     = c.Gender,
            DateOfBirth                = FormatDate(c.DateOfBirth),
            EncryptedPlaceOfBirth      = enc.Encrypt(c.PlaceOfBirth),
            EncryptedNationality       = enc.Encrypt(c.Nationality),
            EncryptedPhoneNumber       = enc.Encrypt(c.PhoneNumber),
            EncryptedCountryOfResidence= enc.Encrypt(c.CountryOfResidence),
            EncryptedEmail             = enc.Encrypt(c.Email),
            EncryptedCity              = enc.Encrypt(c.City),
            EncryptedStreetAddress     = enc.Encrypt(c.StreetAddress),
            EncryptedPostalCode        = enc.Encrypt(c.PostalCode),
            EncryptedVatNumber         = enc.Encrypt(c.VatNumber),
            EncryptedTaxOffice         = enc.Encrypt(c.TaxOffice),
            EncryptedOccupation        = enc.Encrypt(c.Occupation),
            EncryptedSsn               = enc.Encrypt(c.Amka),
            DocumentType               = c.DocumentType,
            EncryptedDocumentNumber    = enc.Encrypt(c.DocumentNumber),
            DocumentIssueDate          = FormatDate(c.DocumentIssueDate),
            DocumentExpiryDate         = FormatDate(c.DocumentExpiryDate),
            EncryptedIssuingAuthority  = enc.Encrypt(c.IssuingAuthority),
            EncryptedFatherFirstName   = enc.Encrypt(c.FatherFirstName),
            EncryptedFatherLastName    = enc.Encrypt(c.FatherLastName),
            EncryptedMotherFirstName   = enc.Encrypt(c.MotherFirstName),
            EncryptedMotherLastName    = enc.Encrypt(c.MotherLastName),
            MaritalStatus              = c.MaritalStatus,
            EncryptedSpouseFirstName   = enc.Encrypt(c.SpouseFirstName),
            EncryptedSpouseLastName    = enc.Encrypt(c.SpouseLastName),
        };

        /// <summary>
        /// Keeps the calendar date of the value as stored, without converting to UTC. For example,
        /// 1990-03-05 01:00 at +02:00 gives "1990-03-05", although that instant falls on 1990-03-04
        /// in UTC.
        /// </summary>
        private static string? FormatDate(DateTimeOffset? dt)
            => dt.HasValue ? dt.Value.ToString("yyyy-MM-dd") : null;

        private static string? Truncate(string s)
            => s.Length <= MaxBatchOperations ? s : s[..MaxBatchOperations] + "...";

        // ── WIRE MODELS ──────────────────────────────────────────────────────
        private sealed class ClientPayload
        {
            /// <summary>
            /// Body shared by the single PUT and the batch upserts. JsonPropertyName fixes the
            /// snake_case names the server reads.
            /// </summary>
            [JsonPropertyName("uuid")]                      public string? Uid { get; set; }
            [JsonPropertyName("encrypted_first_name")]      public string? EncryptedFirstName { get; set; }
            [JsonPropertyName("encrypted_last_name")]       public string? EncryptedLastName { get; set; }
            /// <summary>
            /// Non-nullable ints are always written, including 0, because WhenWritingNull drops
            /// only nulls.
            /// </summary>
            [JsonPropertyName("gender")]                    public int Gender { get; set; }
            /// <summary>
            /// Dates travel as yyyy-MM-dd strings produced by FormatDate.
            /// </summary>
            [JsonPropertyName("date_of_birth")]             public string? DateOfBirth { get; set; }
            [JsonPropertyName("encrypted_place_of_birth")]  public string? EncryptedPlaceOfBirth { get; set; }
            [JsonPropertyName("encrypted_nationality")]     public string? EncryptedNationality { get; set; }
            [JsonPropertyName("encrypted_phone_number")]    public string? EncryptedPhoneNumber { get; set; }
            [JsonPropertyName("encrypted_country_of_residence")] public string? EncryptedCountryOfResidence { get; set; }
            [JsonPropertyName("encrypted_email")]           public string? EncryptedEmail { get; set; }
            [JsonPropertyName("encrypted_city")]            public string? EncryptedCity { get; set; }
            [JsonPropertyName("encrypted_street_address")]  public string? EncryptedStreetAddress { get; set; }
            [JsonPropertyName("encrypted_postal_code")]     public string? EncryptedPostalCode { get; set; }
            [JsonPropertyName("encrypted_vat_number")]      public string? EncryptedVatNumber { get; set; }
            [JsonPropertyName("encrypted_tax_office")]      public string? EncryptedTaxOffice { get; set; }
            [JsonPropertyName("encrypted_occupation")]      public string? EncryptedOccupation { get; set; }
            [JsonPropertyName("encrypted_ssn")]             public string? EncryptedSsn { get; set; }
            [JsonPropertyName("document_type")]             public int DocumentType { get; set; }
            [JsonPropertyName("encrypted_document_number")] public string? EncryptedDocumentNumber { get; set; }
            [JsonPropertyName("document_issue_date")]       public string? DocumentIssueDate { get; set; }
            [JsonPropertyName("document_expiry_date")]      public string? DocumentExpiryDate { get; set; }
            [JsonPropertyName("encrypted_issuing_authority")] public string? EncryptedIssuingAuthority { get; set; }
            [JsonPropertyName("encrypted_father_first_name")]  public string? EncryptedFatherFirstName { get; set; }
            [JsonPropertyName("encrypted_father_last_name")]   public string? EncryptedFatherLastName { get; set; }
            [JsonPropertyName("encrypted_mother_first_name")]  public string? EncryptedMotherFirstName { get; set; }
            [JsonPropertyName("encrypted_mother_last_name")]   public string? EncryptedMotherLastName { get; set; }
            [JsonPropertyName("marital_status")]            public int MaritalStatus { get; set; }
            [JsonPropertyName("encrypted_spouse_first_name")] public string? EncryptedSpouseFirstName { get; set; }
            [JsonPropertyName("encrypted_spouse_last_name")] public string? EncryptedSpouseLastName { get; set; }
        }

        private sealed class RemoteClientDto
        {
            /// <summary>
            /// Server shape of a client in results, changes and the PUT reply. Numbers are
            /// nullable, so a missing value maps to 0 in ApplyRemoteChangesAsync instead of failing
            /// deserialization.
            /// </summary>
            [JsonPropertyName("id")]                        public int? Id { get; set; }
            [JsonPropertyName("uuid")]                      public string? Uid { get; set; }
            [JsonPropertyName("encrypted_first_name")]      public string? EncryptedFirstName { get; set; }
            [JsonPropertyName("encrypted_last_name")]       public string? EncryptedLastName { get; set; }
            [JsonPropertyName("gender")]                    public int? Gender { get; set; }
            [JsonPropertyName("date_of_birth")]             public string? DateOfBirth { get; set; }
            [JsonPropertyName("encrypted_place_of_birth")]  public string? EncryptedPlaceOfBirth { get; set; }
            [JsonPropertyName("encrypted_nationality")]     public string? EncryptedNationality { get; set; }
            [JsonPropertyName("encrypted_phone_number")]    public string? EncryptedPhoneNumber { get; set; }
            [JsonPropertyName("encrypted_country_of_residence")] public string? EncryptedCountryOfResidence { get; set; }
            [JsonPropertyName("encrypted_email")]           public string? EncryptedEmail { get; set; }
            [JsonPropertyName("encrypted_city")]            public string? EncryptedCity { get; set; }
            [JsonPropertyName("encrypted_street_address")]  public string? EncryptedStreetAddress { get; set; }
            [JsonPropertyName("encrypted_postal_code")]     public string? EncryptedPostalCode { get; set; }
            [JsonPropertyName("encrypted_vat_number")]      public string? EncryptedVatNumber { get; set; }
            [JsonPropertyName("encrypted_tax_office")]      public string? EncryptedTaxOffice { get; set; }
            [JsonPropertyName("encrypted_occupation")]      public string? EncryptedOccupation { get; set; }
            [JsonPropertyName("encrypted_ssn")]             public string? EncryptedSsn { get; set; }
            [JsonPropertyName("document_type")]             public int? DocumentType { get; set; }
            [JsonPropertyName("encrypted_document_number")] public string? EncryptedDocumentNumber { get; set; }
            [JsonPropertyName("document_issue_date")]       public string? DocumentIssueDate { get; set; }
            [JsonPropertyName("document_expiry_date")]      public string? DocumentExpiryDate { get; set; }
            [JsonPropertyName("encrypted_issuing_authority")] public string? EncryptedIssuingAuthority { get; set; }
            [JsonPropertyName("encrypted_father_first_name")]  public string? EncryptedFatherFirstName { get; set; }
            [JsonPropertyName("encrypted_father_last_name")]   public string? EncryptedFatherLastName { get; set; }
            [JsonPropertyName("encrypted_mother_first_name")]  public string? EncryptedMotherFirstName { get; set; }
            [JsonPropertyName("encrypted_mother_last_name")]   public string? EncryptedMotherLastName { get; set; }
            [JsonPropertyName("marital_status")]            public int? MaritalStatus { get; set; }
            [JsonPropertyName("encrypted_spouse_first_name")] public string? EncryptedSpouseFirstName { get; set; }
            [JsonPropertyName("encrypted_spouse_last_name")] public string? EncryptedSpouseLastName { get; set; }
            /// <summary>
            /// Timestamps are kept as raw strings and parsed later by ParseDate; unparseable ones
            /// become null.
            /// </summary>
            [JsonPropertyName("created_at")]                public string? CreatedAt { get; set; }
            [JsonPropertyName("updated_at")]                public string? UpdatedAt { get; set; }
            [JsonPropertyName("deleted_at")]                public string? DeletedAt { get; set; }
        }

        // Wire models — call /api/clients/sync
        private sealed class SyncRequest
        {
            /// <summary>
            /// The server_time saved by a previous run, or omitted on the first sync.
            /// </summary>
            [JsonPropertyName("since")]      public string? Since { get; set; }
            [JsonPropertyName("operations")] public List<SyncOperation> Operations { get; set; } = new();
        }

        private sealed class SyncOperation
        {
            /// <summary>
            /// Set to "upsert" or "delete" by SyncNowAsync.
            /// </summary>
            [JsonPropertyName("op")]                public string Op { get; set; } = "upsert";
            [JsonPropertyName("uuid")]              public string Uid { get; set; } = "";
            /// <summary>
            /// Left null for deletes, so JsonOpts omits it.
            /// </summary>
            [JsonPropertyName("data")]              public ClientPayload? Data { get; set; }
            [JsonPropertyName("expected_updated_at")] public string? ExpectedUpdatedAt { get; set; }
        }

        private sealed class SyncEnvelope
        {
            /// <summary>
            /// Compared case-insensitively with "success" before any data is used.
            /// </summary>
            [JsonPropertyName("status")] public string? Status { get; set; }
            [JsonPropertyName("data")]   public SyncData? Data { get; set; }
        }

        private sealed class SyncData
        {
            [JsonPropertyName("server_time")] public string? ServerTime { get; set; }
            [JsonPropertyName("results")]     public List<SyncResult>? Results { get; set; }
            /// <summary>
            /// Remote clients handed to ApplyRemoteChangesAsync after this chunk's results are
            /// processed.
            /// </summary>
            [JsonPropertyName("changes")]     public List<RemoteClientDto>? Changes { get; set; }
        }

        private sealed class SyncResult
        {
            [JsonPropertyName("index")]   public int Index { get; set; }
            [JsonPropertyName("uuid")]    public string? Uid { get; set; }
            [JsonPropertyName("status")]  public string? Status { get; set; } // created/updated/deleted/conflict/not_found
            [JsonPropertyName("code")]    public string? Code { get; set; }
            /// <summary>
            /// For created and updated results, MarkAsSyncedAsync stores this client's Id.
            /// </summary>
            [JsonPropertyName("client")]  public RemoteClientDto? Client { get; set; }
        }

        private sealed class UpsertEnvelope
        {
            /// <summary>
            /// The single PUT counts as done only when this equals "success" exactly and a client
            /// with data is returned.
            /// </summary>
            [JsonPropertyName("status")] public string? Status { get; set; }
            [JsonPropertyName("data")]   public UpsertData? Data { get; set; }
        }

        private sealed class UpsertData
        {
            [JsonPropertyName("client")] public RemoteClientDto? Client { get; set; }
        }
    }
}
