using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace QuareLia.Windows.Accessibility;

/// <summary>
/// Word document text with list labels removed and the tree's cell
/// delimiters mapped to the paragraph marks selection arithmetic expects.
///
/// Offsets into <see cref="Text"/> correspond to offsets into
/// <see cref="Raw"/> monotonically: each label shifts the offsets after it
/// by exactly its length, so a stripped range may snap to a label's edge but
/// never cross a paragraph.
///
/// The trailing delimiter of a table cell is the ASCII bell (BEL); it reads
/// as a paragraph end like Word's own mark.
/// </summary>
internal sealed class WordDocumentText
{
    /// <summary>A table cell's trailing delimiter as Word's tree serves it.</summary>
    internal const char CellEnd = '\x07';

    /// <summary>The class name of a Word document pane.</summary>
    internal const string DocumentClassName = "_WwG";

    private const char ParagraphMark = '\r';

    /// <summary>Where each stripped label began, in Text offsets.</summary>
    private readonly int[] strippedStarts;

    /// <summary>Whether <paramref name="signals"/> name a Word document pane: a Document with Word's pane class.</summary>
    internal static bool Spells(AccessibilityFieldSignals signals)
    {
        return signals.ControlType == "Document" && string.Equals(signals.ClassName, DocumentClassName, StringComparison.Ordinal);
    }

    /// <summary>The first text field or text area beneath the document, searched depth first, or null when there is none.</summary>
    internal static AccessibilityElement PageContent(AccessibilityElement document)
    {
        foreach (AccessibilityElement child in document.Children)
        {
            if (child.Role is "AXTextField" or "AXTextArea")
            {
                return child;
            }
            AccessibilityElement? nested = PageContent(child);
            if (nested != null)
            {
                return nested;
            }
        }
        return null;
    }

    /// <summary>
    /// Matches a single symbol or an optionally parenthesised number of up to 4 digits, 1-2 letters
    /// or a roman numeral, closed by "." or ")" or followed by dotted parts like "1.2.3", and
    /// always then a space. "iv) " and "2.1 " match; "Hello" does not.
    /// </summary>
    private static readonly Regex LabelLike = new(@"\A(?:[^\p{L}\p{N}\p{Z}\p{C}]|\(?(?:\p{N}{1,4}|\p{L}{1,2}|[ivxlcdmIVXLCDM]{1,7})(?:[.)]|(?:\.\p{N}{1,4})+\.?)\)?) ", RegexOptions.CultureInvariant);

    /// <param name="raw">The document exactly as Word's page content serves it.</param>
    /// <param name="labels">The units to strip; they must lie in the text, apart from each other.</param>
    /// <param name="startsAtParagraph">Whether the first text child opens its paragraph.</param>
    /// <exception cref="ArgumentException">A label is empty, overlaps the one before it or runs past the text.</exception>
    internal WordDocumentText(string raw, IReadOnlyList<TextRange> labels, bool startsAtParagraph)
    {
        Raw = raw;
        StartsAtParagraph = startsAtParagraph;
        // Labels are sorted first so the overlap check and the strip walk can each go once, left
        // to right.
        TextRange[] ordered = labels.OrderBy(label => label.Location).ToArray();
        int previousEnd = 0;
        foreach (TextRange label in ordered)
        {
            // Touching labels are allowed: a label may start exactly where the previous one ends.
            if (label.Location < previousEnd || label.Length <= 0 || label.End > raw.Length)
            {
                throw new ArgumentException("labels must lie in the text, in order, apart", nameof(labels));
            }
            previousEnd = label.End;
        }
        Labels = ordered;
        strippedStarts = new int[ordered.Length];
        StringBuilder text = new StringBuilder(raw.Length);
        int copied = 0;
        for (int index = 0; index < ordered.Length; index++)
        {
            text.Append(raw, copied, ordered[index].Location - copied);
            // strippedStarts[index] is where the label would have been in Text; labels at [2,4)
            // and [8,10) give 2 and 6.
            strippedStarts[index] = text.Length;
            copied = ordered[index].End;
        }
        text.Append(raw, copied, raw.Length - copied);
        // The swap keeps every length the same, so it does not disturb strippedStarts or the
        // offset maps.
        Text = text.Replace(CellEnd, ParagraphMark).ToString();
    }

    internal string Raw { get; }

    internal IReadOnlyList<TextRange> Labels { get; }

    internal bool StartsAtParagraph { get; }

    /// <summary>The rendered document: <see cref="Raw"/> with every label removed and each cell delimiter read as the paragraph mark it stands for, so offsets here are what the field's editing APIs expect.</summary>
    internal string Text { get; }

