using QuareLia.Windows.Accessibility;
using QuareLia.Windows.LLM;
using QuareLia.Windows.Memory;
using System.Text;

namespace QuareLia.Windows.Context;

// WhatsApp Web: the open conversation read from the accessibility tree. One row is one
// message; its send time anchors it, a delivery status after the time marks an own
// message, markers and author lines name the sender, and the composer's quote preview
// names the message being answered.
internal sealed class WhatsAppWebContextProvider : IAppContextProvider
{
    private const string UserMarker = "[USER]";
    /// <summary>
    /// Matches "5:18", "17.05" or "5:18 PM": one or two digits, a colon or dot, two digits, then an
    /// optional word of up to eight non-digit, non-space characters. Any trailing text beyond that
    /// word fails the match.
    /// </summary>
    private const string ClockPattern = @"^\p{Nd}{1,2}[:.]\p{Nd}{2}(?:\s*[^\p{Nd}\s]{1,8})?$";
    /// <summary>
    /// Only requires that the label start with a clock, so a button label like "5:18 PM, read"
    /// still qualifies as a time.
    /// </summary>
    private const string ClockStartPattern = @"^\p{Nd}{1,2}[:.]\p{Nd}{2}(?:\s|$)";
    private static readonly string ObjectReplacement = "\uFFFC";
    private static readonly string NoBreakSpace = "\u00A0";
    private static readonly string LeftToRightMark = "\u200E";
    private static readonly string RightToLeftMark = "\u200F";

    // Matched by host only.
    public bool Supports(AppIdentity application, AccessibilityFieldSignals signals) => false;
    public IReadOnlySet<string> SupportedHosts { get; } =
        new HashSet<string>(["web.whatsapp.com"], StringComparer.Ordinal);

    public int MinimumTitleMatchLabelLength => 4;
    public bool ReadsHostedPages => false;
    public bool SelfSufficientColumnExtraction => true;

    public AppBehaviorOverrides BehaviorOverrides { get; } = new(
        Llm: new LlmOverrides(
            BatchProcessMaxCount: null,
            RestoreFixedImpressum: true,
            Remove: null),
        Placeholder: new PlaceholderOverrides(PlaceholderProfile.Standard));

    public bool BoundsTextWindowByText => true;

    public WindowsHostOverrides HostOverrides { get; } = new()
    {
        Apply = new ApplyOverrides(
            CorrectionWritePreference: CorrectionWritePreference.SelectAllRetype),
    };

    public string ExtractContext(ProviderRead read)
    {
        var focused = read.Tree?.Focused;
        if (focused is null) return "";
        var rows = Messages(focused);
        DevelopmentDiagnostics.DevNoticeLineFor("whatsappweb-ctx", () => $"WhatsAppWeb: {rows.Count} messages");
        return Transcript(rows);
    }

    /// Empty when there are no messages or the last one has no text. Each earlier
    /// message with a known author and text yields a line; the last one always does.
    internal static string Transcript(IReadOnlyList<Message> rows)
    {
        // A transcript needs readable text in its newest message; without it the whole context is
        // dropped rather than ending on an empty line.
        if (rows.Count == 0 || rows[rows.Count - 1].Text.Length == 0) return "";
        var lines = new List<string> { "SENDER|MESSAGE" };
        for (var index = 0; index < rows.Count; index++)
        {
            var row = rows[index];
            var lastLine = index == rows.Count - 1;
            // Own messages are always written with the user marker, whatever sender was read for
            // them.
            var author = row.IsOwn ? UserMarker : row.Sender;
            // Earlier rows with no resolved author or no text are skipped, but the last row is
            // kept even without an author so the newest message is always present.
            if (lastLine || (author is not null && row.Text.Length > 0))
                lines.Add(ContextGrammar.Line(author ?? "[unknown]", Rendered(row)));
        }
        return string.Join("\n", lines);
    }

    /// The quoted message is prepended as its own `> author: text` line.
    internal static string Rendered(Message row)
        => row.Quote is { } quote
            ? $"> {quote.Author}: {quote.Text}\n{row.Text}"
            : row.Text;

    public bool? IsGroupChat(ProviderRead read)
    {
        var focused = read.Tree?.Focused;
        if (focused is null) return null;
        var rows = Messages(focused);
        // An author line decides for a group; an incoming marker without one means
        // a one-to-one chat.
        if (rows.Any(row => row.GroupAuthor)) return true;
        // Own messages carry markers too, so only an incoming marker counts; with no evidence
        // either way the answer stays null.
        return rows.Any(row => !row.IsOwn && row.Marker is not null) ? false : null;
    }

