using System;
using System.Threading;
using System.Threading.Tasks;
using alteNor.Data;

namespace alteNor.Helpers;

/// <summary>
/// Single-flight guard for samples sync.
///
/// Ensures:
/// - only one sync runs at any time,
/// - at most one sync is queued when triggers arrive mid-sync,
/// - queued runs execute after the current sync completes.
/// </summary>
internal static class SamplesSyncCoordinator
{
    public static event Action? OnSyncStarted;
    public static event Action? OnSyncCompleted;

    private static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>
    /// Volatile because callers set it while the running loop reads it on another thread.
    /// </summary>
    private static volatile bool _pending;
    private static volatile bool _isSyncing;

    public static bool IsSyncing => _isSyncing;

    public static void RequestSyncNow(PrototypesRepository repo)
    {
        _ = RunSingleFlightAsync(repo);
    }

    private static async Task RunSingleFlightAsync(PrototypesRepository repo)
    {
        if (repo is null)
            return;

        // Never run while offline; defer until OnlineSyncRetryService fires.
        if (!OnlineSyncRetryService.IsOnline())
            return;

        // Zero timeout: a caller that finds a sync running only marks one as pending and returns,
        // without waiting.
        if (!await Gate.WaitAsync(0).ConfigureAwait(false))
        {
            _pending = true;
            return;
        }

        try
        {
            do
            {
                // Cleared before each pass, so any trigger during this pass causes exactly one
                // more pass.
                _pending = false;
                _isSyncing = true;
                OnSyncStarted?.Invoke();

                bool ok = false;
                try
                {
                    await SamplesSyncService.SyncNowAsync(repo).ConfigureAwait(false);
                    ok = true;
                }
                catch (UnauthorizedAccessException)
                {
                    SyncErrorNotifier.Notify("Samples", "Unauthorized – please sign in again.");
                }
                catch (Exception ex)
                {
                    SyncErrorNotifier.Notify("Samples", ex.Message);
                }
                finally
                {
                    _isSyncing = false;
                    // The completion event fires after every pass, failed ones included. The
                    // success notice fires only when the pass succeeded.
                    OnSyncCompleted?.Invoke();
                    if (ok) SyncErrorNotifier.NotifySuccess();
                }
            }
            while (_pending);
        }
        finally
        {
            Gate.Release();
        }
    }
}
