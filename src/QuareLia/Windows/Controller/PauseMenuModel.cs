namespace QuareLia.Windows.Controller;

using System;
using System.Collections.Generic;

/// <summary>Pure model behind the tray-menu shortcut that pauses a specific scope.</summary>
public static class PauseMenuModel
{
    /// <summary>The foreground application the menu would act on.</summary>
    public readonly record struct AppIdentityRef(string Id, string Name);

    /// <summary>One row of the pause shortcut: a pause picker or a resume action.</summary>
    public abstract record Item
    {
        private Item()
        {
        }

        /// <summary>The menu row opens a pause picker for this target.</summary>
        public sealed record PauseSubmenu(Target Target) : Item;

        /// <summary>The menu row resumes this target, showing when its pause ends.</summary>
        public sealed record Resume(Target Target, PauseUntil Until) : Item;
    }

    /// <summary>What a menu row pauses or resumes, and what it reads in the menu.</summary>
    public sealed record Target(PauseScope Scope, string Label);

    /// <summary>The shortcut is absent for a non-allowlisted foreground or one without a name or id.</summary>
    public static IReadOnlyList<Item> Build(
        AppIdentityRef current,
        string? host,
        bool isBrowser,
        bool allowlisted,
        PauseSettings pause,
        DateTimeOffset now)
    {
        // An empty list means the shortcut is hidden; a blank name or id would give an unusable
        // label or lookup key.
        if (!allowlisted || string.IsNullOrWhiteSpace(current.Name) || string.IsNullOrWhiteSpace(current.Id))
        {
            return Array.Empty<Item>();
        }

        var items = new List<Item>();
        if (isBrowser)
        {
            if (!string.IsNullOrWhiteSpace(host))
            {
                PauseUntil? site = null;
                // Falls back to the host itself so a new pause is keyed on the exact site when no
                // candidate is active.
                var siteKey = host!;
                // The first candidate with an active pause wins, so resuming targets the key that
                // actually holds the pause rather than the raw host.
                foreach (var candidate in SiteKey.Candidates(host!))
                {
                    if (pause.Sites.TryGetValue(candidate, out var until) && until.IsActive(now))
                    {
                        site = until;
                        siteKey = candidate;
                        break;
                    }
                }

                // The label always shows the full host even when the pause is held by another
                // candidate key.
                items.Add(Row(new Target(PauseScope.Site(siteKey), $"this site ({host})"), site, now));
            }

            // Browsers get a second row covering the whole application across every site.
            items.Add(Row(new Target(PauseScope.Application(current.Id, current.Name), $"{current.Name} (all sites)"), Lookup(pause, current.Id), now));
        }
        else
        {
            items.Add(Row(new Target(PauseScope.Application(current.Id, current.Name), current.Name), Lookup(pause, current.Id), now));
        }

        return items;
    }

    private static PauseUntil? Lookup(PauseSettings pause, string id)
        => pause.Applications.TryGetValue(id, out var until) ? until : null;

    /// <summary>
    /// An expired entry still present in the settings is treated as not paused, so the row offers a
    /// new pause.
    /// </summary>
    private static Item Row(Target target, PauseUntil? active, DateTimeOffset now)
        => active is { } paused && paused.IsActive(now) ? new Item.Resume(target, paused) : new Item.PauseSubmenu(target);
}
