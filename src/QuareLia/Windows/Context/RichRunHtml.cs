/*
 * Carries inline formatting from an HTML fragment over to corrected plain text. ParseRuns walks
 * the markup into styled text runs, RichRunText.Align spreads those styles over the new text, and
 * BuildHtml or BuildExplicitHtml write the runs back as markup. ReplacedHtml applies this to one
 * line of a whole field: it splits the field at line tags, finds the segment whose text matches
 * the original paragraph and splices the rebuilt markup in place of that segment. Teams emoji
 * elements are swapped for private-use sentinel characters before parsing and swapped back after
 * building, so each one passes through alignment as a single character.
 */
using System.CodeDom.Compiler;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using QuareLia.Windows.Accessibility;
using QuareLia.Windows.LLM;

namespace QuareLia.Windows.Context;

internal static partial class RichRunHtml
{
    /// <summary>
    /// Non-breaking space, turned into a plain space before text is compared or aligned.
    /// </summary>
    private const string NoBreakSpace = "\u00A0";

    /// <summary>
    /// Returns null when there is nothing to carry over: empty corrected text, original markup with
    /// only plain runs, or an alignment that leaves no styled run.
    /// </summary>
    internal static string? ReformattedHtml(string originalHtml, string corrected)
    {
        if (corrected.Length == 0) { return null; }
        Run[] runs = ParseRuns(originalHtml);
        if (!runs.Any(run => !run.Style.IsPlain)) { return null; }
        Run[] aligned = RichRunText.Align(runs, corrected);
        if (!aligned.Any(run => !run.Style.IsPlain)) { return null; }
        return BuildHtml(aligned);
    }

    /// <summary>
    /// Finds the line of wholeFieldHtml whose text equals originalParagraph and returns the whole
    /// field with only that line rebuilt around finalText. Returns null if finalText is empty or no
    /// line matches. The first matching segment wins.
    /// </summary>
    internal static string? ReplacedHtml(string wholeFieldHtml, string originalParagraph, string finalText, bool includeFontFamily = false)
    {
        if (finalText.Length == 0) { return null; }
        // List markers are removed from the paragraph before matching. When any were removed,
        // finalText is stripped the same way below, so the line and its replacement are treated
        // alike.
        string markerless = SlackRichText.StrippingListMarker(originalParagraph);
        string markerlessNormalized = Normalize(markerless);
        if (markerlessNormalized.Length == 0) { return null; }
        bool markersStripped = markerless != originalParagraph;

        // A leading meta tag is kept out of every segment, so it is never taken as line text.
        int bodyStart = 0;
        Match metaMatch = LeadingMeta().Match(wholeFieldHtml);
        if (metaMatch.Success) { bodyStart = metaMatch.Index + metaMatch.Length; }

        // Segments are the stretches between line boundaries: br, or opening and closing p, li,
        // ol, ul and div tags. The tags themselves stay in the field untouched. Example:
        // "<p>a</p><p>b</p>" gives the segments "a" and "b".
        var segments = new List<(int Location, int Length)>();
        int cursor = bodyStart;
        foreach (Match boundary in LineBoundary().Matches(wholeFieldHtml, bodyStart))
        {
            if (boundary.Index > cursor) { segments.Add((cursor, boundary.Index - cursor)); }
            cursor = boundary.Index + boundary.Length;
        }
        // Text after the last boundary forms the final segment.
        if (cursor < wholeFieldHtml.Length) { segments.Add((cursor, wholeFieldHtml.Length - cursor)); }

        foreach (var segment in segments)
        {
            int location = segment.Location;
            int length = segment.Length;
            var (segmentHtml, elements) = MarkingEmojiElements(wholeFieldHtml.Substring(location, length));
            // Non-breaking spaces become plain spaces, so the runs carry ordinary spaces into
            // alignment.
            Run[] runs = ParseRuns(segmentHtml, includeFontFamily)
                .Select(run => run with { Text = run.Text.Replace(NoBreakSpace, " ") }).ToArray();
            string finalPlain = markersStripped ? SlackRichText.StrippingListMarker(finalText) : finalText;

            // Segments holding emoji elements take their own path. A null result means this
            // segment is not the paragraph, so the search moves on.
            if (elements.Count > 0)
            {
                string? rebuilt = RebuiltKeepingEmoji(runs, elements, markerless, finalPlain);
                if (rebuilt == null) { continue; }
                return wholeFieldHtml.Substring(0, location) + rebuilt + wholeFieldHtml.Substring(location + length);
            }
            // Text is compared after Normalize, so entity spelling, zero-width characters and runs
            // of whitespace don't block a match. Whitespace-only segments normalize to empty and
            // are skipped.
            string plainSegment = Normalize(string.Concat(runs.Select(run => run.Text)));
            if (plainSegment.Length == 0) { continue; }
            if (plainSegment != markerlessNormalized) { continue; }
            Run[] aligned = RichRunText.Align(runs, finalPlain);
            string newSegment = BuildHtml(aligned);
            return wholeFieldHtml.Substring(0, location) + newSegment + wholeFieldHtml.Substring(location + length);
        }
        return null;
    }

