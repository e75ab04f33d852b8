/*
 * Supplies the app's user-facing text in Greek and English and switches the display language while
 * the app is running. A single shared instance exposes the text as read-only properties. Each
 * property checks the static language code at the moment it is read, so nothing is cached and the
 * same instance serves both languages. The code starts as "el" and is replaced by a value saved
 * under "AppLanguage" in local settings when the type is first used. SetLanguage changes the code,
 * saves it, sets the platform's primary language override, and pushes the matching culture name
 * into implicit styles for the date and time controls and onto the main window's root element.
 */
using System;
using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using static alteNor.Helpers.LocalData;

namespace alteNor.Localization;

public sealed class AppStrings
{
    /// <summary>
    /// The one shared instance, for bindings and code. It holds no state of its own, because every
    /// text property reads the static CurrentLanguage. It therefore never has to be replaced or
    /// rebuilt when the language changes; the next read of any property simply returns the other
    /// language.
    /// </summary>
    public static AppStrings Instance { get; } = new AppStrings();
    /// <summary>
    /// The language code that drives every text choice in the class. Only the exact, case-sensitive
    /// value "el" selects Greek; any other value, such as "EL", "en" or "fr", selects English. The
    /// setter is private, so the value changes only through the static constructor (which loads it)
    /// or SetLanguage (which also saves it). When nothing has been saved, it stays "el".
    /// </summary>
    public static string CurrentLanguage { get; private set; } = "el";

    /// <summary>
    /// Runs once, before the type is first used and after the static initializers above. A saved
    /// choice therefore replaces the "el" default. The settings store is reached through the static
    /// import of LocalData at the top of the file.
    /// </summary>
    static AppStrings()
    {
        try
        {
            // The "as string" cast turns a missing or non-string entry into null, and the empty
            // check below ignores it, so the default stays. Any exception from reading settings is
            // swallowed here. An exception escaping a static constructor would make the whole type
            // unusable for the rest of the process, which would take every piece of text down with
            // it.
            var saved = LocalSettings.Values["AppLanguage"] as string;
            if (!string.IsNullOrEmpty(saved))
                CurrentLanguage = saved;
        }
        catch { }
    }

    /// <summary>
    /// Maps the current code to a full tag for the platform's primary language override: "el" gives
    /// "el-GR", and anything else gives "en-US". Because it is public and reads CurrentLanguage
    /// without changing it, it can re-apply a language that was already loaded. Any failure is
    /// swallowed, so the text properties still switch even when the override cannot be set.
    /// </summary>
    public static void ApplyLanguageOverride()
    {
        try
        {
            Windows.Globalization.ApplicationLanguages.PrimaryLanguageOverride =
                CurrentLanguage == "el" ? "el-GR" : "en-US";
        }
        catch { }
    }

    /// <summary>
    /// The order of steps matters. CurrentLanguage is assigned first because Culture, which is read
    /// further down, derives from it. For example, SetLanguage("en") makes every IsEl check false,
    /// the override becomes "en-US", and the controls and root element receive "en-US". The
    /// argument is not checked and is stored exactly as given. The class raises no change
    /// notification, so text that bindings or code have already read keeps its old language until
    /// it is read again.
    /// </summary>
    public static void SetLanguage(string lang)
    {
        CurrentLanguage = lang;
        // Saving is best-effort. If it throws, the new language still applies for this session,
        // but the next start falls back to whatever was saved before, or to "el" if nothing was
        // saved.
        try { LocalSettings.Values["AppLanguage"] = lang; } catch { }
        ApplyLanguageOverride();
        // The UI is touched only when an Application object exists. Before that, only the
        // in-memory code, the saved setting and the language override change.
        if (Microsoft.UI.Xaml.Application.Current != null)
        {
            // Because Culture chooses between just two cultures, this is always either "el-GR" or
            // "en-US". The same value goes to all four control types and to the root element, so
            // they agree with one another.
            var newLang = Culture.Name;
            // Replaces the implicit style for each date and time control type so that their
            // Language matches the new choice. Each call is wrapped separately, so one type
            // failing does not stop the others from being updated.
            UpdateImplicitStyle(typeof(Microsoft.UI.Xaml.Controls.DatePicker), newLang);
            UpdateImplicitStyle(typeof(Microsoft.UI.Xaml.Controls.TimePicker), newLang);
            UpdateImplicitStyle(typeof(Microsoft.UI.Xaml.Controls.CalendarDatePicker), newLang);
            UpdateImplicitStyle(typeof(Microsoft.UI.Xaml.Controls.CalendarView), newLang);
            // The pattern match skips this step when there is no main window or when its content
            // is not a FrameworkElement. In that case only the implicit styles above carry the new
            // language.
            if (App.MainWindow?.Content is FrameworkElement root)
                root.Language = newLang;
        }
    }

    /// <summary>
    /// Builds a fresh Style that targets the given type and has a single Setter for the Language
    /// property. It stores the style in the application's resources under the Type itself, which is
    /// the key an implicit style is looked up by. Assigning by key replaces any earlier entry, so
    /// other setters that a previous implicit style for that type had are not carried over. The
    /// null-forgiving operator relies on the caller having checked Application.Current. Any
    /// exception is swallowed.
    /// </summary>
    private static void UpdateImplicitStyle(Type type, string lang)
    {
        try
        {
            var style = new Style(type);
            style.Setters.Add(new Setter(FrameworkElement.LanguageProperty, lang));
            Microsoft.UI.Xaml.Application.Current!.Resources[type] = style;
        }
        catch { }
    }

    /// <summary>
    /// An exact ordinal comparison with "el", made again on every read. It is the single switch
    /// behind nearly every text property below; a few properties return the same text in both
    /// languages and never consult it.
    /// </summary>
    private bool IsEl => CurrentLanguage == "el";

    /// <summary>
    /// Chooses between just two cultures, following the same "el" rule as IsEl, so any non-Greek
    /// code formats as "en-US". GetCultureInfo returns a cached, read-only instance, so repeated
    /// reads are cheap. Callers can use the result to format dates and numbers so they agree with
    /// the text.
    /// </summary>
    public static CultureInfo Culture => CurrentLanguage == "el"
        ? CultureInfo.GetCultureInfo("el-GR")
        : CultureInfo.GetCultureInfo("en-US");

    /// <summary>
    /// A long notice shown in either language, read fresh on each access like all the other text
    /// properties.
    /// </summary>
    public string TestingDisclaimer => IsEl
        ? "Μόνο για δοκιμαστικούς σκοπούς. Αυτό το λογισμικό ενδέχεται να περιέχει σφάλματα. Παρακαλούμε βεβαιωθείτε ότι έχετε ένα αντίγραφο ασφαλείας των δεδομένων σας."
        : "For testing purposes only. This software may contain bugs. Please ensure that you have a backup of your data.";

    #region Common
    /// <summary>
    /// Short labels used across pages. Each evaluates IsEl when it is read, so a page that rebuilds
    /// its text after SetLanguage picks up the new language without any extra step.
    /// </summary>
    public string Error => IsEl ? "Σφάλμα" : "Error";
    public string Success => IsEl ? "Επιτυχία" : "Success";
    public string Info => IsEl ? "Πληροφορία" : "Info";
    /// <summary>
    /// Returns the same text in both languages, so it does not consult IsEl.
    /// </summary>
    public string OK => "OK";
    public string Cancel => IsEl ? "Ακύρωση" : "Cancel";
    public string Delete => IsEl ? "Διαγραφή" : "Delete";
    public string Edit => IsEl ? "Επεξεργασία" : "Edit";
    public string Open => IsEl ? "Άνοιγμα" : "Open";
    public string Save => IsEl ? "Αποθήκευση" : "Save";
    public string Add => IsEl ? "Προσθήκη" : "Add";
    public string Remove => IsEl ? "Αφαίρεση" : "Remove";
    public string ViewAll => IsEl ? "Προβολή όλων" : "View all";
    public string Search => IsEl ? "Αναζήτηση" : "Search";
    public string Title => IsEl ? "Τίτλος" : "Title";
    public string Description => IsEl ? "Περιγραφή" : "Description";
    public string Created => IsEl ? "Δημιουργήθηκε" : "Created";
    public string Updated => IsEl ? "Ενημερώθηκε" : "Updated";
    public string Connected => IsEl ? "Συνδεδεμένο" : "Connected";
    public string NoInternet => IsEl ? "Χωρίς σύνδεση" : "No Internet";
    public string SignedIn => IsEl ? "Συνδεδεμένος" : "Signed in";
    #endregion

