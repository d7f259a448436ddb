/*
 * Groups one app's behavior traits into ten optional sub-records of nullable flags or a policy, so
 * a trait left unset stays distinct from an explicit false.
 */
namespace QuareLia.Windows.Context;

/// <summary>
/// One app's <c>behavior</c> traits block. A null trait means
/// "inherit from a broader layer".
/// </summary>
public sealed record AppBehaviorOverrides(
    TimingOverrides? Timing = null,
    LlmOverrides? Llm = null,
    ProactiveOverrides? Proactive = null,
    RenderingOverrides? Rendering = null,
    DraftReconcileOverrides? DraftReconcile = null,
    PlaceholderOverrides? Placeholder = null,
    ContextOverrides? Context = null,
    VisibilityOverrides? Visibility = null,
    TextExtractionOverrides? TextExtraction = null,
    SelectionOverrides? Selection = null
)
{
    /// <summary>
    /// Shared instance with every group null, so it sets no trait; as a record, it compares equal
    /// by value to any other all-null instance.
    /// </summary>
    public static AppBehaviorOverrides None { get; } = new();
}

public sealed record ProactiveOverrides(
    bool? RequiresSettleConfirmation = null,
    bool? RequireLatestMessageVisible = null
);

public sealed record RenderingOverrides(
    bool? CorrectionBarAnchorsAtCaret = null,
    bool? CmIndependentRenders = null
);

public sealed record DraftReconcileOverrides(
    bool? NormalizeForTypedAhead = null
);

/// <summary>
/// A nullable policy rather than a bool, so the policy's own values stay distinct from unset.
/// </summary>
public sealed record VisibilityOverrides(
    LatestMessageVisibilityPolicy? LatestMessagePolicy = null
);

public sealed record TextExtractionOverrides(
    bool? SkipExpensiveTextFallbacks = null,
    bool? RichRunsEnabled = null,
    bool? ReadsCompositionFromInputMethod = null
);

public sealed record SelectionOverrides(
    bool? AxSelectionDropsBlankLines = null,
    bool? PasteBlankLinesAsBlocks = null,
    bool? AllowShortTokens = null,
    bool? ProtectHorizontalCaret = null
);
