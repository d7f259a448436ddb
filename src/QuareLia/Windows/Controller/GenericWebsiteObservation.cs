/*
 * Builds a bounded, line-prefixed Markdown snapshot of the web page region around a focused
 * accessibility element, then provides helpers that compare, fingerprint, trim and mask such
 * snapshots. Read climbs to the enclosing web area, selects a region and renders its blocks under
 * a header plus FOCUS and OWN_TEXT lines. It records in a shared, locked hash list whether that
 * capture showed only the user's side, which ShowsOnlyUsersSide later queries with the same text.
 * SplitMaskLines breaks a snapshot into literal and text fragments so that MaskLines.Joined can
 * rebuild it with replacement texts.
 */
using System.Text;
using System.Diagnostics;
using System.Text.RegularExpressions;
using QuareLia.Windows.LLM;
using static QuareLia.Windows.LLM.SwiftText;
using Fragment = QuareLia.Windows.Controller.GenericWebsiteObservation.Fragment;
using MaskLines = QuareLia.Windows.Controller.GenericWebsiteObservation.MaskLines;

namespace QuareLia.Windows.Controller;

using Accessibility;

static class GenericWebsiteObservation {
    internal const string Header = "WEBSITE_OBSERVATION\n";
    // Hashes of recent observations that showed only the user's side.
    static readonly List<int> OneSidedReads = [];

    /// <summary>
    /// Matches by ordinal hash of the exact text Read returned, so it is true only while that hash
    /// is among the at most 16 kept entries.
    /// </summary>
    internal static bool ShowsOnlyUsersSide(string observation) {
        var hash = StringComparer.Ordinal.GetHashCode(observation);
        lock (OneSidedReads) return OneSidedReads.Contains(hash);
    }

    static void NoteSides(string observation, bool onlyUsersSide) {
        var hash = StringComparer.Ordinal.GetHashCode(observation);
        lock (OneSidedReads) {
            // Move a repeatedly-probed page to the ring's end.
            OneSidedReads.RemoveAll(read => read == hash);
            // A two-sided read removes the hash and adds nothing, so an earlier one-sided record
            // for the same text is cleared.
            if (onlyUsersSide) OneSidedReads.Add(hash);
            // At most one entry is added per call, so dropping the single oldest entry keeps the
            // list at 16.
            if (OneSidedReads.Count > 16) OneSidedReads.RemoveAt(0);
        }
    }

    /// Reads scoped browser Markdown around the focused element.
    internal static string Read(
        AccessibilityElement focused, IReadOnlyList<string>? ownTexts = null) {
        var started = Stopwatch.GetTimestamp();
        var path = new List<AccessibilityElement>();
        // Walks at most 48 ancestors, nearest parent first, and stops at the first AXWebArea, so
        // the last entry is the web area only if one was found within that limit.
        for (var ancestor = focused.Parent; ancestor != null && path.Count < 48; ancestor = ancestor.Parent) {
            path.Add(ancestor);
            if (ancestor.Role == "AXWebArea") break;
        }
        // A missing frame, an unusable overlap of the web area with the window (the window frame
        // defaults to the area itself) or no selectable region returns "" before NoteSides runs.
        if (path.LastOrDefault() is not { Role: "AXWebArea", Frame: { } area }
            || focused.Frame is not { } focusedFrame
            || (ElementFrame?)WebsiteInputRegion.Intersection(area, focused.Window.Frame ?? area) is not { } intersection
            || !WebsiteInputRegion.Usable(intersection)
            || WebsiteInputRegion.Select(path, intersection, focusedFrame) is not { } selected) return "";
        var capture = WebsiteMarkdown.Read(selected, focused, path, focusedFrame);
        if (!capture.HasPageEvidence) return "";
        // The focus label is the first of placeholder, description and title that is non-empty
        // after cleaning.
        var fallback = new[] { focused.Placeholder, focused.Description, focused.Title }
                .Where(v => v != null).Select(WebsiteMarkdown.Clean).FirstOrDefault(v => v.Length > 0) ?? "";
        // This label is only a scope cue, so cap it.
        List<string> focus = [$"FOCUS|{focused.Role} {SwiftText.Prefix(fallback, 100)}"];
        // Name our own recent inserts so later diffs can tell them apart.
        focus.AddRange((ownTexts ?? []).TakeLast(2).Select(t => "OWN_TEXT|" + SwiftText.Prefix(WebsiteMarkdown.Clean(t), 180)));
        var prefix = Header + string.Join("\n", focus) + "\n\n";
        // Blocks get whatever remains of 1750 characters after the prefix; a 250-character prefix
        // leaves 1500, and a prefix over 1750 leaves 0.
        var body = WebsiteMarkdown.Bounded(capture.Blocks, Math.Max(0, 1750 - SwiftText.Count(prefix)));
        DebugLog.Context(() => $"website AX capture: visitedNodes={capture.VisitedNodes} blocks={capture.Blocks.Count}");
        DebugLog.Chunked(DebugLog.Group.Context, "scoped website AX Markdown", () => prefix + body, 800);
        // An empty body yields "", and NoteSides still records that empty string.
        var result = body.Length == 0 ? "" : prefix + body;
        NoteSides(result, capture.OnlyUsersSide);
        DebugLog.Benchmark(() => $"phase=website_capture ms={DebugLog.Milliseconds(started)} chars={SwiftText.Count(result)}");
        return result;
    }

