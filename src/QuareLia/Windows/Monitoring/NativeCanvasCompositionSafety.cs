using System.Collections.Concurrent;

namespace QuareLia.Windows.Monitoring;

/// <summary>
/// Correlates observed keystrokes with each thread's keyboard layout. A thread
/// counts as committing directly only after a printable translation under the same
/// layout; a dead key or an unknown translation clears that, and other input leaves
/// it unchanged. An inactive input method is confirmed only for such a thread.
/// </summary>
internal sealed class NativeCanvasCompositionSafety
{
    private readonly object sync = new();
    /// <summary>
    /// Per thread, the layout last observed and whether its last classified keystroke committed
    /// text directly.
    /// </summary>
    private readonly Dictionary<uint, (nint Layout, bool Committed)> threads = [];

    internal void Observe(uint thread, nint layout, NativeKeyTranslation translation)
    {
        lock (sync)
        {
            if (thread == 0 || layout == 0) return;
            // Prior commitment carries over only under the same layout; a layout switch starts
            // uncommitted.
            var committed = threads.TryGetValue(thread, out var state)
                && state.Layout == layout && state.Committed;
            if (translation == NativeKeyTranslation.Unknown
                || translation == NativeKeyTranslation.DeadKey) committed = false;
            else if (translation == NativeKeyTranslation.CommittedCharacter) committed = true;
            // Bounded: a new thread beyond the limit resets all observations.
            if (threads.Count >= 256 && !threads.ContainsKey(thread)) threads.Clear();
            // The layout is recorded even when the flag did not change, so a later switch is
            // noticed.
            threads[thread] = (layout, committed);
        }
    }

    internal CompositionState Read(uint thread, nint layout, CompositionState inputMethod)
    {
        lock (sync)
        {
            // Inactive needs both an inactive input method and a committed observation under the
            // current layout; anything else is Unknown.
            return inputMethod == CompositionState.Inactive
                && layout != 0 && threads.TryGetValue(thread, out var observed)
                && observed.Layout == layout && observed.Committed
                ? CompositionState.Inactive : CompositionState.Unknown;
        }
    }
}
