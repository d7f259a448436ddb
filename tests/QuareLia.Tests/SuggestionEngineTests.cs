using System.Text.Json;
using PIIMasker;
using QuareLia.Stubs.Backend;
using QuareLia.Windows;
using QuareLia.Windows.Controller;
using QuareLia.Windows.LLM;
using Xunit;

namespace QuareLia.Tests;

/// <summary>
/// The four writing features through the engine <c>SuggestionEngine.CreateDefault</c> builds for a
/// user signed in through AuthSession, against the stand-in server (<see cref="TestBackend"/>) and
/// the stand-in privacy model: what is sent, what comes back, the usage cap, a rejected access
/// token, a privacy failure, and the outcome reports.
/// </summary>
// The privacy model's store is process-wide, so the classes that install, roll back or mask with it run one at a time.
[Collection("Privacy model")]
public sealed class SuggestionEngineTests : IAsyncLifetime
{
    private const string Chat = "SENDER|MESSAGE\n[USER]|hi\nAna Popescu|Are we still meeting at the station tomorrow?";
    private static readonly BackendStub Stub = TestBackend.Stub;
    private static readonly string ModelDirectory = InstallPrivacyModel();
    private readonly string folder = Directory.CreateTempSubdirectory("quarelia-engine-").FullName;
    private AuthSession auth = null!;
    private SuggestionEngine engine = null!;

    public async Task InitializeAsync()
    {
        Uri? login = null;
        auth = new AuthSession(BackendConfig.Current.RestApiUri, new MemoryTokens(), new HttpClient(),
            BackendConfig.Current.WebAppUri, openUri: uri => login = uri,
            identityStore: new SignedInIdentityStore(Path.Combine(folder, "identities.bin")));
        auth.SignIn();
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        using var page = await browser.GetAsync(login);
        await auth.HandleCallbackAsync(page.Headers.Location!);
        Assert.True(auth.IsSignedIn);
        // The profile loads after the sign-in lands; an engine built before it is retired by the name it then reads.
        Assert.True(SpinWait.SpinUntil(() => auth.LastName is not null, TimeSpan.FromSeconds(10)));
        engine = SuggestionEngine.CreateDefault(auth)!;
    }

    public Task DisposeAsync()
    {
        engine.Dispose();
        Directory.Delete(folder, recursive: true);
        return Task.CompletedTask;
    }

    [Fact]
    public async Task ACompletionContinuesTheDraftWithTheServersWords()
    {
        var result = await engine.CompleteAsync("We are meeting at the ", Chat, "Chat", "chat.app");

        Assert.Equal("station tomorrow?", result.Ghost);
        Assert.Equal("We are meeting at the station tomorrow?", result.FinalText);
        var sent = (await SentAsync("suggestions"))[^1];
        Assert.Equal("completion", sent.GetProperty("type").GetString());
        Assert.Equal("We are meeting at the ", sent.GetProperty("draft").GetString());
        Assert.Equal(result.SuggestionId, $"sug-{(await SentAsync("suggestions")).Count}");
    }

    [Fact]
    public async Task ACorrectionComesBackAsFixesOfTheParagraph()
    {
        var result = await engine.AnalyzeAsync("i think this this is fine. see you");

        Assert.Equal("I think this is fine. See you", result.FinalText);
        Assert.NotEmpty(result.Corrections);
        Assert.All(result.Corrections, fix => Assert.NotNull(fix.Range));
    }

    [Fact]
    public async Task ARephraseReplacesTheParagraphInTheChosenMode()
    {
        var result = await engine.RephraseAsync("I am really happy. It is fine.", mode: RephraseMode.Shorten);

        Assert.Equal("I am happy. It is fine.", result.FinalText);
        Assert.Equal("shorten", (await SentAsync("suggestions"))[^1].GetProperty("rephraseMode").GetString());
    }

    [Fact]
    public async Task AProactiveReplyAnswersTheLastMessageInTwoVariants()
    {
        var result = await engine.CompleteAsync("",
            "SENDER|MESSAGE\nAna Popescu|Sam Stub, my address is ana.popescu@example.com\n" + Chat["SENDER|MESSAGE\n".Length..], "Chat", "chat.app");

        Assert.StartsWith("Yes, Ana!", result.Ghost);
        Assert.StartsWith("Not yet, Ana.", Assert.Single(result.Alternates!));
        Assert.Equal(("yes", "not-yet"), (result.PrimaryTag, result.AlternateTag));
        var sent = (await SentAsync("suggestions"))[^1];
        Assert.Equal("proactive", sent.GetProperty("type").GetString());
        Assert.DoesNotContain("ana.popescu@example.com", sent.GetProperty("context").GetString());
        // The signed-in user's own name leaves as [USER].
        Assert.Contains("Popescu|[USER], my address is", sent.GetProperty("context").GetString());
    }

