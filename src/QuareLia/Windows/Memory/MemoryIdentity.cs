using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using QuareLia.Windows.Controller;
using QuareLia.Windows.LLM;

namespace QuareLia.Windows.Memory;

// How one place's conversation is named: a messaging app chat by its displayed name, a website
// chat by the copied page address. Shared by send memory and read memory.
internal static class MemoryIdentity
{
    internal const string SendPageKind = "page";

    // The place prefix; null if the place names nothing.
    internal static (string Prefix, string? Pretty)? Place(string appId, string appName, string host, bool isBrowser)
    {
        if (isBrowser)
            return string.IsNullOrEmpty(host) ? null : ("web:" + host.ToLowerInvariant(), host.ToLowerInvariant());
        return string.IsNullOrEmpty(appId) ? null : ("app:" + appId.ToLowerInvariant(), appName);
    }

    private static string Visible(string text)
        => MemoryText.Join(text.EnumerateRunes().Where(r => Rune.GetUnicodeCategory(r) != UnicodeCategory.Format));

    // The conversation's durable key: the page for web pages without a provider or for public
    // comments, else the chat address, else the chat name, else the single-partner key.
    internal static string? ConversationKey(bool isBrowser, bool hasProvider, string pageUrl,
        string chatName, string appName, IReadOnlyList<MemoryTurn> turns, bool? isGroup,
        string? chatAddress = null, bool publicComment = false, string kind = "chat")
    {
        // Public comments are keyed by their given address when there is one, else by the page.
        if ((isBrowser && !hasProvider) || publicComment)
        {
            // The comment's own address wins only for public comments with a nonblank address; a
            // browser page without a provider always falls back to the page address.
            string target = publicComment && MemoryText.Strip(chatAddress ?? "") is { Length: > 0 } mine ? mine : pageUrl;
            string page = MemoryText.PageKey(target);
            return page.Length > 0 ? "page:" + page : null;
        }
        if (MemoryText.ChatAddress(chatAddress) is { } address) return address.Key;
        string? name = ChatName(chatName, appName);
        if (name != null) return "title:" + name;
        // Partner keying applies only to a chat known not to be a group; an unknown group state or
        // another kind yields no key.
        if (isGroup != false || kind != "chat") return null;
        List<string> partners = turns.Where(t => !t.FromUser)
            .Select(t => MemoryText.IsPlaceholderSender(t.Sender) ? "" : MemoryText.Key(t.Sender))
            .Distinct(StringComparer.Ordinal).ToList();
        // Exactly one distinct partner is required and it must not be empty, so two partners, a
        // placeholder-only partner or no partner turns at all yield null.
        return partners is [{ Length: > 0 } partner] ? "private:" + partner : null;
    }

    // Whether the chat is a group: what was said, else what the chat's signs show.
    internal static bool? IsGroup(ChatKind? said, string kind, string? chatName, IReadOnlyList<MemoryTurn> turns)
        => said is { } saidKind ? saidKind == ChatKind.Group : Sign(null, null, kind, null, chatName, turns).Group;

    // Whether the chat is a group and who is speaking, read from the address's kind, the
    // reader's kind, the person, the chat name and the turns.
    internal static (bool? Group, string? Person) Sign(ChatKind? addressKind, ChatKind? readerKind,
        string kind, string? person, string? chatName, IReadOnlyList<MemoryTurn> turns)
    {
        (string? group, string? spoke) = MemoryText.ReadSign(kind, addressKind, readerKind, person, chatName, turns);
        // Any read value other than "group" counts as a private chat; only a missing value stays
        // unknown.
        return (group is null ? null : group == "group", spoke);
    }

    internal static string? Person(string? person)
    {
        // Bidirectional marks are dropped before the check, and a name made only of format
        // characters counts as absent.
        string raw = MemoryText.Strip(new string((person ?? "").Where(c => !MemoryText.IsBidiMark(c)).ToArray()));
        return Visible(raw).Length > 0 ? MemoryText.PhoneForm(raw) : null;
    }

