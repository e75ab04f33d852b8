/*
 * Runs client syncs in the background, one loop at a time. A request that arrives while a cycle
 * runs only sets a pending flag, and the running loop then makes one more pass instead of a second
 * loop starting. Each pass raises the start and completion events and reports the outcome through
 * the error notifier.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using alteNor.Data;

namespace alteNor.Helpers
{
    /// <summary>
    /// Fire-and-forget Clients sync coordinator with a "pending" rerun semantic.
    /// </summary>
    internal static class ClientsSyncCoordinator
    {
        /// <summary>
        /// Single-slot gate; WaitAsync(0) tries it without waiting, so a second caller never queues
        /// behind a running loop.
        /// </summary>
        private static readonly SemaphoreSlim Gate = new(1, 1);

        private static volatile bool _pending;
        private static volatile bool _isSyncing;

        /// <summary>
        /// Raised immediately before a sync cycle starts.
        /// </summary>
        public static event Action? OnSyncStarted;

        /// <summary>
        /// Raised after a cycle finishes (success or failure), after state flags are updated.
        /// </summary>
        public static event Action? OnSyncCompleted;

        public static bool IsSyncing => _isSyncing;

        /// <summary>
        /// Fire-and-forget: never blocks UI thread, never throws.
        /// </summary>
        public static void RequestSyncNow(ClientsRepository repo)
        {
            // The task is discarded; sync failures are caught inside the loop.
            _ = RunSingleFlightAsync(repo);
        }

        private static async Task RunSingleFlightAsync(ClientsRepository repo)
        {
            // A missing repository or offline state drops the request without marking it pending.
            if (repo is null) return;
            if (!OnlineSyncRetryService.IsOnline()) return;

            if (!await Gate.WaitAsync(0).ConfigureAwait(false))
            {
                // The gate is busy, so a loop is running; flagging pending makes that loop repeat.
                _pending = true;
                return;
            }

            try
            {
                do
                {
                    // Cleared before syncing so a request made during this pass sets it again and
                    // forces another pass.
                    _pending = false;

                    _isSyncing = true;
                    OnSyncStarted?.Invoke();

                    var ok = false;
                    try
                    {
                        await ClientsSyncService.SyncNowAsync(repo).ConfigureAwait(false);
                        ok = true;
                    }
                    catch (UnauthorizedAccessException)
                    {
                        SyncErrorNotifier.Notify("Clients", "Unauthorized – please sign in again.");
                    }
                    catch (Exception ex)
                    {
                        SyncErrorNotifier.Notify("Clients", ex.Message);
                    }
                    finally
                    {
                        _isSyncing = false;
                        OnSyncCompleted?.Invoke();

                        // Success is reported only when SyncNowAsync returned without throwing.
                        if (ok)
                        {
                            SyncErrorNotifier.NotifySuccess();
                        }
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
