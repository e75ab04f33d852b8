using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.IO;
using System.Linq;
using alteNor.Helpers;
using alteNor.Models;
using Windows.Storage;

namespace alteNor.Views
{
    public sealed partial class AddCasePage
    {
        private async void OnDeleteSelectedDeadlines(object sender, RoutedEventArgs e)
        {
            if (_repo == null || _selectedDeadlineIds.Count == 0) return;

            int count = _selectedDeadlineIds.Count;
            var confirm = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = S.DeleteSelectedFilesTitle,
                Content = string.Format(S.DeleteSelectedFilesConfirmation, count),
                PrimaryButtonText = S.Delete,
                CloseButtonText = S.Cancel,
                DefaultButton = ContentDialogButton.Close
            };

            var result = await confirm.ShowAsync();
            if (result != ContentDialogResult.Primary)
                return;

            DeleteSelectedDeadlinesButton.IsEnabled = false;
            try
            {
                foreach (var deadlineId in _selectedDeadlineIds.ToList())
                {
                    var d = _deadlines.FirstOrDefault(x => x.Id == deadlineId);
                    if (d != null) _deadlineReminders.CancelForDeadline(d.Id);
                    await _repo.RemoveDeadlineAsync(deadlineId);
                    if (_editingDeadlineId == deadlineId)
                    {
                        _editingDeadlineId = null;
                        DeadlinePurposeBox.Text = "";
                        AddDeadlineText.Text = S.AddDeadline;
                    }
                }
                _selectedDeadlineIds.Clear();
                _deadlines = await _repo.GetDeadlinesAsync(_id);
                RefreshDeadlinesUI();
                DeadlinesSyncCoordinator.RequestSyncNow(_repo);
            }
            catch (System.Exception ex)
            {
                ShowError(ex.Message);
            }
        }

        private async void OnDeleteSelectedFiles(object sender, RoutedEventArgs e)
        {
            if (_repo == null || _selectedFileIds.Count == 0) return;

            int count = _selectedFileIds.Count;
            var confirm = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = S.DeleteSelectedFilesTitle,
                Content = string.Format(S.DeleteSelectedFilesConfirmation, count),
                PrimaryButtonText = S.Delete,
                CloseButtonText = S.Cancel,
                DefaultButton = ContentDialogButton.Close
            };

            var result = await confirm.ShowAsync();
            if (result != ContentDialogResult.Primary)
                return;

