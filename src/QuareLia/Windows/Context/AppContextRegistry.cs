using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Controller;
using QuareLia.Windows.LLM;
using QuareLia.Windows.Memory;
using QuareLia.Windows.Monitoring;

namespace QuareLia.Windows.Context;

/// Resolves which context provider handles an element, from the host a web app runs in, or from
/// the application identity for a native app.
public static class AppContextRegistry
{
    /// <summary>
    /// `WithFieldRoute` takes the first match in this array, so the order here matters.
    /// </summary>
    internal static readonly IAppContextProvider[] Providers =
    [
        new TeamsContextProvider(),
        new TeamsWebContextProvider(),
        new SlackContextProvider(),
        new SlackWebContextProvider(),
        new WhatsAppContextProvider(),
        new WhatsAppWebContextProvider(),
        new DiscordContextProvider(),
        new DiscordWebContextProvider(),
        new SignalContextProvider(),
        new TelegramContextProvider(),
        new UnigramContextProvider(),
        new TelegramWebContextProvider(),
        new OutlookWebContextProvider(),
        new ObsidianContextProvider(),
        new NotionContextProvider(),
        new SparkContextProvider(),
        new LinkedInContextProvider(),
        new GoogleDocsContextProvider(),
        new GmailContextProvider(),
        new YahooMailContextProvider(),
        new RedditContextProvider(),
        new XContextProvider(),
        new ProductHuntContextProvider(),
        new FacebookContextProvider(),
        new InstagramContextProvider(),
        new GoogleChatContextProvider()
    ];

    /// Field signals that carry nothing, for routing by application and host alone.
    private static readonly AccessibilityFieldSignals AnyField = new(
        "", null, null, null, null, null, false, false, false);

    /// Routes by the browser host and path when there is one, else by the application identity.
    private static IAppContextProvider? Route(
        AppIdentity? application,
        AccessibilityFieldSignals signals,
        string? windowTitle = null) =>
        ProviderRouting.Route(
            Providers, application, signals, application?.BrowserHost, windowTitle, application?.BrowserPath);

    /// HasProvider at the element level, from signals already read.
    public static bool HasProvider(AppIdentity? application, AccessibilityFieldSignals signals) =>
        Route(application, signals) is not null;

    /// Completes `signals` with the supported domain of a provider that serves the focused field,
    /// when no provider answers for the page itself.
    internal static AccessibilityFieldSignals WithFieldRoute(
        AppIdentity application, AccessibilityFieldSignals signals, AccessibilityTree? tree)
    {
        // Nothing changes without a non-empty browser host or a focused field. It also stays the
        // same when a served host is already set, so repeated calls keep the first result.
        var host = application.BrowserHost;
        if (host is not { Length: > 0 } || tree?.Focused is not { } field
            || signals.ServedFieldHost is not null) return signals;
        // A provider that answers for the page itself takes priority, so the field route is only a
        // fallback.
        if (Route(application, signals) is not null) return signals;
        // Providers are tried in array order, and the first one that both matches the host and
        // serves the field wins. Reordering `Providers` can change which domain is recorded.
        foreach (var provider in Providers)
        {
            // Each supported domain is tested on its own, so the recorded domain is the specific
            // entry that matched, not the whole set.
            var domain = provider.SupportedHosts.FirstOrDefault(domain =>
                ProviderRouting.MatchesHost(new HashSet<string> { domain }, host));
            if (domain is not null && provider.ServesField(field))
                return signals with { ServedFieldHost = domain };
        }
        return signals;
    }

    /// A browser page that no provider reads.
    internal static bool IsGenericWebsite(TextSnapshot snapshot) =>
        AppAllowlist.IsBrowser(snapshot.Application.Id)
            && ProviderFor(snapshot) is null;

    /// The observation of a page no provider reads, with the user's own recent texts for its host.
    internal static string WebsiteObservation(ProviderRead read)
    {
        // Without a focused field there is nothing to observe, so the result is empty.
        if (read.Tree?.Focused is not { } field) return "";
        var host = read.Field.Application.BrowserHost;
        return GenericWebsiteObservation.Read(field,
            MemoryOwnTexts.Merge(
                WebsiteAuthorship.Shared.Recent(host),
                LocalMemory.Shared.OwnTextsForHost(host ?? "")));
    }

    public static bool HasProvider(TextSnapshot snapshot) =>
        HasProvider(snapshot.Application, snapshot.FieldSignals);

