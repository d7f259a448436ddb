using System.Reflection;

namespace QuareLia.Windows.LLM;

/// <summary>
/// Unicode case folding from the embedded CaseFolding.txt table.
/// </summary>
internal static class UnicodeCaseFolding
{
    /// <summary>
    /// Lazy loads the embedded table once, on first use, with thread-safe initialization.
    /// </summary>
    private static readonly Lazy<(Dictionary<int, string> Full, Dictionary<int, int> Simple)> Tables =
        new(Load);

    /// <summary>Unicode full case folding (C and F statuses). Unmapped code
    /// points fold to themselves.</summary>
    internal static string FullFold(int codePoint)
        => Tables.Value.Full.TryGetValue(codePoint, out var folded) ? folded : Text(codePoint);

    /// <summary>Unicode simple case folding (C and S statuses). Unmapped code
    /// points fold to themselves.</summary>
    internal static int SimpleFold(int codePoint)
        => Tables.Value.Simple.TryGetValue(codePoint, out var folded) ? folded : codePoint;

    /// <summary>Full case folding of every code point in value.</summary>
    internal static string FullFold(string value)
    {
        var builder = new System.Text.StringBuilder(value.Length);
        for (int index = 0; index < value.Length;)
        {
            (int codePoint, int length) = IcuRegexSemantics.CodePointAt(value, index);
            builder.Append(FullFold(codePoint));
            index += length;
        }

        return builder.ToString();
    }

    /// <summary>
    /// Text for a U+0000-U+10FFFF code point, including isolated UTF-16
    /// surrogate values, which char.ConvertFromUtf32 rejects.
    /// </summary>
    internal static string Text(int codePoint)
        => codePoint is >= 0xD800 and <= 0xDFFF
            ? ((char)codePoint).ToString()
            : char.ConvertFromUtf32(codePoint);

    private static (Dictionary<int, string> Full, Dictionary<int, int> Simple) Load()
    {
        const string resource = "QuareLia.CaseFolding.txt";
        using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource)
            ?? throw new InvalidOperationException("The Unicode case folding table is not embedded.");
        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8, true);

        static int Hex(string value) => int.Parse(value.Trim(), System.Globalization.NumberStyles.HexNumber,
            System.Globalization.CultureInfo.InvariantCulture);

        var full = new Dictionary<int, string>();
        var simple = new Dictionary<int, int>();
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            // Text after '#' is a comment; blank and comment-only lines have fewer than three
            // fields and are skipped.
            string body = line.Split('#')[0];
            string[] fields = body.Split(';');
            if (fields.Length < 3)
                continue;

            int source = Hex(fields[0]);
            string[] mapping = fields[2].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var builder = new System.Text.StringBuilder();
            foreach (string item in mapping)
                builder.Append(Text(Hex(item)));
            switch (fields[1].Trim())
            {
                case "C":
                    full[source] = builder.ToString();
                    // C entries are shared by both foldings and always map to a single code point.
                    simple[source] = Hex(mapping[0]);
                    break;
                case "F":
                    full[source] = builder.ToString();
                    break;
                case "S":
                    simple[source] = Hex(mapping[0]);
                    break;
                // T (Turkic) mappings are ignored.
            }
        }

        return (full, simple);
    }
}
