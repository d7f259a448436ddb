using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace QuareLia.Windows.UI;

/// <summary>
/// Text in the brand font and ink, with optional tracking: extra space after each character, in DIPs.
/// </summary>
public class BrandTextBlock : TextBlock
{
    public static readonly DependencyProperty TrackingProperty = DependencyProperty.Register(
        nameof(Tracking), typeof(double), typeof(BrandTextBlock),
        new FrameworkPropertyMetadata(0.0, (element, _) => ((BrandTextBlock)element).ApplyTracking()));

    static BrandTextBlock()
    {
        // The tracking follows the text, so a new text is spaced again.
        TextProperty.OverrideMetadata(typeof(BrandTextBlock),
            new FrameworkPropertyMetadata(string.Empty, (element, _) => ((BrandTextBlock)element).ApplyTracking()));
    }

    public BrandTextBlock()
    {
        // Local values set by a caller or in XAML win over these resource references.
        SetResourceReference(FontFamilyProperty, "BrandFont");
        SetResourceReference(ForegroundProperty, "BrandInkBrush");
    }

    public double Tracking
    {
        get => (double)GetValue(TrackingProperty);
        set => SetValue(TrackingProperty, value);
    }

    private void ApplyTracking()
    {
        // Each character after the first moves right by the tracking of those before it; the
        // padding gives the layout the width the moved characters take.
        TextEffects = null;
        var length = Text.Length;
        if (Tracking == 0 || length < 2)
        {
            ClearValue(PaddingProperty);
            return;
        }
        var effects = new TextEffectCollection();
        for (var i = 1; i < length; i++)
        {
            effects.Add(new TextEffect { PositionStart = i, PositionCount = 1, Transform = new TranslateTransform(i * Tracking, 0) });
        }
        TextEffects = effects;
        Padding = new Thickness(0, 0, (length - 1) * Tracking, 0);
    }
}
