using System;
using System.Collections.Generic;
using System.Linq;
using QuareLia.Windows.Accessibility;
using QuareLia.Windows.LLM;

namespace QuareLia.Windows.Context;

/// <summary>Product Hunt: the product page's maker comment and the signed-in user's reply draft.
///
/// The focused element is a comment composer inside the page's
/// <c>comments</c> section. On a product page the context is the product
/// (name, then the listing's own description or its tagline) as the opener,
/// then the maker's comment (the first comment carrying the product's name
/// on its company trigger or the "Maker" badge), then the comment being
/// replied to. On a forum thread (no product headings) the context is the
/// thread's question, then the comment being replied to. Only a single
/// maker comment is read, never a commenter list from the page. The
/// provider is selected by host (<c>producthunt.com</c>).</summary>
internal sealed class ProductHuntContextProvider : IAppContextProvider
{
    public bool Supports(AppIdentity application, AccessibilityFieldSignals signals) => false;

    const int MakerCommentChars = 650;
    const int TargetCommentChars = 650;
    const int ProductDescriptionChars = 300;
    const int DescriptionSiblingsSearched = 3;
    const int MinProductDescriptionChars = 40;
    const int ForumQuestionChars = 900;
    const string MakerBadgeCaption = "Maker";

    public IReadOnlySet<string> SupportedHosts { get; } = new HashSet<string>(
        new[] { "producthunt.com" },
        StringComparer.Ordinal);

    // Product Hunt ships no behavior overrides.
    public AppBehaviorOverrides BehaviorOverrides { get; } = new(
        null, null, null, null, null, null, null, null, null, null);

    public WindowsHostOverrides HostOverrides { get; } = new(
        null,
        null,
        new ApplyOverrides(
            null, null, null, null, null, null, null, true, null, null,
            null, null, null, null, true, null, null, null, null, null),
        null);

    public bool SelfSufficientColumnExtraction => true;

    public string ExtractContext(ProviderRead read) => read.Tree switch
    {
        { Root: { } window, Focused: { } focused } => ExtractContext(window, focused),
        _ => "",
    };

    internal static string ExtractContext(AccessibilityElement window, AccessibilityElement focused)
    {
        var comments = CommentsSection(focused);
        if (comments is null) return "";

        var region = ProductRegion(focused, window);
        // The forum layout is chosen only when the region has no direct headings and both a thread
        // block and a question turn are found. In every other case the product path runs, and its
        // product turn may then be null.
        if (region is not null
            && !ProductHeadings(region).Any()
            && ForumThreadBlock(region, comments) is { } forumThreadBlock
            && ForumQuestionTurn(forumThreadBlock) is { } forumQuestionTurn)
        {
            var parts = new List<ContextGrammar.Turn> { forumQuestionTurn };
            // In a forum thread only the question and the comment being replied to are read. No
            // maker comment is looked up.
            if (EnclosingComment(focused) is { } forumComment
                && CommentTurn(forumComment, TargetCommentChars) is { } forumCommentTurn)
            {
                parts.Add(forumCommentTurn);
            }

            // The user's name may be null. Rendering then proceeds without it.
            return ContextGrammar.Render(parts, FindUserName(window));
        }

        var productTurn = ProductTurn(region);
        var parts2 = new List<ContextGrammar.Turn>();
        if (productTurn is not null) parts2.Add(productTurn);

        // A null product name still lets the "Maker" badge identify the maker comment.
        var makerComment = FirstMakerComment(comments, productTurn?.Sender);
        // When the user is replying to the maker comment itself, it is skipped here so the same
        // comment is not rendered twice. The reply target below adds it.
        if (makerComment is not null && !ReferenceEquals(EnclosingComment(focused), makerComment)
            && CommentTurn(makerComment, MakerCommentChars) is { } makerCommentTurn)
        {
            parts2.Add(makerCommentTurn);
        }

        if (EnclosingComment(focused) is { } comment
            && CommentTurn(comment, TargetCommentChars) is { } commentTurn)
        {
            parts2.Add(commentTurn);
        }

        return ContextGrammar.Render(parts2, FindUserName(window));
    }

