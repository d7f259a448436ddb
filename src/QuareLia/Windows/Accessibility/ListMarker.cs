using System.Text.RegularExpressions;

namespace QuareLia.Windows.Accessibility;

/// <summary>
/// The list marker an editor draws at the start of a paragraph: a checkbox "[ ]", "[x]" or "[]",
/// a bullet symbol, or a number followed by "." or ")", with at least one space or tab after it.
/// </summary>
internal static partial class ListMarker
{
    /// <summary>
    /// The UTF-16 length of the paragraph's leading marker with its indentation and the spaces
    /// after it, or 0 when it has none: "1. ab" gives 3, "ab" gives 0.
    /// </summary>
    internal static int LeadingLength(string paragraph) =>
        Leading().Match(paragraph) is { Success: true } marker ? marker.Length : 0;

    [GeneratedRegex("^[ \\t]*(\\[[ xX]?\\]|[*+\\-\\u2022\\u25E6\\u25AA\\u2023\\u2043]|[0-9]+[.)])[ \\t]+", RegexOptions.CultureInvariant)]
    private static partial Regex Leading();
}
