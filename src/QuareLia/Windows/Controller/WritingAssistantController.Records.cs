using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Monitoring;

namespace QuareLia.Windows.Controller;

internal sealed partial class WritingAssistantController : IDisposable, IShortcutHost
{
    /// <summary>The rephrase preview as rendered — value-equal only when nothing the card
    /// shows changed, so <see cref="PublishVisibleRephrase"/> can return without re-firing.</summary>
    private readonly record struct RephraseDisplay(string Body, RephraseMode Mode, bool CanApply,
        bool Unchanged, bool Loading,
        string? Ghost, IReadOnlyList<WritingIssue> Issues, string? SuggestionId);

    /// <summary>
    /// One keystroke's intent. The timestamp is the clock WE read on the monitor thread,
    /// where the key arrived — not the delayed moment the dispatcher gets around to it, so
    /// a render stall can never replay history into current state.
    /// </summary>
    private readonly record struct PendingKey(GhostKeystrokeReducer.Key Kind, TimeSpan At);

    /// <summary>
    /// The tag variants of one proactive reply, carried into SuspendedReply alongside the edit they
    /// label. A primary tag is always present, while the alternate and its tag are each nullable on
    /// their own, so the type itself does not require them to be set together. As a record, two
    /// instances with the same three values compare equal even when they are separate objects.
    /// </summary>
    private sealed record ProactiveVariants(string PrimaryTag, string? Alternate, string? AlternateTag);

    /// <summary>
    /// What a proactive reply is matched on before it paints: the exact thing that produced
    /// it (<c>Origin</c>, settled) and what it said (<c>CompletionIsEmpty</c>, <c>HasIssues</c>).
    /// </summary>
    private readonly record struct VisiblePending(TextSnapshot Origin, string? RequestType,
        bool CompletionIsEmpty, bool HasIssues, bool IsRephrase, bool IsProactive,
        bool IsLoading, string OriginalText, string AnchorText);

    /// <summary>A proactive reply the host will not learn about until later — a repair
    /// watching a surface that is still churning, or a reminder deferring to a focused
    /// editor. It remembers which key produced it: if that key has not been released
    /// yet, the reply is worth nothing until it is, and if a NEWER key made it, it was
    /// worth nothing as soon as it drew.</summary>
    private sealed record SuspendedReply(ProactiveEdit Edit, ProactiveVariants Variants,
        GhostKeystrokeReducer.Shown Typed);
}