    // ---- Follow-up signals -----------------------------------------------

    /// <summary>A public comment is never a group chat: false on this
    /// provider's comment composers, null everywhere else.</summary>
    public bool? IsGroupChat(ProviderRead read) =>
        (read.Tree?.Focused is { } focused && IsCommentComposer(focused)) ? false : null;

    /// <summary>The public comment surface: a reply inside a comment, or a
    /// new top-level comment. <c>null</c> except on this provider's own
    /// comment composers.</summary>
    public PublicCommentSurface? PublicComment(ProviderRead read) =>
        read.Tree?.Focused is { } focused && IsCommentComposer(focused)
            ? (IsComposingReply(focused) ? PublicCommentSurface.Reply : PublicCommentSurface.Post)
            : null;

    // ---- Draft gates -----------------------------------------------------

    /// <summary>True when the focused comment composer sits inside a comment
    /// envelope, i.e. the draft is a reply to that comment.</summary>
    public bool IsComposingReply(ProviderRead read) =>
        read.Tree?.Focused is { } focused && IsComposingReply(focused);

    static bool IsComposingReply(AccessibilityElement focused) =>
        IsCommentComposer(focused) && EnclosingComment(focused) is not null;

    public bool DraftIsAutoMention(string draft, ProviderRead read) =>
        read.Tree?.Focused is { } focused && DraftIsAutoMention(draft, focused);

    internal static bool DraftIsAutoMention(string draft, AccessibilityElement focused)
    {
        // A draft is an auto-mention only when the composer holds pills and the draft begins with
        // them.
        if (AutoMentionPrefix(draft, focused) is null) return false;

        // The draft counts as nothing but the auto-inserted mentions when, once NBSPs become
        // spaces and surrounding whitespace is trimmed, it equals the pill prefix.
        var text = SwiftText.TrimmingWhitespaces(NormalizeMention(draft));
        return SwiftText.CanonicallyEqual(text, AutoMentionPrefix(draft, focused)!);
    }

    /// <summary>The draft's leading run of the composer's mention pills
    /// (spaces between them allowed), or null when the composer holds no
    /// pill or the draft doesn't begin with them.</summary>
    public string? AutoMentionPrefix(string draft, ProviderRead read) =>
        read.Tree?.Focused is { } focused ? AutoMentionPrefix(draft, focused) : null;

    internal static string? AutoMentionPrefix(string draft, AccessibilityElement focused)
    {
        var pills = ComposerMentionPills(focused);
        if (pills.Count == 0) return null;

        var characters = SwiftText.Characters(NormalizeMention(draft));
        var index = 0;
        foreach (var pill in pills)
        {
            // Spaces between pills are skipped, so "@Ann @Bo" matches the pills "@Ann" and "@Bo".
            while (index < characters.Length && characters[index] == " ")
                index++;

            // Every pill must match in composer order. One pill that is absent or out of order
            // makes the whole prefix null.
            if (!SwiftText.HasPrefix(
                string.Concat(characters.Skip(index)),
                pill))
            {
                return null;
            }

            // The index advances by character count, the same unit used to index characters, so a
            // pill with multi-unit characters stays aligned.
            index += SwiftText.Count(pill);
        }

        // After the last pill the draft must end or continue with a space. A pill "@Ann" therefore
        // never matches the start of "@Annabel".
        if (index != characters.Length && characters[index] != " ") return null;

        return string.Concat(characters.Take(index));
    }

    static List<string> ComposerMentionPills(AccessibilityElement focused)
    {
        var pills = new List<string>();

        void Collect(AccessibilityElement element, int depth)
        {
            // A mention pill is taken whole and its subtree is not searched, so the name inside it
            // is never counted twice.
            if (element.Role == "AXLink" && MentionText(element) is { } pill)
            {
                pills.Add(pill);
                return;
            }

            // Only six levels below the composer are searched for pills.
            if (depth >= 6) return;
            foreach (var child in element.Children) Collect(child, depth + 1);
        }

        // Pills are collected only in a comment composer, so other fields always yield no pills.
        if (!IsCommentComposer(focused)) return pills;

        Collect(focused, 0);
        return pills;
    }

