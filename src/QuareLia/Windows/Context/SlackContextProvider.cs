using System.Text.RegularExpressions;
using QuareLia.Windows.Accessibility;
using QuareLia.Windows.LLM;
using QuareLia.Windows.Memory;

namespace QuareLia.Windows.Context;

/// <summary>
/// Reads the open Slack conversation, its participants and its kind from the
/// accessibility tree.
/// </summary>
internal sealed partial class SlackContextProvider : IAppContextProvider
{
    private const string MessageRow = "c-message_kit__hover";
    private const string SenderButton = "c-message__sender_button";
    private const string Timestamp = "c-timestamp";
    private const string RichTextSection = "p-rich_text_section";
    private const string MarkdownPrefix = "c-mrkdwn";
    private const string PrimaryView = "p-view_contents";
    private const string SecondaryView = "p-view_contents--secondary";
    private const string ImageMarker = "[image]";
    private const string EmojiSuffix = " emoji";
    private const int ScanDepth = 8;
    private const int ViewHops = 40;
    private const int ViewDepth = 120;
    private const int SelfScanDepth = 50;
    private const int RunDepth = 6;
    private const int MaximumRuns = 12;
    private const double HeaderBand = 150d;
    private const double CollapsedPoints = 5d;

    private static readonly HashSet<string> ContentNoise = new(StringComparer.Ordinal)
    {
        "APP", "Edited", "(edited)", "(bearbeitet)", "(editado)", "(modifié)", "(modificato)", "(編集済み)", "(편집됨)", "(已编辑)"
    };

    public bool Supports(AppIdentity application, AccessibilityFieldSignals signals) =>
        application.Id.Equals("slack", StringComparison.OrdinalIgnoreCase);

    public AppBehaviorOverrides BehaviorOverrides => AppBehaviorOverrides.None;

    public WindowsHostOverrides HostOverrides { get; } = new(
        Caret: new(FieldIsRichText: true),
        Paragraph: null,
        Apply: new(WriteMarkdown: true));

    public bool SelfSufficientColumnExtraction => true;

    public string ExtractContext(ProviderRead read)
    {
        if (read.Tree is not { } tree)
        {
            return "";
        }
        var window = new Window(tree, read.Field);
        var rows = window.MessageRows();
        var self = window.SelfName();
        var messages = new List<ContextGrammar.Turn>();
        string? lastSender = null;
        foreach (var row in rows)
        {
            if (IsEphemeralNotice(window, row) || IsInlineNotice(window.Children, row))
            {
                continue;
            }
            var (sender, content) = Read(window, row);
            if (content.Length == 0)
            {
                continue;
            }
            // A row without a sender continues the previous message, or is skipped
            // when it is the first one read.
            lastSender = sender ?? lastSender;
            // A content that opens with the sender's name and a space is skipped, and so is every
            // row before the first sender is known.
            if (lastSender is not { } current || content.HasPrefix(current + " "))
            {
                continue;
            }
            // Rows with no rich-text or markdown section are dropped even when text was read from
            // them.
            if (HasBody(window, row))
            {
                messages.Add(new ContextGrammar.Turn(current, content));
            }
        }
        // A self-started DM names its sender nowhere in the tree, yet every row of
        // the conversation is the user's.
        self ??= UserFromComposer(
            new[] { tree.Focused?.Description, tree.Focused?.Title, read.Field.FieldSignals.Title }
                .FirstOrDefault(text => !string.IsNullOrEmpty(text)),
            messages.Select(message => message.Sender).ToHashSet(StringComparer.Ordinal));
        // Mentions of the user are replaced by a placeholder before rendering, and only when a
        // self name was found.
        if (self is { } real)
        {
            messages = messages
                .Select(message => message with { Text = message.Text.ReplacingOccurrences("@" + real, "@[USER]") })
                .ToList();
        }
        DevelopmentDiagnostics.DevNoticeLineFor("slack-ctx", () =>
            $"Slack extracted {messages.Count} messages of {rows.Count} rows, " +
            (window.Panel == null ? "in the open conversation" : "in one thread panel"));
        return ContextGrammar.Render(messages, self);
    }

    /// <summary>
    /// The user's name for a DM whose composer label names only the recipient: the one
    /// sender the label does not name is the user. Channel labels ("#") never qualify.
    /// </summary>
    internal static string? UserFromComposer(string? label, IReadOnlySet<string> senders)
    {
        if (label is not { Length: > 0 } text || text.Contains('#', StringComparison.Ordinal))
        {
            return null;
        }
        var unmatched = senders.Where(sender => !text.Contains(sender, StringComparison.Ordinal)).ToList();
        // Exactly one sender must be unnamed and at least one must be named by the label; with
        // senders {A, B} and label "A", B is returned, while with label "C" both are unmatched and
        // the result is null.
        return unmatched is [{ } only] && unmatched.Count < senders.Count ? only : null;
    }

