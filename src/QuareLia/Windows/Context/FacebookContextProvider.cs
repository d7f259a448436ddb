/*
 * Reads Facebook and Messenger accessibility trees to build conversation context and to classify
 * the surface the user is typing in. Most entry points start from the focused element and check in
 * a fixed order: a Messenger message log near it, then a comment article matched against the
 * field's label, then a post dialog that holds it. Messenger messages are parsed from article
 * descriptions of the form "sender: body". Each message is attributed by where its bubble sits
 * inside the log's frame, and bubbles at the trailing edge are marked as the user's. Posts and
 * comments are read by depth-first walks that stop at nested articles and drop noise such as
 * counters, relative ages, media runtimes and badge labels. The chat name and chat kind come from
 * headings, controls and avatar images laid out above the message log.
 */
using System.Collections.Frozen;
using QuareLia.Windows.Accessibility;
using QuareLia.Windows.LLM;
using QuareLia.Windows.Memory;

namespace QuareLia.Windows.Context;

/// Context for Facebook and Messenger. Messenger conversations are read from
/// the message log around the focused field; posts and comment threads are
/// read from the dialog or article that holds the focused field.
internal sealed class FacebookContextProvider : IAppContextProvider
{
    /// <summary>
    /// Speaker label given, instead of a name, to every turn judged to be the user's own message.
    /// </summary>
    private const string UserMarker = "[USER]";
    /// <summary>
    /// String forms of these characters, used with ReplacingOccurrences so that no-break spaces and
    /// byte order marks become plain spaces before names are compared.
    /// </summary>
    private static readonly string NoBreakSpace = '\u00A0'.ToString();
    private static readonly string ByteOrderMark = '\uFEFF'.ToString();

    /// <summary>
    /// Hosts are matched with ordinal comparison, so only these exact lowercase strings match.
    /// </summary>
    public IReadOnlySet<string> SupportedHosts { get; } =
        new HashSet<string>(StringComparer.Ordinal) { "facebook.com", "messenger.com" };

    public bool Supports(AppIdentity application, AccessibilityFieldSignals signals) => false;
    public AppBehaviorOverrides BehaviorOverrides => AppBehaviorOverrides.None;
    public bool SelfSufficientColumnExtraction => true;

    public string ExtractContext(ProviderRead read)
    {
        // The provider needs both a root window and a focused element; without either it returns
        // an empty context.
        if (read.Tree is not { Root: { } window, Focused: { } focused }) return "";
        return ExtractContext(window, focused);
    }

    private static string ExtractContext(
        AccessibilityElement window,
        AccessibilityElement focused)
    {
        // Messenger: every turn is a message group inside the message log.
        if (EnclosingMessageLog(focused) is { } transcript)
            return Render(MessageTurns(transcript, PartnerName(transcript)));
        // A comment thread: the post it belongs to, then the comment.
        if (EnclosingCommentArticle(focused) is { } article)
        {
            // Post first, then comment. The post is read from the dialog that holds the field, or
            // from the whole window when there is no such dialog.
            var turns = new List<ContextGrammar.Turn>();
            if (PostTurn(PostDialog(focused) ?? window) is { } post) turns.Add(post);
            if (CommentTurn(article) is { } comment) turns.Add(comment);
            return Render(turns);
        }
        // Neither a message log nor a matching comment: a post dialog on its own still gives one
        // turn.
        if (PostDialog(focused) is { } opened && PostTurn(opened) is { } onlyPost)
            return Render([onlyPost]);
        return "";
    }

    public bool? IsGroupChat(ProviderRead read)
    {
        // Null leaves the decision to another detector; false states that the field is not in a
        // group chat.
        var focused = read.Tree?.Focused;
        if (focused == null) return null;
        // Messenger leaves the decision to the shared detector.
        if (EnclosingMessageLog(focused) is { } transcript)
            return null;
        // Replies under a comment and post comment boxes are both treated as not being a group
        // chat.
        if (EnclosingCommentArticle(focused) is not null)
            return false;
        return PostDialog(focused) is not null ? false : null;
    }

    public PublicCommentSurface? PublicComment(ProviderRead read)
    {
        // Messenger yields no public surface, a matched comment yields Reply, and a bare post
        // dialog yields Post; the checks run in that order, so the first match wins.
        var focused = read.Tree?.Focused;
        if (focused == null) return null;
        if (EnclosingMessageLog(focused) is not null) return null;
        if (EnclosingCommentArticle(focused) is not null) return PublicCommentSurface.Reply;
        if (PostDialog(focused) is not null) return PublicCommentSurface.Post;
        return null;
    }

    public bool IsComposingReply(ProviderRead read) =>
        read.Tree?.Focused is { } focused && EnclosingCommentArticle(focused) is not null;

    public bool DraftIsAutoMention(string draft, ProviderRead read)
    {
        // Worked example in Messenger: the draft "@Ana Pop" gives the prefix "@Ana Pop", which
        // equals the flattened draft, so the result is true. The draft "@Ana Pop hi" stops the
        // prefix at the lowercase "hi", the two no longer match, and the result is false.
        var focused = read.Tree?.Focused;
        if (focused == null) return false;
        // Flattened draft: no-break spaces become spaces and the ends are trimmed, so a trailing
        // space after the mention does not block a match.
        var flat = draft.ReplacingOccurrences(NoBreakSpace, " ").TrimmingWhitespacesAndNewlines();
        // Anything longer than 80 characters, with more than eight space-separated pieces, or
        // holding a question mark, an exclamation mark or an inner newline reads as written text,
        // not as an inserted name.
        if (flat.Length == 0 || flat.Count() > 80
            || flat.SplitWhere(c => c == " ").Count() > 8
            || flat.Characters().Any(c => c == "?" || c == "!" || c == "\n")) return false;
        // In Messenger the draft that matches is the `@Name` mention; in the
        // comment box, the name of the comment's author.
        if (EnclosingMessageLog(focused) is not null)
            return MessengerMentionPrefix(draft) is { } mention
                && mention.CanonicallyEqual(flat);
        return EnclosingCommentArticle(focused) is { } thread
            && CommentAuthor(thread) is { } author
            && author.CanonicallyEqual(flat);
    }

