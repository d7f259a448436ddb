using System;
using System.Collections.Generic;
using System.Linq;
using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Context;

namespace QuareLia.Windows.Controller;

/// <summary>Immutable application gate. Exact/child ids; browsers gated by title. Denied beats allowed.</summary>
public sealed class AppAllowlistConfig
{
    /// <summary>Exact executable-based Word identity matched.</summary>
    public const string WordApplicationId = "winword";
    /// <summary>Exact executable-based OneNote identity matched.</summary>
    public const string OneNoteApplicationId = "onenote";
    /// <summary>Exact package-family Sticky Notes identity matched.</summary>
    public const string StickyNotesApplicationId = "microsoft.microsoftstickynotes_8wekyb3d8bbwe";

    /// <summary>Creates an immutable gate. Null lists use the built-in defaults.</summary>
    public AppAllowlistConfig(
        IEnumerable<string>? allowedApplicationIds = null,
        IEnumerable<string>? browserApplicationIds = null,
        IEnumerable<string>? browserTitleKeywords = null,
        IEnumerable<string>? deniedApplicationIds = null,
        IEnumerable<string>? signInHostLabels = null,
        IEnumerable<string>? messagingApplicationIds = null,
        IEnumerable<string>? emailApplicationIds = null,
        IEnumerable<string>? documentApplicationIds = null)
    {
        // Each list is copied into a new case-insensitive set, so changing the caller's collection
        // later leaves this gate unchanged. An empty list does not fall back to the defaults; it
        // leaves that list empty.
        AllowedApplicationIds = Set(allowedApplicationIds ?? DefaultAllowedApplicationIds);
        BrowserApplicationIds = Set(browserApplicationIds ?? DefaultBrowserApplicationIds);
        // Keywords keep their order and are not trimmed or filtered, unlike the id sets, and go to
        // the title check exactly as given.
        BrowserTitleKeywords = (browserTitleKeywords ?? DefaultBrowserTitleKeywords).ToArray();
        // Passing an empty denied list removes every built-in block, so terminals and editors
        // become allowed wherever the allowed or browser lists match them.
        DeniedApplicationIds = Set(deniedApplicationIds ?? DefaultDeniedApplicationIds);
        SignInHostLabels = Set(signInHostLabels ?? DefaultSignInHostLabels);
        MessagingApplicationIds = Set(messagingApplicationIds ?? DefaultMessagingApplicationIds);
        EmailApplicationIds = Set(emailApplicationIds ?? DefaultEmailApplicationIds);
        DocumentApplicationIds = Set(documentApplicationIds ?? DefaultDocumentApplicationIds);
    }

    /// <summary>Non-browser application ids, exact or dot-child prefix; never raw titles.</summary>
    public IReadOnlySet<string> AllowedApplicationIds { get; }
    /// <summary>Browser identities whose title must contain a keyword.</summary>
    public IReadOnlySet<string> BrowserApplicationIds { get; }
    /// <summary>Service or media words matched against browser titles.</summary>
    public IReadOnlyList<string> BrowserTitleKeywords { get; }
    /// <summary>Terminal, remote, editor, virtual-machine identities; overrides allowed.</summary>
    public IReadOnlySet<string> DeniedApplicationIds { get; }
    /// <summary>URL host labels that announce authentication or account service.</summary>
    public IReadOnlySet<string> SignInHostLabels { get; }
    /// <summary>Personal messaging apps.</summary>
    public IReadOnlySet<string> MessagingApplicationIds { get; }
    /// <summary>Email apps.</summary>
    public IReadOnlySet<string> EmailApplicationIds { get; }
    /// <summary>Notes/document apps.</summary>
    public IReadOnlySet<string> DocumentApplicationIds { get; }