    public bool? IsGroupChat(ProviderRead read)
    {
        if (read.Tree is not { } tree)
        {
            return null;
        }
        // The conversation id covers DMs the header cannot (a self-started DM has
        // no member count).
        var evidenceGroup = ConversationIsGroup(read);
        if (evidenceGroup is { } isGroup)
        {
            DevelopmentDiagnostics.DevNoticeLineFor("slack-ctx", () =>
                $"Slack isGroup={isGroup.ToString().ToLowerInvariant()} (conversation id)");
            return isGroup;
        }
        var byHeader = IsGroupOrChannel(new Window(tree, read.Field).MemberCountButtonLabel());
        DevelopmentDiagnostics.DevNoticeLineFor("slack-ctx", () =>
            $"Slack isGroup={byHeader.ToString().ToLowerInvariant()} (header member count)");
        return byHeader;
    }

    public string? MemoryChatName(ProviderRead read) =>
        ChatEvidence.WithChatAddress(read, MemoryChatEvidence.UnlessAppName(
            (ChatEvidence.Cleaned(read.Field.Application.WindowTitle) ?? ChatEvidence.PageTitle(read))
                is { } title ? WithoutSlackName(title) : null,
            read, ["Slack"]));

    public string? MemoryChatPerson(ProviderRead read) => Person(read, MemoryChatName(read));

    /// <summary>
    /// The person a chat name refers to. A name that is the workspace user's own is
    /// not another participant.
    /// </summary>
    internal static string? Person(ProviderRead read, string? chatName)
    {
        if (chatName is null || PersonInName(chatName) is not { } name)
        {
            return null;
        }
        var self = read.Tree is { } tree
            ? new Window(tree, read.Field).SelfName()
            : null;
        return self is { } selfName && MemoryChatEvidence.Comparable(selfName) == MemoryChatEvidence.Comparable(name)
            ? "[USER]"
            : name;
    }

    /// <summary>
    /// The partner's name out of a displayed chat title: a trailing " (…)" label or
    /// " - …" segment is cut off.
    /// </summary>
    internal static string? PersonInName(string name)
    {
        var text = name.TrimmingWhitespaces();
        // For "Ann (guest) - 3 members", the ") - " separator is found and the cut falls at " (",
        // leaving "Ann".
        var memberSeparator = text.LastIndexOf(") - ", StringComparison.Ordinal);
        if (memberSeparator >= 0 &&
            text[..memberSeparator].LastIndexOf(" (", StringComparison.Ordinal) is { } openParen and >= 0)
        {
            text = text[..openParen];
        }
        else if (text.EndsWith(')') && text.LastIndexOf(" (", StringComparison.Ordinal) is { } labelParen and >= 0)
        {
            text = text[..labelParen];
        }
        else if (text.LastIndexOf(" - ", StringComparison.Ordinal) is { } count and >= 0)
        {
            text = text[..count];
        }
        text = text.TrimmingWhitespaces();
        // A title that trims to nothing yields null.
        return text.Length == 0 ? null : text;
    }

    public bool MemoryChatIsBot(ProviderRead read)
    {
        var person = MemoryChatPerson(read);
        return MarksBot(read, person);
    }

    /// <summary>
    /// Whether the tree marks the conversation's named person as a bot. Never true for
    /// the user or without a tree.
    /// </summary>
    internal static bool MarksBot(ProviderRead read, string? person)
    {
        if (person is not null && person != "[USER]" &&
            read.Tree is { } tree)
        {
            return new Window(tree, read.Field).MarksBot(person);
        }
        return false;
    }

    /// <summary>
    /// Drops the trailing " - Slack" segment of a window title; null when nothing
    /// else remains.
    /// </summary>
    internal static string? WithoutSlackName(string title)
    {
        var segments = title.Split(" - ");
        // Titles without a final "Slack" segment come back unchanged, so "Slack" alone is kept as
        // it is.
        if (segments.Length < 2 || segments[^1] != "Slack")
        {
            return title;
        }
        var rest = string.Join(" - ", segments[..^1]).TrimmingWhitespaces();
        return rest.Length == 0 ? null : rest;
    }

    /// <summary>
    /// Whether the open Slack conversation is a group, read from its own identity:
    /// conversation ids share one letter per kind (D = direct message, C = channel,
    /// G = group conversation) and the tree carries the id on conversation rows'
    /// AutomationId. Null when the tree proves none of it.
    /// </summary>
    internal static bool? ConversationIsGroup(ProviderRead read)
    {
        if (read.Tree is not { } tree ||
            new Window(tree, read.Field).OpenConversationID() is not { Length: > 0 } id)
        {
            return null;
        }
        // Any id that does not start with 'D' counts as a group, channels included.
        return id[0] != 'D';
    }