            if (DeleteSelectedFilesButtonControl != null)
                DeleteSelectedFilesButtonControl.IsEnabled = false;
            try
            {
                foreach (var fileId in _selectedFileIds.ToList())
                {
                    await RemoveFileByIdAsync(fileId);
                }

                _selectedFileIds.Clear();

                if (_id > 0)
                {
                    _files = await _repo.GetFilesAsync(_id);
                }

                RefreshFilesUI();
                // Force immediate sync of the files list for this case
                FilesSyncCoordinator.RequestSyncNow(_repo);
            }
            catch (System.Exception ex)
            {
                ShowError(ex.Message);
            }
        }

        private async void OnDeleteSelectedNotes(object sender, RoutedEventArgs e)
        {
            if (_repo == null || _selectedNoteIds.Count == 0) return;

            int count = _selectedNoteIds.Count;
            var confirm = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = S.DeleteSelectedFilesTitle,
                Content = string.Format(S.DeleteSelectedFilesConfirmation, count),
                PrimaryButtonText = S.Delete,
                CloseButtonText = S.Cancel,
                DefaultButton = ContentDialogButton.Close
            };

            var result = await confirm.ShowAsync();
            if (result != ContentDialogResult.Primary)
                return;

            DeleteSelectedNotesButton.IsEnabled = false;
            try
            {
                foreach (var noteId in _selectedNoteIds.ToList())
                {
                    await _repo.RemoveNoteAsync(noteId);
                    if (_editingNoteId == noteId)
                    {
                        _editingNoteId = null;
                        NoteTextBox.Text = "";
                        NoteDatePicker.Date = alteNor.Helpers.GreekTime.Today;
                        AddNoteText.Text = S.AddNote;
                    }
                }
                _selectedNoteIds.Clear();
                _notes = await _repo.GetNotesAsync(_id);
                RefreshNotesUI();
                NotesSyncCoordinator.RequestSyncNow(_repo);
            }
            catch (System.Exception ex)
            {
                ShowError(ex.Message);
            }
        }

        private async void OnDelete(object sender, RoutedEventArgs e)
        {
            Info.IsOpen = false;
            if (_repo == null || _id <= 0)
            {
                ShowError(S.NothingToDelete);
                return;
            }

            // Confirm destructive action using a ContentDialog
            var confirm = new ContentDialog
            {
                XamlRoot = this.XamlRoot,
                Title = S.DeleteCaseTitle,
                Content = S.ActionCannotBeUndone,
                PrimaryButtonText = S.Delete,
                CloseButtonText = S.Cancel,
                DefaultButton = ContentDialogButton.Close
            };

            var result = await confirm.ShowAsync();
            if (result != ContentDialogResult.Primary)
                return;
            // Disable UI while delete runs to prevent re-entrancy
            DeleteButton.IsEnabled = false;
            SaveButton.IsEnabled = false;
            try
            {
                // Delete calendar event first if one exists
                try
                {
                    var loadedCase = _loaded ?? await _repo.GetByIdAsync(_id);
                    if (loadedCase != null && !string.IsNullOrWhiteSpace(loadedCase.NextHearingCalendarEventId))
                    {
                        await DeleteHearingCalendarEventAsync(loadedCase);
                        // Regenerate the .ics file after deletion
                        if (_calRepo != null && !string.IsNullOrWhiteSpace(_email))
                        {
                            CalendarEventsSyncCoordinator.RequestSyncNow(_calRepo, _email!);
                        }
                    }
                }
                catch (Exception)
                {
                    // Continue with case deletion even if calendar event deletion fails
                }

                await _repo.DeleteAsync(_id);
                CasesSyncCoordinator.RequestSyncNow(_repo);
                if (Frame.CanGoBack)
                    Frame.GoBack();
            }
            catch (System.Exception ex)
            {
                ShowError(ex.Message);
            }
            finally
            {
                DeleteButton.IsEnabled = true;
                SaveButton.IsEnabled = true;
            }
        }

#if false // older form of OnOpenCaseFile, written against members that no longer exist
        private async void OnFileClick(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.Tag is not string encryptedRelativePath) return;

            try
            {
                var file = _files.FirstOrDefault(f => f.Path == encryptedRelativePath);
                if (file == null)
                {
                    ShowError(S.FileNotFoundInDatabase);
                    return;
                }

                var encryptionService = new FileEncryptionService();
                var decryptedFile = await encryptionService.DecryptFileAsync(file.Path,file.Name);

                // Get SSD path
                string ssdRoot = AppSettingsService.Instance.LoadFilesPath();
                if (string.IsNullOrWhiteSpace(ssdRoot))
                {
                    ShowError(S.FilesPathNotConfigured);
                    return;
                }

                // Construct temp directory path on SSD
                const string tempFolderName = "_TempDecrypt";

                // Build the path: SSD\_TempDecrypt\{relative path}
                string tempPath = Path.Combine(
                    ssdRoot,
                    tempFolderName,
                    decryptedFile.DecryptedPath  // This includes the CaseFiles folder
                );

                string tempDir = Path.GetDirectoryName(tempPath)!;

                // Ensure temp directory exists
                Directory.CreateDirectory(tempDir);

                // Write the decrypted file
                await File.WriteAllBytesAsync(tempPath, decryptedFile.Data);

                // Register for auto-cleanup
                Services.TempFileCleanupService.Instance.RegisterFile(tempPath);

                // Launch with the application the user picks
                await Windows.System.Launcher.LaunchFileAsync(
                            await StorageFile.GetFileFromPathAsync(tempPath),
                            new Windows.System.LauncherOptions { DisplayApplicationPicker = true });
            }
            catch (Exception ex)
            {
                ShowError(ex.Message);
            }
        }
#endif
    }
}
