using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Context;
using QuareLia.Windows.Focus;
using QuareLia.Windows.InlineEmoji;
using QuareLia.Windows.LLM;
using QuareLia.Windows.Monitoring;
using System.Text;

namespace QuareLia.Windows.Controller;

/// <summary>
/// A selection read at capture time, together with the field text it was read from when known,
/// and the pure rules applied to such reads.
/// </summary>
internal sealed record RephraseSelection(string Text, string? FieldText)
{
    private static readonly char[] Invisible = ['\uFEFF', '\u200B', '\u2060'];

    /// <summary>Whether the selection was read without the field's own text.</summary>
    internal bool ReadByKeyboard => FieldText is null;

    /// <summary>Whether text carries something to rewrite, rather than markup, zero-widths or emoji.</summary>
    internal static bool IsUsable(string text) =>
        text.EnumerateRunes().Any(scalar => SwiftText.IsAlphanumericScalar(scalar.Value));

    /// <summary>The text without zero-width invisible characters.</summary>
    internal static string Cleaned(string text)
    {
        // Returns the same instance when nothing needs removing, avoiding an allocation.
        if (text.IndexOfAny(Invisible) < 0)
            return text;
        StringBuilder builder = new(text.Length);
        foreach (char unit in text)
        {
            if (Array.IndexOf(Invisible, unit) < 0)
                builder.Append(unit);
        }
        return builder.ToString();
    }

    /// <summary>
    /// The trimmed rewrite wrapped in the selection's own leading and trailing whitespace; empty
    /// when the rewrite holds nothing.
    /// </summary>
    internal static string Replacement(string selected, string rewrite)
    {
        string trimmed = SwiftText.TrimmingWhitespacesAndNewlines(rewrite);
        // A blank rewrite yields "" rather than the selection's bare whitespace.
        if (trimmed.Length is 0)
            return "";
        string cleaned = Cleaned(selected);
        // Leading is the prefix that DroppingLeadingWhitespace removes. For example, "  hi\n"
        // gives leading "  " and trailing "\n", so the rewrite "Hello" becomes "  Hello\n".
        string leading = cleaned[..(cleaned.Length - SwiftText.DroppingLeadingWhitespace(cleaned).Length)];
        string trailing = cleaned[SwiftText.DroppingTrailingWhitespace(cleaned).Length..];
        return leading + trimmed + trailing;
    }

    /// <summary>Whether two texts match once invisibles are removed and whitespace runs collapse.</summary>
    internal static bool SameText(string first, string second)
    {
        string comparable = Comparable(first);
        // An empty comparable form never matches, so two blank or invisible-only texts don't count
        // as the same.
        return comparable.Length > 0 && SwiftText.CanonicallyEqual(comparable, Comparable(second));
    }

    /// <summary>
    /// Whitespace runs collapse to single spaces. For example, "a \n b" becomes "a b", assuming
    /// SplitWhere drops the empty pieces.
    /// </summary>
    internal static string Comparable(string text) =>
        string.Join(" ", SwiftText.SplitWhere(Cleaned(text), SwiftText.IsWhitespace));

    /// <summary>The snapshot's selected text, or null when the selection cannot be read from its text.</summary>
    internal static string? LiveText(TextSnapshot snapshot) =>
        snapshot.FieldSignals.CanvasTextTarget ||
        snapshot.SelectionStart < 0 ||
        snapshot.SelectionLength < 0 ||
        snapshot.SelectionStart > snapshot.Text.Length - snapshot.SelectionLength
            ? null
            : snapshot.Text.Substring(snapshot.SelectionStart, snapshot.SelectionLength);

    /// <summary>
    /// Text that is readable but has no letters or digits counts the same as no selection.
    /// </summary>
    internal static string? Usable(TextSnapshot snapshot) =>
        LiveText(snapshot) is { } text && IsUsable(text) ? text : null;

