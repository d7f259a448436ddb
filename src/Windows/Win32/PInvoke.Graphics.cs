using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Direct2D;
using Windows.Win32.Graphics.DirectWrite;

namespace Windows.Win32;

/// <summary>The Direct2D, DirectWrite and WIC entry points and constants.</summary>
internal static partial class PInvoke
{
    /// <summary>The WIC imaging factory coclass (wincodec.h), for CoCreateInstance.</summary>
    internal static readonly Guid CLSID_WICImagingFactory = new(0xCACAF262, 0x9370, 0x4615, 0xA1, 0x3B, 0x9F, 0x55, 0x39, 0xDA, 0x4C, 0x0A);

    /// <summary>32-bit BGRA with premultiplied alpha (wincodec.h), the format Direct2D draws into.</summary>
    internal static readonly Guid GUID_WICPixelFormat32bppPBGRA = new(0x6FDDC324, 0x4E03, 0x4BFE, 0xB1, 0x85, 0x3D, 0x77, 0x76, 0x8D, 0xC9, 0x10);

    [DllImport("d2d1.dll", ExactSpelling = true)]
    private static extern unsafe HRESULT D2D1CreateFactory(D2D1_FACTORY_TYPE factoryType, in Guid riid, D2D1_FACTORY_OPTIONS* pFactoryOptions, [MarshalAs(UnmanagedType.IUnknown)] out object ppIFactory);

    /// <summary>
    /// Creates a Direct2D factory of the interface riid names; null options take the defaults.
    /// </summary>
    internal static unsafe HRESULT D2D1CreateFactory(D2D1_FACTORY_TYPE factoryType, in Guid riid, D2D1_FACTORY_OPTIONS? pFactoryOptions, out object ppIFactory)
    {
        var options = pFactoryOptions.GetValueOrDefault();
        return D2D1CreateFactory(factoryType, riid, pFactoryOptions.HasValue ? &options : null, out ppIFactory);
    }

    [DllImport("DWrite.dll", ExactSpelling = true)]
    private static extern HRESULT DWriteCreateFactory(DWRITE_FACTORY_TYPE factoryType, in Guid iid, [MarshalAs(UnmanagedType.IUnknown)] out object factory);

    /// <summary>
    /// Creates a DirectWrite factory of the interface type T. A shared factory is one per process
    /// and caches font data across users.
    /// </summary>
    internal static HRESULT DWriteCreateFactory<T>(DWRITE_FACTORY_TYPE factoryType, out T factory)
        where T : class
    {
        var hr = DWriteCreateFactory(factoryType, typeof(T).GUID, out object unknown);
        factory = (T)unknown;
        return hr;
    }
}
