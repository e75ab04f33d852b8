/*
 * Fills an RTF template with one client's data and saves the result. PickClientAsync shows a
 * dialog with a live client search and returns the chosen client, or null. BuildRtfForClient loads
 * the template into an off-screen RichEditBox, swaps each tag token for that client's value from
 * PrototypeTags.BuildMap, and reads the RTF back. SaveAsWordAsync asks for a target file, then
 * writes RTF directly or converts it to PDF or DOCX through LibreOffice.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using alteNor.Data;
using alteNor.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using WinRT.Interop;

namespace alteNor.Helpers;

public static class PrototypeGenerationFlow
{
    /// <summary>
    /// Opens a client picker with full-database search and returns the selected client, or null on cancel.
    /// </summary>
    public static async Task<Client?> PickClientAsync(ClientsRepository clientsRepo, Microsoft.UI.Xaml.XamlRoot xamlRoot)
    {
        var loc = Localization.AppStrings.Instance;
        // Set by the SuggestionChosen handler. It is returned only when the dialog closes through
        // the primary button.
        Client? selected = null;

        var box = new AutoSuggestBox
        {
            PlaceholderText = loc.SearchClientsByFields,
            UpdateTextOnSelect = false
        };

        // Each suggestion shows last name, first name and phone, bound to the Client items from
        // the search.
        box.ItemTemplate = (Microsoft.UI.Xaml.DataTemplate)XamlReader.Load(@"
<DataTemplate xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation"">
  <StackPanel Spacing=""2"">
    <TextBlock Text=""{Binding LastName}"" FontWeight=""SemiBold""/>
    <TextBlock Text=""{Binding FirstName}"" Opacity=""0.85""/>
    <TextBlock Text=""{Binding PhoneNumber}"" Opacity=""0.7"" FontSize=""12""/>
  </StackPanel>
</DataTemplate>");

        var pickedText = new TextBlock { Opacity = 0.75, Text = loc.NoClientSelected };
        // Each user keystroke increments this counter, and only the search whose version is still
        // current writes its results. For example, typing "ab" then "abc" starts versions 1 and 2.
        // If search 1 finishes last, 1 != 2 and its results are dropped.
        int searchVersion = 0;
        // Declared before the handlers so they can capture it. It stays null until the dialog is
        // built below.
        Microsoft.UI.Xaml.Controls.ContentDialog? dlg = null;

        async void Box_TextChanged(AutoSuggestBox a, AutoSuggestBoxTextChangedEventArgs args)
        {
            // Ignores text set in code, such as the clearing in SuggestionChosen, so only typing
            // starts a search.
            if (args.Reason != AutoSuggestionBoxTextChangeReason.UserInput)
                return;

            string query = box.Text?.Trim() ?? "";

            // Debounce race guard: only the latest search result is applied.
            var thisVersion = ++searchVersion;

            // Requests at most 10 matches for the trimmed query.
            var results = await clientsRepo.SearchLiteAsync(query, 10);
            if (thisVersion != searchVersion)
                return;

            box.ItemsSource = results;
        }

        void Box_SuggestionChosen(AutoSuggestBox a, AutoSuggestBoxSuggestionChosenEventArgs args)
        {
            if (args.SelectedItem is not Client c)
                return;

            selected = c;
            pickedText.Text = $"{c.LastName} {c.FirstName} • {c.PhoneNumber}";

            // Clearing the box is not user input, so it starts no new search.
            box.Text = "";
            box.ItemsSource = null;

            // OK stays disabled until a client has been chosen.
            if (dlg is not null) dlg.IsPrimaryButtonEnabled = true;
        }

        box.TextChanged += Box_TextChanged;
        box.SuggestionChosen += Box_SuggestionChosen;

        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(new TextBlock { Text = loc.SelectClient, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold });
        panel.Children.Add(box);
        panel.Children.Add(pickedText);

        dlg = new Microsoft.UI.Xaml.Controls.ContentDialog
        {
            Title = loc.GenerateForClient,
            PrimaryButtonText = loc.OK,
            CloseButtonText = loc.Cancel,
            DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Primary,
            Content = panel,
            XamlRoot = xamlRoot,
            IsPrimaryButtonEnabled = false
        };

        var result = await dlg.ShowAsync();
        // Cancel gives null even if a client was picked.
        return result == Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary ? selected : null;
    }

    /// <summary>
    /// Replaces tokens in a source RTF string using a RichEditBox (robust, avoids RTF regex issues).
    /// Returns final RTF string.
    /// </summary>
    public static string BuildRtfForClient(string sourceRtf, Client client)
    {
        // Used only as an RTF engine and never shown; as a XAML control it must be created on the
        // UI thread.
        var reb = new Microsoft.UI.Xaml.Controls.RichEditBox();

        // Blank input is set as empty plain text instead of being parsed as RTF.
        if (string.IsNullOrWhiteSpace(sourceRtf))
            reb.Document.SetText(Microsoft.UI.Text.TextSetOptions.None, "");
        else
            reb.Document.SetText(Microsoft.UI.Text.TextSetOptions.FormatRtf, sourceRtf);

        var map = PrototypeTags.BuildMap(client);

        ReplaceTokensInDocument(reb, map);

        // A null output becomes an empty string.
        reb.Document.GetText(Microsoft.UI.Text.TextGetOptions.FormatRtf, out var outRtf);
        return outRtf ?? "";
    }

    /// <summary>
    /// Searches a plain-text copy for each token and replaces the same character range in the
    /// document through the selection. The text around a token keeps its formatting. The copy is
    /// edited along with the document so later indexes still line up.
    /// </summary>
    private static void ReplaceTokensInDocument(RichEditBox reb, Dictionary<string, string> map)
    {
        // Get plain text for search, but we will do selection replacement using ranges.
        reb.Document.GetText(Microsoft.UI.Text.TextGetOptions.None, out var plain);

        // Replace each token occurrence (OrdinalIgnoreCase for tags)
        foreach (var kv in map)
        {
            string token = kv.Key;
            string val = kv.Value ?? "";

            // Find all occurrences by scanning plain text
            int start = 0;
            while (true)
            {
                // Case-insensitive, so "[First_Name]" also matches.
                int idx = plain.IndexOf(token, start, StringComparison.OrdinalIgnoreCase);
                if (idx < 0) break;

                // Select and replace
                var sel = reb.Document.Selection;
                sel.SetRange(idx, idx + token.Length);
                sel.Text = val;

                // Update local copy + advance
                plain = plain.Remove(idx, token.Length).Insert(idx, val);
                // The search resumes after the inserted value, so a value that contains the same
                // token is not replaced again. For example, "[city]" (6 characters) at index 10
                // replaced by "Rome" (4) makes the next search start at 14. Tokens later in the
                // map still scan the whole text, including values inserted earlier.
                start = idx + val.Length;
            }
        }
    }

    /// <summary>
    /// Save the final RTF to a user-picked location either as RTF, or as Word/PDF using LibreOffice converter.
    /// </summary>
    public static async Task SaveAsWordAsync(string rtf, string prototypeTitle, Client client, Microsoft.UI.Xaml.XamlRoot xamlRoot)
    {
        var picker = new Windows.Storage.Pickers.FileSavePicker();
        picker.FileTypeChoices.Add("PDF (.pdf)", new List<string> { ".pdf" });
        picker.FileTypeChoices.Add("Word (.docx)", new List<string> { ".docx" });
        picker.FileTypeChoices.Add("Word (.doc)", new List<string> { ".doc" });
        picker.FileTypeChoices.Add("Rich Text (.rtf)", new List<string> { ".rtf" });
        // For example, title "Offer" and client "Doe John" give "Offer - Doe John".
        picker.SuggestedFileName = MakeSafeFileName(prototypeTitle) + " - " + MakeSafeFileName(client.LastName + " " + client.FirstName);

        // The picker needs the main window handle; without one, nothing is saved.
        if (App.MainWindow is null) return;

        var hwnd = WindowNative.GetWindowHandle(App.MainWindow);
        InitializeWithWindow.Initialize(picker, hwnd);

        var file = await picker.PickSaveFileAsync();
        // Null when the user cancels the picker.
        if (file is null) return;

        var ext = Path.GetExtension(file.Path).ToLowerInvariant();

        // Both extensions get the raw RTF text, written with the code page passed to
        // Encoding.GetEncoding, with no conversion step.
        if (ext == ".rtf" || ext == ".doc")
        {
            // .doc support: write RTF content (Word can open RTF stored as .doc)
            var rtfEnc = Encoding.GetEncoding(1253);
            await File.WriteAllTextAsync(file.Path, rtf, rtfEnc);
            return;
        }

        // A null path ends the save without writing a file.
        var exe = await LibreOfficeInstallService.EnsureLibreOfficeAsync(xamlRoot);
        if (exe == null) return;

        // Any extension other than .pdf that reaches this point is converted as docx.
        var docxType = ext == ".pdf" ? "pdf" : "docx";
        await LibreOfficeWordConverter.ConvertRtfAsync(rtf, file.Path, docxType, exe, xamlRoot);
    }

    /// <summary>
    /// Null becomes empty, each invalid file-name character becomes '_', and the ends are trimmed.
    /// For example, "A/B " becomes "A_B".
    /// </summary>
    private static string MakeSafeFileName(string s)
    {
        if (s is null) s = "";
        foreach (var ch in Path.GetInvalidFileNameChars())
            s = s.Replace(ch, '_');
        return s.Trim();
    }
}
