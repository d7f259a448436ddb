using System.Diagnostics;
using QuareLia.Windows.Controller;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.Input.KeyboardAndMouse;
using Windows.Win32.UI.WindowsAndMessaging;

namespace QuareLia.Windows.Monitoring;

/// <summary>
/// The low-level keyboard hook. Every physical key press is offered to the
/// <see cref="ShortcutRouter"/> first; a press it takes never reaches the application, and one it
/// gives back later is replayed. Lone modifier taps are told apart here and handed to the router
/// as taps. Keys this program sends itself carry <see cref="InjectedInput"/>'s tags and pass.
/// </summary>
internal sealed class KeystrokeInterceptor : IDisposable
{
    private const int Shift = 0x10, Control = 0x11, Alt = 0x12;

    /// <summary>An unassigned key sent between Alt's press and release, so a tap Alt took opens no menu.</summary>
    private const ushort MenuMask = 0xE8;

    /// <summary>Stopwatch time of the last physical key press; 0 before any.</summary>
    private static long lastKeyDownAt;

    private readonly ShortcutRouter router;
    private readonly ModifierTapDetector taps = new();
    /// <summary>The keys down now, so an auto-repeat is told from a new press. Hook thread only.</summary>
    private readonly HashSet<int> down = [];
    private readonly HOOKPROC procedure;
    private readonly Thread thread;
    private readonly ManualResetEventSlim started = new();
    private HHOOK hook;
    private uint threadId;
    private bool disposed;

    /// <summary>
    /// A physical key press that went on to the application (not one the shortcuts took), on the
    /// hook thread: the virtual key, the modifiers held with it and the Stopwatch time it arrived.
    /// </summary>
    internal event Action<int, KeyModifiers, long>? KeyPressed;

    /// <summary>A physical key released, on the hook thread: the virtual key and the Stopwatch time.</summary>
    internal event Action<int, long>? KeyReleased;

    /// <param name="host">What the shortcuts act on.</param>
    /// <param name="post">Runs an action on the host's own thread.</param>
    internal KeystrokeInterceptor(IShortcutHost host, Action<Action> post)
    {
        router = new ShortcutRouter(host, () => Stopwatch.GetElapsedTime(0), post, StartTimer, Replay, DeliverAhead);
        procedure = Hook;
        thread = new Thread(Run) { IsBackground = true, Name = "KeystrokeInterceptor" };
        thread.Start();
        started.Wait(TimeSpan.FromSeconds(5));
    }

    /// <summary>How long since the user last pressed a key; the longest span before any.</summary>
    internal static TimeSpan SinceLastKeyDown =>
        Volatile.Read(ref lastKeyDownAt) is var at and not 0 ? Stopwatch.GetElapsedTime(at) : TimeSpan.MaxValue;

    /// <summary>What a key pressed with these modifiers does to the field's text.</summary>
    internal static KeyIntent Intent(int virtualKey, KeyModifiers modifiers)
    {
        switch (virtualKey)
        {
        case 0x08: return KeyIntent.Backspace;
        case 0x2E: return KeyIntent.ForwardDelete;
        case 0x0D: return KeyIntent.Return;
        // Page Up, Page Down, End, Home and the arrows move the caret whatever is held with them.
        case >= 0x21 and <= 0x28: return KeyIntent.Caret;
        }
        // Control or Alt alone, or Windows, make a chord; both together are AltGr and type.
        var control = modifiers.HasFlag(KeyModifiers.Control);
        var alt = modifiers.HasFlag(KeyModifiers.Alt);
        if (modifiers.HasFlag(KeyModifiers.Windows) || control != alt) return KeyIntent.None;
        return virtualKey is 0x20 or >= 0x30 and <= 0x39 or >= 0x41 and <= 0x5A or >= 0x60 and <= 0x6F
            or >= 0xBA and <= 0xC0 or >= 0xDB and <= 0xDF or 0xE2
            ? KeyIntent.Character : KeyIntent.None;
    }

