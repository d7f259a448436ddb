/*
 * Reads text colors at the caret of an IIa2Text tree from its attribute strings. Read descends
 * through embedded objects at the caret, checks the node's text against the caller's, picks
 * characters with HostTextColorSample.Offsets, and Parse turns "key:value;" attributes into
 * HostTextColors.
 */
using System.Globalization;
using System.Text;

namespace QuareLia.Windows.Accessibility;

internal static class Ia2TextColors
{
    private const char EmbeddedObject = '\uFFFC';
    private const int MaximumDepth = 8;

    internal static HostTextColors? Read(IIa2Text focused, string textBeforeCaret)
    {
        var node = focused;
        for (var depth = 0; depth < MaximumDepth; depth++)
        {
            var text = node.Text;
            var caret = node.CaretOffset;
            if (caret < 0 || caret > text.Length) return null;
            // An embedded object at the caret that resolves to a child moves the walk into that
            // child.
            if (caret < text.Length && text[caret] == EmbeddedObject &&
                node.Child(caret) is { } child)
            {
                node = child;
                continue;
            }
            // The node's text up to the caret must be a suffix of textBeforeCaret; a mismatch
            // gives null.
            if (!textBeforeCaret.EndsWith(text[..caret], StringComparison.Ordinal)) return null;
            // Length 0 puts Offsets in caret mode: the visible character before the caret, with
            // the first visible one as fallback.
            if (HostTextColorSample.Offsets(text, caret, 0) is not var (before, after)) return null;
            var colors = Parse(node.Attributes(before));
            if (colors?.Foreground is null && after != before) colors = Parse(node.Attributes(after));
            return colors;
        }
        return null;
    }

    internal static HostTextColors? Parse(string? attributes)
    {
        if (attributes is null) return null;
        var map = Pairs(attributes);
        map.TryGetValue("color", out var foreground);
        map.TryGetValue("background-color", out var background);
        map.TryGetValue("invisible", out var invisible);
        return HostTextColors.Read(Color(foreground), Color(background),
            string.Equals(invisible, "true", StringComparison.OrdinalIgnoreCase));
    }

    private static Dictionary<string, string> Pairs(string attributes)
    {
        Dictionary<string, string> map = new(StringComparer.OrdinalIgnoreCase);
        var key = new StringBuilder();
        var value = new StringBuilder();
        var separated = false;
        for (var index = 0; index < attributes.Length; index++)
        {
            var character = attributes[index];
            // A backslash adds the next character literally, so an escaped ':' or ';' stays in the
            // key or value.
            if (character == '\\' && index + 1 < attributes.Length)
            {
                (separated ? value : key).Append(attributes[++index]);
                continue;
            }
            // Only the first ':' splits, so later colons stay in the value.
            if (character == ':' && !separated) { separated = true; continue; }
            if (character == ';')
            {
                // Keys and values are trimmed, empty keys are dropped, and a repeated key keeps
                // its last value.
                if (key.Length > 0) map[key.ToString().Trim()] = value.ToString().Trim();
                key.Clear();
                value.Clear();
                separated = false;
                continue;
            }
            (separated ? value : key).Append(character);
        }
        // Adds the last pair when the string does not end with ';'.
        if (key.Length > 0) map[key.ToString().Trim()] = value.ToString().Trim();
        return map;
    }

    private static HostColor? Color(string? value)
    {
        if (value is null) return null;
        var open = value.IndexOf('(');
        if (open < 0 || !value.EndsWith(')')) return null;
        var model = value[..open].Trim().ToLowerInvariant();
        var parts = value[(open + 1)..^1].Split(',');
        // Accepts only rgb with 3 parts or rgba with 4; hex, names and other models give null.
        if (model is not ("rgb" or "rgba") || parts.Length != (model == "rgb" ? 3 : 4)) return null;
        double[] channels = new double[parts.Length];
        for (var index = 0; index < parts.Length; index++)
            if (!double.TryParse(parts[index].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out channels[index]))
                return null;
        if (Array.Exists(channels[..3], static channel => channel is < 0 or > 255)) return null;
        var alpha = parts.Length == 4 ? channels[3] : 1;
        if (alpha is < 0 or > 1) return null;
        // E.g. "rgb(255, 0, 51)" gives channels 1, 0, 0.2 with alpha 1.
        return new HostColor(channels[0] / 255, channels[1] / 255, channels[2] / 255, alpha);
    }
}
