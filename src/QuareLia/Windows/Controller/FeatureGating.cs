using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Context;
using QuareLia.Windows.Monitoring;

// Texting feature per-app & per-site gating.
namespace QuareLia.Windows.Controller;

/// <summary>The feature toggles at each level: global, per application, per site, and outside the
/// allowlist, plus remembered application names and the manual Proactive preference.</summary>
public sealed record GatingSettings(
    FeatureToggles Global,
    IReadOnlyDictionary<string, FeatureToggles> PerApplication,
    IReadOnlyDictionary<string, FeatureToggles> PerSite,
    FeatureToggles OutsideAllowlist)
{
    /// <summary>Display names of paused applications, keyed by application id.</summary>
    public IReadOnlyDictionary<string, string> ApplicationNames { get; init; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>The manual Proactive preference; null when not set.</summary>
    public bool? ManualProactive { get; init; }

    /// <summary>The shipped settings: nothing set globally, no exceptions, and every feature
    /// off outside the allowlist.</summary>
    public static GatingSettings Default { get; } = new(
        new FeatureToggles(),
        new Dictionary<string, FeatureToggles>(StringComparer.OrdinalIgnoreCase),
        new Dictionary<string, FeatureToggles>(StringComparer.OrdinalIgnoreCase),
        new FeatureToggles(Proactive: false, Correction: false, Completion: false));

    /// <summary>Shipped exceptions merged with user changes; user values override by feature.
    /// <c>docs.google.com</c> is OFF for Proactive, Correction, and Completion.</summary>
    public static IReadOnlyDictionary<string, FeatureToggles> ShippedPerSite { get; } =
        new Dictionary<string, FeatureToggles>(StringComparer.OrdinalIgnoreCase)
        {
            ["docs.google.com"] = new(Proactive: false, Correction: false, Completion: false),
        };
}

/// <summary>One runtime gating policy: the application allowlist and the gating settings.</summary>
public sealed record GatingPolicy(AppAllowlistConfig Allowlist, GatingSettings Settings)
{
    /// <summary>The shipped policy.</summary>
    public static GatingPolicy Default { get; } = new(AppAllowlistConfig.Default, Controller.GatingSettings.Default);

    /// <summary>Live pause state; <see cref="PauseSettings.None"/> unless something is paused.</summary>
    public PauseSettings Pause { get; init; } = PauseSettings.None;
}

/// <summary>
/// Effective, read-only feature gating across listed applications, per-site browser exceptions,
/// and Settings-only outside-allowlist behavior. Mutation stays sealed to <see cref="GatingStore"/>.
/// </summary>
public static class FeatureGate
{
    /// <summary>Returns true when the given feature may emit suggestions for the given application.</summary>
    public static bool IsEnabled(
        AssistFeature feature,
        AppIdentity application,
        GatingPolicy policy,
        string? host = null,
        DateTimeOffset? now = null,
        bool readableCanvasDocument = false)
    {
        application.BrowserPathOn(host);
        host ??= application.BrowserHost;
        var allowlist = policy.Allowlist;
        var settings = policy.Settings;
        // Denied applications and sign-in surfaces are checked before pauses and scope rules, so
        // no per-site or per-app exception can turn a feature back on there.
        if (allowlist.IsDenied(application.Id) || allowlist.IsSignInSurface(host))
        {
            return false;
        }
        // A pause only ever returns false; it never enables a feature that the rules below would
        // turn off.
        if (policy.Pause.IsPaused(application.Id, host, now ?? DateTimeOffset.Now))
        {
            return false;
        }

        // A documented, narrow site/page shape wins over its whole-site exception; every
        // unclassified page keeps that exception, then the narrow application exception decides.
        if (ScopeRule(feature, application, policy, host, readableCanvasDocument) is { } scoped)
        {
            return scoped;
        }
        var inAllowlist = allowlist.IsBrowser(application.Id) || allowlist.IsAllowed(application.Id);
        var defaults = inAllowlist ? settings.Global : settings.OutsideAllowlist;
        // An unset toggle falls back to list membership: on for allowlisted apps and browsers, off
        // elsewhere. For example, Global.Correction null in a browser gives true,
        // OutsideAllowlist.Correction null in an unlisted app gives false.
        return defaults[feature] ?? inAllowlist;
    }

    /// <summary>Whether surrounding-text context may be captured at all. False unless some suggestion
    /// feature (Proactive/Completion directly, Correction only in browsers and allowlisted apps)
    /// may emit for this application and site.</summary>
    public static bool WindowContextNeeded(AppIdentity application, GatingPolicy policy,
        string? host = null, DateTimeOffset? now = null)
    {
        bool On(AssistFeature feature) => IsEnabled(feature, application, policy, host, now);
        if (On(AssistFeature.Proactive) || On(AssistFeature.Completion))
        {
            return true;
        }

        // Correction alone needs context only in browsers and allowlisted apps; an app outside the
        // allowlist with only Correction on still captures nothing.
        if (!On(AssistFeature.Correction))
        {
            return false;
        }
        var allowlist = policy.Allowlist;
        return allowlist.IsBrowser(application.Id) || allowlist.IsAllowed(application.Id);
    }

    /// <summary>The narrow scope rule for this window — site entries first, then the application
    /// entry — or null when no entry covers it.</summary>
    public static bool? ScopeRule(AssistFeature feature, AppIdentity application,
        GatingPolicy policy, string? host = null, bool readableCanvasDocument = false)
    {
        var path = application.BrowserPathOn(host);
        host ??= application.BrowserHost;
        var settings = policy.Settings;
        // The Docs canvas case needs all four conditions; a readable canvas outside a browser, or
        // on another host or a non-document page, keeps the shipped Docs rule.
        var docsCanvas = readableCanvasDocument
            && policy.Allowlist.IsBrowser(application.Id)
            && string.Equals(host, "docs.google.com", StringComparison.OrdinalIgnoreCase)
            && GoogleDocsContextProvider.IsDocumentPage(path);
        // A blank host skips all site entries, so only the exact application entry can decide.
        if (!string.IsNullOrWhiteSpace(host)
            && TrySites(settings.PerSite, GatingSettings.ShippedPerSite, host, path, feature, out var value, docsCanvas))
        {
            return value;
        }
        // Applications answer exact application identities only. The domain-shaped reserved keys
        // remain site memberships and never become application match patterns.
        return TryGet(settings.PerApplication, application.Id, feature, out value) ? value : null;
    }

    /// <summary>Whether this window may learn from what is typed: never where the Proactive scope
    /// rule is off, and only when at least one feature is enabled here.</summary>
    public static bool MemoryLearnsIn(AppIdentity application, GatingPolicy policy, string? host = null,
        DateTimeOffset? now = null)
    {
        // An explicit Proactive off in the scope rule blocks learning even when Correction or
        // Completion is enabled; an unset rule (null) falls through.
        if (ScopeRule(AssistFeature.Proactive, application, policy, host) == false)
        {
            return false;
        }
        return Enum.GetValues<AssistFeature>().Any(
            feature => IsEnabled(feature, application, policy, host, now));
    }

    /// <summary>Whether a feature can be on in at least one known window.</summary>
    public static bool IsReachableAnywhere(AssistFeature feature, GatingSettings settings) =>
        settings.Global[feature] != false || settings.OutsideAllowlist[feature] == true
        || settings.PerApplication.Values.Any(toggles => toggles[feature] == true)
        || settings.PerSite.Values.Any(toggles => toggles[feature] == true)
        || GatingSettings.ShippedPerSite.Values.Any(toggles => toggles[feature] == true);

    /// <summary>Applies each synonym key; a user exception wins inside the same key, otherwise the
    /// narrow shipped sample rule does. Canvas-readable documents skip the shipped Docs sample;
    /// user-entered keys still decide.</summary>
    private static bool TrySites(
        IReadOnlyDictionary<string, FeatureToggles> values,
        IReadOnlyDictionary<string, FeatureToggles> shipped,
        string host,
        string path,
        AssistFeature feature,
        out bool enabled,
        bool readableCanvasDocument = false)
    {
        // Keys are tried in the order the candidates yield them, and the first key with a value
        // wins; within one key the user entry is checked before the shipped one.
        foreach (var key in SiteKey.Candidates(host))
        {
            if (TryGet(values, key, feature, out enabled))
            {
                return true;
            }
            // For a readable canvas document the shipped Docs entry is skipped for Correction and
            // Completion only; Proactive still takes the shipped off value.
            if (readableCanvasDocument
                && feature != AssistFeature.Proactive
                && key.Equals("docs.google.com", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            if (GoogleDocsContextProvider.AppliesOnPage(key, path)
                && TryGet(shipped, key, feature, out enabled))
            {
                return true;
            }
        }
        // No synonym key carried a value for this feature; the false here is not a decision,
        // callers must check the return value.
        enabled = false;
        return false;
    }

    private static bool TryGet(
        IReadOnlyDictionary<string, FeatureToggles> values,
        string key,
        AssistFeature feature,
        out bool enabled)
    {
        // A linear case-insensitive scan rather than an indexer, so a dictionary built with a
        // different comparer still matches. An entry whose toggle for this feature is null counts
        // as no match, and the scan moves on to later keys.
        foreach (var entry in values)
        {
            if (entry.Key.Equals(key, StringComparison.OrdinalIgnoreCase)
                && entry.Value[feature] is { } value)
            {
                enabled = value;
                return true;
            }
        }
        enabled = false;
        return false;
    }
}

/// <summary>
/// The persisted, live gating policy: the path the Settings window toggles and
/// displays. Owns the loaded <see cref="GatingPolicy"/> and rewrites it through the immutable
/// records on every mutation; an equal policy skips the write, every real mutation
/// persists immediately and publishes <see cref="Changed"/>.
/// </summary>
internal sealed class GatingStore
{
    private readonly GatingPersistence? persistence;
    private readonly Func<DateTimeOffset> now;

    internal GatingStore(
        GatingPolicy? policy = null,
        GatingPersistence? persistence = null,
        Func<DateTimeOffset>? now = null)
    {
        // The clock is injected so pause expiry and status text can be evaluated against a fixed
        // time.
        this.now = now ?? (static () => DateTimeOffset.Now);

        if (policy is not null)
        {
            // Persistence stays null on this path, so Replace never saves.
            Policy = policy; // explicit = in-memory (tests and tools): nothing read, nothing written
            return;
        }
        this.persistence = persistence ?? new GatingPersistence(now: this.now);
        var loaded = this.persistence.Load();
        Policy = loaded.Policy;
        // Unreadable sections have already been replaced by defaults in the loaded policy; this
        // only reports how many.
        if (loaded.Lost.Count > 0)
        {
            DevelopmentDiagnostics.ErrorLine(
                $"gating store: {loaded.Lost.Count} unreadable section(s) reset to defaults");
        }
    }

    /// <summary>The live policy — read by the bridge on every suggestion decision.</summary>
    internal GatingPolicy Policy { get; private set; }

    /// <summary>Fires after any mutation that changed the policy (toggles, pauses).</summary>
    internal event EventHandler? Changed;

    internal bool IsEnabled(AssistFeature feature, AppIdentity application, string? host = null)
        => FeatureGate.IsEnabled(feature, application, Policy, host, now());

    /// <summary>The bridge's re-derived native canvas draft and snapshot-carried readable Google
    /// Docs document intentionally compose here: one gating call covers both surfaces.</summary>
    internal bool IsEnabled(AssistFeature feature, TextSnapshot snapshot)
        => FeatureGate.IsEnabled(
            feature, snapshot.Application, Policy, now: now(), readableCanvasDocument:
            snapshot.FieldSignals.CanvasTextTarget
                && (snapshot.NativeCanvasDraft is not null
                    ? NativeCanvasReadPolicy.Allows(snapshot.NativeCanvasDraft.Origin)
                    : snapshot.FieldSignals.ReadableCanvasDocument));

    internal bool WindowContextNeeded(AppIdentity application, string? host = null)
        => FeatureGate.WindowContextNeeded(application, Policy, host, now());

    internal bool MemoryLearnsIn(AppIdentity application, string? host = null)
        => FeatureGate.MemoryLearnsIn(application, Policy, host, now());

    /// <summary>Whether this application or the exact browser page is suspended right now.</summary>
    internal bool IsPaused(string applicationId, string? host = null)
        => Policy.Pause.IsPaused(applicationId, host, now());


    /// <summary>Pauses a scope and remembers the application's name; never enables a gate.</summary>
    internal void Pause(PauseScope scope, PauseUntil until)
    {
        // The new pause is set first and then expired entries are pruned, so the stored pause
        // state never keeps stale entries.
        var settings = Policy.Pause.Setting(scope, until).Pruned(now());
        Replace(Policy with { Pause = settings, Settings = Naming(scope) });
    }

    /// <summary>Convenience for the fixed-duration menu cases.</summary>
    internal void Pause(PauseScope scope, PauseDuration duration)
        => Pause(scope, PauseDurations.Resolve(duration, now()));

    /// <summary>The settings with the paused application's display name recorded, when it has one.</summary>
    private GatingSettings Naming(PauseScope scope)
    {
        // Only application scopes carrying a non-blank name update the name table; any other scope
        // leaves the settings instance unchanged.
        if (scope is not PauseScope.ApplicationScope app || string.IsNullOrWhiteSpace(app.Name))
        {
            return Policy.Settings;
        }
        // The copy keeps the case-insensitive comparer so later lookups by application id ignore
        // case, and an existing name for the same id is overwritten.
        var names = new Dictionary<string, string>(Policy.Settings.ApplicationNames, StringComparer.OrdinalIgnoreCase)
        {
            [app.Id] = app.Name,
        };
        return Policy.Settings with { ApplicationNames = names };
    }

    /// <summary>The global suspension status line; empty when global is not paused.</summary>
    internal string GlobalPauseStatus
        => Policy.Pause.Global is { } global ? global.StatusDescription(now()) : string.Empty;

    /// <summary>The pause menu entries for the current application and focused site.</summary>
    internal IReadOnlyList<PauseMenuModel.Item> PauseMenu(
        PauseMenuModel.AppIdentityRef current, string? host, bool isBrowser, bool allowlisted)
        => PauseMenuModel.Build(current, host, isBrowser, allowlisted, Policy.Pause, now());

    /// <summary>Compact status for the just-selected duration, before the tray text is rebuilt.</summary>
    internal string PauseStatus(PauseUntil until) => until.StatusDescription(now());

    /// <summary>Resumes exactly one scope.</summary>
    internal void Resume(PauseScope scope)
        => Replace(Policy with
        {
            Pause = Policy.Pause.Setting(scope, null).Pruned(now()),
        });

    /// <summary>Removes expired entries; nothing changes when none expired.</summary>
    internal void PruneExpiredPauses()
    {
        var pruned = Policy.Pause.Pruned(now());
        // Record equality lets an unchanged prune return early, so nothing is saved and Changed
        // does not fire.
        if (pruned == Policy.Pause)
        {
            return;
        }
        Replace(Policy with { Pause = pruned });
    }

    /// <summary>Rows for the Settings paused list.</summary>
    internal IReadOnlyList<PausedAppsModel.Row> PausedRows()
        => PausedAppsModel.Rows(Policy.Pause, Policy.Settings.ApplicationNames, now());

    internal DateTimeOffset? NextPauseExpiry() => PausedAppsModel.NextExpiry(Policy.Pause, now());

    /// <summary>Whether the app behind this window may be observed: only supported surfaces and
    /// fields that are not off-limits; canvas text targets always, otherwise when Correction is on,
    /// or Proactive or Completion is on where the field permits completion.</summary>
    internal bool ShouldObserve(AppIdentity application, AccessibilityFieldSignals signals)
    {
        if (!AppSurfacePolicy.IsSupported(application, signals)
            || InputFieldClassifier.IsOffLimits(signals))
        {
            return false;
        }
        // Canvas text targets are observed whatever the feature toggles say, because the canvas
        // gating decision is made later per snapshot.
        if (signals.CanvasTextTarget)
        {
            return true;
        }
        if (IsEnabled(AssistFeature.Correction, application))
        {
            return true;
        }
        // Proactive and Completion only justify observing where the field permits completion;
        // Correction does not need that.
        return InputFieldClassifier.PermitsCompletion(application, signals)
            && (IsEnabled(AssistFeature.Proactive, application)
                || IsEnabled(AssistFeature.Completion, application));
    }

    /// <summary>Whether the feature is globally on; an unset value counts as on.</summary>
    internal bool IsGloballyEnabled(AssistFeature feature) => Policy.Settings.Global[feature] ?? true;

    /// <summary>Sets the global on/off for a feature; null clears the explicit value.</summary>
    internal void SetGlobal(AssistFeature feature, bool? enabled)
    {
        var toggles = feature switch
        {
            AssistFeature.Proactive => Policy.Settings.Global with { Proactive = enabled },
            AssistFeature.Correction => Policy.Settings.Global with { Correction = enabled },
            AssistFeature.Completion => Policy.Settings.Global with { Completion = enabled },
            _ => Policy.Settings.Global,
        };
        Replace(Policy with { Settings = Policy.Settings with { Global = toggles } });
    }

    /// <summary>Sets the manual Proactive preference.</summary>
    internal void SetManualProactive(bool? enabled)
        => Replace(Policy with { Settings = Policy.Settings with { ManualProactive = enabled } });

    internal void Replace(GatingPolicy replacement)
    {
        // Record equality compares the dictionaries by reference, so a rebuilt dictionary with the
        // same contents still counts as a change and is saved.
        if (Policy == replacement)
        {
            return;
        }
        // The policy is assigned before saving and raising Changed, so handlers read the new
        // policy; a throw from Save leaves it assigned but unannounced.
        Policy = replacement;
        persistence?.Save(Policy);
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
