/*
 * Builds conversation context for the focused composer on a LinkedIn page by walking the page's
 * accessibility tree, and renders it through ContextGrammar as sender and text turns.
 * ExtractContext chooses one of three readings: a reader article with the comment being answered,
 * a post card with its comments, or the messaging thread above the composer. The same tree helpers
 * (PostPanel, ReaderArticle, ArticleAncestors, CommentTurns, ThreadPanel, MessageList) also decide
 * whether the composer writes a comment or a reply, whether the draft is only an inserted mention,
 * and what kind of chat a messaging header shows. All walks keep their state in locals for a
 * single call, and most are capped by depth, so the calls can come in any order.
 */
using System.Text.RegularExpressions;
using QuareLia.Windows.Accessibility;
using QuareLia.Windows.LLM;
using QuareLia.Windows.Memory;

namespace QuareLia.Windows.Context;

/// <summary>
/// LinkedIn's web app in a browser. The page's accessibility tree is read
/// directly: post cards with their comment columns, reader articles, and the
/// messaging thread around the focused composer.
/// </summary>
internal sealed class LinkedInContextProvider : IAppContextProvider
{
    /// <summary>
    /// Never matches by application or field signals; the one host this provider names is listed in
    /// SupportedHosts.
    /// </summary>
    public bool Supports(AppIdentity application, AccessibilityFieldSignals signals) => false;

    /// <summary>
    /// The set compares ordinally, so a lookup matches only the exact string "linkedin.com", with
    /// case and any subdomain counting as differences.
    /// </summary>
    public IReadOnlySet<string> SupportedHosts { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "linkedin.com",
    };

    public AppBehaviorOverrides BehaviorOverrides { get; } = new(
        null, null, null, null, null, null, null, null, null,
        new SelectionOverrides(null, false));

    public WindowsHostOverrides HostOverrides { get; } = new(
        new CaretOverrides(null, null, null, null, null, null, true),
        null,
        new ApplyOverrides(
            null, null, null, null, true, null, null, true, null, null,
            null, null, null, null, null, null, true, true, null, true),
        null);

    public bool SelfSufficientColumnExtraction => true;

    /// <summary>
    /// Returns an empty string, not null, when the tree has no root or no focused element. The
    /// input frame is the focused element's own frame, or the field's bounds converted to points by
    /// InPoints when the element reports no frame.
    /// </summary>
    public string? ExtractContext(ProviderRead read)
    {
        var tree = read.Tree;
        if (tree?.Root == null || tree.Focused == null) return "";
        return ExtractContext(tree.Root, tree.Focused, tree.Focused.Frame ?? InPoints(read.Field));
    }

    /// <summary>
    /// A reader article takes precedence over a post panel, and the messaging path runs only when
    /// neither is found. Every branch ends in ContextGrammar.Render with the account name from
    /// FindUserName; only the messaging branch can put a name read from the navigation banner in
    /// its place when that lookup finds nothing.
    /// </summary>
    internal static string ExtractContext(AccessibilityElement window, AccessibilityElement focused, ElementFrame inputFrame)
    {
        var userName = FindUserName(window);

        // A comment under a reader article: the article, then the comment replied to.
        if (ReaderArticle(focused) is { } readerArticle)
        {
            return ContextGrammar.Render(ReaderTurns(readerArticle, focused, userName), userName);
        }

        // Computed before the branch but only read on the messaging path; with no panel tall
        // enough around the composer, the whole window is searched.
        var thread = ThreadPanel(focused, inputFrame) ?? window; // the panel the composer lives in
        List<ContextGrammar.Turn> turns;
        if (PostPanel(focused) is { } post)
        {
            // Outermost first, so index 0 is the post's own article and the last entry is the
            // innermost comment holding the composer.
            var ancestors = ArticleAncestors(focused);
            // A comment that opens the panel has no comment above it — the
            // post itself is what is being answered.
            var soleComment = ancestors.Count == 0 ? !HasCommentAbove(focused, post) : ancestors.Count < 2;
            // The post panel's turns in document order; when the post's opening turn gathers text
            // it is the first entry, because CommentTurns drops turns that stay empty.
            var postTurns = CommentTurns(post, userName);
            var post0 = postTurns.FirstOrDefault(); // the post: attribution and body
            // soleComment is true with exactly one article ancestor (only the post), or with no
            // articles when HasCommentAbove finds fewer than two turns before the composer; with
            // two or more articles it is a reply. A sole comment answers the post alone, or gets
            // no turns when the panel yielded none.
            if (soleComment) turns = post0 is not null ? new List<ContextGrammar.Turn> { post0 } : new();
            else if (ancestors.Count >= 2)
            {
                // A replied-to comment: the post and the comment being answered.
                var comment = CommentTurns(ancestors[^1], userName).FirstOrDefault();
                // ancestors[^1] is the innermost comment article, whose first turn is the comment
                // being answered; Present keeps the order post, comment and drops whichever is
                // null.
                turns = Present(post0, comment);
                // The same turn read twice collapses to one.
                if (turns.Count == 2 && SwiftText.CanonicallyEqual(turns[0].Sender, turns[1].Sender)
                    && SwiftText.CanonicallyEqual(turns[0].Text, turns[1].Text))
                    turns = new List<ContextGrammar.Turn>([turns[0]]);
                if (turns.Count == 0) turns = post0 is not null ? new List<ContextGrammar.Turn> { post0 } : new();
            }
            else
            {
                // A reply: the comment whose author the composer already names,
                // otherwise the last comment above the composer.
                var composerText = SwiftText.TrimmingWhitespacesAndNewlines(
                    (focused.Value ?? "").Replace(NoBreakSpace, " "));
                // The composer's whole text is compared with each sender, so a draft holding only
                // a name selects the last turn by that author, possibly the post's own turn.
                // Without such a match, CommentTurns stops at the composer and the last turn
                // before it is taken.
                var target = postTurns.LastOrDefault(
                        turn => turn.Sender.Length > 0 && SwiftText.CanonicallyEqual(turn.Sender, composerText))
                    ?? CommentTurns(post, userName, focused).LastOrDefault();
                turns = Present(post0, target);
                // Anything short of both the post and a target falls back to the post alone, or to
                // no turns when the post itself is missing.
                if (turns.Count < 2) turns = post0 is not null ? new List<ContextGrammar.Turn> { post0 } : new();
            }
            // Nothing readable in the panel: fall back to the whole window.
            if (turns.Count == 0 && post != window)
                turns = CommentTurns(window, userName);
        }
        else
        {
            // Turns are read from the message list in the composer's horizontal lane and above its
            // top edge.
            turns = DirectMessageTurns(thread, focused, inputFrame, userName);
            // Without an account name, the navigation bar's buttons may still
            // reveal which sender is the user; the thread's own person is not.
            if (userName == null)
            {
                // Senders are collected ordinally, so names differing only in case stay distinct
                // candidates.
                var names = turns.Select(turn => turn.Sender).ToHashSet(StringComparer.Ordinal);
                // The header's person is the other side of the thread, so removing it keeps
                // NavigationUserName from taking that person for the account holder.
                var clippedName = ThreadHeader(focused, inputFrame)?.Person;
                if (clippedName != null) names.Remove(clippedName);
                // An early return: the render's user name here may still be null when no banner
                // button matches a sender.
                return ContextGrammar.Render(turns, NavigationUserName(window, names));
            }
        }
        return ContextGrammar.Render(turns, userName);
    }

    /// <summary>
    /// Yields zero, one or two turns, keeping first before second.
    /// </summary>
    private static List<ContextGrammar.Turn> Present(ContextGrammar.Turn? first, ContextGrammar.Turn? second) =>
        new ContextGrammar.Turn?[] { first, second }.OfType<ContextGrammar.Turn>().ToList();

