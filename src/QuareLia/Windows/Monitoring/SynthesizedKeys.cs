namespace QuareLia.Windows.Monitoring;

using System.Runtime.InteropServices;

/// <summary>Synthesized Ctrl+shortcuts for rich editors without a UIA selection surface (Slack).</summary>
internal sealed class SynthesizedKeys : ISynthesizedKeys, ILineSelectionKeys, ICanvasParagraphKeys, ICanvasVisualLineKeys, ISelectionEndKeys {
    /// <summary>
    /// Win32 virtual-key codes; every press below is sent as a down event followed by a matching up
    /// event with the same code.
    /// </summary>
    private const ushort Control = 0x11, Shift = 0x10, Back = 0x08, LeftArrow = 0x25, RightArrow = 0x27, UpArrow = 0x26, DownArrow = 0x28;
    private const ushort Home = 0x24, End = 0x23, A = 0x41, C = 0x43, V = 0x56;

    public void SelectAll() => Chord(A);

    public void Copy() => Chord(C);

    public void Paste() => Chord(V);

    /// <summary>Minimal recipe for the canvas adapter's first paragraph case: the focused Slack
    /// composer moves to document/paragraph start and collapses, optionally selects to the
    /// current field's validated paragraph end, then Ctrl+C. Action execution later revalidates the
    /// paragraph; this method only emits the fixed labelled sequence and reports whether
    /// <c>SendInput</c> accepted every event.</summary>
    internal bool SelectCanvasParagraphAndCopy(bool moveToStart, bool select) {
        // All strokes go in one SendInput call so physical keys cannot land between the modifier
        // press and its release.
        var batch = new List<KeyboardInput>();
        if (moveToStart) {
            batch.AddRange([Key(Control), Key(UpArrow, extended: true), Key(UpArrow, up: true, extended: true), Key(Control, up: true)]);
        }
        if (select) {
            batch.AddRange([
                Key(Control), Key(Shift), Key(DownArrow, extended: true), Key(DownArrow, up: true, extended: true), Key(Shift, up: true),
                Key(Control, up: true)]);
        }
        // The copy chord always runs, with or without the move and select steps.
        batch.AddRange([Key(Control), Key(C), Key(C, up: true), Key(Control, up: true)]);
        var sent = batch.ToArray();
        // SendInput returns how many events it inserted, so anything short of the batch length
        // reports failure, even if part of the chord was already delivered.
        return NativeSendInput((uint)sent.Length, sent, Marshal.SizeOf<KeyboardInput>()) == sent.Length;
    }

    /// <summary>Fences every physical stroke already queued before the native canvas read. A caller
    /// may arm the existing mutation-boundary guard only after this returns true.</summary>
    internal bool FenceNativeCanvasInput() {
        // A single down/up pair of this key is queued behind any pending input, so the caller
        // knows what came before it has been delivered once it returns true.
        var sent = new[] { Key((ushort)0x86), Key((ushort)0x86, up: true) };
        return NativeSendInput((uint)sent.Length, sent, Marshal.SizeOf<KeyboardInput>()) == sent.Length;
    }

    /// <summary>Labelled, sealed side read via the canvas's replaced plain-text Copy and its
    /// existing clipboard sequence fence. The read key sets are the reviewed paragraph tokens; a
    /// batch the safety check refuses is not sent.</summary>
    internal bool CopyNativeCanvasSide(string side) {
        var strokes = NativeCanvasSideKeys(side);
        // The stroke list is checked before anything is sent; a refused batch sends no events at
        // all.
        if (!NativeCanvasChordSafety.IsSafeReadBatch(strokes)) {
            DevelopmentDiagnostics.Error("native_canvas.safety", "unsafe_batch_refused", "side=" + side);
            return false;
        }
        var sent = Array.ConvertAll(strokes, key => Key(key.VirtualKey, key.Up, key.Extended));
        return NativeSendInput((uint)sent.Length, sent, Marshal.SizeOf<KeyboardInput>()) == sent.Length;
    }

