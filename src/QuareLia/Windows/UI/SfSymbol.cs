using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace QuareLia.Windows.UI;

/// <summary>
/// A named symbol, "name@size-weight" (for example "xmark@13-medium"), drawn from the system's
/// Segoe MDL2 Assets glyph that stands for that name. The size is the glyph's em size in DIPs; the
/// symbol font has one weight, so the weight is read and not drawn.
/// </summary>
public sealed class SfSymbol : FrameworkElement
{
    public static readonly DependencyProperty SymbolProperty = DependencyProperty.Register(
        nameof(Symbol), typeof(string), typeof(SfSymbol),
        new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsRender));
    public string Symbol { get => (string)GetValue(SymbolProperty); set => SetValue(SymbolProperty, value); }

    public static readonly DependencyProperty ForegroundProperty = DependencyProperty.Register(
        nameof(Foreground), typeof(Brush), typeof(SfSymbol), new FrameworkPropertyMetadata(Brushes.Black, FrameworkPropertyMetadataOptions.AffectsRender));
    public Brush Foreground { get => (Brush)GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }

    private static readonly Typeface SymbolFont = new("Segoe MDL2 Assets");

    /// <summary>The MDL2 code point for each symbol name; a mirrored glyph is flipped left to right.</summary>
    private static readonly Dictionary<string, (char Glyph, bool Mirrored)> Glyphs = new(StringComparer.Ordinal)
    {
        ["sparkles"] = ('\uE734', false),                         // FavoriteStar
        ["arrow.triangle.2.circlepath"] = ('\uE895', false),      // Sync
        ["text.cursor"] = ('\uE933', false),                      // IBeam
        ["checkmark.circle"] = ('\uE930', false),                 // Completed
        ["text.bubble"] = ('\uE8BD', false),                      // Message
        ["square.stack"] = ('\uE8C8', false),                     // Copy
        ["xmark"] = ('\uE711', false),                            // Cancel
        ["arrow.down.right.and.arrow.up.left"] = ('\uE73F', false), // BackToWindow
        ["wand.and.stars"] = ('\uE771', false),                   // Personalize
        ["briefcase"] = ('\uE821', false),                        // Work
        ["face.smiling"] = ('\uE76E', false),                     // Emoji2
        ["slider.horizontal.3"] = ('\uE9E9', false),              // Equalizer
        ["exclamationmark.circle"] = ('\uE783', false),           // Error
        ["arrow.right.to.line"] = ('\uE7FD', false),              // HorizontalTabKey
        ["delete.left"] = ('\uE750', false),                      // BackSpaceQWERTY
        ["delete.right"] = ('\uE750', true),                      // BackSpaceQWERTY, mirrored
        ["return"] = ('\uE751', false),                           // ReturnKey
        ["shift"] = ('\uE752', false),                            // UpArrowShiftKey
    };

    private FormattedText? Glyph()
    {
        var spec = Symbol ?? "";
        var at = spec.IndexOf('@');
        var name = at < 0 ? spec : spec[..at];
        if (!Glyphs.TryGetValue(name, out var glyph)) return null;
        // The size runs from the '@' to the '-' before the weight; without one, 13.
        var size = 13.0;
        if (at >= 0)
        {
            var dash = spec.IndexOf('-', at);
            var text = dash < 0 ? spec[(at + 1)..] : spec[(at + 1)..dash];
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) && parsed > 0) size = parsed;
        }
        return new FormattedText(glyph.Glyph.ToString(), CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            SymbolFont, size, Foreground, VisualTreeHelper.GetDpi(this).PixelsPerDip);
    }

    private bool Mirrored()
    {
        var spec = Symbol ?? "";
        var at = spec.IndexOf('@');
        return Glyphs.TryGetValue(at < 0 ? spec : spec[..at], out var glyph) && glyph.Mirrored;
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // An unknown name takes no room.
        return Glyph() is { } text ? new Size(text.WidthIncludingTrailingWhitespace, text.Height) : new Size(0, 0);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        if (Glyph() is not { } text) return;
        // Centred in whatever room the layout gave, so a fixed Width and Height frame the glyph.
        var x = (ActualWidth - text.WidthIncludingTrailingWhitespace) / 2;
        var y = (ActualHeight - text.Height) / 2;
        var mirrored = Mirrored();
        if (mirrored) drawingContext.PushTransform(new ScaleTransform(-1, 1, ActualWidth / 2, 0));
        drawingContext.DrawText(text, new Point(x, y));
        if (mirrored) drawingContext.Pop();
    }
}
