using System.Text.RegularExpressions;

namespace QuareLia.Windows.LLM;

/// <summary>
/// Keeps a markdown source's own formatting when its text is corrected as plain text: the change
/// between the plain layers is located and grafted into the source, so the markers around it stay.
/// </summary>
internal static partial class MarkdownFormatting
{
    /// <summary>Emphasis, strike-through and code spans (their text kept), and links (their label kept).</summary>
    [GeneratedRegex(@"(\*\*|__|~~|`)(?=\S)(.+?)(?<=\S)\1|(?<![\w*])(\*)(?=\S)(.+?)(?<=\S)\*(?!\*)|(?<!\w)(_)(?=\S)(.+?)(?<=\S)_(?!\w)|\[([^\]]+)\]\([^)]*\)")]
    private static partial Regex InlineMarkup();

    /// <summary>A line's block prefix: quote marks, then a heading, a list marker or a task box.</summary>
    [GeneratedRegex(@"^[ \t]*(?:>[ \t]?)*(?:#{1,6}[ \t]+|(?:[-*+]|\d{1,9}[.)])[ \t]+(?:\[[ xX]\][ \t]+)?)?")]
    private static partial Regex BlockPrefix();

    internal static string StripBlockPrefix(string value) => BlockPrefix().Replace(value, "", 1);

    /// <summary>
    /// <paramref name="corrected"/> with the inline markdown of <paramref name="source"/> put back;
    /// null when the source has none, the correction kept markup of its own, or the change can't be
    /// placed.
    /// </summary>
    internal static string? Reapplied(string source, string corrected)
    {
        string plain = Stripped(source);
        if (plain == source || Stripped(corrected) != corrected)
            return null;
        return Graft(source, plain, corrected);
    }

    /// <summary>
    /// The source with the change from <paramref name="original"/> (its text with the markup
    /// removed) to <paramref name="corrected"/> applied where that text sits in it. Null when the
    /// original's characters can't be found in order in the source.
    /// </summary>
    internal static string? Graft(string source, string original, string corrected)
    {
        // Where each character of the original sits in the source, markers skipped.
        var positions = new int[original.Length];
        int at = 0;
        for (int index = 0; index < original.Length; index++)
        {
            at = source.IndexOf(original[index], at);
            if (at < 0) return null;
            positions[index] = at++;
        }
        int prefix = 0;
        while (prefix < original.Length && prefix < corrected.Length && original[prefix] == corrected[prefix])
            prefix++;
        int suffix = 0;
        while (suffix < original.Length - prefix && suffix < corrected.Length - prefix
               && original[^(suffix + 1)] == corrected[^(suffix + 1)])
            suffix++;
        // The change never starts or ends inside a surrogate pair.
        while (prefix > 0 && (prefix < original.Length && char.IsLowSurrogate(original[prefix])
                              || prefix < corrected.Length && char.IsLowSurrogate(corrected[prefix])))
            prefix--;
        while (suffix > 0 && (suffix < original.Length && char.IsHighSurrogate(original[^(suffix + 1)])
                              || suffix < corrected.Length && char.IsHighSurrogate(corrected[^(suffix + 1)])))
            suffix--;
        if (prefix == original.Length && prefix == corrected.Length)
            return source;
        int changed = original.Length - prefix - suffix;
        // A replaced run spans only its own characters, so markers around it stay; an insertion
        // goes right after the last unchanged character.
        int start = changed > 0 ? positions[prefix] : prefix > 0 ? positions[prefix - 1] + 1 : original.Length > 0 ? positions[0] : 0;
        int end = changed > 0 ? positions[prefix + changed - 1] + 1 : start;
        return source[..start] + corrected[prefix..(corrected.Length - suffix)] + source[end..];
    }

    private static string Stripped(string value)
    {
        string previous;
        do
        {
            previous = value;
            value = InlineMarkup().Replace(value, match =>
                match.Groups[2].Success ? match.Groups[2].Value
                : match.Groups[4].Success ? match.Groups[4].Value
                : match.Groups[6].Success ? match.Groups[6].Value
                : match.Groups[7].Value);
        } while (value != previous);
        return value;
    }
}
