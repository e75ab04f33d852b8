/*
 * Maps the conversations and messages stored in the repository onto plain view classes, giving
 * UpdatedAt and CreatedAt as round-trip ("O") strings and the conversation uid as both Id and Uid.
 * Configure must run first: until a repository is set, listing gives an empty list, lookup gives
 * null and deletion gives false. Deletion marks rows locally, then pushes conversations before
 * messages through the two sync services.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using alteNor.Data;

namespace alteNor.Helpers;

/// <summary>
/// The AI assistant's conversation history, read from the local AiHistoryRepository
/// (conversations are kept and synced there; ids are the conversation uids).
/// </summary>
internal static class AiChatService
{
    /// <summary>
    /// Shared by every method; it stays null until Configure runs, and a later Configure call
    /// replaces it for all callers.
    /// </summary>
    private static AiHistoryRepository? _repo;

    public static void Configure(AiHistoryRepository repo) => _repo = repo;

    public sealed class MessagePayload
    {
        public string Role { get; set; } = "user";
        public string Content { get; set; } = "";
    }

    public sealed class ConversationSummary
    {
        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
        public string Mode { get; set; } = "chat";
        public string? UpdatedAt { get; set; }
    }

    public sealed class ConversationMessage
    {
        public string Role { get; set; } = "user";
        public string Content { get; set; } = "";
        public string? CreatedAt { get; set; }
        /// <summary>
        /// Only the exact, case-sensitive role "user" counts; any other role, including "User",
        /// reads as not from the user.
        /// </summary>
        public bool IsUser => Role == "user";
    }

    public sealed class ConversationDetail
    {
        public string Id { get; set; } = "";
        public string Uid { get; set; } = "";
        public string Title { get; set; } = "";
        public string Mode { get; set; } = "chat";
        public string? UpdatedAt { get; set; }
        public List<ConversationMessage> Messages { get; set; } = new();
    }

    public static async Task<List<ConversationSummary>> GetConversationsAsync()
    {
        if (_repo == null) return new List<ConversationSummary>();
        var conversations = await _repo.GetConversationsAsync();
        // Id carries the uid, so the same string can be passed back to GetConversationAsync or
        // DeleteConversationAsync.
        return conversations.Select(c => new ConversationSummary
        {
            Id = c.Uid,
            Title = c.Title,
            Mode = c.Mode,
            UpdatedAt = c.UpdatedAt.ToString("O")
        }).ToList();
    }

    public static async Task<ConversationDetail?> GetConversationAsync(string id)
    {
        if (_repo == null) return null;
        var conv = await _repo.GetConversationByUidAsync(id);
        // An unknown uid gives null before any messages are read.
        if (conv == null) return null;
        var messages = await _repo.GetMessagesAsync(conv.Uid);
        return new ConversationDetail
        {
            Id = conv.Uid,
            Uid = conv.Uid,
            Title = conv.Title,
            Mode = conv.Mode,
            UpdatedAt = conv.UpdatedAt.ToString("O"),
            Messages = messages.Select(m => new ConversationMessage
            {
                Role = m.Role,
                Content = m.Content,
                CreatedAt = m.CreatedAt.ToString("O")
            }).ToList()
        };
    }

    /// <summary>Marks the conversation and its messages deleted and sends the deletion to the server.</summary>
    public static async Task<bool> DeleteConversationAsync(string id)
    {
        if (_repo == null || string.IsNullOrWhiteSpace(id)) return false;
        await _repo.SoftDeleteConversationAsync(id);
        try
        {
            // Conversations are synced before messages; if the first sync throws, the message sync
            // is skipped until the next sync, and the method still returns true.
            await AiConversationsSyncService.SyncNowAsync(_repo);
            await AiMessagesSyncService.SyncNowAsync(_repo);
        }
        catch (Exception)
        {
            // Offline: the deletion stays marked and goes out with the next sync.
        }
        // True means the local soft delete ran, not that the server received it.
        return true;
    }
}
