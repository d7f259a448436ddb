using System.Diagnostics;

namespace Windows.Win32.Foundation;

[DebuggerDisplay("{Value}")]
internal readonly partial struct PWSTR : IEquatable<PWSTR>
{
    internal readonly unsafe char* Value;

    internal unsafe PWSTR(char* value) => this.Value = value;

    public static unsafe implicit operator char*(PWSTR value) => value.Value;

    public static unsafe implicit operator PWSTR(char* value) => new PWSTR(value);

    public unsafe bool Equals(PWSTR other) => this.Value == other.Value;

    public override bool Equals(object? obj) => obj is PWSTR other && this.Equals(other);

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

    internal unsafe Span<char> AsSpan() => this.Value is null ? default(Span<char>) : new Span<char>(this.Value, this.Length);

    public static unsafe implicit operator PCWSTR(PWSTR value) => new PCWSTR(value.Value);
}
