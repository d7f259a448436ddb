namespace Windows.Win32.Graphics.Gdi;

internal enum ROP_CODE : uint
{
    SRCCOPY = 0x00CC0020,
    CAPTUREBLT = 0x40000000,
}