    /// <summary>
    /// Index 0 gives U+F0000, index 1 gives U+F0001, and so on in Supplementary Private Use Area-A.
    /// Each sentinel is a surrogate pair in UTF-16.
    /// </summary>
    internal static string EmojiSentinel(int index) => char.ConvertFromUtf32(0xF0000 + index);

    /// <summary>
    /// Replaces each Teams emoji element with the sentinel for its position in the returned list,
    /// so sentinel n stands for Elements[n]. The emoji text comes from the element's itemscope
    /// attribute. When that attribute is empty, U+FFFC is recorded instead.
    /// </summary>
    internal static (string Html, List<EmojiElement> Elements) MarkingEmojiElements(string html)
    {
        // A cheap substring test returns the html unchanged, with no elements, before the regex is
        // run.
        if (!html.Contains("schema.skype.com/Emoji", StringComparison.Ordinal))
        { return (html, new List<EmojiElement>()); }
        var marked = new StringBuilder();
        var elements = new List<EmojiElement>();
        int cursor = 0;
        foreach (Match match in TeamsEmojiElement().Matches(html))
        {
            string element = match.Value;
            int close = element.IndexOf('>');
            // Only the opening tag is searched, so attributes inside the element's content can't
            // be picked up.
            string openTag = close < 0 ? element : element.Substring(0, close);
            string emoji = DecodeEntities(AttributeValue("itemscope", openTag));
            marked.Append(html, cursor, match.Index - cursor).Append(EmojiSentinel(elements.Count));
            elements.Add(new EmojiElement(element, emoji.Length == 0 ? "\uFFFC" : emoji));
            cursor = match.Index + match.Length;
        }
        marked.Append(html, cursor, html.Length - cursor);
        return (marked.ToString(), elements);
    }

