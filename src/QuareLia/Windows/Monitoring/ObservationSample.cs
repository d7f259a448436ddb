using QuareLia.Windows.Accessibility;

namespace QuareLia.Windows.Monitoring;

/// <summary>
/// One read of the focused field as the monitor published it: the observation, the monitor's
/// generation when the read began, when it began (Stopwatch ticks) and how long it took.
/// </summary>
internal sealed record ObservationSample(AccessibilityObservation Observation, long Generation, long StartedAt,
    double DurationMs);
