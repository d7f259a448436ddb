/*
 * Finds the caret's element and the text column around it. Candidates are matched by control type
 * and class tokens, and the caret element is found by DOM identifier in a bounded tree walk. Page,
 * viewport and caret frames then yield an anchor spanning the column at the caret's height and a
 * zero-width caret rectangle.
 */
namespace QuareLia.Windows.Accessibility;

internal static class CanvasTextTarget
{
    /// <summary>
    /// IsTarget checks entries 0 through 3 of the upward list, so four class lists in all.
    /// </summary>
    internal const int AncestorReach = 3;
    /// <summary>
    /// Target widths below this fall back to the full page width in Column.
    /// </summary>
    internal const double MinimumColumnWidth = 100;

    /// <summary>
    /// An element without a class name passes on its type alone whenever any target class exists.
    /// </summary>
    internal static bool IsCandidate(
        string controlType,
        string? className,
        IReadOnlyCollection<string> targetClasses) =>
        controlType is "Edit" or "Document" &&
        targetClasses.Count > 0 &&
        (string.IsNullOrEmpty(className) ||
         targetClasses.Any(name => HasClass(className, name)));

    internal static string? TargetClass(
        IReadOnlyList<string> classNamesUpward,
        IEnumerable<string> targetClasses) =>
        targetClasses.FirstOrDefault(name =>
            IsTarget(classNamesUpward, name));

    internal static bool IsTarget(
        IEnumerable<string> classNamesUpward,
        string targetClass)
    {
        var checkedAncestors = 0;
        foreach (var classNames in classNamesUpward)
        {
            // The post-increment compares before counting, so the fifth entry is the first one
            // skipped.
            if (checkedAncestors++ > AncestorReach)
                break;
            if (HasClass(classNames, targetClass))
                return true;
        }
        return false;
    }

    internal static bool HasClass(string? classes, string name)
    {
        if (string.IsNullOrEmpty(classes) || name.Length == 0)
            return false;
        foreach (var value in classes.Split(
            default(char[]?),
            StringSplitOptions.RemoveEmptyEntries))
        {
            if (string.Equals(value, name, StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    internal static bool IsCaretHeight(double heightInPoints) =>
        heightInPoints > 1;

    internal static ElementFrame? CaretFrame(
        AccessibilityElement root,
        string caretDomIdentifier)
    {
        var stack = new Stack<AccessibilityElement>();
        stack.Push(root);
        var visited = 0;
        // Children are pushed in reverse so they pop in order, giving a pre-order walk capped at
        // 6000 elements; past the cap the result is null.
        while (stack.Count > 0 && visited < 6000)
        {
            var element = stack.Pop();
            visited++;
            // A match whose frame is 1 point high or less is skipped, and the search goes on.
            if (element.DomIdentifier == caretDomIdentifier
                && element.Frame is { } frame
                && IsCaretHeight(frame.Height))
            {
                return frame;
            }
            for (var index = element.Children.Count - 1; index >= 0; index--)
                stack.Push(element.Children[index]);
        }
        return null;
    }

    /// <summary>
    /// Centers the column on the page. With page X 0, page width 800 and target width 600, X is 100
    /// and the width is 600. A target under 100 or wider than the page uses the full page width.
    /// </summary>
    internal static ScreenRect? Column(
        ScreenRect? page,
        ScreenRect target) =>
        page is { IsValid: true, Width: > 0 } contentPage
            ? new ScreenRect(
                contentPage.X + (contentPage.Width - (
                    target.Width is >= MinimumColumnWidth and var columnWidth
                    && columnWidth <= contentPage.Width
                        ? columnWidth
                        : contentPage.Width)) / 2,
                contentPage.Y,
                target.Width is >= MinimumColumnWidth and var visibleWidth
                && visibleWidth <= contentPage.Width
                    ? visibleWidth
                    : contentPage.Width,
                contentPage.Height)
            : null;

    internal static ScreenRect? VisibleColumn(
        ScreenRect? page,
        ScreenRect target,
        ScreenRect viewport)
    {
        var candidate = Column(page, target);
        // With no usable viewport, the column is returned as is, even when null. Otherwise it is
        // clipped horizontally to the viewport and takes the viewport's vertical extent, or
        // becomes the whole viewport when they do not overlap.
        if (!viewport.IsValid || viewport.Width <= 0) return candidate;
        if (candidate is not { } column) return viewport;
        var left = Math.Max(column.X, viewport.X);
        var right = Math.Min(column.Right, viewport.Right);
        return right > left
            ? new ScreenRect(
                left, viewport.Y, right - left, viewport.Height)
            : viewport;
    }

    internal static (ScreenRect Anchor, ScreenRect Geometry) Geometry(
        ScreenRect? caretElement,
        ScreenRect? column = null)
    {
        // A missing caret frame yields two default rectangles.
        if (caretElement is not { } element) return default;
        var anchor = column is { } contentColumn
            ? new ScreenRect(contentColumn.X, element.Y,
                contentColumn.Width, element.Height)
            : element;
        return (anchor, new ScreenRect(element.X, element.Y, 0,
            element.Height));
    }
}
