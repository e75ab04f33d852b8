/*
 * Code-behind for a page that creates or edits one prototype record: a title plus a rich-text body
 * stored as RTF. Navigation supplies a record id, with 0 meaning a new record. On Loaded,
 * InitAsync opens the prototypes and clients repositories and then clears or fills the form. Save
 * and Delete write through the repository, request a sync and navigate back. The formatting
 * toolbar and the editor selection update each other, and _syncingFormatUi stops that two-way
 * update from looping. Generate fills tags for a chosen client and saves a Word document, and a
 * badge shows sync state, refreshed whenever the sync coordinator reports completion.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using alteNor.Data;
using alteNor.Helpers;
using alteNor.Localization;
using alteNor.Models;

namespace alteNor.Views;

public sealed partial class PrototypeEditPage : Page
{
    /// <summary>
    /// Stays null until InitAsync runs, and each handler that needs it returns early while it is
    /// null.
    /// </summary>
    private PrototypesRepository? _repo;
    /// <summary>
    /// 0 marks an unsaved record. It is set from the navigation parameter, replaced by the inserted
    /// id on first save, and reset to 0 if the stored record is missing.
    /// </summary>
    private int _id;
    private Prototype? _model;
    /// <summary>
    /// True only while Editor_SelectionChanged copies selection state into toolbar controls, so
    /// handlers that would write formatting back return at once.
    /// </summary>
    private bool _syncingFormatUi;
    private ClientsRepository? _clientsRepo;

    private static AppStrings S => AppStrings.Instance;

    public PrototypeEditPage()
    {
        InitializeComponent();
        ApplyLanguage();

        // OnNavigatedTo runs before Loaded, so _id is already set when InitAsync chooses between
        // new and edit; subscribing after init means callbacks find the repositories created.
        Loaded += async (_, _) =>
        {
            await InitAsync();
            SamplesSyncCoordinator.OnSyncCompleted += OnSamplesSynced;
        };

        // Removing the handler here keeps the static coordinator event from calling a page that is
        // no longer shown, and balances the subscription added on each Loaded.
        Unloaded += (_, _) =>
        {
            SamplesSyncCoordinator.OnSyncCompleted -= OnSamplesSynced;
        };
    }

    private void OnSamplesSynced()
    {
        // Work is queued on the page's dispatcher because it touches controls. Only _model and the
        // badge are refreshed; form fields keep any unsaved edits, which Save later copies into
        // the new _model.
        DispatcherQueue.TryEnqueue(async () =>
        {
            if (_repo == null || _id == 0) return;

            var updated = await _repo.GetByIdAsync(_id);
            if (updated != null)
            {
                _model = updated;
                UpdateSyncBadge();
            }
        });
    }

    // ── Sync Badge ──

    private void UpdateSyncBadge()
    {
        // A new record shows no badge.
        if (_model == null || _id == 0)
        {
            SyncBadge.Visibility = Visibility.Collapsed;
            return;
        }

        SyncBadge.Visibility = Visibility.Visible;

        // Any nonzero SyncStatus shows the needs-sync style; only zero shows the uploaded style.
        if (_model.SyncStatus != 0)
        {
            SyncBadge.Background = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 254, 251, 245));
            SyncBadgeIcon.Glyph = "\uE895";
            SyncBadgeIcon.Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 228, 122, 17));
            ToolTipService.SetToolTip(SyncBadge, S.NeedsSync);
        }
        else
        {
            SyncBadge.Background = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 240, 253, 242));
            SyncBadgeIcon.Glyph = "\uE73E";
            SyncBadgeIcon.Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 23, 150, 53));
            ToolTipService.SetToolTip(SyncBadge, S.Uploaded);
        }
    }

    private void ApplyLanguage()
    {
        TitleBox.PlaceholderText = S.PrototypeTitlePlaceholder;
        SaveBtn.Content = S.Save;
        OperationsTitle.Text = S.Operations;
        GenerateBtnText.Text = S.Generate;
        DeleteBtnText.Text = S.Delete;
        TagsTitle.Text = S.Tags;

        ParaNormalItem.Content = S.NormalStyle;
        ParaHeading1Item.Content = S.Heading1Style;
        ParaHeading2Item.Content = S.Heading2Style;
    }

    // ── Generate Document ──

    private async void Generate_Click(object sender, RoutedEventArgs e)
    {
        // Nothing happens until InitAsync has created the clients repository.
        if (_clientsRepo == null) return;

        // 1. Get RTF from the editor.
        Editor.Document.GetText(TextGetOptions.FormatRtf, out var sourceRtf);
        // Uses the typed title trimmed, then the stored title, then the literal "Prototype". For
        // example, "  Offer  " gives "Offer", and a blank box with a null stored title gives
        // "Prototype".
        var protoTitle = (TitleBox.Text ?? "").Trim();
        if (string.IsNullOrWhiteSpace(protoTitle))
            protoTitle = _model?.Title ?? "Prototype";

        // 2. Pick a client.
        var client = await PrototypeGenerationFlow.PickClientAsync(_clientsRepo, XamlRoot);
        if (client == null) return;

        // The picked client is re-read by id so tag replacement uses the repository's full record;
        // either lookup returning null aborts. The RTF comes from the editor, so unsaved edits are
        // included.
        var fullClient = await _clientsRepo.GetByIdAsync(client.Id);
        if (fullClient == null) return;

        // 3. Replace tags and save as Word document directly.
        var generatedRtf = PrototypeGenerationFlow.BuildRtfForClient(sourceRtf ?? "", fullClient);
        await PrototypeGenerationFlow.SaveAsWordAsync(generatedRtf, protoTitle, fullClient, XamlRoot);
    }

    // ── Format toolbar ──

    private void Editor_SelectionChanged(object sender, RoutedEventArgs e)
    {
        if (_syncingFormatUi)
            return;

        try
        {
            _syncingFormatUi = true;
            var sel = Editor.Document.Selection;
            var cf = sel.CharacterFormat;
            var pf = sel.ParagraphFormat;

            // Underline counts as on for any underline type other than None.
            BoldBtn.IsChecked = cf.Bold == FormatEffect.On;
            ItalicBtn.IsChecked = cf.Italic == FormatEffect.On;
            UnderlineBtn.IsChecked = cf.Underline != UnderlineType.None;

            // Sync paragraph style dropdown
            if (ParaStyleBox != null)
            {
                int styleIndex = 0; // Normal
                // Headings are recognised by bold plus size thresholds set just below the preset
                // sizes 22 and 18. For example, bold at 18 maps to index 2, while non-bold text at
                // 22 maps to 0 (Normal).
                if (cf.Bold == FormatEffect.On && cf.Size >= 21) styleIndex = 1; // Heading 1
                else if (cf.Bold == FormatEffect.On && cf.Size >= 17) styleIndex = 2; // Heading 2
                // Changing SelectedIndex raises ParaStyleBox_SelectionChanged, which returns
                // because the flag is set, so syncing the dropdown never restyles text.
                if (ParaStyleBox.SelectedIndex != styleIndex)
                    ParaStyleBox.SelectedIndex = styleIndex;
            }
        }
        finally
        {
            // Reset in finally so an exception while reading formats cannot leave the toolbar
            // handlers disabled.
            _syncingFormatUi = false;
        }
    }

    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // A missing or non-int parameter opens the page as a new record.
        _id = e.Parameter is int i ? i : 0;
    }

    private async Task InitAsync()
    {
        // Both repositories use the same database file, and each is initialised before use.
        var dbPath = UserDatabase.GetPath();
        _repo = new PrototypesRepository(dbPath);
        await _repo.InitializeAsync();

        _clientsRepo = new ClientsRepository(dbPath);
        await _clientsRepo.InitializeAsync();

        BuildTagButtons();

        // New-record branch: Delete is hidden, a fresh model is created and the editor is cleared;
        // the badge is left untouched.
        if (_id == 0)
        {
            HeaderTitle.Text = S.NewSample;
            DeleteBtn.Visibility = Visibility.Collapsed;
            _model = new Prototype();
            TitleBox.Text = "";
            Editor.Document.SetText(TextSetOptions.None, "");
            return;
        }

        await LoadFormAsync(_id);
    }

    private async Task LoadFormAsync(int id)
    {
        if (_repo == null) return;
        HeaderTitle.Text = S.EditSample;
        DeleteBtn.Visibility = Visibility.Visible;

        var p = await _repo.GetByIdAsync(id);
        // An id with no stored row falls back to the new-record form and resets _id, so Save
        // inserts instead of updating.
        if (p == null)
        {
            _id = 0;
            HeaderTitle.Text = S.NewSample;
            DeleteBtn.Visibility = Visibility.Collapsed;
            _model = new Prototype();
            TitleBox.Text = "";
            Editor.Document.SetText(TextSetOptions.None, "");
            return;
        }

        _model = p;
        UpdateSyncBadge();
        TitleBox.Text = _model.Title ?? "";

        var body = _model.BodyRtf ?? "";
        // RTF that fails to load leaves the editor empty; the stored body then stays in _model
        // until Save overwrites it with that empty content.
        if (string.IsNullOrWhiteSpace(body))
        {
            Editor.Document.SetText(TextSetOptions.None, "");
        }
        else
        {
            try
            {
                Editor.Document.SetText(TextSetOptions.FormatRtf, body);
            }
            catch
            {
                Editor.Document.SetText(TextSetOptions.None, "");
            }
        }
    }

    private void BuildTagButtons()
    {
        TagsItems.ItemsSource = PrototypeTags.All;
    }

    private void Tag_Click(object sender, RoutedEventArgs e)
    {
        // Only buttons whose Tag holds a string insert anything.
        if (sender is Button b && b.Tag is string tag)
        {
            InsertTag(tag);
        }
    }

    private void InsertTag(string tag)
    {
        // Focus comes first so the selection belongs to the editor. TypeText replaces the selected
        // text or inserts at the caret.
        Editor.Focus(FocusState.Programmatic);
        Editor.Document.Selection.TypeText(tag);
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        if (Frame.CanGoBack) Frame.GoBack();
        else Frame.Navigate(typeof(PrototypesPage));
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_repo == null || _model == null) return;

        var title = (TitleBox.Text ?? "").Trim();
        // A blank or whitespace title stops the save after the dialog; nothing is written.
        if (string.IsNullOrWhiteSpace(title))
        {
            var dlg = new ContentDialog
            {
                Title = S.MissingTitle,
                Content = S.PleaseEnterTitle,
                CloseButtonText = S.OK,
                XamlRoot = XamlRoot
            };
            await dlg.ShowAsync();
            return;
        }

        Editor.Document.GetText(TextGetOptions.FormatRtf, out var rtf);
        _model.Title = title;
        _model.BodyRtf = rtf ?? "";

        if (_id == 0)
        {
            // The returned id switches the page into edit mode.
            _id = await _repo.InsertAsync(_model);
            HeaderTitle.Text = S.EditSample;
            DeleteBtn.Visibility = Visibility.Visible;
        }
        else
        {
            // The stored row is re-read so its Uid and RemoteId are carried over rather than taken
            // from _model. If the row is gone, an error is shown and nothing is saved.
            var current = await _repo.GetByIdAsync(_id);
            if (current == null)
            {
                var dlg = new ContentDialog
                {
                    Title = S.Error,
                    Content = S.RecordNoLongerExists,
                    CloseButtonText = S.OK,
                    XamlRoot = XamlRoot
                };
                await dlg.ShowAsync();
                return;
            }

            _model.Id = _id;
            _model.Uid = current.Uid;
            _model.RemoteId = current.RemoteId;
            await _repo.UpdateAsync(_model);
        }

        // Reached only after a successful insert or update. It is followed by a sync request and
        // navigation back, or to the list page when there is no back stack.
        SaveNotifier.NotifySuccess("Sample");
        SamplesSyncCoordinator.RequestSyncNow(_repo);
        
        if (Frame.CanGoBack)
            Frame.GoBack();
        else
            Frame.Navigate(typeof(PrototypesPage));
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (_repo == null || _id == 0) return;

        // Close is the default button, so pressing Enter cancels.
        var dlg = new ContentDialog
        {
            Title = S.DeletePrototypeTitle,
            Content = S.CannotBeUndone,
            PrimaryButtonText = S.Delete,
            CloseButtonText = S.Cancel,
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot
        };

        var res = await dlg.ShowAsync();
        if (res != ContentDialogResult.Primary) return;

        await _repo.DeleteAsync(_id);
        SamplesSyncCoordinator.RequestSyncNow(_repo);
        if (Frame.CanGoBack) Frame.GoBack();
        else Frame.Navigate(typeof(PrototypesPage));
    }

    // ── Formatting buttons ──

    private void BoldBtn_Click(object sender, RoutedEventArgs e)
    {
        // A ToggleButton has already changed IsChecked when Click fires, so the new state is
        // applied; a null IsChecked counts as off.
        if (_syncingFormatUi)
            return;

        Editor.Focus(FocusState.Programmatic);
        Editor.Document.Selection.CharacterFormat.Bold = BoldBtn.IsChecked == true ? FormatEffect.On : FormatEffect.Off;
    }

    private void ItalicBtn_Click(object sender, RoutedEventArgs e)
    {
        if (_syncingFormatUi)
            return;

        Editor.Focus(FocusState.Programmatic);
        Editor.Document.Selection.CharacterFormat.Italic = ItalicBtn.IsChecked == true ? FormatEffect.On : FormatEffect.Off;
    }

    private void UnderlineBtn_Click(object sender, RoutedEventArgs e)
    {
        if (_syncingFormatUi)
            return;

        Editor.Focus(FocusState.Programmatic);
        Editor.Document.Selection.CharacterFormat.Underline = UnderlineBtn.IsChecked == true ? UnderlineType.Single : UnderlineType.None;
    }

    private void Bullets_Click(object sender, RoutedEventArgs e)
    {
        Editor.Focus(FocusState.Programmatic);
        var pf = Editor.Document.Selection.ParagraphFormat;
        // Bullets toggle off when already set; any other list type becomes bullets.
        pf.ListType = pf.ListType == MarkerType.Bullet ? MarkerType.None : MarkerType.Bullet;
    }

    private void AlignLeft_Click(object sender, RoutedEventArgs e)
    {
        Editor.Focus(FocusState.Programmatic);
        Editor.Document.Selection.ParagraphFormat.Alignment = ParagraphAlignment.Left;
    }

    private void AlignCenter_Click(object sender, RoutedEventArgs e)
    {
        Editor.Focus(FocusState.Programmatic);
        Editor.Document.Selection.ParagraphFormat.Alignment = ParagraphAlignment.Center;
    }

    private void AlignRight_Click(object sender, RoutedEventArgs e)
    {
        Editor.Focus(FocusState.Programmatic);
        Editor.Document.Selection.ParagraphFormat.Alignment = ParagraphAlignment.Right;
    }

    private void ParaStyleBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingFormatUi) return;
        // -1 means nothing is selected, so no style is applied.
        if (ParaStyleBox.SelectedIndex < 0) return;
        Editor.Focus(FocusState.Programmatic);
        var sel = Editor.Document.Selection;
        var cf = sel.CharacterFormat;
        var pf = sel.ParagraphFormat;

        // Each preset sets size, bold and space after, leaving italic and underline as they are.
        // Its sizes clear the 21 and 17 thresholds, so selection sync maps them back to the same
        // index.
        switch (ParaStyleBox.SelectedIndex)
        {
            case 0: // Normal
                cf.Size = 14;
                cf.Bold = FormatEffect.Off;
                pf.SpaceAfter = 6;
                break;
            case 1: // Heading 1
                cf.Size = 22;
                cf.Bold = FormatEffect.On;
                pf.SpaceAfter = 10;
                break;
            case 2: // Heading 2
                cf.Size = 18;
                cf.Bold = FormatEffect.On;
                pf.SpaceAfter = 8;
                break;
        }
    }
}
