using System.Globalization;
using QuareLia.Windows.Accessibility;
using QuareLia.Windows.LLM;
using QuareLia.Windows.Monitoring;

namespace QuareLia.Windows.Controller;

/// <summary>
/// The "rephrase me" banner. It is taught on eligible fields until the rephrase shortcut has been
/// used enough times or the impression cap is reached. After that, a refresher may appear once
/// the shortcut has gone unused for a while. Platform-free: the platform code owns the window,
/// the timers and the foreground bookkeeping. This class owns every decision about whether the
/// banner appears at all, plus the shared rephrase action's availability rule.
/// The tallies live in the app settings store.
/// </summary>
internal sealed class RephraseCoachmark
{
    internal enum Phase
    {
        /// <summary>The taught banner: shows until the shortcut has been used enough or its cap is reached.</summary>
        Training,

        /// <summary>The later refresher, once the taught banner has retired.</summary>
        Refresher
    }

    /// <summary>How a field qualified, from its app or its browser host.</summary>
    internal enum Placement
    {
        /// <summary>Any compose field counts at the base minimum length.</summary>
        AnyDraft,

        /// <summary>A compose field counts only once its draft reaches the long-draft minimum.</summary>
        LongDraft
    }

    /// <summary>What the banner names for this field: the rephrase shortcut, or a
    /// "select any text" hint.</summary>
    internal enum Hint
    {
        Rephrase,
        Selection
    }

    /// <summary>A banner's centered headline, derived from which hint it shows.</summary>
    internal static string CaptionLead(Hint hint) => hint == Hint.Selection ? "select any text, then press " : "press ";

    /// <summary>The generic, app-agnostic state of the suggestion window. Callers map this to the
    /// controller's platform-specific state.</summary>
    internal enum SuggestionState
    {
        Clear,
        Incoming,
        Shown
    }

    /// <summary>
    /// Every knob, gathered; <see cref="Default"/> holds the shipped values.
    /// </summary>
    internal sealed record Config(
        /// <summary>Uses of the shortcut after which the taught banner stops for good.</summary>
        int AcceptThreshold,

        /// <summary>Minimum spacing between taught-banner impressions, across all apps.</summary>
        TimeSpan MinInterval,

        /// <summary>Safety cap on taught-banner impressions, in case the shortcut never registers.</summary>
        int MaxImpressions,

        /// <summary>How long a field must stay still before the banner may appear at all.</summary>
        TimeSpan IdleDelay,

        /// <summary>Shortest draft (characters) a long-draft placement suggests over.</summary>
        int LongDraftMinimumCharacters)
    {
        internal static Config Default { get; } = new(
            AcceptThreshold: 15,
            MinInterval: TimeSpan.FromMinutes(5),
            MaxImpressions: 25,
            IdleDelay: TimeSpan.FromSeconds(2),
            LongDraftMinimumCharacters: 40);

        /// <summary>Cap on impressions of either phase within one day.</summary>
        internal int MaxImpressionsPerDay { get; init; } = 5;

        /// <summary>How long after its last use a hint stays quiet.</summary>
        internal TimeSpan QuietAfterUse { get; init; } = TimeSpan.FromDays(1);

        /// <summary>How long since the last use before a refresher is due, and the spacing
        /// before the first refresher.</summary>
        internal TimeSpan LapseInterval { get; init; } = TimeSpan.FromDays(14);

        /// <summary>Spacing between later refresher impressions.</summary>
        internal TimeSpan RefresherInterval { get; init; } = TimeSpan.FromDays(1);

        /// <summary>Cap on refresher impressions until the shortcut is used again.</summary>
        internal int MaxRefresherImpressions { get; init; } = 3;

        /// <summary>Shortest draft the selection hint suggests over; never below the placement's
        /// own minimum (see <see cref="RephraseCoachmark.MinimumCharacters(Placement)"/>).</summary>
        internal int SelectionMinimumCharacters { get; init; } = 80;
    }

