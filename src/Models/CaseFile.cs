namespace alteNor.Models;

public sealed class CaseFile
{
    public int Id { get; set; }

    public int CaseId { get; set; }

    public int SortOrder { get; set; }

    /// <summary>
    /// Reference to the owning case's Uid.
    /// </summary>
    public string CaseUid { get; set; } = "";

    public int? RemoteId { get; set; }
    public string Uid { get; set; } = "";
    public string FileName { get; set; } = "";
    public string FilePath { get; set; } = "";

    /// <summary>
    /// Name shown to the user: the original name for encrypted files when it
    /// is known, otherwise the stored FileName.
    /// </summary>
    public string DisplayFileName
        => !IsEncrypted || string.IsNullOrWhiteSpace(OriginalFileName)
            ? FileName
            : OriginalFileName;

    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? DeletedAt { get; set; }

    public bool IsEncrypted { get; set; }

    public int EncryptionVersion { get; set; }

    public bool OriginalFileNameHidden { get; set; }

    /// <summary>
    /// Plaintext byte count of the file.
    /// </summary>
    public long FileSize { get; set; }

    /// <summary>
    /// This flag is kept apart from SyncStatus, so the two are read and set on their own.
    /// </summary>
    public bool BlobSynced { get; set; }

    /// <summary>
    /// 1 = pending upload; 0 = matches server.
    /// </summary>
    public int SyncStatus { get; set; } = 1;

    /// <summary>
    /// Human-readable size for UI/list columns.
    /// </summary>
    public string DisplayFileSize
        => FormatFileSize(FileSize);

    public static string FormatFileSize(long bytes)
    {
        // A negative size shows as "0 B" rather than a negative amount.
        if (bytes < 0)
            return "0 B";

        string[] units = { "B", "KB", "MB", "GB", "TB" };
        var unitIndex = 0;
        double value = bytes;
        // The loop stops at TB, so larger sizes stay in TB. For example, 2048 TB shows as "2048
        // TB".
        while (value >= 1024 && unitIndex < units.Length - 1)
        {
            value /= 1024;
            unitIndex++;
        }

        // Bytes show as a whole number and larger units show up to two decimals. For example, 1023
        // gives "1023 B" and 1536 gives "1.5 KB". The current culture picks the decimal separator.
        return unitIndex == 0
            ? $"{value:0} {units[unitIndex]}"
            : $"{value:0.##} {units[unitIndex]}";
    }

    public string EncryptionScheme { get; set; } = "";

    public string PublicKeyFingerprint { get; set; } = "";

    public string EnvelopeFormat { get; set; } = "";

    /// <summary>
    /// The case file's original name.
    /// </summary>
    public string OriginalFileName { get; set; } = "";
}
