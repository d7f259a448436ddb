namespace QuareLia.Windows.Controller;

/// <summary>
/// How a website is named in the per-site settings and pauses: its host, lower case, without a
/// trailing dot or a leading <c>www.</c>. A setting for a host also covers its subdomains.
/// </summary>
public static class SiteKey
{
    /// <summary>The key a host is stored under.</summary>
    public static string Normalize(string host)
        => WithoutWww(host.Trim().TrimEnd('.').ToLowerInvariant());

    /// <summary>The host without a leading <c>www.</c>.</summary>
    public static string WithoutWww(string host)
        => host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? host[4..] : host;

    /// <summary>
    /// The keys that may hold a setting for this host, most specific first: the host itself, then
    /// each parent domain down to two labels (<c>mail.google.com</c>, <c>google.com</c>).
    /// </summary>
    public static IEnumerable<string> Candidates(string host)
    {
        var key = Normalize(host);
        yield return key;
        for (var dot = key.IndexOf('.'); dot >= 0 && key.IndexOf('.', dot + 1) >= 0; dot = key.IndexOf('.', dot + 1))
            yield return key[(dot + 1)..];
    }

    /// <summary>
    /// Entries keyed as older builds wrote them, moved to the current key; where two land on the
    /// same key, the one already stored under it wins.
    /// </summary>
    public static IReadOnlyDictionary<string, T> Migrate<T>(IReadOnlyDictionary<string, T> entries)
    {
        var result = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, value) in entries.OrderBy(entry => entry.Key == Normalize(entry.Key) ? 0 : 1))
            result.TryAdd(Normalize(key), value);
        return result;
    }
}