    #region Login
    /// <summary>
    /// The app name does not vary with the language. The sidebar title below is the same name in
    /// capitals.
    /// </summary>
    public string AppName => "My Law Office";
    public string LoginTagline => IsEl
        ? "Ασφαλής πρόσβαση σε υποθέσεις, χρεώσεις, έγγραφα και ημερολόγιο — όλα σε ένα μέρος."
        : "Secure access for casework, billing, documents, and calendar — all in one place.";
    /// <summary>
    /// A fixed line that does not change with the language.
    /// </summary>
    public string LoginCopyright => "© 2026 Northwind Legal Software";
    public string LoginFeatures => IsEl
        ? "Συμμόρφωση • Ιστορικό ελέγχου • Πρόσβαση βάσει ρόλων"
        : "Compliance-ready • Audit trails • Role-based access";
    public string LoginBrandTitle => IsEl
        ? "Ασφαλής χώρος εργασίας δικηγορικού γραφείου"
        : "Secure law office workspace";
    public string LoginBrandSubtitle => IsEl
        ? "Συνδεθείτε για να διαχειριστείτε πελάτες, υποθέσεις, προθεσμίες και κρυπτογραφημένα έγγραφα."
        : "Sign in to manage clients, cases, deadlines, and encrypted documents.";
    public string SecureAccessBadge => IsEl ? "Ασφαλής πρόσβαση" : "Secure access";
    public string ExtraProtectionBadge => IsEl ? "Επιπλέον προστασία" : "Extra protection";
    public string SignIn => IsEl ? "Σύνδεση" : "Sign in";
    public string SignInSubtitle => IsEl
        ? "Χρησιμοποιήστε τον επαγγελματικό σας λογαριασμό."
        : "Use your work account to continue.";
    /// <summary>
    /// The field label and its placeholder are identical in both languages.
    /// </summary>
    public string Email => "Email";
    public string EmailPlaceholder => "name@firm.com";
    public string Password => IsEl ? "Κωδικός" : "Password";
    public string RememberMe => IsEl ? "Να με θυμάσαι" : "Remember me";
    public string ForgotPassword => IsEl ? "Ξεχάσατε τον κωδικό;" : "Forgot password?";
    public string SigningIn => IsEl ? "Σύνδεση…" : "Signing in…";
    public string MissingInformation => IsEl ? "Ελλιπή στοιχεία" : "Missing information";
    public string EnterEmailAndPassword => IsEl ? "Εισάγετε email και κωδικό." : "Enter your email and password.";
    public string SignInFailed => IsEl ? "Η σύνδεση απέτυχε" : "Sign-in failed";
    public string UnknownError => IsEl ? "Άγνωστο σφάλμα." : "Unknown error.";
    public string Timeout => IsEl ? "Χρονικό όριο" : "Timeout";
    public string TimeoutMessage => IsEl
        ? "Ο διακομιστής δεν απάντησε εγκαίρως. Δοκιμάστε ξανά."
        : "The server took too long to respond. Try again.";
    public string NewToSuite => IsEl ? "Νέος χρήστης;" : "New to the suite?";
    public string RequestAccess => IsEl ? "Εγγραφή" : "Register";
    /// <summary>
    /// Returns the same words as SignInFailed in each language. It is a separate member, so either
    /// one can be reworded without affecting the other.
    /// </summary>
    public string SignInFailedInfoBar => IsEl ? "Η σύνδεση απέτυχε" : "Sign-in failed";
    public string SignInFailedInfoBarMsg => IsEl
        ? "Ελέγξτε το email και τον κωδικό σας και δοκιμάστε ξανά."
        : "Please check your email and password and try again.";
    #region Two-Factor Auth
    /// <summary>
    /// Text for the second sign-in step. It covers both the authenticator-app case and the
    /// emailed-code case.
    /// </summary>
    public string TwoFactorTitle => IsEl ? "Επαλήθευση δύο παραγόντων" : "Two-factor verification";
    public string TwoFactorSubtitle => IsEl
        ? "Εισαγάγετε τον κωδικό από την εφαρμογή ταυτοποίησης ή από το email που σας στείλαμε."
        : "Enter the code from your authenticator app or from the email we sent you.";
    public string TwoFactorEmailSubtitle => IsEl
        ? "Σας στείλαμε έναν κωδικό μίας χρήσης στο email σας. Εισαγάγετέ τον για να συνεχίσετε."
        : "We sent a one-time code to your email. Enter it to continue.";
    public string TwoFactorEmailSubtitleHint => IsEl
        ? "Σας στείλαμε έναν κωδικό μίας χρήσης στο {0}. Εισαγάγετέ τον για να συνεχίσετε."
        : "We sent a one-time code to {0}. Enter it to continue.";
    public string TwoFactorCodeLabel => IsEl ? "Κωδικός επαλήθευσης" : "Verification code";
    public string Verify => IsEl ? "Επαλήθευση" : "Verify";
    public string Verifying => IsEl ? "Επαλήθευση…" : "Verifying…";
    public string TrustDeviceFor30Days => IsEl ? "Εμπιστεύσου αυτή τη συσκευή για 90 ημέρες" : "Trust this device for 90 days";
    public string BackToSignIn => IsEl ? "Επιστροφή στη σύνδεση" : "Back to sign in";
    public string EnterVerificationCode => IsEl ? "Εισαγάγετε τον κωδικό επαλήθευσης." : "Enter the verification code.";
    #endregion
    #endregion

    #region Shell / Sidebar
    /// <summary>
    /// Fixed upper-case text in both languages. The subtitle below it is translated.
    /// </summary>
    public string SidebarTitle => "MY LAW OFFICE";
    public string SidebarSubtitle => IsEl ? "Σύστημα Διαχείρισης" : "Management Suite";
    public string MenuDashboard => IsEl ? "Αρχική" : "Dashboard";
    public string MenuClients => IsEl ? "Πελάτες" : "Clients";
    public string MenuCalendar => IsEl ? "Ημερολόγιο" : "Calendar";
    public string MenuCases => IsEl ? "Υποθέσεις" : "Cases";
    public string MenuSamples => IsEl ? "Υποδείγματα" : "Samples";
    public string MenuLawCodes => IsEl ? "Νομικοί Κώδικες" : "Law Codes";
    public string MenuUsefulPhones => IsEl ? "Χρήσιμα Τηλέφωνα" : "Useful phones";
    public string MenuSettings => IsEl ? "Ρυθμίσεις" : "Settings";
    /// <summary>
    /// Label for the sign-out action. Its key is the only one in this region without the Menu
    /// prefix.
    /// </summary>
    public string Logout => IsEl ? "Αποσύνδεση" : "Logout";
    #endregion

    #region Dashboard
    /// <summary>
    /// Labels for the dashboard, covering today's events, the search box and the recent cases and
    /// samples lists.
    /// </summary>
    public string DashboardSubtitle => IsEl ? "Επισκόπηση δραστηριότητας του γραφείου σας." : "Overview of your law office activity.";
    public string TodaysEvents => IsEl ? "Σημερινά γεγονότα" : "Today's events";
    public string NoEventsToday => IsEl ? "Δεν υπάρχουν γεγονότα σήμερα" : "No events today";
    public string OpenCalendar => IsEl ? "Άνοιγμα Ημερολογίου" : "Open Calendar";
    public string SearchCasesOrPrototypes => IsEl ? "Αναζήτηση υποθέσεων ή υποδειγμάτων…" : "Search cases or prototypes…";
    public string LatestCases => IsEl ? "Τελευταίες Υποθέσεις" : "Latest Cases";
    public string NoCasesFound => IsEl ? "Δεν βρέθηκαν υποθέσεις" : "No cases found";
    public string LatestSamples => IsEl ? "Τελευταία Υποδείγματα" : "Latest Samples";
    public string NoSamplesFound => IsEl ? "Δεν βρέθηκαν υποδείγματα" : "No samples found";
    /// <summary>
    /// The count is interpolated directly into the text, with no format string needed. The two
    /// methods give the same English output but differ in Greek, where the adjective agrees with
    /// the noun: "Τελευταίες" for cases and "Τελευταία" for samples. For example, LastXCases(5)
    /// gives "Last 5" or "Τελευταίες 5", and LastXSamples(5) gives "Last 5" or "Τελευταία 5".
    /// </summary>
    public string LastXCases(int x) => IsEl ? $"Τελευταίες {x}" : $"Last {x}";
    public string LastXSamples(int x) => IsEl ? $"Τελευταία {x}" : $"Last {x}";
    /// <summary>
    /// Ends with a colon and a space, so a date or time can be appended directly without extra
    /// spacing.
    /// </summary>
    public string UpdatedPrefix => IsEl ? "Ενημέρωση: " : "Updated: ";
    #endregion

