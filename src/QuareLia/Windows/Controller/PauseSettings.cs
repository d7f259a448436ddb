namespace QuareLia.Windows.Controller;

using System.Text.Json.Serialization;

/// <summary>
/// Which typing environments are paused, each with its own deadline.
/// </summary>
public sealed record PauseSettings
{
    public PauseSettings(
        PauseUntil? Global = null,
        IReadOnlyDictionary<string, PauseUntil>? Applications = null,
        IReadOnlyDictionary<string, PauseUntil>? Sites = null)
    {
        this.Global = Global;
        // Missing maps get an empty case-insensitive dictionary, so callers never see null and
        // keys differing only in case match.
        this.Applications = Applications ?? new Dictionary<string, PauseUntil>(StringComparer.OrdinalIgnoreCase);
        this.Sites = Sites ?? new Dictionary<string, PauseUntil>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>The paused-everywhere deadline, or null when not paused.</summary>
    public PauseUntil? Global { get; init; }

    /// <summary>Per-program paused deadlines, keyed by application id.</summary>
    public IReadOnlyDictionary<string, PauseUntil> Applications { get; init; }

    /// <summary>Per-website paused deadlines, keyed by host.</summary>
    public IReadOnlyDictionary<string, PauseUntil> Sites { get; init; }

    /// <summary>No pause at all.</summary>
    public static PauseSettings None { get; } = new();

    /// <summary>True when no pause is declared.</summary>
    [JsonIgnore]
    public bool IsEmpty => Global is null && Applications.Count == 0 && Sites.Count == 0;

    /// <summary>
    /// Whether typing is paused in the given environment. Site and
    /// application pauses (see <see cref="SiteKey"/>) are matched case-
    /// insensitively; pages count for their host and its subdomains.
    /// </summary>
    public bool IsPaused(string? applicationId, string? host, DateTimeOffset now)
    {
        // Site pauses are checked first, then the application, then the global pause; any active
        // one pauses typing.
        if (!string.IsNullOrWhiteSpace(host))
        {
            // Each candidate from the host is looked up, so a pause on a parent host also covers
            // its subdomains.
            foreach (var site in SiteKey.Candidates(host))
            {
                if (Sites.TryGetValue(site, out var pause) && pause.IsActive(now))
                    return true;
            }
        }

        if (!string.IsNullOrWhiteSpace(applicationId) &&
            Applications.TryGetValue(applicationId, out var applicationPause) &&
            applicationPause.IsActive(now))
        {
            return true;
        }

        return Global is { } global && global.IsActive(now);
    }

    /// <summary>Removes pauses whose timers have run out.</summary>
    public PauseSettings Pruned(DateTimeOffset now)
    {
        // An expired global pause becomes null; one still active is kept as it is.
        PauseUntil? global = Global is { } declared && declared.IsActive(now) ? declared : null;
        var applications = Filter(Applications, now);
        var sites = Filter(Sites, now);

        // When nothing expired the same instance is returned, so callers can detect "no change" by
        // reference.
        return global == Global && applications.Count == Applications.Count && sites.Count == Sites.Count
            ? this
            : this with { Global = global, Applications = applications, Sites = sites };
    }

    /// <summary>
    /// A copy with one pause replaced (null clears it). Site hosts are
    /// normalized via <see cref="SiteKey"/>; an unknown scope leaves the
    /// settings unchanged.
    /// </summary>
    public PauseSettings Setting(PauseScope scope, PauseUntil? until) => scope switch
    {
        _ when scope is PauseScope.GlobalScope => this with { Global = until },
        PauseScope.ApplicationScope application => this with { Applications = With(Applications, application.Id, until) },
        PauseScope.SiteScope site => this with { Sites = With(Sites, SiteKey.Normalize(site.Host), until) },
        _ => this,
    };

    static IReadOnlyDictionary<string, PauseUntil> With(
        IReadOnlyDictionary<string, PauseUntil> source, string key, PauseUntil? until)
    {
        // Copies into a new case-insensitive map, so the source settings are never mutated and
        // replacing "A" also replaces "a".
        var result = new Dictionary<string, PauseUntil>(source, StringComparer.OrdinalIgnoreCase);

        // Null clears the key; removing a key that is absent is a no-op.
        if (until is { } value)
            result[key] = value;
        else
            result.Remove(key);

        return result;
    }

    static IReadOnlyDictionary<string, PauseUntil> Filter(
        IReadOnlyDictionary<string, PauseUntil> source, DateTimeOffset now)
    {
        // Rebuilt case-insensitive, since a map passed to the constructor may have used another
        // comparer.
        var result = new Dictionary<string, PauseUntil>(StringComparer.OrdinalIgnoreCase);

        foreach (var (key, until) in source)
        {
            if (until.IsActive(now))
                result[key] = until;
        }

        return result;
    }
}
