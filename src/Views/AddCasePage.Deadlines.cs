/*
 * Handles the deadline part of the case page: a day-count calculator that can fill the deadline
 * date, a form that adds or edits one deadline with an optional earlier reminder, and a list of
 * deadlines rebuilt in code with checkboxes for bulk selection. The page fields `_deadlines`,
 * `_selectedDeadlineIds`, `_editingDeadlineId` and `_calcResultDate` carry state between handlers.
 * Edit_Click loads a row into the form and sets `_editingDeadlineId`, so the next
 * AddDeadline_Click updates that row instead of inserting one. After any change the list is
 * reloaded from the repository and RefreshDeadlinesUI redraws it and prunes the selection.
 */
using System.Text.Json;
using QRCoder;
using System.Net.Http;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using alteNor.Helpers;
using alteNor.Localization;
using alteNor.Models;
using Windows.System;

namespace alteNor.Views
{
    public sealed partial class AddCasePage
    {
        private async void CalcCalculate_Click(object sender, RoutedEventArgs e)
        {
            // A NumberBox reports NaN when empty, so NaN and values below 1 are both rejected
            // before the cast.
            var rawDays = CalcDaysBox.Value;
            if (double.IsNaN(rawDays) || rawDays < 1)
            {
                ShowError(S.CalcDaysPositive);
                return;
            }
            // The cast truncates, so 3.7 becomes 3 days.
            int days = (int)rawDays;

            var d = CalcStartDatePicker.Date;
            // Only year, month and day are kept, which drops the picker's time of day and offset.
            DateTime start = new(d.Year, d.Month, d.Day);
            bool workingOnly = CalcWorkingDaysToggle.IsOn;

            // Ensure calendar range covers any period we might scan before calling
            // CalculateDeadline() synchronously.
            if (_holidaysRepo != null)
            {
                try
                {
                    // Working-day counting skips weekends and holidays, so the span to preload is
                    // doubled for it; for example 10 working days gives ceil(20.0) = 20, and
                    // either mode adds DefaultHearingReminderMinutes extra days of margin.
                    int estimatedSpan = workingOnly
                        ? (int)Math.Ceiling(days * 2.0) + DefaultHearingReminderMinutes
                        : days + DefaultHearingReminderMinutes;
                    // Holidays are loaded before CalculateDeadline runs, because that call is
                    // synchronous and can only see data that is already in the provider.
                    await _holidayProvider.LoadAsync(_holidaysRepo, start, start.AddDays(estimatedSpan));
                }
                catch (Exception) { /* calculator still works without holiday data */ }
            }

            // Kept in `_calcResultDate` so CalcUseAsDeadline_Click can copy the same value into
            // the deadline picker later.
            var resultDate = _deadlineCalc.CalculateDeadline(start, days, workingOnly);
            _calcResultDate = resultDate;
            CalcResultText.Text = $"{S.CalcResultDate}: {resultDate.ToString("dddd, d MMMM yyyy", AppStrings.Culture)}";
            // The "use as deadline" button stays disabled until at least one calculation has
            // succeeded.
            CalcUseBtn.IsEnabled = true;
        }

        private void CalcUseAsDeadline_Click(object sender, RoutedEventArgs e)
        {
            // The null check covers a click before any calculation has stored a result.
            if (_calcResultDate is { } d)
            {
                DeadlineDatePicker.Date = new DateTimeOffset(d);
            }
        }

        // ---------- Reminder UI ----------

        private void ReminderToggle_Toggled(object sender, RoutedEventArgs e)
        {
            ReminderPickersPanel.Visibility = ReminderToggle.IsOn ? Visibility.Visible : Visibility.Collapsed;
        }

        // ---------- Deadlines ----------

        private async void AddDeadline_Click(object sender, RoutedEventArgs e)
        {
            // With no repository nothing can be saved, so the click is ignored without any
            // message.
            if (_repo is null) return;

            string purpose = DeadlinePurposeBox.Text?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(purpose))
            {
                ShowError(S.PurposeRequired);
                return;
            }