    #region Cases
    /// <summary>
    /// NewCase and NewCaseTitle below currently hold identical text, but they are separate members,
    /// so a button label and a page title can diverge later.
    /// </summary>
    public string NewCase => IsEl ? "Νέα υπόθεση" : "New case";
    public string SearchCases => IsEl ? "Αναζήτηση με τίτλο ή όνομα πελάτη…" : "Search by case title or client name...";
    public string NoCasesYet => IsEl ? "Δεν υπάρχουν υποθέσεις" : "No cases yet";
    public string TapToCreateCase => IsEl ? "Πατήστε + για τη πρώτη σας υπόθεση" : "Tap + to create your first case";
    public string NewCaseTitle => IsEl ? "Νέα υπόθεση" : "New case";
    public string EditCase => IsEl ? "Επεξεργασία υπόθεσης" : "Edit case";
    public string TitleRequired => IsEl ? "Ο τίτλος είναι υποχρεωτικός." : "Title is required.";
    public string CaseNotFound => IsEl ? "Η υπόθεση δεν βρέθηκε." : "Case not found.";
    /// <summary>
    /// Shown when deletion is requested on a case that has not yet been saved. The English text
    /// tells the user to save first.
    /// </summary>
    public string NothingToDelete => IsEl ? "Δεν υπάρχει κάτι για διαγραφή. Αποθηκεύστε πρώτα." : "Nothing to delete yet. Save the case first.";
    public string DeleteCaseTitle => IsEl ? "Διαγραφή υπόθεσης;" : "Delete case?";
    public string ActionCannotBeUndone => IsEl ? "Αυτή η ενέργεια δεν μπορεί να αναιρεθεί." : "This action cannot be undone.";
    public string SelectClients => IsEl ? "Επιλογή πελατών" : "Select clients";
    public string SearchClients => IsEl ? "Αναζήτηση πελατών…" : "Search clients…";
    /// <summary>
    /// Lists the fields the client search is described as covering. Only the wording lives here;
    /// the search itself is performed elsewhere.
    /// </summary>
    public string SearchClientsPlaceholder => IsEl ? "Αναζήτηση με όνομα, τηλέφωνο, email, πόλη, ΑΦΜ…" : "Search by name, phone, email, city, VAT...";
    public string SearchClientsByFields => IsEl ? "Αναζήτηση πελατών (όνομα, τηλέφωνο, email)…" : "Search clients (name, phone, email)…";
    public string NoClientsAddFirst => IsEl ? "Δεν βρέθηκαν πελάτες. Προσθέστε πρώτα." : "No clients found. Add a client first.";
    public string SaveCaseBeforeUpload => IsEl ? "Αποθηκεύστε την υπόθεση πριν ανεβάσετε αρχεία." : "Save the case (provide a title) before uploading files.";
    public string SaveCaseFirst => IsEl ? "Αποθηκεύστε πρώτα την υπόθεση." : "Save the case (provide a title) first.";
    public string UploadFiles => IsEl ? "Ανέβασμα αρχείων…" : "Upload files…";
    public string Uploading => IsEl ? "Ανέβασμα…" : "Uploading…";
    /// <summary>
    /// Members with {0} are format strings, not finished text. The caller must pass an argument
    /// through string.Format. Here it is the file name; for example, "report.pdf" gives "Copying
    /// report.pdf…".
    /// </summary>
    public string CopyingFile => IsEl ? "Αντιγραφή {0}…" : "Copying {0}…";
    public string NoFilesAttached => IsEl ? "Χωρίς αρχεία" : "No files attached";
    /// <summary>
    /// {0} takes the name or path of the file that could not be opened.
    /// </summary>
    public string CannotOpenFile => IsEl ? "Αδυναμία ανοίγματος: {0}" : "Cannot open file: {0}";
    public string FileNotAvailableLocally => IsEl ? "Το αρχείο δεν είναι διαθέσιμο τοπικά. Δοκιμάστε συγχρονισμό ξανά." : "File not available locally. Try syncing again.";
    public string FilesUploadedSuccess => IsEl ? "Τα αρχεία ανέβηκαν και συγχρονίζονται." : "Files uploaded and syncing.";
    /// <summary>
    /// {0} takes the number of uploaded files. For example, string.Format with 3 gives "3 file(s)
    /// uploaded successfully." The "(s)" and "(α)" suffixes avoid having to choose a singular or
    /// plural form.
    /// </summary>
    public string FilesUploadedCount => IsEl ? "{0} αρχείο(α) ανέβηκαν επιτυχώς." : "{0} file(s) uploaded successfully.";
    public string Files => IsEl ? "Αρχεία" : "Files";
    public string DeleteSelectedFiles => IsEl ? "Διαγραφή επιλεγμένων" : "Delete selected";
    public string DeleteSelectedFilesTitle => IsEl ? "Διαγραφή επιλεγμένων αρχείων;" : "Delete selected files?";
    /// <summary>
    /// {0} takes the number of files selected for deletion. It uses the same "(s)" style as the
    /// upload count.
    /// </summary>
    public string DeleteSelectedFilesConfirmation => IsEl ? "Θέλετε σίγουρα να διαγράψετε {0} επιλεγμένο(α) αρχείο(α);" : "Are you sure you want to delete {0} selected file(s)?";
    /// <summary>
    /// Paired status labels for a file: one for an uploaded file and one for a file that still has
    /// to sync.
    /// </summary>
    public string Uploaded => IsEl ? "Ανεβασμένο" : "Uploaded";
    public string NeedsSync => IsEl ? "Χρειάζεται συγχρονισμό" : "Needs sync";
    public string AssignedClients => IsEl ? "Ανατεθειμένοι πελάτες" : "Assigned clients";
    public string NoClientsAssigned => IsEl ? "Χωρίς πελάτες" : "No clients assigned";
    public string SelectClient => IsEl ? "Επιλογή πελάτη" : "Select client";
    public string NoClientSelected => IsEl ? "Δεν έχει επιλεγεί πελάτης" : "No client selected";
    public string Case => IsEl ? "Υπόθεση" : "Case";
    public string CaseNotFoundTitle => IsEl ? "Η υπόθεση δεν βρέθηκε" : "Case not found";
    public string CaseDetails => IsEl ? "Στοιχεία υπόθεσης" : "Case details";
    /// <summary>
    /// Labels for adding dated notes to a case, plus the validation message for an empty note.
    /// </summary>
    public string NotesUpdates => IsEl ? "Σημειώσεις / Ενημερώσεις" : "Notes / Updates";
    public string Note => IsEl ? "Σημείωση" : "Note";
    public string NoteTextPlaceholder => IsEl ? "Γράψτε μια σημείωση…" : "Write a note or update…";
    public string Date => IsEl ? "Ημερομηνία" : "Date";
    public string AddNote => IsEl ? "Προσθήκη σημείωσης" : "Add note";
    public string NoNotesYet => IsEl ? "Δεν υπάρχουν σημειώσεις" : "No notes yet";
    public string NoteTextRequired => IsEl ? "Το κείμενο σημείωσης είναι υποχρεωτικό." : "Note text is required.";
    /// <summary>
    /// Labels for a case deadline. A deadline has a purpose, a date, a time and a separate
    /// notification time.
    /// </summary>
    public string Deadlines => IsEl ? "Προθεσμίες" : "Deadlines";
    public string Purpose => IsEl ? "Σκοπός" : "Purpose";
    public string DeadlinePurposePlaceholder => IsEl ? "Σκοπός της προθεσμίας…" : "Purpose of the deadline…";
    public string Deadline => IsEl ? "Προθεσμία" : "Deadline";
    public string Time => IsEl ? "Ώρα" : "Time";
    public string NotifyMeAt => IsEl ? "Ειδοποίηση στις" : "Notify me at";
    public string AddDeadline => IsEl ? "Προσθήκη προθεσμίας" : "Add deadline";
    public string NoDeadlinesYet => IsEl ? "Δεν υπάρχουν προθεσμίες" : "No deadlines yet";
    public string PurposeRequired => IsEl ? "Ο σκοπός είναι υποχρεωτικός." : "Purpose is required.";
    /// <summary>
    /// A validation message for a reminder time that is not earlier than its deadline. Only the
    /// text is defined here.
    /// </summary>
    public string ReminderBeforeDeadline => IsEl ? "Η υπενθύμιση πρέπει να είναι πριν την προθεσμία." : "Reminder must be before the deadline.";
    /// <summary>
    /// Starts with a bell symbol and ends with a space, so the reminder text can be appended
    /// directly.
    /// </summary>
    public string ReminderPrefix => IsEl ? "🔔 Υπενθύμιση: " : "🔔 Reminder: ";

    #region Deadline Calculator

    /// <summary>
    /// Labels for the calculator that derives a deadline date from a start date and a number of
    /// days, counting either working days or calendar days. CalcDaysPositive is the message for a
    /// non-positive day count.
    /// </summary>
    public string DeadlineCalculator => IsEl ? "Υπολογιστής προθεσμίας" : "Deadline calculator";
    public string CalcStartDate => IsEl ? "Ημερομηνία αφετηρίας" : "Start date";
    public string CalcNumberOfDays => IsEl ? "Αριθμός ημερών" : "Number of days";
    public string CalcWorkingDaysOnly => IsEl ? "Μόνο εργάσιμες ημέρες" : "Working days only";
    public string CalcCalendarDays => IsEl ? "Ημερολογιακές ημέρες" : "Calendar days";
    public string CalcResultDate => IsEl ? "Αποτέλεσμα" : "Result";
    public string CalcCalculate => IsEl ? "Υπολογισμός" : "Calculate";
    public string CalcUseAsDeadline => IsEl ? "Χρήση ως προθεσμία" : "Use as deadline";
    public string CalcDaysPositive => IsEl ? "Ο αριθμός ημερών πρέπει να είναι θετικός." : "Number of days must be positive.";
    /// <summary>
    /// Labels for recording a case's next hearing: a date and time plus a court or place, each with
    /// its own required-field message.
    /// </summary>
    public string NextHearing => IsEl ? "Επόμενη δικάσιμος" : "Next hearing";
    public string CourtPlace => IsEl ? "Δικαστήριο / Τόπος" : "Court / Place";
    public string SaveHearing => IsEl ? "Αποθήκευση δικασίμου" : "Save hearing";
    public string NoNextHearingSet => IsEl ? "Δεν έχει οριστεί δικάσιμος" : "No next hearing set";
    public string HearingDateTimeRequired => IsEl ? "Η ημερομηνία και ώρα δικασίμου είναι υποχρεωτικές." : "Hearing date and time are required.";
    public string CourtPlaceRequired => IsEl ? "Το δικαστήριο / τόπος είναι υποχρεωτικό." : "Court / place is required.";
    /// <summary>
    /// Ends with a spaced dash, so text appended after it reads as one event title. For example,
    /// appending a court name gives "Hearing – " followed by that name.
    /// </summary>
    public string HearingEventTitlePrefix => IsEl ? "Δικάσιμος – " : "Hearing – ";
    /// <summary>
    /// {0} takes the deadline value shown in the notification subtitle.
    /// </summary>
    public string DeadlineNotifSubtitle => IsEl ? "Προθεσμία: {0}" : "Deadline: {0}";
    /// <summary>
    /// The same in both languages. {0} takes the notification's title text and is shown after an
    /// alarm-clock symbol.
    /// </summary>
    public string DeadlineNotifTitle => "⏰ {0}";
    #endregion
    #endregion

