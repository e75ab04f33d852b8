/*
 * Builds and shows a WinUI ContentDialog for creating or editing a calendar event, then saves the
 * result. ShowNewAsync and ShowEditAsync both delegate to ShowInternalAsync. That method stops at
 * once when the email is blank; otherwise it builds the title, description, client picker,
 * all-day, reminder and start/end fields. It wires them so the end follows the start until the
 * user edits it, and checks the range when Save is pressed. After a confirmed Save with a
 * non-blank title, it builds a CalendarEvent, upserts it, replaces its client links, requests a
 * sync, schedules its reminder and runs the optional callback, in that order.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using alteNor.Data;
using alteNor.Models;
using alteNor.Notifications;
using Windows.UI;
using alteNor.Localization;
namespace alteNor.Helpers;

/// <summary>
/// Diálogos de creación/edición compartidos por las tabs Calendario y Dashboard
/// para que el comportamiento y los textos sean idénticos en ambos sitios.
/// </summary>
internal static class CalendarEventDialogs
{
    /// <summary>
    /// Expression-bodied property, so every use of S reads AppStrings.Instance again instead of
    /// holding one captured instance.
    /// </summary>
    private static AppStrings S => AppStrings.Instance;

    public static Task ShowNewAsync(
        XamlRoot xamlRoot,
        CalendarEventsRepository eventsRepo,
        ClientsRepository clientsRepo,
        ReminderScheduler reminders,
        string email,
        DateTimeOffset selectedDayLocal,
        Func<Task>? onSaved = null)
        => ShowInternalAsync(xamlRoot, eventsRepo, clientsRepo, reminders, email, null, selectedDayLocal, onSaved);

    /// <summary>
    /// existing.StartUtc is passed as the selected day, but in edit mode ShowInternalAsync takes
    /// both dates from existing and never reads that argument.
    /// </summary>
    public static Task ShowEditAsync(
        XamlRoot xamlRoot,
        CalendarEventsRepository eventsRepo,
        ClientsRepository clientsRepo,
        ReminderScheduler reminders,
        string email,
        CalendarEvent existing,
        Func<Task>? onSaved = null)
        => ShowInternalAsync(xamlRoot, eventsRepo, clientsRepo, reminders, email, existing, existing.StartUtc, onSaved);

    private static async Task ShowInternalAsync(
        XamlRoot xamlRoot,
        CalendarEventsRepository eventsRepo,
        ClientsRepository clientsRepo,
        ReminderScheduler reminders,
        string email,
        CalendarEvent? existing,
        DateTimeOffset selectedDayLocal,
        Func<Task>? onSaved)
    {
        // Without a signed-in email an information dialog is shown and nothing is created, saved
        // or synced.
        if (string.IsNullOrWhiteSpace(email))
        {
            var okd = new ContentDialog
            {
                Title = S.NotSignedIn,
                Content = S.PleaseSignInFirst,
                CloseButtonText = S.OK,
                XamlRoot = xamlRoot
            };
            await okd.ShowAsync();
            return;
        }

        bool isEdit = existing is not null;
        var titleBox = new TextBox { Text = existing?.Title ?? "", PlaceholderText = S.Title };
        var descBox = new TextBox { Text = existing?.Description ?? "", PlaceholderText = S.Description, AcceptsReturn = true, Height = 80 };
        IEnumerable<Client> preSelected = Array.Empty<Client>();
        if (isEdit && existing is not null)
        {
            // Uses the batch lookup with a single key; if the event has no entry in the returned
            // map, cs stays null and the picker starts with no clients.
            var map = await eventsRepo.GetClientsForEventsAsync(new[] { existing.RemoteKey });
            map.TryGetValue(existing.RemoteKey, out var cs);
            preSelected = cs ?? new List<Client>();
        }
        var (clientsPickerPanel, getSelectedClientIds) = CreateClientPicker(clientsRepo, preSelected);
        var allDayToggle = new ToggleSwitch { Header = S.AllDay, IsOn = existing?.AllDay ?? false };
        // New events pass 0, so the combo starts on the at-start reminder rather than on none
        // (-1).
        var reminderCombo = BuildReminderCombo(existing?.ReminderMinutes ?? 0);

        // Only "el" gives Greek pickers; every other app language falls back to en-US.
        var language = AppStrings.CurrentLanguage == "el" ? "el" : "en-US";
        DateTimeOffset startDateVal, endDateVal;
        TimeSpan startTimeVal, endTimeVal;
        if (isEdit && existing is not null)
        {
            // In edit mode both the dates and the times of day come from the GreekTime-converted
            // values, so the time pickers show those converted hours.
            startDateVal = GreekTime.Convert(existing.StartUtc);
            endDateVal = GreekTime.Convert(existing.EndUtc);
            startTimeVal = startDateVal.TimeOfDay;
            endTimeVal = endDateVal.TimeOfDay;
        }
        else
        {
            // Día de partida en hora local, no la UTC absoluta del momento actual.
            startDateVal = selectedDayLocal.Date;
            endDateVal = selectedDayLocal.Date;
            // New events default to 10:00–10:30 on the chosen day.
            startTimeVal = new TimeSpan(10, 0, 0);
            endTimeVal = new TimeSpan(10, 30, 0);
        }

        var startDate = new DatePicker { Date = startDateVal, Language = language };
        var startTime = new TimePicker { Time = startTimeVal, MinuteIncrement = 5, Language = language };
        var endDate = new DatePicker { Date = endDateVal, Language = language };
        var endTime = new TimePicker { Time = endTimeVal, MinuteIncrement = 5, Language = language };

        // An existing event's end counts as manually set, so moving its start does not shift the
        // end unless a validation error is showing. updatingEndFromStart marks writes made by code
        // so the end-changed handlers below do not treat them as user edits.
        bool endManuallyEdited = isEdit;
        bool updatingEndFromStart = false;

        var validationText = new TextBlock
        {
            Foreground = new SolidColorBrush(Color.FromArgb(255, 181, 18, 34)),
            FontSize = 13,
            Visibility = Visibility.Collapsed,
            TextWrapping = TextWrapping.Wrap
        };

        // Fin = inicio + 30 min, como Google Calendar, salvo que el usuario ya haya
        // tocado el fin a mano. Si ese fin manual muestra un error, volvemos a "auto".
        void AutofillEndFromStart()
        {
            // All-day events keep fixed midnight times, so there is nothing to autofill.
            if (allDayToggle.IsOn) return;
            if (endManuallyEdited)
            {
                // A manual end is kept unless the error message is visible; in that case the end
                // goes back to automatic and the message is hidden.
                if (validationText.Visibility != Visibility.Visible) return;
                endManuallyEdited = false;
                validationText.Visibility = Visibility.Collapsed;
            }
            updatingEndFromStart = true;
            // Adding the minutes can cross midnight, e.g. a start of 23:45 on the 5th gives an end
            // of 00:15 on the 6th, so both end pickers are written.
            var start = startDate.Date.Date + startTime.Time;
            var end = start.AddMinutes(30);
            endDate.Date = end.Date;
            endTime.Time = end.TimeOfDay;
            updatingEndFromStart = false;
        }
        startDate.DateChanged += (_, __) => AutofillEndFromStart();
        startTime.TimeChanged += (_, __) => AutofillEndFromStart();
        // Any end change not made by AutofillEndFromStart or ApplyAllDayState locks the end
        // against autofill.
        endDate.DateChanged += (_, __) => { if (!updatingEndFromStart) endManuallyEdited = true; };
        endTime.TimeChanged += (_, __) => { if (!updatingEndFromStart) endManuallyEdited = true; };

        void ApplyAllDayState()
        {
            bool allDay = allDayToggle.IsOn;
            startTime.IsEnabled = !allDay;
            endTime.IsEnabled = !allDay;

            // Guards the writes below. Setting startTime raises TimeChanged, but
            // AutofillEndFromStart then returns early because the toggle is already on.
            updatingEndFromStart = true;
            if (allDay)
            {
                // Al ser de día entero se guardan medianoche→medianoche; reflejarlo
                // aquí evita que el diálogo muestre una hora engañosa.
                startTime.Time = new TimeSpan(0, 0, 0);
                endTime.Time = new TimeSpan(0, 0, 0);
                // With all-day on, the end date is reset to the start date.
                endDate.Date = startDate.Date;
            }
            else if (!isEdit)
            {
                // Turning all-day off for a new event lets the end follow the start again; an
                // edited event keeps its manual state.
                endManuallyEdited = false;
            }
            updatingEndFromStart = false;
        }

        allDayToggle.Toggled += (_, __) => ApplyAllDayState();

        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(titleBox);
        panel.Children.Add(descBox);
        panel.Children.Add(clientsPickerPanel);
        panel.Children.Add(allDayToggle);
        panel.Children.Add(reminderCombo);
        panel.Children.Add(BuildDateTimeBlock(S.StartLabel, startDate, startTime));
        panel.Children.Add(BuildDateTimeBlock(S.EndLabel, endDate, endTime));
        panel.Children.Add(validationText);

        var dialog = new ContentDialog
        {
            Title = isEdit ? S.EditEvent : S.NewEvent,
            Content = MakeDialogScrollable(panel, xamlRoot),
            PrimaryButtonText = S.Save,
            CloseButtonText = S.Cancel,
            DefaultButton = ContentDialogButton.Primary,
            Language = language,
            XamlRoot = xamlRoot
        };

        dialog.PrimaryButtonClick += (_, args) =>
        {
            // For all-day events only the dates count and an equal start and end date is allowed;
            // the times, forced to midnight, are ignored.
            if (allDayToggle.IsOn && endDate.Date.Date >= startDate.Date.Date)
            {
                validationText.Visibility = Visibility.Collapsed;
                return;
            }
            var startLocal = startDate.Date.Date + startTime.Time;
            var endLocal = endDate.Date.Date + endTime.Time;
            // Equal start and end is rejected too. Cancel keeps the dialog open with the message
            // shown.
            if (endLocal <= startLocal)
            {
                validationText.Text = S.EndMustBeAfterStart;
                validationText.Visibility = Visibility.Visible;
                args.Cancel = true;
                return;
            }
            validationText.Visibility = Visibility.Collapsed;
        };

        // Run once before showing so that an existing all-day event opens with its time pickers
        // disabled and set to midnight.
        ApplyAllDayState();

        var result = await dialog.ShowAsync();
        if (result != ContentDialogResult.Primary) return;

        var title = (titleBox.Text ?? "").Trim();
        // A blank or whitespace-only title closes without saving; the dialog is already gone, so
        // no message is shown.
        if (string.IsNullOrWhiteSpace(title)) return;

        // A null SelectedValue, meaning no option matched, is stored as -1, the same value as the
        // none option.
        int reminderMinutes = (int)(reminderCombo.SelectedValue ?? -1);

        var startDateSel = startDate.Date;
        var endDateSel = endDate.Date;
        // All-day events are stored from 00:00:00 on the start date to 23:59:59 on the end date,
        // e.g. the 3rd to the 4th becomes 3rd 00:00:00 to 4th 23:59:59. Timed events always get
        // zero seconds.
        var startLocal = new DateTime(startDateSel.Year, startDateSel.Month, startDateSel.Day,
            allDayToggle.IsOn ? 0 : startTime.Time.Hours,
            allDayToggle.IsOn ? 0 : startTime.Time.Minutes, 0);
        var endLocal = new DateTime(endDateSel.Year, endDateSel.Month, endDateSel.Day,
            allDayToggle.IsOn ? 23 : endTime.Time.Hours,
            allDayToggle.IsOn ? 59 : endTime.Time.Minutes,
            allDayToggle.IsOn ? 59 : 0);

        // Las fechas y horas del diálogo se convierten a UTC antes de guardarse.
        var startOffset = GreekTime.Create(startLocal.Year, startLocal.Month, startLocal.Day,
            startLocal.Hour, startLocal.Minute, 0);
        var endOffset = GreekTime.Create(endLocal.Year, endLocal.Month, endLocal.Day,
            endLocal.Hour, endLocal.Minute, endLocal.Second);

        CalendarEvent item;
        if (isEdit && existing is not null)
        {
            // The event is rebuilt from scratch, so only RemoteKey and the hearing and ClientsText
            // fields listed here carry over from existing. Any other property keeps its default.
            item = new CalendarEvent
            {
                RemoteKey = existing.RemoteKey,
                Title = title,
                Description = descBox.Text ?? "",
                AllDay = allDayToggle.IsOn,
                OwnerEmail = email,
                StartUtc = startOffset.ToUniversalTime(),
                EndUtc = endOffset.ToUniversalTime(),
                UpdatedAt = DateTimeOffset.UtcNow,
                ReminderMinutes = reminderMinutes,
                IsHearing = existing.IsHearing,
                HearingCaseUid = existing.HearingCaseUid,
                HearingCourt = existing.HearingCourt,
                ClientsText = existing.ClientsText
            };
        }
        else
        {
            // A new event gets a fresh GUID in hyphenated "D" form as its RemoteKey, which the
            // client links below use as their key.
            item = new CalendarEvent
            {
                RemoteKey = Guid.NewGuid().ToString("D"),
                Title = title,
                Description = descBox.Text ?? "",
                AllDay = allDayToggle.IsOn,
                OwnerEmail = email,
                StartUtc = startOffset.ToUniversalTime(),
                EndUtc = endOffset.ToUniversalTime(),
                UpdatedAt = DateTimeOffset.UtcNow,
                ReminderMinutes = reminderMinutes
            };
        }

        // The event must exist before its client links are replaced with the picker's sorted ids.
        // The sync request is not awaited, and the success notice comes after the onSaved
        // callback.
        await eventsRepo.UpsertAsync(item);
        await eventsRepo.SetEventClientsAsync(item.RemoteKey, getSelectedClientIds());
        CalendarEventsSyncCoordinator.RequestSyncNow(eventsRepo, email);
        reminders.ScheduleOrUpdate(item);
        if (onSaved is not null) await onSaved.Invoke();
        SaveNotifier.NotifySuccess("Event");
    }

    /// <summary>
    /// SelectedValue is matched against each option's Minutes through SelectedValuePath; a stored
    /// value not in this list leaves nothing selected.
    /// </summary>
    private static ComboBox BuildReminderCombo(int selectedMinutes)
    {
        var options = new List<ReminderOption>
        {
            new ReminderOption { Label = S.ReminderNone, Minutes = -1 },
            new ReminderOption { Label = S.ReminderAtStart, Minutes = 0 },
            new ReminderOption { Label = S.Reminder5Min, Minutes = 5 },
            new ReminderOption { Label = S.Reminder10Min, Minutes = 10 },
            new ReminderOption { Label = S.Reminder15Min, Minutes = 15 },
            new ReminderOption { Label = S.Reminder30Min, Minutes = 30 },
            new ReminderOption { Label = S.Reminder1Hour, Minutes = 60 },
            new ReminderOption { Label = S.Reminder1Day, Minutes = 1440 }
        };
        var combo = new ComboBox { Header = S.Reminder, ItemsSource = options, DisplayMemberPath = nameof(ReminderOption.Label), SelectedValuePath = nameof(ReminderOption.Minutes), SelectedValue = selectedMinutes };
        return combo;
    }

    /// <summary>
    /// Item type bound by the reminder combo: Label is shown and Minutes is the selected value.
    /// </summary>
    private sealed class ReminderOption
    {
        public string Label { get; set; } = "";
        public int Minutes { get; set; }
    }

    /// Envuelve el contenido de un ContentDialog en un ScrollViewer cuyo alto máximo no
    /// supera el 75% del alto de su contenedor real, así los campos añadidos en el
    /// futuro nunca hacen que exceda la ventana.
    private static UIElement MakeDialogScrollable(UIElement inner, XamlRoot? xamlRoot)
    {
        var sv = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = inner
        };
        // Falls back to 800 when there is no XamlRoot. Height is 75% of the container but never
        // below 260: 600 gives 450, while 300 gives 225, which is raised to 260.
        double containerH = xamlRoot?.Size.Height ?? 800;
        sv.MaxHeight = Math.Max(260, containerH * 0.75);
        return sv;
    }

    /// DatePicker/TimePicker con el encabezado encima de los controles.
    private static UIElement BuildDateTimeBlock(string header, DatePicker datePicker, TimePicker timePicker)
    {
        // Stretch so both pickers fill the dialog width instead of their natural size.
        datePicker.HorizontalAlignment = HorizontalAlignment.Stretch;
        timePicker.HorizontalAlignment = HorizontalAlignment.Stretch;

        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(new TextBlock { Text = header, FontWeight = FontWeights.SemiBold });
        stack.Children.Add(datePicker);
        stack.Children.Add(timePicker);
        return stack;
    }

    private static (UIElement container, Func<List<int>> getSelectedIds) CreateClientPicker(ClientsRepository clientsRepo, IEnumerable<Client>? initialSelected = null)
    {
        // Two structures are kept in step: selected holds the Client objects for display, and
        // selectedIds rejects duplicates and filters search results. Every change must update
        // both.
        var selected = initialSelected?.ToList() ?? new List<Client>();
        var selectedIds = selected.Select(x => x.Id).ToHashSet();
        var selectedPanel = new StackPanel { Spacing = 6 };

        void RenderSelectedClients()
        {
            // Rebuilds every row on each change; with nothing selected, a dimmed placeholder is
            // shown.
            selectedPanel.Children.Clear();
            if (selected.Count == 0)
            {
                selectedPanel.Children.Add(new TextBlock { Text = S.NoClientsSelected, Opacity = 0.65, FontSize = 12 });
                return;
            }

            // Rows are sorted by last name, then first name, regardless of the order in which they
            // were added.
            foreach (var client in selected.OrderBy(x => x.LastName).ThenBy(x => x.FirstName))
            {
                var row = new Grid { ColumnSpacing = 10 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                // Shows "Last First", trimmed, and adds the phone in parentheses only when it is
                // not blank.
                row.Children.Add(new TextBlock { Text = $"{client.LastName} {client.FirstName}".Trim() + (string.IsNullOrWhiteSpace(client.PhoneNumber) ? "" : $" ({client.PhoneNumber})"), VerticalAlignment = VerticalAlignment.Center });
                var removeBtn = new Button { Content = S.Remove, Height = 30, Padding = new Thickness(12, 0, 12, 0), CornerRadius = new CornerRadius(10), Tag = client.Id };
                Grid.SetColumn(removeBtn, 1);
                removeBtn.Click += (_, __) =>
                {
                    // Reads the id from Tag, removes it from both collections and redraws, which
                    // also removes this row.
                    int id = (int)(removeBtn.Tag ?? 0);
                    selectedIds.Remove(id);
                    selected.RemoveAll(x => x.Id == id);
                    RenderSelectedClients();
                };
                row.Children.Add(removeBtn);
                selectedPanel.Children.Add(new Border { BorderBrush = new SolidColorBrush(Microsoft.UI.Colors.LightGray), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(10), Child = row });
            }
        }

        // UpdateTextOnSelect is false, so moving through the suggestions does not overwrite what
        // the user typed.
        var box = new AutoSuggestBox { PlaceholderText = S.SearchClientsByFields, UpdateTextOnSelect = false };

        // Suggestion template binding to the Client items returned by the search: last name, first
        // name, then phone.
        box.ItemTemplate = (DataTemplate)XamlReader.Load(
@"<DataTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"">
  <TextBlock>
    <Run Text=""{Binding LastName}"" />
    <Run Text="" "" />
    <Run Text=""{Binding FirstName}"" />
    <Run Text="" "" />
    <Run Text=""{Binding PhoneNumber}"" />
  </TextBlock>
</DataTemplate>");

        // Each user keystroke takes a new version. If "ab" gets version 1 and "abc" gets version 2
        // before the first query returns, then 1 no longer equals searchVersion and its results
        // are dropped.
        int searchVersion = 0;
        box.TextChanged += async (_, e) =>
        {
            // Text changed by code, such as the clearing after a pick, does not start a search.
            if (e.Reason != AutoSuggestionBoxTextChangeReason.UserInput) return;

            string q = box.Text?.Trim() ?? "";
            int version = ++searchVersion;
            // Asks for up to 10 matches; an empty query is still sent.
            var list = await clientsRepo.SearchLiteAsync(q, 10);

            // Descarta resultados de consultas obsoletas si el usuario
            // siguió escribiendo mientras esta llamada a la BD seguía en curso.
            if (version != searchVersion) return;

            // Clients already picked are left out of the suggestions.
            list = list.Where(r => !selectedIds.Contains(r.Id)).ToList();
            box.ItemsSource = list;
        };

        box.QuerySubmitted += (_, e) =>
        {
            // Submitting typed text without choosing a suggestion does nothing and leaves the text
            // in place.
            if (e.ChosenSuggestion is not Client c) return;
            // HashSet.Add returns false for an id already picked, so duplicates are ignored, but
            // the box is still cleared.
            if (selectedIds.Add(c.Id))
            {
                selected.Add(c);
                RenderSelectedClients();
            }
            box.Text = "";
            box.ItemsSource = null;
        };

        var root = new StackPanel { Spacing = 8 };
        root.Children.Add(new TextBlock { Text = S.ClientsLabel, FontWeight = FontWeights.SemiBold });
        root.Children.Add(box);
        root.Children.Add(selectedPanel);
        // First render, showing the preselected clients or the placeholder.
        RenderSelectedClients();

        // The getter reads selectedIds when called, so it returns the ids picked at save time,
        // sorted ascending, in a new list.
        return (root, () => selectedIds.OrderBy(x => x).ToList());
    }
}
