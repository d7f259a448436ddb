namespace Windows.Win32.Graphics.Gdi;

internal enum DIB_USAGE : uint
{
    DIB_RGB_COLORS = 0,
}
