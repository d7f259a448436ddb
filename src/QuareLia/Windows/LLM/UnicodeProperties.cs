using System.Globalization;
using System.Reflection;

namespace QuareLia.Windows.LLM;

/// <summary>
/// Unicode character properties from the embedded UnicodeProperties.txt table, a subset of
/// the Unicode Character Database held as inclusive code point ranges.
/// </summary>
internal static class UnicodeProperties
{
    /// <summary>
    /// Lazy loads the embedded table once, on first use, with thread-safe initialization.
    /// </summary>
    private static readonly Lazy<Table> Tables = new(Load);

    /// <summary>Derived property Alphabetic.</summary>
    internal static bool IsAlphabetic(int codePoint) => Contains(Tables.Value.Alphabetic, codePoint);

    /// <summary>Derived property Cased.</summary>
    internal static bool IsCased(int codePoint) => Contains(Tables.Value.Cased, codePoint);

    /// <summary>Derived property Uppercase.</summary>
    internal static bool IsUppercase(int codePoint) => Contains(Tables.Value.Uppercase, codePoint);

    /// <summary>Derived property Grapheme_Extend.</summary>
    internal static bool IsGraphemeExtend(int codePoint) => Contains(Tables.Value.GraphemeExtend, codePoint);

    /// <summary>Emoji property Emoji; digits, '#' and '*' have it too.</summary>
    internal static bool IsEmoji(int codePoint) => Contains(Tables.Value.Emoji, codePoint);

    /// <summary>Whether Numeric_Type is Decimal, Digit or Numeric.</summary>
    internal static bool HasNumericType(int codePoint) => Contains(Tables.Value.Numeric, codePoint);

    /// <summary>Canonical_Combining_Class; 0 for starters and unlisted code points.</summary>
    internal static int CombiningClass(int codePoint)
    {
        var ranges = Tables.Value.CombiningClasses;
        int low = 0, high = ranges.Count - 1;
        while (low <= high)
        {
            int middle = (low + high) / 2;
            if (codePoint < ranges[middle].First)
                high = middle - 1;
            else if (codePoint > ranges[middle].Last)
                low = middle + 1;
            else
                return ranges[middle].Class;
        }
        return 0;
    }

    /// <summary>Simple_Lowercase_Mapping; a code point without one maps to itself.</summary>
    internal static int SimpleLowercase(int codePoint) =>
        Tables.Value.Lowercase.TryGetValue(codePoint, out var lower) ? lower : codePoint;

    /// <summary>Full uppercase mapping, which can be longer than one scalar (ß gives SS);
    /// a code point without one maps to itself.</summary>
    internal static string FullUppercase(int codePoint) =>
        Tables.Value.UppercaseMappings.TryGetValue(codePoint, out var upper) ? upper : char.ConvertFromUtf32(codePoint);

    /// <summary>
    /// Binary search over ascending, non-overlapping inclusive ranges.
    /// </summary>
    private static bool Contains(List<(int First, int Last)> ranges, int codePoint)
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
                return true;
        }
        return false;
    }

    private sealed class Table
    {
        internal readonly List<(int First, int Last)> Alphabetic = new(), Cased = new(), Uppercase = new(),
            GraphemeExtend = new(), Emoji = new(), Numeric = new();
        internal readonly List<(int First, int Last, int Class)> CombiningClasses = new();
        internal readonly Dictionary<int, int> Lowercase = new();
        internal readonly Dictionary<int, string> UppercaseMappings = new();
    }

    private static Table Load()
    {
        const string resource = "QuareLia.UnicodeProperties.txt";
        using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource)
            ?? throw new InvalidOperationException("The Unicode property table is not embedded.");
        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8, true);

        static int Hex(string value) => int.Parse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture);

        var table = new Table();
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            // Lines are "first..last;Property" or "first..last;Property;value"; '#' starts a
            // comment line. The table lists each property's ranges in ascending order.
            if (line.Length == 0 || line[0] == '#')
                continue;
            string[] fields = line.Split(';');
            string[] bounds = fields[0].Split("..");
            int first = Hex(bounds[0]);
            int last = bounds.Length > 1 ? Hex(bounds[1]) : first;
            switch (fields[1])
            {
                case "Alphabetic": table.Alphabetic.Add((first, last)); break;
                case "Cased": table.Cased.Add((first, last)); break;
                case "Uppercase": table.Uppercase.Add((first, last)); break;
                case "Grapheme_Extend": table.GraphemeExtend.Add((first, last)); break;
                case "Emoji": table.Emoji.Add((first, last)); break;
                case "Numeric": table.Numeric.Add((first, last)); break;
                case "ccc": table.CombiningClasses.Add((first, last, int.Parse(fields[2], CultureInfo.InvariantCulture))); break;
                case "lc": table.Lowercase[first] = Hex(fields[2]); break;
                case "uc":
                    table.UppercaseMappings[first] = string.Concat(fields[2].Split(' ').Select(item => char.ConvertFromUtf32(Hex(item))));
                    break;
            }
        }

        return table;
    }
}
