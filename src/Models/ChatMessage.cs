/*
 * A transcript line; IsUser is true only when Role equals "user" exactly, case included.
 */
namespace alteNor.Models;

/// <summary>
/// Chat transcript entry.
/// </summary>
public sealed class ChatMessage
{
    public string Role { get; set; } = "user";
    public string Content { get; set; } = "";
    public DateTime Timestamp { get; set; } = Helpers.GreekTime.Now.DateTime;
    public bool IsUser => Role == "user";
}
