using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using alteNor.Data;

namespace alteNor.Helpers
{
    /// <summary>
    /// Single-flight coordinator for LawCodesSyncService.SyncNowAsync.
    /// Ensures at most ONE sync runs at a time, and that a burst of login + navigate
    /// signals results in at most ONE catch-up run after the current one finishes.
    /// </summary>
    internal static class LawCodesSyncCoordinator
    {
        private static readonly SemaphoreSlim Gate = new(1, 1);
        private static readonly ConcurrentQueue<Func<Task>> PendingCallbacks = new();

        private static volatile bool _pending;
        private static volatile bool _isSyncing;

        // Notifies subscribers that a Law Codes sync has started and completed.
        public static event Action? OnSyncStarted;
        public static event Action? OnSyncCompleted;
        public static bool IsSyncing => _isSyncing;


        public static void RequestSyncNow(LawCodesRepository repo, Func<Task>? onCompleted = null)
        {
            // The task is not awaited. Sync errors are caught inside and reported through
            // SyncErrorNotifier.
            _ = RunSingleFlightAsync(repo, onCompleted);
        }

        private static async Task RunSingleFlightAsync(LawCodesRepository repo, Func<Task>? onCompleted)
        {
            if (repo == null) return;

            // WaitAsync(0) never blocks. While a sync runs, a new request only flags a catch-up
            // pass and hands its callback to the running loop.
            if (!await Gate.WaitAsync(0).ConfigureAwait(false))
            {
                if (onCompleted != null)
                    PendingCallbacks.Enqueue(onCompleted);
                _pending = true;
                return;
            }

            var callbacks = new List<Func<Task>>();

            try
            {
                do
                {
                    // The flag is cleared before the sync, so any number of requests during this
                    // pass cause exactly one more pass.
                    _pending = false;
                    // Callbacks queued before each pass are collected and run once, after the last
                    // pass.
                    while (PendingCallbacks.TryDequeue(out var queued))
                        callbacks.Add(queued);
                    _isSyncing = true;
                    OnSyncStarted?.Invoke();

                    var syncSuccess = false;
                    try
                    {
                        await LawCodesSyncService.SyncNowAsync(repo).ConfigureAwait(false);
                        syncSuccess = true;
                    }
                    catch (System.UnauthorizedAccessException)
                    {
                        SyncErrorNotifier.Notify("LawCodes", "Unauthorized – please sign in again.");
                    }
                    catch (Exception e)
                    {
                        SyncErrorNotifier.Notify("LawCodes", e.Message);
                    }
                    finally
                    {
                        // Always fire so loading overlays always close, even on failure.
                        _isSyncing = false;
                        OnSyncCompleted?.Invoke();
                        if (syncSuccess)
                            SyncErrorNotifier.NotifySuccess();
                    }
                }
                while (_pending);
            }
            finally
            {
                // The gate is released before the callbacks run, so a callback that requests a
                // sync starts a fresh run.
                Gate.Release();
            }

            // The callbacks run whether or not the sync succeeded: first this caller's, then those
            // queued by requests made meanwhile.
            if (onCompleted != null)
            {
                try { await onCompleted().ConfigureAwait(false); }
                catch (Exception) { /* never let a UI callback crash sync */ }
            }

            foreach (var callback in callbacks)
            {
                try { await callback().ConfigureAwait(false); }
                catch (Exception) { /* never let a UI callback crash sync */ }
            }
        }
    }
}
