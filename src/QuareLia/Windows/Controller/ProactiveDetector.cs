/*
 * Decides, on each periodic reading of the focused text field and its window, whether to send a
 * proactive reply request for the conversation on screen, and feeds an optional memory store with
 * drafts, sends and window captures along the way. Check runs a fixed chain of gates: reachability
 * and app enablement, typing and scroll pauses, field eligibility, surface and conversation
 * switches, draft emptiness, scroll position, context grammar, settling, website classification
 * and change judging, retry backoff. A request fires only when the last message, the reply target
 * or the context length moved past what was answered. Answered state is saved per surface when
 * focus moves and restored on return, and a title-lag mechanism moves that state when a window
 * title and its messages disagree. Website classification and change judgement run as background
 * tasks whose results are read back under classificationLock and announced through
 * WebsiteClassificationCompleted, so a later Check picks them up.
 */
using System.Globalization;
using System.Text;
using QuareLia.Windows.Context;
using QuareLia.Windows.LLM;
using QuareLia.Windows.Memory;
using QuareLia.Windows.Monitoring;

namespace QuareLia.Windows.Controller;

/// <summary>
/// Only the website classification, page-check and change-judgement fields are read and written
/// under classificationLock, because their async completions resume on other threads after
/// ConfigureAwait(false); every other field is touched without a lock.
/// </summary>
public sealed class ProactiveDetector
{
    /// <summary>
    /// MarkRetryResult allows two retries per conversation state: failures one and two schedule
    /// retries after 1.5 s and 3.0 s, and a third failure only reports that the limit is reached.
    /// </summary>
    public const int MaximumRetries = 2;
    /// <summary>
    /// The last non-empty line of the answered context, or the website fingerprint. Empty means
    /// nothing counts as answered: the next non-empty tail is a new last message, and StoreHandled
    /// refuses to save the surface.
    /// </summary>
    private string lastContextTail = "";
    private string lastReplyTarget = "";
    /// <summary>
    /// The word used in the "waiting for … retry" and "… retry n/2" decisions; MarkRetryResult
    /// replaces it on each scheduled retry.
    /// </summary>
    private string retryReason = "local privacy";
    /// <summary>
    /// Character count of the answered context; the live context must exceed it by more than 300
    /// characters before "context grew" can fire.
    /// </summary>
    private int lastContextLength;
    private int retryCount;
    /// <summary>
    /// When set, the moment a scheduled retry may fire; CheckReading skips until then and fires
    /// once the moment has passed.
    /// </summary>
    private TimeSpan? retryAt;
    /// <summary>
    /// Null after a reset, so the first reading that follows is never taken for a field switch.
    /// </summary>
    private string lastFieldKey;
    private MemoryFieldPlace? lastFieldPlace;
    private string lastConversationKey = "";
    private string answeredContext = "";
    /// <summary>
    /// After a surface or conversation switch, a changed context must be read twice with the same
    /// tail before firing; settleAwaitTail holds the tail from the first of those reads.
    /// </summary>
    private bool settleGuardActive;
    private string settleAwaitTail;
    /// <summary>
    /// The moment and ghost visibility of the latest Check, used by NoteAnswered when it has no
    /// clock and by VisitSurface when it saves the surface being left.
    /// </summary>
    private TimeSpan lastCheckAt;
    private bool lastCheckGhostVisible;
    /// <summary>
    /// Set at the start of every CheckReading; when true the window was already captured for a
    /// pending send, so the ordinary capture further down is skipped.
    /// </summary>
    private bool readForGoneSend;
    // The last named memory read of each surface: the window read of a field
    // that leaves takes its chat name when its address and heading match.
    private readonly Dictionary<string, (string Address, string Heading, string Chat, long Order)>
        namedReads = new(StringComparer.Ordinal);
    private long namedReadOrder;
    /// <summary>
    /// Cap on namedReads: the 33rd surface evicts the entry with the lowest namedReadOrder.
    /// </summary>
    private const int NamedReadSurfaces = 32;
    /// <summary>
    /// Start of the four-second pacing window of ReadForMemory's own captures.
    /// </summary>
    private TimeSpan? lastMemoryOwnRead;
    /// <summary>
    /// The draft latch: lastCheckedValue is the trimmed draft last seen, stableValueCount how many
    /// reads in a row showed it, and lastValueReadAt and lastValueConversationKey the read moment
    /// and conversation those reads belong to.
    /// </summary>
    private string lastCheckedValue = "";
    private TimeSpan lastValueReadAt = TimeSpan.MinValue;
    private string lastValueConversationKey = "";
    private int stableValueCount;
    /// <summary>
    /// Starts true; a non-empty draft clears it, and the first empty read after that counts as the
    /// draft being sent or cleared.
    /// </summary>
    private bool lastDraftWasEmpty = true;
    /// <summary>
    /// On generic websites the last non-empty draft, handed to WebsiteAuthorship when the field
    /// empties; it is also carried across a field switch into a field that continues the old place.
    /// </summary>
    private string mostRecentDraft = "";
    private readonly object classificationLock = new();
    /// <summary>
    /// Change-judgement state for one page fingerprint: changeSeenAt is when the current
    /// fingerprint was first seen, changeBurstStartedAt the start of a run of fingerprints each
    /// arriving within WebsiteChangeMaxQuietWait of the one before.
    /// </summary>
    private IWebsiteChangeJudge websiteChangeJudge;
    private CancellationTokenSource changeCancellation;
    private WebsiteChangeVerdict? changeVerdict;
    private bool changeFinished, changeJudging;
    private TimeSpan changeSeenAt;
    private TimeSpan? changeBurstStartedAt;
    private string changeKey = "";
    /// <summary>
    /// The page's content lines at the last fire; the change judge asks only about lines added
    /// since, and null means no judgement is made.
    /// </summary>
    private List<string> lastRequestedWebsiteLines;
    private CancellationTokenSource classificationCancellation;
    private WebsiteSurfaceClassification classificationResult;
    private bool classificationFinished;
    private TimeSpan classificationAttemptedAt;
    /// <summary>
    /// Empty after a cancel, so the next WebsiteClassificationAllows call always starts a new
    /// classification.
    /// </summary>
    private string classificationKey = "";
    /// <summary>
    /// The field key whose page was last classified and whether it permitted proactive replies;
    /// PageCheckPassed answers only for that same field.
    /// </summary>
    private (string Field, bool Passed)? lastPageCheck;
    private string websiteAnchor = "";
    private TimeSpan? websiteAnsweredAt;
    /// <summary>
    /// Count of answers that brought no anchor or an unchanged page; it indexes
    /// WebsiteRecheckDelays, and reaching the array's length pauses rechecks.
    /// </summary>
    private int websiteQuietAnswers;
    /// <summary>
    /// Fire moments on a generic website, pruned to the last minute by WebsiteRecheckWait.
    /// </summary>
    private readonly List<TimeSpan> websiteRequests = [];
    internal const int WebsiteRequestsPerMinute = 5;
    internal static readonly TimeSpan HandledLifetime = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan RecentScroll = TimeSpan.FromSeconds(1.5);
    private static readonly string Bullet = '•'.ToString();
    private static readonly string BlackCircle = '●'.ToString();
    /// <summary>
    /// The answered state of one surface, saved by StoreHandled and restored by VisitSurface or by
    /// the comment-box path of CheckReading.
    /// </summary>
    private sealed record HandledSurface(
        TimeSpan Seen,
        string Tail,
        string ReplyTarget,
        int Length,
        string ConversationKey,
        string Anchor,
        List<string> Lines,
        string AnsweredContext
    );
    /// <summary>
    /// Keyed by surface key or comment key; StoreHandled caps it at 40 entries by dropping the
    /// oldest Seen, and each surface visit drops entries older than HandledLifetime.
    /// </summary>
    private readonly Dictionary<string, HandledSurface> handledSurfaces = new(StringComparer.Ordinal);
    /// <summary>
    /// The scope is ApplicationId + "|" + BrowserHost; ChatOf only considers saved keys that start
    /// with the scope followed by "|".
    /// </summary>
    private string activeSurfaceKey = "", activeSurfaceScope = "";
    /// <summary>
    /// True when the surface was entered with an empty page URL, so its key comes from the window
    /// title.
    /// </summary>
    private bool activeSurfaceTitleBased;
    /// <summary>
    /// When the active surface was last answered; null keeps StoreHandled from saving it.
    /// </summary>
    private TimeSpan? activeHandledAt;
    /// <summary>
    /// Set when a surface's saved state was restored and nothing has changed since; any
    /// conversation state change clears it, and the handled branch uses it to withhold once.
    /// </summary>
    private string returnedHandledSurfaceKey;
    /// <summary>
    /// Raised by a surface switch, or by a lag that stays on the same key; Check turns it into
    /// StartSettleBurst on exactly one returned tick.
    /// </summary>
    private bool surfaceBurst;
    /// <summary>
    /// A snapshot of the departing chat's answered memory, taken when moving between two
    /// title-based surfaces of one scope; ApplyTitleCarry uses it at most once, within
    /// TitleCarryLifetime.
    /// </summary>
    private sealed record TitleCarry(
        TimeSpan At,
        string AnsweredContext,
        string Tail,
        string ReplyTarget,
        int Length,
        string Anchor,
        List<string> Lines,
        TimeSpan? HandledAt,
        string From
    );
    private TitleCarry titleCarry;
    /// <summary>
    /// Scopes in which a move between two real title-based surfaces was seen; only these take part
    /// in FollowTitleLag and in the left-chat branch of ApplyTitleCarry.
    /// </summary>
    private readonly HashSet<string> chatTitleScopes = new(StringComparer.Ordinal);
    /// <summary>
    /// A title key whose messages show another chat, and the surface key that stands in for it,
    /// either a saved chat or the title's provisional key.
    /// </summary>
    private string replacedTitleKey, replacedTitleTarget;
    /// <summary>
    /// A surface and its context held after a click outside the composer, with the moment before
    /// which reads still show the chat of the click.
    /// </summary>
    private (string Surface, string Context, TimeSpan? At)? clickHold;
    private bool clickHoldLeftField, clickHoldWithheld;
    // The provisional key's mark must be a character that Local memory's
    // ASCII-whitespace trim leaves in place, or a provisional chat's memory
    // row is stored under a key that matches no conversation.
    private static readonly string ProvisionalMark = '\u0001'.ToString();

    private string MemoryFieldKey(ProactiveReadings reading) =>
        MemoryFieldKey(reading.FieldKey, reading.FieldPlace);

    // Within one conversation the field is always one field: a field found
    // again at a new place that continues the watched one keeps its first key.
    private (string FieldKey, string Key, MemoryFieldPlace? Place)? watchedField;
    /// <summary>
    /// Example: ("a", p1) sets ("a", "a", p1) and returns "a"; then ("b", p2) where p2 continues p1
    /// stores ("a", "b", p2) and returns "a"; a later ("b", p3) matches the latest key and still
    /// returns "a". A key that neither matches nor continues starts a new watched field under its
    /// own key.
    /// </summary>
    internal string MemoryFieldKey(string fieldKey, MemoryFieldPlace? place)
    {
        if (watchedField is { } watched
            && (watched.Key == fieldKey
                || MemoryText.FieldContinues(watched.Place, place)))
        {
            watchedField = (watched.FieldKey, fieldKey, place);
            return watched.FieldKey;
        }
        watchedField = (fieldKey, fieldKey, place);
        return fieldKey;
    }
    /// <summary>
    /// Hooks into the memory store. Each is optional: a null hook makes its feed step return early
    /// or skip its call.
    /// </summary>
    internal System.Action<MemoryCapture> MemoryCapture { get; set; }
    internal System.Action<string, string, string, bool> MemoryDraft { get; set; }
    internal System.Action<string, string, string, bool, SendGesture> MemoryDraftWithGesture { get; set; }
    internal System.Action<string, string, bool, SendGesture> MemoryGone { get; set; }
    internal System.Func<string, bool> MemoryWantsWindowRead { get; set; }
    internal System.Action<string, string> MemoryMailSent { get; set; }
    internal System.Action<string> NoticeLines { get; set; }

    /// <summary>
    /// Lines go to NoticeLines when it is set, otherwise to development diagnostics under "memory".
    /// </summary>
    private void Notice(string line)
    {
        var sink = NoticeLines;
        if (sink is not null)
        {
            sink(line);
            return;
        }
        DevelopmentDiagnostics.NoticeLineFor("memory", line);
    }

