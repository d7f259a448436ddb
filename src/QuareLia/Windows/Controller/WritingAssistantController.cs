/*
 * Reacts to system window events, pause changes and account changes by invalidating the text
 * monitor and deciding whether shown suggestions are kept, cancelled or cleared. OnWindowEvent
 * narrows raw accessibility notifications to foreground and focus changes plus geometry, value or
 * selection changes of the monitored field, then asks the focus and lifecycle policies what to do.
 * Any work on suggestions is posted to the window's dispatcher rather than done inside the
 * callback. AuthChanged also runs on the dispatcher: it resets cap state, discards results the
 * account may no longer see and destroys the engine when the identity changes.
 */
using System.Buffers;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Instrumentation;
using QuareLia.Windows.LLM;
using QuareLia.Windows.Memory;
using QuareLia.Windows.Monitoring;
using QuareLia.Windows.Services;
using QuareLia.Windows.UI;
using Windows.Win32;
using Windows.Win32.Foundation;

namespace QuareLia.Windows.Controller;

internal sealed partial class WritingAssistantController : IDisposable, IShortcutHost
{
    private unsafe void OnWindowEvent(global::Windows.Win32.UI.Accessibility.HWINEVENTHOOK hook,
        uint eventId, HWND hwnd, int objectId, int childId, uint thread, uint time)
    {
        // Events can still arrive after disposal, and nothing below should touch torn-down state.
        if (disposed) return;
        HWND root = PInvoke.GetAncestor(hwnd, global::Windows.Win32.UI.WindowsAndMessaging.GET_ANCESTOR_FLAGS.GA_ROOT);
        // Notifications raised by our own canvas mutations are matched by event, root window and
        // timestamp, then dropped so they are not taken for user activity.
        if (NativeCanvasMutationScope.OwnsEvent(eventId, (long)root.Value, time)) return;
        bool foregroundChanged = false;
        if (eventId is AccessibilityEvents.ForegroundChanged or AccessibilityEvents.Focus)
        {
            PInvoke.GetWindowThreadProcessId(hwnd, out uint processId);
            // Becoming the active application is reported as desktop foreground activity.
            if (eventId == AccessibilityEvents.ForegroundChanged
                && activation.Next(processId, activation.Classify(ForegroundWindowOf(hwnd)))
                    .HasFlag(ForegroundActivation.Moment.BecameActive))
                _ = auth.RecordForegroundAsync();
            // Only a switch to another process counts, so our own windows taking the foreground
            // leave foregroundProcessId unchanged.
            if (eventId == AccessibilityEvents.ForegroundChanged && processId != (uint)Environment.ProcessId)
            {
                // The first switch after start sees 0 and is not reported as a change: 0 to 1234
                // gives false, while 1234 to 5678 gives true.
                int fromProcessId = Interlocked.Exchange(ref foregroundProcessId, (int)processId);
                foregroundChanged = fromProcessId != 0 && fromProcessId != (int)processId;
            }
            var focus = RephraseFocusPolicy.Resolve(
                eventId, processId, (uint)Environment.ProcessId,
                rephraseSession is not null, renderer.OwnsKeyboard);
            // Focus moving into our own popup must not dismiss the session that popup belongs to.
            if (focus == RephraseFocusDisposition.IgnoreOwnPopup) return;
            // A dismissal returns early, so the lifecycle policy below is never consulted for it;
            // the app switch and cancel are queued to the dispatcher.
            if (focus == RephraseFocusDisposition.Dismiss)
            {
                NativeCanvasInputEpoch.ObserveFocus();
                monitor.Invalidate(state.IsPaused);
                window.Dispatcher.BeginInvoke(() =>
                {
                    if (foregroundChanged) RecordAppSwitch();
                    CancelSuggestions("rephrase_focus_lost", true);
                });
                return;
            }
        }
        // notifiedField stays 0 for focus and foreground events, which concern no particular
        // field.
        long notifiedField = 0, notifiedRoot = (long)root.Value;
        if (eventId is not (AccessibilityEvents.ForegroundChanged or AccessibilityEvents.Focus))
        {
            if (eventId is not (AccessibilityEvents.Geometry or AccessibilityEvents.ValueChanged
                or AccessibilityEvents.Selection))
                return;
            var textSnapshot = monitor.Latest?.Observation.Snapshot;
            // Without a monitored field, a geometry, value or selection event has nothing to
            // affect.
            if (textSnapshot is null) return;
            PInvoke.GetWindowThreadProcessId(hwnd, out uint processId);
            // When the field lives in a detached web view, the root may be swapped for its host
            // window, so ownership is checked against the window that actually holds the field.
            notifiedRoot = DetachedWebView.HostWindow(notifiedRoot, textSnapshot.Field.WindowHandle,
                textSnapshot.ContentWindowHandle);
            // Events from another process, or from a window that does not own the field, are
            // dropped.
            if (processId != textSnapshot.Field.ProcessId
                || !NativeCanvasSourceLifetime.OwnsNotification(textSnapshot.Field.WindowHandle, notifiedRoot))
                return;
            notifiedField = textSnapshot.Field.WindowHandle;
        }
        // Focus events advance the input epoch. For the other kinds, NativeCanvasSourceLifetime
        // decides from the event kind and windows whether cached drafts are invalidated.
        if (eventId is AccessibilityEvents.ForegroundChanged or AccessibilityEvents.Focus)
            NativeCanvasInputEpoch.ObserveFocus();
        else if (NativeCanvasSourceLifetime.InvalidatesOnNotification(
            eventId == AccessibilityEvents.Geometry, notifiedField, notifiedRoot))
            NativeCanvasDraftRegistry.Shared.Invalidate("winevent_value_or_selection");
        monitor.Invalidate(state.IsPaused);
        // Every event that reaches this point is foreground, focus, geometry, value or selection,
        // so the default arm covers only value and selection.
        var disposition = SuggestionLifecyclePolicy.ResolveWindowEvent(eventId switch
        {
            AccessibilityEvents.ForegroundChanged => SuggestionWindowEvent.Foreground,
            AccessibilityEvents.Focus => SuggestionWindowEvent.Focus,
            AccessibilityEvents.Geometry => SuggestionWindowEvent.Geometry,
            _ => SuggestionWindowEvent.ValueOrSelection
        }, applying, foregroundChanged);
        if (disposition == SuggestionWindowEventDisposition.Ignore) return;
        if (disposition == SuggestionWindowEventDisposition.Preserve)
        {
            // Preserve keeps suggestions on screen but still records the app switch.
            if (foregroundChanged) window.Dispatcher.BeginInvoke(RecordAppSwitch);
            // The event replays the value we wrote, not the user typing.
            if (applying && eventId is not (AccessibilityEvents.Focus or AccessibilityEvents.ForegroundChanged))
                observedInput = null;
            return;
        }
        // Never let a failed capture edit into the wrong window.
        window.Dispatcher.BeginInvoke(() => ClearForAppSwitch(true));
    }

