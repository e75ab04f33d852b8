/*
 * Exercises the assistant features against the shared test server. A generated chat reply is
 * stored locally with encrypted copies, pushed, then listed, loaded and deleted through
 * AiChatService. A raised request count forces the quota error. Greek name case forms are checked
 * without the server. The "server" collection makes xUnit run these tests one at a time, with the
 * fixture's lawyer and server rows in common.
 */
using alteNor.Data;
using alteNor.Helpers;
using alteNor.Models;
using Xunit;

namespace alteNor.Tests;

[Collection("server")]
public class AiTests
{
    private readonly ServerFixture _server;

    public AiTests(ServerFixture server) => _server = server;

    [Fact]
    public async Task ChatTurnIsKeptAsAConversationListedLoadedAndDeletedEverywhere()
    {
        await _server.SignInAsync();
        ServerFixture.ForgetSyncCursors();
        var repo = new AiHistoryRepository(ServerFixture.NewDatabasePath());
        await repo.InitializeAsync();
        // AiChatService is pointed at this new repository, so its later list, load and delete
        // calls read and change this database.
        AiChatService.Configure(repo);

        const string question = "Ποια είναι η προθεσμία άσκησης έφεσης;";
        var reply = await AiGenerationService.GenerateAsync(question, null, null);
        Assert.False(string.IsNullOrWhiteSpace(reply.Document));

        // AiAssistantPage: EnsureConversationAsync, then PersistMessageAsync for the question and the answer.
        var enc = new AiAssistantHistoryEncryptionService(App.EncryptionKeyService);
        // Each row carries the plain text and its encrypted copy; the test later expects the plain
        // title back from GetConversationsAsync.
        var conv = new AiConversation { Uid = Guid.NewGuid().ToString("D"), Title = question, EncryptedTitle = enc.Encrypt(question), Mode = "chat" };
        await repo.InsertConversationAsync(conv);
        await repo.InsertMessageAsync(new AiMessage { ConversationUid = conv.Uid, Role = "user", Content = question, EncryptedContent = enc.Encrypt(question) });
        await repo.InsertMessageAsync(new AiMessage
        {
            ConversationUid = conv.Uid, Role = "assistant", Content = reply.Document, EncryptedContent = enc.Encrypt(reply.Document),
            Model = reply.Model, TokensInput = reply.TokensInput, TokensOutput = reply.TokensOutput
        });
        // The conversation is pushed before its messages; the count then checks that the server
        // holds exactly the two messages of this conversation, whatever rows earlier tests left.
        await AiConversationsSyncService.SyncNowAsync(repo);
        await AiMessagesSyncService.SyncNowAsync(repo);
        Assert.Equal(2, _server.Lawyer.Rows["ai_messages"].Values.Count(m => (string?)m["conversation_uuid"] == conv.Uid));

        var listed = Assert.Single(await AiChatService.GetConversationsAsync(), c => c.Id == conv.Uid);
        Assert.Equal(question, listed.Title);
        var loaded = await AiChatService.GetConversationAsync(conv.Uid);
        Assert.Equal(new[] { "user", "assistant" }, loaded!.Messages.Select(m => m.Role));
        Assert.True(loaded.Messages[0].IsUser);
        Assert.Equal(reply.Document, loaded.Messages[1].Content);

        // Deletion must report true and drop the conversation from the local list and load. On the
        // server, the conversation and every one of its messages must be kept with deleted_at set
        // rather than removed.
        Assert.True(await AiChatService.DeleteConversationAsync(conv.Uid));
        Assert.DoesNotContain(await AiChatService.GetConversationsAsync(), c => c.Id == conv.Uid);
        Assert.Null(await AiChatService.GetConversationAsync(conv.Uid));
        Assert.NotNull(_server.Lawyer.Rows["ai_conversations"][conv.Uid]["deleted_at"]);
        Assert.All(_server.Lawyer.Rows["ai_messages"].Values.Where(m => (string?)m["conversation_uuid"] == conv.Uid),
            m => Assert.NotNull(m["deleted_at"]));
    }

    [Fact]
    public async Task UsedUpQuotaComesBackAsTheMessageThePageShows()
    {
        await _server.SignInAsync(importPrivateKey: false);

        var used = _server.Lawyer.AiRequests;
        // Setting the used count to int.MaxValue leaves no quota; the finally restores it so later
        // tests can still generate.
        _server.Lawyer.AiRequests = int.MaxValue;
        try
        {
            var quota = await Assert.ThrowsAsync<HttpRequestException>(() => AiGenerationService.GenerateAsync("Σύνταξη αγωγής", null, null));
            Assert.StartsWith("INSUFFICIENT_QUOTA:", quota.Message);
        }
        finally
        {
            _server.Lawyer.AiRequests = used;
        }
    }

    [Theory]
    [InlineData("Γιώργος", new[] { "Γιώργου", "Γιώργο", "Γιώργε" })]
    [InlineData("Μαρία", new[] { "Μαρίας" })]
    [InlineData("Γιάννης", new[] { "Γιάννη" })]
    public void GreekNamesGiveTheirCaseForms(string name, string[] expected)
    {
        var variants = GreekNameDeclensions.GetVariants(name).ToList();
        // The name itself must come first; the expected forms need only be present, so extra
        // variants don't fail the test.
        Assert.Equal(name, variants[0]);
        Assert.All(expected, form => Assert.Contains(form, variants));
    }

    [Fact]
    public void IndeclinableNamesGiveOnlyThemselves()
    {
        // Surrounding spaces are trimmed and an indeclinable name yields just itself; empty input
        // yields no variants at all.
        Assert.Equal(new[] { "Παπαδοπούλου" }, GreekNameDeclensions.GetVariants(" Παπαδοπούλου "));
        Assert.Empty(GreekNameDeclensions.GetVariants(""));
    }
}
