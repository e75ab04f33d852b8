namespace alteNor.Helpers;

/// <summary>
/// Flaga synchronizacji: gdy false, żadne przejście do Activity/Home nie uruchamia
/// żądań do serwera (offline-first: lokalna baza bez blokowania).
/// </summary>
internal static class SyncGate
{
    /// <summary>
    /// Volatile, so a change from one thread is seen by readers on others. It starts false, so sync
    /// stays blocked until Allow is called.
    /// </summary>
    private static volatile bool _isSyncAllowed;
    public static bool IsSyncAllowed => _isSyncAllowed;

    /// <summary>Wywoływać tylko przy jawnym pociągnięciu (Pull-to-Refresh itp.).</summary>
    public static void Allow() => _isSyncAllowed = true;

    /// <summary>Offline-first: UI działa tylko na lokalnej bazie.</summary>
    public static void Block() => _isSyncAllowed = false;
}