    /// <summary>
    /// Rebuilds an emoji-bearing segment for corrected text. runs come from the segment, with
    /// sentinels in place of elements. original is the paragraph text, where the same emoji appear
    /// as characters or shortcodes. Returns null when the segment's text doesn't match original,
    /// which ReplacedHtml treats as a non-matching segment.
    /// </summary>
    internal static string? RebuiltKeepingEmoji(IReadOnlyList<Run> runs, IReadOnlyList<EmojiElement> elements, string original, string corrected)
    {
        string aligned = string.Concat(runs.Select(run => run.Text));
        var alignedTokens = EmojiTokens(aligned);
        var originalTokens = EmojiTokens(original);
        // Every emoji token is masked to U+FFFC, so a sentinel in the segment and the emoji
        // character or shortcode in the paragraph compare equal. Example: the segment "Hi " plus
        // sentinel 0 and the paragraph "Hi :smile:" both become "Hi " plus U+FFFC.
        string originalFloor = Normalize(Masked(original, originalTokens));
        if (originalFloor.Length == 0) { return null; }

        // With equal masked text and equal token counts, token i of original and token i of the
        // segment are the same emoji, which the loop below relies on.
        if (Normalize(Masked(aligned, alignedTokens)) == originalFloor && alignedTokens.Count == originalTokens.Count)
        {
            var rebuilt = new StringBuilder();
            int emojiIndex = 0;
            int cursor = 0;
            // Each emoji in corrected is matched, in order, to the next unused original token with
            // the same key. It is then replaced by the segment token at that position, normally a
            // sentinel. Unmatched emoji stay as written. Example: with original "a 🙂 b 🙂" and
            // corrected "🙂 x", the 🙂 matches index 0, so the segment token 0 is used and the
            // search for later emoji starts at 1.
            foreach (var token in EmojiTokens(corrected))
            {
                rebuilt.Append(corrected, cursor, token.Start - cursor);
                cursor = token.End;
                string key = EmojiKey(token.Text);
                int match = -1;
                for (int index = emojiIndex; index < originalTokens.Count; index++)
                {
                    if (EmojiKey(originalTokens[index].Text) == key) { match = index; break; }
                }
                if (match < 0) { rebuilt.Append(token.Text); continue; }
                emojiIndex = match + 1;
                rebuilt.Append(alignedTokens[match].Text);
            }
            rebuilt.Append(corrected, cursor, corrected.Length - cursor);
            // Sentinels pass through Align and Escape as ordinary characters. Each is then
            // replaced with its element's stored markup.
            string html = BuildHtml(RichRunText.Align(runs, rebuilt.ToString()));
            for (int index = 0; index < elements.Count; index++)
            {
                html = html.Replace(EmojiSentinel(index), elements[index].Html, StringComparison.Ordinal);
            }
            return html;
        }

        // Fallback when the masked comparison fails. All sentinels are removed from the runs, and
        // the segment still matches if its remaining text equals original, as when the paragraph
        // text leaves the emoji out. The elements are not put back in this path.
        string[] sentinels = Enumerable.Range(0, elements.Count).Select(EmojiSentinel).ToArray();
        Run[] stripped = runs.Select(run => run with
        {
            Text = sentinels.Aggregate(run.Text, (text, sentinel) => text.Replace(sentinel, "", StringComparison.Ordinal))
        }).ToArray();
        if (Normalize(string.Concat(stripped.Select(run => run.Text))) != Normalize(original)) { return null; }
        // Removing sentinels can leave runs empty and separate neighbours that share a style, so
        // Coalesce tidies the runs before alignment.
        return BuildHtml(RichRunText.Align(Coalesce(stripped), corrected));
    }

    /// <summary>
    /// Splits text into emoji tokens with UTF-16 start and exclusive end offsets. A token is a
    /// sentinel, a single element that InlineEmojiRepair.IsEmoji accepts, or a :shortcode: of
    /// letters, numbers, underscores and hyphens.
    /// </summary>
    internal static List<EmojiToken> EmojiTokens(string text)
    {
        var tokens = new List<EmojiToken>();
        string[] characters = text.Characters();
        // offsets[i] is the UTF-16 index where element i starts. Example: the elements "a", "🙂"
        // and "b" have lengths 1, 2 and 1, giving offsets 0, 1, 3 and 4.
        var offsets = new int[characters.Length + 1];
        for (int index = 0; index < characters.Length; index++) { offsets[index + 1] = offsets[index] + characters[index].Length; }
        int position = 0;
        while (position < characters.Length)
        {
            string character = characters[position];
            if (IsSentinel(character) || InlineEmojiRepair.IsEmoji(character))
            {
                tokens.Add(new EmojiToken(offsets[position], offsets[position + 1], character));
                position++;
                continue;
            }
            if (character == ":")
            {
                // A colon pairs only with the next colon. If the text between them is empty or
                // holds any other character, just the first colon is skipped, so the second can
                // still open a shortcode. Example: in "a: b :smile:" the colon after a fails on
                // the spaces, and ":smile:" is still found.
                int close = -1;
                for (int search = position + 1; search < characters.Length; search++)
                {
                    if (characters[search] == ":") { close = search; break; }
                }
                if (close > position + 1)
                {
                    string[] inner = characters[(position + 1)..close];
                    if (inner.All(unit => unit.IsLetter() || unit.IsNumber() || unit == "_" || unit == "-"))
                    {
                        tokens.Add(new EmojiToken(offsets[position], offsets[close + 1], text[offsets[position]..offsets[close + 1]]));
                        position = close + 1;
                        continue;
                    }
                }
            }
            position++;
        }
        return tokens;
    }

