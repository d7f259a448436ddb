using QuareLia.Windows.Accessibility;
using QuareLia.Windows.LLM;

namespace QuareLia.Windows.Context;

/// <summary>
/// Column-focused AX walk. The messenger <i>column</i> is the area spanning the input's
/// x-range above the typing box. Sidebars, headers and toolbars sit outside that x-range,
/// so a column-scoped walk in reading order reads the conversation.
/// </summary>
internal static class ColumnWalk
{
    private const int MaximumDepth = 120;
    private const int MaximumCharacters = 5_000;

    /// <summary>Concatenated text of every element inside the column, in reading order.</summary>
    static internal string OrderedColumnText(
        AccessibilityElement root,
        double minX,
        double maxX,
        double aboveY,
        AccessibilityElement skip)
    {
        var fragments = new List<(double Y, string Text)>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        Collect(root, fragments, seen, minX, maxX, aboveY, skip, 0);
        // Fragments are sorted by the top edge of their element, so text reads top to bottom no
        // matter how deep it sits in the tree. Text that exceeds the limit keeps its tail, which
        // holds the newest messages.
        string text = string.Join("\n", fragments.OrderBy(fragment => fragment.Y).Select(fragment => fragment.Text));
        return SwiftText.Count(text) > MaximumCharacters ? SwiftText.Suffix(text, MaximumCharacters) : text;
    }

    private static readonly HashSet<string> SkippedRoles = new(StringComparer.Ordinal)
    {
        "AXScrollBar", "AXRadioButton", "AXPopUpButton", "AXMenuItem", "AXMenuBar",
        "AXMenuBarItem", "AXToolbar", "AXTabGroup", "AXPopover", "AXSheet", "AXDialog",
        "AXMenu", "AXCheckBox", "AXSlider"
    };

    private static readonly HashSet<string> LeafRoles = new(StringComparer.Ordinal)
    {
        "AXButton", "AXImage"
    };

    private static readonly string ObjectReplacement = ((char)0xFFFC).ToString();

    private static void Collect(
        AccessibilityElement element,
        List<(double Y, string Text)> fragments,
        HashSet<string> seen,
        double minX,
        double maxX,
        double aboveY,
        AccessibilityElement skip,
        int depth)
    {
        // The depth cap keeps a cyclic or very deep tree from overflowing the stack.
        if (depth >= MaximumDepth) { return; }
        // The skipped element is usually the input box itself. Comparing by reference stops its
        // draft text from entering the transcript, and its subtree is never walked.
        if (ReferenceEquals(element, skip)) { return; }
        string role = element.Role ?? "unknown";
        if (SkippedRoles.Contains(role)) { return; }
        // An element with no frame counts as inside, so frameless containers still pass their text
        // along. Elements that overlap the column's x-range at all are kept, and their top must
        // lie above the typing box.
        bool inside = element.Frame is { } frame
            ? frame.MinX <= maxX && frame.MaxX >= minX && frame.MinY < aboveY
            : true;
        // A frameless element sorts just above the input, after all the framed text.
        double y = element.Frame is { } f ? f.MinY : aboveY - 1;
        if (inside)
        {
            Append(element.Value, y, fragments, seen);
            if (role is "AXStaticText" or "AXImage" or "AXGroup" or "AXCell")
            {
                Append(element.Description, y, fragments, seen);
            }

            if (role is "AXButton" or "AXLink")
            {
                Append(element.Title, y, fragments, seen);
            }
        }

        // Buttons and images give their own title or description, and their children are not
        // walked, so nested labels do not repeat.
        if (LeafRoles.Contains(role)) { return; }
        foreach (AccessibilityElement child in element.Children)
        {
            Collect(child, fragments, seen, minX, maxX, aboveY, skip, depth + 1);
        }
    }

    private static void Append(
        string? text,
        double y,
        List<(double Y, string Text)> fragments,
        HashSet<string> seen)
    {
        if (text == null) { return; }
        string cleaned = StripControlCharacters(text).TrimmingWhitespacesAndNewlines();
        // A string that is only an object-replacement character is a placeholder for embedded
        // content and carries no readable text.
        if (cleaned.Length == 0 || cleaned == ObjectReplacement) { return; }
        string key = SwiftText.Canonical(cleaned);
        // Short strings such as "OK" or a timestamp may repeat legitimately and are kept every
        // time. Only texts over 40 characters are deduplicated, because those are usually one
        // bubble exposed by both a cell and its static text.
        if (SwiftText.Count(cleaned) > 40 && seen.Contains(key)) { return; }
        seen.Add(key);
        fragments.Add((y, cleaned));
    }

    /// <summary>
    /// Removes control / format Unicode scalars (category Cc / Cf), where a BMP
    /// whitespace / newline char is exempt.
    /// Allocation-free on clean text: the builder is created only at the first stripped scalar.
    /// </summary>
    internal static string StripControlCharacters(string text)
    {
        System.Text.StringBuilder? builder = null;
        int index = 0;
        while (index < text.Length)
        {
            // If decoding fails, for example on a lone surrogate, the code unit is copied
            // unchanged rather than stripped.
            if (System.Text.Rune.DecodeFromUtf16(text.AsSpan(index), out var rune, out int consumed) == System.Buffers.OperationStatus.Done
                && Strips(rune))
            {
                // The first stripped scalar copies everything before it. From then on only the
                // scalars that are kept get appended.
                builder ??= new System.Text.StringBuilder(text.Length).Append(text, 0, index);
            }
            else
            {
                builder?.Append(text, index, consumed);
            }

            index += consumed;
        }

        return builder?.ToString() ?? text;
    }

    private static bool Strips(System.Text.Rune rune) =>
        System.Text.Rune.GetUnicodeCategory(rune) is System.Globalization.UnicodeCategory.Control or System.Globalization.UnicodeCategory.Format
        && !(rune.IsBmp && SwiftText.IsWhitespaceOrNewline((char)rune.Value));

    /// <summary>
    /// The messenger chat panel from the focused input's ancestry — the nearest ancestor
    /// (within 40 steps) that reaches at least one input height above the input AND is at
    /// least 3× as tall as the input.
    /// </summary>
    internal static AccessibilityElement? ChatPanelRoot(AccessibilityElement focused, ElementFrame input)
    {
        var ancestor = focused.Parent;
        for (int steps = 0; ancestor != null && steps < 40; ancestor = ancestor.Parent, steps++)
        {
            // Example: for an input whose MinY is 800 and Height is 40, an ancestor qualifies when
            // its MinY is at or below 760 and its Height is at least 120.
            if (ancestor.Frame is { } frame && frame.MinY <= input.MinY - input.Height && frame.Height >= input.Height * 3)
            {
                return ancestor;
            }
        }

        return null;
    }

    /// <summary>
    /// Routing identity: the browser host of the nearest AXWebArea in the focused element's
    /// ancestry (within 60 steps) that reports one; otherwise the focused element's own host.
    /// </summary>
    internal static string? BrowserHostForRouting(AccessibilityElement focused)
    {
        AccessibilityElement? current = focused;
        for (int steps = 0; current != null && steps < 60; current = current.Parent, steps++)
        {
            if (current.Role == "AXWebArea")
            {
                string? host = current.BrowserHost;
                // An empty host counts as no host, and the search continues further up the
                // ancestry.
                if (host != null && host.Length > 0) { return host; }
            }
        }

        return focused.BrowserHost;
    }
}
