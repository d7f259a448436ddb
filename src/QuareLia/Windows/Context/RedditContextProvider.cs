using QuareLia.Windows.Accessibility;
using QuareLia.Windows.LLM;
using QuareLia.Windows.Memory;

namespace QuareLia.Windows.Context;

/// <summary>
/// Reads Reddit, which has two unrelated surfaces behind the one host.
///
/// Chat is a landmark main holding one described group per message, each carrying a time
/// marker and, at the start of a run, the sender's link. The room header names the
/// counterparty and holds the member avatars that tell a direct message from a group.
///
/// A post reads as its title heading and the body text after it inside the landmark main. A
/// comment is read only when the composer sits inside a comment article: the article's author
/// link first and its text after the timestamp, with buttons, counts and timestamps dropped.
/// </summary>
internal sealed class RedditContextProvider : IAppContextProvider
{
    public IReadOnlySet<string> SupportedHosts { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "reddit.com",
    };

    public AppBehaviorOverrides? BehaviorOverrides { get; } = new(
        Selection: new SelectionOverrides(AllowShortTokens: false));

    public WindowsHostOverrides? HostOverrides { get; } = new(
        Apply: new ApplyOverrides(OmitEndOffset: true));

    public bool EmptyObjectReplacementIsChrome => true;

    public bool SelfSufficientColumnExtraction => true;

    public bool Supports(AppIdentity application, AccessibilityFieldSignals signals) => false;

    public string ExtractContext(ProviderRead read) => read.Tree is { Root: { } root, Focused: { } focused }
        ? ExtractContext(root, focused) : "";

    private static string ExtractContext(AccessibilityElement window, AccessibilityElement focused)
    {
        if (ChatMain(focused) is { } main)
        {
            var turns = ChatTurns(main);
            return ContextGrammar.Render(turns, ChatUserName(main, turns, window));
        }

        if (PostTurn(PostRegion(focused, window)) is not { } post) return "";
        var turns2 = new List<ContextGrammar.Turn> { post };
        if (EnclosingCommentArticle(focused) is { } article && CommentTurn(article) is { } comment)
            turns2.Add(comment);
        return ContextGrammar.Render(turns2, FindUserName(window));
    }

    /// <summary>
    /// The room's own size. Absent when the tree cannot establish the room.
    /// </summary>
    public bool? IsGroupChat(ProviderRead read)
    {
        if (read.Tree is not { Root: { } root, Focused: { } focused }) return null;
        if (ChatMain(focused) is { } main)
        {
            if (RoomIsGroup(main) is { } group) return group;
            var turns = ChatTurns(main);
            // With no member avatars, the room reads as one-to-one only when the user can be named
            // among its senders; otherwise its size stays unknown.
            return ChatUserName(main, turns, root) is null ? null : (bool?)false;
        }
        // Outside chat, a post composer means a public thread rather than a room, so false; any
        // other focus gives null.
        return ComposesOnAPost(focused, root) ? false : null;
    }

    /// <summary>
    /// The counterparty's name from the room header, named only when the header's first label is
    /// that name and an avatar sits beside it.
    /// </summary>
    public string? MemoryChatName(ProviderRead read)
    {
        if (read.Tree?.Focused is not { } focused) return null;
        if (ChatMain(focused) is not { } main) return null;
        if (RoomHeader(main) is not { } header) return null;
        if (ChatCounterparty(main) is not { } shown) return null;
        var avatars = new List<ElementFrame>();
        (string, ElementFrame)? label = null;

        void Collect(AccessibilityElement element)
        {
            if (IsControl(element)) return;
            if (element.Role == "AXImage" && element.Frame is { } frame
                && IsAvatarSide(frame.Width) && IsAvatarSide(frame.Height))
            {
                avatars.Add(frame);
            }
            if (element.Role == "AXStaticText" && !label.HasValue && element.Frame is { } textFrame)
            {
                var text = Collapse(element.Value ?? "");
                if (text.Length > 0) label = (text, textFrame);
            }
            foreach (var child in element.Children) Collect(child);
        }

        Collect(header);
        // The counterparty is named only when the header's first non-empty label is exactly that
        // name and some avatar-sized image sits beside that label.
        if (!label.HasValue || label.Value.Item1 != shown
            || !avatars.Any(a => XContextProvider.Beside(a, label.Value.Item2)))
            return null;
        return shown;
    }

