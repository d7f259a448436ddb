using Microsoft.Data.Sqlite;
using QuareLia.Windows.Memory;
using Xunit;

namespace QuareLia.Tests;

public sealed class MemoryStoreTests : IDisposable
{
    private const double Start = 1_800_000_000;

    private static readonly MemoryTurn Asked = new("Ana Pop", "Are you coming to the climbing gym on Thursday evening?", false);
    private static readonly MemoryTurn Answered = new("[USER]", "Yes, I will be there around seven", true);
    private static readonly MemoryTurn Harness = new("Ana Pop", "Great, can you bring the spare harness for Mihai?", false);
    private static readonly MemoryTurn Packed = new("[USER]", "Sure, I will pack it tonight", true);
    private static readonly MemoryTurn AskedAgain = new("Ana Pop", "Are you coming to the gym again next Thursday?", false);

    private readonly string folder = Directory.CreateTempSubdirectory("quarelia-memory-").FullName;
    private string PathOf(string name) => Path.Combine(folder, name);

    public void Dispose() => Directory.Delete(folder, recursive: true);

    /// <summary>One read of a one-to-one WhatsApp chat with Ana, as the capture files it.</summary>
    private static MemoryRead ChatWithAna(double time, params MemoryTurn[] turns) =>
        new("app:whatsapp", "WhatsApp", "", "title:Ana Pop", "Ana Pop", "chat", false, turns, true, time,
            Person: "Ana Pop", KindSource: "reader");

    /// <summary>The one conversation's messages in order, as the export writes them.</summary>
    private static List<(string Sender, bool FromUser, string Text)> Transcript(MemoryStore store)
    {
        using var export = System.Text.Json.JsonDocument.Parse(store.Export());
        var conversation = Assert.Single(export.RootElement.GetProperty("conversations").EnumerateArray());
        return conversation.GetProperty("messages").EnumerateArray().Select(m => (m.GetProperty("sender").GetString()!,
            m.GetProperty("fromUser").GetBoolean(), m.GetProperty("text").GetString()!)).ToList();
    }

    [Fact]
    public void ACapturedChatIsReadBackAndASecondCaptureOfTheSameViewMergesWithoutDuplicates()
    {
        using var store = new MemoryStore(PathOf("memory.sqlite"));
        var first = store.Receive(ChatWithAna(Start, Asked, Answered, Harness));
        Assert.Equal(3, first.Inserted);

        var ana = Assert.Single(store.People());
        Assert.Equal("Ana Pop", ana.Name);
        Assert.Equal(2, ana.Messages);
        Assert.Equal(
            [("Ana Pop", false, Asked.Text), ("[USER]", true, Answered.Text), ("Ana Pop", false, Harness.Text)],
            Transcript(store));

        // The same view again adds nothing; a scrolled view that keeps two turns adds only what is new.
        Assert.Equal(0, store.Receive(ChatWithAna(Start + 10, Asked, Answered, Harness)).Inserted);
        var again = store.Receive(ChatWithAna(Start + 20, Answered, Harness, Packed));
        Assert.Equal(first.ConversationId, again.ConversationId);
        Assert.Equal(1, again.Inserted);
        Assert.True(again.Continues);
        Assert.Equal([Asked.Text, Answered.Text, Harness.Text, Packed.Text], Transcript(store).Select(t => t.Text));
        Assert.Equal((1, 4, 1, 1), store.Counts());
    }

    [Fact]
    public void AViewThatSharesNothingWithTheStoredChatIsHeldUntilItHasStood()
    {
        using var store = new MemoryStore(PathOf("memory.sqlite"));
        store.Receive(ChatWithAna(Start, Asked, Answered, Harness));
        var elsewhere = new MemoryTurn("Ana Pop", "Did you see the photos from the lake trip last summer?", false);

        var held = store.Receive(ChatWithAna(Start + 100, elsewhere));
        Assert.True(held.Held);
        Assert.True(held.StoredNothing);
        Assert.Equal(3, store.Counts().Messages);

        // Five seconds later the same view still stands: it is kept after a gap, not merged into the turns before.
        var kept = store.Receive(ChatWithAna(Start + 105, elsewhere));
        Assert.Equal(1, kept.Inserted);
        Assert.Equal(4, store.Counts().Messages);
    }

