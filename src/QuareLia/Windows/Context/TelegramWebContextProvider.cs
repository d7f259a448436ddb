using System;
using System.Collections.Generic;
using QuareLia.Windows.Accessibility;

namespace QuareLia.Windows.Context;

/// <summary>
/// Telegram in a browser, chosen by host. Its composer marks styles with its own classes, so a
/// rich paragraph is rebuilt through <see cref="TelegramWebRichText"/>.
/// </summary>
internal sealed class TelegramWebContextProvider : IAppContextProvider
{
    public bool Supports(AppIdentity application, AccessibilityFieldSignals signals) => false;

    public IReadOnlySet<string> SupportedHosts { get; } =
        new HashSet<string>(StringComparer.Ordinal) { "web.telegram.org" };

    /// <summary>
    /// The host's first label is the bare "web", so as for WhatsApp web a title must carry a longer
    /// label to match.
    /// </summary>
    public int MinimumTitleMatchLabelLength => 4;

    public AppBehaviorOverrides BehaviorOverrides => AppBehaviorOverrides.None;

    public WindowsHostOverrides HostOverrides { get; } = new(
        Apply: new ApplyOverrides(RichParagraphViaHtmlClipboard: true));

    public bool RichParagraphHtmlTelegramMarkup => true;
}
