/*
 * Runs useful-phone syncs one at a time. A request that arrives during a sync does not start a
 * second one; it sets a flag and queues its callback, and the running loop repeats the sync before
 * releasing the gate. Sync errors go to `SyncErrorNotifier` instead of being thrown, and the start
 * and completion events fire around every pass. Callbacks run only after the gate is released.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using alteNor.Data;

namespace alteNor.Helpers
{
    internal static class UsefulPhonesSyncCoordinator
    {
        private static readonly SemaphoreSlim Gate = new(1, 1);
        private static readonly ConcurrentQueue<Func<Task>> PendingCallbacks = new();
        private static volatile bool _pending;
        private static volatile bool _isSyncing;

        public static event System.Action? OnSyncStarted;
        public static event System.Action? OnSyncCompleted;

        public static bool IsSyncing => _isSyncing;

        public static void RequestSyncNow(
            UsefulPhonesRepository repo,
            Func<Task>? onCompleted = null)
        {
            // Fire-and-forget; sync exceptions are caught inside `RunSingleFlightAsync` and
            // callback exceptions are swallowed there.
            _ = RunSingleFlightAsync(repo, onCompleted);
        }

        private static async Task RunSingleFlightAsync(
            UsefulPhonesRepository repo,
            Func<Task>? onCompleted)
        {
            if (repo == null) return;

            // A zero timeout tries the gate without waiting, so a caller that finds a sync running
            // returns at once.
            if (!await Gate.WaitAsync(0).ConfigureAwait(false))
            {
                if (onCompleted != null)
                    PendingCallbacks.Enqueue(onCompleted);
                // The running loop checks this flag after each pass and runs one more.
                _pending = true;
                return;
            }

            var callbacks = new List<Func<Task>>();

            try
            {
                do
                {
                    // Cleared before the queue is drained, so requests arriving during this pass
                    // cause exactly one more pass, and several such requests collapse into that
                    // single pass.
                    _pending = false;
                    while (PendingCallbacks.TryDequeue(out var queued))
                        callbacks.Add(queued);
                    _isSyncing = true;
                    OnSyncStarted?.Invoke();

                    bool syncSuccess = false;

                    try
                    {
                        await UsefulPhonesSyncService.SyncNowAsync(repo).ConfigureAwait(false);
                        syncSuccess = true;
                    }
                    catch (UnauthorizedAccessException)
                    {
                        SyncErrorNotifier.Notify("UsefulPhones", "Unauthorized – please sign in again.");
                    }
                    catch (Exception ex)
                    {
                        SyncErrorNotifier.Notify("UsefulPhones", ex.Message);
                    }
                    finally
                    {
                        _isSyncing = false;
                        // `OnSyncCompleted` fires after every pass, failed or not, while
                        // `NotifySuccess` runs only after a pass that didn't throw.
                        OnSyncCompleted?.Invoke();

                        if (syncSuccess)
                            SyncErrorNotifier.NotifySuccess();
                    }
                }
                while (_pending);
            }
            finally
            {
                Gate.Release();
            }

            // The caller's own callback runs first, then those queued by requests merged into this
            // run; a throwing callback is ignored so the rest still run.
            if (onCompleted != null)
            {
                try { await onCompleted.Invoke().ConfigureAwait(false); }
                catch { }
            }

            foreach (var callback in callbacks)
            {
                try { await callback.Invoke().ConfigureAwait(false); }
                catch { }
            }
        }
    }
}
