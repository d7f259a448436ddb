using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace QuareLia.Windows.UI;

/// <summary>The emoji image child of <see cref="ColorEmojiInline"/>: an
/// <see cref="Image"/> with no automation peer; the host block's automation name covers
/// the emoji.</summary>
internal sealed class EmojiImage : System.Windows.Controls.Image
{
    /// <summary>
    /// Returning null keeps screen readers from announcing the image on top of the host's
    /// automation name.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() => null!;
}
