/*
 * Supplies context and chat-memory details for Discord in a browser, mostly by passing reads to
 * DiscordContextProvider with the WebClient page shape. Conversation takes the chat name from a
 * page or window title after the "Discord | " marker, and that name drives group detection and
 * chat kind; MemoryChatPerson builds on MemoryChatName, and MemoryChatIsBot builds on the person.
 */
using System;
using System.Collections.Generic;
using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Memory;

namespace QuareLia.Windows.Context;

// Discord running in a browser
internal sealed class DiscordWebContextProvider : IAppContextProvider
{
private const string SiteTitle = "Discord | ";
internal static readonly DiscordContextProvider.PageShape WebClient = new(
    new HashSet<string>(StringComparer.Ordinal)
    {
        "AXButton", "AXMenuButton"
    },
    true);
/// <summary>
/// Always false, so fields are never claimed through this check.
/// </summary>
public bool Supports(AppIdentity application, AccessibilityFieldSignals signals)
{
return false;
}
public IReadOnlySet<string> SupportedHosts { get; } = new HashSet<string>(StringComparer.Ordinal)
{
"discord.com"
};
public bool ReadsHostedPages => false;
public AppBehaviorOverrides BehaviorOverrides { get;
}
= new AppBehaviorOverrides(
    TextExtraction: new TextExtractionOverrides(SkipExpensiveTextFallbacks: true),
    DraftReconcile: new DraftReconcileOverrides(NormalizeForTypedAhead: true),
    Visibility: new VisibilityOverrides(LatestMessagePolicy: LatestMessageVisibilityPolicy.JumpButtonOrCollapsedRows));
public WindowsHostOverrides HostOverrides { get;
}
= new WindowsHostOverrides(
    Caret: new CaretOverrides(AncestorRenderBounds: true),
    Apply: new ApplyOverrides
    {
        WebEditable = true
    });
public string? ExtractContext(ProviderRead read)
{
return DiscordContextProvider.Extract(read, WebClient, "Discord web");
}
public string? FormatContext(string? raw)
{
return DiscordContextProvider.FormatText(raw);
}
public bool? IsGroupChat(ProviderRead read)
{
// Uses the title of a root AXWebArea when it is non-empty, else the window title; a title lacking
// the "Discord | " marker gives null instead of a guess.
bool? isGroup = Conversation(read.Tree?.Root is {
Role: "AXWebArea" } root && root.Title is { Length: > 0 } title
    ? title
    : read.Field.Application.WindowTitle) is { } name
    ? DiscordContextProvider.IsGroupTitle(name)
    : null;
DevelopmentDiagnostics.DevNoticeLineFor("discord-ctx", () => $"Discord web isGroup={isGroup?.ToString().ToLowerInvariant() ?? "nil"}");
return isGroup;
}
public string? MemoryChatName(ProviderRead read)
{
// When the page title lacks the marker, the whole title is used as the name, and "Discord" is
// handed to UnlessAppName as the app's own name.
return ChatEvidence.WithChatAddress(read, MemoryChatEvidence.UnlessAppName(ChatEvidence.PageTitle(read) is { } title
    ? Conversation(title) ?? title
    : null, read, ["Discord"]));
}
public ChatKind? MemoryChatKind(ProviderRead read)
{
return DiscordContextProvider.OneToOneDirectMessage(read, ChatEvidence.WebArea(read)?.Title is { Length: > 0 } title
    ? Conversation(title)
    : null);
}
public string? MemoryChatPerson(ProviderRead read)
{
return DiscordContextProvider.Person(read, MemoryChatName(read));
}
public bool MemoryChatIsBot(ProviderRead read)
{
return DiscordContextProvider.MarksBot(read, MemoryChatPerson(read), WebClient);
}
internal static string? Conversation(string title)
{
// Takes the text after the first marker: "Discord | alice" gives "alice", and a title ending in
// the marker gives an empty string.
var separator = title.IndexOf(SiteTitle, StringComparison.Ordinal);
if (separator >= 0)
{
return title.Substring(separator + SiteTitle.Length);
}
return null;
}
}