    /// <summary>An inserted mention pill: the element's description or title
    /// when it reads "@Name" with no whitespace after the "@".</summary>
    static string? MentionText(AccessibilityElement element)
    {
        foreach (var candidate in new[] { element.Description, element.Title })
        {
            if (candidate is null) continue;
            var text = SwiftText.TrimmingWhitespacesAndNewlines(candidate);
            // A lone "@" is rejected by requiring more than one character.
            if (SwiftText.Count(text) <= 1 || !SwiftText.HasPrefix(text, "@")) continue;
            // A candidate with whitespace after the "@", such as "@Ann Lee", is rejected. Only
            // single-token pills count.
            if (SwiftText.Characters(SwiftText.DroppingFirst(text, 1)).Any(SwiftText.IsWhitespace)) continue;

            return text;
        }

        return null;
    }

    /// <summary>The editor's NBSPs normalized to spaces, then the leading
    /// spaces dropped; the shared canonical comparison decides the rest.</summary>
    static string NormalizeMention(string text) =>
        SwiftText.ReplacingOccurrences(text, NoBreakSpace, " ").TrimStart(' ');

    // ---- Helpers ---------------------------------------------------------

    static bool IsCommentComposer(AccessibilityElement focused) =>
        IsEditor(focused) && CommentsSection(focused) is not null;

    /// <summary>A text area, or a text field with children (a rich editor).</summary>
    static bool IsEditor(AccessibilityElement focused) =>
        focused.Role == "AXTextArea"
            || (focused.Role == "AXTextField" && focused.Children.Count > 0);

    /// <summary>The composer's own section: the nearest ancestor whose DOM id
    /// is <c>comments</c>.</summary>
    static AccessibilityElement? CommentsSection(AccessibilityElement focused) =>
        WebProviderSupport.NearestAncestor(focused, maxHops: 60,
            matches: element => element.DomIdentifier == "comments");

    /// <summary>The <c>comment-*</c> envelope that contains the focused
    /// box — nearest first, so an outer comment never stands in for the
    /// one being replied to.</summary>
    static AccessibilityElement? EnclosingComment(AccessibilityElement focused) =>
        WebProviderSupport.NearestAncestor(focused, maxHops: 40, IsCommentContainer);

    /// <summary>
    /// The id must be "comment-" followed only by digits. "comment-42" matches;
    /// "comment-42-author-trigger" and a bare "comment-" do not.
    /// </summary>
    static bool IsCommentContainer(AccessibilityElement element) =>
        element.DomIdentifier is { } id
        && SwiftText.HasPrefix(id, "comment-")
        && SwiftText.DroppingFirst(id, "comment-".Length) is { Length: > 0 } suffix
        && SwiftText.Characters(suffix).All(SwiftText.IsNumber);

    /// <summary>The page's product section: the enclosing main landmark, or
    /// the window when none.</summary>
    static AccessibilityElement ProductRegion(
        AccessibilityElement focused,
        AccessibilityElement window) =>
        WebProviderSupport.NearestAncestor(focused, maxHops: 60,
            matches: element => element.Subrole == "AXLandmarkMain") ?? window;

    /// <summary>The product lead-in: the product's name (first heading), then
    /// the listing's own description, or the tagline (second heading) when
    /// no description is found.</summary>
    static ContextGrammar.Turn? ProductTurn(AccessibilityElement region)
    {
        var headings = ProductHeadings(region);
        // Without a first heading there is no product name, and the product turn is dropped
        // entirely.
        if (headings.Count == 0 || headings[0].Length == 0) return null;

        var name = headings[0];
        // A page with only one heading has an empty tagline, which gives an empty body when no
        // description is found either.
        var tagline = headings.Count > 1 ? headings[1] : "";

        var description = ProductDescription(region);
        // A found description wins over the tagline. The tagline is used only when no sibling
        // qualified.
        var body = description.Length == 0 ? tagline : description;

        return new ContextGrammar.Turn(
            name, Condensed(name, body, ProductDescriptionChars));
    }

