/*
 * Classifies the focused app into a completion surface and runs an already-generated reply through
 * the proxy for one correction pass. CompletionSurface.Of sets the chat and email flags and picks
 * a behavior profile. CorrectViaProxyAsync masks the reply and context, sends them to the proxy,
 * then restores the masked values and the user token and trims the result.
 */
using System.Threading;
using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Context;
using QuareLia.Windows.Memory;
using QuareLia.Windows.Monitoring;
using PIIMasker;

namespace QuareLia.Windows.LLM;

internal sealed record CompletionSurface(
    bool IsChatApp,
    bool IsEmailApp,
    AppBehaviorProfile Profile)
{
    /// <summary>
    /// With no app id the default profile is used and no identity is built.
    /// </summary>
    internal static CompletionSurface Of(
        string? appName, string? appId, string? browserHost, string? windowTitle) =>
        new(
            SuggestionEngine.IsChatApp(appName, appId, null),
            SuggestionEngine.IsEmailApp(appId, browserHost, windowTitle, null),
            appId is null ? AppBehaviorProfile.Default : AppContextRegistry.Profile(new AppIdentity(appId, appName, "")));
}

/// <summary>The surface a completion is asked for, resolved from the focused app.</summary>
internal delegate CompletionSurface CompletionSurfaces(string? appName, string? appId, string? browserHost, string? windowTitle);

internal sealed partial class SuggestionEngine : ISuggestionEngine
{
    /// Checks an already-generated reply once, only for "anything wrong?"
    /// — never for an alternative.
    private async Task<ProxyReply?> CorrectViaProxyAsync(
        string text,
        string context,
        CancellationToken token)
    {
        if (proxy is null)
            return null;
        // An empty context is sent as null rather than as an empty string.
        var pieces = await MaskPiecesAsync(
            "proactive spell-check",
            new(
                "correction",
                text,
                context.Length == 0 ? null : context,
                null, null,
                UserName: userName),
            token);
        // If masking yields nothing, the method returns null and the text is never sent to the
        // proxy.
        if (pieces is not { } masked)
            return null;
        // Item1 is the masked request; Item2 holds what Restore needs to put the original values
        // back.
        var redo = await proxy.SuggestAsync(masked.Item1, token);
        if (redo is null)
            return null;
        // Masked values are restored before the user token is restored, and only then is
        // whitespace trimmed.
        var repaired = SwiftText.TrimmingWhitespacesAndNewlines(
            RestoreUserToken(PIIMasker.PrivacyFilter.Restore(redo.Content, masked.Item2), userName));
        // A reply that is empty after trimming counts as no correction. Otherwise only Content is
        // replaced and the proxy reply's other fields are kept.
        return repaired.Length == 0 ? null : redo with { Content = repaired };
    }
}
