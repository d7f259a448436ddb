using System.Diagnostics;

namespace Windows.Win32.Graphics.Gdi;

[DebuggerDisplay("{Value}")]
internal readonly partial struct HDC : IEquatable<HDC>
{
    internal readonly unsafe void* Value;

    internal unsafe HDC(void* value) => this.Value = value;

    internal unsafe HDC(nint value) : this((void*)value)
    {
    }

    internal static HDC Null => default;

    internal unsafe bool IsNull => this.Value == null;

    public static unsafe implicit operator void*(HDC value) => value.Value;

    public static unsafe explicit operator HDC(void* value) => new HDC(value);

    public static unsafe bool operator ==(HDC left, HDC right) => left.Value == right.Value;

    public static bool operator !=(HDC left, HDC right) => !(left == right);

    public unsafe bool Equals(HDC other) => this.Value == other.Value;

    public override bool Equals(object? obj) => obj is HDC other && this.Equals(other);

    public override unsafe int GetHashCode() => unchecked((int)this.Value);

    public override unsafe string ToString() => $"0x{(nint)this.Value:x}";

    public static unsafe implicit operator nint(HDC value) => (nint)value.Value;

    public static unsafe explicit operator HDC(nint value) => new HDC((void*)value);
}
