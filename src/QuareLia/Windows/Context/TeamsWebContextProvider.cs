using System;
using System.Collections.Generic;
using QuareLia.Windows.Accessibility;

namespace QuareLia.Windows.Context;

/// <summary>
/// Microsoft Teams in a browser: the same web client the desktop app hosts, so the conversation is
/// read as the desktop provider reads it; chosen by host, never by app identity.
/// </summary>
internal sealed class TeamsWebContextProvider : IAppContextProvider
{
    private static readonly IAppContextProvider Teams = new TeamsContextProvider();

    public bool Supports(AppIdentity application, AccessibilityFieldSignals signals) => false;

    public IReadOnlySet<string> SupportedHosts { get; } =
        new HashSet<string>(StringComparer.Ordinal) { "teams.microsoft.com", "teams.live.com" };

    public AppBehaviorOverrides BehaviorOverrides => Teams.BehaviorOverrides;

    public WindowsHostOverrides HostOverrides => Teams.HostOverrides;

    public string ExtractContext(ProviderRead read) => Teams.ExtractContext(read);

    public bool? IsGroupChat(ProviderRead read) => Teams.IsGroupChat(read);
}
