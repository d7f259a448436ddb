/*
 * Pairs the correction overlay with the rephrase coachmark window behind one internal surface, and
 * gives both the same host-appearance state. Callers ask for loading, correction, completion,
 * rephrase, proactive or empty-result popups. Each of these popup calls first dismisses the
 * coachmark, then hands the request to the overlay and logs lengths and counts only, never the
 * text itself. The overlay's events are forwarded without wrapping. A system preference change is
 * routed onto the overlay's dispatcher so the appearance state updates on that thread. Close
 * detaches the system event and closes both windows.
 */
using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Controller;
using QuareLia.Windows.Monitoring;
using Microsoft.Win32;

namespace QuareLia.Windows.UI;

/// <summary>
/// CorrectionOverlay behind the app-side surface contract: AccessibilityCoordinator
/// and Assist reason in snapshots, candidates, and app ids. The overlay keeps
/// the eye popup, rephrase surface, coachmark, host theme and its lifecycle
/// together.
/// </summary>
internal sealed class GhostRenderer : IDisposable
{
    private readonly CorrectionOverlay overlay;
    private readonly RephraseCoachmarkWindow coachmark;
    /// <summary>
    /// One instance is shared by the overlay and the coachmark, so a theme remembered through one
    /// applies to the other. The delegate is queried for the system theme on each reading.
    /// </summary>
    private readonly HostAppearance appearance = new(WindowsTheme.AppsUseDarkTheme);

    internal GhostRenderer()
    {
        overlay = new CorrectionOverlay(appearance);
        coachmark = new RephraseCoachmarkWindow(appearance);
        // SystemEvents is static and holds this handler until Close removes it, which keeps this
        // instance reachable until then.
        SystemEvents.UserPreferenceChanged += SystemSettingsChanged;
    }

    /// <remarks>The system event may arrive on a thread other than the
    /// overlay's; the theme memory is then updated on the overlay's dispatcher
    /// so the fallback keeps tracking the system theme.</remarks>
    private void SystemSettingsChanged(object sender, UserPreferenceChangedEventArgs e)
    {
        if (overlay.Dispatcher.CheckAccess())
        {
            appearance.SystemSettingsChanged();
        }
        else
        {
            // BeginInvoke only queues the update, so the thread raising the event does not wait
            // for the overlay's thread.
            overlay.Dispatcher.BeginInvoke(appearance.SystemSettingsChanged);
        }
    }

    internal bool IsPresented => overlay.IsPresented;

    internal bool PresentedAnyThread => overlay.PresentedAnyThread;

    internal void Prepare() => overlay.Prepare();

    internal bool OwnsKeyboard => overlay.OwnsKeyboard;

    /// <summary>
    /// This is write-only. The overlay gets the whole configuration, while the coachmark gets only
    /// the key bound to the Rephrase action.
    /// </summary>
    internal AssistShortcutConfiguration ShortcutConfiguration
    {
        set
        {
            overlay.ShortcutConfiguration = value;
            coachmark.Shortcut = RephraseCoachmark.Shortcut.From(
                value[AssistShortcutAction.Rephrase]);
        }
    }

    /// <summary>
    /// The add and remove accessors go straight to the overlay, so handlers live on the overlay and
    /// are raised by it. The three events below do the same.
    /// </summary>
    internal event Action<RephraseMode>? RephraseModeSelected
    {
        add => overlay.RephraseModeSelected += value;
        remove => overlay.RephraseModeSelected -= value;
    }

    internal event Action<string>? CustomRephraseSubmitted
    {
        add => overlay.CustomRephraseSubmitted += value;
        remove => overlay.CustomRephraseSubmitted -= value;
    }

    internal event Action? AcceptRequested
    {
        add => overlay.AcceptRequested += value;
        remove => overlay.AcceptRequested -= value;
    }

    internal event Action? DismissRequested
    {
        add => overlay.DismissRequested += value;
        remove => overlay.DismissRequested -= value;
    }

    internal void ShowLoading(TextSnapshot snapshot)
    {
        // The HUD is about to occupy this region; a coachmark drawn there would
        // wander across another app's field under the floating window.
        coachmark.Dismiss();
        overlay.ShowLoading(snapshot);
        DebugLog.Popup(() => $"loading label: painting via WPF overlay app={snapshot.Application.Id}");
    }

    internal void ShowCorrection(TextSnapshot snapshot, ParagraphEdit edit)
    {
        // Every popup method clears the coachmark first, for the reason given in ShowLoading.
        coachmark.Dismiss();
        overlay.ShowCorrection(snapshot, edit);
        DebugLog.Popup(() =>
            $"popup shown: committed={snapshot.Text.Length} " +
            $"final={edit.FinalText.Length} issues={edit.Issues.Count} app={snapshot.Application.Id}");
    }