    /// <summary>
    /// The rephrase shortcut as the banner names it: whether it is on, its badge label and how
    /// many presses trigger it.
    /// </summary>
    internal readonly record struct Shortcut(bool Enabled, string BadgeLabel, int Presses)
    {
        internal static Shortcut Rephrase { get; } = From(AssistShortcutActions.DefaultShortcut(AssistShortcutAction.Rephrase));

        internal static Shortcut From(AssistShortcut binding) => new(binding.Enabled, binding.BadgeLabel, binding.Presses);

        internal string CaptionTail => Presses == 2 ? " twice to rephrase" : " to rephrase";

        internal string CaptionTailOf(Hint hint) => hint == Hint.Rephrase ? CaptionTail : $"{CaptionTail} it";
    }

    internal static RephraseCoachmark Shared { get; } =
        new(SetupStore.Default);

    // MARK: - Where the banner may appear

    /// <summary>Apps where any compose field counts as a draft.</summary>
    internal static IReadOnlySet<string> AnyDraftApplicationIds { get; } = Set(["olk", "spark desktop", "slack", "ms-teams", "teams"]);

    /// <summary>Apps where a compose field counts once the draft reaches the long-draft minimum.</summary>
    internal static IReadOnlySet<string> LongDraftApplicationIds { get; } =
        Set(["whatsapp.root", "discord", "discordcanary", "discordptb", "signal", "telegram",
            "38833ff26ba1d.unigrampreview_g9c9v27vpyspw", "notepad", "obsidian", "notion", "onenote",
            "microsoft.microsoftstickynotes_8wekyb3d8bbwe"]);

    /// <summary>Browser hosts where any compose field counts; subdomains match too.</summary>
    internal static IReadOnlySet<string> AnyDraftHosts { get; } =
        Set(["mail.google.com", "mail.yahoo.com", "outlook.office.com", "outlook.office365.com",
            "outlook.live.com", "app.slack.com", "linkedin.com"]);

    /// <summary>Browser hosts where a compose field counts once the draft reaches the long-draft
    /// minimum; subdomains match too.</summary>
    internal static IReadOnlySet<string> LongDraftHosts { get; } =
        Set(["notion.so", "notion.com", "reddit.com", "x.com", "facebook.com", "messenger.com",
            "producthunt.com", "discord.com", "web.telegram.org"]);

    /// <summary>Where the rule claims a field: its app id, else its browser host; <c>null</c>
    /// for denied apps and outside the lists.</summary>
    internal static Placement? PlacementFor(string? applicationId, AppAllowlistConfig allowlist, Func<string?> host)
    {
        // Denied apps are excluded before any list lookup, even if they also appear in the app
        // lists. The ids are trimmed before matching, and the sets ignore case.
        if (string.IsNullOrWhiteSpace(applicationId) || allowlist.IsDenied(applicationId)) return null;
        var id = applicationId.Trim();
        if (AnyDraftApplicationIds.Contains(id)) return Placement.AnyDraft;
        if (LongDraftApplicationIds.Contains(id)) return Placement.LongDraft;
        // The browser host is looked up only for ids the allowlist treats as browsers. An empty or
        // null host yields no placement.
        if (!allowlist.IsBrowser(id) || host() is not { Length: > 0 } value) return null;
        // The host is lowercased because the suffix check in Claims is ordinal and case-sensitive,
        // even though the sets themselves ignore case.
        value = value.ToLowerInvariant();
        if (Claims(AnyDraftHosts, value)) return Placement.AnyDraft;
        return Claims(LongDraftHosts, value) ? Placement.LongDraft : null;
    }

    private static bool Claims(IReadOnlySet<string> hosts, string host) =>
        hosts.Any(listed => host == listed || host.EndsWith("." + listed, StringComparison.Ordinal));

    /// <summary>
    /// Whether the field looks like a place to compose text:
    /// <list type="bullet">
    /// <item>Its labels name no one-line purpose (see <see cref="NamesOneLinePurpose"/>).</item>
    /// <item>Chrome: a <c>Document</c> or a multi-line field.</item>
    /// <item>Gecko and Qt: always.</item>
    /// <item>XAML: a RichEdit class.</item>
    /// <item>Anything else: a <c>Document</c> that is not a OneNote page title.</item>
    /// </list>
    /// </summary>
    internal static bool IsComposeField(AccessibilityFieldSignals field)
    {
        // A label naming a one-line purpose rules the field out before any framework check, even
        // for multi-line Chrome or Gecko fields.
        if (NamesOneLinePurpose(field)) return false;
        return field.FrameworkId switch
        {
            "Chrome" => field.ControlType == "Document" || field.Multiline == true,
            "Gecko" or "Qt" => true,
            "XAML" => field.ClassName?.Contains("RichEdit", StringComparison.Ordinal) == true,
            _ => field.ControlType == "Document"
                 && !string.Equals(field.ClassName, "OneNote::PageTitle", StringComparison.Ordinal)
        };
    }

