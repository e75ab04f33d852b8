/*
 * Serializes file sync runs so only one pass runs at a time; a request that finds a pass running
 * sets a pending flag, so the running caller loops for another pass instead of a second run
 * starting. Requests are fire-and-forget and do nothing when the repository is null or
 * OnlineSyncRetryService reports offline. Each pass raises the started and completed events and
 * reports failure or success through SyncErrorNotifier.
 */
using alteNor.Data;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace alteNor.Helpers
{
    internal static class FilesSyncCoordinator
    {
        static readonly SemaphoreSlim Gate = new(1, 1);
        static volatile bool _pending;
        static volatile bool _isSyncing;
        public static event Action OnSyncStarted;
        public static event Action OnSyncCompleted;
        public static bool IsSyncing => _isSyncing;

        public static void RequestSyncNow(CasesRepository repo)
        {
            _ = RunSingleFlightAsync(repo);
        }

        static async Task RunSingleFlightAsync(CasesRepository repo)
        {
            if (repo is null) return;
            if (!OnlineSyncRetryService.IsOnline()) return;

            // The zero timeout tries the single permit without waiting; if it is taken, this
            // request is folded into the running loop.
            if (!await Gate.WaitAsync(0).ConfigureAwait(false))
            {
                _pending = true;
                return;
            }

            try
            {
                do
                {
                    // Cleared before the pass, so any number of requests arriving during it cause
                    // exactly one more pass.
                    _pending = false;
                    _isSyncing = true;
                    OnSyncStarted?.Invoke();
                    bool ok = false;
                    try
                    {
                        await FilesSyncService.SyncNowAsync(repo).ConfigureAwait(false);
                        ok = true;
                    }
                    catch (UnauthorizedAccessException)
                    {
                        SyncErrorNotifier.Notify("Files", "Unauthorized – please sign in again.");
                    }
                    catch (Exception ex)
                    {
                        SyncErrorNotifier.Notify("Files", ex.Message);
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
                Gate.Release();
            }
        }
    }
}