    public ChatKind? MemoryChatKind(ProviderRead read) =>
        read.Tree?.Focused is { } focused && ChatMain(focused) is { } main && RoomIsGroup(main) is { } group
            ? group ? ChatKind.Group : ChatKind.OneToOne : null;

    /// <summary>
    /// Where a comment's text will be sent, or null when focus is on no post composer. A
    /// composer inside a comment article answers that comment; any other answers the post.
    /// </summary>
    public PublicCommentSurface? PublicComment(ProviderRead read)
    {
        if (read.Tree is not { Root: { } root, Focused: { } focused }) return null;
        if (!ComposesOnAPost(focused, root)) return null;
        return EnclosingCommentArticle(focused) is null ? PublicCommentSurface.Post : PublicCommentSurface.Reply;
    }

    /// <summary>
    /// True when focus sits inside a comment article, the shape <see cref="CommentTurn"/> reads.
    /// </summary>
    public bool IsComposingReply(ProviderRead read) =>
        read.Tree?.Focused is { } focused && EnclosingCommentArticle(focused) is not null;

    /// <summary>
    /// The signed-in handle from the account button. In a chat room without a post title the
    /// handle is not named.
    /// </summary>
    public string? SignedInHandle(ProviderRead read)
    {
        if (read.Tree is not { Root: { } root, Focused: { } focused }) return null;
        // In a chat room without a post title, no handle is given even when the account button
        // shows one.
        return ChatMain(focused) is not null && PostTitleHeading(root) is null ? null : FindUserName(root);
    }

    /// <summary>
    /// Focus is outside a chat room and its region holds a post title.
    /// </summary>
    private static bool ComposesOnAPost(AccessibilityElement focused, AccessibilityElement window) =>
        ChatMain(focused) is null && PostTitleHeading(PostRegion(focused, window)) is not null;

    /// <summary>
    /// The nearest landmark main enclosing focus, else the whole window.
    /// </summary>
    private static AccessibilityElement PostRegion(AccessibilityElement focused, AccessibilityElement window) =>
        WebProviderSupport.NearestAncestor(focused, 60, element => element.Subrole == "AXLandmarkMain") ?? window;

    /// <summary>
    /// The post as one turn: its title and body under the post's author, or "OP" when no author
    /// is found. Null without a title or without any text.
    /// </summary>
    private static ContextGrammar.Turn? PostTurn(AccessibilityElement region)
    {
        if (PostTitleHeading(region) is not { } heading) return null;
        var title = TitleText(heading);
        var body = PostBody(region, heading);
        var content = Collapse(string.Join(" ", new[] { title, body }.Where(part => part.Length > 0)));
        if (content.Length == 0) return null;
        return new(PostAuthor(region) ?? "OP", content);
    }

    /// <summary>
    /// The first heading with text inside the landmark main, looked for only before the first
    /// comment article.
    /// </summary>
    private static AccessibilityElement? PostTitleHeading(AccessibilityElement region)
    {
        AccessibilityElement? found = null;
        var stopped = false;

        void Visit(AccessibilityElement element, bool inMain)
        {
            // Once stopped or found, every remaining branch returns at once, so only the first
            // match in document order counts.
            if (stopped || found is not null) return;
            // Everything before the first comment article is the post, so the walk stops there.
            if (element is { Role: "AXGroup", Subrole: "AXDocumentArticle" })
            {
                stopped = true;
                return;
            }

            // A heading counts only once the walk is inside a landmark main, so site headings
            // above it are passed over; when the region is itself the main, its own subrole turns
            // this on.
            var nowInMain = inMain || element.Subrole == "AXLandmarkMain";
            // A heading with no text is skipped and the walk goes on into its children.
            if (nowInMain && element.Role == "AXHeading" && TitleText(element).Length > 0)
            {
                found = element;
                return;
            }
            foreach (var child in element.Children) Visit(child, nowInMain);
        }

        Visit(region, false);
        return found;
    }

    private static string TitleText(AccessibilityElement heading) =>
        Collapse(WebProviderSupport.FirstStaticText(heading, 6)
            ?? StripPrefix(heading.Description));

