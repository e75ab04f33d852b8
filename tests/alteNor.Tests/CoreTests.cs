/*
 * Covers local repositories and key handling with no sync. A case with two clients, a note and a
 * deadline lives in one database file. Fields are encrypted for the server public key. Private
 * keys are imported by PEM and by recovery seed. Working-day deadlines are computed over stored
 * holidays. Tests that replace or clear key state sign in again, because App.EncryptionKeyService
 * is shared with the other tests.
 */
using alteNor.Data;
using alteNor.Helpers;
using alteNor.Models;
using Xunit;

namespace alteNor.Tests;

[Collection("server")]
public class CoreTests
{
    private readonly ServerFixture _server;

    public CoreTests(ServerFixture server) => _server = server;

    [Fact]
    public async Task CaseKeepsItsClientsNotesAndDeadlinesAndLeavesTheListWhenDeleted()
    {
        var db = ServerFixture.NewDatabasePath();
        // Both repositories open the same database file, which lets case search return client
        // names.
        var clients = new ClientsRepository(db);
        await clients.InitializeAsync();
        var cases = new CasesRepository(db);
        await cases.InitializeAsync();

        int anna = await clients.InsertAsync(new Client { FirstName = "Άννα", LastName = "Γεωργίου" });
        int nikos = await clients.InsertAsync(new Client { FirstName = "Νίκος", LastName = "Ιωάννου" });
        int caseId = await cases.InsertAsync(new Case { Title = "Αγωγή αποζημίωσης", Description = "ΑΚ 914" });
        await cases.SetClientIdsAsync(caseId, new List<int> { anna, nikos });
        await cases.AddNoteAsync(new CaseNote { CaseId = caseId, Text = "Κατάθεση δικογράφου" });
        await cases.AddDeadlineAsync(new CaseDeadline { CaseId = caseId, Purpose = "Προτάσεις", DueAt = GreekTime.Create(2027, 1, 15, 12, 0, 0) });

        var found = Assert.Single(await cases.SearchAsync("αγωγη"));
        Assert.Contains("Γεωργίου Άννα", found.ClientNames);
        Assert.Equal(new[] { anna, nikos }, (await cases.GetClientIdsAsync(caseId)).OrderBy(i => i));
        Assert.Single(await cases.GetNotesAsync(caseId));
        Assert.Single(await cases.GetDeadlinesAsync(caseId));

        await cases.DeleteAsync(caseId);
        Assert.Empty(await cases.SearchAsync(null));
        // After deletion a search with no text returns nothing, yet the row stays among unsynced
        // cases with DeletedAt set, ready to go to the server.
        Assert.Contains(await cases.GetUnsyncedAsync(), c => c.Id == caseId && c.DeletedAt.HasValue);
    }

    [Fact]
    public async Task FieldsEncryptedForTheServerKeyOpenOnlyWithItsPrivateKey()
    {
        await _server.SignInAsync();
        var enc = new CaseFieldEncryptionService(App.EncryptionKeyService);

        var sealedText = enc.Encrypt("Εμπιστευτικό υπόμνημα");
        Assert.NotEqual("Εμπιστευτικό υπόμνημα", sealedText);
        // The sealed form costs a fixed 1120 bytes over the UTF-8 plaintext; 1088 of them match
        // the size of an ML-KEM-768 ciphertext.
        Assert.Equal(1088 + 4 + 12 + 16, Convert.FromBase64String(sealedText).Length - System.Text.Encoding.UTF8.GetByteCount("Εμπιστευτικό υπόμνημα"));
        Assert.Equal(("Εμπιστευτικό υπόμνημα", true), enc.TryDecrypt(sealedText));

        var tampered = Convert.FromBase64String(sealedText);
        // Flipping every bit of the last byte must make decryption report failure rather than
        // return altered text.
        tampered[^1] ^= 0xFF;
        Assert.False(enc.TryDecrypt(Convert.ToBase64String(tampered)).success);

        // A public key that can't be parsed must make Encrypt throw; signing in again restores the
        // real key for the tests that follow.
        App.EncryptionKeyService.LoadServerInfoAlways(new LawyerEncryptionInfo { PublicKey = "not an ML-KEM-768 key" });
        try
        {
            Assert.ThrowsAny<Exception>(() => enc.Encrypt("Εμπιστευτικό υπόμνημα"));
        }
        finally
        {
            await _server.SignInAsync();
        }
    }

