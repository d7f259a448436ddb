/*
 * Turns a flattened accessibility value, where inline images sit as gaps of newlines or U+FFFC,
 * back into text with emoji. It does this by walking the element's text and image runs, and it
 * also provides the reverse transforms that flatten or strip emoji. Runs collects runs from the
 * element tree. Repair and RepairPreservingParagraphScope anchor each text run in the flat value
 * and fill the gap before it from the pending image descriptors. Emoji, ExactEmoji and
 * SkinTonedEmoji resolve descriptors through EmojiShortcodes. Each replacement is padded to its
 * gap's length, so a repaired value keeps the flat value's length and offsets.
 */
using System.Text;
using System.Text.RegularExpressions;
using QuareLia.Windows.LLM;

namespace QuareLia.Windows.Accessibility;

/// <summary>
/// Rebuilds emoji in a flattened accessibility value from the element's image runs, and strips
/// inline images from text.
/// </summary>
internal static partial class InlineEmojiRepair
{
    /// <summary>
    /// Two units long: PlaceholderForm swaps each emoji for it, and Repairing accepts only gaps
    /// made of newlines and U+FFFC.
    /// </summary>
    internal const string Placeholder = "\n\n";

    private const char ObjectReplacement = '\uFFFC';

    private const char WordJoiner = '\u2060';

    private const char EmojiPresentationSelector = '\uFE0F';

    internal static readonly string SelectionPlaceholder = char.ConvertFromUtf32(0xFFFC);

    /// <summary>
    /// Two units, U+FFFC then a word joiner; ReplacePending uses this length as the cap on each
    /// replacement when preserving scope.
    /// </summary>
    internal static readonly string UnresolvedImagePlaceholder = SelectionPlaceholder + "\u2060";

    internal static string Padding => ((char)0xFE0F).ToString();

    internal static string JoinerPadding => ((char)0x2060).ToString();

    internal enum RunKind { Text, Image, BlockBreak }

    /// <summary>
    /// Text holds the literal text of a Text run or the image descriptor of an Image run; Break
    /// holds empty text.
    /// </summary>
    internal readonly record struct Run(RunKind Kind, string Text = "")
    {
        internal static Run OfText(string text)
            => new(RunKind.Text, text);

        internal static Run OfImage(string descriptor)
            => new(RunKind.Image, descriptor);

        internal static Run Break { get; } = new Run(RunKind.BlockBreak);
    }

    private const string EmojiSuffix = " emoji";

    /// <summary>
    /// Maps tone words found after "emoji with" to the index 1 to 5 that
    /// EmojiShortcodes.WithSkinTones receives.
    /// </summary>
    private static readonly Dictionary<string, int> SlackSkinTones = new(StringComparer.Ordinal)
    {
        ["light"] = 1,
        ["medium-light"] = 2,
        ["medium"] = 3,
        ["medium-dark"] = 4,
        ["dark"] = 5,
    };

    /// <summary>
    /// Joiners for shortcode lookup, tried in this order for each word count.
    /// </summary>
    private static readonly string[] Separators = { "_", "-" };

    internal static string? Repair(string flatValue, IReadOnlyList<Run> runs)
        => Repairing(flatValue, runs, preserveUnresolvedScope: false);

    internal static string? RepairPreservingParagraphScope(string flatValue, IReadOnlyList<Run> runs)
        => Repairing(flatValue, runs, preserveUnresolvedScope: true);

