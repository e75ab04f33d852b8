/*
 * Handles the case page's upload button. It stops with a dialog when the encryption key service is
 * not ready or the main window reports the storage limit reached. Otherwise it lets the user pick
 * files, encrypts each one, checks the envelope and writes it as a .mloenc file into a per-case
 * folder. A saved case gets a repository row per file and then reloads its list, while an unsaved
 * draft keeps the records in memory. The progress panel and button are restored in a finally
 * block.
 */
using Microsoft.Data.Sqlite;
using alteNor.Data;
using alteNor.Helpers;
using alteNor.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.IO;
using System.Linq;

#pragma warning disable CS8633, CS8767

namespace alteNor.Views;

public sealed partial class AddCasePage : Page
{
    private async void FileUploadBtn_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // Without a repository nothing happens, drafts included.
        if (_repo == null) return;

        var encryptionService = App.EncryptionKeyService;
        var readiness = encryptionService.GetReadiness();

        if (!readiness.IsReady)
        {
            var modal = new ContentDialog();
            modal.XamlRoot = XamlRoot;
            modal.Title = S.UploadBlockedTitle;
            modal.Content = $"{S.UploadRequiresEncryption}\n\n{readiness.Message}";
            modal.CloseButtonText = S.OK;
            modal.DefaultButton = ContentDialogButton.Close;
            await modal.ShowAsync();
            return;
        }

        if (App.MainWindow is MainWindow mw && await mw.IsStorageLimitReachedAsync())
        {
            var modal = new ContentDialog();
            modal.XamlRoot = XamlRoot;
            modal.Title = S.UploadBlockedTitle;
            modal.Content = S.StorageLimitReached;
            modal.CloseButtonText = S.OK;
            modal.DefaultButton = ContentDialogButton.Close;
            await modal.ShowAsync();
            return;
        }

        var picker = new Windows.Storage.Pickers.FileOpenPicker
        {
            FileTypeFilter = { "*" }
        };

        // A desktop WinUI app must bind the picker to a window handle before showing it.
        var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow);
        WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);

        var files = await picker.PickMultipleFilesAsync();
        // Cancelling the picker returns before any progress UI is shown.
        if (files == null || files.Count == 0) return;

        UploadProgressPanel.Visibility = Visibility.Visible;
        UploadBtn.IsEnabled = false;

        try
        {
            // A saved case (positive _id) uses the folder CaseFiles_{id}, and a draft uses its own
            // draft folder name. OpenIfExists lets later uploads add to the same folder.
            var caseUid = _id > 0 ? $"CaseFiles_{_id}" : _draftFilesFolderName;
            var localFolder = await Helpers.LocalData.GetLocalFolderAsync();
            var encryptedFolder = await localFolder.CreateFolderAsync(
                caseUid,
                Windows.Storage.CreationCollisionOption.OpenIfExists);
            var encryptor = new Helpers.FileEncryptionService(encryptionService);

            for (int i = 0; i < files.Count; i++)
            {
                var file = files[i];
                UploadStatusText.Text = string.Format(S.CopyingFile, file.Name);
                // The bar is set before the file is processed. With 3 files it shows 33.3, 66.7
                // and then 100 while the last file is still being handled.
                UploadProgressBar.Value = ((i + 1.0) / files.Count) * 100.0;

                var originalBytes = await File.ReadAllBytesAsync(file.Path);
                long originalSize = originalBytes.LongLength;
                var fileUid = Guid.NewGuid().ToString();
                // A draft with no loaded case passes an empty case uid as the encryption context.
                var caseUidContext = _loaded?.Uid ?? "";
                var encryptedBytes = encryptor.Encrypt(
                    originalBytes,
                    caseUidContext,
                    fileUid,
                    file.Name,
                    file.ContentType);
                // The envelope is checked against this file's uid and original size. On failure,
                // both buffers are wiped and the file is skipped without a record or any message.
                if (!Helpers.FileEncryptionService.TryValidateEnvelope(
                        encryptedBytes,
                        fileUid,
                        originalSize,
                        out _))
                {
                    System.Security.Cryptography.CryptographicOperations.ZeroMemory(originalBytes);
                    System.Security.Cryptography.CryptographicOperations.ZeroMemory(encryptedBytes);
                    continue;
                }
                // The plaintext is wiped as soon as the envelope checks out. The encrypted bytes
                // are still needed for the write.
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(originalBytes);

                // The stored name is only the random uid, so the original name exists only in the
                // record.
                var encryptedFileName = $"{fileUid}.mloenc";
                var encryptedPath = System.IO.Path.Combine(
                    encryptedFolder.Path,
                    encryptedFileName);
                await File.WriteAllBytesAsync(encryptedPath, encryptedBytes);

                var cf = new CaseFile
                {
                    CaseId = _id,
                    CaseUid = _loaded?.Uid ?? "",
                    Uid = fileUid,
                    FileName = encryptedFileName,
                    FilePath = encryptedPath,
                    IsEncrypted = true,
                    EncryptionVersion = 1,
                    EncryptionScheme = "RSA-OAEP-SHA256 + AES-256-GCM",
                    PublicKeyFingerprint = encryptionService.GetServerInfo()?.PublicKeyFingerprint ?? "",
                    EnvelopeFormat = "MLOF-V1",
                    OriginalFileNameHidden = true,
                    OriginalFileName = file.Name,
                    FileSize = originalSize
                };

                if (_id > 0)
                {
                    await _repo.AddFileAsync(cf);
                }
                else
                {
                    // Draft records get ids counted down from _nextTempFileId, with no case id or
                    // case uid until the case is saved.
                    cf.Id = _nextTempFileId--;
                    cf.CaseId = 0;
                    cf.CaseUid = "";
                    cf.CreatedAt = DateTimeOffset.UtcNow;
                    _files.Add(cf);
                }
            }

            if (_id > 0)
            {
                // The list is reloaded from the repository, so it holds the stored records.
                _files = await _repo.GetFilesAsync(_id);
            }

            RefreshFilesUI();

            if (App.MainWindow is MainWindow mainWindow &&
                mainWindow.Content is Frame frame &&
                frame.Content is DashboardPage dash)
            {
                // The dashboard's storage indicator is refreshed without awaiting, and only when
                // the dashboard is the frame's current page.
                _ = dash.UpdateStorageIndicatorAsync();
            }
        }
        catch (Exception ex)
        {
            // An exception stops the remaining files, but files already written and added stay in
            // place.
            ShowError(ex.Message);
        }
        finally
        {
            UploadProgressPanel.Visibility = Visibility.Collapsed;
            UploadBtn.IsEnabled = true;
        }
    }
}
