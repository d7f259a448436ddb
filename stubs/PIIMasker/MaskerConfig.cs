// Stands in for the maker's PIIMasker library (not in the repository, served by no registry).
namespace PIIMasker;

/// <summary>Masker settings. The stand-in has none to tune; callers pass <see cref="Default"/>.</summary>
public sealed class MaskerConfig
{
    public static MaskerConfig Default { get; } = new();
}

/// <summary>Where the masker writes: <see cref="Diagnostic"/> for notices (loads, time-outs),
/// <see cref="Trace"/> for per-call counts. Neither ever receives the masked text.</summary>
public sealed class MaskerLogging
{
    public Action<string>? Diagnostic { get; init; }
    public Action<string>? Trace { get; init; }
}

/// <summary>What a probe of a model directory found: whether it loaded, the kinds it detected and
/// the kinds it missed.</summary>
public sealed record ModelProbeResult(
    bool Loaded,
    IReadOnlyList<string> DetectedLabels,
    IReadOnlyList<string> FailedLabels)
{
    public bool Passed => Loaded && FailedLabels.Count == 0;
}