    /// <summary>
    /// Fields whose placeholder, title, description or help text contains a utility phrase, or
    /// ends in a one-line noun, are utility fields even when multi-line.
    /// </summary>
    internal static bool NamesOneLinePurpose(AccessibilityFieldSignals field)
    {
        foreach (var label in new[] { field.Placeholder, field.Title, field.Description, field.HelpText })
        {
            // Labels the normalizer cannot turn into text are skipped, not treated as matches.
            if (InputFieldClassifier.NormalizeLabel(label) is not { } normalized) continue;
            if (InputFieldClassifier.UtilityPhrases.Any(normalized.Contains)) return true;
            // Only the last word that still has letters or digits after trimming is tested. For
            // example, "Email subject:" ends in "subject" and counts, while "subject line" does
            // not.
            if (normalized.Split([' ', '\u00a0'], StringSplitOptions.RemoveEmptyEntries)
                    .Select(LettersAndDigits).LastOrDefault(word => word.Length > 0) is { } head
                && OneLineNouns.Contains(head)) return true;
        }
        return false;
    }

    /// <summary>The word with its leading and trailing non-alphanumerics trimmed ("subject:"
    /// and "url…" count).</summary>
    private static string LettersAndDigits(string word)
    {
        int start = 0, end = word.Length;
        while (start < end && !char.IsLetterOrDigit(word[start])) start++;
        while (end > start && !char.IsLetterOrDigit(word[end - 1])) end--;
        return word[start..end];
    }

    private static readonly string[] OneLineNouns = ["subject", "title", "name"];

    /// <summary>Shortest suggestible draft by placement.</summary>
    internal int MinimumCharacters(Placement placement) =>
        placement == Placement.AnyDraft ? 12 : Math.Max(Settings.LongDraftMinimumCharacters, 12);

    /// <summary>Where the eligibility gate stood for one snapshot: a skip reason (<c>null</c>
    /// when it passes), log details and the placement that qualified.</summary>
    internal readonly record struct FieldCheck(string? SkipReason, string Details,
        Placement Placement = Placement.AnyDraft)
    {
        internal bool Passes => SkipReason is null;
    }

    /// <summary>
    /// The gate itself, one skip reason per failing condition, checked in order. Callers gate
    /// <i>showing</i> on <see cref="PhaseAt"/>.
    /// </summary>
    internal FieldCheck CheckField(WritingContext context, AppAllowlistConfig allowlist)
    {
        var snapshot = context.Snapshot;
        var application = snapshot.Application;
        var field = snapshot.FieldSignals;
        var paragraph = context.Paragraph;
        // These checks run in a fixed order, and the first failure alone is reported. Placement
        // comes first because its result supplies the length minimum.
        if (PlacementFor(application.Id, allowlist, () => application.BrowserHost) is not { } placement)
            return new FieldCheck("not_a_hint_surface", $"app={application.Id}");
        if (!IsComposeField(field))
            return new FieldCheck("not_a_multi_line_compose_field",
                $"control={field.ControlType} framework={field.FrameworkId ?? "nil"} multiline={field.Multiline?.ToString()?.ToLowerInvariant() ?? "nil"}");
        if (!InputFieldClassifier.IsSuggestible(field))
            return new FieldCheck("field_not_suggestible", $"control={field.ControlType}");
        if (snapshot.ShowingPlaceholder)
            return new FieldCheck("field_empty_placeholder", "");
        if (!CaretAtEnd(paragraph))
            return new FieldCheck("caret_not_at_end_of_text", "");
        // Length is counted after trimming surrounding whitespace, so trailing newlines do not
        // help a draft reach the minimum.
        var length = SwiftText.Count(SwiftText.TrimmingWhitespacesAndNewlines(paragraph.ParagraphText));
        var minimum = MinimumCharacters(placement);
        return length < minimum
            ? new FieldCheck("paragraph_too_short", $"chars={length} minimum={minimum}")
            : new FieldCheck(null, $"chars={length} placement={Name(placement)}", placement);
    }

