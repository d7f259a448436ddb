using System.Diagnostics;

namespace Windows.Win32.Foundation;

[DebuggerDisplay("{Value}")]
internal readonly partial struct LRESULT : IEquatable<LRESULT>
{
    internal readonly nint Value;

    internal LRESULT(nint value) => this.Value = value;

    public static implicit operator nint(LRESULT value) => value.Value;

    public static explicit operator LRESULT(nint value) => new LRESULT(value);

    public static bool operator ==(LRESULT left, LRESULT right) => left.Value == right.Value;

    public static bool operator !=(LRESULT left, LRESULT right) => !(left == right);

    public bool Equals(LRESULT other) => this.Value == other.Value;

    public override bool Equals(object? obj) => obj is LRESULT other && this.Equals(other);

    public override int GetHashCode() => this.Value.GetHashCode();

    public override string ToString() => $"0x{this.Value:x}";
}