    /// <summary>
    /// Routing uses the application and host alone, with no field signals.
    /// </summary>
    public static bool HasProvider(AppIdentity application) =>
        HasProvider(application, AnyField);

    /// The display name of a stored place: an `app:` place takes the name of the provider it
    /// routes to, formatting characters are stripped, and a `web:` place drops a leading "www.".
    public static string PlaceName(string placeKey, string storedName)
    {
        // When an `app:` key has no routed provider name, or an empty one, the stored name is
        // kept. A bare "app:" key (length 4) is never routed.
        var name = storedName;
        if (placeKey.StartsWith("app:", StringComparison.Ordinal) && placeKey.Length > 4)
            if (Route(new(placeKey[4..], storedName, ""), AnyField)?.ApplicationName is { Length: > 0 } resolved)
                name = resolved;
        // Bidi marks and isolates must not survive into a prompt.
        var clean = SwiftText.TrimmingWhitespacesAndNewlines(new string(name.Where(c => c is not
            ('\u2066' or '\u2067' or '\u2068' or '\u2069' or '\u200E' or '\u200F' or (>= '\u202A' and <= '\u202E')))
            .ToArray()));
        if (placeKey.StartsWith("web:", StringComparison.Ordinal)
            && clean.Length > 4 && clean.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
            clean = clean[4..];
        return clean;
    }

    /// Whether any provider answers for the web host (and optional path).
    public static bool HasProviderForHost(string host, string? path = null) =>
        ProviderRouting.HasProviderForHost(Providers, host, path);

    /// The supported domain a provider matches for the host.
    public static string? SiteDomain(string host) => ProviderRouting.SiteDomain(Providers, host);

    /// App behaviour, with the routed provider's overrides.
    public static AppBehaviorProfile Profile(TextSnapshot snapshot) =>
        AppBehaviorRegistry.Profile(
            snapshot.Application, Route(snapshot.Application, snapshot.FieldSignals)?.BehaviorOverrides);

    /// <summary>
    /// Routing uses the application and host alone, with no field signals.
    /// </summary>
    public static AppBehaviorProfile Profile(AppIdentity application) =>
        AppBehaviorRegistry.Profile(application, Route(application, AnyField)?.BehaviorOverrides);

    internal static WindowsHostProfile HostProfile(
        AppIdentity application,
        AccessibilityFieldSignals signals) =>
        AppBehaviorRegistry.HostProfile(
            application, Route(application, signals)?.HostOverrides);

    internal static WindowsHostProfile HostProfile(TextSnapshot snapshot) =>
        HostProfile(snapshot.Application, snapshot.FieldSignals);

    /// <summary>
    /// The window title is always passed here, unlike in `DocumentProvider`.
    /// </summary>
    internal static IAppContextProvider? ProviderFor(TextSnapshot snapshot) =>
        Route(snapshot.Application, snapshot.FieldSignals, snapshot.Application.WindowTitle);

    internal static bool ForcesDocumentMode(AppIdentity application, AccessibilityFieldSignals signals) =>
        DocumentProvider(application, signals) is { FormatsDocumentBody: true };

    /// <summary>
    /// The window title takes part only for browsers, where it can tell pages apart.
    /// </summary>
    internal static IAppContextProvider? DocumentProvider(
        AppIdentity application,
        AccessibilityFieldSignals signals) =>
        Route(application, signals,
            AppAllowlist.IsBrowser(application.Id) ? application.WindowTitle : null);

    internal static bool DraftIsAutoMention(string draft, TextSnapshot snapshot, AccessibilityTree? tree) =>
        // Routed without the application identity: only the browser page decides.
        AppAllowlist.IsBrowser(snapshot.Application.Id)
        && (ProviderRouting.Route(Providers, null, snapshot.FieldSignals, snapshot.Application.BrowserHost,
                snapshot.Application.WindowTitle, snapshot.Application.BrowserPath)
            ?.DraftIsAutoMention(draft, new(snapshot, tree)) ?? false);

    internal static bool DraftIsReplyQuote(string draft, TextSnapshot snapshot, AccessibilityTree? tree) =>
        // `?? false`: no provider means no reply quote
        ProviderFor(snapshot)?.DraftIsReplyQuote(draft, new ProviderRead(snapshot, tree)) ?? false;

    internal static bool ReadsFieldSubtree(
        AppIdentity application,
        AccessibilityFieldSignals signals) =>
        Route(application, signals)?.ReadsFieldSubtree ?? false;

    internal static Func<AccessibilityElement, string>? InlineImageNamer(
        AppIdentity application,
        AccessibilityFieldSignals signals) =>
        Route(application, signals) is { } provider ? provider.InlineImageText : null;

    internal static IReadOnlyList<InlineEmojiRepair.Run>? FieldRuns(
        AppIdentity application, AccessibilityFieldSignals signals,
        AccessibilityElement field, string value)
    {
        var provider = Route(application, signals);
        // Null when no provider routes.
        return provider?.FieldRuns(field, value);
    }

    internal static bool EmptyObjectReplacementIsChrome(TextSnapshot snapshot) =>
        ProviderFor(snapshot)?.EmptyObjectReplacementIsChrome ?? false;

    internal static bool BoundsTextWindowByText(AppIdentity application, AccessibilityFieldSignals signals) =>
        Route(application, signals)?.BoundsTextWindowByText ?? false;

    internal static bool ReadsTextAsPlainText(AppIdentity application, AccessibilityFieldSignals signals) =>
        Route(application, signals)?.ReadsTextAsPlainText ?? false;

    internal static bool ReadsDocumentFromValue(AppIdentity application, AccessibilityFieldSignals signals) =>
        Route(application, signals)?.ReadsDocumentFromValue ?? false;

    internal static bool LastLineReplaceTakesLineBreak(TextSnapshot snapshot) =>
        ProviderFor(snapshot)?.LastLineReplaceTakesLineBreak(snapshot.FieldSignals) ?? false;

    internal static bool RichParagraphHtmlTelegramMarkup(TextSnapshot snapshot) =>
        ProviderFor(snapshot)?.RichParagraphHtmlTelegramMarkup ?? false;

    internal static bool ReadsCompositionFromInputMethod(
        AppIdentity application, AccessibilityFieldSignals signals) =>
        Route(application, signals)?.ReadsCompositionFromInputMethod ?? false;

    /// The distinct canvas text target classes the providers declare.
    internal static IReadOnlyList<string> CanvasTextTargetClasses { get; } =
        Providers.Select(provider => provider.CanvasTextTargetClass)
            .OfType<string>().Distinct(StringComparer.Ordinal).ToArray();

    /// The canvas editor of the host's provider, routed only for a browser app with a host.
    /// Null when no provider answers, or when it names no text target class or caret identifier.
    internal static CanvasEditor? CanvasEditorFor(AppIdentity application)
    {
        // Canvas editors are looked up only for browsers with a non-empty host. Routing ignores
        // the window title and field signals.
        if (!AppAllowlist.IsBrowser(application.Id)
            || application.BrowserHost is not { Length: > 0 } host) return null;
        var provider = ProviderRouting.Route(Providers, application, AnyField, host,
            null, application.BrowserPath);
        // Both a text target class and a caret identifier are required. The page class is
        // optional.
        return provider is { CanvasTextTargetClass: { } textTargetClass, CanvasCaretDomIdentifier: { } caretId }
            ? new CanvasEditor(textTargetClass, caretId, provider.CanvasPageClass)
            : null;
    }

    /// The writing context around the draft field. `fieldOnly` reads the draft alone and no
    /// window text. Returns null when the field carries no draft.
    internal static WritingContext? WritingContext(
        TextSnapshot snapshot,
        CompositionState composition,
        AccessibilityTree? tree = null,
        IWindowScreen? screen = null,
        bool fieldOnly = false)
    {
        return Read(Providers, snapshot, composition, tree,
            SignedInIdentityStore.Shared, screen, fieldOnly);
    }

    internal static WritingContext? Read(
        IReadOnlyList<IAppContextProvider> providers,
        TextSnapshot snapshot,
        CompositionState composition,
        AccessibilityTree? tree,
        SignedInIdentityStore identities,
        IWindowScreen? screen = null,
        bool fieldOnly = false)
    {
        var application = snapshot.Application;
        var isDocument = snapshot.DocumentTail is not null;
        // A document in a native app routes without the window title. A browser, or a chat field,
        // keeps the title so routing can tell pages apart.
        var provider = ProviderRouting.Route(providers, application, snapshot.FieldSignals,
            application.BrowserHost,
            isDocument && !AppAllowlist.IsBrowser(application.Id) ? null : application.WindowTitle,
            application.BrowserPath);

        // The host profile, with the routed provider's overrides.
        var host = AppBehaviorRegistry.HostProfile(application, provider?.HostOverrides);

        // A snapshot without a paragraph draft returns null before the `fieldOnly` shortcut. So
        // `fieldOnly` never produces a context for an empty field.
        if (ParagraphDraftSnapshot.From(snapshot) is not { } paragraph) return null;
        if (fieldOnly) return new WritingContext(snapshot, paragraph, "", composition, null) { Host = host, Tree = tree };

        var read = new ProviderRead(snapshot, tree) { Screen = screen };
        // The checks run in a fixed order. A browser page with no provider always gets the generic
        // observation, even when it carries a document tail. Otherwise the document tail picks
        // document text over chat text.
        var windowText = provider is null && AppAllowlist.IsBrowser(application.Id)
            ? WebsiteObservation(read)
            : isDocument
                ? DocumentWindowText(provider, read)
                // Routed again by the host the field itself sits under.
                : ChatWindowText(webHost => ProviderRouting.Route(providers, application, snapshot.FieldSignals,
                    webHost, application.WindowTitle,
                    application.BrowserPathOn(webHost)), read, identities);

        return new WritingContext(snapshot, paragraph, windowText,
            composition,
            ContextGrammar.Conversation(windowText, application.WindowTitle.Trim()))
        { Host = host, Tree = tree };
    }

    /// Window context for the given provider: chat text, document text, or the generic page
    /// observation for a browser page no provider reads.
    internal static string WindowContext(
        IAppContextProvider? provider,
        ProviderRead read,
        SignedInIdentityStore identities)
    {
        // This mirrors the branching in `Read`, but chat text always uses the given provider,
        // whatever host the field sits under.
        if (provider is not null || !AppAllowlist.IsBrowser(read.Field.Application.Id))
        {
            return read.Field.DocumentTail is null
                ? ChatWindowText(_ => provider, read, identities)
                : DocumentWindowText(provider, read);
        }
        else
        {
            return WebsiteObservation(read);
        }
    }

    internal static string DocumentWindowText(IAppContextProvider? provider, ProviderRead read)
    {
        // A null or empty tail gives "" without calling the provider.
        var tail = read.Field.DocumentTail ?? "";
        if (tail.Length == 0) return "";

        // Self-filtering providers format the document body as well, even when they do not declare
        // `FormatsDocumentBody`.
        return provider is { FormatsDocumentBody: true } or { SelfSufficientColumnExtraction: true }
            ? provider.FormatDocumentBody(WindowText.Cleanup(tail), read)
            : WindowText.Cleanup(tail);
    }

    internal static string ChatWindowText(
        Func<string?, IAppContextProvider?> route,
        ProviderRead read,
        SignedInIdentityStore identities)
    {
        var snapshot = read.Field;
        var root = read.Tree?.Root;
        var field = read.Tree?.Focused;
        // The field's own frame is in points. Without a tree element, the snapshot's pixel bounds
        // are converted to points. A field 50 points wide or narrower yields no chat text, so
        // small inputs such as search boxes get no window context.
        if ((field?.Frame ?? InPoints(snapshot.FieldBounds, snapshot.PixelsPerPoint)) is not { Width: > 50 } frame)
            return "";
        // Routed by the host the focused field sits under.
        var host = field is null ? snapshot.Application.BrowserHost : ColumnWalk.BrowserHostForRouting(field);
        var provider = route(host);
        if (provider is not null)
        {
            // The signed-in handle is recorded for each application and host before extraction,
            // even if the extraction then yields nothing.
            identities.Record(provider.SignedInHandle(read), SignedInIdentityStore.Scope(snapshot.Application.Id, host));
            // A provider supplies a transcript it already knows, order and speaker included.
            var structuredWindowContext = provider.ExtractContext(read);
            // The provider's own transcript wins when it is long enough. Raw text over 40
            // characters counts. Shorter text counts only if the provider filters itself or the
            // formatted result parses as structured. Otherwise the column walk below is tried.
            if (structuredWindowContext.Length > 0
                && provider.FormatContext(WindowText.Cleanup(structuredWindowContext)) is { Length: > 0 } structured
                // A short result counts only when the provider self-filters or the text is structured.
                && (SwiftText.Count(structuredWindowContext) > 40 || provider.SelfSufficientColumnExtraction
                    || ContextGrammar.IsStructured(structured)))
                return AppendReplyAndGroup(structured, provider, read);
            // A self-filtering provider that found nothing returns empty. It never falls back to
            // the column walk, so unrelated window text cannot leak in.
            if (provider.SelfSufficientColumnExtraction) return "";
        }
        var windowText = "";
        if (root is not null && field is not null)
        {
            // The chat panel first, then the whole window when the panel yields too little.
            if (ColumnWalk.ChatPanelRoot(field, frame) is { } panel)
                windowText = ColumnWalk.OrderedColumnText(panel, frame.MinX, frame.MaxX, frame.MinY, field);
            // If the chat panel gives 200 characters or fewer, the whole window is walked from the
            // root. The same field bounds and the same top edge are used.
            if (SwiftText.Count(windowText) <= 200)
                windowText = ColumnWalk.OrderedColumnText(root, frame.MinX, frame.MaxX, frame.MinY, field);
        }
        // Window text of 200 characters or fewer is treated as noise. This check also covers the
        // case where there is no tree or no focused field.
        if (SwiftText.Count(windowText) <= 200) return "";
        if (provider is not null)
        {
            // The walked text goes through the provider's formatter and then gets the reply and
            // group lines, just like a structured transcript.
            return AppendReplyAndGroup(provider.FormatContext(WindowText.Cleanup(windowText)), provider, read);
        }

        return WindowText.Cleanup(windowText);
    }

    /// <summary>
    /// Example: bounds 200 pixels wide at 2.0 pixels per point give a frame 100 points wide.
    /// </summary>
    private static ElementFrame InPoints(ScreenRect bounds, double pixelsPerPoint) =>
        new(bounds.X / pixelsPerPoint, bounds.Y / pixelsPerPoint,
            bounds.Width / pixelsPerPoint, bounds.Height / pixelsPerPoint);

    /// The provider's reply target, group flag and public comment surface appended as structural
    /// lines.
    internal static string AppendReplyAndGroup(string formatted, IAppContextProvider provider, ProviderRead read)
    {
        var withMark = provider.AppendReplyTarget(formatted, read);
        // Structural lines take the form "IS_GROUP|true" or "IS_GROUP|false". The line is left out
        // when the provider does not know.
        if (provider.IsGroupChat(read) is { } group) withMark += "\nIS_GROUP|" + (group ? "true" : "false");
        // Any surface other than `Post` is written as "reply".
        if (provider.PublicComment(read) is { } surface) withMark += "\nPUBLIC_COMMENT|" + (surface == PublicCommentSurface.Post ? "post" : "reply");
        return withMark;
    }
}

internal static class ChatEvidence
{
    internal static AccessibilityElement? WebArea(ProviderRead read)
    {
        AccessibilityElement? first = null;
        // The loop keeps overwriting `first`, so the result is the outermost web area above the
        // field, not the nearest one.
        for (var element = read.Tree?.Focused; element is not null; element = element.Parent)
            if (element.Role == "AXWebArea") first = element;
        // Some trees expose the web area as the root rather than as an ancestor of the field.
        return first ?? (read.Tree?.Root is { Role: "AXWebArea" } root ? root : null);
    }

