namespace alteNor.Models;

/// <summary>
/// A message of a persistent AI conversation.
/// </summary>
public sealed class AiMessage
{
    public int Id { get; set; }
    public int? RemoteId { get; set; }
    public string Uid { get; set; } = "";
    public string ConversationUid { get; set; } = "";

    /// <summary>"user" or "assistant".</summary>
    public string Role { get; set; } = "user";
    /// <summary>
    /// Content defaults to empty and is never null; EncryptedContent is the nullable counterpart.
    /// </summary>
    public string Content { get; set; } = "";

    /// <summary>Encrypted form of the content, null when plain.</summary>
    public string? EncryptedContent { get; set; }

    public int? TokensInput { get; set; }
    public int? TokensOutput { get; set; }
    public string? Model { get; set; }

    /// <summary>Sync state marker; new rows start at 1.</summary>
    public int SyncStatus { get; set; } = 1;

    /// <summary>
    /// If never set, both timestamps stay at DateTimeOffset.MinValue, so callers set them when
    /// creating a row.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public DateTimeOffset? DeletedAt { get; set; }
}
