/*
 * Turns the accessibility tree of an x.com page into context text, for either a direct-message
 * conversation or the post being replied to. Each public read needs the tree's root and focused
 * element. ChatPane decides whether focus lies in a main region holding message bubbles and no
 * timeline post. If so, Transcript, RoomHeaderOf, ChatTurns and TranscriptEvents turn the bubbles
 * into speaker turns. Otherwise PostBeingAnswered finds the last article before the focused
 * element in document order, and PostAuthor and PostBody read its author and text, with text
 * filters removing counts, clock times, bullets and media addresses. No mutable state is kept
 * between calls; every call walks the tree afresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuareLia.Windows.Accessibility;
using QuareLia.Windows.LLM;

namespace QuareLia.Windows.Context;

internal sealed class XContextProvider : IAppContextProvider
{
    /// <summary>
    /// Speaker label given to turns whose bubble ChatTurns judges to be the user's own.
    /// </summary>
    private const string UserMarker = "[USER]";
    /// <summary>
    /// Depth of the band at the top of the chat pane that RoomHeaderOf scans for the room name and
    /// avatars. An element counts when its top edge lies from 2 above the pane top to less than 96
    /// below it.
    /// </summary>
    private const double HeaderBandHeight = 96.0;

    /// <summary>
    /// Ordinal comparer, so host matching is exact and case-sensitive.
    /// </summary>
    public IReadOnlySet<string> SupportedHosts { get; } =
        new HashSet<string>(StringComparer.Ordinal) { "x.com" };

    public AppBehaviorOverrides BehaviorOverrides { get; } = new(
        Placeholder: new(PlaceholderProfile.Standard),
        Context: new(30),
        Selection: new(ProtectHorizontalCaret: false));

    public WindowsHostOverrides HostOverrides { get; } = new(
        Apply: new(CorrectionWritePreference: CorrectionWritePreference.SelectAllRetype));

    public bool SelfSufficientColumnExtraction => true;
    public bool BoundsTextWindowByText => true;
    public bool EmptyObjectReplacementIsChrome => true;

    /// <summary>
    /// Never matches any application or field signals.
    /// </summary>
    public bool Supports(AppIdentity application, AccessibilityFieldSignals signals) => false;

    /// <summary>
    /// Both a root and a focused element are required; a read lacking either yields an empty
    /// string.
    /// </summary>
    public string ExtractContext(ProviderRead read)
    {
        if (read.Tree is { Root: { } window, Focused: { } focused })
        {
            return ExtractContext(window, focused);
        }
        return "";
    }

    /// <summary>
    /// The chat check runs first, so a conversation wins over a post. An article with no body text
    /// gives an empty string rather than a turn with only an author.
    /// </summary>
    private static string ExtractContext(AccessibilityElement window, AccessibilityElement focused)
    {
        if (ChatPane(focused) is { } pane)
        {
            return ChatContext(pane);
        }
        if (PostBeingAnswered(window, focused) is { } article)
        {
            if (PostTurn(article) is not { } turn)
            {
                return "";
            }
            // The single post turn is rendered with the user's own handle from the navigation
            // landmark, which may be null.
            return ContextGrammar.Render([turn], FindUserHandle(window));
        }
        return "";
    }

    /// <summary>
    /// Returns the header-avatar verdict inside a chat, false when answering a post, and null when
    /// neither applies. It is also null for a chat whose header has no avatar outside the log.
    /// </summary>
    public bool? IsGroupChat(ProviderRead read)
    {
        if (read.Tree is { Root: { } window, Focused: { } focused })
        {
            if (ChatPane(focused) is { } pane)
            {
                return RoomIsGroup(pane);
            }
            return PostBeingAnswered(window, focused) is not null ? (bool?)false : null;
        }
        return null;
    }

    /// <summary>
    /// A name is returned only when the header has non-empty name text and at least one avatar
    /// outside the log sits beside that label. Name text with no adjacent avatar gives null.
    /// </summary>
    public string? MemoryChatName(ProviderRead read)
    {
        if (read.Tree is { Focused: { } focused })
        {
            if (ChatPane(focused) is { } pane)
            {
                if (Transcript(pane) is { } transcript)
                {
                    if (RoomHeaderOf(pane, transcript) is { Name: { Length: > 0 } name, NameFrame: { } label } header)
                    {
                        if (header.HeaderAvatars.Any(avatar => Beside(avatar, label)))
                        {
                            return name;
                        }
                    }
                }
            }
            return null;
        }
        return null;
    }

    /// <summary>
    /// Example: a label with MinY 10 and height 20 has centerY 20, inside an avatar spanning Y 8 to
    /// 40. With avatar X 68 to 100 (width 32) and label X 108 to 200, the gaps are 8 and 132. The
    /// minimum, 8, is at most 32, so they are beside each other. Taking the minimum lets the avatar
    /// sit on either side.
    /// </summary>
    internal static bool Beside(ElementFrame avatar, ElementFrame label)
    {
        double centerY = label.MinY + label.Height / 2.0;
        return avatar.MinY <= centerY
            && centerY <= avatar.MaxY
            && Math.Min(Math.Abs(label.MinX - avatar.MaxX), Math.Abs(avatar.MinX - label.MaxX)) <= avatar.Width;
    }

    /// <summary>
    /// Null without a tree, inside a chat, or when no article precedes focus. Otherwise the answer
    /// is Reply when focus is inside an application dialog, and Post when it is not.
    /// </summary>
    public PublicCommentSurface? PublicComment(ProviderRead read)
    {
        if (read.Tree is not { Root: { } window, Focused: { } focused })
        {
            return null;
        }
        if (ChatPane(focused) is not null)
        {
            return null;
        }
        return PostBeingAnswered(window, focused) is not null
            ? EnclosingDialog(focused) is not null ? PublicCommentSurface.Reply : PublicCommentSurface.Post
            : null;
    }

    /// <summary>
    /// True whenever focus is inside an application dialog; no answered post is looked for.
    /// </summary>
    public bool IsComposingReply(ProviderRead read)
    {
        return read.Tree?.Focused is { } focused && EnclosingDialog(focused) is not null;
    }

    // The post the Compose reply surface answers, when it does.
    private static AccessibilityElement? PostBeingAnswered(AccessibilityElement window, AccessibilityElement focused)
    {
        // The walk is limited to the dialog when there is one, else the whole window. Articles are
        // recorded but not entered, so a focused element inside an article is never reached and
        // the result is null.
        var scope = EnclosingDialog(focused) ?? window;
        AccessibilityElement? latest = null;
        AccessibilityElement? found = null;
        var reachedComposer = false;
        void Visit(AccessibilityElement element)
        {
            // Once focus is found, the rest of the tree is skipped so no later article replaces
            // the recorded one.
            if (reachedComposer)
            {
                return;
            }
            if (element == focused)
            {
                reachedComposer = true;
                // The most recent article visited before focus; null if none came first or if
                // focus is not under the scope.
                found = latest;
                return;
            }
            if (element is { Role: "AXGroup", Subrole: "AXDocumentArticle" })
            {
                latest = element;
                return;
            }
            foreach (var child in element.Children)
            {
                Visit(child);
            }
        }
        Visit(scope);
        return found;
    }

    // The nearest application-dialog ancestor of `element`, if any.
    private static AccessibilityElement? EnclosingDialog(AccessibilityElement element)
    {
        // The search goes up at most 60 ancestors, so a dialog further up is not found.
        return WebProviderSupport.NearestAncestor(element, maxHops: 60, candidate => candidate.Subrole == "AXApplicationDialog");
    }

    // One predecessor post, as document-order text.
    private static ContextGrammar.Turn? PostTurn(AccessibilityElement article)
    {
        // The author is read first because PostBody uses its name, handle and header texts to drop
        // them from the body.
        var author = PostAuthor(article);
        var text = PostBody(article, author);
        // An empty body gives null so ExtractContext renders nothing; a missing name becomes "".
        return text.Length == 0 ? null : new(author.Name ?? "", text);
    }

    /// <summary>
    /// Header holds the non-empty static texts seen before the handle, and is filled only when a
    /// handle was found.
    /// </summary>
    private readonly record struct Author(string? Name, string? Handle, IReadOnlySet<string> Header);

    private static Author PostAuthor(AccessibilityElement article)
    {
        string? handle = null;
        string? displayName = null;
        var header = new HashSet<string>(StringComparer.Ordinal);
        var stopped = false;
        void Visit(AccessibilityElement element)
        {
            if (stopped)
            {
                return;
            }
            switch (element.Role)
            {
                case "AXLink" when element.Description is { } description:
                    {
                        var value = Collapse(description);
                        // A link without "@" leaves the switch, so its children are still walked.
                        if (!SwiftText.HasPrefix(value, "@"))
                        {
                            break;
                        }
                        handle = value;
                        stopped = true;
                        return;
                    }
                case "AXStaticText":
                    {
                        if (element.Value is not { } text)
                        {
                            // Static text is a leaf here; its children are never visited.
                            return;
                        }
                        var value = Collapse(text);
                        if (SwiftText.HasPrefix(value, "@") && SwiftText.Count(value) > 1)
                        {
                            handle = value;
                            stopped = true;
                            return;
                        }
                        // The display name is the first text that is not a bullet, a handle or
                        // free of letters and digits; later texts only join the header.
                        if (displayName is null && value.Length > 0 && !IsAuthorChrome(value))
                        {
                            displayName = value;
                        }
                        if (value.Length > 0)
                        {
                            header.Add(value);
                        }
                        return;
                    }
                default:
                    {
                        if (IsControl(element.Role))
                        {
                            return;
                        }
                        break;
                    }
            }
            foreach (var child in element.Children)
            {
                Visit(child);
            }
        }
        Visit(article);
        // Without a display name the handle becomes the name. Without a handle the header is
        // discarded, so body lines are then filtered only by name and chrome.
        return new(displayName ?? handle, handle, stopped ? header : NoHeader);
    }

    /// <summary>
    /// Collects static texts in document order until an engagement bar is met, then joins them with
    /// spaces and collapses the result. Nested articles, such as quoted posts, and attribution rows
    /// are skipped. Images, text inputs, controls and avatar links are not entered.
    /// </summary>
    private static string PostBody(AccessibilityElement article, Author author)
    {
        var stopped = false;
        var lines = new List<string>();
        void Visit(AccessibilityElement element, bool isRoot)
        {
            if (stopped)
            {
                return;
            }
            // The root article itself must be walked; only articles nested inside it are skipped.
            if (!isRoot && element is { Role: "AXGroup", Subrole: "AXDocumentArticle" })
            {
                return;
            }
            // This test also applies to the root. The stop flag ends the whole walk, so text after
            // the bar in document order is not collected.
            if (IsEngagementBar(element))
            {
                stopped = true;
                return;
            }
            // The root is exempt so an article that holds its own time group is not dropped whole.
            if (!isRoot && IsMetadataRow(element, author))
            {
                return;
            }
            switch (element.Role)
            {
                // Both case labels share this return, so images, text inputs and any control end
                // the branch without descending.
                case "AXImage" or "AXTextArea" or "AXTextField":
                case var controlRole when IsControl(controlRole):
                    return;
                case "AXLink" when WebProviderSupport.IsAvatarLink(element):
                    return;
                case "AXStaticText":
                    {
                        if (element.Value is not { } text)
                        {
                            return;
                        }
                        var value = Collapse(text);
                        // Bullets, counts, clock times, media addresses and the author's name,
                        // handle or header texts are dropped.
                        if (!IsPostChrome(value) && !IsAuthorText(value, author))
                        {
                            lines.Add(value);
                        }
                        return;
                    }
            }
            foreach (var child in element.Children)
            {
                Visit(child, false);
            }
        }
        Visit(article, true);
        return Collapse(string.Join(" ", lines));
    }

    // A subtree holding a time group and no bare prose is an attribution row.
    private static bool IsMetadataRow(AccessibilityElement element, Author author)
    {
        // The time-group search goes at most 24 levels deep. The prose test uses the post's author
        // so name and handle texts do not count as prose.
        return WebProviderSupport.ContainsDescendant(element, 24, descendant => descendant.Subrole == "AXTimeGroup")
            && !ContainsBareProse(element, author);
    }

    // A group with no link, at least four controls and no bare prose is the
    // engagement bar, where a post's body ends.
    private static bool IsEngagementBar(AccessibilityElement element)
    {
        // Example: a group with reply, repost, like and bookmark buttons and count texts "12" and
        // "3.4K" has four controls. It has no link, and its texts are count chrome, so it is the
        // bar.
        if (element.Role != "AXGroup")
        {
            return false;
        }
        var controls = 0;
        var sawLink = false;
        void Visit(AccessibilityElement node)
        {
            // Once a link is seen the walk stops, because any link already rules the group out.
            if (sawLink)
            {
                return;
            }
            if (node.Role == "AXLink")
            {
                sawLink = true;
                return;
            }
            if (IsControl(node.Role))
            {
                controls += 1;
            }
            foreach (var child in node.Children)
            {
                Visit(child);
            }
        }
        Visit(element);
        // An empty author is passed, so only chrome filtering decides what counts as prose here.
        return !sawLink && controls >= 4 && !ContainsBareProse(element, new(null, null, NoHeader));
    }

    /// <summary>
    /// Links, images and controls hold no prose and are not entered. A static text is prose unless
    /// it is chrome or author text. Time groups count as no prose; any other element holds prose
    /// when any child does.
    /// </summary>
    private static bool ContainsBareProse(AccessibilityElement element, Author author)
    {
        switch (element.Role)
        {
            case "AXLink":
            case "AXImage":
                return false;
            case var controlRole when IsControl(controlRole):
                return false;
            case "AXStaticText":
                {
                    var value = Collapse(element.Value ?? "");
                    return !IsPostChrome(value) && !IsAuthorText(value, author);
                }
            default:
                return element.Subrole != "AXTimeGroup" && element.Children.Any(child => ContainsBareProse(child, author));
        }
    }

    /// <summary>
    /// Only these four roles count as controls for body skipping and engagement-bar counting.
    /// </summary>
    private static bool IsControl(string? role) => role is "AXButton" or "AXCheckBox" or "AXPopUpButton" or "AXMenuButton";

    private static bool IsAuthorText(string value, Author author)
    {
        // Name and handle are compared with canonical equality; header texts use exact ordinal
        // membership.
        return (author.Name is not null && SwiftText.CanonicallyEqual(value, author.Name))
            || (author.Handle is not null && SwiftText.CanonicallyEqual(value, author.Handle))
            || author.Header.Contains(value);
    }

    /// <summary>
    /// True for empty text, the two bullets, anything starting with "@", and text with no letter or
    /// digit such as "…".
    /// </summary>
    private static bool IsAuthorChrome(string value)
    {
        return value.Length == 0
            || SwiftText.CanonicallyEqual(value, "·")
            || SwiftText.CanonicallyEqual(value, "•")
            || SwiftText.HasPrefix(value, "@")
            || !value.EnumerateRunes().Any(scalar => SwiftText.IsAlphanumericScalar(scalar.Value));
    }

    /// <summary>
    /// Broader than IsChatChrome: it also drops count tokens and media addresses.
    /// </summary>
    private static bool IsPostChrome(string value)
    {
        return value.Length == 0
            || SwiftText.CanonicallyEqual(value, "•")
            || SwiftText.CanonicallyEqual(value, "·")
            || IsCountToken(value)
            || IsAbsoluteTimestamp(value)
            || IsMediaAddress(value);
    }

    /// <summary>
    /// Each host includes its trailing slash, so a bare domain never matches.
    /// </summary>
    private static readonly string[] MediaHosts = ["pic.x.com/", "pic.twitter.com/"];

    private static bool IsMediaAddress(string value)
    {
        // Any whitespace means the text is prose, not a single address.
        if (SwiftText.Characters(value).Any(SwiftText.IsWhitespace))
        {
            return false;
        }
        var address = SwiftText.HasPrefix(value, "https://")
            ? SwiftText.DroppingFirst(value, "https://".Length)
            : SwiftText.HasPrefix(value, "http://")
                ? SwiftText.DroppingFirst(value, "http://".Length)
                : value;
        return MediaHosts.Any(host => SwiftText.HasPrefix(address, host) && SwiftText.Count(address) > SwiftText.Count(host));
    }

    private static bool IsCountToken(string value)
    {
        // Empty text, or text not starting with a number character, is rejected at once.
        if (SwiftText.First(value) is not { } first || !SwiftText.IsNumber(first))
        {
            return false;
        }
        var suffixed = SwiftText.HasSuffix(value, "k") || SwiftText.HasSuffix(value, "K")
            || SwiftText.HasSuffix(value, "m") || SwiftText.HasSuffix(value, "M");
        // At most one trailing k, K, m or M is dropped, and the rest must be numbers, '.' or ','.
        // Examples: "12" and "1.2K" pass. "1.2KM" leaves "1.2K", whose K fails. "5 replies" fails
        // on the space.
        return SwiftText.Characters(SwiftText.DroppingLast(value, suffixed ? 1 : 0))
            .All(character => SwiftText.IsNumber(character) || SwiftText.CanonicallyEqual(character, ".") || SwiftText.CanonicallyEqual(character, ","));
    }

    // Meridiem markers some locales write before the clock time.
    private static readonly string[] LeadingMeridiems = ["午前", "午後", "上午", "下午", "오전", "오후"];

    /// <summary>
    /// Only the first matching meridiem is removed, and text after the first token is ignored.
    /// Example: "下午 3:45" becomes "3:45" and passes. "10:30 meeting" also counts as a timestamp.
    /// </summary>
    private static bool IsAbsoluteTimestamp(string value)
    {
        // Skip leading whitespace and any leading meridiem, then inspect the
        // first contiguous token that remains.
        var text = string.Concat(SwiftText.Characters(WithoutBidiMarks(value))
            .SkipWhile(SwiftText.IsWhitespace));
        foreach (var marker in LeadingMeridiems)
        {
            if (SwiftText.HasPrefix(text, marker))
            {
                text = string.Concat(SwiftText.Characters(text).Skip(SwiftText.Count(marker))
                    .SkipWhile(SwiftText.IsWhitespace));
                break;
            }
        }
        // The token is split into user-perceived characters as SwiftText defines them.
        var token = SwiftText.Characters(text).TakeWhile(character => !SwiftText.IsWhitespace(character)).ToArray();
        return IsClockToken(token);
    }

    // A clock time: two or three numeric fields split by ':' or '.', the first
    // of at most two digits and the others of exactly two.
    private static bool IsClockToken(string[] token)
    {
        // Example: "12:05" splits into fields "12" and "05" and passes. "123:45" fails because the
        // first field has three digits. "1.5" fails because the second has one. "3:45:07" passes.
        // Doubled separators leave no empty field, so "3::45" passes. The first-and-last checks
        // reject a leading or trailing separator.
        var fields = new List<List<string>>();
        var field = new List<string>();
        foreach (var character in token)
        {
            if (SwiftText.CanonicallyEqual(character, ":") || SwiftText.CanonicallyEqual(character, "."))
            {
                if (field.Count > 0)
                {
                    fields.Add(field);
                }
                field = [];
            }
            else
            {
                field.Add(character);
            }
        }
        if (field.Count > 0)
        {
            fields.Add(field);
        }
        return fields.Count is >= 2 and <= 3
            && token.Length > 0
            && SwiftText.IsNumber(token[0])
            && SwiftText.IsNumber(token[^1])
            && fields[0].Count <= 2
            && fields.Skip(1).All(field => field.Count == 2)
            && fields.All(field => field.All(SwiftText.IsNumber));
    }

    /// <summary>
    /// Removal works on single UTF-16 units, so only marks that fit in one char can be listed.
    /// </summary>
    private static readonly HashSet<char> BidiMarks = new() { (char)0x200E, (char)0x200F, (char)0x061C, (char)0x2066, (char)0x2067, (char)0x2068, (char)0x2069 };

    private static string WithoutBidiMarks(string value)
    {
        // The original string is returned unchanged when it holds no mark, avoiding a new
        // allocation.
        return value.Any(BidiMarks.Contains) ? new string(value.Where(unit => !BidiMarks.Contains(unit)).ToArray()) : value;
    }

    private static string? FindUserHandle(AccessibilityElement window)
    {
        // Only the first navigation landmark in pre-order is searched.
        if (FirstDescendant(window, element => element.Subrole == "AXLandmarkNavigation") is not { } navigation)
        {
            return null;
        }
        string? found = null;
        void Visit(AccessibilityElement element)
        {
            if (element.Role == "AXStaticText" && element.Value is { } text)
            {
                var value = Collapse(text);
                // The walk does not stop here, so the last qualifying "@" text in the navigation
                // wins.
                if (SwiftText.HasPrefix(value, "@") && SwiftText.Count(value) > 1)
                {
                    found = value;
                }
            }
            foreach (var child in element.Children)
            {
                Visit(child);
            }
        }
        Visit(navigation);
        return found;
    }

    // The main region around the focused element, when that region holds a
    // conversation rather than posts.
    private static AccessibilityElement? ChatPane(AccessibilityElement element)
    {
        // The nearest main landmark within 60 ancestors of focus is the candidate pane.
        if (WebProviderSupport.NearestAncestor(element, maxHops: 60, candidate => candidate.Subrole == "AXLandmarkMain") is not { } pane)
        {
            return null;
        }
        // A timeline inside the region means it is a post or feed screen, not a conversation.
        if (FirstDescendant(pane, IsPostArticle) is not null || Bubbles(pane).Count == 0)
        {
            return null;
        }
        return pane;
    }

    // A timeline post: an article with a link and no message bubbles.
    private static bool IsPostArticle(AccessibilityElement? element)
    {
        // Takes a nullable element so it can be passed straight to FirstDescendant. A post article
        // must contain a link and no bubble.
        return element is { Role: "AXGroup", Subrole: "AXDocumentArticle" }
            && FirstDescendant(element, descendant => descendant.Role == "AXLink") is not null
            && Bubbles(element).Count == 0;
    }

    // The common ancestor of the message bubbles, widened until it spans most
    // of the pane's height or reaches the pane.
    private static AccessibilityElement? Transcript(AccessibilityElement pane)
    {
        // Without a pane frame or any bubble there is no transcript.
        if (pane.Frame is not { } paneFrame || CommonAncestor(Bubbles(pane), pane) is not { } column)
        {
            return null;
        }
        // Example: with pane height 800, a 500-high column climbs to its parent; climbing stops
        // once the column exceeds 640. A column with no frame counts as height 0 and keeps
        // climbing. The climb never moves onto the pane itself.
        while (column.Parent is { } parent && parent != pane && (column.Frame?.Height ?? 0) <= paneFrame.Height * 0.8)
        {
            column = parent;
        }
        return column;
    }

    // The smallest ancestor whose subtree contains every element, bounded by scope.
    private static AccessibilityElement? CommonAncestor(IReadOnlyList<AccessibilityElement> elements, AccessibilityElement scope)
    {
        // The search climbs from the first element and returns the first ancestor that holds every
        // element. It returns scope once scope is reached, and null if the chain ends before
        // either.
        if (elements.Count == 0)
        {
            return null;
        }
        for (var candidate = elements[0]; candidate is not null; candidate = candidate.Parent)
        {
            if (elements.All(element => Contains(candidate, element)))
            {
                return candidate;
            }
            if (candidate == scope)
            {
                return scope;
            }
        }
        return null;
    }

    private static bool Contains(AccessibilityElement ancestor, AccessibilityElement element)
    {
        // An element counts as containing itself. Otherwise the ancestor must be within 40 hops
        // above.
        return element == ancestor
            || WebProviderSupport.NearestAncestor(element, maxHops: 40, candidate => candidate == ancestor) is not null;
    }

    private static string ChatContext(AccessibilityElement pane)
    {
        if (Transcript(pane) is not { } transcript)
        {
            return "";
        }
        // The header may be null. Turns then start with an empty speaker name and mirroring is
        // off.
        var header = RoomHeaderOf(pane, transcript);
        // Chat context is rendered without a user handle.
        return ContextGrammar.Render(ChatTurns(transcript, header?.Name, IsMirrored(header)), null);
    }

    // The conversation name and the avatars in the band at the top of the pane.
    private sealed class RoomHeader
    {
        /// <summary>
        /// The first non-chrome static text found outside the log inside the header band.
        /// </summary>
        public string? Name { get; set; }
        public ElementFrame? NameFrame { get; set; }
        /// <summary>
        /// Every image in the band, including those inside the application log.
        /// </summary>
        public List<ElementFrame> Avatars { get; } = new();
        /// <summary>
        /// Only band images outside the log; these decide grouping, mirroring and the memory name.
        /// </summary>
        public List<ElementFrame> HeaderAvatars { get; } = new();
    }

    private static List<ContextGrammar.Turn> ChatTurns(AccessibilityElement column, string? counterparty, bool mirrored)
    {
        if (column.Frame is not { } columnFrame)
        {
            return [];
        }
        var bubbles = Bubbles(column);
        // The inbound lead edge is the leftmost MinX of non-local bubbles, or the rightmost MaxX
        // when mirrored. It is null when every bubble looks local or lacks a frame.
        var leads = bubbles.Select(bubble => bubble.Frame)
            .Where(probe => probe is { } frame && !IsLocalSpeaker(frame))
            .Select(probe => mirrored ? probe!.Value.MaxX : probe!.Value.MinX).ToList();
        double? inboundLead = leads.Count == 0 ? null : mirrored ? leads.Max() : leads.Min();
        var turns = new List<ContextGrammar.Turn>();
        // A speaker line names the sender of the inbound messages after it;
        // the user's own messages are marked as such.
        var current = counterparty ?? "";
        // The header name serves as the speaker until a speaker line in the transcript replaces
        // it.
        foreach (var (speaker, probe) in TranscriptEvents(column, bubbles, inboundLead, mirrored))
        {
            if (speaker is { } name)
            {
                current = name;
                continue;
            }
            // The probe is never null here, because TranscriptEvents fills exactly one of the
            // pair.
            var parts = BodyText(probe!);
            var body = Collapse(string.Join(" ", parts));
            if (body.Length == 0)
            {
                continue;
            }
            // A bubble without a frame gives no turn, though earlier speaker lines still apply to
            // later bubbles.
            if (probe?.Frame is { } frame)
            {
                turns.Add(new(IsLocalSpeaker(frame) ? UserMarker : current, body));
            }
        }
        return turns;

        // User-authored test for a message bubble's frame. Own messages align
        // to the trailing edge; inbound aligns to the lead.
        bool IsLocalSpeaker(ElementFrame frame)
        {
            // Example: with the column at X 0 to 600, not mirrored, a bubble at 350 to 580 is 20
            // from the trailing edge and 350 from the lead, so it is local. A bubble at 40 to 300
            // is 300 and 40 away, so it is inbound. Equal distances count as inbound.
            double toTrail = mirrored ? frame.MinX - columnFrame.MinX : columnFrame.MaxX - frame.MaxX;
            double toLead = mirrored ? columnFrame.MaxX - frame.MaxX : frame.MinX - columnFrame.MinX;
            return toTrail < toLead;
        }
    }

    // Column events in document order: message bubbles, and the speaker
    // names painted near the lead edge of inbound messages between them.
    // Forms and section headers are not entered.
    private static List<(string? Speaker, AccessibilityElement? Bubble)> TranscriptEvents(
        AccessibilityElement column, IReadOnlyList<AccessibilityElement> bubbles, double? inboundLead, bool mirrored)
    {
        // A column with no frame yields no events.
        if (column.Frame is not { } columnFrame)
        {
            return [];
        }
        var events = new List<(string?, AccessibilityElement?)>();
        // A speaker name may sit as far from the inbound lead as that lead
        // sits from the column edge.
        double? tolerance = inboundLead is { } lead
            ? mirrored ? columnFrame.MaxX - lead : lead - columnFrame.MinX
            : null;
        // Example for the tolerance above: column MinX 100 and inbound lead 140 give a tolerance
        // of 40. A text starting at X 170 is 30 off and is taken as a speaker; one at 200 is not.
        // With no inbound lead, speaker lines are never recorded.
        void Visit(AccessibilityElement element, int depth)
        {
            if (element.Subrole is "AXLandmarkForm" or "AXSectionHeader")
            {
                return;
            }
            // The walk stops 24 levels below the column.
            if (depth >= 24)
            {
                return;
            }
            // A bubble is recorded and not entered, so text inside a bubble is never taken for a
            // speaker name.
            if (bubbles.Any(bubble => bubble == element))
            {
                events.Add((null, element));
                return;
            }
            if (element.Role == "AXStaticText" && inboundLead is { } leadColumn && tolerance is { } slack
                && element.Value is { } textValue && element.Frame is { } textFrame
                && Math.Abs((mirrored ? textFrame.MaxX : textFrame.MinX) - leadColumn) <= slack)
            {
                var value = Collapse(textValue);
                if (value.Length > 0 && !IsChatChrome(value))
                {
                    events.Add((value, null));
                }
                // A near-lead text is not descended into, even when it is chrome and no event is
                // added.
                return;
            }
            foreach (var child in element.Children)
            {
                Visit(child, depth + 1);
            }
        }
        Visit(column, 0);
        return events;
    }

    // Message bubbles, innermost first: a group counts only when none of its
    // descendants does. Forms, section headers and lists are not entered.
    private static List<AccessibilityElement> Bubbles(AccessibilityElement element, int depth = 0)
    {
        // Example: an outer group holding two message groups yields the two inner groups, not the
        // outer one. The walk stops 24 levels down.
        if (element.Subrole is "AXLandmarkForm" or "AXSectionHeader")
        {
            return [];
        }
        // Lists are not entered, so bubbles inside an AXList are never found.
        if (element.Role == "AXList")
        {
            return [];
        }
        if (depth >= 24)
        {
            return [];
        }
        var below = element.Children.SelectMany(child => Bubbles(child, depth + 1)).ToList();
        if (below.Count > 0)
        {
            return below;
        }
        return IsBubble(element) ? [element] : [];
    }

    // An article inside the conversation's application log.
    private static bool IsLoggedMessage(AccessibilityElement element)
    {
        // The log must be within 12 ancestors of the article.
        return element.Subrole == "AXDocumentArticle"
            && WebProviderSupport.NearestAncestor(element, maxHops: 12, ancestor => ancestor.Subrole == "AXApplicationLog") is not null;
    }

    // A message: a group with body text and either a timestamp or a place in
    // the conversation log.
    private static bool IsBubble(AccessibilityElement element)
    {
        // Only groups can be bubbles.
        if (element.Role != "AXGroup")
        {
            return false;
        }
        var sawTime = false;
        var sawBody = false;
        void Visit(AccessibilityElement node, int depth)
        {
            // The search looks at most five levels down and ends early once both kinds of text are
            // seen. Images are skipped with their subtrees.
            if (depth > 5 || (sawTime && sawBody))
            {
                return;
            }
            if (node.Role == "AXImage")
            {
                return;
            }
            if (node.Role == "AXStaticText" && node.Value is { } value)
            {
                var text = SwiftText.TrimmingWhitespacesAndNewlines(value);
                // IsChatChrome also rejects timestamps, so the body branch runs only for other
                // non-empty, non-bullet text.
                if (IsAbsoluteTimestamp(text))
                {
                    sawTime = true;
                }
                else if (text.Length > 0 && !IsChatChrome(text))
                {
                    sawBody = true;
                }
            }
            foreach (var child in node.Children)
            {
                Visit(child, depth + 1);
            }
        }
        Visit(element, 0);
        // Body text is required. A timestamp or membership in the conversation log supplies the
        // rest.
        return sawBody && (sawTime || IsLoggedMessage(element));
    }

    /// <summary>
    /// Unlike PostAuthor and PostBody, a static text's children are still walked after it is read.
    /// Depth is capped at six levels below the bubble.
    /// </summary>
    private static List<string> BodyText(AccessibilityElement element, int maxDepth = 6)
    {
        var output = new List<string>();
        void Visit(AccessibilityElement node, int depth)
        {
            if (depth > maxDepth)
            {
                return;
            }
            switch (node.Role)
            {
                case "AXImage":
                    return;
                case "AXStaticText" when node.Value is { } value:
                    {
                        var text = SwiftText.TrimmingWhitespacesAndNewlines(value);
                        if (text.Length > 0 && !IsChatChrome(text))
                        {
                            output.Add(text);
                        }
                        break;
                    }
            }
            foreach (var child in node.Children)
            {
                Visit(child, depth + 1);
            }
        }
        Visit(element, 0);
        return output;
    }

    private static bool IsChatChrome(string value)
    {
        // Empty text, the two bullets and clock times; counts and media addresses are kept as
        // message text.
        return value.Length == 0
            || SwiftText.CanonicallyEqual(value, "•")
            || SwiftText.CanonicallyEqual(value, "·")
            || IsAbsoluteTimestamp(value);
    }

    private static RoomHeader? RoomHeaderOf(AccessibilityElement pane, AccessibilityElement column)
    {
        // Both pane and column frames are needed to place the band.
        if (pane.Frame is not { } paneFrame || column.Frame is not { } columnFrame)
        {
            return null;
        }
        var header = new RoomHeader();
        void Visit(AccessibilityElement element, bool inLog)
        {
            // The in-log flag is passed downward, so everything below an application log counts as
            // inside it.
            inLog |= element.Subrole == "AXApplicationLog";
            // The band allows 2 points of slack above the pane and on each side of the column.
            // Elements outside the band are still descended, since their children may lie inside
            // it.
            if (element.Frame is { } frame
                && frame.MinY >= paneFrame.MinY - 2.0 && frame.MinY < paneFrame.MinY + HeaderBandHeight
                && frame.MinX >= columnFrame.MinX - 2.0 && frame.MaxX <= columnFrame.MaxX + 2.0)
            {
                if (element.Role == "AXImage")
                {
                    header.Avatars.Add(frame);
                    if (!inLog)
                    {
                        header.HeaderAvatars.Add(frame);
                    }
                }
                if (element.Role == "AXStaticText" && !inLog && header.Name is null && element.Value is { } text)
                {
                    var value = Collapse(text);
                    if (value.Length > 0 && !IsChatChrome(value))
                    {
                        header.Name = value;
                        header.NameFrame = frame;
                    }
                }
            }
            foreach (var child in element.Children)
            {
                Visit(child, inLog);
            }
        }
        Visit(pane, false);
        // Null only when the band held neither an avatar nor a name.
        return header.Avatars.Count == 0 && header.Name is null ? null : header;
    }

    // A one-to-one chat header carries a single avatar; a group adds more, of
    // which some sit outside the conversation log.
    private static bool? RoomIsGroup(AccessibilityElement pane)
    {
        // Null without a transcript or without an avatar outside the log; more than one such
        // avatar means a group.
        return Transcript(pane) is { } transcript && RoomHeaderOf(pane, transcript) is { HeaderAvatars.Count: > 0 } header
            ? header.HeaderAvatars.Count > 1
            : null;
    }

    // The user's messages sit at the far edge from the profile avatar.
    private static bool IsMirrored(RoomHeader? header)
    {
        // False without a header avatar or a name frame.
        if (header is not { HeaderAvatars: { Count: >= 1 } avatars } || header.NameFrame is not { } label)
        {
            return false;
        }
        var avatar = avatars[0];
        // Example: an avatar at X 500 with width 40 has centre 520; a label at X 300 with width
        // 100 has centre 350. The avatar lies right of the name, so the layout is mirrored.
        return avatar.X + avatar.Width / 2 > label.X + label.Width / 2;
    }

    private static AccessibilityElement? FirstDescendant(AccessibilityElement element, Func<AccessibilityElement, bool> matches)
    {
        // Pre-order with the element itself tested first and no depth limit; the first match in
        // document order is returned.
        if (matches(element))
        {
            return element;
        }
        foreach (var child in element.Children)
        {
            if (FirstDescendant(child, matches) is { } found)
            {
                return found;
            }
        }
        return null;
    }

    private static string Collapse(string value)
    {
        // Bidi marks are removed before whitespace is collapsed.
        return WebProviderSupport.CollapsingWhitespace(WithoutBidiMarks(value));
    }

    /// <summary>
    /// Shared empty header set; Author exposes it as read-only, so it is never added to here.
    /// </summary>
    private static readonly IReadOnlySet<string> NoHeader = new HashSet<string>(StringComparer.Ordinal);
}
