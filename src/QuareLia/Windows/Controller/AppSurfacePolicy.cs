using QuareLia.Windows.Accessibility;

namespace QuareLia.Windows.Controller;

/// <summary>
/// Which surfaces the assistant works on: every application outside a browser; in a browser, a
/// page <see cref="AppAllowlist.IsAllowedInBrowser"/> admits (a listed document or mail host, a
/// host a context provider reads, or a service named in the title), or one whose focused field a
/// provider serves.
/// </summary>
internal static class AppSurfacePolicy
{
    internal static bool IsSupported(AppIdentity application, AccessibilityFieldSignals signals)
        => signals.ServedFieldHost is not null || AppAllowlist.IsAllowedInBrowser(application);
}
