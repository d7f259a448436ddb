using Microsoft.Win32;

namespace QuareLia.Windows.UI;

/// <summary>Windows' current light/dark personalization setting.</summary>
internal sealed class WindowsTheme : IDisposable
{
    private const string PersonalizeKey = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    internal WindowsTheme()
    {
        IsDark = ReadIsDark();
        AppsAreDark = ReadAppsAreDark();
        // A static system event keeps this instance alive until Dispose unsubscribes.
        SystemEvents.UserPreferenceChanged += UserPreferenceChanged;
    }

    internal bool IsDark { get; private set; }

    internal event EventHandler? Changed;

    /// <summary>The light/dark choice for apps (<c>AppsUseLightTheme</c>), refreshed whenever
    /// <c>SystemEvents.UserPreferenceChanged</c> is raised.</summary>
    internal bool AppsAreDark { get; private set; }

    internal event EventHandler? AppModeChanged;

    private void UserPreferenceChanged(object? sender, UserPreferenceChangedEventArgs e)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // Raised on a system thread; listeners touch WPF objects, so the refresh is moved to the
        // UI thread when one exists.
        if (dispatcher is null || dispatcher.CheckAccess()) Refresh();
        else dispatcher.BeginInvoke((Action)Refresh);
    }

    private void Refresh()
    {
        var isDark = ReadIsDark();
        var appsAreDark = ReadAppsAreDark();
        // The app setting is checked and announced independently of the system one, so either can
        // change alone.
        if (appsAreDark != AppsAreDark)
        {
            AppsAreDark = appsAreDark;
            AppModeChanged?.Invoke(this, EventArgs.Empty);
        }
        if (isDark == IsDark) return;
        IsDark = isDark;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private static bool ReadAppsAreDark() => Registry.GetValue(PersonalizeKey, "AppsUseLightTheme", 1) is int appsUseLightTheme
        && appsUseLightTheme == 0;

    private static bool ReadIsDark()
    {
        var systemUsesLight = Registry.GetValue(PersonalizeKey, "SystemUsesLightTheme", null);
        // Falls back to the app setting only when the system value is missing or not a DWORD.
        if (systemUsesLight is int lightTheme) return lightTheme == 0;

        var appsUseLight = Registry.GetValue(PersonalizeKey, "AppsUseLightTheme", 1);
        return appsUseLight is int lightTheme2 && lightTheme2 == 0;
    }

    /// <summary>True when Windows' "Show transparency effects" setting (<c>EnableTransparency</c>) is off.</summary>
    internal static bool ReduceTransparency()
    {
        return Registry.GetValue(PersonalizeKey, "EnableTransparency", 1) is int enabled && enabled == 0;
    }

    /// <summary>The user's light/dark choice for apps - not the system-UI setting (<see cref="IsDark"/> reads
    /// that), so a dark taskbar does not imply dark app text, nor light app text a light taskbar.</summary>
    internal static bool AppsUseDarkTheme() =>
        Registry.GetValue(PersonalizeKey, "AppsUseLightTheme", 1) is int apps && apps == 0;

    public void Dispose() => SystemEvents.UserPreferenceChanged -= UserPreferenceChanged;
}
