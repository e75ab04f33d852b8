using System.Collections.Generic;          // List
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.UI;                        // ColorHelper
using Microsoft.UI.Xaml;                   // Visibility
using Microsoft.UI.Xaml.Media;             // SolidColorBrush
using alteNor.Helpers;              // GreekTime
using alteNor.Localization;         // AppStrings.Culture

namespace alteNor.Models;

/// <summary>
/// In-memory projection the calendar surfaces render. Start and end are
/// held as UTC instants; display text is rendered in Greek time via
/// <see cref="GreekTime.ToDateTime"/>.
/// </summary>
public sealed class CalendarEvent
{
    public int? RemoteId { get; set; }
    public DateTimeOffset StartUtc { get; set; }
    public DateTimeOffset EndUtc { get; set; }
    public bool AllDay { get; set; }

    /// <summary>
    /// Display string for the start. Timed events render as Greek HH:mm
    /// (e.g. "09:00"); all-day events render as the Greek calendar date
    /// (e.g. "Mon, 25 May").
    /// </summary>
    public string StartDisplayText
    {
        get
        {
            // Converting to Greek time before formatting means a start late in the UTC day can
            // show the following Greek date.
            if (AllDay)
                return GreekTime.ToDateTime(StartUtc).ToString("ddd, dd MMM", AppStrings.Culture);
            return GreekTime.ToDateTime(StartUtc).ToString("HH:mm", AppStrings.Culture);
        }
    }

    /// <summary>
    /// Display string for the time column. All-day events show just the
    /// calendar date; timed events show a Greek HH:mm - HH:mm range.
    /// </summary>
    public string TimeRangeDisplayText
    {
        get
        {
            if (AllDay)
                return GreekTime.ToDateTime(StartUtc).ToString("ddd, dd MMM", AppStrings.Culture);
            var startG = GreekTime.ToDateTime(StartUtc).ToString("HH:mm", AppStrings.Culture);
            // Start and end are formatted separately with no date, so a range crossing midnight
            // reads like "23:00 - 01:00".
            var endG = GreekTime.ToDateTime(EndUtc).ToString("HH:mm", AppStrings.Culture);
            return $"{startG} - {endG}";
        }
    }

    /// <summary>True when this event is a hearing.</summary>
    public bool IsHearing { get; set; }

    /// <summary>
    /// All hearing styling in this class reads this flag, not IsHearing, so setting IsHearing alone
    /// changes no visuals.
    /// </summary>
    public bool DisplayIsHearing { get; set; }
    /// <summary>
    /// Holiday wins over hearing in the border and background brushes, and hides actions, client
    /// names and both sync icons.
    /// </summary>
    public bool IsHoliday { get; set; }

    /// <summary>True when the event falls in a court recess period.</summary>
    public bool IsCourtRecess { get; set; }

    /// <summary>Visible when this row is displayed as a hearing.</summary>
    public Visibility HearingDetailsVisibility
        => DisplayIsHearing ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Visible on every card that is neither a hearing nor a holiday.</summary>
    public Visibility NormalDetailsVisibility
        => (DisplayIsHearing || IsHoliday) ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>Collapses the client names line when there are no names to show or the row is a holiday.</summary>
    public Visibility ClientsTextVisibility
        => (IsHoliday || string.IsNullOrWhiteSpace(ClientsText)) ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>Actions are hidden on holiday rows.</summary>
    public Visibility ActionsVisibility
        => IsHoliday ? Visibility.Collapsed : Visibility.Visible;

    public Visibility HolidayDotVisibility
        => IsHoliday ? Visibility.Visible : Visibility.Collapsed;

    public SolidColorBrush HolidayDotBrush
        => new(IsCourtRecess
            ? ColorHelper.FromArgb(255, 228, 122, 17)  // filled court-recess orange
            : ColorHelper.FromArgb(255, 23, 150, 53)); // filled public-holiday green

    /// <summary>
    /// Precedence is holiday, then hearing, then default. The holiday colours match
    /// HolidayDotBrush, and every read allocates a new brush.
    /// </summary>
    public SolidColorBrush CardBorderBrush
        => new(IsHoliday
            ? (IsCourtRecess ? ColorHelper.FromArgb(255, 228, 122, 17) : ColorHelper.FromArgb(255, 23, 150, 53))
            : DisplayIsHearing
                ? ColorHelper.FromArgb(255, 181, 18, 34)    // #FFB51222
                : ColorHelper.FromArgb(255, 233, 234, 235)); // EventCard border

    public SolidColorBrush CardBackgroundBrush
        => new(IsHoliday
            ? (IsCourtRecess ? ColorHelper.FromArgb(255, 254, 251, 245) : ColorHelper.FromArgb(255, 240, 253, 242))
            : DisplayIsHearing
                ? ColorHelper.FromArgb(255, 254, 246, 246)  // #FFFEF6F6
                : ColorHelper.FromArgb(255, 255, 255, 255)); // EventCard background

    /// <summary>
    /// This ignores IsHoliday, so a holiday row gets the non-hearing summary background unless
    /// DisplayIsHearing is also set.
    /// </summary>
    public SolidColorBrush CardInnerBackgroundBrush
        => new(DisplayIsHearing
            ? ColorHelper.FromArgb(255, 255, 255, 255)  // #FFFFFFFF
            : ColorHelper.FromArgb(255, 235, 247, 255)); // EventCard summary background

    /// <summary>
    /// True when a non-holiday row carries a sync status other than 0.
    /// </summary>
    public bool NeedsSync => !IsHoliday && SyncStatus != 0;

    /// <summary>Tooltip text for the sync icon.</summary>
    public string SyncIconTooltip => NeedsSync ? AppStrings.Instance.NeedsSync : AppStrings.Instance.Uploaded;

    public Visibility NeedsSyncVisibility
        => IsHoliday || !NeedsSync ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// This IsHoliday test is needed because NeedsSync is always false on holidays, so without it
    /// holiday rows would show the synced icon.
    /// </summary>
    public Visibility SyncedVisibility
        => IsHoliday || NeedsSync ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// ReminderScheduler uses this as the toast tag and its cancel key. Events sharing a key,
    /// including an empty one, cancel each other's reminders.
    /// </summary>
    public string RemoteKey { get; set; } = "";

    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public string OwnerEmail { get; set; } = "";
    public List<int> ClientIds { get; set; } = new();
    public string ClientsText { get; set; } = "";
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
    public int SyncStatus { get; set; } = 1;
    /// <summary>
    /// Any negative value means no reminder. Otherwise it is minutes before StartUtc: 30 with a
    /// 10:00 UTC start triggers at 09:30 UTC.
    /// </summary>
    public int ReminderMinutes { get; set; } = -1;

    // Uid of the related case when this event is linked to a hearing.
    // Empty for non-hearing rows.
    public string HearingCaseUid { get; set; } = "";
    /// <summary>Court name of the linked hearing. Empty when no hearing is linked.</summary>
    public string HearingCourt { get; set; } = "";
}
