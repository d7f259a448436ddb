using System.Windows;
using System.Windows.Media;

namespace QuareLia.Windows.UI;

/// <summary>
/// The candidate panel's colors and type scale as pure decisions, so the contrast rule is verifiable without
/// realizing the panel's window and touching a desktop host.
/// </summary>
internal static class CandidatePopupVisualPolicy
{
    /// <summary>Type sizes at the panel's design scale.</summary>
    internal const double CandidateFontSize = 13.0;
    internal const double ActionFontSize = 10.5;
    internal const double CustomInputFontSize = 12.0;
    internal const double VariantTagFontSize = 11.0;
    internal const double VariantTagHorizontalPadding = 5.0;
    internal const double VariantTagVerticalPadding = 1.5;
    private const double VariantTagFillOpacity = 0.15;
    internal const double VariantTagGap = 5.0;
    internal const double VariantRowGap = 6.0;
    internal const double VariantVerticalPadding = 5.0;

    /// <summary>
    /// The panel's font: the system message font.
    /// </summary>
    internal static FontFamily SystemFontFamily => SystemFonts.MessageFontFamily;

    /// <summary>The brand green.</summary>
    internal static Color BrandGreen => Argb(255, 144, 191, 0);

    /// <summary>Green at 15%: the variant tag's plate.</summary>
    internal static Color VariantTagFill =>
        Argb((byte)Math.Round(0xFF * VariantTagFillOpacity), BrandGreen.R, BrandGreen.G, BrandGreen.B);

    /// <summary>
    /// Whether the capture swatch behind the panel reads as dark. A host saying nothing about itself holds the
    /// panel to the system theme.
    /// </summary>
    internal static bool HostIsDark(bool captureShowsHost, double? medianLuminance, bool systemIsDark) =>
        captureShowsHost && medianLuminance is { } luminance
            ? HostThemeReading.ForSurface(luminance) switch
            {
                HostThemePreference.Light => false,
                HostThemePreference.Dark => true,
                _ => systemIsDark,
            }
            : systemIsDark;

    /// <summary>
    /// Whether a capture containing this window shows the host's own surface behind the panel: only when the
    /// window has no display affinity.
    /// </summary>
    internal static bool CaptureShowsHost(uint displayAffinity) => displayAffinity is 0;

    /// <summary>
    /// The colors for a panel over a dark or light host under the current contrast and transparency preferences.
    /// </summary>
    internal static CandidatePopupPalette Resolve(bool isDark, bool increaseContrast, bool reduceTransparency = false)
    {
        // Either preference makes the background fully opaque instead of slightly translucent.
        var lift = increaseContrast || reduceTransparency;
        var ink = isDark ? (byte)0xFF : (byte)0x00;
        // Ink is white on dark hosts and black on light ones; only its alpha varies between
        // entries.
        var active = increaseContrast ? (byte)0xFF : (byte)0xD9; // 0.85
        var mark = increaseContrast ? (byte)0x73 : (byte)0x38;
        var text = Argb(active, ink, ink, ink);

        // Under increased contrast, the secondary text entries collapse to the full-strength text
        // color. The divider, mark and last numeric entry do not.
        return new CandidatePopupPalette(
            text,
            increaseContrast ? text : Argb(0x66, ink, ink, ink), // 0.4
            increaseContrast ? text : Argb(isDark ? (byte)0x8C : (byte)0x80, ink, ink, ink), // 0.55 on dark, 0.5 on light
            increaseContrast ? text : Argb(0xB8, ink, ink, ink),
            lift
                ? isDark ? Argb(0xFF, 31, 32, 35) : Argb(0xFF, 251, 251, 249)
                : isDark ? Argb(0xF5, 31, 32, 35) : Argb(0xF7, 251, 251, 249),
            isDark ? Argb(0xD9, 0x59, 0x59, 0x59) : Argb(0x66, 0xB3, 0xB3, 0xB3),
            Argb(mark, ink, ink, ink),
            Argb(isDark ? (byte)0x25 : (byte)0x20, ink, ink, ink),
            Argb(0x33, ink, ink, ink), // 0.2
            Argb(0x80, ink, ink, ink), // 0.5
            increaseContrast ? text : Argb(isDark ? (byte)0x80 : (byte)0x73, ink, ink, ink),
            isDark ? Argb(0xFF, 31, 32, 35) : Argb(0xFF, 251, 251, 249),
            Argb(0x40, ink, ink, ink), // 0.25
            Argb(isDark ? (byte)0xFF : (byte)0xE6, ink, ink, ink), // 1 on dark, 0.9 on light
            isDark ? 1.2 : 0.8);
    }

    private static Color Argb(byte alpha, byte red, byte green, byte blue) => Color.FromArgb(alpha, red, green, blue);
}
