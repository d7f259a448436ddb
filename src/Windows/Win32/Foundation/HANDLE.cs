using System.Diagnostics;

namespace Windows.Win32.Foundation;

[DebuggerDisplay("{Value}")]
internal readonly partial struct HANDLE : IEquatable<HANDLE>
{
    internal readonly unsafe void* Value;

    internal unsafe HANDLE(void* value) => this.Value = value;

    internal unsafe HANDLE(nint value) : this((void*)value)
    {
    }

    internal static HANDLE Null => default;

    internal unsafe bool IsNull => this.Value == null;

    public static unsafe implicit operator void*(HANDLE value) => value.Value;

    public static unsafe explicit operator HANDLE(void* value) => new HANDLE(value);

    public static unsafe bool operator ==(HANDLE left, HANDLE right) => left.Value == right.Value;

    public static bool operator !=(HANDLE left, HANDLE right) => !(left == right);

    public unsafe bool Equals(HANDLE other) => this.Value == other.Value;

    public override bool Equals(object? obj) => obj is HANDLE other && this.Equals(other);

    public override unsafe int GetHashCode() => unchecked((int)this.Value);

    public override unsafe string ToString() => $"0x{(nint)this.Value:x}";

    public static unsafe implicit operator nint(HANDLE value) => (nint)value.Value;

    public static unsafe explicit operator HANDLE(nint value) => new HANDLE((void*)value);
}
