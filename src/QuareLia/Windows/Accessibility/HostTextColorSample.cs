/*
 * Finds the colors of the visible character next to the caret or selection in a host text control.
 * Offsets picks that character and a fallback, the first visible one. Locate walks a host text
 * range one unit at a time toward it, checking each step's text against the caller's copy, and the
 * range found is asked for its colors.
 */
using System.Globalization;
using System.Text;

namespace QuareLia.Windows.Accessibility;

internal sealed record HostTextColors(HostColor? Foreground, HostColor? Background)
{
    /// <summary>
    /// When hidden, the foreground keeps its channels but gets alpha 0; a null foreground stays
    /// null.
    /// </summary>
    internal static HostTextColors Read(HostColor? foreground, HostColor? background, bool hidden) =>
        new(hidden && foreground is { } color ? color with { Alpha = 0 } : foreground, background);

    internal static bool Supported(object? foreground, object? background, object notSupported)
    {
        // True when either raw value is neither null nor the host's notSupported sentinel.
        return !Missing(foreground) || !Missing(background);

        bool Missing(object? value) => value is null || value == notSupported;
    }

    public override string ToString() =>
        $"fg={Foreground?.ToString() ?? "none"} bg={Background?.ToString() ?? "none"}";
}

internal static class HostTextColorSample
{
    private const int ObjectReplacement = '\uFFFC';
    internal const int MaximumSteps = 16;
    private const int MaximumCharacterLength = 32;

    internal static HostTextColors? Read(
        IHostTextRange caret, IHostTextRange? windowStart, string text,
        int selectionStart, int selectionLength, int caretOffset, out bool supported)
    {
        supported = true;
        if (Offsets(text, selectionStart, selectionLength) is not var (before, after)) return null;
        var colors = Locate(caret, windowStart, text, caretOffset, before)?.Colors(out supported);
        // Falls back to the first visible character only when no foreground was found, the host
        // did not report lack of support, and that character is a different one.
        if (colors?.Foreground is null && supported && after != before)
            colors = From(windowStart, text, after)?.Colors(out supported);
        return colors;
    }

    internal static IHostTextRange? Locate(IHostTextRange caret, IHostTextRange? windowStart,
        string text, int caretOffset, int offset)
    {
        if (offset < 0 || offset >= text.Length || caretOffset < 0 || caretOffset > text.Length)
            return null;
        // From assumes windowStart lines up with index 0 of text; Before assumes the caret lines
        // up with caretOffset.
        if (offset >= caretOffset)
            return From(windowStart, text, offset);
        return Before(caret, text, caretOffset, offset);
    }

    private static IHostTextRange? Before(IHostTextRange caret, string text, int caretOffset, int offset)
    {
        var range = caret.Clone();
        range.CollapseToStart();
        // Each step moves the start back one unit until start-to-caret spans required characters;
        // with caretOffset 10, offset 7 and one-character units, the third step reaches start 7.
        var required = caretOffset - offset;
        for (var steps = 0; steps < MaximumSteps; steps++)
        {
            if (range.MoveStart(-1) == 0) return null;
            var suffix = range.Text(required + MaximumCharacterLength);
            if (suffix.Length < required) continue;
            var start = caretOffset - suffix.Length;
            if (start < 0 || !text.AsSpan(start, suffix.Length).SequenceEqual(suffix)) return null;
            if (steps == 0) return range;
            // The previous start lay after offset, so the range's first unit holds it; its text
            // must begin text at start.
            var through = range.Clone();
            through.CollapseToStart();
            if (through.MoveEnd(1) == 0) return null;
            var first = through.Text(MaximumCharacterLength);
            if (first.Length <= 0 || !text.AsSpan(start).StartsWith(first)) return null;
            return through;
        }
        return null;
    }

    private static IHostTextRange? From(IHostTextRange? windowStart, string text, int offset)
    {
        var range = windowStart.Clone();
        range.CollapseToStart();
        for (var steps = 0; steps < MaximumSteps; steps++)
        {
            if (range.MoveEnd(1) == 0) return null;
            var prefix = range.Text(offset + MaximumCharacterLength + 1);
            // Grows the end until the prefix from the window start passes offset.
            if (prefix.Length <= offset) continue;
            if (prefix.Length > text.Length ||
                !text.AsSpan(0, prefix.Length).SequenceEqual(prefix)) return null;
            if (steps == 0) return range;
            // The last unit added crossed offset; its text must end the prefix.
            var before = range.Clone();
            before.CollapseToEnd();
            if (before.MoveStart(-1) == 0) return null;
            var last = before.Text(MaximumCharacterLength);
            if (last.Length <= 0 || !prefix.EndsWith(last, StringComparison.Ordinal)) return null;
            return before;
        }
        return null;
    }

    internal static (int Before, int After)? Offsets(string text, int selectionStart, int selectionLength)
    {
        var firstVisible = -1;
        for (var index = 0; index < text.Length; index += RuneLength(text, index))
            if (IsVisible(text, index)) { firstVisible = index; break; }
        if (firstVisible < 0) return null;
        var start = Math.Clamp(selectionStart, 0, text.Length);
        // A selection scans from its first character; a bare caret scans from the character before
        // it, or from index 0 when the caret is at 0.
        var end = Math.Min(
            (selectionLength > 0 ? start : Math.Max(0, start - 1)) + 1,
            text.Length);
        // E.g. "ab c" with caret 3 skips the space at 2 and returns (1, 0).
        for (var candidate = end - 1; candidate >= 0; candidate--)
        {
            // Steps from a low surrogate back to its high surrogate so the whole pair is tested.
            if (char.IsLowSurrogate(text[candidate]) && candidate > 0 &&
                char.IsHighSurrogate(text[candidate - 1])) candidate--;
            if (IsVisible(text, candidate)) return (candidate, firstVisible);
        }
        return (firstVisible, firstVisible);
    }

    internal static bool IsVisible(string text, int index)
    {
        // A lone surrogate or an index inside a pair counts as invisible.
        if (!Rune.TryGetRuneAt(text, index, out var rune)) return false;
        if (Rune.IsWhiteSpace(rune) || Rune.IsControl(rune)) return false;
        var category = Rune.GetUnicodeCategory(rune);
        if (category is UnicodeCategory.SpaceSeparator or UnicodeCategory.LineSeparator or
            UnicodeCategory.ParagraphSeparator or UnicodeCategory.Format) return false;
        return rune.Value != ObjectReplacement && !IsInvisibleFiller(rune.Value);
    }

    private static bool IsInvisibleFiller(int value) => value switch
    {
        847 or (>= 4447 and <= 4448) => true,
        (>= 6068 and <= 6069) or (>= 6155 and <= 6159) or 10240 or 12644 or 65440 => true,
        (>= 65024 and <= 65039) or (>= 65520 and <= 65528) or (>= 917504 and <= 921599) => true,
        _ => false,
    };

    private static int RuneLength(string text, int index) =>
        Rune.TryGetRuneAt(text, index, out var rune) ? rune.Utf16SequenceLength : 1;
}
