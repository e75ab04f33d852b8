/*
 * Resolves the API base address in this order: an environment variable, then Api.BaseUrl from
 * appsettings.json beside the executable, then a built-in default. The file is read lazily once; a
 * missing, unreadable or malformed file yields empty settings instead of an exception.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace alteNor.Helpers;

internal static class AppConfiguration
{
  private const string ApiBaseUrlEnvironmentVariable = "MYLAWOFFICE_API_BASE_URL";
  private const string DefaultApiBaseUrl = "https://dev-api.example/";

  private static readonly Lazy<AppSettings> Settings = new(LoadSettings);

  /// <summary>
  /// Recomputed on each access, so the environment variable is re-read each time.
  /// </summary>
  public static Uri ApiBaseUri => CreateUri(GetConfiguredApiBaseUrl());

  private static string GetConfiguredApiBaseUrl()
  {
    var environmentValue = Environment.GetEnvironmentVariable(ApiBaseUrlEnvironmentVariable);
    if (!string.IsNullOrWhiteSpace(environmentValue))
      return environmentValue;

    return Settings.Value.Api?.BaseUrl ?? DefaultApiBaseUrl;
  }

  private static AppSettings LoadSettings()
  {
    var path = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
    if (!File.Exists(path))
      return new AppSettings();

    try
    {
      return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path)) ?? new AppSettings();
    }
    catch
    {
      return new AppSettings();
    }
  }

  private static Uri CreateUri(string? baseUrl)
  {
    var normalized = string.IsNullOrWhiteSpace(baseUrl) ? DefaultApiBaseUrl : baseUrl.Trim();
    // A trailing slash makes relative paths such as the sync endpoint resolve beneath the base
    // path instead of replacing its last segment.
    if (!normalized.EndsWith('/'))
      normalized += "/";

    // Throws if the value is not an absolute URI.
    return new Uri(normalized, UriKind.Absolute);
  }

  private sealed class AppSettings
  {
    [JsonPropertyName("Api")]
    public ApiSettings? Api { get; set; }
  }

  private sealed class ApiSettings
  {
    [JsonPropertyName("BaseUrl")]
    public string? BaseUrl { get; set; }
  }
}
