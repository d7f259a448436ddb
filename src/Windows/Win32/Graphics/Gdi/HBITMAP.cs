using System.Diagnostics;

namespace Windows.Win32.Graphics.Gdi;

[DebuggerDisplay("{Value}")]
internal readonly partial struct HBITMAP : IEquatable<HBITMAP>
{
    internal readonly unsafe void* Value;

    internal unsafe HBITMAP(void* value) => this.Value = value;

    internal unsafe HBITMAP(nint value) : this((void*)value)
    {
    }

    internal static HBITMAP Null => default;

    internal unsafe bool IsNull => this.Value == null;

    public static unsafe implicit operator void*(HBITMAP value) => value.Value;

    public static unsafe explicit operator HBITMAP(void* value) => new HBITMAP(value);

    public static unsafe bool operator ==(HBITMAP left, HBITMAP right) => left.Value == right.Value;

    public static bool operator !=(HBITMAP left, HBITMAP right) => !(left == right);

    public unsafe bool Equals(HBITMAP other) => this.Value == other.Value;

    public override bool Equals(object? obj) => obj is HBITMAP other && this.Equals(other);

    public override unsafe int GetHashCode() => unchecked((int)this.Value);

    public override unsafe string ToString() => $"0x{(nint)this.Value:x}";

    public static unsafe implicit operator nint(HBITMAP value) => (nint)value.Value;

    public static unsafe explicit operator HBITMAP(nint value) => new HBITMAP((void*)value);

    public static unsafe implicit operator HGDIOBJ(HBITMAP value) => new HGDIOBJ(value.Value);
}
