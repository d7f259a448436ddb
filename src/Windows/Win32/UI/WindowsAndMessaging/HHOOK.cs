using System.Diagnostics;

namespace Windows.Win32.UI.WindowsAndMessaging;

[DebuggerDisplay("{Value}")]
internal readonly partial struct HHOOK : IEquatable<HHOOK>
{
    internal readonly unsafe void* Value;

    internal unsafe HHOOK(void* value) => this.Value = value;

    internal unsafe HHOOK(nint value) : this((void*)value)
    {
    }

    internal static HHOOK Null => default;

    internal unsafe bool IsNull => this.Value == null;

    public static unsafe implicit operator void*(HHOOK value) => value.Value;

    public static unsafe explicit operator HHOOK(void* value) => new HHOOK(value);

    public static unsafe bool operator ==(HHOOK left, HHOOK right) => left.Value == right.Value;

    public static bool operator !=(HHOOK left, HHOOK right) => !(left == right);

    public unsafe bool Equals(HHOOK other) => this.Value == other.Value;

    public override bool Equals(object? obj) => obj is HHOOK other && this.Equals(other);

    public override unsafe int GetHashCode() => unchecked((int)this.Value);

    public override unsafe string ToString() => $"0x{(nint)this.Value:x}";

    public static unsafe implicit operator nint(HHOOK value) => (nint)value.Value;

    public static unsafe explicit operator HHOOK(nint value) => new HHOOK((void*)value);
}