    /// <summary>True for terminal/editor/remote/virtual-machine identities, even when explicitly allowed.</summary>
    public bool IsDenied(string applicationId) => Matches(applicationId, DeniedApplicationIds);
    /// <summary>True for approved browser identities whose title may further allow or deny.</summary>
    public bool IsBrowser(string applicationId) => Matches(applicationId, BrowserApplicationIds);
    /// <summary>True for personal messaging apps only.</summary>
    public bool IsMessaging(string applicationId) => InCategory(applicationId,MessagingApplicationIds);
    /// <summary>True for email apps only.</summary>
    public bool IsEmail(string applicationId) => InCategory(applicationId,EmailApplicationIds);
    /// <summary>True for notes/document apps only.</summary>
    public bool IsDocument(string applicationId) => InCategory(applicationId,DocumentApplicationIds);

    /// <summary>True only for exact/child-namespace allowed apps or browsers that are not denied.</summary>
    public bool IsAllowed(string applicationId) =>
        !string.IsNullOrWhiteSpace(applicationId) && !IsDenied(applicationId)
        && (Matches(applicationId, AllowedApplicationIds) || IsBrowser(applicationId));

    /// <summary>Evaluates a browser host/path and window title.</summary>
    public bool IsAllowedInBrowser(AppIdentity application, string? host = null)
    {
        // The path is worked out from the host the caller passed, before the fallback below
        // replaces a null host with the window's own browser host.
        var url = application.BrowserPathOn(host);
        host ??= application.BrowserHost;
        // A null or empty host counts as unrecognized and is never looked up in the registry.
        var recognized = !string.IsNullOrEmpty(host) && AppContextRegistry.HasProviderForHost(host, url);
        return SurfaceCategories.IsAllowedInBrowser(
            IsBrowser(application.Id), host,
            application.WindowTitle, recognized, BrowserTitleKeywords, url);
    }
    /// <summary>True when a host label before the registrable domain announces authentication or account service.</summary>
    public bool IsSignInSurface(string host)
    {
        if (string.IsNullOrWhiteSpace(host)) return false;
        // A trailing dot is removed and empty labels are dropped, so "login.example.com." splits
        // into three labels.
        var labels = host.Trim().TrimEnd('.').Split('.', StringSplitOptions.RemoveEmptyEntries);
        // The last two labels are taken as the registrable domain and are never checked.
        // "login.example.com" matches on "login", while "login.com" has only two labels and does
        // not match. A suffix of two labels such as "co.uk" makes the domain label count too, so
        // "login.example.co.uk" checks both "login" and "example".
        return labels.Length > 2 && labels[..^2].Any(SignInHostLabels.Contains);
    }