    private static bool IsSentinel(string character)
    {
        // The string must be exactly one code point, and that code point must lie within U+F0000
        // to U+FFFFD, the range EmojiSentinel draws from.
        if (!Rune.TryGetRuneAt(character, 0, out var rune) || rune.Utf16SequenceLength != character.Length) { return false; }
        int value = rune.Value;
        return value >= 0xF0000 && value <= 0xFFFFD;
    }

    /// <summary>
    /// Replaces each token span with U+FFFC. Tokens must be in order and must not overlap, as
    /// EmojiTokens returns them.
    /// </summary>
    private static string Masked(string text, IReadOnlyList<EmojiToken> tokens)
    {
        var builder = new StringBuilder();
        int cursor = 0;
        foreach (var token in tokens)
        {
            builder.Append(text, cursor, token.Start - cursor).Append('\uFFFC');
            cursor = token.End;
        }
        return builder.Append(text, cursor, text.Length - cursor).ToString();
    }

    /// <summary>
    /// Drops U+FE0F, so an emoji with and without the emoji-presentation selector gets the same
    /// key.
    /// </summary>
    private static string EmojiKey(string token) => token.Replace("\uFE0F", "", StringComparison.Ordinal);

    /// <summary>
    /// Drops empty runs and merges adjacent runs with equal style, keeping their order.
    /// </summary>
    private static Run[] Coalesce(IEnumerable<Run> runs)
    {
        var merged = new List<Run>();
        foreach (var run in runs)
        {
            if (run.Text.Length == 0) { continue; }
            if (merged.Count > 0 && merged[^1].Style == run.Style)
            {
                merged[^1] = merged[^1] with { Text = merged[^1].Text + run.Text };
            }
            else { merged.Add(run); }
        }
        return merged.ToArray();
    }

    /// <summary>
    /// Splices finalText into full over the given range. When the range runs outside full,
    /// finalText alone is returned in place of the whole field.
    /// </summary>
    internal static string FieldReplacingParagraph(string full, int location, int length, string finalText)
    {
        int end = location + length;
        if (location < 0 || end > full.Length) { return finalText; }
        return full.Substring(0, location) + finalText + full.Substring(end);
    }

    /// <summary>
    /// Produces the comparison form of text: entities decoded; BOM, zero-width space and word
    /// joiner removed; each run of whitespace collapsed to one space; ends trimmed. Example:
    /// "a&amp;nbsp;\n\tb " becomes "a b".
    /// </summary>
    private static string Normalize(string value)
    {
        string spaced = DecodeEntities(value)
            .Replace("\uFEFF", "")
            .Replace("\u200B", "")
            .Replace("\u2060", "")
            .Replace(NoBreakSpace, " ");
        var builder = new StringBuilder(spaced.Length);
        bool pendingBreak = false;
        foreach (char unit in spaced)
        {
            if (IsRegexSpace(unit)) { if (!pendingBreak) { builder.Append(' '); } pendingBreak = true; }
            else { builder.Append(unit); pendingBreak = false; }
        }
        return builder.ToString().TrimmingWhitespacesAndNewlines();
    }

    /// <summary>
    /// Whitespace here means tab, line feed, form feed and carriage return, plus the Unicode space,
    /// line and paragraph separator categories.
    /// </summary>
    private static bool IsRegexSpace(char unit) =>
        unit is '\t' or '\n' or '\f' or '\r'
        || CharUnicodeInfo.GetUnicodeCategory(unit) is
        UnicodeCategory.SpaceSeparator or UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator;

    /// <summary>
    /// Tags that never open a style scope. Their closing form, if present, still pops the stack.
    /// </summary>
    private static readonly HashSet<string> VoidTags = new(StringComparer.Ordinal) { "meta", "br", "img", "hr", "input" };

