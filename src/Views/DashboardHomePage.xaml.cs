/*
 * Drives the dashboard home screen: today's calendar events, the first five cases and the first
 * five prototypes, plus a search box that filters cases and prototypes. The constructor subscribes
 * to the static sync-completion events and starts InitAsync, which builds four repositories on one
 * user database, reads the profile email and does the first load. Later reloads come from
 * navigation, typing in the search box, the event dialogs and sync completions, and each one
 * updates reused ObservableCollections in place through ListAnimator.Sync. Row backgrounds
 * alternate by item index and switch to a hover colour while the pointer is over a row.
 */
using System.Linq;

namespace alteNor.Views
{
    public sealed partial class DashboardHomePage : global::Microsoft.UI.Xaml.Controls.Page
    {
        /// <summary>
        /// Returns AppStrings.Instance on each access, and every visible label on the page is read
        /// from it.
        /// </summary>
        private static alteNor.Localization.AppStrings S => alteNor.Localization.AppStrings.Instance;

        /// <summary>
        /// Owned by this page instance; it is handed to the new and edit event dialogs, and the
        /// delete handler uses it to cancel an event's reminder.
        /// </summary>
        private readonly alteNor.Notifications.ReminderScheduler _reminders = new alteNor.Notifications.ReminderScheduler();
        /// <summary>
        /// The four repositories stay null until InitAsync creates them, so the handlers that check
        /// for null do nothing if they run before initialisation.
        /// </summary>
        private alteNor.Data.CasesRepository? _casesRepo;
        private alteNor.Data.PrototypesRepository? _prototypesRepo;
        private alteNor.Data.CalendarEventsRepository? _eventsRepo;
        private alteNor.Data.ClientsRepository? _clientsRepo;
        /// <summary>
        /// Profile email of the signed-in user: it filters today's events and is passed to the
        /// dialogs and the event sync. It stays empty when no profile can be read.
        /// </summary>
        private string _ownerEmail = "";
        /// <summary>
        /// Set only after the first LoadAllAsync finishes, so OnNavigatedTo does not query
        /// repositories that are still being created.
        /// </summary>
        private bool _initialized;

        /// <summary>
        /// Holds the full search result; only the first five items reach the on-screen lists.
        /// </summary>
        private System.Collections.Generic.List<alteNor.Models.Case> _allCases = new();
        private System.Collections.Generic.List<alteNor.Models.Prototype> _allPrototypes = new();

        /// <summary>
        /// Static and shared by every instance: even row indexes get RowDefaultBrush, odd ones
        /// RowAlternateBrush, and a row under the pointer gets RowHoverBrush.
        /// </summary>
        private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush RowAlternateBrush =
            new(Windows.UI.Color.FromArgb(0xFF, 0xF7, 0xF9, 0xFC));
        private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush RowDefaultBrush =
            new(Windows.UI.Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF));
        private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush RowHoverBrush =
            new(Windows.UI.Color.FromArgb(0xFF, 0xEA, 0xF1, 0xFB));
        public DashboardHomePage()
        {
            // Must run before ApplyLanguage and the subscriptions below, because they touch named
            // elements that InitializeComponent creates.
            InitializeComponent();
            ApplyLanguage();

            CasesList.ContainerContentChanging += CasesList_ContainerContentChanging;
            PrototypesList.ContainerContentChanging += PrototypesList_ContainerContentChanging;

            // The sync events are static. Removing the handler before adding it keeps this
            // instance from being subscribed twice, and the Unloaded handler removes it again so
            // the coordinator stops calling into a page that is gone.
            Helpers.SamplesSyncCoordinator.OnSyncCompleted -= SamplesSyncCoordinator_OnSyncCompleted;
            Helpers.SamplesSyncCoordinator.OnSyncCompleted += SamplesSyncCoordinator_OnSyncCompleted;
            Helpers.CalendarEventsSyncCoordinator.OnSyncCompleted -= CalendarEventsSyncCoordinator_OnSyncCompleted;
            Helpers.CalendarEventsSyncCoordinator.OnSyncCompleted += CalendarEventsSyncCoordinator_OnSyncCompleted;
            Unloaded += DashboardHomePage_Unloaded;
            // Fire-and-forget: the constructor does not wait, and an exception thrown inside
            // InitAsync is not observed here.
            _ = InitAsync();
        }

