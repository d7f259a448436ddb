using QuareLia.Windows.Controller;
using QuareLia.Windows.LLM;
using Key = QuareLia.Windows.Controller.GhostKeystrokeReducer.Key;
using Xunit;

namespace QuareLia.Tests;

/// <summary>
/// The writing assistant controller's decisions, through the pure policies it calls (the class
/// itself needs WPF and a desktop).
/// </summary>
public class ControllerPolicyTests
{
    // --- Typing through the ghost -------------------------------------------------------------

    [Fact]
    public void TypingTheGhostsOwnCharactersShedsThemAndADifferentCharacterEndsIt()
    {
        var shown = new GhostKeystrokeReducer.Shown("lo world", "Hel", "Hel");
        Key[] two = [Key.Character, Key.Character];

        var along = GhostKeystrokeReducer.Read(shown, two, "Hel", "Hello");
        Assert.False(along.ExternalEdit);
        Assert.Equal(2, along.KeysTaken);
        Assert.Equal(" world", along.Shown.Ghost);
        Assert.Equal("Hello", along.Shown.Anchor);
        Assert.True(along.Shown.Pending);
        // Typing into a live ghost holds the completion timer back.
        Assert.Equal(GhostKeystrokeReducer.Timer.Cancel, along.Steps[^1].Completion);

        var off = GhostKeystrokeReducer.Read(shown, [Key.Character], "Hel", "Help");
        Assert.True(off.Steps[0].Ignored);
        Assert.False(off.Shown.Pending);

        // A backspace gives the last typed character back to the ghost.
        var back = GhostKeystrokeReducer.Read(along.Shown, [Key.Backspace], "Hello", "Hell");
        Assert.Equal("o world", back.Shown.Ghost);

        // Text the recorded keys cannot explain is someone else's edit.
        Assert.True(GhostKeystrokeReducer.Read(shown, [], "Hel", "Hello").ExternalEdit);
        Assert.True(GhostKeystrokeReducer.Read(shown, two, "Hel", "Jelly").ExternalEdit);
    }

    // --- Proactive replies ----------------------------------------------------------------------

    /// <summary>A chat field read by the heartbeat, its draft empty unless given, long past the last key.</summary>
    private static ProactiveReadings Chat(string context, double seconds, string draft = "") => new()
    {
        ReachableAnywhere = true,
        ApplicationEnabled = true,
        HasTextField = true,
        Suggestible = true,
        FieldKey = "composer",
        Value = draft,
        WindowContext = context,
        WindowTitle = "Sam | Chat",
        SurfaceKey = "chat|Sam",
        ApplicationId = "chat",
        ApplicationName = "Chat",
        HasContextProvider = true,
        Now = TimeSpan.FromSeconds(seconds),
        ReadStartedAt = TimeSpan.FromSeconds(seconds),
    };

    private const string Conversation = "SENDER|MESSAGE\nSam|Are we still on for lunch?";

    [Fact]
    public void ANewMessageFiresAProactiveReplyButTheUsersOwnDraftAndTheAnsweredConversationDoNot()
    {
        var detector = new ProactiveDetector();

        var first = detector.Check(Chat(Conversation, 10));
        Assert.StartsWith("fire", first.Decision);
        Assert.Equal(Conversation, first.FireContext);

        // The same conversation again is handled already.
        Assert.Null(detector.Check(Chat(Conversation, 11)).FireContext);

        // The user writing their own message is no occasion for a reply.
        var typing = detector.Check(Chat(Conversation + "\nSam|One more thing", 12, draft: "Yes, see you"));
        Assert.Null(typing.FireContext);
        Assert.Equal("skip: draft not empty", typing.Decision);

        // A turn of the user's own is a new last line to the detector; the controller's fire gate
        // (FireProactive asks the engine's self-authored check) drops it. Sam's answer fires.
        var sent = Conversation + "\nSam|One more thing\n[USER]|Yes, see you";
        var own = detector.Check(Chat(sent, 13));
        Assert.True(SuggestionEngine.ProactiveShouldSkipSelfAuthored(own.FireContext!, isChatApp: true));
        var next = detector.Check(Chat(sent + "\nSam|Great, 12:30 then", 14));
        Assert.StartsWith("fire", next.Decision);
        Assert.False(SuggestionEngine.ProactiveShouldSkipSelfAuthored(next.FireContext!, isChatApp: true));
        Assert.False(SuggestionEngine.ProactiveShouldSkipSelfAuthored(first.FireContext!, isChatApp: true));
    }