    /// <summary>Whether the live selection no longer matches the field text this selection was read from.</summary>
    internal bool MovedOn(TextSnapshot live) =>
        FieldText is { } fieldText && LiveText(live) is { } text && !SameText(text, fieldText);

    /// <summary>
    /// A character made only of invisibles is ignorable, as is whitespace.
    /// </summary>
    internal static bool IsIgnorable(string character) =>
        SwiftText.IsWhitespace(character) || character.All(unit => Array.IndexOf(Invisible, unit) >= 0);

    /// <summary>Whether the accessibility value misrepresents inline emoji or drops block breaks.</summary>
    internal static bool ReadsByCopy(CaretProfile caret) =>
        caret.AxValueSplitsInlineEmoji ||
        caret.AxValueSpellsInlineEmojiShortcode ||
        caret.AxValueOmitsInlineEmoji ||
        caret.AxSelectionDropsBlockNewlines;

    /// <summary>Whether the apply read needs the copied selection for its blanks and breaks.</summary>
    internal static bool TakesBlankLinesFromCopy(
        bool readsDropBlankLines, CaretProfile caret, string read) =>
        readsDropBlankLines && !ReadsByCopy(caret) &&
        SwiftText.Characters(SwiftText.TrimmingWhitespacesAndNewlines(read)).Any(SwiftText.IsNewline);

    /// <summary>
    /// An apply read taken from the selection's own copy: its plain text, or, for blank lines, the
    /// field text with the copy's line structure. Null when the result holds nothing to rewrite.
    /// </summary>
    internal static string? CopiedRead(
        string fieldText, CopiedSelection copied, bool forBlankLines,
        ApplyProfile apply) =>
        (!forBlankLines
            ? SelectionFormat.CopiedText(copied, apply)
            : ClipboardHtml.Fragment(copied.Html) is { } html ? WithCopiedLines(fieldText, html) : null) is { } read && IsUsable(read) ? read : null;

    /// <summary>
    /// The field text with the blank lines a break-stripping read dropped, taken from the line
    /// structure the copied markup carries.
    /// </summary>
    internal static string? WithCopiedLines(string selected, string html)
    {
        if (SelectionFormat.CopiedLines(html) is not { } copiedLines)
            return null;
        return WithValueBreaks(selected, string.Join("\n", copiedLines));
    }

    /// <summary>
    /// The selection as it appears in the value, breaks included, when its visible characters occur
    /// there exactly once and the value adds line breaks; the selection's own outer whitespace is kept.
    /// </summary>
    internal static string? WithValueBreaks(string selected, string value)
    {
        // The key keeps only visible characters, so the selection's own whitespace and zero-widths
        // don't decide the match; an all-blank selection has nothing to locate.
        string[] key = SwiftText.ComparableCharacters(selected).Where(character => !IsIgnorable(character)).ToArray();
        if (key.Length is 0)
            return null;

        string[] displayed = SwiftText.Characters(value);
        string[] comparable = SwiftText.ComparableCharacters(value);
        List<string> characters = [];
        List<(int Start, int End)> ranges = [];
        int offset = 0;
        for (int index = 0; index < displayed.Length; index++)
        {
            // Ignorable characters are skipped for matching, but offset still advances past them,
            // so each range holds that character's UTF-16 span in value.
            if (!IsIgnorable(displayed[index]))
            {
                characters.Add(comparable[index]);
                ranges.Add((offset, offset + displayed[index].Length));
            }
            offset += displayed[index].Length;
        }

        // The match must be unique. Take(2) stops after a second hit, and two or more hits, like
        // none, give null, because the breaks would then be ambiguous. Comparing the first
        // character before SequenceEqual skips most candidates cheaply.
        if (characters.Count < key.Length ||
            Enumerable.Range(0, characters.Count - key.Length + 1)
                .Where(candidate => characters[candidate] == key[0] &&
                    characters.Skip(candidate).Take(key.Length).SequenceEqual(key, StringComparer.Ordinal))
                .Take(2).ToArray() is not [int start])
            return null;
        // This runs from the first matched character's start to the last one's end, so breaks and
        // blanks between them come from value, and whitespace outside the match does not.
        string between = value[ranges[start].Start..ranges[start + key.Length - 1].End];
        int Breaks(string text) => SwiftText.Characters(text).Count(SwiftText.IsNewline);
        // The value must add line breaks beyond what the trimmed selection already has. For
        // example, a selection with 1 break against a span with 3 is taken, while equal counts
        // give null.
        if (Breaks(between) <= Breaks(SwiftText.TrimmingWhitespacesAndNewlines(selected)))
            return null;
        string[] selection = SwiftText.Characters(selected);
        // The selection's own outer whitespace wraps the result, since the span above excludes it.
        string prefix = string.Concat(selection.TakeWhile(SwiftText.IsWhitespace));
        string suffix = string.Concat(Enumerable.Reverse(selection).TakeWhile(SwiftText.IsWhitespace).Reverse());
        return prefix + between + suffix;
    }

