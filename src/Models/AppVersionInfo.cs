/*
 * Holds the release info that api/app/version returns. Each property maps one snake_case JSON
 * field, and the strings and list start empty, so a field missing from the answer leaves them
 * empty rather than null.
 */
using System.Text.Json.Serialization;

namespace alteNor.Models;

/// <summary>
/// Release info returned by api/app/version.
/// </summary>
public sealed class AppVersionInfo
{
    [JsonPropertyName("latest_version")]
    public string LatestVersion { get; set; } = "";

    [JsonPropertyName("minimum_supported_version")]
    public string MinimumSupportedVersion { get; set; } = "";

    [JsonPropertyName("mandatory")]
    public bool Mandatory { get; set; }

    [JsonPropertyName("release_notes")]
    public List<string> ReleaseNotes { get; set; } = new();

    [JsonPropertyName("published_at")]
    public string? PublishedAt { get; set; }

    [JsonPropertyName("download_url")]
    public string DownloadUrl { get; set; } = "";
}
