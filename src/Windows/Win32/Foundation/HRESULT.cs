using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Windows.Win32.Foundation;

[DebuggerDisplay("{Value}")]
internal readonly partial struct HRESULT : IEquatable<HRESULT>
{
    internal readonly int Value;

    internal HRESULT(int value) => this.Value = value;

    internal static readonly HRESULT S_OK = new HRESULT(0);

    internal static readonly HRESULT S_FALSE = new HRESULT(1);

    public static implicit operator int(HRESULT value) => value.Value;

    public static explicit operator HRESULT(int value) => new HRESULT(value);

    public static bool operator ==(HRESULT left, HRESULT right) => left.Value == right.Value;

    public static bool operator !=(HRESULT left, HRESULT right) => !(left == right);

    public bool Equals(HRESULT other) => this.Value == other.Value;

    public override bool Equals(object? obj) => obj is HRESULT other && this.Equals(other);

    public override int GetHashCode() => this.Value.GetHashCode();

    public override string ToString() => string.Format(global::System.Globalization.CultureInfo.InvariantCulture, "0x{0:X8}", this.Value);

    internal bool Succeeded => this.Value >= 0;

    internal bool Failed => this.Value < 0;

    /// <summary>Throws the exception that matches a failure code; returns this value on success.</summary>
    internal HRESULT ThrowOnFailure(nint errorInfo = default)
    {
        Marshal.ThrowExceptionForHR(this.Value, errorInfo);
        return this;
    }
}