    /// The URL of the web area, or "".
    internal static string PageUrl(ProviderRead read) => WebArea(read)?.Url ?? "";

    /// `name` when the page URL carries a chat address, else null.
    internal static string? WithChatAddress(ProviderRead read, string? name) =>
        name is not null && MemoryText.ChatAddress(PageUrl(read)) is not null ? name : null;

    internal static string? Cleaned(string? title)
    {
        // An empty conversation key becomes null, so callers treat a blank title as missing.
        var key = ProactiveDetector.ConversationKey(title);
        return key is { Length: > 0 } ? key : null;
    }

    /// The web area's title, cleaned to a conversation key.
    internal static string? PageTitle(ProviderRead read) => Cleaned(WebArea(read)?.Title);

    /// The application's window title, or the root window's own title when that is empty.
    internal static string? WindowTitle(ProviderRead read)
    {
        var announced = read.Field.Application.WindowTitle;
        // Only a root with the window role and a non-empty title can stand in for a missing
        // application title.
        if (announced is not { Length: > 0 })
            announced = read.Tree?.Root is { Role: "AXWindow", Title: { Length: > 0 } roleTitle } ? roleTitle : null;
        return announced;
    }

    internal static string PagePath(ProviderRead read)
    {
        // Only absolute http and https URLs give a path. Anything else, including an empty URL,
        // gives "".
        return Uri.TryCreate(PageUrl(read), UriKind.Absolute, out var uri)
            && uri.Scheme is "http" or "https"
                ? uri.AbsolutePath
                : "";
    }
}

/// Where a hosted page draws its own caret.
internal sealed record CanvasEditor(
    string? TextTargetClass,
    string? CaretDomIdentifier,
    string? PageClass = null);