    /// <summary>
    /// Returns null when no image run exists, when a text run is not found at or after the cursor,
    /// when a gap before pending images holds anything but newlines and U+FFFC, or when the result
    /// changes length or equals the input. Example: for flat "Hi", two newlines, "!" with runs Text
    /// "Hi", Image, Text "!", the "!" anchors at 4 and the two-newline gap takes the image's emoji,
    /// padded to two units.
    /// </summary>
    private static string? Repairing(string flatValue, IReadOnlyList<Run> runs, bool preserveUnresolvedScope)
    {
        if (!runs.Any(static run => run.Kind == RunKind.Image))
            return null;

        var rebuilt = new StringBuilder();
        var cursor = 0;
        var pending = new List<string>();
        var pendingBreaks = 0;
        // Set after a whitespace-only text run that followed replaced images, and carried over
        // whitespace runs with empty gaps; the next non-whitespace run then turns a lone newline
        // gap into one word joiner.
        var joinerPadded = false;
        var replaced = false;
        // Gives the gap unchanged when no images wait, a block break intervened, or a descriptor
        // resolves to empty; gives null for an empty gap or one with other characters; otherwise
        // gives the padded emoji.
        string? ReplacePending(string gap)
        {
            replaced = false;
            if (pending.Count == 0)
                return gap;
            if (gap.Length == 0 || gap.Any(unit => unit != '\n' && unit != '\uFFFC'))
                return null;
            if (pendingBreaks > 0)
                return gap;
            var replacements = pending
                .Select(descriptor => Emoji(descriptor)
                    ?? (preserveUnresolvedScope ? UnresolvedImagePlaceholder : ""))
                .ToArray();
            if (replacements.Any(replacement => replacement.Length == 0))
                return gap;
            replaced = true;
            // An overlong preserved result caps each longer replacement at the two-unit unresolved
            // placeholder before padding.
            if (preserveUnresolvedScope && string.Concat(replacements).Length > gap.Length)
                replacements = replacements.Select(replacement =>
                    replacement.Length > UnresolvedImagePlaceholder.Length ? UnresolvedImagePlaceholder : replacement).ToArray();
            return Padded(string.Concat(replacements), gap);
        }

        foreach (var run in runs)
        {
            switch (run.Kind)
            {
                case RunKind.Image:
                    pending.Add(run.Text);
                    break;
                case RunKind.BlockBreak:
                    pendingBreaks++;
                    break;
                case RunKind.Text when run.Text.Length > 0:
                    // A newline-only text run counts as a block break, not an anchor.
                    if (run.Text.All(unit => unit == '\n'))
                    {
                        pendingBreaks++;
                        break;
                    }
                    // Ordinal search from the cursor keeps anchors in order; one text run missing
                    // from the flat value aborts the whole repair.
                    var anchor = flatValue.IndexOf(run.Text, cursor, StringComparison.Ordinal);
                    if (anchor < 0)
                        return null;
                    var gap = flatValue[cursor..anchor];
                    var structuralGap = SwiftText.Characters(run.Text).All(SwiftText.IsWhitespace);
                    replaced = false;
                    var replacement = !structuralGap && joinerPadded && pending.Count == 0 && pendingBreaks == 0 && gap == "\n"
                        ? JoinerPadding
                        : ReplacePending(gap);
                    if (replacement is null)
                        return null;
                    joinerPadded = structuralGap && (replaced || (joinerPadded && gap.Length == 0 && pendingBreaks == 0));
                    rebuilt.Append(replacement).Append(run.Text);
                    cursor = anchor + run.Text.Length;
                    // Pending images and breaks belong only to the gap before this anchor.
                    pending.Clear();
                    pendingBreaks = 0;
                    break;
            }
        }
        // Images after the last text run fill the tail of the flat value.
        var terminal = ReplacePending(flatValue[cursor..]);
        if (terminal is null)
            return null;
        rebuilt.Append(terminal);

        var repaired = rebuilt.ToString();
        // Only a same-length, changed result is returned, so offsets into the flat value stay
        // valid in it.
        return repaired.Length == flatValue.Length && repaired != flatValue ? repaired : null;
    }

    /// <summary>
    /// Collects the text and image runs of an element; top-level children are separated by block breaks.
    /// </summary>
    internal static IReadOnlyList<Run> Runs(
        AccessibilityElement element,
        int depth = 0,
        Func<AccessibilityElement, string?>? imageText = null)
    {
        // Recursion stops at depth 8, and deeper content yields no runs.
        if (depth >= 8)
            return Array.Empty<Run>();

        if (element.Role == "AXImage")
        {
            // A non-null imageText result takes precedence over the trimmed description; an image
            // with empty text yields no run.
            var text = imageText?.Invoke(element) ?? SwiftText.TrimmingWhitespaces(element.Description ?? "");
            return text.Length > 0 ? (IReadOnlyList<Run>)new[] { Run.OfImage(text) } : Array.Empty<Run>();
        }

        var children = element.Children;
        if (children.Count == 0)
        {
            var value = element.Value ?? "";
            return value.Length > 0 ? (IReadOnlyList<Run>)new[] { Run.OfText(value) } : Array.Empty<Run>();
        }
        // Below the top level, children's runs are concatenated with no breaks.
        if (depth > 0)
        {
            var flat = new List<Run>();
            flat.AddRange(children.SelectMany(child => Runs(child, depth + 1, imageText)));
            return flat;
        }
        var node = new List<Run>();
        foreach (var child in children)
        {
            // A Break precedes each later top-level child once any run exists, even if that child
            // yields none, so breaks can repeat.
            if (node.Count > 0)
                node.Add(Run.Break);
            node.AddRange(Runs(child, depth + 1, imageText));
        }
        return node;
    }

