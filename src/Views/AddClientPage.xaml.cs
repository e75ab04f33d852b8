/*
 * Backs a page that both creates and edits a client record, depending on whether navigation passes
 * a positive integer id. OnNavigatedTo opens a ClientsRepository on the user database and then
 * either clears the form or loads the row into it; Save_Click copies the controls back onto that
 * same Client object and inserts or updates it. The fields _repo, _id and _loaded are shared by
 * every step: _id decides insert versus update, and _loaded drives the sync badge. A
 * sync-completed event from ClientsSyncCoordinator is subscribed while the page is shown and
 * re-reads the row so the badge tracks upload state.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using alteNor.Data;
using alteNor.Localization;
using alteNor.Models;

namespace alteNor.Views
{
    public sealed partial class AddClientPage : Page
    {
        /// <summary>
        /// Created anew on each navigation; every handler returns early while it is still null.
        /// </summary>
        private ClientsRepository? _repo;
        /// <summary>
        /// Zero or negative means new-client mode; a positive value is the row being edited and
        /// switches Save to the update path.
        /// </summary>
        private int _id;
        /// <summary>
        /// The client last read from or written to the repository; null in new-client mode, which
        /// hides the sync badge.
        /// </summary>
        private Client? _loaded;

        private static AppStrings S => AppStrings.Instance;

        public AddClientPage()
        {
            InitializeComponent();
            ApplyLanguage();
        }

        /// <summary>
        /// Called when the coordinator finishes a sync; the work is queued on this page's
        /// dispatcher so the reload and badge update touch controls on the UI thread.
        /// </summary>
        private void OnClientsSynced()
        {
            DispatcherQueue.TryEnqueue(async () =>
            {
                // A new, unsaved client has no row to reload, so nothing changes.
                if (_repo == null || _id <= 0) return;
                var reloaded = await _repo.GetByIdAsync(_id);
                // If the row has vanished, the previously loaded client and its badge are kept as
                // they were.
                if (reloaded != null)
                {
                    _loaded = reloaded;
                    UpdateSyncBadge();
                }
            });
        }

        /// <summary>
        /// Shows one of two looks, each setting background, glyph, icon colour and tooltip
        /// together, chosen only by _loaded.NeedsSync.
        /// </summary>
        private void UpdateSyncBadge()
        {
            if (_loaded == null || _id <= 0)
            {
                SyncBadge.Visibility = Visibility.Collapsed;
                return;
            }

            SyncBadge.Visibility = Visibility.Visible;
            if (_loaded.NeedsSync)
            {
                SyncBadge.Background = new SolidColorBrush(ColorHelper.FromArgb(255, 254, 251, 245));
                SyncBadgeIcon.Glyph = "\uE895";
                SyncBadgeIcon.Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 228, 122, 17));
                ToolTipService.SetToolTip(SyncBadge, S.NeedsSync);
            }
            else
            {
                SyncBadge.Background = new SolidColorBrush(ColorHelper.FromArgb(255, 240, 253, 242));
                SyncBadgeIcon.Glyph = "\uE73E";
                SyncBadgeIcon.Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 23, 150, 53));
                ToolTipService.SetToolTip(SyncBadge, S.Uploaded);
            }
        }

        /// <summary>
        /// Localizes every label and combo item from AppStrings and configures the three date
        /// pickers; runs once, from the constructor.
        /// </summary>
        private void ApplyLanguage()
        {
            // Only the "el" language gets Greek pickers; any other current language falls back to
            // "en-US".
            var greekLang = AppStrings.CurrentLanguage == "el" ? "el" : "en-US";
            DobPicker.Language = greekLang;
            DocIssuePicker.Language = greekLang;
            DocExpiryPicker.Language = greekLang;

            DobPicker.CalendarIdentifier = "GregorianCalendar";
            DocIssuePicker.CalendarIdentifier = "GregorianCalendar";
            DocExpiryPicker.CalendarIdentifier = "GregorianCalendar";

            // All three pickers share the 1900 to 2100 year range copied from the birth-date
            // picker.
            DobPicker.MinYear = new DateTimeOffset(1900, 1, 1, 0, 0, 0, TimeSpan.Zero);
            DobPicker.MaxYear = new DateTimeOffset(2100, 12, 31, 0, 0, 0, TimeSpan.Zero);
            DocIssuePicker.MinYear = DobPicker.MinYear;
            DocIssuePicker.MaxYear = DobPicker.MaxYear;
            DocExpiryPicker.MinYear = DobPicker.MinYear;
            DocExpiryPicker.MaxYear = DobPicker.MaxYear;

            SaveButtonText.Text = S.Save;

            Info.Title = S.Error;
            PersonalInfoTitle.Text = S.PersonalInfo;
            TaxInfoTitle.Text = S.TaxInfo;
            IdentityTitle.Text = S.IdentitySection;
            FamilyInfoTitle.Text = S.FamilyInfo;
            FirstNameBoxLabel.Text = S.FirstName;
            LastNameBoxLabel.Text = S.LastName;
            GenderBoxLabel.Text = S.Gender;
            // Combo items are relabelled by position, so the item order set in XAML must match
            // Male, Female here; with fewer items the labels stay as declared.
            if (GenderBox.Items.Count >= 2)
            {
                ((ComboBoxItem)GenderBox.Items[0]).Content = S.Male;
                ((ComboBoxItem)GenderBox.Items[1]).Content = S.Female;
            }

            DobPickerLabel.Text = S.DateOfBirth;
            PlaceOfBirthBoxLabel.Text = S.PlaceOfBirth;
            NationalityBoxLabel.Text = S.NationalityField;
            PhoneBoxLabel.Text = S.PhoneNumber;
            EmailBoxLabel.Text = S.Email;
            CountryBoxLabel.Text = S.CountryOfResidence;
            CityBoxLabel.Text = S.City;
            StreetBoxLabel.Text = S.StreetAddress;
            PostalBoxLabel.Text = S.PostalCode;
            VatBoxLabel.Text = S.VATNumber;
            TaxOfficeBoxLabel.Text = S.TaxOffice;
            OccupationBoxLabel.Text = S.OccupationField;
            AmkaBoxLabel.Text = S.AMKAField;

            DocTypeBoxLabel.Text = S.DocumentType;
            // Position 0 is the identity card and position 1 the passport.
            if (DocTypeBox.Items.Count >= 2)
            {
                ((ComboBoxItem)DocTypeBox.Items[0]).Content = S.IdentityCardDoc;
                ((ComboBoxItem)DocTypeBox.Items[1]).Content = S.PassportDoc;
            }

            DocNumberBoxLabel.Text = S.DocumentNumber;
            DocIssuePickerLabel.Text = S.DateOfIssue;
            DocExpiryPickerLabel.Text = S.ExpirationDate;
            IssuingAuthorityBoxLabel.Text = S.IssuingAuthority;

            FatherFirstBoxLabel.Text = S.FatherFirstName;
            FatherLastBoxLabel.Text = S.FatherLastName;
            MotherFirstBoxLabel.Text = S.MotherFirstName;
            MotherLastBoxLabel.Text = S.MotherLastName;
            MaritalBoxLabel.Text = S.MaritalStatus;
            // Position order must be Married, Unmarried, Divorced.
            if (MaritalBox.Items.Count >= 3)
            {
                ((ComboBoxItem)MaritalBox.Items[0]).Content = S.Married;
                ((ComboBoxItem)MaritalBox.Items[1]).Content = S.Unmarried;
                ((ComboBoxItem)MaritalBox.Items[2]).Content = S.Divorced;
            }

            SpouseFirstBoxLabel.Text = S.SpouseFirstName;
            SpouseLastBoxLabel.Text = S.SpouseLastName;
        }

        protected override async void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // Any parameter that is not an int, including null, yields 0 and opens a blank
            // new-client form.
            _id = e.Parameter is int n ? n : 0;

            // Removing first keeps the handler from being attached twice when the page is
            // navigated to again without leaving.
            Helpers.ClientsSyncCoordinator.OnSyncCompleted -= OnClientsSynced;
            Helpers.ClientsSyncCoordinator.OnSyncCompleted += OnClientsSynced;

            var path = Helpers.UserDatabase.GetPath();
            _repo = new ClientsRepository(path);
            // The repository is initialized before any read, and the info bar from a previous
            // visit is closed.
            await _repo.InitializeAsync();
            Info.IsOpen = false;

            if (_id <= 0)
            {
                PageTitleText.Text = S.NewClient;
                _loaded = null;
                UpdateSyncBadge();
                ClearForm();
            }
            else
            {
                PageTitleText.Text = S.EditClient;
                await LoadForEditAsync(_id);
            }
        }

        /// <summary>
        /// Detaching here stops the coordinator's event from reloading this page after the user has
        /// left it.
        /// </summary>
        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            Helpers.ClientsSyncCoordinator.OnSyncCompleted -= OnClientsSynced;
        }

        /// <summary>
        /// Reads the row and fills the form; a missing row shows an error and falls back to
        /// new-client mode so a later Save inserts instead of updating a row that does not exist.
        /// </summary>
        private async Task LoadForEditAsync(int id)
        {
            if (_repo == null) return;
            var c = await _repo.GetByIdAsync(id);
            if (c == null)
            {
                ShowError(S.ClientNotFound);
                _id = 0;
                PageTitleText.Text = S.NewClient;
                _loaded = null;
                ClearForm();
                return;
            }

            _loaded = c;
            UpdateSyncBadge();
            FillForm(c);
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            if (Frame.CanGoBack) Frame.GoBack();
        }

        /// <summary>
        /// Reads the selected item's Tag as an integer, e.g. a Tag of "2" gives 2; no selection, a
        /// non-ComboBoxItem or an unparsable Tag all give 0.
        /// </summary>
        private static int PickIntCombo(ComboBox cb)
        {
            if (cb.SelectedItem is ComboBoxItem item
                && int.TryParse(item.Tag?.ToString(), out var v))
                return v;
            return 0;
        }

        /// <summary>
        /// Selects the first item whose Tag parses to the value; if none matches, the selection is
        /// cleared, so a stored 0 shows as empty unless some item is tagged 0.
        /// </summary>
        private static void SetComboByInt(ComboBox cb, int value)
        {
            for (var i = 0; i < cb.Items.Count; i++)
            {
                if (cb.Items[i] is ComboBoxItem it
                    && int.TryParse(it.Tag?.ToString(), out var tag)
                    && tag == value)
                {
                    cb.SelectedIndex = i;
                    return;
                }
            }

            cb.SelectedIndex = -1;
        }

        private static DateTimeOffset? PickDate(DatePicker dp) => dp.SelectedDate;

        private static void SetDate(DatePicker dp, DateTimeOffset? value)
            => dp.SelectedDate = value;

        /// <summary>
        /// Resets every input to empty text or no selection; used for new clients and after a
        /// failed load.
        /// </summary>
        private void ClearForm()
        {
            FirstNameBox.Text = "";
            LastNameBox.Text = "";
            GenderBox.SelectedIndex = -1;
            DobPicker.SelectedDate = null;
            DocIssuePicker.SelectedDate = null;
            DocExpiryPicker.SelectedDate = null;

            PlaceOfBirthBox.Text = "";
            NationalityBox.Text = "";

            PhoneBox.Text = "";
            EmailBox.Text = "";
            CountryBox.Text = "";
            CityBox.Text = "";
            StreetBox.Text = "";
            PostalBox.Text = "";

            VatBox.Text = "";
            TaxOfficeBox.Text = "";
            OccupationBox.Text = "";
            AmkaBox.Text = "";

            DocTypeBox.SelectedIndex = -1;
            DocNumberBox.Text = "";
            IssuingAuthorityBox.Text = "";

            FatherFirstBox.Text = "";
            FatherLastBox.Text = "";
            MotherFirstBox.Text = "";
            MotherLastBox.Text = "";
            MaritalBox.SelectedIndex = -1;
            SpouseFirstBox.Text = "";
            SpouseLastBox.Text = "";
        }

        /// <summary>
        /// Null strings on the client become empty text; combos and pickers go through the helpers
        /// above, so unknown codes leave combos empty.
        /// </summary>
        private void FillForm(Client c)
        {
            FirstNameBox.Text = c.FirstName ?? "";
            LastNameBox.Text = c.LastName ?? "";
            SetComboByInt(GenderBox, c.Gender);
            SetDate(DobPicker, c.DateOfBirth);
            PlaceOfBirthBox.Text = c.PlaceOfBirth ?? "";
            NationalityBox.Text = c.Nationality ?? "";

            PhoneBox.Text = c.PhoneNumber ?? "";
            EmailBox.Text = c.Email ?? "";
            CountryBox.Text = c.CountryOfResidence ?? "";
            CityBox.Text = c.City ?? "";
            StreetBox.Text = c.StreetAddress ?? "";
            PostalBox.Text = c.PostalCode ?? "";

            VatBox.Text = c.VatNumber ?? "";
            TaxOfficeBox.Text = c.TaxOffice ?? "";
            OccupationBox.Text = c.Occupation ?? "";
            AmkaBox.Text = c.Amka ?? "";

            SetComboByInt(DocTypeBox, c.DocumentType);
            DocNumberBox.Text = c.DocumentNumber ?? "";
            SetDate(DocIssuePicker, c.DocumentIssueDate);
            SetDate(DocExpiryPicker, c.DocumentExpiryDate);
            IssuingAuthorityBox.Text = c.IssuingAuthority ?? "";

            FatherFirstBox.Text = c.FatherFirstName ?? "";
            FatherLastBox.Text = c.FatherLastName ?? "";
            MotherFirstBox.Text = c.MotherFirstName ?? "";
            MotherLastBox.Text = c.MotherLastName ?? "";
            SetComboByInt(MaritalBox, c.MaritalStatus);
            SpouseFirstBox.Text = c.SpouseFirstName ?? "";
            SpouseLastBox.Text = c.SpouseLastName ?? "";
        }

        /// <summary>
        /// Validates names, writes the form onto the client, stores it, asks for a sync and
        /// navigates back; the button is disabled while this runs.
        /// </summary>
        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            if (_repo == null) return;
            Info.IsOpen = false;

            var first = FirstNameBox.Text?.Trim() ?? "";
            var last = LastNameBox.Text?.Trim() ?? "";
            // Only first and last name are required; every other field may be left empty.
            if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(last))
            {
                ShowError(S.FirstLastNameRequired);
                return;
            }

            SaveButton.IsEnabled = false;
            SaveButtonText.Text = S.Saving;

            try
            {
                // Reusing the loaded instance keeps any client properties not shown on this form,
                // which a fresh Client would reset to defaults.
                var c = _loaded ?? new Client();
                c.FirstName = first;
                c.LastName = last;
                c.Gender = PickIntCombo(GenderBox);
                c.DateOfBirth = PickDate(DobPicker);
                c.PlaceOfBirth = PlaceOfBirthBox.Text?.Trim() ?? "";
                c.Nationality = NationalityBox.Text?.Trim() ?? "";

                c.PhoneNumber = PhoneBox.Text?.Trim() ?? "";
                c.Email = EmailBox.Text?.Trim() ?? "";
                c.CountryOfResidence = CountryBox.Text?.Trim() ?? "";
                c.City = CityBox.Text?.Trim() ?? "";
                c.StreetAddress = StreetBox.Text?.Trim() ?? "";
                c.PostalCode = PostalBox.Text?.Trim() ?? "";

                c.VatNumber = VatBox.Text?.Trim() ?? "";
                c.TaxOffice = TaxOfficeBox.Text?.Trim() ?? "";
                c.Occupation = OccupationBox.Text?.Trim() ?? "";
                c.Amka = AmkaBox.Text?.Trim() ?? "";

                c.DocumentType = PickIntCombo(DocTypeBox);
                c.DocumentNumber = DocNumberBox.Text?.Trim() ?? "";
                c.DocumentIssueDate = PickDate(DocIssuePicker);
                c.DocumentExpiryDate = PickDate(DocExpiryPicker);
                c.IssuingAuthority = IssuingAuthorityBox.Text?.Trim() ?? "";

                c.FatherFirstName = FatherFirstBox.Text?.Trim() ?? "";
                c.FatherLastName = FatherLastBox.Text?.Trim() ?? "";
                c.MotherFirstName = MotherFirstBox.Text?.Trim() ?? "";
                c.MotherLastName = MotherLastBox.Text?.Trim() ?? "";
                c.MaritalStatus = PickIntCombo(MaritalBox);
                c.SpouseFirstName = SpouseFirstBox.Text?.Trim() ?? "";
                c.SpouseLastName = SpouseLastBox.Text?.Trim() ?? "";

                // Insert returns the new id; storing it in _id and on _loaded means a further save
                // from this page would update the same row rather than insert a second one.
                if (_id <= 0)
                {
                    _id = await _repo.InsertAsync(c);
                    _loaded = c;
                    _loaded.Id = _id;
                    UpdateSyncBadge();
                }
                else
                {
                    c.Id = _id;
                    // The stored row is read again so a Uid or RemoteId already held there is kept
                    // if the in-memory copy lacks it, e.g. an empty Uid here with a non-empty
                    // stored Uid keeps the stored one.
                    var existing = await _repo.GetByIdAsync(_id);
                    if (existing != null)
                    {
                        if (string.IsNullOrWhiteSpace(c.Uid) && !string.IsNullOrWhiteSpace(existing.Uid))
                            c.Uid = existing.Uid;
                        if (!c.RemoteId.HasValue && existing.RemoteId.HasValue)
                            c.RemoteId = existing.RemoteId;
                    }

                    await _repo.UpdateAsync(c);
                    // Re-reading after the update lets the badge show the state as stored; if the
                    // read returns null, the edited object is used instead.
                    var reloaded = await _repo.GetByIdAsync(_id);
                    _loaded = reloaded ?? c;
                    UpdateSyncBadge();
                }

                Helpers.SaveNotifier.NotifySuccess("Client");

                // A failure to start the sync is swallowed, so the save still counts as successful
                // and the page still navigates back.
                try
                {
                    Helpers.ClientsSyncCoordinator.RequestSyncNow(_repo);
                }
                catch
                {
                }

                if (Frame.CanGoBack) Frame.GoBack();
            }
            catch (Exception)
            {
                Helpers.SaveNotifier.NotifyError("Client");
            }
            finally
            {
                SaveButton.IsEnabled = true;
                SaveButtonText.Text = S.Save;
            }
        }

        /// <summary>
        /// Overwrites the info bar title set in ApplyLanguage with the validation-error text and
        /// shows the message as an error.
        /// </summary>
        private void ShowError(string msg)
        {
            Info.Title = S.ValidationError;
            Info.Message = msg;
            Info.Severity = InfoBarSeverity.Error;
            Info.IsOpen = true;
        }
    }
}
