/*
 * Tests the update check and the delivery of crash reports against the in-process server. A helper
 * starts an UpdateService and waits up to two seconds for UpdateAvailable, giving null when no
 * offer comes. The update test changes the server's version settings between checks and restores
 * them in finally. The crash test sends one report while the server is up and queues another while
 * it is down. After the settings are reloaded, it flushes the queue and checks that the queued
 * report arrives exactly once.
 */
using System.Text.Json.Nodes;
using alteNor.Helpers;
using alteNor.Models;
using HarmonyLib;
using Xunit;

namespace alteNor.Tests;

[Collection("server")]
public class ShellTests
{
    private readonly ServerFixture _server;

    public ShellTests(ServerFixture server) => _server = server;

    private async Task<(AppVersionInfo Info, bool Mandatory)?> CheckForUpdateAsync()
    {
        // TrySetResult ignores any event after the first one.
        var found = new TaskCompletionSource<(AppVersionInfo, bool)>();
        using var updates = new UpdateService();
        updates.UpdateAvailable += (info, mandatory) => found.TrySetResult((info, mandatory));
        updates.Start();
        // WhenAny returns whichever task ends first, so a two-second timeout means no update was
        // offered.
        var first = await Task.WhenAny(found.Task, Task.Delay(TimeSpan.FromSeconds(2)));
        return first == found.Task ? found.Task.Result : null;
    }

    [Fact]
    public async Task UpdateIsOfferedForANewerVersionAndMandatoryBelowTheMinimum()
    {
        var config = _server.Server.Configuration;
        Assert.Equal("1.0.0", UpdateService.CurrentVersion);
        try
        {
            // A latest version equal to the current 1.0.0 must give no offer.
            config["AppVersion:LatestVersion"] = "1.0.0";
            Assert.Null(await CheckForUpdateAsync());

            // A newer 1.2.0 is offered. It is not mandatory while the minimum stays at or below
            // 1.0.0.
            config["AppVersion:LatestVersion"] = "1.2.0";
            var offered = await CheckForUpdateAsync();
            Assert.NotNull(offered);
            Assert.False(offered.Value.Mandatory);
            Assert.Equal("1.2.0", offered.Value.Info.LatestVersion);
            Assert.False(string.IsNullOrEmpty(offered.Value.Info.DownloadUrl));
            Assert.NotEmpty(offered.Value.Info.ReleaseNotes);

            // Raising the minimum to 1.1 puts the current 1.0.0 below it, so the offer turns
            // mandatory.
            config["AppVersion:MinimumSupportedVersion"] = "1.1";
            Assert.True((await CheckForUpdateAsync())!.Value.Mandatory);
        }
        finally
        {
            // The server is shared by the whole "server" collection, so these values go back to
            // 1.0.0 even when an assertion fails.
            config["AppVersion:LatestVersion"] = "1.0.0";
            config["AppVersion:MinimumSupportedVersion"] = "1.0.0";
        }
    }

    [Fact]
    public async Task CrashReportIsKeptByTheServerOrQueuedUntilItIsBack()
    {
        var sent = CrashReportService.Build(new InvalidOperationException("Η βάση δεν άνοιξε"), severity: "error");
        Assert.True(await CrashReportService.SendAsync(sent));
        Assert.Contains(Reports(), r => (string?)r["client_report_id"] == sent.ClientReportId && (string?)r["severity"] == "error");

        var queued = CrashReportService.Build(new TimeoutException("sync"));
        // While the server is stopped, SendAsync reports failure and the flush cannot deliver
        // anything either.
        await _server.RestartAsync(async () =>
        {
            Assert.False(await CrashReportService.SendAsync(queued));
            await CrashReportService.FlushPendingAsync();
        });
        Assert.DoesNotContain(Reports(), r => (string?)r["client_report_id"] == queued.ClientReportId);

        // The next start reads the settings again from settings.json, then App.OnLaunched flushes the queue.
        AccessTools.Method(typeof(LocalData.SettingsValuesProxy), "Load").Invoke(LocalData.LocalSettings.Values, null);
        await CrashReportService.FlushPendingAsync();
        var kept = Assert.Single(Reports(), r => (string?)r["client_report_id"] == queued.ClientReportId);
        // The report was built without a severity, and it arrives as "fatal".
        Assert.Equal("fatal", (string?)kept["severity"]);
        Assert.Contains("TimeoutException", (string?)kept["error_type"]);

        // A second flush must not send the same report again, so a delivered report leaves the
        // queue.
        await CrashReportService.FlushPendingAsync();
        Assert.Single(Reports(), r => (string?)r["client_report_id"] == queued.ClientReportId);
    }

    /// <summary>
    /// Reports are read from whichever server is running now, so after the restart this is the new
    /// server's list.
    /// </summary>
    private List<JsonObject> Reports() => (List<JsonObject>)_server.Server.Services.GetService(typeof(List<JsonObject>))!;
}
