/*
 * Fetches law-code changes from the server over the shared ApiClient.Http client and turns them
 * into a payload of rows to upsert, ids to delete and the latest server timestamp seen.
 * FetchChangesAsync adds an updated_after filter when a watermark is given, throws
 * HttpRequestException with the status and body on any non-success reply, then sorts each row of
 * the returned JSON array by its deleted_at. FetchHardDeletedUuidsAsync queries a separate
 * endpoint whose reply ParseUuidArray reads leniently. TryGetString supplies an empty string
 * wherever a string property is absent or not a string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using alteNor.Models;

namespace alteNor.Helpers
{
    internal sealed class LawCodesApiClient
    {
        /// <summary>
        /// Relative path, so it is resolved against the base address of ApiClient.Http; the
        /// hard-delete probe appends "/deleted" to it.
        /// </summary>
        private const string Endpoint = "api/law_codes";

        /// <summary>Fetches law_codes rows changed since <paramref name="updatedAfterUtc"/>. Pass null for a full bootstrap.</summary>
        public async Task<SyncPayload> FetchChangesAsync(DateTimeOffset? updatedAfterUtc)
        {
            var path = Endpoint;

            // A null watermark leaves the query off, so the server is asked for every row.
            if (updatedAfterUtc != null)
            {
                // Converting to UTC before the round-trip "O" format keeps the offset from
                // shifting the filter, and escaping protects the ':' and '+' characters in the
                // query string.
                var since = updatedAfterUtc.Value.UtcDateTime.ToString("O", CultureInfo.InvariantCulture);
                path += $"?updated_after={Uri.EscapeDataString(since)}";
            }

            var res = await ApiClient.Http.GetAsync(path);


            if (!res.IsSuccessStatusCode)
            {
                var errBody = await res.Content.ReadAsStringAsync();
                throw new HttpRequestException($"Server returned {(int)res.StatusCode}: {errBody}");
            }

            var json = await res.Content.ReadAsStringAsync();

            // The root must be a JSON array, because EnumerateArray throws on any other kind,
            // including an object wrapper.
            using var doc = JsonDocument.Parse(json);
            var rows = doc.RootElement.EnumerateArray();

            var payload = new SyncPayload();
            DateTimeOffset? maxServerTime = null;

            foreach (var el in rows)
            {
               

                // id: the sync key
                var id = el.GetProperty("id").ToString();

                // updated_at: drives the watermark.
                var updatedAt = DateTimeOffset.Parse(el.GetProperty("updated_at").GetString()!);

                // deleted_at: null = live row, ISO string = soft delete
                DateTimeOffset? deletedAt = null;
                if (el.TryGetProperty("deleted_at", out var del) && del.ValueKind != JsonValueKind.Null)
                    deletedAt = DateTimeOffset.Parse(del.GetString()!);

                // Track max watermark. Use deleted_at when present (it's the most recent event).
                var rowMax = deletedAt ?? updatedAt;
                if (maxServerTime == null || rowMax > maxServerTime.Value)
                    maxServerTime = rowMax;

                if (deletedAt != null)
                {
                    // Soft-delete: split out for a bulk delete later.
                    payload.Deletes.Add(id);
                    // Soft-deleted rows still advance the watermark above but never reach Upserts.
                    continue;
                }

                payload.Upserts.Add(new LawCodeArticle
                {
                    RemoteKey = id,
                    Uuid      = TryGetString(el, "uuid"),
                    CodeName  = el.GetProperty("codeName").GetString()    ?? "",
                    ArticleNumber   = el.GetProperty("articleNumber").GetString()      ?? "",
                    ArticleTitle = el.GetProperty("articleTitle").GetString()      ?? "",
                    Status      = el.GetProperty("status").GetInt32(),
                    ArticleText = el.GetProperty("articleText").GetString()     ?? "",
                    UpdatedAt = updatedAt
                });
            }

            // Stays null when the array is empty, which signals that there is no new watermark to
            // store.
            payload.MaxServerTime = maxServerTime;
            return payload;
        }

        /// <summary>
        /// Result of one delta fetch: Upserts and Deletes are filled in server order, and
        /// MaxServerTime is the newest updated_at or deleted_at across all rows.
        /// </summary>
        public sealed class SyncPayload
        {
            public List<LawCodeArticle> Upserts { get; } = new();
            public List<string> Deletes { get; } = new();
            public DateTimeOffset? MaxServerTime { get; set; }
        }

        // ---------------------------------------------------------------
        // Bulk fetch of uuids that have been hard-deleted on the master
        // server (e.g. by an admin reset). Cheap call: returns only tiny
        // rows, used solely for extinction reconciliation.
        // ---------------------------------------------------------------
        public async Task<List<string>> FetchHardDeletedUuidsAsync()
        {
            var res = await ApiClient.Http.GetAsync($"{Endpoint}/deleted");

            if (!res.IsSuccessStatusCode)
            {
                var body = await res.Content.ReadAsStringAsync();
                throw new HttpRequestException($"Server returned {(int)res.StatusCode}: {body}");
            }

            var json = await res.Content.ReadAsStringAsync();
            return ParseUuidArray(json);
        }

        // Accepts plain string array, OR a record with a "data" array property.
        private static List<string> ParseUuidArray(string json)
        {
            var result = new List<string>();

            // An empty or whitespace body yields an empty list rather than a parse error.
            if (string.IsNullOrWhiteSpace(json)) return result;

            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // Unwraps {"data": [...]}; any other non-array root then falls through to an empty
            // result.
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("data", out var data))
                root = data;

            if (root.ValueKind != JsonValueKind.Array)
                return result;

            foreach (var el in root.EnumerateArray())
            {
                // Mixed arrays are allowed: string items are taken as they are, and object items
                // contribute their uuid; blank values and items of other kinds are skipped.
                if (el.ValueKind == JsonValueKind.String)
                {
                    var s = el.GetString();
                    if (!string.IsNullOrWhiteSpace(s)) result.Add(s!);
                }
                else if (el.ValueKind == JsonValueKind.Object)
                {
                    var s = TryGetString(el, "uuid");
                    if (!string.IsNullOrWhiteSpace(s)) result.Add(s);
                }
            }
            return result;
        }

        /// <summary>
        /// Never returns null: a missing, null or non-string property gives "".
        /// </summary>
        private static string TryGetString(JsonElement el, string prop)
            => el.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String
               ? v.GetString() ?? ""
               : "";
    }
}