    internal static string PlaceholderForm(this string text)
        => Flattened(text, Placeholder);

    internal static string SelectionForm(string text)
        => Flattened(text, SelectionPlaceholder);

    /// <summary>
    /// Unresolved placeholders become the given placeholder first, then every emoji character is
    /// swapped for it as well.
    /// </summary>
    private static string Flattened(string text, string placeholder)
    {
        var flattened = SwiftText.ReplacingOccurrences(text, UnresolvedImagePlaceholder, placeholder);
        var characters = SwiftText.Characters(flattened);
        return characters.Any(IsEmoji)
            ? string.Concat(characters.Select(character => IsEmoji(character) ? placeholder : character))
            : flattened;
    }

    /// <summary>
    /// Drops unresolved placeholders, emoji characters and each U+FE0F or U+2060 padding unit left
    /// in other characters.
    /// </summary>
    internal static string RemovingInlineImages(this string text)
    {
        var flattened = SwiftText.ReplacingOccurrences(text, UnresolvedImagePlaceholder, "");
        var characters = SwiftText.Characters(flattened);
        if (!characters.Any(IsEmoji) && !flattened.Any(IsPadding))
            return flattened;
        return string.Concat(characters
            .Where(character => !IsEmoji(character))
            .Select(character => string.Concat(character.Where(unit => !IsPadding(unit)))));
    }

    private static bool IsPadding(char unit)
        => unit is '\uFE0F' or '\u2060';

    /// <summary>
    /// Unlike RemovingInlineImages, this also drops U+FFFC and leaves padding units in place.
    /// </summary>
    internal static string RemovingInlineImagesAsOnMacOs(string text)
    {
        var flattened = SwiftText.ReplacingOccurrences(
            SwiftText.ReplacingOccurrences(text, UnresolvedImagePlaceholder, ""),
            SelectionPlaceholder, "");
        var characters = SwiftText.Characters(flattened);
        return characters.Any(IsEmoji)
            ? string.Concat(characters.Where(character => !IsEmoji(character)))
            : flattened;
    }

    /// <summary>
    /// Drops every word joiner that does not directly follow an object-replacement character.
    /// </summary>
    internal static string InMacOsSpelling(string text)
    {
        if (!text.Contains((char)0x2060))
            return text;
        var output = new StringBuilder(text.Length);
        foreach (var character in text)
        {
            // Compares with the last appended unit: U+FFFC followed by two joiners keeps only the
            // first joiner.
            if (character != 0x2060 || (output.Length > 0 && output[^1] == '\uFFFC'))
                output.Append(character);
        }
        return output.ToString();
    }

    /// <summary>
    /// The emoji for a descriptor, or else its words as a ":shortcode:".
    /// </summary>
    internal static string? VisibleText(string descriptor)
    {
        if (ExactEmoji(descriptor) is { } visible)
            return visible;
        // When no lookup matches, "Party Popper emoji" becomes "party popper", then
        // "party_popper", giving ":party_popper:"; with no letters or digits the result is null.
        var words = SwiftText.TrimmingWhitespacesAndNewlines(SwiftText.Lowercased(descriptor));
        if (SwiftText.HasSuffix(words, EmojiSuffix))
            words = SwiftText.DroppingLast(words, SwiftText.Count(EmojiSuffix));
        words = NonWord().Replace(words, "_").Trim('_');
        return words.Length > 0 ? ":" + words + ":" : null;
    }

    [GeneratedRegex(@"[^\p{L}\p{N}]+", RegexOptions.CultureInvariant)]
    private static partial Regex NonWord();

    /// <summary>
    /// Keeps the placeholder's length: a longer replacement yields the placeholder itself; one unit
    /// short gains U+FE0F unless it ends in a joiner; anything shorter pads with joiners. For
    /// example, a one-unit emoji in a three-unit gap gets two joiners.
    /// </summary>
    private static string Padded(string replacement, string placeholder)
    {
        if (replacement.Length == placeholder.Length)
            return replacement;
        if (replacement.Length > placeholder.Length)
            return placeholder;
        if (replacement.Length + 1 == placeholder.Length && !replacement.EndsWith((char)0x2060))
            return replacement + (char)0xFE0F;
        return replacement.PadRight(placeholder.Length, (char)0x2060);
    }

