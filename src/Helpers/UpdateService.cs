using System;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using alteNor.Models;

namespace alteNor.Helpers
{
    /// <summary>
    /// Polls the backend for new client releases on a background timer and
    /// fires <see cref="UpdateAvailable"/> when one is found.
    ///
    /// <para>Usage: subscribe to <see cref="UpdateAvailable"/> and call
    /// <see cref="Start"/>. The service checks immediately on start and then
    /// every <see cref="CheckInterval"/>. Call <see cref="Stop"/> when the
    /// user signs out or the window closes.</para>
    /// </summary>
    internal sealed class UpdateService : IDisposable
    {
        private const string VersionEndpoint = "api/app/version";
        private const string Platform = "windows";
        private const string Channel = "stable";

        private System.Threading.CancellationTokenSource? _cts;

        /// <summary>
        /// (UpdateInfo, isMandatory) — fires when a newer build is
        /// available, on the thread that ran the check (not necessarily
        /// the UI thread). isMandatory is true when the server flags the
        /// release as mandatory or the current version is below the
        /// server's minimum_supported_version.
        /// </summary>
        public event Action<AppVersionInfo, bool>? UpdateAvailable;

        // ── Lifecycle ──────────────────────────────────────────────────────

        public void Start()
        {
            // Cancels any earlier loop so that calling Start twice leaves only one loop polling.
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            // The task is discarded, so the loop ends only through its token.
            _ = RunLoopAsync(_cts.Token);
        }

        public void Stop() => _cts?.Cancel();

        public void Dispose()
        {
            _cts?.Cancel();
            _cts?.Dispose();
        }

        // ── One-shot check (for manual "Check for Updates" button) ─────────

        /// <summary>
        /// Hits the server once and returns the response. Returns null on
        /// any network or deserialisation failure. The caller decides what
        /// to do with the result (show a notice, show an "already up to
        /// date" message, etc.).
        /// </summary>
        public static async Task<AppVersionInfo?> CheckOnceAsync()
        {
            try
            {
                // Only the current version is escaped, because Platform and Channel are fixed
                // literals.
                var url = $"{VersionEndpoint}" +
                          $"?current_version={Uri.EscapeDataString(CurrentVersion)}" +
                          $"&platform={Platform}" +
                          $"&channel={Channel}";
                var resp = await ApiClient.Http.GetAsync(url).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode) return null;
                // A leading byte-order mark would make Deserialize throw a JsonException, which
                // would turn a good response into null.
                var json = (await resp.Content.ReadAsStringAsync().ConfigureAwait(false)).TrimStart('\uFEFF');
                return JsonSerializer.Deserialize<AppVersionInfo>(json);
            }
            catch (HttpRequestException) { return null; }
            catch (TaskCanceledException) { return null; }
            catch (JsonException) { return null; }
        }

        // ── Version helpers ────────────────────────────────────────────────

        /// <summary>
        /// Semver of the running client. Primary source is the
        /// InformationalVersionAttribute the desktop csproj stamps from its
        /// top-level `&lt;Version&gt;`. Falls back to AssemblyVersion if
        /// the attribute is missing.
        /// </summary>
        public static string CurrentVersion
        {
            get
            {
                var attr = Assembly.GetExecutingAssembly()
                    .GetCustomAttribute<AssemblyInformationalVersionAttribute>();
                if (attr is not null)
                {
                    var info = attr.InformationalVersion;
                    // Trim the optional `+metadata` suffix that the SDK appends
                    // to some InformationalVersion strings.
                    var plus = info.IndexOf('+');
                    // Cuts at the first '+', so "1.4.2+abc" gives "1.4.2"; a '+' at index 0 leaves
                    // the string unchanged.
                    return plus > 0 ? info[..plus] : info;
                }
                var v = Assembly.GetExecutingAssembly().GetName().Version;
                return v is null ? "0.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
            }
        }

        /// <summary>
        /// Compares numerically after padding, so "1.5" vs "1.10.0" is 1.5.0 &lt; 1.10.0 and
        /// returns true. Returns false if either string fails to parse.
        /// </summary>
        public static bool IsNewer(string current, string latest) =>
            Version.TryParse(NormalizeVersion(current), out var c) &&
            Version.TryParse(NormalizeVersion(latest), out var l) &&
            l > c;

        /// <summary>
        /// If either string fails to parse, this returns false, so the release is not made
        /// mandatory by the minimum.
        /// </summary>
        public static bool IsBelowMinimum(string current, string minimumSupported) =>
            Version.TryParse(NormalizeVersion(current), out var c) &&
            Version.TryParse(NormalizeVersion(minimumSupported), out var m) &&
            c < m;

        // ── Background loop ────────────────────────────────────────────────

        private async Task RunLoopAsync(CancellationToken ct)
        {
            // Check once immediately, then on the configured interval.
            await EvaluateAsync();
            var timer = new PeriodicTimer(CheckInterval);
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    try
                    {
                        // Cancelling the token makes this await throw OperationCanceledException,
                        // which is the normal way the loop ends.
                        await timer.WaitForNextTickAsync(ct);
                        // The token is not passed into EvaluateAsync, so a check already running
                        // finishes after Stop and can still raise UpdateAvailable.
                        await EvaluateAsync();
                    }
                    catch (OperationCanceledException) { return; }
                }
            }
            finally { timer.Dispose(); }
        }

        private async Task EvaluateAsync()
        {
            var info = await CheckOnceAsync();
            if (info is null) return;
            // No event fires when the client is current or either version fails to parse.
            if (!IsNewer(CurrentVersion, info.LatestVersion)) return;

            var mandatory = info.Mandatory || IsBelowMinimum(CurrentVersion, info.MinimumSupportedVersion);
            UpdateAvailable?.Invoke(info, mandatory);
        }

        // ── Internals ──────────────────────────────────────────────────────

        private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(4);

        /// <summary>
        /// Pad to Major.Minor.Build so Version.TryParse never chokes on
        /// 1- or 2-part strings like "1.5".
        /// </summary>
        private static string NormalizeVersion(string v) =>
            v.Split('.').Length switch
            {
                1 => v + ".0.0",
                2 => v + ".0",
                _ => v
            };
    }
}