    /// <summary>
    /// Only comment composers get an answer, always false; for any other focus the result is null,
    /// leaving the kind unknown.
    /// </summary>
    public bool? IsGroupChat(ProviderRead read)
    {
        var composer = read.Tree?.Focused;
        if (composer == null || !IsCommentComposer(composer)) return null;
        return false;
    }

    // A comment composer writes a public comment: either a new one or a reply.
    public PublicCommentSurface? PublicComment(ProviderRead read)
    {
        // Null for a composer outside post panels and reader articles whose description also lacks
        // "creating comment", such as a messaging composer.
        var composer = read.Tree?.Focused;
        return composer != null && IsCommentComposer(composer)
            ? IsComposingReply(composer) ? PublicCommentSurface.Reply : PublicCommentSurface.Post
            : null;
    }

    // A messaging thread's header decides the chat kind: several linked
    // members or photos are a group, a single linked member a one-to-one chat.
    public ChatKind? MemoryChatKind(ProviderRead read)
    {
        // Two or more linked header names or two or more avatar photos make a group, checked
        // first; so one link with two avatars is Group, one link with zero or one avatar is
        // OneToOne, and no links with one avatar stays null.
        if (ThreadHeader(read) is not { } header) return null;
        if (header.Links >= 2 || header.Avatars >= 2) return ChatKind.Group;
        if (header.Links == 1) return ChatKind.OneToOne;
        return null;
    }

    // The person of a one-to-one thread, named by its header.
    public string? MemoryChatPerson(ProviderRead read)
    {
        // Matches exactly one link, at most one avatar and a non-empty person, the same header
        // that MemoryChatKind reports as OneToOne, except that a null or empty person gives null.
        return ThreadHeader(read) is (1, <= 1, { Length: > 0 } name) ? name : null;
    }

    /// <summary>
    /// Uses the focused element's frame when present, otherwise the field bounds in points, the
    /// same choice ExtractContext makes.
    /// </summary>
    private static (int Links, int Avatars, string? Person)? ThreadHeader(ProviderRead read)
    {
        var composer = read.Tree?.Focused;
        if (composer == null) return null;
        return ThreadHeader(composer, composer.Frame ?? InPoints(read.Field));
    }

    /// <summary>
    /// The messaging thread's header above the message list: its linked
    /// headings, profile links and avatar photos. Containers are searched
    /// outward from the list, so page chrome elsewhere is never counted.
    /// </summary>
    private static (int Links, int Avatars, string? Person)? ThreadHeader(
        AccessibilityElement focused, ElementFrame inputFrame)
    {
        // A comment composer is never given a messaging header, so the comment paths and the
        // thread-header paths stay apart.
        if (IsCommentComposer(focused)) return null;
        // Each piece needs a frame, because the header is located purely by comparing the list's
        // frame with the panel's and the composer's.
        if (ThreadPanel(focused, inputFrame) is not { } panel || panel.Frame is not { } panelFrame
            || MessageList(panel, focused, inputFrame) is not { } list || list.Frame is not { } listFrame)
            return null;
        // A list reaching past its panel is scrolled; otherwise it is clipped.
        var unclipped = listFrame.MinY < panelFrame.MinY - 1 || listFrame.MaxY > panelFrame.MaxY + 1;
        // When the list extends more than one point past the panel, WebProviderSupport.Holds must
        // accept panel, list and composer; otherwise the composer's top must be at or below the
        // list's bottom, give or take one point, e.g. list bottom 500 and composer top 499.5
        // passes.
        if (!(unclipped ? WebProviderSupport.Holds(panel, list, focused) : inputFrame.MinY >= listFrame.MaxY - 1))
            return null;

        // These five variables are shared by the nested Inside and Visit functions and reset for
        // every container tried below.
        var passedList = false;
        var headed = false;
        var links = new List<AccessibilityElement>();
        var avatars = 0;
        string? person = null;

        // Header cards lie within the list's width and above it (or above
        // the composer while the list has not yet been passed).
        bool Inside(ElementFrame? frame)
        {
            // Cards of two points or less in width or height are ignored, as is anything sticking
            // out more than two points past the list's left or right edge.
            if (frame is not { } card || card.Width <= 2 || card.Height <= 2
                || card.MinX < listFrame.MinX - 2 || card.MaxX > listFrame.MaxX + 2)
                return false;
            // With a list reaching past its panel, a card must be seen before the walk reaches the
            // list and end no lower than one point below the composer's top; otherwise it must end
            // no lower than one point below the list's top.
            return unclipped ? !passedList && card.MaxY <= inputFrame.MinY + 1
                : card.MaxY <= listFrame.MinY + 1;
        }

        // link carries the nearest enclosing link and heading the nearest enclosing in-bounds
        // heading, so links and images nested under a heading are attributed to it.
        void Visit(AccessibilityElement element, AccessibilityElement? link, AccessibilityElement? heading)
        {
            // The message list's own subtree is never entered, so names and photos inside messages
            // are not counted as header members.
            if (ReferenceEquals(element, list))
            {
                passedList = true;
                return;
            }
            var role = element.Role;
            // A heading outside the header bounds neither sets headed nor scopes the links below
            // it.
            var isHeading = role == "AXHeading" && Inside(element.Frame);
            // A name links its avatar photo as well as its text; the heading
            // scopes both.
            var scope = heading ?? (isHeading ? element : null);
            // A heading wrapped in a link counts that link once; person is set only by the first
            // counted link, from this heading's accessible name.
            if (isHeading)
            {
                headed = true;
                if (link != null && !links.Any(known => ReferenceEquals(known, link)))
                {
                    links.Add(link);
                    person ??= AccessibleName(element);
                }
            }
            // Links are compared by reference, so a link reached both as a heading's wrapper and
            // as a link inside the heading's scope is counted once.
            if (role == "AXLink" && scope != null && Inside(element.Frame)
                && !links.Any(known => ReferenceEquals(known, element)))
            {
                links.Add(element);
                person ??= AccessibleName(scope);
            }
            // Every image 16 to 80 points wide with a non-blank description adds one, with no
            // de-duplication, so two photos of the same person count as two.
            if (role == "AXImage" && Inside(element.Frame)
                && element.Frame is { } photo && photo.Width >= 16 && photo.Width <= 80
                && SwiftText.TrimmingWhitespaces(element.Description ?? "").Length > 0)
                avatars += 1;
            // Children receive the current element as their link when it is one, otherwise the
            // link inherited from above.
            foreach (var child in element.Children)
                Visit(child, role == "AXLink" ? element : link, scope);
        }

        // Climbs at most eight ancestors from the list's parent and stops at the web area; each
        // container is walked afresh, and the first whose subtree holds an in-bounds heading
        // supplies the counts, even when that count is zero links.
        var container = list.Parent;
        for (var depth = 0; container != null && depth < 8 && container.Role != "AXWebArea";
            depth += 1, container = container.Parent)
        {
            headed = false;
            links = new List<AccessibilityElement>();
            avatars = 0;
            person = null;
            passedList = false;
            Visit(container, null, null);
            if (headed) return (links.Count, avatars, person);
        }
        return null;
    }

    /// <summary>
    /// Prefers the trimmed title; otherwise joins static text values and the names of other
    /// children with spaces, recursing, so static texts "x" and "y" in separate groups give "x y".
    /// Null when nothing remains after trimming.
    /// </summary>
    internal static string? AccessibleName(AccessibilityElement element)
    {
        var title = SwiftText.TrimmingWhitespacesAndNewlines(element.Title ?? "");
        if (title.Length > 0) return title;
        var text = SwiftText.TrimmingWhitespacesAndNewlines(string.Join(" ",
            element.Children.Select(child => child.Role == "AXStaticText" ? child.Value : AccessibleName(child))
                .OfType<string>()));
        return text.Length == 0 ? null : text;
    }

