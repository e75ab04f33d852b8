using Microsoft.Toolkit.Uwp.Notifications;
using alteNor.Helpers;
using alteNor.Models;                   // CalendarEvent object.
using System.Linq;
using Windows.UI.Notifications;                // 'ScheduledToastNotification'

namespace alteNor.Notifications;

/// <summary>
/// Schedules Windows toasts for calendar event reminders. The trigger is
/// computed in UTC and converted to Greek time before scheduling.
/// </summary>
public sealed class ReminderScheduler
{
    private const string Group = "mylawoffice_calendar";

    public void ScheduleOrUpdate(CalendarEvent evUtc)
    {
        // Cancelling first makes this idempotent: a negative ReminderMinutes or a past trigger
        // still removes any earlier toast for the key.
        Cancel(evUtc.RemoteKey);

        // Zero is valid and fires at the start. For example, ReminderMinutes 15 with StartUtc
        // 10:00 gives a 09:45 UTC trigger.
        if (evUtc.ReminderMinutes < 0) return;     // no reminder set

        // UTC arithmetic for the trigger instant.
        var triggerUtc = evUtc.StartUtc.AddMinutes(-evUtc.ReminderMinutes);

        // Don't schedule toasts in the past (happens for already-started events)
        if (triggerUtc <= DateTimeOffset.UtcNow.AddSeconds(5))
            return;

        var triggerGreek = GreekTime.Convert(triggerUtc);
        var startGreek = GreekTime.Convert(evUtc.StartUtc);

        string subtitle = evUtc.AllDay
            ? $"All day • {startGreek:ddd, dd MMM}"
            : $"{startGreek:ddd, dd MMM • HH:mm}";

        new ToastContentBuilder()
            .AddArgument("action", "openEvent")
            .AddArgument("rk", evUtc.RemoteKey)
            .AddText(evUtc.Title)
            .AddText(subtitle)
            .Schedule(triggerGreek, toast =>
            {
                // The tag is the RemoteKey, so a later schedule for the same key replaces this
                // toast through Cancel.
                toast.Tag = evUtc.RemoteKey;
                toast.Group = Group;
            });
    }

    public void Cancel(string remoteKey)
    {
        var notifier = ToastNotificationManagerCompat.CreateToastNotifier();
        var existing = notifier.GetScheduledToastNotifications()
            .Where(t => t.Tag == remoteKey && t.Group == Group)
            .ToList();
        foreach (var t in existing)
            notifier.RemoveFromSchedule(t);
    }
}