    public string? MemoryChatName(ProviderRead read)
    {
        var focused = read.Tree?.Focused;
        return MemoryChatEvidence.UnlessAppName(
            focused is null ? null : HeaderTitle(focused),
            read,
            ["WhatsApp"]);
    }

    public ChatKind? MemoryChatKind(ProviderRead read)
    {
        var focused = read.Tree?.Focused;
        if (focused is null) return null;
        // Only incoming rows count, since an own message never names the other party.
        var incoming = Messages(focused).Where(row => !row.IsOwn).ToList();
        if (incoming.Any(row => row.GroupAuthor)) return ChatKind.Group;
        var title = HeaderTitle(focused);
        // One-to-one needs proof: an incoming marker whose name equals the header title. Anything
        // short of that is left undecided.
        if (title is null || !incoming.Any(row => row.Marker is { } marker
            && NameFromMarker(marker).CanonicallyEqual(title))) return null;
        return ChatKind.OneToOne;
    }

    /// The conversation title: the first wide button of the header band, the band
    /// with buttons in the footer's column above it (else the first band with buttons).
    internal static string? HeaderTitle(AccessibilityElement focused)
    {
        var footer = Footer(focused);
        if (footer?.Parent is not { } parent) return null;
        var bands = parent.Children
            .Where(band => band.Children.Any(child => child.Role == "AXButton"))
            .ToList();
        // The header must share the footer's left edge within two points and end at or above the
        // footer's top; this keeps the chat-list header from being taken.
        var header = bands.FirstOrDefault(band =>
            band.Frame is { } rect && footer.Frame is { } anchor
                && Math.Abs(rect.MinX - anchor.MinX) <= 2 && rect.MaxY <= anchor.MinY)
            ?? bands.FirstOrDefault();
        // The title button is clearly wider than tall, more than 1.5 times its height, which sets
        // it apart from square icon buttons.
        var button = header?.Children.FirstOrDefault(child => child.Role == "AXButton"
            && child.Frame is { } rect && rect.Width > rect.Height * 1.5);
        if (button is null) return null;
        var texts = new List<string>();
        void Collect(AccessibilityElement node, int depth)
        {
            // Texts deeper than four levels below the button are ignored.
            if (depth > 4) return;
            if (node.Role == "AXStaticText")
            {
                var text = Clean(node.Value ?? "");
                if (text.Length > 0) texts.Add(text);
            }
            foreach (var child in node.Children) Collect(child, depth + 1);
        }
        Collect(button, 0);
        var wholeName = Clean(button.Title ?? "");
        string? name;
        // When the button's first child is a text, that first text is the name.
        if (button.Children.FirstOrDefault()?.Role == "AXStaticText" && texts.Count > 0)
            name = texts[0];
        else if (texts.Count > 0)
            // The label is the chat name followed by the last text drawn inside the
            // button: the prefix is the chat name.
            name = wholeName.HasSuffix(" " + texts[texts.Count - 1])
                ? Clean(wholeName.DroppingLast(SwiftText.Count(texts[texts.Count - 1]) + 1))
                : null;
        else
            name = BlinkHeaderName(button, header!, wholeName, focused);
        return name is { Length: > 0 } ? name : null;
    }

    /// A title button without drawn text: its label when the button is under half
    /// the band's height; otherwise, for a childless single-line label, the name
    /// drawn inside the button or named by the composer.
    private static string? BlinkHeaderName(
        AccessibilityElement button, AccessibilityElement header, string name, AccessibilityElement focused)
    {
        if (button.Frame is not { } rect || header?.Frame is not { } band) return null;
        // A button under half the band's height holds only the label, so the label is returned
        // whole.
        if (rect.Height * 2 < band.Height) return name;
        // Only a childless, single-line label is searched further; any other shape gives no name.
        if (button.Children.Count != 0 || name.Contains('\n')) return null;
        return NameDrawnInside(button, header, name)
            ?? NameNamedByComposer(name, focused);
    }

