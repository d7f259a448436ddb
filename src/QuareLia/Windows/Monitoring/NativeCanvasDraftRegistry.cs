namespace QuareLia.Windows.Monitoring;

using QuareLia.Windows.Accessibility;

/// <summary>
/// A shared registry of native host-text snapshots for hosts whose
/// composer exposes an empty UIA text range. A published snapshot is
/// reusable as context only on the canonical-collapsed-canvas proxy,
/// and only while its generation is still current.
/// </summary>
internal sealed class NativeCanvasDraftRegistry
{
  private readonly object sync = new();

  // Captured by the UIA scheduler thread, consumed by debounce and
  // executor threads. The monitor is the explicit publication barrier.
  private NativeCanvasDraftSnapshot? snapshot;
  private long generation;

  // Debug evidence: the reason for the most recent invalidation.
  private string lastInvalidation = "none";

  internal static NativeCanvasDraftRegistry Shared { get; } = new();

  internal long Generation
  {
    get
    {
      lock (sync)
      {
        return generation;
      }
    }
  }

  /// <summary>
  /// Bumps the generation even when no snapshot is held, so a capture that began earlier fails its
  /// Publish check. The diagnostic is written outside the lock and only when a snapshot was
  /// actually dropped.
  /// </summary>
  internal void Invalidate(string reason = "explicit_invalidation")
  {
    bool dropped;
    lock (sync)
    {
      dropped = snapshot is not null;
      generation += 1;
      snapshot = null;
      lastInvalidation = reason;
    }
    if (dropped)
    {
      DevelopmentDiagnostics.Notice(
        "native_canvas.registry", "dropped", $"reason={reason}");
    }
  }

  internal bool Publish(
    NativeCanvasDraftSnapshot captured,
    long expectedGeneration,
    Func<NativeCanvasReadOrigin?> currentOrigin)
  {
    // The origin check runs before taking the lock, so a slow origin lookup never blocks readers.
    NativeCanvasReadOrigin? at = currentOrigin();
    if (at is null || !captured.Matches(at))
    {
      return false;
    }
    lock (sync)
    {
      // Never store a binding that a later invalidation has
      // already made stale.
      if (generation != expectedGeneration)
      {
        return false;
      }
      snapshot = captured;
      return true;
    }
  }

  internal NativeCanvasDraftSnapshot? SnapshotFor(
    TextSnapshot proxy, NativeCanvasReadOrigin? current)
  {
    NativeCanvasDraftSnapshot? captured;
    long expected;
    lock (sync)
    {
      captured = snapshot;
      expected = generation;
    }
    // Attaching runs outside the lock, so the generation and snapshot identity are checked again
    // before the result is returned.
    if (
      !proxy.CanonicalCollapsedCanvasProxy
      || captured is null
      || captured.AttachTo(proxy, current) is null)
    {
      return null;
    }
    lock (sync)
    {
      // Both must still hold: an invalidation followed by a new publish keeps neither the old
      // generation nor the old reference.
      return expected == generation && ReferenceEquals(snapshot, captured)
        ? captured
        : null;
    }
  }

  /// <summary>
  /// Checks run in a fixed order, so the first failing condition decides the reported reason.
  /// </summary>
  internal static NativeCanvasSnapshotAvailability Classify(
    NativeCanvasDraftSnapshot? captured,
    TextSnapshot proxy,
    NativeCanvasReadOrigin? current)
  {
    if (captured is null)
    {
      return NativeCanvasSnapshotAvailability.NoSnapshot;
    }
    if (current is null)
    {
      return NativeCanvasSnapshotAvailability.CurrentOriginUnavailable;
    }
    if (!proxy.CanonicalCollapsedCanvasProxy)
    {
      return NativeCanvasSnapshotAvailability.ProxyNotCollapsed;
    }
    if (!captured.Matches(current))
    {
      return NativeCanvasSnapshotAvailability.OriginMismatch;
    }
    return captured.AttachTo(proxy, current) is not null
      ? NativeCanvasSnapshotAvailability.Ready
      : NativeCanvasSnapshotAvailability.IneligibleProxy;
  }

  /// <summary>
  /// Calls to this method are removed from non-debug builds.
  /// </summary>
  [System.Diagnostics.Conditional("DEBUG")]
  internal void TraceObservation(TextSnapshot proxy, NativeCanvasReadOrigin? current)
  {
    lock (sync)
    {
      NativeCanvasDraftSnapshot? captured = snapshot;
      long drafts = generation;
      string last = lastInvalidation;
      _ = captured;
      _ = drafts;
      _ = last;
    }
  }

}
