using System;
using System.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using QuareLia.Windows.Accessibility;
using QuareLia.Windows.Memory;

namespace QuareLia.Windows.Context;

/// <summary>
/// Google Chat: the selected conversation's main region, its turns rebuilt from the DOM identifiers
/// of each message round's parts, and the conversation's kind from the page's own row lists.
/// </summary>
internal sealed class GoogleChatContextProvider : IAppContextProvider
{
    internal const string Host = "chat.google.com";

    /// <summary>
    /// Whether the provider applies: on any other host always, and on Chat's own host only on a page
    /// whose address names a conversation (<see cref="MemoryText.ChatAddress"/>).
    /// </summary>
    internal static bool AppliesOnPage(string declaredHost, string path)
    {
        if (!string.Equals(declaredHost, Host, StringComparison.OrdinalIgnoreCase)) return true;
        // Only a path that turns into a conversation address with the host counts; a null path
        // never applies on the Chat host.
        return path is not null && MemoryText.ChatAddress("https://" + Host + path) is not null;
    }

    /// <summary>
    /// A message part's DOM identifier: the message round's stable id (at least eight characters),
    /// a slash, and the part's own id.
    /// </summary>
    private static readonly Regex MessagePart = new("^([A-Za-z0-9_-]{8,})/[A-Za-z0-9_-]{4,}$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// The chat behind a Chat page: the selected conversation's main region, its name, and whether
    /// its row is in the 1:1 (<c>dm/</c>) list or the group (<c>space/</c>) list;
    /// <see langword="null"/> kind while no such row is found.
    /// </summary>
    private sealed record Chat(AccessibilityElement Main, string? Name, ChatKind? Kind);

    public bool Supports(AppIdentity application, AccessibilityFieldSignals signals) => false;
    public IReadOnlySet<string> SupportedHosts { get; } = new HashSet<string>(new[] { Host }, StringComparer.Ordinal);

    /// <summary>
    /// No label is ever long enough to match by window title, so this provider is reached only
    /// through its host.
    /// </summary>
    public int MinimumTitleMatchLabelLength => int.MaxValue;

    public bool SelfSufficientColumnExtraction => true;

    /// <summary>
    /// The chat's turns, one per message round in tree order, blank while no conversation is open.
    /// A round's speaker is the text of its first heading, carried over from earlier rounds when it
    /// has none; a round whose text sits nearer the right edge of its region is the reader's own.
    /// </summary>
    public string ExtractContext(ProviderRead read)
    {
        var chat = Open(read);
        return chat is null ? "" : ContextGrammar.Render(Turns(chat));
    }

    public AppBehaviorOverrides BehaviorOverrides => AppBehaviorOverrides.None;
    public bool? IsGroupChat(ProviderRead read) => Open(read)?.Kind switch
    {
        ChatKind.OneToOne => false,
        ChatKind.Group => true,
        _ => null,
    };
    public string? MemoryChatName(ProviderRead read) => Open(read)?.Name;
    public ChatKind? MemoryChatKind(ProviderRead read) => Open(read)?.Kind;
    public string? MemoryChatPerson(ProviderRead read) => Open(read) is { Kind: ChatKind.OneToOne, Name: { } name } ? name : null;

    /// <summary>
    /// Opens the conversation the tree shows: the realm is the last segment of the chat key taken
    /// from the web area's address, the main landmark (the focused element, its nearest ancestor
    /// landmark, or the first one in the page) gives the name, and the first row identifier naming
    /// the realm in the <c>dm/</c> or <c>space/</c> list gives the kind.
    /// </summary>
    private static Chat? Open(ProviderRead read)
    {
        if (read.Tree is not { Root: { } root, Focused: { } focused })
            return null;
        // The outermost web area above the focus is taken, not the nearest, so a nested frame's
        // web area never supplies the address; with none above, the root counts only when it is
        // one itself.
        var web = WebArea(focused) ?? (root.Role == "AXWebArea" ? root : null);
        if (MemoryText.ChatAddress(web?.Url) is not { Key: var key })
            return null;
        // The realm is the text after the key's last slash, or the whole key when it has no slash,
        // since LastIndexOf then gives -1 and the slice starts at zero.
        var realm = key[(key.LastIndexOf('/') + 1)..];
        var main = focused.Subrole == "AXLandmarkMain"
            ? focused
            : WebProviderSupport.NearestAncestor(focused, 60,
                element => element.Subrole == "AXLandmarkMain") ?? Descendants(web!)
                .FirstOrDefault(element => element.Subrole == "AXLandmarkMain");
        if (main is null || Label(main) is not { } name)
            return null;
        ChatKind? kind = null;
        // Only the first row naming the realm decides the kind; a later row in the other list is
        // never looked at.
        foreach (var element in Descendants(web!))
        {
            if (element.DomIdentifier is not { } id)
                continue;
            if (IsRowOf(id, "dm/", realm))
                kind = ChatKind.OneToOne;
            else if (IsRowOf(id, "space/", realm))
                kind = ChatKind.Group;
            if (kind is not null)
                break;
        }
        return new Chat(main, name, kind);
    }

    /// <summary>
    /// Whether a row identifier names <paramref name="id"/> in the given list: the prefix and the id
    /// end on a segment boundary, since the ids themselves carry dashes.
    /// </summary>
    private static bool IsRowOf(string row, string prefix, string id) =>
        row.StartsWith(prefix + id, StringComparison.Ordinal)
        && (row.Length == prefix.Length + id.Length || row[prefix.Length + id.Length] == '/');

    private static List<ContextGrammar.Turn> Turns(Chat chat)
    {
        // Parts are grouped by the round's stable id, and a separate list keeps first-seen order,
        // because the dictionary's enumeration order is not the tree order the turns must follow.
        var parts = new Dictionary<string, List<AccessibilityElement>>(StringComparer.Ordinal);
        var order = new List<string>();
        foreach (var element in Descendants(chat.Main))
        {
            if (element.DomIdentifier is not { } id)
                continue;
            var match = MessagePart.Match(id);
            if (!match.Success)
                continue;
            var stable = match.Groups[1].Value;
            if (!parts.TryGetValue(stable, out var group))
            {
                parts[stable] = group = new List<AccessibilityElement>();
                order.Add(stable);
            }

            group.Add(element);
        }

        var turns = new List<ContextGrammar.Turn>();
        // The speaker persists across rounds, so a round with no heading is attributed to the last
        // heading seen.
        var speaker = "";
        foreach (var stable in order)
        {
            if (Around(parts[stable]) is not { } row)
                continue;
            var heading = Descendants(row).FirstOrDefault(element => element.Role == "AXHeading");
            if (heading is not null && HeadingText(heading) is { } name)
                speaker = name;
            var texts = Descendants(row)
                .Where(element => element.Role == "AXStaticText"
                                  && element.Value is { Length: > 0 }
                                  && !Inside(element, heading, row)
                                  && !Hidden(element, row))
                .ToList();
            string text = WebProviderSupport.CollapsingWhitespace(
                string.Join(" ", texts.Select(element => element.Value)));
            if (text.Length == 0)
                continue;
            // A round that no heading has yet named is kept only when its layout marks it as the
            // reader's own; other rounds before the first heading are dropped.
            if (speaker.Length > 0 || IsOwn(texts, row))
                turns.Add(new ContextGrammar.Turn(IsOwn(texts, row) ? "[USER]" : speaker, text));
        }

        return turns;
    }

    /// <summary>
    /// The region of one message round: the nearest element holding every part, then the nearest
    /// element from there up that carries a description or a title.
    /// </summary>
    private static AccessibilityElement? Around(List<AccessibilityElement> parts)
    {
        var around = parts[0];
        // The climb starts at the first part, so the result is the first part itself or one of its
        // ancestors; it becomes null when no ancestor holds every part.
        while (around is not null && !parts.All(part => part == around || Contains(around, part)))
            around = around.Parent;
        // Climbing on to the nearest described or titled element widens the region to the whole
        // round, which then also holds the round's heading and gives the frame used for side
        // detection.
        while (around is not null && around.Description is not { Length: > 0 } && around.Title is not { Length: > 0 })
            around = around.Parent;
        return around;
    }

    /// <summary>
    /// Whether a round's texts sit nearer the right edge of its region than the left one, the way
    /// the page lays out a message of the reader's own.
    /// </summary>
    private static bool IsOwn(List<AccessibilityElement> texts, AccessibilityElement row)
    {
        if (row.Frame is not { } area)
            return false;
        var boxes = texts.Select(text => text.Frame).OfType<ElementFrame>().ToList();
        if (boxes.Count == 0)
            return false;
        var (left, right) = (boxes.Min(box => box.MinX), boxes.Max(box => box.MaxX));
        // For example a region from 0 to 1000 with text from 600 to 980 leaves 20 on the right and
        // 600 on the left, so the round counts as the reader's own; equal margins count as not
        // own.
        return area.MaxX - right < left - area.MinX;
    }

    /// <summary>
    /// Whether a text renders hidden: itself or one of its ancestors inside <paramref name="row"/>
    /// is two pixels or less on either side, or the text has no frame at all.
    /// </summary>
    private static bool Hidden(AccessibilityElement text, AccessibilityElement row)
    {
        // The ancestor walk stops at the row, so a collapsed element above the round never hides
        // its text.
        for (var span = text; span is not null && span != row; span = span.Parent)
            if (span.Frame is { } box && (box.Width <= 2 || box.Height <= 2))
                return true;
        // A text without a frame counts as hidden, since it cannot be placed on the page.
        return text.Frame is null;
    }

    /// <summary>
    /// Whether <paramref name="ancestor"/> is among the element's ancestors below <paramref name="row"/>.
    /// </summary>
    private static bool Inside(AccessibilityElement element, AccessibilityElement? ancestor, AccessibilityElement row)
    {
        if (ancestor is null)
            return false;
        for (var span = element.Parent; span is not null && span != row; span = span.Parent)
            if (span == ancestor)
                return true;
        return false;
    }
    private static bool Contains(AccessibilityElement ancestor, AccessibilityElement element)
    {
        // Ancestry is checked by reference equality of elements up to the tree's root.
        for (var span = element.Parent; span is not null; span = span.Parent)
            if (span == ancestor)
                return true;
        return false;
    }

    /// <summary>
    /// An element's own name, its description when it has one and its title otherwise.
    /// </summary>
    private static string? Label(AccessibilityElement element) =>
        WebProviderSupport.CollapsingWhitespace(element.Description is { Length: > 0 } description
            ? description
            : element.Title ?? "") is { Length: > 0 } label ? label : null;

    /// <summary>
    /// A heading's own text, its title when it has one and the concatenated text of its text
    /// elements otherwise.
    /// </summary>
    private static string? HeadingText(AccessibilityElement heading) =>
        WebProviderSupport.CollapsingWhitespace(
            heading.Title is { Length: > 0 } title
                ? title
                : string.Join(" ", Descendants(heading)
                    .Where(element => element.Role == "AXStaticText")
                    .Select(element => element.Value))) is { Length: > 0 } text
            ? text
            : null;

    private static AccessibilityElement? WebArea(AccessibilityElement element)
    {
        AccessibilityElement? web = null;
        for (AccessibilityElement? look = element; look is not null; look = look.Parent)
            if (look.Role == "AXWebArea")
                web = look;
        return web;
    }

    /// <summary>
    /// Descendants are yielded depth-first in pre-order, which is the tree order that turns and
    /// first-match lookups rely on.
    /// </summary>
    private static IEnumerable<AccessibilityElement> Descendants(AccessibilityElement element)
    {
        foreach (var child in element.Children)
        {
            yield return child;
            foreach (var descendant in Descendants(child))
                yield return descendant;
        }
    }
}
