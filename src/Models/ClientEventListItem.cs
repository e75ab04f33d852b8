using alteNor.Localization;

namespace alteNor.Models;

/// <summary>
/// Display wrapper for an event in a client's calendar list.
/// </summary>
public sealed class ClientEventListItem
{
    public CalendarEvent Event { get; set; } = new();
    public string Title => Event.Title;
    public string Description => Event.Description;
    public string DateText => Event.StartUtc.ToString("dddd, dd MMM yyyy", AppStrings.Culture);
    public string StartText => $"Start: {Event.StartUtc:HH:mm}";
    public string EndText => $"End: {Event.EndUtc:HH:mm}";
}