    /// The `@` mention at the start of the draft: up to four capitalized words.
    private static string? MessengerMentionPrefix(string draft)
    {
        // Leading spaces are dropped, so "  @Ana" still counts as starting with the mention sign.
        var text = draft.ReplacingOccurrences(NoBreakSpace, " ").DroppingLeading(" ");
        if (text.First() != "@") return null;
        var words = new List<string>();
        foreach (var word in text.DroppingFirst(1).SplitWhere(c => c == " "))
        {
            // An empty piece, as produced by a double space, has no first character and ends the
            // name.
            if (word.First() is not { } first) break;
            if (!first.IsUppercase()) break;
            words.Add(word);
            if (words.Count == 4) break;
        }
        // Example: "@Ana Maria Pop Ionescu Extra" keeps only the first four capitalized words. A
        // draft whose first word after the sign is lowercase gives null.
        return words.Count == 0 ? null : "@" + string.Join(' ', words);
    }

    // The nearest ancestor of the message log that starts above it.
    private static AccessibilityElement? HeaderNode(AccessibilityElement log, ElementFrame logFrame)
    {
        // Walks up at most eight ancestors and stops at the web area. The first ancestor whose top
        // lies more than one point above the log's top is returned, so its subtree covers the
        // header strip. Example: with the log's top at 200, an ancestor at 199.5 is passed over
        // and one at 120 is returned.
        var node = log.Parent;
        for (var depth = 0; node is not null && depth < 8 && node.Role != "AXWebArea";
            depth++, node = node.Parent)
            if (node.Frame is { MinY: var top } && top < logFrame.MinY - 1) return node;
        return null;
    }

    /// <summary>
    /// Finds the leading header control, an optional presence icon just to its left, and the number
    /// of labelled avatar images on the header row to the left of that control; returns null when
    /// no leading control qualifies.
    /// </summary>
    private static (AccessibilityElement Leading, AccessibilityElement? Presence, int Images)?
    ChatHeader(AccessibilityElement node, ElementFrame logFrame)
    {
        static double MidX(ElementFrame f) => f.X + f.Width / 2;
        static double MidY(ElementFrame f) => f.Y + f.Height / 2;
        var controls = new List<(AccessibilityElement Element, ElementFrame Frame)>();
        var icons = new List<(AccessibilityElement Element, ElementFrame Frame)>();
        var images = new List<ElementFrame>();
        // Inside the header strip: wholly above the log's top, with one point of slack, and within
        // the log's horizontal span, with two points of slack on each side.
        bool Within(ElementFrame f) =>
            f.MaxY <= logFrame.MinY + 1 && f.MinX >= logFrame.MinX - 2 && f.MaxX <= logFrame.MaxX + 2;
        void Visit(AccessibilityElement element, bool inControl)
        {
            // The log's own subtree is skipped, so message content never counts as header
            // material.
            if (IsMessageLog(element)) return;
            var control = element.Role is "AXLink" or "AXButton" or "AXPopUpButton";
            // Only outermost controls count (none nested in another control), and each must be at
            // least 16 points tall and lie in the header strip.
            if (control && !inControl && element.Frame is { } frame
                && frame.Height >= 16 && Within(frame))
            {
                // Shape decides the kind. A 120×40 control is wide (above 48). A 44×40 control is
                // an icon because it is within 20% of square (a difference of 4, limit 8). A 30×40
                // control fits neither and is ignored.
                if (frame.Width > frame.Height * 1.2) controls.Add((element, frame));
                else if (Math.Abs(frame.Width - frame.Height) <= frame.Height * 0.2)
                    icons.Add((element, frame));
            }
            // Avatars: labelled images between 12 and 64 points on each side, in the header strip
            // and not inside a control.
            if (element.Role == "AXImage" && !inControl && element.Frame is { } image
                && (element.Description ?? "").TrimmingWhitespaces().Length > 0
                && image.Width is >= 12 and <= 64 && image.Height is >= 12 and <= 64
                && Within(image)) images.Add(image);
            foreach (var child in element.Children) Visit(child, inControl || control);
        }
        Visit(node, false);
        // The leading control is the leftmost wide control with an icon to its right.
        (AccessibilityElement Element, ElementFrame Frame)? lead = null;
        // Example: wide controls starting at x=60 and x=200, each with an icon to its right on its
        // row; the one at 60 is chosen because it starts further left.
        foreach (var control in controls)
            if (icons.Any(icon => MidY(icon.Frame) >= control.Frame.MinY
                    && MidY(icon.Frame) <= control.Frame.MaxY && icon.Frame.MinX >= control.Frame.MaxX)
                && (lead is not { } best || control.Frame.MinX < best.Frame.MinX))
                lead = control;
        if (lead is not { } header) return null;
        // The presence icon is the first icon on the leading control's row whose centre lies left
        // of that control and whose right edge is at most eight points from it.
        AccessibilityElement? presence = null;
        foreach (var icon in icons)
            if (Row(icon.Frame) && MidX(icon.Frame) < header.Frame.MinX
                && header.Frame.MinX - icon.Frame.MaxX <= 8) { presence = icon.Element; break; }
        // Row and InGutter are local functions declared below the return; they read the chosen
        // header through closure.
        return (header.Element, presence, images.Count(InGutter));
        bool Row(ElementFrame f) => MidY(f) >= header.Frame.MinY && MidY(f) <= header.Frame.MaxY;
        bool InGutter(ElementFrame avatar) => Row(avatar) && avatar.MinX < header.Frame.MinX;
    }

