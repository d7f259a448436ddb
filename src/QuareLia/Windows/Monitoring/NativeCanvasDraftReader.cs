using System.Diagnostics;
using QuareLia.Windows.Accessibility;

namespace QuareLia.Windows.Monitoring;

/// <summary>
/// Reads the draft of a canvas editor whose accessibility proxy carries no text: once a read is
/// requested and the user's input has settled, it fences the input already queued, selects the
/// paragraph before and after the caret with the editor's own keys and has the editor copy each
/// side, gives the user's clipboard back, and publishes the joined slices only while nothing of the
/// origin (source, caret, viewport, input, focus and viewport epochs) has moved.
/// </summary>
internal sealed class NativeCanvasDraftReader(AccessibilityReader reader, Action published)
{
    /// <summary>
    /// Whether the owner lets this source be read natively at all; null refuses every read. The
    /// owner sets it while it runs and clears it when it stops.
    /// </summary>
    internal static Func<NativeCanvasReadOrigin, bool>? ReadAllowed { get; set; }

    private static readonly TimeSpan InputIdle = TimeSpan.FromMilliseconds(180);

    /// <summary>Runs the pending request, if any is ready.</summary>
    internal void ReadIfRequested(CancellationToken token)
    {
        var request = NativeCanvasReadRequests.Ready;
        if (request == 0 || token.IsCancellationRequested) return;
        NativeCanvasReadRequests.Attempted(request);
        var first = reader.Read().Snapshot;
        if (first is not { CanonicalCollapsedCanvasProxy: true, NativeCanvasOrigin: { } origin }
            || !NativeCanvasReadPolicy.Allows(origin) || ReadAllowed?.Invoke(origin) != true)
            return;
        var generation = NativeCanvasDraftRegistry.Shared.Generation;
        var frame = NativeCanvasSourceFrame.Capture(origin);
        var current = reader.Read();
        if (current.Snapshot is not { NativeCanvasOrigin: { } now } snapshot
            || !NativeCanvasReadPreflight.StableAndEligible(origin, now,
                NativeCanvasCompositionObserver.Read(origin.Source.WindowHandle),
                snapshot.CanonicalCollapsedCanvasProxy,
                KeystrokeInterceptor.SinceLastKeyDown >= InputIdle,
                !NativeClipboardOperationCoordinator.Shared.IsBusy,
                frame?.MatchesVisibleSource(origin.Caret) == true))
        {
            // A source that is not yet still gets a few more tries for the same request.
            if (NativeCanvasReadRequests.MayRetryPreflight(request)) NativeCanvasReadRequests.Request();
            return;
        }
        NativeCanvasReadRequests.CaptureStarted();
        NativeCanvasLifecycleTrace.Begin(origin);
        try
        {
            using var lease = NativeClipboardOperationCoordinator.Shared.Enter(token);
            var started = Stopwatch.GetTimestamp();
            if (Read(origin, token) is not ({ } prefix, { } suffix)) return;
            var draft = NativeCanvasDraftSnapshot.FromAcknowledgedSlices(origin, prefix, suffix,
                sourceSurface: frame?.SurfaceTheme(), sourceFontPointSize: snapshot.HostFontPointSize);
            if (draft is null) return;
            draft = draft with { ReadStartedAt = started };
            if (NativeCanvasDraftRegistry.Shared.Publish(draft, generation, () => reader.Read().Snapshot?.NativeCanvasOrigin))
            {
                DevelopmentDiagnostics.Notice("native_canvas.read", "published",
                    $"chars={prefix.Length + suffix.Length} ms={(long)Stopwatch.GetElapsedTime(started).TotalMilliseconds}");
                published();
            }
        }
        finally
        {
            NativeCanvasReadRequests.CaptureFinished();
        }
    }