    // LinkedIn's comment composer (and its popped-out dialog form) label
    // themselves "Creating comment".
    private static bool IsCommentComposer(AccessibilityElement focused)
    {
        // Any composer inside a post panel or beside a reader article counts without reading its
        // label; only elsewhere is the case-insensitive "creating comment" description required.
        if (PostPanel(focused) != null || ReaderArticle(focused) != null) return true;
        return SwiftText.ContainsCharacters(SwiftText.Lowercased(focused.Description ?? ""), "creating comment");
    }

    // A reply names the last message line of the context as its target.
    public string AppendReplyTarget(string context, ProviderRead read)
    {
        // Only SENDER|MESSAGE context has lines to pick from.
        if (!SwiftText.HasPrefix(context, "SENDER|MESSAGE\n")) return context;
        // Only replies get a target; a new comment or a messaging composer leaves the context
        // unchanged.
        var focused = read.Tree?.Focused;
        if (focused == null || !IsComposingReply(focused)) return context; // a post, not a reply
        // The target is the last non-empty line containing "|", and the text after its first "|"
        // is used; e.g. lines "A|hi" and "B|thanks" append "REPLY_TARGET|thanks".
        var lines = SwiftText.Split(context, '\n');
        var target = lines.LastOrDefault(line => line.Length > 0 && SwiftText.IndexOfCharacter(line, '|') >= 0);
        if (target == null) return context;
        var split = SwiftText.IndexOfCharacter(target, '|');
        var replyText = SwiftText.TrimmingWhitespaces(target.Substring(split + 1));
        if (replyText.Length == 0) return context;
        // The appended text is capped at the first 240 units as SwiftText.Prefix counts them,
        // after a newline so it forms its own line.
        return context + "\nREPLY_TARGET|" + SwiftText.Prefix(replyText, 240);
    }

    public bool IsComposingReply(ProviderRead read)
    {
        var composer = read.Tree?.Focused;
        return composer != null && IsComposingReply(composer);
    }

    /// <summary>
    /// Reply detection differs by surface: under a reader article the article is not an ancestor,
    /// so any enclosing comment article means a reply; in a post, the post's article is one
    /// ancestor, so a reply needs two or more.
    /// </summary>
    internal static bool IsComposingReply(AccessibilityElement focused)
    {
        if (!IsCommentComposer(focused)) return false;
        var articlesAbove = ArticleAncestors(focused);
        // Under a reader article, any enclosing comment article makes it a reply.
        if (ReaderArticle(focused) != null) return articlesAbove.Count > 0;
        if (articlesAbove.Count > 0) return articlesAbove.Count >= 2;
        // Without article markup, a reply is a composer that has at least one comment turn before
        // it besides the post's own turn.
        return HasCommentAbove(focused, PostPanel(focused) ?? focused.Window);
    }

    /// <summary>
    /// Passes no user name, and stops walking at the composer, so only turns earlier in document
    /// order count; two of them means the post plus at least one comment.
    /// </summary>
    private static bool HasCommentAbove(AccessibilityElement focused, AccessibilityElement post) =>
        CommentTurns(post, null, stopAt: focused).Count >= 2;

    // Whether the draft is nothing but a name LinkedIn inserted for a reply.
    public bool DraftIsAutoMention(string draft, ProviderRead read)
    {
        var focused = read.Tree?.Focused;
        return focused != null && DraftIsAutoMention(draft, focused);
    }

    internal static bool DraftIsAutoMention(string draft, AccessibilityElement focused)
    {
        // No-break spaces become plain spaces before trimming. The cheap caps reject drafts over
        // 80 characters, over 8 non-empty words, or holding "?", "!" or a newline, before any tree
        // search.
        var name = SwiftText.TrimmingWhitespacesAndNewlines(draft.Replace(NoBreakSpace, " "));
        // Cheap reads first: a name is short and ends no sentence.
        if (name.Length == 0 || SwiftText.Count(name) > 80 || Words(name, ' ').Count > 8
            || HoldsSentenceEnd(name))
            return false;
        if (!IsCommentComposer(focused)) return false;
        // The name is searched in the post panel when there is one, otherwise in the whole window.
        return AvatarLabelContains(name, PostPanel(focused) ?? focused.Window);
    }

    // The longest leading run of the draft's words that names someone in the
    // panel — the auto-inserted mention the user typed after.
    public string? AutoMentionPrefix(string draft, ProviderRead read)
    {
        var focused = read.Tree?.Focused;
        return focused == null ? null : AutoMentionPrefix(draft, focused);
    }

    internal static string? AutoMentionPrefix(string draft, AccessibilityElement focused)
    {
        // Only leading U+0020 spaces are dropped, so a trailing space leaves an empty last word
        // that matches no label.
        var name = DroppingLeadingSpaces(draft.Replace(NoBreakSpace, " "));
        if (name.Length == 0 || !IsCommentComposer(focused)) return null;
        var root = PostPanel(focused) ?? focused.Window;
        // The first static text inside the composer, normalized; a word run that this text begins
        // with, followed by a space, is passed over rather than tested.
        var replied = WebProviderSupport.FirstStaticText(focused, 6) is { } r ? NormalizeForMatch(r) : null;
        // The same caps as DraftIsAutoMention.
        var words = SwiftText.Split(name, ' ');
        string? prefix = null;
        var current = "";
        // Runs grow one word at a time and the longest run found in a label is kept; e.g. draft
        // "Sam Lee thanks" with an image labelled "Sam Lee's photo" records "Sam", then "Sam Lee",
        // then stops at "Sam Lee thanks". Runs that match nothing before the first match keep
        // growing.
        for (var index = 0; index < words.Length; index += 1)
        {
            if (index >= 8) break;
            current = index == 0 ? words[index] : $"{current} {words[index]}";
            if (SwiftText.Count(current) > 80 || HoldsSentenceEnd(current)) break;
            if (replied != null && SwiftText.HasPrefix(replied, $"{NormalizeForMatch(current)} ")) continue;
            if (AvatarLabelContains(current, root)) prefix = current;
            else if (prefix != null) break;
        }
        return prefix;
    }

    /// <summary>
    /// Counts only plain U+0020 characters, adding each character's string length so the substring
    /// offset stays in UTF-16 units.
    /// </summary>
    private static string DroppingLeadingSpaces(string value)
    {
        var dropped = 0;
        foreach (var character in SwiftText.Characters(value))
        {
            if (character != " ") break;
            dropped += character.Length;
        }
        return value.Substring(dropped);
    }

    /// <summary>
    /// Whether the text already ends a sentence — it is past being a name.
    /// </summary>
    private static bool HoldsSentenceEnd(string value) =>
        SwiftText.Characters(value).Any(character => character == "?" || character == "!" || character == "\n");

    /// <summary>
    /// Empty pieces are removed, so "a  b" with two spaces counts as two words.
    /// </summary>
    private static List<string> Words(string value, char separator) =>
        SwiftText.Split(value, separator).Where(word => word.Length > 0).ToList();

    // Avatar images carry their owner's name as their label.
    private static bool AvatarLabelContains(string name, AccessibilityElement root)
    {
        // Stops at the first image, in a depth-first walk, whose description contains the name as
        // a word span; only when no image matches are headings and links searched.
        var found = false;
        void Visit(AccessibilityElement element)
        {
            if (found) return;
            if (element.Role == "AXImage" && element.Description is { } label
                && LabelContainsName(label, name))
            {
                found = true;
                return;
            }
            foreach (var child in element.Children) Visit(child);
        }
        Visit(root);
        return found || AuthorNameLabelContains(name, root);
    }

