/*
 * Runs a stored sync callback two seconds after the app starts online, or after the network goes
 * from not-online to online. Configure stores the callback and the current online state. Start
 * subscribes to network status changes. Stop unsubscribes, cancels any waiting retry and clears
 * the state. All shared fields are read and written under one lock. Each new request cancels the
 * delay of the one before it, so a burst of requests inside the window reaches the callback only
 * once. Nothing runs while SyncGate disallows sync.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Windows.Networking.Connectivity;

namespace alteNor.Helpers;

/// <summary>
/// On app startup and network restore, offline/failed work retries once online.
/// </summary>
internal static class OnlineSyncRetryService
{
    /// <summary>
    /// Guards the three fields below.
    /// </summary>
    private static readonly object Gate = new();
    private static Func<Task>? _syncAllAsync;
    /// <summary>
    /// Belongs to the newest retry that is still waiting; cancelling it ends that retry's delay.
    /// </summary>
    private static CancellationTokenSource? _debounceCts;
    /// <summary>
    /// Null means the state is unknown, because Configure has not run or Stop cleared it. The next
    /// online event then counts as a restore.
    /// </summary>
    private static bool? _wasOnline;

    public static void Configure(Func<Task> syncAllAsync)
    {
        lock (Gate)
        {
            _syncAllAsync = syncAllAsync;
            // Records whether the app is already online, so a later status event while still
            // online is not taken as a restore.
            _wasOnline = IsOnline();
        }
    }

    public static void Start()
    {
        // Removing before adding keeps a single subscription if Start is called more than once.
        NetworkInformation.NetworkStatusChanged -= NetworkInformation_NetworkStatusChanged;
        NetworkInformation.NetworkStatusChanged += NetworkInformation_NetworkStatusChanged;

        // Starting while online brings no offline-to-online change, so the retry is requested here
        // directly.
        if (IsOnline())
        {
            RequestRetry("startup-online");
        }
    }

    public static void Stop()
    {
        NetworkInformation.NetworkStatusChanged -= NetworkInformation_NetworkStatusChanged;
        lock (Gate)
        {
            // Ends a retry that is still in its delay; one already running its callback continues.
            _debounceCts?.Cancel();
            _debounceCts = null;
            _syncAllAsync = null;
            _wasOnline = null;
        }
    }

    /// <summary>
    /// True only when the internet connection profile reports InternetAccess. A missing profile or
    /// any exception gives false.
    /// </summary>
    public static bool IsOnline()
    {
        try
        {
            var profile = NetworkInformation.GetInternetConnectionProfile();
            return profile?.GetNetworkConnectivityLevel() == NetworkConnectivityLevel.InternetAccess;
        }
        catch
        {
            return false;
        }
    }

    public static void RequestRetry(string reason)
    {
        // Sync gate: skip online sync decisions entirely while sync is not allowed.
        if (!SyncGate.IsSyncAllowed)
        {
            return;
        }

        // The callback is copied under the lock, so a later Stop or Configure does not change what
        // this retry calls.
        Func<Task>? retryAction;
        CancellationTokenSource cts;
        lock (Gate)
        {
            retryAction = _syncAllAsync;
            if (retryAction is null)
                return;

            // Cancels the previous retry if it is still in its delay, which gives the debounce.
            _debounceCts?.Cancel();
            cts = new CancellationTokenSource();
            _debounceCts = cts;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                // Debounce network bounce events.
                await Task.Delay(TimeSpan.FromSeconds(2), cts.Token).ConfigureAwait(false);

                // The network may have dropped during the delay.
                if (!IsOnline())
                    return;

                // Re-check: the gate may have closed during the 2-second debounce window above.
                if (!SyncGate.IsSyncAllowed)
                {
                    return;
                }

                // The token is not passed in here, so cancelling after the delay does not stop a
                // sync that has started.
                await retryAction().ConfigureAwait(false);
            }
            catch (TaskCanceledException)
            {
                // Expected due to debounce/cancel.
            }
            catch (Exception)
            {
                // Best-effort retry.
            }
        }, cts.Token);
    }

    private static void NetworkInformation_NetworkStatusChanged(object? sender)
    {
        // Queried outside the lock; only the comparison and the update of _wasOnline need it.
        var nowOnline = IsOnline();
        bool wentOnline;
        lock (Gate)
        {
            // If _wasOnline was false or null and the app is now online, wentOnline is true. An
            // online-to-online event gives false, so repeated events while connected start no new
            // retry.
            wentOnline = nowOnline && _wasOnline != true;
            _wasOnline = nowOnline;
        }

        if (wentOnline)
        {
            RequestRetry("network-restored");
        }
    }
}
