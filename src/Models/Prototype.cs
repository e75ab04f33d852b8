/*
 * Saved document with an RTF body and sync state; the sync glyph, colours and tooltip are each
 * chosen from NeedsSync, which holds for any nonzero SyncStatus.
 */
using alteNor.Localization;

namespace alteNor.Models;

/// <summary>
/// A saved Prototype document.
/// </summary>
public sealed class Prototype
{
    public int Id { get; set; }

    public int? RemoteId { get; set; }
    public string Uid { get; set; } = "";
    public string Title { get; set; } = "";
    public string BodyRtf { get; set; } = "";
    public DateTimeOffset? DeletedAt { get; set; }

    /// <summary>
    /// 0 = matches server; otherwise pending upload.
    /// </summary>
    public int SyncStatus { get; set; }
    /// <summary>
    /// Unlike the other models, CreatedAt and UpdatedAt have no default and start at
    /// DateTimeOffset.MinValue.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }

    /// <summary>
    /// Converts UpdatedAt through GreekTime.ToDateTime, then formats it as year-month-day with
    /// 24-hour time.
    /// </summary>
    public string UpdatedAtDisplayText =>
        Helpers.GreekTime.ToDateTime(UpdatedAt)
            .ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.CurrentCulture);

    public bool NeedsSync => SyncStatus != 0;
    public string SyncIconGlyph => NeedsSync ? "\uE895" : "\uE73E";

    public string SyncIconBackground => NeedsSync ? "#FEFBF5" : "#F0FDF2";
    public string SyncIconForeground => NeedsSync ? "#E47A11" : "#179635";
    public string SyncIconTooltip => NeedsSync
        ? AppStrings.Instance.NeedsSync
        : AppStrings.Instance.Uploaded;
}