    // A name printed in the headings and name links of the panel.
    private static bool AuthorNameLabelContains(string name, AccessibilityElement root)
    {
        // A depth-first walk that halts at the first heading or link whose label passes both the
        // word-span match and MatchIsNameShaped.
        var found = false;
        void Visit(AccessibilityElement element)
        {
            if (found) return;
            if (element.Role is "AXHeading" or "AXLink")
            {
                // A link's title is never used; its value, then its first static text within five
                // levels, supplies the label, while a heading may use its title first.
                var text = (element.Role == "AXLink" ? null : element.Title)
                    ?? element.Value
                    ?? WebProviderSupport.FirstStaticText(element, 5) ?? "";
                if (text.Length > 0 && LabelContainsName(text, name)
                    && MatchIsNameShaped(text, name, isAuthorHeading: element.Role == "AXHeading"))
                { found = true; return; }
            }
            foreach (var child in element.Children) Visit(child);
        }
        Visit(root);
        return found;
    }

    private static bool LabelContainsName(string label, string name)
    {
        // A name with surrounding whitespace names nothing.
        if (SwiftText.TrimmingWhitespaces(name).Length != name.Length) return false;
        // Both sides go through NormalizeForMatch, so apostrophes vanish and "Laurent's" becomes
        // "laurents", which the last-word check accepts as "laurent" plus "s".
        var nameWords = Words(NormalizeForMatch(name), ' ');
        var labelWords = Words(NormalizeForMatch(label), ' ');
        if (nameWords.Count == 0 || labelWords.Count < nameWords.Count) return false;
        // Tries every start position for a contiguous run of the name's words; e.g. label "Sam
        // Lee's photo" gives "sam lees photo", and name "Sam Lee" matches at start 0 with "lees"
        // accepted on the last word.
        for (var start = 0; start + nameWords.Count <= labelWords.Count; start += 1)
        {
            var matched = true;
            for (var index = 0; index < nameWords.Count; index += 1)
            {
                var word = labelWords[start + index];
                var next = index == nameWords.Count - 1;
                // A possessive on the last word ("… Laurent's photo") still matches.
                if (!SwiftText.CanonicallyEqual(word, nameWords[index])
                    && !(next && SwiftText.CanonicallyEqual(word, $"{nameWords[index]}s")))
                { matched = false; break; }
            }
            if (matched) return true;
        }
        return false;
    }

    /// <summary>
    /// A one-word name must match a link's whole label; author headings and
    /// multi-word names keep the word-span match.
    /// </summary>
    private static bool MatchIsNameShaped(string label, string name, bool isAuthorHeading)
    {
        // Words are counted on the raw name; a one-word name matched in a link needs the link's
        // degree-stripped, normalized label to equal it, so "Sam" matches "Sam • 2nd" but not "Sam
        // Lee".
        var nameWords = Words(name, ' ').Count;
        return nameWords != 1 || isAuthorHeading
            || SwiftText.CanonicallyEqual(NormalizeForMatch(StripTrailingDegree(label)), NormalizeForMatch(name));
    }

    private static AccessibilityElement? ThreadPanel(AccessibilityElement composer, ElementFrame inputFrame)
    {
        // The first ancestor within 40 levels whose top lies at least one input height above the
        // input's top and whose height is at least three input heights; e.g. input top 600 and
        // height 40 needs top at most 560 and height at least 120.
        var current = composer.Parent;
        for (var depth = 0; current != null && depth < 40; current = current.Parent, depth += 1)
            if (current.Frame is { } f && f.MinY <= inputFrame.MinY - inputFrame.Height
                && f.Height >= inputFrame.Height * 3) return current;
        return null;
    }

    private static AccessibilityElement? MessageList(AccessibilityElement panel, AccessibilityElement composer,
        ElementFrame inputFrame)
    {
        // True when container is within 40 ancestors of element.
        bool Holds(AccessibilityElement container, AccessibilityElement element) =>
            WebProviderSupport.NearestAncestor(element, 40,
                ancestor => ReferenceEquals(ancestor, container)) != null;
        // The composer's lane spans 60 points either side of the input; lists and avatar links
        // must start horizontally inside it.
        var minX = inputFrame.MinX - 60;
        var maxX = inputFrame.MaxX + 60;
        var lists = new List<AccessibilityElement>();
        bool IsList(AccessibilityElement element) =>
            (element.Role == "AXList" || element.Subrole == "AXContentList")
            && element.Frame is { } frame && frame.MinX >= minX && frame.MinX <= maxX;
        // Avatar links in the composer's lane above it.
        bool IsAvatarLink(AccessibilityElement element) =>
            element.Frame is { } frame && frame.MinX >= minX && frame.MinX <= maxX && frame.MinY < inputFrame.MinY
            && WebProviderSupport.IsAvatarLink(element);
        // Collection stops at the first list on each branch, so lists nested inside a collected
        // list are never candidates.
        void Collect(AccessibilityElement element)
        {
            if (IsList(element))
            {
                lists.Add(element);
                return;
            }
            foreach (var child in element.Children) Collect(child);
        }
        Collect(panel);
        // The tallest list in the lane that has an avatar link in the lane above the composer
        // within 12 levels.
        var required = Tallest(lists.Where(list => WebProviderSupport.ContainsDescendant(list, 12, IsAvatarLink)));
        // The chain is built by WebProviderSupport.ChainToCommonContainer for the avatar links,
        // with the third argument rejecting list elements; its last entry is used when it does not
        // hold the composer and holds the required list if there is one.
        var candidates = WebProviderSupport.ChainToCommonContainer(panel,
            IsAvatarLink,
            element => !IsList(element));
        if (candidates.Count > 0
            && candidates[^1] is { } container && !Holds(container, composer)
            && (required == null || Holds(container, required)))
            return container;
        // Without a usable common container, the avatar-bearing list wins, then the tallest list
        // in the lane, else null.
        return required ?? Tallest(lists);
    }

    /// <summary>
    /// Null for no candidates. A held candidate without a frame counts as -1 while a challenger
    /// without one counts as 0, so any later candidate displaces a frameless best; equal heights
    /// keep the earlier one.
    /// </summary>
    internal static AccessibilityElement? Tallest(IEnumerable<AccessibilityElement> candidates)
    {
        AccessibilityElement? best = null;
        foreach (var candidate in candidates)
            if ((best?.Frame?.Height ?? -1) < (candidate.Frame?.Height ?? 0)) best = candidate;
        return best;
    }