    // --- Judging generic websites with the local model --------------------------------------

    /// <summary>Label logits in JudgePromptData.SurfaceLabels order: CHAT, EMAIL, COMMENTS, DOCUMENT, OTHER.</summary>
    private static float[] Surface(float chat, float email, float comments, float document, float other) =>
        [chat, email, comments, document, other];

    private static JudgeWebsiteClassifier Classifier(params float[][] looks)
    {
        var asked = 0;
        return new JudgeWebsiteClassifier((id, prefix, suffix, labels, token) =>
        {
            Assert.Equal("surface", id);
            return Task.FromResult<float[]?>(looks[Math.Min(asked++, looks.Length - 1)]);
        });
    }

    private static readonly string ChatPage = "WEBSITE_OBSERVATION\nFOCUS|AXTextArea Message\n\n"
        + "Sam: Running late, start without me.\n\nYou: No problem, I'll order for us.";

    [Fact]
    public async Task AWebsiteScoredAsAChatPermitsAProactiveReplyAndASureOtherDoesNot()
    {
        var chat = await Classifier(Surface(4, 0, 0, 0, 0)).ClassifyAsync(ChatPage, CancellationToken.None);
        Assert.Equal("chat_conversation", chat!.Kind);
        Assert.True(chat.PermitsProactive);

        var checkout = await Classifier(Surface(0, 0, 0, 0, 5)).ClassifyAsync("# Payment details\n\nCard number\nPay now", CancellationToken.None);
        Assert.Equal("other", checkout!.Kind);
        Assert.False(checkout.PermitsProactive);

        // A model that could not answer leaves the page unjudged.
        var unanswered = new JudgeWebsiteClassifier((_, _, _, _, _) => Task.FromResult<float[]?>(null));
        Assert.Null(await unanswered.ClassifyAsync(ChatPage, CancellationToken.None));
    }

    [Fact]
    public async Task AnUnsureOtherOnALongPageTakesTheSecondLooksChatButNeverItsOther()
    {
        // A long page: the second look reads its last 500 characters.
        var page = "FOCUS|AXTextArea Reply\n\n" + string.Join("\n", Enumerable.Range(1, 60).Select(i => $"Line {i} of the thread so far."));
        var unsureOther = Surface(0.5f, 0, 0, 0, 1);
        Assert.Equal("other", JudgeWebsiteClassifier.Decide(unsureOther)!.Kind);
        Assert.True(JudgeWebsiteClassifier.WantsSecondLook(JudgeWebsiteClassifier.Decide(unsureOther)!));

        var second = await Classifier(unsureOther, Surface(5, 0, 0, 0, 0)).ClassifyAsync(page, CancellationToken.None);
        Assert.Equal("chat_conversation", second!.Kind);

        // A second look saying document does not replace the first answer.
        Assert.Equal("other", JudgeWebsiteClassifier.Decide(unsureOther, Surface(0, 0, 0, 5, 0))!.Kind);
        // A sure first-screen other is never looked at again.
        Assert.False(JudgeWebsiteClassifier.WantsSecondLook(JudgeWebsiteClassifier.Decide(Surface(0, 0, 0, 0, 5))!));
    }

    [Fact]
    public void NewWebsiteLinesAreKeptOnlyWhenTheMessageLabelLeadsByTheThreshold()
    {
        Assert.Equal(WebsiteChangeVerdict.Keep, JudgeChangeJudge.Decide([4.5f, 1f]));
        Assert.Equal(WebsiteChangeVerdict.Noise, JudgeChangeJudge.Decide([2.9f, 0f]));
        Assert.Equal(WebsiteChangeVerdict.Noise, JudgeChangeJudge.Decide([0f, 3f]));
        Assert.Null(JudgeChangeJudge.Decide([float.NaN, 0f]));
        Assert.Null(JudgeChangeJudge.Decide([1f, 0f, 0f]));
    }
}
