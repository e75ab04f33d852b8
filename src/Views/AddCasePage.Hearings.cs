using UglyToad.PdfPig;
using QRCoder;
using System.Net.Http;
using System.Text;
using UglyToad.PdfPig.DocumentLayoutAnalysis.PageSegmenter;
using System.IO.Compression;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using Microsoft.Toolkit.Uwp.Notifications;
using Windows.UI.Notifications;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Input;
using alteNor.Helpers;
using alteNor.Localization;
using alteNor.Models;
using alteNor.Notifications;
using Microsoft.Win32;                 // HKEY_CURRENT_USER
using WinRT.Interop;                   // InitializeWithWindow

namespace alteNor.Views
{
    public sealed partial class AddCasePage
    {
        /// <summary>
        /// Creates or updates the calendar event for the hearing, schedules its two toasts, and
        /// writes the event key back onto the case. Does nothing when there is no calendar
        /// repository, and then the case keeps its old key.
        /// </summary>
        private async Task UpsertHearingCalendarEventAsync(Case c, DateTimeOffset hearingLocal, int reminderMinutes)
        {
            if (_calRepo is null)
                return;

            // Χρησιμοποιούμε τον ίδιο RemoteKey με τον οποίο το View το ξέρει.
            // Αν υπάρχει ήδη event για αυτή την υπόθεση, ξαναχρησιμοποιούμε το key.
            // Αλλιώς δημιουργούμε νέο Guid.
            string remoteKey =
                string.IsNullOrWhiteSpace(c.NextHearingCalendarEventId)
                    ? Guid.NewGuid().ToString("D")
                    : (Guid.TryParse(c.NextHearingCalendarEventId, out var g)
                        ? g.ToString("D")
                        : Guid.NewGuid().ToString("D"));

            // The event uses only the hearing's date. It always runs from 09:00 to 14:00 Greek
            // local time and is stored in UTC.
            var local = GreekTime.ToDateTime(hearingLocal);
            var dateOnly = local.Date;

            // Αποφασίζουμε DateTime για το event (χρησιμοποιούμε Utc στο DB)
            // Για απλότητα βάζουμε ένα default 09:00–14:00.
            var startLocalPlain = new DateTime(dateOnly.Year, dateOnly.Month, dateOnly.Day, 9, 0, 0);
            var endLocalPlain = new DateTime(dateOnly.Year, dateOnly.Month, dateOnly.Day, 14, 0, 0);

            // Converting through GreekTime handles the local offset, e.g. 09:00 local becomes
            // 06:00 UTC on a date when the offset is +03:00.
            var startUtc = GreekTime.Create(startLocalPlain.Year, startLocalPlain.Month, startLocalPlain.Day, startLocalPlain.Hour, startLocalPlain.Minute, startLocalPlain.Second).ToUniversalTime();
            var endUtc = GreekTime.Create(endLocalPlain.Year, endLocalPlain.Month, endLocalPlain.Day, endLocalPlain.Hour, endLocalPlain.Minute, endLocalPlain.Second).ToUniversalTime();

            // The title comes from the case, so UpdateLinkedHearingTitleAsync must keep it in step
            // when the case is renamed.
            var ev = new CalendarEvent
            {
                RemoteKey = remoteKey,
                Title = c.Title,
                Description = c.NextHearingCourt ?? "",
                AllDay = false,
                OwnerEmail = _email,
                StartUtc = startUtc,
                EndUtc = endUtc,
                UpdatedAt = DateTimeOffset.UtcNow,
                ReminderMinutes = reminderMinutes,

                // Σημαντικό: επισημαίνουμε ως hearing
                IsHearing = true,
                HearingCaseUid = c.Uid,
                HearingCourt = c.NextHearingCourt ?? ""
            };

            // The event row must exist before clients are linked to its RemoteKey.
            await _calRepo.UpsertAsync(ev);

            // Σύνδεση με εδώ επιλεγμένους πελάτες
            await _calRepo.SetEventClientsAsync(ev.RemoteKey, _selectedClientIds);

            // Προγραμμάτισε το hearing toast
            _hearingReminders.ScheduleOrUpdate(ev);

            // Προγραμμάτισε επίσης notification 24 ώρες πριν
            ScheduleSecondReminder(ev, 1440);

            // Αποθήκευσε τη σύνδεση στο Case
            c.NextHearingCalendarEventId = remoteKey;
        }

