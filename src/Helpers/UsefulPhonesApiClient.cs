/*
 * Fetches useful-phone changes from the server over the shared `ApiClient.Http` client and turns
 * the JSON into rows to upsert, remote keys to delete and the newest server timestamp seen.
 * `FetchChangesAsync` asks for an incremental list when given a cutoff and a full list otherwise.
 * `FetchHardDeletedUuidsAsync` reads a separate `deleted` endpoint and hands the body to
 * `ParseUuidArray`, which accepts a bare array or a `data` envelope. Both fetches throw
 * `HttpRequestException` with the status code and response body on any non-success status.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using alteNor.Models;


namespace alteNor.Helpers
{
    internal sealed class UsefulPhonesApiClient
    {
        /// <summary>
        /// Result of one change fetch; both lists start empty and are filled in the order the
        /// server returns items.
        /// </summary>
        public sealed class SyncPayload
        {
            public List<UsefulPhone> Upserts { get; } = new();
            public List<string> Deletes { get; } = new();
            /// <summary>
            /// Latest `deleted_at` or `updated_at` across all returned items, or null when the
            /// array is empty; the sync service stores it as the next cutoff.
            /// </summary>
            public DateTimeOffset? MaxServerTime { get; set; }
        }

        private const string Endpoint = "api/useful_phones";

        public async Task<SyncPayload> FetchChangesAsync(DateTimeOffset? updatedAfterUtc)
        {
            string path = Endpoint;
            if (updatedAfterUtc.HasValue)
            {
                // The round-trip "O" format on the UTC value gives ISO 8601 text ending in Z with
                // fractional seconds, and escaping keeps characters such as ':' and '+' intact in
                // the query string.
                string after = updatedAfterUtc.Value.UtcDateTime.ToString(
                    "O", System.Globalization.CultureInfo.InvariantCulture);
                path += "?updated_after=" + Uri.EscapeDataString(after);
            }

            var res = await ApiClient.Http.GetAsync(path);
            if (!res.IsSuccessStatusCode)
            {
                var b = await res.Content.ReadAsStringAsync();
                throw new HttpRequestException($"Server returned {(int)res.StatusCode}: {b}");
            }

            var body = await res.Content.ReadAsStringAsync();
            // The root is enumerated as an array, so an object root or malformed JSON throws and
            // fails the whole fetch.
            using var doc = JsonDocument.Parse(body);

            var payload = new SyncPayload();
            DateTimeOffset? max = null;

            foreach (var el in doc.RootElement.EnumerateArray())
            {
                // `JsonElement.ToString` yields the raw text of a number and the value of a
                // string, so 42 and "42" give the same key "42".
                var remoteKey = el.GetProperty("id").ToString(); // int OR string UUID
                // A missing or null `updated_at` throws and aborts the whole fetch, not just this
                // item.
                var updatedAt = DateTimeOffset.Parse(el.GetProperty("updated_at").GetString()!);

                DateTimeOffset? deletedAt = null;
                if (el.TryGetProperty("deleted_at", out var delProp)
                    && delProp.ValueKind != JsonValueKind.Null)
                    deletedAt = DateTimeOffset.Parse(delProp.GetString()!);

                // For a deleted item the deletion time counts toward the cutoff, so the cursor
                // moves past the deletion.
                var stamp = deletedAt ?? updatedAt;
                if (max == null || stamp > max) max = stamp;

                // Deleted items are reported only by remote key and never reach `Upserts`.
                if (deletedAt != null)
                {
                    payload.Deletes.Add(remoteKey);
                    continue;
                }

                // `name`, `phone` and `address` must be present or `GetProperty` throws, but a
                // JSON null becomes ""; `uuid` may be absent and then becomes "".
                payload.Upserts.Add(new UsefulPhone
                {
                    RemoteKey = remoteKey,
                    Uuid = TryGetString(el, "uuid"),
                    Name = el.GetProperty("name").GetString() ?? "",
                    Phone = el.GetProperty("phone").GetString() ?? "",
                    Address = el.GetProperty("address").GetString() ?? "",
                    UpdatedAt = updatedAt
                });
            }

            payload.MaxServerTime = max;
            return payload;
        }


        /// <summary>
        /// UUIDs of entries the server has hard-deleted, used by sync to
        /// remove the matching local rows.
        /// </summary>
        public async Task<List<string>> FetchHardDeletedUuidsAsync()
        {
            var res = await ApiClient.Http.GetAsync($"{Endpoint}/deleted");
            if (!res.IsSuccessStatusCode)
            {
                var b = await res.Content.ReadAsStringAsync();
                throw new HttpRequestException($"Server returned {(int)res.StatusCode}: {b}");
            }
            var body = await res.Content.ReadAsStringAsync();
            return ParseUuidArray(body);
        }

        /// <summary>
        /// Returns an empty list for a blank body or a non-array root; keeps string entries and
        /// objects with a string `uuid`, and skips blank values and every other kind.
        /// </summary>
        private static List<string> ParseUuidArray(string? json)
        {
            var result = new List<string>();
            if (string.IsNullOrWhiteSpace(json)) return result;

            using var doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;

            // Unwrap a {"data":[...]} envelope if present.
            if (root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("data", out var envelope))
            {
                root = envelope;
            }

            // A root such as {"data":null} or an object without `data` ends here with an empty
            // list.
            if (root.ValueKind != JsonValueKind.Array) return result;

            foreach (var item in root.EnumerateArray())
            {
                if (item.ValueKind == JsonValueKind.String)
                {
                    var s = item.GetString();
                    if (!string.IsNullOrWhiteSpace(s)) result.Add(s!);
                }
                else if (item.ValueKind == JsonValueKind.Object)
                {
                    var u = TryGetString(item, "uuid");
                    if (!string.IsNullOrWhiteSpace(u)) result.Add(u);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns "" instead of null when the property is missing or not a string, so callers only
        /// need a blank check.
        /// </summary>
        private static string TryGetString(JsonElement el, string prop)
        {
            if (el.TryGetProperty(prop, out var p) && p.ValueKind == JsonValueKind.String)
                return p.GetString() ?? "";
            return "";
        }
    }
}