    // The displayed chat name as a usable memory identity: present, not the application's own
    // name (a dock/window title can degrade to that), spoken in the same phone form as turns.
    internal static string? ChatName(string? chatName, string appName)
    {
        string raw = MemoryText.Strip(new string((chatName ?? "").Where(c => !MemoryText.IsBidiMark(c)).ToArray()));
        string visible = Visible(raw);
        // The app-name check compares visible text ignoring case, so a title equal to the
        // application's name is rejected even with hidden marks or other casing.
        return visible.Length > 0 && !string.Equals(visible, Visible(appName), StringComparison.OrdinalIgnoreCase)
            ? MemoryText.PhoneForm(raw) : null;
    }

    // Turns from others whose sender is only a placeholder get an empty sender.
    internal static List<MemoryTurn> WithoutPlaceholders(IEnumerable<MemoryTurn> turns)
        => turns.Select(t => t.FromUser || !MemoryText.IsPlaceholderSender(t.Sender) ? t : t with { Sender = "" }).ToList();

    // Turns rebuilt from a chat context in SENDER|MESSAGE form: marker lines dropped, senders in
    // phone form, lines without a sender joined to the turn before; null without that header.
    internal static List<MemoryTurn>? ChatTurns(string context)
    {
        // Public-comment, group and reply-target markers are peeled off in that order before the
        // header is checked.
        string[] lines = SuggestionEngine.SplitReplyTarget(SuggestionEngine.SplitGroupMarker(SuggestionEngine.SplitPublicCommentMarker(context).Text).Text).Text.Split('\n');
        if (lines.Length == 0 || lines[0] != "SENDER|MESSAGE") return null;
        List<MemoryTurn> turns = new();
        foreach (string raw in lines.Skip(1))
        {
            if (SuggestionEngine.IsContextMarkerLine(raw)) continue;
            int bar = raw.IndexOf('|');
            // A bar at position zero gives no sender, so that line is treated like a continuation
            // line.
            if (bar > 0)
            {
                string sp = MemoryText.PhoneForm(MemoryText.Strip(raw[..bar]));
                string tx = MemoryText.Strip(raw[(bar + 1)..]);
                // A sender reading "[USER]" after phone form marks the user's own turn; lines with
                // empty message text are skipped.
                if (tx.Length > 0) turns.Add(new MemoryTurn(sp, tx, sp == "[USER]"));
            }
            else if (turns.Count > 0 && MemoryText.Strip(raw).Length > 0)
                turns[^1] = turns[^1] with { Text = turns[^1].Text + "\n" + MemoryText.Strip(raw) };
        }
        return turns;
    }

    // Turns from a website observation body's own lines. A line carrying its own [USER]/[OTHER]
    // prefix is classified by it; any other line is tagged by matching it against the current
    // send pairs — a line mirroring what we sent reads as [USER], everything else as [OTHER].
    internal static List<MemoryTurn> WebsiteTurns(string observation, IReadOnlyList<string> ownTexts)
        => WebsiteChange.ContentLines(observation).Select(raw =>
        {
            string line = raw;
            bool? taken = null;
            // A speaker tag counts only at the line's start or after a list marker.
            Match tag = Regex.Match(raw, @"\[(?:USER|OTHER)\]: ");
            // Only a tag at the start, or after "- ", "+ " or a numbered marker like "3. ",
            // counts; the list marker is kept and only the tag is cut out.
            if (tag.Success && Regex.IsMatch(raw[..tag.Index], @"^(?:[-+] |\d+\. )?$"))
            {
                taken = tag.Value.StartsWith("[USER]", StringComparison.Ordinal);
                line = raw[..tag.Index] + raw[(tag.Index + tag.Length)..];
            }
            // Without a tag, any match against one of our sent texts makes the line the user's.
            return new MemoryTurn("", line, taken ?? ownTexts.Any(own => MemoryText.MatchSend(own, line) != null));
        }).ToList();

    // The conversation's kind from the website's surface: chat, email thread or comments; null
    // when the provider does not say.
    internal static string? Kind(string? websiteSurface) => websiteSurface switch
    {
        "chat_conversation" => "chat",
        "email_thread" => "email",
        "comments_section" => "comments",
        _ => null,
    };
}
