/*
 * Turns one snapshot of the WhatsApp desktop accessibility tree into chat context: sender-labelled
 * message turns, the reply being quoted, whether the chat is a group, and the chat name. Each
 * public call builds a fresh Page from the read's tree and focused field, so nothing is kept
 * between calls. Page indexes nodes by parent and by runtime id, finds the composer node and its
 * nearest "main" ancestor, and derives rows, header title and reply preview from those two nodes.
 * Messages then decides, row by row, whether a message is the user's or a named sender's.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using QuareLia.Windows.Accessibility;
using QuareLia.Windows.LLM;
using QuareLia.Windows.Memory;

namespace QuareLia.Windows.Context;

internal sealed class WhatsAppContextProvider : IAppContextProvider
{
    /// <summary>
    /// The overrides are fixed at construction and exposed unchanged through BehaviorOverrides and
    /// HostOverrides.
    /// </summary>
    public WhatsAppContextProvider()
    {
        BehaviorOverrides = new AppBehaviorOverrides(
            Visibility: new VisibilityOverrides(
                LatestMessagePolicy: LatestMessageVisibilityPolicy.JumpButtonOrVisibleRows));
        HostOverrides = new WindowsHostOverrides(
            Apply: new ApplyOverrides(CorrectionWritePreference: CorrectionWritePreference.Ranged));
    }

    /// <summary>
    /// Matching uses only the application id, ignoring case; the field signals play no part.
    /// </summary>
    public bool Supports(AppIdentity application, AccessibilityFieldSignals signals)
        => application.Id.Equals("whatsapp.root", StringComparison.OrdinalIgnoreCase);

    public string ApplicationName => "WhatsApp";

    public AppBehaviorOverrides BehaviorOverrides { get; }

    public WindowsHostOverrides HostOverrides { get; }

    /// <summary>
    /// With no tree there is nothing to read, so the result is empty; otherwise each parsed message
    /// becomes one turn, in row order.
    /// </summary>
    public string ExtractContext(ProviderRead read)
    {
        if (read.Tree is not { } tree) return "";
        var page = new Page(tree, read.Field);
        var messages = page.Messages();
        DevelopmentDiagnostics.DevNoticeLineFor("whatsapp-ctx", () => $"WhatsApp extracted {messages.Count} messages");
        return ContextGrammar.Render(messages.Select(message => new ContextGrammar.Turn(message.Sender, message.Text)).ToArray(), null);
    }

    public string FormatContext(string raw) => WhatsAppText.FormatContext(raw);

    /// <summary>
    /// The context is returned unchanged unless a reply preview is showing above the composer, in
    /// which case both go to WhatsAppText.LiftReplyTarget.
    /// </summary>
    public string AppendReplyTarget(string context, ProviderRead read)
        => read.Tree is { } tree && new Page(tree, read.Field).ReplyPreviewText() is { } preview
            ? WhatsAppText.LiftReplyTarget(context, preview)
            : context;

    public bool IsComposingReply(ProviderRead read)
        => read.Tree is { } tree && new Page(tree, read.Field).ReplyPreviewText() is not null;

    /// <summary>
    /// Three outcomes: any row with a sender button means a group (true); else a header title equal
    /// to some row's cleaned label means one-to-one (false); otherwise unknown (null). For example,
    /// title "Ana" and a row labelled "Ana:" give false.
    /// </summary>
    public bool? IsGroupChat(ProviderRead read)
    {
        if (read.Tree is not { } tree) return null;
        var page = new Page(tree, read.Field);
        var rows = page.Rows();
        var isGroup = rows.Any(row => row.SenderButton is not null)
            ? true
            : page.Title() is { } title && rows.Any(row => row.Label is { } label && SwiftText.CanonicallyEqual(LabelName(label), title))
                ? (bool?)false
                : null;
        DevelopmentDiagnostics.DevNoticeLineFor("whatsapp-ctx", () => $"WhatsApp isGroup={isGroup?.ToString().ToLowerInvariant() ?? "nil"}");
        return isGroup;
    }

    /// <summary>
    /// The header title is passed on only when present and non-empty; the app's own name is handed
    /// to UnlessAppName alongside it.
    /// </summary>
    public string? MemoryChatName(ProviderRead read)
        => MemoryChatEvidence.UnlessAppName(read.Tree is { } tree ? new Page(tree, read.Field).Title() is { Length: > 0 } title ? title : null : null, read, ["WhatsApp"]);

    // Drops bidirectional marks and surrounding whitespace from a displayed name.
    internal static string WithoutDirectionMarks(string name)
        => new string(name.Where(c => !MemoryText.IsBidiMark(c)).ToArray()).TrimmingWhitespacesAndNewlines();

    /// <summary>
    /// A null from IsGroupChat stays null rather than defaulting to either kind.
    /// </summary>
    public ChatKind? MemoryChatKind(ProviderRead read)
        => IsGroupChat(read) is { } isGroup ? isGroup ? ChatKind.Group : ChatKind.OneToOne : null;

    /// <summary>
    /// Strips direction marks, then one trailing colon and the whitespace before it, so a label
    /// "Ana :" becomes "Ana".
    /// </summary>
    private static string LabelName(string label)
    {
        var stripped = WithoutDirectionMarks(label);
        return stripped.HasSuffix(":") ? stripped.DroppingLast(1).TrimmingWhitespacesAndNewlines() : stripped;
    }

    internal sealed record Message(string Sender, string Text);

    private sealed record Row(
        string? Label,
        string? SenderButton,
        string Text,
        bool Delivered,
        bool Deleted,
        Quote? Quote,
        bool Unreadable = false);

    private sealed record Quote(string Author, string Text);

    /// <summary>
    /// One snapshot of WhatsApp's accessibility tree, indexed by parent.
    /// </summary>
    private sealed class Page
    {
        /// <summary>
        /// Keyed by parent runtime id; root nodes are left out, and each child array keeps the
        /// order of tree.Nodes.
        /// </summary>
        private readonly Dictionary<string, AccessibilityNode[]> children;
        /// <summary>
        /// TryAdd keeps the first node when runtime ids repeat.
        /// </summary>
        private readonly Dictionary<string, AccessibilityNode> byRuntimeId;
        private readonly TextSnapshot field;

        internal Page(AccessibilityTree tree, TextSnapshot field)
        {
            this.field = field;
            children = tree.Nodes
                .Where(node => node.ParentRuntimeId is not null)
                .GroupBy(node => node.ParentRuntimeId!, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.Ordinal);
            byRuntimeId = new Dictionary<string, AccessibilityNode>(StringComparer.Ordinal);
            foreach (var node in tree.Nodes) byRuntimeId.TryAdd(node.RuntimeId, node);
            // When the composer is not found, or has no ancestor with AutomationId "main", Chat is
            // null and Rows, Title and ReplyPreviewText come back empty or null.
            Composer = tree.FieldNode(field);
            Chat = Composer is null
                ? null
                : Ancestors(Composer).FirstOrDefault(node => node.AutomationId == "main");
        }

        private AccessibilityNode? Composer { get; }

        private AccessibilityNode? Chat { get; }

        /// <summary>
        /// The readable message turns in document order.
        /// </summary>
        internal IReadOnlyList<Message> Messages()
        {
            // Rows and Title are each computed once here and shared by every step below.
            var rows = Rows();
            var title = Title();
            var oneToOne = title is not null
                && rows.All(row => row.SenderButton is null)
                && rows.Any(row => row.Label is { } label && SwiftText.CanonicallyEqual(LabelName(label), title));
            // The label on the first delivered row is taken as this account's own.
            var ownLabel = rows.FirstOrDefault(row => row.Delivered && row.Label is not null)?.Label;
            // A labelled row is the user's, in one-to-one chats, when its label differs from the
            // title; otherwise when delivered or its label equals ownLabel. An unlabelled row is
            // the user's only when it has no sender button and is delivered. Example: in a group
            // with rows "Ana:" (undelivered), "Me:" (delivered), "Me:" (undelivered), the last two
            // are the user's.
            var own = rows.Select((row, index) => row.Label is not null
                ? oneToOne
                    ? !SwiftText.CanonicallyEqual(LabelName(row.Label), title!)
                    : row.Delivered || (ownLabel is not null && SwiftText.CanonicallyEqual(row.Label, ownLabel))
                : row.SenderButton is null && row.Delivered).ToArray();
            // These names let a quote whose author is the user be shown as [USER].
            var ownNames = rows.Where((_, index) => own[index] && rows[index].Label is not null).Select(row => LabelName(row.Label!)).ToArray();
            // First cannot fail here, because oneToOne already required a label matching the
            // title.
            var oneToOnePeer = oneToOne
                ? rows.Where(row => row.Label is not null).Select(row => LabelName(row.Label!)).First(name => SwiftText.CanonicallyEqual(name, title!))
                : null;
            var messages = new List<Message>();
            string? carried = null;
            // A row with neither label nor button inherits the last non-user sender; a user row
            // resets that to null, so the next such row falls back to the one-to-one peer, or is
            // dropped in a group.
            for (var index = 0; index < rows.Count; index += 1)
            {
                var row = rows[index];
                string? sender;
                if (own[index]) sender = "[USER]";
                else if (row.SenderButton is not null) sender = row.SenderButton;
                else sender = row.Label is { } label ? LabelName(label) : carried ?? oneToOnePeer;
                // Deleted and unreadable rows still pass their sender on, even though they add no
                // message.
                carried = own[index] ? null : sender;
                if (!row.Deleted && !row.Unreadable && sender is { Length: > 0 }) messages.Add(new Message(sender, Rendered(row, ownNames)));
            }
            return messages;
        }

        /// <summary>
        /// A quoted row renders as "&gt; Ana: quoted text" followed by a newline and the body.
        /// </summary>
        private static string Rendered(Row row, IReadOnlyList<string> ownNames)
            => row.Quote is not { } quote ? row.Text : $"> {(ownNames.Any(name => SwiftText.CanonicallyEqual(name, quote.Author)) ? "[USER]" : quote.Author)}: {quote.Text}\n{row.Text}";

        /// <summary>
        /// The chat's title as WhatsApp draws it in its header.
        /// </summary>
        internal string? Title()
        {
            if (Chat is not { } chat) return null;
            // The header is the first child of the chat holding a Button directly or inside a
            // child Group.
            var candidate = Children(chat).FirstOrDefault(node
                => Children(node).Any(child => child.ControlType == "Button"
                    || (child.ControlType == "Group" && Children(child).Any(inner => inner.ControlType == "Button"))));
            if (candidate is null) return null;
            // Buttons are searched two levels deep; the first one that yields a non-empty name
            // ends the search.
            foreach (var button in Within(candidate, 2).Where(node => node.ControlType == "Button"))
            {
                var label = Children(button);
                if (label.Length == 0)
                {
                    // A direct chat's name Text sits outside the Button but within its bounds.
                    var nested = Within(candidate, 3).FirstOrDefault(node => node.ControlType == "Text"
                        && Holds(button.Bounds, node.Bounds)
                        && WhatsAppContextProvider.WithoutDirectionMarks(node.Name).Length > 0);
                    if (nested is not null) return WhatsAppContextProvider.WithoutDirectionMarks(nested.Name);
                    var name = WhatsAppContextProvider.WithoutDirectionMarks(button.Name);
                    if (name.Length > 0) return name;
                }
                else if (label.FirstOrDefault(node => node.ControlType != "Text"
                    || WhatsAppContextProvider.WithoutDirectionMarks(node.Name).Length > 0) is { ControlType: "Text" } text)
                    return WhatsAppContextProvider.WithoutDirectionMarks(text.Name);
            }
            return null;
        }

        /// <summary>
        /// Both rectangles must have positive size; the edges are inclusive.
        /// </summary>
        private static bool Holds(ScreenRect outer, ScreenRect inner)
            => outer.Width > 0 && outer.Height > 0 && inner.Width > 0
                && inner.Height > 0 && inner.X >= outer.X && inner.Y >= outer.Y
                && inner.Right <= outer.Right && inner.Bottom <= outer.Bottom;

        /// <summary>
        /// Depth-limited pre-order walk: depth 1 yields only children, depth 2 also grandchildren.
        /// </summary>
        private IEnumerable<AccessibilityNode> Within(AccessibilityNode node, int depth)
        {
            if (depth <= 0) yield break;
            foreach (var child in Children(node))
            {
                yield return child;
                foreach (var descendant in Within(child, depth - 1)) yield return descendant;
            }
        }

        internal IReadOnlyList<Row> Rows()
        {
            if (Chat is not { } chat || Composer is not { } composer) return Array.Empty<Row>();
            var composerCenter = composer.Bounds;
            var rows = new List<Row>();
            foreach (var node in Descendants(chat))
            {
                // Rows without bounds are kept; the rest only above the composer and overlapping it horizontally.
                if (node.ControlType != "DataItem") continue;
                var bounds = node.Bounds;
                // A row is skipped when its top is at or below the composer's top, or it lies
                // wholly left or right of it. With the composer at X 100–500, Y 900, a row at Y
                // 880 spanning X 50–120 is kept; one at Y 900 is not.
                if (!(bounds is { X: 0, Y: 0, Width: 0, Height: 0 })
                    && (bounds.Y >= composerCenter.Y || bounds.Right < composerCenter.X || bounds.X > composerCenter.Right)) continue;
                // Nested DataItems are each read separately, since Descendants yields every level.
                if (Read(node) is { } row) rows.Add(row);
            }
            return rows;
        }

        private Row? Read(AccessibilityNode row)
        {
            // Candidate part lists are the child arrays of the row and each of its descendants, in
            // pre-order.
            var candidates = Descendants(row).Prepend(row).Select(Children).ToList();
            // A headed layout needs at least three parts: head, body and stamp.
            var parts = candidates.FirstOrDefault(part => part.Length >= 3 && HeadOf(part[0]) is not null);
            var head = parts?[0] is { } part0 ? HeadOf(part0) : null;
            parts ??= candidates.FirstOrDefault(IsHeadless);
            if (parts is null) return null;
            // Body search starts after the head when there is one.
            var first = head is not null ? 1 : 0;
            // The stamp is the last part carrying any text leaf.
            var stampIndex = Array.FindLastIndex(parts, part => LeafTexts(part).Any());
            if (stampIndex < first + 1) return Placeholder();
            // The body is the nearest part before the stamp that has text or a media label.
            var body = Enumerable.Range(first, stampIndex - first).Reverse().Where(index => LeafTexts(parts[index]).Any() || MediaLabel(parts[index]) is not null).DefaultIfEmpty(-1).First();
            if (body < 0) return Placeholder();
            var bodyNode = parts[body];
            var text = LeafTexts(bodyNode).Any() ? BodyText(bodyNode) : $"[{MediaLabel(bodyNode)}]";
            if (text.Length == 0) return Placeholder();
            var delivered = DeliveryMark(parts[stampIndex]);
            // A body with text directly after an empty, unnamed, childless Group is marked
            // deleted.
            var deleted = body > first
                && LeafTexts(bodyNode).Any()
                && parts[body - 1] is { ControlType: "Group", Name: "" } gap
                && Children(gap).Length == 0;
            // The quote is the Button nearest before the body whose lines number at least two; the
            // first line is the author, the rest are joined and cut to 120 characters.
            var quote = Enumerable.Range(first, body - first).Reverse()
                .Where(index => parts[index].ControlType == "Button")
                .Select(index => QuoteLines(parts[index]))
                .FirstOrDefault(lines => lines.Count >= 2);
            var messageQuote = quote is null ? null : new Quote(quote[0], Truncated(string.Join(" ", quote.Skip(1)), 120));
            return new Row(head?.Label, head?.SenderButton, text, delivered, deleted, messageQuote);

            // A headed row whose stamp follows the head and opens with a timestamp is kept as an
            // unreadable row, so its sender still carries to later rows; anything else is dropped.
            Row? Placeholder()
                => head is not null && stampIndex > first
                        && LeafTexts(parts![stampIndex]).FirstOrDefault() is { } clock
                        && WhatsAppWebContextProvider.IsTimestamp(clock)
                    ? new Row(head.Label, head.SenderButton, "", false, false, null, true)
                    : null;
        }

        /// <summary>
        /// Whether the stamp part shows an Image after its timestamp, or anywhere when it has none.
        /// </summary>
        private bool DeliveryMark(AccessibilityNode stamp)
        {
            // Given a timestamp Text followed by an Image this returns true, but an Image only
            // before the timestamp gives false.
            var leaves = Descendants(stamp).ToList();
            var index = leaves.FindIndex(node => node.ControlType == "Text" && WhatsAppWebContextProvider.IsTimestamp(node.Name));
            return index < 0
                ? leaves.Any(node => node.ControlType == "Image")
                : leaves.Skip(index + 1).Any(node => node.ControlType == "Image");
        }

        /// <summary>
        /// A Group label keeps its untrimmed name, which LabelName later cleans; a Button sender
        /// name is trimmed here.
        /// </summary>
        private Head? HeadOf(AccessibilityNode node)
        {
            // A group names the sender in a children-less Group ending in a colon; a one-to-one inbound
            // row in a children-less Button.
            if (node.Name.Length > 0 && Children(node).Length == 0)
                return node.ControlType switch
                {
                    "Button" => new Head(null, node.Name.TrimmingWhitespacesAndNewlines()),
                    "Group" when node.Name.TrimmingWhitespacesAndNewlines().HasSuffix(":") => new Head(node.Name, null),
                    _ => null,
                };
            // Otherwise a bare Group ending in a one-line Button names an unsaved member: the phone
            // number before it when there is one, else the Button's name.
            return UnsavedMemberName(node) is { } name ? new Head(null, name) : null;
        }

        private string? UnsavedMemberName(AccessibilityNode node)
        {
            // Needs an unnamed Group with at least two children ending in a Button whose name is
            // non-blank and yields exactly one quote line.
            if (node.ControlType != "Group" || node.Name.Length > 0) return null;
            var parts = Children(node);
            if (parts is not [_, .., { ControlType: "Button" } button]
                    || button.Name.TrimmingWhitespacesAndNewlines() is not { Length: > 0 } raw
                    || QuoteLines(button).Count != 1) return null;
            // Every leaf with height must have its vertical centre within the Button's top and
            // bottom, so the whole head sits on one line; for a Button at Y 200 with height 20,
            // centres must fall in 200–220.
            var line = button.Bounds;
            if (line.Height <= 0 || Leaves(node).Any(leaf => leaf.Bounds.Height > 0
                    && (leaf.Bounds.Y + (leaf.Bounds.Height / 2) < line.Y || leaf.Bounds.Y + (leaf.Bounds.Height / 2) > line.Bottom))) return null;
            // The candidate number is every text before the Button, concatenated with direction
            // marks removed.
            var number = new string(string.Concat(parts[..^1].SelectMany(LeafTexts))
                .Where(character => !MemoryText.IsBidiMark(character)).ToArray()).TrimmingWhitespacesAndNewlines();
            return IsPhoneNumber(number) ? number : raw;
        }

        /// <summary>
        /// The PhoneForm result must be at least seven characters, contain only '+' and ASCII
        /// digits, and hold at least seven digits.
        /// </summary>
        private static bool IsPhoneNumber(string text)
            => MemoryText.PhoneForm(text) is { Length: >= 7 } phone
                && phone.All(character => character == '+' || char.IsAsciiDigit(character))
                && phone.Count(char.IsAsciiDigit) >= 7;

        /// <summary>
        /// Parts with no sender head whose last text part opens with a timestamp and has a body before it.
        /// </summary>
        private bool IsHeadless(AccessibilityNode[] candidates)
            => candidates.Length >= 2 && HeadOf(candidates[0]) is null
                    && Array.FindLastIndex(candidates, part => LeafTexts(part).Any()) is var body and >= 1
                    && LeafTexts(candidates[body]).FirstOrDefault() is { } clock
                    && WhatsAppWebContextProvider.IsTimestamp(clock)
                    && Enumerable.Range(0, body).Any(index => LeafTexts(candidates[index]).Any() || MediaLabel(candidates[index]) is not null);

        /// <summary>
        /// The text lines of a quoted-message Button.
        /// </summary>
        private List<string> QuoteLines(AccessibilityNode button)
        {
            var lines = new List<string>();
            // A Button with children is read line by line instead.
            if (Children(button).Length == 0)
            {
                // A childless Button carries its text in its name.
                var flat = OneLine(button.Name);
                if (flat.Length > 0) lines.Add(flat);
                return lines;
            }
            CollectLines(button, lines, 0);
            return lines;
        }

        private void CollectLines(AccessibilityNode node, List<string> lines, int depth)
        {
            // Recursion stops at depth 8, dropping any deeper text.
            if (depth >= 8) return;
            var run = new StringBuilder();
            foreach (var part in Children(node))
            {
                // Consecutive Text and emoji siblings join into one line; any other part closes
                // the line first.
                if (part.ControlType == "Text" || IsEmoji(part)) run.Append(part.Name);
                else
                {
                    EndLine(run, lines);
                    if (Children(part).Length != 0) CollectLines(part, lines, depth + 1);
                    else if (part.ControlType == "Button" && lines.Count > 0 && OneLine(part.Name) is { Length: > 0 } flat) lines.Add(flat);
                }
            }
            EndLine(run, lines);
        }

        private static void EndLine(StringBuilder run, List<string> lines)
        {
            var line = OneLine(run.ToString());
            run.Clear();
            if (line.Length > 0) lines.Add(line);
        }

        /// <summary>
        /// Collapses line breaks and edge whitespace, so "  a \n\n b " becomes "a b".
        /// </summary>
        private static string OneLine(string raw)
            => string.Join(" ", raw.ComponentsSeparatedByNewlines().Select(line => line.TrimmingWhitespaces()).Where(line => line.Length > 0));

        private static string Truncated(string text, int limit = 120)
        {
            var flat = text.Replace("\n", " ", StringComparison.Ordinal);
            // Counts UTF-16 characters; a 130-character text keeps its first 120, trimmed, plus
            // "…".
            return flat.Count() > limit ? flat.Prefix(limit).TrimmingWhitespaces() + "…" : flat;
        }

        /// <summary>
        /// A body's text and inline emoji, joined on one line.
        /// </summary>
        private string BodyText(AccessibilityNode body)
            => OneLine(string.Concat(Leaves(body).Select(leaf => leaf.ControlType switch
            {
                "Text" => leaf.Name,
                "Image" when IsEmoji(leaf) => leaf.Name,
                _ => "",
            })));

        /// <summary>
        /// The name of the named Button or Image that stands in for a media part.
        /// </summary>
        private string? MediaLabel(AccessibilityNode part)
        {
            // The part itself is returned even when it is an emoji Image; only descendants are
            // checked for emoji.
            if (part.ControlType is "Button" or "Image" && part.Name.Length > 0) return part.Name;
            return Descendants(part).FirstOrDefault(node => node.ControlType is "Button" or "Image" && node.Name.Length > 0 && !IsEmoji(node))?.Name;
        }

        /// <summary>
        /// The reply preview shown above the composer, one line per part.
        /// </summary>
        internal string? ReplyPreviewText()
        {
            if (Chat is not { } chat || Composer is not { } composer) return null;
            // The frame is the composer's ancestor that sits directly under the chat.
            var frame = Ancestors(composer).FirstOrDefault(node => node.ParentRuntimeId == chat.RuntimeId);
            if (frame is null) return null;
            // The composer and its ancestors are excluded so the composer's own branch is never
            // taken as the preview.
            var composerBranch = Ancestors(composer).Prepend(composer).Select(node => node.RuntimeId).ToHashSet(StringComparer.Ordinal);
            // The preview is the first Button with text found in the frame's other children whose
            // bottom is at or above the composer's top.
            var preview = Children(frame).Where(node => !composerBranch.Contains(node.RuntimeId))
                .SelectMany(Descendants)
                .FirstOrDefault(node => node.ControlType == "Button" && LeafTexts(node).Any() && node.Bounds.Bottom <= composer.Bounds.Y);
            if (preview is null) return null;
            var lines = Children(preview).Select(part => string.Concat(Leaves(part).Select(leaf => leaf.ControlType switch
                {
                    "Text" => leaf.Name,
                    "Image" when IsEmoji(leaf) => leaf.Name,
                    _ => "",
                }))).Select(line => line.TrimmingWhitespacesAndNewlines()).Where(line => line.Length > 0).ToArray();
            return lines.Length > 0 ? string.Join("\n", lines) : null;
        }

        /// <summary>
        /// The class name must contain "emoji" as a whole space-separated word.
        /// </summary>
        private static bool IsEmoji(AccessibilityNode node)
            => node.ControlType == "Image" && node.Name.Length > 0 && node.ClassName.Split(' ').Contains("emoji", StringComparer.Ordinal);

        private IEnumerable<string> LeafTexts(AccessibilityNode node)
            => Leaves(node).Where(leaf => leaf.ControlType == "Text" && leaf.Name.Length > 0).Select(leaf => leaf.Name);

        /// <summary>
        /// A node with no indexed children yields an empty array, so every walk ends there.
        /// </summary>
        private AccessibilityNode[] Children(AccessibilityNode node) => children.TryGetValue(node.RuntimeId, out var nested) ? nested : [];

        private IEnumerable<AccessibilityNode> Descendants(AccessibilityNode node)
        {
            foreach (var child in Children(node))
            {
                yield return child;
                foreach (var descendant in Descendants(child)) yield return descendant;
            }
        }

        /// <summary>
        /// A childless node is its own single leaf.
        /// </summary>
        private IEnumerable<AccessibilityNode> Leaves(AccessibilityNode node)
            => Children(node).Length == 0 ? [node] : Children(node).SelectMany(Leaves);

        private IEnumerable<AccessibilityNode> Ancestors(AccessibilityNode node)
        {
            // Starts at the parent, so the node itself is never yielded; stops at a root or a
            // parent id missing from the index.
            for (var above = node; above.ParentRuntimeId is { } parentId && byRuntimeId.TryGetValue(parentId, out var parent); above = parent) yield return parent;
        }

        private sealed record Head(string? Label, string? SenderButton);
    }
}