    /// The composer's title and description, and its placeholder. The longest leading
    /// run of words of the label that the title or description contains is the name,
    /// unless the placeholder repeats it. Null when title and description are empty.
    internal static string? NameNamedByComposer(string label, AccessibilityElement composer)
    {
        var shipped = Clean(string.Join(
            "\n", new[] { composer.Title, composer.Description }.OfType<string>()));
        var placeholder = Clean(composer.Placeholder ?? "");
        if (shipped.Length == 0) return null;
        var words = label.Split(' ');
        // Tries the longest prefix first: for "Ann Lee typing" it checks "Ann Lee typing", then
        // "Ann Lee", then "Ann".
        for (var units = words.Length; units >= 1; units--)
        {
            var candidate = string.Join(" ", words.Take(units));
            if (candidate.Length <= 0 || !shipped.Contains(candidate)) continue;
            // A candidate the placeholder also contains is skipped, and a shorter prefix is tried
            // next.
            if (placeholder.Length == 0 || !placeholder.Contains(candidate)) return candidate;
        }
        return null;
    }

    /// The first text drawn within the title button's bounds, top to bottom, that
    /// the label contains. Null without one.
    internal static string? NameDrawnInside(AccessibilityElement button, AccessibilityElement header, string label)
    {
        if (button.Frame is not { } bound) return null;
        // Texts may overhang the button by two points on each side and still count as inside it.
        var inside = header.Children
            .Where(text => text.Role == "AXStaticText" && text.Frame is { } rect
                && rect.MinX >= bound.MinX - 2 && rect.MaxX <= bound.MaxX + 2
                && rect.MinY >= bound.MinY - 2 && rect.MaxY <= bound.MaxY + 2)
            .OrderBy(text => text.Frame!.Value.MinY);
        foreach (var text in inside)
        {
            var name = Clean(text.Value ?? "");
            if (name.Length > 0 && label.Contains(name)) return name;
        }
        return null;
    }

    // MARK: - Reply target

    /// The quote preview above the composer, and the message it names: the matching
    /// bubble when one is present, the preview's own text when the original has
    /// scrolled out. Without a quote preview, nothing is written.
    public string AppendReplyTarget(string context, ProviderRead read)
    {
        // Only a transcript built by this provider gets the extra line, so other context passes
        // through unchanged.
        if (!context.HasPrefix("SENDER|MESSAGE\n") || read.Tree?.Focused is not { } focused)
            return context;
        if (ComposeQuote(focused) is not { } quote) return context;
        var rows = Messages(focused);
        var wanted = WebProviderSupport.CollapsingWhitespace(quote.Text);
        // The last matching row wins, so a repeated message resolves to its newest copy. An exact
        // match after collapsing whitespace comes first.
        var match = rows.LastOrDefault(row =>
                WebProviderSupport.CollapsingWhitespace(row.Text)
                    .CanonicallyEqual(wanted))
            ?? rows.LastOrDefault(row => SwiftText.Count(wanted) >= 8
                && WebProviderSupport.CollapsingWhitespace(row.Text).HasPrefix(wanted));
        // Without a match, the preview's own text is used, which may be shortened.
        var target = match?.Text ?? quote.Text;
        DevelopmentDiagnostics.DevNoticeLineFor(
            "whatsappweb-ctx", () => $"WhatsAppWeb reply target {(match is null ? "from the quote" : "matched")}");
        // The target is cut to 240 characters.
        return context + "\nREPLY_TARGET|" + target.Prefix(240);
    }

    public bool IsComposingReply(ProviderRead read)
        => read.Tree?.Focused is { } focused && ComposeQuote(focused) is not null;

    // MARK: - Tree extraction: one row, one message

    internal sealed record Quote(string Author, string Text);

    internal sealed record Message
    {
        public string? Sender { get; set; }
        public bool IsOwn { get; set; }
        public string Text { get; init; } = "";
        public Quote? Quote { get; set; }
        public string? Marker { get; set; }
        public bool GroupAuthor { get; set; }
    }

    /// The composer's footer: the nearest content-info landmark above the focused
    /// text field.
    internal static AccessibilityElement? Footer(AccessibilityElement focused)
    {
        if (focused.Role != "AXTextArea" && focused.Role != "AXTextField") return null;
        // Looks at most ten ancestors up from the focused field.
        return WebProviderSupport.NearestAncestor(focused, 10,
            element => element.Subrole == "AXLandmarkContentInfo");
    }