    #region Clients
    /// <summary>
    /// Labels for the client list and the client editor. The client form fields follow.
    /// </summary>
    public string NewClient => IsEl ? "Νέος πελάτης" : "New client";
    public string NoClientsYet => IsEl ? "Δεν υπάρχουν πελάτες" : "No clients yet";
    public string TapToCreateClient => IsEl ? "Πατήστε + για τον πρώτο σας πελάτη" : "Tap + to create your first client";
    public string EditClient => IsEl ? "Επεξεργασία πελάτη" : "Edit client";
    public string ClientNotFound => IsEl ? "Ο πελάτης δεν βρέθηκε" : "Client not found";
    public string DeleteClientTitle => IsEl ? "Διαγραφή πελάτη;" : "Delete client?";
    public string FirstName => IsEl ? "Όνομα" : "First name";
    public string LastName => IsEl ? "Επώνυμο" : "Last name";
    public string PhoneNumber => IsEl ? "Τηλέφωνο" : "Phone number";
    public string City => IsEl ? "Πόλη" : "City";
    public string Address => IsEl ? "Διεύθυνση" : "Address";
    /// <summary>
    /// In Greek the label is the local tax-number abbreviation; in English it is "VAT Number".
    /// </summary>
    public string VATNumber => IsEl ? "ΑΦΜ" : "VAT Number";
    public string IDNumber => IsEl ? "Αρ. Ταυτότητας" : "ID Number";
    public string Notes => IsEl ? "Σημειώσεις" : "Notes";
    public string ClientType => IsEl ? "Τύπος πελάτη" : "Client type";
    #endregion

    #region Calendar
    /// <summary>
    /// Labels for calendar entries. The reminder options run from none or at the start, through
    /// several minute offsets, up to one hour before. More options appear further down.
    /// </summary>
    public string NewEvent => IsEl ? "Νέα καταχώρηση" : "New entry";
    public string EditEvent => IsEl ? "Επεξεργασία καταχώρησης" : "Edit entry";
    public string NoEvents => IsEl ? "Δεν υπάρχουν καταχωρήσεις" : "No events";
    public string AllDay => IsEl ? "Ολοήμερο" : "All day";
    public string Reminder => IsEl ? "Υπενθύμιση" : "Reminder";
    public string ReminderNone => IsEl ? "Καμία" : "None";
    /// <summary>
    /// ReminderAtTime and ReminderAtStart further down have the same Greek text but different
    /// English wording, so the two are not interchangeable in English.
    /// </summary>
    public string ReminderAtTime => IsEl ? "Στην έναρξη" : "At time of event";
    public string Reminder5Min => IsEl ? "5 λεπτά πριν" : "5 minutes before";
    public string Reminder10Min => IsEl ? "10 λεπτά πριν" : "10 minutes before";
    public string Reminder15Min => IsEl ? "15 λεπτά πριν" : "15 minutes before";
    public string Reminder30Min => IsEl ? "30 λεπτά πριν" : "30 minutes before";
    public string Reminder1Hour => IsEl ? "1 ώρα πριν" : "1 hour before";
    public string DeleteEventTitle => IsEl ? "Διαγραφή καταχώρησης;" : "Delete event?";
    #endregion

    #region Samples
    /// <summary>
    /// Labels for the sample documents, which the English text variously calls samples and
    /// prototypes. They include placeholders, paragraph style names and save or delete messages.
    /// </summary>
    public string SearchSamples => IsEl ? "Αναζήτηση υποδειγμάτων…" : "Search samples…";
    public string NewSample => IsEl ? "Νέο υπόδειγμα" : "New sample";
    public string EditSample => IsEl ? "Επεξεργασία υποδείγματος" : "Edit sample";
    public string NoSamplesYet => IsEl ? "Δεν υπάρχουν υποδείγματα" : "No samples yet";
    public string TapToCreateSample => IsEl ? "Πατήστε + για το πρώτο σας υπόδειγμα" : "Tap + to create your first sample";
    public string PrototypeTitlePlaceholder => IsEl ? "Τίτλος υποδείγματος…" : "Prototype title...";
    public string Operations => IsEl ? "Ενέργειες" : "Operations";
    public string Tags => IsEl ? "Ετικέτες" : "Tags";
    /// <summary>
    /// Names of three paragraph styles offered when editing a sample.
    /// </summary>
    public string NormalStyle => IsEl ? "Κανονικό" : "Normal";
    public string Heading1Style => IsEl ? "Επικεφαλίδα 1" : "Heading 1";
    public string Heading2Style => IsEl ? "Επικεφαλίδα 2" : "Heading 2";
    public string MissingTitle => IsEl ? "Λείπει τίτλος" : "Missing title";
    public string PleaseEnterTitle => IsEl ? "Παρακαλώ εισάγετε τίτλο." : "Please enter a title.";
    /// <summary>
    /// A message for a record that has gone from the database between loading it and saving it.
    /// </summary>
    public string RecordNoLongerExists => IsEl ? "Η εγγραφή δεν υπάρχει πλέον στη βάση δεδομένων." : "Record no longer exists in database.";
    public string Saved => IsEl ? "Αποθηκεύτηκε" : "Saved";
    public string PrototypeSavedSyncing => IsEl ? "Το υπόδειγμα αποθηκεύτηκε. Συγχρονισμός..." : "Prototype saved. Syncing...";
    public string GenerateForClient => IsEl ? "Δημιουργία για πελάτη" : "Generate for client";
    public string DeletePrototypeTitle => IsEl ? "Διαγραφή υποδείγματος;" : "Delete prototype?";
    public string CannotBeUndone => IsEl ? "Αυτό δεν μπορεί να αναιρεθεί." : "This cannot be undone.";
    public string PrototypeDefaultName => IsEl ? "Υπόδειγμα" : "Prototype";
    #endregion

    #region LawCodes
    /// <summary>
    /// Labels for browsing law codes. The Status members give one label for each of the seven
    /// statuses an article or code can have.
    /// </summary>
    public string SearchLawCodes => IsEl ? "Αναζήτηση κωδίκων…" : "Search law codes…";
    public string NoLawCodesFound => IsEl ? "Δεν βρέθηκαν κώδικες" : "No law codes found";
    public string Article => IsEl ? "Άρθρο" : "Article";
    public string Status => IsEl ? "Κατάσταση" : "Status";
    public string StatusActive => IsEl ? "Σε ισχύ" : "Active";
    public string StatusPartiallyActive => IsEl ? "Μερικώς σε ισχύ" : "Partially active";
    public string StatusNotYetActive => IsEl ? "Δεν τέθηκε ακόμα σε ισχύ" : "Not yet active";
    public string StatusRepealed => IsEl ? "Καταργήθηκε" : "Repealed";
    public string StatusReplaced => IsEl ? "Αντικαταστάθηκε" : "Replaced";
    public string StatusSuspended => IsEl ? "Ανεστάλη" : "Suspended";
    public string StatusExpired => IsEl ? "Έληξε" : "Expired";
    #endregion

    #region UsefulPhones
    /// <summary>
    /// Labels for the useful phones list and its call and copy actions.
    /// </summary>
    public string SearchPhones => IsEl ? "Αναζήτηση τηλεφώνων…" : "Search phones…";
    public string NoPhonesFound => IsEl ? "Δεν βρέθηκαν τηλέφωνα" : "No phones found";
    public string Call => IsEl ? "Κλήση" : "Call";
    public string Copy => IsEl ? "Αντιγραφή" : "Copy";
    #endregion