    /// <summary>
    /// Whether the selection holds exactly the field's content, ignoring whitespace and object
    /// replacement markers.
    /// </summary>
    internal static bool CoversField(string selected, string value)
    {
        // U+FFFC object replacement markers and whitespace are dropped, so embedded objects and
        // layout don't affect coverage.
        static string Key(string text) => string.Concat(SwiftText.Characters(Cleaned(text)).Where(character => !SwiftText.IsWhitespace(character) && character != "￼"));
        string key = Key(selected);
        return key.Length > 0 && SwiftText.CanonicallyEqual(key, Key(value));
    }

    /// <summary>
    /// A keyboard/context-menu read's session origin: the END of the text.
    /// </summary>
    internal static WritingContext SessionOrigin(WritingContext read, string text)
    {
        // Paragraph treats the cleaned text as the whole paragraph, with the caret at its end
        // (cleaned.Length).
        string cleaned = Cleaned(text);
        return read with
        {
            Snapshot = EndAnchored(read.Snapshot) with { InlineRuns = null },
            Paragraph = new(cleaned, cleaned.Length, new(0, cleaned.Length), cleaned, cleaned.Length, cleaned, ""),
        };
    }

    /// <summary>
    /// The snapshot with the caret anchor moved onto the selection's end, when that end is known.
    /// </summary>
    internal static TextSnapshot EndAnchored(TextSnapshot snapshot) =>
        snapshot.SelectionEndCaret is { IsValid: true } end ? snapshot with { CaretBounds = end } : snapshot;

    /// <summary>
    /// The target with its caret and field bounds replaced by a zero-width band centred on the
    /// pointer position.
    /// </summary>
    internal static WritingContext PointerAnchored(WritingContext target, double x, double y)
    {
        // The band is 20 points tall at the target's scale, centred vertically on y, with zero
        // width at x.
        double height = 20 * target.Snapshot.PixelsPerPoint;
        ScreenRect band = new(x, y - height / 2, 0, height);
        return target with { Snapshot = target.Snapshot with { CaretBounds = band, FieldBounds = band } };
    }

    /// <summary>
    /// Whether the selection bounds and its end caret are valid and lie within the canvas viewport.
    /// </summary>
    internal static bool NativeCanvasSelectionGeometry(ScreenRect viewport, ScreenRect? bounds, ScreenRect? end) =>
        viewport.IsValid && bounds is { IsValid: true, Width: > 0, Height: > 1 } rectangle && end is { IsValid: true, Height: > 1 } boundary &&
        boundary.X >= rectangle.X && boundary.X <= rectangle.Right && boundary.Y >= rectangle.Y &&
        rectangle.X >= viewport.X && rectangle.Right <= viewport.Right && rectangle.Y >= viewport.Y && rectangle.Bottom <= viewport.Bottom && boundary.Bottom <= rectangle.Bottom;

