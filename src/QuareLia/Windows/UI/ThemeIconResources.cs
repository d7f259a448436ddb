/*
 * Supplies the theme-matched app icon to WPF windows and sizes the tray icon for the system DPI.
 * Follow keeps a window's Icon and its window-class icons in step with the theme until the window
 * closes.
 */
using System.Runtime.InteropServices;
using System.Windows;
using WpfApp = System.Windows.Application;

namespace QuareLia.Windows.UI;

/// <summary>Current icon assets and Windows small-icon sizing for every window.</summary>
internal static class ThemeIconResources
{
    private const int SmallIconWidth = 49; // SM_CXSMICON
    private const int GetIcon = 0x7F;
    private const nint SmallIcon = 0;
    private const nint BigIcon = 1;
    private const int ClassIcon = -14; // GCLP_HICON
    private const int ClassSmallIcon = -34; // GCLP_HICONSM

    [DllImport("user32.dll")]
    private static extern uint GetDpiForSystem();

    [DllImport("user32.dll")]
    private static extern int GetSystemMetricsForDpi(int index, uint dpi);

    [DllImport("user32.dll", EntryPoint = "SendMessageW")]
    private static extern nint SendMessage(nint window, int message, nint wParam, nint lParam);

    [DllImport("user32.dll", EntryPoint = "SetClassLongPtrW")]
    private static extern nint SetClassLongPtr(nint window, int index, nint value);

    /// <summary>
    /// Reads the small-icon metric at the system DPI, with a floor of 16 pixels.
    /// </summary>
    internal static int TrayIconSize => Math.Max(16, GetSystemMetricsForDpi(SmallIconWidth, GetDpiForSystem()));

    internal static void Follow(Window window, WindowsTheme theme)
    {
        void Apply(object? sender, EventArgs e)
        {
            window.Icon = CreateAppIcon(theme.IsDark);
            SetClassIcon(window);
        }
        // Runs at once, but SetClassIcon skips a window whose handle does not exist yet, so
        // SourceInitialized repeats that step once the handle is created.
        Apply(null, EventArgs.Empty);
        window.SourceInitialized += (_, _) => SetClassIcon(window);
        theme.Changed += Apply;
        // Unsubscribing on close keeps the theme event from holding the window and touching it
        // after it is gone.
        window.Closed += (_, _) => theme.Changed -= Apply;
    }

    private static void SetClassIcon(Window window)
    {
        var handle = new System.Windows.Interop.WindowInteropHelper(window).Handle;
        if (handle == 0) return;
        // Copies the handles that SendMessage returns for GetIcon with BigIcon and SmallIcon into
        // the class icon slots.
        SetClassLongPtr(handle, ClassIcon, SendMessage(handle, GetIcon, BigIcon, 0));
        SetClassLongPtr(handle, ClassSmallIcon, SendMessage(handle, GetIcon, SmallIcon, 0));
    }

    internal static string AppIconFile(bool isDark) =>
        isDark ? @"Assets\AppIcon.Dark.ico" : @"Assets\AppIcon.Light.ico";

    internal static System.Windows.Media.Imaging.BitmapFrame CreateAppIcon(bool isDark)
    {
        // Backslashes become slashes to turn the asset path into a pack URI.
        using var stream = WpfApp.GetResourceStream(
            new Uri("/QuareLia;component/" + AppIconFile(isDark).Replace('\\', '/'), UriKind.Relative)).Stream;
        // OnLoad decodes the image now, because the stream is disposed when this method returns.
        return System.Windows.Media.Imaging.BitmapFrame.Create(
            stream,
            System.Windows.Media.Imaging.BitmapCreateOptions.None,
            System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
    }
}
