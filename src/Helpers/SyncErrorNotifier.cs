using System;

namespace alteNor.Helpers;

/// <summary>
/// Broadcast-kanał dla błędów i sukcesów synchronizacji.
/// SyncService publikuje – HomePage i SyncPage subskrybują.
/// </summary>
internal static class SyncErrorNotifier
{
    /// <summary>
    /// Rozgłasza błąd synchronizacji do wszystkich zasubskrybowanych stron.
    /// Wywołaj z dowolnego wątku – subskrybenci sami zajmują się dispatcherem.
    /// </summary>
    /// <param name="source">Skąd pochodzi błąd, np. "SyncService", "SyncPage".</param>
    /// <param name="message">Czytelny opis błędu.</param>
    public static void Notify(string source, string message)
    {
        // An error goes out on both events: OnSyncError, and OnSyncMessage with isSuccess false.
        OnSyncError?.Invoke(source, message);
        OnSyncMessage?.Invoke(source, false, message);
    }

    /// <summary>
    /// Rozgłasza sukces synchronizacji – HomePage i inne strony mogą
    /// zresetować wizualny stan błędu (kropkę, kolor banera).
    /// </summary>
    public static void NotifySuccess()
    {
        // Only OnSyncSuccess is raised, so OnSyncMessage subscribers get nothing here.
        OnSyncSuccess?.Invoke();
    }

    /// <summary>Sukces z komunikatem – np. źródło i tekst do toast; subskrybenci na Home.</summary>
    public static void NotifySuccessMessage(string source, string message)
    {
        OnSyncSuccess?.Invoke();
        OnSyncMessage?.Invoke(source, true, message);
    }

    /// <summary>Subskrybent: (source, message).</summary>
    public static event Action<string, string>? OnSyncError;

    /// <summary>
    /// Raised by both NotifySuccess and NotifySuccessMessage, without any payload.
    /// </summary>
    public static event Action? OnSyncSuccess;

    /// <summary>Wszystkie zdarzenia syncu: (source, isSuccess, message) – np. toast na HomePage.</summary>
    public static event Action<string, bool, string>? OnSyncMessage;
}
