/*
 * Schedules and removes Windows toast reminders for case deadlines, keyed by a tag built from the
 * deadline Id within one fixed group. ScheduleOrUpdate always cancels the existing toast first. It
 * schedules a new one only when a reminder time is set and lies more than five seconds ahead.
 */
using Microsoft.Toolkit.Uwp.Notifications;
using alteNor.Helpers;
using alteNor.Models;
using System.Linq;
using Windows.UI.Notifications;

namespace alteNor.Notifications;

public sealed class DeadlineReminderScheduler
{
    private const string Group = "mylawoffice_deadlines";

    private static global::alteNor.Localization.AppStrings S
        => global::alteNor.Localization.AppStrings.Instance;

    public void ScheduleOrUpdate(CaseDeadline d, string caseTitle)
    {
        // This must match the format in CancelForDeadline; for example, Id 42 gives "deadline_42".
        string tag = $"deadline_{d.Id}";
        // Cancelling first means a moved or cleared reminder never leaves the old toast scheduled.
        Cancel(tag);

        if (!d.ReminderAt.HasValue)
            return;

        var triggerUtc = d.ReminderAt.Value.ToUniversalTime();

        // Don't schedule toasts in the past
        if (triggerUtc <= DateTimeOffset.UtcNow.AddSeconds(5))
            return;

        var triggerGreek = GreekTime.Convert(triggerUtc);
        var dueGreek = GreekTime.Convert(d.DueAt);

        string subtitle = string.Format(S.DeadlineNotifSubtitle, dueGreek.ToString("ddd, dd MMM • HH:mm"));

        new ToastContentBuilder()
            .AddArgument("action", "openDeadline")
            .AddArgument("caseId", d.CaseId.ToString())
            .AddText(string.Format(S.DeadlineNotifTitle, caseTitle))
            .AddText(d.Purpose ?? "")
            .AddText(subtitle)
            .Schedule(triggerGreek, toast =>
            {
                // Cancel finds toasts by this Tag and Group pair, so both must be set here.
                toast.Tag = tag;
                toast.Group = Group;
            });
    }

    public void Cancel(string tag)
    {
        var notifier = ToastNotificationManagerCompat.CreateToastNotifier();
        var existing = notifier.GetScheduledToastNotifications()
            .Where(t => t.Tag == tag && t.Group == Group)
            .ToList();
        foreach (var t in existing)
            notifier.RemoveFromSchedule(t);
    }

    public void CancelForDeadline(int deadlineId) => Cancel($"deadline_{deadlineId}");
}
