namespace QuareLia.Windows.Accessibility;

/// <summary>
/// One observation the input monitor published: what was read, the monitor's generation it was
/// read in, when the read began (a Stopwatch timestamp) and how long it took.
/// </summary>
internal sealed record ObservationSample(
    AccessibilityObservation Observation,
    long Generation,
    long StartedAt,
    double DurationMs);