        private void DashboardHomePage_Unloaded(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            Helpers.SamplesSyncCoordinator.OnSyncCompleted -= SamplesSyncCoordinator_OnSyncCompleted;
            Helpers.CalendarEventsSyncCoordinator.OnSyncCompleted -= CalendarEventsSyncCoordinator_OnSyncCompleted;
            Unloaded -= DashboardHomePage_Unloaded;
        }

        private void SamplesSyncCoordinator_OnSyncCompleted()
        {
            // The coordinator may raise the event off the UI thread, so the reload is queued on
            // this page's DispatcherQueue. It reuses the current search text so a background sync
            // does not drop the user's filter. If DispatcherQueue is null, nothing runs.
            DispatcherQueue?.TryEnqueue(async () =>
            {
                var search = SearchBox.Text?.Trim();
                await LoadCasesAndPrototypesAsync(string.IsNullOrWhiteSpace(search) ? null : search);
            });
        }

        private void CalendarEventsSyncCoordinator_OnSyncCompleted()
        {
            // Same marshalling as the samples handler; only the events panel is refreshed.
            DispatcherQueue?.TryEnqueue(async () =>
            {
                await LoadEventsAsync();
            });
        }

        private void ApplyLanguage()
        {
            CalendarTitleText.Text = S.MenuCalendar;
            NoEventsText.Text = S.NoEventsToday;
            OpenCalendarText.Text = S.OpenCalendar;
            AddNewEventText.Text = S.NewEvent;
            SearchBox.PlaceholderText = S.SearchCasesOrPrototypes;
            LatestCasesTitle.Text = S.LatestCases;
            ViewAllCasesText.Text = S.ViewAll;
            NoCasesText.Text = S.NoCasesFound;
            LatestSamplesTitle.Text = S.LatestSamples;
            ViewAllSamplesText.Text = S.ViewAll;
            NoSamplesText.Text = S.NoSamplesFound;
        }

