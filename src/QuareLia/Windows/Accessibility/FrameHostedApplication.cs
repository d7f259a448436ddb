namespace QuareLia.Windows.Accessibility;

// A Windows Store application does not run in a process of its own. Its window belongs to
// ApplicationFrameHost, a window manager shared by every one of those applications, and the application
// appears as a single child inside that window. So the frame is named after the package and the process
// hosted inside it, when both are known.
internal static class FrameHostedApplication
{
    internal const string FrameHost = "ApplicationFrameHost";

    internal static AppIdentity Resolve(
        AppIdentity frame,
        string frameProcessName,
        string frameTitle,
        string? packageFamilyName,
        string? hostedProcessName)
    {
        // Any frame that is not ApplicationFrameHost, or lacks a package or hosted process, keeps
        // the frame's identity unchanged.
        if (!string.Equals(frameProcessName, FrameHost, StringComparison.OrdinalIgnoreCase) ||
            packageFamilyName is not { Length: > 0 } key ||
            hostedProcessName is not { Length: > 0 } name)
        {
            return frame;
        }
        string title = frameTitle?.Trim() ?? "";
        // The lowered package family name is the key; an empty or blank title falls back to the
        // hosted process name for display.
        return new AppIdentity(key.ToLowerInvariant(), title.Length > 0 ? title : name, title);
    }
}
