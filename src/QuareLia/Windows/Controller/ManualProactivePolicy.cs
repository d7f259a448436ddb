using System;
using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Monitoring;

namespace QuareLia.Windows.Controller;

/// <summary>
/// The decline and hold rules for the on-demand rephrase card, kept apart from
/// the tray so they can be tested without a tray, capture, or preflight.
/// </summary>
static class ManualProactivePolicy
{
    /// <summary>
    /// Whether the on-demand card is switched on. A settings file that does not
    /// carry the choice reads as off.
    /// </summary>
    internal static bool IsOffered(GatingSettings settings)
        => settings.ManualProactive ?? false;

    /// <summary>
    /// Why an offer should not be shown for this field, or null when it passes.
    /// </summary>
    internal static string? FieldDeclineReason(
        WritingContext? context, GatingPolicy policy, string? host = null, DateTimeOffset? now = null)
    {
        // The setting is checked before the context, so with the card off a missing field still
        // reads as "on_demand_off".
        if (!IsOffered(policy.Settings)) return "on_demand_off";
        if (context is null) return "no_readable_field";
        var snapshot = context.Snapshot;

        // Default: the host is the browser domain of the snapshot's application.
        host ??= snapshot.Application.BrowserHost;

        // The sign-in surface and pause checks use the resolved host, so a host passed in
        // overrides the snapshot's browser domain.
        if (policy.Allowlist.IsSignInSurface(host)) return "sign_in_surface";
        if (policy.Pause.IsPaused(snapshot.Application.Id, host, now ?? DateTimeOffset.Now))
            return "paused";

        // Only document and edit controls count as text fields.
        if (snapshot.FieldSignals.ControlType is not ("Document" or "Edit")) return "not_a_text_field";
        if (snapshot.FieldSignals.CanvasTextTarget) return "canvas_document";

        if (!InputFieldClassifier.PermitsWebsiteAssessment(snapshot.FieldSignals))
            return "not_a_prose_field";

        // A composition in progress must not be written through.
        return context.Composition != CompositionState.Inactive ? "composition" : null;
    }

    /// <summary>
    /// Why an on-demand capture should not be shown, or null when it should.
    /// Checks, in order: a readable field, nothing just written, a sample that
    /// is current or recent, the capture's window still in the foreground, the
    /// field rules above, and an empty draft.
    /// </summary>
    internal static string? HoldDeclineReason(
        WritingContext? context, GatingPolicy policy,
        long sampleGeneration, long currentGeneration,
        long foregroundWindow, TimeSpan sampleAge,
        bool unreadUserText, bool justWritten = false,
        string? host = null, DateTimeOffset? now = null)
    {
        if (context is null) return "no_readable_field";
        // Checked before staleness and foreground, so a just-written field declines as "draft"
        // even when it is also stale or in the background.
        if (justWritten) return "draft";

        // A sample from an older generation is still accepted while it is recent.
        if (sampleGeneration != currentGeneration
            && sampleAge > RephraseTriggerPolicy.ShortcutCandidateLifetime)
            return "stale_read";

        // Foreground is checked before the field is judged: a capture from
        // another window is not asked what it declines.
        if (context.Snapshot.Field.WindowHandle != foregroundWindow) return "other_window";
        // FieldDeclineReason also rejects the case where the on-demand card is switched off, so
        // that setting is honoured here too.
        if (FieldDeclineReason(context, policy, host, now) is { } reason) return reason;

        // A draft is only "empty" when it was actually read.
        return HasEmptyDraft(context.Snapshot.Text, unreadUserText) ? null : "draft";
    }

    /// <summary>
    /// Whether the text counts as an empty draft; unread user text never does.
    /// </summary>
    internal static bool HasEmptyDraft(string fullText, bool unreadUserText = false)
        => !unreadUserText && ProactiveComposerWrite.IsEmptyDraft(fullText);
}
