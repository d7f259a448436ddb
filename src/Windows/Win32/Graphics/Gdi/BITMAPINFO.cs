namespace Windows.Win32.Graphics.Gdi;

internal partial struct BITMAPINFO
{
    internal BITMAPINFOHEADER bmiHeader;

    /// <summary>The first entry of the colour table that follows the header.</summary>
    internal RGBQUAD bmiColors;
}