    /// <summary>The rendered offset of a raw one: labels shift every offset after them by their length, cell delimiters not at all; an offset inside a label maps to where that label was stripped.</summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="rawOffset"/> is outside <see cref="Raw"/>.</exception>
    internal int FromRaw(int rawOffset)
    {
        if (rawOffset < 0 || rawOffset > Raw.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(rawOffset));
        }
        int removed = 0;
        for (int index = 0; index < Labels.Count; index++)
        {
            TextRange label = Labels[index];
            // Labels are sorted, so no later label can lie before rawOffset once this holds.
            if (rawOffset <= label.Location)
            {
                break;
            }
            if (rawOffset < label.End)
            {
                // Any offset inside a label collapses to the single point where it was stripped.
                return strippedStarts[index];
            }
            removed += label.Length;
        }
        return rawOffset - removed;
    }

    /// <summary>
    /// The raw offset a rendered one corresponds to: rendered text carries no
    /// label characters, so the offset falls in raw units after any labels
    /// the walk has passed, and an offset where a label was stripped maps to
    /// that label's start.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="offset"/> is outside <see cref="Text"/>.</exception>
    internal int ToRaw(int offset)
    {
        if (offset < 0 || offset > Text.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(offset));
        }
        int added = 0;
        for (int index = 0; index < Labels.Count; index++)
        {
            if (offset < strippedStarts[index])
            {
                break;
            }
            // An offset at a strip point maps to the label's start, so the label stays on the raw
            // side after a range starting there. With a label at [2,4), rendered 2 maps to raw 2
            // and rendered 3 to raw 5.
            if (offset == strippedStarts[index])
            {
                return Labels[index].Location;
            }
            added += Labels[index].Length;
        }
        return offset + added;
    }

    /// <summary>The length of the label whose rendered content starts at <paramref name="offset"/>, 0 when none does.</summary>
    internal int LabelLengthAt(int offset)
    {
        for (int index = 0; index < Labels.Count; index++)
        {
            if (strippedStarts[index] == offset)
            {
                return Labels[index].Length;
            }
        }
        return 0;
    }

    /// <summary>Whether <paramref name="start"/> opens a label: a bullet symbol or a short numbering token, then a space.</summary>
    internal static bool LooksLabelled(string raw, int start)
    {
        // Only the first 24 units are matched, which is enough for any token the pattern accepts.
        return start >= 0 && start < raw.Length && LabelLike.IsMatch(raw.AsSpan(start, Math.Min(24, raw.Length - start)));
    }

    /// <summary>The paragraph a rendered-text range lies in, as its raw start and raw content (mark included, labels still in place), or null when the range is reversed or the paragraph start lies before the text's first paragraph.</summary>
    /// <param name="range">A caret or selection in <see cref="Text"/>.</param>
    internal (int rawStart, string rawText)? ParagraphAround(TextRange range)
    {
        int rawStart = ToRaw(range.Location);
        int rawEnd = ToRaw(range.End);
        if (rawEnd < rawStart)
        {
            return null;
        }
        int start = rawStart;
        while (start > 0 && !IsParagraphEnd(Raw[start - 1]))
        {
            start--;
        }
        // Walking back to offset 0 without a mark finds a true paragraph start only when the text
        // is known to open one.
        if (start == 0 && !StartsAtParagraph)
        {
            return null;
        }
        int end = rawEnd;
        while (end < Raw.Length && !IsParagraphEnd(Raw[end]))
        {
            end++;
        }
        // The closing mark or cell end is included in the returned paragraph text.
        if (end < Raw.Length)
        {
            end++;
        }
        return (start, Raw.Substring(start, end - start));
    }

    /// <summary>Whether <paramref name="unit"/> closes a paragraph: a cell end or Word's paragraph mark.</summary>
    internal static bool IsParagraphEnd(char unit)
    {
        return unit is CellEnd or ParagraphMark;
    }

    /// <summary>Where each raw paragraph begins.</summary>
    /// <param name="raw">A page content value as the tree serves it.</param>
    /// <param name="startsAtParagraph">Whether the first text child opens its paragraph.</param>
    internal static IReadOnlyList<int> ParagraphStarts(string raw, bool startsAtParagraph)
    {
        List<int> starts = [];
        if (startsAtParagraph && raw.Length > 0)
        {
            starts.Add(0);
        }
        // A mark at the very last unit opens no paragraph, so it adds no start past the end.
        for (int index = 0; index + 1 < raw.Length; index++)
        {
            if (IsParagraphEnd(raw[index]))
            {
                starts.Add(index + 1);
            }
        }
        return starts;
    }

    /// <summary>The length of the label that opens the paragraph at <paramref name="paragraphStart"/> as its first unit: the unit up to its last text element, 0 when the paragraph does not open with that unit or the unit is too short.</summary>
    internal static int LabelLength(string raw, int paragraphStart, string firstUnit)
    {
        if (firstUnit.Length < 2 || paragraphStart < 0 || !raw.AsSpan(paragraphStart).StartsWith(firstUnit, StringComparison.Ordinal))
        {
            return 0;
        }
        // Index of the last text element, so the label length excludes that element, such as the
        // trailing space; surrogate pairs and combining marks stay whole.
        int[] elements = StringInfo.ParseCombiningCharacters(firstUnit);
        return elements.Length >= 2 ? elements[^1] : 0;
    }
}