    /// Message rows among the footer's siblings, the footer itself excluded. Rows
    /// starting left of the footer's column are not messages of this conversation
    /// (measured: they start left of the footer's column, rows never do).
    internal static List<AccessibilityElement> MessageRows(AccessibilityElement focused)
    {
        var rows = new List<AccessibilityElement>();
        if (Footer(focused) is not { Parent: { } parent } footer) return rows;
        var column = footer.Frame?.MinX;
        void Visit(AccessibilityElement node, int depth)
        {
            // Recursion stops at a depth of 40, and the footer is never searched for rows.
            if (depth >= 40 || ReferenceEquals(node, footer)) return;
            if (node.Role == "AXRow")
            {
                // A message row always starts at the footer's own column.
                if (column is { } floor && node.Frame is { } rect && rect.MinX < floor - 2) return;
                rows.Add(node);
            }
            else
            {
                // Areas whose right edge lies at or left of the footer's column (the
                // chat list) hold no rows of this conversation.
                if (column is { } floor && node.Frame is { } area
                    && area.Width > 0 && area.MaxX <= floor + 2) return;
                foreach (var child in node.Children) Visit(child, depth + 1);
            }
        }
        // Only siblings of the footer are searched, so rows outside the conversation's container
        // are never found.
        foreach (var child in parent.Children)
            if (!ReferenceEquals(child, footer)) Visit(child, 0);
        return rows;
    }

    internal static List<Message> Messages(AccessibilityElement focused)
    {
        var rows = new List<Message>();
        foreach (var row in MessageRows(focused))
            if (Parse(row) is { } message)
            {
                // An incoming row continues its predecessor's author when its own
                // does not resolve, and own messages never inherit.
                if (message.Sender is null && !message.IsOwn && rows.Count > 0
                    && rows[rows.Count - 1] is { IsOwn: false } previous)
                    message.Sender = previous.Sender;
                rows.Add(message);
            }
        // Second pass: a marker seen on an own message marks every message carrying
        // it as own, and a quote whose author is that name is written with the user
        // marker.
        var ownNames = new HashSet<string>(
            rows.Where(message => message.IsOwn)
                .Select(message => message.Marker)
                .OfType<string>()
                .Select(SwiftText.Canonical),
            StringComparer.Ordinal);
        // This runs after the first pass, so rows already marked own by this step can no longer
        // pass an author on to the row after them.
        foreach (var row in rows)
            if (!row.IsOwn && row.Marker is { } marker && ownNames.Contains(SwiftText.Canonical(marker)))
                row.IsOwn = true;
        var ownQuoteNames = new HashSet<string>(
            ownNames.Select(marker => SwiftText.Canonical(NameFromMarker(marker))),
            StringComparer.Ordinal);
        foreach (var row in rows)
            if (row.Quote is { } quote && ownQuoteNames.Contains(SwiftText.Canonical(quote.Author)))
                row.Quote = quote with { Author = UserMarker };
        return rows;
    }

    /// One conversation message: the row containing a visible send time is a
    /// message (own or third-party).
    internal static Message? Parse(AccessibilityElement row)
    {
        // A row without a visible send time is not treated as a message.
        if (LastTimestamp(row) is not { } stamp) return null;
        var meta = TimeContainer(stamp, row);
        if (meta.Parent is not { Children: var siblings } parent) return null;
        var metaIndex = IndexOf(siblings, meta);
        // The time container must be a direct child of its parent; if it cannot be found there,
        // the row is rejected.
        if (metaIndex < 0) return null;
        // A delivery status after the time marks an own message: inside the time
        // container, among its following siblings, or in its own label.
        var own = HasStatus(stamp, meta)
            || HasStatus(siblings.Skip(metaIndex + 1))
            || LabelHasStatus(meta);
        // The bubble is the nearest preceding sibling with text that is not a
        // button; same-line text beside the time is skipped, and a marker or an
        // author line ends the search.
        AccessibilityElement? bubble = null;
        var bubbleIndex = metaIndex;
        for (var index = metaIndex - 1; index >= 0; index--)
        {
            var element = siblings[index];
            if (IsMarker(element)) break;
            if (AuthorLine(element) is not null) break;
            // Text on the same line as the time, such as an "edited" note, is not the bubble.
            if (element.Role == "AXStaticText" && SameLine(element, stamp))
            {
                continue;
            }
            // Buttons are skipped because they are quote previews or controls, not the message
            // body.
            if (element.Role != "AXButton" && TextOf(element).Length > 0)
            {
                bubble = element;
                bubbleIndex = index;
                break;
            }
            else continue;
        }
        // An icon right before the bubble marks a row that is not a message.
        if (bubble is not null && bubbleIndex > 0 && IsIcon(siblings[bubbleIndex - 1])) return null;
        var message = new Message
        {
            IsOwn = own,
            Text = bubble is null ? "" : Clean(TextOf(bubble)),
        };
        // With no bubble, the author search starts from the time container.
        ReadHeader(bubble ?? meta, row, message);
        // Own messages carry no sender.
        if (own) message.Sender = null;
        return message;
    }