    /// <summary>
    /// The snapshot's geometry for presenting over a canvas: the native selection when it lies in the
    /// viewport, otherwise a native selection popover's fit band, otherwise the viewport itself.
    /// </summary>
    internal static TextSnapshot? CanvasPresentation(TextSnapshot source)
    {
        // Without a valid, non-empty viewport there is no canvas geometry to present over.
        if (source.CanvasViewportBounds is not { IsValid: true, Width: > 0 } viewport)
            return null;
        bool nativeSelection = NativeCanvasSelectionGeometry(viewport, source.SelectionBounds, source.SelectionEndCaret);
        // A popover handoff is used only when the native selection fails the viewport checks; its
        // selection geometry is cleared so placement follows the handoff bounds.
        if (!nativeSelection && source.SelectionPopover is { } handoff)
        {
            return source with
            {
                FieldBounds = handoff.FitBand,
                SelectionBounds = null,
                SelectionEndCaret = null,
                RephrasePlacementBounds = handoff.Bounds,
            };
        }
        // With a native selection, placement anchors on its end caret. Otherwise the viewport
        // stands in for both the selection and the placement.
        return source with
        {
            FieldBounds = viewport,
            SelectionBounds = nativeSelection ? source.SelectionBounds : viewport,
            SelectionEndCaret = nativeSelection ? source.SelectionEndCaret : null,
            RephrasePlacementBounds = nativeSelection ? source.SelectionEndCaret : viewport,
            SelectionPopover = null,
        };
    }

    /// <summary>
    /// Whether Tab still belongs to the target instead of to a deferred rephrase: only while no popup
    /// is visible and the outcome replays Tab.
    /// </summary>
    internal static bool GivesTabBack(EditOutcome outcome, bool popupVisible) =>
        !popupVisible && TabApplyPolicy.ReplaysTab(outcome);
}

/// <summary>
/// The decisions the periodic app-restart checks revolve around, isolated from the controller's
/// clock and settings so edge cases are testable.
/// </summary>
internal static class RestartPolicy
{
    /// <summary>
    /// Deferred work applies once idle long enough, or once it has waited past the cap even without
    /// idle time.
    /// </summary>
    internal static bool ShouldApplyDeferred(
        TimeSpan idleFor, TimeSpan idleThreshold, TimeSpan? pendingFor, TimeSpan stalenessCap) =>
        idleFor >= idleThreshold || (pendingFor is { } waiting && waiting >= stalenessCap);

    /// <summary>Restart when no work is in flight, or once the wait has reached the cap.</summary>
    internal static bool ShouldRestartNow(bool workInFlight, TimeSpan waitedFor, TimeSpan cap) =>
        !workInFlight || waitedFor >= cap;

    /// <summary>
    /// Typing the machine lost (post-wake or post-throttle) must not read as the user's absence.
    /// </summary>
    internal static TimeSpan EffectiveIdle(TimeSpan inputIdle, TimeSpan? sinceResume) =>
        sinceResume is { } since && since < inputIdle
            ? since < TimeSpan.Zero ? TimeSpan.Zero : since
            : inputIdle;

    /// <summary>The slack a tick may arrive late by before it counts as a pause.</summary>
    internal static readonly TimeSpan PausedAfter = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Whether a tick arrived later than its interval plus the allowed slack.
    /// </summary>
    internal static bool WasPaused(TimeSpan elapsed, TimeSpan interval) => elapsed > interval + PausedAfter;

    /// <summary>
    /// The awake time a tick elapsed over, for the work budget, capped at two ticks.
    /// </summary>
    internal static TimeSpan AwakeCredit(TimeSpan elapsed, TimeSpan tick) =>
        elapsed <= TimeSpan.Zero ? TimeSpan.Zero : elapsed > tick * 2 ? tick * 2 : elapsed;
}
