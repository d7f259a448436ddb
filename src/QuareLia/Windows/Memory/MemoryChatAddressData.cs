/*
 * Describes, as data only, how to recognize conversation addresses of web messaging and mail
 * services. Each Service pairs a name and its hosts with a regular expression over the address
 * path and fragment, the capture groups that together form the conversation id, and Kind rules
 * that label a captured value as group or oneToOne. Services holds eleven such entries,
 * LinkedInService picks one of them out by name, and WhatsApp and WeChat are kept outside the
 * array.
 */
using System;

namespace QuareLia.Windows.Memory;

internal static class MemoryChatAddressData
{
    internal static readonly Service[] Services =
    {
        new("slack", new[] { "app.slack.com" },
            @"^/client/(T[A-Z0-9]+)/([CDG][A-Z0-9]+)(?:/thread/\2-[0-9.]+)?/?(?:#|$)",
            new[] { 1, 2 },
            new Kind[]
            {
                new(2, "^D", "oneToOne"),
                new(2, "^[CG]", "group")
            }),
        new("discord", new[] { "discord.com", "discordapp.com", "ptb.discord.com", "canary.discord.com" },
            @"^/channels/(@me|[0-9]+)/([0-9]+)(?:[/#]|$)",
            new[] { 2 },
            new Kind[]
            {
                new(1, "^[0-9]+$", "group")
            }),
        new("messenger", new[] { "facebook.com", "messenger.com" },
            @"^/(?:messages/)?(?:e2ee/)?t/([0-9A-Za-z._-]+)(?:[/#]|$)",
            new[] { 1 },
            Array.Empty<Kind>()),
        new("linkedin", new[] { "linkedin.com" },
            @"^/messaging/thread/(2-[A-Za-z0-9_+-]+)(?:=|%3D|%3d|[/#]|$)",
            new[] { 1 },
            Array.Empty<Kind>()),
        new("x", new[] { "x.com", "twitter.com" },
            @"^/(?:i/chat|messages)/(g?[0-9]+(?:-[0-9]+)?)(?:[/#]|$)",
            new[] { 1 },
            new Kind[]
            {
                new(1, "^g[0-9]+$", "group"),
                new(1, "^[0-9]+-[0-9]+$", "oneToOne")
            }),
        new("reddit", new[] { "reddit.com", "chat.reddit.com" },
            @"^/(?:chat/)?room/!([A-Za-z0-9_-]+)(?::|%3A|%3a|[/#]|$)",
            new[] { 1 },
            Array.Empty<Kind>()),
        new("telegram", new[] { "web.telegram.org" },
            @"^/[a-z]/?#(-?[0-9]+|@[A-Za-z0-9_]+)$",
            new[] { 1 },
            new Kind[]
            {
                new(1, "^-[0-9]+$", "group"),
                new(1, "^[0-9]+$", "oneToOne")
            }),
        new("googlechat", new[] { "chat.google.com", "mail.google.com" },
            @"^/(?:(?:u/[0-9]+/)?app/chat/|(?:mail|chat)/u/[0-9]+/?#chat/(?:dm|space)/)([A-Za-z0-9_-]{8,})(?:[/?#]|$)",
            new[] { 1 },
            Array.Empty<Kind>()),
        new("gmail", new[] { "mail.google.com" },
            @"^/mail/u/([0-9]+)/?#(?:[^/?]+/)+([A-Za-z0-9]{16,})(?:[?/]|$)",
            new[] { 1, 2 },
            Array.Empty<Kind>()),
        new("outlook", new[] { "outlook.live.com", "outlook.office.com", "outlook.office365.com", "outlook.cloud.microsoft" },
            @"^/mail/(?:[^#]*/)?id/([^/#]+)",
            new[] { 1 },
            Array.Empty<Kind>()),
        new("instagram", new[] { "instagram.com" },
            @"^/direct/t/([0-9]+)(?:[/?#]|$)",
            new[] { 1 },
            Array.Empty<Kind>())
    };

    /// <summary>The services whose address rules MemoryText reads apart from <see cref="Services"/>' patterns.</summary>
    internal static readonly Service LinkedInService = Array.Find(Services, s => s.Name == "linkedin")!;

    /// <summary>
    /// The pattern accepts only the bare root path, so the address itself carries nothing that
    /// tells one chat from another.
    /// </summary>
    internal static readonly Service WhatsAppService = new("whatsapp", new[] { "web.whatsapp.com" },
        @"^/$", new[] { 1 }, Array.Empty<Kind>());

    /// <summary>
    /// The lookahead rejects the bare root path and accepts any longer path.
    /// </summary>
    internal static readonly Service WeChatService = new("wechat", new[] { "web.wechat.com", "wx.qq.com" },
        @"^/(?!$).+$", new[] { 1 }, Array.Empty<Kind>());

    /// <summary>
    /// Value is the label that applies when Pattern matches the text of capture group Capture from
    /// the owning Service's pattern.
    /// </summary>
    internal sealed record Kind(int Capture, string Pattern, string Value);

    /// <summary>
    /// Id lists capture group numbers that together form the id: slack uses workspace and channel,
    /// and discord uses channel only. Record equality compares these arrays by reference.
    /// </summary>
    internal sealed record Service(
        string Name,
        string[] Hosts,
        string Pattern,
        int[] Id,
        Kind[] Kinds);
}