    /// The author: the nearest marker before the bubble, else the last author line
    /// or one-line button before it. A button rendering two or more lines is the
    /// quote preview.
    private static void ReadHeader(AccessibilityElement start, AccessibilityElement row, Message message)
    {
        var lines = new List<string>();
        var node = start;
        // Climbs at most twelve levels, stopping at the row.
        for (int level = 0; level < 12; level++)
        {
            if (node.Parent is not { Children: var siblings } parent) break;
            if (IndexOf(siblings, node) is { } index && index >= 0)
            {
                // Walks backwards so the nearest marker or quote is kept; later finds do not
                // overwrite it.
                for (var position = index - 1; position >= 0; position--)
                {
                    var sibling = siblings[position];
                    if (IsMarker(sibling))
                    {
                        if (message.Marker is null) message.Marker = Label(sibling);
                    }
                    else if (sibling.Role == "AXButton")
                    {
                        var lineTexts = TextLines(sibling);
                        // A button of two or more lines is a quote preview: the first line is the
                        // author, the rest is text cut to 120 characters.
                        if (lineTexts.Count >= 2)
                        { if (message.Quote is null) message.Quote = new Quote(lineTexts[0], Truncated(string.Join(" ", lineTexts.Skip(1)))); }
                        else if (lineTexts.Count > 0) lines.Add(lineTexts[0]);
                    }
                    else if (AuthorLine(sibling) is { } name) lines.Add(name);
                }
            }
            if (ReferenceEquals(parent, row)) break;
            node = parent;
        }
        // A marker outranks author lines. Only an author line sets the group flag, so marker-only
        // senders never prove a group.
        if (message.Marker is { } marker) message.Sender = NameFromMarker(marker);
        else if (lines.Count > 0)
        {
            // Lines are gathered nearest first while climbing, so the last entry is the one
            // furthest from the bubble.
            message.Sender = lines[lines.Count - 1];
            message.GroupAuthor = true;
        }
    }

    /// An author line: a group whose first child, not a button, is the author's
    /// name, followed by text-less children with a button on the same line.
    private static string? AuthorLine(AccessibilityElement node)
    {
        if (node.Role != "AXGroup" || IsMarker(node)) return null;
        // The first child must not be a button; it is the name.
        if (node.Children is not { Count: > 0 } children || children[0] is not { Role: not "AXButton" }) return null;
        var rest = children.Skip(1).ToList();
        // Every remaining child must have no text, at least one must be a button, and that button
        // must share a line with the name.
        if (rest.FirstOrDefault(child => child.Role == "AXButton") is null
            || !rest.All(child => TextOf(child).Length == 0)
            || !SameLine(children[0], children.FirstOrDefault(child => child.Role == "AXButton")!))
            return null;
        var name = Clean(TextOf(children[0]));
        // A name spanning several lines is not an author line.
        return name.Length == 0 || name.Contains('\n') ? null : name;
    }

    /// A clock time, optionally followed by a short period word ("5:18 PM").
    internal static bool IsTimestamp(string text) => SwiftRegex.Matches(Clean(text), ClockPattern, false);

    /// The row's last time: a childless button whose label starts with a clock, or
    /// a clock-only text reached through time buttons. Popup buttons are skipped.
    private static AccessibilityElement? LastTimestamp(AccessibilityElement row)
    {
        AccessibilityElement? found = null;
        void Visit(AccessibilityElement node, int depth)
        {
            // Popup buttons are menus, not times, so their subtrees are skipped.
            if (depth >= 24 || node.Role == "AXPopUpButton") return;
            if (node.Role == "AXButton")
            {
                // Later finds overwrite earlier ones, so the time nearest the end of the row is
                // kept.
                if (node.Children.Count == 0 && StartsWithClock(Label(node))) found = node;
                // Only time buttons are searched further; other buttons hold bubble content that
                // may look like a time.
                if (!IsTimeButton(node)) return;
            }
            if (node.Role == "AXStaticText")
            {
                if (node.Value is { } value && IsTimestamp(value)) found = node;
                // Text nodes have no children to search.
                return;
            }
            foreach (var child in node.Children) Visit(child, depth + 1);
        }
        Visit(row, 0);
        return found;
    }