    [Fact]
    public async Task AProactiveReplyOverASenderSeenBeforeIsMaskedAndRestoredAsTheFirst()
    {
        const string Nora = "SENDER|MESSAGE\nNora Vance|";
        foreach (var message in (string[])["Are you free on Friday afternoon?", "Did you get the tickets for Friday?"])
        {
            var result = await engine.CompleteAsync("", Nora + message, "Signal", "org.signal", bypassCache: true);

            Assert.StartsWith("Yes, Nora!", result.Ghost);
            Assert.Equal(Nora + message, (await SentAsync("suggestions"))[^1].GetProperty("context").GetString());
        }
    }

    [Fact]
    public async Task AUsageCapHoldsRequestsBackUntilItIsLifted()
    {
        CapInfo? raised = null;
        engine.CapChanged += cap => raised = cap;
        Stub.State.SuggestionStatus = 429;
        try
        {
            Assert.True((await engine.CompleteAsync("We are meeting at the ", Chat, "Chat", "chat.app")).IsEmpty);
        }
        finally
        {
            Stub.State.SuggestionStatus = 0;
        }
        Assert.Equal("daily", raised?.Kind);
        Assert.Equal(raised, new CapStore(null).Load(auth.UserId, DateTimeOffset.UtcNow));

        // Held back without asking the server, until the cap is lifted.
        var before = (await SentAsync("suggestions")).Count;
        Assert.True((await engine.AnalyzeAsync("i think this this is fine.")).IsEmpty);
        Assert.Equal(before, (await SentAsync("suggestions")).Count);
        engine.LiftCap();
        Assert.Null(raised);
        Assert.False((await engine.AnalyzeAsync("i think this this is fine.")).IsEmpty);
    }

    [Fact]
    public async Task ARejectedAccessTokenIsRenewedAndTheRequestSentAgain()
    {
        Stub.State.ExpireAccessTokens();

        Assert.Equal("I think this is fine.", (await engine.AnalyzeAsync("i think this this is fine.")).FinalText);
    }

    [Fact]
    public async Task ARequestThatCannotBeMaskedIsNotSent()
    {
        var before = (await SentAsync("suggestions")).Count;
        var manifest = Path.Combine(ModelDirectory, "manifest.json");
        File.Move(manifest, manifest + ".away");
        ModelStore.Invalidate();
        try
        {
            var result = await engine.CompleteAsync("We are meeting at the ", Chat, "Chat", "chat.app");
            Assert.True(result.RetryableLocalFailure);
            Assert.False(result.ModelQueried);
        }
        finally
        {
            File.Move(manifest + ".away", manifest);
            ModelStore.Invalidate();
        }
        Assert.Equal(before, (await SentAsync("suggestions")).Count);
    }

    [Fact]
    public async Task AnAcceptedSuggestionIsReportedAndAnUnusedOneDiscardedWhenTheEngineRetires()
    {
        var accepted = await engine.AnalyzeAsync("i think this this is fine.");
        var unused = await engine.RephraseAsync("I am really happy. It is fine.", mode: RephraseMode.Shorten);

        await engine.RecordAcceptedAsync("correction", 5, accepted.SuggestionId);
        await engine.FlushUnreportedAsync();

        var applied = (await SentAsync("applied"))[^1];
        Assert.Equal(accepted.SuggestionId, applied.GetProperty("suggestionId").GetString());
        Assert.Equal(5, applied.GetProperty("savedCharacters").GetInt32());
        var events = await SentAsync("events");
        var discarded = Assert.Single(events, e => e.GetProperty("suggestionId").GetString() == unused.SuggestionId);
        Assert.Equal(("discarded", "canceled"), (discarded.GetProperty("event").GetString(), discarded.GetProperty("reason").GetString()));
        Assert.DoesNotContain(events, e => e.GetProperty("suggestionId").GetString() == accepted.SuggestionId);
    }

    /// <summary>What the stand-in recorded under <paramref name="kind"/>: suggestions, applied or events.</summary>
    private static async Task<List<JsonElement>> SentAsync(string kind)
    {
        using var http = new HttpClient();
        using var log = JsonDocument.Parse(await http.GetStringAsync(new Uri(Stub.BaseUri, "_stub/log")));
        return [.. log.RootElement.GetProperty(kind).EnumerateArray().Select(entry => entry.Clone())];
    }

    /// <summary>The stand-in privacy model installed where the app looks for it (QUARELIA_MODEL_ROOT).</summary>
    private static string InstallPrivacyModel()
    {
        var repository = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(repository.FullName, "stubs", "PIIMasker", "model")))
            repository = repository.Parent!;
        var root = Path.Combine(TestBackend.Folder, "models");
        var directory = Directory.CreateDirectory(Path.Combine(root, ModelPin.Current.Version)).FullName;
        foreach (var file in Directory.GetFiles(Path.Combine(repository.FullName, "stubs", "PIIMasker", "model")))
            File.Copy(file, Path.Combine(directory, Path.GetFileName(file)));
        Environment.SetEnvironmentVariable("QUARELIA_MODEL_ROOT", root);
        MaskerFactory.Reconfigure();
        return directory;
    }

    private sealed class MemoryTokens : ITokenStore
    {
        private string? token;

        public TokenRead Read() => token is null ? TokenRead.Absent : TokenRead.Token(token);

        public void Save(string value) => token = value;

        public void Clear() => token = null;
    }
}
