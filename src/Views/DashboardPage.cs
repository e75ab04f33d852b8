/*
 * Runs the signed-in shell: a sidebar of menu buttons picks which page the inner ContentFrame
 * shows, and the page also starts and monitors background data sync. The constructor shows the
 * home page, fills profile and menu texts, wires connection and sync monitoring and notifier
 * events, then starts InitializeGlobalSyncAsync. That method checks the stored session, opens
 * every repository on one per-user database path, opens SyncGate and starts syncing.
 * RequestAllSyncsAsync is the single sync entry point shared by the first call, a 30-second timer
 * and OnlineSyncRetryService. Status areas show connectivity, a spinning sync icon held for at
 * least two seconds, storage use against a limit, and a save result overlay.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Shapes;
using alteNor.Data;
using alteNor.Helpers;
using alteNor.Localization;
using alteNor.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace alteNor.Views
{
    public sealed partial class DashboardPage : Page
    {
        /// <summary>
        /// Sidebar buttons whose styles are reset on every selection and searched to find the
        /// selected one; a menu button left out of this list keeps its selected style when another
        /// is chosen.
        /// </summary>
        private readonly List<Button> _menuButtons;
        /// <summary>
        /// The connection and sync visuals are looked up by name in the visual tree and may stay
        /// null, so every use checks for null first.
        /// </summary>
        private Ellipse? _connectionIndicator;
        private TextBlock? _connectionStatusText;
        private Border? _syncIndicator;
        private FontIcon? _syncIcon;
        private DispatcherTimer? _syncAnimationTimer;
        private DispatcherTimer? _backgroundSyncTimer;
        /// <summary>
        /// UTC time at which the sync indicator last became visible, used to keep it on screen for
        /// a minimum time.
        /// </summary>
        private DateTime _syncShowTime;

        /// <summary>
        /// Repositories stay null until InitializeGlobalSyncAsync creates them;
        /// RequestAllSyncsAsync skips any that are still null.
        /// </summary>
        private ClientsRepository? _clientsRepo;
        private PrototypesRepository? _prototypesRepo;
        private LawCodesRepository? _lawCodesRepo;
        private UsefulPhonesRepository? _usefulPhonesRepo;
        private CalendarEventsRepository? _calendarEventsRepo;
        private CasesRepository? _casesRepo;
        private AiHistoryRepository? _aiRepo;

        private static AppStrings S => AppStrings.Instance;
        /// <summary>
        /// Empty until the session check succeeds; calendar sync runs only once this holds a
        /// non-blank email.
        /// </summary>
        private string _syncOwnerEmail = string.Empty;

        public DashboardPage()
        {
            // Must run first, because the button list and every call below use the named XAML
            // elements.
            InitializeComponent();

            _menuButtons = new List<Button>
            {
                BtnDashboard,
                BtnClients,
                BtnCalendar,
                BtnCases,
                BtnSamples,
                BtnLawCodes,
                BtnUsefulPhones,
                BtnAiAssistant,
                BtnSettings
            };

            ContentFrame.Navigate(typeof(DashboardHomePage));
            // Started without awaiting so the constructor does not block; the profile texts fill
            // in when the lookup completes.
            _ = LoadProfileAsync();
            RefreshLanguage();
            InitializeConnectionMonitoring();
            InitializeSyncMonitoring();
            // Every handler subscribed here and in InitializeSyncMonitoring is removed again in
            // DashboardPage_Unloaded.
            SyncErrorNotifier.OnSyncError += OnSyncError;
            SyncErrorNotifier.OnSyncSuccess += OnSyncSuccess;
            SaveNotifier.OnSaveSuccess += OnSaveSuccess;
            SaveNotifier.OnSaveError += OnSaveError;
            Unloaded += DashboardPage_Unloaded;
            // Started last and not awaited; any exception is caught inside the method.
            _ = InitializeGlobalSyncAsync();

        }

        /// <summary>
        /// Validates the session, then creates and initializes the seven repositories in a fixed
        /// sequence before allowing sync. A missing token, profile or profile email clears the
        /// session and returns to the login page. A failure in any repository's InitializeAsync
        /// jumps to the catch, leaving that repository and all later ones null and the gate never
        /// opened by this call.
        /// </summary>
        private async Task InitializeGlobalSyncAsync()
        {
            try
            {
                var token = SecureSessionStore.GetToken();
                var profile = await SecureSessionStore.GetProfileAsync();

                if (string.IsNullOrWhiteSpace(token) ||
                    profile == null ||
                    string.IsNullOrWhiteSpace(profile.Email))
                {
                    SecureSessionStore.ClearAll();
                    ApiClient.ClearBearer();

                    // The frame change is queued through DispatcherQueue so it happens on the UI
                    // thread.
                    DispatcherQueue.TryEnqueue(() =>
                    {
                        Frame.Navigate(typeof(LoginPage));
                    });

                    return;
                }

                // The trimmed email is used both for the cached database owner and for calendar
                // sync requests.
                _syncOwnerEmail = profile.Email.Trim();
                UserDatabase.CacheEmail(_syncOwnerEmail);

                var dbPath = UserDatabase.GetPath();

                // Every repository receives the same database path and is awaited before the next
                // is created.
                _clientsRepo = new ClientsRepository(dbPath);
                await _clientsRepo.InitializeAsync();

                _prototypesRepo = new PrototypesRepository(dbPath);
                await _prototypesRepo.InitializeAsync();

                _lawCodesRepo = new LawCodesRepository(dbPath);
                await _lawCodesRepo.InitializeAsync();

                _usefulPhonesRepo = new UsefulPhonesRepository(dbPath);
                await _usefulPhonesRepo.InitializeAsync();

                _calendarEventsRepo = new CalendarEventsRepository(dbPath);
                await _calendarEventsRepo.InitializeAsync();

                _casesRepo = new CasesRepository(dbPath);
                await _casesRepo.InitializeAsync();

                _aiRepo = new AiHistoryRepository(dbPath);
                await _aiRepo.InitializeAsync();

                // Run only once the cases repository exists, since the storage figure comes from
                // it.
                _ = UpdateStorageIndicatorAsync();

                // The retry service is given the same sync entry point used by the timer, then
                // started.
                OnlineSyncRetryService.Configure(RequestAllSyncsAsync);
                OnlineSyncRetryService.Start();

                // Opened only after all repositories exist; until then RequestAllSyncsAsync
                // returns at its first check.
                SyncGate.Allow();

                // One immediate sync, after which the timer repeats it every 30 seconds.
                _ = RequestAllSyncsAsync();
                StartBackgroundSyncTimer();
            }
            catch (Exception ex)
            {
                SyncErrorNotifier.Notify("Initialization", ex.Message);
            }
        }

        private void StartBackgroundSyncTimer()
        {
            // Stopping a previous timer first keeps a second call from leaving two timers firing.
            _backgroundSyncTimer?.Stop();

            _backgroundSyncTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(30)
            };

            // Each tick starts a sync without awaiting it, so the timer keeps its schedule
            // regardless of how long a sync takes.
            _backgroundSyncTimer.Tick += (_, _) =>
            {
                _ = RequestAllSyncsAsync();
            };

            _backgroundSyncTimer.Start();
        }

        /// <summary>
        /// Returns at once while SyncGate is blocked or the retry service reports offline. The
        /// coordinators are only asked to sync and are not awaited, while the case and AI services
        /// are awaited one after another; an exception from one stops the rest of that run and is
        /// reported with the "Sync" source.
        /// </summary>
        private async Task RequestAllSyncsAsync()
        {
            try
            {
                if (!SyncGate.IsSyncAllowed)
                    return;

                if (!OnlineSyncRetryService.IsOnline())
                    return;

                if (_lawCodesRepo != null)
                    LawCodesSyncCoordinator.RequestSyncNow(_lawCodesRepo);

                if (_usefulPhonesRepo != null)
                    UsefulPhonesSyncCoordinator.RequestSyncNow(_usefulPhonesRepo);

                if (_clientsRepo != null)
                    ClientsSyncCoordinator.RequestSyncNow(_clientsRepo);

                if (_prototypesRepo != null)
                    SamplesSyncCoordinator.RequestSyncNow(_prototypesRepo);

                // Calendar sync also needs the owner email, so it is skipped until the session
                // check has set one.
                if (_calendarEventsRepo != null && !string.IsNullOrWhiteSpace(_syncOwnerEmail))
                    CalendarEventsSyncCoordinator.RequestSyncNow(_calendarEventsRepo, _syncOwnerEmail);

                if (_casesRepo != null)
                {
                    // Run in this order: cases, notes, deadlines, files.
                    await CasesSyncService.SyncNowAsync(_casesRepo);
                    await NotesSyncService.SyncNowAsync(_casesRepo);
                    await DeadlinesSyncService.SyncNowAsync(_casesRepo);
                    await FilesSyncService.SyncNowAsync(_casesRepo);
                }

                if (_aiRepo != null)
                {
                    // Conversations are synced before messages.
                    await AiConversationsSyncService.SyncNowAsync(_aiRepo);
                    await AiMessagesSyncService.SyncNowAsync(_aiRepo);
                }
            }
            catch (Exception ex)
            {
                SyncErrorNotifier.Notify("Sync", ex.Message);
            }
        }

        /// <summary>
        /// The gate is blocked first so that timer ticks or retry callbacks already in flight
        /// return at their gate check.
        /// </summary>
        private void DashboardPage_Unloaded(object sender, RoutedEventArgs e)
        {
            SyncGate.Block();

            _backgroundSyncTimer?.Stop();
            _backgroundSyncTimer = null;

            OnlineSyncRetryService.Stop();

            SyncErrorNotifier.OnSyncError -= OnSyncError;
            SyncErrorNotifier.OnSyncSuccess -= OnSyncSuccess;
            SaveNotifier.OnSaveSuccess -= OnSaveSuccess;
            SaveNotifier.OnSaveError -= OnSaveError;
            SamplesSyncCoordinator.OnSyncStarted -= OnSyncStarted;
            SamplesSyncCoordinator.OnSyncCompleted -= OnSyncCompleted;
            LawCodesSyncCoordinator.OnSyncStarted -= OnSyncStarted;
            LawCodesSyncCoordinator.OnSyncCompleted -= OnSyncCompleted;
            UsefulPhonesSyncCoordinator.OnSyncStarted -= OnSyncStarted;
            UsefulPhonesSyncCoordinator.OnSyncCompleted -= OnSyncCompleted;
            CalendarEventsSyncCoordinator.OnSyncStarted -= OnSyncStarted;
            CalendarEventsSyncCoordinator.OnSyncCompleted -= OnSyncCompleted;
        }

        /// <summary>
        /// The source and message are not shown; any sync error only reveals the failure indicator
        /// with a generic localized text.
        /// </summary>
        private void OnSyncError(string source, string message)
        {
            DispatcherQueue.TryEnqueue(() =>
            {
                SyncFailureIndicator.Visibility = Visibility.Visible;
                SyncFailureText.Text = S.SyncFailed;
            });
        }

        /// <summary>
        /// A successful sync hides the failure indicator and refreshes the storage figures, since
        /// files may have changed.
        /// </summary>
        private void OnSyncSuccess()
        {
            DispatcherQueue.TryEnqueue(() =>
            {
                SyncFailureIndicator.Visibility = Visibility.Collapsed;
            });

            _ = UpdateStorageIndicatorAsync();
        }

        /// <summary>
        /// Compares the cases repository's total file size with MainWindow.StorageLimitBytes and
        /// updates text, bar width and colors. Example: usage at 80% of the limit gives percentage
        /// 80, a bar width of 48 out of 60, and the 75–90 color branch. At 150% the width is capped
        /// at 60 and isOverLimit hides the indicator while showing the warning. Exceptions are
        /// discarded, leaving the previous display.
        /// </summary>
        public async Task UpdateStorageIndicatorAsync()
        {
            try
            {
                if (_casesRepo == null) return;

                var totalBytes = await _casesRepo.GetTotalFileSizeAsync();
                // The cast to double keeps the division from truncating to zero as integer
                // division would.
                var percentage = (totalBytes / (double)MainWindow.StorageLimitBytes) * 100;
                var isOverLimit = totalBytes >= MainWindow.StorageLimitBytes;

                DispatcherQueue.TryEnqueue(() =>
                {
                    var usedFormatted = CaseFile.FormatFileSize(totalBytes);
                    var totalFormatted = CaseFile.FormatFileSize(MainWindow.StorageLimitBytes);
                    StorageText.Text = $"{usedFormatted} / {totalFormatted}";

                    // The bar's full width is 60, reached at 100%.
                    var progressWidth = (Math.Min(percentage, 100) / 100) * 60;
                    StorageProgressFill.Width = progressWidth;

                    // Thresholds are checked from highest down, so 95% takes the first branch, not
                    // the second.
                    if (percentage >= 90)
                    {
                        StorageProgressFill.Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 181, 18, 34));
                        StorageIcon.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 181, 18, 34));
                    }
                    else if (percentage >= 75)
                    {
                        StorageProgressFill.Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 228, 122, 17));
                        StorageIcon.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 228, 122, 17));
                    }
                    else
                    {
                        StorageProgressFill.Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 0, 129, 240));
                        StorageIcon.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 113, 118, 128));
                    }

                    // The indicator stays hidden at zero bytes as well as at or over the limit,
                    // where the warning takes its place.
                    StorageIndicator.Visibility = totalBytes > 0 && !isOverLimit ? Visibility.Visible : Visibility.Collapsed;
                    StorageLimitWarning.Visibility = isOverLimit ? Visibility.Visible : Visibility.Collapsed;
                    StorageLimitText.Text = S.StorageLimitReached;
                });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The context argument is unused; success and error differ only in icon, color and
        /// localized texts on the same overlay.
        /// </summary>
        private void OnSaveSuccess(string context)
        {
            DispatcherQueue.TryEnqueue(() =>
            {
                SaveNotificationIcon.Glyph = "\uE73E";
                SaveNotificationIcon.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 39, 206, 78));
                SaveNotificationTitle.Text = S.SaveSuccessTitle;
                SaveNotificationMessage.Text = S.SaveSuccessMessage;
                SaveNotificationCloseButton.Content = S.CloseButton;
                SaveNotificationOverlay.Visibility = Visibility.Visible;
            });
        }

        private void OnSaveError(string context)
        {
            DispatcherQueue.TryEnqueue(() =>
            {
                SaveNotificationIcon.Glyph = "\uE783";
                SaveNotificationIcon.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 228, 17, 37));
                SaveNotificationTitle.Text = S.SaveErrorTitle;
                SaveNotificationMessage.Text = S.SaveErrorMessage;
                SaveNotificationCloseButton.Content = S.CloseButton;
                SaveNotificationOverlay.Visibility = Visibility.Visible;
            });
        }

        /// <summary>
        /// Hides the overlay shared by the save success and error messages.
        /// </summary>
        private void SaveNotificationClose_Click(object sender, RoutedEventArgs e)
        {
            SaveNotificationOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// A null profile leaves the name and email texts unchanged. The name is trimmed so a lone
        /// first name loses the trailing space, and if both parts are blank the joined " " trims to
        /// empty and the localized signed-in text is shown instead.
        /// </summary>
        private async Task LoadProfileAsync()
        {
            var profile = await SecureSessionStore.GetProfileAsync();

            if (profile != null)
            {
                var fullName = $"{profile.FirstName} {profile.LastName}".Trim();
                UserNameText.Text = string.IsNullOrWhiteSpace(fullName) ? S.SignedIn : fullName;
                UserEmailText.Text = profile.Email ?? "—";
            }
        }

        /// <summary>
        /// Stops periodic sync and drops the repository references before clearing the session,
        /// cached keys and API bearer, then returns to the login page.
        /// </summary>
        private void Logout_Click(object sender, RoutedEventArgs e)
        {
            _backgroundSyncTimer?.Stop();
            _backgroundSyncTimer = null;

            _clientsRepo = null;
            _prototypesRepo = null;
            _lawCodesRepo = null;
            _usefulPhonesRepo = null;
            _calendarEventsRepo = null;
            _casesRepo = null;

            SecureSessionStore.ClearAll();
            App.EncryptionKeyService.ClearInMemoryCache();
            ApiClient.ClearBearer();
            Frame.Navigate(typeof(LoginPage));
        }

        /// <summary>
        /// Reapplies localized menu texts; the page title is refreshed only when a menu button
        /// currently carries the selected style.
        /// </summary>
        public void RefreshLanguage()
        {
            TextDashboard.Text = S.MenuDashboard;
            TextClients.Text = S.MenuClients;
            TextCalendar.Text = S.MenuCalendar;
            TextCases.Text = S.MenuCases;
            TextSamples.Text = S.MenuSamples;
            TextLawCodes.Text = S.MenuLawCodes;
            TextUsefulPhones.Text = S.MenuUsefulPhones;
            TextAiAssistant.Text = S.MenuAiAssistant;
            TextSettings.Text = S.MenuSettings;
            TextLogout.Text = S.Logout;

            // The selected button is recognized by its Style being the same resource object as the
            // selected style, as assigned in Menu_Click and NavigateToMenu.
            var selectedButton = _menuButtons.FirstOrDefault(b => b.Style == (Style)Application.Current.Resources["SidebarButtonSelectedStyle"]);
            if (selectedButton?.Tag?.ToString() is string tag)
            {
                PageTitle.Text = GetMenuTitle(tag);
            }
        }

        /// <summary>
        /// Tags are fixed keys matched exactly, including case and spaces; an unknown tag is
        /// returned unchanged as its own title.
        /// </summary>
        private string GetMenuTitle(string tag)
        {
            return tag switch
            {
                "Dashboard" => S.MenuDashboard,
                "Clients" => S.MenuClients,
                "Calendar" => S.MenuCalendar,
                "Cases" => S.MenuCases,
                "Samples" => S.MenuSamples,
                "Law Codes" => S.MenuLawCodes,
                "Useful phones" => S.MenuUsefulPhones,
                "AI Assistant" => S.MenuAiAssistant,
                "Settings" => S.MenuSettings,
                _ => tag
            };
        }

        /// <summary>
        /// Resets every button to the normal style, marks the clicked one, then loads the page for
        /// its tag. A button with no tag is treated as Dashboard, and a tag not listed clears the
        /// frame.
        /// </summary>
        private void Menu_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button) return;

            var normalStyle = (Style)Application.Current.Resources["SidebarButtonStyle"];
            var selectedStyle = (Style)Application.Current.Resources["SidebarButtonSelectedStyle"];

            foreach (var b in _menuButtons)
                b.Style = normalStyle;

            button.Style = selectedStyle;

            var tag = button.Tag?.ToString() ?? "Dashboard";
            PageTitle.Text = GetMenuTitle(tag);

            switch (tag)
            {
                case "Clients": ContentFrame.Navigate(typeof(ClientsPage)); break;
                case "Law Codes": ContentFrame.Navigate(typeof(LawCodesPage)); break;
                case "Useful phones": ContentFrame.Navigate(typeof(UsefulPhonesPage)); break;
                case "Calendar": ContentFrame.Navigate(typeof(CalendarPage)); break;
                case "Samples": ContentFrame.Navigate(typeof(PrototypesPage)); break;
                case "Cases": ContentFrame.Navigate(typeof(CasesPage)); break;
                case "AI Assistant": ContentFrame.Navigate(typeof(AiAssistantPage)); break;
                case "Settings": ContentFrame.Navigate(typeof(SettingsPage)); break;
                case "Dashboard": ContentFrame.Navigate(typeof(DashboardHomePage)); break;
                default: ContentFrame.Content = null; break;
            }
        }

        public void NavigateToMenu(string menuName)
        {
            // Navigates with no parameter.
            NavigateToMenu(menuName, null);
        }

        /// <summary>
        /// Only Calendar receives the parameter. An unknown menu name shows the home page, but no
        /// button matches it, so all buttons end up in the normal style and the title is left as it
        /// was.
        /// </summary>
        public void NavigateToMenu(string menuName, object? parameter)
        {
            var normalStyle = (Style)Application.Current.Resources["SidebarButtonStyle"];
            var selectedStyle = (Style)Application.Current.Resources["SidebarButtonSelectedStyle"];

            foreach (var button in _menuButtons)
            {
                if (button.Tag?.ToString() == menuName)
                {
                    button.Style = selectedStyle;
                    PageTitle.Text = GetMenuTitle(menuName);
                }
                else
                {
                    button.Style = normalStyle;
                }
            }

            switch (menuName)
            {
                case "Clients": ContentFrame.Navigate(typeof(ClientsPage)); break;
                case "Calendar": ContentFrame.Navigate(typeof(CalendarPage), parameter); break;
                case "Cases": ContentFrame.Navigate(typeof(CasesPage)); break;
                case "Samples": ContentFrame.Navigate(typeof(PrototypesPage)); break;
                case "Law Codes": ContentFrame.Navigate(typeof(LawCodesPage)); break;
                case "Useful phones": ContentFrame.Navigate(typeof(UsefulPhonesPage)); break;
                case "AI Assistant": ContentFrame.Navigate(typeof(AiAssistantPage)); break;
                case "Settings": ContentFrame.Navigate(typeof(SettingsPage)); break;
                default: ContentFrame.Navigate(typeof(DashboardHomePage)); break;
            }
        }

        /// <summary>
        /// The connection display is refreshed once now, on every network status change, and every
        /// five seconds by the periodic loop.
        /// </summary>
        private void InitializeConnectionMonitoring()
        {
            _connectionIndicator = FindDescendant<Ellipse>(this, "DashboardConnectionIndicator");
            _connectionStatusText = FindDescendant<TextBlock>(this, "DashboardConnectionText");

            UpdateConnectionStatus();

            Windows.Networking.Connectivity.NetworkInformation.NetworkStatusChanged += (_) =>
            {
                DispatcherQueue.TryEnqueue(() =>
                {
                    UpdateConnectionStatus();
                });
            };

            _ = PeriodicConnectionCheckAsync();
        }

        /// <summary>
        /// Depth-first search that checks each child and then its whole subtree before the next
        /// sibling, returning the first element of type T whose Name matches, or the first of type
        /// T when name is null. Returns null if nothing matches.
        /// </summary>
        private static T? FindDescendant<T>(DependencyObject root, string? name = null) where T : FrameworkElement
        {
            int count = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                var child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(root, i);

                if (child is T typedChild)
                {
                    if (name == null || typedChild.Name == name)
                        return typedChild;
                }

                var result = FindDescendant<T>(child, name);
                if (result != null)
                    return result;
            }

            return null;
        }

        private void UpdateConnectionStatus()
        {
            var profile = Windows.Networking.Connectivity.NetworkInformation.GetInternetConnectionProfile();
            // Counts as connected only at InternetAccess level; a null profile makes the
            // comparison false, so it shows as disconnected.
            bool isConnected = profile?.GetNetworkConnectivityLevel() ==
                Windows.Networking.Connectivity.NetworkConnectivityLevel.InternetAccess;

            if (_connectionIndicator != null)
            {
                _connectionIndicator.Fill = new Microsoft.UI.Xaml.Media.SolidColorBrush(
                    isConnected
                        ? Windows.UI.Color.FromArgb(255, 39, 206, 78)
                        : Windows.UI.Color.FromArgb(255, 228, 17, 37));
            }

            if (_connectionStatusText != null)
            {
                _connectionStatusText.Text = isConnected ? S.Connected : S.NoInternet;
            }
        }

        /// <summary>
        /// Loops with no exit condition, queuing a status refresh on the UI thread every five
        /// seconds.
        /// </summary>
        private async Task PeriodicConnectionCheckAsync()
        {
            while (true)
            {
                await Task.Delay(5000);
                DispatcherQueue.TryEnqueue(() =>
                {
                    UpdateConnectionStatus();
                });
            }
        }

        /// <summary>
        /// Only the four coordinators hooked here drive the spinner; the case and AI sync services
        /// do not.
        /// </summary>
        private void InitializeSyncMonitoring()
        {
            _syncIndicator = FindDescendant<Border>(this, "SyncIndicator");
            _syncIcon = FindDescendant<FontIcon>(this, "SyncIcon");

            LawCodesSyncCoordinator.OnSyncStarted += OnSyncStarted;
            LawCodesSyncCoordinator.OnSyncCompleted += OnSyncCompleted;
            UsefulPhonesSyncCoordinator.OnSyncStarted += OnSyncStarted;
            UsefulPhonesSyncCoordinator.OnSyncCompleted += OnSyncCompleted;

            SamplesSyncCoordinator.OnSyncStarted += OnSyncStarted;
            SamplesSyncCoordinator.OnSyncCompleted += OnSyncCompleted;

            CalendarEventsSyncCoordinator.OnSyncStarted += OnSyncStarted;
            CalendarEventsSyncCoordinator.OnSyncCompleted += OnSyncCompleted;

            // Sets the starting visibility from the coordinators' current IsSyncing flags in case
            // a sync is already running.
            UpdateSyncIndicator();
        }

        private void OnSyncStarted()
        {
            DispatcherQueue.TryEnqueue(() =>
            {
                // The show time is recorded only when the indicator turns visible, so a second
                // start during a sync does not extend the minimum display time.
                if (_syncIndicator != null && _syncIndicator.Visibility != Visibility.Visible)
                {
                    _syncShowTime = DateTime.UtcNow;
                    _syncIndicator.Visibility = Visibility.Visible;
                }
                // Called on every start; StartSyncAnimation replaces any running animation timer.
                StartSyncAnimation();
            });
        }

        private void OnSyncCompleted()
        {
            _ = HideSyncIndicatorWithMinDelayAsync();
        }

        /// <summary>
        /// Keeps the indicator up for at least two seconds from when it appeared. Example: a sync
        /// finishing 0.5 s after showing waits a further 1.5 s. It then hides only if none of the
        /// four coordinators is still syncing, so one finishing while another runs leaves the
        /// spinner on.
        /// </summary>
        private async Task HideSyncIndicatorWithMinDelayAsync()
        {
            var elapsed = DateTime.UtcNow - _syncShowTime;
            var minDisplayTime = TimeSpan.FromSeconds(2);

            if (elapsed < minDisplayTime)
            {
                var remainingTime = minDisplayTime - elapsed;
                await Task.Delay(remainingTime);
            }

            DispatcherQueue.TryEnqueue(() =>
            {
                if (!LawCodesSyncCoordinator.IsSyncing && !UsefulPhonesSyncCoordinator.IsSyncing && !SamplesSyncCoordinator.IsSyncing && !CalendarEventsSyncCoordinator.IsSyncing)
                {
                    if (_syncIndicator != null)
                    {
                        _syncIndicator.Visibility = Visibility.Collapsed;
                    }
                    StopSyncAnimation();
                }
            });
        }

        private void UpdateSyncIndicator()
        {
            if (_syncIndicator != null)
            {
                _syncIndicator.Visibility = (LawCodesSyncCoordinator.IsSyncing || UsefulPhonesSyncCoordinator.IsSyncing || SamplesSyncCoordinator.IsSyncing || CalendarEventsSyncCoordinator.IsSyncing)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
        }

        private void StartSyncAnimation()
        {
            if (_syncIcon == null) return;

            var rotateTransform = new Microsoft.UI.Xaml.Media.RotateTransform
            {
                CenterX = 9.0,
                CenterY = 9.0
            };
            _syncIcon.RenderTransform = rotateTransform;

            // The angle is held in the tick closure; 6 degrees every 50 ms is 120 degrees per
            // second, a full turn every 3 seconds, kept between 0 and 354 by the modulo.
            int angle = 0;
            _syncAnimationTimer?.Stop();
            _syncAnimationTimer = new DispatcherTimer();
            _syncAnimationTimer.Interval = TimeSpan.FromMilliseconds(50);
            _syncAnimationTimer.Tick += (s, e) =>
            {
                angle = (angle + 6) % 360;
                rotateTransform.Angle = angle;
            };
            _syncAnimationTimer.Start();
        }

        /// <summary>
        /// Besides stopping the timer, resets the angle so the icon rests unrotated.
        /// </summary>
        private void StopSyncAnimation()
        {
            if (_syncAnimationTimer != null)
            {
                _syncAnimationTimer.Stop();
                _syncAnimationTimer = null;
            }

            if (_syncIcon?.RenderTransform is Microsoft.UI.Xaml.Media.RotateTransform rt)
            {
                rt.Angle = 0;
            }
        }
    }
}