    /// A button holding one or two texts, the last of them a clock time.
    private static bool IsTimeButton(AccessibilityElement button)
    {
        var texts = new List<string>();
        void Collect(AccessibilityElement node, int depth)
        {
            if (depth >= 6) return;
            if (node.Role == "AXStaticText") { texts.Add(node.Value ?? ""); return; }
            foreach (var child in node.Children) Collect(child, depth + 1);
        }
        Collect(button, 0);
        // With more than two texts the button is content, not a time.
        return texts.Count is > 0 and <= 2 && IsTimestamp(texts[texts.Count - 1]);
    }

    // A label that begins with a clock time.
    private static bool StartsWithClock(string text) => SwiftRegex.Matches(Clean(text), ClockStartPattern, false);

    /// The time container: the stamp itself when it is a button, otherwise the
    /// nearest ancestor button below the row within four levels.
    private static AccessibilityElement TimeContainer(AccessibilityElement stamp, AccessibilityElement row)
    {
        if (stamp.Role == "AXButton") return stamp;
        AccessibilityElement? node = stamp.Parent;
        // Climbing stops after four levels or at the row, whichever comes first.
        for (int level = 0; level < 4 && node is not null; level++)
        {
            if (ReferenceEquals(node, row)) break;
            if (node.Role == "AXButton") return node;
            node = node.Parent;
        }
        // Otherwise the stamp's parent, unless it holds a button, a marker or other
        // content besides text.
        if (stamp.Parent is { } holder
            && !holder.Children.Any(child => !ReferenceEquals(child, stamp)
                && child.Role != "AXStaticText"
                && (child.Role == "AXButton" || IsMarker(child) || TextOf(child).Length > 0)))
            return holder;
        return stamp;
    }

    private static bool HasStatus(AccessibilityElement stamp, AccessibilityElement meta)
    {
        var node = stamp;
        for (int level = 0; level < 6; level++)
        {
            // The search stops at the container itself; status glyphs above it are found by the
            // caller's sibling check.
            if (ReferenceEquals(node, meta) || node.Parent is not { Children: var siblings } parent) return false;
            if (IndexOf(siblings, node) is { } index && index >= 0 && HasStatus(siblings.Skip(index + 1))) return true;
            node = parent;
        }
        return false;
    }

    private static bool HasStatus(IEnumerable<AccessibilityElement> elements)
        => elements.Any(element => IsStatus(element, 0));

    /// A labelled status glyph within four levels: never a button, popup, text or
    /// link, and without text beneath it.
    private static bool IsStatus(AccessibilityElement node, int depth)
    {
        if (depth >= 4 || node.Role is "AXButton" or "AXPopUpButton"
            or "AXStaticText" or "AXLink") return false;
        // A labelled image counts only below the top level; a top-level labelled image is more
        // likely inline content than a status.
        if (Label(node).Length > 0
            && (node.Role != "AXImage" || depth > 0)
            && !WebProviderSupport.ContainsDescendant(node, 4, descendant => descendant.Role == "AXStaticText")) return true;
        return node.Children.Any(child => IsStatus(child, depth + 1));
    }

    // The status button labels "<emoji>, <state>": the marked text is the emoji
    // alone, and the label continues past it.
    private static bool LabelHasStatus(AccessibilityElement button)
    {
        if (button.Role != "AXButton" || button.Children.Count > 0
            || button.MarkedText is not { } marked) return false;
        var emoji = Clean(marked.ReplacingOccurrences(WhatsAppWebContextProvider.ObjectReplacement, ""));
        var label = Clean(Label(button));
        // The label must be longer than the emoji and start with it, for example an emoji followed
        // by ", read".
        return emoji.Length > 0
            && SwiftText.Count(label) > SwiftText.Count(emoji)
            && label.HasPrefix(emoji);
    }

    /// Same physical line: vertical centres at most six points apart.
    private static bool SameLine(AccessibilityElement a, AccessibilityElement b)
    {
        if (a.Frame is { } first && b.Frame is { } second)
            return Math.Abs(first.Y + first.Height / 2 - (second.Y + second.Height / 2)) <= 6;
        return false;
    }

    // A marker: a childless element other than a button, text or image whose label
    // ends in a colon.
    private static bool IsMarker(AccessibilityElement node)
    {
        if (node.Role is "AXButton" or "AXStaticText" or "AXImage"
            || node.Children.Count > 0) return false;
        var label = Label(node);
        // A single ":" is not a marker. Both the ASCII colon and the full-width colon are
        // accepted.
        return SwiftText.Count(label) > 1 && (label.HasSuffix(":") || label.HasSuffix("："));
    }

