using System.Runtime.InteropServices;
using System.Text;
using Windows.Win32.Foundation;

namespace QuareLia.Windows.UI;

/// <summary>Facts about other windows, read from the system at the moment of asking.</summary>
internal static class SystemMoments
{
    [DllImport("user32.dll", EntryPoint = "GetClassNameW", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint window, StringBuilder name, int capacity);

    /// <summary>The window's class name, or "" when it can't be read.</summary>
    internal static string ClassName(HWND window)
    {
        // 256 is the longest class name Windows allows.
        var name = new StringBuilder(256);
        return GetClassName(window, name, name.Capacity) > 0 ? name.ToString() : "";
    }
}
