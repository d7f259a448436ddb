namespace Windows.Win32.Graphics.Dxgi.Common;

/// <summary>Pixel formats (dxgiformat.h); only the values the code uses.</summary>
internal enum DXGI_FORMAT : uint
{
    DXGI_FORMAT_UNKNOWN = 0,
    DXGI_FORMAT_B8G8R8A8_UNORM = 87,
}
