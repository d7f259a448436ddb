using System.Reflection;

namespace QuareLia.Windows.Controller;

/// <summary>Backend endpoint configuration. It holds the web app origin
/// (`WEB_APP_BASE_URL`), the REST API origin (`REST_API_BASE_URL`) and the manifest URL
/// (`WINDOWS_MANIFEST_URL`). Each is null when unset or invalid. Release builds stamp
/// values into AssemblyMetadata, and ReadConfigured prefers that stamp over the process
/// environment.</summary>
public sealed record BackendConfig(Uri? WebAppUri, Uri? RestApiUri, Uri? ManifestUri)
{
    /// <summary>
    /// The value is read once at type initialization. Changes to the environment made later in the
    /// process are not seen.
    /// </summary>
    public static BackendConfig Current { get; } = new(
        ReadUri("WEB_APP_BASE_URL"),
        ReadUri("REST_API_BASE_URL"),
        ReadUri("WINDOWS_MANIFEST_URL"));

    /// <summary>Distribution access credentials. Packaged builds use the release stamp,
    /// and development builds use the configured value.</summary>
    internal static string? DistAccessClientId => ReadCredential("DEV_DIST_ACCESS_CLIENT_ID");

    /// <summary>
    /// Both credentials follow the same packaged-versus-development rule in ReadCredential.
    /// </summary>
    internal static string? DistAccessClientSecret => ReadCredential("DEV_DIST_ACCESS_CLIENT_SECRET");

    /// <summary>Packaged builds take the stamp or null and never fall back to process
    /// input. Development reads the configured value.</summary>
    static string? ReadCredential(string key)
        => CredentialForBuild(
            string.Equals(ReadDistributionValue("PACKAGED_BUILD"), "true",
                StringComparison.OrdinalIgnoreCase),
            ReadDistributionValue(key),
            () => ReadConfigured(key));

    /// <summary>The packaged-build credential policy as a pure function:
    /// stamp-else-null, process input deliberately ignored.</summary>
    internal static string? CredentialForBuild(bool packagedBuild, string? credentialStamp, Func<string?> localCredential)
        => packagedBuild ? credentialStamp : localCredential();

    /// <summary>Model download bases resolve against the manifest origin. Each is null
    /// when no manifest origin is configured.</summary>
    public Uri? ModelBaseUri
        => ManifestUri is { } manifest ? new Uri(manifest, "models/gliner/") : null;

    /// <summary>
    /// Each model path has a trailing slash, so file names resolve under it. The manifest URI's own
    /// last segment is replaced unless it too ends in a slash.
    /// </summary>
    public Uri? JudgeModelBaseUri
        => ManifestUri is { } manifest ? new Uri(manifest, "models/judge/") : null;

    public Uri? EmbeddingModelBaseUri
        => ManifestUri is { } manifest ? new Uri(manifest, "models/embedding/") : null;

    public Uri? FeedbackUri
        => WebAppUri is { } web
            ? new Uri(web.AbsoluteUri.TrimEnd('/') + "/feedback")
            : null;

    internal static Uri? ReadUri(string key)
    {
        // Unset/whitespace and unparseable both read as null; an insecure
        // scheme is rejected as well and is logged.
        if (!Uri.TryCreate(ReadConfigured(key), UriKind.Absolute, out var uri)) return null;
        // Plaintext http is accepted only for loopback hosts and only when the stamp allows it;
        // every other scheme is rejected.
        if (IsTransportSecure(uri)) return uri;
        DevelopmentDiagnostics.Error("backend.config", "insecure_endpoint_rejected", $"key={key} scheme={uri.Scheme}");
        return null;
    }

    /// <summary>Accepts https. Plaintext loopback is accepted only when the distribution
    /// metadata allows it.</summary>
    internal static bool IsTransportSecure(Uri uri)
        => uri.Scheme == Uri.UriSchemeHttps
            || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback && AllowsPlaintextLoopback);

    /// <summary>
    /// This flag comes from the assembly stamp alone, so an environment variable cannot enable
    /// plaintext loopback.
    /// </summary>
    internal static bool AllowsPlaintextLoopback
        => string.Equals(ReadDistributionValue("ALLOW_PLAINTEXT_LOOPBACK"), "true", StringComparison.OrdinalIgnoreCase);

    static string? ReadConfigured(string key)
    {
        // The release stamp wins; an empty stamp falls back to the process environment.
        string? value = ReadDistributionValue(key);
        // ReadDistributionValue already skips whitespace-only stamps. A missing stamp is null
        // here, so the environment is consulted.
        if (string.IsNullOrEmpty(value))
            value = Environment.GetEnvironmentVariable(key);
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    /// <summary>
    /// The first non-blank attribute with an exactly matching key wins, and blank duplicates are
    /// skipped.
    /// </summary>
    internal static string? ReadDistributionValue(string key)
        => typeof(BackendConfig).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => string.Equals(attribute.Key, key, StringComparison.Ordinal)
                && !string.IsNullOrWhiteSpace(attribute.Value))?.Value;
}
