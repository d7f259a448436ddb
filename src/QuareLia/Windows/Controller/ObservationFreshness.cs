namespace QuareLia.Windows.Controller;

using QuareLia.Windows.Monitoring;

/// <summary>
/// Display requires an unpaused policy, the current provider generation, the
/// same foreground window and evidence no older than the observation policy
/// allows. Acceptance uses its own age bound; delivery additionally requires a
/// still-current provider generation.
/// </summary>
public static class ObservationFreshness
{
    /// <summary>
    /// Display and delivery require the same generation; a zero window handle is never accepted,
    /// and negative ages, such as clock skew, are rejected.
    /// </summary>
    public static bool CanDisplay(bool paused, long sampleGeneration, long currentGeneration,
        long sampleWindow, long foregroundWindow, TimeSpan age) =>
        !paused && sampleGeneration == currentGeneration && sampleWindow != 0 &&
        sampleWindow == foregroundWindow && age >= TimeSpan.Zero &&
        age <= ObservationPolicy.MaximumAge;

    /// <summary>
    /// Evidence is accepted only while unpaused, from the same foreground window
    /// and within <see cref="MaximumAcceptanceAge"/>.
    /// </summary>
    public static bool CanAccept(bool paused, long sampleWindow, long foregroundWindow, TimeSpan age) =>
        !paused && sampleWindow != 0 && sampleWindow == foregroundWindow &&
        age >= TimeSpan.Zero && age <= MaximumAcceptanceAge;

    /// <summary>
    /// The generation is checked first so a superseded provider is refused regardless of age.
    /// </summary>
    public static bool CanDeliver(bool paused, long sampleGeneration, long currentGeneration,
        long sampleWindow, long foregroundWindow, TimeSpan age) =>
        sampleGeneration == currentGeneration && CanAccept(paused, sampleWindow, foregroundWindow, age);

    /// <summary>
    /// The largest evidence age accepted for a continuation or delivery.
    /// </summary>
    public static TimeSpan MaximumAcceptanceAge { get; } = TimeSpan.FromSeconds(1);
}
