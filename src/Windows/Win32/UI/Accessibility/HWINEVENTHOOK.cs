using System.Diagnostics;

namespace Windows.Win32.UI.Accessibility;

[DebuggerDisplay("{Value}")]
internal readonly partial struct HWINEVENTHOOK : IEquatable<HWINEVENTHOOK>
{
    internal readonly unsafe void* Value;

    internal unsafe HWINEVENTHOOK(void* value) => this.Value = value;

    internal unsafe HWINEVENTHOOK(nint value) : this((void*)value)
    {
    }

    internal static HWINEVENTHOOK Null => default;

    internal unsafe bool IsNull => this.Value == null;

    public static unsafe implicit operator void*(HWINEVENTHOOK value) => value.Value;

    public static unsafe explicit operator HWINEVENTHOOK(void* value) => new HWINEVENTHOOK(value);

    public static unsafe bool operator ==(HWINEVENTHOOK left, HWINEVENTHOOK right) => left.Value == right.Value;

    public static bool operator !=(HWINEVENTHOOK left, HWINEVENTHOOK right) => !(left == right);

    public unsafe bool Equals(HWINEVENTHOOK other) => this.Value == other.Value;

    public override bool Equals(object? obj) => obj is HWINEVENTHOOK other && this.Equals(other);

    public override unsafe int GetHashCode() => unchecked((int)this.Value);

    public override unsafe string ToString() => $"0x{(nint)this.Value:x}";

    public static unsafe implicit operator nint(HWINEVENTHOOK value) => (nint)value.Value;

    public static unsafe explicit operator HWINEVENTHOOK(nint value) => new HWINEVENTHOOK((void*)value);
}
