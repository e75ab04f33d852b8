/*
 * Checks that the law-code and useful-phone lists are first pulled in full and that later syncs
 * apply only what changed on the server. Both repositories share the user database with
 * SyncStateRepository, which holds the watermark each sync leaves behind. The test signs in, syncs
 * both lists and searches them. It then edits the server's reference rows directly and reads the
 * law-code change feed from that watermark. A second sync must apply an update, a soft delete and
 * a hard delete.
 */
using alteNor.Data;
using alteNor.Helpers;
using Xunit;

namespace alteNor.Tests;

[Collection("server")]
public class ReferenceDataTests
{
    private readonly ServerFixture _server;

    public ReferenceDataTests(ServerFixture server) => _server = server;

    [Fact]
    public async Task LawCodesAndPhonesArePulledThenOnlyTheirChangesFollow()
    {
        // The private key is not imported, so both reference syncs below run with only the token
        // and the server key loaded.
        await _server.SignInAsync(importPrivateKey: false);
        var dbPath = UserDatabase.GetPath(); // where the dashboard keeps them and the sync watermark
        var laws = new LawCodesRepository(dbPath);
        await laws.InitializeAsync();
        var phones = new UsefulPhonesRepository(dbPath);
        await phones.InitializeAsync();

        // Each list starts with five rows on the server, so both full pulls must give five local
        // rows.
        await LawCodesSyncService.SyncNowAsync(laws);
        await UsefulPhonesSyncService.SyncNowAsync(phones);
        Assert.Equal(5, (await laws.SearchAsync(null)).Count);
        Assert.Equal(5, (await phones.SearchAsync(null)).Count);

        // Searches fold accents and case.
        var tort = await laws.SearchAsync("ΑΔΙΚΟΠΡΑΞΙΑ");
        Assert.Contains(tort, a => a.ArticleNumber == "914");
        // A lowercase search with no accents must match exactly one phone, the one numbered 166.
        Assert.Equal("166", Assert.Single(await phones.SearchAsync("εκαβ")).Phone);
        Assert.Single(await phones.SearchAsync("ηλεκτρονικου"));

        // The office changes one article and removes another and a phone.
        var data = _server.Reference;
        // Rows are found by a field value, and their uuid is the key that Update, SoftDelete and
        // HardDelete take.
        var article1 = (string)data.Find("law_codes", r => (string?)r["articleNumber"] == "1")["uuid"]!;
        var article288 = (string)data.Find("law_codes", r => (string?)r["articleNumber"] == "288")["uuid"]!;
        var fire = (string)data.Find("useful_phones", r => (string?)r["phone"] == "199")["uuid"]!;
        data.Update("law_codes", article1, "articleTitle", "Πηγές δικαίου");
        data.SoftDelete("law_codes", article288);
        data.HardDelete("useful_phones", fire);

        var sync = new SyncStateRepository(dbPath);
        await sync.InitializeAsync();
        // The feed starts from the watermark stored under "LawCodes". It carries one upsert,
        // article 1 with its new title, and one delete: the soft-deleted 288.
        var changes = await new LawCodesApiClient().FetchChangesAsync(await sync.GetLastSyncAsync("LawCodes"));
        Assert.Equal("Πηγές δικαίου", Assert.Single(changes.Upserts).ArticleTitle);
        Assert.Single(changes.Deletes);

        await LawCodesSyncService.SyncNowAsync(laws);
        await UsefulPhonesSyncService.SyncNowAsync(phones);
        var articles = await laws.SearchAsync(null);
        // 5 − 1 = 4, because article 1 is replaced in place rather than added again.
        Assert.Equal(4, articles.Count);
        Assert.Contains(articles, a => a.ArticleNumber == "1" && a.ArticleTitle == "Πηγές δικαίου");
        Assert.DoesNotContain(articles, a => a.ArticleNumber == "288");
        // The hard-deleted phone 199 never shows up as a flagged row, yet after the sync it is
        // gone: 5 − 1 = 4.
        Assert.Empty(await phones.SearchAsync("πυροσβεστικη"));
        Assert.Equal(4, (await phones.SearchAsync(null)).Count);
    }
}