    public string? MemoryChatName(ProviderRead read)
    {
        // Requires a message log with a frame and a header ancestor above it; otherwise there is
        // no chat name.
        if (read.Tree?.Focused is not { } focused
            || EnclosingMessageLog(focused) is not { Frame: { } logFrame } log
            || HeaderNode(log, logFrame) is not { } node) return null;
        var names = new List<string>();
        void Visit(AccessibilityElement element, bool inControl)
        {
            if (IsMessageLog(element)) return;
            // Names come from headings nested inside links or buttons, larger than 2×2 points and
            // placed above the log within its span. Canonical duplicates are collected only once.
            if (element.Role == "AXHeading" && inControl && element.Frame is { } frame
                && frame.Width > 2 && frame.Height > 2
                && frame.MaxY <= logFrame.MinY && frame.MinX >= logFrame.MinX - 2
                && frame.MaxX <= logFrame.MaxX + 2
                && HeadingKey(element.Title ?? "") is { Length: > 0 } heading
                && !names.Any(known => known.CanonicallyEqual(heading)))
                names.Add(heading);
            var held = inControl || element.Role is "AXLink" or "AXButton" or "AXPopUpButton";
            foreach (var child in element.Children) Visit(child, held);
        }
        Visit(node, false);
        // More than one heading: no single name.
        if (names.Count > 1) return null;
        // With exactly one heading, that heading is the name. With none, a presence icon that is a
        // link supplies its title, or else its description, whichever is non-empty after
        // HeadingKey.
        var name = names.Count == 1 ? names[0]
            : ChatHeader(node, logFrame) is { Presence: { Role: "AXLink" } presence }
                ? new[] { presence.Title, presence.Description }
                    .Select(label => HeadingKey(label ?? ""))
                    .FirstOrDefault(label => label.Length > 0)
            : null;
        // The candidate goes through MemoryChatEvidence.UnlessAppName together with the two app
        // names before it is returned.
        return name is null ? null : MemoryChatEvidence.UnlessAppName(name, read, ["Facebook", "Messenger"]);
    }

    public ChatKind? MemoryChatKind(ProviderRead read)
    {
        // Each lookup in this chain must succeed; any failure leaves the kind unknown.
        if (read.Tree?.Focused is not { } focused
            || EnclosingMessageLog(focused) is not { Frame: { } logFrame } log
            || HeaderNode(log, logFrame) is not { } node
            || ChatHeader(node, logFrame) is not { } header) return null;
        // Decision order: two or more gutter avatars mean a group. A presence icon means
        // one-to-one when it is a link and unknown otherwise. Then a leading link means one-to-one
        // unless it shows a member count, and a leading button with no avatars means a group.
        // Every other case stays unknown.
        if (header.Images >= 2) return ChatKind.Group;
        if (header.Presence is { } presence)
            return presence.Role == "AXLink" ? ChatKind.OneToOne : null;
        return header.Leading.Role switch
        {
            "AXLink" => ShowsMemberCount(header.Leading) ? null : ChatKind.OneToOne,
            "AXButton" when header.Images == 0 => ChatKind.Group,
            _ => null,
        };
    }

    /// <summary>
    /// Depth-first search, at most 12 levels deep and never entering headings, for a static text
    /// whose trimmed value starts with a digit.
    /// </summary>
    private static bool ShowsMemberCount(AccessibilityElement control)
    {
        bool Visit(AccessibilityElement element, int depth)
        {
            if (depth > 12 || element.Role == "AXHeading") return false;
            // A member count starts with a digit.
            if (element.Role == "AXStaticText"
                && (element.Value ?? "").TrimmingWhitespaces() is { Length: > 0 } label
                && char.IsDigit(label[0])) return true;
            // A text child that WindowText.DrawnInlineAfter reports as drawn inline after the
            // preceding text sibling is not examined, so only the start of an inline text run is
            // tested. Any child that is not text resets the run.
            AccessibilityElement? tag = null;
            foreach (var child in element.Children)
            {
                var text = child.Role == "AXStaticText";
                var drawn = text && tag is not null && WindowText.DrawnInlineAfter(tag, child);
                tag = text ? child : null;
                if (!drawn && Visit(child, depth + 1)) return true;
            }
            return false;
        }
        return Visit(control, 0);
    }

    /// Join non-empty turns.
    private static string Render(IEnumerable<ContextGrammar.Turn> turns) =>
        ContextGrammar.Render([.. turns.Where(t => t.Text.Length > 0)]);

    // MARK: Posts

    /// The enclosing dialog or complementary landmark group, bounded at the web area.
    private static AccessibilityElement? PostDialog(AccessibilityElement element)
    {
        // Climbs at most 40 ancestors. Reaching the web area first means the field is in no
        // dialog, and the result is null.
        var node = element.Parent;
        for (var depth = 0; node is not null && depth < 40; depth++, node = node.Parent)
        {
            if (node.Role == "AXWebArea") return null;
            if (node.Role == "AXGroup" && node.Subrole is "AXApplicationDialog"
                or "AXLandmarkComplementary") return node;
        }
        return null;
    }

