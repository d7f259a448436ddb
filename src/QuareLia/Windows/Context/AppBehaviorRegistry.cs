using System;
using System.Collections.Generic;
using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Controller;

namespace QuareLia.Windows.Context;

/// <summary>Composes providers, applications, and hosts into one session's profiles.</summary>
internal static class AppBehaviorRegistry
{
    // Applications delivered through the Electron engine as contenteditable
    // surfaces. Their shared engine traits belong in ElectronBase rather than
    // repeated per product. "spark desktop" is the Windows build's
    // space-separated process name.
    private static readonly HashSet<string> ElectronApplications =
        new(new[] { "ms-teams", "teams", "slack", "discord", "discordcanary", "discordptb", "signal", "obsidian", "notion", "spark desktop" },
            StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// One shared instance backs both the Electron and browser bases, so a change here alters
    /// blank-line handling for both families.
    /// </summary>
    private static readonly SelectionOverrides WebEditorBlankLines =
        new(AxSelectionDropsBlankLines: true, PasteBlankLinesAsBlocks: true);

    // ── Bases ──

    internal static readonly AppBehaviorOverrides ElectronBase = new(
        DraftReconcile: new DraftReconcileOverrides(true),
        Visibility: new VisibilityOverrides(LatestMessageVisibilityPolicy.JumpButtonOrCollapsedRows),
        TextExtraction: new TextExtractionOverrides(SkipExpensiveTextFallbacks: true),
        Selection: WebEditorBlankLines);

    // Shared by the word-processor host family (the Swift DocumentBase):
    // document hosts carry no placeholder rules.
    internal static readonly AppBehaviorOverrides DocumentBase = new(
        Placeholder: new PlaceholderOverrides(Array.Empty<PlaceholderRule>()));

    private static IReadOnlyList<PlaceholderRule> CanvasPlaceholderRules()
    {
        // One slot beyond the standard rules, so the canvas-specific rule always sits last, after
        // every standard rule.
        PlaceholderRule[] rules = new PlaceholderRule[PlaceholderProfile.Standard.Count + 1];
        int i = 0;
        foreach (PlaceholderRule rule in PlaceholderProfile.Standard)
        {
            rules[i++] = rule;
        }

        // i equals Standard.Count here; with three standard rules the array has four entries and
        // this writes index 3.
        rules[i] = PlaceholderRule.TrailingNewlineChromeUnlessBlankBlock;
        return rules;
    }

    /// <summary>
    /// Unlike DocumentBase's empty list, this replaces the rules with the standard set plus one, so
    /// a browser host never ends up without placeholder rules.
    /// </summary>
    internal static readonly AppBehaviorOverrides BrowserBase = new(
        Placeholder: new PlaceholderOverrides(CanvasPlaceholderRules()),
        Selection: WebEditorBlankLines);

    /// <summary>
    /// Keys are matched case-insensitively against AppIdentity.Id, the same way as
    /// ElectronApplications.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, AppBehaviorOverrides> PerApplication =
        new Dictionary<string, AppBehaviorOverrides>(StringComparer.OrdinalIgnoreCase)
        {
            ["obsidian"] = new(Llm: new LlmOverrides(MarkdownSurface: true)),
            ["whatsapp.root"] = new(Llm: new LlmOverrides(MarkdownSurface: true)),
        };

    /// <summary>
    /// ApplyOverrides and CaretOverrides take their arguments by position; only the last slot is
    /// set and every null keeps the default, so inserting a parameter shifts which setting these
    /// entries hit.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, WindowsHostOverrides> PerApplicationHost =
        new Dictionary<string, WindowsHostOverrides>(StringComparer.OrdinalIgnoreCase)
        {
            ["obsidian"] = new(Apply: new ApplyOverrides(null, null, null, null, null, null, null, null, null, true)),
            ["firefox"] = new(Caret: new CaretOverrides(null, null, null, null, true)),
        };

    /// <summary>
    /// Whether the application (or the given browser host) is a document
    /// composition surface.
    /// </summary>
    internal static bool IsDocumentComposition(AppIdentity application, string? browserHost = null)
    {
        // An explicit browserHost takes precedence over the one the identity carries.
        return SurfaceCategories.IsDocumentComposition(AppAllowlistConfig.Default.IsDocument(application.Id),
                                                       browserHost ?? application.BrowserHost,
                                                       application.BrowserPathOn(browserHost));
    }

    /// <summary>
    /// Composition order, later wins, provider first then app (Swift
    /// AppBehaviorRegistry.compose(provider:application:)).
    /// </summary>
    internal static AppBehaviorProfile Profile(AppIdentity application,
                                               AppBehaviorOverrides? providerOverrides = null)
    {
        // Membership tests are independent, so an identity matching several sets gets each base,
        // applied in Compose's fixed order rather than in this order.
        AppBehaviorOverrides? electronBase = ElectronApplications.Contains(application.Id) ? ElectronBase : null;
        AppBehaviorOverrides? documentBase = AppAllowlistConfig.Default.IsDocument(application.Id)
            ? DocumentBase : null;
        AppBehaviorOverrides? browserBase = AppAllowlist.IsBrowser(application.Id) ? BrowserBase : null;
        // A miss leaves applicationOverrides null, which Compose skips.
        PerApplication.TryGetValue(application.Id, out AppBehaviorOverrides? applicationOverrides);
        return Compose(electronBase, documentBase, browserBase, providerOverrides, applicationOverrides);
    }

    /// <summary>Per-host presentation composition (Swift compose(host:modifiers:)).</summary>
    internal static WindowsHostProfile HostProfile(AppIdentity application,
                                                   WindowsHostOverrides? providerOverrides = null)
    {
        // Provider host overrides go on first and per-application ones last, so the
        // per-application entry wins wherever both set a field.
        WindowsHostProfile profile = WindowsHostProfile.Default;
        if (providerOverrides is not null)
        {
            profile = profile.Applying(providerOverrides);
        }

        return PerApplicationHost.TryGetValue(application.Id, out WindowsHostOverrides? hostOverrides)
            ? profile.Applying(hostOverrides)
            : profile;
    }

    /// <summary>
    /// Sequenced merge: later layers win. Takes the layers directly because
    /// their sources (the <c>IAppContextProvider.BehaviorOverrides</c>
    /// requirement and the resolved classification) live above this type
    /// (Swift compose(provider:application:)).
    /// </summary>
    internal static AppBehaviorProfile Compose(AppBehaviorOverrides? electronBase,
                                               AppBehaviorOverrides? documentBase,
                                               AppBehaviorOverrides? browserBase,
                                               AppBehaviorOverrides? provider,
                                               AppBehaviorOverrides? application)
    {
        AppBehaviorProfile profile = AppBehaviorProfile.Default;
        // The order of this array is the precedence: each later non-null layer overwrites fields
        // set by earlier ones, so application overrides beat the provider, which beats every base.
        foreach (AppBehaviorOverrides? layer in new[] { electronBase, documentBase, browserBase, provider, application })
        {
            // Null layers are skipped, so all-null input returns Default itself.
            if (layer is not null)
            {
                profile = profile.Applying(layer);
            }
        }

        // With no layers applied this is the shared Default instance, not a copy.
        return profile;
    }
}
