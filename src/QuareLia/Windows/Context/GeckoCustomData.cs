using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;

namespace QuareLia.Windows.Context;

/// <summary>Firefox's Windows clipboard container format: big-endian uint32 counts and string lengths, entry kind uint32 (1),<br/>UTF-16LE key and value bytes, and terminating uint32 kind 0.</summary>
internal static class GeckoCustomData
{
    internal const string Format = "application/x-moz-custom-clipdata";
    private const uint StringKind = 1, EndKind = 0;

    /// <summary>Serializes the key/value entries into a container blob.</summary>
    internal static byte[] Container(IReadOnlyList<(string Key, string Value)> entries)
    {
        var data = new List<byte>();
        foreach (var (key, value) in entries)
        {
            AppendCount(data, StringKind);
            AppendString(data, key);
            AppendString(data, value);
        }
        // The end marker is written even for an empty list, so Entries returns an empty array
        // rather than null for the result.
        AppendCount(data, EndKind);
        return data.ToArray();
    }

    /// <summary>Every key/value entry in the blob, or `null` when the blob isn't a valid entry list.</summary>
    internal static (string Key, string Value)[]? Entries(byte[] blob)
    {
        var entries = new List<(string, string)>();
        int cursor = 0;
        while (true)
        {
            // A blob that ends without the kind-0 marker, including an empty one, yields null
            // rather than the entries read so far.
            if (ReadCount(blob, ref cursor) is not { } kind) return null;
            if (kind == EndKind) return entries.ToArray();
            if (kind != StringKind) return null;
            // The key is read before the value, matching the write order; if either is short or
            // odd, the whole blob is rejected, not just this entry.
            if (ReadString(blob, ref cursor) is not { } key || ReadString(blob, ref cursor) is not { } value) return null;
            entries.Add((key, value));
        }
    }

    private static uint? ReadCount(byte[] blob, ref int cursor)
    {
        if (cursor + 4 > blob.Length) return null;
        var value = BinaryPrimitives.ReadUInt32BigEndian(blob.AsSpan(cursor, 4));
        cursor += 4;
        return value;
    }

    /// <summary>UTF-16LE payload of <see langword="uint"/> byte count; `null` on overrun or odd length.</summary>
    private static string? ReadString(byte[] blob, ref int cursor)
    {
        // Written as length > blob.Length - cursor rather than cursor + length > blob.Length,
        // because ReadCount already left cursor at most blob.Length, so the subtraction can't go
        // negative and a huge uint length can't overflow the sum. An odd length is rejected
        // because UTF-16LE needs whole 2-byte units.
        if (ReadCount(blob, ref cursor) is not { } length || length % 2 != 0 || length > blob.Length - cursor) return null;
        var value = Encoding.Unicode.GetString(blob, cursor, (int)length);
        cursor += (int)length;
        return value;
    }

    private static void AppendCount(List<byte> data, uint value)
    {
        Span<byte> bytes = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(bytes, value);
        data.AddRange(bytes.ToArray());
    }

    private static void AppendString(List<byte> data, string value)
    {
        var bytes = Encoding.Unicode.GetBytes(value);
        // The prefix counts bytes, not characters: "ab" is written as length 4 followed by 4
        // bytes.
        AppendCount(data, (uint)bytes.Length);
        data.AddRange(bytes);
    }
}