    internal void ShowCompletion(
        TextSnapshot snapshot,
        CompletionEdit edit,
        bool fast = false)
    {
        coachmark.Dismiss();
        // The overlay returns the candidate it built, and the log reads its committed length
        // rather than the snapshot's text length.
        var candidate = overlay.ShowCompletion(snapshot, edit, fast);
        DebugLog.Popup(() =>
            $"popup shown: committed={candidate.Committed.Length} " +
            $"ghost={edit.Ghost.Length} issues={edit.PendingIssues.Count} " +
            $"fast={fast.ToString().ToLowerInvariant()} app={snapshot.Application.Id}");
    }

    internal void ShowRephrase(
        TextSnapshot snapshot,
        string original,
        string body,
        string ghost,
        IReadOnlyList<WritingIssue> issues,
        RephraseMode mode,
        bool canApply,
        bool unchanged = false)
    {
        coachmark.Dismiss();
        overlay.ShowRephrase(snapshot, original, body, ghost, issues, mode, canApply, unchanged);
        DebugLog.Popup(() =>
            $"popup shown: rephrase original={original.Length} body={body.Length} " +
            $"ghost={ghost.Length} issues={issues.Count} " +
            $"mode={mode.ToString().ToLowerInvariant()} canApply={canApply.ToString().ToLowerInvariant()} " +
            $"unchanged={unchanged.ToString().ToLowerInvariant()} app={snapshot.Application.Id}");
    }

    internal void ShowProactive(
        TextSnapshot snapshot,
        string primary,
        string primaryTag,
        string alternate,
        string alternateTag,
        string typed = "",
        string? ghost = null,
        bool fast = false)
    {
        coachmark.Dismiss();
        overlay.ShowProactive(
            snapshot,
            primary,
            primaryTag,
            alternate,
            alternateTag,
            typed,
            ghost,
            fast);
        // An empty alternate counts as one variant. "Tagged" is true only when both tags are
        // non-empty, so a primary tag of "a" with an empty alternate tag logs false.
        DebugLog.Popup(() =>
            $"popup shown: proactive variants={(alternate.Length == 0 ? 1 : 2)} " +
            $"primaryChars={primary.Length} alternateChars={alternate.Length} " +
            $"tagged={(primaryTag.Length > 0 && alternateTag.Length > 0).ToString().ToLowerInvariant()} " +
            $"typedChars={typed.Length} fast={fast.ToString().ToLowerInvariant()} " +
            $"app={snapshot.Application.Id}");
    }

    internal void FocusCustomInstructions() => overlay.FocusCustomInstructions();

    internal void ReleaseKeyboard(long hostWindow) => overlay.ReleaseKeyboard(hostWindow);

    internal void ShowNoResult(TextSnapshot snapshot)
    {
        coachmark.Dismiss();
        // Both empty cases use the same overlay view and differ only in message: this one is for
        // corrections, and ShowNoReply is for a manual proactive request.
        overlay.ShowNoResult(snapshot, "Nothing to correct.");
        DebugLog.Popup(() =>
            $"popup shown: empty correction app={snapshot.Application.Id}");
    }

    internal void ShowNoReply(TextSnapshot snapshot)
    {
        coachmark.Dismiss();
        overlay.ShowNoResult(snapshot, "No reply suggestion.");
        DebugLog.Popup(() =>
            $"popup shown: empty manual proactive app={snapshot.Application.Id}");
    }

    internal void Dismiss()
    {
        // Both windows are dismissed whichever one is showing.
        overlay.Dismiss();
        coachmark.Dismiss();
    }

    internal RephraseCoachmark.Hint? ShowRephraseCoachmark(
        TextSnapshot snapshot,
        IReadOnlyList<RephraseCoachmark.Hint> hints) => coachmark.Show(snapshot, hints);

    internal void HideRephraseCoachmark() => coachmark.Dismiss();

    internal void ClearCachedPositions() => overlay.ClearCachedPositions();

    internal void Close()
    {
        // The event is detached first so that no later preference change queues work for windows
        // that are closing.
        SystemEvents.UserPreferenceChanged -= SystemSettingsChanged;
        overlay.Close();
        coachmark.Close();
    }

    /// <summary>
    /// Dispose is Close, so using-blocks and explicit Close take the same path.
    /// </summary>
    public void Dispose() => Close();
}
