using System;
using System.Threading;
using System.Threading.Tasks;
using alteNor.Data;

namespace alteNor.Helpers
{
    internal static class UsefulPhonesSyncCoordinator
    {
        private static readonly SemaphoreSlim Gate = new(1, 1);
        private static volatile bool _pending;
        private static volatile bool _isSyncing;

        public static event System.Action? OnSyncStarted;
        public static event System.Action? OnSyncCompleted;

        public static bool IsSyncing => _isSyncing;

        public static void RequestSyncNow(
            UsefulPhonesRepository repo,
            Func<Task>? onCompleted = null)
        {
            _ = RunSingleFlightAsync(repo, onCompleted);
        }

        private static async Task RunSingleFlightAsync(
            UsefulPhonesRepository repo,
            Func<Task>? onCompleted)
        {
            if (repo == null) return;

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

            if (onCompleted != null)
            {
                try { await onCompleted.Invoke().ConfigureAwait(false); }
                catch { }
            }
        }
    }
}
