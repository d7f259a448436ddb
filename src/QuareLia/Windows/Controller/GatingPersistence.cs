using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace QuareLia.Windows.Controller;

/// <summary>
/// The gating controller's settings, on disk.
/// </summary>
/// <remarks>
/// One document holds the per-application and per-site settings, the application names, the
/// pause state, the manual proactive switch and whatever the app-owned defaults were changed to.
/// </remarks>
internal sealed class GatingPersistence
{
    internal const int CurrentSchemaVersion = 1;

    static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true,
    };

    readonly string path;
    readonly Func<DateTimeOffset> now;

    public GatingPersistence(string? path = null, Func<DateTimeOffset>? now = null)
    {
        this.path = path ?? AppPaths.Combine($"gating.{AppURLScheme.Current}.json");
        this.now = now ?? (() => DateTimeOffset.Now);
    }

    /// <summary>
    /// What was on disk. A document that cannot be read comes back as the defaults, with the whole
    /// document named lost. Within a readable document, a section or entry that will not decode is
    /// named lost on its own and the rest is kept.
    /// </summary>
    internal LoadResult Load()
    {
        if (!File.Exists(path))
        {
            return new LoadResult(GatingPolicy.Default, Array.Empty<string>());
        }

        JsonNode? parsed;
        try
        {
            parsed = JsonNode.Parse(File.ReadAllText(path));
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new LoadResult(GatingPolicy.Default, new[] { "<document>" });
        }

        if (parsed is not JsonObject document)
        {
            return new LoadResult(GatingPolicy.Default, new[] { "<document>" });
        }

        var lost = new List<string>();
        var perApplication = Entries<FeatureToggles>(document, "perApplication", lost);
        var perSite = Entries<FeatureToggles>(document, "perSite", lost);
        var applicationNames = Entries<string>(document, "applicationNames", lost);
        var pause = Section(document, "pause", PauseSettings.None, lost);
        var manualProactive = Section<bool?>(document, "manualProactive", null, lost);
        var appOwned = Section<PersistedAppOwned?>(document, "appOwned", null, lost);

        var policy = GatingPolicy.Default with
        {
            Settings = GatingPolicy.Default.Settings with
            {
                PerApplication = perApplication,
                PerSite = SiteKey.Migrate(perSite),
                ApplicationNames = applicationNames,
                ManualProactive = manualProactive,
            },
            Pause = (pause with { Sites = SiteKey.Migrate(pause.Sites) }).Pruned(now()),
        };
        if (appOwned is not null)
        {
            policy = policy with
            {
                Allowlist = appOwned.Allowlist ?? policy.Allowlist,
                Settings = policy.Settings with
                {
                    Global = appOwned.Global ?? policy.Settings.Global,
                    OutsideAllowlist = appOwned.OutsideAllowlist ?? policy.Settings.OutsideAllowlist,
                },
            };
        }

        return new LoadResult(policy, lost);
    }

    /// <summary>
    /// Atomic, write-then-rename. A crash mid-write has to leave the previous document in place
    /// rather than an empty one.
    /// </summary>
    internal void Save(GatingPolicy policy)
    {
        var document = new PersistedPolicy(
            SchemaVersion: CurrentSchemaVersion,
            PerApplication: policy.Settings.PerApplication,
            PerSite: policy.Settings.PerSite,
            ApplicationNames: policy.Settings.ApplicationNames,
            Pause: policy.Pause,
            ManualProactive: policy.Settings.ManualProactive,
            AppOwned: AppOwned(policy));
        try
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var temporary = path + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(document, Options));
            File.Move(temporary, path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The user's settings for this session still stand; they simply will not survive a
            // restart. The diagnostics stream receives no user content, so name only the failure.
            DevelopmentDiagnostics.ErrorLine($"gating store unwritable; settings will not survive restart: {ex.GetType().Name}");
        }
    }

    // Only what differs from the defaults: the allowlist, the global toggles and the toggles
    // outside the allowlist. A policy with none of them changed writes no `appOwned` key.
    static PersistedAppOwned? AppOwned(GatingPolicy policy)
    {
        var defaults = GatingPolicy.Default;
        var allowlist = ReferenceEquals(policy.Allowlist, defaults.Allowlist) ? null : policy.Allowlist;
        var global = policy.Settings.Global == defaults.Settings.Global ? null : policy.Settings.Global;
        var outside = policy.Settings.OutsideAllowlist == defaults.Settings.OutsideAllowlist
            ? null : policy.Settings.OutsideAllowlist;
        if (allowlist is null && global is null && outside is null)
        {
            return null;
        }

        return new PersistedAppOwned(allowlist, global, outside);
    }

    // A section that will not decode is set aside wholesale rather than half-restored.
    static T Section<T>(JsonObject document, string key, T fallback, List<string> lost)
    {
        if (!document.TryGetPropertyValue(key, out var node) || node is null)
        {
            return fallback;
        }

        try
        {
            var value = node.Deserialize<T>(Options);
            return value ?? fallback;
        }
        catch (JsonException)
        {
            lost.Add(key);
            return fallback;
        }
    }

    // An entry that will not decode is set aside on its own. Losing one verdict is not losing
    // the twenty before it.
    static IReadOnlyDictionary<string, T> Entries<T>(JsonObject document, string key, List<string> lost)
    {
        var result = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
        if (!document.TryGetPropertyValue(key, out var node) || node is null)
        {
            return result;
        }

        if (node is not JsonObject section)
        {
            lost.Add(key);
            return result;
        }

        foreach (var entry in section)
        {
            if (entry.Value is null)
            {
                continue;
            }

            try
            {
                var value = entry.Value.Deserialize<T>(Options);
                if (value is not null)
                {
                    result[entry.Key] = value;
                }
            }
            catch (JsonException)
            {
                lost.Add(key + "." + entry.Key);
            }
        }

        return result;
    }

    /// <summary>What came off disk: a policy the app can act on, and whatever it could not restore.</summary>
    /// <param name="Lost">Data it would not load, named only by its kind and key.</param>
    internal readonly record struct LoadResult(
        GatingPolicy Policy,
        IReadOnlyList<string> Lost);

    sealed record PersistedPolicy(
        int SchemaVersion,
        IReadOnlyDictionary<string, FeatureToggles> PerApplication,
        IReadOnlyDictionary<string, FeatureToggles> PerSite,
        IReadOnlyDictionary<string, string> ApplicationNames,
        PauseSettings Pause,
        bool? ManualProactive,
        PersistedAppOwned? AppOwned);

    sealed record PersistedAppOwned(
        AppAllowlistConfig? Allowlist,
        FeatureToggles? Global,
        FeatureToggles? OutsideAllowlist);
}