    /// <summary>
    /// Blank entries are dropped and the rest are trimmed. Duplicates that differ only in case
    /// merge into one entry.
    /// </summary>
    private static HashSet<string> Set(IEnumerable<string> values) => new(
        values.Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value.Trim()),
        StringComparer.OrdinalIgnoreCase);

    // Exact id or dot-child only: "msedgewebview2" is not `msedge` and "xterminal" is not
    // `terminal`.
    private static bool Matches(string applicationId, IReadOnlySet<string> values)
    {
        // An empty id returns false before any prefix test. Without this, StartsWith could match
        // "." entries.
        if (string.IsNullOrWhiteSpace(applicationId)) return false;
        var id = applicationId.Trim();
        // The added dot gives prefix matching on whole segments, so "msedge.beta" matches "msedge"
        // but "msedgewebview2" does not. A denied "code" also blocks "code.anything".
        return values.Any(value => id.Equals(value, StringComparison.OrdinalIgnoreCase)
            || id.StartsWith(value + ".", StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// Category tests match the exact trimmed id only, with no dot-child match. "slack.beta" can
    /// therefore pass IsAllowed while IsMessaging returns false for it.
    /// </summary>
    private static bool InCategory(string applicationId, IReadOnlySet<string> values)
        => !string.IsNullOrWhiteSpace(applicationId) && values.Contains(applicationId.Trim());

    /// <summary>Apps whose executable identity is approved.</summary>
    public static IReadOnlySet<string> DefaultAllowedApplicationIds { get; } = Set([
        "notepad", "ms-teams", "teams", "slack", "whatsapp.root",
        "discord", "discordcanary", "discordptb", "signal",
        "telegram",
        "38833ff26ba1d.unigrampreview_g9c9v27vpyspw",
        "olk",
        "obsidian",
        "winword",
        "notion",
        "spark desktop",
        "onenote",
        "microsoft.microsoftstickynotes_8wekyb3d8bbwe"]);

    /// <summary>Default browser identities; navigation still needs keywords.</summary>
    public static IReadOnlySet<string> DefaultBrowserApplicationIds { get; } = Set(["chrome", "msedge", "brave", "aside", "firefox"]);
    /// <summary>Browser service or media keywords.</summary>
    public static IReadOnlyList<string> DefaultBrowserTitleKeywords { get; } = SurfaceCategories.BrowserTitleKeywords;
    /// <summary>Personal messaging identities.</summary>
    public static IReadOnlySet<string> DefaultMessagingApplicationIds { get; } = Set([
        "ms-teams", "teams", "slack", "whatsapp.root",
        "discord", "discordcanary", "discordptb", "signal", "telegram",
        "38833ff26ba1d.unigrampreview_g9c9v27vpyspw"]);
    /// <summary>Mail identities.</summary>
    public static IReadOnlySet<string> DefaultEmailApplicationIds { get; } = Set(["olk", "spark desktop"]);
    /// <summary>Notes/document identities.</summary>
    public static IReadOnlySet<string> DefaultDocumentApplicationIds { get; } = Set([
        "notepad",
        "obsidian",
        "winword",
        "notion",
        "onenote", "microsoft.microsoftstickynotes_8wekyb3d8bbwe"]);

    /// <summary>Built-in denied identities.</summary>
    public static IReadOnlySet<string> DefaultDeniedApplicationIds { get; } = Set([
        // Terminals
        "windowsterminal", "wt", "cmd", "powershell", "pwsh", "conhost", "openconsole",
        "alacritty", "wezterm-gui", "wezterm", "hyper", "tabby", "mintty", "putty",
        "warp", "rio",
        // Editors and IDEs
        "code", "code - insiders", "codium", "cursor", "windsurf", "zed",
        "devenv", "idea64", "idea", "pycharm64", "pycharm", "webstorm64", "webstorm",
        "rider64", "rider", "clion64", "clion", "goland64", "goland", "phpstorm64", "phpstorm",
        "rubymine64", "rubymine", "datagrip64", "datagrip", "fleet", "jetbrains-toolbox",
        "studio64", "studio", "sublime_text", "notepad++", "eclipse", "netbeans64", "netbeans",
        "qtcreator", "rstudio", "emacs", "gvim", "vim", "atom",
        // Remote access and virtual machines
        "mstsc", "msrdc", "msrdcw", "vmconnect", "anydesk", "teamviewer", "parsecd",
        "vncviewer", "tvnviewer", "rdcman", "mremoteng", "wfica32", "virtualboxvm"]);

    /// <summary>URL host labels announcing authentication or account service.</summary>
    public static IReadOnlySet<string> DefaultSignInHostLabels { get; } = Set([
        "login", "logon", "signin", "sign-in", "signon", "sign-on", "account", "accounts",
        "auth", "oauth", "sso", "idp"]);

    /// <summary>Built-in immutable application policy.</summary>
    public static AppAllowlistConfig Default { get; } = new();
}

/// <summary>Static access to the default immutable application policy.</summary>
public static class AppAllowlist
{
    /// <summary>Default positive application policy, excluding denies and browser titles.</summary>
    public static bool IsAllowed(string applicationId) => AppAllowlistConfig.Default.IsAllowed(applicationId);
    /// <summary>Default terminal/editor/remote denial policy.</summary>
    public static bool IsDenied(string applicationId) => AppAllowlistConfig.Default.IsDenied(applicationId);
    /// <summary>Default browser identity classifier.</summary>
    public static bool IsBrowser(string applicationId) => AppAllowlistConfig.Default.IsBrowser(applicationId);
    /// <summary>Default application, host/path and title policy.</summary>
    public static bool IsAllowedInBrowser(AppIdentity application, string? host = null)
        => AppAllowlistConfig.Default.IsAllowedInBrowser(application, host);
    /// <summary>Default sign-in surface policy.</summary>
    public static bool IsSignInSurface(string host) => AppAllowlistConfig.Default.IsSignInSurface(host);
}
