/*
 * Runs the main flow of the add/edit case page. On navigation it opens the repositories on the
 * user database, reads the signed-in email and sets the date pickers to today's Greek date. It
 * then either loads the case for editing or clears the form, and listens for case-sync completion
 * until the page is left. A new case keeps id 0 until something must be attached to it, and is
 * then stored as a local draft that also takes the chosen clients and pending files. Notes share
 * one form for adding and editing, and the notes list is reread from the repository after every
 * save.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using alteNor.Data;
using alteNor.Helpers;
using alteNor.Localization;
using alteNor.Models;
using alteNor.Notifications;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace alteNor.Views;

/// <summary>
/// Add / edit a case: title, description, clients, files, notes, deadlines (with the
/// deadline calculator) and the next hearing. Navigation parameter: case id, 0 = new.
/// </summary>
public sealed partial class AddCasePage : Page
{
    private const int DefaultHearingReminderMinutes = 60;
    private const string HearingReminderGroup = "mylawoffice_hearings";

    private AppStrings S => AppStrings.Instance;

    private CasesRepository? _repo;
    private CalendarEventsRepository? _calRepo;
    private ClientsRepository? _clientsRepo;
    private GreekHolidaysRepository? _holidaysRepo;
    private readonly GreekHolidayProvider _holidayProvider = new();
    private readonly DeadlineCalculator _deadlineCalc;
    private readonly DeadlineReminderScheduler _deadlineReminders = new();
    private readonly ReminderScheduler _hearingReminders = new();
    private string _email = "";

    /// <summary>
    /// Zero means the case is not stored yet; EnsureCaseSavedAsync replaces it with the positive id
    /// of the inserted draft.
    /// </summary>
    private int _id;
    private Case? _loaded;
    /// <summary>
    /// True while the case exists only as a local draft; note saves then skip the sync request.
    /// </summary>
    private bool _isDraftCase;
    private bool _clientsDirty;
    private bool _caseNeedsSecondSyncAfterHearingUpload;
    private List<int> _selectedClientIds = new();
    private List<CaseFile> _files = new();
    private List<CaseNote> _notes = new();
    private List<CaseDeadline> _deadlines = new();
    /// <summary>
    /// Ids of the checked tiles; RefreshNotesUI trims the note set to the notes still listed.
    /// </summary>
    private readonly HashSet<int> _selectedFileIds = new();
    private readonly HashSet<int> _selectedNoteIds = new();
    private readonly HashSet<int> _selectedDeadlineIds = new();
    private int? _editingDeadlineId;
    /// <summary>
    /// Set by Edit, so the next Add Note updates this note instead of adding one; cleared only
    /// after a successful save.
    /// </summary>
    private int? _editingNoteId;
    private DateTime? _calcResultDate;

    // Files picked before the case has an id wait here with negative ids until the first save.
    private readonly string _draftFilesFolderName = $"CaseFiles_draft_{Guid.NewGuid():N}";
    /// <summary>
    /// Starts at -1; RemoveFileByIdAsync treats any id below zero as a file that is not in the
    /// database.
    /// </summary>
    private int _nextTempFileId = -1;

    public AddCasePage()
    {
        // The calculator gets the provider instance held in _holidayProvider, so holidays loaded
        // into that provider later are the ones the calculator uses.
        _deadlineCalc = new DeadlineCalculator(_holidayProvider);
        InitializeComponent();
        PopulateHearingReminderOptions();
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // No parameter, or one that is not an int, gives 0, which takes the new-case branch below.
        _id = e.Parameter as int? ?? 0;

        // All four repositories share one database file; each InitializeAsync is awaited before
        // the page reads from it.
        var dbPath = UserDatabase.GetPath();
        _repo = new CasesRepository(dbPath);
        await _repo.InitializeAsync();
        _clientsRepo = new ClientsRepository(dbPath);
        await _clientsRepo.InitializeAsync();
        _calRepo = new CalendarEventsRepository(dbPath);
        await _calRepo.InitializeAsync();
        _holidaysRepo = new GreekHolidaysRepository(dbPath);
        await _holidaysRepo.InitializeAsync();

        var profile = await SecureSessionStore.GetProfileAsync();
        _email = (profile?.Email ?? "").Trim();

        // Today's date in Athens, not the machine's own date, so a machine in another time zone
        // near midnight still gets the Greek day.
        CalcStartDatePicker.Date = GreekTime.Today;
        DeadlineDatePicker.Date = GreekTime.Today;
        ReminderDatePicker.Date = GreekTime.Today;

        if (_id > 0)
        {
            PageTitleText.Text = S.EditCase;
            DeleteButton.Visibility = Visibility.Visible;
            await LoadForEditAsync(_id);
        }
        else
        {
            PageTitleText.Text = S.NewCaseTitle;
            DeleteButton.Visibility = Visibility.Collapsed;
            ClearForm();
        }

        // Subscribed after the form is filled and removed in OnNavigatedFrom, so the static event
        // holds one handler per visit and none once the page is left.
        CasesSyncCoordinator.OnSyncCompleted += OnCasesSyncCompleted;
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        CasesSyncCoordinator.OnSyncCompleted -= OnCasesSyncCompleted;
    }

    private void OnCasesSyncCompleted()
    {
        // Queues the refresh on the page's UI dispatcher, because the controls it updates must be
        // touched on that thread; with no dispatcher queue nothing runs.
        DispatcherQueue?.TryEnqueue(async () => await RefreshSyncedDataAsync());
    }

    /// <summary>
    /// Gives a new case an id before a note, deadline or hearing is attached to it: the case is
    /// stored as a local draft, which Save turns into a case that syncs.
    /// </summary>
    private async Task EnsureCaseSavedAsync()
    {
        // Returns early when the case already has an id, so callers can call it before every
        // attach and the draft is inserted at most once per page.
        if (_repo is null || _id > 0) return;

        var c = new Case
        {
            Title = TitleBox.Text?.Trim() ?? "",
            Description = DescriptionBox.Text?.Trim() ?? ""
        };
        // Title and description are taken from the boxes as they are now, and the returned id
        // becomes the page's id, so later steps on this page work on this row.
        _id = await _repo.InsertDraftAsync(c);
        c.Id = _id;
        _loaded = c;
        _isDraftCase = true;
        // Clients chosen before the first save are linked now; the pending files are then
        // persisted and their tiles redrawn.
        await _repo.SetClientIdsAsync(_id, _selectedClientIds);
        await PersistPendingFilesAsync();
        RefreshFilesUI();
        DeleteButton.Visibility = Visibility.Visible;
    }

    private async Task RemoveFileByIdAsync(int fileId)
    {
        // A pending file is only removed from _files and its encrypted copy deleted; an
        // IOException from the delete is ignored.
        if (fileId < 0)
        {
            // Not stored yet: drop the encrypted copy waiting in the draft folder.
            var pending = _files.FirstOrDefault(f => f.Id == fileId);
            if (pending is null) return;
            _files.Remove(pending);
            try { File.Delete(pending.FilePath); } catch (IOException) { }
            return;
        }

        // A stored file is removed only through the repository here; unlike a pending file, it
        // stays in _files.
        if (_repo != null)
            await _repo.RemoveFileAsync(fileId);
    }

    private UIElement BuildFileTile(CaseFile f)
    {
        // The checkbox carries the file id in Tag for the selection handlers and starts checked if
        // that id is already selected, so a redraw keeps the selection.
        var check = new CheckBox
        {
            Tag = f.Id,
            IsChecked = _selectedFileIds.Contains(f.Id),
            MinWidth = 0,
            VerticalAlignment = VerticalAlignment.Center
        };
        check.Checked += FileSelectionCheckBox_Checked;
        check.Unchecked += FileSelectionCheckBox_Unchecked;

        var text = new StackPanel { Spacing = 2 };
        text.Children.Add(new TextBlock { Text = f.DisplayFileName, TextTrimming = TextTrimming.CharacterEllipsis });
        text.Children.Add(new TextBlock
        {
            Text = f.DisplayFileSize,
            FontSize = 11,
            Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 113, 118, 128))
        });

        // Tag holds the whole CaseFile, so OnOpenCaseFile gets the file itself rather than an id.
        var open = new Button
        {
            Tag = f,
            Content = text,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0)
        };
        open.Click += OnOpenCaseFile;

        // A fixed 260-wide tile: the checkbox sits in an auto column, and the name/size button
        // fills the rest with long names cut by an ellipsis.
        var grid = new Grid { ColumnSpacing = 8, Width = 260 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(open, 1);
        grid.Children.Add(check);
        grid.Children.Add(open);
        return grid;
    }

    private Task PersistPendingFilesAsync() => PersistNewFilesAsync();

    // ============================================================
    // NOTES
    // ============================================================

    private async void AddNote_Click(object sender, RoutedEventArgs e)
    {
        if (_repo is null) return;

        string text = NoteTextBox.Text?.Trim() ?? "";
        // Blank text is refused before any draft is created, so an empty note never causes a new
        // case to be stored.
        if (string.IsNullOrWhiteSpace(text))
        {
            ShowError(S.NoteTextRequired);
            return;
        }

        try
        {
            await EnsureCaseSavedAsync();
            // A note needs a positive case id; without one, nothing is saved.
            if (_id <= 0) return;

            var d = NoteDatePicker.Date;
            // Only the picked day is kept, as midnight Greek time with that day's offset: 15 March
            // gives 00:00 +02:00 and 15 July gives 00:00 +03:00.
            var noteDate = GreekTime.Create(d.Year, d.Month, d.Day, 0, 0, 0);

            // If the note being edited is no longer in _notes, the text is added as a new note
            // instead.
            var existing = _editingNoteId is int editId ? _notes.FirstOrDefault(n => n.Id == editId) : null;
            if (existing is not null)
            {
                existing.NoteDate = noteDate;
                existing.Text = text;
                await _repo.UpdateNoteAsync(existing);
            }
            else
            {
                await _repo.AddNoteAsync(new CaseNote { CaseId = _id, NoteDate = noteDate, Text = text });
            }

            // The form goes back to add mode only after a successful save; on an exception the
            // edit state and text remain, so the user can try again.
            _editingNoteId = null;
            AddNoteText.Text = S.AddNote;
            NoteTextBox.Text = "";
            NoteDatePicker.Date = GreekTime.Today;

            // The list is reread rather than patched, so ids and order match what is stored.
            _notes = await _repo.GetNotesAsync(_id);
            RefreshNotesUI();
            // A draft case is not synced, so a sync is requested only for a case that is not a
            // draft.
            if (!_isDraftCase)
                NotesSyncCoordinator.RequestSyncNow(_repo);
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
    }

    private void EditNote_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement btn || btn.Tag is not int noteId) return;
        var note = _notes.FirstOrDefault(n => n.Id == noteId);
        if (note is null) return;

        NoteTextBox.Text = note.Text;
        // The picker shows the day of the stored instant in Greek time, the same day that was
        // picked when the note was saved.
        NoteDatePicker.Date = GreekTime.ToDateTime(note.NoteDate);
        _editingNoteId = noteId;
        AddNoteText.Text = S.Save;
    }

    private void RefreshNotesUI()
    {
        NotesContainer.Children.Clear();
        // Drops selected ids of notes that are no longer listed, so the selection count only
        // covers notes still shown.
        _selectedNoteIds.IntersectWith(_notes.Select(n => n.Id));

        // With no notes, the empty text shows and the badge hides; with three notes, the badge
        // shows 3.
        NoNotesText.Visibility = _notes.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        NoteCountBadge.Visibility = _notes.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        NoteCountText.Text = _notes.Count.ToString();

        foreach (var n in _notes)
        {
            var check = new CheckBox { Tag = n.Id, IsChecked = _selectedNoteIds.Contains(n.Id), MinWidth = 0, VerticalAlignment = VerticalAlignment.Top };
            check.Checked += NoteSelectionCheckBox_Checked;
            check.Unchecked += NoteSelectionCheckBox_Unchecked;

            var text = new StackPanel { Spacing = 2 };
            // Each row shows the note's Greek date as yyyy-MM-dd above the wrapped text, with an
            // Edit link in the third column that carries the note id.
            text.Children.Add(new TextBlock
            {
                Text = GreekTime.ToDateTime(n.NoteDate).ToString("yyyy-MM-dd", AppStrings.Culture),
                FontSize = 12,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold
            });
            text.Children.Add(new TextBlock { Text = n.Text, TextWrapping = TextWrapping.Wrap });

            var edit = new HyperlinkButton { Content = S.Edit, Tag = n.Id, VerticalAlignment = VerticalAlignment.Top };
            edit.Click += EditNote_Click;

            var grid = new Grid { ColumnSpacing = 12, Padding = new Thickness(0, 8, 0, 8) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(text, 1);
            Grid.SetColumn(edit, 2);
            grid.Children.Add(check);
            grid.Children.Add(text);
            grid.Children.Add(edit);
            NotesContainer.Children.Add(grid);
        }

        // Called after the rebuild, because the button depends on both the note count and the
        // trimmed selection.
        UpdateDeleteSelectedNotesButton();
    }

    private void NoteSelectionCheckBox_Checked(object sender, RoutedEventArgs e)
    {
        // The selection is a set, so a repeated Checked event for the same id changes nothing.
        if (sender is CheckBox cb && cb.Tag is int id)
        {
            _selectedNoteIds.Add(id);
            UpdateDeleteSelectedNotesButton();
        }
    }

    private void NoteSelectionCheckBox_Unchecked(object sender, RoutedEventArgs e)
    {
        if (sender is CheckBox cb && cb.Tag is int id)
        {
            _selectedNoteIds.Remove(id);
            UpdateDeleteSelectedNotesButton();
        }
    }

    private void UpdateDeleteSelectedNotesButton()
    {
        // The button shows whenever there are notes, and is enabled only while at least one note
        // is checked.
        DeleteSelectedNotesButton.Visibility = _notes.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        DeleteSelectedNotesButton.IsEnabled = _selectedNoteIds.Count > 0;
    }
}
