using System.Diagnostics;

namespace Windows.Win32.Foundation;

[DebuggerDisplay("{Value}")]
internal readonly partial struct HINSTANCE : IEquatable<HINSTANCE>
{
    internal readonly unsafe void* Value;

    internal unsafe HINSTANCE(void* value) => this.Value = value;

    internal unsafe HINSTANCE(nint value) : this((void*)value)
    {
    }

    internal static HINSTANCE Null => default;

    internal unsafe bool IsNull => this.Value == null;

    public static unsafe implicit operator void*(HINSTANCE value) => value.Value;

    public static unsafe explicit operator HINSTANCE(void* value) => new HINSTANCE(value);

    public static unsafe bool operator ==(HINSTANCE left, HINSTANCE right) => left.Value == right.Value;

    public static bool operator !=(HINSTANCE left, HINSTANCE right) => !(left == right);

    public unsafe bool Equals(HINSTANCE other) => this.Value == other.Value;

    public override bool Equals(object? obj) => obj is HINSTANCE other && this.Equals(other);

    public override unsafe int GetHashCode() => unchecked((int)this.Value);

    public override unsafe string ToString() => $"0x{(nint)this.Value:x}";

    public static unsafe implicit operator nint(HINSTANCE value) => (nint)value.Value;

    public static unsafe explicit operator HINSTANCE(nint value) => new HINSTANCE((void*)value);

    public static unsafe implicit operator HANDLE(HINSTANCE value) => new HANDLE(value.Value);
}