    /// <summary>
    /// The post's author: the last text link before the title heading. Avatar links and
    /// "r/" links are skipped, and a "u/" prefix is dropped.
    /// </summary>
    private static string? PostAuthor(AccessibilityElement region)
    {
        var heading = PostTitleHeading(region);
        if (heading is null) return null;
        string? candidate = null;
        var stopped = false;

        void Visit(AccessibilityElement element)
        {
            if (stopped) return;
            // The walk ends at the title heading, so the candidate left is the last text link
            // before it, matching the rule in the summary.
            if (ReferenceEquals(element, heading)
                || element is { Role: "AXGroup", Subrole: "AXDocumentArticle" })
            {
                stopped = true;
                return;
            }
            if (element.Role == "AXLink")
            {
                if (WebProviderSupport.IsAvatarLink(element)) return;
                var label = Collapse(WebProviderSupport.FirstStaticText(element, 6) ?? "");
                // Subreddit links are skipped yet still end this branch, so they never overwrite
                // an author already found.
                if (label.Length > 0 && !label.HasPrefix("r/"))
                {
                    candidate = label.HasPrefix("u/") ? label.DroppingFirst(2) : label;
                }
                // A link is never descended into, so link text nested inside a link cannot become
                // the author.
                return;
            }
            foreach (var child in element.Children) Visit(child);
        }

        Visit(region);
        return candidate;
    }

    /// <summary>
    /// The post body is the static text after the title heading, up to the first comment
    /// article, region landmark or vote controls, minus controls, labelled links and chrome
    /// text such as counts and relative timestamps.
    /// </summary>
    private static string PostBody(AccessibilityElement region, AccessibilityElement titleHeading)
    {
        var started = false;
        var stopped = false;
        var lines = new List<string>();

        void Visit(AccessibilityElement element)
        {
            if (stopped) return;
            // Text before the title heading is never collected, since started flips only on
            // reaching it; the heading's own text is not walked here, as TitleText supplies it.
            if (ReferenceEquals(element, titleHeading))
            {
                started = true;
                return;
            }
            // A comment article ends the body even before the title, but region landmarks and vote
            // controls end it only after the title, so chrome above the title does not stop the
            // walk.
            if (element is { Role: "AXGroup", Subrole: "AXDocumentArticle" }
                || (started && element.Subrole == "AXLandmarkRegion")
                || (started && ContainsVoteToggle(element)))
            {
                stopped = true;
                return;
            }
            switch (element.Role)
            {
                // These roles are dropped whole with no descent, so a button's caption never leaks
                // into the body.
                case "AXButton" or "AXCheckBox" or "AXTextArea" or "AXPopUpButton" or "AXMenuButton" or "AXImage":
                    break;
                case "AXLink" when IsLabelledControl(element):
                    break;
                case "AXStaticText":
                    if (started && element.Value is { } raw)
                    {
                        var text = raw.TrimmingWhitespacesAndNewlines();
                        // Bare counts, timestamps, user and subreddit labels and readouts are
                        // dropped line by line; text such as "3 comments" is kept, as it is not a
                        // count token.
                        if (!IsPostChrome(text)) lines.Add(text);
                    }
                    break;
                default:
                    foreach (var child in element.Children) Visit(child);
                    break;
            }
        }

        Visit(region);
        return Collapse(string.Join(" ", lines));
    }

    /// <summary>
    /// Vote controls are checkboxes with a toggle subrole; an element holding one ends the body.
    /// </summary>
    private static bool ContainsVoteToggle(AccessibilityElement element) =>
        WebProviderSupport.ContainsDescendant(element, 4, descendant =>
            descendant.Role == "AXCheckBox"
            && (descendant.Subrole == "AXToggleButton" || descendant.Subrole == "AXToggle"));

    /// <summary>
    /// A link whose description exists and whose rendered text differs is a labelled control.
    /// A link that repeats its text as its description is prose and stays body.
    /// </summary>
    private static bool IsLabelledControl(AccessibilityElement element)
    {
        if (element.Description is not { } description) return false;
        var label = Collapse(description);
        if (label.Length == 0) return false;
        if (WebProviderSupport.FirstStaticText(element, 6) is not { } visible)
            return false;
        var rendered = Collapse(visible);
        // A description that matches the rendered text up to canonical equality is prose; a link
        // with no static text within six levels is not a labelled control and keeps being walked.
        return rendered.Length != 0 && !label.CanonicallyEqual(rendered);
    }

