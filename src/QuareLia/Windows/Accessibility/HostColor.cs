/*
 * Holds a color as 0-to-1 red, green and blue channels plus alpha, read from a packed integer and
 * printed as hex.
 */
namespace QuareLia.Windows.Accessibility;

internal readonly record struct HostColor(double Red, double Green, double Blue, double Alpha = 1)
{
    internal double Luma => 0.2126 * Red + 0.7152 * Green + 0.0722 * Blue;

    /// <summary>
    /// Accepts only an int whose top byte is zero; red is the low byte, so 0x0000FF gives pure red.
    /// </summary>
    internal static HostColor? FromColorRef(object? value) =>
        value is int colorRef && (colorRef & unchecked((int)0xFF000000)) == 0
            ? new HostColor((colorRef & 0xFF) / 255d, (colorRef >> 8 & 0xFF) / 255d, (colorRef >> 16 & 0xFF) / 255d)
            : null;

    public override string ToString() => Alpha >= 1
        ? $"#{Byte(Red):X2}{Byte(Green):X2}{Byte(Blue):X2}"
        : $"#{Byte(Red):X2}{Byte(Green):X2}{Byte(Blue):X2}/{Alpha:0.##}";

    private static int Byte(double channel) => (int)Math.Round(Math.Clamp(channel, 0, 1) * 255);
}