    internal static NativeCanvasChordSafety.Stroke[] NativeCanvasSideKeys(string side) {
        // Any side other than "prefix", "suffix" or "docend" throws here, before any stroke is
        // built.
        var probe = side switch { "prefix" => UpArrow, "suffix" => DownArrow, "docend" => End, _ => throw new ArgumentException("Unknown native side", nameof(side)) };
        var move = side switch {
            "suffix" => new[] { Stroke(Control), Stroke(Shift), Stroke(UpArrow, extended: true), Stroke(UpArrow, true, true), Stroke(Shift, true), Stroke(Control, true) },
            "docend" => new[] { Stroke(Control), Stroke(Shift), Stroke(Home, extended: true), Stroke(Home, true, true), Stroke(Shift, true), Stroke(Control, true) },
            _ => Array.Empty<NativeCanvasChordSafety.Stroke>()
        };
        // Each read is bracketed by the 0x86 and 0x87 pairs. Between them the selection is
        // extended toward the probe key and copied, then the side's move runs, then the
        // Ctrl+0x12+0x55+A chord is sent.
        var keys = new List<NativeCanvasChordSafety.Stroke> { Stroke((ushort)0x86), Stroke((ushort)0x86, true), Stroke(Control), Stroke(Shift), Stroke(probe, extended: true), Stroke(probe, true, true), Stroke(Shift, true), Stroke(Control, true), Stroke(Control), Stroke(C), Stroke(C, true), Stroke(Control, true) };
        keys.AddRange(move); keys.Add(Stroke(Control)); keys.Add(Stroke((ushort)0x12)); keys.Add(Stroke((ushort)0x55)); keys.Add(Stroke((ushort)0x55, true)); keys.Add(Stroke(A)); keys.Add(Stroke(A, true)); keys.Add(Stroke((ushort)0x12, true)); keys.Add(Stroke(Control, true)); keys.Add(Stroke((ushort)0x87)); keys.Add(Stroke((ushort)0x87, true));
        return keys.ToArray();
    }

    /// <summary>Deletes <paramref name="count"/> preceding single-code-unit keystrokes. Callers
    /// must pass UTF-16 node lengths; surrogate pairs, combining marks and zero-width joiners
    /// require a different editor protocol.</summary>
    public void Backspace(int count) => Repeat(Back, count);

    public void Right(int count) => Repeat(RightArrow, count, extended: true);

    /// <summary>
    /// Two End presses: the first reaches the end of the visual line and the second moves on to the
    /// paragraph end.
    /// </summary>
    public void MoveToParagraphEnd() => Repeat(End, 2, extended: true);

    public void MoveToVisualLineEnd() => Repeat(End, 1, extended: true);

    public void SelectToVisualLineStart() => Shifted(Home, 1);

    public void SelectToParagraphStart() => Shifted(Home, 2);

    /// <summary>Ctrl+Up to the enclosing paragraph's start, collapsed. No Home step: at a wrapped
    /// paragraph's start it descends to the wrapped row instead of gaining a line, measured in
    /// Slack exactly as SelectToParagraphStart measured the other direction.</summary>
    public void MoveToParagraphStart() => Send([Key(Control), Key(UpArrow, extended: true), Key(UpArrow, up: true, extended: true), Key(Control, up: true)]);

    /// <summary>Ctrl+Down to the enclosing paragraph's end, selected from the caret. No End step:
    /// a wrapped end's physical row is selectable and End would strand there.</summary>
    public void SelectToParagraphEnd() => Send([Key(Control), Key(Shift), Key(DownArrow, extended: true), Key(DownArrow, up: true, extended: true), Key(Shift, up: true), Key(Control, up: true)]);

    /// <summary>Shift+Up: extends the selection one visual line upward from the caret.</summary>
    public void SelectUpVisualLine() => Shifted(UpArrow, 1);

