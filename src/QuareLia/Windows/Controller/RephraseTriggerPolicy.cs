namespace QuareLia.Windows.Controller;

using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Context;
using QuareLia.Windows.LLM;
using QuareLia.Windows.Monitoring;

/// Whether the rephrase chord may act on the field in front. Rephrase sends what it reads to a
/// model, so besides a readable field it requires a supported prose field outside paused,
/// denied and sign-in surfaces, and no active composition sequence (CJK/IME).
public static class RephraseTriggerPolicy
{
    /// How long a superseded sample may still answer a held Tab.
    public static TimeSpan ShortcutCandidateLifetime { get; } = TimeSpan.FromSeconds(1);

    /// How long after the app's own write a held Tab may still act on the written text.
    public static TimeSpan OwnWriteLifetime { get; } = TimeSpan.FromSeconds(3);

    /// Whether the token cap's reset time still lies ahead.
    internal static bool TokenCapInForce(DateTimeOffset? capResetsAt, DateTimeOffset now)
        => capResetsAt is { } resetsAt && resetsAt > now;

    /// Whether a rephrase may run on this context.
    public static bool CanUse(WritingContext? context, AppAllowlistConfig allowlist,
        string? host = null, PauseSettings? pause = null, DateTimeOffset? now = null)
        => UseDeclineReason(context, allowlist, host, pause, now) == null;

    /// Why a rephrase would decline — null when it does not.
    public static string? UseDeclineReason(WritingContext? context, AppAllowlistConfig allowlist,
        string? host = null, PauseSettings? pause = null, DateTimeOffset? now = null)
    {
        // A null context can only mean no field was read, so it declines before anything else.
        if (context == null) { return "no_readable_field"; }
        // Canvas text targets skip paragraph policy; an active composition still declines.
        var signals = context.Snapshot.FieldSignals;
        if (signals.CanvasTextTarget)
        {
            // A composition in progress declines ahead of the surface gates, so the reason
            // reported is "composition", not a surface reason.
            return context.Composition == CompositionState.Inactive
                ? SurfaceDeclineReason(context.Snapshot, allowlist, host, pause, now)
                : "composition";
        }
        // An editable selection precedes paragraph policy: selected text is the declared
        // scope. Secret, pause, deny-list, sign-in, and unsupported-surface gates still run
        // here; only selected-text usability replaces paragraph usability.
        if (RephraseSelection.Usable(context.Snapshot) != null) { return SelectionDeclineReason(context, allowlist, host, pause, now); }
        // An ineligible paragraph reports why it failed; composition takes precedence over the
        // paragraph's own faults.
        if (!context.IsRephraseEligible)
        {
            return context.Composition == CompositionState.Inactive
                ? ParagraphDeclineReason(context.Paragraph.ParagraphText)
                : "composition";
        }
        // An eligible paragraph still has to pass the surface gates before a rephrase may run.
        return SurfaceDeclineReason(context.Snapshot, allowlist, host, pause, now);
    }

    /// The selection analog of `UseDeclineReason`: an active composition declines as
    /// `composition`, otherwise only the surface gates apply.
    internal static string? SelectionDeclineReason(WritingContext? context,
        AppAllowlistConfig allowlist, string? host = null, PauseSettings? pause = null,
        DateTimeOffset? now = null)
        => context == null
            ? "no_readable_field"
            : context.Composition != CompositionState.Inactive
                ? "composition"
                : SurfaceDeclineReason(context.Snapshot, allowlist, host, pause, now);

    private static string? ParagraphDeclineReason(string paragraph)
    {
        if (!WritingContext.IsPlainParagraph(paragraph)) { return "paragraph_not_plain"; }
        // Length is measured after trimming, so eleven characters padded with spaces still count
        // as too short.
        return paragraph.Trim().Length >= RephraseModes.MinimumCharacters ? null : "paragraph_too_short";
    }

