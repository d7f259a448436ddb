using System.Diagnostics;

namespace Windows.Win32.Graphics.Gdi;

[DebuggerDisplay("{Value}")]
internal readonly partial struct HGDIOBJ : IEquatable<HGDIOBJ>
{
    internal readonly unsafe void* Value;

    internal unsafe HGDIOBJ(void* value) => this.Value = value;

    internal unsafe HGDIOBJ(nint value) : this((void*)value)
    {
    }

    internal static HGDIOBJ Null => default;

    internal unsafe bool IsNull => this.Value == null;

    public static unsafe implicit operator void*(HGDIOBJ value) => value.Value;

    public static unsafe explicit operator HGDIOBJ(void* value) => new HGDIOBJ(value);

    public static unsafe bool operator ==(HGDIOBJ left, HGDIOBJ right) => left.Value == right.Value;

    public static bool operator !=(HGDIOBJ left, HGDIOBJ right) => !(left == right);

    public unsafe bool Equals(HGDIOBJ other) => this.Value == other.Value;

    public override bool Equals(object? obj) => obj is HGDIOBJ other && this.Equals(other);

    public override unsafe int GetHashCode() => unchecked((int)this.Value);

    public override unsafe string ToString() => $"0x{(nint)this.Value:x}";

    public static unsafe implicit operator nint(HGDIOBJ value) => (nint)value.Value;

    public static unsafe explicit operator HGDIOBJ(nint value) => new HGDIOBJ((void*)value);
}
