using System.Runtime.InteropServices;

namespace Windows.Win32.Graphics.Dxgi;

/// <summary>
/// A DXGI surface, handed to ID2D1Factory.CreateDxgiSurfaceRenderTarget. No method is called on it,
/// so no vtable slot is declared.
/// </summary>
[ComImport]
[Guid("CAFCB56C-6AC3-4889-BF47-9E23BBD260EC")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IDXGISurface
{
}