    /// <summary>
    /// Drops the trailing colon: "Ann:" becomes "Ann".
    /// </summary>
    internal static string NameFromMarker(string marker) => Clean(marker.DroppingLast(1));

    /// An icon: a childless, unlabelled group or image, roughly square and 10 to
    /// 40 points wide.
    private static bool IsIcon(AccessibilityElement node)
        => node.Children.Count == 0 && Label(node).Length == 0
            && (node.Role == "AXGroup" || node.Role == "AXImage")
            && node.Frame is { } rect && rect.Width >= 10 && rect.Width <= 40
            && Math.Abs(rect.Width - rect.Height) <= 6;

    // MARK: - Text rendering

    private static string Label(AccessibilityElement node)
    {
        // The title is preferred; the description is used only when the title is empty.
        var title = (node.Title ?? "").TrimmingWhitespacesAndNewlines();
        return title.Length > 0 ? title : (node.Description ?? "").TrimmingWhitespacesAndNewlines();
    }

    internal static string TextOf(AccessibilityElement node, int depth = 0)
    {
        if (depth >= 16) return "";
        switch (node.Role)
        {
            case "AXStaticText":
                return node.Value ?? "";
            case "AXImage":
                // Images count only as emoji.
                var imageLabel = Label(node);
                return IsEmoji(imageLabel) ? imageLabel : "";
            case "AXButton":
                // An AXButton is an actionable control, never inline emoji. The
                // only accepted text is a user mention.
                var buttonText = string.Concat(node.Children.Select(child => TextOf(child, depth + 1)));
                var renderedButton = buttonText.Length == 0 ? Label(node) : buttonText;
                // Returning the text only when it starts with "@" keeps mentions in the message
                // and leaves other button labels out.
                return renderedButton.HasPrefix("@") ? renderedButton : "";
            case "AXPopUpButton":
            case "AXMenu":
            case "AXMenuItem":
            case "AXTextArea":
            case "AXToolbar":
            case "AXTextField":
                return "";
            // Only a childless link returns its label; a link with children falls through to
            // collect its children's text.
            case "AXLink" when node.Children.Count == 0:
                return Label(node);
            default:
                break;
        }
        var children = node.Children;
        var width = node.Frame?.Width ?? 0;
        var joined = new StringBuilder();
        for (int index = 0; index < children.Count; index++)
        {
            joined.Append(TextOf(children[index], depth + 1));
            // Full-width group children are separate lines.
            if (index < children.Count - 1 && IsBlockLine(children[index], width)) joined.Append('\n');
        }
        return joined.ToString();
    }

    private static bool IsBlockLine(AccessibilityElement node, double width)
        => width > 0 && node.Role == "AXGroup" && node.Frame is { Height: > 0 } rect
            && rect.Width >= width - 2;

    /// One rendered line per node holding text or emoji, in document order. Falls
    /// back to the button's plain label when it has no children; the caller
    /// needs at least two lines to accept a quote.
    internal static List<string> TextLines(AccessibilityElement button)
    {
        var lines = new List<string>();
        void Visit(AccessibilityElement node, int depth)
        {
            if (depth >= 8) return;
            // Requires an existing line, so a childless button cannot supply the author line.
            if (depth > 0 && lines.Count > 0 && node.Role == "AXButton"
                && node.Children.Count == 0)
            {
                // A childless button after the first line adds its label as a line.
                var sibling = Clean(Label(node));
                if (sibling.Length > 0) lines.Add(sibling);
                return;
            }
            if (node.Children.Any(child => child.Role == "AXStaticText"
                || (child.Role == "AXImage" && IsEmoji(Label(child)))))
            {
                // The whole node is one line; its children are not visited separately.
                var line = Clean(string.Concat(node.Children.Select(child => TextOf(child, 0))));
                if (line.Length > 0) lines.Add(line);
                return;
            }
            foreach (var child in node.Children) Visit(child, depth + 1);
        }
        Visit(button, 0);
        // A childless button tall enough for two lines renders from its marked text
        // when that holds two or more non-empty lines.
        if (lines.Count == 0 && button.Children.Count == 0 && button.Frame is { Height: >= 36 })
        {
            if (button.MarkedText is { } marked)
            {
                var rendered = marked.ComponentsSeparatedByNewlines()
                    .Select(Clean).Where(line => line.Length > 0).ToList();
                if (rendered.Count >= 2) return rendered;
            }
        }
        // A lone "@" is a mention control, not a line.
        if (lines.Count == 0 && button.Children.Count == 0 && Clean(Label(button)) is { Length: > 0 } label && label != "@")
            lines.Add(label);
        return lines;
    }

