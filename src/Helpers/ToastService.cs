/*
 * Shows short-lived messages in one InfoBar passed to Initialize, and drops any call made before
 * that. Each call is queued onto the stored dispatcher so the InfoBar is touched only there. It
 * then opens the bar and starts a one-shot timer that closes it: 4 seconds for success and info, 8
 * seconds for errors. A new message stops the previous timer, so an earlier timer cannot close a
 * newer message.
 */
using System;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Controls;

namespace alteNor.Helpers;

/// <summary>
/// Prosty globalny toast używany w całej aplikacji (WinUI).
/// Wymaga jednorazowej inicjalizacji (MenuPage).
/// </summary>
internal static class ToastService
{
    private static InfoBar? _bar;
    private static DispatcherQueue? _dispatcher;
    private static DispatcherQueueTimer? _timer;

    public static void Initialize(InfoBar bar, DispatcherQueue dispatcher)
    {
        _bar = bar;
        _dispatcher = dispatcher;
    }

    public static void ShowSuccess(string title, string message)
        => Show(InfoBarSeverity.Success, title, message, TimeSpan.FromSeconds(4));

    public static void ShowError(string title, string message)
        => Show(InfoBarSeverity.Error, title, message, TimeSpan.FromSeconds(8));

    public static void ShowInfo(string title, string message)
        => Show(InfoBarSeverity.Informational, title, message, TimeSpan.FromSeconds(4));

    private static void Show(InfoBarSeverity severity, string title, string message, TimeSpan auto)
    {
        var bar = _bar;
        var dispatcher = _dispatcher;
        // Without Initialize the message is discarded with no error.
        if (bar == null || dispatcher == null) return;

        dispatcher.TryEnqueue(() =>
        {
            bar.Severity = severity;
            // Null text becomes empty strings so the InfoBar never gets null.
            bar.Title = title ?? string.Empty;
            bar.Message = message ?? string.Empty;
            bar.IsOpen = true;

            // Stopping the old timer first gives each message its full display time.
            _timer?.Stop();
            _timer = dispatcher.CreateTimer();
            _timer.Interval = auto;
            _timer.IsRepeating = false;
            _timer.Tick += (_, __) =>
            {
                // Failures while closing are swallowed, since the timer callback has no caller to
                // report to.
                try { bar.IsOpen = false; } catch { }
                _timer?.Stop();
            };
            _timer.Start();
        });
    }
}
