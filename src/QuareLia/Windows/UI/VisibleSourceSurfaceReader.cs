using QuareLia.Windows.Monitoring;
using QuareLia.Windows.UI;

namespace QuareLia.Windows.Accessibility;

/// <summary>
/// Reads a host's surface from what its window visibly paints under the field, for hosts whose
/// text colours give no reading (a placeholder, a canvas). The host's own paint is captured, so a
/// window over it cannot speak for it.
/// </summary>
internal sealed class VisibleSourceSurfaceReader
{
    /// <summary>Null when the window can't be captured: not in front, protected, or no field box.</summary>
    internal HostThemePreference? Read(TextSnapshot snapshot)
    {
        var field = snapshot.FieldBounds;
        if (snapshot.Field.WindowHandle == 0 || !field.IsValid || field.Width <= 0) return null;
        return ScreenCapture.SourceWindow(snapshot.Field.WindowHandle, field) is { } captured
            ? new NativeCanvasSourceFrame(captured.View, captured.Image).SurfaceTheme()
            : null;
    }
}
