/*
 * Immutable record describing one proactive analysis request, with init-only surface details that
 * only code inside the assembly can set.
 */
using QuareLia.Windows.Finding;
using QuareLia.Windows.Monitoring;

namespace QuareLia.Windows.Controller;

public sealed record ProactiveAnalysisRequest(
    long Id,
    WritingContext Origin,
    bool Manual = false)
{
    internal string WebsiteSurface { get; init; }
    internal string HandledAnchor { get; init; }
    internal string SurfaceKey { get; init; } = "";
}
