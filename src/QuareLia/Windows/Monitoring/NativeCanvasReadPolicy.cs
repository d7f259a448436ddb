using System.Buffers;
using System.Text;
using System.Text.Json;

namespace QuareLia.Windows.Monitoring;

internal static class NativeCanvasReadPolicy
{
    internal static bool Allows(NativeCanvasReadOrigin origin) => Allows(origin, Current);
    internal static bool Allows(NativeCanvasReadOrigin origin, Target? policy)
        => NativeCanvasReadPreflight.AutomaticAcquisitionEnabled && (policy is null || policy.Permits(origin.Source));

    /// <summary>
    /// With no current target, Allows depends only on the preflight switch.
    /// </summary>
    internal static Target? Current => null;
    /// <summary>
    /// Missing or malformed fields give null, but text that is not valid JSON still throws from
    /// JsonDocument.Parse.
    /// </summary>
    internal static Target? Parse(string json, DateTimeOffset now)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        // The path needs at least four segments, so /document/d/id alone is rejected; expiry must
        // be later than now and at most 900 s ahead, e.g. now=1000 accepts 1000 < x <= 1900.
        if (!root.TryGetProperty("processID", out var p) || !p.TryGetInt32(out var process) || process <= 0 ||
            !root.TryGetProperty("windowID", out var w) || !w.TryGetInt64(out var window) || window == 0 ||
            !root.TryGetProperty("documentURL", out var u) || u.GetString() is not { } raw ||
            !Uri.TryCreate(raw, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps ||
            uri.Host != "docs.google.com" || uri.UserInfo.Length != 0 ||
            !uri.AbsolutePath.StartsWith("/document/d/", StringComparison.Ordinal) ||
            uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries) is not ["document", "d", _, _, ..] ||
            !root.TryGetProperty("expiresAt", out var e) || !e.TryGetDouble(out var expiresAt) ||
            !double.IsFinite(expiresAt) || expiresAt <= now.ToUnixTimeSeconds() ||
            expiresAt > now.ToUnixTimeSeconds() + 900)
        { return null; }
        return new(process, window, raw, expiresAt);
    }
    /// <summary>
    /// The document URL is matched by exact ordinal string equality.
    /// </summary>
    internal sealed record Target(int ProcessId, long WindowHandle, string DocumentUrl, double ExpiresAt)
    { internal bool Permits(NativeCanvasSourceIdentity source)
        => source.ProcessId == ProcessId && source.WindowHandle == WindowHandle && source.DocumentUrl == DocumentUrl; }
}
