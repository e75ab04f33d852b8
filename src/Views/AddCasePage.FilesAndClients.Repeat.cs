/*
 * Opens case attachments, copies newly added files into a per-case folder once the case has a
 * saved id, and lets the user choose linked clients in a dialog. OnOpenCaseFile fetches the file
 * through FilesSyncService when needed, decrypts encrypted files into temp copies tracked in
 * _decryptedTempFiles, and launches the result with the system handler. Those temp copies are
 * deleted when the page unloads. PersistNewFilesAsync needs _id above zero, stores a CaseFile
 * record for each entry with Id <= 0, then reloads _files. OnEditClients edits a copy of
 * _selectedClientIds and commits it only on OK, setting _clientsDirty when the set changed.
 */
using Microsoft.UI.Windowing;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using alteNor.Helpers;
using alteNor.Models;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;
using Windows.System;

namespace alteNor.Views;

public sealed partial class AddCasePage : Page
{
    /// <summary>
    /// Paths of decrypted plaintext copies in the temp folder; a non-empty list means the Unloaded
    /// cleanup handler is attached.
    /// </summary>
    private readonly List<string> _decryptedTempFiles = new();

    /// <summary>
    /// Unhooks itself so each subscription runs once, deletes every temp copy while ignoring locked
    /// or missing files, and clears the list so the next decryption attaches the handler again.
    /// </summary>
    private void OnUnloadedDeleteTempFiles(object sender, RoutedEventArgs e)
    {
        Unloaded -= OnUnloadedDeleteTempFiles;
        foreach (var p in _decryptedTempFiles) { try { File.Delete(p); } catch { /* ignore */ } }
        _decryptedTempFiles.Clear();
    }

    private async void OnOpenCaseFile(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the CaseFile to open; any other sender or tag is ignored.
        if (sender is not Button btn || btn.Tag is not CaseFile f) return;
        try
        {
            if (_repo == null) return;
            // A null result keeps the original record, which the local-path check below then
            // handles.
            f = await alteNor.Helpers.FilesSyncService
                    .EnsureBlobDownloadedAsync(_repo, f) ?? f;
            if (string.IsNullOrWhiteSpace(f.FilePath) || !File.Exists(f.FilePath))
            {
                ShowError(S.FileNotAvailableLocally);
                return;
            }
            // Encrypted files are decrypted into a temp file before launching.
            string launchPath;
            if (f.IsEncrypted)
            {
                var keys = App.EncryptionKeyService;
                var readiness = keys.GetReadiness();
                // Readiness is checked before reading so missing keys show the service's own
                // message instead of failing inside Decrypt.
                if (!readiness.IsReady) { ShowError(readiness.Message); return; }
                var enc = new FileEncryptionService(keys);
                var bytes = await File.ReadAllBytesAsync(f.FilePath);
                DecryptedFile decrypted;
                try { decrypted = enc.Decrypt(bytes); }
                catch (LegacyFileEncryptionException lex) { ShowError(lex.Message); return; }
                catch (System.Security.Cryptography.CryptographicException cex)
                {
                    ShowError("Could not decrypt this file. " + cex.Message);
                    return;
                }
                var dir = Path.GetTempPath();
                // The random prefix stops two files with the same original name from colliding,
                // e.g. "abcd1234_report.pdf"; GetFileName drops any directory part of the stored
                // name.
                var name = Path.GetFileNameWithoutExtension(Path.GetRandomFileName())
                           + "_" + Path.GetFileName(decrypted.Header.OriginalFileName ?? "");
                var tmp = Path.Combine(dir, name);
                // Subscribes only when the first path is added, so the handler is attached once,
                // matching its self-removal.
                if (_decryptedTempFiles.Count == 0) Unloaded += OnUnloadedDeleteTempFiles;
                // Registered before writing so even a partly written file is removed on unload.
                _decryptedTempFiles.Add(tmp);
                await File.WriteAllBytesAsync(tmp, decrypted.Plaintext);
                // Wipes the in-memory plaintext once it is on disk; the temp file remains until
                // the page unloads.
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(decrypted.Plaintext);
                launchPath = tmp;
            }
            else
            {
                launchPath = f.FilePath;
            }
            var sf = await StorageFile.GetFileFromPathAsync(launchPath);
            await Launcher.LaunchFileAsync(sf);
        }
        catch (Exception ex) { ShowError(string.Format(S.CannotOpenFile, ex.Message)); }
    }