    private static SendGesture GestureAt(ProactiveReadings reading)
    {
        // The moment the gesture can have happened: the reading's start, or
        // the earlier moment a gesture was held back at.
        var gestureAt = reading.ReadStartedAt ?? reading.Now;
        if (reading.GestureHeldBackAt is { } held && held < gestureAt)
        {
            gestureAt = held;
        }
        // The last gesture's time and the gesture moment are both passed in seconds to
        // SendWatcher.Gesture.
        var last = reading.LastGesture is { } g
            ? ((SendGesture, double)?)(g.Item1, g.Item2.TotalSeconds)
            : null;
        return SendWatcher.Gesture(last, gestureAt.TotalSeconds, 1.5);
    }

    /// <summary>
    /// Unlike MemoryFieldKey, this maps the watched field's latest key to its first key without
    /// updating watchedField.
    /// </summary>
    private string WatchedFieldKey(string fieldKey) =>
        watchedField is { } watched && watched.Key == fieldKey ? watched.FieldKey : fieldKey;

    /// <summary>
    /// The last non-empty draft handed to the store, with its memory field key and surface; cleared
    /// when the field leaves, the draft empties, memory turns off or the mail send is reported.
    /// </summary>
    private (string Key, string Surface, string Draft)? lastGivenDraft;

    // Whether the given draft came from this very field.
    internal bool GaveDraftFrom(string fieldKey) => lastGivenDraft is { Key: var gave }
        && gave == WatchedFieldKey(fieldKey);

    /// <summary>
    /// Reports that the field left its window; the reading is first re-keyed through any title lag
    /// so the report lands on the chat the store knows.
    /// </summary>
    internal void FeedGone(
        ProactiveReadings reading,
        string fieldKey,
        SendGesture? gesture = default
    )
    {
        reading = KeyedForMemory(reading);
        if (MemoryGone is null || reading.MemorySurfaceKey.Length == 0)
        { return; }
        // A field that left its window where memory learns nothing still owes
        // the draft its word: the draft is used up with no send.
        if (LearnsNothing(reading))
        {
            Notice("memory: the field left its window where memory learns nothing; its draft is used up with no send");
            gesture = SendGesture.None;
        }
        // True when a keystroke came after the last draft or gone feed, or when there was a
        // keystroke and no feed yet.
        var detached = reading.LastKeystrokeAt is { } keystroke
            && (lastDraftFeedAt is not { } given || keystroke > given);
        lastDraftFeedAt = reading.Now;
        // The draft is settled by this report, so a later FeedMailSent for it does nothing.
        lastGivenDraft = null;
        MemoryGone(
            WatchedFieldKey(fieldKey),
            reading.MemorySurfaceKey,
            detached,
            gesture ?? GestureAt(reading)
        );
    }

    /// <summary>
    /// Only the non-empty draft that came from this same field, through the watched key, is
    /// reported, and only once: clearing it makes a repeat call return early.
    /// </summary>
    internal void FeedMailSent(string fieldKey)
    {
        if (MemoryMailSent is null
            || lastGivenDraft is not { Key: var key, Draft.Length: > 0 } draft
            || key != WatchedFieldKey(fieldKey))
        { return; }
        lastGivenDraft = null;
        MemoryMailSent(draft.Surface, draft.Draft);
    }
    /// <summary>
    /// When the last draft or gone report was made, compared against the last keystroke to set the
    /// detached flag.
    /// </summary>
    private TimeSpan? lastDraftFeedAt;
    // A mail compose whose shortcut emptied its editor keeps the draft, so the
    // finished mail is read when its window leaves the screen.
    private bool mailDraftHeld;
    internal System.Func<string, bool> MemoryHasPendingSend { get; set; }
    internal System.Func<string, bool> MemoryWantsReread { get; set; }

    internal System.Func<bool> MemoryWantsRead { get; set; }

    internal System.Func<string, bool> MemoryReadDue { get; set; }
    internal System.Func<bool> MemoryTakesReads { get; set; }
    internal System.Func<string, bool> MemoryIsQuiet { get; set; }
    /// <summary>
    /// MemoryKnownLineKeys feeds the change judge the line keys the store already knows for a
    /// surface; MemoryLineKeys records the keys of the lines present at each website fire.
    /// </summary>
    internal System.Func<string, IReadOnlySet<string>> MemoryKnownLineKeys { get; set; }
    internal System.Action<string, IReadOnlyCollection<string>> MemoryLineKeys { get; set; }
    /// <summary>
    /// MemoryPageKind looks up a remembered page classification and MemorySetPageKind stores a new
    /// one; both are keyed by the page key built in WebsiteClassificationAllows.
    /// </summary>
    internal System.Func<string, Task<WebsiteSurfaceClassification>> MemoryPageKind { get; set; }
    internal System.Action<string, WebsiteSurfaceClassification> MemorySetPageKind { get; set; }

    // A draft is trimmed, and once more after the history above it is
    // removed: the cleaning can itself reveal where the draft ends.
    private static string DraftAboveHistory(ProactiveReadings reading, string trimmed) =>
        trimmed.Length > 0 && reading.MemoryDraftText is { } remove
            ? remove(trimmed).TrimmingWhitespacesAndNewlines()
            : trimmed;

    /// <summary>
    /// The draft path: gate on hooks and field, compute the detached flag, strip the byte-order
    /// mark, blank placeholders and auto-mentions, follow history-bearing bodies only in native
    /// mail, trim and remove history, remember a non-empty draft, then hand the draft to the store
    /// unless a mail draft is being held.
    /// </summary>
    private void FeedSendWatcher(ProactiveReadings reading)
    {
        if ((MemoryDraft is null && MemoryDraftWithGesture is null)
            || reading.MemorySurfaceKey.Length == 0
            || !reading.HasTextField
            || !reading.Suggestible
            || reading.IsDocumentApplication)
        { return; }
        var detached = reading.LastKeystrokeAt is { } keystroke
            && (lastDraftFeedAt is not { } given || keystroke > given);
        lastDraftFeedAt = reading.Now;
        // ParagraphSuggestionPolicy.ByteOrderMark is replaced with nothing so it never counts as
        // draft text.
        var body = CompletionAnchorPolicy.Replacing(
            reading.Value,
            ParagraphSuggestionPolicy.ByteOrderMark,
            ""
        );
        // The placeholder and the auto-inserted mention are no draft.
        if (reading.ValueIsPlaceholder || reading.DraftIsAutoMention?.Invoke(body) == true)
        { body = ""; }
        var memoryFieldKey = MemoryFieldKey(reading);
        // A body with history above its draft is only followed in a native
        // mail composer.
        if (reading.FormatsDocumentBody
            || reading.HasDraftAboveHistory?.Invoke(body) is not null)
        {
            if (!reading.NativeMailCompose) { return; }
        }
        // Same trimming as DraftAboveHistory: the history removal can leave new whitespace at the
        // draft's edges.
        var draft = body.TrimmingWhitespacesAndNewlines();
        if (draft.Length > 0 && reading.MemoryDraftText is { } remove)
        { draft = remove(draft).TrimmingWhitespacesAndNewlines(); }
        if (draft.Length > 0)
        {
            lastGivenDraft = (memoryFieldKey, reading.MemorySurfaceKey, draft);
        }
        // Example: in a native mail compose the send shortcut was pressed last and the editor now
        // reads empty, while the last given draft came from this field and surface; the empty
        // draft is then not passed on, so the store keeps the finished mail for when the window
        // leaves.
        var held = draft.Length == 0
            && reading.NativeMailCompose
            && reading.MailSendShortcutLast
            && lastGivenDraft is { } heldDraft
            && heldDraft.Key == memoryFieldKey
            && heldDraft.Surface == reading.MemorySurfaceKey;
        // The notice is written only on the read that enters the held state, not on every held
        // read.
        if (held && !mailDraftHeld)
        {
            Notice("memory: a mail compose emptied after its send shortcut keeps its draft for the close");
        }
        mailDraftHeld = held;
        if (held)
        {
            return;
        }
        // An empty draft in the same field forgets the given draft, so GaveDraftFrom and
        // FeedMailSent stop reporting it.
        if (draft.Length == 0 && lastGivenDraft is { } stale
            && stale.Key == memoryFieldKey)
        { lastGivenDraft = null; }
        // When both hooks are set, only the gesture-carrying one is called.
        if (MemoryDraftWithGesture is { } withGesture)
        {
            withGesture(
                memoryFieldKey,
                reading.MemorySurfaceKey,
                draft,
                detached,
                GestureAt(reading)
            );
            return;
        }
        MemoryDraft(memoryFieldKey, reading.MemorySurfaceKey, draft, detached);
    }

    // A surface the memory store wants re-read after its send.
    private bool ReadForGoneSend(ProactiveReadings reading) =>
        MemoryWantsWindowRead is not null
        && MayGiveLeftWindow(reading)
        && MemoryWantsWindowRead(reading.MemorySurfaceKey)
        && GiveLeftWindow(reading);

    // A capture of the window the field left, confirming the send.
    internal bool ReadLeftWindow(ProactiveReadings reading) =>
        MayGiveLeftWindow(reading) && GiveLeftWindow(reading);

    /// <summary>
    /// Memory may read a left window when the surface and window context are known, it is no
    /// generic website, and either proactive replies run in an enabled app or the memory-allowed
    /// hook answers true.
    /// </summary>
    private bool MayGiveLeftWindow(ProactiveReadings reading) =>
        MemoryCapture is not null
        && !reading.GenericWebsite
        && reading.MemorySurfaceKey.Length > 0
        && reading.WindowContext.Length > 0
        && (
            (reading.ReachableAnywhere && reading.ApplicationEnabled)
            || MemoryMayRead(reading)
        );

    /// <summary>
    /// Always returns true so it can close an &amp;&amp; chain in ReadForGoneSend and
    /// ReadLeftWindow.
    /// </summary>
    private bool GiveLeftWindow(ProactiveReadings reading)
    {
        Notice("memory: reading the window a field left on a send");
        MemoryCapture(
            NamedAsItsThread(reading, CaptureOf(reading, reading.WindowContext, null) with
            {
                ConfirmsSend = true,
            })
        );
        return true;
    }

    // Whatever was read of a surface with a chat name is kept, keyed by the
    // page address and the thread heading the reading showed.
    private void KeepNamedRead(ProactiveReadings reading, MemoryCapture capture)
    {
        if (reading.MemorySurfaceKey.Length == 0)
        {
            return;
        }
        var address = PageAddress(reading, capture);
        // A read without an address or a heading drops the surface's entry, so a later leaving
        // window can't borrow a name from an older page.
        if (address is not { Length: > 0 } || ThreadHeading(reading) is not { } heading)
        {
            namedReads.Remove(reading.MemorySurfaceKey);
            return;
        }
        namedReads[reading.MemorySurfaceKey] = (
            address,
            heading,
            capture.ChatName,
            ++namedReadOrder
        );
        // Only one entry is added per call, so dropping the lowest order once keeps the count at
        // NamedReadSurfaces.
        if (namedReads.Count > NamedReadSurfaces)
        {
            namedReads.Remove(
                namedReads.MinBy(entry => entry.Value.Order).Key
            );
        }
    }

    private MemoryCapture NamedAsItsThread(ProactiveReadings reading, MemoryCapture capture)
    {
        // A capture that already names its chat, or a surface with no named read, passes through
        // unchanged.
        if (HasName(capture.ChatName) || !namedReads.TryGetValue(
                reading.MemorySurfaceKey, out var named))
        {
            return capture;
        }
        // A leaving window names a thread only when the conversation it shows
        // is the one the surface last named — same address, same heading.
        if (PageAddress(reading, capture) == named.Address
            && ThreadHeading(reading) == named.Heading)
        {
            Notice("memory: the window read takes the chat name of its surface's last named read (same address and heading)");
            return capture with { ChatName = named.Chat };
        }
        Notice("memory: the window read takes no chat name: its page shows another address or heading than its surface's last named read");
        return capture;
    }

    /// <summary>
    /// The chat address from the capture wins over the page URL of the reading.
    /// </summary>
    private static string PageAddress(ProactiveReadings reading, MemoryCapture capture) =>
        capture.ChatAddress is { Length: > 0 } address ? address : reading.PageUrl;