    /// <summary>A foreground window as <see cref="ForegroundActivation"/> classifies it; our own
    /// windows shown in the taskbar are app windows, the rest of ours chrome.</summary>
    private static unsafe ForegroundActivation.ForegroundWindow ForegroundWindowOf(HWND hwnd)
    {
        PInvoke.GetWindowThreadProcessId(hwnd, out uint processId);
        // The taskbar flag can only be true for WPF windows of this process, because
        // HwndSource.FromHwnd finds no source for foreign windows. The module path is a delegate,
        // so the process lookup runs only if the classifier asks for it, and any failure yields
        // null.
        return new(processId,
            System.Windows.Interop.HwndSource.FromHwnd((nint)hwnd.Value)?.RootVisual is Window { ShowInTaskbar: true },
            DetachedWebViewWindows.ClassName((nint)hwnd.Value), PInvoke.IsWindowVisible(hwnd),
            PInvoke.GetWindowLong(hwnd, global::Windows.Win32.UI.WindowsAndMessaging.WINDOW_LONG_PTR_INDEX.GWL_EXSTYLE),
            () =>
            {
                try { return Process.GetProcessById((int)processId).MainModule?.FileName; }
                catch { return null; }
            });
    }

    /// <summary>
    /// The monitor learns the new pause state first; suggestions are cancelled and the controller
    /// disarmed next, and Refresh runs last against that state.
    /// </summary>
    private void PauseChanged(object? sender, EventArgs e)
    {
        monitor.Invalidate(state.IsPaused);
        CancelRephraseCoachmark();
        CancelSuggestions(state.IsPaused ? "paused" : "resumed", true);
        Disarm(state.IsPaused ? "paused" : "resumed");
        Refresh();
    }