    /// <summary>
    /// Post chrome matched by shape: the bullet, subreddit and user labels, a relative
    /// timestamp, a count with an optional unit suffix, and a video player's time readout.
    /// </summary>
    private static bool IsPostChrome(string value)
    {
        if (value.Length == 0) return true;
        if (value.CanonicallyEqual("•")) return true;
        if (value.HasPrefix("r/") || value.HasPrefix("u/")) return true;
        return IsRelativeTimestamp(value) || IsCountToken(value) || IsPlayerReadout(value);
    }

    private static bool IsCountToken(string value)
    {
        // A count must start with a digit; "1.2k" and "1,204" pass, while "k" or "v1" do not.
        if (value.First() is not { } first || !first.IsNumber()) return false;
        var unit = value.HasSuffix("k") || value.HasSuffix("K") || value.HasSuffix("m") || value.HasSuffix("M");
        // Only one trailing unit letter is removed, so "12kk" keeps a "k" and is not a count.
        return value.DroppingLast(unit ? 1 : 0).Characters().All(character => character.IsNumber()
            || character.CanonicallyEqual(".") || character.CanonicallyEqual(","));
    }

    /// <summary>
    /// A video player's time readout reads as "0:15 / 0:52": at most two parts, each of two or
    /// three colon-joined digit groups.
    /// </summary>
    private static bool IsPlayerReadout(string value)
    {
        var segments = SwiftText.Split(value, '/').Select(segment => segment.TrimmingWhitespaces()).ToArray();
        // An empty part passes IsClockToken, so "0:15 /" still counts; more than one slash yields
        // three parts and fails.
        return segments.Length <= 2 && segments.All(IsClockToken);
    }

    private static bool IsClockToken(string value) =>
        value.Length == 0 || SwiftText.Split(value, ':') is { Length: >= 2 and <= 3 } groups
        && groups.All(group => group.Length > 0 && group.Characters().All(character => character.IsNumber()));

    /// <summary>
    /// The comment article enclosing a reply composer.
    /// </summary>
    private static AccessibilityElement? EnclosingCommentArticle(AccessibilityElement element) =>
        WebProviderSupport.NearestAncestor(element, 60, candidate =>
            candidate is { Role: "AXGroup", Subrole: "AXDocumentArticle" });

    /// <summary>
    /// The handle an avatar link's image describes after its "u/" prefix.
    /// </summary>
    private static string? AvatarUsername(AccessibilityElement element)
        => FirstImageDescription(element) is { } description ? NameAfterUserPrefix(description) : null;

    internal static string? FirstImageDescription(AccessibilityElement node)
    {
        if (node.Role == "AXImage" && node.Description is { Length: > 0 } text) return text;
        foreach (var child in node.Children) if (FirstImageDescription(child) is { } found) return found;
        return null;
    }

    /// <summary>
    /// One comment as a turn. The first text link names the sender, else the avatar's handle;
    /// the link holding the time group closes the header, and the static text after it is the
    /// comment. Nested comment articles, text areas, images, counts and timestamps are left out,
    /// and text inside a described element is treated as a label.
    /// </summary>
    private static ContextGrammar.Turn? CommentTurn(AccessibilityElement article)
    {
        var sender = "";
        string? avatarName = null;
        var pastHeader = false;
        var lines = new List<string>();

        void Visit(AccessibilityElement element, bool isRoot, bool labelled)
        {
            // Replies nested inside this comment are not part of it.
            if (!isRoot && element is { Role: "AXGroup", Subrole: "AXDocumentArticle" }) return;
            switch (element.Role)
            {
                case "AXTextArea":
                    break;
                case "AXCheckBox" or "AXButton" or "AXPopUpButton" or "AXMenuButton":
                    // Controls are chrome, unless they wrap an avatar link.
                    if (ContainsAvatarLink(element)) foreach (var child in element.Children) Visit(child, false, false);
                    break;
                case "AXLink":
                    if (WebProviderSupport.IsAvatarLink(element))
                    {
                        // Only the first avatar handle is kept and it is used only when no text
                        // link named the sender.
                        avatarName ??= AvatarUsername(element);
                        break;
                    }
                    // The timestamp link closes the header.
                    else if (ContainsTimeGroup(element))
                    {
                        pastHeader = true;
                    }
                    else if (sender.Length == 0 && WebProviderSupport.FirstStaticText(element, 6) is { } name)
                    {
                        sender = name;
                    }
                    else if (pastHeader)
                    {
                        foreach (var child in element.Children) Visit(child, false, false);
                    }
                    break;
                case "AXImage":
                    break;
                case "AXStaticText":
                    // Text before the timestamp link, or inside a described element, is header or
                    // label and never joins the comment.
                    if (!labelled && pastHeader && element.Value is { } raw)
                    {
                        var stripped = raw.TrimmingWhitespacesAndNewlines();
                        if (!IsCommentChrome(stripped)) lines.Add(stripped);
                    }
                    break;
                default:
                    // Text under a described element below the root is a label, not authored text.
                    var nowLabelled = !string.IsNullOrEmpty(element.Description) && !isRoot;
                    foreach (var child in element.Children) Visit(child, false, nowLabelled);
                    break;
            }
        }

        Visit(article, true, false);
        var author = sender.Length != 0 ? sender : avatarName ?? "";
        var content = Collapse(string.Join(" ", lines));
        // An article with no text after its header gives no turn, even when an author was found.
        return content.Length == 0 ? null : new(author, content);
    }

