/*
 * Returns how many UTF-16 units follow the caret when that text, ignoring whitespace, equals the
 * text of the focused element's last children. Those children must start beside the child before
 * them, on its line and no further left; otherwise the result is 0.
 */
using QuareLia.Windows.LLM;

namespace QuareLia.Windows.Accessibility;

/// <summary>
/// Measures the text after the caret that the host shows as trailing child elements on the same
/// line as the element before them.
/// </summary>
internal static class InlineHostSuggestion
{
    internal static int TrailingLength(string value, int caret, AccessibilityElement focused)
    {
        if (caret < 0 || caret >= value.Length)
            return 0;
        var suffix = Squeezed(value[caret..]);
        if (suffix.Length == 0)
            return 0;
        var children = focused.Children;
        if (children.Count < 2)
            return 0;

        var trailing = new List<AccessibilityElement>();
        var trailingText = "";
        // Prepends children from the end until their squeezed text is at least as long as the
        // squeezed suffix.
        for (var element = children.Count - 1; element >= 0; element--)
        {
            trailing.Insert(0, children[element]);
            trailingText = Text(children[element]) + trailingText;
            if (SwiftText.Count(Squeezed(trailingText)) >= SwiftText.Count(suffix))
                break;
        }
        if (!SwiftText.CanonicallyEqual(Squeezed(trailingText), suffix))
            return 0;

        var start = children.Count - trailing.Count - 1;
        // The trailing group needs a preceding child with a frame, and the two frames must overlap
        // vertically.
        if (start < 0
            || children[start].Frame is not { } boundary
            || trailing[0].Frame is not { } first
            || !(first.MinY < boundary.MaxY && first.MaxY > boundary.MinY && first.MinX >= boundary.MinX))
        {
            return 0;
        }
        return value.Length - caret;
    }

    private static string Text(AccessibilityElement element, int depth = 0)
        => depth >= 8 ? "" : element.Value + string.Concat(
            element.Children.Select(child => Text(child, depth + 1)));

    private static string Squeezed(string text)
        => string.Concat(SwiftText.Characters(text).Where(character => !SwiftText.IsWhitespace(character)));
}
