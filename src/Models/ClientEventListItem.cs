using alteNor.Localization;

namespace alteNor.Models;

/// <summary>
/// Display wrapper for an event in a client's calendar list.
/// </summary>
public sealed class ClientEventListItem
{
    /// <summary>
    /// Event starts as a new instance, so the text getters never read a null event.
    /// </summary>
    public CalendarEvent Event { get; set; } = new();
    public string Title => Event.Title;
    public string Description => Event.Description;
    /// <summary>
    /// Start and end times are converted from UTC through GreekTime. Day and month names follow
    /// AppStrings.Culture.
    /// </summary>
    public string DateText => Helpers.GreekTime.ToDateTime(Event.StartUtc).ToString("dddd, dd MMM yyyy", AppStrings.Culture);
    public string StartText => $"Start: {Helpers.GreekTime.ToDateTime(Event.StartUtc):HH:mm}";
    public string EndText => $"End: {Helpers.GreekTime.ToDateTime(Event.EndUtc):HH:mm}";
}