    /// <summary>The region's direct heading texts in page order (empty on
    /// non-product regions).</summary>
    static List<string> ProductHeadings(AccessibilityElement region)
    {
        return region.Children
            .Where(child => child.Role == "AXHeading")
            .Select(HeadingText)
            .Where(text => text.Length > 0)
            .ToList();
    }

    /// <summary>The listing's own description: walk the group siblings just
    /// above the first list child nearest-first and take the first whose
    /// prose clears the substance floor. Empty when no sibling qualifies.</summary>
    static string ProductDescription(AccessibilityElement region)
    {
        var children = region.Children;

        // The one-line header is the first list child.
        int? headerIndex = null;
        for (var i = 0; i < children.Count; i++)
        {
            if (children[i].Role == "AXList")
            {
                headerIndex = i;
                break;
            }
        }

        // A null or zero index means there is no list child, or nothing above it, so there is no
        // description.
        if (headerIndex is not > 0) return "";

        // Only the three siblings directly above the header are tried. With the header at index 5,
        // indices 4, 3 and 2 are searched, nearest first.
        int searchFloor = Math.Max(0, headerIndex.Value - DescriptionSiblingsSearched);

        for (int i = headerIndex.Value - 1; i >= searchFloor; i--)
        {
            var sibling = children[i];
            // Only group siblings can carry the description. Other roles in the window are passed
            // over but still use up the search range.
            if (sibling.Role != "AXGroup") continue;

            var text = WebProviderSupport.CollapsingWhitespace(ProseText(sibling), true);
            // Prose under 40 characters is treated as not being a description, and the next
            // sibling up is tried.
            if (SwiftText.Count(text) >= MinProductDescriptionChars) return text;
        }

        return "";
    }

    /// <summary>The sibling's own prose in document order: link and button
    /// subtrees contribute nothing.</summary>
    static string ProseText(AccessibilityElement element, int depth = 0)
    {
        switch (element.Role)
        {
            // Link and button text is left out of the description, so labels inside a group do not
            // pad it past the floor.
            case "AXLink" or "AXButton":
                return "";
            case "AXStaticText":
                return element.Value ?? "";
        }

        // Text deeper than eight levels below the sibling is ignored.
        if (depth >= 8) return "";
        return string.Join(" ", element.Children
            .Select(child => ProseText(child, depth + 1))
            .Where(text => text.Length > 0));
    }

    /// <summary>
    /// A heading's title is preferred. Its first static text within three levels is the fallback.
    /// </summary>
    static string HeadingText(AccessibilityElement element) =>
        WebProviderSupport.CollapsingWhitespace(element.Title ?? "") is { Length: > 0 } titled
            ? titled
            : WebProviderSupport.CollapsingWhitespace(
                WebProviderSupport.FirstStaticText(element, maxDepth: 3) ?? "");

    static AccessibilityElement? ForumThreadBlock(
        AccessibilityElement region,
        AccessibilityElement comments)
    {
        // The thread block must come before the comments section in the region. If comments are
        // the first child, or are not found within 20 levels of a child, there is no forum thread.
        if (RegionChildIndex(comments, region) is not { } commentsIndex
            || commentsIndex <= 0)
        {
            return null;
        }

        // The nearest group above the comments that has a direct heading child is taken as the
        // thread block.
        return region.Children
            .Take(commentsIndex)
            .LastOrDefault(child =>
                child.Role == "AXGroup"
                && child.Children.Any(grandchild => grandchild.Role == "AXHeading"));
    }

