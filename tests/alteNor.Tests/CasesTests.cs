/*
 * Drives whole case workflows across two simulated devices on the shared server. A case with
 * clients, a note, a deadline and a linked hearing event is pushed from one device and rebuilt on
 * a new one. A case file is encrypted to disk, uploaded, downloaded and decrypted. Both devices
 * sync through SyncAsync in one fixed order, so a change to that order shows up here. Values that
 * crossed the server are compared as UTC instants.
 */
using alteNor.Data;
using alteNor.Helpers;
using alteNor.Models;
using Xunit;

namespace alteNor.Tests;

[Collection("server")]
public class CasesTests
{
    private readonly ServerFixture _server;

    public CasesTests(ServerFixture server) => _server = server;

    /// <summary>The order of AddCasePage's SyncSavedCaseAsync, clients first as the dashboard does.</summary>
    private static async Task SyncAsync(Device d)
    {
        await ClientsSyncService.SyncNowAsync(d.Clients);
        // Cases follow clients because the server's case row lists its clients' uids, and the
        // laptop's search shows client names next to each case.
        await CasesSyncService.SyncNowAsync(d.Cases);
        await CalendarApiClient.SyncNowAsync(d.Calendar, ServerFixture.Email);
        await NotesSyncService.SyncNowAsync(d.Cases);
        await DeadlinesSyncService.SyncNowAsync(d.Cases);
        await FilesSyncService.SyncNowAsync(d.Cases);
    }

    [Fact]
    public async Task NewCaseWithClientsNoteDeadlineAndHearingReachesAnotherDevice()
    {
        await _server.SignInAsync();
        var office = await ServerFixture.NewDeviceAsync();
        int anna = await office.Clients.InsertAsync(new Client { FirstName = "Άννα", LastName = "Γεωργίου" });
        int nikos = await office.Clients.InsertAsync(new Client { FirstName = "Νίκος", LastName = "Ιωάννου" });

        // AddCasePage: Save_Click, then a note, a deadline and the next hearing (UpsertHearingCalendarEventAsync).
        int caseId = await office.Cases.InsertAsync(new Case { Title = "Διαζύγιο Γεωργίου", Description = "Συναινετικό" });
        // The case is read back after its clients are set to get the Uid assigned at insert, which
        // the hearing event uses to point at the case.
        await office.Cases.SetClientIdsAsync(caseId, new List<int> { anna, nikos });
        var saved = (await office.Cases.GetByIdAsync(caseId))!;
        await office.Cases.AddNoteAsync(new CaseNote { CaseId = caseId, NoteDate = GreekTime.Create(2026, 12, 1, 0, 0, 0), Text = "Συνάντηση με πελάτες" });
        var due = GreekTime.Create(2027, 1, 20, 14, 0, 0);
        await office.Cases.AddDeadlineAsync(new CaseDeadline { CaseId = caseId, DueAt = due, Purpose = "Κατάθεση προτάσεων", ReminderAt = due.AddDays(-2) });
        var hearingLocal = GreekTime.Create(2027, 2, 10, 9, 0, 0);
        var hearing = new CalendarEvent
        {
            RemoteKey = Guid.NewGuid().ToString("D"), Title = saved.Title, Description = "Ειρηνοδικείο Αθηνών",
            StartUtc = hearingLocal.ToUniversalTime(), EndUtc = hearingLocal.AddHours(5).ToUniversalTime(), OwnerEmail = ServerFixture.Email,
            UpdatedAt = DateTimeOffset.UtcNow, ReminderMinutes = 60, IsHearing = true, HearingCaseUid = saved.Uid, HearingCourt = "Ειρηνοδικείο Αθηνών"
        };
        await office.Calendar.UpsertAsync(hearing);
        await office.Calendar.SetEventClientsAsync(hearing.RemoteKey, new List<int> { anna, nikos });
        // The case stores the hearing's local time, court and event key; after sync the server's
        // case row must carry that key.
        await office.Cases.SaveNextHearingAsync(caseId, hearingLocal, "Ειρηνοδικείο Αθηνών", hearing.RemoteKey);

        // Notes and deadlines coming back touch their case, which the next round (every 30 s) sends again.
        await SyncAsync(office);
        await SyncAsync(office);

        Assert.Empty(await office.Cases.GetUnsyncedAsync());
        Assert.Empty(await office.Cases.GetUnsyncedNotesAsync());
        Assert.Empty(await office.Cases.GetUnsyncedDeadlinesAsync());
        Assert.Empty(await office.Calendar.GetUnsyncedAsync(ServerFixture.Email));
        var serverCase = _server.Lawyer.Rows["cases"][saved.Uid];
        Assert.Equal(2, serverCase["client_uuids"]!.AsArray().Count);
        // The key may sit inside the row's data object or at its top level; either satisfies the
        // check.
        Assert.Equal(hearing.RemoteKey, (string?)serverCase["data"]?["calendar_event_uuid"] ?? (string?)serverCase["calendar_event_uuid"]);

        var laptop = await ServerFixture.NewDeviceAsync();
        // One round is enough for a device that has nothing of its own to send.
        await SyncAsync(laptop);

        // The lower-case, unaccented query still finds the accented title, so search ignores case
        // and Greek accents.
        var found = Assert.Single(await laptop.Cases.SearchAsync("διαζυγιο"));
        Assert.Contains("Γεωργίου Άννα", found.ClientNames);
        Assert.Contains("Ιωάννου Νίκος", found.ClientNames);
        var note = Assert.Single(await laptop.Cases.GetNotesAsync(found.Id));
        Assert.Equal("Συνάντηση με πελάτες", note.Text);
        var deadline = Assert.Single(await laptop.Cases.GetDeadlinesAsync(found.Id));
        // Compared as UTC instants, so differing offsets between the devices don't fail the check.
        Assert.Equal(("Κατάθεση προτάσεων", due.UtcDateTime), (deadline.Purpose, deadline.DueAt.UtcDateTime));
        var laptopCase = (await laptop.Cases.GetByIdAsync(found.Id))!;
        Assert.Equal(hearingLocal.UtcDateTime, laptopCase.NextHearingAt!.Value.UtcDateTime);
        var events = await laptop.Calendar.GetRangeAsync(hearingLocal.AddDays(-1), hearingLocal.AddDays(1), ServerFixture.Email);
        var laptopHearing = Assert.Single(events);
        Assert.True(laptopHearing.IsHearing);
        Assert.Equal(2, (await laptop.Calendar.GetClientUidsForEventsAsync(new[] { hearing.RemoteKey }))[hearing.RemoteKey].Count);
    }

