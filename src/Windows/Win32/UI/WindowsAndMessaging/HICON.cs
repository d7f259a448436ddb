using System.Diagnostics;

namespace Windows.Win32.UI.WindowsAndMessaging;

[DebuggerDisplay("{Value}")]
internal readonly partial struct HICON : IEquatable<HICON>
{
    internal readonly unsafe void* Value;

    internal unsafe HICON(void* value) => this.Value = value;

    internal unsafe HICON(nint value) : this((void*)value)
    {
    }

    internal static HICON Null => default;

    internal unsafe bool IsNull => this.Value == null;

    public static unsafe implicit operator void*(HICON value) => value.Value;

    public static unsafe explicit operator HICON(void* value) => new HICON(value);

    public static unsafe bool operator ==(HICON left, HICON right) => left.Value == right.Value;

    public static bool operator !=(HICON left, HICON right) => !(left == right);

    public unsafe bool Equals(HICON other) => this.Value == other.Value;

    public override bool Equals(object? obj) => obj is HICON other && this.Equals(other);

    public override unsafe int GetHashCode() => unchecked((int)this.Value);

    public override unsafe string ToString() => $"0x{(nint)this.Value:x}";

    public static unsafe implicit operator nint(HICON value) => (nint)value.Value;

    public static unsafe explicit operator HICON(nint value) => new HICON((void*)value);
}