    internal static bool IsEmoji(string character)
    {
        var scalars = character.EnumerateRunes().ToArray();
        if (scalars.Length == 0)
            return false;

        // A lone scalar must pass SwiftText.IsEmojiPresentation, while a multi-scalar character
        // needs only one scalar that UnicodeProperties.IsEmoji accepts.
        return scalars.Length == 1
            ? SwiftText.IsEmojiPresentation(scalars[0].Value)
            : scalars.Any(scalar => UnicodeProperties.IsEmoji(scalar.Value));
    }

    /// <summary>
    /// Looks up the descriptor, or the descriptor without its last word, as a shortcode.
    /// </summary>
    internal static string? ExactEmoji(string descriptor)
    {
        // This recursion ends because SkinTonedEmoji looks up a base ending in " emoji", which
        // lacks the " skin tone" suffix.
        if (SkinTonedEmoji(descriptor) is { } toned)
            return toned;
        var words = SwiftText.Lowercased(descriptor).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Example: "thumbs up emoji" tries thumbs_up_emoji, thumbs-up-emoji, thumbs_up, thumbs-up;
        // for one word, the second count is zero and skipped.
        foreach (var count in new[] { words.Length, words.Length - 1 })
        {
            if (count <= 0)
                continue;
            foreach (var separator in Separators)
            {
                if (EmojiShortcodes.ShortcodeToEmoji.TryGetValue(string.Join(separator, words[..count]), out var emoji))
                    return emoji;
            }
        }
        return null;
    }

    /// <summary>
    /// Resolves descriptors of the form "... emoji with ... skin tone", with one tone or with
    /// "left ... skin tone and right ..." tones.
    /// </summary>
    internal static string? SkinTonedEmoji(string descriptor)
    {
        const string infix = " emoji with ";
        const string suffix = " skin tone";
        var input = SwiftText.Lowercased(descriptor);
        var infixRange = input.IndexOf(infix, StringComparison.Ordinal);
        if (infixRange < 0 || !input.EndsWith(suffix, StringComparison.Ordinal))
            return null;
        var startValue = infixRange + infix.Length;
        // Rejects overlaps such as "a emoji with skin tone", where the infix ends past the start
        // of the suffix.
        if (startValue > input.Length - suffix.Length)
            return null;
        var rest = input[startValue..^suffix.Length];
        var twoTone = " skin tone and right ";
        var separator = rest.IndexOf(twoTone, StringComparison.Ordinal);
        int[] tones;
        // Example: "left light skin tone and right dark" gives "light" from index 5 up to the
        // separator and "dark" after it, so tones 1 and 5.
        if (rest.StartsWith("left ", StringComparison.Ordinal) && separator >= 5)
        {
            if (!SlackSkinTones.TryGetValue(rest[5..separator], out var leftTone)
                || !SlackSkinTones.TryGetValue(rest[(separator + twoTone.Length)..], out var rightTone))
            {
                return null;
            }
            tones = new[] { leftTone, rightTone };
        }
        else if (SlackSkinTones.TryGetValue(rest, out var tone))
        {
            tones = new[] { tone };
        }
        else
        {
            return null;
        }
        // The base gets " emoji" back, so ExactEmoji can match it with or without that last word.
        if (ExactEmoji(input[..infixRange] + EmojiSuffix) is not { } emoji)
            return null;
        return EmojiShortcodes.WithSkinTones(emoji, tones);
    }

    /// <summary>
    /// Unlike ExactEmoji, this handles no skin tones and shortens one word at a time down to the
    /// first word; for example, "grinning face emoji" tries three words, then two, then one.
    /// </summary>
    internal static string? Emoji(string descriptor)
    {
        var words = SwiftText.Lowercased(descriptor).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (var count = words.Length; count >= 1; count--)
        {
            foreach (var separator in Separators)
            {
                if (EmojiShortcodes.ShortcodeToEmoji.TryGetValue(string.Join(separator, words[..count]), out var emoji))
                    return emoji;
            }
        }
        return null;
    }
}
