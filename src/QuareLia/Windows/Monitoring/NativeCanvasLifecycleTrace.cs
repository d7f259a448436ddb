using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;

namespace QuareLia.Windows.Monitoring;

/// <summary>
/// Debug-only trace of window events and read observations for one source window; every call to the
/// Conditional methods disappears outside DEBUG builds.
/// </summary>
internal static class NativeCanvasLifecycleTrace
{
    private static long expires;
    private static int sourceProcess;
    private readonly record struct WindowEvent(
        uint Kind,
        long Window,
        long Root,
        uint Process,
        int Object,
        int Child,
        uint Thread,
        uint EventTime,
        uint DeliveredAt,
        bool Owned);
    private static readonly object sync = new();
    private static readonly Queue<WindowEvent> events = new();
    private static int remaining;
    private static int dropped;
    private static string lastObservation = "";
    private static long sourceWindow;

    [DllImportAttribute("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint process);

    [Conditional("DEBUG")]
    internal static void Begin(NativeCanvasReadOrigin origin)
    {
        lock (sync)
        {
            // A trace lasts 60 seconds from Begin; later events are ignored and later observations
            // only clear the queue.
            expires = Environment.TickCount64 + 60_000;
            sourceProcess = origin.Source.ProcessId;
            sourceWindow = origin.Source.WindowHandle;
            // remaining caps the entries queued or emitted per Begin at 512, shared by window
            // events and observations.
            remaining = 512; dropped = 0; events.Clear(); lastObservation = "";
        }
    }

    [Conditional("DEBUG")]
    internal static void RecordWindowEvent(
        uint kind, long window, long root, int objectId, int childId, uint thread, uint eventTime, bool owned)
    {
        lock (sync)
        {
            // Once the trace has expired or the budget is spent, events are discarded without
            // counting as dropped.
            if (Environment.TickCount64 >= expires || remaining <= 0) return;
            _ = GetWindowThreadProcessId((nint)window, out var process);
            bool focus = kind is 0x0003 or 0x8005;
            // Events from other processes are kept only for the two focus kinds, so focus moving
            // away from the source still appears.
            if (process != sourceProcess && !focus) return;
            // At most 128 events wait between observations; overflow is counted in dropped and
            // costs no budget.
            if (events.Count >= 128) { ++dropped; return; }
            --remaining;
            events.Enqueue(new(kind, window, root, process, objectId, childId, thread, eventTime,
                (uint)Environment.TickCount, owned));
        }
    }

    [Conditional("DEBUG")]
    internal static void Observation(NativeCanvasSnapshotAvailability status,
        long generation,
        string? invalidation,
        Accessibility.TextSnapshot proxy,
        NativeCanvasReadOrigin? stored,
        NativeCanvasReadOrigin? current)
    {
        WindowEvent[] pending;
        int dropCount;
        long topWindow;
        string? emit = null;
        lock (sync)
        {
            // After expiry the pending events are discarded so they are never reported.
            if (Environment.TickCount64 >= expires) { events.Clear(); return; }
            topWindow = sourceWindow;
            // The queue is copied and cleared under the lock; notices are written outside it so
            // logging never holds up recorders.
            pending = [.. events];
            events.Clear();
            dropCount = dropped;
            dropped = 0;
            var line = $"status={status} generation={generation} invalidation={invalidation} " +
                $"freshOrigin={current is not null} freshCaret={proxy.CaretBounds.IsValid} " +
                $"collapsed={proxy.CanonicalCollapsedCanvasProxy} " +
                $"sourceEqual={stored?.Source == current?.Source} caretEqual={stored?.Caret == current?.Caret} " +
                $"viewportEqual={stored?.Viewport == current?.Viewport} inputEqual={stored?.InputEpoch == current?.InputEpoch} " +
                $"focusEqual={stored?.FocusEpoch == current?.FocusEpoch} viewportEpochEqual={stored?.ViewportEpoch == current?.ViewportEpoch}";
            // An observation identical to the previous one is emitted once; repeats cost no
            // budget.
            if (!string.Equals(line, lastObservation, StringComparison.Ordinal) && remaining > 0)
            {
                --remaining; lastObservation = line; emit = line;
            }
        }
        // ageMs uses unsigned subtraction, so it stays small across a tick-counter wrap when
        // delivery follows the event.
        foreach (var evt in pending)
            DevelopmentDiagnostics.Notice("native_canvas.lifecycle", "window_event",
                $"event=0x{evt.Kind:X} hwnd={evt.Window} root={evt.Root} sameRoot={evt.Root == topWindow} " +
                $"pid={evt.Process} object={evt.Object} child={evt.Child} thread={evt.Thread} " +
                $"eventTime={evt.EventTime} deliveredAt={evt.DeliveredAt} ageMs={evt.DeliveredAt - evt.EventTime} owned={evt.Owned}");
        if (dropCount > 0)
            DevelopmentDiagnostics.Notice("native_canvas.lifecycle", "events_truncated", $"count={dropCount}");
        if (emit is not null) DevelopmentDiagnostics.Notice("native_canvas.lifecycle", "observation", emit);
    }
}