        private void OpenBtn_Loaded(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // Only the first TextBlock inside the button's StackPanel gets the localized text.
            // Buttons with any other content are left unchanged.
            if (sender is Microsoft.UI.Xaml.Controls.Button btn && btn.Content is Microsoft.UI.Xaml.Controls.StackPanel panel)
            {
                foreach (var child in panel.Children)
                {
                    if (child is Microsoft.UI.Xaml.Controls.TextBlock tb)
                    {
                        tb.Text = S.Open;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// All four repositories open the same database path, and each InitializeAsync is awaited
        /// in turn before any query runs.
        /// </summary>
        private async System.Threading.Tasks.Task InitAsync()
        {
            var dbPath = alteNor.Helpers.UserDatabase.GetPath();
            _clientsRepo = new alteNor.Data.ClientsRepository(dbPath);
            _casesRepo = new alteNor.Data.CasesRepository(dbPath);
            _prototypesRepo = new alteNor.Data.PrototypesRepository(dbPath);
            _eventsRepo = new alteNor.Data.CalendarEventsRepository(dbPath);

            await _clientsRepo.InitializeAsync();
            await _casesRepo.InitializeAsync();
            await _prototypesRepo.InitializeAsync();
            await _eventsRepo.InitializeAsync();

            // A failed profile read is swallowed and the email stays empty, which makes
            // LoadEventsAsync show the empty-events state.
            try
            {
                var profile = await Helpers.SecureSessionStore.GetProfileAsync();
                _ownerEmail = (profile?.Email ?? "").Trim();
            }
            catch
            {
                _ownerEmail = "";
            }

            await LoadAllAsync();
            _initialized = true;
        }

        /// <summary>
        /// async void override: exceptions from LoadAllAsync propagate to the dispatcher instead of
        /// to a caller. Before initialisation completes it does nothing, because InitAsync performs
        /// the first load itself.
        /// </summary>
        protected override async void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            if (_initialized)
                await LoadAllAsync();
        }

        /// <summary>
        /// Events load first, then cases and prototypes with no filter, whatever text is in the
        /// search box.
        /// </summary>
        private async System.Threading.Tasks.Task LoadAllAsync()
        {
            await LoadEventsAsync();
            await LoadCasesAndPrototypesAsync(null);
        }

        private async System.Threading.Tasks.Task LoadEventsAsync()
        {
            if (_eventsRepo == null) return;

            // Show today's date header
            var now = alteNor.Helpers.GreekTime.Now;
            // Prints the weekday name, the month name and the day without a leading zero, using
            // the application's culture rather than the system's.
            TodayDateText.Text = now.ToString("dddd, MMMM d", alteNor.Localization.AppStrings.Culture);

            string ownerEmail = "";
            // The profile is read again on every load and stored in _ownerEmail, so the field
            // follows whichever account the session store currently returns.
            try
            {
                var profile = await Helpers.SecureSessionStore.GetProfileAsync();
                ownerEmail = profile?.Email ?? "";
            }
            catch { }

            _ownerEmail = ownerEmail;
            // Without an email no query runs. The old list items stay in the collection but are
            // hidden behind the empty panel.
            if (string.IsNullOrWhiteSpace(ownerEmail))
            {
                NoEventsPanel.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
                EventsList.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
                return;
            }

            // Covers the half-open range from the start of today to the start of tomorrow, as
            // given by GreekTime.
            var dayStart = alteNor.Helpers.GreekTime.Today;
            var dayEnd = dayStart.AddDays(1);

            var events = await _eventsRepo.GetRangeAsync(dayStart, dayEnd, ownerEmail);
            // One batch lookup returns the clients for all events, keyed by RemoteKey, instead of
            // one query per event.
            var clientsByRemote = await _eventsRepo.GetClientsForEventsAsync(events.Select(x => x.RemoteKey));
            foreach (var ev in events)
            {
                // Converts the times in place on the loaded event objects before they are
                // displayed.
                ev.StartUtc = alteNor.Helpers.GreekTime.Convert(ev.StartUtc);
                ev.EndUtc = alteNor.Helpers.GreekTime.Convert(ev.EndUtc);

                if (clientsByRemote.TryGetValue(ev.RemoteKey, out var clients) && clients != null)
                {
                    ev.ClientIds = clients.Select(c => c.Id).ToList();
                    // One client per line in "LastName FirstName" form. Trim drops the joining
                    // space when a part is empty, so LastName "Nikou" with FirstName "" gives
                    // "Nikou".
                    ev.ClientsText = string.Join("\n", clients.Select(c => (c.LastName + " " + c.FirstName).Trim()));
                }
                else
                {
                    // Events with no client entry, or a null list, get an empty id list and empty
                    // text rather than keeping earlier values.
                    ev.ClientIds = new System.Collections.Generic.List<int>();
                    ev.ClientsText = "";
                }
            }

            // An event shows as a hearing if it is flagged so itself or if some case's next
            // hearing points at its RemoteKey (ordinal match). Without a cases repository the set
            // is empty and only the event's own flag counts.
            var eventIdsWithNextHearing = _casesRepo != null
                ? await _casesRepo.GetNextHearingCalendarEventIdsAsync()
                : new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
            foreach (var ev in events)
                ev.DisplayIsHearing = ev.IsHearing || eventIdsWithNextHearing.Contains(ev.RemoteKey);

            if (events.Count == 0)
            {
                NoEventsPanel.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
                EventsList.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            }
            else
            {
                NoEventsPanel.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
                EventsList.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
                // The existing collection is reused so Sync can change it in place; the first load
                // creates and attaches it.
                var eventsCollection = EventsList.ItemsSource as System.Collections.ObjectModel.ObservableCollection<alteNor.Models.CalendarEvent>;
                if (eventsCollection == null)
                {
                    eventsCollection = new System.Collections.ObjectModel.ObservableCollection<alteNor.Models.CalendarEvent>();
                    EventsList.ItemsSource = eventsCollection;
                }
                // Sync is given a key test on RemoteKey and a content test on UpdatedAt and
                // SyncStatus.
                alteNor.Helpers.ListAnimator.Sync(eventsCollection, events,
                    (a, b) => a.RemoteKey == b.RemoteKey,
                    (a, b) => a.UpdatedAt == b.UpdatedAt && a.SyncStatus == b.SyncStatus);
            }
        }

        /// <summary>
        /// A null search means no filter. Both full result lists are replaced on every call.
        /// </summary>
        private async System.Threading.Tasks.Task LoadCasesAndPrototypesAsync(string? search)
        {
            if (_casesRepo == null || _prototypesRepo == null) return;

            _allCases = await _casesRepo.SearchAsync(search);
            _allPrototypes = await _prototypesRepo.SearchAsync(search);

            // The order comes from SearchAsync. With 12 matching cases, 5 are shown and the badge
            // reads LastXCases(5); with 3 matches, 3 are shown and the badge uses 3.
            var topCases = _allCases.Take(5).ToList();
            var topPrototypes = _allPrototypes.Take(5).ToList();
            var casesCollection = CasesList.ItemsSource as System.Collections.ObjectModel.ObservableCollection<alteNor.Models.Case>;
            if (casesCollection == null)
            {
                casesCollection = new System.Collections.ObjectModel.ObservableCollection<alteNor.Models.Case>();
                CasesList.ItemsSource = casesCollection;
            }
            // For cases the content test compares UpdatedAt only; prototypes below also compare
            // SyncStatus.
            alteNor.Helpers.ListAnimator.Sync(casesCollection, topCases,
                (a, b) => a.Id == b.Id,
                (a, b) => a.UpdatedAt == b.UpdatedAt);
            // The empty panel and the list are exact opposites, so one of the two is visible.
            NoCasesPanel.Visibility = topCases.Count == 0 ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
            CasesList.Visibility = topCases.Count > 0 ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;

            // The badge is hidden when nothing matches, so no count of zero is shown.
            if (topCases.Count > 0)
            {
                CaseCountBadge.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
                CaseCountText.Text = S.LastXCases(topCases.Count);
            }
            else
            {
                CaseCountBadge.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            }

            var protosCollection = PrototypesList.ItemsSource as System.Collections.ObjectModel.ObservableCollection<alteNor.Models.Prototype>;
            if (protosCollection == null)
            {
                protosCollection = new System.Collections.ObjectModel.ObservableCollection<alteNor.Models.Prototype>();
                PrototypesList.ItemsSource = protosCollection;
            }
            alteNor.Helpers.ListAnimator.Sync(protosCollection, topPrototypes,
                (a, b) => a.Id == b.Id,
                (a, b) => a.UpdatedAt == b.UpdatedAt && a.SyncStatus == b.SyncStatus);
            NoPrototypesPanel.Visibility = topPrototypes.Count == 0 ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
            PrototypesList.Visibility = topPrototypes.Count > 0 ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;

            if (topPrototypes.Count > 0)
            {
                PrototypeCountBadge.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
                PrototypeCountText.Text = S.LastXSamples(topPrototypes.Count);
            }
            else
            {
                PrototypeCountBadge.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Runs a full search on every text change. Text that is only whitespace is sent as null,
        /// which shows the unfiltered lists.
        /// </summary>
        private async void SearchBox_TextChanged(object sender, Microsoft.UI.Xaml.Controls.TextChangedEventArgs e)
        {
            var q = SearchBox.Text?.Trim();
            await LoadCasesAndPrototypesAsync(string.IsNullOrWhiteSpace(q) ? null : q);
        }

        private void ViewAllCases_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // The menu name must be one that NavigateParentMenu's host page or its fallback switch
            // recognises.
            NavigateParentMenu("Cases");
        }

        private void ViewAllPrototypes_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            NavigateParentMenu("Samples");
        }

        private void GoToCalendar_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            NavigateParentMenu("Calendar");
        }

        private async void AddNewEvent_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            if (_eventsRepo == null || _clientsRepo == null) return;

            // New events default to the current GreekTime moment. The callback given to the dialog
            // helper requests an event sync and then reloads today's list.
            await Helpers.CalendarEventDialogs.ShowNewAsync(
                this.XamlRoot,
                _eventsRepo,
                _clientsRepo,
                _reminders,
                _ownerEmail,
                Helpers.GreekTime.Now,
                async () =>
                {
                    Helpers.CalendarEventsSyncCoordinator.RequestSyncNow(_eventsRepo, _ownerEmail);
                    await LoadEventsAsync();
                });
        }

        private void OpenCase_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            // The button's DataContext is the row item it belongs to, so the clicked case comes
            // from there.
            if (sender is not Microsoft.UI.Xaml.FrameworkElement fe) return;
            if (fe.DataContext is not alteNor.Models.Case c) return;
            // Navigates this page's own Frame, passing only the case id to CaseDetailsPage.
            Frame.Navigate(typeof(CaseDetailsPage), c.Id);
        }

