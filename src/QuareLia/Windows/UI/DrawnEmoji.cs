using System.Windows;
using System.Windows.Media.Imaging;

namespace QuareLia.Windows.UI;

/// <summary>A pre-rasterised colour-emoji cluster: its bitmap, size in DIPs, margin and
/// baseline offset (see <see cref="ColorEmojiInline"/>).</summary>
internal sealed record DrawnEmoji(BitmapSource Bitmap, double Width, double Height,
    Thickness Margin, double Baseline);
