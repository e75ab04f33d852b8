using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace alteNor.Helpers;

/// <summary>
/// Wrapper around the lawyer login endpoint.
/// Returns a failed <see cref="LoginResult"/> on failure and a populated one on success.
/// </summary>
internal sealed class AuthService
{
    private readonly HttpClient _http;

    public AuthService(HttpClient http) => _http = http;

    /// <summary>
    /// Step 1 of login. If the server has 2FA enabled for this lawyer, the
    /// returned result is a two-factor result carrying the challenge id,
    /// and the caller must follow up with <see cref="VerifyTwoFactorAsync"/>.
    /// </summary>
    public async Task<LoginResult> LoginAsync(string email, string password)
    {
        var deviceName = DeviceFingerprint.DeviceName();
        var fingerprint = DeviceFingerprint.Get();
        var req = new LoginRequest(email, password, deviceName, fingerprint);
        var response = await _http.PostAsJsonAsync("api/lawyers/login", req);
        var raw = await SafeReadBodyAsync(response);
        var data = TryParse<LoginResponse>(raw);

        // The body is read and parsed before the status check so that a failure can show the
        // server's message, or the raw body when it has none.
        if (!response.IsSuccessStatusCode)
        {
            var msg = data?.Message ?? raw;
            return LoginResult.Fail($"Login failed ({(int)response.StatusCode}). {msg}");
        }

        // Server-driven 2FA detection. Look for a challenge id under any of
        // the known keys in the success payload, since the API has used
        // several shapes.
        var challengeId = ExtractChallengeId(raw);
        var status = ExtractStatus(raw);
        var delivery = ExtractString(raw, "delivery");
        var emailHint = ExtractString(raw, "email_hint");
        // A challenge id alone, or a status of "two_factor_required" alone (any casing), starts
        // 2FA. This check runs before the token check, so a challenge response needs no
        // access_token.
        var awaitingChallenge = !string.IsNullOrWhiteSpace(challengeId) ||
                                string.Equals(status, "two_factor_required", StringComparison.OrdinalIgnoreCase);

        if (awaitingChallenge)
        {
            // The status can ask for 2FA without giving an id. With nothing to verify against,
            // this is reported as a failure rather than falling through to the missing-token
            // error.
            if (string.IsNullOrWhiteSpace(challengeId))
            {
                return LoginResult.Fail(
                    "Server requested two-factor authentication but did not return a challenge id.");
            }

            // Email delivery is flagged only when delivery is "email" in any casing. The address
            // typed at login is passed on for the second step.
            return LoginResult.TwoFactor(
                challengeId!, email,
                emailDelivery: string.Equals(delivery, "email", StringComparison.OrdinalIgnoreCase),
                emailHint: emailHint);
        }

        if (data == null || string.IsNullOrWhiteSpace(data.AccessToken))
        {
            // At most 300 characters of the body are shown, followed by an ellipsis.
            var snippet = string.IsNullOrWhiteSpace(raw) ? "(empty body)" : Truncate(raw, 300);
            return LoginResult.Fail("Login succeeded but token was missing. Server response: " + snippet);
        }

        return BuildSuccess(data, email);
    }

    /// <summary>
    /// Step 2 of login when 2FA is required. Posts the code + trust-device
    /// flag and, on success, returns a fully-authenticated
    /// <see cref="LoginResult"/> with the same encryption metadata that
    /// <see cref="LoginAsync"/> would have produced for a non-2FA login.
    /// </summary>
    public async Task<LoginResult> VerifyTwoFactorAsync(string challengeId, string code, bool trustDevice, string email)
    {
        // The same device name and fingerprint as in the first step are sent again.
        var deviceName = DeviceFingerprint.DeviceName();
        var fingerprint = DeviceFingerprint.Get();
        var req = new TwoFactorVerifyRequest(challengeId, code, trustDevice, deviceName, fingerprint);
        var response = await _http.PostAsJsonAsync("api/lawyers/login/2fa/verify", req);
        var raw = await SafeReadBodyAsync(response);
        var data = TryParse<LoginResponse>(raw);

        if (!response.IsSuccessStatusCode)
        {
            var msg = data?.Message ?? raw;
            return LoginResult.Fail($"2FA verification failed ({(int)response.StatusCode}). {msg}");
        }

        if (data == null || string.IsNullOrWhiteSpace(data.AccessToken))
        {
            var msg = string.IsNullOrWhiteSpace(raw) ? "(empty body)" : Truncate(raw, 300);
            return LoginResult.Fail("2FA verification succeeded but token was missing. Server response: " + msg);
        }

        return BuildSuccess(data, email);
    }