    /// <summary>
    /// Null when there is no heading provider or it answers only whitespace, so an unnamed thread
    /// never matches a stored heading.
    /// </summary>
    private static string ThreadHeading(ProactiveReadings reading) =>
        reading.MemoryThreadHeading?.Invoke() is { } heading && HasName(heading)
            ? heading
            : null;

    private static bool HasName(string name) => (name ?? "").TrimmingWhitespacesAndNewlines().Length > 0;

    /// <summary>
    /// Feeds the draft outside Check with the same branches CheckReading takes: with proactive
    /// replies off, or in a disabled non-browser app, only when the store takes reads and memory is
    /// allowed; in an enabled app always; in a disabled browser app only while suggestions are held
    /// back and memory is allowed.
    /// </summary>
    internal void FeedDraft(ProactiveReadings reading)
    {
        reading = KeyedForMemory(reading);
        UseUpDraftWhereMemoryLearnsNothing(reading);
        if (!reading.ReachableAnywhere || (!reading.ApplicationEnabled && !reading.IsBrowser))
        {
            if (MemoryTakesReads?.Invoke() is true && MemoryMayRead(reading))
            {
                FeedSendWatcher(reading);
            }
            return;
        }
        if (reading.ApplicationEnabled)
        {
            FeedSendWatcher(reading);
            return;
        }
        if (MemoryMayRead(reading) && HoldsSuggestionsBack(reading))
        { FeedSendWatcher(reading); }
    }

    /// <summary>
    /// A missing hook makes both MemoryMayRead and LearnsNothing false: only an explicit answer
    /// counts.
    /// </summary>
    private static bool MemoryMayRead(ProactiveReadings reading) =>
        reading.MemoryAllowed?.Invoke() is true;

    private static bool LearnsNothing(ProactiveReadings reading) =>
        reading.MemoryAllowed?.Invoke() is false;

    // A draft given to the store is used up with no send when its app or
    // site turns off for memory.
    private void UseUpDraftWhereMemoryLearnsNothing(ProactiveReadings reading)
    {
        // Only the draft of this same field, by memory key, is used up, and only when memory
        // turned off for it.
        if (MemoryGone is null
            || lastGivenDraft is not { } draft
            || !LearnsNothing(reading)
            || draft.Key != MemoryFieldKey(reading))
        { return; }
        Notice("memory: the draft's app or site turned off for memory; the draft is used up with no send");
        lastGivenDraft = null;
        mailDraftHeld = false;
        MemoryGone(draft.Key, draft.Surface, false, SendGesture.None);
    }

    /// <summary>
    /// Returns the skip decision, or null when nothing holds suggestions back; a running request
    /// wins over a scroll within RecentScroll, which wins over a typing pause shorter than the
    /// reading's TypingQuiet.
    /// </summary>
    private static string HeldBack(ProactiveReadings reading)
    {
        if (reading.CompletionInFlight)
        {
            return "skip: completion request already running";
        }
        if (reading.SinceScroll < RecentScroll)
        {
            return "skip: recent scroll";
        }
        if (reading.SinceKeystroke < reading.TypingQuiet)
        {
            return "skip: waiting for typing pause";
        }
        return null;
    }

    private static bool HoldsSuggestionsBack(ProactiveReadings reading) =>
        HeldBack(reading) is not null;

    /// <summary>
    /// Returns a skip tick with no context, but still lets memory read the window this tick.
    /// </summary>
    private ProactiveTick WhileTyping(ProactiveReadings reading, string decision)
    {
        ReadForMemory(reading);
        return new ProactiveTick(decision, null, false, false, false);
    }

    /// <summary>
    /// A capture the store asked for again, sent whether or not a suggestion may show;
    /// LatestVisible is false only when the latest message must be visible and the view scrolled
    /// away from it.
    /// </summary>
    private void RereadHeld(ProactiveReadings reading)
    {
        if (reading.GenericWebsite || reading.MemorySurfaceKey.Length == 0
            || reading.WindowContext.Length == 0
            || MemoryWantsReread?.Invoke(reading.MemorySurfaceKey) is not true)
        {
            return;
        }
        MemoryCapture?.Invoke(CaptureOf(reading, reading.WindowContext, null) with
        {
            LatestVisible = !reading.RequireLatestMessageVisible || !reading.ScrolledAwayFromLatest,
        });
    }

    /// <summary>
    /// Composing a reply overrides the scroll position: only a scrolled-away view while not
    /// composing counts.
    /// </summary>
    private static bool CheckScrolledAway(ProactiveReadings reading) =>
        reading.RequireLatestMessageVisible && !reading.ComposingReply && reading.ScrolledAwayFromLatest;

    /// <summary>
    /// Gates run from cheapest to dearest. The pacing moment is stamped before the later gates, so
    /// a read rejected by them still starts a new four-second pause: a read at 10 s blocks 12 s,
    /// and 14 s may read.
    /// </summary>
    private void ReadForMemory(ProactiveReadings reading, bool feedsDraft = false)
    {
        // The draft rides this read.
        if (feedsDraft && MemoryTakesReads?.Invoke() is true
            && MemoryMayRead(reading))
        {
            FeedSendWatcher(reading);
        }
        if (MemoryCapture is null || MemoryWantsRead?.Invoke() is not true)
        {
            return;
        }
        // Four seconds of own pacing keeps a burst of keystrokes from walking
        // windows many times over.
        if (lastMemoryOwnRead is { } lastOwnRead
            && reading.Now - lastOwnRead < TimeSpan.FromSeconds(4))
        { return; }
        lastMemoryOwnRead = reading.Now;
        if (!reading.HasTextField || reading.MemorySurfaceKey.Length == 0)
        { return; }
        if (!reading.HasContextProvider || !reading.Suggestible || reading.IsDocumentApplication)
        { return; }
        if (!MemoryMayRead(reading))
        { return; }
        // A surface still measuring unchanged since its last store is rejected
        // without walking a window.
        if (MemoryReadDue?.Invoke(reading.MemorySurfaceKey) is false)
        { return; }
        // A capture without a window must at least name its chat.
        if (reading.WindowContext.Length == 0 && !NamesChat(reading.MemoryEvidence?.Invoke()))
        { return; }
        // LatestVisible is true unless the view is scrolled away while no reply is being composed.
        MemoryCapture(CaptureOf(reading, reading.WindowContext, null) with
        {
            LatestVisible = !reading.ScrolledAwayFromLatest || reading.ComposingReply,
        });
    }

    /// <summary>
    /// While a title lags its messages, the memory surface key is swapped for the lag's target;
    /// otherwise the reading is returned unchanged.
    /// </summary>
    private ProactiveReadings KeyedForMemory(ProactiveReadings reading) =>
        reading.MemorySurfaceKey is { Length: > 0 } keyed
        && SurfaceKeyFor(keyed) is var memoryKey && memoryKey != keyed
            ? reading with { MemorySurfaceKey = memoryKey }
            : reading;

    // Evidence names a chat by an address or a non-empty heading.
    private static bool NamesChat((string Address, string Heading, ChatKind? Kind)? evidence) =>
        evidence is { } named
            && (MemoryText.ChatAddress(named.Address) is not null
                || (named.Heading ?? "").TrimmingWhitespacesAndNewlines().Length > 0);

    /// <summary>
    /// Every capture is built here with the reading's identity, the given context and website
    /// surface kind, and the chat and person evidence; callers adjust flags with a with-expression.
    /// A capture that names its chat also updates namedReads.
    /// </summary>
    private MemoryCapture CaptureOf(
        ProactiveReadings reading,
        string context,
        string websiteSurface)
    {
        var evidence = reading.MemoryEvidence?.Invoke();
        var person = reading.MemoryPersonEvidence?.Invoke();
        var capture = new MemoryCapture(
            reading.MemorySurfaceKey,
            reading.ApplicationId,
            reading.ApplicationName,
            reading.BrowserHost,
            reading.IsBrowser,
            reading.HasProvider,
            reading.PageUrl,
            reading.WindowTitle,
            context,
            !reading.ScrolledAwayFromLatest,
            websiteSurface,
            false,
            evidence?.Item1,
            evidence?.Item2,
            evidence?.Item3,
            SuggestionEngine.SplitPublicCommentMarker(context).Item2 is not null,
            person?.Item1,
            person?.Item2 ?? false
        );
        if (HasName(capture.ChatName))
        {
            KeepNamedRead(reading, capture);
        }
        return capture;
    }

    /// <summary>
    /// Records the moment and ghost visibility for NoteAnswered and VisitSurface, then turns a
    /// pending surfaceBurst into StartSettleBurst on this tick only.
    /// </summary>
    public ProactiveTick Check(ProactiveReadings reading)
    {
        lastCheckAt = reading.Now;
        lastCheckGhostVisible = reading.GhostVisible;
        var tick = CheckReading(reading);
        if (!surfaceBurst)
        {
            return tick;
        }
        surfaceBurst = false;
        return tick with { StartSettleBurst = true };
    }