    /// <summary>
    /// For example, a kept session with no previous identity gives false, while a previous identity
    /// of a and a new one of b gives true.
    /// </summary>
    internal static bool ShouldInvalidateForAuth(
        bool canKeepSession, string? previousIdentity, string identity) =>
        !canKeepSession || (previousIdentity is not null && previousIdentity != identity);

    private void AuthChanged(object? sender, EventArgs e)
    {
        // The work runs on the window's dispatcher and rechecks disposal there, since it may run
        // after teardown.
        window.Dispatcher.BeginInvoke(() =>
        {
            if (disposed) return;
            string identity = CurrentEngineIdentity();
            // Cap state belongs to one account: a new user id drops the in-memory cap and reloads
            // any persisted cap for signed-in users.
            if (auth.UserId != capAccount)
            {
                capAccount = auth.UserId;
                CapInfo = null;
                if (auth.IsSignedIn) RestorePersistedCap();
            }
            // Upgrade or sign-out before the fire's reset cleans the stamp.
            if (CapInfo is not null && auth.Plan is AccountPlan.Anonymous or AccountPlan.Free
                && new CapStore(null).ReachedOnFree(auth.UserId, DateTimeOffset.UtcNow))
            {
                new CapStore(null).Save(auth.UserId, null, false);
                engine?.LiftCap();
                CapInfo = null;
            }
            LocalMemory.Shared.AccountChanged(auth.UserId);
            if (CoachmarkUnavailableReason() is not null) HideRephraseCoachmark();
            if (!auth.IsAllowedToUseAI)
            {
                Disarm("quota_blocked");
                // If the account may not see the suggestion on screen, it is discarded and every
                // pending and retained draft is cleared so none can surface later.
                if (!auth.AllowsResult(ShownSuggestionId))
                {
                    suggestionEvents.RecordDiscard(ShownSuggestionId, "client_rejected");
                    CancelLoadingReveal();
                    EndLoadingHandoff();
                    renderer.Dismiss();
                    rephraseDisplay = null;
                    ghost = new("", "", "", false);
                    pendingEdit = null;
                    pendingCompletion = null;
                    pendingRephrase = null;
                    pendingProactive = null;
                    retainedCompletion = null;
                }
            }
            if (ShouldInvalidateForAuth(auth.CanKeepAssistantSession, engineIdentity, identity))
            {
                // A panel or retained draft from another account must stop
                // reaching that account's engine before the reconnect completes.
                CancelSuggestions("account_changed", true);
                retainedCompletion = null;
                Disarm("account_changed");
                DestroyEngine();
                monitor.Invalidate(state.IsPaused);
            }
        });
    }

    private void RefreshStage(string stage)
    {
        // Each call closes the previous stage and appends it as name=ms only if it took over 20
        // ms; a start stage lasting 35 ms adds start=35. A refreshStageAt of 0 means no stage is
        // open.
        long now = Stopwatch.GetTimestamp();
        if (refreshStageAt != 0)
        {
            double ms = Stopwatch.GetElapsedTime(refreshStageAt, now).TotalMilliseconds;
            if (ms > 20) refreshStages.Append(refreshStages.Length == 0 ? "" : ",").Append(refreshStage)
                .Append('=').Append(ms.ToString("F0"));
        }
        refreshStage = stage;
        refreshStageAt = now;
    }

    // No clock calls in release: the uninstrumented path stays exactly the
    // call the timer made before, so a live release is never re-timed.
    private void TimedRefresh()
    {
        if (!DebugLog.IsEnabled) { Refresh(); return; }
        long t0 = Stopwatch.GetTimestamp();
        refreshStages.Clear();
        refreshStageAt = 0;
        RefreshStage("start");
        Refresh();
        RefreshStage("end");
        double ms = Stopwatch.GetElapsedTime(t0).TotalMilliseconds;
        // Ticks over 150 ms are logged together with their slow stages, or with - when no single
        // stage passed 20 ms.
        if (ms > 150)
        {
            string stages = refreshStages.Length == 0 ? "-" : refreshStages.ToString();
            DebugLog.Benchmark(() => $"phase=refresh_tick total_ms={ms:F0} slow_stages={stages}");
        }
    }

    private void NativeDraftObserved()
    {
        // The refresh is posted to the dispatcher rather than run inline, and disposal is checked
        // when the refresh runs, not when it is queued.
        window.Dispatcher.BeginInvoke(
            () => { if (!disposed) TimedRefresh(); }, DispatcherPriority.Normal);
    }
}