    public void ShiftRight(int count) {
        if (count <= 0) return;
        // Layout: Shift down, then count down/up pairs, then Shift up. For example, count 2 gives
        // 6 events.
        var keys = new KeyboardInput[count * 2 + 2];
        keys[0] = Key(Shift);
        for (var index = 0; index < count; index++) {
            keys[index * 2 + 1] = Key(RightArrow, extended: true);
            keys[index * 2 + 2] = Key(RightArrow, up: true, extended: true);
        }
        keys[^1] = Key(Shift, up: true);
        Send(keys);
    }

    public void ShiftLeft(int count) {
        if (count <= 0) return;
        var keys = new KeyboardInput[count * 2 + 2];
        keys[0] = Key(Shift);
        for (var index = 0; index < count; index++) {
            keys[index * 2 + 1] = Key(LeftArrow, extended: true);
            keys[index * 2 + 2] = Key(LeftArrow, up: true, extended: true);
        }
        keys[^1] = Key(Shift, up: true);
        Send(keys);
    }

    private static void Shifted(ushort virtualKey, int count) {
        // Unlike ShiftRight and ShiftLeft this has no count guard. A count below zero gives a
        // negative array size and throws, so callers pass only 1 or 2.
        var keys = new KeyboardInput[count * 2 + 2];
        keys[0] = Key(Shift);
        for (var index = 0; index < count; index++) {
            keys[index * 2 + 1] = Key(virtualKey, extended: true);
            keys[index * 2 + 2] = Key(virtualKey, up: true, extended: true);
        }
        keys[^1] = Key(Shift, up: true);
        Send(keys);
    }

    /// <summary>Extended set for caret/navigation presses (Right, End, Delete, Home…); a
    /// navigation press without KEYEVENTF_EXTENDEDKEY can be dropped by the editor.
    /// Text-generating presses do not take it.</summary>
    private static void Repeat(ushort virtualKey, int count, bool extended = false) {
        // A zero or negative count sends nothing. Otherwise this sends count down/up pairs with no
        // modifier.
        if (count <= 0) return;
        var keys = new KeyboardInput[count * 2];
        for (var index = 0; index < count; index++) {
            keys[index * 2] = Key(virtualKey, extended: extended);
            keys[index * 2 + 1] = Key(virtualKey, up: true, extended: extended);
        }
        Send(keys);
    }

    private static void Chord(ushort key) =>
        Send([Key(Control), Key(key), Key(key, up: true), Key(Control, up: true)]);

    /// <summary>
    /// Type 1 is a keyboard INPUT; flag 0x0002 marks a key release and 0x0001 an extended key.
    /// ExtraInfo carries InjectedInput.Marker on every event these helpers send, so these events
    /// can be told apart from physical ones.
    /// </summary>
    private static KeyboardInput Key(ushort virtualKey, bool up = false, bool extended = false) =>
        new() { Type = 1, VirtualKey = virtualKey, Flags = (up ? 0x0002u : 0) | (extended ? 0x0001u : 0), ExtraInfo = InjectedInput.Marker };

    private static void Send(KeyboardInput[] inputs) =>
        NativeSendInput((uint)inputs.Length, inputs, Marshal.SizeOf<KeyboardInput>());

    [DllImport("user32.dll", EntryPoint = "SendInput", SetLastError = true)]
    private static extern uint NativeSendInput(uint inputCount, [In] KeyboardInput[] inputs, int size);

    internal static NativeCanvasChordSafety.Stroke Stroke(ushort key, bool up = false, bool extended = false) => new(key, up, extended);

    /// <summary>
    /// Mirrors the 64-bit INPUT layout: the union starts at offset 8 and ExtraInfo is pointer-sized
    /// at 24, giving 40 bytes in all. This size is passed to SendInput as cbSize, and a mismatch
    /// makes the call reject the whole batch.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 40)]
    private struct KeyboardInput {
        [FieldOffset(0)] internal uint Type;
        [FieldOffset(8)] internal ushort VirtualKey;
        [FieldOffset(10)] internal ushort ScanCode;
        [FieldOffset(12)] internal uint Flags;
        [FieldOffset(16)] internal uint Time;
        [FieldOffset(24)] internal nuint ExtraInfo;
    }
}