    private ProactiveTick CheckReading(ProactiveReadings reading)
    {
        // The unlagged key is kept for the quiet check at the end, which maps it through
        // SurfaceKeyFor itself.
        var rawSurfaceKey = reading.MemorySurfaceKey;
        reading = KeyedForMemory(reading);
        UseUpDraftWhereMemoryLearnsNothing(reading);
        // Decided before any gate so the ordinary capture further down can be skipped when this
        // read already captured the window.
        readForGoneSend = ReadForGoneSend(reading);
        // With proactive replies off, memory still reads the window and takes the draft.
        if (!reading.ReachableAnywhere)
        {
            ReadForMemory(reading, feedsDraft: true);
            return new ProactiveTick("skip: proactive drafts turned off", null, false, false, false);
        }
        if (!reading.ApplicationEnabled)
        {
            if (!reading.IsBrowser)
            {
                ReadForMemory(reading, feedsDraft: true);
            }
            else
            {
                // The draft rides the watcher alone — it never offers a
                // suggestion.
                if (HoldsSuggestionsBack(reading) && MemoryMayRead(reading))
                { FeedSendWatcher(reading); }
                ReadForMemory(reading);
            }
            return new ProactiveTick("skip: disabled app", null, false, false, false);
        }
        // The draft is fed before the pause gates so draft tracking continues while suggestions
        // are held back.
        FeedSendWatcher(reading);
        if (HeldBack(reading) is { } held)
        {
            ReadForMemory(reading);
            return new ProactiveTick(held, null, false, false, false);
        }
        if (!reading.HasTextField || !reading.Suggestible)
        {
            // A pending click hold learns that the field was left, so ReturnHeldAfterClick drops
            // it on its next call.
            if (clickHold is not null) { clickHoldLeftField = true; }
            return new ProactiveTick(reading.HasTextField ? "skip: utility field" : "skip: no focused element", null, false, false, false);
        }
        if (reading.IsDocumentApplication)
        { return new ProactiveTick("skip: document app uses completion instead", null, false, false, false); }

        var surfaceKey = reading.SurfaceKey;
        // A title still lagging its messages keeps the lag's surface.
        if (replacedTitleKey is { } replacedKey)
        {
            if (surfaceKey == replacedKey)
            {
                // The lagging title keeps resolving to the chat its messages show, or to its own
                // provisional key when no target is known.
                surfaceKey = replacedTitleTarget ?? ProvisionalKey(replacedKey);
            }
            else { EndTitleLag(); }
        }
        // Measured before VisitSurface replaces activeSurfaceKey.
        var surfaceChanged = activeSurfaceKey != surfaceKey;
        var surfaceScope = reading.ApplicationId + "|" + reading.BrowserHost;
        VisitSurface(
            surfaceKey,
            surfaceScope,
            reading.PageUrl.Length == 0,
            reading.Now
        );
        // A field switch on the same surface. A draft carries over only when the new field
        // continues the old one's place. With a visible suggestion over an empty draft, or a
        // just-restored surface, and an answered context on hand, the answered state is kept until
        // ConfirmFieldConversation checks it against the next context; otherwise the answered
        // state is reset.
        if (!surfaceChanged && lastFieldKey is not null && !string.Equals(lastFieldKey, reading.FieldKey, StringComparison.Ordinal))
        {
            var draft = mostRecentDraft.Length > 0
                && MemoryText.FieldContinues(lastFieldPlace, reading.FieldPlace)
                    ? mostRecentDraft
                    : "";
            if (fieldChangeCheck is null
                && ((reading.GhostVisible && lastDraftWasEmpty)
                    || returnedHandledSurfaceKey == activeSurfaceKey)
                // A field switch on a surface still carrying a saved context:
                // confirm the conversation against the next context read.
                && answeredContext.Length > 0 && lastContextTail.Length > 0)
            {
                fieldChangeCheck = answeredContext;
            }
            if (fieldChangeCheck is not null)
            {
                ResetFieldMemory();
            }
            else
            {
                KeepAnsweredComment(reading.GhostVisible);
                ResetConversationMemory();
            }
            if (draft.Length > 0)
            {
                mostRecentDraft = draft;
                lastDraftWasEmpty = false;
            }
        }
        lastFieldKey = reading.FieldKey;
        lastFieldPlace = reading.FieldPlace;
        RereadHeld(reading);
        // Generic websites key their conversation by surface; other surfaces by their title with
        // decorations and counts removed.
        var conversationKey = reading.GenericWebsite
            ? reading.SurfaceKey
            : ConversationKey(reading.WindowTitle);
        var draftAboveHistory = reading.FormatsDocumentBody
            || reading.HasDraftAboveHistory?.Invoke(lastCheckedValue) is not null;
        var conversationChanged = false;
        // The latch for a draft that stayed the same for three reads: it releases on a keystroke
        // after the last value read, a conversation change, or a draft that changed with no
        // keystroke; otherwise it counts on and skips before the full draft analysis.
        if (!draftAboveHistory && stableValueCount >= 3)
        {
            conversationChanged = ConversationChanged(lastValueConversationKey, conversationKey);
            var changedWithoutKeystroke = !SwiftText.CanonicallyEqual(
                DraftAboveHistory(
                    reading,
                    CompletionAnchorPolicy.Replacing(
                        reading.Value,
                        ParagraphSuggestionPolicy.ByteOrderMark,
                        ""
                    ).TrimmingWhitespacesAndNewlines()),
                lastCheckedValue);
            if ((reading.LastKeystrokeAt is { } keystroke && keystroke > lastValueReadAt)
                || conversationChanged
                || changedWithoutKeystroke)
            {
                if (changedWithoutKeystroke)
                { DecisionLogged?.Invoke("latch: the draft changed with no keystroke"); }
                stableValueCount = 0;
                lastCheckedValue = "";
            }
            else
            {
                stableValueCount++;
                return WhileTyping(reading, "skip: draft unchanged and not empty");
            }
        }
        var valueBase = CompletionAnchorPolicy.Replacing(
            reading.Value,
            ParagraphSuggestionPolicy.ByteOrderMark,
            ""
        );
        // An empty conversation key does not overwrite the one the latch compares against.
        lastValueReadAt = reading.Now;
        if (conversationKey.Length > 0) { lastValueConversationKey = conversationKey; }

        var valueIsNoDraft = reading.ValueIsPlaceholder
            || reading.DraftIsAutoMention?.Invoke(valueBase) == true;
        if (valueIsNoDraft)
        { valueBase = ""; }
        var trimmedValue = DraftAboveHistory(
            reading,
            valueBase.TrimmingWhitespacesAndNewlines()
        );
        var hasDraftAboveHistory = reading.FormatsDocumentBody
            || reading.HasDraftAboveHistory?.Invoke(valueBase) is not null;
        // Example: "hi" read first sets the value and a count of 1 and skips as a non-empty draft;
        // the same "hi" next time raises the count to 2 and skips as unchanged; a different or
        // empty draft restarts the count at 1 or 0.
        if (!hasDraftAboveHistory
            && !valueIsNoDraft
            && trimmedValue.Length > 0
            && SwiftText.CanonicallyEqual(trimmedValue, lastCheckedValue))
        {
            stableValueCount++;
            if (stableValueCount >= 2)
            {
                return WhileTyping(reading, "skip: draft unchanged and not empty");
            }
        }
        else
        {
            lastCheckedValue = valueIsNoDraft ? "" : trimmedValue;
            stableValueCount = valueIsNoDraft || trimmedValue.Length == 0 ? 0 : 1;
        }

        // With a history-bearing body the provider's answer decides, empty meaning it reported
        // false; when it gives no answer, or there is no history, empty means the trimmed draft is
        // empty.
        var emptyValue = valueIsNoDraft
            || (hasDraftAboveHistory
                && reading.HasDraftAboveHistory?.Invoke(valueBase) is { } aboveHistory
                    ? !aboveHistory
                    : trimmedValue.Length == 0);
        if (emptyValue
            && reading.RequiresConfirmedEmptyDraft && !EmptyDraftIsGenuine(reading.ConfirmationValue))
        {
            // The platform's empty draft read may lag what the composer still
            // holds after a send that has not committed yet.
            return new ProactiveTick("skip: empty draft read contradicted by the composer's own subtree", null, false, false, false);
        }
        // No request ever fires while a draft is present.
        if (!emptyValue)
        {
            if (reading.GenericWebsite)
            {
                mostRecentDraft = trimmedValue;
            }
            lastDraftWasEmpty = false;
            return WhileTyping(reading, "skip: draft not empty");
        }
        // The first empty read after a draft: clearing the answered tail makes the current
        // conversation count as a new last message, and on generic websites the draft is handed to
        // WebsiteAuthorship for the host before rechecks restart.
        if (!lastDraftWasEmpty)
        {
            lastDraftWasEmpty = true;
            if (reading.GenericWebsite)
            {
                WebsiteAuthorship.Shared.Remember(mostRecentDraft, reading.BrowserHost);
                mostRecentDraft = "";
                ResetWebsiteRechecks();
            }
            lastContextTail = "";
            ResetRetries();
        }

        if (reading.SuppressesProactive?.Invoke(valueBase) == true)
        { return new ProactiveTick("skip: not a reply to a thread", null, false, false, false); }

        var scrolledAwayFromLatest = CheckScrolledAway(reading);
        // A visible suggestion is dropped when the view leaves the latest message; without one the
        // tick only skips.
        switch (ScrollGate(
                reading.RequireLatestMessageVisible,
                scrolledAwayFromLatest,
                reading.GhostVisible))
        {
            case ProactiveScrollGate.Skip:
                ReadForMemory(reading);
                return new ProactiveTick("skip: scrolled away from latest message", null, false, false, false);
            case ProactiveScrollGate.DropVisibleSuggestion:
                ReadForMemory(reading);
                return new ProactiveTick("drop: scrolled away from latest message", null, true, false, false);
        }

        // Markers are split off in order, public comment, group, reply target, and what remains,
        // trimmed, is the context.
        var windowContext = reading.WindowContext;
        var (contextBeforeId, noticedInsertion) =
            SuggestionEngine.SplitPublicCommentMarker(windowContext);
        var (contextBeforeGroup, _) = SuggestionEngine.SplitGroupMarker(contextBeforeId);
        var (contextBeforeTarget, replyTarget0) =
            SuggestionEngine.SplitReplyTarget(contextBeforeGroup);
        var replyTarget = replyTarget0 ?? "";
        var context = contextBeforeTarget.TrimmingWhitespacesAndNewlines();
        // Starting the settle guard here means the first non-empty context after an empty one must
        // be read twice before firing.
        if (context.Length == 0)
        {
            BeginSettle();
            return new ProactiveTick("skip: extracted context is empty", null, false, false, false);
        }
        if (reading.HasContextProvider)
        {
            // A provider's context must parse as messages; the inspection is told whether a public
            // comment marker was absent.
            switch (ContextGrammar.Inspect(context, noticedInsertion is null))
            {
                case ContextGrammar.Eligibility.Message:
                    break;
                case ContextGrammar.Eligibility.Invalid invalid:
                    return Unanswerable("skip: " + invalid.Reason, reading.GhostVisible);
                default:
                    return Unanswerable("skip: provider did not identify message boundaries", reading.GhostVisible);
            }
        }
        // A website surface with a send waiting in the store is captured as confirming that send.
        if (reading.GenericWebsite
            && reading.MemorySurfaceKey.Length > 0
            && MemoryHasPendingSend?.Invoke(reading.MemorySurfaceKey) is true)
        {
            MemoryCapture?.Invoke(CaptureOf(reading, windowContext, null) with
            {
                ConfirmsSend = true,
                LatestVisible = !scrolledAwayFromLatest,
            });
        }
        var contextLength = SwiftText.Count(context);
        // The minimum length applies only to contexts with no provider.
        if (!reading.HasContextProvider && contextLength < reading.MinimumContextCharacters)
        {
            return new ProactiveTick($"skip: context too short chars={contextLength}", null, false, false, false);
        }
        // Skipped when ReadForGoneSend already captured this window for a pending send.
        if (!reading.GenericWebsite && reading.MemorySurfaceKey.Length > 0 && !readForGoneSend)
        {
            MemoryCapture?.Invoke(CaptureOf(reading, windowContext, null) with
            {
                LatestVisible = !scrolledAwayFromLatest,
            });
        }

        // Measured before title carry and lag logic can move the active surface.
        var clickHeldHere = ReturnHeldAfterClick(reading.SurfaceKey, windowContext, reading.ReadStartedAt);
        ApplyTitleCarry(windowContext, reading.Now);
        ConfirmFieldConversation(windowContext, reading.GhostVisible);
        var conversationReplaced = false;
        // A title or latch conversation change resets the answered state unless the context still
        // shows the answered conversation, and always starts settling.
        if (ConversationChanged(lastConversationKey, conversationKey) || conversationChanged)
        {
            if (!SameConversation(answeredContext, windowContext))
            {
                KeepAnsweredComment(reading.GhostVisible);
                ResetConversationMemory();
                lastRequestedWebsiteLines = null;
            }
            BeginSettle();
            conversationReplaced = true;
        }
        if (conversationKey.Length > 0)
        {
            lastConversationKey = conversationKey;
        }
        // Only title-based, non-website surfaces can have messages that run ahead of their title.
        if (reading.PageUrl.Length == 0 && !reading.GenericWebsite)
        {
            FollowTitleLag(windowContext, reading.Now);
        }
        // A comment box showing another conversation than the answered one: the answered comment
        // is saved under its own key, and the box's own saved state is restored when no suggestion
        // shows and it is under HandledLifetime old.
        if (noticedInsertion is not null && !SameConversation(answeredContext, windowContext))
        {
            var keptCommentAnswer = KeepAnsweredComment(reading.GhostVisible);
            if (!reading.GhostVisible
                && handledSurfaces.Remove(
                    SuspendedProactiveReplies<string>.CommentKey(activeSurfaceKey, windowContext),
                    out var comment)
                && reading.Now - comment.Seen <= HandledLifetime)
            {
                ResetAnsweredConversation();
                lastContextTail = comment.Tail;
                lastReplyTarget = comment.ReplyTarget;
                lastContextLength = comment.Length;
                websiteAnchor = comment.Anchor;
                lastRequestedWebsiteLines = comment.Lines;
                answeredContext = comment.AnsweredContext;
                activeHandledAt = comment.Seen;
                returnedHandledSurfaceKey = activeSurfaceKey;
                DecisionLogged?.Invoke("comment box of a conversation answered before: its own state");
            }
            else if (keptCommentAnswer)
            {
                ResetAnsweredConversation();
                DecisionLogged?.Invoke("another comment conversation on the page: the one left keeps its state");
            }
        }
        // Websites use a fingerprint of the whole observation; other surfaces their last non-empty
        // line.
        var contextTail = reading.GenericWebsite
            ? GenericWebsiteObservation.Fingerprint(windowContext)
            : TailOf(context);
        // Example: answered at 1000 characters, a live 1350 with every answered line still in
        // order and more after counts as grown; 1250 does not.
        var conversationGrew = !reading.GenericWebsite
            && contextLength > lastContextLength + 300
            && ConversationGrew(answeredContext, windowContext);
        // Any change of reply target counts, including being cleared.
        var reachedReplyTarget = !SwiftText.CanonicallyEqual(replyTarget, lastReplyTarget);
        var newWebsiteLines = reading.GenericWebsite
            ? GenericWebsiteObservation.NewLines(contextTail, lastContextTail)
            : 0;
        var newLastMessage = reading.GenericWebsite
            ? newWebsiteLines > 0
            : !SwiftText.CanonicallyEqual(contextTail, lastContextTail);
        var conversationStateChanged = newLastMessage || conversationGrew || reachedReplyTarget;
        if (conversationStateChanged) { returnedHandledSurfaceKey = null; }
        // True when a non-website conversation changed under a visible suggestion; the flag rides
        // on the settling, retry-wait, handled, quiet and fire ticks below.
        var clickHoldUpdatedMemory = !reading.GenericWebsite
            && conversationStateChanged
            && reading.GhostVisible;
        if (settleGuardActive
            && conversationStateChanged
            && reading.RequiresSettleConfirmation)
        {
            // Example: after a switch, tail "x" is not confirmed against nothing, so it is
            // awaited; a second read of "x" confirms and lifts the guard, while "y" becomes the
            // new awaited tail.
            if (!SettleConfirmed(contextTail, settleAwaitTail))
            {
                settleAwaitTail = contextTail;
                return new ProactiveTick(
                    "settling: awaiting stable context",
                    null,
                    clickHoldUpdatedMemory,
                    conversationReplaced,
                    false);
            }
            settleGuardActive = false;
            settleAwaitTail = null;
        }

        if (reading.GenericWebsite)
        {
            // The rate and recheck limits apply only after a change; five or more new lines count
            // as the conversation having loaded.
            if (conversationStateChanged
                && WebsiteRecheckWait(
                    reading.Now,
                    conversationLoaded: newWebsiteLines >= 5)
                is { } recheckHolding)
            {
                return new ProactiveTick(recheckHolding, null, false, false, false);
            }
            if (!WebsiteClassificationAllows(windowContext, reading.SurfaceKey, reading.Now,
                    reading.PageUrl, reading.FieldKey))
            {
                string decision = "wait: local website classification or ineligible surface";
                string classificationCause = null;
                // A suggestion is dropped only when a finished classification did not permit
                // replies and one is showing.
                var dropsSuggestion = classificationFinished
                    && classificationResult?.PermitsProactive != true
                    && reading.GhostVisible;
                return new ProactiveTick(decision, classificationCause, dropsSuggestion, false, false);
            }
            if (reading.MemorySurfaceKey.Length > 0)
            {
                MemoryCapture?.Invoke(CaptureOf(reading, windowContext, classificationResult?.Kind) with
                {
                    LatestVisible = !CheckScrolledAway(reading),
                });
            }
            if (classificationResult?.Kind == "chat_conversation"
                && GenericWebsiteObservation.ShowsOnlyUsersSide(windowContext))
            {
                return new ProactiveTick("skip: the chat shows messages on the user's side only", null,
                    reading.GhostVisible, false, false);
            }
            // After the classification passed, a changed page must still be judged to contain
            // something new a person wrote.
            if (conversationStateChanged
                && WebsiteChangeBlock(windowContext, contextTail, reading.Now) is { } changeHolding)
            {
                return new ProactiveTick(changeHolding, null, false, false, false);
            }
        }
        string ownDecision;
        // Precedence: new last message, then reply target, then growth, then a due retry; with
        // none of these the conversation is already handled.
        if (newLastMessage)
        {
            ownDecision = "new last message";
            lastContextTail = contextTail;
            lastReplyTarget = replyTarget;
            ResetRetries();
        }
        else if (reachedReplyTarget)
        {
            ownDecision = replyTarget.Length == 0 ? "reply target cleared" : "new reply target";
            lastReplyTarget = replyTarget;
            ResetRetries();
        }
        else if (conversationGrew)
        {
            ownDecision = "context grew";
            lastReplyTarget = replyTarget;
            ResetRetries();
        }
        else if (retryAt is { } retryUntil)
        {
            if (reading.Now < retryUntil)
            {
                return new ProactiveTick(
                    "skip: waiting for " + retryReason + " retry",
                    null,
                    clickHoldUpdatedMemory,
                    conversationReplaced,
                    false
                );
            }
            // Example: "local privacy retry 1/2". The retry count stays, so a further failure
            // schedules the next step.
            ownDecision = retryReason + " retry " + retryCount + "/" + MaximumRetries;
            retryAt = null;
        }
        else
        {
            // Back on a restored surface with no click hold, the tick is marked withheld once and
            // the restored key is cleared; under a click hold the key stays and the hold is logged
            // once.
            var withheld = returnedHandledSurfaceKey == activeSurfaceKey && !clickHeldHere;
            if (withheld) { returnedHandledSurfaceKey = null; }
            else if (clickHeldHere && returnedHandledSurfaceKey == activeSurfaceKey)
            {
                NoteReturnWithheld();
            }
            return new ProactiveTick(
                "skip: same conversation already handled",
                null,
                clickHoldUpdatedMemory,
                conversationReplaced,
                withheld
            );
        }
        // The store's quiet flag is asked under the unlagged key mapped through SurfaceKeyFor.
        if (MemoryIsQuiet?.Invoke(SurfaceKeyFor(rawSurfaceKey)) is true)
        {
            return new ProactiveTick(
                "skip: replies paused in this conversation (Local memory)",
                null,
                clickHoldUpdatedMemory,
                conversationReplaced,
                false
            );
        }
        // The fired context becomes the answered state, so the same context reads as handled next
        // tick.
        lastContextLength = contextLength;
        answeredContext = windowContext;
        lostConversations.Remove(activeSurfaceKey);
        activeHandledAt = reading.Now;
        if (reading.GenericWebsite)
        {
            // A website fire counts toward the per-minute limit and records the page's content
            // lines, for the change judge and as line keys for the store.
            websiteRequests.Add(reading.Now);
            lastRequestedWebsiteLines = WebsiteChange.ContentLines(windowContext);
            MemoryLineKeys?.Invoke(
                activeSurfaceKey,
                lastRequestedWebsiteLines.Select(WebsiteChange.Key).ToList());
        }
        return new ProactiveTick(
            $"fire: {ownDecision}, contextChars={contextLength}",
            windowContext,
            clickHoldUpdatedMemory,
            conversationReplaced,
            false
        );
    }

