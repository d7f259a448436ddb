using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.System.Com;

namespace Windows.Win32;

/// <summary>ole32.dll functions callers use.</summary>
internal static partial class PInvoke
{
    /// <summary>Creates the class's object and returns it as <typeparamref name="T"/>, whose GUID is the interface asked for.</summary>
    internal static HRESULT CoCreateInstance<T>(in global::System.Guid rclsid, object? pUnkOuter, CLSCTX dwClsContext, out T ppv)
        where T : class
    {
        global::System.Guid riid = typeof(T).GUID;
        HRESULT hr = CoCreateInstance(in rclsid, pUnkOuter, dwClsContext, in riid, out object result);
        ppv = (T)result;
        return hr;
    }

    [DllImport("OLE32.dll", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern HRESULT CoCreateInstance(in global::System.Guid rclsid, [MarshalAs(UnmanagedType.IUnknown)] object? pUnkOuter, CLSCTX dwClsContext, in global::System.Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppv);
}
