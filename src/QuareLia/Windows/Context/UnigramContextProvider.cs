/*
 * Reads a chat client's conversation and chat facts from its accessibility tree. Children indexes
 * every node by its parent's runtime id, and Of looks a node's children up in that index; each
 * read method builds the index afresh from the tree it is given. ExtractContext finds the visible
 * message list, walks its on-screen rows, takes each row's text block and header label, and gives
 * every message a sender, producing a SENDER|MESSAGE table. ChatHeader reads the title, subtitle
 * and topic state from the profile button, and the chat-kind, name, person and bot answers are all
 * derived from that heading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuareLia.Windows.Accessibility;
using QuareLia.Windows.LLM;
using QuareLia.Windows.Memory;

namespace QuareLia.Windows.Context;

// Unigram, a native Telegram client: its chat is read from the accessibility tree.
internal sealed class UnigramContextProvider : IAppContextProvider
{
    internal const string ApplicationId = "38833ff26ba1d.unigrampreview_g9c9v27vpyspw";

    /// <summary>
    /// Written as the first line only when at least one message line was produced.
    /// </summary>
    private const string Header = "SENDER|MESSAGE";

    public bool Supports(
        AppIdentity application,
        AccessibilityFieldSignals? signals) =>
        string.Equals(application.Id, ApplicationId, StringComparison.OrdinalIgnoreCase);

    public AppBehaviorOverrides BehaviorOverrides { get; } = new(
        TextExtraction: new TextExtractionOverrides(RichRunsEnabled: true));

    public WindowsHostOverrides HostOverrides { get; } = new(
        Apply: new ApplyOverrides(ReformatsRichRuns: true));

    public bool SelfSufficientColumnExtraction => true;

    // The messages in the viewport, one line each: an unnamed row takes the
    // latest named sender above it.
    public string ExtractContext(ProviderRead read)
    {
        var tree = read.Tree;
        if (tree is null)
        {
            return "";
        }

        var children = Children(tree);
        // Only the first on-screen node that is a List with AutomationId "Messages" is read.
        var list = tree.Nodes
            .Where(node => node.ControlType == "List" && node.AutomationId == "Messages" && !node.IsOffscreen)
            .FirstOrDefault();
        if (list is null)
        {
            return "";
        }

        var heading = ChatHeader(tree, children);
        // True when the heading reads as a group, channel or topic, or when any row carries a
        // sender label or photo; it picks the fallback name for unnamed rows.
        bool showsSenders = (heading is { } named && IsGroup(named)) || ShowsSenders(list, children);

        var lines = new List<string>();
        // Carried forward across rows and cleared by the user's own messages, so a name does not
        // pass over one of them.
        string? latestSender = null;
        foreach (var item in Of(children, list))
        {
            if (!Shows(item, list.Bounds))
            {
                continue;
            }

            // A row's content is read only from its first ToggleButton child; rows without one are
            // skipped.
            var cell = Of(children, item)
                .Where(node => node.ClassName == "ToggleButton")
                .FirstOrDefault();
            if (cell is null)
            {
                continue;
            }

            var cellParts = Of(children, cell);
            var textBlock = cellParts.Where(part => part.ControlType == "Text" && part.AutomationId == "TextBlock").FirstOrDefault();
            var label = cellParts.Where(part => part.ControlType == "Text" && part.AutomationId == "HeaderLabel").FirstOrDefault();
            if (textBlock is null)
            {
                continue;
            }

            string body = Body(textBlock.Name);
            if (body.Length == 0)
            {
                continue;
            }

            string name = label is not null
                ? SwiftText.TrimmingWhitespaces(TelegramContextProvider.StripDirectionalMarks(label.Name))
                : "";
            string sender;
            if (name.Length > 0)
            {
                // Trace: rows "Ann: hi", unnamed "ok", own "yo", unnamed "x" give Ann, Ann,
                // [USER], then Other or the chat title, since the own message cleared
                // latestSender.
                sender = latestSender = name;
            }
            else if (IsOwn(textBlock, cellParts, list.Bounds))
            {
                sender = "[USER]";
                latestSender = null;
            }
            else if (latestSender is not null)
            {
                sender = latestSender;
            }
            else if (showsSenders)
            {
                sender = "Other";
            }
            else
            {
                // A chat that shows no senders names other people's messages after its title, or
                // "Other" when the title is missing or empty.
                sender = heading?.Title is { Length: > 0 } title ? title : "Other";
            }

            lines.Add(ContextGrammar.Line(sender, body));
        }

        return lines.Count == 0 ? "" : string.Join("\n", new[] { Header }.Concat(lines));
    }

    public bool? IsGroupChat(ProviderRead read)
    {
        var tree = read.Tree;
        if (tree is null)
        {
            return null;
        }

        var children = Children(tree);
        // Null, meaning unknown, when no visible profile button exists.
        return ChatHeader(tree, children) is { } header ? IsGroup(header) : null;
    }

    public string? MemoryChatName(ProviderRead read)
    {
        var tree = read.Tree;
        // Topic threads and empty titles give no name; otherwise the title goes through
        // UnlessAppName together with the two listed app names.
        return tree is not null && ChatHeader(tree, Children(tree)) is { Title.Length: > 0, IsTopic: false } header
            ? MemoryChatEvidence.UnlessAppName(header.Title, read, new[] { "Telegram", "Unigram" })
            : null;
    }

    public ChatKind? MemoryChatKind(ProviderRead read)
    {
        var tree = read.Tree;
        if (tree is null || ChatHeader(tree, Children(tree)) is not { } header)
        {
            return null;
        }

        // A topic or a count subtitle means a group, a status subtitle means a one-to-one chat,
        // and any other subtitle leaves the kind unknown.
        if (header.IsTopic || TelegramContextProvider.IsCountLine(header.Subtitle))
        {
            return ChatKind.Group;
        }

        return TelegramStatusLines.Matches(header.Subtitle) ? ChatKind.OneToOne : null;
    }

    public string? MemoryChatPerson(ProviderRead read)
    {
        string? name = MemoryChatName(read);
        // Saved Messages is the user's own chat.
        return name is null ? null : TelegramStatusLines.IsSavedMessages(name) ? "[USER]" : name;
    }

    public bool MemoryChatIsBot(ProviderRead read)
    {
        var tree = read.Tree;
        // Bots are judged only outside topics, from the subtitle alone.
        return tree is not null && ChatHeader(tree, Children(tree)) is { IsTopic: false } header
            && TelegramStatusLines.IsBotLine(header.Subtitle);
    }

    // The profile button carries the chat's title and status line; a topic
    // icon marks a forum thread.
    internal sealed record Heading(string? Title, string? Subtitle, bool IsTopic);

    internal static Heading? ChatHeader(
        AccessibilityTree tree,
        IReadOnlyDictionary<string, List<AccessibilityNode>> children)
    {
        var button = tree.Nodes.FirstOrDefault(node =>
            node.AutomationId == "Profile" && node.ControlType == "Button" && !node.IsOffscreen);
        if (button is null)
        {
            return null;
        }

        var texts = Of(children, button);
        // Looks only at the button's direct children and returns the Name of the first one with
        // the given AutomationId.
        string? Text(string id) =>
            texts.FirstOrDefault(text => text.AutomationId == id)?.Name;

        // The topic icon is searched for anywhere in the tree, not only inside the button.
        bool isTopic = tree.Nodes.Any(node => node.AutomationId == "TopicIconText" && !node.IsOffscreen);
        // A missing title or subtitle becomes "", so a returned heading never holds null strings
        // and callers test their length.
        string title = SwiftText.TrimmingWhitespaces(
            TelegramContextProvider.StripDirectionalMarks(Text("Title") ?? ""));
        return new Heading(
            title,
            SwiftText.TrimmingWhitespaces(Text("Subtitle") ?? ""),
            isTopic);
    }

    // Rows carry a sender label or photo only where the chat shows its senders.
    private static bool ShowsSenders(AccessibilityNode list, IReadOnlyDictionary<string, List<AccessibilityNode>> children) =>
        Of(children, list).Any(item => HeadsCarrySender(item, 0, children));

    internal static bool IsGroup(Heading header) =>
        header.IsTopic || TelegramContextProvider.IsGroupOrChannelHeaderText(header.Subtitle);

    /// <summary>
    /// Trace: "Hi\n  there \n\n" splits into "Hi" and "there" once empty lines are dropped, and
    /// joins to "Hi there"; runs of spaces then collapse to one.
    /// </summary>
    internal static string Body(string text) => SwiftText.TrimmingWhitespacesAndNewlines(
        SwiftText.CollapsingSpaceRuns(string.Join(
            " ",
            SwiftText.ComponentsSeparatedByNewlines(text)
                .Select(line => SwiftText.TrimmingWhitespaces(TelegramContextProvider.StripDirectionalMarks(line)))
                .Where(line => line.Length > 0))));

    // Own messages sit nearer the list's right edge than its left.
    internal static bool IsOwn(AccessibilityNode textBlock, IReadOnlyList<AccessibilityNode> parts, ScreenRect list)
    {
        // Trace: list 0..1000, text block 600..950: right gap 50 < left gap 600, so it is own.
        if (HasExtent(textBlock.Bounds))
        {
            return list.Right - textBlock.Bounds.Right < textBlock.Bounds.X - list.X;
        }

        // Fallback with a stricter test, e.g. list 0..1000, label 700..950: 50 × 3 = 150 < 700, so
        // it is own.
        var label = parts.FirstOrDefault(part => part.ControlType == "Text" && part.AutomationId == "Label" && HasExtent(part.Bounds));
        if (label is null)
        {
            // Without a measurable text block or label the message counts as someone else's.
            return false;
        }

        return (list.Right - label.Bounds.Right) * 3 < label.Bounds.X - list.X;
    }

    /// <summary>
    /// Requires a strict overlap with the list's bounds; a row that only touches an edge is not
    /// shown.
    /// </summary>
    private static bool Shows(AccessibilityNode item, ScreenRect list) =>
        !item.IsOffscreen
        && HasExtent(item.Bounds)
        && item.Bounds.X < list.Right
        && list.X < item.Bounds.Right
        && item.Bounds.Y < list.Bottom
        && list.Y < item.Bounds.Bottom;

    private static bool HasExtent(ScreenRect bounds) => bounds.Width > 0 && bounds.Height > 0;

    // A sender shows as a header label or a photo, up to six levels into a row.
    private static bool HeadsCarrySender(
        AccessibilityNode node,
        int depth,
        IReadOnlyDictionary<string, List<AccessibilityNode>> children)
    {
        if (node.AutomationId is "HeaderLabel" or "PhotoRoot")
        {
            return true;
        }

        // A node at depth 6 is still matched by its id, but its children are not searched.
        if (depth >= 6)
        {
            return false;
        }

        return Of(children, node).Any(child => HeadsCarrySender(child, depth + 1, children));
    }

    internal static IReadOnlyDictionary<string, List<AccessibilityNode>> Children(AccessibilityTree tree)
    {
        // Keys compare ordinally, and siblings keep the order they have in tree.Nodes.
        var result = new Dictionary<string, List<AccessibilityNode>>(StringComparer.Ordinal);
        foreach (var node in tree.Nodes)
        {
            // Nodes without a parent, such as the root, are not listed as anyone's child.
            if (node.ParentRuntimeId is not { } parent)
            {
                continue;
            }

            if (!result.TryGetValue(parent, out var siblings))
            {
                result[parent] = siblings = new List<AccessibilityNode>();
            }

            siblings.Add(node);
        }

        return result;
    }

    /// <summary>
    /// A node without children gets a new empty list, so callers need no null checks.
    /// </summary>
    private static IReadOnlyList<AccessibilityNode> Of(
        IReadOnlyDictionary<string, List<AccessibilityNode>> children,
        AccessibilityNode node) =>
        children.TryGetValue(node.RuntimeId, out var found) ? found : new List<AccessibilityNode>();
}