    internal static string Fingerprint(string context) {
        var survivingSnapshots = 0;
        var lines = new List<string>();
        // Only message lines count, so FOCUS, OWN_TEXT and header changes never alter the
        // fingerprint.
        foreach (var line in context.Split(['\n']).Where(IsMessageText)) {
            // Coordinates and digits are removed, so moves and counters do not change the line;
            // "AXStaticText(12,-40)|Sent 3 min" becomes "AXStaticText|Sent  min".
            if (!SwiftText.HasPrefix(line, "OCR|")) { lines.Add(Regex.Replace(Regex.Replace(line, @"\(-?\d+,-?\d+\)", ""), @"\d", "")); continue; }
            ++survivingSnapshots;
            var words = SwiftText.SplitWhere(SwiftText.FoldingDiacriticsAndCase(SwiftText.DroppingFirst(line, 4)), c => !SwiftText.IsLetter(c)).Where(w => SwiftText.Count(w) >= 3).ToList();
            // The first OCR line keeps its last 40 words and later ones their first 40; sorting
            // makes word order irrelevant.
            var source = survivingSnapshots == 1 ? words.TakeLast(40) : words.Take(40);
            lines.Add("OCR|" + string.Join(' ', source.OrderBy(w => w, Comparer<string>.Create(Compare))));
        }
        return string.Join('\n', lines);
    }

    static bool IsMessageText(string line) {
        if (SwiftText.HasPrefix(line, "OCR|")) return true;
        // Focus, own-text and header lines are structure, not message text.
        if (SwiftText.HasPrefix(line, "FOCUS|") || SwiftText.HasPrefix(line, "OWN_TEXT|") || line == Header.TrimEnd('\n')) return false;
        // A line without a leading Role(x,y) token is treated as message text.
        if (Regex.Match(line, @"^[A-Za-z]+(?=\(-?\d+,-?\d+\))") is not { Success: true } role) return true;
        // Text roles count as content; an image counts only with a long enough
        // description; other roles do not.
        if (role.Value is "AXStaticText" or "AXTextArea" or "AXTextField") return true;
        if (role.Value != "AXImage") return false;
        var separator = SwiftText.IndexOfCharacter(line, '|');
        // Only characters after the first '|' count, so an image needs a description of more than
        // 25 characters.
        return separator >= 0 && SwiftText.Count(line[(separator + 1)..]) > 25;
    }

