using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Controller;
using QuareLia.Windows.LLM;

namespace QuareLia.Windows.Context;

/// Resolves which provider supplies context: host match first (if a host is
/// available and a page matches it), then bundle-ID match. Match logic mirrors
/// the macOS providers' suffix matching.
internal static class ProviderRouting
{
    internal const int DefaultMinimumTitleMatchLabelLength = 3;
    internal static readonly IReadOnlySet<string> NoHosts = new HashSet<string>();

    /// Resolves the provider for the current context. When a browser reports a
    /// page host, the title is no longer an independent signal.
    internal static IAppContextProvider? Route(
        IReadOnlyList<IAppContextProvider> providers,
        AppIdentity? application,
        AccessibilityFieldSignals signals,
        string? host = null,
        string? windowTitle = null,
        string? path = null)
    {
        // A non-browser application reporting a host is treated as hosting a page, so only
        // providers with ReadsHostedPages may claim it by host.
        bool hostedPage = application is not null && !AppAllowlist.IsBrowser(application.Id);
        if (host is not null && host.Length > 0)
        {
            IAppContextProvider? browserPageProvider = providers.FirstOrDefault(provider =>
                (MatchesPage(provider.SupportedHosts, host, path)
                 || (signals.ServedFieldHost is string servedHost
                     && provider.SupportedHosts.Contains(servedHost)
                     && MatchesPage(provider.SupportedHosts, host, null)))
                && (provider.ReadsHostedPages || !hostedPage));
            if (browserPageProvider is not null)
            {
                return browserPageProvider;
            }
        }

        if (application is not null)
        {
            IAppContextProvider? activeProvider = providers.FirstOrDefault(provider =>
                provider.Supports(application, signals));
            if (activeProvider is not null)
            {
                return activeProvider;
            }
        }

        // A host was known but nothing matched by host or application; the title is not consulted
        // because it no longer counts as an independent signal.
        if (host is not null && host.Length > 0)
        {
            return null;
        }

        if (windowTitle is not null && windowTitle.Length > 0)
        {
            // Title matching is the last resort and only runs when no host was reported at all.
            return providers.FirstOrDefault(provider =>
                MatchesBrowserTitle(
                    provider.SupportedHosts,
                    provider.MinimumTitleMatchLabelLength,
                    windowTitle));
        }

        return null;
    }

    /// Suffix matching ported from the macOS CurrentHostnameProvider. Bare
    /// suffix matching alone is too loose — "not-mail.com" ends with "mail.com" —
    /// so a dot boundary is required and the per-site refinements applied.
    internal static bool MatchesHost(IReadOnlySet<string> supportedHosts, string host)
        => MatchesPage(supportedHosts, host, null);

    internal static bool MatchesPage(IReadOnlySet<string> supportedHosts, string host, string? path)
    {
        // Only the host is lowercased here; domains in the set are compared as given.
        string mirror = SwiftText.Lowercased(host);
        return supportedHosts.Any(domain =>
            (SwiftText.CanonicallyEqual(mirror, domain)
             || SwiftText.HasSuffix(mirror, "." + domain))
            && GoogleDocsContextProvider.AppliesOnPage(domain, path)
            && InstagramContextProvider.AppliesOnPage(domain, path)
            && GoogleChatContextProvider.AppliesOnPage(domain, path));
    }

    /// "You may have a new Whiffpop message! — Whiffpop" → the provider
    /// supporting whiffpop.com. Deliberately loose: a supported site name in a
    /// tab title is reliable enough to provision a provider for the turn.
    internal static bool MatchesBrowserTitle(
        IReadOnlySet<string> supportedHosts,
        int minimumLabelLength,
        string title)
    {
        // An empty host set never matches, whatever the title.
        if (supportedHosts.Count == 0)
        {
            return false;
        }

        string mirror = SwiftText.Lowercased(title);
        return supportedHosts.Any(host =>
        {
            // Only the first label is compared, so "whiffpop.com" is sought as "whiffpop" anywhere
            // in the lowercased title.
            string? label = host.Split('.', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            return label is not null
                && SwiftText.Count(label) >= minimumLabelLength
                && SwiftText.ContainsCharacters(mirror, label);
        });
    }

    /// True when any provider covers the page's host — the same host/path
    /// routing the supervisor uses, not a whole-host set lookup that would
    /// ignore the path refinements.
    internal static bool HasProviderForHost(
        IReadOnlyList<IAppContextProvider> providers,
        string host,
        string? path = null)
        => host.Length > 0 && providers.Any(provider => MatchesPage(provider.SupportedHosts, host, path));

    /// The most specific supported site domain the host is under, across every
    /// provider — the key peer links and per-site settings share. A provider's
    /// own host set includes exact sibling hosts (www, mobile) that a helper
    /// would not keep as separately configured sites.
    internal static string? SiteDomain(IReadOnlyList<IAppContextProvider> providers, string host)
    {
        string mirror = SwiftText.Lowercased(host);
        if (mirror.Length == 0)
        {
            return null;
        }

        string? best = null;
        foreach (IAppContextProvider provider in providers)
        {
            foreach (string domain in provider.SupportedHosts)
            {
                string candidate = SwiftText.Lowercased(domain);
                if (SwiftText.CanonicallyEqual(mirror, candidate)
                    || SwiftText.HasSuffix(mirror, "." + candidate))
                {
                    // Longest matching domain wins; for "a.b.example.com" with "example.com" and
                    // "b.example.com" supported, the result is "b.example.com". Ties keep the
                    // first found.
                    if (best is null || SwiftText.Count(candidate) > SwiftText.Count(best))
                    {
                        best = candidate;
                    }
                }
            }
        }

        // Null when the host is empty or under no supported domain.
        return best;
    }
}
