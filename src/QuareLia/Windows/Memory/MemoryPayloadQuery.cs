namespace QuareLia.Windows.Memory;

/// <summary>
/// Input for assembling remembered context for one conversation; Shown defaults to null, and a
/// caller that omits it still gets pattern matching.
/// </summary>
internal sealed record MemoryPayloadQuery(
    long ConversationId,
    string Latest,
    IReadOnlySet<string> Visible,
    bool Proactive,
    double Now,
    // The same turns the model sees in the chat messages, so a rewrite can be told apart
    // from a genuine number by its ceremony rather than by its shape alone. Optional — a
    // caller with nothing to pass loses only that nuance, never the pattern match.
    IReadOnlyList<MemoryTurn>? Shown = null);

/// <summary>
/// Timing record for one payload build, where Skipped holds a reason only when the build was
/// skipped.
/// </summary>
internal sealed class MemoryPayloadTrace
{
    internal string? Skipped { get; set; }
    internal double LockWaitMs { get; set; }
    internal double GapCheckMs { get; set; }
    internal double QueriesMs { get; set; }
    /// <summary>
    /// Steps keeps timings in the order they were added.
    /// </summary>
    internal List<(string Step, double Ms)> Steps { get; } = [];
}
