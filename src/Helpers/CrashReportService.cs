/*
 * Builds crash reports from exceptions, posts them as JSON to a server endpoint, and keeps failed
 * uploads in a local settings queue so they can be retried later. Build gathers device, OS, locale
 * and exception details, and wraps the environment lookups so they fall back to a value instead of
 * throwing. SendAsync tries one upload and queues the report if it fails. FlushPendingAsync
 * re-posts the whole queue and writes back only the reports that still fail. The queue is a JSON
 * list under one settings key, capped at the newest entries, and upload and storage errors are
 * swallowed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using alteNor.Localization;
using static alteNor.Helpers.LocalData;
using alteNor.Models;

namespace alteNor.Helpers
{
    /// <summary>
    /// Sends crash reports to the obroZoOffice server.
    ///
    /// When the upload fails (for example because the device is offline) the
    /// report is queued locally and delivered later via
    /// <see cref="FlushPendingAsync"/>.
    /// </summary>
    internal static class CrashReportService
    {
        private const string Endpoint = "api/crash_reports";
        private const string PendingKey = "pending_crash_reports_v1";
        /// <summary>
        /// Character limit for the combined outer and inner stack text that Truncate applies in
        /// Build.
        /// </summary>
        private const int MaxStackTrace = 262000;
        /// <summary>
        /// Enqueue keeps at most this many queued reports and drops the oldest beyond it.
        /// </summary>
        private const int MaxPending = 20;

        /// <summary>
        /// ClientReportId is a new GUID per call and is serialized with the queued report, so
        /// retries of one report carry the same ID.
        /// </summary>
        public static CrashReport Build(Exception ex, string severity = "fatal")
        {
            return new CrashReport
            {
                ClientReportId = Guid.NewGuid().ToString(),
                App = "obroZoOffice",
                Platform = "windows",
                AppChannel = "stable",
                AppVersion = UpdateService.CurrentVersion,
                OsVersion = SafeOsVersion(),
                OsArchitecture = RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(),
                Locale = AppStrings.Culture.Name,
                DeviceFingerprint = SafeFingerprint(),
                DeviceName = SafeDeviceName(),
                Severity = severity,
                ErrorType = ex.GetType().FullName,
                ErrorMessage = Truncate(ex.Message, 8192),
                StackTrace = Truncate(BuildStackTrace(ex), MaxStackTrace),
                OccurredAt = DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture),
            };
        }

        /// <summary>
        /// Uploads the report. If the upload fails the report is
        /// stored and re-sent later via <see cref="FlushPendingAsync"/>.
        /// Returns true only when the upload was not queued for retry.
        /// </summary>
        public static async Task<bool> SendAsync(CrashReport report)
        {
            // TryUploadAsync also returns true for 4xx responses, so those reports are dropped
            // instead of queued.
            if (await TryUploadAsync(report).ConfigureAwait(false))
                return true;

            Enqueue(report);
            return false;
        }

        /// <summary>
        /// Re-uploads reports that previously failed (offline). Safe to call
        /// on startup: it returns immediately when there is nothing pending.
        /// </summary>
        public static async Task FlushPendingAsync()
        {
            List<CrashReport> pending = LoadPending();
            if (pending.Count == 0) return;

            List<CrashReport> remaining = new List<CrashReport>();
            foreach (CrashReport report in pending)
            {
                // Reports that fail again are kept in their original order and saved back; reports
                // that succeed drop out of the queue.
                if (!await TryUploadAsync(report).ConfigureAwait(false))
                    remaining.Add(report);
            }

            SavePending(remaining);
        }

        private static async Task<bool> TryUploadAsync(CrashReport report)
        {
            try
            {
                HttpResponseMessage response =
                    await ApiClient.Http.PostAsJsonAsync(Endpoint, report).ConfigureAwait(false);

                using (response)
                {
                    if (response.IsSuccessStatusCode)
                        return true;

                    int code = (int)response.StatusCode;
                    // A 2xx response counts as delivered, and a client error also counts as done.
                    // For example, 400 gives true, while 503 or a 3xx code gives false and leads
                    // to a retry.
                    return code >= 400 && code < 500; // bad request etc. - no point retrying
                }
            }
            catch (HttpRequestException)
            {
                return false; // offline / DNS failure - retry later
            }
            catch (TaskCanceledException)
            {
                return false; // timeout
            }
            catch
            {
                return false; // never let reporting throw on the crash path
            }
        }

        private static void Enqueue(CrashReport report)
        {
            List<CrashReport> pending = LoadPending();
            pending.Add(report);

            // Oldest entries sit at the front of the list. With 21 queued, RemoveRange(0, 1) drops
            // only the first one.
            if (pending.Count > MaxPending)
                pending.RemoveRange(0, pending.Count - MaxPending);

            SavePending(pending);
        }

        private static List<CrashReport> LoadPending()
        {
            try
            {
                // A missing key, a non-string value or a blank string yields an empty list, and
                // the catch turns unreadable JSON into an empty list as well.
                if (LocalSettings.Values[PendingKey] is string json &&
                    !string.IsNullOrWhiteSpace(json))
                {
                    return JsonSerializer.Deserialize<List<CrashReport>>(json) ?? new List<CrashReport>();
                }
            }
            catch
            {
                // ignore - treat as empty
            }

            return new List<CrashReport>();
        }

        private static void SavePending(List<CrashReport> pending)
        {
            try
            {
                if (pending.Count == 0)
                {
                    // An empty queue clears the key instead of storing an empty JSON array.
                    LocalSettings.Values[PendingKey] = null;
                    return;
                }

                LocalSettings.Values[PendingKey] = JsonSerializer.Serialize(pending);
            }
            catch
            {
                // ignore
            }
        }

        private static string BuildStackTrace(Exception ex)
        {
            StringBuilder sb = new StringBuilder();

            Exception? current = ex;
            int depth = 0;
            // Walks the InnerException chain for the outer exception plus up to nine inner ones,
            // with a separator line before each inner exception.
            while (current != null && depth < 10)
            {
                if (depth > 0)
                    sb.AppendLine("--- Inner exception ---");

                sb.AppendLine($"{current.GetType().FullName}: {current.Message}");
                if (!string.IsNullOrEmpty(current.StackTrace))
                    sb.AppendLine(current.StackTrace);

                current = current.InnerException;
                depth++;
            }

            string result = sb.ToString();
            return string.IsNullOrWhiteSpace(result) ? "(no stack trace available)" : result;
        }

        private static string Truncate(string? value, int max)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            // Null or empty input becomes an empty string. A 10000-character message with max 8192
            // keeps its first 8192 characters.
            return value.Length <= max ? value : value.Substring(0, max);
        }

        private static string SafeOsVersion()
        {
            // If the runtime description cannot be read, the Environment version string is used
            // instead.
            try { return RuntimeInformation.OSDescription; }
            catch { return Environment.OSVersion.VersionString; }
        }

        private static string SafeFingerprint()
        {
            // Falls back to an empty fingerprint so Build still completes.
            try { return DeviceFingerprint.Get(); }
            catch { return string.Empty; }
        }

        private static string SafeDeviceName()
        {
            // Falls back to a fixed label when the device name lookup throws.
            try { return DeviceFingerprint.DeviceName(); }
            catch { return "desktop - windows"; }
        }
    }
}
