using QuareLia.Windows.Monitoring;

namespace QuareLia.Windows.Controller;

/// <summary>
/// Tells a lone tap of Shift, Ctrl or Alt from a chord: the modifier goes down with no other
/// modifier or mouse button held, and comes up before any other key and within the longest press.
/// A tap reports the side-neutral key (16, 17 or 18), the code a binding stores.
/// </summary>
internal sealed class ModifierTapDetector
{
    private readonly TimeSpan longest;
    private int? pending;
    private TimeSpan pressedAt;

    /// <param name="longest">The longest press that is still a tap; by default the double-press
    /// window, so a modifier held past it is a hold.</param>
    internal ModifierTapDetector(TimeSpan? longest = null) => this.longest = longest ?? TabGesture.Window;

    /// <summary>The side-neutral modifier a key taps, or null for any other key.</summary>
    internal static int? TapKey(int key) => key switch
    {
        0x10 or 0xA0 or 0xA1 => 0x10,
        0x11 or 0xA2 or 0xA3 => 0x11,
        0x12 or 0xA4 or 0xA5 => 0x12,
        _ => null,
    };

    internal void KeyDown(int key, KeyModifiers others, TimeSpan time, bool mouseHeld = false)
    {
        var tap = TapKey(key);
        // The held modifier's own auto-repeat keeps the first press and its time.
        if (tap is not null && tap == pending && others == KeyModifiers.None && !mouseHeld) return;
        pending = tap is not null && others == KeyModifiers.None && !mouseHeld ? tap : null;
        pressedAt = time;
    }

    /// <summary>The tapped modifier when this release completes a tap; null otherwise.</summary>
    internal int? KeyUp(int key, TimeSpan time)
    {
        var tap = TapKey(key);
        var tapped = pending is { } held && tap == held && time - pressedAt <= longest;
        pending = null;
        return tapped ? tap : null;
    }

    internal void Cancel() => pending = null;
}
