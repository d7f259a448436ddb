using System.Threading;

namespace QuareLia.Windows.Monitoring;

/// <summary>
/// Marks one edit the app makes to a source window, so the window events it causes can be
/// recognized as the app's own.
/// </summary>
internal sealed class NativeCanvasMutationScope : IDisposable
{
    private static readonly object sync = new();
    private static long window;
    private static uint began;
    private static uint ended;
    private static bool active;
    private bool disposed;

    private NativeCanvasMutationScope() { }
    internal static bool IsActive { get { lock (sync) return active; } }

    internal static NativeCanvasMutationScope Begin(long sourceWindow)
    {
        lock (sync)
        {
            // Scopes never nest; a second Begin before Dispose throws.
            if (active) throw new InvalidOperationException("NativeMutationAlreadyActive");
            window = sourceWindow; began = (uint)Environment.TickCount; active = true;
            return new();
        }
    }

    internal static bool OwnsEvent(uint eventId, long sourceWindow, uint eventTime)
    {
        bool synchronous = eventId is 0x8005 or 0x800B or 0x800E or 0x8014;
        // Only the four listed event kinds can be owned, and only when they carry a timestamp.
        if (!synchronous || eventTime == 0) return false;
        bool lockTaken = false;
        try
        {
            Monitor.Enter(sync, ref lockTaken);
            var now = (uint)Environment.TickCount;
            // After Dispose, events still count for 500 ms for late delivery, but only if
            // timestamped between began and ended.
            return sourceWindow == window && (active || now - ended <= 500) &&
                IsWithin(eventTime, began, active ? now : ended);
        }
        finally { if (lockTaken) Monitor.Exit(sync); }
    }

    /// <summary>
    /// Wrap-safe unsigned range check: first=4294967290, last=5, value=2 gives 8 &lt;= 11, so true.
    /// </summary>
    internal static bool IsWithin(uint value, uint first, uint last) => value - first <= last - first;
    public void Dispose()
    {
        lock (sync)
        {
            // A repeated Dispose leaves ended unchanged.
            if (disposed) return;
            disposed = true; ended = (uint)Environment.TickCount; active = false;
        }
    }
}
