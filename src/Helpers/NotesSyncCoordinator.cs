/*
 * Runs Notes sync so that at most one pass executes at a time. A request that finds the gate taken
 * only sets a flag, and the running loop checks it before exiting. Events bracket each pass, and
 * failures go to SyncErrorNotifier instead of being thrown.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using alteNor.Data;
using alteNor.Helpers;

namespace alteNor.Helpers
{
    internal static class NotesSyncCoordinator
    {
        private static readonly SemaphoreSlim Gate = new(1, 1);
        private static volatile bool _pending;
        private static volatile bool _isSyncing;

        public static event Action? OnSyncStarted;
        public static event Action? OnSyncCompleted;

        /// <summary>True while a Notes sync is currently running.</summary>
        public static bool IsSyncing => _isSyncing;

        public static void RequestSyncNow(CasesRepository repo)
            => _ = RunSingleFlightAsync(repo);

        private static async Task RunSingleFlightAsync(CasesRepository repo)
        {
            if (repo is null) return;

            // Requests made while offline are dropped, not queued.
            if (!OnlineSyncRetryService.IsOnline()) return;

            // The zero timeout makes this a non-blocking try, so a second caller never waits.
            if (!await Gate.WaitAsync(0).ConfigureAwait(false))
            {
                _pending = true; // coalesce storms into one extra run
                return;
            }
            try
            {
                do
                {
                    // This is cleared before each pass, so requests arriving mid-pass set it
                    // again. Ten such requests still add only one extra pass.
                    _pending = false;
                    _isSyncing = true;
                    OnSyncStarted?.Invoke();
                    var ok = false;
                    try
                    {
                        await NotesSyncService.SyncNowAsync(repo).ConfigureAwait(false);
                        ok = true;
                    }
                    catch (UnauthorizedAccessException)
                    {
                        SyncErrorNotifier.Notify("Notes", "Unauthorized – please sign in again.");
                    }
                    catch (Exception ex)
                    {
                        SyncErrorNotifier.Notify("Notes", ex.Message);
                    }
                    finally
                    {
                        _isSyncing = false;
                        OnSyncCompleted?.Invoke();
                        if (ok) SyncErrorNotifier.NotifySuccess();
                    }
                }
                while (_pending);
            }
            finally
            {
                // Releasing in the outer finally frees the gate even if an event handler throws.
                Gate.Release();
            }
        }
    }
}
