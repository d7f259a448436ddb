/*
 * Judges from an accessibility tree whether a window is scrolled away from its latest content,
 * using the focused element's frame as the input box. A recursive walk looks for buttons with
 * jump-to-latest wording. Depending on the policy, it also collects non-blank rows that start
 * above the input and near its left edge. IsScrolledAway wraps the check and reads an undecided
 * result as false.
 */
using QuareLia.Windows.Accessibility;
using QuareLia.Windows.LLM;

namespace QuareLia.Windows.Context;

internal static class LatestMessageVisibility
{
    internal static readonly string[] JumpToLatestPhrases =
        ["most recent message", "jump to latest", "jump to recent", "scroll to bottom", "go to most recent", "latest message"];

    /// <summary>
    /// Returns null when undecided: the focused element has no frame, or the input is not wider
    /// than 50.
    /// </summary>
    internal static bool? ScrolledAwayFromLatest(
        AccessibilityElement window, AccessibilityElement focused, LatestMessageVisibilityPolicy policy)
    {
        if (focused?.Frame is not { } composerRaw) return null;
        var input = Standardized(composerRaw);
        if (input.Width is not > 50) return null;
        // Only rows starting near the input's left edge count; for example, input MinX 100 admits
        // rows starting from 60 to 400.
        var leftMin = input.MinX - 40;
        var leftMax = input.MinX + 300;
        var sawJumpButton = false;
        double? visibleMaxY = null;
        List<double> collapsedRows = [];

        void Visit(AccessibilityElement element, int depth)
        {
            // The depth cap ends runaway recursion, and skipping the focused element keeps the
            // input's own subtree out of the scan.
            if (depth >= 100 || ReferenceEquals(element, focused)) return;
            if (element.Role == "AXButton")
            {
                var label = SwiftText.Lowercased($"{element.Title} {element.Description}");
                if (JumpToLatestPhrases.Any(phrase => SwiftText.ContainsCharacters(label, phrase)))
                    sawJumpButton = true;
            }

            if (policy != LatestMessageVisibilityPolicy.OffscreenButtonOnly &&
                element.Frame is { } frame)
            {
                var normalized = Standardized(frame);
                if (normalized.MinY < input.MaxY && normalized.MinX >= leftMin && normalized.MinX <= leftMax &&
                    element.Value is { } value && SwiftText.TrimmingWhitespacesAndNewlines(value).Length > 0)
                {
                    // Rows at least 5 tall are visible, and visibleMaxY keeps their largest MinY;
                    // thinner rows at least 5 wide count as collapsed.
                    if (normalized.Height >= 5)
                        visibleMaxY = Math.Max(visibleMaxY ?? normalized.MinY, normalized.MinY);
                    else if (policy == LatestMessageVisibilityPolicy.JumpButtonOrCollapsedRows && normalized.Width >= 5) collapsedRows.Add(normalized.MinY);
                }
            }
            foreach (var child in element.Children) Visit(child, depth + 1);
        }

        Visit(window, 0);
        if (sawJumpButton) return true;
        if (policy == LatestMessageVisibilityPolicy.JumpButtonOrVisibleRows && visibleMaxY is not null)
            return false;
        // Under the collapsed-rows policy, an answer needs at least one visible row.
        if (policy != LatestMessageVisibilityPolicy.JumpButtonOrCollapsedRows || visibleMaxY is not { } lowest)
            return null;
        // Visible max 300 and a collapsed row at 320 gives true.
        return collapsedRows.Any(minY => minY >= lowest);
    }

    internal static bool IsScrolledAway(AccessibilityTree? tree, AppBehaviorProfile profile) =>
        tree?.Root is { } root && tree.Focused is { } focused
            ? ScrolledAwayFromLatest(root, focused, profile.Visibility.LatestMessagePolicy) ?? false
            : false;

    /// <summary>
    /// Flips negative sizes, so X 100 with width -20 becomes X 80 with width 20.
    /// </summary>
    private static ElementFrame Standardized(ElementFrame frame) =>
        new(Math.Min(frame.X, frame.X + frame.Width), Math.Min(frame.Y, frame.Y + frame.Height),
            Math.Abs(frame.Width), Math.Abs(frame.Height));
}