    private static ContextGrammar.Turn? PostTurn(AccessibilityElement dialog)
    {
        // An author found from a header image makes the body start at the matching heading. An
        // author taken from a link makes it start at that link instead. No author, or an empty
        // body, gives no turn.
        var headings = HeadingTitles(dialog, true);
        var headerAuthor = PostAuthor(dialog, headings);
        var author = headerAuthor ?? PostAuthorLink(dialog, headings);
        return author is null ? null
            : PostBody(dialog, author, openOnActorLink: headerAuthor is null)
                is { Length: > 0 } body ? new ContextGrammar.Turn(author, body) : null;
    }

    /// The first image whose label shares a name with one of the headings.
    private static string? PostAuthor(AccessibilityElement dialog, IReadOnlyList<string> headings)
    {
        // Once the first article appears, the whole walk stops, so images in comments below the
        // post are never matched.
        string? found = null;
        var stopped = false;
        void Visit(AccessibilityElement element)
        {
            if (stopped || found is not null) return;
            if (IsArticle(element)) { stopped = true; return; }
            if (element.Role == "AXImage"
                && element.Description?.TrimmingWhitespacesAndNewlines() is { Length: > 0 } name
                && Heading(name) is { } match) { found = match; return; }
            foreach (var child in element.Children) Visit(child);
        }
        Visit(dialog);
        return found;

        // The longest shared name between the label and any heading.
        string? Heading(string label)
        {
            // Example: the heading "Ana Pop shared a post" and the image label "Ana Pop" share
            // "Ana Pop". The longest such name across headings wins, and ties keep the earlier
            // heading.
            string? best = null;
            foreach (var heading in headings)
            {
                var shared = SharedName(heading, label);
                if (shared is null) continue;
                if (best is null || shared.Count() > best.Count()) best = shared;
            }
            return best;
        }
    }

    /// The link whose caption shares the most name words with the dialog's
    /// title, description and first heading.
    private static string? PostAuthorLink(AccessibilityElement dialog, IReadOnlyList<string> headings)
    {
        // The title word set is the words of the dialog's title, its description and its first
        // heading, minus every word found in later headings. Example: "Ana Pop's post" gives ana,
        // pop and post; "s" is too short to count.
        var title = new HashSet<string>(StringComparer.Ordinal);
        foreach (var label in new[] { dialog.Title, dialog.Description, headings.FirstOrDefault() })
            if (label is not null) title.UnionWith(NameWords(label));
        foreach (var heading in headings.Skip(1)) title.ExceptWith(NameWords(heading));
        // With no title words, no link can score, so there is no author.
        if (title.Count == 0) return null;
        string? found = null;
        var shared = 0;
        var stopped = false;
        void Visit(AccessibilityElement element)
        {
            if (stopped) return;
            if (IsArticle(element)) { stopped = true; return; }
            // Timestamp links, noise captions and badge captions are never author candidates.
            if (element.Role == "AXLink" && !ContainsScrambledTime(element)
                && WebProviderSupport.FirstStaticText(element, 5)?.TrimmingWhitespacesAndNewlines() is { } caption
                && caption.Length > 0 && !IsNoise(caption) && !IsBadgeLabel(caption))
            {
                // Only a strictly higher score replaces the current pick, so the first link with
                // the top score wins. A link that shares no word is never chosen.
                var words = NameWords(caption).Count(title.Contains);
                if (words > shared) { shared = words; found = HeadingKey(caption); }
            }
            foreach (var child in element.Children) Visit(child);
        }
        Visit(dialog);
        return found;
    }

    /// Lowercased words of at least three letters.
    private static HashSet<string> NameWords(string value) =>
        new(HeadingKey(value).Lowercased().SplitWhere(c => !c.IsLetter())
            .Where(word => word.Count() >= 3)
            .Select(SwiftText.Canonical), StringComparer.Ordinal);

    /// The common prefix of two names, when it ends on a word boundary in both
    /// and is at least three characters long.
    private static string? SharedName(string a, string b)
    {
        // A boundary is the end of the characters or a space or comma at that index.
        static bool BreaksHere(string[] s, int k) =>
            k == s.Length || s[k] is " " or ",";
        var h = HeadingKey(a);
        var hb = h.ComparableCharacters();
        var fb = HeadingKey(b).ComparableCharacters();
        var i = 0;
        while (i < hb.Length && i < fb.Length && hb[i] == fb[i]) i++;
        // The shared part is cut from the key's own characters, using the matched count, and then
        // trimmed.
        var shared = string.Concat(h.Characters().Take(i)).TrimmingWhitespaces();
        // Examples: "Ana Popescu" against "Ana Pop" matches seven characters, but "e" follows in
        // the first, so the result is null. "Ana Pop, Ion Rus" against "Ana Pop" stops at a comma
        // and at the end, giving "Ana Pop".
        return shared.Count() >= 3 && BreaksHere(hb, i) && BreaksHere(fb, i) ? shared : null;
    }

