using System.Windows.Input;
using QuareLia.Windows.Monitoring;

namespace QuareLia.Windows.UI;

internal static class WpfKeys
{
    /// <summary>Held modifiers as Shift/Control/Option/Command bits - the app's own in-process key events.
    /// Left or right key counts as held.</summary>
    internal static KeyModifiers Modifiers()
    {
        var held = Keyboard.Modifiers;
        return (held.HasFlag(ModifierKeys.Control) ? KeyModifiers.Control : 0)
            | (held.HasFlag(ModifierKeys.Alt) ? KeyModifiers.Alt : 0)
            | (held.HasFlag(ModifierKeys.Shift) ? KeyModifiers.Shift : 0)
            | (held.HasFlag(ModifierKeys.Windows) ? KeyModifiers.Windows : 0);
    }

    /// <summary>Held modifiers other than <paramref name="virtualKey"/> itself, so a modifier key pressed on
    /// its own is not also reported as its own modifier.</summary>
    internal static KeyModifiers ModifiersBesides(int virtualKey)
    {
        // The pressed key is left out even when it is itself held, e.g. pressing Left Shift alone
        // gives no Shift bit.
        bool Held(Key key) => KeyInterop.VirtualKeyFromKey(key) != virtualKey && Keyboard.IsKeyDown(key);
        return (Held(Key.LeftCtrl) || Held(Key.RightCtrl) ? KeyModifiers.Control : 0)
            | (Held(Key.LeftAlt) || Held(Key.RightAlt) ? KeyModifiers.Alt : 0)
            | (Held(Key.LeftShift) || Held(Key.RightShift) ? KeyModifiers.Shift : 0)
            | (Held(Key.LWin) || Held(Key.RWin) ? KeyModifiers.Windows : 0);
    }

    /// <summary>The Win32 code of what a key event means - system (Alt), IME-processed and dead-char keys
    /// deliver the real key through their own properties, and their <c>Key</c> is a placeholder.</summary>
    internal static int VirtualKey(KeyEventArgs e)
    {
        // Each placeholder Key is swapped for the property carrying the real key.
        var key = e.Key == Key.System ? e.SystemKey
            : e.Key == Key.ImeProcessed ? e.ImeProcessedKey
            : e.Key == Key.DeadCharProcessed ? e.DeadCharProcessedKey
            : e.Key;
        return KeyInterop.VirtualKeyFromKey(key);
    }

    /// <summary>True while any mouse button is held.</summary>
    internal static bool MouseButtonDown() =>
        Mouse.LeftButton == MouseButtonState.Pressed || Mouse.RightButton == MouseButtonState.Pressed
        || Mouse.MiddleButton == MouseButtonState.Pressed || Mouse.XButton1 == MouseButtonState.Pressed
        || Mouse.XButton2 == MouseButtonState.Pressed;
}