    /// <summary>
    /// A key a tap detector never sees pressed, only as a modifier changing: Shift, Ctrl, Alt,
    /// Windows and Caps Lock. Its press must not end a tap waiting for its pair.
    /// </summary>
    internal static bool UnseenByMacTap(int key) =>
        ModifierTapDetector.TapKey(key) is not null || key is 0x5B or 0x5C or 0x14;

    /// <summary>Sends a shortcut once more as the user pressed it, tagged so the hook lets it pass.</summary>
    internal static void Replay(AssistShortcut shortcut) => Replay(shortcut, 1);

    internal void ConfigureShortcuts(AssistShortcutConfiguration configuration, bool recording) =>
        router.Configure(configuration, recording);

    /// <summary>A scroll between a modifier's press and its release makes it no tap.</summary>
    internal void MouseWheel() => taps.Cancel();

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        router.Stop();
        if (threadId != 0)
            PInvoke.PostThreadMessage(threadId, PInvoke.WM_QUIT, new WPARAM(0), new LPARAM(0));
        thread.Join(TimeSpan.FromSeconds(1));
        started.Dispose();
    }

    /// <summary>The hook thread: installs the hook and pumps the messages it is called from.</summary>
    private void Run()
    {
        threadId = PInvoke.GetCurrentThreadId();
        hook = PInvoke.SetWindowsHookEx(WINDOWS_HOOK_ID.WH_KEYBOARD_LL, procedure,
            (HINSTANCE)(nint)PInvoke.GetModuleHandle(null), 0);
        if (hook.IsNull)
            DevelopmentDiagnostics.Error("keyboard.hook", "install_failed", $"error={System.Runtime.InteropServices.Marshal.GetLastWin32Error()}");
        started.Set();
        if (hook.IsNull) return;
        while (PInvoke.GetMessage(out _, HWND.Null, 0, 0) > 0)
        {
        }
        PInvoke.UnhookWindowsHookEx(hook);
    }

    private unsafe LRESULT Hook(int code, WPARAM wParam, LPARAM lParam)
    {
        if (code >= 0)
        {
            try
            {
                if (Handle((uint)wParam.Value, *(KBDLLHOOKSTRUCT*)lParam.Value))
                    return new LRESULT(1);
            }
            catch (Exception exception)
            {
                // A failure here must never cost the user the key.
                DevelopmentDiagnostics.Error("keyboard.hook", "failed", $"error={exception.GetType().Name}");
            }
        }
        return PInvoke.CallNextHookEx(hook, code, wParam, lParam);
    }

    /// <summary>True when the key is taken and must not reach the application.</summary>
    private bool Handle(uint message, KBDLLHOOKSTRUCT key)
    {
        NativeCanvasInputEpoch.Observe(key.dwExtraInfo);
        // What this program sends itself is never a shortcut.
        if (key.dwExtraInfo == InjectedInput.Marker || key.dwExtraInfo == InjectedInput.Replayed) return false;
        var virtualKey = (int)key.vkCode;
        var at = Stopwatch.GetTimestamp();
        var tapKey = ModifierTapDetector.TapKey(virtualKey);
        if (message is PInvoke.WM_KEYDOWN or PInvoke.WM_SYSKEYDOWN)
        {
            Volatile.Write(ref lastKeyDownAt, at);
            NativeCanvasCompositionObserver.ObserveExternalKey(key.vkCode, key.scanCode);
            var modifiers = HeldModifiers(virtualKey);
            taps.KeyDown(virtualKey, modifiers, Stopwatch.GetElapsedTime(0, at));
            var repeat = !down.Add(virtualKey);
            // A modifier on its own is a tap or part of a chord, never a shortcut press.
            if (tapKey is not null || UnseenByMacTap(virtualKey)) return false;
            if (router.KeyDown(virtualKey, modifiers, repeat)) return true;
            KeyPressed?.Invoke(virtualKey, modifiers, at);
            return false;
        }
        down.Remove(virtualKey);
        KeyReleased?.Invoke(virtualKey, at);
        if (taps.KeyUp(virtualKey, Stopwatch.GetElapsedTime(0, at)) is not { } tap
            || !router.HasModifierTaps || !router.ModifierTap(tap))
            return false;
        if (tap != Alt) return false;
        // The tap was taken: Alt's release is sent again behind a masking key, so the window menu
        // that a lone Alt opens never does.
        Send([(MenuMask, false, InjectedInput.Marker), (MenuMask, true, InjectedInput.Marker),
            ((ushort)virtualKey, true, InjectedInput.Marker)]);
        return true;
    }

    /// <summary>The modifiers physically held besides <paramref name="key"/> itself.</summary>
    private static KeyModifiers HeldModifiers(int key)
    {
        static bool Held(int virtualKey) => (PInvoke.GetAsyncKeyState(virtualKey) & 0x8000) != 0;
        var own = ModifierTapDetector.TapKey(key);
        return (own != Shift && Held(Shift) ? KeyModifiers.Shift : 0)
            | (own != Control && Held(Control) ? KeyModifiers.Control : 0)
            | (own != Alt && Held(Alt) ? KeyModifiers.Alt : 0)
            | (key is not (0x5B or 0x5C) && (Held(0x5B) || Held(0x5C)) ? KeyModifiers.Windows : 0);
    }

    private static IDisposable StartTimer(TimeSpan delay, Action action) =>
        new Timer(_ => action(), null, delay < TimeSpan.Zero ? TimeSpan.Zero : delay, Timeout.InfiniteTimeSpan);

    /// <summary>
    /// The shortcut pressed <paramref name="presses"/> times, with whichever of its modifiers the user
    /// no longer holds pressed around it.
    /// </summary>
    private static void Replay(AssistShortcut shortcut, int presses)
    {
        if (shortcut.VirtualKey is not { } key || presses <= 0) return;
        var wrap = new List<ushort>();
        foreach (var (flag, modifier) in new[] { (KeyModifiers.Shift, (ushort)VIRTUAL_KEY.VK_SHIFT),
                     (KeyModifiers.Control, (ushort)VIRTUAL_KEY.VK_CONTROL), (KeyModifiers.Alt, (ushort)VIRTUAL_KEY.VK_MENU),
                     (KeyModifiers.Windows, (ushort)VIRTUAL_KEY.VK_LWIN) })
            if (shortcut.Modifiers.HasFlag(flag) && (PInvoke.GetAsyncKeyState(modifier) & 0x8000) == 0)
                wrap.Add(modifier);
        var strokes = new List<(ushort, bool, nuint)>();
        strokes.AddRange(wrap.Select(modifier => (modifier, false, InjectedInput.Replayed)));
        for (var press = 0; press < presses; press++)
        {
            strokes.Add(((ushort)key, false, InjectedInput.Replayed));
            strokes.Add(((ushort)key, true, InjectedInput.Replayed));
        }
        strokes.AddRange(wrap.AsEnumerable().Reverse().Select(modifier => (modifier, true, InjectedInput.Replayed)));
        Send(strokes);
    }

    /// <summary>The held press delivered first, then the key that ended its pair.</summary>
    private static void DeliverAhead(AssistShortcut held, int? key)
    {
        Replay(held, 1);
        if (key is { } next)
            Send([((ushort)next, false, InjectedInput.Replayed)]);
    }

    private static unsafe void Send(IReadOnlyList<(ushort Key, bool Up, nuint Tag)> strokes)
    {
        var inputs = new INPUT[strokes.Count];
        for (var index = 0; index < strokes.Count; index++)
        {
            var (key, up, tag) = strokes[index];
            // Navigation keys and the Windows keys are extended; without the flag an editor may drop them.
            var extended = key is >= 0x21 and <= 0x2E or 0x5B or 0x5C;
            inputs[index].type = INPUT_TYPE.INPUT_KEYBOARD;
            inputs[index].Anonymous.ki = new KEYBDINPUT
            {
                wVk = (VIRTUAL_KEY)key,
                dwFlags = (up ? KEYBD_EVENT_FLAGS.KEYEVENTF_KEYUP : 0) | (extended ? KEYBD_EVENT_FLAGS.KEYEVENTF_EXTENDEDKEY : 0),
                dwExtraInfo = tag,
            };
        }
        fixed (INPUT* first = inputs)
            PInvoke.SendInput((uint)inputs.Length, first, sizeof(INPUT));
    }
}
