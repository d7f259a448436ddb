using System.Diagnostics;

namespace Windows.Win32.UI.TextServices;

[DebuggerDisplay("{Value}")]
internal readonly partial struct HKL : IEquatable<HKL>
{
    internal readonly unsafe void* Value;

    internal unsafe HKL(void* value) => this.Value = value;

    internal unsafe HKL(nint value) : this((void*)value)
    {
    }

    internal static HKL Null => default;

    internal unsafe bool IsNull => this.Value == null;

    public static unsafe implicit operator void*(HKL value) => value.Value;

    public static unsafe explicit operator HKL(void* value) => new HKL(value);

    public static unsafe bool operator ==(HKL left, HKL right) => left.Value == right.Value;

    public static bool operator !=(HKL left, HKL right) => !(left == right);

    public unsafe bool Equals(HKL other) => this.Value == other.Value;

    public override bool Equals(object? obj) => obj is HKL other && this.Equals(other);

    public override unsafe int GetHashCode() => unchecked((int)this.Value);

    public override unsafe string ToString() => $"0x{(nint)this.Value:x}";

    public static unsafe implicit operator nint(HKL value) => (nint)value.Value;

    public static unsafe explicit operator HKL(nint value) => new HKL((void*)value);
}