    #region Settings
    /// <summary>
    /// Settings labels. The security part covers turning two-factor sign-in on and off, which first
    /// asks for the current password.
    /// </summary>
    public string Settings => IsEl ? "Ρυθμίσεις" : "Settings";
    public string Language => IsEl ? "Γλώσσα" : "Language";
    public string LanguageDescription => IsEl ? "Επιλέξτε τη γλώσσα εμφάνισης της εφαρμογής." : "Choose the display language for the application.";
    public string SelectLanguage => IsEl ? "Επιλογή γλώσσας" : "Select language";
    public string SecuritySection => IsEl ? "Ασφάλεια" : "Security";
    public string TwoFactorSettingTitle => IsEl ? "Επαλήθευση δύο παραγόντων (TOTP)" : "Two-factor authentication (TOTP)";
    /// <summary>
    /// Describes both states of the setting. When it is on, the code comes from an authenticator
    /// app; when it is off, a one-time code is sent by email.
    /// </summary>
    public string TwoFactorSettingDesc => IsEl
        ? "Όταν είναι ενεργή, ζητείται κωδικός από εφαρμογή ταυτοποίησης κατά τη σύνδεση. Όταν είναι απενεργοποιημένη, αποστέλλεται κωδικός μίας χρήσης στο email σας."
        : "When enabled, a code from an authenticator app is required on sign-in. When disabled, a one-time code is sent to your email instead.";
    public string TwoFactorOn => IsEl ? "Ενεργή" : "On";
    public string TwoFactorOff => IsEl ? "Ανενεργή" : "Off";
    public string ConfirmPasswordTitle => IsEl ? "Επιβεβαίωση κωδικού" : "Confirm password";
    public string ConfirmPasswordBody => IsEl ? "Για να αλλάξετε τις ρυθμίσεις 2FA, εισαγάγετε τον τρέχοντα κωδικό σας." : "To change 2FA settings, enter your current password.";
    public string PasswordPlaceholder => IsEl ? "Κωδικός πρόσβασης" : "Password";
    public string Continue => IsEl ? "Συνέχεια" : "Continue";
    public string Enable2FATitle => IsEl ? "Ενεργοποίηση 2FA" : "Enable 2FA";
    /// <summary>
    /// Tells the user to scan the QR code or type in the secret, and then to enter a 6-digit code
    /// to confirm setup.
    /// </summary>
    public string Enable2FABody => IsEl
        ? "Σαρώστε τον παρακάτω κωδικό QR με την εφαρμογή ταυτοποίησής σας (Google Authenticator, Authy, κ.λπ.) ή πληκτρολογήστε το μυστικό χειροκίνητα. Στη συνέχεια εισαγάγετε τον 6-ψήφιο κωδικό για επιβεβαίωση."
        : "Scan the QR code below with your authenticator app (Google Authenticator, Authy, etc.) or enter the secret manually. Then enter the 6-digit code to confirm.";
    public string SecretLabel => IsEl ? "Μυστικό κλειδί" : "Secret key";
    public string ScanQrLabel => IsEl ? "Σαρώστε τον κωδικό QR" : "Scan the QR code";
    public string RecoveryCodesTitle => IsEl ? "Κωδικοί ανάκτησης" : "Recovery codes";
    /// <summary>
    /// Explains that each recovery code works only once. The codes themselves come from elsewhere.
    /// </summary>
    public string RecoveryCodesIntro => IsEl
        ? "Αποθηκεύστε αυτούς τους κωδικούς σε ασφαλές μέρος. Κάθε κωδικός μπορεί να χρησιμοποιηθεί μόνο μία φορά αν χάσετε πρόσβαση στην εφαρμογή ταυτοποίησής σας."
        : "Save these codes somewhere safe. Each code can be used only once if you lose access to your authenticator app.";
    public string Disable2FATitle => IsEl ? "Απενεργοποίηση 2FA;" : "Disable 2FA?";
    public string Disable2FABody => IsEl ? "Μετά την απενεργοποίηση, οι κωδικοί επαλήθευσης θα αποστέλλονται στο email σας κατά τη σύνδεση." : "After disabling, verification codes will be sent to your email when signing in.";
    public string TwoFactorEnabledMsg => IsEl ? "Η επαλήθευση δύο παραγόντων ενεργοποιήθηκε." : "Two-factor authentication enabled.";
    public string TwoFactorDisabledMsg => IsEl ? "Η επαλήθευση δύο παραγόντων απενεργοποιήθηκε." : "Two-factor authentication disabled.";
    public string PasswordRequired => IsEl ? "Ο κωδικός είναι υποχρεωτικός." : "Password is required.";
    public string InvalidPassword => IsEl ? "Λάθος κωδικός. Δοκιμάστε ξανά." : "Incorrect password. Please try again.";
    /// <summary>
    /// Labels for the account part of settings, covering password and email changes and their
    /// dialogs and messages.
    /// </summary>
    public string AccountSection => IsEl ? "Λογαριασμός" : "Account";
    public string AccountSectionDesc => IsEl ? "Διαχειριστείτε τον κωδικό πρόσβασης και τη διεύθυνση email σας." : "Manage your password and email address.";
    public string ChangePasswordTitle => IsEl ? "Κωδικός πρόσβασης" : "Password";
    public string ChangePasswordDesc => IsEl ? "Ενημερώστε τον κωδικό πρόσβασής σας. Οι άλλες συσκευές θα αποσυνδεθούν." : "Update your password. Other devices will be signed out.";
    public string ChangePasswordButton => IsEl ? "Αλλαγή κωδικού" : "Change password";
    public string ChangeEmailTitle => IsEl ? "Διεύθυνση email" : "Email address";
    public string ChangeEmailDesc => IsEl ? "Ζητήστε αλλαγή της διεύθυνσης email σας. Θα σταλεί σύνδεσμος επαλήθευσης στη νέα διεύθυνση." : "Request a change to your email address. A verification link is sent to the new address.";
    public string ChangeEmailButton => IsEl ? "Αλλαγή email" : "Change email";
    public string ChangePasswordDialogTitle => IsEl ? "Αλλαγή κωδικού" : "Change password";
    public string CurrentPasswordPlaceholder => IsEl ? "Τρέχων κωδικός" : "Current password";
    public string NewPasswordPlaceholder => IsEl ? "Νέος κωδικός" : "New password";
    public string ConfirmNewPasswordPlaceholder => IsEl ? "Επιβεβαίωση νέου κωδικού" : "Confirm new password";
    public string PasswordsDoNotMatch => IsEl ? "Οι κωδικοί δεν ταιριάζουν." : "The passwords do not match.";
    /// <summary>
    /// The 8-character minimum is part of the message text only. This class does not read any limit
    /// from configuration or code.
    /// </summary>
    public string NewPasswordTooShort => IsEl ? "Ο νέος κωδικός πρέπει να έχει τουλάχιστον 8 χαρακτήρες." : "The new password must be at least 8 characters.";
    public string NewPasswordSameAsCurrent => IsEl ? "Ο νέος κωδικός πρέπει να διαφέρει από τον τρέχοντα." : "The new password must be different from the current one.";
    public string PasswordChangedMsg => IsEl ? "Ο κωδικός πρόσβασης ενημερώθηκε. Οι άλλες συσκευές αποσυνδέθηκαν." : "Your password has been updated. Other devices have been signed out.";
    public string ChangeEmailDialogTitle => IsEl ? "Αλλαγή email" : "Change email";
    public string ChangeEmailDialogBody => IsEl
        ? "Εισαγάγετε τη νέα διεύθυνση email και τον τρέχοντα κωδικό σας. Θα σταλεί σύνδεσμος επαλήθευσης στη νέα διεύθυνση και η αλλαγή θα ολοκληρωθεί μόλις τον πατήσετε."
        : "Enter your new email address and current password. A verification link will be sent to the new address and the change takes effect once you click it.";
    public string NewEmailPlaceholder => IsEl ? "Νέα διεύθυνση email" : "New email address";
    public string InvalidEmail => IsEl ? "Εισαγάγετε έγκυρη διεύθυνση email." : "Please enter a valid email address.";
    public string EmailRequired => IsEl ? "Η διεύθυνση email είναι υποχρεωτική." : "The email address is required.";
    /// <summary>
    /// The pending message reflects a two-step change: the new address takes effect only after the
    /// emailed link is used.
    /// </summary>
    public string EmailChangePendingMsg => IsEl
        ? "Στάλθηκε σύνδεσμος επαλήθευσης στη νέα διεύθυνση email. Η αλλαγή θα ολοκληρωθεί μόλις τον πατήσετε."
        : "A verification link has been sent to the new email address. The change will take effect once you click it.";
    /// <summary>
    /// Section headings and field labels for the detailed personal, tax, identity and family data
    /// of a client.
    /// </summary>
    public string PersonalInfo => IsEl ? "Προσωπικά στοιχεία" : "Personal info";
    public string TaxInfo => IsEl ? "Φορολογικά στοιχεία" : "Tax info";
    public string IdentitySection => IsEl ? "Ταυτότητα" : "Identity";
    public string FamilyInfo => IsEl ? "Οικογενειακά στοιχεία" : "Family info";
    public string Gender => IsEl ? "Φύλο" : "Gender";
    public string Male => IsEl ? "Άνδρας" : "Male";
    public string Female => IsEl ? "Γυναίκα" : "Female";
    public string DateOfBirth => IsEl ? "Ημερομηνία γέννησης" : "Date of Birth";
    public string PlaceOfBirth => IsEl ? "Τόπος γέννησης" : "Place of birth";
    public string NationalityField => IsEl ? "Εθνικότητα" : "Nationality";
    public string CountryOfResidence => IsEl ? "Χώρα διαμονής" : "Country of residence";
    public string StreetAddress => IsEl ? "Οδός" : "Street address";
    public string PostalCode => IsEl ? "Τ.Κ." : "Postal code";
    public string TaxOffice => IsEl ? "Δ.Ο.Υ." : "Tax office";
    public string OccupationField => IsEl ? "Επάγγελμα" : "Occupation";
    /// <summary>
    /// In Greek this is the local social-security number abbreviation; the English label is "SSN".
    /// </summary>
    public string AMKAField => IsEl ? "Α.Μ.Κ.Α." : "SSN";
    public string DocumentType => IsEl ? "Τύπος εγγράφου" : "Document type";
    public string IdentityCardDoc => IsEl ? "Δελτίο ταυτότητας" : "Identity card";
    public string PassportDoc => IsEl ? "Διαβατήριο" : "Passport";
    public string DocumentNumber => IsEl ? "Αριθμός εγγράφου" : "Document number";
    public string DateOfIssue => IsEl ? "Ημερομηνία έκδοσης" : "Date of issue";
    public string ExpirationDate => IsEl ? "Ημερομηνία λήξης" : "Expiration date";
    public string IssuingAuthority => IsEl ? "Εκδούσα αρχή" : "Issuing authority";
    public string FatherFirstName => IsEl ? "Όνομα πατέρα" : "Father's first name";
    public string FatherLastName => IsEl ? "Επώνυμο πατέρα" : "Father's last name";
    public string MotherFirstName => IsEl ? "Όνομα μητέρας" : "Mother's first name";
    public string MotherLastName => IsEl ? "Επώνυμο μητέρας" : "Mother's last name";
    public string MaritalStatus => IsEl ? "Οικογενειακή κατάσταση" : "Marital status";
    /// <summary>
    /// The Greek marital-status labels carry both grammatical genders with a slash, because the
    /// gender of the person is not known when the text is chosen.
    /// </summary>
    public string Married => IsEl ? "Έγγαμος/η" : "Married";
    public string Unmarried => IsEl ? "Άγαμος/η" : "Unmarried";
    public string Divorced => IsEl ? "Διαζευγμένος/η" : "Divorced";
    public string SpouseFirstName => IsEl ? "Όνομα συζύγου" : "Spouse's first name";
    public string SpouseLastName => IsEl ? "Επώνυμο συζύγου" : "Spouse's last name";