    [Fact]
    public void TheRequestPayloadCarriesAnEarlierExchangeWithThatPerson()
    {
        using var store = new MemoryStore(PathOf("memory.sqlite"));
        store.Receive(ChatWithAna(Start, Asked, Answered, Harness, Packed));
        var conversation = store.Receive(ChatWithAna(Start + 3600, Harness, Packed, AskedAgain)).ConversationId;
        var visible = new[] { Harness, Packed, AskedAgain };

        var source = store.PayloadSource(new MemoryPayloadQuery(conversation, AskedAgain.Text,
            visible.Select(t => MemoryText.Key(t.Text)).ToHashSet(), true, Start + 3600, visible));
        Assert.Equal(store.People().Single().Id, source.PersonId);

        var built = MemoryPayloadBuilder.Build(source, "English");
        Assert.NotNull(built);
        var (payload, used) = built.Value;
        // The exchange still on screen teaches nothing; the one scrolled away is the example.
        var example = Assert.Single(payload.Examples!);
        Assert.Equal((Asked.Text, Answered.Text), (example.Incoming, example.Reply));
        Assert.Equal(source.PersonId, used.Person);
        Assert.NotEmpty(used.Messages);

        // A window that shares nothing with the stored chat is another conversation: nothing of it is given.
        var stranger = new MemoryTurn("Bob", "Totally unrelated words about a different evening", false);
        var trace = new MemoryPayloadTrace();
        var skipped = store.PayloadSource(new MemoryPayloadQuery(conversation, stranger.Text,
            new HashSet<string> { MemoryText.Key(stranger.Text) }, true, Start + 3600, [stranger]), trace);
        Assert.Null(skipped.PersonId);
        Assert.Empty(skipped.Examples);
        Assert.Contains(trace.Steps, s => s.Step.StartsWith("skipped: the window shares nothing", StringComparison.Ordinal));
    }

    [Fact]
    public void APersonCardEditIsReadBackAndAValueTheFieldRefusesClearsIt()
    {
        using var store = new MemoryStore(PathOf("memory.sqlite"));
        store.Receive(ChatWithAna(Start, Asked, Answered, Harness, Packed));
        var ana = store.People().Single().Id;

        store.SetCardValue(ana, "language", "  Romanian ");
        store.SetCardValue(ana, "emoji", "never");
        store.SetCardValue(ana, "nickname", "Ani");
        var card = store.PersonCard(ana);
        Assert.NotNull(card);
        Assert.Equal("Ana Pop", card.Name);
        Assert.Equal(new Dictionary<string, string> { ["emoji"] = "never", ["language"] = "Romanian" }, card.User);
        Assert.Equal([Packed.Text, Answered.Text], card.OwnTexts);

        store.SetCardValue(ana, "emoji", "sometimes");
        Assert.Equal(new Dictionary<string, string> { ["language"] = "Romanian" }, store.PersonCard(ana)!.User);
        store.SetCardValue(ana, "language", null);
        Assert.Empty(store.PersonCard(ana)!.User);
    }

    [Fact]
    public void ForgettingAPersonErasesTheirMessagesAndDeletingAllLeavesAnEmptyFile()
    {
        var path = PathOf("memory.sqlite");
        using (var store = new MemoryStore(path))
        {
            store.Receive(ChatWithAna(Start, Asked, Answered, Harness, Packed));
            var ana = store.People().Single().Id;

            store.DeletePerson(ana);
            Assert.Empty(store.People());
            Assert.Null(store.PersonCard(ana));
            // The user's own lines stay as the conversation's remembered history.
            Assert.Equal((1, 2, 0, 1), store.Counts());

            store.Receive(ChatWithAna(Start + 60, Packed, AskedAgain));
            Assert.Single(store.People());
        }
        Assert.True(File.Exists(path + "-wal") || File.Exists(path));

        MemoryStore.Remove(path);
        Assert.False(File.Exists(path));
        Assert.False(File.Exists(path + "-wal"));
        using var fresh = new MemoryStore(path);
        Assert.Equal((0, 0, 0, 0), fresh.Counts());
    }

    [Fact]
    public void ForgettingAPersonKeepsAnotherChatThatHasNoMessagesYet()
    {
        using var store = new MemoryStore(PathOf("memory.sqlite"));
        store.Receive(ChatWithAna(Start, Asked, Answered, Harness, Packed));
        store.Receive(new MemoryRead("app:whatsapp", "WhatsApp", "", "title:Mihai", "Mihai", "chat", false, [], true,
            Start + 30, Person: "Mihai", KindSource: "reader"));
        Assert.Equal(2, store.Counts().Conversations);

        store.DeletePerson(store.People().Single().Id);
        // Ana's chat keeps the user's lines; Mihai's chat, which Ana never wrote in, stays too.
        Assert.Equal((2, 2), (store.Counts().Conversations, store.Counts().Messages));
    }

    [Fact]
    public void AFileMadeByANewerSchemaIsRefusedAndLeftAsItWas()
    {
        var path = PathOf("newer.sqlite");
        using (var connection = new SqliteConnection($"Data Source={path};Pooling=False"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = $"CREATE TABLE future(x); PRAGMA user_version = {MemoryStore.SchemaVersion + 1};";
            command.ExecuteNonQuery();
        }

        Assert.Throws<MemoryStore.NewerSchemaException>(() => new MemoryStore(path));
        Assert.True(LocalMemory.IsStoreError(new MemoryStore.NewerSchemaException()));

        using var check = new SqliteConnection($"Data Source={path};Pooling=False");
        check.Open();
        using var version = check.CreateCommand();
        version.CommandText = "PRAGMA user_version";
        Assert.Equal((long)MemoryStore.SchemaVersion + 1, (long)version.ExecuteScalar()!);
    }
}
