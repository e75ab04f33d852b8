/*
 * Shows a modal dialog that explains a crash, shows its message as selectable text with a privacy
 * note, and reports whether the user chose to send the report.
 */
using System.Threading.Tasks;
using alteNor.Localization;

namespace alteNor.Views;

internal static class CrashReportDialog
{
    /// <summary>Asks whether to send the crash report; true = send.</summary>
    public static async Task<bool> ShowAsync(Microsoft.UI.Xaml.XamlRoot xamlRoot, string message)
    {
        var s = AppStrings.Instance;
        var content = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 12, MinWidth = 400 };
        content.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = s.CrashReportMessage,
            TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
            FontSize = 14
        });
        content.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = message,
            TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
            FontSize = 12,
            IsTextSelectionEnabled = true
        });
        content.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = s.CrashReportPrivacy,
            TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
            FontSize = 12
        });

        // A WinUI ContentDialog needs its XamlRoot set, so the caller passes the root of a loaded
        // element; DefaultButton makes Enter choose Send.
        var dlg = new Microsoft.UI.Xaml.Controls.ContentDialog
        {
            Title = s.CrashReportTitle,
            Content = content,
            PrimaryButtonText = s.CrashReportSend,
            CloseButtonText = s.CrashReportDontSend,
            DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Primary,
            XamlRoot = xamlRoot,
        };

        // Only the Send button gives Primary; Don't send, Escape or any other close gives false.
        var result = await dlg.ShowAsync();
        return result == Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary;
    }
}