    /// The post's text: from the author's heading (or the author's link) up to
    /// the last heading. Buttons, images and text areas are skipped.
    private static string PostBody(AccessibilityElement dialog, string author, bool openOnActorLink)
    {
        // Index of the last heading that HeadingTitles finds before the first article; reaching
        // that heading ends the body.
        var lastHeading = HeadingTitles(dialog, true).Count - 1;
        var headingIndex = -1;
        var started = false;
        var stopped = false;
        var lines = new List<string>();
        var target = HeadingKey(author);
        void Visit(AccessibilityElement element)
        {
            if (stopped) return;
            if (IsArticle(element)) { stopped = true; return; }
            if (element.Role == "AXHeading")
            {
                headingIndex++;
                var title = (element.Title ?? WebProviderSupport.FirstStaticText(element, 5) ?? "")
                    .TrimmingWhitespacesAndNewlines();
                // Before the body starts, headings are only tested as the author heading: an exact
                // match or one starting with the author and a space, such as "Ana Pop is with Ion
                // Rus". The starting heading itself is not added.
                if (!started)
                {
                    var key = HeadingKey(title);
                    if (key.CanonicallyEqual(target) || key.HasPrefix(target + " ")) started = true;
                    return;
                }
                // Headings after the start, up to but not including the last one, become body
                // lines unless they are noise.
                if (headingIndex >= lastHeading) { stopped = true; return; }
                if (!IsNoise(title)) lines.Add(title);
                return;
            }
            switch (element.Role)
            {
                // These controls and images are skipped together with their whole subtrees.
                case "AXButton" or "AXSlider" or "AXCheckBox" or "AXTextArea"
                    or "AXPopUpButton" or "AXImage":
                    return;
                case "AXLink":
                    // Without a header image the text starts at the author's link.
                    if (openOnActorLink && !started
                        && WebProviderSupport.FirstStaticText(element, 5) is { } label
                        && HeadingKey(label).CanonicallyEqual(target)) { started = true; return; }
                    // Links holding a timestamp or an image are skipped whole. Other links fall
                    // through so their children are visited.
                    if (ContainsScrambledTime(element)) return;
                    if (WrapsImage(element)) return;
                    break;
                case "AXStaticText":
                    // Text counts only after the start, when its parent is not collapsed, when it
                    // is not noise and when it does not repeat the author's name. Static text
                    // children are not visited.
                    if (started && IsVisiblyLaidOut(element) && element.Value is { } value)
                    {
                        var text = value.TrimmingWhitespacesAndNewlines();
                        if (!IsNoise(text) && !HeadingKey(text).CanonicallyEqual(target))
                            lines.Add(text);
                    }
                    return;
            }
            foreach (var child in element.Children) Visit(child);
        }
        Visit(dialog);
        // Lines are joined with single spaces, then whitespace is collapsed.
        return Collapse(string.Join(" ", lines));
    }

    // MARK: Comment threads

    /// The article whose author's name is the longest one contained in the
    /// focused field's label, searched in the enclosing dialog or the window.
    private static AccessibilityElement? EnclosingCommentArticle(AccessibilityElement element)
    {
        // Messenger comes first: a field near a message log never counts as a comment reply.
        if (EnclosingMessageLog(element) is not null) return null;
        // The label is the field's description, or its placeholder when there is none, with
        // whitespace collapsed.
        var label = Collapse((element.Description ?? element.Placeholder ?? "")
            .ReplacingOccurrences(NoBreakSpace, " "));
        if (label.Length == 0) return null;
        // Searches the post dialog holding the field, or the whole window when there is none.
        var search = PostDialog(element) ?? element.Window;
        AccessibilityElement? best = null;
        var bestLength = 0;
        void Visit(AccessibilityElement node)
        {
            // Example: with the label "Reply to Ana Pop", the authors "Ana" and "Ana Pop" both
            // appear in it, and the longer one wins. Nested articles are searched too, and on
            // equal length the first in document order is kept.
            if (IsArticle(node) && CommentAuthor(node) is { } author
                && author.TrimmingWhitespacesAndNewlines() is var flat
                && flat.Count() > bestLength && label.ContainsCharacters(flat))
            { best = node; bestLength = flat.Count(); }
            foreach (var child in node.Children) Visit(child);
        }
        Visit(search);
        return best;
    }

    private static ContextGrammar.Turn? CommentTurn(AccessibilityElement article)
    {
        // A comment with no author is still returned, labelled "Unknown". One with no text gives
        // no turn.
        var author = CommentAuthor(article) ?? "";
        var body = CommentBody(article);
        return body.Length == 0 ? null
            : new ContextGrammar.Turn(author.Length == 0 ? "Unknown" : author, body);
    }

    /// The first link caption in the article that is not noise or a badge.
    private static string? CommentAuthor(AccessibilityElement article)
    {
        string? found = null;
        void Visit(AccessibilityElement element, bool isRoot)
        {
            // Nested articles (replies) are not entered, so the author found belongs to this
            // comment.
            if (found is not null || (!isRoot && IsArticle(element))) return;
            if (element.Role == "AXLink"
                && WebProviderSupport.FirstStaticText(element, 5) is { } caption
                && caption.TrimmingWhitespacesAndNewlines() is { Length: > 0 } text
                && !IsNoise(text) && !IsBadgeLabel(text)) { found = text; return; }
            foreach (var child in element.Children) Visit(child, false);
        }
        Visit(article, true);
        return found;
    }

