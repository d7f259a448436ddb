using System.Globalization;
using System.Reflection;

namespace QuareLia.Windows.LLM;

/// <summary>
/// UAX #29 Word_Break property values.
/// </summary>
internal enum WordBreak
{
    Other,
    CR,
    LF,
    Newline,
    Extend,
    ZWJ,
    RegionalIndicator,
    Format,
    Katakana,
    HebrewLetter,
    ALetter,
    SingleQuote,
    DoubleQuote,
    MidNumLet,
    MidLetter,
    MidNum,
    Numeric,
    ExtendNumLet,
    WSegSpace,
}

/// <summary>
/// Word_Break and Extended_Pictographic from the embedded WordBreakProperty.txt table, held
/// as inclusive code point ranges.
/// </summary>
internal static class UnicodeWordBreak
{
    /// <summary>
    /// Lazy loads the embedded table once, on first use, with thread-safe initialization.
    /// </summary>
    private static readonly Lazy<(List<(int First, int Last, WordBreak Value)> Breaks, List<(int First, int Last, WordBreak Value)> Pictographic)> Tables =
        new(Load);

    /// <summary>The Word_Break value; Other for unlisted code points.</summary>
    internal static WordBreak Of(int codePoint) => Find(Tables.Value.Breaks, codePoint) ?? WordBreak.Other;

    /// <summary>Emoji property Extended_Pictographic.</summary>
    internal static bool IsExtendedPictographic(int codePoint) => Find(Tables.Value.Pictographic, codePoint) != null;

    /// <summary>
    /// Binary search over ascending, non-overlapping inclusive ranges.
    /// </summary>
    private static WordBreak? Find(List<(int First, int Last, WordBreak Value)> ranges, int codePoint)
    {
        int low = 0, high = ranges.Count - 1;
        while (low <= high)
        {
            int middle = (low + high) / 2;
            if (codePoint < ranges[middle].First)
                high = middle - 1;
            else if (codePoint > ranges[middle].Last)
                low = middle + 1;
            else
                return ranges[middle].Value;
        }
        return null;
    }

    private static (List<(int First, int Last, WordBreak Value)> Breaks, List<(int First, int Last, WordBreak Value)> Pictographic) Load()
    {
        const string resource = "QuareLia.WordBreakProperty.txt";
        using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource)
            ?? throw new InvalidOperationException("The Unicode word break table is not embedded.");
        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8, true);

        static int Hex(string value) => int.Parse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture);

        var breaks = new List<(int, int, WordBreak)>();
        var pictographic = new List<(int, int, WordBreak)>();
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            // Lines are "first..last;Value" in ascending order per value kind; '#' starts a
            // comment line.
            if (line.Length == 0 || line[0] == '#')
                continue;
            string[] fields = line.Split(';');
            string[] bounds = fields[0].Split("..");
            int first = Hex(bounds[0]);
            int last = bounds.Length > 1 ? Hex(bounds[1]) : first;
            if (fields[1] == "ExtendedPictographic")
                pictographic.Add((first, last, WordBreak.Other));
            else
                breaks.Add((first, last, Enum.Parse<WordBreak>(fields[1])));
        }

        return (breaks, pictographic);
    }
}
