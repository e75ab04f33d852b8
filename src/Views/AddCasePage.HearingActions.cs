/*
 * Holds page actions that change stored deadlines and the case's next hearing. Bulk delete removes
 * each checked deadline and cancels its reminder. Saving a hearing first writes the calendar
 * event, which fills in the case's event key, and then stores the hearing with that key. Deleting
 * a hearing removes the calendar event and its reminders before clearing the hearing on the case.
 * Every successful action reloads data from the repository, redraws the page, and requests sync
 * unless the case is a draft.
 */
using UglyToad.PdfPig;
using QRCoder;
using System.Text.Json;
using UglyToad.PdfPig.DocumentLayoutAnalysis.PageSegmenter;
using System.IO.Compression;
using System.IO;
using System.Net.Http;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using alteNor.Helpers;
using alteNor.Localization;
using alteNor.Models;
using alteNor.Notifications;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using Microsoft.Win32;                 // HKEY_CURRENT_USER
using WinRT.Interop;                   // InitializeWithWindow

namespace alteNor.Views
{
    public sealed partial class AddCasePage
    {
        private async void DeleteSelectedDeadlines_Click(object sender, RoutedEventArgs e)
        {
            // Needs a saved case and at least one checked deadline; otherwise the click is
            // ignored.
            if (_repo is null || _id <= 0 || _selectedDeadlineIds.Count == 0)
                return;

            try
            {
                // The ids are copied because the loop awaits, and checkbox events could change the
                // set while it is being enumerated.
                int[] selectedIds = _selectedDeadlineIds.ToArray();
                foreach (int deadlineId in selectedIds)
                {
                    // The reminder is cancelled before the row is removed. If a removal throws,
                    // earlier removals stay done and the list is not reloaded.
                    _deadlineReminders.CancelForDeadline(deadlineId);
                    await _repo.RemoveDeadlineAsync(deadlineId);
                }

                _deadlines = await _repo.GetDeadlinesAsync(_id);
                // RefreshDeadlinesUI prunes the deleted ids from the selection.
                RefreshDeadlinesUI();
                if (!_isDraftCase)
                {
                    CasesSyncCoordinator.RequestSyncNow(_repo);
                    DeadlinesSyncCoordinator.RequestSyncNow(_repo);
                }
            }
            catch (Exception ex)
            {
                ShowError(ex.Message);
            }
        }

        // ---------------- Τρέχουσα δικάσιμος ----------------

        private void PopulateHearingReminderOptions()
        {
            if (HearingReminderBox is null) return;

            // A previous choice is carried over so rebuilding the list does not reset the user's
            // pick; a null or non-int value falls back to the default.
            int? prevSelection = HearingReminderBox.SelectedValue as int?;

            var items = new List<HearingReminderOption>
            {
                new() { Label = S.ReminderNone,      Minutes = -1 },
                new() { Label = S.ReminderAtStart,   Minutes = 0 },
                new() { Label = S.Reminder5Min,      Minutes = 5 },
                new() { Label = S.Reminder10Min,     Minutes = 10 },
                new() { Label = S.Reminder15Min,     Minutes = 15 },
                new() { Label = S.Reminder30Min,     Minutes = 30 },
                new() { Label = S.Reminder1Hour,     Minutes = DefaultHearingReminderMinutes },
                new() { Label = S.Reminder1Day,      Minutes = 1440 },
            };

            HearingReminderBox.Header = S.Reminder;
            HearingReminderBox.ItemsSource = items;
            HearingReminderBox.SelectedValue = prevSelection ?? DefaultHearingReminderMinutes;
        }

        private async void SaveHearing_Click(object sender, RoutedEventArgs e)
        {
            if (_repo is null) return;

            // Closes any earlier message so a stale error is not left showing.
            Info.IsOpen = false;

            string court = HearingCourtBox.Text?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(court))
            {
                ShowError(S.CourtPlaceRequired);
                return;
            }

            try
            {
                await EnsureCaseSavedAsync();
                if (_id <= 0) return;

                var d = HearingDatePicker.Date;
                // Only the date is taken from the picker; the time is always DefaultHearingTime.
                var hearingLocal = GreekTime.Create(d.Year, d.Month, d.Day, DefaultHearingTime.Hours, DefaultHearingTime.Minutes, 0);

                // The cached case is used when present, which avoids a repository read.
                var c = _loaded ?? await _repo.GetByIdAsync(_id);
                if (c is null) return;

                c.Id = _id;
                c.NextHearingAt = hearingLocal;
                c.NextHearingCourt = court;

                // If nothing valid is selected, the default reminder is used.
                int reminderMinutes = (HearingReminderBox?.SelectedValue as int?) ?? DefaultHearingReminderMinutes;

                // Must run before SaveNextHearingAsync: it sets c.NextHearingCalendarEventId,
                // which that call stores with the hearing.
                await UpsertHearingCalendarEventAsync(c, hearingLocal, reminderMinutes);

                await _repo.SaveNextHearingAsync(_id, hearingLocal, court, c.NextHearingCalendarEventId);

                // Reloaded so `_loaded` matches what was stored rather than the locally changed
                // copy.
                c = await _repo.GetByIdAsync(_id);
                _loaded = c;

                _caseNeedsSecondSyncAfterHearingUpload = true;

                // Καθαρισμός inputs
                HearingDatePicker.Date = GreekTime.Today;
                HearingCourtBox.Text = "";

                RefreshHearingUI();

                if (!_isDraftCase)
                {
                    // Calendar sync needs both a calendar repository and an account email; without
                    // them only the case is synced.
                    if (_calRepo != null && !string.IsNullOrWhiteSpace(_email))
                        CalendarEventsSyncCoordinator.RequestSyncNow(_calRepo, _email);

                    CasesSyncCoordinator.RequestSyncNow(_repo);
                }
            }
            catch (Exception ex)
            {
                ShowError(ex.Message);
            }
        }

        private async void DeleteHearing_Click(object sender, RoutedEventArgs e)
        {
            if (_repo is null || _id <= 0) return;

            try
            {
                // The case is loaded before clearing because the calendar delete needs its stored
                // event key.
                var c = _loaded ?? await _repo.GetByIdAsync(_id);
                if (c is null) return;

                // Καθαρισμός event στο Calendar
                await DeleteHearingCalendarEventAsync(c);

                await _repo.ClearNextHearingAsync(_id);

                c = await _repo.GetByIdAsync(_id);
                _loaded = c;
                // Clearing this flag stops the extra sync that SaveHearing_Click requests after a
                // hearing upload.
                _caseNeedsSecondSyncAfterHearingUpload = false;

                RefreshHearingUI();

                if (!_isDraftCase)
                {
                    if (_calRepo != null && !string.IsNullOrWhiteSpace(_email))
                        CalendarEventsSyncCoordinator.RequestSyncNow(_calRepo, _email);

                    CasesSyncCoordinator.RequestSyncNow(_repo);
                }
            }
            catch (Exception ex)
            {
                ShowError(ex.Message);
            }
        }
    }
}