    private static List<ContextGrammar.Turn> DirectMessageTurns(AccessibilityElement root, AccessibilityElement composer,
        ElementFrame inputFrame, string? userName)
    {
        // Only elements in the lane and starting above the composer's top edge are read as message
        // content.
        var minX = inputFrame.MinX - 60;   // scrolled-above bubbles keep their lane
        var maxX = inputFrame.MaxX + 60;
        var topY = inputFrame.MinY;
        var descendants = MessageList(root, composer, inputFrame) ?? root;
        var turns = new List<ContextGrammar.Turn>();
        var lines = new List<string>();
        // Set by an avatar link and consumed by the next name link, which then opens a turn; any
        // static text in between clears it.
        var pendingAvatar = false;
        string? pendingAvatarLabel = null;

        // Requires a frame; an element without one is never in band.
        bool InBand(ElementFrame? frame) =>
            frame is { } f && f.MinX >= minX && f.MinX <= maxX && f.MinY < topY;
        // Lines gathered before the first turn are discarded; otherwise they are joined,
        // whitespace runs collapsed to single spaces, and written as the last turn's text.
        void Flush()
        {
            if (turns.Count == 0) { lines.Clear(); return; }
            var text = SwiftText.TrimmingWhitespaces(IcuRegex.Replace(string.Join(" ", lines), "\\s+", " "));
            turns[^1] = turns[^1] with { Text = text };
            lines.Clear();
        }

        void Visit(AccessibilityElement element)
        {
            // Time-group subtrees are skipped with all their descendants.
            if (element.Subrole == "AXTimeGroup") return;
            switch (element.Role)
            {
                // An avatar link in the lane is not descended into; its image label is kept to
                // trim the name that follows.
                case "AXLink" when WebProviderSupport.IsAvatarLink(element) && InBand(element.Frame):
                    pendingAvatar = true;
                    pendingAvatarLabel = AvatarImageLabel(element);
                    return;
                case "AXLink":
                    // The name link after an avatar opens a new turn.
                    if (pendingAvatar && WebProviderSupport.FirstStaticText(element, 5) is { } actorText)
                    {
                        // AuthorName drops a trailing degree and keeps the leading words the
                        // avatar label repeats.
                        var actor = AuthorName(actorText, pendingAvatarLabel);
                        // A preview line that starts with the sender's name belongs to the header.
                        if (lines.Count > 0 && SwiftText.HasPrefix(lines[^1], actor)
                            && SwiftText.Count(lines[^1]) > SwiftText.Count(actor))
                            lines.RemoveAt(lines.Count - 1);
                        // The preview line is removed first so it is not flushed into the previous
                        // turn.
                        Flush();
                        turns.Add(new(actor, ""));
                        pendingAvatar = false;
                        pendingAvatarLabel = null;
                        return;
                    }
                    // Unlabelled links and links holding only static text are read through; a
                    // labelled link with other controls is skipped whole.
                    if (string.IsNullOrEmpty(element.Description) || ShowsOnlyText(element))
                        foreach (var child in element.Children) Visit(child);
                    return;
                case "AXImage":
                    return; // avatar artwork
                case "AXStaticText":
                    // Any static text clears the pending avatar, so a later link is not taken for
                    // a sender name.
                    pendingAvatar = false;
                    if (element.Value is { } value && InBand(element.Frame) && turns.Count > 0)
                    {
                        var text = SwiftText.TrimmingWhitespacesAndNewlines(value);
                        // Separators, the turn's own sender, the account name and bare clock times
                        // are left out of the message text.
                        if (!IsChrome(text, turns[^1].Sender, userName)) lines.Add(text);
                    }
                    return;
                default:
                    foreach (var child in element.Children) Visit(child);
                    return;
            }
        }

        Visit(descendants);
        Flush();
        // Turns that gathered no text, such as a sender with only images, are dropped.
        return turns.Where(turn => turn.Text.Length > 0).ToList();
    }

    /// <summary>
    /// A link showing only text is read through; one containing other
    /// controls keeps its label.
    /// </summary>
    private static bool ShowsOnlyText(AccessibilityElement link) =>
        link.Children.Count > 0 && link.Children.All(child => child.Role == "AXStaticText");

    private static bool IsChrome(string value, string sender, string? userName)
    {
        // Empty text and a lone bullet are separators.
        if (value.Length == 0 || SwiftText.CanonicallyEqual(value, "•")) return true; // separators
        if (SwiftText.CanonicallyEqual(value, sender)) return true;                 // author label
        if (userName != null && SwiftText.CanonicallyEqual(value, userName)) return true;
        return IsBareClockTime(value);
    }

    /// <summary>
    /// A bare clock time ("2:23 PM", "午後 2:23") stamped on a message.
    /// </summary>
    private const string BareClockPattern =
        "^(?:午前|午後|上午|下午|오전|오후)?[\\p{Zs}\\s]*\\d{1,2}[:.]\\d{2}(?:[\\p{Zs}\\s]*\\p{L}[\\p{L}. ]{0,4})?$";

    /// <summary>
    /// Trims first, then requires a whole-string match: an optional meridiem word, one or two
    /// digits, a colon or period, two digits, and an optional short letter suffix such as "PM" or
    /// "p.m.".
    /// </summary>
    private static bool IsBareClockTime(string value) =>
        IcuRegex.IsMatch(SwiftText.TrimmingWhitespaces(value), BareClockPattern);

    /// <summary>
    /// Three strategies in turn: the outermost article ancestor, the item of the outermost list
    /// holding the composer, then the nearest ancestor with a heading close below it.
    /// </summary>
    private static AccessibilityElement? PostPanel(AccessibilityElement composer)
    {
        // Inside articles, the outermost article is the post.
        if (ArticleAncestors(composer) is { Count: >= 1 } articles) return articles[0];
        // A post in a feed list: the list item holding the composer.
        {
            // Each list ancestor records the child beneath it and later ones overwrite earlier
            // ones, so the item directly under the outermost list before the web area is returned.
            var ancestor = composer.Parent;
            var child = composer;
            AccessibilityElement? drawn = null;
            for (var depth = 0; ancestor != null && depth < 40; ancestor = ancestor.Parent, depth += 1)
            {
                if (ancestor.Role == "AXWebArea") break;
                if (ancestor.Role == "AXList" || ancestor.Subrole == "AXContentList") drawn = child;
                child = ancestor;
            }
            if (drawn != null) return drawn;
        }
        // Stops at the web area, a form landmark or an application dialog, so a popped-out
        // composer finds no card here.
        var current = composer.Parent;
        for (var depth = 0; current != null && depth < 40; current = current.Parent, depth += 1)
        {
            if (current.Role == "AXWebArea" || current.Subrole is "AXLandmarkForm" or "AXApplicationDialog") break;
            // A card with a heading is a post card — unless its list holds
            // time-grouped rows, which makes it a messaging thread.
            if (HasHeading(current, maxDepth: 3))
            {
                // A heading card whose message list has time-group rows, directly or one level
                // down, is a messaging thread, and null is returned rather than trying further
                // ancestors.
                if (composer.Frame is { } frame
                    && MessageList(current, composer, frame) is { } list
                    && list.Children.Any(
                        row => row.Subrole == "AXTimeGroup"
                               || row.Children.Any(child => child.Subrole == "AXTimeGroup")))
                    return null;
                return current;
            }
        }
        return null;
    }

    /// <summary>
    /// Tests the element and descendants down to maxDepth levels below it; maxDepth 3 reaches
    /// great-grandchildren.
    /// </summary>
    private static bool HasHeading(AccessibilityElement element, int maxDepth)
    {
        if (element.Role == "AXHeading") return true;
        if (maxDepth <= 0) return false;
        return element.Children.Any(child => HasHeading(child, maxDepth - 1));
    }

    /// <summary>The article ancestors of an element, outermost first.</summary>
    internal static List<AccessibilityElement> ArticleAncestors(AccessibilityElement element)
    {
        // Walks up to 40 parents, stopping at the web area; the element itself is never included.
        var articles = new List<AccessibilityElement>();
        var current = element.Parent;
        for (var depth = 0; current != null && depth < 40; depth += 1, current = current.Parent)
        {
            if (current.Role == "AXWebArea") break;
            if (current.Subrole == "AXDocumentArticle") articles.Add(current);
        }
        // Reversed after collection so the result reads outermost first.
        articles.Reverse();
        return articles;
    }

    /// <summary>
    /// A composer in a complementary landmark beside a main landmark holding
    /// an article: the article is what the comments answer.
    /// </summary>
    private static AccessibilityElement? ReaderArticle(AccessibilityElement composer)
    {
        // Only the first complementary landmark found decides; reaching a dialog or the web area
        // first means no reader article.
        var current = composer.Parent;
        for (var depth = 0; current != null && depth < 40; depth += 1, current = current.Parent)
        {
            if (current.Role == "AXWebArea" || current.Subrole == "AXApplicationDialog") return null;
            if (current.Subrole != "AXLandmarkComplementary") continue;
            var main = current.Parent?.Children.FirstOrDefault(child => child.Subrole == "AXLandmarkMain");
            // Looks for a main landmark among the landmark's siblings and returns the first
            // article, in preorder, within six levels of it.
            return main == null ? null : FirstDescendant(main, 6, element => element.Subrole == "AXDocumentArticle");
        }
        return null;
    }

