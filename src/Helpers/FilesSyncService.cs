/*
 * Keeps local case-file records, meaning their encrypted metadata and their encrypted binary
 * blobs, in step with a server. A sync run first pushes unsynced local rows to the sync endpoint
 * as batched upsert and delete operations. It then applies each batch's results and any remote
 * changes returned with it, uploads queued blobs, and pulls changes alone when nothing was pushed.
 * The server time from the responses becomes the per-user cursor in local settings for the next
 * run. A file's metadata must reach the server, and so give the row a uid, before its blob can be
 * uploaded. Blobs for remote rows are downloaded only when requested.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Windows.Storage;
using alteNor.Models;
using alteNor.Data;

namespace alteNor.Helpers
{
    /// <summary>
    /// Stateless apart from the cached encryption service and the cursor stored in local settings,
    /// so every entry point first reads the session token and sets it as the bearer on ApiClient.
    /// </summary>
    internal static class FilesSyncService
    {
        /// <summary>
        /// Reads are case-insensitive, and null properties are dropped on write, so a first-run
        /// request with no cursor has no "since" key and the always-null checksum never appears in
        /// bodies.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };

        private const string SyncEndpoint = "api/case_files/sync";
        private const string FilesBase = "api/case_files";
        /// <summary>
        /// Stored under UserDatabase.ScopedKey, so each user keeps a separate cursor.
        /// </summary>
        private const string LastSyncKey = "case_files_last_sync_server";
        /// <summary>
        /// Caps operations per POST: 1200 pending ops go out as batches of 500, 500 and 200.
        /// </summary>
        private const int MaxBatchOperations = 500;

        /// <summary>
        /// Created on first use from App.EncryptionKeyService and reused for later calls.
        /// </summary>
        private static CaseFieldEncryptionService? _enc;
        private static CaseFieldEncryptionService GetEnc()
            => _enc ??= new CaseFieldEncryptionService(App.EncryptionKeyService);

        // =========================================================
        // Public entrypoints
        // =========================================================

        /// <summary>
        /// Full bidirectional sync for case_files. Pushes local pending rows then pulls
        /// remote changes since the last successful cursor.
        /// </summary>
        public static async Task SyncNowAsync(CasesRepository repo)
        {
            // Every early return in this method exits without notifying; pending rows stay pending
            // for the next run.
            if (repo == null) return;
            string? token = SecureSessionStore.GetToken();
            if (string.IsNullOrWhiteSpace(token)) return;
            ApiClient.SetBearer(token);

            var enc = GetEnc();
            if (!enc.CanEncrypt()) return; // can't sync without ability to encrypt

            // Read once before pushing, so every batch and the pull-only request send the same
            // cursor.
            string? since = LoadLastServerSyncCursor();

            // ----- Push (operations) -----
            var pending = await repo.GetUnsyncedFilesAsync().ConfigureAwait(false);
            // Maps uid to local row so server results can be matched back; matching ignores case,
            // as uids are sent lowercased elsewhere.
            var byUid = new Dictionary<string, CaseFile>(StringComparer.OrdinalIgnoreCase);
            var ops = new List<SyncOperation>();
            // Filled from two sources: rows whose metadata is already synced, and rows the server
            // confirms as created or updated.
            var blobsToUpload = new List<CaseFile>();

            foreach (var f in pending)
            {
                // Files without Uid: fall back to single upsert, which assigns one.
                if (string.IsNullOrWhiteSpace(f.Uid))
                {
                    // That path assigns a uid, does its own PUT and blob upload, and adds nothing
                    // to ops, so it does not suppress the pull-only step.
                    await PushSingleUpsertAsync(repo, f, enc).ConfigureAwait(false);
                    continue;
                }

                // Skipped rows keep their unsynced status and are retried on a later run.
                if (string.IsNullOrWhiteSpace(f.CaseUid)) continue; // parent case not synced yet

                // Metadata already synced but the binary is not: only the blob needs uploading.
                if (f.SyncStatus == 0 && !f.BlobSynced && !f.DeletedAt.HasValue)
                {
                    blobsToUpload.Add(f);
                    continue;
                }

                // Only rows that become operations are indexed, so a server result for a blob-only
                // row is ignored.
                byUid[f.Uid] = f;

                if (f.DeletedAt.HasValue)
                {
                    // A delete carries only op and uuid; its other fields are null and are omitted
                    // on serialization.
                    ops.Add(new SyncOperation { Op = "delete", Uid = f.Uid });
                }
                else
                {
                    // The null-forgiving operator on CaseUid is backed by the whitespace check
                    // above.
                    ops.Add(new SyncOperation
                    {
                        Op = "upsert",
                        Uid = f.Uid,
                        CaseUuid = f.CaseUid!.ToLowerInvariant(),
                        Data = BuildPayload(f, enc),
                    });
                }
            }

            // Stays null if no batch response carries server_time, in which case the stored cursor
            // is left unchanged.
            string? newServerTime = null;

            // Send ops in batches of MaxBatchOperations.
            // For each batch the files are marked as synced according to the server results.
            int offset = 0;
            while (offset < ops.Count)
            {
                // Example with 1200 ops: offsets 0, 500 and 1000 give slices of 500, 500 and 200.
                var slice = ops.Skip(offset).Take(MaxBatchOperations).ToList();
                var req = new SyncRequest
                {
                    Since = since,
                    Operations = slice,
                };

                string body = JsonSerializer.Serialize(req, JsonOpts);
                using var content = new StringContent(body, Encoding.UTF8, "application/json");
                using var resp = await ApiClient.SyncHttp.PostAsync(SyncEndpoint, content).ConfigureAwait(false);

                // Detect Unauthorized before reading the body
                if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    throw new UnauthorizedAccessException("Unauthorized (token expired).");

                // The body is read before the status check so the raw text can be passed to the
                // notifier.
                string raw = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);

                // Returning here abandons the remaining batches, the blob uploads, the pull and
                // the cursor save; rows already marked by earlier batches keep their marks.
                if (!resp.IsSuccessStatusCode) {
                    SyncErrorNotifier.Notify("Files", raw);
                    return;
                }

                // A body that is not valid JSON makes Deserialize throw, and nothing in this
                // method catches it, so it reaches the caller.
                var env = JsonSerializer.Deserialize<SyncEnvelope>(raw, JsonOpts);
                if (env == null || !string.Equals(env.Status, "success", StringComparison.OrdinalIgnoreCase) || env.Data == null) {
                    SyncErrorNotifier.Notify("Files", raw);
                    return;
                }

                // Keep the server time as the next pull cursor.
                newServerTime = env.Data.ServerTime ?? newServerTime;
                bool hadError = false;

                // Mark sync_status on every op we know about, and queue blob uploads
                if (env.Data.Results != null && env.Data.Results.Count > 0)
                {
                    foreach (var r in env.Data.Results)
                    {
                        // The result's index field is not consulted; matching is by uid only.
                        if (string.IsNullOrWhiteSpace(r.Uid) || !byUid.TryGetValue(r.Uid, out var f)) continue;
                        switch (r.Status)
                        {
                            case "created":
                            case "updated":
                                // Passes the server's id from the returned case_file, or null when
                                // the result has none.
                                await repo.MarkFileMetadataSyncedAsync(f.Id, r.CaseFile?.Id).ConfigureAwait(false);
                                // Deleted rows never get a blob upload.
                                if (f.DeletedAt == null)
                                {
                                    blobsToUpload.Add(f);
                                }

                                break;
                            case "deleted":
                            case "not_found":
                                // A confirmed delete and a delete of an unknown uid both end with
                                // the local row removed outright.
                                await repo.HardDeleteFileAsync(f.Id).ConfigureAwait(false);
                                break;
                            case "conflict":
                                // Server has newer; next pull will overwrite local cache.
                                break;
                            default:
                                // Unrecognised statuses leave the row unsynced for retry; the
                                // error is reported once per batch after the loop, with the whole
                                // response body.
                                hadError = true;
                                break;
                        }
                    }
                }

                // Apply remote rows
                if (env.Data.Changes != null && env.Data.Changes.Count > 0)
                {
                    // Remote changes arrive with every push batch, which is why the separate pull
                    // only runs when no operations were sent.
                    await ApplyRemoteChangesAsync(repo, enc, env.Data.Changes).ConfigureAwait(false);
                }

                if (hadError)
                {
                    SyncErrorNotifier.Notify("Files", raw);
                }

                // Math.Max keeps the loop advancing even if a slice were empty.
                offset += Math.Max(slice.Count, 1);
            }

            // ----- Upload Blobs -----
            foreach (var f in blobsToUpload)
            {
                // Uploads run one after another after all batches; an expired token still aborts
                // the run, while other failures are reported and the loop continues.
                try { await UploadBlobAsync(repo, f).ConfigureAwait(false); }
                catch (UnauthorizedAccessException) { throw; }
                catch (Exception e)
                { SyncErrorNotifier.Notify("Files", $"Blob upload {f.Uid} error: {e.Message}"); }
            }

            // ----- Pull only (no outstanding push) -----
            if (ops.Count == 0)
            {
                // The lambda writes the captured local, so a server time from the pull becomes the
                // cursor saved below.
                await PullOnlyAsync(repo, enc, since, t => newServerTime = t).ConfigureAwait(false);
            }

            // Reached only on paths that did not return early, so a failed batch never advances
            // the cursor.
            if (!string.IsNullOrWhiteSpace(newServerTime))
            {
                SaveLastServerSyncCursor(newServerTime);
            }
        }

        /// <summary>
        /// Make sure the file's encrypted blob is on disk. If local file is missing,
        /// download from the server. Returns the (possibly updated) CaseFile row.
        /// </summary>
        public static async Task<CaseFile?> EnsureBlobDownloadedAsync(CasesRepository repo, CaseFile? f)
        {
            // In every case where nothing can be done, including no uid or no token, the input row
            // is returned unchanged.
            if (repo == null || f == null || string.IsNullOrWhiteSpace(f.Uid)) return f;
            // An existing local file counts as downloaded; no size or content check is made.
            if (!string.IsNullOrWhiteSpace(f.FilePath) && File.Exists(f.FilePath)) return f;

            string? token = SecureSessionStore.GetToken();
            if (string.IsNullOrWhiteSpace(token)) return f;
            ApiClient.SetBearer(token);

            // Local destination inside the app's local folder
            var caseFolder = await LocalData.GetLocalFolderAsync().ConfigureAwait(false);
            // One subfolder per CaseId, reused if it already exists.
            var subFolder = await caseFolder
                .CreateFolderAsync($"CaseFiles_{f.CaseId}", Windows.Storage.CreationCollisionOption.OpenIfExists);

            // Rows created from server changes are named uid plus ".mloenc", so this fallback
            // produces the same name.
            string targetName = string.IsNullOrWhiteSpace(f.FileName)
                ? $"{f.Uid}.mloenc"
                : f.FileName;
            string targetPath = Path.Combine(subFolder.Path, targetName);

            // The uid is escaped before being placed in the path, as in the other file URLs.
            string url = $"{FilesBase}/{Uri.EscapeDataString(f.Uid)}/download";

            using var resp = await ApiClient.FileHttp.GetAsync(url).ConfigureAwait(false);
            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                throw new UnauthorizedAccessException("Unauthorized (token expired).");

            if (!resp.IsSuccessStatusCode)
            {
                string? raw;
                raw = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                // The response body is used as the error message, with the status code as a
                // fallback.
                SyncErrorNotifier.Notify("Files", raw ?? $"Download failed HTTP {(int)resp.StatusCode}");
                return f;
            }

            // Stream to disk
            await using (var src = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
            await using (var dst = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
            {
                await src.CopyToAsync(dst).ConfigureAwait(false);
            }

            // The new path is stored by uid and the row is reloaded so the caller gets current
            // values; if the lookup returns null, the input row is returned.
            await repo.UpdateFilePathByUidAsync(f.Uid, targetPath).ConfigureAwait(false);
            return await repo.GetFileByUidAsync(f.Uid).ConfigureAwait(false) ?? f;
        }

        // =========================================================
        // Pull-only (no outstanding push)
        // =========================================================

        private static async Task PullOnlyAsync(CasesRepository repo, CaseFieldEncryptionService enc, string? since, Action<string> setCursor)
        {
            // An empty operations list with the cursor asks the server only for changes since that
            // time.
            var req = new SyncRequest { Since = since, Operations = new List<SyncOperation>() };
            string body = JsonSerializer.Serialize(req, JsonOpts);
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var resp = await ApiClient.SyncHttp.PostAsync(SyncEndpoint, content).ConfigureAwait(false);

            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                throw new UnauthorizedAccessException("Unauthorized (token expired).");

            string raw = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            // Unlike the push path, a failed pull is not reported; the cursor simply stays unset.
            if (!resp.IsSuccessStatusCode) return;

            var env = JsonSerializer.Deserialize<SyncEnvelope>(raw, JsonOpts);
            if (env?.Data == null) return;
            // Uses the callback so the caller decides when the cursor is saved.
            if (!string.IsNullOrWhiteSpace(env.Data.ServerTime)) setCursor(env.Data.ServerTime);
            if (env.Data.Changes?.Count > 0)
            {
                // The null-forgiving operator is safe because a positive Count implies the list
                // exists.
                await ApplyRemoteChangesAsync(repo, enc, env.Data.Changes!).ConfigureAwait(false);
            }
        }

        // =========================================================
        // Single-file upsert (for files without Uid yet)
        // =========================================================

        private static async Task PushSingleUpsertAsync(CasesRepository repo, CaseFile f, CaseFieldEncryptionService enc)
        {
            // Without a parent case uid nothing is sent and the row stays pending.
            if (string.IsNullOrWhiteSpace(f.CaseUid)) return;
            // A row that never had a uid was never sent, so a local delete is completed by
            // removing the row without any request.
            if (f.DeletedAt != null)
            {
                await repo.HardDeleteFileAsync(f.Id).ConfigureAwait(false);
                return;
            }

            // Assign a uid first so the local row has one immediately (otherwise the blob upload step can't run).
            string newUid = Guid.NewGuid().ToString("D");
            // The uid is persisted before the PUT. If the PUT fails, the next run finds a uid and
            // sends the row through the batched path instead.
            await repo.SetFileUidAsync(f.Id, newUid).ConfigureAwait(false);
            f.Uid = newUid;

            // Upsert metadata record to the related case.
            try
            {
                // Same encrypted fields as a batch operation, flattened alongside the lowercased
                // case uuid.
                var payload = BuildPayload(f, enc);
                string body = JsonSerializer.Serialize(new SingleUpsertRequest
                {
                    CaseUuid = f.CaseUid!.ToLowerInvariant(),
                    EncryptedOriginalName = payload.EncryptedOriginalName,
                    EncryptedMimeType = payload.EncryptedMimeType,
                    FileSize = payload.FileSize,
                    EncryptedChecksum = payload.EncryptedChecksum,
                    EncryptionMetadata = payload.EncryptionMetadata,
                }, JsonOpts);

                using var content = new StringContent(body, Encoding.UTF8, "application/json");
                // PUT to the file's own URL on ApiClient.Http, not the sync or file clients.
                using var putReq = new HttpRequestMessage(HttpMethod.Put, FilesBase + "/" + Uri.EscapeDataString(f.Uid!))
                {
                    Content = content,
                };
                // Replaces any default Accept values so the server answers with JSON.
                putReq.Headers.Accept.Clear();
                putReq.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                using var resp = await ApiClient.Http.SendAsync(putReq).ConfigureAwait(false);
                if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    throw new UnauthorizedAccessException("Unauthorized (token expired).");

                string raw = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode)
                {
                    SyncErrorNotifier.Notify("Files", raw);
                    return;
                }

                var env = JsonSerializer.Deserialize<UpsertEnvelope>(raw, JsonOpts);
                // This status check is an exact, case-sensitive match, unlike the batch path.
                if (env?.Status != "success") {
                    SyncErrorNotifier.Notify("Files", raw);
                    return;
                }
                var srv = env.Data?.CaseFile;
                if (srv == null) {
                    SyncErrorNotifier.Notify("Files", raw);
                    return;
                }

                // The server id from the response is recorded before the blob upload, so a failed
                // upload leaves only the blob unsynced.
                await repo.MarkFileMetadataSyncedAsync(f.Id, srv.Id).ConfigureAwait(false);

                // Upload encrypted file bytes
                await UploadBlobAsync(repo, f).ConfigureAwait(false);
            }
            catch (UnauthorizedAccessException) { throw; }
            catch (Exception e)
            {
                // Other errors are reported, but the uid written above remains on the row.
                SyncErrorNotifier.Notify("Files", $"Single upsert {f.Uid} error: {e.Message}");
            }
        }

        // =========================================================
        // Blob upload
        // =========================================================

        private static async Task UploadBlobAsync(CasesRepository repo, CaseFile f)
        {
            // Both early returns are silent and leave the blob flagged unsynced.
            if (string.IsNullOrWhiteSpace(f.Uid)) return;

            if (string.IsNullOrWhiteSpace(f.FilePath) || !File.Exists(f.FilePath)) return;

            // The stream stays open until the POST completes and is disposed when the method
            // exits.
            await using var fs = new FileStream(f.FilePath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
            using var content = new MultipartFormDataContent();
            var fileContent = new StreamContent(fs);
            fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            // Sent as multipart field "file" with filename uid plus ".bin" and an octet-stream
            // content type.
            content.Add(fileContent, "file", $"{f.Uid}.bin");

            string url = FilesBase + "/" + Uri.EscapeDataString(f.Uid!) + "/upload";
            using var resp = await ApiClient.FileHttp.PostAsync(url, content).ConfigureAwait(false);

            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                throw new UnauthorizedAccessException("Unauthorized (token expired).");

            string raw = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) { SyncErrorNotifier.Notify("Files", raw); return; }

            // The blob is marked synced only after a successful response.
            await repo.MarkFileBlobSyncedAsync(f.Id).ConfigureAwait(false);
        }

        // =========================================================
        // Apply remote changes locally
        // =========================================================

        private static async Task ApplyRemoteChangesAsync(CasesRepository repo, CaseFieldEncryptionService enc, List<RemoteFileDto> remote)
        {
            int applied = 0;
            foreach (var dto in remote)
            {
                // Ids are trimmed, and rows lacking either the uid or the case uuid are skipped.
                string uid = (dto.Uid ?? "").Trim();
                string caseUid = (dto.CaseUuid ?? "").Trim();
                if (string.IsNullOrWhiteSpace(uid) || string.IsNullOrWhiteSpace(caseUid)) continue;

                // Only the first element of TryDecrypt's result is kept; if it is null the
                // original name becomes an empty string.
                var (origName, _) = enc.TryDecrypt(dto.EncryptedOriginalName);
                enc.TryDecrypt(dto.EncryptedMimeType);

                // Missing or malformed metadata JSON leaves meta null, which yields IsEncrypted
                // false, version 0 and empty scheme strings.
                EncryptionMetadataShape? meta = null;
                if (!string.IsNullOrWhiteSpace(dto.EncryptionMetadata))
                {
                    try { meta = JsonSerializer.Deserialize<EncryptionMetadataShape>(dto.EncryptionMetadata!, JsonOpts); }
                    catch { meta = null; }
                }

                // Fallbacks: a missing updated_at becomes now, a missing created_at takes
                // updated_at, and an unparsable deleted_at becomes null, which means not deleted.
                var updatedAt = ParseDate(dto.UpdatedAt) ?? DateTimeOffset.UtcNow;
                var createdAt = ParseDate(dto.CreatedAt) ?? updatedAt;
                var deletedAt = ParseDate(dto.DeletedAt);

                // FilePath is empty, so EnsureBlobDownloadedAsync will fetch the blob when it is
                // first needed.
                var incoming = new CaseFile
                {
                    Uid = uid,
                    CaseUid = caseUid,
                    FileName = uid + ".mloenc",
                    FilePath = "", 
                    OriginalFileName = origName ?? "",
                    OriginalFileNameHidden = true,
                    IsEncrypted = meta != null,
                    EncryptionVersion = meta?.Version ?? 0,
                    EncryptionScheme = meta?.Scheme ?? "",
                    PublicKeyFingerprint = meta?.PublicKeyFingerprint ?? "",
                    EnvelopeFormat = meta?.EnvelopeFormat ?? "",
                    FileSize = dto.FileSize ?? 0,
                    CreatedAt = createdAt,
                    UpdatedAt = updatedAt,
                    DeletedAt = deletedAt,
                }; 

                // Follow-up marks run only when a positive Id is present on the object after the
                // upsert.
                await repo.UpsertCaseFileFromServerAsync(incoming).ConfigureAwait(false);
                if (incoming.Id > 0) 
                {
                    // Both flags are set so rows that came from the server are neither pushed back
                    // nor re-uploaded.
                    await repo.MarkFileMetadataSyncedAsync(incoming.Id, dto.Id).ConfigureAwait(false);
                    // Mark blob as already on the server 
                    await repo.MarkFileBlobSyncedAsync(incoming.Id).ConfigureAwait(false);
                }
                applied++;
            }
        }

        // =========================================================
        // Build payload
        // =========================================================

        private static FilePayload BuildPayload(CaseFile f, CaseFieldEncryptionService enc)
        {
            // The metadata is serialized to its own JSON string and sent as a string field; null
            // scheme or fingerprint values are omitted from it.
            var metaShape = new EncryptionMetadataShape
            {
                Version = f.EncryptionVersion,
                Scheme = f.EncryptionScheme,
                PublicKeyFingerprint = f.PublicKeyFingerprint,
                EnvelopeFormat = f.EnvelopeFormat,
            };
            string metaJson = JsonSerializer.Serialize(metaShape, JsonOpts);

            // The plaintext name and the MIME type guessed from it are both encrypted before
            // leaving the device.
            return new FilePayload
            {
                EncryptedOriginalName = enc.Encrypt(f.OriginalFileName ?? ""),
                EncryptedMimeType = enc.Encrypt(GuessMimeType(f.OriginalFileName)),
                FileSize = f.FileSize,
                EncryptedChecksum = null,
                EncryptionMetadata = metaJson,
            };
        }

        /// <summary>
        /// Example: "Report.PDF" gives ".pdf" after lowercasing, so "application/pdf"; a name with
        /// no extension gives "" and falls to octet-stream.
        /// </summary>
        private static string GuessMimeType(string? name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "application/octet-stream";
            string ext = Path.GetExtension(name).ToLowerInvariant();
            return ext switch
            {
                ".pdf"=> "application/pdf",
                ".png"=> "image/png",
                ".jpg"=> "image/jpeg",
                ".jpeg"=> "image/jpeg",
                ".gif"=> "image/gif",
                ".doc"=> "application/msword",
                ".docx"=> "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
                ".xls"=> "application/vnd.ms-excel",
                ".xlsx"=> "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                ".txt"=> "text/plain",
                _=> "application/octet-stream",
            };
        }

        // =========================================================
        // Helpers
        // =========================================================

        private static DateTimeOffset? ParseDate(string? s)
        {
            // Null or unparsable input returns null. The current culture is used, and a string
            // without an offset is read as local time.
            if (DateTimeOffset.TryParse(s, out var d)) return d;
            return null;
        }

        /// <summary>
        /// Only a non-empty string is returned; anything else means no cursor, so the first request
        /// omits "since".
        /// </summary>
        private static string? LoadLastServerSyncCursor()
        {
            var k = UserDatabase.ScopedKey(LastSyncKey);
            if (LocalData.LocalSettings.Values.TryGetValue(k, out var v) && v is string s && !string.IsNullOrWhiteSpace(s))
                return s;
            return null;
        }

        private static void SaveLastServerSyncCursor(string serverTime)
        {
            // Overwrites the previous cursor for the current user.
            LocalData.LocalSettings.Values[UserDatabase.ScopedKey(LastSyncKey)] = serverTime;
        }

        // =========================================================
        // DTOs
        // =========================================================

        private sealed class EncryptionMetadataShape
        {
            /// <summary>
            /// Field names match the encryption_metadata JSON that is both sent and parsed back.
            /// </summary>
            [JsonPropertyName("version")]
            public int Version { get; set; }

            [JsonPropertyName("scheme")]
            public string? Scheme { get; set; }

            [JsonPropertyName("public_key_fingerprint")]
            public string? PublicKeyFingerprint { get; set; }

            [JsonPropertyName("envelope_format")]
            public string? EnvelopeFormat { get; set; }
        }

        /// <summary>
        /// Data part of an upsert operation; names are snake_case to match the server.
        /// </summary>
        private sealed class FilePayload
        {
            [JsonPropertyName("encrypted_original_name")]
            public string? EncryptedOriginalName { get; set; }

            [JsonPropertyName("encrypted_mime_type")]
            public string? EncryptedMimeType { get; set; }

            [JsonPropertyName("file_size")]
            public long FileSize { get; set; }

            [JsonPropertyName("encrypted_checksum")]
            public string? EncryptedChecksum { get; set; }

            [JsonPropertyName("encryption_metadata")]
            public string? EncryptionMetadata { get; set; }
        }

        /// <summary>
        /// Body of the single-file PUT: the same fields as FilePayload, plus the case uuid at top
        /// level.
        /// </summary>
        private sealed class SingleUpsertRequest
        {
            [JsonPropertyName("case_uuid")]
            public string? CaseUuid { get; set; }

            [JsonPropertyName("encrypted_original_name")]
            public string? EncryptedOriginalName { get; set; }

            [JsonPropertyName("encrypted_mime_type")]
            public string? EncryptedMimeType { get; set; }

            [JsonPropertyName("file_size")]
            public long FileSize { get; set; }

            [JsonPropertyName("encrypted_checksum")]
            public string? EncryptedChecksum { get; set; }

            [JsonPropertyName("encryption_metadata")]
            public string? EncryptionMetadata { get; set; }
        }

        /// <summary>
        /// Server row as returned in changes and results. The uid maps from "uuid", dates stay
        /// strings until ParseDate, and Id is the server's id.
        /// </summary>
        private sealed class RemoteFileDto
        {
            [JsonPropertyName("id")]
            public int? Id { get; set; }

            [JsonPropertyName("uuid")]
            public string? Uid { get; set; }

            [JsonPropertyName("case_uuid")]
            public string? CaseUuid { get; set; }

            [JsonPropertyName("storage_disk")]
            public string? StorageDisk { get; set; }

            [JsonPropertyName("s3_key")]
            public string? S3Key { get; set; }

            [JsonPropertyName("encrypted_original_name")]
            public string? EncryptedOriginalName { get; set; }

            [JsonPropertyName("encrypted_mime_type")]
            public string? EncryptedMimeType { get; set; }

            [JsonPropertyName("file_size")]
            public long? FileSize { get; set; }

            [JsonPropertyName("encrypted_checksum")]
            public string? EncryptedChecksum { get; set; }

            [JsonPropertyName("encryption_metadata")]
            public string? EncryptionMetadata { get; set; }

            [JsonPropertyName("validated_at")]
            public string? ValidatedAt { get; set; }

            [JsonPropertyName("created_at")]
            public string? CreatedAt { get; set; }

            [JsonPropertyName("updated_at")]
            public string? UpdatedAt { get; set; }

            [JsonPropertyName("deleted_at")]
            public string? DeletedAt { get; set; }
        }

        /// <summary>
        /// A null Since is omitted from the JSON.
        /// </summary>
        private sealed class SyncRequest
        {
            [JsonPropertyName("since")]
            public string? Since { get; set; }

            [JsonPropertyName("operations")]
            public List<SyncOperation> Operations { get; set; } = new List<SyncOperation>();
        }

        /// <summary>
        /// Op defaults to "upsert", and null fields are left out when serialized.
        /// </summary>
        private sealed class SyncOperation
        {
            [JsonPropertyName("expected_updated_at")]
            public string? ExpectedUpdatedAt { get; set; }

            [JsonPropertyName("case_uuid")]
            public string? CaseUuid { get; set; }

            [JsonPropertyName("data")]
            public FilePayload? Data { get; set; }

            [JsonPropertyName("op")]
            public string Op { get; set; } = "upsert";

            [JsonPropertyName("uuid")]
            public string Uid { get; set; } = "";
        }

        /// <summary>
        /// The status must be "success" (any case) with non-null data for a batch response to be
        /// processed.
        /// </summary>
        private sealed class SyncEnvelope
        {
            [JsonPropertyName("status")]
            public string? Status { get; set; }

            [JsonPropertyName("data")]
            public SyncData? Data { get; set; }
        }

        /// <summary>
        /// server_time feeds the cursor, results report per-operation outcomes, and changes hold
        /// remote rows.
        /// </summary>
        private sealed class SyncData
        {
            [JsonPropertyName("server_time")]
            public string? ServerTime { get; set; }

            [JsonPropertyName("results")]
            public List<SyncResult>? Results { get; set; }

            [JsonPropertyName("changes")]
            public List<RemoteFileDto>? Changes { get; set; }
        }

        /// <summary>
        /// Status values acted on: created, updated, deleted, not_found and conflict; anything else
        /// counts as an error.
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

            [JsonPropertyName("case_file")]
            public RemoteFileDto? CaseFile { get; set; }
        }

        /// <summary>
        /// Response to the single-file PUT, whose data must contain case_file for the upload to
        /// proceed.
        /// </summary>
        private sealed class UpsertEnvelope
        {
            [JsonPropertyName("status")]
            public string? Status { get; set; }

            [JsonPropertyName("data")]
            public UpsertData? Data { get; set; }
        }

        private sealed class UpsertData
        {
            [JsonPropertyName("case_file")]
            public RemoteFileDto? CaseFile { get; set; }
        }
    }
}
