/*
 * Deserialization target for the encryption settings in the data part of a server response,
 * mapping snake_case JSON names onto properties. Strings default to empty, so a field missing from
 * the JSON reads as "" rather than null.
 */
using System.Text.Json.Serialization;

namespace alteNor.Models;

/// <summary>
/// Encryption info as returned in the data part of the server's response.
/// </summary>
public sealed class LawyerEncryptionInfo
{
    [JsonPropertyName("key_scheme")]
    public string KeyScheme { get; set; } = "";

    [JsonPropertyName("file_encryption_scheme")]
    public string FileEncryptionScheme { get; set; } = "";

    /// <summary>
    /// Stays false when the field is absent from the response.
    /// </summary>
    [JsonPropertyName("private_key_pending")]
    public bool PrivateKeyPending { get; set; }

    [JsonPropertyName("public_key")]
    public string PublicKey { get; set; } = "";

    [JsonPropertyName("public_key_fingerprint")]
    public string PublicKeyFingerprint { get; set; } = "";

    [JsonPropertyName("private_key_qr_format")]
    public string PrivateKeyQrFormat { get; set; } = "";

    [JsonPropertyName("setup_url")]
    public string SetupUrl { get; set; } = "";
}