    private static List<ContextGrammar.Turn> ReaderTurns(AccessibilityElement article, AccessibilityElement focused,
        string? userName)
    {
        // The article is never among the composer's ancestors here, so ancestors holds only
        // comment articles.
        var articleTurn = ReaderArticleTurn(article);
        var ancestors = ArticleAncestors(focused);
        if (ancestors.Count == 0) return Present(articleTurn, null);
        // Comments of the outermost comment article, cut off at the composer.
        var comments = CommentTurns(ancestors[0], userName, focused);
        // The comment whose author the reply mentions, else the innermost comment.
        var name = AutoMentionPrefix(focused.Value ?? "", focused);
        // Matches the mentioned author against comment senders, keeping the last; without a
        // mention or a match, the innermost comment's first turn is used.
        var mentioned = name != null
            ? comments.LastOrDefault(turn => SwiftText.CanonicallyEqual(turn.Sender, name))
            : null;
        return Present(articleTurn, mentioned ?? CommentTurns(ancestors[^1], userName).FirstOrDefault());
    }

    private static ContextGrammar.Turn? ReaderArticleTurn(AccessibilityElement article)
    {
        // Title and body are joined with one space and empty parts dropped; the author falls back
        // to an empty sender.
        var text = string.Join(" ",
            new[] { ReaderArticleTitle(article), ReaderArticleBody(article) }.Where(part => part.Length > 0));
        return text.Length == 0 ? null : new ContextGrammar.Turn(ArticleAuthor(article) ?? "", text);
    }

    // The first heading before the byline's time.
    private static string ReaderArticleTitle(AccessibilityElement article)
    {
        string? title = null;
        var pastByline = false;
        void Visit(AccessibilityElement element)
        {
            // The search ends once a title is set or the byline's time group is reached, so a
            // heading after the time is never a title.
            if (title != null || pastByline) return;
            if (element.Subrole == "AXTimeGroup")
            {
                pastByline = true;
                return;
            }
            // Links are not entered, so a heading wrapped in a link is not taken as the title.
            if (element.Role == "AXLink") return;
            if (element.Role == "AXHeading")
            {
                // The heading's static text, concatenated and collapsed, is preferred over its
                // title; an empty heading is not descended and the walk moves to its siblings.
                var text = WebProviderSupport.CollapsingWhitespace(StaticText(element));
                var heading = text.Length == 0 ? WebProviderSupport.CollapsingWhitespace(element.Title ?? "") : text;
                if (heading.Length > 0) title = heading;
                return;
            }
            foreach (var child in element.Children) Visit(child);
        }
        foreach (var child in article.Children) Visit(child);
        return title ?? "";
    }

    // The text after the byline's time, paragraph by paragraph; controls,
    // images and nested articles are skipped.
    private static string ReaderArticleBody(AccessibilityElement article)
    {
        // paragraph accumulates static text with no separator; EndParagraph collapses and stores
        // it only when non-empty.
        var paragraphs = new List<string>();
        var paragraph = "";
        var pastByline = false;
        void EndParagraph()
        {
            var text = WebProviderSupport.CollapsingWhitespace(paragraph);
            if (text.Length > 0) paragraphs.Add(text);
            paragraph = "";
        }
        void Visit(AccessibilityElement element)
        {
            // Text before the first time group is the byline and title area and is not collected.
            if (element.Subrole == "AXTimeGroup")
            {
                pastByline = true;
                return;
            }
            // Nested articles are comments and are left out of the body.
            if (element.Subrole == "AXDocumentArticle") return;
            switch (element.Role)
            {
                case "AXButton":
                case "AXCheckBox":
                case "AXTextArea":
                case "AXImage":
                case "AXTextField":
                case "AXPopUpButton":
                case "AXRadioButton":
                case "AXMenuButton":
                    return;
                case "AXStaticText":
                    // Static text is appended only after the byline has been passed.
                    if (pastByline && element.Value is { } value) paragraph += value;
                    return;
                case "AXLink":
                    foreach (var child in element.Children) Visit(child);
                    return;
                default:
                    // Inline style runs continue the paragraph.
                    if (element.Subrole?.EndsWith("StyleGroup", StringComparison.Ordinal) ?? false)
                    {
                        foreach (var child in element.Children) Visit(child);
                        return;
                    }
                    // Any other container closes the paragraph before and after its children, so
                    // block elements start new paragraphs.
                    EndParagraph();
                    foreach (var child in element.Children) Visit(child);
                    EndParagraph();
                    return;
            }
        }
        foreach (var child in article.Children) Visit(child);
        EndParagraph();
        // Paragraphs are joined with single spaces into one line.
        return string.Join(" ", paragraphs);
    }

    /// <summary>
    /// Concatenates descendant static text in order with no separators.
    /// </summary>
    private static string StaticText(AccessibilityElement element) =>
        element.Role == "AXStaticText"
            ? element.Value ?? ""
            : string.Concat(element.Children.Select(StaticText));

    /// <summary>
    /// Preorder over at most maxDepth levels below root; root itself is never tested, and maxDepth
    /// zero or less finds nothing.
    /// </summary>
    private static AccessibilityElement? FirstDescendant(AccessibilityElement root, int maxDepth,
        Func<AccessibilityElement, bool> matches)
    {
        if (maxDepth <= 0) return null;
        foreach (var child in root.Children)
        {
            if (matches(child)) return child;
            if (FirstDescendant(child, maxDepth - 1, matches) is { } found) return found;
        }
        return null;
    }

