namespace QuareLia.Windows.Monitoring;

using QuareLia.Windows.Accessibility;

/// <summary>
/// Diagnostics hook for native-canvas element identity and source
/// text mapping. Compiled in debug builds only. No synthetic input.
/// </summary>
internal static class NativeCanvasFrameEvidence
{
  /// <summary>
  /// Calls are removed from non-debug builds, so arguments at call sites are not evaluated there.
  /// </summary>
  [System.Diagnostics.Conditional("DEBUG")]
  internal static void Save(
    NativeCanvasReadOrigin origin,
    NativeCanvasSourceFrame before,
    NativeCanvasSourceFrame after,
    long foreground)
  {
  }
}