    private static string? SurfaceDeclineReason(
        TextSnapshot snapshot, AppAllowlistConfig allowlist, string? host,
        PauseSettings? pause, DateTimeOffset? now)
    {
        var app = snapshot.Application;
        var appId = app.Id;
        // An explicit host overrides the application's own browser host.
        host ??= app.BrowserHost;
        // Gates run in a fixed order, and only the first failure is reported: denied app, sign-in
        // surface, pause, unsupported surface, then non-prose field.
        if (allowlist.IsDenied(appId)) { return "denied_app"; }
        if (allowlist.IsSignInSurface(host)) { return "sign_in_surface"; }
        // Without a supplied time the current local time is used, so callers that pass no time get
        // results that depend on the clock.
        if (pause?.IsPaused(appId, host, now ?? DateTimeOffset.Now) == true) { return "paused"; }
        if (!AppSurfacePolicy.IsSupported(app, snapshot.FieldSignals)) { return "unsupported_surface"; }
        if (!InputFieldClassifier.PermitsCompletion(app, snapshot.FieldSignals)) { return "not_a_prose_field"; }
        return null;
    }

    /// Whether an ai+Tab may be consumed.
    public static bool CanHoldTab(WritingContext? context, AppAllowlistConfig allowlist,
        long sampleGeneration, long currentGeneration, long foregroundWindow, TimeSpan sampleAge,
        string? host = null, PauseSettings? pause = null, DateTimeOffset? now = null)
        => HoldDeclineReason(context, allowlist, sampleGeneration, currentGeneration,
            foregroundWindow, sampleAge, host, pause, now) == null;

    /// Why a held ai+Tab should pass through — null when it may be consumed. A superseded
    /// sample is stale only once it is older than ShortcutCandidateLifetime.
    public static string? HoldDeclineReason(WritingContext? context, AppAllowlistConfig allowlist,
        long sampleGeneration, long currentGeneration, long foregroundWindow, TimeSpan sampleAge,
        string? host = null, PauseSettings? pause = null, DateTimeOffset? now = null)
    {
        if (context == null) { return "no_readable_field"; }
        // A superseded sample stays usable for up to ShortcutCandidateLifetime; for example, one
        // 0.8 s old may still act, but one 1.2 s old declines.
        if (sampleGeneration != currentGeneration && sampleAge > ShortcutCandidateLifetime) { return "stale_read"; }
        // The window on screen when Tab is consumed must be the one the sample was read from.
        if (context.Snapshot.Field.WindowHandle != foregroundWindow) { return "other_window"; }
        // A sample that passes staleness and window checks still has to pass the full use policy.
        return UseDeclineReason(context, allowlist, host, pause, now);
    }

    /// True when nothing has been observed yet or the latest observation was a change.
    public static bool Unsettled(string? latestCategory)
        => latestCategory == null || latestCategory == "ObservationChanged";

    /// Why a held ai+Tab on text the app itself just wrote should pass through — null when it
    /// may be consumed. Only the last line of the written text is judged as the paragraph.
    public static string? WrittenHoldDeclineReason(TextSnapshot written, string writtenText,
        AppAllowlistConfig allowlist, long foregroundWindow, TimeSpan sinceWrite,
        string? host = null, PauseSettings? pause = null, DateTimeOffset? now = null)
    {
        // A negative elapsed time, such as after a clock change, is treated as stale rather than
        // fresh.
        if (sinceWrite < TimeSpan.Zero || sinceWrite > OwnWriteLifetime) { return "stale_write"; }
        if (written.Field.WindowHandle != foregroundWindow) { return "other_window"; }
        // When there is no line break, LastIndexOfAny returns -1, so the +1 makes Substring take
        // the whole text.
        var lastLine = writtenText.Substring(writtenText.LastIndexOfAny(new[] { '\r', '\n' }) + 1);
        // Paragraph faults are reported ahead of surface faults.
        return ParagraphDeclineReason(lastLine) ?? SurfaceDeclineReason(written, allowlist, host, pause, now);
    }
}