    /// <summary>
    /// Labels for the client detail page and its tabs, followed by validation and selection
    /// messages.
    /// </summary>
    public string ClientTitle => IsEl ? "Πελάτης" : "Client";
    public string ClientInfoTab => IsEl ? "Στοιχεία πελάτη" : "Client info";
    public string ClientCasesTab => IsEl ? "Υποθέσεις" : "Cases";
    public string ClientEventsTab => IsEl ? "Ραντεβού" : "Calendar events";
    public string NoCasesForClient => IsEl ? "Δεν υπάρχουν υποθέσεις για αυτόν τον πελάτη" : "No cases for this client";
    public string NoEventsForClient => IsEl ? "Δεν υπάρχουν καταχωρήσεις για αυτόν τον πελάτη" : "No calendar events for this client";
    public string NothingToDeleteClient => IsEl ? "Δεν υπάρχει κάτι για διαγραφή. Αποθηκεύστε πρώτα τον πελάτη." : "Nothing to delete yet. Save the client first.";
    public string FirstLastNameRequired => IsEl ? "Το Όνομα και το Επώνυμο είναι υποχρεωτικά." : "First Name and Last Name are required.";
    public string Saving => IsEl ? "Αποθήκευση…" : "Saving…";
    public string ValidationError => IsEl ? "Σφάλμα επικύρωσης" : "Validation error";
    public string NoClientsSelected => IsEl ? "Χωρίς επιλεγμένους πελάτες" : "No clients selected";
    public string DeleteSelectedClientsTitle => IsEl ? "Διαγραφή επιλεγμένων πελατών;" : "Delete selected clients?";
    /// <summary>
    /// {0} takes the number of clients selected for deletion. The Greek uses bracketed endings to
    /// cover both singular and plural.
    /// </summary>
    public string DeleteSelectedClientsConfirmation => IsEl ? "Θέλετε σίγουρα να διαγράψετε {0} επιλεγμένο(ους) πελάτη(ες);" : "Are you sure you want to delete {0} selected client(s)?";
    /// <summary>
    /// {0} takes the current selection count. For example, formatting with 2 gives "2 selected".
    /// </summary>
    public string SelectedCountLabel => IsEl ? "{0} επιλεγμένος(οι)" : "{0} selected";
    /// <summary>
    /// Labels for the calendar toolbar and the start and end times of an entry.
    /// </summary>
    public string TodayBtn => IsEl ? "Σήμερα" : "Today";
    public string NewBtn => IsEl ? "Νέα καταχώρηση" : "New entry";
    public string SyncBtn => IsEl ? "Συγχρονισμός" : "Sync";
    public string StartLabel => IsEl ? "Έναρξη" : "Start";
    public string EndLabel => IsEl ? "Λήξη" : "End";
    public string NotSignedIn => IsEl ? "Μη συνδεδεμένος" : "Not signed in";
    public string PleaseSignInFirst => IsEl ? "Παρακαλώ συνδεθείτε πρώτα." : "Please sign in first.";
    public string ReminderAtStart => IsEl ? "Στην έναρξη" : "At start";
    public string Reminder1Day => IsEl ? "1 μέρα πριν" : "1 day before";
    /// <summary>
    /// {0} takes the entry's title. The Greek version puts it in « » marks, and the English version
    /// uses double quotes, escaped in the literal. For example, "Meeting" gives the text Meeting in
    /// double quotes followed by " will be removed."
    /// </summary>
    public string EventWillBeRemoved => IsEl ? "«{0}» θα αφαιρεθεί." : "\"{0}\" will be removed.";
    /// <summary>
    /// A validation message for an end time that is not later than the start time.
    /// </summary>
    public string EndMustBeAfterStart => IsEl ? "Η λήξη πρέπει να είναι μετά την έναρξη." : "End must be after start.";
    public string ClientsLabel => IsEl ? "Πελάτες" : "Clients";
    /// <summary>
    /// Three-letter weekday abbreviations, starting on Monday.
    /// </summary>
    public string Mon => IsEl ? "Δευ" : "Mon";
    public string Tue => IsEl ? "Τρί" : "Tue";
    public string Wed => IsEl ? "Τετ" : "Wed";
    public string Thu => IsEl ? "Πέμ" : "Thu";
    public string Fri => IsEl ? "Παρ" : "Fri";
    public string Sat => IsEl ? "Σάβ" : "Sat";
    public string Sun => IsEl ? "Κυρ" : "Sun";
    /// <summary>
    /// Labels for the month and week views of the calendar.
    /// </summary>
    public string MonthTab => IsEl ? "Μήνας" : "Month";
    public string WeekTab => IsEl ? "Εβδομάδα" : "Week";
    /// <summary>
    /// Full month names, January to December, in the nominative form in Greek.
    /// </summary>
    public string January => IsEl ? "Ιανουάριος" : "January";
    public string February => IsEl ? "Φεβρουάριος" : "February";
    public string March => IsEl ? "Μάρτιος" : "March";
    public string April => IsEl ? "Απρίλιος" : "April";
    public string May => IsEl ? "Μάιος" : "May";
    public string June => IsEl ? "Ιούνιος" : "June";
    public string July => IsEl ? "Ιούλιος" : "July";
    public string August => IsEl ? "Αύγουστος" : "August";
    public string September => IsEl ? "Σεπτέμβριος" : "September";
    public string October => IsEl ? "Οκτώβριος" : "October";
    public string November => IsEl ? "Νοέμβριος" : "November";
    public string December => IsEl ? "Δεκέμβριος" : "December";
    /// <summary>
    /// Labels for generating a document from a sample and confirming a sample's deletion.
    /// SampleWillBeDeleted takes the sample title as {0}, with the same quoting style as
    /// EventWillBeRemoved.
    /// </summary>
    public string Generate => IsEl ? "Δημιουργία" : "Generate";
    public string DeleteSampleTitle => IsEl ? "Διαγραφή υποδείγματος;" : "Delete sample?";
    public string SampleWillBeDeleted => IsEl ? "«{0}» θα διαγραφεί." : "\"{0}\" will be deleted.";
    #endregion