    /// Emoji authored as rendered images ship as inline images whose
    /// accessibility description is their glyph: one or more emoji with
    /// zero-width joiners, variation selectors, skin-tone modifiers and tag
    /// characters allowed.
    internal static bool IsEmoji(string label)
    {
        if (label.Length == 0) return false;
        // A keycap sequence counts only as a single character.
        if (label.Contains('\u20E3'))
            return SwiftText.Count(label) == 1;
        var presentation = false;
        var index = 0;
        while (index < label.Length)
        {
            var (code, length) = IcuRegexSemantics.CodePointAt(label, index);
            index += length;
            // At least one presentation scalar is required; components alone return false.
            if (SwiftText.IsEmojiPresentation(code)
                // Above Latin-1, emoji scalars without default emoji presentation
                // count too; without the bound "©" would pass.
                || (UnicodeProperties.IsEmoji(code) && code > 0x00FF)) presentation = true;
            // Joiners, selectors, modifiers and tags are emoji components; anything
            // else is a spoken glyph description.
            else if (code is 0x200D or 0xFE0F || IsEmojiModifier(code) || code is >= 0xE0020 and <= 0xE007F) continue;
            else return false;
        }
        return presentation;
    }

    private static bool IsEmojiModifier(int scalar) => scalar >= 0x1F3FB && scalar <= 0x1F3FF;

    // MARK: - Cleaning

    internal static string Clean(string text)
    {
        var normalized = text
            .ReplacingOccurrences(WhatsAppWebContextProvider.NoBreakSpace, " ")
            .ReplacingOccurrences(WhatsAppWebContextProvider.LeftToRightMark, "")
            .ReplacingOccurrences(WhatsAppWebContextProvider.RightToLeftMark, "");
        var normalizedLines = new List<string>();
        foreach (var rawLine in normalized.ComponentsSeparatedByNewlines())
        {
            var line = IcuRegex.Replace(rawLine, @"[ \t]+", " ", false).TrimmingWhitespaces();
            // Blank lines are kept only right after a non-blank line, so runs of blanks shrink to
            // one and leading blanks are dropped.
            if (line.Length > 0 || (normalizedLines.Count > 0 && normalizedLines[normalizedLines.Count - 1].Length > 0))
                normalizedLines.Add(line);
        }
        // Trailing blank lines are removed, so the result never ends in a newline.
        while (normalizedLines.Count > 0 && normalizedLines[normalizedLines.Count - 1].Length == 0)
            normalizedLines.RemoveAt(normalizedLines.Count - 1);
        return string.Join("\n", normalizedLines);
    }

    private static string Truncated(string text, int limit = 120)
    {
        var flattened = text.Replace("\n", " ");
        // Example: 130 characters are cut to 120, trailing spaces are trimmed, and an ellipsis is
        // added.
        return SwiftText.Count(flattened) <= limit
            ? flattened
            : flattened.Prefix(limit).TrimmingWhitespaces() + "…";
    }

    private static int IndexOf(IReadOnlyList<AccessibilityElement> elements, AccessibilityElement element)
    {
        // Compares by reference, because distinct elements may compare equal by value.
        for (int index = 0; index < elements.Count; index++)
            if (ReferenceEquals(elements[index], element)) return index;
        return -1;
    }

    /// The quote preview in the composer's footer: the first button there that
    /// renders two or more lines, the author and then the text.
    internal static Quote? ComposeQuote(AccessibilityElement focused)
    {
        if (Footer(focused) is not { } footer) return null;
        Quote? quote = null;
        void Visit(AccessibilityElement node, int depth)
        {
            // Once a quote is found, the rest of the footer is skipped. The text field itself is
            // never entered.
            if (quote is not null || depth >= 14 || ReferenceEquals(node, focused)) return;
            if (node.Role == "AXButton")
            {
                // The composer's quote preview renders exactly like an inline
                // bubble's: the author, then the message text.
                var lineLabels = TextLines(node);
                if (lineLabels.Count >= 2)
                    quote = new Quote(lineLabels[0], string.Join(" ", lineLabels.Skip(1)));
                // Buttons are not searched deeper, so a one-line button hides any preview nested
                // inside it.
                return;
            }
            foreach (var child in node.Children) Visit(child, depth + 1);
        }
        Visit(footer, 0);
        return quote;
    }
}