    /// <summary>
    /// Each name link after an avatar, or each article when the page marks comments as articles,
    /// opens a turn; following body text fills it. With stopAt, the walk halts on reaching that
    /// element, so only content earlier in document order is read.
    /// </summary>
    private static List<ContextGrammar.Turn> CommentTurns(AccessibilityElement root, string? userName,
        AccessibilityElement? stopAt = null)
    {
        var turns = new List<ContextGrammar.Turn>();
        var lines = new List<string>();
        var stopped = false;
        // Pages that mark comments as articles take their authors from the
        // articles; other pages from avatar and name links.
        var usesArticles = ContainsArticle(root);
        var pendingAvatar = false;
        string? pendingAvatarLabel = null;
        // pastHeader turns true at the first timestamp line; headerSkips counts lines dropped
        // before it in avatar mode; pastBody turns true at a toggle after body text.
        var pastHeader = false;
        var headerSkips = 0;
        var pastBody = false;

        // Lines gathered before the first turn are discarded rather than attributed.
        void Flush()
        {
            if (turns.Count == 0) { lines.Clear(); return; }
            turns[^1] = turns[^1] with { Text = SwiftText.TrimmingWhitespaces(IcuRegex.Replace(string.Join(" ", lines), "\\s+", " ")) };
            lines.Clear();
        }

        void Visit(AccessibilityElement element)
        {
            if (stopped) return;
            if (stopAt != null && ReferenceEquals(element, stopAt)) { stopped = true; return; }
            // An article opens a turn named by ArticleAuthor, or an empty sender, and resets the
            // header and body state before walking its children.
            if (usesArticles && element.Subrole == "AXDocumentArticle")
            {
                Flush();
                turns.Add(new(ArticleAuthor(element) ?? "", ""));
                pendingAvatar = false;
                pendingAvatarLabel = null;
                pastHeader = false;
                headerSkips = 0;
                pastBody = false;
                foreach (var child in element.Children)
                {
                    if (stopped) break;
                    Visit(child);
                }
                return;
            }
            switch (element.Role)
            {
                // Buttons, text areas and images hold no comment text.
                case "AXButton":
                case "AXTextArea":
                case "AXImage":
                    return;
                // A checkbox counts only after some body text; one in the header leaves pastBody
                // unset.
                case "AXCheckBox":
                    // A toggle after body text closes the comment body.
                    if (lines.Count > 0) pastBody = true;
                    return;
                case "AXLink" when usesArticles:
                    // In article mode, labelled links are skipped whole and unlabelled ones are
                    // read through.
                    if (!string.IsNullOrEmpty(element.Description)) return;
                    foreach (var child in element.Children)
                    {
                        if (stopped) return;
                        Visit(child);
                    }
                    return;
                case "AXLink":
                    // An avatar link is not descended into; its image label is kept for trimming
                    // the name that follows.
                    if (WebProviderSupport.IsAvatarLink(element))
                    {
                        pendingAvatar = true;
                        pendingAvatarLabel = AvatarImageLabel(element);
                        return;
                    }
                    // The name link after an avatar opens a new comment.
                    if (pendingAvatar && WebProviderSupport.FirstStaticText(element, 5) is { } actorText)
                    {
                        Flush();
                        turns.Add(new(AuthorName(actorText, pendingAvatarLabel), ""));
                        pendingAvatar = false;
                        pendingAvatarLabel = null;
                        pastBody = false;
                        pastHeader = false;
                        headerSkips = 0;
                        return;
                    }
                    if (string.IsNullOrEmpty(element.Description))
                    {
                        foreach (var child in element.Children)
                        {
                            if (stopped) break;
                            Visit(child);
                        }
                    }
                    return;
                case "AXStaticText":
                    pendingAvatar = false;
                    // After a toggle, the remaining static text of the comment is ignored until a
                    // new turn resets pastBody.
                    if (pastBody) return; // everything after the comment body is action chrome
                    if (turns.Count == 0 || element.Value is not { } value) return;
                    var text = SwiftText.TrimmingWhitespacesAndNewlines(value);
                    var sender = turns[^1].Sender;
                    // The first timestamp-shaped line ends the header and is itself dropped.
                    if (!pastHeader && IsTimestampLine(text)) { pastHeader = true; return; }
                    if (IsCommentChrome(text, sender, inHeader: !pastHeader)) return;
                    if (!pastHeader)
                    {
                        // Header lines (headline, degree) before the timestamp are skipped.
                        if (usesArticles) return;
                        // In avatar mode at most two header lines are dropped, so a third line
                        // before any timestamp is kept as body; article mode drops every line
                        // until the timestamp.
                        if (headerSkips < 2) { headerSkips += 1; return; }
                    }
                    lines.Add(text);
                    return;
                default:
                    foreach (var child in element.Children)
                    {
                        if (stopped) return;
                        Visit(child);
                    }
                    return;
            }
        }

        Visit(root);
        Flush();
        // A turn whose text stays empty is dropped, so the first returned turn is the first one
        // that gathered text.
        return turns.Where(turn => turn.Text.Length > 0).ToList();
    }

    /// <summary>
    /// True when the element itself or any descendant is an article, searching the whole subtree.
    /// </summary>
    private static bool ContainsArticle(AccessibilityElement element) =>
        element.Subrole == "AXDocumentArticle" || element.Children.Any(ContainsArticle);

    // The first name link of an article, not counting nested articles.
    private static string? ArticleAuthor(AccessibilityElement article)
    {
        // Preorder search that skips nested articles but not the article passed in.
        string? name = null;
        void Visit(AccessibilityElement element)
        {
            if (name != null) return;
            if (element.Subrole == "AXDocumentArticle" && !ReferenceEquals(element, article)) return;
            if (element.Role == "AXLink" && WebProviderSupport.FirstStaticText(element, 5) is { } text)
            {
                // A name link's text loses its degree suffix; a candidate that is empty or reads
                // as a timestamp, such as a "3d" link, is passed over.
                var candidate = StripTrailingDegree(text);
                if (candidate.Length > 0 && !IsTimestampLine(candidate))
                {
                    name = candidate;
                    return;
                }
            }
            foreach (var child in element.Children) Visit(child);
        }
        Visit(article);
        return name;
    }

    private static bool IsCommentChrome(string value, string sender, bool inHeader)
    {
        // Empty text, a lone bullet or middle dot are separators.
        if (value.Length == 0 || SwiftText.CanonicallyEqual(value, "•") || SwiftText.CanonicallyEqual(value, "·")) return true;
        if (SwiftText.CanonicallyEqual(value, sender)) return true;               // author label
        // Anything beginning with a bullet is treated as a degree or tag.
        if (SwiftText.HasPrefix(value, "•")) return true;                         // degree or author tag
        // All-digit text is a count; empty text never reaches this test.
        if (SwiftText.Characters(value).All(SwiftText.IsNumber)) return true;     // counts
        // Outside the header, or with an empty sender, only the rules above apply.
        if (!inHeader || sender.Length == 0) return false;
        // In the header, the author's name with a degree suffix and relative
        // times are chrome too.
        if (SwiftText.HasPrefix(StripTrailingDegree(value), sender)) return true;
        // In the header, lines starting with the sender's name once a degree is stripped, and
        // relative times, are dropped too.
        return IsRelativeTimestamp(value);
    }

    private static bool IsTimestampLine(string value)
    {
        // The text before the first separator, e.g. "1h • Edited".
        string Head(string text) =>
            SwiftText.TrimmingWhitespaces(string.Concat(SwiftText.Characters(text).TakeWhile(character => !IsSeparator(character))));
        // "1h • Edited" gives head "1h", which is a relative time.
        if (IsRelativeTimestamp(Head(value))) return true;
        // A leading parenthesized part is skipped; e.g. "(x) 3d • more" reads the head after ")"
        // as "3d".
        if (SwiftText.HasPrefix(value, "(") && SwiftText.IndexOfCharacter(value, ')') is { } close and >= 0
            && IsRelativeTimestamp(Head(value.Substring(close + 1)))) return true;
        return false;
    }

    private static bool IsSeparator(string character) =>
        SwiftText.CanonicallyEqual(character, "•") || SwiftText.CanonicallyEqual(character, "·");

    // A relative time such as "3d", "12h" or "2 sem.".
    private static bool IsRelativeTimestamp(string value)
    {
        // Trailing separators and whitespace are stripped repeatedly before parsing.
        var trimmed = SwiftText.TrimmingWhitespaces(value);
        while (SwiftText.Last(trimmed) is { } last && (IsSeparator(last) || SwiftText.IsWhitespace(last)))
            trimmed = SwiftText.TrimmingWhitespaces(trimmed.Substring(0, trimmed.Length - last.Length));
        var units = SwiftText.Characters(trimmed);
        // Must start with a digit and have at most three digits, so "1234h" fails.
        if (units.Length == 0 || !SwiftText.IsNumber(units[0])) return false;
        var digits = units.TakeWhile(SwiftText.IsNumber).Count();
        if (digits > 3) return false;
        var unit = SwiftText.TrimmingWhitespaces(string.Concat(units.Skip(digits)));
        // Spanish timestamps end with an abbreviation period.
        if (SwiftText.HasSuffix(unit, ".")) unit = SwiftText.DroppingLast(unit, 1);
        // The unit may hold up to four letters or none at all, so a bare "12" also counts as a
        // relative time.
        return SwiftText.Count(unit) <= 4 && SwiftText.Characters(unit).All(SwiftText.IsLetter);
    }

