using System;
using System.Threading;
using System.Threading.Tasks;
using alteNor.Data;

namespace alteNor.Helpers
{
    /// <summary>
    /// Single-flight trigger for Deadlines offline sync. Any caller funnels
    /// through one in-flight sync at a time, with a pending flag to coalesce bursts.
    /// </summary>
    internal static class DeadlinesSyncCoordinator
    {
        public static event Action? OnSyncStarted;
        public static event Action? OnSyncCompleted;

        private static readonly SemaphoreSlim Gate = new(1, 1);
        private static volatile bool _pending;
        private static volatile bool _isSyncing;

        public static bool IsSyncing => _isSyncing;

        public static void RequestSyncNow(CasesRepository repo)
        {
            _ = RunSingleFlightAsync(repo);
        }

        private static async Task RunSingleFlightAsync(CasesRepository? repo)
        {
            if (repo == null) return;
            if (!OnlineSyncRetryService.IsOnline()) return;

            if (!await Gate.WaitAsync(0).ConfigureAwait(false))
            {
                _pending = true;
                return;
            }

            try
            {
                do
                {
                    _pending = false;
                    _isSyncing = true;
                    OnSyncStarted?.Invoke();
                    bool ok = false;

                    try
                    {
                        await DeadlinesSyncService.SyncNowAsync(repo).ConfigureAwait(false);
                        ok = true;
                    }
                    catch (UnauthorizedAccessException)
                    {
                        SyncErrorNotifier.Notify("Deadlines", "Unauthorized – please sign in again.");
                    }
                    catch (Exception ex)
                    {
                        SyncErrorNotifier.Notify("Deadlines", ex.Message);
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