        private void OpenPrototype_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            if (sender is not Microsoft.UI.Xaml.FrameworkElement fe) return;
            if (fe.DataContext is not alteNor.Models.Prototype p) return;
            Frame.Navigate(typeof(PrototypeEditPage), p.Id);
        }

        private void CasesList_ItemClick(object sender, Microsoft.UI.Xaml.Controls.ItemClickEventArgs e)
        {
            // Covers clicks on the list row itself; OpenCase_Click covers the button inside the
            // row.
            if (e.ClickedItem is not alteNor.Models.Case c) return;
            Frame.Navigate(typeof(CaseDetailsPage), c.Id);
        }

        private void PrototypesList_ItemClick(object sender, Microsoft.UI.Xaml.Controls.ItemClickEventArgs e)
        {
            if (e.ClickedItem is not alteNor.Models.Prototype p) return;
            Frame.Navigate(typeof(PrototypeEditPage), p.Id);
        }

        private async void EditEvent_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            if (_eventsRepo == null || _clientsRepo == null) return;
            if (sender is not Microsoft.UI.Xaml.FrameworkElement fe) return;
            if (fe.DataContext is not alteNor.Models.CalendarEvent ev) return;

            // The callback for saved edits first rebuilds the next hearing of cases linked to this
            // event and requests a case sync, then requests an event sync and reloads. Updating
            // the cases before the sync request lets that sync include the change.
            await Helpers.CalendarEventDialogs.ShowEditAsync(
                this.XamlRoot,
                _eventsRepo,
                _clientsRepo,
                _reminders,
                _ownerEmail,
                ev,
                async () =>
                {
                    if (_casesRepo != null && !string.IsNullOrWhiteSpace(ev.RemoteKey))
                    {
                        await _casesRepo.RebuildNextHearingFromCalendarEventAsync(ev.RemoteKey);
                        Helpers.CasesSyncCoordinator.RequestSyncNow(_casesRepo);
                    }

                    Helpers.CalendarEventsSyncCoordinator.RequestSyncNow(_eventsRepo, _ownerEmail);
                    await LoadEventsAsync();
                });
        }

        private async void DeleteEvent_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            if (_eventsRepo == null) return;
            if (sender is not Microsoft.UI.Xaml.FrameworkElement fe) return;
            if (fe.DataContext is not alteNor.Models.CalendarEvent ev) return;

            // The default button is Cancel, so pressing Enter does not delete anything.
            var confirm = new Microsoft.UI.Xaml.Controls.ContentDialog
            {
                XamlRoot = this.XamlRoot,
                Title = S.DeleteEventTitle,
                Content = string.Format(S.EventWillBeRemoved, ev.Title),
                PrimaryButtonText = S.Delete,
                CloseButtonText = S.Cancel,
                DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Close
            };
            var r = await confirm.ShowAsync();
            // Closing or cancelling the dialog, or any result other than Primary, leaves the event
            // untouched.
            if (r != Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary) return;

            // The local delete happens first. The follow-up steps clear case links, request syncs
            // for cases and events, and cancel the reminder, so nothing keeps pointing at the
            // removed event.
            await _eventsRepo.DeleteAsync(ev.RemoteKey);

            if (_casesRepo != null && !string.IsNullOrWhiteSpace(ev.RemoteKey))
            {
                await _casesRepo.ClearNextHearingByCalendarEventIdAsync(ev.RemoteKey);
                Helpers.CasesSyncCoordinator.RequestSyncNow(_casesRepo);
            }

            Helpers.CalendarEventsSyncCoordinator.RequestSyncNow(_eventsRepo, _ownerEmail);
            // Events without a RemoteKey skip the reminder cancel and the case cleanup above.
            if (!string.IsNullOrWhiteSpace(ev.RemoteKey))
                _reminders.Cancel(ev.RemoteKey);
            await LoadEventsAsync();
        }

        private void NavigateParentMenu(string menuName)
        {
            NavigateParentMenu(menuName, null);
        }

        private void NavigateParentMenu(string menuName, object? parameter)
        {
            // Walks the logical Parent chain up from this page's Frame. The first DashboardPage
            // found handles the menu change, so the shell's menu selection follows the navigation.
            var parent = Frame.Parent as Microsoft.UI.Xaml.FrameworkElement;
            while (parent != null)
            {
                if (parent is DashboardPage dp)
                {
                    dp.NavigateToMenu(menuName, parameter);
                    return;
                }
                parent = parent.Parent as Microsoft.UI.Xaml.FrameworkElement;
            }
            // Fallback
            switch (menuName)
            {
                case "Cases": Frame.Navigate(typeof(CasesPage)); break;
                case "Samples": Frame.Navigate(typeof(PrototypesPage)); break;
                case "Calendar": Frame.Navigate(typeof(CalendarPage), parameter); break;
            }
        }

        // --- Zebra striping & hover for ListView rows ---
        private void CasesList_ContainerContentChanging(
            Microsoft.UI.Xaml.Controls.ListViewBase sender,
            Microsoft.UI.Xaml.Controls.ContainerContentChangingEventArgs args)
        {
            // Containers queued for recycling are skipped; only containers about to show an item
            // are painted.
            if (args.InRecycleQueue)
                return;

            // Paints by item index: index 0 gets the default brush, index 1 the alternate brush,
            // index 2 the default again, and so on. Only a Border at the template root is painted.
            if (args.ItemContainer?.ContentTemplateRoot is Microsoft.UI.Xaml.Controls.Border row)
                row.Background = args.ItemIndex % 2 == 1 ? RowAlternateBrush : RowDefaultBrush;
        }

        private void PrototypesList_ContainerContentChanging(
            Microsoft.UI.Xaml.Controls.ListViewBase sender,
            Microsoft.UI.Xaml.Controls.ContainerContentChangingEventArgs args)
        {
            if (args.InRecycleQueue)
                return;

            if (args.ItemContainer?.ContentTemplateRoot is Microsoft.UI.Xaml.Controls.Border row)
                row.Background = args.ItemIndex % 2 == 1 ? RowAlternateBrush : RowDefaultBrush;
        }

        /// <summary>
        /// Recomputes the stripe when the row's Border loads, using the index it has in the list at
        /// that moment.
        /// </summary>
        private void CaseRowRoot_Loaded(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            if (sender is Microsoft.UI.Xaml.Controls.Border row)
                ApplyCaseZebra(row);
        }

        private void CaseRowRoot_PointerEntered(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            if (sender is Microsoft.UI.Xaml.Controls.Border row)
                row.Background = RowHoverBrush;
        }

        /// <summary>
        /// Restores the stripe from the row's current index instead of a saved colour, so a row
        /// that moved while hovered still gets the right brush.
        /// </summary>
        private void CaseRowRoot_PointerExited(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            if (sender is Microsoft.UI.Xaml.Controls.Border row)
                ApplyCaseZebra(row);
        }

        private void ProtoRowRoot_Loaded(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            if (sender is Microsoft.UI.Xaml.Controls.Border row)
                ApplyProtoZebra(row);
        }

        private void ProtoRowRoot_PointerEntered(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            if (sender is Microsoft.UI.Xaml.Controls.Border row)
                row.Background = RowHoverBrush;
        }

        private void ProtoRowRoot_PointerExited(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        {
            if (sender is Microsoft.UI.Xaml.Controls.Border row)
                ApplyProtoZebra(row);
        }

        private void ApplyCaseZebra(Microsoft.UI.Xaml.Controls.Border row)
        {
            row.Background = GetZebraBrush(CasesList, row);
        }

        private void ApplyProtoZebra(Microsoft.UI.Xaml.Controls.Border row)
        {
            row.Background = GetZebraBrush(PrototypesList, row);
        }

        /// <summary>
        /// Finds the ListViewItem that holds the row, then asks the list for that item's index. A
        /// missing container, an exception or a negative index (container not in this list) all
        /// fall back to the default brush.
        /// </summary>
        private Microsoft.UI.Xaml.Media.Brush GetZebraBrush(Microsoft.UI.Xaml.Controls.ListView list, Microsoft.UI.Xaml.Controls.Border row)
        {
            if (list == null) return RowDefaultBrush;
            var container = FindAncestor<Microsoft.UI.Xaml.Controls.ListViewItem>(row);
            if (container == null) return RowDefaultBrush;
            int index;
            try { index = ((Microsoft.UI.Xaml.Controls.ItemsControl)list).IndexFromContainer(container); }
            catch { return RowDefaultBrush; }
            if (index < 0) return RowDefaultBrush;
            return index % 2 == 1 ? RowAlternateBrush : RowDefaultBrush;
        }

        /// <summary>
        /// The search starts at the parent of start, so start itself is never returned, and it
        /// returns null when no ancestor of type T exists up to the visual root.
        /// </summary>
        private static T? FindAncestor<T>(Microsoft.UI.Xaml.DependencyObject start) where T : Microsoft.UI.Xaml.DependencyObject
        {
            var parent = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(start);
            while (parent != null)
            {
                if (parent is T typed)
                    return typed;
                parent = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(parent);
            }
            return null;
        }
    }
}
