/*
 * Keeps four counters of app input (general, focus, viewport and pointer), read and raised with
 * Interlocked so other threads see whole values. General input, focus and viewport changes also
 * invalidate the shared draft registry, so any published snapshot goes stale; pointer motion only
 * advances its own counter.
 */
namespace QuareLia.Windows.Monitoring;

/// <summary>Raw app-input epoch shared by native interaction and the menu.</summary>
internal static class NativeCanvasInputEpoch
{
  private static long current;
  private static long focus;
  private static long viewport;
  private static long pointer;

  internal static long Current => Interlocked.Read(ref current);

  internal static long Focus => Interlocked.Read(ref focus);

  internal static long Viewport => Interlocked.Read(ref viewport);

  internal static long Pointer => Interlocked.Read(ref pointer);

  internal static void Observe(nuint extraInfo)
  {
    // Input carrying the injection marker raises no epoch and leaves the registry snapshot in
    // place.
    if (extraInfo == InjectedInput.Marker)
    {
      return; // Only real input speaks for the user.
    }
    _ = Interlocked.Increment(ref current);
    NativeCanvasDraftRegistry.Shared.Invalidate("raw_input");
  }

  internal static void ObservePointerMotion(nuint extraInfo)
  {
    if (extraInfo != InjectedInput.Marker)
    {
      _ = Interlocked.Increment(ref pointer);
    }
  }

  internal static void ObserveFocus()
  {
    _ = Interlocked.Increment(ref focus);
    NativeCanvasDraftRegistry.Shared.Invalidate("focus_epoch");
  }

  internal static void ObserveViewport()
  {
    _ = Interlocked.Increment(ref viewport);
    NativeCanvasDraftRegistry.Shared.Invalidate("viewport_epoch");
  }
}
