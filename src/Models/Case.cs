/*
 * Represents one case record, with a local Id, an optional RemoteId, a Uid, a soft-delete
 * timestamp and details of the next hearing. SyncStatus drives NeedsSync, which in turn picks the
 * localized tooltip for the row's sync icon.
 */
using alteNor.Localization;             // AppStrings.

namespace alteNor.Models;

public sealed class Case
{
    public int Id { get; set; }
    public int? RemoteId { get; set; }
    public DateTimeOffset? DeletedAt { get; set; }
    public DateTimeOffset? NextHearingAt { get; set; }
    /// <summary>
    /// Any non-zero SyncStatus counts as unsynced, so a new case (default 1) shows the needs-sync
    /// tooltip until something sets SyncStatus to 0.
    /// </summary>
    public bool NeedsSync => SyncStatus != 0;
    /// <summary>Per-row tooltip for the sync icon.</summary>
    public string SyncIconTooltip => NeedsSync ? AppStrings.Instance.NeedsSync : AppStrings.Instance.Uploaded;
    public string Uid { get; set; } = "";
    public int SyncStatus { get; set; } = 1;
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
    public string NextHearingCourt { get; set; } = "";
    public string NextHearingCalendarEventId { get; set; } = "";

    /// <summary>
    /// Display names of the case's linked clients, for the list rows.
    /// </summary>
    public string ClientNames { get; set; } = "";
}