    /// <summary>Move files added in a new case into the persistent case folder after first save.</summary>
    private async Task PersistNewFilesAsync()
    {
        // Needs a saved case id; entries with Id <= 0 are files not yet stored in the repository.
        if (_repo == null || _id <= 0) return;
        var newOnes = _files.Where(f => f.Id <= 0).ToList();
        if (newOnes.Count == 0) return;

        // The target folder is keyed by case id, e.g. 42 gives "CaseFiles_42"; OpenIfExists lets
        // later saves reuse it.
        var draftFolder = await (await LocalData.GetLocalFolderAsync())
            .CreateFolderAsync($"CaseFiles_{_id}", CreationCollisionOption.OpenIfExists);

        foreach (var f in newOnes)
        {
            var src = await StorageFile.GetFileFromPathAsync(f.FilePath);
            // GenerateUniqueName may rename the copy on a clash, so the record takes copy.Name and
            // copy.Path rather than f.FileName.
            var copy = await src.CopyAsync(draftFolder, f.FileName,
                NameCollisionOption.GenerateUniqueName);
            var rec = new CaseFile
            {
                CaseId = _id,
                CaseUid = _loaded?.Uid ?? "",
                Uid = f.Uid,  // same UID; the stored file on disk is a copy of the draft file
                FileName = copy.Name,
                FilePath = copy.Path,
                IsEncrypted = f.IsEncrypted,
                EncryptionVersion = f.EncryptionVersion,
                EncryptionScheme = f.EncryptionScheme,
                PublicKeyFingerprint = f.PublicKeyFingerprint,
                EnvelopeFormat = f.EnvelopeFormat,
                OriginalFileNameHidden = f.OriginalFileNameHidden,
                OriginalFileName = f.OriginalFileName,
                FileSize = f.FileSize
            };
            await _repo.AddFileAsync(rec);
        }

        // Cleanup draft temp copies.
        try
        {
            // Reached only after every copy succeeded; a failure here, such as a missing draft
            // folder, is ignored so the save still completes.
            var folder = await LocalData.GetLocalFolderAsync();
            var draft = await folder.GetFolderAsync(_draftFilesFolderName);
            await draft.DeleteAsync(StorageDeleteOption.PermanentDelete);
        }
        catch { /* ignore */ }

        // Reloading gives _files the stored records with real Ids, so a repeat call finds nothing
        // new and returns early.
        _files = await _repo.GetFilesAsync(_id);
    }

    private async void OnEditClients(object sender, RoutedEventArgs e)
    {
        if (_clientsRepo == null) return;
        var allClients = await _clientsRepo.SearchAsync(null);
        if (allClients.Count == 0)
        {
            ShowError(S.NoClientsAddFirst);
            return;
        }

        // A working copy, so Cancel leaves _selectedClientIds untouched.
        var checkedIds = new HashSet<int>(_selectedClientIds);
        var listView = new ListView
        {
            MaxHeight = 320,
            SelectionMode = ListViewSelectionMode.None
        };

        // Rebuilds the checkboxes from checkedIds each time, so ticks survive filter changes; a
        // blank filter shows every client, and null fields count as empty strings.
        void Rebuild(string? filter)
        {
            listView.ItemsSource = allClients
                .Where(c => string.IsNullOrWhiteSpace(filter) ||
                            c.Name.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                            (c.IdText ?? "").Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                            (c.Email ?? "").Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                            (c.Phone ?? "").Contains(filter, StringComparison.OrdinalIgnoreCase))
                .Select(c =>
                {
                    var cb = new CheckBox { Content = c.Name, IsChecked = checkedIds.Contains(c.Id) };
                    // Checkbox events write straight into checkedIds, the dialog's only selection
                    // state.
                    cb.Checked += (_, _) => checkedIds.Add(c.Id);
                    cb.Unchecked += (_, _) => checkedIds.Remove(c.Id);
                    return cb;
                })
                .ToList();
        }
        Rebuild(null);

        var searchBox = new TextBox
        {
            PlaceholderText = S.SearchClients,
            Margin = new Thickness(0, 0, 0, 10),
            Height = 36,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 8, 10, 8)
        };
        searchBox.TextChanged += (_, _) => Rebuild(searchBox.Text);

        var panel = new StackPanel { Spacing = 4 };
        panel.Children.Add(searchBox);
        panel.Children.Add(listView);

        // XamlRoot must be set for a ContentDialog to show in WinUI 3.
        var dlg = new Microsoft.UI.Xaml.Controls.ContentDialog
        {
            XamlRoot = this.XamlRoot,
            Title = S.SelectClients,
            Content = panel,
            PrimaryButtonText = S.OK,
            CloseButtonText = S.Cancel,
            DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Primary
        };

        var result = await dlg.ShowAsync();
        // Cancel or closing the dialog discards every change.
        if (result != Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary) return;

        var chosen = checkedIds.ToList();
        var prev = new HashSet<int>(_selectedClientIds);
        // Dirty only if the sets differ: {1,2} to {2,1} stays clean, {1,2} to {1,3} is dirty.
        if (prev.Count != chosen.Count || chosen.Any(id => !prev.Contains(id))) _clientsDirty = true;
        _selectedClientIds = chosen;
        await RefreshClientsUIAsync();
    }
}
