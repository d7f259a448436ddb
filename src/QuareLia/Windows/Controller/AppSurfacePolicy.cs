using QuareLia.Windows.Accessibility;

namespace QuareLia.Windows.Controller;

/// <summary>Whether the assistant works on the surface in front of the user.</summary>
internal static class AppSurfacePolicy
{
    /// <summary>
    /// An allowlisted app; in a browser, also a page the allowlist accepts by host, path or title,
    /// or one whose focused field a provider serves.
    /// </summary>
    internal static bool IsSupported(AppIdentity application, AccessibilityFieldSignals signals) =>
        AppAllowlist.IsAllowed(application.Id)
        && (!AppAllowlist.IsBrowser(application.Id) || signals.ServedFieldHost is not null
            || AppAllowlist.IsAllowedInBrowser(application));
}
