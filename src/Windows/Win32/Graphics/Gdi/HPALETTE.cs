using System.Diagnostics;

namespace Windows.Win32.Graphics.Gdi;

[DebuggerDisplay("{Value}")]
internal readonly partial struct HPALETTE : IEquatable<HPALETTE>
{
    internal readonly unsafe void* Value;

    internal unsafe HPALETTE(void* value) => this.Value = value;

    internal unsafe HPALETTE(nint value) : this((void*)value)
    {
    }

    internal static HPALETTE Null => default;

    internal unsafe bool IsNull => this.Value == null;

    public static unsafe implicit operator void*(HPALETTE value) => value.Value;

    public static unsafe explicit operator HPALETTE(void* value) => new HPALETTE(value);

    public static unsafe bool operator ==(HPALETTE left, HPALETTE right) => left.Value == right.Value;

    public static bool operator !=(HPALETTE left, HPALETTE right) => !(left == right);

    public unsafe bool Equals(HPALETTE other) => this.Value == other.Value;

    public override bool Equals(object? obj) => obj is HPALETTE other && this.Equals(other);

    public override unsafe int GetHashCode() => unchecked((int)this.Value);

    public override unsafe string ToString() => $"0x{(nint)this.Value:x}";

    public static unsafe implicit operator nint(HPALETTE value) => (nint)value.Value;

    public static unsafe explicit operator HPALETTE(nint value) => new HPALETTE((void*)value);

    public static unsafe implicit operator HGDIOBJ(HPALETTE value) => new HGDIOBJ(value.Value);
}
