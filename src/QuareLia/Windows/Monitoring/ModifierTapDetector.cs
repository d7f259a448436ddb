namespace QuareLia.Windows.Monitoring;

/// <summary>
/// A lone modifier tap: Shift, Ctrl or Alt pressed and released on its own, with no other key,
/// modifier or mouse button in between and not held longer than a tap.
/// </summary>
internal sealed class ModifierTapDetector
{
    private readonly TimeSpan longestTap;
    private (int Key, TimeSpan At)? pressed;

    /// <param name="longestTap">How long the key may be held and still be a tap; the pair window by default.</param>
    internal ModifierTapDetector(TimeSpan? longestTap = null) => this.longestTap = longestTap ?? TabGesture.Window;

    /// <summary>Shift, Ctrl or Alt for either side's key (16, 17 or 18, the codes a tap is bound to); null for any other key.</summary>
    internal static int? TapKey(int key) => key switch
    {
        0x10 or 0xA0 or 0xA1 => 0x10,
        0x11 or 0xA2 or 0xA3 => 0x11,
        0x12 or 0xA4 or 0xA5 => 0x12,
        _ => null,
    };

    /// <param name="others">The modifiers held besides the key itself.</param>
    /// <param name="spoiled">Whether something else is going on that makes this no tap, such as a mouse button held.</param>
    internal void KeyDown(int key, KeyModifiers others, TimeSpan at, bool spoiled = false)
    {
        var tap = TapKey(key);
        // Any other key, or a modifier with another already down, is a chord.
        if (tap is null || others != KeyModifiers.None || spoiled)
        {
            pressed = null;
            return;
        }
        // An auto-repeat of the held modifier keeps its first press.
        if (pressed is { } held && held.Key == tap) return;
        pressed = (tap.Value, at);
    }

    /// <summary>The tapped key when this release completes a tap; null otherwise.</summary>
    internal int? KeyUp(int key, TimeSpan at)
    {
        var tap = TapKey(key);
        var held = pressed;
        pressed = null;
        return tap is not null && held is { } down && down.Key == tap && at - down.At <= longestTap ? tap : null;
    }

    /// <summary>Whatever was pressed no longer taps: a click or a scroll came between.</summary>
    internal void Cancel() => pressed = null;
}
