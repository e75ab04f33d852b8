/*
 * Shows the loaded case's next hearing (date, court and reminder) on the case edit page, or an
 * empty state when there is none, and holds the page's back navigation and info-bar messages.
 * RefreshHearingUI reads the hearing fields of `_loaded`. When a hearing exists, it formats the
 * date and starts an unawaited lookup that sets the reminder box from the calendar event stored
 * under the case's hearing key. When there is no hearing, the reminder lookup cannot answer or
 * fails, the reminder box falls back to DefaultHearingReminderMinutes.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using alteNor.Data;
using alteNor.Helpers;
using alteNor.Localization;
using alteNor.Models;
using System;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT;
using WinRT.Interop;

namespace alteNor.Views
{
    public sealed partial class AddCasePage : Page
    {
        private static readonly TimeSpan DefaultHearingTime = new(9, 0, 0);

        /// <summary>
        /// Pairs a reminder offset in minutes with the text label shown for it.
        /// </summary>
        private sealed class HearingReminderOption
        {
            public int Minutes { get; set; }
            public string Label { get; set; } = "";
        }

        private void RefreshHearingUI()
        {
            // The property pattern unwraps the nullable hearing time and also handles a null
            // `_loaded`, so both lead to the no-hearing branch.
            if (_loaded?.NextHearingAt is { } hdt)
            {
                var local = GreekTime.ToDateTime(hdt);
                // Long form with weekday, day, month name and year, two spaces, then 24-hour time,
                // using the names of AppStrings.Culture.
                SavedHearingDateText.Text = local.ToString("dddd, d MMMM yyyy  HH:mm", AppStrings.Culture);
                SavedHearingCourtText.Text = _loaded.NextHearingCourt ?? "";
                SavedHearingCard.Visibility = Visibility.Visible;
                NoHearingText.Visibility = Visibility.Collapsed;
                // The task is discarded, so the card shows at once and the reminder box updates
                // when the lookup finishes; the lookup catches its own exceptions.
                _ = LoadHearingReminderSelectionAsync(_loaded.NextHearingCalendarEventId);
            }
            else
            {
                // With no saved hearing, the picker is reset to today so a new hearing starts from
                // the current date.
                HearingDatePicker.Date = GreekTime.Today;
                SavedHearingCard.Visibility = Visibility.Collapsed;
                NoHearingText.Visibility = Visibility.Visible;
                if (HearingReminderBox != null)
                    HearingReminderBox.SelectedValue = DefaultHearingReminderMinutes;
            }
        }

        private async Task LoadHearingReminderSelectionAsync(string? remoteKey)
        {
            // Returns before any await, so nothing is set when the control does not exist.
            if (HearingReminderBox == null)
                return;

            // Without a calendar repository or an event key there is nothing to look up, so the
            // default reminder is shown.
            if (_calRepo == null || string.IsNullOrWhiteSpace(remoteKey))
            {
                HearingReminderBox.SelectedValue = DefaultHearingReminderMinutes;
                return;
            }

            try
            {
                var evt = await _calRepo.GetByRemoteKeyAsync(remoteKey);
                // A missing event or one with no reminder value both fall back to the default.
                HearingReminderBox.SelectedValue = evt?.ReminderMinutes ?? DefaultHearingReminderMinutes;
            }
            catch
            {
                // Any lookup failure also falls back to the default, so no exception leaves this
                // fire-and-forget call.
                HearingReminderBox.SelectedValue = DefaultHearingReminderMinutes;
            }
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            if (Frame.CanGoBack) Frame.GoBack();
        }

        private void ShowError(string msg)
        {
            Info.Title = "Error";
            Info.Message = msg;
            Info.Severity = InfoBarSeverity.Error;
            Info.IsOpen = true;
        }

        private void ShowSuccess(string msg)
        {
            Info.Title = S.Success;
            Info.Message = msg;
            Info.Severity = InfoBarSeverity.Success;
            Info.IsOpen = true;
        }
    }
}