    /// <summary>
    /// A restored handled surface keeps its tail; otherwise the tail is cleared so the next
    /// answerable context fires. Settling starts either way, and a visible suggestion is dropped.
    /// </summary>
    private ProactiveTick Unanswerable(string decision, bool ghostVisible)
    {
        if (returnedHandledSurfaceKey != activeSurfaceKey)
        {
            lastContextTail = "";
            ResetRetries();
        }
        BeginSettle();
        return new ProactiveTick(decision, null, ghostVisible, false, false);
    }

    /// <summary>
    /// Forgets the active surface's saved state as well, then clears everything for a fresh
    /// surface.
    /// </summary>
    public void ResetContext()
    {
        CancelWebsiteClassification();
        lastRequestedWebsiteLines = null;
        handledSurfaces.Remove(activeSurfaceKey);
        activeSurfaceKey = "";
        activeHandledAt = null;
        titleCarry = null;
        websiteRequests.Clear();
        ResetConversationMemory();
        lastFieldKey = null;
        settleGuardActive = false;
        settleAwaitTail = null;
        lastConversationKey = "";
        EndTitleLag();
    }

    // A conversation that ended: forget its handled state before the reset.
    public void ResetContext(string leavingSurfaceKey)
    {
        ForgetHandledConversation(leavingSurfaceKey);
        ResetContext();
    }

    // A reply that reached the field: the chat is handled and the draft
    // state restarts.
    public void NoteAnswered(
        string context,
        string fieldKey,
        string windowTitle,
        TimeSpan? at = default
    )
    {
        // A context with no body is no answer and changes nothing.
        var (body, replyTarget) = ConversationOf(context);
        if (body.Length == 0)
        {
            return;
        }
        // When the answer went to a comment box, a different answered conversation is first saved
        // under its own comment key, then this comment's saved entry is dropped so the live state
        // owns it.
        var comment = SuspendedProactiveReplies<string>.CommentKey(activeSurfaceKey, context);
        if (comment is not null)
        {
            if (!SameConversation(answeredContext, context))
            {
                KeepAnsweredComment(false);
            }
            handledSurfaces.Remove(comment);
        }
        lastFieldKey = fieldKey;
        var key = ConversationKey(windowTitle);
        if (key.Length > 0)
        {
            lastConversationKey = key;
        }
        lastContextTail = TailOf(body);
        lastReplyTarget = replyTarget;
        lastContextLength = SwiftText.Count(body);
        answeredContext = context;
        // Callers without a clock reuse the last check's moment.
        activeHandledAt = at ?? lastCheckAt;
        fieldChangeCheck = null;
        ResetRetries();
        lastCheckedValue = "";
        stableValueCount = 0;
        lastDraftWasEmpty = true;
    }

    // The messages most recently lost from view under a title.
    private (string Context, TimeSpan At)? lastLostReply;
    private readonly Dictionary<string, (string Context, TimeSpan At)> lostConversations =
        new(StringComparer.Ordinal);

    public static readonly TimeSpan LostReplyWindow = TimeSpan.FromSeconds(10);

    // False for a repeated call about the same messages within the window.
    public bool ForgetLostReply(string context, TimeSpan now, string surfaceKey = null)
    {
        // Example: the same conversation reported again 4 s later returns false and does nothing;
        // after 10 s, or for other messages, it is kept and handled again.
        if (lastLostReply is { } recent && now - recent.At < LostReplyWindow
            && SameConversation(recent.Context, context))
        { return false; }
        lastLostReply = (context, now);
        KeepLostConversation(
            surfaceKey is { Length: > 0 } named ? named : activeSurfaceKey,
            context,
            now
        );
        // Another surface only loses its own handled state; the active or unnamed surface resets
        // the whole context.
        if (surfaceKey is { Length: > 0 } key && key != activeSurfaceKey)
        { ForgetHandledConversation(key); }
        else
        {
            ResetContext();
        }
        return true;
    }

    private void KeepLostConversation(string surfaceKey, string context, TimeSpan now)
    {
        if (surfaceKey.Length == 0 || ConversationOf(context).Body.Length == 0)
        { return; }
        // Entries older than WebsiteAuthorship.Ttl are pruned on each store.
        foreach (var stale in lostConversations
            .Where(p => now - p.Value.At > WebsiteAuthorship.Ttl)
            .Select(p => p.Key).ToArray())
        { lostConversations.Remove(stale); }
        lostConversations[surfaceKey] = (context, now);
    }

    /// <summary>
    /// The answered context wins; the lost one is only a fallback when nothing is answered.
    /// </summary>
    internal static string TitleLagBaseline(string answered, string lost) =>
        answered.Length > 0 ? answered : lost ?? "";

    public void BeginSettle()
    {
        settleGuardActive = true;
        // Clearing the awaited tail means the next changed read is recorded, not yet confirmed.
        settleAwaitTail = null;
    }

    public void EndSettle() => settleGuardActive = false;

    public string MarkRetryResult(CompletionResult result, TimeSpan now) =>
        MarkRetryResult(
            result.IsEmpty,
            result.RetryableLocalFailure,
            now,
            result.RetryableServerFailure
        );

    /// <summary>
    /// A pending retry is always cancelled first, so a success or non-retryable failure leaves
    /// none. A local failure schedules the retry under "local privacy", a server failure under its
    /// name; the delay grows by 1.5 s a step and is formatted invariantly, "1.5" then "3.0".
    /// </summary>
    public string MarkRetryResult(
        bool isEmpty,
        bool retryableLocalFailure,
        TimeSpan now,
        ServerFailure serverFailure = null)
    {
        retryAt = null;
        if (!isEmpty || (!retryableLocalFailure && serverFailure is null))
        {
            return null;
        }
        var reason = retryableLocalFailure
            ? "local privacy failure"
            : "server failure (" + serverFailure.Name + ")";
        if (retryCount >= MaximumRetries)
        { return reason + ": retry limit reached"; }
        retryCount++;
        retryReason = retryableLocalFailure ? "local privacy" : reason;
        var delay = 1.5 * retryCount;
        retryAt = now + TimeSpan.FromSeconds(delay);
        return reason + ": retry " + retryCount + "/" + MaximumRetries
            + " in " + delay.ToString("0.0##", CultureInfo.InvariantCulture) + "s";
    }

