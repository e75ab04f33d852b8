/*
 * Builds and shows a modal update dialog for a newer app version and reports whether the user
 * chose the primary download button. The content is a vertical StackPanel with a line holding the
 * latest and current versions, a non-closable error InfoBar when the update is mandatory, a
 * heading, one bulleted line per release note, and a publish timestamp only when that field
 * parses. A mandatory dialog gets no close button, so the primary button is the only button it
 * shows.
 */
using System.Threading.Tasks;

namespace alteNor.Views;

internal static class UpdateDialog
{
    /// <summary>
    /// The caller must pass the XamlRoot of a loaded element, because a WinUI ContentDialog is
    /// shown within that root. Any result other than Primary, such as the close button, yields
    /// false.
    /// </summary>
    public static async Task<bool> ShowAsync(Microsoft.UI.Xaml.XamlRoot xamlRoot, alteNor.Models.AppVersionInfo info, bool mandatory)
    {
        var content = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 12, MinWidth = 400 };
        content.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = $"Νέα έκδοση {info.LatestVersion}  (τρέχουσα: {alteNor.Helpers.UpdateService.CurrentVersion})",
            TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
            FontSize = 14
        });

        // IsClosable is false, so the mandatory warning stays visible for as long as the dialog is
        // open.
        if (mandatory)
        {
            content.Children.Add(new Microsoft.UI.Xaml.Controls.InfoBar
            {
                IsOpen = true,
                IsClosable = false,
                Severity = Microsoft.UI.Xaml.Controls.InfoBarSeverity.Error,
                Title = "Υποχρεωτική ενημέρωση",
                Message = "Η τρέχουσα έκδοσή σας δεν υποστηρίζεται πλέον. Πρέπει να ενημερώσετε για να συνεχίσετε."
            });
        }

        content.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
        {
            Text = "Τι νέο υπάρχει:",
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Margin = new Microsoft.UI.Xaml.Thickness(0, 4, 0, 0)
        });

        // Each note becomes its own indented bullet line; an empty list leaves the heading with
        // nothing under it.
        foreach (var note in info.ReleaseNotes)
        {
            content.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
            {
                Text = "• " + note,
                TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
                FontSize = 13,
                Margin = new Microsoft.UI.Xaml.Thickness(8, 2, 0, 0)
            });
        }

        // The invariant culture and RoundtripKind keep a trailing Z or offset in the stored kind,
        // so ToLocalTime converts correctly; a string that fails to parse simply omits the
        // timestamp line.
        if (System.DateTime.TryParse(info.PublishedAt, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind, out var when))
        {
            content.Children.Add(new Microsoft.UI.Xaml.Controls.TextBlock
            {
                Text = $"Δημοσιεύτηκε: {when.ToLocalTime():dd/MM/yyyy HH:mm}",
                FontSize = 12,
                Foreground = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["SystemControlForegroundBaseMediumBrush"],
                Margin = new Microsoft.UI.Xaml.Thickness(0, 8, 0, 0)
            });
        }

        var dlg = new Microsoft.UI.Xaml.Controls.ContentDialog
        {
            Title = "Διαθέσιμη Ενημέρωση",
            Content = content,
            PrimaryButtonText = "Λήψη",
            DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Primary,
            XamlRoot = xamlRoot,
        };

        // The optional case adds a second, dismissing button; without this line the primary button
        // would be the only button.
        if (!mandatory)
            dlg.CloseButtonText = "Αργότερα";

        // Awaits until the user dismisses the dialog.
        var result = await dlg.ShowAsync();
        return result == Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary;
    }
}