    /// <summary>True when nothing but whitespace or byte-order marks follows the caret.</summary>
    internal static bool CaretAtEnd(ParagraphDraftSnapshot paragraph) =>
        SwiftText.TrimmingWhitespacesAndNewlines(
            paragraph.AfterCaret.Replace(ParagraphSuggestionPolicy.ByteOrderMark, "", StringComparison.Ordinal)).Length == 0;

    internal static string Name(Placement placement) => placement == Placement.AnyDraft ? "any_draft" : "long_draft";
    internal static string Name(Hint hint) => hint == Hint.Rephrase ? "rephrase" : "selection";
    internal static string Name(Phase phase) => phase == Phase.Training ? "training" : "refresher";

    internal static int DraftCharacters(ParagraphDraftSnapshot paragraph) =>
        SwiftText.Count(SwiftText.TrimmingWhitespacesAndNewlines(paragraph.FullText));

    // MARK: - Shared action gate

    /// <summary>
    /// Why the explicit rephrase action — shortcut or menu row — cannot run right now,
    /// highest-priority reason first; <c>null</c> when it can. <paramref name="paused"/> means the
    /// app is paused; <paramref name="allowedToUseAI"/> is the AI permission;
    /// <paramref name="allowedToRephrase"/> the rephrase trigger's own switch; a
    /// <paramref name="capResetsAt"/> still in force at <paramref name="now"/> is an exhausted token cap.
    /// </summary>
    internal static string? UnavailableReason(
        bool paused, bool allowedToUseAI, bool allowedToRephrase, DateTimeOffset? capResetsAt, DateTimeOffset now)
    {
        // The order sets which reason is reported when several apply. Paused outranks the AI
        // permission, which outranks the trigger switch, which outranks the token cap.
        if (paused) return "paused";
        if (!allowedToUseAI) return "ai_not_allowed";
        if (!allowedToRephrase) return "rephrase_paused";
        if (RephraseTriggerPolicy.TokenCapInForce(capResetsAt, now)) return "token_cap";
        return null;
    }

    // MARK: - Throttle

    private const string AcceptedKey = "rephraseCoachmark.acceptedCount";
    private const string ImpressionsKey = "rephraseCoachmark.impressions";
    private const string LastShownKey = "rephraseCoachmark.lastShownAt";
    private const string LastUsedKey = "rephraseCoachmark.lastUsedAt";
    private const string LastSelectionUsedKey = "rephraseCoachmark.lastSelectionUsedAt";
    private const string RefresherImpressionsKey = "rephraseCoachmark.refresherImpressions";
    private const string DayStartedKey = "rephraseCoachmark.dayStartedAt";
    private const string DayImpressionsKey = "rephraseCoachmark.dayImpressions";

    /// <summary>Whether the taught banner should keep appearing.</summary>
    internal bool IsActive => AcceptedCount < Settings.AcceptThreshold && Impressions < Settings.MaxImpressions;

    /// <summary>Whether either phase could still show.</summary>
    internal bool IsArmed(DateTimeOffset now) => IsActive || RefresherDue(now);

    private bool RefresherDue(DateTimeOffset now)
    {
        if (RefresherImpressions >= Settings.MaxRefresherImpressions) return false;
        // The refresher becomes due only after the lapse interval without a use. A store that
        // never recorded a use reads a last use of 0, so it is due as soon as the taught phase
        // retires.
        return Epoch(now) - LastUsedEpoch >= Settings.LapseInterval.TotalSeconds;
    }