    /// <summary>
    /// Field memory is the draft and latch state of one field; the answered conversation is what
    /// was replied to. A conversation reset clears both.
    /// </summary>
    private void ResetConversationMemory()
    {
        ResetFieldMemory();
        ResetAnsweredConversation();
    }

    private void ResetFieldMemory()
    {
        mostRecentDraft = "";
        CancelWebsiteClassification();
        lastCheckedValue = "";
        stableValueCount = 0;
        lastDraftWasEmpty = true;
    }

    private void ResetAnsweredConversation()
    {
        returnedHandledSurfaceKey = null;
        lastContextTail = "";
        lastReplyTarget = "";
        lastContextLength = 0;
        answeredContext = "";
        websiteAnchor = "";
        ResetWebsiteRechecks();
        ResetRetries();
        fieldChangeCheck = null;
    }

    // The answered conversation saved at a field switch, confirmed against
    // the next context read.
    private string fieldChangeCheck;

    /// <summary>
    /// One-shot: the saved expectation is cleared whether or not the conversation continues.
    /// </summary>
    private void ConfirmFieldConversation(string context, bool ghostVisible)
    {
        if (fieldChangeCheck is not { } expected)
        { return; }
        fieldChangeCheck = null;
        if (AnsweredConversationContinues(expected, context))
        { return; }
        KeepAnsweredComment(ghostVisible);
        ResetAnsweredConversation();
    }

    // A website observation continues while its focus line stays the same.
    internal static bool AnsweredConversationContinues(string answered, string live)
    {
        // The "WEBSITE_OBSERVATION\n" prefix marks website observations; other contexts must be
        // the same conversation.
        if (!answered.StartsWith("WEBSITE_OBSERVATION\n", StringComparison.Ordinal))
        { return SameConversation(answered, live); }
        return GenericWebsiteObservation.FocusLine(answered) == GenericWebsiteObservation.FocusLine(live);
    }

    private void ResetRetries()
    {
        retryCount = 0;
        retryAt = null;
    }

    // The conversation a window title names, without decorations and unread
    // counts.
    public static string ConversationKey(string windowTitle)
    {
        if (windowTitle is null)
        { return ""; }
        var title = windowTitle.TrimmingWhitespacesAndNewlines();
        if (title.Length == 0)
        { return ""; }
        // A title's leading marker may be a decoration; the conversation does
        // not change.
        while (SwiftText.First(title) is { } first
            && (first == Bullet || first == BlackCircle || first == "*"
                || (first == "!" && SecondIsWhiteSpace(title))))
        { title = SwiftText.TrimmingWhitespaces(SwiftText.DroppingFirst(title, 1)); }
        // A leading bracketed count.
        var chars = SwiftText.Characters(title);
        // Example: "(12) Alice" becomes "Alice"; "() Alice" stays, since at least one digit must
        // sit between the brackets.
        if (chars.Length > 0 && chars[0] == "("
            && Array.IndexOf(chars, ")") is var close and > 1
            && chars[1..close].All(SwiftText.IsNumber))
        { title = SwiftText.TrimmingWhitespaces(string.Concat(chars[(close + 1)..])); }
        // A trailing unread count.
        if (UnreadCount(title, " – (") is { } spaced)
        { title = spaced; }
        else if (title.StartsWith("Signal (", StringComparison.Ordinal)
            && UnreadCount(title, " (") is "Signal")
        { title = "Signal"; }
        return TitleWithoutUnreadCount(title);
    }

    // The part before a trailing decimal count in brackets; the last
    // occurrence of the opening wins.
    private static string UnreadCount(string title, string opening)
    {
        // The opening must not start the title and the bracket must hold only digits: "Alice –
        // (4)" gives "Alice", "Alice – (x4)" gives null.
        if (title.LastIndexOf(opening, StringComparison.Ordinal) is var open and > 0
            && title.EndsWith(')')
            && SwiftText.Characters(title[(open + opening.Length)..^1]) is { Length: > 0 } digits
            && digits.All(SwiftText.IsNumber))
        { return SwiftText.TrimmingWhitespaces(title[..open]); }
        return null;
    }

    /// <summary>
    /// The first character's length is taken first, so a multi-unit first character is stepped over
    /// whole before its follower is tested.
    /// </summary>
    private static bool SecondIsWhiteSpace(string value) =>
        SwiftText.CharacterLength(value, 0) is var length && length < value.Length
        && Rune.IsWhiteSpace(Rune.GetRuneAt(value, length));

    // Slack window titles name the unread count in segments before their
    // brand: only those directly before the brand segment are dropped.
    internal static string TitleWithoutUnreadCount(string title)
    {
        // Example: "general - Acme - 3 new items - Slack" drops "3 new items"; the loop stops once
        // fewer than three segments stand before the brand.
        var parts = title.Split(" - ").ToList();
        for (var brand = parts.FindLastIndex(IsSlackBrand);
            brand >= 3 && IsUnreadCount(parts[brand - 1]);
            brand--)
        {
            parts.RemoveAt(brand - 1);
        }
        return string.Join(" - ", parts);
    }

    private static bool IsSlackBrand(string part) =>
        SwiftText.CanonicallyEqual(SwiftText.Lowercased(part), "slack")
        || SwiftText.HasPrefix(part, "Slack — ");

    // A segment with a word and a number standing on its own.
    private static bool IsUnreadCount(string segment)
    {
        Rune? previous = null;
        var hasLetter = false;
        var hasNumber = false;
        foreach (var rune in segment.EnumerateRunes())
        {
            var category = Rune.GetUnicodeCategory(rune);
            // Categories up to OtherLetter are the letter categories. A digit counts only at the
            // start or after whitespace, so "3 new" is a count and "v2 notes" is not.
            if (category <= UnicodeCategory.OtherLetter)
            {
                hasLetter = true;
            }
            else if (category == UnicodeCategory.DecimalDigitNumber
                && (previous is not { } before || Rune.IsWhiteSpace(before)))
            {
                hasNumber = true;
            }
            previous = rune;
        }
        return hasLetter & hasNumber;
    }

    /// <summary>
    /// An empty key on either side never counts as a change.
    /// </summary>
    public static bool ConversationChanged(string previous, string current) =>
        current.Length > 0 && previous.Length > 0 && !SwiftText.CanonicallyEqual(current, previous);

    public static ProactiveResultStale ResultStale(
        string requestContext,
        string liveContext,
        string windowTitleAtFire,
        string liveWindowTitle)
    {
        // A conversation that advanced wins; otherwise a live context with a last message line is
        // never stale, and only an empty one falls back to comparing title keys.
        if (SuggestionEngine.ConversationAdvanced(requestContext, liveContext))
        { return ProactiveResultStale.ConversationAdvanced; }
        if (SuggestionEngine.LastMessageLine(liveContext).Length > 0)
        { return ProactiveResultStale.No; }
        return ConversationChanged(ConversationKey(windowTitleAtFire), ConversationKey(liveWindowTitle))
            ? ProactiveResultStale.ChatSwitched
            : ProactiveResultStale.No;
    }

    public static bool SameConversation(string context, string otherContext)
    {
        var (body, reply) = ConversationOf(context);
        var (otherBody, otherReply) = ConversationOf(otherContext);
        // An empty body never matches, not even itself.
        return body.Length > 0
            && SwiftText.CanonicallyEqual(body, otherBody)
            && SwiftText.CanonicallyEqual(reply, otherReply);
    }

    // The live messages no longer contain the answered last message, nor
    // half of the answered messages.
    public static bool ConversationReplaced(string answered, string live)
    {
        if (answered.StartsWith("WEBSITE_OBSERVATION\n", StringComparison.Ordinal)
            || live.StartsWith("WEBSITE_OBSERVATION\n", StringComparison.Ordinal))
        { return false; }
        var answeredLines = MessageLines(answered);
        var liveLines = MessageLines(live).Select(SwiftText.Canonical).ToHashSet(StringComparer.Ordinal);
        // Example: answered A, B, C, D and live A, X, Y: D is gone and one of four lines survives,
        // 1 × 2 < 4, so replaced; live A, B, X keeps two, 2 × 2 is not below 4.
        if (answeredLines.Count < 2 || liveLines.Count == 0
            || liveLines.Contains(SwiftText.Canonical(answeredLines[^1])))
        { return false; }
        return answeredLines.Count(line => liveLines.Contains(SwiftText.Canonical(line))) * 2
            < answeredLines.Count;
    }

    // The live messages show another chat: replaced, or matching a saved
    // conversation of another chat while not grown from the answered one.
    public static bool ReadShowsAnotherChat(
        string answered,
        string live,
        IReadOnlyList<string> stored)
    {
        if (ConversationReplaced(answered, live))
        { return true; }
        return !answered.StartsWith("WEBSITE_OBSERVATION\n", StringComparison.Ordinal)
            && !live.StartsWith("WEBSITE_OBSERVATION\n", StringComparison.Ordinal)
            && MessageLines(live).Count > 0
            && MessageLines(answered).Count > 0
            && !SameConversation(answered, live)
            && !ConversationGrew(answered, live)
            && stored.Any(conversation => SameConversation(conversation, live));
    }

    // Same conversation with more messages added after the recorded ones:
    // every recorded message line still present, in order.
    public static bool ConversationGrew(string answered, string live)
    {
        // Example: recorded A, B and live A, X, B, C grew; live A, B did not, since nothing
        // follows the last match. Nothing recorded always counts as grown.
        var recorded = MessageLines(answered);
        if (recorded.Count == 0)
        { return true; }
        var current = MessageLines(live);
        int matched = 0, lastMatch = -1;
        for (int i = 0; i < current.Count && matched < recorded.Count; i++)
        {
            if (SwiftText.CanonicallyEqual(current[i], recorded[matched]))
            {
                matched++;
                lastMatch = i;
            }
        }
        return matched == recorded.Count && lastMatch < current.Count - 1;
    }

    // The conversation body's lines, without the header row.
    private static List<string> MessageLines(string context) =>
        ConversationOf(context).Body.Split('\n').Select(SwiftText.TrimmingWhitespacesAndNewlines)
            .Where(line => line.Length > 0 && line != "SENDER|MESSAGE").ToList();

    // The body and its reply target, still as a unit.
    private static (string Body, string ReplyTarget) ConversationOf(string context)
    {
        var (body, replyTarget) = SuggestionEngine.SplitReplyTarget(SuggestionEngine.SplitGroupMarker(
            SuggestionEngine.SplitPublicCommentMarker(context).Item1).Item1);
        return (body.TrimmingWhitespacesAndNewlines(), replyTarget ?? "");
    }

    // The last non-empty line of the content.
    private static string TailOf(string content) =>
        content.SplitWhere(character => character == "\n")
            .LastOrDefault(line => line.TrimmingWhitespaces().Length > 0) ?? "";

    /// <summary>
    /// A blank tail never confirms, and neither does a missing awaited tail.
    /// </summary>
    public static bool SettleConfirmed(string currentTail, string awaitingTail) =>
        currentTail.TrimmingWhitespacesAndNewlines().Length > 0
            && awaitingTail is not null
            && SwiftText.CanonicallyEqual(currentTail, awaitingTail);

    /// <summary>
    /// The composer's own reading must be blank for an empty draft to stand.
    /// </summary>
    public static bool EmptyDraftIsGenuine(string confirmationValue) =>
        confirmationValue.TrimmingWhitespacesAndNewlines().Length == 0;

    public static ProactiveScrollGate ScrollGate(
        bool requireLatestVisible,
        bool scrolledAwayFromLatest,
        bool ghostVisible) =>
        requireLatestVisible && scrolledAwayFromLatest
            ? ghostVisible ? ProactiveScrollGate.DropVisibleSuggestion : ProactiveScrollGate.Skip
            : ProactiveScrollGate.Proceed;

    internal IWebsiteSurfaceClassifier WebsiteClassifier { get; set; }

    internal IWebsiteChangeJudge WebsiteChangeJudge
    {
        get => websiteChangeJudge;
        // Replacing the judge cancels any judgement still running with the old one.
        set
        {
            websiteChangeJudge = value;
            CancelWebsiteChangeJudgement();
        }
    }

    /// <summary>
    /// The surface kind is exposed only when the classification permitted proactive replies.
    /// </summary>
    internal string WebsiteSurface =>
        classificationResult?.PermitsProactive == true ? classificationResult.Kind : null;

