/*
 * Covers template handling in three tests. The first maps a client's fields onto the template
 * tags. The second converts generated RTF to docx and pdf through LibreOffice and checks each
 * file's leading bytes. The third syncs a template between two fresh local databases. It checks
 * that the server holds the title in non-plain form, that the other database gets the body back
 * unchanged, and that a deletion on one database reaches the other.
 */
using System.Text;
using alteNor.Data;
using alteNor.Helpers;
using alteNor.Localization;
using alteNor.Models;
using Xunit;

namespace alteNor.Tests;

[Collection("server")]
public class TemplatesTests
{
    private const string Soffice = "/usr/bin/soffice"; // Debian's libreoffice-writer-nogui (.ci/run installs it)
    private readonly ServerFixture _server;

    public TemplatesTests(ServerFixture server) => _server = server;

    [Fact]
    public void ClientTagsOfATemplateTakeTheClientsValues()
    {
        var client = new Client
        {
            FirstName = "Γεώργιος", LastName = "Παπαδάκης", Gender = ClientEnums.Gender_Male, VatNumber = "098765432",
            DateOfBirth = new DateTimeOffset(1975, 11, 3, 0, 0, 0, TimeSpan.Zero), FatherFirstName = "Ιωάννης"
        };

        var map = PrototypeTags.BuildMap(client);

        // BuildMap gives exactly one entry for each tag in All, including tags the client has no
        // value for.
        Assert.Equal(PrototypeTags.All.Count, map.Count);
        Assert.Equal("Παπαδάκης", map["[LAST_NAME]"]);
        // The date of birth 3 November 1975 is written day first as "03/11/1975".
        Assert.Equal("03/11/1975", map["[date_of_birth]"]);
        // The gender enum becomes the localized string, not its raw value.
        Assert.Equal(AppStrings.Instance.Male, map["[gender]"]);
        Assert.Equal("098765432", map["[vat_number]"]);
        Assert.Equal("Ιωάννης", map["[father_first_name]"]);
        // Client has no document type, so that tag maps to an empty string.
        Assert.Equal("", map["[document_type]"]);
    }

    [Theory]
    [InlineData("docx", "PK")]
    [InlineData("pdf", "%PDF")]
    public async Task GeneratedRtfIsConvertedByLibreOffice(string format, string magic)
    {
        // The RTF declares code page 1253, which .NET Core can only decode once this provider is
        // registered.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); // as App's constructor does
        Assert.True(File.Exists(Soffice), "LibreOffice (soffice) is needed: apt-get install libreoffice-writer-nogui");
        var rtf = @"{\rtf1\ansi\ansicpg1253\deff0{\fonttbl{\f0 Arial;}}\f0\fs24 \'c5\'ee\'ef\'f5\'f3\'e9\'ef\'e4\'fc\'f4\'e7\'f3\'e7 [Papadakis]\par}";
        var target = Path.Combine(ServerFixture.DataDir, $"exousiodotisi.{format}");

        await LibreOfficeWordConverter.ConvertRtfAsync(rtf, target, format, Soffice, null!);

        var bytes = await File.ReadAllBytesAsync(target);
        // The output must be over 1000 bytes and start with the format's signature: "PK" (the ZIP
        // header) for docx, "%PDF" for pdf.
        Assert.True(bytes.Length > 1000);
        Assert.Equal(magic, Encoding.ASCII.GetString(bytes, 0, magic.Length));
    }

    [Fact]
    public async Task TemplateSyncsEncryptedAndItsDeletionFollows()
    {
        // This sign-in imports the private key, which the template sync below runs with.
        await _server.SignInAsync();
        ServerFixture.ForgetSyncCursors();
        var office = new PrototypesRepository(ServerFixture.NewDatabasePath());
        await office.InitializeAsync();
        const string body = @"{\rtf1 Εξουσιοδοτώ τον/την [last_name] [first_name]\par}";
        // The new template starts out unsynced, and it gets a Uid that the server row is later
        // looked up by.
        int id = await office.InsertAsync(new Prototype { Title = "Εξουσιοδότηση", BodyRtf = body });
        var uid = (await office.GetByIdAsync(id))!.Uid;

        await SamplesSyncService.SyncNowAsync(office);
        Assert.Empty(await office.GetUnsyncedAsync());
        // After the push, the server's title is not the plain text, so it was stored transformed.
        Assert.NotEqual("Εξουσιοδότηση", (string?)_server.Lawyer.Rows["samples"][uid]["title"]);

        // With the cursors cleared, the second database pulls everything, like a new device would.
        ServerFixture.ForgetSyncCursors();
        var laptop = new PrototypesRepository(ServerFixture.NewDatabasePath());
        await laptop.InitializeAsync();
        await SamplesSyncService.SyncNowAsync(laptop);
        // The search has no accents, yet it still finds the accented title.
        var arrived = Assert.Single(await laptop.SearchAsync("εξουσιοδοτηση"));
        Assert.Equal(body, arrived.BodyRtf);

        await laptop.DeleteAsync(arrived.Id);
        await SamplesSyncService.SyncNowAsync(laptop);
        // The deletion is pushed as a soft delete: the server row stays, with deleted_at set.
        Assert.NotNull(_server.Lawyer.Rows["samples"][uid]["deleted_at"]);
        ServerFixture.ForgetSyncCursors();
        // The cursors are cleared again so that the first database pulls the deleted row and drops
        // its copy.
        await SamplesSyncService.SyncNowAsync(office);
        Assert.Empty(await office.SearchAsync(null));
    }
}
