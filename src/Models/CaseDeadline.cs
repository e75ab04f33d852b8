/*
 * Holds one dated deadline of a case, linked both by the numeric CaseId and by the case's Uid,
 * with an optional remote id and reminder time.
 */
namespace alteNor.Models;

public sealed class CaseDeadline
{
    public int Id { get; set; }

    public int CaseId { get; set; }

    /// <summary>
    /// Reference to the owning case's Uid.
    /// </summary>
    public string CaseUid { get; set; } = "";

    public int? RemoteId { get; set; }
    public string Uid { get; set; } = "";
    public string Purpose { get; set; } = "";

    public DateTimeOffset DueAt { get; set; }
    public DateTimeOffset? ReminderAt { get; set; }

    public DateTimeOffset? DeletedAt { get; set; }
    /// <summary>
    /// Both stamps default to the UTC time when the object is built, so a new instance never starts
    /// at DateTimeOffset.MinValue.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
}
