namespace QuareLia.Windows.Accessibility;

/// <summary>
/// A canvas editor's own selection popover: its bounds, the runtime id of the list it was read
/// from, its parent's bounds, the band a popup beside it must fit in (the page under it within the
/// parent) and the host window's bounds when it was read.
/// </summary>
internal sealed record NativeSelectionPopoverGeometry(
    ScreenRect Bounds,
    string SourceRuntimeId,
    ScreenRect AncestorBounds,
    ScreenRect FitBand,
    ScreenRect WindowBounds);