    private static bool IsCommentChrome(string value)
    {
        if (value.Length == 0) return true;
        if (value.CanonicallyEqual("•") || value.CanonicallyEqual("·")) return true;
        return value.Characters().All(character => character.IsNumber()) || IsRelativeTimestamp(value)
            || IsPlayerReadout(value);
    }

    /// <summary>
    /// Reddit's chat: the landmark main enclosing focus, holding no post title and at least one
    /// message row.
    /// </summary>
    private static AccessibilityElement? ChatMain(AccessibilityElement element)
    {
        if (WebProviderSupport.NearestAncestor(element, 60, candidate => candidate.Subrole == "AXLandmarkMain")
                is not { } main)
        {
            return null;
        }
        // A landmark main holding a post title is a post page even if it also carries time-marked
        // rows, so the title test runs first and wins.
        return PostTitleHeading(main) is not null ? null : HasMessageRow(main) ? main : null;
    }

    /// <summary>
    /// A row is a described group; <see cref="HasMessageRow"/> also needs its time marker.
    /// </summary>
    private static bool IsRowShaped(AccessibilityElement element) =>
        element is { Role: "AXGroup", Description.Length: > 0 };

    private static bool HasMessageRow(AccessibilityElement region)
    {
        // A row needs both a description and a time group within four levels; a described group
        // without a time marker does not make a chat.
        if (IsRowShaped(region) && ContainsTimeGroup(region)) return true;
        return region.Children.Any(HasMessageRow);
    }

    /// <summary>
    /// The band naming whom the chat is with: the section header, else the first child band
    /// holding an image and a button and no time group.
    /// </summary>
    private static AccessibilityElement? RoomHeader(AccessibilityElement main) =>
        FirstDescendant(main, element => element.Subrole == "AXSectionHeader")
            ?? main.Children.FirstOrDefault(band =>
                !ContainsTimeGroup(band, 12)
                && WebProviderSupport.ContainsDescendant(band, 6, element => element.Role == "AXImage")
                && WebProviderSupport.ContainsDescendant(band, 6, element => element.Role == "AXButton"));

    /// <summary>True for two or more member slots, false for one. Null when the header holds
    /// none, so the consumer denies rather than trusting an unfamiliar shape.</summary>
    private static bool? RoomIsGroup(AccessibilityElement main)
    {
        if (RoomHeader(main) is not { } header) return null;
        var members = MemberSlotCount(header);
        // No member slots gives null rather than false, so a header the code cannot read never
        // reports a direct message.
        return members == 0 ? null : members >= 2;
    }

    /// <summary>
    /// How many avatar-sized slots the roster holds, counting an empty slot as much as a filled
    /// one. The roster is the band with the most slots among bands holding at least one avatar;
    /// controls are not walked.
    /// </summary>
    private static int MemberSlotCount(AccessibilityElement header)
    {
        var best = 0;

        void Visit(AccessibilityElement element)
        {
            if (IsControl(element)) return;

            var slots = 0;
            var something = 0;
            foreach (var child in element.Children)
            {
                // Children that are not avatar-sized, or hold text or controls, are not slots; a
                // band needs at least one filled avatar to count at all.
                if (MemberSlotOf(child) is not { } slot) continue;
                if (slot == MemberSlot.Avatar) ++something;
                ++slots;
            }
            // An empty slot counts toward the band's size once an avatar is present, so two slots
            // with one still empty still read as a group.
            if (something > 0) best = Math.Max(best, slots);
            foreach (var child in element.Children) Visit(child);
        }

        Visit(header);
        return best;
    }