    internal string WebsiteHandledAnchor => websiteAnchor;

    internal string CurrentSurfaceKey => activeSurfaceKey;

    internal event Action WebsiteClassificationCompleted;

    internal Action<string, string> ConversationRetitled { get; set; }

    internal Action<string> ConversationReplacedFrom { get; set; }

    internal Action<string> TwinChatNamed { get; set; }

    internal Action<string> DecisionLogged { get; set; }

    // The memory key of a titled chat: the lag's target while its title
    // lags its messages.
    internal string SurfaceKeyFor(string titleKey) =>
        replacedTitleKey == titleKey && replacedTitleTarget is { } target
            ? target
            : titleKey;

    private void LagTitle(string titleKey, string target)
    {
        replacedTitleKey = titleKey;
        replacedTitleTarget = target;
    }

    private void EndTitleLag()
    {
        replacedTitleKey = null;
        replacedTitleTarget = null;
    }

    // The saved chat in the same scope whose answered conversation the
    // context shows, newest first.
    private string ChatOf(string context, string left, TimeSpan now) => handledSurfaces
        .Where(p => p.Key != left && now - p.Value.Seen <= HandledLifetime
            && p.Key.StartsWith(activeSurfaceScope + "|", StringComparison.Ordinal)
            && SameConversation(p.Value.AnsweredContext, context))
        .OrderByDescending(p => p.Value.Seen).ThenBy(p => IsProvisional(p.Key))
        .Select(p => p.Key).FirstOrDefault();

    private IReadOnlyList<string> StoredConversation(string key) =>
        key is not null && handledSurfaces.TryGetValue(key, out var stored)
            ? [stored.AnsweredContext]
            : [];

    /// <summary>
    /// A different, non-provisional saved chat, under HandledLifetime old, that answered this very
    /// conversation.
    /// </summary>
    internal bool ChatOwnsSavedReply(string key, string surface, string context, TimeSpan now) =>
        key != surface
            && !IsProvisional(key)
            && handledSurfaces.TryGetValue(key, out var stored)
            && now - stored.Seen <= HandledLifetime
            && SameConversation(stored.AnsweredContext, context);

    internal bool TitleNamesStoredTwin(
        string liveTitle,
        string context,
        string replyKey,
        TimeSpan now)
    {
        // Only title-based surfaces with a reply key and a non-website context are checked; the
        // twin key is the reply key's scope plus the live title's conversation key.
        if (!activeSurfaceTitleBased || replyKey.Length == 0
            || context.StartsWith("WEBSITE_OBSERVATION\n", StringComparison.Ordinal))
        { return false; }
        var name = ConversationKey(liveTitle);
        return name.Length > 0
            && ChatOwnsSavedReply(
                SuspendedProactiveReplies<string>.Scope(replyKey) + "|" + name,
                replyKey,
                context,
                now);
    }

    // Two unnamed chats must not share one memory, so each gets its own
    // provisional key.
    internal static string ProvisionalKey(string titleKey) => titleKey + ProvisionalMark;
    private static bool IsProvisional(string key) => key.EndsWith(ProvisionalMark, StringComparison.Ordinal);

    // The handled request's anchor and whether its page showed nothing new.
    internal void RecordWebsiteAnswer(string anchor, bool unchanged, TimeSpan now)
    {
        // An empty anchor or unchanged page counts as a quiet answer and stretches the next
        // recheck; a real anchor restarts the count.
        websiteAnsweredAt = now;
        if (string.IsNullOrEmpty(anchor) || unchanged)
        { websiteQuietAnswers++; }
        else
        {
            websiteAnchor = anchor;
            websiteQuietAnswers = 0;
        }
    }

    // Null when another request may fire, else the reason to wait.
    internal string WebsiteRecheckWait(TimeSpan now, bool conversationLoaded = false)
    {
        // Example: after the first quiet answer the next fire waits 5 s, after the second 15 s,
        // after the third rechecks pause; a fresh answer waits 2 s. A loaded conversation right
        // after one quiet, anchorless answer is let through at once.
        websiteRequests.RemoveAll(t => now - t >= TimeSpan.FromMinutes(1));
        if (websiteRequests.Count >= WebsiteRequestsPerMinute)
        { return "recheck: " + WebsiteRequestsPerMinute + " requests in the last minute, waiting"; }
        if (websiteAnsweredAt is not { } answered)
        { return null; }
        if (conversationLoaded && websiteAnchor.Length == 0 && websiteQuietAnswers == 1)
        { return null; }
        if (websiteQuietAnswers >= WebsiteRecheckDelays.Length)
        { return "recheck: page keeps changing without a new message, paused until you type or leave"; }
        return now < answered + WebsiteRecheckDelays[websiteQuietAnswers]
            ? "recheck: page changed, waiting"
            : null;
    }

    private void ResetWebsiteRechecks()
    {
        websiteAnsweredAt = null;
        websiteQuietAnswers = 0;
    }

    internal static readonly TimeSpan[] WebsiteRecheckDelays =
        [TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(15)];

    /// <summary>
    /// A page is judged once its fingerprint stayed the same for 600 ms, or after a burst of
    /// changes lasting 5 s.
    /// </summary>
    internal static readonly TimeSpan WebsiteChangeQuietPeriod = TimeSpan.FromMilliseconds(600);

    internal static readonly TimeSpan WebsiteChangeMaxQuietWait = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan TitleCarryLifetime = TimeSpan.FromSeconds(10);

    private void SaveActiveSurface(bool ghostVisible)
    {
        if (activeSurfaceKey.Length == 0) { return; }
        // The comment answer is saved too unless a suggestion is showing.
        StoreHandled(activeSurfaceKey);
        KeepAnsweredComment(ghostVisible);
    }

    private bool StoreHandled(string key)
    {
        if (lastContextTail.Length == 0 || activeHandledAt is not { } seen)
        { return false; }
        handledSurfaces[key] = new HandledSurface(
            seen,
            lastContextTail,
            lastReplyTarget,
            lastContextLength,
            lastConversationKey,
            websiteAnchor,
            lastRequestedWebsiteLines,
            answeredContext
        );
        // Only one entry is added per call, so dropping the oldest once keeps the cap at 40.
        if (handledSurfaces.Count > 40)
        { handledSurfaces.Remove(handledSurfaces.MinBy(p => p.Value.Seen).Key); }
        return true;
    }

    private bool KeepAnsweredComment(bool ghostVisible)
    {
        // A comment answer is saved only when no suggestion shows and the answered context yields
        // a comment key.
        if (!ghostVisible && activeSurfaceKey.Length > 0
            && SuspendedProactiveReplies<string>.CommentKey(activeSurfaceKey, answeredContext) is { } key)
        { return StoreHandled(key); }
        return false;
    }

    // carriesTitle is false when the visit does not carry the departing
    // chat's answered memory along.
    private void VisitSurface(string key, string scope, bool titleBased, TimeSpan now, bool carriesTitle = true)
    {
        if (key == activeSurfaceKey)
        {
            return;
        }
        var leaving = activeSurfaceKey.Length > 0;
        // A lag that ends without its name is over.
        if (replacedTitleKey is { } ended && key != ended && key != replacedTitleTarget)
        {
            EndTitleLag();
        }
        // Moving between two real title-based surfaces of one scope marks the scope as titling its
        // chats.
        if (leaving && titleBased && activeSurfaceTitleBased && scope == activeSurfaceScope
            // The provisional surface is derived, never navigable.
            && key != scope + "|" && activeSurfaceKey != scope + "|"
            && !IsProvisional(key) && !IsProvisional(activeSurfaceKey))
        {
            chatTitleScopes.Add(scope);
        }
        titleCarry = null;
        // The carry is taken before SaveActiveSurface and the reset wipe the departing answered
        // state.
        if (carriesTitle && leaving && titleBased && activeSurfaceTitleBased
            && scope == activeSurfaceScope
            && answeredContext.Length > 0 && lastContextTail.Length > 0)
        {
            titleCarry = new TitleCarry(
                now,
                answeredContext,
                lastContextTail,
                lastReplyTarget,
                lastContextLength,
                websiteAnchor,
                lastRequestedWebsiteLines,
                activeHandledAt,
                activeSurfaceKey
            );
        }
        activeSurfaceScope = scope;
        activeSurfaceTitleBased = titleBased;
        SaveActiveSurface(lastCheckGhostVisible);
        ResetConversationMemory();
        CancelWebsiteClassification();
        lastRequestedWebsiteLines = null;
        activeSurfaceKey = key;
        activeHandledAt = null;
        returnedHandledSurfaceKey = null;
        websiteRequests.Clear();
        // Expired entries go before the lookup, so a surface older than HandledLifetime starts
        // fresh.
        foreach (var old in handledSurfaces
            .Where(p => now - p.Value.Seen > HandledLifetime)
            .Select(p => p.Key)
            .ToArray())
        {
            handledSurfaces.Remove(old);
        }
        // Returning to a saved surface restores its answered state and marks it as returned, which
        // the handled branch of CheckReading withholds once.
        if (handledSurfaces.TryGetValue(key, out var handled))
        {
            lastContextTail = handled.Tail;
            lastReplyTarget = handled.ReplyTarget;
            lastContextLength = handled.Length;
            lastConversationKey = handled.ConversationKey;
            websiteAnchor = handled.Anchor;
            activeHandledAt = handled.Seen;
            lastRequestedWebsiteLines = handled.Lines;
            answeredContext = handled.AnsweredContext;
            returnedHandledSurfaceKey = key;
        }
        else
        {
            lastConversationKey = "";
        }
        // A surface switch settles before anything fires.
        if (leaving)
        {
            BeginSettle();
            surfaceBurst = true;
        }
    }

    // A title that changed while the messages still show the conversation
    // answered under the previous title.
    private void ApplyTitleCarry(string context, TimeSpan now)
    {
        if (titleCarry is not { } carry) { return; }
        titleCarry = null;
        // The carry is used only within ten seconds and only when the live messages still show the
        // carried conversation.
        if (now - carry.At > TitleCarryLifetime || !SameConversation(carry.AnsweredContext, context))
        { return; }
        // On a returned title chat of a titling scope whose messages still show the chat left, the
        // surface moves to the saved chat those messages show, or to a provisional key, and the
        // title lags to it.
        var leftChat = activeSurfaceTitleBased
            && chatTitleScopes.Contains(activeSurfaceScope)
            && returnedHandledSurfaceKey == activeSurfaceKey;
        var namedChat = leftChat ? ChatOf(context, activeSurfaceKey, now) : null;
        if (leftChat && ReadShowsAnotherChat(
                answeredContext,
                context,
                StoredConversation(namedChat)))
        {
            DecisionLogged?.Invoke("title changed before the messages: still the conversation left");
            var carriedTo = namedChat ?? ProvisionalKey(activeSurfaceKey);
            LagTitle(activeSurfaceKey, carriedTo);
            VisitSurface(carriedTo, activeSurfaceScope, true, now, false);
            TakeAnsweredMemory(carry);
            returnedHandledSurfaceKey = null;
            return;
        }
        // Two chats reading the same keep their own state.
        if (activeSurfaceTitleBased && returnedHandledSurfaceKey == activeSurfaceKey
            && !IsProvisional(carry.From)
            && SameConversation(answeredContext, context))
        {
            DecisionLogged?.Invoke("two chats read the same: each keeps its own state");
            TwinChatNamed?.Invoke(carry.From);
            return;
        }
        // Otherwise the title caught up: the carried memory moves to the new key and the old key's
        // saved entry is dropped.
        TakeAnsweredMemory(carry);
        handledSurfaces.Remove(carry.From);
        DecisionLogged?.Invoke("title caught up with the conversation already answered: memory kept");
        ConversationRetitled?.Invoke(carry.From, activeSurfaceKey);
    }

    private void TakeAnsweredMemory(TitleCarry carry)
    {
        answeredContext = carry.AnsweredContext;
        lastContextTail = carry.Tail;
        lastReplyTarget = carry.ReplyTarget;
        lastContextLength = carry.Length;
        websiteAnchor = carry.Anchor;
        lastRequestedWebsiteLines = carry.Lines;
        activeHandledAt = carry.HandledAt;
    }

