/*
 * Pure geometry for a popover tied to a live field: scroll invalidation, width capping, placement
 * inside the visible area, and splitting height between a scroll body and controls. Each method
 * returns null or false rather than a partial result when an input is non-finite or the space
 * cannot fit.
 */
namespace QuareLia.Windows.Controller;

using QuareLia.Windows.Accessibility;

internal static class NativePopoverPresentation
{
    internal static bool SourceScrollInvalidates(bool hasSlot, long sourceWindow, long scrolledWindow) =>
        hasSlot && sourceWindow != 0 && sourceWindow == scrolledWindow;

    /// <summary>
    /// Example: a capacity of 400 and a dialog width of 320 give 320; a NaN, zero or negative
    /// dialog width falls back to the capacity.
    /// </summary>
    internal static double MeasureWidth(double slotCapacity, double? dialogWidth) =>
        dialogWidth is { } width && Finite(width) && width > 0 ? Math.Min(slotCapacity, width) : slotCapacity;

    /// <summary>
    /// Places a popover in the verified visible band above the live field.
    /// Returns null when the shared popover, field, and display cannot agree.
    /// </summary>
    internal static ScreenRect? Place(
        ScreenRect slot, ScreenRect band, ScreenRect window, ScreenRect workArea,
        double width, double height, double minimumHeight,
        double contentInset = 8, double gap = 4, double edgeMargin = 4
    )
    {
        if (!slot.IsValid || slot.Width <= 0 || !band.IsValid || !window.IsValid || !workArea.IsValid ||
            !Finite(width) || !Finite(height) || !Finite(minimumHeight) ||
            !Finite(contentInset) || !Finite(gap) || !Finite(edgeMargin) ||
            width <= 0 || height < minimumHeight || minimumHeight <= 0 || gap < 0 || edgeMargin < 0) return null;
        // The usable area is the intersection of band, window and work area, shrunk by edgeMargin
        // on each side.
        var left = Math.Max(band.X, Math.Max(window.X, workArea.X)) + edgeMargin;
        var right = Math.Min(band.Right, Math.Min(window.Right, workArea.Right)) - edgeMargin;
        var top = Math.Max(band.Y, Math.Max(window.Y, workArea.Y)) + edgeMargin;
        var bottom = Math.Min(band.Bottom, Math.Min(window.Bottom, workArea.Bottom)) - edgeMargin;
        var y = slot.Y + gap;
        // Rejects the placement when that area has no width, when the gapped top sits above it, or
        // when less than minimumHeight fits below it.
        if (right <= left || y < top || bottom - y < minimumHeight) return null;

        var usableWidth = Math.Min(width, right - left);
        // Example: with left 100, right 500, width 300, slot.X 450 and inset 8, x = max(100,
        // min(442, 200)) = 200, so the popover shifts left to stay inside.
        return new(
            Math.Max(left, Math.Min(slot.X - contentInset, right - usableWidth)),
            y,
            usableWidth,
            Math.Min(height, bottom - y));
    }

    private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

    /// <summary>
    /// A scroll body receives its declared need up to the space that remains
    /// after fixed chrome and the minimum editing control. The pair cannot
    /// exceed the popover.
    /// </summary>
    internal static bool TryScrollHeights(double available, double chrome, double preferredBody,
        double minimumBody, double controls, double minimumControls,
        out double bodyHeight, out double controlsHeight)
    {
        bodyHeight = controlsHeight = 0;
        if (!Finite(available) || !Finite(chrome) || !Finite(preferredBody) || !Finite(minimumBody) ||
            !Finite(controls) || !Finite(minimumControls) || chrome < 0 || minimumBody < 0 ||
            minimumControls < 0 || preferredBody < minimumBody || controls < minimumControls ||
            available < chrome + minimumBody + minimumControls) return false;
        // Controls are capped first, so the minimum body still fits. Example: available 300,
        // chrome 40, minimumBody 60 and controls 250 give controls 200 and a body of at most 60.
        controlsHeight = Math.Min(controls, available - chrome - minimumBody);
        bodyHeight = Math.Min(preferredBody, available - chrome - controlsHeight);
        return true;
    }
}
