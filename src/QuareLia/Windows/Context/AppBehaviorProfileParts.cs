using System.Collections.Generic;

namespace QuareLia.Windows.Context;

/// <summary>
/// Selection-text guard and paste-block opt-ins. These control how the engine
/// transforms editor selections and clipboard writes.
/// </summary>
public sealed record SelectionProfile
{
    /// <summary>
    /// Defaults to false, so blank lines in selections are left alone unless a profile opts in.
    /// </summary>
    public bool AxSelectionDropsBlankLines { get; init; }

    /// <summary>
    /// Off by default, so pasting blank lines as blocks is an opt-in for each profile.
    /// </summary>
    public bool PasteBlankLinesAsBlocks { get; init; }
}

/// <summary>
/// Overlay drawing hints. Independent of app identity.
/// </summary>
public sealed record RenderingProfile
{
    /// <summary>
    /// False unless a profile sets it.
    /// </summary>
    public bool CorrectionBarAnchorsAtCaret { get; init; }
}

/// <summary>
/// Conditions the engine must observe before it speaks without a prompt.
/// These are global defaults.
/// </summary>
public sealed record ProactiveProfile
{
    /// <summary>
    /// Defaults to true like RequireLatestMessageVisible, so a profile that sets nothing keeps this
    /// proactive guard on and must set it to false explicitly to drop it.
    /// </summary>
    public bool RequiresSettleConfirmation { get; init; } = true;

    // Do not predict over the user's focused reply when the conversation's
    // newest message is outside the viewport.
    public bool RequireLatestMessageVisible { get; init; } = true;
}

/// <summary>
/// Delivery-point draft cleanup.
/// </summary>
public sealed record DraftReconcileProfile
{
    /// <summary>
    /// False unless set, so draft cleanup at delivery is an opt-in.
    /// </summary>
    public bool NormalizeDraftForTypedAhead { get; init; }
}

/// <summary>
/// Product policy for which latest-message body the engine deliberately
/// speaks. `LatestMessagePolicy` decides what the user hears.
/// </summary>
public sealed record VisibilityProfile
{
    /// <summary>
    /// Has no initializer, so a profile that omits it gets the enum's zero value, whichever member
    /// that is.
    /// </summary>
    public LatestMessageVisibilityPolicy LatestMessagePolicy { get; init; }
}

/// <summary>
/// Only the listed fields override the engine's calibrated timing defaults,
/// and `null` means "keep the calibrated value".
/// </summary>
public sealed record TimingOverrides(
    System.TimeSpan? TypingQuiet = null,
    System.TimeSpan? CorrectionIdleDelay = null,
    System.TimeSpan? CorrectionHandoffDelay = null,
    System.TimeSpan? CorrectionPreemptDelay = null,
    int? MaximumStaleRenderRetries = null);

/// <summary>
/// Only the listed fields override the calibrated model topology.
/// </summary>
public sealed record LlmOverrides(
    int? MaximumContextLength = null,
    bool? MarkdownSurface = null,
    PostProcessSteps? PostProcessing = null,
    int? BatchProcessMaxCount = null,
    bool? RestoreFixedImpressum = null,
    PostProcessSteps? Remove = null);

/// <summary>
/// Replacement placeholder-detection rules for this target.
/// </summary>
public sealed record PlaceholderOverrides(IReadOnlyList<PlaceholderRule>? Rules = null);

/// <summary>
/// Only the listed fields override product policy.
/// </summary>
public sealed record ContextOverrides(int? MinimumContextLength = null);
