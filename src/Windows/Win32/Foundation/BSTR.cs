using System.Diagnostics;

namespace Windows.Win32.Foundation;

[DebuggerDisplay("{Value}")]
internal readonly partial struct BSTR : IEquatable<BSTR>
{
    internal readonly unsafe char* Value;

    internal unsafe BSTR(char* value) => this.Value = value;

    public static unsafe implicit operator char*(BSTR value) => value.Value;

    public static unsafe explicit operator BSTR(char* value) => new BSTR(value);

    public static unsafe explicit operator nint(BSTR value) => (nint)value.Value;

    public static unsafe explicit operator BSTR(nint value) => new BSTR((char*)value);

    public static unsafe bool operator ==(BSTR left, BSTR right) => left.Value == right.Value;

    public static bool operator !=(BSTR left, BSTR right) => !(left == right);

    public unsafe bool Equals(BSTR other) => this.Value == other.Value;

    public override bool Equals(object? obj) => obj is BSTR other && this.Equals(other);

    public override unsafe int GetHashCode() => unchecked((int)this.Value);

    /// <summary>The length in characters, read from the prefix that precedes the string.</summary>
    internal unsafe int Length => this.Value is null ? 0 : *(((int*)this.Value) - 1) / 2;

    public override unsafe string? ToString() => this.Value is null ? null : new string(this.Value, 0, this.Length);

    internal unsafe ReadOnlySpan<char> AsSpan() => this.Value is null ? default(ReadOnlySpan<char>) : new ReadOnlySpan<char>(this.Value, this.Length);
}
