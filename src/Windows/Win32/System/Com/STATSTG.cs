using Windows.Win32.Foundation;

namespace Windows.Win32.System.Com;

internal partial struct STATSTG
{
    internal PWSTR pwcsName;

    internal uint type;

    internal ulong cbSize;

    internal global::System.Runtime.InteropServices.ComTypes.FILETIME mtime;

    internal global::System.Runtime.InteropServices.ComTypes.FILETIME ctime;

    internal global::System.Runtime.InteropServices.ComTypes.FILETIME atime;

    internal uint grfMode;

    internal uint grfLocksSupported;

    internal global::System.Guid clsid;

    internal uint grfStateBits;

    internal uint reserved;
}
