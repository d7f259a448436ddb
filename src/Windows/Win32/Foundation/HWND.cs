using System.Diagnostics;

namespace Windows.Win32.Foundation;

[DebuggerDisplay("{Value}")]
internal readonly partial struct HWND : IEquatable<HWND>
{
    internal readonly unsafe void* Value;

    internal unsafe HWND(void* value) => this.Value = value;

    internal unsafe HWND(nint value) : this((void*)value)
    {
    }

    internal static HWND Null => default;

    internal unsafe bool IsNull => this.Value == null;

    public static unsafe implicit operator void*(HWND value) => value.Value;

    public static unsafe explicit operator HWND(void* value) => new HWND(value);

    public static unsafe bool operator ==(HWND left, HWND right) => left.Value == right.Value;

    public static bool operator !=(HWND left, HWND right) => !(left == right);

    public unsafe bool Equals(HWND other) => this.Value == other.Value;

    public override bool Equals(object? obj) => obj is HWND other && this.Equals(other);

    public override unsafe int GetHashCode() => unchecked((int)this.Value);

    public override unsafe string ToString() => $"0x{(nint)this.Value:x}";

    public static unsafe implicit operator nint(HWND value) => (nint)value.Value;

    public static unsafe explicit operator HWND(nint value) => new HWND((void*)value);

    public static unsafe implicit operator HANDLE(HWND value) => new HANDLE(value.Value);
}
