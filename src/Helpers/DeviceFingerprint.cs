/*
 * Supplies an identifier for this device and a display name for it. The identifier is a lowercase
 * hex SHA-256 of machine name, user name and OS version. It is stored in local settings after
 * first use and read back on later calls, and storage errors are ignored.
 */
using static alteNor.Helpers.LocalData;
using System;

namespace alteNor.Helpers;

/// <summary>
/// Stable per-device identifier.
/// Cached locally to avoid rebuilding it on every call.
/// </summary>
internal static class DeviceFingerprint
{
    private const string SettingsKey = "device_fingerprint_v1";

    public static string Get()
    {
        try
        {
            if (LocalSettings.Values.TryGetValue(SettingsKey, out var v) && v is string s && !string.IsNullOrWhiteSpace(s))
                return s;
        }
        catch { }

        // Changing this input string changes the hash only where no value is already stored.
        var raw = $"{Environment.MachineName}|{Environment.UserName}|{Environment.OSVersion.VersionString}|alteNor";
        var hex = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(raw))).ToLowerInvariant();
        try { LocalSettings.Values[SettingsKey] = hex; } catch { }
        return hex;
    }

    public static string DeviceName()
    {
        try { return Environment.MachineName + " - Windows"; }
        catch { return "desktop - windows"; }
    }
}