    /// <summary>An avatar-sized element holding one image is an avatar and one holding none is an
    /// empty slot; text, a control or several images make it no slot.</summary>
    private static MemberSlot? MemberSlotOf(AccessibilityElement element)
    {
        if (element.Frame is not { } frame
            || !IsAvatarSide(frame.Width) || !IsAvatarSide(frame.Height)) return null;
        var images = 0;
        var control = false;
        var text = false;
        void Visit(AccessibilityElement node)
        {
            if (IsControl(node)) { control = true; return; }
            switch (node.Role)
            {
                case "AXImage": ++images; return;
                case "AXStaticText": text = true; break;
            }
            foreach (var child in node.Children) Visit(child);
        }
        Visit(element);
        // A slot holding a control, text or two images is rejected, and images are not descended
        // into.
        return control || text || images > 1 ? null : images == 1 ? MemberSlot.Avatar : MemberSlot.Empty;
    }

    private enum MemberSlot { Avatar, Empty }

    private static bool IsControl(AccessibilityElement element) =>
        element.Role is "AXButton" or "AXPopUpButton" or "AXCheckBox";

    /// <summary>Within the point range an avatar is drawn at.</summary>
    private static bool IsAvatarSide(double side) => side is >= 12 and <= 64;

    private static string? ChatCounterparty(AccessibilityElement main)
    {
        if (RoomHeader(main) is not { } header) return null;
        var name = Collapse(WebProviderSupport.FirstStaticText(header, 8) ?? "");
        return name.Length != 0 ? name : null;
    }

    /// <summary>
    /// One turn per message row. A run of messages from one sender carries the sender only on
    /// its first row, so a row without one takes the last sender seen.
    /// </summary>
    private static List<ContextGrammar.Turn> ChatTurns(AccessibilityElement main)
    {
        var turns = new List<ContextGrammar.Turn>();
        var lastSender = "";
        var header = RoomHeader(main);

        void Visit(AccessibilityElement element)
        {
            // The form, section headers and the room header are chrome.
            if (element.Subrole is "AXLandmarkForm" or "AXSectionHeader") return;
            // The header is compared by reference because it is a node of this same tree; skipping
            // it keeps the counterparty's name and avatars out of the turns.
            if (header is not null && ReferenceEquals(element, header)) return;
            // A described group yielding no body text is not a turn, and the walk continues into
            // it, so nested rows or text still get found.
            if (IsRowShaped(element) && ChatBody(element) is { Length: > 0 } body)
            {
                // A row without its own sender link inherits the last named sender; before any,
                // the turn carries an empty sender.
                var sender = ChatSender(element) ?? lastSender;
                // An empty sender never overwrites the running one, so a run keeps the name from
                // its first row.
                if (sender.Length > 0) lastSender = sender;
                turns.Add(new(sender, body));
                // A matched row is not descended into, so a row nested inside another is never
                // counted twice.
                return;
            }
            foreach (var child in element.Children) Visit(child);
        }

        Visit(main);
        return turns;
    }

    /// <summary>
    /// A row's sender is its first non-avatar link, looked for only in rows carrying a time group.
    /// </summary>
    private static AccessibilityElement? SenderLink(AccessibilityElement row) =>
        ContainsTimeGroup(row)
            ? FirstDescendant(row, element => element.Role == "AXLink"
                && !WebProviderSupport.IsAvatarLink(element))
            : null;

    private static string? ChatSender(AccessibilityElement row) =>
        SenderLink(row) is { } link && Collapse(WebProviderSupport.FirstStaticText(link, 6) ?? "") is { Length: > 0 } name
            ? name : null;

    private static string? ChatBody(AccessibilityElement row)
    {
        var author = SenderLink(row);
        var parts = new List<string>();

        void Visit(AccessibilityElement element)
        {
            if (element.Subrole == "AXTimeGroup" || WebProviderSupport.IsAvatarLink(element)) return;
            if (author is not null && ReferenceEquals(element, author)) return;
            if (element.Role == "AXStaticText" && element.Value is { } raw)
            {
                var value = raw.TrimmingWhitespacesAndNewlines();
                // Day labels are dropped by geometry: a label narrower than half its row and
                // centred within tolerance is not message text.
                if (value.Length == 0 || IsChatChrome(value) || IsCentredLabel(element, row)) return;
                parts.Add(value);
                return;
            }
            foreach (var child in element.Children) Visit(child);
        }

        Visit(row);
        return Collapse(string.Join(" ", parts)) is { Length: > 0 } turn ? turn : null;
    }

