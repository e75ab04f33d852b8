/*
 * Shows one client's stored details, cases and calendar events on a three-tab page, and lets the
 * user edit or delete the client and edit or delete that client's events. OnNavigatedTo takes the
 * client id from the navigation parameter, opens the clients, cases and events repositories on the
 * user database, and reads the signed-in email. Only after that does it call LoadClientAsync,
 * which renders the info panels and fills the cases and events lists. Each repository handler
 * checks the nullable repository fields first, because they are set only during navigation. Event
 * edits and deletions write through the events repository, update linked case hearing data,
 * request sync, adjust the reminder scheduler and reload the events list.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using alteNor.Data;
using alteNor.Helpers;
using alteNor.Localization;
using alteNor.Models;
using alteNor.Notifications;
using alteNor.Views.Controls;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace alteNor.Views
{
    public sealed partial class ClientDetailsPage : Page
    {
        /// <summary>
        /// Shared by every instance of the page; opaque white used for even-numbered rows in both
        /// the info panels and the cases list.
        /// </summary>
        private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush RowDefaultBrush =
            new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 255, 255));

        /// <summary>
        /// Tint for odd-numbered rows; ApplyZebra and ApplyCaseZebra choose between this and
        /// RowDefaultBrush by index parity.
        /// </summary>
        private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush RowAlternateBrush =
            new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 247, 249, 252));

        /// <summary>
        /// Applied to a case row while the pointer is over it; PointerExited replaces it with the
        /// row's zebra colour.
        /// </summary>
        private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush RowHoverBrush =
            new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 234, 241, 251));

        /// <summary>
        /// Background of the selected tab button; unselected buttons get TabInactiveBrush, whose
        /// zero alpha makes them transparent.
        /// </summary>
        private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush TabActiveBrush =
            new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 235, 247, 255));

        private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush TabInactiveBrush =
            new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(0, 0, 0, 0));

        /// <summary>
        /// Label colour of the selected tab; unselected labels take the TextSecondaryBrush
        /// application resource instead.
        /// </summary>
        private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush TabActiveForeground =
            new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 0, 71, 171));

        /// <summary>
        /// Shorthand for the localized string table, read afresh on each access.
        /// </summary>
        private static AppStrings S => AppStrings.Instance;

        /// <summary>
        /// Created in OnNavigatedTo, so these stay null until navigation has run; handlers return
        /// early while they are null.
        /// </summary>
        private ClientsRepository? _clientsRepo;
        private CasesRepository? _casesRepo;
        private CalendarEventsRepository? _eventsRepo;

        /// <summary>
        /// Trimmed email of the signed-in profile; events are queried and saved under it, and a
        /// blank value hides all events.
        /// </summary>
        private string _ownerEmail = "";
        /// <summary>
        /// Client being shown; zero or less means no client and makes edit and delete do nothing.
        /// </summary>
        private int _clientId;
        /// <summary>
        /// Info is selected on first display; UpdateTabStyles reads this field.
        /// </summary>
        private DetailsTab _activeTab = DetailsTab.Info;

        /// <summary>
        /// Owned by the page, so reminders scheduled or cancelled here all go through this one
        /// instance.
        /// </summary>
        private readonly ReminderScheduler _reminders = new();

        public ClientDetailsPage()
        {
            // Named controls exist only after InitializeComponent, so the text and tab styling
            // must come after it.
            this.InitializeComponent();
            ApplyLanguage();
            UpdateTabStyles();
        }

        private void ApplyLanguage()
        {
            DeleteButtonText.Text = S.Delete;
            EditButtonText.Text = S.Edit;

            PersonalInfoTitle.Text = S.PersonalInfo;
            TaxInfoTitle.Text = S.TaxInfo;
            IdentityTitle.Text = S.IdentitySection;
            FamilyInfoTitle.Text = S.FamilyInfo;
            CasesSectionTitle.Text = S.ClientCasesTab;
            EventsSectionTitle.Text = S.ClientEventsTab;
            NoCasesText.Text = S.NoCasesForClient;
            NoEventsText.Text = S.NoEventsForClient;

            InfoTabText.Text = S.ClientInfoTab;
            CasesTabText.Text = S.ClientCasesTab;
            EventsTabText.Text = S.ClientEventsTab;
        }

        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            // Navigates to the add-client page with this client's id as the parameter; skipped
            // when no valid client is loaded.
            if (_clientId <= 0) return;
            Frame.Navigate(typeof(AddClientPage), _clientId);
        }

        protected override async void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            // A parameter that is null or not a boxed int becomes 0, which makes LoadClientAsync
            // show the generic title and empty panels.
            _clientId = e.Parameter as int? ?? 0;

            // All three repositories share one database path and are initialized one after another
            // before any query; they are recreated on every navigation to the page.
            var dbPath = UserDatabase.GetPath();

            _clientsRepo = new alteNor.Data.ClientsRepository(dbPath);
            await _clientsRepo.InitializeAsync();

            _casesRepo = new alteNor.Data.CasesRepository(dbPath);
            await _casesRepo.InitializeAsync();

            _eventsRepo = new alteNor.Data.CalendarEventsRepository(dbPath);
            await _eventsRepo.InitializeAsync();

            // The profile is read before loading because LoadClientEventsAsync needs the owner
            // email; a missing profile leaves it empty.
            var profile = await SecureSessionStore.GetProfileAsync();
            _ownerEmail = (profile?.Email ?? "").Trim();

            await LoadClientAsync(_clientId);
        }

        /// <summary>
        /// Fills the header, info panels and both lists for one client; the two guard branches
        /// reset the same controls so nothing from a previous client stays on screen.
        /// </summary>
        private async System.Threading.Tasks.Task LoadClientAsync(int id)
        {
            if (_clientsRepo == null || id <= 0)
            {
                TitleText.Text = S.ClientTitle;
                SubtitleText.Text = "";
                ClearPanels();
                ClientCasesList.ItemsSource = null;
                ClientEventsList.ItemsSource = null;
                return;
            }

            // An unknown id gives null, which is shown with the not-found title.
            var c = await _clientsRepo.GetByIdAsync(id);
            if (c == null)
            {
                TitleText.Text = S.ClientNotFound;
                SubtitleText.Text = "";
                ClearPanels();
                ClientCasesList.ItemsSource = null;
                ClientEventsList.ItemsSource = null;
                return;
            }

            TitleText.Text = $"{c.LastName} {c.FirstName}";
            // Trimming spaces and bullets removes the separator when one side is empty: phone 555
            // with no email gives "555 • " and then "555"; both empty gives an empty subtitle.
            SubtitleText.Text = $"{NullSafe(c.PhoneNumber)} • {NullSafe(c.Email)}".Trim(' ', '•');

            RenderClient(c);
            // Cases and events load in sequence after the info panels are filled.
            await LoadClientCasesAsync(id);
            await LoadClientEventsAsync(id);
        }

        /// <summary>
        /// Shows the case list, the empty-state panel or the count badges depending on how many
        /// cases the repository returns for the client.
        /// </summary>
        private async System.Threading.Tasks.Task LoadClientCasesAsync(int clientId)
        {
            if (_casesRepo == null || clientId <= 0)
            {
                ClientCasesList.ItemsSource = null;
                NoCasesPanel.Visibility = Visibility.Visible;
                CaseCountBadge.Visibility = Visibility.Collapsed;
                return;
            }

            var cases = await _casesRepo.GetByClientIdAsync(clientId);
            ClientCasesList.ItemsSource = cases;

            // The section badge and the tab badge show the same count; for example, 3 cases shows
            // both badges with 3 and hides the empty panel.
            var has = cases.Count > 0;
            NoCasesPanel.Visibility = has ? Visibility.Collapsed : Visibility.Visible;
            CaseCountBadge.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
            CaseCountText.Text = cases.Count.ToString();
            CasesTabBadge.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
            CasesTabBadgeText.Text = cases.Count.ToString();
        }

        private async System.Threading.Tasks.Task LoadClientEventsAsync(int clientId)
        {
            // Events need both a repository and an owner email, since the query filters by owner
            // as well as by client.
            if (_eventsRepo == null || clientId <= 0 || string.IsNullOrWhiteSpace(_ownerEmail))
            {
                ClientEventsList.ItemsSource = null;
                NoEventsText.Visibility = Visibility.Visible;
                EventCountBadge.Visibility = Visibility.Collapsed;
                return;
            }

            var events = await _eventsRepo.GetByClientIdAsync(clientId, _ownerEmail);

            // Convert each event to Greek time
            foreach (var ev in events)
            {
                // The list items are changed in place, so EventEdit_Click later reads these
                // converted values from the row's DataContext.
                ev.StartUtc = GreekTime.Convert(ev.StartUtc);
                ev.EndUtc = GreekTime.Convert(ev.EndUtc);
            }

            // Sort by start/end time (after conversion)
            events = events
                .OrderBy(ev => ev.StartUtc)
                .ThenBy(ev => ev.EndUtc)
                .ToList();

            // Bound after sorting, so rows appear earliest first, with ties broken by end time.
            ClientEventsList.ItemsSource = events;

            var has = events.Count > 0;
            NoEventsText.Visibility = has ? Visibility.Collapsed : Visibility.Visible;
            EventCountBadge.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
            EventCountText.Text = events.Count.ToString();
            EventsTabBadge.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
            EventsTabBadgeText.Text = events.Count.ToString();
        }

        /// <summary>
        /// Rebuilds the four info panels from scratch; AddField and AddDate skip blank values, so a
        /// section holds only filled-in fields, and striping is applied afterwards to the rows that
        /// exist.
        /// </summary>
        private void RenderClient(Client c1)
        {
            ClearPanels();

            AddField(PersonalInfoPanel, S.Gender, ClientEnums.GenderLabel(c1.Gender));
            AddDate(PersonalInfoPanel, S.DateOfBirth, c1.DateOfBirth);
            AddField(PersonalInfoPanel, S.PlaceOfBirth, c1.PlaceOfBirth);
            AddField(PersonalInfoPanel, S.NationalityField, c1.Nationality);
            AddField(PersonalInfoPanel, S.PhoneNumber, c1.PhoneNumber);
            AddField(PersonalInfoPanel, S.Email, c1.Email);
            AddField(PersonalInfoPanel, S.CountryOfResidence, c1.CountryOfResidence);
            AddField(PersonalInfoPanel, S.City, c1.City);
            AddField(PersonalInfoPanel, S.StreetAddress, c1.StreetAddress);
            AddField(PersonalInfoPanel, S.PostalCode, c1.PostalCode);

            AddField(TaxInfoPanel, S.VATNumber, c1.VatNumber);
            AddField(TaxInfoPanel, S.TaxOffice, c1.TaxOffice);
            AddField(TaxInfoPanel, S.OccupationField, c1.Occupation);
            AddField(TaxInfoPanel, S.AMKAField, c1.Amka);

            AddField(IdentityInfoPanel, S.DocumentType, ClientEnums.DocumentTypeLabel(c1.DocumentType));
            AddField(IdentityInfoPanel, S.DocumentNumber, c1.DocumentNumber);
            AddDate(IdentityInfoPanel, S.DateOfIssue, c1.DocumentIssueDate);
            AddDate(IdentityInfoPanel, S.ExpirationDate, c1.DocumentExpiryDate);
            AddField(IdentityInfoPanel, S.IssuingAuthority, c1.IssuingAuthority);

            AddField(FamilyInfoPanel, S.FatherFirstName, c1.FatherFirstName);
            AddField(FamilyInfoPanel, S.FatherLastName, c1.FatherLastName);
            AddField(FamilyInfoPanel, S.MotherFirstName, c1.MotherFirstName);
            AddField(FamilyInfoPanel, S.MotherLastName, c1.MotherLastName);
            AddField(FamilyInfoPanel, S.MaritalStatus, ClientEnums.MaritalStatusLabel(c1.MaritalStatus));
            AddField(FamilyInfoPanel, S.SpouseFirstName, c1.SpouseFirstName);
            AddField(FamilyInfoPanel, S.SpouseLastName, c1.SpouseLastName);

            ApplyZebra(PersonalInfoPanel);
            ApplyZebra(TaxInfoPanel);
            ApplyZebra(IdentityInfoPanel);
            ApplyZebra(FamilyInfoPanel);
        }

        /// <summary>
        /// Colours and counts only FieldRow2Col children, so other children do not shift the
        /// pattern; rows 0, 1 and 2 get default, alternate and default.
        /// </summary>
        private static void ApplyZebra(StackPanel? panel)
        {
            if (panel == null) return;

            var index = 0;
            foreach (var child in panel.Children)
            {
                if (child is FieldRow2Col row)
                {
                    row.RowBackground = index % 2 == 1 ? RowAlternateBrush : RowDefaultBrush;
                    index++;
                }
            }
        }

        /// <summary>
        /// Called before every render and in the guard branches, so rows never pile up across
        /// reloads.
        /// </summary>
        private void ClearPanels()
        {
            PersonalInfoPanel.Children.Clear();
            TaxInfoPanel.Children.Clear();
            IdentityInfoPanel.Children.Clear();
            FamilyInfoPanel.Children.Clear();
        }

        /// <summary>
        /// Null becomes an empty string, then surrounding whitespace is removed.
        /// </summary>
        private static string NullSafe(string? s) => (s ?? "").Trim();

        /// <summary>
        /// Adds a label/value row only for a non-blank value, trimming the value first.
        /// </summary>
        private void AddField(StackPanel panel, string label, string? value)
        {
            if (panel == null) return;

            var v = (value ?? "").Trim();
            if (string.IsNullOrWhiteSpace(v)) return;

            panel.Children.Add(new FieldRow2Col { Label = label, Value = v });
        }

        /// <summary>
        /// Formats the date as year-month-day with the app culture and passes it through AddField;
        /// a null date adds no row.
        /// </summary>
        private void AddDate(StackPanel panel, string label, DateTimeOffset? dt)
        {
            if (dt == null) return;
            AddField(panel, label, dt.Value.ToString("yyyy-MM-dd", AppStrings.Culture));
        }

        /// <summary>
        /// Deletes the client after confirmation and goes back; Close is the default button, so
        /// pressing Enter cancels.
        /// </summary>
        private async void Delete_Click(object sender, RoutedEventArgs e)
        {
            if (_clientsRepo == null || _clientId <= 0) return;

            var dialog = new ContentDialog()
            {
                XamlRoot = this.XamlRoot,
                Title = S.DeleteClientTitle,
                Content = S.ActionCannotBeUndone,
                PrimaryButtonText = S.Delete,
                CloseButtonText = S.Cancel,
                DefaultButton = ContentDialogButton.Close
            };

            var result = await dialog.ShowAsync();
            if (result != ContentDialogResult.Primary)
                return;

            // Disabled during the delete to block a second click; the finally block re-enables it
            // whether the delete succeeded or failed, and also after navigating back.
            DeleteButton.IsEnabled = false;

            try
            {
                await _clientsRepo.DeleteAsync(_clientId);

                // Navigation happens only on success; on failure the exception message is shown in
                // a dialog and the page stays.
                if (Frame.CanGoBack)
                    Frame.GoBack();
            }
            catch (Exception ex)
            {
                var err = new ContentDialog()
                {
                    XamlRoot = this.XamlRoot,
                    Title = S.Error,
                    Content = ex.Message,
                    CloseButtonText = S.OK
                };

                await err.ShowAsync();
            }
            finally
            {
                DeleteButton.IsEnabled = true;
            }
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            if (Frame.CanGoBack)
                Frame.GoBack();
        }

        private void InfoTab_Click(object sender, RoutedEventArgs e)
        {
            SetActiveTab(DetailsTab.Info);
        }

        private void CasesTab_Click(object sender, RoutedEventArgs e)
        {
            SetActiveTab(DetailsTab.Cases);
        }

        private void EventsTab_Click(object sender, RoutedEventArgs e)
        {
            SetActiveTab(DetailsTab.Events);
        }

        /// <summary>
        /// Shows exactly one of the three tab hosts and restyles the three buttons to match.
        /// </summary>
        private void SetActiveTab(DetailsTab tab)
        {
            _activeTab = tab;

            InfoTabHost.Visibility = tab == DetailsTab.Info ? Visibility.Visible : Visibility.Collapsed;
            CasesTabHost.Visibility = tab == DetailsTab.Cases ? Visibility.Visible : Visibility.Collapsed;
            EventsTabHost.Visibility = tab == DetailsTab.Events ? Visibility.Visible : Visibility.Collapsed;

            UpdateTabStyles();
        }

        private void UpdateTabStyles()
        {
            ApplyTabAppearance(InfoTabButton, InfoTabText, _activeTab == DetailsTab.Info);
            ApplyTabAppearance(CasesTabButton, CasesTabText, _activeTab == DetailsTab.Cases);
            ApplyTabAppearance(EventsTabButton, EventsTabText, _activeTab == DetailsTab.Events);
        }

        /// <summary>
        /// The inactive foreground is cast from the TextSecondaryBrush application resource, which
        /// must therefore be a SolidColorBrush.
        /// </summary>
        private static void ApplyTabAppearance(Button button, TextBlock label, bool isActive)
        {
            button.Background = isActive ? TabActiveBrush : TabInactiveBrush;
            label.Foreground = isActive
                ? TabActiveForeground
                : (Microsoft.UI.Xaml.Media.SolidColorBrush)Microsoft.UI.Xaml.Application.Current.Resources["TextSecondaryBrush"];
        }

        /// <summary>
        /// Reads the case from the button's DataContext, which inside a list template is the row's
        /// item.
        /// </summary>
        private void CaseOpen_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe) return;
            if (fe.DataContext is not Case c) return;
            Frame.Navigate(typeof(CaseDetailsPage), c.Id);
        }

        /// <summary>
        /// Clicking a row opens the same case page as the Open button does.
        /// </summary>
        private void ClientCasesList_ItemClick(object sender, ItemClickEventArgs e)
        {
            if (e.ClickedItem is Case c)
                Frame.Navigate(typeof(CaseDetailsPage), c.Id);
        }

        // Tintura alternante al cargar la fila dentro del ListView.
        private void CaseRowRoot_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is Border b)
                ApplyCaseZebra(b);
        }

        // Se delega el hover al contenedor visual en lugar de p.ej. depender de su ListViewItem raíz.
        private void CaseRowRoot_PointerEntered(object sender, PointerRoutedEventArgs e)
        {
            if (sender is Border b)
                b.Background = RowHoverBrush;
        }

        /// <summary>
        /// Restores the zebra colour rather than the default one, so the stripe pattern survives a
        /// hover.
        /// </summary>
        private void CaseRowRoot_PointerExited(object sender, PointerRoutedEventArgs e)
        {
            if (sender is Border b)
                ApplyCaseZebra(b);
        }

        // Se localiza el ListViewItem ascendente más cercano y se calcula el índice de la fila mediante IndexFromContainer.
        private void ApplyCaseZebra(Border row)
        {
            // A row with no ListViewItem ancestor gets the default colour.
            var item = FindAncestor<ListViewItem>(row);
            if (item == null)
            {
                row.Background = RowDefaultBrush;
                return;
            }

            // IndexFromContainer gives -1 for an item that is not in this list; -1 % 2 is -1 in
            // C#, so such a row also gets the default brush.
            var idx = ClientCasesList.IndexFromContainer(item);
            row.Background = (idx % 2 == 1) ? RowAlternateBrush : RowDefaultBrush;
        }

        /// <summary>
        /// Walks up with VisualTreeHelper starting at start itself, returning the first match, or
        /// null once the root is passed.
        /// </summary>
        private static T? FindAncestor<T>(Microsoft.UI.Xaml.DependencyObject? start) where T : Microsoft.UI.Xaml.DependencyObject
        {
            var p = start;
            while (p != null)
            {
                if (p is T t) return t;
                p = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(p);
            }
            return null;
        }

        /// <summary>
        /// Opens the case editor with the case id taken from the row's DataContext.
        /// </summary>
        private void CaseEdit_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe) return;
            if (fe.DataContext is not Case c) return;
            Frame.Navigate(typeof(AddCasePage), c.Id);
        }

        /// <summary>
        /// Sets the localized label whether the button content is a bare TextBlock or a StackPanel;
        /// in a StackPanel only the first TextBlock changes, and any other content is left alone.
        /// The three handlers below do the same with their own strings.
        /// </summary>
        private void OpenBtn_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is not Button b) return;

            if (b.Content is TextBlock tb)
            {
                tb.Text = S.Open;
                return;
            }

            if (b.Content is StackPanel sp)
            {
                foreach (var child in sp.Children)
                {
                    if (child is TextBlock t)
                    {
                        t.Text = S.Open;
                        break;
                    }
                }
            }
        }

        private void EditBtn_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is not Button b) return;

            if (b.Content is TextBlock tb)
            {
                tb.Text = S.Edit;
                return;
            }

            if (b.Content is StackPanel sp)
            {
                foreach (var child in sp.Children)
                {
                    if (child is TextBlock t)
                    {
                        t.Text = S.Edit;
                        break;
                    }
                }
            }
        }

        private void EventEditBtn_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is not Button b) return;

            if (b.Content is TextBlock tb)
            {
                tb.Text = S.Edit;
                return;
            }

            if (b.Content is StackPanel sp)
            {
                foreach (var child in sp.Children)
                {
                    if (child is TextBlock t)
                    {
                        t.Text = S.Edit;
                        break;
                    }
                }
            }
        }

        private void EventDeleteBtn_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is not Button b) return;

            if (b.Content is TextBlock tb)
            {
                tb.Text = S.Delete;
                return;
            }

            if (b.Content is StackPanel sp)
            {
                foreach (var child in sp.Children)
                {
                    if (child is TextBlock t)
                    {
                        t.Text = S.Delete;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Stacks a bold header above the two pickers and stretches both pickers to the panel
        /// width.
        /// </summary>
        private static UIElement BuildDateTimeBlock(string header, DatePicker datePicker, TimePicker timePicker)
        {
            datePicker.HorizontalAlignment = HorizontalAlignment.Stretch;
            timePicker.HorizontalAlignment = HorizontalAlignment.Stretch;

            var panel = new StackPanel { Spacing = 8 };
            panel.Children.Add(new TextBlock { Text = header, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
            panel.Children.Add(datePicker);
            panel.Children.Add(timePicker);
            return panel;
        }

        /// <summary>
        /// Wraps a ContentDialog's content in a ScrollViewer whose height is capped
        /// relative to the window, so long dialogs remain usable.
        /// </summary>
        private UIElement MakeDialogScrollable(UIElement inner)
        {
            // With a 600-pixel-high root, MaxHeight is 450; at 300 the 225 result is raised to the
            // 260 minimum; without a XamlRoot a height of 800 is assumed, giving 600.
            return new ScrollViewer
            {
                Content = inner,
                // Show scrollbars only when the content overflows the viewport; hide
                // a needless horizontal one.
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                // Cap the height to ~75% of the window so the dialog's own title bar and
                // OK/Cancel buttons stay on screen even on a small display.
                MaxHeight = Math.Max(260, (this.XamlRoot?.Size.Height ?? 800) * 0.75)
            };
        }

        /// <summary>
        /// Opens a dialog prefilled from the row's event and validates the times before it closes.
        /// It then saves a new CalendarEvent built from the inputs and refreshes linked cases,
        /// sync, reminders and the list.
        /// </summary>
        private async void EventEdit_Click(object sender, RoutedEventArgs e)
        {
            if (_eventsRepo == null) return;

            // Resolve the event from the row's DataContext.
            if (sender is not FrameworkElement fe) return;
            if (fe.DataContext is not CalendarEvent ev) return;

            var titleBox = new TextBox
            {
                Text = ev.Title,
                PlaceholderText = S.Title
            };

            var descBox = new TextBox
            {
                Text = ev.Description,
                PlaceholderText = S.Description,
                AcceptsReturn = true,
                Height = 80
            };

            var allDayToggle = new ToggleSwitch
            {
                Header = S.AllDay,
                IsOn = ev.AllDay
            };

            // Split the existing instants back into date + time, so the user can tweak each
            // half independently in the dialog.
            var localStart = ev.StartUtc;
            var localEnd = ev.EndUtc;

            // DatePicker takes the whole value and TimePicker its time of day; both are the values
            // already converted in LoadClientEventsAsync.
            var startDatePicker = new DatePicker { Date = localStart };
            // MinuteIncrement 5 limits minute choices to multiples of five.
            var startTimePicker = new TimePicker
            {
                Time = localStart.TimeOfDay,
                MinuteIncrement = 5
            };
            var endDatePicker = new DatePicker { Date = localEnd };
            var endTimePicker = new TimePicker
            {
                Time = localEnd.TimeOfDay,
                MinuteIncrement = 5
            };

            // When all day is on, both time pickers are disabled and set to midnight, and the end
            // date is copied from the start date; turning it off only re-enables the pickers with
            // those values.
            void UpdateTimeState()
            {
                var isAllDay = allDayToggle.IsOn;
                startTimePicker.IsEnabled = !isAllDay;
                endTimePicker.IsEnabled = !isAllDay;

                if (isAllDay)
                {
                    startTimePicker.Time = new TimeSpan(0, 0, 0);
                    endTimePicker.Time = new TimeSpan(0, 0, 0);
                    endDatePicker.Date = startDatePicker.Date;
                }
            }

            allDayToggle.Toggled += (s, _) => UpdateTimeState();

            // Red validation message, kept collapsed until the save handler finds an error.
            var validationText = new TextBlock
            {
                Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 181, 18, 34)),
                FontSize = 13,
                Visibility = Visibility.Collapsed,
                TextWrapping = TextWrapping.Wrap
            };

            var panel = new StackPanel { Spacing = 10 };
            panel.Children.Add(titleBox);
            panel.Children.Add(descBox);
            panel.Children.Add(allDayToggle);
            panel.Children.Add(BuildDateTimeBlock(S.StartLabel, startDatePicker, startTimePicker));
            panel.Children.Add(BuildDateTimeBlock(S.EndLabel, endDatePicker, endTimePicker));
            panel.Children.Add(validationText);

            var dialog = new ContentDialog
            {
                Title = S.EditEvent,

                // Wrap the inner panel in a scrollable container.
                Content = MakeDialogScrollable(panel),

                PrimaryButtonText = S.Save,
                CloseButtonText = S.Cancel,
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = this.XamlRoot
            };

            // Runs before the dialog closes; setting args.Cancel keeps it open with the message
            // shown, so ShowAsync returns Primary only for input that passed these checks.
            dialog.PrimaryButtonClick += (dlg, args) =>
            {
                if (allDayToggle.IsOn)
                {
                    // All-day events compare dates only, so equal start and end dates pass.
                    if (endDatePicker.Date.Date < startDatePicker.Date.Date)
                    {
                        validationText.Text = S.EndMustBeAfterStart;
                        validationText.Visibility = Visibility.Visible;
                        args.Cancel = true;
                        return;
                    }

                    validationText.Visibility = Visibility.Collapsed;
                    return;
                }

                // Date part of the picker plus the chosen time; for example, start 10:00 and end
                // 09:30 on the same day fail, and equal times fail too, because the end must be
                // strictly later.
                var startUtc = startDatePicker.Date.Date + startTimePicker.Time;
                var endUtc = endDatePicker.Date.Date + endTimePicker.Time;

                if (endUtc <= startUtc)
                {
                    validationText.Text = S.EndMustBeAfterStart;
                    validationText.Visibility = Visibility.Visible;
                    args.Cancel = true;
                    return;
                }

                validationText.Visibility = Visibility.Collapsed;
            };

            // Run once before showing, so an event that is already all day opens with its time
            // pickers disabled.
            UpdateTimeState();

            var result = await dialog.ShowAsync();
            if (result != ContentDialogResult.Primary) return;

            var title = (titleBox.Text ?? "").Trim();
            // A blank title ends the method here after the dialog has closed, so nothing is
            // written.
            if (string.IsNullOrWhiteSpace(title)) return;

            var startDate = startDatePicker.Date.DateTime;
            var endDate = endDatePicker.Date.DateTime;

            // All-day events run from 00:00:00 on the start date to 23:59:59 on the end date;
            // timed events use the picked hour and minute with zero seconds.
            var start = GreekTime.Create(
                startDate.Year, startDate.Month, startDate.Day,
                allDayToggle.IsOn ? 0 : startTimePicker.Time.Hours,
                allDayToggle.IsOn ? 0 : startTimePicker.Time.Minutes,
                0);

            var end = GreekTime.Create(
                endDate.Year, endDate.Month, endDate.Day,
                allDayToggle.IsOn ? 23 : endTimePicker.Time.Hours,
                allDayToggle.IsOn ? 59 : endTimePicker.Time.Minutes,
                allDayToggle.IsOn ? 59 : 0);

            // Built as a new object rather than by changing ev; reminder, hearing and client-text
            // fields are carried over, the owner is the current session's email, and UpdatedAt is
            // the current time.
            var updated = new CalendarEvent
            {
                RemoteKey = ev.RemoteKey, // preserve the stable cross-device key
                Title = title,
                Description = descBox.Text ?? "",
                AllDay = allDayToggle.IsOn,
                OwnerEmail = _ownerEmail,
                StartUtc = start.ToUniversalTime(),
                EndUtc = end.ToUniversalTime(),
                UpdatedAt = DateTimeOffset.UtcNow,
                ReminderMinutes = ev.ReminderMinutes,
                IsHearing = ev.IsHearing,
                HearingCaseUid = ev.HearingCaseUid,
                HearingCourt = ev.HearingCourt,
                ClientsText = ev.ClientsText
            };

            await _eventsRepo.UpsertAsync(updated);

            // Cases whose next hearing comes from this event are rebuilt only when the event has a
            // key to match on.
            if (_casesRepo != null && !string.IsNullOrWhiteSpace(updated.RemoteKey))
            {
                await _casesRepo.RebuildNextHearingFromCalendarEventAsync(updated.RemoteKey);
                CasesSyncCoordinator.RequestSyncNow(_casesRepo);
            }

            // A sync of this owner's events is requested after every save.
            CalendarEventsSyncCoordinator.RequestSyncNow(_eventsRepo!, _ownerEmail);

            // The reminder is scheduled or updated from the saved values.
            _reminders.ScheduleOrUpdate(updated);

            // Reloading reads the events back, so the list shows the stored values.
            await LoadClientEventsAsync(_clientId);
        }

        /// <summary>
        /// Deletes the event after confirmation, then clears any case next hearing linked to it,
        /// requests sync, cancels its reminder and reloads the list.
        /// </summary>
        private async void EventDelete_Click(object sender, RoutedEventArgs e)
        {
            if (_eventsRepo == null) return;

            // Resolve the event from the row's DataContext.
            if (sender is not FrameworkElement fe) return;
            if (fe.DataContext is not CalendarEvent ev) return;

            var dialog = new ContentDialog
            {
                XamlRoot = this.XamlRoot,
                Title = S.DeleteEventTitle,
                Content = string.Format(S.EventWillBeRemoved, ev.Title),
                PrimaryButtonText = S.Delete,
                CloseButtonText = S.Cancel,
                DefaultButton = ContentDialogButton.Close
            };

            var result = await dialog.ShowAsync();
            if (result != ContentDialogResult.Primary)
                return;

            // The event is deleted by its RemoteKey.
            await _eventsRepo.DeleteAsync(ev.RemoteKey);

            // When the event drives the case's Next Hearing, clear that strip here too.
            if (_casesRepo != null && !string.IsNullOrWhiteSpace(ev.RemoteKey))
            {
                await _casesRepo.ClearNextHearingByCalendarEventIdAsync(ev.RemoteKey);
                CasesSyncCoordinator.RequestSyncNow(_casesRepo);
            }

            CalendarEventsSyncCoordinator.RequestSyncNow(_eventsRepo, _ownerEmail);

            // A reminder can be cancelled only for an event with a key, since the scheduler is
            // addressed by key.
            if (!string.IsNullOrWhiteSpace(ev.RemoteKey))
                _reminders.Cancel(ev.RemoteKey);

            await LoadClientEventsAsync(_clientId);
        }

        /// <summary>
        /// Identifies the three tabs; SetActiveTab and UpdateTabStyles compare against it.
        /// </summary>
        private enum DetailsTab
        {
            Info,
            Cases,
            Events
        }
    }
}
