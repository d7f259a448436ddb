using System.Runtime.InteropServices;

namespace QuareLia.Windows.Monitoring;

/// <summary>
/// Observes foreground keystrokes against their thread's keyboard layout and reports
/// whether a source window's input method is confirmed inactive.
/// </summary>
internal static class NativeCanvasCompositionObserver
{
    private static readonly NativeCanvasCompositionSafety safety = new();

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint process);

    [DllImport("user32.dll")]
    private static extern nint GetKeyboardLayout(uint thread);

    [DllImport("imm32.dll")]
    private static extern bool ImmIsIME(nint layout);

    [DllImport("user32.dll")]
    private static extern bool GetKeyboardState(byte[] state);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int key);

    [DllImport("user32.dll")]
    private static extern short GetKeyState(int key);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int ToUnicodeEx(
        uint key, uint scanCode, byte[] state, [Out] char[] text,
        int length, uint flags, nint layout);

    internal static void ObserveExternalKey(uint key, uint scanCode)
    {
        // Attributed to the foreground thread, since the hook sees keystrokes without their target
        // window.
        var thread = GetWindowThreadProcessId(GetForegroundWindow(), out _);
        var layout = GetKeyboardLayout(thread);
        safety.Observe(thread, layout, Translation(key, scanCode, layout));
    }

    internal static CompositionState Read(long sourceWindow)
    {
        // A zero handle cannot name a thread, so nothing is confirmed.
        if (sourceWindow == 0) return CompositionState.Unknown;
        var thread = GetWindowThreadProcessId((nint)sourceWindow, out _);
        var layout = GetKeyboardLayout(thread);
        // A layout that is not an IME has no input method to compose with.
        var inputMethod = layout != 0 && !ImmIsIME(layout)
            ? CompositionState.Inactive : InputMethodStatus.Composition(sourceWindow);
        // Even a non-IME layout still needs an observed commit before it reads Inactive.
        return safety.Read(thread, layout, inputMethod);
    }

    /// <summary>
    /// Classifies an OBSERVED keystroke against the layout without mutating any
    /// keyboard state: no ToUnicodeEx mode-0 calls, whose dead-key queue would
    /// outlive the test. Win, or Control or Alt without the other, is a chord,
    /// never a commit; AltGr's Control+Alt pair is translated.
    /// </summary>
    private static NativeKeyTranslation Translation(uint key, uint scanCode, nint layout)
    {
        // 0xE7 is passed through by other software rather than typed, so its translation is not
        // trusted.
        if (layout == 0 || key == 0xE7) return NativeKeyTranslation.Unknown;
        // A bare modifier or Caps Lock is not text.
        if (key is >= 0x10 and <= 0x12 or >= 0xA0 and <= 0xA5 or 0x14 or >= 0x5B and <= 0x5C)
            return NativeKeyTranslation.NonText;
        var state = new byte[256];
        // A failed state read gives no basis for translation and clears any commitment.
        if (!GetKeyboardState(state)) return NativeKeyTranslation.Unknown;
        // The thread's own modifier state can lag the hook, so modifiers are taken from the
        // asynchronous physical state.
        foreach (var modifier in new[] { 0x10, 0x11, 0x12, 0xA0, 0xA1, 0xA2, 0xA3, 0xA4, 0xA5, 0x5B, 0x5C })
            state[modifier] = (GetAsyncKeyState(modifier) & 0x8000) != 0 ? (byte)0x80 : (byte)0;
        var control = state[0x11] != 0 || state[0xA2] != 0 || state[0xA3] != 0;
        var alt = state[0x12] != 0 || state[0xA4] != 0 || state[0xA5] != 0;
        // Control and Alt together pass through as AltGr; either alone is a shortcut chord.
        if (state[0x5B] != 0 || state[0x5C] != 0 || control != alt)
            return NativeKeyTranslation.NonText;
        // Only the Caps Lock toggle bit is kept, so a held Caps Lock does not alter the
        // translation.
        state[0x14] = (byte)(GetKeyState(0x14) & 1);
        var text = new char[16];
        try
        {
            var count = ToUnicodeEx(key, scanCode, state, text, text.Length,
                4 /* observation only: do not disturb the layout's dead-key queue */, layout);
            // A negative count marks a dead key waiting to combine.
            if (count < 0) return NativeKeyTranslation.DeadKey;
            // A count beyond the buffer cannot be inspected, so it is not trusted as a commit.
            if (count > text.Length) return NativeKeyTranslation.Unknown;
            for (var i = 0; i < count; i++)
                if (!char.IsControl(text[i])) return NativeKeyTranslation.CommittedCharacter;
            return NativeKeyTranslation.NonText;
        }
        finally
        {
            // Typed text is wiped from the buffer before it is released.
            Array.Clear(text);
        }
    }
}