    static int? RegionChildIndex(AccessibilityElement comments, AccessibilityElement region)
    {
        var children = region.Children;
        for (var index = 0; index < children.Count; index++)
        {
            var child = children[index];
            if (!ReferenceEquals(child, comments)
                && !WebProviderSupport.ContainsDescendant(
                    child,
                    maxDepth: 20,
                    matches: element => ReferenceEquals(element, comments)))
            {
                continue;
            }

            return index;
        }

        return null;
    }

    static ContextGrammar.Turn? ForumQuestionTurn(AccessibilityElement block)
    {
        var headingIndex = -1;
        for (var i = 0; i < block.Children.Count; i++)
        {
            if (block.Children[i].Role != "AXHeading") continue;
            headingIndex = i;
            break;
        }

        // A block with no direct heading yields no question turn, so the product path is used
        // instead.
        if (headingIndex < 0) return null;

        var heading = HeadingText(block.Children[headingIndex]);
        var body = ForumThreadBody(block, headingIndex);
        // The heading and the body are joined with a space, and an empty side is left out.
        var text = string.Join(" ", new[] { heading, body }.Where(part => part.Length > 0));
        if (text.Length == 0) return null;

        var author = ForumThreadAuthor(block, headingIndex);
        // A question with no identifiable author yields no turn, because every turn needs a
        // sender.
        if (author.Length == 0) return null;

        return new ContextGrammar.Turn(
            author,
            Condensed(author, text, ForumQuestionChars));
    }

    static string ForumThreadBody(AccessibilityElement block, int headingIndex)
    {
        // The body starts after the timestamp group when one follows the heading. Otherwise it
        // starts right after the heading.
        var start = headingIndex + 1;
        for (var index = start; index < block.Children.Count; index++)
        {
            if (block.Children[index].Subrole != "AXTimeGroup") continue;
            start = index + 1;
            break;
        }

        // Groups that contain a button within eight levels are left out of the body, along with
        // any further time groups.
        return string.Join(
            " ",
            block.Children
                .Skip(start)
                .Where(child =>
                    child.Role == "AXGroup"
                    && child.Subrole != "AXTimeGroup"
                    && !WebProviderSupport.ContainsDescendant(
                        child,
                        maxDepth: 8,
                        matches: element => element.Role == "AXButton"))
                .Select(child => NormalizedBody(CollectText(child)))
                .Where(text => text.Length > 0));
    }

    static string ForumThreadAuthor(AccessibilityElement block, int headingIndex)
    {
        foreach (var child in block.Children.Take(headingIndex))
        {
            // The first author candidate is an image-only pop-up before the heading, named by its
            // description.
            if (!IsPopUp(child)
                || WebProviderSupport.FirstStaticText(child, maxDepth: 3) is not null
                || !WebProviderSupport.ContainsDescendant(
                    child,
                    maxDepth: 3,
                    matches: element => element.Role == "AXImage"))
            {
                continue;
            }

            var label = WebProviderSupport.CollapsingWhitespace(child.Description ?? "");
            if (label.Length > 0) return label;
        }

        // The fallback author is any pop-up after the heading, named by its title.
        foreach (var child in block.Children.Skip(headingIndex + 1))
        {
            if (!IsPopUp(child)) continue;

            var title = WebProviderSupport.CollapsingWhitespace(child.Title ?? "");
            if (title.Length > 0) return title;
        }

        return "";
    }

    /// <summary>The first comment in the thread attributed to the maker.</summary>
    static AccessibilityElement? FirstMakerComment(
        AccessibilityElement comments,
        string? productName) =>
        FirstDescendant(comments, MinProductDescriptionChars, element =>
            IsCommentContainer(element) && IsMakerComment(element, productName));

