using QuareLia.Windows.Accessibility;

namespace QuareLia.Windows.Monitoring;

/// <summary>
/// Together these identify one editor surface; a change in any field makes it a different source.
/// </summary>
internal sealed record NativeCanvasSourceIdentity(int ProcessId, long WindowHandle,
    string EditorRuntimeId, string DocumentUrl, string RenderIdentity);

/// <summary>
/// The epochs let a later check tell whether input, focus or viewport moved since the read began.
/// </summary>
internal sealed record NativeCanvasReadOrigin(NativeCanvasSourceIdentity Source, ScreenRect Caret,
    ScreenRect Viewport, long InputEpoch, long FocusEpoch, long ViewportEpoch);
