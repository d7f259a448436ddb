using System;
using System.Collections.Generic;
using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Memory;

namespace QuareLia.Windows.Context;

/// <summary>
/// Instagram in a browser: only its direct-message pages are read as conversations.
/// </summary>
internal sealed class InstagramContextProvider : IAppContextProvider
{
    private const string Host = "instagram.com";

    /// <summary>
    /// Whether the provider applies to a page of the declared host: any host but Instagram's is
    /// left to the other checks, and on Instagram only a path that turns into a conversation
    /// address counts; a null path never applies.
    /// </summary>
    internal static bool AppliesOnPage(string declaredHost, string? path)
    {
        if (!string.Equals(declaredHost, Host, StringComparison.OrdinalIgnoreCase)) return true;
        return path is not null && MemoryText.ChatAddress("https://" + Host + path) is not null;
    }

    public bool Supports(AppIdentity application, AccessibilityFieldSignals signals) => false;

    public IReadOnlySet<string> SupportedHosts { get; } =
        new HashSet<string>(StringComparer.Ordinal) { Host };

    /// <summary>
    /// As for Google Chat, only some paths of the host apply, so no label is long enough to match
    /// by window title and the provider is reached only through its host.
    /// </summary>
    public int MinimumTitleMatchLabelLength => int.MaxValue;

    public AppBehaviorOverrides BehaviorOverrides => AppBehaviorOverrides.None;
}
