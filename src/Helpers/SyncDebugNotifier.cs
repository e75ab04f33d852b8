using System;

namespace alteNor.Helpers;

/// <summary>
/// Broadcast-kanał dla szczegółów synchronizacji.
/// SyncService publikuje – SyncDebugPage subskrybuje.
/// </summary>
internal static class SyncDebugNotifier
{
    /// <summary>
    /// Rozgłaszany po zakończeniu syncu (nadal sukces, nadal porażka)
    /// z pełnymi szczegółami do wyświetlenia w UI.
    /// </summary>
    public static event Action<SyncDebugInfo>? OnSyncComplete;

    /// <summary>
    /// Przekaż diagnostykę syncu do wszystkich stron z subskrypcją.
    /// </summary>
    public static void Notify(SyncDebugInfo info)
    {
        // Handlers run synchronously on the caller's thread. With no subscribers, the info is
        // simply dropped.
        OnSyncComplete?.Invoke(info);
    }
}

/// <summary>
/// Struktura diagnostyczna syncu – pełny obraz jednego cyklu sync.
/// </summary>
internal sealed record SyncDebugInfo
{
    /// <summary>Źródło syncu (np. "SyncService", "SyncPage").</summary>
    public required string Source { get; init; }

    /// <summary>true = sync zakończył się bez błędu.</summary>
    public bool Success { get; init; }

    /// <summary>Komunikat błędu – null gdy Success = true.</summary>
    public string? ErrorMessage { get; init; }

    /// <summary>Ile zmian było w lokalnej kolejce do wysłania.</summary>
    public int LocalChangesCount { get; init; }

    /// <summary>Ile batch-ów payloadu wysłaliśmy.</summary>
    public int BatchCount { get; init; }

    /// <summary>Łączny rozmiar wysyłanego JSON w bajtach.</summary>
    public long TotalPayloadSizeBytes { get; init; }

    /// <summary>Ile zmian otrzymaliśmy z serwera w odpowiedzi.</summary>
    public int ServerChangesReceived { get; init; }

    /// <summary>Kod HTTP odpowiedzi serwera (200, 408, 500…).</summary>
    public int HttpStatusCode { get; init; }

    /// <summary>Rozmiar odpowiedzi serwera w bajtach.</summary>
    public long ResponseSizeBytes { get; init; }

    /// <summary>Łączny czas trwania syncu.</summary>
    public TimeSpan Duration { get; init; }

    /// <summary>
    /// Thresholds are binary: 1536 gives "1.5 KB", and 2_621_440 gives "2.50 MB".
    /// </summary>
    private static string FormatBytes(long bytes) =>
        bytes switch
        {
            < 1_024L => $"{bytes} B",
            < 1_048_576L => $"{bytes / 1_024.0:F1} KB",
            _ => $"{bytes / 1_048_576.0:F2} MB"
        };

    /// <summary>
    /// Zwięzły czytelny opis wyników – używany w toast i na stronie debugowej.
    /// </summary>
    public string GetSummary()
    {
        // The failure text adds the exact byte count. It leaves out the received count, the
        // response size and the HTTP status.
        if (!Success)
            return
                $"FAILED after {Duration.TotalSeconds:F1}s\n" +
                $"Error: {ErrorMessage}\n" +
                $"Local: {LocalChangesCount} clients, {BatchCount} batch(es)\n" +
                $"Payload: {FormatBytes(TotalPayloadSizeBytes)} ({TotalPayloadSizeBytes:N0} bytes)";

        // Only the success text reports server-side figures.
        return
            $"OK in {Duration.TotalSeconds:F1}s\n" +
            $"Sent: {LocalChangesCount} clients in {BatchCount} batch(es)\n" +
            $"Payload: {FormatBytes(TotalPayloadSizeBytes)}\n" +
            $"Received: {ServerChangesReceived} clients ({FormatBytes(ResponseSizeBytes)})\n" +
            $"HTTP: {HttpStatusCode}";
    }
}
