namespace QuareLia.Windows.Controller;

/// <summary>The chrome-field ruling as one pure function.</summary>
public static class BrowserChromeField
{
    /// <summary>True only when all of these hold. The focus walk found the field
    /// outside the web document (inWebDocument false). The walk climbed to the desktop
    /// root (climbReachedDesktop). The app is a browser that is not Gecko-based.
    /// Every other combination is false.</summary>
    public static bool Is(string applicationId, bool inWebDocument, bool climbReachedDesktop)
        => AppAllowlist.IsBrowser(applicationId)
            && !GeckoBrowserIds.Contains(applicationId)
            && !inWebDocument
            && climbReachedDesktop;

    /// <summary>
    /// Gecko browsers are excluded from the chrome-field ruling even when the other conditions
    /// hold. The ids are matched case-insensitively.
    /// </summary>
    static readonly HashSet<string> GeckoBrowserIds = new(StringComparer.OrdinalIgnoreCase)
    {
        "firefox",
    };
}
