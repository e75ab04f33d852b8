/*
 * Hosts the app's root frame and picks the first page at startup from the stored session. A stored
 * token with a local private key leads to the dashboard. A token without a key leads to key
 * import. No token clears all session data and leads to login. An unauthorized event later clears
 * the session and returns to login on the UI thread, and a separate check compares the summed size
 * of stored case files with a fixed byte limit.
 */
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using alteNor.Helpers;
using alteNor.Localization;
using alteNor.Views;
using System;
using System.IO;
using System.Linq;
using Windows.Foundation;
using Windows.Foundation.Collections;
using WinRT.Interop;
using System.Threading.Tasks;

namespace alteNor
{
    public sealed partial class MainWindow : Window
    {
        public const long StorageLimitBytes = 268435456000L; // 250GB

        public MainWindow()
        {
            InitializeComponent();
            Title = "ObroZoOffice";
            SetWindowIcon();
            // This is public so it can be called again after a culture change; here it sets the
            // disclaimer text before the first page is shown.
            RefreshLanguage();

            if (Content is FrameworkElement rootElement)
                rootElement.Language = AppStrings.Culture.Name;

            var displayArea = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary);
            var workArea = displayArea.WorkArea;
            // The window target is the work area capped at 1920x1080. For example, a 1366x728 work
            // area gives 1366x728, while a 2560x1400 work area gives 1920x1080.
            var targetWidth = Math.Min(1920, workArea.Width);
            var targetHeight = Math.Min(1080, workArea.Height);
            Helpers.WindowMinSize.Apply(this, targetWidth, targetHeight);

            if (AppWindow.Presenter is OverlappedPresenter presenter)
                presenter.Maximize();

            Helpers.UnauthorizedHandler.OnUnauthorized += HandleUnauthorized;

            // Navigate based on whether we have a stored token
            var token = Helpers.SecureSessionStore.GetToken();
            // A token that is empty or only whitespace counts as absent and goes to the login
            // branch.
            if (!string.IsNullOrWhiteSpace(token))
            {
                // Restore the session before entering the app so API calls authenticate correctly.
                Helpers.ApiClient.SetBearer(token);

                // If we already have local key material, skip key import.
                if (App.EncryptionKeyService.HasLocalPrivateKey())
                {
                    // Load the persisted server info.
                    App.EncryptionKeyService.TryLoadPersistedServerInfo();
                    RootFrame.Navigate(typeof(DashboardPage));
                }
                else
                {
                    // Must be SYNCED before continuing.
                    Helpers.SyncGate.Block();
                    RootFrame.Navigate(typeof(PrivateKeyImportPage));
                }
            }
            else
            {
                // Must be SYNCED before continuing
                Helpers.SyncGate.Block();
                // Clearing both the store and the bearer keeps no partial session state when there
                // is no token.
                Helpers.SecureSessionStore.ClearAll();
                Helpers.ApiClient.ClearBearer();
                RootFrame.Navigate(typeof(LoginPage));
            }
        }

        public void RefreshLanguage()
        {
            if (Content is FrameworkElement root)
            {
                if (root.FindName("DisclaimerText") is TextBlock disclaimer)
                    disclaimer.Text = AppStrings.Instance.TestingDisclaimer;
            }
        }

        /// <summary>
        /// A new repository is opened on every call. Any failure in the path lookup, initialization
        /// or summing returns false, so an error is never reported as the limit being reached.
        /// </summary>
        public async Task<bool> IsStorageLimitReachedAsync()
        {
            try
            {
                var dbPath = Helpers.UserDatabase.GetPath();
                var repo = new Data.CasesRepository(dbPath);
                await repo.InitializeAsync();
                var totalSize = await repo.GetTotalFileSizeAsync();
                return totalSize >= StorageLimitBytes;
            }
            catch { return false; }
        }

        private void HandleUnauthorized()
        {
            // The work is queued onto this window's dispatcher so that session clearing and frame
            // navigation run on the UI thread, whichever thread raised the event.
            DispatcherQueue.TryEnqueue(() =>
            {
                Helpers.SecureSessionStore.ClearAll();
                Helpers.ApiClient.ClearBearer();

                // Navigation is skipped when the login page is already shown, so repeated
                // unauthorized signals don't push extra login pages onto the back stack.
                if (RootFrame.Content?.GetType() != typeof(LoginPage))
                {
                    RootFrame.Navigate(typeof(LoginPage));
                }
            });
        }

        private void SetWindowIcon()
        {
            try
            {
                // The AppWindow is resolved from the native window handle. A missing icon file
                // leaves the default icon, and any exception is swallowed so startup continues.
                var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
                var windowId = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(hwnd);
                var appWindow = AppWindow.GetFromWindowId(windowId);
                var iconPath = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico");
                if (System.IO.File.Exists(iconPath))
                    appWindow.SetIcon(iconPath);
            }
            catch { }
        }
    }
}