        /// <summary>
        /// Copies a renamed case title onto its linked hearing event. It writes only when the title
        /// actually differs, compared ordinally.
        /// </summary>
        private async Task UpdateLinkedHearingTitleAsync(Case c, string newCaseTitle)
        {
            if (_calRepo is null)
                return;

            if (string.IsNullOrWhiteSpace(c.NextHearingCalendarEventId))
                return; // δεν υπάρχει event προς ενημέρωση

            try
            {
                var ev = await _calRepo.GetByRemoteKeyAsync(c.NextHearingCalendarEventId);
                if (ev is null)
                    return;

                string newTitle = newCaseTitle;
                if (string.Equals(ev.Title, newTitle, StringComparison.Ordinal))
                    return;

                ev.Title = newTitle;
                ev.UpdatedAt = DateTimeOffset.UtcNow;
                await _calRepo.UpsertAsync(ev);
            }
            catch (Exception)
            {
                // Καθαρή αποτυχία: δεν θέλουμε να ρίξει το Save Case,
                // απλά χάνει η μικρή ενημέρωση στον τίτλο του event.
            }
        }

        /// <summary>
        /// Cancels the main toast and the 24-hour toast before deleting the event row, using the
        /// same key as both toast tags.
        /// </summary>
        private async Task DeleteHearingCalendarEventAsync(Case c)
        {
            if (_calRepo is null ||
                string.IsNullOrWhiteSpace(c.NextHearingCalendarEventId))
                return;

            string remoteKey = c.NextHearingCalendarEventId!;

            _hearingReminders.Cancel(remoteKey);
            CancelSecondReminder(remoteKey);
            await _calRepo.DeleteAsync(remoteKey);
        }

        // ---------- Δεύτερο reminder: πριν από την ώρα έναρξης της δικασίμου ----------

        /// <summary>
        /// Προγραμματίζει (ή αντικαθιστά) το δεύτερο toast που έρχεται <paramref name="minutesBefore"/>
        /// λεπτά πριν από το StartUtc του event. Δεν επηρεάζει το βασικό hearing toast του
        /// HearingReminderScheduler.
        /// </summary>
        private void ScheduleSecondReminder(CalendarEvent ev, int minutesBefore)
        {
            // The "_24h" suffix keeps this toast apart from the main hearing toast, which shares
            // the same group. CancelSecondReminder must build the tag the same way.
            string tag = ev.RemoteKey + "_24h";

            // Removes any earlier toast with this tag first, so that rescheduling replaces it
            // instead of adding a duplicate.
            CancelSecondReminder(ev.RemoteKey);

            // For example, with StartUtc at 09:00 on the 10th and minutesBefore 1440, the toast
            // fires at 09:00 on the 9th.
            var fireAtUtc = ev.StartUtc.AddMinutes(-minutesBefore);
            // Windows does not accept delivery times in the past. Toasts due within the next 5
            // seconds are therefore skipped rather than scheduled.
            if (fireAtUtc <= DateTimeOffset.UtcNow.AddSeconds(5))
                return;

            var fireAtLocal = GreekTime.Convert(fireAtUtc);
            var eventLocal = GreekTime.Convert(ev.StartUtc);
            string eta = $"{eventLocal:ddd, dd MMM • HH:mm}";

            // The activation arguments "action" and "rk" carry the event key, so a click can open
            // the event.
            new ToastContentBuilder()
                .AddArgument("action", "openEvent")
                .AddArgument("rk", ev.RemoteKey)
                .AddText(ev.Title)
                .AddText(eta)
                .Schedule(fireAtLocal, toast =>
                {
                    toast.Tag = tag;
                    toast.Group = HearingReminderGroup;
                });
        }

        /// <summary>
        /// Static so it can run without a page instance. It matches both tag and group, which
        /// leaves toasts from other groups with the same tag untouched.
        /// </summary>
        private static void CancelSecondReminder(string remoteKey)
        {
            string tag = remoteKey + "_24h";
            var notifier = ToastNotificationManagerCompat.CreateToastNotifier();
            // The matches are copied with ToList first, because removing items while still
            // enumerating the schedule is not allowed.
            foreach (var sched in notifier.GetScheduledToastNotifications().Where(t => t.Tag == tag && t.Group == HearingReminderGroup).ToList())
                notifier.RemoveFromSchedule(sched);
        }
    }
}
