using System.Diagnostics;

namespace Windows.Win32.Foundation;

[DebuggerDisplay("{Value}")]
internal readonly partial struct CHAR : IEquatable<CHAR>
{
    internal readonly byte Value;

    internal CHAR(byte value) => this.Value = value;

    public static implicit operator byte(CHAR value) => value.Value;

    public static explicit operator CHAR(byte value) => new CHAR(value);

    public static bool operator ==(CHAR left, CHAR right) => left.Value == right.Value;

    public static bool operator !=(CHAR left, CHAR right) => !(left == right);

    public bool Equals(CHAR other) => this.Value == other.Value;

    public override bool Equals(object? obj) => obj is CHAR other && this.Equals(other);

    public override int GetHashCode() => this.Value.GetHashCode();

    public override string ToString() => $"0x{this.Value:x}";
}
