namespace Windows.Win32.Graphics.Gdi;

internal partial struct RGBQUAD
{
    internal byte rgbBlue;

    internal byte rgbGreen;

    internal byte rgbRed;

    internal byte rgbReserved;
}
