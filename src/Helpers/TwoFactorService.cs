using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace alteNor.Helpers
{
    /// <summary>
    /// Client for the server-side 2-FA endpoints added to
    /// <c>/api/lawyers/*</c> for the "require 2-FA at every login" setting.
    /// The 2-FA calls use the injected client (normally the shared
    /// <see cref="ApiClient.Http"/>) because the server identifies the
    /// caller from the JWT Bearer set by <see cref="ApiClient"/>; using
    /// <see cref="ApiClient.AnonymousHttp"/> for them would make the server
    /// respond with 401.
    ///
    /// <para>The two-step enable flow is server-driven: we POST
    /// <c>enable/start</c> to kick off TOTP secret generation and receive
    /// the otpauth URI (plus secret, for the manual-entry fallback), then
    /// we POST <c>enable/confirm</c> with the 6-digit code the user typed
    /// from their authenticator. Only after confirm succeeds does the
    /// server mark 2-FA as enabled.</para>
    ///
    /// <para>Every method returns a small status struct instead of
    /// throwing so the UI layer can decide how to show the outcome.
    /// Network exceptions on the 2-FA calls are not caught, so the caller
    /// can surface them.</para>
    /// </summary>
    internal sealed class TwoFactorService
    {
        /// <summary>
        /// Paths are relative, so this client needs a BaseAddress as well as the Bearer token.
        /// </summary>
        private readonly HttpClient _http;

        public TwoFactorService(HttpClient http)
        {
            _http = http;
        }

        // -------------------------------------------------------------
        //  Re-auth
        // -------------------------------------------------------------

        /// <summary>
        /// Verify the signed-in lawyer's password against the server.
        /// Used to guard the 2-FA enable/disable gestures in the Settings
        /// sheet.
        ///
        /// <para>Posts the credentials to the login endpoint over the
        /// anonymous client so the shared client's Authorization header
        /// isn't touched; any returned token is ignored. Returns true only
        /// on a success status, false on any failure.</para>
        /// </summary>
        public async Task<bool> VerifyPasswordAsync(string email, string password)
        {
            // Blank input returns false without any network call.
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password)) return false;

            try
            {
                var payload = new
                {
                    email,
                    password,
                    device_name = DeviceFingerprint.DeviceName(),
                    device_id = DeviceFingerprint.Get(),
                };
                var resp = await ApiClient.AnonymousHttp
                    .PostAsJsonAsync("api/lawyers/login", payload);
                return resp.IsSuccessStatusCode;
            }
            catch
            {
                // Network errors become false here. The other 2-FA calls let them propagate.
                return false;
            }
        }

        // -------------------------------------------------------------
        //  Enable (2-step)
        // -------------------------------------------------------------

        /// <summary>
        /// Start the "enable 2-FA" flow. The server returns a setup token,
        /// the otpauth URI (for QR rendering) + the raw secret (for manual
        /// entry into authenticator apps that don't scan QR codes).
        /// </summary>
        public async Task<TwoFactorEnableStartResult> EnableStartAsync(string password)
        {
            var req = new { password };
            // Only HTTP error statuses become Fail. Network exceptions propagate to the caller.
            var resp = await _http.PostAsJsonAsync("api/lawyers/two-factor/enable/start", req);
            // A failed read yields "", so the parse below fails into the catch instead of
            // throwing.
            var body = await SafeReadAsync(resp);
            if (!resp.IsSuccessStatusCode)
            {
                return TwoFactorEnableStartResult.Fail(
                    ExtractMessage(body) ?? $"HTTP {(int)resp.StatusCode}");
            }

            try
            {
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                // Aliases are tried in order and the first non-blank string wins, so an earlier
                // name takes precedence when several are present.
                var setupToken = TryGetString(root, "setup_token", "setupToken", "token");
                var secret = TryGetString(root, "manual_key", "secret", "totp_secret");
                var otpauth = TryGetString(root, "otpauth_uri", "otpauth_url", "otpauthUri",
                                           "otpauthUrl", "otpauth", "qr_code_url");
                var qrSvg = TryGetString(root, "qr_svg", "qrSvg");
                // Only the setup token is required. The secret, URI and SVG may all be null.
                if (string.IsNullOrWhiteSpace(setupToken))
                {
                    return TwoFactorEnableStartResult.Fail(
                        "Server did not return a setup_token.");
                }
                return TwoFactorEnableStartResult.Ok(setupToken, secret, otpauth, qrSvg);
            }
            catch (Exception ex)
            {
                // A non-JSON success body ends up here as a Fail carrying the parser's message.
                return TwoFactorEnableStartResult.Fail(ex.Message);
            }
        }

        /// <summary>
        /// Finalize enabling 2-FA. Caller sends the 6-digit code the user
        /// read off their authenticator; on success the server activates
        /// 2-FA for the account and returns one or more single-use
        /// recovery codes. The caller e.g. shows them in a dialog.
        ///
        /// The response schema isn't pinned down: the server may return
        /// <c>codes</c> as a JSON array of strings, a newline-delimited
        /// `recovery_codes` string, or wrap the list under a `data` /
        /// `result` envelope. We walk each of those shapes so the caller
        /// always gets the codes if the server returned any.
        /// </summary>
        public async Task<TwoFactorConfirmResult> EnableConfirmAsync(
            string setupToken, string code)
        {
            // The snake_case names are sent unchanged. The web defaults used by PostAsJsonAsync
            // only lowercase a leading capital.
            var req = new { setup_token = setupToken, code };
            var resp = await _http.PostAsJsonAsync("api/lawyers/two-factor/enable/confirm", req);
            var body = await SafeReadAsync(resp);
            if (!resp.IsSuccessStatusCode)
            {
                return TwoFactorConfirmResult.Fail(
                    ExtractMessage(body) ?? $"HTTP {(int)resp.StatusCode}");
            }
            // A success with no parseable codes still counts as Ok, with an empty list.
            return TwoFactorConfirmResult.Ok(ExtractRecoveryCodes(body));
        }

        // -------------------------------------------------------------
        //  Disable
        // -------------------------------------------------------------

        public async Task<TwoFactorActionResult> DisableAsync(string password)
        {
            var req = new { password };
            var resp = await _http.PostAsJsonAsync("api/lawyers/two-factor/disable", req);
            var body = await SafeReadAsync(resp);
            if (!resp.IsSuccessStatusCode)
            {
                return TwoFactorActionResult.Fail(
                    ExtractMessage(body) ?? $"HTTP {(int)resp.StatusCode}");
            }
            return TwoFactorActionResult.Ok();
        }

        // -------------------------------------------------------------
        //  Helpers
        // -------------------------------------------------------------

        internal static async Task<string> SafeReadAsync(HttpResponseMessage resp)
        {
            try { return await resp.Content.ReadAsStringAsync(); }
            catch { return string.Empty; }
        }

        internal static string? ExtractMessage(string body)
        {
            // The result is null only for a blank body. Otherwise it is the JSON "message" or the
            // raw body, which may be long or not JSON at all.
            if (string.IsNullOrWhiteSpace(body)) return null;
            try
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("message", out var msg)
                    && msg.ValueKind == JsonValueKind.String)
                {
                    return msg.GetString();
                }
            }
            catch { /* non-JSON body, fall through */ }
            // This also covers JSON bodies with no string "message", which are returned whole.
            return body; // caller gets the raw body as a last-ditch message
        }

        private static string? TryGetString(JsonElement root, params string[] names)
        {
            if (root.ValueKind != JsonValueKind.Object) return null;
            foreach (var name in names)
            {
                if (root.TryGetProperty(name, out var prop) && prop.ValueKind == JsonValueKind.String)
                {
                    var s = prop.GetString();
                    // Blank values are skipped, so a later alias can still match.
                    if (!string.IsNullOrWhiteSpace(s)) return s;
                }
            }
            return null;
        }

        private static readonly string[] RecoveryCodeKeys =
        {
            "recovery_codes", "recoveryCodes", "recoveryCodesList", "codes",
        };

        /// <summary>
        /// Parse every plausible shape the server might return the
        /// recovery codes in and normalize into a single flat list.
        /// Handles:
        ///   { "recovery_codes": ["A-B-C", ...] }
        ///   { "recovery_codes": "A-B-C\nD-E-F" }
        ///   { "recoveryCodes": ["A", "B"] }
        ///   { "codes": ["A", "B"] }
        ///   { "data": { "recovery_codes": [...] } }        // envelope
        ///   { "result": { "recovery_codes": [...] } }      // envelope
        ///   { "two_factor": { "recovery_codes": [...] } }  // envelope
        /// Anything unrecognised returns an empty list — caller surfaces
        /// that as "no codes available" instead of crashing.
        /// </summary>
        private static IReadOnlyList<string> ExtractRecoveryCodes(string body)
        {
            var result = new List<string>();
            if (string.IsNullOrWhiteSpace(body)) return result;
            try
            {
                using var doc = JsonDocument.Parse(body);
                CollectRecoveryCodes(doc.RootElement, result);
            }
            catch (Exception) { /* non-JSON body, fall through with empty */ }
            return result;
        }

        private static void CollectRecoveryCodes(JsonElement element, List<string> list)
        {
            if (element.ValueKind != JsonValueKind.Object) return;
            foreach (var key in RecoveryCodeKeys)
            {
                // The first key that yields at least one code wins. A key that is present but
                // empty falls through to the next alias and then to the envelopes.
                if (element.TryGetProperty(key, out var node))
                {
                    AppendRecoveryCodesFromNode(node, list);
                    if (list.Count > 0) return;
                }
            }
            // Envelope fallback: look into common wrapper keys and recurse.
            if (element.TryGetProperty("data", out var data)
                && data.ValueKind == JsonValueKind.Object)
            {
                CollectRecoveryCodes(data, list);
                if (list.Count > 0) return;
            }
            if (element.TryGetProperty("result", out var result)
                && result.ValueKind == JsonValueKind.Object)
            {
                CollectRecoveryCodes(result, list);
                if (list.Count > 0) return;
            }
            if (element.TryGetProperty("two_factor", out var tf)
                && tf.ValueKind == JsonValueKind.Object)
            {
                CollectRecoveryCodes(tf, list);
            }
        }

        private static void AppendRecoveryCodesFromNode(JsonElement node, List<string> list)
        {
            // Values that are not arrays or strings, such as numbers or null, add nothing.
            switch (node.ValueKind)
            {
                case JsonValueKind.Array:
                    foreach (var item in node.EnumerateArray())
                    {
                        if (item.ValueKind == JsonValueKind.String)
                        {
                            var s = item.GetString();
                            // Codes are trimmed, and blank entries are dropped.
                            if (!string.IsNullOrWhiteSpace(s)) list.Add(s.Trim());
                        }
                        else if (item.ValueKind == JsonValueKind.Object)
                        {
                            // Handle `[{ code: "..." }, ...]` defensively.
                            foreach (var p in item.EnumerateObject())
                            {
                                if (p.Value.ValueKind == JsonValueKind.String)
                                {
                                    var s = p.Value.GetString();
                                    if (!string.IsNullOrWhiteSpace(s))
                                    {
                                        list.Add(s.Trim());
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    break;
                case JsonValueKind.String:
                    var joined = node.GetString();
                    if (!string.IsNullOrWhiteSpace(joined))
                    {
                        // Spaces and commas also separate codes. Example: "AB CD,EF" gives "AB",
                        // "CD" and "EF".
                        foreach (var piece in joined.Split(
                            new[] { '\n', '\r', ',', ';', ' ', '\t' },
                            StringSplitOptions.RemoveEmptyEntries))
                        {
                            var s = piece.Trim();
                            if (!string.IsNullOrWhiteSpace(s)) list.Add(s);
                        }
                    }
                    break;
            }
        }
    }

    // -------------------------------------------------------------
    //  Result records
    // -------------------------------------------------------------

    internal sealed record TwoFactorEnableStartResult(
        bool Success,
        string? SetupToken,
        string? Secret,
        string? OtpauthUrl,
        string? QrSvg,
        string? Error)
    {
        /// <summary>
        /// Ok needs a non-null token. Secret, otpauth and qrSvg may be null.
        /// </summary>
        public static TwoFactorEnableStartResult Ok(
            string token, string? secret, string? otpauth, string? qrSvg) =>
            new(true, token, secret, otpauth, qrSvg, null);
        /// <summary>
        /// Fail leaves every data field null, so callers should check Success first.
        /// </summary>
        public static TwoFactorEnableStartResult Fail(string error) =>
            new(false, null, null, null, null, error);
    }

    internal sealed record TwoFactorActionResult(bool Success, string? Error)
    {
        public static TwoFactorActionResult Ok() => new(true, null);
        public static TwoFactorActionResult Fail(string error) => new(false, error);
    }

    /// <summary>
    /// Recovery-code list returned by a successful 2-FA enable confirm.
    /// The caller is responsible for showing these to the lawyer so
    /// they can print/screenshot before leaving the dialog.
    /// </summary>
    internal sealed record TwoFactorConfirmResult(
        bool Success,
        IReadOnlyList<string> RecoveryCodes,
        string? Error)
    {
        public static TwoFactorConfirmResult Ok(IReadOnlyList<string> codes) =>
            new(true, codes, null);
        /// <summary>
        /// Fail uses an empty array, so RecoveryCodes is never null.
        /// </summary>
        public static TwoFactorConfirmResult Fail(string error) =>
            new(false, Array.Empty<string>(), error);
    }
}