    private static string? FindUserName(AccessibilityElement window)
    {
        // The logged-in account's button shows a text label and an avatar
        // image labelled with the account's name.
        var root = WebArea(window) ?? window;
        string? found = null;
        void Visit(AccessibilityElement element)
        {
            if (found != null) return;
            if (element.Role is "AXButton" or "AXMenuButton")
            {
                // The first button or menu button, in preorder, whose contents include static text
                // and an image with a non-blank description gives that trimmed description as the
                // account name.
                var contents = ButtonContents(element);
                // Only an account-style button carries text.
                if (contents.Any(child => child.Role == "AXStaticText"))
                {
                    foreach (var child in contents)
                        if (child.Role == "AXImage" && child.Description is { } avatarLabel
                            && SwiftText.TrimmingWhitespacesAndNewlines(avatarLabel) is { Length: > 0 } avatarName)
                        {
                            found = avatarName;
                            return;
                        }
                }
            }
            foreach (var child in element.Children) Visit(child);
        }
        Visit(root);
        return found;
    }

    /// <summary>
    /// A button's contents, looking through unlabelled wrapper groups up to
    /// three levels deep.
    /// </summary>
    private static List<AccessibilityElement> ButtonContents(AccessibilityElement button)
    {
        var contents = new List<AccessibilityElement>();
        void Visit(AccessibilityElement element, int depth)
        {
            foreach (var child in element.Children)
            {
                // Only unlabelled AXGroup elements with no subrole are looked through, down to
                // three levels; deeper groups and labelled ones are returned as contents
                // themselves.
                if (depth < 3 && child.Role == "AXGroup" && child.Subrole == null
                    && string.IsNullOrEmpty(child.Description) && string.IsNullOrEmpty(child.Title))
                    Visit(child, depth + 1);
                else
                    contents.Add(child);
            }
        }
        Visit(button, 0);
        return contents;
    }

    /// <summary>
    /// The sender a banner button names as "&lt;name&gt; &lt;word&gt;" — the
    /// longest such sender wins.
    /// </summary>
    private static string? NavigationUserName(AccessibilityElement window, HashSet<string> senders)
    {
        // Returns null with no candidate senders or no web area to search.
        if (senders.Count == 0 || WebArea(window) is not { } webArea) return null;
        string? found = null;
        void Visit(AccessibilityElement element, bool inBanner)
        {
            // Only childless buttons inside a banner landmark are read; the banner flag passes
            // down to every descendant.
            if (inBanner && element.Role == "AXButton" && element.Children.Count == 0)
            {
                // The label is the first non-empty of the collapsed title and description.
                var label = new[] { element.Title, element.Description }.OfType<string>()
                    .Select(WebProviderSupport.CollapsingWhitespace)
                    .FirstOrDefault(text => text.Length > 0) ?? "";
                foreach (var sender in senders)
                {
                    // The label must be a sender, a space and exactly one more word; e.g. with
                    // senders "Sam" and "Sam Lee", "Sam Lee menu" leaves "Lee menu" for "Sam" and
                    // "menu" for "Sam Lee", so "Sam Lee" is chosen.
                    if (!SwiftText.HasPrefix(label, sender + " ")) continue;
                    // A sender must be strictly longer than the current choice, so across all
                    // banner buttons the longest match wins.
                    if (SwiftText.Count(sender) <= (found == null ? 0 : SwiftText.Count(found))) continue;
                    var rest = SwiftText.DroppingFirst(label, SwiftText.Count(sender) + 1);
                    if (rest.Length > 0 && SwiftText.IndexOfCharacter(rest, ' ') < 0) found = sender;
                }
                return;
            }
            foreach (var child in element.Children)
                Visit(child, inBanner || element.Subrole == "AXLandmarkBanner");
        }
        Visit(webArea, false);
        return found;
    }

    /// <summary>
    /// Preorder search that includes root itself; the first web area found is returned.
    /// </summary>
    private static AccessibilityElement? WebArea(AccessibilityElement root)
    {
        if (root.Role == "AXWebArea") return root;
        foreach (var child in root.Children)
            if (WebArea(child) is { } found) return found;
        return null;
    }

    /// <summary>
    /// U+00A0, replaced with a plain space before names are compared.
    /// </summary>
    private static readonly string NoBreakSpace = ((char)0x00A0).ToString();

    /// <summary>
    /// Matches, at the end, whitespace, an optional bullet or middle dot, a digit 1 to 3, an
    /// optional ordinal suffix and an optional plus; "Sam Lee • 2nd" becomes "Sam Lee", while a
    /// bare "3rd+" with no space before it is left alone.
    /// </summary>
    private const string DegreePattern = "\\s+[•·]?\\s*[1-3](?:st|nd|rd|th)?\\+?$";

    /// <summary>
    /// The author's name from a name link, trimmed to the leading words the
    /// avatar's label reproduces.
    /// </summary>
    private static string AuthorName(string actorText, string? avatarLabel)
    {
        // Without an avatar label the degree-stripped link text is the name.
        var actor = StripTrailingDegree(actorText);
        if (string.IsNullOrEmpty(avatarLabel)) return actor;
        var label = NormalizeForMatch(avatarLabel!);
        var prefix = "";
        var reproduced = "";
        // Words are added while the normalized label contains the normalized run; e.g. text "Sam
        // Lee, PhD" with label "Sam Lee" keeps "Sam Lee," since commas normalize away, and stops
        // at "PhD".
        foreach (var word in SwiftText.SplitWhere(actor, (string character) => SwiftText.IsWhitespace(character)))
        {
            var candidate = reproduced.Length == 0 ? word : $"{reproduced} {word}";
            if (!SwiftText.ContainsCharacters(label, NormalizeForMatch(candidate))) break;
            prefix = candidate;
            reproduced = candidate;
        }
        // Trailing commas, separators and whitespace are trimmed, turning "Sam Lee," into "Sam
        // Lee"; an empty result falls back to the full text.
        while (SwiftText.Last(prefix) is { } last && (SwiftText.CanonicallyEqual(last, ",") || IsSeparator(last) || SwiftText.IsWhitespace(last)))
            prefix = prefix.Substring(0, prefix.Length - last.Length);
        return prefix.Length > 0 ? prefix : actor;
    }

    /// <summary>
    /// No-break spaces become spaces, apostrophes, commas and periods are removed, whitespace runs
    /// collapse, then the result is trimmed and lowercased; "Sam  Lee's" becomes "sam lees".
    /// </summary>
    private static string NormalizeForMatch(string value) =>
        SwiftText.Lowercased(SwiftText.TrimmingWhitespaces(IcuRegex.Replace(
            IcuRegex.Replace(value.Replace(NoBreakSpace, " "), MatchPunctuationPattern, ""),
            "\\s+", " ")));

    /// <summary>
    /// Returns the element's own label when it is a labelled image, otherwise the first labelled
    /// image found in preorder below it.
    /// </summary>
    private static string? AvatarImageLabel(AccessibilityElement element)
    {
        if (element.Role == "AXImage" && element.Description is { Length: > 0 } label) return label;
        foreach (var child in element.Children)
            if (AvatarImageLabel(child) is { } found) return found;
        return null;
    }

    /// <summary>Drops a trailing connection degree ("• 2nd", "3rd+").</summary>
    private static string StripTrailingDegree(string name) =>
        IcuRegex.FirstMatch(name, DegreePattern) is { } match
            ? SwiftText.TrimmingWhitespaces(name.Substring(0, match.Index))
            : SwiftText.TrimmingWhitespaces(name);

    /// <summary>
    /// Straight and curly apostrophes, commas and periods, removed by NormalizeForMatch.
    /// </summary>
    private static readonly string MatchPunctuationPattern = "[',.’]";

    /// <summary>
    /// Divides the field's pixel bounds by its pixels-per-point scale, treating a zero or negative
    /// scale as 1; at scale 2, bounds (200, 100, 400, 60) become (100, 50, 200, 30).
    /// </summary>
    private static ElementFrame InPoints(TextSnapshot field)
    {
        var scale = field.PixelsPerPoint > 0 ? field.PixelsPerPoint : 1;
        var bounds = field.FieldBounds;
        return new(bounds.X / scale, bounds.Y / scale, bounds.Width / scale, bounds.Height / scale);
    }
}