    // A message row: the sender button's name and the row's text, with links,
    // emoji and attachments in reading order.
    private static (string? Sender, string Content) Read(Window window, AccessibilityNode row)
    {
        var parts = new List<string>();
        string? sender = null;
        var reachedTrailingChrome = false;
        AccessibilityNode? lastLeaf = null;
        var lastLeafAdded = false;
        // Joined only to the immediately preceding leaf, as the tree placed it.
        void Add(AccessibilityNode node, string? text, bool joined = false)
        {
            if (text is not null)
            {
                if (joined)
                {
                    parts[^1] += text;
                }
                else
                {
                    parts.Add(text);
                }
            }
            lastLeaf = node;
            lastLeafAdded = text is not null;
        }
        void Attachment(string text)
        {
            parts.Add(text);
            lastLeaf = null;
            lastLeafAdded = false;
        }
        // Same control type and the same parent: still one flow.
        bool JoinableToPrevious(AccessibilityNode node, string controlType) =>
            lastLeafAdded && lastLeaf is { } leaf &&
            leaf.ControlType == controlType && leaf.ParentRuntimeId == node.ParentRuntimeId;
        void Visit(AccessibilityNode node, int depth, bool inBody)
        {
            // Once the trailing chrome is reached, no further node of the row is read.
            if (depth > ScanDepth || reachedTrailingChrome)
            {
                return;
            }
            switch (node.ControlType)
            {
                case "Button":
                    // Only the first sender button names the sender; any other button after some
                    // content ends the row.
                    if (sender is null && HasClass(node, SenderButton) && node.Name.Length > 0)
                    {
                        sender = node.Name;
                    }
                    else if (parts.Count > 0)
                    {
                        // The button group after the message body (hover actions).
                        reachedTrailingChrome = true;
                    }
                    return;
                // The timestamp link adds nothing; body links join adjacent text.
                case "Hyperlink":
                    {
                        var linkName = node.Name.TrimmingWhitespaces();
                        if (HasClass(node, Timestamp))
                        {
                            Add(node, null);
                        }
                        else if (inBody && linkName.Length > 0)
                        {
                            // A body link joins the text before it when both share a parent and
                            // the text does not end in whitespace, so "see" and "docs" read as
                            // "seedocs" only when the tree placed them flush.
                            Add(node, linkName, joined: JoinableToPrevious(node, "Text") &&
                                !EndsWithSpace(lastLeaf!.Name));
                        }
                        else
                        {
                            // Outside the body, only mention links (starting with "@") are kept.
                            Add(node, linkName.HasPrefix("@") ? linkName : null);
                        }
                    }
                    return;
                case "Text":
                    {
                        var text = node.Name.TrimmingWhitespacesAndNewlines();
                        // Edit markers and the "APP" badge are dropped rather than read as prose.
                        var isProse = text.Length > 0 && !ContentNoise.Contains(text);
                        Add(node, isProse ? text : null,
                            joined: isProse && inBody && JoinableToPrevious(node, "Hyperlink") &&
                                !StartsWithSpace(node.Name));
                    }
                    return;
                case "Image":
                    {
                        var name = node.Name.TrimmingWhitespaces();
                        if (name.Length > 0)
                        {
                            // Emoji images read as their ":shortcode:".
                            Attachment(name.HasSuffix(EmojiSuffix)
                                ? ":" + EmojiShortcodes.CodeName(
                                    name[..^EmojiSuffix.Length].TrimmingWhitespaces()) + ":"
                                : name);
                        }
                    }
                    return;
                case "CheckBox":
                case "ComboBox":
                case "RadioButton":
                    return;
                // The pattern case applies only when the attachment check passes; other lists and
                // groups fall through and are walked like any container.
                case "List" or "Group" when IsAttachmentBlock(window, node):
                    Attachment(ImageMarker);
                    return;
            }
            // Once a body class is met, everything below it counts as body.
            var body = inBody || IsBody(node);
            var children = window.Children(node);
            for (var index = 0; index < children.Length; index++)
            {
                if (DetachedAttachmentEnd(window, children, index) is { } nameEnd)
                {
                    Attachment(ImageMarker);
                    // The file-name group and any blank texts up to its button are skipped in one
                    // step, and the loop then moves past the button.
                    index = nameEnd;
                    continue;
                }
                Visit(children[index], depth + 1, body);
                if (reachedTrailingChrome)
                {
                    return;
                }
            }
        }
        Visit(row, 0, false);
        // Parts are joined by single spaces, and an "Image:" form that remains is then normalized.
        return (sender, CleanImagePlaceholder(string.Join(" ", parts)
            .TrimmingWhitespacesAndNewlines()));
    }

    /// <summary>
    /// A notice row rather than a message: its header holds text before the sender
    /// button, and beside it there are no message actions or only a single control.
    /// </summary>
    private static bool IsEphemeralNotice(Window window, AccessibilityNode row)
    {
        var header = window.Descendants(row, ScanDepth).FirstOrDefault(node =>
            window.Children(node).Any(child => child.ControlType == "Button" && HasClass(child, SenderButton)) &&
            window.Children(node).Any(child => child.ControlType == "Hyperlink" && HasClass(child, Timestamp)));
        if (header is null)
        {
            return false;
        }
        var headerChildren = window.Children(header);
        var senderButton = Array.FindIndex(headerChildren, child =>
            child.ControlType == "Button" && HasClass(child, SenderButton));
        // When no sender button exists, FindIndex returns -1, Take(-1) yields nothing, and the row
        // is not a notice.
        if (!headerChildren.Take(senderButton).Any(child =>
            child.ControlType == "Text" && child.Name.TrimmingWhitespacesAndNewlines().Length > 0))
        {
            return false;
        }
        var actions = window.Descendants(row, ScanDepth).FirstOrDefault(node =>
            node != header && (node.ControlType == "ToolBar" || HasClass(node, "c-message_actions__container")));
        if (actions is null)
        {
            return true;
        }
        // A row whose action area holds exactly one control is a notice; zero or several controls
        // mean a normal message.
        return window.Descendants(actions, 4).Count(node =>
            node.ControlType is "Button" or "CheckBox" or "ComboBox" or "SplitButton" or "RadioButton" or "MenuItem") == 1;
    }

