/*
 * Shows a calendar page with a week time grid, a month grid and a list of the selected day's
 * events, all in Greek time. InitAsync opens the events, clients, cases and holidays repositories
 * on the user database, reads the signed-in email, starts in week view and requests a background
 * sync. Sync completion, holiday refreshes and dialog callbacks all run the same pair of steps:
 * rebuild the visible grid, then reload the day list. Navigation buttons and tab switches change
 * the shared fields (visible month, visible week start, selected day, view flag) before
 * rebuilding. Grid builds are async and guarded by version counters, so a newer build supersedes
 * an older one still in flight.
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
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace alteNor.Views
{
    public sealed partial class CalendarPage : Page
    {
        /// <summary>
        /// Shorthand for the shared localized-string instance, used by static helpers such as
        /// BuildReminderCombo as well as by instance code.
        /// </summary>
        private static AppStrings S => AppStrings.Instance;

        /// <summary>
        /// Item type bound to the reminder combo box: Label is shown through DisplayMemberPath and
        /// Minutes is the value through SelectedValuePath, so these property names must stay in
        /// step with those strings.
        /// </summary>
        private sealed class ReminderOption
        {
            public int Minutes { get; set; }
            public string Label { get; set; } = "";
        }

        /// <summary>
        /// Placement of one timed event in the week grid. ClusterStartMin and ClusterEndMin are
        /// minutes from local midnight that bound the group of overlapping events it belongs to.
        /// Column is its zero-based lane inside that group and TotalColumns is the group's lane
        /// count.
        /// </summary>
        private readonly struct WeekEventLayout
        {
            public WeekEventLayout(double clusterStartMin, double clusterEndMin, int column, int totalColumns)
            {
                ClusterStartMin = clusterStartMin;
                ClusterEndMin = clusterEndMin;
                Column = column;
                TotalColumns = totalColumns;
            }

            public double ClusterStartMin { get; }
            public double ClusterEndMin { get; }
            public int Column { get; }
            public int TotalColumns { get; }
        }

        /// <summary>
        /// Day models for the visible month or week; BuildMonthGrid and BuildWeekGrid clear and
        /// refill it, and SelectDayAsync flips IsSelected in place.
        /// </summary>
        public List<CalendarDayCell> DayCells { get; } = new();

        /// <summary>
        /// Reminder scheduler handed to the create and edit dialogs; DeleteEvent_Click also uses it
        /// to cancel an event's reminder by its RemoteKey.
        /// </summary>
        private readonly ReminderScheduler _reminders = new();
        /// <summary>
        /// Repositories stay null until InitAsync creates them, so every handler that touches one
        /// checks for null first and does nothing before initialization has reached that point.
        /// </summary>
        private CalendarEventsRepository? _eventsRepo;
        private ClientsRepository? _clientsRepo;
        private CasesRepository? _casesRepo;
       private GreekHolidaysRepository? _holidaysRepo;

        /// <summary>
        /// Only the Year and Month of this value are read when building the month grid, so any
        /// instant inside the month will do.
        /// </summary>
        private DateTimeOffset _visibleMonth = GreekTime.Now;
        private DateTimeOffset _selectedDayLocal = GreekTime.Today;
        private string _email = "";
        /// <summary>
        /// Chooses which grid the shared refresh paths rebuild; InitAsync sets it to true, so the
        /// page opens in week view.
        /// </summary>
        private bool _isWeekView = false;
        /// <summary>
        /// Monday at start of day of the visible week, set only through GetMondayOfWeek or by
        /// adding whole weeks.
        /// </summary>
        private DateTimeOffset _visibleWeekStart;

        /// <summary>
        /// Pixels per hour row in the week grid. At 60, one minute maps to one pixel, which is why
        /// minute counts are used directly as vertical offsets.
        /// </summary>
        private const double HourRowHeight = 60.0;
        /// <summary>
        /// Number of event bars drawn in a month cell before the rest collapse into a "+N more"
        /// line.
        /// </summary>
        private const int MaxVisibleEvents = 3;

        /// <summary>
        /// Holds the running InitAsync so that a "new" navigation can wait for the repositories
        /// before opening the dialog.
        /// </summary>
        private Task _initTask = Task.CompletedTask;
        /// <summary>
        /// Build counters: each grid build takes the next number and, after every await, stops if a
        /// newer build has started. This keeps overlapping refreshes from adding two sets of
        /// elements to the same grid.
        /// </summary>
        private int _weekBuildVersion;
        private int _monthBuildVersion;

        public CalendarPage()
        {
            InitializeComponent();
            ApplyLanguage();
            // Starts initialization without awaiting it, since a constructor cannot await; the
            // task is kept in _initTask.
            _initTask = InitAsync();
        }

        /// <summary>
        /// Localizes the fixed header controls. Templated buttons and labels are created per item,
        /// so their own Loaded handlers localize them instead.
        /// </summary>
        private void ApplyLanguage()
        {
            TodayButton.Content = S.TodayBtn;
            NewEventButtonText.Text = S.NewEvent;
            MonthTabButton.Content = S.MonthTab;
            WeekTabButton.Content = S.WeekTab;
            DayMon.Text = S.Mon; DayTue.Text = S.Tue; DayWed.Text = S.Wed;
            DayThu.Text = S.Thu; DayFri.Text = S.Fri; DaySat.Text = S.Sat; DaySun.Text = S.Sun;
        }

        /// <summary>
        /// Runs for each Edit button created by the event list template and gives it the localized
        /// caption when it loads.
        /// </summary>
        private void EditBtn_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is Button b) b.Content = S.Edit;
        }

        private void DeleteBtn_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is Button b) b.Content = S.Delete;
        }

        /// <summary>
        /// Same pattern for the clients label inside the event template.
        /// </summary>
        private void ClientsLabel_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is TextBlock tb) tb.Text = S.ClientsLabel;
        }

        private async void Page_Loaded(object sender, RoutedEventArgs e)
        {
            await Task.Yield();
        }

        /// <summary>
        /// Opens all four repositories on the same database file and initializes each one before
        /// any query runs, then loads the profile email that scopes every event query.
        /// </summary>
        private async Task InitAsync()
        {
            var dbPath = UserDatabase.GetPath();

            _eventsRepo = new CalendarEventsRepository(dbPath);
            await _eventsRepo.InitializeAsync();

            _clientsRepo = new ClientsRepository(dbPath);
            await _clientsRepo.InitializeAsync();

            _casesRepo = new CasesRepository(dbPath);
            await _casesRepo.InitializeAsync();
            _holidaysRepo = new GreekHolidaysRepository(dbPath);
            await _holidaysRepo.InitializeAsync();

            var profile = await SecureSessionStore.GetProfileAsync();
            // A missing profile leaves the email empty; event queries and RefreshMonthCountsAsync
            // then skip loading events.
            _email = (profile?.Email ?? "").Trim();

            _selectedDayLocal = GreekTime.Today;
            _visibleMonth = GreekTime.Now;
            // Starts with today selected, and with the month and the week containing today as the
            // visible periods.
            _visibleWeekStart = GetMondayOfWeek(GreekTime.Now);

            // The view flag, day models and card visibility are set synchronously, so the correct
            // tab shows before any data is loaded.
            _isWeekView = true;
            BuildWeekGrid();
            MonthCard.Visibility = Visibility.Collapsed;
            WeekCard.Visibility = Visibility.Visible;
            UpdateTabStyles();

            // Yields once so the page can render before the async grid build and list load run.
            await Task.Yield();
            await BuildWeekTimeGridAsync();
            await LoadSelectedDayEventsAsync();
            // Removing the handler before adding it keeps a single subscription even if this code
            // runs again for the same page.
            CalendarEventsSyncCoordinator.OnSyncCompleted -= CalendarEventsSyncCoordinator_OnSyncCompleted;
            CalendarEventsSyncCoordinator.OnSyncCompleted += CalendarEventsSyncCoordinator_OnSyncCompleted;
            // Asks the coordinator to sync now; its completion arrives through OnSyncCompleted and
            // triggers another redraw.
            CalendarEventsSyncCoordinator.RequestSyncNow(_eventsRepo, _email);
            // The holiday refresh runs in the background, so InitAsync does not wait for the
            // network.
            _ = RefreshGreekHolidaysAsync();
        }

        /// <summary>
        /// Refreshes the cached holidays from the remote service, then redraws the grid and the day
        /// list. Any failure, including a failed redraw, is swallowed and the cached holidays stay
        /// in use.
        /// </summary>
        private async Task RefreshGreekHolidaysAsync()
        {
            if (_holidaysRepo == null) return;

            try
            {
                // ConfigureAwait(false) lets the continuation run off the UI thread, which is why
                // the redraw goes back through RunOnUIAsync.
                await GreekHolidaysApiClient
                    .RefreshAsync(_holidaysRepo)
                    .ConfigureAwait(false);

                await RunOnUIAsync(async () =>
                {
                    await RefreshMonthCountsAsync();
                    await LoadSelectedDayEventsAsync();
                });
            }
            catch
            {
                // If offline, keep cached holidays.
            }
        }

        /// <summary>
        /// A string parameter "new", in any letter case, opens the new-event dialog once the page
        /// is ready.
        /// </summary>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            if (e.Parameter is string p && string.Equals(p, "new", StringComparison.OrdinalIgnoreCase))
            {
                // Queued at low priority so the page finishes loading first.
                DispatcherQueue?.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, async () =>
                {
                    // WhenAny completes when initialization does but does not rethrow its
                    // exception, so the dialog is still attempted after a failed init. New_Click
                    // then returns early if the repositories are still null.
                    await Task.WhenAny(_initTask);
                    New_Click(this, new RoutedEventArgs());
                });
            }
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            // The coordinator event is reached through its type and outlives the page; removing
            // the handler stops it from holding this page and redrawing it after navigation away.
            CalendarEventsSyncCoordinator.OnSyncCompleted -= CalendarEventsSyncCoordinator_OnSyncCompleted;
        }

        /// <summary>
        /// Marshals the redraw through RunOnUIAsync so it runs on this page's dispatcher, whatever
        /// thread raised the event; the returned task is discarded.
        /// </summary>
        private void CalendarEventsSyncCoordinator_OnSyncCompleted()
        {
            _ = RunOnUIAsync(async () =>
            {
                await RefreshMonthCountsAsync();
                await LoadSelectedDayEventsAsync();
            });
        }

        /// <summary>
        /// Builds a small round badge showing the event's sync state: a warm palette and one glyph
        /// when NeedsSync is true, a green palette and another glyph otherwise, with the event's
        /// own tooltip text. size sets the circle diameter and glyphSize the icon font size.
        /// </summary>
        private static Grid CreateSyncStatusBadge(CalendarEvent ev, double size = 18, double glyphSize = 9)
        {
            var badge = new Grid
            {
                Width = size,
                Height = size,
                VerticalAlignment = VerticalAlignment.Center
            };

            var pill = new Border
            {
                CornerRadius = new CornerRadius(size / 2),
                Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(
                    ev.NeedsSync
                        ? Windows.UI.Color.FromArgb(255, 255, 251, 235)
                        : Windows.UI.Color.FromArgb(255, 236, 253, 245))
            };

            var icon = new FontIcon
            {
                Glyph = ev.NeedsSync ? "\uE895" : "\uE73E",
                FontSize = glyphSize,
                Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(
                    ev.NeedsSync
                        ? Windows.UI.Color.FromArgb(255, 217, 119, 6)
                        : Windows.UI.Color.FromArgb(255, 22, 163, 74)),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            pill.Child = icon;
            badge.Children.Add(pill);
            ToolTipService.SetToolTip(badge, ev.SyncIconTooltip);
            return badge;
        }

        /// <summary>
        /// Runs an async action on this page's dispatcher and returns a task that completes when
        /// the action finishes, or faults with the action's exception. If there is no dispatcher or
        /// enqueueing fails, the action is not run and the returned task is already complete.
        /// </summary>
        private Task RunOnUIAsync(Func<Task> action)
        {
            var tcs = new TaskCompletionSource<bool>();
            var queue = DispatcherQueue;

            if (queue != null)
            {
                if (queue.TryEnqueue(async () =>
                {
                    try
                    {
                        await action();
                        tcs.TrySetResult(true);
                    }
                    catch (Exception ex) { tcs.TrySetException(ex); }
                }))
                {
                    return tcs.Task;
                }
            }
            tcs.TrySetResult(true);
            return tcs.Task;
        }

        /// <summary>
        /// Builds the reminder picker. Minutes -1 means no reminder, 0 means at the start time, and
        /// positive values are minutes before the start, up to 1440 for one day; selectedMinutes
        /// preselects the option with that value.
        /// </summary>
        private static ComboBox BuildReminderCombo(int selectedMinutes)
        {
            var options = new List<ReminderOption>
            {
                new ReminderOption { Label = S.ReminderNone,    Minutes = -1   },
                new ReminderOption { Label = S.ReminderAtStart, Minutes = 0    },
                new ReminderOption { Label = S.Reminder5Min,    Minutes = 5    },
                new ReminderOption { Label = S.Reminder10Min,   Minutes = 10   },
                new ReminderOption { Label = S.Reminder15Min,   Minutes = 15   },
                new ReminderOption { Label = S.Reminder30Min,   Minutes = 30   },
                new ReminderOption { Label = S.Reminder1Hour,   Minutes = 60   },
                new ReminderOption { Label = S.Reminder1Day,    Minutes = 1440 },
            };

            var combo = new ComboBox
            {
                Header = S.Reminder,
                ItemsSource = options,
                DisplayMemberPath = "Label",
                SelectedValuePath = "Minutes",
                SelectedValue = selectedMinutes
            };

            return combo;
        }

        /// <summary>
        /// Opens the edit dialog for the event bound to the clicked element. Holidays are built
        /// from the holiday table and are ignored here, and the callback passed to the dialog
        /// redraws the grid and the day list.
        /// </summary>
        private async void EditEvent_Click(object sender, RoutedEventArgs e)
        {
            if (_eventsRepo == null) return;
            if (_clientsRepo == null) return;

            CalendarEvent? ev = null;
            if (sender is FrameworkElement fe) ev = fe.DataContext as CalendarEvent;
            if (ev == null) return;
            if (ev.IsHoliday) return;

            await CalendarEventDialogs.ShowEditAsync(
                this.XamlRoot,
                _eventsRepo,
                _clientsRepo,
                _reminders,
                _email,
                ev,
                async () =>
                {
                    await RefreshMonthCountsAsync();
                    await LoadSelectedDayEventsAsync();
                });
        }


        /* ────────────────────────  BUILD / REFRESH  ──────────────────────── */

        private void BuildMonthGrid()
        {
            // Fills DayCells for a Monday-first grid covering whole weeks around the visible
            // month; the drawn month view itself comes from BuildMonthGridAsync.
            DayCells.Clear();

            var monthFirst = GreekTime.Create(_visibleMonth.Year, _visibleMonth.Month, 1, 0, 0, 0);
            var monthLast = monthFirst.AddMonths(1).AddDays(-1);

            // Converts the Sunday=0 weekday numbering to Monday=0. A month starting on Wednesday
            // (3) gives 2, so the grid starts two days earlier on Monday; a Sunday (0) gives 6.
            int firstWeekday = ((int)monthFirst.DayOfWeek + 6) % 7; // Mon=0
            var gridStart = monthFirst.AddDays(-firstWeekday);

            int lastWeekday = ((int)monthLast.DayOfWeek + 6) % 7;
            // Extends the last week to its Sunday, so totalDays is always a multiple of seven.
            var gridEnd = monthLast.AddDays(6 - lastWeekday);

            int totalDays = (int)(gridEnd.Date - gridStart.Date).TotalDays + 1;

            for (int i = 0; i < totalDays; i++)
            {
                var dt = gridStart.AddDays(i);
                DayCells.Add(new CalendarDayCell
                {
                    Date = dt,
                    IsInMonth = dt.Month == monthFirst.Month,
                    IsToday = dt.Date == GreekTime.Today.Date,
                    IsSelected = dt.Date == _selectedDayLocal.Date,
                    EventCount = 0
                });
            }

            MonthTitle.Text = monthFirst.ToString("MMMM yyyy", AppStrings.Culture);
            SelectedDayTitle.Text = _selectedDayLocal.ToString("dddd, dd MMM yyyy", AppStrings.Culture);
        }

        /// <summary>
        /// Fills DayCells with the seven days from _visibleWeekStart and sets the title to the
        /// week's date range.
        /// </summary>
        private void BuildWeekGrid()
        {
            DayCells.Clear();

            for (int i = 0; i < 7; i++)
            {
                var dt = _visibleWeekStart.AddDays(i);
                DayCells.Add(new CalendarDayCell
                {
                    Date = dt,
                    IsInMonth = true,
                    IsToday = dt.Date == GreekTime.Today.Date,
                    IsSelected = dt.Date == _selectedDayLocal.Date,
                    EventCount = 0
                });
            }

            var weekEnd = _visibleWeekStart.AddDays(6);
            // The start date carries its own year only when the week crosses into a new year, so a
            // week from late December into January shows both years.
            if (_visibleWeekStart.Year != weekEnd.Year)
                MonthTitle.Text = _visibleWeekStart.ToString("dd MMM yyyy", AppStrings.Culture) + " – " +
                                  weekEnd.ToString("dd MMM yyyy", AppStrings.Culture);
            else
                MonthTitle.Text = _visibleWeekStart.ToString("dd MMM", AppStrings.Culture) + " – " +
                                  weekEnd.ToString("dd MMM yyyy", AppStrings.Culture);

            SelectedDayTitle.Text = _selectedDayLocal.ToString("dddd, dd MMM yyyy", AppStrings.Culture);
        }

        private void ApplyDayCellVisuals(Button btn, CalendarDayCell cell)
        {
        }

        private void RefreshVisibleCells() { }

        private void MonthRepeater_ElementClearing(ItemsRepeater sender, ItemsRepeaterElementClearingEventArgs args) { }

        /// <summary>
        /// Redraws whichever grid is visible. It does nothing until the events repository exists
        /// and an email is known, and this gate also applies to navigation redraws that go through
        /// here.
        /// </summary>
        private async Task RefreshMonthCountsAsync()
        {
            if (_eventsRepo == null) return;
            if (string.IsNullOrWhiteSpace(_email)) return;

            if (_isWeekView)
                await BuildWeekTimeGridAsync();
            else
                await BuildMonthGridAsync();
        }

        /// <summary>
        /// Selects a day: normalizes it to start of day in Greek time, updates the day models,
        /// rebuilds the visible grid (selection highlighting is baked into its elements), then
        /// reloads the day's event list.
        /// </summary>
        private async Task SelectDayAsync(DateTimeOffset dayLocal)
        {
            _selectedDayLocal = GreekTime.StartOfDay(dayLocal.Date);

            foreach (var d in DayCells)
                d.IsSelected = d.Date.Date == _selectedDayLocal.Date;

            SelectedDayTitle.Text = _selectedDayLocal.ToString("dddd, dd MMM yyyy", AppStrings.Culture);

            if (_isWeekView)
                await BuildWeekTimeGridAsync();
            else
                await BuildMonthGridAsync();

            await LoadSelectedDayEventsAsync();
        }

        /// <summary>
        /// Loads the selected day's events, plus any holidays on that date, into EventsList. It
        /// annotates each event with hearing status and client names, then merges the results into
        /// the bound collection.
        /// </summary>
        private async Task LoadSelectedDayEventsAsync()
        {
            // Without a repository or an email, the list is unbound and left empty.
            if (_eventsRepo == null || string.IsNullOrWhiteSpace(_email))
            {
                EventsList.ItemsSource = null;
                return;
            }

            // The day runs from the selected local midnight to the next one, converted to UTC for
            // the repository query.
            var startLocal = _selectedDayLocal;
            var endLocal = startLocal.AddDays(1);

            var startUtc = startLocal.ToUniversalTime();
            var endUtc = endLocal.ToUniversalTime();

            var items = await _eventsRepo.GetRangeAsync(startUtc, endUtc, _email);

           if (_holidaysRepo != null)
            {
                // Holidays are looked up for the single selected date. Each is inserted at the
                // front, so holidays appear before ordinary events.
                var holidays = await _holidaysRepo.GetRangeAsync(startLocal.Date, startLocal.Date);
                foreach (var h in holidays)
                {
                    items.Insert(0, ToCalendarEvent(h)); 
                }
            }

            // Client links for all listed keys are fetched in one call rather than one call per
            // event.
            var clientMap = await _eventsRepo.GetClientsForEventsAsync(items.Select(x => x.RemoteKey));

            // Starts empty, so without a cases repository events are marked as hearings only by
            // their own flag.
            HashSet<string> hearingCalendarEventIds = new(StringComparer.Ordinal);
            if (_casesRepo != null)
                hearingCalendarEventIds = await _casesRepo.GetNextHearingCalendarEventIdsAsync();

            foreach (var ev in items)
            {
                // An event counts as a hearing if it is flagged itself or if some case names it as
                // its next hearing.
                ev.DisplayIsHearing = ev.IsHearing || hearingCalendarEventIds.Contains(ev.RemoteKey);

                if (clientMap.TryGetValue(ev.RemoteKey, out var clients) && clients != null)
                {
                    ev.ClientIds = clients.Select(c => c.Id).ToList();
                    // Client names are shown one per line, last name then first name.
                    ev.ClientsText = string.Join("\n", clients.Select(c => (c.LastName + " " + c.FirstName).Trim()));
                }
                else
                {
                    ev.ClientIds = new List<int>();
                    ev.ClientsText = "";
                }

                // Passes start and end through GreekTime.Convert, the same conversion the grids
                // apply, so the list shows Greek clock times.
                ev.StartUtc = GreekTime.Convert(ev.StartUtc);
                ev.EndUtc = GreekTime.Convert(ev.EndUtc);
            }

            // Reuses the ObservableCollection already bound and creates it only on first load, so
            // later loads update items in place instead of replacing the list.
            var target = EventsList.ItemsSource
                as System.Collections.ObjectModel.ObservableCollection<CalendarEvent>;
            if (target == null)
            {
                target = new System.Collections.ObjectModel.ObservableCollection<CalendarEvent>();
                EventsList.ItemsSource = target;
            }
            // Animated diff sync for the event list
            ListAnimator.Sync(target, items,
                (a, b) => a.RemoteKey == b.RemoteKey,
                (a, b) => a.UpdatedAt == b.UpdatedAt && a.SyncStatus == b.SyncStatus);
        }

        private void MonthRepeater_ElementPrepared(ItemsRepeater sender, ItemsRepeaterElementPreparedEventArgs args) { }

        /* ────────────────────────  EVENTS  ──────────────────────── */

        private async void DayCell_Click(object sender, RoutedEventArgs e)
        {
            // DayCell_Click is no longer used in the grid layout approach.
            // Day cells are selected via Tapped events on the Border cells.
        }

        /// <summary>
        /// Moves back one week or one month, rebuilds the day models and title, redraws the grid
        /// and reloads the list. The selected day is left unchanged even when it falls outside the
        /// new period.
        /// </summary>
        private async void PrevMonth_Click(object sender, RoutedEventArgs e)
        {
            if (_isWeekView)
            {
                _visibleWeekStart = _visibleWeekStart.AddDays(-7);
                BuildWeekGrid();
                await RefreshMonthCountsAsync();
            }
            else
            {
                _visibleMonth = _visibleMonth.AddMonths(-1);
                BuildMonthGrid();
                await RefreshMonthCountsAsync();
            }

            await LoadSelectedDayEventsAsync();
        }

        /// <summary>
        /// Mirror of PrevMonth_Click, moving forward one week or one month.
        /// </summary>
        private async void NextMonth_Click(object sender, RoutedEventArgs e)
        {
            if (_isWeekView)
            {
                _visibleWeekStart = _visibleWeekStart.AddDays(7);
                BuildWeekGrid();
                await RefreshMonthCountsAsync();
            }
            else
            {
                _visibleMonth = _visibleMonth.AddMonths(1);
                BuildMonthGrid();
                await RefreshMonthCountsAsync();
            }

            await LoadSelectedDayEventsAsync();
        }

        /// <summary>
        /// Selects today and moves whichever period is showing, week or month, to the one
        /// containing today.
        /// </summary>
        private async void Today_Click(object sender, RoutedEventArgs e)
        {
            _selectedDayLocal = GreekTime.Today;
            if (_isWeekView)
                _visibleWeekStart = GetMondayOfWeek(GreekTime.Now);
            else
                _visibleMonth = GreekTime.Now;

            if (_isWeekView)
            {
                BuildWeekGrid();
                await RefreshMonthCountsAsync();
            }
            else
            {
                BuildMonthGrid();
                await RefreshMonthCountsAsync();
            }

            await LoadSelectedDayEventsAsync();
        }

        /// <summary>
        /// Switches to the month view of the selected day's month; it is ignored if month view is
        /// already active.
        /// </summary>
        private async void MonthTab_Click(object sender, RoutedEventArgs e)
        {
            if (!_isWeekView) return;
            _isWeekView = false;
            _visibleMonth = GreekTime.Create(_selectedDayLocal.Year, _selectedDayLocal.Month, 1, 0, 0, 0);
            BuildMonthGrid();
            WeekCard.Visibility = Visibility.Collapsed;
            MonthCard.Visibility = Visibility.Visible;
            UpdateTabStyles();
            await RefreshMonthCountsAsync();
            await LoadSelectedDayEventsAsync();
        }

        /// <summary>
        /// Switches to the week containing the selected day. The grid is built directly rather than
        /// through RefreshMonthCountsAsync, so the frame is drawn even before an email is known.
        /// </summary>
        private async void WeekTab_Click(object sender, RoutedEventArgs e)
        {
            if (_isWeekView) return;
            _isWeekView = true;
            _visibleWeekStart = GetMondayOfWeek(_selectedDayLocal);
            BuildWeekGrid();
            MonthCard.Visibility = Visibility.Collapsed;
            WeekCard.Visibility = Visibility.Visible;
            UpdateTabStyles();
            await BuildWeekTimeGridAsync();
            await LoadSelectedDayEventsAsync();
        }

        /// <summary>
        /// Gives the active tab a pale blue background and clears the other; new brushes are
        /// created on each call.
        /// </summary>
        private void UpdateTabStyles()
        {
            var blue = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 234, 240, 255));
            var transparent = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(0, 0, 0, 0));
            MonthTabButton.Background = _isWeekView ? transparent : blue;
            WeekTabButton.Background = _isWeekView ? blue : transparent;
        }

        /// <summary>
        /// Returns Monday of the given date's week at start of day. A Sunday gives dow 6, so it
        /// steps back six days.
        /// </summary>
        private static DateTimeOffset GetMondayOfWeek(DateTimeOffset date)
        {
            int dow = ((int)date.DayOfWeek + 6) % 7; // Mon=0…Sun=6
            return GreekTime.StartOfDay(date.Date.AddDays(-dow));
        }

        /* ────────────────────────  WEEK TIME GRID (Google Calendar style)  ──────────────────────── */

        private static bool IsPointEvent(CalendarEvent ev) =>
            !ev.AllDay && ev.EndUtc <= ev.StartUtc;

        /// <summary>
        /// Groups each day's timed events into clusters of overlapping events and assigns lanes
        /// within each cluster. Events are sorted by start then end. A cluster grows while the next
        /// event starts before the cluster's current end, and each event takes the first lane whose
        /// last event has ended, or opens a new lane. Example: 09:00–10:00, 09:30–10:30 and
        /// 10:00–11:00 form one cluster from minute 540 to 660; the first and third share lane 0,
        /// the second gets lane 1, two lanes in all. Point events get no entry.
        /// </summary>
        private static Dictionary<string, WeekEventLayout> ComputeWeekEventLayout(
            IEnumerable<CalendarEvent> events)
        {
            var result = new Dictionary<string, WeekEventLayout>(StringComparer.Ordinal);

            var byDay = new Dictionary<int, List<(CalendarEvent ev, double startMin, double endMin)>>();
            foreach (var ev in events)
            {
                if (IsPointEvent(ev)) continue;

                var start = GreekTime.Convert(ev.StartUtc);
                var end = GreekTime.Convert(ev.EndUtc);
                // The day index is the start's weekday with Monday as 0, matching the week grid
                // columns. An event crossing midnight stays on its start day, and its end minute
                // may exceed 1440.
                int dayIndex = ((int)start.DayOfWeek + 6) % 7;
                double startMin = ev.AllDay ? 0 : start.Hour * 60 + start.Minute;
                double rawDur = ev.AllDay ? 1440 : (end - start).TotalMinutes;
                // Short events reserve at least 30 minutes for overlap detection; all-day events
                // cover the whole day, from minute 0 to 1440.
                double durMin = ev.AllDay ? 1440 : Math.Max(30, rawDur);
                double endMin = startMin + durMin;

                if (!byDay.TryGetValue(dayIndex, out var list))
                {
                    list = new List<(CalendarEvent, double, double)>();
                    byDay[dayIndex] = list;
                }
                list.Add((ev, startMin, endMin));
            }

            foreach (var (_, raw) in byDay)
            {
                var dayEvents = raw.OrderBy(t => t.startMin).ThenBy(t => t.endMin).ToList();

                int i = 0;
                while (i < dayEvents.Count)
                {
                    var clusterItems = new List<(CalendarEvent ev, int column)>();
                    var columnEnds = new List<double>();
                    double clusterStart = dayEvents[i].startMin;
                    double clusterEnd = dayEvents[i].endMin;

                    int j = i;
                    // The first event always opens the cluster. Later events join only while they
                    // start strictly before the cluster end, so an event starting exactly when the
                    // cluster ends begins a new cluster.
                    while (j < dayEvents.Count && (j == i || dayEvents[j].startMin < clusterEnd))
                    {
                        int col = -1;
                        for (int k = 0; k < columnEnds.Count; k++)
                        {
                            if (columnEnds[k] <= dayEvents[j].startMin) { col = k; break; }
                        }
                        // No free lane, so a new one is opened; its placeholder end is overwritten
                        // on the next line.
                        if (col == -1) { col = columnEnds.Count; columnEnds.Add(0); }

                        columnEnds[col] = dayEvents[j].endMin;
                        clusterEnd = Math.Max(clusterEnd, dayEvents[j].endMin);
                        clusterItems.Add((dayEvents[j].ev, col));
                        j++;
                    }

                    // Every event in the cluster gets the same lane count so they share the
                    // cluster width equally. Results are keyed by RemoteKey, so a repeated key
                    // keeps the last assignment.
                    int totalColumns = columnEnds.Count;
                    foreach (var item in clusterItems)
                    {
                        result[item.ev.RemoteKey] = new WeekEventLayout(
                            clusterStart, clusterEnd, item.column, totalColumns);
                    }

                    i = j;
                }
            }

            return result;
        }

        /// <summary>
        /// Dark red for hearings and semi-transparent blue for other events; a new brush is created
        /// on every call.
        /// </summary>
        private static SolidColorBrush GetEventBrush(bool isHearing)
        {
            return isHearing
                ? new SolidColorBrush(Windows.UI.Color.FromArgb(255, 181, 18, 34))
                : new SolidColorBrush(Windows.UI.Color.FromArgb(230, 0, 129, 240));
        }

        private static SolidColorBrush GetHolidayBrush(bool isRecess)
        {
            // Brownish for court recess days ("Αργία Δικαστηρίων"),
            // green for regular public holidays ("Σταθερή αργία").
            return isRecess
                ? new SolidColorBrush(Windows.UI.Color.FromArgb(230, 228, 122, 17))   // #e47a11
                : new SolidColorBrush(Windows.UI.Color.FromArgb(230, 23, 150, 53));   // #179635
        }

        /// <summary>
        /// Picks the title in the current UI language (Greek for "el", English otherwise) and falls
        /// back to the other language's title when the preferred one is blank.
        /// </summary>
        private static string GetHolidayTitle(GreekHoliday h)
        {
            bool isGreek = AppStrings.CurrentLanguage == "el";
            string greek = !string.IsNullOrWhiteSpace(h.TitleEl) ? h.TitleEl : h.TitleEn;
            string english = !string.IsNullOrWhiteSpace(h.TitleEn) ? h.TitleEn : h.TitleEl;

            return isGreek ? greek : english;
        }

        /// <summary>
        /// Turns a holiday into an all-day CalendarEvent running from midnight of its start date to
        /// 23:59:59 of its end date. The key combines the holiday code and start date, so it stays
        /// stable across loads, and IsHoliday makes the edit and delete handlers ignore it.
        /// </summary>
        private static CalendarEvent ToCalendarEvent(GreekHoliday h)
        {
            var start = GreekTime.Create(h.Date.Year, h.Date.Month, h.Date.Day, 0, 0, 0);
            var end = GreekTime.Create(h.EndDate.Year, h.EndDate.Month, h.EndDate.Day, 23, 59, 59);

            return new CalendarEvent
            {
                RemoteKey = $"holiday:{h.Code}:{h.Date:yyyy-MM-dd}",
                Title = GetHolidayTitle(h),
                Description = "",
                StartUtc = start,
                EndUtc = end,
                AllDay = true,
                IsHoliday = true,
                IsCourtRecess = h.IsRecess,
                SyncStatus = 0
            };
        }

    /// <summary>
    /// Draws the month view into MonthGrid: one star-sized row per week and one column per weekday.
    /// Each cell shows the day number, up to MaxVisibleEvents bars and a "+N more" line, and a tap
    /// on it selects the day.
    /// </summary>
    private async Task BuildMonthGridAsync()
        {
            // Clearing happens synchronously right after the version bump, so the newest build
            // always starts from an empty grid even while an older one is still awaiting.
            int version = ++_monthBuildVersion;
            MonthGrid.Children.Clear();
            MonthGrid.RowDefinitions.Clear();
            MonthGrid.ColumnDefinitions.Clear();

            var now = GreekTime.Now;
            var firstOfMonth = GreekTime.Create(_visibleMonth.Year, _visibleMonth.Month, 1, 0, 0, 0);
            var lastOfMonth = firstOfMonth.AddMonths(1).AddDays(-1);

            int firstWeekday = ((int)firstOfMonth.DayOfWeek + 6) % 7;
            var gridStart = firstOfMonth.AddDays(-firstWeekday);

            int lastWeekday = ((int)lastOfMonth.DayOfWeek + 6) % 7;
            var gridEnd = lastOfMonth.AddDays(6 - lastWeekday);

            int totalDays = (int)(gridEnd.Date - gridStart.Date).TotalDays + 1;
            // totalDays is a multiple of seven, giving four to six rows.
            int numRows = totalDays / 7;

            // מגדירים עמודות וגבהים
            for (int c = 0; c < 7; c++)
                MonthGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            for (int r = 0; r < numRows; r++)
                MonthGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 110 });

            // טעינת האירועים
            var eventsByDate = new Dictionary<DateTime, List<CalendarEvent>>();
            HashSet<string> hearingEventIds = new HashSet<string>(StringComparer.Ordinal);

            // Hearing keys are loaded first. Every await below is followed by a version check, so
            // an outdated build stops before adding any cells.
            if (_casesRepo != null) hearingEventIds = await _casesRepo.GetNextHearingCalendarEventIdsAsync();
            if (version != _monthBuildVersion) return;

            if (_eventsRepo != null && !string.IsNullOrWhiteSpace(_email))
            {
                var startUtc = gridStart.ToUniversalTime();
                // The query ends the day after the last grid day, so events on that last day are
                // included.
                var endUtc = gridEnd.AddDays(1).ToUniversalTime();
                var events = await _eventsRepo.GetRangeAsync(startUtc, endUtc, _email);
                if (version != _monthBuildVersion) return;
                foreach (var ev in events)
                {
                    // Events are grouped by the local date of their start only, so a multi-day
                    // event appears on its first day alone.
                    var localDate = GreekTime.Convert(ev.StartUtc).Date;
                    if (!eventsByDate.TryGetValue(localDate, out var list))
                    {
                        list = new List<CalendarEvent>();
                        eventsByDate[localDate] = list;
                    }
                    list.Add(ev);
                }
            }

            // טעינת החגים
            if (_holidaysRepo != null)
            {
                var holidays = await _holidaysRepo.GetRangeAsync(gridStart.Date, gridEnd.Date);
                if (version != _monthBuildVersion) return;
                foreach (var h in holidays)
                {
                    // Each holiday is expanded over every date from its start to its end, clipped
                    // to the grid; a default EndDate means a one-day holiday. Inserting at index 0
                    // keeps holidays ahead of events in the cell.
                    for (var d = h.Date.Date; d <= (h.EndDate == default ? h.Date : h.EndDate).Date; d = d.AddDays(1))
                    {
                        if (d >= gridStart.Date && d <= gridEnd.Date)
                        {
                            if (!eventsByDate.TryGetValue(d, out var list))
                            {
                                list = new List<CalendarEvent>();
                                eventsByDate[d] = list;
                            }
                            list.Insert(0, ToCalendarEvent(h));
                        }
                    }
                }
            }

            MonthTitle.Text = firstOfMonth.ToString("MMMM yyyy", AppStrings.Culture);
            SelectedDayTitle.Text = _selectedDayLocal.ToString("dddd, dd MMM yyyy", AppStrings.Culture);

            for (int i = 0; i < totalDays; i++)
            {
                var dt = gridStart.AddDays(i);
                int r = i / 7;
                int c = i % 7;

                bool isCurrentMonth = dt.Month == firstOfMonth.Month;
                bool isToday = dt.Date == now.Date;
                bool isSelected = dt.Date == _selectedDayLocal.Date;

                // Cells draw only left and top borders, and skip them on the first column and
                // first row, so neighbouring cells never double a line.
                var cellBorder = new Border
                {
                    BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(30, 0, 0, 0)),
                    BorderThickness = new Thickness((c == 0) ? 0 : 1, (r == 0) ? 0 : 1, 0, 0),
                    Padding = new Thickness(4, 4, 4, 4),
                    Background = isSelected
                        ? new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(10, 26, 115, 232))
                        : new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent)
                };

                var stack = new StackPanel { Spacing = 2 };

                // Today gets a filled circle; other days get a plain number, emphasized when
                // selected and faded when outside the month.
                if (isToday)
                {
                    var dayCircle = new Border
                    {
                        Width = 28, Height = 28,
                        CornerRadius = new CornerRadius(14),
                        Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 26, 115, 232)),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Margin = new Thickness(0, 2, 0, 2),
                        Child = new TextBlock
                        {
                            Text = dt.Day.ToString(),
                            FontSize = 13, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                            Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.White),
                            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                        }
                    };
                    stack.Children.Add(dayCircle);
                }
                else
                {
                    stack.Children.Add(new TextBlock
                    {
                        Text = dt.Day.ToString(), FontSize = 13,
                        FontWeight = isSelected ? Microsoft.UI.Text.FontWeights.SemiBold : Microsoft.UI.Text.FontWeights.Normal,
                        Foreground = isSelected ? new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 26, 115, 232)) : new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Black),
                        Opacity = isCurrentMonth ? 1 : 0.35,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Margin = new Thickness(0, 6, 0, 2)
                    });
                }

                if (eventsByDate.TryGetValue(dt.Date, out var evList) && evList.Count > 0)
                {
                    // Example: five items give three bars and a "+2 more" line.
                    int shown = Math.Min(evList.Count, MaxVisibleEvents);
                    for (int k = 0; k < shown; k++)
                    {
                        var ev = evList[k];
                        bool isHearing = ev.IsHearing || hearingEventIds.Contains(ev.RemoteKey);

                        var evBarBorder = new Border
                        {
                            Background = ev.IsHoliday ? GetHolidayBrush(ev.IsCourtRecess) : GetEventBrush(isHearing),
                            CornerRadius = new CornerRadius(4),
                            Padding = new Thickness(5, 2, 5, 2),
                            Margin = new Thickness(2, 0, 2, 0),
                            HorizontalAlignment = HorizontalAlignment.Stretch
                        };

                        var evBar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
                        // Holidays carry no sync state, so only real events get the sync badge.
                        if (!ev.IsHoliday)
                            evBar.Children.Add(CreateSyncStatusBadge(ev, 14, 7));

                        var textBlock = new TextBlock
                        {
                            FontSize = 11,
                            Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.White),
                            TextTrimming = TextTrimming.CharacterEllipsis,
                            MaxLines = 1,
                            VerticalAlignment = VerticalAlignment.Center
                        };

                        // All-day events show the title alone; timed events are prefixed with
                        // their Greek-time start as HH:mm.
                        if (ev.AllDay) textBlock.Text = ev.Title;
                        else
                        {
                            var localStart = GreekTime.Convert(ev.StartUtc);
                            textBlock.Text = $"{localStart:HH:mm} {ev.Title}";
                        }

                        evBar.Children.Add(textBlock);
                        evBarBorder.Child = evBar;
                        stack.Children.Add(evBarBorder);
                    }

                    if (evList.Count > MaxVisibleEvents)
                    {
                        var extra = evList.Count - MaxVisibleEvents;
                        stack.Children.Add(new TextBlock
                        {
                            Text = $"+{extra} more",
                            FontSize = 11,
                            Opacity = 0.6,
                            Margin = new Thickness(4, 0, 0, 0),
                            Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 26, 115, 232))
                        });
                    }
                }

                cellBorder.Child = stack;

                // Each cell captures its own start-of-day date for the tap handler; the returned
                // task is discarded.
                var capturedDate = GreekTime.StartOfDay(dt.Date);
                cellBorder.Tapped += (s, a) => _ = SelectDayAsync(capturedDate);

                Grid.SetRow(cellBorder, r);
                Grid.SetColumn(cellBorder, c);
                MonthGrid.Children.Add(cellBorder);
            }
        }

        /// <summary>
        /// Draws the week view in order: day header buttons, 24 hour rows, tints for today and the
        /// selected day, a current-time marker, holiday banners, then the events. Point events
        /// become a marker strip and the rest become blocks laid out in overlap clusters. Finally
        /// the view scrolls to a useful hour.
        /// </summary>
        private async Task BuildWeekTimeGridAsync()
        {
            int version = ++_weekBuildVersion;
            // Cleared synchronously right after the version bump, as in the month build.
            WeekTimeGrid.Children.Clear();
            WeekTimeGrid.RowDefinitions.Clear();
            WeekDayHeader.Children.Clear();

            var now = GreekTime.Now;
            var days = new[] { S.Mon, S.Tue, S.Wed, S.Thu, S.Fri, S.Sat, S.Sun };

            // Column 0 holds the hour labels, so weekday d goes in column d + 1 here and in the
            // time grid.
            for (int d = 0; d < 7; d++)
            {
                var dayDate = _visibleWeekStart.AddDays(d);
                bool isToday = dayDate.Date == now.Date;
                bool isSel = dayDate.Date == _selectedDayLocal.Date;

                var panel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Spacing = 2 };
                panel.Children.Add(new TextBlock
                {
                    Text = days[d], FontSize = 11, Opacity = isToday ? 0.9 : 0.55,
                    Foreground = isToday ? new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 26, 115, 232)) : new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Black),
                    HorizontalAlignment = HorizontalAlignment.Center
                });

                if (isToday)
                {
                    panel.Children.Add(new Border
                    {
                        Width = 36, Height = 36,
                        CornerRadius = new CornerRadius(18),
                        Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 26, 115, 232)),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Child = new TextBlock
                        {
                            Text = dayDate.Day.ToString(), FontSize = 20, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                            Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.White),
                            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                        }
                    });
                }
                else
                {
                    panel.Children.Add(new TextBlock
                    {
                        Text = dayDate.Day.ToString(), FontSize = 20,
                        FontWeight = isSel ? Microsoft.UI.Text.FontWeights.Bold : Microsoft.UI.Text.FontWeights.Normal,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Foreground = isSel ? new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 26, 115, 232)) : new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Black)
                    });
                }

                // The button's Tag carries the day's date for WeekDayHeader_Click.
                var btn = new Button
                {
                    Content = panel,
                    Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent),
                    BorderThickness = new Thickness(0),
                    Padding = new Thickness(8, 4, 8, 4),
                    Tag = dayDate,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Center
                };
                btn.Click += WeekDayHeader_Click;
                Grid.SetColumn(btn, d + 1);
                WeekDayHeader.Children.Add(btn);
            }

            for (int h = 0; h < 24; h++)
                WeekTimeGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(HourRowHeight) });

            for (int d = 0; d < 7; d++)
            {
                var dayDate = _visibleWeekStart.AddDays(d);
                bool isToday = dayDate.Date == now.Date;
                bool isSel = dayDate.Date == _selectedDayLocal.Date;
                // Only today and the selected day get a tinted full-height background. The tint
                // ignores hit testing, so taps reach the events beneath.
                if (!isToday && !isSel) continue;
                var highlight = new Border
                {
                    Background = isToday
                        ? new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(8, 26, 115, 232))
                        : new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(12, 88, 130, 255)),
                    IsHitTestVisible = false
                };
                Grid.SetRow(highlight, 0);
                Grid.SetRowSpan(highlight, 24);
                Grid.SetColumn(highlight, d + 1);
                WeekTimeGrid.Children.Add(highlight);
            }

            for (int h = 0; h < 24; h++)
            {
                // Labels are nudged up seven pixels so each hour's text sits across the line at
                // the top of its row.
                var label = new TextBlock
                {
                    Text = $"{h:00}:00", FontSize = 11, Opacity = 0.4,
                    VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, -7, 6, 0)
                };
                Grid.SetRow(label, h);
                Grid.SetColumn(label, 0);
                WeekTimeGrid.Children.Add(label);

                for (int d = 0; d < 7; d++)
                {
                    // Each hour cell draws top and right borders, and the first day column also
                    // draws a left border, together forming the grid lines.
                    var hBorder = new Border
                    {
                        BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(20, 0, 0, 0)),
                        BorderThickness = new Thickness(d == 0 ? 1 : 0, 1, 1, 0)
                    };
                    Grid.SetRow(hBorder, h);
                    Grid.SetColumn(hBorder, d + 1);
                    WeekTimeGrid.Children.Add(hBorder);
                }
            }

            // The visible week contains today when today falls within the seven days from its
            // Monday.
            bool thisWeek = _visibleWeekStart.Date <= now.Date && _visibleWeekStart.AddDays(7).Date > now.Date;
            if (thisWeek)
            {
                int todayCol = ((int)now.DayOfWeek + 6) % 7;
                // Minutes since midnight become the pixel offset; at 14:30 the line is 870 pixels
                // from the top of the day column.
                double nowLineMin = (now.Hour * 60 + now.Minute) / HourRowHeight * HourRowHeight;

                // The dot sits at the line's left end, shifted four pixels left and 3.5 pixels up
                // so the 8-pixel dot roughly centres on the 1.5-pixel line.
                var dot = new Border
                {
                    Width = 8, Height = 8, CornerRadius = new CornerRadius(4),
                    Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 234, 67, 53)),
                    VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(-4, nowLineMin - 3.5, 0, 0),
                    IsHitTestVisible = false
                };
                // Like the other overlays, it spans all 24 rows from row 0 and is positioned by
                // its top margin.
                Grid.SetRow(dot, 0); Grid.SetRowSpan(dot, 24); Grid.SetColumn(dot, todayCol + 1);
                WeekTimeGrid.Children.Add(dot);

                var nowLine = new Border
                {
                    Height = 1.5,
                    Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 234, 67, 53)),
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, nowLineMin, 0, 0),
                    IsHitTestVisible = false
                };
                Grid.SetRow(nowLine, 0); Grid.SetRowSpan(nowLine, 24); Grid.SetColumn(nowLine, todayCol + 1);
                WeekTimeGrid.Children.Add(nowLine);
            }

            var hearingEventIds = new HashSet<string>(StringComparer.Ordinal);
            if (_casesRepo != null) hearingEventIds = await _casesRepo.GetNextHearingCalendarEventIdsAsync();
            if (version != _weekBuildVersion) return;

            if (_holidaysRepo != null)
            {
                var weekFrom = _visibleWeekStart.Date;
                var weekTo = _visibleWeekStart.AddDays(6).Date;
                var weekHolidays = await _holidaysRepo.GetRangeAsync(weekFrom, weekTo);
                if (version != _weekBuildVersion) return;

                // Maps each holiday to the week columns it covers, clipped to this week; col is
                // the day's offset from Monday.
                var byDay = new Dictionary<int, List<GreekHoliday>>();
                foreach (var h in weekHolidays)
                {
                    var end = h.EndDate == default ? h.Date : h.EndDate;
                    for (var d = h.Date.Date; d <= end.Date; d = d.AddDays(1))
                    {
                        if (d < weekFrom || d > weekTo) continue;
                        int col = (int)(d - weekFrom).TotalDays;
                        if (!byDay.TryGetValue(col, out var list))
                        {
                            list = new List<GreekHoliday>();
                            byDay[col] = list;
                        }
                        list.Add(h);
                    }
                }

                foreach (var kv in byDay)
                {
                    // All holidays of a day stack at the top of that day's column, over the first
                    // hour row.
                    var panel = new StackPanel
                    {
                        Spacing = 2,
                        VerticalAlignment = VerticalAlignment.Top,
                        Margin = new Thickness(2, 2, 2, 0)
                    };
                    foreach (var h in kv.Value)
                    {
                        panel.Children.Add(new Border
                        {
                            Background = GetHolidayBrush(h.IsRecess),
                            CornerRadius = new CornerRadius(4),
                            Padding = new Thickness(6, 2, 6, 2),
                            Child = new TextBlock
                            {
                                Text = GetHolidayTitle(h),
                                Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.White),
                                FontSize = 11,
                                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                                TextTrimming = TextTrimming.CharacterEllipsis,
                                MaxLines = 1
                            }
                        });
                    }
                    Grid.SetRow(panel, 0);
                    Grid.SetColumn(panel, kv.Key + 1);
                    WeekTimeGrid.Children.Add(panel);
                }
            }

            if (_eventsRepo != null && !string.IsNullOrWhiteSpace(_email))
            {
                var startUtc = _visibleWeekStart.ToUniversalTime();
                // Queries the seven days from Monday midnight to the next Monday midnight.
                var endUtc = _visibleWeekStart.AddDays(7).ToUniversalTime();
                var events = await _eventsRepo.GetRangeAsync(startUtc, endUtc, _email);
                if (version != _weekBuildVersion) return;

                var layout = ComputeWeekEventLayout(events);
                // One nested Grid per day column and overlap cluster, keyed by the column and the
                // cluster bounds; events of the same cluster are added to its lanes.
                var clusterGrids = new Dictionary<(int col, double clusterStart, double clusterEnd), Grid>();

                foreach (var ev in events)
                {
                    var localStart = GreekTime.Convert(ev.StartUtc);
                    var localEnd = GreekTime.Convert(ev.EndUtc);
                    // The column comes from the local start's weekday, matching the day index in
                    // ComputeWeekEventLayout so that cluster keys line up.
                    int col = ((int)localStart.DayOfWeek + 6) % 7;

                    bool isHearing = ev.IsHearing || hearingEventIds.Contains(ev.RemoteKey);

                    // Point events have no height, so they are drawn as a dot, a badge and the
                    // time text on a 24-pixel strip at their start time.
                    if (IsPointEvent(ev))
                    {
                        var pointCapturedDate = GreekTime.StartOfDay(localStart.Date);
                        // The strip is raised eight pixels above the start offset and clamped at
                        // the top edge.
                        double yMin = (localStart.Hour * 60 + localStart.Minute) / HourRowHeight * HourRowHeight;
                        var pointPanel = new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 6,
                            Margin = new Thickness(6, Math.Max(0, yMin - 8), 6, 0),
                            VerticalAlignment = VerticalAlignment.Top
                        };
                        pointPanel.Children.Add(new Border
                        {
                            Width = 10,
                            Height = 10,
                            CornerRadius = new CornerRadius(5),
                            Background = GetEventBrush(isHearing),
                            VerticalAlignment = VerticalAlignment.Center
                        });
                        pointPanel.Children.Add(CreateSyncStatusBadge(ev, 14, 7));
                        pointPanel.Children.Add(new TextBlock
                        {
                            Text = $"{localStart:HH:mm} {ev.Title}",
                            Foreground = GetEventBrush(isHearing),
                            FontSize = 11,
                            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                            TextTrimming = TextTrimming.CharacterEllipsis,
                            MaxLines = 1,
                            VerticalAlignment = VerticalAlignment.Center
                        });

                        var pointBorder = new Border
                        {
                            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent),
                            Margin = new Thickness(0),
                            Height = 24,
                            VerticalAlignment = VerticalAlignment.Top,
                            Child = pointPanel
                        };

                        pointBorder.Tapped += (s, a) => _ = SelectDayAsync(pointCapturedDate);
                        Grid.SetRow(pointBorder, 0);
                        Grid.SetRowSpan(pointBorder, 24);
                        Grid.SetColumn(pointBorder, col + 1);
                        WeekTimeGrid.Children.Add(pointBorder);
                    }
                    else
                    {
                        // Events of 30 minutes or less are drawn compactly on one line with a
                        // minimum height of 15 pixels. Longer events get at least 30 pixels and a
                        // second line with the time range. Example: a 10-minute event is 15 pixels
                        // tall and a 45-minute event is 45 pixels. All-day events span the whole
                        // day column.
                        double durMin = ev.AllDay ? 1440 : (localEnd - localStart).TotalMinutes;
                        bool isSmall = !ev.AllDay && durMin <= 30;
                        double yMin = ev.AllDay ? 0 : localStart.Hour * 60 + localStart.Minute;
                        double displayDur = ev.AllDay ? 1440 : (isSmall ? Math.Max(15, durMin) : Math.Max(30, durMin));
                        double yStart = yMin / HourRowHeight * HourRowHeight;
                        double height = displayDur / HourRowHeight * HourRowHeight;

                        StackPanel evStack;
                        if (isSmall)
                        {
                            evStack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
                            evStack.Children.Add(CreateSyncStatusBadge(ev, 14, 7));
                            evStack.Children.Add(new TextBlock
                            {
                                Text = $"{ev.Title} {localStart:HH:mm}",
                                Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.White),
                                FontSize = 11,
                                TextTrimming = TextTrimming.CharacterEllipsis,
                                MaxLines = 1,
                                VerticalAlignment = VerticalAlignment.Center
                            });
                        }
                        else
                        {
                            var stackPanel = new StackPanel { Spacing = 1 };
                            var topStack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
                            topStack.Children.Add(CreateSyncStatusBadge(ev, 14, 7));
                            topStack.Children.Add(new TextBlock
                            {
                                Text = ev.Title,
                                Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.White),
                                FontSize = 12,
                                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                                TextTrimming = TextTrimming.CharacterEllipsis,
                                VerticalAlignment = VerticalAlignment.Center
                            });
                            stackPanel.Children.Add(topStack);

                            if (!ev.AllDay)
                                stackPanel.Children.Add(new TextBlock
                                {
                                    Text = $"{localStart:HH:mm} – {localEnd:HH:mm}",
                                    Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.White),
                                    FontSize = 10,
                                    Opacity = 0.85
                                });
                            evStack = stackPanel;
                        }

                        var evBorder = new Border
                        {
                            Background = GetEventBrush(isHearing),
                            CornerRadius = new CornerRadius(isSmall ? 4 : 6),
                            Padding = isSmall ? new Thickness(6, 2, 6, 2) : new Thickness(6, 4, 6, 4),
                            Height = height,
                            VerticalAlignment = VerticalAlignment.Top,
                            Child = evStack
                        };

                        // Tapping a block selects the day the event starts on.
                        var capturedDate = GreekTime.StartOfDay(localStart.Date);
                        evBorder.Tapped += (s, a) => _ = SelectDayAsync(capturedDate);

                        // Events with a layout entry go into their cluster's Grid. The Grid is
                        // created on first use, sized from the cluster's start and end minutes,
                        // and split into TotalColumns equal lanes.
                        if (layout.TryGetValue(ev.RemoteKey, out var lay))
                        {
                            var clusterKey = (col, lay.ClusterStartMin, lay.ClusterEndMin);
                            if (!clusterGrids.TryGetValue(clusterKey, out var clusterGrid))
                            {
                                double clusterYStart = lay.ClusterStartMin / HourRowHeight * HourRowHeight;
                                double clusterHeight = (lay.ClusterEndMin - lay.ClusterStartMin) / HourRowHeight * HourRowHeight;
                                clusterGrid = new Grid
                                {
                                    VerticalAlignment = VerticalAlignment.Top,
                                    Margin = new Thickness(0, clusterYStart, 0, 0),
                                    Height = clusterHeight
                                };
                                for (int c = 0; c < lay.TotalColumns; c++)
                                    clusterGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                                Grid.SetRow(clusterGrid, 0);
                                Grid.SetRowSpan(clusterGrid, 24);
                                Grid.SetColumn(clusterGrid, col + 1);
                                WeekTimeGrid.Children.Add(clusterGrid);
                                clusterGrids[clusterKey] = clusterGrid;
                            }

                            // The offset is relative to the cluster top: an event at 09:30 in a
                            // cluster starting at 09:00 sits 30 pixels down.
                            double yInCluster = yStart - (lay.ClusterStartMin / HourRowHeight * HourRowHeight);
                            evBorder.Margin = new Thickness(2, yInCluster, 2, 0);
                            Grid.SetColumn(evBorder, lay.Column);
                            clusterGrid.Children.Add(evBorder);
                        }
                        else
                        {
                            // Without a layout entry, the block is placed in the full day column
                            // at its absolute offset.
                            evBorder.Margin = new Thickness(2, yStart, 2, 0);
                            Grid.SetRow(evBorder, 0);
                            Grid.SetRowSpan(evBorder, 24);
                            Grid.SetColumn(evBorder, col + 1);
                            WeekTimeGrid.Children.Add(evBorder);
                        }
                    }
                }
            }

            // In the current week the view scrolls to two hours before now, so at 14:xx the target
            // is 720 pixels and noon shows first. Other weeks open at 08:00, which is 480 pixels.
            double scrollTarget = (thisWeek ? Math.Max(0, now.Hour - 2) : 8) * HourRowHeight;
            DispatcherQueue?.TryEnqueue(() =>
            {
                // On desktop WinUI 3 the ScrollViewer may still have ScrollableHeight=0
                // immediately after the layout pass.  Retry once on the next size change if needed.
                if (WeekScrollViewer.ScrollableHeight > 0)
                    WeekScrollViewer.ChangeView(null, scrollTarget, null, true);
                else
                    WeekScrollViewer.SizeChanged += SyncWeekScrollAfterLayout;

                // The handler removes itself before scrolling, so it fires only once.
                void SyncWeekScrollAfterLayout(object s, SizeChangedEventArgs a)
                {
                    WeekScrollViewer.SizeChanged -= SyncWeekScrollAfterLayout;
                    WeekScrollViewer.ChangeView(null, scrollTarget, null, true);
                }
            });
        }

        /// <summary>
        /// Selects the day stored in the clicked header button's Tag.
        /// </summary>
        private async void WeekDayHeader_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is DateTimeOffset day)
                await SelectDayAsync(day);
        }

        /* ─────────────────────────────────────────────────
           CREATE / EDIT / DELETE
        ───────────────────────────────────────────────── */

        private async void New_Click(object sender, RoutedEventArgs e)
        {
            // Opens the new-event dialog preset to the selected day; the callback passed to the
            // dialog redraws the grid and the day list.
            if (_eventsRepo == null) return;
            if (_clientsRepo == null) return;

            await CalendarEventDialogs.ShowNewAsync(
                this.XamlRoot,
                _eventsRepo,
                _clientsRepo,
                _reminders,
                _email,
                _selectedDayLocal,
                async () =>
                {
                    await RefreshMonthCountsAsync();
                    await LoadSelectedDayEventsAsync();
                });
        }

        /* ─────────────────────────────────────────────────
           DIALOG HELPERS
        ───────────────────────────────────────────────── */

        private UIElement MakeDialogScrollable(UIElement inner)
        {
            // Wraps dialog content in a vertical scroller with horizontal scrolling disabled.
            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Disabled,
                Content = inner
            };
            // Height is capped at three quarters of the window, but never below 260 pixels.
            // Without a XamlRoot an 800-pixel window is assumed, giving 600; a 300-pixel window
            // gives 225, raised to 260.
            double windowH = XamlRoot?.Size.Height ?? 800;
            scroll.MaxHeight = Math.Max(260, windowH * 0.75);
            return scroll;
        }

        /// <summary>
        /// Stacks a bold header above the date and time pickers and stretches both; the pickers
        /// passed in are changed in place.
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
        /// Depth-first search of the visual tree that returns the first element of type T, checking
        /// each child before its descendants. With a name, only an element whose Name matches is
        /// returned; null is returned when nothing matches.
        /// </summary>
        private static T? FindDescendant<T>(DependencyObject root, string? name = null) where T : FrameworkElement
        {
            int count = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                var child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(root, i);
                if (child is T fe)
                {
                    if (name == null || fe.Name == name) return fe;
                }
                var inner = FindDescendant<T>(child, name);
                if (inner != null) return inner;
            }
            return null;
        }

        /// <summary>
        /// Builds a client picker: an AutoSuggestBox for searching and a panel listing the selected
        /// clients with Remove buttons. The returned function reads the current selected ids in
        /// ascending order each time it is called.
        /// </summary>
        private (UIElement ui, Func<List<int>> getIds) CreateClientPicker(
            ClientsRepository clientsRepo,
            IEnumerable<Client>? initialSelected = null)
        {
            // Copies the initial clients so later edits do not change the caller's collection. The
            // id set is kept in step with the list and stops the same client from being added
            // twice.
            var selected = (initialSelected ?? Enumerable.Empty<Client>()).ToList();
            var selectedIds = selected.Select(x => x.Id).ToHashSet();

            var selectedPanel = new StackPanel { Spacing = 6 };

            // Rebuilds the selected-clients panel from scratch after every change. It shows a
            // placeholder when nothing is selected and otherwise rows sorted by last name, then
            // first name.
            void RefreshSelectedUI()
            {
                selectedPanel.Children.Clear();

                if (selected.Count == 0)
                {
                    selectedPanel.Children.Add(new TextBlock
                    {
                        Text = S.NoClientsSelected,
                        Opacity = 0.65,
                        FontSize = 12
                    });
                    return;
                }

                foreach (var c in selected.OrderBy(x => x.LastName).ThenBy(x => x.FirstName))
                {
                    var fullName = (c.LastName + " " + c.FirstName).Trim();
                    var phone = string.IsNullOrWhiteSpace(c.PhoneNumber) ? "" : $" ({c.PhoneNumber})";

                    var row = new Grid { ColumnSpacing = 10 };
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                    row.Children.Add(new TextBlock
                    {
                        Text = fullName + phone,
                        VerticalAlignment = VerticalAlignment.Center
                    });

                    var removeBtn = new Button
                    {
                        Content = S.Remove,
                        Height = 30,
                        Padding = new Thickness(12, 0, 12, 0),
                        CornerRadius = new CornerRadius(10),
                        Tag = c.Id
                    };
                    Grid.SetColumn(removeBtn, 1);

                    // Reads the client id back from the button's Tag and removes it from both the
                    // set and the list before redrawing.
                    removeBtn.Click += (_, __) =>
                    {
                        var id = (int)removeBtn.Tag!;
                        selectedIds.Remove(id);
                        selected.RemoveAll(x => x.Id == id);
                        RefreshSelectedUI();
                    };

                    row.Children.Add(removeBtn);

                    selectedPanel.Children.Add(new Border
                    {
                        BorderBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.LightGray),
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(12),
                        Padding = new Thickness(10),
                        Child = row
                    });
                }
            }

            var box = new AutoSuggestBox
            {
                PlaceholderText = S.SearchClientsByFields,
                UpdateTextOnSelect = false
            };

            // Suggestion items are Client objects, shown through this template as last name, first
            // name and phone.
            box.ItemTemplate = (DataTemplate)Microsoft.UI.Xaml.Markup.XamlReader.Load(
                @"<DataTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"">
  <TextBlock>
    <Run Text=""{Binding LastName}"" />
    <Run Text="" "" />
    <Run Text=""{Binding FirstName}"" />
    <Run Text="" "" />
    <Run Text=""{Binding PhoneNumber}"" />
  </TextBlock>
</DataTemplate>"
            );

            // Search counter captured by the TextChanged handler. A search whose counter is stale
            // when its results arrive is dropped, so slow earlier results cannot overwrite newer
            // ones.
            int searchVersion = 0;

            box.TextChanged += async (s, e) =>
            {
                // Only typing triggers a search; programmatic changes, such as clearing the text
                // after a pick, do not.
                if (e.Reason != AutoSuggestionBoxTextChangeReason.UserInput) return;

                var q = box.Text?.Trim() ?? "";

                int myVersion = ++searchVersion;

                // At most ten matches are requested and already selected clients are filtered out
                // afterwards, so fewer may be shown.
                var results = await clientsRepo.SearchLiteAsync(q, 10);

                if (myVersion != searchVersion) return;

                results = results.Where(r => !selectedIds.Contains(r.Id)).ToList();

                box.ItemsSource = results;
            };

            box.QuerySubmitted += (s, e) =>
            {
                // Only a chosen suggestion adds a client; submitting free text does nothing. After
                // a chosen suggestion the box is cleared, even if the client was already selected.
                if (e.ChosenSuggestion is not Client c) return;

                if (selectedIds.Add(c.Id))
                {
                    selected.Add(c);
                    RefreshSelectedUI();
                }

                box.Text = "";
                box.ItemsSource = null;
            };

            var root = new StackPanel { Spacing = 8 };
            root.Children.Add(new TextBlock { Text = S.ClientsLabel, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
            root.Children.Add(box);
            root.Children.Add(selectedPanel);

            // Draws the initial state before the picker is returned.
            RefreshSelectedUI();

            return (root, () => selectedIds.OrderBy(x => x).ToList());
        }

        /// <summary>
        /// Deletes the event bound to the clicked element after confirmation and ignores holidays.
        /// It then clears any case's next-hearing link to the event, requests cases and events
        /// syncs, cancels the event's reminder and redraws.
        /// </summary>
        private async void DeleteEvent_Click(object sender, RoutedEventArgs e)
        {
           if (_eventsRepo == null) return;

           CalendarEvent? ev = null;
            if (sender is FrameworkElement fe) ev = fe.DataContext as CalendarEvent;
            if (ev == null) return;
            if (ev.IsHoliday) return;

            // Close is the default button, so pressing Enter cancels rather than deletes.
            var confirm = new ContentDialog
            {
                Title = S.DeleteEventTitle,
                Content = string.Format(S.EventWillBeRemoved, ev.Title),
                PrimaryButtonText = S.Delete,
                CloseButtonText = S.Cancel,
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = this.XamlRoot
            };

            var r = await confirm.ShowAsync();
            if (r != ContentDialogResult.Primary) return;

            await _eventsRepo.DeleteAsync(ev.RemoteKey);

            if (_casesRepo != null && !string.IsNullOrWhiteSpace(ev.RemoteKey))
            {
                // The cases sync is requested only after the next-hearing link has been cleared
                // locally.
                await _casesRepo.ClearNextHearingByCalendarEventIdAsync(ev.RemoteKey);
                CasesSyncCoordinator.RequestSyncNow(_casesRepo);
            }

            CalendarEventsSyncCoordinator.RequestSyncNow(_eventsRepo, _email);

            _reminders.Cancel(ev.RemoteKey);

            await RefreshMonthCountsAsync();
            await LoadSelectedDayEventsAsync();
        }
    }
}