    /// <summary>A comment attributed to the maker when its company trigger
    /// carries the product's name or it carries the "Maker" badge.</summary>
    static bool IsMakerComment(AccessibilityElement comment, string? productName)
    {
        // Both maker checks depend on the comment's DOM id, so a comment without one is never a
        // maker comment.
        if (comment.DomIdentifier is not { } identifier) return false;

        // a) the company-trigger name — equal to the product heading ignoring
        // case and diacritics (empty never matches).
        if (!string.IsNullOrEmpty(productName))
        {
            foreach (var child in comment.Children)
            {
                // The company trigger is found by the comment's own id plus "-company-trigger",
                // and it is matched only among direct children.
                if (child.DomIdentifier != identifier + "-company-trigger") continue;

                var name = WebProviderSupport.CollapsingWhitespace(
                    WebProviderSupport.FirstStaticText(child, maxDepth: 4) ?? "");
                // Case and diacritics are ignored when comparing, so "Cafe" matches "Café".
                if (name.Length > 0 && SwiftText.ComparesSameIgnoringCaseAndDiacritics(name, productName))
                {
                    return true;
                }
            }
        }

        // b) the "Maker" badge: a direct static-text child reading exactly
        // the badge caption.
        foreach (var child in comment.Children)
        {
            if (child.Role != "AXStaticText") continue;

            var caption = WebProviderSupport.CollapsingWhitespace(child.Value ?? "");
            // Only a direct static-text child whose whole caption equals "Maker" counts as the
            // badge.
            if (SwiftText.CanonicallyEqual(caption, MakerBadgeCaption))
            {
                return true;
            }
        }

        return false;
    }

    // ---- Comment reading -------------------------------------------------

    static ContextGrammar.Turn? CommentTurn(AccessibilityElement comment, int maximum)
    {
        var author = CommentAuthor(comment);
        var body = CommentBodyText(comment);
        // A comment missing either its author or its body gives no turn rather than a half-filled
        // one.
        if (body.Length == 0 || author.Length == 0) return null;

        return new ContextGrammar.Turn(author, Condensed(author, body, maximum));
    }

    /// <summary>The comment's author, tried in order: the author trigger's
    /// title, then its first visible text, then the avatar trigger's
    /// description. Empty when none names anyone.</summary>
    static string CommentAuthor(AccessibilityElement comment)
    {
        // Trigger ids are derived from the comment's id, so without one no author can be found.
        if (comment.DomIdentifier is not { } identifier) return "";

        foreach (var child in comment.Children)
        {
            // Within the author trigger, the title is tried before the first visible text.
            if (child.DomIdentifier != identifier + "-author-trigger") continue;

            var name = WebProviderSupport.CollapsingWhitespace(child.Title ?? "");
            if (name.Length > 0) return name;

            var visible = WebProviderSupport.CollapsingWhitespace(
                WebProviderSupport.FirstStaticText(child, maxDepth: 4) ?? "");
            if (visible.Length > 0) return visible;
        }

        // The avatar trigger's description is only the last fallback.
        foreach (var child in comment.Children)
        {
            if (child.DomIdentifier != identifier + "-avatar-trigger") continue;

            var image = WebProviderSupport.CollapsingWhitespace(child.Description ?? "");
            if (image.Length > 0) return image;
        }

        return "";
    }

    static string CommentBodyText(AccessibilityElement comment)
    {
        var children = comment.Children;
        var bodyEnd = children.Count;
        // The body lies before the first direct button child. When there is no button, every child
        // is considered.
        for (var i = 0; i < children.Count; i++)
        {
            if (children[i].Role != "AXButton") continue;
            bodyEnd = i;
            break;
        }

        // The body is the last id-less group before that point. Children with ids are triggers,
        // not the text.
        var body = children.Take(bodyEnd).LastOrDefault(child =>
            child.Role == "AXGroup" && string.IsNullOrEmpty(child.DomIdentifier));

        return body is null ? "" : NormalizedBody(CollectText(body));
    }

    /// <summary>Zero-width spaces dropped and whitespace collapsed to one
    /// trimmed line, so a body stays a single line of its turn.</summary>
    static string NormalizedBody(string text) =>
        WebProviderSupport.CollapsingWhitespace(
            SwiftText.ReplacingOccurrences(text, ZeroWidthSpace, ""), true);

