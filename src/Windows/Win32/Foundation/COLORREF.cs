using System.Diagnostics;

namespace Windows.Win32.Foundation;

[DebuggerDisplay("{Value}")]
internal readonly partial struct COLORREF : IEquatable<COLORREF>
{
    internal readonly uint Value;

    internal COLORREF(uint value) => this.Value = value;

    public static implicit operator uint(COLORREF value) => value.Value;

    public static explicit operator COLORREF(uint value) => new COLORREF(value);

    public static bool operator ==(COLORREF left, COLORREF right) => left.Value == right.Value;

    public static bool operator !=(COLORREF left, COLORREF right) => !(left == right);

    public bool Equals(COLORREF other) => this.Value == other.Value;

    public override bool Equals(object? obj) => obj is COLORREF other && this.Equals(other);

    public override int GetHashCode() => this.Value.GetHashCode();

    public override string ToString() => $"0x{this.Value:x}";
}
