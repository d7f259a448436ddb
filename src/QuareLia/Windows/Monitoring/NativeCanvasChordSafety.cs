namespace QuareLia.Windows.Monitoring;

/// <summary>
/// The check a native canvas read's key batch passes before it is sent: only the reviewed fence,
/// modifier, navigation and chord keys, every press released in order, and no letter ever
/// pressed without Control, so the batch can select and copy but never type.
/// </summary>
internal static class NativeCanvasChordSafety
{
    internal readonly record struct Stroke(ushort VirtualKey, bool Up, bool Extended);

    private const ushort Shift = 0x10, Control = 0x11, Alt = 0x12;

    /// <summary>The navigation keys, always sent extended.</summary>
    private static readonly HashSet<ushort> Navigation = [0x23, 0x24, 0x26, 0x28];

    /// <summary>The letters of the copy and read chords: C, U and A.</summary>
    private static readonly HashSet<ushort> ChordLetters = [0x41, 0x43, 0x55];

    /// <summary>The unassigned fence keys that bracket a read.</summary>
    private static readonly HashSet<ushort> Fences = [0x86, 0x87];

    internal static bool IsSafeReadBatch(IReadOnlyList<Stroke> strokes)
    {
        var held = new HashSet<ushort>();
        foreach (var stroke in strokes)
        {
            var key = stroke.VirtualKey;
            var known = key is Shift or Control or Alt || Navigation.Contains(key)
                || ChordLetters.Contains(key) || Fences.Contains(key);
            // An unknown key, or a navigation key whose extended flag is wrong, may mean anything
            // to the editor.
            if (!known || stroke.Extended != Navigation.Contains(key)) return false;
            if (stroke.Up)
            {
                // A release of a key never pressed in this batch would release the user's own.
                if (!held.Remove(key)) return false;
                continue;
            }
            // A letter without Control would be typed into the document.
            if (!held.Add(key) || ChordLetters.Contains(key) && !held.Contains(Control)) return false;
        }
        // Nothing may be left held after the batch.
        return held.Count == 0;
    }
}