    /// <summary>
    /// Pulls the encryption metadata (including the ML-KEM public key) out of a
    /// successful login response and stitches it onto the resulting
    /// <see cref="LoginResult"/>. Works for both the non-2FA login branch
    /// and the 2FA-verify branch.
    /// </summary>
    private static LoginResult BuildSuccess(LoginResponse data, string? fallbackEmail)
    {
        // A top-level pqc_public_key wins over one nested under user. Either overrides any
        // PublicKey already in the encryption info, and that object is changed in place. KeyScheme
        // becomes ML-KEM-768 only when a key is present and the scheme is blank.
        var encryption = data.EncryptionInfo ?? data.User?.EncryptionInfo;
        var topLevelPublicKey = data.PqcPublicKey ?? data.User?.PqcPublicKey;
        if (!string.IsNullOrWhiteSpace(topLevelPublicKey))
        {
            encryption ??= new Models.LawyerEncryptionInfo();
            encryption.PublicKey = topLevelPublicKey;
            if (string.IsNullOrWhiteSpace(encryption.KeyScheme))
            {
                encryption.KeyScheme = "ML-KEM-768";
            }
        }

        // Names and email prefer the top-level field, then the user object. Email finally falls
        // back to the address typed at login.
        return LoginResult.Ok(
            token: data.AccessToken!,
            firstName: data.FirstName ?? data.User?.FirstName,
            lastName: data.LastName ?? data.User?.LastName,
            email: data.Email ?? data.User?.Email ?? fallbackEmail,
            pqcPublicKey: topLevelPublicKey,
            encryptionInfo: encryption);
    }

    private static async Task<T?> TryReadAsync<T>(HttpResponseMessage response) where T : class
    {
        try { return await response.Content.ReadFromJsonAsync<T>(); }
        catch { return null; }
    }

    private static async Task<string> SafeReadBodyAsync(HttpResponseMessage response)
    {
        try { return await response.Content.ReadAsStringAsync(); }
        catch { return string.Empty; }
    }

    /// <summary>
    /// A blank body and invalid JSON both yield null. Property names also match case-insensitively,
    /// on top of the JsonPropertyName mappings.
    /// </summary>
    private static T? TryParse<T>(string body) where T : class
    {
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            return JsonSerializer.Deserialize<T>(body, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
        }
        catch
        {
            return null;
        }
    }

    private static string Truncate(string value, int max)
        => value.Length <= max ? value : value[..max] + "…";

    /// <summary>
    /// Defensive challenge-id extraction. The server has returned this under
    /// several different keys (and under nested wrappers like
    /// <c>two_factor</c>). We walk the JSON for any value at a known key path
    /// so the same client binary keeps working across server iterations.
    /// </summary>
    private static string? ExtractChallengeId(string? body)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;

            // Order matters, because the first non-blank match wins and top-level keys are tried
            // before wrappers. "challenge" is both a key and a wrapper: a string or number value
            // is taken directly, while an object is searched below.
            string?[] candidateKeys =
            {
                "challenge_id", "challengeId",
                "two_factor_challenge_id", "twoFactorChallengeId",
                "challenge", "challenge_token", "challengeToken",
                "mfa_token", "mfaToken",
                "ticket"
            };
            foreach (var key in candidateKeys)
            {
                var value = ReadScalarString(doc.RootElement, key!);
                if (!string.IsNullOrWhiteSpace(value)) return value;
            }