    /// The comment's text after its timestamp, without the author, badges and controls.
    private static string CommentBody(AccessibilityElement article)
    {
        var author = CommentAuthor(article) ?? "";
        var lines = new List<string>();
        // Text counts only once the timestamp has been passed.
        var pastHeader = false;
        void Visit(AccessibilityElement element, bool isRoot)
        {
            // Nested replies are skipped, so only this comment's own text is collected.
            if (!isRoot && IsArticle(element)) return;
            switch (element.Role)
            {
                case "AXButton" or "AXCheckBox" or "AXTextArea" or "AXPopUpButton"
                    or "AXImage" or "AXHeading":
                    return;
                // A link drawn as a timestamp marks the end of the header without adding text.
                case "AXLink" when ContainsScrambledTime(element):
                    pastHeader = true; return;
                case "AXLink":
                    // A link whose caption is a relative age also ends the header. The author's
                    // link is dropped, and other links contribute their children only after the
                    // header.
                    if (WebProviderSupport.FirstStaticText(element, 5)?.TrimmingWhitespacesAndNewlines()
                        is var caption && caption is not null && IsRelativeTimestamp(caption))
                    { pastHeader = true; return; }
                    if (caption is not null && caption.CanonicallyEqual(author)) return;
                    if (pastHeader) foreach (var child in element.Children) Visit(child, false);
                    return;
                case "AXStaticText":
                    // Static text is checked for a timestamp first, then dropped as noise, badge
                    // or author name, and kept only once the header is passed.
                    if (element.Value is { } value)
                    {
                        var text = value.TrimmingWhitespacesAndNewlines();
                        if (IsRelativeTimestamp(text)) { pastHeader = true; return; }
                        if (IsNoise(text) || IsBadgeLabel(text)
                            || text.CanonicallyEqual(author)) return;
                        if (pastHeader) lines.Add(text);
                    }
                    return;
                // Any other role is transparent: its children are visited with the same rules.
                default:
                    foreach (var child in element.Children) Visit(child, false);
                    return;
            }
        }
        Visit(article, true);
        return Collapse(string.Join(" ", lines));
    }

    // MARK: Messenger

    /// The message log near the focused field: searched below each of up to
    /// twelve ancestors, bounded at the web area.
    private static AccessibilityElement? EnclosingMessageLog(AccessibilityElement element)
    {
        // At each of up to twelve ancestors, its subtree is searched five levels down. The nearest
        // ancestor that holds a log wins, and the web area ends the search with null.
        var node = element.Parent;
        for (var depth = 0; node is not null && depth < 12; depth++, node = node.Parent)
        {
            if (node.Role == "AXWebArea") return null;
            if (MessageLog(node, maxDepth: 5) is { } log) return log;
        }
        return null;
    }

    /// <summary>
    /// Message logs are groups with the application-log subrole.
    /// </summary>
    private static bool IsMessageLog(AccessibilityElement? element) =>
        element is { Role: "AXGroup", Subrole: "AXApplicationLog" };

    /// <summary>
    /// Depth-first, first match in document order. The element itself counts at depth zero, so logs
    /// up to maxDepth levels below it are found.
    /// </summary>
    private static AccessibilityElement? MessageLog(AccessibilityElement element, int maxDepth)
    {
        if (IsMessageLog(element)) return element;
        if (maxDepth <= 0) return null;
        foreach (var child in element.Children)
            if (MessageLog(child, maxDepth - 1) is { } log) return log;
        return null;
    }

    /// The trailing capitalized words of the log's description.
    private static string? PartnerName(AccessibilityElement log)
    {
        // Example: a description ending "with Ana Pop" gives "Ana Pop", because the scan from the
        // end stops at the lowercase "with". When every word is capitalized, the whole description
        // is used.
        if (log.Description?.TrimmingWhitespacesAndNewlines() is not { Length: > 0 } text)
            return null;
        var tokens = text.SplitWhere(c => c == " ");
        var kept = new List<string>();
        for (var i = tokens.Count - 1; i >= 0; i--)
        {
            if (tokens[i].First() is not { } first || !first.IsUppercase()) break;
            kept.Insert(0, tokens[i]);
        }
        return kept.Count == 0 ? null : string.Join(' ', kept);
    }

    private static List<ContextGrammar.Turn> MessageTurns(AccessibilityElement log, string? partner)
    {
        // Each article contributes at most one message, taken from its labelled group; the
        // contents of articles are not searched further.
        var raws = new List<RawMessage>();
        void Collect(AccessibilityElement element)
        {
            if (IsArticle(element))
            {
                if (MessageLabelGroup(element) is { } group && ParseMessage(group) is { } parsed)
                    raws.Add(new RawMessage(parsed.Token, parsed.Body, BubbleFrame(group)));
                return;
            }
            foreach (var child in element.Children) Collect(child);
        }
        Collect(log);
        // Without the log's frame, a sender that maps to nobody else is the user.
        if (log.Frame is not { } logFrame)
            return raws.Select(raw =>
            {
                // Example with partner "Ana Pop": the token "Ana" maps to "Ana Pop" and keeps that
                // name. The token "Ion" maps to itself and is not the partner, so it becomes the
                // user. The token "Ana Pop" is the partner and is kept.
                var mapped = MapSender(raw.Token, partner);
                return new ContextGrammar.Turn(
                    !mapped.CanonicallyEqual(raw.Token) || raw.Token.CanonicallyEqual(partner ?? "")
                        ? mapped : UserMarker,
                    raw.Body);
            }).ToList();
        // A bubble nearer the trailing edge than the leading one is the user's.
        bool AtTrailingEdge(ElementFrame? frame) =>
            frame is { } f && logFrame.MaxX - f.MaxX < f.MinX - logFrame.MinX;
        // The gutter is the most common leading distance of the other rows.
        var gutters = new Dictionary<double, int>();
        // Example: rows at leading distances 12, 12 and 48 give a gutter of 12. Distances are
        // rounded away from zero, so 11.5 counts as 12, and ties go to the larger distance.
        foreach (var raw in raws)
            if (raw.Frame is { } frame && !AtTrailingEdge(frame))
            { var key = Math.Round(frame.MinX - logFrame.MinX, MidpointRounding.AwayFromZero);
                gutters[key] = gutters.GetValueOrDefault(key) + 1; }
        // With no leading-side rows, the gutter is zero.
        double gutter = gutters.Count == 0 ? 0
            : gutters.OrderByDescending(pair => pair.Value).ThenByDescending(pair => pair.Key).First().Key;
        var turns = new List<ContextGrammar.Turn>();
        foreach (var raw in raws)
        {
            // Trailing rows are the user's and centred separators are dropped. Rows with no frame
            // are neither, so they keep their mapped sender.
            if (AtTrailingEdge(raw.Frame)) { turns.Add(new ContextGrammar.Turn(UserMarker, raw.Body)); continue; }
            if (raw.Frame is { } frame && IsCenteredMarker(frame)) continue;
            turns.Add(new ContextGrammar.Turn(MapSender(raw.Token, partner), raw.Body));
        }
        return turns;

        // A centred row away from the gutter is a separator, not a message.
        bool IsCenteredMarker(ElementFrame frame)
        {
            // Example: with a log 400 points wide, the centring tolerance is max(12, 24) = 24. A
            // row at 150 from the left and 160 from the right is centred, and with a gutter of 12
            // it is far from the gutter, so it is a separator.
            var leading = frame.MinX - logFrame.MinX;
            var trailing = logFrame.MaxX - frame.MaxX;
            var atGutter = Math.Abs(leading - gutter) <= 8;
            var centered = Math.Abs(leading - trailing) <= Math.Max(12, logFrame.Width * 0.06);
            return !atGutter && centered;
        }
    }

