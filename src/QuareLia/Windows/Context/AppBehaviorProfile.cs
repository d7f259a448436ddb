/*
 * Builds an application's effective behavior settings by layering nullable override values over a
 * base profile made of immutable records. Applying copies the current profile and each nested
 * sub-profile with `with` expressions. The receiver, including the shared Default instance, is
 * left unchanged, and a new instance is returned. For each overridable setting, a non-null
 * override value wins. A null override group or a null field keeps the value already on the
 * profile. Each call starts from the previous result, so in a chain a later layer replaces an
 * earlier one field by field.
 */
namespace QuareLia.Windows.Context;

/// <summary>
/// An application's effective engine behavior for one session.
///
/// Construction flows one direction only:
/// <c>AppBehaviorProfile.Default.Applying(provider).Applying(application)</c> —
/// provider base, then per-application overrides; layers later in sequence win.
/// Every field constructs here (defaults) or arrives (overrides) — no copy-and-
/// patch surgery (Swift
/// QuareLiaCore/Context/AppBehaviorProfile.swift).
/// </summary>
public sealed record AppBehaviorProfile
{
    /// <summary>The engine defaults; layer the session's profile over this in order.</summary>
    public static AppBehaviorProfile Default { get; } = new();

    /// <summary>
    /// Each sub-profile starts from its parameterless default. Applying copies these records with
    /// `with` and sets only the fields it names, so any other property keeps the receiver's value.
    /// </summary>
    public TimingProfile Timing { get; init; } = new();
    public LlmProfile Llm { get; init; } = new();
    public PlaceholderProfile Placeholder { get; init; } = new();
    public ContextProfile Context { get; init; } = new();
    public ProactiveProfile Proactive { get; init; } = new();
    public DraftReconcileProfile DraftReconcile { get; init; } = new();
    public VisibilityProfile Visibility { get; init; } = new();
    public RenderingProfile Rendering { get; init; } = new();
    public TextExtractionProfile TextExtraction { get; init; } = new();
    public SelectionProfile Selection { get; init; } = new();

    /// <summary>Apply overrides; nil fields keep this profile's value.</summary>
    public AppBehaviorProfile Applying(AppBehaviorOverrides overrides)
    {
        // These four groups feed more than one field, so they are read once into locals; the
        // single-field groups are read inline. For example, if overrides.Timing is null,
        // timing?.TypingQuiet is null and ?? keeps Timing.TypingQuiet. If Timing is present and
        // sets TypingQuiet, that value wins even when other Timing fields are null.
        TimingOverrides? timing = overrides.Timing;
        LlmOverrides? llm = overrides.Llm;
        ProactiveOverrides? proactive = overrides.Proactive;
        SelectionOverrides? selection = overrides.Selection;

        // Every sub-profile is rebuilt even when its override group is absent. In that case each
        // field resolves to its current value, so the result matches the receiver. Note that the
        // DraftReconcile override's NormalizeForTypedAhead feeds the profile's
        // NormalizeDraftForTypedAhead, so the two sides use different names.
        return this with
        {
            Timing = Timing with
            {
                TypingQuiet = timing?.TypingQuiet ?? Timing.TypingQuiet,
                CorrectionIdleDelay = timing?.CorrectionIdleDelay ?? Timing.CorrectionIdleDelay,
                CorrectionHandoffDelay = timing?.CorrectionHandoffDelay ?? Timing.CorrectionHandoffDelay,
                CorrectionPreemptDelay = timing?.CorrectionPreemptDelay ?? Timing.CorrectionPreemptDelay,
                MaximumStaleRenderRetries = timing?.MaximumStaleRenderRetries ?? Timing.MaximumStaleRenderRetries,
            },

            Llm = Llm with
            {
                PostProcessing = llm?.PostProcessing ?? Llm.PostProcessing,
                MaximumContextLength = llm?.MaximumContextLength ?? Llm.MaximumContextLength,
                MarkdownSurface = llm?.MarkdownSurface ?? Llm.MarkdownSurface,
            },

            Placeholder = Placeholder with
            {
                Rules = overrides.Placeholder?.Rules ?? Placeholder.Rules,
            },

            Context = Context with
            {
                MinimumContextLength = overrides.Context?.MinimumContextLength ?? Context.MinimumContextLength,
            },

            Proactive = Proactive with
            {
                RequiresSettleConfirmation = proactive?.RequiresSettleConfirmation
                                             ?? Proactive.RequiresSettleConfirmation,
                RequireLatestMessageVisible = proactive?.RequireLatestMessageVisible
                                              ?? Proactive.RequireLatestMessageVisible,
            },

            Rendering = Rendering with
            {
                CorrectionBarAnchorsAtCaret = overrides.Rendering?.CorrectionBarAnchorsAtCaret
                                              ?? Rendering.CorrectionBarAnchorsAtCaret,
            },

            DraftReconcile = DraftReconcile with
            {
                NormalizeDraftForTypedAhead = overrides.DraftReconcile?.NormalizeForTypedAhead
                                              ?? DraftReconcile.NormalizeDraftForTypedAhead,
            },

            Visibility = Visibility with
            {
                LatestMessagePolicy = overrides.Visibility?.LatestMessagePolicy ?? Visibility.LatestMessagePolicy,
            },

            TextExtraction = TextExtraction with
            {
                SkipExpensiveTextFallbacks = overrides.TextExtraction?.SkipExpensiveTextFallbacks
                                             ?? TextExtraction.SkipExpensiveTextFallbacks,
            },

            Selection = Selection with
            {
                AxSelectionDropsBlankLines = selection?.AxSelectionDropsBlankLines
                                             ?? Selection.AxSelectionDropsBlankLines,
                PasteBlankLinesAsBlocks = selection?.PasteBlankLinesAsBlocks
                                          ?? Selection.PasteBlankLinesAsBlocks,
            },
        };
    }
}
