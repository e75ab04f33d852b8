/*
 * Request body for a crash report, serialized with System.Text.Json under the snake_case names set
 * by JsonPropertyName. App, platform, channel and severity start with fixed string defaults, the
 * other non-nullable text fields start empty, and the optional device, error, breadcrumb and
 * context fields stay null unless set.
 */
using System.Text.Json.Serialization;

namespace alteNor.Models;

/// <summary>
/// Crash report request body.
/// </summary>
internal sealed class CrashReport
{
    [JsonPropertyName("client_report_id")]
    public string ClientReportId { get; set; } = string.Empty;

    [JsonPropertyName("app")]
    public string App { get; set; } = "obroZoOffice";

    [JsonPropertyName("platform")]
    public string Platform { get; set; } = "windows";

    [JsonPropertyName("app_channel")]
    public string AppChannel { get; set; } = "stable";

    [JsonPropertyName("app_version")]
    public string AppVersion { get; set; } = string.Empty;

    [JsonPropertyName("os_version")]
    public string OsVersion { get; set; } = string.Empty;

    [JsonPropertyName("os_architecture")]
    public string? OsArchitecture { get; set; }

    [JsonPropertyName("locale")]
    public string? Locale { get; set; }

    [JsonPropertyName("device_fingerprint")]
    public string? DeviceFingerprint { get; set; }

    [JsonPropertyName("device_name")]
    public string? DeviceName { get; set; }

    [JsonPropertyName("severity")]
    public string Severity { get; set; } = "fatal";

    [JsonPropertyName("error_type")]
    public string? ErrorType { get; set; }

    [JsonPropertyName("error_message")]
    public string? ErrorMessage { get; set; }

    [JsonPropertyName("stack_trace")]
    public string StackTrace { get; set; } = string.Empty;

    /// <summary>
    /// Null and an empty list are different values; with default serializer options a null list is
    /// written as JSON null.
    /// </summary>
    [JsonPropertyName("breadcrumbs")]
    public List<string>? Breadcrumbs { get; set; }

    [JsonPropertyName("context")]
    public Dictionary<string, string>? Context { get; set; }

    /// <summary>
    /// Held as a string, so the caller chooses the timestamp format.
    /// </summary>
    [JsonPropertyName("occurred_at")]
    public string? OccurredAt { get; set; }
}