    #region AI Assistant
    /// <summary>
    /// Labels and messages for the AI assistant. They cover chat history, the welcome screen,
    /// errors, API key checks, suggestion prompts, document drafting and saving drafts as samples.
    /// </summary>
    public string MenuAiAssistant => IsEl ? "AI Βοηθός" : "AI Assistant";
    public string AiSubtitle => IsEl ? "Ο νομικός σας ΑΙ βοηθός" : "Your legal AI assistant";
    public string AiNewChat => IsEl ? "Νέα συνομιλία" : "New chat";
    public string AiHistory => IsEl ? "Ιστορικό" : "History";
    public string AiHistoryEmpty => IsEl ? "Δεν υπάρχουν συνομιλίες ακόμα." : "No conversations yet.";
    public string AiHistoryLoadError => IsEl ? "Σφάλμα φόρτωσης ιστορικού." : "Failed to load history.";
    public string AiHistoryUntitled => IsEl ? "Χωρίς τίτλο" : "Untitled";
    public string AiWelcomeTitle => IsEl ? "Πώς μπορώ να σας βοηθήσω;" : "How can I help you today?";
    public string AiWelcomeSubtitle => IsEl ? "Ρωτήστε με για ελληνική νομοθεσία, νομολογία, νομικές διαδικασίες ή σύνταξη εγγράφων." : "Ask me anything about Greek legislation, case law, legal procedures, or document drafting.";
    public string AiInputPlaceholder => IsEl ? "Γράψτε τη νομική σας ερώτηση…" : "Type your legal question…";
    public string AiThinking => IsEl ? "Σκέφτομαι…" : "Thinking…";
    /// <summary>
    /// Separate messages for a timeout, a rate limit, an authentication or billing failure, and an
    /// exhausted quota, so each failure can be reported distinctly.
    /// </summary>
    public string AiTimeout => IsEl ? "Η απάντηση άργησε πολύ. Δοκιμάστε ξανά." : "Response timed out. Please try again.";
    public string AiRateLimit => IsEl ? "Πολλά αιτήματα. Περιμένετε λίγο και δοκιμάστε ξανά." : "Too many requests. Please wait a moment and try again.";
    /// <summary>
    /// Explains that a chat subscription and API access are billed separately. The text in each
    /// language is fixed.
    /// </summary>
    public string AiAuthFailed => IsEl ? "Μη έγκυρο API κλειδί ή δεν υπάρχει χρέωση API. Σημείωση: Η συνδρομή ChatGPT Plus ΔΕΝ περιλαμβάνει πρόσβαση στο API. Πρέπει να προσθέσετε χρέωση στο platform.openai.com." : "Invalid API key or no API billing. Note: A ChatGPT Plus subscription does NOT include API access. You must add billing at platform.openai.com.";
    public string AiNoQuota => IsEl ? "Ο λογαριασμός API σας δεν έχει πιστώσεις. Προσθέστε χρέωση στο platform.openai.com/account/billing. Σημείωση: Η συνδρομή ChatGPT Plus είναι ξεχωριστή από τα API credits." : "Your API account has no credits. Add billing at platform.openai.com/account/billing. Note: ChatGPT Plus is separate from API credits.";
    public string AiKeyValid => IsEl ? "✓ Κλειδί επιτυχώς επιβεβαιωμένο!" : "✓ Key validated successfully!";
    public string AiKeyInvalid => IsEl ? "✗ Μη έγκυρο κλειδί. Βεβαιωθείτε ότι χρησιμοποιείτε κλειδί API (όχι ChatGPT Plus)." : "✗ Invalid key. Make sure you're using an API key (not a ChatGPT Plus subscription).";
    public string AiKeyNoQuota => IsEl ? "✗ Χωρίς πιστώσεις API. Προσθέστε χρέωση στο platform.openai.com" : "✗ No API credits. Add billing at platform.openai.com";
    public string AiKeyValidating => IsEl ? "Έλεγχος κλειδιού…" : "Validating key…";
    /// <summary>
    /// Labels for the four suggestion buttons. Each one has a matching prompt start below.
    /// </summary>
    public string AiSugSearch => IsEl ? "Αναζήτηση ελληνικής νομοθεσίας" : "Search Greek legislation";
    public string AiSugDraft => IsEl ? "Βοήθεια στη σύνταξη εγγράφου" : "Help me draft a legal document";
    public string AiSugAnalyze => IsEl ? "Ανάλυση υπόθεσης ή νομικού ζητήματος" : "Analyze a case or legal issue";
    public string AiSugExplain => IsEl ? "Επεξήγηση άρθρου νόμου" : "Explain a law article";
    /// <summary>
    /// The prompt starts end with a space or a colon and space, so the user's own text can follow
    /// directly. For example, "Explain article " followed by "281" gives "Explain article 281".
    /// </summary>
    public string AiSugSearchPrompt => IsEl ? "Βοήθησέ με να βρω σχετική νομοθεσία για " : "Help me find relevant legislation about ";
    public string AiSugDraftPrompt => IsEl ? "Βοήθησέ με να συντάξω " : "Help me draft ";
    public string AiSugAnalyzePrompt => IsEl ? "Ανάλυσε το εξής νομικό ζήτημα: " : "Analyze the following legal issue: ";
    public string AiSugExplainPrompt => IsEl ? "Εξήγησέ μου το άρθρο " : "Explain article ";
    public string AiSettingsTitle => IsEl ? "AI Βοηθός — Κλειδί API" : "AI Assistant — API Key";
    public string AiSettingsDesc => IsEl ? "Εισάγετε το OpenAI API κλειδί σας (από platform.openai.com/api-keys). Σημείωση: Η συνδρομή ChatGPT Plus ΔΕΝ περιλαμβάνει πρόσβαση API — χρειάζεται ξεχωριστή χρέωση API." : "Enter your OpenAI API key (from platform.openai.com/api-keys). Note: A ChatGPT Plus subscription does NOT include API access — you need separate API billing.";
    public string AiApiKeyLabel => IsEl ? "OpenAI API κλειδί" : "OpenAI API Key";
    /// <summary>
    /// The same placeholder in both languages. It shows the expected shape of a key and is not a
    /// real key.
    /// </summary>
    public string AiApiKeyPlaceholder => "sk-...";
    public string AiApiKeySaved => IsEl ? "Το κλειδί αποθηκεύτηκε." : "API key saved.";
    public string AiDraftDocTitle => IsEl ? "Σύνταξη εγγράφου" : "Draft a document";
    public string AiNoCasesFound => IsEl ? "Δεν βρέθηκαν υποθέσεις. Δημιουργήστε πρώτα μια υπόθεση." : "No cases found. Create a case first.";
    public string AiSelectCaseTitle => IsEl ? "Επιλέξτε υπόθεση" : "Select a case";
    /// <summary>
    /// {0} takes the requested document type, such as the text the user typed in the document type
    /// box. The case details are expected to follow after the colon.
    /// </summary>
    public string AiDraftPromptIntro => IsEl ? "Σύνταξε ένα {0} βασισμένο στα παρακάτω στοιχεία υπόθεσης:" : "Draft a {0} based on the following case details:";
    public string AiSaveAsSampleTitle => IsEl ? "Αποθήκευση ως υπόδειγμα;" : "Save as sample?";
    /// <summary>
    /// Tells the user that a saved sample has names and details replaced with tags. The replacement
    /// itself is done elsewhere.
    /// </summary>
    public string AiSaveAsSampleContent => IsEl ? "Θέλετε να αποθηκεύσετε αυτό το έγγραφο στα υποδείγματά σας; Τα ονόματα και στοιχεία θα αντικατασταθούν με ετικέτες." : "Would you like to save this document to your samples? Names and details will be replaced with tags.";
    public string AiSampleSaved => IsEl ? "✓ Το υπόδειγμα αποθηκεύτηκε." : "✓ Sample saved successfully.";
    /// <summary>
    /// A system instruction for the assistant, written in the selected language. It limits answers
    /// to legal matters and tells the assistant how to turn down off-topic questions.
    /// AiTopicRestricted below is a matching refusal text.
    /// </summary>
    public string AiLawOnlySystemMessage => IsEl ? "Είσαι νομικός βοηθός τεχνητής νοημοσύνης αποκλειστικά για δικηγορικό γραφείο. Απαντάς ΜΟΝΟ σε ερωτήσεις σχετικές με νομικά θέματα, σύνταξη νομικών εγγράφων, ελληνική νομοθεσία, ανάλυση υποθέσεων και νομικά ζητήματα. Αν ο χρήστης κάνει ερώτηση που δεν σχετίζεται με νομικά θέματα (π.χ. συνταγές μαγειρικής, καιρός, αθλητικά, γενικές γνώσεις κλπ.), απάντησε ευγενικά ότι μπορείς να βοηθήσεις μόνο σε νομικά θέματα και σύνταξη νομικών εγγράφων." : "You are a legal AI assistant exclusively for a law office. You ONLY answer questions related to legal matters, legal document drafting, Greek legislation, case analysis, and legal issues. If the user asks a question unrelated to legal matters (e.g. cooking recipes, weather, sports, general knowledge, etc.), politely respond that you can only assist with legal matters and legal document drafting.";
    public string AiDocTypeTitle => IsEl ? "Τύπος εγγράφου" : "Document type";
    public string AiDocTypePlaceholder => IsEl ? "π.χ. Αγωγή, Εξώδικο, Μήνυση…" : "e.g. Lawsuit, Extrajudicial notice…";
    /// <summary>
    /// Extra instructions added when drafting. They ask for the bare document only and for client
    /// data used exactly as given.
    /// </summary>
    public string AiDraftOutputInstruction => IsEl ? "Παρήγαγε ΜΟΝΟ το τελικό νομικό έγγραφο, χωρίς σχόλια ή επεξηγήσεις." : "Produce ONLY the final legal document, with no commentary or explanations.";
    public string AiDraftExactDataInstruction => IsEl ? "ΣΗΜΑΝΤΙΚΟ: Χρησιμοποίησε τα στοιχεία του πελάτη (ονόματα, διευθύνσεις, τηλέφωνα, ΑΦΜ κλπ.) ΑΚΡΙΒΩΣ όπως δίνονται, χωρίς να προσθέσεις λέξεις ή να αλλάξεις τη μορφή τους." : "IMPORTANT: Use the client data (names, addresses, phone numbers, VAT numbers, etc.) EXACTLY as provided — do NOT add words, prefixes, or reformat them in any way.";
    public string AiExtraInstructionsTitle => IsEl ? "Επιπλέον οδηγίες" : "Additional instructions";
    public string AiExtraInstructionsPlaceholder => IsEl ? "Προσθέστε τυχόν επιπλέον λεπτομέρειες ή οδηγίες για το έγγραφο (προαιρετικό)…" : "Add any extra details or instructions for the document (optional)…";
    public string AiFileContents => IsEl ? "Περιεχόμενα αρχείων" : "File contents";
    /// <summary>
    /// {0} takes the name of the file format that could not be read. The result is wrapped in
    /// parentheses so it can sit inline where the file's contents would otherwise appear.
    /// </summary>
    public string AiFileUnreadable => IsEl ? "(δεν ήταν δυνατή η ανάγνωση — μορφή {0})" : "(could not read — {0} format)";
    public string AiTopicRestricted => IsEl ? "Μπορώ να σε βοηθήσω μόνο με νομικά θέματα και σύνταξη νομικών εγγράφων. Παρακαλώ κάνε μια ερώτηση σχετική με νομικά ζητήματα." : "I can only help you with legal matters and legal document drafting. Please ask a question related to legal topics.";
    public string AiSaveAsSampleBtn => IsEl ? "Αποθήκευση ως υπόδειγμα" : "Save as sample";
    public string AiDownloadDocBtn => IsEl ? "Λήψη εγγράφου" : "Download document";
    public string AiDocumentSaved => IsEl ? "✓ Το έγγραφο αποθηκεύτηκε." : "✓ Document saved successfully.";
    #endregion

