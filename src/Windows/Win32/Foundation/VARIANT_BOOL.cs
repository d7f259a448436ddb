using System.Diagnostics;

namespace Windows.Win32.Foundation;

[DebuggerDisplay("{Value}")]
internal readonly partial struct VARIANT_BOOL : IEquatable<VARIANT_BOOL>
{
    internal readonly short Value;

    internal VARIANT_BOOL(short value) => this.Value = value;

    internal VARIANT_BOOL(bool value) => this.Value = value ? VARIANT_TRUE.Value : VARIANT_FALSE.Value;

    internal static readonly VARIANT_BOOL VARIANT_TRUE = new((short)-1);

    internal static readonly VARIANT_BOOL VARIANT_FALSE = new((short)0);

    public static implicit operator short(VARIANT_BOOL value) => value.Value;

    public static explicit operator VARIANT_BOOL(short value) => new VARIANT_BOOL(value);

    public static implicit operator bool(VARIANT_BOOL value) => value.Value != VARIANT_FALSE.Value;

    public static implicit operator VARIANT_BOOL(bool value) => new VARIANT_BOOL(value);

    public static bool operator ==(VARIANT_BOOL left, VARIANT_BOOL right) => left.Value == right.Value;

    public static bool operator !=(VARIANT_BOOL left, VARIANT_BOOL right) => !(left == right);

    public bool Equals(VARIANT_BOOL other) => this.Value == other.Value;

    public override bool Equals(object? obj) => obj is VARIANT_BOOL other && this.Equals(other);

    public override int GetHashCode() => this.Value.GetHashCode();

    public override string ToString() => $"0x{this.Value:x}";
}
