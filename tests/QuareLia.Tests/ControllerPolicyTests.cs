using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Context;
using QuareLia.Windows.Controller;
using QuareLia.Windows.LLM;
using QuareLia.Windows.Monitoring;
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

    // --- Completion, correction and rephrase --------------------------------------------------

    private static TimeSpan Ms(int milliseconds) => TimeSpan.FromMilliseconds(milliseconds);

    /// <summary>The field in front: its text with the caret at the end, unless given.</summary>
    private static WritingContext Field(string text, int? caret = null)
    {
        var at = caret ?? text.Length;
        var snapshot = new TextSnapshot(new FieldIdentity(7, "7.1", 0x2001), "notes", text, at, 0, at,
            new ScreenRect(100, 100, 400, 60), new ScreenRect(110, 100, 1, 16))
        {
            Application = new AppIdentity("notes", "Notes"),
            FieldSignals = new AccessibilityFieldSignals("Edit"),
        };
        return new WritingContext(snapshot, ParagraphDraftSnapshot.From(snapshot)!, "", CompositionState.Inactive);
    }

    [Fact]
    public void ACompletionFiresOneTypingPauseAfterTheLastKeyUnlessAGhostOrARequestIsUp()
    {
        var timing = new TimingProfile();
        var arms = IdleArmingPolicy.TextKey(Ms(1000), timing);

        Assert.Equal(IdleArmingPolicy.CompletionStep.NotDue,
            IdleArmingPolicy.CompletionTick(arms, Ms(1200), timing, false, false, true).Item2);
        var (fired, step) = IdleArmingPolicy.CompletionTick(arms, Ms(1350), timing, false, false, true);
        Assert.Equal(IdleArmingPolicy.CompletionStep.Start, step);
        Assert.Null(fired.CompletionDue);

        Assert.Equal(IdleArmingPolicy.CompletionStep.SkipGhostShown,
            IdleArmingPolicy.CompletionTick(arms, Ms(1400), timing, true, false, true).Item2);
        Assert.Equal(IdleArmingPolicy.CompletionStep.SkipGated,
            IdleArmingPolicy.CompletionTick(arms, Ms(1400), timing, false, false, false).Item2);
        var (retry, retried) = IdleArmingPolicy.CompletionTick(arms, Ms(1400), timing, false, true, true);
        Assert.Equal(IdleArmingPolicy.CompletionStep.Retry, retried);
        Assert.Equal(Ms(1600), retry.CompletionDue);
    }

    [Fact]
    public void ACorrectionWaitsForTheIdleDelayUnlessThePhraseEndedAndGivesWayAtACompletionBoundary()
    {
        var timing = new TimingProfile();
        var arms = IdleArmingPolicy.TextKey(Ms(1000), timing);
        IdleArmingPolicy.CorrectionCheck Check(bool inFlight = false, bool ended = false, bool boundary = false) =>
            new(inFlight, false, true, ended, boundary);

        var (later, waits) = IdleArmingPolicy.CorrectionTick(arms, Ms(1350), timing, Check());
        Assert.Equal(IdleArmingPolicy.CorrectionStep.Retry, waits);
        Assert.Equal(Ms(1600), later.CorrectionDue);
        Assert.Equal(IdleArmingPolicy.CorrectionStep.Start, IdleArmingPolicy.CorrectionTick(later, Ms(1600), timing, Check()).Item2);
        Assert.Equal(IdleArmingPolicy.CorrectionStep.Start, IdleArmingPolicy.CorrectionTick(arms, Ms(1350), timing, Check(ended: true)).Item2);
        Assert.Equal(IdleArmingPolicy.CorrectionStep.SkipCompletionsTurn,
            IdleArmingPolicy.CorrectionTick(arms, Ms(1350), timing, Check(boundary: true)).Item2);
        Assert.Equal(IdleArmingPolicy.CorrectionStep.CancelCompletionAndStart,
            IdleArmingPolicy.CorrectionTick(later, Ms(1600), timing, Check(inFlight: true)).Item2);
        Assert.True(IdleArmingPolicy.CorrectionPhraseEnded("See you at noon."));
        Assert.False(IdleArmingPolicy.CorrectionPhraseEnded("See you at"));
    }

    [Fact]
    public void ACompletionShedsWhatWasTypedSinceTheRequestAndIsDroppedWhenTheTypingLeavesIt()
    {
        var asked = Field("Thanks for the");
        var request = new CompletionAnalysisRequest(1, asked);
        var result = new CompletionResult(" quick reply", "Thanks for the quick reply", [], SuggestionId: "s1");

        Assert.True(CompletionPresentationPolicy.TryReconcile(request, result, Field("Thanks for the qu"), out var edit));
        Assert.Equal("ick reply", edit.Ghost);
        Assert.Equal("s1", edit.SuggestionId);
        Assert.False(CompletionPresentationPolicy.TryReconcile(request, result, Field("Thanks for the note"), out _));
        // The whole ghost typed: nothing is left to show.
        Assert.False(CompletionPresentationPolicy.TryReconcile(request, result, Field("Thanks for the quick reply"), out _));
        Assert.True(CompletionPresentationPolicy.MayWriteAfterTyping("Thanks for the qu", "Thanks for the qu", "Thanks for the quick reply"));
    }

    [Fact]
    public void ACorrectionIsShownAndAcceptedOnlyOverTheParagraphItWasMadeFor()
    {
        var asked = Field("Teh meeting is at noon.");
        var edit = new ParagraphEdit(new CorrectionAnalysisRequest(1, asked), "The meeting is at noon.", [], "c1");
        long window = asked.Snapshot.Field.WindowHandle;

        Assert.True(CorrectionPresentationPolicy.CanDeliver(edit, asked, false, true, 3, 3, window, Ms(100)));
        Assert.False(CorrectionPresentationPolicy.CanDeliver(edit, asked, false, false, 3, 3, window, Ms(100)));
        Assert.False(CorrectionPresentationPolicy.CanDeliver(edit, asked, true, true, 3, 3, window, Ms(100)));
        Assert.False(CorrectionPresentationPolicy.CanDeliver(edit, Field("Teh meeting moved."), false, true, 3, 3, window, Ms(100)));

        Assert.True(CorrectionPresentationPolicy.CanAccept(edit, asked, false, true, window, Ms(200)));
        // The corrected text already in the field still takes the accept.
        Assert.True(CorrectionPresentationPolicy.CanAccept(edit, Field("The meeting is at noon."), false, true, window, Ms(200)));
        Assert.False(CorrectionPresentationPolicy.CanAccept(edit, Field("Lunch is cancelled."), false, true, window, Ms(200)));
        Assert.False(CorrectionPresentationPolicy.CanAccept(edit, asked, false, true, window + 1, Ms(200)));
    }

    [Fact]
    public void ARephraseAnswerIsAChangeAnUnchangedParagraphOrAFailure()
    {
        const string paragraph = "i think we shoud meet tomorow";
        Assert.Equal(RephrasePresentation.Changed, RephrasePresentationPolicy.Resolve(
            new CompletionResult("I think we should meet tomorrow.", "I think we should meet tomorrow.", []), paragraph, paragraph));
        Assert.Equal(RephrasePresentation.Unchanged, RephrasePresentationPolicy.Resolve(
            new CompletionResult(paragraph, paragraph, []), paragraph, paragraph));
        Assert.Equal(RephrasePresentation.Unchanged, RephrasePresentationPolicy.Resolve(
            CompletionResult.Empty with { RephraseUnchanged = true }, paragraph, paragraph));
        Assert.Equal(RephrasePresentation.Failed, RephrasePresentationPolicy.Resolve(CompletionResult.Empty, paragraph, paragraph));
        Assert.Equal(RephrasePresentation.Failed, RephrasePresentationPolicy.Resolve(
            new CompletionResult("Hello", "Hello", []), paragraph, "   "));
        // A failure while the monthly cap is in force closes the card.
        var now = DateTimeOffset.UtcNow;
        Assert.True(RephrasePresentationPolicy.ClosesForCap(RephrasePresentation.Failed, now.AddDays(3), now));
        Assert.False(RephrasePresentationPolicy.ClosesForCap(RephrasePresentation.Failed, now.AddDays(-1), now));
    }

    // --- Visibility -----------------------------------------------------------------------------

    [Fact]
    public void AShownSuggestionHidesWhenFocusMovesToAnotherElementAndStaysForItsOwnField()
    {
        var state = SuggestionVisibilityPolicy.TrackerState.Initial;
        SuggestionVisibilityPolicy.Readings Reading(VisibilityFocus focus) => new()
        {
            HasPendingCompletion = true,
            AnchorIsBeforeCaret = true,
            SinceKeystroke = TimeSpan.MaxValue,
            TypingQuiet = Ms(350),
            Window = PendingWindow.Present,
            PendingAppFrontmost = true,
            Focus = focus,
            PopupVisible = true,
            Anchor = "Thanks for the",
            LiveText = "Thanks for the",
            LiveCaret = 14,
            BeforeCaret = "Thanks for the",
            AfterCaret = "",
            LiveFrame = new ScreenRect(100, 100, 400, 60),
            LastRenderedFrame = new ScreenRect(100, 100, 400, 60),
            SinceScroll = TimeSpan.MaxValue,
        };

        var moved = SuggestionVisibilityPolicy.Tick(Reading(VisibilityFocus.Other), state, Ms(5000));
        Assert.Equal(VisibilityAction.Hide, moved.Action);
        Assert.Equal("element_changed", moved.Reason);
        Assert.Equal(VisibilityAction.None, SuggestionVisibilityPolicy.Tick(Reading(VisibilityFocus.Pending), state, Ms(5000)).Action);
        // A focus the read could not tell is no verdict.
        Assert.Equal(VisibilityAction.None, SuggestionVisibilityPolicy.Tick(Reading(VisibilityFocus.Unknown), state, Ms(5000)).Action);
        // A proactive reply whose composer lost focus is put away for the return instead.
        var reply = SuggestionVisibilityPolicy.Tick(Reading(VisibilityFocus.Other) with { IsPendingProactive = true }, state, Ms(5000));
        Assert.Equal(VisibilityAction.ProactiveStale, reply.Action);
        Assert.Equal(ProactiveStaleCause.FocusLeft, SuggestionVisibilityPolicy.ProactiveStaleCauseOf(reply.Reason!));
        // A field whose window closed drops the suggestion.
        Assert.Equal(VisibilityAction.HideAndClear,
            SuggestionVisibilityPolicy.Tick(Reading(VisibilityFocus.Pending) with { Window = PendingWindow.Gone }, state, Ms(5000)).Action);
    }

    // --- Manual replies -------------------------------------------------------------------------

    [Fact]
    public void AManualReplyIsHeldOnlyForAFreshEmptyDraftInTheWindowInFrontWithTheSettingOn()
    {
        var on = GatingPolicy.Default with { Settings = GatingSettings.Default with { ManualProactive = true } };
        var empty = Field("");
        long window = empty.Snapshot.Field.WindowHandle;

        Assert.Null(ManualProactivePolicy.HoldDeclineReason(empty, on, 5, 5, window, Ms(100), false));
        Assert.Equal("on_demand_off", ManualProactivePolicy.HoldDeclineReason(empty, GatingPolicy.Default, 5, 5, window, Ms(100), false));
        Assert.Equal("draft", ManualProactivePolicy.HoldDeclineReason(Field("Sure, I"), on, 5, 5, window, Ms(100), false));
        Assert.Equal("draft", ManualProactivePolicy.HoldDeclineReason(empty, on, 5, 5, window, Ms(100), unreadUserText: true));
        Assert.Equal("other_window", ManualProactivePolicy.HoldDeclineReason(empty, on, 5, 5, window + 1, Ms(100), false));
        Assert.Equal("stale_read", ManualProactivePolicy.HoldDeclineReason(empty, on, 4, 5, window, TimeSpan.FromSeconds(2), false));
        Assert.Equal("no_readable_field", ManualProactivePolicy.HoldDeclineReason(null, on, 5, 5, window, Ms(100), false));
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

    // --- Observation and foreground ------------------------------------------------------------

    [Fact]
    public void ObservationGateNamesTheFirstFailingCheckInOrder()
    {
        Assert.Equal("outside_allowlist_or_disabled", ObservationGate.Reason(false, false, false, true, false, true, false));
        Assert.Equal("auth_not_restored", ObservationGate.Reason(true, true, false, true, false, true, true));
        Assert.Equal("setup_not_finished", ObservationGate.Reason(true, true, true, true, false, true, true));
        Assert.Equal("signed_out", ObservationGate.Reason(true, true, true, false, false, true, true));
        Assert.Equal("not_entitled", ObservationGate.Reason(true, true, true, false, true, false, false));
        Assert.Equal(ObservationGate.Allowed, ObservationGate.Reason(true, true, true, false, true, false, true));
    }

    [Fact]
    public void QuareLiaBecomesActiveOnceAndResignsToTheNextApplication()
    {
        const uint own = 10, editor = 20;
        var activation = new ForegroundActivation(own);
        activation.Seed(new ForegroundActivation.ForegroundWindow(editor, false, "Notepad"));
        var ours = activation.Classify(new ForegroundActivation.ForegroundWindow(own, true, "HwndWrapper"));
        Assert.Equal(ForegroundActivation.Moment.ApplicationActivated | ForegroundActivation.Moment.BecameActive,
            activation.Next(own, ours));
        Assert.Equal(ForegroundActivation.Moment.None, activation.Next(own, ours));
        var popup = activation.Classify(new ForegroundActivation.ForegroundWindow(own, false, "HwndWrapper"));
        Assert.Equal(ForegroundActivation.Moment.None, activation.Next(own, popup));
        Assert.True(activation.Active);
        var back = activation.Classify(new ForegroundActivation.ForegroundWindow(editor, false, "Notepad"));
        Assert.Equal(ForegroundActivation.Moment.ResignedActive | ForegroundActivation.Moment.ApplicationActivated,
            activation.Next(editor, back));
        Assert.False(activation.Active);
    }

    [Fact]
    public void ACaretAfterAnInlineImageSplitsTheStrippedTextAtTheSamePlace()
    {
        // An inline image is read as U+FFFC and stripped; the caret after "will" must still split there.
        var text = "Thanks \uFFFC I will be there";
        var read = text.CaretSplit(text.IndexOf(" be", StringComparison.Ordinal), CaretProfile.Default);
        Assert.Equal("Thanks  I will", read.Before);
        Assert.Equal(" be there", read.After);
    }
}