    static string CollectText(AccessibilityElement element, int depth = 0)
    {
        // A mention pill reads as its "@Name".
        if (MentionText(element) is { } mention) return mention;

        // List markers are kept so bullets and numbers stay in the text.
        if (element.Role is "AXStaticText" or "AXListMarker")
            return element.Value ?? "";

        // A pop-up without visible text reads as its title.
        if (IsPopUp(element) && WebProviderSupport.FirstStaticText(element, maxDepth: 3) is null)
        {
            var label = WebProviderSupport.CollapsingWhitespace(element.Title ?? "");
            if (label.Length > 0) return label;
        }

        // Anything deeper than twelve levels contributes no text.
        if (depth >= 12) return "";
        return string.Join(" ", element.Children
            .Select(child => CollectText(child, depth + 1))
            .Where(text => text.Length > 0));
    }

    // ---- Render ----------------------------------------------------------

    /// <summary>The body truncated as its rendered turn line would be, with
    /// the sender prefix cut off again; the body unchanged when the line
    /// carries no separator.</summary>
    static string Condensed(string sender, string body, int maximum)
    {
        // The budget covers the whole rendered line, so the sender and one separator character are
        // added back before truncating. For a 3-character sender and a maximum of 650, the line
        // may reach 654 characters. Everything after the first '|' is then taken as the condensed
        // body.
        var text = SuggestionEngine.TruncateTurn(ContextGrammar.Line(sender, body), SwiftText.Count(sender) + 1 + maximum);
        var bar = SwiftText.IndexOfCharacter(text, '|');
        return bar >= 0 ? text[(bar + 1)..] : body;
    }

    /// <summary>The signed-in user's name from the account menu in the page
    /// banner (an image-only pop-up holding a link): the link's description,
    /// else the menu's title. Null when neither names anyone.</summary>
    static string? FindUserName(AccessibilityElement window)
    {
        // When there is no banner landmark, the whole window is searched for the account menu.
        var landmark = FirstDescendant(window, 20, element => element.Subrole == "AXLandmarkBanner")
            ?? window;
        var menu = FirstDescendant(landmark, 12, IsAccountMenu);
        if (menu is null) return null;

        // The link's description is preferred. The menu's own title is the fallback.
        var link = FirstDescendant(menu, 4, element => element.Role == "AXLink");
        foreach (var candidate in new[] { link?.Description, menu.Title })
        {
            var name = WebProviderSupport.CollapsingWhitespace(candidate ?? "");
            if (name.Length > 0) return name;
        }

        // No link name and no popup name: no name this stage.
        return null;
    }

    static bool IsAccountMenu(AccessibilityElement element)
    {
        if (!IsPopUp(element)) return false;

        var link = FirstDescendant(element, 3, node => node.Role == "AXLink");
        if (link is null) return false;
        // An account menu is a pop-up whose first link shows an image and no static text within
        // three levels.
        return WebProviderSupport.ContainsDescendant(link, 3, node => node.Role == "AXImage")
            && WebProviderSupport.FirstStaticText(link, maxDepth: 3) is null;
    }

    static bool IsPopUp(AccessibilityElement element) =>
        element.Role is "AXPopUpButton" or "AXMenuButton";

    static AccessibilityElement? FirstDescendant(
        AccessibilityElement element,
        int maxDepth,
        Func<AccessibilityElement, bool> matches)
    {
        // The element itself is tested first. A depth of 0 checks only the element, and a depth of
        // 1 also checks its children.
        if (matches(element)) return element;
        if (maxDepth <= 0) return null;

        foreach (var child in element.Children)
            if (FirstDescendant(child, maxDepth - 1, matches) is { } match)
                return match;

        return null;
    }

    // Editor whitespace normalized away before comparing and reading.
    static readonly string NoBreakSpace = '\u00A0'.ToString();
    static readonly string ZeroWidthSpace = '\u200B'.ToString();
}
