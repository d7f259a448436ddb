using System.Globalization;
using System.Text.RegularExpressions;
using QuareLia.Windows.Accessibility;

namespace QuareLia.Windows.Controller;

/// <summary>
/// The text colours of a canvas document, read from the HTML flavour of a copy of its selection.
/// They count as verified only when the copy carries text and every styled text run in it names
/// the same foreground and background.
/// </summary>
internal static partial class VerifiedSourceColors
{
    internal static HostTextColors? FromCopy(string? plain, string? html)
    {
        if (string.IsNullOrWhiteSpace(plain) || string.IsNullOrEmpty(html))
            return null;
        HostTextColors? found = null;
        foreach (Match run in StyledRun().Matches(html))
        {
            // Runs holding only markup or white space say nothing about the text's colours.
            if (string.IsNullOrWhiteSpace(WebUtilityText(run.Groups["text"].Value)))
                continue;
            var style = run.Groups["style"].Value;
            var colors = new HostTextColors(Color(Property(style, "color")), Color(Property(style, "background-color")));
            if (colors.Foreground is null)
                return null;
            if (found is not null && found != colors)
                return null;
            found = colors;
        }
        return found;
    }

    private static string WebUtilityText(string text) =>
        System.Net.WebUtility.HtmlDecode(Tag().Replace(text, ""));

    private static string? Property(string style, string name)
    {
        foreach (var declaration in style.Split(';'))
        {
            var colon = declaration.IndexOf(':');
            if (colon > 0 && declaration[..colon].Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
                return declaration[(colon + 1)..].Trim();
        }
        return null;
    }

    /// <summary>#rgb, #rrggbb, rgb() and rgba(); "transparent" and anything else read as none.</summary>
    private static HostColor? Color(string? value)
    {
        if (value is null)
            return null;
        if (value.StartsWith('#'))
        {
            var hex = value[1..];
            if (hex.Length == 3)
                hex = string.Concat(hex.Select(digit => new string(digit, 2)));
            return hex.Length == 6 && int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb)
                ? new HostColor((rgb >> 16 & 0xFF) / 255d, (rgb >> 8 & 0xFF) / 255d, (rgb & 0xFF) / 255d)
                : null;
        }
        return Ia2TextColors.Parse("color:" + value)?.Foreground;
    }

    [GeneratedRegex("<span[^>]*\\bstyle\\s*=\\s*\"(?<style>[^\"]*)\"[^>]*>(?<text>.*?)</span>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex StyledRun();

    [GeneratedRegex("<[^>]*>")]
    private static partial Regex Tag();
}
