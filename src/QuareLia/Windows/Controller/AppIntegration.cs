using System.Security;
using Microsoft.Win32;

namespace QuareLia.Windows.Controller;

/// <summary>
/// The app's place in Windows sign-in: the HKCU Run value that starts it, and the
/// StartupApproved value through which Task Manager turns that off and on.
/// </summary>
internal static class AppIntegration
{
    /// <summary>StartupApproved data of an enabled item; an odd first byte marks it disabled.</summary>
    private static readonly byte[] EnabledState = [0x02, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0, 0];

    /// <summary>The registry keys (under HKCU) and the value name one scheme's item uses.</summary>
    internal sealed record RegistryTargets(string RunKeyPath, string StartupApprovedKeyPath, string ValueName)
    {
        internal static RegistryTargets ForScheme(string scheme) => new(
            @"Software\Microsoft\Windows\CurrentVersion\Run",
            @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run",
            string.Equals(scheme, AppURLScheme.Base, StringComparison.OrdinalIgnoreCase)
                ? "QuareLia"
                : "QuareLia-" + scheme);
    }

    /// <summary>
    /// What sign-in starts: the installer's launcher at the install root, which always runs the
    /// current build; the running executable when the app is not installed.
    /// </summary>
    internal static string LauncherPath => InstallLayout.Current.Root is { } root
        ? Path.Combine(root, InstallLayout.ExecutableName)
        : InstallLayout.Current.Executable;

    /// <summary>Whether Windows starts the app at sign-in: the Run value is there and Task
    /// Manager has not disabled it.</summary>
    internal static bool LaunchesAtLogin()
    {
        var targets = RegistryTargets.ForScheme(AppURLScheme.Current);
        try
        {
            using var run = Registry.CurrentUser.OpenSubKey(targets.RunKeyPath);
            using var approved = Registry.CurrentUser.OpenSubKey(targets.StartupApprovedKeyPath);
            return run?.GetValue(targets.ValueName) is string { Length: > 0 }
                && (approved?.GetValue(targets.ValueName) is not byte[] { Length: > 0 } state || (state[0] & 1) == 0);
        }
        catch (Exception error) when (error is SecurityException or UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }

    /// <summary>Writes or removes the Run value, and marks the item enabled or removes its
    /// StartupApproved value with it.</summary>
    internal static void ApplyLaunchAtLogin(bool enabled)
    {
        var targets = RegistryTargets.ForScheme(AppURLScheme.Current);
        try
        {
            using var run = Registry.CurrentUser.CreateSubKey(targets.RunKeyPath);
            using var approved = Registry.CurrentUser.CreateSubKey(targets.StartupApprovedKeyPath);
            if (enabled)
            {
                run.SetValue(targets.ValueName, $"\"{LauncherPath}\"");
                approved.SetValue(targets.ValueName, EnabledState, RegistryValueKind.Binary);
            }
            else
            {
                run.DeleteValue(targets.ValueName, throwOnMissingValue: false);
                approved.DeleteValue(targets.ValueName, throwOnMissingValue: false);
            }
        }
        catch (Exception error) when (error is SecurityException or UnauthorizedAccessException or IOException)
        {
            DevelopmentDiagnostics.ErrorLine("launch at login not changed: " + error.GetType().Name);
        }
    }
}
