/*
 * Checks client sync between simulated devices. Fields reach the server encrypted and come back
 * readable on a new device, and deletions follow as tombstones. Rows pulled before the private key
 * is imported appear once it is. Nothing is sent while the server public key is gone from memory.
 * Each device is a fresh database opened after the sync cursors are cleared.
 */
using alteNor.Data;
using alteNor.Helpers;
using alteNor.Models;
using Xunit;

namespace alteNor.Tests;

[Collection("server")]
public class ClientsTests
{
    private readonly ServerFixture _server;

    public ClientsTests(ServerFixture server) => _server = server;

    private static async Task<ClientsRepository> FreshDeviceAsync()
    {
        // Clearing the cursors makes the new database pull from the start instead of from where an
        // earlier device stopped.
        ServerFixture.ForgetSyncCursors();
        var repo = new ClientsRepository(ServerFixture.NewDatabasePath());
        await repo.InitializeAsync();
        return repo;
    }

    [Fact]
    public async Task ClientAddedOnOneDeviceArrivesDecryptedOnAnotherAndItsDeletionFollows()
    {
        await _server.SignInAsync();
        var office = await FreshDeviceAsync();
        int id = await office.InsertAsync(new Client
        {
            FirstName = "Ελένη", LastName = "Κωνσταντίνου", PhoneNumber = "6901234567", VatNumber = "123456789",
            // Dates picked at Greek local midnight, in summer (+03:00) and in winter (+02:00).
            DateOfBirth = new DateTimeOffset(1987, 4, 9, 0, 0, 0, TimeSpan.FromHours(3)),
            DocumentIssueDate = new DateTimeOffset(2020, 1, 15, 0, 0, 0, TimeSpan.FromHours(2))
        });
        var uid = (await office.GetByIdAsync(id))!.Uid;

        await ClientsSyncService.SyncNowAsync(office);

        Assert.Empty(await office.GetUnsyncedAsync());
        var row = _server.Lawyer.Rows["clients"][uid];
        Assert.NotEqual("Ελένη", (string?)row["encrypted_first_name"]);
        // Besides differing from the plain value, the phone field must have the encrypted-text
        // shape the helper looks for.
        Assert.True(FieldEncryptionServiceBase.IsLikelyEncrypted((string)row["encrypted_phone_number"]!));

        var laptop = await FreshDeviceAsync();
        await ClientsSyncService.SyncNowAsync(laptop);
        var arrived = Assert.Single(await laptop.SearchAsync("κωνσταντινου"));
        Assert.Equal(("Ελένη", "6901234567", "123456789"), (arrived.FirstName, arrived.PhoneNumber, arrived.VatNumber));
        Assert.Equal(uid, arrived.Uid);
        var dates = (await laptop.GetByIdAsync(arrived.Id))!;
        // Only the date part is compared, so local midnight at either offset must give the same
        // calendar day back.
        Assert.Equal((new DateTime(1987, 4, 9), new DateTime(2020, 1, 15)), (dates.DateOfBirth!.Value.Date, dates.DocumentIssueDate!.Value.Date));

        await laptop.DeleteAsync(arrived.Id);
        Assert.Empty(await laptop.SearchAsync("Ελένη"));
        await ClientsSyncService.SyncNowAsync(laptop);
        Assert.NotNull(_server.Lawyer.Rows["clients"][uid]["deleted_at"]);

        // The laptop's sync advanced the cursors past its own tombstone; clearing them lets the
        // office pull the deletion.
        ServerFixture.ForgetSyncCursors();
        await ClientsSyncService.SyncNowAsync(office);
        Assert.Empty(await office.SearchAsync("Ελένη"));
    }

    [Fact]
    public async Task ClientsPulledBeforeThePrivateKeyIsImportedArriveOnceItIs()
    {
        await _server.SignInAsync();
        var office = await FreshDeviceAsync();
        await office.InsertAsync(new Client { FirstName = "Μαρία", LastName = "Παππά" });
        await ClientsSyncService.SyncNowAsync(office);

        await _server.SignInAsync(importPrivateKey: false);
        var laptop = await FreshDeviceAsync();
        await ClientsSyncService.SyncNowAsync(laptop);
        // Without the private key the laptop pulls rows it cannot read, so the search finds
        // nothing until the key is imported and the next sync runs.
        Assert.Empty(await laptop.SearchAsync("Παππά"));

        Assert.True(App.EncryptionKeyService.ImportFromPem(_server.Lawyer.PrivateKeyPem).Success);
        await ClientsSyncService.SyncNowAsync(laptop);
        Assert.Single(await laptop.SearchAsync("Παππά"));
    }

    [Fact]
    public async Task ClientsAreNotSentWithoutTheServerPublicKey()
    {
        await _server.SignInAsync();
        // Dropping the cached keys leaves no server public key to encrypt with, so the client
        // stays unsynced; signing in again in the finally restores the keys for later tests.
        App.EncryptionKeyService.ClearInMemoryCache();
        try
        {
            var repo = await FreshDeviceAsync();
            int id = await repo.InsertAsync(new Client { FirstName = "Πέτρος", LastName = "Αλεξίου" });
            await ClientsSyncService.SyncNowAsync(repo);
            Assert.Contains(await repo.GetUnsyncedAsync(), c => c.Id == id);
        }
        finally
        {
            await _server.SignInAsync();
        }
    }
}
