namespace QuareLia.Windows.Memory;

/// <summary>
/// The placeholders one contact mask hands out: a text keeps the <c>[LABEL_n]</c> it already has,
/// and a new text takes the first number of its label not yet in <see cref="combined"/>.
/// </summary>
internal sealed class MaskState
{
    internal Dictionary<string, string> combined = new(StringComparer.Ordinal);

    internal string Mask(string text, string label)
    {
        var prefix = "[" + label + "_";
        foreach (var (token, value) in combined)
            if (value == text && token.StartsWith(prefix, StringComparison.Ordinal))
                return token;
        var n = 1;
        while (combined.ContainsKey($"{prefix}{n}]")) n++;
        combined[$"{prefix}{n}]"] = text;
        return $"{prefix}{n}]";
    }
}