            try
            {
                // A new case is saved first so deadlines have a case id to attach to; `_id` still
                // at zero or below means that save produced no id, and the method stops.
                await EnsureCaseSavedAsync();
                if (_id <= 0) return;

                var dueDate = DeadlineDatePicker.Date;
                var dueTime = DeadlineTimePicker.Time;
                // Date and time come from separate pickers and are joined into one moment, with
                // seconds set to zero.
                var dueLocal = GreekTime.Create(dueDate.Year, dueDate.Month, dueDate.Day, dueTime.Hours, dueTime.Minutes, 0);

                DateTimeOffset? reminderLocal = null;
                if (ReminderToggle.IsOn)
                {
                    var rDate = ReminderDatePicker.Date;
                    var rTime = ReminderTimePicker.Time;
                    reminderLocal = GreekTime.Create(rDate.Year, rDate.Month, rDate.Day, rTime.Hours, rTime.Minutes, 0);
                    // The reminder must be strictly earlier than the due time; an equal time is
                    // rejected too.
                    if (reminderLocal >= dueLocal)
                    {
                        ShowError(S.ReminderBeforeDeadline);
                        return;
                    }
                }

                // The fallback "Case" applies only when Text is null; an empty box gives an empty
                // title.
                var caseTitle = TitleBox.Text?.Trim() ?? "Case";

                // A non-null `_editingDeadlineId`, set by EditDeadline_Click, selects update mode.
                if (_editingDeadlineId is int editId)
                {
                    var existing = _deadlines.FirstOrDefault(d => d.Id == editId);
                    // If the edited row is no longer in the list, nothing is saved, but edit mode
                    // below is still cleared.
                    if (existing is not null)
                    {
                        existing.DueAt = dueLocal;
                        existing.Purpose = purpose;
                        existing.ReminderAt = reminderLocal;
                        await _repo.UpdateDeadlineAsync(existing);

                        // Turning the reminder off while editing cancels any reminder already
                        // scheduled for this deadline.
                        if (reminderLocal.HasValue)
                            _deadlineReminders.ScheduleOrUpdate(existing, caseTitle);
                        else
                            _deadlineReminders.CancelForDeadline(existing.Id);
                    }
                    _editingDeadlineId = null;
                    AddDeadlineText.Text = S.AddDeadline;
                }
                else
                {
                    var dl = new CaseDeadline { CaseId = _id, DueAt = dueLocal, Purpose = purpose, ReminderAt = reminderLocal };
                    // The repository's id is stored on the object before scheduling, so the
                    // reminder is keyed by the real id.
                    dl.Id = await _repo.AddDeadlineAsync(dl);

                    if (reminderLocal.HasValue)
                        _deadlineReminders.ScheduleOrUpdate(dl, caseTitle);
                }

                DeadlinePurposeBox.Text = "";
                // Turning the toggle off raises ReminderToggle_Toggled, which collapses the
                // reminder pickers; the date and time pickers keep their values.
                ReminderToggle.IsOn = false;

                // The list is reloaded from the repository, not patched in memory, so the UI shows
                // what was actually stored.
                _deadlines = await _repo.GetDeadlinesAsync(_id);
                RefreshDeadlinesUI();
                // Draft cases are not pushed to sync.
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

        private void RefreshDeadlinesUI()
        {
            // Every call rebuilds all rows from scratch; old checkboxes and buttons are dropped
            // together with their handlers.
            DeadlinesContainer.Children.Clear();

            if (_deadlines.Count == 0)
            {
                _selectedDeadlineIds.Clear();
                NoDeadlinesText.Visibility = Visibility.Visible;
                DeadlineCountBadge.Visibility = Visibility.Collapsed;
                UpdateDeleteSelectedDeadlinesButton();
                return;
            }

            // Drops selected ids whose deadlines no longer exist, so a delete or reload cannot
            // leave stale ids enabling the delete button.
            _selectedDeadlineIds.IntersectWith(_deadlines.Select(d => d.Id));
            NoDeadlinesText.Visibility = Visibility.Collapsed;
            DeadlineCountBadge.Visibility = Visibility.Visible;
            DeadlineCountText.Text = _deadlines.Count.ToString();

            var brushBody = new SolidColorBrush(ColorHelper.FromArgb(255, 16, 24, 40));
            var brushMeta = new SolidColorBrush(ColorHelper.FromArgb(255, 113, 118, 128));
            var brushBorder = new SolidColorBrush(ColorHelper.FromArgb(255, 238, 239, 241));

            foreach (var d in _deadlines)
            {
                // Overdue is judged when the row is built, so a row does not turn red until the
                // next refresh.
                bool overdue = d.DueAt < GreekTime.Now;
                var brushAccent = new SolidColorBrush(overdue
                    ? ColorHelper.FromArgb(255, 181, 18, 34)
                    : ColorHelper.FromArgb(255, 0, 71, 171));

                // The deadline id goes into Tag so the selection and edit handlers can find the
                // row. IsChecked is set before the handlers are attached, so rebuilding does not
                // fire Checked.
                var dlCheckBox = new CheckBox
                {
                    Tag = d.Id,
                    IsChecked = _selectedDeadlineIds.Contains(d.Id),
                    MinWidth = 0,
                    MinHeight = 0,
                    Padding = new Thickness(0),
                    VerticalAlignment = VerticalAlignment.Top,
                    VerticalContentAlignment = VerticalAlignment.Top,
                };
                dlCheckBox.Checked += DeadlineSelectionCheckBox_Checked;
                dlCheckBox.Unchecked += DeadlineSelectionCheckBox_Unchecked;

                var clockIcon = new FontIcon
                {
                    Glyph = "\uE823",
                    FontSize = 16,
                    Foreground = brushAccent,
                    VerticalAlignment = VerticalAlignment.Top,
                };

                var dateText = new TextBlock
                {
                    Text = GreekTime.ToDateTime(d.DueAt).ToString("yyyy-MM-dd  HH:mm", AppStrings.Culture),
                    FontSize = 12,
                    FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                    Foreground = brushAccent,
                };

                var purposeText = new TextBlock
                {
                    Text = d.Purpose,
                    FontSize = 14,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = brushBody,
                };

                var textPanel = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Top };
                textPanel.Children.Add(dateText);
                textPanel.Children.Add(purposeText);

                if (d.ReminderAt.HasValue)
                {
                    var reminderText = new TextBlock
                    {
                        Text = S.ReminderPrefix + GreekTime.ToDateTime(d.ReminderAt.Value).ToString("yyyy-MM-dd  HH:mm", AppStrings.Culture),
                        FontSize = 11,
                        Foreground = brushMeta,
                        Margin = new Thickness(0, 2, 0, 0),
                    };
                    textPanel.Children.Add(reminderText);
                }

                var editBtn = new HyperlinkButton
                {
                    Content = new TextBlock { Text = S.Edit, FontSize = 12, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold },
                    Padding = new Thickness(6, 2, 6, 2),
                    VerticalAlignment = VerticalAlignment.Top,
                    Tag = d.Id,
                };
                editBtn.Click += EditDeadline_Click;

                var dlGrid = new Grid { ColumnSpacing = 12 };
                dlGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                dlGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                // Columns are checkbox, icon, text and edit button; only the text column is
                // star-sized, so it takes the leftover width and wraps.
                dlGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                dlGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                Grid.SetColumn(dlCheckBox, 0);
                Grid.SetColumn(clockIcon, 1);
                Grid.SetColumn(textPanel, 2);
                Grid.SetColumn(editBtn, 3);

                dlGrid.Children.Add(dlCheckBox);
                dlGrid.Children.Add(clockIcon);
                dlGrid.Children.Add(textPanel);
                dlGrid.Children.Add(editBtn);

                var border = new Border
                {
                    Background = new SolidColorBrush(ColorHelper.FromArgb(0, 255, 255, 255)),
                    BorderBrush = brushBorder,
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    Padding = new Thickness(0, 10, 0, 10),
                    Child = dlGrid,
                };

                DeadlinesContainer.Children.Add(border);
            }

            // Runs after the rows are built so the button state matches the pruned selection.
            UpdateDeleteSelectedDeadlinesButton();
        }