    /// <summary>The text before and after the caret in its paragraph, as the editor copies them; null on any doubt.</summary>
    private (string? Prefix, string? Suffix) Read(NativeCanvasReadOrigin origin, CancellationToken token)
    {
        var keys = new SynthesizedKeys();
        var clipboard = new Win32Clipboard();
        // Everything the user typed before the read reaches the editor before the read's keys.
        if (!keys.FenceNativeCanvasInput()) return (null, null);
        if (ReadSide("prefix", origin, keys, clipboard, token) is not { } prefix) return (null, null);
        if (ReadSide("suffix", origin, keys, clipboard, token) is not { } suffix) return (null, null);
        // The suffix copy ends with the paragraph's own break, which is not text of the draft.
        return (prefix, suffix.EndsWith('\n') ? suffix[..^1] : suffix);
    }

    /// <summary>
    /// One side selected and copied by the editor, its selection given back and the user's
    /// clipboard restored unless someone else wrote it meanwhile.
    /// </summary>
    private string? ReadSide(string side, NativeCanvasReadOrigin origin, SynthesizedKeys keys, Win32Clipboard clipboard,
        CancellationToken token)
    {
        var ownership = new NativeCanvasReadOwnership(origin);
        if (token.IsCancellationRequested || !ownership.BeginSelection(origin.Source) || !ownership.TryBeginCopy())
            return null;
        var saved = clipboard.Capture();
        var before = clipboard.SequenceNumber;
        NativeClipboardVersion? version = null;
        string? copied = null;
        try
        {
            var posted = Stopwatch.GetTimestamp();
            bool sent;
            using (NativeCanvasMutationScope.Begin(origin.Source.WindowHandle))
                sent = keys.CopyNativeCanvasSide(side);
            if (!sent) return null;
            // The copy is acknowledged once the clipboard changed and holds text. One that comes
            // after the deadline is still waited for, so the clipboard it borrowed goes back.
            double? acknowledged = null;
            while (Stopwatch.GetElapsedTime(posted).TotalMilliseconds <= NativeCanvasDeadline.LateSettlementWindowMs)
            {
                Thread.Sleep(ClipboardRoundTrip.CopyPollMilliseconds);
                if (clipboard.SequenceNumber != before && clipboard.ReadPlain() is { } text)
                {
                    copied = text;
                    acknowledged = Stopwatch.GetElapsedTime(posted).TotalMilliseconds;
                    break;
                }
            }
            if (copied is not null)
            {
                version = new NativeClipboardVersion((uint)clipboard.SequenceNumber, origin.Source.WindowHandle);
                ownership.CompleteCopy(version.Value);
            }
            var observed = NativeCanvasDeadline.Observe(acknowledged);
            if (!NativeCanvasDeadline.SourceMayPublish(observed) || copied is null)
            {
                DevelopmentDiagnostics.Notice("native_canvas.read", "copy_unacknowledged", $"side={side} copy={observed}");
                return null;
            }
            // The side's keys collapse the selection where the read began; that is confirmed
            // against a fresh origin.
            ownership.TrySubmitCleanup(origin.Source);
            if (reader.Read().Snapshot?.NativeCanvasOrigin is not { } after || !ownership.ConfirmSelectionCleanup(after))
                return null;
            return copied.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
        }
        finally
        {
            var current = version is { } ours
                ? new NativeClipboardVersion((uint)clipboard.SequenceNumber, ours.Owner) : (NativeClipboardVersion?)null;
            var at = current is { } now && ownership.CanRestoreClipboard(now)
                ? NativeCanvasDeadline.ClipboardAtSettlement.OurCopy
                : clipboard.SequenceNumber == before ? NativeCanvasDeadline.ClipboardAtSettlement.Original
                : NativeCanvasDeadline.ClipboardAtSettlement.NewerExternalWriter;
            switch (NativeCanvasDeadline.Settle(at))
            {
            case NativeCanvasDeadline.ClipboardAction.RestoreOriginal:
                clipboard.Restore(saved);
                ownership.ConfirmClipboardRestored(current!.Value);
                break;
            case NativeCanvasDeadline.ClipboardAction.PreserveNewerWriter:
                ownership.ObserveExternalClipboardWrite();
                break;
            }
        }
    }
}
