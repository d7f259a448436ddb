using System.Diagnostics;

namespace Windows.Win32.Foundation;

[DebuggerDisplay("{Value}")]
internal readonly partial struct PCWSTR : IEquatable<PCWSTR>
{
    internal readonly unsafe char* Value;

    internal unsafe PCWSTR(char* value) => this.Value = value;

    public static unsafe implicit operator char*(PCWSTR value) => value.Value;

    public static unsafe implicit operator PCWSTR(char* value) => new PCWSTR(value);

    public unsafe bool Equals(PCWSTR other) => this.Value == other.Value;

    public override bool Equals(object? obj) => obj is PCWSTR other && this.Equals(other);

    public override unsafe int GetHashCode() => unchecked((int)this.Value);

    /// <summary>The number of characters up to the first null character (exclusive).</summary>
    internal unsafe int Length
    {
        get
        {
            char* p = this.Value;
            if (p is null)
                return 0;
            while (*p != 0)
                p++;
            return checked((int)(p - this.Value));
        }
    }

    public override unsafe string? ToString() => this.Value is null ? null : new string(this.Value);

    internal unsafe ReadOnlySpan<char> AsSpan() => this.Value is null ? default(ReadOnlySpan<char>) : new ReadOnlySpan<char>(this.Value, this.Length);
}