    /// Diff as a multiset so a reread or scroll does not count repeated lines twice.
    internal static int NewLines(string current, string previous) {
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var line in previous.Split(['\n'], StringSplitOptions.RemoveEmptyEntries)) counts[line] = counts.GetValueOrDefault(line) + 1;
        var added = 0;
        foreach (var line in current.Split(['\n'], StringSplitOptions.RemoveEmptyEntries))
            if (counts.TryGetValue(line, out var remaining) && remaining > 0) counts[line] = remaining - 1; else ++added;
        return added;
    }

    internal static bool AddsContent(string current, string previous) => NewLines(current, previous) > 0;
    internal static string? FocusLine(string context) => context.Split(['\n']).FirstOrDefault(line => line.StartsWith("FOCUS|", StringComparison.Ordinal));
    /// <summary>
    /// Joins the surface, the FOCUS and OWN_TEXT lines and the fingerprint, so two snapshots share
    /// a key only when all three agree.
    /// </summary>
    internal static string ClassificationKey(string surface, string markdown) => surface + "\n"
        + string.Join('\n', markdown.Split(['\n']).Where(l => l.StartsWith("FOCUS|", StringComparison.Ordinal) || l.StartsWith("OWN_TEXT|", StringComparison.Ordinal)))
        + "\n" + Fingerprint(markdown);

    /// Website-only last-block cap. Preserve the header and trim complete AX
    /// blocks only, avoiding OCR/Markdown character truncation.
    internal static string Trim(string context, int maxChars) {
        if (SwiftText.Count(context) <= maxChars) return context;
        // The header and focus lines end at the first blank line; without one, the text is not a
        // trimmable snapshot and "" is returned.
        var separator = context.IndexOf("\n\n", StringComparison.Ordinal);
        if (separator < 0) return "";
        var body = context[..(separator + 2)];
        // Whole blocks are refitted into the budget left after the kept prefix; if none fits, the
        // result is "" rather than a bare header.
        var trimmed = WebsiteMarkdown.Bounded(WebsiteMarkdown.Blocks(context[(separator + 2)..]), Math.Max(0, maxChars - SwiftText.Count(body)));
        return trimmed.Length == 0 ? "" : body + trimmed;
    }

    internal static MaskLines? SplitMaskLines(string context) {
        // Text without the header is not a snapshot and yields null.
        if (!context.StartsWith(Header, StringComparison.Ordinal)) return null;
        List<string> texts = [];
        List<IReadOnlyList<Fragment>> lines = [];
        foreach (var row in context.Split(['\n'])) {
            // The leading structural markup (tag, role, speaker label, quote, heading, list or
            // checkbox marker, bold field label) is kept as a literal so that only the content
            // gets masked.
            var prefix = row == Header.TrimEnd('\n') ? row : Regex.Match(row,
                @"^(?:FOCUS\|(?:AX[A-Za-z]+(?: |$))?|(?:OWN_TEXT|OCR)\||(?:  )+\[(?:USER|OTHER)\]: |(?:> )*(?:#{1,6} |[-+] (?:\[[ x]\] )?|\d+\. )?(?:\[(?:USER|OTHER)\]: )?(?:\*\*(?:Button|Input|Option|Image|Focused input):\*\* )?)").Value;
            List<Fragment> parts = [new(prefix)];
            StringBuilder text = new(), original = new();
            // Whitespace-only runs stay literal; other runs get the next text index and keep their
            // escaped source for Joined.
            void Flush() {
                if (text.Length == 0) return;
                if (string.IsNullOrWhiteSpace(text.ToString())) parts.Add(new(original.ToString()));
                else { parts.Add(new(Index: texts.Count, Original: original.ToString())); texts.Add(text.ToString()); }
                text.Clear(); original.Clear();
            }
            if (row.StartsWith("FOCUS|", StringComparison.Ordinal) || row.StartsWith("OWN_TEXT|", StringComparison.Ordinal)) {
                var user = row[prefix.Length..];
                // The remainder of a FOCUS or OWN_TEXT line becomes one text with no Original, so
                // Joined inserts its masked form without escaping.
                if (user.Length > 0) { parts.Add(new(Index: texts.Count)); texts.Add(user); }
                lines.Add(parts);
                continue;
            }
            var body = row[prefix.Length..];
            for (var i = 0; i < body.Length; ++i) {
                var character = body[i];
                // An escaped character enters the text unescaped and the original with its
                // backslash: "a\*b" gives text "a*b" and original "a\*b".
                if (character == '\\' && i + 1 < body.Length && @"\`*_{}[]<>|#-+.".Contains(body[i + 1])) {
                    text.Append(body[i + 1]); original.Append(body.AsSpan(i, 2)); ++i;
                } else if ("[]()|".Contains(character)) { Flush(); parts.Add(new(character.ToString())); }
                else if (character == '*' && i + 1 < body.Length && body[i + 1] == '*') { Flush(); parts.Add(new("**")); ++i; }
                else { text.Append(character); original.Append(character); }
            }
            Flush();
            lines.Add(parts);
        }
        return new(texts, lines);
    }

    /// <summary>
    /// A fragment is either a literal or a reference by index into Texts, with the escaped source
    /// text in Original when one was captured.
    /// </summary>
    internal sealed record Fragment(
        string Literal = "", int? Index = null, string? Original = null);

    internal sealed record MaskLines(
        IReadOnlyList<string> Texts,
        IReadOnlyList<IReadOnlyList<Fragment>> Lines) {
        internal string? Joined(IReadOnlyList<string> masked) {
            // Each masked entry replaces the text at the same index, so a count mismatch cannot be
            // mapped and yields null.
            if (masked.Count != Texts.Count) return null;
            // An unchanged text restores its original escaped form, a changed one is escaped
            // again, and fragments without Original take the masked text as it is.
            return string.Join("\n", Lines.Select(line => string.Concat(line.Select(part =>
                part.Index is { } index ? part.Original is null ? masked[index]
                    : masked[index] == Texts[index] ? part.Original
                    : WebsiteMarkdown.EscapeMaskedText(masked[index]) : part.Literal))));
        }
    }
}