    [Fact]
    public async Task PrivateKeyIsAcceptedOnlyWhenItMatchesTheServerPublicKey()
    {
        await _server.SignInAsync(importPrivateKey: false);
        var keys = App.EncryptionKeyService;

        var ok = keys.ValidatePem(_server.Lawyer.PrivateKeyPem);
        Assert.True(ok.Success, ok.Error);

        var otherLawyer = _server.Store.AddLawyer("other@example.com", "Other-2026", "", "");
        var wrong = keys.ValidatePem(otherLawyer.PrivateKeyPem);
        Assert.False(wrong.Success);
        // Another lawyer's well-formed key fails with the KeyMismatch code, while a malformed PEM
        // simply fails.
        Assert.Equal("KeyMismatch", wrong.Error);

        Assert.False(keys.ValidatePem("-----BEGIN ML-KEM-768 PRIVATE KEY-----\nAAAA\n-----END ML-KEM-768 PRIVATE KEY-----").Success);
        Assert.False(keys.ImportFromPem(otherLawyer.PrivateKeyPem).Success);
        // A refused import must leave no private key stored locally.
        Assert.False(keys.HasLocalPrivateKey());
    }

    [Fact]
    public async Task RecoverySeedLineImportsTheKeyThatOpensWhatThePemKeyOpens()
    {
        await _server.SignInAsync();
        var keys = App.EncryptionKeyService;
        var sealedText = new CaseFieldEncryptionService(keys).Encrypt("Εμπιστευτικό υπόμνημα");
        // All stored private keys are removed first, so only the seed import can make the earlier
        // ciphertext readable.
        keys.ClearAllStoredPrivateKeys();

        var seedLine = File.ReadAllText(Path.Combine(ServerFixture.DataDir, "recovery-seed.txt"));
        // The seed line is split with a CRLF after 40 characters, so the import must tolerate a
        // line break inside the seed.
        var imported = keys.ImportFromPem(seedLine[..40] + "\r\n" + seedLine[40..]);
        Assert.True(imported.Success, imported.Error);
        Assert.Equal(("Εμπιστευτικό υπόμνημα", true), new CaseFieldEncryptionService(keys).TryDecrypt(sealedText));

        var otherLawyer = _server.Store.AddLawyer("seed@example.com", "Other-2026", "", "");
        // A valid seed for a different lawyer gives a key pair that doesn't match the server
        // public key, and the import is refused with that message.
        var wrong = keys.ImportFromPem(otherLawyer.RecoverySeed);
        Assert.False(wrong.Success);
        Assert.Equal("The ML-KEM recovery seed does not match this user's public key.", wrong.Error);
    }

    [Fact]
    public async Task WorkingDayDeadlineSkipsWeekendsAndGreekHolidays()
    {
        var holidays = new GreekHolidaysRepository(ServerFixture.NewDatabasePath());
        await holidays.InitializeAsync();
        // Only one year's holidays are stored, and the provider loads that same year before the
        // calculator reads it.
        await holidays.ReplaceRangeAsync(2026, 2026, new[]
        {
            new GreekHoliday { Date = new DateTime(2026, 3, 25), Code = "independence_day", Type = "public_holiday" },
            new GreekHoliday { Date = new DateTime(2026, 8, 1), EndDate = new DateTime(2026, 8, 31), Code = "court_recess", Type = "court_recess" },
        });
        var provider = new GreekHolidayProvider();
        await provider.LoadAsync(holidays, new DateTime(2026, 1, 1), new DateTime(2026, 12, 31));
        var calc = new DeadlineCalculator(provider);

        // Fri 20 March + 5 working days: Mon 23, Tue 24, (Wed 25 holiday), Thu 26, Fri 27, Mon 30.
        Assert.Equal(new DateTime(2026, 3, 30), calc.CalculateDeadline(new DateTime(2026, 3, 20), 5, workingDaysOnly: true));
        // 5 calendar days land on the holiday and roll to Thursday.
        Assert.Equal(new DateTime(2026, 3, 26), calc.CalculateDeadline(new DateTime(2026, 3, 20), 5, workingDaysOnly: false));
        // The court recess is not a holiday for the calculator.
        Assert.True(calc.IsWorkingDay(new DateTime(2026, 8, 3)));
    }
}