    /// <summary>
    /// A label narrower than half its row and centred in it is a day label, not message text.
    /// </summary>
    private static bool IsCentredLabel(AccessibilityElement element, AccessibilityElement row)
    {
        if (element.Frame is not { } child || row.Frame is not { Width: > 0 } turn || child.Width <= 0
            || child.Width >= turn.Width / 2) return false;
        var childCentre = child.X + child.Width / 2;
        var turnCentre = turn.X + turn.Width / 2;
        // Within two points or a hundredth of the row's width.
        return Math.Abs(childCentre - turnCentre) <= Math.Max(2, turn.Width * 0.01);
    }

    /// <summary>
    /// The user's own name among the senders: in a room that is not a group, the one sender
    /// left after the counterparty; else the one sender left after the participants named
    /// outside message rows; else the account button's handle when it is among the senders.
    /// </summary>
    private static string? ChatUserName(AccessibilityElement main, IReadOnlyList<ContextGrammar.Turn> turns,
        AccessibilityElement? window)
    {
        var senders = CanonicalSet(turns.Select(turn => turn.Sender));
        // The row walk gives sender "" to rows before any named sender; dropping its canonical key
        // keeps an unnamed sender from ever counting as the user or a participant.
        senders.Remove("".Canonical());
        if (senders.Count == 0) return null;

        // Only a room not known to be a group is tried here: removing the header's name must leave
        // exactly one sender, so a room where only the counterparty has spoken, or three senders
        // appear, falls through.
        if (RoomIsGroup(main) != true && ChatCounterparty(main) is { } counterparty)
        {
            var others = new Dictionary<string, string>(senders, StringComparer.Ordinal);
            others.Remove(counterparty.Canonical());
            // The dictionary values keep each sender's first spelling, so the name comes back as
            // the page rendered it, not in canonical form.
            if (others.Count == 1) return others.Values.First();
        }

        var participants = NoticeParticipantNames(main);
        // An empty dictionary would leave every sender remaining, so this step is skipped rather
        // than letting a lone sender pass unchecked.
        if (participants.Count > 0)
        {
            var remaining = new Dictionary<string, string>(senders, StringComparer.Ordinal);
            foreach (var key in participants.Keys) remaining.Remove(key);
            if (remaining.Count == 1) return remaining.Values.First();
        }

        // As a last resort the account handle is accepted only when it matches a sender, so a
        // handle absent from the conversation never names the user.
        if (window is not null && FindUserName(window) is { } user && senders.ContainsKey(user.Canonical()))
            return user;
        return null;
    }

    /// <summary>
    /// Names of the text links outside message rows, the form and the room header, keyed by
    /// their canonical form.
    /// </summary>
    private static Dictionary<string, string> NoticeParticipantNames(AccessibilityElement main)
    {
        var names = new Dictionary<string, string>(StringComparer.Ordinal);
        var header = RoomHeader(main);

        void Visit(AccessibilityElement element)
        {
            if (element.Subrole is "AXLandmarkForm" or "AXSectionHeader") return;
            if (header is not null && ReferenceEquals(element, header)) return;
            // Rows with message bodies are skipped, so links inside messages are never read as
            // notice participants.
            if (IsRowShaped(element) && ChatBody(element) is not null) return;
            if (element.Role == "AXLink")
            {
                if (!WebProviderSupport.IsAvatarLink(element)
                    && WebProviderSupport.FirstStaticText(element, 6) is { } text)
                {
                    var name = Collapse(text);
                    // The first spelling per canonical key is kept, so repeated names collapse
                    // into one participant.
                    if (name.Length > 0) names.TryAdd(name.Canonical(), name);
                }
                return;
            }
            foreach (var child in element.Children) Visit(child);
        }

        Visit(main);
        return names;
    }

