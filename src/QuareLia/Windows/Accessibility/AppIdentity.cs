/*
 * Identifies an app by id, name and window title, and gives its browser path only for a matching
 * or absent host.
 */
namespace QuareLia.Windows.Accessibility;

public sealed record AppIdentity(string Id, string Name, string WindowTitle = "")
{
    public string? BrowserHost { get; init; }

    public string? BrowserPath { get; init; }

    public string? BrowserPathOn(string? host) =>
        host is null || string.Equals(host, BrowserHost, StringComparison.OrdinalIgnoreCase)
            ? BrowserPath
            : null;
}