    // Messages replaced under the same title: the lag moves the surface to
    // the chat the messages show, or back to the one the title names.
    private void FollowTitleLag(string context, TimeSpan now)
    {
        if (!chatTitleScopes.Contains(activeSurfaceScope))
        {
            return;
        }
        // The messages went back to what the lagging title's saved chat answered: the lag ends and
        // the surface returns there.
        if (replacedTitleKey is { } recovered
            && handledSurfaces.TryGetValue(recovered, out var stored)
            && SameConversation(stored.AnsweredContext, context))
        {
            DecisionLogged?.Invoke("messages back to the conversation the title names");
            var from = activeSurfaceKey;
            EndTitleLag();
            VisitSurface(recovered, activeSurfaceScope, true, now, false);
            ConversationReplacedFrom?.Invoke(from);
            return;
        }
        // The baseline is the answered conversation, or the recently lost one. When the messages
        // show another chat, the surface moves to the saved chat they match, or to the title's
        // provisional key; a move onto the same key resets in place and settles.
        if (TitleLagBaseline(answeredContext, LostConversation(now)) is { Length: > 0 } baseline
            && !SameConversation(baseline, context)
            && ChatOf(context, activeSurfaceKey, now) is var namedChat
            && (answeredContext.Length > 0 || namedChat is not null)
            && ReadShowsAnotherChat(
                baseline,
                context,
                StoredConversation(namedChat)
            ))
        {
            var from = activeSurfaceKey;
            var title = replacedTitleKey ?? from;
            DecisionLogged?.Invoke(namedChat is not null
                ? "messages replaced under the same title: a conversation answered before"
                : "messages replaced under the same title: another conversation");
            var carriedTo = namedChat ?? ProvisionalKey(title);
            LagTitle(title, carriedTo);
            if (carriedTo == from)
            {
                ResetConversationMemory();
                activeHandledAt = null;
                BeginSettle();
                surfaceBurst = true;
            }
            else
            {
                VisitSurface(carriedTo, activeSurfaceScope, true, now, false);
            }
            ConversationReplacedFrom?.Invoke(from);
        }
    }

    private string LostConversation(TimeSpan now) =>
        lostConversations.TryGetValue(activeSurfaceKey, out var lost)
        && now - lost.At <= WebsiteAuthorship.Ttl
            ? lost.Context
            : null;

    internal void HoldReturnAfterClick(
        string surfaceKey,
        string context,
        TimeSpan? at = default
    )
    {
        // The new hold keeps the given moment only when a hold was already pending and its field
        // was not left; otherwise the moment is null.
        clickHold = (
            surfaceKey,
            context,
            clickHold is not null && !clickHoldLeftField ? at : null
        );
        clickHoldLeftField = false;
        clickHoldWithheld = false;
    }

    internal void ReleaseReturnHold() => clickHold = null;

    private bool ReturnHeldAfterClick(
        string surfaceKey,
        string context,
        TimeSpan? readStartedAt
    )
    {
        if (clickHold is not { } hold)
        { return false; }
        // A null moment on either side makes the comparison false, so a hold with no moment only
        // ends by leaving the field, another surface or another conversation.
        if (clickHoldLeftField)
        {
            // The composer that swallowed the click is gone.
            clickHold = null;
        }
        else if (readStartedAt < hold.At)
        {
            // Reads begun before the click show the predecessor.
            clickHold = (surfaceKey, context, hold.At);
        }
        else if (surfaceKey != hold.Surface || !SameConversation(context, hold.Context))
        {
            clickHold = null;        // surface genuinely moved on
        }
        return clickHold is not null;
    }

    private void NoteReturnWithheld()
    {
        // Logged once per hold.
        if (clickHoldWithheld)
        { return; }
        clickHoldWithheld = true;
        DecisionLogged?.Invoke("return held: still the chat on screen at a click outside the composer");
    }

    internal void SuspendForAppSwitch()
    {
        // Saved as if no suggestion were showing, so a comment answer is always kept at an app
        // switch.
        SaveActiveSurface(false);
        CancelWebsiteClassification();
        ResetConversationMemory();
        activeSurfaceKey = "";
        activeHandledAt = null;
        returnedHandledSurfaceKey = null;
        titleCarry = null;
        lastFieldKey = null;
        lastConversationKey = "";
        EndTitleLag();
        settleGuardActive = false;
        settleAwaitTail = null;
        clickHold = null;
    }

    // Forget a surface's handled state and its comment state.
    internal void ForgetHandledConversation(string surfaceKey)
    {
        if (surfaceKey.Length == 0)
        { return; }
        // The answered context locates the comment entry: the live one for the active surface,
        // else the saved one.
        var knownAnswer = surfaceKey == activeSurfaceKey && answeredContext.Length > 0
            ? answeredContext
            : handledSurfaces.TryGetValue(surfaceKey, out var stored)
                ? stored.AnsweredContext
                : "";
        var commentKey = SuspendedProactiveReplies<string>.CommentKey(surfaceKey, knownAnswer);
        if (commentKey is not null)
        { handledSurfaces.Remove(commentKey); }
        handledSurfaces.Remove(surfaceKey);
        // Only the active surface also loses its live tail and handled moment.
        if (surfaceKey != activeSurfaceKey)
        { return; }
        lastContextTail = "";
        activeHandledAt = null;
    }

    internal bool? PageCheckPassed(string fieldKey)
    {
        lock (classificationLock)
        {
            return lastPageCheck is (var field, var passed) && field == fieldKey
                ? passed
                : null;
        }
    }

    internal void NotePageCheck(string fieldKey, bool passed)
    {
        lock (classificationLock)
        { lastPageCheck = (fieldKey, passed); }
    }

    private bool WebsiteClassificationAllows(
        string markdown,
        string surface,
        TimeSpan now,
        string pageUrl = "",
        string fieldKey = "")
    {
        var classifier = WebsiteClassifier;
        if (classifier is null)
        {
            return false;
        }
        var key = GenericWebsiteObservation.ClassificationKey(surface, markdown);
        // Example: a failed classification of the same key is retried after 30 s; a new key
        // cancels the running task and starts another, and false is returned until the result
        // arrives and a later call reads it.
        lock (classificationLock)
        {
            // A classification that failed is retried after thirty seconds.
            var retryDue = classificationFinished
                && classificationResult is null
                && now - classificationAttemptedAt >= TimeSpan.FromSeconds(30);
            if (classificationKey == key && !retryDue)
            {
                return classificationFinished && classificationResult?.PermitsProactive == true;
            }
            CancelWebsiteClassificationTask();
            classificationKey = key;
            classificationAttemptedAt = now;
            var cancellation = new CancellationTokenSource();
            classificationCancellation = cancellation;
            // Only the FOCUS| lines of the page take part in the remembered verdict's key.
            var articleText = string.Join("\n",
                markdown.Split('\n').Where(l => l.StartsWith("FOCUS|", StringComparison.Ordinal)));
            // The page, its focus lines and the prompt version key the
            // remembered verdict.
            var pageKey = pageUrl.Length == 0
                ? ""
                : MemoryText.PageKey(pageUrl) + "\n" + articleText
                    + "\n" + JudgePrompts.SurfaceMemoryVersion;
            _ = ClassifyWebsiteAsync(classifier, markdown, key, cancellation.Token,
                pageKey, fieldKey);
        }
        return false;
    }

    private async Task ClassifyWebsiteAsync(
        IWebsiteSurfaceClassifier classifier,
        string markdown,
        string key,
        CancellationToken token,
        string pageKey = "",
        string fieldKey = "")
    {
        WebsiteSurfaceClassification result = null;
        var fromMemory = false;
        try
        {
            // A remembered verdict is used only when worth remembering; otherwise the classifier
            // is asked.
            if (pageKey.Length > 0 && MemoryPageKind is { } lookup)
            {
                result = await lookup(pageKey).ConfigureAwait(false);
                if (result?.WorthRemembering != true)
                { result = null; }
                fromMemory = result is not null;
            }
            result ??= await classifier.ClassifyAsync(markdown, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
        catch (Exception) { result = null; }
        // A fresh result worth remembering is stored even when the request was superseded
        // meanwhile.
        if (!fromMemory && result?.WorthRemembering == true && pageKey.Length > 0)
        { MemorySetPageKind?.Invoke(pageKey, result); }
        lock (classificationLock)
        {
            // A cancelled or superseded task leaves the current state untouched.
            if (token.IsCancellationRequested || classificationKey != key)
            {
                return;
            }
            classificationResult = result;
            classificationFinished = true;
            lastPageCheck = (fieldKey, result?.PermitsProactive == true);
        }
        WebsiteClassificationCompleted?.Invoke();
    }

    // The page change is judged once the page has been quiet for
    // WebsiteChangeQuietPeriod, or the burst has lasted
    // WebsiteChangeMaxQuietWait. Null means fire; otherwise the decision text.
    private string WebsiteChangeBlock(string markdown, string fingerprint, TimeSpan now)
    {
        var judge = WebsiteChangeJudge;
        if (judge is null || lastRequestedWebsiteLines is not { } requestedLines)
        { return null; }
        lock (classificationLock)
        {
            // A new fingerprint restarts first-seen time and drops any
            // verdict earned for the previous one.
            if (changeKey != fingerprint)
            {
                var burstStart = changeBurstStartedAt is { } start
                    && now - changeSeenAt < WebsiteChangeMaxQuietWait
                    ? start
                    : now;
                CancelWebsiteChangeJudgement();
                changeKey = fingerprint;
                changeSeenAt = now;
                changeBurstStartedAt = burstStart;
            }
            else if (changeFinished)
            {
                // A finished judgement fires unless the verdict is Noise, so a failed judgement
                // also fires.
                return changeVerdict == WebsiteChangeVerdict.Noise
                    ? "skip: page changed but nothing a person wrote is new"
                    : null;
            }
            else if (changeJudging)
            {
                return "wait: judging the page change";
            }
            var quiet = now - changeSeenAt >= WebsiteChangeQuietPeriod;
            var due = now - (changeBurstStartedAt ?? now) >= WebsiteChangeMaxQuietWait;
            if (!quiet && !due)
            {
                return "wait: the page is still changing";
            }
            // Only lines absent from the last request's lines count as added, with the page's own
            // texts and the store's known line keys also passed in.
            var added = WebsiteChange.NewLines(
                requestedLines,
                WebsiteChange.ContentLines(markdown),
                WebsiteChange.OwnTexts(markdown),
                MemoryKnownLineKeys?.Invoke(activeSurfaceKey));
            changeJudging = true;
            var cancellation = new CancellationTokenSource();
            changeCancellation = cancellation;
            _ = JudgeWebsiteChangeAsync(judge, added, fingerprint, cancellation.Token);
        }
        return "wait: judging the page change";
    }

    private async Task JudgeWebsiteChangeAsync(
        IWebsiteChangeJudge judge,
        List<string> added,
        string key,
        CancellationToken token)
    {
        WebsiteChangeVerdict? verdict;
        try { verdict = await judge.VerdictAsync(added, token).ConfigureAwait(false); }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
        catch (Exception) { verdict = null; }
        lock (classificationLock)
        {
            // A judgement for a fingerprint no longer current is dropped.
            if (token.IsCancellationRequested || changeKey != key)
            {
                return;
            }
            changeVerdict = verdict;
            changeFinished = true;
            changeJudging = false;
            changeBurstStartedAt = null;
        }
        WebsiteClassificationCompleted?.Invoke();
    }

    private void CancelWebsiteChangeJudgement()
    {
        lock (classificationLock)
        {
            changeCancellation?.Cancel();
            changeCancellation?.Dispose();
            changeCancellation = null;
            changeKey = "";
            changeVerdict = null;
            changeFinished = false;
            changeJudging = false;
            changeSeenAt = default;
            changeBurstStartedAt = null;
        }
    }

    internal void CancelWebsiteClassification()
    {
        // Clears change judgement first, then classification; each takes the lock on its own.
        CancelWebsiteChangeJudgement();
        CancelWebsiteClassificationTask();
    }

    private void CancelWebsiteClassificationTask()
    {
        lock (classificationLock)
        {
            classificationCancellation?.Cancel();
            classificationCancellation?.Dispose();
            classificationCancellation = null;
            classificationKey = "";
            classificationResult = null;
            classificationFinished = false;
        }
    }
}