        private void DeadlineSelectionCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // Only controls whose Tag holds an int id are handled; anything else is ignored.
            if (sender is CheckBox checkBox && checkBox.Tag is int deadlineId)
            {
                _selectedDeadlineIds.Add(deadlineId);
                UpdateDeleteSelectedDeadlinesButton();
            }
        }

        private void DeadlineSelectionCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            if (sender is CheckBox checkBox && checkBox.Tag is int deadlineId)
            {
                _selectedDeadlineIds.Remove(deadlineId);
                UpdateDeleteSelectedDeadlinesButton();
            }
        }

        private void UpdateDeleteSelectedDeadlinesButton()
        {
            bool hasSelection = _selectedDeadlineIds.Count > 0;
            // The button is shown whenever any deadlines exist but is enabled only while at least
            // one is checked.
            DeleteSelectedDeadlinesButton.Visibility = _deadlines.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            DeleteSelectedDeadlinesButton.IsEnabled = hasSelection;
        }

        private void EditDeadline_Click(object sender, RoutedEventArgs e)
        {
            // The id comes from the button's Tag set in RefreshDeadlinesUI; a missing or non-int
            // tag, or a row no longer in `_deadlines`, makes the click do nothing.
            if (sender is not FrameworkElement btn || btn.Tag is not int deadlineId) return;
            var dl = _deadlines.FirstOrDefault(d => d.Id == deadlineId);
            if (dl is null) return;

            DeadlinePurposeBox.Text = dl.Purpose;

            var dueLocal = GreekTime.ToDateTime(dl.DueAt);
            DeadlineDatePicker.Date = dueLocal;
            DeadlineTimePicker.Time = dueLocal.TimeOfDay;

            if (dl.ReminderAt.HasValue)
            {
                // Setting the toggle raises ReminderToggle_Toggled, so the reminder pickers become
                // visible along with the loaded values.
                ReminderToggle.IsOn = true;
                var rLocal = GreekTime.ToDateTime(dl.ReminderAt.Value);
                ReminderDatePicker.Date = rLocal;
                ReminderTimePicker.Time = rLocal.TimeOfDay;
            }
            else
            {
                ReminderToggle.IsOn = false;
            }

            // From here until the next AddDeadline_Click, that click updates this deadline; the
            // button label changes to show this.
            _editingDeadlineId = deadlineId;
            AddDeadlineText.Text = S.Save;
        }
    }
}
