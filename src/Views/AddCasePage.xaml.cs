/*
 * Loads, refreshes and saves a case on the edit page, and renders its client chips and file list.
 * LoadForEditAsync fills the text boxes and the client, file, note and deadline lists from the
 * local repository. RefreshSyncedDataAsync later re-reads them, keeping rows not yet saved
 * (negative Id) and any title or description the user is editing. Save_Click inserts or updates
 * the case, stores its clients, pushes title or client changes to a linked hearing event and
 * persists pending files. SyncSavedCaseAsync then uploads cases before calendar events, and child
 * rows last. These methods share `_loaded`, `_id`, `_isDraftCase`, `_clientsDirty` and
 * `_selectedClientIds`.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Web.WebView2.Core;
using alteNor.Data;
using alteNor.Helpers;
using alteNor.Localization;
using alteNor.Models;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using WinRT.Interop;

namespace alteNor.Views;

public sealed partial class AddCasePage : Page
{
    private async System.Threading.Tasks.Task RefreshSyncedDataAsync()
    {
        // A new case (id 0 or below) has nothing stored to refresh from.
        if (_repo is null || _id <= 0) return;

        var currentCase = await _repo.GetByIdAsync(_id);
        // A case that has vanished or been soft-deleted elsewhere closes the page instead of
        // showing stale data.
        if (currentCase is null || currentCase.DeletedAt.HasValue)
        {
            if (Frame.CanGoBack) Frame.GoBack();
            return;
        }

        // Ενημέρωση header και πεδίων αν έχουν αλλάξει από κάποιον άλλο
        bool userIsEditingTitle = TitleBox.FocusState != FocusState.Unfocused;
        bool userIsEditingDescription = DescriptionBox.FocusState != FocusState.Unfocused;
        // Dirty means the trimmed box text differs from the stored value. A title stored as
        // "Smith" with the box holding "Smith " is not dirty, but "Smith v" is.
        bool userHasPendingDirtyEdits = _loaded != null
            && (!string.Equals(TitleBox.Text?.Trim() ?? "", _loaded.Title ?? "", StringComparison.Ordinal)
                || !string.Equals(DescriptionBox.Text?.Trim() ?? "", _loaded.Description ?? "", StringComparison.Ordinal));
        // Any focus or pending edit leaves both text boxes and the hearing card alone, so typing
        // is never overwritten.
        bool skipTextBoxOverwrite = userHasPendingDirtyEdits || userIsEditingTitle || userIsEditingDescription;

        // `_loaded` is replaced even when the boxes are kept, so a later save starts from the
        // newest stored row, with the user's text copied in by Save_Click.
        _loaded = currentCase;
        if (!skipTextBoxOverwrite)
        {
            TitleBox.Text = currentCase.Title;
            DescriptionBox.Text = currentCase.Description;
            RefreshHearingUI();
        }

        // Ενημέρωση Αρχείων
        var unsavedFiles = _files.Where(f => f.Id < 0).ToList();
        // Negative ids mark files added on this page but not yet saved; they are appended after
        // the stored rows so a refresh does not drop them. Notes and deadlines below follow the
        // same rule.
        var remoteFiles = await _repo.GetFilesAsync(_id);
        _files = remoteFiles.Concat(unsavedFiles).ToList();
        RefreshFilesUI();

        // Ενημέρωση Σημειώσεων
        var unsavedNotes = _notes.Where(n => n.Id < 0).ToList();
        var remoteNotes = await _repo.GetNotesAsync(_id);
        _notes = remoteNotes.Concat(unsavedNotes).ToList();
        RefreshNotesUI();

        // Ενημέρωση Προθεσμιών
        var unsavedDeadlines = _deadlines.Where(d => d.Id < 0).ToList();
        var remoteDeadlines = await _repo.GetDeadlinesAsync(_id);
        _deadlines = remoteDeadlines.Concat(unsavedDeadlines).ToList();
        RefreshDeadlinesUI();

        // Ενημέρωση Πελατών
        if (!_clientsDirty)
        {
            // Clients are reloaded only while the user has not changed the selection, so unsaved
            // chip removals survive a refresh.
            _selectedClientIds = await _repo.GetClientIdsAsync(_id);
            await RefreshClientsUIAsync();
        }
    }

    // ============================================================
    // LOAD FOR EDIT — reads from local SQLite
    // ============================================================

    private async System.Threading.Tasks.Task LoadForEditAsync(int id)
    {
        if (_repo is null) return;
        var c = await _repo.GetByIdAsync(id);
        // An unknown id turns the page into new-case mode; `_id` 0 makes the next save insert
        // instead of update.
        if (c is null)
        {
            ShowError(S.CaseNotFound);
            _id = 0;
            PageTitleText.Text = S.NewCaseTitle;
            DeleteButton.Visibility = Visibility.Collapsed;
            _loaded = null;
            _isDraftCase = false;
            ClearForm();
            return;
        }

        _loaded = c;
        // SyncStatus -1 marks a draft; Save_Click promotes it for sync after updating.
        _isDraftCase = c.SyncStatus == -1;
        TitleBox.Text = c.Title;
        DescriptionBox.Text = c.Description;

        _selectedClientIds = await _repo.GetClientIdsAsync(id);
        // A fresh load clears the dirty flag so RefreshSyncedDataAsync may reload clients again.
        _clientsDirty = false;
        await RefreshClientsUIAsync();

        _files = await _repo.GetFilesAsync(id);
        RefreshFilesUI();

        _notes = await _repo.GetNotesAsync(id);
        RefreshNotesUI();

        _deadlines = await _repo.GetDeadlinesAsync(id);
        RefreshDeadlinesUI();
        // Runs last, after `_loaded` is set, because it reads the hearing fields from it.
        RefreshHearingUI();
    }

    /// <summary>
    /// Resets every text box, list and count badge to the empty new-case state, including the
    /// hearing and note date pickers.
    /// </summary>
    private void ClearForm()
    {
        TitleBox.Text = "";
        DescriptionBox.Text = "";
        _selectedClientIds.Clear();
        _clientsDirty = false;
        _files.Clear();
        _selectedFileIds.Clear();
        _notes.Clear();
        _deadlines.Clear();
        _isDraftCase = false;

        ClearClientChipsGrid();
        SelectedClientsText.Visibility = Visibility.Visible;
        ClientCountBadge.Visibility = Visibility.Collapsed;

        FilesContainer.ItemsSource = null;
        NoFilesText.Visibility = Visibility.Visible;
        FileCountBadge.Visibility = Visibility.Collapsed;

        NotesContainer.Children.Clear();
        NoNotesText.Visibility = Visibility.Visible;
        NoteCountBadge.Visibility = Visibility.Collapsed;
        NoteDatePicker.Date = GreekTime.Today;

        DeadlinesContainer.Children.Clear();
        NoDeadlinesText.Visibility = Visibility.Visible;
        DeadlineCountBadge.Visibility = Visibility.Collapsed;

        HearingDatePicker.Date = GreekTime.Today;
        HearingCourtBox.Text = "";
        SavedHearingCard.Visibility = Visibility.Collapsed;
        NoHearingText.Visibility = Visibility.Visible;
    }

    // ============================================================
    // SAVE — INSERT/UPDATE into local SQLite, navigate back
    // ============================================================

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_repo is null) return;
        Info.IsOpen = false;

        // A title that is empty or only whitespace stops the save before anything is written.
        var title = TitleBox.Text?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(title))
        {
            ShowError(S.TitleRequired);
            return;
        }

        // Disabled across the awaits to block a second save; the finally block re-enables it even
        // after a failure.
        SaveButton.IsEnabled = false;

        try
        {
            // Captured before the insert or promotion clears `_isDraftCase`, for the sync
            // decisions at the end.
            bool wasDraftCase = _isDraftCase;
            // Read before the title is assigned, because `c` is the same object as `_loaded` when
            // editing.
            string oldTitle = _loaded?.Title ?? "";
            var c = _loaded ?? new Case();
            c.Title = title;
            c.Description = DescriptionBox.Text?.Trim() ?? "";

            bool titleChanged = false;
            // Insert path: the new id is kept and the object becomes `_loaded`; `titleChanged`
            // stays false.
            if (_id <= 0)
            {
                _id = await _repo.InsertAsync(c);
                _loaded = c;
                _loaded.Id = _id;
                _isDraftCase = false;
            }
            else
            {
                c.Id = _id;
                await _repo.UpdateAsync(c);
                if (_isDraftCase)
                {
                    await _repo.PromoteDraftForSyncAsync(_id);
                    _isDraftCase = false;
                }

                // Ordinal comparison, so a change only in letter case also counts as a title
                // change and updates the linked hearing.
                titleChanged = !string.Equals(oldTitle.Trim(), title, StringComparison.Ordinal);
                if (titleChanged)
                    await UpdateLinkedHearingTitleAsync(c, title);
            }

            // Captured before the flag is reset, so the hearing update and the sync request still
            // see whether clients changed.
            bool clientsChanged = _clientsDirty;
            await _repo.SetClientIdsAsync(_id, _selectedClientIds);
            _clientsDirty = false;

            // If this case has a linked hearing calendar event, push updated client IDs
            // so the event reflects any client changes made here.
            var linkedHearingRemoteKey = _loaded?.NextHearingCalendarEventId;
            // Only a changed client list with a linked hearing key is pushed; a failure here is
            // swallowed so the case save still completes.
            if (clientsChanged && _calRepo != null && !string.IsNullOrWhiteSpace(linkedHearingRemoteKey))
            {
                try { await _calRepo.SetEventClientsAndTouchAsync(linkedHearingRemoteKey, _selectedClientIds); }
#pragma warning disable CA1031 // Do not catch general exception types
                catch (Exception) { }
#pragma warning restore CA1031 // Do not catch general exception types
            }

            await PersistPendingFilesAsync();

            SaveNotifier.NotifySuccess("Case");

            // Re-reads the stored row so the sync step sees the saved hearing fields; if the read
            // returns null, the in-memory copy is kept.
            var savedCase = await _repo.GetByIdAsync(_id);
            _loaded = savedCase ?? _loaded;

            await SyncSavedCaseAsync(wasDraftCase);
            // A calendar sync is requested when the title changed, or when clients changed with a
            // linked hearing. It is skipped for a case that was a draft at the start, and when no
            // repository or email is available.
            if ((titleChanged || (clientsChanged && !string.IsNullOrWhiteSpace(linkedHearingRemoteKey))) && !wasDraftCase && _calRepo != null && !string.IsNullOrWhiteSpace(_email))
                CalendarEventsSyncCoordinator.RequestSyncNow(_calRepo, _email);

            // The page closes only on success; on an exception it stays open and shows the error
            // notice.
            if (Frame.CanGoBack) Frame.GoBack();
        }
        catch (Exception)
        {
            SaveNotifier.NotifyError("Case");
        }
        finally
        {
            SaveButton.IsEnabled = true;
        }
    }

    private async System.Threading.Tasks.Task SyncSavedCaseAsync(bool wasDraftCase)
    {
        if (_repo == null) return;
        // When offline, the save stays local and nothing is uploaded here.
        if (!OnlineSyncRetryService.IsOnline()) return;

        // Cases carry the linked hearing's calendar id (NextHearingCalendarEventId),
        // so sync cases first, then calendar_events. A second case pass runs as a
        // safety net when the case has a hearing with a remote calendar id or when
        // a hearing upload flagged it.
        await CasesSyncService.SyncNowAsync(_repo);
        if (_calRepo != null && !string.IsNullOrWhiteSpace(_email))
            await CalendarApiClient.SyncNowAsync(_calRepo, _email);
        // The second pass runs when a hearing upload flagged it, or when the case has a hearing
        // with a calendar event id.
        if (_caseNeedsSecondSyncAfterHearingUpload || (_loaded?.NextHearingAt != null && !string.IsNullOrWhiteSpace(_loaded.NextHearingCalendarEventId)))
        {
            if (_id > 0)
            {
                var caseRecord = await _repo.GetByIdAsync(_id);
                // The stored row is written back through UpdateAsync before the second case pass.
                if (caseRecord != null) await _repo.UpdateAsync(caseRecord);
            }
            await CasesSyncService.SyncNowAsync(_repo);
            // The flag is cleared only after the second pass has run.
            _caseNeedsSecondSyncAfterHearingUpload = false;
        }

        // Child rows sync after their parent case row exists remotely.
        await NotesSyncService.SyncNowAsync(_repo);
        await DeadlinesSyncService.SyncNowAsync(_repo);
        await FilesSyncService.SyncNowAsync(_repo);
    }

    // ============================================================
    // CLIENTS
    // ============================================================

    private async Task RefreshClientsUIAsync()
    {
        // Without a clients repository the chips are left as they are.
        if (_clientsRepo is null) return;
        if (_selectedClientIds.Count == 0)
        {
            ClearClientChipsGrid();
            SelectedClientsText.Visibility = Visibility.Visible;
            ClientCountBadge.Visibility = Visibility.Collapsed;
            return;
        }

        // Loads every client and keeps those whose id is selected. The badge below counts selected
        // ids, not the chips rendered.
        var all = await _clientsRepo.SearchAsync(null);
        var selected = all.Where(c => _selectedClientIds.Contains(c.Id)).Select(c => (Id: c.Id, Name: c.FullName)).ToList();

        ClearClientChipsGrid();

        var chipBg = new SolidColorBrush(ColorHelper.FromArgb(255, 235, 247, 255));
        var chipFg = new SolidColorBrush(ColorHelper.FromArgb(255, 0, 71, 171));

        // Pre-create row definitions (3 per row)
        var rowCount = (selected.Count + 2) / 3;
        for (int r = 0; r < rowCount; r++)
            ClientChipsGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        for (int i = 0; i < selected.Count; i++)
        {
            var chip = selected[i];
            var chipBorder = new Border
            {
                Background = chipBg,
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 4, 6, 4),
                HorizontalAlignment = HorizontalAlignment.Stretch
            };

            var chipGrid = new Grid();
            chipGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            chipGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var nameText = new TextBlock
            {
                Text = chip.Name,
                FontSize = 12,
                Foreground = chipFg,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(nameText, 0);
            chipGrid.Children.Add(nameText);

            var removeBtn = new Button
            {
                Content = new FontIcon { Glyph = "\uE711", FontSize = 10 },
                Background = new SolidColorBrush(Colors.Transparent),
                BorderThickness = new Thickness(0),
                Padding = new Thickness(4),
                MinWidth = 0,
                MinHeight = 0,
                Width = 22,
                Height = 22,
                Margin = new Thickness(6, 0, 0, 0),
                Foreground = chipFg,
                Tag = chip.Id
            };
            ToolTipService.SetToolTip(removeBtn, "Remove");
            removeBtn.Click += RemoveClientChip_Click;
            Grid.SetColumn(removeBtn, 1);
            chipGrid.Children.Add(removeBtn);

            chipBorder.Child = chipGrid;

            // Chip i goes to row i/3, column i%3; index 4 lands in row 1, column 1.
            Grid.SetRow(chipBorder, i / 3);
            Grid.SetColumn(chipBorder, i % 3);
            ClientChipsGrid.Children.Add(chipBorder);
        }

        SelectedClientsText.Visibility = Visibility.Collapsed;
        ClientCountBadge.Visibility = Visibility.Visible;
        ClientCountText.Text = _selectedClientIds.Count.ToString();
    }

    /// <summary>
    /// Row definitions are cleared with the children, otherwise each refresh would keep adding
    /// rows.
    /// </summary>
    private void ClearClientChipsGrid()
    {
        ClientChipsGrid.Children.Clear();
        ClientChipsGrid.RowDefinitions.Clear();
    }

    private async void RemoveClientChip_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is int id)
        {
            // Remove returns false when the id is already gone, so there is no dirty marking or
            // redraw in that case.
            if (_selectedClientIds.Remove(id))
            {
                _clientsDirty = true;
                await RefreshClientsUIAsync();
            }
        }
    }

    // ============================================================
    // FILES
    // ============================================================

    private void RefreshFilesUI()
    {
        // An empty list also clears the selection, leaving the delete button hidden.
        if (_files.Count == 0)
        {
            _selectedFileIds.Clear();
            FilesContainer.ItemsSource = null;
            NoFilesText.Visibility = Visibility.Visible;
            FileCountBadge.Visibility = Visibility.Collapsed;
            FilesTotalSizeText.Visibility = Visibility.Collapsed;
            UpdateDeleteSelectedFilesButton();
            return;
        }

        // Drops selected ids whose files are no longer listed, so deletion cannot target rows that
        // have gone.
        _selectedFileIds.IntersectWith(_files.Select(f => f.Id));

        NoFilesText.Visibility = Visibility.Collapsed;
        FileCountBadge.Visibility = Visibility.Visible;
        FileCountText.Text = _files.Count.ToString();
        var totalSize = _files.Sum(f => f.FileSize);
        // A total of zero, such as from files with no recorded size, hides the size text.
        if (totalSize > 0)
        {
            FilesTotalSizeText.Text = $"({S.CaseFilesSize}: {CaseFile.FormatFileSize(totalSize)})";
            FilesTotalSizeText.Visibility = Visibility.Visible;
        }
        else
        {
            FilesTotalSizeText.Visibility = Visibility.Collapsed;
        }
        // Rebuilds one tile per file and replaces ItemsSource each time.
        var tiles = _files.Select(BuildFileTile).ToList();

        FilesContainer.ItemsSource = tiles;
        UpdateDeleteSelectedFilesButton();
    }

    private void UpdateDeleteSelectedFilesButton()
    {
        var hasSelection = _selectedFileIds.Count > 0;

        if (DeleteSelectedFilesButtonControl != null)
        {
            // Visible whenever there are files, but enabled only while at least one is selected.
            DeleteSelectedFilesButtonControl.Visibility = _files.Count > 0
                ? Visibility.Visible
                : Visibility.Collapsed;
            DeleteSelectedFilesButtonControl.IsEnabled = hasSelection;
        }
    }

    private void FileSelectionCheckBox_Checked(object sender, RoutedEventArgs e)
    {
        // Tag carries the file id; the set ignores duplicate adds.
        if (sender is CheckBox cb && cb.Tag is int id)
        {
            _selectedFileIds.Add(id);
            UpdateDeleteSelectedFilesButton();
        }
    }

    private void FileSelectionCheckBox_Unchecked(object sender, RoutedEventArgs e)
    {
        if (sender is CheckBox cb && cb.Tag is int id)
        {
            // Removes the unchecked file id from the selection and updates the delete button.
            _selectedFileIds.Remove(id);
            UpdateDeleteSelectedFilesButton();
        }
    }
}
