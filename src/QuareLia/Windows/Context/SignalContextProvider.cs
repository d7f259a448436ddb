using System;
using QuareLia.Windows.Accessibility;

namespace QuareLia.Windows.Context;

/// <summary>
/// Signal Desktop. Its composer copies drafts as web custom data under <c>text/signal</c>, so rich
/// corrections are written back through <see cref="SignalRichText"/>.
/// </summary>
internal sealed class SignalContextProvider : IAppContextProvider
{
    public bool Supports(AppIdentity application, AccessibilityFieldSignals signals) =>
        application.Id.Equals("signal", StringComparison.OrdinalIgnoreCase);

    public AppBehaviorOverrides BehaviorOverrides => AppBehaviorOverrides.None;

    public WindowsHostOverrides HostOverrides { get; } = new(
        Apply: new ApplyOverrides(RichReplaceViaSignalWebData: true));
}
