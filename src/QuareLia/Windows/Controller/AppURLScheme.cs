namespace QuareLia.Windows.Controller;

public static class AppURLScheme
{
    public const string Base = "quarelia";

    /// <summary>The single base scheme.</summary>
    public static string Current { get; } = Resolve();

    /// <summary>Builds a URL for the given host under the active scheme.</summary>
    public static string Url(string host) => Current + "://" + host;

    public static bool IsOurs(Uri uri) => uri.Scheme.Equals(Current, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The scheme is fixed; Url and IsOurs both read Current, so changing the value here changes
    /// both.
    /// </summary>
    private static string Resolve() => Base;
}