    /// The article's group whose description reads `<sender>: <message>`.
    private static AccessibilityElement? MessageLabelGroup(AccessibilityElement article)
    {
        // Only direct children are examined, and the first group whose description contains ": "
        // is used.
        foreach (var child in article.Children)
            if (child.Role == "AXGroup" && child.Description is { } description
                && description.ContainsCharacters(": ")) return child;
        return null;
    }

    private static (string Token, string Body)? ParseMessage(AccessibilityElement group)
    {
        // The first ": " splits the label: what follows is the body, and what precedes it holds
        // the sender.
        if (group.Description is not { } label
            || label.FirstCharacterRun(": ") is not { } run) return null;
        var body = Collapse(label[run.Item2..]);
        if (body.Length == 0) return null;
        // The sender is the last comma-separated segment before ": ".
        var segments = label[..run.Item1].ComponentsSeparatedBy(", ");
        // Example: "Sent, Ana Pop: Hi there" gives the token "Ana Pop" and the body "Hi there".
        // Without a comma, the whole prefix is the token.
        return (segments[^1].TrimmingWhitespaces(), body);
    }

    /// The union of the row's text frames, or of its images when it has no text.
    private static ElementFrame? BubbleFrame(AccessibilityElement group)
    {
        // Text frames take priority; image frames are used only when no text qualifies.
        ElementFrame? text = null, image = null;
        void Visit(AccessibilityElement element)
        {
            switch (element.Role)
            {
                // Controls and links inside the row are ignored. Static text counts only with more
                // than one visible character and a frame wider than three points.
                case "AXButton" or "AXLink" or "AXPopUpButton": return;
                case "AXStaticText":
                    if (element.Value is { } value
                        && value.TrimmingWhitespacesAndNewlines().Count() > 1
                        && element.Frame is { Width: > 3 } frame)
                        text = Union(text, frame);
                    return;
                case "AXImage":
                    if (element.Frame is { Width: > 3 } media)
                        image = Union(image, media);
                    return;
                default: foreach (var child in element.Children) Visit(child); return;
            }
        }
        Visit(group);
        return text ?? image;
    }

    private static ElementFrame Union(ElementFrame? current, ElementFrame next)
    {
        // The bounding box of both frames; with no current frame, the next one is returned as is.
        if (current is not { } c) return next;
        var x = Math.Min(c.MinX, next.MinX);
        var y = Math.Min(c.MinY, next.MinY);
        return new ElementFrame(x, y, Math.Max(c.MaxX, next.MaxX) - x, Math.Max(c.MaxY, next.MaxY) - y);
    }

    /// The partner's full name when the token matches it case-insensitively,
    /// the token otherwise.
    private static string MapSender(string token, string? partner)
    {
        // An empty sender token becomes "Unknown" before any matching.
        if (token.Length == 0) return "Unknown";
        if (partner is { Length: > 0 })
        {
            var lowerToken = token.Lowercased();
            var lowerPartner = partner.Lowercased();
            // Matching ignores case and accepts equality, a prefix in either direction, or the
            // token contained in the partner name. For example, "ana" maps to "Ana Pop".
            if (lowerToken.CanonicallyEqual(lowerPartner) || lowerPartner.HasPrefix(lowerToken)
                || lowerToken.HasPrefix(lowerPartner) || lowerPartner.ContainsCharacters(lowerToken))
                return partner;
        }
        return token;
    }

    /// <summary>
    /// Articles are groups with the document-article subrole; several walks stop at them or skip
    /// them.
    /// </summary>
    private static bool IsArticle(AccessibilityElement? element) =>
        element is { Role: "AXGroup", Subrole: "AXDocumentArticle" };

    /// A name with byte order marks and no-break spaces turned into spaces and
    /// whitespace collapsed.
    private static string HeadingKey(string value) =>
        WebProviderSupport.CollapsingWhitespace(
            value.ReplacingOccurrences(ByteOrderMark, " ").ReplacingOccurrences(NoBreakSpace, " "), true);

    /// `AXHeading` titles in document order, optionally stopping at the first article.
    private static List<string> HeadingTitles(AccessibilityElement dialog, bool stopAtArticle)
    {
        // Once stopAtArticle meets the first article, the whole remaining walk ends, not just that
        // branch.
        var titles = new List<string>();
        var stopped = false;
        void Visit(AccessibilityElement element)
        {
            if (stopped) return;
            if (stopAtArticle && IsArticle(element)) { stopped = true; return; }
            if (element.Role == "AXHeading"
                && (element.Title ?? WebProviderSupport.FirstStaticText(element, 5))
                    ?.TrimmingWhitespacesAndNewlines() is { Length: > 0 } title)
                titles.Add(title);
            foreach (var child in element.Children) Visit(child);
        }
        Visit(dialog);
        return titles;
    }

