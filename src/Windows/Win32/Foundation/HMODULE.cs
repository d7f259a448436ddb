using System.Diagnostics;

namespace Windows.Win32.Foundation;

[DebuggerDisplay("{Value}")]
internal readonly partial struct HMODULE : IEquatable<HMODULE>
{
    internal readonly unsafe void* Value;

    internal unsafe HMODULE(void* value) => this.Value = value;

    internal unsafe HMODULE(nint value) : this((void*)value)
    {
    }

    internal static HMODULE Null => default;

    internal unsafe bool IsNull => this.Value == null;

    public static unsafe implicit operator void*(HMODULE value) => value.Value;

    public static unsafe explicit operator HMODULE(void* value) => new HMODULE(value);

    public static unsafe bool operator ==(HMODULE left, HMODULE right) => left.Value == right.Value;

    public static bool operator !=(HMODULE left, HMODULE right) => !(left == right);

    public unsafe bool Equals(HMODULE other) => this.Value == other.Value;

    public override bool Equals(object? obj) => obj is HMODULE other && this.Equals(other);

    public override unsafe int GetHashCode() => unchecked((int)this.Value);

    public override unsafe string ToString() => $"0x{(nint)this.Value:x}";

    public static unsafe implicit operator nint(HMODULE value) => (nint)value.Value;

    public static unsafe explicit operator HMODULE(nint value) => new HMODULE((void*)value);
}
