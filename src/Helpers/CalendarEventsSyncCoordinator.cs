/*
 * Runs calendar sync for one owner in the background, one pass at a time. RequestSyncNow starts
 * RunSingleFlightAsync without awaiting it, and a run returns early if the repository is null, the
 * owner email is blank or the app is offline. A caller that finds the gate taken only sets
 * _pending, and the holder loops through another pass, so many requests during a sync become one
 * extra pass. Failures go to SyncErrorNotifier rather than being thrown.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using alteNor.Data;

namespace alteNor.Helpers;

/// <summary>
/// Single coordinator for Calendar Events sync to avoid concurrent SyncNowAsync on the same repository.
/// Supports pending ("sync again when current sync completes") so events added during sync are pushed.
/// </summary>
internal static class CalendarEventsSyncCoordinator
{
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static volatile bool _pending;
    private static volatile bool _isSyncing;

    public static event Action? OnSyncStarted;
    public static event Action? OnSyncCompleted;

    public static bool IsSyncing => _isSyncing;

    public static void RequestSyncNow(CalendarEventsRepository repo, string ownerEmail)
    {
        _ = RunSingleFlightAsync(repo, ownerEmail);
    }

    private static async Task RunSingleFlightAsync(CalendarEventsRepository repo, string ownerEmail)
    {
        if (repo == null || string.IsNullOrWhiteSpace(ownerEmail)) return;
        if (!OnlineSyncRetryService.IsOnline()) return;
        // A zero timeout makes this a try-acquire: it returns false at once instead of queueing
        // behind the running sync.
        if (!await Gate.WaitAsync(0).ConfigureAwait(false))
        {
            _pending = true;
            return;
        }

        try
        {
            do
            {
                // Cleared before the pass so any request arriving during it sets the flag again
                // and causes one more loop.
                _pending = false;
                _isSyncing = true;
                OnSyncStarted?.Invoke();
                bool ok = false;
                try
                {
                    await CalendarApiClient.SyncNowAsync(repo, ownerEmail).ConfigureAwait(false);
                    ok = true;
                }
                catch (UnauthorizedAccessException)
                {
                    SyncErrorNotifier.Notify("Calendar", "Unauthorized – please sign in again.");
                }
                catch (Exception ex)
                {
                    SyncErrorNotifier.Notify("Calendar", ex.Message);
                }
                finally
                {
                    _isSyncing = false;
                    OnSyncCompleted?.Invoke();
                    if (ok) SyncErrorNotifier.NotifySuccess();
                }
            } while (_pending);
        }
        finally
        {
            Gate.Release();
        }
    }
}