    /// <summary>
    /// An inline notice row: the row holding the author button and the timestamp has
    /// no group with text of its own, and the child right before the timestamp slot is
    /// a non-blank text with at least one child between it and the button.
    /// </summary>
    internal static bool IsInlineNotice(Func<AccessibilityNode, AccessibilityNode[]> children, AccessibilityNode row)
    {
        var flow = RowHoldingAuthor(children, row, 0);
        if (flow is null)
        {
            return false;
        }
        var rowChildren = children(flow);
        if (rowChildren.Any(child => child.ControlType == "Group" && !IsStampSlot(children, child) &&
            HoldsText(children, child, depth: 3)))
        {
            return false;
        }
        var senderButton = Array.FindIndex(rowChildren, child => child.ControlType == "Button");
        var stampSlot = Array.FindIndex(rowChildren, child => IsStampSlot(children, child));
        // At least one child must lie between the sender button and the timestamp slot.
        if (senderButton < 0 || stampSlot <= senderButton + 1)
        {
            return false;
        }
        var anchor = rowChildren[stampSlot - 1];
        return anchor.ControlType == "Text" &&
            anchor.Name.TrimmingWhitespacesAndNewlines().Length > 0;
    }

    private static AccessibilityNode? RowHoldingAuthor(Func<AccessibilityNode, AccessibilityNode[]> children,
        AccessibilityNode node, int depth)
    {
        // The search goes no deeper than six levels below the row.
        if (depth >= 6)
        {
            return null;
        }
        var kids = children(node);
        if (kids.Any(child => child.ControlType == "Button") && kids.Any(child => IsStampSlot(children, child)))
        {
            return node;
        }
        foreach (var child in kids)
        {
            if (RowHoldingAuthor(children, child, depth + 1) is { } found)
            {
                return found;
            }
        }
        return null;
    }

    private static bool IsStampSlot(Func<AccessibilityNode, AccessibilityNode[]> children, AccessibilityNode node)
    {
        if (node.ControlType == "Hyperlink")
        {
            return HasClass(node, Timestamp);
        }
        // The timestamp link may also sit alone inside a group.
        if (node.ControlType != "Group")
        {
            return false;
        }
        var kids = children(node);
        return kids.Length == 1 && kids[0].ControlType == "Hyperlink" && HasClass(kids[0], Timestamp);
    }

    private static bool HoldsText(Func<AccessibilityNode, AccessibilityNode[]> children, AccessibilityNode node, int depth)
    {
        // Depth counts levels left to search; at zero nothing is found.
        return depth > 0 && children(node).Any(child =>
            (child.ControlType == "Text" && child.Name.TrimmingWhitespacesAndNewlines().Length > 0) ||
            HoldsText(children, child, depth - 1));
    }

    private static bool HasBody(Window window, AccessibilityNode row)
    {
        return window.Descendants(row, ScanDepth).Any(IsBody);
    }

    private static bool IsBody(AccessibilityNode node) =>
        HasClass(node, RichTextSection) ||
        Classes(node).Any(name => name.StartsWith(MarkdownPrefix, StringComparison.Ordinal));

    private static bool StartsWithSpace(string text) =>
        text.Length > 0 && SwiftText.IsWhitespaceOrNewline(text[0]);

    private static bool EndsWithSpace(string text) =>
        text.Length > 0 && SwiftText.IsWhitespaceOrNewline(text[text.Length - 1]);

    /// <summary>
    /// Slack's attachment block: one group holding the thumbnail button plus the file name,
    /// and nothing else.
    /// </summary>
    private static bool IsAttachmentBlock(Window window, AccessibilityNode node)
    {
        var thumbnail = false;
        var fileName = false;
        var other = false;
        foreach (var child in window.Children(node))
        {
            switch (child.ControlType)
            {
                case "Button":
                    thumbnail = true;
                    break;
                case "Text":
                    var name = child.Name.TrimmingWhitespacesAndNewlines();
                    if (name.Length == 0)
                    {
                        break;
                    }
                    else if (FileName().IsMatch(name))
                    {
                        fileName = true;
                    }
                    else
                    {
                        other = true;
                    }
                    break;
                default:
                    return false;
            }
        }
        // The block needs a button and a file-name text with no other non-blank text; any other
        // control type rejects it at once.
        return thumbnail && fileName && !other;
    }

