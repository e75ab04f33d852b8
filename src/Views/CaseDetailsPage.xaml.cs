/*
 * Shows one case read-only. On navigation it loads the case, its clients, next hearing, notes,
 * deadlines and files into the page, and it disables Edit when the case is missing or marked
 * deleted. Opening a file first makes sure its blob is on disk. An encrypted file is decrypted
 * into a randomly prefixed temporary copy that is recorded and launched with the default app. The
 * recorded copies are deleted when the page is left, and any that cannot be deleted stay listed
 * for the next leave.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using alteNor.Data;
using alteNor.Helpers;
using alteNor.Localization;
using alteNor.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Windows.Storage;
using Windows.System;

namespace alteNor.Views
{
    /// <summary>
    /// Read-only view of one case (navigation parameter: case id), with Edit -> AddCasePage.
    /// </summary>
    public sealed partial class CaseDetailsPage : Page
    {
        private AppStrings S => AppStrings.Instance;

        private CasesRepository? _repo;
        private int _id;
        private readonly List<string> _tempFiles = new();

        public CaseDetailsPage()
        {
            InitializeComponent();
        }

        protected override async void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            // No parameter, or one that is not an int, gives id 0, which is looked up like any
            // other id.
            _id = e.Parameter as int? ?? 0;

            var dbPath = UserDatabase.GetPath();
            _repo = new CasesRepository(dbPath);
            await _repo.InitializeAsync();
            var clientsRepo = new ClientsRepository(dbPath);
            await clientsRepo.InitializeAsync();

            var c = await _repo.GetByIdAsync(_id);
            // A row with DeletedAt set is treated the same as a missing case.
            if (c is null || c.DeletedAt.HasValue)
            {
                TitleText.Text = S.CaseNotFoundTitle;
                EditButton.IsEnabled = false;
                return;
            }

            TitleText.Text = c.Title;
            DescriptionText.Text = c.Description;

            var clientNames = new List<string>();
            // Clients are fetched one by one; ids with no client row are skipped, so fewer names
            // than links can appear.
            foreach (var clientId in await _repo.GetClientIdsAsync(_id))
            {
                var client = await clientsRepo.GetByIdAsync(clientId);
                if (client != null) clientNames.Add(client.FullNameWithPhone);
            }
            ClientsText.Text = clientNames.Count > 0 ? string.Join(", ", clientNames) : S.NoClientsAssigned;

            // The hearing instant is shown in Greek wall-clock time: 07:30 UTC in July, when
            // Athens is at +03:00, shows as 10:30.
            HearingText.Text = c.NextHearingAt is { } hearing
                ? $"{GreekTime.ToDateTime(hearing).ToString("dddd, d MMMM yyyy  HH:mm", AppStrings.Culture)} — {c.NextHearingCourt}"
                : S.NoNextHearingSet;

            var notes = await _repo.GetNotesAsync(_id);
            if (notes.Count == 0) NotesPanel.Children.Add(new TextBlock { Text = S.NoNotesYet });
            foreach (var n in notes)
                NotesPanel.Children.Add(new TextBlock
                {
                    Text = $"{GreekTime.ToDateTime(n.NoteDate):yyyy-MM-dd}  {n.Text}",
                    TextWrapping = TextWrapping.Wrap
                });

            var deadlines = await _repo.GetDeadlinesAsync(_id);
            if (deadlines.Count == 0) DeadlinesPanel.Children.Add(new TextBlock { Text = S.NoDeadlinesYet });
            foreach (var d in deadlines)
                DeadlinesPanel.Children.Add(new TextBlock
                {
                    Text = $"{GreekTime.ToDateTime(d.DueAt):yyyy-MM-dd  HH:mm}  {d.Purpose}",
                    TextWrapping = TextWrapping.Wrap
                });

            var files = await _repo.GetFilesAsync(_id);
            if (files.Count == 0) FilesPanel.Children.Add(new TextBlock { Text = S.NoFilesAttached });
            foreach (var f in files)
            {
                var open = new HyperlinkButton { Content = $"{f.DisplayFileName} ({f.DisplayFileSize})", Tag = f };
                open.Click += OpenFile_Click;
                FilesPanel.Children.Add(open);
            }
        }

        private async void OpenFile_Click(object sender, RoutedEventArgs e)
        {
            if (_repo is null || sender is not FrameworkElement { Tag: CaseFile file }) return;
            try
            {
                // When the download helper gives null, the tile's own CaseFile is used, and the
                // existence check below catches a file that is still not on disk.
                var f = await FilesSyncService.EnsureBlobDownloadedAsync(_repo, file) ?? file;
                if (string.IsNullOrWhiteSpace(f.FilePath) || !File.Exists(f.FilePath))
                {
                    ShowError(S.FileNotAvailableLocally);
                    return;
                }

                string launchPath = f.FilePath;
                // Readiness is checked first, so the user sees the key service's message rather
                // than a decryption failure.
                if (f.IsEncrypted)
                {
                    var readiness = App.EncryptionKeyService.GetReadiness();
                    if (!readiness.IsReady) { ShowError(readiness.Message); return; }
                    var decrypted = new FileEncryptionService(App.EncryptionKeyService).Decrypt(await File.ReadAllBytesAsync(f.FilePath));
                    // A random prefix plus only the file-name part of the stored original name,
                    // such as ab12cd34_contract.pdf, gives each open its own temp path and drops
                    // any folders from the stored name.
                    launchPath = Path.Combine(Path.GetTempPath(),
                        Path.GetFileNameWithoutExtension(Path.GetRandomFileName()) + "_" + Path.GetFileName(decrypted.Header.OriginalFileName ?? ""));
                    // Recorded before writing, so a file that is only partly written is still
                    // cleaned up on leaving.
                    _tempFiles.Add(launchPath);
                    await File.WriteAllBytesAsync(launchPath, decrypted.Plaintext);
                    // Zeroing the buffer keeps the decrypted bytes from lingering in memory; the
                    // temp file itself stays readable until it is deleted.
                    System.Security.Cryptography.CryptographicOperations.ZeroMemory(decrypted.Plaintext);
                }

                // The launcher takes a StorageFile, so the path is first opened as one.
                await Launcher.LaunchFileAsync(await StorageFile.GetFileFromPathAsync(launchPath));
            }
            catch (Exception ex)
            {
                ShowError(string.Format(S.CannotOpenFile, ex.Message));
            }
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            // RemoveAll keeps only the paths whose delete failed, for example a file still open in
            // another app, so they are retried on the next leave.
            _tempFiles.RemoveAll(TryDeleteFile);
        }

        /// <summary>
        /// File.Delete does not throw for a missing file, so a file that is already gone counts as
        /// deleted.
        /// </summary>
        private static bool TryDeleteFile(string path)
        {
            try { File.Delete(path); return true; }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        private void ShowError(string msg)
        {
            Info.Message = msg;
            Info.IsOpen = true;
        }

        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            Frame.Navigate(typeof(AddCasePage), _id);
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            if (Frame.CanGoBack) Frame.GoBack();
        }
    }
}