    #region Private Key Setup

    /// <summary>
    /// Labels for importing the private encryption key, either pasted as text or as a scanned or
    /// typed payload. It also covers the result, failure and status messages shown around that
    /// step.
    /// </summary>
    public string PrivateKeySetup => IsEl ? "Ρύθμιση κλειδιού κρυπτογράφησης" : "Encryption key setup";
    public string PrivateKeySubtitle => IsEl ? "Για να συνεχίσετε, εισάγετε ή επιλέξτε το ιδιωτικό σας κλειδί." : "To continue, import or paste your private key.";
    public string PrivateKeyBrandTitle => IsEl ? "Κρυπτογράφηση από τον σχεδιασμό" : "Encrypted by design";
    public string PrivateKeyBrandSubtitle => IsEl ? "Εισαγάγετε το ιδιωτικό σας κλειδί για να ενεργοποιήσετε την ασφαλή διαχείριση εγγράφων." : "Import your private key to unlock secure document handling for your workspace.";
    public string PrivateKeyRequiredBadge => IsEl ? "Απαιτείται ιδιωτικό κλειδί" : "Private key required";
    public string ImportPemTab => IsEl ? "Επικόλληση κλειδιού" : "Paste key";
    public string ImportQrTab => IsEl ? "Σάρωση / κείμενο κλειδιού" : "Scan / key text";
    public string PemPlaceholder => IsEl ? "Επικολλήστε το ιδιωτικό σας κλειδί εδώ…" : "Paste your private key here…";
    public string QrPlaceholder => IsEl ? "Επικολλήστε το περιεχόμενο του κλειδιού εδώ…" : "Paste your key payload here…";
    public string ImportKey => IsEl ? "Εισαγωγή κλειδιού" : "Import key";
    public string ImportingKey => IsEl ? "Εισαγωγή…" : "Importing…";
    public string KeyImportSuccess => IsEl ? "✓ Το κλειδί εισήχθη επιτυχώς!" : "✓ Key imported successfully!";
    /// <summary>
    /// The validation pair marks success and failure with a check mark and a cross, so the outcome
    /// is visible without reading the text.
    /// </summary>
    public string KeyValidationSuccess => IsEl ? "✓ Το ιδιωτικό κλειδί είναι σωστό για αυτόν τον χρήστη." : "✓ This private key is correct for this user.";
    public string KeyValidationMismatch => IsEl ? "✗ Το ιδιωτικό κλειδί δεν είναι σωστό για αυτόν τον χρήστη." : "✗ This private key is not correct for this user.";
    public string KeyImportFailed => IsEl ? "Αποτυχία εισαγωγής κλειδιού" : "Key import failed";
    public string KeyMismatchError => IsEl ? "Το ιδιωτικό κλειδί δεν ταιριάζει με το δημόσιο κλειδί του χρήστη. Βεβαιωθείτε ότι χρησιμοποιείτε το σωστό κλειδί." : "The private key does not match this user's public key. Make sure you are using the correct key.";
    public string PublicKeyMissingError => IsEl ? "Δεν είναι δυνατή η επιβεβαίωση του κλειδιού επειδή δεν φορτώθηκε το δημόσιο κλειδί του χρήστη. Αποσυνδεθείτε και συνδεθείτε ξανά." : "The key cannot be verified because this user's public key is not loaded. Sign out and sign in again.";
    public string SkipForNow => IsEl ? "Αργότερα" : "Skip for now";
    public string OpenSetupUrl => IsEl ? "Ρύθμιση κλειδιού στον ιστότοπο" : "Set up key on website";
    public string KeyStatusReady => IsEl ? "✓ Κλειδί κρυπτογράφησης έτοιμο" : "✓ Encryption key ready";
    public string KeyStatusNotImported => IsEl ? "Δεν έχει εισαχθεί κλειδί" : "Key not imported";
    public string KeyStatusSetupRequired => IsEl ? "Απαιτείται ρύθμιση κλειδιού" : "Key setup required";
    public string KeyStatusMismatch => IsEl ? "Ασυμφωνία κλειδιού" : "Key mismatch";
    /// <summary>
    /// Warns the user that the server's public key has changed and that the account has to be
    /// verified again.
    /// </summary>
    public string PublicKeyChangedWarning => IsEl ? "Το δημόσιο κλειδί στον διακομιστή άλλαξε. Απαιτείται επαλήθευση λογαριασμού." : "The server public key has changed. Account verification is required.";
    public string EncryptionBlocked => IsEl ? "Η κρυπτογράφηση/αποκρυπτογράφηση αρχείων δεν είναι διαθέσιμη." : "File encryption/decryption is not available.";
    /// <summary>
    /// Shown when an upload is attempted before a private key is imported; UploadBlockedTitle is
    /// its heading.
    /// </summary>
    public string UploadRequiresEncryption => IsEl ? "Η μεταφόρτωση αρχείων απαιτεί κρυπτογράφηση. Παρακαλώ εισάγετε το ιδιωτικό σας κλειδί πρώτα." : "File upload requires encryption. Please import your private key first.";
    public string UploadBlockedTitle => IsEl ? "Η μεταφόρτωση δεν είναι διαθέσιμη" : "Upload not available";
    /// <summary>
    /// Generic titles and messages for saving, closing and sync failure, shared by several pages.
    /// </summary>
    public string SaveSuccessTitle => IsEl ? "Επιτυχής αποθήκευση" : "Saved successfully";
    public string SaveSuccessMessage => IsEl ? "Τα δεδομένα σας αποθηκεύτηκαν επιτυχώς." : "Your data has been saved successfully.";
    public string SaveErrorTitle => IsEl ? "Σφάλμα αποθήκευσης" : "Save error";
    public string SaveErrorMessage => IsEl ? "Παρουσιάστηκε πρόβλημα κατά την αποθήκευση. Παρακαλώ δοκιμάστε ξανά." : "There was a problem saving your data. Please try again.";
    public string CloseButton => IsEl ? "Κλείσιμο" : "Close";
    public string SyncFailed => IsEl ? "Αποτυχία συγχρονισμού" : "Sync failed";
    public string StorageUsage => IsEl ? "Αποθηκευτικός χώρος" : "Storage";
    /// <summary>
    /// Takes sizes that the caller has already formatted and only joins them with the translated
    /// word. For example, StorageUsedOf("1.2 GB", "250 GB") gives "1.2 GB of 250 GB" in English and
    /// "1.2 GB από 250 GB" in Greek.
    /// </summary>
    public string StorageUsedOf(string used, string total) => IsEl ? $"{used} από {total}" : $"{used} of {total}";
    /// <summary>
    /// The limit is written into the text in both languages and does not come from any value in
    /// this class.
    /// </summary>
    public string StorageLimitReached => IsEl ? "Το όριο αποθήκευσης (250 GB) έχει συμπληρωθεί. Τα αρχεία δεν μπορούν να συγχρονιστούν." : "Storage limit (250 GB) reached. Files cannot be synced.";
    public string CaseFilesSize => IsEl ? "Μέγεθος αρχείων" : "Files size";

    #endregion

    #region Crash Reporter
    /// <summary>
    /// Text for the dialog shown after an unexpected error. It asks whether to send a report,
    /// states what the report contains, and offers send and decline buttons.
    /// </summary>
    public string CrashReportTitle => IsEl ? "Η εφαρμογή παρουσίασε πρόβλημα" : "The application encountered a problem";
    public string CrashReportMessage => IsEl ? "Παρουσιάστηκε μη αναμενόμενο σφάλμα. Θέλετε να στείλετε μια αναφορά σφάλματος ώστε να μας βοηθήσετε να το διορθώσουμε;" : "An unexpected error occurred. Would you like to send a crash report to help us fix it?";
    public string CrashReportPrivacy => IsEl ? "Η αναφορά περιέχει μόνο τεχνικές πληροφορίες σφάλματος και δεν περιλαμβάνει προσωπικά σας δεδομένα." : "The report contains only technical error information and does not include your personal data.";
        public string CrashReportSend => IsEl ? "Αποστολή αναφοράς" : "Send report";
        public string CrashReportDontSend => IsEl ? "Όχι, ευχαριστώ" : "No, thanks";
    #endregion
}
