/*
 * Immutable settings records whose defaults can be overridden through object initializers or
 * `with` expressions. Each record covers one concern: timing delays and retry limits,
 * language-model post-processing and context size, placeholder rules, the minimum context length,
 * and text extraction.
 */
namespace QuareLia.Windows.Context;

public sealed record TimingProfile
{
    public TimeSpan TypingQuiet { get; init; } = TimeSpan.FromSeconds(0.35);
    public TimeSpan CorrectionIdleDelay { get; init; } = TimeSpan.FromSeconds(0.6);
    public TimeSpan CorrectionHandoffDelay { get; init; } = TimeSpan.FromSeconds(0.2);
    public TimeSpan CorrectionPreemptDelay { get; init; } = TimeSpan.FromSeconds(2);
    public int MaximumStaleRenderRetries { get; init; } = 3;
}

public sealed record LlmProfile
{
    public PostProcessSteps PostProcessing { get; init; } = PostProcessSteps.All;
    public int MaximumContextLength { get; init; } = 1_800;
    public bool MarkdownSurface { get; init; }
}

public sealed record PlaceholderProfile
{
    /// <summary>
    /// A single shared list. Every profile that does not set its own rules points at this same
    /// instance.
    /// </summary>
    public static IReadOnlyList<PlaceholderRule> Standard { get; } =
    [
        PlaceholderRule.ValueMirrorsPlaceholder,
        PlaceholderRule.ValueMirrorsDescription,
    ];

    public IReadOnlyList<PlaceholderRule> Rules { get; init; } = Standard;
}

public sealed record ContextProfile
{
    public int MinimumContextLength { get; init; } = 50;
}

public sealed record TextExtractionProfile
{
    public bool SkipExpensiveTextFallbacks { get; init; }
}
