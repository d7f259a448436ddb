/*
 * Reads a Teams window's accessibility tree and turns it into conversation context, chat naming
 * and reply-quote signals. ExtractContext finds the reply chain holding the input field (if any),
 * reads messages through Teams' message-body automation ids, and falls back to a
 * geometry-and-class-name scan when none are found, then renders sender/content turns through
 * ContextGrammar. The memory methods judge the chat's name, person and kind from the window title
 * and the chat header's subtree. The reply methods read quote cards under the composer, and
 * FormatContext parses chat text copied from Teams. Each call rebuilds its own parent-to-children
 * map from the tree, so no state is shared between calls.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using QuareLia.Windows.Accessibility;
using QuareLia.Windows.LLM;
using QuareLia.Windows.Memory;

namespace QuareLia.Windows.Context;

internal sealed partial class TeamsContextProvider : IAppContextProvider
{
    /// <summary>
    /// The id prefixes below are completed by one per-message key: a body "message-body-K" pairs
    /// with "content-K", "subject-line-K", "author-K" and "timestamp-K" for the same K.
    /// </summary>
    private const string BodyId = "message-body-";
    private const string ContentId = "content-";
    private const string SubjectId = "subject-line-";
    private const string AuthorId = "author-";
    private const string TimestampId = "timestamp-";
    /// <summary>
    /// LaidOutMessages drops any row with a descendant whose automation id starts with this prefix.
    /// </summary>
    private const string TombstoneId = "tombstone-";
    /// <summary>
    /// Any node with this prefix marks a reply chain: EnclosingReplyChain climbs to it, and the
    /// group checks treat its presence as a channel.
    /// </summary>
    private const string ChainId = "reply-chain-summary-";
    /// <summary>
    /// Matched as a prefix, so the first node whose id starts with it is taken as the chat header.
    /// </summary>
    private const string ChatHeaderId = "chat-header";
    /// <summary>
    /// The exact header id for which MemoryChatPerson answers "[USER]" before looking at any names.
    /// </summary>
    internal const string OwnNotesHeaderId = ChatHeaderId + "-48:notes";
    private const string TopicPersonId = "chat-topic-person-";
    // fui-ChatMyMessage styles only the current user's own rows.
    private const string MyMessage = "fui-ChatMyMessage";
    // The composer's quote is a card react wrapper.
    private const string CardClass = "card__react-wrapper";
    /// <summary>
    /// Depth limit for walking a header, composer or card subtree; a depth of 12 reaches nodes up
    /// to twelve levels below the start.
    /// </summary>
    private const int CardDepth = 12;
    /// <summary>
    /// REPLY_TARGET text is cut to this many characters.
    /// </summary>
    private const int ReplyTargetCharacters = 240;
    /// <summary>
    /// Largest number of nodes EnclosingReplyChain inspects, the field itself included, when
    /// climbing toward a reply chain.
    /// </summary>
    private const int ChainHops = 40;
    /// <summary>
    /// How deep under the reply chain node message bodies are still counted as inside it.
    /// </summary>
    private const int ChainDepth = 12;

    /// <summary>
    /// Only two overrides carry values: the standard placeholder profile plus
    /// TrailingNewlineChrome, and an ApplyOverrides whose first argument is true; every other slot
    /// is null.
    /// </summary>
    public TeamsContextProvider()
    {
        BehaviorOverrides = new AppBehaviorOverrides(null, null, null, null, null,
            new PlaceholderOverrides([.. PlaceholderProfile.Standard, PlaceholderRule.TrailingNewlineChrome]),
            null, null, null, null);
        HostOverrides = new WindowsHostOverrides(null, null,
            new ApplyOverrides(true, null, null, null, null, null, null, null, null, null,
                null, null, null, null, null, null, null, null, null, null),
            null);
    }

    /// <summary>
    /// Matches the application id against "ms-teams" and "teams", ignoring case; the field signals
    /// play no part.
    /// </summary>
    public bool Supports(AppIdentity application, AccessibilityFieldSignals signals)
    {
        return application.Id.Equals("ms-teams", StringComparison.OrdinalIgnoreCase)
               || application.Id.Equals("teams", StringComparison.OrdinalIgnoreCase);
    }

    public AppBehaviorOverrides BehaviorOverrides { get; }
    public WindowsHostOverrides HostOverrides { get; }

    /// <summary>
    /// Returns "" when there is no tree; otherwise the rendered turns, limited to the last 20
    /// messages by the message readers.
    /// </summary>
    public string ExtractContext(ProviderRead read)
    {
        AccessibilityTree? tree = read.Tree;
        if (tree is null) return "";
        // The chain is found first so ComposedMessages can keep only the bodies inside it rather
        // than those above the field.
        AccessibilityNode? chain = EnclosingReplyChain(tree, read.Field);
        Message[] composed = ComposedMessages(tree, read.Field, chain);
        // The layout scan runs only when no body-id message yielded any content.
        Message[] messages = composed.Length == 0
            ? LaidOutMessages(tree, read.Field)
            : composed;
        DevelopmentDiagnostics.DevNoticeLineFor("teams-ctx",
            () => $"Teams extracted {messages.Length} messages from " +
                  (composed.Length != 0 ? "message bodies" : "the layout") +
                  (chain is null ? "" : " in one reply chain"));
        // The user's own name comes from the first self-marked message that has a sender,
        // otherwise from a tree row ending in a "(You)"-style suffix; it may stay null.
        string? self = messages.FirstOrDefault(message => message.IsSelf && message.Sender.Length > 0)?.Sender
                      ?? SelfName(tree);
        // A self message with no sender name is labelled "[USER]"; every other turn keeps its
        // sender, which may be empty.
        return ContextGrammar.Render(
            messages.Select(message => new ContextGrammar.Turn(
                message.IsSelf && message.Sender.Length == 0 ? "[USER]" : message.Sender,
                message.Content)).ToArray(),
            self);
    }

    /// <summary>
    /// Whether the conversation is a group chat: a reply chain marks a channel, a
    /// header naming exactly one person marks a one-to-one chat, and any other
    /// header a group chat.
    /// </summary>
    public bool? IsGroupChat(ProviderRead read)
    {
        AccessibilityTree? tree = read.Tree;
        if (tree is null) return null;
        // A reply-chain node anywhere in the tree settles the answer before the header is
        // examined.
        if (tree.Nodes.Any(node => node.AutomationId.StartsWith(ChainId, StringComparison.Ordinal)))
        {
            DevelopmentDiagnostics.DevNoticeLineFor("teams-ctx",
                () => "Teams isGroup=true (channel)");
            return true;
        }
        AccessibilityNode? chatHeader = tree.Nodes
            .FirstOrDefault(node => node.AutomationId.StartsWith(ChatHeaderId, StringComparison.Ordinal));
        if (chatHeader is null)
        {
            DevelopmentDiagnostics.DevNoticeLineFor("teams-ctx",
                () => "Teams isGroup=<none> (no header)");
            return null;
        }
        // Counts topic-person nodes up to CardDepth levels under the header: exactly one means a
        // one-to-one chat, while zero or two or more give true.
        int named = Descendants(chatHeader.RuntimeId, ChildrenOf(tree), CardDepth)
            .Count(node => node.AutomationId.StartsWith(TopicPersonId, StringComparison.Ordinal));
        bool isGroup = named != 1; // with no header names there is nothing to judge by, so it is a group
        DevelopmentDiagnostics.DevNoticeLineFor("teams-ctx", () =>
            $"Teams isGroup={isGroup.ToString().ToLowerInvariant()} (header names {named})");
        return isGroup;
    }

    /// <summary>The conversation title: the window title minus Teams' own suffixes.</summary>
    public string? MemoryChatName(ProviderRead read)
        => MemoryChatEvidence.UnlessAppName(TitleName(read), read, ["Microsoft Teams"]);

    /// <summary>
    /// Example: "Chat | Alice | Bob | Microsoft Teams" yields parts ["Chat", "Alice", "Bob"], name
    /// "Alice | Bob", and is name-bearing because two parts follow the first. "Chat | Alice" gives
    /// "Alice", which is kept only when a chat header's Text shows it too.
    /// </summary>
    private string? TitleName(ProviderRead read)
    {
        string? title = ChatEvidence.Cleaned(ChatEvidence.WindowTitle(read));
        if (title is null) return null;
        IReadOnlyList<string> parts = TitleParts(title);
        // A single part leaves nothing after the leading part to serve as a name.
        if (parts.Count < 2) return null;
        string name = string.Join(" | ", parts.Skip(1));
        // A name-bearing title identifies the conversation in any layout.
        if (TitleNamesConversation(title)) return name;
        // Otherwise only when the layout's header says the same, so a title naming
        // other people (or a picked chat lagging the window) is not claimed.
        if (!parts.Any(part => part.Contains('@')) && read.Tree is { } tree && HeaderShows(tree, name))
            return name;
        return null;
    }

    /// <summary>
    /// The person the conversation is with: the single person the header names,
    /// otherwise the conversation's name; the user's own notes and own rows are the user.
    /// </summary>
    public string? MemoryChatPerson(ProviderRead read)
    {
        // Header evidence comes first, then the title; the result is finally mapped to "[USER]"
        // when it carries a "(You)"-style suffix outside a group chat.
        string? person = null;
        if (read.Tree is { } tree)
        {
            AccessibilityNode? chatHeader = tree.Nodes
                .FirstOrDefault(node => node.AutomationId.StartsWith(ChatHeaderId, StringComparison.Ordinal));
            if (chatHeader is not null)
            {
                if (chatHeader.AutomationId == OwnNotesHeaderId) return "[USER]";
                IReadOnlyDictionary<string, AccessibilityNode[]> children = ChildrenOf(tree);
                List<AccessibilityNode> people = Descendants(chatHeader.RuntimeId, children, CardDepth)
                    .Where(node => node.AutomationId.StartsWith(TopicPersonId, StringComparison.Ordinal))
                    .ToList();
                // Only a header naming exactly one person is used, taking the first non-blank Text
                // under that person node (at most eight levels down).
                if (people.Count == 1) person = Texts(people[0], children).FirstOrDefault();
            }
        }
        if (person is null && MemoryChatName(read) is { } name)
        {
            string? title = ChatEvidence.Cleaned(ChatEvidence.WindowTitle(read));
            // For a name-bearing title, ConversationParts drops the last name part: "Chat | Alice
            // | Bob" gives "Alice"; otherwise the header-confirmed chat name is used.
            person = title is not null && TitleNamesConversation(title) ? ConversationParts(title) : name;
        }
        string? cleaned = MemoryChatEvidence.UnlessAppName(person, read, ["Microsoft Teams"]);
        // An empty or app-name result is reported as no person.
        if (cleaned is null || cleaned.Length == 0) return null;
        // Example: "Jane Doe (You)" becomes "[USER]" unless MemoryChatKind reports Group, in which
        // case the name is returned unchanged.
        return !IsYou(cleaned) || MemoryChatKind(read) == ChatKind.Group ? cleaned : "[USER]";
    }

    /// <summary>
    /// The kind of conversation, when the evidence agrees: a reply chain, a header
    /// naming several people or a header toolbar counting two or more mark a group;
    /// a header naming one person marks a one-to-one chat.
    /// </summary>
    public ChatKind? MemoryChatKind(ProviderRead read)
    {
        // Each piece of evidence adds a kind to a set, and an answer is given only when all of it
        // agrees. A reply chain plus a header naming one person gives {Group, OneToOne}, so the
        // result is null.
        AccessibilityTree? tree = read.Tree;
        if (tree is null) return null;
        var kinds = new HashSet<ChatKind>();
        if (tree.Nodes.Any(node => node.AutomationId.StartsWith(ChainId, StringComparison.Ordinal)))
            kinds.Add(ChatKind.Group);
        AccessibilityNode? chatHeader = tree.Nodes
            .FirstOrDefault(node => node.AutomationId.StartsWith(ChatHeaderId, StringComparison.Ordinal));
        if (chatHeader is not null)
        {
            List<AccessibilityNode> header = Descendants(chatHeader.RuntimeId, ChildrenOf(tree), CardDepth).ToList();
            int named = header.Count(node => node.AutomationId.StartsWith(TopicPersonId, StringComparison.Ordinal));
            if (named >= 2) kinds.Add(ChatKind.Group);
            else if (named == 1) kinds.Add(ChatKind.OneToOne);
            // Buttons, split buttons or menu items up to four levels under any header toolbar
            // count as group evidence when their label holds a standalone number of 2 or more.
            if (header.Where(node => node.ControlType == "ToolBar")
                .Select(node => node.RuntimeId)
                .ToHashSet(StringComparer.Ordinal)
                .SelectMany(id => Descendants(id, ChildrenOf(tree), 4))
                .Where(node => node.ControlType is "Button" or "SplitButton" or "MenuItem")
                .Any(node => StandaloneCount(node.Name) is >= 2))
                kinds.Add(ChatKind.Group);
        }
        return kinds.Count == 1 ? kinds.First() : null;
    }

    /// <summary>
    /// Takes the first run of digits not touching a letter or digit on either side: "A1 3" skips
    /// the "1" and yields 3, while "View 12 people" yields 12. No match or an int overflow gives
    /// null.
    /// </summary>
    internal static int? StandaloneCount(string label)
    {
        Match match = Regex.Match(label, @"(?<![A-Za-z0-9])\d+(?![A-Za-z0-9])");
        return match.Success && int.TryParse(match.Value, out int count) ? count : null;
    }

    /// <summary>
    /// Both sides are compared in MemoryChatEvidence.Comparable form. An empty key returns false,
    /// so a name that normalises to nothing never counts as shown.
    /// </summary>
    private static bool HeaderShows(AccessibilityTree tree, string name)
    {
        string key = MemoryChatEvidence.Comparable(name);
        if (key.Length == 0) return false;
        IReadOnlyDictionary<string, AccessibilityNode[]> children = ChildrenOf(tree);
        bool Descend(string parent, int depth)
        {
            if (depth == 0 || !children.TryGetValue(parent, out AccessibilityNode[]? childNodes)) return false;
            foreach (AccessibilityNode child in childNodes)
            {
                // Tabs, buttons, menu items and toolbars are skipped along with their whole
                // subtrees, so a name appearing only on a control does not confirm the header.
                if (child.ControlType is "Tab" or "TabItem" or "Button" or "SplitButton" or "MenuItem" or "ToolBar") continue;
                if (child.ControlType == "Text"
                    && MemoryChatEvidence.Comparable(child.Name) == key) return true;
                if (Descend(child.RuntimeId, depth - 1)) return true;
            }
            return false;
        }
        bool Shows(AccessibilityNode node)
            => node.AutomationId.StartsWith(ChatHeaderId, StringComparison.Ordinal)
               && Descend(node.RuntimeId, CardDepth);
        // Every node whose id starts with the header prefix is searched, not just the first.
        return tree.Nodes.Any(Shows);
    }

    /// <summary>
    /// Localised "by" words, each with a space on both sides. ParseHeading keeps the longest that
    /// occurs; between equal lengths, the one listed first wins.
    /// </summary>
    internal static readonly string[] ByPatterns =
    [
        " tarafından ", " käyttäjältä ", " על ידי ", " بواسطة ", " द्वारा ", " দ্বারা ",
        " przez ", " door ", " bởi ", " oleh ", " від ", " από ", " von ", " par ",
        " por ", " от ", " โดย ", " توسط ", " av ", " af ", " od ", " de ", " da ",
        " di ", " by ",
    ];

    /// <summary>Suffixes Teams appends to the signed-in user's own row.</summary>
    internal static readonly string[] YouSuffixes =
    [
        " (You)", " (Du)", " (Tú)", " (Vous)", " (Tu)", " (Você)", " (Sie)", " (Ty)",
        " (Vy)", " (Sen)", " (Siz)", " (أنت)", " (あなた)", " (나)", " (당신)", " (你)",
        " (U)", " (Jij)", " (Je)", " (Dig)", " (Deg)", " (Вы)", " (Ти)", " (Εσείς)",
        " (Bạn)", " (Anda)", " (คุณ)", " (آپ)", " (شما)",
    ];

    /// <summary>View names Teams may put before the user's name in a row, one per interface language.</summary>
    internal static readonly string[] ChatPrefixes =
    [
        "Chat ", "Chatt ", "Unterhaltung ", "Discussion ", "Conversación ",
        "Conversa ", "Conversazione ", "Gesprek ", "Чат ", "チャット ", "채팅 ",
        "聊天 ", "Sohbet ", "แชท ", "Obrolan ", "Trò chuyện ",
    ];

    /// <summary>
    /// The signed-in user's name from a row ending in a "(You)" suffix in any UI
    /// language, minus a leading view name.
    /// </summary>
    internal static string? UserNameFromRow(string title)
    {
        // The first suffix that matches decides. Example: "Chat Jane Doe (You)" loses " (You)",
        // then the first matching prefix "Chat ", leaving "Jane Doe". At most one prefix is
        // removed, and an empty remainder gives null.
        foreach (string suffix in YouSuffixes)
        {
            if (!title.HasSuffix(suffix)) continue;
            string name = title.DroppingLast(suffix.Count()).TrimmingWhitespaces();
            foreach (string prefix in ChatPrefixes)
            {
                if (!name.HasPrefix(prefix)) continue;
                name = name.DroppingFirst(prefix.Count()).TrimmingWhitespaces();
                break;
            }
            return name.Length == 0 ? null : name;
        }
        return null;
    }

    /// <summary>
    /// Returns the name from the first TreeItem or ListItem, in tree order, whose name ends in a
    /// "(You)"-style suffix.
    /// </summary>
    private static string? SelfName(AccessibilityTree tree)
    {
        foreach (AccessibilityNode node in tree.Nodes)
        {
            if (node.ControlType is not ("TreeItem" or "ListItem")) continue;
            if (UserNameFromRow(node.Name) is { } name) return name;
        }
        return null;
    }

    /// <summary>
    /// Non-blank Text names up to eight levels down, trimmed, in pre-order.
    /// </summary>
    private static IEnumerable<string> Texts(AccessibilityNode node,
        IReadOnlyDictionary<string, AccessibilityNode[]> children)
        => Descendants(node.RuntimeId, children, 8)
            .Where(child => child.ControlType == "Text" && HasText(child))
            .Select(child => child.Name.Trim());

    /// <summary>
    /// Maps each parent runtime id to its children in tree.Nodes order; nodes with no parent appear
    /// only as values.
    /// </summary>
    private static IReadOnlyDictionary<string, AccessibilityNode[]> ChildrenOf(AccessibilityTree tree)
        => tree.Nodes.Where(node => node.ParentRuntimeId is not null)
            .GroupBy(node => node.ParentRuntimeId!, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.Ordinal);

    /// <summary>
    /// Used to keep the smallest of several nodes that read as the same message.
    /// </summary>
    private static double Area(ScreenRect bounds) => bounds.Width * bounds.Height;

    /// <summary>
    /// Messages read from Teams' message bodies: those above the composer, or those
    /// inside the reply chain that holds it.
    /// </summary>
    private static Message[] ComposedMessages(AccessibilityTree tree, TextSnapshot input, AccessibilityNode? chain)
    {
        IReadOnlyDictionary<string, AccessibilityNode[]> children = ChildrenOf(tree);
        // On a duplicate automation id the first node in tree order is kept.
        var byAutomationId = new Dictionary<string, AccessibilityNode>(StringComparer.Ordinal);
        foreach (AccessibilityNode node in tree.Nodes)
        {
            if (node.AutomationId.Length > 0) byAutomationId.TryAdd(node.AutomationId, node);
        }
        // With a chain, only runtime ids up to ChainDepth levels under it count as in the chain.
        HashSet<string>? inChain = chain is null
            ? null
            : Descendants(chain.RuntimeId, children, ChainDepth)
                .Select(node => node.RuntimeId)
                .ToHashSet(StringComparer.Ordinal);
        var messages = new List<Message>();
        foreach (AccessibilityNode node in tree.Nodes)
        {
            if (!node.AutomationId.StartsWith(BodyId, StringComparison.Ordinal)) continue;
            // With no chain, a body is dropped when its valid bounds start at or below the field's
            // top, so bodies with invalid bounds are not ruled out by position. With a chain,
            // position is ignored and only membership counts.
            if (inChain is null
                    ? node.Bounds.IsValid && node.Bounds.Y >= input.FieldBounds.Y
                    : !inChain.Contains(node.RuntimeId)) continue;
            // The key is what follows "message-body-"; it locates the sibling subject, content,
            // author and timestamp nodes.
            string key = node.AutomationId[BodyId.Length..];
            if (JustDeleted(byAutomationId, children, key)) continue;
            string content = Written(byAutomationId, children, SubjectId + key, ContentId + key);
            if (content.Length == 0) continue;
            // The sender is the author node's name, or else its Text descendants joined, with
            // whitespace collapsed; a body without an author node gets "".
            string sender = byAutomationId.TryGetValue(AuthorId + key, out AccessibilityNode? author)
                ? Collapse(author.Name.Length > 0 ? author.Name : string.Join(" ", Texts(author, children)))
                : "";
            // A self row is one whose class name contains the my-message class as a substring.
            messages.Add(new Message(node.Bounds.Y, sender, content,
                node.ClassName.Contains(MyMessage, StringComparison.Ordinal), Area(node.Bounds)));
        }
        // Sorted top to bottom, keeping the last 20.
        List<Message> latest = messages.OrderBy(message => message.Y).TakeLast(20).ToList();
        for (int index = 0; index < latest.Count; index++)
        {
            // An unnamed row inherits the sender of the row above it, unless it is self. Updates
            // happen in place, so the senders "Ana", "", "" become "Ana", "Ana", "Ana".
            if (latest[index].Sender.Length == 0 && index > 0 && !latest[index].IsSelf)
                latest[index] = latest[index] with { Sender = latest[index - 1].Sender };
        }
        return latest.ToArray();
    }

    /// <summary>
    /// A message counts as just deleted when it has no timestamp node and its content node has a
    /// direct Button child.
    /// </summary>
    private static bool JustDeleted(IReadOnlyDictionary<string, AccessibilityNode> byAutomationId,
        IReadOnlyDictionary<string, AccessibilityNode[]> children, string key)
        => !byAutomationId.ContainsKey(TimestampId + key)
           && byAutomationId.TryGetValue(ContentId + key, out AccessibilityNode? content)
           && children.TryGetValue(content.RuntimeId, out AccessibilityNode[]? contentChildren)
           && contentChildren.Any(node => node.ControlType == "Button");

    /// <summary>
    /// Example: subject "Plan" with content "Tomorrow" gives "Plan: Tomorrow"; either part alone is
    /// returned as is, and neither gives "".
    /// </summary>
    private static string Written(IReadOnlyDictionary<string, AccessibilityNode> byAutomationId,
        IReadOnlyDictionary<string, AccessibilityNode[]> children, string subjectId, string contentId)
    {
        string subject = Spoken(byAutomationId, children, subjectId);
        string content = Spoken(byAutomationId, children, contentId);
        if (subject.Length == 0) return content;
        return content.Length != 0 ? subject + ": " + content : subject;
    }

    private static string Spoken(IReadOnlyDictionary<string, AccessibilityNode> byAutomationId,
        IReadOnlyDictionary<string, AccessibilityNode[]> children, string automationId)
    {
        if (!byAutomationId.TryGetValue(automationId, out AccessibilityNode? node)) return "";
        // The node's own name wins; its Text descendants are used only when that name is empty.
        return Collapse(node.Name.Length > 0 ? node.Name : string.Join(" ", Texts(node, children)));
    }

    private static AccessibilityNode? EnclosingReplyChain(AccessibilityTree tree, TextSnapshot input)
    {
        // On duplicate runtime ids the first node in tree order is kept.
        var byRuntimeId = new Dictionary<string, AccessibilityNode>(StringComparer.Ordinal);
        foreach (AccessibilityNode node in tree.Nodes) byRuntimeId.TryAdd(node.RuntimeId, node);
        // Climbs from the field node through parent links; a missing field or a parent absent from
        // the tree ends the walk with null.
        AccessibilityNode? current = tree.FieldNode(input);
        for (int hop = 0; current is not null && hop < ChainHops; hop++)
        {
            if (current.AutomationId.StartsWith(ChainId, StringComparison.Ordinal)) return current;
            current = current.ParentRuntimeId is { } parent && byRuntimeId.TryGetValue(parent, out AccessibilityNode? next)
                ? next
                : null;
        }
        return null;
    }

    /// <summary>
    /// A heuristic for layouts without body ids: candidate rows are Group or ListItem nodes lying
    /// above the field and roughly in line with it, whose id or class mentions "message" or whose
    /// id starts with "menu".
    /// </summary>
    private static Message[] LaidOutMessages(AccessibilityTree tree, TextSnapshot input)
    {
        IReadOnlyList<AccessibilityNode> nodes = tree.Nodes;
        if (nodes.Count == 0) return [];
        IReadOnlyDictionary<string, AccessibilityNode[]> children = ChildrenOf(tree);
        var messages = new List<Message>();
        foreach (AccessibilityNode node in nodes)
        {
            // Offscreen nodes, nodes with invalid bounds, and nodes starting at or below the
            // field's top are ignored.
            if (node.IsOffscreen || !node.Bounds.IsValid || node.Bounds.Y >= input.FieldBounds.Y
                || !HorizontallyOverlaps(node.Bounds, input.FieldBounds)) continue;
            if (node.ControlType is not ("Group" or "ListItem")) continue;
            string marker = $"{node.AutomationId} {node.ClassName}".ToLowerInvariant();
            if (!marker.Contains("message", StringComparison.Ordinal)
                && !node.AutomationId.StartsWith("menu", StringComparison.OrdinalIgnoreCase)) continue;
            // Empty-state and composer markers are excluded, as are rows taller than eight field
            // heights; with a 40-pixel field, anything over 320 pixels is skipped.
            if (ContainsAny(marker, "empty", "placeholder", "welcome", "zero-state", "zerostate")
                || marker.Contains("compose", StringComparison.Ordinal)
                || marker.Contains("editor", StringComparison.Ordinal)
                || node.Bounds.Height > input.FieldBounds.Height * 8) continue;

            AccessibilityNode[] descendants = [.. Descendants(node.RuntimeId, children, 12)];
            if (descendants.Any(child => child.AutomationId.StartsWith(TombstoneId, StringComparison.Ordinal))) continue;
            // The sender is the first descendant with non-blank text whose automation id mentions
            // author, sender or from.
            string? sender = descendants
                .FirstOrDefault(child => ContainsAny(child.AutomationId, "author", "sender", "from")
                    && HasText(child))?.Name;
            AccessibilityNode[] bodies = descendants
                .Where(child => ContainsAny(child.AutomationId, "content", "body", "message-text", "messagebody")
                    && HasText(child))
                .ToArray();
            // The body texts are joined after dropping any exact copy of the sender and repeated
            // texts.
            string content = string.Join(" ", bodies
                .Select(child => child.Name.Trim())
                .Where(value => !string.Equals(value, sender, StringComparison.Ordinal))
                .Distinct(StringComparer.Ordinal));
            // The last body node is the one whose position later decides whether the row is the
            // user's.
            AccessibilityNode? self = bodies.LastOrDefault();
            // Fallback: visible Text nodes are ordered top-left first, with empty names, names
            // over 2000 characters and bare clock times dropped. The first becomes the sender only
            // when none was found, and the rest always become the content.
            if (string.IsNullOrWhiteSpace(sender) || string.IsNullOrWhiteSpace(content))
            {
                AccessibilityNode[] textNodes = descendants
                    .Where(child => child.ControlType == "Text" && HasText(child))
                    .OrderBy(child => child.Bounds.Y)
                    .ThenBy(child => child.Bounds.X)
                    .Where(child => NotChrome(child.Name.Trim()))
                    .DistinctBy(child => child.Name.Trim(), StringComparer.Ordinal)
                    .ToArray();
                // At least two texts are needed, one for the sender and one for the content.
                if (textNodes.Length < 2) continue;
                sender ??= textNodes[0].Name.Trim();
                content = string.Join(" ", textNodes.Skip(1).Select(child => child.Name.Trim()));
                self = textNodes[^1];
            }
            if (string.IsNullOrWhiteSpace(sender) || string.IsNullOrWhiteSpace(content)) continue;

            // A row is self when any descendant id mentions outgoing, sent or self, or when the
            // reference node's centre lies right of 65% across the field. With a field at X=100
            // and width 1000, the line is at 750, so a body at X=700 with width 200 (centre 800)
            // counts as self.
            bool isSelf = descendants.Any(child => ContainsAny(child.AutomationId, "outgoing", "sent", "self"))
                          || (self ?? node).Bounds.X + (self ?? node).Bounds.Width / 2.0 >
                          input.FieldBounds.X + input.FieldBounds.Width * 0.65;
            messages.Add(new Message(node.Bounds.Y, sender.Trim(), Collapse(content), isSelf, node.Bounds.Width * node.Bounds.Height));
        }
        // Nested groups can read as the same message, so rows with equal top, sender and content
        // collapse to the smallest by area. The rest are sorted top to bottom and the last 20
        // kept.
        return messages.GroupBy(item => (item.Y, item.Sender, item.Content))
            .Select(group => group.OrderBy(item => item.Area).First())
            .OrderBy(item => item.Y)
            .TakeLast(20)
            .ToArray();
    }

    /// <summary>
    /// Pre-order walk: each child comes before its own descendants. A depth of 1 yields direct
    /// children only, and 0 yields nothing.
    /// </summary>
    private static IEnumerable<AccessibilityNode> Descendants(string parent,
        IReadOnlyDictionary<string, AccessibilityNode[]> children, int depth)
    {
        if (depth == 0 || !children.TryGetValue(parent, out AccessibilityNode[]? childNodes)) yield break;
        foreach (AccessibilityNode child in childNodes)
        {
            yield return child;
            foreach (AccessibilityNode descendant in Descendants(child.RuntimeId, children, depth - 1))
                yield return descendant;
        }
    }

    /// <summary>
    /// The second rectangle's span is widened by its own width on each side. For a field at X=100
    /// with width 200 (right edge 300), anything reaching into -100 to 500 overlaps.
    /// </summary>
    private static bool HorizontallyOverlaps(ScreenRect left, ScreenRect right)
        => left.X <= right.Right + right.Width && left.Right >= right.X - right.Width;

    private static bool HasText(AccessibilityNode node) => !string.IsNullOrWhiteSpace(node.Name);

    private static bool ContainsAny(string value, params string[] needles)
        => needles.Any(needle => value.Contains(needle, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Rejects empty text, text over 2000 characters, and bare times such as "9:05" or "10:30 PM".
    /// </summary>
    private static bool NotChrome(string value) =>
        value.Length is > 0 and <= 2000 && !TimeOnly().IsMatch(value);

    private static string Collapse(string value) => Whitespace().Replace(value, " ").Trim();

    [GeneratedRegex(@"^\d{1,2}:\d{2}(?:\s*[AP]M)?$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex TimeOnly();
    [GeneratedRegex(@"\s+", RegexOptions.CultureInvariant)]
    private static partial Regex Whitespace();

    // ------------------------------------------------------------------ reply

    public bool ReadsFieldSubtree => true;

    /// <summary>
    /// Applies only to contexts that start with the SENDER|MESSAGE header. The appended
    /// REPLY_TARGET line holds the full context row that matches the composer's quote, or else the
    /// quote itself, cut to 240 characters.
    /// </summary>
    public string AppendReplyTarget(string context, ProviderRead read)
    {
        if (!context.HasPrefix("SENDER|MESSAGE\n")) return context;
        string? quote = Quote(read);
        if (quote is null) return context;
        string? row = QuotedRow(context, quote);
        DevelopmentDiagnostics.DevNoticeLineFor("teams-ctx",
            () => $"Teams reply target from the composer's quote (a row holds it: {row is not null})");
        return context + "\nREPLY_TARGET|" + (row ?? quote).Prefix(ReplyTargetCharacters);
    }

    public bool IsComposingReply(ProviderRead read) => Quote(read) is not null;

    /// <summary>
    /// True only when the composer has at least one quote card and the draft consists of nothing
    /// but those cards' Text and Button names, in order.
    /// </summary>
    public bool DraftIsReplyQuote(string draft, ProviderRead read)
    {
        IReadOnlyList<AccessibilityNode> composer = ComposerNodes(read);
        List<AccessibilityNode[]> cards = Cards(composer);
        return cards.Count > 0
               && HoldsOnly(draft, cards.SelectMany(card => card
                   .Where(node => node.ControlType is "Text" or "Button" && HasText(node))
                   .Select(node => (node.Name.Trim(), TextIsCounted: node.ControlType == "Text"))));
    }

    /// <summary>
    /// Walks the parts in order, each one searched after the previous match with only blank
    /// characters allowed in between. A Text part that is missing ends in false, while a Button
    /// part is simply passed over. Example: "Alice\n Hi" with parts Alice (text), Reply (button),
    /// Hi (text) matches Alice, skips Reply, matches Hi after "\n ", and then finds nothing left,
    /// giving true.
    /// </summary>
    internal static bool HoldsOnly(string value,
        IEnumerable<(string Text, bool TextIsCounted)> parts)
    {
        int start = 0;
        foreach ((string text, bool isText) in parts)
        {
            int index = value.IndexOf(text, start, StringComparison.Ordinal);
            if (index >= 0 && Blank(value, start, index)) start = index + text.Length;
            else if (isText) return false;
        }
        return Blank(value, start, value.Length);
    }

    /// <summary>
    /// Whitespace and Unicode format characters, such as zero-width joiners, count as blank; an
    /// empty range is blank.
    /// </summary>
    private static bool Blank(string value, int start, int end)
    {
        for (int index = start; index < end; index++)
        {
            if (!char.IsWhiteSpace(value[index])
                && char.GetUnicodeCategory(value[index]) != UnicodeCategory.Format) return false;
        }
        return true;
    }

    /// <summary>
    /// Text of the quote the composer is replying to: the text of the first card
    /// with a button, outside the element that holds that button.
    /// </summary>
    private static string? Quote(ProviderRead read)
    {
        // Cards are tried in composer order, and the first one yielding non-empty text wins.
        foreach (AccessibilityNode[] card in Cards(ComposerNodes(read)))
        {
            // The element holding the card's first button is treated as the card's heading; a card
            // without a button is skipped.
            string? heading = card.FirstOrDefault(node => node.ControlType == "Button")?.ParentRuntimeId;
            if (heading is null) continue;
            // Only Text nodes that are direct children of the heading are excluded, so deeper text
            // under the heading still joins the quote.
            string quote = Collapse(string.Join(" ", card
                .Where(node => node.ControlType == "Text" && HasText(node) && node.ParentRuntimeId != heading)
                .Select(node => node.Name)));
            if (quote.Length > 0) return quote;
        }
        return null;
    }

    /// <summary>
    /// The full row the composer is quoting, found by its exact text, or by the
    /// quote's opening when that holds at least 12 characters.
    /// </summary>
    private static string? QuotedRow(string context, string quote)
    {
        // The stem drops trailing ellipses, dots and spaces, so "See you at the station…" becomes
        // "See you at the station" (22 characters), long enough for a prefix match.
        string stem = quote.TrimEnd('…', '.', ' ');
        string[] lines = context.Split('\n');
        for (int index = lines.Length - 1; index > 0; index--)
        {
            int separator = lines[index].IndexOf('|');
            if (separator < 0) continue;
            string text = Collapse(lines[index][(separator + 1)..]);
            if (text == quote || (stem.Count() >= 12
                && text.StartsWith(stem, StringComparison.Ordinal))) return text;
        }
        return null;
    }

    private static IReadOnlyList<AccessibilityNode> ComposerNodes(ProviderRead read)
    {
        AccessibilityTree? tree = read.Tree;
        if (tree is null) return [];
        // Nodes captured for the field subtree are preferred. Otherwise the field node is followed
        // by its descendants, so in both cases the field is expected to come first.
        if (tree.FieldNodes is { Count: > 0 } pasted) return pasted;
        AccessibilityNode? field = tree.FieldNode(read.Field);
        if (field is null) return [];
        var nodes = new List<AccessibilityNode> { field };
        nodes.AddRange(Descendants(field.RuntimeId, ChildrenOf(tree), CardDepth));
        return nodes;
    }

    /// <summary>The card react wrappers under the composer, one per quoted message.</summary>
    private static List<AccessibilityNode[]> Cards(IReadOnlyList<AccessibilityNode> composer)
    {
        // The parent map is built from composer nodes alone, so cards are walked only within the
        // composer.
        var byParent = composer.Where(node => node.ParentRuntimeId is not null)
            .GroupBy(node => node.ParentRuntimeId!, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.Ordinal);
        var claimed = new HashSet<string>(StringComparer.Ordinal);
        var cards = new List<AccessibilityNode[]>();
        // The first node is skipped because it is the field itself. A wrapper already inside an
        // earlier card is not started as a card of its own, and each card holds the wrapper's
        // descendants without the wrapper.
        foreach (AccessibilityNode node in composer.Skip(1))
        {
            if (claimed.Contains(node.RuntimeId) || !node.ClassName.Split(' ').Contains(CardClass,
                    StringComparer.Ordinal)) continue;
            AccessibilityNode[] card = [.. Descendants(node.RuntimeId, byParent, CardDepth)];
            foreach (AccessibilityNode member in card) claimed.Add(member.RuntimeId);
            cards.Add(card);
        }
        return cards;
    }

    /// <summary>Turn chat text copied from Teams into a "SENDER|MESSAGE" context.</summary>
    public string FormatContext(string raw)
    {
        // Text that already has the header is returned untouched, and so is text in which no line
        // parses.
        if (raw.HasPrefix("SENDER|MESSAGE\n")) return raw;
        var rows = ParseText(raw);
        if (rows.Count == 0) return raw;
        var lines = new List<string> { "SENDER|MESSAGE" };
        foreach (var (author, message) in rows)
            lines.Add(ContextGrammar.Line(author, Runs().Replace(
                string.Join(" ", message.ComponentsSeparatedByNewlines().Select(line => line.TrimmingWhitespaces())),
                " ")));
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Each non-blank line is parsed alone, and lines without a "by" word are dropped.
    /// </summary>
    internal static List<(string Author, string Message)> ParseText(string raw)
    {
        var rows = new List<(string Author, string Message)>();
        foreach (string line in raw.ComponentsSeparatedByNewlines())
        {
            string trimmed = line.TrimmingWhitespacesAndNewlines();
            if (trimmed.Length == 0) continue;
            (string Author, string Message)? parsed = ParseHeading(trimmed);
            if (parsed is not null) rows.Add(parsed.Value);
        }
        return rows;
    }

    /// <summary>
    /// A copied line reads "&lt;message&gt; &lt;by|door|par|...&gt; &lt;sender&gt;" in the UI's
    /// language. Each pattern is taken at its last occurrence, and the longest
    /// pattern that occurs wins.
    /// </summary>
    internal static (string Author, string Message)? ParseHeading(string heading)
    {
        (int Lower, int Upper)? best = null;
        // Holds the length of the longest pattern found so far; a later pattern of equal length
        // does not replace it.
        int length = 0;
        foreach (string pattern in ByPatterns)
        {
            // Example: "Lunch at one by Sam" finds " by " at its last occurrence, giving message
            // "Lunch at one" and author "Sam".
            if (heading.LastCharacterRun(pattern) is not { } run || pattern.Count() <= length) continue;
            best = run;
            length = pattern.Count();
        }
        if (best is not { } match) return null;
        string message = heading[..match.Lower].TrimmingWhitespacesAndNewlines();
        string author = heading[match.Upper..].TrimmingWhitespacesAndNewlines();
        // A missing author or message rejects the line.
        return author.Length == 0 || message.Length == 0 ? null : (author, message);
    }

    [GeneratedRegex("  +", RegexOptions.CultureInvariant)]
    private static partial Regex Runs();

    /// <summary>
    /// Y orders messages from top to bottom, and Area chooses among duplicates in the layout scan.
    /// </summary>
    private sealed record Message(double Y, string Sender, string Content, bool IsSelf, double Area);

    internal static string? ConversationParts(string title)
    {
        List<string> parts = TitleParts(title);
        int stampIndex = parts.FindLastIndex(part => part.Contains('@'));
        int nameCount = (stampIndex < 0 ? parts.Count : stampIndex) - 1;
        return string.Join(" | ", parts.Skip(1).Take(nameCount - 1));
    }

    internal static bool IsYou(string name)
        => YouSuffixes.Any(suffix => name.HasSuffix(suffix));

    /// <summary>
    /// A title names the conversation when at least three of its parts come before
    /// the last part holding an address (or the end of the title).
    /// </summary>
    internal static bool TitleNamesConversation(string title)
    {
        List<string> parts = TitleParts(title);
        int stampIndex = parts.FindLastIndex(part => part.Contains('@'));
        int nameCount = (stampIndex < 0 ? parts.Count : stampIndex) - 1;
        return nameCount >= 2;
    }

    /// <summary>Window-title parts, trimmed, minus a trailing "Microsoft Teams".</summary>
    internal static List<string> TitleParts(string title)
    {
        // Splits on " | " and trims each part; a last part equal to "Microsoft Teams" is removed,
        // and only when it matches exactly.
        var parts = title.ComponentsSeparatedBy(" | ").Select(part => part.TrimmingWhitespaces()).ToList();
        if (parts.Count > 0 && parts[^1] == "Microsoft Teams") parts.RemoveAt(parts.Count - 1);
        return parts;
    }
}