    /// <summary>
    /// Which phase would show now, or none, from the stored counts and intervals.
    /// </summary>
    internal Phase? PhaseAt(DateTimeOffset now)
    {
        var epoch = Epoch(now);
        // The per-day cap covers both phases and is checked first. A full day with its window
        // still open blocks every show, even a due refresher.
        if (DayImpressions >= Settings.MaxImpressionsPerDay &&
            epoch - DayStartEpoch < Day) return null;
        if (IsActive) return ShouldShow(now) ? Phase.Training : null;
        if (!RefresherDue(now)) return null;
        // The first refresher waits the lapse interval since the last show, and later ones wait
        // the refresher interval. With the defaults that is 14 days, then 1 day between each, for
        // up to 3 impressions.
        var spacing = RefresherImpressions == 0 ? Settings.LapseInterval : Settings.RefresherInterval;
        return epoch - LastShownEpoch >= spacing.TotalSeconds ? Phase.Refresher : null;
    }

    /// <summary>
    /// The nudges a moment may name, in order: the rephrase banner once the quiet time since the
    /// shortcut's last use has passed, then the selection hint for long enough drafts once the
    /// quiet time since its last selection use has passed.
    /// </summary>
    internal IReadOnlyList<Hint> Hints(DateTimeOffset now, int draftCharacters, Placement placement)
    {
        var epoch = Epoch(now);
        var quiet = Settings.QuietAfterUse.TotalSeconds;
        var hints = new List<Hint>();
        if (epoch - LastUsedEpoch >= quiet) hints.Add(Hint.Rephrase);
        // The selection hint never suggests over a draft shorter than the placement's own minimum.
        // For a long draft with a minimum of 40, the minimum stays at 80. If the long-draft
        // minimum were set to 120, it would become 120.
        var selectionMinimum = Math.Max(Settings.SelectionMinimumCharacters, MinimumCharacters(placement));
        if (epoch - LastSelectionUsedEpoch >= quiet && draftCharacters >= selectionMinimum)
            hints.Add(Hint.Selection);
        return hints;
    }

    /// <summary>
    /// Which hint leads a show (picked by a roll in [0, 1)), followed by the others in their
    /// original order.
    /// </summary>
    internal static IReadOnlyList<Hint> ShowOrder(IReadOnlyList<Hint> hints, double roll)
    {
        // An empty list returns empty early, because the clamp's upper bound would otherwise be
        // -1.
        if (hints.Count == 0) return [];
        // Scales the roll to an index and clamps it, so a roll of exactly 1.0 or a negative roll
        // still picks an index in range. For example, a roll of 0.6 over two hints picks index 1.
        var first = Math.Clamp((int)(roll * hints.Count), 0, hints.Count - 1);
        return new List<Hint> { hints[first] }.Concat(hints.Where((_, index) => index != first)).ToList();
    }

    internal bool ShouldShow(DateTimeOffset now) =>
        ShouldShow(AcceptedCount, Impressions, LastShownEpoch, now, Settings);

    internal static bool ShouldShow(int acceptedCount, int impressions, double lastShownEpoch, DateTimeOffset now, Config config)
    {
        // A static form taking explicit values, so it can be evaluated without a store. The
        // accepted threshold and the impression cap each retire the taught banner on their own.
        if (acceptedCount >= config.AcceptThreshold) return false;
        if (impressions >= config.MaxImpressions) return false;
        return Epoch(now) - lastShownEpoch >= config.MinInterval.TotalSeconds;
    }

    internal static SuggestionState SuggestionStateFor(bool shown, bool incoming) =>
        shown ? SuggestionState.Shown : incoming ? SuggestionState.Incoming : SuggestionState.Clear;

    /// <summary>
    /// Loads the tallies from the store. A store with uses but no recorded last use gets
    /// <paramref name="now"/> (or the current time) as its last use.
    /// </summary>
    internal RephraseCoachmark(SetupStore store, Config? config = null, DateTimeOffset? now = null)
    {
        this.store = store;
        Settings = config ?? Config.Default;
        AcceptedCount = ReadInteger(AcceptedKey);
        Impressions = ReadInteger(ImpressionsKey);
        LastShownEpoch = ReadEpoch(LastShownKey);
        LastUsedEpoch = ReadEpoch(LastUsedKey);
        LastSelectionUsedEpoch = ReadEpoch(LastSelectionUsedKey);
        RefresherImpressions = ReadInteger(RefresherImpressionsKey);
        DayStartEpoch = ReadEpoch(DayStartedKey);
        DayImpressions = ReadInteger(DayImpressionsKey);
        // A nonzero accepted count with no stored last use stamps the last use as now, so the
        // refresher lapse counts from load time instead of from epoch zero. Without this, such a
        // store would make a refresher due at once.
        bool migrate = AcceptedCount > 0 && store.Read(LastUsedKey) is null;
        if (migrate)
        {
            LastUsedEpoch = Epoch(now ?? DateTimeOffset.Now);
            WriteEpoch(LastUsedKey, LastUsedEpoch);
        }
    }

