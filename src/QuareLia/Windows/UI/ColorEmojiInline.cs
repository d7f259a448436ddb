using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace QuareLia.Windows.UI;

/// <summary>One colour-emoji cluster shown as an image inline, sized and positioned from its
/// <see cref="DrawnEmoji"/>.</summary>
internal sealed class ColorEmojiInline : InlineUIContainer
{
    /// <summary>The emoji cluster this inline draws (the text it stands for).</summary>
    internal string Text { get; }

    internal ColorEmojiInline(string text, DrawnEmoji drawn)
    {
        Text = text;
        var image = new EmojiImage
        {
            Source = drawn.Bitmap, Width = drawn.Width, Height = drawn.Height, Margin = drawn.Margin,
            Stretch = Stretch.Fill, UseLayoutRounding = true
        };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
        // The baseline offset with Baseline alignment lets the image sit on the text baseline
        // instead of resting its bottom edge there.
        TextBlock.SetBaselineOffset(image, drawn.Baseline);
        Child = image;
        BaselineAlignment = BaselineAlignment.Baseline;
    }

    /// <summary>The x position of the image's leading or trailing edge, margin included, in the
    /// host block's coordinates; null while the image is not arranged inside the host.</summary>
    internal double? Edge(TextBlock host, bool trailing)
    {
        var image = (EmojiImage)Child;
        // Before arrange, or once detached from this host, TranslatePoint has no meaningful
        // result.
        if (!image.IsArrangeValid || !image.IsDescendantOf(host))
            return null;
        // The leading edge is the left margin's start, measured from the image origin; the
        // trailing edge is past the width plus right margin.
        var x = trailing ? image.Width + image.Margin.Right : -image.Margin.Left;
        return image.TranslatePoint(new System.Windows.Point(x, 0), host).X;
    }
}