    // Text whose parent is two points wide or less is not shown.
    private static bool IsVisiblyLaidOut(AccessibilityElement element) =>
        element.Parent?.Frame is not { Width: <= 2 };

    /// A timestamp rendered as at least four single-character text runs.
    private static bool ContainsScrambledTime(AccessibilityElement element, int maxDepth = 5)
    {
        // Counts static texts with exactly one visible character anywhere within maxDepth levels;
        // four or more mark the element as a timestamp drawn character by character.
        var singles = 0;
        void Walk(AccessibilityElement node, int depth)
        {
            if (node.Role == "AXStaticText" && node.Value is { } value
                && value.TrimmingWhitespacesAndNewlines().Count() == 1) singles++;
            if (depth <= 0) return;
            foreach (var child in node.Children) Walk(child, depth - 1);
        }
        Walk(element, maxDepth);
        return singles >= 4;
    }

    /// <summary>
    /// True when the element, or any descendant within four levels, is an image.
    /// </summary>
    private static bool WrapsImage(AccessibilityElement element, int maxDepth = 4) =>
        element.Role == "AXImage" || maxDepth > 0
        && element.Children.Any(child => WrapsImage(child, maxDepth - 1));

    private static bool IsNoise(string value)
    {
        var flat = value.TrimmingWhitespacesAndNewlines();
        // Empty strings, a lone bullet and a lone byte order mark are noise.
        if (flat.Length == 0 || flat == "•" || flat == ByteOrderMark) return true;
        // A single character is never content.
        if (flat.Count() == 1) return true;
        // Counters, relative ages and media runtimes count as noise as well, so such texts are
        // dropped wherever IsNoise filters lines or captions.
        return IsCountToken(flat) || IsRelativeTimestamp(flat) || IsMediaTimecode(flat);
    }

    /// A media runtime such as `MM:SS` or `H:MM:SS`.
    private static bool IsMediaTimecode(string value)
    {
        // Examples: "3:45" and "1:02:03" match, "3:" fails on its empty part, and a clock time
        // such as "12:30" also matches.
        var parts = value.Split(':');
        return parts.Length is >= 2 and <= 3
            && parts.All(part => part.Length > 0 && part.Characters().All(SwiftText.IsNumber));
    }

    /// <summary>
    /// Comparison uses canonical forms on both sides, because the set is built from canonical
    /// strings.
    /// </summary>
    private static bool IsBadgeLabel(string value) => Badges.Contains(SwiftText.Canonical(value));

    /// Labels painted next to names that are never names themselves.
    private static readonly HashSet<string> Badges =
        new(new[] { "Cont confirmat", "Verified account", "Autor", "Author",
            "Comentariu fixat", "Pinned comment", "Administrator", "Admin",
            "Distribuit pentru: Public", "Distribuit pentru: Grup privat" }
            .Select(SwiftText.Canonical), StringComparer.Ordinal);

    /// A counter: digits with optional separators, an optional leading `+`
    /// and an optional magnitude suffix ("17.9K", "184k").
    private static bool IsCountToken(string value)
    {
        // Example: "+17.9K" drops the plus sign and the suffix, leaving "17.9", which holds only
        // digits and a dot, so it is a count. "12a" fails. Only a single suffix character is
        // removed.
        var numeral = value.HasPrefix("+") ? value.DroppingFirst(1) : value;
        if (numeral.First() is not { } first || !first.IsNumber()) return false;
        var suffixed = numeral.HasSuffix("k") || numeral.HasSuffix("K")
            || numeral.HasSuffix("m") || numeral.HasSuffix("M");
        return numeral.DroppingLast(suffixed ? 1 : 0).Characters()
            .All(c => c.IsNumber() || c is "." or ",");
    }

    /// A relative age: up to three digits and a unit of up to four letters ("3m", "3 ore").
    private static bool IsRelativeTimestamp(string value)
    {
        var flat = value.TrimmingWhitespaces();
        // Trailing bullets, middle dots and spaces are peeled off first, so "3 ore ·" is tested as
        // "3 ore".
        while (flat.Last() is { } last && (last is "•" or "·" || last.IsWhitespace()))
            flat = flat.DroppingLast(1).TrimmingWhitespaces();
        if (flat.First() is not { } lead || !lead.IsNumber()) return false;
        var characters = flat.Characters();
        var digits = characters.TakeWhile(SwiftText.IsNumber).Count();
        // More than three leading digits rule out a relative age, so "1234m" is rejected.
        if (digits > 3) return false;
        var tail = string.Concat(characters.Skip(digits)).TrimmingWhitespaces();
        // One trailing period is allowed. "5 min." passes as "min", while "12:30" fails because
        // its tail is not letters.
        if (tail.HasSuffix(".")) tail = tail.DroppingLast(1);
        return tail.Length > 0 && tail.Count() <= 4 && tail.Characters().All(SwiftText.IsLetter);
    }

    /// <summary>
    /// Whitespace collapsing is shared with the other web providers.
    /// </summary>
    private static string Collapse(string value) => WebProviderSupport.CollapsingWhitespace(value, true);

    // One message row: the sender token, the body and the bubble's frame.
    private sealed record RawMessage(string Token, string Body, ElementFrame? Frame);
}
