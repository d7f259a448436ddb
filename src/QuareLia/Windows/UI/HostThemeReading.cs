using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Controller;
using System.Collections.Generic;

namespace QuareLia.Windows.UI;

/// <summary>
/// Decides whether a host surface is light or dark, from the perceived
/// luminance of the foreground and the background behind it. Pure: no UIA,
/// caller-owned colours. The thresholds sit either side of mid-grey, wide
/// enough that an ordinary palette lands unambiguously and a mixed one makes
/// no decision.
/// </summary>
internal static class HostThemeReading
{
    /// <summary>luma &gt; 0.62 reads as a light surface, &lt; 0.38 reads dark; the
    /// band between is a deliberate no-decision.</summary>
    internal static HostThemePreference ForSurface(double luminance)
        => luminance > 0.62
            ? HostThemePreference.Light
            : luminance < 0.38 ? HostThemePreference.Dark : HostThemePreference.System;

    /// <summary>A nearly transparent glyph asserts no ink, so it gives no
    /// decision; otherwise dark ink means a light surface and vice versa.</summary>
    internal static HostThemePreference ForTextColor(HostColor color)
        => color.Alpha >= 0.30 ? ForSurface(1 - color.Luma) : HostThemePreference.System;

    /// <remarks>The ink decides. When the background behind it is opaque, its
    /// own reading must agree with the ink's, otherwise the result is no
    /// decision; a translucent or missing background leaves the ink's reading
    /// as it is.</remarks>
    internal static HostThemePreference? ForTextColors(HostTextColors? colors)
    {
        // No foreground colour means no reading at all, as opposed to a System no-decision.
        if (colors?.Foreground is not { } foreground) return null;
        var preference = ForTextColor(foreground);
        if (preference == HostThemePreference.System) return preference;
        // Alpha below 0.99 counts as translucent; its luma then says little about what is visible,
        // so it cannot veto the ink.
        if (colors.Background is not { } background || background.Alpha < 0.99)
            return preference;
        // Example: dark ink (luma 0.1 → 0.9, Light) on a background of luma 0.2 (Dark) disagrees,
        // giving System.
        return ForSurface(background.Luma) == preference ? preference : HostThemePreference.System;
    }

    /// <remarks>A verified source surface theme wins; next come verified source
    /// text colours. Without either, a placeholder or a canvas text target
    /// reports no signal, and anything else is read from the field's text
    /// colours.</remarks>
    internal static HostThemePreference? For(TextSnapshot snapshot)
    {
        // Only Light or Dark is decisive; a verified System falls through to the colour checks.
        if (snapshot.VerifiedSourceSurfaceTheme is HostThemePreference source
            && source is HostThemePreference.Light or HostThemePreference.Dark)
            return source;

        if (snapshot.VerifiedSourceTextColors is { } verified)
            return ForTextColors(verified);

        // Placeholder text and canvas targets yield null, so a caller's visible-surface reading
        // may apply instead.
        return snapshot.ShowingPlaceholder || snapshot.FieldSignals.CanvasTextTarget
            ? null
            : ForTextColors(snapshot.TextColors);
    }
}

/// <summary>
/// How a host's theme is remembered. The whole map is forgotten when the
/// system theme flips, so a remembered palette can never outlive the
/// appearance it was read under; it holds at most 64 entries. The key is the
/// app id, and for a browser the app id plus the tab host, so one tab's
/// document theme cannot speak for another.
/// </summary>
internal sealed class HostThemeMemory
{
    private const int Capacity = 64;

    private readonly Dictionary<string, HostThemePreference> entries = new(StringComparer.Ordinal);
    private bool? systemIsDark;

    /// <param name="systemIsDark">The base-app system theme at the time of the
    /// reading; a change of it clears every entry.</param>
    internal HostThemePreference Resolve(
        HostThemePreference? read,
        string? key,
        bool systemIsDark)
    {
        // Runs before any lookup so a system flip never serves a palette read under the old theme.
        Observe(systemIsDark);

        if (read is HostThemePreference.Light or HostThemePreference.Dark)
        {
            if (key != null)
            {
                // No eviction rule but capacity: the map is bounded and a
                // recency order would cost more than a remembered palette.
                if (!entries.ContainsKey(key) && entries.Count >= Capacity)
                    entries.Clear();
                entries[key] = read.Value;
            }
            return read.Value;
        }

        // A System or null reading falls back to memory, then to System.
        return key != null && entries.TryGetValue(key, out var remembered)
            ? remembered
            : HostThemePreference.System;
    }

    internal void Observe(bool systemIsDark)
    {
        if (this.systemIsDark == systemIsDark) return;
        entries.Clear();
        this.systemIsDark = systemIsDark;
    }

    /// <remarks>For a browser the theme is per site, so a tab on another site
    /// gets its own. A native window is its app's own palette. A browser
    /// without a host: no remembering.</remarks>
    internal static string? Key(TextSnapshot snapshot)
    {
        var application = snapshot.Application;
        // Non-browsers key by app id alone.
        if (!AppAllowlist.IsBrowser(application.Id)) return application.Id;
        return string.IsNullOrWhiteSpace(application.BrowserHost)
            ? null
            : application.Id + "|" + SiteKey.WithoutWww(application.BrowserHost);
    }
}

/// <summary>
/// The host editor's surface, made explicit: Dark and Light can be held for a
/// target, while System means this target has no known exception. A brand-new
/// browser tab therefore starts from the base app's system theme, without
/// inheriting a colour from another app or another site.
/// </summary>
internal sealed class HostAppearance(Func<bool> systemIsDark)
{
    private readonly HostThemeMemory memory = new();

    /// <param name="visibleSurface">A reading derived from what the host is
    /// already drawing; used when the snapshot itself gives no reading.</param>
    internal bool IsDark(TextSnapshot snapshot, HostThemePreference? visibleSurface = null)
    {
        var read = HostThemeReading.For(snapshot);
        var system = systemIsDark();
        var preference = memory.Resolve(read, HostThemeMemory.Key(snapshot), system);
        // The visible surface only counts when the snapshot gave no reading; it overrides even a
        // remembered value.
        if (read is null && visibleSurface is HostThemePreference.Light or HostThemePreference.Dark)
            preference = visibleSurface.Value;
        DebugLog.Popup(() =>
            $"host theme: colors={(snapshot.ShowingPlaceholder ? "placeholder" : snapshot.TextColors?.ToString() ?? "none")} " +
            $"read={read?.ToString().ToLowerInvariant() ?? "none"} system={(system ? "dark" : "light")} → " +
            $"{preference.ToString().ToLowerInvariant()} surface={visibleSurface?.ToString().ToLowerInvariant() ?? "none"} " +
            $"app={snapshot.Application.Id}");
        // System resolves to the current system theme.
        return preference switch
        {
            HostThemePreference.Light => false,
            HostThemePreference.Dark => true,
            _ => system,
        };
    }

    internal void SystemSettingsChanged() => memory.Observe(systemIsDark());
}