    /// <summary>
    /// Turns markup into runs of text, each with the style in force at that point. Every non-void
    /// opening tag pushes a style, even one that sets nothing. Every closing tag pops the most
    /// recent entry without checking its name, so nesting is tracked by count. Adjacent text with
    /// equal style ends up in one run.
    /// </summary>
    internal static Run[] ParseRuns(string html, bool includeFontFamily = false)
    {
        string stripped = Comment().Replace(html, "");
        var runs = new List<(StringBuilder Text, InlineStyle Style)>();
        var stack = new List<InlineStyle>();
        var text = new StringBuilder();
        // Combines the open scopes from outermost to innermost. The flags add up, while for link,
        // colours, size and family the innermost value that is set wins.
        InlineStyle Current()
        {
            var style = new InlineStyle();
            foreach (var open in stack)
            {
                style = style with
                {
                    Bold = style.Bold || open.Bold,
                    Italic = style.Italic || open.Italic,
                    Code = style.Code || open.Code,
                    Strikethrough = style.Strikethrough || open.Strikethrough,
                    Underline = style.Underline || open.Underline,
                    Link = open.Link ?? style.Link,
                    Color = open.Color ?? style.Color,
                    Background = open.Background ?? style.Background,
                    FontSize = open.FontSize ?? style.FontSize,
                    FontFamily = open.FontFamily ?? style.FontFamily,
                };
            }
            return style;
        }
        // Called before every tag, so the text on each side of the tag gets the style in force
        // there.
        void Flush()
        {
            if (text.Length == 0) { return; }
            var style = Current();
            if (runs.Count > 0 && runs[^1].Style == style) { runs[^1].Text.Append(text); }
            else { runs.Add((new StringBuilder(text.ToString()), style)); }
            text.Clear();
        }
        string[] units = stripped.Characters().ToArray();
        int position = 0;
        while (position < units.Length)
        {
            if (units[position] != "<") { text.Append(units[position]); position++; continue; }
            int close = position + 1;
            // A '<' with no closing '>' takes the rest of the input as the tag, which ends the
            // walk.
            while (close < units.Length && units[close] != ">") { close++; }
            string inside = string.Concat(units[(position + 1)..Math.Min(close, units.Length)]);
            Flush();
            bool isClosing = inside.StartsWith('/');
            // The tag name is the leading run of letters and digits, lowercased. For "<span
            // style=...>" it is "span".
            string name = new string((isClosing ? inside[1..] : inside).TakeWhile(unit => char.IsLetter(unit) || char.IsDigit(unit)).ToArray()).Lowercased();
            if (isClosing) { if (stack.Count > 0) { stack.RemoveAt(stack.Count - 1); } }
            else if (!VoidTags.Contains(name) && !inside.EndsWith('/')) { stack.Add(StyleFor(name, inside, includeFontFamily)); }
            position = close + 1;
        }
        Flush();
        // Entities are decoded only after tags are split, so a decoded "&lt;" in text is never
        // taken as a tag.
        return runs.Where(run => run.Text.Length > 0).Select(run => new Run(DecodeEntities(run.Text.ToString()), run.Style)).ToArray();
    }