    /// <summary>
    /// An image spelled as a plain group holding a single file-name text, followed
    /// (after blank texts only) by its button. Returns the button's index, or null when
    /// the siblings do not have that shape.
    /// </summary>
    private static int? DetachedAttachmentEnd(Window window, AccessibilityNode[] siblings, int index)
    {
        var node = siblings[index];
        if (node.ControlType != "Group" || HasClass(node, RichTextSection) ||
            Classes(node).Any(name => name.StartsWith(MarkdownPrefix, StringComparison.Ordinal)))
        {
            return null;
        }
        var hasName = false;
        foreach (var child in window.Children(node))
        {
            if (child.ControlType != "Text")
            {
                return null;
            }
            var text = child.Name.TrimmingWhitespacesAndNewlines();
            if (text.Length == 0)
            {
                continue;
            }
            if (hasName || !FileName().IsMatch(text))
            {
                return null;
            }
            hasName = true;
        }
        if (!hasName)
        {
            return null;
        }
        // Blank texts may follow; the next other node must be the button.
        for (var next = index + 1; next < siblings.Length; next++)
        {
            if (siblings[next].ControlType != "Text" ||
                siblings[next].Name.TrimmingWhitespacesAndNewlines().Length != 0)
            {
                // The first sibling that is not a blank text decides: a button ends the
                // attachment, anything else rejects it.
                return siblings[next].ControlType == "Button" ? next : (int?)null;
            }
        }
        return null;
    }

    /// <summary>
    /// Normalizes an image rendered as "Image: &lt;alt&gt;" or "&lt;prose&gt;. Image: &lt;alt&gt;" into
    /// "[image: alt]" (or "[image]" without alt text), keeping the leading prose.
    /// </summary>
    internal static string CleanImagePlaceholder(string content)
    {
        var contribution = TrimmingSpacesAndPeriods(content);
        var prose = "";
        string reference;
        if (contribution.HasPrefix("Image: "))
        {
            // "Image: cat." reads as "[image: cat]", and "Hi. Image: No alt text" reads as "Hi
            // [image]".
            reference = contribution.DroppingFirst(SwiftText.Count("Image: "));
        }
        else if (FirstIndexOf(contribution, ". Image: ") is { } head)
        {
            prose = TrimmingSpacesAndPeriods(contribution[..head]);
            reference = contribution[(head + ". Image: ".Length)..];
        }
        else
        {
            return content;
        }
        var alt = TrimmingSpacesAndPeriods(reference);
        var image = alt.Length == 0 || alt == "No alt text" ? ImageMarker : $"[image: {alt}]";
        return prose.Length == 0 ? image : $"{prose} {image}";
    }

    private static string TrimmingSpacesAndPeriods(string value) => value.Trim(' ', '.');

    private static int? FirstIndexOf(string value, string needle) =>
        value.IndexOf(needle, StringComparison.Ordinal) is >= 0 and var index ? index : null;

    /// <summary>
    /// Whether a conversation given its member-count button label is a group or
    /// channel rather than a direct message: the label's count is two or more.
    /// </summary>
    internal static bool IsGroupOrChannel(string? memberButtonLabel)
    {
        // A label without a count, or with a count of one, gives false, not null.
        return memberButtonLabel is { } label && MemberCount(label) is >= 2;
    }

    /// <summary>
    /// The member count a label words in the client's language ("3 members"),
    /// or null when the label carries none.
    /// </summary>
    internal static int? MemberCount(string label)
    {
        var match = MemberCountPattern().Match(label);
        if (!match.Success)
        {
            return null;
        }
        var amount = match.Groups[1].Value;
        // A count abbreviated as 1.2K or 3M is a large community; counting its
        // few kept digits would misread it as a handful of members.
        var lower = amount.Lowercased();
        // Any 'k' or 'm' in the captured amount makes the count int.MaxValue, so "1.2K members" is
        // a group.
        if (lower.Contains('k') || lower.Contains('m'))
        {
            return int.MaxValue;
        }
        // Separators are dropped before parsing, so "1,024 members" reads as 1024; a number too
        // large for int gives null.
        var digits = new string(amount.Where(char.IsDigit).ToArray());
        return int.TryParse(digits, System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var count) ? count : null;
    }

    internal static readonly string[] SelfLabelPrefixes =
        ["User: ", "Benutzer:in: ", "Usuario: ", "Utilisateur : ", "Utente: ", "Usuário: ", "ユーザー : ", "用户：", "使用者：", "사용자: "];

    /// <summary>
    /// The display name after the first matching localized self-label prefix.
    /// </summary>
    internal static string? UserNameFromSelfLabel(string label) =>
        SelfLabelPrefixes.FirstOrDefault(candidate => label.HasPrefix(candidate)) is { } prefix &&
        label.DroppingFirst(SwiftText.Count(prefix)).TrimmingWhitespaces() is { Length: > 0 } name
            ? name
            : null;

    internal static readonly string[] YouKeywords =
        ["you", "du", "vous", "tú", "tu", "você", "自分", "나", "你"];

    /// <summary>
    /// The user's own name from a self-DM conversation row: the first run, when the
    /// second reads "you" alone or followed by a comma.
    /// </summary>
    internal static string? UserNameFromRowRuns(IReadOnlyList<string> runs)
    {
        if (runs.Count < 2)
        {
            return null;
        }
        // The comparison is on the lowercased run, so "You" and "you," both qualify.
        var body = runs[1].TrimmingWhitespaces().Lowercased();
        // Words that merely start with the keyword ("Yourself") stay out.
        foreach (var keyword in YouKeywords)
        {
            if (!body.HasPrefix(keyword))
            {
                continue;
            }
            var rest = body.DroppingFirst(SwiftText.Count(keyword));
            if (rest.Length == 0 || rest.HasPrefix(","))
            {
                var name = runs[0].TrimmingWhitespaces();
                return name.Length == 0 ? null : name;
            }
        }
        return null;
    }

