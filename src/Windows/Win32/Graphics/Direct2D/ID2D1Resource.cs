using System.Runtime.InteropServices;

namespace Windows.Win32.Graphics.Direct2D;

/// <summary>
/// The base of every Direct2D resource. Derived interfaces repeat its slot first so that their own
/// members land in the right vtable slots.
/// </summary>
[ComImport]
[Guid("2CD90691-12E2-11DC-9FED-001143A055F9")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface ID2D1Resource
{
    [PreserveSig]
    void GetFactory(out ID2D1Factory factory);
}

/// <summary>A device-dependent bitmap; no method is called on it.</summary>
[ComImport]
[Guid("A2296057-EA42-4099-983B-539FB6505426")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface ID2D1Bitmap
{
}