    /// <summary>
    /// Maps one opening tag to the style it adds. Known formatting tags set their own flag, and
    /// font reads color and face. Any other tag, such as span or p, contributes what its style
    /// attribute declares. Lowercased CSS is used for the keyword checks, while colour, size and
    /// family values come from the decoded attribute with their case kept.
    /// </summary>
    private static InlineStyle StyleFor(string tag, string attributes, bool includeFontFamily)
    {
        switch (tag)
        {
            case "strong" or "b":
                // A b or strong tag is bold unless its own style sets font-weight to normal,
                // lighter or a number below 600.
                string bStyle = DecodeEntities(AttributeValue("style", attributes)).Lowercased();
                return new InlineStyle { Bold = !WeightIsExplicitlyNotBold(bStyle) };
            case "em" or "i":   return new InlineStyle { Italic = true };
            case "ins" or "u":  return new InlineStyle { Underline = true };
            case "strike" or "del" or "s": return new InlineStyle { Strikethrough = true };
            case "code":        return new InlineStyle { Code = true };
            case "a":
                string href = DecodeEntities(AttributeValue("href", attributes));
                return new InlineStyle { Link = href.Length == 0 ? null : href };
            case "font":
                string colour = AttributeValue("color", attributes);
                // Font families are read only when includeFontFamily is set, both here and for CSS
                // below.
                string face = includeFontFamily ? AttributeValue("face", attributes) : "";
                return new InlineStyle { Color = colour.Length == 0 ? null : colour, FontFamily = face.Length == 0 ? null : face };
        }
        var entity = DecodeEntities(AttributeValue("style", attributes));
        var style = entity.Lowercased();
        return new InlineStyle
        {
            Bold = WeightIsBold(style),
            Italic = style.Contains("font-style:italic", StringComparison.Ordinal)
                     || style.Contains("font-style: italic", StringComparison.Ordinal),
            Strikethrough = style.Contains("line-through", StringComparison.Ordinal),
            Underline = DecorationHasUnderline(style),
            Color = CssValue("color", entity), Background = CssValue("background-color", entity),
            FontSize = CssValue("font-size", entity),
            FontFamily = includeFontFamily ? CssValue("font-family", entity) : null,
        };
    }