            // Some APIs nest the challenge under a wrapper object.
            string[] wrappers = { "two_factor", "twoFactor", "mfa", "challenge" };
            foreach (var wrapper in wrappers)
            {
                if (doc.RootElement.TryGetProperty(wrapper, out var inner)
                    && inner.ValueKind == JsonValueKind.Object)
                {
                    foreach (var key in candidateKeys)
                    {
                        var value = ReadScalarString(inner, key!);
                        if (!string.IsNullOrWhiteSpace(value)) return value;
                    }
                    // A bare "id" is accepted only inside a wrapper, never at the top level.
                    var nestedId = ReadScalarString(inner, "id");
                    if (!string.IsNullOrWhiteSpace(nestedId)) return nestedId;
                }
            }
        }
        catch
        {
            // Non-JSON or unexpected shape — fall through and let the
            // caller fall back to the status field.
        }
        return null;
    }

    private static string? ExtractStatus(string? body) =>
        ExtractString(body, "status");

    /// <summary>
    /// The body is parsed again on every call. A parse failure or a root that is not an object
    /// gives null.
    /// </summary>
    private static string? ExtractString(string? body, string property)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            return ReadScalarString(doc.RootElement, property);
        }
        catch { return null; }
    }

    /// <summary>
    /// Only strings and numbers count. Integers are rendered invariantly (12345 becomes "12345"),
    /// and other numbers keep their raw JSON text, such as "1.5e3". Objects, arrays, booleans and
    /// null give null.
    /// </summary>
    private static string? ReadScalarString(JsonElement obj, string property)
    {
        if (!obj.TryGetProperty(property, out var value)) return null;
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number => value.TryGetInt64(out var n)
                ? n.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : value.GetRawText(),
            _ => null
        };
    }

    // The login request body includes a per-install device_name and
    // device_fingerprint so the server can identify the install.
    private sealed record LoginRequest(
        [property: JsonPropertyName("email")]              string Email,
        [property: JsonPropertyName("password")]           string Password,
        [property: JsonPropertyName("device_name")]        string? DeviceName,
        [property: JsonPropertyName("device_fingerprint")] string? DeviceFingerprint);

    private sealed record TwoFactorVerifyRequest(
        [property: JsonPropertyName("challenge_id")]       string ChallengeId,
        [property: JsonPropertyName("code")]               string Code,
        [property: JsonPropertyName("trust_device")]       bool   TrustDevice,
        [property: JsonPropertyName("device_name")]        string? DeviceName,
        [property: JsonPropertyName("device_fingerprint")] string? DeviceFingerprint);

    private sealed class LoginResponse
    {
        [JsonPropertyName("access_token")]
        public string? AccessToken { get; set; }

        [JsonPropertyName("first_name")]
        public string? FirstName { get; set; }

        [JsonPropertyName("last_name")]
        public string? LastName { get; set; }

        [JsonPropertyName("email")]
        public string? Email { get; set; }

        // Top-level fallback: the server may ship the ML-KEM-768 public key
        // directly on the login response at the top level. It may also be
        // sent nested in EncryptionInfo.
        [JsonPropertyName("pqc_public_key")]
        public string? PqcPublicKey { get; set; }

        [JsonPropertyName("user")]
        public UserDto? User { get; set; }

        [JsonPropertyName("encryption")]
        public Models.LawyerEncryptionInfo? EncryptionInfo { get; set; }

        /// <summary>
        /// Both "encryption" and "encryption_info" write the same property, so when a response
        /// carries both, the one read last wins.
        /// </summary>
        [JsonPropertyName("encryption_info")]
        public Models.LawyerEncryptionInfo? EncryptionInfoAlias { get => EncryptionInfo; set => EncryptionInfo = value; }

        // 2FA challenge fields. The actual detection happens in
        // AuthService.LoginAsync by walking the raw JSON.
        [JsonPropertyName("two_factor_required")]
        public bool TwoFactorRequired { get; set; }

        [JsonPropertyName("challenge_id")]
        public string? ChallengeId { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }
    }

    private sealed class UserDto
    {
        [JsonPropertyName("first_name")]
        public string? FirstName { get; set; }

        [JsonPropertyName("last_name")]
        public string? LastName { get; set; }

        [JsonPropertyName("email")]
        public string? Email { get; set; }

        [JsonPropertyName("pqc_public_key")]
        public string? PqcPublicKey { get; set; }

        [JsonPropertyName("encryption")]
        public Models.LawyerEncryptionInfo? EncryptionInfo { get; set; }

        [JsonPropertyName("encryption_info")]
        public Models.LawyerEncryptionInfo? EncryptionInfoAlias { get => EncryptionInfo; set => EncryptionInfo = value; }
    }
}
