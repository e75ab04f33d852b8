namespace alteNor.Models;

/// <summary>
/// A persistent AI conversation.
/// </summary>
public sealed class AiConversation
{
    public int Id { get; set; }
    public int? RemoteId { get; set; }
    public string Uid { get; set; } = "";

    /// <summary>Sync state marker; new rows start at 1.</summary>
    public int SyncStatus { get; set; } = 1;

    /// <summary>Short user-facing title.</summary>
    public string Title { get; set; } = "";

    /// <summary>Conversation mode; defaults to "chat".</summary>
    public string Mode { get; set; } = "chat";

    /// <summary>
    /// Both timestamps default to the UTC instant this object is constructed, so a row rebuilt from
    /// stored data needs them assigned explicitly or it picks up the rebuild time.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? DeletedAt { get; set; }

    /// <summary>Encrypted form of the title, null when plain.</summary>
    public string? EncryptedTitle { get; set; }

    /// <summary>Model id associated with the conversation.</summary>
    public string? Model { get; set; }
}