    private readonly SetupStore store;

    internal Config Settings { get; }
    internal int AcceptedCount { get; private set; }
    internal int Impressions { get; private set; }
    internal double LastShownEpoch { get; private set; }
    internal double LastUsedEpoch { get; private set; }
    internal double LastSelectionUsedEpoch { get; private set; }
    internal int RefresherImpressions { get; private set; }
    internal double DayStartEpoch { get; private set; }
    internal int DayImpressions { get; private set; }

    internal void RecordAccepted()
    {
        AcceptedCount++;
        WriteInteger(AcceptedKey, AcceptedCount);
    }

    internal void RecordShown(DateTimeOffset now)
    {
        Impressions++;
        LastShownEpoch = Epoch(now);
        WriteInteger(ImpressionsKey, Impressions);
        WriteEpoch(LastShownKey, LastShownEpoch);
        CountToday(now);
    }

    internal void RecordShown(Phase phase, DateTimeOffset now)
    {
        // Training shows bump the taught impression count. Refresher shows bump only the refresher
        // count. Both move the shared last-shown time and the daily count.
        if (phase == Phase.Training) { RecordShown(now); return; }
        RefresherImpressions++;
        LastShownEpoch = Epoch(now);
        WriteInteger(RefresherImpressionsKey, RefresherImpressions);
        WriteEpoch(LastShownKey, LastShownEpoch);
        CountToday(now);
    }

    internal void RecordUsed(bool selection, DateTimeOffset now)
    {
        LastUsedEpoch = Epoch(now);
        WriteEpoch(LastUsedKey, LastUsedEpoch);
        // A selection use also counts as a rephrase use. Both quiet times restart, not just the
        // selection one.
        if (selection) { LastSelectionUsedEpoch = LastUsedEpoch; WriteEpoch(LastSelectionUsedKey, LastSelectionUsedEpoch); }
        // Any use resets the refresher count, which gives the refresher a fresh cap of impressions
        // after the next lapse.
        RefresherImpressions = 0;
        WriteInteger(RefresherImpressionsKey, RefresherImpressions);
    }

    private void CountToday(DateTimeOffset now)
    {
        var epoch = Epoch(now);
        // The day window is a rolling 86,400 seconds from the first impression after the last
        // reset, not a calendar day. For example, a window started at 10:00 stays open until 10:00
        // the next day, whatever the local midnight.
        if (epoch - DayStartEpoch >= Day) { DayStartEpoch = epoch; DayImpressions = 0; }
        DayImpressions++;
        WriteEpoch(DayStartedKey, DayStartEpoch);
        WriteInteger(DayImpressionsKey, DayImpressions);
    }

    /// <summary>
    /// Missing or unparsable values read as 0. Parsing uses the invariant culture to match the
    /// writes.
    /// </summary>
    private int ReadInteger(string key) => int.TryParse(store.Read(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : 0;
    private double ReadEpoch(string key) => double.TryParse(store.Read(key), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0;
    private void WriteInteger(string key, int value) => store.Write(key, value.ToString(CultureInfo.InvariantCulture));
    /// <summary>
    /// "R" round-trips the double exactly, so a stored time read back compares the same against the
    /// intervals.
    /// </summary>
    private void WriteEpoch(string key, double epoch) => store.Write(key, epoch.ToString("R", CultureInfo.InvariantCulture));
    /// <summary>
    /// Times are stored as fractional Unix seconds, so all interval checks compare against
    /// TimeSpan.TotalSeconds.
    /// </summary>
    private static double Epoch(DateTimeOffset now) => now.ToUnixTimeMilliseconds() / 1000.0;

    private static HashSet<string> Set(IEnumerable<string> values) => new(values, StringComparer.OrdinalIgnoreCase);
    private const double Day = 86_400;
}