    [Fact]
    public async Task CaseFileIsEncryptedOnDiskUploadedAndOpensFromTheDownloadedBlob()
    {
        await _server.SignInAsync();
        var office = await ServerFixture.NewDeviceAsync();
        int caseId = await office.Cases.InsertAsync(new Case { Title = "Μίσθωση καταστήματος" });
        var caseUid = (await office.Cases.GetByIdAsync(caseId))!.Uid;

        // AddCasePage.FileUploadBtn_Click: encrypt, write the .mloenc file, record it.
        var original = System.Text.Encoding.UTF8.GetBytes("Μισθωτήριο συμβόλαιο — σελίδα 1");
        var fileUid = Guid.NewGuid().ToString();
        var encryptor = new FileEncryptionService(App.EncryptionKeyService);
        var sealedBytes = encryptor.Encrypt(original, caseUid, fileUid, "misthotirio.txt", "text/plain");
        // The envelope must check out against the file uid and the plaintext length before it is
        // written.
        Assert.True(FileEncryptionService.TryValidateEnvelope(sealedBytes, fileUid, original.Length, out _));
        var path = Path.Combine(ServerFixture.DataDir, fileUid + ".mloenc");
        await File.WriteAllBytesAsync(path, sealedBytes);
        // A plain-text fragment must not appear in the bytes on disk.
        Assert.DoesNotContain("Μισθωτήριο", System.Text.Encoding.UTF8.GetString(await File.ReadAllBytesAsync(path)));
        // FileSize records the plaintext length, not the larger encrypted length, and the record
        // flags the original name as hidden.
        await office.Cases.AddFileAsync(new CaseFile
        {
            CaseId = caseId, CaseUid = caseUid, Uid = fileUid, FileName = fileUid + ".mloenc", FilePath = path, IsEncrypted = true,
            EncryptionVersion = 1, EnvelopeFormat = "MLOF-V1", OriginalFileNameHidden = true, OriginalFileName = "misthotirio.txt",
            FileSize = original.Length
        });

        await SyncAsync(office);

        var stored = Assert.Single(await office.Cases.GetFilesAsync(caseId));
        // After sync the row is marked with its blob uploaded. The server's copy must decrypt back
        // to the same bytes, with the original name read from the encrypted header.
        Assert.True(stored.BlobSynced);
        var download = await ApiClient.FileHttp.GetByteArrayAsync($"api/case_files/{fileUid}/download");
        var opened = encryptor.Decrypt(download);
        Assert.Equal(original, opened.Plaintext);
        Assert.Equal("misthotirio.txt", opened.Header.OriginalFileName);

        var laptop = await ServerFixture.NewDeviceAsync();
        await SyncAsync(laptop);
        var remote = Assert.Single(await laptop.Cases.GetFilesAsync(Assert.Single(await laptop.Cases.SearchAsync("μισθωση")).Id));
        // The second device gets the file record with its original name and plaintext size; the
        // long cast makes the tuple compare with FileSize.
        Assert.Equal(("misthotirio.txt", (long)original.Length), (remote.OriginalFileName, remote.FileSize));
    }
}
