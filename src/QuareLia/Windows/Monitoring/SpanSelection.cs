namespace QuareLia.Windows.Monitoring;

using Accessibility;

using Controller;
using LLM;

/// <summary>
/// Selects a span of the field and reads it back, with one retry when the text has drifted.
/// </summary>
internal sealed class SpanSelection(ITextSelection selection, string field, Action<int> wait)
{
    internal bool Touched { get; private set; }

    /// <summary>
    /// Selects the span and reads it back. When the text read back differs from what was
    /// expected and also occurs elsewhere in the field, the span is selected once more. That
    /// second selection is shifted by the offset of the occurrence nearest the requested start.
    /// </summary>
    internal string SelectVerified(int start, int length, string expected, bool probeDrift = true)
    {
        // The first selection is made at the requested position.
        var selected = Select(start, length);
        // Drift is probed only when the read-back text differs and also occurs somewhere in the
        // field.
        if (probeDrift && !SwiftText.CanonicallyEqual(selected, expected) && DriftProbe(selected, start) is int offset)
        {
            // The offset is the found position minus the start, so subtracting it moves the
            // selection the opposite way from that occurrence.
            selected = Select(start - offset, length);
        }

        return selected;
    }

    internal void Collapse(int start) => selection.Select(start, 0, field);

    /// <summary>
    /// Selects the range and polls the selected text until the same non-empty text is seen
    /// on consecutive reads, or the attempts run out. Returns "" when the selection could
    /// not be made.
    /// </summary>
    private string Select(int start, int length)
    {
        // When the selection cannot be made, "" is returned, which never matches a non-empty
        // expected span.
        if (!selection.Select(start, length, field))
        {
            return "";
        }
        // Touched is set once a selection is made, and Apply relies on it to tell a rejected edit
        // from an unknown one.
        Touched = true;
        var read = "";
        var same = 0;
        for (var attempt = 0; attempt < 16; attempt++)
        {
            wait(18);
            var now = WithoutByteOrderMark(selection.SelectedText());
            // The first read only records the text. The loop then stops once the same non-empty
            // text has repeated twice more, which means three equal reads in a row.
            if (now.Length > 0 && now == read && ++same >= 2)
            {
                break;
            }
            // Any change resets the stability count.
            if (now != read)
            {
                same = 0;
            }
            read = now;
        }
        return read;
    }

    /// <summary>
    /// Where the selected text sits in the field, relative to the anchor. The occurrence
    /// nearest the anchor is used, so an earlier identical occurrence cannot capture the offset.
    /// </summary>
    private int? DriftProbe(string selected, int anchor)
    {
        if (selected.Length == 0 || selected.Length > field.Length)
        {
            return default;
        }

        int? nearest = default;
        var nearestGap = int.MaxValue;
        // The search restarts one character past each hit, so overlapping occurrences are also
        // found.
        for (var from = 0; from <= field.Length - selected.Length;)
        {
            var found = field.IndexOf(selected, from, StringComparison.Ordinal);
            if (found < 0)
            {
                break;
            }

            var gap = Math.Abs(found - anchor);
            // The strict comparison means that on equal gaps the earlier occurrence wins.
            if (gap < nearestGap)
            {
                nearestGap = gap;
                nearest = found;
            }
            from = found + 1;
        }
        var locatedAt = nearest;
        return locatedAt.HasValue ? locatedAt.GetValueOrDefault() - anchor : default;
    }
    internal static string WithoutByteOrderMark(string text) =>
        text.Replace(ParagraphSuggestionPolicy.ByteOrderMark, "", StringComparison.Ordinal);
}