    /// <summary>
    /// Bullets, relative timestamps and time readouts inside a message row are chrome.
    /// </summary>
    private static bool IsChatChrome(string value) =>
        value.Length == 0 || value.CanonicallyEqual("•") || value.CanonicallyEqual("·")
        || IsRelativeTimestamp(value) || IsPlayerReadout(value);

    /// <summary>
    /// The signed-in handle from the first pop-up button naming a "u/" handle.
    /// </summary>
    private static string? FindUserName(AccessibilityElement window)
    {
        // The account button is the first pop-up button whose description or title holds a "u/"
        // handle; buttons without one are passed over.
        var accountButton = FirstDescendant(window, element => element.Role == "AXPopUpButton" && UserHandle(element) != null);
        return accountButton is null ? null : UserHandle(accountButton);
    }

    /// <summary>The handle after "u/" in the element's description, else in its title.</summary>
    private static string? UserHandle(AccessibilityElement element)
    {
        foreach (var label in new[] { element.Description, element.Title })
        {
            if (label is not null && NameAfterUserPrefix(label) is { } name) return name;
        }
        return null;
    }

    private static string? NameAfterUserPrefix(string label)
    {
        var characters = label.Characters();
        // The first "u/" pair anywhere in the label wins, and the name runs up to the next
        // whitespace.
        for (int index = 0; index + 1 < characters.Length; index += 1)
        {
            if (characters[index].CanonicallyEqual("u") && characters[index + 1].CanonicallyEqual("/"))
            {
                var name = string.Concat(characters.Skip(index + 2).TakeWhile(character => !character.IsWhitespace()));
                // A bare "u/" at the end of a label names nobody and gives null, not an empty
                // handle.
                return name.Length != 0 ? name : null;
            }
        }
        return null;
    }

    private static AccessibilityElement? FirstDescendant(AccessibilityElement element, Func<AccessibilityElement, bool> matches)
    {
        if (matches(element)) return element;
        foreach (var child in element.Children)
            if (FirstDescendant(child, matches) is { } found) return found;
        return null;
    }

    private static bool ContainsAvatarLink(AccessibilityElement element) =>
        WebProviderSupport.ContainsDescendant(element, 5, descendant => WebProviderSupport.IsAvatarLink(descendant));

    /// <summary>
    /// Whether a time group lies within the given depth.
    /// </summary>
    private static bool ContainsTimeGroup(AccessibilityElement element, int maxDepth = 4) =>
        WebProviderSupport.ContainsDescendant(element, maxDepth, descendant => descendant.Subrole == "AXTimeGroup");

    private static bool IsRelativeTimestamp(string value)
    {
        var candidate = value.TrimmingWhitespaces().Lowercased();
        var tokens = candidate.SplitWhere(character => character.IsWhitespace());
        // A timestamp has one to three tokens and at most 16 characters, so longer prose with a
        // number is never taken for one.
        if (tokens.Count == 0 || tokens.Count > 3 || SwiftText.Count(candidate) > 16)
            return false;
        var characters = candidate.Characters();
        var digitsStart = Array.FindIndex(characters, character => character.IsNumber());
        if (digitsStart < 0) return false;
        // The unit is the first word after the first digit run, so "5h" and "5 hr. ago" yield "h"
        // and "hr.".
        var unitText = string.Concat(characters.Skip(digitsStart).SkipWhile(character => character.IsNumber()));
        var unit = unitText.TrimmingWhitespaces().SplitWhere(character => character.IsWhitespace()).FirstOrDefault() ?? "";
        // The unit must match a listed unit exactly, so "5 hours" or "5 comments" are not
        // timestamps.
        return TimestampUnits.Any(timestampUnit => timestampUnit.CanonicallyEqual(unit));
    }

    private static readonly string[] TimestampUnits =
        ["s", "sec", "m", "min", "min.", "h", "hr", "hr.", "d", "w", "mo", "mth", "y", "yr"];

    private static string StripPrefix(string? label)
    {
        if (label is null) return "";
        var index = label.IndexOfCharacter(':');
        // Only text after the first colon is kept, so a description with no colon is returned
        // whole.
        return (index >= 0 ? label[(index + 1)..] : label).TrimmingWhitespaces();
    }

    private static string Collapse(string value) => WebProviderSupport.CollapsingWhitespace(value);

    private static Dictionary<string, string> CanonicalSet(IEnumerable<string> values)
    {
        var found = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var name in values) found.TryAdd(name.Canonical(), name);
        return found;
    }
}
