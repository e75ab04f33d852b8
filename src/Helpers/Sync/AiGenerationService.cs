/*
 * Sends a prompt, optional conversation history and optional context to the server's AI generation
 * endpoint and returns the generated document with title, language, model and token usage.
 * GenerateAsync attaches the session token when one exists, posts the request, reads the body,
 * then either maps a successful envelope into GenerationResult or throws HttpRequestException
 * whose message starts with a fixed prefix chosen from the server's error code or HTTP status.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace alteNor.Helpers
{
    /// <summary>
    /// Client του server-side "AI Assistant" endpoint.
    ///
    /// Το prompt ζει στο server. Το server είναι
    /// πάντα η πηγή αλήθειας για το αν χωρούσε η αίτηση.
    /// </summary>
    internal static class AiGenerationService
    {
        private const string Endpoint = "api/ai/generate";
        /// <summary>
        /// Null members such as missing history or context are left out of the request JSON.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new()
        {
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };

        // ---- Public contracts ------------------------------------------------

        public sealed class HistoryTurn
        {
            /// <summary>
            /// Each turn defaults to a user turn with empty content if not set.
            /// </summary>
            [JsonPropertyName("role")]    public string Role    { get; set; } = "user";
            [JsonPropertyName("content")] public string Content { get; set; } = "";
        }

        /// <summary>
        /// Usage counts stay null when the server sends no usage block.
        /// </summary>
        public sealed class GenerationResult
        {
            public string Document { get; set; } = "";
            public string? SuggestedTitle { get; set; }
            public string? Language { get; set; }
            public string? Model { get; set; }
            public int? TokensInput { get; set; }
            public int? TokensOutput { get; set; }
        }

        // ---- Wire DTOs -------------------------------------------------------

        private sealed class Request
        {
            [JsonPropertyName("prompt")]   public string Prompt { get; set; } = "";
            [JsonPropertyName("history")]   public List<HistoryTurn>? History { get; set; }
            [JsonPropertyName("context")]  public string? Context { get; set; }
        }

        private sealed class Envelope
        {
            [JsonPropertyName("status")]  public string? Status { get; set; }
            [JsonPropertyName("code")]    public string? Code { get; set; }
            [JsonPropertyName("message")] public string? Message { get; set; }
            [JsonPropertyName("data")]    public Data? Data { get; set; }
        }

        private sealed class Data
        {
            [JsonPropertyName("document")]        public string? Document { get; set; }
            [JsonPropertyName("suggested_title")] public string? SuggestedTitle { get; set; }
            [JsonPropertyName("language")]        public string? Language { get; set; }
            [JsonPropertyName("model")]           public string? Model { get; set; }
            [JsonPropertyName("usage")]            public Usage? Usage { get; set; }
        }

        private sealed class Usage
        {
            [JsonPropertyName("tokens_input")]    public int? TokensInput { get; set; }
            [JsonPropertyName("tokens_output")]   public int? TokensOutput { get; set; }
        }

        // ---- Call ------------------------------------------------------------

        /// <summary>
        /// Καλεί το AI endpoint. Πετάει TOPIC_RESTRICTED, INSUFFICIENT_QUOTA
        /// (και rate-limit μηνύματα) ως exceptions με readable message.
        /// </summary>
        public static async Task<GenerationResult> GenerateAsync(
            string prompt,
            List<HistoryTurn>? history,
            string? context,
            CancellationToken ct = default)
        {
            // Without a token the request still goes out using whatever bearer ApiClient already
            // holds.
            var token = SecureSessionStore.GetToken();
            if (!string.IsNullOrWhiteSpace(token)) ApiClient.SetBearer(token);

            var body = new Request { Prompt = prompt, History = history, Context = context };
            var json = JsonSerializer.Serialize(body, JsonOpts);

            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            // Uses ApiClient.FileHttp rather than the client used for sync, and the cancellation
            // token aborts the post.
            using var resp = await ApiClient.FileHttp
                .PostAsync(Endpoint, content, ct)
                .ConfigureAwait(false);

            // The body is read before any status check so both the 401 message and error-code
            // mapping can use it.
            var raw = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (resp.StatusCode == HttpStatusCode.Unauthorized)
                throw new HttpRequestException("AUTH_FAILED: " + Truncate(raw));

            Envelope? env = null;
            // Non-JSON or malformed bodies leave env null, and the raw text is then used as the
            // error message.
            try { env = JsonSerializer.Deserialize<Envelope>(raw, JsonOpts); } catch { /* ignore */ }

            // Success requires a 2xx status, a status of exactly "success" in lowercase and a data
            // object; a missing document becomes an empty string.
            if (resp.IsSuccessStatusCode && env is { Status: "success" } && env.Data is not null)
            {
                return new GenerationResult
                {
                    Document        = env.Data.Document ?? "",
                    SuggestedTitle  = env.Data.SuggestedTitle,
                    Language        = env.Data.Language,
                    Model           = env.Data.Model,
                    TokensInput     = env.Data.Usage?.TokensInput,
                    TokensOutput    = env.Data.Usage?.TokensOutput,
                };
            }

            // Αποτυχία — παράγωγε readable exception message για UI.
            var code = env?.Code ?? "";
            // These prefixed messages are not truncated, unlike the fallback below.
            var msg  = env?.Message ?? raw;

            if (string.Equals(code, "NOT_LAW_RELATED", StringComparison.Ordinal))
                throw new HttpRequestException("TOPIC_RESTRICTED: " + msg);
            if (string.Equals(code, "QUOTA_EXCEEDED", StringComparison.Ordinal))
                throw new HttpRequestException("INSUFFICIENT_QUOTA: " + msg);
            // An upstream AI error is reported with the same "Rate limit" prefix as an HTTP 429.
            if (string.Equals(code, "AI_UPSTREAM_ERROR", StringComparison.Ordinal))
                throw new HttpRequestException("Rate limit: " + msg);
            if (resp.StatusCode == HttpStatusCode.TooManyRequests)
                throw new HttpRequestException("Rate limit: " + msg);

            // Example: a 500 with code SERVER_ERROR and a 900-character message becomes "500
            // SERVER_ERROR: " plus the first 500 characters and "...".
            throw new HttpRequestException($"{(int)resp.StatusCode} {code}: {Truncate(msg)}");
        }

        /// <summary>
        /// Strings longer than 500 characters are cut to 500 and get "..." appended, so the result
        /// is at most 503 characters.
        /// </summary>
        private static string Truncate(string s) => s.Length <= 500 ? s : s[..500] + "...";
    }
}
