/*
 * Models one node of an accessibility tree as immutable properties plus children, with helpers
 * that find the tree's root and the web host behind an element. The constructor sets parent links,
 * so a tree is built bottom-up: children first, then the element that holds them. URLs are parsed
 * as given and, failing that, again with a percent-decoded host; only http and https count.
 */
namespace QuareLia.Windows.Accessibility;

public sealed class AccessibilityElement
{
    public AccessibilityElement(
        IReadOnlyList<AccessibilityElement>? children = null)
    {
        // A null list becomes an empty array, so Children is never null.
        Children = children ?? Array.Empty<AccessibilityElement>();
        // Each child's Parent is overwritten, so a child passed to a second element reports only
        // the latest one.
        foreach (AccessibilityElement child in Children)
            child.Parent = this;
    }

    public required string Role { get; init; }
    public string? Subrole { get; init; }
    public string? Value { get; init; }
    public string? Description { get; init; }
    public string? Title { get; init; }
    public string? Placeholder { get; init; }
    public int? HeadingLevel { get; init; }
    public string? Identifier { get; init; }
    public string? DomIdentifier { get; init; }
    public string? Url { get; init; }
    public ElementFrame? Frame { get; init; }
    public string? RuntimeId { get; init; }
    public string? MarkedText { get; init; }
    public bool Ignored { get; init; }

    /// <summary>
    /// Copies every init property onto a new element; since the constructor reparents the given
    /// children, those same instances now point to the copy.
    /// </summary>
    public AccessibilityElement WithChildren(IReadOnlyList<AccessibilityElement> children) =>
        new(children)
        {
            Role = Role,
            Subrole = Subrole,
            Value = Value,
            Description = Description,
            Title = Title,
            Identifier = Identifier,
            DomIdentifier = DomIdentifier,
            Url = Url,
            Frame = Frame,
            RuntimeId = RuntimeId,
            MarkedText = MarkedText,
            Ignored = Ignored,
            Placeholder = Placeholder,
            HeadingLevel = HeadingLevel,
        };

    public AccessibilityElement? Parent { get; private set; }
    public IReadOnlyList<AccessibilityElement> Children { get; }

    public AccessibilityElement Window
    {
        get
        {
            AccessibilityElement current = this;
            // An element with no parent is its own Window.
            while (current.Parent is { } above)
                current = above;
            return current;
        }
    }

    public string? BrowserHost
    {
        get
        {
            AccessibilityElement? current = this;
            // Checks this element and at most five ancestors (depths 0 to 5), returning the first
            // Url that yields a web host.
            for (int depth = 0; current is not null && depth < 6; depth++, current = current.Parent)
            {
                string? host = WebHost(current.Url);
                if (host is not null)
                    return host;
            }
            return null;
        }
    }

    internal static string? WebHost(string? url)
    {
        if (url is null) return null;
        // The second parse runs only when the raw string isn't an absolute URI, such as a host
        // written with percent escapes.
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            Uri.TryCreate(WithDecodedHost(url), UriKind.Absolute, out uri))
            if ((uri.Scheme == "http" || uri.Scheme == "https") &&
                    uri.IdnHost.Length > 0 &&
                    uri.IdnHost.ToLowerInvariant() is { Length: > 0 } host)
                return host;

        return null;
    }

    internal static string? WebPath(string? url)
    {
        if (WebHost(url) is null)
            return null;
        // Parses in the same order as WebHost, so the path comes from the same form of the URL
        // that produced the host.
        return Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
               Uri.TryCreate(WithDecodedHost(url!), UriKind.Absolute, out uri)
            ? uri.AbsolutePath
            : null;
    }

    // Unescapes only the host part of the authority; user info and an
    // explicit port are left as they are.
    private static string WithDecodedHost(string url)
    {
        int scheme = url.IndexOf("://", StringComparison.Ordinal);
        // Without "://" the URL comes back unchanged, so the second parse fails as the first did.
        if (scheme < 0) return url;

        int authorityStart = scheme + 3;
        int authorityEnd = url.IndexOfAny(['/', '?', '#'], authorityStart);
        if (authorityEnd < 0) authorityEnd = url.Length;
        string authority = url[authorityStart..authorityEnd];
        // Host and port follow the last '@'; with no '@', LastIndexOf gives -1 and userStart is 0.
        int userStart = authority.LastIndexOf('@') + 1;
        int port = authority.LastIndexOf(':');
        int end = port > userStart && !authority.EndsWith(']') ? port : authority.Length;
        return url[..(authorityStart + userStart)] +
               Uri.UnescapeDataString(authority[userStart..end]) +
               url[(authorityStart + end)..];
    }
}