    private static bool WeightIsExplicitlyNotBold(string style)
    {
        // Reads the first font-weight value. Example: "font-weight: 400" gives 400, which is below
        // 600, so the result is true. "font-weight:bold", or no declaration at all, gives false.
        Match match = Weight().Match(style);
        if (match is not { Success: true }) { return false; }
        string value = match.Value.Split(':').Last().TrimmingWhitespaces();
        if (value is "normal" or "lighter") { return true; }
        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int numeric) && numeric < 600;
    }

    private static bool WeightIsBold(string style)
    {
        // Mirrors the check above. bold, bolder, or a number of 600 or more counts as bold;
        // "font-weight:500" does not.
        Match match = Weight().Match(style);
        if (match is not { Success: true }) { return false; }
        string value = match.Value.Split(':').Last().TrimmingWhitespaces();
        if (value is "bold" or "bolder") { return true; }
        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int numeric) && numeric >= 600;
    }

    private static bool DecorationHasUnderline(string style)
    {
        // The shorthand text-decoration is checked first, then text-decoration-line.
        string? declaration = CssValue("text-decoration", style) ?? CssValue("text-decoration-line", style);
        return declaration is not null && declaration.Contains("underline", StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns the trimmed value of a CSS property up to the next ';', or null when the property is
    /// absent or empty. The property must follow the start, a ';' or whitespace. So for
    /// "background-color:red;color:blue", a lookup of color skips "-color" and returns "blue".
    /// </summary>
    private static string? CssValue(string property, string style)
    {
        Match match = Regex.Match(style, "(^|;|\\s)" + Regex.Escape(property) + "\\s*:\\s*([^;]+)", RegexOptions.CultureInvariant);
        if (!match.Success) { return null; }
        int colon = match.Value.IndexOf(':', StringComparison.Ordinal);
        if (colon < 0) { return null; }
        string value = match.Value.Substring(colon + 1).TrimmingWhitespaces();
        return value.Length == 0 ? null : value;
    }

    /// <summary>
    /// Returns the quoted value of an attribute, trying double quotes and then single quotes, or ""
    /// when none is found. Unquoted values are not read.
    /// </summary>
    private static string AttributeValue(string name, string tag)
    {
        foreach (char quote in new[] { '"', '\'' })
        {
            Match match = Regex.Match(tag, $"{Regex.Escape(name)}\\s*=\\s*{quote}([^{quote}]*){quote}", RegexOptions.CultureInvariant);
            if (match.Success)
            {
                int start = match.Value.IndexOf(quote);
                // Match.Value runs from the name to the closing quote, so the value lies between
                // the first quote and the last character.
                if (start >= 0) { return match.Value[(start + 1)..^1]; }
            }
        }
        return "";
    }

    private static string DecodeEntities(string value)
    {
        // Only these named entities and &#39; are decoded. Any other entity passes through as
        // written.
        if (!value.Contains('&')) { return value; }
        // "&amp;" is decoded last, so "&amp;lt;" becomes "&lt;" and not "<".
        return value
            .Replace("&nbsp;", " ", StringComparison.Ordinal)
            .Replace("&lt;", "<")
            .Replace("&gt;", ">")
            .Replace("&quot;", "\"")
            .Replace("&#39;", "'").Replace("&apos;", "'")
            .Replace("&amp;", "&");
    }

    [GeneratedRegex(@"<!--.*?-->", RegexOptions.CultureInvariant | RegexOptions.Singleline)] private static partial Regex Comment();
    /// <summary>
    /// Anchored to the start, so only a meta tag at the very beginning is skipped.
    /// </summary>
    [GeneratedRegex(@"^<meta\b[^>]*>", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)] private static partial Regex LeadingMeta();
    [GeneratedRegex(@"<br\s*/?>|</?(?:p|li|ol|ul|div)\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)] private static partial Regex LineBoundary();
    [GeneratedRegex(@"font-weight\s*:\s*([a-z0-9]+)", RegexOptions.CultureInvariant)] private static partial Regex Weight();
    /// <summary>
    /// LineBoundary drives the segment splitting in ReplacedHtml. TeamsEmojiElement matches from an
    /// opening readonly tag with the Skype emoji itemtype to the first closing readonly tag after
    /// it.
    /// </summary>
    [GeneratedRegex(@"<readonly\b[^>]*itemtype=[""']http://schema\.skype\.com/Emoji[""'][^>]*>.*?</readonly>", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.Singleline)] private static partial Regex TeamsEmojiElement();

    /// <summary>
    /// Writes runs as minimal markup, where only the styles that are set produce tags. Tags nest
    /// with code innermost, then s, u, em and strong, then a span for colour, background, size and
    /// family, with a outermost. Example: a bold, linked run "x" becomes &lt;a
    /// href="u"&gt;&lt;strong&gt;x&lt;/strong&gt;&lt;/a&gt;.
    /// </summary>
    internal static string BuildHtml(IReadOnlyList<Run> runs)
    {
        var builder = new StringBuilder();
        foreach (Run run in runs)
        {
            string fragment = Escape(run.Text);
            if (run.Style.Code) { fragment = "<code>" + fragment + "</code>"; }
            if (run.Style.Strikethrough) { fragment = "<s>" + fragment + "</s>"; }
            if (run.Style.Underline) { fragment = "<u>" + fragment + "</u>"; }
            if (run.Style.Italic) { fragment = "<em>" + fragment + "</em>"; }
            if (run.Style.Bold) { fragment = "<strong>" + fragment + "</strong>"; }
            var font = new StringBuilder();
            if (run.Style.Color is not null) { font.Append($"color:{run.Style.Color};"); }
            if (run.Style.Background is not null) { font.Append($"background-color:{run.Style.Background};"); }
            if (run.Style.FontSize is not null) { font.Append($"font-size:{run.Style.FontSize};"); }
            if (run.Style.FontFamily is not null) { font.Append($"font-family:{run.Style.FontFamily};"); }
            if (font.Length > 0) { fragment = $"<span style=\"{EscapeAttribute(font.ToString())}\">{fragment}</span>"; }
            if (run.Style.Link is not null) { fragment = $"<a href=\"{EscapeAttribute(run.Style.Link)}\">{fragment}</a>"; }
            builder.Append(fragment);
        }
        return builder.ToString();
    }

    /// <summary>
    /// Like ReformattedHtml, but keeps font families, passes preserveMovedTokens to Align and
    /// writes every run with explicit CSS. When the original began on a highlighted background and
    /// the aligned text no longer does, the first run is given unhighlightedBackground, if one is
    /// supplied.
    /// </summary>
    internal static string? ReformattedHtmlExplicit(string originalHtml, string corrected, string? unhighlightedBackground = null, bool preserveMovedTokens = false)
    {
        if (corrected.Length == 0) { return null; }
        Run[] runs = ParseRuns(originalHtml, includeFontFamily: true);
        if (!runs.Any(run => !run.Style.IsPlain)) { return null; }
        Run[] aligned = RichRunText.Align(runs, corrected, preserveMovedTokens: preserveMovedTokens);
        if (!aligned.Any(run => !run.Style.IsPlain)) { return null; }
        if (unhighlightedBackground is not null && runs.Length > 0 && IsHighlight(runs[0].Style.Background)
            && aligned.Length > 0 && !IsHighlight(aligned[0].Style.Background))
        {
            aligned[0] = aligned[0] with { Style = aligned[0].Style with { Background = unhighlightedBackground } };
        }
        return BuildExplicitHtml(aligned);
    }

    /// <summary>
    /// Each run becomes a span that declares font-weight, font-style and text-decoration even when
    /// plain, so its look does not depend on styles inherited from the surrounding markup. Other
    /// properties appear only when set. code wraps the text inside the span, and the link wraps the
    /// span.
    /// </summary>
    internal static string BuildExplicitHtml(IReadOnlyList<Run> runs)
    {
        var builder = new StringBuilder();
        foreach (Run run in runs)
        {
            var style = run.Style;
            var css = new StringBuilder();
            css.Append($"font-weight:{(style.Bold ? "bold" : "normal")};");
            css.Append($"font-style:{(style.Italic ? "italic" : "normal")};");
            var decorations = new List<string>();
            if (style.Underline) { decorations.Add("underline"); }
            if (style.Strikethrough) { decorations.Add("line-through"); }
            css.Append($"text-decoration:{(decorations.Count == 0 ? "none" : string.Join(" ", decorations))};");
            if (style.Color is not null) { css.Append($"color:{style.Color};"); }
            if (style.Background is not null) { css.Append($"background-color:{style.Background};"); }
            if (style.FontSize is not null) { css.Append($"font-size:{style.FontSize};"); }
            if (style.FontFamily is not null) { css.Append($"font-family:{style.FontFamily};"); }
            string fragment = Escape(run.Text);
            if (style.Code) { fragment = "<code>" + fragment + "</code>"; }
            fragment = $"<span style=\"{EscapeAttribute(css.ToString())}\">{fragment}</span>";
            if (style.Link is not null) { fragment = $"<a href=\"{EscapeAttribute(style.Link)}\">{fragment}</a>"; }
            builder.Append(fragment);
        }
        return builder.ToString();
    }

    /// <summary>
    /// Null counts as no highlight, as does any value IsNoHighlight accepts.
    /// </summary>
    internal static bool IsHighlight(string? value) => value is not null && !IsNoHighlight(value);

    /// <summary>
    /// Case and spaces are ignored, so "RGBA(0, 0, 0, 0)" matches "rgba(0,0,0,0)". Any other value,
    /// including an unknown colour name, counts as a highlight.
    /// </summary>
    internal static bool IsNoHighlight(string value)
    {
        string trimmed = value.Lowercased().ReplacingOccurrences(" ", "").TrimmingWhitespacesAndNewlines();
        return trimmed is "transparent" or "initial" or "inherit" or "unset" or "none" or "revert" or "revert-layer" or "rgba(0,0,0,0)" or "rgba(0,0,0,0.0)" or "#00000000";
    }

    /// <summary>
    /// '&amp;' is escaped first, so the entities added for '&lt;' and '&gt;' are not escaped again.
    /// </summary>
    private static string Escape(string value) =>
        value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

    /// <summary>
    /// Escapes what a double-quoted attribute needs: '&amp;' and '"'.
    /// </summary>
    private static string EscapeAttribute(string value) =>
        value.Replace("&", "&amp;").Replace("\"", "&quot;");

    /// <summary>
    /// Html is the complete readonly element to restore. Emoji is its decoded itemscope text, or
    /// U+FFFC.
    /// </summary>
    internal sealed record EmojiElement(string Html, string Emoji);

    /// <summary>
    /// Start and End are UTF-16 offsets into the scanned text, with End exclusive.
    /// </summary>
    internal readonly record struct EmojiToken(int Start, int End, string Text);
}
