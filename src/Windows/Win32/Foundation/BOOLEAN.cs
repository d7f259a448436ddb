using System.Diagnostics;

namespace Windows.Win32.Foundation;

[DebuggerDisplay("{Value}")]
internal readonly partial struct BOOLEAN : IEquatable<BOOLEAN>
{
    internal readonly byte Value;

    internal BOOLEAN(byte value) => this.Value = value;

    internal BOOLEAN(bool value) => this.Value = value ? (byte)1 : (byte)0;

    public static implicit operator byte(BOOLEAN value) => value.Value;

    public static explicit operator BOOLEAN(byte value) => new BOOLEAN(value);

    public static implicit operator bool(BOOLEAN value) => value.Value != 0;

    public static implicit operator BOOLEAN(bool value) => new BOOLEAN(value);

    public static bool operator ==(BOOLEAN left, BOOLEAN right) => left.Value == right.Value;

    public static bool operator !=(BOOLEAN left, BOOLEAN right) => !(left == right);

    public bool Equals(BOOLEAN other) => this.Value == other.Value;

    public override bool Equals(object? obj) => obj is BOOLEAN other && this.Equals(other);

    public override int GetHashCode() => this.Value.GetHashCode();

    public override string ToString() => $"0x{this.Value:x}";
}