    /// <summary>
    /// A row's conversation name: its first run, extended across separator-only runs
    /// up to the next name run.
    /// </summary>
    internal static string RowName(IReadOnlyList<string> runs)
    {
        if (runs.Count == 0)
        {
            return "";
        }
        var name = runs[0];
        // Runs are taken in pairs of separator and name, so ["Ann", ", ", "Bob", "x"] gives "Ann,
        // Bob"; a separator with no run after it is not added.
        for (var run = 1; run + 1 < runs.Count && IsSeparatorRun(runs[run]); run += 2)
        {
            name = name + runs[run] + runs[run + 1];
        }
        return name;
    }

    internal static bool IsSeparatorRun(string run)
    {
        // An empty run is not a separator.
        if (run.Length == 0)
        {
            return false;
        }
        foreach (var rune in run.EnumerateRunes())
        {
            var unit = rune.ToString();
            if (!unit.IsPunctuation() && !unit[0].IsSpaceOrTab())
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// A conversation's id: D (direct message), G (group) or C (channel) followed by
    /// uppercase letters and digits, at least nine characters in all.
    /// </summary>
    internal static bool IsConversationID(string id) =>
        id.Length >= 9 && "CDG".Contains(id[0], StringComparison.Ordinal) &&
        id.All(unit => char.IsUpper(unit) || char.IsDigit(unit));

    private static bool HasClass(AccessibilityNode node, string name) =>
        Classes(node).Contains(name, StringComparer.Ordinal);

    /// <summary>
    /// A class name is a space-separated list, and empty entries are ignored.
    /// </summary>
    private static string[] Classes(AccessibilityNode node) => node.ClassName.Split(' ', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// The count may carry digits, separators and a K or M suffix before a localized members word;
    /// the first group captures only the count.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("(\\d[\\d.,]*[KkMm]?)\\s*(?:members?|miembros?|membres?|Mitglied(?:er)?|membri|membro|membros?|メンバー|멤버|成员|成員)", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial Regex MemberCountPattern();

    /// <summary>
    /// A file name is one run of non-space characters with a dot and a 2- to 5-character
    /// alphanumeric extension, such as "report.pdf".
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^\\S+\\.[A-Za-z0-9]{2,5}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial Regex FileName();

    /// <summary>
    /// The accessibility tree indexed by runtime id, with the composer and the views
    /// around it.
    /// </summary>
    private sealed class Window
    {
        private readonly AccessibilityTree tree;
        private readonly TextSnapshot input;
        private readonly Dictionary<string, AccessibilityNode[]> children;
        private readonly Dictionary<string, AccessibilityNode> byRuntimeId;

        internal Window(AccessibilityTree tree, TextSnapshot input)
        {
            this.tree = tree;
            this.input = input;
            children = tree.Nodes
                .Where(node => node.ParentRuntimeId is not null)
                .GroupBy(node => node.ParentRuntimeId!, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.Ordinal);
            byRuntimeId = new Dictionary<string, AccessibilityNode>(StringComparer.Ordinal);
            foreach (var node in tree.Nodes)
            {
                // When runtime ids repeat, the first node wins.
                byRuntimeId.TryAdd(node.RuntimeId, node);
            }
            Composer = tree.FieldNode(input);
            // The nearest secondary view around the composer: the open thread panel.
            Panel = EnclosingView(secondaryOnly: true);
        }

        internal AccessibilityNode? Composer { get; }

        internal AccessibilityNode? Panel { get; }

        /// <summary>
        /// A node missing from the index has no children, never null.
        /// </summary>
        internal AccessibilityNode[] Children(AccessibilityNode node) =>
            children.TryGetValue(node.RuntimeId, out var kids) ? kids : [];

        internal IEnumerable<AccessibilityNode> Descendants(AccessibilityNode node, int depth)
        {
            // A depth of 1 yields only the direct children.
            if (depth == 0)
            {
                yield break;
            }
            foreach (var child in Children(node))
            {
                yield return child;
                foreach (var deeper in Descendants(child, depth - 1))
                {
                    yield return deeper;
                }
            }
        }

        /// <summary>
        /// The message rows above the composer and in its column, within the view that
        /// encloses the composer (the whole tree when there is none), top to bottom.
        /// Rows of other threads beside the composer's chain are left out.
        /// </summary>
        internal IReadOnlyList<AccessibilityNode> MessageRows()
        {
            var scope = EnclosingView(secondaryOnly: false);
            var top = input.FieldBounds.Y;
            // Only Document rows above the composer's top edge and overlapping its column are
            // taken.
            var all = (scope is null ? tree.Nodes : Descendants(scope, ViewDepth))
                .Where(node => node.ControlType == "Document" && HasClass(node, MessageRow) &&
                    node.Bounds.Y < top && InColumn(node.Bounds))
                .ToArray();
            var otherThreads = OtherThreadsRows(all, scope);
            // Rows are ordered by their top edge, so the messages read top to bottom whatever
            // order the tree lists them in.
            return all
                .Where(row => !otherThreads.Contains(row.RuntimeId))
                .OrderBy(node => node.Bounds.Y)
                .ToArray();
        }

        private HashSet<string> OtherThreadsRows(IReadOnlyCollection<AccessibilityNode> rows, AccessibilityNode? scope)
        {
            var others = new HashSet<string>(StringComparer.Ordinal);
            if (Composer is not { } composer)
            {
                return others;
            }
            var kept = rows.Select(row => row.RuntimeId).ToHashSet(StringComparer.Ordinal);
            // A node together with its descendants.
            IEnumerable<AccessibilityNode> Parts(AccessibilityNode node) => Descendants(node, ViewDepth).Prepend(node);
            // A sibling holds another composer only when it contains none of the kept rows and
            // does contain a node of the composer's control type other than the composer itself.
            bool HoldsComposer(AccessibilityNode node) =>
                !Parts(node).Any(part => kept.Contains(part.RuntimeId)) &&
                Parts(node).Any(part => part.ControlType == composer.ControlType && part.RuntimeId != composer.RuntimeId);
            var child = composer;
            // The walk climbs from the composer toward the scope, trimming each level's siblings,
            // and stops at the scope, at a missing parent or after ViewHops levels.
            for (var hop = 0; hop < ViewHops && child.RuntimeId != scope?.RuntimeId; hop++)
            {
                if (Parent(child) is not { } parent)
                {
                    break;
                }
                var siblings = Children(parent);
                var section = Array.FindIndex(siblings, sibling => sibling.RuntimeId == child.RuntimeId);
                if (section < 0)
                {
                    break;
                }
                // Siblings after the nearest earlier one holding another composer, up to
                // the composer's own branch, stay; all others belong to other threads.
                var boundary = section - 1;
                while (boundary >= 0 && !HoldsComposer(siblings[boundary]))
                {
                    boundary--;
                }
                // With the composer's branch at index 5 and another composer at index 2, indices 3
                // to 5 stay and the rest are marked; with no other composer the boundary is -1, so
                // only siblings after the branch are marked.
                for (var index = 0; index < siblings.Length; index++)
                {
                    if (index <= boundary || index > section)
                    {
                        others.UnionWith(Parts(siblings[index]).Select(part => part.RuntimeId).Where(kept.Contains));
                    }
                }
                child = parent;
            }
            return others;
        }

        private bool InColumn(ScreenRect bounds)
        {
            // Collapsed nodes have no usable bounds and are kept.
            var minimum = CollapsedPoints * input.PixelsPerPoint;
            // With 2 pixels per point, a node under 10 pixels wide or high is kept whatever its
            // position.
            if (bounds.Width < minimum || bounds.Height < minimum)
            {
                return true;
            }
            // Rows that overlap the composer's horizontal span by any amount are in its column.
            return bounds.X <= input.FieldBounds.Right && bounds.Right >= input.FieldBounds.X;
        }

        /// <summary>
        /// The user's own name: the first self label, or a self-DM conversation row,
        /// searched from the tree's roots.
        /// </summary>
        internal string? SelfName()
        {
            string? found = null;
            void Visit(AccessibilityNode node, int depth)
            {
                // The first name found ends the whole search, and the search stops at
                // SelfScanDepth levels.
                if (found is not null || depth >= SelfScanDepth)
                {
                    return;
                }
                switch (SlackContextProvider.UserNameFromSelfLabel(node.Name))
                {
                    case { } name:
                        found = name;
                        return;
                    case null when IsConversationRow(node):
                        // A conversation row ends that branch even when it yields no name, and its
                        // children are not searched.
                        found = SlackContextProvider.UserNameFromRowRuns(TextRuns(node));
                        return;
                    // Scroll bars, menus and edit fields are not searched.
                    case null when node.ControlType is "ScrollBar" or "MenuBar" or "Menu" or "Edit":
                        return;
                    default:
                        foreach (var child in Children(node))
                        {
                            Visit(child, depth + 1);
                            if (found is not null)
                            {
                                return;
                            }
                        }
                        return;
                }
            }
            foreach (var root in Roots())
            {
                Visit(root, 0);
            }
            return found;
        }

        internal bool MarksBot(string person)
        {
            var wanted = MemoryChatEvidence.Comparable(person);
            if (wanted.Length == 0)
            {
                return false;
            }
            foreach (var node in tree.Nodes)
            {
                var children = Children(node);
                if (children.Length == 0)
                {
                    continue;
                }
                var button = Array.FindIndex(children, part => part.ControlType == "Button");
                var stamp = Array.FindIndex(children, part =>
                    SlackContextProvider.IsStampSlot(Children, part));
                // This mirrors the inline-notice shape: the person's button, then non-blank text,
                // then a blank text right before the timestamp slot.
                if (button >= 0 && stamp > button + 1 &&
                    MemoryChatEvidence.Comparable(children[button].Name) == wanted &&
                    children[stamp - 1].ControlType == "Text" && IsBlank(children[stamp - 1]) &&
                    children[(button + 1)..(stamp - 1)].Any(part => part.ControlType == "Text"
                        ? !IsBlank(part)
                        : SlackContextProvider.HoldsText(Children, part, depth: 2)))
                {
                    return true;
                }
                // A message list whose first item carries the person's badged name.
                if (node.ControlType == "List" && children[0].AutomationId.StartsWith("message-list_", StringComparison.Ordinal) &&
                    AccountBadged(children[0], wanted, depth: 0))
                {
                    return true;
                }
            }
            return false;
        }

        private bool AccountBadged(AccessibilityNode node, string wanted, int depth)
        {
            if (depth >= ScanDepth)
            {
                return false;
            }
            // A button whose first of several texts is the name, or whose own name is
            // the name followed by more words.
            if (node.ControlType == "Button")
            {
                var texts = Descendants(node, 3).Where(part =>
                    part.ControlType == "Text" && part.Name.TrimmingWhitespacesAndNewlines().Length > 0).ToList();
                // Two or more texts are matched on the first; with no texts the button's own name
                // must be the name plus at least one more word.
                return texts.Count >= 2
                    ? MemoryChatEvidence.Comparable(texts[0].Name) == wanted
                    : texts.Count == 0 && MemoryChatEvidence.Comparable(node.Name).StartsWith(wanted + " ", StringComparison.Ordinal) &&
                        MemoryChatEvidence.Comparable(node.Name).Length > wanted.Length + 1;
            }
            return Children(node).Any(child => AccountBadged(child, wanted, depth + 1));
        }

        internal string? OpenConversationID()
        {
            if (Composer?.Name is not { Length: > 0 } composerLabel)
            {
                return null;
            }
            var matches = new List<(string Id, string Label)>();
            foreach (var node in tree.Nodes.Where(IsConversationRow))
            {
                var conversation = SlackContextProvider.RowName(TextRuns(node));
                // The longest row name contained in the composer's label wins; rows
                // tied on that length are all kept.
                if (conversation.Length > 0 && composerLabel.Contains(conversation, StringComparison.Ordinal))
                {
                    // Lengths are compared with SwiftText.Count, so the longest match is measured
                    // in the same units wherever ties are decided.
                    if (matches.Count == 0 || SwiftText.Count(conversation) > SwiftText.Count(matches[0].Label))
                    {
                        matches = [(node.AutomationId, conversation)];
                    }
                    else if (SwiftText.Count(conversation) == SwiftText.Count(matches[0].Label))
                    {
                        matches.Add((node.AutomationId, conversation));
                    }
                }
            }
            if (matches.Count == 0)
            {
                return null;
            }
            // Tied rows of different kinds leave the conversation unknown.
            return matches.Select(match => match.Id[0]).Distinct().Count() != 1 ? null : matches[0].Id;
        }

        internal string? MemberCountButtonLabel()
        {
            // Only buttons within the top band of the window count.
            var bandMaxY = Roots().Select(root => root.Bounds)
                .Where(bounds => bounds.IsValid).Select(bounds => (double?)(bounds.Y + HeaderBand)).FirstOrDefault()
                ?? double.MaxValue;
            var found = tree.Nodes
                .Where(node => node.ControlType is "Button" &&
                    (!node.Bounds.IsValid || node.Bounds.Y <= bandMaxY) &&
                    SlackContextProvider.MemberCount(node.Name) is not null)
                .Select(node => node.Name).FirstOrDefault();
            return found;
        }

        private AccessibilityNode? EnclosingView(bool secondaryOnly)
        {
            var node = Composer;
            // The composer itself is checked first, and the climb stops after ViewHops levels or
            // at a missing parent.
            for (var hop = 0; node is not null && hop < ViewHops; node = Parent(node), hop++)
            {
                // A secondary view counts even when only primary views are also wanted; the
                // nearest match of either kind wins.
                if (HasClass(node, SecondaryView))
                {
                    return node;
                }
                if (!secondaryOnly && HasClass(node, PrimaryView))
                {
                    return node;
                }
            }
            return null;
        }

        private AccessibilityNode? Parent(AccessibilityNode node)
        {
            return node.ParentRuntimeId is { } id && byRuntimeId.TryGetValue(id, out var parent) ? parent : null;
        }

        private IEnumerable<AccessibilityNode> Roots() =>
            tree.Nodes.Where(node => node.ParentRuntimeId is null || !byRuntimeId.ContainsKey(node.ParentRuntimeId));

        private bool IsConversationRow(AccessibilityNode node) =>
            node.ControlType is "TreeItem" or "ListItem" && SlackContextProvider.IsConversationID(node.AutomationId);

        private List<string> TextRuns(AccessibilityNode node)
        {
            var runs = new List<string>();
            void Visit(AccessibilityNode current, int depth)
            {
                // Collection stops at MaximumRuns texts or RunDepth levels; a text node's children
                // are not read.
                if (depth > RunDepth || runs.Count >= MaximumRuns)
                {
                    return;
                }
                if (current.ControlType == "Text" && current.Name.Length > 0)
                {
                    runs.Add(current.Name);
                }
                else
                {
                    foreach (var child in Children(current))
                    {
                        Visit(child, depth + 1);
                    }
                }
            }
            Visit(node, 0);
            return runs;
        }

        internal static bool IsBlank(AccessibilityNode node) =>
            node.Name.TrimmingWhitespacesAndNewlines().Length == 0;
    }
}
