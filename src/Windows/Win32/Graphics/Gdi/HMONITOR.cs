using System.Diagnostics;

namespace Windows.Win32.Graphics.Gdi;

[DebuggerDisplay("{Value}")]
internal readonly partial struct HMONITOR : IEquatable<HMONITOR>
{
    internal readonly unsafe void* Value;

    internal unsafe HMONITOR(void* value) => this.Value = value;

    internal unsafe HMONITOR(nint value) : this((void*)value)
    {
    }

    internal static HMONITOR Null => default;

    internal unsafe bool IsNull => this.Value == null;

    public static unsafe implicit operator void*(HMONITOR value) => value.Value;

    public static unsafe explicit operator HMONITOR(void* value) => new HMONITOR(value);

    public static unsafe bool operator ==(HMONITOR left, HMONITOR right) => left.Value == right.Value;

    public static bool operator !=(HMONITOR left, HMONITOR right) => !(left == right);

    public unsafe bool Equals(HMONITOR other) => this.Value == other.Value;

    public override bool Equals(object? obj) => obj is HMONITOR other && this.Equals(other);

    public override unsafe int GetHashCode() => unchecked((int)this.Value);

    public override unsafe string ToString() => $"0x{(nint)this.Value:x}";

    public static unsafe implicit operator nint(HMONITOR value) => (nint)value.Value;

    public static unsafe explicit operator HMONITOR(nint value) => new HMONITOR((void*)value);
}
