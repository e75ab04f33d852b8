using Windows.Storage;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System.Security.Cryptography;
using System.Text;
using alteNor.Helpers;
using alteNor.Localization;

namespace alteNor;

/// <summary>
/// Központi application service példányok:
/// – EncryptionKeyService: a privát kulcsok kezelése.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Set once in OnLaunched and stays null until the main window exists.
    /// </summary>
    public static Window? MainWindow { get; private set; }

    // Egyetlen kulcskezelő az egész alkalmazásban.
    internal static EncryptionKeyService EncryptionKeyService { get; } = new();

    private readonly UpdateService _updateService = new();

    public App()
    {
        // A Windows-1250 (Central European) és más kódlapokhoz előbb
        // regisztrálni kell a CodePages encoding providert.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        // Applikáció startupkor érvényesíteni kell a kiválasztott nyelv felülírását!
        AppStrings.ApplyLanguageOverride();

        // Stays after ApplyLanguageOverride, because the selected language must already be in
        // effect at startup when the XAML loads.
        InitializeComponent();

        // Mindig világos mód.
        RequestedTheme = ApplicationTheme.Light;

        // Központi crash-kapcsok.
        UnhandledException += OnXamlUnhandledException;
        // Last-resort hook. The process may still terminate here, so only a fatal report send is
        // started and no dialog is shown.
        AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // Egyszeri migráció: a kulcsalgoritmus-csere miatt a tárolt
        // privát kulcsokat visszaállítjuk.
        if (!LocalData.LocalSettings.Values.TryGetValue("imported_private_keys_reset_v2_algorithm_migration", out _))
        {
            // The flag is written only after the reset returns, so if the reset throws it is tried
            // again on the next launch.
            EncryptionKeyService.ResetForAlgorithmMigration();
            LocalData.LocalSettings.Values["imported_private_keys_reset_v2_algorithm_migration"] = true;
        }

        // A dátum- és időválasztók nyelvét stílusokkal a kiválasztott kultúrára állítjuk.
        var cultureName = AppStrings.Culture.Name;

        var dpStyle = new Style(typeof(DatePicker));
        dpStyle.Setters.Add(new Setter(DatePicker.LanguageProperty, cultureName));

        var tpStyle = new Style(typeof(TimePicker));
        tpStyle.Setters.Add(new Setter(TimePicker.LanguageProperty, cultureName));

        var cdpStyle = new Style(typeof(CalendarDatePicker));
        cdpStyle.Setters.Add(new Setter(CalendarDatePicker.LanguageProperty, cultureName));

        var cvStyle = new Style(typeof(CalendarView));
        cvStyle.Setters.Add(new Setter(CalendarView.LanguageProperty, cultureName));

        // Type-keyed resources act as implicit styles, so every picker and calendar without its
        // own Style gets the selected culture. These lines replace any implicit style for these
        // types already in the resources.
        Resources[typeof(DatePicker)] = dpStyle;
        Resources[typeof(TimePicker)] = tpStyle;
        Resources[typeof(CalendarDatePicker)] = cdpStyle;
        Resources[typeof(CalendarView)] = cvStyle;

        // Main ablak indítása
        _window = new MainWindow();
        MainWindow = _window;
        _window.Activate();

        // Háttér-frissítésfigyelés indítása.
        _updateService.UpdateAvailable += OnUpdateAvailable;
        // The handler is attached before Start, so no notification raised by Start goes unhandled.
        _updateService.Start();

        // Korábban el nem küldött crash-jelentések elküldése a háttérben.
        CrashReportService.FlushPendingAsync();
    }

    private async void OnUpdateAvailable(Models.AppVersionInfo info, bool mandatory)
    {
        // Without a window content root there is no XamlRoot to host the dialog, so the
        // notification is dropped.
        if (_window?.Content is not FrameworkElement root) return;

        // The dialog has to be created on the UI thread, so the work is queued on the root's
        // dispatcher.
        root.DispatcherQueue.TryEnqueue(async () =>
        {
            try
            {
                if (root.XamlRoot == null) return;

                if (await Views.UpdateDialog.ShowAsync(root.XamlRoot, info, mandatory))
                {
                    await Windows.System.Launcher.LaunchUriAsync(new Uri(info.DownloadUrl));

                    // Kötelező frissítésnél kilépés a letöltés indítása után.
                    if (mandatory)
                        Exit();
                }
                else if (mandatory)
                {
                    // Kötelező verziónál felhasználói elutasítás esetén is kilépés
                    Exit();
                }
            }
            catch
            {
                // A frissítés UI/launcher hibája nem foghat crashre.
            }
        });
    }

    private void OnXamlUnhandledException(object sender, Microsoft.UI.Xaml.UnhandledExceptionEventArgs e)
    {
        // Megakadályozzuk, hogy az alkalmazás azonnal elszálljon, lehetőséget adva a Dialog-hívásra
        e.Handled = true;
        // With showDialog set, the user is asked before the report is sent.
        HandleCrash(e.Exception, showDialog: true);
    }

    private void OnDomainUnhandledException(object sender, System.UnhandledExceptionEventArgs e)
    {
        if (e.ExceptionObject is Exception ex)
            CrashReportService.SendAsync(CrashReportService.Build(ex, severity: "fatal"));
    }

    private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        // Marks the exception as observed so it is only reported and not escalated.
        e.SetObserved();
        CrashReportService.SendAsync(CrashReportService.Build(e.Exception, severity: "error"));
    }

    // Dupla kivétel ellen védett: csak egy crash-dialog/küldés fut egyszerre.
    private static int _handlingCrash;

    private void HandleCrash(Exception? ex, bool showDialog)
    {
        // Only the caller that moves the flag from 0 to 1 continues. Crashes that arrive while a
        // report is in progress are dropped, not queued.
        if (System.Threading.Interlocked.CompareExchange(ref _handlingCrash, 1, 0) != 0)
            return;

        var report = CrashReportService.Build(ex, severity: "fatal");

        // A dialog a főablak XamlRoot-jára kerül. Ha nincs ablak,
        // a crash-dialog nem mutatható, közvetlenül küldünk.
        if (showDialog && _window?.Content is FrameworkElement root)
        {
            root.DispatcherQueue.TryEnqueue(async () =>
            {
                try
                {
                    if (root.XamlRoot == null)
                    {
                        _ = CrashReportService.SendAsync(report);
                        return;
                    }

                    string message = $"{ex!.GetType().Name}: {ex.Message}";

                    if (await Views.CrashReportDialog.ShowAsync(root.XamlRoot, message))
                    {
                        await CrashReportService.SendAsync(report);
                    }
                }
                catch
                {
                    // Ha a dialog maga is kivételt dob, a crash-jelentés küldése nem függhet a GUI-tól.
                    try { await CrashReportService.SendAsync(report); } catch { }
                }
                finally
                {
                    // Released only after the dialog and the send finish, so a later crash can be
                    // reported again.
                    System.Threading.Interlocked.Exchange(ref _handlingCrash, 0);
                }
            });
        }
        else
        {
            // No dialog is possible here. The flag is released when the send task completes,
            // whether it succeeded or failed.
            _ = CrashReportService.SendAsync(report).ContinueWith(static _ => System.Threading.Interlocked.Exchange(ref _handlingCrash, 0));
        }
    }

    private Window? _window;
}
