namespace QuareLia.Windows.Controller;

/// <summary>
/// Which pauses the pause window lists, worded by their scope.
/// </summary>
public static class PausedAppsModel
{
    /// <summary>One paused app (or the blanket pause) as the pause window lists it.</summary>
    public sealed record Row(string Id, PauseScope Scope, string Title, PauseUntil Until);

    /// <summary>
    /// The current paused apps with their latest known name. Expired pauses
    /// are left out; applications follow in id order, then sites.
    /// </summary>
    public static IReadOnlyList<Row> Rows(
        PauseSettings pause,
        IReadOnlyDictionary<string, string> names,
        DateTimeOffset now)
    {
        var rows = new List<Row>();

        // Expired pauses are skipped here as well, so callers need not prune first.
        if (pause.Global is { } global && global.IsActive(now))
            rows.Add(new Row("global", PauseScope.Global, "All apps", global));

        // Ordinal ordering keeps the list stable across refreshes regardless of culture.
        foreach (var id in pause.Applications.Keys.OrderBy(key => key, StringComparer.Ordinal))
        {
            if (pause.Applications.TryGetValue(id, out var until) && until.IsActive(now))
            {
                // With no known name the raw id is shown as the title.
                var name = names.TryGetValue(id, out var known) ? known : id;
                // Row ids carry an "app:" or "site:" prefix so an application and a site with the
                // same key stay distinct.
                rows.Add(new Row("app:" + id, PauseScope.Application(id, name), name, until));
            }
        }

        foreach (var host in pause.Sites.Keys.OrderBy(key => key, StringComparer.Ordinal))
        {
            if (pause.Sites.TryGetValue(host, out var until) && until.IsActive(now))
                rows.Add(new Row("site:" + host, PauseScope.Site(host), host, until));
        }

        return rows;
    }

    /// <summary>The soonest time any timed pause ends, if any has a deadline.</summary>
    public static DateTimeOffset? NextExpiry(PauseSettings pause, DateTimeOffset now)
    {
        // Gathers every pause, including expired ones; those are filtered out below.
        var pauses = pause.Applications.Values.Concat(pause.Sites.Values).ToList();

        if (pause.Global is { } global)
            pauses.Add(global);

        DateTimeOffset? soonest = null;

        foreach (var pauseUntil in pauses)
        {
            // Pauses without a deadline never expire, and past deadlines cannot be the next
            // expiry.
            if (pauseUntil.Deadline is not { } until || until <= now)
                continue;

            if (soonest is null || until < soonest)
                soonest = until;
        }

        return soonest;
    }

    static readonly TimeSpan LongestRefreshDelay = TimeSpan.FromHours(1);

    /// <summary>
    /// How long to wait before re-reading a pause with this deadline: just
    /// past it, but no longer than an hour so a changed pause is picked up.
    /// </summary>
    public static TimeSpan RefreshDelay(DateTimeOffset deadline, DateTimeOffset now)
    {
        // Example: a deadline 10 s away waits 10.5 s; one 3 h away waits 1 h.
        var delay = deadline - now;

        // Deadlines already passed or under half a second away still wait 0.5 s, so refreshes
        // never spin.
        if (delay < TimeSpan.FromSeconds(0.5))
            return TimeSpan.FromSeconds(0.5);

        // Half a second past the deadline, so the re-read happens after the pause has expired.
        var waited = delay + TimeSpan.FromSeconds(0.5);
        return waited < LongestRefreshDelay ? waited : LongestRefreshDelay;
    }
}
