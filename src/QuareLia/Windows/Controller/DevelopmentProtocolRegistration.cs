using System.Security;
using Microsoft.Win32;

namespace QuareLia.Windows.Controller;

/// <summary>
/// Points the app's URL scheme (<see cref="AppURLScheme.Current"/>) under HKCU at the running
/// executable, so the browser's <c>quarelia://auth?…</c> and <c>quarelia://billing-complete</c>
/// hand-backs reach this build.
/// </summary>
internal static class DevelopmentProtocolRegistration
{
    internal static void Register()
    {
        if (Environment.ProcessPath is not { } executable) return;
        try
        {
            using var scheme = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + AppURLScheme.Current);
            scheme.SetValue("", "URL:QuareLia");
            scheme.SetValue("URL Protocol", "");
            using var command = scheme.CreateSubKey(@"shell\open\command");
            command.SetValue("", $"\"{executable}\" \"%1\"");
            DevelopmentDiagnostics.NoticeLine("protocol registered for " + AppURLScheme.Current);
        }
        catch (Exception error) when (error is SecurityException or UnauthorizedAccessException or IOException)
        {
            DevelopmentDiagnostics.ErrorLine("protocol not registered: " + error.GetType().Name);
        }
    }
}
