using System.Linq;
using QuareLia.Windows.LLM;

namespace QuareLia.Windows.Controller;

/// <summary>
/// What accessibility tells us about the current document and what hints the app type.
/// The rules are one embedded table; this type still owns the drafting-document policy
/// because several other decisions depend on it rather than merely reporting the table. For a
/// browser, the host narrows it to the configured document or email provider that currently owns the
/// document.
/// </summary>
public static class SurfaceCategories
{
    public static IReadOnlyList<string> DocumentBrowserHosts => Hosts.Value.Document;
    public static IReadOnlyList<string> EmailBrowserHosts => Hosts.Value.Email;
    public static IReadOnlyList<string> BrowserTitleKeywords => Hosts.Value.Keywords;

    /// <summary>
    /// Any chat provider, or a messaging context alone, is enough to make this a chat app.
    /// </summary>
    public static bool IsChatApp(bool hasProvider, bool inMessaging) => hasProvider || inMessaging;

    /// <summary>
    /// The draft is an e-mail when the app is a mail app, or when a browser shows a webmail
    /// service. With a host present, the host alone decides; without one, the title words do.
    /// </summary>
    public static bool IsEmailApp(bool inEmail, bool isBrowser, string host, string title) =>
        inEmail || (isBrowser &&
            (host is { Length: > 0 }
                ? ContainsAny(host.Lowercased(), LowercasedEmailHosts.Value)
                : title is { Length: > 0 } && ContainsAny(title.Lowercased(), EmailTitleKeywords)));

    /// <summary>
    /// A document app always counts; in a browser the host counts only when a listed document host
    /// applies on the page at this path.
    /// </summary>
    public static bool IsDocumentComposition(
        bool inDocument, string host, string? path = null) =>
        inDocument ||
        (host is { Length: > 0 } && ContainsAny(host.Lowercased(), OnPage(LowercasedDocumentHosts.Value, path)));

    /// <summary>
    /// Which browsers the assistant works in right now. With a host, a listed document or
    /// e-mail host, or a provider for that host, allows it; without a host, the title keywords
    /// decide.
    /// </summary>
    public static bool IsAllowedInBrowser(
        bool isBrowser, string host, string title, bool hasProviderForHost,
        IReadOnlyList<string> titleKeywords, string? path = null)
    {
        // Outside a browser nothing is narrowed, so every native app passes here.
        if (!isBrowser)
            return true;

        if (host is { Length: > 0 })
        {
            var lowercased = host.Lowercased();
            // A configured provider for the host allows it even when the host is in neither list.
            return (ContainsAny(lowercased, OnPage(DocumentBrowserHosts, path)) ||
                ContainsAny(lowercased, EmailBrowserHosts)) || hasProviderForHost;
        }

        // Without a host only the title decides; an empty title passes only if some keyword is
        // itself empty.
        return ContainsAny(title.Lowercased(), titleKeywords);
    }

    /// <remarks>
    /// Most listings are a whole site; the path decides whether a listing applies to the page
    /// being read.
    /// </remarks>
    private static IEnumerable<string> OnPage(IEnumerable<string> hosts, string? path) =>
        hosts.Where(listed => Context.GoogleDocsContextProvider.AppliesOnPage(listed, path));

    /// <summary>
    /// Matching is substring, not equality, so a listed host also matches any longer host that
    /// contains it.
    /// </summary>
    private static bool ContainsAny(string value, IEnumerable<string> needles) =>
        needles.Any(needle => value.ContainsCharacters(needle));

    // The tables are an embedded resource shipped with the build.
    private static readonly Lazy<(string[] Document, string[] Email, string[] Keywords)> Hosts = new(Load);

    /// <summary>
    /// A missing resource or property throws, and through the Lazy every later read sees that
    /// failure.
    /// </summary>
    private static (string[] Document, string[] Email, string[] Keywords) Load()
    {
        using var stream = System.Reflection.Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("QuareLia.SurfaceHosts.json")
            ?? throw new InvalidOperationException("The surface host table is not embedded.");
        using var document = System.Text.Json.JsonDocument.Parse(stream);
        // A null array item becomes an empty string, which then matches every host by substring.
        string[] Strings(string name) =>
            document.RootElement.GetProperty(name).EnumerateArray()
                .Select(item => item.GetString() ?? "").ToArray();
        return (Strings("documentBrowserHosts"), Strings("emailBrowserHosts"),
            Strings("browserTitleKeywords"));
    }

    /// <summary>Title words that mark a webmail page in a browser when no host is known.</summary>
    private static readonly string[] EmailTitleKeywords = ["gmail", "yahoo", "outlook"];

    /// <summary>
    /// Lowercased once on first use; the table is not reread afterwards.
    /// </summary>
    private static readonly Lazy<string[]> LowercasedEmailHosts =
        new(() => EmailBrowserHosts.Select(SwiftText.Lowercased).ToArray());
    private static readonly Lazy<string[]> LowercasedDocumentHosts =
        new(() => DocumentBrowserHosts.Select(SwiftText.Lowercased).ToArray());
}
