using System.Diagnostics;

namespace Windows.Win32.Foundation;

[DebuggerDisplay("{Value}")]
internal readonly partial struct PSTR : IEquatable<PSTR>
{
    internal readonly unsafe byte* Value;

    internal unsafe PSTR(byte* value) => this.Value = value;

    public static unsafe implicit operator byte*(PSTR value) => value.Value;

    public static unsafe implicit operator PSTR(byte* value) => new PSTR(value);

    public unsafe bool Equals(PSTR other) => this.Value == other.Value;

    public override bool Equals(object? obj) => obj is PSTR other && this.Equals(other);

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

    internal unsafe Span<byte> AsSpan() => this.Value is null ? default(Span<byte>) : new Span<byte>(this.Value, this.Length);

    public static unsafe implicit operator PCSTR(PSTR value) => new PCSTR(value.Value);
}
