/*
 * Stores app data in a per-user folder under the local application data directory, replacing the
 * packaged-app LocalFolder and LocalSettings APIs. LocalSettings.Values is one shared key/value
 * store. It loads settings.json once, serves reads from memory and rewrites the whole file after
 * each change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.Storage;

namespace alteNor.Helpers;

/// <summary>
/// Local storage helper that replaces Windows.Storage.ApplicationData.Current.LocalFolder
/// and ApplicationData.Current.LocalSettings
/// </summary>
internal static class LocalData
{
    /// <summary>
    /// Get the local folder (replacement for ApplicationData.Current.LocalFolder)
    /// </summary>
    public static string LocalFolderPath
    {
        // This is computed on every access, so the existence check and directory creation repeat
        // each time.
        get
        {
            var path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "alteNor");

            // Ensure directory exists
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            return path;
        }
    }

    /// <summary>
    /// Replaces StorageFolder.GetFolderFromPathAsync(LocalData.LocalFolderPath)
    /// </summary>
    public static async Task<StorageFolder> GetLocalFolderAsync()
    {
        return await StorageFolder.GetFolderFromPathAsync(LocalFolderPath);
    }

    /// <summary>
    /// Replaces LocalSettings proxy
    /// </summary>
    public static LocalSettingsProxy LocalSettings { get; } = new();

    public class LocalSettingsProxy
    {
        public SettingsValuesProxy Values { get; } = new();
    }

    public class SettingsValuesProxy
    {
        private readonly string _settingsFile;
        private Dictionary<string, object?> _cache = new();

        public SettingsValuesProxy()
        {
            // The path is fixed and Load runs once, when the static LocalSettings instance is
            // built. Later edits to the file on disk are not picked up.
            _settingsFile = Path.Combine(LocalFolderPath, "settings.json");
            Load();
        }

        public object? this[string key]
        {
            get => TryGetValue(key, out var value) ? value : null;
            // Assigning null deletes the key instead of storing null. Every assignment rewrites
            // the settings file.
            set
            {
                if (value == null)
                    _cache.Remove(key);
                else
                    _cache[key] = value;

                Save();
            }
        }

        public bool TryGetValue(string key, out object? value)
        {
            if (_cache.TryGetValue(key, out var cachedValue))
            {
                // Deserialize JsonElement back to proper type
                if (cachedValue is JsonElement jsonElement)
                {
                    // Numbers become int when they fit and double otherwise: 5 gives int 5, while
                    // 2.5 or 3000000000 give double. Objects and arrays come back as raw JSON
                    // text.
                    value = jsonElement.ValueKind switch
                    {
                        JsonValueKind.String => jsonElement.GetString(),
                        JsonValueKind.Number => jsonElement.TryGetInt32(out var intValue) ? (object)intValue : jsonElement.GetDouble(),
                        JsonValueKind.True => true,
                        JsonValueKind.False => false,
                        _ => jsonElement.GetRawText()
                    };
                }
                else
                {
                    value = cachedValue;
                }
                return true;
            }
            value = null;
            return false;
        }

        public void Remove(string key)
        {
            if (_cache.Remove(key))
            {
                Save();
            }
        }

        private void Load()
        {
            try
            {
                // A missing file leaves the cache empty. Malformed JSON also resets it to empty.
                if (File.Exists(_settingsFile))
                {
                    var json = File.ReadAllText(_settingsFile);
                    _cache = JsonSerializer.Deserialize<Dictionary<string, object?>>(json) ?? new();
                }
            }
            catch
            {
                _cache = new();
            }
        }

        private void Save()
        {
            try
            {
                var json = JsonSerializer.Serialize(_cache);
                // If this write fails, the in-memory change still holds but is lost when the
                // process exits.
                File.WriteAllText(_settingsFile, json);
            }
            catch
            {
                // Ignore save errors
            }
        }
    }
}
