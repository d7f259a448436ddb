using System.Diagnostics;

namespace Windows.Win32.Foundation;

[DebuggerDisplay("{Value}")]
internal readonly partial struct PCSTR : IEquatable<PCSTR>
{
    internal readonly unsafe byte* Value;

    internal unsafe PCSTR(byte* value) => this.Value = value;

    public static unsafe implicit operator byte*(PCSTR value) => value.Value;

    public static unsafe implicit operator PCSTR(byte* value) => new PCSTR(value);

    public unsafe bool Equals(PCSTR other) => this.Value == other.Value;

    public override bool Equals(object? obj) => obj is PCSTR other && this.Equals(other);

    public override unsafe int GetHashCode() => unchecked((int)this.Value);

    /// <summary>The number of characters up to the first null character (exclusive).</summary>
    internal unsafe int Length
    {
        get
        {
            byte* p = this.Value;
            if (p is null)
                return 0;
            while (*p != 0)
                p++;
            return checked((int)(p - this.Value));
        }
    }

    public override unsafe string? ToString() => this.Value is null ? null : new string((sbyte*)this.Value, 0, this.Length, global::System.Text.Encoding.UTF8);

    internal unsafe ReadOnlySpan<byte> AsSpan() => this.Value is null ? default(ReadOnlySpan<byte>) : new ReadOnlySpan<byte>(this.Value, this.Length);
}
